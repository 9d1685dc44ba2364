/*
 * Wraps a native image library loaded as "QIL" so managed code can call it. Private DllImport
 * declarations bind the native entry points, and public static methods expose them again with
 * QIL_ID handles instead of raw 64-bit ids, System.Drawing.Color instead of packed 0x00bbggrr
 * ints, and managed arrays instead of pointers. Images, displays, contours, search, binary, blob,
 * edge and calibrate tools, and cameras are created through wrappers that fill a local long by
 * ref, cast it to QIL_ID and return the native QIL_ERR; matching Free calls release them. Open
 * starts the library and records the outcome in a static flag that IsEnable reports, and Close
 * shuts it down. Managed helpers built on the bindings cover 2D vector math, stepping through
 * numbered files, a binary file format for contours and raw images, and a builder that draws a
 * rotated cross outline into a new contour.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Cryptography;

namespace PelviLio
{
    /// <summary>
    /// Every member is static, and the nested types are only data shapes, so the class carries
    /// process-wide state: the enable flag, the search-support flag and the init flag below are
    /// shared by all callers in the process.
    /// </summary>
    public class QilDll
    {
        /// <summary>
        /// Header written ahead of the raw pixel bytes by QIL_SaveImageToFile and read back by
        /// QIL_LoadImageFromFile. Its four ints, in this order, are the on-disk layout, and the
        /// loader sizes its read with Marshal.SizeOf of this struct. Adding, removing or reordering
        /// fields therefore makes files written earlier unreadable.
        /// </summary>
        private struct ImageFileHead
        {
            /// <summary>
            /// Pixel width as reported by QIL_GetImageWidth. The loader rejects any value of zero
            /// or below.
            /// </summary>
            public int nWidth;
            /// <summary>
            /// Row count. Multiplied by nScanWidth, it gives the number of pixel bytes that follow
            /// the header.
            /// </summary>
            public int nHeight;
            /// <summary>
            /// Bit depth from QIL_GetImageBitCount. It goes back into QIL_CreateImage unchanged
            /// when the file is loaded.
            /// </summary>
            public int nBitCount;
            /// <summary>
            /// Row stride in bytes as reported by the library. The pixel block on disk is nHeight
            /// times this value; for example, 480 rows with a stride of 640 take 307200 bytes.
            /// </summary>
            public int nScanWidth;
        };

        #region variable

        /// <summary>
        /// Written only by Open and Close and read only by IsEnable. No wrapper here checks it
        /// before calling the native side, so it only tells callers whether Open succeeded.
        /// </summary>
        private static bool m_bEnable = false;
        /// <summary>
        /// Starts true and is cleared only when InitFlag is set to -1. Nothing here sets it back,
        /// so once it is cleared, SupportSearch reports false for the rest of the process.
        /// </summary>
        private static bool m_bSupportSearch = true;
        /// <summary>
        /// Backing store for InitFlag. It starts at 0 and is changed only through that property's
        /// setter.
        /// </summary>
        private static int m_nInitFlag = 0;

        /// <summary>
        /// These three constants are float literals (note the f suffix) widened to double. They
        /// therefore carry float precision, not full double precision.
        /// </summary>
        private const double PAI = 3.14159274101257f;
        private const double PAI2 = 6.28318548202515f;
        private const double PAI1_2 = 1.57079637050629f;
        /// <summary>
        /// 1.0f / 1000.0f is evaluated in float arithmetic before widening, so the stored double is
        /// about 0.0010000000475 rather than exactly 0.001. MATH_MIN_DIST is computed the same way.
        /// </summary>
        private const double MATH_MIN_ANG = (1.0f / 1000.0f);
        private const double MATH_MIN_DIST = (1.0f / 1000000.0f);

        /// <summary>
        /// These are distinct single bits (1, 2 and 4), so they can be combined with |. For
        /// example, INI_PARAM_DISMIL | INI_PARAM_TRIMLINEAR is 5.
        /// </summary>
        public const int INI_PARAM_DISMIL = 1;					//程序初始化时禁止出现警告信息框
        public const int INI_PARAM_TRIMNORMAL = 2;				//设置图象颜色偏移(普通模式)
        public const int INI_PARAM_TRIMLINEAR = 4;				//设置图象颜色偏移(调整直线性）



        #endregion

        #region  enum defination

        public const double Q_RECT_MINSIZE = 1;		//最小矩形尺寸

        /// <summary>
        /// These values come back unchanged from the native calls, so each number must equal the
        /// code the library returns. Open branches on Q_ERR_INVALIDKEY and Q_ERR_SUCCESS. The
        /// helpers here that inspect results compare only against Q_ERR_SUCCESS and treat every
        /// other value alike.
        /// </summary>
        public enum QIL_ERR
        {
            /// <summary>
            /// Zero is the only success value. Every nonzero code counts as failure wherever this
            /// class checks a result.
            /// </summary>
            Q_ERR_SUCCESS = 0,					//操作成功
            Q_ERR_FAIL = 1,					    //操作多数失败
            Q_ERR_INVALIDPARAM = 2,					// 无效参数
            Q_ERR_RWFILE = 3,					    //文件读写错误
            Q_ERR_INVALIDKEY = 4,					//Software Licence Invalid
            Q_ERR_INVALIDFUN = 5,					//Function Disable

            Q_ERR_NOFINDGRAPH = 10,				    //显示区域没有相应的图形数据
        }

        public enum QIL_DIRECTION
        {
            QIL_DIR_MIN_X1_MAX_X2 = 0,
        }

        /// <summary>
        /// The drag calls fill this type through ref QIL_CURSOR, which marshals as the enum's
        /// underlying int, so these numbers must track the native cursor codes. The value -1 means
        /// no cursor, and the arrow starts at 0.
        /// </summary>
        public enum QIL_CURSOR
        {
            QIL_CURSOR_NULL = -1,		//null
            QIL_CURSOR_ARROW = 0,		//pointer
            QIL_CURSOR_MOVE = 1,		//move pointer
            QIL_CURSOR_ROTATE = 2,		//rotate pointer
            QIL_CURSOR_LEFT = 3,		//left pointer
            QIL_CURSOR_RIGHT = 4,		//right pointer
            QIL_CURSOR_UP = 5,			//up pointer
            QIL_CURSOR_DOWN = 6,		//down pointer
            QIL_CURSOR_LT = 7,			//left-top pointer
            QIL_CURSOR_RT = 8,			//right-top pointer
            QIL_CURSOR_LB = 9,			//left-bottom pointer
            QIL_CURSOR_RB = 10,		    //right-bottom pointer
            QIL_CURSOR_DRAGMOVE = 11,	//drag move
        }

        /// <summary>
        /// Graph kinds numbered 1 to 6 and kept as plain ints rather than an enum. They can be
        /// compared directly with int values such as the graphType that
        /// QIL_GetDisplayInteractiveGraphicsByName writes back.
        /// </summary>
        public const int GRAPHTYPE_RECT = 1;
        public const int GRAPHTYPE_CIRCLE = 2;
        public const int GRAPHTYPE_CROSSLINE = 3;
        public const int GRAPHTYPE_AXISXY = 4;
        public const int GRAPHTYPE_CURVE = 5;
        public const int GRAPHTYPE_AFFINERECT = 6;

        /// <summary>
        /// These are bit flags: QIL_IA_ATTRIB_DISABLE_CHANGESIZE | QIL_IA_ATTRIB_DISABLE_ROTATE
        /// gives 0x03 and blocks both, while 0x00 sets neither. The interactive add wrappers take
        /// their attrib as a plain int, which can hold such a combination.
        /// </summary>
        public const int QIL_IA_ATTRIB_NULL = 0x00;		//没有控制能力
        public const int QIL_IA_ATTRIB_DISABLE_CHANGESIZE = 0x01;	//引用调整大小禁止
        public const int QIL_IA_ATTRIB_DISABLE_ROTATE = 0x02;		//图形旋转禁止


        /// <summary>
        /// Node codes run from 0 to 3 for the four side midpoints, 4 to 7 for the corners, then 8
        /// to 11 for move, drag, cross and arc. They are plain ints, the same element type as the
        /// int[] node-type arrays passed to the contour node calls.
        /// </summary>
        public const int NODE_TYPE_BOX_UP = 0;	//BOX的上边中点
        public const int NODE_TYPE_BOX_DOWN = 1;	//BOX的下边中点
        public const int NODE_TYPE_BOX_LEFT = 2;	//BOX的左边中点
        public const int NODE_TYPE_BOX_RIGHT = 3;	//BOX的右边中点

        public const int NODE_TYPE_BOX_RT = 4;	//BOX的右上角
        public const int NODE_TYPE_BOX_RB = 5;	//BOX的右下角
        public const int NODE_TYPE_BOX_LB = 6;	//BOX的左下角
        public const int NODE_TYPE_BOX_LT = 7;	//BOX的左上角

        /// <summary>
        /// The move and drag codes follow directly after the eight box handles, so the box codes
        /// form one contiguous range from 0 to 9.
        /// </summary>
        public const int NODE_TYPE_BOX_MOVE = 8;//BOX中间拖动
        public const int NODE_TYPE_BOX_DRAG = 9;//原点拖动

        /// <summary>
        /// Both of these codes come after the box range. Note that NODE_TYPE_ARC carries the same
        /// trailing comment as NODE_TYPE_CROSS, so only the value tells them apart.
        /// </summary>
        public const int NODE_TYPE_CROSS = 10;//crossline传动核心点
        public const int NODE_TYPE_ARC = 11;//crossline传动核心点


        /// <summary>
        /// Speed levels form an ascending scale from 0 to 4 with no gaps. They are kept as ints so
        /// they can be passed directly as the int speed arguments of the search parameter calls.
        /// </summary>
        public const int SEARCH_VERYLOW = 0;	//搜索速度 极低
        public const int SEARCH_LOW = 1;			//搜索速度 低
        public const int SEARCH_MEDIUM = 2;		//搜索速度 中
        public const int SEARCH_HIGH = 3;		//搜索速度 高
        public const int SEARCH_VERYHIGH = 4;	//搜索速度 极高

        /// <summary>
        /// Bit mask values meant to be OR-ed together. BLOB_PARAM_8CONN occupies the low bit and
        /// the measurement flags start at 0x10; for example, BLOB_PARAM_AREA | BLOB_PARAM_BOX |
        /// BLOB_PARAM_CHAINS gives 0x150.
        /// </summary>
        public const int BLOB_PARAM_8CONN = 0x01;
        public const int BLOB_PARAM_AREA = 0x10;
        public const int BLOB_PARAM_GRAVITY = 0x20;
        public const int BLOB_PARAM_BOX = 0x40;
        public const int BLOB_PARAM_AVEGRAY = 0x80;
        public const int BLOB_PARAM_CHAINS = 0x100;

        /// <summary>
        /// Bit mask values. EDGE_PARAM_DARK (0x1000) is listed before EDGE_PARAM_FITLINE (0x100),
        /// but every value is a separate bit; for example, GRAVITY | FITCIRCLE | DARK gives 0x10A0.
        /// </summary>
        public const int EDGE_PARAM_ELONGATION = 0x01;
        public const int EDGE_PARAM_MEAN_DIAMETER = 0x02;
        public const int EDGE_PARAM_CONVEX_PERIMETER = 0x04;
        public const int EDGE_PARAM_GRAVITY = 0x20;
        public const int EDGE_PARAM_BOX = 0x40;
        public const int EDGE_PARAM_FITCIRCLE = 0x80;
        public const int EDGE_PARAM_DARK = 0x1000;
        public const int EDGE_PARAM_FITLINE = 0x100;

        /// <summary>
        /// Resolution levels from 0 to 4, built like the SEARCH_ speed scale. They are plain ints
        /// that fit the int nRes argument of the edge tool parameter calls.
        /// </summary>
        public const int EDGE_RES_VERYLOW = 0;
        public const int EDGE_RES_LOW = 1;
        public const int EDGE_RES_MEDIUM = 2;
        public const int EDGE_RES_HIGH = 3;
        public const int EDGE_RES_VERYHIGH = 4;

        /// <summary>
        /// A three-way choice rather than a bit mask: 0 leaves the decision to the algorithm, while
        /// 1 and 2 force black or white targets.
        /// </summary>
        public const int FOREGROUND_DEFAULT = 0;	//Blob算法本身确定目标是黑还是白
        public const int FOREGROUND_BLACK = 1;	//目标必须是黑色前景
        public const int FOREGROUND_WHITE = 2;	//目标必须是白色前景
        #endregion

        #region structure defination

        /// <summary>
        /// Passed by value to the native calls. C# structs use sequential layout by default, so the
        /// field order x, y, w, h is the layout the native side reads. The QIL_GetSubImage overload
        /// copies these fields one by one into a QIL_RECTF.
        /// </summary>
        public struct QIL_RECT
        {//	int整形矩形结构
            public int x;
            public int y;
            public int w;
            public int h;
        }

        /// <summary>
        /// Same field order as QIL_RECT, but in doubles. IsPointInRect treats (x, y) as the low
        /// corner and (x + w, y + h) as the high corner.
        /// </summary>
        public struct QIL_RECTF
        {//double浮点型矩形结构
            public double x;
            public double y;
            public double w;
            public double h;
        }

        public struct QIL_POINT
        {// int整形点结构
            public int x;
            public int y;
        }
        /// <summary>
        /// Two doubles in sequence, 16 bytes per point. An array of these therefore has the same
        /// memory layout as the rows of a double[n, 2]; both shapes are bound to the same native
        /// curve entry and reach it identically.
        /// </summary>
        public struct QIL_POINTF
        {// double浮点型点结构
            public double x;
            public double y;
        }

        /// <summary>
        /// Filled one record at a time by QIL_SearchToolGetResultByIndex, and as a pinned array by
        /// QIL_SearchGeometricObject. The five doubles in this order must match the native record.
        /// </summary>
        public struct CQilSearchResult
        {
            public double fScore;
            public double fAngle;
            public double fScale;
            public double fOriginX;
            public double fOriginY;
        }

        /// <summary>
        /// Mixes an int with doubles. Under default sequential layout, the marshaller aligns the
        /// double that follows nHole on an 8-byte boundary, so the native record must have the same
        /// padding for the fields after nHole to line up.
        /// </summary>
        public struct CQilBlobResult
        {
            public double dArea;
            public int nHole;
            public double dAveGray;
            public double dCogX;
            public double dCogY;
            public double dMinX;
            public double dMinY;
            public double dMaxX;
            public double dMaxY;
        }

        /// <summary>
        /// Filled by QIL_EdgeToolGetResultByIndex. It holds twelve doubles in field order, with no
        /// ints, so there is no padding to match.
        /// </summary>
        public struct CQilEdgeResult
        {
            public double dElongation;
            public double dMeanDiameter;
            public double dConvexPerimeter;

            public double dCogX;
            public double dCogY;

            /// <summary>
            /// Centre and radius of a fitted circle. These fields sit between the gravity centre
            /// and the bounding box, so reordering any group shifts every field that follows it.
            /// </summary>
            public double dFitCircleCenX;
            public double dFitCircleCenY;
            public double dFitCircleRadius;


            public double dMinX;
            public double dMinY;
            public double dMaxX;
            public double dMaxY;
        }

        #endregion


        //返回	0x00bbggrr
        public static int RGB(System.Drawing.Color color)
        {
            // Builds the value in steps: blue goes to bits 16-23, green to 8-15 and red to 0-7,
            // and alpha is dropped. For example, Color.FromArgb(0, 255, 0) gives 0x0000FF00
            // (65280) and pure red gives 0x000000FF (255). Every Color-taking wrapper below
            // converts its colour through this method.
            int rgb;
            rgb = color.B;
            rgb <<= 16;
            rgb |= (color.G << 8) | color.R;
            return rgb;
        }

        /// <summary>
        /// Multiplies degrees by the conversion factor, so 90 gives about 1.5708.
        /// QIL_CreateCrossLine passes its fAng through this before each rotation call.
        /// </summary>
        public static double ANG_TO_RAD(double x) { return (x * 0.01745329238474369); }
        /// <summary>
        /// Inverse of ANG_TO_RAD: 1.5708 gives about 90. Because both factors are written with
        /// float-level digits, a round trip can drift slightly in the last places.
        /// </summary>
        public static double RAD_TO_ANG(double x) { return (x * 57.295780181884766); }
        /// <summary>
        /// Rounds half away from zero by moving 0.5 towards the sign before truncating. For
        /// example, 2.5 gives 3, 2.4 gives 2 and -2.5 gives -3; 0 takes the else branch and gives
        /// (int)(-0.5), which is 0.
        /// </summary>
        public static int F2I(double x) { if (x > 0) return ((int)(x + 0.5)); else return ((int)(x - 0.5)); }


        #region Import Function  Dll

        /// <summary>
        /// Every binding in this region loads the native library "QIL" with the stdcall convention.
        /// Strings are marshalled as UTF-16 (CharSet.Unicode), except in qil_OpenCamera2, which
        /// uses ANSI. QIL_Initial receives the work path and flag from Open unchanged.
        /// </summary>
        [DllImport("QIL", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern QIL_ERR QIL_Initial(string strWorkPath, int nFlag);

        /// <summary>
        /// Called only by Close, inside a catch-all. A failed load or a failing entry point
        /// therefore never propagates out of Close.
        /// </summary>
        [DllImport("QIL", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern QIL_ERR QIL_Close();



        //离散狗测试功能
        [DllImport("QIL", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern bool QIL_FunTest1(int n);

        /// <summary>
        /// QIL_FunTest1, above, returns a bool, which P/Invoke marshals by default as a 4-byte
        /// Win32 BOOL. This binding returns an int for a selector: the GetDog methods pass
        /// selectors 0 to 3.
        /// </summary>
        [DllImport("QIL", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int QIL_FunTest2(int n);

        /// <summary>
        /// Takes a selector and a value. SetDogMem1 and SetDogMem2 pass selectors 0 and 1 and
        /// discard the int result.
        /// </summary>
        [DllImport("QIL", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int QIL_FunTest3(int n, int nValue);


        //辅助功能
        //图形中心为缺省向量旋转坐标系
        [DllImport("QIL", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void QIL_VectorRotate(ref QIL_POINTF pPt, double fRadAngle);

        /// <summary>
        /// These pure-math bindings take their points by value and need no handle or Open call from
        /// this class. QIL_VectorRotate, just above, is the one that updates its point in place
        /// through ref.
        /// </summary>
        [DllImport("QIL", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern double QIL_GetDistance(QIL_POINTF p1, QIL_POINTF p2);

        [DllImport("QIL", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern double QIL_GetVectorAngle(QIL_POINTF v);

        /// <summary>
        /// Writes the fitted x values and y values into two separate caller arrays of capacity
        /// nMaxFitPointCount, and reports how many it wrote through nFitPointCount.
        /// Qil_GetFittingCurve is the only caller here and passes 10000-slot buffers.
        /// </summary>
        [DllImport("QIL", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR QIL_FittingCurve(QIL_POINTF[] ptBuf, int nPtCount, double dTol, double[] ptFitBufX, double[] ptFitBufY, int nMaxFitPointCount, ref int nFitPointCount);


        //图象文件操作
        [DllImport("QIL", EntryPoint = "QIL_CreateImage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CreateImage(int width, int height, int bitcount, byte[] pBits, ref long imageid);

        /// <summary>
        /// Private externs named qil_ map through EntryPoint to the native QIL_ names, which leaves
        /// the QIL_ names free for the public wrappers that take QIL_ID. Handles cross the boundary
        /// as 64-bit longs, and any id the library creates comes back through ref long.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_CreateImageFromFile", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CreateImageFromFile(string strFileName, ref long imageid);

        /// <summary>
        /// Releases the native image. The caller's QIL_ID is passed by value, so it keeps its old
        /// number after this call.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_FreeImage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_FreeImage(long imageid);

        /// <summary>
        /// Produces a second image id through ref, whereas qil_CopyImage below works between two
        /// ids that already exist.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_GetImageCopy", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_GetImageCopy(long srcimageId, ref long dstimageId);

        /// <summary>
        /// The destination comes first here, the reverse of qil_GetImageCopy, where the source is
        /// the first argument.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_CopyImage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CopyImage(long dstimageId, long srcimageId);

        /// <summary>
        /// The size getters return plain ints rather than QIL_ERR, so a failure cannot be told
        /// apart from a real value except by range, such as the non-positive sizes the loader
        /// rejects.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_GetImageWidth", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int qil_GetImageWidth(long imageid);

        [DllImport("QIL", EntryPoint = "QIL_GetImageHeight", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int qil_GetImageHeight(long imageid);

        [DllImport("QIL", EntryPoint = "QIL_GetImageBitCount", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int qil_GetImageBitCount(long imageid);

        /// <summary>
        /// The stride in bytes per row. The file helpers use this value, not the width, to size the
        /// pixel data, so any per-row padding the library reports is saved as well.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_GetImageScanWidth", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int qil_GetImageScanWidth(long imageid);

        /// <summary>
        /// Byte size of the pixel block. QIL_GetImageBitsBuf treats zero or a negative value as no
        /// data and returns null.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_GetImageGetBitsSize", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int qil_GetImageGetBitsSize(long imageid);

        /// <summary>
        /// Keeps its native name because no wrapper shares it. It returns a raw pointer, and
        /// QIL_GetImageBitsBuf copies the bytes behind it into a managed array.
        /// </summary>
        [DllImport("QIL", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr QIL_GetImageBits(long imageid);

        /// <summary>
        /// Unlike its neighbours, this returns int, not QIL_ERR, and the public wrapper passes that
        /// int back unchanged.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_InvertImage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int qil_InvertImage(long imageid);

        /// <summary>
        /// Takes the base image, an integer offset and the cover image, and changes the base
        /// through its id. No new id is returned.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_CoverImage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CoverImage(long BaseImageid, int CoverX, int CoverY, long CoverImageid);

        //获到仿射截取图像
        [DllImport("QIL", EntryPoint = "QIL_GetSubImage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_GetSubImage(ref long subimageid, long srcimageid, QIL_RECTF rectSrc);

        /// <summary>
        /// Same create-by-ref shape as qil_GetSubImage, plus an angle that goes with the rectangle.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_GetAffineRectImage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_GetAffineRectImage(ref long rectAffineimageid, long srcimageid, QIL_RECTF rectAffine, double fAngle);

        /// <summary>
        /// EntryPoint spells the native name as QIL_CetImageCopyTo8Grey. The string must match the
        /// export exactly, so it cannot be renamed on this side alone.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_CetImageCopyTo8Grey", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CetImageCopyTo8Grey(ref long dstimageid8Grey, long srcimageid);

        [DllImport("QIL", EntryPoint = "QIL_SaveImageToBmpFile", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SaveImageToBmpFile(long imageid, string strFileName);

        /// <summary>
        /// Returns a resized image as a new id through ref. nInterpolationMode is passed as a bare
        /// int, and no constants for it are defined in this class.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_ChangeImageSize", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_ChangeImageSize(long srcimageId, int newSizeX, int newSizeY, int nInterpolationMode, ref long newimageId);

        /// <summary>
        /// Shares its name with the public wrapper. The long first parameter is what lets the two
        /// overloads coexist, and the wrapper fills nFilterMtxSize with the array length.
        /// </summary>
        [DllImport("QIL", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR QIL_ImageFilter(long imageid, int nFilterMtxSize, int[] pFilterMtx, int weight, int add, bool checkbound);

        [DllImport("QIL", EntryPoint = "QIL_ImageMedianFilter", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_ImageMedianFilter(long imageid);

        /// <summary>
        /// Takes an int QIL_RECT region, while the image-cutting calls above take QIL_RECTF. The
        /// sharpness value comes back through ref double.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_GetImageSharpness", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_GetImageSharpness(long imageid, QIL_RECT roi, int nMode, ref double SharpValue);

        [DllImport("QIL", EntryPoint = "QIL_ImageErosionFilter", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_ImageErosionFilter(long imageid, int nCount, bool bBinaryMode);

        /// <summary>
        /// Takes the same invert, offset and stretch parameter list as qil_SetCameraParam2, applied
        /// here to a stored image rather than a camera.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_ConvertImage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_ConvertImage(long imageid, bool bInvert, bool bOffset, int nOffsetValue, bool bStrech, int nMinValue, int nMaxValue);

        [DllImport("QIL", EntryPoint = "QIL_MirrorImage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_MirrorImage(long imageid, bool bMirrorX, bool bMirrorY);

        [DllImport("QIL", EntryPoint = "QIL_ImageDilationFilter", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_ImageDilationFilter(long imageid, int nCount, bool bBinaryMode);

        //界面功能
        [DllImport("QIL", EntryPoint = "QIL_CreateDisplay", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CreateDisplay(ref long displayid, int nWndWidth, int nWndHeight);

        /// <summary>
        /// A display is created with a window size, and qil_SetDisplaySize changes that size later.
        /// The coordinate calls below convert between window and image coordinates and return the
        /// converted point through ref.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_FreeDisplay", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_FreeDisplay(long displayid);

        [DllImport("QIL", EntryPoint = "QIL_SetDisplaySize", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SetDisplaySize(long displayid, int nWndWidth, int nWndHeight);

        /// <summary>
        /// bCopyimage is forwarded to the native side unchanged; no copy is made on this side.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_SetDisplayImage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SetDisplayImage(long displayid, long imageid, bool bCopyimage);

        /// <summary>
        /// Returns the display's image id through ref. qil_GetDisplayImageCopy, below, uses a
        /// separate native entry for the copy form.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_GetDisplayImage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_GetDisplayImage(long displayid, ref long imageid);


        /// <summary>
        /// Same by-ref id shape as qil_GetDisplayImage, but bound to the native copy entry.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_GetDisplayImageCopy", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_GetDisplayImageCopy(long displayid, ref long imageid);

        [DllImport("QIL", EntryPoint = "QIL_StartLive", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_StartLive(long displayid);

        [DllImport("QIL", EntryPoint = "QIL_StopLive", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_StopLive(long displayid);

        /// <summary>
        /// hDc is a Win32 device context handle passed as IntPtr (for example, one obtained from
        /// Graphics.GetHdc). The window size is passed again here, separately from the size stored
        /// in the display.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_ShowDisplayToDC", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_ShowDisplayToDC(long displayid, IntPtr hDc, int nWndWidth, int nWndHeight);

        /// <summary>
        /// The origin is read through ref and written by value. The getter and setter use the same
        /// QIL_POINTF shape, so a read value can be passed straight back.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_GetDisplayOrigin", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_GetDisplayOrigin(long displayid, ref QIL_POINTF ptOrigin);

        [DllImport("QIL", EntryPoint = "QIL_SetDisplayOrigin", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SetDisplayOrigin(long displayid, QIL_POINTF ptOrigin);

        /// <summary>
        /// Despite the Set prefix, both conversion calls only compute: the converted point comes
        /// back through the ref parameter.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_SetDisplayWndCoorToImageCoor", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SetDisplayWndCoorToImageCoor(long displayid, QIL_POINTF ptWnd, ref QIL_POINTF ptImage);

        [DllImport("QIL", EntryPoint = "QIL_SetDisplayImageCoorToWndCoor", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SetDisplayImageCoorToWndCoor(long displayid, QIL_POINTF ptImage, ref QIL_POINTF ptWnd);

        [DllImport("QIL", EntryPoint = "QIL_DisplayFitWnd", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_DisplayFitWnd(long displayid);

        [DllImport("QIL", EntryPoint = "QIL_DisplayZoomIn", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_DisplayZoomIn(long displayid);

        [DllImport("QIL", EntryPoint = "QIL_DisplayZoomOut", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_DisplayZoomOut(long displayid);

        /// <summary>
        /// The zoom scale is a double read through ref and written by value. Zoom-in and zoom-out
        /// above change it in steps that are not visible here.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_DisplayGetZoomScale", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_DisplayGetZoomScale(long displayid, ref double fScale);

        [DllImport("QIL", EntryPoint = "QIL_DisplaySetZoomScale", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_DisplaySetZoomScale(long displayid, double fScale);

        /// <summary>
        /// Sets the scale and a left-top position in one call. The Get form below returns the same
        /// three values through ref.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_DisplaySetZoomScalePos", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_DisplaySetZoomScalePos(long displayid, double fScale, double dLeftTopX, double dLeftTopY);

        [DllImport("QIL", EntryPoint = "QIL_DisplayGetZoomScalePos", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_DisplayGetZoomScalePos(long displayid, ref double fScale, ref double dLeftTopX, ref double dLeftTopY);




        /// <summary>
        /// Static overlay items carry only a packed int colour. The interactive items further down
        /// also carry a name and an attrib int.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_DisplayStaticGraphicsClear", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_DisplayStaticGraphicsClear(long displayid);

        /// <summary>
        /// These bindings keep their native names and take int colours. The public overloads of the
        /// same names take Color and convert it through RGB, and the compiler tells them apart by
        /// the id and colour parameter types.
        /// </summary>
        [DllImport("QIL", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR QIL_DisplayStaticGraphicsAddRect(long displayid, QIL_RECTF rect, int clr);

        [DllImport("QIL", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR QIL_DisplayStaticGraphicsAddRectAffine(long displayid, QIL_RECTF rect, double ang, int clr);

        [DllImport("QIL", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR QIL_DisplayStaticGraphicsAddCrossLine(long displayid, double fLen, QIL_POINTF pt, int clr);

        [DllImport("QIL", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR QIL_DisplayStaticGraphicsAddAxisXY(long displayid, QIL_POINTF ptLoc, double xLen, double yLen, double fAng, int clr);

        /// <summary>
        /// double[,] marshals as one flat block: x0, y0, x1, y1 and so on. C# rectangular arrays
        /// are row-major, so row i holds point i.
        /// </summary>
        [DllImport("QIL", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR QIL_DisplayStaticGraphicsAddCurve(long displayid, [MarshalAs(UnmanagedType.LPArray)] double[,] ptBuf, int nPt, int clr);


        /// <summary>
        /// Takes an int colour, and its public wrapper passes that int through without RGB. Callers
        /// must therefore supply a packed 0x00bbggrr value themselves.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_DisplayStaticGraphicsAddCircle", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_DisplayStaticGraphicsAddCircle(long displayid, QIL_POINTF ptCen, double fRadius, int clr);

        /// <summary>
        /// A second binding of the same native entry, this time taking QIL_POINTF[]. Two-double
        /// structs in an array are laid out exactly like the rows of a double[n, 2].
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_DisplayStaticGraphicsAddCurve", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_DisplayStaticGraphicsAddCurve(long displayid, QIL_POINTF[] ptBuf, int ptNum, int clr);

        /// <summary>
        /// The text is marshalled as UTF-16, and its font height is an int in whatever units the
        /// library uses for display drawing.
        /// </summary>
        [DllImport("QIL", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR QIL_DisplayStaticGraphicsAddText(long displayid, string strText, QIL_POINTF ptBase, int nFontHeight, int clr);

        [DllImport("QIL", EntryPoint = "QIL_DisplayStaticGraphicsAddContour", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_DisplayStaticGraphicsAddContour(long displayid, long contourid);

        /// <summary>
        /// Returns a contour id through ref, built from the display's static items. The contour
        /// calls below then work on that id.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_DisplayStaticGraphicsCopyToContour", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_DisplayStaticGraphicsCopyToContour(long displayid, ref long contourid);

        /// <summary>
        /// The pick calls work as a pair: ClearPickFlag resets the selection marks, and
        /// DeletePickCurve removes the curves currently marked.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_ContourClearPickFlag", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_ContourClearPickFlag(long contourid);

        [DllImport("QIL", EntryPoint = "QIL_ContourDeletePickCurve", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_ContourDeletePickCurve(long contourid);

        /// <summary>
        /// The curve count and each curve's point count let a caller size a buffer before
        /// qil_ContourGetCurvePtBuf fills it. The save and list helpers in this class follow that
        /// order.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_ContourGetCurveCount", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_ContourGetCurveCount(long contourid, ref int nCount);

        [DllImport("QIL", EntryPoint = "QIL_ContourGetPickCurveCount", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_ContourGetPickCurveCount(long contourid, ref int nCount);

        [DllImport("QIL", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR QIL_ContourAddCurve(long contourid, QIL_POINTF[] ptBuf, int ptNum, int clr);

        [DllImport("QIL", EntryPoint = "QIL_ContourGetCurvePtNum", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_ContourGetCurvePtNum(long contourid, int nCurveIndex, ref int nPtNum);

        /// <summary>
        /// nMaxPtNum is the number of rows the caller's double[n, 2] buffer provides. The buffer is
        /// a blittable array, so the native writes land directly in it.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_ContourGetCurvePtBuf", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_ContourGetCurvePtBuf(long contourid, int nCurveIndex, double[,] ptBuf, int nMaxPtNum);

        /// <summary>
        /// Takes two box corners, a pick tolerance, and the Ctrl and Shift key states forwarded
        /// from the caller.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_ContourPickCurveByBox", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_ContourPickCurveByBox(long contourid, QIL_POINTF pt1, QIL_POINTF pt2, double dPickTol, bool bCtrl, bool bShift);

        /// <summary>
        /// Returns a second contour id through ref, separate from the source id.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_ContourGetCopy", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_ContourGetCopy(long contourid, ref long copyContourid);

        [DllImport("QIL", EntryPoint = "QIL_ContourMove", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_ContourMove(long contourid, double x, double y);

        /// <summary>
        /// The colour given here is a packed int. Curves added later carry their own colours
        /// through qil_ContourAddCurve.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_CreateContour", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CreateContour(ref long contourid, int clr);

        [DllImport("QIL", EntryPoint = "QIL_FreeContour", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_FreeContour(long contourid);

        //交互式图形
        [DllImport("QIL", EntryPoint = "QIL_DisplayInteractiveGraphicsClear", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_DisplayInteractiveGraphicsClear(long displayid);

        /// <summary>
        /// Interactive items carry a name string and an attrib int besides the colour. The by-name
        /// calls further down take that same string.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_DisplayInteractiveGraphicsAddRect", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_DisplayInteractiveGraphicsAddRect(long displayid, QIL_RECTF rect, int clr, string name, int attrib);

        [DllImport("QIL", EntryPoint = "QIL_DisplayInteractiveGraphicsAddCircle", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_DisplayInteractiveGraphicsAddCircle(long displayid, QIL_POINTF ptCen, double r, int clr, string name, int attrib);

        [DllImport("QIL", EntryPoint = "QIL_DisplayInteractiveGraphicsAddRectAffine", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_DisplayInteractiveGraphicsAddRectAffine(long displayid, QIL_RECTF rect, double fAngX, int clr, string name, int attrib);

        [DllImport("QIL", EntryPoint = "QIL_DisplayInteractiveGraphicsAddAxisXY", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_DisplayInteractiveGraphicsAddAxisXY(long displayid, QIL_POINTF ptLoc, double xLen, double yLen, double fAng, int clr, string name, int attrib);

        /// <summary>
        /// Flattened points in the double[n, 2] layout, with the count passed separately from the
        /// array.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_DisplayInteractiveGraphicsAddCurve", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_DisplayInteractiveGraphicsAddCurve(long displayid, [MarshalAs(UnmanagedType.LPArray)] double[,] ptBuf, int nPt, int clr, string name, int attrib);

        [DllImport("QIL", EntryPoint = "QIL_DisplayInteractiveGraphicsAddContour", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_DisplayInteractiveGraphicsAddContour(long displayid, long contourid, int clr, string name, int attrib);

        /// <summary>
        /// The node positions and node types are two parallel arrays paired by index. nNodeCount
        /// tells the native side how many pairs to read.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_DisplayInteractiveGraphicsContourSetNode", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_DisplayInteractiveGraphicsContourSetNode(long displayid, string name, int nNodeCount, QIL_POINTF[] ptPos, int[] nNodeType);

        /// <summary>
        /// Selection works from a point in image coordinates;
        /// qil_DisplayInteractiveGraphicsGetSelectNum then reports how many items are selected.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_DisplayInteractiveGraphicsSelectByPt", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_DisplayInteractiveGraphicsSelectByPt(long displayid, QIL_POINTF pt);

        [DllImport("QIL", EntryPoint = "QIL_DisplayInteractiveGraphicsGetSelectNum", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_DisplayInteractiveGraphicsGetSelectNum(long displayid, ref int nSelectNum);

        /// <summary>
        /// Takes an image-space point and reports through ref whether a drag can start and which
        /// QIL_CURSOR code applies. Both outputs go by ref, with the bool marshalled as a 4-byte
        /// BOOL by default.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_DisplayInteractiveGraphicsIsCanStartDragSelects", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_DisplayInteractiveGraphicsIsCanStartDragSelects(long displayid, QIL_POINTF ptImage,
                                                                                   ref bool bCanDrag, ref QIL_CURSOR nCursorType);

        [DllImport("QIL", EntryPoint = "QIL_GetDisplayInteractiveGraphicsByName", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_GetDisplayInteractiveGraphicsByName(long displayid, string pName, ref int graphType, ref QIL_POINTF ptBase, ref double f1, ref double f2, ref double f3);

        /// <summary>
        /// Same outputs as the check above. The drag then continues through
        /// qil_DisplayInteractiveGraphicsDragSelectsTo with image-space points and is finished with
        /// qil_DisplayInteractiveGraphicsEndDragSelects.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_DisplayInteractiveGraphicsStartDragSelects", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_DisplayInteractiveGraphicsStartDragSelects(long displayid, QIL_POINTF ptImage, ref bool bStartDrag, ref QIL_CURSOR nCursorType);

        [DllImport("QIL", EntryPoint = "QIL_DisplayInteractiveGraphicsDragSelectsTo", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_DisplayInteractiveGraphicsDragSelectsTo(long displayid, QIL_POINTF ptImage);

        [DllImport("QIL", EntryPoint = "QIL_DisplayInteractiveGraphicsEndDragSelects", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_DisplayInteractiveGraphicsEndDragSelects(long displayid);

        /// <summary>
        /// The name comes back into a StringBuilder. The native side can write only into its
        /// capacity, so the caller must create it large enough before the call.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_DisplayInteractiveGraphicsGetDragNode", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_DisplayInteractiveGraphicsGetDragNode(long displayid, StringBuilder strName, ref int nDragNode, ref QIL_POINTF ptDragNode);

        /// <summary>
        /// The node buffer goes as a raw pointer, which is why the public wrapper pins the managed
        /// array with fixed. nMaxNodeCount tells the native side how many slots that pointer has.
        /// Declaring it unsafe requires the project to allow unsafe code.
        /// </summary>
        [DllImport("QIL", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern unsafe QIL_ERR QIL_GetDisplayInteractiveContourByName(long displayid, string strName, ref long contoutid, int nMaxNodeCount, QIL_POINTF* ptPos, int[] nNodeType,
                                                                                    ref int nNodeCount);

        /// <summary>
        /// Passes a contour id back together with node arrays, in the same parallel-array shape as
        /// qil_DisplayInteractiveGraphicsContourSetNode.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_DisplayInteractiveGraphicsSetDragContourCopy", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_DisplayInteractiveGraphicsSetDragContourCopy(long displayid, string strName, long copycontoutid, int nNodeCount, QIL_POINTF[] ptPos, int[] nNodeType);


        //查找图形功能
        [DllImport("QIL", EntryPoint = "QIL_CreateSearchTool", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CreateSearchTool(ref long toolid);

        /// <summary>
        /// The search tool bindings cover a train image, a train rectangle (plain, or affine with
        /// an angle), a train origin, a search rectangle, parameter sets, training, running and
        /// results.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_FreeSearchTool", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_FreeSearchTool(long toolid);

        [DllImport("QIL", EntryPoint = "QIL_SearchToolSetInputImage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolSetInputImage(long toolid, long imageid);

        [DllImport("QIL", EntryPoint = "QIL_SearchToolGetTrainImage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolGetTrainImage(long toolid, ref long imageid);

        [DllImport("QIL", EntryPoint = "QIL_SearchToolGetTrainRegionImage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolGetTrainRegionImage(long toolid, ref long imageid);

        [DllImport("QIL", EntryPoint = "QIL_SearchToolGetInputImage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolGetInputImage(long toolid, ref long imageid);

        [DllImport("QIL", EntryPoint = "QIL_SearchToolSetTrainImage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolSetTrainImage(long toolid, long imageid);

        /// <summary>
        /// The train rectangle comes in two forms. qil_SearchToolGetTrainRealRect uses a separate
        /// native entry from qil_SearchToolGetTrainRect, and the affine pair adds an angle.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_SearchToolSetTrainRect", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolSetTrainRect(long toolid, QIL_RECTF rect);

        [DllImport("QIL", EntryPoint = "QIL_SearchToolGetTrainRect", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolGetTrainRect(long toolid, ref QIL_RECTF rect);

        [DllImport("QIL", EntryPoint = "QIL_SearchToolGetTrainRealRect", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolGetTrainRealRect(long toolid, ref QIL_RECTF rect);

        /// <summary>
        /// The angle travels as a separate double next to the rectangle, in both the set call and
        /// the get call.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_SearchToolSetTrainRectAffine", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolSetTrainRectAffine(long toolid, QIL_RECTF rectAffine, double fAng);

        [DllImport("QIL", EntryPoint = "QIL_SearchToolGetTrainRectAffine", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolGetTrainRectAffine(long toolid, ref QIL_RECTF rectAffine, ref double fAngg);

        /// <summary>
        /// Takes an origin point plus three more doubles; the get form returns all four through
        /// ref.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_SearchToolSetTrainOrigin", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolSetTrainOrigin(long toolid, QIL_POINTF ptOrigin, double fX, double fY, double fAng);

        [DllImport("QIL", EntryPoint = "QIL_SearchToolGetTrainOrigin", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolGetTrainOrigin(long toolid, ref QIL_POINTF ptOrigin, ref double fX, ref double fY, ref double fAng);

        [DllImport("QIL", EntryPoint = "QIL_SearchToolSetSearchRect", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolSetSearchRect(long toolid, QIL_RECTF rect);

        [DllImport("QIL", EntryPoint = "QIL_SearchToolGetSearchRect", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolGetSearchRect(long toolid, ref QIL_RECTF rect);

        /// <summary>
        /// The parameter variants share the same eight leading values (max count, angle range,
        /// scale range, min score, speed, accuracy). Param2 adds a timeout, Param3 adds smoothness
        /// and gap continuity, and Param4 adds gap distance.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_SearchToolSetParam2", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolSetParam2(long toolid, int nMaxSearchCount, double fMinAng, double fMaxAng, double fMinScale, double fMaxScale, double fMinScore,
            int nSearchSpeed, int nSearchAcuracy, int nTimeOutMs);

        [DllImport("QIL", EntryPoint = "QIL_SearchToolSetParam3", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolSetParam3(long toolid, int nMaxSearchCount, double fMinAng, double fMaxAng, double fMinScale, double fMaxScale, double fMinScore,
            int nSearchSpeed, int nSearchAcuracy, int nTimeOutMs, int nModelSetSmoothness, int nModelSetGapContinuty);

        [DllImport("QIL", EntryPoint = "QIL_SearchToolSetParam4", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolSetParam4(long toolid, int nMaxSearchCount, double fMinAng, double fMaxAng, double fMinScale, double fMaxScale, double fMinScore,
           int nSearchSpeed, int nSearchAcuracy, int nTimeOutMs, int nModelSetSmoothness, int nModelSetGapContinuty, int nModelSetGapDis);

        /// <summary>
        /// Each GetParamN returns exactly the list of the matching SetParamN through ref, so the
        /// pairs must be used together.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_SearchToolGetParam2", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolGetParam2(long toolid, ref int nMaxSearchCount, ref double fMinAng, ref double fMaxAng, ref double fMinScale, ref double fMaxScale, ref double fMinScore,
            ref int nSearchSpeed, ref int nSearchAcuracy, ref int nTimeoutMs);

        [DllImport("QIL", EntryPoint = "QIL_SearchToolGetParam3", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolGetParam3(long toolid, ref int nMaxSearchCount, ref double fMinAng, ref double fMaxAng, ref double fMinScale, ref double fMaxScale, ref double fMinScore,
            ref int nSearchSpeed, ref int nSearchAcuracy, ref int nTimeoutMs, ref int nModelSetSmoothness, ref int nModelSetGapContinuty);

        [DllImport("QIL", EntryPoint = "QIL_SearchToolGetParam4", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolGetParam4(long toolid, ref int nMaxSearchCount, ref double fMinAng, ref double fMaxAng, ref double fMinScale, ref double fMaxScale, ref double fMinScore,
            ref int nSearchSpeed, ref int nSearchAcuracy, ref int nTimeoutMs, ref int nModelSetSmoothness, ref int nModelSetGapContinuty, ref int nModelSetGapDis);

        [DllImport("QIL", EntryPoint = "QIL_SearchToolSetParam", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolSetParam(long toolid, int nMaxSearchCount, double fMinAng, double fMaxAng, double fMinScale, double fMaxScale, double fMinScore,
            int nSearchSpeed, int nSearchAcuracy);

        [DllImport("QIL", EntryPoint = "QIL_SearchToolGetParam", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolGetParam(long toolid, ref int nMaxSearchCount, ref double fMinAng, ref double fMaxAng, ref double fMinScale, ref double fMaxScale, ref double fMinScore,
            ref int nSearchSpeed, ref int nSearchAcuracy);

        /// <summary>
        /// Takes a pattern type plus a base point and four generic doubles; the get form returns
        /// the same eight values through ref.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_SearchToolSetPatternParam", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolSetPatternParam(long toolid, int nPatternType, double ptBaseX, double ptBaseY, double dParam1, double dParam2, double dParam3, double dParam4);

        [DllImport("QIL", EntryPoint = "QIL_SearchToolGetPatternParam", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolGetPatternParam(long toolid, ref int nPatternType, ref double ptBaseX, ref double ptBaseY, ref double dParam1, ref double dParam2, ref double dParam3, ref double dParam4);

        [DllImport("QIL", EntryPoint = "QIL_SearchToolTrain", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolTrain(long toolid);

        /// <summary>
        /// Training state comes back as a ref bool, marshalled as a 4-byte BOOL.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_SearchToolIsTrained", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolIsTrained(long toolid, ref bool isTrain);

        [DllImport("QIL", EntryPoint = "QIL_SearchToolRun", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolRun(long toolid);

        [DllImport("QIL", EntryPoint = "QIL_SearchToolGetTrainEdgeContour", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolGetTrainEdgeContour(long toolid, ref long contourid);

        [DllImport("QIL", EntryPoint = "QIL_SearchToolSetTrainEdgeContour", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolSetTrainEdgeContour(long toolid, long contourid);

        /// <summary>
        /// Results are read as a count followed by one record per index, each copied into a
        /// caller-supplied CQilSearchResult.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_SearchToolGetResultsCount", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolGetResultsCount(long toolid, ref int nResult);

        [DllImport("QIL", EntryPoint = "QIL_SearchToolGetResultByIndex", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolGetResultByIndex(long toolid, int nResultIndex, ref CQilSearchResult ModelResult);

        /// <summary>
        /// Takes a result index and a pattern-space point, and returns the mapped point through
        /// ref. The rectangle form also returns an angle.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_SearchToolGetResultMapPt", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolGetResultMapPt(long toolid, int nRes, QIL_POINTF ptPattern, ref QIL_POINTF newPt);

        [DllImport("QIL", EntryPoint = "QIL_SearchToolGetResultMapRect", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchToolGetResultMapRect(long toolid, int nRes, QIL_RECTF rectPattern, ref QIL_RECTF newRect, ref double fNewAng);



        //blob功能
        [DllImport("QIL", EntryPoint = "QIL_CreateBinaryTool", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CreateBinaryTool(ref long toolid);

        /// <summary>
        /// The binary tool takes an input image, an auto-threshold flag with a threshold value, and
        /// produces an output image id through ref.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_FreeBinaryTool", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_FreeBinaryTool(long toolid);

        [DllImport("QIL", EntryPoint = "QIL_BinaryToolSetInputImage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_BinaryToolSetInputImage(long toolid, long imageid);

        /// <summary>
        /// The threshold is an int sent alongside the auto flag. The get form returns both through
        /// ref.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_BinaryToolSetParam", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_BinaryToolSetParam(long toolid, bool bAutoThreshold, int nThreshold);

        [DllImport("QIL", EntryPoint = "QIL_BinaryToolGetParam", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_BinaryToolGetParam(long toolid, ref bool bAutoThreshold, ref int nThreshold);

        [DllImport("QIL", EntryPoint = "QIL_BinaryToolGetInputImage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_BinaryToolGetInputImage(long toolid, ref long imageid);

        [DllImport("QIL", EntryPoint = "QIL_BinaryToolGetOutput", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_BinaryToolGetOutput(long toolid, ref long imageid);


        /// <summary>
        /// The blob tool follows the same create and free pattern as the other tools, with its own
        /// pair of entries.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_CreateBlobTool", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CreateBlobTool(ref long toolid);

        [DllImport("QIL", EntryPoint = "QIL_FreeBlobTool", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_FreeBlobTool(long toolid);


        /// <summary>
        /// bCopyToimage is forwarded unchanged. The same flag appears on the edge and calibrate
        /// input calls.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_BlobToolSetInputImage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_BlobToolSetInputImage(long toolid, long imageid, bool bCopyToimage);

        [DllImport("QIL", EntryPoint = "QIL_BlobToolGetInputImage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_BlobToolGetInputImage(long toolid, ref long imageid);

        /// <summary>
        /// nMaskParam is a plain int, so BLOB_PARAM_ bits can be OR-ed into it. The area limits and
        /// the threshold are ints as well.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_BlobToolSetParam", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_BlobToolSetParam(long toolid, bool bWhiteOnBlack, int nMinArea, int nMaxArea, int nBinaryThreshold, int nMaskParam);

        [DllImport("QIL", EntryPoint = "QIL_BlobToolGetParam", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_BlobToolGetParam(long toolid, ref bool bWhiteOnBlack, ref int nMinArea, ref int nMaxArea, ref int nBinaryThreshold, ref int nMaskParam);

        [DllImport("QIL", EntryPoint = "QIL_BlobToolRun", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_BlobToolRun(long toolid);

        [DllImport("QIL", EntryPoint = "QIL_BlobToolGetResultsCount", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_BlobToolGetResultsCount(long toolid, ref int nResult);

        [DllImport("QIL", EntryPoint = "QIL_BlobToolGetResultByIndex", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_BlobToolGetResultByIndex(long toolid, int nResultIndex, ref CQilBlobResult BlobResult);

        /// <summary>
        /// Chains are counted per result, so a chain is addressed by both its result index and its
        /// chain index.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_BlobToolGetResultChainsCount", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_BlobToolGetResultChainsCount(long toolid, int nResultIndex, ref int nChainCount);

        /// <summary>
        /// [Out] marks the X and Y arrays as filled by the native side. The caller allocates them,
        /// and nPtNum goes by ref so the native side can change it.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_BlobToolGetResultChainsPts", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_BlobToolGetResultChainsPts(long toolid, int nResultIndex, int nChainIndex, ref int nPtNum, [Out] double[] ptChainsX, [Out] double[] ptChainsY);


        //边缘功能
        [DllImport("QIL", EntryPoint = "QIL_CreateEdgeTool", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CreateEdgeTool(ref long toolid);

        /// <summary>
        /// The edge tool follows the same create, set input, set parameters, run and read-results
        /// layout as the blob tool.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_FreeEdgeTool", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_FreeEdgeTool(long toolid);


        [DllImport("QIL", EntryPoint = "QIL_EdgeToolSetInputImage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_EdgeToolSetInputImage(long toolid, long imageid, bool bCopyToimage);

        [DllImport("QIL", EntryPoint = "QIL_EdgeToolGetInputImage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_EdgeToolGetInputImage(long toolid, ref long imageid);

        /// <summary>
        /// nMaskParam is a plain int for EDGE_PARAM_ bits, and nRes is an int of the same shape as
        /// the EDGE_RES_ levels.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_EdgeToolSetParam", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_EdgeToolSetParam(long toolid, int nMaskParam, int nRes);

        [DllImport("QIL", EntryPoint = "QIL_EdgeToolGetParam", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_EdgeToolGetParam(long toolid, ref int nMaskParam, ref int nRes);

        /// <summary>
        /// A second parameter set with three ints. The get form names its handle tool rather than
        /// toolid, but it is marshalled the same way.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_EdgeToolSetParam2", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_EdgeToolSetParam2(long toolid, int nSmooth, int nGapDist, int nGapContinuty);

        [DllImport("QIL", EntryPoint = "QIL_EdgeToolGetParam2", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_EdgeToolGetParam2(long tool, ref int nSmooth, ref int nGapDist, ref int nGapContinuty);

        [DllImport("QIL", EntryPoint = "QIL_EdgeToolRun", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_EdgeToolRun(long toolid);

        [DllImport("QIL", EntryPoint = "QIL_EdgeToolGetResultsCount", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_EdgeToolGetResultsCount(long toolid, ref int nResult);

        [DllImport("QIL", EntryPoint = "QIL_EdgeToolGetResultByIndex", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_EdgeToolGetResultByIndex(long toolid, int nResultIndex, ref CQilEdgeResult EdgeResult);


        /// <summary>
        /// Point coordinates come back as separate X and Y arrays marked [Out], sized by the
        /// caller, with nPtNum by ref.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_EdgeToolGetResultCurvePts", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_EdgeToolGetResultCurvePts(long toolid, int nResultIndex, ref int nPtNum, [Out] double[] ptChainsX, [Out] double[] ptChainsY);



        //校正功能
        [DllImport("QIL", EntryPoint = "QIL_CreateCalibrateTool", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CreateCalibrateTool(ref long toolid);

        /// <summary>
        /// The calibrate tool also has two copy forms: qil_GetCalibrateToolCopy returns a second id
        /// through ref, and qil_CalibrateToolCopy works between two existing ids.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_FreeCalibrateTool", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_FreeCalibrateTool(long toolid);


        /// <summary>
        /// Returns the copy's id through ref. The result is then a separate tool that needs its own
        /// free call.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_GetCalibrateToolCopy", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_GetCalibrateToolCopy(long toolid, ref long toolidCopy);

        [DllImport("QIL", EntryPoint = "QIL_CalibrateToolCopy", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CalibrateToolCopy(long toolid, long toolidCopy);

        [DllImport("QIL", EntryPoint = "QIL_CalibrateToolSetInputImage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CalibrateToolSetInputImage(long toolid, long imageid, bool bCopyToimage);

        /// <summary>
        /// Takes a colour flag, a grid of row and column counts, and size and spacing limits, all
        /// as ints; the get form returns the same list.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_CalibrateToolSetParam", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CalibrateToolSetParam(long toolid, bool bWhite, int row, int col, int minsize, int maxsize, int minspace, int maxspace);

        [DllImport("QIL", EntryPoint = "QIL_CalibrateToolGetParam", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CalibrateToolGetParam(long toolid, ref bool bWhite, ref int row, ref int col, ref int minsize, ref int maxsize, ref int minspace, ref int maxspace);

        /// <summary>
        /// pCorrectPixelBuf and pCorrectLinearBuf are plain int and double arrays with
        /// nCorrectPixelBufLen as their shared length. Such arrays are blittable and pinned, not
        /// copied, so native writes show up in the caller's arrays.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_CalibrateToolSetLineaParam", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CalibrateToolSetLineaParam(long toolid, bool bEnable, int nImageWidth, int nCorrectPixelBufLen, int[] pCorrectPixelBuf, double[] pCorrectLinearBuf);

        /// <summary>
        /// In the get form, the two arrays are caller-supplied buffers that the native side fills
        /// in place, which relies on the blittable pinning described above.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_CalibrateToolGetLineaParam", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CalibrateToolGetLineaParam(long toolid, ref bool bEnable, ref int nImageWidth, ref int nCorrectPixelBufLen, int[] pCorrectPixelBuf, double[] pCorrectLinearBuf);

        [DllImport("QIL", EntryPoint = "QIL_CalibrateToolGetInputImage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CalibrateToolGetInputImage(long toolid, ref long imageid);

        [DllImport("QIL", EntryPoint = "QIL_CalibrateToolRun", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CalibrateToolRun(long toolid);

        [DllImport("QIL", EntryPoint = "QIL_CalibrateToolIsCalibrated", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CalibrateToolIsCalibrated(long toolid, ref bool isCalibrated);

        /// <summary>
        /// Results form a grid: the count comes back as a row number and a column number, and each
        /// point is fetched by row and column.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_CalibrateToolGetResultsCount", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CalibrateToolGetResultsCount(long toolid, ref int nRow, ref int nCol);

        [DllImport("QIL", EntryPoint = "QIL_CalibrateToolGetResultByIndex", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CalibrateToolGetResultByIndex(long toolid, int nRow, int nCol, ref QIL_POINTF pt);

        /// <summary>
        /// The point is passed by ref, so the value given in is replaced by the value the library
        /// returns.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_CalibrateToolCaliPoint", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CalibrateToolCaliPoint(long toolid, ref QIL_POINTF pt);

        [DllImport("QIL", EntryPoint = "QIL_CalibrateToolCaliImage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CalibrateToolCaliImage(long toolid, long image);

        [DllImport("QIL", EntryPoint = "QIL_CalibrateToolSetSearchCaliPointRect", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CalibrateToolSetSearchCaliPointRect(long toolid, QIL_RECTF rect);

        [DllImport("QIL", EntryPoint = "QIL_CalibrateToolGetSearchCaliPointRect", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CalibrateToolGetSearchCaliPointRect(long toolid, ref QIL_RECTF rect);

        /// <summary>
        /// Reports horizontal and vertical distances as ints through ref.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_CalibrateToolGetPointDist", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CalibrateToolGetPointDist(long toolid, ref int nHorDist, ref int nVerDist);

        /// <summary>
        /// Takes the image height before the width, then the grid and distance values, and an array
        /// of circle centres.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_SetImageCorrectParam", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SetImageCorrectParam(long toolid, int nImageHeight, int nImageWidth, int nRow, int nCol, int nHorDist, int nVerDist, QIL_POINTF[] ptCircleCenter);

        //摄像机
        [DllImport("QIL", EntryPoint = "QIL_CreateCamera", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CreateCamera(string cameraName, int nParam, ref long cameraid);

        /// <summary>
        /// This binding and qil_GetCameraFrameID are the camera bindings declared public, so
        /// callers can reach them with a raw long id as well as through the QIL_ID wrappers.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_FreeCamera", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern QIL_ERR qil_FreeCamera(long cameraid);

        [DllImport("QIL", EntryPoint = "QIL_OpenCamera", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_OpenCamera(long cameraid);

        /// <summary>
        /// The only binding with CharSet.Ansi: the name parameter goes across as an 8-bit code-page
        /// string, not UTF-16.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_OpenCamera2", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_OpenCamera2(long cameraid, string name, int width, int height, int bitcount);

        [DllImport("QIL", EntryPoint = "QIL_GetCameraFrameParam", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_GetCameraFrameParam(long cameraid, ref int width, ref int height, ref int bitcount);

        [DllImport("QIL", EntryPoint = "QIL_GetCameraFrameID", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern QIL_ERR qil_GetCameraFrameID(long cameraid, ref int frameid);

        /// <summary>
        /// Declares the mode as a ref int. The public wrapper of the same name takes a ref bool,
        /// and the differing parameter types keep the two overloads apart.
        /// </summary>
        [DllImport("QIL", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR QIL_GetCamerCaptureMode(long cameraid, ref int mode);


        /// <summary>
        /// Mirror flags plus three ints for light, contrast and exposure. qil_SetCameraParam2
        /// carries the invert, offset and stretch list instead.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_SetCameraParam", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SetCameraParam(long cameraid, bool bMirrorX, bool bMirrorY, int light, int contrast, int exposure);

        [DllImport("QIL", EntryPoint = "QIL_SetCameraParam2", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SetCameraParam2(long cameraid, bool bInvert, bool bOffset, int nOffsetValue, bool bStrech, int nMinValue, int nMaxValue);

        [DllImport("QIL", EntryPoint = "QIL_GetCameraParam", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_GetCameraParam(long cameraid, ref bool bMirrorX, ref bool bMirrorY, ref int light, ref int contrast, ref int exposure);

        [DllImport("QIL", EntryPoint = "QIL_GetCameraParam2", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_GetCameraParam2(long cameraid, ref bool bInvert, ref bool bOffset, ref int nOffsetValue, ref bool bStrech, ref int nMinValue, ref int nMaxValue);

        [DllImport("QIL", EntryPoint = "QIL_CameraMountToDisplay", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CameraMountToDisplay(long cameraid, long displayid);

        [DllImport("QIL", EntryPoint = "QIL_CameraUnMountToDisplay", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CameraUnMountToDisplay(long cameraid, long displayid);

        [DllImport("QIL", EntryPoint = "QIL_CalibrateToolMountToCamera", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CalibrateToolMountToCamera(long toolid, long idCamera);

        [DllImport("QIL", EntryPoint = "QIL_CalibrateToolUnMountToCamera", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CalibrateToolUnMountToCamera(long toolid, long idCamera);

        /// <summary>
        /// bGeiNextFrame is forwarded as a plain bool, and the image id comes back through ref.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_GetCameraImage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_GetCameraImage(long cameraid, ref long imageid, bool bGeiNextFrame);

        /// <summary>
        /// Only a pointer crosses the boundary; no length goes with it, so the buffer size is not
        /// checked on this side.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_SetCameraImageBits", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern unsafe QIL_ERR qil_SetCameraImageBits(long cameraid, byte* pBits);

        /// <summary>
        /// bCali is forwarded unchanged, and the resulting image id comes back through ref.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_GetCameraCurImage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_GetCameraCurImage(long cameraid, bool bCali, ref long imageid);

        [DllImport("QIL", EntryPoint = "QIL_SetCameraAutoFocus", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SetCameraAutoFocus(long cameraid, bool b);

        [DllImport("QIL", EntryPoint = "QIL_CameraIsAutoFocus", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CameraIsAutoFocus(long cameraid, ref bool b);

        [DllImport("QIL", EntryPoint = "QIL_CameraIsCanAutoFocus", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CameraIsCanAutoFocus(long cameraid, ref bool b);

        /// <summary>
        /// The focus position is an int, read through ref and set by value.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_CameraGetAutoFocusPos", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CameraGetAutoFocusPos(long cameraid, ref int pos);

        [DllImport("QIL", EntryPoint = "QIL_CameraSetAutoFocusPos", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CameraSetAutoFocusPos(long cameraid, int pos);

        [DllImport("QIL", EntryPoint = "QIL_CameraSetAutoExposure", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_CameraSetAutoExposure(long cameraid, bool bEnable, int nTargerLight);

        //////////////////

        [DllImport("QIL", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR QIL_GetImageString(long imageid, bool bOnlyDigit, int nMinSpaceWidth, StringBuilder str);

        /// <summary>
        /// The recognition calls take an int QIL_RECT region of interest and write their results
        /// back through ref. QIL_GetImageString, above, fills a caller StringBuilder whose capacity
        /// is all the room the native side has.
        /// </summary>
        [DllImport("QIL", EntryPoint = "QIL_SearchCrossLine", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchCrossLine(long imageid, QIL_RECT roi, int nMaxLineWidth, int nMaxLineLength, bool bWhiteOnBlack, ref QIL_POINTF ptCen, ref double fAng);

        [DllImport("QIL", EntryPoint = "QIL_SearchCircle", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchCircle(long imageid, QIL_RECT roi, bool bWhiteOnBlack, ref QIL_POINTF ptCen, ref double diameter);

        /// <summary>
        /// Results go to a raw CQilSearchResult pointer, with nMaxCount as its slot count, and
        /// nFindCount reports how many slots were written.
        /// </summary>
        [DllImport("QIL", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern unsafe QIL_ERR QIL_SearchGeometricObject(long imageid, QIL_RECT roi, int nModeltype, int nParam1, double dParam1, double dParam2, double dParam3, double dParam4, double dParam5, int nMaxCount, CQilSearchResult* pResults, ref int nFindCount);

        /// <summary>
        /// nMaxCode is the capacity of strCode. The four corner points come back through separate
        /// ref parameters.
        /// </summary>
        [DllImport("QIL", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR QIL_ReadBarcodeDM(long imageid, QIL_RECT roi, int nMaxCode, StringBuilder strCode, ref QIL_POINTF pt1, ref QIL_POINTF pt2, ref QIL_POINTF pt3, ref QIL_POINTF pt4);

        /// <summary>
        /// The barcode type is a bare int, and the text comes back into a StringBuilder of capacity
        /// nMaxCode.
        /// </summary>
        [DllImport("QIL", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR QIL_BarcodeGetString(long imageid, QIL_RECT roi, int nBarcodeType, int nMaxCode, StringBuilder strCode);

        [DllImport("QIL", EntryPoint = "QIL_SearchChessboardLine", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern QIL_ERR qil_SearchChessboardLine(long imageid, QIL_RECT roi, int nMaxLineW, int nMaxLineH, ref QIL_POINTF ptCen, ref double fAng, ref double dScore);

        /// <summary>
        /// Exported under gf_ names instead of QIL_. Both return an IntPtr, which this class hands
        /// to the caller without using it.
        /// </summary>
        [DllImport("QIL", EntryPoint = "gf_GetMilApplication", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr GetMilApplication();

        [DllImport("QIL", EntryPoint = "gf_GetMilSystem", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr GetMilSystem();



        #endregion
        #region  basis interface

        /// <summary>
        /// Setting -1 also turns search support off for good (see m_bSupportSearch). Any other
        /// value is simply stored, and the getter returns the last value set, 0 by default.
        /// </summary>
        public static int InitFlag
        {
            get
            { return (m_nInitFlag); }
            // The -1 check runs after the store, so the getter reports -1 and SupportSearch
            // reports false from then on.
            set
            {
                m_nInitFlag = value;
                if (m_nInitFlag == -1)
                {
                    m_bSupportSearch = false;
                }
            }
        }
        /// <summary>
        /// Returns nothing, so callers learn the outcome only through IsEnable. A licence failure
        /// and every other non-success code each show a modal message box with their own text, then
        /// clear the flag.
        /// </summary>
        public static void Open(string strWorkPath, int nFlag)
        {
            QIL_ERR eRes;

            // The flag is raised before the native call and lowered only on a non-success code, so
            // a successful return leaves it true.
            m_bEnable = true;
            eRes = QIL_Initial(strWorkPath, nFlag);
            if (eRes == QIL_ERR.Q_ERR_INVALIDKEY)
            {
                System.Windows.Forms.MessageBox.Show("Software Licence Is Invalid!");
                m_bEnable = false;
            }
            else if (eRes != QIL_ERR.Q_ERR_SUCCESS)
            {
                System.Windows.Forms.MessageBox.Show("Open ImageLib Failed!");
                m_bEnable = false;
            }
        }

        /// <summary>
        /// Lowers the flag first, then calls QIL_Close inside an empty catch, so every exception
        /// from that call is swallowed and Close itself never throws.
        /// </summary>
        public static void Close()
        {
            m_bEnable = false;
            // The native result code is discarded as well, so a failing close is indistinguishable
            // from a successful one here.
            try { QIL_Close(); }
            catch { }
        }

        public static bool IsEnable()
        {
            return m_bEnable;
        }

        /// <summary>
        /// Reports the flag, which starts true and is cleared only by setting InitFlag to -1.
        /// </summary>
        public static bool SupportSearch()
        {
            return m_bSupportSearch;
        }

        //离散狗测试功能
        public static bool IsEnableFunSearch()
        {
            // Each IsEnableFun method asks QIL_FunTest1 with a fixed selector: 2 here, then 3, 4
            // and 5 for the next three. The answer comes from the native side on every call and is
            // never cached.
            return QIL_FunTest1(2);
        }
        public static bool IsEnableFunCalibrate()
        {
            return QIL_FunTest1(3);
        }

        public static bool IsEnableFunBlob()
        {
            return QIL_FunTest1(4);
        }

        public static bool IsEnableFunCaliMachine()
        {
            return QIL_FunTest1(5);
        }

        /// <summary>
        /// Selectors 0 to 3 of QIL_FunTest2 serve GetDogClientID, GetDogFunID, GetDogMem1 and
        /// GetDogMem2 in that order. Each call returns the native int unchanged.
        /// </summary>
        public static int GetDogClientID()
        {
            return QIL_FunTest2(0);
        }
        public static int GetDogFunID()
        {
            return QIL_FunTest2(1);
        }
        public static int GetDogMem1()
        {
            return QIL_FunTest2(2);
        }
        public static int GetDogMem2()
        {
            return QIL_FunTest2(3);
        }

        /// <summary>
        /// Writes through QIL_FunTest3 with selector 0; SetDogMem2 uses selector 1. Both discard
        /// the int the native side returns.
        /// </summary>
        public static void SetDogMem1(int value)
        {
            QIL_FunTest3(0, value);
        }
        public static void SetDogMem2(int value)
        {
            QIL_FunTest3(1, value);
        }
        #endregion

        #region  auxiliary function



        /// <summary>
        /// Scales the point in place to unit length: (3, 4) has norm 5 and becomes (0.6, 0.8). For
        /// a zero vector both divisions are 0 by 0, which in double arithmetic gives NaN components
        /// rather than an exception.
        /// </summary>
        public static void Normalize_2D(ref QIL_POINTF pt)
        {
            double norm;

            norm = (pt.x * pt.x) + (pt.y * pt.y);
            norm = Math.Sqrt(norm);


            pt.x /= norm;
            pt.y /= norm;

        }

        /// <summary>
        /// Edges count as inside, because only strict &lt; and &gt; reject a point. With box (0, 0,
        /// 10, 5), the point (10, 5) returns true and (10.01, 5) returns false. A negative w or h
        /// leaves no x or y that passes, so every point returns false.
        /// </summary>
        public static bool IsPointInRect(QIL_POINTF pt, QIL_RECTF box)
        {
            if ((pt.x < box.x) || (pt.x > box.x + box.w) ||
               (pt.y < box.y) || (pt.y > box.y + box.h))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Intersects the infinite lines through s1-e1 and s2-e2, not the segments. Each direction
        /// d is normalised, each line is written as cross(P, d) = cross(s, d), and the 2x2 system
        /// is solved by Cramer's rule. Example: s1 (0, 0), e1 (2, 0), s2 (1, -1), e2 (1, 1) give d1
        /// (-1, 0), d2 (0, -1), denom 1, tmpN1 0, tmpN2 -1, and the result (1, 0).
        /// </summary>
        public static QIL_POINTF GetInt_TwoLine_2D(QIL_POINTF s1, QIL_POINTF e1, QIL_POINTF s2, QIL_POINTF e2)
        {
            QIL_POINTF ptInt;
            double denom, tmpN1, tmpN2;
            QIL_POINTF v1, v2;

            v1.x = s1.x - e1.x;
            v1.y = s1.y - e1.y;
            Normalize_2D(ref v1);
            v2.x = s2.x - e2.x;
            v2.y = s2.y - e2.y;
            Normalize_2D(ref v2);

            // denom is the cross product of the two unit directions, i.e. the sine of the angle
            // between them. Parallel lines make it 0 and the result infinite or NaN, and
            // near-parallel lines give a very distant point.
            denom = (v1.x * v2.y) - (v1.y * v2.x);
            tmpN1 = (s1.x * v1.y) - (s1.y * v1.x);
            tmpN2 = (s2.x * v2.y) - (s2.y * v2.x);

            ptInt.x = (tmpN2 * v1.x - tmpN1 * v2.x) / denom;
            ptInt.y = (tmpN2 * v1.y - tmpN1 * v2.y) / denom;
            return ptInt;
        }

        /// <summary>
        /// Rotates pPt about ptCen rather than about the origin. It shifts the point so that ptCen
        /// becomes the origin, rotates it with the native ref overload, and shifts it back. The
        /// inner call resolves to the extern because that is the overload taking (ref QIL_POINTF,
        /// double).
        /// </summary>
        public static void QIL_VectorRotate(QIL_POINTF ptCen, double fRadAngle, ref QIL_POINTF pPt)
        {
            QIL_POINTF oPt;
            oPt = new QIL_POINTF();
            //translate origin(ptCen)
            oPt.x = pPt.x - ptCen.x;
            oPt.y = pPt.y - ptCen.y;

            //rotate
            QIL_VectorRotate(ref oPt, fRadAngle);
            pPt.x = oPt.x + ptCen.x;
            pPt.y = oPt.y + ptCen.y;
        }


        /// <summary>
        /// Allocates two 10000-slot buffers, lets the native fit fill them, and pairs the first
        /// nPtNum x and y values into points. Any failure code yields null rather than an empty
        /// array. A null ptBuf throws at ptBuf.Length before any native call is made.
        /// </summary>
        public static QIL_POINTF[] Qil_GetFittingCurve(QIL_POINTF[] ptBuf, double dTol)
        {
            double[] dXBuf = new double[10000];
            double[] dYBuf = new double[10000];
            int nPtNum = 0;
            // The capacity passed is dXBuf.Length, so the fit has room for at most 10000 points.
            // The returned array is sized by nPtNum, not by the buffers.
            if (QIL_FittingCurve(ptBuf, ptBuf.Length, dTol, dXBuf, dYBuf, dXBuf.Length, ref nPtNum) == QIL_ERR.Q_ERR_SUCCESS)
            {
                QIL_POINTF[] pt = new QIL_POINTF[nPtNum];

                for (int i = 0; i < nPtNum; i++)
                {
                    pt[i].x = dXBuf[i];
                    pt[i].y = dYBuf[i];
                }
                return pt;
            }
            else
            {
                return null;
            }

        }


        /// <summary>
        /// This is the pattern every id-returning wrapper below follows: the native call writes
        /// into a local long that starts at 0, and the value is cast to QIL_ID and assigned
        /// whatever the error code. On failure the caller therefore gets 0, or whatever the library
        /// wrote. pBits is a byte array that the marshaller pins.
        /// </summary>
        public static QIL_ERR QIL_CreateImage(int width, int height, int bitcount, byte[] pBits, ref QIL_ID imageid)
        {
            long id = 0;
            QIL_ERR rel = qil_CreateImage(width, height, bitcount, pBits, ref id);
            imageid = (QIL_ID)id;
            return rel;
        }
        public static QIL_ERR QIL_CreateImageFromFile(string strFileName, ref QIL_ID imageid)
        {
            long id = 0;
            QIL_ERR rel = qil_CreateImageFromFile(strFileName, ref id);
            imageid = (QIL_ID)id;
            return rel;
        }
        /// <summary>
        /// The id is passed by value, so the caller's QIL_ID still holds the released number after
        /// this call.
        /// </summary>
        public static QIL_ERR QIL_FreeImage(QIL_ID imageid)
        {
            return qil_FreeImage((long)imageid);
        }

        /// <summary>
        /// The source comes first and the new id comes back through ref, while QIL_CopyImage below
        /// takes two existing ids with the destination first.
        /// </summary>
        public static QIL_ERR QIL_GetImageCopy(QIL_ID srcimageId, ref QIL_ID dstimageId)
        {
            long id = 0;
            QIL_ERR rel = qil_GetImageCopy((long)srcimageId, ref id);
            dstimageId = (QIL_ID)id;
            return rel;
        }

        /// <summary>
        /// Destination first, then source. Swapping the arguments would overwrite the image meant
        /// as the source.
        /// </summary>
        public static QIL_ERR QIL_CopyImage(QIL_ID dstimageId, QIL_ID srcimageId)
        {
            return qil_CopyImage((long)dstimageId, (long)srcimageId);
        }
        public static int QIL_GetImageWidth(QIL_ID imageid)
        {
            return qil_GetImageWidth((long)imageid);
        }

        public static int QIL_GetImageHeight(QIL_ID imageid)
        {
            return qil_GetImageHeight((long)imageid);
        }

        public static int QIL_GetImageBitCount(QIL_ID imageid)
        {
            return qil_GetImageBitCount((long)imageid);
        }

        /// <summary>
        /// The file helpers multiply this value by the height to size the pixel data, so it, not
        /// the width, decides how many bytes are saved and loaded.
        /// </summary>
        public static int QIL_GetImageScanWidth(QIL_ID imageid)
        {
            return qil_GetImageScanWidth((long)imageid);
        }
        public static int QIL_GetImageGetBitsSize(QIL_ID imageid)
        {
            return qil_GetImageGetBitsSize((long)imageid);
        }

        /// <summary>
        /// Asks for the byte size first and returns null for zero or less, then copies that many
        /// bytes from the native pointer with Marshal.Copy. The array is a separate managed copy:
        /// editing it leaves the image as it was, and it can be passed to QIL_CreateImage to make a
        /// new image.
        /// </summary>
        public static byte[] QIL_GetImageBitsBuf(QIL_ID imageid)
        {
            int nBufSize = QIL_GetImageGetBitsSize(imageid);
            if (nBufSize <= 0)
            {
                return null;
            }
            IntPtr pBits = QIL_GetImageBits((long)imageid);
            byte[] buf = new byte[nBufSize];
            Marshal.Copy(pBits, buf, 0, nBufSize);
            return buf;
        }

        /// <summary>
        /// Passes the native int result through unchanged; it is not converted to QIL_ERR like the
        /// results of its neighbours.
        /// </summary>
        public static int QIL_InvertImage(QIL_ID imageid)
        {
            return qil_InvertImage((long)imageid);
        }

        /// <summary>
        /// Steps a numbered file name to the next number that exists. Example: img007.bmp becomes
        /// img008.bmp if that file exists; otherwise it tries img0.bmp, with an unpadded 0, and
        /// returns "" if that is missing too. Names without a dot after the first character, or
        /// without digits before the dot, come back unchanged with no file check. img999.bmp
        /// becomes img1000.bmp, because PadLeft only widens and never truncates.
        /// </summary>
        public static string FindGetNextImage(string strFileName)
        {
            if (strFileName.Length > 0)
            {
                string strIndex = "";
                //首先拆分文件名后缀
                string strExt;
                int dotIndex = strFileName.LastIndexOf('.');
                if (dotIndex > 0)
                {
                    strExt = strFileName.Substring(dotIndex);
                    string strAllName = strFileName.Remove(dotIndex);
                    //拆分数字索引
                    while (strAllName.Length > 0)
                    {
                        if ((strAllName[strAllName.Length - 1] >= '0') && (strAllName[strAllName.Length - 1] <= '9'))
                        {
                            // Indexing strFileName gives the same character as indexing
                            // strAllName, because strAllName is always a prefix of it. Prepending
                            // each digit keeps the digits in their original order, so "007" is
                            // rebuilt from right to left as 7, 07, 007.
                            strIndex = strFileName[strAllName.Length - 1] + strIndex;
                            strAllName = strAllName.Remove(strAllName.Length - 1);
                        }
                        else
                        {
                            break;
                        }
                    }

                    if (strIndex.Length > 0)
                    {
                        // int.Parse accepts leading zeros, so "007" gives 7. A digit run too long
                        // for an int throws OverflowException, which this method lets escape.
                        int nIndex = int.Parse(strIndex);
                        strFileName = string.Format("{0}{1}{2}", strAllName, (nIndex + 1).ToString().PadLeft(strIndex.Length, '0'), strExt);
                        if (!File.Exists(strFileName))
                        {
                            // The fallback writes the index as a bare 0 with the same stem and
                            // extension, ignoring the original digit width.
                            strFileName = string.Format("{0}{1}{2}", strAllName, 0, strExt);
                            if (!File.Exists(strFileName))
                            {
                                return "";
                            }
                        }
                    }

                }
            }
            return strFileName;
        }


        //------------------------------------------------

        public static bool QIL_SaveContourToFile(QIL_ID contourid, System.IO.FileStream fs)
        {
            // Writes a contour as an int curve count, then for each curve an int point count
            // followed by that many QIL_POINTF records. Each record is serialised by
            // JConvertTool.StructToBytes at the stream's current position, and
            // QIL_ReadContourFromFile reads the same layout back. A zero id or a null stream
            // returns false without writing anything.
            if (contourid == 0)
            {
                return false;
            }
            if (fs == null)
            {
                return false;
            }
            // Native result codes are ignored. Exceptions, such as I/O errors, are shown in a
            // message box and turned into false, possibly after part of the data has been written.
            // The stream is neither flushed nor closed here.
            try
            {
            int nCurveCount = 0;
                QIL_ContourGetCurveCount(contourid, ref nCurveCount);


                byte[] buf;
                buf = LorroviaTool.JConvertTool.StructToBytes(nCurveCount);

            fs.Write(buf, 0, buf.Length);

                if (nCurveCount > 0)
                {
                    for (int i = 0; i < nCurveCount; i++)
                    {
                        int nPtNum = 0;
                    QIL_ContourGetCurvePtNum(contourid, i, ref nPtNum);
                        // The buffer is sized from the point count just read, and that same count
                        // is passed as its capacity, so the native call has exactly nPtNum rows to
                        // fill.
                        double[,] ptBuf = new double[nPtNum, 2];
                        QIL_ContourGetCurvePtBuf(contourid, i, ptBuf, nPtNum);

                        //存储点数
                        buf = LorroviaTool.JConvertTool.StructToBytes(nPtNum);
                        fs.Write(buf, 0, buf.Length);

                        //存储点
                        QIL_POINTF pt;
                        // Points are repacked from the flat rows into QIL_POINTF records, so the
                        // file holds one struct per point, which the reader pulls back with
                        // Marshal.SizeOf(QIL_POINTF).
                        for (int j = 0; j < nPtNum; j++)
                        {
                            pt.x = ptBuf[j, 0];
                            pt.y = ptBuf[j, 1];
                            buf = LorroviaTool.JConvertTool.StructToBytes(pt);
                            fs.Write(buf, 0, buf.Length);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
                return false;
            }

        }
        /// <summary>
        /// Follows the same traversal as the save path, but builds the result in memory.
        /// ContourData is replaced by a new jagged array with one point array per curve, so an
        /// empty contour yields a zero-length array and true. A zero id returns false and leaves
        /// ContourData untouched; exceptions show a message box and return false.
        /// </summary>
        public static bool QIL_ContourToLines(QIL_ID contourid, ref QIL_POINTF[][] ContourData)
        {
            if (contourid == 0)
            {
                return false;
            }
            try
            {
                int nCurveCount = 0;
                QIL_ContourGetCurveCount(contourid, ref nCurveCount);
                ContourData = new QIL_POINTF[nCurveCount][];

                if (nCurveCount > 0)
                {
                    for (int i = 0; i < nCurveCount; i++)
                    {
                        int nPtNum = 0;
                        QIL_ContourGetCurvePtNum(contourid, i, ref nPtNum);
                        QIL_POINTF[] DataBuf = new QIL_POINTF[nPtNum];
                        double[,] ptBuf = new double[nPtNum, 2];
                        QIL_ContourGetCurvePtBuf(contourid, i, ptBuf, nPtNum);

                        QIL_POINTF pt;
                        for (int j = 0; j < nPtNum; j++)
                        {
                            pt.x = ptBuf[j, 0];
                            pt.y = ptBuf[j, 1];
                            DataBuf[j] = pt;
                        }
                        ContourData[i] = DataBuf;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
                return false;
            }

        }

        /// <summary>
        /// Reads the layout written by QIL_SaveContourToFile, using Marshal.SizeOf of int and of
        /// QIL_POINTF as the record sizes. A contour is created only when the count is above zero;
        /// with a count of 0 the method returns true and contourid keeps its incoming value.
        /// Colours are not stored in the file, so the contour and every curve come back green (0,
        /// 255, 0).
        /// </summary>
        public static bool QIL_ReadContourFromFile(ref QIL_ID contourid, System.IO.FileStream fs)
        {
            if (fs == null)
            {
                return false;
            }

            try
            {
                byte[] buf;
                int nCurveCount = 0;
                buf = new byte[Marshal.SizeOf(nCurveCount)];
                fs.Read(buf, 0, buf.Length);
                nCurveCount = (int)LorroviaTool.JConvertTool.BytesToStruct(buf, typeof(int));

                if (nCurveCount > 0)
                {
                    // The contour is created here and its id is handed back through ref. Releasing
                    // it with QIL_FreeContour is left to the caller.
                    QIL_CreateContour(ref contourid, System.Drawing.Color.FromArgb(0, 255, 0));

                    for (int i = 0; i < nCurveCount; i++)
                    {
                        //读取点数
                        int ptnum = 0;
                        buf = new byte[Marshal.SizeOf(ptnum)];
                        fs.Read(buf, 0, buf.Length);
                        ptnum = (int)LorroviaTool.JConvertTool.BytesToStruct(buf, typeof(int));

                        //读取点
                        QIL_POINTF[] pt = new QIL_POINTF[ptnum];
                        for (int j = 0; j < ptnum; j++)
                        {
                            buf = new byte[Marshal.SizeOf(pt[j])];
                            fs.Read(buf, 0, buf.Length);
                            pt[j] = (QIL_POINTF)LorroviaTool.JConvertTool.BytesToStruct(buf, typeof(QIL_POINTF));
                        }
                        // Each curve is added as soon as its points are read, so an exception on a
                        // later curve leaves the contour holding only the curves read before it.
                        QIL_ContourAddCurve(contourid, pt, System.Drawing.Color.FromArgb(0, 255, 0));
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
                return false;
            }
        }

        //------------------------------------------------------------
        public static bool QIL_SaveImageToFile(QIL_ID imageID, System.IO.FileStream fs)
        {
            // The file layout is an ImageFileHead of four ints followed by nHeight * nScanWidth
            // raw bytes. For example, a 480-row image with stride 640 takes 16 + 307200 = 307216
            // bytes. QIL_LoadImageFromFile reads this layout back. A zero id or a null stream
            // returns false.
            if (imageID == 0)
            {
                return false;
            }
            if (fs == null)
            {
                return false;
            }
            try
            {
                ImageFileHead head = new ImageFileHead();

                head.nWidth = QIL_GetImageWidth(imageID);
                head.nHeight = QIL_GetImageHeight(imageID);
                head.nBitCount = QIL_GetImageBitCount(imageID);
                head.nScanWidth = QIL_GetImageScanWidth(imageID);

                byte[] buf;
                buf = LorroviaTool.JConvertTool.StructToBytes(head);

                fs.Write(buf, 0, buf.Length);



                byte[] buf2 = QIL_GetImageBitsBuf(imageID);
                // The write length comes from the header, not from buf2.Length, so the pixel block
                // on disk matches exactly what the loader will try to read.
                fs.Write(buf2, 0, head.nHeight * head.nScanWidth);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
                return false;
            }

        }

        /// <summary>
        /// Reads a header sized by Marshal.SizeOf(ImageFileHead) and rejects it unless all four
        /// fields are positive. It then requires a full nHeight * nScanWidth read before creating
        /// the image, so a short read returns false. The new id comes back through QIL_CreateImage,
        /// and exceptions show a message box prefixed with LoadImageFromFile.
        /// </summary>
        public static bool QIL_LoadImageFromFile(ref QIL_ID imageID, System.IO.FileStream fs)
        {
            if (fs == null)
            {
                return false;
            }

            try
            {
                byte[] buf;
                ImageFileHead head = new ImageFileHead();
                buf = new byte[Marshal.SizeOf(head)];
                fs.Read(buf, 0, buf.Length);
                head = (ImageFileHead)LorroviaTool.JConvertTool.BytesToStruct(buf, typeof(QilDll.ImageFileHead));


                // Any field at zero or below rejects the file before the pixel buffer is
                // allocated, so no native image is created from such a header.
                if ((head.nWidth > 0) && (head.nHeight > 0) && (head.nBitCount > 0) && (head.nScanWidth > 0))
                {
                    byte[] bits = new byte[head.nHeight * head.nScanWidth];

                    // A read shorter than the pixel block returns false, and no image is created
                    // from the partly filled buffer.
                    int nRead = fs.Read(bits, 0, bits.Length);
                    if (nRead != bits.Length)
                    {
                        return false;
                    }

                    QIL_ERR rel = QIL_CreateImage(head.nWidth, head.nHeight, head.nBitCount, bits, ref imageID);
                    return (rel == QIL_ERR.Q_ERR_SUCCESS);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("LoadImageFromFile" + ex.ToString());
                return false;
            }

        }
        //图像覆盖
        public static QIL_ERR QIL_CoverImage(QIL_ID BaseImageid, int CoverX, int CoverY, QIL_ID CoverImageid)
        {
            // Passes the base image, the cover offset and the cover image straight through; the
            // overlay itself happens on the native side.
            return qil_CoverImage((long)BaseImageid, CoverX, CoverY, (long)CoverImageid);
        }
        public static QIL_ERR QIL_GetSubImage(ref QIL_ID subimageid, QIL_ID srcimageid, QIL_RECTF rectSrc)
        {
            long id = 0;
            QIL_ERR rel = qil_GetSubImage(ref id, (long)srcimageid, rectSrc);
            subimageid = (QIL_ID)id;
            return rel;
        }
        /// <summary>
        /// Widens each int field to double and hands off to the QIL_RECTF overload, so both forms
        /// end in the same native entry. For example, (10, 20, 64, 48) becomes (10.0, 20.0, 64.0,
        /// 48.0).
        /// </summary>
        public static QIL_ERR QIL_GetSubImage(ref QIL_ID subimageid, QIL_ID srcimageid, QIL_RECT rectSrc)
        {
            QIL_RECTF rect;
            rect.x = rectSrc.x;
            rect.y = rectSrc.y;
            rect.w = rectSrc.w;
            rect.h = rectSrc.h;
            return QIL_GetSubImage(ref subimageid, srcimageid, rect);
        }
        /// <summary>
        /// Uses the by-ref id pattern from QIL_CreateImage, with the affine rectangle and angle
        /// forwarded unchanged.
        /// </summary>
        public static QIL_ERR QIL_GetAffineRectImage(ref QIL_ID rectAffineimageid, QIL_ID srcimageid, QIL_RECTF rectAffine, double fAngle)
        {
            long id = 0;
            QIL_ERR rel = qil_GetAffineRectImage(ref id, (long)srcimageid, rectAffine, fAngle);
            rectAffineimageid = (QIL_ID)id;
            return rel;
        }

        /// <summary>
        /// The grey copy comes back as a separate id, and the source image id is passed by value
        /// only.
        /// </summary>
        public static QIL_ERR QIL_CetImageCopyTo8Grey(ref QIL_ID dstimageid8Grey, QIL_ID srcimageid)
        {
            long id = 0;
            QIL_ERR rel = qil_CetImageCopyTo8Grey(ref id, (long)srcimageid);
            dstimageid8Grey = (QIL_ID)id;
            return rel;
        }

        public static QIL_ERR QIL_SaveImageToBmpFile(QIL_ID imageid, string strFileName)
        {
            return qil_SaveImageToBmpFile((long)imageid, strFileName);
        }

        /// <summary>
        /// The resized image is a new id returned through ref, and the source id is left for the
        /// caller to free separately.
        /// </summary>
        public static QIL_ERR QIL_ChangeImageSize(QIL_ID srcimageId, int newSizeX, int newSizeY, int nInterpolationMode, ref QIL_ID newimageId)
        {
            long id = 0;
            QIL_ERR rel = qil_ChangeImageSize((long)srcimageId, newSizeX, newSizeY, nInterpolationMode, ref id);
            newimageId = (QIL_ID)id;
            return rel;
        }
        /// <summary>
        /// nFilterMtxSize receives the element count, not the side length: a 3x3 kernel passed as 9
        /// ints sends 9. A null array throws at pFilterMtx.Length. weight, add and checkbound are
        /// forwarded unchanged.
        /// </summary>
        public static QIL_ERR QIL_ImageFilter(QIL_ID imageid, int[] pFilterMtx, int weight, int add, bool checkbound)
        {
            return QIL_ImageFilter((long)imageid, pFilterMtx.Length, pFilterMtx, weight, add, checkbound);
        }
        /// <summary>
        /// Works on the image in place through its id; no new id is returned.
        /// </summary>
        public static QIL_ERR QIL_ImageMedianFilter(QIL_ID imageid)
        {
            return qil_ImageMedianFilter((long)imageid);
        }
        public static QIL_ERR QIL_GetImageSharpness(QIL_ID imageid, QIL_RECT roi, int nMode, ref double SharpValue)
        {
            return qil_GetImageSharpness((long)imageid, roi, nMode, ref SharpValue);
        }
        /// <summary>
        /// nCount and bBinaryMode are forwarded unchanged. Dilation below takes the same pair.
        /// </summary>
        public static QIL_ERR QIL_ImageErosionFilter(QIL_ID imageid, int nCount, bool bBinaryMode)
        {
            return qil_ImageErosionFilter((long)imageid, nCount, bBinaryMode);
        }
        /// <summary>
        /// Takes the same invert, offset and stretch list as QIL_SetCameraParam2, but applied to a
        /// stored image.
        /// </summary>
        public static QIL_ERR QIL_ConvertImage(QIL_ID imageid, bool bInvert, bool bOffset, int nOffsetValue, bool bStrech, int nMinValue, int nMaxValue)
        {
            return qil_ConvertImage((long)imageid, bInvert, bOffset, nOffsetValue, bStrech, nMinValue, nMaxValue);
        }
        public static QIL_ERR QIL_MirrorImage(QIL_ID imageid, bool bMirrorX, bool bMirrorY)
        {
            return qil_MirrorImage((long)imageid, bMirrorX, bMirrorY);
        }
        public static QIL_ERR QIL_ImageDilationFilter(QIL_ID imageid, int nCount, bool bBinaryMode)
        {
            return qil_ImageDilationFilter((long)imageid, nCount, bBinaryMode);
        }

        /// <summary>
        /// Uses the by-ref id pattern; the window size given here is forwarded at creation.
        /// </summary>
        public static QIL_ERR QIL_CreateDisplay(ref QIL_ID displayid, int nWndWidth, int nWndHeight)
        {
            long id = 0;
            QIL_ERR rel = qil_CreateDisplay(ref id, nWndWidth, nWndHeight);
            displayid = (QIL_ID)id;
            return rel;
        }
        public static QIL_ERR QIL_FreeDisplay(QIL_ID displayid)
        {
            return qil_FreeDisplay((long)displayid);
        }
        public static QIL_ERR QIL_SetDisplaySize(QIL_ID displayid, int nWndWidth, int nWndHeight)
        {
            return qil_SetDisplaySize((long)displayid, nWndWidth, nWndHeight);
        }
        /// <summary>
        /// bCopyimage is forwarded as given; this wrapper neither copies nor keeps the image.
        /// </summary>
        public static QIL_ERR QIL_SetDisplayImage(QIL_ID displayid, QIL_ID imageid, bool bCopyimage)
        {
            return qil_SetDisplayImage((long)displayid, (long)imageid, bCopyimage);
        }
        /// <summary>
        /// Returns the display's image id through a local long. QIL_GetDisplayImageCopy, below,
        /// calls the native copy entry instead.
        /// </summary>
        public static QIL_ERR QIL_GetDisplayImage(QIL_ID displayid, ref QIL_ID imageid)
        {
            long id = 0;
            QIL_ERR rel = qil_GetDisplayImage((long)displayid, ref id);
            imageid = (QIL_ID)id;
            return rel;
        }

        /// <summary>
        /// Same shape as QIL_GetDisplayImage, but bound to the native copy entry.
        /// </summary>
        public static QIL_ERR QIL_GetDisplayImageCopy(QIL_ID displayid, ref QIL_ID imageid)
        {
            long id = 0;
            QIL_ERR rel = qil_GetDisplayImageCopy((long)displayid, ref id);
            imageid = (QIL_ID)id;
            return rel;
        }
        public static QIL_ERR QIL_StartLive(QIL_ID displayid)
        {
            return qil_StartLive((long)displayid);
        }
        public static QIL_ERR QIL_StopLive(QIL_ID displayid)
        {
            return qil_StopLive((long)displayid);
        }
        /// <summary>
        /// The device context handle and size are forwarded unchanged. The caller owns hDc and must
        /// keep it valid during the call.
        /// </summary>
        public static QIL_ERR QIL_ShowDisplayToDC(QIL_ID displayid, IntPtr hDc, int nWndWidth, int nWndHeight)
        {
            return qil_ShowDisplayToDC((long)displayid, hDc, nWndWidth, nWndHeight);
        }

        public static QIL_ERR QIL_GetDisplayOrigin(QIL_ID displayid, ref QIL_POINTF ptOrigin)
        {
            return qil_GetDisplayOrigin((long)displayid, ref ptOrigin);
        }

        public static QIL_ERR QIL_SetDisplayOrigin(QIL_ID displayid, QIL_POINTF ptOrigin)
        {
            return qil_SetDisplayOrigin((long)displayid, ptOrigin);
        }

        /// <summary>
        /// Both conversion wrappers forward ref points, so the caller's variable receives the
        /// converted coordinates.
        /// </summary>
        public static QIL_ERR QIL_SetDisplayWndCoorToImageCoor(QIL_ID displayid, QIL_POINTF ptWnd, ref QIL_POINTF ptImage)
        {
            return qil_SetDisplayWndCoorToImageCoor((long)displayid, ptWnd, ref ptImage);
        }

        public static QIL_ERR QIL_SetDisplayImageCoorToWndCoor(QIL_ID displayid, QIL_POINTF ptImage, ref QIL_POINTF ptWnd)
        {
            return qil_SetDisplayImageCoorToWndCoor((long)displayid, ptImage, ref ptWnd);
        }

        public static QIL_ERR QIL_DisplayFitWnd(QIL_ID displayid)
        {
            return qil_DisplayFitWnd((long)displayid);
        }

        public static QIL_ERR QIL_DisplayZoomIn(QIL_ID displayid)
        {
            return qil_DisplayZoomIn((long)displayid);
        }

        public static QIL_ERR QIL_DisplayZoomOut(QIL_ID displayid)
        {
            return qil_DisplayZoomOut((long)displayid);
        }
        /// <summary>
        /// The zoom scale is read into the caller's double through ref and set by value.
        /// </summary>
        public static QIL_ERR QIL_DisplayGetZoomScale(QIL_ID displayid, ref double fScale)
        {
            return qil_DisplayGetZoomScale((long)displayid, ref fScale);
        }
        public static QIL_ERR QIL_DisplaySetZoomScale(QIL_ID displayid, double fScale)
        {
            return qil_DisplaySetZoomScale((long)displayid, fScale);
        }
        /// <summary>
        /// Sets the scale and the left-top position together. QIL_DisplayGetZoomScalePos returns
        /// the same three values through ref.
        /// </summary>
        public static QIL_ERR QIL_DisplaySetZoomScalePos(QIL_ID displayid, double fScale, double dLeftTopX, double dLeftTopY)
        {
            return qil_DisplaySetZoomScalePos((long)displayid, fScale, dLeftTopX, dLeftTopY);
        }

        public static QIL_ERR QIL_DisplayGetZoomScalePos(QIL_ID displayid, ref double fScale, ref double dLeftTopX, ref double dLeftTopY)
        {
            return qil_DisplayGetZoomScalePos((long)displayid, ref fScale, ref dLeftTopX, ref dLeftTopY);
        }

        //静态图形
        public static QIL_ERR QIL_DisplayStaticGraphicsClear(QIL_ID displayid)
        {
            return qil_DisplayStaticGraphicsClear((long)displayid);
        }

        /// <summary>
        /// The Color overloads differ from the private int bindings of the same name only in the id
        /// and colour parameter types, which is how the compiler tells them apart. Each converts
        /// its colour through RGB.
        /// </summary>
        public static QIL_ERR QIL_DisplayStaticGraphicsAddRect(QIL_ID displayid, QIL_RECTF rect, System.Drawing.Color clr)
        {
            return QIL_DisplayStaticGraphicsAddRect((long)displayid, rect, QilDll.RGB(clr));
        }

        public static QIL_ERR QIL_DisplayStaticGraphicsAddRectAffine(QIL_ID displayid, QIL_RECTF rect, double ang, System.Drawing.Color clr)
        {
            return QIL_DisplayStaticGraphicsAddRectAffine((long)displayid, rect, ang, RGB(clr));
        }
        public static QIL_ERR QIL_DisplayStaticGraphicsAddCrossLine(QIL_ID displayid, double fLen, QIL_POINTF pt, System.Drawing.Color clr)
        {
            return QIL_DisplayStaticGraphicsAddCrossLine((long)displayid, fLen, pt, RGB(clr));
        }
        public static QIL_ERR QIL_DisplayStaticGraphicsAddAxisXY(QIL_ID displayid, QIL_POINTF ptLoc, double xLen, double yLen, double fAng, System.Drawing.Color clr)
        {
            return QIL_DisplayStaticGraphicsAddAxisXY((long)displayid, ptLoc, xLen, yLen, fAng, RGB(clr));
        }
        /// <summary>
        /// Copies the points into a double[n, 2], so row i holds x then y, the flat order the
        /// native curve call reads. An empty array sends nPt 0, and a null one throws at
        /// ptBuf.Length.
        /// </summary>
        public static QIL_ERR QIL_DisplayStaticGraphicsAddCurve(QIL_ID displayid, QIL_POINTF[] ptBuf, System.Drawing.Color clr)
        {
            double[,] pt = new double[ptBuf.Length, 2];
            for (int i = 0; i < ptBuf.Length; i++)
            {
                pt[i, 0] = ptBuf[i].x;
                pt[i, 1] = ptBuf[i].y;
            }
            return QIL_DisplayStaticGraphicsAddCurve((long)displayid, pt, ptBuf.Length, RGB(clr));
        }



        /// <summary>
        /// Takes the colour as a packed int rather than Color, so callers must pass a 0x00bbggrr
        /// value, for example RGB(color).
        /// </summary>
        public static QIL_ERR QIL_DisplayStaticGraphicsAddCircle(QIL_ID displayid, QIL_POINTF ptCen, double fRadius, int clr)
        {
            return qil_DisplayStaticGraphicsAddCircle((long)displayid, ptCen, fRadius, clr);
        }
        /// <summary>
        /// The count is passed separately from the array, so ptNum should not exceed ptBuf.Length,
        /// because the native side reads as many points as ptNum says. The colour is a packed int,
        /// as in the circle overload.
        /// </summary>
        public static QIL_ERR QIL_DisplayStaticGraphicsAddCurve(QIL_ID displayid, QIL_POINTF[] ptBuf, int ptNum, int clr)
        {
            return qil_DisplayStaticGraphicsAddCurve((long)displayid, ptBuf, ptNum, clr);
        }
        /// <summary>
        /// The text is marshalled as UTF-16, and the colour is converted through RGB like the other
        /// Color overloads.
        /// </summary>
        public static QIL_ERR QIL_DisplayStaticGraphicsAddText(QIL_ID displayid, string strText, QIL_POINTF ptBase, int nFontHeight, System.Drawing.Color clr)
        {
            return QIL_DisplayStaticGraphicsAddText((long)displayid, strText, ptBase, nFontHeight, RGB(clr));
        }

        public static QIL_ERR QIL_DisplayStaticGraphicsAddContour(QIL_ID displayid, QIL_ID contourid)
        {
            return qil_DisplayStaticGraphicsAddContour((long)displayid, (long)contourid);
        }

        /// <summary>
        /// Returns a contour id through a local long, following the same pattern as the image
        /// wrappers.
        /// </summary>
        public static QIL_ERR QIL_DisplayStaticGraphicsCopyToContour(QIL_ID displayid, ref QIL_ID contourid)
        {
            long id = 0;
            QIL_ERR rel = qil_DisplayStaticGraphicsCopyToContour((long)displayid, ref id);
            contourid = (QIL_ID)id;
            return rel;
        }

        public static QIL_ERR QIL_ContourClearPickFlag(QIL_ID contourid)
        {
            return qil_ContourClearPickFlag((long)contourid);
        }

        /// <summary>
        /// Acts on the curves marked by an earlier pick; QIL_ContourClearPickFlag resets those
        /// marks without deleting anything.
        /// </summary>
        public static QIL_ERR QIL_ContourDeletePickCurve(QIL_ID contourid)
        {
            return qil_ContourDeletePickCurve((long)contourid);
        }

        public static QIL_ERR QIL_ContourGetCurveCount(QIL_ID contourid, ref int nCount)
        {
            return qil_ContourGetCurveCount((long)contourid, ref nCount);
        }

        public static QIL_ERR QIL_ContourGetPickCurveCount(QIL_ID contourid, ref int nCount)
        {
            return qil_ContourGetPickCurveCount((long)contourid, ref nCount);
        }
        /// <summary>
        /// The point count comes from ptBuf.Length and the colour through RGB, so a null array
        /// throws before the native call.
        /// </summary>
        public static QIL_ERR QIL_ContourAddCurve(QIL_ID contourid, QIL_POINTF[] ptBuf, System.Drawing.Color clr)
        {
            return QIL_ContourAddCurve((long)contourid, ptBuf, ptBuf.Length, RGB(clr));
        }

        public static QIL_ERR QIL_ContourGetCurvePtNum(QIL_ID contourid, int nCurveIndex, ref int nPtNum)
        {
            return qil_ContourGetCurvePtNum((long)contourid, nCurveIndex, ref nPtNum);
        }
        /// <summary>
        /// ptBuf must have at least nMaxPtNum rows. The helpers in this class size it from
        /// QIL_ContourGetCurvePtNum first.
        /// </summary>
        public static QIL_ERR QIL_ContourGetCurvePtBuf(QIL_ID contourid, int nCurveIndex, double[,] ptBuf, int nMaxPtNum)
        {
            return qil_ContourGetCurvePtBuf((long)contourid, nCurveIndex, ptBuf, nMaxPtNum);
        }
        /// <summary>
        /// Forwards the two corners, the tolerance and the Ctrl and Shift states unchanged.
        /// </summary>
        public static QIL_ERR QIL_ContourPickCurveByBox(QIL_ID contourid, QIL_POINTF pt1, QIL_POINTF pt2, double dPickTol, bool bCtrl, bool bShift)
        {
            return qil_ContourPickCurveByBox((long)contourid, pt1, pt2, dPickTol, bCtrl, bShift);
        }

        /// <summary>
        /// The copy comes back as a separate id through ref; the source contour is only read.
        /// </summary>
        public static QIL_ERR QIL_ContourGetCopy(QIL_ID contourid, ref QIL_ID copyContourid)
        {
            long id = 0;
            QIL_ERR rel = qil_ContourGetCopy((long)contourid, ref id);
            copyContourid = (QIL_ID)id;
            return rel;
        }

        /// <summary>
        /// The x and y offsets are forwarded as given; the contour id is passed by value.
        /// </summary>
        public static QIL_ERR QIL_ContourMove(QIL_ID contourid, double x, double y)
        {
            return qil_ContourMove((long)contourid, x, y);
        }

        /// <summary>
        /// Converts the colour through RGB and returns the new id through the usual local long.
        /// </summary>
        public static QIL_ERR QIL_CreateContour(ref QIL_ID contourid, System.Drawing.Color clr)
        {
            long id = 0;
            QIL_ERR rel = qil_CreateContour(ref id, RGB(clr));
            contourid = (QIL_ID)id;
            return rel;
        }

        /// <summary>
        /// The id is passed by value, so the caller's QIL_ID keeps its number after the contour is
        /// released.
        /// </summary>
        public static QIL_ERR QIL_FreeContour(QIL_ID contourid)
        {
            return qil_FreeContour((long)contourid);
        }

        //交互式图形
        public static QIL_ERR QIL_DisplayInteractiveGraphicsClear(QIL_ID displayid)
        {
            return qil_DisplayInteractiveGraphicsClear((long)displayid);
        }

        /// <summary>
        /// The name is marshalled as UTF-16, and attrib is the int that QIL_IA_ATTRIB_ bits can be
        /// OR-ed into.
        /// </summary>
        public static QIL_ERR QIL_DisplayInteractiveGraphicsAddRect(QIL_ID displayid, QIL_RECTF rect, System.Drawing.Color clr, string name, int attrib)
        {
            return qil_DisplayInteractiveGraphicsAddRect((long)displayid, rect, RGB(clr), name, attrib);
        }
        public static QIL_ERR QIL_DisplayInteractiveGraphicsAddCircle(QIL_ID displayid, QIL_POINTF ptCen, double r, System.Drawing.Color clr, string name, int attrib)
        {
            return qil_DisplayInteractiveGraphicsAddCircle((long)displayid, ptCen, r, RGB(clr), name, attrib);
        }

        public static QIL_ERR QIL_DisplayInteractiveGraphicsAddRectAffine(QIL_ID displayid, QIL_RECTF rect, double fAngX, System.Drawing.Color clr, string name, int attrib)
        {
            return qil_DisplayInteractiveGraphicsAddRectAffine((long)displayid, rect, fAngX, RGB(clr), name, attrib);
        }

        public static QIL_ERR QIL_DisplayInteractiveGraphicsAddAxisXY(QIL_ID displayid, QIL_POINTF ptLoc, double xLen, double yLen, double fAng, System.Drawing.Color clr, string name, int attrib)
        {
            return qil_DisplayInteractiveGraphicsAddAxisXY((long)displayid, ptLoc, xLen, yLen, fAng, RGB(clr), name, attrib);
        }

        /// <summary>
        /// Flattens the points into double[n, 2] rows, as the static curve overload does, then adds
        /// the name and attrib.
        /// </summary>
        public static QIL_ERR QIL_DisplayInteractiveGraphicsAddCurve(QIL_ID displayid, QIL_POINTF[] ptBuf, System.Drawing.Color clr, string name, int attrib)
        {
            double[,] pt = new double[ptBuf.Length, 2];
            for (int i = 0; i < ptBuf.Length; i++)
            {
                pt[i, 0] = ptBuf[i].x;
                pt[i, 1] = ptBuf[i].y;
            }
            return qil_DisplayInteractiveGraphicsAddCurve((long)displayid, pt, ptBuf.Length, RGB(clr), name, attrib);
        }

        /// <summary>
        /// Adds an existing contour by id, with its own colour, name and attrib.
        /// </summary>
        public static QIL_ERR QIL_DisplayInteractiveGraphicsAddContour(QIL_ID displayid, QIL_ID contourid, System.Drawing.Color clr, string name, int attrib)
        {
            return qil_DisplayInteractiveGraphicsAddContour((long)displayid, (long)contourid, RGB(clr), name, attrib);
        }
        /// <summary>
        /// nNodeCount is sent separately from the arrays, so both ptPos and nNodeType need at least
        /// that many entries. Positions and types are paired by index.
        /// </summary>
        public static QIL_ERR QIL_DisplayInteractiveGraphicsContourSetNode(QIL_ID displayid, string name, int nNodeCount, QIL_POINTF[] ptPos, int[] nNodeType)
        {
            return qil_DisplayInteractiveGraphicsContourSetNode((long)displayid, name, nNodeCount, ptPos, nNodeType);
        }

        public static QIL_ERR QIL_DisplayInteractiveGraphicsSelectByPt(QIL_ID displayid, QIL_POINTF pt)
        {
            return qil_DisplayInteractiveGraphicsSelectByPt((long)displayid, pt);
        }

        /// <summary>
        /// The selection count comes back through ref after
        /// QIL_DisplayInteractiveGraphicsSelectByPt has marked items.
        /// </summary>
        public static QIL_ERR QIL_DisplayInteractiveGraphicsGetSelectNum(QIL_ID displayid, ref int nSelectNum)
        {
            return qil_DisplayInteractiveGraphicsGetSelectNum((long)displayid, ref nSelectNum);
        }

        /// <summary>
        /// Both outputs come back through ref: whether dragging can start, and the QIL_CURSOR value
        /// for that point.
        /// </summary>
        public static QIL_ERR QIL_DisplayInteractiveGraphicsIsCanStartDragSelects(QIL_ID displayid, QIL_POINTF ptImage, ref bool bCanDrag, ref QIL_CURSOR nCursorType)
        {
            return qil_DisplayInteractiveGraphicsIsCanStartDragSelects((long)displayid, ptImage, ref bCanDrag, ref nCursorType);
        }

        public static QIL_ERR QIL_GetDisplayInteractiveGraphicsByName(QIL_ID displayid, string pName, ref int graphType, ref QIL_POINTF ptBase, ref double f1, ref double f2, ref double f3)
        {
            return qil_GetDisplayInteractiveGraphicsByName((long)displayid, pName, ref graphType, ref ptBase, ref f1, ref f2, ref f3);
        }
        /// <summary>
        /// Starts the drag at an image point. Later moves go through
        /// QIL_DisplayInteractiveGraphicsDragSelectsTo, and
        /// QIL_DisplayInteractiveGraphicsEndDragSelects closes the drag.
        /// </summary>
        public static QIL_ERR QIL_DisplayInteractiveGraphicsStartDragSelects(QIL_ID displayid, QIL_POINTF ptImage, ref bool bStartDrag, ref QIL_CURSOR nCursorType)
        {
            return qil_DisplayInteractiveGraphicsStartDragSelects((long)displayid, ptImage, ref bStartDrag, ref nCursorType);
        }
        public static QIL_ERR QIL_DisplayInteractiveGraphicsDragSelectsTo(QIL_ID displayid, QIL_POINTF ptImage)
        {
            return qil_DisplayInteractiveGraphicsDragSelectsTo((long)displayid, ptImage);
        }
        public static QIL_ERR QIL_DisplayInteractiveGraphicsEndDragSelects(QIL_ID displayid)
        {
            return qil_DisplayInteractiveGraphicsEndDragSelects((long)displayid);
        }

        /// <summary>
        /// strName must be created with enough capacity before the call, because the native side
        /// can write only into that capacity.
        /// </summary>
        public static QIL_ERR QIL_DisplayInteractiveGraphicsGetDragNode(QIL_ID displayid, StringBuilder strName, ref int nDragNode, ref QIL_POINTF ptDragNode)
        {
            return qil_DisplayInteractiveGraphicsGetDragNode((long)displayid, strName, ref nDragNode, ref ptDragNode);
        }

        /// <summary>
        /// Pins ptPos with fixed for the duration of the native call, so the library writes node
        /// positions straight into it. nNodeType, an int array, is pinned by the marshaller.
        /// nMaxNodeCount should not exceed ptPos.Length, because the native side sees only a
        /// pointer. A null or empty ptPos pins as a null pointer.
        /// </summary>
        public static unsafe QIL_ERR QIL_GetDisplayInteractiveContourByName(QIL_ID displayid, string strName, ref QIL_ID contoutid, int nMaxNodeCount, QIL_POINTF[] ptPos, int[] nNodeType,
                                                                            ref int nNodeCount)
        {
            QIL_ERR rel;
            fixed (QIL_POINTF* pPT = ptPos)
            {
                long id = 0;
                rel = QIL_GetDisplayInteractiveContourByName((long)displayid, strName, ref id, nMaxNodeCount, pPT, nNodeType, ref nNodeCount);
                contoutid = (QIL_ID)id;
            }
            return rel;
        }

        /// <summary>
        /// The node arrays are paired by index, and nNodeCount is sent separately from their
        /// lengths.
        /// </summary>
        public static QIL_ERR QIL_DisplayInteractiveGraphicsSetDragContourCopy(QIL_ID displayid, string strName, QIL_ID copycontoutid, int nNodeCount, QIL_POINTF[] ptPos, int[] nNodeType)
        {
            return qil_DisplayInteractiveGraphicsSetDragContourCopy((long)displayid, strName, (long)copycontoutid, nNodeCount, ptPos, nNodeType);
        }



        //查找图形功能
        public static QIL_ERR QIL_CreateSearchTool(ref QIL_ID toolid)
        {
            // The calls below create, configure, train, run and read results from a search tool.
            // The wrappers add no ordering checks of their own, so any required order is enforced
            // by the library.
            long id = 0;
            QIL_ERR rel = qil_CreateSearchTool(ref id);
            toolid = (QIL_ID)id;
            return rel;
        }

        public static QIL_ERR QIL_FreeSearchTool(QIL_ID toolid)
        {
            return qil_FreeSearchTool((long)toolid);
        }

        /// <summary>
        /// Takes no copy flag, unlike the blob, edge and calibrate input setters.
        /// </summary>
        public static QIL_ERR QIL_SearchToolSetInputImage(QIL_ID toolid, QIL_ID imageid)
        {
            return qil_SearchToolSetInputImage((long)toolid, (long)imageid);
        }

        public static QIL_ERR QIL_SearchToolGetTrainImage(QIL_ID toolid, ref QIL_ID imageid)
        {
            long id = 0;
            QIL_ERR rel = qil_SearchToolGetTrainImage((long)toolid, ref id);
            imageid = (QIL_ID)id;
            return rel;
        }

        public static QIL_ERR QIL_SearchToolGetTrainRegionImage(QIL_ID toolid, ref QIL_ID imageid)
        {
            long id = 0;
            QIL_ERR rel = qil_SearchToolGetTrainRegionImage((long)toolid, ref id);
            imageid = (QIL_ID)id;
            return rel;
        }

        public static QIL_ERR QIL_SearchToolGetInputImage(QIL_ID toolid, ref QIL_ID imageid)
        {
            long id = 0;
            QIL_ERR rel = qil_SearchToolGetInputImage((long)toolid, ref id);
            imageid = (QIL_ID)id;
            return rel;
        }

        public static QIL_ERR QIL_SearchToolSetTrainImage(QIL_ID toolid, QIL_ID imageid)
        {
            return qil_SearchToolSetTrainImage((long)toolid, (long)imageid);
        }

        /// <summary>
        /// The plain rectangle and the affine rectangle with its angle have separate setters and
        /// getters.
        /// </summary>
        public static QIL_ERR QIL_SearchToolSetTrainRect(QIL_ID toolid, QIL_RECTF rect)
        {
            return qil_SearchToolSetTrainRect((long)toolid, rect);
        }

        public static QIL_ERR QIL_SearchToolGetTrainRect(QIL_ID toolid, ref QIL_RECTF rect)
        {
            return qil_SearchToolGetTrainRect((long)toolid, ref rect);
        }

        public static QIL_ERR QIL_SearchToolGetTrainRealRect(QIL_ID toolid, ref QIL_RECTF rect)
        {
            return qil_SearchToolGetTrainRealRect((long)toolid, ref rect);
        }

        /// <summary>
        /// The angle travels as a separate double next to the rectangle.
        /// </summary>
        public static QIL_ERR QIL_SearchToolSetTrainRectAffine(QIL_ID toolid, QIL_RECTF rectAffine, double fAng)
        {
            return qil_SearchToolSetTrainRectAffine((long)toolid, rectAffine, fAng);
        }

        public static QIL_ERR QIL_SearchToolGetTrainRectAffine(QIL_ID toolid, ref QIL_RECTF rectAffine, ref double fAngg)
        {
            return qil_SearchToolGetTrainRectAffine((long)toolid, ref rectAffine, ref fAngg);
        }

        /// <summary>
        /// The origin point and the three doubles are forwarded unchanged; the getter returns all
        /// four through ref.
        /// </summary>
        public static QIL_ERR QIL_SearchToolSetTrainOrigin(QIL_ID toolid, QIL_POINTF ptOrigin, double fX, double fY, double fAng)
        {
            return qil_SearchToolSetTrainOrigin((long)toolid, ptOrigin, fX, fY, fAng);
        }

        public static QIL_ERR QIL_SearchToolGetTrainOrigin(QIL_ID toolid, ref QIL_POINTF ptOrigin, ref double fX, ref double fY, ref double fAng)
        {
            return qil_SearchToolGetTrainOrigin((long)toolid, ref ptOrigin, ref fX, ref fY, ref fAng);
        }

        public static QIL_ERR QIL_SearchToolSetSearchRect(QIL_ID toolid, QIL_RECTF rect)
        {
            return qil_SearchToolSetSearchRect((long)toolid, rect);
        }

        public static QIL_ERR QIL_SearchToolGetSearchRect(QIL_ID toolid, ref QIL_RECTF rect)
        {
            return qil_SearchToolGetSearchRect((long)toolid, ref rect);
        }

        /// <summary>
        /// Each SetParamN has a matching GetParamN with the same list by ref, and every value
        /// passes through unchanged.
        /// </summary>
        public static QIL_ERR QIL_SearchToolSetParam2(QIL_ID toolid, int nMaxSearchCount, double fMinAng, double fMaxAng, double fMinScale, double fMaxScale, double fMinScore,
                                                      int nSearchSpeed, int nSearchAcuracy, int nTimeOutMs)
        {
            return qil_SearchToolSetParam2((long)toolid, nMaxSearchCount, fMinAng, fMaxAng, fMinScale, fMaxScale, fMinScore,
                                           nSearchSpeed, nSearchAcuracy, nTimeOutMs);
        }
        public static QIL_ERR QIL_SearchToolSetParam3(QIL_ID toolid, int nMaxSearchCount, double fMinAng, double fMaxAng, double fMinScale, double fMaxScale, double fMinScore,
            int nSearchSpeed, int nSearchAcuracy, int nTimeOutMs, int nModelSetSmoothness, int nModelSetGapContinuty)
        {
            return qil_SearchToolSetParam3((long)toolid, nMaxSearchCount, fMinAng, fMaxAng, fMinScale, fMaxScale, fMinScore,
                                           nSearchSpeed, nSearchAcuracy, nTimeOutMs, nModelSetSmoothness, nModelSetGapContinuty);
        }

        public static QIL_ERR QIL_SearchToolSetParam4(QIL_ID toolid, int nMaxSearchCount, double fMinAng, double fMaxAng, double fMinScale, double fMaxScale, double fMinScore,
       int nSearchSpeed, int nSearchAcuracy, int nTimeOutMs, int nModelSetSmoothness, int nModelSetGapContinuty, int nModelSetGapDis)
        {
            return qil_SearchToolSetParam4((long)toolid, nMaxSearchCount, fMinAng, fMaxAng, fMinScale, fMaxScale, fMinScore,
                                           nSearchSpeed, nSearchAcuracy, nTimeOutMs, nModelSetSmoothness, nModelSetGapContinuty, nModelSetGapDis);
        }
        public static QIL_ERR QIL_SearchToolGetParam2(QIL_ID toolid, ref int nMaxSearchCount, ref double fMinAng, ref double fMaxAng, ref double fMinScale, ref double fMaxScale, ref double fMinScore,
                                                      ref int nSearchSpeed, ref int nSearchAcuracy, ref int nTimeoutMs)
        {
            return qil_SearchToolGetParam2((long)toolid, ref nMaxSearchCount, ref fMinAng, ref fMaxAng, ref fMinScale, ref fMaxScale, ref fMinScore,
                                           ref nSearchSpeed, ref nSearchAcuracy, ref nTimeoutMs);
        }

        public static QIL_ERR QIL_SearchToolGetParam3(QIL_ID toolid, ref int nMaxSearchCount, ref double fMinAng, ref double fMaxAng, ref double fMinScale, ref double fMaxScale, ref double fMinScore,
                                             ref int nSearchSpeed, ref int nSearchAcuracy, ref int nTimeoutMs, ref int nModelSetSmoothness, ref int nModelSetGapContinuty)
        {
            return qil_SearchToolGetParam3((long)toolid, ref nMaxSearchCount, ref fMinAng, ref fMaxAng, ref fMinScale, ref fMaxScale, ref fMinScore,
                                           ref nSearchSpeed, ref nSearchAcuracy, ref nTimeoutMs, ref nModelSetSmoothness, ref nModelSetGapContinuty);
        }
        public static QIL_ERR QIL_SearchToolGetParam4(QIL_ID toolid, ref int nMaxSearchCount, ref double fMinAng, ref double fMaxAng, ref double fMinScale, ref double fMaxScale, ref double fMinScore,
                                           ref int nSearchSpeed, ref int nSearchAcuracy, ref int nTimeoutMs, ref int nModelSetSmoothness, ref int nModelSetGapContinuty, ref int nModelSetGapDis)
        {
            return qil_SearchToolGetParam4((long)toolid, ref nMaxSearchCount, ref fMinAng, ref fMaxAng, ref fMinScale, ref fMaxScale, ref fMinScore,
                                           ref nSearchSpeed, ref nSearchAcuracy, ref nTimeoutMs, ref nModelSetSmoothness, ref nModelSetGapContinuty, ref nModelSetGapDis);
        }

        public static QIL_ERR QIL_SearchToolSetParam(QIL_ID toolid, int nMaxSearchCount, double fMinAng, double fMaxAng, double fMinScale, double fMaxScale, double fMinScore,
                                                      int nSearchSpeed, int nSearchAcuracy)
        {
            return qil_SearchToolSetParam((long)toolid, nMaxSearchCount, fMinAng, fMaxAng, fMinScale, fMaxScale, fMinScore,
                                           nSearchSpeed, nSearchAcuracy);
        }
        public static QIL_ERR QIL_SearchToolGetParam(QIL_ID toolid, ref int nMaxSearchCount, ref double fMinAng, ref double fMaxAng, ref double fMinScale, ref double fMaxScale, ref double fMinScore,
                                                      ref int nSearchSpeed, ref int nSearchAcuracy)
        {
            return qil_SearchToolGetParam((long)toolid, ref nMaxSearchCount, ref fMinAng, ref fMaxAng, ref fMinScale, ref fMaxScale, ref fMinScore,
                                           ref nSearchSpeed, ref nSearchAcuracy);
        }

        /// <summary>
        /// The pattern type and seven doubles pass through unchanged; the getter returns all eight
        /// through ref.
        /// </summary>
        public static QIL_ERR QIL_SearchToolSetPatternParam(QIL_ID toolid, int nPatternType, double ptBaseX, double ptBaseY, double dParam1, double dParam2, double dParam3, double dParam4)
        {
            return qil_SearchToolSetPatternParam((long)toolid, nPatternType, ptBaseX, ptBaseY, dParam1, dParam2, dParam3, dParam4);
        }
        public static QIL_ERR QIL_SearchToolGetPatternParam(QIL_ID toolid, ref int nPatternType, ref double ptBaseX, ref double ptBaseY, ref double dParam1, ref double dParam2, ref double dParam3, ref double dParam4)
        {
            return qil_SearchToolGetPatternParam((long)toolid, ref nPatternType, ref ptBaseX, ref ptBaseY, ref dParam1, ref dParam2, ref dParam3, ref dParam4);
        }

        public static QIL_ERR QIL_SearchToolTrain(QIL_ID toolid)
        {
            return qil_SearchToolTrain((long)toolid);
        }

        /// <summary>
        /// Training state comes back through a ref bool.
        /// </summary>
        public static QIL_ERR QIL_SearchToolIsTrained(QIL_ID toolid, ref bool isTrain)
        {
            return qil_SearchToolIsTrained((long)toolid, ref isTrain);
        }

        /// <summary>
        /// Runs the search with whatever the tool currently holds. The results are then read
        /// through QIL_SearchToolGetResultsCount and QIL_SearchToolGetResultByIndex.
        /// </summary>
        public static QIL_ERR QIL_SearchToolRun(QIL_ID toolid)
        {
            return qil_SearchToolRun((long)toolid);
        }

        /// <summary>
        /// Returns the train edge contour id through a local long. The setter below passes a
        /// contour id back in.
        /// </summary>
        public static QIL_ERR QIL_SearchToolGetTrainEdgeContour(QIL_ID toolid, ref QIL_ID contourid)
        {
            long id = 0;
            QIL_ERR rel = qil_SearchToolGetTrainEdgeContour((long)toolid, ref id);
            contourid = (QIL_ID)id;
            return rel;
        }

        public static QIL_ERR QIL_SearchToolSetTrainEdgeContour(QIL_ID toolid, QIL_ID contourid)
        {
            return qil_SearchToolSetTrainEdgeContour((long)toolid, (long)contourid);
        }

        /// <summary>
        /// Reads the number of results first; each result is then fetched by index into a caller
        /// CQilSearchResult.
        /// </summary>
        public static QIL_ERR QIL_SearchToolGetResultsCount(QIL_ID toolid, ref int nResult)
        {
            return qil_SearchToolGetResultsCount((long)toolid, ref nResult);
        }
        public static QIL_ERR QIL_SearchToolGetResultByIndex(QIL_ID toolid, int nResultIndex, ref CQilSearchResult ModelResult)
        {
            return qil_SearchToolGetResultByIndex((long)toolid, nResultIndex, ref ModelResult);
        }
        /// <summary>
        /// Takes a result index and a point, and returns the mapped point through ref.
        /// </summary>
        public static QIL_ERR QIL_SearchToolGetResultMapPt(QIL_ID toolid, int nRes, QIL_POINTF ptPattern, ref QIL_POINTF newPt)
        {
            return qil_SearchToolGetResultMapPt((long)toolid, nRes, ptPattern, ref newPt);
        }
        /// <summary>
        /// Like the point form, but for a rectangle; an angle also comes back through ref.
        /// </summary>
        public static QIL_ERR QIL_SearchToolGetResultMapRect(QIL_ID toolid, int nRes, QIL_RECTF rectPattern, ref QIL_RECTF newRect, ref double fNewAng)
        {
            return qil_SearchToolGetResultMapRect((long)toolid, nRes, rectPattern, ref newRect, ref fNewAng);
        }

        //blob功能
        public static QIL_ERR QIL_CreateBinaryTool(ref QIL_ID toolid)
        {
            // Binary tool wrappers relay ids and values only. The output image comes back through
            // QIL_BinaryToolGetOutput.
            long id = 0;
            QIL_ERR rel = qil_CreateBinaryTool(ref id);
            toolid = (QIL_ID)id;
            return rel;
        }

        public static QIL_ERR QIL_FreeBinaryTool(QIL_ID toolid)
        {
            return qil_FreeBinaryTool((long)toolid);
        }

        public static QIL_ERR QIL_BinaryToolSetInputImage(QIL_ID toolid, QIL_ID imageid)
        {
            return qil_BinaryToolSetInputImage((long)toolid, (long)imageid);
        }

        /// <summary>
        /// bAutoThreshold and nThreshold are forwarded unchanged; the getter returns both through
        /// ref.
        /// </summary>
        public static QIL_ERR QIL_BinaryToolSetParam(QIL_ID toolid, bool bAutoThreshold, int nThreshold)
        {
            return qil_BinaryToolSetParam((long)toolid, bAutoThreshold, nThreshold);
        }

        public static QIL_ERR QIL_BinaryToolGetParam(QIL_ID toolid, ref bool bAutoThreshold, ref int nThreshold)
        {
            return qil_BinaryToolGetParam((long)toolid, ref bAutoThreshold, ref nThreshold);
        }

        public static QIL_ERR QIL_BinaryToolGetInputImage(QIL_ID toolid, ref QIL_ID imageid)
        {
            long id = 0;
            QIL_ERR rel = qil_BinaryToolGetInputImage((long)toolid, ref id);
            imageid = (QIL_ID)id;
            return rel;
        }

        /// <summary>
        /// The output is an image id returned through a local long, following the same pattern as
        /// the other getters.
        /// </summary>
        public static QIL_ERR QIL_BinaryToolGetOutput(QIL_ID toolid, ref QIL_ID imageid)
        {
            long id = 0;
            QIL_ERR rel = qil_BinaryToolGetOutput((long)toolid, ref id);
            imageid = (QIL_ID)id;
            return rel;
        }



        /// <summary>
        /// The blob tool is created by the usual id pattern and released by QIL_FreeBlobTool.
        /// </summary>
        public static QIL_ERR QIL_CreateBlobTool(ref QIL_ID toolid)
        {
            long id = 0;
            QIL_ERR rel = qil_CreateBlobTool(ref id);
            toolid = (QIL_ID)id;
            return rel;
        }

        public static QIL_ERR QIL_FreeBlobTool(QIL_ID toolid)
        {
            return qil_FreeBlobTool((long)toolid);
        }


        /// <summary>
        /// bCopyToimage is forwarded as given; this wrapper makes no copy of its own.
        /// </summary>
        public static QIL_ERR QIL_BlobToolSetInputImage(QIL_ID toolid, QIL_ID imageid, bool bCopyToimage)
        {
            return qil_BlobToolSetInputImage((long)toolid, (long)imageid, bCopyToimage);
        }

        public static QIL_ERR QIL_BlobToolGetInputImage(QIL_ID toolid, ref QIL_ID imageid)
        {
            long id = 0;
            QIL_ERR rel = qil_BlobToolGetInputImage((long)toolid, ref id);
            imageid = (QIL_ID)id;
            return rel;
        }

        /// <summary>
        /// nMaskParam is a plain int that BLOB_PARAM_ bits can be OR-ed into; for example,
        /// BLOB_PARAM_AREA | BLOB_PARAM_GRAVITY gives 0x30.
        /// </summary>
        public static QIL_ERR QIL_BlobToolSetParam(QIL_ID toolid, bool bWhiteOnBlack, int nMinArea, int nMaxArea, int nBinaryThreshold, int nMaskParam)
        {
            return qil_BlobToolSetParam((long)toolid, bWhiteOnBlack, nMinArea, nMaxArea, nBinaryThreshold, nMaskParam);
        }

        public static QIL_ERR QIL_BlobToolGetParam(QIL_ID toolid, ref bool bWhiteOnBlack, ref int nMinArea, ref int nMaxArea, ref int nBinaryThreshold, ref int nMaskParam)
        {
            return qil_BlobToolGetParam((long)toolid, ref bWhiteOnBlack, ref nMinArea, ref nMaxArea, ref nBinaryThreshold, ref nMaskParam);
        }

        public static QIL_ERR QIL_BlobToolRun(QIL_ID toolid)
        {
            return qil_BlobToolRun((long)toolid);
        }

        public static QIL_ERR QIL_BlobToolGetResultsCount(QIL_ID toolid, ref int nResult)
        {
            return qil_BlobToolGetResultsCount((long)toolid, ref nResult);
        }

        /// <summary>
        /// Fills a caller-supplied CQilBlobResult through ref. Its field layout, including the
        /// padding after nHole, must match the native record.
        /// </summary>
        public static QIL_ERR QIL_BlobToolGetResultByIndex(QIL_ID toolid, int nResultIndex, ref CQilBlobResult BlobResult)
        {
            return qil_BlobToolGetResultByIndex((long)toolid, nResultIndex, ref BlobResult);
        }

        public static QIL_ERR QIL_BlobToolGetResultChainsCount(QIL_ID toolid, int nResultIndex, ref int nChainCount)
        {
            return qil_BlobToolGetResultChainsCount((long)toolid, nResultIndex, ref nChainCount);
        }

        /// <summary>
        /// The native side fills the X and Y arrays (they carry [Out] on the binding). nPtNum goes
        /// by ref, and the caller allocates both arrays before the call.
        /// </summary>
        public static QIL_ERR QIL_BlobToolGetResultChainsPts(QIL_ID toolid, int nResultIndex, int nChainIndex, ref int nPtNum, double[] ptChainsX, double[] ptChainsY)
        {
            return qil_BlobToolGetResultChainsPts((long)toolid, nResultIndex, nChainIndex, ref nPtNum, ptChainsX, ptChainsY);
        }

        //边缘功能
        public static QIL_ERR QIL_CreateEdgeTool(ref QIL_ID toolid)
        {
            // The edge tool is created by the usual id pattern and released by QIL_FreeEdgeTool.
            long id = 0;
            QIL_ERR rel = qil_CreateEdgeTool(ref id);
            toolid = (QIL_ID)id;
            return rel;
        }

        public static QIL_ERR QIL_FreeEdgeTool(QIL_ID toolid)
        {
            return qil_FreeEdgeTool((long)toolid);
        }


        /// <summary>
        /// bCopyToimage is forwarded as given, as on the blob input setter.
        /// </summary>
        public static QIL_ERR QIL_EdgeToolSetInputImage(QIL_ID toolid, QIL_ID imageid, bool bCopyToimage)
        {
            return qil_EdgeToolSetInputImage((long)toolid, (long)imageid, bCopyToimage);
        }

        public static QIL_ERR QIL_EdgeToolGetInputImage(QIL_ID toolid, ref QIL_ID imageid)
        {
            long id = 0;
            QIL_ERR rel = qil_EdgeToolGetInputImage((long)toolid, ref id);
            imageid = (QIL_ID)id;
            return rel;
        }

        /// <summary>
        /// nMaskParam takes EDGE_PARAM_ bits; for example, EDGE_PARAM_GRAVITY |
        /// EDGE_PARAM_FITCIRCLE gives 0xA0. nRes is an int of the same shape as the EDGE_RES_
        /// levels.
        /// </summary>
        public static QIL_ERR QIL_EdgeToolSetParam(QIL_ID toolid, int nMaskParam, int nRes)
        {
            return qil_EdgeToolSetParam((long)toolid, nMaskParam, nRes);
        }

        public static QIL_ERR QIL_EdgeToolGetParam(QIL_ID toolid, ref int nMaskParam, ref int nRes)
        {
            return qil_EdgeToolGetParam((long)toolid, ref nMaskParam, ref nRes);
        }

        /// <summary>
        /// Smoothness, gap distance and gap continuity pass through as ints; the getter returns
        /// them through ref.
        /// </summary>
        public static QIL_ERR QIL_EdgeToolSetParam2(QIL_ID toolid, int nSmooth, int nGapDist, int nGapContinuty)
        {
            return qil_EdgeToolSetParam2((long)toolid, nSmooth, nGapDist, nGapContinuty);
        }

        public static QIL_ERR QIL_EdgeToolGetParam2(QIL_ID toolid, ref int nSmooth, ref int nGapDist, ref int nGapContinuty)
        {
            return qil_EdgeToolGetParam2((long)toolid, ref nSmooth, ref nGapDist, ref nGapContinuty);
        }
        public static QIL_ERR QIL_EdgeToolRun(QIL_ID toolid)
        {
            return qil_EdgeToolRun((long)toolid);
        }

        public static QIL_ERR QIL_EdgeToolGetResultsCount(QIL_ID toolid, ref int nResult)
        {
            return qil_EdgeToolGetResultsCount((long)toolid, ref nResult);
        }

        /// <summary>
        /// Fills a caller CQilEdgeResult through ref; its twelve doubles match the native record.
        /// </summary>
        public static QIL_ERR QIL_EdgeToolGetResultByIndex(QIL_ID toolid, int nResultIndex, ref CQilEdgeResult EdgeResult)
        {
            return qil_EdgeToolGetResultByIndex((long)toolid, nResultIndex, ref EdgeResult);
        }

        /// <summary>
        /// The caller allocates the X and Y arrays, and nPtNum goes by ref.
        /// </summary>
        public static QIL_ERR QIL_EdgeToolGetResultCurvePts(QIL_ID toolid, int nResultIndex, ref int nPtNum, double[] ptChainsX, double[] ptChainsY)
        {
            return qil_EdgeToolGetResultCurvePts((long)toolid, nResultIndex, ref nPtNum, ptChainsX, ptChainsY);
        }




        //校正功能
        public static QIL_ERR QIL_CreateCalibrateTool(ref QIL_ID toolid)
        {
            // The calibrate tool is created by the usual id pattern and released by
            // QIL_FreeCalibrateTool.
            long id = 0;
            QIL_ERR rel = qil_CreateCalibrateTool(ref id);
            toolid = (QIL_ID)id;
            return rel;
        }

        public static QIL_ERR QIL_FreeCalibrateTool(QIL_ID toolid)
        {
            return qil_FreeCalibrateTool((long)toolid);
        }

        /// <summary>
        /// Returns a second tool id through ref, so the copy needs its own free call.
        /// </summary>
        public static QIL_ERR QIL_GetCalibrateToolCopy(QIL_ID toolid, ref QIL_ID toolidCopy)
        {
            long id = 0;
            QIL_ERR rel = qil_GetCalibrateToolCopy((long)toolid, ref id);
            toolidCopy = (QIL_ID)id;
            return rel;
        }

        /// <summary>
        /// Works between two existing ids; nothing new is created here.
        /// </summary>
        public static QIL_ERR QIL_CalibrateToolCopy(QIL_ID toolid, QIL_ID toolidCopy)
        {
            return qil_CalibrateToolCopy((long)toolid, (long)toolidCopy);
        }



        public static QIL_ERR QIL_CalibrateToolSetInputImage(QIL_ID toolid, QIL_ID imageid, bool bCopyToimage)
        {
            return qil_CalibrateToolSetInputImage((long)toolid, (long)imageid, bCopyToimage);
        }

        /// <summary>
        /// The colour flag, grid size and the size and spacing limits are forwarded as ints; the
        /// getter returns the same list.
        /// </summary>
        public static QIL_ERR QIL_CalibrateToolSetParam(QIL_ID toolid, bool bWhite, int row, int col, int minsize, int maxsize, int minspace, int maxspace)
        {
            return qil_CalibrateToolSetParam((long)toolid, bWhite, row, col, minsize, maxsize, minspace, maxspace);
        }

        public static QIL_ERR QIL_CalibrateToolGetParam(QIL_ID toolid, ref bool bWhite, ref int row, ref int col, ref int minsize, ref int maxsize, ref int minspace, ref int maxspace)
        {
            return qil_CalibrateToolGetParam((long)toolid, ref bWhite, ref row, ref col, ref minsize, ref maxsize, ref minspace, ref maxspace);
        }

        /// <summary>
        /// The two arrays share nCorrectPixelBufLen as their length and are forwarded unchanged.
        /// </summary>
        public static QIL_ERR QIL_CalibrateToolSetLineaParam(QIL_ID toolid, bool bEnable, int nImageWidth, int nCorrectPixelBufLen, int[] pCorrectPixelBuf, double[] pCorrectLinearBuf)
        {
            return qil_CalibrateToolSetLineaParam((long)toolid, bEnable, nImageWidth, nCorrectPixelBufLen, pCorrectPixelBuf, pCorrectLinearBuf);
        }
        /// <summary>
        /// The caller supplies the arrays, and the native side fills them in place because
        /// blittable arrays are pinned.
        /// </summary>
        public static QIL_ERR QIL_CalibrateToolGetLineaParam(QIL_ID toolid, ref bool bEnable, ref int nImageWidth, ref int nCorrectPixelBufLen, int[] pCorrectPixelBuf, double[] pCorrectLinearBuf)
        {
            return qil_CalibrateToolGetLineaParam((long)toolid, ref bEnable, ref nImageWidth, ref nCorrectPixelBufLen, pCorrectPixelBuf, pCorrectLinearBuf);
        }

        public static QIL_ERR QIL_CalibrateToolGetInputImage(QIL_ID toolid, ref QIL_ID imageid)
        {
            long id = 0;
            QIL_ERR rel = qil_CalibrateToolGetInputImage((long)toolid, ref id);
            imageid = (QIL_ID)id;
            return rel;
        }

        public static QIL_ERR QIL_CalibrateToolRun(QIL_ID toolid)
        {
            return qil_CalibrateToolRun((long)toolid);
        }

        public static QIL_ERR QIL_CalibrateToolIsCalibrated(QIL_ID toolid, ref bool isCalibrated)
        {
            return qil_CalibrateToolIsCalibrated((long)toolid, ref isCalibrated);
        }

        /// <summary>
        /// The grid size comes back as rows and columns. QIL_CalibrateToolGetResultByIndex then
        /// reads one point per row and column.
        /// </summary>
        public static QIL_ERR QIL_CalibrateToolGetResultsCount(QIL_ID toolid, ref int nRow, ref int nCol)
        {
            return qil_CalibrateToolGetResultsCount((long)toolid, ref nRow, ref nCol);
        }

        public static QIL_ERR QIL_CalibrateToolGetResultByIndex(QIL_ID toolid, int nRow, int nCol, ref QIL_POINTF pt)
        {
            return qil_CalibrateToolGetResultByIndex((long)toolid, nRow, nCol, ref pt);
        }

        /// <summary>
        /// The point is passed in and replaced through ref by the value the library returns.
        /// </summary>
        public static QIL_ERR QIL_CalibrateToolCaliPoint(QIL_ID toolid, ref QIL_POINTF pt)
        {
            return qil_CalibrateToolCaliPoint((long)toolid, ref pt);
        }

        /// <summary>
        /// Applies the tool to an image given by id; no new id comes back.
        /// </summary>
        public static QIL_ERR QIL_CalibrateToolCaliImage(QIL_ID toolid, QIL_ID image)
        {
            return qil_CalibrateToolCaliImage((long)toolid, (long)image);
        }
        public static QIL_ERR QIL_CalibrateToolSetSearchCaliPointRect(QIL_ID toolid, QIL_RECTF rect)
        {
            return qil_CalibrateToolSetSearchCaliPointRect((long)toolid, rect);
        }

        public static QIL_ERR QIL_CalibrateToolGetSearchCaliPointRect(QIL_ID toolid, ref QIL_RECTF rect)
        {
            return qil_CalibrateToolGetSearchCaliPointRect((long)toolid, ref rect);
        }

        public static QIL_ERR QIL_CalibrateToolGetPointDist(QIL_ID toolid, ref int nHorDist, ref int nVerDist)
        {
            return qil_CalibrateToolGetPointDist((long)toolid, ref nHorDist, ref nVerDist);
        }

        /// <summary>
        /// The height comes before the width here, the reverse of most size parameters in this
        /// class. nPixelHorDist and nPixelVerDist go to the native nHorDist and nVerDist slots.
        /// </summary>
        public static QIL_ERR QIL_SetImageCorrectParam(QIL_ID toolid, int nImageHeight, int nImageWidth, int nRow, int nCol, int nPixelHorDist, int nPixelVerDist, QIL_POINTF[] ptCircleCenter)

        {
            return qil_SetImageCorrectParam((long)toolid, nImageHeight, nImageWidth, nRow, nCol, nPixelHorDist, nPixelVerDist, ptCircleCenter);
        }
        //摄像机
        public static QIL_ERR QIL_CreateCamera(string cameraName, int nParam, ref QIL_ID cameraid)
        {
            // Creates a camera from a name string (marshalled as UTF-16) and an int parameter,
            // returning the id through the usual local long.
            long id = 0;
            QIL_ERR rel = qil_CreateCamera(cameraName, nParam, ref id);
            cameraid = (QIL_ID)id;
            return rel;
        }

        public static QIL_ERR QIL_FreeCamera(QIL_ID cameraid)
        {
            return qil_FreeCamera((long)cameraid);
        }

        public static QIL_ERR QIL_OpenCamera(QIL_ID cameraid)
        {
            return qil_OpenCamera((long)cameraid);
        }

        /// <summary>
        /// The name goes across as ANSI, because the binding declares CharSet.Ansi.
        /// </summary>
        public static QIL_ERR QIL_OpenCamera2(QIL_ID cameraid, string name, int width, int height, int bitcount)
        {
            return qil_OpenCamera2((long)cameraid, name, width, height, bitcount);
        }

        public static QIL_ERR QIL_GetCameraFrameParam(QIL_ID cameraid, ref int width, ref int height, ref int bitcount)
        {
            return qil_GetCameraFrameParam((long)cameraid, ref width, ref height, ref bitcount);
        }

        public static QIL_ERR QIL_GetCameraFrameID(QIL_ID cameraid, ref int frameid)
        {
            return qil_GetCameraFrameID((long)cameraid, ref frameid);
        }

        /// <summary>
        /// The native call reports an int: any nonzero value becomes true and 0 becomes false, so 2
        /// gives true. mode is set even when the call fails, from the 0 the local starts with
        /// unless the library changed it.
        /// </summary>
        public static QIL_ERR QIL_GetCamerCaptureMode(QIL_ID cameraid, ref bool mode)
        {
            int nmode = 0;
            QIL_ERR rel = QIL_GetCamerCaptureMode((long)cameraid, ref nmode);
            mode = nmode != 0;
            return rel;
        }

        /// <summary>
        /// The mirror flags and the light, contrast and exposure ints are forwarded unchanged.
        /// </summary>
        public static QIL_ERR QIL_SetCameraParam(QIL_ID cameraid, bool bMirrorX, bool bMirrorY, int light, int contrast, int exposure)
        {
            return qil_SetCameraParam((long)cameraid, bMirrorX, bMirrorY, light, contrast, exposure);
        }

        public static QIL_ERR QIL_SetCameraParam2(QIL_ID cameraid, bool bInvert, bool bOffset, int nOffsetValue, bool bStrech, int nMinValue, int nMaxValue)
        {
            return qil_SetCameraParam2((long)cameraid, bInvert, bOffset, nOffsetValue, bStrech, nMinValue, nMaxValue);
        }

        public static QIL_ERR QIL_GetCameraParam(QIL_ID cameraid, ref bool bMirrorX, ref bool bMirrorY, ref int light, ref int contrast, ref int exposure)
        {
            return qil_GetCameraParam((long)cameraid, ref bMirrorX, ref bMirrorY, ref light, ref contrast, ref exposure);
        }

        public static QIL_ERR QIL_GetCameraParam2(QIL_ID cameraid, ref bool bInvert, ref bool bOffset, ref int nOffsetValue, ref bool bStrech, ref int nMinValue, ref int nMaxValue)
        {
            return qil_GetCameraParam2((long)cameraid, ref bInvert, ref bOffset, ref nOffsetValue, ref bStrech, ref nMinValue, ref nMaxValue);
        }

        /// <summary>
        /// Mounting and unmounting take the same camera and display id pair.
        /// </summary>
        public static QIL_ERR QIL_CameraMountToDisplay(QIL_ID cameraid, QIL_ID displayid)
        {
            return qil_CameraMountToDisplay((long)cameraid, (long)displayid);
        }

        public static QIL_ERR QIL_CameraUnMountToDisplay(QIL_ID cameraid, QIL_ID displayid)
        {
            return qil_CameraUnMountToDisplay((long)cameraid, (long)displayid);
        }

        /// <summary>
        /// Pairs a calibrate tool with a camera by id; the unmount call takes the same pair.
        /// </summary>
        public static QIL_ERR QIL_CalibrateToolMountToCamera(QIL_ID toolid, QIL_ID idCamera)
        {
            return qil_CalibrateToolMountToCamera((long)toolid, (long)idCamera);
        }

        public static QIL_ERR QIL_CalibrateToolUnMountToCamera(QIL_ID toolid, QIL_ID idCamera)
        {
            return qil_CalibrateToolUnMountToCamera((long)toolid, (long)idCamera);
        }

        /// <summary>
        /// bGeiNextFrame is forwarded as given, and the image id comes back through the usual local
        /// long.
        /// </summary>
        public static QIL_ERR QIL_GetCameraImage(QIL_ID cameraid, ref QIL_ID imageid, bool bGeiNextFrame)
        {
            long id = 0;
            QIL_ERR rel = qil_GetCameraImage((long)cameraid, ref id, bGeiNextFrame);
            imageid = (QIL_ID)id;
            return rel;
        }

        /// <summary>
        /// Passes the caller's raw byte pointer through with no length. The caller must keep the
        /// memory valid for the call, for example by pinning with fixed.
        /// </summary>
        public static unsafe QIL_ERR QIL_SetCameraImageBits(QIL_ID cameraid, byte* pBits)
        {
            return qil_SetCameraImageBits((long)cameraid, pBits);
        }

        /// <summary>
        /// bCali is forwarded as given, and the image id comes back through the usual local long.
        /// </summary>
        public static QIL_ERR QIL_GetCameraCurImage(QIL_ID cameraid, bool bCali, ref QIL_ID imageid)
        {
            long id = 0;
            QIL_ERR rel = qil_GetCameraCurImage((long)cameraid, bCali, ref id);
            imageid = (QIL_ID)id;
            return rel;
        }

        /// <summary>
        /// The autofocus wrappers relay flags and positions unchanged.
        /// </summary>
        public static QIL_ERR QIL_SetCameraAutoFocus(QIL_ID cameraid, bool b)
        {
            return qil_SetCameraAutoFocus((long)cameraid, b);
        }
        public static QIL_ERR QIL_CameraIsAutoFocus(QIL_ID cameraid, ref bool b)
        {
            return qil_CameraIsAutoFocus((long)cameraid, ref b);
        }
        public static QIL_ERR QIL_CameraIsCanAutoFocus(QIL_ID cameraid, ref bool b)
        {
            return qil_CameraIsCanAutoFocus((long)cameraid, ref b);
        }
        public static QIL_ERR QIL_CameraGetAutoFocusPos(QIL_ID cameraid, ref int pos)
        {
            return qil_CameraGetAutoFocusPos((long)cameraid, ref pos);
        }
        public static QIL_ERR QIL_CameraSetAutoFocusPos(QIL_ID cameraid, int pos)
        {
            return qil_CameraSetAutoFocusPos((long)cameraid, pos);
        }
        /// <summary>
        /// The enable flag and target light value are forwarded unchanged.
        /// </summary>
        public static QIL_ERR QIL_CameraSetAutoExposure(QIL_ID cameraid, bool bEnable, int nTargerLight)
        {
            return qil_CameraSetAutoExposure((long)cameraid, bEnable, nTargerLight);
        }


        //图像识别辅助
        public static string QIL_GetImageString(QIL_ID imageid, bool bOnlyDigit, int nMinSpaceWidth)
        {
            // A 256-character StringBuilder is the output buffer, so that capacity is all the room
            // the native side has. Any failure code yields null rather than an empty string.
            StringBuilder msg = new StringBuilder(256);

            QIL_ERR rel = QIL_GetImageString((long)imageid, bOnlyDigit, nMinSpaceWidth, msg);

            if (rel == QIL_ERR.Q_ERR_SUCCESS)
            {
                return msg.ToString();
            }
            else
                return null;
        }
        /// <summary>
        /// The region, line limits and polarity are forwarded unchanged, and the centre and angle
        /// come back through ref.
        /// </summary>
        public static QIL_ERR QIL_SearchCrossLine(QIL_ID imageid, QIL_RECT roi, int nMaxLineWidth, int nMaxLineLength, bool bWhiteOnBlack, ref QIL_POINTF ptCen, ref double fAng)
        {
            return qil_SearchCrossLine((long)imageid, roi, nMaxLineWidth, nMaxLineLength, bWhiteOnBlack, ref ptCen, ref fAng);
        }

        /// <summary>
        /// The centre and diameter come back through ref; the region is an int QIL_RECT.
        /// </summary>
        public static QIL_ERR QIL_SearchCircle(QIL_ID imageid, QIL_RECT roi, bool bWhiteOnBlack, ref QIL_POINTF ptCen, ref double diameter)
        {
            return qil_SearchCircle((long)imageid, roi, bWhiteOnBlack, ref ptCen, ref diameter);
        }

        /// <summary>
        /// Pins FindResults and passes its length as nMaxCount, so the array's size is the most
        /// results the call can return, and nFindCount says how many were written. A null array
        /// pins as a null pointer, then throws NullReferenceException at FindResults.Length.
        /// </summary>
        public static unsafe QIL_ERR QIL_SearchGeometricObject(QIL_ID imageid, QIL_RECT roi, int nModeltype, int nParam1, double dParam1, double dParam2, double dParam3, double dParam4,
                                                               double dParam5, CQilSearchResult[] FindResults, ref int nFindCount)
        {
            QIL_ERR rel;
            fixed (CQilSearchResult* pResults = FindResults)
            {
                rel = QIL_SearchGeometricObject((long)imageid, roi, nModeltype, nParam1, dParam1, dParam2, dParam3, dParam4, dParam5,
                                                FindResults.Length, pResults, ref nFindCount);
            }
            return rel;
        }

        /// <summary>
        /// Reads up to 1000 characters into a StringBuilder. On success it writes the four corner
        /// points into ptBox[0] to ptBox[3] and repeats the first at ptBox[4], closing the outline
        /// as a five-point polyline. ptBox therefore needs at least five slots, or the assignment
        /// throws IndexOutOfRangeException. On failure ptBox is left alone and strCode becomes "".
        /// </summary>
        public static QIL_ERR ReadBarcodeDM(QIL_ID imageid, QIL_RECT roi, ref string strCode, QIL_POINTF[] ptBox)
        {
            StringBuilder str = new StringBuilder(1000);
            QIL_POINTF pt1;
            QIL_POINTF pt2;
            QIL_POINTF pt3;
            QIL_POINTF pt4;

            pt1 = new QIL_POINTF();
            pt2 = new QIL_POINTF();
            pt3 = new QIL_POINTF();
            pt4 = new QIL_POINTF();

            QIL_ERR rel = QIL_ReadBarcodeDM((long)imageid, roi, 1000, str, ref pt1, ref pt2, ref pt3, ref pt4);
            if (rel == QIL_ERR.Q_ERR_SUCCESS)
            {
                // Corners are copied in the order the native call returned them, so ptBox[4] equal
                // to ptBox[0] closes the loop.
                ptBox[0] = pt1;
                ptBox[1] = pt2;
                ptBox[2] = pt3;
                ptBox[3] = pt4;
                ptBox[4] = pt1;

                strCode = str.ToString();
            }
            else
            {
                strCode = "";
            }
            return rel;
        }


        /// <summary>
        /// nMaxCode is both the StringBuilder capacity and the limit sent to the native side. A
        /// negative value throws ArgumentOutOfRangeException before any native call.
        /// </summary>
        public static QIL_ERR BarcodeGetString(QIL_ID imageid, QIL_RECT roi, int nBarcodeType, int nMaxCode, ref string strCode)
        {
            StringBuilder str = new StringBuilder(nMaxCode);
            QIL_ERR rel = QIL_BarcodeGetString((long)imageid, roi, nBarcodeType, nMaxCode, str);
            if (rel == QIL_ERR.Q_ERR_SUCCESS)
            {
                strCode = str.ToString();
            }
            else
            {
                strCode = "";
            }
            return rel;
        }

        /// <summary>
        /// Builds a new contour holding three curves: the 13-point closed outline of a plus shape
        /// and two short centre marks, all rotated by fAng about ptCen. The horizontal bar is
        /// nCrossWidth long and nLineWidthV thick; the vertical bar is nCrossHeight long and
        /// nLineWidthH thick. The contour is created green, the outline uses clrCross and the marks
        /// use clrCen. Native result codes are ignored.
        /// </summary>
        public static QIL_ID QIL_CreateCrossLine(QilDll.QIL_POINTF ptCen, double nCrossWidth, double nCrossHeight, double nLineWidthH, double nLineWidthV, double fAng, System.Drawing.Color clrCross, System.Drawing.Color clrCen)
        {
            QIL_ID contourid = (QIL_ID)0;
            QilDll.QIL_CreateContour(ref contourid, System.Drawing.Color.Green);
            QilDll.QIL_POINTF[] pt = new QilDll.QIL_POINTF[13];

            // Example with centre (0, 0), width and height 10 and both line widths 2: the points
            // run (-5, -1), (-1, -1), (-1, -5), (1, -5), (1, -1), (5, -1), (5, 1), (1, 1), (1, 5),
            // (-1, 5), (-1, 1), (-5, 1). pt[12] repeats pt[0] to close the outline.
            pt[0].x = ptCen.x - nCrossWidth / 2;
            pt[0].y = ptCen.y - nLineWidthV / 2;

            pt[1].x = ptCen.x - nLineWidthH / 2;
            pt[1].y = pt[0].y;

            pt[2].x = pt[1].x;
            pt[2].y = ptCen.y - nCrossHeight / 2;

            pt[3].x = ptCen.x + nLineWidthH / 2;
            pt[3].y = pt[2].y;

            pt[4].x = pt[3].x;
            pt[4].y = pt[1].y;

            pt[5].x = ptCen.x + nCrossWidth / 2;
            pt[5].y = pt[4].y;

            pt[6].x = pt[5].x;
            pt[6].y = ptCen.y + nLineWidthV / 2;

            pt[7].x = pt[4].x;
            pt[7].y = pt[6].y;

            pt[8].x = pt[7].x;
            pt[8].y = ptCen.y + nCrossHeight / 2;

            pt[9].x = pt[1].x;
            pt[9].y = pt[8].y;

            pt[10].x = pt[9].x;
            pt[10].y = pt[7].y;

            pt[11].x = pt[0].x;
            pt[11].y = pt[10].y;

            pt[12] = pt[0];

            // Each point is rotated about ptCen after fAng goes through ANG_TO_RAD. ptCen itself
            // is never moved, so the cross keeps its centre for any angle.
            for (int i = 0; i < pt.Length; i++)
            {
                QilDll.QIL_VectorRotate(ptCen, QilDll.ANG_TO_RAD(fAng), ref pt[i]);
            }

            QilDll.QIL_ContourAddCurve(contourid, pt, clrCross);

            // The first centre mark runs horizontally through the centre, from x - nLineWidthH / 2
            // to x + nLineWidthH / 2, i.e. across the vertical bar's thickness.
            QilDll.QIL_POINTF[] pl = new QilDll.QIL_POINTF[2];
            pl[0].x = ptCen.x - nLineWidthH / 2;
            pl[0].y = ptCen.y;

            pl[1].x = ptCen.x + nLineWidthH / 2;
            pl[1].y = ptCen.y;

            for (int i = 0; i < pl.Length; i++)
            {
                QilDll.QIL_VectorRotate(ptCen, QilDll.ANG_TO_RAD(fAng), ref pl[i]);
            }

            QilDll.QIL_ContourAddCurve(contourid, pl, clrCen);

            // pl is overwritten and passed again for the second mark, which runs vertically across
            // the horizontal bar's thickness, from y - nLineWidthV / 2 to y + nLineWidthV / 2.
            pl[0].x = ptCen.x;
            pl[0].y = ptCen.y - nLineWidthV / 2;

            pl[1].x = ptCen.x;
            pl[1].y = ptCen.y + nLineWidthV / 2;

            for (int i = 0; i < pl.Length; i++)
            {
                QilDll.QIL_VectorRotate(ptCen, QilDll.ANG_TO_RAD(fAng), ref pl[i]);
            }

            QilDll.QIL_ContourAddCurve(contourid, pl, clrCen);

            return contourid;
        }
        #region 新图像处理
        /// <summary>
        /// The region and maximum line sizes are forwarded unchanged; the centre, angle and score
        /// come back through ref.
        /// </summary>
        public static QIL_ERR QIL_SearchChessboardLine(QIL_ID imageid, QIL_RECT roi, int nMaxLineW, int nMaxLineH, ref QIL_POINTF ptCen, ref double fAng, ref double dScore)
        {
            return qil_SearchChessboardLine((long)imageid, roi, nMaxLineW, nMaxLineH, ref ptCen, ref fAng, ref dScore);
        }
        #endregion
        #endregion


    }
}
