/*
 * Stand-in for kernel32, for Linux: a shared library that Mono loads for "kernel32.dll" through the
 * dllmap in Security.exe.config. It exports what ProcessMemoryEditorApi declares, with the 32-bit
 * layouts of those declarations, and does the work through /proc/<pid>/mem and /proc/<pid>/maps.
 * Memory is shown as a 32-bit Windows process would show it: pages of 4096 bytes, addresses from
 * 0x10000 to 0x7FFEFFFF, each mapping a committed region (a file's mappings that follow one
 * another sharing one allocation base), the gaps between them free. A process's
 * [heap] mapping, where it lies in that range, is its one heap, holding one fixed block: all of it
 * past the allocator's first chunk header.
 * A handle that OpenProcess or CreateToolhelp32Snapshot did not hand out (such as the one Mono
 * gives as Process.Handle) means the process whose id KERNEL32_PROCESS_ID names.
 */
#define _GNU_SOURCE
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MIN_ADDRESS 0x10000ULL
#define END_ADDRESS 0x7FFF0000ULL

#define MEM_COMMIT    0x1000
#define MEM_FREE      0x10000
#define MEM_IMAGE     0x1000000
#define MEM_MAPPED    0x40000
#define MEM_PRIVATE   0x20000
#define LF32_FIXED    1

typedef struct
{
    int32_t dwOemId, dwPageSize, lpMinimumApplicationAddress, lpMaximumApplicationAddress;
    int32_t dwActiveProcessorMask, dwNumberOfProcessors, dwProcessorType, dwAllocationGranularity;
    int16_t wProcessorLevel, wProcessorRevision;
} SYSTEM_INFO;

typedef struct
{
    int32_t BaseAddress, AllocationBase, AllocationProtect, RegionSize, State, Protect, Type;
} MEMORY_BASIC_INFORMATION;

typedef struct
{
    int32_t dwSize, th32ProcessID, th32HeapID, dwFlags;
} HEAPLIST32;

typedef struct
{
    int32_t dwSize, hHandle, dwAddress, dwBlockSize, dwFlags, dwLockCount, dwResvd, th32ProcessID, th32HeapID;
} HEAPENTRY32;

/* A handle is the address of a slot. pid 0 marks a free slot; fd is -1 for a snapshot. */
static struct
{
    int pid;
    int fd;
} slots[64];

static int slot_of(intptr_t handle)
{
    intptr_t offset = handle - (intptr_t)slots;
    if (offset < 0 || offset >= (intptr_t)sizeof slots || offset % sizeof slots[0] != 0)
        return -1;
    return slots[offset / sizeof slots[0]].pid ? (int)(offset / sizeof slots[0]) : -1;
}

static intptr_t hand_out(int pid, int fd)
{
    for (size_t i = 0; i < sizeof slots / sizeof slots[0]; i++)
    {
        if (!slots[i].pid)
        {
            slots[i].pid = pid;
            slots[i].fd = fd;
            return (intptr_t)&slots[i];
        }
    }
    return 0;
}

static int pid_of(intptr_t handle)
{
    int slot = slot_of(handle);
    const char *setting = getenv("KERNEL32_PROCESS_ID");
    if (slot >= 0)
        return slots[slot].pid;
    return setting ? atoi(setting) : 0;
}

static int open_memory(int pid)
{
    char path[64];
    int fd;
    snprintf(path, sizeof path, "/proc/%d/mem", pid);
    fd = open(path, O_RDWR);
    return fd >= 0 ? fd : open(path, O_RDONLY);
}

/* Reads the next line of a maps file; the mapping's path is left empty for an anonymous one. */
static int next_mapping(FILE *maps, unsigned long long *start, unsigned long long *end, char perms[5], char path[4096])
{
    char line[4352];
    int pathAt = 0;
    if (!fgets(line, sizeof line, maps) || sscanf(line, "%llx-%llx %4s %*s %*s %*s %n", start, end, perms, &pathAt) < 3)
        return 0;
    line[strcspn(line, "\n")] = 0;
    strcpy(path, pathAt ? line + pathAt : "");
    return 1;
}

static FILE *open_maps(int pid)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%d/maps", pid);
    return fopen(path, "r");
}

static int find_heap(int pid, unsigned long long *start, unsigned long long *end)
{
    char perms[5], path[4096];
    int found = 0;
    FILE *maps = open_maps(pid);
    while (maps && !found && next_mapping(maps, start, end, perms, path))
        found = strcmp(path, "[heap]") == 0 && *start < END_ADDRESS;
    if (maps)
        fclose(maps);
    if (found && *end > END_ADDRESS)
        *end = END_ADDRESS;
    return found;
}

static int move_memory(intptr_t hProcess, int32_t address, void *buffer, uint32_t size, int32_t *moved, int write)
{
    int slot = slot_of(hProcess);
    int fd = slot >= 0 ? slots[slot].fd : open_memory(pid_of(hProcess));
    ssize_t count = -1;
    if (fd >= 0)
        count = write ? pwrite(fd, buffer, size, (off_t)(uint32_t)address) : pread(fd, buffer, size, (off_t)(uint32_t)address);
    if (slot < 0 && fd >= 0)
        close(fd);
    if (moved)
        *moved = count > 0 ? (int32_t)count : 0;
    return count > 0;
}

intptr_t OpenProcess(uint32_t dwDesiredAccess, int32_t bInheritHandle, uint32_t dwProcessId)
{
    int fd = dwProcessId ? open_memory((int)dwProcessId) : -1;
    intptr_t handle = fd >= 0 ? hand_out((int)dwProcessId, fd) : 0;
    if (!handle && fd >= 0)
        close(fd);
    return handle;
}

int32_t CloseHandle(intptr_t hObject)
{
    int slot = slot_of(hObject);
    if (slot < 0)
        return 0;
    if (slots[slot].fd >= 0)
        close(slots[slot].fd);
    slots[slot].pid = 0;
    return 1;
}

int32_t ReadProcessMemory(intptr_t hProcess, int32_t lpBaseAddress, void *buffer, uint32_t size, int32_t *lpNumberOfBytesRead)
{
    return move_memory(hProcess, lpBaseAddress, buffer, size, lpNumberOfBytesRead, 0);
}

int32_t WriteProcessMemory(intptr_t hProcess, int32_t lpBaseAddress, void *buffer, uint32_t size, int32_t *lpNumberOfBytesWritten)
{
    return move_memory(hProcess, lpBaseAddress, buffer, size, lpNumberOfBytesWritten, 1);
}

void GetSystemInfo(SYSTEM_INFO *si)
{
    memset(si, 0, sizeof *si);
    si->dwPageSize = 4096;
    si->lpMinimumApplicationAddress = (int32_t)MIN_ADDRESS;
    si->lpMaximumApplicationAddress = (int32_t)(END_ADDRESS - 1);
    si->dwActiveProcessorMask = 1;
    si->dwNumberOfProcessors = (int32_t)sysconf(_SC_NPROCESSORS_ONLN);
    si->dwProcessorType = 586;
    si->dwAllocationGranularity = 0x10000;
    si->wProcessorLevel = 6;
}

int32_t VirtualQueryEx(intptr_t hProcess, int32_t lpAddress, MEMORY_BASIC_INFORMATION *mbi, int32_t dwLength)
{
    unsigned long long address = (uint32_t)lpAddress & ~0xFFFu, start, end, next = END_ADDRESS, base = 0, lastEnd = 0;
    char perms[5], path[4096], lastPath[4096] = "";
    FILE *maps;
    if (address >= END_ADDRESS || !(maps = open_maps(pid_of(hProcess))))
        return 0;
    memset(mbi, 0, sizeof *mbi);
    mbi->BaseAddress = (int32_t)address;
    while (next_mapping(maps, &start, &end, perms, path))
    {
        /* A file's mappings that follow one another are one allocation, as an image's sections are. */
        if (path[0] != '/' || start != lastEnd || strcmp(path, lastPath) != 0)
            base = start;
        lastEnd = end;
        strcpy(lastPath, path);
        if (end <= address)
            continue;
        if (start > address)
        {
            next = start < END_ADDRESS ? start : END_ADDRESS;
            break;
        }
        int r = perms[0] == 'r', w = perms[1] == 'w', x = perms[2] == 'x';
        mbi->AllocationBase = (int32_t)base;
        mbi->RegionSize = (int32_t)((end < END_ADDRESS ? end : END_ADDRESS) - address);
        mbi->State = MEM_COMMIT;
        mbi->Protect = mbi->AllocationProtect = x ? (w ? 0x40 : r ? 0x20 : 0x10) : (w ? 0x04 : r ? 0x02 : 0x01);
        mbi->Type = path[0] != '/' ? MEM_PRIVATE : x ? MEM_IMAGE : MEM_MAPPED;
        fclose(maps);
        return sizeof *mbi;
    }
    fclose(maps);
    mbi->RegionSize = (int32_t)(next - address);
    mbi->State = MEM_FREE;
    mbi->Protect = mbi->AllocationProtect = 0x01;
    return sizeof *mbi;
}

intptr_t CreateToolhelp32Snapshot(int32_t dwFlags, int32_t th32ProcessID)
{
    intptr_t handle = hand_out(th32ProcessID ? th32ProcessID : getpid(), -1);
    return handle ? handle : -1;
}

int32_t Heap32ListFirst(intptr_t hSnapshot, HEAPLIST32 *lphl)
{
    int slot = slot_of(hSnapshot);
    unsigned long long start, end;
    if (slot < 0 || !find_heap(slots[slot].pid, &start, &end))
        return 0;
    lphl->dwSize = sizeof *lphl;
    lphl->th32ProcessID = slots[slot].pid;
    lphl->th32HeapID = (int32_t)start;
    lphl->dwFlags = 1;
    return 1;
}

int32_t Heap32ListNext(intptr_t hSnapshot, HEAPLIST32 *lphl)
{
    return 0;
}

int32_t Heap32First(HEAPENTRY32 *lphe, int32_t th32ProcessID, int32_t th32HeapID)
{
    unsigned long long start, end;
    if (!find_heap(th32ProcessID, &start, &end) || (int32_t)start != th32HeapID)
        return 0;
    /* The block's bytes start past the allocator's 16-byte chunk header at the heap's start. */
    memset(lphe, 0, sizeof *lphe);
    lphe->dwSize = sizeof *lphe;
    lphe->hHandle = th32HeapID;
    lphe->dwAddress = th32HeapID + 16;
    lphe->dwBlockSize = (int32_t)(end - start - 16);
    lphe->dwFlags = LF32_FIXED;
    lphe->th32ProcessID = th32ProcessID;
    lphe->th32HeapID = th32HeapID;
    return 1;
}

int32_t Heap32Next(HEAPENTRY32 *lphe)
{
    return 0;
}
