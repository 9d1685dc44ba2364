/*
 * Wraps a native blob-analysis tool from QilDll in a managed object that owns its handle. The
 * constructor creates the tool only when QilDll reports it enabled. Dispose or the finalizer frees
 * it and zeroes the handle, so the free happens once. Each parameter property reads all five
 * native parameters in one call, swaps in one value and writes all five back. The remaining
 * methods set the input image, run the tool, and read results by index: the blob record, its chain
 * count, and each chain as a point array.
 */
using System;

namespace PelviLio
{
    public class QilBlobTool : IDisposable
    {
        /// <summary>
        /// Zero means no native tool. It stays zero when QilDll is not enabled; SetInputImage and
        /// GetInputImage then do nothing, while the other calls still pass the zero handle through.
        /// </summary>
        private QIL_ID m_toolId = 0;
        public QilBlobTool()
        {
            if (QilDll.IsEnable())
            {
                QilDll.QIL_CreateBlobTool(ref m_toolId);
            }
        }
        /// <summary>
        /// Frees only when QilDll is enabled and a tool exists; zeroing the handle makes later
        /// Dispose calls and the finalizer skip the free.
        /// </summary>
        public  void Dispose()
        {
            if (QilDll.IsEnable())
            {
                if (m_toolId != 0)
                {
                    QilDll.QIL_FreeBlobTool(m_toolId);
                    m_toolId = 0;
                }
            }
        }
       /// <summary>
       /// Checks only the handle, not IsEnable, so a tool never disposed is freed here on the
       /// finalizer thread.
       /// </summary>
       ~QilBlobTool()
        {
            if (m_toolId != 0)
            {
                QilDll.QIL_FreeBlobTool(m_toolId);
                m_toolId = 0;
            }
        }

        public int MaskParam
        {

            get
            {
                // The locals start at fallback values (flag off, area 1 to 1000, threshold 127,
                // mask 0) that come back unchanged if the native call does not write them; only
                // pnMaskSize is returned.
                bool pbWhiteSeuil = false;
                int pnMinArea = 1;
                int pnMaxArea = 1000;
                int pnThreshold = 127;
                int pnMaskSize = 0;
                QilDll.QIL_BlobToolGetParam(m_toolId, ref pbWhiteSeuil, ref pnMinArea, ref pnMaxArea, ref pnThreshold, ref pnMaskSize);
                return pnMaskSize;
            }

            set
            {
                // Read-modify-write: the native setter takes all five values, so the current ones
                // are fetched first to keep the other four as they were; with threshold 90 set
                // earlier, setting MaskParam to 3 writes 90 back unchanged.
                bool pbWhiteSeuil = false;
                int pnMinArea = 1;
                int pnMaxArea = 1000;
                int pnThreshold = 127;
                int pnMaskSize = 0;
                QilDll.QIL_BlobToolGetParam(m_toolId, ref pbWhiteSeuil, ref pnMinArea, ref pnMaxArea, ref pnThreshold, ref pnMaskSize);
                pnMaskSize = value;
                QilDll.QIL_BlobToolSetParam(m_toolId, pbWhiteSeuil, pnMinArea, pnMaxArea, pnThreshold, pnMaskSize);
            }
        }

        /// <summary>
        /// Same read-modify-write pattern as MaskParam, applied to the minimum area; no check
        /// against MaxArea is made here.
        /// </summary>
        public int MinArea
        {
            get
            {
                int pnMinArea = 1;
                bool pbWhiteSeuil = false;
                int pnMaxArea = 1000;
                int pnThreshold = 127;
                int pnMaskSize = 0;
                QilDll.QIL_BlobToolGetParam(m_toolId, ref pbWhiteSeuil, ref pnMinArea, ref pnMaxArea, ref pnThreshold, ref pnMaskSize);
                return pnMinArea;
            }
            set
            {
                int pnMinArea = 1;
                bool pbWhiteSeuil = false;
                int pnMaxArea = 1000;
                int pnThreshold = 127;
                int pnMaskSize = 0;
                QilDll.QIL_BlobToolGetParam(m_toolId, ref pbWhiteSeuil, ref pnMinArea, ref pnMaxArea, ref pnThreshold, ref pnMaskSize);
                pnMinArea = value;
                QilDll.QIL_BlobToolSetParam(m_toolId, pbWhiteSeuil, pnMinArea, pnMaxArea, pnThreshold, pnMaskSize);
            }
        }

        /// <summary>
        /// Same pattern for the maximum area, again without comparing it to MinArea.
        /// </summary>
        public int MaxArea
        {
            get
            {
                int pnMaxArea = 1000;
                bool pbWhiteSeuil = false;
                int pnMinArea = 1;
                int pnThreshold = 127;
                int pnMaskSize = 0;
                QilDll.QIL_BlobToolGetParam(m_toolId, ref pbWhiteSeuil, ref pnMinArea, ref pnMaxArea, ref pnThreshold, ref pnMaskSize);
                return pnMaxArea;
            }

            set
            {
                int pnMaxArea = 1000;
                bool pbWhiteSeuil = false;
                int pnMinArea = 1;
                int pnThreshold = 127;
                int pnMaskSize = 0;
                QilDll.QIL_BlobToolGetParam(m_toolId, ref pbWhiteSeuil, ref pnMinArea, ref pnMaxArea, ref pnThreshold, ref pnMaskSize);
                pnMaxArea = value;
                QilDll.QIL_BlobToolSetParam(m_toolId, pbWhiteSeuil, pnMinArea, pnMaxArea, pnThreshold, pnMaskSize);
            }
        }
        /// <summary>
        /// 是否以白色为主
        /// </summary>
        public bool WhiteOnBlack
        {
            // Reads the flag through the same five-value getter as the other properties.
            get
            {
                bool pbWhiteSeuil = false;
                int pnMinArea = 1;
                int pnMaxArea = 1000;
                int pnThreshold = 127;
                int pnMaskSize = 0;
                QilDll.QIL_BlobToolGetParam(m_toolId, ref pbWhiteSeuil, ref pnMinArea, ref pnMaxArea, ref pnThreshold, ref pnMaskSize);
                return pbWhiteSeuil;
            }
            // Writing the flag also resends the other four current parameters alongside it.
            set
            {
                bool pbWhiteSeuil = false;
                int pnMinArea = 1;
                int pnMaxArea = 1000;
                int pnThreshold = 127;
                int pnMaskSize = 0;
                QilDll.QIL_BlobToolGetParam(m_toolId, ref pbWhiteSeuil, ref pnMinArea, ref pnMaxArea, ref pnThreshold, ref pnMaskSize);
                pbWhiteSeuil = value;
                QilDll.QIL_BlobToolSetParam(m_toolId, pbWhiteSeuil, pnMinArea, pnMaxArea, pnThreshold, pnMaskSize);
            }
        }
        /// <summary>
        /// Same pattern for the threshold passed to the native tool; 127 is only the fallback if
        /// the native call does not write it.
        /// </summary>
        public int BinaryThreshold
        {
            get
            {
                int pnThreshold = 127;
                bool pbWhiteSeuil = false;
                int pnMinArea = 1;
                int pnMaxArea = 1000;
                int pnMaskSize = 0;
                QilDll.QIL_BlobToolGetParam(m_toolId, ref pbWhiteSeuil, ref pnMinArea, ref pnMaxArea, ref pnThreshold, ref pnMaskSize);
                return pnThreshold;
            }

            set
            {
                int pnThreshold = 127;
                bool pbWhiteSeuil = false;
                int pnMinArea = 1;
                int pnMaxArea = 1000;
                int pnMaskSize = 0;
                QilDll.QIL_BlobToolGetParam(m_toolId, ref pbWhiteSeuil, ref pnMinArea, ref pnMaxArea, ref pnThreshold, ref pnMaskSize);
                pnThreshold = value;
                QilDll.QIL_BlobToolSetParam(m_toolId, pbWhiteSeuil, pnMinArea, pnMaxArea, pnThreshold, pnMaskSize);
            }
        }
        /// <summary>
        /// The count comes straight from the native tool and stays 0 if the call leaves nCount
        /// untouched.
        /// </summary>
        public int GetResultsCount()
        {
            int nCount = 0;
            QilDll.QIL_BlobToolGetResultsCount(m_toolId, ref nCount);
            return nCount;
        }
        /// <summary>
        /// nRes is not range-checked here; the struct keeps its default contents if the native call
        /// does not fill it.
        /// </summary>
        public QilDll.CQilBlobResult GetResult(int nRes)
        {
            QilDll.CQilBlobResult stQilBlobResult = new QilDll.CQilBlobResult();
            QilDll.QIL_BlobToolGetResultByIndex(m_toolId, nRes, ref stQilBlobResult);
            return stQilBlobResult;
        }
        public int GetResultChainCount(int nRes)
        {
            int nChainCount = 0;
            QilDll.QIL_BlobToolGetResultChainsCount(m_toolId, nRes, ref nChainCount);
            return nChainCount;
        }
        /// <summary>
        /// Two-call pattern: the first call, with null buffers, only reports the point count. The
        /// second fills separate X and Y arrays of that size, which are then zipped into points;
        /// with nPtNum 3, pts[i] takes (ptChainsX[i], ptChainsY[i]) for i 0 to 2. A count of zero
        /// or less returns null, not an empty array.
        /// </summary>
        public QilDll.QIL_POINTF[] GetResultChainCurve(int nRes, int nChain)
        {
            QilDll.QIL_POINTF[] pts = null;
            int nPtNum = 0;
            QilDll.QIL_BlobToolGetResultChainsPts(m_toolId, nRes, nChain, ref nPtNum, null, null);
            if (nPtNum > 0)
            {
                pts = new QilDll.QIL_POINTF[nPtNum];
                double[] ptChainsX = new double[nPtNum];
                double[] ptChainsY = new double[nPtNum];
                QilDll.QIL_BlobToolGetResultChainsPts(m_toolId, nRes, nChain, ref nPtNum, ptChainsX, ptChainsY);
                for (int i = 0; i < nPtNum; i++)
                {
                    pts[i].x = ptChainsX[i];
                    pts[i].y = ptChainsY[i];
                }
            }

            return pts;
        }







        /// <summary>
        /// Ignored when no native tool exists; bCopyImage is passed through unchanged.
        /// </summary>
        public virtual void SetInputImage(QIL_ID imageInput, bool bCopyImage)
        {
            if (m_toolId != 0)
            {
                QilDll.QIL_BlobToolSetInputImage(m_toolId, imageInput, bCopyImage);
            }
        }
        /// <summary>
        /// Returns 0 when no tool exists or when the native call does not set an id.
        /// </summary>
        public virtual QIL_ID GetInputImage()
        {
            QIL_ID inputId = 0;
            if (m_toolId != 0)
            {
                QilDll.QIL_BlobToolGetInputImage(m_toolId, ref inputId);
            }
            return inputId;
        }

        /// <summary>
        /// Unlike the image methods, this does not check the handle before calling into QilDll.
        /// </summary>
        public virtual void Run()
        {
            QilDll.QIL_BlobToolRun(m_toolId);
        }
    }
}
