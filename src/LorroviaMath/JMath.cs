/*
 * Fits a circle by algebraic least squares. It sums point moments into the 3×3 normal equations
 * for D, E and F of x²+y²+Dx+Ey+F=0 and solves them by Gauss–Jordan elimination with partial
 * pivoting. It returns false for fewer than 3 points, a near-singular system such as collinear
 * points, or a negative squared radius; in the last case ptCenter has already been written.
 */
using System;

namespace LorroviaMath
{
    public static class JMath
    {
        /// <summary>
        /// 最小二乘拟合圆 (x²+y²+Dx+Ey+F=0)
        /// </summary>
        public static bool CircleFit(Pt2d[] pts, ref Pt2d ptCenter, ref double dRadius)
        {
            if (pts == null || pts.Length < 3)
                return false;
            double sx = 0, sy = 0, sxx = 0, syy = 0, sxy = 0, sxz = 0, syz = 0, sz = 0;
            int n = pts.Length;
            foreach (Pt2d p in pts)
            {
                // z = x²+y² is the right-hand term of each point's equation.
                double z = p.X * p.X + p.Y * p.Y;
                sx += p.X; sy += p.Y; sxx += p.X * p.X; syy += p.Y * p.Y; sxy += p.X * p.Y;
                sxz += p.X * z; syz += p.Y * z; sz += z;
            }
            // [sxx sxy sx][D]   [-sxz]
            // [sxy syy sy][E] = [-syz]
            // [sx  sy  n ][F]   [-sz ]
            double[,] m = { { sxx, sxy, sx, -sxz }, { sxy, syy, sy, -syz }, { sx, sy, n, -sz } };
            for (int c = 0; c < 3; c++)
            {
                int piv = c;
                for (int r = c + 1; r < 3; r++)
                    if (Math.Abs(m[r, c]) > Math.Abs(m[piv, c])) piv = r;
                // A pivot below 1e-12 counts as singular.
                if (Math.Abs(m[piv, c]) < 1e-12)
                    return false;
                // Swaps the largest-magnitude pivot row into place.
                for (int k = 0; k < 4; k++) { double t = m[c, k]; m[c, k] = m[piv, k]; m[piv, k] = t; }
                for (int r = 0; r < 3; r++)
                {
                    if (r == c) continue;
                    double f = m[r, c] / m[c, c];
                    // Eliminates this column from every other row, not only the rows below, so the
                    // matrix ends diagonal.
                    for (int k = c; k < 4; k++) m[r, k] -= f * m[c, k];
                }
            }
            // With a diagonal matrix, each unknown is its right-hand side divided by the diagonal
            // entry.
            double D = m[0, 3] / m[0, 0], E = m[1, 3] / m[1, 1], F = m[2, 3] / m[2, 2];
            ptCenter = new Pt2d(-D / 2, -E / 2);
            // For (1,0), (-1,0) and (0,1): D=0, E=0, F=-1, so the center is (0,0) and r²=1.
            double r2 = D * D / 4 + E * E / 4 - F;
            if (r2 < 0)
                return false;
            dRadius = Math.Sqrt(r2);
            return true;
        }
    }
}
