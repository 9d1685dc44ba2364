/*
 * Holds one polygon edge for scanline filling, oriented from its lower-y end: currentx starts at
 * that end's x and deltax is the x change per unit of y.
 */
using System;
using System.Drawing;

namespace PelviLio.Category
{
    /// <summary>
    /// 扫描线填充的边: 从ymin到ymax, currentx为当前扫描线上的x, deltax = dx/dy
    /// </summary>
    public class Edge
    {
        public int ymin;
        public int ymax;
        public double currentx;
        public double deltax;

        public Edge(Point p1, Point p2)
        {
            Point pLow = p1.Y <= p2.Y ? p1 : p2;
            Point pHigh = p1.Y <= p2.Y ? p2 : p1;
            ymin = pLow.Y;
            ymax = pHigh.Y;
            currentx = pLow.X;
            // Example: (0,0) to (4,2) gives ymin 0, ymax 2, currentx 0, deltax 2. Equal y values
            // give 0, which avoids a division by zero.
            deltax = ymax == ymin ? 0 : (double)(pHigh.X - pLow.X) / (ymax - ymin);
        }

        public bool IsHorizontal
        {
            get { return ymin == ymax; }
        }
    }
}
