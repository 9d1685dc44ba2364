// Stand-in for the OPT light-controller SDK (class OPTControllerAPI), which PelviLio's OPT_WLightControl
// calls and which can't be had here. The controller is a device, so this is a plain stand-in: it opens the
// serial port of the given name and keeps each channel's intensity. Only the members OPT_WLightControl
// calls. Answers 0 on success; a call before the port was opened, or a port that can't be opened, answers
// this stand-in's own non-zero code (OPT_ERR_PORT).
using System;
using System.Collections.Generic;
using System.IO.Ports;

public class OPTControllerAPI
{
    private const int OPT_SUCCEED = 0;
    private const int OPT_ERR_PORT = 1;

    private SerialPort m_Port;
    private Dictionary<int, int> m_Intensity = new Dictionary<int, int>();

    public int InitSerialPort(string comPort)
    {
        try
        {
            SerialPort port = new SerialPort(comPort);
            port.Open();
            m_Port = port;
            return OPT_SUCCEED;
        }
        catch (Exception)
        {
            return OPT_ERR_PORT;
        }
    }

    public int ReleaseSerialPort()
    {
        if (m_Port == null)
            return OPT_ERR_PORT;
        m_Port.Close();
        m_Port = null;
        return OPT_SUCCEED;
    }

    public int SetIntensity(int channel, int intensity)
    {
        if (m_Port == null)
            return OPT_ERR_PORT;
        m_Intensity[channel] = intensity;
        return OPT_SUCCEED;
    }
}
