/*
 * Turns a ChainLink graph into reverse links grouped by depth. Each depth maps a parent's value to
 * RChainLink copies of that parent's children. Each copy points back to the list of parents it was
 * reached from. ToDepthsFormat walks from the head down to the head's stored depth.
 */
using System;
using System.Collections.Generic;

namespace DotaPlayerSpy
{
    public class RChainLink
    {
        public int value;
        public bool isHandle;
        public List<int> offsets;
        public List<RChainLink> pNextList;

        private RChainLink() { }

        public RChainLink(int value, bool isHandle, List<int> offsets)
        {
            this.value = value;
            this.isHandle = isHandle;
            this.offsets = offsets;
            this.pNextList = null;
        }

        /// <summary>
        /// Shares the child's offsets list and the given parent list instead of copying them.
        /// </summary>
        public RChainLink(ChainLink clChild, List<RChainLink> rlParentList)
        {
            this.value = clChild.Value;
            this.isHandle = clChild.IsHandle;
            this.offsets = clChild.Offsets;
            this.pNextList = rlParentList;
        }
        public override string ToString()
        {
            return (value + (offsets.Count > 0 ? offsets[0] : 0)).ToString("X8");
        }

        public static Dictionary<int, Dictionary<int, List<RChainLink>>> ToDepthsFormat(ChainLinkHead clh)
        {
            Dictionary<int, Dictionary<int, List<RChainLink>>> depths
                = new Dictionary<int, Dictionary<int, List<RChainLink>>>(3);

            to_depths_format(clh.head, null, depths, 0, clh.depth);

            return depths;
        }
        /// <summary>
        /// Makes sure a dictionary exists for this depth, then expands a parent only the first time
        /// its value appears there. Its children get a one-element back list holding rlParent, or
        /// null at the root. They are recursed into while the incremented depth is below maxDepth
        /// and they have children. With maxDepth 2, the head's children are listed under depth 0
        /// and theirs under depth 1, and nothing goes deeper.
        /// </summary>
        private static void to_depths_format(ChainLink clParent, RChainLink rlParent, Dictionary<int, Dictionary<int, List<RChainLink>>> depths, int depth, int maxDepth)
        {
            Dictionary<int, List<RChainLink>> dcDepth;
            if (!depths.TryGetValue(depth, out dcDepth))
            {
                dcDepth = new Dictionary<int, List<RChainLink>>();
                depths.Add(depth, dcDepth);
            }
            depth++;

            List<RChainLink> rlList;
            if (!dcDepth.TryGetValue(clParent.Value, out rlList))
            {
                rlList = new List<RChainLink>(clParent.Pointers.Values.Count);
                dcDepth.Add(clParent.Value, rlList);

                List<RChainLink> pNext;
                if (rlParent != null)
                {
                    pNext = new List<RChainLink>(1);
                    pNext.Add(rlParent);
                }
                else
                {
                    pNext = null;
                }
                RChainLink rlLink;
                foreach (ChainLink clSub in clParent.Pointers.Values)
                {
                    rlLink = new RChainLink(clSub, pNext);
                
                    rlList.Add(rlLink);
                    if (depth < maxDepth && clSub.Pointers.Values.Count > 0)
                        to_depths_format(clSub, rlLink, depths, depth, maxDepth);
                }
            }
            else
            {
                // A repeated value adds rlParent to the back list of the first copy. Every copy
                // from that first visit was built with the same list, so all of them see the new
                // parent.
                rlList[0].pNextList.Add(rlParent);
            }
        }
    }
}
