/*
 * Rectangle given by two corner points; the constructor neither orders nor checks them.
 */
namespace LorroviaMath
{
    /// <summary>
    /// 矩形框(两个角点)
    /// </summary>
    public struct Box2d
    {
        public double X1, Y1, X2, Y2;

        public Box2d(double x1, double y1, double x2, double y2)
        {
            X1 = x1;
            Y1 = y1;
            X2 = x2;
            Y2 = y2;
        }
    }
}
