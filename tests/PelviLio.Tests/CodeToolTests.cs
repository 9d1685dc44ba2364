/*
 * Tests WCodeTool, a barcode reader over QIL images. Each test draws ZXing-encoded codes into a
 * raw pixel buffer and hands it to QIL as an image. It then sets the tool's source image, RECT,
 * CODETYPE and FOREGROUND, calls Run, and checks CODEDATA and ERR. The tests cover reading only
 * inside RECT, reporting a failed read, point mode for dot-printed codes, and an INI round trip of
 * every setting. Run is only called inside a BehindLicence block, and each test frees the images
 * it created at the end.
 */
using System;
using System.IO;
using LorroviaTool;
using PelviLio;
using PelviLio.Extend_Evnora;
using Xunit;
using ZXing;
using ZXing.Common;

namespace PelviLio.Tests
{
    /// <summary>
    /// Being in the "QIL" xUnit collection keeps these tests from running in parallel with other
    /// QIL test classes.
    /// </summary>
    [Collection("QIL")]
    public class CodeToolTests : TempFolderTest
    {
        // a W x H QIL image (8 or 24 bits) of background grey, with each code drawn (ZXing's writer) at its x, y
        private static QIL_ID Image(int W, int H, int bits, bool whiteOnBlack, params Tuple<BarcodeFormat, string, int, int, int>[] codes)
        {
            // ch is bytes per pixel (1 or 3) and scan rounds each row up to a multiple of 4 bytes.
            // For example, W = 201 at 8 bits gives scan 204, while W = 420 at 24 bits gives 1260,
            // which needs no padding.
            int ch = bits / 8, scan = (W * ch + 3) & ~3;
            byte fg = whiteOnBlack ? (byte)255 : (byte)0, bg = (byte)(255 - fg);
            byte[] px = new byte[scan * H];
            // Only the W*ch visible bytes of each row get the background; the row's padding bytes
            // stay 0.
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W * ch; x++)
                    px[y * scan + x] = bg;
            foreach (var c in codes)
            {
                // The matrix is copied at offset (Item3, Item4) with no clipping, so every code
                // must be placed so that its matrix fits inside W x H, or the index runs past the
                // buffer.
                BitMatrix m = new MultiFormatWriter().encode(c.Item2, c.Item1, c.Item5, c.Item5 / 2);
                for (int y = 0; y < m.Height; y++)
                    for (int x = 0; x < m.Width; x++)
                        for (int k = 0; k < ch; k++)
                            px[(c.Item4 + y) * scan + (c.Item3 + x) * ch + k] = m[x, y] ? fg : bg;
            }
            QIL_ID id = new QIL_ID();
            // The padded buffer goes to QIL; if creation fails the assertion stops the test at
            // once. The caller owns the returned ID and frees it.
            Assert.Equal(QilDll.QIL_ERR.Q_ERR_SUCCESS, QilDll.QIL_CreateImage(W, H, bits, px, ref id));
            return id;
        }

        /// <summary>
        /// Only the four properties these tests vary are set; every other WCodeTool setting keeps
        /// its default.
        /// </summary>
        private static WCodeTool Tool(QIL_ID img, QilDll.QIL_RECT rect, MILCODE_TYPE type, MILCODE_FOREGROUNDCOLOR fg)
        {
            WCodeTool tool = new WCodeTool();
            tool.SOURCEIMAGE = img;
            tool.RECT = rect;
            tool.CODETYPE = type;
            tool.FOREGROUND = fg;
            return tool;
        }

        private static QilDll.QIL_RECT Rect(int x, int y, int w, int h)
        {
            // All four fields are assigned before the struct is returned, as C# requires of a
            // local struct.
            QilDll.QIL_RECT r;
            r.x = x; r.y = y; r.w = w; r.h = h;
            return r;
        }

        // two codes of the type side by side; RECT holds the right one, so only its text may come back
        [Theory]
        [InlineData(MILCODE_TYPE.QRCODE, BarcodeFormat.QR_CODE, 24, false, MILCODE_FOREGROUNDCOLOR.BLACK)]
        [InlineData(MILCODE_TYPE.DATAMATRIX, BarcodeFormat.DATA_MATRIX, 8, true, MILCODE_FOREGROUNDCOLOR.WHITE)]
        [InlineData(MILCODE_TYPE.CODE39, BarcodeFormat.CODE_39, 8, true, MILCODE_FOREGROUNDCOLOR.ANY)]
        public void RunReadsTheCodeInsideRect(MILCODE_TYPE type, BarcodeFormat format, int bits, bool whiteOnBlack, MILCODE_FOREGROUNDCOLOR fg)
        {
            using (new BehindLicence())
            {
                // The left code starts at x 10 and the right one at x 220, both 180 wide, leaving
                // the gap that the rectangles below are placed around.
                QIL_ID img = Image(420, 150, bits, whiteOnBlack,
                    Tuple.Create(format, "LEFT-7", 10, 20, 180),
                    Tuple.Create(format, "PELVI-42", 220, 30, 180));
                // This rectangle covers x 210 to 411, so it starts past the left code and holds
                // only the right one.
                WCodeTool tool = Tool(img, Rect(210, 10, 202, 130), type, fg);
                // The assertion after Run expects no QIL image created since this mark to still be
                // alive.
                long mark = QilDllTests.HandleMark();
                tool.Run();
                Assert.Equal(0, QilDllTests.LiveImagesSince(mark));
                Assert.Null(tool.ERR);
                Assert.Equal("PELVI-42", tool.CODEDATA);

                // Changing RECT on the same tool takes effect on the next Run: x 0 to 203 covers
                // the left code and ends before x 220.
                tool.RECT = Rect(0, 0, 204, 150);
                tool.Run();
                Assert.Equal("LEFT-7", tool.CODEDATA);
                tool.Dispose();
                QilDll.QIL_FreeImage(img);
            }
        }

        // a white code with FOREGROUND BLACK, and a blank image: nothing is read
        [Fact]
        public void RunReportsNothingRead()
        {
            using (new BehindLicence())
            {
                // The QR code is drawn white on black, but the tool is told the foreground is
                // BLACK.
                QIL_ID img = Image(200, 120, 8, true, Tuple.Create(BarcodeFormat.QR_CODE, "NOT-READ", 10, 10, 100));
                WCodeTool tool = Tool(img, Rect(0, 0, 200, 120), MILCODE_TYPE.QRCODE, MILCODE_FOREGROUNDCOLOR.BLACK);
                tool.Run();
                Assert.Null(tool.CODEDATA);
                // A failed read leaves CODEDATA null and puts the status into ERR as "STATUS:"
                // plus a number; "STATUS:0" is excluded, so the number must be nonzero.
                Assert.StartsWith("STATUS:", tool.ERR);
                Assert.NotEqual("STATUS:0", tool.ERR);

                QIL_ID blank = Image(200, 120, 8, false);
                tool.SOURCEIMAGE = blank;
                // ANY is used so that the blank image's failure cannot be put down to polarity.
                tool.FOREGROUND = MILCODE_FOREGROUNDCOLOR.ANY;
                tool.Run();
                Assert.Null(tool.CODEDATA);
                Assert.StartsWith("STATUS:", tool.ERR);
                tool.Dispose();
                QilDll.QIL_FreeImage(img);
                QilDll.QIL_FreeImage(blank);
            }
        }

        // a dot-printed Data Matrix (4 px dots on a 10 px pitch) reads only in point mode
        [Fact]
        public void PointModeJoinsTheDots()
        {
            using (new BehindLicence())
            {
                // Asking for size 0 x 0 gives the smallest matrix, one cell per module, so m[x, y]
                // is a single module.
                BitMatrix m = new MultiFormatWriter().encode("DOT-5", BarcodeFormat.DATA_MATRIX, 0, 0);
                // Each module becomes a 10 px cell and a 20 px margin is added on each side; for
                // example, a 10 x 10 matrix gives a 140 x 140 image.
                int W = m.Width * 10 + 40, H = m.Height * 10 + 40;
                byte[] px = new byte[W * H];
                for (int i = 0; i < px.Length; i++)
                    px[i] = 255;
                // A dark module gets only a 4 x 4 dot at offsets 3 to 6 of its cell, so
                // neighbouring dots are separated by 6 px of white and never touch.
                for (int y = 0; y < m.Height * 10; y++)
                    for (int x = 0; x < m.Width * 10; x++)
                        if (m[x / 10, y / 10] && x % 10 >= 3 && x % 10 < 7 && y % 10 >= 3 && y % 10 < 7)
                            px[(20 + y) * W + 20 + x] = 0;
                QIL_ID img = new QIL_ID();
                QilDll.QIL_CreateImage(W, H, 8, px, ref img);
                WCodeTool tool = Tool(img, Rect(0, 0, W, H), MILCODE_TYPE.DATAMATRIX, MILCODE_FOREGROUNDCOLOR.BLACK);
                tool.Run();
                Assert.Null(tool.CODEDATA);

                // PointSize 4 and PointDis 10 match the drawn dot size and pitch.
                tool.PointMode = true;
                tool.PointSize = 4;
                tool.PointDis = 10;
                tool.Run();
                Assert.Equal("DOT-5", tool.CODEDATA);
                tool.Dispose();
                QilDll.QIL_FreeImage(img);
            }
        }

        [Fact]
        public void IniKeepsEverySetting()
        {
            // m_strDir is inherited from TempFolderTest.
            string file = Path.Combine(m_strDir, "codetool.ini");
            WCodeTool tool = new WCodeTool();
            // Every setting gets a distinct value, so a dropped or swapped key would show in the
            // comparisons below.
            tool.RECT = Rect(11, 22, 333, 44);
            tool.CODETYPE = MILCODE_TYPE.DATAMATRIX;
            tool.FOREGROUND = MILCODE_FOREGROUNDCOLOR.WHITE;
            tool.PointMode = true;
            tool.PointSize = 3;
            tool.PointDis = 7;
            tool.ExtendLightParamFileName = "light.dat";
            string strErr;
            Assert.True(tool.SaveParamToIniFile(new JIniFile(file), "CODE1", out strErr));

            WCodeTool back = new WCodeTool();
            Assert.True(back.LoadParamToIniFile(new JIniFile(file), "CODE1", out strErr));
            // QIL_RECT is compared by value, field by field.
            Assert.Equal(tool.RECT, back.RECT);
            Assert.Equal(MILCODE_TYPE.DATAMATRIX, back.CODETYPE);
            Assert.Equal(MILCODE_FOREGROUNDCOLOR.WHITE, back.FOREGROUND);
            Assert.True(back.PointMode);
            Assert.Equal(3, back.PointSize);
            Assert.Equal(7, back.PointDis);
            Assert.Equal("light.dat", back.ExtendLightParamFileName);

            // Loading the same section from a file that does not exist returns false with "READ
            // FILE FAIL".
            Assert.False(back.LoadParamToIniFile(new JIniFile(file + ".none"), "CODE1", out strErr));
            Assert.Equal("READ FILE FAIL", strErr);
        }
    }
}
