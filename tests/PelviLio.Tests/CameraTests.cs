/*
 * Tests the camera wrappers that feed frames into QIL: a folder-playing camera, several hardware
 * camera types and the USERDEF camera whose frames the tests push themselves. Frame reads one
 * image, copies its bytes and frees it. AssertFrame checks that the first and last rows of a frame
 * hold a gradient. Constructors that show message boxes are run through Closing, which closes
 * those boxes from a Windows Forms timer and returns their texts so the tests can assert on them.
 * Other cases check pixel processing (invert, offset, stretch), the frame counter, settings that
 * come back through an ini file, a mounted calibration tool and the settings dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LorroviaTool;
using PelviLio;
using Xunit;

namespace PelviLio.Tests
{
    /// <summary>
    /// Sharing the "QIL" collection keeps these tests from running in parallel with the calibration
    /// tests.
    /// </summary>
    [Collection("QIL")]
    public class CameraTests : TempFolderTest
    {
        // runs make while closing every form it shows (message boxes, dialogs) from a timer; their texts
        private static List<string> Closing(Action make)
        {
            List<string> shown = new List<string>();
            // A Windows Forms timer ticks from the message loop, and a modal box runs such a loop
            // while open, so the tick can close a box that make is blocked on.
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms)
                {
                    // When the form's type has a non-public instance field named msgbox_text, its
                    // value is recorded; otherwise the form's title is.
                    FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    shown.Add(text != null ? (string)text.GetValue(f) : f.Text);
                    f.Close();
                    // Only one form is closed per tick. Closing a form changes
                    // Application.OpenForms, which would break the enumeration if it went on.
                    return;
                }
            };
            timer.Start();
            make();
            timer.Stop();
            timer.Dispose();
            return shown;
        }

        // the next frame of the camera: its size and its bytes (rows padded to 4)
        private static byte[] Frame(QilCamera cam, bool bNext, out int w, out int h)
        {
            QIL_ID img = cam.GetImage(bNext);
            // A zero id means no image was returned.
            Assert.NotEqual(0L, (long)img);
            w = QilDll.QIL_GetImageWidth(img);
            h = QilDll.QIL_GetImageHeight(img);
            byte[] bits = QilDll.QIL_GetImageBitsBuf(img);
            // The bytes are copied out first, so the returned array outlives the freed QIL image.
            QilDll.QIL_FreeImage(img);
            return bits;
        }

        // a frame of the camera's own size reached QIL: its first and last rows are the grabbed gradient
        private static void AssertFrame(QilCamera cam, int w, int h)
        {
            int fw, fh;
            byte[] bits = Frame(cam, true, out fw, out fh);
            // The frame size and the camera's reported size must both equal the expected size.
            Assert.Equal(new[] { w, h }, new[] { fw, fh });
            Assert.Equal(new[] { w, h }, new[] { cam.Width, cam.Height });
            // The row stride is the width rounded up to a multiple of 4. For example, 1223 becomes
            // 1224 and 2448 stays 2448.
            int scan = (w + 3) & ~3;
            foreach (int y in new[] { 0, h - 1 })
            {
                // Only the w real pixels are taken, skipping the padding bytes at the end of the
                // row.
                ArraySegment<byte> row = new ArraySegment<byte>(bits, y * scan, w);
                // A spread over 100 grey levels is treated as a gradient.
                Assert.True(row.Max() - row.Min() > 100, "row " + y + " is no gradient");
            }
        }

        // a USERDEF QIL camera of w x h (8 bits) given to cam, as the camera classes make theirs
        private static void GiveQilCamera(QilCamera cam, string name, int w, int h)
        {
            QIL_ID id = new QIL_ID();
            Assert.Equal(QilDll.QIL_ERR.Q_ERR_SUCCESS, QilDll.QIL_CreateCamera("USERDEF", 0, ref id));
            Assert.Equal(QilDll.QIL_ERR.Q_ERR_SUCCESS, QilDll.QIL_OpenCamera2(id, name, w, h, 8));
            cam.CameraId = id;
        }

        private static unsafe void Push(QilCamera cam, byte[] bits)
        {
            // fixed pins the array so the native call gets a stable pointer. An empty array would
            // fail at bits[0].
            fixed (byte* p = &bits[0])
            {
                Assert.Equal(QilDll.QIL_ERR.Q_ERR_SUCCESS, QilDll.QIL_SetCameraImageBits(cam.CameraId, p));
            }
        }

        private static QilCamera UserDef(int w, int h)
        {
            QilCamera cam = new QilCamera("USERDEF", 0);
            Assert.Equal(QilDll.QIL_ERR.Q_ERR_SUCCESS, QilDll.QIL_OpenCamera2(cam.CameraId, "USERDEF", w, h, 8));
            return cam;
        }

        [Fact]
        public void VisualPlaysTheFolderInTurnAtItsFps()
        {
            string dir = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "VISUAL7";
            Directory.CreateDirectory(dir);
            try
            {
                using (new BehindLicence())
                {
                    // Three uniform 1280 x 1024 frames are written, with grey levels 40, 80 and
                    // 120.
                    for (int i = 0; i < 3; i++)
                    {
                        QIL_ID bmp = QilDllTests.MakeImage(1280, 1024, 8, (x, y, c) => 40 * (i + 1));
                        QilDll.QIL_SaveImageToBmpFile(bmp, Path.Combine(dir, "f" + i + ".bmp"));
                        QilDll.QIL_FreeImage(bmp);
                    }
                    using (QilCameraVisual cam = new QilCameraVisual("VISUAL_MVC013", 7))
                    {
                        Assert.Equal(new[] { 1280, 1024 }, new[] { cam.Width, cam.Height });
                        Func<int, List<int>> play = n =>
                        {
                            int w, h;
                            List<int> grey = new List<int>();
                            for (int i = 0; i < n; i++)
                            {
                                byte[] bits = Frame(cam, true, out w, out h);
                                grey.Add(bits[0]);
                            }
                            return grey;
                        };
                        // Two frames are read untimed before each timed run, so the timing starts
                        // from steady playback.
                        play(2);
                        Stopwatch sw = Stopwatch.StartNew();
                        play(4);
                        // Average milliseconds per frame.
                        double msDefault = sw.ElapsedMilliseconds / 4.0;
                        cam.FPS = 5;
                        play(2);
                        sw.Restart();
                        List<int> seen = play(6);
                        double msFps5 = sw.ElapsedMilliseconds / 6.0;
                        // The first three frames show each file once, in whatever order the folder
                        // gives.
                        Assert.Equal(new[] { 40, 80, 120 }, seen.Take(3).OrderBy(v => v));
                        // The next three repeat that order, so playback cycles through the folder.
                        Assert.Equal(seen.Take(3), seen.Skip(3));
                        Assert.InRange(msDefault, 35, 120);   // 20 fps before FPS is set
                        // At 5 fps a frame takes 200 ms; the range allows for timer jitter.
                        Assert.InRange(msFps5, 170, 350);
                    }
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void VisualWithoutItsFolderSaysSoAndSkipsAFileThatDoesNotLoad()
        {
            string dir = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "VISUAL8";
            using (new BehindLicence())
            {
                QilCameraVisual cam = null;
                // Without its folder, the constructor shows this one message and still returns an
                // object, which must be disposed.
                Assert.Equal(new[] { "Open camera failed!VISUAL_MVC013" }, Closing(() => cam = new QilCameraVisual("VISUAL_MVC013", 8)));
                cam.Dispose();
                Directory.CreateDirectory(dir);
                try
                {
                    QIL_ID bmp = QilDllTests.MakeImage(1280, 1024, 8, (x, y, c) => 40);
                    QilDll.QIL_SaveImageToBmpFile(bmp, Path.Combine(dir, "a.bmp"));
                    QilDll.QIL_FreeImage(bmp);
                    // b.bmp is text, so it cannot load as an image.
                    File.WriteAllText(Path.Combine(dir, "b.bmp"), "no image");
                    using (cam = new QilCameraVisual("VISUAL_MVC013", 8))
                    {
                        int w, h;
                        // Four frames in a row are all grey 40, so the unreadable file is skipped
                        // every time round.
                        for (int i = 0; i < 4; i++)
                        {
                            Assert.Equal(40, Frame(cam, true, out w, out h)[0]);
                        }
                    }
                }
                finally
                {
                    Directory.Delete(dir, true);
                }
            }
        }

        [Fact]
        public void BaslerGrabsIntoQilAndKeepsItsSettings()
        {
            using (new BehindLicence())
            using (QilCameraBasler cam = new QilCameraBasler("BASLER", 0))
            {
                Assert.False(cam.NoFoundCamera);
                // its QIL camera is made behind the dongle check (GetDogFunID() == 44), which nothing here passes
                Assert.Equal(0L, (long)cam.CameraId);
                // The test supplies a USERDEF-backed QIL camera of the Basler size itself, because
                // the wrapper was left without one.
                GiveQilCamera(cam, "BASLER", 2448, 2048);
                AssertFrame(cam, 2448, 2048);
                cam.Light = 100;
                cam.Contrast = 200;
                cam.Exposure = 50;
                cam.MirrorX = true;
                cam.MirrorY = true;
                cam.EnLockFPS = true;
                cam.FPS = 12.5;
                Assert.Equal(new object[] { 100, 200, 50, true, true, true, 12.5 },
                    new object[] { cam.Light, cam.Contrast, cam.Exposure, cam.MirrorX, cam.MirrorY, cam.EnLockFPS, cam.FPS });
                // Light is clamped, so 300 reads back as 255.
                cam.Light = 300;
                Assert.Equal(255, cam.Light);
                // from saturated frames the one-shot auto exposure comes down, and is over when it returns
                cam.Exposure = 400;
                Assert.True(cam.AutoExposureOnce());
                Assert.InRange(cam.Exposure, 1, 300);
            }
        }

        [Theory]
        [InlineData("HIK", 0u, 2448, 2048)]
        [InlineData("HIK_CA050_2", 0u, 1224, 1024)]
        [InlineData("HIK_CA050_2_A", 0u, 1224, 1024)]
        [InlineData("HIK", 1u, 2448, 2048)]   // the one camera, by its user-defined name "1"
        public void HikGrabsIntoQilAtTheSizeOfItsType(string name, uint index, int w, int h)
        {
            using (new BehindLicence())
            {
                QilCameraHik cam = null;
                // Any message box shown while the camera opens would be closed and recorded here;
                // the test expects none.
                List<string> shown = Closing(() => cam = new QilCameraHik(name, index));
                using (cam)
                {
                    Assert.Empty(shown);
                    Assert.False(cam.NoFoundCamera);
                    AssertFrame(cam, w, h);
                }
            }
        }

        [Fact]
        public void HikKeepsItsSettings()
        {
            using (new BehindLicence())
            using (QilCameraHik cam = new QilCameraHik("HIK", 0))
            {
                cam.Light = 12;
                cam.Contrast = 200;
                cam.Exposure = 50;
                cam.MirrorX = true;
                cam.MirrorY = true;
                cam.EnLockFPS = true;
                cam.FPS = 12.5;
                Assert.Equal(new object[] { 12, 200, 50, true, true, true, 12.5 },
                    new object[] { cam.Light, cam.Contrast, cam.Exposure, cam.MirrorX, cam.MirrorY, cam.EnLockFPS, cam.FPS });
                cam.Exposure = 400;
                Assert.True(cam.AutoExposureOnce());
                Assert.InRange(cam.Exposure, 1, 300);
            }
        }

        [Fact]
        public void HikTakenOrOfAnotherTypeIsNotFound()
        {
            using (new BehindLicence())
            {
                // first holds camera 0, so opening it again fails with "Camera Open Fail!" and
                // marks the second object as not found.
                QilCameraHik other = null, first = new QilCameraHik("HIK", 0);
                Assert.Equal(new[] { "Camera Open Fail!" }, Closing(() => other = new QilCameraHik("HIK", 0)));
                Assert.True(other.NoFoundCamera);
                other.Dispose();
                // first is released before the next open, so that open fails because of its type,
                // not because the camera is taken.
                first.Dispose();
                Assert.Equal(new[] { "Camera Type Err!" }, Closing(() => other = new QilCameraHik("HIK_CA020", 0)));
                Assert.True(other.NoFoundCamera);
                other.Dispose();
            }
        }

        [Fact]
        public void JaiGrabsIntoQilAndKeepsItsSettings()
        {
            using (new BehindLicence())
            using (QilCameraJai cam = new QilCameraJai("JAI", 0))
            {
                AssertFrame(cam, 2560, 2048);
                cam.Light = 800;
                cam.Exposure = 5000;
                cam.MirrorX = true;
                cam.MirrorY = true;
                Assert.Equal(new object[] { 800, 5000, true, true }, new object[] { cam.Light, cam.Exposure, cam.MirrorX, cam.MirrorY });
                // Both values are clamped: light 20 rises to 100 and exposure 20000 falls to
                // 16000.
                cam.Light = 20;
                cam.Exposure = 20000;
                Assert.Equal(new[] { 100, 16000 }, new[] { cam.Light, cam.Exposure });
                Assert.True(cam.AutoExposureOnce());
                // another finds the camera taken: its light and exposure stay with its QIL camera
                QilCameraJai other = null;
                Assert.Equal(new[] { "No Cameras Found!" }, Closing(() => other = new QilCameraJai("JAI", 0)));
                other.Light = 30;
                other.Exposure = 70;
                Assert.Equal(new[] { 30, 70 }, new[] { other.Light, other.Exposure });
                other.Dispose();
            }
        }

        [Fact]
        public void UserDefFramesAreInvertedOffsetStretchedAndCounted()
        {
            using (new BehindLicence())
            using (QilCamera cam = UserDef(4, 1))
            {
                byte[] frame = { 50, 100, 150, 200 };
                // The frame counter is read before any push so each later count can be compared to
                // it.
                int w, h, id = cam.GetFrameID();
                Push(cam, frame);
                // Each pushed frame raises the counter by one.
                Assert.Equal(id + 1, cam.GetFrameID());
                Assert.Equal(frame, Frame(cam, false, out w, out h));
                cam.Invert = true;
                Push(cam, frame);
                // Invert gives 255 - v: 50 becomes 205 and 200 becomes 55.
                Assert.Equal(new byte[] { 205, 155, 105, 55 }, Frame(cam, false, out w, out h));
                cam.Invert = false;
                cam.Offset = true;
                cam.OffsetValue = 60;
                Push(cam, frame);
                // Offset adds 60 and saturates: 200 + 60 = 260 becomes 255.
                Assert.Equal(new byte[] { 110, 160, 210, 255 }, Frame(cam, false, out w, out h));
                cam.Offset = false;
                cam.Stretch = true;
                cam.StretchMinValue = 50;
                cam.StretchMaxValue = 150;
                Push(cam, frame);
                // Stretch maps 50..150 onto 0..255 with rounding, and values above the range
                // saturate. So 100 gives 127.5, which becomes 128, and 200 becomes 255.
                Assert.Equal(new byte[] { 0, 128, 255, 255 }, Frame(cam, false, out w, out h));
                // Four frames were pushed in all.
                Assert.Equal(id + 4, cam.GetFrameID());
            }
        }

        [Fact]
        public void SavedSettingsComeBackThroughCameraParamFile()
        {
            string file = Path.Combine(m_strDir, "camera.ini");
            using (new BehindLicence())
            using (QilCamera cam = new QilCamera("USERDEF", 0))
            using (QilCamera back = new QilCamera("USERDEF", 0))
            {
                cam.MirrorX = true;
                cam.MirrorY = true;
                cam.Light = 30;
                cam.Contrast = 140;
                cam.Exposure = 70;
                cam.ScaleX = 0.05;
                cam.ScaleY = 0.025;
                cam.Offset = true;
                cam.OffsetValue = 12;
                cam.Invert = true;
                cam.Stretch = true;
                cam.StretchMinValue = 10;
                cam.StretchMaxValue = 240;
                JIniFile ini = new JIniFile(file);
                // The settings are written under a section named after the camera.
                cam.SaveParam(ini, cam.CameraName);
                ini.WriteFile();
                // Setting CameraParamFile alone brings the saved values into the second camera, as
                // the assert below reads them straight back.
                back.CameraParamFile = file;
                Func<QilCamera, object[]> all = c => new object[] { c.MirrorX, c.MirrorY, c.Light, c.Contrast, c.Exposure, c.ScaleX, c.ScaleY,
                    c.Offset, c.OffsetValue, c.Invert, c.Stretch, c.StretchMinValue, c.StretchMaxValue };
                Assert.Equal(new object[] { true, true, 30, 140, 70, 0.05, 0.025, true, 12, true, true, 10, 240 }, all(back));
            }
        }

        [Fact]
        public void MountedCalibrateToolCorrectsTheFrames()
        {
            using (new BehindLicence())
            using (QilCamera cam = UserDef(400, 320))
            {
                QilDll.QIL_POINTF[,] pts;
                // One drawn grid calibrates the tool. An identical second grid is drawn so its
                // corrected form can be the expected frame.
                QIL_ID grid = CalibrateTests.DrawGrid(400, 320, 6, 8, 40, 7, 3, out pts);
                QilCalibrateTool tool = new QilCalibrateTool();
                tool.Row = 6;
                tool.Column = 8;
                tool.SetInputImage(grid, true);
                tool.Run();
                Assert.True(tool.IsCalibrate);
                QIL_ID want = CalibrateTests.DrawGrid(400, 320, 6, 8, 40, 7, 3, out pts);
                // The raw bytes are copied before CaliImage corrects want in place.
                byte[] raw = QilDll.QIL_GetImageBitsBuf(want);
                tool.CaliImage(want);
                int w, h;
                Assert.True(cam.MountCalibrateTool(tool));
                Push(cam, raw);
                // With the tool mounted, a pushed raw frame comes out exactly as the tool corrects
                // it.
                Assert.Equal(QilDll.QIL_GetImageBitsBuf(want), Frame(cam, false, out w, out h));
                // GetImageNoCali still gives the uncorrected bytes while the tool is mounted.
                QIL_ID noCali = cam.GetImageNoCali();
                Assert.Equal(raw, QilDll.QIL_GetImageBitsBuf(noCali));
                Assert.True(cam.UnMountCalibrateTool(tool));
                // After unmounting, frames pass through uncorrected.
                Assert.Equal(raw, Frame(cam, false, out w, out h));
                QilDll.QIL_FreeImage(noCali);
                QilDll.QIL_FreeImage(want);
                tool.Dispose();
            }
        }

        [Fact]
        public void CameraParamDialogCancelRestoresAndOkSaves()
        {
            string file = Path.Combine(m_strDir, "dialog.ini");
            using (new BehindLicence())
            using (QilCamera cam = new QilCamera("USERDEF", 0))
            {
                cam.Light = 10;
                cam.Exposure = 30;
                cam.CameraParamFile = file;
                List<object> live = new List<object>();
                // Opens the modal settings dialog, then sets light and MirrorX from a timer and
                // clicks the named button. Along the way it records whether the dialog shows this
                // camera and the camera's values while the dialog is open.
                Func<string, decimal, DialogResult> edit = (button, light) =>
                {
                    DialogResult ret = DialogResult.None;
                    Timer timer = new Timer();
                    timer.Interval = 100;
                    timer.Tick += (s, e) =>
                    {
                        // The tick waits until a visible settings form exists.
                        FormCameraParam dlg = Application.OpenForms.OfType<FormCameraParam>().FirstOrDefault(f => f.Visible);
                        if (dlg == null)
                            return;
                        // The timer is stopped first so the edits and the click happen only once.
                        timer.Stop();
                        live.Add(dlg.Camera == cam);
                        ((NumericUpDown)dlg.Controls.Find("numLight", true)[0]).Value = light;
                        ((CheckBox)dlg.Controls.Find("checkMirrorX", true)[0]).Checked = true;
                        // These values are read while the dialog is still open, so they show
                        // whether edits reach the camera at once.
                        live.Add(cam.Light);
                        live.Add(cam.MirrorX);
                        ((Button)dlg.Controls.Find(button, true)[0]).PerformClick();
                    };
                    timer.Start();
                    ret = cam.FormCameraParam();
                    timer.Dispose();
                    return ret;
                };
                Assert.Equal(DialogResult.Cancel, edit("buttonCancel", 99));
                // While open, the dialog had set light 99 and MirrorX true on the camera. Cancel
                // restored light 10 and MirrorX false.
                Assert.Equal(new object[] { true, 99, true, 10, false }, live.Concat(new object[] { cam.Light, cam.MirrorX }));
                // Cancel writes no file.
                Assert.False(File.Exists(file));
                Assert.Equal(DialogResult.OK, edit("buttonOK", 55));
                JIniFile ini = new JIniFile(file);
                Assert.True(ini.ReadFile());
                // OK saves to the "Camera" section: the new light 55, MirrorX True and the
                // unchanged exposure 30.
                Assert.Equal(new[] { "55", "True", "30" }, new[] { ini.Get("Camera", "LIGHT"), ini.Get("Camera", "MIRRORX"), ini.Get("Camera", "EXPOSURE") });
            }
        }
    }
}
