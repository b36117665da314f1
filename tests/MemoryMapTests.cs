/*
 * Job 5: mapping the stand-in client's memory, and the rules of MemoryMap and MemoryBlock.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DotaPlayerSpy.Tests
{
    [Collection("client")]
    public class MemoryMapTests
    {
        StandInClient client;

        public MemoryMapTests(StandInClient client)
        {
            this.client = client;
        }

        [Fact]
        public void MapsAndCopiesTheClientsMemory()
        {
            MemoryMap full = MemoryMap.FromProcess(client.Process);
            MemoryMap virtualPages = MemoryMap.FromProcess(client.Process, false);

            string heap = File.ReadAllLines("/proc/" + client.Process.Id + "/maps").First(l => l.EndsWith("[heap]"));
            int heapStart = Convert.ToInt32(heap.Split('-')[0], 16);
            Assert.Equal(MemoryBlockState.Allocated, full[heapStart + 16].State);
            Assert.False(full.ContainsKey(heapStart));
            Assert.True(virtualPages.ContainsKey(heapStart));
            Assert.True(full.ContainsKey(0x400000));
            Assert.False(virtualPages.ContainsKey(0x400000));

            MemoryBlock list = virtualPages.GetLargestBlock();
            Assert.Equal(0x30000000, list.Location);
            Assert.Equal(0x100000, list.Size);
            Assert.Same(list, virtualPages.GetBlockByLocation(StandInClient.List));
            Assert.Contains(virtualPages[StandInClient.Records], virtualPages.GetBlocksBySize(0x10000));
            Assert.Equal(virtualPages.Values.Where(b => b.Size >= 0x1000 && b.Size <= 0x10000), virtualPages.GetBlocksInSizeRange(0x1000, 0x10000));
            Assert.Equal(virtualPages.Values.Sum(b => b.Size), virtualPages.GetSize());
            Assert.Equal(full.Keys.Min(), full.GetMinimumBlockLocation());

            ProcessMemoryReaderLib.ProcessMemoryEditor editor = client.Editor();
            editor.OpenProcess();
            Assert.Equal(virtualPages.GetSize(), virtualPages.CopyProcessMemory(editor));
            Assert.Equal(0, list.Allocate(editor));
            editor.CloseHandle();
            Assert.Equal(0xFFFFFFFFu, BitConverter.ToUInt32(list.buffer, StandInClient.List - list.Location + LiveGameListManager.MagicNumber2Offset));
        }

        [Fact]
        public void BlocksAndPagesKeepTheirRules()
        {
            MemoryBlock block = new MemoryBlock(0x1000, 0x100, MemoryBlockState.Allocated);
            Assert.True(block.ContainsLocation(0x10FF));
            Assert.False(block.ContainsLocation(0x1100));
            Assert.False(new MemoryBlock(0x1000, 0x100, MemoryBlockState.Moveable).ContainsLocation(0x1000));

            MemoryBlock page = new MemoryBlock(0x2000, 0x1000, MemoryBlockState.Reserved);
            page.PageAdd(block);
            page.PageAdd(new MemoryBlock(0x1000, 0x200, MemoryBlockState.Allocated));
            Assert.Throws<Exception>(() => page.Allocate(null));
            page.PageRemove(0x1010);
            Assert.Equal(MemoryBlockState.Free, block.State);
            Assert.Equal(0x200, page.PageBlocks.Single().Size);

            MemoryMap map = new MemoryMap(2);
            map.Add(page);
            map.Add(new MemoryBlock(0x3000, 0x100, MemoryBlockState.Allocated));
            map.FreeBlock(0x3010);
            Assert.False(map.ContainsKey(0x3000));
            map.FreePage(0x2000);
            Assert.Empty(map);
            Assert.False(page.IsPage);
            Assert.Equal(MemoryBlockState.Released, page.State);
        }
    }
}
