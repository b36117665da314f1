/*
 * Job 2: finding the live-match list in the stand-in client and driving it.
 */
using System;
using System.Diagnostics;
using Xunit;

namespace DotaPlayerSpy.Tests
{
    [Collection("client")]
    public class LiveGameListManagerTests
    {
        StandInClient client;

        public LiveGameListManagerTests(StandInClient client)
        {
            this.client = client;
        }

        [Fact]
        public void FindsTheListAndTurnsItsPages()
        {
            LiveGameListManager list = LiveGameListManager.FromProcess(client.Process);
            Assert.NotNull(list);

            list.CurrentPage = 2;
            Assert.Equal(2, list.CurrentPage);
            Assert.Equal(1, client.Editor().ReadInt32(StandInClient.List + LiveGameListManager.PageNoOffset));
            list.RequestUpdate();
            list.WaitForUpdate();
            Assert.Equal(6, client.Editor().ReadInt32(StandInClient.List + LiveGameListManager.FirstGameOnPageNoOffset));

            float updated = list.ListUpdateTime;
            list.ListUpdateTime = updated + 0.5f;
            Assert.Equal(updated + 0.5f, list.ListUpdateTime);
            bool stop = true;
            list.WaitForUpdate(ref stop);
            list.RequestUpdate();
            list.WaitForUpdate();

            list.Dispose();
            list.Dispose();
        }

        [Fact]
        public void FindsNoListInAnotherProcess()
        {
            Process self = Process.GetCurrentProcess();
            Environment.SetEnvironmentVariable("KERNEL32_PROCESS_ID", self.Id.ToString());
            try
            {
                Assert.Null(LiveGameListManager.FromProcess(self));
            }
            finally
            {
                Environment.SetEnvironmentVariable("KERNEL32_PROCESS_ID", client.Process.Id.ToString());
            }
        }
    }
}
