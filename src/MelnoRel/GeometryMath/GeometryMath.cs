/*
 * Static 2D helpers for System.Drawing shapes: a point-in-rectangle test, a bounding box around a
 * point set, and conversions from float points and rectangles to integer points and QIL_RECTF.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace PelviLio.MelnoRel.GeometryMath
{
    public class GeometryMath
    {
        /// <summary>
        /// 判断一个点是否在矩形内
        /// </summary>
        /// <param name="rectangleF">矩形</param>
        /// <param name="pointF">点</param>
        /// <returns></returns>
        public static bool IsPointInRect(RectangleF rectangleF, PointF pointF)
        {
            // Each product is at most 0 only when the coordinate lies between the two edges, edges
            // included. With X=0 and W=10, px=5 gives -25 (inside) and px=12 gives 24 (outside). A
            // negative width or height works the same way.
            double t1 = (pointF.X - rectangleF.X) * (pointF.X - rectangleF.X - rectangleF.Width);
            double t2 = (pointF.Y - rectangleF.Y) * (pointF.Y - rectangleF.Y - rectangleF.Height);
            return t1 <= 0 && t2 <= 0;
        }
        /// <summary>
        /// 获取包围一个多边形的最小矩形
        /// </summary>
        /// <param name="pointF">多边形的点集</param>
        /// <returns>最小外接矩形</returns>
        public static RectangleF GetSimpleRectByPolygon(PointF[] pointF)
        {
            RectangleF rect = new RectangleF();
            List<float> listX = pointF.Select(t => t.X).OrderBy(t => t).ToList();
            List<float> listY = pointF.Select(t => t.Y).OrderBy(t => t).ToList();
            // First and Last throw InvalidOperationException on an empty array. A single point
            // gives a rectangle of zero size.
            float minX = listX.First();
            float maxX = listX.Last();
            float minY = listY.First();
            float maxY = listY.Last();
            rect.X = minX;
            rect.Y = minY;
            rect.Width = maxX - minX;
            rect.Height = maxY - minY;
            return rect;
        }

        /// <summary>
        /// 转换点
        /// </summary>
        /// <param name="pointF"></param>
        /// <returns></returns>
        public static Point[] TransformPoint(PointF[] pointF)
        {
            Point[] ptRet = new Point[pointF.Length];
            for (int i = 0; i < pointF.Length; i++)
            {
                // The int cast truncates toward zero, so -1.7 becomes -1 and 2.9 becomes 2.
                ptRet[i].X = (int)pointF[i].X;
                ptRet[i].Y = (int)pointF[i].Y;
            }
            return ptRet;
        }

        public static QilDll.QIL_RECTF TransformRectF(RectangleF rectangleF)
        {
            // Position and size are copied field by field; nothing is converted.
            QilDll.QIL_RECTF qil_rect = new QilDll.QIL_RECTF();
            qil_rect.x= rectangleF.X;
            qil_rect.y = rectangleF.Y;
            qil_rect.w = rectangleF.Width;
            qil_rect.h = rectangleF.Height;
            return qil_rect;
        }
    }
}
