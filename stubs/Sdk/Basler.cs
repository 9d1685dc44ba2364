// Stand-in for the Basler pylon .NET SDK (namespace Basler.Pylon), which PelviLio's QilCameraBasler calls to
// drive a Basler camera and which can't be had here. Only the members QilCameraBasler calls. It has one
// camera (CameraDevice.cs): a 2448 x 2048 Mono8 sensor that one Camera at a time can open (a second one gets
// an exception, as for a camera taken by another program). Parameters keep what is set, with their
// min/max/increment (width and height limited by the offsets, size and offsets not writable while
// grabbing), and throw on a value out of range or a wrong enum entry; ExposureTimeAbs is in microseconds,
// GainRaw 0..255 multiplies the grey values by 1 + GainRaw / 32. While grabbing, the stream grabber raises
// ImageGrabbed on its own thread with each frame of Width x Height bytes in PixelData.
using System;
using PelviLio.Sdk.Stubs;

namespace Basler.Pylon
{
    public enum IntegerValueCorrection
    {
        Nearest
    }

    public enum GrabStrategy
    {
        OneByOne
    }

    public enum GrabLoop
    {
        ProvidedByStreamGrabber
    }

    public class IntegerName
    {
        public readonly string Name;

        public IntegerName(string name)
        {
            Name = name;
        }
    }

    public class FloatName
    {
        public readonly string Name;

        public FloatName(string name)
        {
            Name = name;
        }
    }

    public class BooleanName
    {
        public readonly string Name;

        public BooleanName(string name)
        {
            Name = name;
        }
    }

    public class EnumName
    {
        public readonly string Name;

        public EnumName(string name)
        {
            Name = name;
        }
    }

    public static class PLCamera
    {
        public sealed class AcquisitionModeEnum : EnumName
        {
            public readonly string Continuous = "Continuous";

            public AcquisitionModeEnum() : base("AcquisitionMode")
            {
            }
        }

        public sealed class GainAutoEnum : EnumName
        {
            public readonly string Off = "Off";

            public GainAutoEnum() : base("GainAuto")
            {
            }
        }

        public static readonly IntegerName OffsetX = new IntegerName("OffsetX");
        public static readonly IntegerName OffsetY = new IntegerName("OffsetY");
        public static readonly IntegerName Width = new IntegerName("Width");
        public static readonly IntegerName Height = new IntegerName("Height");
        public static readonly IntegerName GainRaw = new IntegerName("GainRaw");
        public static readonly BooleanName GammaEnable = new BooleanName("GammaEnable");
        public static readonly BooleanName AcquisitionFrameRateEnable = new BooleanName("AcquisitionFrameRateEnable");
        public static readonly BooleanName ReverseX = new BooleanName("ReverseX");
        public static readonly BooleanName ReverseY = new BooleanName("ReverseY");
        public static readonly FloatName Gamma = new FloatName("Gamma");
        public static readonly FloatName ExposureTimeAbs = new FloatName("ExposureTimeAbs");
        public static readonly FloatName AcquisitionFrameRateAbs = new FloatName("AcquisitionFrameRateAbs");
        public static readonly EnumName ExposureAuto = new EnumName("ExposureAuto");
        public static readonly AcquisitionModeEnum AcquisitionMode = new AcquisitionModeEnum();
        public static readonly GainAutoEnum GainAuto = new GainAutoEnum();
    }

    internal static class Pylon
    {
        // the one camera attached
        internal static readonly CameraDevice Device = new CameraDevice("Basler 2448x2048 Mono", "40000001", 2448, 2048, 20, 100, 1000000, 10000);

        internal static void Check(FeatureStatus st, string name, object value)
        {
            switch (st)
            {
                case FeatureStatus.Ok:
                    return;
                case FeatureStatus.NotFound:
                case FeatureStatus.WrongKind:
                    throw new InvalidOperationException("Node '" + name + "' not existing.");
                case FeatureStatus.NotWritable:
                    throw new InvalidOperationException("Node '" + name + "' is not writable.");
                default:
                    throw new ArgumentOutOfRangeException(name, value, "Value out of range for node '" + name + "'.");
            }
        }

        // the camera's features at power-on
        internal static FeatureTable Features(CameraDevice d)
        {
            FeatureTable t = new FeatureTable(d);
            long gainRaw = 0;
            bool gammaEnable = false;
            double gamma = 1;
            int acquisitionMode = 0;
            int gainAuto = 0;
            t.Add("OffsetX", FeatureKind.Integer, () => d.OffsetX, v => d.OffsetX = (int)v, () => 0, () => d.SensorWidth - d.Width, 1, true);
            t.Add("OffsetY", FeatureKind.Integer, () => d.OffsetY, v => d.OffsetY = (int)v, () => 0, () => d.SensorHeight - d.Height, 1, true);
            t.Add("Width", FeatureKind.Integer, () => d.Width, v => d.Width = (int)v, () => 16, () => d.SensorWidth - d.OffsetX, 1, true);
            t.Add("Height", FeatureKind.Integer, () => d.Height, v => d.Height = (int)v, () => 16, () => d.SensorHeight - d.OffsetY, 1, true);
            t.Add("GainRaw", FeatureKind.Integer, () => gainRaw, v => { gainRaw = (long)v; d.Gain = 1 + gainRaw / 32.0; }, () => 0, () => 255, 1, false);
            t.AddBool("GammaEnable", () => gammaEnable, v => gammaEnable = v);
            t.Add("Gamma", FeatureKind.Float, () => gamma, v => gamma = v, () => 0, () => 4, 0, false);
            t.Add("ExposureTimeAbs", FeatureKind.Float, () => d.ExposureUs, v => d.ExposureUs = v, () => d.ExposureMin, () => d.ExposureMax, 0, false);
            t.AddBool("AcquisitionFrameRateEnable", () => d.FrameRateEnable, v => d.FrameRateEnable = v);
            t.Add("AcquisitionFrameRateAbs", FeatureKind.Float, () => d.FrameRate, v => d.FrameRate = v, () => 0.1, () => 1000, 0, false);
            t.AddBool("ReverseX", () => d.ReverseX, v => d.ReverseX = v);
            t.AddBool("ReverseY", () => d.ReverseY, v => d.ReverseY = v);
            t.AddEnum("ExposureAuto", () => d.AutoExposureOnce ? 1 : 0, v => d.AutoExposureOnce = v == 1, FeatureTable.Entry("Off", 0), FeatureTable.Entry("Once", 1));
            t.AddEnum("GainAuto", () => gainAuto, v => gainAuto = v, FeatureTable.Entry("Off", 0));
            t.AddEnum("AcquisitionMode", () => acquisitionMode, v => acquisitionMode = v, FeatureTable.Entry("Continuous", 0)).LockedWhileGrabbing = true;
            return t;
        }
    }

    public sealed class IntegerParameter
    {
        private readonly FeatureTable m_table;
        private readonly string m_name;

        internal IntegerParameter(FeatureTable table, string name)
        {
            m_table = table;
            m_name = name;
        }

        public bool TrySetToMinimum()
        {
            double min, max, inc;
            return m_table.Range(m_name, FeatureKind.Integer, out min, out max, out inc) == FeatureStatus.Ok
                && m_table.Set(m_name, FeatureKind.Integer, min) == FeatureStatus.Ok;
        }

        // Nearest: to the nearest value the range and increment allow
        public void SetValue(long value, IntegerValueCorrection correction)
        {
            double min, max, inc;
            Pylon.Check(m_table.Range(m_name, FeatureKind.Integer, out min, out max, out inc), m_name, value);
            double v = Math.Min(max, Math.Max(min, value));
            if (inc > 0)
            {
                v = min + Math.Round((v - min) / inc) * inc;
                if (v > max)
                {
                    v -= inc;
                }
            }
            SetValue((long)v);
        }

        public void SetValue(long value)
        {
            Pylon.Check(m_table.Set(m_name, FeatureKind.Integer, value), m_name, value);
        }

        public long GetValue()
        {
            double v;
            Pylon.Check(m_table.Get(m_name, FeatureKind.Integer, out v), m_name, null);
            return (long)v;
        }
    }

    public sealed class FloatParameter
    {
        private readonly FeatureTable m_table;
        private readonly string m_name;

        internal FloatParameter(FeatureTable table, string name)
        {
            m_table = table;
            m_name = name;
        }

        public void SetValue(double value)
        {
            Pylon.Check(m_table.Set(m_name, FeatureKind.Float, value), m_name, value);
        }

        public double GetValue()
        {
            double v;
            Pylon.Check(m_table.Get(m_name, FeatureKind.Float, out v), m_name, null);
            return v;
        }
    }

    public sealed class BooleanParameter
    {
        private readonly FeatureTable m_table;
        private readonly string m_name;

        internal BooleanParameter(FeatureTable table, string name)
        {
            m_table = table;
            m_name = name;
        }

        public void SetValue(bool value)
        {
            Pylon.Check(m_table.Set(m_name, FeatureKind.Boolean, value ? 1 : 0), m_name, value);
        }

        public bool GetValue()
        {
            double v;
            Pylon.Check(m_table.Get(m_name, FeatureKind.Boolean, out v), m_name, null);
            return v != 0;
        }
    }

    public sealed class EnumParameter
    {
        private readonly FeatureTable m_table;
        private readonly string m_name;

        internal EnumParameter(FeatureTable table, string name)
        {
            m_table = table;
            m_name = name;
        }

        public void SetValue(string value)
        {
            Pylon.Check(m_table.SetEntry(m_name, value), m_name, value);
        }

        public bool TrySetValue(string value)
        {
            return m_table.SetEntry(m_name, value) == FeatureStatus.Ok;
        }

        public string GetValue()
        {
            string entry;
            Pylon.Check(m_table.GetEntry(m_name, out entry), m_name, null);
            return entry;
        }
    }

    public sealed class ParameterCollection
    {
        private readonly Camera m_camera;

        internal ParameterCollection(Camera camera)
        {
            m_camera = camera;
        }

        public IntegerParameter this[IntegerName name]
        {
            get { return new IntegerParameter(m_camera.Features(), name.Name); }
        }

        public FloatParameter this[FloatName name]
        {
            get { return new FloatParameter(m_camera.Features(), name.Name); }
        }

        public BooleanParameter this[BooleanName name]
        {
            get { return new BooleanParameter(m_camera.Features(), name.Name); }
        }

        public EnumParameter this[EnumName name]
        {
            get { return new EnumParameter(m_camera.Features(), name.Name); }
        }
    }

    public interface IGrabResult
    {
        bool IsValid { get; }
        object PixelData { get; }
        uint ErrorCode { get; }
        string ErrorDescription { get; }
    }

    internal sealed class GrabResult : IGrabResult
    {
        private readonly byte[] m_pixels;

        internal GrabResult(byte[] pixels)
        {
            m_pixels = pixels;
        }

        public bool IsValid
        {
            get { return m_pixels != null; }
        }

        public object PixelData
        {
            get { return m_pixels; }
        }

        /// <summary>
        /// Always 0, with an empty description, in this stub; pylon instead gives the error code
        /// and text of a grab that failed.
        /// </summary>
        public uint ErrorCode
        {
            get { return 0; }
        }

        public string ErrorDescription
        {
            get { return ""; }
        }
    }

    public sealed class ImageGrabbedEventArgs : EventArgs
    {
        private readonly IGrabResult m_result;

        internal ImageGrabbedEventArgs(IGrabResult result)
        {
            m_result = result;
        }

        public IGrabResult GrabResult
        {
            get { return m_result; }
        }

        // the result handed to the event is the grabber's own buffer, not a clone: nothing to give back
        public void DisposeGrabResultIfClone()
        {
        }
    }

    public sealed class StreamGrabber
    {
        private const int BUFFER_COUNT = 10;
        private readonly Camera m_camera;

        public event EventHandler<ImageGrabbedEventArgs> ImageGrabbed;

        internal StreamGrabber(Camera camera)
        {
            m_camera = camera;
        }

        /// <summary>
        /// Both arguments are ignored in this stub, and frames always arrive through ImageGrabbed
        /// on the stub's own thread. Pylon runs its grab loop thread only for
        /// GrabLoop.ProvidedByStreamGrabber and leaves retrieval to the caller with
        /// GrabLoop.ProvidedByUser.
        /// </summary>
        public void Start(GrabStrategy strategy, GrabLoop grabLoop)
        {
            FeatureTable t = m_camera.Features();
            if (!t.Device.Start(BUFFER_COUNT, OnFrame))
            {
                throw new InvalidOperationException("The stream grabber is already grabbing.");
            }
        }

        public void Stop()
        {
            if (m_camera.IsOpen)
            {
                Pylon.Device.Stop();
            }
        }

        private void OnFrame(byte[] pixels, int width, int height)
        {
            EventHandler<ImageGrabbedEventArgs> handler = ImageGrabbed;
            if (handler != null)
            {
                handler(m_camera, new ImageGrabbedEventArgs(new GrabResult(pixels)));
            }
        }
    }

    public class Camera : IDisposable
    {
        private readonly CameraDevice m_device;
        private FeatureTable m_features;
        private readonly ParameterCollection m_parameters;
        private readonly StreamGrabber m_grabber;

        // the first camera found
        public Camera()
        {
            m_device = Pylon.Device;
            m_parameters = new ParameterCollection(this);
            m_grabber = new StreamGrabber(this);
        }

        public bool IsOpen
        {
            get { return m_device.IsOpenBy(this); }
        }

        public ParameterCollection Parameters
        {
            get { return m_parameters; }
        }

        public StreamGrabber StreamGrabber
        {
            get { return m_grabber; }
        }

        public Camera Open()
        {
            if (IsOpen)
            {
                return this;
            }
            if (!m_device.Open(this))
            {
                throw new InvalidOperationException("The device " + m_device.Model + " (" + m_device.SerialNumber + ") is controlled by another application.");
            }
            m_features = Pylon.Features(m_device);
            return this;
        }

        public void Close()
        {
            m_device.Close(this);
            m_features = null;
        }

        public void Dispose()
        {
            Close();
        }

        internal FeatureTable Features()
        {
            FeatureTable t = m_features;
            if (t == null || !IsOpen)
            {
                throw new InvalidOperationException("The camera is not open.");
            }
            return t;
        }
    }
}
