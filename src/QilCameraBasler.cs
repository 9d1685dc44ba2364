/*
 * Connects a Basler camera through the Pylon library and feeds its frames into the QilDll imaging
 * library. The constructor first registers a QilDll camera handle and then opens the Pylon device,
 * which starts continuous grabbing. Each grabbed frame is handed by OnImageGrabbed to QilDll under
 * that handle. The overridden properties read and write camera parameters while a device object
 * exists, and otherwise fall back to the base class values. SaveParam and LoadParam copy those
 * properties to and from an ini section, so they reach the hardware only when a device object
 * exists.
 */
using System;
using System.Linq;
using LorroviaTool;
using Basler.Pylon;

using System.Windows;
namespace PelviLio
{
    #region Basler相机 用Pylon库
    /// <summary>
    /// Holds two handles with separate lifetimes: the Pylon device in myCamera and the QilDll
    /// handle in the inherited m_cameraId. Dispose releases both.
    /// </summary>
    public class QilCameraBasler : QilCamera
    {
        /// <summary>
        /// Stays null when the QilDll handle cannot be created, because the constructor returns
        /// early. Every property uses null here as its cue to use the base class storage instead of
        /// hardware.
        /// </summary>
        Basler.Pylon.Camera myCamera = null;

        /// <summary>
        /// Set only when SearchCamera fails. It stays false when the constructor returns early
        /// after a failed QilDll camera creation.
        /// </summary>
        bool m_bNofoundCamera = false;

        public QilCameraBasler(string nameCamera, uint nCameraIndex)
        {
            m_strType = nameCamera;
            // QilDll registration happens only when the library is enabled and the dog function ID
            // matches. Otherwise m_cameraId keeps its initial value, and OnImageGrabbed will not
            // forward frames.
            if (QilDll.IsEnable() && QilDll.GetDogFunID() == 44)
            {
                QilDll.QIL_CreateCamera("USERDEF", 0, ref m_cameraId);

                if (m_cameraId == 0)
                {
                    System.Windows.Forms.MessageBox.Show("Open camera failed!" + nameCamera, "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                    return;
                }
                // These are the same width and height that SearchCamera requests from the Basler
                // sensor, so the buffer QilDll expects matches the size of the grabbed frames.
                QilDll.QIL_OpenCamera2(m_cameraId, nameCamera, 2448, 2048, 8);
            }
            string strErr = null;
            if (!SearchCamera(nCameraIndex, out strErr))
            {
                m_bNofoundCamera = true;
                System.Windows.Forms.MessageBox.Show(strErr);
            }
        }

        public bool NoFoundCamera
        {
            get { return m_bNofoundCamera; }
        }

        public override void Dispose()
        {
            if (myCamera != null)
            {
                // The grabber is stopped before Close so that no ImageGrabbed callback runs
                // against a closed device.
                myCamera.StreamGrabber.Stop();
                if (myCamera.IsOpen)
                    myCamera.Close(); // disconnect from the camera
                myCamera.Dispose();  // dispose the camera object                   
                myCamera = null;
            }
            if (QilDll.IsEnable() && m_cameraId != 0)
            {
                QilDll.QIL_FreeCamera(m_cameraId);
                // Zeroing the handle makes a second Dispose skip the free. It also makes any late
                // OnImageGrabbed call skip forwarding.
                m_cameraId = 0;
            }
        }

        // 搜索是否有此相机
        bool SearchCamera(uint nCameraIndex, out string strErr)
        {
            strErr = null;
            try
            {
                // A previous device is closed before replacing it, so calling this again does not
                // leave the old connection open.
                if (myCamera != null)
                {
                    if (myCamera.IsOpen)
                        myCamera.Close();
                    myCamera = null;
                }
                // The parameterless constructor binds to the first Pylon device found. If none is
                // present, the exception is reported through strErr with an "EX:" prefix.
                myCamera = new Basler.Pylon.Camera();
                myCamera.Open();

                if (myCamera != null && myCamera.IsOpen)
                {
                    // Offsets are reset to their minimum before the size is set. The size limits
                    // depend on the offsets, and a leftover offset could make 2448x2048 out of
                    // range.
                    myCamera.Parameters[PLCamera.OffsetX].TrySetToMinimum();
                    myCamera.Parameters[PLCamera.OffsetY].TrySetToMinimum();
                    myCamera.Parameters[PLCamera.Width].SetValue(2448, IntegerValueCorrection.Nearest);
                    myCamera.Parameters[PLCamera.Height].SetValue(2048, IntegerValueCorrection.Nearest);
                    myCamera.Parameters[PLCamera.GammaEnable].SetValue(true);

                    // The handler is attached before Start so the first frame is not missed. Pylon
                    // runs it on the grabber's own thread, not the UI thread.
                    myCamera.StreamGrabber.ImageGrabbed += OnImageGrabbed;
                    myCamera.Parameters[PLCamera.AcquisitionMode].SetValue(PLCamera.AcquisitionMode.Continuous);
                    myCamera.StreamGrabber.Start(GrabStrategy.OneByOne, GrabLoop.ProvidedByStreamGrabber);
                    
                    return true;
                }
                else
                {
                    strErr = "No Camera";
                    return false;
                }
            }
            catch (Exception e)
            {
                strErr = "EX:" + e.Message;
                return false;
            }
        }

        // 保存参数
        public override void SaveParam(JIniFile ini, string strKey)
        {
            ini.SetValueB(strKey, "MIRRORX", MirrorX);
            ini.SetValueB(strKey, "MIRRORY", MirrorY);

            ini.SetValueI(strKey, "LIGHT", Light);
            ini.SetValueI(strKey, "CONTRAST", Contrast);
            ini.SetValueI(strKey, "EXPOSURE", Exposure);

            ini.SetValueF(strKey, "SCALEX", ScaleX);
            ini.SetValueF(strKey, "SCALEY", ScaleY);

            ini.SetValueB(strKey, "AUTOFOCUS", IsAutoFocus);
            ini.SetValueI(strKey, "AUTOFOCUSPOS", AutoFocusPos);

            ini.SetValueB(strKey, "OFFSET", Offset);
            ini.SetValueI(strKey, "OFFSETVALUE", OffsetValue);

            ini.SetValueB(strKey, "INVERT", Invert);

            ini.SetValueB(strKey, "STRETCH", Stretch);
            ini.SetValueI(strKey, "STRETCHMAXVALUE", StretchMaxValue);
            ini.SetValueI(strKey, "STRETCHMINVALUE", StretchMinValue);
        }

        // 载入参数
        public override void LoadParam(JIniFile ini, string strKey)
        {
            // Missing or empty keys leave the current value unchanged. A value that does not parse
            // throws out of LoadParam, and the remaining keys are then not read.
            string strValue = ini.Get(strKey, "MIRRORX");
            if (strValue != null && strValue.Length > 0)
            {
                MirrorX = bool.Parse(strValue);
            }
            strValue = ini.Get(strKey, "MIRRORY");
            if (strValue != null && strValue.Length > 0)
            {
                MirrorY = bool.Parse(strValue);
            }

            strValue = ini.Get(strKey, "CONTRAST");
            if (strValue != null && strValue.Length > 0)
            {
                Contrast = int.Parse(strValue);
            }

            strValue = ini.Get(strKey, "LIGHT");
            if (strValue != null && strValue.Length > 0)
            {
                Light = int.Parse(strValue);
            }

            strValue = ini.Get(strKey, "EXPOSURE");
            if (strValue != null && strValue.Length > 0)
            {
                Exposure = int.Parse(strValue);
            }

            strValue = ini.Get(strKey, "SCALEX");
            if (strValue != null && strValue.Length > 0)
            {
                ScaleX = double.Parse(strValue);
            }

            strValue = ini.Get(strKey, "SCALEY");
            if (strValue != null && strValue.Length > 0)
            {
                ScaleY = double.Parse(strValue);
            }
            strValue = ini.Get(strKey, "AUTOFOCUS");
            if (strValue != null && strValue.Length > 0)
            {
                IsAutoFocus = bool.Parse(strValue);
            }
            JLogFile.Log("QilCamera LoadParam 6");
            // The stored focus position is applied only when auto focus is off. Because AUTOFOCUS
            // is read first, the saved AUTOFOCUS value decides whether AUTOFOCUSPOS is used.
            if (IsAutoFocus == false)
            {
                JLogFile.Log("QilCamera LoadParam 7");
                strValue = ini.Get(strKey, "AUTOFOCUSPOS");
                if (strValue != null && strValue.Length > 0)
                {
                    AutoFocusPos = int.Parse(strValue);
                }
            }
            strValue = ini.Get(strKey, "OFFSET");
            if (strValue != null && strValue.Length > 0)
            {
                Offset = bool.Parse(strValue);
            }

            strValue = ini.Get(strKey, "INVERT");
            if (strValue != null && strValue.Length > 0)
            {
                Invert = bool.Parse(strValue);
            }

            strValue = ini.Get(strKey, "STRETCH");
            if (strValue != null && strValue.Length > 0)
            {
                Stretch = bool.Parse(strValue);
            }

            strValue = ini.Get(strKey, "OFFSETVALUE");
            if (strValue != null && strValue.Length > 0)
            {
                OffsetValue = int.Parse(strValue);
            }

            strValue = ini.Get(strKey, "STRETCHMAXVALUE");
            if (strValue != null && strValue.Length > 0)
            {
                StretchMaxValue = int.Parse(strValue);
            }

            strValue = ini.Get(strKey, "STRETCHMINVALUE");
            if (strValue != null && strValue.Length > 0)
            {
                StretchMinValue = int.Parse(strValue);
            }
        }

        #region 亮度和对比度
        // 设置和获取对比度
        public override int Contrast
        {
            set
            {
                if (myCamera == null)
                {
                    base.Contrast = value;
                    return;
                }
                // Maps the 0–255 contrast scale onto camera gamma, with 128 giving gamma 1.0.
                // Below 128 gamma is linear, for example 64 gives 0.5. Above 128 the range widens
                // to 1–4, for example 192 gives (64/128)*3+1 = 2.5.
                int nContrast = value;
                float fValue = 1.0f;
                if (nContrast > 128)
                {
                    fValue = (nContrast - 128) / 128.0f * 3 + 1;
                }
                else
                {
                    fValue = nContrast / 128.0f;
                }
                myCamera.Parameters[PLCamera.Gamma].SetValue(fValue);
            }

            get
            {
                if (myCamera == null)
                    return base.Contrast;
                // This is the inverse of the setter's mapping: gamma 2.5 gives (1.5/3)*128+128 =
                // 192, and gamma 0.5 gives 64. The int casts truncate, so a gamma slightly below
                // an exact step reads back one unit lower.
                double fValue = myCamera.Parameters[PLCamera.Gamma].GetValue();
                int nContrast = 128;
                if (fValue > 1)
                {
                    nContrast = (int)((fValue - 1) / 3 * 128) + 128;
                }
                else
                {
                    nContrast = (int)(fValue * 128);
                }
                return nContrast;
            }
        }

        // 获取和设置曝光时间
        public override int Exposure
        {
            set
            {
                if (myCamera == null)
                {
                    base.Exposure = value;
                    return;
                }
                int nExp = value; // 微秒，范围应该设定成1-60 对应1-6000 微秒
                // Each unit is 100 µs: 30 becomes 3000. Zero or negative input is raised to the
                // floor of 100 µs.
                int ntempExp = nExp * 100;
                if (ntempExp <= 100)
                    ntempExp = 100;
                myCamera.Parameters[PLCamera.ExposureTimeAbs].SetValue(ntempExp);
            }
            get
            {
                if (myCamera == null)
                    return base.Exposure;
                int nExp = Convert.ToInt32(myCamera.Parameters[PLCamera.ExposureTimeAbs].GetValue());
                // Integer division truncates, so an exposure of 3050 µs reads back as 30 and
                // writing that back gives 3000.
                return nExp / 100;
            }
        }

        // 获取和设置是否锁定FPS
        public bool EnLockFPS
        {
            set
            {
                // There is no base fallback: without a device, writes are ignored and reads return
                // false.
                if (myCamera == null)
                    return;
                myCamera.Parameters[PLCamera.AcquisitionFrameRateEnable].SetValue(value);
            }
            get
            {
                if (myCamera == null)
                    return false;
                return myCamera.Parameters[PLCamera.AcquisitionFrameRateEnable].GetValue();
            }
        }

        // 获取和设置FPS
        public double FPS
        {
            set
            {
                // Without a device, writes are ignored and reads return 0. The rate only takes
                // effect on the camera when EnLockFPS is true.
                if (myCamera == null)
                    return;
                myCamera.Parameters[PLCamera.AcquisitionFrameRateAbs].SetValue(value);
            }
            get
            {
                if (myCamera == null)
                    return 0;
                return myCamera.Parameters[PLCamera.AcquisitionFrameRateAbs].GetValue();
            }
        }
        #endregion 亮度和对比度

        #region 自动曝光
        public override bool AutoExposureOnce()
        {
            if (myCamera == null)
                return false;
            String valueExp = "Once";
            // Once mode makes the camera measure a single exposure and then switch ExposureAuto
            // back to Off by itself. The loop polls until it reads Off, so this call blocks the
            // caller until then.
            myCamera.Parameters[PLCamera.ExposureAuto].SetValue(valueExp);
            while (true)
            {
                valueExp = myCamera.Parameters[PLCamera.ExposureAuto].GetValue();
                if (valueExp == "Off")
                    break; // once mode is done.now acquiring at the auto exposure time. 
            }
            return true;
        }
        #endregion  自动曝光

        #region // 摄像机镜像
        public override bool MirrorX
        {
            set
            {
                if (myCamera == null)
                {
                    base.MirrorX = value;
                    return;
                }

                myCamera.Parameters[PLCamera.ReverseX].SetValue(value);
            }
            get
            {
                if (myCamera == null)
                    return base.MirrorX;
                return myCamera.Parameters[PLCamera.ReverseX].GetValue();
            }
        }

        public override bool MirrorY
        {
            set
            {
                if (myCamera == null)
                {
                    base.MirrorY = value;
                    return;
                }
                myCamera.Parameters[PLCamera.ReverseY].SetValue(value);
            }
            get
            {
                if (myCamera == null)
                    return base.MirrorY;

                return myCamera.Parameters[PLCamera.ReverseY].GetValue();
            }
        }

        #endregion // 摄像机镜像

        #region //亮度
        // 设置和获取亮度
        public override int Light
        {
            set
            {
                if (myCamera == null)
                {
                    base.Light = value;
                    return;
                }
                // Automatic gain is switched off first, otherwise the camera would override the
                // manual GainRaw value written below.
                myCamera.Parameters[PLCamera.GainAuto].TrySetValue(PLCamera.GainAuto.Off);
                int nValue = value;
                // Input is clamped to 0–255, so 300 becomes 255 and -5 becomes 0. A value the
                // camera still rejects is shown in a message box rather than thrown to the caller.
                if (nValue > 255)
                    nValue = 255;
                if (nValue < 0)
                    nValue = 0;
                try
                { myCamera.Parameters[PLCamera.GainRaw].SetValue(nValue); }
                catch (Exception e)
                { System.Windows.Forms.MessageBox.Show(e.ToString()); }
            }
            get
            {
                if (myCamera == null)
                    return base.Light;
                // Returns the raw gain the camera holds. This can differ from the last value
                // written if the setter clamped it or the write failed.
                int nValue = Convert.ToInt32(myCamera.Parameters[PLCamera.GainRaw].GetValue());
                return nValue;
            }
        }

        #endregion //亮度

        /* Handle image grabbed events. */
        private void OnImageGrabbed(Object sender, ImageGrabbedEventArgs e)
        {
            try
            {
                // Get the grab result.
                IGrabResult grabResult = e.GrabResult;

                // Check if the image can be displayed.
                if (grabResult.IsValid)
                {
                    // Only 8-bit buffers are forwarded: if PixelData is not a byte array the frame
                    // is silently skipped.
                    byte[] bitmapArray = grabResult.PixelData as byte[];
                    if (bitmapArray != null && bitmapArray.Length > 0)
                    {
                        unsafe
                        {
                            // The array is pinned only for the duration of this block. The pointer
                            // QilDll receives is valid only during this call, so
                            // QIL_SetCameraImageBits must copy the data before returning.
                            fixed (byte* nP = &bitmapArray[0])
                            {
                                if (QilDll.IsEnable())
                                {
                                    if (m_cameraId != 0)
                                    {
                                        QilDll.QIL_SetCameraImageBits(m_cameraId, nP);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // An invalid grab shows a message box from the grabber thread for each failed
                    // frame.
                    System.Windows.Forms.MessageBox.Show(string.Format("Error: {0} {1}", grabResult.ErrorCode, grabResult.ErrorDescription));
                }

            }
            catch (Exception ex)
            {
                // Exceptions are caught here because an exception escaping the handler would reach
                // Pylon's grab loop thread.
                System.Windows.Forms.MessageBox.Show(ex.Message);
            }
            finally
            {

                // Dispose the grab result if needed for returning it to the grab loop.
                e.DisposeGrabResultIfClone();
            }
        }
    }
    #endregion // Basler相机

}
