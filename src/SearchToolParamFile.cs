/*
 * Two sequential-layout structs for records of a search tool parameter file. The first is a header
 * with search limits, training geometry, three int offsets and a light parameter file name; the
 * second is a pattern parameter record. Their byte form is the Marshal layout, so field order and
 * types fix the file format, and changing either changes each record's size and field positions.
 * The header keeps its name in a fixed 260-character Unicode field behind getter and setter
 * methods that turn null into an empty string.
 */
using System.Runtime.InteropServices;

namespace PelviLio
{
    /// <summary>
    /// 搜索工具参数文件的文件头
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SearchToolParamFileHead
    {
        public const int TOOL_PARAM_FILE_VERSION_1000 = 1000;
        /// <summary>
        /// With CharSet.Unicode this field takes 520 bytes; a longer name is cut when marshaled.
        /// </summary>
        private const int LIGHT_FILE_NAME_LEN = 260;

        public int nVersion;
        public int nMaxSearchCount;
        public double fMinAng;
        public double fMaxAng;
        public double fMinScale;
        public double fMaxScale;
        public double fMinScore;
        public int nSearchSpeed;
        public int nSearchAcuracy;
        public int nSearchOutTime;
        public int nModelSetSmoothness;
        public int nModelSetGapContinuty;
        public int nModelSetGapDis;
        public double fTrainPatternOriginX;
        public double fTrainPatternOriginY;
        public double fTrainPatternOriginAxisLenX;
        public double fTrainPatternOriginAxisLenY;
        public double fTrainPatternOriginAxisAng;
        public double fTrainRectX;
        public double fTrainRectY;
        public double fTrainRectW;
        public double fTrainRectH;
        public double fTrainRectAng;
        public double fSearchRegionRectX;
        public double fSearchRegionRectY;
        public double fSearchRegionRectW;
        public double fSearchRegionRectH;
        public int nOffsetPatternParam;
        public int nOffsetTrainImage;
        public int nOffsetTrainContour;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = LIGHT_FILE_NAME_LEN)]
        private string m_strLightParamFileName;

        /// <summary>
        /// this() zeroes every field first; only nVersion and the name are then set.
        /// </summary>
        public SearchToolParamFileHead(int version) : this()
        {
            nVersion = version;
            m_strLightParamFileName = "";
        }

        public void SetLightParamFileName(string strName)
        {
            m_strLightParamFileName = strName ?? "";
        }

        public string GetLightParamFileName()
        {
            // A default-constructed struct holds null here, which comes back as an empty string.
            return m_strLightParamFileName ?? "";
        }
    }

    /// <summary>
    /// 搜索工具参数文件中的模型参数
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SearchToolPatternParam
    {
        /// <summary>
        /// Stored as int, so the field is four bytes in the layout; PatternType casts both ways
        /// without checking that the value is a defined member.
        /// </summary>
        private int m_nPatternType;
        public QilDll.QIL_POINTF m_ptBase;
        public double m_dParam1;
        public double m_dParam2;
        public double m_dParam3;
        public double m_dParam4;
        /// <summary>
        /// The reserved fields take space in the record and stay zero unless set.
        /// </summary>
        public int nReserved1;
        public int nReserved2;
        public int nReserved3;
        public double fReserved1;
        public double fReserved2;
        public double fReserved3;

        public SearchToolPatternParam(QilSearchPatternTool.QilPatternType type) : this()
        {
            m_nPatternType = (int)type;
        }

        public QilSearchPatternTool.QilPatternType PatternType
        {
            get { return (QilSearchPatternTool.QilPatternType)m_nPatternType; }
            set { m_nPatternType = (int)value; }
        }
    }
}
