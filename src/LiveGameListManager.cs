/*
 * Locates the game client's live-match list by scanning one memory region of the process, then
 * reads and writes that list's page number and update time through a kept editor. FromProcess must
 * find the structure first. The instance it returns holds the editor and the found base address,
 * and every property works at a fixed offset from that address. RequestUpdate moves the stored
 * update time back by 30, and WaitForUpdate polls until that time changes. After Dispose the
 * editor and address are cleared, and no property may be used.
 */
using System.Diagnostics;
using ProcessMemoryReaderLib;
using System;

namespace DotaPlayerSpy
{
    public class LiveGameListManager
    {
        /// <summary>
        /// Offsets are relative to a candidate base address. IsValidLocation checks all four, and
        /// MagicNumber4Offset also holds the list update time.
        /// </summary>
        public static readonly int MagicNumber1Offset = 0xDE8;
        public static readonly int MagicNumber2Offset = 0xDF0;
        public static readonly int MagicNumber3Offset = 0xE44;
        public static readonly int MagicNumber4Offset = 0xE48;
        public static readonly long MAGIC_NUMBER_1 = 0;
        public static readonly long MAGIC_NUMBER_2 = 0x00000000FFFFFFFF;
        /// <summary>
        /// The mask ignores bits 32–47. A value matches MAGIC_NUMBER_2 only when its top 16 bits
        /// are zero and its low 32 bits are all ones, whatever the two masked bytes hold.
        /// </summary>
        static readonly long MAGIC_NUMBER_2_MASK = unchecked((long)0xFFFF0000FFFFFFFFu);
        /// <summary>
        /// Holds a zero-based page index, and CurrentPage adds one to it.
        /// </summary>
        public static readonly int PageNoOffset = 0xE58;
        public static readonly int PageNoOffsetV2 = 0x658;
        public static readonly int FirstGameOnPageNoOffset = 0xE2C;

        ProcessMemoryEditor pEditor;
        int memoryBlockLocation;

        public LiveGameListManager(ProcessMemoryEditor pEditor, int memoryBlockLocation)
        {
            this.pEditor = pEditor;
            this.memoryBlockLocation = memoryBlockLocation;
        }

        public static LiveGameListManager FromProcess(Process process)
        {
            MemoryMap mm = MemoryMap.FromProcess(process, false);
            MemoryBlock block = mm.GetLargestBlock();
            ProcessMemoryEditor pEditor = new ProcessMemoryEditor();
            pEditor.Process = process;

            LiveGameListManager liveGameListManager = null;
            pEditor.OpenProcess();
            // Steps through the largest block in 4096-byte strides. Each step also tests the
            // address 0x800 lower, so both page starts and half-page offsets are tried. For
            // example, i = 0x10000 tests 0x10000 and then 0xF800. If nothing matches, null is
            // returned.
            for (int i = block.Location; i < block.Location + block.Size; i += 4096)
            {
                if (IsValidLocation(pEditor, i))
                {
                    Console.WriteLine("LiveGamesManager found at: 0x" + i.ToString("X8"));
                    liveGameListManager = new LiveGameListManager(pEditor, i);
                    break;
                }
                else if (IsValidLocation(pEditor, i - 0x800))
                {
                    i -= 0x800;
                    Console.WriteLine("LiveGamesManager found at: 0x" + i.ToString("X8"));
                    liveGameListManager = new LiveGameListManager(pEditor, i);
                    break;
                }
            }
            pEditor.CloseHandle();

            return liveGameListManager;
        }

        /// <summary>
        /// Checks run in order and stop at the first mismatch. The last one requires the first-game
        /// index to equal the page index times six, so page 2 needs first game 12.
        /// </summary>
        private static bool IsValidLocation(ProcessMemoryEditor pEditor, int memLocation)
        {
            if (pEditor.ReadProcessInt64(memLocation + MagicNumber1Offset) != MAGIC_NUMBER_1)
                return false;
            if ((pEditor.ReadProcessInt64(memLocation + MagicNumber2Offset) & MAGIC_NUMBER_2_MASK) != MAGIC_NUMBER_2)
                return false;

            if (pEditor.ReadProcessInt32(memLocation + MagicNumber3Offset) != pEditor.ReadProcessInt32(memLocation + MagicNumber4Offset))
                return false;

            int firstGameOnPageNo = pEditor.ReadProcessInt32(memLocation + FirstGameOnPageNoOffset);
            int pageNo            = pEditor.ReadProcessInt32(memLocation + PageNoOffset);
            if (firstGameOnPageNo != pageNo * 6)
                return false;

            return true;
        }



        /// <summary>
        /// Gives a one-based view of the stored zero-based index. A stored 0 reads as 1, and
        /// setting 3 writes 2.
        /// </summary>
        public int CurrentPage
        {
            get
            {
                return pEditor.ReadInt32(memoryBlockLocation + PageNoOffset) + 1;
            }
            set
            {
                pEditor.WriteInt32(memoryBlockLocation + PageNoOffset, value - 1);
            }
        }

        /// <summary>
        /// Read as a float at the same address as the fourth signature field, so a valid location
        /// also needs its raw bits to equal those at MagicNumber3Offset.
        /// </summary>
        public float ListUpdateTime
        {
            get
            {
                return pEditor.ReadFloat32(memoryBlockLocation + MagicNumber4Offset);
            }
            set
            {
                pEditor.WriteFloat32(memoryBlockLocation + MagicNumber4Offset, value);
            }
        }

        /// <summary>
        /// Goes through the property, so the update time is read once and then written back 30
        /// lower.
        /// </summary>
        public void RequestUpdate()
        {
            this.ListUpdateTime -= 30;
        }

        /// <summary>
        /// Calls TimingOutWait.Wait(300) between reads and returns only once the update time
        /// differs from the value read on entry. If the time never changes, the loop never ends.
        /// </summary>
        public void WaitForUpdate()
        {
            float lastUpdateTime = this.ListUpdateTime;
            do
            {
                TimingOutWait.Wait(300);
            }
            while (lastUpdateTime == this.ListUpdateTime);
        }

        /// <summary>
        /// Same loop, but it also ends once the caller sets stop. The flag is passed by reference,
        /// so each pass sees its current value.
        /// </summary>
        public void WaitForUpdate(ref bool stop)
        {
            float lastUpdateTime = this.ListUpdateTime;
            do
            {
                TimingOutWait.Wait(300);
            }
            while (lastUpdateTime == this.ListUpdateTime && !stop);
        }

        /// <summary>
        /// Clears the address and detaches the process from the editor. The null check makes a
        /// second call harmless.
        /// </summary>
        public void Dispose()
        {
            memoryBlockLocation = 0;
            if (pEditor != null)
            {
                pEditor.Process = null;
                pEditor = null;
            }
        }
    }
}
