/*
 * Tests helpers that run without a light controller or camera: the rotation-calibration grid
 * written to an ini file, polygon filling into a byte grid and into an image, plane-geometry
 * routines, row sorting, Hough line filtering, stepping to the next numbered image, and asking for
 * a new model name. SaveRotateCaliIni and AnswerDialogs are internal static so other tests can use
 * them. The leak check and image building come from QilDllTests through the static import.
 * AnswerDialogs answers modal dialogs from a WinForms timer while the code under test blocks in
 * them.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LorroviaTool;
using PelviLio;
using PelviLio.Extend_Evnora;
using PelviLio.MelnoRel;
using PelviLio.MelnoRel.GeometryMath;
using Xunit;
using static PelviLio.QilDll;
using static PelviLio.Tests.QilDllTests;

namespace PelviLio.Tests
{
    // jobs that run without the native library
    [Collection("QIL")]
    public class PlainJobTests : TempFolderTest
    {
        // a 1280x1024 camera's synthetic grid (9 rows, 11 columns; pixel 0.01 mm, lens x2) turned by dAngle, saved to strFile
        internal static void SaveRotateCaliIni(string strFile, double dAngle)
        {
            // ComputerPointData builds the grid from these sensor, pixel and lens values. It must
            // succeed before SaveParamToIniFile has anything to write.
            WCameraRotateCali cali = new WCameraRotateCali();
            cali.CameraPixel_W = 1280;
            cali.CameraPixel_H = 1024;
            cali.CameraRotateAngle = dAngle;
            cali.CameraPixelSize = 0.01;
            cali.LensRatio = 2;
            string strErr = "";
            Assert.True(cali.ComputerPointData(ref strErr));
            Assert.True(cali.SaveParamToIniFile(new JIniFile(strFile)));
        }

        [Fact]
        public void CameraRotateCaliGridIsSavedAndReadBack()
        {
            string strFile = Path.Combine(m_strDir, "cali.ini");
            SaveRotateCaliIni(strFile, 90);

            JIniFile ini = new JIniFile(strFile);
            Assert.True(ini.ReadFile());
            // 9x11 grid, spacing min(1280/8, 1024/10) = 102 pixels, 102 * 0.01 / 2 = 0.51 mm
            Assert.Equal(9, ini.GetValueI("PARAM", "row"));
            Assert.Equal(11, ini.GetValueI("PARAM", "col"));
            Assert.Equal(102, ini.GetValueI("PARAM", "HorDist"));
            Assert.Equal(0.51, ini.GetValueF("PARAM", "SPACINGX"), 9);
            // The calibrated flag is written as true once the grid has been computed.
            Assert.True(ini.GetValueB("PARAM", "bIsCalibrate"));
            // the point of row 2, col 7 lies 2 steps right of and 2 above the centre; turned by 90 degrees, right of and below it
            Assert.Equal(640 + 2 * 102, ini.GetValueF("PARAM", "R2_C7_X"), 6);
            Assert.Equal(512 + 2 * 102, ini.GetValueF("PARAM", "R2_C7_Y"), 6);
        }

        [Fact]
        public void SweepFillsPolygonInByteArray()
        {
            byte[,] bits = new byte[10, 10];
            // The first corner is repeated at the end to close the outline. The fill value is 200.
            Point[] square = { new Point(2, 2), new Point(7, 2), new Point(7, 7), new Point(2, 7), new Point(2, 2) };
            byte[] result = SweepAlgorithms.doProcess(square, bits, 200);
            // The result is the 10 × 10 grid flattened, 100 bytes, read here as index row × 10 +
            // column.
            Assert.Equal(100, result.Length);
            Assert.Equal(200, result[4 * 10 + 4]);
            Assert.Equal(0, result[4 * 10 + 0]);
            Assert.Equal(0, result[9 * 10 + 4]);
            int nFilled = result.Count(b => b == 200);
            // The range allows 25 for the 5 × 5 interior up to 36 when both border rows and
            // columns count as filled.
            Assert.InRange(nFilled, 25, 36);
            // filling outside instead: the square's rows left and right of it, not inside
            result = SweepAlgorithms.doProcess(square, new byte[10, 10], 200, true);
            Assert.Equal(200, result[4 * 10 + 0]);
            Assert.Equal(200, result[4 * 10 + 9]);
            Assert.Equal(0, result[4 * 10 + 4]);
            // the image overload leaves alive only the image it gives back
            QImage image = new QImage(MakeImage(10, 10, 8, (x, y, c) => 0));
            // The mark is taken after the input image is made, so the one live image counted
            // afterwards is the result. Any image made along the way has been freed.
            long mark = HandleMark();
            Assert.Equal(200, SweepAlgorithms.doProcess(square, image, 200).ArrayBits[4, 4]);
            Assert.Equal(1, LiveImagesSince(mark));
        }

        [Fact]
        public void GeometryMathAndMathTool()
        {
            // The far corner (10, 5) counts as inside, so the rectangle's edges are inclusive.
            Assert.True(GeometryMath.IsPointInRect(new RectangleF(0, 0, 10, 5), new PointF(10, 5)));
            Assert.False(GeometryMath.IsPointInRect(new RectangleF(0, 0, 10, 5), new PointF(11, 2)));
            RectangleF box = GeometryMath.GetSimpleRectByPolygon(new[] { new PointF(3, 8), new PointF(-1, 2), new PointF(5, 4) });
            // The box spans x from -1 to 5 and y from 2 to 8, giving width 6 and height 6.
            Assert.Equal(new RectangleF(-1, 2, 6, 6), box);

            // Four vertices of a 4 × 3 rectangle give area 12.
            Assert.Equal(12, MathTool.CalculateArea(4, new double[] { 0, 4, 4, 0 }, new double[] { 0, 0, 3, 3 }));
            PointF p1 = new PointF(), p2 = new PointF();
            // The 25 acts as the squared radius: the line meets the circle at x = ±5, and the line
            // at y = 9 misses the radius-5 circle.
            Assert.True(MathTool.LineInterCircle(new PointF(-10, 0), new PointF(10, 0), new PointF(0, 0), 25, ref p1, ref p2));
            Assert.Equal(-5, p1.X, 3);
            Assert.Equal(5, p2.X, 3);
            Assert.False(MathTool.LineInterCircle(new PointF(-10, 9), new PointF(10, 9), new PointF(0, 0), 25, ref p1, ref p2));
            double[,] sorted = MathTool.SortXY(new double[,] { { 1, 9 }, { 2, 3 }, { 3, 5 } }, 3);
            // Rows are sorted by their second value ascending, giving 3, 5, 9.
            Assert.Equal(new double[] { 2, 3, 3, 5, 1, 9 }, sorted.Cast<double>().ToArray());
            // (2, 1) lies at offset (1, 0) from (1, 1). A quarter turn makes that offset (0, 1),
            // giving (1, 2).
            MathTool.Point r = new MathTool().RorateImagePoint(new MathTool.Point(2, 1), new MathTool.Point(1, 1), Math.PI / 2);
            Assert.Equal(1, r.x, 9);
            Assert.Equal(2, r.y, 9);
        }

        [Fact]
        public void QilDllGeometryHelpers()
        {
            // A 3-4-5 vector, so the unit result is (0.6, 0.8).
            QIL_POINTF v = Pt(3, 4);
            Normalize_2D(ref v);
            Assert.Equal(0.6, v.x, 9);
            Assert.Equal(0.8, v.y, 9);

            QIL_RECTF rect = new QIL_RECTF();
            rect.w = 10;
            rect.h = 10;
            // The rectangle sits at the origin, 10 × 10. A point on its right edge is inside, and
            // a negative x is outside.
            Assert.True(IsPointInRect(Pt(10, 0), rect));
            Assert.False(IsPointInRect(Pt(-0.5, 3), rect));

            // The two diagonals of the 10 × 10 square cross at (5, 5).
            QIL_POINTF ptInt = GetInt_TwoLine_2D(Pt(0, 0), Pt(10, 10), Pt(0, 10), Pt(10, 0));
            Assert.Equal(5, ptInt.x, 9);
            Assert.Equal(5, ptInt.y, 9);
        }

        [Fact]
        public void EdgeImageOrdersRowsByColumn()
        {
            int[,] data = { { 1, 30 }, { 2, 10 }, { 3, 20 } };
            WEdgeImage edge = new WEdgeImage();
            // Each call gets its own copy of the data, so both sorts start from the same rows. The
            // first sorts ascending by column 1; the second sorts descending by column 0.
            Assert.Equal(new[] { 2, 10, 3, 20, 1, 30 }, edge.OrderArray((int[,])data.Clone(), true, 1).Cast<int>().ToArray());
            Assert.Equal(new[] { 3, 20, 2, 10, 1, 30 }, edge.OrderArray((int[,])data.Clone(), false, 0).Cast<int>().ToArray());
        }

        [Fact]
        public void HoughLineKeepsOnlyPointsOnLines()
        {
            using (Bitmap bmp = new Bitmap(40, 40))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                }
                for (int x = 0; x < 40; x++)
                {
                    bmp.SetPixel(x, 20, Color.Black);
                }
                bmp.SetPixel(5, 5, Color.Black);
                // The white image has a full black row at y = 20 and one lone black pixel. Only
                // pixels on a found line stay black (R = 0), so the lone pixel and the row below
                // come back white.
                using (Bitmap found = WImage.hough_line(bmp, 30))
                {
                    Assert.Equal(0, found.GetPixel(12, 20).R);
                    Assert.Equal(255, found.GetPixel(5, 5).R);
                    Assert.Equal(255, found.GetPixel(12, 21).R);
                }
            }
        }

        [Fact]
        public void FindGetNextImageStepsAndWraps()
        {
            foreach (string name in new[] { "img0.bmp", "img1.bmp", "img2.bmp" })
            {
                // Empty files are enough because only the names are compared.
                File.WriteAllText(Path.Combine(m_strDir, name), "");
            }
            // Next after img1 is img2, and after the last file the search wraps back to img0. For
            // a name not among these files the answer is an empty string.
            Assert.Equal(Path.Combine(m_strDir, "img2.bmp"), FindGetNextImage(Path.Combine(m_strDir, "img1.bmp")));
            Assert.Equal(Path.Combine(m_strDir, "img0.bmp"), FindGetNextImage(Path.Combine(m_strDir, "img2.bmp")));
            Assert.Equal("", FindGetNextImage(Path.Combine(m_strDir, "other5.bmp")));
        }

        // answers the FormInputOnes with strTexts in turn (the last one from then on), and each other dialog (the message box) with answer
        internal static System.Windows.Forms.Timer AnswerDialogs(DialogResult answer, params string[] strTexts)
        {
            // A WinForms timer ticks through the message loop that a modal dialog runs, so it can
            // act while the code under test waits inside ShowDialog.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            int nAnswered = 0;
            FormInputOne last = null;
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                {
                    FormInputOne input = f as FormInputOne;
                    // last stops the same input form from being filled again on a later tick
                    // before it has closed.
                    if (input != null && input != last)
                    {
                        last = input;
                        // Math.Min clamps the index, so once the texts run out the last one is
                        // given every time.
                        input.Controls.OfType<TextBox>().First().Text = strTexts[Math.Min(nAnswered++, strTexts.Length - 1)];
                        input.DialogResult = DialogResult.OK;
                    }
                    else if (input == null)
                    {
                        // Passing DialogResult.None leaves any other dialog open.
                        f.DialogResult = answer;
                    }
                }
            };
            timer.Start();
            return timer;
        }

        [Fact]
        public void GetNewModelNameAsksForName()
        {
            File.WriteAllText(Path.Combine(m_strDir, "pattern1.pat"), "");
            string strName = "";
            // The timer is disposed when the using block ends, which stops it answering later
            // dialogs.
            using (AnswerDialogs(DialogResult.None, "newpart"))
            {
                ImageTool.GetNewModelName(m_strDir, "pat", ref strName);
            }
            Assert.Equal("newpart", strName);
            // a name that already exists: the overwrite question answered Yes keeps it
            using (AnswerDialogs(DialogResult.Yes, "pattern1"))
            {
                ImageTool.GetNewModelName(m_strDir, "pat", ref strName);
            }
            Assert.Equal("pattern1", strName);
            // the names are compared without case: "Alpha" with Alpha.pat there is asked about, answered No, and typed again
            File.WriteAllText(Path.Combine(m_strDir, "Alpha.pat"), "");
            // "Alpha" meets the overwrite question, which is answered No. The next input form then
            // gets "beta".
            using (AnswerDialogs(DialogResult.No, "Alpha", "beta"))
            {
                ImageTool.GetNewModelName(m_strDir, "pat", ref strName);
            }
            Assert.Equal("beta", strName);
        }
    }
}
