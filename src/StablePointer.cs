/*
 * Reads and writes lists of StablePointer objects, each a list of int lists, as a flat
 * little-endian binary file through BinaryReader and BinaryWriter. The file starts with the number
 * of pointers. Each pointer then gives its unit count, and each unit gives its int count followed
 * by those ints. Loading must read the values in exactly the order SaveToFile writes them.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DotaPlayerSpy
{
    public class StablePointer
    {
        /// <summary>
        /// Each inner list is one unit of ints. The constructor keeps the caller's list itself
        /// rather than a copy.
        /// </summary>
        public List<List<int>> units;
        public StablePointer(List<List<int>> units)
        {
            this.units = units;
        }
        /// <summary>
        /// Disposing the BinaryReader also closes the FileStream. A truncated file makes ReadInt32
        /// throw, so no partial list is ever returned.
        /// </summary>
        public static List<StablePointer> LoadFromFile(string filename)
        {
            List<StablePointer> spList = new List<StablePointer>();
            FileStream fs = File.OpenRead(filename);
            using (BinaryReader br = new BinaryReader(fs))
            {
                int count = br.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    load_stable_pointer(br, spList);
                }
            }
            return spList;
        }
        private static void load_stable_pointer(BinaryReader br, List<StablePointer> spList)
        {
            // A negative count read here makes the List capacity constructor throw.
            int cnt = br.ReadInt32();
            List<List<int>> units = new List<List<int>>(cnt);
            for (int i = 0; i < cnt; ++i)
            {
                int cntInt = br.ReadInt32();
                List<int> lst = new List<int>(cntInt);
                for(int j = 0; j < cntInt; ++j)
                    lst.Add(br.ReadInt32());
                units.Add(lst);
            }
            spList.Add(new StablePointer(units));
        }
        /// <summary>
        /// Example: one pointer with the single unit [5, 9] writes the ints 1, 1, 2, 5, 9, which is
        /// 20 bytes. File.Create overwrites any existing file.
        /// </summary>
        public static void SaveToFile(List<StablePointer> spList, string filename)
        {
            FileStream fs = File.Create(filename);
            using (BinaryWriter bw = new BinaryWriter(fs))
            {
                bw.Write(spList.Count);
                foreach (StablePointer sp in spList)
                {
                    save_stable_pointer(bw, sp);
                }
            }
        }
        private static void save_stable_pointer(BinaryWriter bw, StablePointer sp)
        {
            bw.Write(sp.units.Count);
            foreach (List<int> unit in sp.units)
            {
                bw.Write(unit.Count);
                foreach (int offset in unit)
                    bw.Write(offset);
            }
        }
    }
}
