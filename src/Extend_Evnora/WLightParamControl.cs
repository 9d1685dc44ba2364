/*
 * Manages named groups of vision settings (camera brightness, contrast and exposure, plus four
 * light-controller channel levels) and applies a chosen group to the camera and lights. The groups
 * are kept through wParamEdit in a parameter file. WLightParamControl picks a controller class
 * from a type string and opens it once in its constructor. It saves the parameter file on Dispose
 * or, failing that, in the finalizer. All controllers share the WLightControl methods: the base
 * class does nothing and reports success, the OPT one calls OPTControllerAPI, and the EI and VL
 * ones write their own command frames over a serial port. CurrentCamera must be assigned before
 * any camera property or group change is used.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO.Ports;
using LorroviaTool.EVNORA;
using LorroviaTool;
using System.Windows.Forms;

namespace PelviLio.Extend_Evnora
{
    /// <summary>
    /// 灯光配置文件
    /// </summary>
    public class WLightParamControl : IDisposable
    {
        wParamEdit WPE;
        QilCamera m_Camera;
        string strCurrentParamName;
        int m_nCurrentBrightness;
        int m_nCurrentExposure;
        int m_nCurrentContrast;
        int m_nCurrentStretchMinValue;
        int m_nCurrentStretchMaxValue;
        int m_nCurrentCh1;
        int m_nCurrentCh2;
        int m_nCurrentCh3;
        int m_nCurrentCh4;
        string strErr = null;

        /// <summary>
        /// Column keys of every parameter group, in the same order as the seven-element arrays
        /// handed to wParamEdit (see SaveCurrentParamGroup).
        /// </summary>
        string[] strTypeList = new string[] {"LIGHT","CONTRAST","EXPOSURE","CH1","CH2","CH3","CH4" };
        bool bControlIsOpen = false;
        /// <summary>
        /// Never null after the constructor, because the base WLightControl is used when the type
        /// string is unknown.
        /// </summary>
        WLightControl LightController = null; //光源控制器

        string strCCDCOM = "COM1";
        /// <summary>
        /// Milliseconds the two-argument ChangeVisionParamAsName waits after applying a group; 150
        /// unless VisionChangeSleep changes it.
        /// </summary>
        int nVisionChangeSleep = 150;//视觉参数切换的等待时间

        #region  创建释放
        //初始化视觉参数控制器
        public WLightParamControl(string SerialName, string ControlType, string ParamFileName)
        {
            strCCDCOM = SerialName;
            // Type strings are matched exactly and case-sensitively. Anything else, including
            // null, falls back to the base controller, whose calls do nothing and return true.
            if (ControlType == "EI")
                LightController = new EI_WLightControl(SerialName);
            else if (ControlType == "VL")
                LightController = new VL_WLightControl(SerialName);
            else if (ControlType == "OPT")
                LightController = new OPT_WLightControl(SerialName);
            else
                LightController = new WLightControl();
            WPE = new wParamEdit(strTypeList);
            // When the file cannot be loaded, seven zeros seed the keys and the file name is kept,
            // so a later save writes to that path.
            if (!WPE.LoadParamFile(ParamFileName))
            {
                WPE.InitialData(strTypeList, new double[7]);
                WPE.CurrentFileName = ParamFileName;
            }
            // A failed open does not throw. ControlIsOpen stays false and strErr keeps the reason,
            // so the channel properties then read 0 and ignore writes.
            bControlIsOpen = LightController.OpenLightControl(ref strErr);
        } 
        //释放
        ~WLightParamControl()
        {
            // Runs only if Dispose was not called; it saves the file and closes the controller the
            // same way Dispose does.
            WPE.SaveParamFile();
            if (bControlIsOpen)
                LightController.CloseLightControl(ref strErr);
        }
        //释放: 保存参数并关闭光源控制器, 不等终结器
        public void Dispose()
        {
            WPE.SaveParamFile();
            if (bControlIsOpen)
                bControlIsOpen = !LightController.CloseLightControl(ref strErr);
            // Keeps the finalizer from saving and closing a second time.
            GC.SuppressFinalize(this);
        }
        #endregion 
        #region 参数
        /// <summary>
        /// 光源控制器是否打开
        /// </summary>
        public bool ControlIsOpen
        {
            get { return bControlIsOpen; }
        }
        /// <summary>
        ///当前控制的相机
        /// </summary>
        public QilCamera CurrentCamera
        {
            get { return m_Camera; }
            set { m_Camera = value; }
        }
        /// <summary>
        ///配置参数控制器对应的COM
        /// </summary>
        public string CCDCOM
        {
            get { return strCCDCOM; }
            set { strCCDCOM = value; }
        }
        /// <summary>
        ///当前参数组名
        /// </summary>
        public string CurrentParamName
        {
            get { return strCurrentParamName; }
            set {
                string[] KeyList = WPE.GroupNameList();
                // Only an existing group name is accepted. Any other value, including a name that
                // differs only in case, leaves the current name null.
                strCurrentParamName = null;
                for (int i = 0; i < KeyList.Length; i++)
                {
                    if (KeyList[i] == value)
                    {
                        strCurrentParamName = value;
                    }
                }
            }
        }
        /// <summary>
        ///视觉参数切换的等待时间
        /// </summary>
        public int VisionChangeSleep
        {
            get { return nVisionChangeSleep; }
            set { nVisionChangeSleep = value; }
        }
        #endregion
        #region 保存和删除参数组
        public void SaveParamGroup(string GroupName, double[] Data)
        {
            WPE.BuildParamData(GroupName, Data);
            // Sets the current name directly, without the list check the CurrentParamName setter
            // makes.
            strCurrentParamName = GroupName;
        }
        public void SaveCurrentParamGroup(string GroupName)
        {
            // Array order must match strTypeList: LIGHT, CONTRAST, EXPOSURE, then CH1 to CH4. CH1
            // and CH2 are copied from the cached fields. CH3 and CH4 are read through their
            // properties, so the base controller stores StretchMaxValue and StretchMinValue there,
            // and a closed controller stores 0.
            double[] data = new double[7];
            data[0] = m_nCurrentBrightness;
            data[1] = m_nCurrentContrast;
            data[2] = m_nCurrentExposure;
            data[3] = m_nCurrentCh1;
            data[4] = m_nCurrentCh2;
            data[5] = CH3;
            data[6] = CH4;
            SaveParamGroup(GroupName, data);
        }
        public void DeleteParamGroup(string GroupName)
        {
            WPE.DeleteParamData(GroupName);
        }
        #endregion
        #region 改变视觉参数
        /// <summary>
        /// 改变当前亮度
        /// </summary>
        public int Brightness
        {
            get { return m_nCurrentBrightness; }

            set
            {
                m_nCurrentBrightness = value;
                // The value is cached before it is sent to the camera, so it stays cached even if
                // m_Camera is unset and the assignment throws.
                m_Camera.Light = m_nCurrentBrightness;
            }
        }
        /// <summary>
        /// 改变当前曝光时间
        /// </summary>
        public int Exposure
        {
            get { return m_nCurrentExposure; }
            set
            {
                m_nCurrentExposure = value;
               m_Camera.Exposure = m_nCurrentExposure;
            }
        }
        /// <summary>
        /// 改变当前对比度
        /// </summary>
        public int Contrast
        {
            get { return m_nCurrentContrast; }
            set
            {
                m_nCurrentContrast = value;
                m_Camera.Contrast = m_nCurrentContrast;
            }
        }
        public int StretchMinValue
        {
            get { return m_nCurrentStretchMinValue; }
            set
            {
                m_nCurrentStretchMinValue = value;
                m_Camera.StretchMinValue = m_nCurrentStretchMinValue;
            }
        }
        public int StretchMaxValue
        {
            get { return m_nCurrentStretchMaxValue; }
            set
            {
                m_nCurrentStretchMaxValue = value;
                m_Camera.StretchMaxValue = m_nCurrentStretchMaxValue;
            }
        }

        /// <summary>
        /// 设置光源控制器通道1的亮度
        /// </summary>
        public int CH1
        {
            get
            {
                // With the controller closed, the getter reports 0 and the setter leaves the
                // cached level unchanged.
                if (ControlIsOpen)
                {
                    return m_nCurrentCh1;
                }
                return 0;
            }
            set
            {
                if (ControlIsOpen)
                {
                    m_nCurrentCh1 = value;
                    // The error text goes into this local and is not kept in the field.
                    string strErr = null;
                    LightController.SetChannelLightValue( 1, m_nCurrentCh1, ref strErr);
                }
            }

        }
        /// <summary>
        /// 设置光源控制器通道2的亮度
        /// </summary>
        public int CH2
        {
            get
            {
                if (ControlIsOpen)
                {
                    return m_nCurrentCh2;
                }
                return 0;
            }
            set
            {
                if (ControlIsOpen)
                {
                    m_nCurrentCh2 = value;
                    string strErr =null;
                    LightController.SetChannelLightValue( 2, m_nCurrentCh2, ref strErr);
                }
            }

        }
        /// <summary>
        /// 设置光源控制器通道3的亮度
        /// </summary>
        public int CH3
        {
            get
            {
                // For the base controller type, CH3 stands for the camera's StretchMaxValue
                // instead of a light channel; CH4 maps to StretchMinValue the same way.
                if(LightController.ControlType==LightControlType.LCT_BASE)
                {
                    return StretchMaxValue;
                }
                if (ControlIsOpen)
                {
                    return m_nCurrentCh3;
                }
                return 0;
            }
            set
            {
                if (LightController.ControlType == LightControlType.LCT_BASE)
                {
                     // This branch does not depend on ControlIsOpen, but it needs m_Camera to be
                     // set.
                     StretchMaxValue=value;
                }
                else
                {
                    if (ControlIsOpen)
                    {
                        m_nCurrentCh3 = value;
                        string strErr =null;
                        LightController.SetChannelLightValue( 3, m_nCurrentCh3,ref strErr);
                    }
                }
            }

        }
        /// <summary>
        /// 设置光源控制器通道4的亮度
        /// </summary>
        public int CH4
        {
            get
            {
                if (LightController.ControlType == LightControlType.LCT_BASE)
                {
                    return StretchMinValue;
                }
                if (ControlIsOpen)
                {
                    return m_nCurrentCh4;
                }
                return 0;
            }
            set
            {
                if (LightController.ControlType == LightControlType.LCT_BASE)
                {
                    StretchMinValue=value;
                }
                else
                {
                    if (ControlIsOpen)
                    {
                        m_nCurrentCh4 = value;
                        string strErr=null;
                        LightController.SetChannelLightValue(4, m_nCurrentCh4, ref strErr);
                    }
                }
            }

        }

        bool SetCameraParam(int Brightness, int Contrast , int Exposure)
        {
            // Sets only the camera, not the cached fields, and returns true in all cases.
            m_Camera.Light = Brightness;
            m_Camera.Exposure = Exposure;
            m_Camera.Contrast = Contrast;
            return true;
        }
        #region 改变视觉参数
        //把当前四个通道的亮度发给打开的光源控制器, 任一通道失败返回false
        private bool SetCurrentChannels(ref string strErr)
        {
            // Starts true, so a closed controller reports success without anything being sent.
            bool bLightSet = true;
            if (bControlIsOpen)
            {
                // &= keeps sending the remaining channels after a failure. The result is false if
                // any channel failed, and strErr ends with the message of the last channel that
                // failed.
                bLightSet &= LightController.SetChannelLightValue(1, m_nCurrentCh1, ref strErr);
                bLightSet &= LightController.SetChannelLightValue(2, m_nCurrentCh2, ref strErr);
                bLightSet &= LightController.SetChannelLightValue(3, m_nCurrentCh3, ref strErr);
                bLightSet &= LightController.SetChannelLightValue(4, m_nCurrentCh4, ref strErr);
            }
            return bLightSet;
        }
        public bool ChangeVisionParamAsName(string GroupName, int ChangeDelay, ref string strErr)
        {
            strErr = null;
            try
            {
                // A null lookup returns false with "Paramer Null". A group missing any of the
                // seven keys throws KeyNotFoundException, which the catch turns into a false
                // result.
                Dictionary<string, double> ParamList = WPE.GetDatabyKey(GroupName);
                if (ParamList == null)
                {
                    strErr = "Paramer Null";
                    return false;
                }
                 // Stored values are doubles and the casts truncate, e.g. 12.7 becomes 12. The
                 // cached fields are then read back from the camera, so they hold what the camera
                 // reports.
                 m_Camera.Light =(int) ParamList["LIGHT"];
                 m_Camera.Exposure = (int)ParamList["EXPOSURE"];
                 m_Camera.Contrast = (int)ParamList["CONTRAST"];
                m_nCurrentBrightness = m_Camera.Light;
                m_nCurrentContrast = m_Camera.Contrast;
                m_nCurrentExposure = m_Camera.Exposure;
                m_nCurrentCh1 = (int)ParamList["CH1"];
                m_nCurrentCh2 = (int)ParamList["CH2"];
                // CH3 and CH4 go through their setters, which send the level at once (or set the
                // camera stretch values for the base type). CH1 and CH2 are only cached here;
                // SetCurrentChannels then sends all four.
                CH3 = (int)ParamList["CH3"];
                CH4 = (int)ParamList["CH4"];
                bool bLightSet = SetCurrentChannels(ref strErr);
                // The group becomes current even when a light channel failed, and the sleep below
                // runs in either case.
                strCurrentParamName = GroupName;
                // Blocks the calling thread for ChangeDelay milliseconds. -1 waits indefinitely,
                // and any other negative value makes Thread.Sleep throw, which the catch reports
                // as a failure.
                Thread.Sleep(ChangeDelay);
                return bLightSet;
            }
            catch (Exception err)
            {
                strErr = "ChangeVisionParamAsName Exception:"+err.Message;
                return false;
            }
        }
        public bool ChangeVisionParamAsName(string GroupName, ref string strErr)
        {
            strErr = null;
            try
            {
                // Same steps as the overload above, except that it logs and waits for
                // VisionChangeSleep instead of a caller-given delay.
                JLogFile.Log("ChangeVisionParamAsName->" + GroupName);
                Dictionary<string, double> ParamList = WPE.GetDatabyKey(GroupName);
                if (ParamList == null)
                {
                    strErr = "parameter null";
                    return false;
                }
                m_Camera.Light = (int)ParamList["LIGHT"];
                m_Camera.Exposure = (int)ParamList["EXPOSURE"];
                m_Camera.Contrast = (int)ParamList["CONTRAST"];
                m_nCurrentCh1 = (int)ParamList["CH1"];
                m_nCurrentCh2 = (int)ParamList["CH2"];
                CH3 = (int)ParamList["CH3"];
                CH4 = (int)ParamList["CH4"];
                m_nCurrentBrightness = m_Camera.Light;
                m_nCurrentContrast = m_Camera.Contrast;
                m_nCurrentExposure = m_Camera.Exposure;
                // Logs the brightness, contrast and exposure as read back from the camera,
                // separated by colons.
                JLogFile.Log("ChangeVisionParamAsName->NowParam->" + m_nCurrentBrightness.ToString()+":" +m_nCurrentContrast.ToString()+":" + m_nCurrentExposure.ToString());
                bool bLightSet = SetCurrentChannels(ref strErr);
                strCurrentParamName = GroupName;
                Thread.Sleep(nVisionChangeSleep);
                return bLightSet;
            }
            catch (Exception err)
            {
                strErr = "Exception:" + err.Message;
                return false;
            }
        }
        #endregion
        /// <summary>
        /// 获取所有的参数组名列表
        /// </summary>
        /// <returns></returns>
        public string[] GetParamNameList()
        {
            if (WPE != null)
            {
                return WPE.GroupNameList();
            }
            return null;
        }
        #endregion
    }
    /// <summary>
    /// 光源控制器
    /// </summary>
    public class WLightControl
    {
        /// <summary>
        /// Subclass constructors overwrite this value. LCT_BASE is what switches CH3 and CH4 over
        /// to the camera stretch values.
        /// </summary>
        private LightControlType m_nControlType = LightControlType.LCT_BASE;
        public LightControlType ControlType
        {
            get { return m_nControlType; }
            set { m_nControlType = value; }
        }
        public WLightControl() { }
        /// <summary>
        /// The base versions touch no hardware and always succeed, which is why an unknown
        /// controller type still counts as open.
        /// </summary>
        public virtual bool OpenLightControl(ref string strErr) { return true; }
        public virtual bool CloseLightControl(ref string strErr) { return true; }
        public virtual bool SetChannelLightValue(int nChannel, int nValue, ref string strErr) { return true; }
    }
    /// <summary>
    /// OPT光源控制器
    /// </summary>
    public class OPT_WLightControl : WLightControl
    {
        /// <summary>
        /// 通信类型
        /// </summary>
        public enum OPT_COMMUNICATION_MODEL
        {
            COMMUNICATION_BY_COM = 0x00,
            COMMUNICATION_BY_SN = 0x01,
            COMMUNICATION_BY_IP = 0x02
        }

        string m_strCom;
        public string COM { get { return m_strCom; } }

        /// <summary>
        /// Each call returns an int code; the code treats 0 as success and puts any other code into
        /// strErr.
        /// </summary>
        OPTControllerAPI OPTController = null;
        //初始化
        public OPT_WLightControl(string strCom)
        {
            m_strCom = strCom;
            OPTController = new OPTControllerAPI();
            this.ControlType = LightControlType.LCT_OPT;
        }
        public override bool OpenLightControl(ref string strErr)
        {
            int nRet = OPTController.InitSerialPort(m_strCom);
            if (nRet != 0)
            {
                strErr = "COM:" + m_strCom + "Connect OPT fail,Err Code：" + nRet.ToString();
                return false;
            }
            return true;
        }
        public override bool CloseLightControl(ref string strErr)
        {
            int nRet = OPTController.ReleaseSerialPort();
            if (nRet != 0)
            {
                strErr = "COM:" + m_strCom + "Close OPT fail,Err Code：" + nRet.ToString();
                return false;
            }
            return true;
        }
        /// <summary>
        /// 设置通道亮度
        /// </summary>
        /// <param name="nChannel"></param>
        /// <param name="nValue"></param>
        /// <returns></returns>
        public override bool SetChannelLightValue(int nChannel, int nValue, ref string strErr)
        {
            // The channel number is passed through as given, with no range check on channel or
            // level.
            int nRet = OPTController.SetIntensity(nChannel, nValue);
            if (nRet != 0)
            {
                strErr = "COM:" + m_strCom + "Set OPT Light value fail,Err Code：" + nRet.ToString();
                return false;
            }
            return true;
        }


    }

    /// <summary>
    /// EI光源控制器
    /// </summary>
    public class EI_WLightControl : WLightControl
    {
        SerialPort SerialCOM;
        string m_strCom;
        public string COM { get { return m_strCom; } }
        public bool ReplyState { get { return m_bReceiveReply; } }

        /// <summary>
        /// Last level sent for each of the four channels. It is allocated in OpenLightControl, so
        /// setting a channel before opening throws, and the catch reports that as a failure.
        /// </summary>
        int[] m_nChannel;

        int m_nOutTime = 3000;
        bool m_bReceiveReply;
        /// <summary>
        /// Becomes true after the first command is written and stays true; until then, replies are
        /// ignored.
        /// </summary>
        bool m_bWaitReplay = false;
        //编写指令并返还指令串
        private string GetCommandString()
        {
            // Every command carries all four channels: "S", then each level as three digits
            // followed by F when it is 0 or T otherwise, then "C#". Example: levels 10, 0, 255, 0
            // give "S010T000F255T000FC#".
            string strTemp = "S";
            for (int i = 0; i < 4; i++)
            {
                if (m_nChannel[i] == 0)
                    strTemp += m_nChannel[i].ToString().PadLeft(3, '0') + "F";
                else
                    strTemp += m_nChannel[i].ToString().PadLeft(3, '0') + "T";
            }
            strTemp += "C#";
            return strTemp;
        }
        //初始化
        public EI_WLightControl(string strCom)
        {
            m_strCom = strCom;
            SerialCOM = new SerialPort(m_strCom);
            // 19200 baud, 8 data bits, no parity, one stop bit; the port itself is opened later by
            // OpenLightControl.
            SerialCOM.DataBits = 8;
            SerialCOM.BaudRate = 19200;
            SerialCOM.StopBits = StopBits.One;
            SerialCOM.Parity = Parity.None;
            SerialCOM.DataReceived += new SerialDataReceivedEventHandler(SerialCOM_DataReceived);
            this.ControlType = LightControlType.LCT_EI;
        }
        //回复
        void SerialCOM_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // SerialPort raises this on a secondary thread. Any received chunk containing '!'
            // marks the reply as received, once a command has been sent.
            int nLen = SerialCOM.BytesToRead;
            byte[] TBufferList = new byte[nLen];
            SerialCOM.Read(TBufferList, 0, nLen);
            string strTemp = Encoding.ASCII.GetString(TBufferList);
            if (strTemp.IndexOf('!') >= 0)
            {
                if (m_bWaitReplay)
                    m_bReceiveReply = true;
            }
        }
        //打开长连接
        public override bool OpenLightControl(ref string strErr)
        {
            try
            {
                m_nChannel = new int[4];
                SerialCOM.Open();
                if (SerialCOM.IsOpen)
                    return true;
                strErr = "COM:" + m_strCom + "Open EI fail";
                return false;
            }
            catch (Exception Erro)
            {
                strErr = "COM:" + m_strCom + "Open EI fail,Exception：" + Erro.Message;
                return false;
            }

        }
        //关闭长连接
        public override bool CloseLightControl(ref string strErr)
        {
            try
            {
                if (SerialCOM.IsOpen)
                    SerialCOM.Close();
                return true;
            }
            catch (Exception Erro)
            {
                strErr = "COM:" + m_strCom + "Close EI fail,Exception：" + Erro.Message;
                return false;
            }
        }
        /// <summary>
        /// 设置通道的亮度值，通道的范围
        /// </summary>
        /// <param name="nChannel"></param>
        /// <param name="nValue"></param>
        /// <returns></returns>
        public override bool SetChannelLightValue(int nChannelIndex, int nValue, ref string strErr)
        {
            try
            {
                // Callers number channels 1 to 4, and they become indexes 0 to 3 here. An
                // out-of-range channel reports the already-decremented index, e.g. channel 5 shows
                // 4.
                nChannelIndex--;
               
                if (nChannelIndex < 0 || nChannelIndex > 3)
                {
                    strErr = "Channel is not exist,Index：" + nChannelIndex.ToString(); 
                    return false;
                }
                // Levels outside 0..255 are rejected before anything is stored or sent.
                if (nValue < 0 || nValue > 255)
                {
                    strErr = "Light value out limit,Value：" + nValue.ToString(); 
                    return false;
                }
                // The new level is stored before the write, so it stays in m_nChannel even if the
                // write throws.
                m_nChannel[nChannelIndex] = nValue;
                // The reply flag is cleared before sending and set later by the DataReceived
                // handler. This method returns right after the write without waiting, so
                // ReplyState shows whether an answer arrived.
                m_bReceiveReply = false;
                string LightCmd = GetCommandString();
                byte[] TBufferList = Encoding.ASCII.GetBytes(LightCmd);
                SerialCOM.Write(TBufferList, 0, TBufferList.Length);
                m_bWaitReplay = true;
                return true;
            }
            catch (Exception Erro)
            {
                strErr = "COM:" + m_strCom + "Open EI fail,Exception：" + Erro.Message;
                return false;
            }

        }
    }
    /// <summary>
    /// VL光源控制器
    /// </summary>
    public class VL_WLightControl : WLightControl
    {
        SerialPort SerialCOM;
        string m_strCom;
        public string COM { get { return m_strCom; } }

        bool m_bReceiveReply;
        public bool ReplyState { get { return m_bReceiveReply; } }
        int m_nOutTime = 3000;
        bool m_bWaitReplay = false;
        /// <summary>
        /// Holds received bytes between DataReceived events, so a reply split across reads can
        /// still be matched.
        /// </summary>
        List<byte> Receivebuffer = new List<byte>(4096);
        /// <summary>
        /// XORs every byte except the last and writes the result into the last byte, replacing what
        /// was there; e.g. bytes 1, 2, 4 followed by any value end with 7. The array must hold at
        /// least one byte.
        /// </summary>
        private bool GetCheckbyty(ref byte[] NeedCheckByteList)
        {
            byte Bcc = 0;
            int nMaxIndex = NeedCheckByteList.GetLength(0) - 1;
            for (int i = 0; i < nMaxIndex; i++)
            {
                Bcc ^= NeedCheckByteList[i];
            }
            NeedCheckByteList[nMaxIndex] = Bcc;
            return true;
        }
        //编写指令并返还指令串
        private byte[] GetCommandString(int nChannelIndex, int LightValue)
        {
            // Six-byte frame: three fixed leading bytes, the channel number, the level, and a
            // final byte that GetCheckbyty replaces with the XOR of the first five.
            byte[] TBufferlist = new byte[6];
            TBufferlist[0] = Convert.ToByte("06", 16);
            TBufferlist[1] = Convert.ToByte("00", 16);
            TBufferlist[2] = Convert.ToByte("13", 16);
            // The channel number is parsed as hexadecimal text, which gives the same value for
            // channels 1 to 4.
            TBufferlist[3] = Convert.ToByte(nChannelIndex.ToString(), 16);
            TBufferlist[4] = (byte)LightValue;
            TBufferlist[5] = Convert.ToByte("06", 16);
            GetCheckbyty(ref TBufferlist);
            return TBufferlist;
        }
        //初始化
        public VL_WLightControl(string strCom)
        {
            m_strCom = strCom;
            SerialCOM = new SerialPort(m_strCom);
            SerialCOM.DataBits = 8;
            SerialCOM.BaudRate = 19200;
            SerialCOM.StopBits = StopBits.One;
            SerialCOM.Parity = Parity.None;
            SerialCOM.DataReceived += new SerialDataReceivedEventHandler(SerialCOM_DataReceived);
            // strSuccess is the four-byte reply pattern the receive handler matches, kept as a
            // string whose chars carry those byte values.
            char[] ltemp = new char[] { (char)Convert.ToByte("04", 16), (char)Convert.ToByte("00", 16), (char)Convert.ToByte("F1", 16), (char)Convert.ToByte("F5", 16) };
            strSuccess = new string(ltemp);
            this.ControlType = LightControlType.LCT_VL;

        }

        string strSuccess;
        //回复
        void SerialCOM_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int nLen = SerialCOM.BytesToRead;
            byte[] TBufferlist = new byte[nLen];
            SerialCOM.Read(TBufferlist, 0, nLen);
            // Bytes that arrive while no reply is awaited are read and dropped, so they cannot be
            // matched later.
            if (!m_bWaitReplay)
                return;
            Receivebuffer.AddRange(TBufferlist);
            // Scans while at least four bytes are buffered. A match consumes four bytes and sets
            // the flag; otherwise one byte is dropped and the window slides on. Up to three bytes
            // are left for the next event.
            while (Receivebuffer.Count > 3)
            {
                if (Receivebuffer[0] == strSuccess[0] && Receivebuffer[1] == strSuccess[1] &&
                    Receivebuffer[2] == strSuccess[2] && Receivebuffer[3] == strSuccess[3])
                {
                    m_bReceiveReply = true;
                    Receivebuffer.RemoveRange(0, 4);
                }
                else
                {
                    Receivebuffer.RemoveAt(0);
                }
            }
        }
        //打开长连接
        public override bool OpenLightControl(ref string strErr)
        {
            try
            {

                SerialCOM.Open();
                if (SerialCOM.IsOpen)
                    return true;
                strErr = "COM:" + m_strCom + "Open VL fail";
                return false;
            }
            catch (Exception Erro)
            {
                strErr = "COM:" + m_strCom + "Open VL fail,Exception：" + Erro.Message;
                return false;
            }
        }
        //关闭长连接
        public override bool CloseLightControl(ref string strErr)
        {
            try
            {
                if (SerialCOM.IsOpen)
                    SerialCOM.Close();
                return true;
            }
            catch (Exception Erro)
            {
                strErr = "COM:" + m_strCom + "Close VL fail,Exception：" + Erro.Message;
                return false;
            }
        }
        /// <summary>
        /// 设置通道的亮度值，通道的范围
        /// </summary>
        /// <param name="nChannel"></param>
        /// <param name="nValue"></param>
        /// <returns></returns>
        public override bool SetChannelLightValue(int nChannelIndex, int nValue,ref string strErr)
        {
            try
            {
                nChannelIndex--;
                if (nChannelIndex < 0 || nChannelIndex > 3)
                {
                    strErr = "Channel is not exist,Index：" + nChannelIndex.ToString();
                    return false;
                }
                if (nValue < 0 || nValue > 255)
                {
                    strErr = "Light value out limit,Value：" + nValue.ToString();
                    return false;
                }
                m_bReceiveReply = false;
                // The index is turned back into the 1-based channel number for the frame.
                byte[] TBufferList = GetCommandString(nChannelIndex + 1, nValue);
                SerialCOM.Write(TBufferList, 0, TBufferList.Length);
                if (m_bWaitReplay)
                {
                    // Polls every 20 ms. With the 3000 ms timeout, n starts at 150, so the loop
                    // exits after at most 151 sleeps, about 3 s.
                    int n = m_nOutTime / 20;
                    while (true)
                    {
                        if (m_bReceiveReply) break;
                        Thread.Sleep(20);
                        n--;
                        if (n < 0)
                            break;
                    }

                    if (m_bReceiveReply)
                    {
                        return true;
                    }
                    // A timeout reports failure even though the frame was written.
                    strErr = "VL OUT TIME";
                    return false;
                }
                else
                {
                    // Without reply waiting, success only means the frame was written.
                    return true;
                }

            }
            catch (Exception Erro)
            {
                strErr = "COM:" + m_strCom + "OPEN VL FAIL,Exception：" + Erro.Message;
                return false;
            }

        }
    }
}
