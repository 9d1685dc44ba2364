/*
 * Holds the dot-pattern decode settings and the extended light parameter file name for the barcode
 * tool. MILReadCode reads these fields when decoding, and the INI save and load methods write and
 * restore them under the caller's section.
 */
using LorroviaMath;
using System;
using Matrox.MatroxImagingLibrary;
namespace PelviLio.Extend_Evnora
{
    public partial class WCodeTool : IDisposable
    {
        private bool m_bPointModeBarcode = false;//字符点模式
        private int m_nPointSize = 10;
        /// <summary>
        /// PointSize and PointDis reach the decoder only while PointMode is true, and both are
        /// halved there with integer division.
        /// </summary>
        private int m_nPointDis = 10;

        private string m_strExtendLightParamFileName="";

        public bool PointMode
        {
            get
            {
                return m_bPointModeBarcode;
            }
            set
            {
                m_bPointModeBarcode = value;
            }
        }
        public int PointSize
        {
            get
            {
                return m_nPointSize;
            }
            set
            {
                m_nPointSize = value;
            }
        }
        public int PointDis
        {
            get
            {
                return m_nPointDis;
            }
            set
            {
                m_nPointDis = value;
            }
        }
        public string ExtendLightParamFileName
        {
            get
            {
                return m_strExtendLightParamFileName;
            }
            set
            {
                m_strExtendLightParamFileName = value;
            }
        }
    }
}
