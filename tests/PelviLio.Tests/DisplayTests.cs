/*
 * Tests QilDisplay and the helpers around it: static graphics drawn by WDisplay, the mapping
 * between window and image coordinates under zoom and fit, the interactive WEdgeSelectTool, and a
 * camera mounted on a display. StaticCurves and WndToImage read the display's state back through
 * QIL calls. MouseDisplay feeds the control the mouse events a user's drag would make. Each worked
 * number below follows from the rule that an image point equals the display offset plus the window
 * point times the zoom scale.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PelviLio;
using PelviLio.Extend_Evnora;
using Xunit;
using static PelviLio.Tests.QilDllTests;

namespace PelviLio.Tests
{
    [Collection("QIL")]
    public class DisplayTests
    {
        // a QilDisplay whose mouse a test can press, move and release, as a user would
        private class MouseDisplay : QilDisplay
        {
            /// <summary>
            /// The button is pressed at (x1, y1), moved once straight to (x2, y2) and released
            /// there. Coordinates are truncated to whole window pixels.
            /// </summary>
            public void Drag(double x1, double y1, double x2, double y2)
            {
                OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, (int)x1, (int)y1, 0));
                OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, (int)x2, (int)y2, 0));
                OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, (int)x2, (int)y2, 0));
            }
        }

        /// <summary>
        /// Copies the display's static graphics into a temporary QIL contour, splits it into one
        /// point array per curve in drawing order, and frees the contour before returning the
        /// arrays.
        /// </summary>
        private static QilDll.QIL_POINTF[][] StaticCurves(QilDisplay display)
        {
            QIL_ID contour = new QIL_ID();
            Assert.Equal(QilDll.QIL_ERR.Q_ERR_SUCCESS, QilDll.QIL_DisplayStaticGraphicsCopyToContour(display.DisplayID, ref contour));
            QilDll.QIL_POINTF[][] curves = null;
            Assert.True(QilDll.QIL_ContourToLines(contour, ref curves));
            QilDll.QIL_FreeContour(contour);
            return curves;
        }

        /// <summary>
        /// Maps a window pixel to image coordinates using the display's current zoom and offset,
        /// and fails the test if the mapping call fails.
        /// </summary>
        private static QilDll.QIL_POINTF WndToImage(QilDisplay display, double x, double y)
        {
            QilDll.QIL_POINTF ptImage = new QilDll.QIL_POINTF();
            Assert.Equal(QilDll.QIL_ERR.Q_ERR_SUCCESS, QilDll.QIL_SetDisplayWndCoorToImageCoor(display.DisplayID, Pt(x, y), ref ptImage));
            return ptImage;
        }

        [Fact]
        public void WDisplayPutsCircleLineAndCurveInStaticGraphics()
        {
            using (new BehindLicence())
            using (QilDisplay display = new QilDisplay())
            {
                // The circle is centred at (50, 40) with radius 10, which puts every sampled point
                // 10 from the centre.
                WDisplay.ShowCircleOnDisplay(display, Pt(50, 40), 10);
                WDisplay.ShowLineAndCurveOnDisplay(display, new[] { Pt(0, 0), Pt(30, 20) }, null);

                QilDll.QIL_POINTF[][] curves = StaticCurves(display);
                Assert.Equal(4, curves.Length);     // circle, the cross's two lines, the line
                Assert.Equal(101, curves[0].Length);
                foreach (QilDll.QIL_POINTF p in curves[0])
                {
                    Assert.Equal(10, Math.Sqrt((p.x - 50) * (p.x - 50) + (p.y - 40) * (p.y - 40)), 3);
                }
                // The centre cross's arms reach the radius: the horizontal line runs from x 40 to
                // 60 at y 40, and the vertical one from y 30 to 50 at x 50.
                Assert.Equal(new[] { 40.0, 40, 60, 40 }, new[] { curves[1][0].x, curves[1][0].y, curves[1][1].x, curves[1][1].y });
                Assert.Equal(new[] { 50.0, 30, 50, 50 }, new[] { curves[2][0].x, curves[2][0].y, curves[2][1].x, curves[2][1].y });
                Assert.Equal(new[] { 0.0, 0, 30, 20 }, new[] { curves[3][0].x, curves[3][0].y, curves[3][1].x, curves[3][1].y });
            }
        }

        [Fact]
        public void WDisplayZoomsAboutTheWindowCentre()
        {
            using (new BehindLicence())
            using (QilDisplay display = new QilDisplay())
            {
                display.Size = new Size(200, 100);
                display.SetZoomParam(1, 10, 20);   // the window centre shows image point (110, 70)

                // Halving the scale keeps the window centre on image point (110, 70). The left-top
                // corner then maps to 110 - 100 * 0.5 = 60 and 70 - 50 * 0.5 = 45.
                WDisplay.SetZoomScale(display, 0.5);

                double scale = 0;
                WDisplay.GetZoomScale(display, ref scale);
                Assert.Equal(0.5, scale);
                QilDll.QIL_POINTF centre = WndToImage(display, 100, 50);
                Assert.Equal(110, centre.x, 9);
                Assert.Equal(70, centre.y, 9);
                QilDll.QIL_POINTF leftTop = WndToImage(display, 0, 0);
                Assert.Equal(60, leftTop.x, 9);
                Assert.Equal(45, leftTop.y, 9);
            }
        }

        [Fact]
        public void WindowAndImageCoordinatesFollowFitAndZoom()
        {
            using (new BehindLicence())
            using (QilDisplay display = new QilDisplay())
            {
                display.Size = new Size(200, 100);
                // The 400 x 100 image in a 200 x 100 window needs 2 image pixels per window pixel.
                // Its height then fills 50 window rows, leaving 25 rows above and below, so window
                // row 0 is image row -50.
                QIL_ID image = QilDllTests.MakeImage(400, 100, 8, (x, y, c) => 0);
                QilDll.QIL_SetDisplayImage(display.DisplayID, image, true);
                QilDll.QIL_FreeImage(image);

                // fit: 2 image pixels a window pixel, the image centred in the window
                Assert.Equal(QilDll.QIL_ERR.Q_ERR_SUCCESS, QilDll.QIL_DisplayFitWnd(display.DisplayID));
                QilDll.QIL_POINTF p = WndToImage(display, 0, 0);
                Assert.Equal(0, p.x, 9);
                Assert.Equal(-50, p.y, 9);

                // zoom in about the window centre, image point (200, 50)
                QilDll.QIL_DisplayZoomIn(display.DisplayID);
                p = WndToImage(display, 100, 50);
                Assert.Equal(200, p.x, 9);
                Assert.Equal(50, p.y, 9);
                QilDll.QIL_POINTF wnd = new QilDll.QIL_POINTF();
                // With 50 image pixels mapping to 50 window pixels, the zoom-in has brought the
                // scale from 2 to 1 image pixel per window pixel: 100 + (250 - 200) / 1 = 150 and
                // 50 + (75 - 50) / 1 = 75.
                QilDll.QIL_SetDisplayImageCoorToWndCoor(display.DisplayID, Pt(250, 75), ref wnd);
                Assert.Equal(150, wnd.x, 9);
                Assert.Equal(75, wnd.y, 9);
            }
        }

        [Fact]
        public void EdgeSelectToolFollowsTheMouseAndFindsTheEdgeUnderItsBox()
        {
            using (new BehindLicence())
            using (MouseDisplay display = new MouseDisplay())
            {
                // white on the left, black from x = 100 on
                QIL_ID image = QilDllTests.MakeImage(200, 120, 8, (x, y, c) => x < 100 ? 255 : 0);
                QilDll.QIL_SetDisplayImage(display.DisplayID, image, true);
                QilDll.QIL_FreeImage(image);
                display.Size = new Size(400, 300);
                display.SetZoomParam(0.5, 20, 10);   // image = (20, 10) + window / 2

                // rows 10 px apart, each giving its first white-to-black crossing
                WEdgeSelectTool tool = new WEdgeSelectTool("edge", Pt(50, 60), 40, 40, 10,
                    WEdgeSelectTool.SELECTEDGE_MODE_EDGEGREE | WEdgeSelectTool.SELECTEDGE_MODE_AIMPOSISMIDDLE, 0);
                tool.AimNearWhite = false;   // one flag set keeps the mode's other bits
                tool.AddEdgeShowSelectTool(display);
                QilDll.QIL_RECTF rect = new QilDll.QIL_RECTF();
                Assert.Null(tool.GetEdgeSelectResult(ref rect, false));   // no edge under the box yet
                Assert.Equal(new[] { 30.0, 40, 40, 40 }, new[] { rect.x, rect.y, rect.w, rect.h });

                // drag the centre node from image (50, 60) to (100, 60): the box moves onto the edge
                display.Drag(60, 100, 160, 100);
                Assert.Equal(40, tool.SIZE_WIDTH);
                int[,] points = tool.GetEdgeSelectResult(ref rect, true);
                Assert.Equal(new[] { 80.0, 40, 40, 40 }, new[] { rect.x, rect.y, rect.w, rect.h });
                Assert.Equal(3, points.GetLength(0));       // rows 10, 20, 30 of the box
                for (int i = 0; i < 3; i++)
                {
                    // Edge columns are relative to rect.x: 20 + 80 gives image column 100, the
                    // first black column.
                    Assert.Equal(100, points[i, 0] + rect.x);
                    Assert.Equal(10 * (i + 1), points[i, 1]);
                }
                Assert.Equal(6, StaticCurves(display).Length);   // a cross at each edge point

                // drag the right node from x = 100 to 130: only the right side moves
                display.Drag(200, 100, 220, 100);
                tool.GetEdgeSelectResult(ref rect, false);
                Assert.Equal(50, tool.SIZE_WIDTH);
                // The left side stays at 80 and only the width grows by 10.
                Assert.Equal(new[] { 80.0, 40, 50, 40 }, new[] { rect.x, rect.y, rect.w, rect.h });

                // cleared: the box is gone
                tool.ClearEdgeShowSelecTool();
                QIL_ID contour = new QIL_ID();
                int num = 0;
                // A name lookup for "edge" after the clear finds no interactive contour. The
                // arrays of 9 are just buffers for the call.
                Assert.Equal(QilDll.QIL_ERR.Q_ERR_NOFINDGRAPH, QilDll.QIL_GetDisplayInteractiveContourByName(display.DisplayID, "edge",
                    ref contour, 9, new QilDll.QIL_POINTF[9], new int[9], ref num));

                // made from a rectangle, aiming at the middle alone: each row passes the white and gives its first dark pixel
                WEdgeSelectTool byRect = new WEdgeSelectTool("edge2", new QilDll.QIL_RECTF { x = 80, y = 40, w = 40, h = 40 });
                byRect.AimPosisMidle = true;
                byRect.AddEdgeShowSelectTool(display);
                points = byRect.GetEdgeSelectResult(ref rect, false);
                Assert.NotNull(points);
                Assert.Equal(3, points.GetLength(0));
                for (int i = 0; i < 3; i++)
                {
                    Assert.Equal(100, points[i, 0] + rect.x);
                }
            }
        }

        [Fact]
        public unsafe void DisplayMountedOnACameraShowsItsFramesWhileLive()
        {
            using (new BehindLicence())
            using (QilDisplay display = new QilDisplay())
            {
                QIL_ID camera = new QIL_ID();
                QilDll.QIL_CreateCamera("USERDEF", 0, ref camera);
                // A 4 x 2 image at 8 bits is exactly the 8 bytes of frame.
                QilDll.QIL_OpenCamera2(camera, "sim", 4, 2, 8);
                Assert.Equal(QilDll.QIL_ERR.Q_ERR_SUCCESS, QilDll.QIL_CameraMountToDisplay(camera, display.DisplayID));
                byte[] frame = { 1, 2, 3, 4, 5, 6, 7, 8 };
                // Pinning frame keeps p valid, so each later change to frame[0] reaches the camera
                // through the same pointer.
                fixed (byte* p = frame)
                {
                    QilDll.QIL_SetCameraImageBits(camera, p);            // not live: not shown
                    // The camera is not live yet, so the display has no image and its Image handle
                    // is still 0.
                    Assert.Equal(0L, (long)display.Image);
                    QilDll.QIL_StartLive(display.DisplayID);
                    QilDll.QIL_SetCameraImageBits(camera, p);
                    Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, QilDll.QIL_GetImageBitsBuf(display.Image));
                    frame[0] = 9;
                    QilDll.QIL_SetCameraImageBits(camera, p);
                    Assert.Equal(9, QilDll.QIL_GetImageBitsBuf(display.Image)[0]);

                    // unmounted: the display keeps the last frame
                    QilDll.QIL_CameraUnMountToDisplay(camera, display.DisplayID);
                    frame[0] = 10;
                    QilDll.QIL_SetCameraImageBits(camera, p);
                    // After unmounting, the pushed 10 does not reach the display, which still
                    // holds the 9.
                    Assert.Equal(9, QilDll.QIL_GetImageBitsBuf(display.Image)[0]);
                }
                QilDll.QIL_FreeCamera(camera);
            }
        }
    }
}
