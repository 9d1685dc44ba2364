/*
 * Double-precision 2D point with distance, angle and line-distance helpers, an in-place rotation,
 * and operators for addition, scalar division and transformation by a Matrix2d.
 */
using System;

namespace LorroviaMath
{
    /// <summary>
    /// 二维点(double)
    /// </summary>
    public struct Pt2d
    {
        public double X { get; set; }
        public double Y { get; set; }

        public Pt2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double Dist(Pt2d pt)
        {
            return Math.Sqrt((X - pt.X) * (X - pt.X) + (Y - pt.Y) * (Y - pt.Y));
        }

        /// <summary>
        /// 本点到pt的向量角度(弧度)
        /// </summary>
        public double GetAngle(Pt2d pt)
        {
            return Math.Atan2(pt.Y - Y, pt.X - X);
        }

        /// <summary>
        /// 本点到直线(a,b两点)的距离
        /// </summary>
        public double GetDist2ToLine(Pt2d a, Pt2d b)
        {
            double len = a.Dist(b);
            if (len == 0)
                return Dist(a);
            // The cross product of (b−a) and (a−this), divided by |ab|, gives the distance to the
            // infinite line, not the segment: for a=(0,0), b=(2,0) and this=(1,3), |2·(0−3) −
            // (0−1)·0| / 2 = 3.
            return Math.Abs((b.X - a.X) * (a.Y - Y) - (a.X - X) * (b.Y - a.Y)) / len;
        }

        /// <summary>
        /// 绕原点旋转(弧度), 改变本点并返回
        /// </summary>
        public Pt2d Rotate(double dRad)
        {
            double c = Math.Cos(dRad), s = Math.Sin(dRad);
            // x holds the new X aside because the Y formula on the next line still needs the old
            // X.
            double x = X * c - Y * s;
            Y = X * s + Y * c;
            X = x;
            // Returns a copy of the rotated struct; if this is called on a copy, such as one
            // returned by a property getter, the stored point is not changed.
            return this;
        }

        public static Pt2d operator +(Pt2d a, Pt2d b)
        {
            return new Pt2d(a.X + b.X, a.Y + b.Y);
        }

        public static Pt2d operator /(Pt2d a, double d)
        {
            return new Pt2d(a.X / d, a.Y / d);
        }

        public static Pt2d operator *(Pt2d p, Matrix2d m)
        {
            // Treats the point as the row vector (X, Y, 1) times a 3×2 matrix, so M31 and M32 add
            // a translation after the linear part.
            return new Pt2d(p.X * m.M11 + p.Y * m.M21 + m.M31, p.X * m.M12 + p.Y * m.M22 + m.M32);
        }
    }
}
