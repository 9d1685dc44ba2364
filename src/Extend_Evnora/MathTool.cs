/*
 * Geometry helpers for 2D points: intersecting a line segment with a circle, the area of a
 * polygon, sorting point pairs by Y, and rotating points about a centre. The static methods work
 * on PointF values or plain arrays. The rotation methods are instance methods on the nested Point
 * struct. RotatePoint uses radPOX to get a point's polar angle around the centre, then rebuilds
 * the point at the shifted angle.
 */
using System;
using System.Drawing;

namespace PelviLio.Extend_Evnora
{
    public class MathTool
    {
        /// <summary>
        /// 直线与圆的交点
        /// </summary>
        /// <param name="ptInter1">第一个点</param>
        /// <param name="ptInter2">第二个点</param>
        /// <returns></returns>
        public static bool LineInterCircle(PointF ptStart, PointF ptEnd, PointF ptCenter, double Radius2, ref PointF ptInter1, ref PointF ptInter2)
        {
            // Tolerance that lets an intersection lying just outside either end of the segment
            // still count as on it.
            double dValue = 0.00001;
            // 65536 in both coordinates marks an intersection that is not on the segment; each
            // point is overwritten only when its distance along the segment falls within it.
            ptInter1.X = ptInter2.X = ptInter1.Y = ptInter2.Y = 65536;
            float fLen = (float)Math.Sqrt((ptEnd.X - ptStart.X) * (ptEnd.X - ptStart.X) + (ptEnd.Y - ptStart.Y) * (ptEnd.Y - ptStart.Y));
            PointF ptDir = new PointF();//e
            ptDir.X = (ptEnd.X - ptStart.X) / fLen;
            ptDir.Y = (ptEnd.Y - ptStart.Y) / fLen;
            PointF ptTemp = new PointF();//a
            ptTemp.X = ptCenter.X - ptStart.X;
            ptTemp.Y = ptCenter.Y - ptStart.Y;
            // Radius2 is the squared radius. pming is the distance from the start, along the
            // segment direction, to the foot of the perpendicular from the centre. Radius2 - |a|^2
            // + pming^2 is then the squared half-chord, which is negative when the line misses the
            // circle.
            float pming = ptTemp.X * ptDir.X + ptTemp.Y * ptDir.Y;
            float pming2 = pming * pming;
            float fTemp = ptTemp.X * ptTemp.X + ptTemp.Y * ptTemp.Y;
            if (Radius2 - fTemp + pming2 < 0)
            {
                return false;
            }
            float fFu2 = (float)Math.Sqrt(Radius2 - fTemp + pming2);
            // Example: start (0,0), end (10,0), centre (5,0) and Radius2 9 give pming 5 and
            // half-chord 3. The intersections are then at distances 2 and 8, i.e. (2,0) and (8,0).
            float Len1 = pming - fFu2;
            if (Len1 > -dValue && Len1 - fLen < dValue)
            {
                ptInter1.X = ptStart.X + Len1 * ptDir.X;
                ptInter1.Y = ptStart.Y + Len1 * ptDir.Y;
            }
            Len1 = pming + fFu2;
            if (Len1 > -dValue && Len1 - fLen < dValue)
            {
                ptInter2.X = ptStart.X + Len1 * ptDir.X;
                ptInter2.Y = ptStart.Y + Len1 * ptDir.Y;
            }
            // True only means the infinite line meets the circle; each point still holds the 65536
            // marker when it lies off the segment.
            return true;
        }

        //计算由顺时针排列的多边形面积
        public static double CalculateArea(int count, double[] X, double[] Y)
        {
            // Shoelace formula: sums x[i]*y[i+1] and y[i]*x[i+1], wrapping the last vertex back to
            // the first. Abs makes the result the same for either winding order, and it is rounded
            // to 2 decimals. Example: the unit square (0,0),(1,0),(1,1),(0,1) gives 0.5*|2-0| = 1;
            // count 0 gives 0.
            double areaValue = 0;
            double areaValue1 = 0;
            for (int i = 0; i < count; i++)
            {
                double x2 = X[i];
                double y3 = (i + 1 < count) ? Y[(i + 1)] : Y[0];
                areaValue += x2 * y3;
                double y2 = Y[i];
                double x3 = (i + 1 < count) ? X[(i + 1)] : X[0];
                areaValue1 += y2 * x3;
            }
            return Math.Round(Math.Abs(0.5 * (areaValue - areaValue1)),2);
        }
        /// <summary>
        /// 按Y坐标对点排序
        /// </summary>
        /// <param name="a"></param>
        /// <param name="n"></param>
        /// <returns></returns>
        public static double[,] SortXY(double[,] a, int n)
        {
            // Selection sort, in place, of the first n rows by column 1 (Y) ascending. Both
            // columns are swapped so each X stays with its Y, and the same array is returned.
            // Example: rows (5,3),(1,1),(2,2) become (1,1),(2,2),(5,3).
            for (int row = 0; row < n - 1; row++)
            {
                int ind = row;
                for (int other = row + 1; other < n; other++)
                {
                    if (a[ind, 1] > a[other, 1])
                        ind = other;
                }
                if (ind != row)
                {
                    for (int col = 0; col < 2; col++)
                    {
                        double temp = a[ind, col];
                        a[ind, col] = a[row, col];
                        a[row, col] = temp;
                    }
                }
            }
            return a;
        }

        #region 矩形转动
        //直线转动
        private double radPOX(Point O, double p_x, double p_y)
        {
            // Returns the angle of (p_x, p_y) around O in radians, counterclockwise from +X with Y
            // taken as upward, in the range 0 to 2*pi. Axis cases are handled first so Atan never
            // divides by zero, and p equal to O gives 0. Example: p (-1,1) around (0,0) lies in
            // the second quadrant, so pi - Atan(1) = 3*pi/4.
            double O_x = O.x; double O_y = O.y;
            if (p_x == O_x && p_y == O_y) return 0; //原点                
            else if (p_y == O_y && p_x > O_x) return 0;                // 水平右方 
            else if (p_y == O_y && p_x < O_x) return Math.PI;      //水平左方
            else if (p_x == O_x && p_y > O_y) return Math.PI / 2;     // 垂直上方
            else if (p_x == O_x && p_y < O_y) return Math.PI * 1.5;    // 垂直下方
            else if (p_x > O_x && p_y > O_y) return Math.Atan((p_y - O_y) / (p_x - O_x));          //第一掾限 0>rad>90
            else if (p_x < O_x && p_y > O_y) return Math.PI - Math.Atan((p_y - O_y) / -(p_x - O_x));    //第二掾限 90<=rad<180
            else if (p_x < O_x && p_y < O_y) return Math.PI + Math.Atan((p_y - O_y) / (p_x - O_x));    //第三掾限 180<=rad<270
            else if (p_x > O_x && p_y < O_y) return Math.PI * 2 - Math.Atan(-(p_y - O_y) / (p_x - O_x)); //第四掾限 270<=rad<360
            else return 0;
        }

        /// <summary>
        /// Double-precision point used by the rotation methods. ToString prints both coordinates
        /// with three decimals in the current culture, e.g. (1.5, 2) as 1.500,2.000.
        /// </summary>
        public struct Point
        {
            public double x;
            public double y;
            public Point(double x, double y) { this.x = x; this.y = y; }
            public double DistanceTo(Point p)
            {
                return Math.Sqrt((p.x - x) * (p.x - x) + (p.y - y) * (p.y - y));
            }
            public override string ToString()
            {
                return x.ToString("#0.000") + "," + y.ToString("#0.000");
            }
        }
        /// <summary>
        /// 求P绕O旋转后坐标，适于机器视觉坐标系，旋转方向是顺时针
        /// </summary>
        /// <param name="P"></param>
        /// <param name="O"></param>
        /// <param name="rad"></param>
        /// <returns></returns>
        public Point RotatePoint(Point A, Point P, Point O, double rad, bool isClockwise = true)//矩形A绕P顺（逆/）时针旋转angle度，求A的坐标，以O为起始点，以水平方向为X轴
        {
            // Keeps A's distance from O and shifts its polar angle: clockwise subtracts rad,
            // counterclockwise adds it, then converts back to x and y. Example: A (1,0), O (0,0),
            // rad pi/2 clockwise gives angle -pi/2, so about (0,-1).
            double distancePA = A.DistanceTo(O);
            double radPA = radPOX(O, A.x, A.y);
            double offsetRad = radPA - ((isClockwise ? 1 : -1) * rad);
            Point PA = new Point(distancePA * Math.Cos(offsetRad) + O.x, distancePA * Math.Sin(offsetRad) + O.y);
            return PA;
        }
        //输入坐标绕O点进行angle旋转，逆时针为正，点坐标.若输入Y方向，角度为负
        /// <summary>
        /// 使P绕中心O逆时针angle度  Y方向为正方向
        /// </summary>
        /// <param name="P"></param>
        /// <param name="O"></param>
        /// <param name="angle">逆时针</param>
        /// <returns></returns>
        public Point RorateImagePoint(Point P, Point O, double angle)
        {
            Point Result = new Point();
            // Applies the rotation matrix to P relative to O, then adds O back; angle is used as
            // radians by Math.Cos and Math.Sin. Example: P (1,0), O (0,0), angle pi/2 gives about
            // (0,1).
            Result.x = Math.Cos(angle) * (P.x - O.x) - Math.Sin(angle) * (P.y - O.y) + O.x;
            Result.y = Math.Sin(angle) * (P.x - O.x) + Math.Cos(angle) * (P.y - O.y) + O.y;
            return Result;
        }
        #endregion
    }
}
