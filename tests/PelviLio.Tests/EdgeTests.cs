/*
 * Tests WQilEdgeTool, which chains edges and measures them according to a bit mask, and WLineTool,
 * which picks straight lines by mode and size limits. Every image is an 8-bit picture drawn from a
 * closure of x and y. Run sets up and runs an edge tool in one step. The tests check measured
 * values on a disc, how gap distance and continuity join broken chains, how resolution and the
 * dark flag select edges, and line filtering, ordering and empty results.
 */
using System;
using PelviLio;
using PelviLio.Extend_Evnora;
using Xunit;

namespace PelviLio.Tests
{
    [Collection("QIL")]
    public class EdgeTests
    {
        private static QIL_ID Image(int w, int h, Func<int, int, int> grey)
        {
            // The channel argument is ignored because every image here is 8-bit.
            return QilDllTests.MakeImage(w, h, 8, (x, y, c) => grey(x, y));
        }

        private static bool InDisc(int x, int y, int cx, int cy, int r)
        {
            // The boundary is inclusive: a pixel exactly r from the centre counts as inside.
            return (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r;
        }

        /// <summary>
        /// The image is freed right after it is handed over with true, before Run, so these tests
        /// rely on the tool not needing the caller's ID after SetInputImage.
        /// </summary>
        private static WQilEdgeTool Run(QIL_ID image, int mask, int resolution, int gapDist, int continuty)
        {
            WQilEdgeTool tool = new WQilEdgeTool();
            tool.SetInputImage(image, true);
            QilDll.QIL_FreeImage(image);
            tool.MaskParam = mask;
            tool.EdgeResolution = resolution;
            // EdgeSmooth is fixed at 3 in every run; the gap tests read it back unchanged.
            tool.EdgeSmooth = 3;
            tool.EdgeGapDist = gapDist;
            tool.EdgeGapContinuty = continuty;
            tool.Run();
            return tool;
        }

        [Fact]
        public void EdgeChainOfADisc()
        {
            using (new BehindLicence())
            {
                // Each EDGE_PARAM bit asks for one measurement, and only the bits set here are
                // checked below.
                int mask = QilDll.EDGE_PARAM_FITCIRCLE | QilDll.EDGE_PARAM_GRAVITY | QilDll.EDGE_PARAM_BOX | QilDll.EDGE_PARAM_ELONGATION |
                    QilDll.EDGE_PARAM_CONVEX_PERIMETER | QilDll.EDGE_PARAM_MEAN_DIAMETER;
                WQilEdgeTool tool = Run(Image(80, 64, (x, y) => InDisc(x, y, 40, 32, 20) ? 220 : 30), mask, QilDll.EDGE_RES_MEDIUM, 3, 50);
                Assert.Equal(1, tool.GetResultsCount());
                QilDll.CQilEdgeResult r = tool.GetResult(0);
                Assert.Equal(40, r.dFitCircleCenX, 1);
                Assert.Equal(32, r.dFitCircleCenY, 1);
                Assert.InRange(r.dFitCircleRadius, 19.7, 20.5);
                Assert.Equal(40, r.dCogX, 1);
                Assert.Equal(32, r.dCogY, 1);
                // The disc's bounding box should reach about 40 - 20 = 20 on the left and 32 + 20
                // = 52 at the bottom.
                Assert.InRange(r.dMinX, 19.5, 20.5);
                Assert.InRange(r.dMaxY, 51.5, 52.5);
                Assert.InRange(r.dElongation, 0.95, 1);
                Assert.InRange(r.dConvexPerimeter, 2 * Math.PI * 19.5, 2 * Math.PI * 20.5);
                // The mean diameter is the diameter of a circle with the convex perimeter: for
                // example, a perimeter of 125.66 gives 40.
                Assert.Equal(r.dConvexPerimeter / Math.PI, r.dMeanDiameter, 6);
                QilDll.QIL_POINTF[] curve = tool.GetResultEdgeCurve(0);
                Assert.True(curve.Length > 100);
                foreach (QilDll.QIL_POINTF p in curve)
                    Assert.InRange(Math.Sqrt((p.x - 40) * (p.x - 40) + (p.y - 32) * (p.y - 32)), r.dFitCircleRadius - 0.7, r.dFitCircleRadius + 0.7);
                tool.Dispose();
            }
        }

        // a vertical step edge whose contrast fades out around row 60, at x=40 above and x=44 below
        private static QIL_ID FadingEdge()
        {
            return Image(80, 120, (x, y) =>
            {
                // The contrast c is 4 per row away from row 60: 0 at row 60, 40 at rows 50 and 70,
                // and capped at 200. Pixels are 100 - c/2 left of the step and 100 + c/2 right of
                // it, so near row 60 the step all but vanishes and the chain breaks.
                int c = Math.Min(200, 4 * Math.Abs(y - 60));
                return x < (y < 60 ? 40 : 44) ? 100 - c / 2 : 100 + c / 2;
            });
        }

        [Fact]
        public void GapDistanceAndContinuityJoinChains()
        {
            using (new BehindLicence())
            {
                // the two pieces end about 7 px apart, the gap 34 degrees off their direction
                WQilEdgeTool tool = Run(FadingEdge(), QilDll.EDGE_PARAM_BOX, QilDll.EDGE_RES_MEDIUM, 3, 50);
                Assert.Equal(2, tool.GetResultsCount());
                Assert.Equal(new int[] { 3, 3, 50 }, new int[] { tool.EdgeSmooth, tool.EdgeGapDist, tool.EdgeGapContinuty });
                tool.Dispose();

                // A gap distance of 8 spans the roughly 7 px break, giving one chain whose box
                // covers both step positions (39.5 to 43.5) and the full height (0 to 119).
                tool = Run(FadingEdge(), QilDll.EDGE_PARAM_BOX, QilDll.EDGE_RES_MEDIUM, 8, 50);
                Assert.Equal(1, tool.GetResultsCount());
                QilDll.CQilEdgeResult r = tool.GetResult(0);
                Assert.Equal(new double[] { 39.5, 0, 43.5, 119 }, new double[] { Math.Round(r.dMinX, 3), r.dMinY, Math.Round(r.dMaxX, 3), r.dMaxY });
                Assert.Equal(115, tool.GetResultEdgeCurve(0).Length);
                tool.Dispose();

                // continuity 90: the gap may turn at most 18 degrees
                tool = Run(FadingEdge(), QilDll.EDGE_PARAM_BOX, QilDll.EDGE_RES_MEDIUM, 8, 90);
                Assert.Equal(2, tool.GetResultsCount());
                Assert.Equal(new int[] { 3, 8, 90 }, new int[] { tool.EdgeSmooth, tool.EdgeGapDist, tool.EdgeGapContinuty });
                tool.Dispose();
            }
        }

        [Fact]
        public void ResolutionAndDarkSelectEdges()
        {
            // on grey 150: a dark disc, a bright disc and a faint (+12) square
            Func<QIL_ID> scene = () => Image(160, 64, (x, y) =>
                InDisc(x, y, 30, 32, 16) ? 20 : InDisc(x, y, 80, 32, 16) ? 250 : (x >= 115 && x < 145 && y >= 17 && y < 47) ? 162 : 150);
            int mask = QilDll.EDGE_PARAM_GRAVITY;
            using (new BehindLicence())
            {
                // High resolution finds all three objects, including the faint square.
                WQilEdgeTool tool = Run(scene(), mask, QilDll.EDGE_RES_HIGH, 3, 50);
                Assert.Equal(3, tool.GetResultsCount());
                tool.Dispose();
                // Medium resolution drops the +12 square, leaving the two discs in order of x: 30,
                // then 80.
                tool = Run(scene(), mask, QilDll.EDGE_RES_MEDIUM, 3, 50);
                Assert.Equal(new double[] { 30, 80 }, new double[] { Math.Round(tool.GetResult(0).dCogX), Math.Round(tool.GetResult(1).dCogX) });
                Assert.Equal(2, tool.GetResultsCount());
                tool.Dispose();
                // With the dark flag only the disc darker than the background is left.
                tool = Run(scene(), mask | QilDll.EDGE_PARAM_DARK, QilDll.EDGE_RES_HIGH, 3, 50);
                Assert.Equal(1, tool.GetResultsCount());
                Assert.Equal(30, tool.GetResult(0).dCogX, 0);
                tool.Dispose();
            }
        }
    

        private static double LineX(WLineResult l)
        {
            // It is used only on the near-vertical lines below, where it gives their x position,
            // such as 39.5 for the band's left edge.
            return -l.c / l.a;
        }

        [Fact]
        public void LineToolFindsFilteredAndOrderedLines()
        {
            using (new BehindLicence())
            {
                // a bright band x 40-99 over the full height (two vertical lines) and a bright 30x80 rectangle
                QIL_ID image = Image(200, 120, (x, y) => (x >= 40 && x < 100) || (x >= 140 && x < 170 && y >= 20 && y < 100) ? 200 : 30);
                WLineTool tool = new WLineTool();
                tool.SetInputImage(image, true);
                QilDll.QIL_FreeImage(image);
                // Mode 2 returns the lines as 39.5 then 99.5, and mode 0 in the reverse order.
                tool.ParamModeData = 2;
                tool.ParamMinScale = 80;
                tool.ParamMaxScale = 200;
                tool.Run();
                // the rectangle's edge is long enough but not straight: only the two lines, ordered along X
                Assert.Equal(2, tool.GetResultCount());
                WLineResult first = tool.GetLineResult(0), second = tool.GetLineResult(1);
                Assert.Equal(new double[] { 39.5, 99.5 }, new double[] { Math.Round(LineX(first), 2), Math.Round(LineX(second), 2) });
                Assert.Equal(90, first.angle, 6);
                Assert.Equal(39.5, first.ptCen.X, 2);
                Assert.Equal(59.5, first.ptCen.Y, 2);
                // About twice the 119 px length: the thin chain's hull runs down one side and back
                // up, 2 * 119 = 238.
                Assert.Equal(238, first.ConvexPerimeter, 1);
                // One point per image row.
                Assert.Equal(120, first.LinePoint.Length);

                tool.ParamModeData = 0;
                tool.Run();
                Assert.Equal(new double[] { 99.5, 39.5 }, new double[] { Math.Round(LineX(tool.GetLineResult(0)), 2), Math.Round(LineX(tool.GetLineResult(1)), 2) });

                // lines along X are looked for around 0 degrees; and a line must be at least 120% of the height here
                tool.ParamMinScale = 50;
                // Even with the lower minimum of 50, mode 1 looks around 0 degrees and misses the
                // 90-degree lines.
                tool.ParamModeData = 1;
                tool.Run();
                Assert.Equal(0, tool.GetResultCount());
                tool.ParamModeData = 0;
                // 120% of the 120 px height is 144, longer than any 120 px line.
                tool.ParamMinScale = 120;
                tool.Run();
                Assert.Equal(0, tool.GetResultCount());
                // When lines are only filtered out, no error message is set, unlike the blank
                // image below.
                Assert.Null(tool.GetErrMessage());
                tool.Dispose();

                tool = new WLineTool();
                // A uniform grey image has no edges; Run leaves no results and sets the tool's
                // fixed empty-result message. Here the image is freed only after Run.
                image = Image(160, 120, (x, y) => 90);
                tool.SetInputImage(image, true);
                tool.Run();
                Assert.Equal("结果数据为空", tool.GetErrMessage());
                Assert.Equal(0, tool.GetResultCount());
                QilDll.QIL_FreeImage(image);
                tool.Dispose();
            }
        }

        [Fact]
        public void LineToolWithDefaultsFindsLinesAlongXAndForgetsThemWhenNoneAreFound()
        {
            using (new BehindLicence())
            {
                // a bright band y 40-79 over the full width: two lines along X, set before the image
                QIL_ID image = Image(200, 120, (x, y) => y >= 40 && y < 80 ? 200 : 30);
                QIL_ID blank = Image(200, 120, (x, y) => 90);
                WLineTool tool = new WLineTool();
                // The mode is set before the image, and the scale limits keep their defaults.
                tool.ParamModeData = 1;
                tool.SetInputImage(image, true);
                tool.Run();
                Assert.Equal(2, tool.GetResultCount());
                Assert.Equal(0, tool.GetLineResult(0).angle, 6);

                // Running the same tool on a blank image drops the earlier run's two lines.
                tool.SetInputImage(blank, true);
                tool.Run();
                Assert.Equal(0, tool.GetResultCount());
                tool.Dispose();
                QilDll.QIL_FreeImage(image);
                QilDll.QIL_FreeImage(blank);
            }
        }
    }
}
