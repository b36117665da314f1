/*
 * Job 1: the program from its start, run as a user runs it, against the stand-in client.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace DotaPlayerSpy.Tests
{
    [Collection("client")]
    public class ProgramTests
    {
        static int Run(string arguments, out string output)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(StandInClient.Folder, "Security.exe") + "\" " + arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process program = Process.Start(start))
            {
                output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                return program.ExitCode;
            }
        }

        [Fact]
        public void PrintsEachListedMatchOncePageByPage()
        {
            string output;
            Assert.Equal(0, Run("gameclient 2", out output));

            Assert.Contains("LiveGamesManager found at: 0x30005800", output);
            Assert.Contains("[20000000] [AllPick]  Alpha[1100001025E4C01]", output);
            Assert.Matches(@"\[Unknown\]  Kilo\[1100001025E4C29\]", output);
            Assert.Matches(@"Page 2:\r?\n\[[0-9A-F]{8}\] \[Unknown\]  Romeo\[1100001025E4C47\]9127208\r?\n$", output);
            Assert.Single(Regex.Matches(output, "Alpha"));
        }

        [Fact]
        public void TellsAMissingProcess()
        {
            string output;
            Assert.Equal(1, Run("nosuchclient", out output));
            Assert.Contains("No process named nosuchclient", output);
        }
    }
}
