/*
 * Jobs 6 to 8: pointers and pointer chains to the stand-in client's list, and the graphs they make.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace DotaPlayerSpy.Tests
{
    [Collection("client")]
    public class ProcessMemoryScannerTests
    {
        StandInClient client;

        public ProcessMemoryScannerTests(StandInClient client)
        {
            this.client = client;
        }

        [Fact]
        public void FindsThePointerAndTheChainToTheList()
        {
            ProcessMemoryScanner scanner = new ProcessMemoryScanner(client.Process, MemoryMap.FromProcess(client.Process));
            scanner.LoadProcessMemory();
            List<KeyValuePair<int, MemoryBlock>> pointers = scanner.FindPointers(StandInClient.List);
            Assert.Contains(pointers, p => p.Key == 0x10 && p.Value.Location == StandInClient.GlobalList);

            List<int> phases = new List<int>();
            scanner.PointersCollectedChanged += (sender, e) => phases.Add(((int[])sender)[2]);
            ChainLinkHead chains = scanner.FindPointerChains(StandInClient.List, 3);

            Assert.Contains(0, phases);
            Assert.Contains(1, phases);
            ChainLink global = chains.head.Pointers[StandInClient.GlobalList];
            Assert.Equal(new[] { 0x10 }, global.Offsets);
            Assert.Equal(new[] { 0x20 }, global.Pointers[StandInClient.GlobalGlobals].Offsets);

            string file = Path.GetTempFileName();
            chains.SaveToFile(file);
            ChainLinkHead loaded = ChainLinkHead.LoadFromFile(file);
            Assert.Equal(3, loaded.depth);
            Assert.Equal(chains.head.GetTotalPointersCount(), loaded.head.GetTotalPointersCount());
            Assert.Equal(new[] { 0x20 }, loaded.head.Pointers[StandInClient.GlobalList].Pointers[StandInClient.GlobalGlobals].Offsets);

            loaded.head.SaveMatchesToTxt(file);
            Assert.Contains("41000010", File.ReadAllLines(file));
            File.Delete(file);

            var depths = RChainLink.ToDepthsFormat(loaded);
            RChainLink globalsLink = depths[1][StandInClient.GlobalList].Find(r => r.value == StandInClient.GlobalGlobals);
            Assert.Equal(StandInClient.GlobalList, globalsLink.pNextList[0].value);
            Assert.Null(depths[0][StandInClient.List][0].pNextList);
        }
    }
}
