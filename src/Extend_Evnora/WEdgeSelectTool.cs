/*
 * Manages a rectangular edge-search region that is drawn as a draggable nine-node contour on a
 * QilDisplay, and runs edge point extraction inside it through a WEdgeImage. Four bool properties
 * mirror bit flags in the WEdgeImage SELECTMODE. Setting WDS decodes the flags into them through
 * GetWorkMode, and setting any one of them re-encodes all four through ReSetWorkMode.
 * AddEdgeShowSelectTool must run before the drag handler or GetEdgeSelectResult, because both read
 * display_NowWork. It draws the region built by CreateShowTool and subscribes DelegateContourDrag,
 * which keeps ptCen_Now, dRectWidth and dRectHeight in step with the user's drags.
 * GetEdgeSelectResult then reads the nine nodes back, cuts that rectangle out of the display image
 * and hands it to the WEdgeImage to find edge points.
 */
using System;
using System.Drawing;

namespace PelviLio.Extend_Evnora
{
    public class WEdgeSelectTool
    {
        /// <summary>
        /// Mode bits are OR-ed into one int. 1, 16, 256 and 4096 are distinct powers of two, so
        /// GetWorkMode can test each flag on its own with a bitwise AND.
        /// </summary>
        public const int SELECTEDGE_MODE_EDGEGREE = 1;              //开启毛刺判断和边缘上下端点判断
        #region 选面模式
        public const int SELECTEDGE_MODE_GRAYBIGLIMIT = 16;         //更亮的灰度为目标 
        #endregion
        #region 判断查找方式
        public const int SELECTEDGE_MODE_AIMPOSISMIDDLE = 256;      //以中间位置为目标；关闭时以两边位置为目标
        public const int SELECTEDGE_MODE_REVERSE = 4096;            //关闭时从上向下找，从左向右；打开相反
        #endregion
        /// <summary>
        /// Name under which the interactive contour is registered on the display.
        /// DelegateContourDrag and GetEdgeSelectResult look the contour up by the current value, so
        /// changing NAME after AddEdgeShowSelectTool makes those lookups use the new name.
        /// </summary>
        private string sEdgeSelectToolName = null;
        /// <summary>
        /// Current region size in image units. Drags on edge nodes rewrite this together with
        /// ptCen_Now, so SIZE_WIDTH and SIZE_HEIGHT report the dragged size.
        /// </summary>
        private double dRectWidth = 100;
        private double dRectHeight = 100;

        #region UI软件利用的变量
        /// <summary>
        /// Centre of the search region. The first constructor takes it directly; the second derives
        /// it from the rectangle's corner plus half its size.
        /// </summary>
        private QilDll.QIL_POINTF ptCen_Now;
        private WEdgeImage m_WDS = null;
        /// <summary>
        /// Replacing the WEdgeImage reloads the four flag properties from its SELECTMODE, so the
        /// bools describe the newly assigned object.
        /// </summary>
        public WEdgeImage WDS
        {
            get
            {
                return m_WDS;
            }
            set
            {
                m_WDS = value;
                GetWorkMode();
            }
        }
        private bool m_bCheckZeroPoint = false;//将跳变为0的点也作为可选区域
        public bool CheckZeroPoint
        {
            get
            {
                return m_bCheckZeroPoint;
            }
            set
            {
                m_bCheckZeroPoint = value;
                // Each of the four flag setters rebuilds the whole mode from all four bools rather
                // than toggling one bit, so any SELECTMODE bits other than 1, 16, 256 and 4096 are
                // cleared. Example: mode 4097 (REVERSE|EDGEGREE) becomes 4113 when AimNearWhite is
                // set true. m_WDS must be non-null here.
                m_WDS.SELECTMODE = this.ReSetWorkMode();
            }
        }
        private bool m_bAimNearWhite = false;//更亮的灰度为目标 
        public bool AimNearWhite
        {
            get
            {
                return m_bAimNearWhite;
            }
            set
            {
                m_bAimNearWhite = value;
                m_WDS.SELECTMODE = this.ReSetWorkMode();
            }
        }
        private bool m_bAimPosisMidle = false;
        public bool AimPosisMidle
        {
            get
            {
                return m_bAimPosisMidle;
            }
            set
            {
                m_bAimPosisMidle = value;
                m_WDS.SELECTMODE = this.ReSetWorkMode();
            }
        }
        private bool m_bOrderReverse = false;
        public bool OrderReverse
        {
            get
            {
                return m_bOrderReverse;
            }
            set
            {
                m_bOrderReverse = value;
                m_WDS.SELECTMODE = this.ReSetWorkMode();
            }
        }
        /// <summary>
        /// Display the tool is attached to. It stays null until AddEdgeShowSelectTool runs, and
        /// both the drag handler and GetEdgeSelectResult dereference it.
        /// </summary>
        private QilDisplay display_NowWork;
        public QilDisplay Display_NowWork
        {
            get
            {
                return display_NowWork;
            }
        }
        /// <summary>
        /// Guards AddEdgeShowSelectTool and ClearEdgeShowSelecTool, so the drag handler is
        /// subscribed at most once and is removed only after it was added.
        /// </summary>
        private bool bIsCreat = false;
        #endregion
        /// <summary>
        /// Sets the mode first and decodes it into the flag bools before storing spacing and
        /// direction. nShowSpace later divides the region size in CreateShowTool, so it must be
        /// non-zero by the time the region is drawn.
        /// </summary>
        public WEdgeSelectTool(string sToolName, QilDll.QIL_POINTF ptCen,
            double dPartWidth, double dPartHeight, int nShowSpace, int nShowMode, int nShowDirect)
        {
            if (m_WDS == null)
            {
                m_WDS = new WEdgeImage();
            }
            m_WDS.SELECTMODE = nShowMode;
            GetWorkMode();
            m_WDS.SELECTSPACE = nShowSpace;
            m_WDS.SELECTDIR = nShowDirect;
            sEdgeSelectToolName = sToolName;
            ptCen_Now = ptCen;
            dRectWidth = dPartWidth;
            dRectHeight = dPartHeight;
        }
        /// <summary>
        /// Builds the tool from a search rectangle given as top-left corner plus size. Example:
        /// x=10, y=20, w=100, h=40 gives centre (60, 40). This constructor sets no mode, spacing or
        /// direction and does not call GetWorkMode, so the flag bools stay false until WDS or a
        /// flag property is assigned.
        /// </summary>
        public WEdgeSelectTool(string sToolName, QilDll.QIL_RECTF Searchrectf)
        {
            m_WDS = new WEdgeImage();
            sEdgeSelectToolName = sToolName;
            ptCen_Now = new QilDll.QIL_POINTF();
            ptCen_Now.x = Searchrectf.x + Searchrectf.w / 2;
            ptCen_Now.y = Searchrectf.y + Searchrectf.h / 2;
            dRectWidth = Searchrectf.w;
            dRectHeight = Searchrectf.h;
        }
        public string NAME
        {
            set
            {
                sEdgeSelectToolName = value;
            }
            get
            {
                return sEdgeSelectToolName;
            }

        }
        public double SIZE_WIDTH
        {
            get
            {
                return dRectWidth;
            }

        }
        public double SIZE_HEIGHT
        {
            get
            {
                return dRectHeight;
            }
        }

        /// <summary>
        /// Spacing, direction and gray limit are stored only in the WEdgeImage, not in this class.
        /// Spacing and direction are also read again whenever the contour is rebuilt after an edge
        /// drag.
        /// </summary>
        public int SHOW_SPACE
        {
            get
            {
                return m_WDS.SELECTSPACE;
            }
            set
            {
                m_WDS.SELECTSPACE = value;
            }
        }
        public int SHOW_DIRECT
        {
            get
            {
                return m_WDS.SELECTDIR;
            }
            set
            {
                m_WDS.SELECTDIR = value;
            }
        }
        public int SHOW_GRAYLIMIT
        {
            get
            {
                return m_WDS.GRAYJUDGE;
            }
            set
            {
                m_WDS.GRAYJUDGE = value;
            }
        }
        /// <summary>
        /// Encodes the four flag bools into a mode word that starts from zero, so the result holds
        /// no other bits.
        /// </summary>
        private int ReSetWorkMode()
        {
            int nMode = 0;
            if (m_bOrderReverse)
            {
                nMode |= SELECTEDGE_MODE_REVERSE;
            }
            if (m_bAimPosisMidle)
            {
                nMode |= SELECTEDGE_MODE_AIMPOSISMIDDLE;
            }
            if (m_bAimNearWhite)
            {
                nMode |= SELECTEDGE_MODE_GRAYBIGLIMIT;
            }
            if (m_bCheckZeroPoint)
            {
                nMode |= SELECTEDGE_MODE_EDGEGREE;
            }
            return nMode;
        }

        /// <summary>
        /// Inverse of ReSetWorkMode. It overwrites all four bools from their bits in the current
        /// WDS.SELECTMODE and needs WDS to be non-null.
        /// </summary>
        private void GetWorkMode()
        {
            int Tempmode = WDS.SELECTMODE;
            if ((Tempmode & SELECTEDGE_MODE_REVERSE) > 0)
            {
                m_bOrderReverse = true;
            }
            else
            {
                m_bOrderReverse = false;
            }
            if ((Tempmode & SELECTEDGE_MODE_AIMPOSISMIDDLE) > 0)
            {
                m_bAimPosisMidle = true;
            }
            else
            {
                m_bAimPosisMidle = false;
            }
            if ((Tempmode & SELECTEDGE_MODE_EDGEGREE) > 0)
            {
                m_bCheckZeroPoint = true;
            }
            else
            {
                m_bCheckZeroPoint = false;
            }
            if ((Tempmode & SELECTEDGE_MODE_GRAYBIGLIMIT) > 0)
            {
                m_bAimNearWhite = true;
            }
            else
            {
                m_bAimNearWhite = false;
            }
        }

        /// <summary>
        /// Drag callback raised by display_NowWork. It handles only events for this tool's own
        /// contour, and only when the display returns all nine nodes. The nodes are laid out as 0
        /// centre, 1 top-left, 2 top-middle, 3 top-right, 4 right-middle, 5 bottom-right, 6
        /// bottom-middle, 7 bottom-left and 8 left-middle, as set in AddEdgeShowSelectTool.
        /// </summary>
        private void DelegateContourDrag(string strName,    // Graphic object name.
                                 int nDragNode,             // Node index of this graphic that is being dragged.
                                 QilDll.QIL_POINTF ptDragNode,     // Original node position.
                                 QilDll.QIL_POINTF ptDragTo  // Position to drag to.
                                         )
        {
            if (strName != this.sEdgeSelectToolName || nDragNode < 0)
                return;

            QilDll.QIL_POINTF[] ptContourNode = new QilDll.QIL_POINTF[9];
            int[] NodeType = new int[9];
            QIL_ID ContourID = new QIL_ID();
            int num = 0;
            if (QilDll.QIL_ERR.Q_ERR_SUCCESS == QilDll.QIL_GetDisplayInteractiveContourByName(display_NowWork.DisplayID, sEdgeSelectToolName, ref ContourID, 9, ptContourNode, NodeType, ref num))
            {
                if (ContourID != (QIL_ID)0)
                {//只拖动修改点
                    if (9 == num)

                    {
                        QIL_ID NewContour = new QIL_ID();
                        // Centre and corner nodes move the whole region. Every node is shifted by
                        // the drag offset and a copy of the existing contour is translated, so the
                        // size stays the same. Example: a drag from (50,50) to (60,45) shifts all
                        // nodes by (+10,-5).
                        if (nDragNode == 0 || nDragNode == 1 || nDragNode == 3 || nDragNode == 5 || nDragNode == 7)
                        {
                            QilDll.QIL_ContourGetCopy(ContourID, ref NewContour);
                            double dx = ptDragTo.x - ptDragNode.x;
                            double dy = ptDragTo.y - ptDragNode.y;

                            for (int i = 0; i < 9; i++)
                            {
                                ptContourNode[i].x = ptContourNode[i].x + dx;
                                ptContourNode[i].y = ptContourNode[i].y + dy;
                            }
                            // Node 0 is the centre, so after the shift it becomes the new
                            // ptCen_Now.
                            ptCen_Now = ptContourNode[0];
                            QilDll.QIL_ContourMove(NewContour, dx, dy);
                        }
                        else if (nDragNode == 2)
                        {
                            // Top edge: only y changes. Height and centre come from the top and
                            // bottom nodes, then the middle row (0, 8, 4) and the top corners
                            // follow. Example: with top 50 and bottom 150, dragging the top to 30
                            // gives height 120 and centre y 90. The contour is rebuilt rather than
                            // moved because resizing changes the guide-line layout.
                            ptContourNode[2].y = ptDragTo.y;
                            // Math.Abs keeps the stored height positive even when the top is
                            // dragged past the bottom.
                            dRectHeight = Math.Abs(ptContourNode[6].y - ptContourNode[2].y);
                            ptCen_Now.y = (ptContourNode[6].y + ptContourNode[2].y) / 2;
                            ptContourNode[0].y = ptCen_Now.y;
                            ptContourNode[8].y = ptCen_Now.y;
                            ptContourNode[4].y = ptCen_Now.y;
                            ptContourNode[1].y = ptContourNode[2].y;
                            ptContourNode[3].y = ptContourNode[2].y;
                            NewContour = CreateShowTool(ptCen_Now, dRectWidth, dRectHeight, Color.Red, Color.LightGreen, m_WDS.SELECTSPACE, m_WDS.SELECTDIR);
                        }
                        else if (nDragNode == 4)
                        {
                            // Right edge: the same scheme on x. The middle column (0, 2, 6) and
                            // right corners 3 and 5 follow the new edge.
                            ptContourNode[4].x = ptDragTo.x;
                            ptCen_Now.x = (ptContourNode[8].x + ptContourNode[4].x) / 2;
                            dRectWidth = Math.Abs(ptContourNode[4].x - ptContourNode[8].x);
                            ptContourNode[0].x = ptCen_Now.x;
                            ptContourNode[2].x = ptCen_Now.x;
                            ptContourNode[6].x = ptCen_Now.x;
                            ptContourNode[5].x = ptContourNode[4].x;
                            ptContourNode[3].x = ptContourNode[4].x;

                            NewContour = CreateShowTool(ptCen_Now, dRectWidth, dRectHeight, Color.Red, Color.LightGreen, m_WDS.SELECTSPACE, m_WDS.SELECTDIR);
                        }
                        else if (nDragNode == 6)
                        {
                            // Bottom edge: mirrors the top-edge case but moves bottom corners 5
                            // and 7.
                            ptContourNode[6].y = ptDragTo.y;
                            ptCen_Now.y = (ptContourNode[6].y + ptContourNode[2].y) / 2;
                            dRectHeight = Math.Abs(ptContourNode[6].y - ptContourNode[2].y);
                            ptContourNode[0].y = ptCen_Now.y;
                            ptContourNode[8].y = ptCen_Now.y;
                            ptContourNode[4].y = ptCen_Now.y;
                            ptContourNode[5].y = ptContourNode[6].y;
                            ptContourNode[7].y = ptContourNode[6].y;

                            NewContour = CreateShowTool(ptCen_Now, dRectWidth, dRectHeight, Color.Red, Color.LightGreen, m_WDS.SELECTSPACE, m_WDS.SELECTDIR);
                        }
                        else if (nDragNode == 8)
                        {
                            // Left edge: mirrors the right-edge case but moves left corners 1 and
                            // 7.
                            ptContourNode[8].x = ptDragTo.x;
                            dRectWidth = Math.Abs(ptContourNode[4].x - ptContourNode[8].x);
                            ptCen_Now.x = (ptContourNode[8].x + ptContourNode[4].x) / 2;
                            ptContourNode[0].x = ptCen_Now.x;
                            ptContourNode[2].x = ptCen_Now.x;
                            ptContourNode[6].x = ptCen_Now.x;
                            ptContourNode[1].x = ptContourNode[8].x;
                            ptContourNode[7].x = ptContourNode[8].x;

                            NewContour = CreateShowTool(ptCen_Now, dRectWidth, dRectHeight, Color.Red, Color.LightGreen, m_WDS.SELECTSPACE, m_WDS.SELECTDIR);
                        }
                        // Node positions and the contour are handed over together, so the handles
                        // and the drawn rectangle agree.
                        QilDll.QIL_DisplayInteractiveGraphicsSetDragContourCopy(display_NowWork.DisplayID, sEdgeSelectToolName, NewContour, 9, ptContourNode, NodeType);
                    }
                }
            }
        }
       
        /// <summary>
        /// Attaches the tool to a display once; later calls return early until
        /// ClearEdgeShowSelecTool resets bIsCreat. The display's static and interactive graphics
        /// are cleared before the contour is looked up.
        /// </summary>
        public void AddEdgeShowSelectTool(QilDisplay ShowDisplay)
        {
            if (bIsCreat)
                return;
            display_NowWork = ShowDisplay;
            display_NowWork.m_DelegateContourDrag += new On_DelegateContourDrag(DelegateContourDrag);
            display_NowWork.StaticGraphicsClear();
            display_NowWork.InteractiveGraphicsClear();

            QilDll.QIL_POINTF[] ptContourNode = new QilDll.QIL_POINTF[9];
            int[] NodeType = new int[9];
            QIL_ID ContourID = new QIL_ID();
            int num = 0;

            // A contour is drawn and its nodes set only when the display does not already hold one
            // under this name with nine nodes. Otherwise the existing nodes are kept.
            QilDll.QIL_POINTF ptCen_Part = ptCen_Now;
            if (QilDll.QIL_ERR.Q_ERR_SUCCESS != QilDll.QIL_GetDisplayInteractiveContourByName(display_NowWork.DisplayID, sEdgeSelectToolName, ref ContourID, 9, ptContourNode, NodeType, ref num)
                || ContourID == (QIL_ID)0 || 9 != num)
            {
                ContourID = CreateShowTool(ptCen_Part, dRectWidth, dRectHeight, Color.Red, Color.LightGreen, m_WDS.SELECTSPACE, m_WDS.SELECTDIR);

                display_NowWork.InteractiveGraphicsAddContour(ContourID, Color.Green, sEdgeSelectToolName, 0);
                // The eight outer handles run clockwise from the top-left corner around centre
                // node 0, and DelegateContourDrag and GetEdgeSelectResult depend on these indices.
                // Example: centre (100,100) and size 80×40 put node 1 at (60,80) and node 5 at
                // (140,120).
                ptContourNode[0].x = ptCen_Part.x;
                ptContourNode[0].y = ptCen_Part.y;
                ptContourNode[1].x = ptCen_Part.x - dRectWidth / 2;
                ptContourNode[1].y = ptCen_Part.y - dRectHeight / 2;
                ptContourNode[2].x = ptCen_Part.x;
                ptContourNode[2].y = ptCen_Part.y - dRectHeight / 2;
                ptContourNode[3].x = ptCen_Part.x + dRectWidth / 2;
                ptContourNode[3].y = ptCen_Part.y - dRectHeight / 2;
                ptContourNode[4].x = ptCen_Part.x + dRectWidth / 2;
                ptContourNode[4].y = ptCen_Part.y;
                ptContourNode[5].x = ptCen_Part.x + dRectWidth / 2;
                ptContourNode[5].y = ptCen_Part.y + dRectHeight / 2;
                ptContourNode[6].x = ptCen_Part.x;
                ptContourNode[6].y = ptCen_Part.y + dRectHeight / 2;
                ptContourNode[7].x = ptCen_Part.x - dRectWidth / 2;
                ptContourNode[7].y = ptCen_Part.y + dRectHeight / 2;
                ptContourNode[8].x = ptCen_Part.x - dRectWidth / 2;
                ptContourNode[8].y = ptCen_Part.y;
                // Centre and corners get the move type, and each edge midpoint gets the type for
                // its side. This matches which branch of DelegateContourDrag handles each index.
                NodeType[0] = QilDll.NODE_TYPE_BOX_MOVE;
                NodeType[1] = QilDll.NODE_TYPE_BOX_MOVE;
                NodeType[2] = QilDll.NODE_TYPE_BOX_UP;
                NodeType[3] = QilDll.NODE_TYPE_BOX_MOVE;
                NodeType[4] = QilDll.NODE_TYPE_BOX_RIGHT;
                NodeType[5] = QilDll.NODE_TYPE_BOX_MOVE;
                NodeType[6] = QilDll.NODE_TYPE_BOX_DOWN;
                NodeType[7] = QilDll.NODE_TYPE_BOX_MOVE;
                NodeType[8] = QilDll.NODE_TYPE_BOX_LEFT;
                QilDll.QIL_DisplayInteractiveGraphicsContourSetNode(display_NowWork.DisplayID, sEdgeSelectToolName, 9, ptContourNode, NodeType);
            }
            bIsCreat = true;
            display_NowWork.Invalidate();

        }

        /// <summary>
        /// Detaches the drag handler and clears the interactive graphics; static graphics such as
        /// edge marks are left in place. A new delegate with the same target and method removes the
        /// one that was added.
        /// </summary>
        public void ClearEdgeShowSelecTool()
        {
            if (!bIsCreat)
                return;
            display_NowWork.m_DelegateContourDrag -= new On_DelegateContourDrag(DelegateContourDrag);
            display_NowWork.InteractiveGraphicsClear();
            display_NowWork.Invalidate();
            bIsCreat = false;
        }
        /// <summary>
        /// Builds the region's contour. It first adds a closed rectangle in RectColor, using five
        /// points with the last repeating the first. It then adds guide lines with small arrowheads
        /// in ArrowsColor, spaced nSpace apart across the region.
        /// </summary>
        public QIL_ID CreateShowTool(QilDll.QIL_POINTF ptCen, double dWidth, double dHeight, Color RectColor, Color ArrowsColor, int nSpace, int nShowDirect)
        {
            #region 搜索区域标记
            QIL_ID ContourID = new QIL_ID();
            QilDll.QIL_CreateContour(ref ContourID, RectColor);
            QilDll.QIL_POINTF[] ptArray = new QilDll.QIL_POINTF[5];
            ptArray[0].x = ptCen.x - dWidth / 2;
            ptArray[0].y = ptCen.y - dHeight / 2;
            ptArray[1].x = ptCen.x + dWidth / 2;
            ptArray[1].y = ptCen.y - dHeight / 2;
            ptArray[2].x = ptCen.x + dWidth / 2;
            ptArray[2].y = ptCen.y + dHeight / 2;
            ptArray[3].x = ptCen.x - dWidth / 2;
            ptArray[3].y = ptCen.y + dHeight / 2;
            ptArray[4].x = ptCen.x - dWidth / 2;
            ptArray[4].y = ptCen.y - dHeight / 2;
            QilDll.QIL_ContourAddCurve(ContourID, ptArray, RectColor);

            int nNumShowArrow = 0;//屏幕粗定位箭头
            // For QIL_DIR_MIN_X1_MAX_X2 the guide lines are horizontal and counted along the
            // height; for any other direction they are vertical and counted along the width. The
            // double is cast to int before the integer division, and a zero nSpace throws
            // DivideByZeroException.
            if (nShowDirect == (int)QilDll.QIL_DIRECTION.QIL_DIR_MIN_X1_MAX_X2)
            {
                nNumShowArrow = (int)dHeight / nSpace;
            }
            else
            {
                nNumShowArrow = (int)dWidth / nSpace;
            }
            // With fewer than two divisions no interior line fits, so only the rectangle is
            // returned.
            if (nNumShowArrow < 2)
            {
                return ContourID;
            }
            // Lines are drawn for i = 1 to n-1, which keeps them inside the rectangle. Example:
            // height 100 and space 20 give n = 5, with lines at 20, 40, 60 and 80 below the top.
            for (int i = 1; i < nNumShowArrow; i++)
            {
                QilDll.QIL_POINTF[] ptArrowBarp = new QilDll.QIL_POINTF[2];
                QilDll.QIL_POINTF[] ptArrowSurf = new QilDll.QIL_POINTF[3];
                if (nShowDirect == (int)QilDll.QIL_DIRECTION.QIL_DIR_MIN_X1_MAX_X2)
                {
                    ptArrowBarp[0].x = ptCen.x - dWidth / 2;
                    ptArrowBarp[0].y = (ptCen.y - dHeight / 2) + i * nSpace;
                    ptArrowBarp[1].x = ptCen.x + dWidth / 2;
                    ptArrowBarp[1].y = (ptCen.y - dHeight / 2) + i * nSpace;

                    // The arrowhead tip sits on the centre column at the line. Its wings are 4
                    // units back in x and 2 units either side, so it points toward larger x.
                    ptArrowSurf[0].x = ptCen.x - 4;
                    ptArrowSurf[0].y = (ptCen.y - dHeight / 2) + i * nSpace - 2;
                    ptArrowSurf[1].x = ptCen.x;
                    ptArrowSurf[1].y = (ptCen.y - dHeight / 2) + i * nSpace;
                    ptArrowSurf[2].x = ptCen.x - 4;
                    ptArrowSurf[2].y = (ptCen.y - dHeight / 2) + i * nSpace + 2;
                }
                else
                {
                    ptArrowBarp[0].x = (ptCen.x - dWidth / 2) + i * nSpace;
                    ptArrowBarp[0].y = ptCen.y - dHeight / 2;
                    ptArrowBarp[1].x = (ptCen.x - dWidth / 2) + i * nSpace;
                    ptArrowBarp[1].y = ptCen.y + dHeight / 2;

                    // Here the tip sits on the centre row with wings 4 units above and 2 either
                    // side in x, so it points toward larger y.
                    ptArrowSurf[0].x = (ptCen.x - dWidth / 2) + i * nSpace - 2;
                    ptArrowSurf[0].y = ptCen.y - 4;
                    ptArrowSurf[1].x = (ptCen.x - dWidth / 2) + i * nSpace;
                    ptArrowSurf[1].y = ptCen.y ;
                    ptArrowSurf[2].x = (ptCen.x - dWidth / 2) + i * nSpace + 2;
                    ptArrowSurf[2].y = ptCen.y - 4;
                }
                QilDll.QIL_ContourAddCurve(ContourID, ptArrowBarp, ArrowsColor);
                QilDll.QIL_ContourAddCurve(ContourID, ptArrowSurf, ArrowsColor);
            }
            #endregion
            return ContourID;
        }

        /// <summary>
        /// Reads the current region back from the display, extracts edge points inside it and
        /// optionally marks them. SelectRect starts all-zero and is filled only when the contour is
        /// found with nine nodes. Its origin is node 1, its width spans nodes 8 to 4 and its height
        /// spans nodes 2 to 6.
        /// </summary>
        public int[,] GetEdgeSelectResult(ref QilDll.QIL_RECTF SelectRect, Boolean ShowPos)
        {
            SelectRect = new QilDll.QIL_RECTF();

            //读取选取区位置
            QilDll.QIL_POINTF[] ptContourNode = new QilDll.QIL_POINTF[9];
            int[] NodeType = new int[9];
            QIL_ID ContourID = new QIL_ID();
            int num = 0;
            if (QilDll.QIL_ERR.Q_ERR_SUCCESS == QilDll.QIL_GetDisplayInteractiveContourByName(display_NowWork.DisplayID, sEdgeSelectToolName, ref ContourID, 9, ptContourNode, NodeType, ref num))
            {
                if (ContourID != (QIL_ID)0)
                {
                    if (9 == num)
                    {
                        SelectRect.x = ptContourNode[1].x;
                        SelectRect.y = ptContourNode[1].y;
                        SelectRect.w = ptContourNode[4].x - ptContourNode[8].x;
                        SelectRect.h = ptContourNode[6].y - ptContourNode[2].y;
                    }
                }
            }

            //读取选取区图像边缘点位置
            QIL_ID TempImage = new QIL_ID();
            // The region is copied out as a separate image, so the WEdgeImage works in sub-image
            // coordinates. The copy is freed before returning.
            QilDll.QIL_GetSubImage(ref TempImage, display_NowWork.Image, SelectRect);
            WDS.IMAGEDATA = TempImage;

            bool bGotPoints = WDS.GetPointList();

            if (bGotPoints && ShowPos)
            {
                display_NowWork.StaticGraphicsClear();
                // EDGEPOINTLIST is read as rows of (x, y). Rows with a negative coordinate are
                // skipped, and the rest are shifted by the region origin into display coordinates
                // before a size-5 cross is drawn. Example: point (12, 7) in a region at (60, 80)
                // is marked at (72, 87).
                int nPointCount = WDS.EDGEPOINTLIST.GetLength(0);
                for (int i = 0; i < nPointCount; i++)
                {
                    QilDll.QIL_POINTF MarkPoint = new QilDll.QIL_POINTF();
                    if (WDS.EDGEPOINTLIST[i, 0] < 0 || WDS.EDGEPOINTLIST[i, 1] < 0) { continue; }
                    MarkPoint.x = WDS.EDGEPOINTLIST[i, 0] + SelectRect.x;
                    MarkPoint.y = WDS.EDGEPOINTLIST[i, 1] + SelectRect.y;

                    if (MarkPoint.x >= 0 && MarkPoint.y >= 0)
                    {
                        display_NowWork.StaticGraphicsAddCrossLine(MarkPoint, 5, Color.Red);
                    }
                }
                display_NowWork.Invalidate();
            }
            // The returned array is not shifted; its points are relative to SelectRect, so callers
            // add SelectRect.x and SelectRect.y to get display coordinates. When ShowPos is false
            // or GetPointList reports failure, nothing is drawn but EDGEPOINTLIST is still
            // returned.
            QilDll.QIL_FreeImage(TempImage);
            return WDS.EDGEPOINTLIST;
        }
    }
}
