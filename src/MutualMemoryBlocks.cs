/*
 * Saves and loads a list of int lists in the same count-prefixed binary layout that StablePointer
 * uses for one pointer's units: first the outer count, then each list's length followed by its
 * ints.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DotaPlayerSpy
{
    public class MutualMemoryBlocks 
    {
        public static void SaveToFile(List<List<int>> mmbList, string filename)
        {
            FileStream fs = File.Create(filename);
            using (BinaryWriter bw = new BinaryWriter(fs))
            {
                bw.Write(mmbList.Count);
                foreach (List<int> lst in mmbList)
                {
                    bw.Write(lst.Count);
                    foreach (int offset in lst)
                        bw.Write(offset);
                }
            }
        }
        /// <summary>
        /// Each list is added to the result before it is filled. A truncated file makes ReadInt32
        /// throw, and a negative inner count fails in the List constructor.
        /// </summary>
        public static List<List<int>> LoadFromFile(string filename)
        {
            List<List<int>> mmbList = new List<List<int>>();

            FileStream fs = File.OpenRead(filename);
            using (BinaryReader br = new BinaryReader(fs))
            {
                int count = br.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    int cntInt = br.ReadInt32();
                    List<int> lst = new List<int>(cntInt);
                    mmbList.Add(lst);
                    for(int j = 0; j < cntInt; ++j)
                        lst.Add(br.ReadInt32());
                }
            }
            return mmbList;
        }
    }
}
