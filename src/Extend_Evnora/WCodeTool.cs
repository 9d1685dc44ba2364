/*
 * Reads one barcode from a rectangle of a stored source image. Setting SOURCEIMAGE stores a
 * private copy of the image, and RECT, CODETYPE and FOREGROUND choose what to decode. Run cuts
 * RECT out of that copy and converts it to an 8-bit MIL buffer through GetMilImageID. MILReadCode
 * then configures a fresh MIL code context from the settings and reads the buffer, putting the
 * decoded text in CODEDATA or a message in ERR. The MIL system ID comes from the constructor and
 * is shared by every allocation, and settings go to and from an INI section by key.
 */
using LorroviaMath;
using LorroviaTool;
using System;
using System.Text;
using Matrox.MatroxImagingLibrary;
using System.Windows.Forms;
namespace PelviLio.Extend_Evnora
{
    //条码识别工具
    public partial class WCodeTool : IDisposable
    {
        /// <summary>
        /// Capacity of the StringBuilder that receives the decoded text.
        /// </summary>
        private const Int32 STRING_LENGTH_MAX = 256;
        /// <summary>
        /// Obtained once in the constructor and used for every code context, result and image
        /// buffer this class allocates.
        /// </summary>
        private MIL_ID m_SysID_MIL;//图像系统ID
        private MIL_ID m_AppID_MIL;//程序ID
        /// <summary>
        /// Owned copy of the input image, replaced through SOURCEIMAGE and released by Dispose or
        /// the finalizer; zero means no image is held.
        /// </summary>
        private QIL_ID m_SourceImage;

        private MILCODE_TYPE m_MilCodeType;         // 条码类型
        private string m_strCodeString;             // 条码信息
        private string m_strErr;                    // 错误信息
        /// <summary>
        /// Region cut from the source before decoding, persisted as RECT_X, RECT_Y, RECT_W and
        /// RECT_H.
        /// </summary>
        private QilDll.QIL_RECT m_SelectRect;       // 区域
        private MILCODE_FOREGROUNDCOLOR m_MilForeground;

        public WCodeTool()
        {
            // On failure the exception is shown in a message box instead of being thrown, so both
            // IDs keep their default values.
            try
            {
                m_SysID_MIL = (MIL_ID)QilDll.GetMilSystem();  // 图像系统ID
                m_AppID_MIL = (MIL_ID)QilDll.GetMilApplication();    // 程序ID

            }
            catch (Exception ex)
            {
                MessageBox.Show("Code Tool Fail,EX->" + ex.ToString());
            }
        }
        public void Dispose()
        {
            // Releases the copy only while the QIL library reports itself enabled, then zeroes the
            // handle so the finalizer does not release it a second time.
            if (QilDll.IsEnable() && m_SourceImage != 0)
            {
                QilDll.QIL_FreeImage(m_SourceImage);
                m_SourceImage = 0;
            }
        }

        ~WCodeTool()
        {
            // Acts only when Dispose has not already zeroed the handle.
            if (m_SourceImage != 0)
            {
                QilDll.QIL_FreeImage(m_SourceImage);
                m_SourceImage = 0;
            }
        }

        //保存参数到Ini文件
        public bool SaveParamToIniFile(LorroviaTool.JIniFile ini, string strKeyName, out string strErr)
        {
            // Writes every setting under the section named strKeyName and returns the result of
            // WriteFile; enums are stored as their integer values, and an exception gives false
            // with its message in strErr.
            strErr = null;
            try
            {
                ini.SetValueI(strKeyName, "RECT_W", m_SelectRect.w);
                ini.SetValueI(strKeyName, "RECT_H", m_SelectRect.h);
                ini.SetValueI(strKeyName, "RECT_X", m_SelectRect.x);
                ini.SetValueI(strKeyName, "RECT_Y", m_SelectRect.y);
                ini.SetValueI(strKeyName, "CODETYPE", (int)m_MilCodeType);
                ini.SetValueI(strKeyName, "FOREGROUNDTYPE", (int)m_MilForeground);
                ini.SetValueI(strKeyName, "POINTSIZE", m_nPointSize);
                ini.SetValueI(strKeyName, "POINTDISTANCE", m_nPointDis);
                ini.SetValueB(strKeyName, "POINTMODEBARCODE", m_bPointModeBarcode);
                ini.SetValue(strKeyName, "EXTENDLIGHTFILENAME", m_strExtendLightParamFileName);
                return ini.WriteFile();
            }
            catch (Exception EX)
            {
                strErr = EX.Message;
                return false;
            }

        }
        //从Ini文件加载参数
        public bool LoadParamToIniFile(LorroviaTool.JIniFile ini, string strKeyName, out string strErr)
        {
            strErr = null;
            try
            {
                // Fields are assigned only after ReadFile succeeds; if it fails, every setting
                // keeps its previous value and strErr is READ FILE FAIL.
                if (ini.ReadFile())
                {
                    m_SelectRect.w = ini.GetValueI(strKeyName, "RECT_W");
                    m_SelectRect.h = ini.GetValueI(strKeyName, "RECT_H");
                    m_SelectRect.x = ini.GetValueI(strKeyName, "RECT_X");
                    m_SelectRect.y = ini.GetValueI(strKeyName, "RECT_Y");
                    m_MilCodeType = (MILCODE_TYPE)ini.GetValueI(strKeyName, "CODETYPE");
                    m_MilForeground = (MILCODE_FOREGROUNDCOLOR)ini.GetValueI(strKeyName, "FOREGROUNDTYPE");
                    m_nPointSize = ini.GetValueI(strKeyName, "POINTSIZE");
                    m_nPointDis = ini.GetValueI(strKeyName, "POINTDISTANCE");
                    m_bPointModeBarcode = ini.GetValueB(strKeyName, "POINTMODEBARCODE");
                    m_strExtendLightParamFileName = ini.GetValue(strKeyName, "EXTENDLIGHTFILENAME");
                    return true;
                }
                strErr = "READ FILE FAIL";
                return false;
            }
            catch (Exception EX)
            {
                strErr = EX.Message;
                return false;
            }
        }
        //条码解析
        private void MILReadCode(MILCODE_TYPE CodeType, MIL_ID SourceImage, MILCODE_FOREGROUNDCOLOR ForegroundType, ref string strCode, ref string strErr)
        {
            // Control identifiers for the dot component width and spacing, passed to McodeControl
            // only in point mode.
            const long M_Pointmode_Component_Width = 32776L;
            const long M_Pointmode_Component_Space = 32777L;

            strErr = null;
            try
            {
                // A null image returns at once with strCode unchanged; Run has already cleared it
                // before calling.
                if (SourceImage == MIL.M_NULL)
                {
                    strErr = "NULL IMAGE";
                    return;
                }
                strCode = null;
                strErr = null;
                MIL_INT MyBarcodeStatus = (MIL_INT)MIL.M_NULL;
                MIL_ID MyBarcode = MIL.M_NULL;
                MIL_ID MyBarcodeResult = MIL.M_NULL;
                StringBuilder MyBarcodeString = new StringBuilder(STRING_LENGTH_MAX);
                // A new code context and result are allocated for each call and freed after the
                // read.
                MIL.McodeAllocResult(m_SysID_MIL, MIL.M_DEFAULT, ref MyBarcodeResult);
                MIL.McodeAlloc(m_SysID_MIL, MIL.M_DEFAULT, MIL.M_DEFAULT, ref MyBarcode);
                // CODE39 and DATAMATRIX each select their own model; QRCODE and any other enum
                // value share one model value.
                if (CodeType == MILCODE_TYPE.CODE39)
                {
                    MIL.McodeModel(MyBarcode, 0L, 1L, (MIL_INT)MIL.M_NULL, MIL.M_DEFAULT, (IntPtr)MIL.M_NULL);
                }
                else if (CodeType == MILCODE_TYPE.DATAMATRIX)
                {
                    MIL.McodeModel(MyBarcode, 0L, 2L, (MIL_INT)MIL.M_NULL, MIL.M_DEFAULT, (IntPtr)MIL.M_NULL);
                }
                else if (CodeType == MILCODE_TYPE.QRCODE)
                {
                    MIL.McodeModel(MyBarcode, 0L, 67108864L, (MIL_INT)MIL.M_NULL, MIL.M_DEFAULT, (IntPtr)MIL.M_NULL);
                }
                else
                {
                    MIL.McodeModel(MyBarcode, 0L, 67108864L, (MIL_INT)MIL.M_NULL, MIL.M_DEFAULT, (IntPtr)MIL.M_NULL);
                }

                //前景色
                if (ForegroundType == MILCODE_FOREGROUNDCOLOR.BLACK)
                {
                    MIL.McodeControl(MyBarcode, 4L, (MIL_INT)256);
                }
                else if (ForegroundType == MILCODE_FOREGROUNDCOLOR.WHITE)
                {
                    MIL.McodeControl(MyBarcode, 4L, (MIL_INT)128);
                }
                else
                {
                    MIL.McodeControl(MyBarcode, 4L, (MIL_INT)384);
                }
                //point mode
                if (m_bPointModeBarcode == true)
                {
                    // Example: PointDis 10 and PointSize 6 give a component width of 5 and a
                    // spacing of 8; PointDis 7 gives a width of 3 because integer division drops
                    // the half.
                    MIL.McodeControl(MyBarcode, M_Pointmode_Component_Width, (MIL_INT)(m_nPointDis / 2));
                    MIL.McodeControl(MyBarcode, M_Pointmode_Component_Space, (MIL_INT)((m_nPointDis + m_nPointSize) / 2));
                }

                //扫描角度
                MIL.McodeControl(MyBarcode, 512L, (MIL_INT)90);
                MIL.McodeControl(MyBarcode, 1024L, (MIL_INT)90);
                //read
                if (MyBarcode == MIL.M_NULL)
                {
                    strErr = "BARCODE NULL";
                    return;
                }
                if (SourceImage == MIL.M_NULL)
                {
                    strErr = "IMAGE NULL";
                    return;
                }
                if (MyBarcodeResult == MIL.M_NULL)
                {
                    strErr = "RESULT NULL";
                    return;
                }
                MIL.McodeRead(MyBarcode, SourceImage, MyBarcodeResult);
                // A status of 0 leads to fetching the string; any other value is reported as
                // STATUS: followed by the value, and strCode stays null.
                MIL.McodeGetResult(MyBarcodeResult, 549755846658L, ref MyBarcodeStatus);
                if (MyBarcodeStatus == (MIL_INT)0)
                {
                    MIL.McodeGetResult(MyBarcodeResult, 3L, MyBarcodeString);
                    strCode = MyBarcodeString.ToString();
                }
                else
                {
                    strErr = ("STATUS:" + MyBarcodeStatus.ToString());
                }
                MIL.McodeFree(MyBarcode);
                MIL.McodeFree(MyBarcodeResult);
                return;
            }
            catch (Exception ex)
            {
                strErr = "EX:" + ex.Message;
            }
        }
        //执行
        public void Run()
        {
            // Both outputs are cleared first so that a failed run never leaves an earlier code in
            // CODEDATA.
            m_strErr = null;
            m_strCodeString = null;
            try
            {
                QIL_ID subImage = 0;
                // The sub-image is a temporary QIL image, freed on the error path and on the
                // success path before decoding begins.
                QilDll.QIL_GetSubImage(ref subImage, m_SourceImage, m_SelectRect);
                string strErr = null;
                var img = GetMilImageID(m_SysID_MIL, subImage, out strErr);
                if (string.IsNullOrEmpty(strErr) == false)
                {
                    m_strErr = "image:" + strErr;
                    QilDll.QIL_FreeImage(subImage);
                    return;
                }

                QilDll.QIL_FreeImage(subImage);

                MILReadCode(m_MilCodeType, img, m_MilForeground, ref m_strCodeString, ref m_strErr);
                // The MIL buffer returned by GetMilImageID belongs to Run and is released after
                // the read.
                MIL.MbufFree(img);
            }
            catch (Exception ex)
            {
                m_strErr = "EX:" + ex.Message;
            }
        }




        //QIL IMAGE转换为MIL IMAGE
        private MIL_ID GetMilImageID(MIL_ID sysID, QIL_ID SourceImage, out string strErr)
        {
            // Returns a new 8-bit MIL buffer that the caller must free, or a default ID with
            // strErr set when the input is zero or cannot be made 8-bit.
            strErr = null;
            QIL_ID InputImage = SourceImage;
            if (SourceImage == 0)
            {
                strErr = "Image is Null";
                return default(MIL_ID);
            }
            // A non-8-bit input is converted into a new grey image held in SourceImage, while
            // InputImage keeps the caller's handle so that only the converted copy is freed.
            if (QilDll.QIL_GetImageBitCount(SourceImage) != 8)
            {
                QilDll.QIL_CetImageCopyTo8Grey(ref SourceImage, SourceImage);
            }
            if (QilDll.QIL_GetImageBitCount(SourceImage) != 8)
            {
                strErr = "Image is not 8 bit";
                return default(MIL_ID);
            }
            int nW = QilDll.QIL_GetImageWidth(SourceImage);
            int nH = QilDll.QIL_GetImageHeight(SourceImage);
            Int32 scanW = QilDll.QIL_GetImageScanWidth(SourceImage);
            Int32 nBit = 8;
            // Pixels are copied into a managed array before the converted image is released, so
            // freeing it below leaves bits intact.
            byte[] bits = QilDll.QIL_GetImageBitsBuf(SourceImage);
            if (SourceImage != InputImage)
            {
                QilDll.QIL_FreeImage(SourceImage);
            }
            MIL_ID milimage = MIL.MbufAlloc2d(sysID, (MIL_INT)nW, (MIL_INT)nH, (MIL_INT)nBit, (MIL_INT)(MIL.M_IMAGE | MIL.M_PROC), (IntPtr)MIL.M_NULL);
            // When the width is a multiple of 4, the rows are taken as contiguous and the buffer
            // is put directly. Otherwise each row is copied from its scan-width offset into a
            // packed array; for example, with nW 10 and scanW 12, row 2 moves from offset 24 to
            // offset 20.
            if (nW % 4 == 0)
            {
                MIL.MbufPut2d(milimage, (MIL_INT)0, (MIL_INT)0, (MIL_INT)nW, (MIL_INT)nH, bits);
            }
            else
            {
                byte[] packedBits = new Byte[nW * nH];
                for (Int32 nHy = 0; nHy < nH; nHy++)
                {
                    System.Array.Copy(bits, nHy * scanW, packedBits, nHy * nW, nW);
                }
                MIL.MbufPut2d(milimage, (MIL_INT)0, (MIL_INT)0, (MIL_INT)nW, (MIL_INT)nH, packedBits);
            }
            return milimage;
        }




        //输入图像
        public QIL_ID SOURCEIMAGE
        {
            get
            {
                // Each read returns a new copy that the caller must free, and the stored image
                // stays owned by the tool.
                QIL_ID ImageId = 0;
                QilDll.QIL_GetImageCopy(m_SourceImage, ref ImageId);
                return ImageId;
            }
            set
            {

                // The previous copy is released before a copy of value is stored, so the caller
                // keeps ownership of value.
                if (m_SourceImage != 0)
                {
                    QilDll.QIL_FreeImage(m_SourceImage);
                }
                QilDll.QIL_GetImageCopy(value, ref m_SourceImage);
            }
        }
        //类型
        public MILCODE_TYPE CODETYPE
        {
            get
            {
                return m_MilCodeType;
            }
            set
            {
                m_MilCodeType = value;
            }
        }
        //返回的数据
        public string CODEDATA
        {
            get
            {
                return m_strCodeString;
            }
        }
        //错误信息
        public string ERR
        {
            // Null after a successful Run; the prefixes image:, EX: and STATUS: show which stage
            // failed.
            get
            {
                return m_strErr;
            }
        }
        //条码识别的区域
        public QilDll.QIL_RECT RECT
        {
            get
            {
                return m_SelectRect;
            }
            set
            {
                m_SelectRect = value;
            }
        }
        //前景色
        public MILCODE_FOREGROUNDCOLOR FOREGROUND
        {
            get
            {
                return m_MilForeground;
            }
            set
            {
                m_MilForeground = value;
            }
        }
    }
}
