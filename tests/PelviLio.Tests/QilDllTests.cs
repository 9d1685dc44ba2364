/*
 * Tests the native image library behind QilDll: refusing the licence, the dongle answering
 * nothing, image and contour round trips through streams, cross-line shapes, sub-images, grey
 * conversion and BMP files. It also holds internal static helpers that other test classes import.
 * MakeImage builds an image from a pixel function. Pixel reads one byte back. Pt builds a point.
 * HandleMark and LiveImagesSince form a leak check that relies on the native ids being handed out
 * in order.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using PelviLio;
using Xunit;

namespace PelviLio.Tests
{
    [Collection("QIL")]
    public class QilDllTests : TempFolderTest
    {
        // a w x h image of bitCount bits whose byte at (x, y, channel c) is pixel(x, y, c), rows padded to 4 bytes
        internal static QIL_ID MakeImage(int w, int h, int bitCount, Func<int, int, int, int> pixel)
        {
            // Each row's length is rounded up to a multiple of 4 bytes: 5 pixels × 3 bytes = 15
            // becomes 16.
            int n = bitCount / 8, scan = (w * n + 3) & ~3;
            byte[] bits = new byte[scan * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    for (int c = 0; c < n; c++)
                        bits[y * scan + x * n + c] = (byte)pixel(x, y, c);
            QIL_ID id = new QIL_ID();
            Assert.Equal(QilDll.QIL_ERR.Q_ERR_SUCCESS, QilDll.QIL_CreateImage(w, h, bitCount, bits, ref id));
            return id;
        }

        // a mark in the native handle sequence (every QIL object takes the next id), for LiveImagesSince
        internal static long HandleMark()
        {
            // The image is freed at once, so the mark itself is never counted as alive.
            QIL_ID id = MakeImage(1, 1, 8, (x, y, c) => 0);
            QilDll.QIL_FreeImage(id);
            return id;
        }

        // how many native images made after the mark are still alive: a leak check
        internal static int LiveImagesSince(long mark)
        {
            long end = HandleMark();
            int n = 0;
            // Only ids strictly between the two marks are checked. Any id whose width reads above
            // zero counts as a live image.
            for (long id = mark + 1; id < end; id++)
                if (QilDll.QIL_GetImageWidth(id) > 0)
                    n++;
            return n;
        }

        internal static byte Pixel(QIL_ID id, int x, int y, int c = 0)
        {
            byte[] bits = QilDll.QIL_GetImageBitsBuf(id);
            // The byte's offset is row × scan width + column × bytes per pixel + channel.
            return bits[y * QilDll.QIL_GetImageScanWidth(id) + x * QilDll.QIL_GetImageBitCount(id) / 8 + c];
        }

        [Fact]
        public void OpenRefusesTheLicence()
        {
            string shown = null;
            // This is the WinForms timer, which ticks inside the message box's modal loop while
            // Open is blocked.
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms)
                {
                    FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    // The text comes from the form's private msgbox_text field when the form has
                    // one, otherwise from its caption.
                    shown = text != null ? (string)text.GetValue(f) : f.Text;
                    f.Close();
                    // The tick returns after the first form, so one dialog is read and closed per
                    // tick.
                    return;
                }
            };
            timer.Start();
            QilDll.Open(m_strDir, 0);
            timer.Stop();
            Assert.Equal("Software Licence Is Invalid!", shown);
            Assert.False(QilDll.IsEnable());
        }

        [Fact]
        public void DongleAnswersNoLicence()
        {
            // With no dongle, every feature check is false, and the value written to memory does
            // not read back.
            Assert.False(QilDll.IsEnableFunSearch() || QilDll.IsEnableFunCalibrate() || QilDll.IsEnableFunBlob() || QilDll.IsEnableFunCaliMachine());
            QilDll.SetDogMem1(7);
            Assert.Equal(new[] { 0, 0, 0, 0 }, new[] { QilDll.GetDogClientID(), QilDll.GetDogFunID(), QilDll.GetDogMem1(), QilDll.GetDogMem2() });
        }

        [Fact]
        public void ImageStreamRoundTrip()
        {
            using (new BehindLicence())
            {
                QIL_ID img = MakeImage(5, 3, 24, (x, y, c) => x * 40 + y * 7 + c);
                string file = Path.Combine(m_strDir, "img.dat");
                using (FileStream fs = new FileStream(file, FileMode.Create))
                {
                    Assert.True(QilDll.QIL_SaveImageToFile(img, fs));
                }
                QIL_ID back = new QIL_ID();
                using (FileStream fs = new FileStream(file, FileMode.Open))
                {
                    Assert.True(QilDll.QIL_LoadImageFromFile(ref back, fs));
                }
                // 5 × 3 pixels at 24 bits, with 15 bytes per row rounded up to a 16-byte scan.
                Assert.Equal(new[] { 5, 3, 24, 16 }, new[] { QilDll.QIL_GetImageWidth(back), QilDll.QIL_GetImageHeight(back), QilDll.QIL_GetImageBitCount(back), QilDll.QIL_GetImageScanWidth(back) });
                Assert.Equal(QilDll.QIL_GetImageBitsBuf(img), QilDll.QIL_GetImageBitsBuf(back));
                // Id 0 with a null stream returns false instead of writing.
                Assert.False(QilDll.QIL_SaveImageToFile((QIL_ID)0, null));
            }
        }

        [Fact]
        public void ContourStreamRoundTrip()
        {
            using (new BehindLicence())
            {
                QIL_ID contour = new QIL_ID();
                QilDll.QIL_CreateContour(ref contour, Color.Red);
                QilDll.QIL_POINTF[] a = { Pt(1, 2), Pt(3.5, 4), Pt(-6, 7.25) };
                QilDll.QIL_POINTF[] b = { Pt(10, 20), Pt(30, 40) };
                QilDll.QIL_ContourAddCurve(contour, a, Color.Red);
                QilDll.QIL_ContourAddCurve(contour, b, Color.Blue);
                string file = Path.Combine(m_strDir, "contour.dat");
                using (FileStream fs = new FileStream(file, FileMode.Create))
                {
                    Assert.True(QilDll.QIL_SaveContourToFile(contour, fs));
                }
                QIL_ID back = new QIL_ID();
                using (FileStream fs = new FileStream(file, FileMode.Open))
                {
                    Assert.True(QilDll.QIL_ReadContourFromFile(ref back, fs));
                }
                QilDll.QIL_POINTF[][] lines = null;
                Assert.True(QilDll.QIL_ContourToLines(back, ref lines));
                // Both curves come back in order with their exact coordinates.
                Assert.Equal(new[] { a, b }, lines);
            }
        }

        internal static QilDll.QIL_POINTF Pt(double x, double y)
        {
            QilDll.QIL_POINTF p;
            p.x = x;
            p.y = y;
            return p;
        }

        [Fact]
        public void CrossLineIsTurnedAboutItsCentre()
        {
            using (new BehindLicence())
            {
                // 20 wide, 10 high, bars 4 (horizontal) and 2 (vertical) thick, turned 90 degrees counter-clockwise
                QIL_ID cross = QilDll.QIL_CreateCrossLine(Pt(50, 40), 20, 10, 4, 2, 90, Color.Red, Color.Yellow);
                QilDll.QIL_POINTF[][] lines = null;
                Assert.True(QilDll.QIL_ContourToLines(cross, ref lines));
                // The outline has 13 points and closes on itself. The two strokes have 2 points
                // each.
                Assert.Equal(new[] { 13, 2, 2 }, new[] { lines[0].Length, lines[1].Length, lines[2].Length });
                // the left end (40, 39) of the outline now points down, the centre stroke (48, 40) likewise
                Assert.Equal(49, lines[0][0].x, 6);
                Assert.Equal(50, lines[0][0].y, 6);
                Assert.Equal(lines[0][0], lines[0][12]);
                Assert.Equal(50, lines[1][0].x, 6);
                Assert.Equal(42, lines[1][0].y, 6);
            }
        }

        [Fact]
        public void SubImageAndGreyOfAColourImage()
        {
            using (new BehindLicence())
            {
                // Channel 0 is 10·x, channel 1 is 50·y, and channel 2 is always 200.
                QIL_ID img = MakeImage(6, 4, 24, (x, y, c) => c == 0 ? x * 10 : c == 1 ? y * 50 : 200);
                QilDll.QIL_RECT r;
                r.x = 2; r.y = 1; r.w = 3; r.h = 2;
                QIL_ID sub = new QIL_ID();
                Assert.Equal(QilDll.QIL_ERR.Q_ERR_SUCCESS, QilDll.QIL_GetSubImage(ref sub, img, r));
                Assert.Equal(new[] { 3, 2, 24 }, new[] { QilDll.QIL_GetImageWidth(sub), QilDll.QIL_GetImageHeight(sub), QilDll.QIL_GetImageBitCount(sub) });
                // Pixel (2, 1) of the sub-image is (4, 2) of the source, so its bytes are 40, 100,
                // 200.
                Assert.Equal(new byte[] { 40, 100, 200 }, new[] { Pixel(sub, 2, 1, 0), Pixel(sub, 2, 1, 1), Pixel(sub, 2, 1, 2) });
                QIL_ID grey = new QIL_ID();
                Assert.Equal(QilDll.QIL_ERR.Q_ERR_SUCCESS, QilDll.QIL_CetImageCopyTo8Grey(ref grey, sub));
                Assert.Equal(8, QilDll.QIL_GetImageBitCount(grey));
                // The weights give 4.56 + 58.7 + 59.8 = 123.06, which rounds to 123.
                Assert.Equal(Math.Round(0.114 * 40 + 0.587 * 100 + 0.299 * 200), Pixel(grey, 2, 1), 0);
                // x = 10 lies beyond the 6-pixel width, so the rectangle is refused.
                r.x = 10;
                Assert.Equal(QilDll.QIL_ERR.Q_ERR_INVALIDPARAM, QilDll.QIL_GetSubImage(ref sub, img, r));
                Assert.Equal(QilDll.QIL_ERR.Q_ERR_INVALIDPARAM, QilDll.QIL_CetImageCopyTo8Grey(ref grey, (QIL_ID)0));
            }
        }

        [Fact]
        public void BmpSaveAndReload()
        {
            using (new BehindLicence())
            {
                string file = Path.Combine(m_strDir, "grey.bmp");
                QIL_ID img = MakeImage(7, 5, 8, (x, y, c) => x * 30 + y);
                Assert.Equal(QilDll.QIL_ERR.Q_ERR_SUCCESS, QilDll.QIL_SaveImageToBmpFile(img, file));
                using (Bitmap bmp = new Bitmap(file))
                {
                    // The value at (6, 4) is 6 × 30 + 4 = 184. In the grey file the red component
                    // carries that value.
                    Assert.Equal(6 * 30 + 4, bmp.GetPixel(6, 4).R);
                }
                QIL_ID back = new QIL_ID();
                Assert.Equal(QilDll.QIL_ERR.Q_ERR_SUCCESS, QilDll.QIL_CreateImageFromFile(file, ref back));
                Assert.Equal(QilDll.QIL_GetImageBitsBuf(img), QilDll.QIL_GetImageBitsBuf(back));
                // A missing file gives the read/write error rather than an invalid-parameter one.
                Assert.Equal(QilDll.QIL_ERR.Q_ERR_RWFILE, QilDll.QIL_CreateImageFromFile(Path.Combine(m_strDir, "none.bmp"), ref back));
            }
        }
    }
}
