/*
 * Holds one line-finding result: the coefficients of a*x + b*y + c = 0, the angle, two shape
 * measures, the line's points, and the Pt2d values pt1, pt2 and ptCen.
 */
using LorroviaMath;

namespace PelviLio.Extend_Evnora
{
    /// <summary>
    /// 找线结果: 直线 a*x + b*y + c = 0
    /// </summary>
    public struct WLineResult
    {
        public double a;
        public double b;
        public double c;
        public double angle;
        public double Elongation;
        public double ConvexPerimeter;
        public QilDll.QIL_POINTF[] LinePoint;
        public Pt2d pt1;
        public Pt2d pt2;
        public Pt2d ptCen;
    }
}
