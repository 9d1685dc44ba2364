/*
 * Tests the grid calibration tool against synthetic images of dark dots whose true centres are
 * known. DrawGrid computes each dot centre first and then shades every pixel by how many of its
 * 4x4 sub-samples fall inside a dot. RunOnGrid runs a tool on a 6 x 8 grid, and most tests then
 * compare its grid points, pixel corrections and logical conversions against those centres.
 * Copies, CopyFrom targets and tools reloaded from saved files must convert the same points alike.
 * Other cases cover grids set from user points, a grid too small to calibrate, a search rectangle,
 * a linearity table and an ini file written by another test class.
 */
using System;
using System.IO;
using LorroviaMath;
using LorroviaTool;
using PelviLio;
using PelviLio.Extend_Evnora;
using Xunit;
using static PelviLio.Tests.QilDllTests;

namespace PelviLio.Tests
{
    /// <summary>
    /// xUnit runs test classes in the same "QIL" collection one after another, never in parallel.
    /// </summary>
    [Collection("QIL")]
    public class CalibrateTests : TempFolderTest
    {
        // an 8-bit image (rows padded to 4 bytes) of dark round dots on white, pixel (x, y) centred at (x, y),
        // edges anti-aliased by 4x4 sub-samples; dot (row r, col c) at cen + rotated((c - cm) * sp, (r - rm) * sp)
        internal static QIL_ID DrawGrid(int w, int h, int nRow, int nCol, double sp, double radius, double angDeg, out QilDll.QIL_POINTF[,] pts)
        {
            // The lambda below reads the centres through the local grid, because a C# lambda
            // cannot capture an out parameter such as pts.
            QilDll.QIL_POINTF[,] grid = pts = new QilDll.QIL_POINTF[nRow, nCol];
            // The angle is turned into radians, and its cosine and sine are computed once for all
            // dots.
            double a = angDeg * Math.PI / 180, cs = Math.Cos(a), sn = Math.Sin(a);
            for (int r = 0; r < nRow; r++)
            {
                for (int c = 0; c < nCol; c++)
                {
                    // Offsets are taken from the middle of the grid, so an even count puts no dot
                    // at the centre: with nCol = 8 and sp = 40, column 0 sits 3.5 steps, or 140
                    // pixels, left of the middle.
                    double dx = (c - (nCol - 1) / 2.0) * sp, dy = (r - (nRow - 1) / 2.0) * sp;
                    // The offset is rotated and added to the image centre; for a 400 x 320 image
                    // that centre is (200, 160).
                    pts[r, c].x = w / 2.0 + dx * cs - dy * sn;
                    pts[r, c].y = h / 2.0 + dx * sn + dy * cs;
                }
            }
            // The callback gives the grey value of pixel (x, y); ch is not used.
            return QilDllTests.MakeImage(w, h, 8, (x, y, ch) =>
            {
                int inside = 0;
                foreach (QilDll.QIL_POINTF p in grid)
                {
                    // A cheap bounding-box test skips dots too far away to touch this pixel.
                    // Sub-samples lie at most 0.375 from the pixel centre, so radius + 1 is a wide
                    // enough margin.
                    if (Math.Abs(p.x - x) > radius + 1 || Math.Abs(p.y - y) > radius + 1)
                        continue;
                    for (int k = 0; k < 16; k++)
                    {
                        // The sample offsets in each axis are -0.375, -0.125, 0.125 and 0.375: k %
                        // 4 picks the column and k / 4 picks the row of the 4x4 pattern.
                        double sx = x - 0.375 + (k % 4) * 0.25 - p.x, sy = y - 0.375 + (k / 4) * 0.25 - p.y;
                        if (sx * sx + sy * sy <= radius * radius)
                            inside++;
                    }
                }
                // Uncovered pixels are 250 and fully covered ones are 20. Integer division rounds
                // down: half coverage (inside = 8) gives 250 - 1840 / 16 = 250 - 115 = 135.
                return 250 - 230 * inside / 16;
            });
        }

        // a 6 x 8 grid (even, not square), 40 pixels apart, turned by 3 degrees, found and set to 5 mm spacing
        private static QilCalibrateTool RunOnGrid(out QilDll.QIL_POINTF[,] pts, out QIL_ID image)
        {
            // The image is 400 x 320 pixels, with 6 x 8 dots 40 pixels apart, radius 7, turned by
            // 3 degrees.
            image = DrawGrid(400, 320, 6, 8, 40, 7, 3, out pts);
            QilCalibrateTool tool = new QilCalibrateTool();
            tool.Row = 6;
            tool.Column = 8;
            // One grid step of 40 pixels becomes 5 logical units in each axis, so a pixel length
            // is worth 0.125.
            tool.SpacingX = 5;
            tool.SpacingY = 5;
            // This is the logical position given to the grid centre, which the conversion test
            // checks.
            tool.CenterX = 100;
            tool.CenterY = 50;
            tool.SetInputImage(image, true);
            tool.Run();
            tool.GetAllGridPoint();
            return tool;
        }

        /// <summary>
        /// Calipoint corrects its argument in place. QIL_POINTF is a struct, because its array
        /// elements are assigned field by field, so this wrapper corrects a copy and leaves the
        /// caller's point as it was.
        /// </summary>
        private static QilDll.QIL_POINTF Cali(QilCalibrateTool tool, QilDll.QIL_POINTF pt)
        {
            tool.Calipoint(ref pt);
            return pt;
        }

        /// <summary>
        /// Each axis is checked on its own, so the tolerance is a square box rather than a
        /// distance.
        /// </summary>
        private static void Near(QilDll.QIL_POINTF want, QilDll.QIL_POINTF got, double tol)
        {
            Assert.True(Math.Abs(want.x - got.x) <= tol && Math.Abs(want.y - got.y) <= tol,
                "want (" + want.x + ", " + want.y + ") got (" + got.x + ", " + got.y + ")");
        }

        [Fact]
        public void RunFindsTheGridRowByRow()
        {
            using (new BehindLicence())
            {
                QilDll.QIL_POINTF[,] pts;
                QIL_ID image;
                QilCalibrateTool tool = RunOnGrid(out pts, out image);
                Assert.True(tool.IsCalibrate);
                int nRow = 0, nCol = 0;
                // The call overwrites the 0s, so the asserts below see the tool's counts.
                tool.GetGridRowsCol(ref nRow, ref nCol);
                Assert.Equal(6, nRow);
                Assert.Equal(8, nCol);
                // The first, a middle and the last row and column are sampled. Found points must
                // lie within 0.1 pixel of the drawn centres in the original, rotated image.
                foreach (int r in new[] { 0, 2, 5 })
                {
                    foreach (int c in new[] { 0, 3, 7 })
                    {
                        Near(pts[r, c], tool.GetGridPoint(r, c), 0.1);
                    }
                }
                // After the run the tool still holds the 400-pixel-wide input image.
                Assert.Equal(400, QilDll.QIL_GetImageWidth(tool.GetInputImage()));
                tool.Dispose();
            }
        }

        [Fact]
        public void PixelAndLogicalConversionsFollowTheGrid()
        {
            using (new BehindLicence())
            {
                QilDll.QIL_POINTF[,] pts;
                QIL_ID image;
                QilCalibrateTool tool = RunOnGrid(out pts, out image);
                // the corrected grid is upright, 40 pixels a step; the centre dot (row 3, col 4) is (100, 50) mm, Y up
                QilDll.QIL_POINTF log = tool.PixelPtToLogPt(Cali(tool, pts[1, 2]));
                Near(Pt(100 - 2 * 5, 50 + 2 * 5), log, 0.01);
                // Converting back to pixels must give the corrected pixel point exactly, within
                // 1e-9.
                Near(Cali(tool, pts[1, 2]), tool.LogPtToPixelPt(log), 1e-9);
                Assert.Equal(5, tool.PixelLenToLogLenX(40), 2);
                Assert.Equal(5, tool.PixelLenToLogLenY(40), 2);
                // 10 logical units at 40 pixels per 5 units is 80 pixels in each axis.
                Assert.Equal(80, tool.LogPtToPixelPtX(10), 1);
                Assert.Equal(80, tool.LogPtToPixelPtY(10), 1);
                tool.Dispose();
            }
        }

        [Fact]
        public void CaliImageStraightensTheGrid()
        {
            using (new BehindLicence())
            {
                QilDll.QIL_POINTF[,] pts;
                QIL_ID image;
                QilCalibrateTool tool = RunOnGrid(out pts, out image);
                // The same image id is reused below, which shows CaliImage writes its correction
                // into the image it is given.
                tool.CaliImage(image);
                // A second tool, given no spacing or centre, just finds the dots in the corrected
                // image.
                QilCalibrateTool check = new QilCalibrateTool();
                check.Row = 6;
                check.Column = 8;
                check.SetInputImage(image, false);
                check.Run();
                Assert.True(check.IsCalibrate);
                for (int c = 0; c < 8; c++)
                {
                    // Dots in the corrected image must sit where Calipoint sends the original
                    // centres, for the top and bottom rows.
                    Near(Cali(tool, pts[0, c]), check.GetGridPoint(0, c), 0.2);
                    Near(Cali(tool, pts[5, c]), check.GetGridPoint(5, c), 0.2);
                    // Every dot of row 0 lies within 0.3 pixel of the first dot's height, so the
                    // 3-degree turn has been removed.
                    Assert.InRange(check.GetGridPoint(0, c).y - check.GetGridPoint(0, 0).y, -0.3, 0.3);
                }
                tool.Dispose();
                check.Dispose();
            }
        }

        [Fact]
        public void CopiesConvertLikeTheOriginal()
        {
            using (new BehindLicence())
            {
                QilDll.QIL_POINTF[,] pts;
                QIL_ID image;
                QilCalibrateTool tool = RunOnGrid(out pts, out image);
                // Two ways of copying are compared: GetToolCopy makes a new tool, while CopyFrom
                // fills one that already exists.
                QilCalibrateTool copy = tool.GetToolCopy();
                QilCalibrateTool into = new QilCalibrateTool();
                into.CopyFrom(tool);
                // (33, 250) is not a dot centre, so this checks the correction between grid points
                // too.
                QilDll.QIL_POINTF want = tool.PixelPtToLogPt(Cali(tool, Pt(33, 250)));
                string strFile = Path.Combine(m_strDir, "copy.ini");
                foreach (QilCalibrateTool t in new[] { copy, into })
                {
                    Assert.True(t.IsCalibrate);
                    Assert.Equal(6, t.Row);
                    Assert.Equal(8, t.Column);
                    // Copies must convert exactly, within 1e-9. The looser 1e-6 below applies
                    // after the values go through a saved file.
                    Near(want, t.PixelPtToLogPt(Cali(t, Pt(33, 250))), 1e-9);
                    Assert.Equal(400, QilDll.QIL_GetImageWidth(t.GetInputImage()));
                    // the copy's saved file loads into a tool that converts alike
                    Assert.True(t.SaveParamToFile(strFile));
                    QilCalibrateTool load = new QilCalibrateTool();
                    Assert.True(load.LoadParamFromFile(strFile));
                    Near(want, load.PixelPtToLogPt(Cali(load, Pt(33, 250))), 1e-6);
                    load.Dispose();
                }
                // the copy is the copy's own: the original stays calibrated after the copy is gone
                copy.Dispose();
                Assert.True(tool.IsCalibrate);
                tool.Dispose();
                into.Dispose();
            }
        }

        [Fact]
        public void SavedCalibrationLoadsIntoANewTool()
        {
            using (new BehindLicence())
            {
                QilDll.QIL_POINTF[,] pts;
                QIL_ID image;
                QilCalibrateTool tool = RunOnGrid(out pts, out image);
                string strFile = Path.Combine(m_strDir, "cali.ini");
                Assert.True(tool.SaveParamToFile(strFile));
                QilCalibrateTool load = new QilCalibrateTool();
                Assert.True(load.LoadParamFromFile(strFile));
                Assert.True(load.IsCalibrate);
                Assert.Equal(6, load.Row);
                Assert.Equal(8, load.Column);
                // Two points away from the dots and one dot centre are compared between the
                // original tool and the reloaded one.
                foreach (QilDll.QIL_POINTF p in new[] { Pt(33, 250), Pt(380, 20), pts[4, 6] })
                {
                    Near(tool.PixelPtToLogPt(Cali(tool, p)), load.PixelPtToLogPt(Cali(load, p)), 1e-6);
                }
                tool.Dispose();
                load.Dispose();
            }
        }

        // nRow x nCol points seen 50 pixels apart, turned by -4 degrees about (300, 200)
        private static Pt2d[,] UserGrid(int nRow, int nCol)
        {
            Pt2d[,] list = new Pt2d[nRow, nCol];
            for (int i = 0; i < nRow; i++)
            {
                for (int j = 0; j < nCol; j++)
                {
                    // Integer division sets the centre index: nCol = 7 gives 7 / 2 = 3, so column
                    // 3 is at x offset 0 and column 0 at -150. For an even count the centre is not
                    // the middle.
                    Pt2d p = new Pt2d((j - nCol / 2) * 50, (i - nRow / 2) * 50);
                    p.Rotate(-4 * Math.PI / 180);
                    // The rotated offset is moved so the grid centres on (300, 200).
                    list[i, j] = new Pt2d(300 + p.X, 200 + p.Y);
                }
            }
            return list;
        }

        [Fact]
        public void CopiesOfAUserSetGridSaveLikeTheOriginal()
        {
            using (new BehindLicence())
            {
                QilDll.QIL_POINTF[,] pts;
                QIL_ID image;
                QilCalibrateTool found = RunOnGrid(out pts, out image);
                QilCalibrateTool user = new QilCalibrateTool();
                Assert.True(user.SetGridParam(0, 0, 2, 2, 5, 7, 600, 400, 50, 50, UserGrid(5, 7)));
                // into was user-set before, with another grid
                QilCalibrateTool into = new QilCalibrateTool();
                Assert.True(into.SetGridParam(1, 1, 3, 3, 7, 9, 640, 480, 45, 45, UserGrid(7, 9)));
                // The user-set source is copied first and the found one second. The later save
                // comparison therefore shows CopyFrom replaces what an earlier copy and the
                // original user grid left.
                foreach (QilCalibrateTool src in new[] { user, found })
                {
                    into.CopyFrom(src);
                    QilCalibrateTool copy = src.GetToolCopy();
                    Assert.True(src.SaveParamToFile(Path.Combine(m_strDir, "src.ini")));
                    foreach (QilCalibrateTool t in new[] { copy, into })
                    {
                        Assert.True(t.SaveParamToFile(Path.Combine(m_strDir, "copy.ini")));
                        // A copy must save byte-for-byte the same text as its source.
                        Assert.Equal(File.ReadAllText(Path.Combine(m_strDir, "src.ini")), File.ReadAllText(Path.Combine(m_strDir, "copy.ini")));
                    }
                    copy.Dispose();
                }
                found.Dispose();
                user.Dispose();
                into.Dispose();
            }
        }

        [Fact]
        public void SetGridParamCalibratesFromUserPoints()
        {
            using (new BehindLicence())
            {
                // 5 rows x 7 columns seen 50 pixels apart, turned by -4 degrees about (300, 200)
                Pt2d[,] list = UserGrid(5, 7);
                QilCalibrateTool tool = new QilCalibrateTool();
                Assert.True(tool.SetGridParam(0, 0, 2, 2, 5, 7, 600, 400, 50, 50, list));
                Assert.True(tool.IsCalibrate);
                // After correction, list[0, 0] lands upright at 3 columns left and 2 rows above
                // (300, 200): (300 - 150, 200 - 100) = (150, 100).
                Near(Pt(300 - 150, 200 - 100), Cali(tool, Pt(list[0, 0].X, list[0, 0].Y)), 1e-6);
                // The same point is 3 steps left and 2 steps up at 2 units a step (50 pixels = 2,
                // as below), so it maps to (-6, 4) with Y up.
                Near(Pt(-6, 4), tool.PixelPtToLogPt(Cali(tool, Pt(list[0, 0].X, list[0, 0].Y))), 1e-6);
                Assert.Equal(2, tool.PixelLenToLogLenX(50), 6);
                // a grid with no pixel spacing is refused
                Assert.False(tool.SetGridParam(0, 0, 2, 2, 5, 7, 600, 400, 0, 50, list));
                tool.Dispose();
            }
        }

        [Fact]
        public void TooSmallAGridIsNotACalibration()
        {
            using (new BehindLicence())
            {
                QilDll.QIL_POINTF[,] pts;
                // A 4 x 4 grid is drawn, but the tool asks for 6 x 6, which cannot be found.
                QIL_ID image = DrawGrid(300, 300, 4, 4, 40, 7, 0, out pts);
                QilCalibrateTool tool = new QilCalibrateTool();
                tool.Row = 6;
                tool.Column = 6;
                tool.SetInputImage(image, false);
                tool.Run();
                tool.GetAllGridPoint();
                Assert.False(tool.IsCalibrate);
                // Starting at -1 makes the zero-product assert fail unless the call writes at
                // least one zero count.
                int nRow = -1, nCol = -1;
                tool.GetGridRowsCol(ref nRow, ref nCol);
                // The product is zero when either count is zero.
                Assert.Equal(0, nRow * nCol);
                QilDll.QIL_POINTF p = Pt(12.5, 7.5);
                tool.Calipoint(ref p);
                // An uncalibrated tool leaves a point exactly as it was; the tolerance is 0.
                Near(Pt(12.5, 7.5), p, 0);
                tool.Dispose();
            }
        }

        [Fact]
        public void SearchRectangleLimitsTheDots()
        {
            using (new BehindLicence())
            {
                // a 4 x 4 grid, of which the rectangle holds the 3 x 3 at the bottom right
                QilDll.QIL_POINTF[,] pts;
                // With spacing 50 on a 300 x 300 image, the dots sit at 75, 125, 175 and 225 in
                // each axis. The rectangle spans 110 to 240 and holds 125, 175 and 225, so drawn
                // dot (1, 1) becomes found dot (0, 0).
                QIL_ID image = DrawGrid(300, 300, 4, 4, 50, 7, 0, out pts);
                QilCalibrateTool tool = new QilCalibrateTool();
                tool.Row = 3;
                tool.Column = 3;
                QilDll.QIL_RECTF rect = new QilDll.QIL_RECTF();
                rect.x = 110;
                rect.y = 110;
                rect.w = 130;
                rect.h = 130;
                tool.SetSearchCaliPointRect(rect);
                Assert.Equal(130, tool.GetSearchCaliPointRect().w);
                tool.SetInputImage(image, false);
                tool.Run();
                Assert.True(tool.IsCalibrate);
                Near(pts[1, 1], tool.GetGridPoint(0, 0), 0.1);
                Near(pts[3, 3], tool.GetGridPoint(2, 2), 0.1);
                tool.Dispose();
            }
        }

        [Fact]
        public void LinearityTableCorrectsAlongX()
        {
            using (new BehindLicence())
            {
                QilCalibrateTool tool = new QilCalibrateTool();
                // pixel 0 -> 0, pixel 100 -> 110, pixel 200 -> 200
                Assert.True(tool.SetLineaParam(true, 200, 3, new[] { 0, 100, 200 }, new[] { 0.0, 110, 200 }));
                QilDll.QIL_POINTF p = Pt(50, 30);
                // Pixel x = 50 lies halfway between table pixels 0 and 100, so it maps halfway
                // between 0 and 110, to 55. Y is left unchanged.
                tool.Calipoint(ref p);
                Near(Pt(55, 30), p, 1e-9);
                bool bEnable = false;
                int nWidth = 0, nLen = 0;
                // The buffers are larger than the 3 entries that are set; only the first three are
                // filled.
                int[] pix = new int[8];
                double[] lin = new double[8];
                Assert.True(tool.GetLineaParam(ref bEnable, ref nWidth, ref nLen, pix, lin));
                Assert.True(bEnable);
                Assert.Equal(200, nWidth);
                Assert.Equal(3, nLen);
                Assert.Equal(110, lin[1]);
                tool.Dispose();
            }
        }

        [Fact]
        public void CameraRotateCaliIniLoadsIntoCalibrateTool()
        {
            using (new BehindLicence())
            {
                string strFile = Path.Combine(m_strDir, "rotate.ini");
                PlainJobTests.SaveRotateCaliIni(strFile, 10);

                JIniFile ini = new JIniFile(strFile);
                ini.ReadFile();
                QilCalibrateTool tool = new QilCalibrateTool();
                // The points are read from the "PARAM" section of the already-read ini file.
                Assert.True(tool.LoadParamFromIniFile(ini, "PARAM"));
                Assert.True(tool.IsCalibrate);
                // 9 rows x 11 columns 102 pixels apart = 0.51 mm; each point saved as R{row}_C{col} goes to its place in the upright grid, Y up
                Assert.Equal(0.51, tool.PixelLenToLogLenX(102), 6);
                Assert.Equal(0.51, tool.PixelLenToLogLenY(102), 6);
                for (int r = 0; r < 9; r++)
                {
                    for (int c = 0; c < 11; c++)
                    {
                        string strKey = "R" + r + "_C" + c;
                        // Each saved raw point is read back from its _X and _Y keys and corrected.
                        QilDll.QIL_POINTF p = Cali(tool, Pt(ini.GetValueF("PARAM", strKey + "_X"), ini.GetValueF("PARAM", strKey + "_Y")));
                        // The centre, column 5 and row 4, lands at (640, 512). For example, row 0,
                        // column 0 lands at (640 - 510, 512 - 408) = (130, 104).
                        Near(Pt(640 + (c - 5) * 102, 512 + (r - 4) * 102), p, 1e-6);
                        // Row 0, column 0 gives ((0 - 5) * 0.51, (4 - 0) * 0.51) = (-2.55, 2.04),
                        // with Y growing upward as rows go up.
                        Near(Pt((c - 5) * 0.51, (4 - r) * 0.51), tool.PixelPtToLogPt(p), 1e-6);
                    }
                }
                tool.Dispose();
            }
        }
    }
}
