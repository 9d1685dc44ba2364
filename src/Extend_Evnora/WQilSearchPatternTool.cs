/*
 * Extends the pattern search tool with extra image preparation and extra search modes for circles,
 * straight edges and a layout of one check line between two base lines. SetInputImage makes a grey
 * copy of each image. It routes that copy to the base tool for library type 0 or to the
 * _FastPatten matcher for library type 1, a choice the constructor takes from InitFlag.
 * GetPatternParam_Extend should run before Run_Extend, because it loads the pattern type and the
 * four dParam values that the search branches read. Run_Extend fills the shared result fields
 * m_SearchResultList, m_nSearchResultCount and m_Extend_Line_ResultList.
 * GetResultFindCurveInBaseImage later reads those same fields to build polylines for drawing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using System.Drawing;
using static PelviLio.QilDll;
using PelviLio.MelnoRel;
using LorroviaMath;
using HikBase;
namespace PelviLio.Extend_Evnora
{
    /// <summary>
    /// Keeps the pattern parameters and the last results as instance state, so calls on one object
    /// follow an order: set the image, load the parameters, run, then read results or curves. Each
    /// run assigns new arrays or null to the result fields instead of clearing the old ones in
    /// place, so arrays a caller fetched earlier keep their old contents.
    /// </summary>
    public class WQilSearchPatternTool : QilSearchPatternTool
    {
        #region 新增成员
        /// <summary>
        /// Works on a copy of imageInput and never frees the caller's handle. The optimize and
        /// binary steps run only when EnableOptimize is set. The image is then turned into 8-bit
        /// grey for whichever image library this object was built for, and the working handle
        /// ProcImage is freed on the way out.
        /// </summary>
        public override void SetInputImage(QIL_ID imageInput)
        {
            //-更换图像时使用拷贝后得到的图像
            QIL_ID ProcImage = 0;

            // This copy becomes the working handle that the optimize and binary steps replace and
            // that is freed at the end of the method.
            QIL_GetImageCopy(imageInput, ref ProcImage);

            if (EnableOptimize)
            {
                String Err = null;
                // The image returned by ImageOptimize becomes the working image from here on;
                // OptimizeMode and OptimizeCount pick the processing, and any message goes into
                // Err.
                ProcImage = WImage.ImageOptimize(OptimizeMode, OptimizeCount, ProcImage, ref Err);

                if (EnBinary == true)//二值优化
                {
                    QilImageBinaryTool qilBinary = new QilImageBinaryTool();
                    qilBinary.AutoBinary = true;
                    qilBinary.SetInputImage(ProcImage);
                    // The pre-binary image is freed and replaced by the binary tool's output, so
                    // ProcImage stays the one handle this method owns and frees at the end; the
                    // tool itself is disposed right after.
                    QIL_FreeImage(ProcImage);
                    ProcImage = qilBinary.GetOutputImage();
                    qilBinary.Dispose();
                }
               // Whenever optimization is on, the processed image is written to AfterOptimize.bmp
               // in the application's startup folder, so every such call writes to the same file
               // path.
               QIL_SaveImageToBmpFile(ProcImage, Application.StartupPath + "\\AfterOptimize.bmp");
            }

            // Library type 0 gives a grey copy to the base tool and type 1 loads raw grey bytes
            // into _FastPatten. Any other value updates neither of them, but ProcImage is still
            // freed below.
            if (m_nImageLibraryType == 0)//画奥
            {
                QIL_ID GrayImage = 0;

                QIL_CetImageCopyTo8Grey(ref GrayImage, ProcImage);
                base.SetInputImage(GrayImage);

                // GrayImage is freed right after it is handed over, so nothing in this method
                // keeps it beyond the call.
                QIL_FreeImage(GrayImage);
            }
            else if (m_nImageLibraryType == 1)//海康
            {
                QIL_ID GrayImage = 0;

                QIL_CetImageCopyTo8Grey(ref GrayImage, ProcImage);

                // The matcher gets a byte buffer plus the width and height cast to unsigned
                // values, not a QIL image handle; the error text from the load is written into
                // ErrHik.
                byte[] pData = QIL_GetImageBitsBuf(GrayImage);


                UInt32 pWidthActual = (uint)QIL_GetImageWidth(GrayImage);
                UInt32 pHeightActual = (uint)QIL_GetImageHeight(GrayImage);

                string ErrHik = "";
                _FastPatten.LoadImageByBuffer(pData, pWidthActual, pHeightActual, ref ErrHik);
                QIL_FreeImage(GrayImage);

            }

            // Freed last because both library branches read from ProcImage before this point.
            QIL_FreeImage(ProcImage);

        }
        /// <summary>
        /// Error text from the last extended circle search, written by reference inside FindCircle
        /// during Run_Extend.
        /// </summary>
        public string ErrData_Circle
        {
            get { return m_strExtend_Circle_Err; }
        }
        /// <summary>
        /// Error text from the line branches of Run_Extend. Only the multi-line branch clears it
        /// first; the single-line and locating branches append exception text to whatever is
        /// already there.
        /// </summary>
        public string ErrData_Line
        {
            get { return m_strExtend_Line_Err; }
        }
        /// <summary>
        /// Setting this changes which Run_Extend branch runs without reloading dParam1 to dParam4,
        /// so the parameters may still belong to the type loaded by GetPatternParam_Extend.
        /// </summary>
        public QilPatternType PatternType_Extend
        {
            get { return m_CurPatternType; }
            set { m_CurPatternType = value; }
        }
        /// <summary>
        /// Returns the live array, not a copy. It is null after some runs that found nothing, and
        /// after an OnlyOneMode run with several matches it holds more entries than
        /// SearchResultCount reports.
        /// </summary>
        public CQilSearchResult[] SearchResultList
        {
            get { return m_SearchResultList; }
        }
        public int SearchResultCount
        {
            get { return m_nSearchResultCount; }
        }
        /// <summary>
        /// Line details from the last line branch: one entry per found line in multi-line mode, a
        /// single joined line in single-line mode, and three lines (check, first base, second base)
        /// in locating mode.
        /// </summary>
        public WLineResult[] Extend_Line_ResultList
        {
            get { return m_Extend_Line_ResultList; }
        }
        /// <summary>
        /// Filled only by the extended circle branch, and filled even when that search fails, so it
        /// may hold the values of a failed attempt.
        /// </summary>
        public CQilSearchResult Extend_Circle_Result
        {
            get { return m_Extend_Circle_Result; }
        }
        /// <summary>
        /// Resets the pattern type, base point and parameters to defaults, then lets
        /// GetPatternParam overwrite them by reference. Run_Extend and
        /// GetResultFindCurveInBaseImage both read these fields, so call this first whenever the
        /// trained pattern changes.
        /// </summary>
        public void GetPatternParam_Extend()
        {
            //主要假设目前只有圆和线型卡模式
            m_CurPatternType = QilPatternType.Edge;
            ptBase = new QIL_POINTF();
            dParam1 = 0;
            dParam2 = 0;
            dParam3 = 0;
            dParam4 = 0;

            GetPatternParam(ref m_CurPatternType, ref ptBase, ref dParam1, ref dParam2, ref dParam3, ref dParam4);

            // For every type except Edge, a dParam3 of 10000 or more is reduced by 10000: for
            // example 10025 becomes 25, while 9999 stays as it is.
            if (m_CurPatternType != QilPatternType.Edge)
            {
                if (dParam3 >= 10000)//扩展属性为 Pelvilio 时候 ，dparam3的值得处理
                {
                    dParam3 = dParam3 - 10000;
                }
            }
            // In circle mode the score threshold later passed to FindCircle goes down as
            // MinSearchScore goes up, since it is one minus MinSearchScore divided by 100.
            if (m_CurPatternType == QilPatternType.Circle)
            {
                //得到扩展的基本信息
                m_dExtend_Circle_AimScore = 1 - (MinSearchScore / 100);
                // The target diameter is twice dParam1, which GetResultFindCurveInBaseImage also
                // uses as the circle radius; for example, a dParam1 of 40 gives an aim diameter of
                // 80.
                m_dExtend_Circle_AimD = dParam1 * 2;
            }
        }
        /// <summary>
        /// Picks one search strategy from the pattern type and the FindLineMode, ModelIsExtend and
        /// OnlyOneMode flags, tested in that order, so a circle pattern never reaches the line
        /// branches. Each branch rewrites the shared result fields, and ShowResult also clears
        /// m_qilDisplay and draws the outcome. It returns true when a search ran, even if nothing
        /// was found. It returns false after a caught exception in a line branch, or for a classic
        /// circle search with a library type other than 0 or 1.
        /// </summary>
        public bool Run_Extend(bool ShowResult, QilDisplay m_qilDisplay)
        {
            bool bOk = false;

            // Extended circle search: FindCircle looks inside the search rectangle using the
            // target diameter and score set by GetPatternParam_Extend, and AimIsWhite is first
            // copied into the field passed to the call.
            if ((m_CurPatternType == QilPatternType.Circle) && ModelIsExtend)//扩展圆模式
            {
                m_Extend_Circle_Result = new CQilSearchResult();
                QIL_POINTF ptRet = new QIL_POINTF();
                double Radius = 0, Score = 0;
                m_bExtend_Circle_AimIsWhite = AimIsWhite;
                bOk = WImage.FindCircle(GetInputImage(), GetSearchRect(), -1, m_dExtend_Circle_AimD, m_dExtend_Circle_AimScore, m_bExtend_Circle_AimIsWhite,
                  ref ptRet, ref Radius, ref Score, ref m_strExtend_Circle_Err);

                // The result fields are filled from FindCircle's outputs before success is
                // checked, so Extend_Circle_Result holds them even when the search failed.
                m_Extend_Circle_Result.fOriginX = ptRet.x;
                m_Extend_Circle_Result.fOriginY = ptRet.y;
                m_Extend_Circle_Result.fScore = Score;
                // Scale is the found Radius divided by the target diameter: a Radius of 40 against
                // an aim diameter of 80 gives 0.5. A circle has no orientation, so the angle is
                // set to 0.
                m_Extend_Circle_Result.fScale = Radius / m_dExtend_Circle_AimD;
                m_Extend_Circle_Result.fAngle = 0;

                // Only a successful search publishes a one-element result list. A failure leaves
                // the list null and the count at 0.
                if (bOk)
                {
                    m_nExtend_Circle_ResultCount = 1;
                    m_SearchResultList = new CQilSearchResult[1] { m_Extend_Circle_Result };
                }
                else
                {
                    m_SearchResultList = null;
                    m_nExtend_Circle_ResultCount = 0;
                }

                m_nSearchResultCount = m_nExtend_Circle_ResultCount;

                if (ShowResult == true)
                {
                    m_qilDisplay.StaticGraphicsClear();
                    // The circle is drawn with half of Radius passed as its size argument.
                    WDisplay.ShowCircleOnDisplay(m_qilDisplay, ptRet, (Radius / 2));
                }

                // Returns true even when FindCircle failed; callers read SearchResultCount to
                // learn the outcome.
                return true;
            }
            else if ((m_CurPatternType == QilPatternType.Circle) && (ModelIsExtend == false))//例行
            {
                // Library type 0: the base tool runs the trained circle pattern, and its results
                // are copied out one at a time.
                if (m_nImageLibraryType == 0)
                {
                    base.Run();
                    m_nSearchResultCount = GetResultsCount();
                    if (m_nSearchResultCount > 0)
                    {
                        m_SearchResultList = new CQilSearchResult[m_nSearchResultCount];
                        // Reloads the pattern parameters into the shared fields after the run.
                        GetPatternParam(ref m_CurPatternType, ref ptBase, ref dParam1, ref dParam2, ref dParam3, ref dParam4);

                        for (int i = 0; i < m_nSearchResultCount; i++)
                        {
                            m_SearchResultList[i] = GetResult(i);
                            // Bit 0 of InitFlag decides the scale. When the bit is set, each
                            // result keeps the matcher's fScale; otherwise every result is given a
                            // scale of 1.
                            if ((InitFlag & 1) != 0)
                            {
                                m_SearchResultList[i].fScale = m_SearchResultList[i].fScale;
                            }
                            else
                            {
                                m_SearchResultList[i].fScale = 1;
                            }
                        }
                        if (ShowResult == true)
                        {
                            m_qilDisplay.StaticGraphicsClear();
                            for (int i = 0; i < m_nSearchResultCount; i++)
                            {
                                ShowResultInDisplay(m_qilDisplay, i);
                            }
                        }
                        // Both outcomes return true. When the count is 0 the earlier
                        // m_SearchResultList is not replaced here, so only SearchResultCount shows
                        // the miss.
                        return true;
                    }
                    else
                    {
                        return true;
                    }
                }
                else if (m_nImageLibraryType == 1)
                {

                    // Library type 1: the match parameters are pushed to _FastPatten and its
                    // accurate circle option is turned on before MattchRun.
                    _FastPatten.SetMatchParam();
                    String Hik_Error = "";
                    _FastPatten.m_bAccurateFindCircle = true;
                    bOk = _FastPatten.MattchRun(ref Hik_Error);
                    if (ShowResult == true)
                    {
                        m_qilDisplay.StaticGraphicsClear();
                    }
                    // The result count is read from the matcher whether or not MattchRun reported
                    // success.
                    int nCount = _FastPatten.GetResultsCount();
                    QIL_RECT tRect = new QIL_RECT();
                    QIL_POINTF tPoint = new QIL_POINTF();
                    tPoint.x = 10;
                    tPoint.y = 10;
                    if (nCount > 0)
                    {
                        m_nSearchResultCount = nCount;
                        // Each matcher result is copied field by field into a new array of the
                        // same length; for display, a circle using the matcher's dRadius is drawn
                        // at each origin.
                        m_SearchResultList = new CQilSearchResult[m_nSearchResultCount];
                        for (int i = 0; i < nCount; i++)
                        {
                            m_SearchResultList[i].fAngle = _FastPatten.m_SearchResult[i].dAngle;
                            m_SearchResultList[i].fOriginX = _FastPatten.m_SearchResult[i].dOriginX;
                            m_SearchResultList[i].fOriginY = _FastPatten.m_SearchResult[i].dOriginY;
                            m_SearchResultList[i].fScale = _FastPatten.m_SearchResult[i].dScale;
                            m_SearchResultList[i].fScore = _FastPatten.m_SearchResult[i].dScore;
                            if (ShowResult == true)
                            {
                                tPoint.x = _FastPatten.m_SearchResult[i].dOriginX;
                                tPoint.y = _FastPatten.m_SearchResult[i].dOriginY;
                                WDisplay.ShowCircleOnDisplay(m_qilDisplay, tPoint, _FastPatten.m_SearchResult[i].dRadius);
                            }
                        }
                    }
                    else
                    {
                        m_SearchResultList = null;
                        m_nSearchResultCount = 0;
                    }
                    return true;
                }
            }
            else if (FindLineMode && (ModelIsExtend == false) && (OnlyOneMode == false))//找线例行寻找多条线
            {
                // Multi-line mode runs the line tool on the rotated training area and reports only
                // the MaxSearchCount-th line found, mapped back into full-image coordinates.
                WLineTool tWline = new WLineTool();
                m_strExtend_Line_Err = "";
                try
                {
                    QIL_ID procImage = 0;
                    // Works on a copy of the input so that the source image handle is never freed
                    // here.
                    QIL_GetImageCopy(GetInputImage(), ref procImage);

                    int nH = QIL_GetImageHeight(procImage);
                    int nW = QIL_GetImageWidth(procImage);
                    //先得到仿射后的矩形-自动使用圆CALIBRATE
                    QIL_ID tImg = 0;
                    double angle = 0;
                    // GetTrainRectAffine returns the training rectangle and its rotation in
                    // degrees. That angle is used to cut an upright crop, and later to turn the
                    // results back.
                    QIL_RECTF r1 = GetTrainRectAffine(ref angle);
                    QIL_RECTF r2 = GetSearchRect();
                    QIL_GetSubImage(ref tImg, procImage, r1);

                    // The affine crop written into tImg is the image the line tool processes, and
                    // the working copy is freed once the crop exists.
                    QIL_GetAffineRectImage(ref tImg, procImage, r1, angle);
                    QIL_FreeImage(procImage);
                    // pca is the crop's own center and pcb the same center in the full image;
                    // together with -angle in radians they carry line points out of the rotated
                    // crop. For a rectangle at x 100, y 50, 200 wide and 80 tall, pca is (100, 40)
                    // and pcb is (200, 90).
                    Pt2d pca = new Pt2d(r1.w / 2, r1.h / 2);//仿射前计算偏移坐标依据坐标系修改
                    Pt2d pcb = new Pt2d(r1.x + r1.w / 2, r1.y + r1.h / 2);
                    tWline.SetInputImage(tImg, false);

                    // The four dParam values are cast to int before they reach the line tool, so
                    // fractions are dropped: a dParam1 of 3.7 becomes a smoothing value of 3.
                    tWline.ParamSmooth = (int)dParam1; //平滑值越大 越平滑
                    tWline.ParamGapDist = (int)dParam2; //边缘差距 基于阈值，小的值要更复制，大的 结果更少
                    tWline.ParamContinuty = (int)dParam3; //连续性 平滑 大，平滑值越大
                    tWline.ParamModeData = (int)dParam4;
                    // The angle, scale and score limits come from the normal pattern search
                    // settings, so one configuration drives both the pattern search and the line
                    // tool.
                    tWline.ParamMinAngle = MinSearchAngle;
                    tWline.ParamMaxAngle = MaxSearchAngle;
                    tWline.ParamMaxScale = MaxSearchScale;
                    tWline.ParamMinScale = MinSearchScale;
                    tWline.MinScore = MinSearchScore;
                    tWline.Run();
                    QIL_FreeImage(tImg);
                    int nFindLineCount = tWline.GetResultCount();
                    // MaxSearchCount acts as a 1-based pick, not a limit. With MaxSearchCount 3
                    // the third line (index 2) is reported, and finding fewer than three lines
                    // counts as no result.
                    m_nExtend_Line_ResultIndex = MaxSearchCount - 1;
                    if (nFindLineCount > 0)
                    {
                        // Every found line is kept in Extend_Line_ResultList, even though only one
                        // of them becomes a search result.
                        m_Extend_Line_ResultList = new WLineResult[nFindLineCount];
                        for (int i = 0; i < nFindLineCount; i++)
                        {
                            Extend_Line_ResultList[i] = tWline.GetLineResult(i);
                        }
                    }
                    else
                    {
                        m_Extend_Line_ResultList = null;
                    }

                    if (nFindLineCount >= MaxSearchCount)
                    {
                        m_nSearchResultCount = 1;
                        m_SearchResultList = new CQilSearchResult[1];
                        m_SearchResultList[0] = new CQilSearchResult();
                        // The chosen line's center is turned back by -angle, converted from
                        // degrees to radians. Its reported angle is the line angle plus the
                        // rectangle angle: a line at 5 degrees in a rectangle turned 30 degrees
                        // reports 35.
                        Pt2d ptNew = GeometryComputer.GetPtNewCoordinate(Extend_Line_ResultList[m_nExtend_Line_ResultIndex].ptCen, pcb, pca, -1 * angle / 180 * 3.14159265359);
                        m_SearchResultList[0].fOriginX = ptNew.X;
                        m_SearchResultList[0].fOriginY = ptNew.Y;
                        m_SearchResultList[0].fAngle = (Extend_Line_ResultList[m_nExtend_Line_ResultIndex].angle + angle);
                        //显示非定位结果找线整个数组应该处理为稽核线
                        if (ShowResult)
                        {
                            m_qilDisplay.StaticGraphicsClear();
                            // For display, the fitted endpoints and every edge point of the chosen
                            // line are mapped back the same way and drawn over the rotated
                            // training rectangle in red.
                            QIL_POINTF[] tLine = new QIL_POINTF[2];
                            QIL_POINTF[] tRealLinePiont = new QIL_POINTF[Extend_Line_ResultList[m_nExtend_Line_ResultIndex].LinePoint.Length];

                            for (int ij = 0; ij < tRealLinePiont.Length; ij++)
                            {
                                tRealLinePiont[ij] = GeometryComputer.GetPtNewCoordinate(Extend_Line_ResultList[m_nExtend_Line_ResultIndex].LinePoint[ij], pcb, pca, -1 * angle / 180 * 3.14159265359);

                            }

                            QIL_POINTF tA = new QIL_POINTF();
                            tA.x = Extend_Line_ResultList[m_nExtend_Line_ResultIndex].pt1.X;
                            tA.y = Extend_Line_ResultList[m_nExtend_Line_ResultIndex].pt1.Y;
                            QIL_POINTF tA1 = new QIL_POINTF();
                            tA1.x = Extend_Line_ResultList[m_nExtend_Line_ResultIndex].pt2.X;
                            tA1.y = Extend_Line_ResultList[m_nExtend_Line_ResultIndex].pt2.Y;
                            tLine[0] = GeometryComputer.GetPtNewCoordinate(tA, pcb, pca,
                                -1 * angle / 180 * 3.14159265359);
                            tLine[1] = GeometryComputer.GetPtNewCoordinate(tA1, pcb, pca,
                                -1 * angle / 180 * 3.14159265359);

                            m_qilDisplay.StaticGraphicsAddRectAffine(r1, angle, Color.Red);

                            WDisplay.ShowLineAndCurveOnDisplay(m_qilDisplay, tLine, tRealLinePiont);

                        }
                    }
                    else
                    {
                        m_nSearchResultCount = 0;
                        m_SearchResultList = null;
                    }
                    // The line tool is disposed here on success and in the catch block on failure.
                    tWline.Dispose();
                    bOk = true;
                }
                catch (Exception exception)
                {
                    if (tWline != null)
                    {
                        tWline.Dispose();
                    }
                    // An exception becomes text appended to ErrData_Line and a false return,
                    // instead of leaving the method.
                    m_strExtend_Line_Err = m_strExtend_Line_Err + "FindLine->Fail,EX->" + exception.ToString();
                    bOk = false;
                }
            }
            else if (FindLineMode && (ModelIsExtend == false) && (OnlyOneMode == true))//找线例行寻找单条线
            {
                // Single-line mode finds one edge in each of two end strips of the training
                // rectangle and joins the near ends of the two edges into one line, which becomes
                // the single result.
                WLineTool tWline = new WLineTool();
                try
                {
                    QIL_ID procImage = 0;
                    QIL_GetImageCopy(GetInputImage(), ref procImage);

                    int nH = QIL_GetImageHeight(procImage);
                    int nW = QIL_GetImageWidth(procImage);
                    QIL_RECTF r1 = GetTrainRect();
                    QIL_RECTF r2 = GetSearchRect();

                    QIL_RECT r_a = new QIL_RECT();
                    QIL_RECT r_b = new QIL_RECT();
                    tWline.ParamSmooth = (int)dParam1; //平滑值越大 越平滑
                    tWline.ParamGapDist = (int)dParam2; //边缘差距 基于阈值，小的值要更复制，大的 结果更少
                    tWline.ParamContinuty = (int)dParam3; //连续性 平滑 大，平滑值越大
                    tWline.ParamModeData = (int)dParam4;
                    // ParamOrderDirectX is read from the tool before any input is set, so its
                    // current value decides the strip layout. angl adds 0 to the final angle for X
                    // order and -pi/2 otherwise.
                    bool bDirectX = tWline.ParamOrderDirectX;
                    double angl = 0;
                    if(bDirectX)
                    {
                        angl = 0;
                    }
                    else
                    {
                        angl = -3.14159265359 / 2;
                    }
                    tWline.ParamMinAngle = MinSearchAngle;
                    tWline.ParamMaxAngle = MaxSearchAngle;
                    tWline.ParamMaxScale = MaxSearchScale;
                    tWline.ParamMinScale = MinSearchScale;
                    tWline.MinScore = MinSearchScore;
                    if (bDirectX)
                    {
                        // In X order the strips are the left and right ends, each w times
                        // CutCheckBasePartScale wide; otherwise they are the top and bottom ends,
                        // taking that fraction of the height. With x 100, y 50, w 200, h 80 and a
                        // scale of 0.25, nRSize is 50, r_a starts at x 100, r_b starts at x 250,
                        // and both are 79 high.
                        int nRSize = (int)(r1.w * CutCheckBasePartScale);

                        r_b.h = (int)r1.h - 1; r_b.w = nRSize; r_b.x = (int)(r1.x + r1.w) - nRSize; r_b.y = (int)r1.y;
                        r_a.h = (int)r1.h - 1; r_a.w = nRSize; r_a.x = (int)r1.x; r_a.y = (int)r1.y;
                    }
                    else
                    {
                        int nRSize = (int)(r1.h * CutCheckBasePartScale);
                        r_a.h = nRSize; r_a.w = (int)r1.w - 1; r_a.x = (int)(r1.x); r_a.y = (int)(r1.y);
                        r_b.h = nRSize; r_b.w = (int)r1.w - 1; r_b.x = (int)(r1.x); r_b.y = (int)(r1.y + r1.h) - nRSize;

                    }

                    QIL_ID imgA = 0; QIL_ID imgB = 0;

                    // Both strips are cut from the working copy before it is freed.
                    QIL_GetSubImage(ref imgA, procImage, r_a);
                    QIL_GetSubImage(ref imgB, procImage, r_b);
                    QIL_FreeImage(procImage);

                    WLineResult tLiner1 = new WLineResult();
                    WLineResult tLiner2 = new WLineResult();
                    bool bSetValuea = false;
                    bool bSetValueb = false;

                    
                    // The same tool runs on both strips. Each run needs at least MaxSearchCount
                    // lines and keeps the line at index MaxSearchCount - 1.
                    tWline.SetInputImage(imgA, false);
                    tWline.ParamOrderDirectX = bDirectX;
                    tWline.Run();
                    QIL_FreeImage(imgA);
                    int nFindLineCount = tWline.GetResultCount();
                    if (nFindLineCount >= MaxSearchCount)
                    {
                        tLiner1 = tWline.GetLineResult(MaxSearchCount - 1);
                        bSetValuea = true;
                    }
                    else
                    {
                        bSetValuea = false;
                    }

                    tWline.SetInputImage(imgB, false);
                    tWline.ParamOrderDirectX = bDirectX;
                    tWline.Run();
                    QIL_FreeImage(imgB);
                    int nFindLineCountB = tWline.GetResultCount();
                    if (nFindLineCountB >= MaxSearchCount)
                    {
                        tLiner2 = tWline.GetLineResult(MaxSearchCount - 1);
                        bSetValueb = true;
                    }
                    else
                    {
                        bSetValueb = false;
                    }

                    // A result exists only when both strips produced a line. Otherwise lines and
                    // results are cleared and only the training rectangle is drawn.
                    if (bSetValuea && bSetValueb)
                    {
                        m_Extend_Line_ResultList = new WLineResult[] { tLiner1, tLiner2 };

                        // Each strip has its own local center and absolute center, and with a
                        // rotation of 0 the endpoints are simply shifted from strip coordinates
                        // into the full image.
                        Pt2d pra = new Pt2d(r_a.w / 2, r_a.h / 2);
                        Pt2d prb = new Pt2d(r_a.x + r_a.w / 2, r_a.y + r_a.h / 2);

                        Pt2d pr = new Pt2d(r_b.w / 2, r_b.h / 2);
                        Pt2d prc = new Pt2d(r_b.x + r_b.w / 2, r_b.y + r_b.h / 2);

                        Pt2d ptA1 = GeometryComputer.GetPtNewCoordinate(tLiner1.pt1, prb, pra, 0);
                        Pt2d ptA2 = GeometryComputer.GetPtNewCoordinate(tLiner1.pt2, prb, pra, 0);
                        Pt2d ptB1 = GeometryComputer.GetPtNewCoordinate(tLiner2.pt1, prc, pr, 0);
                        Pt2d ptB2 = GeometryComputer.GetPtNewCoordinate(tLiner2.pt2, prc, pr, 0);

                        Pt2d pcb = new Pt2d(r1.x + r1.w / 2, r1.y + r1.h / 2);
                        //取两条线上靠近检测框中心的端点
                        Pt2d ptA = ptA1;
                        // On a tie the pt1 end is kept. Each edge gives exactly one end, the one
                        // nearer the rectangle center, so the joined line runs between the inner
                        // ends of the two strips.
                        if (ptA1.Dist(pcb) > ptA2.Dist(pcb))
                        {
                            ptA = ptA2;
                        }
                        Pt2d ptB = ptB1;
                        if (ptB1.Dist(pcb) > ptB2.Dist(pcb))
                        {
                            ptB = ptB2;
                        }

                        double la = 0;
                        double lb = 0;
                        double lc = 0;
                        // la, lb and lc receive the coefficients of the line through the two
                        // chosen ends.
                        GeometryComputer.GetLineParambyTwoPt(ptA, ptB, ref la, ref lb, ref lc);

                        m_nSearchResultCount = 1;
                        m_SearchResultList = new CQilSearchResult[1];
                        m_SearchResultList[0] = new CQilSearchResult();
                        // The origin is the midpoint of the two ends: ends at (120, 60) and (280,
                        // 70) give (200, 65).
                        m_SearchResultList[0].fOriginX = (ptA.X + ptB.X) / 2;
                        m_SearchResultList[0].fOriginY = (ptA.Y + ptB.Y) / 2;

                        // The direction from ptB to ptA, in radians, is negated, shifted by angl
                        // and turned into degrees. It is then folded so that a line and its
                        // reverse report the same angle. For example, 135 becomes -45 and 200
                        // becomes 20; any value strictly between -270 and 270 ends within -90 to
                        // 90.
                        double dNewAngle = (-1 * ptB.GetAngle(ptA) + angl) / 3.14159265359 * 180;
                        if (dNewAngle > 270)
                        {
                            dNewAngle -= 360;
                        }
                        if (dNewAngle < -270)
                        {
                            dNewAngle += 360;
                        }
                        if (dNewAngle < 270 && dNewAngle >= 180)
                        {
                            dNewAngle -= 180;
                        }
                        if (dNewAngle > -270 && dNewAngle <= -180)
                        {
                            dNewAngle += 180;
                        }
                        if (dNewAngle > 90 && dNewAngle < 180)
                        {
                            dNewAngle -= 180;
                        }
                        if (dNewAngle < -90 && dNewAngle > -180)
                        {
                            dNewAngle += 180;
                        }
                        m_SearchResultList[0].fAngle = dNewAngle;
                        m_SearchResultList[0].fScore = 100;

                        // The two strip lines stored above are replaced by one entry for the
                        // joined line, with a fixed score of 100 on the search result. Its points
                        // are already in full-image coordinates, and GetResultFindCurveInBaseImage
                        // relies on that in single-line mode.
                        m_Extend_Line_ResultList = new WLineResult[1];
                        m_Extend_Line_ResultList[0].a = la;
                        m_Extend_Line_ResultList[0].b = lb;
                        m_Extend_Line_ResultList[0].c = lc;
                        m_Extend_Line_ResultList[0].angle = dNewAngle;
                        m_Extend_Line_ResultList[0].pt1 = ptA;
                        m_Extend_Line_ResultList[0].pt2 = ptB;
                        m_Extend_Line_ResultList[0].ptCen = new Pt2d((ptA.X + ptB.X) / 2, (ptA.Y + ptB.Y) / 2);
                        m_Extend_Line_ResultList[0].LinePoint = new QIL_POINTF[2];
                        m_Extend_Line_ResultList[0].LinePoint[0].x = ptA.X;
                        m_Extend_Line_ResultList[0].LinePoint[0].y = ptA.Y;
                        m_Extend_Line_ResultList[0].LinePoint[1].x = ptB.X;
                        m_Extend_Line_ResultList[0].LinePoint[1].y = ptB.Y;

                        if (ShowResult)
                        {
                            m_qilDisplay.StaticGraphicsClear();
                            m_qilDisplay.StaticGraphicsAddRect(r1, Color.Red);

                            WDisplay.ShowLineAndCurveOnDisplay(m_qilDisplay, m_Extend_Line_ResultList[0].LinePoint, null);
                        }
                    }
                    else
                    {
                        m_Extend_Line_ResultList = null;
                        m_nSearchResultCount = 0;
                        m_SearchResultList = null;

                        if (ShowResult)
                        {
                            m_qilDisplay.StaticGraphicsClear();
                            m_qilDisplay.StaticGraphicsAddRect(r1, Color.Red);
                        }

                    }
       
                    tWline.Dispose();
                    bOk = true;
                }
                catch (Exception exception)
                {
                    if (tWline != null)
                    {
                        tWline.Dispose();
                    }
                    m_strExtend_Line_Err = m_strExtend_Line_Err + "FindLine->Fail,EX->" + exception.ToString();
                    bOk = false;
                }
            }
            else if (FindLineMode && (ModelIsExtend == true))//找线定位系统OK
            {
                // Locating mode splits the training rectangle into a central check strip and two
                // base strips at its ends, and finds one line in each. It then measures the check
                // line's center against the base line drawn through the two base centers.
                WLineTool tWline = new WLineTool();
                try
                {
                    QIL_ID procImage = 0;
                    QIL_GetImageCopy(GetInputImage(), ref procImage);

                    int nH = QIL_GetImageHeight(procImage);
                    int nW = QIL_GetImageWidth(procImage);
                    QIL_RECTF r1 = GetTrainRect();
                    QIL_RECTF r2 = GetSearchRect();

                    tWline.ParamSmooth = (int)dParam1; //平滑值越大 越平滑
                    tWline.ParamGapDist = (int)dParam2; //边缘差距 基于阈值，小的值要更复制，大的 结果更少
                    tWline.ParamContinuty = (int)dParam3; //连续性 平滑 大，平滑值越大
                    tWline.ParamModeData = (int)dParam4;
                    // As in single-line mode, the tool's current ParamOrderDirectX picks the
                    // direction in which the rectangle is split.
                    bool bDirectX = tWline.ParamOrderDirectX;
                    tWline.ParamMinAngle = MinSearchAngle;
                    tWline.ParamMaxAngle = MaxSearchAngle;
                    tWline.ParamMaxScale = MaxSearchScale;
                    tWline.ParamMinScale = MinSearchScale;
                    tWline.MinScore = MinSearchScore;

                    QIL_RECTF RA = GetTrainRect();
                    QIL_RECTF RB = GetTrainRect();
                    QIL_RECTF RC = GetTrainRect();

                    // In X order RA is a centered strip CutCheckLinePartScale of the width, RB is
                    // the left end and RC the right end, each CutCheckBasePartScale wide;
                    // otherwise the same split runs along the height. For w 200 at x 100 with a
                    // line scale of 0.5, RA is 100 wide and starts at x 150.
                    if (bDirectX)
                    {
                        RA.h = r1.h;
                        RA.w = r1.w * CutCheckLinePartScale;
                        RA.x = r1.x + r1.w * (1 - CutCheckLinePartScale) / 2;
                        RA.y = r1.y;

                        RC.h = r1.h;
                        RC.w = r1.w * CutCheckBasePartScale;
                        RC.x = r1.x + r1.w * (1 - CutCheckBasePartScale);
                        RC.y = r1.y;

                        RB.h = r1.h;
                        RB.w = r1.w * CutCheckBasePartScale;
                        RB.x = r1.x;
                        RB.y = r1.y;
                    }
                    else
                    {
                        RA.h = r1.h * CutCheckLinePartScale;
                        RA.w = r1.w;
                        RA.x = r1.x;
                        RA.y = r1.y + r1.h * (1 - CutCheckLinePartScale) / 2;

                        RB.h = r1.h * CutCheckBasePartScale;
                        RB.w = r1.w;
                        RB.x = r1.x;
                        RB.y = r1.y;

                        RC.h = r1.h * CutCheckBasePartScale;
                        RC.w = r1.w;
                        RC.x = r1.x;
                        RC.y = r1.y + r1.h * (1 - CutCheckBasePartScale);

                    }

                    QIL_ID GrayLine = 0; QIL_ID GrayLineA = 0; QIL_ID GrayLineB = 0;
                    QIL_GetSubImage(ref GrayLine, procImage, RA);
                    QIL_GetSubImage(ref GrayLineA, procImage, RB);
                    QIL_GetSubImage(ref GrayLineB, procImage, RC);

                    // Every run writes the three strip images to fixed file paths on drive D.
                    QIL_SaveImageToBmpFile(GrayLine, @"D:\Line.bmp");
                    QIL_SaveImageToBmpFile(GrayLineA, @"D:\LineA.bmp");
                    QIL_SaveImageToBmpFile(GrayLineB, @"D:\LineB.bmp");

                    QIL_FreeImage(procImage);
                        
                    WLineResult tLiner = new WLineResult();
                    WLineResult tLinerA = new WLineResult();
                    WLineResult tLinerB = new WLineResult();
                    bool bSetValue = false;
                    bool bSetValueA = false;
                    bool bSetValueB = false;

                    tWline.SetInputImage(GrayLine, false);
                    tWline.ParamOrderDirectX = bDirectX;
                    tWline.Run();
                    // Each strip must give at least MaxSearchCount lines; the line at index
                    // MaxSearchCount - 1 is kept and the strip's flag is set.
                    int nFindLineCount=tWline.GetResultCount();
                    if (nFindLineCount >= MaxSearchCount)
                    {
                        tLiner = tWline.GetLineResult(MaxSearchCount - 1);
                        bSetValue = true;
                    }
                    QIL_FreeImage(GrayLine);

                    tWline.SetInputImage(GrayLineA, false);
                    tWline.ParamOrderDirectX = bDirectX;
                    tWline.Run();
                    QIL_FreeImage(GrayLineA);
                    int nFindLineACount = tWline.GetResultCount();
                    if (nFindLineACount >= MaxSearchCount)
                    {
                        tLinerA = tWline.GetLineResult(MaxSearchCount - 1);
                        bSetValueA = true;
                    }

                    tWline.SetInputImage(GrayLineB, false);
                    tWline.ParamOrderDirectX = bDirectX;
                    tWline.Run();
                    QIL_FreeImage(GrayLineB);
                    int nFindLineBCount = tWline.GetResultCount();
                    if (nFindLineBCount >= MaxSearchCount)
                    {
                        tLinerB = tWline.GetLineResult(MaxSearchCount - 1);
                        bSetValueB = true;
                    }


                    // A result is built only when all three strips produced a line; otherwise
                    // lines and results are cleared.
                    if (bSetValueA && bSetValueB&& bSetValue)
                    {
                        // Stored in the order check, first base, second base.
                        // GetResultFindCurveInBaseImage reads entries 1 and 2 as the base lines,
                        // so this order must not change.
                        m_Extend_Line_ResultList = new WLineResult[] { tLiner, tLinerA, tLinerB };

                        Pt2d PCenter = new Pt2d(RA.w / 2d, RA.h / 2d);//检查线图像中心
                        Pt2d pBase = new Pt2d(RA.x + RA.w / 2, RA.y + RA.h / 2); //检查线图像中心绝对位置

                        //计算第2条线
                        Pt2d PCenterA = new Pt2d(RB.w / 2d, RB.h / 2d);//基础检查图像中心
                        // The two base centers, shifted into full-image coordinates, define the
                        // base line, and the check center ptT is then projected onto that line.
                        Pt2d pBaseA = new Pt2d(RB.x + RB.w / 2, RB.y + RB.h / 2); //基础检查图像中心绝对位置

                        Pt2d PCenterB = new Pt2d(RC.w / 2d, RC.h / 2d);//基础检查图像中心
                        Pt2d pBaseB = new Pt2d(RC.x + RC.w / 2, RC.y + RC.h / 2); //基础检查图像中心绝对位置

                        Pt2d ptNewA = GeometryComputer.GetPtNewCoordinate(tLinerA.ptCen, pBaseA, PCenterA, 0);
                        Pt2d ptNewB = GeometryComputer.GetPtNewCoordinate(tLinerB.ptCen, pBaseB, PCenterB, 0);

                        //第1条线就是
                        Pt2d ptT = GeometryComputer.GetPtNewCoordinate(tLiner.ptCen, pBase, PCenter, 0);

                        double la = 0;
                        double lb = 0;
                        double lc = 0;
                        GeometryComputer.GetLineParambyTwoPt(ptNewA, ptNewB, ref la, ref lb, ref lc);
                        Pt2d PointResult = default(Pt2d);
                        GeometryComputer.GetPedalPointToLine(ptT, la, lb, lc, ref PointResult);//垂直投影点
                        double dist = ptT.GetDist2ToLine(ptNewA, ptNewB);//点到直线的距离

                        // fScale and fScore carry the foot of the perpendicular here, with X in
                        // fScale and Y in fScore, not a scale or a score;
                        // GetResultFindCurveInBaseImage reads them back in that form. A check
                        // center at (200, 90) over a horizontal base line at y 50 gives a foot of
                        // (200, 50).
                        m_nSearchResultCount = 1;
                        m_SearchResultList = new CQilSearchResult[1];
                        m_SearchResultList[0] = new CQilSearchResult();
                        m_SearchResultList[0].fOriginX = ptT.X;
                        m_SearchResultList[0].fOriginY = ptT.Y;
                        m_SearchResultList[0].fAngle = tLiner.angle;
                        m_SearchResultList[0].fScale = PointResult.X;
                        m_SearchResultList[0].fScore = PointResult.Y;

                        if (ShowResult)
                        {
                            m_qilDisplay.StaticGraphicsClear();
                            QIL_POINTF[] tLine = new QIL_POINTF[2];
                            QIL_POINTF[] tRealLinePiont = new QIL_POINTF[tLiner.LinePoint.Length];

                            for (int ij = 0; ij < tRealLinePiont.Length; ij++)
                            {
                                tRealLinePiont[ij] = GeometryComputer.GetPtNewCoordinate(tLiner.LinePoint[ij], pBase, PCenter, 0);

                            }

                            QIL_POINTF tA = new QIL_POINTF();
                            tA.x = tLiner.pt1.X;
                            tA.y = tLiner.pt1.Y;
                            QIL_POINTF tA1 = new QIL_POINTF();
                            tA1.x = tLiner.pt2.X;
                            tA1.y = tLiner.pt2.Y;
                            tLine[0] = GeometryComputer.GetPtNewCoordinate(tA, pBase, PCenter, 0);
                            tLine[1] = GeometryComputer.GetPtNewCoordinate(tA1, pBase, PCenter, 0);
                            m_qilDisplay.StaticGraphicsAddRect(r1, Color.Red);
                            
                            WDisplay.ShowLineAndCurveOnDisplay(m_qilDisplay, tLine, tRealLinePiont);

                            // The base line is extended to where it meets the training rectangle's
                            // box, taking the first two returned points as its ends. The segment
                            // from the check center to its foot is drawn along with it.
                            Box2d boxC = new Box2d(r1.x, r1.y, r1.x + r1.w, r1.y + r1.h);
                            Pt2d[] ptBoundPointC = new Pt2d[0];
                            string strErr = "";
                            GeometryComputer.ComputerLineAndBoxPoint(ptNewA, ptNewB, boxC, ref  ptBoundPointC, ref strErr);

                            QIL_POINTF[] curvB = new QIL_POINTF[2];//覆盖线

                            curvB[0].x = ptBoundPointC[0].X;
                            curvB[0].y = ptBoundPointC[0].Y;
                            curvB[1].x = ptBoundPointC[1].X;
                            curvB[1].y = ptBoundPointC[1].Y;

                            QIL_POINTF[] curvC = new QIL_POINTF[2];
                            QIL_POINTF tC = new QIL_POINTF();
                            tC.x = ptT.X;
                            tC.y = ptT.Y;
                            QIL_POINTF tD = new QIL_POINTF();
                            tD.x = PointResult.X;
                            tD.y = PointResult.Y;
                            curvC[0] = tC;
                            curvC[1] = tD;

                            WDisplay.ShowLineAndCurveOnDisplay(m_qilDisplay, curvB, curvC);
                        }


                    }
                    else
                    {
                        m_Extend_Line_ResultList = null;
                        m_nSearchResultCount = 0;
                        m_SearchResultList = null;
                    }
                   
                    tWline.Dispose();
                    bOk = true;
                }
                catch (Exception exception)
                {
                    if (tWline != null)
                    {
                        tWline.Dispose();
                    }
                    m_strExtend_Line_Err = m_strExtend_Line_Err + "FindLine->Fail,EX->" + exception.ToString();
                    bOk = false;
                }
            }
            else//例行圆检查(CALIBRATE AND DLL OPEN)RECT CROSS
            {
                // Default branch: runs the plain pattern match on the chosen library, then copies
                // the results, with optional grey statistics for each match and the OnlyOneMode
                // rule.
                if (m_nImageLibraryType == 0)
                {
                    base.Run();
                }
                else if (m_nImageLibraryType == 1)
                {

                    _FastPatten.SetMatchParam();
                    String Hik_Error = "";
                    // The value from MattchRun is stored in bOk, but this branch ends by setting
                    // bOk to true regardless.
                    bOk = _FastPatten.MattchRun(ref Hik_Error);
                }

                if (ShowResult == true)
                {
                    m_qilDisplay.StaticGraphicsClear();
                }
                int nCount = 0;
                if (m_nImageLibraryType == 0)
                {
                    nCount = GetResultsCount();
                    if (nCount > 0)
                    {
                        QIL_POINTF tPoint = new QIL_POINTF();
                        double xScale = 0; double yScale = 0; double angle = 0;
                        // The training origin's angle is added to each result's angle, so reported
                        // angles include the trained rotation: a match at 3 with a trained angle
                        // of 10 reports 13.
                        GetTrainOrigin(ref tPoint, ref xScale, ref yScale, ref angle);
                        m_nSearchResultCount = nCount;
                        m_SearchResultList = new CQilSearchResult[m_nSearchResultCount];
                        for (int i = 0; i < nCount; i++)
                        {
                            m_SearchResultList[i] = GetResult(i);
                            m_SearchResultList[i].fAngle = m_SearchResultList[i].fAngle + angle;
                            // With FindBlobMode on, the training rectangle is mapped onto the
                            // match and that rotated area is cut from the display's image. A clone
                            // of its pixel array is then passed to Special.GetImageGrayRadio with
                            // the pixel statistics bounds.
                            if (FindBlobMode)
                            {
                                QIL_RECTF tMapRect = GetTrainRect();
                                QIL_RECTF RotateRect;
                                double angleR = 0;
                                RotateRect = GetResultMapRect(i, tMapRect, ref angleR);
                                QIL_ID RotateImage = 0;
                                QIL_GetAffineRectImage(ref RotateImage, m_qilDisplay.Image, RotateRect, angleR);

                                QImage image = new QImage(RotateImage);
                                byte[,] ByteImageData = (byte[,])image.ArrayBits.Clone();
                                int nRect1Number = Special.GetImageGrayRadio(ByteImageData, m_nPixelStatisticsMin, m_nPixelStatisticsMax);//计算最小数                                
                            }
                        }

                        // OnlyOneMode treats several matches as no result by setting the count to
                        // 0. The filled array is kept, and match 0 is still drawn when ShowResult
                        // is set.
                        if (OnlyOneMode)
                        {
                            if (nCount > 1)
                            {
                                m_nSearchResultCount = 0;
                            }
                            if (ShowResult == true)
                            {
                                ShowResultInDisplay(m_qilDisplay, 0);
                            }
                        }
                        else
                        {
                            if (ShowResult == true)
                            {
                                for (int i = 0; i < nCount; i++)
                                {
                                    ShowResultInDisplay(m_qilDisplay, i);
                                }
                            }
                        }
                    }
                    else
                    {
                        m_SearchResultList = null;
                        m_nSearchResultCount = 0;
                    }
                }
                else if (m_nImageLibraryType == 1)
                {
                    // Library type 1: matcher results are copied field by field, and unlike
                    // library type 0 no training angle is added.
                    nCount = _FastPatten.GetResultsCount();
                    QIL_RECT tRect = new QIL_RECT();
                    QIL_POINTF tPoint = new QIL_POINTF();
                    tPoint.x = 10;
                    tPoint.y = 10;
                    if (nCount > 0)
                    {
                        m_nSearchResultCount = nCount;
                        m_SearchResultList = new CQilSearchResult[m_nSearchResultCount];
                        for (int i = 0; i < nCount; i++)
                        {
                            m_SearchResultList[i].fAngle = _FastPatten.m_SearchResult[i].dAngle;
                            m_SearchResultList[i].fOriginX = _FastPatten.m_SearchResult[i].dOriginX;
                            m_SearchResultList[i].fOriginY = _FastPatten.m_SearchResult[i].dOriginY;
                            m_SearchResultList[i].fScale = _FastPatten.m_SearchResult[i].dScale;
                            m_SearchResultList[i].fScore = _FastPatten.m_SearchResult[i].dScore;
                            if (FindBlobMode)
                            {
                                QIL_RECTF tMapRect = GetHikResultMatchBox(i);
                                QIL_ID RotateImage = 0;
                                // The match box is cut at the negated matcher angle, the same sign
                                // used for drawing below.
                                QIL_GetAffineRectImage(ref RotateImage, m_qilDisplay.Image, tMapRect, -1 * _FastPatten.m_SearchResult[i].dAngle);

                                QImage image = new QImage(RotateImage);
                                byte[,] ByteImageData = (byte[,])image.ArrayBits.Clone();
                                int nRect1Number = Special.GetImageGrayRadio(ByteImageData, m_nPixelStatisticsMin, m_nPixelStatisticsMax);//计算最小数                                
                            }

                            if (ShowResult == true)
                            {

                                tPoint.x = _FastPatten.m_SearchResult[i].dOriginX;
                                tPoint.y = _FastPatten.m_SearchResult[i].dOriginY;
                                // Each match is drawn as axes of length 50 at its origin together
                                // with the pattern-size box from GetHikResultMatchBox, both turned
                                // by the negated angle.
                                m_qilDisplay.StaticGraphicsAddAxisXY(tPoint, 50, 50, -1 * _FastPatten.m_SearchResult[i].dAngle, Color.Blue);
                                QIL_RECTF TR1 = GetHikResultMatchBox(i);
                                m_qilDisplay.StaticGraphicsAddRectAffine(TR1, -1 * _FastPatten.m_SearchResult[i].dAngle, Color.Blue);

                            }

                        }

                    }
                    else
                    {
                        m_SearchResultList = null;
                        m_nSearchResultCount = 0;
                    }
                }
                bOk = true;
            }

            return bOk;
        }

        /// <summary>
        /// Builds an axis-aligned box the size of the trained pattern ROI, using entries 2 and 3 as
        /// width and height, centered on a matcher result. ROI 120 by 80 at origin (400, 300) gives
        /// x 340 and y 260. It reads _FastPatten directly, so it needs library type 1 and an
        /// nResultIndex within the matcher's results.
        /// </summary>
        public QIL_RECTF GetHikResultMatchBox(int nResultIndex)
        {
            QIL_RECTF tR = new QIL_RECTF();
            double dROIW = _FastPatten.PattenROI[2];
            double dROIH = _FastPatten.PattenROI[3];


            tR.x = _FastPatten.m_SearchResult[nResultIndex].dOriginX - dROIW / 2;
            tR.y = _FastPatten.m_SearchResult[nResultIndex].dOriginY - dROIH / 2;
            tR.w = dROIW;
            tR.h = dROIH;
            return tR;
        }
        /// <summary>
        /// Returns one five-value array per matcher result: box x, y, width, height and angle, laid
        /// out as in GetHikResultMatchBox. For any library type other than 1 the list is empty.
        /// </summary>
        public List<double[]> GetHikExtendResult()
        {
            List<double[]> OneRes = new List<double[]>();
            if (m_nImageLibraryType == 1)
            {

                int nCount = _FastPatten.GetResultsCount();
                for (int i = 0; i < nCount; i++)
                {
                    double dROIW = _FastPatten.PattenROI[2];
                    double dROIH = _FastPatten.PattenROI[3];
                    double[] pRes = new double[5];
                    pRes[2] = dROIW;
                    pRes[3] = dROIH;
                    pRes[0] = _FastPatten.m_SearchResult[i].dOriginX - dROIW / 2;
                    pRes[1] = _FastPatten.m_SearchResult[i].dOriginY - dROIH / 2;
                    pRes[4] = _FastPatten.m_SearchResult[i].dAngle;
                    OneRes.Add(pRes);
                }

            }
            return OneRes;
        }

        /// <summary>
        /// Builds drawing polylines in full-image coordinates for one result, chosen by pattern
        /// type and find-line mode. It reads fields left by GetPatternParam_Extend and Run_Extend,
        /// so call it only after a run that produced results. It returns false with a message, and
        /// a null OneResultCurveList, when ResultIndex is not below SearchResultCount or when an
        /// exception is caught.
        /// </summary>
        public bool GetResultFindCurveInBaseImage(int ResultIndex, ref PointF[][] OneResultCurveList, ref string strErr)
        {
            strErr = "";
            bool bOk = false;
            OneResultCurveList = null;
            try
            {
                if (ResultIndex < m_nSearchResultCount)
                {
                    if (m_CurPatternType == QilPatternType.Circle)
                    {
                        // The 101 points run from angle 0 to 6.28 radians in 100 steps, so the
                        // last point lands almost on the first and closes the circle. The radius
                        // is dParam1 times the result's scale: 40 at scale 1.2 gives 48.
                        QIL_POINTF[] tRealCirclePoint = new QIL_POINTF[101];
                        double dcR = dParam1 * m_SearchResultList[ResultIndex].fScale;
                        for (int j = 0; j < 101; j++)
                        {
                            tRealCirclePoint[j].x = m_SearchResultList[ResultIndex].fOriginX + dcR * (float)Math.Cos(j * 6.28f / 100f);
                            tRealCirclePoint[j].y = m_SearchResultList[ResultIndex].fOriginY + dcR * (float)Math.Sin(j * 6.28f / 100f);
                        }

                        QIL_POINTF tCenter = new QIL_POINTF();
                        tCenter.x = m_SearchResultList[ResultIndex].fOriginX;
                        tCenter.y = m_SearchResultList[ResultIndex].fOriginY;

                        // Two segments, each 10 long, form a small cross at the center; the three
                        // arrays become the circle, the horizontal line and the vertical line.
                        QIL_POINTF[] tLiner1 = new QIL_POINTF[2];
                        tLiner1[0].x = tCenter.x - 5;
                        tLiner1[0].y = tCenter.y;
                        tLiner1[1].x = tCenter.x + 5;
                        tLiner1[1].y = tCenter.y;

                        QIL_POINTF[] tLiner2 = new QIL_POINTF[2];
                        tLiner2[0].x = tCenter.x;
                        tLiner2[0].y = tCenter.y - 5;
                        tLiner2[1].x = tCenter.x;
                        tLiner2[1].y = tCenter.y + 5;

                        OneResultCurveList = new PointF[3][];
                        OneResultCurveList[0] = new PointF[tRealCirclePoint.Length];
                        for (int i = 0; i < tRealCirclePoint.Length; i++)
                        {
                            OneResultCurveList[0][i] = new PointF((float)tRealCirclePoint[i].x, (float)tRealCirclePoint[i].y);
                        }
                        OneResultCurveList[1] = new PointF[tLiner1.Length];
                        for (int i = 0; i < tLiner1.Length; i++)
                        {
                            OneResultCurveList[1][i] = new PointF((float)tLiner1[i].x, (float)tLiner1[i].y);
                        }
                        OneResultCurveList[2] = new PointF[tLiner2.Length];
                        for (int i = 0; i < tLiner2.Length; i++)
                        {
                            OneResultCurveList[2][i] = new PointF((float)tLiner2[i].x, (float)tLiner2[i].y);
                        }
                    }
                    else if (m_CurPatternType == QilPatternType.Cross)
                    {
                        // The cross outline is a plus shape. dParam1 and dParam2 are the overall
                        // horizontal and vertical arm lengths, and dParam3 and dParam4 are the
                        // widths of the vertical and horizontal bars. Point 12 repeats point 0 to
                        // close the outline; dW 100 and dYS 10 put point 0 at 50 left of and 5
                        // above the center.
                        QIL_POINTF tCorss = new QIL_POINTF();
                        tCorss.x = m_SearchResultList[ResultIndex].fOriginX;
                        tCorss.y = m_SearchResultList[ResultIndex].fOriginY;
                        double dAngle = m_SearchResultList[ResultIndex].fAngle;
                        double dW = dParam1;
                        double dH = dParam2;
                        double dXS = dParam3;
                        double dYS = dParam4;

                        QIL_POINTF[] tCorssLine = new QIL_POINTF[13];
                        tCorssLine[0].x = tCorss.x - dW / 2;
                        tCorssLine[0].y = tCorss.y - dYS / 2;
                        tCorssLine[1].x = tCorss.x - dXS / 2;
                        tCorssLine[1].y = tCorssLine[0].y;
                        tCorssLine[2].x = tCorssLine[1].x;
                        tCorssLine[2].y = tCorss.y - dH / 2;
                        tCorssLine[3].x = tCorss.x + dXS / 2;
                        tCorssLine[3].y = tCorssLine[2].y;
                        tCorssLine[4].x = tCorssLine[3].x;
                        tCorssLine[4].y = tCorssLine[1].y;
                        tCorssLine[5].x = tCorss.x + dW / 2;
                        tCorssLine[5].y = tCorssLine[4].y;
                        tCorssLine[6].x = tCorssLine[5].x;
                        tCorssLine[6].y = tCorss.y + dYS / 2;
                        tCorssLine[7].x = tCorssLine[4].x;
                        tCorssLine[7].y = tCorssLine[6].y;
                        tCorssLine[8].x = tCorssLine[7].x;
                        tCorssLine[8].y = tCorss.y + dH / 2;
                        tCorssLine[9].x = tCorssLine[1].x;
                        tCorssLine[9].y = tCorssLine[8].y;
                        tCorssLine[10].x = tCorssLine[9].x;
                        tCorssLine[10].y = tCorssLine[7].y;
                        tCorssLine[11].x = tCorssLine[0].x;
                        tCorssLine[11].y = tCorssLine[10].y;
                        tCorssLine[12] = tCorssLine[0];
                        for (int i = 0; i < tCorssLine.Length; i++)
                        {
                            // Every point is turned about the cross center by the result angle,
                            // converted from degrees with ANG_TO_RAD, so the drawing follows the
                            // match orientation.
                            QIL_VectorRotate(tCorss, ANG_TO_RAD(dAngle), ref tCorssLine[i]);
                        }

                        // The two center lines span only the bar widths dXS and dYS, not the full
                        // arm lengths.
                        QIL_POINTF[] tCorssLine1 = new QIL_POINTF[2];
                        tCorssLine1[0].x = tCorss.x - dXS / 2;
                        tCorssLine1[0].y = tCorss.y;
                        tCorssLine1[1].x = tCorss.x + dXS / 2;
                        tCorssLine1[1].y = tCorss.y;
                        for (int i = 0; i < tCorssLine1.Length; i++)
                        {
                            QIL_VectorRotate(tCorss, ANG_TO_RAD(dAngle), ref tCorssLine1[i]);
                        }

                        QIL_POINTF[] tCorssLine2 = new QIL_POINTF[2];
                        tCorssLine2[0].x = tCorss.x;
                        tCorssLine2[0].y = tCorss.y - dYS / 2;
                        tCorssLine2[1].x = tCorss.x;
                        tCorssLine2[1].y = tCorss.y + dYS / 2;
                        for (int i = 0; i < tCorssLine2.Length; i++)
                        {
                            QIL_VectorRotate(tCorss, ANG_TO_RAD(dAngle), ref tCorssLine2[i]);
                        }

                        OneResultCurveList = new PointF[3][];
                        OneResultCurveList[0] = new PointF[tCorssLine.Length];
                        for (int i = 0; i < tCorssLine.Length; i++)
                        {
                            OneResultCurveList[0][i] = new PointF((float)tCorssLine[i].x, (float)tCorssLine[i].y);
                        }
                        OneResultCurveList[1] = new PointF[tCorssLine1.Length];
                        for (int i = 0; i < tCorssLine1.Length; i++)
                        {
                            OneResultCurveList[1][i] = new PointF((float)tCorssLine1[i].x, (float)tCorssLine1[i].y);
                        }
                        OneResultCurveList[2] = new PointF[tCorssLine2.Length];
                        for (int i = 0; i < tCorssLine2.Length; i++)
                        {
                            OneResultCurveList[2][i] = new PointF((float)tCorssLine2[i].x, (float)tCorssLine2[i].y);
                        }
                    }
                    else if (m_CurPatternType == QilPatternType.Rectangle)
                    {
                        // Rectangle mode: dParam1 and dParam2 serve as the width and height of a
                        // closed five-point outline centered on the result, turned by the result
                        // angle, with the same 10-long center cross.
                        QIL_POINTF tPoint = new QIL_POINTF();
                        tPoint.x = m_SearchResultList[ResultIndex].fOriginX;
                        tPoint.y = m_SearchResultList[ResultIndex].fOriginY;
                        double tAngle = m_SearchResultList[ResultIndex].fAngle;
                        QIL_POINTF[] tRectLine = new QIL_POINTF[5];
                        tRectLine[0].x = tPoint.x - dParam1 / 2;
                        tRectLine[0].y = tPoint.y - dParam2 / 2;
                        tRectLine[1].x = tPoint.x + dParam1 / 2;
                        tRectLine[1].y = tPoint.y - dParam2 / 2;
                        tRectLine[2].x = tPoint.x + dParam1 / 2;
                        tRectLine[2].y = tPoint.y + dParam2 / 2;
                        tRectLine[3].x = tPoint.x - dParam1 / 2;
                        tRectLine[3].y = tPoint.y + dParam2 / 2;
                        tRectLine[4].x = tPoint.x - dParam1 / 2;
                        tRectLine[4].y = tPoint.y - dParam2 / 2;

                        for (int i = 0; i < tRectLine.Length; i++)
                        {
                            QIL_VectorRotate(tPoint, ANG_TO_RAD(tAngle), ref tRectLine[i]);
                        }

                        QIL_POINTF[] tRectLine1 = new QIL_POINTF[2];
                        tRectLine1[0].x = tPoint.x - 5;
                        tRectLine1[0].y = tPoint.y;
                        tRectLine1[1].x = tPoint.x + 5;
                        tRectLine1[1].y = tPoint.y;
                        for (int i = 0; i < tRectLine1.Length; i++)
                        {
                            QIL_VectorRotate(tPoint, ANG_TO_RAD(tAngle), ref tRectLine1[i]);
                        }

                        QIL_POINTF[] tRectLine2 = new QIL_POINTF[2];
                        tRectLine2[0].x = tPoint.x;
                        tRectLine2[0].y = tPoint.y - 5;
                        tRectLine2[1].x = tPoint.x;
                        tRectLine2[1].y = tPoint.y + 5;
                        for (int i = 0; i < tRectLine2.Length; i++)
                        {
                            QIL_VectorRotate(tPoint, ANG_TO_RAD(tAngle), ref tRectLine2[i]);
                        }

                        OneResultCurveList = new PointF[3][];
                        OneResultCurveList[0] = new PointF[tRectLine.Length];
                        for (int i = 0; i < tRectLine.Length; i++)
                        {
                            OneResultCurveList[0][i] = new PointF((float)tRectLine[i].x, (float)tRectLine[i].y);
                        }
                        OneResultCurveList[1] = new PointF[tRectLine1.Length];
                        for (int i = 0; i < tRectLine1.Length; i++)
                        {
                            OneResultCurveList[1][i] = new PointF((float)tRectLine1[i].x, (float)tRectLine1[i].y);
                        }
                        OneResultCurveList[2] = new PointF[tRectLine2.Length];
                        for (int i = 0; i < tRectLine2.Length; i++)
                        {
                            OneResultCurveList[2][i] = new PointF((float)tRectLine2[i].x, (float)tRectLine2[i].y);
                        }
                    }
                    else
                    {
                        if (FindLineMode)//找线定位出来的
                        {
                            if (ModelIsExtend == false)//经典找线卡
                            {
                                // Rebuilds the crop centers that Run_Extend used, so the stored
                                // line can be mapped with the same -angle rotation; the training
                                // rectangle must be unchanged since that run.
                                double angle = 0;
                                QIL_RECTF r1 = GetTrainRectAffine(ref angle);
                                QIL_RECTF r2 = GetSearchRect();
                                Pt2d pca = new Pt2d(r1.w / 2, r1.h / 2);//仿射前计算偏移坐标依据坐标系修改
                                Pt2d pcb = new Pt2d(r1.x + r1.w / 2, r1.y + r1.h / 2);
                                int index = 0;
                                // Multi-line mode reads entry MaxSearchCount - 1, the same line
                                // Run_Extend reported; single-line mode reads its only entry.
                                if (!OnlyOneMode)
                                {
                                    index = MaxSearchCount - 1;
                                }
                                else
                                {//单条线的结果已是图像坐标
                                    angle = 0;
                                    pca = pcb;
                                }
                                WLineResult tLineResult = m_Extend_Line_ResultList[index];
                                double pw = tLineResult.angle + angle;
                                Pt2d pf = GeometryComputer.GetPtNewCoordinate(tLineResult.ptCen, pcb, pca, -1 * angle / 180 * 3.14159265359);//线的中心点
                                // The normal is a 10-long segment through the line center. It is
                                // made by turning a 5-long vector by the line angle (negated and
                                // in radians) plus and minus 90 degrees; at angle 0 it runs
                                // vertically, 5 to each side.
                                Pt2d pf1 = pf + new Pt2d(5, 0).Rotate(-pw / 180 * Math.PI + Math.PI / 2);
                                Pt2d pf2 = pf + new Pt2d(5, 0).Rotate(-pw / 180 * Math.PI - Math.PI / 2);
                                Pt2d pc = GeometryComputer.GetPtNewCoordinate(tLineResult.pt1, pcb, pca, -1 * angle / 180 * 3.14159265359);//线pt1
                                Pt2d pc1 = GeometryComputer.GetPtNewCoordinate(tLineResult.pt2, pcb, pca, -1 * angle / 180 * 3.14159265359);//线pt2

                                PointF[] LineEnds = new PointF[2];
                                LineEnds[0] = new PointF((float)pc.X, (float)pc.Y);
                                LineEnds[1] = new PointF((float)pc1.X, (float)pc1.Y);
                                PointF[] LineNormal = new PointF[2];
                                LineNormal[0] = new PointF((float)pf1.X, (float)pf1.Y);
                                LineNormal[1] = new PointF((float)pf2.X, (float)pf2.Y);
                                int nCount2 = tLineResult.LinePoint.Length;
                                PointF[] LinePoints = new PointF[nCount2];
                                for (int nX = 0; nX < nCount2; nX++)//绘制OK
                                {
                                    Pt2d temp1 = new Pt2d(tLineResult.LinePoint[nX].x, tLineResult.LinePoint[nX].y);
                                    Pt2d OneP = GeometryComputer.GetPtNewCoordinate(temp1, pcb, pca, -1 * angle / 180 * 3.14159265359);
                                    LinePoints[nX] = new PointF((float)OneP.X, (float)OneP.Y);
                                }

                                // The three curves come in this order: the fitted segment ends,
                                // the normal, then the raw edge points.
                                OneResultCurveList = new PointF[3][]
                                {
                                      LineEnds,LineNormal,LinePoints,
                                };
                            }
                            else//定位模式
                            {
                                QIL_RECTF tR1 = GetTrainRect();
                                QIL_RECTF tR2 = GetTrainRect();
                                QIL_RECTF tR3 = GetTrainRect();
                                QIL_RECTF tR4 = GetTrainRect();
                                // Here the strip layout comes from bit 0 of dParam4, while
                                // Run_Extend used the line tool's ParamOrderDirectX. Both must
                                // describe the same direction for the stored lines to land in the
                                // right strips. tR2, tR3 and tR4 match RA, RB and RC in
                                // Run_Extend.
                                int type = (int)dParam4;
                                int model = type & 0x1;
                                if (model > 0)//横线
                                {
                                    tR2.h = tR1.h;
                                    tR2.w = tR1.w * CutCheckLinePartScale;
                                    tR2.x = tR1.x + tR1.w * (1 - CutCheckLinePartScale) / 2;
                                    tR2.y = tR1.y;

                                    tR4.h = tR1.h;
                                    tR4.w = tR1.w * CutCheckBasePartScale;
                                    tR4.x = tR1.x + tR1.w * (1 - CutCheckBasePartScale);
                                    tR4.y = tR1.y;

                                    tR3.h = tR1.h;
                                    tR3.w = tR1.w * CutCheckBasePartScale;
                                    tR3.x = tR1.x;
                                    tR3.y = tR1.y;

                                }
                                else
                                {
                                    tR2.h = tR1.h * CutCheckLinePartScale;
                                    tR2.w = tR1.w;
                                    tR2.x = tR1.x;
                                    tR2.y = tR1.y + tR1.h * (1 - CutCheckLinePartScale) / 2;

                                    tR3.h = tR1.h * CutCheckBasePartScale;
                                    tR3.w = tR1.w;
                                    tR3.x = tR1.x;
                                    tR3.y = tR1.y;

                                    tR4.h = tR1.h * CutCheckBasePartScale;
                                    tR4.w = tR1.w;
                                    tR4.x = tR1.x;
                                    tR4.y = tR1.y + tR1.h * (1 - CutCheckBasePartScale);

                                }

                                Pt2d pca = new Pt2d(tR2.w / 2, tR2.h / 2);//仿射前计算偏移坐标依据坐标系修改
                                Pt2d pcb = new Pt2d(tR2.x + tR2.w / 2, tR2.y + tR2.h / 2);
                                Pt2d pcaS = new Pt2d(tR3.w / 2, tR3.h / 2);//仿射前计算偏移坐标依据坐标系修改
                                Pt2d pcbS = new Pt2d(tR3.x + tR3.w / 2, tR3.y + tR3.h / 2);

                                Pt2d pcaSA = new Pt2d(tR4.w / 2, tR4.h / 2);//仿射前计算偏移坐标依据坐标系修改
                                Pt2d pcbSA = new Pt2d(tR4.x + tR4.w / 2, tR4.y + tR4.h / 2);

                                Pt2d pccA = GeometryComputer.GetPtNewCoordinate(m_Extend_Line_ResultList[1].ptCen, pcbS, pcaS, 0);
                                Pt2d pccB = GeometryComputer.GetPtNewCoordinate(m_Extend_Line_ResultList[2].ptCen, pcbSA, pcaSA, 0);

                                // The foot point that the locating branch of Run_Extend stored in
                                // fScale and fScore is read back here.
                                Pt2d pccZ = new Pt2d(m_SearchResultList[0].fScale, m_SearchResultList[0].fScore);

                                Pt2d pccTemp = GeometryComputer.GetPtNewCoordinate(m_Extend_Line_ResultList[0].ptCen, pcb, pca, 0);
                                PointF[] OneLiner = new PointF[2];
                                Pt2d pc = GeometryComputer.GetPtNewCoordinate(m_Extend_Line_ResultList[0].pt1, pcb, pca, 0);
                                Pt2d pc1 = GeometryComputer.GetPtNewCoordinate(m_Extend_Line_ResultList[0].pt2, pcb, pca, 0);
                                OneLiner[0].X = (float)pc.X;
                                OneLiner[0].Y = (float)pc.Y;
                                OneLiner[1].X = (float)pc1.X;
                                OneLiner[1].Y = (float)pc1.Y;

                                PointF[] OneLiner1 = new PointF[2];

                                Box2d tBoxNew = new Box2d(tR1.x, tR1.y, tR1.x + tR1.w, tR1.y + tR1.h);
                                Pt2d[] ptBoundPointNew = new Pt2d[0];
                                strErr = "";
                                // The base line through the two base centers is clipped to the
                                // training box, and the first two returned points become its ends.
                                GeometryComputer.ComputerLineAndBoxPoint(pccA, pccB, tBoxNew, ref ptBoundPointNew, ref strErr);
                                OneLiner1[0].X = (float)ptBoundPointNew[0].X;
                                OneLiner1[0].Y = (float)ptBoundPointNew[0].Y;
                                OneLiner1[1].X = (float)ptBoundPointNew[1].X;
                                OneLiner1[1].Y = (float)ptBoundPointNew[1].Y;

                                PointF[] OneLiner2 = new PointF[2];
                                OneLiner2[0].X = (float)pccTemp.X;
                                OneLiner2[0].Y = (float)pccTemp.Y;
                                OneLiner2[1].X = (float)pccZ.X;
                                OneLiner2[1].Y = (float)pccZ.Y;

                                // The curves are the clipped base line, the check line segment,
                                // and the segment from the check center to its foot.
                                OneResultCurveList = new PointF[3][]
                                {
                                   OneLiner1,OneLiner,OneLiner2
                                };
                            }

                        }
                        else//多边形模式
                        {
                            // Polygon mode redraws the training edge contour at the match. Each
                            // contour curve is read point by point and then moved by a matrix
                            // built from the training origin and the result's scale, angle and
                            // origin.
                            List<QIL_POINTF[]> OneResultList = new List<QIL_POINTF[]>();
                            List<QIL_POINTF[]> OneResultRotateList = new List<QIL_POINTF[]>();

                            QIL_POINTF tPoint = new QIL_POINTF();
                            double dScaleX = 0;
                            double dScaleY = 0;
                            double dRotat = 0;

                            GetTrainOrigin(ref tPoint, ref dScaleX, ref dScaleY, ref dRotat);
                            QIL_POINTF tPointRot = new QIL_POINTF();
                            QIL_RECTF r1 = GetTrainRect();
                            QIL_RECTF r2 = GetSearchRect();
                            // tPointRot is the training origin relative to the training rectangle,
                            // and the scaling and rotation below are done about that point.
                            tPointRot.x = tPoint.x - r1.x;
                            tPointRot.y = tPoint.y - r1.y;

                            //由圆提取上述信息
                            QIL_ID trainContour = GetTrainEdgeContour();
                            int nCurveCount = 0;
                            // Curve and point counts come from the contour handle; a contour with
                            // no curves gives an empty curve array and still returns true.
                            QIL_ContourGetCurveCount(trainContour, ref nCurveCount);
                            if (nCurveCount > 0)
                            {
                                for (int i = 0; i < nCurveCount; i++)
                                {
                                    int nCount = 0;
                                    QIL_ContourGetCurvePtNum(trainContour, i, ref nCount);
                                    QIL_POINTF[] tResultTempA = new QIL_POINTF[nCount];

                                    double[,] TempBuf = new double[nCount, 2];
                                    // Points come back in an nCount by 2 buffer, with x in column
                                    // 0 and y in column 1.
                                    QIL_ContourGetCurvePtBuf(trainContour, i, TempBuf, nCount);

                                    QIL_POINTF tT;
                                    for (int j = 0; j < nCount; j++)
                                    {
                                        tT.x = TempBuf[j, 0];
                                        tT.y = TempBuf[j, 1];
                                        tResultTempA[j] = tT;
                                    }
                                    OneResultList.Add(tResultTempA);
                                }
                            }


                            Matrix2d m = Matrix2d.Identity();
                            CQilSearchResult f = m_SearchResultList[ResultIndex];


                            //定位出来的图像
                            m *= Matrix2d.Scale(tPointRot.x, tPointRot.y, f.fScale, f.fScale);
                            // The rotation is the result angle minus the trained angle, negated
                            // and turned into radians: a result at 25 with a trained angle of 10
                            // turns by -15 degrees. The move then places the origin at the result
                            // position offset by the search rectangle's corner.
                            m *= Matrix2d.Rotate(tPointRot.x, tPointRot.y, -1 * (f.fAngle - dRotat) / 180 * Math.PI);
                            m *= Matrix2d.Move(f.fOriginX + r2.x - tPointRot.x, f.fOriginY + r2.y - tPointRot.y);


                            for (int i = 0; i < OneResultList.Count; i++)
                            {
                                QIL_POINTF[] temp1 = new QIL_POINTF[OneResultList[i].Length];
                                for (int j = 0; j < OneResultList[i].Length; j++)
                                {
                                    Pt2d t = new Pt2d(OneResultList[i][j].x, OneResultList[i][j].y);
                                    t = t * m;
                                    temp1[j] = new QIL_POINTF();
                                    temp1[j].x = t.X;
                                    temp1[j].y = t.Y;
                                }
                                OneResultRotateList.Add(temp1);
                            }
                            OneResultCurveList = new PointF[OneResultRotateList.Count][];
                            for (int i = 0; i < OneResultRotateList.Count; i++)
                            {
                                OneResultCurveList[i] = new PointF[OneResultRotateList[i].Length];
                                for (int j = 0; j < OneResultCurveList[i].Length; j++)
                                {
                                    OneResultCurveList[i][j] = new PointF((float)OneResultRotateList[i][j].x, (float)OneResultRotateList[i][j].y);
                                }
                            }
                        }
                    }
                    return true;
                }
                else
                {
                    OneResultCurveList = null;
                    strErr = "GetResultFindCurveInBaseImage->Fail,No OK Result";
                    return false;
                }
            }
            catch (Exception exception)
            {
                OneResultCurveList = null;
                strErr = "GetResultFindCurveInBaseImage->Fail,EX," + exception.ToString();
                return false;
            }
        }

        /// <summary>
        /// Returns the same curves as the PointF overload, converted to QIL_POINTF; on failure the
        /// output is null and the error text is passed through.
        /// </summary>
        public bool GetResultFindCurveInBaseImage(int ResultIndex, ref QIL_POINTF[][] OneResultCurveList, ref string strErr)
        {
            PointF[][] tC = null;
            bool bOk = GetResultFindCurveInBaseImage(ResultIndex, ref tC, ref strErr);

            if (bOk)
            {
                int n = tC.GetLength(0);
                OneResultCurveList = new QIL_POINTF[tC.GetLength(0)][];
                for (int i = 0; i < n; i++)
                {
                    int n2 = tC[i].GetLength(0);
                    OneResultCurveList[i] = new QIL_POINTF[n2];
                    for (int j = 0; j < n2; j++)
                    {
                        OneResultCurveList[i][j] = new QIL_POINTF();
                        OneResultCurveList[i][j].x = tC[i][j].X;
                        OneResultCurveList[i][j].y = tC[i][j].Y;
                    }
                }
            }
            else
            {
                OneResultCurveList = null;
            }
            return bOk;
        }

        #endregion
        #region 变量列表
        /// <summary>
        /// Pattern type and the four raw parameters from GetPatternParam; their meaning depends on
        /// the type. dParam1 is the circle radius in curves, the outline sizes for crosses and
        /// rectangles, and the line tool settings in find-line mode.
        /// </summary>
        private QilSearchPatternTool.QilPatternType m_CurPatternType;
        private QIL_POINTF ptBase;
        private double dParam1;
        private double dParam2;
        private double dParam3;
        private double dParam4;

        /// <summary>
        /// State of the extended circle search: the score and diameter are derived in
        /// GetPatternParam_Extend, and the error text and count are set by Run_Extend.
        /// </summary>
        private bool m_bExtend_Circle_AimIsWhite;
        private double m_dExtend_Circle_AimScore;
        private double m_dExtend_Circle_AimD;
        private string m_strExtend_Circle_Err;
        private int m_nExtend_Circle_ResultCount;
        /// <summary>
        /// Index of the reported line in multi-line mode: MaxSearchCount - 1 after such a run and
        /// -1 before one.
        /// </summary>
        private int m_nExtend_Line_ResultIndex;
        private string m_strExtend_Line_Err;
        private double m_dExtend_CutLineCheck_Distance = 0;
        private double m_dExtend_CutLineCheck_Angle = 0;
        /// <summary>
        /// Callers should trust this count over the array's length, because some branches leave a
        /// longer or older array in place.
        /// </summary>
        private int m_nSearchResultCount;

        /// <summary>
        /// Result arrays shared between Run_Extend and GetResultFindCurveInBaseImage; each run
        /// assigns a new array or null.
        /// </summary>
        private WLineResult[] m_Extend_Line_ResultList;
        private CQilSearchResult[] m_SearchResultList;
        private CQilSearchResult m_Extend_Circle_Result;


        #endregion
        /// <summary>
        /// Sets the defaults, then takes the image library type from InitFlag. For type 1 it
        /// creates and initializes _FastPatten; if that fails, the error is shown in a message box
        /// and construction still finishes.
        /// </summary>
        public WQilSearchPatternTool()
        {
            m_CurPatternType = QilPatternType.Edge;
            ptBase = new QIL_POINTF();
            dParam1 = 0;
            dParam2 = 0;
            dParam3 = 0;
            dParam4 = 0;

            m_bExtend_Circle_AimIsWhite = false;
            m_dExtend_Circle_AimScore = 100;
            // The aim diameter and the line result index both start at -1 until
            // GetPatternParam_Extend or a multi-line run fills them.
            m_dExtend_Circle_AimD = -1;
            m_strExtend_Circle_Err = "";
            m_nExtend_Circle_ResultCount = 0;
            m_nExtend_Line_ResultIndex = -1;
            m_strExtend_Line_Err = "";
            m_dExtend_CutLineCheck_Distance = 0;
            m_dExtend_CutLineCheck_Angle = 0;
            m_nSearchResultCount = 0;
            // Every later branch that checks m_nImageLibraryType depends on this value;
            // _FastPatten is created only when it is 1.
            m_nImageLibraryType = InitFlag;
            if (InitFlag == 1)
            {
                _FastPatten = new FastPatten();
                String Hik_Error = "";
                bool bInit = _FastPatten.Initial(ref Hik_Error);
                if (!bInit)
                {
                    MessageBox.Show(Hik_Error, "图像库错误信息", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                }
            }

        }
    }

  
}
