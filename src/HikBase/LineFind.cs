/*
 * Finds one straight edge inside a rotated rectangle of an 8-bit grayscale image.
 * LoadImageByBuffer stores a packed copy of the image and SetROI stores the box; MattchRun needs
 * both first. MattchRun places calipers across the box width and reads a bilinear gray profile
 * along the height through Sample. In each profile it takes the strongest dark-to-bright and
 * bright-to-dark edge, then keeps the polarity with the larger total strength. It fits a line to
 * those points through FitLine and Inside and writes the two end points, in image coordinates, to
 * LineFindResult. A failed run leaves LineFindResult as it was.
 */
using System;
using System.Collections.Generic;

namespace HikBase
{
    /// <summary>
    /// 海康卡尺直线查找的封装: 在8位灰度图像的旋转ROI内找直边, 结果为直线段的两端点
    /// (the search is done in C#)
    /// ROI: 中心, 宽(沿直线方向), 高(卡尺搜索方向), 角度(度, 宽方向由图像X轴转向图像Y轴)
    /// </summary>
    public class LineFind
    {
        /// <summary>
        /// Caliper spacing in ROI units along the width; a width of 100 gives 50 calipers.
        /// </summary>
        private const float CALIPER_SPACE = 2.0f;     //卡尺间距
        /// <summary>
        /// Each profile value averages 2*1+1 = 3 samples taken side by side across the width.
        /// </summary>
        private const int CALIPER_HALF_WIDTH = 1;     //卡尺投影半宽
        /// <summary>
        /// Compared against half the gray difference between the two neighbouring profile samples.
        /// </summary>
        private const double EDGE_THRESHOLD = 15.0;   //最小边缘强度(灰度差)
        /// <summary>
        /// Perpendicular distance, in ROI-local pixels, that still counts as on the line.
        /// </summary>
        private const double FIT_DISTANCE = 1.5;      //拟合内点距离

        private byte[] m_bImage = null;
        private int m_nWidth = 0;
        private int m_nHeight = 0;

        private float m_fCenterX = 0;
        private float m_fCenterY = 0;
        private float m_fWidth = 0;
        private float m_fHeight = 0;
        private float m_fAngle = 0;

        /// <summary>
        /// [0,k]: 端点k的X, [1,k]: 端点k的Y
        /// </summary>
        public float[,] LineFindResult = new float[2, 2];

        public bool LoadImageByBuffer(byte[] bImage, uint unWidth, uint unHeight, ref string strErr)
        {
            // The long cast keeps width*height from overflowing. Only a minimum length is
            // required, so rows may carry padding bytes.
            if (bImage == null || unWidth == 0 || unHeight == 0 || bImage.Length < (long)unWidth * unHeight)
            {
                strErr = "LineFind: image buffer invalid";
                return false;
            }
            m_nWidth = (int)unWidth;
            m_nHeight = (int)unHeight;
            // GetUnpaddedImage builds a new array, so later changes to the caller's buffer do not
            // affect this instance.
            m_bImage = HikBase.GetUnpaddedImage(bImage, m_nWidth, m_nHeight);
            return true;
        }

        /// <summary>
        /// Nothing is validated here; MattchRun rejects a width below 1 or a height below 3. The
        /// angle is in degrees.
        /// </summary>
        public void SetROI(float fCenterX, float fCenterY, float fWidth, float fHeight, float fAngle)
        {
            m_fCenterX = fCenterX;
            m_fCenterY = fCenterY;
            m_fWidth = fWidth;
            m_fHeight = fHeight;
            m_fAngle = fAngle;
        }

        public bool MattchRun(ref string strErr)
        {
            if (m_bImage == null)
            {
                strErr = "LineFind: no image";
                return false;
            }
            // A height of at least 3 leaves at least one interior index for the central-difference
            // loop.
            if (m_fWidth < 1 || m_fHeight < 3)
            {
                strErr = "LineFind: ROI invalid";
                return false;
            }

            // (u,v) in the box maps to the image as x = cx + u·cos − v·sin, y = cy + u·sin +
            // v·cos; Sample and the result conversion use the same mapping.
            double dCos = Math.Cos(m_fAngle * Math.PI / 180.0);
            double dSin = Math.Sin(m_fAngle * Math.PI / 180.0);
            // Truncates, with at least one caliper: a width of 7 gives 3 calipers, and any width
            // below 2 gives 1.
            int nCaliper = Math.Max(1, (int)(m_fWidth / CALIPER_SPACE));
            int nLen = (int)m_fHeight;

            //每个卡尺: 正向(暗到亮)与负向(亮到暗)的最强边缘
            List<double[]> RisePoints = new List<double[]>();
            List<double[]> FallPoints = new List<double[]>();
            double dRiseSum = 0;
            double dFallSum = 0;
            // Shared by all calipers and overwritten for each one.
            double[] dProfile = new double[nLen];

            for (int k = 0; k < nCaliper; k++)
            {
                // Centers the calipers evenly across the width; width 10 with 5 calipers gives u =
                // -4, -2, 0, 2, 4.
                double u = -m_fWidth / 2.0 + (k + 0.5) * m_fWidth / nCaliper;
                bool bValid = true;
                for (int i = 0; i < nLen && bValid; i++)
                {
                    // Samples sit at pixel centers starting at -height/2 + 0.5.
                    double v = -m_fHeight / 2.0 + i + 0.5;
                    double dSum = 0;
                    for (int d = -CALIPER_HALF_WIDTH; d <= CALIPER_HALF_WIDTH && bValid; d++)
                    {
                        double g;
                        // A single sample outside the image ends this caliper's profile early, and
                        // the caliper is then skipped.
                        bValid = Sample(u + d, v, dCos, dSin, out g);
                        dSum += g;
                    }
                    dProfile[i] = dSum / (2 * CALIPER_HALF_WIDTH + 1);
                }
                if (!bValid)
                {
                    continue;
                }

                double dBestRise = 0, dBestFall = 0;
                double dRiseV = 0, dFallV = 0;
                // The central difference skips the first and last profile samples.
                for (int i = 1; i < nLen - 1; i++)
                {
                    double g = (dProfile[i + 1] - dProfile[i - 1]) / 2.0;
                    // Subpixel refinement is computed only when this index beats the best edge of
                    // either polarity so far.
                    if (g > dBestRise || -g > dBestFall)
                    {
                        //抛物线亚像素
                        double gl = i > 1 ? (dProfile[i] - dProfile[i - 2]) / 2.0 : g;
                        double gr = i < nLen - 2 ? (dProfile[i + 2] - dProfile[i]) / 2.0 : g;
                        double den = gl - 2 * g + gr;
                        // Vertex of the parabola through (-1,gl), (0,g), (1,gr). For gl=10, g=20,
                        // gr=14: den=-16 and off=0.5·(-4)/(-16)=0.125, which moves the edge toward
                        // the stronger side.
                        double off = den != 0 ? 0.5 * (gl - gr) / den : 0;
                        // Offsets beyond half a sample are discarded.
                        if (off > 0.5 || off < -0.5)
                        {
                            off = 0;
                        }
                        double v = -m_fHeight / 2.0 + i + 0.5 + off;
                        // A positive g updates only the rising edge. The else branch runs only
                        // when -g beat the falling best, which needs a negative g.
                        if (g > dBestRise)
                        {
                            dBestRise = g;
                            dRiseV = v;
                        }
                        else
                        {
                            dBestFall = -g;
                            dFallV = v;
                        }
                    }
                }
                // Edges weaker than the threshold are not recorded; recorded strengths are summed
                // per polarity.
                if (dBestRise >= EDGE_THRESHOLD)
                {
                    RisePoints.Add(new double[] { u, dRiseV });
                    dRiseSum += dBestRise;
                }
                if (dBestFall >= EDGE_THRESHOLD)
                {
                    FallPoints.Add(new double[] { u, dFallV });
                    dFallSum += dBestFall;
                }
            }

            // A tie favours the rising edges. If neither list has points, FitLine returns no
            // inliers and the run fails below.
            List<double[]> Points = dRiseSum >= dFallSum ? RisePoints : FallPoints;

            double a, b;
            List<double[]> Inliers = FitLine(Points, out a, out b);
            // At least 3 inliers, or a tenth of the calipers if that is more (50 calipers need 5).
            if (Inliers.Count < Math.Max(3, nCaliper / 10))
            {
                strErr = "LineFind: no line found";
                return false;
            }

            //内点投影到直线上的两端
            double tMin = double.MaxValue, tMax = double.MinValue;
            foreach (double[] p in Inliers)
            {
                // u-coordinate of the foot of the perpendicular from (u,v) onto v = a·u + b, using
                // the line direction (1,a).
                double t = (p[0] + a * (p[1] - b)) / (1 + a * a);
                tMin = Math.Min(tMin, t);
                tMax = Math.Max(tMax, t);
            }

            double[] tEnd = new double[] { tMin, tMax };
            for (int k = 0; k < 2; k++)
            {
                // Turns the line ends back into image coordinates with the same rotation that
                // Sample uses.
                double v = a * tEnd[k] + b;
                LineFindResult[0, k] = (float)(m_fCenterX + tEnd[k] * dCos - v * dSin);
                LineFindResult[1, k] = (float)(m_fCenterY + tEnd[k] * dSin + v * dCos);
            }
            return true;
        }

        //ROI局部坐标(u,v)处的双线性灰度
        private bool Sample(double u, double v, double dCos, double dSin, out double g)
        {
            // Samples outside [0,width-1]×[0,height-1] are rejected.
            double x = m_fCenterX + u * dCos - v * dSin;
            double y = m_fCenterY + u * dSin + v * dCos;
            g = 0;
            if (x < 0 || y < 0 || x > m_nWidth - 1 || y > m_nHeight - 1)
            {
                return false;
            }
            // x0 is clamped so that x1 stays inside the image. At x = width-1, x0 becomes width-2
            // and fx = 1, so the value comes from the last column; with width 1, x0 and x1 are
            // both 0.
            int x0 = Math.Min((int)x, m_nWidth - 2 < 0 ? 0 : m_nWidth - 2);
            int y0 = Math.Min((int)y, m_nHeight - 2 < 0 ? 0 : m_nHeight - 2);
            int x1 = Math.Min(x0 + 1, m_nWidth - 1);
            int y1 = Math.Min(y0 + 1, m_nHeight - 1);
            double fx = x - x0, fy = y - y0;
            double g0 = m_bImage[y0 * m_nWidth + x0] * (1 - fx) + m_bImage[y0 * m_nWidth + x1] * fx;
            double g1 = m_bImage[y1 * m_nWidth + x0] * (1 - fx) + m_bImage[y1 * m_nWidth + x1] * fx;
            g = g0 * (1 - fy) + g1 * fy;
            return true;
        }

        //一致性拟合: 取内点最多的两点直线, 再对内点最小二乘 v = a*u + b
        private static List<double[]> FitLine(List<double[]> Points, out double a, out double b)
        {
            a = 0;
            b = 0;
            // a and b are set only by the least-squares refit below. The pair slopes ta and tb
            // only choose the starting inlier set.
            List<double[]> Best = new List<double[]>();
            int n = Points.Count;
            if (n < 2)
            {
                return Best;
            }
            // Step through the pairs to limit the number tried; 130 points give a step of 2.
            int nStep = Math.Max(1, n / 60);
            for (int i = 0; i < n; i += nStep)
            {
                for (int j = i + 1; j < n; j += nStep)
                {
                    double du = Points[j][0] - Points[i][0];
                    // Pairs with equal u are skipped because v = a·u + b cannot represent a line
                    // of constant u.
                    if (du == 0)
                    {
                        continue;
                    }
                    double ta = (Points[j][1] - Points[i][1]) / du;
                    double tb = Points[i][1] - ta * Points[i][0];
                    List<double[]> In = Inside(Points, ta, tb);
                    // The strict comparison keeps the first pair that reaches the largest inlier
                    // count.
                    if (In.Count > Best.Count)
                    {
                        Best = In;
                    }
                }
            }
            // Up to three refits; each one picks its inliers again from all the points.
            for (int iter = 0; iter < 3 && Best.Count >= 2; iter++)
            {
                double su = 0, sv = 0, suu = 0, suv = 0;
                foreach (double[] p in Best)
                {
                    su += p[0];
                    sv += p[1];
                    suu += p[0] * p[0];
                    suv += p[0] * p[1];
                }
                // Zero when all the inliers share the same u.
                double den = Best.Count * suu - su * su;
                if (den == 0)
                {
                    break;
                }
                a = (Best.Count * suv - su * sv) / den;
                b = (sv - a * su) / Best.Count;
                Best = Inside(Points, a, b);
            }
            return Best;
        }

        private static List<double[]> Inside(List<double[]> Points, double a, double b)
        {
            List<double[]> In = new List<double[]>();
            // Dividing the vertical residual by sqrt(1+a²) gives the perpendicular distance; with
            // a=1, a residual of 2 gives 1.41, which is within 1.5.
            double dNorm = Math.Sqrt(1 + a * a);
            foreach (double[] p in Points)
            {
                if (Math.Abs(a * p[0] + b - p[1]) / dNorm <= FIT_DISTANCE)
                {
                    In.Add(p);
                }
            }
            return In;
        }
    }
}
