/*
 * Exposes three settings of the native edge tool behind the inherited m_toolId as separate
 * properties. The native calls read and write the three only as a set, so every getter fetches all
 * three and keeps one, and every setter fetches all three, replaces one and writes the set back.
 */
namespace PelviLio.Extend_Evnora
{
    public class WQilEdgeTool:QilEdgeTool
    {
        ///<summary>边缘平滑度(gauss filter size)
        /// <para>取值范围为1~47，最好为奇数</para></summary>
        public int EdgeSmooth
        {
            get 
            {
                int smoothLength=0, gapSize=0, gapContinuty=0;
                // Each read is a native call; nothing is cached.
                QilDll.QIL_EdgeToolGetParam2(m_toolId, ref smoothLength, ref gapSize, ref gapContinuty);
                return smoothLength; 
            }
            set 
            {
                int smoothLength = 0, gapSize = 0, gapContinuty = 0;
                // Reading first keeps gapSize and gapContinuty as they are; writing with them left
                // at 0 would overwrite both with 0.
                QilDll.QIL_EdgeToolGetParam2(m_toolId, ref smoothLength, ref gapSize, ref gapContinuty);
                smoothLength = value;
                QilDll.QIL_EdgeToolSetParam2(m_toolId, smoothLength, gapSize, gapContinuty);
            }
        }

        ///<summary>边缘最小间距(所允许的最大缝隙，以像素为单位)
        /// <para>取值范围为1~255</para> 
        ///</summary> 
        public int EdgeGapDist 
        {
            get 
            {
                int smoothLength = 0, gapSize = 0, gapContinuty = 0;
                QilDll.QIL_EdgeToolGetParam2(m_toolId, ref smoothLength, ref gapSize, ref gapContinuty);
                return gapSize; 
            }
            set 
            {
                int smoothLength = 0, gapSize = 0, gapContinuty = 0;
                // value goes to the native call as given; no range is enforced here.
                QilDll.QIL_EdgeToolGetParam2(m_toolId, ref smoothLength, ref gapSize, ref gapContinuty);
                gapSize = value;
                QilDll.QIL_EdgeToolSetParam2(m_toolId, smoothLength, gapSize, gapContinuty);
            }
        }

        ///<summary>边缘连续程度</summary> 
        public int EdgeGapContinuty 
        {
            get 
            {
                int smoothLength = 0, gapSize = 0, gapContinuty = 0;
                QilDll.QIL_EdgeToolGetParam2(m_toolId, ref smoothLength, ref gapSize, ref gapContinuty);
                return gapContinuty; 
            }
            set 
            {
                int smoothLength = 0, gapSize = 0, gapContinuty = 0;
                // Only gapContinuty is replaced and the other two go back unchanged, so setting
                // the three properties in any order gives the same final set.
                QilDll.QIL_EdgeToolGetParam2(m_toolId, ref smoothLength, ref gapSize, ref gapContinuty);
                gapContinuty = value;
                QilDll.QIL_EdgeToolSetParam2(m_toolId, smoothLength, gapSize, gapContinuty);
            }
        }
    }
}
