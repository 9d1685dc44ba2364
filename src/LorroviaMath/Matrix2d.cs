/*
 * 2D affine matrix for row vectors: x' = x·M11 + y·M21 + M31 and y' = x·M12 + y·M22 + M32. In a*b,
 * a is applied first and then b. Scale and Rotate about a center move the center to the origin,
 * apply the linear part and move back. A default struct is all zeros, not the identity.
 */
using System;

namespace LorroviaMath
{
    /// <summary>
    /// 二维仿射矩阵, 行向量形式: [x y 1] * M
    /// </summary>
    public struct Matrix2d
    {
        public double M11, M12, M21, M22, M31, M32;

        public static Matrix2d Identity()
        {
            return new Matrix2d { M11 = 1, M22 = 1 };
        }

        public static Matrix2d Move(double dx, double dy)
        {
            return new Matrix2d { M11 = 1, M22 = 1, M31 = dx, M32 = dy };
        }

        public static Matrix2d Scale(double cx, double cy, double sx, double sy)
        {
            return Move(-cx, -cy) * new Matrix2d { M11 = sx, M22 = sy } * Move(cx, cy);
        }

        public static Matrix2d Rotate(double cx, double cy, double dRad)
        {
            double c = Math.Cos(dRad), s = Math.Sin(dRad);
            // Maps (x,y) to (x·c − y·s, x·s + y·c), so a quarter turn about the origin takes (1,0)
            // to (0,1).
            return Move(-cx, -cy) * new Matrix2d { M11 = c, M12 = s, M21 = -s, M22 = c } * Move(cx, cy);
        }

        /// <summary>
        /// The implicit third column is (0,0,1), so b's translation is added after a's translation
        /// is transformed by b.
        /// </summary>
        public static Matrix2d operator *(Matrix2d a, Matrix2d b)
        {
            return new Matrix2d
            {
                M11 = a.M11 * b.M11 + a.M12 * b.M21,
                M12 = a.M11 * b.M12 + a.M12 * b.M22,
                M21 = a.M21 * b.M11 + a.M22 * b.M21,
                M22 = a.M21 * b.M12 + a.M22 * b.M22,
                M31 = a.M31 * b.M11 + a.M32 * b.M21 + b.M31,
                M32 = a.M31 * b.M12 + a.M32 * b.M22 + b.M32,
            };
        }
    }
}
