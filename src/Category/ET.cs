/*
 * Builds the edge table for a scanline fill from a list of Edge objects. Horizontal edges are
 * dropped and the rest are sorted by ymin, then by starting x. Ymin and Ymax span all remaining
 * edges, and getEdgeListByY returns the edges that start on a given scanline.
 */
using System.Collections.Generic;

namespace PelviLio.Category
{
    /// <summary>
    /// 边表: 按ymin(再按x)排序, 水平边不进入
    /// </summary>
    public class ET
    {
        private List<Edge> m_EdgeList;

        public int Ymin { get; private set; }
        public int Ymax { get; private set; }

        public ET(List<Edge> edgeList)
        {
            // The caller's list is filtered and sorted in place and kept as m_EdgeList, not
            // copied.
            edgeList.RemoveAll(e => e.IsHorizontal);
            edgeList.Sort((a, b) => a.ymin != b.ymin ? a.ymin.CompareTo(b.ymin) : a.currentx.CompareTo(b.currentx));
            m_EdgeList = edgeList;
            // With no non-horizontal edges, Ymin and Ymax both stay 0.
            if (edgeList.Count > 0)
            {
                Ymin = edgeList[0].ymin;
                // After sorting, the first edge has the smallest ymin, but any edge can have the
                // largest ymax, so the loop takes the maximum.
                Ymax = edgeList[0].ymax;
                foreach (Edge e in edgeList)
                {
                    if (e.ymax > Ymax)
                        Ymax = e.ymax;
                }
            }
        }

        /// <summary>
        /// ymin等于y的边, 没有时返回null
        /// </summary>
        public List<Edge> getEdgeListByY(int y)
        {
            List<Edge> list = m_EdgeList.FindAll(e => e.ymin == y);
            // An empty match gives null, so callers must check for null rather than for Count.
            return list.Count > 0 ? list : null;
        }
    }
}
