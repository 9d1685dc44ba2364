/*
 * Runs WQilSearchPatternTool.Run_Extend on drawn images and checks the positions, angles, scores
 * and outlines it finds. The setups are a trained model on the InitFlag 1 path, an extended
 * circle, a default cross and three line-finding configurations. Each test holds the licence
 * through m_licence for its whole life and uses the temp folder as the process's working folder.
 * Dispose undoes both and zeroes QilDll.InitFlag; all of this is static state, which is why the
 * class shares the serial QIL collection. Each test sets a pattern and an input image, then calls
 * GetPatternParam_Extend once before its first Run_Extend; later runs on a new image skip that
 * call.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PelviLio;
using PelviLio.Extend_Evnora;
using Xunit;
using static PelviLio.Tests.SearchTests;

namespace PelviLio.Tests
{
    // WQilSearchPatternTool.Run_Extend in each mode, on shapes the tests draw
    [Collection("QIL")]
    public class WSearchTests : TempFolderTest
    {
        /// <summary>
        /// Saved so that Dispose can put it back, since CurrentDirectory is process-wide.
        /// </summary>
        private readonly string m_cwd = Environment.CurrentDirectory;
        /// <summary>
        /// This is a field initialiser, so the licence is on before the constructor body runs, and
        /// xUnit makes a new instance per test, so it covers exactly one test.
        /// </summary>
        private readonly BehindLicence m_licence = new BehindLicence();

        public WSearchTests()
        {
            // the cut-line check writes its strips to "D:\Line.bmp" ...: here files of the working folder
            Environment.CurrentDirectory = m_strDir;
        }

        public override void Dispose()
        {
            // Restored first, so the temp folder that base.Dispose deletes is no longer the
            // process's working folder.
            Environment.CurrentDirectory = m_cwd;
            if (QilDll.InitFlag == 1)
            {
                // the Hikvision path keeps its train image in StartupPath\Train.bmp
                File.Delete(Application.StartupPath + "\\Train.bmp");
            }
            // InitFlag is static, so it is set back to 0 even for tests that never changed it.
            QilDll.InitFlag = 0;
            m_licence.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Builds a line-finding tool trained on a rect turned ang degrees. It searches ±20
        /// degrees, scales of 80 to 200, score 50 and one result. Callers change any of these after
        /// it returns.
        /// </summary>
        private static WQilSearchPatternTool LineTool(int mode, QilDll.QIL_RECTF rect, double ang, QIL_ID image)
        {
            WQilSearchPatternTool tool = new WQilSearchPatternTool();
            tool.FindLineMode = true;
            // line modes: p1 smoothness, p2 gap, p3 continuity, p4 mode bits (1 lines along X)
            tool.SetPatternParam(QilSearchPatternTool.QilPatternType.Edge, new QilDll.QIL_POINTF(), 50, 3, 50, mode);
            tool.SetTrainRectAffine(rect, ang);
            tool.MinSearchAngle = -20;
            tool.MaxSearchAngle = 20;
            tool.MinSearchScale = 80;
            tool.MaxSearchScale = 200;
            tool.MinSearchScore = 50;
            tool.MaxSearchCount = 1;
            tool.SetInputImage(image);
            return tool;
        }

        // the u coordinate of an image point in a frame turned ang degrees about (cx, cy)
        private static double U(double cx, double cy, double ang, PointF p)
        {
            double a = ang * Math.PI / 180;
            // The point is shifted to the centre and rotated. For ang 0 this is p.X - cx; for ang
            // + 90 it is zero along the line through the centre with direction (cos ang, -sin
            // ang).
            return (p.X - cx) * Math.Cos(a) - (p.Y - cy) * Math.Sin(a);
        }

        [Fact]
        public void HikBackendTrainsAndFinds()
        {
            // 1 selects the other backend, whose train image file Dispose deletes.
            QilDll.InitFlag = 1;
            WQilSearchPatternTool tool = new WQilSearchPatternTool();
            TrainL(tool);
            Assert.Equal(QilSearchPatternTool.QilPatternType.Edge, tool.PatternType);
            QIL_ID image = Draw(400, 300, L(250, 140, 25));
            // Marked just before SetInputImage, so any image that the call leaves alive would be
            // counted.
            long mark = QilDllTests.HandleMark();
            tool.SetInputImage(image);
            Assert.Equal(0, QilDllTests.LiveImagesSince(mark));
            tool.GetPatternParam_Extend();
            Assert.True(tool.Run_Extend(false, null));
            Assert.Equal(1, tool.SearchResultCount);
            QilDll.CQilSearchResult r = tool.SearchResultList[0];
            // The origin is expected within 1 pixel of Place at the drawn L's position and angle,
            // with offset (-30, -25).
            AssertNear(Place(250, 140, 25, -30, -25), r.fOriginX, r.fOriginY, 1);
            // Hikvision's angle: clockwise on screen
            Assert.InRange(r.fAngle, -26, -24);
            Assert.True(r.fScore > 90);
        }

        [Fact]
        public void ExtendedCircleAndItsOutline()
        {
            WQilSearchPatternTool tool = new WQilSearchPatternTool();
            // The circle's size parameter is 20, and a disc drawn with radius 22 should come out
            // at scale 22 / 20 = 1.1, inside the 1.06 to 1.14 range checked below.
            tool.SetPatternParam(QilSearchPatternTool.QilPatternType.Circle, new QilDll.QIL_POINTF(), 20, 0, 0, 0);
            tool.ModelIsExtend = true;
            tool.MinSearchScore = 70;
            // The rect spans x 40 to 170 and y 30 to 150; it takes in the disc at (100, 90) but
            // not the small one at (20, 20), so one result is expected.
            tool.SetSearchRect(new QilDll.QIL_RECTF { x = 40, y = 30, w = 130, h = 120 });
            tool.SetInputImage(Draw(200, 180, Disc(100, 90, 22), Disc(20, 20, 10)));
            tool.GetPatternParam_Extend();
            Assert.True(tool.Run_Extend(false, null));
            Assert.Equal(1, tool.SearchResultCount);
            QilDll.CQilSearchResult r = tool.Extend_Circle_Result;
            Assert.Equal(100, r.fOriginX, 0);
            Assert.Equal(90, r.fOriginY, 0);
            Assert.InRange(r.fScale, 1.06, 1.14);

            PointF[][] curves = null;
            string err = "";
            Assert.True(tool.GetResultFindCurveInBaseImage(0, ref curves, ref err));
            // The first result's outline has 101 points, each checked to lie 21 to 23 pixels from
            // the centre.
            Assert.Equal(101, curves[0].Length);
            Assert.All(curves[0], p => Assert.InRange(Math.Sqrt((p.X - 100) * (p.X - 100) + (p.Y - 90) * (p.Y - 90)), 21, 23));

            // no disc of that size in the search rect
            tool.SetInputImage(Draw(200, 180, Disc(100, 90, 10)));
            tool.Run_Extend(false, null);
            // The count drops to 0 instead of keeping the first run's result.
            Assert.Equal(0, tool.SearchResultCount);
        }

        [Fact]
        public void DefaultSearchOfACrossAndItsOutline()
        {
            WQilSearchPatternTool tool = new WQilSearchPatternTool();
            tool.SetPatternParam(QilSearchPatternTool.QilPatternType.Cross, new QilDll.QIL_POINTF(), 60, 40, 10, 8);
            tool.MinSearchAngle = -45;
            tool.MaxSearchAngle = 45;
            // Up to 3 results are allowed, yet only the cross matches and the disc at (50, 50) is
            // not counted.
            tool.MaxSearchCount = 3;
            // Train succeeds here before any input image has been set.
            Assert.True(tool.Train());
            tool.SetInputImage(Draw(320, 240, Cross(150, 120, 10), Disc(50, 50, 20)));
            tool.GetPatternParam_Extend();
            Assert.True(tool.Run_Extend(false, null));
            Assert.Equal(1, tool.SearchResultCount);
            Assert.InRange(tool.SearchResultList[0].fAngle, 9, 11);
            PointF[][] outline = null;
            string err = "";
            Assert.True(tool.GetResultFindCurveInBaseImage(0, ref outline, ref err));
            // outline points 0, 2, 6: the cross's corners (-30, -4), (-5, -20), (30, 4) turned 10 degrees
            double[,] corners = { { -30, -4 }, { -5, -20 }, { 30, 4 } };
            int[] at = { 0, 2, 6 };
            for (int i = 0; i < 3; i++)
            {
                QilDll.QIL_POINTF c = Place(150, 120, 10, corners[i, 0], corners[i, 1]);
                Assert.True(Math.Abs(outline[0][at[i]].X - c.x) < 1 && Math.Abs(outline[0][at[i]].Y - c.y) < 1, outline[0][at[i]].ToString());
            }
            // the origin axis angle is added to the result's angle
            tool.SetTrainOrigin(new QilDll.QIL_POINTF(), 10, 10, 30);
            tool.Run_Extend(false, null);
            // 10 from the image plus 30 from the origin axis gives 40.
            Assert.InRange(tool.SearchResultList[0].fAngle, 39, 41);
        }

        [Fact]
        public void MultiLineInATurnedRectAndItsOutline()
        {
            // a dark band 40 wide turned 10 degrees; the train rect turned with it
            QIL_ID image = Draw(240, 200, Turned(120, 100, 10, (u, v) => Math.Abs(u) <= 20));
            WQilSearchPatternTool tool = LineTool(2, new QilDll.QIL_RECTF { x = 70, y = 60, w = 100, h = 80 }, 10, image);
            // Two results are allowed, so the single result below is a real check, not a cap.
            tool.MaxSearchCount = 2;
            tool.GetPatternParam_Extend();
            Assert.True(tool.Run_Extend(false, null));
            Assert.Equal(1, tool.SearchResultCount);
            // the second line along X: the band's edge at u = +20
            QilDll.CQilSearchResult r = tool.SearchResultList[0];
            AssertNear(Place(120, 100, 10, 20, 0), r.fOriginX, r.fOriginY, 1.5);
            // 100 degrees, as a line's angle (modulo 180)
            Assert.InRange(Math.Abs(Math.IEEERemainder(r.fAngle - 100, 180)), 0, 1);

            PointF[][] outline = null;
            string err = "";
            Assert.True(tool.GetResultFindCurveInBaseImage(0, ref outline, ref err));
            // Outline curves 0 and 2 both lie at u between 19 and 21, on the band's edge at u =
            // 20.
            Assert.All(outline[0].Concat(outline[2]), p => Assert.InRange(U(120, 100, 10, p), 19, 21));
            // The first curve's two points are more than 70 pixels apart in Y, so the line spans
            // most of the 80-high rect.
            Assert.True(Math.Abs(outline[0][0].Y - outline[0][1].Y) > 70);

            // no band: no lines, not the last run's
            tool.SetInputImage(Draw(240, 200, (x, y) => false));
            tool.Run_Extend(false, null);
            // Null, rather than the earlier list, shows that a run that finds nothing clears the
            // line results.
            Assert.Null(tool.Extend_Line_ResultList);
        }

        [Fact]
        public void SingleLineJoinsTheEndStrips()
        {
            // dark below a line turned 5 degrees through (120, 100)
            QIL_ID image = Draw(240, 200, Turned(120, 100, 5, (u, v) => v >= 0));
            WQilSearchPatternTool tool = LineTool(1, new QilDll.QIL_RECTF { x = 40, y = 60, w = 160, h = 80 }, 0, image);
            tool.OnlyOneMode = true;
            tool.GetPatternParam_Extend();
            Assert.True(tool.Run_Extend(false, null));
            Assert.Equal(1, tool.SearchResultCount);
            QilDll.CQilSearchResult r = tool.SearchResultList[0];
            Assert.InRange(r.fAngle, 4, 6);
            Assert.Equal(100, r.fScore);
            Assert.InRange(r.fOriginX, 118, 121);
            // The origin lies within 1 pixel of the drawn line, measured with U at 5 + 90 degrees.
            Assert.InRange(Math.Abs(U(120, 100, 5 + 90, new PointF((float)r.fOriginX, (float)r.fOriginY))), 0, 1);
            WLineResult line = tool.Extend_Line_ResultList[0];
            // The line's ends fall near x 55 and x 185, inside the rect's x range of 40 to 200.
            Assert.InRange(line.pt1.X, 54, 57);
            Assert.InRange(line.pt2.X, 183, 186);
            // drawn where the line is: its ends, and a stroke across its centre at a right angle
            PointF[][] curves = null;
            string err = "";
            Assert.True(tool.GetResultFindCurveInBaseImage(0, ref curves, ref err));
            PointF a = curves[0][0], b = curves[0][1], c = curves[1][0], d = curves[1][1];
            Assert.Equal(line.pt1.X, a.X, 2);
            Assert.Equal(line.pt2.Y, b.Y, 2);
            // The dot product of line a-b and stroke c-d is divided by |ab| and by 10; a value
            // near 0 means the stroke crosses at a right angle.
            Assert.InRange(((b.X - a.X) * (d.X - c.X) + (b.Y - a.Y) * (d.Y - c.Y)) / 10 / Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y)), -0.01, 0.01);
            QilDll.QIL_POINTF[][] points = null;
            // The QIL_POINTF overload gives the same geometry, checked at the stroke's first
            // point.
            Assert.True(tool.GetResultFindCurveInBaseImage(0, ref points, ref err));
            Assert.Equal(c.Y, points[1][0].y, 2);

            // no line in the left strip
            tool.SetInputImage(Draw(240, 200, (x, y) => x > 100 && y >= 100));
            tool.Run_Extend(false, null);
            // Dark only right of x = 100 and below y = 100, so the left end has no edge and the
            // run finds nothing.
            Assert.Equal(0, tool.SearchResultCount);
        }

        [Fact]
        public void CutLineCheckDropsTheFootOnTheBaseLine()
        {
            // base edge at y = 100, raised to y = 85 for x 70..170
            QIL_ID image = Draw(240, 200, (x, y) => y >= ((x >= 70 && x < 170) ? 85 : 100));
            // The rect spans x 40 to 200 and y 60 to 140, covering both levels of the edge.
            WQilSearchPatternTool tool = LineTool(1, new QilDll.QIL_RECTF { x = 40, y = 60, w = 160, h = 80 }, 0, image);
            tool.ModelIsExtend = true;
            tool.GetPatternParam_Extend();
            Assert.True(tool.Run_Extend(false, null));
            Assert.Equal(1, tool.SearchResultCount);
            QilDll.CQilSearchResult r = tool.SearchResultList[0];
            Assert.InRange(r.fOriginX, 119, 121);
            // The origin is the middle of the raised part: x = (70 + 170) / 2 = 120, at y = 85.
            Assert.InRange(r.fOriginY, 84, 86);
            Assert.InRange(r.fAngle, -1, 1);
            // the foot of the perpendicular on the base line, kept in fScale / fScore
            Assert.InRange(r.fScale, r.fOriginX - 0.5, r.fOriginX + 0.5);
            // The foot on the base line y = 100 is (120, 100), so fScale is about 120 and fScore
            // about 100.
            Assert.InRange(r.fScore, 99, 101);
            Assert.True(File.Exists(Path.Combine(m_strDir, "D:\\Line.bmp")));
        }
    }
}
