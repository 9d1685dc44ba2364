/*
 * Tests the cross finders, WImage.FindCross and QIL_SearchCrossLine, on 8-bit images drawn by
 * DrawCross. DrawCross renders an anti-aliased, rotated cross whose centre sits off the pixel
 * grid. The tests check the centre and angle to sub-pixel tolerance. They also check that a single
 * bar and a plain image both return Q_ERR_NOFINDGRAPH.
 */
using System;
using PelviLio;
using PelviLio.Extend_Evnora;
using Xunit;

namespace PelviLio.Tests
{
    [Collection("QIL")]
    public class CrossTests
    {
        // an 8-bit image of a cross (two bars `width` wide, `length` long) centred at (cx, cy) and turned by
        // angDeg counter-clockwise on screen; pixel (x, y) centred at (x, y), edges by 4x4 sub-samples
        private static QIL_ID DrawCross(int w, int h, double cx, double cy, double width, double length, double angDeg, bool white, bool bOneBar = false)
        {
            double a = angDeg * Math.PI / 180, cs = Math.Cos(a), sn = Math.Sin(a);
            return QilDllTests.MakeImage(w, h, 8, (x, y, c) =>
            {
                int inside = 0;
                for (int k = 0; k < 16; k++)
                {
                    // The 16 sub-samples sit at offsets -0.375, -0.125, 0.125 and 0.375 on each
                    // axis around the pixel centre, so a pixel that lies half inside a bar counts
                    // 8.
                    double dx = x - 0.375 + (k % 4) * 0.25 - cx, dy = y - 0.375 + (k / 4) * 0.25 - cy;
                    // t is the distance along the first bar and n the distance across it, in the
                    // cross's rotated frame; the second bar is the same test with t and n swapped.
                    double t = dx * cs - dy * sn, n = dx * sn + dy * cs;
                    bool bar1 = Math.Abs(n) <= width / 2 && Math.Abs(t) <= length / 2;
                    bool bar2 = Math.Abs(t) <= width / 2 && Math.Abs(n) <= length / 2;
                    if (bar1 || (bar2 && !bOneBar))
                        inside++;
                }
                // v runs from 20 (no sample inside) to 240 (all 16 inside). The dark version, 260
                // - v, maps this to 240 for background and 20 for the cross.
                int v = 20 + 220 * inside / 16;
                return white ? v : 260 - v;
            });
        }

        [Fact]
        public void FindCrossFindsTheCentre()
        {
            using (new BehindLicence())
            {
                foreach (bool white in new[] { true, false })
                {
                    // The white cross is unrotated and the dark one is turned 6 degrees; the
                    // centre (93.4, 71.7) lies between pixels, which tests sub-pixel accuracy.
                    QIL_ID image = DrawCross(200, 160, 93.4, 71.7, 12, 80, white ? 0 : 6, white);
                    QilDll.QIL_RECTF rect = new QilDll.QIL_RECTF();
                    rect.x = 20;
                    rect.y = 10;
                    rect.w = 170;
                    rect.h = 140;
                    QilDll.QIL_POINTF ptCen = new QilDll.QIL_POINTF();
                    double dScore = -1;
                    string strErr = null;
                    QIL_ID errImage = new QIL_ID();
                    // strErr is passed as the assertion's message, so a failing call shows the
                    // finder's own error text.
                    Assert.True(WImage.FindCross(image, rect, 12, 80, white, ref ptCen, ref dScore, ref strErr, ref errImage), strErr);
                    Assert.InRange(ptCen.x, 93.4 - 1, 93.4 + 1);
                    Assert.InRange(ptCen.y, 71.7 - 1, 71.7 + 1);
                    // the refined search's second value (the mark's angle here) comes back as ResultScore
                    Assert.InRange(dScore, (white ? 0 : 6) - 0.5, (white ? 0 : 6) + 0.5);
                    QilDll.QIL_FreeImage(image);
                }
            }
        }

        [Fact]
        public void SearchCrossLineGivesCentreAndAngle()
        {
            QIL_ID image = DrawCross(160, 140, 81.6, 66.2, 6, 90, 12, false);
            QilDll.QIL_RECT roi = new QilDll.QIL_RECT();
            roi.x = 10;
            roi.y = 5;
            roi.w = 145;
            roi.h = 130;
            QilDll.QIL_POINTF ptCen = new QilDll.QIL_POINTF();
            double dAng = 0;
            // The false flag matches the dark cross drawn above.
            Assert.Equal(QilDll.QIL_ERR.Q_ERR_SUCCESS, QilDll.QIL_SearchCrossLine(image, roi, 6, 100, false, ref ptCen, ref dAng));
            Assert.InRange(ptCen.x, 81.6 - 0.3, 81.6 + 0.3);
            Assert.InRange(ptCen.y, 66.2 - 0.3, 66.2 + 0.3);
            Assert.InRange(dAng, 12 - 0.3, 12 + 0.3);
            // a single bar is no cross, nor is a plain image
            QIL_ID bar = DrawCross(160, 140, 81.6, 66.2, 6, 90, 12, false, true);
            Assert.Equal(QilDll.QIL_ERR.Q_ERR_NOFINDGRAPH, QilDll.QIL_SearchCrossLine(bar, roi, 6, 100, false, ref ptCen, ref dAng));
            QIL_ID plain = QilDllTests.MakeImage(160, 140, 8, (x, y, c) => 0);
            Assert.Equal(QilDll.QIL_ERR.Q_ERR_NOFINDGRAPH, QilDll.QIL_SearchCrossLine(plain, roi, 6, 100, false, ref ptCen, ref dAng));
            QilDll.QIL_FreeImage(image);
            QilDll.QIL_FreeImage(bar);
            QilDll.QIL_FreeImage(plain);
        }
    }
}
