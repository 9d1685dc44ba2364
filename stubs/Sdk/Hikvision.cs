// Stand-in for the Hikvision MVS camera .NET SDK (namespace MvCamCtrl.NET, class MyCamera), which PelviLio's
// QilCameraHik calls through its Extend_Camera.CameraOperator and which can't be had here. Only the members
// those two call. It has one GigE camera (CameraDevice.cs): a 2448 x 2048 Mono8 sensor, user-defined
// name "1", that one MyCamera at a time can open (another gets MV_E_ACCESS_DENIED, as for a camera taken by
// another program). Features are read and written by GenICam name and kind (int, float, enum, bool); a
// value out of range answers MV_E_PARAMETER, a name unknown or of another kind MV_E_SUPPORT, a size,
// offset or binning written while grabbing MV_E_ACCESS. Binning divides WidthMax/HeightMax and resets
// the AOI to the whole binned sensor; ExposureTime is in microseconds; Gain in dB multiplies the grey
// values by 10^(Gain/20); TriggerMode On stops the frames (no trigger line here). While grabbing, the
// registered callback gets each frame (Width x Height bytes) from the SDK's grab thread.
using System;
using System.Runtime.InteropServices;
using PelviLio.Sdk.Stubs;

namespace MvCamCtrl.NET
{
    public class MyCamera
    {
        public const int MV_OK = 0;
        public const int MV_E_HANDLE = unchecked((int)0x80000000);
        public const int MV_E_SUPPORT = unchecked((int)0x80000001);
        public const int MV_E_CALLORDER = unchecked((int)0x80000002);
        public const int MV_E_PARAMETER = unchecked((int)0x80000003);
        public const int MV_E_ACCESS = unchecked((int)0x80000004);
        public const int MV_E_ACCESS_DENIED = unchecked((int)0x80000005);

        public const uint MV_GIGE_DEVICE = 0x00000001;
        public const uint MV_USB_DEVICE = 0x00000004;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct MV_GIGE_DEVICE_INFO
        {
            /// <summary>
            /// The struct here holds only the serial number and the user-defined name, packed from
            /// the first byte of stGigEInfo. The SDK's GigE device info puts IP configuration,
            /// manufacturer, model and version fields ahead of these two, so the same strings sit
            /// at other offsets there.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string chSerialNumber;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string chUserDefinedName;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MV_SPECIAL_INFO
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] stGigEInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MV_CC_DEVICE_INFO
        {
            public uint nTLayerType;
            public MV_SPECIAL_INFO SpecialInfo;
        }

        public struct MV_CC_DEVICE_INFO_LIST
        {
            public uint nDeviceNum;
            public IntPtr[] pDeviceInfo;
        }

        /// <summary>
        /// The frame info carries only size, frame number and length. The SDK's frame info also
        /// reports the pixel type and further per-frame fields, which this stub neither declares
        /// nor fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MV_FRAME_OUT_INFO
        {
            public ushort nWidth;
            public ushort nHeight;
            public uint nFrameNum;
            public uint nFrameLen;
        }

        public struct MV_INTVALUE
        {
            public uint nCurValue;
            public uint nMax;
            public uint nMin;
            public uint nInc;
        }

        public struct MV_FLOATVALUE
        {
            public float fCurValue;
            public float fMax;
            public float fMin;
        }

        public struct MV_ENUMVALUE
        {
            public uint nCurValue;
            public uint nSupportedNum;
            public uint[] nSupportValue;
        }

        public delegate void cbOutputdelegate(IntPtr pData, ref MV_FRAME_OUT_INFO pFrameInfo, IntPtr pUser);

        // the one camera attached, and its device information as the SDK keeps it
        private static readonly CameraDevice s_device = new CameraDevice("MV-CA050", "00E12345678", 2448, 2048, 20, 20, 1000000, 10000);
        private static IntPtr s_pDeviceInfo = IntPtr.Zero;

        private CameraDevice m_device;
        private FeatureTable m_features;
        private cbOutputdelegate m_cbOutput;
        private IntPtr m_pUser;
        private uint m_nFrameNum;

        private static MV_CC_DEVICE_INFO DeviceInfo(CameraDevice d)
        {
            MV_GIGE_DEVICE_INFO gige = new MV_GIGE_DEVICE_INFO();
            gige.chSerialNumber = d.SerialNumber;
            gige.chUserDefinedName = "1";
            MV_CC_DEVICE_INFO info = new MV_CC_DEVICE_INFO();
            info.nTLayerType = MV_GIGE_DEVICE;
            info.SpecialInfo.stGigEInfo = new byte[64];
            IntPtr p = Marshal.AllocHGlobal(64);
            Marshal.StructureToPtr(gige, p, false);
            Marshal.Copy(p, info.SpecialInfo.stGigEInfo, 0, Marshal.SizeOf(typeof(MV_GIGE_DEVICE_INFO)));
            Marshal.FreeHGlobal(p);
            return info;
        }

        // the devices of the transport layers in nTLayerType; the list points into the SDK's own memory
        public static int EnumDevices(uint nTLayerType, ref MV_CC_DEVICE_INFO_LIST stDevList)
        {
            lock (s_device)
            {
                if (s_pDeviceInfo == IntPtr.Zero)
                {
                    s_pDeviceInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MV_CC_DEVICE_INFO)));
                    Marshal.StructureToPtr(DeviceInfo(s_device), s_pDeviceInfo, false);
                }
            }
            bool bGige = (nTLayerType & MV_GIGE_DEVICE) != 0;
            stDevList.nDeviceNum = bGige ? 1u : 0u;
            stDevList.pDeviceInfo = bGige ? new IntPtr[] { s_pDeviceInfo } : new IntPtr[0];
            return MV_OK;
        }

        public int CreateHandle(ref MV_CC_DEVICE_INFO stDevInfo)
        {
            if (m_device != null)
            {
                return MV_E_CALLORDER;
            }
            if (stDevInfo.nTLayerType != MV_GIGE_DEVICE || stDevInfo.SpecialInfo.stGigEInfo == null)
            {
                return MV_E_PARAMETER;
            }
            GCHandle h = GCHandle.Alloc(stDevInfo.SpecialInfo.stGigEInfo, GCHandleType.Pinned);
            MV_GIGE_DEVICE_INFO gige = (MV_GIGE_DEVICE_INFO)Marshal.PtrToStructure(h.AddrOfPinnedObject(), typeof(MV_GIGE_DEVICE_INFO));
            h.Free();
            if (gige.chSerialNumber != s_device.SerialNumber)
            {
                return MV_E_PARAMETER;
            }
            m_device = s_device;
            return MV_OK;
        }

        public int DestroyHandle()
        {
            if (m_device == null)
            {
                return MV_E_HANDLE;
            }
            CloseDevice();
            m_device = null;
            return MV_OK;
        }

        public int OpenDevice()
        {
            if (m_device == null)
            {
                return MV_E_HANDLE;
            }
            if (m_features != null)
            {
                return MV_E_CALLORDER;
            }
            if (!m_device.Open(this))
            {
                return MV_E_ACCESS_DENIED;
            }
            m_features = Features(m_device);
            return MV_OK;
        }

        public int CloseDevice()
        {
            if (m_device == null)
            {
                return MV_E_HANDLE;
            }
            m_device.Close(this);
            m_features = null;
            return MV_OK;
        }

        public int RegisterImageCallBack(cbOutputdelegate cbOutput, IntPtr pUser)
        {
            if (m_features == null)
            {
                return MV_E_CALLORDER;
            }
            m_cbOutput = cbOutput;
            m_pUser = pUser;
            return MV_OK;
        }

        public int StartGrabbing()
        {
            if (m_features == null || !m_device.Start(3, OnFrame))
            {
                return MV_E_CALLORDER;
            }
            return MV_OK;
        }

        public int StopGrabbing()
        {
            if (m_features == null || !m_device.Grabbing)
            {
                return MV_E_CALLORDER;
            }
            m_device.Stop();
            return MV_OK;
        }

        private void OnFrame(byte[] pixels, int width, int height)
        {
            cbOutputdelegate cb = m_cbOutput;
            if (cb == null)
            {
                return;
            }
            MV_FRAME_OUT_INFO info = new MV_FRAME_OUT_INFO();
            info.nWidth = (ushort)width;
            info.nHeight = (ushort)height;
            info.nFrameNum = ++m_nFrameNum;
            info.nFrameLen = (uint)(width * height);
            GCHandle h = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                cb(h.AddrOfPinnedObject(), ref info, m_pUser);
            }
            finally
            {
                h.Free();
            }
        }

        public int GetIntValue(string strKey, ref MV_INTVALUE pstValue)
        {
            FeatureTable t = m_features;
            if (t == null)
            {
                return MV_E_CALLORDER;
            }
            double v, min, max, inc;
            int nRet = Status(t.Get(strKey, FeatureKind.Integer, out v));
            if (nRet == MV_OK)
            {
                t.Range(strKey, FeatureKind.Integer, out min, out max, out inc);
                pstValue.nCurValue = (uint)v;
                pstValue.nMin = (uint)min;
                pstValue.nMax = (uint)max;
                pstValue.nInc = (uint)inc;
            }
            return nRet;
        }

        public int SetIntValue(string strKey, uint nValue)
        {
            FeatureTable t = m_features;
            if (t == null)
            {
                return MV_E_CALLORDER;
            }
            return Status(t.Set(strKey, FeatureKind.Integer, nValue));
        }

        public int GetFloatValue(string strKey, ref MV_FLOATVALUE pstValue)
        {
            FeatureTable t = m_features;
            if (t == null)
            {
                return MV_E_CALLORDER;
            }
            double v, min, max, inc;
            int nRet = Status(t.Get(strKey, FeatureKind.Float, out v));
            if (nRet == MV_OK)
            {
                t.Range(strKey, FeatureKind.Float, out min, out max, out inc);
                pstValue.fCurValue = (float)v;
                pstValue.fMin = (float)min;
                pstValue.fMax = (float)max;
            }
            return nRet;
        }

        public int SetFloatValue(string strKey, float fValue)
        {
            FeatureTable t = m_features;
            if (t == null)
            {
                return MV_E_CALLORDER;
            }
            return Status(t.Set(strKey, FeatureKind.Float, fValue));
        }

        public int GetEnumValue(string strKey, ref MV_ENUMVALUE pstValue)
        {
            FeatureTable t = m_features;
            if (t == null)
            {
                return MV_E_CALLORDER;
            }
            double v;
            int nRet = Status(t.Get(strKey, FeatureKind.Enumeration, out v));
            if (nRet == MV_OK)
            {
                Feature f;
                t.Find(strKey, FeatureKind.Enumeration, out f);
                pstValue.nCurValue = (uint)v;
                pstValue.nSupportedNum = (uint)f.Entries.Length;
                pstValue.nSupportValue = Array.ConvertAll(f.Entries, e => (uint)e.Value);
            }
            return nRet;
        }

        public int SetEnumValue(string strKey, uint nValue)
        {
            FeatureTable t = m_features;
            if (t == null)
            {
                return MV_E_CALLORDER;
            }
            return Status(t.Set(strKey, FeatureKind.Enumeration, nValue));
        }

        public int GetBoolValue(string strKey, ref bool pbValue)
        {
            FeatureTable t = m_features;
            if (t == null)
            {
                return MV_E_CALLORDER;
            }
            double v;
            int nRet = Status(t.Get(strKey, FeatureKind.Boolean, out v));
            if (nRet == MV_OK)
            {
                pbValue = v != 0;
            }
            return nRet;
        }

        public int SetBoolValue(string strKey, bool bValue)
        {
            FeatureTable t = m_features;
            if (t == null)
            {
                return MV_E_CALLORDER;
            }
            return Status(t.Set(strKey, FeatureKind.Boolean, bValue ? 1 : 0));
        }

        private static int Status(FeatureStatus st)
        {
            switch (st)
            {
                case FeatureStatus.Ok:
                    return MV_OK;
                case FeatureStatus.OutOfRange:
                    return MV_E_PARAMETER;
                case FeatureStatus.NotWritable:
                    return MV_E_ACCESS;
                default:
                    return MV_E_SUPPORT;
            }
        }

        // binning: the whole binned sensor
        private static void Bin(CameraDevice d, int bx, int by)
        {
            d.BinningX = bx;
            d.BinningY = by;
            d.OffsetX = d.OffsetY = 0;
            d.Width = d.SensorWidth / bx;
            d.Height = d.SensorHeight / by;
        }

        // the camera's features at power-on
        private static FeatureTable Features(CameraDevice d)
        {
            FeatureTable t = new FeatureTable(d);
            int acquisitionMode = 2, triggerSource = 7, triggerActivation = 0, gammaSelector = 1, gainAuto = 0;
            bool gammaEnable = false;
            double gamma = 1, gainDb = 0;
            t.AddEnum("AcquisitionMode", () => acquisitionMode, v => acquisitionMode = v, FeatureTable.Entry("SingleFrame", 0), FeatureTable.Entry("Continuous", 2)).LockedWhileGrabbing = true;
            t.AddEnum("TriggerMode", () => d.Triggered ? 1 : 0, v => d.Triggered = v == 1, FeatureTable.Entry("Off", 0), FeatureTable.Entry("On", 1));
            t.AddEnum("TriggerSource", () => triggerSource, v => triggerSource = v, FeatureTable.Entry("Line0", 0), FeatureTable.Entry("Line2", 2), FeatureTable.Entry("Software", 7));
            t.AddEnum("TriggerActivation", () => triggerActivation, v => triggerActivation = v, FeatureTable.Entry("RisingEdge", 0), FeatureTable.Entry("FallingEdge", 1));
            t.AddBool("GammaEnable", () => gammaEnable, v => gammaEnable = v);
            t.AddEnum("GammaSelector", () => gammaSelector, v => gammaSelector = v, FeatureTable.Entry("User", 1), FeatureTable.Entry("sRGB", 2));
            t.Add("Gamma", FeatureKind.Float, () => gamma, v => gamma = v, () => 0, () => 4, 0, false);
            t.AddEnum("BinningHorizontal", () => d.BinningX, v => Bin(d, v, d.BinningY), FeatureTable.Entry("BinningHorizontal1", 1), FeatureTable.Entry("BinningHorizontal2", 2), FeatureTable.Entry("BinningHorizontal4", 4)).LockedWhileGrabbing = true;
            t.AddEnum("BinningVertical", () => d.BinningY, v => Bin(d, d.BinningX, v), FeatureTable.Entry("BinningVertical1", 1), FeatureTable.Entry("BinningVertical2", 2), FeatureTable.Entry("BinningVertical4", 4)).LockedWhileGrabbing = true;
            t.Add("WidthMax", FeatureKind.Integer, () => d.SensorWidth / d.BinningX, null, () => 0, () => d.SensorWidth, 1, false);
            t.Add("HeightMax", FeatureKind.Integer, () => d.SensorHeight / d.BinningY, null, () => 0, () => d.SensorHeight, 1, false);
            t.Add("Width", FeatureKind.Integer, () => d.Width, v => d.Width = (int)v, () => 16, () => d.SensorWidth / d.BinningX - d.OffsetX, 1, true);
            t.Add("Height", FeatureKind.Integer, () => d.Height, v => d.Height = (int)v, () => 16, () => d.SensorHeight / d.BinningY - d.OffsetY, 1, true);
            t.Add("OffsetX", FeatureKind.Integer, () => d.OffsetX, v => d.OffsetX = (int)v, () => 0, () => d.SensorWidth / d.BinningX - d.Width, 1, true);
            t.Add("OffsetY", FeatureKind.Integer, () => d.OffsetY, v => d.OffsetY = (int)v, () => 0, () => d.SensorHeight / d.BinningY - d.Height, 1, true);
            t.Add("ExposureTime", FeatureKind.Float, () => d.ExposureUs, v => d.ExposureUs = v, () => d.ExposureMin, () => d.ExposureMax, 0, false);
            t.AddEnum("ExposureAuto", () => d.AutoExposureOnce ? 1 : 0, v => d.AutoExposureOnce = v == 1, FeatureTable.Entry("Off", 0), FeatureTable.Entry("Once", 1));
            t.AddBool("ReverseX", () => d.ReverseX, v => d.ReverseX = v);
            t.AddBool("ReverseY", () => d.ReverseY, v => d.ReverseY = v);
            t.AddBool("AcquisitionFrameRateEnable", () => d.FrameRateEnable, v => d.FrameRateEnable = v);
            t.Add("AcquisitionFrameRate", FeatureKind.Float, () => d.FrameRate, v => d.FrameRate = v, () => 0.1, () => 1000, 0, false);
            t.Add("Gain", FeatureKind.Float, () => gainDb, v => { gainDb = v; d.Gain = Math.Pow(10, v / 20); }, () => 0, () => 20, 0, false);
            t.AddEnum("GainAuto", () => gainAuto, v => gainAuto = v, FeatureTable.Entry("Off", 0));
            return t;
        }
    }
}
