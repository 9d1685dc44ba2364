/*
 * Wraps a pattern-search tool and switches between two back ends by m_nImageLibraryType. Type 0
 * drives a QilDll search tool addressed by m_toolId. Type 1 drives the HikBase FastPatten object,
 * with a locally cached ROI. Callers set the training geometry (pattern shape, train rectangle,
 * origin), the search limits (angle, scale, score, count, timeout) and a training image, then call
 * Train, run a search and read or draw results through GetResultsCount, GetResult and
 * ShowResultInDisplay. The settings, extend-mode flags, training image and edge contour can be
 * written to a binary recipe file and read back, and a load ends with a retrain. The extend-mode
 * booleans are kept in step with the bitmask m_nExtendMode, which is the form that goes into the
 * file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using LorroviaTool;
using HikBase;

namespace PelviLio
{
    /// <summary>
    /// Owns the native search-tool handle in m_toolId, which Dispose or the finalizer frees. Uses a
    /// FastPatten instance that is assigned from outside. The search parameters are not cached
    /// here: every get or set asks the active back end. The extend-mode flags, optimize settings,
    /// cut-check scales and light-parameter name are held only in fields, and reach the back ends
    /// only through the recipe file.
    /// </summary>
    public class QilSearchPatternTool : IDisposable
    {
        /// <summary>
        /// These numeric values are cast to int for QIL_SearchToolSetPatternParam and are stored in
        /// recipe files through SearchToolPatternParam. Renumbering them would change what the
        /// native tool and stored recipes see. For library type 1, SetPatternParam maps Edge,
        /// Circle and Cross to FastPatten codes 0, 1 and 2.
        /// </summary>
        public enum QilPatternType
        {
            Circle = 0,
            Cross = 1,
            Rectangle = 2,
            Edge = 10,
        }

        /// <summary>
        /// The first four members use the same numbers as QilPatternType. A cast between the two
        /// enums therefore keeps the meaning of Circle, Cross, Rectangle and Edge. The extra
        /// members start at 1000 and cannot collide with the base values.
        /// </summary>
        public enum QilPatternType_Extend
        {
            Circle = 0,
            Cross = 1,
            Rectangle = 2,
            Edge = 10,
            Circle_Extend = 1000,
            Line = 1010,
            CutLineCheck = 1011,
            EdgeThenBlob = 1020,
            //扩展边沿只能通过Set,Get设置，不能跟随配方存取
            //那些用配方参数设置的参数在扩展边沿模式下请参考配方参数的注解指南
        }

        /// <summary>
        /// Native tool handle. 0 means no tool: either the constructor skipped creation or Dispose
        /// already freed it. SaveParamToFile and LoadParamFromFile return false on 0, and
        /// SetInputImage and GetInputImage do nothing. It is reset to 0 after freeing, so the free
        /// happens only once.
        /// </summary>
        private QIL_ID m_toolId = 0;
        /// <summary>
        /// Backing field for EnabelAffineRect. It starts true and is only stored and returned here.
        /// </summary>
        private bool m_bEnabelAffineRect = true;
        /// <summary>
        /// Every library-type-1 branch dereferences this field, and this class never assigns it.
        /// The owner must set it before m_nImageLibraryType becomes 1, or those branches throw
        /// NullReferenceException. LoadImage, LoadTrainImage, SetMatchParam and GetTrainedPoint use
        /// it whatever the library type is.
        /// </summary>
        public HikBase.FastPatten _FastPatten;
        /// <summary>
        /// ROI cache for library type 1. SetTrainRect and SetPatternParam write it, and
        /// GetTrainRect and GetTrainRealRect read it. SetTrainRect keeps the corner and centre
        /// fields consistent. The Edge branch of SetPatternParam derives the corner from the centre
        /// already stored. Incoming doubles are narrowed to float here.
        /// </summary>
        private HikBase.HikBase.ROI_Patten RoiPattenParam = new HikBase.HikBase.ROI_Patten(0);

        /// <summary>
        /// Selects the back end: 0 for the native tool, 1 for FastPatten. For any other value, the
        /// branching getters return their zero-initialised locals and the branching setters do
        /// nothing. SearchSpeed, SearchAcuracy, the ModelSet properties, the GetResultMap methods,
        /// the edge-contour and affine-rect methods, and Run use the native tool for every value.
        /// </summary>
        public int m_nImageLibraryType { get; set; }

        /// <summary>
        /// Passes the path straight to FastPatten and returns its success flag. It does not check
        /// m_nImageLibraryType, so it needs _FastPatten set even for library type 0.
        /// </summary>
        public bool LoadImage(string path)
        {
            return _FastPatten.LoadImage(path);
        }
        /// <summary>
        /// Buffer overload of LoadImage. strErr is passed by reference to LoadImageByBuffer, so the
        /// caller receives whatever text FastPatten writes into it.
        /// </summary>
        public bool LoadImage(byte[] buffer, uint nWidth, uint nHeight, ref string strErr)
        {
            return _FastPatten.LoadImageByBuffer(buffer, nWidth, nHeight,ref strErr);
        }
        /// <summary>
        /// The error text goes into a local that is discarded, so the caller sees only the returned
        /// bool.
        /// </summary>
        public bool LoadTrainImage(string ImagePath)
        {
            string strErr = "";
            return _FastPatten.LoadTrainImage(ImagePath, ref strErr);
        }
        /// <summary>
        /// Parameterless forward to FastPatten. LoadParamFromFile instead calls the overload that
        /// takes explicit limits read from the file.
        /// </summary>
        public void SetMatchParam()
        {
            _FastPatten.SetMatchParam();
        }

        /// <summary>
        /// Writes an image to a fixed file in the application's startup folder: Train.bmp for
        /// imageType 0, Match.bmp for 1. For any other imageType the file name stays empty.
        /// SetTrainImage relies on the Train.bmp written here, because GetTrainImage reads that
        /// file back for library type 1.
        /// </summary>
        public void SaveImageToFile(QIL_ID imageTrain, int imageType)
        {
            string filename = "";
            if(imageType == 0)
            {
                filename = Application.StartupPath + "\\Train.bmp";
            }
            else if(imageType == 1)
            {
                filename = Application.StartupPath + "\\Match.bmp";
            }
            QilDll.QIL_SaveImageToBmpFile(imageTrain, filename);
            // The image is freed right after saving. A handle the caller passes in is no longer
            // valid once this method returns.
            QilDll.QIL_FreeImage(imageTrain);
        }

        /// <summary>
        /// Copies the FastPatten trained outline into a QIL_POINTF array. Entry i takes x from
        /// m_TrainedOutLine[i][0] and y from [1]. An empty outline yields an empty array. fCoarse
        /// is copied from m_fCoarse before the loop.
        /// </summary>
        public QilDll.QIL_POINTF[] GetTrainedPoint(out float fCoarse)
        {
            fCoarse = _FastPatten.m_fCoarse;
            int count = _FastPatten.m_TrainedOutLine.Count;
            QilDll.QIL_POINTF[] qilPoint = new QilDll.QIL_POINTF[count];
            for(int i = 0; i < count; i++)
            {
                qilPoint[i].x = _FastPatten.m_TrainedOutLine[i][0];
                qilPoint[i].y = _FastPatten.m_TrainedOutLine[i][1];
            }
            return qilPoint;
        }

        /// <summary>
        /// Creates the native tool only when QilDll.IsEnable() returns true. Otherwise m_toolId
        /// stays 0 and the save, load and input-image methods become no-ops or return false.
        /// FastPatten is not created here.
        /// </summary>
        public QilSearchPatternTool()
        {
            if(QilDll.IsEnable())
            {
                QilDll.QIL_CreateSearchTool(ref m_toolId);
            }
        }

        /// <summary>
        /// Raw native handle for callers that call QilDll directly. It is 0 when the tool was never
        /// created or has been disposed.
        /// </summary>
        public QIL_ID ToolId
        {
            get { return m_toolId; }
        }

        public bool EnabelAffineRect
        {
            get { return m_bEnabelAffineRect; }
            set { m_bEnabelAffineRect = value; }
        }
        //---------------------------------------------------------------
        //以下参数与扩展边沿模式无关
        //以下函数与扩展边沿无关，可通过Get、Get函数获取、设置
        //也可以通过加载工具参数配方文件来获取、设置这些工具参数
        //-----------------------------------------------------
        //最小搜索角度
        public double MinSearchAngle
        {
            // For type 0, one QIL_SearchToolGetParam2 call fills all nine search values and only
            // the minimum angle is returned. For type 1, the value comes from
            // FastPatten.AngleStart. Because all locals start at 0, an unknown library type
            // returns 0.
            get
            {
                int nMaxSearchCount = 0;
                double fMinAngle = 0; double fMaxAngle = 0;
                double fMinScale = 0; double fMaxScale = 0;
                double fMinScore = 0;
                int nSearchSpeed = 0, nSearchAcuracy = 0, nSearchOutTime = 0;
                if (m_nImageLibraryType == 0)
                {
                    QilDll.QIL_SearchToolGetParam2(m_toolId,
                                                            ref nMaxSearchCount,
                                                            ref fMinAngle,
                                                            ref fMaxAngle,
                                                            ref fMinScale,
                                                            ref fMaxScale,
                                                            ref fMinScore,
                                                            ref nSearchSpeed,
                                                            ref nSearchAcuracy,
                                                            ref nSearchOutTime);
                }
                else if (m_nImageLibraryType == 1)
                {
                    fMinAngle = _FastPatten.AngleStart;
                }
                return fMinAngle;
            }
            // Read-modify-write. QIL_SearchToolSetParam2 takes all nine values at once, so the
            // setter first fetches the current set and changes only the minimum angle. Writing
            // without the fetch would reset the count, scales, score, speed, accuracy and timeout
            // to the local initial values. Every Param2, Param3 and Param4 setter below follows
            // this pattern.
            set
            {
                int nMaxSearchCount = 0;
                double fMinAngle = 0; double fMaxAngle = 0;
                double fMinScale = 0; double fMaxScale = 0;
                double fMinScore = 0;
                int nSearchSpeed = 0, nSearchAcuracy = 0, nSearchOutTime = 3000;
                if (m_nImageLibraryType == 0)
                {
                    QilDll.QIL_SearchToolGetParam2(m_toolId,
                                                             ref nMaxSearchCount,
                                                             ref fMinAngle,
                                                             ref fMaxAngle,
                                                             ref fMinScale,
                                                             ref fMaxScale,
                                                             ref fMinScore,
                                                             ref nSearchSpeed,
                                                             ref nSearchAcuracy,
                                                             ref nSearchOutTime);
                    fMinAngle = value;
                    QilDll.QIL_SearchToolSetParam2(m_toolId,
                                                             nMaxSearchCount,
                                                             fMinAngle,
                                                             fMaxAngle,
                                                             fMinScale,
                                                             fMaxScale,
                                                             fMinScore,
                                                             nSearchSpeed,
                                                             nSearchAcuracy,
                                                             nSearchOutTime);
                }
                else if (m_nImageLibraryType == 1)
                {
                    // FastPatten keeps angles as int, and the cast truncates toward zero. For
                    // example, 12.9 is stored as 12 and -12.9 as -12, and the getter then returns
                    // 12 or -12.
                    _FastPatten.AngleStart = (int)value;
                }
            }
        }
        //最大搜索角度
        public double MaxSearchAngle
        {
            // Same read path as MinSearchAngle, returning the maximum angle. Type 1 reads
            // AngleEnd, which is an int, so fractional values set earlier come back truncated.
            get
            {
                int nMaxSearchCount = 0;
                double fMinAngle = 0; double fMaxAngle = 0;
                double fMinScale = 0; double fMaxScale = 0;
                double fMinScore = 0;
                int nSearchSpeed = 0, nSearchAcuracy = 0, nSearchOutTime = 0;
                if (m_nImageLibraryType == 0)
                {
                    QilDll.QIL_SearchToolGetParam2(m_toolId,
                                                            ref nMaxSearchCount,
                                                            ref fMinAngle,
                                                            ref fMaxAngle,
                                                            ref fMinScale,
                                                            ref fMaxScale,
                                                            ref fMinScore,
                                                            ref nSearchSpeed,
                                                            ref nSearchAcuracy,
                                                            ref nSearchOutTime);
                }
                else if (m_nImageLibraryType == 1)
                {
                    fMaxAngle = _FastPatten.AngleEnd;
                }
                return fMaxAngle;
            }
            // Fetches all nine values, replaces the maximum angle and writes all nine back, so the
            // other limits keep their current values.
            set
            {
                int nMaxSearchCount = 0;
                double fMinAngle = 0; double fMaxAngle = 0;
                double fMinScale = 0; double fMaxScale = 0;
                double fMinScore = 0;
                int nSearchSpeed = 0, nSearchAcuracy = 0, nSearchOutTime = 0;
                if (m_nImageLibraryType == 0)
                {
                    QilDll.QIL_SearchToolGetParam2(m_toolId,
                                                     ref nMaxSearchCount,
                                                     ref fMinAngle,
                                                     ref fMaxAngle,
                                                     ref fMinScale,
                                                     ref fMaxScale,
                                                     ref fMinScore,
                                                     ref nSearchSpeed,
                                                     ref nSearchAcuracy,
                                                     ref nSearchOutTime);
                    fMaxAngle = value;
                    QilDll.QIL_SearchToolSetParam2(m_toolId,
                                                     nMaxSearchCount,
                                                     fMinAngle,
                                                     fMaxAngle,
                                                     fMinScale,
                                                     fMaxScale,
                                                     fMinScore,
                                                     nSearchSpeed,
                                                     nSearchAcuracy,
                                                     nSearchOutTime);
                }
                else if (m_nImageLibraryType == 1)
                {
                    // Truncating cast, as in MinSearchAngle: a value of 179.5 is stored as 179.
                    _FastPatten.AngleEnd = (int)value;
                }
            }
        }
        //最大搜素倍率
        public double MaxSearchScale
        {
            // Type 1 stores the scale as a factor, and this getter reports it as a percentage. For
            // example, a ScaleEnd of 1.2 returns 120. Type 0 returns whatever the native tool
            // reports, without conversion.
            get
            {
                int nMaxSearchCount = 0;
                double fMinAngle = 0; double fMaxAngle = 0;
                double fMinScale = 0; double fMaxScale = 0;
                double fMinScore = 0;
                int nSearchSpeed = 0, nSearchAcuracy = 0, nSearchOutTime = 0;
                if (m_nImageLibraryType == 0)
                {
                    QilDll.QIL_SearchToolGetParam2(m_toolId,
                                             ref nMaxSearchCount,
                                             ref fMinAngle,
                                             ref fMaxAngle,
                                             ref fMinScale,
                                             ref fMaxScale,
                                             ref fMinScore,
                                             ref nSearchSpeed,
                                             ref nSearchAcuracy,
                                             ref nSearchOutTime);
                }
                else if (m_nImageLibraryType == 1)
                {
                    fMaxScale = _FastPatten.ScaleEnd * 100;
                }
                return fMaxScale;
            }
            // Fetches the current nine values before writing, so changing the maximum scale leaves
            // the angles, score and count unchanged.
            set
            {
                int nMaxSearchCount = 0;
                double fMinAngle = 0; double fMaxAngle = 0;
                double fMinScale = 0; double fMaxScale = 0;
                double fMinScore = 0;
                int nSearchSpeed = 0, nSearchAcuracy = 0, nSearchOutTime = 0;
                if (m_nImageLibraryType == 0)
                {
                    QilDll.QIL_SearchToolGetParam2(m_toolId,
                                            ref nMaxSearchCount,
                                            ref fMinAngle,
                                            ref fMaxAngle,
                                            ref fMinScale,
                                            ref fMaxScale,
                                            ref fMinScore,
                                            ref nSearchSpeed,
                                            ref nSearchAcuracy,
                                            ref nSearchOutTime);
                    fMaxScale = value;
                    QilDll.QIL_SearchToolSetParam2(m_toolId,
                                            nMaxSearchCount,
                                            fMinAngle,
                                            fMaxAngle,
                                            fMinScale,
                                            fMaxScale,
                                            fMinScore,
                                            nSearchSpeed,
                                            nSearchAcuracy,
                                            nSearchOutTime);
                }
                else if (m_nImageLibraryType == 1)
                {
                    // Converts a percentage back to a factor with float division. For example, 120
                    // becomes 1.2f and 85 becomes 0.85f.
                    _FastPatten.ScaleEnd = (float)value / 100;
                }
            }
        }
        //最小搜素倍率
        public double MinSearchScale
        {
            // Minimum-scale counterpart of MaxSearchScale. Type 1 multiplies ScaleStart by 100, so
            // a ScaleStart of 0.8 reads as 80.
            get
            {
                int nMaxSearchCount = 0;
                double fMinAngle = 0; double fMaxAngle = 0;
                double fMinScale = 0; double fMaxScale = 0;
                double fMinScore = 0;
                int nSearchSpeed = 0, nSearchAcuracy = 0, nSearchOutTime = 0;
                if (m_nImageLibraryType == 0)
                {
                    QilDll.QIL_SearchToolGetParam2(m_toolId,
                                                            ref nMaxSearchCount,
                                                            ref fMinAngle,
                                                            ref fMaxAngle,
                                                            ref fMinScale,
                                                            ref fMaxScale,
                                                            ref fMinScore,
                                                            ref nSearchSpeed,
                                                            ref nSearchAcuracy,
                                                            ref nSearchOutTime);
                }
                else if (m_nImageLibraryType == 1)
                {
                    fMinScale = _FastPatten.ScaleStart * 100;
                }
                return fMinScale;
            }
            // Read-modify-write through Param2, like the other scale setter.
            set
            {
                int nMaxSearchCount = 0;
                double fMinAngle = 0; double fMaxAngle = 0;
                double fMinScale = 0; double fMaxScale = 0;
                double fMinScore = 0;
                int nSearchSpeed = 0, nSearchAcuracy = 0, nSearchOutTime = 0;
                if (m_nImageLibraryType == 0)
                {
                    QilDll.QIL_SearchToolGetParam2(m_toolId,
                                                            ref nMaxSearchCount,
                                                            ref fMinAngle,
                                                            ref fMaxAngle,
                                                            ref fMinScale,
                                                            ref fMaxScale,
                                                            ref fMinScore,
                                                            ref nSearchSpeed,
                                                            ref nSearchAcuracy,
                                                            ref nSearchOutTime);
                    fMinScale = value;
                    QilDll.QIL_SearchToolSetParam2(m_toolId,
                                                            nMaxSearchCount,
                                                            fMinAngle,
                                                            fMaxAngle,
                                                            fMinScale,
                                                            fMaxScale,
                                                            fMinScore,
                                                            nSearchSpeed,
                                                            nSearchAcuracy,
                                                            nSearchOutTime);
                }
                else if (m_nImageLibraryType == 1)
                {
                    // Percentage to factor. For example, 80 becomes 0.8f in ScaleStart.
                    _FastPatten.ScaleStart = (float)value / 100;
                }
            }
        }

        //最大搜素数目
        public int MaxSearchCount
        {
            // Returns the match-count limit: from the native tool for type 0, from MaxMatchNum for
            // type 1. Run reads and writes this property in only-one mode, so both back ends are
            // affected through it.
            get
            {
                int nMaxSearchCount = 0;
                double fMinAngle = 0; double fMaxAngle = 0;
                double fMinScale = 0; double fMaxScale = 0;
                double fMinScore = 0;
                int nSearchSpeed = 0, nSearchAcuracy = 0, nSearchOutTime = 0;
                if (m_nImageLibraryType == 0)
                {
                    QilDll.QIL_SearchToolGetParam2(m_toolId,
                                             ref nMaxSearchCount,
                                             ref fMinAngle,
                                             ref fMaxAngle,
                                             ref fMinScale,
                                             ref fMaxScale,
                                             ref fMinScore,
                                             ref nSearchSpeed,
                                             ref nSearchAcuracy,
                                             ref nSearchOutTime);
                }
                else if (m_nImageLibraryType == 1)
                {
                    nMaxSearchCount = _FastPatten.MaxMatchNum;
                }
                return nMaxSearchCount;
            }
            // The setter fetches and rewrites the full Param2 set for type 0. For type 1 it
            // assigns MaxMatchNum directly.
            set
            {
                int nMaxSearchCount = 0;
                double fMinAngle = 0; double fMaxAngle = 0;
                double fMinScale = 0; double fMaxScale = 0;
                double fMinScore = 0;
                int nSearchSpeed = 0, nSearchAcuracy = 0, nSearchOutTime = 0;
                if (m_nImageLibraryType == 0)
                {
                    QilDll.QIL_SearchToolGetParam2(m_toolId,
                                                     ref nMaxSearchCount,
                                                     ref fMinAngle,
                                                     ref fMaxAngle,
                                                     ref fMinScale,
                                                     ref fMaxScale,
                                                     ref fMinScore,
                                                     ref nSearchSpeed,
                                                     ref nSearchAcuracy,
                                                     ref nSearchOutTime);
                    nMaxSearchCount = value;
                    QilDll.QIL_SearchToolSetParam2(m_toolId,
                                                     nMaxSearchCount,
                                                     fMinAngle,
                                                     fMaxAngle,
                                                     fMinScale,
                                                     fMaxScale,
                                                     fMinScore,
                                                     nSearchSpeed,
                                                     nSearchAcuracy,
                                                     nSearchOutTime);
                }
                else if (m_nImageLibraryType == 1)
                {
                    _FastPatten.MaxMatchNum = value;
                }
            }
        }
        //---------------------------------------------------------------
        //以下函数与扩展边沿无关，可通过Get、Get函数获取、设置
        //也可以通过加载工具参数配方文件来获取、设置这些工具参数
        //-----------------------------------------------------
        public int ModelSetSmoothness
        {
            // Always uses the native tool through QIL_SearchToolGetParam3, with no branch on
            // library type. Param3 adds smoothness and gap continuity to the nine basic values.
            // SaveParamToFile reads this property after filling its header.
            get
            {
                int nModelSetSmoothness = 50;
                int nModelSetGapContinuty = 0;
                int nMaxSearchCount = 0;
                double fMinAngle = 0;
                double fMaxAngle = 0;
                double fMinScale = 0;
                double fMaxScale = 0;
                double fMinScore = 0;
                int nSearchSpeed = 0;
                int nSearchAcuracy = 0;
                int nSearchOutTime = 0;
                QilDll.QIL_ERR retVal = QilDll.QIL_SearchToolGetParam3(m_toolId,
                               ref nMaxSearchCount,
                               ref fMinAngle,
                               ref fMaxAngle,
                               ref fMinScale,
                               ref fMaxScale,
                               ref fMinScore,
                               ref nSearchSpeed,
                               ref nSearchAcuracy,
                               ref nSearchOutTime,
                               ref nModelSetSmoothness,
                               ref nModelSetGapContinuty);
                return nModelSetSmoothness;
            }

            // Read-modify-write over all eleven Param3 values, so changing smoothness does not
            // reset the basic search limits.
            set
            {
                int nModelSetSmoothness = 50;
                int nModelSetGapContinuty = 0;
                int nMaxSearchCount = 0;
                double fMinAngle = 0;
                double fMaxAngle = 0;
                double fMinScale = 0;
                double fMaxScale = 0;
                double fMinScore = 0;
                int nSearchSpeed = 0;
                int nSearchAcuracy = 0;
                int nSearchOutTime = 0;
                QilDll.QIL_ERR retVal = QilDll.QIL_SearchToolGetParam3(m_toolId,
                               ref nMaxSearchCount,
                               ref fMinAngle,
                               ref fMaxAngle,
                               ref fMinScale,
                               ref fMaxScale,
                               ref fMinScore,
                               ref nSearchSpeed,
                               ref nSearchAcuracy,
                               ref nSearchOutTime,
                               ref nModelSetSmoothness,
                               ref nModelSetGapContinuty);

                nModelSetSmoothness = value;
                retVal = QilDll.QIL_SearchToolSetParam3(m_toolId,
                              nMaxSearchCount,
                              fMinAngle,
                              fMaxAngle,
                              fMinScale,
                              fMaxScale,
                              fMinScore,
                              nSearchSpeed,
                              nSearchAcuracy,
                              nSearchOutTime,
                              nModelSetSmoothness,
                              nModelSetGapContinuty);
            }
        }
        /// <summary>
        /// Reads the same Param3 set as ModelSetSmoothness and returns the gap-continuity value. It
        /// is native-only for every library type.
        /// </summary>
        public int ModelSetGapContinuty
        {
            get
            {
                int nModelSetSmoothness = 50;
                int nModelSetGapContinuty = 0;
                int nMaxSearchCount = 0;
                double fMinAngle = 0;
                double fMaxAngle = 0;
                double fMinScale = 0;
                double fMaxScale = 0;
                double fMinScore = 0;
                int nSearchSpeed = 0;
                int nSearchAcuracy = 0;
                int nSearchOutTime = 0;
                QilDll.QIL_ERR retVal = QilDll.QIL_SearchToolGetParam3(m_toolId,
                               ref nMaxSearchCount,
                               ref fMinAngle,
                               ref fMaxAngle,
                               ref fMinScale,
                               ref fMaxScale,
                               ref fMinScore,
                               ref nSearchSpeed,
                               ref nSearchAcuracy,
                               ref nSearchOutTime,
                               ref nModelSetSmoothness,
                               ref nModelSetGapContinuty);
                return nModelSetGapContinuty;
            }
            // Fetches the eleven Param3 values, replaces gap continuity and writes them all back.
            set
            {
                int nModelSetSmoothness = 50;
                int nModelSetGapContinuty = 0;
                int nMaxSearchCount = 0;
                double fMinAngle = 0;
                double fMaxAngle = 0;
                double fMinScale = 0;
                double fMaxScale = 0;
                double fMinScore = 0;
                int nSearchSpeed = 0;
                int nSearchAcuracy = 0;
                int nSearchOutTime = 0;
                QilDll.QIL_ERR retVal = QilDll.QIL_SearchToolGetParam3(m_toolId,
                               ref nMaxSearchCount,
                               ref fMinAngle,
                               ref fMaxAngle,
                               ref fMinScale,
                               ref fMaxScale,
                               ref fMinScore,
                               ref nSearchSpeed,
                               ref nSearchAcuracy,
                               ref nSearchOutTime,
                               ref nModelSetSmoothness,
                               ref nModelSetGapContinuty);
                nModelSetGapContinuty = value;
                retVal = QilDll.QIL_SearchToolSetParam3(m_toolId,
                              nMaxSearchCount,
                              fMinAngle,
                              fMaxAngle,
                              fMinScale,
                              fMaxScale,
                              fMinScore,
                              nSearchSpeed,
                              nSearchAcuracy,
                              nSearchOutTime,
                              nModelSetSmoothness,
                              nModelSetGapContinuty);
            }
        }
        /// <summary>
        /// Param4 extends Param3 with a twelfth value, the gap distance, so this pair of calls is
        /// needed to reach it. SaveParamToFile and LoadParamFromFile move the full Param4 set in
        /// one call.
        /// </summary>
        public int ModelSetGapDis
        {
            get
            {
                int nModelSetSmoothness = 50;
                int nModelSetGapContinuty = 0;
                int nModelSetGapDis = 0;
                int nMaxSearchCount = 0;
                double fMinAngle = 0;
                double fMaxAngle = 0;
                double fMinScale = 0;
                double fMaxScale = 0;
                double fMinScore = 0;
                int nSearchSpeed = 0;
                int nSearchAcuracy = 0;
                int nSearchOutTime = 0;
                QilDll.QIL_ERR retVal = QilDll.QIL_SearchToolGetParam4(m_toolId,
                                                                        ref nMaxSearchCount,
                                                                        ref fMinAngle,
                                                                        ref fMaxAngle,
                                                                        ref fMinScale,
                                                                        ref fMaxScale,
                                                                        ref fMinScore,
                                                                        ref nSearchSpeed,
                                                                        ref nSearchAcuracy,
                                                                        ref nSearchOutTime,
                                                                        ref nModelSetSmoothness,
                                                                        ref nModelSetGapContinuty,
                                                                        ref nModelSetGapDis);
                return nModelSetGapDis;
            }
            // Read-modify-write over all twelve Param4 values.
            set
            {
                int nModelSetSmoothness = 50;
                int nModelSetGapContinuty = 0;
                int nModelSetGapDis = 0;
                int nMaxSearchCount = 0;
                double fMinAngle = 0;
                double fMaxAngle = 0;
                double fMinScale = 0;
                double fMaxScale = 0;
                double fMinScore = 0;
                int nSearchSpeed = 0;
                int nSearchAcuracy = 0;
                int nSearchOutTime = 0;
                QilDll.QIL_ERR retVal = QilDll.QIL_SearchToolGetParam4(m_toolId,
                                                                        ref nMaxSearchCount,
                                                                        ref fMinAngle,
                                                                        ref fMaxAngle,
                                                                        ref fMinScale,
                                                                        ref fMaxScale,
                                                                        ref fMinScore,
                                                                        ref nSearchSpeed,
                                                                        ref nSearchAcuracy,
                                                                        ref nSearchOutTime,
                                                                        ref nModelSetSmoothness,
                                                                        ref nModelSetGapContinuty,
                                                                        ref nModelSetGapDis);
                nModelSetGapDis = value;
                retVal = QilDll.QIL_SearchToolSetParam4(m_toolId,
                                                                   nMaxSearchCount,
                                                                   fMinAngle,
                                                                   fMaxAngle,
                                                                   fMinScale,
                                                                   fMaxScale,
                                                                   fMinScore,
                                                                   nSearchSpeed,
                                                                   nSearchAcuracy,
                                                                   nSearchOutTime,
                                                                   nModelSetSmoothness,
                                                                   nModelSetGapContinuty,
                                                                   nModelSetGapDis);
            }
        }
        /// <summary>
        /// Type 0 reads the timeout from the Param3 set. Type 1 reads FastPatten.TimeOut. Other
        /// library types return 0.
        /// </summary>
        public int SearchOutTime
        {
            get
            {
                int nModelSetSmoothness = 50;
                int nModelSetGapContinuty = 0;
                int nMaxSearchCount = 0;
                double fMinAngle = 0;
                double fMaxAngle = 0;
                double fMinScale = 0;
                double fMaxScale = 0;
                double fMinScore = 0;
                int nSearchSpeed = 0;
                int nSearchAcuracy = 0;
                int nSearchOutTime = 0;
                if (m_nImageLibraryType == 0)
                {
                    QilDll.QIL_ERR retVal = QilDll.QIL_SearchToolGetParam3(m_toolId,
                                   ref nMaxSearchCount,
                                   ref fMinAngle,
                                   ref fMaxAngle,
                                   ref fMinScale,
                                   ref fMaxScale,
                                   ref fMinScore,
                                   ref nSearchSpeed,
                                   ref nSearchAcuracy,
                                   ref nSearchOutTime,
                                   ref nModelSetSmoothness,
                                   ref nModelSetGapContinuty);
                }
                else if (m_nImageLibraryType == 1)
                {
                    nSearchOutTime = _FastPatten.TimeOut;
                }
                return nSearchOutTime;
            }
            // Type 0 fetches and rewrites all eleven Param3 values with only the timeout changed.
            // Type 1 assigns TimeOut directly.
            set
            {
                int nModelSetSmoothness = 50;
                int nModelSetGapContinuty = 0;
                int nMaxSearchCount = 0;
                double fMinAngle = 0;
                double fMaxAngle = 0;
                double fMinScale = 0;
                double fMaxScale = 0;
                double fMinScore = 0;
                int nSearchSpeed = 0;
                int nSearchAcuracy = 0;
                int nSearchOutTime = 0;
                if (m_nImageLibraryType == 0)
                {
                    QilDll.QIL_ERR retVal = QilDll.QIL_SearchToolGetParam3(m_toolId,
                                ref nMaxSearchCount,
                                ref fMinAngle,
                                ref fMaxAngle,
                                ref fMinScale,
                                ref fMaxScale,
                                ref fMinScore,
                                ref nSearchSpeed,
                                ref nSearchAcuracy,
                                ref nSearchOutTime,
                                ref nModelSetSmoothness,
                                ref nModelSetGapContinuty);
                    nSearchOutTime = value;
                    retVal = QilDll.QIL_SearchToolSetParam3(m_toolId,
                               nMaxSearchCount,
                               fMinAngle,
                               fMaxAngle,
                               fMinScale,
                               fMaxScale,
                               fMinScore,
                               nSearchSpeed,
                               nSearchAcuracy,
                               nSearchOutTime,
                               nModelSetSmoothness,
                               nModelSetGapContinuty);
                }
                else if (m_nImageLibraryType == 1)
                {
                    _FastPatten.TimeOut = value;
                }
            }
        }
        //最小搜素 分数
        public double MinSearchScore
        {
            // Type 1 keeps the score as a fraction and reports it as a percentage. For example, a
            // MinScore of 0.7 reads as 70.
            get
            {
                int nMaxSearchCount = 0;
                double fMinAngle = 0;
                double fMaxAngle = 0;
                double fMinScale = 0;
                double fMaxScale = 0;
                double fMinScore = 0;
                int nSearchSpeed = 0;
                int nSearchAcuracy = 0;
                int nSearchOutTime = 0;
                if (m_nImageLibraryType == 0)
                {
                    QilDll.QIL_SearchToolGetParam2(m_toolId,
                                                        ref nMaxSearchCount,
                                                        ref fMinAngle,
                                                        ref fMaxAngle,
                                                        ref fMinScale,
                                                        ref fMaxScale,
                                                        ref fMinScore,
                                                        ref nSearchSpeed,
                                                        ref nSearchAcuracy,
                                                        ref nSearchOutTime);
                }
                else if (m_nImageLibraryType == 1)
                {
                    fMinScore = _FastPatten.MinScore * 100;
                }

                return fMinScore;
            }
            // Read-modify-write through Param2 for type 0.
            set
            {
                int nMaxSearchCount = 0;
                double fMinAngle = 0;
                double fMaxAngle = 0;
                double fMinScale = 0;
                double fMaxScale = 0;
                double fMinScore = 0;
                int nSearchSpeed = 0;
                int nSearchAcuracy = 0;
                int nSearchOutTime = 0;
                if (m_nImageLibraryType == 0)
                {
                    QilDll.QIL_SearchToolGetParam2(m_toolId,
                                                        ref nMaxSearchCount,
                                                        ref fMinAngle,
                                                        ref fMaxAngle,
                                                        ref fMinScale,
                                                        ref fMaxScale,
                                                        ref fMinScore,
                                                        ref nSearchSpeed,
                                                        ref nSearchAcuracy,
                                                        ref nSearchOutTime);

                    fMinScore = value;

                    QilDll.QIL_SearchToolSetParam2(m_toolId,
                                                        nMaxSearchCount,
                                                        fMinAngle,
                                                        fMaxAngle,
                                                        fMinScale,
                                                        fMaxScale,
                                                        fMinScore,
                                                        nSearchSpeed,
                                                        nSearchAcuracy,
                                                        nSearchOutTime);
                }
                else if (m_nImageLibraryType == 1)
                {
                    // Percentage to fraction. For example, 70 becomes 0.7f.
                    _FastPatten.MinScore = (float)value / 100;
                }
            }
        }

        //搜素速度
        public int SearchSpeed
        {
            // Native-only, with no branch on m_nImageLibraryType. With library type 1 it still
            // returns the native tool's value.
            get
            {
                int nMaxSearchCount = 0;
                double fMinAngle = 0;
                double fMaxAngle = 0;
                double fMinScale = 0;
                double fMaxScale = 0;
                double fMinScore = 0;
                int nSearchSpeed = 0;
                int nSearchAcuracy = 0;
                int nSearchOutTime = 0;
                QilDll.QIL_SearchToolGetParam2(m_toolId,
                 ref nMaxSearchCount,
                 ref fMinAngle,
                 ref fMaxAngle,
                 ref fMinScale,
                 ref fMaxScale,
                 ref fMinScore,
                 ref nSearchSpeed,
                 ref nSearchAcuracy,
                 ref nSearchOutTime);

                return nSearchSpeed;
            }
            // Fetches and rewrites the full Param2 set with only the speed changed, for every
            // library type.
            set
            {
                int nMaxSearchCount = 0;
                double fMinAngle = 0;
                double fMaxAngle = 0;
                double fMinScale = 0;
                double fMaxScale = 0;
                double fMinScore = 0;
                int nSearchSpeed = 0;
                int nSearchAcuracy = 0;
                int nSearchOutTime = 0;
                QilDll.QIL_SearchToolGetParam2(m_toolId,
                         ref nMaxSearchCount,
                         ref fMinAngle,
                         ref fMaxAngle,
                         ref fMinScale,
                         ref fMaxScale,
                         ref fMinScore,
                         ref nSearchSpeed,
                         ref nSearchAcuracy,
                         ref nSearchOutTime);

                nSearchSpeed = value;

                QilDll.QIL_SearchToolSetParam2(m_toolId,
                             nMaxSearchCount,
                             fMinAngle,
                             fMaxAngle,
                             fMinScale,
                             fMaxScale,
                             fMinScore,
                             nSearchSpeed,
                             nSearchAcuracy,
                             nSearchOutTime);
            }
        }

        //搜素精度
        public int SearchAcuracy
        {
            // Native-only, like SearchSpeed, returning the accuracy from the Param2 set.
            get
            {
                int nMaxSearchCount = 0;
                double fMinAngle = 0;
                double fMaxAngle = 0;
                double fMinScale = 0;
                double fMaxScale = 0;
                double fMinScore = 0;
                int nSearchSpeed = 0;
                int nSearchAcuracy = 0;
                int nSearchOutTime = 0;
                QilDll.QIL_SearchToolGetParam2(m_toolId,
                         ref nMaxSearchCount,
                         ref fMinAngle,
                         ref fMaxAngle,
                         ref fMinScale,
                         ref fMaxScale,
                         ref fMinScore,
                         ref nSearchSpeed,
                         ref nSearchAcuracy,
                         ref nSearchOutTime);

                return nSearchAcuracy;
            }
            // Read-modify-write of the Param2 set with only the accuracy replaced.
            set
            {
                int nMaxSearchCount = 0;
                double fMinAngle = 0;
                double fMaxAngle = 0;
                double fMinScale = 0;
                double fMaxScale = 0;
                double fMinScore = 0;
                int nSearchSpeed = 0;
                int nSearchAcuracy = 0;
                int nSearchOutTime = 0;
                QilDll.QIL_SearchToolGetParam2(m_toolId,
                                          ref nMaxSearchCount,
                                          ref fMinAngle,
                                          ref fMaxAngle,
                                          ref fMinScale,
                                          ref fMaxScale,
                                          ref fMinScore,
                                          ref nSearchSpeed,
                                          ref nSearchAcuracy,
                                          ref nSearchOutTime);

                nSearchAcuracy = value;

                QilDll.QIL_SearchToolSetParam2(m_toolId,
                                                nMaxSearchCount,
                                                fMinAngle,
                                                fMaxAngle,
                                                fMinScale,
                                                fMaxScale,
                                                fMinScore,
                                                nSearchSpeed,
                                                nSearchAcuracy,
                                                nSearchOutTime);
            }
        }
        //---------------------------------------------------------------
        //以下函数与扩展边沿无关，可通过Get、Get函数获取、设置
        //也可以通过加载工具参数配方文件来获取、设置这些工具参数
        //-----------------------------------------------------
        /// <summary>
        /// 扩展参数，当需要是模板区域内颜色为白色的目标时选择，其他模式不生效
        /// 即搜索区域内颜色为白色的目标
        /// </summary>
        private int m_nExtendMode = 0;
        /// <summary>
        /// m_nExtendMode holds the extend-mode flags as a bitmask, and the booleans below are the
        /// working copies. Each boolean has a bit: AimIsWhite 1, EnableOptimize 2, ModelIsExtend 4,
        /// FindLineMode 8, OnlyOneMode 16, EnBinary 32. SetExtendMode rebuilds the mask from the
        /// booleans, and GetExtendMode decodes the mask back into them.
        /// </summary>
        private bool m_bAimIsWhite = false;
        /// <summary>
        /// The flag constants are distinct powers of two so they can be combined with |. The mask
        /// is written into recipe files as nReserved1, so changing a value would misread existing
        /// files.
        /// </summary>
        public const int EXTEND_MODE_AIMISWHITE = 1;

        private bool m_bEnBinary = false;
        private bool m_bOnlyOneMode = false;
        private bool m_bFindLineMode = false;
        /// <summary>
        /// FindBlobMode has no bit in the mask. It is saved separately as fReserved3 of the pattern
        /// block, and only for Edge patterns.
        /// </summary>
        private bool m_bFindBlobMode = false;
        public const int EXTEND_MODE_OPTIMIZE = 2;
        public const int EXTEND_MODE_ISEXTEND = 4;
        public const int EXTEND_MODE_ISFINDLINE = 8;
        public const int EXTEND_MODE_ONLYONE = 16;
        public const int EXTEND_MODE_BINARY = 32;

        /// <summary>
        /// Pixel-statistics range, 0 to 127 by default. It is saved in fReserved1 and fReserved2
        /// only when FindBlobMode is on for an Edge pattern. The one-argument LoadParamFromFile
        /// restores it, truncated to int.
        /// </summary>
        public int m_nPixelStatisticsMin { get; set; } = 0;
        public int m_nPixelStatisticsMax { get; set; } = 127;

        /// <summary>
        /// Both flags are encoded in the mask, ModelIsExtend as bit 4 and EnableOptimize as bit 2.
        /// Loading a recipe replaces them through GetExtendMode.
        /// </summary>
        private bool m_bModelIsExtend = false;      //训练是否采用增强算法
        private bool m_bEnableOptimize = false;     //搜索是否采用优化算法
        /// <summary>
        /// Optimize settings are saved as nReserved2 and nReserved3 and restored on load. This
        /// class only stores them.
        /// </summary>
        private int m_nOptimizeMode = 1;
        private int m_nOptimizeCount = 1;

        /// <summary>
        /// Cut-check scales are saved in fReserved1 and fReserved2 only for Edge patterns with both
        /// ModelIsExtend and FindLineMode on. Blob mode writes the same two slots, and its values
        /// win when both apply.
        /// </summary>
        private double m_dCutCheckLinePartScale = 0.5;  //非核心部分缩放比例
        private double m_dCutCheckBasePartScale = 0.1;  //核心部分缩放比例
        //待检测的灰度值
        private string m_strLightParam = null;

        //---------------------------------------------------------------
        //只用在 OnlyOne模式中
        private int nUserSetMaxSearchCount = 0;
        //---------------------------------------------------------------
        
        #region 扩展边沿模型参数设置
        //用户可以在自己的窗口中设置参数状态
        /// <summary>
        /// 是否查找出现在训练区域内的待检测目标
        /// </summary>
        public bool AimIsWhite
        {
            get { return m_bAimIsWhite; }
            // Each flag setter re-encodes the mask at once. A save that follows therefore writes
            // the current combination without an explicit sync.
            set
            {
                m_bAimIsWhite = value;
                SetExtendMode();
            }
        }
        /// <summary>
        /// 是否根据训练区域像素灰度值分类
        /// </summary>
        public bool EnBinary
        {
            get { return m_bEnBinary; }
            // Same pattern as AimIsWhite: store the flag, then rebuild the bitmask, where EnBinary
            // is bit 32.
            set
            {
                m_bEnBinary = value;
                SetExtendMode();
            }
        }
        /// <summary>
        /// 是否只查找最匹配的一个目标
        /// </summary>
        public bool OnlyOneMode
        {
            get { return m_bOnlyOneMode; }
            // Stores the flag and rebuilds the mask. Run reads the field to decide whether to cap
            // the match count at 2.
            set
            {
                m_bOnlyOneMode = value;
                SetExtendMode();
            }
        }
        /// <summary>
        /// 查找只有直线的目标
        /// </summary>
        public bool FindLineMode
        {
            get { return m_bFindLineMode; }
            // Stores the flag and rebuilds the mask. For Edge patterns, line mode makes save and
            // load use the affine train rectangle and skip the edge contour.
            set
            {
                m_bFindLineMode = value;
                SetExtendMode();
            }
        }

        /// <summary>
        /// 查找最佳散斑轮廓
        /// </summary>
        public bool FindBlobMode
        {
            get { return m_bFindBlobMode; }
            // Only the field is set, with no SetExtendMode call, because the mask has no bit for
            // this mode.
            set
            {
                m_bFindBlobMode = value;
            }
        }
        ///// <summary>
        ///// 训练时是否采用增强算法
        ///// 当搜索目标部分需要对比度增强算法才能搜索到时需要选择
        ///// </summary>
        public bool ModelIsExtend
        {
            get { return m_bModelIsExtend; }
            // Stores the flag and rebuilds the mask. Together with FindLineMode it decides whether
            // the cut-check scales are saved.
            set
            {
                m_bModelIsExtend = value;
                SetExtendMode();
            }
        }
        ///// <summary>
        ///// 是否采用优化算法
        ///// 降低搜索轮廓点数目 默认采用优化算法
        ///// 目标是实体形状，可以降低轮廓点数，提高搜索速度
        ///// </summary>
        public bool EnableOptimize
        {
            get { return m_bEnableOptimize; }
            // Stores the flag and rebuilds the mask, where it is bit 2.
            set
            {
                m_bEnableOptimize = value;
                SetExtendMode();
            }
        }

        #endregion

        #region 明确的模式用来配置以下的信息

        /// <summary>
        /// Overwrites all six flag booleans from m_nExtendMode. Since the property setters always
        /// re-encode the mask, the two agree unless the mask was just loaded from a file. For
        /// example, a mask of 17 (1 + 16) sets AimIsWhite and OnlyOneMode and clears the other
        /// four.
        /// </summary>
        private void GetExtendMode()
        {
            if ((m_nExtendMode & EXTEND_MODE_AIMISWHITE) != 0)
            {
                m_bAimIsWhite = true;
            }
            else
            {
                m_bAimIsWhite = false;
            }

            if ((m_nExtendMode & EXTEND_MODE_OPTIMIZE) != 0)
            {
                m_bEnableOptimize = true;
            }
            else
            {
                m_bEnableOptimize = false;
            }

            if ((m_nExtendMode & EXTEND_MODE_ISEXTEND) != 0)
            {
                m_bModelIsExtend = true;
            }
            else
            {
                m_bModelIsExtend = false;
            }
            if ((m_nExtendMode & EXTEND_MODE_ISFINDLINE) != 0)
            {
                m_bFindLineMode = true;
            }
            else
            {
                m_bFindLineMode = false;
            }
            if ((m_nExtendMode & EXTEND_MODE_ONLYONE) != 0)
            {
                m_bOnlyOneMode = true;
            }
            else
            {
                m_bOnlyOneMode = false;
            }
            if ((m_nExtendMode & EXTEND_MODE_BINARY) != 0)
            {
                m_bEnBinary = true;
            }
            else
            {
                m_bEnBinary = false;
            }
        }

        /// <summary>
        /// Starts from 0 and ORs in one bit per true flag, so cleared flags drop out. For example,
        /// EnableOptimize plus FindLineMode gives 2 | 8 = 10.
        /// </summary>
        private void SetExtendMode()
        {
            m_nExtendMode = 0;
            if (m_bAimIsWhite)
            {
                m_nExtendMode |= EXTEND_MODE_AIMISWHITE;
            }
            if (m_bEnableOptimize)
            {
                m_nExtendMode |= EXTEND_MODE_OPTIMIZE;
            }
            if (m_bModelIsExtend)
            {
                m_nExtendMode |= EXTEND_MODE_ISEXTEND;
            }
            if (m_bFindLineMode)
            {
                m_nExtendMode |= EXTEND_MODE_ISFINDLINE;
            }
            if (m_bOnlyOneMode)
            {
                m_nExtendMode |= EXTEND_MODE_ONLYONE;
            }
            if (m_bEnBinary)
            {
                m_nExtendMode |= EXTEND_MODE_BINARY;
            }
        }

        #endregion

        #region 增强算法的待配置信息
        /// <summary>
        /// Plain stored value with no effect on either back end here. It only travels to and from
        /// the recipe file as nReserved2.
        /// </summary>
        public int OptimizeMode
        {
            get { return m_nOptimizeMode; }
            set { m_nOptimizeMode = value; }
        }
        /// <summary>
        /// Stored only, and saved and restored as nReserved3 of the pattern block.
        /// </summary>
        public int OptimizeCount
        {
            get { return m_nOptimizeCount; }
            set { m_nOptimizeCount = value; }
        }
        /// <summary>
        /// Stored only. It reaches the recipe file as fReserved2 under the condition described on
        /// its field.
        /// </summary>
        public double CutCheckLinePartScale
        {
            get { return m_dCutCheckLinePartScale; }
            set { m_dCutCheckLinePartScale = value; }
        }
        /// <summary>
        /// Stored only. It reaches the recipe file as fReserved1 under the same condition.
        /// </summary>
        public double CutCheckBasePartScale
        {
            get { return m_dCutCheckBasePartScale; }
            set { m_dCutCheckBasePartScale = value; }
        }
        /// <summary>
        /// Written into the header by SetLightParamFileName on save and replaced from the header on
        /// load. It starts null until one of those happens.
        /// </summary>
        public string LightParamName
        {
            get { return m_strLightParam; }
            set { m_strLightParam = value; }
        }
        #endregion
        #region 

        //训练特征
        public QilPatternType PatternType
        {
            // Read-only. It asks GetPatternParam for the shape, so the type-1 code mapping
            // applies. As a side effect it calls GetExtendMode, which resyncs the flag booleans
            // from the bitmask.
            get
            {
                QilPatternType nPatternType = QilPatternType.Circle;
                QilDll.QIL_POINTF ptBase = new QilDll.QIL_POINTF(); double dParam1 = 10; double dParam2 = 10; double dParam3 = 10; double dParam4 = 10;
                GetPatternParam(ref nPatternType, ref ptBase, ref dParam1, ref dParam2, ref dParam3, ref dParam4);
                GetExtendMode();
                return nPatternType;
            }
        }

        //获取结果数目
        public int GetResultsCount()
        {
            // Number of matches from the last search: native count for type 0, FastPatten count
            // for type 1, and 0 for other types. ShowResultInDisplay uses it as the upper bound
            // for the index.
            int nCount = 0;
            if (m_nImageLibraryType == 0)
            {
                QilDll.QIL_SearchToolGetResultsCount(m_toolId, ref nCount);
            }
            else if (m_nImageLibraryType == 1)
            {
                nCount = _FastPatten.GetResultsCount();
            }
            return nCount;
        }

        // 训练是否成功
        public bool IsTrained()
        {
            // Reports the training state of the active back end. It returns false for unknown
            // library types.
            bool bTrained = false;
            if (m_nImageLibraryType == 0)
            {
                QilDll.QIL_SearchToolIsTrained(m_toolId, ref bTrained);
            }
            else if (m_nImageLibraryType == 1)
            {
                bTrained = _FastPatten.IsTrained;
            }
            return bTrained;
        }

        // 设置特征
        public void SetPatternParam(
                                   QilPatternType nPatternType,                     //训练类型
                                   QilDll.QIL_POINTF ptBase,                        //参数基准原点
                                   double dParam1, double dParam2, double dParam3, double dParam4)
        {
            // Type 0 passes the shape (cast to int), origin and four parameters straight to the
            // native tool. Type 1 updates RoiPattenParam for the shape, sends it to FastPatten
            // with a shape code, and makes ptBase the draw origin. Rectangle and any other type
            // keep code 0 and leave the ROI unchanged.
            if (m_nImageLibraryType == 0)
            {
                QilDll.QIL_SearchToolSetPatternParam(m_toolId,
                                                    (int)nPatternType,
                                                    ptBase.x,
                                                    ptBase.y,
                                                    dParam1, dParam2, dParam3, dParam4);
            }
            else if (m_nImageLibraryType == 1)
            {
                byte PattenType = 0;
                // Edge keeps the centre already stored, normally set by SetTrainRect, and uses
                // ptBase only as the draw origin. With centre (100,80), dParam1 40 and dParam2 20,
                // the corner becomes (80,70). This is why loading calls SetTrainRect before
                // SetPatternParam.
                if (nPatternType == QilPatternType.Edge)
                {
                    PattenType = 0;
                    RoiPattenParam.m_fWidth = (float)dParam1;
                    RoiPattenParam.m_fHeight = (float)dParam2;
                    RoiPattenParam.m_fLeftX = RoiPattenParam.m_fCenterX - RoiPattenParam.m_fWidth / 2;
                    RoiPattenParam.m_fLeftY = RoiPattenParam.m_fCenterY - RoiPattenParam.m_fHeight / 2;
                }
                else if (nPatternType == QilPatternType.Circle)
                {
                    // Circle centres on ptBase with radius dParam1, and places the bounding corner
                    // one radius up and left. For example, centre (50,60) with radius 20 gives
                    // corner (30,40). Width and height are not touched, so GetTrainRect for type 1
                    // still returns the previous size.
                    RoiPattenParam.m_fCenterX = (float)ptBase.x;
                    RoiPattenParam.m_fCenterY = (float)ptBase.y;
                    PattenType = 1;
                    RoiPattenParam.m_fOuterRadius = (float)dParam1;
                    RoiPattenParam.m_fLeftX = RoiPattenParam.m_fCenterX - RoiPattenParam.m_fOuterRadius;
                    RoiPattenParam.m_fLeftY = RoiPattenParam.m_fCenterY - RoiPattenParam.m_fOuterRadius;
                    // Multiplying by 0 always gives an inner radius of 0, so the circle pattern is
                    // a solid disc rather than a ring.
                    RoiPattenParam.m_fInnerRadius = 0 * RoiPattenParam.m_fOuterRadius;
                }
                else if (nPatternType == QilPatternType.Cross)
                {
                    // Cross centres on ptBase. Overall width and height come from dParam1 and
                    // dParam2, and bar widths from dParam3 and dParam4. The corner fields are not
                    // recomputed here.
                    RoiPattenParam.m_fCenterX = (float)ptBase.x;
                    RoiPattenParam.m_fCenterY = (float)ptBase.y;
                    PattenType = 2;
                    RoiPattenParam.m_fWidth = (float)dParam1;
                    RoiPattenParam.m_fHeight = (float)dParam2;
                    RoiPattenParam.m_fCrossWidth = (float)dParam3;
                    RoiPattenParam.m_fCrossHeight = (float)dParam4;
                }
                _FastPatten.SetPattenParam(PattenType, RoiPattenParam);
                // Runs for every type-1 shape, including Edge, so ptBase always becomes the
                // FastPatten draw origin that GetPatternParam and GetTrainOrigin read back.
                _FastPatten.SetDrawOrigin((float)ptBase.x, (float)ptBase.y);
            }
        }

        //获取特征
        public void GetPatternParam(
                    ref QilPatternType nPatternType,                    //训练类型
                    ref QilDll.QIL_POINTF ptBase,                       //参数基准原点
                    ref double dParam1, ref double dParam2, ref double dParam3, ref double dParam4)
        {
            // Type 0 reads everything from the native tool. Type 1 reads the shape code and
            // parameters from FastPatten and the origin from its draw origin. For any other
            // library type the shape comes back as Circle (value 0), the origin as (0,0), and the
            // four parameters keep the caller's values.
            double ptOriginx = 0;
            double ptOriginy = 0;
            int nPatternType_int = 0;
            if (m_nImageLibraryType == 0)
            {
                QilDll.QIL_SearchToolGetPatternParam(m_toolId,
                                                        ref nPatternType_int,
                                                        ref ptOriginx,
                                                        ref ptOriginy,
                                                        ref dParam1, ref dParam2, ref dParam3, ref dParam4);

            }
            else if (m_nImageLibraryType == 1)
            {
                _FastPatten.GetPattenParam(ref nPatternType_int, ref dParam1, ref dParam2, ref dParam3, ref dParam4);
                // Maps FastPatten codes back to the enum: 1 is Circle, 2 is Cross, and any other
                // code, including 0, is Edge (10). The int is then cast to the enum below.
                nPatternType_int = (int)(nPatternType_int == 1 ? QilPatternType.Circle : nPatternType_int == 2 ? QilPatternType.Cross : QilPatternType.Edge);
                float refPtBase_x = 0;
                float refPtBase_y = 0;
                _FastPatten.GetDrawOrigin(ref refPtBase_x, ref refPtBase_y);
                ptOriginx = refPtBase_x;
                ptOriginy = refPtBase_y;
            }
            nPatternType = (QilPatternType)nPatternType_int;
            ptBase.x = ptOriginx;
            ptBase.y = ptOriginy;
        }

        //以下函数与模型形状无关
        //的确，每一个训练目标将用它来组合在新的坐标系中，但是
        //结果是相对于新坐标系而不是当前被训练的目标坐标系，而且
        //这目标实际目标位置的知识与训练的特征是不相关的，改变
        //这个机器（即坐标系的原点）特性，来满足
        //坐标转换的需要来更好的满足实际目标样本

        //获取模型原点
        public QilDll.QIL_POINTF GetTrainPatternOriginPt()
        {
            // Native-only. The axis lengths and angle are fetched along with the point and then
            // discarded.
            QilDll.QIL_POINTF ptBase = new QilDll.QIL_POINTF();
            double dOriginAxisLenX = 0; double dOriginAxisLenY = 0; double dOriginAxisAng = 0;
            QilDll.QIL_SearchToolGetTrainOrigin(m_toolId,
                                               ref ptBase,
                                               ref dOriginAxisLenX,
                                               ref dOriginAxisLenY,
                                               ref dOriginAxisAng);

            return ptBase;
        }
        //获取模型区域
        public QilDll.QIL_RECTF GetTrainRect()
        {
            // Type 1 rebuilds the rectangle from the cached ROI corner and size. After a Circle
            // pattern that size is whatever was stored earlier, because the Circle branch does not
            // update it.
            QilDll.QIL_RECTF rectTrain = new QilDll.QIL_RECTF();
            if (m_nImageLibraryType == 0)
            {
                QilDll.QIL_SearchToolGetTrainRect(m_toolId, ref rectTrain);
            }
            else if (m_nImageLibraryType == 1)
            {
                rectTrain.x = RoiPattenParam.m_fLeftX;
                rectTrain.y = RoiPattenParam.m_fLeftY;
                rectTrain.w = RoiPattenParam.m_fWidth;
                rectTrain.h = RoiPattenParam.m_fHeight;
            }
            return rectTrain;
        }
        //设置模型区域
        public void SetTrainRect(QilDll.QIL_RECTF rectTrain)
        {
            // Type 1 stores the corner and size and derives the centre. For example, corner
            // (80,70) with size 40 by 20 gives centre (100,80). The Edge branch of SetPatternParam
            // later uses that centre.
            if (m_nImageLibraryType == 0)
            {
                QilDll.QIL_SearchToolSetTrainRect(m_toolId, rectTrain);
            }
            else if (m_nImageLibraryType == 1)
            {
                RoiPattenParam.m_fLeftX = (float)rectTrain.x;
                RoiPattenParam.m_fLeftY = (float)rectTrain.y;
                RoiPattenParam.m_fWidth = (float)rectTrain.w;
                RoiPattenParam.m_fHeight = (float)rectTrain.h;
                RoiPattenParam.m_fCenterX = RoiPattenParam.m_fLeftX + RoiPattenParam.m_fWidth / 2;
                RoiPattenParam.m_fCenterY = RoiPattenParam.m_fLeftY + RoiPattenParam.m_fHeight / 2;
            }
        }

        //用户重设了原点，只影响训练所用的特征值
        public QilDll.QIL_RECTF GetTrainRealRect()
        {
            // Chooses the source by QilDll.InitFlag, not by m_nImageLibraryType. A value of 0
            // queries the native real rectangle, 1 copies the cached ROI, and other values return
            // an empty rectangle.
            QilDll.QIL_RECTF rectTrain = new QilDll.QIL_RECTF();
            if (QilDll.InitFlag == 0)
            {
                QilDll.QIL_SearchToolGetTrainRealRect(m_toolId, ref rectTrain);
            }
            else if (QilDll.InitFlag == 1)
            {
                rectTrain.x = RoiPattenParam.m_fLeftX;
                rectTrain.y = RoiPattenParam.m_fLeftY;
                rectTrain.w = RoiPattenParam.m_fWidth;
                rectTrain.h = RoiPattenParam.m_fHeight;
            }
            return rectTrain;
        }
        public QilDll.QIL_RECTF GetTrainRectAffine(ref double fAng)  //返回仿射变换训练设置区域参数，在不保存配方文件时可用此法存储训练信息
        {
            QilDll.QIL_RECTF rectTrain = new QilDll.QIL_RECTF();
            // Native-only. fAng receives the rotation. SaveParamToFile uses this in find-line mode
            // to store a rotated train rectangle in the header.
            QilDll.QIL_SearchToolGetTrainRectAffine(m_toolId, ref rectTrain, ref fAng);
            return rectTrain;
        }
        public void SetTrainRectAffine(QilDll.QIL_RECTF rectTrain, double fAng) //用相应参数设置仿射变换训练区域，返回仿射参数
        {
            // Native-only inverse of GetTrainRectAffine. Both load methods call it in find-line
            // mode with the stored rectangle and fTrainRectAng.
            QilDll.QIL_SearchToolSetTrainRectAffine(m_toolId, rectTrain, fAng);
        }
        //设置模型原点，只影响训练区域特征的路程（即用当前的训练原点来描述的训练目标）
        //不保存配方文件，显示位置用GetResultMapPt()和GetResultMapRect()这两个函数的返回值
        public void SetTrainOrigin(QilDll.QIL_POINTF ptOrigin, double fX, double fY, double fAxisAng)
        {
            // Type 0 sets the native origin together with its axis lengths and angle. Every other
            // library type, not only 1, just moves the FastPatten draw origin and ignores fX, fY
            // and fAxisAng.
            if (m_nImageLibraryType == 0)
            {
                QilDll.QIL_SearchToolSetTrainOrigin(m_toolId, ptOrigin, fX, fY, fAxisAng);
            }
            else
            {
                _FastPatten.SetDrawOrigin((float)ptOrigin.x, (float)ptOrigin.y);
            }
        }
        public void GetTrainOrigin(
                                  ref QilDll.QIL_POINTF ptOrigin,  //原点的坐标使相应训练区域，内部计算
                                  ref double fX,           //用户计算X轴长度坐标
                                  ref double fY,
                                  ref double fAxisAng)     //X轴与水平轴的夹角，逆时针为正，0-360度
        {
            // Type 1 fills only the point, so fX, fY and fAxisAng keep whatever the caller passed
            // in. ShowResultInDisplay starts them at 0.
            if (m_nImageLibraryType == 0)
            {
                QilDll.QIL_SearchToolGetTrainOrigin(m_toolId, ref ptOrigin, ref fX, ref fY, ref fAxisAng);
            }
            else if (m_nImageLibraryType == 1)
            {
                float ptOriginX = 0;
                float ptOriginY = 0;
                _FastPatten.GetDrawOrigin(ref ptOriginX, ref ptOriginY);
                ptOrigin.x = ptOriginX;
                ptOrigin.y = ptOriginY;
            }
        }

        //模型搜索区域
        public QilDll.QIL_RECTF GetSearchRect()
        {
            // Type 1 treats the FastPatten ROI array as centre x, centre y, width, height and
            // converts it to a corner rectangle. For example, [200,150,100,60] gives x=150, y=120,
            // w=100, h=60.
            QilDll.QIL_RECTF rectSearch = new QilDll.QIL_RECTF();
            if (m_nImageLibraryType == 0)
            {
                QilDll.QIL_SearchToolGetSearchRect(m_toolId, ref rectSearch);
            }
            else if (m_nImageLibraryType == 1)
            {
                double[] rectTemp = _FastPatten.GetMattchROI();
                rectSearch.x = rectTemp[0] - rectTemp[2] / 2;
                rectSearch.y = rectTemp[1] - rectTemp[3] / 2;
                rectSearch.w = rectTemp[2];
                rectSearch.h = rectTemp[3];
            }
            return rectSearch;
        }
        public void SetSearchRect(QilDll.QIL_RECTF rectSearch)
        {
            // Inverse of GetSearchRect for type 1. Corner (150,120) with size 100 by 60 is sent to
            // SetMatchROI as centre (200,150).
            if (m_nImageLibraryType == 0)
            {
                QilDll.QIL_SearchToolSetSearchRect(m_toolId, rectSearch);
            }
            else if (m_nImageLibraryType == 1)
            {
                float X = (float)(rectSearch.x + rectSearch.w / 2);
                float Y = (float)(rectSearch.y + rectSearch.h / 2);
                float W = (float)rectSearch.w;
                float H = (float)rectSearch.h;
                _FastPatten.SetMatchROI(X, Y, W, H);
            }
        }

        public QilDll.CQilSearchResult GetResult(int nRes)
        {
            // Type 0 fetches result nRes from the native tool. Type 1 copies angle, origin, scale
            // and score from m_SearchResult when nRes is below the array length. Otherwise the
            // result keeps its freshly constructed values.
            QilDll.CQilSearchResult stQilSearchResult = new QilDll.CQilSearchResult();
            if (m_nImageLibraryType == 0)
            {
                QilDll.QIL_SearchToolGetResultByIndex(m_toolId, nRes, ref stQilSearchResult);
            }
            else if (m_nImageLibraryType == 1)
            {
                if (nRes < _FastPatten.m_SearchResult.Length)
                {
                    stQilSearchResult.fAngle = _FastPatten.m_SearchResult[nRes].dAngle;
                    stQilSearchResult.fOriginX = _FastPatten.m_SearchResult[nRes].dOriginX;
                    stQilSearchResult.fOriginY = _FastPatten.m_SearchResult[nRes].dOriginY;
                    stQilSearchResult.fScale = _FastPatten.m_SearchResult[nRes].dScale;
                    stQilSearchResult.fScore = _FastPatten.m_SearchResult[nRes].dScore;
                }
            }
            return stQilSearchResult;
        }
        /// <summary>
        /// Native-only. It maps a point from pattern coordinates into the pose of result nRes.
        /// </summary>
        public virtual QilDll.QIL_POINTF GetResultMapPt(int nRes, QilDll.QIL_POINTF ptPattern)
        {
            QilDll.QIL_POINTF newPt = new QilDll.QIL_POINTF();
            QilDll.QIL_SearchToolGetResultMapPt(m_toolId, nRes, ptPattern, ref newPt);
            return newPt;
        }

        /// <summary>
        /// Native-only. It maps a pattern rectangle into the pose of result nRes, and fNewAng
        /// receives the resulting rotation. ShowResultInDisplay uses it for Edge patterns.
        /// </summary>
        public virtual QilDll.QIL_RECTF GetResultMapRect(int nRes, QilDll.QIL_RECTF rectPattern, ref double fNewAng)
        {
            QilDll.QIL_RECTF rectResult = new QilDll.QIL_RECTF();
            QilDll.QIL_SearchToolGetResultMapRect(m_toolId, nRes, rectPattern, ref rectResult, ref fNewAng);
            return rectResult;
        }

        /// <summary>
        /// Native-only. It returns a handle to the image of the training region as the tool reports
        /// it.
        /// </summary>
        public QIL_ID GetTrainRegionImage()
        {
            QIL_ID imageTrain = 0;
            QilDll.QIL_SearchToolGetTrainRegionImage(m_toolId, ref imageTrain);
            return imageTrain;
        }
        public virtual void SetTrainImage(QIL_ID imageTrain)
        {
            // Type 0 hands the image to the native tool. Type 1 needs an 8-bit buffer for
            // FastPatten and picks a route by bit depth. In every type-1 case the image is then
            // written to Train.bmp and freed by SaveImageToFile, so the caller's handle is invalid
            // afterwards.
            if (m_nImageLibraryType == 0)
            {
                QilDll.QIL_SearchToolSetTrainImage(m_toolId, imageTrain);
            }
            else if (m_nImageLibraryType == 1)
            {
                QIL_ID imageTrain8 = 0;
                byte[] pixelData;
                uint nBitCount = (uint)QilDll.QIL_GetImageBitCount(imageTrain);
                uint nWidth = (uint)QilDll.QIL_GetImageWidth(imageTrain);
                uint nHeight = (uint)QilDll.QIL_GetImageHeight(imageTrain);
                string strErr = "";
                if (nBitCount == 24 || nBitCount == 32)
                {
                    // 24- and 32-bit images go through a temporary 8-bit grey copy. Its buffer
                    // feeds FastPatten, and the copy is freed right after.
                    QilDll.QIL_CetImageCopyTo8Grey(ref imageTrain8, imageTrain);
                    pixelData = QilDll.QIL_GetImageBitsBuf(imageTrain8);
                    nBitCount = 8;
                    _FastPatten.SetTrainImageByBuffer(pixelData, nWidth, nHeight, nBitCount,ref strErr);
                    QilDll.QIL_FreeImage(imageTrain8);
                }
                else if (nBitCount == 8)
                {
                    // 8-bit images need no conversion, so the image's own buffer goes straight to
                    // FastPatten.
                    pixelData = QilDll.QIL_GetImageBitsBuf(imageTrain);
                    _FastPatten.SetTrainImageByBuffer(pixelData, nWidth, nHeight, nBitCount,ref strErr);
                }
                else
                {
                    // Any other bit depth is written to Train.bmp and loaded back by FastPatten
                    // from that file.
                    QilDll.QIL_SaveImageToBmpFile(imageTrain, Application.StartupPath + "\\Train.bmp");
                    _FastPatten.LoadTrainImage(Application.StartupPath + "\\Train.bmp",ref strErr);
                }
                // Saves Train.bmp and frees imageTrain. GetTrainImage reads that file back for
                // type 1.
                SaveImageToFile(imageTrain, 0);
            }
        }
        public virtual QIL_ID GetTrainImage()
        {
            // Type 1 returns a new image created from Train.bmp on every call, and the caller owns
            // it. SaveParamToFile frees it after writing for that reason.
            QIL_ID imageTrain = 0;
            if (m_nImageLibraryType == 0)
            {
                QilDll.QIL_SearchToolGetTrainImage(m_toolId, ref imageTrain);
            }
            else if (m_nImageLibraryType == 1)
            {
                QilDll.QIL_CreateImageFromFile(Application.StartupPath + "\\Train.bmp", ref imageTrain);
            }
            return imageTrain;
        }

        public virtual QIL_ID GetTrainEdgeContour()
        {
            // Native-only. It returns the handle of the tool's trained edge contour.
            // SaveParamToFile writes it to the file when it is non-zero.
            QIL_ID edgeContourid = 0;
            QilDll.QIL_SearchToolGetTrainEdgeContour(m_toolId, ref edgeContourid);
            return edgeContourid;
        }
        public virtual void SetTrainEdgeContour(QIL_ID contourid)
        {
            // Native-only. Both load methods call it after Train, so the stored contour is the one
            // left on the tool.
            QilDll.QIL_SearchToolSetTrainEdgeContour(m_toolId, contourid);
        }
        public virtual void SetInputImage(QIL_ID imageInput)
        {
            // Native-only, and skipped when there is no tool.
            if (m_toolId != 0)
            {
                QilDll.QIL_SearchToolSetInputImage(m_toolId, imageInput);
            }
        }
        public virtual QIL_ID GetInputImage()
        {
            // Returns 0 when there is no tool, or when the native tool leaves the handle
            // unchanged.
            QIL_ID inputImage = 0;
            if (m_toolId != 0)
            {
                QilDll.QIL_SearchToolGetInputImage(m_toolId, ref inputImage);
            }

            return inputImage;
        }

        public virtual bool Train()
        {
            // Type 0 succeeds only when the native call returns Q_ERR_SUCCESS. Type 1 runs
            // TrainRun and discards the error text. Other library types return false.
            if (m_nImageLibraryType == 0)
            {
                return (QilDll.QIL_ERR.Q_ERR_SUCCESS == QilDll.QIL_SearchToolTrain(m_toolId));
            }
            else if (m_nImageLibraryType == 1)
            {
                string strErr = "";
                return _FastPatten.TrainRun(ref strErr);
            }
            return false;
        }
        public virtual void Run()//若设置 OnlyOne = true,则搜索时临时将 MaxSearch 置为2，搜索后恢复
        {
            // The cap goes through the MaxSearchCount property, so for type 1 it changes
            // MaxMatchNum. For type 0 it is a full Param2 read-modify-write before and after the
            // run. The search itself always runs on the native tool.
            if (m_bOnlyOneMode)
            {
                nUserSetMaxSearchCount = MaxSearchCount;
                MaxSearchCount = 2;
            }
            QilDll.QIL_SearchToolRun(m_toolId);
            if (m_bOnlyOneMode)
            {
                MaxSearchCount = nUserSetMaxSearchCount;
            }
        }

        public bool SaveParamToFile(string strFile)
        {
            // Returns false before opening any file when there is no tool. Any later exception
            // shows a message box, closes the stream and returns false, so a partly written file
            // can remain.
            if (m_toolId == 0)
            {
                return false;
            }

            FileStream aFile = null;
            try
            {
                // File layout: header struct, pattern-parameter block, optional training image,
                // optional edge contour. The header holds the offsets. Param4 fills all twelve
                // search values from the native tool for either library type. The type-1 branch
                // below then overwrites the angle, scale, score and count.
                SearchToolParamFileHead paramHead = new SearchToolParamFileHead(SearchToolParamFileHead.TOOL_PARAM_FILE_VERSION_1000);
                //保存工具整体参数
                QilDll.QIL_SearchToolGetParam4(m_toolId,
                                                    ref paramHead.nMaxSearchCount,
                                                    ref paramHead.fMinAng,
                                                    ref paramHead.fMaxAng,
                                                    ref paramHead.fMinScale,
                                                    ref paramHead.fMaxScale,
                                                    ref paramHead.fMinScore,
                                                    ref paramHead.nSearchSpeed,
                                                    ref paramHead.nSearchAcuracy,
                                                    ref paramHead.nSearchOutTime,
                                                    ref paramHead.nModelSetSmoothness,
                                                    ref paramHead.nModelSetGapContinuty,
                                                    ref paramHead.nModelSetGapDis);

                //保存搜索模型原始参数
                if (m_nImageLibraryType == 0)
                {
                    // Type 0 stores the origin with its axis lengths and angle, then the train and
                    // search rectangles as corner rectangles.
                    QilDll.QIL_POINTF ptOrigin = new QilDll.QIL_POINTF();
                    GetTrainOrigin(ref ptOrigin,
                                    ref paramHead.fTrainPatternOriginAxisLenX,
                                    ref paramHead.fTrainPatternOriginAxisLenY,
                                    ref paramHead.fTrainPatternOriginAxisAng);
                    paramHead.fTrainPatternOriginX = ptOrigin.x;
                    paramHead.fTrainPatternOriginY = ptOrigin.y;

                    QilDll.QIL_RECTF rectTarin = GetTrainRect();
                    paramHead.fTrainRectX = rectTarin.x;
                    paramHead.fTrainRectY = rectTarin.y;
                    paramHead.fTrainRectW = rectTarin.w;
                    paramHead.fTrainRectH = rectTarin.h;

                    rectTarin = GetSearchRect();
                    paramHead.fSearchRegionRectX = rectTarin.x;
                    paramHead.fSearchRegionRectY = rectTarin.y;
                    paramHead.fSearchRegionRectW = rectTarin.w;
                    paramHead.fSearchRegionRectH = rectTarin.h;
                }
                else if (m_nImageLibraryType == 1)
                {
                    // Type 1 converts the centre-based train ROI to a corner rectangle. For
                    // example, PattenROI [100,80,40,20,...] is stored as corner (80,70) with size
                    // 40 by 20. Entries 4 to 7 are copied into the search-region fields as they
                    // are.
                    float ptOriginX = 0;
                    float ptOriginY = 0;
                    _FastPatten.GetDrawOrigin(ref ptOriginX, ref ptOriginY);
                    paramHead.fTrainPatternOriginX = ptOriginX;
                    paramHead.fTrainPatternOriginY = ptOriginY;

                    paramHead.fTrainRectX = _FastPatten.PattenROI[0] - _FastPatten.PattenROI[2] / 2;
                    paramHead.fTrainRectY = _FastPatten.PattenROI[1] - _FastPatten.PattenROI[3] / 2;
                    paramHead.fTrainRectW = _FastPatten.PattenROI[2];
                    paramHead.fTrainRectH = _FastPatten.PattenROI[3];

                    paramHead.fSearchRegionRectX = _FastPatten.PattenROI[4];
                    paramHead.fSearchRegionRectY = _FastPatten.PattenROI[5];
                    paramHead.fSearchRegionRectW = _FastPatten.PattenROI[6];
                    paramHead.fSearchRegionRectH = _FastPatten.PattenROI[7];

                    paramHead.fMaxAng = _FastPatten.AngleEnd;
                    paramHead.fMinAng = _FastPatten.AngleStart;
                    // Factors are stored as percentages, so the file holds the same units as type
                    // 0. For example, ScaleStart 0.8 is written as 80.
                    paramHead.fMinScale = _FastPatten.ScaleStart * 100;
                    paramHead.fMaxScale = _FastPatten.ScaleEnd * 100;
                    paramHead.fMinScore = _FastPatten.MinScore * 100;
                    paramHead.nMaxSearchCount = _FastPatten.MaxMatchNum;
                }
                
                // Reread through the property, which always uses the native Param3 set.
                paramHead.nModelSetSmoothness = ModelSetSmoothness;
                //特征参数
                paramHead.SetLightParamFileName(m_strLightParam);

                QilPatternType nPatternType = QilPatternType.Circle;
                QilDll.QIL_POINTF ptBase = new QilDll.QIL_POINTF();
                double dParam1 = 10; double dParam2 = 10; double dParam3 = 10; double dParam4 = 10;
                GetPatternParam(ref nPatternType, ref ptBase, ref dParam1, ref dParam2, ref dParam3, ref dParam4);
                // Built from the current shape and parameters. The read-back mapping in
                // GetPatternParam applies here, so for type 1 any code other than 1 or 2 is saved
                // as Edge.
                SearchToolPatternParam patternParam = new SearchToolPatternParam(QilPatternType.Circle);
                patternParam.PatternType = nPatternType;
                patternParam.m_ptBase = ptBase;
                patternParam.m_dParam1 = dParam1;
                patternParam.m_dParam2 = dParam2;
                patternParam.m_dParam3 = dParam3;
                patternParam.m_dParam4 = dParam4;
                // Resyncs the flag booleans from the mask first, so the Edge checks below use the
                // same state that goes into nReserved1.
                GetExtendMode();
                patternParam.nReserved1 = m_nExtendMode;
                patternParam.nReserved2 = m_nOptimizeMode;
                patternParam.nReserved3 = m_nOptimizeCount;
                bool bNeedTrain = true;
                if (nPatternType == QilPatternType.Edge)
                {
                    // In find-line mode the train-rectangle fields are replaced by the affine
                    // rectangle and its angle, so a load can restore the rotated region.
                    if (m_bFindLineMode)
                    {
                        double fAng = 0;
                        QilDll.QIL_RECTF rectTemp= GetTrainRectAffine(ref fAng);
                        paramHead.fTrainRectX = rectTemp.x;
                        paramHead.fTrainRectY = rectTemp.y;
                        paramHead.fTrainRectW = rectTemp.w;
                        paramHead.fTrainRectH = rectTemp.h;
                        paramHead.fTrainRectAng = fAng;
                    }
                    // In line mode no contour is written, and on load the contour branch is
                    // skipped in favour of a plain Train.
                    bNeedTrain = !m_bFindLineMode;
                    if (m_bModelIsExtend && m_bFindLineMode)
                    {
                        //保存核心部分缩放比例
                        patternParam.fReserved1 = m_dCutCheckBasePartScale;
                        //保存非核心部分缩放比例
                        patternParam.fReserved2 = m_dCutCheckLinePartScale;
                    }
                    // fReserved3 holds 1 or 0 for blob mode. When blob mode is on, its pixel range
                    // overwrites fReserved1 and fReserved2 even if the cut-check scales were
                    // stored there just above.
                    patternParam.fReserved3 = m_bFindBlobMode ? 1 : 0;
                    if (m_bFindBlobMode)
                    {
                        patternParam.fReserved1 = m_nPixelStatisticsMin;
                        patternParam.fReserved2 = m_nPixelStatisticsMax;
                    }
                }
                // The pattern block is written directly after the header, so its offset equals the
                // header size.
                paramHead.nOffsetPatternParam = Marshal.SizeOf(paramHead);

                //保存训练区图像
                QIL_ID imageTrain = GetTrainImage();
                if (imageTrain != 0)
                {
                    // The image follows both structs, so its offset is the sum of both sizes. An
                    // offset of 0 tells the loader there is no image.
                    paramHead.nOffsetTrainImage = Marshal.SizeOf(paramHead) + Marshal.SizeOf(patternParam);
                }
                else
                {
                    paramHead.nOffsetTrainImage = 0;
                }
                byte[] buff = JConvertTool.StructToBytes(paramHead);
                // FileMode.Create truncates any existing file, so a failed save leaves only what
                // was written before the exception.
                aFile = File.Open(strFile, FileMode.Create);
                aFile.Write(buff, 0, buff.Length);
                buff = JConvertTool.StructToBytes(patternParam);
                aFile.Write(buff, 0, buff.Length);
                if (imageTrain != 0)
                {
                    // Written at the current position, which equals nOffsetTrainImage because the
                    // two structs were just written. Type 1 frees the image because GetTrainImage
                    // created it.
                    QilDll.QIL_SaveImageToFile(imageTrain, aFile);
                    if (m_nImageLibraryType == 1)
                    {
                        QilDll.QIL_FreeImage(imageTrain);
                    }
                }
                //保存训练轮廓
                if (GetTrainEdgeContour() != 0 & bNeedTrain)
                {
                    // The contour offset is only known once the image, whose size varies, has been
                    // written. So the code records the position, seeks back to rewrite the header
                    // with that offset, then returns to the end and appends the contour. The
                    // single & evaluates GetTrainEdgeContour even when bNeedTrain is false.
                    long lpos = aFile.Position;
                    paramHead.nOffsetTrainContour = (int)lpos;
                    aFile.Seek(0, SeekOrigin.Begin);
                    buff = JConvertTool.StructToBytes(paramHead);
                    aFile.Write(buff, 0, buff.Length);
                    aFile.Seek(lpos, SeekOrigin.Begin);
                    QilDll.QIL_SaveContourToFile(GetTrainEdgeContour(), aFile);
                }
                aFile.Close();
                return true;
            }
            catch (Exception ex)
            {
                if (aFile != null)
                {
                    aFile.Close();
                }
                MessageBox.Show(ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// Path of the last file loaded successfully. It is empty until a load succeeds, and saving
        /// does not change it.
        /// </summary>
        public string CurParamFile
        {
            get { return m_strCurParamFile; }
        }
        /// <summary>
        /// Reads in this order: header and version check, type-1 match limits, training image,
        /// origin, search parameters and rectangles, light name, pattern block, then the contour
        /// and a retrain. The pattern block comes after the rectangles because the Edge branch of
        /// SetPatternParam uses the centre that SetTrainRect stores. It returns false with no tool,
        /// on a version mismatch or on any exception.
        /// </summary>
        public bool LoadParamFromFile(string strFile)
        {
            if (m_toolId == 0)
            {
                return false;
            }

            FileStream aFile = null;
            try
            {
                SearchToolParamFileHead paramHead = new SearchToolParamFileHead(SearchToolParamFileHead.TOOL_PARAM_FILE_VERSION_1000);
                byte[] buff = new byte[Marshal.SizeOf(paramHead)];
                //升级时权限导致打开文件错误
                //通过打开时设置权限，可能导致写的时候出现异常
                aFile = File.Open(strFile, FileMode.Open,FileAccess.Read,FileShare.Read);
                // Reads exactly one header's worth of bytes and converts it back into the struct
                // before checking the version.
                aFile.Read(buff, 0, buff.Length);
                paramHead = (SearchToolParamFileHead)JConvertTool.BytesToStruct(buff, typeof(SearchToolParamFileHead));

                // Only files with the exact version constant are accepted. Any other version
                // closes the file and returns false before anything is applied.
                if (paramHead.nVersion != SearchToolParamFileHead.TOOL_PARAM_FILE_VERSION_1000)
                {
                    aFile.Close();
                    return false;
                }
                if (m_nImageLibraryType == 1)
                {
                    // The file holds percentages and double angles. The angles are truncated to
                    // int and the percentages divided by 100, so a stored fMaxScale of 120 becomes
                    // ScaleEnd 1.2.
                    _FastPatten.AngleEnd = (int)paramHead.fMaxAng;
                    _FastPatten.AngleStart = (int)paramHead.fMinAng;
                    _FastPatten.ScaleStart = (float)paramHead.fMinScale / 100;
                    _FastPatten.ScaleEnd = (float)paramHead.fMaxScale / 100;
                    _FastPatten.MinScore = (float)paramHead.fMinScore / 100;
                    _FastPatten.MaxMatchNum = paramHead.nMaxSearchCount;
                }
                //读取训练图像
                //读占用空间位置
                //因为是临时顺序存储，所以只能接着读
                //不能通过随机访问访问读取，多个存储序列图片，特征，轮廓 此时不可以
                //另外，搜索速度，搜索精度，核心部分缩放比例，非核心部分缩放比例，用户文字特征描述这些信息需特殊处理
                //如果需随机访问，将顺序进行修改即可
                if (paramHead.nOffsetTrainImage > 0)
                {
                    // The image is read at its recorded offset. On success SetTrainImage takes it,
                    // and for type 1 also frees it. On failure the training image is cleared and
                    // any partly created handle is freed.
                    aFile.Seek(paramHead.nOffsetTrainImage, SeekOrigin.Begin);
                    QIL_ID imageTrain = 0;
                    if (QilDll.QIL_LoadImageFromFile(ref imageTrain, aFile))
                    {
                        SetTrainImage(imageTrain);
                    }
                    else
                    {
                        SetTrainImage(0);
                        if (imageTrain != 0)
                        {
                            QilDll.QIL_FreeImage(imageTrain);
                        }
                    }
                }
                else
                {
                    SetTrainImage(0);
                }
                //模型设置
                QilDll.QIL_POINTF ptOrigin = new QilDll.QIL_POINTF();
                ptOrigin.x = paramHead.fTrainPatternOriginX;
                ptOrigin.y = paramHead.fTrainPatternOriginY;
                // Sets the origin before the search parameters. Type 1 only moves the draw origin,
                // and SetPatternParam later moves it to the pattern's base point.
                SetTrainOrigin(ptOrigin,
                                paramHead.fTrainPatternOriginAxisLenX,
                                paramHead.fTrainPatternOriginAxisLenY,
                                paramHead.fTrainPatternOriginAxisAng);

                //搜索模型参数
                if (m_nImageLibraryType == 0)
                {
                    // Type 0 restores all twelve values in one Param4 call, then the train and
                    // search rectangles.
                    QilDll.QIL_SearchToolSetParam4(m_toolId,
                                             paramHead.nMaxSearchCount,
                                             paramHead.fMinAng,
                                             paramHead.fMaxAng,
                                             paramHead.fMinScale,
                                             paramHead.fMaxScale,
                                             paramHead.fMinScore,
                                             paramHead.nSearchSpeed,
                                             paramHead.nSearchAcuracy,
                                             paramHead.nSearchOutTime,
                                             paramHead.nModelSetSmoothness,
                                             paramHead.nModelSetGapContinuty,
                                             paramHead.nModelSetGapDis);
                    QilDll.QIL_RECTF rect = new QilDll.QIL_RECTF();
                    rect.x = paramHead.fTrainRectX;
                    rect.y = paramHead.fTrainRectY;
                    rect.w = paramHead.fTrainRectW;
                    rect.h = paramHead.fTrainRectH;
                    SetTrainRect(rect);

                    rect.x = paramHead.fSearchRegionRectX;
                    rect.y = paramHead.fSearchRegionRectY;
                    rect.w = paramHead.fSearchRegionRectW;
                    rect.h = paramHead.fSearchRegionRectH;
                    SetSearchRect(rect);
                }
                else if (m_nImageLibraryType == 1)
                {
                    QilDll.QIL_RECTF rect = new QilDll.QIL_RECTF();
                    //训练区域
                    rect.x = paramHead.fTrainRectX;
                    rect.y = paramHead.fTrainRectY;
                    rect.w = paramHead.fTrainRectW;
                    rect.h = paramHead.fTrainRectH;
                    // Fills the type-1 ROI cache, including the centre that an Edge pattern needs
                    // later.
                    SetTrainRect(rect);

                    string strErr = "";
                    // Applies the stored count, angles and limits to FastPatten. The angles are
                    // truncated to int and the percentages divided by 100, and the literal 30 and
                    // the stored timeout are passed through unchanged.
                    bool bRes = _FastPatten.SetMatchParam(paramHead.nMaxSearchCount,
                                                          (int)paramHead.fMinAng,
                                                          (int)paramHead.fMaxAng,
                                                          (float)paramHead.fMinScore / 100,
                                                          (float)paramHead.fMinScale / 100,
                                                          (float)paramHead.fMaxScale / 100,
                                                          ref strErr,
                                                          30,
                                                          paramHead.nSearchOutTime);
                    rect = new QilDll.QIL_RECTF();
                    rect.x = paramHead.fSearchRegionRectX;
                    rect.y = paramHead.fSearchRegionRectY;
                    rect.w = paramHead.fSearchRegionRectW;
                    rect.h = paramHead.fSearchRegionRectH;
                    // The stored search region goes through SetSearchRect, which converts it to a
                    // centre for FastPatten.
                    SetSearchRect(rect);
                }

                //工具特征描述值
                m_strLightParam = paramHead.GetLightParamFileName();

                bool bNeedTrain = true;
                //工具特征参数
                if (paramHead.nOffsetPatternParam > 0)
                {
                    // The block is read at its recorded offset rather than at the current stream
                    // position, so the image read before does not affect it.
                    SearchToolPatternParam patternParam = new SearchToolPatternParam();
                    buff = new byte[Marshal.SizeOf(patternParam)];
                    aFile.Seek(paramHead.nOffsetPatternParam, SeekOrigin.Begin);
                    aFile.Read(buff, 0, buff.Length);
                    patternParam = (SearchToolPatternParam)JConvertTool.BytesToStruct(buff, typeof(SearchToolPatternParam));

                    // Restores the mask and optimize settings, then decodes the mask so the flag
                    // checks below see the loaded state.
                    m_nExtendMode = patternParam.nReserved1;
                    m_nOptimizeMode = patternParam.nReserved2;
                    m_nOptimizeCount = patternParam.nReserved3;
                    GetExtendMode();

                    if (patternParam.PatternType == QilPatternType.Edge)
                    {
                        if (m_bFindLineMode)
                        {
                            QilDll.QIL_RECTF rectTemp = new QilDll.QIL_RECTF();
                            rectTemp.x = paramHead.fTrainRectX;
                            rectTemp.y = paramHead.fTrainRectY;
                            rectTemp.w = paramHead.fTrainRectW;
                            rectTemp.h = paramHead.fTrainRectH;
                            // Restores the rotated train region that SaveParamToFile stored in
                            // find-line mode.
                            SetTrainRectAffine(rectTemp, paramHead.fTrainRectAng);
                        }
                        // Line mode skips the contour branch and leads to a plain Train below.
                        bNeedTrain = !m_bFindLineMode;
                        if (m_bModelIsExtend && m_bFindLineMode)
                        {
                            //核心部分缩放比例
                            m_dCutCheckBasePartScale = patternParam.fReserved1;
                            //非核心部分缩放比例
                            m_dCutCheckLinePartScale = patternParam.fReserved2;
                        }
                        // Blob mode comes from fReserved3 greater than 0. Its pixel range is read
                        // from the same two slots as the cut-check scales, so when both apply, the
                        // scales end up equal to the pixel bounds.
                        m_bFindBlobMode = patternParam.fReserved3 > 0;
                        if (m_bFindBlobMode)
                        {
                            m_nPixelStatisticsMin = (int)patternParam.fReserved1;
                            m_nPixelStatisticsMax = (int)patternParam.fReserved2;
                        }
                    }
                    
                    // Applied after the rectangles, so for type 1 an Edge ROI is centred where
                    // SetTrainRect placed it.
                    SetPatternParam(patternParam.PatternType,
                                       patternParam.m_ptBase,
                                       patternParam.m_dParam1,
                                       patternParam.m_dParam2,
                                       patternParam.m_dParam3,
                                       patternParam.m_dParam4);
                }
                else
                {
                    // With no pattern block, falls back to an Edge pattern at origin (0,0) with
                    // parameters 50, 50, 10 and 10.
                    SetPatternParam(QilPatternType.Edge,
                                        new QilDll.QIL_POINTF(),
                                        50,
                                        50,
                                        10,
                                        10);
                }
                //加载训练轮廓
                if (paramHead.nOffsetTrainContour > 0 & bNeedTrain)
                {
                    // Reads the stored contour. When the handle is non-zero, the tool is trained
                    // first and, for type 0, the stored contour is applied afterwards so it is the
                    // one that remains. A zero handle means no training at all. Without a contour,
                    // or in line mode, the else branch trains from the image alone.
                    aFile.Seek(paramHead.nOffsetTrainContour, SeekOrigin.Begin);
                    QIL_ID edgeId = 0;
                    QilDll.QIL_ReadContourFromFile(ref edgeId, aFile);
                    if (edgeId != 0)
                    {
                        Train();
                        if (m_nImageLibraryType == 0)
                        {
                            SetTrainEdgeContour(edgeId);
                        }
                    }

                }
                else
                {
                    Train();
                }

                aFile.Close();
                // Recorded only on success. The two-argument overload compares against this path
                // to skip reloads.
                m_strCurParamFile = strFile;
                return true;
            }
            catch (Exception ex)
            {
                if (aFile != null)
                {
                    aFile.Close();
                }
                MessageBox.Show(ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// Same recipe reader with a shortcut: if strFile equals the last loaded path and
        /// MustUpdata is false, it returns true without opening the file. Unlike the one-argument
        /// overload, it sets no type-1 match limits, does not check the image load result, does not
        /// restore blob mode, and applies the contour for both library types.
        /// </summary>
        public bool LoadParamFromFile(string strFile, bool MustUpdata)
        {
            if (m_toolId == 0)
            {
                return false;
            }

            FileStream aFile = null;
            try
            {
                if(m_strCurParamFile== strFile)
                {
                    if (!MustUpdata)
                    {
                        return true;
                    }
                }
                    
                SearchToolParamFileHead paramHead = new SearchToolParamFileHead(SearchToolParamFileHead.TOOL_PARAM_FILE_VERSION_1000);
                byte[] buff = new byte[Marshal.SizeOf(paramHead)];
                // File.Open with only a mode asks for read/write access and no sharing. Opening
                // fails if the file is read-only or already open elsewhere.
                aFile = File.Open(strFile, FileMode.Open);
                aFile.Read(buff, 0, buff.Length);
                paramHead = (SearchToolParamFileHead)JConvertTool.BytesToStruct(buff, typeof(SearchToolParamFileHead));

                if (paramHead.nVersion != SearchToolParamFileHead.TOOL_PARAM_FILE_VERSION_1000)
                {
                    aFile.Close();
                    return false;
                }
                //读取训练图像
                //读占用空间位置
                //因为是临时顺序存储，所以只能接着读
                //不能通过随机访问访问读取，多个存储序列图片，特征，轮廓 此时不可以
                //另外，搜索速度，搜索精度，核心部分缩放比例，非核心部分缩放比例，用户文字特征描述这些信息需特殊处理
                //如果需随机访问，将顺序进行修改即可
                if (paramHead.nOffsetTrainImage > 0)
                {
                    aFile.Seek(paramHead.nOffsetTrainImage, SeekOrigin.Begin);
                    QIL_ID imageTrain = 0;
                    // The load result is not checked. Whatever handle results goes to
                    // SetTrainImage, which for type 1 also frees it.
                    QilDll.QIL_LoadImageFromFile(ref imageTrain, aFile);
                    SetTrainImage(imageTrain);
                }
                else
                {
                    SetTrainImage(0);
                }
                //模型设置
                QilDll.QIL_SearchToolSetParam4(m_toolId,
                                             paramHead.nMaxSearchCount,
                                             paramHead.fMinAng,
                                             paramHead.fMaxAng,
                                             paramHead.fMinScale,
                                             paramHead.fMaxScale,
                                             paramHead.fMinScore,
                                             paramHead.nSearchSpeed,
                                             paramHead.nSearchAcuracy,
                                             paramHead.nSearchOutTime,
                                             paramHead.nModelSetSmoothness,
                                             paramHead.nModelSetGapContinuty,
                                             paramHead.nModelSetGapDis);
                // The origin and both rectangles go through setters that branch on library type.
                // The Param4 call just above runs for every library type.
                QilDll.QIL_POINTF ptOrigin = new QilDll.QIL_POINTF();
                ptOrigin.x = paramHead.fTrainPatternOriginX;
                ptOrigin.y = paramHead.fTrainPatternOriginY;
                SetTrainOrigin(ptOrigin, paramHead.fTrainPatternOriginAxisLenX, paramHead.fTrainPatternOriginAxisLenY, paramHead.fTrainPatternOriginAxisAng);

                QilDll.QIL_RECTF rect = new QilDll.QIL_RECTF();
                rect.x = paramHead.fTrainRectX;
                rect.y = paramHead.fTrainRectY;
                rect.w = paramHead.fTrainRectW;
                rect.h = paramHead.fTrainRectH;
                // Must run before SetPatternParam for the same reason as in the one-argument
                // overload: the Edge ROI centre comes from here.
                SetTrainRect(rect);

                rect.x = paramHead.fSearchRegionRectX;
                rect.y = paramHead.fSearchRegionRectY;
                rect.w = paramHead.fSearchRegionRectW;
                rect.h = paramHead.fSearchRegionRectH;
                SetSearchRect(rect);

                //工具特征描述值
                m_strLightParam = paramHead.GetLightParamFileName();

                bool bNeedTrain = true;
                //工具特征参数
                if (paramHead.nOffsetPatternParam > 0)
                {
                    SearchToolPatternParam patternParam = new SearchToolPatternParam();
                    buff = new byte[Marshal.SizeOf(patternParam)];
                    aFile.Seek(paramHead.nOffsetPatternParam, SeekOrigin.Begin);
                    aFile.Read(buff, 0, buff.Length);
                    patternParam = (SearchToolPatternParam)JConvertTool.BytesToStruct(buff, typeof(SearchToolPatternParam));

                    // Restores the mask and optimize settings and decodes the flags. The pixel
                    // statistics are not restored in this overload.
                    m_nExtendMode = patternParam.nReserved1;
                    m_nOptimizeMode = patternParam.nReserved2;
                    m_nOptimizeCount = patternParam.nReserved3;
                    GetExtendMode();

                    if (patternParam.PatternType == QilPatternType.Edge)
                    {
                        if (m_bFindLineMode)
                        {
                            QilDll.QIL_RECTF rectTemp = new QilDll.QIL_RECTF();
                            rectTemp.x = paramHead.fTrainRectX;
                            rectTemp.y = paramHead.fTrainRectY;
                            rectTemp.w = paramHead.fTrainRectW;
                            rectTemp.h = paramHead.fTrainRectH;
                            // Restores the rotated train region saved in find-line mode, so
                            // line-mode recipes keep their angle.
                            SetTrainRectAffine(rectTemp, paramHead.fTrainRectAng);
                        }
                        bNeedTrain = !m_bFindLineMode;
                        if (m_bModelIsExtend && m_bFindLineMode)
                        {
                            //核心部分缩放比例
                            m_dCutCheckBasePartScale = patternParam.fReserved1;
                            //非核心部分缩放比例
                            m_dCutCheckLinePartScale = patternParam.fReserved2;
                        }
                    }
                    
                    // Applied after the rectangles so an Edge pattern uses the restored centre.
                    SetPatternParam(patternParam.PatternType,
                                       patternParam.m_ptBase,
                                       patternParam.m_dParam1,
                                       patternParam.m_dParam2,
                                       patternParam.m_dParam3,
                                       patternParam.m_dParam4);
                }
                else
                {
                    // Same fallback as the one-argument overload when the file has no pattern
                    // block.
                    SetPatternParam(QilPatternType.Edge,
                                        new QilDll.QIL_POINTF(),
                                        50,
                                        50,
                                        10,
                                        10);
                }
                //加载训练轮廓
                if (paramHead.nOffsetTrainContour > 0 & bNeedTrain)
                {
                    // Same contour order as the one-argument overload: train, then apply the
                    // stored contour. Here the contour is applied whatever the library type.
                    aFile.Seek(paramHead.nOffsetTrainContour, SeekOrigin.Begin);
                    QIL_ID edgeId = 0;
                    QilDll.QIL_ReadContourFromFile(ref edgeId, aFile);
                    if (edgeId != 0)
                    {
                        Train();
                        SetTrainEdgeContour(edgeId);
                    }

                }
                else
                {
                    Train();
                }

                aFile.Close();
                // Recording the path makes the next call with the same file and MustUpdata false
                // return at once.
                m_strCurParamFile = strFile;
                return true;
            }
            catch (Exception ex)
            {
                if (aFile != null)
                {
                    aFile.Close();
                }
                MessageBox.Show("LoadParamFromFile->EX,"+ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Adds graphics for result nResultIndex to the display's static layer. An index outside
        /// the range 0 to GetResultsCount() minus 1 draws nothing. The shape to draw comes from the
        /// current pattern parameters, and the position from the result's origin. It does not
        /// invalidate the display.
        /// </summary>
        public void ShowResultInDisplay(QilDisplay qilDisplay, int nResultIndex)
        {
            if ((nResultIndex < 0) || (nResultIndex >= GetResultsCount()))
            {
                return;
            }

            QilPatternType nPatternType = QilPatternType.Circle;
            QilDll.QIL_POINTF ptBase = new QilDll.QIL_POINTF();
            double dParam1 = 10; double dParam2 = 10; double dParam3 = 10; double dParam4 = 10;
            GetPatternParam(ref nPatternType, ref ptBase, ref dParam1, ref dParam2, ref dParam3, ref dParam4);

            QilDll.CQilSearchResult res = GetResult(nResultIndex);
            QilDll.QIL_POINTF stOriginPt = new QilDll.QIL_POINTF();
            stOriginPt.x = res.fOriginX;
            stOriginPt.y = res.fOriginY;
            // Edge maps the train rectangle through the result pose and draws it. The axes at the
            // result origin turn by the trained axis angle plus the result angle, so an axis of 30
            // with a result angle of 5 is drawn at 35.
            if (nPatternType == QilPatternType.Edge)
            {
                QilDll.QIL_RECTF rectTarin = GetTrainRect();
                double fResAngle = 0;
                QilDll.QIL_RECTF rectResult = GetResultMapRect(nResultIndex, rectTarin, ref fResAngle);
                qilDisplay.StaticGraphicsAddRectAffine(rectResult, fResAngle, Color.LightGreen);

                QilDll.QIL_POINTF ptOrigin = new QilDll.QIL_POINTF();
                double dOriginAxisLenX = 0; double dOriginAxisLenY = 0; double dOriginAxisAng = 0;
                GetTrainOrigin(ref ptOrigin, ref dOriginAxisLenX, ref dOriginAxisLenY, ref dOriginAxisAng);
                qilDisplay.StaticGraphicsAddAxisXY(stOriginPt, dOriginAxisLenX, dOriginAxisLenY, dOriginAxisAng + res.fAngle, Color.LightGreen);
            }
            else if (nPatternType == QilPatternType.Circle)
            {
                //arc 
                QilDll.QIL_POINTF[] arc_ps = new QilDll.QIL_POINTF[101];
                // The radius starts at dParam1 and is multiplied by the result scale when bit 0 of
                // QilDll.InitFlag is set. For example, radius 20 at scale 1.1 draws as 22.
                double dRadius = dParam1;
                if ((QilDll.InitFlag & 1) != 0)
                {
                    dRadius = dParam1 * res.fScale;
                }
                // 101 points with the angle i*6.28/100 radians, from 0 up to 6.28. That is just
                // short of a full turn, so the curve almost closes.
                for (int i = 0; i <= 100; i++)
                {
                    arc_ps[i].x = stOriginPt.x + dRadius * (float)(Math.Cos(i * 6.28f / 100f));
                    arc_ps[i].y = stOriginPt.y + dRadius * (float)(Math.Sin(i * 6.28f / 100f));
                }
                qilDisplay.StaticGraphicsAddCurve(arc_ps, Color.FromArgb(0, 255, 0));
                // The cross marker uses dParam1 unscaled, so with scaling on it can differ from
                // the drawn radius.
                qilDisplay.StaticGraphicsAddCrossLine(stOriginPt, dParam1, Color.FromArgb(0, 255, 0));
            }
            else if (nPatternType == QilPatternType.Cross)
            {
                // The cross contour is built at the result origin and rotated by the result angle,
                // using the four trained cross sizes.
                QIL_ID crossContour = QilDll.QIL_CreateCrossLine(stOriginPt,
                                                      dParam1, dParam2, dParam3, dParam4, res.fAngle,
                                                      Color.FromArgb(0, 255, 0),
                                                      Color.LightGreen);
                qilDisplay.StaticGraphicsAddContour(crossContour);
            }
            else if (nPatternType == QilPatternType.Rectangle)
            {
                // The rectangle is centred on the result origin. Origin (300,200) with size 40 by
                // 20 gives corner (280,190), and it is drawn rotated by the result angle.
                QilDll.QIL_RECTF rectPattern = new QilDll.QIL_RECTF();
                rectPattern.x = stOriginPt.x - dParam1 / 2;
                rectPattern.y = stOriginPt.y - dParam2 / 2;
                rectPattern.w = dParam1;
                rectPattern.h = dParam2;
                qilDisplay.StaticGraphicsAddRectAffine(rectPattern, res.fAngle, Color.LightGreen);
                qilDisplay.StaticGraphicsAddCrossLine(stOriginPt, 10, Color.LightGreen);
            }
        }
        /// <summary>
        /// Draws the same shapes as ShowResultInDisplay, but with a red Edge rectangle. It then
        /// adds a text label with score, position and angle and invalidates the display so
        /// everything is repainted.
        /// </summary>
        public void ShowResultInDisplayShowText(QilDisplay qilDisplay, int nResultIndex)
        {
            if ((nResultIndex < 0) || (nResultIndex >= GetResultsCount()))
            {
                return;
            }

            QilPatternType nPatternType = QilPatternType.Circle;
            QilDll.QIL_POINTF ptBase = new QilDll.QIL_POINTF();
            double dParam1 = 10; double dParam2 = 10; double dParam3 = 10; double dParam4 = 10;
            GetPatternParam(ref nPatternType, ref ptBase, ref dParam1, ref dParam2, ref dParam3, ref dParam4);

            QilDll.CQilSearchResult res = GetResult(nResultIndex);
            QilDll.QIL_POINTF stOriginPt = new QilDll.QIL_POINTF();
            stOriginPt.x = res.fOriginX;
            stOriginPt.y = res.fOriginY;
            if (nPatternType == QilPatternType.Edge)
            {
                QilDll.QIL_RECTF rectTarin = GetTrainRect();
                double fResAngle = 0;
                QilDll.QIL_RECTF rectResult = GetResultMapRect(nResultIndex, rectTarin, ref fResAngle);
                qilDisplay.StaticGraphicsAddRectAffine(rectResult, fResAngle, Color.Red);

                QilDll.QIL_POINTF ptOrigin = new QilDll.QIL_POINTF();
                double dOriginAxisLenX = 0; double dOriginAxisLenY = 0; double dOriginAxisAng = 0;
                GetTrainOrigin(ref ptOrigin, ref dOriginAxisLenX, ref dOriginAxisLenY, ref dOriginAxisAng);
                qilDisplay.StaticGraphicsAddAxisXY(stOriginPt, dOriginAxisLenX, dOriginAxisLenY, dOriginAxisAng + res.fAngle, Color.LightGreen);
            }
            else if (nPatternType == QilPatternType.Circle)
            {
                //arc 
                QilDll.QIL_POINTF[] arc_ps = new QilDll.QIL_POINTF[101];
                double dRadius = dParam1;
                if ((QilDll.InitFlag & 1) != 0)
                {
                    dRadius = dParam1 * res.fScale;
                }
                for (int i = 0; i <= 100; i++)
                {
                    arc_ps[i].x = stOriginPt.x + dRadius * (float)(Math.Cos(i * 6.28f / 100f));
                    arc_ps[i].y = stOriginPt.y + dRadius * (float)(Math.Sin(i * 6.28f / 100f));
                }
                qilDisplay.StaticGraphicsAddCurve(arc_ps, Color.FromArgb(0, 255, 0));
                qilDisplay.StaticGraphicsAddCrossLine(stOriginPt, dParam1, Color.FromArgb(0, 255, 0));
            }
            else if (nPatternType == QilPatternType.Cross)
            {
                QIL_ID crossContour = QilDll.QIL_CreateCrossLine(stOriginPt,
                                                      dParam1, dParam2, dParam3, dParam4, res.fAngle,
                                                      Color.FromArgb(0, 255, 0),
                                                      Color.LightGreen);
                qilDisplay.StaticGraphicsAddContour(crossContour);
            }
            else if (nPatternType == QilPatternType.Rectangle)
            {
                QilDll.QIL_RECTF rectPattern = new QilDll.QIL_RECTF();
                rectPattern.x = stOriginPt.x - dParam1 / 2;
                rectPattern.y = stOriginPt.y - dParam2 / 2;
                rectPattern.w = dParam1;
                rectPattern.h = dParam2;
                qilDisplay.StaticGraphicsAddRectAffine(rectPattern, res.fAngle, Color.FromArgb(0, 255, 0));
                qilDisplay.StaticGraphicsAddCrossLine(stOriginPt, 10, Color.FromArgb(0, 255, 0));
            }
            // Reuses ptBase as the label anchor, 10 pixels right of and below the result origin.
            ptBase.x = stOriginPt.x + 10;
            ptBase.y = stOriginPt.y + 10;
            // Each value is rounded to one decimal. For example, score 87.46 at (120.04, 64.3)
            // with angle -2 prints as "s=87.5,x=120.0,y=64.3,a=-2.0".
            string strText = string.Format("s={0:0.0},x={1:0.0},y={2:0.0},a={3:0.0}", res.fScore, res.fOriginX, res.fOriginY, res.fAngle);
            qilDisplay.StaticGraphicsAddText(strText, ptBase, 16, Color.LightGreen);
            qilDisplay.Invalidate();
        }



        #endregion

        // 释放
        public void Dispose()
        {
            // Frees the native tool once and zeroes the handle, so repeated calls and the
            // finalizer do nothing more. FastPatten is not released here.
            if (m_toolId != 0)
            {
                QilDll.QIL_FreeSearchTool(m_toolId);
                m_toolId = 0;
            }
        }

        ~QilSearchPatternTool()
        {
            // Same release as Dispose, for instances that were never disposed.
            if (m_toolId != 0)
            {
                QilDll.QIL_FreeSearchTool(m_toolId);
                m_toolId = 0;
            }
        }

        /// <summary>
        /// Last successfully loaded recipe path. It starts empty and is compared by the
        /// two-argument LoadParamFromFile.
        /// </summary>
        private string m_strCurParamFile = "";

    }
}
