/*
 * Holds one player's account number, name and a raw Data value whose second byte selects the team,
 * plus a serializable list type for groups of players.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DotaPlayerSpy
{
    public class Player
    {
        public ulong SteamID { get; set; }
        public string Name { get; set; }
        internal int Side 
        {
            get
            {
                // Takes bits 8 to 15 of Data. Data 0x7A05 gives byte 0x7A and side 2, 0x7205 gives
                // side 1, and any other byte gives 0.
                switch ((byte)(Data >> 8))
                {
                    case 0x72:
                        return 1;
                    case 0x7A:
                        return 2;
                    default:
                        return 0;
                }
            }
        }
        internal int Data { get; set; }

        public override string ToString()
        {
            // SteamID prints as hex padded to at least 8 digits, and Data to at least 4.
            return (Name + "[" +SteamID.ToString("X8") + "]" + Data.ToString("X4"));
        }
    }

    [Serializable()]
    public class PlayerCollection : List<Player>
    {
        public PlayerCollection() { }
        public PlayerCollection(IEnumerable<Player> players)
        {
            AddRange(players);
        }
    }
}
