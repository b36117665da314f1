/*
 * Jobs 8 to 10: the saved graphs, stable pointers and mutual blocks, and the rules they rest on.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace DotaPlayerSpy.Tests
{
    public class FileFormatTests
    {
        [Fact]
        public void ChainGraphsKeepSharedLinksAndCountByOffsets()
        {
            // head -> a (2 offsets) -> d (3 offsets) and head -> b (1 offset) -> d2 (1 offset): d and
            // d2 stand for one block reached twice, so they share one child list, holding e.
            Dictionary<int, ChainLink> shared = new Dictionary<int, ChainLink>();
            ChainLink head = new ChainLink(0x100, false, new List<int>());
            ChainLink a = new ChainLink(0x200, false, new List<int> { 4, 8 });
            ChainLink b = new ChainLink(0x300, true, new List<int> { 12 });
            head.Add(a);
            head.Add(b);
            a.Add(new ChainLink(0x500, false, new List<int> { 1, 2, 3 }, shared));
            b.Add(new ChainLink(0x500, false, new List<int> { 7 }, shared));
            shared.Add(0x600, new ChainLink(0x600, false, new List<int> { 0 }));
            // d counts (1 + 1) * 3 = 6 and a (1 + 6) * 2 = 14; d2 counts (1 + 1) * 1 = 2 and b 3.
            Assert.Equal(1 + 14 + 3, head.GetTotalPointersCount());

            string file = Path.GetTempFileName();
            new ChainLinkHead(head, 3).SaveToFile(file);
            ChainLinkHead loaded = ChainLinkHead.LoadFromFile(file);
            ChainLink ld = loaded.head.Pointers[0x200].Pointers[0x500], ld2 = loaded.head.Pointers[0x300].Pointers[0x500];
            Assert.Same(ld.Pointers, ld2.Pointers);
            Assert.Equal(new[] { 7 }, ld2.Offsets);
            Assert.True(loaded.head.Pointers[0x300].IsHandle);
            Assert.Equal(18, loaded.head.GetTotalPointersCount());

            head.SaveMatchesToTxt(file);
            Assert.Equal(new[] { "00000204", "00000208", "0000030C" }, File.ReadAllLines(file));
            File.Delete(file);

            // Block 0x500 is reached from a and from b, so e's copy at depth 2 gets both back links.
            var depths = RChainLink.ToDepthsFormat(loaded);
            Assert.Equal(new[] { 0x500 }, depths[1][0x300].ConvertAll(r => r.value));
            Assert.Equal(2, depths[2][0x500][0].pNextList.Count);
        }

        [Fact]
        public void StablePointersAndMutualBlocksRoundTrip()
        {
            string file = Path.GetTempFileName();
            StablePointer.SaveToFile(new List<StablePointer> { new StablePointer(new List<List<int>> { new List<int> { 5, 9 } }) }, file);
            Assert.Equal(20, new FileInfo(file).Length);
            StablePointer.SaveToFile(new List<StablePointer> { new StablePointer(new List<List<int>> { new List<int> { 5, 9 }, new List<int>() }), new StablePointer(new List<List<int>>()) }, file);
            List<StablePointer> pointers = StablePointer.LoadFromFile(file);
            Assert.Equal(2, pointers.Count);
            Assert.Equal(new[] { 5, 9 }, pointers[0].units[0]);
            Assert.Empty(pointers[0].units[1]);
            Assert.Empty(pointers[1].units);

            MutualMemoryBlocks.SaveToFile(new List<List<int>> { new List<int> { 1, 2, 3 }, new List<int>() }, file);
            List<List<int>> blocks = MutualMemoryBlocks.LoadFromFile(file);
            Assert.Equal(new[] { 1, 2, 3 }, blocks[0]);
            Assert.Empty(blocks[1]);
            File.Delete(file);
        }
    }
}
