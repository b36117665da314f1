/*
 * Jobs 3 and 4: scanning the stand-in client's match records, and reading one player record live.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Xunit;

namespace DotaPlayerSpy.Tests
{
    [Collection("client")]
    public class LiveGameManagerTests
    {
        StandInClient client;

        public LiveGameManagerTests(StandInClient client)
        {
            this.client = client;
        }

        [Fact]
        public void ScansEveryModesHeaderAndItsPlayers()
        {
            client.ShowPage(1);
            List<LiveGameManager> games = LiveGameManager.FromProcess(client.Process);

            Assert.Equal(6, games.Count);
            Assert.Equal(LiveGameManager.GameMode.AllPick, games[0].Mode);
            Assert.Equal(StandInClient.Records, games[0].memoryBlockLocation);
            Assert.All(games.GetRange(1, 5), g => Assert.Equal(LiveGameManager.GameMode.Unknown, g.Mode));
            Assert.Equal(new[] { "Echo", "Golf", "India", "Kilo", "Mike" }, games.GetRange(1, 5).ConvertAll(g => g.Players[0].Name));

            Player alpha = games[0].Players[0], bravo = games[0].Players[1];
            Assert.Equal(2, games[0].Players.Count);
            Assert.Equal(76561198000000001UL, alpha.SteamID);
            Assert.Equal(1, alpha.Side);
            Assert.Equal(2, bravo.Side);
            Assert.Equal("[20000000] [AllPick]  Alpha[1100001025E4C01]" + alpha.Data.ToString("X4") + ",Bravo[1100001025E4C02]" + bravo.Data.ToString("X4"), games[0].ToString());
        }

        [Fact]
        public void SkipsUnknownHeadersStopsAtAnInvalidSteamIDAndComparesByPlayers()
        {
            client.ShowPage(1);
            List<LiveGameManager> firstPage = LiveGameManager.FromProcess(client.Process);
            client.ShowPage(2);
            List<LiveGameManager> games = LiveGameManager.FromProcess(client.Process);

            Assert.Equal(2, games.Count);
            Assert.Equal(new[] { "Romeo" }, games[0].Players.ConvertAll(p => p.Name));
            Assert.Equal(firstPage[0], games[1]);
            Assert.NotEqual(games[0], games[1]);
            Assert.NotEqual(firstPage[1], firstPage[2]);
        }

        [Fact]
        public void ReadsAPlayerRecordLive()
        {
            client.ShowPage(1);
            // Alpha's SteamID stands 7 bytes into the stand-in's first record.
            LiveGameManager player = new LiveGameManager(client.Editor(), StandInClient.Records + 7);

            Assert.True(player.IsValid);
            Assert.Equal("Alpha", player.Nickname);
            Assert.Equal(ProcessPriorityClass.Normal, player.ProcessPriority);
            player.CurrentCharges = 3;
            Assert.Equal(3, player.CurrentCharges);
            Assert.False(new LiveGameManager(client.Editor(), StandInClient.Records + 8).IsValid);
            player.Dispose();
        }
    }
}
