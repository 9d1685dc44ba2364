/*
 * Checks QilSearchPatternTool end to end on synthetic grey images. Draw renders shapes given as
 * point predicates: Turned, L, Disc and Cross build those predicates, and Place gives where a
 * point of a turned shape lands, so expected positions come from the same rotation that drew them.
 * Tests train a model, either an Edge model from a train image via TrainL or a Circle or Cross
 * model from parameters alone. They then run the tool on an input image and read the results back
 * through Results, GetResult or contours. A BehindLicence is held for each test instance and
 * released in Dispose before the base TempFolderTest cleanup, whose m_strDir holds the recipe
 * files.
 */
using System;
using System.IO;
using System.Linq;
using PelviLio;
using Xunit;

namespace PelviLio.Tests
{
    // QilSearchPatternTool with the QIL search tool, on shapes the tests draw
    [Collection("QIL")]
    public class SearchTests : TempFolderTest
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own licence scope for
        /// its whole run.
        /// </summary>
        private readonly BehindLicence m_licence = new BehindLicence();

        public override void Dispose()
        {
            // The licence goes first, then the base class cleans up.
            m_licence.Dispose();
            base.Dispose();
        }

        // 8-bit image: grey 200, 40 inside the shape (4x4 samples a pixel, pixel centres at integers)
        internal static QIL_ID Draw(int w, int h, params Func<double, double, bool>[] shapes)
        {
            // Each pixel counts how many of its 4 x 4 samples fall inside any shape. Taking 200
            // minus 10 per inside sample gives 200 outside, 40 fully inside and 120 for a pixel
            // half covered (8 samples).
            return QilDllTests.MakeImage(w, h, 8, (x, y, c) =>
            {
                int n = 0;
                for (int s = 0; s < 16; s++)
                {
                    // The offsets (k + 0.5) / 4 - 0.5 are -0.375, -0.125, 0.125 and 0.375, so the
                    // samples spread evenly over the pixel centred on the integer (x, y).
                    double u = x - 0.5 + (s % 4 + 0.5) / 4, v = y - 0.5 + (s / 4 + 0.5) / 4;
                    // Any() counts a sample once even where shapes overlap.
                    n += shapes.Any(f => f(u, v)) ? 1 : 0;
                }
                return 200 - n * 10;
            });
        }

        // the point (u, v) of a shape's own frame, turned ang degrees counter-clockwise on screen about (cx, cy)
        internal static QilDll.QIL_POINTF Place(double cx, double cy, double ang, double u, double v)
        {
            double a = ang * Math.PI / 180;
            // With y pointing down, this turns counter-clockwise on screen: ang = 90 maps (10, 0)
            // to (cx, cy - 10), straight up from the centre.
            return new QilDll.QIL_POINTF { x = cx + u * Math.Cos(a) + v * Math.Sin(a), y = cy - u * Math.Sin(a) + v * Math.Cos(a) };
        }

        // shape given in its own frame, drawn turned about (cx, cy)
        internal static Func<double, double, bool> Turned(double cx, double cy, double ang, Func<double, double, bool> local)
        {
            double a = ang * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
            // The exact inverse of Place: a screen point is turned back by ang into the shape's
            // own frame before local tests it, so a point from Place(cx, cy, ang, u, v) tests as
            // local(u, v).
            return (x, y) => local((x - cx) * c - (y - cy) * s, (x - cx) * s + (y - cy) * c);
        }

        internal static Func<double, double, bool> L(double cx, double cy, double ang)
        {
            // An L made of a 60 x 20 top bar and a 25 x 50 left bar, in a frame centred on (cx,
            // cy). Its outer corner is the local point (-30, -25), which the tests use as the
            // trained origin.
            return Turned(cx, cy, ang, (u, v) => (u >= -30 && u <= 30 && v >= -25 && v <= -5) || (u >= -30 && u <= -5 && v >= -25 && v <= 25));
        }

        internal static Func<double, double, bool> Disc(double cx, double cy, double r)
        {
            return (x, y) => (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r;
        }

        internal static Func<double, double, bool> Cross(double cx, double cy, double ang)
        {
            // A 60 x 8 horizontal bar and a 10 x 40 vertical bar.
            return Turned(cx, cy, ang, (u, v) => (Math.Abs(u) <= 30 && Math.Abs(v) <= 4) || (Math.Abs(u) <= 5 && Math.Abs(v) <= 20));
        }

        // an Edge model of the L drawn at (100, 100), train rect (60, 65, 80, 70), origin at its corner (70, 75)
        internal static void TrainL(QilSearchPatternTool tool)
        {
            // The L at (100, 100) spans 70..130 by 75..125, so its outer corner lands at (70, 75),
            // and the train rect covers it with a 10-pixel margin on every side.
            tool.SetTrainImage(Draw(200, 200, L(100, 100, 0)));
            tool.SetTrainRect(new QilDll.QIL_RECTF { x = 60, y = 65, w = 80, h = 70 });
            tool.SetTrainOrigin(new QilDll.QIL_POINTF { x = 70, y = 75 }, 30, 20, 0);
            tool.SetPatternParam(QilSearchPatternTool.QilPatternType.Edge, new QilDll.QIL_POINTF { x = 70, y = 75 }, 80, 70, 0, 0);
            // A full turn of search angle, up to five results and a score floor of 70.
            tool.MinSearchAngle = -180;
            tool.MaxSearchAngle = 180;
            tool.MaxSearchCount = 5;
            tool.MinSearchScore = 70;
            Assert.True(tool.Train());
            Assert.True(tool.IsTrained());
        }

        internal static QilDll.CQilSearchResult[] Results(QilSearchPatternTool tool)
        {
            // Results in the tool's own index order, from 0 to count - 1.
            return Enumerable.Range(0, tool.GetResultsCount()).Select(tool.GetResult).ToArray();
        }

        // curve i of a contour as (x, y) rows
        internal static double[,] Curve(QIL_ID contour, int i)
        {
            int n = 0;
            // The point count is asked for first so the buffer can be sized to it; each row of the
            // buffer is one (x, y) point.
            QilDll.QIL_ContourGetCurvePtNum(contour, i, ref n);
            double[,] pts = new double[n, 2];
            QilDll.QIL_ContourGetCurvePtBuf(contour, i, pts, n);
            return pts;
        }

        internal static void AssertNear(QilDll.QIL_POINTF expected, double x, double y, double tol)
        {
            // The tolerance applies to each axis separately, a square window rather than a circle.
            Assert.True(Math.Abs(expected.x - x) < tol && Math.Abs(expected.y - y) < tol, $"({x:F2}, {y:F2}) instead of ({expected.x:F2}, {expected.y:F2})");
        }

        [Fact]
        public void EdgeModelFoundTurnedShownOnADisplayAndNotWithoutTheShape()
        {
            using (QilSearchPatternTool tool = new QilSearchPatternTool())
            using (QilDisplay display = new QilDisplay())
            {
                TrainL(tool);
                // Two copies of the trained L, turned by 25 and -60 degrees, neither at the train
                // position.
                tool.SetInputImage(Draw(400, 300, L(250, 140, 25), L(90, 200, -60)));
                tool.Run();
                Assert.Equal(2, tool.GetResultsCount());
                // Sorting by x puts the L at (90, 200) first, whatever order the tool reports.
                var found = Results(tool).OrderBy(r => r.fOriginX).ToArray();
                // The origin was trained at the L's outer corner, so each result's origin is that
                // corner turned with the shape: local (-30, -25) through Place.
                AssertNear(Place(90, 200, -60, -30, -25), found[0].fOriginX, found[0].fOriginY, 1);
                AssertNear(Place(250, 140, 25, -30, -25), found[1].fOriginX, found[1].fOriginY, 1);
                Assert.InRange(found[0].fAngle, -61, -59);
                Assert.InRange(found[1].fAngle, 24, 26);
                // Scores over 90 and scales of 1 within 1 percent, since the copies are drawn at
                // the trained size.
                Assert.True(found.All(r => r.fScore > 90 && Math.Abs(r.fScale - 1) < 0.01));

                // the train rect mapped through the result, and the origin's axes
                int best = tool.GetResult(0).fOriginX > 200 ? 0 : 1;
                tool.ShowResultInDisplay(display, best);
                QIL_ID shown = new QIL_ID();
                // The display's static graphics are copied into a contour so their shape can be
                // checked.
                QilDll.QIL_DisplayStaticGraphicsCopyToContour(display.DisplayID, ref shown);
                int curves = 0;
                QilDll.QIL_ContourGetCurveCount(shown, ref curves);
                Assert.Equal(3, curves);
                double[,] rect = Curve(shown, 0);
                // Corners of the 80 x 70 train rect relative to its centre (100, 100), which is
                // also the L's centre. Place around (250, 140) at 25 degrees therefore gives where
                // the mapped rect should lie.
                double[,] corners = { { -40, -35 }, { 40, -35 }, { 40, 35 }, { -40, 35 } };
                for (int i = 0; i < 4; i++)
                {
                    AssertNear(Place(250, 140, 25, corners[i, 0], corners[i, 1]), rect[i, 0], rect[i, 1], 1.5);
                }

                // without the shape: nothing
                tool.SetInputImage(Draw(300, 200, Disc(80, 100, 30), Cross(200, 100, 0)));
                tool.Run();
                Assert.Equal(0, tool.GetResultsCount());
            }
        }

        [Fact]
        public void CircleAndCrossModels()
        {
            using (QilSearchPatternTool tool = new QilSearchPatternTool())
            {
                // Discs of radius 20 and 24, and a cross turned 10 degrees.
                tool.SetInputImage(Draw(320, 240, Disc(80, 70, 20), Disc(230, 150, 24), Cross(150, 180, 10)));
                tool.MaxSearchCount = 5;
                tool.MinSearchScore = 80;
                // Scale limits are in percent, while fScale comes back as a ratio: the 24-radius
                // disc against a 20-radius model gives 1.2, inside 90..130.
                tool.MinSearchScale = 90;
                tool.MaxSearchScale = 130;
                // A Circle model needs no train image: the radius 20 in the parameters is enough
                // for Train.
                tool.SetPatternParam(QilSearchPatternTool.QilPatternType.Circle, new QilDll.QIL_POINTF(), 20, 0, 0, 0);
                Assert.True(tool.Train());
                tool.Run();
                var circles = Results(tool).OrderBy(r => r.fOriginX).ToArray();
                // The cross is not taken for a circle.
                Assert.Equal(2, circles.Length);
                AssertNear(new QilDll.QIL_POINTF { x = 80, y = 70 }, circles[0].fOriginX, circles[0].fOriginY, 0.5);
                AssertNear(new QilDll.QIL_POINTF { x = 230, y = 150 }, circles[1].fOriginX, circles[1].fOriginY, 0.5);
                Assert.InRange(circles[0].fScale, 0.97, 1.03);
                Assert.InRange(circles[1].fScale, 1.17, 1.23);

                // Fixed scale 100 and angles within 45 degrees either way for the Cross model,
                // whose 60, 40, 10 and 8 match Cross's bar lengths and widths.
                tool.MinSearchScale = 100;
                tool.MaxSearchScale = 100;
                tool.MinSearchAngle = -45;
                tool.MaxSearchAngle = 45;
                tool.SetPatternParam(QilSearchPatternTool.QilPatternType.Cross, new QilDll.QIL_POINTF(), 60, 40, 10, 8);
                Assert.True(tool.Train());
                tool.Run();
                // Neither disc matches the Cross model, so only the cross is found.
                Assert.Equal(1, tool.GetResultsCount());
                QilDll.CQilSearchResult cross = tool.GetResult(0);
                AssertNear(new QilDll.QIL_POINTF { x = 150, y = 180 }, cross.fOriginX, cross.fOriginY, 1);
                // Cross turns counter-clockwise like Place, so its 10 degrees come back as an
                // fAngle near 10.
                Assert.InRange(cross.fAngle, 9, 11);
            }
        }

        [Fact]
        public void CountScoreAndOnlyOneLimitTheResults()
        {
            using (QilSearchPatternTool tool = new QilSearchPatternTool())
            {
                // three whole discs and one cut by a bar
                tool.SetInputImage(Draw(400, 120, Disc(50, 60, 20), Disc(150, 60, 20), Disc(250, 60, 20),
                    (x, y) => Disc(350, 60, 20)(x, y) && Math.Abs(x - 350) > 7));
                tool.SetPatternParam(QilSearchPatternTool.QilPatternType.Circle, new QilDll.QIL_POINTF(), 20, 0, 0, 0);
                tool.MaxSearchCount = 5;
                tool.MinSearchScore = 50;
                Assert.True(tool.Train());
                tool.Run();
                double[] scores = Results(tool).Select(r => r.fScore).ToArray();
                Assert.Equal(4, scores.Length);
                // Results come out sorted by falling score.
                Assert.Equal(scores.OrderByDescending(s => s), scores);
                // The cut disc is last.
                Assert.InRange(tool.GetResult(3).fOriginX, 349, 351);
                Assert.InRange(scores[3], 50, 90);

                // A floor of 90 is above the cut disc's score, so that disc drops out.
                tool.MinSearchScore = 90;
                tool.Run();
                Assert.Equal(3, tool.GetResultsCount());

                // The count limit caps the three good discs at 2.
                tool.MaxSearchCount = 2;
                tool.Run();
                Assert.Equal(2, tool.GetResultsCount());

                // OnlyOne: two at most while it runs, the user's count kept
                tool.MaxSearchCount = 5;
                tool.OnlyOneMode = true;
                tool.Run();
                Assert.Equal(2, tool.GetResultsCount());
                Assert.Equal(5, tool.MaxSearchCount);
            }
        }

        [Fact]
        public void RecipeRoundTrip()
        {
            // The recipe file lives in the test's temporary folder.
            string file = Path.Combine(m_strDir, "L.spt");
            QIL_ID input = Draw(400, 300, L(250, 140, 25));
            QilDll.CQilSearchResult first;
            using (QilSearchPatternTool tool = new QilSearchPatternTool())
            {
                TrainL(tool);
                // Non-default gap distance, light name and search rect, so their survival through
                // the file can be seen.
                tool.ModelSetGapDis = 40;
                tool.LightParamName = "light.ini";
                // The search rect, 150..350 by 40..240, contains the L at (250, 140).
                tool.SetSearchRect(new QilDll.QIL_RECTF { x = 150, y = 40, w = 200, h = 200 });
                tool.SetInputImage(input);
                tool.Run();
                Assert.Equal(1, tool.GetResultsCount());
                first = tool.GetResult(0);
                Assert.True(tool.SaveParamToFile(file));
            }
            using (QilSearchPatternTool tool = new QilSearchPatternTool())
            {
                // A new tool loads the file and is trained at once, without Train being called.
                Assert.True(tool.LoadParamFromFile(file));
                Assert.True(tool.IsTrained());
                Assert.Equal(QilSearchPatternTool.QilPatternType.Edge, tool.PatternType);
                Assert.Equal(5, tool.MaxSearchCount);
                Assert.Equal(40, tool.ModelSetGapDis);
                Assert.Equal("light.ini", tool.LightParamName);
                Assert.Equal(150, tool.GetSearchRect().x);
                tool.SetInputImage(input);
                tool.Run();
                Assert.Equal(1, tool.GetResultsCount());
                QilDll.CQilSearchResult again = tool.GetResult(0);
                // The reloaded model finds the same origin within 0.05 pixel and the same angle to
                // one decimal place.
                AssertNear(new QilDll.QIL_POINTF { x = first.fOriginX, y = first.fOriginY }, again.fOriginX, again.fOriginY, 0.05);
                Assert.Equal(first.fAngle, again.fAngle, 1);
            }
            // a file of another version is refused
            File.WriteAllBytes(file, new byte[2000]);
            using (QilSearchPatternTool tool = new QilSearchPatternTool())
            {
                // 2000 zero bytes are rejected with false rather than an exception.
                Assert.False(tool.LoadParamFromFile(file));
            }
        }

        [Fact]
        public void HikRecipeKeepsTheSearchRect()
        {
            string file = Path.Combine(m_strDir, "hik.spt");
            try
            {
                // Library type 1 with a FastPatten object sends training, saving and loading down
                // the other library's path.
                using (QilSearchPatternTool tool = new QilSearchPatternTool { m_nImageLibraryType = 1, _FastPatten = new HikBase.FastPatten() })
                {
                    TrainL(tool);
                    tool.SetSearchRect(new QilDll.QIL_RECTF { x = 150, y = 40, w = 200, h = 120 });
                    Assert.True(tool.SaveParamToFile(file));
                }
                using (QilSearchPatternTool tool = new QilSearchPatternTool { m_nImageLibraryType = 1, _FastPatten = new HikBase.FastPatten() })
                {
                    Assert.True(tool.LoadParamFromFile(file));
                    QilDll.QIL_RECTF rect = tool.GetSearchRect();
                    // The search rect reads back exactly as saved.
                    Assert.Equal(new double[] { 150, 40, 200, 120 }, new double[] { rect.x, rect.y, rect.w, rect.h });
                }
            }
            finally
            {
                // the Hikvision path keeps its train image in StartupPath\Train.bmp
                File.Delete(System.Windows.Forms.Application.StartupPath + "\\Train.bmp");
            }
        }

        [Fact]
        public void TrainEdgeContourFollowsTheShape()
        {
            using (QilSearchPatternTool tool = new QilSearchPatternTool())
            {
                // a 60 x 40 rectangle covering pixels 70..129, 80..119; train rect (60, 70, 80, 60)
                tool.SetTrainImage(Draw(200, 200, (x, y) => x >= 69.5 && x < 129.5 && y >= 79.5 && y < 119.5));
                tool.SetTrainRect(new QilDll.QIL_RECTF { x = 60, y = 70, w = 80, h = 60 });
                tool.SetPatternParam(QilSearchPatternTool.QilPatternType.Edge, new QilDll.QIL_POINTF(), 80, 60, 0, 0);
                // A fresh tool with no train image or pattern set refuses to train.
                Assert.False(new QilSearchPatternTool().Train());
                Assert.True(tool.Train());
                QIL_ID contour = tool.GetTrainEdgeContour();
                int curves = 0;
                QilDll.QIL_ContourGetCurveCount(contour, ref curves);
                Assert.True(curves > 0);
                int[] sides = new int[4];
                for (int i = 0; i < curves; i++)
                {
                    double[,] pts = Curve(contour, i);
                    for (int j = 0; j < pts.GetLength(0); j++)
                    {
                        // train-rect coordinates: the sides at x = 9.5, 69.5 and y = 9.5, 49.5
                        double[] d = { Math.Abs(pts[j, 0] - 9.5), Math.Abs(pts[j, 0] - 69.5), Math.Abs(pts[j, 1] - 9.5), Math.Abs(pts[j, 1] - 49.5) };
                        Assert.True(d.Min() <= 1, $"({pts[j, 0]}, {pts[j, 1]}) is off the rectangle");
                        // Each point counts towards its nearest side.
                        sides[Array.IndexOf(d, d.Min())]++;
                    }
                }
                // At least 30 points per side, so the contour traces all four sides and not just
                // part of the outline.
                Assert.True(sides.All(s => s >= 30), string.Join(",", sides));
            }
        }
    }
}
