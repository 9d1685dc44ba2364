/*
 * Finds straight edges in a stored image, filters them and orders them for display. SetInputImage
 * stores a copy of the image and derives a base length and base angle from the chosen orientation.
 * Run detects edges with a fresh WQilEdgeTool and keeps the ones that pass the elongation, size
 * and angle limits. It clips each kept line to the image and then builds an index list that sorts
 * the lines by their midpoint across the orientation axis. GetLineResult reads results through
 * that order, so the orientation must be set before Run.
 */
using LorroviaMath;
using LorroviaTool;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace PelviLio.Extend_Evnora
{
    public class WLineTool : System.IDisposable
    {
        /// <summary>
        /// Created in the constructor when the QIL library is enabled, and released in Dispose or
        /// the finalizer.
        /// </summary>
        private QIL_ID m_toolId = 0;         // QIL 工具ID
        /// <summary>
        /// Owned copy of the input image; its height, or its width in X mode, becomes the base
        /// length.
        /// </summary>
        private QIL_ID m_CurImageId = 0;     // 目标图像

        /// <summary>
        /// Edge detection settings passed to the edge tool; Run with arguments overwrites them.
        /// </summary>
        private int m_nResolution = QilDll.EDGE_RES_HIGH;      // 边缘分辨率
        private int m_nSmooth = 50;        // 边缘平滑系数
        private int m_nGapDist = 3;        // 边缘间隙
        private int m_nContinuty = 50;        // 边缘连续性

        /// <summary>
        /// Bit 0 selects X ordering and bit 1 inverts the order.
        /// </summary>
        private int m_nParamModeData = 0;           // 参数模式
        private double m_dMaxAngle = 20;      // 角度限制
        private double m_dMinAngle = -20;
        /// <summary>
        /// Edges with a greater elongation are dropped, and MinScore exposes this same value on a 0
        /// to 100 scale.
        /// </summary>
        private double m_dMaxElongation = 0.05;  // 椭圆度
        private double m_dMaxConvexPerimeter = 5000;// 凸包周长限制
        private double m_dMinConvexPerimeter = 10;
        /// <summary>
        /// Percentages of the base length that set the window for each line's convex perimeter in
        /// Run.
        /// </summary>
        private double m_dMinScale = 80;
        private double m_dMaxScale = 200;

        /// <summary>
        /// Replaced by the image height or width once an image is set; until then 1280 and 90 are
        /// used.
        /// </summary>
        private double m_dBaseLineLength = 1280;
        private double m_dBaseAngle = 90;
        private bool m_bOrderDirectX = false;
        private bool m_bOrderInverted = false;


        /// <summary>
        /// Indices into LineResultList in display order; null after a failed Run.
        /// </summary>
        private int[] m_nOrderList;

        #region 参数属性
        public int ParamResolution
        {
            get { return m_nResolution; }
            set { m_nResolution = value; }
        }

        public int ParamModeData
        {
            set
            {
                // Example: 3 turns on both X ordering and inversion, 2 turns on only inversion,
                // and 0 clears both. The value goes through ParamOrderDirectX so that the base
                // length and angle are refreshed.
                m_nParamModeData = value;
                int nFlag = m_nParamModeData & 0x01;
                ParamOrderDirectX = nFlag > 0;
                nFlag = m_nParamModeData & 0x02;
                ParamOrderInverted = nFlag > 0;
            }
        }

        public double BaseLength
        {
            get { return m_dBaseLineLength; }
        }
        public bool ParamOrderDirectX
        {
            get { return m_bOrderDirectX; }
            set
            {
                m_bOrderDirectX = value;
                // Without an image the base values stay as they were until SetInputImage
                // recomputes them.
                if (m_CurImageId != 0)
                {
                    if (m_bOrderDirectX)
                    {
                        m_dBaseLineLength = QilDll.QIL_GetImageWidth(m_CurImageId);
                        m_dBaseAngle = 0;
                    }
                    else
                    {
                        m_dBaseLineLength = QilDll.QIL_GetImageHeight(m_CurImageId);
                        m_dBaseAngle = 90;
                    }
                }
            }
        }
        public bool ParamOrderInverted
        {
            get { return m_bOrderInverted; }
            set { m_bOrderInverted = value; }
        }
        public int ParamSmooth
        {
            get { return m_nSmooth; }
            set { m_nSmooth = value; }
        }
        public int ParamGapDist
        {
            get { return m_nGapDist; }
            set { m_nGapDist = value; }
        }
        public int ParamContinuty
        {
            get { return m_nContinuty; }
            set { m_nContinuty = value; }
        }
        public double ParamMaxAngle
        {
            get { return m_dMaxAngle; }
            set { m_dMaxAngle = value; }
        }
        public double ParamMinAngle
        {
            get { return m_dMinAngle; }
            set { m_dMinAngle = value; }
        }
        public double ParamMaxScale
        {
            get
            {
                return m_dMaxScale;
            }
            set
            {
                m_dMaxScale = value;
            }
        }
        public double ParamMinScale
        {
            get
            {
                return m_dMinScale;
            }
            set
            {
                m_dMinScale = value;
            }
        }
        public double ParamMaxConvexPerimeter
        {
            get { return m_dMaxConvexPerimeter; }
            set { m_dMaxConvexPerimeter = value; }
        }
        public double ParamMinConvexPerimeter
        {
            get { return m_dMinConvexPerimeter; }
            set { m_dMinConvexPerimeter = value; }
        }
        /// <summary>
        /// A linear mapping with MaxElongation: the default 0.05 reads as 50, and setting 95 stores
        /// 0.005.
        /// </summary>
        public double MinScore { get { return 100 - m_dMaxElongation * 1000; } set { m_dMaxElongation = (100 - value) / 1000; } }

        public double ParamMaxElongation
        {
            get { return m_dMaxElongation; }
            set { m_dMaxElongation = value; }
        }
        #endregion



        //设置图像
        public void SetInputImage(QIL_ID imageInput, bool bCopyImage)
        {
            // Frees the previous copy, stores a copy of imageInput and recomputes the base length
            // and angle for the current orientation; the caller keeps imageInput.
            if (m_CurImageId != 0)
                QilDll.QIL_FreeImage(m_CurImageId);

            QilDll.QIL_GetImageCopy(imageInput, ref m_CurImageId);
            if (m_bOrderDirectX)
            {
                m_dBaseLineLength = QilDll.QIL_GetImageWidth(m_CurImageId);
                m_dBaseAngle = 0;
            }
            else
            {
                m_dBaseLineLength = QilDll.QIL_GetImageHeight(m_CurImageId);
                m_dBaseAngle = 90;
            }
        }

        public QIL_ID GetInputImage()
        {
            // Returns a new copy that the caller must free, or 0 when no image is set.
            QIL_ID tempid = (QIL_ID)0;
            if (m_CurImageId != 0)
                QilDll.QIL_GetImageCopy(m_CurImageId, ref tempid);
            return tempid;
        }

        //退出清除内存
        public void Dispose()
        {
            // The edge tool is freed only while the library is enabled; the image copy is freed in
            // either case, and both handles are zeroed.
            if (QilDll.IsEnable() && m_toolId != 0)
            {
                QilDll.QIL_FreeEdgeTool(m_toolId);
                m_toolId = 0;
            }
            if (m_CurImageId != 0)
            {
                QilDll.QIL_FreeImage(m_CurImageId);
                m_CurImageId = 0;
            }
        }
        //析构函数
        ~WLineTool()
        {
            if (m_toolId != 0)
            {
                QilDll.QIL_FreeEdgeTool(m_toolId);
                m_toolId = 0;
            }
            if (m_CurImageId != 0)
            {
                QilDll.QIL_FreeImage(m_CurImageId);
            }
        }
        public WLineTool()
        {
            // When the library is disabled, m_toolId stays 0 and Dispose skips it.
            if (QilDll.IsEnable())
                QilDll.QIL_CreateEdgeTool(ref m_toolId);
        }
        #region 取值

        private string strErr = null;
        public string GetErrMessage()
        {
            return strErr;
        }

        private WLineResult[] LineResultList;
        public WLineResult GetLineResult(int index)
        {
            // index is a position in the sorted order, not in LineResultList; calling this before
            // a successful Run, or with an index at or past GetResultCount, throws.
            return LineResultList[m_nOrderList[index]];
        }

        private int[] GetLimitLineResult(bool DirectLikeAxisX, bool OrderByPositive)
        {
            // Lines running along X are sorted by the Y of their endpoints and lines along Y by X,
            // ascending unless OrderByPositive is false, which reverses the list.
            int nDirFlag = 0;

            if (DirectLikeAxisX == true)
                nDirFlag = 1;

            int[] OrderList;
            // The out int[] argument selects the overload that sorts indices, so LineResultList
            // itself is never reordered.
            bool bFlag = OrderMeanAsDirectEdgeResultList(LineResultList, nDirFlag, out OrderList);
            if (bFlag == true)
            {
                if (OrderByPositive == false)
                    Array.Reverse(OrderList);
                return OrderList;
            }
            return null;
        }


        public int GetResultCount()
        {
            if (LineResultList != null)
            {
                return LineResultList.Length;
            }
            return 0;
        }
        #endregion
        public void Run(QIL_ID SourceImage, int Resolution, int Smooth, int GapDist, int Continuty)
        {
            // Both arrays start empty, and on success GetAimLinesResults replaces them with arrays
            // aligned by index.
            QilDll.CQilEdgeResult[] ResultList = new QilDll.CQilEdgeResult[0];
            QilDll.QIL_POINTF[][] EdgeCurve = new QilDll.QIL_POINTF[1][];
            int nH = QilDll.QIL_GetImageHeight(SourceImage);
            int nW = QilDll.QIL_GetImageWidth(SourceImage);
            // The arguments overwrite the stored settings, so a later call to Run() reuses them.
            m_nResolution = Resolution;
            m_nGapDist = GapDist;
            m_nContinuty = Continuty;
            m_nSmooth = Smooth;
            bool bFlag = GetAimLinesResults(SourceImage,
                m_nResolution,
                m_nSmooth,
                m_nGapDist,
                m_nContinuty,
                ref ResultList,
                ref EdgeCurve,
                out strErr);

            if (bFlag == true)
            {
                List<WLineResult> LineList = new List<WLineResult>();
                // Each edge must pass three checks in order: elongation no greater than
                // MaxElongation, a convex perimeter between MinScale% and MaxScale% of twice the
                // base length, and an angle within the window around the base angle. Example: with
                // a base length of 1024 and scales of 80 and 200, perimeters from 1638.4 to 4096
                // are kept.
                for (int nFitIndex = 0; nFitIndex < ResultList.Length; nFitIndex++)
                {
                    //限制椭圆度！
                    if (ResultList[nFitIndex].dElongation > m_dMaxElongation)
                        continue;
                    //限制长度
                    if (ResultList[nFitIndex].dConvexPerimeter > m_dMaxScale / 100.0 * 2 * m_dBaseLineLength ||
                        ResultList[nFitIndex].dConvexPerimeter < m_dMinScale / 100.0 * 2 * m_dBaseLineLength)
                        continue;
                    WLineResult oLinePara = new WLineResult();
                    // The three fit values are taken as a, b and c of the line a·x + b·y + c = 0,
                    // the form that GetTwoPointOnLineAndRect solves.
                    oLinePara.a = ResultList[nFitIndex].dFitCircleCenX;		// Fitting results。	
                    oLinePara.b = ResultList[nFitIndex].dFitCircleCenY;
                    oLinePara.c = ResultList[nFitIndex].dFitCircleRadius;
                    oLinePara.Elongation = ResultList[nFitIndex].dElongation;
                    oLinePara.ConvexPerimeter = ResultList[nFitIndex].dConvexPerimeter;
                    // EdgeCurve is aligned with ResultList by index, so the same nFitIndex gives
                    // this edge's points.
                    oLinePara.LinePoint = EdgeCurve[nFitIndex];
                    double dAngle = 0;
                    bool bRet = GeometryComputer.GetLineAngle(oLinePara.a, oLinePara.b, oLinePara.c, out dAngle);
                    if (bRet)
                    {
                        oLinePara.angle = dAngle;
                        // In Y mode, negative angles are shifted by 180 so that near-vertical
                        // lines fall around the base of 90. With the default limits the window is
                        // 70 to 110, so -80 becomes 100 and the line is kept. The stored angle
                        // keeps the unshifted value, and if GetLineAngle fails the angle check is
                        // skipped.
                        if (m_bOrderDirectX == false)
                        {
                            if (dAngle < 0)
                                dAngle += 180;
                        }
                        double dmaxAngle = m_dBaseAngle + m_dMaxAngle;
                        double dminAngle = m_dBaseAngle + m_dMinAngle;
                        if (dAngle > dmaxAngle || dAngle < dminAngle)
                            continue;
                    }

                    Pt2d pt1, pt2;
                    // Endpoints are clipped to the pixel rectangle from 0 to nW-1 by 0 to nH-1; a
                    // line that misses the rectangle keeps its default points but is still added.
                    bool bRet2 = GetTwoPointOnLineAndRect(oLinePara.a, oLinePara.b, oLinePara.c, nW - 1, nH - 1, out pt1, out pt2);
                    if (bRet2)
                    {
                        oLinePara.pt1 = pt1;
                        oLinePara.pt2 = pt2;
                        oLinePara.ptCen = (pt1 + pt2) / 2;
                    }
                    LineList.Add(oLinePara);
                }

                // Replaces the previous results even when no edge passed, which gives an empty
                // list and an empty order.
                LineResultList = LineList.ToArray();

                m_nOrderList = GetLimitLineResult(m_bOrderDirectX, m_bOrderInverted);
            }
            else
            {
                // A detection failure clears both lists, so GetResultCount returns 0 and
                // GetErrMessage holds the reason.
                LineResultList = null;
                m_nOrderList = null;
            }
        }
        public void Run()
        {
            // Uses the stored image and settings; with no image set, GetAimLinesResults reports an
            // empty image.
            Run(m_CurImageId, m_nResolution, m_nSmooth, m_nGapDist, m_nContinuty);
            JLogFile.Log("LineFinder->Run Finish");
        }

        //生成直线上的两个点
        private bool GetTwoPointOnLineAndRect(double a, double b, double c, double w, double h, out Pt2d pt1, out Pt2d pt2)
        {
            // Tests the borders x=0, x=w, y=0 and y=h in that order and returns the first two
            // hits. Example: a=1, b=1, c=-100, w=639, h=479 gives (0,100) on the left, misses the
            // right at y=-539, and then gives (100,0) on the top.
            pt1 = new Pt2d(0, 0);
            pt2 = new Pt2d(0, 0);
            double x, y;
            // When a and b are both zero, the coefficients describe no line.
            if (a == 0 && b == 0)
            {
                return false;
            }
            // With a = 0 the line is horizontal at y = -c/b and spans the full width; it is
            // rejected when y falls outside 0 to h.
            if (a == 0)
            {
                y = -1 * c / b;
                if (y < 0 || y > h)
                    return false;
                pt1 = new Pt2d(0, y);
                pt2 = new Pt2d(w, y);
                return true;
            }
            // With b = 0 the line is vertical at x = -c/a and spans the full height.
            if (b == 0)
            {
                x = -1 * c / a;
                if (x < 0 || x > w)
                    return false;
                pt1 = new Pt2d(x, 0);
                pt2 = new Pt2d(x, h);
                return true;
            }
            bool bPt1Flag = false;
            x = 0;
            y = -1 * c / b;
            if (y >= 0 && y <= h)
            {
                pt1 = new Pt2d(x, y);
                bPt1Flag = true;
            }
            x = w;
            y = (-1 * c - w * a) / b;
            if (y >= 0 && y <= h)
            {
                if (bPt1Flag == true)
                {
                    pt2 = new Pt2d(x, y);
                    return true;
                }
                else
                {
                    pt1 = new Pt2d(x, y);
                    bPt1Flag = true;
                }
            }
            y = 0;
            x = -1 * c / a;
            if (x >= 0 && x <= w)
            {
                if (bPt1Flag == true)
                {
                    pt2 = new Pt2d(x, y);
                    return true;
                }
                else
                {
                    pt1 = new Pt2d(x, y);
                    bPt1Flag = true;
                }

            }
            y = h;
            x = (-1 * c - h * b) / a;
            if (x >= 0 && x <= w)
            {
                if (bPt1Flag == true)
                {
                    pt2 = new Pt2d(x, y);
                    return true;
                }
                else
                {
                    pt1 = new Pt2d(x, y);
                    bPt1Flag = true;
                }
            }
            // Fewer than two border hits gives false.
            return false;
        }
        //获取直线列表
        private bool GetAimLinesResults(QIL_ID SourceImage,
            int Resolution, int Smooth, int GapDist, int Continuty,
            ref QilDll.CQilEdgeResult[] ResultList,
            ref QilDll.QIL_POINTF[][] EdgeCurve,
            out string strErr
            )
        {
            // A new edge tool is built and disposed on each call, with mask flags added for box,
            // elongation, fitted line and convex perimeter so that those result fields are filled.
            strErr = null;
            try
            {
                if (SourceImage == 0)
                {
                    strErr = "图像数据为空";
                    return false;
                }
                WQilEdgeTool EdgeTool = new WQilEdgeTool();
                EdgeTool.MaskParam |= QilDll.EDGE_PARAM_BOX | QilDll.EDGE_PARAM_ELONGATION | QilDll.EDGE_PARAM_FITLINE | QilDll.EDGE_PARAM_CONVEX_PERIMETER;
                EdgeTool.SetInputImage(SourceImage, true);
                EdgeTool.EdgeResolution = Resolution;
                EdgeTool.EdgeSmooth = Smooth;
                EdgeTool.EdgeGapDist = GapDist;
                EdgeTool.EdgeGapContinuty = Continuty;
                EdgeTool.Run();
                int nResultCount = EdgeTool.GetResultsCount();
                // Finding no edges counts as a failure, so Run clears its results instead of
                // storing an empty list.
                if (nResultCount <= 0)
                {
                    strErr = "结果数据为空";
                    EdgeTool.Dispose();
                    return false;
                }
                // Results and curves are copied using the same index so that they stay paired.
                ResultList = new QilDll.CQilEdgeResult[nResultCount];
                EdgeCurve = new QilDll.QIL_POINTF[nResultCount][];
                for (int i = 0; i < nResultCount; i++)
                {
                    ResultList[i] = EdgeTool.GetResult(i);
                    EdgeCurve[i] = EdgeTool.GetResultEdgeCurve(i);
                }
                EdgeTool.Dispose();
                return true;
            }
            catch (System.Exception ex)
            {
                strErr = "ERR:" + ex.Message;
                return false;
            }
        }

        //排列直线（简单的冒泡排序）
        private bool OrderMeanAsDirectEdgeResultList(WLineResult[] SourceList, int Dir, out WLineResult[] OrderList)
        {
            // Sorts a clone, so SourceList keeps its order.
            OrderList = (WLineResult[])SourceList.Clone();

            int n = SourceList.Length;
            if (n <= 1)
            {
                return true;
            }
            for (int i = 1; i < n - 1; i++)
            {
                for (int j = 0; j < n - i; j++)
                {
                    if (Dir == 0)
                    {
                        if (OrderList[j].pt1.X + OrderList[j].pt2.X > OrderList[j + 1].pt1.X + OrderList[j + 1].pt2.X)
                        {
                            swap(j, j + 1, OrderList);
                        }
                    }
                    else
                    {
                        if (OrderList[j].pt1.Y + OrderList[j].pt1.Y > OrderList[j + 1].pt1.Y + OrderList[j + 1].pt1.Y)
                        {
                            swap(j, j + 1, OrderList);
                        }
                    }
                }
            }
            return true;
        }

        private bool OrderMeanAsDirectEdgeResultList(WLineResult[] SourceList, int Dir, out int[] OrderIndexList)
        {
            // Sorts indices rather than lines: it starts from 0 to n-1 and bubble-sorts by the sum
            // of the two endpoint coordinates, which is twice the midpoint. Only a strict
            // greater-than causes a swap, so equal lines keep their original order; for example, X
            // sums of 300, 100 and 200 give [1, 2, 0].
            OrderIndexList = new int[SourceList.Length];
            for (int i = 0; i < OrderIndexList.Length; i++)
            {
                OrderIndexList[i] = i;
            }
            int n = SourceList.Length;
            // Zero or one line is already in order.
            if (n <= 1)
            {
                return true;
            }
            for (int i = 0; i < n - 1; i++)
            {
                for (int j = 0; j < n - 1 - i; j++)
                {
                    if (Dir == 0)
                    {
                        if (SourceList[OrderIndexList[j]].pt1.X + SourceList[OrderIndexList[j]].pt2.X > SourceList[OrderIndexList[j + 1]].pt2.X + SourceList[OrderIndexList[j + 1]].pt1.X)
                        {
                            swap(j, j + 1, OrderIndexList);
                        }
                    }
                    else
                    {
                        if (SourceList[OrderIndexList[j]].pt1.Y + SourceList[OrderIndexList[j]].pt2.Y > SourceList[OrderIndexList[j + 1]].pt1.Y + SourceList[OrderIndexList[j + 1]].pt2.Y)
                        {
                            swap(j, j + 1, OrderIndexList);
                        }
                    }
                }
            }
            return true;
        }

        //交换直线的位置
        private void swap(int IndexA, int IndexB, WLineResult[] Data)
        {
            var temp = Data[IndexA];
            Data[IndexA] = Data[IndexB];
            Data[IndexB] = temp;
        }
        private void swap(int IndexA, int IndexB, int[] Data)
        {
            var temp = Data[IndexA];
            Data[IndexA] = Data[IndexB];
            Data[IndexB] = temp;
        }
    }
}
