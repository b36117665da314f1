/*
 * Declares kernel32 functions, structures and constants for opening another process, reading and
 * writing its memory, querying its memory regions and walking its heaps. Every address and
 * pointer-sized field is a 32-bit int. These declarations therefore follow the 32-bit layouts of
 * the Windows structures and cannot hold addresses beyond 32 bits.
 */
using System;
using System.Runtime.InteropServices;


namespace ProcessMemoryReaderLib
{
    class ProcessMemoryEditorApi
    {        


        /// <summary>
        /// Filled by GetSystemInfo. The minimum and maximum application addresses bound the range
        /// that a walk over memory regions can cover.
        /// </summary>
        public struct SYSTEM_INFO
        {
            public int dwOemId;
            public int dwPageSize;
            public int lpMinimumApplicationAddress;
            public int lpMaximumApplicationAddress;
            public int dwActiveProcessorMask;
            public int dwNumberOfProcessors;
            public int dwProcessorType;
            public int dwAllocationGranularity;
            public short wProcessorLevel;
            public short wProcessorRevision;
        }

        /// <summary>
        /// Filled by VirtualQueryEx. State holds MEM_COMMIT, MEM_RESERVE or MEM_FREE, Type holds
        /// MEM_IMAGE, MEM_MAPPED or MEM_PRIVATE, and Protect holds PAGE_ flags.
        /// </summary>
        public struct MEMORY_BASIC_INFORMATION
        {
            public int BaseAddress;
            public int AllocationBase;
            public int AllocationProtect;
            public int RegionSize;
            public int State;
            public int Protect;
            public int Type;
        }

        /// <summary>
        /// Filled by Heap32ListFirst and Heap32ListNext. Its process id and heap id are the
        /// arguments Heap32First needs to walk that heap.
        /// </summary>
        public struct HEAPLIST32
        {
            public int dwSize;
            public int th32ProcessID;   // owning process
            public int th32HeapID;      // heap (in owning process's context!)
            public int dwFlags;
        }

        public struct HEAPENTRY32
        {
            public int dwSize;
            public int hHandle;         // handle to arena in which this block lies
            public int dwAddress;         // pointer to the block in memory
            public int dwBlockSize;       // size of the block in bytes
            public int dwFlags;
            public int dwLockCount;
            public int dwResvd;
            public int th32ProcessID;   // owning process
            public int th32HeapID;      // heap block is in
        }

        public const uint PROCESS_VM_READ                       = 0x0010;
        public const uint PROCESS_VM_WRITE                      = 0x0020;
        public const uint PROCESS_VM_OPERATION                  = 0x0008;
        public const uint PROCESS_QUERY_INFORMATION             = 0x0400;
        /// <summary>
        /// The flags are distinct bits, so adding them equals OR-ing them: 0x10 + 0x20 + 0x08 +
        /// 0x400 = 0x438.
        /// </summary>
        public const uint PROCESS_READ_WRITE_QUERY              = PROCESS_VM_READ + PROCESS_VM_WRITE + PROCESS_VM_OPERATION + PROCESS_QUERY_INFORMATION;

        public const int MEM_COMMIT             = 0x1000;             //Allocates physical storage in memory or in the paging file on disk for the specified reserved memory pages. The function also guarantees that when the caller later initially accesses the memory, the contents will be zero. Actual physical pages are not allocated unless/until the virtual addresses are actually accessed.

        public const int MEM_FREE               = 0x10000;

        public const int MEM_RESERVE            = 0x2000;           //Reserves a range of the process's virtual address space without allocating any actual physical storage in memory or in the paging file on disk.

        /// <summary>
        /// These three values belong to the Type field, not to State.
        /// </summary>
        public const int MEM_IMAGE              = 0x1000000;
        public const int MEM_MAPPED             = 0x40000;
        public const int MEM_PRIVATE            = 0x20000;                  //heap, variables
        public const int PAGE_NOACCESS          = 0x01;   
        public const int PAGE_READONLY          = 0x02;    
        public const int PAGE_READWRITE         = 0x04;       
        public const int PAGE_WRITECOPY         = 0x08;  
        public const int PAGE_EXECUTE           = 0x10;
        public const int PAGE_EXECUTE_READ      = 0x20;
        public const int PAGE_EXECUTE_READWRITE = 0x40;
        public const int PAGE_EXECUTE_WRITECOPY = 0x80;
        /// <summary>
        /// These three are modifiers that Protect holds OR'ed with a base protection. An equality
        /// test against a base value fails whenever one of them is set.
        /// </summary>
        public const int PAGE_GUARD             = 0x100;
        public const int PAGE_NOCACHE           = 0x200;
        public const int PAGE_WRITECOMBINE      = 0x400;

        // Heap API flags
        public const int TH32CS_SNAPHEAPLIST    = 0x00000001;

        // Heap entry flags
        public const int LF32_FIXED             = 0x00000001;
        public const int LF32_FREE              = 0x00000002;
        public const int LF32_MOVEABLE          = 0x00000004;



        /// <summary>
        /// Returns IntPtr.Zero on failure. A handle that opens must later be released with
        /// CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr OpenProcess(uint dwDesiredAccess,
           int bInheritHandle, uint dwProcessId);

        [DllImport("kernel32.dll")]
        public static extern int CloseHandle(
            IntPtr hObject
            );

        /// <summary>
        /// Every ReadProcessMemory and WriteProcessMemory overload returns nonzero on success and
        /// reports the bytes moved through its last parameter. In the array form, size must not
        /// exceed buffer.Length.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern int ReadProcessMemory(
            IntPtr hProcess,
            int lpBaseAddress,
            [In, Out] byte[] buffer,
            uint size,
            out int lpNumberOfBytesRead
            );

        /// <summary>
        /// The typed overloads read straight into one value, so size must match its width: 4 for
        /// int and float, 8 for long, 1 for byte.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern int ReadProcessMemory(
            IntPtr hProcess,
            int lpBaseAddress,
            out int value,
            uint size,
            out int lpNumberOfBytesRead
            );

        [DllImport("kernel32.dll")]
        public static extern int ReadProcessMemory(
            IntPtr hProcess,
            int lpBaseAddress,
            out long value,
            uint size,
            out int lpNumberOfBytesRead
            );

        [DllImport("kernel32.dll")]
        public static extern int ReadProcessMemory(
            IntPtr hProcess,
            int lpBaseAddress,
            out byte value,
            uint size,
            out int lpNumberOfBytesRead
            );

        [DllImport("kernel32.dll")]
        public static extern int ReadProcessMemory(
            IntPtr hProcess,
            int lpBaseAddress,
            out float value,
            uint size,
            out int lpNumberOfBytesRead
            );

        [DllImport("kernel32.dll")]
        public static extern int WriteProcessMemory(
            IntPtr hProcess,
            int lpBaseAddress,
            [In, Out] byte[] buffer,
            uint size,
            out int lpNumberOfBytesWritten
            );

        [DllImport("kernel32.dll")]
        public static extern int WriteProcessMemory(
            IntPtr hProcess,
            int lpBaseAddress,
            [In]ref int buffer,
            uint size,
            out int lpNumberOfBytesWritten
            );

        [DllImport("kernel32.dll")]
        public static extern int WriteProcessMemory(
            IntPtr hProcess,
            int lpBaseAddress,
            [In]ref byte buffer,
            uint size,
            out int lpNumberOfBytesWritten
            );

        [DllImport("kernel32.dll")]
        public static extern int WriteProcessMemory(
            IntPtr hProcess,
            int lpBaseAddress,
            [In]ref float buffer,
            uint size,
            out int lpNumberOfBytesWritten
            );

        /// <summary>
        /// Returns the number of bytes written to lpBuffer, or 0 on failure. dwLength is the
        /// structure size. BaseAddress + RegionSize gives the next address to query.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern int VirtualQueryEx(
            IntPtr hProcess,
            int lpAddress,
            ref MEMORY_BASIC_INFORMATION lpBuffer,
            int dwLength
            );


        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern void GetSystemInfo(
        ref SYSTEM_INFO lpSystemInfo
        );

        /// <summary>
        /// Returns -1 on failure. With TH32CS_SNAPHEAPLIST the snapshot lists the heaps of
        /// th32ProcessID, and its handle is closed with CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr CreateToolhelp32Snapshot(
            int dwFlags,
            int th32ProcessID
            );


        /// <summary>
        /// Heap32ListFirst and then Heap32ListNext step through the snapshot's heaps until one
        /// returns false.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool Heap32ListFirst(
            IntPtr hSnapshot,
            out HEAPLIST32 lphl
            );

        [DllImport("kernel32.dll")]
        public static extern bool Heap32ListNext(
            IntPtr hSnapshot,
            out HEAPLIST32 lphl
            );

        /// <summary>
        /// Starts at the first block of the heap named by a HEAPLIST32's process and heap ids.
        /// Heap32Next continues until it returns false.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool Heap32First(
            out HEAPENTRY32 lphe,
            int th32ProcessID,
            int th32HeapID
            );

        [DllImport("kernel32.dll")]
        public static extern bool Heap32Next(
            out HEAPENTRY32 lphe
            );       
    }
}
