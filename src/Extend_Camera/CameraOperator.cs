/*
 * Wraps at most one MyCamera handle, held in m_pCSI. Open creates the handle and opens the device,
 * and Close closes and destroys it. Every instance call returns MyCamera.MV_E_HANDLE while nothing
 * is open; otherwise it passes on the SDK's own return code. Open must come before grabbing,
 * callback registration or parameter access. The Get methods write their ref value only when the
 * SDK returns MV_OK.
 */
using System;
using MvCamCtrl.NET;

namespace PelviLio.Extend_Camera
{
    /// <summary>
    /// 海康相机操作: MvCamCtrl.NET 的 MyCamera 的包装. 每个函数返回状态, 0 为成功, 否则为 SDK 的错误码
    /// </summary>
    public class CameraOperator
    {
        /// <summary>
        /// Null means no device is open; each instance method checks it before touching the SDK.
        /// </summary>
        private MyCamera m_pCSI = null;

        public CameraOperator()
        {
        }

        // 枚举设备
        public static int EnumDevices(uint nLayerType, ref MyCamera.MV_CC_DEVICE_INFO_LIST stDeviceList)
        {
            // Static, so devices can be listed before any CameraOperator has opened one.
            return MyCamera.EnumDevices(nLayerType, ref stDeviceList);
        }

        // 打开设备
        public int Open(ref MyCamera.MV_CC_DEVICE_INFO stDeviceInfo)
        {
            // Opening again first closes and destroys the previous handle, so the old one is not
            // left open when the field is overwritten.
            if (m_pCSI != null)
            {
                Close();
            }
            m_pCSI = new MyCamera();
            int nRet = m_pCSI.CreateHandle(ref stDeviceInfo);
            if (MyCamera.MV_OK != nRet)
            {
                // Cleared so later calls report MV_E_HANDLE instead of using a handle that was
                // never created.
                m_pCSI = null;
                return nRet;
            }
            nRet = m_pCSI.OpenDevice();
            if (MyCamera.MV_OK != nRet)
            {
                // The handle exists but the device did not open, so the handle is destroyed before
                // the field is cleared.
                m_pCSI.DestroyHandle();
                m_pCSI = null;
                return nRet;
            }
            return MyCamera.MV_OK;
        }

        // 关闭设备 (停止采集)
        public int Close()
        {
            if (m_pCSI == null)
            {
                // Closing when nothing is open is reported as MV_E_HANDLE, not as success.
                return MyCamera.MV_E_HANDLE;
            }
            int nRet = m_pCSI.CloseDevice();
            // The handle is destroyed and the field cleared even when CloseDevice fails; the
            // returned code is CloseDevice's.
            m_pCSI.DestroyHandle();
            m_pCSI = null;
            return nRet;
        }

        public int StartGrabbing()
        {
            return m_pCSI == null ? MyCamera.MV_E_HANDLE : m_pCSI.StartGrabbing();
        }

        public int StopGrabbing()
        {
            return m_pCSI == null ? MyCamera.MV_E_HANDLE : m_pCSI.StopGrabbing();
        }

        // 注册取图回调
        public int RegisterImageCallBack(MyCamera.cbOutputdelegate CallBackFunc, IntPtr pUser)
        {
            return m_pCSI == null ? MyCamera.MV_E_HANDLE : m_pCSI.RegisterImageCallBack(CallBackFunc, pUser);
        }

        public int GetIntValue(string strKey, ref uint pnValue)
        {
            if (m_pCSI == null)
            {
                return MyCamera.MV_E_HANDLE;
            }
            MyCamera.MV_INTVALUE stParam = new MyCamera.MV_INTVALUE();
            int nRet = m_pCSI.GetIntValue(strKey, ref stParam);
            if (MyCamera.MV_OK == nRet)
            {
                // On an SDK error pnValue keeps whatever the caller passed in.
                pnValue = stParam.nCurValue;
            }
            return nRet;
        }

        public int SetIntValue(string strKey, uint nValue)
        {
            return m_pCSI == null ? MyCamera.MV_E_HANDLE : m_pCSI.SetIntValue(strKey, nValue);
        }

        public int GetFloatValue(string strKey, ref float pfValue)
        {
            if (m_pCSI == null)
            {
                return MyCamera.MV_E_HANDLE;
            }
            MyCamera.MV_FLOATVALUE stParam = new MyCamera.MV_FLOATVALUE();
            int nRet = m_pCSI.GetFloatValue(strKey, ref stParam);
            if (MyCamera.MV_OK == nRet)
            {
                // As with the integer getter, pfValue is written only on MV_OK.
                pfValue = stParam.fCurValue;
            }
            return nRet;
        }

        public int SetFloatValue(string strKey, float fValue)
        {
            return m_pCSI == null ? MyCamera.MV_E_HANDLE : m_pCSI.SetFloatValue(strKey, fValue);
        }

        public int GetEnumValue(string strKey, ref uint pnValue)
        {
            if (m_pCSI == null)
            {
                return MyCamera.MV_E_HANDLE;
            }
            MyCamera.MV_ENUMVALUE stParam = new MyCamera.MV_ENUMVALUE();
            int nRet = m_pCSI.GetEnumValue(strKey, ref stParam);
            if (MyCamera.MV_OK == nRet)
            {
                pnValue = stParam.nCurValue;
            }
            return nRet;
        }

        public int SetEnumValue(string strKey, uint nValue)
        {
            return m_pCSI == null ? MyCamera.MV_E_HANDLE : m_pCSI.SetEnumValue(strKey, nValue);
        }

        public int GetBoolValue(string strKey, ref bool pbValue)
        {
            // Unlike the other getters, the caller's variable goes straight to the SDK, so what it
            // holds after an error depends on the SDK.
            return m_pCSI == null ? MyCamera.MV_E_HANDLE : m_pCSI.GetBoolValue(strKey, ref pbValue);
        }

        public int SetBoolValue(string strKey, bool bValue)
        {
            return m_pCSI == null ? MyCamera.MV_E_HANDLE : m_pCSI.SetBoolValue(strKey, bValue);
        }
    }
}
