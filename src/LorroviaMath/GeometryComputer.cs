/*
 * Static helpers for lines written as a·x + b·y + c = 0 and for points: line angle, line through
 * two points, foot of a perpendicular, clipping the line through two points to a box, and mapping
 * a point from a rotated sub-image back to the full image. The bool-returning methods report a
 * zero normal or coincident points by returning false instead of throwing.
 */
using System;
using PelviLio;

namespace LorroviaMath
{
    /// <summary>
    /// 几何计算; 直线为 a*x + b*y + c = 0
    /// </summary>
    public static class GeometryComputer
    {
        /// <summary>
        /// 直线的角度(度), 范围(-90, 90]
        /// </summary>
        public static bool GetLineAngle(double a, double b, double c, out double dAngle)
        {
            dAngle = 0;
            if (a == 0 && b == 0)
                return false;
            // The slope is -a/b; for example a=1, b=-1 (the line y=x) gives 45°, and b=0 gives a
            // vertical line at 90.
            dAngle = b == 0 ? 90 : Math.Atan(-a / b) * 180 / Math.PI;
            if (dAngle <= -90)
                dAngle += 180;
            return true;
        }

        /// <summary>
        /// 子图中的点p(子图中心ptCenInSub)变换到原图(中心ptCenInImage), 旋转dRad弧度
        /// </summary>
        public static Pt2d GetPtNewCoordinate(Pt2d p, Pt2d ptCenInImage, Pt2d ptCenInSub, double dRad)
        {
            // Takes the point's offset from the sub-image center, rotates it by dRad and adds it
            // to the image center.
            return ptCenInImage + new Pt2d(p.X - ptCenInSub.X, p.Y - ptCenInSub.Y).Rotate(dRad);
        }

        public static QilDll.QIL_POINTF GetPtNewCoordinate(QilDll.QIL_POINTF p, Pt2d ptCenInImage, Pt2d ptCenInSub, double dRad)
        {
            Pt2d t = GetPtNewCoordinate(new Pt2d(p.x, p.y), ptCenInImage, ptCenInSub, dRad);
            QilDll.QIL_POINTF r = new QilDll.QIL_POINTF();
            r.x = t.X;
            r.y = t.Y;
            return r;
        }

        public static bool GetLineParambyTwoPt(Pt2d p1, Pt2d p2, ref double a, ref double b, ref double c)
        {
            // The normal (a,b) is (dy,-dx); for p1(0,0) and p2(2,2) this gives 2x − 2y = 0.
            // Coincident points give a zero normal and return false.
            a = p2.Y - p1.Y;
            b = p1.X - p2.X;
            c = p2.X * p1.Y - p1.X * p2.Y;
            return a != 0 || b != 0;
        }

        /// <summary>
        /// 点到直线的垂足
        /// </summary>
        public static bool GetPedalPointToLine(Pt2d p, double a, double b, double c, ref Pt2d ptPedal)
        {
            double d = a * a + b * b;
            if (d == 0)
                return false;
            // t is the signed distance scaled by 1/|n|²; stepping back along the normal reaches
            // the foot. For x=0 (a=1, b=0, c=0) and p(3,4): t=3, foot (0,4).
            double t = (a * p.X + b * p.Y + c) / d;
            ptPedal = new Pt2d(p.X - a * t, p.Y - b * t);
            return true;
        }

        /// <summary>
        /// 过p1,p2的直线与矩形框边界的两个交点
        /// </summary>
        public static bool ComputerLineAndBoxPoint(Pt2d p1, Pt2d p2, Box2d box, ref Pt2d[] pts, ref string strErr)
        {
            double dx = p2.X - p1.X, dy = p2.Y - p1.Y;
            if (dx == 0 && dy == 0)
            {
                strErr = "The two points are the same";
                return false;
            }
            // Liang–Barsky clipping of the unbounded line p1 + t·(dx,dy), so t starts unbounded at
            // both ends. The q terms take X1,Y1 as the smaller corner.
            double tMin = double.MinValue, tMax = double.MaxValue;
            double[] p = { -dx, dx, -dy, dy };
            double[] q = { p1.X - box.X1, box.X2 - p1.X, p1.Y - box.Y1, box.Y2 - p1.Y };
            for (int i = 0; i < 4; i++)
            {
                // The line is parallel to this box edge, so it is outside the box when q is
                // negative.
                if (p[i] == 0)
                {
                    if (q[i] < 0)
                    {
                        strErr = "The line is out of the box";
                        return false;
                    }
                    continue;
                }
                double t = q[i] / p[i];
                // A negative p means the line enters across this edge; a positive p means it
                // leaves.
                if (p[i] < 0) tMin = Math.Max(tMin, t);
                else tMax = Math.Min(tMax, t);
            }
            if (tMin > tMax)
            {
                strErr = "The line is out of the box";
                return false;
            }
            // For p1(0,5), p2(1,5) and box (0,0)-(10,10): tMin=0 and tMax=10, giving (0,5) and
            // (10,5). pts[0] lies toward the −(dx,dy) side.
            pts = new Pt2d[] { new Pt2d(p1.X + tMin * dx, p1.Y + tMin * dy), new Pt2d(p1.X + tMax * dx, p1.Y + tMax * dy) };
            return true;
        }
    }
}
