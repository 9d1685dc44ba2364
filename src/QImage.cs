/*
 * Wraps an image handle of the QilDll library; Width, Height and BitCount ask the library on each
 * access. The byte-array constructor pads each row to a multiple of four bytes before
 * QIL_CreateImage, and ArrayBits reverses this, using the library's scan width to skip the
 * padding.
 */
using System;

namespace PelviLio
{
    /// <summary>
    /// QIL图像的封装
    /// </summary>
    public class QImage
    {
        public QIL_ID ID { get; private set; }

        public QImage(QIL_ID id)
        {
            ID = id;
        }

        /// <summary>
        /// 由紧密排列的像素(每行width*bitCount/8字节)建立图像
        /// </summary>
        public QImage(int width, int height, int bitCount, byte[] bits)
        {
            int nLine = width * bitCount / 8;
            // Rounds the row length up to a multiple of four: width 101 at 8 bits gives nLine 101
            // and nScan 104, and width 10 at 24 bits gives 30 and 32.
            int nScan = (nLine + 3) & ~3;
            byte[] buf = new byte[nScan * height];
            for (int y = 0; y < height; y++)
            {
                // bits must hold at least nLine × height bytes; the padding bytes in buf stay
                // zero.
                Array.Copy(bits, y * nLine, buf, y * nScan, nLine);
            }
            QIL_ID id = new QIL_ID();
            QilDll.QIL_CreateImage(width, height, bitCount, buf, ref id);
            ID = id;
        }

        public int Width
        {
            get { return QilDll.QIL_GetImageWidth(ID); }
        }

        public int Height
        {
            get { return QilDll.QIL_GetImageHeight(ID); }
        }

        public int BitCount
        {
            get { return QilDll.QIL_GetImageBitCount(ID); }
        }

        public QImage GetCopy()
        {
            QIL_ID id = new QIL_ID();
            // The library fills a new handle, which the returned QImage wraps.
            QilDll.QIL_GetImageCopy(ID, ref id);
            return new QImage(id);
        }

        /// <summary>
        /// 像素 [行(y), 列(x*每像素字节数)]
        /// </summary>
        public byte[,] ArrayBits
        {
            get
            {
                int nW = Width * BitCount / 8;
                int nH = Height;
                int nScan = QilDll.QIL_GetImageScanWidth(ID);
                byte[] buf = QilDll.QIL_GetImageBitsBuf(ID);
                byte[,] bits = new byte[nH, nW];
                for (int y = 0; y < nH; y++)
                {
                    for (int x = 0; x < nW; x++)
                    {
                        // Each row starts at y × nScan, so the padding at the end of each row is
                        // left out.
                        bits[y, x] = buf[y * nScan + x];
                    }
                }
                return bits;
            }
        }
    }
}
