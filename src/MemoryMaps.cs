/*
 * Builds a map of a process's committed memory regions, keyed by start address, and copies regions
 * into local buffers on demand. MemoryMap.FromProcess walks the address space with VirtualQueryEx
 * and stores each region as an Allocated MemoryBlock. Callers pick blocks by size, call Allocate
 * to read their bytes, and call Free to drop the copy. Blocks created as Reserved hold a list of
 * sub-blocks and refuse Allocate. Addresses and sizes are 32-bit ints, and the walk stops below
 * 0x7FFF0000.
 */
using System.Diagnostics;
using ProcessMemoryReaderLib;
using System.Runtime.InteropServices;
using System;
using System.Collections.Generic;
namespace DotaPlayerSpy
{
    public class MemoryBlock
    {
        /// <summary>
        /// Equals Location unless the four-argument constructor supplies a separate base.
        /// </summary>
        public int AllocationBase;
        public int Location;
        public int Size;
        public MemoryBlockState State;
        /// <summary>
        /// The local copy of the block's bytes. Allocate fills it and Free clears it; null means no
        /// copy is held.
        /// </summary>
        public byte[] buffer;
        /// <summary>
        /// Non-null only for blocks constructed with State Reserved, and IsPage depends on it.
        /// </summary>
        protected List<MemoryBlock> Page;

        public MemoryBlock(int Location, int Size, MemoryBlockState State)
        {
            this.AllocationBase = Location;
            this.Location = Location;
            this.Size = Size;
            this.State = State;

            if (State == MemoryBlockState.Reserved)
                Page = new List<MemoryBlock>();
        }


        public MemoryBlock(int Location, int Size, int AllocationBase, MemoryBlockState State)
        {
            this.AllocationBase = AllocationBase;
            this.Location = Location;
            this.Size = Size;
            this.State = State;

            if (State == MemoryBlockState.Reserved)
                Page = new List<MemoryBlock>();
        }

        /// <summary>
        /// A half-open range test. A block at 0x1000 of size 0x100 contains 0x10FF but not 0x1100.
        /// Moveable blocks never match, because their Location holds a handle that Allocate
        /// dereferences.
        /// </summary>
        public bool ContainsLocation(int Location)
        {
            if (State == MemoryBlockState.Moveable)
                return false;
            return this.Location <= Location && this.Location + Size > Location;
        }

        #region PageMethods
        public bool IsPage
        {
            get
            {
                return Page != null;
            }
        }
        public List<MemoryBlock> PageBlocks
        {
            get
            {
                return Page;
            }
        }
        public void PageAdd(MemoryBlock mb)
        {
            if (Page != null)
                Page.Add(mb);
        }
        /// <summary>
        /// Frees and removes only the first sub-block that contains the address. Page must not be
        /// null.
        /// </summary>
        public void PageRemove(int Location)
        {
            for (int i = 0; i < Page.Count; i++)
            {
                if (Page[i].ContainsLocation(Location))
                {
                    Page[i].Free();
                    Page.RemoveAt(i);
                    return;
                }
            }
        }
        /// <summary>
        /// Frees every sub-block and drops the list, so IsPage turns false. The block is then
        /// marked Released.
        /// </summary>
        public void PageRelease()
        {
            foreach (MemoryBlock block in Page)
                block.Free();
            Page = null;
            State = MemoryBlockState.Released;
        }
        #endregion



        /// <summary>
        /// Clears only the local copy and the state; memory in the target process is untouched.
        /// </summary>
        public void Free()
        {
            State = MemoryBlockState.Free;
            buffer = null;
        }

        /// <summary>
        /// Returns the number of bytes copied. A block that already has a buffer returns 0 without
        /// reading, and a paged block throws. Allocated blocks read Size bytes at Location.
        /// Moveable blocks first read a 32-bit address stored at Location and copy Size bytes from
        /// there. Any other state returns 0 and leaves buffer null.
        /// </summary>
        public int Allocate(ProcessMemoryEditor pms)
        {
            if (buffer != null)
                return 0;
            if (IsPage)
                throw new Exception("a PAGE");
            switch (State)
            {
                case MemoryBlockState.Allocated:
                    buffer = new byte[Size];
                    pms.ReadProcessMemory(Location, buffer, (uint)Size);
                    return Size;
                case MemoryBlockState.Moveable:
                    buffer = new byte[Size];
                    int handleDeref = pms.ReadProcessInt32(Location);
                    pms.ReadProcessMemory(handleDeref, buffer, (uint)Size);
                    return Size;
            }
            return 0;
        }

        public override string ToString()
        {
            return Location.ToString("X8") + " - " + (Location + Size).ToString("X8");
        }
    }

    /// <summary>
    /// A dictionary keyed by block start address. Add(MemoryBlock) replaces an entry with the same
    /// start instead of throwing.
    /// </summary>
    public class MemoryMap : Dictionary<int, MemoryBlock>
    {
        #region Creation methods

        public MemoryMap(int capacity) : base(capacity) { }

        public MemoryMap(Dictionary<int, MemoryBlock> map)
            : base(map)
        {
        }

        public void Add(MemoryBlock mb)
        {
            this[mb.Location] = mb;
        }

        #endregion



        /// <summary>
        /// Tries an exact key first, then scans for a block whose range contains the address.
        /// Returns the first match in dictionary order, or null.
        /// </summary>
        public MemoryBlock GetBlockByLocation(int Location)
        {
            MemoryBlock block;
            if (TryGetValue(Location, out block))
                return block;

            foreach (MemoryBlock mb in Values)
                if (mb.ContainsLocation(Location))
                    return mb;

            return null;
        }

        /// <summary>
        /// When Location is itself a key, the entry is removed without Free being called on it.
        /// Otherwise the containing block is freed and then removed.
        /// </summary>
        public void FreeBlock(int Location)
        {
            if (Remove(Location))
                return;
            MemoryBlock mb = GetBlockByLocation(Location);
            if (mb != null)
            {
                mb.Free();
                Remove(mb.Location);
            }
        }

        /// <summary>
        /// Matches only an exact start address. A paged block releases its sub-blocks before it is
        /// removed.
        /// </summary>
        public void FreePage(int Location)
        {
            MemoryBlock mb;
            if (TryGetValue(Location, out mb))
            {
                if (mb.IsPage)
                    mb.PageRelease();
                Remove(mb.Location);
            }
        }


        #region Size methods

        /// <summary>
        /// Returns -1 for an empty map.
        /// </summary>
        public int GetMinimumBlockLocation()
        {
            int min = -1;
            foreach (MemoryBlock mb in Values)
            {
                if (min == -1)
                    min = mb.Location;
                else
                    min = Math.Min(min, mb.Location);
            }
            return min;
        }

        /// <summary>
        /// Returns null for an empty map. Among equal sizes, the first block seen is kept.
        /// </summary>
        public MemoryBlock GetLargestBlock()
        {
            MemoryBlock result = null;
            foreach (MemoryBlock mb in Values)
            {
                if (result == null)
                {
                    result = mb;
                }
                else if (mb.Size > result.Size)
                {
                    result = mb;
                }
            }
            return result;
        }

        public List<MemoryBlock> GetBlocksBySize(int size)
        {
            List<MemoryBlock> matches = new List<MemoryBlock>();
            foreach (MemoryBlock mb in Values)
                if (mb.Size == size)
                    matches.Add(mb);
            return matches;
        }

        public List<MemoryBlock> GetBlocksInSizeRange(int minSize, int maxSize)
        {
            List<MemoryBlock> matches = new List<MemoryBlock>();
            foreach (MemoryBlock mb in Values)
                if (mb.Size >= minSize && mb.Size <= maxSize)
                    matches.Add(mb);
            return matches;
        }

        /// <summary>
        /// The total is an int, so it wraps past int.MaxValue.
        /// </summary>
        public int GetSize()
        {
            int size = 0;
            foreach (MemoryBlock block in Values)
                size += block.Size;
            return size;
        }

        #endregion


        /// <summary>
        /// Adds up the Allocate results. Blocks already buffered, or in unread states, add 0, and a
        /// paged block throws out of the loop.
        /// </summary>
        public int CopyProcessMemory(ProcessMemoryEditor pms)
        {
            int bytesRead = 0;
            foreach (MemoryBlock mb in Values)
            {
                bytesRead += mb.Allocate(pms);
            }
            return bytesRead;
        }

        public static MemoryMap FromProcess(Process process)
        {
            return FromProcess(process, true);
        }

        /// <summary>
        /// Regions are gathered into pages and then moved into result. Before the move, any page
        /// whose range covers the start of a block already in result is removed.
        /// </summary>
        public static MemoryMap FromProcess(Process process, bool fullMap)
        {
            MemoryMap result = new MemoryMap(300);
            MemoryMap pages  = new MemoryMap(300);
            if (fullMap)
                addHeapBlocks(process, result);
            addVirtualPages(process, pages, fullMap);
            List<int> duplicates = new List<int>();
            foreach (MemoryBlock block in result.Values)
            {
                foreach (MemoryBlock page in pages.Values)
                {
                    if (page.ContainsLocation(block.Location))
                        if (!duplicates.Contains(page.Location))
                            duplicates.Add(page.Location);
                }
            }
            foreach (int loc in duplicates)
                pages.Remove(loc);

            foreach (MemoryBlock mb in pages.Values)
                result.Add(mb);
            return result;
        }

        /// <summary>
        /// Walks a Toolhelp heap snapshot heap by heap and entry by entry. Fixed entries become
        /// Allocated blocks at their address, and moveable ones become Moveable blocks keyed by
        /// handle. Entries with other flags are skipped, and the snapshot handle is closed at the
        /// end.
        /// </summary>
        private static void addHeapBlocks(Process process, MemoryMap memMap)
        {
            IntPtr hProcessSnap = ProcessMemoryEditorApi.CreateToolhelp32Snapshot(ProcessMemoryEditorApi.TH32CS_SNAPHEAPLIST, process.Id);

            ProcessMemoryEditorApi.HEAPLIST32 hl = new ProcessMemoryEditorApi.HEAPLIST32();
            hl.dwSize = Marshal.SizeOf(typeof(ProcessMemoryEditorApi.HEAPLIST32));

            if (ProcessMemoryEditorApi.Heap32ListFirst(hProcessSnap, out hl))
            {
                do
                {
                    ProcessMemoryEditorApi.HEAPENTRY32 he = new ProcessMemoryEditorApi.HEAPENTRY32();
                    he.dwSize = Marshal.SizeOf(typeof(ProcessMemoryEditorApi.HEAPENTRY32));
                    if (ProcessMemoryEditorApi.Heap32First(out he, hl.th32ProcessID, hl.th32HeapID))
                    {
                        do
                        {
                            switch (he.dwFlags)
                            {
                                case ProcessMemoryEditorApi.LF32_FIXED:
                                    MemoryBlock mb = new MemoryBlock(he.dwAddress, he.dwBlockSize, MemoryBlockState.Allocated);
                                    memMap.Add(mb);
                                    break;
                                case ProcessMemoryEditorApi.LF32_MOVEABLE:
                                    mb = new MemoryBlock(he.hHandle, he.dwBlockSize, MemoryBlockState.Moveable);
                                    memMap.Add(mb);
                                    break;
                            }

                        }
                        while (ProcessMemoryEditorApi.Heap32Next(out he));
                    }
                }
                while (ProcessMemoryEditorApi.Heap32ListNext(hProcessSnap, out hl));
            }
            ProcessMemoryEditorApi.CloseHandle(hProcessSnap);
        }

        /// <summary>
        /// Starts at the system's minimum application address and hops from region to region. It
        /// keeps regions that are committed and whose State lacks bit 0x10. When fullMap is false,
        /// mapped-file and image regions are skipped, and LiveGameManager and LiveGameListManager
        /// pass false.
        /// </summary>
        private static void addVirtualPages(Process process, MemoryMap memMap, bool fullMap)
        {
            ProcessMemoryEditorApi.SYSTEM_INFO si = new ProcessMemoryEditorApi.SYSTEM_INFO();
            ProcessMemoryEditorApi.GetSystemInfo(ref si);
            IntPtr pHandle = process.Handle;

            int loc = si.lpMinimumApplicationAddress;
            while (loc != 0 && loc < 0x7FFF0000)
            {
                ProcessMemoryEditorApi.MEMORY_BASIC_INFORMATION mbi = new ProcessMemoryEditorApi.MEMORY_BASIC_INFORMATION();
                ProcessMemoryEditorApi.VirtualQueryEx(pHandle, loc, ref mbi, Marshal.SizeOf(mbi));
                if ((mbi.State & ProcessMemoryEditorApi.MEM_COMMIT) != 0x0 && (mbi.State & 0x10) == 0x0)
                {
                    if (fullMap || (mbi.Type != ProcessMemoryEditorApi.MEM_MAPPED && mbi.Type != ProcessMemoryEditorApi.MEM_IMAGE))
                    {
                        MemoryBlock mb = new MemoryBlock(loc, mbi.RegionSize, mbi.AllocationBase, MemoryBlockState.Allocated);
                        memMap.Add(mb);
                    }
                }
                // The next query starts right after this region; a base of 0x00400000 with size
                // 0x1000 gives 0x00401000. mbi is zeroed on each pass, so a result left unfilled
                // makes loc 0, which ends the loop.
                loc = mbi.BaseAddress + mbi.RegionSize;
            }
        }

    }
}
