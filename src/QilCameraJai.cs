/*
 * Connects a JAI camera, opened through the JAI factory wrapper, to a QIL "USERDEF" camera opened
 * at 2560x2048 with 8 bits. The constructor creates the QIL camera, opens the factory and calls
 * SearchCamera, which opens the first camera that will open, hooks OnImageGrabbed and starts
 * acquisition. SearchCamera also caches the gain and exposure nodes used by the Exposure and Light
 * overrides; when those nodes are missing, the overrides fall back to the base class.
 */
using Jai_FactoryDotNET;
using PelviLio.Extend_Camera;
using LorroviaTool;
using System;
using System.Windows.Forms;

namespace PelviLio
{
    public class QilCameraJai : QilCamera
    {
        private CNode myGainNode;
        private CNode myExposureNode;
        private CNode myAutoExposureNode;

        private CFactory myFactory = null;
        private CCamera myCamera = null;

        public QilCameraJai(string nameCamera, UInt32 nCameraIndex)
        {
            Jai_FactoryWrapper.EFactoryError eRet = Jai_FactoryWrapper.EFactoryError.Success;

            if (QilDll.IsEnable())
            {
                QilDll.QIL_CreateCamera("USERDEF", 0, ref this.m_cameraId);

                if (this.m_cameraId == 0)
                {
                    MessageBox.Show("Open camera failed!" + nameCamera,
                        "Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Hand);

                    return;
                }

                QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, 2560, 2048, 8);
            }

            myFactory = new CFactory();
            eRet = myFactory.Open("");

            // Runs even when QIL is disabled, so acquisition starts with frames that
            // OnImageGrabbed then ignores.
            this.SearchCamera();
        }
        /// <summary>
        /// Each handle is checked before release, so Dispose also works when construction returned
        /// early and myFactory is still null.
        /// </summary>
        public override void Dispose()
        {
            if (myCamera != null)
            {
                if (myCamera.IsOpen)
                {
                    myCamera.Close();
                }
                myCamera = null;
            }
            if (myFactory != null)
            {
                myFactory.Close();
                myFactory = null;
            }

            if (QilDll.IsEnable())
            {
                if (this.m_cameraId != 0)
                {
                    QilDll.QIL_FreeCamera(this.m_cameraId);
                    this.m_cameraId = 0;
                }
            }
        }

        /// <summary>
        /// Any previously held camera is closed first, so calling this again reopens from a fresh
        /// list.
        /// </summary>
        private Boolean SearchCamera()
        {
            if (myCamera != null)
            {
                if (myCamera.IsOpen)
                {
                    myCamera.Close();
                }
                myCamera = null;
            }

            myFactory.UpdateCameraList(CFactory.EDriverType.FilterDriver);
            // Each candidate is assigned to myCamera in turn, and the loop stops at the first one
            // that opens. If none opens, myCamera is left pointing at the last, unopened camera,
            // and the IsOpen test below rejects it.
            for (int i = 0; i < myFactory.CameraList.Count; i++)
            {
                myCamera = myFactory.CameraList[i];
                if (myCamera.Open() == Jai_FactoryWrapper.EFactoryError.Success)
                {
                    break;
                }
            }

            if (myCamera != null && myCamera.IsOpen)
            {
                // The handler is attached before acquisition starts so that the first frames reach
                // QIL.
                myCamera.NewImageDelegate += OnImageGrabbed;

                myCamera.StartImageAcquisition(false, 3);

                // These nodes are looked up only after a camera opened; on failure they stay null
                // and the properties defer to the base class.
                myGainNode = myCamera.GetNode("GainRaw");
                myExposureNode = myCamera.GetNode("ExposureTimeRaw");
                myAutoExposureNode = myCamera.GetNode("ExposureAuto");
            }
            else
            {
                MessageBox.Show("No Cameras Found!");
                return false;
            }

            return true;
        }

        // 取图回调: 把帧数据交给 QIL 相机
        private void OnImageGrabbed(ref Jai_FactoryWrapper.ImageInfo ImageInfo)
        {
            try
            {
                // Empty frames are skipped. As with the id check, frames arriving after Dispose
                // zeroes m_cameraId are ignored.
                if (ImageInfo.ImageBuffer != IntPtr.Zero && ImageInfo.ImageSize > 0)
                {
                    unsafe
                    {
                        if (QilDll.IsEnable())
                        {
                            if (this.m_cameraId != 0)
                            {
                                QilDll.QIL_SetCameraImageBits(this.m_cameraId, (byte*)ImageInfo.ImageBuffer);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        #region QILCAMERA虚函数重定义
        public override int Exposure
        {
            get
            {
                if (myExposureNode == null)
                    return base.Exposure;
                Int32 nValue = 0;

                nValue = Convert.ToInt32(myExposureNode.Value);

                return nValue;
            }
            set
            {
                if (myExposureNode == null)
                {
                    base.Exposure = value;
                    return;
                }
                Int32 nValue = value;
                // Clamped to 1..16000, so 20000 writes 16000 and 0 writes 1.
                if (nValue > 16000)
                    nValue = 16000;
                if (nValue < 1)
                    nValue = 1;

                myExposureNode.Value= nValue;
            }
        }
        /// <summary>
        /// Reports success without any camera call.
        /// </summary>
        public override bool AutoExposureOnce()
        {
            return true;
        }
        
        public override int Light
        {
            get
            {
                if (myGainNode == null)
                    return base.Light;
                Int32 nValue = 0;

                nValue = Convert.ToInt32(myGainNode.Value);

                return nValue;
            }
            set
            {
                if (myGainNode == null)
                {
                    base.Light = value;
                    return;
                }
                Int32 nValue = value;
                // Clamped to 100..1600; for example, 50 writes 100.
                if (nValue > 1600)
                    nValue = 1600;
                if (nValue < 100)
                    nValue = 100;

                myGainNode.Value = nValue;
            }
        }
        #endregion
    }
}
