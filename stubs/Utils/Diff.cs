// Stand-in for the outside difference helper (Bridarix.Utils.Diff, IDiffable) that the edit box uses
// for tracked changes: a shortest edit script between two sequences (Myers' O(ND) algorithm).
using System;
using System.Collections.Generic;

namespace Bridarix.Utils
{
    /// <summary>
    /// A sequence whose elements can be compared with those of another sequence.
    /// </summary>
    public interface IDiffable
    {
        /// <summary>
        /// Number of elements.
        /// </summary>
        int Length { get; }

        /// <summary>
        /// True if element ix of this sequence equals element otherIX of other.
        /// </summary>
        bool DEqual(int ix, IDiffable other, int otherIX);
    }

    public static class Diff
    {
        /// <summary>
        /// One change: deletedA elements of A from StartA are replaced by insertedB elements of B
        /// from StartB.
        /// </summary>
        public struct Item
        {
            public int StartA;
            public int StartB;
            public int deletedA;
            public int insertedB;
        }

        /// <summary>
        /// Returns the changes that turn a into b with the fewest deleted plus inserted elements,
        /// ordered by position; a deletion and an insertion at the same place form one item.
        /// </summary>
        public static Item[] DiffDiffable(IDiffable a, IDiffable b)
        {
            int n = a.Length, m = b.Length, max = n + m, off = max + 1;
            int[] v = new int[2 * max + 3];
            List<int[]> trace = new List<int[]>();
            int dFound = 0;
            for (int d = 0; d <= max; d++)
            {
                trace.Add((int[])v.Clone());
                bool done = false;
                for (int k = -d; k <= d; k += 2)
                {
                    int x = k == -d || (k != d && v[off + k - 1] < v[off + k + 1]) ? v[off + k + 1] : v[off + k - 1] + 1;
                    int y = x - k;
                    while (x < n && y < m && a.DEqual(x, b, y))
                    {
                        x++;
                        y++;
                    }
                    v[off + k] = x;
                    if (x >= n && y >= m)
                    {
                        done = true;
                        break;
                    }
                }
                if (done)
                {
                    dFound = d;
                    break;
                }
            }

            // Walks the trace back from (n, m), marking each deleted element of a and inserted
            // element of b.
            bool[] del = new bool[n], ins = new bool[m];
            int cx = n, cy = m;
            for (int d = dFound; d > 0; d--)
            {
                int[] pv = trace[d];
                int k = cx - cy;
                int pk = k == -d || (k != d && pv[off + k - 1] < pv[off + k + 1]) ? k + 1 : k - 1;
                int px = pv[off + pk], py = px - pk;
                while (cx > px && cy > py)
                {
                    cx--;
                    cy--;
                }
                if (pk == k + 1)
                    ins[py] = true;
                else
                    del[px] = true;
                cx = px;
                cy = py;
            }

            // Groups consecutive changes into items.
            List<Item> items = new List<Item>();
            int i = 0, j = 0;
            while (i < n || j < m)
            {
                if (i < n && j < m && !del[i] && !ins[j])
                {
                    i++;
                    j++;
                    continue;
                }
                Item it = new Item { StartA = i, StartB = j };
                while (i < n && del[i])
                {
                    i++;
                    it.deletedA++;
                }
                while (j < m && ins[j])
                {
                    j++;
                    it.insertedB++;
                }
                items.Add(it);
            }
            return items.ToArray();
        }
    }
}
