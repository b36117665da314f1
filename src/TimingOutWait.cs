/*
 * Blocks the calling thread for a given time, so that a polling loop waits between two reads.
 */
using System.Threading;

namespace DotaPlayerSpy
{
    public class TimingOutWait
    {
        public static void Wait(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }
    }
}
