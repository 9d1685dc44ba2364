/*
 * Simulates a camera by replaying BMP files from the folder "VISUAL" plus the camera index under
 * the application base directory. The constructor creates and sizes a QIL "USERDEF" camera from
 * the type string, loads each bitmap's bits into memory, and starts a background thread. That
 * thread pushes the images into the QIL camera one after another, wrapping round at the end.
 * Exposure, light and contrast are only stored, while FPS sets the delay between frames.
 */
using LorroviaTool;
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace PelviLio
{
    public class QilCameraVisual : QilCamera
    {
        private Byte[][] ImageData;
        private Thread m_ThreadImageUpdata;
        private Boolean m_bStopUpdata = false;
        private Int32 m_nUpdataTimes = 50;
        private int m_nImageCount = 4;
        private QIL_ID m_CurImageID = 0;

        private int m_nExposure = 0;
        private int m_nLight = 0;
        private int m_nContrast = 0;
        private double m_dFps = 20;

        #region QILCAMERA虚函数重定义
        public QilCameraVisual(string nameCamera, UInt32 nCameraIndex)
        {
            m_strType = nameCamera;
            // Every "VISUAL" is removed, so "VISUAL_CE100" leaves "_CE100".
            string strType = nameCamera.Replace("VISUAL", "");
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

                // This test stands apart from the else-if chain below, so "_MVC050" opens at
                // 2592x1944 and then matches none of the later branches. A type matching nothing
                // is never opened, but its images are still loaded and played.
                if (strType == "_MVC050")
                {
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, 2592, 1944, 8);
                }
                if (strType == "_MVC013")
                {
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, 1280, 1024, 8);
                }
                else if (strType == "_CA050")
                {
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, 2448, 2048, 8);
                }
                else if (strType == "_CA020")
                {
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, 1920, 1200, 8);
                }
                else if (strType == "_CA013")
                {
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, 1280, 1024, 8);
                }
                else if (strType == "_CE120")
                {
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, 4024, 3036, 8);
                }
                else if (strType == "_CE100_C")
                {
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, 3840, 2748, 24);
                }
                else if (strType == "_CE100")
                {
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, 3840, 2748, 8);
                }
                else if (strType == "_CE200")
                {
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, 5472, 3648, 8);
                }
                else if (strType == "_CH290")
                {
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, 6576, 4384, 8);
                }
                else if (strType == "_CS060")
                {
                    Int32 nWidth = 3072;
                    Int32 nHeight = 2048;
                    Int32 nBitCount = 8;
                    QilDll.QIL_OpenCamera2(this.m_cameraId, nameCamera, nWidth, nHeight, nBitCount);
                }
                
                // If the folder is missing or holds no BMP files, a message is shown and no thread
                // is started.
                String strRelativePath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase+"VISUAL" + nCameraIndex.ToString();
                DirectoryInfo TheFolder = new DirectoryInfo(strRelativePath);
                FileInfo[] fileInfo = TheFolder.Exists ? TheFolder.GetFiles("*.bmp") : null;  //文件类型  文件夹格式
  
                if (fileInfo == null || fileInfo.Length == 0)
                {
                    MessageBox.Show("Open camera failed!" + nameCamera, "Null Data", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }

                //将文件路径保存到list中
                string[] filesPath = new string[fileInfo.Length];
                for (int i = 0; i < fileInfo.Length; i++)
                {
                    filesPath[i] = fileInfo[i].FullName;
                }
                // All files are loaded, replacing the default count of 4. The playback order is
                // the order in which GetFiles returned them.
                m_nImageCount = fileInfo.Length;

                this.ImageData = new Byte[m_nImageCount][];

                for (int i = 0; i < m_nImageCount; i++)
                {
                    String strFileName = filesPath[i];
                    // The same QIL image id is reused for each file, and each image is freed as
                    // soon as its bits have been taken into the managed array.
                    QilDll.QIL_CreateImageFromFile(strFileName, ref this.m_CurImageID);

                    Byte[] imageBits = QilDll.QIL_GetImageBitsBuf(this.m_CurImageID);

                    this.ImageData[i] = imageBits;

                    QilDll.QIL_FreeImage(this.m_CurImageID);
                }

                // As a background thread, it does not keep the process alive; it runs until
                // Dispose aborts it.
                this.m_ThreadImageUpdata = new Thread(ImageUpdata);
                this.m_ThreadImageUpdata.IsBackground = true;
                this.m_ThreadImageUpdata.Start();
            }
        }

        /// <summary>
        /// Sends one image per pass and then sleeps m_nUpdataTimes milliseconds. At the default 50
        /// ms with 4 files, the sequence is 0,1,2,3,0, about 20 frames per second.
        /// </summary>
        private unsafe void ImageUpdata()
        {
            int index = 0;
            while (true)
            {
                // m_bStopUpdata only pauses sending: the loop keeps sleeping and resumes at the
                // same index.
                if (!this.m_bStopUpdata)
                {
                    Byte[] imageBits = this.ImageData[index];
                    // The array is pinned while QIL reads from its address; only the pointer is
                    // passed, so the bitmap data is handed over as stored.
                    fixed (Byte* pb = imageBits)
                    {
                        if (imageBits != null)
                        {
                            if (QilDll.IsEnable())
                            {
                                if (this.m_cameraId != 0)
                                {
                                    QilDll.QIL_SetCameraImageBits(this.m_cameraId, pb);
                                }
                            }
                        }
                    }
                    index++;
                    if (index >= m_nImageCount)
                    {
                        index = 0;
                    }
                }
                Thread.Sleep(m_nUpdataTimes);
            }
        }

        public override int Exposure
        {
            get
            {
                return m_nExposure;
            }
            set
            {
                m_nExposure = value;
            }
        }
        public override int Light
        {
            get
            {
                return m_nLight;
            }
            set
            {
                m_nLight = value;
            }
        }
        public override int Contrast
        {
            get
            {
                return m_nContrast;
            }
            set
            {
                m_nContrast = value;
            }
        }
        public double FPS
        {
            get
            {
                return m_dFps;
            }
            // The frame delay is derived as whole milliseconds: 20 fps gives 50 ms and 30 fps
            // gives 33 ms, so actual rates are rounded.
            set
            {
                m_dFps = value;
                this.m_nUpdataTimes = (int)(1000.0 / m_dFps);
            }
        }
        /// <summary>
        /// The replay thread is stopped before the QIL camera is freed, so no frame is sent to a
        /// released id. m_cameraId is zeroed so that a second Dispose does not free it again.
        /// </summary>
        public override void Dispose()
        {
            if (this.m_ThreadImageUpdata != null)
            {
                this.m_ThreadImageUpdata.Abort();
                this.m_ThreadImageUpdata = null;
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
        #endregion
    }
}
