/*
 * Wraps a native calibration tool held through a QilDll handle, and keeps managed copies of its
 * detection parameters, the grid of calibration points and a logical-to-pixel scale. The handle is
 * created in the constructor when the library is enabled, and it is released by Dispose or by the
 * finalizer. The usual flow is: set the detection parameters (each setter pushes all seven to the
 * native side), give an input image, call Run, then call GetAllGridPoint to copy the grid and
 * UpdateLogScale to derive the scale. SetGridParam, SetGridParam1 or LoadParamFromIniFile can
 * instead supply a grid directly and hand it to the native correction. The INI save and load
 * methods store the calibration under one section, using matching key names.
 */
using System;
using LorroviaTool;

namespace PelviLio
{
    /// <summary>
    /// Owns a native handle, so call Dispose when the tool is no longer needed rather than waiting
    /// for the finalizer to free it.
    /// </summary>
    public class QilCalibrateTool : IDisposable
    {
        /// <summary>
        /// A value of 0 means no native tool exists: either the library was disabled at
        /// construction or the tool has been freed. Several public methods return early or return
        /// false when it is 0.
        /// </summary>
        private QIL_ID m_toolId = 0;    // tool ID

        /// <summary>
        /// Detection parameters copied from the native tool. The defaults below apply only until
        /// the constructor reads the native values, and only if the library is enabled.
        /// </summary>
        private bool m_bWhite = false;
        private int m_nRow = 9;
        private int m_nCol = 9;
        private int m_nMinsize = 10;
        private int m_nMaxsize = 100;
        private int m_nMinspace = 10;
        private int m_nMaxspace = 100;

        // calibrate information
        // measure parameter
        private double m_dCenX = 0.0;
        /// <summary>
        /// Logical coordinates given to the pixel center point m_ptPixelCen, with X on the line
        /// above and Y here. Both conversions between points use them as offsets.
        /// </summary>
        private double m_dCenY = 0.0;
        /// <summary>
        /// Measured in logical units. UpdateLogScale multiplies it by half the point count to get
        /// the logical distance it compares against pixels.
        /// </summary>
        private double m_dSpacingX = 10.0;        // 标定板的间距
        private double m_dSpacingY = 10.0;
        /// <summary>
        /// Stays 1.0 until UpdateLogScale runs on a calibrated tool that has a grid buffer.
        /// </summary>
        private double m_dScaleX = 1.0;      // logic = pixel * scale
        private double m_dScaleY = 1.0;


        /// <summary>
        /// Stored row-major: the point at row i, column j sits at index j + i * column count, so in
        /// a 9x9 grid row 2, column 3 is index 21. It is null when no grid has been found.
        /// </summary>
        private QilDll.QIL_POINTF[] m_ptGridBuf = null;        // 保存标定板图片的标定点
        /// <summary>
        /// Image size and pixel distances passed to QIL_SetImageCorrectParam, and written to INI
        /// when the points came from SetGridParam. The 1000 and 100 defaults hold until a set or
        /// load replaces them.
        /// </summary>
        private int m_nCaliImageW = 1000;                // 标定图片大小
        private int m_nCaliImageH = 1000;
        private int m_nCaliPointDisX = 100;
        private int m_nCaliPointDisY = 100;

        /// <summary>
        /// Corrected pixel position of the middle grid point, set by UpdateLogScale. It is the
        /// origin for the point conversions and is all zeros before that call.
        /// </summary>
        private QilDll.QIL_POINTF m_ptPixelCen;

        public QilCalibrateTool()
        {
            // When the library is disabled no handle is created and m_toolId stays 0, so the
            // guarded methods report failure.
            if (QilDll.IsEnable())
            {
                QilDll.QIL_CreateCalibrateTool(ref m_toolId);
                // Reads the native defaults into the managed fields so the getters match the
                // native tool.
                QilDll.QIL_CalibrateToolGetParam(m_toolId, ref m_bWhite, ref m_nRow, ref m_nCol, ref m_nMinsize, ref m_nMaxsize, ref m_nMinspace, ref m_nMaxspace);
            }
        }

        public void Dispose()
        {
            // Setting the handle to 0 after freeing it makes a second Dispose and the finalizer
            // skip the free.
            if (QilDll.IsEnable() && m_toolId != 0)
            {
                QilDll.QIL_FreeCalibrateTool(m_toolId);
                m_toolId = 0;
            }
        }
        ~QilCalibrateTool()
        {
            // Runs only if Dispose left a handle behind. Unlike Dispose, it does not check
            // QilDll.IsEnable.
            if (m_toolId != 0)
            {
                QilDll.QIL_FreeCalibrateTool(m_toolId);
                m_toolId = 0;
            }
        }

        // 从另一个工具复制
        public QilCalibrateTool GetToolCopy()
        {
            // Returns null instead of a copy when this tool has no native handle.
            if (ToolId == 0)
            {
                return null;
            }

            // The new tool creates its own native handle, so the copy has to be disposed
            // separately.
            QilCalibrateTool tool = new QilCalibrateTool();
            tool.CopyFrom(this);

            return tool;
        }

        public void CopyFrom(QilCalibrateTool old)
        {
            // The native state is copied first and the detection parameters are then read back
            // from this tool's handle. The managed fields therefore match the copied native
            // values, not the source object's fields.
            QilDll.QIL_CalibrateToolCopy(ToolId, old.ToolId);
            QilDll.QIL_CalibrateToolGetParam(m_toolId, ref m_bWhite, ref m_nRow, ref m_nCol, ref m_nMinsize, ref m_nMaxsize, ref m_nMinspace, ref m_nMaxspace);

            m_dCenX = old.m_dCenX;
            m_dCenY = old.m_dCenY;
            m_dSpacingX = old.m_dSpacingX;
            m_dSpacingY = old.m_dSpacingY;
            m_dScaleX = old.m_dScaleX;
            m_dScaleY = old.m_dScaleY;
            m_ptPixelCen = old.m_ptPixelCen;
            m_nCaliImageW = old.m_nCaliImageW;
            m_nCaliImageH = old.m_nCaliImageH;
            m_nCaliPointDisX = old.m_nCaliPointDisX;
            m_nCaliPointDisY = old.m_nCaliPointDisY;
            m_bSavePointAsUserSet = old.m_bSavePointAsUserSet;
            // The user point list is assigned by reference, so both tools share one array after
            // the copy.
            m_CaliPtListUserSet = old.m_CaliPtListUserSet;

            // The grid buffer, in contrast, gets a new array, so later writes to either tool's
            // buffer do not reach the other.
            if (old.m_ptGridBuf == null)
            {
                m_ptGridBuf = null;
            }
            else
            {
                m_ptGridBuf = new QilDll.QIL_POINTF[old.m_ptGridBuf.Length];
                Array.Copy(old.m_ptGridBuf, m_ptGridBuf, old.m_ptGridBuf.Length);
            }
        }

        // ID
        public QIL_ID ToolId { get { return m_toolId; } }

        // calibrated ?
        public bool IsCalibrate
        {
            // Asked of the native tool on every read; the result is not cached.
            get
            {
                bool bRet = false;
                QilDll.QIL_CalibrateToolIsCalibrated(m_toolId, ref bRet);
                return bRet;
            }
        }

        public int CaliImageW
        {
            get
            {
                return m_nCaliImageW;
            }
        }
        public int CaliImageH
        {
            get
            {
                return m_nCaliImageH;
            }
        }
        public int CaliPointDisX
        {
            get
            {
                return m_nCaliPointDisX;
            }
        }
        public int CaliPointDisY
        {
            get
            {
                return m_nCaliPointDisY;
            }
        }


        /// <summary>
        /// Copies the grid found by the last native run into m_ptGridBuf, takes on its row and
        /// column counts and refreshes the scale. If either count is 0, the buffer is set to null
        /// and the scale keeps its previous value.
        /// </summary>
        public void GetAllGridPoint()
        {
            int nRow = 0, nCol = 0;
            GetGridRowsCol(ref nRow, ref nCol);
            if (nRow > 0 && nCol > 0)
            {
                // Writing the fields directly instead of through Row and Column keeps these counts
                // from being sent back to the native detection parameters.
                m_nRow = nRow;
                m_nCol = nCol;
                m_ptGridBuf = new QilDll.QIL_POINTF[nRow * nCol];
                for (int i = 0; i < nRow; i++)
                {
                    for (int j = 0; j < nCol; j++)
                    {
                        QilDll.QIL_POINTF pt = GetGridPoint(i, j);
                        m_ptGridBuf[j + (i * m_nCol)] = pt;
                    }
                }

                UpdateLogScale();
            }
            else
            {
                m_ptGridBuf = null;
            }
        }

        // 获取用于标定的点集的行列数
        public void GetGridRowsCol(ref int nRow, ref int nCol)
        {
            QilDll.QIL_CalibrateToolGetResultsCount(m_toolId, ref nRow, ref nCol);
        }
        // 获取标定点
        public QilDll.QIL_POINTF GetGridPoint(int nRow, int nCol)
        {
            QilDll.QIL_POINTF pt = new QilDll.QIL_POINTF();
            QilDll.QIL_CalibrateToolGetResultByIndex(m_toolId, nRow, nCol, ref pt);
            return pt;
        }

        // 将一副图片的标定点进行校正(调用此函数需要先标定(IsCalibrate为true))
        public void CaliImage(QIL_ID image)
        {
            QilDll.QIL_CalibrateToolCaliImage(m_toolId, image);
        }
        // 将一个标定点校正
        public void Calipoint(ref QilDll.QIL_POINTF pt)
        {
            // Corrects the point in place through the native tool. UpdateLogScale depends on this
            // to measure grid distances after correction.
            QilDll.QIL_CalibrateToolCaliPoint(m_toolId, ref pt);
        }

        // 输入图像
        public virtual void SetInputImage(QIL_ID imageInput, bool bCopyImage)
        {
            // Does nothing when there is no native handle.
            if (m_toolId != 0)
            {
                QilDll.QIL_CalibrateToolSetInputImage(m_toolId, imageInput, bCopyImage);
            }
        }
        // 获取输入图像
        public virtual QIL_ID GetInputImage()
        {
            QIL_ID inputId = 0;
            if (m_toolId != 0)
            {
                QilDll.QIL_CalibrateToolGetInputImage(m_toolId, ref inputId);
            }
            return inputId;
        }

        // 运行一次
        public virtual void Run()
        {
            // Detected points are read afterwards through GetGridRowsCol and GetGridPoint, or all
            // at once with GetAllGridPoint.
            QilDll.QIL_CalibrateToolRun(m_toolId);
        }

        private void UpdateParam()
        {
            // Sends all seven detection fields in one call, so each setter below resends the full
            // set even when only one value changed.
            QilDll.QIL_CalibrateToolSetParam(m_toolId, m_bWhite, m_nRow, m_nCol, m_nMinsize, m_nMaxsize, m_nMinspace, m_nMaxspace);
        }

        /// <summary>
        /// The center setters only store the value, and the conversions use it at once. Spacing
        /// takes effect only at the next UpdateLogScale.
        /// </summary>
        public double CenterX
        {
            set
            {
                m_dCenX = value;
            }
            get
            {
                return m_dCenX;
            }
        }
        public double CenterY
        {
            set
            {
                m_dCenY = value;
            }
            get
            {
                return m_dCenY;
            }
        }
        public double SpacingX
        {
            set
            {
                m_dSpacingX = value;
            }
            get
            {
                return m_dSpacingX;
            }
        }
        public double SpacingY
        {
            set
            {
                m_dSpacingY = value;
            }
            get
            {
                return m_dSpacingY;
            }
        }

        /// <summary>
        /// Each detection-parameter setter stores its field and then pushes the full set to the
        /// native tool.
        /// </summary>
        public bool WhitePoints
        {
            set
            {
                m_bWhite = value;
                UpdateParam();
            }
            get
            {
                return m_bWhite;
            }
        }

        public int Row
        {
            set
            {
                m_nRow = value;
                UpdateParam();
            }
            get
            {
                return m_nRow;
            }
        }

        public int Column
        {
            set
            {
                m_nCol = value;
                UpdateParam();
            }
            get
            {
                return m_nCol;
            }
        }

        public int MinSize
        {
            set
            {
                m_nMinsize = value;
                UpdateParam();
            }
            get
            {
                return m_nMinsize;
            }
        }

        public int MaxSize
        {
            set
            {
                m_nMaxsize = value;
                UpdateParam();
            }
            get
            {
                return m_nMaxsize;
            }
        }

        public int MinSpacing
        {
            set
            {
                m_nMinspace = value;
                UpdateParam();
            }
            get
            {
                return m_nMinspace;
            }
        }

        public int MaxSpacing
        {
            set
            {
                m_nMaxspace = value;
                UpdateParam();
            }
            get
            {
                return m_nMaxspace;
            }
        }


        /// <summary>
        /// Saves under the PARAM section of a new JIniFile and writes it to disk only if
        /// SaveParamToIniFile succeeds. Any exception is shown in a message box and reported as
        /// false.
        /// </summary>
        public bool SaveParamToFile(string strFile)
        {
            if (m_toolId == 0)
            {
                return false;
            }

            try
            {
                JIniFile ini = new JIniFile(strFile);

                if (!SaveParamToIniFile(ini, "PARAM"))
                {
                    return false;
                }

                ini.WriteFile();
                return true;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// Always writes bIsCalibrate; the other keys are written only when the tool is calibrated.
        /// If the points came from SetGridParam, sizes, distances and points are taken from the
        /// stored user values; otherwise they are fetched from the native tool.
        /// </summary>
        public bool SaveParamToIniFile(JIniFile ini, string strKeyName)
        {
            if (m_toolId == 0)
            {
                return false;
            }

            try
            {
                bool bIsCalibrate = IsCalibrate;
                ini.SetValueB(strKeyName, "bIsCalibrate", bIsCalibrate);
                if (bIsCalibrate)
                {
                    // save calibrate image width
                    if (m_bSavePointAsUserSet)
                    {
                        ini.SetValueI(strKeyName, "ImageWidth", m_nCaliImageW);
                        ini.SetValueI(strKeyName, "ImageHeight", m_nCaliImageH);
                    }
                    else
                    {
                        QIL_ID image = 0;
                        QilDll.QIL_CalibrateToolGetInputImage(m_toolId, ref image);
                        // Without an input image, the ImageWidth and ImageHeight keys are not
                        // written.
                        if (image != 0)
                        {
                            int nImageW = QilDll.QIL_GetImageWidth(image);
                            ini.SetValueI(strKeyName, "ImageWidth", nImageW);
                            int nImageH = QilDll.QIL_GetImageHeight(image);
                            ini.SetValueI(strKeyName, "ImageHeight", nImageH);
                        }
                    }

                    // save scale
                    ini.SetValueF(strKeyName, "CENTERX", m_dCenX);
                    ini.SetValueF(strKeyName, "CENTERY", m_dCenY);
                    ini.SetValueF(strKeyName, "SPACINGX", m_dSpacingX);
                    ini.SetValueF(strKeyName, "SPACINGY", m_dSpacingY);

                    // save param
                    if (!m_bSavePointAsUserSet)
                    {
                        int nPixelHorDist = 0, nPixelVerDist = 0;
                        // The distances are written only when the native call succeeds.
                        if (QilDll.QIL_CalibrateToolGetPointDist(m_toolId, ref nPixelHorDist, ref nPixelVerDist) == QilDll.QIL_ERR.Q_ERR_SUCCESS)
                        {
                            ini.SetValueI(strKeyName, "HorDist", nPixelHorDist);
                            ini.SetValueI(strKeyName, "VerDist", nPixelVerDist);
                        }
                    }
                    else
                    {
                        ini.SetValueI(strKeyName, "HorDist", m_nCaliPointDisX);
                        ini.SetValueI(strKeyName, "VerDist", m_nCaliPointDisY);
                    }

                    ini.SetValueI(strKeyName, "row", m_nRow);
                    ini.SetValueI(strKeyName, "col", m_nCol);

                    // save result
                    int nRow = 0, nCol = 0;
                    GetGridRowsCol(ref nRow, ref nCol);
                    // Points are written only if the native result grid is m_nRow by m_nCol;
                    // otherwise the section holds the counts but no points. The check also applies
                    // when the points come from the user list.
                    if (m_nRow == nRow && m_nCol == nCol)
                    {
                        for (int i = 0; i < nRow; i++)
                        {
                            for (int j = 0; j < nCol; j++)
                            {
                                QilDll.QIL_POINTF pt;
                                if (!m_bSavePointAsUserSet)
                                {
                                    pt = GetGridPoint(i, j);
                                }
                                else
                                {
                                    pt = m_CaliPtListUserSet[i * nCol + j];
                                }
                                // Keys take the form R{row}_C{col}_X and _Y, such as R2_C3_X, and
                                // LoadParamFromIniFile reads the same names.
                                string strItemName = "R" + i.ToString() + "_C" + j.ToString() + "_X";
                                ini.SetValueF(strKeyName, strItemName, pt.x);
                                strItemName = "R" + i.ToString() + "_C" + j.ToString() + "_Y";
                                ini.SetValueF(strKeyName, strItemName, pt.y);
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// Reads the section written by SaveParamToIniFile, rebuilds the grid, passes it to the
        /// native correction and recomputes the scale. Loading clears the user-set flag, so a later
        /// save takes sizes and points from the native tool.
        /// </summary>
        public bool LoadParamFromIniFile(JIniFile ini, string strKeyName)
        {
            if (m_toolId == 0)
            {
                return false;
            }

            try
            {
                bool bIsCalibrate = ini.GetValueB(strKeyName, "bIsCalibrate");
                m_bSavePointAsUserSet = false;
                if (bIsCalibrate)
                {
                    m_nCaliImageW = ini.GetValueI(strKeyName, "ImageWidth");
                    m_nCaliImageH = ini.GetValueI(strKeyName, "ImageHeight");

                    // These direct field writes skip UpdateParam, so the loaded counts do not
                    // change the native detection parameters.
                    m_nRow = ini.GetValueI(strKeyName, "row");
                    m_nCol = ini.GetValueI(strKeyName, "col");
                    string str = ini.GetValue(strKeyName, "CENTERX");
                    // Optional keys replace the field only when present and non-empty; a missing
                    // key keeps the previous value. double.Parse and int.Parse throw on malformed
                    // text, which ends in the catch below.
                    if (str != null && str.Length > 0)
                    {
                        m_dCenX = double.Parse(str);
                    }
                    str = ini.GetValue(strKeyName, "CENTERY");
                    if (str != null && str.Length > 0)
                    {
                        m_dCenY = double.Parse(str);
                    }
                    str = ini.GetValue(strKeyName, "SPACINGX");
                    if (str != null && str.Length > 0)
                    {
                        m_dSpacingX = double.Parse(str);
                    }
                    str = ini.GetValue(strKeyName, "SPACINGY");
                    if (str != null && str.Length > 0)
                    {
                        m_dSpacingY = double.Parse(str);
                    }
                    str = ini.GetValue(strKeyName, "HorDist");
                    if (str != null && str.Length > 0)
                    {
                        m_nCaliPointDisX = int.Parse(str);
                    }
                    str = ini.GetValue(strKeyName, "VerDist");
                    if (str != null && str.Length > 0)
                    {
                        m_nCaliPointDisY = int.Parse(str);
                    }

                    // The buffer size comes from the row and col keys, and an R{i}_C{j} pair is
                    // read for every cell.
                    m_ptGridBuf = new QilDll.QIL_POINTF[m_nRow * m_nCol];
                    for (int i = 0; i < m_nRow; i++)
                    {
                        for (int j = 0; j < m_nCol; j++)
                        {
                            string strItemName = "R" + i.ToString() + "_C" + j.ToString() + "_X";
                            m_ptGridBuf[j + (i * m_nCol)].x = ini.GetValueF(strKeyName, strItemName);
                            strItemName = "R" + i.ToString() + "_C" + j.ToString() + "_Y";
                            m_ptGridBuf[j + (i * m_nCol)].y = ini.GetValueF(strKeyName, strItemName);
                        }
                    }

                    // Height is passed before width, the same order used by the other
                    // QIL_SetImageCorrectParam calls in this class.
                    QilDll.QIL_SetImageCorrectParam(m_toolId, m_nCaliImageH, m_nCaliImageW, m_nRow, m_nCol, m_nCaliPointDisX, m_nCaliPointDisY, m_ptGridBuf);

                    // calc scale
                    UpdateLogScale();
                }
                return true;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString());
                return false;
            }
        }

        private bool m_bSavePointAsUserSet = false;

        // 用户设置新的校正参数
        private QilDll.QIL_POINTF[] m_CaliPtListUserSet = null;
        /// <summary>
        /// Installs a user-supplied grid in which PointList[i, j] is row i, column j; it must cover
        /// at least PointCountX rows and PointCountY columns. Returns false if the native
        /// correction rejects the grid, by which time the fields have already changed and the scale
        /// has not been recomputed.
        /// </summary>
        public bool SetGridParam(double LogCenX, double LogCenY, double LogPointDisX, double LogPointDisY, int PointCountX, int PointCountY,
            int TotalImageW, int TotalImageH, int PixelPointDisX, int PixelPointDisY, LorroviaMath.Pt2d[,] PointList)
        {
            m_bSavePointAsUserSet = true;
            m_nCaliImageW = TotalImageW; //标定图片大小
            m_nCaliImageH = TotalImageH;

            m_dCenX = LogCenX;
            m_dCenY = LogCenY;
            // Going through the setters sends the counts to the native detection parameters,
            // calling UpdateParam twice. PointCountY becomes the column count and PointCountX the
            // row count.
            Column = PointCountY;
            Row = PointCountX;
            m_dSpacingX = LogPointDisX;
            m_dSpacingY = LogPointDisY;
            m_nCaliPointDisX = PixelPointDisX;
            m_nCaliPointDisY = PixelPointDisY;



            m_ptGridBuf = new QilDll.QIL_POINTF[m_nRow * m_nCol];
            for (int i = 0; i < m_nRow; i++)
            {
                for (int j = 0; j < m_nCol; j++)
                {
                    m_ptGridBuf[j + (i * m_nCol)].x = PointList[i, j].X;
                    m_ptGridBuf[j + (i * m_nCol)].y = PointList[i, j].Y;
                }
            }
            // The user list and the grid buffer are the same array, so when GetAllGridPoint later
            // replaces m_ptGridBuf the user list keeps these points.
            m_CaliPtListUserSet = m_ptGridBuf;

            QilDll.QIL_ERR err = QilDll.QIL_SetImageCorrectParam(m_toolId, m_nCaliImageH, m_nCaliImageW, m_nRow, m_nCol, m_nCaliPointDisX, m_nCaliPointDisY, m_ptGridBuf);
            if (err != QilDll.QIL_ERR.Q_ERR_SUCCESS)
            {
                return false;
            }

            UpdateLogScale();
            return true;
        }
        /// <summary>
        /// Same as SetGridParam, but takes the points as a flat row-major array of at least
        /// PointCountX * PointCountY entries.
        /// </summary>
        public bool SetGridParam1(double LogCenX, double LogCenY, double LogPointDisX, double LogPointDisY, int PointCountX, int PointCountY,
           int TotalImageW, int TotalImageH, int PixelPointDisX, int PixelPointDisY, LorroviaMath.Pt2d[] PointList)
        {
            m_bSavePointAsUserSet = true;
            m_nCaliImageW = TotalImageW; //标定图片大小
            m_nCaliImageH = TotalImageH;

            m_dCenX = LogCenX;
            m_dCenY = LogCenY;
            Column = PointCountY;
            Row = PointCountX;
            m_dSpacingX = LogPointDisX;
            m_dSpacingY = LogPointDisY;
            m_nCaliPointDisX = PixelPointDisX;
            m_nCaliPointDisY = PixelPointDisY;
            m_ptGridBuf = new QilDll.QIL_POINTF[m_nRow * m_nCol];
            for (int i = 0; i < m_nRow * m_nCol; i++)
            {
                m_ptGridBuf[i].x = PointList[i].X;
                m_ptGridBuf[i].y = PointList[i].Y;
            }
            m_CaliPtListUserSet = m_ptGridBuf;

            QilDll.QIL_ERR err = QilDll.QIL_SetImageCorrectParam(m_toolId, m_nCaliImageH, m_nCaliImageW, m_nRow, m_nCol, m_nCaliPointDisX, m_nCaliPointDisY, m_ptGridBuf);
            if (err != QilDll.QIL_ERR.Q_ERR_SUCCESS)
            {
                return false;
            }

            UpdateLogScale();
            return true;
        }

        /// <summary>
        /// Derives logical-per-pixel scales from three corrected grid points: the middle point, the
        /// first point of the middle row and the top point of the middle column. It does nothing
        /// unless the tool is calibrated and a grid buffer exists.
        /// </summary>
        public void UpdateLogScale()
        {
            if (IsCalibrate && m_ptGridBuf != null)
            {
                // In a 9x9 grid the middle point is index 4*9+4 = 40, ptRight is index 36 (column
                // 0 of the middle row) and ptDown is index 4 (row 0 of the middle column). All
                // halves use integer division.
                QilDll.QIL_POINTF ptCen = m_ptGridBuf[(m_nRow / 2) * m_nCol + m_nCol / 2];
                QilDll.QIL_POINTF ptRight = m_ptGridBuf[(m_nRow / 2) * m_nCol];
                QilDll.QIL_POINTF ptDown = m_ptGridBuf[m_nCol / 2];

                Calipoint(ref ptCen);
                Calipoint(ref ptRight);
                Calipoint(ref ptDown);

                m_ptPixelCen = ptCen;
                // Each scale is the logical distance across half the grid divided by the corrected
                // pixel distance. For example, spacing 10 with 9 columns gives 4 steps, or 40
                // units; with a 400 pixel gap, m_dScaleX = 0.1.
                m_dScaleX = m_dSpacingX * (m_nCol / 2) / Math.Abs(ptRight.x - ptCen.x);
                m_dScaleY = m_dSpacingY * (m_nRow / 2) / Math.Abs(ptDown.y - ptCen.y);
            }
        }
        /// <summary>
        /// Pixel = pixel center + logical offset / scale, with y subtracted so that logical y grows
        /// as pixel y shrinks. For example, with pixel center (500,500), logical center (0,0) and
        /// scale 0.1, logical (10,10) maps to pixel (600,400).
        /// </summary>
        public QilDll.QIL_POINTF LogPtToPixelPt(QilDll.QIL_POINTF ptLog)
        {
            QilDll.QIL_POINTF ptPixel;
            ptPixel.x = m_ptPixelCen.x + ((ptLog.x - m_dCenX) / m_dScaleX);
            ptPixel.y = m_ptPixelCen.y - ((ptLog.y - m_dCenY) / m_dScaleY);
            return ptPixel;
        }
        /// <summary>
        /// Inverse of LogPtToPixelPt: with the same values, pixel (600,400) maps back to logical
        /// (10,10).
        /// </summary>
        public QilDll.QIL_POINTF PixelPtToLogPt(QilDll.QIL_POINTF ptPixel)
        {
            QilDll.QIL_POINTF ptLog;
            ptLog.x = m_dCenX + (ptPixel.x - m_ptPixelCen.x) * m_dScaleX;
            ptLog.y = m_dCenY - (ptPixel.y - m_ptPixelCen.y) * m_dScaleY;
            return ptLog;
        }
        /// <summary>
        /// Length conversions use only the scale, with no center offset, so they fit distances but
        /// not positions.
        /// </summary>
        public double LogPtToPixelPtX(double dLogLen)
        {
            return dLogLen / m_dScaleX;
        }
        public double LogPtToPixelPtY(double dLogLen)
        {
            return dLogLen / m_dScaleY;
        }
        public double PixelLenToLogLenX(double dPixelLen)
        {
            return dPixelLen * m_dScaleX;
        }
        public double PixelLenToLogLenY(double dPixelLen)
        {
            return dPixelLen * m_dScaleY;
        }

        // LoadParamFromFile
        public bool LoadParamFromFile(string strFile)
        {
            // Reads the whole file first, then loads its PARAM section, the counterpart of
            // SaveParamToFile.
            if (m_toolId == 0)
            {
                return false;
            }

            try
            {
                JIniFile ini = new JIniFile(strFile);

                ini.ReadFile();
                return LoadParamFromIniFile(ini, "PARAM");
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString());
                return false;
            }
        }


        ///linear曲线部分
        public bool SetLineaParam(bool bEnable, int nImageWidth, int nCorrectPixelBufLen, int[] pCorrectPixelBuf, double[] pCorrectLinearBuf)
        {
            // Returns false when there is no native handle; otherwise reports whether the native
            // call succeeded. This wrapper passes the arrays as given and does not check their
            // lengths.
            if (m_toolId == 0)
            {
                return false;
            }
            return QilDll.QIL_CalibrateToolSetLineaParam(m_toolId, bEnable, nImageWidth, nCorrectPixelBufLen, pCorrectPixelBuf, pCorrectLinearBuf) == QilDll.QIL_ERR.Q_ERR_SUCCESS;
        }
        /// <summary>
        /// The caller allocates the arrays. This wrapper hands them and the ref values to the
        /// native call unchanged and only turns its error code into a bool.
        /// </summary>
        public bool GetLineaParam(ref bool bEnable, ref int nImageWidth, ref int nCorrectPixelBufLen, int[] pCorrectPixelBuf, double[] pCorrectLinearBuf)
        {
            if (m_toolId == 0)
            {
                return false;
            }
            return QilDll.QIL_CalibrateToolGetLineaParam(m_toolId, ref bEnable, ref nImageWidth, ref nCorrectPixelBufLen, pCorrectPixelBuf, pCorrectLinearBuf) == QilDll.QIL_ERR.Q_ERR_SUCCESS;
        }


        /// <summary>
        /// Reads the native rectangle in which calibration points are searched;
        /// SetSearchCaliPointRect below writes it.
        /// </summary>
        public QilDll.QIL_RECTF GetSearchCaliPointRect()
        {
            QilDll.QIL_RECTF rectSearch = new QilDll.QIL_RECTF();
            QilDll.QIL_CalibrateToolGetSearchCaliPointRect(m_toolId, ref rectSearch);
            return rectSearch;
        }

        public void SetSearchCaliPointRect(QilDll.QIL_RECTF rectSearch)
        {
            QilDll.QIL_CalibrateToolSetSearchCaliPointRect(m_toolId, rectSearch);
        }
    }
}
