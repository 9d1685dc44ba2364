/*
 * Wraps a native imaging library, called through QilDll on QIL_ID handles, with static helpers for
 * loading, blending, grey remapping, morphology, sharpness scoring, circle and cross location,
 * Hough line marking and JPEG export. Most helpers read an image's width, height, bit count and
 * raw byte buffer from the library. They process the bytes in managed arrays and hand the result
 * back to the library as a newly created handle. Buffers are row-major, and their scan width can
 * exceed the width, so GetImage2D and GetImage1D convert to and from [x, y] arrays for the
 * neighbourhood filters. The class holds no state, but some helpers change or free the handles
 * passed to them.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
namespace PelviLio.Extend_Evnora
{
    /// <summary>
    /// All members are static and the class has no fields, so the public constructor creates an
    /// empty instance with nothing to set up.
    /// </summary>
    public class WImage
    {
        /// <summary>
        /// Fills the three reference arguments with fixed name, version and editor strings,
        /// overwriting whatever the caller passed in.
        /// </summary>
        public static void GetInfo(ref string Name, ref string Vsersion, ref string Editer)
        {
            Name = "WImage";
            Vsersion = "20201202";
            Editer = "ImageDev";
        }
        /// <summary>
        /// 将一维图像数据转为二维数组[x,y]
        /// </summary>
        private static byte[,] GetImage2D(byte[] SourceData, int Width, int ScanWidth, int Height)
        {
            // Copies an image buffer into a [x, y] array and drops the padding bytes at the end of
            // each row. Pixel (x, y) sits at y * ScanWidth + x, so with Width 5 and ScanWidth 8,
            // pixel (3, 2) is read from index 19. The source must hold at least (Height - 1) *
            // ScanWidth + Width bytes, and only one byte per pixel is read, which fits 8-bit
            // images.
            byte[,] PixData = new byte[Width, Height];
            for (int PixCy = 0; PixCy < Height; PixCy++)
            {
                for (int PixCx = 0; PixCx < Width; PixCx++)
                {
                    PixData[PixCx, PixCy] = SourceData[PixCy * ScanWidth + PixCx];
                }
            }
            return PixData;
        }
        private static byte[] GetImage1D(byte[,] SourceData, int Width, int ScanWidth, int Height)
        {
            // Reverses GetImage2D. The output is sized Height * ScanWidth, so the library gets its
            // full padded layout back. The loop only writes columns below Width, so the padding
            // bytes in each row stay zero.
            byte[] PixData = new byte[Height * ScanWidth];
            for (int PixCy = 0; PixCy < Height; PixCy++)
            {
                for (int PixCx = 0; PixCx < Width; PixCx++)
                {
                    PixData[PixCy * ScanWidth + PixCx] = SourceData[PixCx, PixCy];
                }
            }
            return PixData;
        }

        /// <param name="OffSet">  -127 ~ +127  , 灰度偏移</param>
        /// <param name="Limit"> 缩放除数, 绝对值小于1时取±1</param>
        private static byte[] GetLimitGreyMap(double OffSet, double Limit)
        {
            // Clamps the divisor away from zero: a value between -1 and 1 becomes -1 if negative
            // and 1 otherwise, so 0 and 0.5 both become 1 and -0.3 becomes -1. A negative divisor
            // flips the slope, so the table turns dark into light.
            if (Limit < 0)
            {
                if (Limit > -1) Limit = -1;
            }
            else
            {
                if (Limit < 1) Limit = 1;
            }
            double[] CalData = new double[256];
            for (int ix = 0; ix < 256; ix++)
            {
                // Shifts by OffSet and stretches grey around the mid value 127 with a slope of 510
                // / Limit. With OffSet 0 and Limit 255 each entry is 2 * ix - 127, so 127 stays
                // 127, 50 gives -27 and 200 gives 273 before clamping. With OffSet 0 and Limit 510
                // the values come out unchanged.
                CalData[ix] = (ix + OffSet - 127) * 255 / Limit * 2 + 127;
            }
            byte[] MapData = new byte[256];
            // Clamps each computed value into 0..255; the cast in the last branch truncates toward
            // zero, so 126.9 becomes 126.
            for (int j = 0; j < 256; j++)
            {
                if (CalData[j] < 0)
                {
                    MapData[j] = 0;
                }
                else if (CalData[j] > 255)
                {
                    MapData[j] = 255;
                }
                else
                {
                    MapData[j] = (Byte)CalData[j];
                }
            }
            return MapData;
        }

        /// <param name="PartA">主体部分</param>
        /// <param name="PartB">叠加部分</param>
        /// <returns>if(A > 128) S = 255 - ((255-A) * (255-B)) / 128; else S = A*B/128</returns>
        private static byte[] GetCompoundMap(byte[] PartA, byte[] PartB)
        {
            // Applies an overlay blend byte by byte. PartB is indexed by the same positions, so it
            // must be at least as long as PartA. At or below 128 the base multiplies: A = 100 and
            // B = 200 give 100 * 200 / 128 = 156.25, stored as 156. Above 128 it screens from
            // white: A = 200 and B = 100 give 255 - (int)(55 * 155 / 128) = 255 - 66 = 189. An A
            // of exactly 128 takes the multiply branch, and both branches stay within 0..255.
            byte[] MapData = new byte[PartA.Length];
            for (int j = 0; j < MapData.Length; j++)
            {
                double l1;
                int S = 0;
                if (PartA[j] <= 128)
                {
                    l1 = PartA[j] * PartB[j] / 128.0;
                    S = (int)(l1);
                }
                else
                {
                    l1 = (255 - PartA[j]);
                    l1 = l1 * (255 - PartB[j]);
                    l1 = l1 / 128;
                    S = 255 - (int)l1;
                }
                MapData[j] = (byte)S;
            }
            return MapData;
        }
        /// <summary>
        /// Blends SourceImage over the top-left corner of BackgroundImage with GetCompoundMap. The
        /// result is a new image with the source's size and bit depth, returned in CompoundImage.
        /// strErr is set on every path: to a reason on an early failure, or to the library's create
        /// status text, which is also written on success.
        /// </summary>
        public static bool GetCompoundImage(QIL_ID SourceImage, QIL_ID BackgroundImage, ref QIL_ID CompoundImage, ref string strErr)
        {

            int SourceWidth = QilDll.QIL_GetImageWidth(SourceImage);
            int SourceHeight = QilDll.QIL_GetImageHeight(SourceImage);
            int SourceBitcount = QilDll.QIL_GetImageBitCount(SourceImage);
            int BackgroundWidth = QilDll.QIL_GetImageWidth(BackgroundImage);
            int BackgroundHeight = QilDll.QIL_GetImageHeight(BackgroundImage);
            int BackgroundBitCount = QilDll.QIL_GetImageBitCount(BackgroundImage);
            QIL_ID nTempImageId1 = (QIL_ID)0;
            // When the bit depths differ, the background is converted into a temporary 8-bit grey
            // copy, but only if the source is 8-bit; any other mismatch is rejected. When the
            // depths match, nTempImageId1 stays 0 and the background itself is cropped below.
            if (BackgroundBitCount != SourceBitcount)
            {
                if (SourceBitcount == 8)
                {
                    QilDll.QIL_CetImageCopyTo8Grey(ref nTempImageId1, BackgroundImage);
                }
                else
                {
                    strErr = "ImageBitCount Different";
                    return false;
                }
            }

            // The blend region is cut from the background's top-left corner, so the background
            // must be at least as large as the source in both directions. Any temporary grey copy
            // is released before the early return.
            if (BackgroundWidth < SourceWidth)
            {
                QilDll.QIL_FreeImage(nTempImageId1);
                strErr = "ImageWidth Different";
                return false;
            }
            if (BackgroundHeight < SourceHeight)
            {
                QilDll.QIL_FreeImage(nTempImageId1);
                strErr = "ImageHeight Different";
                return false;
            }
            QIL_ID nTempImageId2 = (QIL_ID)0;

            // The crop rectangle is the source's own size anchored at (0, 0). The cropped
            // background therefore matches the source in width, height and bit depth, which lets
            // GetCompoundMap pair their bytes by index.
            QilDll.QIL_RECT RectOriginal = new QilDll.QIL_RECT();
            RectOriginal.x = 0;
            RectOriginal.y = 0;
            RectOriginal.w = SourceWidth;
            RectOriginal.h = SourceHeight;
            // Crops the grey copy if one was made and frees it at once; otherwise the caller's
            // background is cropped directly and left untouched.
            if (nTempImageId1 != (QIL_ID)0)
            {
                QilDll.QIL_GetSubImage(ref nTempImageId2, nTempImageId1, RectOriginal);
                QilDll.QIL_FreeImage(nTempImageId1);
            }
            else
            {
                QilDll.QIL_GetSubImage(ref nTempImageId2, BackgroundImage, RectOriginal);
            }

            // Both buffers are read before the cropped handle is freed, so nothing after this
            // point touches the temporary image.
            byte[] PartA = QilDll.QIL_GetImageBitsBuf(SourceImage);
            byte[] PartB = QilDll.QIL_GetImageBitsBuf(nTempImageId2);
            QilDll.QIL_FreeImage(nTempImageId2);

            byte[] PartC = GetCompoundMap(PartA, PartB);

            // Wraps the blended bytes in a new image with the source's dimensions and bit depth;
            // this call's status alone decides the return value.
            QilDll.QIL_ERR errCreate = QilDll.QIL_CreateImage(SourceWidth, SourceHeight, SourceBitcount, PartC, ref CompoundImage);
            strErr = errCreate.ToString();
            return errCreate == QilDll.QIL_ERR.Q_ERR_SUCCESS;
        }
        /// <summary>
        /// Loads an image file into a new library image and stores its handle in ImageId only on
        /// success; every false return leaves ImageId untouched. A missing file or a name without
        /// an extension returns false.
        /// </summary>
        public static bool GetImageFromFile(string strFileName, ref QIL_ID ImageId)
        {
            QIL_ID nDstImageId = (QIL_ID)0;

            if (!File.Exists(strFileName)) return false;
            string tempT = System.IO.Path.GetExtension(strFileName);
            tempT = tempT.ToUpper();
            if (tempT == null || tempT.Length <= 0) return false;
            // The extension was upper-cased, so .bmp files in any letter case are loaded by the
            // library directly; every other extension goes through GDI+.
            if (tempT == ".BMP")
            {
                QilDll.QIL_ERR errCreateBmp = QilDll.QIL_CreateImageFromFile(strFileName, ref nDstImageId);
                if (errCreateBmp != QilDll.QIL_ERR.Q_ERR_SUCCESS) return false;
            }
            else
            {
                // GDI+ decodes any format it supports; a file it cannot read throws, and this
                // method does not catch the exception.
                Bitmap tBitmap = new Bitmap(strFileName);
                if (tBitmap == null) return false;
                int tBitCount = 0;

                // Maps the decoded pixel format to a bit count. Formats not listed, such as 48- or
                // 64-bit ones, leave 0, and the method disposes the bitmap and returns false.
                switch (tBitmap.PixelFormat)
                {
                    case PixelFormat.Format1bppIndexed: tBitCount = 1; break;
                    case PixelFormat.Format4bppIndexed: tBitCount = 4; break;
                    case PixelFormat.Format8bppIndexed: tBitCount = 8; break;
                    case PixelFormat.Format16bppRgb555:
                    case PixelFormat.Format16bppRgb565:
                    case PixelFormat.Format16bppArgb1555:
                    case PixelFormat.Format16bppGrayScale:
                        tBitCount = 16; break;
                    case PixelFormat.Format24bppRgb: tBitCount = 24; break;
                    case PixelFormat.Format32bppRgb:
                    case PixelFormat.Format32bppPArgb:
                    case PixelFormat.Format32bppArgb:
                    case PixelFormat.Canonical:
                        tBitCount = 32; break;
                }
                if (tBitCount == 0) { tBitmap.Dispose(); return false; }
                // Picks the pixel layout to request from LockBits for each bit count, and GDI+
                // converts to it while copying. Every 16-bit variant is read as RGB555 and every
                // 32-bit variant as 32bppRgb, whatever the file held.
                PixelFormat DstFormt = PixelFormat.Format8bppIndexed;
                switch (tBitCount)
                {
                    case 1: DstFormt = PixelFormat.Format1bppIndexed; break;
                    case 4: DstFormt = PixelFormat.Format4bppIndexed; break;
                    case 8: DstFormt = PixelFormat.Format8bppIndexed; break;
                    case 16: DstFormt = PixelFormat.Format16bppRgb555; break;
                    case 24: DstFormt = PixelFormat.Format24bppRgb; break;
                    default: DstFormt = PixelFormat.Format32bppRgb; break;
                }
                byte[] _Imagebytes = null;
                // Locks the whole bitmap read-only and copies Height * Stride bytes, so the buffer
                // keeps each row's padding exactly as GDI+ laid it out.
                BitmapData _pBitmapInfo = tBitmap.LockBits(new Rectangle(0, 0, tBitmap.Width, tBitmap.Height), ImageLockMode.ReadOnly, DstFormt);
                _Imagebytes = new byte[_pBitmapInfo.Height * _pBitmapInfo.Stride];
                System.Runtime.InteropServices.Marshal.Copy(_pBitmapInfo.Scan0, _Imagebytes, 0, _pBitmapInfo.Height * _pBitmapInfo.Stride);
                tBitmap.UnlockBits(_pBitmapInfo);
                // Creates the library image from the copied bytes with the bit count chosen above,
                // before the bitmap is disposed.
                QilDll.QIL_ERR errCreateBmp = QilDll.QIL_CreateImage(tBitmap.Width, tBitmap.Height, tBitCount, _Imagebytes, ref nDstImageId);
                tBitmap.Dispose();
                if (errCreateBmp != QilDll.QIL_ERR.Q_ERR_SUCCESS) return false;
            }
            ImageId = nDstImageId;
            return true;
        }

        /// <summary>
        /// Remaps every byte of the source buffer through the table from GetLimitGreyMap and
        /// creates a new image of the same size and bit depth. For multi-byte pixels each channel
        /// byte goes through the same table on its own, and padding bytes are remapped too. The
        /// caller owns the returned handle.
        /// </summary>
        public static QIL_ID GetScaleGreyImage(QIL_ID SourceImage, int OffSet, double Limit)
        {
           
            QIL_ID tTempImage = (QIL_ID)0;
            int Width = QilDll.QIL_GetImageWidth(SourceImage);
            int Height = QilDll.QIL_GetImageHeight(SourceImage);
            int Bitcount = QilDll.QIL_GetImageBitCount(SourceImage);
            byte[] src_buff = QilDll.QIL_GetImageBitsBuf(SourceImage);
            byte[] dst_buff = new byte[src_buff.Length];
            // OffSet is an int here, while the table takes a double. With OffSet 20 and Limit 255,
            // grey 100 maps to (100 + 20 - 127) * 2 + 127 = 113.
            byte[] tMap = GetLimitGreyMap(OffSet, Limit);
            for (int k = 0; k < src_buff.Length; k++)
            {
                dst_buff[k] = tMap[src_buff[k]];
            }
            QilDll.QIL_CreateImage(Width, Height, Bitcount, dst_buff, ref tTempImage);
            return tTempImage;
        }

        /// <summary>
        /// Runs the managed neighbourhood filters on an 8-bit copy of the source and returns the
        /// result as a new 8-bit image. Modes 0 and 10 shrink bright areas, 1 and 11 grow them, 2
        /// and 12 shrink then grow, and 3 and 13 grow then shrink, each for Times passes. Modes 0
        /// to 3 use ChangLimitData and 10 to 13 use the threshold-based ChangLimitDataEasy. Any
        /// other Mode, or a Times of 0 or less, returns the copy's pixels unchanged apart from row
        /// padding.
        /// </summary>
        public static QIL_ID GetImageDilateAndErode(QIL_ID SourceImage, int Mode, int Times)
        {
            QIL_ID tTempImage = (QIL_ID)0;
            QilDll.QIL_GetImageCopy(SourceImage, ref tTempImage);
            // The conversion happens on the copy, so the caller's image keeps its bit depth; the
            // one-byte-per-pixel loops below need an 8-bit buffer.
            if (QilDll.QIL_GetImageBitCount(tTempImage) != 8) QilDll.QIL_CetImageCopyTo8Grey(ref tTempImage, tTempImage);
            int Width = QilDll.QIL_GetImageWidth(tTempImage);
            int Height = QilDll.QIL_GetImageHeight(tTempImage);
            int ScanWidth = QilDll.QIL_GetImageScanWidth(tTempImage);
            byte[] src_buff = QilDll.QIL_GetImageBitsBuf(tTempImage);//byte array object
            // Every pass reads and writes this [x, y] array; the padded buffer is rebuilt from it
            // only once, after all passes.
            byte[,] SourceData = GetImage2D(src_buff, Width, ScanWidth, Height);
            if (Mode == 0)
            {
                for (int t = 0; t < Times; t++)
                {
                    SourceData = ChangLimitData(SourceData, true, true);
                }
            }
            if (Mode == 1)
            {
                for (int t = 0; t < Times; t++)
                {
                    SourceData = ChangLimitData(SourceData, true, false);
                }
            }
            if (Mode == 2)
            {
                for (int t = 0; t < Times; t++)
                {
                    SourceData = ChangLimitData(SourceData, true, true);
                }
                for (int t = 0; t < Times; t++)
                {
                    SourceData = ChangLimitData(SourceData, true, false);
                }
            }
            if (Mode == 3)
            {
                for (int t = 0; t < Times; t++)
                {
                    SourceData = ChangLimitData(SourceData, true, false);
                }
                for (int t = 0; t < Times; t++)
                {
                    SourceData = ChangLimitData(SourceData, true, true);
                }
            }

            if (Mode == 10)
            {
                for (int t = 0; t < Times; t++)
                {
                    SourceData = ChangLimitDataEasy(SourceData, true, true,127);
                }
            }
            if (Mode == 11)
            {
                for (int t = 0; t < Times; t++)
                {
                    SourceData = ChangLimitDataEasy(SourceData, true, false,127);
                }
            }
            if (Mode == 12)
            {
                for (int t = 0; t < Times; t++)
                {
                    SourceData = ChangLimitDataEasy(SourceData, true, true,127);
                }
                for (int t = 0; t < Times; t++)
                {
                    SourceData = ChangLimitDataEasy(SourceData, true, false,127);
                }
            }
            if (Mode == 13)
            {
                for (int t = 0; t < Times; t++)
                {
                    SourceData = ChangLimitDataEasy(SourceData, true, false, 127);
                }
                for (int t = 0; t < Times; t++)
                {
                    SourceData = ChangLimitDataEasy(SourceData, true, true, 127);
                }
            }


            // Rebuilds the padded buffer; CreateImage then stores a new handle in tTempImage,
            // which is what the caller receives.
            src_buff = GetImage1D(SourceData, Width, ScanWidth, Height);
            QilDll.QIL_CreateImage(Width, Height, 8, src_buff, ref tTempImage);
            return tTempImage;

        }
        /// <summary>
        /// Runs one pass of an 8-neighbour minimum (ChangeBig true) or maximum (false) over a 3x3
        /// window. Reads come from SourceData and writes go to the clone, so a change at one pixel
        /// cannot spread further in the same pass, and one pass moves an edge by at most one pixel.
        /// With CheckEdge false the outermost rows and columns are skipped and keep their copied
        /// values. With true they are processed, and the bounds tests leave out neighbours outside
        /// the image.
        /// </summary>
        private static byte[,] ChangLimitData(byte[,] SourceData, bool CheckEdge, bool ChangeBig)
        {
            int Width = SourceData.GetLength(0);
            int Height = SourceData.GetLength(1);
            int X1;
            int Y1;
            int X2;
            int Y2;
            byte[,] OData = (byte[,])SourceData.Clone();
            if (CheckEdge)
            {
                X1 = 0;
                Y1 = 0;
                X2 = Width - 1;
                Y2 = Height - 1;
            }
            else
            {
                X1 = 1;
                Y1 = 1;
                X2 = Width - 2;
                Y2 = Height - 2;
            }
            byte NowValue;
            for (int i = X1; i <= X2; i++)
            {
                for (int j = Y1; j <= Y2; j++)
                {
                    NowValue = SourceData[i, j];
                    // For the minimum, a pixel of 200 with neighbours 180, 90 and 255 ends as 90.
                    // Each test lowers NowValue whenever a smaller neighbour appears, so the order
                    // of the eight tests does not change the result.
                    if (ChangeBig)
                    {
                        //取极值箭头指的点
                        if( i >0 && NowValue>SourceData[i-1,j]){ NowValue = SourceData[i-1,j]; }
                        if (i < Width-1 && NowValue > SourceData[i + 1, j]) { NowValue = SourceData[i + 1, j]; }
                        if (i > 0 &&j>0 && NowValue > SourceData[i - 1, j-1]) { NowValue = SourceData[i - 1, j - 1]; }
                        if (i < Width-1 &&j>0 && NowValue > SourceData[i + 1, j - 1]) { NowValue = SourceData[i + 1, j - 1]; }
                        if (i >0 && j < Height-1 && NowValue > SourceData[i - 1, j + 1]) { NowValue = SourceData[i - 1, j + 1]; }
                        if (i < Width-1 && j < Height-1 && NowValue > SourceData[i + 1, j + 1]) { NowValue = SourceData[i + 1, j + 1]; }
                        if (j >0 && NowValue > SourceData[ i, j - 1]) { NowValue = SourceData[i, j - 1]; }
                        if (j<Height-1 && NowValue > SourceData[i, j + 1]) { NowValue = SourceData[i, j + 1]; }
                    }
                    else
                    {
                        // Mirrors the branch above: each test raises NowValue, so a 50 next to 60
                        // and 140 becomes 140.
                        if (i >0 && NowValue < SourceData[i - 1, j]) { NowValue = SourceData[i - 1, j]; }
                        if (i < Width - 1 && NowValue < SourceData[i + 1, j]) { NowValue = SourceData[i + 1, j]; }
                        if (j >0 && i > 0 && NowValue < SourceData[i - 1, j - 1]) { NowValue = SourceData[i - 1, j - 1]; }
                        if (i < Width - 1 && j>0 && NowValue < SourceData[i + 1, j - 1]) { NowValue = SourceData[i + 1, j - 1]; }
                        if ( j < Height - 1&&i>0 && NowValue < SourceData[i - 1, j + 1]) { NowValue = SourceData[i - 1, j + 1]; }
                        if (i < Width - 1 && j < Height - 1 && NowValue < SourceData[i + 1, j + 1]) { NowValue = SourceData[i + 1, j + 1]; }
                        if (j > 0 && NowValue < SourceData[i, j - 1]) { NowValue = SourceData[i, j - 1]; }
                        if (j < Height - 1 && NowValue < SourceData[i, j + 1]) { NowValue = SourceData[i, j + 1]; }

                    }
                    OData[i, j] = NowValue;
                }
            }
           
            return OData;
        }
        /// <summary>
        /// A threshold variant of ChangLimitData for near-binary images. With ChangeBig true, a
        /// pixel at or above JudgeValue takes the value of the first neighbour below JudgeValue.
        /// The neighbours are checked in a fixed order: left, right, upper-left, upper-right,
        /// lower-left, lower-right, above, below (x is the first index). With false, a pixel at or
        /// below JudgeValue takes the first neighbour above it. Pixels on the other side of the
        /// threshold, or with no qualifying neighbour, keep their value.
        /// </summary>
        private static byte[,] ChangLimitDataEasy(byte[,] SourceData, bool CheckEdge, bool ChangeBig,int JudgeValue)
        {
            int Width = SourceData.GetLength(0);
            int Height = SourceData.GetLength(1);
            int X1;
            int Y1;
            int X2;
            int Y2;
            byte[,] OData = (byte[,])SourceData.Clone();
            if (CheckEdge)
            {
                X1 = 0;
                Y1 = 0;
                X2 = Width - 1;
                Y2 = Height - 1;
            }
            else
            {
                X1 = 1;
                Y1 = 1;
                X2 = Width - 2;
                Y2 = Height - 2;
            }
            byte NowValue;
            for (int i = X1; i <= X2; i++)
            {
                for (int j = Y1; j <= Y2; j++)
                {
                    NowValue = SourceData[i, j];
                    if (ChangeBig)//膨胀
                    {
                        // The result is the first match, not the darkest neighbour as in the min
                        // filter. With JudgeValue 127, a 200 whose left neighbour is 100 and right
                        // neighbour is 0 becomes 100.
                        if (NowValue >= JudgeValue)
                        {
                            //取极值箭头指的点
                            if (i >0 && JudgeValue > SourceData[i - 1, j]) { NowValue = SourceData[i - 1, j]; }
                            else if (i < Width-1 && JudgeValue > SourceData[i + 1, j]) { NowValue = SourceData[i + 1, j]; }
                            else if (i >0 && j>0 && JudgeValue > SourceData[i - 1, j - 1]) { NowValue = SourceData[i - 1, j - 1]; }
                            else if (i < Width-1 && j > 0 && JudgeValue > SourceData[i + 1, j - 1]) { NowValue = SourceData[i + 1, j - 1]; }
                            else if (i >0 && j < Height-1 && JudgeValue > SourceData[i - 1, j + 1]) { NowValue = SourceData[i - 1, j + 1]; }
                            else if (i < Width-1 && j < Height-1 && JudgeValue > SourceData[i + 1, j + 1]) { NowValue = SourceData[i + 1, j + 1]; }
                            else if (j > 0 && JudgeValue > SourceData[i, j - 1]) { NowValue = SourceData[i, j - 1]; }
                            else if (j < Height-1 && JudgeValue > SourceData[i, j + 1]) { NowValue = SourceData[i, j + 1]; }
                        }
                    }
                    else//腐蚀
                    {
                        // A pixel equal to JudgeValue qualifies in both directions, because the
                        // tests use >= above and <= here. With JudgeValue 127, a 127 next to a 200
                        // becomes 200.
                        if (NowValue <= JudgeValue)
                        {
                            if (i >0 && JudgeValue < SourceData[i - 1, j]) { NowValue = SourceData[i - 1, j]; }
                            else if (i < Width - 1 && JudgeValue < SourceData[i + 1, j]) { NowValue = SourceData[i + 1, j]; }
                            else if (j > 0 && i >0 && JudgeValue < SourceData[i - 1, j - 1]) { NowValue = SourceData[i - 1, j - 1]; }
                            else if (i < Width - 1 && j > 0 && JudgeValue < SourceData[i + 1, j - 1]) { NowValue = SourceData[i + 1, j - 1]; }
                            else if (j < Height - 1 &&i>0 && JudgeValue < SourceData[i - 1, j + 1]) { NowValue = SourceData[i - 1, j + 1]; }
                            else if (i < Width - 1 && j < Height - 1 && JudgeValue < SourceData[i + 1, j + 1]) { NowValue = SourceData[i + 1, j + 1]; }
                            else if (j > 0 && JudgeValue < SourceData[i, j - 1]) { NowValue = SourceData[i, j - 1]; }
                            else if (j < Height - 1 && JudgeValue < SourceData[i, j + 1]) { NowValue = SourceData[i, j + 1]; }
                        }

                    }
                    OData[i, j] = NowValue;
                }
            }

            return OData;
        }
        /// <summary>
        /// Applies library filters to a copy of SourceImage and returns the copy's handle even when
        /// a step fails; errors show only in strErr, which stays null on full success. SourceImage
        /// is freed right after copying, so the caller must not use it afterwards. Modes 1 to 4 run
        /// dilation, erosion or both for nTimes passes of size 1, modes 5 and 6 run 3x3 kernels,
        /// and modes 7 and 8 call QIL_ConvertImage once. Any other mode returns the plain copy.
        /// </summary>
        public static QIL_ID ImageOptimize(int nMode, int nTimes, QIL_ID SourceImage, ref string strErr)
        {
            QIL_ID tTempImage = (QIL_ID)0;
            bool bIgrayMax = false;
            strErr = null;
            try
            {
                // A failed copy is recorded, but processing goes on with whatever handle came
                // back, and the source is freed either way.
                QilDll.QIL_ERR err1 = QilDll.QIL_GetImageCopy(SourceImage, ref tTempImage);
                QilDll.QIL_FreeImage(SourceImage);
                if (err1 != QilDll.QIL_ERR.Q_ERR_SUCCESS)
                {
                    strErr = "IO:CopyErr" + err1.ToString();
                }
                // When a pass fails, the loop stops and strErr names the filter. In modes 3 and 4
                // the second loop still runs after a first-loop failure and replaces strErr only
                // if it fails too.
                if (nMode == 1)
                {
                    for (int i = 0; i < nTimes; i++)
                    {
                        err1 = QilDll.QIL_ImageDilationFilter(tTempImage, 1, bIgrayMax);
                        if (err1 != QilDll.QIL_ERR.Q_ERR_SUCCESS)
                        {
                            strErr = "IO:IDF_ERR," + err1.ToString();
                            break;
                        }
                    }
                }
                else if (nMode == 2)
                {
                    for (int i = 0; i < nTimes; i++)
                    {
                        err1 = QilDll.QIL_ImageErosionFilter(tTempImage, 1, bIgrayMax);
                        if (err1 != QilDll.QIL_ERR.Q_ERR_SUCCESS)
                        {
                            strErr = "IO:IEF_ERR," + err1.ToString();
                            break;
                        }
                    }
                }
                else if (nMode == 3)
                {
                    for (int i = 0; i < nTimes; i++)
                    {
                        err1 = QilDll.QIL_ImageDilationFilter(tTempImage, 1, bIgrayMax);
                        if (err1 != QilDll.QIL_ERR.Q_ERR_SUCCESS)
                        {
                            strErr = "IO:IDF_ERR," + err1.ToString();
                            break;
                        }
                    }
                    for (int i = 0; i < nTimes; i++)
                    {
                        err1 = QilDll.QIL_ImageErosionFilter(tTempImage, 1, bIgrayMax);
                        if (err1 != QilDll.QIL_ERR.Q_ERR_SUCCESS)
                        {
                            strErr = "IO:IEF_ERR," + err1.ToString();
                            break;
                        }
                    }
                }
                else if (nMode == 4)
                {

                    for (int i = 0; i < nTimes; i++)
                    {
                        err1 = QilDll.QIL_ImageErosionFilter(tTempImage, 1, bIgrayMax);
                        if (err1 != QilDll.QIL_ERR.Q_ERR_SUCCESS)
                        {
                            strErr = "IO:IEF_ERR," + err1.ToString();
                            break;
                        }
                    }
                    for (int i = 0; i < nTimes; i++)
                    {
                        err1 = QilDll.QIL_ImageDilationFilter(tTempImage, 1, bIgrayMax);
                        if (err1 != QilDll.QIL_ERR.Q_ERR_SUCCESS)
                        {
                            strErr = "IO:IDF_ERR," + err1.ToString();
                            break;
                        }
                    }
                }

                else if (nMode == 5)
                {
                    for (int i = 0; i < nTimes; i++)
                    {
                        // This sharpening kernel has a centre weight of 9 and eight neighbours of
                        // -1, summing to 1, so flat areas keep their grey and edges are boosted. A
                        // failure here is reported with the same IEF prefix as erosion.
                        int[] FilterData = new int[] { -1, -1, -1, -1, 9, -1, -1, -1, -1 };
                        int FilterDiv = 1;
                        int FilterOffset = 0;
                        bool bColor = true;
                        err1 = QilDll.QIL_ImageFilter(tTempImage, FilterData, FilterDiv, FilterOffset, bColor);
                        if (err1 != QilDll.QIL_ERR.Q_ERR_SUCCESS)
                        {
                            strErr = "IO:IEF_ERR," + err1.ToString();
                            break;
                        }
                    }
                }

                else if (nMode == 6)
                {
                    for (int i = 0; i < nTimes; i++)
                    {
                        // This smoothing kernel's weights sum to 10 and are matched by the divisor
                        // 10, so a flat area keeps its value and the centre counts twice as much
                        // as each neighbour.
                        int[] FilterData = new int[] { 1, 1, 1, 1, 2, 1, 1, 1, 1 };
                        int FilterDiv = 10;
                        int FilterOffset = 0;
                        bool bColor = true;
                        err1 = QilDll.QIL_ImageFilter(tTempImage, FilterData, FilterDiv, FilterOffset, bColor);
                        if (err1 != QilDll.QIL_ERR.Q_ERR_SUCCESS)
                        {
                            strErr = "IO:IEF_ERR," + err1.ToString();
                            break;
                        }
                    }
                }
                else if (nMode == 7)
                {
                    // nTimes scales the fourth argument in steps of 5, so nTimes 3 passes 15; mode
                    // 8 passes the negative, -15.
                    err1 = QilDll.QIL_ConvertImage(tTempImage, false, true, nTimes * 5, false, 0, 255);
                    if (err1 != QilDll.QIL_ERR.Q_ERR_SUCCESS)
                    {
                        strErr = "IO:IEF_ERR," + err1.ToString();
                    }
                }

                else if (nMode == 8)
                {
                    err1 = QilDll.QIL_ConvertImage(tTempImage, false, true, -1 * nTimes * 5, false, 0, 255);
                    if (err1 != QilDll.QIL_ERR.Q_ERR_SUCCESS)
                    {
                        strErr = "IO:IEF_ERR," + err1.ToString();
                    }
                }


            }
            catch (Exception ex)
            {
                strErr = "IO:EX," + ex.Message;

            }

            // The handle in tTempImage is returned on every path, including after an exception,
            // and the caller is responsible for freeing it.
            return tTempImage;

        }
        /// <param name="LimitGray"> 阈值 , 0到255之间, 超出0~255自动取127中值 </param>
        /// <param name="Scale"> 百分比大小范围,  比如 0.1, 则找到的范围可以在 0.9 d ~ 1.1 d
        /// 比如设为0.3, 小于0.7d ~1.3d被认为不合法 也就是视为没检查到
        ///      设为1,则 0.0d ~ 2.0d 都合法, 0.0d基本就是没物体了.</param>
        /// <param name="AimDiameter"> 预期直径</param>
        /// <param name="WhiteInBlack"> 白点在黑底上吗? </param>
        public static bool FindCircle(QIL_ID SourceImage, QilDll.QIL_RECTF SearchRect1,
            int LimitGray, double AimDiameter, double Scale, bool WhiteInBlack,
            ref QilDll.QIL_POINTF PtCen, ref double ResultDiameter, ref double ResultScore, ref string strErr)
        {
            // Finds one roughly circular blob of about AimDiameter pixels inside SearchRect1. It
            // then refines the centre and diameter by fitting a circle to the blob's longest
            // contour chain. It returns false with a reason in strErr when no blob is found or
            // none scores above zero, and false with strErr null when the best score is below 1 -
            // Scale. On success the centre is reported in full-image coordinates.
            strErr = null;
            try
            {
                QIL_ID Temp_Target_SourceImage = (QIL_ID)0;
                QilDll.QIL_GetImageCopy(SourceImage, ref Temp_Target_SourceImage);
                QilBlobTool tBlobTool = new QilBlobTool();

                // An out-of-range threshold switches to the tool's automatic binarization. The
                // working copy is replaced with the binarized image, and the blob threshold is
                // then fixed at the mid value 127.
                if (LimitGray < 0 || LimitGray > 255)
                {
                    LimitGray = 127;
                    //如果不限制灰度 则自动找灰度
                    QilImageBinaryTool binaryTool = new QilImageBinaryTool();
                    binaryTool.AutoBinary = true;
                    binaryTool.SetInputImage(Temp_Target_SourceImage);
                    QIL_ID tGrayAuto = binaryTool.GetOutputImage();
                    QilDll.QIL_CopyImage(Temp_Target_SourceImage, tGrayAuto);
                    binaryTool.Dispose();
                    QilDll.QIL_FreeImage(tGrayAuto);

                }
                tBlobTool.BinaryThreshold = LimitGray;
                tBlobTool.WhiteOnBlack = WhiteInBlack;
                // The blob area bounds come from the circle area pi * d * d / 4, scaled by 1 -
                // Scale and 1 + Scale. With AimDiameter 20 and Scale 0.2 the ideal area is 314.16,
                // so MinArea is 251 and MaxArea is 376 after truncation. A Scale of 1 or more
                // makes MinArea 0 or negative.
                tBlobTool.MinArea = (int)(Math.PI * AimDiameter * AimDiameter * (1.0 - Scale) * 0.25);
                tBlobTool.MaxArea = (int)(Math.PI * AimDiameter * AimDiameter * (1.0 + Scale) * 0.25);
                // These flags are added to whatever MaskParam already holds rather than replacing
                // it.
                tBlobTool.MaskParam |= 256 | 16 | 64 | 1;

                ResultScore = 0;
                int iHeight = QilDll.QIL_GetImageHeight(Temp_Target_SourceImage);
                int iWidth = QilDll.QIL_GetImageWidth(Temp_Target_SourceImage);
                // Clamps the search rectangle to the image: negative origins move to 0, and a
                // width or height that reaches the edge is cut so the rectangle ends one pixel
                // short of it. In a 640-pixel-wide image, x 600 and w 50 give w = 640 - 1 - 600 =
                // 39.
                if (SearchRect1.x < 0) { SearchRect1.x = 0; }
                if (SearchRect1.y < 0) { SearchRect1.y = 0; }
                if ((SearchRect1.w + SearchRect1.x) >= iWidth) { SearchRect1.w = iWidth - 1 - SearchRect1.x; }
                if ((SearchRect1.h + SearchRect1.y) >= iHeight) { SearchRect1.h = iHeight - 1 - SearchRect1.y; }
                QIL_ID ImageToSearch = (QIL_ID)0;
                // The blob tool gets the cropped region, so blob coordinates are relative to
                // SearchRect1's origin until they are shifted back at the end. Both temporary
                // images are freed right after SetInputImage, before Run.
                QilDll.QIL_GetSubImage(ref ImageToSearch, Temp_Target_SourceImage, SearchRect1);
                tBlobTool.SetInputImage(ImageToSearch, true);
                QilDll.QIL_FreeImage(ImageToSearch);
                QilDll.QIL_FreeImage(Temp_Target_SourceImage);
                tBlobTool.Run();
                int iTargetBlobCount = tBlobTool.GetResultsCount();
                if (iTargetBlobCount <= 0)
                {
                    tBlobTool.Dispose();
                    strErr = "Reaseon No circle";
                    return false;
                }
                QilDll.CQilBlobResult[] cTargetBlobList = new QilDll.CQilBlobResult[iTargetBlobCount];
                double zMaxScore = 0;
                int iTargetId = -1;
                for (int big = 0; big < iTargetBlobCount; big++)
                {
                    cTargetBlobList[big] = tBlobTool.GetResult(big);

                    // p1 is the relative error of the diameter implied by the blob's area, and p2
                    // is how far the bounding box's width-to-height ratio is from 1. A blob of
                    // area 314.16 aimed at 20 has an equivalent diameter of 20, so p1 is 0. If its
                    // box is 20 by 18, p2 is 20 / 18 - 1 = 0.111 and the score is 0.889.
                    double p1 = Math.Abs((Math.Sqrt(cTargetBlobList[big].dArea / Math.PI) * 2 / AimDiameter) - 1);
                    double p2 = Math.Abs((cTargetBlobList[big].dMaxX - cTargetBlobList[big].dMinX) / (cTargetBlobList[big].dMaxY - cTargetBlobList[big].dMinY) - 1);
                    double p = 1 - Math.Max(p1, p2);
                    // Only a strictly greater score replaces the best, so ties keep the earlier
                    // blob and a blob scoring 0 or less is never chosen.
                    if (p > zMaxScore)
                    {
                        iTargetId = big;
                        zMaxScore = p;
                    }

                }
                ResultScore = zMaxScore;
                if (iTargetId == -1)
                {
                    tBlobTool.Dispose();
                    strErr = "Result=-1";
                    return false;
                }
                // This score gate reuses Scale: with Scale 0.2 the best blob must score at least
                // 0.8.
                if (zMaxScore < 1 - Scale)
                {
                    tBlobTool.Dispose();
                    return false;
                }
                // Keeps the longest contour chain of the chosen blob. A chain of equal length
                // replaces the current one, so ties go to the later chain.
                int chainCount = tBlobTool.GetResultChainCount(iTargetId);
                QilDll.QIL_POINTF[] longestChain = null;
                for (int ik = 0; ik < chainCount; ik++)
                {
                    QilDll.QIL_POINTF[] chain = tBlobTool.GetResultChainCurve(iTargetId, ik);
                    if (longestChain != null && longestChain.Length > chain.Length)
                    {

                    }
                    else
                    {
                        longestChain = chain;
                    }
                }
                LorroviaMath.Pt2d[] p2DArr = new LorroviaMath.Pt2d[longestChain.Length];
                for (int hj = 0; hj < longestChain.Length; hj++)
                {
                    p2DArr[hj].X = longestChain[hj].x;
                    p2DArr[hj].Y = longestChain[hj].y;
                }
                LorroviaMath.Pt2d ccen = new LorroviaMath.Pt2d();
                double cR = 0;
                LorroviaMath.JMath.CircleFit(p2DArr, ref ccen, ref cR);

                // The fitted centre is relative to the cropped region, so the clamped search
                // origin is added back, and the radius is doubled to give the diameter.
                PtCen.x = ccen.X + SearchRect1.x;
                PtCen.y = ccen.Y + SearchRect1.y;
                ResultDiameter = cR * 2.0;
                tBlobTool.Dispose();

                return true;


            }
            catch (Exception ex)
            {
                strErr = "EX,"+ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Finds a cross mark inside SearchRect in two stages. A coarse search runs over a filtered
        /// crop, then a second search runs in a square window of side nTotalLineLength centred on
        /// the coarse hit. On success ptCen is in full-image coordinates and ResultScore is the
        /// fine search's score. On a library failure strErr names the failing step and ErrImage
        /// gets a copy of the working image at that point. Each stage writes a BMP snapshot to the
        /// Save folder under the application's startup path.
        /// </summary>
        public static bool FindCross(QIL_ID SourceImage, QilDll.QIL_RECTF SearchRect, int nCrossLineLength, int nTotalLineLength,
            bool bWhiteInBlack, ref QilDll.QIL_POINTF ptCen, ref double ResultScore, ref string strErr,ref QIL_ID ErrImage)
        {
            strErr = null;
            QilDll.QIL_ERR err = QilDll.QIL_ERR.Q_ERR_SUCCESS;
            QilDll.QIL_POINTF ptCen0 = new QilDll.QIL_POINTF();
            QilDll.QIL_POINTF ptCen1 = new QilDll.QIL_POINTF();

            try
            {
                QIL_ID tSubImage = (QIL_ID)0;
                QilDll.QIL_RECT tRect = new QilDll.QIL_RECT();
                // The crop is one pixel smaller than SearchRect in each direction, and the float
                // rectangle is truncated to whole pixels.
                tRect.x = (int)SearchRect.x;
                tRect.y = (int)SearchRect.y;
                tRect.w = (int)SearchRect.w - 1;
                tRect.h = (int)SearchRect.h - 1;
                err = QilDll.QIL_GetSubImage(ref tSubImage, SourceImage, tRect);
                QilDll.QIL_SaveImageToBmpFile(tSubImage, Application.StartupPath+"\\Save\\1.bmp");
                if (err != QilDll.QIL_ERR.Q_ERR_SUCCESS)
                {                    
                    QilDll.QIL_GetImageCopy(tSubImage, ref ErrImage);
                    QilDll.QIL_FreeImage(tSubImage);
                    strErr = "SubImage-->"+ err.ToString();
                    return false;
                }
                // The filter size is a third of nCrossLineLength in integer division, so 10 gives
                // 3 and anything below 3 gives 0. Black-on-white images are dilated and
                // white-on-black images eroded.
                if (!bWhiteInBlack)//如果黑点白底，则膨胀源图
                {
                    err = QilDll.QIL_ImageDilationFilter(tSubImage, nCrossLineLength/3, false);
                    if (err != QilDll.QIL_ERR.Q_ERR_SUCCESS)
                    {
                        
                        strErr = "Dilation-->"+err.ToString();
                        QilDll.QIL_GetImageCopy(tSubImage, ref ErrImage);
                        QilDll.QIL_FreeImage(tSubImage);
                        return false;
                    }
                }
                else//如果白点黑底，则腐蚀源图                
                {
                    err = QilDll.QIL_ImageErosionFilter(tSubImage, nCrossLineLength / 3, false);
                    if (err != QilDll.QIL_ERR.Q_ERR_SUCCESS)
                    {
                        QilDll.QIL_GetImageCopy(tSubImage, ref ErrImage);
                        QilDll.QIL_FreeImage(tSubImage);
                        strErr = "Erosion-->" + err.ToString();
                        return false;
                    }
                }
                QilDll.QIL_SaveImageToBmpFile(tSubImage, Application.StartupPath + "\\Save\\2.bmp");
                //在源图中找十字
                double ResultScore0 = 0;
                // The line width passed to the search is that same third. The coarse search area
                // leaves a one-pixel border on every side of the crop.
                int nCrossLineWidth = nCrossLineLength / 3 ;
                tRect.x = 1;
                tRect.y = 1;
                tRect.w = (QilDll.QIL_GetImageWidth(tSubImage)-2);
                tRect.h = QilDll.QIL_GetImageHeight(tSubImage)-2;
                err = QilDll.QIL_SearchCrossLine(tSubImage, tRect, nCrossLineWidth, nTotalLineLength, bWhiteInBlack,
                    ref ptCen0, ref ResultScore0);

                if (err != QilDll.QIL_ERR.Q_ERR_SUCCESS)
                {
                    QilDll.QIL_GetImageCopy(tSubImage, ref ErrImage);
                    QilDll.QIL_FreeImage(tSubImage);
                    strErr = "SearchCross-->" + err.ToString();
                    return false;
                }
                //创建一个小的搜索区域， 重新找一遍
                tRect.x = (int)ptCen0.x - nTotalLineLength / 2;
                tRect.y = (int)ptCen0.y - nTotalLineLength / 2;                
                tRect.w = nTotalLineLength ;
                tRect.h = nTotalLineLength ;
                QIL_ID tSubImage1 = (QIL_ID)0;
                // The window is nTotalLineLength on each side, centred on the truncated coarse
                // hit, and is cut from the filtered crop, not from SourceImage.
                err = QilDll.QIL_GetSubImage(ref tSubImage1, tSubImage, tRect);
                QilDll.QIL_SaveImageToBmpFile(tSubImage1, Application.StartupPath+"\\Save\\3.bmp");
                if (err != QilDll.QIL_ERR.Q_ERR_SUCCESS)
                {
                    QilDll.QIL_GetImageCopy(tSubImage, ref ErrImage);
                    QilDll.QIL_FreeImage(tSubImage);
                    strErr = "SubImage2-->" + err.ToString();
                    return false;
                }
                tRect.x = 0;
                tRect.y = 0;
                tRect.w = nTotalLineLength;
                tRect.h = nTotalLineLength;
                double ResultScore1 = 0;
                // The fine search scans the whole window with a total line length 4 less than the
                // window size, so a 40-pixel window looks for a 36-pixel cross. The first crop is
                // freed here whether or not this search succeeds.
                err = QilDll.QIL_SearchCrossLine(tSubImage1, tRect, nCrossLineWidth, nTotalLineLength-4, bWhiteInBlack,  ref ptCen1, ref ResultScore1);
                QilDll.QIL_FreeImage(tSubImage);
                if (err != QilDll.QIL_ERR.Q_ERR_SUCCESS)
                {
                    QilDll.QIL_GetImageCopy(tSubImage1, ref ErrImage);
                    QilDll.QIL_FreeImage(tSubImage1);
                    strErr = "SearchCross2-->" + err.ToString();
                    return false;
                }
                // Adds back both offsets: the fine hit lies inside the window, which starts at the
                // truncated coarse hit minus half the line length, inside a crop that starts at
                // SearchRect. With SearchRect.x 100, nTotalLineLength 40, coarse x 60.7 and fine x
                // 21.5, the result is 21.5 + 60 - 20 + 100 = 161.5.
                ptCen.x = ptCen1.x+ (int)ptCen0.x- nTotalLineLength / 2 + (int)SearchRect.x;
                ptCen.y = ptCen1.y+ (int)ptCen0.y- nTotalLineLength / 2 + (int)SearchRect.y;
                ResultScore = ResultScore1;
                QilDll.QIL_FreeImage(tSubImage1);
                return true;
            }
            catch (Exception ex)
            {
                strErr = "EX-->"+ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 计算灰度清晰度
        /// </summary>
        public static double GetImageSharpness(QIL_ID SourceImage)
        {
            // Measures sharpness as the Roberts cross gradient over an 8-bit copy of the image.
            // For each 2x2 block with corners a, b, c, d it adds sqrt((a - d)^2 + (b - c)^2); with
            // a 10, b 20, c 30 and d 50 that is sqrt(1600 + 100) = 41.2. The sum over (Width - 1)
            // * (Height - 1) blocks is divided by Width * Height. An empty image gives 0 / 0,
            // which is NaN.
            double nReturn = -1;
            QIL_ID tSourceImage = (QIL_ID)0;
            QilDll.QIL_GetImageCopy(SourceImage, ref tSourceImage);
            if (QilDll.QIL_GetImageBitCount(tSourceImage) != 8) QilDll.QIL_CetImageCopyTo8Grey(ref tSourceImage, tSourceImage);

            int Width = QilDll.QIL_GetImageWidth(tSourceImage);
            int Height = QilDll.QIL_GetImageHeight(tSourceImage);
            int ScanWidth = QilDll.QIL_GetImageScanWidth(tSourceImage);
            byte[] src_buff = QilDll.QIL_GetImageBitsBuf(tSourceImage);//byte array object
            byte[,] SourceData = GetImage2D(src_buff, Width, ScanWidth, Height);

            nReturn = 0;
            // The loops stop one short of each edge because every block reads the pixel to its
            // right and the one below.
            for (int i = 0; i < Width - 1; i++)
            {
                for (int j = 0; j < Height - 1; j++)
                {
                    double xa = SourceData[i, j];
                    double xb = SourceData[i + 1, j];
                    double xc = SourceData[i, j + 1];
                    double xd = SourceData[i + 1, j + 1];
                    nReturn += Math.Sqrt((xa - xd) * (xa - xd) + (xb - xc) * (xb - xc));
                }
            }
            QilDll.QIL_FreeImage(tSourceImage);
            return nReturn / (Width * Height);
        }
        /// <summary>
        /// 计算灰度清晰度
        /// </summary>
        /// <param name="dScaleToTotal"> dScaleToTotal=0.5, 就取中间四分之一</param>
        public static double GetImageSharpness2(QIL_ID SourceImage, double dScaleToTotal)
        {
            // Asks the library for sharpness over a centred region. dScaleToTotal is clamped into
            // 0.2..1 and sets the region's size as a fraction of each side. For a 640 by 480 image
            // at 0.5 the region is x 160, y 120, w 320, h 240, a quarter of the area. Returns the
            // library score, -1 when the library reports an error and -2 on an exception.
            int Width = QilDll.QIL_GetImageWidth(SourceImage);
            int Height = QilDll.QIL_GetImageHeight(SourceImage);
            if (dScaleToTotal > 1) dScaleToTotal = 1;
            if (dScaleToTotal < 0.2) dScaleToTotal = 0.2;
            QilDll.QIL_RECT tRect = new QilDll.QIL_RECT();
            tRect.x = (int)(Width * (1 - dScaleToTotal) / 2);
            tRect.y = (int)(Height * (1 - dScaleToTotal) / 2);
            tRect.w = (int)(Width * dScaleToTotal);
            tRect.h = (int)(Height * dScaleToTotal);
            double score = 0;
            try
            {
                int CalFlag = 0;//0=无输出调试信息
                var ret = QilDll.QIL_GetImageSharpness(SourceImage, tRect,
                    CalFlag, ref score);
                if (ret == QilDll.QIL_ERR.Q_ERR_SUCCESS)
                {
                    return score;
                }
                return -1;
            }
            catch
            {
                return -2;
            }
        }

        /// <summary>
        /// Saves an 8-bit grey version of the image as a JPEG, replacing any existing file. A blank
        /// 8bpp bitmap is saved to a BMP stream, its palette overwritten with a grey ramp and its
        /// pixel area with the library's rows in bottom-up order. It is then reloaded, drawn onto a
        /// 32-bit canvas and saved. Returns false with strErr for a zero handle, a failed 8-bit
        /// conversion or any exception.
        /// </summary>
        public static bool ImageSaveToJpgFile(QIL_ID SourceImage, string JpgFileName, ref string strErr)
        {
            strErr = null;
            if (SourceImage == (QIL_ID)0)
            {
                strErr = "Image is Null";
                return false;
            }
            // A non-8-bit image is converted through the handle held in the parameter, so later
            // calls read the converted image; the next check catches a conversion that did not
            // produce 8 bits.
            if (QilDll.QIL_GetImageBitCount(SourceImage) != 8) QilDll.QIL_CetImageCopyTo8Grey(ref SourceImage, SourceImage);
            if (QilDll.QIL_GetImageBitCount(SourceImage) != 8)
            {
                strErr = "Image can not 8 bit";
                return false;
            }
            try
            {
                int Width = QilDll.QIL_GetImageWidth(SourceImage);
                int Height = QilDll.QIL_GetImageHeight(SourceImage);
                int nScanWidth = QilDll.QIL_GetImageScanWidth(SourceImage);
                byte[] bData = QilDll.QIL_GetImageBitsBuf(SourceImage);
                // This blank bitmap only supplies a valid BMP header and palette area for the
                // stream; its pixels are overwritten below.
                Bitmap tBmp = new Bitmap(Width, Height, PixelFormat.Format8bppIndexed);

                MemoryStream ms = new MemoryStream();
                tBmp.Save(ms, ImageFormat.Bmp);
                ms.Flush();
                // Bytes 10 to 13 of a BMP file header hold the offset of the pixel data. The
                // palette sits between the 54 bytes of headers and that offset.
                int pixelDataOffset = ReadData(ms, 10, 4);
                int paletteStart = 54;
                int colorSeed = 0;

                // Each palette entry is blue, green, red and a reserved byte, so entry n becomes
                // (n, n, n) and every pixel value shows as the same grey level. The loop runs up
                // to the pixel data offset, so it writes as many entries as the header left room
                // for.
                for (int i = paletteStart; i < pixelDataOffset; i += 4)
                {
                    byte[] _data = new byte[4] { (byte)colorSeed, (byte)colorSeed, (byte)colorSeed, (byte)0 };
                    colorSeed++;
                    ms.Position = i;
                    ms.Write(_data, 0, 4);
                }
                byte[] ch1 = new byte[bData.Length];
                // BMP rows are stored bottom-up, so library row i goes to row Height - 1 - i; with
                // Height 3, row 0 is written last and row 2 first. Whole scan rows are copied,
                // padding included, which relies on the library's scan width equalling the BMP's
                // 4-byte-aligned row size.
                for (int i = Height - 1; i >= 0; i--)
                {
                    int index = Height - i - 1;
                    for (int j = 0; j < nScanWidth; j++)
                    {
                        ch1[index * nScanWidth + j] = bData[i * nScanWidth + j];
                    }
                }
                // The flipped rows overwrite the blank pixel area, so the stream now holds a
                // complete grey BMP for new Bitmap(ms) to decode.
                ms.Position = pixelDataOffset;
                ms.Write(ch1, 0, ch1.Length);
                ms.Flush();
                tBmp.Dispose();
                // A Bitmap built from a stream keeps reading from it, so ms is disposed only after
                // this bitmap has been drawn and disposed.
                tBmp = new Bitmap(ms);
                // Any existing file at the target path is deleted before the new JPEG is written.
                if (File.Exists(JpgFileName))
                {
                    File.Delete(JpgFileName);
                }
                // Drawing onto a 32bpp ARGB canvas turns the indexed grey image into a plain
                // colour image, which GDI+ then encodes as JPEG.
                Bitmap NewBmp = new Bitmap(tBmp.Width, tBmp.Height, PixelFormat.Format32bppArgb);
                Graphics Gra = Graphics.FromImage(NewBmp);
                Gra.DrawImage(tBmp, 0, 0);
                Gra.Dispose();

                tBmp.Dispose();
                ms.Dispose();

                NewBmp.Save(JpgFileName, ImageFormat.Jpeg);
                NewBmp.Dispose();
            }
            catch (Exception Ex)
            {
                strErr = "ImageSaveToJpgFile->EX," + Ex.Message;
                return false;
            }

            return true;



        }

        /// <summary>
        /// Uses the same BMP rebuild as ImageSaveToJpgFile, then draws up to AddTextCount strings
        /// onto the 32-bit canvas before saving. Each of the four arrays must have at least
        /// AddTextCount entries, and null or empty strings are skipped. A zero handle or failed
        /// 8-bit conversion returns false without a message. Exceptions while drawing and saving
        /// show a message box and return false; exceptions during the rebuild reach the caller.
        /// </summary>
        public static bool ImageAddTextSaveToJpgFile(QIL_ID SourceImage, string JpgFileName, int AddTextCount, string[] AddTextDataList,
            PointF[] AddTextPosList, Font[] AddTextFontList, Color[] AddTextColorList)
        {
            if (SourceImage == (QIL_ID)0) return false;
            if (QilDll.QIL_GetImageBitCount(SourceImage) != 8) QilDll.QIL_CetImageCopyTo8Grey(ref SourceImage, SourceImage);
            if (QilDll.QIL_GetImageBitCount(SourceImage) != 8) return false;
            int Width = QilDll.QIL_GetImageWidth(SourceImage);
            int Height = QilDll.QIL_GetImageHeight(SourceImage);
            int nScanWidth = QilDll.QIL_GetImageScanWidth(SourceImage);
            byte[] bData = QilDll.QIL_GetImageBitsBuf(SourceImage);
            Bitmap tBmp = new Bitmap(Width, Height, PixelFormat.Format8bppIndexed);

            MemoryStream ms = new MemoryStream();
            tBmp.Save(ms, ImageFormat.Bmp);
            ms.Flush();
            int pixelDataOffset = ReadData(ms, 10, 4);
            int paletteStart = 54;
            int colorSeed = 0;

            for (int i = paletteStart; i < pixelDataOffset; i += 4)
            {
                byte[] _data = new byte[4] { (byte)colorSeed, (byte)colorSeed, (byte)colorSeed, (byte)0 };
                colorSeed++;
                ms.Position = i;
                ms.Write(_data, 0, 4);
            }
            byte[] ch1 = new byte[bData.Length];
            for (int i = Height - 1; i >= 0; i--)
            {
                int index = Height - i - 1;
                for (int j = 0; j < nScanWidth; j++)
                {
                    ch1[index * nScanWidth + j] = bData[i * nScanWidth + j];
                }
            }
            ms.Position = pixelDataOffset;
            ms.Write(ch1, 0, ch1.Length);
            ms.Flush();
            tBmp.Dispose();
            tBmp = new Bitmap(ms);

            try
            {
                // Graphics.FromImage refuses indexed pixel formats, so the text is drawn on this
                // 32-bit copy instead of the grey bitmap.
                Bitmap NewBmp = new Bitmap(tBmp.Width, tBmp.Height, PixelFormat.Format32bppArgb);
                Graphics Gra = Graphics.FromImage(NewBmp);
                Gra.DrawImage(tBmp, 0, 0);

                tBmp.Dispose();
                ms.Dispose();
                // Entry i pairs AddTextDataList[i] with the font, colour and position at the same
                // index; DrawString places the text's top-left corner at that point.
                for (int i = 0; i < AddTextCount; i++)
                {
                    if (!string.IsNullOrEmpty(AddTextDataList[i]))
                        using (SolidBrush tBrush = new SolidBrush(AddTextColorList[i]))
                            Gra.DrawString(AddTextDataList[i], AddTextFontList[i], tBrush, AddTextPosList[i]);

                }
                Gra.Dispose();

                if (File.Exists(JpgFileName))
                {
                    File.Delete(JpgFileName);
                }
                NewBmp.Save(JpgFileName, ImageFormat.Jpeg);
                NewBmp.Dispose();
            }
            catch (Exception exx)
            {
                MessageBox.Show("EX->" + exx.ToString());
                return false;
            }

            return true;
        }
        /// <summary>
        /// This overload also draws polylines and works on a copy of BaseImage, so the caller's
        /// handle is neither converted nor freed. Text entries use the same index pairing as the
        /// other overload, and each non-null curve is drawn with a 2-pixel pen in the colour at its
        /// index. Returns false with strErr set on a zero handle, a failed 8-bit conversion or an
        /// exception. After an exception, the original image is written as BMP data to JpgFileName
        /// instead.
        /// </summary>
        public static bool ImageAddTextSaveToJpgFile(QIL_ID BaseImage, string JpgFileName, int AddTextCount, string[] AddTextDataList,
           PointF[] AddTextPosList, Font[] AddTextFontList, Color[] AddTextColorList,
            int AddCurveCount, PointF[][] AddCurveDataList, Color[] AddCurveColorList, ref string strErr)
        {
            try
            {
                if (BaseImage == (QIL_ID)0)
                {
                    strErr = "Image Null";
                    return false;
                }
                QIL_ID SourceImage = (QIL_ID)0;
                QilDll.QIL_GetImageCopy(BaseImage, ref SourceImage);

                if (QilDll.QIL_GetImageBitCount(SourceImage) != 8) QilDll.QIL_CetImageCopyTo8Grey(ref SourceImage, SourceImage);
                if (QilDll.QIL_GetImageBitCount(SourceImage) != 8)
                {
                    strErr = "Image BitCount To 8 bit Fail ";
                    return false;
                }
                int Width = QilDll.QIL_GetImageWidth(SourceImage);
                int Height = QilDll.QIL_GetImageHeight(SourceImage);
                int nScanWidth = QilDll.QIL_GetImageScanWidth(SourceImage);
                byte[] bData = QilDll.QIL_GetImageBitsBuf(SourceImage);
                // The copy is freed as soon as its buffer has been read; everything below works
                // from the managed array bData.
                QilDll.QIL_FreeImage(SourceImage);
                Bitmap tBmp = new Bitmap(Width, Height, PixelFormat.Format8bppIndexed);

                MemoryStream ms = new MemoryStream();
                tBmp.Save(ms, ImageFormat.Bmp);
                ms.Flush();
                int pixelDataOffset = ReadData(ms, 10, 4);
                int paletteStart = 54;
                int colorSeed = 0;

                for (int i = paletteStart; i < pixelDataOffset; i += 4)
                {
                    byte[] _data = new byte[4] { (byte)colorSeed, (byte)colorSeed, (byte)colorSeed, (byte)0 };
                    colorSeed++;
                    ms.Position = i;
                    ms.Write(_data, 0, 4);
                }
                byte[] ch1 = new byte[bData.Length];
                for (int i = Height - 1; i >= 0; i--)
                {
                    int index = Height - i - 1;
                    for (int j = 0; j < nScanWidth; j++)
                    {
                        ch1[index * nScanWidth + j] = bData[i * nScanWidth + j];
                    }
                }
                ms.Position = pixelDataOffset;
                ms.Write(ch1, 0, ch1.Length);
                ms.Flush();
                tBmp.Dispose();
                tBmp = new Bitmap(ms);


                Bitmap NewBmp = new Bitmap(tBmp.Width, tBmp.Height, PixelFormat.Format32bppArgb);
                Graphics Gra = Graphics.FromImage(NewBmp);
                Gra.DrawImage(tBmp, 0, 0);
                tBmp.Dispose();
                ms.Dispose();
                if (AddTextCount > 0)
                {
                    for (int i = 0; i < AddTextCount; i++)
                    {
                        if (!string.IsNullOrEmpty(AddTextDataList[i]))
                            using (SolidBrush tBrush = new SolidBrush(AddTextColorList[i]))
                                Gra.DrawString(AddTextDataList[i], AddTextFontList[i], tBrush, AddTextPosList[i]);

                    }
                }
                // DrawLines joins consecutive points with straight segments and does not close the
                // shape, so the last point is not joined back to the first.
                if (AddCurveCount > 0)
                {
                    for (int i = 0; i < AddCurveCount; i++)
                    {
                        if (AddCurveDataList[i] != null)
                            using (Pen tPen = new Pen(AddCurveColorList[i], 2.0f))
                                Gra.DrawLines(tPen, AddCurveDataList[i]);
                    }
                }
                Gra.Dispose();
                if (File.Exists(JpgFileName))
                {
                    File.Delete(JpgFileName);
                }
                NewBmp.Save(JpgFileName, ImageFormat.Jpeg);
                NewBmp.Dispose();
                return true;
            }
            catch (Exception Ex)
            {
                strErr = "EX->" + Ex.ToString();

                // This fallback file keeps the JpgFileName path but holds BMP content written by
                // the library.
                QilDll.QIL_SaveImageToBmpFile(BaseImage, JpgFileName);
                return false;
            }
        }
        /// <summary>
        /// Reads length bytes at startPosition and decodes the first four as an Int32 in the
        /// machine's byte order. That order matches a BMP header's little-endian fields on
        /// little-endian machines. length must be at least 4 for BitConverter.ToInt32. The stream
        /// position is left just after the bytes read, and a short read leaves zeros at the end of
        /// the buffer.
        /// </summary>
        public static int ReadData(MemoryStream curStream, int startPosition, int length)
        {
            int indexData = -1;

            byte[] retNameData = new byte[length];

            curStream.Position = startPosition;
            curStream.Read(retNameData, 0, length);
            indexData = BitConverter.ToInt32(retNameData, 0);
            return indexData;
        }
        /// <summary>
        /// Writes the first length bytes of value's machine-order representation at startPosition.
        /// A length above 4 throws, because GetBytes returns only four bytes for an int.
        /// </summary>
        public static void WriteData(System.IO.MemoryStream curStream, int startPosition, int length, int value)
        {
            curStream.Position = startPosition;
            curStream.Write(BitConverter.GetBytes(value), 0, length);
        }
        /// <summary>
        /// hough变换检测直线
        /// </summary>
        /// <param name="bmpobj"></param>
        /// <param name="cross_num"></param>
        /// <returns></returns>
        public static Bitmap hough_line(Bitmap bmpobj, int cross_num)
        {
            // Marks straight lines in a binary bitmap with a Hough transform. Every pixel whose
            // red channel is 0 votes for 180 lines through it at 1-degree steps, and cells with at
            // least cross_num votes are kept. The output is a new white bitmap with black only at
            // input pixels that lie on a kept line. Every pixel goes through GetPixel and
            // SetPixel, so the cost grows with width * height * 180.
            int rw = bmpobj.Width;
            int rh = bmpobj.Height;
            // rr is the image diagonal rounded down plus one, which bounds a line's distance from
            // the origin; for a 100 by 100 image it is floor(141.42) + 1 = 142.
            int rr = (int)Math.Floor(Math.Sqrt(rw * rw + rh * rh)) + 1;                                       //距离的步长
            int[,] R = new int[rr, 180];                                                                  //R:标记数组
            double[] angle = new double[180];                                                             //angle:角度数组
            double an = 0;                                                                                //用于临时存储角度值
            double dis;                                                                                     //用于临时存储距离值
            int dic;                                                                                        //用于临时存储距离的增量值



            // The 180 angles run from 0 to 179 degrees in radians, built by adding pi / 180
            // repeatedly.
            for (int i = 0; i < 180; i++)                                                                    //初始化角度数组
            {
                angle[i] = an;
                an += Math.PI / 180;                                                                               //步长为：180°/180 = 1°      PI = 180°
            }

            for (int i = 0; i < rw; i++)                                                                     //扫描图像每一点，如果是背景则跳过
            {
                for (int j = 0; j < rh; j++)
                {
                    //二值图，背景为白色
                    if (bmpobj.GetPixel(i, j).R == 0)
                    {
                        // The distance is halved and shifted by rr / 2 (integer division) so
                        // negative distances still get a valid row, and each row covers two
                        // distance units. For rr 142, pixel (x 10, y 20) at angle 0 has distance
                        // 20 and goes to row 20 / 2 + 71 = 81.
                        for (int k = 0; k < 180; k++)                                                         //扫描当前点的180种不同的直线
                        {
                            //r = y*cos(theta) + x*sin(theta)
                            dis = j * Math.Cos(angle[k]) + i * Math.Sin(angle[k]);
                            //增量 = 距离 / 2 + RR/2（负数会转换成v=v+RR/2检验）
                            dic = (int)Math.Round(dis / 2 + rr / 2);
                            //标记矩阵
                            R[dic, k]++;
                        }
                    }
                }
            }
            {
                // Up to 100 lines are recorded, in scan order by distance row and then angle; once
                // 100 are stored, further cells over the threshold are ignored. A cross_num of 0
                // or less lets every cell qualify, so the first 100 cells are taken.
                int[] LE = new int[100];                                                                      //LE，AN：存储检测出直线的极点(或:距离增量，角度)
                int[] AN = new int[100];
                int num = 0;
                for (int i = 0; i < rr; i++)                                                                 //判断标记矩阵中是否存在超过cross_num次记录的极点
                {
                    for (int j = 0; j < 180; j++)
                    {
                        if (R[i, j] >= cross_num && num < 100)                                                 //当超过cross_num次后，记录其距离增量和角度
                        {
                            LE[num] = i;
                            AN[num] = j;
                            num++;
                        }
                    }
                }
                // The result has the input's size, and every pixel is set explicitly below,
                // starting from white.
                Bitmap findimage = new Bitmap(rw, rh);                                                          //设置新图像存储边缘检测结果

                for (int i = 0; i < rw; i++)                                                                 //扫描图像每一点
                {
                    for (int j = 0; j < rh; j++)
                    {
                        findimage.SetPixel(i, j, Color.White);                                                //默认新图像全部为白
                        if (bmpobj.GetPixel(i, j).R == 0)                                                   //更改为检测为直线的点，设置为黑
                        {
                            for (int k = 0; k < 180; k++)
                            {
                                dis = j * Math.Cos(angle[k]) + i * Math.Sin(angle[k]);                            //重新计算每一个点能构成直线的增量于角度
                                dic = (int)Math.Round(dis / 2 + rr / 2);
                                for (int h = 0; h < num; h++)
                                {
                                    // A black input pixel turns black in the result if any of its
                                    // 180 vote cells matches a recorded line; all recorded lines
                                    // are checked for every angle.
                                    if (dic == LE[h] && k == AN[h]) findimage.SetPixel(i, j, Color.Black);                 //满足极点的记录，则设置为黑
                                }
                            }
                        }
                    }
                }
                return findimage;
            }
        }
        public WImage()
        { }
    }
}
