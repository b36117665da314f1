/*
 * The state of a MemoryBlock: Allocated blocks are read at their location, Moveable ones through
 * the handle stored there, Reserved ones hold sub-blocks, and Free and Released ones hold nothing.
 */

namespace DotaPlayerSpy
{
    public enum MemoryBlockState
    {
        Free, Allocated, Moveable, Reserved, Released
    }
}
