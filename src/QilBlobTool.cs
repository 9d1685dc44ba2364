using System;
using System.Runtime.CompilerServices;

namespace PelviLio
{
    public class QilBlobTool : IDisposable
    {
        private QIL_ID m_toolId = 0;
        public QilBlobTool()
        {
            if (QilDll.IsEnable())
            {
                QilDll.QIL_CreateBlobTool(ref m_toolId);
            }
        }
        public  void Dispose()
        {
            if (QilDll.IsEnable())
            {
                if ((long)m_toolId != 0)
                {
                    QilDll.QIL_FreeBlobTool(m_toolId);
                    m_toolId = 0;
                }
            }
        }
       ~QilBlobTool()
        {
            if ((long)m_toolId != 0)
            {
                QilDll.QIL_FreeBlobTool(m_toolId);
                m_toolId = 0;
            }
        }

        public int MaskParam
        {

            get
            {
                bool pbWhiteSeuil = false;
                int pnMinArea = 1;
                int pnMaxArea = 0x3e8;
                int pnThreshold = 0x7f;
                int pnMaskSize = 0;
                QilDll.QIL_BlobToolGetParam(this.m_toolId, ref pbWhiteSeuil, ref pnMinArea, ref pnMaxArea, ref pnThreshold, ref pnMaskSize);
                return pnMaskSize;
            }

            set
            {
                bool pbWhiteSeuil = false;
                int pnMinArea = 1;
                int pnMaxArea = 0x3e8;
                int pnThreshold = 0x7f;
                int pnMaskSize = 0;
                QilDll.QIL_BlobToolGetParam(this.m_toolId, ref pbWhiteSeuil, ref pnMinArea, ref pnMaxArea, ref pnThreshold, ref pnMaskSize);
                pnMaskSize = value;
                QilDll.QIL_BlobToolSetParam(this.m_toolId, pbWhiteSeuil, pnMinArea, pnMaxArea, pnThreshold, pnMaskSize);
            }
        }

        public int MinArea
        {
            get
            {
                int pnMinArea = 1;
                bool pbWhiteSeuil = false;
                int pnMaxArea = 0x3e8;
                int pnThreshold = 0x7f;
                int pnMaskSize = 0;
                QilDll.QIL_BlobToolGetParam(this.m_toolId, ref pbWhiteSeuil, ref pnMinArea, ref pnMaxArea, ref pnThreshold, ref pnMaskSize);
                return pnMinArea;
            }
            set
            {
                int pnMinArea = 1;
                bool pbWhiteSeuil = false;
                int pnMaxArea = 0x3e8;
                int pnThreshold = 0x7f;
                int pnMaskSize = 0;
                QilDll.QIL_BlobToolGetParam(this.m_toolId, ref pbWhiteSeuil, ref pnMinArea, ref pnMaxArea, ref pnThreshold, ref pnMaskSize);
                pnMinArea = value;
                QilDll.QIL_BlobToolSetParam(this.m_toolId, pbWhiteSeuil, pnMinArea, pnMaxArea, pnThreshold, pnMaskSize);
            }
        }

        public int MaxArea
        {
            get
            {
                int pnMaxArea = 0x3e8;
                bool pbWhiteSeuil = false;
                int pnMinArea = 1;
                int pnThreshold = 0x7f;
                int pnMaskSize = 0;
                QilDll.QIL_BlobToolGetParam(this.m_toolId, ref pbWhiteSeuil, ref pnMinArea, ref pnMaxArea, ref pnThreshold, ref pnMaskSize);
                return pnMaxArea;
            }

            set
            {
                int pnMaxArea = 0x3e8;
                bool pbWhiteSeuil = false;
                int pnMinArea = 1;
                int pnThreshold = 0x7f;
                int pnMaskSize = 0;
                QilDll.QIL_BlobToolGetParam(this.m_toolId, ref pbWhiteSeuil, ref pnMinArea, ref pnMaxArea, ref pnThreshold, ref pnMaskSize);
                pnMaxArea = value;
                QilDll.QIL_BlobToolSetParam(this.m_toolId, pbWhiteSeuil, pnMinArea, pnMaxArea, pnThreshold, pnMaskSize);
            }
        }
        /// <summary>
        /// 是否以白色为主
        /// </summary>
        public bool WhiteOnBlack
        {
            get
            {
                bool pbWhiteSeuil = false;
                int pnMinArea = 1;
                int pnMaxArea = 0x3e8;
                int pnThreshold = 0x7f;
                int pnMaskSize = 0;
                QilDll.QIL_BlobToolGetParam(this.m_toolId, ref pbWhiteSeuil, ref pnMinArea, ref pnMaxArea, ref pnThreshold, ref pnMaskSize);
                return pbWhiteSeuil;
            }
            set
            {
                bool pbWhiteSeuil = false;
                int pnMinArea = 1;
                int pnMaxArea = 0x3e8;
                int pnThreshold = 0x7f;
                int pnMaskSize = 0;
                QilDll.QIL_BlobToolGetParam(this.m_toolId, ref pbWhiteSeuil, ref pnMinArea, ref pnMaxArea, ref pnThreshold, ref pnMaskSize);
                pbWhiteSeuil = value;
                QilDll.QIL_BlobToolSetParam(this.m_toolId, pbWhiteSeuil, pnMinArea, pnMaxArea, pnThreshold, pnMaskSize);
            }
        }
        public int BinaryThreshold
        {
            get
            {
                int pnThreshold = 0x7f;
                bool pbWhiteSeuil = false;
                int pnMinArea = 1;
                int pnMaxArea = 0x3e8;
                int pnMaskSize = 0;
                QilDll.QIL_BlobToolGetParam(this.m_toolId, ref pbWhiteSeuil, ref pnMinArea, ref pnMaxArea, ref pnThreshold, ref pnMaskSize);
                return pnThreshold;
            }

            set
            {
                int pnThreshold = 0x7f;
                bool pbWhiteSeuil = false;
                int pnMinArea = 1;
                int pnMaxArea = 0x3e8;
                int pnMaskSize = 0;
                QilDll.QIL_BlobToolGetParam(this.m_toolId, ref pbWhiteSeuil, ref pnMinArea, ref pnMaxArea, ref pnThreshold, ref pnMaskSize);
                pnThreshold = value;
                QilDll.QIL_BlobToolSetParam(this.m_toolId, pbWhiteSeuil, pnMinArea, pnMaxArea, pnThreshold, pnMaskSize);
            }
        }
        public int GetResultsCount()
        {
            int get_count = 0;
            QilDll.QIL_BlobToolGetResultsCount(this.m_toolId, ref get_count);
            return get_count;
        }
        public QilDll.CQilBlobResult GetResult(int nRes)
        {
            QilDll.CQilBlobResult QilBlobResult = new QilDll.CQilBlobResult();
            QilDll.QIL_BlobToolGetResultByIndex(this.m_toolId, nRes, ref QilBlobResult);
            return QilBlobResult;
        }
        public int GetResultChainCount(int nRes)
        {
            int num = 0;
            QilDll.QIL_BlobToolGetResultChainsCount(this.m_toolId, nRes, ref num);
            return num;
        }
        public QilDll.QIL_POINTF[] GetResultChainCurve(int nRes, int nChain)
        {
            QilDll.QIL_POINTF[] array = null;
            int num = 0;
            QilDll.QIL_BlobToolGetResultChainsPts(this.m_toolId, nRes, nChain, ref num, null, null);
            if (num > 0)
            {
                array = new QilDll.QIL_POINTF[num];
                double[] array2 = new double[num];
                double[] array3 = new double[num];
                QilDll.QIL_BlobToolGetResultChainsPts(this.m_toolId, nRes, nChain, ref num, array2, array3);
                for (int i = 0; i < num; i++)
                {
                    array[i].x = array2[i];
                    array[i].y = array3[i];
                }
            }

            return array;
        }







        public virtual void SetInputImage(QIL_ID imageInput, bool bCopyImage)
        {
            if ((long)m_toolId != 0)
            {
                QilDll.QIL_BlobToolSetInputImage(m_toolId, imageInput, bCopyImage);
            }
        }
        public virtual QIL_ID GetInputImage()
        {
            QIL_ID idout = 0;
            if ((long)m_toolId != 0)
            {
                QilDll.QIL_BlobToolGetInputImage(m_toolId, ref idout);
            }
            return idout;
        }

        public virtual void Run()
        {
            QilDll.QIL_BlobToolRun(m_toolId);
        }
    }
}
