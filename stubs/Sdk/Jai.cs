// Stand-in for the JAI SDK .NET factory (namespace Jai_FactoryDotNET), which PelviLio's QilCameraJai calls
// to drive a JAI camera and which can't be had here. Only the members QilCameraJai calls. It has one camera
// (CameraDevice.cs): a 2560 x 2048 Mono8 sensor that one CCamera at a time can open (another gets
// AccessDenied, as for a camera taken by another program). An opened factory lists it on UpdateCameraList.
// Nodes by GenICam name: GainRaw 100..1600 multiplies the grey values by GainRaw / 100, ExposureTimeRaw
// 1..16000 is in microseconds, ExposureAuto "Off"/"Once"; a value out of range throws; an unknown name
// gives no node (null). While acquiring, NewImageDelegate gets each frame from the SDK's own thread, in
// one of the buffers asked for.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using PelviLio.Sdk.Stubs;

namespace Jai_FactoryDotNET
{
    public class Jai_FactoryWrapper
    {
        public enum EFactoryError
        {
            Success,
            NotInitialized,
            AccessDenied,
            InvalidParameter,
            Busy
        }

        // one frame: its pixels (valid during the call only), their byte count and the frame size
        public struct ImageInfo
        {
            public IntPtr ImageBuffer;
            public uint ImageSize;
            public uint SizeX;
            public uint SizeY;
        }
    }

    public delegate void NewImageDelegateHandler(ref Jai_FactoryWrapper.ImageInfo ImageInfo);

    public class CFactory
    {
        public enum EDriverType
        {
            FilterDriver
        }

        // the one camera attached
        internal static readonly CameraDevice Device = new CameraDevice("JAI 2560x2048 Mono", "U500001", 2560, 2048, 20, 1, 16000, 10000);

        private bool m_bOpen;
        private readonly List<CCamera> m_cameraList = new List<CCamera>();

        public List<CCamera> CameraList
        {
            get { return m_cameraList; }
        }

        public Jai_FactoryWrapper.EFactoryError Open(string sPrivateData)
        {
            m_bOpen = true;
            return Jai_FactoryWrapper.EFactoryError.Success;
        }

        public Jai_FactoryWrapper.EFactoryError UpdateCameraList(EDriverType driverType)
        {
            if (!m_bOpen)
            {
                return Jai_FactoryWrapper.EFactoryError.NotInitialized;
            }
            if (m_cameraList.Count == 0)
            {
                m_cameraList.Add(new CCamera(Device));
            }
            return Jai_FactoryWrapper.EFactoryError.Success;
        }

        public Jai_FactoryWrapper.EFactoryError Close()
        {
            foreach (CCamera camera in m_cameraList)
            {
                camera.Close();
            }
            m_cameraList.Clear();
            m_bOpen = false;
            return Jai_FactoryWrapper.EFactoryError.Success;
        }
    }

    public class CNode
    {
        private readonly FeatureTable m_table;
        private readonly Feature m_feature;

        internal CNode(FeatureTable table, Feature feature)
        {
            m_table = table;
            m_feature = feature;
        }

        // an integer node's value as Int64, an enumeration's as its entry name
        public object Value
        {
            get
            {
                if (m_feature.Kind == FeatureKind.Enumeration)
                {
                    string entry;
                    m_table.GetEntry(m_feature.Name, out entry);
                    return entry;
                }
                double v;
                m_table.Get(m_feature.Name, m_feature.Kind, out v);
                return (long)v;
            }
            set
            {
                FeatureStatus st = m_feature.Kind == FeatureKind.Enumeration
                    ? m_table.SetEntry(m_feature.Name, Convert.ToString(value))
                    : m_table.Set(m_feature.Name, m_feature.Kind, Convert.ToDouble(value));
                if (st != FeatureStatus.Ok)
                {
                    throw new ArgumentOutOfRangeException(m_feature.Name, value, "Node " + m_feature.Name + ": " + st);
                }
            }
        }
    }

    public class CCamera
    {
        private readonly CameraDevice m_device;
        private FeatureTable m_features;

        public event NewImageDelegateHandler NewImageDelegate;

        internal CCamera(CameraDevice device)
        {
            m_device = device;
        }

        public bool IsOpen
        {
            get { return m_device.IsOpenBy(this); }
        }

        public Jai_FactoryWrapper.EFactoryError Open()
        {
            if (IsOpen)
            {
                return Jai_FactoryWrapper.EFactoryError.Success;
            }
            if (!m_device.Open(this))
            {
                return Jai_FactoryWrapper.EFactoryError.AccessDenied;
            }
            m_features = Features(m_device);
            return Jai_FactoryWrapper.EFactoryError.Success;
        }

        public Jai_FactoryWrapper.EFactoryError Close()
        {
            m_device.Close(this);
            m_features = null;
            return Jai_FactoryWrapper.EFactoryError.Success;
        }

        // bShowImage would show the frames in a window of the SDK's own (there is no display here)
        public Jai_FactoryWrapper.EFactoryError StartImageAcquisition(bool bShowImage, int iNumBuffers)
        {
            if (!IsOpen)
            {
                return Jai_FactoryWrapper.EFactoryError.NotInitialized;
            }
            if (iNumBuffers < 1)
            {
                return Jai_FactoryWrapper.EFactoryError.InvalidParameter;
            }
            return m_device.Start(iNumBuffers, OnFrame) ? Jai_FactoryWrapper.EFactoryError.Success : Jai_FactoryWrapper.EFactoryError.Busy;
        }

        public CNode GetNode(string name)
        {
            FeatureTable t = m_features;
            if (t == null)
            {
                return null;
            }
            foreach (FeatureKind kind in Enum.GetValues(typeof(FeatureKind)))
            {
                Feature f;
                if (t.Find(name, kind, out f) == FeatureStatus.Ok)
                {
                    return new CNode(t, f);
                }
            }
            return null;
        }

        private void OnFrame(byte[] pixels, int width, int height)
        {
            NewImageDelegateHandler handler = NewImageDelegate;
            if (handler == null)
            {
                return;
            }
            GCHandle h = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                Jai_FactoryWrapper.ImageInfo info = new Jai_FactoryWrapper.ImageInfo();
                info.ImageBuffer = h.AddrOfPinnedObject();
                info.ImageSize = (uint)(width * height);
                info.SizeX = (uint)width;
                info.SizeY = (uint)height;
                handler(ref info);
            }
            finally
            {
                h.Free();
            }
        }

        // the camera's nodes at power-on
        private static FeatureTable Features(CameraDevice d)
        {
            FeatureTable t = new FeatureTable(d);
            long gainRaw = 100;
            t.Add("GainRaw", FeatureKind.Integer, () => gainRaw, v => { gainRaw = (long)v; d.Gain = v / 100; }, () => 100, () => 1600, 1, false);
            t.Add("ExposureTimeRaw", FeatureKind.Integer, () => Math.Round(d.ExposureUs), v => d.ExposureUs = v, () => d.ExposureMin, () => d.ExposureMax, 1, false);
            t.AddEnum("ExposureAuto", () => d.AutoExposureOnce ? 1 : 0, v => d.AutoExposureOnce = v == 1, FeatureTable.Entry("Off", 0), FeatureTable.Entry("Once", 1));
            return t;
        }
    }
}
