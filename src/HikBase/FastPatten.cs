/*
 * Template matching on float grey images, all in managed code. TrainRun turns the train ROI or a
 * drawn shape into up to four pyramid levels of edge points, each stored as an offset from the
 * model centre with a unit gradient. It also records m_dCenterX/Y and the polarity mode. MattchRun
 * builds a gradient search level per pyramid level over the search region and scores every
 * position and pose at the coarsest level. It keeps local peaks, refines each down the levels
 * within ±2 pixels, then fits position, angle and scale to sub-pixel accuracy at level 0 before
 * suppression and conversion to draw-origin results. The required order is: load images,
 * SetPattenParam, TrainRun, then LoadImage and MattchRun. Match parameters only take effect
 * through SetMatchParam.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using LorroviaMath;

namespace HikBase
{
    /// <summary>
    /// 快速模板匹配: the matching is done in C#. A model is a set of edge points with their gradient directions,
    /// learned from the train ROI (type 0) or drawn (1 circle: outer radius; 2 cross: width, height,
    /// vertical bar width m_fCrossWidth, horizontal bar height m_fCrossHeight). It is found on an image
    /// pyramid by the mean cosine between the model's and the image's gradient directions (score 0-100;
    /// drawn models ignore polarity), turned within AngleStart..AngleEnd (degrees, clockwise on screen
    /// positive) and scaled within ScaleStart..ScaleEnd. A result's origin is where the draw origin lands.
    /// Buffers are 8-bit grey (or 24/32-bit BGR for the train image), rows padded: a row is
    /// buffer length / height bytes long.
    /// </summary>
    public class FastPatten
    {
        public struct SearchResult
        {
            public double dAngle;
            public double dOriginX;
            public double dOriginY;
            public double dScale;
            public double dScore;
            /// <summary>
            /// Outer radius times scale for circle models, replaced by the fitted radius when
            /// AccurateCircle succeeds; 0 for other types.
            /// </summary>
            public double dRadius;
        }

        /// <summary>
        /// Row-major float image with no row padding: pixel (x,y) is P[y*W+x].
        /// </summary>
        private sealed class Grey
        {
            public int W, H;
            public float[] P;
        }

        private struct MPt
        {
            /// <summary>
            /// X,Y are the offset from the model centre in that level's pixels; GX,GY are the unit
            /// gradient at the point.
            /// </summary>
            public float X, Y, GX, GY;
        }

        private sealed class Level
        {
            public MPt[] Pts;
            /// <summary>
            /// Largest distance of any point from the centre at this level; it sets the angle and
            /// scale steps, the search padding and the suppression distance.
            /// </summary>
            public double Radius;
        }

        private struct Cand
        {
            /// <summary>
            /// X,Y are positions inside a level's search region (relative to RX,RY) until the final
            /// conversion at level 0. A Score of -1 marks a rejected candidate.
            /// </summary>
            public double X, Y, Ang, Scale, Score;
        }

        // 搜索图像某一层: 搜索区域内边沿中心带的单位梯度, 其余为零, 四周补零
        private sealed class SearchLevel
        {
            public float[] GX, GY;
            /// <summary>
            /// Stride is RW + 2*Pad. Pad is at least the level's model radius at the largest scale
            /// plus 3, so every posed offset from a region pixel stays inside GX/GY without bounds
            /// checks.
            /// </summary>
            public int Stride, Pad, RX, RY, RW, RH;
        }

        /// <summary>
        /// Results of the last MattchRun, sorted by descending score; emptied at the start of every
        /// run.
        /// </summary>
        public SearchResult[] m_SearchResult = new SearchResult[0];
        /// <summary>
        /// Only read for circle models (type 1).
        /// </summary>
        public bool m_bAccurateFindCircle = false;
        /// <summary>
        /// Set by TrainRun to the downscale factor of the coarsest trained level, for example 8
        /// when four levels were kept.
        /// </summary>
        public float m_fCoarse = 0;
        /// <summary>
        /// Level-0 edge points in train image coordinates; for drawn models they are shifted so the
        /// drawing's centre lands on PattenROI[0..1].
        /// </summary>
        public List<float[]> m_TrainedOutLine = new List<float[]>();
        // [0..3] 模板区域 中心x,y,宽,高; [4..7] 搜索区域 左上x,y,宽,高
        public double[] PattenROI = new double[8];

        /// <summary>
        /// These properties are staged only: MattchRun reads the m_n/m_f copies, which change only
        /// when SetMatchParam() accepts the values.
        /// </summary>
        public int AngleStart { get; set; }
        public int AngleEnd { get; set; }
        public float ScaleStart { get; set; }
        public float ScaleEnd { get; set; }
        public float MinScore { get; set; }
        public int MaxMatchNum { get; set; }
        /// <summary>
        /// Milliseconds for the coarse scan; zero or a negative value disables the limit.
        /// </summary>
        public int TimeOut { get; set; }
        /// <summary>
        /// Cleared by Initial, by SetPattenParam and at the start of every TrainRun; set again only
        /// when training succeeds.
        /// </summary>
        public bool IsTrained { get { return m_Levels != null; } }

        private Grey m_TrainImage;
        private Grey m_Image;
        private byte m_nPattenType = 0;
        private HikBase.ROI_Patten m_Roi = new HikBase.ROI_Patten(0);
        private bool m_bOriginSet = false;
        private float m_fOriginX, m_fOriginY;
        /// <summary>
        /// Edge threshold in grey levels: training keeps gradient magnitudes of at least
        /// m_nContrast/4, search levels at least m_nContrast/8, and AccurateCircle needs profile
        /// peaks of at least m_nContrast/4. The default 30 gives 7.5 and 3.75.
        /// </summary>
        private int m_nContrast = 30;
        private List<Level> m_Levels;
        /// <summary>
        /// True for drawn models: scores then use |cos|, so a bright shape on a dark background and
        /// the reverse match equally.
        /// </summary>
        private bool m_bAnyPolarity;
        /// <summary>
        /// Model centre in train image coordinates; the draw origin's offset from it is rotated and
        /// scaled into each result.
        /// </summary>
        private double m_dCenterX, m_dCenterY;
        // 生效的匹配参数 (SetMatchParam)
        private int m_nMaxNum, m_nAngleStart, m_nAngleEnd, m_nTimeOut;
        private float m_fMinScore, m_fScaleStart, m_fScaleEnd;

        /// <summary>
        /// Defaults are applied through SetMatchParam so a freshly built object can match without
        /// further calls.
        /// </summary>
        public FastPatten()
        {
            AngleStart = -180;
            AngleEnd = 180;
            ScaleStart = 1;
            ScaleEnd = 1;
            MinScore = 0.6f;
            MaxMatchNum = 1;
            TimeOut = 3000;
            SetMatchParam();
        }

        public bool Initial(ref string err)
        {
            // Drops the training and the results but keeps the images, ROIs and parameters; it
            // always succeeds.
            err = "";
            m_Levels = null;
            m_SearchResult = new SearchResult[0];
            return true;
        }

        #region 图像
        public bool LoadImage(string path)
        {
            // Null when the file cannot be read, so LoadImage returns false and MattchRun later
            // refuses to run.
            m_Image = ReadFile(path);
            return m_Image != null;
        }

        public bool LoadImageByBuffer(byte[] data, uint w, uint h, ref string err)
        {
            // The search buffer is always read as one byte per pixel.
            m_Image = FromBuffer(data, (int)w, (int)h, 1, ref err);
            return m_Image != null;
        }

        public bool LoadTrainImage(string path, ref string err)
        {
            m_TrainImage = ReadFile(path);
            err = m_TrainImage == null ? "LoadTrainImage->Fail," + path : "";
            return m_TrainImage != null;
        }

        public bool SetTrainImageByBuffer(byte[] data, uint w, uint h, uint bitCount, ref string err)
        {
            // A bitCount of 8, 24 or 32 gives 1, 3 or 4 bytes per pixel; any other count fails in
            // FromBuffer.
            m_TrainImage = FromBuffer(data, (int)w, (int)h, (int)bitCount / 8, ref err);
            return m_TrainImage != null;
        }

        private static Grey FromBuffer(byte[] data, int w, int h, int bpp, ref string err)
        {
            // The buffer must hold at least w*h*bpp bytes; extra bytes are taken as row padding.
            if (data == null || w <= 0 || h <= 0 || (bpp != 1 && bpp != 3 && bpp != 4) || data.Length < w * h * bpp)
            {
                err = "Image buffer is invalid";
                return null;
            }
            err = "";
            // Example: a 10x3 grey image in 36 bytes gives a stride of 12, so the last 2 bytes of
            // each row are skipped.
            int stride = data.Length / h;
            Grey g = new Grey { W = w, H = h, P = new float[w * h] };
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int k = y * stride + x * bpp;
                    // Colour bytes are read as B, G, R and weighted 0.114, 0.587, 0.299; the
                    // fourth byte of 32-bit pixels is ignored.
                    g.P[y * w + x] = bpp == 1 ? data[k] : 0.114f * data[k] + 0.587f * data[k + 1] + 0.299f * data[k + 2];
                }
            }
            return g;
        }

        private static Grey ReadFile(string path)
        {
            try
            {
                using (Bitmap bmp = new Bitmap(path))
                {
                    // Every file format is converted to 24-bit on locking, so FromBuffer always
                    // sees 3 bytes per pixel, with bd.Stride rows.
                    BitmapData bd = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                    byte[] buf = new byte[bd.Stride * bmp.Height];
                    Marshal.Copy(bd.Scan0, buf, 0, buf.Length);
                    bmp.UnlockBits(bd);
                    string err = "";
                    return FromBuffer(buf, bmp.Width, bmp.Height, 3, ref err);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
        #endregion

        #region 模板与参数
        public void SetPattenParam(byte type, HikBase.ROI_Patten roi)
        {
            // A new model definition invalidates the training, so TrainRun must run again.
            m_nPattenType = type;
            m_Roi = roi;
            m_Levels = null;
            PattenROI[0] = roi.m_fCenterX;
            PattenROI[1] = roi.m_fCenterY;
            // A circle's box is its outer diameter; for example, radius 20 gives 40 x 40.
            PattenROI[2] = type == 1 ? 2 * roi.m_fOuterRadius : roi.m_fWidth;
            PattenROI[3] = type == 1 ? 2 * roi.m_fOuterRadius : roi.m_fHeight;
        }

        public void GetPattenParam(ref int type, ref double p1, ref double p2, ref double p3, ref double p4)
        {
            type = m_nPattenType;
            // For circles p1 and p2 are the outer and inner radii; otherwise they are width and
            // height. p3 and p4 are the cross bar sizes for type 2 and 0 otherwise.
            p1 = type == 1 ? m_Roi.m_fOuterRadius : m_Roi.m_fWidth;
            p2 = type == 1 ? m_Roi.m_fInnerRadius : m_Roi.m_fHeight;
            p3 = type == 2 ? m_Roi.m_fCrossWidth : 0;
            p4 = type == 2 ? m_Roi.m_fCrossHeight : 0;
        }

        public void SetDrawOrigin(float x, float y)
        {
            // Once set, the origin stays explicit; there is no call that returns to the ROI-centre
            // default.
            m_bOriginSet = true;
            m_fOriginX = x;
            m_fOriginY = y;
        }

        public void GetDrawOrigin(ref float x, ref float y)
        {
            // Without an explicit origin, results report the model ROI centre.
            x = m_bOriginSet ? m_fOriginX : (float)PattenROI[0];
            y = m_bOriginSet ? m_fOriginY : (float)PattenROI[1];
        }

        public void SetMatchROI(float cx, float cy, float w, float h)
        {
            // The centre is given but the top-left corner is stored; for example, cx 100 and w 40
            // store 80. GetMattchROI converts back to centre form.
            PattenROI[4] = cx - w / 2;
            PattenROI[5] = cy - h / 2;
            PattenROI[6] = w;
            PattenROI[7] = h;
        }

        public double[] GetMattchROI()
        {
            return new double[] { PattenROI[4] + PattenROI[6] / 2, PattenROI[5] + PattenROI[7] / 2, PattenROI[6], PattenROI[7] };
        }

        // 属性值生效
        public bool SetMatchParam()
        {
            // When this returns false, the previously active values stay in force although the
            // properties hold the rejected ones. TimeOut is not checked.
            if (MaxMatchNum < 1 || AngleEnd < AngleStart || ScaleStart <= 0 || ScaleEnd < ScaleStart || MinScore < 0 || MinScore > 1)
            {
                return false;
            }
            m_nMaxNum = MaxMatchNum;
            m_nAngleStart = AngleStart;
            m_nAngleEnd = AngleEnd;
            m_fMinScore = MinScore;
            m_fScaleStart = ScaleStart;
            m_fScaleEnd = ScaleEnd;
            m_nTimeOut = TimeOut;
            return true;
        }

        // nContrast: 模板与图像边沿的最小对比度(灰度)
        public bool SetMatchParam(int maxNum, int angleStart, int angleEnd, float minScore, float scaleStart, float scaleEnd, ref string err, int nContrast, int timeOut)
        {
            // The properties are assigned before validation, so they keep rejected values on
            // failure; m_nContrast changes in every case.
            MaxMatchNum = maxNum;
            AngleStart = angleStart;
            AngleEnd = angleEnd;
            MinScore = minScore;
            ScaleStart = scaleStart;
            ScaleEnd = scaleEnd;
            TimeOut = timeOut;
            m_nContrast = nContrast;
            bool bOk = SetMatchParam();
            err = bOk ? "" : "SetMatchParam->Fail,invalid parameter";
            return bOk;
        }
        #endregion

        #region 训练
        public bool TrainRun(ref string err)
        {
            // Cleared first, so any failure below leaves the object untrained with an empty
            // outline.
            m_Levels = null;
            m_TrainedOutLine = new List<float[]>();
            Grey src;
            double x0 = 0, y0 = 0, w, h, cx, cy, dx = 0, dy = 0;   // dx,dy: 模型图像坐标 -> 训练图像坐标
            if (m_nPattenType == 0)
            {
                src = m_TrainImage;
                w = PattenROI[2];
                h = PattenROI[3];
                x0 = PattenROI[0] - w / 2;
                y0 = PattenROI[1] - h / 2;
                // The ROI centre is in pixel-edge coordinates; subtracting 0.5 gives pixel-centre
                // coordinates. Example: centre 50 with width 20 covers pixels 40..59, whose middle
                // index is 49.5.
                cx = PattenROI[0] - 0.5;
                cy = PattenROI[1] - 0.5;
                m_bAnyPolarity = false;
            }
            else
            {
                // A drawn model uses the whole drawn image, so x0 and y0 stay 0. dx,dy move its
                // centre onto PattenROI[0..1].
                src = DrawModel();
                w = src == null ? 0 : src.W;
                h = src == null ? 0 : src.H;
                cx = (w - 1) / 2;
                cy = (h - 1) / 2;
                dx = PattenROI[0] - cx;
                dy = PattenROI[1] - cy;
                m_bAnyPolarity = true;
            }
            // Fails when the train image was never loaded, when the drawing parameters are
            // invalid, or when the ROI is under 4 pixels on a side.
            if (src == null || w < 4 || h < 4)
            {
                err = "TrainRun->Fail,no train image or invalid pattern";
                return false;
            }
            List<Level> levels = new List<Level>();
            Grey g = src;
            // At most four levels; level l is at 1/2^l scale, made by repeated 2x2 averaging.
            for (int l = 0; l < 4; l++)
            {
                if (l > 0)
                {
                    g = Half(g);
                }
                double f = 1 << l;
                // Maps the centre into level-l pixel coordinates. Example: cx 49.5 at level 1
                // gives (50)/2 - 0.5 = 24.5.
                double lcx = (cx + 0.5) / f - 0.5, lcy = (cy + 0.5) / f - 0.5;
                float[] gx, gy, mag;
                Gradient(g, out gx, out gy, out mag);
                List<MPt> pts = new List<MPt>();
                // The ROI is scaled to whole level pixels and kept one pixel from the image
                // border, because IsEdge reads a neighbour on each side. Example: x0 40, w 20 at
                // level 2 gives pixels 10..14.
                int ax = Math.Max(1, (int)Math.Ceiling(x0 / f)), ay = Math.Max(1, (int)Math.Ceiling(y0 / f));
                int bx = Math.Min(g.W - 2, (int)Math.Floor((x0 + w) / f) - 1), by = Math.Min(g.H - 2, (int)Math.Floor((y0 + h) / f) - 1);
                for (int y = ay; y <= by; y++)
                {
                    for (int x = ax; x <= bx; x++)
                    {
                        int k = y * g.W + x;
                        if (IsEdge(g, gx, gy, mag, x, y, m_nContrast / 4f))
                        {
                            // IsEdge requires the magnitude to be strictly larger than a
                            // neighbour's, so it is positive here and the division is defined.
                            pts.Add(new MPt { X = (float)(x - lcx), Y = (float)(y - lcy), GX = gx[k] / mag[k], GY = gy[k] / mag[k] });
                            if (l == 0)
                            {
                                // Only level 0 feeds the outline, moved into train image
                                // coordinates.
                                m_TrainedOutLine.Add(new float[] { (float)(x + dx), (float)(y + dy) });
                            }
                        }
                    }
                }
                double r = 0;
                foreach (MPt p in pts)
                {
                    r = Math.Max(r, Math.Sqrt(p.X * p.X + p.Y * p.Y));
                }
                // A coarser level that is too small (fewer than 12 points or a radius under 6
                // pixels) ends the pyramid without being added; level 0 never stops here.
                if (l > 0 && (pts.Count < 12 || r < 6))
                {
                    break;
                }
                // Only level 0 can fail this way, because a coarser level reaching here already
                // has at least 12 points.
                if (pts.Count < 8)
                {
                    err = "TrainRun->Fail,too few edges";
                    return false;
                }
                // Spread reorders the points so that ScoreAt's early rejection works on a sample
                // spread over the whole model.
                levels.Add(new Level { Pts = Spread(pts), Radius = r });
            }
            m_dCenterX = cx + dx;
            m_dCenterY = cy + dy;
            // Example: three kept levels give 4.
            m_fCoarse = 1 << (levels.Count - 1);
            m_Levels = levels;
            err = "";
            return true;
        }

        // 绘制的圆/十字: 白色图形, 黑色背景, 外扩4像素, 像素值 = 4x4采样的覆盖率
        private Grey DrawModel()
        {
            bool circle = m_nPattenType == 1;
            double r = m_Roi.m_fOuterRadius, W = m_Roi.m_fWidth, H = m_Roi.m_fHeight, a = m_Roi.m_fCrossWidth / 2, b = m_Roi.m_fCrossHeight / 2;
            // A circle radius under 3, a cross under 4 pixels on a side, or a non-positive bar
            // gives null, which TrainRun reports as a failure.
            if ((circle && r < 3) || (!circle && (W < 4 || H < 4 || a <= 0 || b <= 0)))
            {
                return null;
            }
            Grey g = new Grey();
            // 9 extra pixels leave a 4-pixel margin on each side plus one; for example, radius 10
            // gives a 29 x 29 image.
            g.W = (int)Math.Ceiling(circle ? 2 * r : W) + 9;
            g.H = (int)Math.Ceiling(circle ? 2 * r : H) + 9;
            g.P = new float[g.W * g.H];
            double cx = (g.W - 1) / 2.0, cy = (g.H - 1) / 2.0;
            for (int y = 0; y < g.H; y++)
            {
                for (int x = 0; x < g.W; x++)
                {
                    int n = 0;
                    for (int s = 0; s < 16; s++)
                    {
                        // The 16 samples sit at offsets of ±0.125 and ±0.375 from the pixel centre
                        // in each axis.
                        double dx = x - 0.5 + (s % 4 + 0.5) / 4 - cx, dy = y - 0.5 + (s / 4 + 0.5) / 4 - cy;
                        // The cross is a horizontal bar W wide and 2b high joined with a vertical
                        // bar 2a wide and H high, both centred.
                        bool inside = circle ? dx * dx + dy * dy <= r * r
                            : (Math.Abs(dx) <= W / 2 && Math.Abs(dy) <= b) || (Math.Abs(dx) <= a && Math.Abs(dy) <= H / 2);
                        n += inside ? 1 : 0;
                    }
                    // Example: 8 of 16 samples inside gives 127.5.
                    g.P[y * g.W + x] = n * 255f / 16;
                }
            }
            return g;
        }
        #endregion

        #region 匹配
        public int GetResultsCount()
        {
            return m_SearchResult.Length;
        }

        public bool MattchRun(ref string err)
        {
            // Cleared first, so a failure or an empty region leaves zero results.
            m_SearchResult = new SearchResult[0];
            if (m_Image == null || m_Levels == null)
            {
                err = "MattchRun->Fail,no image or not trained";
                return false;
            }
            err = "";
            Stopwatch watch = Stopwatch.StartNew();
            // A circle looks the same at every angle, so only angle 0 is searched and refined.
            bool rotationFree = m_nPattenType == 1;
            double minS = m_fMinScore, sLo = m_fScaleStart, sHi = m_fScaleEnd;
            double aLo = rotationFree ? 0 : m_nAngleStart, aHi = rotationFree ? 0 : m_nAngleEnd;
            // 搜索区域(模型中心所在的范围)
            double rx = 0, ry = 0, rw = m_Image.W, rh = m_Image.H;
            // The search region limits where the model centre may lie; it is used only when both
            // sides are at least 1 and is clipped to the image.
            if (PattenROI[6] >= 1 && PattenROI[7] >= 1)
            {
                rx = Math.Max(0, PattenROI[4]);
                ry = Math.Max(0, PattenROI[5]);
                rw = Math.Min(m_Image.W, PattenROI[4] + PattenROI[6]) - rx;
                rh = Math.Min(m_Image.H, PattenROI[5] + PattenROI[7]) - ry;
            }
            // A region wholly outside the image is not an error: the run succeeds with no results.
            if (rw < 1 || rh < 1)
            {
                return true;
            }
            int top = m_Levels.Count - 1;
            // Lowers the start level while the region would be under 4 pixels on a side there.
            // Example: a 20-pixel side at level 3 gives 2.5, so level 2 (5 pixels) is used.
            while (top > 0 && (rw / (1 << top) < 4 || rh / (1 << top) < 4))
            {
                top--;
            }
            SearchLevel[] sl = new SearchLevel[top + 1];
            Grey g = m_Image;
            for (int l = 0; l <= top; l++)
            {
                if (l > 0)
                {
                    g = Half(g);
                }
                double f = 1 << l;
                int ax = (int)Math.Ceiling(rx / f), ay = (int)Math.Ceiling(ry / f);
                int bx = Math.Min(g.W, (int)Math.Floor((rx + rw) / f)), by = Math.Min(g.H, (int)Math.Floor((ry + rh) / f));
                // Each level's region is the full region scaled down; its padding comes from that
                // level's model radius at the largest scale.
                sl[l] = MakeLevel(g, ax, ay, Math.Max(1, bx - ax), Math.Max(1, by - ay), (int)Math.Ceiling(m_Levels[l].Radius * sHi) + 3);
            }

            // 顶层: 所有位置, 所有角度与比例, 每个位置记最好的姿态
            SearchLevel ts = sl[top];
            Level tl = m_Levels[top];
            // The coarse threshold is loosened because averaging blurs edges: 70% of MinScore
            // above level 0, 95% when the scan itself is at level 0.
            float minTop = (float)(top > 0 ? minS * 0.7 : minS * 0.95);
            // Best score per region position over all poses, with the angle and scale that gave
            // it; -1 means no pose passed.
            float[] best = new float[ts.RW * ts.RH];
            double[] bestA = new double[best.Length], bestS = new double[best.Length];
            for (int i = 0; i < best.Length; i++)
            {
                best[i] = -1;
            }
            bool timeOut = false;
            foreach (double a in Steps(aLo, aHi, AngStep(top)))
            {
                foreach (double s in Steps(sLo, sHi, SclStep(top)))
                {
                    int[] off;
                    float[] rgx, rgy;
                    MakePose(tl, ts.Stride, a, s, out off, out rgx, out rgy);
                    for (int y = 0; y < ts.RH; y++)
                    {
                        for (int x = 0; x < ts.RW; x++)
                        {
                            // A greed of 0.8 lets ScoreAt reject poor positions early, at the cost
                            // of exactness.
                            float v = ScoreAt(ts, off, rgx, rgy, (y + ts.Pad) * ts.Stride + x + ts.Pad, minTop, 0.8f);
                            int k = y * ts.RW + x;
                            if (v > best[k])
                            {
                                best[k] = v;
                                bestA[k] = a;
                                bestS[k] = s;
                            }
                        }
                    }
                    // Checked after each pose. On a timeout the remaining poses are skipped, but
                    // the positions already scored are still refined.
                    timeOut = m_nTimeOut > 0 && watch.ElapsedMilliseconds > m_nTimeOut;
                    if (timeOut) break;
                }
                if (timeOut) break;
            }
            List<Cand> cand = new List<Cand>();
            for (int y = 0; y < ts.RH; y++)
            {
                for (int x = 0; x < ts.RW; x++)
                {
                    float v = best[y * ts.RW + x];
                    // A candidate must reach the coarse threshold and be a 3x3 local maximum.
                    // Among equal neighbours only the first in raster order counts, because an
                    // equal neighbour is allowed only after the centre (k > 4).
                    bool peak = v >= minTop;
                    for (int k = 0; k < 9 && peak; k++)
                    {
                        int u = x + k % 3 - 1, w = y + k / 3 - 1;
                        if (k != 4 && u >= 0 && w >= 0 && u < ts.RW && w < ts.RH)
                        {
                            float o = best[w * ts.RW + u];
                            peak = o < v || (o == v && k > 4);
                        }
                    }
                    if (peak)
                    {
                        cand.Add(new Cand { X = x, Y = y, Ang = bestA[y * ts.RW + x], Scale = bestS[y * ts.RW + x], Score = v });
                    }
                }
            }
            cand.Sort((p, q) => q.Score.CompareTo(p.Score));
            // Peaks closer than half the model radius at the smallest scale (at least 2 pixels)
            // are merged. Up to 4*max+16 candidates are kept for refinement.
            cand = Suppress(cand, Math.Max(2, 0.5 * tl.Radius * sLo), m_nMaxNum * 4 + 16);

            // 逐层细化, 最后在第0层用抛物线求亚像素位置、角度与比例
            List<Cand> found = new List<Cand>();
            foreach (Cand c0 in cand)
            {
                Cand c = c0;
                // Refinement stops as soon as a level finds no pose reaching the threshold (Score
                // -1).
                for (int l = top - 1; l >= 0 && c.Score >= 0; l--)
                {
                    c = Refine(sl[l], sl[l + 1], m_Levels[l], c, l + 1, aLo, aHi, sLo, sHi, rotationFree);
                }
                if (c.Score < 0)
                {
                    continue;
                }
                SearchLevel s0 = sl[0];
                // bx,by are in padded level-0 array coordinates, which Sub expects.
                double bx = c.X + s0.Pad, by = c.Y + s0.Pad;
                // Angle and scale are probed half a level-0 step either side; scale is probed only
                // when a scale range exists.
                double da = rotationFree ? 0 : AngStep(0) / 2, ds = sHi > sLo ? SclStep(0) / 2 : 0;
                // Two rounds of one-dimensional parabola fits in turn on x, y, angle and scale.
                // Each step moves at most half a sample, and angle and scale stay within their
                // ranges.
                for (int round = 0; round < 2; round++)
                {
                    bx += Parabola(Sub(s0, bx - 1, by, c.Ang, c.Scale), Sub(s0, bx, by, c.Ang, c.Scale), Sub(s0, bx + 1, by, c.Ang, c.Scale));
                    by += Parabola(Sub(s0, bx, by - 1, c.Ang, c.Scale), Sub(s0, bx, by, c.Ang, c.Scale), Sub(s0, bx, by + 1, c.Ang, c.Scale));
                    if (da > 0)
                    {
                        c.Ang = Math.Max(aLo, Math.Min(aHi, c.Ang + da * Parabola(Sub(s0, bx, by, c.Ang - da, c.Scale), Sub(s0, bx, by, c.Ang, c.Scale), Sub(s0, bx, by, c.Ang + da, c.Scale))));
                    }
                    if (ds > 0)
                    {
                        c.Scale = Math.Max(sLo, Math.Min(sHi, c.Scale + ds * Parabola(Sub(s0, bx, by, c.Ang, c.Scale - ds), Sub(s0, bx, by, c.Ang, c.Scale), Sub(s0, bx, by, c.Ang, c.Scale + ds))));
                    }
                }
                // The final score is recomputed with bilinear sampling at the fitted pose, so it
                // can differ from the integer-pixel score.
                c.Score = Sub(s0, bx, by, c.Ang, c.Scale);
                // Converts from the level-0 array back to image coordinates.
                c.X = bx - s0.Pad + s0.RX;
                c.Y = by - s0.Pad + s0.RY;
                if (c.Score >= minS - 1e-9)
                {
                    found.Add(c);
                }
            }
            found.Sort((p, q) => q.Score.CompareTo(p.Score));
            // The final suppression uses the level-0 radius and keeps at most MaxMatchNum results,
            // the best first.
            found = Suppress(found, Math.Max(2, 0.5 * m_Levels[0].Radius * sLo), m_nMaxNum);

            m_SearchResult = new SearchResult[found.Count];
            float ox = 0, oy = 0;
            GetDrawOrigin(ref ox, ref oy);
            for (int i = 0; i < found.Count; i++)
            {
                Cand c = found[i];
                double ang = c.Ang * Math.PI / 180, cs = Math.Cos(ang), sn = Math.Sin(ang);
                // The draw origin's offset from the model centre is scaled and rotated with the
                // match. Example: an origin 10 pixels right of the centre at 90° and scale 1 lands
                // 10 pixels below the match centre.
                double vx = (ox - m_dCenterX) * c.Scale, vy = (oy - m_dCenterY) * c.Scale;
                m_SearchResult[i].dAngle = c.Ang;
                m_SearchResult[i].dScale = c.Scale;
                // The internal score is a mean cosine up to 1; results report it multiplied by
                // 100.
                m_SearchResult[i].dScore = c.Score * 100;
                m_SearchResult[i].dOriginX = c.X + vx * cs - vy * sn;
                m_SearchResult[i].dOriginY = c.Y + vx * sn + vy * cs;
                m_SearchResult[i].dRadius = m_nPattenType == 1 ? m_Roi.m_fOuterRadius * c.Scale : 0;
                if (m_nPattenType == 1 && m_bAccurateFindCircle)
                {
                    AccurateCircle(ref m_SearchResult[i], c.X, c.Y);
                }
            }
            return true;
        }

        // 精确找圆: 沿180条射线找径向梯度最大处(亚像素), 再最小二乘拟合圆
        private void AccurateCircle(ref SearchResult res, double cx, double cy)
        {
            float[] gx, gy, mag;
            // The gradient of the whole search image is recomputed for each circle result.
            Gradient(m_Image, out gx, out gy, out mag);
            double r0 = res.dRadius;
            List<Pt2d> pts = new List<Pt2d>();
            for (int k = 0; k < 180; k++)
            {
                // 180 rays, 2° apart.
                double ux = Math.Cos(k * Math.PI / 90), uy = Math.Sin(k * Math.PI / 90);
                List<double> prof = new List<double>();
                // Samples every half pixel from 80% of the radius minus 2 to 120% plus 2; for
                // example, radius 20 gives 14..26, which is 25 samples.
                for (double r = 0.8 * r0 - 2; r <= 1.2 * r0 + 2; r += 0.5)
                {
                    // Radial gradient component, taken as absolute so either polarity counts.
                    // Bilinear returns 0 outside the image.
                    prof.Add(Math.Abs(Bilinear(gx, m_Image, cx + r * ux, cy + r * uy) * ux + Bilinear(gy, m_Image, cx + r * ux, cy + r * uy) * uy));
                }
                // The peak is searched only over interior samples, so both neighbours exist for
                // the parabola fit.
                int m = 1;
                for (int i = 1; i < prof.Count - 1; i++)
                {
                    m = prof[i] > prof[m] ? i : m;
                }
                // A ray without a strong enough edge is skipped.
                if (prof.Count < 3 || m >= prof.Count - 1 || prof[m] < m_nContrast / 4f)
                {
                    continue;
                }
                // Radius equals the start of the profile plus half a pixel times the peak index
                // and its sub-sample offset.
                double rr = 0.8 * r0 - 2 + 0.5 * (m + Parabola(prof[m - 1], prof[m], prof[m + 1]));
                pts.Add(new Pt2d(cx + rr * ux, cy + rr * uy));
            }
            Pt2d cen = new Pt2d();
            double rad = 0;
            // At least 12 edge points, a successful fit and a radius within 25% of the expected
            // one are needed; otherwise the result keeps its match values.
            if (pts.Count >= 12 && JMath.CircleFit(pts.ToArray(), ref cen, ref rad) && Math.Abs(rad - r0) < 0.25 * r0)
            {
                // Shifting by the centre correction keeps the origin's offset from the circle
                // centre unchanged.
                res.dOriginX += cen.X - cx;
                res.dOriginY += cen.Y - cy;
                res.dRadius = rad;
                res.dScale = rad / m_Roi.m_fOuterRadius;
            }
        }

        private double AngStep(int l)
        {
            // The angle at which a point at the model radius moves about one pixel, capped at 10°.
            // Example: radius 20 gives atan(0.05), about 2.86°.
            return Math.Min(10, Math.Atan(1 / Math.Max(1, m_Levels[l].Radius)) * 180 / Math.PI);
        }

        private double SclStep(int l)
        {
            // Scale change that moves the rim about one pixel; radius 20 gives 0.05, and radii
            // under 2 give 0.5.
            return 1 / Math.Max(2, m_Levels[l].Radius);
        }

        private static List<double> Steps(double lo, double hi, double step)
        {
            List<double> v = new List<double>();
            // Evenly spaced values including both ends, never further apart than step. Example:
            // -10..10 with step 3 gives 8 values 2.857 apart. An empty or reversed range gives
            // only lo.
            int n = hi - lo < 1e-9 ? 0 : (int)Math.Ceiling((hi - lo) / step);
            for (int i = 0; i <= n; i++)
            {
                v.Add(n == 0 ? lo : lo + (hi - lo) * i / n);
            }
            return v;
        }

        private static List<Cand> Suppress(List<Cand> sorted, double dist, int max)
        {
            List<Cand> keep = new List<Cand>();
            // Greedy: the input must be sorted best first. A candidate is kept only if no kept one
            // lies within dist, and the loop stops once max are kept.
            foreach (Cand c in sorted)
            {
                bool near = false;
                foreach (Cand k in keep)
                {
                    near = near || Math.Sqrt((k.X - c.X) * (k.X - c.X) + (k.Y - c.Y) * (k.Y - c.Y)) < dist;
                }
                if (!near)
                {
                    keep.Add(c);
                }
                if (keep.Count >= max)
                {
                    break;
                }
            }
            return keep;
        }

        // 下一层(l)在上一层结果附近细化: 位置±2, 角度与比例在上一层步长内
        private Cand Refine(SearchLevel s, SearchLevel up, Level lv, Cand c, int lUp, double aLo, double aHi, double sLo, double sHi, bool rotationFree)
        {
            // A parent pixel x covers child pixels 2x and 2x+1. Example: parent 13 maps to 26.5,
            // and the ±2 window below covers both children.
            int ix = (int)Math.Round((c.X + up.RX + 0.5) * 2 - 0.5 - s.RX), iy = (int)Math.Round((c.Y + up.RY + 0.5) * 2 - 0.5 - s.RY);
            Cand b = c;
            b.Score = -1;
            // Angle and scale are searched within one parent step either side, at the finer child
            // step.
            double aPrev = AngStep(lUp), sPrev = SclStep(lUp);
            List<double> angles = rotationFree ? new List<double> { 0 } : Steps(Math.Max(aLo, c.Ang - aPrev), Math.Min(aHi, c.Ang + aPrev), AngStep(lUp - 1));
            foreach (double a in angles)
            {
                foreach (double sc in Steps(Math.Max(sLo, c.Scale - sPrev), Math.Min(sHi, c.Scale + sPrev), SclStep(lUp - 1)))
                {
                    int[] off;
                    float[] rgx, rgy;
                    MakePose(lv, s.Stride, a, sc, out off, out rgx, out rgy);
                    // 5x5 window around the mapped position, clipped to the region.
                    for (int k = 0; k < 25; k++)
                    {
                        int x = ix + k % 5 - 2, y = iy + k / 5 - 2;
                        if (x < 0 || y < 0 || x >= s.RW || y >= s.RH)
                        {
                            continue;
                        }
                        // The best score so far is the threshold, so with greed 1 only positions
                        // that can beat it are summed to the end.
                        float v = ScoreAt(s, off, rgx, rgy, (y + s.Pad) * s.Stride + x + s.Pad, (float)Math.Max(0, b.Score), 1);
                        if (v > b.Score)
                        {
                            b = new Cand { X = x, Y = y, Ang = a, Scale = sc, Score = v };
                        }
                    }
                }
            }
            return b;
        }

        private void MakePose(Level lv, int stride, double angDeg, double scale, out int[] off, out float[] rgx, out float[] rgy)
        {
            double a = angDeg * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
            int n = lv.Pts.Length;
            off = new int[n];
            rgx = new float[n];
            rgy = new float[n];
            for (int i = 0; i < n; i++)
            {
                MPt p = lv.Pts[i];
                // Offsets are rotated, scaled and rounded to whole pixels in the padded array.
                // With y pointing down, a positive angle turns clockwise on screen.
                double x = (p.X * c - p.Y * s) * scale, y = (p.X * s + p.Y * c) * scale;
                off[i] = (int)Math.Round(y) * stride + (int)Math.Round(x);
                // Gradient directions are rotated but not scaled, so they stay unit length.
                rgx[i] = (float)(p.GX * c - p.GY * s);
                rgy[i] = (float)(p.GX * s + p.GY * c);
            }
        }

        // 整像素位置的得分; 达不到 minS 时返回 -1 (greed = 1 时为精确判断)
        private float ScoreAt(SearchLevel s, int[] off, float[] rgx, float[] rgy, int bas, float minS, float greed)
        {
            int n = off.Length;
            // With greed 1, f is 1 and the first bound below is exactly the sum still needed when
            // every remaining term is at most 1. A smaller greed makes f larger and the check
            // stricter. Example: minS 0.5, greed 0.8, n 100: after 50 points the sum must reach 10
            // instead of 0.
            float sum = 0, f = (1 - greed * minS) / Math.Max(1e-6f, 1 - minS);
            for (int i = 0; i < n; i++)
            {
                int k = bas + off[i];
                float d = s.GX[k] * rgx[i] + s.GY[k] * rgy[i];
                sum += m_bAnyPolarity ? Math.Abs(d) : d;
                // The second bound requires the running mean to keep up with minS. At the last
                // point both bounds reduce to minS*n, so every accepted score reaches minS.
                if (sum < Math.Min(minS * n - n + f * (i + 1), minS * (i + 1)) - 1e-4f)
                {
                    return -1;
                }
            }
            return sum / n;
        }

        // 亚像素位置的得分(双线性)
        private double Sub(SearchLevel s, double bx, double by, double angDeg, double scale)
        {
            Level lv = m_Levels[0];
            double a = angDeg * Math.PI / 180, c = Math.Cos(a), sn = Math.Sin(a), sum = 0;
            int rows = s.GX.Length / s.Stride;
            foreach (MPt p in lv.Pts)
            {
                double x = bx + (p.X * c - p.Y * sn) * scale, y = by + (p.X * sn + p.Y * c) * scale;
                int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
                // Points whose 2x2 neighbourhood leaves the array are skipped but still counted in
                // the divisor, so they score as 0.
                if (x0 < 0 || y0 < 0 || x0 + 1 >= s.Stride || y0 + 1 >= rows)
                {
                    continue;
                }
                double fx = x - x0, fy = y - y0;
                int k = y0 * s.Stride + x0;
                double vx = (1 - fy) * ((1 - fx) * s.GX[k] + fx * s.GX[k + 1]) + fy * ((1 - fx) * s.GX[k + s.Stride] + fx * s.GX[k + s.Stride + 1]);
                double vy = (1 - fy) * ((1 - fx) * s.GY[k] + fx * s.GY[k + 1]) + fy * ((1 - fx) * s.GY[k + s.Stride] + fx * s.GY[k + s.Stride + 1]);
                double d = vx * (p.GX * c - p.GY * sn) + vy * (p.GX * sn + p.GY * c);
                sum += m_bAnyPolarity ? Math.Abs(d) : d;
            }
            return sum / lv.Pts.Length;
        }

        private static double Parabola(double a, double b, double c)
        {
            // Vertex of the parabola through three equally spaced samples, in units of the
            // spacing. If the curve is not concave the result is 0. Example: 0.6, 0.8, 0.7 gives
            // +0.167, toward the larger right sample.
            double d = a - 2 * b + c;
            return d >= 0 ? 0 : Math.Max(-0.5, Math.Min(0.5, 0.5 * (a - c) / d));
        }

        private SearchLevel MakeLevel(Grey g, int rx, int ry, int rw, int rh, int pad)
        {
            float[] gx, gy, mag;
            // The gradient covers the whole level image, so region border pixels use real image
            // neighbours rather than padding.
            Gradient(g, out gx, out gy, out mag);
            SearchLevel s = new SearchLevel { RX = rx, RY = ry, RW = rw, RH = rh, Pad = pad, Stride = rw + 2 * pad };
            s.GX = new float[s.Stride * (rh + 2 * pad)];
            s.GY = new float[s.GX.Length];
            for (int y = 0; y < rh; y++)
            {
                for (int x = 0; x < rw; x++)
                {
                    int u = rx + x, v = ry + y;
                    if (u >= g.W || v >= g.H)
                    {
                        continue;
                    }
                    int k = v * g.W + u, d = (y + pad) * s.Stride + x + pad;
                    // Keeps gradients of at least m_nContrast/8 that are at least half the 5x5
                    // maximum; all other pixels, and the padding, stay zero.
                    if (mag[k] >= m_nContrast / 8f && mag[k] >= 0.5f * NearMax(mag, g, u, v))
                    {
                        s.GX[d] = gx[k] / mag[k];
                        s.GY[d] = gy[k] / mag[k];
                    }
                }
            }
            return s;
        }
        #endregion

        #region 图像运算
        // 2x2 均值缩小一半
        private static Grey Half(Grey g)
        {
            // Odd sizes drop the last row or column; for example, width 5 gives 2. x1 and y1 are
            // clamped for 1-pixel images.
            Grey h = new Grey { W = Math.Max(1, g.W / 2), H = Math.Max(1, g.H / 2) };
            h.P = new float[h.W * h.H];
            for (int y = 0; y < h.H; y++)
            {
                for (int x = 0; x < h.W; x++)
                {
                    int x1 = Math.Min(g.W - 1, 2 * x + 1), y1 = Math.Min(g.H - 1, 2 * y + 1);
                    h.P[y * h.W + x] = (g.P[2 * y * g.W + 2 * x] + g.P[2 * y * g.W + x1] + g.P[y1 * g.W + 2 * x] + g.P[y1 * g.W + x1]) / 4;
                }
            }
            return h;
        }

        // [1 2 1] 平滑后的 Sobel 梯度(灰度/像素)
        private static void Gradient(Grey g, out float[] gx, out float[] gy, out float[] mag)
        {
            int W = g.W, H = g.H;
            float[] t = new float[W * H], sm = new float[W * H];
            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    // Separable [1 2 1]/4 smoothing along rows, then along columns, with edge
                    // pixels repeated at the borders.
                    t[y * W + x] = (g.P[y * W + Math.Max(0, x - 1)] + 2 * g.P[y * W + x] + g.P[y * W + Math.Min(W - 1, x + 1)]) / 4;
                }
            }
            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    sm[y * W + x] = (t[Math.Max(0, y - 1) * W + x] + 2 * t[y * W + x] + t[Math.Min(H - 1, y + 1) * W + x]) / 4;
                }
            }
            gx = new float[W * H];
            gy = new float[W * H];
            mag = new float[W * H];
            for (int y = 0; y < H; y++)
            {
                int ym = Math.Max(0, y - 1) * W, yp = Math.Min(H - 1, y + 1) * W;
                for (int x = 0; x < W; x++)
                {
                    int xm = Math.Max(0, x - 1), xp = Math.Min(W - 1, x + 1);
                    // Sobel kernels divided by 8, so a smooth ramp gives its slope in grey levels
                    // per pixel.
                    float dx = (sm[ym + xp] + 2 * sm[y * W + xp] + sm[yp + xp] - sm[ym + xm] - 2 * sm[y * W + xm] - sm[yp + xm]) / 8;
                    float dy = (sm[yp + xm] + 2 * sm[yp + x] + sm[yp + xp] - sm[ym + xm] - 2 * sm[ym + x] - sm[ym + xp]) / 8;
                    gx[y * W + x] = dx;
                    gy[y * W + x] = dy;
                    mag[y * W + x] = (float)Math.Sqrt(dx * dx + dy * dy);
                }
            }
        }

        // 梯度方向上的局部极大且不小于阈值
        private static bool IsEdge(Grey g, float[] gx, float[] gy, float[] mag, int x, int y, float thr)
        {
            int k = y * g.W + x;
            float m = mag[k], ax = Math.Abs(gx[k]), ay = Math.Abs(gy[k]);
            if (m < thr)
            {
                return false;
            }
            int d;
            // 2.414 is tan 67.5°: gradients within 22.5° of an axis compare along that axis;
            // others compare along the diagonal whose sign matches gx*gy.
            if (ax > 2.414f * ay)
            {
                d = 1;
            }
            else if (ay > 2.414f * ax)
            {
                d = g.W;
            }
            else
            {
                d = gx[k] * gy[k] > 0 ? g.W + 1 : g.W - 1;
            }
            // One comparison is ≥ and the other >, so of two equal neighbouring maxima only one is
            // an edge. The caller must keep x and y off the image border.
            return m >= mag[k - d] && m > mag[k + d];
        }

        // 5x5 邻域内的最大梯度: 只在边沿中心带内取方向, 边沿两侧的缓坡不算
        private static float NearMax(float[] mag, Grey g, int x, int y)
        {
            float m = 0;
            // The window is clipped at the image borders.
            for (int v = Math.Max(0, y - 2); v <= Math.Min(g.H - 1, y + 2); v++)
            {
                for (int u = Math.Max(0, x - 2); u <= Math.Min(g.W - 1, x + 2); u++)
                {
                    m = Math.Max(m, mag[v * g.W + u]);
                }
            }
            return m;
        }

        private static double Bilinear(float[] v, Grey g, double x, double y)
        {
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            // Returns 0 when the 2x2 neighbourhood is not wholly inside the image.
            if (x0 < 0 || y0 < 0 || x0 + 1 >= g.W || y0 + 1 >= g.H)
            {
                return 0;
            }
            double fx = x - x0, fy = y - y0;
            int k = y0 * g.W + x0;
            return (1 - fy) * ((1 - fx) * v[k] + fx * v[k + 1]) + fy * ((1 - fx) * v[k + g.W] + fx * v[k + g.W + 1]);
        }

        // 点序打散, 使部分和代表整体
        private static MPt[] Spread(List<MPt> pts)
        {
            // Points arrive in raster order, so neighbours are adjacent; taking every step-th
            // point interleaves them. Example: n 10 gives step 4 and the order
            // 0,4,8,1,5,9,2,6,3,7.
            int n = pts.Count, step = (int)Math.Ceiling(Math.Sqrt(n));
            List<MPt> v = new List<MPt>();
            for (int s = 0; s < step; s++)
            {
                for (int i = s; i < n; i += step)
                {
                    v.Add(pts[i]);
                }
            }
            return v.ToArray();
        }
        #endregion
    }
}
