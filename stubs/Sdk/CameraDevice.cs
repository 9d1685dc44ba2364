// Shared part of the camera SDK stand-ins Basler.cs (Basler.Pylon), Hikvision.cs (MvCamCtrl.NET) and
// Jai.cs (Jai_FactoryDotNET): those SDKs drive real cameras, which can't be had here. Each of them has one
// CameraDevice, a plain Mono8 camera: a sensor of fixed size that one owner at a time can open, each open
// starting from the camera's power-on settings. The SDK layers keep their own feature names in a
// FeatureTable (value, min, max, increment, entries, writable or not while grabbing) over the device's
// settings. While grabbing, a thread makes a frame of the configured size (AOI, binning, reverse X/Y) every
// frame period: a gradient moving by 4 grey levels a frame, brightened by exposure and gain, handed to the
// SDK layer in one of a ring of buffers. "Once" auto exposure sets the exposure that would have brought the
// mean grey of the next frame begun to 128 and ends.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace PelviLio.Sdk.Stubs
{
    internal sealed class CameraDevice
    {
        private const double TARGET_GREY = 128;

        private readonly object m_lock = new object();
        private object m_owner;
        private Thread m_grab;
        private bool m_bStop;
        private int m_nFrame;
        private int m_nBuffers;
        private Action<byte[], int, int> m_onFrame;

        public readonly string Model;
        public readonly string SerialNumber;
        public readonly int SensorWidth;
        public readonly int SensorHeight;
        public readonly double MaxFps;
        public readonly double ExposureMin;
        public readonly double ExposureMax;
        public readonly double ExposureDefault;

        // the settings the frames are made with (under Sync); Open sets their power-on values
        public int Width, Height, OffsetX, OffsetY, BinningX, BinningY;
        public bool ReverseX, ReverseY, Triggered, FrameRateEnable, AutoExposureOnce;
        public double ExposureUs, Gain, FrameRate;

        public CameraDevice(string model, string serial, int sensorWidth, int sensorHeight, double maxFps, double exposureMin, double exposureMax, double exposureDefault)
        {
            Model = model;
            SerialNumber = serial;
            SensorWidth = sensorWidth;
            SensorHeight = sensorHeight;
            MaxFps = maxFps;
            ExposureMin = exposureMin;
            ExposureMax = exposureMax;
            ExposureDefault = exposureDefault;
        }

        public object Sync
        {
            get { return m_lock; }
        }

        // false when another owner has the camera open
        public bool Open(object owner)
        {
            lock (m_lock)
            {
                if (m_owner != null && m_owner != owner)
                {
                    return false;
                }
                m_owner = owner;
                Width = SensorWidth;
                Height = SensorHeight;
                OffsetX = OffsetY = 0;
                BinningX = BinningY = 1;
                ReverseX = ReverseY = Triggered = FrameRateEnable = AutoExposureOnce = false;
                ExposureUs = ExposureDefault;
                Gain = 1;
                FrameRate = MaxFps;
                return true;
            }
        }

        public void Close(object owner)
        {
            if (!IsOpenBy(owner))
            {
                return;
            }
            Stop();
            lock (m_lock)
            {
                m_owner = null;
            }
        }

        public bool IsOpenBy(object owner)
        {
            lock (m_lock)
            {
                return owner != null && m_owner == owner;
            }
        }

        public bool Grabbing
        {
            get
            {
                lock (m_lock)
                {
                    return m_grab != null;
                }
            }
        }

        // frames to onFrame(buffer, width, height) from the grab thread until Stop
        public bool Start(int nBuffers, Action<byte[], int, int> onFrame)
        {
            lock (m_lock)
            {
                if (m_owner == null || m_grab != null)
                {
                    return false;
                }
                m_bStop = false;
                m_nBuffers = Math.Max(1, nBuffers);
                m_onFrame = onFrame;
                m_grab = new Thread(GrabLoop);
                m_grab.IsBackground = true;
                m_grab.Name = Model + " grab";
                m_grab.Start();
                return true;
            }
        }

        public void Stop()
        {
            Thread grab;
            lock (m_lock)
            {
                grab = m_grab;
                m_bStop = true;
                Monitor.PulseAll(m_lock);
            }
            if (grab != null && grab != Thread.CurrentThread)
            {
                grab.Join();
            }
            lock (m_lock)
            {
                if (m_grab == grab)
                {
                    m_grab = null;
                }
            }
        }

        private void GrabLoop()
        {
            byte[][] ring = new byte[m_nBuffers][];
            int nNext = 0;
            Stopwatch clock = Stopwatch.StartNew();
            double dDue = 0;
            while (true)
            {
                int w, h, ox, oy, bx, by, t;
                bool rx, ry, bAuto;
                double bright, exposure;
                lock (m_lock)
                {
                    double now = clock.Elapsed.TotalMilliseconds;
                    if (!m_bStop && now < dDue)
                    {
                        Monitor.Wait(m_lock, (int)Math.Ceiling(dDue - now));
                        continue;
                    }
                    if (m_bStop)
                    {
                        return;
                    }
                    double fps = FrameRateEnable && FrameRate < MaxFps ? FrameRate : MaxFps;
                    dDue = Math.Max(dDue, now) + Math.Max(1000.0 / fps, ExposureUs / 1000.0);
                    if (Triggered)
                    {
                        continue;   // waits for a trigger signal, which no line brings here
                    }
                    w = Width;
                    h = Height;
                    ox = OffsetX;
                    oy = OffsetY;
                    bx = BinningX;
                    by = BinningY;
                    rx = ReverseX;
                    ry = ReverseY;
                    exposure = ExposureUs;
                    bright = exposure / ExposureDefault * Gain;
                    bAuto = AutoExposureOnce;
                    t = m_nFrame++;
                }
                byte[] buf = ring[nNext];
                if (buf == null || buf.Length != w * h)
                {
                    buf = ring[nNext] = new byte[w * h];
                }
                nNext = (nNext + 1) % ring.Length;
                Fill(buf, w, h, ox, oy, bx, by, rx, ry, bright, t);
                lock (m_lock)
                {
                    if (bAuto && AutoExposureOnce)
                    {
                        double mean = Mean(buf);
                        ExposureUs = Math.Min(ExposureMax, Math.Max(ExposureMin, mean > 0 ? exposure * TARGET_GREY / mean : ExposureMax));
                        AutoExposureOnce = false;
                    }
                }
                m_onFrame(buf, w, h);
            }
        }

        // the gradient at sensor pixel (x, y) (binned pixels read the first of theirs) of frame t is (x / 8 + y / 16 + 4 t) mod 256, times the brightness
        private static void Fill(byte[] buf, int w, int h, int ox, int oy, int bx, int by, bool rx, bool ry, double bright, int t)
        {
            byte[] lut = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                lut[i] = (byte)Math.Min(255, Math.Round(i * bright));
            }
            int[] col = new int[w];
            for (int x = 0; x < w; x++)
            {
                col[x] = (ox + (rx ? w - 1 - x : x)) * bx / 8;
            }
            for (int y = 0; y < h; y++)
            {
                int row = (oy + (ry ? h - 1 - y : y)) * by / 16 + 4 * t;
                int at = y * w;
                for (int x = 0; x < w; x++)
                {
                    buf[at + x] = lut[(col[x] + row) & 255];
                }
            }
        }

        private static double Mean(byte[] buf)
        {
            long sum = 0;
            int n = 0;
            for (int i = 0; i < buf.Length; i += 7)
            {
                sum += buf[i];
                n++;
            }
            return n == 0 ? 0 : (double)sum / n;
        }
    }

    internal enum FeatureKind
    {
        Integer,
        Float,
        Boolean,
        Enumeration
    }

    internal enum FeatureStatus
    {
        Ok,
        NotFound,
        WrongKind,
        OutOfRange,
        NotWritable
    }

    internal sealed class Feature
    {
        public string Name;
        public FeatureKind Kind;
        public Func<double> Get;
        public Action<double> Set;   // null: read only
        public Func<double> Min;
        public Func<double> Max;
        public double Inc;
        public bool LockedWhileGrabbing;
        public KeyValuePair<string, int>[] Entries;
    }

    // the features of one open camera, over its device's settings; values of their own live in the closures
    internal sealed class FeatureTable
    {
        private readonly CameraDevice m_device;
        private readonly Dictionary<string, Feature> m_features = new Dictionary<string, Feature>();

        public FeatureTable(CameraDevice device)
        {
            m_device = device;
        }

        public CameraDevice Device
        {
            get { return m_device; }
        }

        public void Add(string name, FeatureKind kind, Func<double> get, Action<double> set, Func<double> min, Func<double> max, double inc, bool lockedWhileGrabbing)
        {
            Feature f = new Feature();
            f.Name = name;
            f.Kind = kind;
            f.Get = get;
            f.Set = set;
            f.Min = min;
            f.Max = max;
            f.Inc = inc;
            f.LockedWhileGrabbing = lockedWhileGrabbing;
            m_features[name] = f;
        }

        public void AddBool(string name, Func<bool> get, Action<bool> set)
        {
            Add(name, FeatureKind.Boolean, () => get() ? 1 : 0, v => set(v != 0), () => 0, () => 1, 1, false);
        }

        public Feature AddEnum(string name, Func<int> get, Action<int> set, params KeyValuePair<string, int>[] entries)
        {
            Add(name, FeatureKind.Enumeration, () => get(), v => set((int)v), null, null, 0, false);
            m_features[name].Entries = entries;
            return m_features[name];
        }

        public static KeyValuePair<string, int> Entry(string name, int value)
        {
            return new KeyValuePair<string, int>(name, value);
        }

        public FeatureStatus Find(string name, FeatureKind kind, out Feature f)
        {
            if (name == null || !m_features.TryGetValue(name, out f))
            {
                f = null;
                return FeatureStatus.NotFound;
            }
            return f.Kind == kind ? FeatureStatus.Ok : FeatureStatus.WrongKind;
        }

        public FeatureStatus Get(string name, FeatureKind kind, out double value)
        {
            value = 0;
            Feature f;
            FeatureStatus st = Find(name, kind, out f);
            if (st != FeatureStatus.Ok)
            {
                return st;
            }
            lock (m_device.Sync)
            {
                value = f.Get();
            }
            return FeatureStatus.Ok;
        }

        public FeatureStatus Range(string name, FeatureKind kind, out double min, out double max, out double inc)
        {
            min = max = inc = 0;
            Feature f;
            FeatureStatus st = Find(name, kind, out f);
            if (st != FeatureStatus.Ok || f.Min == null)
            {
                return st == FeatureStatus.Ok ? FeatureStatus.WrongKind : st;
            }
            lock (m_device.Sync)
            {
                min = f.Min();
                max = f.Max();
                inc = f.Inc;
            }
            return FeatureStatus.Ok;
        }

        public FeatureStatus Set(string name, FeatureKind kind, double value)
        {
            Feature f;
            FeatureStatus st = Find(name, kind, out f);
            if (st != FeatureStatus.Ok)
            {
                return st;
            }
            if (f.Set == null || (f.LockedWhileGrabbing && m_device.Grabbing))
            {
                return FeatureStatus.NotWritable;
            }
            lock (m_device.Sync)
            {
                if (f.Entries != null)
                {
                    if (Array.FindIndex(f.Entries, e => e.Value == value) < 0)
                    {
                        return FeatureStatus.OutOfRange;
                    }
                }
                else if (value < f.Min() || value > f.Max() || (f.Inc > 0 && Math.IEEERemainder(value - f.Min(), f.Inc) != 0))
                {
                    return FeatureStatus.OutOfRange;
                }
                f.Set(value);
            }
            return FeatureStatus.Ok;
        }

        public FeatureStatus GetEntry(string name, out string entry)
        {
            entry = null;
            double value;
            FeatureStatus st = Get(name, FeatureKind.Enumeration, out value);
            if (st != FeatureStatus.Ok)
            {
                return st;
            }
            Feature f = m_features[name];
            int i = Array.FindIndex(f.Entries, e => e.Value == value);
            entry = i >= 0 ? f.Entries[i].Key : null;
            return FeatureStatus.Ok;
        }

        public FeatureStatus SetEntry(string name, string entry)
        {
            Feature f;
            FeatureStatus st = Find(name, FeatureKind.Enumeration, out f);
            if (st != FeatureStatus.Ok)
            {
                return st;
            }
            int i = Array.FindIndex(f.Entries, e => e.Key == entry);
            return i < 0 ? FeatureStatus.OutOfRange : Set(name, FeatureKind.Enumeration, f.Entries[i].Value);
        }
    }
}
