/*
 * Connects a camera driven through the MvCamCtrl.NET SDK to a QIL "USERDEF" camera, so frames the
 * SDK delivers become that QIL camera's image bits. The constructor first creates and sizes the
 * QIL camera from the type string, recording width, height, bit count, binning and AOI in fields.
 * It then calls SearchCamera, which reads those fields to configure the physical device, checks
 * its maximum size against them, registers OnImageGrabbed and starts grabbing. After that, the
 * overridden properties read and write SDK feature nodes directly, and SaveParam and LoadParam
 * persist them through an ini file.
 */
using LorroviaTool;
using MvCamCtrl.NET;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using static MvCamCtrl.NET.MyCamera;
namespace PelviLio
{
    public class QilCameraHik : QilCamera
    {
        /// <summary>
        /// The constructor builds two handles: a QIL camera id created here, and an SDK operator
        /// opened by SearchCamera. Errors are reported in message boxes rather than thrown, so
        /// callers check NoFoundCamera afterwards.
        /// </summary>
        public QilCameraHik(string nameCamera, UInt32 nCameraIndex)
        {
            m_strType = nameCamera;
            // Every "HIK" is removed, so a name such as "HIK_CE100" leaves "_CE100" to be matched
            // below.
            string strType = nameCamera.Replace("HIK", "");

            if (QilDll.IsEnable())
            {
                QilDll.QIL_CreateCamera("USERDEF", 0, ref this.m_cameraId);

                // Returning here also skips the device search, so no SDK camera is opened and
                // NoFoundCamera stays false.
                if (this.m_cameraId == 0)
                {
                    MessageBox.Show("Open camera failed!" + nameCamera,
                        "Error",
                        MessageBoxButtons.OK, 
                        MessageBoxIcon.Hand);

                    return;
                }

                // This test is a separate if, not part of the chain below, so an empty type opens
                // 2448x2048x8 and then matches none of the branches. The fields keep their
                // defaults, which are the same three values.
                if (strType == "")
                {
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, 2448, 2048, 8);
                }
                // A type matching no branch gets no QIL_OpenCamera2 call. The fields keep
                // 2448x2048x8, and SearchCamera still checks the device against that size.
                if (strType == "_CA050")
                {
                    this.m_nWinth = 2448;
                    this.m_nHeight = 2048;
                    this.m_nBitCount = 8;
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, this.m_nWinth, this.m_nHeight, this.m_nBitCount);
                }
                else if (strType == "_CA020")
                {
                    this.m_nWinth = 1920;
                    this.m_nHeight = 1200;
                    this.m_nBitCount = 8;
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, this.m_nWinth, this.m_nHeight, this.m_nBitCount);
                }
                else if (strType == "_CA013")
                {
                    this.m_nWinth = 1280;
                    this.m_nHeight = 1024;
                    this.m_nBitCount = 8;
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, this.m_nWinth, this.m_nHeight, this.m_nBitCount);
                }
                else if (strType == "_CA013_CCD")
                {
                    this.m_nWinth = 1280;
                    this.m_nHeight = 960;
                    this.m_nBitCount = 8;
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, this.m_nWinth, this.m_nHeight, this.m_nBitCount);
                }
                else if (strType == "_DALSA_1920")
                {
                    this.m_nWinth = 1936;
                    this.m_nHeight = 1216;
                    this.m_nBitCount = 8;
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, this.m_nWinth, this.m_nHeight, this.m_nBitCount);
                }
                else if (strType == "_DALSA_2020")
                {
                    this.m_nWinth = 2048;
                    this.m_nHeight = 1536;
                    this.m_nBitCount = 8;
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, this.m_nWinth, this.m_nHeight, this.m_nBitCount);
                }
                else if (strType == "_CA003")
                {
                    this.m_nWinth = 672;
                    this.m_nHeight = 512;
                    this.m_nBitCount = 8;
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, this.m_nWinth, this.m_nHeight, this.m_nBitCount);
                }
                else if (strType == "_CA050_4")
                {
                    this.m_nWinth = 612;
                    this.m_nHeight = 512;
                    this.m_nBitCount = 8;
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, this.m_nWinth, this.m_nHeight, this.m_nBitCount);
                    // Binning is only stored here; SearchCamera sends it to the device. It must
                    // therefore be set before that call, which the constructor order guarantees.
                    this.m_nPixelBinning = 4;
                }
                else if (strType == "_CA050_2")
                {
                    this.m_nWinth = 1224;
                    this.m_nHeight = 1024;
                    this.m_nBitCount = 8;
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, this.m_nWinth, this.m_nHeight, this.m_nBitCount);
                    this.m_nPixelBinning = 2;
                }
                else if (strType == "_CA050_4_A")
                {
                    this.m_nWinth = 612;
                    this.m_nHeight = 512;
                    this.m_nBitCount = 8;
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, this.m_nWinth, this.m_nHeight, this.m_nBitCount);

                    // The AOI values are centred on the 2448x2048 sensor. For example, 612 + 2*918
                    // = 2448 and 512 + 2*768 = 2048, which is what the size check in SearchCamera
                    // expects.
                    this.m_bAoiMode = true;
                    this.m_nAoiW = 612;
                    this.m_nAoiH = 512;
                    this.m_nAoiX = 918;
                    this.m_nAoiY = 768;
                }
                else if (strType == "_CA050_2_A")
                {
                    this.m_nWinth = 1224;
                    this.m_nHeight = 1024;
                    this.m_nBitCount = 8;
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, this.m_nWinth, this.m_nHeight, this.m_nBitCount);

                    // Centred the same way: 1224 + 2*612 = 2448 and 1024 + 2*512 = 2048.
                    this.m_bAoiMode = true;
                    this.m_nAoiW = 1224;
                    this.m_nAoiH = 1024;
                    this.m_nAoiX = 612;
                    this.m_nAoiY = 512;
                }
                else if (strType == "_CE050")
                {
                    this.m_nWinth = 2592;
                    this.m_nHeight = 1944;
                    this.m_nBitCount = 8;
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, this.m_nWinth, this.m_nHeight, this.m_nBitCount);
                }
                else if (strType == "_CE100_C")
                {
                    this.m_nWinth = 3840;
                    this.m_nHeight = 2748;
                    // This is the only type opened with 24 bits per pixel; every other branch uses
                    // 8.
                    this.m_nBitCount = 24;
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, this.m_nWinth, this.m_nHeight, this.m_nBitCount);
                }
                else if (strType == "_CE100")
                {
                    this.m_nWinth = 3840;
                    this.m_nHeight = 2748;
                    this.m_nBitCount = 8;
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, this.m_nWinth, this.m_nHeight, this.m_nBitCount);
                }
                else if (strType == "_CE120")
                {
                    this.m_nWinth = 4024;
                    this.m_nHeight = 3036;
                    this.m_nBitCount = 8;
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, this.m_nWinth, this.m_nHeight, this.m_nBitCount);
                }
                else if (strType == "_CE200")
                {
                    this.m_nWinth = 5472;
                    this.m_nHeight = 3648;
                    this.m_nBitCount = 8;
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, this.m_nWinth, this.m_nHeight, this.m_nBitCount);
                }
                else if (strType == "_CH290")
                {
                    this.m_nWinth = 6576;
                    this.m_nHeight = 4384;
                    this.m_nBitCount = 8;
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, this.m_nWinth, this.m_nHeight, this.m_nBitCount);
                }
                else if (strType == "_CS060")
                {
                    this.m_nWinth = 3072;
                    this.m_nHeight = 2048;
                    this.m_nBitCount = 8;
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, this.m_nWinth, this.m_nHeight, this.m_nBitCount);
                }
            }

            // The device search runs whether or not QIL is enabled, and it relies on the
            // dimension, binning and AOI fields set above.
            string strErr = null;

            this.m_pDeviceList = new MV_CC_DEVICE_INFO_LIST();
            this.m_pOperator = new Extend_Camera.CameraOperator();

            // On any failure the reason text from SearchCamera is shown, and the flag records that
            // no usable device was opened.
            if (!this.SearchCamera(nCameraIndex, out strErr))
            {
                this.m_bNofoundCamera = true;

                MessageBox.Show(strErr);
            }
        }
        /// <summary>
        /// True only when SearchCamera failed during construction.
        /// </summary>
        public bool NoFoundCamera
        {
            get
            {
                return this.m_bNofoundCamera;
            }
        }
        /// <summary>
        /// The operator is closed before the QIL camera is freed. m_cameraId is zeroed so that
        /// OnImageGrabbed's check skips the handoff afterwards and a second Dispose does not free
        /// the id again.
        /// </summary>
        public override void Dispose()
        {
            if (this.m_pOperator != null)
            {
                this.m_pOperator.Close();
                this.m_pOperator = null;
            }

            if (QilDll.IsEnable())
            {
                if (this.m_cameraId != 0)
                {
                    QilDll.QIL_FreeCamera(this.m_cameraId);
                    this.m_cameraId = 0;
                }
            }
        }

        /// <summary>
        /// Filled by DeviceListAcq; SearchCamera indexes pDeviceInfo with positions below
        /// nDeviceNum.
        /// </summary>
        private MV_CC_DEVICE_INFO_LIST m_pDeviceList;

        private Extend_Camera.CameraOperator m_pOperator = new Extend_Camera.CameraOperator();

        private byte[] m_pBufForSaveImage = new byte[56625152];

        /// <summary>
        /// Held in a field so the delegate passed to RegisterImageCallBack stays reachable for as
        /// long as this object lives.
        /// </summary>
        private cbOutputdelegate ImageCallback;
        /// <summary>
        /// A value of 1 means SearchCamera writes no binning nodes; the constructor sets 2 or 4 for
        /// the binned types.
        /// </summary>
        private int m_nPixelBinning = 1;
        /// <summary>
        /// When true, SearchCamera writes Width, Height, OffsetX and OffsetY, and the size check
        /// adds twice the offsets. Every branch that sets this flag also sets all four AOI values.
        /// </summary>
        private bool m_bAoiMode = false;

        private int m_nAoiW = 1024;
        private int m_nAoiH = 1280;
        private int m_nAoiX = 512;
        private int m_nAoiY = 640;

        /// <summary>
        /// These are the expected frame size and bit depth. They are passed to QIL_OpenCamera2 and
        /// compared against the device's WidthMax and HeightMax.
        /// </summary>
        private int m_nWinth = 2448;
        private int m_nHeight = 2048;
        private int m_nBitCount = 8;

        private bool m_bNofoundCamera = false;
        /// <summary>
        /// Returns false with a reason in strErr on each failure path, and any exception is
        /// converted to "EX:" plus its message. Steps run in a fixed order: enumerate, pick a
        /// device, open it, configure it, check its size, register the callback, start grabbing.
        /// </summary>
        private Boolean SearchCamera(UInt32 nCameraIndex, out string strErr)
        {
            strErr = null;
            try
            {
                bool is_find = DeviceListAcq();
                if (is_find)
                {
                    int nRet = -1, nIndex = -1;

                    // Only GigE devices take part in matching. A device is chosen when its
                    // user-defined name equals the index as decimal text: nCameraIndex 3 picks the
                    // first GigE device named "3".
                    if (m_pDeviceList.nDeviceNum >= 1)
                    {
                        for (int i = 0; i < m_pDeviceList.nDeviceNum; i++)
                        {
                            MV_CC_DEVICE_INFO device = (MV_CC_DEVICE_INFO)Marshal.PtrToStructure(m_pDeviceList.pDeviceInfo[i], typeof(MV_CC_DEVICE_INFO));
                            if (device.nTLayerType == MyCamera.MV_GIGE_DEVICE)
                            {
                                // Reinterprets the bytes of the SpecialInfo union as the GigE info
                                // structure; this is valid only because nTLayerType was checked
                                // first.
                                IntPtr buffer = Marshal.UnsafeAddrOfPinnedArrayElement(device.SpecialInfo.stGigEInfo, 0);
                                MV_GIGE_DEVICE_INFO gigeInfo = (MV_GIGE_DEVICE_INFO)Marshal.PtrToStructure(buffer, typeof(MV_GIGE_DEVICE_INFO));

                                if (gigeInfo.chUserDefinedName == nCameraIndex.ToString())
                                {
                                    nIndex = i;
                                    break;
                                }
                            }
                        }
                    }

                    // Index 0 falls back to the first enumerated device when no name matched, and
                    // that device can be a USB one. Any other unmatched index fails.
                    if (nCameraIndex == 0 && nIndex == -1)
                    {
                        nIndex = 0;
                    }

                    if (nIndex == -1)
                    {
                        strErr = "No Find User Index " + nCameraIndex.ToString() + " Camera";
                        return false;
                    }

                    MV_CC_DEVICE_INFO deviceInfo = (MV_CC_DEVICE_INFO)Marshal.PtrToStructure(m_pDeviceList.pDeviceInfo[nIndex], typeof(MV_CC_DEVICE_INFO));

                    nRet = m_pOperator.Open(ref deviceInfo);
                    if (nRet != MyCamera.MV_OK)
                    {
                        strErr = "Camera Open Fail!";
                        return false;
                    }
                    // The return codes of these setup writes are not checked, so a node the device
                    // lacks does not stop the open.
                    m_pOperator.SetEnumValue("AcquisitionMode", 2);
                    //设置自动触发
                    m_pOperator.SetEnumValue("TriggerMode", 0);

                    m_pOperator.SetBoolValue("GammaEnable", true);
                    m_pOperator.SetEnumValue("GammaSelector", 1);

                    // Binning is written before the AOI and before WidthMax and HeightMax are
                    // read, so the size check sees the device after all settings are applied.
                    if (m_nPixelBinning != 1)
                    {
                        m_pOperator.SetEnumValue("BinningHorizontal", (uint)m_nPixelBinning);
                        m_pOperator.SetEnumValue("BinningVertical", (uint)m_nPixelBinning);
                    }

                    if(m_bAoiMode)
                    {
                        m_pOperator.SetIntValue("Width", (uint)m_nAoiW);
                        m_pOperator.SetIntValue("Height", (uint)m_nAoiH);
                        m_pOperator.SetIntValue("OffsetX", (uint)m_nAoiX);
                        m_pOperator.SetIntValue("OffsetY", (uint)m_nAoiY);
                    }

                    uint nWinth = 0, nHeight = 0;

                    // Return codes are ignored; if a read does not fill a value, it stays 0 and
                    // the check below fails.
                    m_pOperator.GetIntValue("WidthMax", ref nWinth);
                    m_pOperator.GetIntValue("HeightMax", ref nHeight);

                    // AOI 居中于传感器: 传感器的最大尺寸为 AOI 加两边的偏移
                    int nMaxW = m_bAoiMode ? m_nAoiW + 2 * m_nAoiX : m_nWinth;
                    int nMaxH = m_bAoiMode ? m_nAoiH + 2 * m_nAoiY : m_nHeight;
                    // Without AOI the device must report exactly the constructor's size; _CA050_2,
                    // for example, must report 1224x1024. Any mismatch rejects the device as the
                    // wrong type before the callback is registered.
                    if (nWinth != nMaxW || nHeight != nMaxH)
                    {
                        strErr = "Camera Type Err!";
                        return false;
                    }

                    ImageCallback = new cbOutputdelegate(OnImageGrabbed);
                    nRet = m_pOperator.RegisterImageCallBack(ImageCallback, IntPtr.Zero);
                    if (nRet != MyCamera.MV_OK)
                    {
                        strErr = "Register Image Data CallBack Fail!";
                        return false;
                    }
                    // The result of StartGrabbing is not checked; once the callback is registered
                    // the method returns true.
                    nRet = m_pOperator.StartGrabbing();

                    return true;
                }
                else
                {
                    strErr = "No Camera";
                    return false;
                }
            }
            catch (Exception ex)
            {
                strErr = "EX:" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns false both when enumeration fails, which also shows its own message box, and
        /// when no GigE or USB device is found; SearchCamera then reports "No Camera". On success
        /// m_pDeviceList holds the enumerated devices.
        /// </summary>
        private bool DeviceListAcq()
        {
            System.GC.Collect();

            int nRet = Extend_Camera.CameraOperator.EnumDevices(
                MyCamera.MV_GIGE_DEVICE | MyCamera.MV_USB_DEVICE, ref m_pDeviceList);
            if (MyCamera.MV_OK != nRet)
            {
                MessageBox.Show("Enum Camera Devices Fail!");
                return false;
            }

            UInt32 nDeviceNum = m_pDeviceList.nDeviceNum;

            if (0 == nDeviceNum)
            {
                return false;
            }
            return true;
        }

        // 取图回调: 把帧数据交给 QIL 相机
        private void OnImageGrabbed(IntPtr pData, ref MV_FRAME_OUT_INFO pFrameInfo, IntPtr pUser)
        {
            try
            {
                // Frames with a null pointer or zero length are dropped. Only the pointer goes to
                // QIL, not nFrameLen, so the frame must already match the size checked in
                // SearchCamera.
                if (pData != IntPtr.Zero && pFrameInfo.nFrameLen > 0)
                {
                    unsafe
                    {
                        if (QilDll.IsEnable())
                        {
                            if (this.m_cameraId != 0)
                            {
                                // m_cameraId is 0 before creation and after Dispose, so frames
                                // arriving then are ignored.
                                QilDll.QIL_SetCameraImageBits(this.m_cameraId, (byte*)pData);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are shown rather than rethrown, so they do not propagate out of the
                // callback into the SDK caller.
                MessageBox.Show(ex.Message);
            }
        }

        #region QILCAMERA虚函数重定义
        /// <summary>
        /// Each value is read through its property, so most are fetched live from the device, not
        /// from cached fields.
        /// </summary>
        public override void SaveParam(JIniFile ini, string strKey)
        {
            ini.SetValueB(strKey, "MIRRORX", this.MirrorX);
            ini.SetValueB(strKey, "MIRRORY", this.MirrorY);
            ini.SetValueI(strKey, "LIGHT", this.Light);
            ini.SetValueI(strKey, "CONTRAST", this.Contrast);
            ini.SetValueI(strKey, "EXPOSURE", this.Exposure);
            ini.SetValueF(strKey, "SCALEX", this.ScaleX);
            ini.SetValueF(strKey, "SCALEY", this.ScaleY);
            ini.SetValueB(strKey, "AUTOFOCUS", this.IsAutoFocus);
            ini.SetValueI(strKey, "AUTOFOCUSPOS", this.AutoFocusPos);
            ini.SetValueB(strKey, "OFFSET", this.Offset);
            ini.SetValueI(strKey, "OFFSETVALUE", this.OffsetValue);
            ini.SetValueB(strKey, "INVERT", this.Invert);
            ini.SetValueB(strKey, "STRETCH", this.Stretch);
            ini.SetValueI(strKey, "STRETCHMAXVALUE", this.StretchMaxValue);
            ini.SetValueI(strKey, "STRETCHMINVALUE", this.StretchMinValue);
        }
        /// <summary>
        /// A missing or empty key leaves the current value unchanged. Present values go through
        /// Parse, which throws on malformed text, and each assignment writes through to the device
        /// via the property setters.
        /// </summary>
        public override void LoadParam(JIniFile ini, string strKey)
        {
            string valuestr;

            valuestr = ini.Get(strKey, "MIRRORX");
            // MirrorY is loaded after MirrorX; for types containing "CE" its setter stops and
            // restarts grabbing.
            if (valuestr != null && valuestr.Length > 0)
                this.MirrorX = Boolean.Parse(valuestr);

            valuestr = ini.Get(strKey, "MIRRORY");
            if (valuestr != null && valuestr.Length > 0)
                this.MirrorY = Boolean.Parse(valuestr);

            valuestr = ini.Get(strKey, "CONTRAST");
            if (valuestr != null && valuestr.Length > 0)
                this.Contrast = Int32.Parse(valuestr);

            valuestr = ini.Get(strKey, "LIGHT");
            if (valuestr != null && valuestr.Length > 0)
                this.Light = Int32.Parse(valuestr);

            valuestr = ini.Get(strKey, "EXPOSURE");
            if (valuestr != null && valuestr.Length > 0)
                this.Exposure = Int32.Parse(valuestr);

            valuestr = ini.Get(strKey, "SCALEX");
            if (valuestr != null && valuestr.Length > 0)
                this.ScaleX = Double.Parse(valuestr);

            valuestr = ini.Get(strKey, "SCALEY");
            if (valuestr != null && valuestr.Length > 0)
                this.ScaleY = Double.Parse(valuestr);

            valuestr = ini.Get(strKey, "AUTOFOCUS");
            if (valuestr != null && valuestr.Length > 0)
                this.IsAutoFocus = Boolean.Parse(valuestr);

            JLogFile.Log("QilCamera LoadParam 6");

            // AUTOFOCUSPOS is applied only when autofocus is off, judged by the AUTOFOCUS value
            // just loaded or, if that key was absent, the current setting.
            if (!this.IsAutoFocus)
            {
                JLogFile.Log("QilCamera LoadParam 7");
                valuestr = ini.Get(strKey, "AUTOFOCUSPOS");
                if (valuestr != null && valuestr.Length > 0)
                    this.AutoFocusPos = Int32.Parse(valuestr);
            }

            valuestr = ini.Get(strKey, "OFFSET");
            if (valuestr != null && valuestr.Length > 0)
                this.Offset = Boolean.Parse(valuestr);

            valuestr = ini.Get(strKey, "INVERT");
            if (valuestr != null && valuestr.Length > 0)
                this.Invert = Boolean.Parse(valuestr);

            valuestr = ini.Get(strKey, "STRETCH");
            if (valuestr != null && valuestr.Length > 0)
                this.Stretch = Boolean.Parse(valuestr);

            valuestr = ini.Get(strKey, "OFFSETVALUE");
            if (valuestr != null && valuestr.Length > 0)
                this.OffsetValue = Int32.Parse(valuestr);

            valuestr = ini.Get(strKey, "STRETCHMAXVALUE");
            if (valuestr != null && valuestr.Length > 0)
                this.StretchMaxValue = Int32.Parse(valuestr);

            valuestr = ini.Get(strKey, "STRETCHMINVALUE");
            if (valuestr != null && valuestr.Length > 0)
                this.StretchMinValue = Int32.Parse(valuestr);
        }
       
        /// <summary>
        /// The value is in hundreds of the device's ExposureTime units. For example, setting 50
        /// writes 5000.
        /// </summary>
        public override int Exposure
        {
            get
            {
                float fExposure=0;
                m_pOperator.GetFloatValue("ExposureTime", ref fExposure);
                // The cast applies before the division, so this is integer division: 12345.6
                // becomes 12345 and then 123, and a round trip drops any remainder below 100.
                return (int)fExposure/100;
            }
            set
            {
                // Auto exposure is switched off first so that the manual time just written is
                // kept.
                m_pOperator.SetEnumValue("ExposureAuto", 0);
                int nValue = value;
                m_pOperator.SetFloatValue("ExposureTime", nValue*100);
            }
        }
        /// <summary>
        /// Starts a single auto-exposure pass and blocks the caller until the ExposureAuto node
        /// reads 0; it returns true in every case.
        /// </summary>
        public override bool AutoExposureOnce()
        {
            m_pOperator.SetEnumValue("ExposureAuto", 1);

            // The loop polls with no delay or limit, and its only exit is reading a status of 0.
            while (true)
            {
                UInt32 uStatus=0;
                m_pOperator.GetEnumValue("ExposureAuto", ref uStatus);

                if (uStatus == 0)
                    break;
            }
            return true;
        }
        public override bool MirrorX
        {
            get
            {
                bool bValue=false;
                m_pOperator.GetBoolValue("ReverseX", ref bValue);
                return bValue;
            }
            set
            {
                m_pOperator.SetBoolValue("ReverseX", value);
            }
        }
        public override bool MirrorY
        {
            get
            {
                bool bValue=false;
                m_pOperator.GetBoolValue("ReverseY", ref bValue);
                return bValue;
            }
            set
            {
                // Any type containing "CE" anywhere in the name has grabbing stopped around the
                // ReverseY write and restarted afterwards; other types change ReverseY while
                // grabbing.
                if(this.CameraType.IndexOf("CE") >= 0)
                    m_pOperator.StopGrabbing();

                m_pOperator.SetBoolValue("ReverseY", value);

                if (this.CameraType.IndexOf("CE") >= 0)
                    m_pOperator.StartGrabbing();
            }
        }
              
        /// <summary>
        /// These properties pass straight through to SDK nodes, with no caching or range checks.
        /// </summary>
        public bool EnLockFPS
        {
            get
            {
                Boolean value=false;
                m_pOperator.GetBoolValue("AcquisitionFrameRateEnable", ref value);
                return value;
            }
            set
            {
                Boolean bEnable = value;
                m_pOperator.SetBoolValue("AcquisitionFrameRateEnable", bEnable);
            }
        }
        public double FPS
        {
            get
            {
                float value = 0;
                m_pOperator.GetFloatValue("AcquisitionFrameRate", ref value);
                return value;
            }
            set
            {
                float fValue = (float)value;
                m_pOperator.SetFloatValue("AcquisitionFrameRate", fValue);
            }
        }
        /// <summary>
        /// Values are cast between int and uint without checking, so a negative int becomes a large
        /// uint node value.
        /// </summary>
        public int TriggerMode
        {
            get
            {
                uint value = 0;
                m_pOperator.GetEnumValue("TriggerMode", ref value);
                return (int)value;
            }
            set
            {
                uint uValue = (uint)value;
                m_pOperator.SetEnumValue("TriggerMode", uValue);
            }
        }
        public int TriggerSource
        {
            get
            {
                uint value = 0;
                m_pOperator.GetEnumValue("TriggerSource", ref value);
                return (int)value;
            }
            set
            {
                uint uValue = (uint)value;
                m_pOperator.SetEnumValue("TriggerSource", uValue);
            }
        }
        /// <summary>
        /// Maps to the SDK node "TriggerActivation".
        /// </summary>
        public int TriggerActive
        {
            get
            {
                uint value = 0;
                m_pOperator.GetEnumValue("TriggerActivation", ref value);
                return (int)value;
            }
            set
            {
                uint uValue = (uint)value;
                m_pOperator.SetEnumValue("TriggerActivation", uValue);
            }
        }

        /// <summary>
        /// The float Gain is truncated to int; a gain of 6.9 reads back as 6.
        /// </summary>
        public override int Light
        {
            get
            {
                float value=0;
                m_pOperator.GetFloatValue("Gain", ref value);
                return (int)value;
            }
            set
            {
                int nValue = value;
                // Auto gain is disabled first so that the manual gain written next is kept.
                m_pOperator.SetEnumValue("GainAuto", 0);
                m_pOperator.SetFloatValue("Gain", nValue);
            }
        }
        /// <summary>
        /// Maps Gamma onto a 0 to 256 scale where 128 is gamma 1.0. Below 1 the scale is linear
        /// (0.5 gives 64); above 1 the range up to gamma 4 is spread over 128 to 256.
        /// </summary>
        public override int Contrast
        {
            get
            {
                float value = 0;
                m_pOperator.GetFloatValue("Gamma", ref value);
                int nValue=128;
                if(value>1.0f)
                {
                    // Worked example: gamma 2.5 gives (1.5/3)*128 + 128 = 192, and gamma 4.0 gives
                    // 256.
                    nValue=(int)((value-1.0f)/3.0f*128)+128;
                }
                else
                {
                    nValue=(int)(value*128);
                }
                return nValue;
            }
            set
            {
                int nContrast = value;
                float fValue=1.0f;
                // This inverts the getter: 192 gives (64/128)*3 + 1 = 2.5, 64 gives 0.5, and 128
                // gives exactly 1.0.
                if(nContrast>128)
                {
                    fValue=(nContrast-128)/128.0f*3+1;
                }
                else
                {
                    fValue=nContrast/128.0f;
                }
                m_pOperator.SetFloatValue("Gamma", fValue);
            }
        }
        #endregion
    }
}
