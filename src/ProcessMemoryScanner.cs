/*
 * Scans copied memory blocks of another process for 4-byte values equal to given addresses, and
 * reports each match as an offset from its block's allocation base. Both scans read the buffers of
 * the MemoryBlocks in memMap, which LoadProcessMemory asks memMap to fill. FindPointers finds
 * direct pointers to one address. scan_block_for_location_ex grows pointer chains one level at a
 * time, linking ChainLink records across depth dictionaries and a per-block cache. Progress goes
 * out through PointersCollectedChanged.
 */
using System;
using System.Collections.Generic;
using ProcessMemoryReaderLib;
using System.Windows.Forms;

namespace DotaPlayerSpy
{
    public class ProcessMemoryScanner : ProcessMemoryEditor
    {
        protected bool hasProcessMemCopy = false;
        protected MemoryMap memMap;

        /// <summary>
        /// No handle is opened here. Each public call opens the process and closes it again.
        /// </summary>
        public ProcessMemoryScanner(System.Diagnostics.Process process, MemoryMap memMap)
        {
            m_Process = process;
            this.memMap = memMap;
        }
        
        /// <summary>
        /// The handle is held only for the copy. The return value is whatever CopyProcessMemory
        /// reports.
        /// </summary>
        public int LoadProcessMemory()
        {
            OpenProcess();
            int memoryRead = memMap.CopyProcessMemory(this);
            CloseHandle();
            hasProcessMemCopy = true;
            return memoryRead;
        }

        /// <summary>
        /// Each returned key is an offset from the block's AllocationBase, paired with the block
        /// where the match was found.
        /// </summary>
        public List<KeyValuePair<int, MemoryBlock>> FindPointers(int memoryLocation)
        {
            OpenProcess();
            List<KeyValuePair<int, MemoryBlock>> ptrs = find_pointers(memoryLocation);
            CloseHandle();
            return ptrs;
        }

        /// <summary>
        /// Grows pointer chains to memoryLocation one depth at a time, every block of memMap scanned
        /// per depth, until depth is reached or a depth finds no pointers. The memory copy is loaded
        /// first where none is held.
        /// </summary>
        public ChainLinkHead FindPointerChains(int memoryLocation, int depth)
        {
            if (!hasProcessMemCopy)
                LoadProcessMemory();
            OpenProcess();
            ChainLink head = new ChainLink(memoryLocation, false, new List<int>());
            Dictionary<int, List<ChainLink>> dcDepth = new Dictionary<int, List<ChainLink>>();
            dcDepth.Add(memoryLocation, new List<ChainLink>() { head });
            Dictionary<int, Dictionary<int, ChainLink>> dcPtrCache = new Dictionary<int, Dictionary<int, ChainLink>>();
            pointersCollected = 0;
            for (this.depth = 0; this.depth < depth && dcDepth.Count > 0; this.depth++)
            {
                Dictionary<int, List<ChainLink>> dcNextDepth = new Dictionary<int, List<ChainLink>>();
                blocksToProcess = memMap.Count;
                foreach (MemoryBlock mb in memMap.Values)
                {
                    scan_block_for_location_ex(mb, dcDepth, dcNextDepth, dcPtrCache);
                    blocksToProcess--;
                    OnPointersCollectedChanged(dcNextDepth.Count, this.depth);
                }
                pointersCollected += dcNextDepth.Count;
                dcDepth = dcNextDepth;
            }
            CloseHandle();
            return new ChainLinkHead(head, depth);
        }

        protected List<KeyValuePair<int, MemoryBlock>> find_pointers(int location)
        {
            List<KeyValuePair<int, MemoryBlock>> ptrList = new List<KeyValuePair<int, MemoryBlock>>();
            foreach (MemoryBlock mb in memMap.Values)
            {
                scan_block_for_location(mb, location, ptrList);
            }
            return ptrList;
        }

        private int depth = 0;
        private int pointersCollected = 0;
        private int blocksToProcess = 0;
        public event EventHandler PointersCollectedChanged;
        /// <summary>
        /// Raises the event with an int array {pointersCollected, blocksToProcess, phase} as the
        /// sender and empty args. The second overload adds collected to the reported count without
        /// storing the sum.
        /// </summary>
        public void OnPointersCollectedChanged(int phase)
        {
            if (PointersCollectedChanged != null)
                PointersCollectedChanged(new int[] { pointersCollected, blocksToProcess, phase }, EventArgs.Empty);
        }
        public void OnPointersCollectedChanged(int collected, int phase)
        {
            if (PointersCollectedChanged != null)
                PointersCollectedChanged(new int[] { pointersCollected + collected, blocksToProcess, phase }, EventArgs.Empty);
        }
        /// <summary>
        /// Tests every byte position, not just 4-aligned ones. end_p is Size - 3, so the last int
        /// read starts at Size - 4 and stays inside the buffer.
        /// </summary>
        protected unsafe void scan_block_for_location(MemoryBlock mb, int location, List<KeyValuePair<int, MemoryBlock>> ptrList)
        {
            if (mb.Size == 0)
                return;
            int baseLocation = mb.Location - mb.AllocationBase;
            fixed (byte* start_p = mb.buffer)
            {
                byte* p = start_p;
                byte* end_p = start_p + (mb.Size - 3);
                while (p < end_p)
                {
                    if (location == *((int*)p++))
                    {
                        // p was already advanced past the match, hence the - 1. Example:
                        // AllocationBase 0x400000, Location 0x401000 and a match at buffer index 8
                        // give 0x1000 + 8 = 0x1008.
                        int ptrLoc = baseLocation + (int)(p - start_p - 1);
                        ptrList.Add(new KeyValuePair<int, MemoryBlock>(ptrLoc, mb));
                    }
                }
            }
        }

        /// <summary>
        /// Extends pointer chains by one level. dcDepth maps the addresses sought at this depth to
        /// their links. dcNextDepth collects links for the blocks that point at those addresses,
        /// keyed by allocation base. dcPtrCache supplies one Pointers dictionary per block.
        /// </summary>
        protected unsafe void scan_block_for_location_ex(MemoryBlock mb,
            Dictionary<int, List<ChainLink>> dcDepth,
            Dictionary<int, List<ChainLink>> dcNextDepth,
            Dictionary<int, Dictionary<int, ChainLink>> dcPtrCache)
        {
            if (mb.Size == 0)
                return;
            int baseLocation = mb.Location - mb.AllocationBase;
            fixed (byte* start_p = mb.buffer)
            {
                byte* p = start_p;
                byte* end_p = start_p + (mb.Size - 3);
                List<ChainLink> DepthRecord = null;
                List<int> newOffsets = null;
                while (p < end_p)
                {
                    // Only the first link in each depth list is used as the parent.
                    if (dcDepth.TryGetValue(*((int*)p++), out DepthRecord))
                    {
                        //my theory is that iidx && iomg && inv&mko so taking ptr to items, but if we get
                        //problems there then switch to record at i and start scanning from i+2, instead of i+1.
                        if (DepthRecord[0].Value == mb.AllocationBase)
                            continue;
                        ChainLink newPtrRecord;
                        // A block already linked under this parent only gains another offset.
                        // Otherwise a new link is made and added to both the next-depth list and
                        // the parent's Pointers.
                        if (!DepthRecord[0].Pointers.TryGetValue(mb.AllocationBase, out newPtrRecord))
                        {
                            newOffsets = new List<int>(1);
                            //if we hit another branch with this memory block, it'll have the same list of pointers, no need to look into dcDepth
                            List<ChainLink> nextDepthRecord;
                            if (!dcNextDepth.TryGetValue(mb.AllocationBase, out nextDepthRecord))
                            {
                                newPtrRecord = new ChainLink(mb.AllocationBase, mb.State == MemoryBlockState.Moveable, newOffsets, 
                                    GetPointersFromCache(dcPtrCache, mb.AllocationBase));
                                nextDepthRecord = new List<ChainLink>(1);
                                dcNextDepth.Add(newPtrRecord.Value, nextDepthRecord);
                            }
                            else
                                newPtrRecord = new ChainLink(mb.AllocationBase, mb.State == MemoryBlockState.Moveable, newOffsets, nextDepthRecord[0].Pointers);
                            nextDepthRecord.Add(newPtrRecord);
                            DepthRecord[0].Pointers.Add(newPtrRecord.Value, newPtrRecord);
                        }
                        else
                            newOffsets = newPtrRecord.Offsets;

                        int ptrLoc = baseLocation + (int)(p - start_p - 1);
                        // Offsets never hold duplicates; Contains is a linear search over the
                        // list.
                        if(!newOffsets.Contains(ptrLoc))
                            newOffsets.Add(ptrLoc);
                    }
                }
            }
        }
        /// <summary>
        /// Gets or creates the Pointers dictionary for one allocation base, so every link built
        /// from here for that block shares a single instance.
        /// </summary>
        private Dictionary<int, ChainLink> GetPointersFromCache(Dictionary<int, Dictionary<int, ChainLink>> dcPtrCache, int MemoryBlockLocation)
        {
            Dictionary<int, ChainLink> newLevel;
            if (!dcPtrCache.TryGetValue(MemoryBlockLocation, out newLevel))
            {
                newLevel = new Dictionary<int, ChainLink>();
                dcPtrCache.Add(MemoryBlockLocation, newLevel);
            }
            return newLevel;
        }
    }
}
