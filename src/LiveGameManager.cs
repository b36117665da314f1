/*
 * Scans the client's 64 KB memory blocks for match records and builds one LiveGameManager per
 * record, with its mode and the players parsed after it. FromProcess copies each block into a
 * local buffer. FromMemoryBlock then slides byte by byte over it, looking for a masked 32-bit
 * header. On a match, a parse method searches forward for the first value shaped like an account
 * ID and reads players from just before it. Instances built this way carry only Players, Mode and
 * the record address. The live properties that read the process need an instance built with an
 * editor.
 */
using System.Diagnostics;
using ProcessMemoryReaderLib;
using System;
using System.Collections.Generic;
using System.Text;

namespace DotaPlayerSpy
{
    public partial class LiveGameManager
    {
        public static readonly int TempReplayPathOffset = 0xD9C;

        public static readonly int ChargesOffset        = 68;

        public static readonly int StatusCodeOffset     = 0x2338;
        public static readonly int PostSteamIDOffset = 8;
        public static readonly int NickOffset = PostSteamIDOffset + 2;
        public static readonly int STATUS_NONE          = 0x4E4F4E45;
        public static readonly int STATUS_LOOP          = 0x4C4F4F50;

        public static readonly int MAGIC_NUMBER         = 0x20CE95B0;
        public static readonly int MAGIC_NUMBER2        = 0x0420CE95;
        public static readonly int MAGIC_NUMBER3        = 0x0420CE00;
        public static readonly int MAGIC_NUMBER_XIN     = 0x0420CEA6;
        public static readonly int MAGIC_NUMBER_XIN2    = 0x0420CE00;
        public static readonly byte POST_STEAMID_CHAR = 0x12;
        public static readonly byte POST_NICK_CHAR = 0x18;

        public static readonly int TurboModeLocation = 0x6FA8B164;

        public enum GameMode
        {
            AllPick, Unknown
        }

        ProcessMemoryEditor pEditor;
        /// <summary>
        /// An absolute address in the target process. For scanned records it is the header's
        /// position, or 4 bytes past it for the non-AllPick headers.
        /// </summary>
        public int memoryBlockLocation;
        int lastPosition;
        public List<Player> Players { get; private set; }
        public GameMode Mode { get; private set; }

        public static int ReplayRestartWaitTime = 1000;

        public LiveGameManager()
        { }

        public LiveGameManager(ProcessMemoryEditor pEditor, int memoryBlockLocation)
        {
            this.pEditor = pEditor;
            this.memoryBlockLocation = memoryBlockLocation;
        }

        public static List<LiveGameManager> FromProcess(Process process)
        {
            MemoryMap mm = MemoryMap.FromProcess(process, false);
            // Min and max are equal, so only blocks exactly 0x10000 bytes long are scanned.
            List<MemoryBlock> blocks = mm.GetBlocksInSizeRange(0x10000, 0x10000);
            ProcessMemoryEditor pEditor = new ProcessMemoryEditor();
            pEditor.Process = process;

            List<LiveGameManager> result = new List<LiveGameManager>();


            pEditor.OpenProcess();
            int p = 0;
            foreach (MemoryBlock block in blocks)
            {
                // Allocate returns 0 when it copied nothing, and such a block is skipped. Free
                // after parsing drops the copy, so only one block's bytes are held at a time.
                if (block.Allocate(pEditor) != 0)
                {
                    FromMemoryBlock(block, result);
                    block.Free();
                }
                p++;
                // Prints progress every 500 blocks.
                if (p % 500 == 0)
                    Console.WriteLine("progress: " + p + " / " + blocks.Count);
            }
            pEditor.CloseHandle();

            return result;
        }

        /// <summary>
        /// The loop stops 8 bytes before the end of the buffer, so every 4-byte header read stays
        /// inside it; the parsers get the buffer's end and read no further. The mask 0xFFFF00FF
        /// ignores the second-lowest byte of the little-endian value, so each case matches 256
        /// byte patterns. A parser may move ptr forward, and the ptr++ below then resumes one byte
        /// past where it stopped.
        /// </summary>
        unsafe private static void FromMemoryBlock(MemoryBlock block, List<LiveGameManager> found)
        {
            if (block.buffer == null) return;

            fixed (byte* bytes = block.buffer)
            {
                byte* ptr = bytes;
                byte* ptrLimit = ptr + (block.buffer.Length - 8);
                byte* end = ptr + block.buffer.Length;
                while (ptr <= ptrLimit)
                {
                    uint foundSignature = *((uint*)ptr);
                    uint masked = foundSignature & 0xFFFF00FF;

                    switch (masked)
                    {
                        case 134348810:
                            // Passes the header's own address in the process as the record
                            // location.
                            parseAllPick(ref ptr, block.Location + (int)(ptr - bytes), found, end);
                            break;

                        case 134283274:
                        case 134414346:
                        case 134479882:
                        case 134545418:
                        case 134610954:
                            // For these headers, ptr first skips the 4-byte header. The recorded
                            // address and the ID search therefore start 4 bytes later than for
                            // AllPick.
                            ptr += 4;
                            parseUnknownMode(ref ptr, masked, block.Location + (int)(ptr - bytes), found, end);
                            break;
                    }
                    ptr++;
                }
            }
        }

        /// <summary>
        /// Looks up to 190 bytes ahead for an account ID. On failure ptr is restored and nothing is
        /// added. On success the search leaves ptr one byte past the ID's first byte, and stepping
        /// back 5 puts it 4 bytes before the ID, where player parsing begins. A record that yields
        /// no players is dropped.
        /// </summary>
        unsafe private static bool parseAllPick(ref byte* ptr, int memLocation, List<LiveGameManager> found, byte* end)
        {
            if (!reachSteamIDFast(ref ptr, 190, end))
                return false;
            ptr -= 5;

            List<Player> players = new List<Player>();
            parsePlayers(ref ptr, players, end);

            if (players.Count > 0)
            {
                LiveGameManager lgm = new LiveGameManager()
                {
                    Players = players,
                    Mode = GameMode.AllPick,
                    memoryBlockLocation = memLocation,
                };
                found.Add(lgm);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Same search and player read as parseAllPick, but the result is tagged GameMode.Unknown.
        /// </summary>
        unsafe private static bool parseUnknownMode(ref byte* ptr, uint headerValue, int memLocation, List<LiveGameManager> found, byte* end)
        {
            if (!reachSteamIDFast(ref ptr, 190, end))
                return false;
            ptr -= 5;

            List<Player> players = new List<Player>();
            parsePlayers(ref ptr, players, end);

            if (players.Count > 0)
            {
                LiveGameManager lgm = new LiveGameManager()
                {
                    Players = players,
                    Mode = GameMode.Unknown,
                    memoryBlockLocation = memLocation,
                };
                found.Add(lgm);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Calls parsePlayer repeatedly, each call moving ptr on, until it returns null. The list
        /// may stay empty.
        /// </summary>
        unsafe private static void parsePlayers(ref byte* ptr, List<Player> result, byte* end)
        {
            Player player;
            while ((player = parsePlayer(ref ptr, end)) != null)
                result.Add(player);
        }

        /// <summary>
        /// Reads the player whose record starts at ptr, 4 bytes before its SteamID: Data is the int
        /// there, and the name runs from NickOffset past the ID up to POST_NICK_CHAR. Returns null,
        /// with ptr unchanged, where no such record stands before end. Otherwise ptr moves to the
        /// next player's record, or just past the name where no ID follows.
        /// </summary>
        unsafe private static Player parsePlayer(ref byte* ptr, byte* end)
        {
            byte* steamID = ptr + 4;
            if (steamID + PostSteamIDOffset >= end || !IsValidSteamID(*(ulong*)steamID) || steamID[PostSteamIDOffset] != POST_STEAMID_CHAR)
                return null;
            byte* nameEnd = steamID + NickOffset;
            if (!reachByteFast(ref nameEnd, POST_NICK_CHAR, 255, end))
                return null;

            Player player = new Player()
            {
                Data = *(int*)ptr,
                SteamID = *(ulong*)steamID,
                Name = Encoding.UTF8.GetString(steamID + NickOffset, (int)(nameEnd - 1 - (steamID + NickOffset))),
            };
            ptr = nameEnd;
            if (reachSteamIDFast(ref ptr, 16, end))
                ptr -= 5;
            return player;
        }

        /// <summary>
        /// Accepts a value only when its upper 32 bits equal 0x01100001; the low 32 bits may be
        /// anything. So 0x0110000100001234 passes, and 0x0110000200001234 fails.
        /// </summary>
        private static bool IsValidSteamID(ulong SteamID)
        {
            const ulong MASK     = 0xFFFFFFFF00000000;
            const ulong MAGIC_NO = 0x0110000100000000;
            return ((SteamID & MASK) == MAGIC_NO);
        }

        /// <summary>
        /// Walks forward at most maxDistance + 1 bytes, never up to end, and stops early at a zero
        /// byte. If byteToReach is found, ptr is left just after it. Otherwise ptr is restored and
        /// false is returned.
        /// </summary>
        private unsafe static bool reachByteFast(ref byte* ptr, byte byteToReach, int maxDistance, byte* end)
        {
            byte* ptrOriginal = ptr;
            byte* ptrLimit = ptr + maxDistance < end - 1 ? ptr + maxDistance : end - 1;
            while (ptr <= ptrLimit && *ptr != 0)
            {
                if (*(ptr++) == byteToReach)
                    return true;
            }
            ptr = ptrOriginal;
            return false;
        }

        /// <summary>
        /// Tests every byte offset from ptr up to ptr + maxDistance as an unaligned 8-byte value,
        /// so the last read ends 7 bytes past the limit, but never past end. The post-increment
        /// leaves ptr one byte past the ID's start on success. On failure ptr is put back.
        /// </summary>
        private unsafe static bool reachSteamIDFast(ref byte* ptr, int maxDistance, byte* end)
        {
            byte* ptrOriginal   = ptr;
            byte* ptrLimit      = ptr + maxDistance < end - 8 ? ptr + maxDistance : end - 8;
            while (ptr <= ptrLimit)
            {
                if (IsValidSteamID(*(ulong*)(ptr++)))
                {
                    return true;
                }
            }
            ptr = ptrOriginal;
            return false;
        }

        /// <summary>
        /// Reads the byte 8 bytes past the record address. Only instances built with an editor can
        /// use this, because scanned ones have none.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return (pEditor.ReadByte(memoryBlockLocation + PostSteamIDOffset) == POST_STEAMID_CHAR);
            }
        }

        /// <summary>
        /// Reads the name NickOffset past the record address up to POST_NICK_CHAR, stopping at a
        /// zero byte as reachByteFast does.
        /// </summary>
        public string Nickname
        {
            get
            {
                List<byte> nick = new List<byte>();
                byte b;
                for (int i = memoryBlockLocation + NickOffset; (b = pEditor.ReadByte(i)) != POST_NICK_CHAR && b != 0; i++)
                    nick.Add(b);
                return Encoding.UTF8.GetString(nick.ToArray());
            }
        }

        /// <summary>
        /// A 32-bit value 68 bytes past the record address, read and written in place in the target
        /// process.
        /// </summary>
        public int CurrentCharges
        {
            get
            {
                return pEditor.ReadInt32(memoryBlockLocation + ChargesOffset);
            }
            set
            {
                pEditor.WriteInt32(memoryBlockLocation + ChargesOffset, value);
            }
        }

        public ProcessPriorityClass ProcessPriority
        {
            get
            {
                return pEditor.Process.PriorityClass;
            }
        }

        /// <summary>
        /// Unlike LiveGameListManager.Dispose, this does not check for a null editor, so it needs
        /// an instance built with one.
        /// </summary>
        public void Dispose()
        {
            memoryBlockLocation = 0;
            pEditor.Process = null;
            pEditor = null;
        }

        /// <summary>
        /// Produces, for example, "[0ABC1234] [AllPick]  " followed by each player's ToString,
        /// joined with commas.
        /// </summary>
        public override string ToString()
        {
            return "[" + memoryBlockLocation.ToString("X8") + "] [" + Mode + "]  " + string.Join(",", Players.ConvertAll<string>(p => p.ToString()).ToArray());
        }

        /// <summary>
        /// Equal when the mode and the ordered list of player SteamIDs match. The address is
        /// ignored, so one match found at two addresses compares equal. Objects of other types fall
        /// back to base.Equals.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is LiveGameManager)
            {
                LiveGameManager oLgm = obj as LiveGameManager;
                if (Mode != oLgm.Mode)
                    return false;

                if (Players.Count != oLgm.Players.Count)
                    return false;
                for (int i = 0; i < Players.Count; i++)
                    if (Players[i].SteamID != oLgm.Players[i].SteamID)
                        return false;

                return true;
            }
            return base.Equals(obj);
        }
    }
}
