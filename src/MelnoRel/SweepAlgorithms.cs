/*
 * Fills a polygon into an 8-bit gray pixel array row by row with a scanline sweep. Consecutive
 * points become edges, and an ET groups them by starting row. For each row from its Ymin to Ymax,
 * an active edge list is pruned, extended, sorted by current x and walked in pairs, and each pair
 * hands one horizontal span to lightUnits. Both doProcess overloads share this sweep. The first
 * paints pixels read from a copy of a QImage and wraps them in a new 8-bit QImage. The second
 * paints into the caller's array and returns a flattened row-major copy of it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using PelviLio.Category;

namespace PelviLio.MelnoRel
{
    public class SweepAlgorithms
    {
        /// <summary>
        /// Returns null when the image is not 8 bits per pixel or when fewer than two points are
        /// given; otherwise painting goes into the array read from qImage.GetCopy().
        /// </summary>
        public static QImage doProcess(Point[] Points, QImage qImage, byte SetGray)
        {
           

            QImage qImage2 = null;
            byte[,] arrayBit = null;
            byte[] byteArray = null;
            if (qImage.BitCount != 8)
            {
                return qImage2;
            }
            if (Points.Length < 2)
            {
                return qImage2;
            }

            List<Edge> AetE2 = new List<Edge>();
            // Each point is joined to the one before it and no edge links the last point back to
            // the first, so a closed outline needs its first point repeated at the end.
            for (int i = 1; i < Points.Length; i++)//获取边
            {
                Edge ed = new Edge(Points[i], Points[i - 1]);
                AetE2.Add(ed);
            }



            ET eT = new ET(AetE2); //这行已经对AetE，进行了排序
            QImage qImageCopy = qImage.GetCopy();
            arrayBit = qImageCopy.ArrayBits;
            // The copy's handle is freed once its pixels have been read into arrayBit, which is
            // the array the sweep paints.
            QilDll.QIL_FreeImage(qImageCopy.ID);
            int width = arrayBit.GetLength(1);
            int height = arrayBit.GetLength(0);
            byteArray = new byte[width * height];

            List<Edge> aetEdge = new List<Edge>();
            for (int i = eT.Ymin; i <= eT.Ymax; i++)
            {
                // Edges whose ymax has been reached leave the active list, so an edge is never
                // used on its ymax row; j steps back after each removal so the element that slides
                // into slot j is still checked.
                for (int j = 0; j < aetEdge.Count; j++)
                {
                    if (aetEdge[j].ymax <= i)
                    {
                        aetEdge.Remove(aetEdge[j]);
                        j--;
                    }
                }

                if (eT.getEdgeListByY(i) != null)
                {
                    aetEdge.AddRange(eT.getEdgeListByY(i));
                }

                // Sorting by currentx orders this row's crossings left to right, so consecutive
                // pairs bound the inside spans.
                aetEdge.Sort(new XComparer());

                int IndexCounter = 0;
                for (int j = 0; j < aetEdge.Count; j++)
                {   //获取交点
                    IndexCounter++;
                    if (j > 0)
                    {
                        if (aetEdge.Count > 1)
                        {

                            // Math.Round with zero digits rounds halves to even, so a currentx of
                            // 2.5 gives 2 and 3.5 gives 4.
                            int startX = (int)Math.Round(aetEdge[j - 1].currentx, 0);
                            int endX = (int)Math.Round(aetEdge[j].currentx, 0);
                            // IndexCounter is even at edges 1, 3, 5 and so on, so spans run
                            // between edges 0–1, 2–3 and onward; with sorted x values 1, 3, 6, 9
                            // the row gets 1–3 and 6–9, and 3–6 is left as it was.
                            if (IndexCounter % 2 == 0)
                            {
                                //每行上的灰度值
                                if (i >= 0 && i < height)
                                {
                                    lightUnits(startX, i, endX, i, arrayBit, SetGray);
                                    // Writes each painted row number to the console.
                                    Console.WriteLine("y:" + i);
                                }
                            }
                            // Every edge before j steps by its deltax here, and the last edge
                            // steps after the loop, so each active edge moves to its next-row x
                            // only when at least two edges are active.
                            aetEdge[j - 1].currentx += aetEdge[j - 1].deltax;

                        }
                    }
                }
                if (aetEdge.Count > 1)
                    aetEdge[aetEdge.Count - 1].currentx += aetEdge[aetEdge.Count - 1].deltax;
            }
            // Row-major flattening: with width 10, row 2 column 3 lands at index 23.
            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    byteArray[i * width + j] = arrayBit[i, j];
                }
            }
            qImage2 = new QImage(width, height, 8, byteArray);

            return qImage2;
        }

        /// <summary>
        /// Runs the same sweep, but ArrayBit itself is painted and stays changed after the call,
        /// while the return value is a flattened copy; no bit-depth check is made, and bFillOutside
        /// makes lightUnits paint what lies outside each span.
        /// </summary>
        public static byte[] doProcess(Point[] Points,byte [,]ArrayBit, byte SetGray,bool bFillOutside=false)
        {
            byte[] byteArray = null;//返回的图像数据
            if (Points.Length < 2)
            {
                return byteArray;
            }

            List<Edge> AetE2 = new List<Edge>();
            for (int i = 1; i < Points.Length; i++)//获取边
            {
                Edge ed = new Edge(Points[i], Points[i - 1]);
                AetE2.Add(ed);
            }



            ET eT = new ET(AetE2); //这行已经对AetE，进行了排序

            int width = ArrayBit.GetLength(1);
            int height = ArrayBit.GetLength(0);
            byteArray = new byte[width * height];

            List<Edge> aetEdge = new List<Edge>();
            for (int i = eT.Ymin; i <= eT.Ymax; i++)
            {
                for (int j = 0; j < aetEdge.Count; j++)
                {
                    if (aetEdge[j].ymax <= i)
                    {
                        aetEdge.Remove(aetEdge[j]);
                        j--;
                    }
                }

                if (eT.getEdgeListByY(i) != null)
                {
                    aetEdge.AddRange(eT.getEdgeListByY(i));
                }

                aetEdge.Sort(new XComparer());

                int IndexCounter = 0;
                for (int j = 0; j < aetEdge.Count; j++)
                {   //获取交点
                    IndexCounter++;
                    if (j > 0)
                    {
                        if (aetEdge.Count > 1)
                        {

                            int startX = (int)Math.Round(aetEdge[j - 1].currentx, 0);
                            int endX = (int)Math.Round(aetEdge[j].currentx, 0);
                            if (IndexCounter % 2 == 0)
                            {
                                //每行上的灰度值
                                if (i >= 0 && i < height)
                                {
                                    lightUnits(startX, i, endX, i, ArrayBit, SetGray, bFillOutside);
                                    Console.WriteLine("y:" + i);
                                }
                            }
                            aetEdge[j - 1].currentx += aetEdge[j - 1].deltax;

                        }
                    }
                }
                if (aetEdge.Count > 1)
                    aetEdge[aetEdge.Count - 1].currentx += aetEdge[aetEdge.Count - 1].deltax;
            }
            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    byteArray[i * width + j] = ArrayBit[i, j];
                }
            }
        

            return byteArray;
        }
        /// <summary>
        /// Orders edges by ascending currentx, with equal values comparing as 0.
        /// </summary>
        private class XComparer : IComparer<Edge>
        {
            public int Compare(Edge a, Edge b)
            {
                if (a.currentx > b.currentx)
                {
                    return 1;
                }
                else if (a.currentx == b.currentx)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
        }
        /// <summary>
        /// Only row ys is painted, which equals both startY and endY in each caller; the x ends are
        /// swapped into order first, so a span given right to left still fills.
        /// </summary>
        private static void lightUnits(int startX, int startY, int endX, int endY,byte[,] ArrayBit, byte SetGray, bool bFillOutside = false)
        {
            //计算x,y开始结束值

            int xs, ys, xe, ye;
            if (startX > endX)
            {
                xs = endX;
                xe = startX;
            }
            else
            {
                xs = startX;
                xe = endX;
            }
            if (startY > endY)
            {
                ys = endY;
                ye = startY;
            }
            else
            {
                ys = startY;
                ye = endY;
            }

            if (bFillOutside)
            {//按边缘点填充
                // Outside mode writes every column of the row except xs through xe, so span 3–5 on
                // a width-8 row paints 0–2 and 6–7; with several spans on one row, each call
                // repaints the columns outside its own range.
                for (int x = 0; x < ArrayBit.GetLength(1); x++)
                {
                    if (x < xs || x > xe)
                    {
                        ArrayBit[ys, x] = SetGray;

                    }
                }
            }
            else
            {//按边缘点内部绘制
                for (int x = xs; x <= xe; x++)
                {
                    // Columns are clipped to the array width, so a span reaching past either side
                    // is cut short instead of indexing out of range; the caller has already
                    // limited the row to 0 through height-1.
                    if (x >= 0 && x < ArrayBit.GetLength(1))
                    {
                        ArrayBit[ys, x] = SetGray;

                    }
                }
            }

        }
    }
}
