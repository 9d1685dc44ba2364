/*
 * Checks WImage's file loading, blending, grey scaling, morphology, enhancement modes, sharpness
 * measure and JPEG saving, plus SweepAlgorithms polygon filling, all on small images built in
 * code. Every test holds BehindLicence for its whole run so that the QIL calls work. The class
 * joins the serial QIL collection because that switch is static. Images come from MakeImage and
 * are read back with Pixel, both brought in by the static import of QilDllTests. Files go into the
 * per-test temp folder that TempFolderTest creates and deletes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using PelviLio;
using PelviLio.Extend_Evnora;
using PelviLio.MelnoRel;
using Xunit;
using static PelviLio.Tests.QilDllTests;

namespace PelviLio.Tests
{
    [Collection("QIL")]
    public class WImageTests : TempFolderTest
    {
        [Fact]
        public void GetImageFromBmpAndPngFiles()
        {
            // The licence switch is set before any QIL call and reset on leaving, even when an
            // assertion throws, because it sits in a using block.
            using (new BehindLicence())
            using (Bitmap bmp = new Bitmap(6, 4, PixelFormat.Format24bppRgb))
            {
                // Only the bottom-right pixel is coloured (red 10, green 20, blue 30), so the
                // read-back below checks both the position and the channel order.
                bmp.SetPixel(5, 3, Color.FromArgb(10, 20, 30));
                foreach (ImageFormat format in new[] { ImageFormat.Bmp, ImageFormat.Png })
                {
                    string file = Path.Combine(m_strDir, "a." + format.ToString().ToLower());
                    bmp.Save(file, format);
                    QIL_ID id = new QIL_ID();
                    Assert.True(WImage.GetImageFromFile(file, ref id));
                    Assert.Equal(new[] { 6, 4 }, new[] { QilDll.QIL_GetImageWidth(id), QilDll.QIL_GetImageHeight(id) });
                    // Channels 0, 1 and 2 read back 30, 20, 10, so the loaded image keeps blue
                    // first and red last.
                    Assert.Equal(new byte[] { 30, 20, 10 }, new[] { Pixel(id, 5, 3, 0), Pixel(id, 5, 3, 1), Pixel(id, 5, 3, 2) });
                }
                // One fresh id is reused for both failures; only the false return is checked, not
                // what the id holds afterwards.
                QIL_ID none = new QIL_ID();
                Assert.False(WImage.GetImageFromFile(Path.Combine(m_strDir, "missing.bmp"), ref none));
                // A text file with a .bmp name covers a file that exists but cannot be decoded.
                File.WriteAllText(Path.Combine(m_strDir, "bad.bmp"), "not a bitmap");
                Assert.False(WImage.GetImageFromFile(Path.Combine(m_strDir, "bad.bmp"), ref none));
            }
        }

        [Fact]
        public void CompoundImageOverSameAndColourBackground()
        {
            using (new BehindLicence())
            {
                // The left two columns are 64 and the right two are 192, so one source gives a
                // sample on each side of the 128 split that the expected values use.
                QIL_ID src = MakeImage(4, 3, 8, (x, y, c) => x < 2 ? 64 : 192);
                string err = null;
                // same bit count: the background is cut to the source's size, no grey copy made
                QIL_ID back = MakeImage(6, 5, 8, (x, y, c) => 100);
                QIL_ID mixed = new QIL_ID();
                Assert.True(WImage.GetCompoundImage(src, back, ref mixed, ref err));
                // The expected values trace as 64 * 100 / 128 = 50 where the source is under 128,
                // and as 255 - (255 - 192) * (255 - 100) / 128 where it is above.
                Assert.Equal(new byte[] { 50, 255 - 63 * 155 / 128 }, new[] { Pixel(mixed, 0, 0), Pixel(mixed, 3, 2) });
                // a colour background is first made grey
                QIL_ID colour = MakeImage(6, 5, 24, (x, y, c) => 100);
                // The mark is taken after the colour background exists, so only images made by the
                // blend call are counted.
                long mark = HandleMark();
                Assert.True(WImage.GetCompoundImage(src, colour, ref mixed, ref err));
                // Greying a flat colour image of 100 keeps 100, so the dark source pixel again
                // gives 50.
                Assert.Equal(50, Pixel(mixed, 1, 1));
                // only the compound image stays: the grey copy and the cut background are freed
                Assert.Equal(1, LiveImagesSince(mark));
                // Swapped, the 24-bit image becomes the source and the 8-bit one the background;
                // this direction is refused with the message below instead of being converted.
                Assert.False(WImage.GetCompoundImage(colour, src, ref mixed, ref err));
                Assert.Equal("ImageBitCount Different", err);
            }
        }

        [Fact]
        public void ScaleGreyOffsetsAndClamps()
        {
            using (new BehindLicence())
            {
                QIL_ID src = MakeImage(2, 1, 8, (x, y, c) => x == 0 ? 100 : 250);
                // limit 510 keeps the scale, so only the offset of 10 shows
                QIL_ID res = WImage.GetScaleGreyImage(src, 10, 510);
                // The second pixel traces as 250 + 10 = 260, which clamps to 255.
                Assert.Equal(new byte[] { 110, 255 }, new[] { Pixel(res, 0, 0), Pixel(res, 1, 0) });
            }
        }

        [Fact]
        public void DilateAndErodeGrowsADarkDot()
        {
            using (new BehindLicence())
            {
                // A single black pixel at (3, 3) on a field of 200; the result must come back as
                // 8-bit grey.
                QIL_ID src = MakeImage(8, 8, 24, (x, y, c) => x == 3 && y == 3 ? 0 : 200);
                QIL_ID res = WImage.GetImageDilateAndErode(src, 0, 1);
                Assert.Equal(8, QilDll.QIL_GetImageBitCount(res));
                // The dot reaches its diagonal neighbours (2, 2) and (4, 4) but not (5, 5), which
                // is two pixels away.
                Assert.Equal(new byte[] { 0, 0, 200 }, new[] { Pixel(res, 2, 2), Pixel(res, 4, 4), Pixel(res, 5, 5) });
            }
        }

        [Fact]
        public void ImageOptimizeModes()
        {
            using (new BehindLicence())
            {
                string err = null;
                // A factory rather than one image, so each mode works on its own bright dot of 200
                // at (4, 4) on 50, and no call sees another call's output.
                Func<QIL_ID> dot = () => MakeImage(9, 9, 8, (x, y, c) => x == 4 && y == 4 ? 200 : 50);
                QIL_ID dilated = WImage.ImageOptimize(1, 1, dot(), ref err);
                // One pass spreads the dot by one pixel, diagonally to (3, 5), while (2, 4), two
                // pixels off, stays 50.
                Assert.Equal(new byte[] { 200, 50 }, new[] { Pixel(dilated, 3, 5), Pixel(dilated, 2, 4) });
                // two times: two passes of one pixel each
                QIL_ID twice = WImage.ImageOptimize(1, 2, dot(), ref err);
                // Two passes reach (2, 2), two pixels off diagonally, but not (1, 4), which is
                // three off.
                Assert.Equal(new byte[] { 200, 50 }, new[] { Pixel(twice, 2, 2), Pixel(twice, 1, 4) });
                QIL_ID sharp = WImage.ImageOptimize(5, 1, dot(), ref err);
                // Sharpening drives the centre to the 255 ceiling and its neighbour to 0, while
                // the flat corner keeps 50.
                Assert.Equal(new byte[] { 255, 0, 50 }, new[] { Pixel(sharp, 4, 4), Pixel(sharp, 3, 4), Pixel(sharp, 0, 0) });
                QIL_ID smooth = WImage.ImageOptimize(6, 1, dot(), ref err);
                // Smoothing lowers the centre to 80 and raises its neighbour to 65; the corner has
                // no bright pixel near it and stays 50.
                Assert.Equal(new byte[] { 80, 65, 50 }, new[] { Pixel(smooth, 4, 4), Pixel(smooth, 3, 4), Pixel(smooth, 0, 0) });
                QIL_ID brighter = WImage.ImageOptimize(7, 2, dot(), ref err);
                // Both levels rise by the same 10, so 200 and 50 become 210 and 60.
                Assert.Equal(new byte[] { 210, 60 }, new[] { Pixel(brighter, 4, 4), Pixel(brighter, 0, 0) });
                // err is shared by every call above, so null here means no mode reported an error.
                Assert.Null(err);
            }
        }

        [Fact]
        public void SharpnessRanksBlurBelowAnEdge()
        {
            using (new BehindLicence())
            {
                QIL_ID edge = MakeImage(40, 40, 8, (x, y, c) => x < 20 ? 0 : 255);
                // The ramp climbs from 0 at x = 10 to 255 at x = 30 (for example, x = 20 gives 10
                // * 255 / 20 = 127), so it covers the same levels as the step but over 20 pixels.
                QIL_ID ramp = MakeImage(40, 40, 8, (x, y, c) => Math.Min(255, Math.Max(0, (x - 10) * 255 / 20)));
                double sharp = WImage.GetImageSharpness2(edge, 0.5), blurred = WImage.GetImageSharpness2(ramp, 0.5);
                Assert.True(blurred > 0 && sharp > blurred, sharp + " " + blurred);
            }
        }

        [Fact]
        public void JpegFilesAreReadable()
        {
            using (new BehindLicence())
            {
                QIL_ID img = MakeImage(32, 16, 24, (x, y, c) => x < 16 ? 40 : 220);
                string file = Path.Combine(m_strDir, "a.jpg"), err = null;
                Assert.True(WImage.ImageSaveToJpgFile(img, file, ref err));
                using (Bitmap bmp = new Bitmap(file))
                {
                    Assert.Equal(ImageFormat.Jpeg, bmp.RawFormat);
                    Assert.Equal(new Size(32, 16), bmp.Size);
                    // JPEG is lossy, so each half is checked within 10 of its level, away from the
                    // edge at x = 16.
                    Assert.InRange(bmp.GetPixel(4, 8).R, 30, 50);
                    Assert.InRange(bmp.GetPixel(28, 8).R, 210, 230);
                }
                // The image is all black, so any pixel above 128 after saving can only come from
                // the drawn text.
                QIL_ID dark = MakeImage(64, 32, 8, (x, y, c) => 0);
                Assert.True(WImage.ImageAddTextSaveToJpgFile(dark, file, 1, new[] { "WW" }, new[] { new PointF(2, 2) },
                    new[] { new Font(FontFamily.GenericSansSerif, 16) }, new[] { Color.White }));
                using (Bitmap bmp = new Bitmap(file))
                {
                    int bright = 0;
                    for (int y = 0; y < bmp.Height; y++)
                        for (int x = 0; x < bmp.Width; x++)
                            bright += bmp.GetPixel(x, y).R > 128 ? 1 : 0;
                    // A count over 20 shows that the white text reached the file; the exact shape
                    // is not checked.
                    Assert.True(bright > 20, bright.ToString());
                }
                // a folder that isn't there: the error is shown and the save reported failed
                using (PlainJobTests.AnswerDialogs(System.Windows.Forms.DialogResult.OK))
                {
                    // The dialog helper answers the error box with OK, so the call returns instead
                    // of waiting for input.
                    Assert.False(WImage.ImageAddTextSaveToJpgFile(dark, Path.Combine(m_strDir, "none", "a.jpg"), 0, null, null, null, null));
                }
                // A zero id is refused, with the message checked below.
                Assert.False(WImage.ImageSaveToJpgFile((QIL_ID)0, file, ref err));
                Assert.Equal("Image is Null", err);
            }
        }

        [Fact]
        public void SweepFillsAPolygonOfAQImage()
        {
            using (new BehindLicence())
            {
                // 80 zero bytes are exactly 10 by 8 pixels at one byte each.
                QImage img = new QImage(10, 8, 8, new byte[80]);
                Assert.Equal(new[] { 10, 8, 8 }, new[] { img.Width, img.Height, img.BitCount });
                // The last point repeats the first, closing the square from (2, 2) to (6, 6).
                Point[] square = { new Point(2, 2), new Point(6, 2), new Point(6, 6), new Point(2, 6), new Point(2, 2) };
                QImage filled = SweepAlgorithms.doProcess(square, img, 90);
                byte[,] bits = filled.ArrayBits;
                // ArrayBits is indexed row first: [3, 8] is in range only as row 3, column 8 of an
                // 8-row, 10-column image, and it lies right of the square, while [1, 3] is row 1,
                // above it.
                Assert.Equal(new byte[] { 90, 90, 0, 0 }, new[] { bits[3, 3], bits[5, 5], bits[1, 3], bits[3, 8] });
                // The source stays all zero, so doProcess fills a separate image.
                Assert.Equal(0, img.ArrayBits[3, 3]);
            }
        }
    }
}
