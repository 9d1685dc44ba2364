/*
 * QilCamera wraps one native camera handle from QilDll and exposes frame size, image-processing,
 * mirroring, exposure and focus settings as properties that query the native side on each access.
 * Most setters change one field of a parameter group by reading the whole group, replacing that
 * field and writing the group back, so the other fields keep their current values. Settings are
 * saved to and loaded from a JIniFile section named by CameraName. Assigning CameraParamFile loads
 * the settings, and accepting FormCameraParam saves them. The constructor creates the handle, and
 * Dispose or the finalizer frees it and sets it back to zero.
 */
using System;
using System.Windows.Forms;
using LorroviaTool;

namespace PelviLio
{
	/// <summary>
	/// Most accessors check m_cameraId first and return a default (false or 0) or do nothing when
	/// it is zero, so a camera that failed to open can still be used without exceptions.
	/// </summary>
	public class QilCamera : IDisposable
	{
        /// <summary>
        /// Native camera handle. Zero means no camera was created, creation failed, or the handle
        /// has already been freed.
        /// </summary>
        protected QIL_ID m_cameraId = 0;
        /// <summary>
        /// Filled from the camera by the constructor. The AutoCaptureMode setter only changes this
        /// field and sends nothing to the camera.
        /// </summary>
        private bool m_bAutoCaptureMode = false;
        /// <summary>
        /// Ini path used by CameraParamFile and FormCameraParam. While it is null, FormCameraParam
        /// never saves.
        /// </summary>
        private string m_strDefaultCameraParamFile = null;
        protected string m_strType = null;
        /// <summary>
        /// Section key for SaveParam and LoadParam. Change it before assigning CameraParamFile,
        /// because that setter loads from this section at once.
        /// </summary>
        private string m_strName = "Camera";
        /// <summary>
        /// Factors that turn device pixels into logical units. With the default 0.1, a 640-pixel
        /// width becomes 64.0. They are plain fields and are never sent to the camera.
        /// </summary>
        private double m_dScaleX = 0.1;
        private double m_dScaleY = 0.1;
        public bool AutoCaptureMode
        {
            get { return m_bAutoCaptureMode; }
            set { m_bAutoCaptureMode = value; }
        }
        public double ScaleX
        {
            get { return m_dScaleX; }
            set { m_dScaleX = value; }
        }
        /// <summary>
        /// Multiplies by the current scale without any check, so a zero or negative ScaleX passes
        /// straight through. For example, 1280 * 0.1 gives 128.0.
        /// </summary>
        public double GetLogWidth(double wDev)
        {
            return wDev * m_dScaleX;
        }
        public double GetLogHeight(double hDev)
        {
            return hDev * m_dScaleY;
        }
        public double ScaleY
        {
            get { return m_dScaleY; }
            set { m_dScaleY = value; }
        }
        /// <summary>
        /// Derived from Width, so it makes a native call on each access and is 0.0 without a
        /// camera. A width of 1280 gives 640.0.
        /// </summary>
        public double CenterX
        {
            get
            {
                return this.Width / 2.0;
            }
        }
        public double CenterY
        {
            get
            {
                return this.Height / 2.0;
            }
        }
        public QIL_ID CameraId
        {
            get { return m_cameraId; }
            set { m_cameraId = value; }
        }
        public string CameraParamFile
        {
            get { return m_strDefaultCameraParamFile; }
            // The path is stored before reading, so FormCameraParam can still save to it even when
            // ReadFile fails. Create the camera first, because LoadParam's native setters are
            // ignored while the handle is zero. Only ScaleX and ScaleY would still take effect.
            set
            {
                m_strDefaultCameraParamFile = value;
                JIniFile ini = new JIniFile(m_strDefaultCameraParamFile);
                if (ini.ReadFile())
                {
                    this.LoadParam(ini, m_strName);
                }
            }
        }
        public string CameraType
        {
            get { return m_strType; }


        }

        public string CameraName
        {
            get
            {
                return m_strName;
            }
            set
            {
                m_strName = value;
            }
        }
        /// <summary>
        /// The native status is ignored. The result is whatever the call leaves in the ref
        /// argument, which starts as false.
        /// </summary>
        public bool IsCanAutoFocus
        {
            get
            {
                if (m_cameraId == 0)
                    return false;
                bool isCanAutoFocus = false;

                QilDll.QIL_CameraIsCanAutoFocus(m_cameraId, ref isCanAutoFocus);
                return isCanAutoFocus;
            }
        }
        public bool IsAutoFocus
        {
            get
            {
                if (m_cameraId == 0)
                    return false;
                bool isAutoFocus = false;
                QilDll.QIL_CameraIsAutoFocus(m_cameraId, ref isAutoFocus);
                return isAutoFocus;
            }
            set
            {
                if (m_cameraId == 0)
                    return;
                QilDll.QIL_SetCameraAutoFocus(m_cameraId, value);
            }
        }

        /// <summary>
        /// The position is stored as written, with no range check on this side. LoadParam applies
        /// it only when auto focus is off.
        /// </summary>
        public int AutoFocusPos
        {
            get
            {
                if (m_cameraId == 0)
                    return 0;
                int pos = 0;
                QilDll.QIL_CameraGetAutoFocusPos(m_cameraId,ref pos);
                  return  pos;
            }
            set
            {
                if (m_cameraId == 0)
                    return;
                QilDll.QIL_CameraSetAutoFocusPos(m_cameraId, value);
            }
        }
        /// <summary>
        /// Turns on auto exposure, passing 180 as given, then polls Exposure every 100 ms, up to
        /// 100 times (about 10 s). It returns true at the first poll whose reading equals the
        /// previous one. For example, readings 50 then 80 then 80 return true on the second poll.
        /// Auto exposure is left enabled on return, and the method returns false if the reading
        /// keeps changing.
        /// </summary>
        virtual public bool AutoExposureOnce()
        {
            int oldExposure =Exposure;
            QilDll.QIL_CameraSetAutoExposure(m_cameraId, true, 180);
            for (int i = 0; i < 100; i++)
            {
                System.Threading.Thread.Sleep(100);
                int nexExposure=Exposure;
                if (nexExposure==oldExposure)
                    return true;
                oldExposure=nexExposure;
            }
            return false;
        }
        public bool m_bNofoundCamera=false;
        /// <summary>
        /// Leaves the handle at zero. Properties return defaults until CameraId is assigned.
        /// </summary>
        public QilCamera()
        {
        }
        /// <summary>
        /// The type is recorded first, so CameraType is set even if creation fails. When the
        /// library is not enabled, nothing is created and the handle stays zero without any
        /// message. When creation yields zero, a message box is shown and the camera is neither
        /// opened nor queried for its capture mode.
        /// </summary>
        public  QilCamera(string nameCamera, int nParam)
        {
            m_strType = nameCamera;
            if (QilDll.IsEnable())
            {
                QilDll.QIL_CreateCamera(nameCamera, nParam, ref m_cameraId);
                if (m_cameraId == 0)
                {
                    MessageBox.Show("Open camera failed!" + nameCamera, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                QilDll.QIL_OpenCamera(m_cameraId);
                QilDll.QIL_GetCamerCaptureMode(m_cameraId, ref m_bAutoCaptureMode);
            }
        }
        /// <summary>
        /// Zeroing the handle after freeing it makes a second Dispose, or the later finalizer, skip
        /// the native free.
        /// </summary>
        virtual public void Dispose()
		{
            if (QilDll.IsEnable())
                if(m_cameraId != 0)
                {
                    QilDll.QIL_FreeCamera(m_cameraId);
                    m_cameraId = 0;
                }
        }
        /// <summary>
        /// Releases the handle for instances that were never disposed. It runs on the finalizer
        /// thread and does the same check and free as Dispose.
        /// </summary>
        ~QilCamera()
        {
            if (QilDll.IsEnable())
                if (m_cameraId != 0)
                {
                    QilDll.QIL_FreeCamera(m_cameraId);
                    m_cameraId = 0;
                }
        }
        /// <summary>
        /// Stricter than a nonzero handle: true only when the camera actually reports its frame
        /// parameters with a success code.
        /// </summary>
        public bool IsOpened
        {
            get 
            {
                if (m_cameraId == 0)
                    return false;

                int  width=0;
                int height=0;
                int nBpp=0;
                var eRet = QilDll.QIL_GetCameraFrameParam(m_cameraId, ref width, ref height, ref nBpp);
                return eRet== QilDll.QIL_ERR.Q_ERR_SUCCESS;

            }
        }
        /// <summary>
        /// The error code is ignored, so a failed query returns whatever the native call left in
        /// width, which starts as 0. Height and Bitcount query the same call separately.
        /// </summary>
        public int Width
        {
            get 
            {
                if (m_cameraId == 0)
                    return 0;

                int width = 0;
                int height = 0;
                int nBpp = 0;
                QilDll.QIL_GetCameraFrameParam(m_cameraId, ref width, ref height, ref nBpp);
                return width;
            }
        }
        public int Height
        {
            get
            {
                if (m_cameraId == 0)
                    return 0;

                int width = 0;
                int height = 0;
                int nBpp = 0;
                QilDll.QIL_GetCameraFrameParam(m_cameraId, ref width, ref height, ref nBpp);
                return height;

            }
        }
        /// <summary>
        /// Bits per pixel as the camera reports them, or 0 without a camera.
        /// </summary>
        public int Bitcount
        {
            get
            {
                if (m_cameraId == 0)
                    return 0;

                int width = 0;
                int height = 0;
                int nBpp = 0;
                QilDll.QIL_GetCameraFrameParam(m_cameraId, ref width, ref height, ref nBpp);
                return nBpp;
            }
        }
        /// <summary>
        /// Invert, Offset, OffsetValue, Stretch, StretchMinValue and StretchMaxValue share one
        /// native group read by QIL_GetCameraParam2. Each getter fetches all six and returns one of
        /// them.
        /// </summary>
        public bool Invert
        {
            get
            {
                bool bInvert = false;
                bool bOffset = false;
                bool bStretch = false;
                int nOffsetValue = 0;
                int nScaleMax = 0;
                int nScaleMin = 0;
                if(m_cameraId != 0)
                    QilDll.QIL_GetCameraParam2(m_cameraId, ref bInvert, ref bOffset, ref nOffsetValue, ref bStretch, ref nScaleMin, ref nScaleMax);
                return bInvert;
            }
            set
            {
                if (m_cameraId != 0)
                {
                    bool bInvert = false;
                    bool bOffset = false;
                    bool bStretch = false;
                    int nOffsetValue = 0;
                    int nScaleMax = 0;
                    int nScaleMin = 0;

                    // The group must be read before writing, otherwise the zero-initialised locals
                    // would overwrite the other five settings.
                    QilDll.QIL_GetCameraParam2(m_cameraId, ref bInvert, ref bOffset, ref nOffsetValue, ref bStretch, ref nScaleMin, ref nScaleMax);
                    bInvert = value;
                    QilDll.QIL_SetCameraParam2(m_cameraId, bInvert, bOffset, nOffsetValue, bStretch, nScaleMin, nScaleMax);
                }
            }
        }
        public bool Offset
        {
            get 
            {
                bool bInvert=false ;
                bool bOffset=false;
                bool bStretch=false;
                int nOffsetValue=0;
                int nScaleMax=0;
                int nScaleMin=0;
                if (m_cameraId != 0)
                    QilDll.QIL_GetCameraParam2(m_cameraId, ref bInvert, ref bOffset, ref nOffsetValue, ref bStretch, ref nScaleMin, ref nScaleMax);
                return bOffset;
            }
            set 
            {
                if (m_cameraId != 0)
                {
                    bool bInvert = false;
                    bool bOffset = false;
                    bool bStretch = false;
                    int nOffsetValue = 0;
                    int nScaleMax = 0;
                    int nScaleMin = 0;
                    
                    QilDll.QIL_GetCameraParam2(m_cameraId, ref bInvert, ref bOffset, ref nOffsetValue, ref bStretch, ref nScaleMin, ref nScaleMax);
                    bOffset = value;
                    QilDll.QIL_SetCameraParam2(m_cameraId, bInvert, bOffset, nOffsetValue, bStretch, nScaleMin, nScaleMax);
                }
            }
        }
        public bool Stretch
        {
            get 
            {
                bool bInvert = false;
                bool bOffset = false;
                bool bStretch = false;
                int nOffsetValue = 0;
                int nScaleMax = 0;
                int nScaleMin = 0;
                if (m_cameraId != 0)
                    QilDll.QIL_GetCameraParam2(m_cameraId, ref bInvert, ref bOffset, ref nOffsetValue, ref bStretch, ref nScaleMin, ref nScaleMax);
                return bStretch;
            }
            set 
            {
                if (m_cameraId != 0)
                {
                    bool bInvert = false;
                    bool bOffset = false;
                    bool bStretch = false;
                    int nOffsetValue = 0;
                    int nScaleMax = 0;
                    int nScaleMin = 0;
                    
                    QilDll.QIL_GetCameraParam2(m_cameraId, ref bInvert, ref bOffset, ref nOffsetValue, ref bStretch, ref nScaleMin, ref nScaleMax);
                    bStretch = value;
                    QilDll.QIL_SetCameraParam2(m_cameraId, bInvert, bOffset, nOffsetValue, bStretch, nScaleMin, nScaleMax);
                }
            }
        }
		/// <summary>
		/// MirrorX, MirrorY, Light, Contrast and Exposure share the QIL_GetCameraParam group. They
		/// are virtual, and SaveParam, LoadParam and FormCameraParam reach them through this, so
		/// subclass overrides are used there too.
		/// </summary>
		virtual public bool MirrorX
		{
			get
			{
                bool bMirrorX = false;
                bool bMirrorY = false;
                int light = 0;
                int contrast = 0;
                int exposure = 0;

                if (m_cameraId != 0)
                    QilDll.QIL_GetCameraParam(m_cameraId, ref bMirrorX, ref bMirrorY, ref light, ref contrast, ref exposure);

                return bMirrorX;
			}
			set
			{
				if(m_cameraId != 0)
                {
                    bool bMirrorX = false;
                    bool bMirrorY = false;
                    int light = 0;
                    int contrast = 0;
                    int exposure = 0;

                    // Read-modify-write, so that setting one field leaves the other four of the
                    // group unchanged.
                    QilDll.QIL_GetCameraParam(m_cameraId, ref bMirrorX, ref bMirrorY, ref light, ref contrast, ref exposure);
                    bMirrorX = value;
                    QilDll.QIL_SetCameraParam(m_cameraId, bMirrorX, bMirrorY, light, contrast, exposure);
                }
			}
		}
		virtual public bool MirrorY
		{
			get
			{
                bool bMirrorX = false;
                bool bMirrorY = false;
                int light = 0;
                int contrast = 0;
                int exposure = 0;

                if (m_cameraId != 0)
                    QilDll.QIL_GetCameraParam(m_cameraId, ref bMirrorX, ref bMirrorY, ref light, ref contrast, ref exposure);

                return bMirrorY;
			}
			set
			{
                if (m_cameraId != 0)
                {
                    bool bMirrorX = false;
                    bool bMirrorY = false;
                    int light = 0;
                    int contrast = 0;
                    int exposure = 0;

                    QilDll.QIL_GetCameraParam(m_cameraId, ref bMirrorX, ref bMirrorY, ref light, ref contrast, ref exposure);
                    bMirrorY = value;
                    QilDll.QIL_SetCameraParam(m_cameraId, bMirrorX, bMirrorY, light, contrast, exposure);
                }
			}
		}
        virtual public int Light
        {
            get
            {
                bool bMirrorX = false;
                bool bMirrorY = false;
                int light = 0;
                int contrast = 0;
                int exposure = 0;

                if (m_cameraId != 0)
                    QilDll.QIL_GetCameraParam(m_cameraId, ref bMirrorX, ref bMirrorY, ref light, ref contrast, ref exposure);

                return light;
            }
            set
            {
                if (m_cameraId != 0)
                {
                    bool bMirrorX = false;
                    bool bMirrorY = false;
                    int light = 0;
                    int contrast = 0;
                    int exposure = 0;

                    QilDll.QIL_GetCameraParam(m_cameraId, ref bMirrorX, ref bMirrorY, ref light, ref contrast, ref exposure);
                    light = value;
                    QilDll.QIL_SetCameraParam(m_cameraId, bMirrorX, bMirrorY, light, contrast, exposure);
                }
            }
        }
        virtual public int Contrast
        {
            get
            {
                bool bMirrorX = false;
                bool bMirrorY = false;
                int light = 0;
                int contrast = 0;
                int exposure = 0;

                if (m_cameraId != 0)
                    QilDll.QIL_GetCameraParam(m_cameraId, ref bMirrorX, ref bMirrorY, ref light, ref contrast, ref exposure);

                return contrast;
            }
            set
            {
                if (m_cameraId != 0)
                {
                    bool bMirrorX = false;
                    bool bMirrorY = false;
                    int light = 0;
                    int contrast = 0;
                    int exposure = 0;

                    QilDll.QIL_GetCameraParam(m_cameraId, ref bMirrorX, ref bMirrorY, ref light, ref contrast, ref exposure);
                    contrast = value;
                    QilDll.QIL_SetCameraParam(m_cameraId, bMirrorX, bMirrorY, light, contrast, exposure);
                }
            }
        }
        /// <summary>
        /// AutoExposureOnce compares successive values of this getter to decide whether auto
        /// exposure has settled.
        /// </summary>
        virtual public int Exposure
        {
            get
            {
                bool bMirrorX = false;
                bool bMirrorY = false;
                int light = 0;
                int contrast = 0;
                int exposure = 0;

                if (m_cameraId != 0)
                    QilDll.QIL_GetCameraParam(m_cameraId, ref bMirrorX, ref bMirrorY, ref light, ref contrast, ref exposure);

                return exposure;
            }
            set
            {
                if (m_cameraId != 0)
                {
                    bool bMirrorX = false;
                    bool bMirrorY = false;
                    int light = 0;
                    int contrast = 0;
                    int exposure = 0;

                    QilDll.QIL_GetCameraParam(m_cameraId, ref bMirrorX, ref bMirrorY, ref light, ref contrast, ref exposure);
                    exposure = value;
                    QilDll.QIL_SetCameraParam(m_cameraId, bMirrorX, bMirrorY, light, contrast, exposure);
                }
            }
        }
        public int OffsetValue
        {
            get
            {
                bool bInvert = false;
                bool bOffset = false;
                bool bStretch = false;
                int nOffsetValue = 0;
                int nScaleMax = 0;
                int nScaleMin = 0;
                if (m_cameraId != 0)
                    QilDll.QIL_GetCameraParam2(m_cameraId, ref bInvert, ref bOffset, ref nOffsetValue, ref bStretch, ref nScaleMin, ref nScaleMax);
                return nOffsetValue;
            }
            set
            {
                if (m_cameraId != 0)
                {
                    bool bInvert = false;
                    bool bOffset = false;
                    bool bStretch = false;
                    int nOffsetValue = 0;
                    int nScaleMax = 0;
                    int nScaleMin = 0;

                    QilDll.QIL_GetCameraParam2(m_cameraId, ref bInvert, ref bOffset, ref nOffsetValue, ref bStretch, ref nScaleMin, ref nScaleMax);
                    nOffsetValue = value;
                    QilDll.QIL_SetCameraParam2(m_cameraId, bInvert, bOffset, nOffsetValue, bStretch, nScaleMin, nScaleMax);
                }
            }

        }
        /// <summary>
        /// There is no check that the minimum stays at or below StretchMaxValue. Each value is
        /// written as given.
        /// </summary>
        public int StretchMinValue
        {
            get
            {
                bool bInvert = false;
                bool bOffset = false;
                bool bStretch = false;
                int nOffsetValue = 0;
                int nScaleMax = 0;
                int nScaleMin = 0;
                if (m_cameraId != 0)
                    QilDll.QIL_GetCameraParam2(m_cameraId, ref bInvert, ref bOffset, ref nOffsetValue, ref bStretch, ref nScaleMin, ref nScaleMax);
                return nScaleMin;
            }
            set
            {
                if (m_cameraId != 0)
                {
                    bool bInvert = false;
                    bool bOffset = false;
                    bool bStretch = false;
                    int nOffsetValue = 0;
                    int nScaleMax = 0;
                    int nScaleMin = 0;

                    QilDll.QIL_GetCameraParam2(m_cameraId, ref bInvert, ref bOffset, ref nOffsetValue, ref bStretch, ref nScaleMin, ref nScaleMax);
                    nScaleMin = value;
                    QilDll.QIL_SetCameraParam2(m_cameraId, bInvert, bOffset, nOffsetValue, bStretch, nScaleMin, nScaleMax);
                }
            }
        }
        public int StretchMaxValue
        {
            get
            {
                bool bInvert = false;
                bool bOffset = false;
                bool bStretch = false;
                int nOffsetValue = 0;
                int nScaleMax = 0;
                int nScaleMin = 0;
                if (m_cameraId != 0)
                    QilDll.QIL_GetCameraParam2(m_cameraId, ref bInvert, ref bOffset, ref nOffsetValue, ref bStretch, ref nScaleMin, ref nScaleMax);
                return nScaleMax;
            }
            set
            {
                if (m_cameraId != 0)
                {
                    bool bInvert = false;
                    bool bOffset = false;
                    bool bStretch = false;
                    int nOffsetValue = 0;
                    int nScaleMax = 0;
                    int nScaleMin = 0;

                    QilDll.QIL_GetCameraParam2(m_cameraId, ref bInvert, ref bOffset, ref nOffsetValue, ref bStretch, ref nScaleMin, ref nScaleMax);
                    nScaleMax = value;
                    QilDll.QIL_SetCameraParam2(m_cameraId, bInvert, bOffset, nOffsetValue, bStretch, nScaleMin, nScaleMax);
                }
            }
        }
        /// <summary>
        /// Empty virtual hook. Nothing in this class calls it.
        /// </summary>
        virtual public void OnUpdateFrame()
        {
            
        }

        /// <summary>
        /// Returns 0 when there is no camera, and also when the native call produces no image. The
        /// flag is passed to the native call unchanged.
        /// </summary>
        public QIL_ID GetImage(bool bGeiNextFrame)
        {
            QIL_ID imageId = 0;
            if (m_cameraId != 0)
                QilDll.QIL_GetCameraImage(m_cameraId, ref imageId, bGeiNextFrame);

            return imageId;
        }
        /// <summary>
        /// Uses QIL_GetCameraCurImage with false instead of QIL_GetCameraImage. It returns 0
        /// without a camera.
        /// </summary>
        public QIL_ID GetImageNoCali()
        {
            QIL_ID imageId = 0;
            if (m_cameraId != 0)
                QilDll.QIL_GetCameraCurImage(m_cameraId,false,ref imageId);

            return imageId;
        }
        /// <summary>
        /// Returns 0 without a camera, which cannot be told apart from a native frame id of 0.
        /// </summary>
        public int GetFrameID()
        {
            int nFrameId = 0;
            if (m_cameraId != 0)
                QilDll.QIL_GetCameraFrameID(m_cameraId,ref nFrameId);

            return nFrameId;
        }
        /// <summary>
        /// Every value is read live from the camera. Without a handle it writes false or 0 for all
        /// device settings, and only the two scales are real. It only updates the ini object in
        /// memory; the caller must call WriteFile to store it.
        /// </summary>
        virtual public void SaveParam(JIniFile ini, string strKey)
        {
            ini.SetValueB(strKey, "MIRRORX", this.MirrorX);
            ini.SetValueB(strKey, "MIRRORY", this.MirrorY);
            ini.SetValueI(strKey, "LIGHT", this.Light);
            ini.SetValueI(strKey, "CONTRAST", this.Contrast);
            ini.SetValueI(strKey, "EXPOSURE", this.Exposure);
            ini.SetValueF(strKey, "SCALEX", this.ScaleX);
            ini.SetValueF(strKey, "SCALEY", this.ScaleY);
            ini.SetValueB(strKey, "AUTOFOCUS", this.IsAutoFocus);
            ini.SetValueI(strKey, "AUTOFOCUSPOS", this.AutoFocusPos);
            ini.SetValueB(strKey, "OFFSET", this.Offset);
            ini.SetValueI(strKey, "OFFSETVALUE", this.OffsetValue);
            ini.SetValueB(strKey, "INVERT", this.Invert);
            ini.SetValueB(strKey, "STRETCH", this.Stretch);
            ini.SetValueI(strKey, "STRETCHMAXVALUE", this.StretchMaxValue);
            ini.SetValueI(strKey, "STRETCHMINVALUE", this.StretchMinValue);
        }
        /// <summary>
        /// A missing or empty key leaves that setting unchanged. A value that does not parse
        /// throws, which stops loading with the earlier keys already applied. Double.Parse follows
        /// the current culture's decimal separator.
        /// </summary>
        virtual public void LoadParam(JIniFile ini, string strKey)
        {
            string str = ini.Get(strKey, "MIRRORX");
            if (str != null && str.Length > 0)
            {
                this.MirrorX = Boolean.Parse(str);
            }
            str = ini.Get(strKey, "MIRRORY");
            if (str != null && str.Length > 0)
            {
                this.MirrorY = Boolean.Parse(str);
            }
            str = ini.Get(strKey, "LIGHT");
            if (str != null && str.Length > 0)
            {
                this.Light = Int32.Parse(str);
            }
            str = ini.Get(strKey, "CONTRAST");
            if (str != null && str.Length > 0)
            {
                this.Contrast = Int32.Parse(str);
            }
            str = ini.Get(strKey, "EXPOSURE");
            if (str != null && str.Length > 0)
            {
                this.Exposure = Int32.Parse(str);
            }
            str = ini.Get(strKey, "SCALEX");
            if (str != null && str.Length > 0)
            {
                this.ScaleX = Double.Parse(str);
            }
            str = ini.Get(strKey, "SCALEY");
            if (str != null && str.Length > 0)
            {
                this.ScaleY = Double.Parse(str);
            }
            str = ini.Get(strKey, "AUTOFOCUS");
            if (str != null && str.Length > 0)
            {
                this.IsAutoFocus = Boolean.Parse(str);
            }
            // This check reads the camera live after AUTOFOCUS has been applied. Without a handle,
            // IsAutoFocus is false, so the position is read but its setter does nothing.
            if (IsAutoFocus == false)
            {
                str = ini.Get(strKey, "AUTOFOCUSPOS");
                if (str != null && str.Length > 0)
                {
                    this.AutoFocusPos = Int32.Parse(str);
                }
            }

            // The flags and values below each go through a separate read-modify-write of the same
            // group, so applying them one at a time does not reset the others.
            str = ini.Get(strKey, "OFFSET");
            if (str != null && str.Length > 0)
            {
                this.Offset = Boolean.Parse(str);
            }
            str = ini.Get(strKey, "INVERT");
            if (str != null && str.Length > 0)
            {
                this.Invert = Boolean.Parse(str);
            }
            str = ini.Get(strKey, "STRETCH");
            if (str != null && str.Length > 0)
            {
                this.Stretch = Boolean.Parse(str);
            }
            str = ini.Get(strKey, "OFFSETVALUE");
            if (str != null && str.Length > 0)
            {
                this.OffsetValue = Int32.Parse(str);
            }
            str = ini.Get(strKey, "STRETCHMAXVALUE");
            if (str != null && str.Length > 0)
            {
                this.StretchMaxValue = Int32.Parse(str);
            }
            str = ini.Get(strKey, "STRETCHMINVALUE");
            if (str != null && str.Length > 0)
            {
                this.StretchMinValue = Int32.Parse(str);
            }

            JLogFile.Log("QilCamera LoadParam Over");
        }
		/// <summary>
		/// Only the five values of the first parameter group are saved beforehand and restored on
		/// cancel. Changes the dialog makes to other settings stay in effect. On OK, the camera
		/// returned by the dialog is saved under m_strName, but only when a parameter file path is
		/// set.
		/// </summary>
		virtual public DialogResult FormCameraParam()
		{
			FormCameraParam dlg = new FormCameraParam() ;
            dlg.Camera = this;
			bool mirrorX = this.MirrorX;
			bool mirrorY = this.MirrorY;
            int light = this.Light;
            int contrast = this.Contrast;
            int exposure = this.Exposure;

            DialogResult ret = dlg.ShowDialog();
			if (ret != DialogResult.OK)
			{
                this.MirrorX = mirrorX;
                this.MirrorY = mirrorY;
				this.Light = light;
				this.Contrast = contrast;
				this.Exposure = exposure;
			}
            else  
            {
                if (m_strDefaultCameraParamFile != null)
                {
                    if (dlg.Camera != null)
                    {
                        JIniFile ini = new JIniFile(m_strDefaultCameraParamFile);
                        // Existing entries are loaded before SaveParam updates this camera's
                        // section, and then WriteFile stores the whole content. The result of
                        // ReadFile is not checked.
                        ini.ReadFile();
                        dlg.Camera.SaveParam(ini, m_strName);
                        ini.WriteFile();
                    }
                }

            }
			return ret;
		}
        /// <summary>
        /// Returns false for a null tool or a tool id of zero. Otherwise it is true only when the
        /// native mount call reports success. The camera handle is passed as it is, even when it is
        /// zero.
        /// </summary>
        public bool MountCalibrateTool(QilCalibrateTool caliTool)
        {
            if (caliTool == null || caliTool.ToolId == 0)
                return false;
            return QilDll.QIL_ERR.Q_ERR_SUCCESS == QilDll.QIL_CalibrateToolMountToCamera(caliTool.ToolId, m_cameraId);
        }
        /// <summary>
        /// Mirrors MountCalibrateTool: false for a null or zero tool, otherwise true only when the
        /// native unmount call succeeds.
        /// </summary>
        public bool UnMountCalibrateTool(QilCalibrateTool caliTool)
        {
            if (caliTool == null || caliTool.ToolId == 0)
                return false;
            return QilDll.QIL_ERR.Q_ERR_SUCCESS == QilDll.QIL_CalibrateToolUnMountToCamera(caliTool.ToolId, m_cameraId);
        }
    }

    
}
