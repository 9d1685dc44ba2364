/*
 * Exercises QilDll's recognition calls on images whose content is known exactly. Each test builds
 * a picture in memory, either by drawing with GDI+ through Draw or by rendering a symbol with
 * ZXing.Net through Code. Both paths end in Image, which reduces the pixels to 8-bit grey and
 * hands them to QilDllTests.MakeImage. The test then runs one or more calls on a region of
 * interest, compares the text or geometry they report with the drawing, and frees the image with
 * QIL_FreeImage. Every test runs inside a BehindLicence scope, and the "QIL" collection keeps
 * these tests from running in parallel with the other classes of that collection.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using PelviLio;
using Xunit;
using ZXing;
using ZXing.Common;

namespace PelviLio.Tests
{
    // QilDll's recognition helpers, each on an image the test makes
    [Collection("QIL")]
    public class RecognitionTests
    {
        // an 8-bit QIL image of a bitmap's grey levels (rows padded to 4 bytes)
        private static QIL_ID Image(Bitmap bmp)
        {
            // Locking as 32bppArgb makes GDI+ hand back four bytes per pixel in blue, green, red,
            // alpha order, whatever the bitmap's own format. The bytes are copied out so the
            // callback below can still read them after UnlockBits.
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            byte[] argb = new byte[data.Stride * bmp.Height];
            Marshal.Copy(data.Scan0, argb, 0, argb.Length);
            bmp.UnlockBits(data);
            return QilDllTests.MakeImage(bmp.Width, bmp.Height, 8, (x, y, c) =>
            {
                // Rows are addressed through Stride rather than width times 4, since Stride is the
                // real row length of the locked buffer.
                int i = y * data.Stride + x * 4;
                // Integer luma: the weights 29, 150 and 77 for blue, green and red add up to 256,
                // so the shift by 8 divides by the total. White gives 255 * 256 >> 8 = 255 and
                // black gives 0.
                return (argb[i] * 29 + argb[i + 1] * 150 + argb[i + 2] * 77) >> 8;
            });
        }

        /// <summary>
        /// Renders the callback's drawing on a white w x h canvas with antialiasing on, so shape
        /// edges come out as intermediate grey levels rather than hard steps.
        /// </summary>
        private static QIL_ID Draw(int w, int h, Action<Graphics> draw)
        {
            using (Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    draw(g);
                }
                return Image(bmp);
            }
        }

        // a code rendered by ZXing.Net's writer, placed at (x0, y0) on a white canvas; box = its dark extent
        private static QIL_ID Code(BarcodeFormat format, string text, int cw, int ch, int x0, int y0, out Rectangle box)
        {
            // A margin of 0 leaves the symbol without a quiet zone of its own; the white border of
            // x0 and y0 around it serves as one.
            var writer = new BarcodeWriterPixelData { Format = format, Options = new EncodingOptions { Width = cw, Height = ch, Margin = 0 } };
            var pix = writer.Write(text);
            int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
            // The canvas pads the symbol by x0 on the left and right and by y0 on top and bottom.
            // A 96 x 96 symbol placed at (50, 40) gives a 196 x 176 canvas.
            using (Bitmap bmp = new Bitmap(x0 * 2 + pix.Width, y0 * 2 + pix.Height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp)) g.Clear(Color.White);
                // The writer's pixel buffer holds four bytes per pixel; only the first byte of
                // each is tested, and values under 128 count as dark.
                for (int y = 0; y < pix.Height; y++)
                    for (int x = 0; x < pix.Width; x++)
                        if (pix.Pixels[(y * pix.Width + x) * 4] < 128)
                        {
                            bmp.SetPixel(x0 + x, y0 + y, Color.Black);
                            // The maxima are kept one past the last dark pixel, so box.Right and
                            // box.Bottom are exclusive edges, which is where the symbol's outer
                            // corners lie.
                            minX = Math.Min(minX, x0 + x); maxX = Math.Max(maxX, x0 + x + 1);
                            minY = Math.Min(minY, y0 + y); maxY = Math.Max(maxY, y0 + y + 1);
                        }
                box = Rectangle.FromLTRB(minX, minY, maxX, maxY);
                return Image(bmp);
            }
        }

        private static QilDll.QIL_RECT Roi(int x, int y, int w, int h)
        {
            return new QilDll.QIL_RECT { x = x, y = y, w = w, h = h };
        }

        private static double Dist(QilDll.QIL_POINTF p, double x, double y)
        {
            return Math.Sqrt((p.x - x) * (p.x - x) + (p.y - y) * (p.y - y));
        }

        [Fact]
        public void ReadBarcodeDM_ReadsTextAndCorners()
        {
            using (new BehindLicence())
            {
                Rectangle box;
                QIL_ID id = Code(BarcodeFormat.DATA_MATRIX, "PelviLio-42", 96, 96, 50, 40, out box);
                string code = null;
                // Room for five points, which the checks below read as four corners plus one more.
                QilDll.QIL_POINTF[] pts = new QilDll.QIL_POINTF[5];
                // The ROI adds 20 pixels on every side of the symbol's extent, so the quiet zone
                // lies inside what the call sees.
                Assert.Equal(QilDll.QIL_ERR.Q_ERR_SUCCESS, QilDll.ReadBarcodeDM(id, Roi(box.X - 20, box.Y - 20, box.Width + 40, box.Height + 40), ref code, pts));
                Assert.Equal("PelviLio-42", code);
                // the four corners of the symbol, in image coordinates, and the box closed on the first
                double[][] corners = { new double[] { box.Left, box.Top }, new double[] { box.Right, box.Top }, new double[] { box.Right, box.Bottom }, new double[] { box.Left, box.Bottom } };
                // Each expected corner must match one of the first four reported points within 4
                // pixels, in any order, since the test doesn't fix the order in which the call
                // reports them.
                foreach (double[] c in corners)
                    Assert.True(pts.Take(4).Any(p => Dist(p, c[0], c[1]) < 4), "corner " + c[0] + "," + c[1]);
                Assert.Equal(pts[0], pts[4]);
                QilDll.QIL_FreeImage(id);
            }
        }

        [Fact]
        public void BarcodeGetString_ReadsCode128_AndTypeNarrows()
        {
            using (new BehindLicence())
            {
                Rectangle box;
                // A Code 128 symbol of 240 x 60 placed at (40, 30); the ROI below pads it by 20
                // pixels left and right and by 10 above and below.
                QIL_ID id = Code(BarcodeFormat.CODE_128, "QIL-2024-77", 240, 60, 40, 30, out box);
                QilDll.QIL_RECT roi = Roi(box.X - 20, box.Y - 10, box.Width + 40, box.Height + 20);
                string code = null;
                // With a format mask of 0 the Code 128 is read.
                Assert.Equal(QilDll.QIL_ERR.Q_ERR_SUCCESS, QilDll.BarcodeGetString(id, roi, 0, 64, ref code));
                Assert.Equal("QIL-2024-77", code);
                // narrowed to QR codes (zxing-cpp's QRCode bit), the Code 128 is not read
                Assert.Equal(QilDll.QIL_ERR.Q_ERR_NOFINDGRAPH, QilDll.BarcodeGetString(id, roi, 1 << 13, 64, ref code));
                // A failed read leaves code as an empty string, neither null nor the text of the
                // earlier read.
                Assert.Equal("", code);
                QilDll.QIL_FreeImage(id);
            }
        }

        [Fact]
        public void GetImageString_ReadsDigits_SpacesByGap()
        {
            using (new BehindLicence())
            {
                // Two digit groups, "4072" from x = 20 and "815" from x = 190, at a 28-pixel font
                // size; the checks below expect the gap between them to count as a space at a
                // width of 30 but not at 200.
                QIL_ID id = Draw(320, 80, g =>
                {
                    using (Font f = new Font("DejaVu Sans", 28, GraphicsUnit.Pixel))
                    {
                        g.DrawString("4072", f, Brushes.Black, 20, 20);
                        g.DrawString("815", f, Brushes.Black, 190, 20);
                    }
                });
                Assert.Equal("4072 815", QilDll.QIL_GetImageString(id, true, 30));
                // a gap narrower than the space width asked for is no space
                Assert.Equal("4072815", QilDll.QIL_GetImageString(id, true, 200));
                QilDll.QIL_FreeImage(id);
            }
        }

        [Fact]
        public void SearchCircle_FindsDiscInRoi()
        {
            using (new BehindLicence())
            {
                // a dark disc of diameter 60 centred at (100, 80); a larger one outside the ROI
                QIL_ID id = Draw(320, 200, g =>
                {
                    // A disc filling x 70..130 and y 50..110 covers pixels 70..129 and 50..109.
                    // With pixel centres at integers, their centre is (99.5, 79.5), the point
                    // checked below.
                    g.FillEllipse(Brushes.Black, 70, 50, 60, 60);
                    // The larger disc starts at x = 200, past the ROI's right edge at 20 + 160 =
                    // 180, so it must not be picked.
                    g.FillEllipse(Brushes.Black, 200, 40, 100, 100);
                });
                QilDll.QIL_POINTF cen = new QilDll.QIL_POINTF();
                double dia = 0;
                Assert.Equal(QilDll.QIL_ERR.Q_ERR_SUCCESS, QilDll.QIL_SearchCircle(id, Roi(20, 20, 160, 150), false, ref cen, ref dia));
                Assert.True(Dist(cen, 99.5, 79.5) < 1, cen.x + "," + cen.y);
                // Diameter 60 within 1.5 pixels either way, leaving room for the antialiased rim.
                Assert.InRange(dia, 58.5, 61.5);
                // white on black asked for: the light background is no circle
                Assert.Equal(QilDll.QIL_ERR.Q_ERR_NOFINDGRAPH, QilDll.QIL_SearchCircle(id, Roi(20, 20, 160, 150), true, ref cen, ref dia));
                QilDll.QIL_FreeImage(id);
            }
        }

        [Fact]
        public void SearchGeometricObject_FindsBothCrosses()
        {
            using (new BehindLicence())
            {
                // two crosses 40 x 40 with 8-pixel bars, centred at (80, 70) and (220, 140)
                QIL_ID id = Draw(320, 220, g =>
                {
                    foreach (Point c in new[] { new Point(80, 70), new Point(220, 140) })
                    {
                        // Each cross is a 40 x 8 horizontal bar and an 8 x 40 vertical bar sharing
                        // a centre. The filled pixels run from c - 20 to c + 19, so the shape's
                        // centre is at c - 0.5, which the + 0.5 in the check allows for.
                        g.FillRectangle(Brushes.Black, c.X - 20, c.Y - 4, 40, 8);
                        g.FillRectangle(Brushes.Black, c.X - 4, c.Y - 20, 8, 40);
                    }
                });
                QilDll.CQilSearchResult[] res = new QilDll.CQilSearchResult[5];
                int n = 0;
                // The sizes 40, 40, 8 and 8 match the drawn crosses, and results are expected to
                // score at least 60, the last number passed; n comes back as the count found.
                Assert.Equal(QilDll.QIL_ERR.Q_ERR_SUCCESS, QilDll.QIL_SearchGeometricObject(id, Roi(10, 10, 300, 200), 1, 0, 40, 40, 8, 8, 60, res, ref n));
                Assert.Equal(2, n);
                foreach (Point c in new[] { new Point(80, 70), new Point(220, 140) })
                    Assert.True(res.Take(n).Any(r => Math.Abs(r.fOriginX - c.X + 0.5) < 1.5 && Math.Abs(r.fOriginY - c.Y + 0.5) < 1.5 && r.fScore >= 60), "cross " + c);
                // no more matches than the array holds
                res = new QilDll.CQilSearchResult[1];
                // With a one-element array the call still succeeds but reports one match while two
                // crosses are there, so the array length caps n.
                Assert.Equal(QilDll.QIL_ERR.Q_ERR_SUCCESS, QilDll.QIL_SearchGeometricObject(id, Roi(10, 10, 300, 200), 1, 0, 40, 40, 8, 8, 60, res, ref n));
                Assert.Equal(1, n);
                QilDll.QIL_FreeImage(id);
            }
        }

        [Fact]
        public void SearchChessboardLine_FindsCrossingNearestCentre()
        {
            using (new BehindLicence())
            {
                // 24-pixel squares turned 10 degrees clockwise on screen, one crossing at (160, 120)
                QIL_ID id = Draw(320, 240, g =>
                {
                    // The origin is moved to (160, 120) before rotating, so the corner at the
                    // local origin, where four squares meet, stays at (160, 120); GDI+ turns
                    // positive angles clockwise on screen.
                    g.TranslateTransform(160, 120);
                    g.RotateTransform(10);
                    // Squares where i + j is even are filled, a 12 x 12 board whose crossings lie
                    // every 24 pixels along the turned axes.
                    for (int i = -6; i < 6; i++)
                        for (int j = -6; j < 6; j++)
                            if (((i + j) & 1) == 0)
                                g.FillRectangle(Brushes.Black, i * 24, j * 24, 24, 24);
                });
                QilDll.QIL_POINTF cen = new QilDll.QIL_POINTF();
                double ang = 0, score = 0;
                // The ROI spans 110..220 by 75..165, with centre (165, 120). The crossing at (160,
                // 120) is about 5 pixels from that centre, while the next one along the turned
                // axis, near (183.6, 124.2), is about 19 away.
                Assert.Equal(QilDll.QIL_ERR.Q_ERR_SUCCESS, QilDll.QIL_SearchChessboardLine(id, Roi(110, 75, 110, 90), 24, 24, ref cen, ref ang, ref score));
                // (159.5, 119.5) is the crossing shifted by half a pixel to the integer
                // pixel-centre convention.
                Assert.True(Dist(cen, 159.5, 119.5) < 0.8, cen.x + "," + cen.y);
                // A 10-degree clockwise turn is reported as about -10, so the call measures angles
                // counter-clockwise on screen.
                Assert.InRange(ang, -10.5, -9.5);
                Assert.InRange(score, 80, 100);
                QilDll.QIL_FreeImage(id);
            }
        }

        [Fact]
        public void BlankImage_NothingFound()
        {
            using (new BehindLicence())
            {
                QIL_ID id = Draw(200, 160, g => { });
                QilDll.QIL_RECT roi = Roi(10, 10, 180, 140);
                string code = null;
                QilDll.QIL_POINTF pt = new QilDll.QIL_POINTF();
                double d1 = 0, d2 = 0;
                int n = 0;
                Assert.Equal(QilDll.QIL_ERR.Q_ERR_NOFINDGRAPH, QilDll.ReadBarcodeDM(id, roi, ref code, new QilDll.QIL_POINTF[5]));
                Assert.Equal(QilDll.QIL_ERR.Q_ERR_NOFINDGRAPH, QilDll.BarcodeGetString(id, roi, 0, 64, ref code));
                // With no text found, the string call returns null rather than an error code.
                Assert.Null(QilDll.QIL_GetImageString(id, false, 0));
                Assert.Equal(QilDll.QIL_ERR.Q_ERR_NOFINDGRAPH, QilDll.QIL_SearchCircle(id, roi, false, ref pt, ref d1));
                Assert.Equal(QilDll.QIL_ERR.Q_ERR_NOFINDGRAPH, QilDll.QIL_SearchChessboardLine(id, roi, 24, 24, ref pt, ref d1, ref d2));
                Assert.Equal(QilDll.QIL_ERR.Q_ERR_NOFINDGRAPH, QilDll.QIL_SearchGeometricObject(id, roi, 0, 0, 20, 0, 0, 0, 50, new QilDll.CQilSearchResult[4], ref n));
                // n is reset to 0 when nothing is found.
                Assert.Equal(0, n);
                QilDll.QIL_FreeImage(id);
            }
        }
    }
}
