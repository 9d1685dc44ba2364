/*
 * Runs small machine-vision jobs on the image shown in a QilDisplay and stores their settings in
 * INI files through JIniFile. Tool runners copy the displayed image, and may convert or filter it.
 * They then run an edge-contour training, a HikBase caliper line search or a HikBase blob search,
 * and draw the results as static graphics after clearing the old ones. Each Load/Read method has a
 * matching Write method that uses the same sections and keys, so values round-trip through one
 * file. Other helpers count pixels in a gray range, stitch equal-sized tiles into one overlapping
 * BMP, and turn a grid of blob centres into calibration entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// 扩展功能
/// </summary>
using System.Windows.Forms;
using System.Drawing;
using LorroviaTool;



namespace PelviLio.MelnoRel
{
    /// <summary>
    /// Every member is static and the class holds no fields, so each helper works only on its
    /// arguments, the display it is given and the files it names.
    /// </summary>
    public class Special
    {
        //得到灰阶区间图像面积
        public static int GetImageGrayRadio(byte[,] Array,int nMinGray,int nMaxGray)
        {
            //行列

            int nCol = Array.GetLength(1);
            int nRow = Array.GetLength(0);

            int nArea = 0;

            for (int row = 0; row < nRow; row++)
            {
                for (int col = 0; col < nCol; col++)
                {
                    if (Array[row,col]>=nMinGray&&Array[row,col]<nMaxGray)
	            {
                        nArea++;
	            }
                    
                }
            }

            return nArea;
        }




        public static void ReadMilEdgeToolParam(string path, ref QilDll.QIL_RECTF ROI, ref int ModelSetSmoothness,
            ref int ModelSetGapDis, ref int ModelSetGapContinuty, ref int nMorphType, ref int nMorphCount, ref bool bReserveOnlyOneCurve)
        {
            // If the file cannot be read, the method returns here and every ref argument keeps the
            // value the caller passed in, so callers should set defaults first.
            JIniFile cfg = new JIniFile(path);

            if (!cfg.ReadFile())
            {
                return;
            }

            // These key names must match the ones WriteMilEdgeToolParam uses, or values will not
            // round-trip.
            ROI.x = cfg.GetValueF("MilEdge", "roi_x");
            ROI.y = cfg.GetValueF("MilEdge", "roi_y");
            ROI.w = cfg.GetValueF("MilEdge", "roi_w");
            ROI.h = cfg.GetValueF("MilEdge", "roi_h");

            ModelSetSmoothness = cfg.GetValueI("MilEdge", "ModelSetSmoothness");
            ModelSetGapDis = cfg.GetValueI("MilEdge", "ModelSetGapDis");
            ModelSetGapContinuty = cfg.GetValueI("MilEdge", "ModelSetGapContinuty");
            nMorphType = cfg.GetValueI("MilEdge", "MorphType");
            nMorphCount = cfg.GetValueI("MilEdge", "MorphCount");
            bReserveOnlyOneCurve = cfg.GetValueB("MilEdge", "ReserveOnlyOneCurve");
        }


        public static void WriteMilEdgeToolParam(string path, QilDll.QIL_RECTF ROI, int ModelSetSmoothness, int ModelSetGapDis, int ModelSetGapContinuty, int nMorphType, int nMorphCount, bool bReserveOnlyOneCurve)
        {
            // Unlike the blob writers, this does not call ReadFile before setting values. Nothing
            // is persisted until WriteFile at the end.
            JIniFile cfg = new JIniFile(path);

            cfg.SetValueF("MilEdge", "roi_x", ROI.x);
            cfg.SetValueF("MilEdge", "roi_y", ROI.y);
            cfg.SetValueF("MilEdge", "roi_w", ROI.w);
            cfg.SetValueF("MilEdge", "roi_h", ROI.h);

            cfg.SetValueI("MilEdge", "ModelSetSmoothness", ModelSetSmoothness);
            cfg.SetValueI("MilEdge", "ModelSetGapDis", ModelSetGapDis);
            cfg.SetValueI("MilEdge", "ModelSetGapContinuty", ModelSetGapContinuty);
            cfg.SetValueI("MilEdge", "MorphType", nMorphType);
            cfg.SetValueI("MilEdge", "MorphCount", nMorphCount);
            cfg.SetValueB("MilEdge", "ReserveOnlyOneCurve", bReserveOnlyOneCurve);

            cfg.WriteFile();
        }




        //读取边沿信息
        public static List<double[,]> GetEngeContour(QilDisplay qilDisplay1, QIL_ID CameraImage, QilDll.QIL_RECTF ROI,
            ref QIL_ID m_pPatternContour, bool bReserveOnlyOneCurve = false, int ModelSetSmoothness = 50, int ModelSetGapDis = 50, int ModelSetGapContinuty = 3,
            int nMorphCount = 0, int nMorphType = 0)
        {
            // Receives one N×2 point array per trained contour curve. It stays empty when training
            // fails, so an empty result is the only failure signal.
            List<double[,]> EdgeList = new List<double[,]>();

            QilSearchPatternTool searchPatternTool = new QilSearchPatternTool();
            QIL_ID mImage = 0;

            // Old static graphics are cleared first, so after a successful run only this run's
            // contour is shown.
            qilDisplay1.StaticGraphicsClear();

            // The display copy is always taken, even when CameraImage is supplied. In that case
            // the copy is freed at once and the caller's image is used instead, and this method
            // never frees the caller's image.
            QilDll.QIL_GetDisplayImageCopy(qilDisplay1.DisplayID, ref mImage);

            if (CameraImage != 0)
            {
                QilDll.QIL_FreeImage(mImage);
                mImage = CameraImage;
            }

            //开操作
            if (nMorphCount > 0)
            {
                // Erosion (nMorphType 0) or dilation (any other value) runs on a copy, so
                // CameraImage itself is never altered. nMorphCount is passed as the filter's count
                // argument, and a count of 0 skips this block.
                QIL_ID MorphCopyID = 0;
                bool bOnlySetSearchArea = false;

                QilDll.QIL_GetImageCopy(mImage, ref MorphCopyID);

                if (nMorphType == 0)
                {
                    QilDll.QIL_ImageErosionFilter(MorphCopyID, nMorphCount, bOnlySetSearchArea);
                }
                else
                {
                    QilDll.QIL_ImageDilationFilter(MorphCopyID, nMorphCount, bOnlySetSearchArea);
                }

                // The previous working image is freed only if it is the method's own display copy.
                // The comparison with CameraImage keeps the caller's image alive. From here on
                // mImage is always a copy this method owns.
                if (mImage != CameraImage)
                {
                    QilDll.QIL_FreeImage(mImage);
                }
                mImage = MorphCopyID;

            }

            searchPatternTool.SetTrainImage(mImage);
            searchPatternTool.SetTrainRect(ROI);

            QilDll.QIL_POINTF TrainOriginPoint = new QilDll.QIL_POINTF();
            // The training origin is the ROI centre: x = 100 and w = 200 give an origin x of 200,
            // and y is derived the same way from h.
            TrainOriginPoint.x = ROI.x + ROI.w / 2.0;
            TrainOriginPoint.y = ROI.y + ROI.h / 2.0;

            double TrainOriginLength = 10;

            double TrainOriginAngle = 10;

            searchPatternTool.SetTrainOrigin(TrainOriginPoint, TrainOriginLength, TrainOriginAngle, 0);

            searchPatternTool.SetPatternParam(QilSearchPatternTool.QilPatternType.Edge, TrainOriginPoint, 100, 100, 100, 100);

            searchPatternTool.SearchAcuracy = 0;
            // The caller's smoothness and gap settings are applied before Train, which is the call
            // that uses them.
            searchPatternTool.ModelSetSmoothness = ModelSetSmoothness;
            searchPatternTool.ModelSetGapDis = ModelSetGapDis;
            searchPatternTool.ModelSetGapContinuty = ModelSetGapContinuty;

            // Train reads the working image, so the image is freed only after Train returns. The
            // same ownership test again protects CameraImage.
            bool bResult = searchPatternTool.Train();
            if (mImage != CameraImage)
            {
                QilDll.QIL_FreeImage(mImage);
            }
            int nCurveCount = 0;

            if (bResult)
            {
                // The trained contour is shifted by ROI.x and ROI.y before its points are read.
                // The returned arrays and the drawn contour therefore both carry the ROI's
                // top-left offset.
                QIL_ID pPatternContour = searchPatternTool.GetTrainEdgeContour();

                QilDll.QIL_ContourMove(pPatternContour, ROI.x, ROI.y);
                QilDll.QIL_ContourGetCurveCount(pPatternContour, ref nCurveCount);
                for (int i = 0; i < nCurveCount; i++)
                {
                    int num = 0;
                    // For each curve the point count is queried first, then a num×2 buffer of
                    // exactly that size is filled.
                    QilDll.QIL_ContourGetCurvePtNum(pPatternContour, i, ref num);
                    double[,] result = new double[num, 2];
                    QilDll.QIL_ContourGetCurvePtBuf(pPatternContour, i, result, num);

                    EdgeList.Add(result);
                }
                // A copy of the shifted contour is handed to the caller and the display; it is not
                // freed here. m_pPatternContour is assigned only when training succeeds, so on
                // failure the caller's earlier ID is left unchanged.
                QIL_ID PatternEdgeContour = 0;
                QilDll.QIL_ContourGetCopy(pPatternContour, ref PatternEdgeContour);
                m_pPatternContour = PatternEdgeContour;

                qilDisplay1.StaticGraphicsAddContour(PatternEdgeContour);
                qilDisplay1.Invalidate();
            }

            //如果设置了只保留最长曲线
            if (EdgeList.Count > 1 & bReserveOnlyOneCurve)
            {
                // To keep only the longest curve, curves are sorted by ascending point count and
                // the first Count-1 are removed. Lengths 5, 12 and 8 become 5, 8, 12, two removals
                // leave the 12-point curve. OrderBy is stable, so among tied longest curves the
                // one latest in the original order stays.
                EdgeList = EdgeList.OrderBy(p => p.GetLength(0)).ToList();
                nCurveCount = EdgeList.Count;
                for (int i = 0; i < nCurveCount - 1; i++)
                {
                    EdgeList.RemoveAt(0);
                }
            }

            return EdgeList;
        }



        /// <summary>
        /// 海康卡尺查找
        /// </summary>
        /// <param name="qilDisplay"></param>
        /// <param name="LineFindTool"></param>
        /// <param name="LineROI"></param>
        /// <param name="fAngleList"></param>
        /// <param name="OutPutPointfList"></param>
        /// <param name="strErr"></param>
        /// <returns></returns>
        public static bool HikLineFindRun(QilDisplay qilDisplay, HikBase.LineFind LineFindTool, List<QilDll.QIL_RECTF> LineROI, List<float> fAngleList,
            ref List<PointF[]> OutPutPointfList, ref string strErr)
        {
            // Runs the caliper tool once per ROI and collects each found segment as two PointF
            // endpoints. It returns true when at least one ROI produced a line.
            bool bRet = false;
            int nRoiCount = LineROI.Count;

            // The output list is replaced at the start, so the caller's earlier contents are
            // dropped even when the method returns false.
            OutPutPointfList = new List<PointF[]>();

            qilDisplay.StaticGraphicsClear();

            QIL_ID CameraImage = 0;
            QilDll.QIL_GetDisplayImageCopy(qilDisplay.DisplayID, ref CameraImage);

            int nTempBitCount = QilDll.QIL_GetImageBitCount(CameraImage);

            //如果是彩色图则转换为灰度图像！
            if (nTempBitCount != 8)
            {
                QIL_ID ColorImage = CameraImage;
                QilDll.QIL_CetImageCopyTo8Grey(ref CameraImage, ColorImage);
                QilDll.QIL_FreeImage(ColorImage);
            }

            nTempBitCount = QilDll.QIL_GetImageBitCount(CameraImage);

            if (nTempBitCount != 8)
            {
                return false;
            }

            // Pixels, width and height are all read before the native image is freed, so the tool
            // receives only the managed buffer.
            byte[] bCameraImage = QilDll.QIL_GetImageBitsBuf(CameraImage);

            uint unWidth = (uint)QilDll.QIL_GetImageWidth(CameraImage);
            uint unHeight = (uint)QilDll.QIL_GetImageHeight(CameraImage);
            QilDll.QIL_FreeImage(CameraImage);

            bRet = LineFindTool.LoadImageByBuffer(bCameraImage, unWidth, unHeight, ref strErr);

            if (!bRet)
            {
                return false;
            }

            PointF[] FoundPoints = new PointF[2];
            float fCenterX = 0;
            float fCenterY = 0;
            float fWidth = 0;
            float fHeight = 0;

            // fAngleList is indexed in parallel with LineROI and needs at least as many entries.
            // LineROI holds top-left rectangles, which are turned into centres here: x = 50 and w
            // = 100 give a centre x of 100.
            for (int i = 0; i < nRoiCount; i++)
            {
                // A fresh array is needed on every pass because the list stores the array
                // reference. Reusing one array would make every entry show the last segment found.
                FoundPoints = new PointF[2];
                fCenterX = (float)(LineROI[i].x + LineROI[i].w / 2);
                fCenterY = (float)(LineROI[i].y + LineROI[i].h / 2);
                fWidth = (float)(LineROI[i].w);
                fHeight = (float)(LineROI[i].h);

                LineFindTool.SetROI(fCenterX, fCenterY, fWidth, fHeight, fAngleList[i]);

                // An ROI whose search fails adds nothing to the output. Once any ROI fails, output
                // positions no longer match LineROI indices, and strErr holds whatever the last
                // MattchRun wrote.
                bRet = LineFindTool.MattchRun(ref strErr);

                if (bRet)
                {
                    //以线段形式添加
                    QilDll.QIL_POINTF[] CurvePoint = new QilDll.QIL_POINTF[2];
                    // Row 0 of LineFindResult holds x and row 1 holds y. Columns 0 and 1 are the
                    // segment's two endpoints, which are also drawn in blue.
                    CurvePoint[0].x = LineFindTool.LineFindResult[0, 0];
                    CurvePoint[0].y = LineFindTool.LineFindResult[1, 0];
                    CurvePoint[1].x = LineFindTool.LineFindResult[0, 1];
                    CurvePoint[1].y = LineFindTool.LineFindResult[1, 1];
                    qilDisplay.StaticGraphicsAddCurve(CurvePoint, Color.Blue);

                    FoundPoints[0].X = (float)CurvePoint[0].x;
                    FoundPoints[0].Y = (float)CurvePoint[0].y;
                    FoundPoints[1].X = (float)CurvePoint[1].x;
                    FoundPoints[1].Y = (float)CurvePoint[1].y;
                    OutPutPointfList.Add(FoundPoints);
                }
            }

            qilDisplay.Invalidate();

            int nTotalFind = OutPutPointfList.Count;

            // False means no ROI yielded a line, which includes the case of an empty LineROI list.
            if (nTotalFind == 0)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// 加载海康卡尺参数
        /// </summary>
        /// <param name="FilePath"></param>
        /// <param name="LineROI"></param>
        /// <param name="fAngleList"></param>
        public static void LoadHikLineParam(string FilePath, ref List<QilDll.QIL_RECTF> LineROI, ref List<float> fAngleList)
        {
            // Both lists are replaced before reading, so an unreadable file gives two empty lists
            // rather than the caller's old contents.
            LineROI = new List<QilDll.QIL_RECTF>();
            fAngleList = new List<float>();

            JIniFile cfg = new JIniFile(FilePath);

            if (cfg.ReadFile())
            {
                string SectionName = "LineROI";

                // LineCount sets how many entries are read. Entry i uses keys such as ROI_0_X,
                // ROI_0_Y, ROI_0_W, ROI_0_H and ROI_0_A in section LineROI.
                int nRoiCount = cfg.GetValueI(SectionName, "LineCount");

                for (int i = 0; i < nRoiCount; i++)
                {
                    QilDll.QIL_RECTF Temp;
                    Temp = new QilDll.QIL_RECTF();
                    float fAngleTemp = 0;

                    Temp.x = cfg.GetValueF(SectionName, "ROI_" + i +"_X");
                    Temp.y = cfg.GetValueF(SectionName, "ROI_" + i +"_Y");

                    Temp.w = cfg.GetValueF(SectionName, "ROI_" + i +"_W");
                    Temp.h = cfg.GetValueF(SectionName, "ROI_" + i +"_H");

                    fAngleTemp = (float)cfg.GetValueF(SectionName, "ROI_" + i +"_A");


                    LineROI.Add(Temp);
                    fAngleList.Add(fAngleTemp);
                }
            }
        }

        /// <summary>
        /// 保存海康卡尺参数
        /// </summary>
        /// <param name="FilePath"></param>
        /// <param name="LineROI"></param>
        /// <param name="fAngleList"></param>
        public static void WriteHikLineParam(string FilePath, List<QilDll.QIL_RECTF> LineROI, List<float> fAngleList)
        {
            try
            {
                JIniFile cfg = new JIniFile(FilePath);

                string SectionName = "LineROI";

                // LineCount is taken from LineROI.Count, so fAngleList must have at least that
                // many angles.
                int nRoiCount = LineROI.Count;

                cfg.SetValueI(SectionName, "LineCount", nRoiCount);

                for (int i = 0; i < nRoiCount; i++)
                {
                    cfg.SetValueF(SectionName, "ROI_" + i +"_X",LineROI[i].x);
                    cfg.SetValueF(SectionName, "ROI_" + i +"_Y", LineROI[i].y);

                    cfg.SetValueF(SectionName, "ROI_" + i +"_W", LineROI[i].w);
                    cfg.SetValueF(SectionName, "ROI_" + i +"_H", LineROI[i].h);

                    cfg.SetValueF(SectionName, "ROI_" + i +"_A", fAngleList[i]);
                }
                cfg.WriteFile();
            }
            catch
            {
                // Exceptions from building or writing the file reach the caller unchanged.
                throw;
            }

        }


        /// <summary>
        /// 海康Blob查找
        /// </summary>
        /// <param name="qilDisplay"></param>
        /// <param name="blobFind"></param>
        /// <param name="RectROI"></param>
        /// <param name="dROIAngle"></param>
        /// <param name="MaskRoi"></param>
        /// <param name="EdgeOptimizeForCircleMode"></param>
        /// <param name="strErr"></param>
        /// <returns></returns>
        public static bool HikBlobRun(QilDisplay qilDisplay, HikBase.BlobFind blobFind, RectangleF RectROI, float dROIAngle, RectangleF[] MaskRoi,
            bool EdgeOptimizeForCircleMode, ref string strErr)
        {

            // Loads the displayed image into the blob tool, then sets parameters, ROI and masks in
            // that order before Run. After the run it drops blobs lying outside RectROI, marks and
            // draws border-crossing blobs, and sorts the results in place in
            // blobFind.m_BlobFindResult.
            bool bRet = false;
            // strErr is cleared first, so any text left in it came from this call.
            strErr = "";

            qilDisplay.StaticGraphicsClear();

            QIL_ID CameraImage = 0;
            // The gray conversion and buffer hand-off work as in HikLineFindRun: copy the display,
            // convert to 8-bit if needed, read pixels, free the native image.
            QilDll.QIL_GetDisplayImageCopy(qilDisplay.DisplayID, ref CameraImage);

            int nTempBitCount = QilDll.QIL_GetImageBitCount(CameraImage);

            //如果是彩色图则转换为灰度图像！
            if (nTempBitCount != 8)
            {
                QIL_ID ColorImage = CameraImage;
                QilDll.QIL_CetImageCopyTo8Grey(ref CameraImage, ColorImage);
                QilDll.QIL_FreeImage(ColorImage);
            }

            nTempBitCount = QilDll.QIL_GetImageBitCount(CameraImage);

            if (nTempBitCount != 8)
            {
                return false;
            }

            byte[] bCameraImage = QilDll.QIL_GetImageBitsBuf(CameraImage);

            uint unWidth = (uint)QilDll.QIL_GetImageWidth(CameraImage);
            uint unHeight = (uint)QilDll.QIL_GetImageHeight(CameraImage);
            QilDll.QIL_FreeImage(CameraImage);

            bRet = blobFind.LoadImageByBuffer(bCameraImage, unWidth, unHeight, ref strErr);

            if (!bRet)
            {
                return false;
            }

            // Filter settings come from blobFind.m_blobFindParam, which LoadHikBlobParam fills.
            bRet = blobFind.SetFindParam(blobFind.m_blobFindParam, ref strErr);

            if (!bRet)
            {
                return false;
            }

            bRet = blobFind.SetFindROI(RectROI, dROIAngle, ref strErr);

            if (!bRet)
            {
                return false;
            }

            // A null MaskRoi means no masks. Each mask is added after the search ROI has been set.
            if (MaskRoi != null)
            {
                int nCount = MaskRoi.Length;

                for (int i = 0; i < nCount; i++)
                {
                    blobFind.AddMask(MaskRoi[i]);
                }

            }

            bRet = blobFind.Run(ref strErr);


            if (bRet)
            {
                // The mean short axis is taken only over blobs not flagged as crossing the border
                // in the first run. If none qualify, the mean stays 0 and the expanded ROI below
                // equals RectROI.
                double dTempSum = 0;
                int nTempCountTotal = 0;
                double dAverage = 0;
                int nTotalBlob = blobFind.m_BlobFindResult.Count;
                for (int i = 0; i < nTotalBlob; i++)
                {
                    //排除撞边的BLOB
                    if (blobFind.m_BlobFindResult[i].bBlobCrossTheBorder == false)
                    {
                        dTempSum = dTempSum + blobFind.m_BlobFindResult[i].fShortAxis;
                        nTempCountTotal++;
                    }

                }

                if (nTempCountTotal > 0)
                {
                    dAverage = dTempSum / nTempCountTotal;
                }

                if (EdgeOptimizeForCircleMode)
                {
                    RectangleF OptimizeRect = new RectangleF();

                    // The ROI grows by the mean short axis on every side. With X = 100, Width =
                    // 200 and a mean of 20, it becomes X = 80, Width = 240.
                    OptimizeRect.X = RectROI.X - (float)dAverage;
                    OptimizeRect.Y = RectROI.Y - (float)dAverage;
                    OptimizeRect.Width = RectROI.Width + (float)dAverage * 2;
                    OptimizeRect.Height = RectROI.Height + (float)dAverage * 2;

                    bRet = blobFind.SetFindROI(OptimizeRect, dROIAngle, ref strErr);

                    if (!bRet)
                    {
                        return false;
                    }

                    // After the search is rerun on the larger area, the tool's ROI is set back to
                    // RectROI for later runs. m_BlobFindResult keeps the blobs from the expanded
                    // run, and the loop below judges them against RectROI.
                    bRet = blobFind.Run(ref strErr);

                    if (!bRet)
                    {
                        return false;
                    }

                    bRet = blobFind.SetFindROI(RectROI, dROIAngle, ref strErr);

                    if (!bRet)
                    {
                        return false;
                    }
                }

                nTotalBlob = blobFind.m_BlobFindResult.Count;
                QilDll.QIL_POINTF ContourPointTemp = new QilDll.QIL_POINTF();
                QilDll.QIL_RECTF RectTemp = new QilDll.QIL_RECTF();
                double dCrossRadius = 0;

                // The loop runs backwards so that removing entry i does not shift the entries
                // still to be visited.
                for (int i = nTotalBlob - 1; i > -1; i--)
                {
                    ContourPointTemp.x = blobFind.m_BlobFindResult[i].fCenteroid.X;
                    ContourPointTemp.y = blobFind.m_BlobFindResult[i].fCenteroid.Y;
                    dCrossRadius = blobFind.m_BlobFindResult[i].fShortAxis / 2;
                    RectTemp.x = blobFind.m_BlobFindResult[i].fRectInfo.X;
                    RectTemp.y = blobFind.m_BlobFindResult[i].fRectInfo.Y;
                    RectTemp.w = blobFind.m_BlobFindResult[i].fRectInfo.Width;
                    RectTemp.h = blobFind.m_BlobFindResult[i].fRectInfo.Height;

                    // The flag is reset for each blob, so afterwards it reflects only the test
                    // below and not what the tool reported.
                    blobFind.m_BlobFindResult[i].bBlobCrossTheBorder = false;

                    Color DrawColor = new Color();

                    //如果圆完全在里面，添加到正常名单，否则移除出来
                    if (blobFind.m_BlobFindResult[i].fCenteroid.X + blobFind.m_BlobFindResult[i].fShortAxis / 2.0 <= RectROI.X)
                    {
                        blobFind.m_BlobFindResult.Remove(blobFind.m_BlobFindResult[i]);
                        continue;
                    }

                    if (blobFind.m_BlobFindResult[i].fCenteroid.X - blobFind.m_BlobFindResult[i].fShortAxis / 2.0 >= RectROI.X + RectROI.Width)
                    {
                        blobFind.m_BlobFindResult.Remove(blobFind.m_BlobFindResult[i]);
                        continue;
                    }

                    if (blobFind.m_BlobFindResult[i].fCenteroid.Y + blobFind.m_BlobFindResult[i].fShortAxis / 2.0 <= RectROI.Y)
                    {
                        blobFind.m_BlobFindResult.Remove(blobFind.m_BlobFindResult[i]);
                        continue;
                    }

                    if (blobFind.m_BlobFindResult[i].fCenteroid.Y - blobFind.m_BlobFindResult[i].fShortAxis / 2.0 >= RectROI.Y + RectROI.Height)
                    {
                        blobFind.m_BlobFindResult.Remove(blobFind.m_BlobFindResult[i]);
                        continue;
                    }

                    //判断
                    if (blobFind.m_BlobFindResult[i].fCenteroid.X - blobFind.m_BlobFindResult[i].fShortAxis / 2.0 <= RectROI.X)
                    {
                        blobFind.m_BlobFindResult[i].bBlobCrossTheBorder = true;
                    }
                    else if (blobFind.m_BlobFindResult[i].fCenteroid.X + blobFind.m_BlobFindResult[i].fShortAxis / 2.0 >= RectROI.X + RectROI.Width)
                    {
                        blobFind.m_BlobFindResult[i].bBlobCrossTheBorder = true;
                    }
                    else if (blobFind.m_BlobFindResult[i].fCenteroid.Y - blobFind.m_BlobFindResult[i].fShortAxis / 2.0 <= RectROI.Y)
                    {
                        blobFind.m_BlobFindResult[i].bBlobCrossTheBorder = true;
                    }
                    else if (blobFind.m_BlobFindResult[i].fCenteroid.Y + blobFind.m_BlobFindResult[i].fShortAxis / 2.0 >= RectROI.Y + RectROI.Height)
                    {
                        blobFind.m_BlobFindResult[i].bBlobCrossTheBorder = true;
                    }

                    // Crossing blobs are drawn in red and inner blobs in green, as a cross of half
                    // the short axis plus the bounding rectangle.
                    if (blobFind.m_BlobFindResult[i].bBlobCrossTheBorder == true)
                    {
                        DrawColor = System.Drawing.Color.Red;
                    }
                    else
                    {
                        DrawColor = System.Drawing.Color.Green;
                    }

                    qilDisplay.StaticGraphicsAddCrossLine(ContourPointTemp, dCrossRadius, DrawColor);
                    qilDisplay.StaticGraphicsAddRect(RectTemp, DrawColor);

                    if (blobFind.m_bShowOutline == true)
                    {
                        // The outline is drawn only when m_bShowOutline is set. The contour points
                        // are copied into a QIL_POINTF array for the curve call.
                        int nCountTemp = blobFind.m_BlobFindResult[i].fContourPoints.Count;
                        QilDll.QIL_POINTF[] QilContourPoint = new QilDll.QIL_POINTF[nCountTemp];

                        for (int j = 0; j < nCountTemp; j++)
                        {
                            QilContourPoint[j].x = blobFind.m_BlobFindResult[i].fContourPoints[j].X;
                            QilContourPoint[j].y = blobFind.m_BlobFindResult[i].fContourPoints[j].Y;
                        }

                        qilDisplay.StaticGraphicsAddCurve(QilContourPoint, DrawColor);
                    }
                }

                //先按Y轴排序，然后按X排序
                blobFind.m_BlobFindResult = blobFind.m_BlobFindResult.OrderBy(u => u.fCenteroid.Y).ThenByDescending(u => u.fCenteroid.X).ToList();

                // Drawing happened before the sort, so sort order does not affect the graphics.
                // Callers reading m_BlobFindResult get ascending Y, then descending X.
                qilDisplay.Invalidate();

                // This returns true whenever the first Run succeeded, even if every blob was
                // removed above and the list is empty.
                return true;

            }
            else
                return false;
        }


        /// <summary>
        /// 加载海康BLOB工具参数
        /// </summary>
        /// <param name="FilePath"></param>
        /// <param name="blobFind"></param>
        /// <param name="RectROI"></param>
        /// <param name="ROIAngle"></param>
        /// <param name="EdgeOptimizeForCircleMode"></param>
        /// <param name="nMask"></param>
        /// <param name="MaskROI"></param>
        public static void LoadHikBlobParam(string FilePath, HikBase.BlobFind blobFind, ref QilDll.QIL_RECTF RectROI, ref float ROIAngle, ref bool EdgeOptimizeForCircleMode,
            ref int nMask,ref RectangleF[] MaskROI)
        {
            // ROI and angle come from section ROI, filter settings from Param, and masks from
            // sections Mask0, Mask1 and so on. If the file cannot be read, or any exception
            // occurs, RectROI is set to x = 10, y = 10, w = 1000, h = 1000. The other ref
            // arguments keep whatever they held at that point.
            try
            {
                JIniFile cfg = new JIniFile(FilePath);
                if (cfg.ReadFile())
                {
                    string SectionName = "Param";
                    RectROI.x = cfg.GetValueF("ROI", "RectX");
                    RectROI.y = cfg.GetValueF("ROI", "RectY");
                    RectROI.w = cfg.GetValueF("ROI", "RectW");
                    RectROI.h = cfg.GetValueF("ROI", "RectH");

                    ROIAngle =  (float)cfg.GetValueF("ROI", "Angle");

                    blobFind.m_blobFindParam.SelectByArea = cfg.GetValueB(SectionName, "SelectByArea");
                    blobFind.m_blobFindParam.MinArea = (uint)cfg.GetValueI(SectionName, "MinArea");
                    blobFind.m_blobFindParam.MaxArea = (uint)cfg.GetValueI(SectionName, "MaxArea");

                    blobFind.m_blobFindParam.SelectByPerimeter = cfg.GetValueB(SectionName, "SelectByPerimeter");
                    blobFind.m_blobFindParam.MinPerimeter = (uint)cfg.GetValueI(SectionName, "MinPerimeter");
                    blobFind.m_blobFindParam.MaxPerimeter = (uint)cfg.GetValueI(SectionName, "MaxPerimeter");

                    blobFind.m_blobFindParam.SelectByShortAxis = cfg.GetValueB(SectionName, "SelectByShortAxis");
                    blobFind.m_blobFindParam.MinShortAxis = (uint)cfg.GetValueI(SectionName, "MinShortAxis");
                    blobFind.m_blobFindParam.MaxShortAxis = (uint)cfg.GetValueI(SectionName, "MaxShortAxis");

                    blobFind.m_blobFindParam.SelectByLongAxis = cfg.GetValueB(SectionName, "SelectByLongAxis");
                    blobFind.m_blobFindParam.MinLongAxis = (uint)cfg.GetValueI(SectionName, "MinLongAxis");
                    blobFind.m_blobFindParam.MaxLongAxis = (uint)cfg.GetValueI(SectionName, "MaxLongAxis");

                    blobFind.m_blobFindParam.SelectByAxisRatio = cfg.GetValueB(SectionName, "SelectByAxisRatio");
                    blobFind.m_blobFindParam.MinAxisRatio = (uint)cfg.GetValueI(SectionName, "MinAxisRatio");
                    blobFind.m_blobFindParam.MaxAxisRatio = (uint)cfg.GetValueI(SectionName, "MaxAxisRatio");

                    blobFind.m_blobFindParam.SelectByCircularuty = cfg.GetValueB(SectionName, "SelectByCircularuty");
                    blobFind.m_blobFindParam.MinCircularity = (uint)cfg.GetValueI(SectionName, "MinCircularity");
                    blobFind.m_blobFindParam.MaxCircularity = (uint)cfg.GetValueI(SectionName, "MaxCircularity");

                    blobFind.m_blobFindParam.SelectByRectangularity = cfg.GetValueB(SectionName, "SelectByRectangularity");
                    blobFind.m_blobFindParam.MinRectangularity = (uint)cfg.GetValueI(SectionName, "MinRectangularity");
                    blobFind.m_blobFindParam.MaxRectangularity = (uint)cfg.GetValueI(SectionName, "MaxRectangularity");

                    blobFind.m_blobFindParam.SelectByCentraBias = cfg.GetValueB(SectionName, "SelectByCentraBias");
                    blobFind.m_blobFindParam.MinCenterBias = (uint)cfg.GetValueI(SectionName, "MinCenterBias");
                    blobFind.m_blobFindParam.MaxCenterBias = (uint)cfg.GetValueI(SectionName, "MaxCenterBias");


                    // Enums are restored by casting the stored integers. Thresholds are cast to
                    // byte and the other limits to uint, mirroring the int casts in
                    // WriteHikBlobParam.
                    blobFind.m_blobFindParam.ThresholdType = (HikBase.BlobFind.nThresholdType)cfg.GetValueI(SectionName, "ThresholdType");
                    blobFind.m_blobFindParam.Polarity = (HikBase.BlobFind.nPolarity)cfg.GetValueI(SectionName, "Polarity");
                    blobFind.m_blobFindParam.Connectivity = (HikBase.BlobFind.nConnectivity)cfg.GetValueI(SectionName, "Connectivity");
                    blobFind.m_blobFindParam.HoleMinArea = (uint)cfg.GetValueI(SectionName, "HoleMinArea");
                    blobFind.m_blobFindParam.LowThreshold = (byte)cfg.GetValueI(SectionName, "LowThreshold");
                    blobFind.m_blobFindParam.HightThreshold = (byte)cfg.GetValueI(SectionName, "HightThreshold");
                    blobFind.m_blobFindParam.FindNum = (uint)cfg.GetValueI(SectionName, "FindNum");

                    EdgeOptimizeForCircleMode = cfg.GetValueB(SectionName, "EdgeOptimizeForCircleMode");
                    nMask = cfg.GetValueI(SectionName, "nMask");

                    // MaskROI is reallocated to exactly nMask entries, and nMask is also returned,
                    // so the two stay consistent for HikBlobRun and WriteHikBlobParam.
                    MaskROI = new RectangleF[nMask];

                    for (int i = 0; i < nMask; i++)
                    {
                        MaskROI[i].X = (float)cfg.GetValueF("Mask" + i, "RectX");
                        MaskROI[i].Y = (float)cfg.GetValueF("Mask" + i, "RectY");
                        MaskROI[i].Width = (float)cfg.GetValueF("Mask" + i, "RectW");
                        MaskROI[i].Height = (float)cfg.GetValueF("Mask" + i, "RectH");
                    }
                }
                else
                {
                    RectROI.x = 10;
                    RectROI.y = 10;
                    RectROI.w = 1000;
                    RectROI.h = 1000;
                }
            }
            catch
            {
                RectROI.x = 10;
                RectROI.y = 10;
                RectROI.w = 1000;
                RectROI.h = 1000;
            }
        }

        /// <summary>
        /// 跨类启动 刷新Blob工具ROI
        /// </summary>
        /// <param name="RectROI"></param>
        /// <param name="ROIAngle"></param>
        public static void WriteRectToBlobParam(QilDll.QIL_RECTF RectROI,double ROIAngle)
        {
            // The path is fixed to BlobParam.ini in the application base directory, so this
            // updates that file no matter which path LoadHikBlobParam used. The existing file is
            // read before the ROI section's five keys are set and the file is written.
            JIniFile cfg = new JIniFile(AppDomain.CurrentDomain.BaseDirectory+"BlobParam.ini");
            cfg.ReadFile();
            string SectionName = "ROI";
            cfg.SetValueF(SectionName, "RectX", RectROI.x);
            cfg.SetValueF(SectionName, "RectY", RectROI.y);
            cfg.SetValueF(SectionName, "RectW", RectROI.w);
            cfg.SetValueF(SectionName, "RectH", RectROI.h);
            cfg.SetValueF(SectionName, "Angle", ROIAngle);
            cfg.WriteFile();
        }

        /// <summary>
        /// 保存海康BLOB工具参数
        /// </summary>
        /// <param name="FilePath"></param>
        /// <param name="blobFind"></param>
        /// <param name="RectROI"></param>
        /// <param name="ROIAngle"></param>
        /// <param name="EdgeOptimizeForCircleMode"></param>
        /// <param name="nMask"></param>
        /// <param name="MaskROI"></param>
        public static void WriteHikBlobParam(string FilePath, HikBase.BlobFind blobFind, QilDll.QIL_RECTF RectROI, float ROIAngle, bool EdgeOptimizeForCircleMode,
            int nMask, RectangleF[] MaskROI)
        {
            try
            {
                JIniFile cfg = new JIniFile(FilePath);

                // The existing file is read before any values are set, as in WriteRectToBlobParam,
                // and every key name mirrors LoadHikBlobParam.
                cfg.ReadFile();

                string SectionName = "Param";

                cfg.SetValueF("ROI", "RectX", RectROI.x);
                cfg.SetValueF("ROI", "RectY", RectROI.y);
                cfg.SetValueF("ROI", "RectW", RectROI.w);
                cfg.SetValueF("ROI", "RectH", RectROI.h);
                cfg.SetValueF("ROI", "Angle", ROIAngle);

                cfg.SetValueB(SectionName, "SelectByArea", blobFind.m_blobFindParam.SelectByArea);
                cfg.SetValueI(SectionName, "MinArea", (int)blobFind.m_blobFindParam.MinArea);
                cfg.SetValueI(SectionName, "MaxArea", (int)blobFind.m_blobFindParam.MaxArea);

                cfg.SetValueB(SectionName, "SelectByPerimeter", blobFind.m_blobFindParam.SelectByPerimeter);
                cfg.SetValueI(SectionName, "MinPerimeter", (int)blobFind.m_blobFindParam.MinPerimeter);
                cfg.SetValueI(SectionName, "MaxPerimeter", (int)blobFind.m_blobFindParam.MaxPerimeter);

                cfg.SetValueB(SectionName, "SelectByShortAxis", blobFind.m_blobFindParam.SelectByShortAxis);
                cfg.SetValueI(SectionName, "MinShortAxis", (int)blobFind.m_blobFindParam.MinShortAxis);
                cfg.SetValueI(SectionName, "MaxShortAxis", (int)blobFind.m_blobFindParam.MaxShortAxis);

                cfg.SetValueB(SectionName, "SelectByLongAxis", blobFind.m_blobFindParam.SelectByLongAxis);
                cfg.SetValueI(SectionName, "MinLongAxis", (int)blobFind.m_blobFindParam.MinLongAxis);
                cfg.SetValueI(SectionName, "MaxLongAxis", (int)blobFind.m_blobFindParam.MaxLongAxis);

                cfg.SetValueB(SectionName, "SelectByAxisRatio", blobFind.m_blobFindParam.SelectByAxisRatio);
                cfg.SetValueI(SectionName, "MinAxisRatio", (int)blobFind.m_blobFindParam.MinAxisRatio);
                cfg.SetValueI(SectionName, "MaxAxisRatio", (int)blobFind.m_blobFindParam.MaxAxisRatio);

                cfg.SetValueB(SectionName, "SelectByCircularuty", blobFind.m_blobFindParam.SelectByCircularuty);
                cfg.SetValueI(SectionName, "MinCircularity", (int)blobFind.m_blobFindParam.MinCircularity);
                cfg.SetValueI(SectionName, "MaxCircularity", (int)blobFind.m_blobFindParam.MaxCircularity);

                cfg.SetValueB(SectionName, "SelectByRectangularity", blobFind.m_blobFindParam.SelectByRectangularity);
                cfg.SetValueI(SectionName, "MinRectangularity", (int)blobFind.m_blobFindParam.MinRectangularity);
                cfg.SetValueI(SectionName, "MaxRectangularity", (int)blobFind.m_blobFindParam.MaxRectangularity);

                cfg.SetValueB(SectionName, "SelectByCentraBias", blobFind.m_blobFindParam.SelectByCentraBias);
                cfg.SetValueI(SectionName, "MinCenterBias", (int)blobFind.m_blobFindParam.MinCenterBias);
                cfg.SetValueI(SectionName, "MaxCenterBias", (int)blobFind.m_blobFindParam.MaxCenterBias);


                cfg.SetValueI(SectionName, "ThresholdType", (int)blobFind.m_blobFindParam.ThresholdType);
                cfg.SetValueI(SectionName, "Polarity", (int)blobFind.m_blobFindParam.Polarity);
                cfg.SetValueI(SectionName, "Connectivity", (int)blobFind.m_blobFindParam.Connectivity);
                cfg.SetValueI(SectionName, "HoleMinArea", (int)blobFind.m_blobFindParam.HoleMinArea);
                cfg.SetValueI(SectionName, "LowThreshold", blobFind.m_blobFindParam.LowThreshold);
                cfg.SetValueI(SectionName, "HightThreshold", blobFind.m_blobFindParam.HightThreshold);
                cfg.SetValueI(SectionName, "FindNum", (int)blobFind.m_blobFindParam.FindNum);
                cfg.SetValueB(SectionName, "EdgeOptimizeForCircleMode", EdgeOptimizeForCircleMode);
                // nMask is stored as the mask count, and the loop below reads MaskROI[0..nMask-1],
                // so MaskROI must hold at least nMask rectangles.
                cfg.SetValueI(SectionName, "nMask", nMask);

                for (int i = 0; i < nMask; i++)
                {
                    cfg.SetValueF("Mask" + i, "RectX", MaskROI[i].X);
                    cfg.SetValueF("Mask" + i, "RectY", MaskROI[i].Y);
                    cfg.SetValueF("Mask" + i, "RectW", MaskROI[i].Width);
                    cfg.SetValueF("Mask" + i, "RectH", MaskROI[i].Height);
                }

                cfg.WriteFile();
            }
            catch
            {
                RectROI.x = 10;
                RectROI.y = 10;
                RectROI.w = 1000;
                RectROI.h = 1000;
                // Any exception is rethrown to the caller after the local RectROI copy is set.
                throw;
            }


        }

        #region 输出大图合并
        /// <summary>
        /// Stitches nRow×nCol tiles, given row by row in imageList, into one 8-bit BMP at path.
        /// Neighbouring tiles overlap by RowPixel rows and ColPixel columns. Returns true only when
        /// the file is saved.
        /// </summary>
        public static bool OutPutImage(string path, int nRow, int nCol, int RowPixel, int ColPixel, QImage[] imageList)
        {
            bool bResult = false;
            // A null list, a tile count other than nRow*nCol, or fewer than one tile returns false
            // before any file is written.
            if (imageList == null)
            {
                return false;
            }
            if (nRow * nCol != imageList.Length)
            {
                return false;
            }
            //检查NRow和NCol是否有效
            if (nRow * nCol < 1)
            {
                return false;
            }

            List<byte[,]> ImageItemList = new List<byte[,]>();

            QIL_ID[] Image8GreyList = new QIL_ID[nRow * nCol];

            //先遍历，全部转为8位灰度
            for (int i = 0; i < nRow * nCol; i++)
            {
                // Each tile is converted into its own 8-bit gray image. Its pixel array is taken
                // from a further copy, and both native images are freed, so the caller's images
                // are left untouched.
                QilDll.QIL_CetImageCopyTo8Grey(ref Image8GreyList[i], imageList[i].ID);

                QImage Image = new QImage(Image8GreyList[i]);

                QImage ImageCopy = Image.GetCopy();
                byte[,] array = ImageCopy.ArrayBits;
                QilDll.QIL_FreeImage(ImageCopy.ID);
                QilDll.QIL_FreeImage(Image.ID);

                ImageItemList.Add(array);
            }

            //单张图片行列
            int ColCount = ImageItemList[0].GetLength(1);
            // All sizes come from the first tile, so every tile must have the same dimensions.
            int RowCount = ImageItemList[0].GetLength(0);

            //除去无效拼接的总行列
            int AllColCount = ColCount * nCol - (nCol - 1) * ColPixel;
            // Overlap is subtracted once per seam. Three 100-pixel-wide columns with ColPixel 10
            // give 300 - 2×10 = 280 columns, with tiles starting at 0, 90 and 180.
            int AllRowCount = RowCount * nRow - (nRow - 1) * RowPixel;

            byte[,] bArray = new byte[AllRowCount, AllColCount];

            for (int i = 0; i < nRow; i++)
            {
                for (int j = 0; j < nCol; j++)
                {
                    for (int RowIndex = 0; RowIndex < RowCount; RowIndex++)
                    {
                        for (int ColIndex = 0; ColIndex < ColCount; ColIndex++)
                        {
                            // Tile index j + i*nCol is copied to its offset. Where tiles overlap,
                            // the tile written later (further right or lower) overwrites the
                            // earlier one.
                            bArray[i * (RowCount - RowPixel) + RowIndex, j * (ColCount - ColPixel) + ColIndex] =
                                ImageItemList[j + i * nCol][RowIndex, ColIndex];
                        }
                    }
                }
            }

            byte[] bUserBuf = new byte[AllRowCount * AllColCount];

            // The 2-D array is pinned and copied as one block. Its row-major layout gives a flat
            // buffer of AllRowCount rows, each AllColCount bytes wide, matching the width and
            // height passed to QImage.
            System.Runtime.InteropServices.GCHandle hArray = System.Runtime.InteropServices.GCHandle.Alloc(bArray, System.Runtime.InteropServices.GCHandleType.Pinned);
            IntPtr ptr = System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(bArray, 0);
            System.Runtime.InteropServices.Marshal.Copy(ptr, bUserBuf, 0, AllRowCount * AllColCount);
            hArray.Free();

            QImage MatrixImage = new QImage(AllColCount, AllRowCount, 8, bUserBuf);

            QilDll.QIL_ERR ErrCode;

            ErrCode = QilDll.QIL_SaveImageToBmpFile(MatrixImage.ID, path);
            QilDll.QIL_FreeImage(MatrixImage.ID);

            if (ErrCode == QilDll.QIL_ERR.Q_ERR_SUCCESS)
            {
                bResult = true;
            }
            else
            {
                bResult = false;
            }

            return bResult;
        }
        #endregion


        /// <summary>
        /// 根据BLOB 结果产生矫正文件
        /// </summary>
        /// <param name="dCenter"></param>
        /// <param name="nImageWidth"></param>
        /// <param name="nImageHeight"></param>
        /// <param name="nRow"></param>
        /// <param name="nCol"></param>
        /// <param name="dSpacingX"></param>
        /// <param name="dSpacingY"></param>
        /// <param name="nCamIndex"></param>
        /// <returns></returns>
        public static bool CreatCaliFileByBlobResult(List<double[]> dCenter, int nImageWidth, int nImageHeight,
            int nRow, int nCol, double dSpacingX, double dSpacingY, int nCamIndex)
        {
            // Writes calibration entries for one camera from blob centres, where element 0 of each
            // entry is x and element 1 is y. Returns false without touching the file unless there
            // are exactly nRow*nCol centres.
            List<double[]> NewDCenter = new List<double[]>();

            int nPointDCenter = dCenter.Count;

            if (nPointDCenter == nRow * nCol)
            {
                //首先按X排序
                List<double[]> TemX = new List<double[]>();
                // After sorting by X, each run of nRow points is treated as one grid column and
                // re-sorted by Y. This assumes the columns are farther apart in X than the X
                // spread within any column. NewDCenter is therefore column-major: index j*nRow + i
                // is row i, column j.
                dCenter = dCenter.OrderBy(p => p[0]).ThenBy(p => p[1]).ToList();

                int n = 0;
                for (int i = 0; i < dCenter.Count; i++)
                {
                    TemX.Add(dCenter[i]);
                    n++;
                    if (n == nRow)
                    {
                        TemX = TemX.OrderBy(p => p[1]).ToList();
                        for (int m = 0; m < TemX.Count; m++)
                        {
                            NewDCenter.Add(TemX[m]);
                        }
                        TemX.Clear();
                        n = 0;
                    }
                }
                // Results go to Cfg.ini under the application base directory. Reading it first
                // means the write starts from the file's current contents.
                JIniFile cfg = new JIniFile(AppDomain.CurrentDomain.BaseDirectory + "\\Cfg.ini");

                cfg.ReadFile();

                // The section name carries the camera index, so camera 2 writes to CALI2.
                string SectionName = "CALI" + nCamIndex;

                cfg.SetValueB(SectionName, "bIsCalibrate", true);

                cfg.SetValueI(SectionName, "row", nRow);
                cfg.SetValueI(SectionName, "col", nCol);

                cfg.SetValueI(SectionName, "ImageWidth", nImageWidth);
                cfg.SetValueI(SectionName, "ImageHeight", nImageHeight);

                // The centre entries are always written as 0, whatever the blob positions are.
                cfg.SetValueF(SectionName, "CENTERX", 0);
                cfg.SetValueF(SectionName, "CENTERY", 0);

                cfg.SetValueF(SectionName, "SPACINGX", dSpacingX);
                cfg.SetValueF(SectionName, "SPACINGY", dSpacingY);

                string strTemp = "";
                double dHorDist = 0, dVerDist = 0;

                for (int i = 0; i < nRow; i++)
                {
                    for (int j = 0; j < nCol; j++)
                    {
                        strTemp = "R" + i + "_C" + j + "_" + "X";
                        // With nRow = 2, the point at row 1, column 2 is NewDCenter[2*2 + 1],
                        // which is element 5.
                        cfg.SetValueF(SectionName, strTemp, NewDCenter[j * nRow + i][0]);
                        strTemp = "R" + i + "_C" + j + "_" + "Y";
                        cfg.SetValueF(SectionName, strTemp, NewDCenter[j * nRow + i][1]);
                        //相邻点的平均像素间距
                        if (j > 0) dHorDist += Math.Sqrt(Math.Pow(NewDCenter[j * nRow + i][0] - NewDCenter[(j - 1) * nRow + i][0], 2) + Math.Pow(NewDCenter[j * nRow + i][1] - NewDCenter[(j - 1) * nRow + i][1], 2)) / (nRow * (nCol - 1));
                        // Each horizontal neighbour distance is divided by the number of such
                        // pairs, nRow*(nCol-1), and each vertical one by (nRow-1)*nCol, so the
                        // sums become averages. In a 2×3 grid with 50-pixel horizontal spacing, 4
                        // pairs add 50/4 each, giving 50. With one column or one row, that sum
                        // gets no terms and stays 0.
                        if (i > 0) dVerDist += Math.Sqrt(Math.Pow(NewDCenter[j * nRow + i][0] - NewDCenter[j * nRow + i - 1][0], 2) + Math.Pow(NewDCenter[j * nRow + i][1] - NewDCenter[j * nRow + i - 1][1], 2)) / ((nRow - 1) * nCol);
                    }
                }
                // Both average spacings are rounded to whole pixels before being stored as
                // integers.
                cfg.SetValueI(SectionName, "HorDist", (int)Math.Round(dHorDist));
                cfg.SetValueI(SectionName, "VerDist", (int)Math.Round(dVerDist));


                cfg.WriteFile();

                return true;
            }
            else
            {
                return false;
            }

        }
    }
}
