/*
 * Tests the Special helpers that sit on top of QIL and the HikBase tools. They cover edge contour
 * extraction, line and blob finding in regions of interest, mosaic output, writing a calibration
 * grid into Cfg.ini, parameter INI round trips and a grey-level count. Images are drawn with GDI+
 * as white or grey on black, turned into QIL images by MakeImage and shown on a 320 x 240
 * QilDisplay from MakeDisplay, which is what most helpers are given. Tests that run QIL calls hold
 * a BehindLicence. They check for leaks by taking QilDllTests.HandleMark before the helper runs
 * and counting, with LiveImagesSince, the images created since then that are still alive.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using LorroviaTool;
using PelviLio;
using PelviLio.MelnoRel;
using Xunit;

namespace PelviLio.Tests
{
    /// <summary>
    /// The shared "QIL" collection keeps these tests from running in parallel with the other
    /// classes in it.
    /// </summary>
    [Collection("QIL")]
    public class SpecialTests : TempFolderTest
    {
        // a QIL image of the drawing: 8-bit grey or 24-bit (B=G=R), rows padded to 4 bytes
        private static QIL_ID MakeImage(int w, int h, int bits, Action<Graphics> draw)
        {
            using (Bitmap bmp = new Bitmap(w, h))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    // Black ground with light shapes, so the grey level is the brightness of what
                    // was drawn.
                    g.Clear(Color.Black);
                    draw(g);
                }
                // Only the red channel is read; every colour the tests draw has equal red, green
                // and blue.
                return QilDllTests.MakeImage(w, h, bits, (x, y, c) => bmp.GetPixel(x, y).R);
            }
        }

        private static QilDisplay MakeDisplay(QIL_ID image)
        {
            // The display goes back to the caller, who disposes it.
            QilDisplay display = new QilDisplay();
            display.Size = new Size(320, 240);
            QilDll.QIL_SetDisplayImage(display.DisplayID, image, true);
            return display;
        }

        private static double DistToLine(PointF p, PointF a, PointF b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            // Perpendicular distance: the cross product of (p - a) and (b - a) is the area of
            // their parallelogram, and dividing by |b - a| gives its height.
            return Math.Abs((p.X - a.X) * dy - (p.Y - a.Y) * dx) / Math.Sqrt(dx * dx + dy * dy);
        }

        [Fact]
        public void GetEngeContour_GivesTheShapeEdgesAndTheLongestWhenAsked()
        {
            using (new BehindLicence())
            {
                QIL_ID image = MakeImage(200, 160, 8, g =>
                {
                    // The rectangle fills x 40..120 and y 30..90, that is pixels 40..119 and
                    // 30..89, so its edges sit at 39.5, 119.5, 29.5 and 89.5 under integer pixel
                    // centres; the small disc gives a shorter second curve.
                    g.FillRectangle(Brushes.White, 40, 30, 80, 60);
                    g.FillEllipse(Brushes.White, 140, 100, 20, 20);
                });
                using (QilDisplay display = MakeDisplay(image))
                {
                    QilDll.QIL_RECTF roi = new QilDll.QIL_RECTF { x = 20, y = 15, w = 160, h = 125 };
                    // Starts as 0; the helper fills in a contour id, checked below to be non-zero.
                    QIL_ID contour = 0;
                    // Handles created after this mark are the ones the leak check below looks at.
                    long mark = QilDllTests.HandleMark();
                    // Called with 0 for the image, yet the curves found are the drawing's, as
                    // shown on the display.
                    List<double[,]> all = Special.GetEngeContour(display, 0, roi, ref contour);
                    Assert.True(all.Count >= 2);
                    Assert.NotEqual(0L, (long)contour);

                    // the longest curve runs round the rectangle (pixels 40..119, 30..89), in image coordinates
                    double[,] longest = all.OrderBy(c => c.GetLength(0)).Last();
                    for (int i = 0; i < longest.GetLength(0); i++)
                    {
                        double x = longest[i, 0], y = longest[i, 1];
                        double d = Math.Min(Math.Min(Math.Abs(x - 39.5), Math.Abs(x - 119.5)), Math.Min(Math.Abs(y - 29.5), Math.Abs(y - 89.5)));
                        Assert.True(d < 2, "point off the rectangle edge: " + x + "," + y);
                    }
                    double[] ext = Extent(longest);
                    // Width and height match 80 and 60 within 2.
                    Assert.InRange(ext[2] - ext[0], 78, 82);
                    Assert.InRange(ext[3] - ext[1], 58, 62);

                    // With the longest-only flag set, a single curve comes back, with the same
                    // point count as the longest of the full list.
                    List<double[,]> one = Special.GetEngeContour(display, image, roi, ref contour, true);
                    Assert.Single(one);
                    Assert.Equal(longest.GetLength(0), one[0].GetLength(0));

                    // the opening step: dilated twice, the rectangle's edge moves out by 2 on each side
                    List<double[,]> grown = Special.GetEngeContour(display, image, roi, ref contour, true, 50, 50, 3, 2, 1);
                    double[] ext2 = Extent(grown[0]);
                    // Width and height must each grow by 3 to 5, about 4, allowing a pixel of
                    // slack.
                    Assert.InRange(ext2[2] - ext2[0] - (ext[2] - ext[0]), 3, 5);
                    Assert.InRange(ext2[3] - ext2[1] - (ext[3] - ext[1]), 3, 5);
                    // the display's copy and the opening's copy are freed: only the tools' own train copies live on, until the tools go
                    long end = QilDllTests.HandleMark();
                    int nToolCopies = 0;
                    // Every id since the mark is tried as a search tool; ids whose train image is
                    // read successfully and has non-zero width count as tool copies.
                    for (long id = mark + 1; id < end; id++)
                    {
                        QIL_ID train = 0;
                        if (QilDll.QIL_SearchToolGetTrainImage(id, ref train) == QilDll.QIL_ERR.Q_ERR_SUCCESS && QilDll.QIL_GetImageWidth(train) > 0)
                            nToolCopies++;
                    }
                    // Live images since the mark must be exactly those tool copies, so every other
                    // image the helper made was freed.
                    Assert.Equal(nToolCopies, QilDllTests.LiveImagesSince(mark));
                }
            }
        }

        [Fact]
        public void HikLineFindRun_GivesTheSegmentOfEachRoiWithALine()
        {
            using (new BehindLicence())
            {
                // Line a runs shallowly down to the right, line b steeply up to the right.
                PointF a0 = new PointF(40, 40), a1 = new PointF(160, 70);
                PointF b0 = new PointF(60, 150), b1 = new PointF(90, 60);
                QIL_ID image = MakeImage(201, 180, 24, g =>
                {
                    using (Pen pen = new Pen(Color.White, 2))
                    {
                        g.DrawLine(pen, a0, a1);
                        g.DrawLine(pen, b0, b1);
                    }
                });
                using (QilDisplay display = MakeDisplay(image))
                {
                    // ROIs along each line, longer than the segment, and one on empty ground
                    List<QilDll.QIL_RECTF> rois = new List<QilDll.QIL_RECTF>();
                    List<float> angles = new List<float>();
                    // The third segment, from (130, 120) to (180, 160), sits where no drawn line
                    // passes: its ROI spans y 128..152, line a stays at y 70 or less, and line b
                    // ends at x = 90.
                    foreach (PointF[] seg in new[] { new[] { a0, a1 }, new[] { b0, b1 }, new[] { new PointF(130, 120), new PointF(180, 160) } })
                    {
                        float cx = (seg[0].X + seg[1].X) / 2, cy = (seg[0].Y + seg[1].Y) / 2;
                        // The ROI is axis-aligned around the segment's midpoint, 20 longer than
                        // the segment and 24 tall; the direction is passed separately in angles.
                        double len = Math.Sqrt(Math.Pow(seg[1].X - seg[0].X, 2) + Math.Pow(seg[1].Y - seg[0].Y, 2)) + 20;
                        rois.Add(new QilDll.QIL_RECTF { x = cx - len / 2, y = cy - 12, w = len, h = 24 });
                        // The segment's angle in degrees plus 3, so the helper is given a
                        // direction 3 degrees off. For line a, atan2(30, 120) is about 14.04 and
                        // is passed as about 17.04; for line b, -71.57 becomes -68.57.
                        angles.Add((float)(Math.Atan2(seg[1].Y - seg[0].Y, seg[1].X - seg[0].X) * 180 / Math.PI) + 3);
                    }
                    List<PointF[]> found = null;
                    string err = "";
                    long mark = QilDllTests.HandleMark();
                    Assert.True(Special.HikLineFindRun(display, new HikBase.LineFind(), rois, angles, ref found, ref err));

                    // Three ROIs give two segments: the empty ROI adds no entry, and the rest keep
                    // the ROIs' order.
                    Assert.Equal(2, found.Count);
                    PointF[][] expected = { new[] { a0, a1 }, new[] { b0, b1 } };
                    for (int k = 0; k < 2; k++)
                    {
                        PointF[] seg = expected[k];
                        foreach (PointF p in found[k])
                        {
                            // Every returned point lies within 2 pixels of its drawn line.
                            Assert.True(DistToLine(p, seg[0], seg[1]) < 2.0, "off the line: " + p);
                        }
                        // the ends are the segment's ends, in either order
                        PointF e0 = found[k][0], e1 = found[k][1];
                        // Pairing the ends both ways and taking the smaller sum accepts either
                        // direction; a total under 8 leaves about 4 pixels for each end.
                        double d = Math.Min(Dist(e0, seg[0]) + Dist(e1, seg[1]), Dist(e0, seg[1]) + Dist(e1, seg[0]));
                        Assert.True(d < 8, "ends " + e0 + " " + e1);
                    }

                    // nothing to find at all
                    Assert.False(Special.HikLineFindRun(display, new HikBase.LineFind(), rois.Skip(2).ToList(), angles.Skip(2).ToList(), ref found, ref err));
                    Assert.Empty(found);
                    // the display's copy and its grey copy are freed
                    Assert.Equal(0, QilDllTests.LiveImagesSince(mark));
                }
            }
        }

        /// <summary>
        /// Bounding box of a curve, as min x, min y, max x, max y.
        /// </summary>
        private static double[] Extent(double[,] c)
        {
            double[] e = { double.MaxValue, double.MaxValue, double.MinValue, double.MinValue };
            for (int i = 0; i < c.GetLength(0); i++)
            {
                e[0] = Math.Min(e[0], c[i, 0]); e[1] = Math.Min(e[1], c[i, 1]);
                e[2] = Math.Max(e[2], c[i, 0]); e[3] = Math.Max(e[3], c[i, 1]);
            }
            return e;
        }

        private static double Dist(PointF a, PointF b)
        {
            return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }

        [Fact]
        public void HikBlobRun_FlagsTheDiscOnTheBorderAndLeavesOutMaskedAndOutside()
        {
            using (new BehindLicence())
            {
                // inside (60,50), across the ROI's right border (140,100), masked (80,100), outside (180,30)
                QIL_ID image = MakeImage(201, 160, 8, g =>
                {
                    // Filled 25-pixel discs. GDI+ puts the first one's centre at 48 + 12.5 = 60.5,
                    // which is pixel 60 in the integer-centre convention the checks use.
                    g.FillEllipse(Brushes.White, 48, 38, 25, 25);
                    g.FillEllipse(Brushes.White, 128, 88, 25, 25);
                    g.FillEllipse(Brushes.White, 68, 88, 25, 25);
                    g.FillEllipse(Brushes.White, 168, 18, 25, 25);
                });
                using (QilDisplay display = MakeDisplay(image))
                {
                    HikBase.BlobFind blobFind = new HikBase.BlobFind();
                    string err = "";
                    // The ROI spans 20..140 by 20..130: the second disc, at x 128..153, straddles
                    // its right edge, and the fourth, at x 168..193, lies outside.
                    RectangleF roi = new RectangleF(20, 20, 120, 110);
                    // The mask, 64..98 by 84..118, covers the third disc, 68..93 by 88..113, with
                    // room to spare.
                    RectangleF[] masks = { new RectangleF(64, 84, 34, 34) };
                    long mark = QilDllTests.HandleMark();
                    Assert.True(Special.HikBlobRun(display, blobFind, roi, 0, masks, true, ref err));

                    List<HikBase.BlobFind.BlobResult> res = blobFind.m_BlobFindResult;
                    // Two blobs, with the inside disc first; the masked disc and the one outside
                    // are left out.
                    Assert.Equal(2, res.Count);
                    Assert.Equal(60, res[0].fCenteroid.X, 0);
                    Assert.Equal(50, res[0].fCenteroid.Y, 0);
                    Assert.False(res[0].bBlobCrossTheBorder);
                    // The short axis of a 25-pixel disc, within 2.
                    Assert.InRange(res[0].fShortAxis, 23, 27);
                    // the ROI grown for circles sees the whole disc on the border
                    Assert.Equal(140, res[1].fCenteroid.X, 0);
                    Assert.Equal(100, res[1].fCenteroid.Y, 0);
                    Assert.True(res[1].bBlobCrossTheBorder);
                    // The bounding rect is the whole disc's and runs past the ROI's right edge at
                    // 140.
                    Assert.Equal(new RectangleF(128, 88, 25, 25), res[1].fRectInfo);

                    // the next run, without masks, finds the disc that was masked
                    Assert.True(Special.HikBlobRun(display, blobFind, roi, 0, null, true, ref err));
                    Assert.Equal(3, blobFind.m_BlobFindResult.Count);
                    Assert.Equal(0, QilDllTests.LiveImagesSince(mark));
                }
            }
        }

        [Fact]
        public void HikBlobRun_ThresholdPolarityHolesSelectionAndCount()
        {
            using (new BehindLicence())
            {
                // bright square with a 3x3 hole, a mid-grey disc (centre 74.5,24.5), a small bright square
                QIL_ID image = MakeImage(120, 80, 8, g =>
                {
                    // A 30 x 30 white square with a 3 x 3 black hole: 900 - 9 = 891 pixels.
                    g.FillRectangle(Brushes.White, 10, 10, 30, 30);
                    g.FillRectangle(Brushes.Black, 20, 20, 3, 3);
                    using (Brush grey = new SolidBrush(Color.FromArgb(120, 120, 120)))
                    {
                        // The disc is grey 120, between the thresholds used below.
                        g.FillEllipse(grey, 60, 10, 30, 30);
                    }
                    // A 6 x 6 square, area 36.
                    g.FillRectangle(Brushes.White, 100, 60, 6, 6);
                });
                using (QilDisplay display = MakeDisplay(image))
                {
                    RectangleF roi = new RectangleF(0, 0, 120, 80);
                    string err = "";
                    // Each run gets a fresh BlobFind, so only the fields set by the lambda differ
                    // from their defaults; results are sorted by falling area so the checks can
                    // index them.
                    Func<Action<HikBase.BlobFind.BlobFindParam>, List<HikBase.BlobFind.BlobResult>> run = set =>
                    {
                        HikBase.BlobFind blobFind = new HikBase.BlobFind();
                        set(blobFind.m_blobFindParam);
                        Assert.True(Special.HikBlobRun(display, blobFind, roi, 0, null, false, ref err));
                        return blobFind.m_BlobFindResult.OrderByDescending(r => r.fArea).ToList();
                    };

                    // single threshold 200, light objects: the two white squares, the hole left open
                    List<HikBase.BlobFind.BlobResult> res = run(p => p.LowThreshold = 200);
                    // At 200 the grey disc is below threshold, and the hole stays open, so the big
                    // square counts 891.
                    Assert.Equal(new float[] { 891, 36 }, res.Select(r => r.fArea));
                    // 116 is four sides of 29, the distance between the centres of the first and
                    // last pixels along one side of the square.
                    Assert.Equal(116, res[0].fPerimeter, 0);
                    // holes under HoleMinArea are filled
                    res = run(p => { p.LowThreshold = 200; p.HoleMinArea = 10; });
                    // The 9-pixel hole is under 10 and is filled, so the square counts all 900
                    // pixels and fills its bounding box, giving rectangularity 100.
                    Assert.Equal(900, res[0].fArea);
                    Assert.Equal(100, res[0].fRectangularity, 0);
                    // double threshold keeps the grey disc only; its roundness and axes
                    res = run(p => { p.ThresholdType = HikBase.BlobFind.nThresholdType.DoubleThreshold; p.LowThreshold = 100; p.HightThreshold = 150; });
                    Assert.Single(res);
                    Assert.Equal(74.5, res[0].fCenteroid.X, 1);
                    Assert.InRange(res[0].fCircularity, 85, 105);
                    // An axis ratio near 100 means the two axes are about equal, as for a disc.
                    Assert.InRange(res[0].fAxisRatio, 95, 100);
                    // automatic threshold with dark polarity: the background (on the border) and the square's hole
                    res = run(p => { p.ThresholdType = HikBase.BlobFind.nThresholdType.AutoThreshold; p.Polarity = HikBase.BlobFind.nPolarity.DarkObject; });
                    Assert.Equal(2, res.Count);
                    Assert.True(res[0].bBlobCrossTheBorder);
                    Assert.Equal(9, res[1].fArea);
                    // The hole covers pixels 20..22, so its centroid is (21, 21).
                    Assert.Equal(new PointF(21, 21), res[1].fCenteroid);
                    // selection by area, then by circularity, and the count limit
                    res = run(p => { p.LowThreshold = 100; p.SelectByArea = true; p.MinArea = 100; p.MaxArea = 800; });
                    Assert.Single(res);
                    Assert.Equal(74.5, res[0].fCenteroid.X, 1);
                    // The circularity window 86..95 keeps the disc and drops both squares.
                    res = run(p => { p.LowThreshold = 100; p.SelectByCircularuty = true; p.MinCircularity = 86; p.MaxCircularity = 95; });
                    Assert.Equal(new[] { 74.5f }, res.Select(r => r.fCenteroid.X));
                    // FindNum 2 keeps two of the three, and the check that both exceed 36 shows
                    // the small square is the one dropped.
                    res = run(p => { p.LowThreshold = 100; p.FindNum = 2; });
                    Assert.Equal(2, res.Count);
                    Assert.True(res.All(r => r.fArea > 36));
                }
            }
        }

        [Fact]
        public void OutPutImage_WritesTheMosaicWithOverlap()
        {
            using (new BehindLicence())
            {
                // 2x2 tiles of 20x12, 24-bit, each of its own grey and with a marker at (1,1)
                QImage[] tiles = new QImage[4];
                for (int k = 0; k < 4; k++)
                {
                    // Greys 40, 80, 120 and 160 for tiles 0 to 3, so each tile can be recognised
                    // in the mosaic.
                    int grey = 40 * (k + 1);
                    tiles[k] = new QImage(MakeImage(20, 12, 24, g =>
                    {
                        g.Clear(Color.FromArgb(grey, grey, grey));
                        // A white marker at (1, 1) of each tile locates that tile's offset.
                        g.FillRectangle(Brushes.White, 1, 1, 1, 1);
                    }));
                }
                string path = Path.Combine(m_strDir, "mosaic.bmp");
                long mark = QilDllTests.HandleMark();
                // The size checks show overlaps of 3 columns and 2 rows: 2 x 20 - 3 = 37 wide and
                // 2 x 12 - 2 = 22 high.
                Assert.True(Special.OutPutImage(path, 2, 2, 2, 3, tiles));
                // the grey copies and the mosaic are freed
                Assert.Equal(0, QilDllTests.LiveImagesSince(mark));

                QIL_ID id = new QIL_ID();
                Assert.Equal(QilDll.QIL_ERR.Q_ERR_SUCCESS, QilDll.QIL_CreateImageFromFile(path, ref id));
                QImage mosaic = new QImage(id);
                Assert.Equal(37, mosaic.Width);
                Assert.Equal(22, mosaic.Height);
                // The 24-bit tiles come out as an 8-bit mosaic.
                Assert.Equal(8, mosaic.BitCount);
                byte[,] px = mosaic.ArrayBits;
                // The corners identify the tiles in row-major order: top-left 40, top-right 80,
                // bottom-left 120, bottom-right 160.
                Assert.Equal(40, px[0, 0]);
                Assert.Equal(80, px[0, 36]);
                Assert.Equal(120, px[21, 0]);
                Assert.Equal(160, px[21, 36]);
                // the later tile covers the overlap; its markers sit at the tile offsets
                Assert.Equal(80, px[5, 17]);
                Assert.Equal(120, px[10, 5]);
                // Markers at (1, 1) plus offsets of 0 or 17 in columns and 0 or 10 in rows.
                Assert.Equal(255, px[1, 1]);
                Assert.Equal(255, px[1, 18]);
                Assert.Equal(255, px[11, 1]);
                Assert.Equal(255, px[11, 18]);

                // A 1 x 3 layout for four tiles is refused.
                Assert.False(Special.OutPutImage(path, 1, 3, 0, 0, tiles));
            }
        }

        [Fact]
        public void CreatCaliFileByBlobResult_WritesAGridTheCalibrateToolLoads()
        {
            // Cfg.ini sits in the application base folder, outside the temporary folder, so its
            // content is saved here and put back in finally.
            string cfgPath = AppDomain.CurrentDomain.BaseDirectory + "\\Cfg.ini";
            string backup = File.Exists(cfgPath) ? File.ReadAllText(cfgPath) : null;
            try
            {
                using (new BehindLicence())
                {
                    // 3 rows x 4 cols, 40 px apart in X and 30 in Y, slightly off square, shuffled
                    Func<int, int, double[]> at = (r, c) => new double[] { 50 + 40 * c + 0.5 * r, 30 + 30 * r - 0.4 * c };
                    List<double[]> centres = new List<double[]>();
                    for (int r = 0; r < 3; r++)
                    {
                        for (int c = 0; c < 4; c++)
                        {
                            centres.Add(at(r, c));
                        }
                    }
                    // A fixed scrambling of the order, so the helper has to sort the centres into
                    // the grid itself.
                    centres = centres.OrderBy(p => (p[0] * 7 + p[1] * 13) % 11).ToList();

                    // Eleven centres for a 3 x 4 grid are refused.
                    Assert.False(Special.CreatCaliFileByBlobResult(centres.Skip(1).ToList(), 240, 160, 3, 4, 2.0, 2.0, 7));
                    // The last argument, 7, becomes the section CALI7.
                    Assert.True(Special.CreatCaliFileByBlobResult(centres, 240, 160, 3, 4, 2.0, 2.0, 7));

                    JIniFile ini = new JIniFile(cfgPath);
                    Assert.True(ini.ReadFile());
                    // Read as integers, the stored spacings are 40 and 30.
                    Assert.Equal(40, ini.GetValueI("CALI7", "HorDist"));
                    Assert.Equal(30, ini.GetValueI("CALI7", "VerDist"));

                    QilCalibrateTool tool = new QilCalibrateTool();
                    Assert.True(tool.LoadParamFromIniFile(ini, "CALI7"));
                    int nRow = 0, nCol = 0;
                    tool.GetGridRowsCol(ref nRow, ref nCol);
                    Assert.Equal(3, nRow);
                    Assert.Equal(4, nCol);
                    for (int r = 0; r < 3; r++)
                    {
                        for (int c = 0; c < 4; c++)
                        {
                            // Each grid point must equal the unscrambled centre at (r, c) to 3
                            // decimals, so the helper has restored row-major order.
                            QilDll.QIL_POINTF pt = tool.GetGridPoint(r, c);
                            Assert.Equal(at(r, c)[0], pt.x, 3);
                            Assert.Equal(at(r, c)[1], pt.y, 3);
                        }
                    }
                }
            }
            finally
            {
                // With no file before the test, the one written is deleted; otherwise the old text
                // is written back.
                if (backup == null)
                {
                    File.Delete(cfgPath);
                }
                else
                {
                    File.WriteAllText(cfgPath, backup);
                }
            }
        }

        [Fact]
        public void ParamFiles_RoundTrip()
        {
            // [MilEdge]
            string path = Path.Combine(m_strDir, "edge.ini");
            // Non-default values everywhere, including a fractional x and the flag true, so each
            // field's round trip shows.
            Special.WriteMilEdgeToolParam(path, new QilDll.QIL_RECTF { x = 1.5, y = 2, w = 30, h = 40 }, 60, 70, 4, 1, 2, true);
            QilDll.QIL_RECTF roi = new QilDll.QIL_RECTF();
            int smooth = 0, gap = 0, cont = 0, morphType = 0, morphCount = 0;
            bool one = false;
            Special.ReadMilEdgeToolParam(path, ref roi, ref smooth, ref gap, ref cont, ref morphType, ref morphCount, ref one);
            Assert.Equal(new double[] { 1.5, 2, 30, 40 }, new[] { roi.x, roi.y, roi.w, roi.h });
            Assert.Equal(new[] { 60, 70, 4, 1, 2 }, new[] { smooth, gap, cont, morphType, morphCount });
            Assert.True(one);

            // [LineROI]
            path = Path.Combine(m_strDir, "line.ini");
            List<QilDll.QIL_RECTF> rois = new List<QilDll.QIL_RECTF> { new QilDll.QIL_RECTF { x = 1, y = 2, w = 3, h = 4 }, new QilDll.QIL_RECTF { x = 5, y = 6, w = 7, h = 8.5 } };
            Special.WriteHikLineParam(path, rois, new List<float> { 10, -22.5f });
            List<QilDll.QIL_RECTF> rois2 = null;
            List<float> angles2 = null;
            Special.LoadHikLineParam(path, ref rois2, ref angles2);
            // Both lists compare equal element by element, the fractional 8.5 included.
            Assert.Equal(rois, rois2);
            Assert.Equal(new List<float> { 10, -22.5f }, angles2);

            // [ROI], [Param], [Mask<i>]
            path = Path.Combine(m_strDir, "blob.ini");
            HikBase.BlobFind blob = new HikBase.BlobFind();
            // every parameter away from its default: flags on, numbers and enums distinct
            System.Reflection.FieldInfo[] fields = typeof(HikBase.BlobFind.BlobFindParam).GetFields();
            for (int i = 0; i < fields.Length; i++)
            {
                Type t = fields[i].FieldType;
                Array e = t.IsEnum ? Enum.GetValues(t) : null;
                // Bools become true, and enums move to the value after their current one, wrapping
                // to the first. Other fields get 11 + i converted to their type, so numeric fields
                // differ from each other; field 3, if it is an int, gets 14.
                object v = t == typeof(bool) ? true : e != null ? e.GetValue((Array.IndexOf(e, fields[i].GetValue(blob.m_blobFindParam)) + 1) % e.Length) : Convert.ChangeType(11 + i, t);
                fields[i].SetValue(blob.m_blobFindParam, v);
            }
            RectangleF[] masks = { new RectangleF(1, 2, 3, 4), new RectangleF(5, 6, 7, 8) };
            // Two masks, angle 12.5 and the flag true, all read back below.
            Special.WriteHikBlobParam(path, blob, new QilDll.QIL_RECTF { x = 9, y = 8, w = 70, h = 60 }, 12.5f, true, 2, masks);

            HikBase.BlobFind blob2 = new HikBase.BlobFind();
            QilDll.QIL_RECTF rect = new QilDll.QIL_RECTF();
            float angle = 0;
            bool circle = false;
            int nMask = 0;
            RectangleF[] masks2 = null;
            Special.LoadHikBlobParam(path, blob2, ref rect, ref angle, ref circle, ref nMask, ref masks2);
            Assert.Equal(new double[] { 9, 8, 70, 60 }, new[] { rect.x, rect.y, rect.w, rect.h });
            Assert.Equal(12.5f, angle);
            Assert.True(circle);
            Assert.Equal(masks, masks2);
            // Every field of the parameters, in declaration order, must come back equal.
            Assert.Equal(fields.Select(f => f.GetValue(blob.m_blobFindParam)), fields.Select(f => f.GetValue(blob2.m_blobFindParam)));
        }

        [Fact]
        public void GetImageGrayRadio_CountsFromMinUpToButNotMax()
        {
            byte[,] a = { { 0, 9, 10, 11 }, { 19, 20, 21, 255 } };
            // Values are counted where min <= v < max: 10, 11 and 19 for 10..20, with 9 and 20
            // left out.
            Assert.Equal(3, Special.GetImageGrayRadio(a, 10, 20));
            // 0..256 takes in all eight values, 255 included.
            Assert.Equal(8, Special.GetImageGrayRadio(a, 0, 256));
        }
    }
}
