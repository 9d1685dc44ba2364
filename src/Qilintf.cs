/*
 * Wraps two native image tools held by integer handles, an edge tool and a binary threshold tool,
 * and releases each handle through Dispose or the finalizer. Each wrapper creates its native tool
 * in its constructor only when the library reports itself enabled, and keeps a zero handle
 * otherwise. Callers set an input image, change parameters through properties and read results
 * back. The edge tool keeps no parameter cache and asks the native side on each access. The binary
 * tool keeps its two parameters in fields and sends both together whenever either changes.
 */
using System;
namespace PelviLio
{
    public class QilEdgeTool:IDisposable
    {
        /// <summary>
        /// A value of 0 means no native tool exists, either because the library was disabled at
        /// construction or because the tool has been freed.
        /// </summary>
        protected QIL_ID m_toolId = 0;
        /// <summary>
        /// 构造函数
        /// </summary>
        public QilEdgeTool()
        {
            // If the library is disabled the handle stays 0, so the guarded image methods become
            // no-ops.
            if(QilDll.IsEnable())
                QilDll.QIL_CreateEdgeTool(ref m_toolId);
        }
        /// <summary>
        /// 户销毁函数
        /// </summary>
        public void Dispose()
        {            
            if (QilDll.IsEnable() && m_toolId != 0)
            {
                QilDll.QIL_FreeEdgeTool(m_toolId);
                // Zeroing the handle makes a second Dispose call and the later finalizer skip the
                // free.
                m_toolId = 0;
            }
        }
        /// <summary>
        /// Frees the native tool when Dispose was never called. After Dispose the handle is 0, so
        /// nothing happens here.
        /// </summary>
        ~QilEdgeTool() 
        {
            if (m_toolId != 0)
            {
                QilDll.QIL_FreeEdgeTool(m_toolId);
                m_toolId = 0;
            }
        }
        /// <summary>
        /// Mask参数
        /// </summary>
        public int MaskParam
        {
            get 
            {
                int resol = 0;
                int mask = 0;
                QilDll.QIL_EdgeToolGetParam(m_toolId, ref mask, ref resol);
                return mask;
            }
            set 
            {
                int resol = 0;
                int mask = 0;
                // The native setter takes both values at once, so the current resolution is read
                // first and written back unchanged next to the new mask.
                QilDll.QIL_EdgeToolGetParam(m_toolId, ref mask, ref resol);
                mask = value;
                QilDll.QIL_EdgeToolSetParam(m_toolId, mask, resol);
            }
        }
        /// <summary>
        /// 边缘分辨下限
        /// </summary>
        public int EdgeResolution
        {
            get
            {
                int resol = 0;
                int mask = 0;
                QilDll.QIL_EdgeToolGetParam(m_toolId, ref mask, ref resol);
                return resol;
            }
            set
            {
                int resol = 0;
                int mask = 0;
                // Same read-modify-write as MaskParam: the current mask is fetched so only the
                // resolution changes.
                QilDll.QIL_EdgeToolGetParam(m_toolId, ref mask, ref resol);
                resol = value;
                QilDll.QIL_EdgeToolSetParam(m_toolId, mask, resol);
            }
        }
        /// <summary>
        /// 获取边缘工具的结果个数
        /// </summary>
        /// <returns>The resilt count</returns>
        public int  GetResultsCount()
        {
            int nCount = 0;
            QilDll.QIL_EdgeToolGetResultsCount(m_toolId, ref nCount);
            return nCount;
        }
        /// <summary>
        /// 获取边缘工具的结果
        /// </summary>
        /// <param name="nRes">结果索引</param>
        /// <returns></returns>
        public QilDll.CQilEdgeResult GetResult(int nRes)
        {
            QilDll.CQilEdgeResult result = new QilDll.CQilEdgeResult();
            QilDll.QIL_EdgeToolGetResultByIndex(m_toolId, nRes, ref result);
            return result;
        }
        /// <summary>
        /// 获取边缘工具的结果中边缘点
        /// </summary>
        /// <param name="nRes">结果索引</param>
        /// <returns></returns>
        public QilDll.QIL_POINTF[] GetResultEdgeCurve(int nRes)
        {
            QilDll.QIL_POINTF[] ptcurve = null;
            int nCurveCount = 0;
            // The first call passes null buffers to learn how many curve points the result has.
            // The second call fills arrays of exactly that size.
            QilDll.QIL_EdgeToolGetResultCurvePts(m_toolId, nRes, ref nCurveCount, null, null);
            // Returns null, not an empty array, when the result has no points.
            if(nCurveCount>0)
            {
                ptcurve = new QilDll.QIL_POINTF[nCurveCount];
                double[] pX = new double[nCurveCount];
                double[] pY = new double[nCurveCount];
                QilDll.QIL_EdgeToolGetResultCurvePts(m_toolId, nRes, ref nCurveCount, pX, pY);
                // Merges the separate X and Y arrays into point structs. For example, with 3
                // points, pX[2] and pY[2] become ptcurve[2].
                for (int nP = 0; nP < nCurveCount; nP++)
                {
                    ptcurve[nP].x = pX[nP];
                    ptcurve[nP].y = pY[nP];
                }
            }
            return ptcurve;
        }
        /// <summary>
        /// 设置输入图像
        /// </summary>
        /// <param name="imageInput">输入图像句柄</param>
        /// <param name="bCopyImage">true:复制图像 false:引用图像</param>
        public virtual void SetInputImage(QIL_ID imageInput, bool bCopyImage)
        {
            if(m_toolId!=0)
                QilDll.QIL_EdgeToolSetInputImage(m_toolId, imageInput, bCopyImage);
        }
        /// <summary>
        /// 获取输入图像
        /// </summary>
        /// <returns>输入图像句柄</returns>
        public virtual QIL_ID GetInputImage()
        {
            QIL_ID imageInput = 0;
            if (m_toolId != 0)
                QilDll.QIL_EdgeToolGetInputImage(m_toolId, ref imageInput);
           
            return imageInput;
        }
        /// <summary>
        /// 运行边缘工具
        /// </summary>
        public virtual void Run()
        {
            QilDll.QIL_EdgeToolRun(m_toolId);
        }        
    }

    public class QilImageBinaryTool : IDisposable
    {
        private QIL_ID m_toolId = 0;
        /// <summary>
        /// The cached flag and threshold are what the setters resend, so they must stay in step
        /// with the native tool.
        /// </summary>
        private bool m_bAutoBinary = false;
        /// <summary>
        /// 阈值二值化,启动自动二值化时无效
        /// </summary>
        private int m_nBinaryTherohold = 127;
        /// <summary>
        /// 构造函数
        /// </summary>
        public QilImageBinaryTool()
        {
            if (QilDll.IsEnable())
                QilDll.QIL_CreateBinaryTool(ref m_toolId);
        }
        /// <summary>
        /// 户销毁函数
        /// </summary>
        public void Dispose()
        {
            if (QilDll.IsEnable() && m_toolId != 0)
            {
                QilDll.QIL_FreeBinaryTool(m_toolId);
                m_toolId = 0;
            }
        }
        ~QilImageBinaryTool()
        {
            if (QilDll.IsEnable() && m_toolId != 0)
            {
                QilDll.QIL_FreeBinaryTool(m_toolId);
                m_toolId = 0;
            }
        }
        /// <summary>
        /// 自动二值化开关
        /// </summary>
        public bool AutoBinary
        {
            get
            {
                return m_bAutoBinary;
            }
            set
            {
                // Both cached values are sent together, so changing the flag also resends the
                // current threshold. If the handle is 0, only the cache changes.
                m_bAutoBinary = value;
                if (m_toolId != 0)
                    QilDll.QIL_BinaryToolSetParam(m_toolId, m_bAutoBinary, m_nBinaryTherohold);
            }
        }
        /// <summary>
        /// 阈值二值参数
        /// </summary>
        public int BinaryTherohold
        {
            get
            {
                return m_nBinaryTherohold;
            }
            set
            {
                // Mirrors AutoBinary: the threshold is cached first and is pushed to the native
                // tool only when one exists.
                m_nBinaryTherohold = value;
                if (m_toolId != 0)
                    QilDll.QIL_BinaryToolSetParam(m_toolId, m_bAutoBinary, m_nBinaryTherohold);
            }
        }
        /// <summary>
        /// 设置二值化工具的输入图像
        /// </summary>
        /// <param name="imageInput">输入图像句柄</param>
        public virtual void SetInputImage(QIL_ID imageInput)
        {
            if (m_toolId != 0)
                QilDll.QIL_BinaryToolSetInputImage(m_toolId, imageInput);
        }
        /// <summary>
        /// 获取二值化工具的输入图像
        /// </summary>
        /// <returns>输入图像句柄</returns>
        public virtual QIL_ID GetInputImage()
        {           
            QIL_ID input = 0;
            if (m_toolId != 0)
                QilDll.QIL_BinaryToolGetInputImage(m_toolId, ref input);
            return input;
        }
        /// <summary>
        ///获取二值化工具的输出图像
        /// </summary>
        /// <returns>输出图像句柄</returns>
        public virtual QIL_ID GetOutputImage()
        {          
            QIL_ID output = 0;
            if (m_toolId != 0){
                QilDll.QIL_BinaryToolGetOutput(m_toolId, ref output);
                // In automatic mode the native parameters are read back into both fields, so
                // BinaryTherohold then reports the value the native tool holds rather than the
                // last one set. In manual mode the cache is left as is.
                if(m_bAutoBinary)
                    QilDll.QIL_BinaryToolGetParam(m_toolId, ref m_bAutoBinary, ref m_nBinaryTherohold);
            }                
            return output;
        }
    }
}
