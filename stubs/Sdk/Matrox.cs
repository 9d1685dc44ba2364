// Stand-in for the Matrox Imaging Library (MIL) .NET SDK, namespace Matrox.MatroxImagingLibrary, which
// PelviLio's WCodeTool calls and which can't be had here. Only the members WCodeTool calls: 2-D buffers
// (MbufAlloc2d / MbufPut2d / MbufFree) and the code reader (Mcode*). A buffer holds the 8-bit grey pixels
// put into it; a code context keeps its model's code type and its controls (foreground, search angle
// range, dot joining); McodeRead hands the decoding to the NuGet package ZXing.Net and writes the read
// status and the decoded string into a result. The numbers are the ones WCodeTool passes.
using System;
using System.Collections.Generic;
using System.Text;
using ZXing;
using ZXing.Common;

namespace Matrox.MatroxImagingLibrary
{
    // a MIL object id (0 = none)
    public struct MIL_ID
    {
        private long m_nValue;

        private MIL_ID(long value)
        {
            m_nValue = value;
        }

        internal long Value
        {
            get { return m_nValue; }
        }

        public static implicit operator MIL_ID(long value)
        {
            return new MIL_ID(value);
        }

        public static explicit operator MIL_ID(IntPtr value)
        {
            return new MIL_ID(value.ToInt64());
        }

        public static bool operator ==(MIL_ID a, MIL_ID b)
        {
            return a.m_nValue == b.m_nValue;
        }

        public static bool operator !=(MIL_ID a, MIL_ID b)
        {
            return a.m_nValue != b.m_nValue;
        }

        public override bool Equals(object obj)
        {
            return obj is MIL_ID && ((MIL_ID)obj).m_nValue == m_nValue;
        }

        public override int GetHashCode()
        {
            return m_nValue.GetHashCode();
        }

        public override string ToString()
        {
            return m_nValue.ToString();
        }
    }

    // a MIL integer (sizes, control values, results)
    public struct MIL_INT
    {
        private long m_nValue;

        private MIL_INT(long value)
        {
            m_nValue = value;
        }

        internal long Value
        {
            get { return m_nValue; }
        }

        public static explicit operator MIL_INT(long value)
        {
            return new MIL_INT(value);
        }

        public static bool operator ==(MIL_INT a, MIL_INT b)
        {
            return a.m_nValue == b.m_nValue;
        }

        public static bool operator !=(MIL_INT a, MIL_INT b)
        {
            return a.m_nValue != b.m_nValue;
        }

        public override bool Equals(object obj)
        {
            return obj is MIL_INT && ((MIL_INT)obj).m_nValue == m_nValue;
        }

        public override int GetHashCode()
        {
            return m_nValue.GetHashCode();
        }

        public override string ToString()
        {
            return m_nValue.ToString();
        }
    }

    public static class MIL
    {
        public const long M_NULL = 0;
        public const long M_DEFAULT = 0x10000000L;
        public const long M_IMAGE = 0x4L;
        public const long M_PROC = 0x8L;

        // McodeModel: operation and code types
        private const long M_ADD = 0;
        private const long CODE_CODE39 = 1;
        private const long CODE_DATAMATRIX = 2;
        private const long CODE_QRCODE = 67108864;
        // McodeControl: control types and foreground values
        private const long CONTROL_FOREGROUND = 4;
        private const long CONTROL_ANGLE_DELTA_NEG = 512;
        private const long CONTROL_ANGLE_DELTA_POS = 1024;
        private const long CONTROL_DOT_SPACE = 0x8009;   // (0x8008, the dot width, is kept with the other controls)
        private const long FOREGROUND_WHITE = 128;
        private const long FOREGROUND_BLACK = 256;
        // McodeGetResult: result items
        private const long RESULT_STATUS = 549755846658L;
        private const long RESULT_STRING = 3;
        // read status
        private const long STATUS_READ_OK = 0;
        private const long STATUS_NOT_FOUND = 1;

        private class Buffer
        {
            public int Width, Height;
            public byte[] Pixels;
        }

        private class CodeContext
        {
            public BarcodeFormat? Format;
            public Dictionary<long, long> Controls = new Dictionary<long, long>();

            public long Control(long type, long defaultValue)
            {
                long value;
                return Controls.TryGetValue(type, out value) ? value : defaultValue;
            }
        }

        private class CodeResult
        {
            public long Status = STATUS_NOT_FOUND;
            public string Text = "";
        }

        private static readonly Dictionary<long, object> m_Objects = new Dictionary<long, object>();
        private static long m_nNextId = 0x1000;

        private static MIL_ID Add(MIL_ID sys, object obj)
        {
            if (sys == M_NULL)
            {
                return M_NULL;
            }
            lock (m_Objects)
            {
                long id = m_nNextId++;
                m_Objects[id] = obj;
                return id;
            }
        }

        private static T Get<T>(MIL_ID id) where T : class
        {
            lock (m_Objects)
            {
                object obj;
                T t = m_Objects.TryGetValue(id.Value, out obj) ? obj as T : null;
                if (t == null)
                {
                    throw new ArgumentException("MIL: invalid " + typeof(T).Name + " id " + id);
                }
                return t;
            }
        }

        private static void Free(MIL_ID id)
        {
            lock (m_Objects)
            {
                m_Objects.Remove(id.Value);
            }
        }

        // ---- buffers: 8-bit grey images
        public static MIL_ID MbufAlloc2d(MIL_ID SysId, MIL_INT SizeX, MIL_INT SizeY, MIL_INT Type, MIL_INT Attribute, IntPtr BufIdPtr)
        {
            // Only 8-bit image buffers are accepted here; any other type or a missing M_IMAGE
            // attribute gives M_NULL. MIL also allocates buffers of other depths. BufIdPtr is
            // ignored here, whereas MIL also writes the new id through it when it is not null.
            if (Type.Value != 8 || (Attribute.Value & M_IMAGE) == 0 || SizeX.Value <= 0 || SizeY.Value <= 0)
            {
                return M_NULL;
            }
            Buffer buf = new Buffer { Width = (int)SizeX.Value, Height = (int)SizeY.Value };
            buf.Pixels = new byte[buf.Width * buf.Height];
            return Add(SysId, buf);
        }

        public static void MbufPut2d(MIL_ID DestBufId, MIL_INT OffX, MIL_INT OffY, MIL_INT SizeX, MIL_INT SizeY, byte[] UserArray)
        {
            Buffer buf = Get<Buffer>(DestBufId);
            int x0 = (int)OffX.Value, y0 = (int)OffY.Value, w = (int)SizeX.Value, h = (int)SizeY.Value;
            for (int y = 0; y < h && y0 + y < buf.Height; y++)
            {
                Array.Copy(UserArray, y * w, buf.Pixels, (y0 + y) * buf.Width + x0, Math.Min(w, buf.Width - x0));
            }
        }

        public static void MbufFree(MIL_ID BufId)
        {
            Get<Buffer>(BufId);
            Free(BufId);
        }

        // ---- code reader
        public static void McodeAlloc(MIL_ID SysId, long ContextType, long ControlFlag, ref MIL_ID CodeContextIdPtr)
        {
            CodeContextIdPtr = Add(SysId, new CodeContext());
        }

        public static void McodeAllocResult(MIL_ID SysId, long ControlFlag, ref MIL_ID CodeResultIdPtr)
        {
            CodeResultIdPtr = Add(SysId, new CodeResult());
        }

        public static void McodeModel(MIL_ID CodeContextId, long Operation, long CodeType, MIL_INT ModelIndex, long ControlFlag, IntPtr ModelIdPtr)
        {
            CodeContext ctx = Get<CodeContext>(CodeContextId);
            if (Operation != M_ADD)
            {
                throw new ArgumentException("MIL: McodeModel operation " + Operation);
            }
            // Each call overwrites the single Format, so a second M_ADD replaces the first code
            // type. In MIL, M_ADD adds a further model to the context, so one context can hold
            // several code types.
            if (CodeType == CODE_CODE39)
            {
                ctx.Format = BarcodeFormat.CODE_39;
            }
            else if (CodeType == CODE_DATAMATRIX)
            {
                ctx.Format = BarcodeFormat.DATA_MATRIX;
            }
            else if (CodeType == CODE_QRCODE)
            {
                ctx.Format = BarcodeFormat.QR_CODE;
            }
            else
            {
                throw new ArgumentException("MIL: McodeModel code type " + CodeType);
            }
        }

        public static void McodeControl(MIL_ID CodeId, long ControlType, MIL_INT ControlValue)
        {
            Get<CodeContext>(CodeId).Controls[ControlType] = ControlValue.Value;
        }

        public static void McodeRead(MIL_ID CodeContextId, MIL_ID SrcImageBufId, MIL_ID CodeResultId)
        {
            CodeContext ctx = Get<CodeContext>(CodeContextId);
            Buffer buf = Get<Buffer>(SrcImageBufId);
            CodeResult res = Get<CodeResult>(CodeResultId);
            res.Status = STATUS_NOT_FOUND;
            res.Text = "";
            if (ctx.Format == null)
            {
                return;
            }

            // the reader searches dark codes on light; a white code is read inverted, "any" both ways
            long foreground = ctx.Control(CONTROL_FOREGROUND, FOREGROUND_BLACK);
            List<byte[]> tries = new List<byte[]>();
            if (foreground != FOREGROUND_WHITE)
            {
                tries.Add(buf.Pixels);
            }
            if (foreground != FOREGROUND_BLACK)
            {
                byte[] inv = new byte[buf.Pixels.Length];
                for (int i = 0; i < inv.Length; i++)
                {
                    inv[i] = (byte)(255 - buf.Pixels[i]);
                }
                tries.Add(inv);
            }

            // a search angle range of 90 degrees or more lets the reader turn the image
            BarcodeReaderGeneric reader = new BarcodeReaderGeneric();
            reader.AutoRotate = Math.Max(ctx.Control(CONTROL_ANGLE_DELTA_NEG, 0), ctx.Control(CONTROL_ANGLE_DELTA_POS, 0)) >= 90;
            reader.Options.PossibleFormats = new List<BarcodeFormat> { ctx.Format.Value };

            long space = ctx.Control(CONTROL_DOT_SPACE, 0);
            foreach (byte[] pixels in tries)
            {
                byte[] grey = pixels;
                if (space > 0)
                {
                    // dot-printed code: join dots up to the component space apart (grey closing of the dark dots)
                    int r = (int)((space + 1) / 2);
                    grey = Filter(Filter(grey, buf.Width, buf.Height, r, false), buf.Width, buf.Height, r, true);
                }
                Result found = reader.Decode(new RGBLuminanceSource(grey, buf.Width, buf.Height, RGBLuminanceSource.BitmapFormat.Gray8));
                if (found != null)
                {
                    res.Status = STATUS_READ_OK;
                    res.Text = found.Text;
                    return;
                }
            }
        }

        // square min (bMax false) or max filter of radius r, done along rows then columns
        private static byte[] Filter(byte[] src, int w, int h, int r, bool bMax)
        {
            byte[] tmp = new byte[src.Length], dst = new byte[src.Length];
            for (int pass = 0; pass < 2; pass++)
            {
                byte[] from = pass == 0 ? src : tmp, to = pass == 0 ? tmp : dst;
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        byte v = from[y * w + x];
                        for (int k = -r; k <= r; k++)
                        {
                            int xx = pass == 0 ? x + k : x, yy = pass == 0 ? y : y + k;
                            if (xx < 0 || yy < 0 || xx >= w || yy >= h)
                            {
                                continue;
                            }
                            byte u = from[yy * w + xx];
                            v = bMax ? Math.Max(v, u) : Math.Min(v, u);
                        }
                        to[y * w + x] = v;
                    }
                }
            }
            return dst;
        }

        public static void McodeGetResult(MIL_ID CodeResultId, long ResultType, ref MIL_INT ResultArrayPtr)
        {
            CodeResult res = Get<CodeResult>(CodeResultId);
            if (ResultType != RESULT_STATUS)
            {
                throw new ArgumentException("MIL: McodeGetResult number result " + ResultType);
            }
            ResultArrayPtr = (MIL_INT)res.Status;
        }

        public static void McodeGetResult(MIL_ID CodeResultId, long ResultType, StringBuilder ResultArrayPtr)
        {
            CodeResult res = Get<CodeResult>(CodeResultId);
            if (ResultType != RESULT_STRING)
            {
                throw new ArgumentException("MIL: McodeGetResult string result " + ResultType);
            }
            ResultArrayPtr.Clear();
            ResultArrayPtr.Append(res.Text);
        }

        // frees a code context or a code result
        public static void McodeFree(MIL_ID CodeId)
        {
            Get<object>(CodeId);
            Free(CodeId);
        }
    }
}
