/*
 * Tests the light-controller classes in two ways: against a file of named parameter groups, and
 * against the bytes they put on a serial line. PtyPair plays the device on a socat pseudo-terminal
 * pair. The code under test is given CodeEnd as its port, and the test reads each frame it writes
 * and answers where a reply is sent. The group tests use the port name "COM1" with an empty
 * controller type and drive a camera's values. Saving those groups to the file is left to a
 * finalizer, so a forced collection sits between the two sessions. Each PtyPair must exist before
 * a controller opens its port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using PelviLio;
using PelviLio.Extend_Evnora;
using Xunit;

namespace PelviLio.Tests
{
    /// <summary>
    /// A light controller's serial line: a pseudo-terminal pair made by socat. The code opens one end, the
    /// test stands in for the device on the other, reads the frames the code sends and answers them.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        /// <summary>
        /// "__Internal" looks the symbol up in the running process, so this resolves to the Mono
        /// runtime's own export and only works when the tests run on Mono.
        /// </summary>
        [DllImport("__Internal")]
        private static extern void mono_config_parse_memory(string config);

        // Mono 6.8's SerialPort.Open sets DTR/RTS through MonoPosixHelper's set_signal, whose TIOCMGET on a
        // pseudo-terminal fails with ENOTTY on Linux >= 5.13 (Mono forgives only EINVAL, the older kernels'
        // answer), so no pty opens. A pty has no modem lines: for this test process set_signal becomes isatty,
        // which touches no line and succeeds on a terminal. Every other MonoPosixHelper entry stays as it is.
        static PtyPair()
        {
            // The static constructor runs before the first PtyPair is built, so the remap is in
            // place before the constructor's SerialPort.Open. The second dllmap keeps the plain
            // library name pointing at its file, so entries other than set_signal still load.
            mono_config_parse_memory("<configuration><dllmap dll=\"MonoPosixHelper\"><dllentry dll=\"libc.so.6\" name=\"set_signal\" target=\"isatty\"/></dllmap>" +
                "<dllmap dll=\"MonoPosixHelper\" target=\"libMonoPosixHelper.so\"/></configuration>");
        }

        private readonly Process m_socat;
        private readonly SerialPort m_device;
        public readonly string CodeEnd;

        public PtyPair(string dir)
        {
            // socat creates this path as a link to its pty, and the code under test opens it as
            // its port name.
            CodeEnd = Path.Combine(dir, "ttyCode");
            string deviceEnd = Path.Combine(dir, "ttyDevice");
            // raw and echo=0 pass every byte unchanged and keep the code's own frames from coming
            // back to it.
            m_socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + CodeEnd + " pty,raw,echo=0,link=" + deviceEnd) { UseShellExecute = false });
            // Polls for at most 250 × 20 ms = 5 s until socat has made both links. If they never
            // appear the loop simply ends and the Open below throws.
            for (int i = 0; i < 250 && !(File.Exists(CodeEnd) && File.Exists(deviceEnd)); i++)
                Thread.Sleep(20);
            // 19200 baud 8N1. The 3000 ms ReadTimeout makes a frame that never arrives throw in
            // Read instead of hanging the test.
            m_device = new SerialPort(deviceEnd, 19200, Parity.None, 8, StopBits.One) { ReadTimeout = 3000 };
            m_device.Open();
        }

        // the next frame of n bytes the code sent; nothing more may follow it
        public byte[] Read(int n)
        {
            byte[] frame = new byte[n];
            // SerialPort.Read may return fewer bytes than asked, so this keeps reading into the
            // rest of the buffer until all n are in.
            for (int got = 0; got < n; )
                got += m_device.Read(frame, got, n - got);
            // The pause gives any stray trailing bytes time to arrive. A non-zero count then fails
            // the test when the code wrote a longer frame or a second one.
            Thread.Sleep(100);
            Assert.Equal(0, m_device.BytesToRead);
            return frame;
        }

        public void Answer(byte[] reply)
        {
            // Bytes written to the device end arrive at CodeEnd, so the code reads them as the
            // controller's reply.
            m_device.Write(reply, 0, reply.Length);
        }

        public void Dispose()
        {
            // The device end is closed before socat is killed, and WaitForExit keeps the socat
            // process from outliving the test.
            m_device.Close();
            m_socat.Kill();
            m_socat.WaitForExit();
        }
    }

    /// <summary>
    /// xUnit runs tests that share a collection one at a time, never in parallel with each other.
    /// </summary>
    [Collection("QIL")]
    public class LightControlTests : TempFolderTest
    {
        private readonly string m_file;

        public LightControlTests()
        {
            // Both sessions of the first test point at this one file, which is how the second
            // session sees what the first one saved.
            m_file = Path.Combine(m_strDir, "VisionParam.ini");
        }

        private static int[] CameraParams(QilCamera camera)
        {
            // The order is light, contrast, exposure, stretch max, stretch min. The first three
            // line up with the controller's Brightness, Contrast and Exposure in the assertions.
            return new[] { camera.Light, camera.Contrast, camera.Exposure, camera.StretchMaxValue, camera.StretchMinValue };
        }

        // a program's session: it builds the groups, switches, deletes one and goes; the finalizer saves the file
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FirstSession(QilCamera camera)
        {
            WLightParamControl control = new WLightParamControl("COM1", "", m_file);
            control.CurrentCamera = camera;
            Assert.True(control.ControlIsOpen);
            // The seven values spread out as traced below: {10,20,30,1,2,3,4} puts 10, 20, 30 into
            // the camera's first three values, 1 and 2 into CH1 and CH2, and 3 and 4 into the
            // stretch max and min.
            control.SaveParamGroup("A", new double[] { 10, 20, 30, 1, 2, 3, 4 });
            control.Brightness = 50;
            control.Contrast = 60;
            control.Exposure = 70;
            control.CH1 = 5;
            control.CH2 = 6;
            // Group B takes whatever the controller holds now: 50, 60, 70 and channels 5, 6.
            control.SaveCurrentParamGroup("B");
            control.SaveParamGroup("C", new double[] { 1, 1, 1, 1, 1, 1, 1 });
            Assert.Equal(new[] { "A", "B", "C" }, control.GetParamNameList());
            // The group saved last becomes the current one.
            Assert.Equal("C", control.CurrentParamName);

            string err = null;
            Assert.True(control.ChangeVisionParamAsName("A", ref err));
            Assert.Equal(new[] { 10, 20, 30, 3, 4 }, CameraParams(camera));
            Assert.Equal(new[] { 10, 20, 30, 1, 2 }, new[] { control.Brightness, control.Contrast, control.Exposure, control.CH1, control.CH2 });
            Assert.True(control.ChangeVisionParamAsName("B", ref err));
            Assert.Equal(new[] { 50, 60, 70 }, CameraParams(camera).Take(3));
            Assert.Equal(new[] { 5, 6 }, new[] { control.CH1, control.CH2 });
            Assert.Equal("B", control.CurrentParamName);

            // An unknown name fails, and this overload reports it as "parameter null".
            Assert.False(control.ChangeVisionParamAsName("X", ref err));
            Assert.Equal("parameter null", err);
            control.DeleteParamGroup("C");
            // C was deleted just above, so assigning its name leaves no current group at all.
            control.CurrentParamName = "C";
            Assert.Null(control.CurrentParamName);
        }

        [Fact]
        public void ParamGroupsSwitchAndSurviveInTheFile()
        {
            using (new BehindLicence())
            {
                QilCamera camera = new QilCamera("USERDEF", 0);
                FirstSession(camera);
                // Collecting and waiting for finalizers makes the first session's controller write
                // the file before the second controller reads it.
                GC.Collect();
                GC.WaitForPendingFinalizers();

                WLightParamControl control = new WLightParamControl("COM1", "", m_file);
                control.CurrentCamera = camera;
                // C was deleted in the first session, so only A and B come back from the file.
                Assert.Equal(new[] { "A", "B" }, control.GetParamNameList());
                string err = null;
                // The overload with the extra 0 argument reaches the same values but reports a
                // missing group with a different text, checked below.
                Assert.True(control.ChangeVisionParamAsName("A", 0, ref err));
                Assert.Equal(new[] { 10, 20, 30, 3, 4 }, CameraParams(camera));
                Assert.True(control.ChangeVisionParamAsName("B", 0, ref err));
                Assert.Equal(new[] { 50, 60, 70 }, CameraParams(camera).Take(3));
                Assert.Equal(new[] { 5, 6 }, new[] { control.CH1, control.CH2 });
                Assert.False(control.ChangeVisionParamAsName("C", 0, ref err));
                Assert.Equal("Paramer Null", err);
                camera.Dispose();
            }
        }

        // base controller: CH3/CH4 are the camera's stretch max/min, saved with the group and set again on a switch
        [Fact]
        public void BaseControllerStretchValuesSurviveSaveAndSwitch()
        {
            using (new BehindLicence())
            {
                QilCamera camera = new QilCamera("USERDEF", 0);
                WLightParamControl control = new WLightParamControl("COM1", "", m_file);
                control.CurrentCamera = camera;
                // With the base controller, CH3 and CH4 write straight into the camera's stretch
                // max and min, as the next assertion shows.
                control.CH3 = 200;
                control.CH4 = 40;
                Assert.Equal(new[] { 200, 40 }, CameraParams(camera).Skip(3));
                control.SaveCurrentParamGroup("B");
                // These values differ from the saved ones, so the switch below must restore 200
                // and 40 both in the camera and in CH3/CH4.
                control.CH3 = 250;
                control.CH4 = 9;
                string err = null;
                Assert.True(control.ChangeVisionParamAsName("B", ref err));
                Assert.Equal(new[] { 200, 40 }, CameraParams(camera).Skip(3));
                Assert.Equal(new[] { 200, 40 }, new[] { control.CH3, control.CH4 });
                control.CH3 = 250;
                Assert.True(control.ChangeVisionParamAsName("B", 0, ref err));
                Assert.Equal(200, camera.StretchMaxValue);
                camera.Dispose();
            }
        }

        // EI: every channel change sends all four cached channel values, "S" + value(3 digits) + T/F ... + "C#"
        [Fact]
        public void EiSendsAllFourChannels()
        {
            using (PtyPair line = new PtyPair(m_strDir))
            {
                // The type "EI" makes the controller write EI frames to the pty.
                WLightParamControl control = new WLightParamControl(line.CodeEnd, "EI", m_file);
                Assert.True(control.ControlIsOpen);
                control.CH1 = 100;
                // Each channel is three digits followed by T when non-zero and F when zero, so 4 ×
                // 4 + "S" + "C#" = 19 bytes. CH1 = 100 gives "100T", and the untouched channels
                // give "000F".
                Assert.Equal("S100T000F000F000FC#", Encoding.ASCII.GetString(line.Read(19)));
                // The device answers only this first frame, with a single "!".
                line.Answer(Encoding.ASCII.GetBytes("!"));
                control.CH3 = 7;
                // CH1's cached 100 is sent again beside the new channel 3 value, "007T".
                Assert.Equal("S100T000F007T000FC#", Encoding.ASCII.GetString(line.Read(19)));
                control.CH1 = 0;
                // A zero value switches that channel's flag to F.
                Assert.Equal("S000F000F007T000FC#", Encoding.ASCII.GetString(line.Read(19)));

                // a value or channel out of range is refused, sends nothing and is not kept
                EI_WLightControl ei = new EI_WLightControl(line.CodeEnd);
                string err = null;
                Assert.True(ei.OpenLightControl(ref err));
                // 256 is above the 0–255 range.
                Assert.False(ei.SetChannelLightValue(2, 256, ref err));
                Assert.Equal("Light value out limit,Value：256", err);
                // Channels are counted 1 to 4, but the message names the zero-based index, so
                // channel 5 shows as 4.
                Assert.False(ei.SetChannelLightValue(5, 1, ref err));
                Assert.Equal("Channel is not exist,Index：4", err);
                Assert.True(ei.SetChannelLightValue(4, 255, ref err));
                // This instance starts from all-zero values. The refused 256 was not kept, so
                // channel 2 stays "000F" and only channel 4 shows "255T".
                Assert.Equal("S000F000F000F255TC#", Encoding.ASCII.GetString(line.Read(19)));
                Assert.True(ei.CloseLightControl(ref err));
            }
        }

        // VL: 6 bytes 06 00 13 <channel> <value> <XOR of the five>
        [Fact]
        public void VlSendsFrameWithXorCheck()
        {
            using (PtyPair line = new PtyPair(m_strDir))
            {
                WLightParamControl control = new WLightParamControl(line.CodeEnd, "VL", m_file);
                Assert.True(control.ControlIsOpen);
                control.CH2 = 200;
                // 0xC8 is 200. The check byte is the XOR of the first five bytes, and the 0x00 is
                // left out of it because it changes nothing.
                Assert.Equal(new byte[] { 0x06, 0x00, 0x13, 0x02, 0xC8, 0x06 ^ 0x13 ^ 0x02 ^ 0xC8 }, line.Read(6));
                // The reply keeps the same XOR rule: 0x04 ^ 0x00 ^ 0xF1 = 0xF5.
                line.Answer(new byte[] { 0x04, 0x00, 0xF1, 0xF5 });
                control.CH4 = 0;
                // A zero value gives check byte 0x06 ^ 0x13 ^ 0x04.
                Assert.Equal(new byte[] { 0x06, 0x00, 0x13, 0x04, 0x00, 0x06 ^ 0x13 ^ 0x04 }, line.Read(6));
            }
        }

        // OPT through its SDK: the port opens, intensities are taken; without the port every call answers the error text
        [Fact]
        public void OptSetsThroughSdkAndReportsUnopenedPort()
        {
            using (PtyPair line = new PtyPair(m_strDir))
            {
                OPT_WLightControl opt = new OPT_WLightControl(line.CodeEnd);
                string err = null;
                // Before OpenLightControl, setting a value fails with error code 1, and the
                // message starts with "COM:" and the port.
                Assert.False(opt.SetChannelLightValue(1, 120, ref err));
                Assert.Equal("COM:" + line.CodeEnd + "Set OPT Light value fail,Err Code：1", err);
                // err is cleared here, so the Assert.Null below shows that a successful set writes
                // no text.
                err = null;
                Assert.True(opt.OpenLightControl(ref err));
                Assert.True(opt.SetChannelLightValue(1, 120, ref err));
                Assert.Null(err);
                Assert.True(opt.CloseLightControl(ref err));
                // A second close on an already closed port fails with its own message.
                Assert.False(opt.CloseLightControl(ref err));
                Assert.Equal("COM:" + line.CodeEnd + "Close OPT fail,Err Code：1", err);
            }
            // No file exists at this path, so nothing can open it.
            string missing = Path.Combine(m_strDir, "ttyNone");
            WLightParamControl control = new WLightParamControl(missing, "OPT", m_file);
            Assert.False(control.ControlIsOpen);
            // The controller could not open its port, so the value is not kept and CH1 reads back
            // 0.
            control.CH1 = 120;
            Assert.Equal(0, control.CH1);
            OPT_WLightControl none = new OPT_WLightControl(missing);
            string err2 = null;
            Assert.False(none.OpenLightControl(ref err2));
            Assert.Equal("COM:" + missing + "Connect OPT fail,Err Code：1", err2);
        }
    }
}
