/*
 * Shared helpers for the image wrappers. The region struct's int constructor fills every field
 * with one value. The copy routine repacks an 8-bit image into a buffer of exactly width×height
 * bytes, one row at a time.
 */
namespace HikBase
{
    /// <summary>
    /// 海康算法封装的公共定义
    /// </summary>
    public class HikBase
    {
        /// <summary>
        /// 模板区域: 矩形(中心/左上角, 宽高), 圆(外径/内径), 十字(宽高, 横竖线宽)
        /// </summary>
        public struct ROI_Patten
        {
            public float m_fCenterX;
            public float m_fCenterY;
            public float m_fLeftX;
            public float m_fLeftY;
            public float m_fWidth;
            public float m_fHeight;
            public float m_fOuterRadius;
            public float m_fInnerRadius;
            public float m_fCrossWidth;
            public float m_fCrossHeight;

            public ROI_Patten(int nValue)
            {
                m_fCenterX = m_fCenterY = m_fLeftX = m_fLeftY = nValue;
                m_fWidth = m_fHeight = m_fOuterRadius = m_fInnerRadius = nValue;
                m_fCrossWidth = m_fCrossHeight = nValue;
            }
        }

        /// <summary>
        /// 8位图像缓冲区按行拷贝, 去掉每行的填充字节(行宽取 缓冲区长度/高)
        /// </summary>
        internal static byte[] GetUnpaddedImage(byte[] bImage, int nWidth, int nHeight)
        {
            byte[] bResult = new byte[nWidth * nHeight];
            // The row stride is inferred by integer division, so any remainder is dropped. For
            // example, a 1296-byte buffer with height 2 gives stride 648; from each row only the
            // first nWidth bytes are kept.
            int nStride = bImage.Length / nHeight;
            for (int y = 0; y < nHeight; y++)
            {
                System.Array.Copy(bImage, y * nStride, bResult, y * nWidth, nWidth);
            }
            return bResult;
        }
    }
}
