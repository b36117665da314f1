/*
 * Saves a graph of ChainLink nodes to a binary file and loads it back, and offers a weighted count
 * and a text export over it. Each ChainLink holds a value, a handle flag, a list of offsets and a
 * Pointers dictionary of child links keyed by child value. SaveToFile writes the depth, then the
 * graph depth-first. A link already written is emitted as its ID only, and child lists are written
 * once per distinct value. LoadFromFile mirrors this with matching caches, so shared links and
 * shared child dictionaries come back shared. The writer and reader must keep the same field
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DotaPlayerSpy
{
    public class ChainLinkHead
    {
        public ChainLink head;
        /// <summary>
        /// The depth limit that RChainLink.ToDepthsFormat passes down as maxDepth.
        /// </summary>
        public int depth;

        private ChainLinkHead() { }

        public ChainLinkHead(ChainLink link, int depth)
        {
            this.head = link;
            this.depth = depth;
        }

        public void SaveToFile(string filename)
        {
            // File.Create overwrites any existing file, and disposing the BinaryWriter closes the
            // stream.
            FileStream fs = File.Create(filename);
            using (BinaryWriter bw = new BinaryWriter(fs))
            {
                Dictionary<int, ChainLink> dcLinks = new Dictionary<int, ChainLink>();
                Dictionary<int, object> dcPtrCache = new Dictionary<int, object>();

                bw.Write(depth);

                save_chainlink(bw, head, dcLinks, dcPtrCache);
            }
        }
        /// <summary>
        /// Writes the ID first so the reader can tell a back-reference from a full record. A new
        /// link writes its ID, Value, IsHandle, offset count and offsets. For the first link with a
        /// given Value, it then writes the child count and each child recursively.
        /// </summary>
        private void save_chainlink(BinaryWriter bw, ChainLink cl, Dictionary<int, ChainLink> dcLinks, Dictionary<int, object> dcPtrCache)
        {
            bw.Write(cl.ID);

            // A repeated link ends after its ID, which also stops cycles from recursing forever.
            if (dcLinks.ContainsKey(cl.ID))
                return;
            dcLinks.Add(cl.ID, cl);

            bw.Write(cl.Value);
            bw.Write(cl.IsHandle);

            bw.Write(cl.Offsets.Count);
            foreach (int offset in cl.Offsets)
                bw.Write(offset);

            // Only the first link seen with this Value writes a child list. Later links with the
            // same Value write nothing more, and the loader hands them that first link's Pointers.
            if (!dcPtrCache.ContainsKey(cl.Value))
            {
                dcPtrCache.Add(cl.Value, null);

                bw.Write(cl.Pointers.Values.Count);
                foreach (ChainLink clPtr in cl.Pointers.Values)
                {
                    save_chainlink(bw, clPtr, dcLinks, dcPtrCache);
                }
            }
        }

        public static ChainLinkHead LoadFromFile(string filename)
        {
            FileStream fs = File.OpenRead(filename);
            using (BinaryReader br = new BinaryReader(fs))
            {
                Dictionary<int, ChainLink> dcLinks = new Dictionary<int, ChainLink>();
                Dictionary<int, Dictionary<int,ChainLink>> dcPtrCache = new Dictionary<int, Dictionary<int,ChainLink>>();

                ChainLinkHead result = new ChainLinkHead();
                result.depth = br.ReadInt32();
                result.head = load_chainlink(br, dcLinks, dcPtrCache);

                return result;
            }
        }

        /// <summary>
        /// Reads an ID, and a known ID returns the link already built. A new link is registered
        /// before its children are read, so references back to it during the recursion resolve. It
        /// takes a fresh ID from the static counter, and file IDs serve only as lookup keys here.
        /// </summary>
        private static ChainLink load_chainlink(BinaryReader br, Dictionary<int, ChainLink> dcLinks, Dictionary<int, Dictionary<int,ChainLink>> dcPtrCache)
        {
            int count;

            int id = br.ReadInt32();
            ChainLink cl;
            if (dcLinks.TryGetValue(id, out cl))
            {
                return cl;
            }
            cl = new ChainLink();
            dcLinks.Add(id, cl);

            cl.Value = br.ReadInt32();
            cl.IsHandle = br.ReadBoolean();

            count = br.ReadInt32();
            cl.Offsets = new List<int>(count);
            for (int i = 0; i < count; i++)
                cl.Offsets.Add(br.ReadInt32());


            Dictionary<int, ChainLink> dcPointers;
            if (!dcPtrCache.TryGetValue(cl.Value, out dcPointers))
            {
                // The dictionary is cached before the children are read, so a descendant with the
                // same Value reuses it and reads no count. Children are added by value, so two
                // children with equal values throw.
                dcPtrCache.Add(cl.Value, cl.Pointers);

                count = br.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    cl.Add(load_chainlink(br, dcLinks, dcPtrCache));
                }
            }
            else
            {
                cl.Pointers = dcPointers;
            }

            return cl;
        }
    }

    public class ChainLink
    {
        /// <summary>
        /// Shared by every instance, so IDs keep rising across all ChainLinks created, loaded ones
        /// included.
        /// </summary>
        static int counter = 0;
        public int ID;
        int value;
        bool isHandle;
        List<int> offsets;
        public Dictionary<int, ChainLink> Pointers;

        public ChainLink()
        {
            ID = counter++;
            this.Pointers = new Dictionary<int, ChainLink>();
        }
        public ChainLink(int value, bool isHandle, List<int> offsets)
        {
            ID = counter++;
            this.value = value;
            this.isHandle = isHandle;
            this.offsets = offsets;
            this.Pointers = new Dictionary<int, ChainLink>();
        }
        public ChainLink(int value, bool isHandle, List<int> offsets, Dictionary<int, ChainLink> Pointers)
        {
            ID = counter++;
            this.value = value;
            this.isHandle = isHandle;
            this.offsets = offsets;
            this.Pointers = Pointers;
        }
        /// <summary>
        /// Keyed by the child's value, so adding a second child with the same value throws.
        /// </summary>
        public void Add(ChainLink cl)
        {
            this.Pointers.Add(cl.value, cl);
        }

        public int Value
        {
            get { return this.value; }
            set { this.value = value; }
        }
        public bool IsHandle
        {
            get { return this.isHandle; }
            set { this.isHandle = value; }
        }
        public List<int> Offsets
        {
            get { return this.offsets; }
            set { this.offsets = value; }
        }

        /// <summary>
        /// Counts this link as 1, plus each child's weighted count. A child's count is 1 plus its
        /// own children's counts, multiplied by its offset count. For example, one child with 2
        /// offsets that has a grandchild with 3 offsets gives 1 + (1 + 3) × 2 = 9.
        /// </summary>
        public int GetTotalPointersCount()
        {
            int count = 1;

            List<ChainLink> Clones = new List<ChainLink>(Pointers.Values);
            for (int i = 0; i < Clones.Count; i++)
            {
                count += get_total_pointers(Clones[i]);
            }

            return count;
        }
        private int get_total_pointers(ChainLink cl)
        {
            int count = 1;

            List<ChainLink> Clones = new List<ChainLink>(cl.Pointers.Values);
            for (int i = 0; i < Clones.Count; i++)
            {
                count += get_total_pointers(Clones[i]);
            }

            count *= cl.offsets.Count;

            return count;
        }

        /// <summary>
        /// For each direct child, writes value plus offset for every offset. The lines are sorted
        /// ascending and written as 8 hex digits, one per line, with duplicates kept.
        /// </summary>
        public void SaveMatchesToTxt(string filename)
        {
            FileStream fs = File.Create(filename);
            using (StreamWriter sw = new StreamWriter(fs))
            {
                List<int> matches = new List<int>();

                foreach (ChainLink cl in Pointers.Values)
                {
                    foreach (int offset in cl.offsets)
                    {
                        matches.Add(cl.Value + offset);
                    }
                }
                matches.Sort();
                foreach (int val in matches)
                {
                    sw.WriteLine(val.ToString("X8"));
                }
            }
        }

        /// <summary>
        /// Shows the value plus the first offset as 8 hex digits, or the value alone when there are
        /// no offsets. Offsets must not be null.
        /// </summary>
        public override string ToString()
        {
            return (value + (offsets.Count > 0 ? offsets[0] : 0)).ToString("X8");
        }
    }
}
