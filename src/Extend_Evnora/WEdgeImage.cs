/*
 * Finds one edge point on each of several evenly spaced scan lines across a grey image and keeps
 * them as (x, y) pairs. GetPointList drives the work: GetGreyImageData turns the image in
 * IMAGEDATA into a width-by-height grey array, GetMaxIndex2 walks each scan line and writes -1
 * where no edge was found, and GetPointList copies only the found rows, in scan order, into
 * EdgePointList. Threshold, spacing, direction and mode bits are read from the fields during
 * GetPointList, so they must be set before calling it. OrderArray sorts such a point array in
 * place by one column.
 */
namespace PelviLio.Extend_Evnora
{
    public class WEdgeImage
    {
        /// <summary>
        /// Mode bits are tested one at a time with &amp;, so they can be combined with |. With this
        /// bit set, each line starts as if the pixel before it were off, so a line whose first
        /// pixel is already on starts a run there; without it, such a leading run is skipped.
        /// </summary>
        public const int SELECTEDGE_MODE_EDGEGREE    = 1;
        /// <summary>
        /// Set: pixels strictly above GRAYJUDGE are the on side. Clear: pixels at or below
        /// GRAYJUDGE are.
        /// </summary>
        public const int SELECTEDGE_MODE_GRAYBIGLIMIT = 16;
        /// <summary>
        /// Set: each line reports the first pixel where it enters the on side. Clear: it reports
        /// the centre of the first on run.
        /// </summary>
        public const int SELECTEDGE_MODE_AIMPOS = 256;

        /// <summary>
        /// Set: each line is walked from its largest x or y back to 0, so the run found is the one
        /// nearest that end.
        /// </summary>
        public const int SELECTEDGE_MODE_REVERSE = 4096;

        public int GRAYJUDGE { get { return nGrayJudge; }set { nGrayJudge = value; } }
        public QIL_ID IMAGEDATA { get { return SourceImage; } set { SourceImage = value; } }
        /// <summary>
        /// Must not be 0, because GetMaxIndex2 divides by it.
        /// </summary>
        public int SELECTSPACE { get { return nSelectEdgeSpace; } set { nSelectEdgeSpace = value; } }
        /// <summary>
        /// 0 gives horizontal scan lines at y = SELECTSPACE, 2*SELECTSPACE, ...; any other value
        /// gives vertical lines at those x.
        /// </summary>
        public int SELECTDIR { get { return nSelectEdgeDirect; } set { nSelectEdgeDirect = value; } }
        public int SELECTMODE { get { return nSelectEdgeMode; } set { nSelectEdgeMode = value; } }
        /// <summary>
        /// Returns the stored array itself, so sorting it with OrderArray reorders the stored list.
        /// </summary>
        public int[,] EDGEPOINTLIST { get { return EdgePointList; } }

        //以提取间隔为10
        private int nSelectEdgeSpace = 10;
        //提取方向
        private int nSelectEdgeDirect = 0;
        //提取模式
        private int nSelectEdgeMode = 0;

        //x方向--为灰度最大的点的位置－－两个值的平均值

        private int nGrayJudge = 128; 

        private QIL_ID SourceImage;

        /// <summary>
        /// One row per scan line that found an edge, in scan-line order; column 0 is x and column 1
        /// is y.
        /// </summary>
        private int[,] EdgePointList;

        public bool GetPointList()
        {
            int[,] imageData = GetGreyImageData();

            // A missing image returns false without touching EdgePointList, so it still holds the
            // previous result.
            if (imageData == null)
            {
                return false;
            }

            //以下没有处理灰度最大点重复的情况
            int[,] maxIndex = GetMaxIndex2(imageData);

            // A row is kept only if both coordinates were set. A line that is on from start to end
            // without a start edge can get one coordinate set and the other left at -1, so both
            // are checked.
            bool[] isOK = new bool[maxIndex.GetLength(0)];
            int count = 0;
            for (int i = 0; i < maxIndex.GetLength(0); i++)
            {
                if (maxIndex[i, 0] != -1 && maxIndex[i, 1] != -1)
                {
                    isOK[i] = true;
                    count++;
                }
                else
                {
                    isOK[i] = false;
                }
            }
            // Points from an earlier run are dropped when this run finds none.
            if (count == 0)
            {
                this.EdgePointList = null;
                return false;
            }

            // Second pass copies kept rows in order, so row k is the k-th successful scan line,
            // not scan line k.
            EdgePointList = new int[count, 2];
            int index = 0;
            for (int i = 0; i < isOK.Length; i++)
            {
                if (isOK[i])
                {
                    EdgePointList[index, 0] = maxIndex[i, 0];
                    EdgePointList[index, 1] = maxIndex[i, 1];
                    index++;
                }
            }
            return true;
        }

        //以下为为画点连线的拓展函数
        #region 点列表排序

        #region 其他结构数组的排序

        /// <summary>
        /// IndexA为要交换顺序的索引号
        /// </summary>
        /// <param name="IndexA"></param>
        /// <param name="IndexB"></param>
        private void swap(int IndexA, int IndexB, int[,] Data)
        {
            // Swaps every column of the two rows, so a point's x and y stay together.
            for (int i = 0; i < Data.GetLength(1); i++)
            {
                int temp = Data[IndexA, i];
                Data[IndexA, i] = Data[IndexB, i];
                Data[IndexB, i] = temp;
            }
        }
        /// <summary>
        /// Bubble sort of whole rows by column OrderCol, done in place and returning the same
        /// array. Rows swap only on strict inequality, so equal keys keep their order: ascending on
        /// column 0, {{5,1},{2,3},{5,0}} becomes {{2,3},{5,1},{5,0}}.
        /// </summary>
        public int[,] OrderArray(int[,] SourceData, bool SmallToBig, int OrderCol)
        {
            int nLen = SourceData.GetLength(0);
            // After pass m the last m rows are final, so each pass stops one row earlier.
            for (int m = 1; m < nLen; m++)
            {
                for (int i = 0; i < nLen - m; i++)
                {
                    if (SmallToBig)
                    {
                        if (SourceData[i, OrderCol] > SourceData[i + 1, OrderCol])
                        {
                            swap(i, i + 1, SourceData);
                        }
                    }
                    else
                    {
                        if (SourceData[i, OrderCol] < SourceData[i + 1, OrderCol])
                        {
                            swap(i, i + 1, SourceData);
                        }
                    }
                }
            }
            return SourceData;
        }

        #endregion
        #endregion

        #region 图像处理

        #region 功能区

        /// <summary>
        /// 返回参考图像的灰度值
        /// </summary>
        private int[,] GetGreyImageData()
        {
            if (SourceImage == 0)
            {
                return null;
            }
            int nBitCount = QilDll.QIL_GetImageBitCount(SourceImage);
            byte[] buffer = QilDll.QIL_GetImageBitsBuf(SourceImage);
            int width = QilDll.QIL_GetImageWidth(SourceImage);
            int scanWidth = QilDll.QIL_GetImageScanWidth(SourceImage);
            int height = QilDll.QIL_GetImageHeight(SourceImage);
            // Indexed [x, y], so GetLength(0) is the width and GetLength(1) the height, which
            // GetMaxIndex2 relies on.
            int[,] data = new int[width, height];
            // Bytes per pixel: 4 and 3 average the first three bytes (a fourth is ignored), 1 is
            // used as is, and any other count leaves the pixel at 0.
            int channel = nBitCount / 8;

            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    // scanWidth is the byte length of one row and can exceed width*channel; with
                    // 24 bits and scanWidth 12, pixel (2,1) starts at 12*1+3*2 = 18.
                    int position = scanWidth * y + channel * x;
                    switch (channel)
                    {
                        case 4:
                        case 3:
                            data[x, y] = (buffer[position] + buffer[position + 1] + buffer[position + 2]) / 3;
                            break;
                        case 1:
                            data[x, y] = buffer[position];
                            break;
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// 返回的是按照X方向->从左到右
        /// <para>          y方向->从上到下</para>
        /// </summary>
        /// <param name="ImageData"></param>
        /// <returns></returns>
        private int[,] GetMaxIndex2(int[,] ImageData)
        {
            int xNum = ImageData.GetLength(0);
            int yNum = ImageData.GetLength(1);
            int SelectNum = 0;

            bool isBaiBian = ((nSelectEdgeMode & SELECTEDGE_MODE_EDGEGREE) == SELECTEDGE_MODE_EDGEGREE);//0为白变黑-1为黑变白

            //提取第一个点 false - 跟随  true - 瞄准
            bool isAim = ((nSelectEdgeMode & SELECTEDGE_MODE_AIMPOS) == SELECTEDGE_MODE_AIMPOS);

            //当灰度值大于阈值---为true，否则----false
            bool isBigger = ((nSelectEdgeMode & SELECTEDGE_MODE_GRAYBIGLIMIT) == SELECTEDGE_MODE_GRAYBIGLIMIT);

            bool isReverse = ((nSelectEdgeMode & SELECTEDGE_MODE_REVERSE) == SELECTEDGE_MODE_REVERSE);

            // Lines sit at (i+1)*space and must stay inside the image, so an exact multiple drops
            // the last one: height 100, space 10 gives 9 lines at y=10..90; height 105 gives 10
            // lines, the last at y=100. A height up to space gives none.
            if (nSelectEdgeDirect == 0)
            {
                //得到需要选取点的数量
                SelectNum = yNum / nSelectEdgeSpace;
                if (yNum % nSelectEdgeSpace == 0)
                {
                    SelectNum--;
                }
            }
            else
            {
                //得到需要选取点的数量
                SelectNum = xNum / nSelectEdgeSpace;
                if (xNum % nSelectEdgeSpace == 0)
                {
                    SelectNum--;
                }
            }
            int[,] maxIndex = new int[SelectNum, 2];

            for (int i = 0; i < SelectNum; i++)
            {
                maxIndex[i, 0] = -1;
                maxIndex[i, 1] = -1;
            }

            #region  提取算法

            if (nSelectEdgeDirect == 0)
            {
                for (int i = 0; i < SelectNum; i++)
                {
                    // Because the state before the first pixel comes from the EDGEGREE bit, the
                    // first pixel can itself count as a change of side.
                    bool previousPointBigger = !isBaiBian;

                    for (int j = 0; j < xNum; j++)
                    {
                        int CurrentPointGray;
                        // Fixed coordinate of scan line i, here y; currX walks along the line.
                        int currXAddY = (i + 1) * nSelectEdgeSpace;
                        int currX, lastAddX;
                        // lastAddX is the pixel visited just before, so it is currX + 1 when
                        // walking in reverse.
                        if (!isReverse)
                        {
                            currX = j;
                            lastAddX = currX - 1;
                        }
                        else
                        {
                            currX = xNum - 1 - j;
                            lastAddX = currX + 1;
                        }

                        CurrentPointGray = ImageData[currX, currXAddY];

                        // True when the pixel is on the side chosen by GRAYBIGLIMIT; with
                        // threshold 128 and the bit set, 129 is on and 128 is off.
                        bool isCurrentBigger = (CurrentPointGray > nGrayJudge && isBigger) || (CurrentPointGray <= nGrayJudge && !isBigger);

                        //当前点和前一个特性不一样
                        if (isCurrentBigger != previousPointBigger)
                        {
                            // The first change onto the on side ends the line with that pixel.
                            if (isAim)
                            {
                                if (isCurrentBigger)
                                {
                                    maxIndex[i, 0] = currX;
                                    maxIndex[i, 1] = currXAddY;
                                    break;
                                }
                            }

                            // Second change in follow mode: the run that began at maxIndex[i,0]
                            // has just ended, so x becomes the integer centre of its first and
                            // last pixels. Run start 2, first off pixel 6, lastAddX 5: (5+2)/2 =
                            // 3.
                            if (maxIndex[i, 0] != -1)
                            {
                                if (isCurrentBigger)
                                {
                                    maxIndex[i, 0] = (currX + maxIndex[i, 0]) / 2;
                                }
                                else
                                {
                                    maxIndex[i, 0] = (lastAddX + maxIndex[i, 0]) / 2;
                                }
                                maxIndex[i, 1] = currXAddY;

                                break;
                            }
                            else
                            {
                                // First change: only a change onto the on side records the run
                                // start; a change to off leaves -1 and the walk goes on.
                                if (isCurrentBigger)
                                {
                                    maxIndex[i, 0] = currX;
                                    maxIndex[i, 1] = currXAddY;
                                }

                                if (j == xNum - 1)
                                {
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // A run still on at the last pixel ends there; start 7 on a 10-pixel
                            // line walked forward gives (9+7)/2 = 8.
                            if ((j == xNum - 1))
                            {
                                if (!isAim)
                                {
                                    if (isCurrentBigger)
                                    {
                                        maxIndex[i, 0] = (currX + maxIndex[i, 0]) / 2;
                                        break;
                                    }
                                }
                            }
                        }
                        previousPointBigger = isCurrentBigger;
                    }
                }
            }
            else
            {
                // Vertical lines use the same steps with the axes swapped: currX walks y and
                // currXAddY is the line's x, so results still land as column 0 x and column 1 y.
                for (int i = 0; i < SelectNum; i++)
                {
                    bool previousPointBigger = !isBaiBian;

                    for (int j = 0; j < yNum; j++)
                    {
                        int CurrentPointGray;
                        int currXAddY = (i + 1) * nSelectEdgeSpace;
                        int currX, lastAddX;
                        if (!isReverse)
                        {
                            currX = j;
                            lastAddX = currX - 1;
                        }
                        else
                        {
                            currX = yNum - 1 - j;
                            lastAddX = currX + 1;
                        }

                        CurrentPointGray = ImageData[currXAddY, currX];

                        bool isCurrentBigger = (CurrentPointGray > nGrayJudge && isBigger) || (CurrentPointGray <= nGrayJudge && !isBigger);

                        //当前点和前一个特性不一样
                        if (isCurrentBigger != previousPointBigger)
                        {
                            //瞄准提取---如果当前点比阈值大则返回当前点
                            if (isAim)
                            {
                                if (isCurrentBigger)
                                {
                                    maxIndex[i, 0] = (currXAddY);
                                    maxIndex[i, 1] = currX;
                                    break;
                                }

                            }
                            else
                            {
                                if (maxIndex[i, 1] != -1)
                                {
                                    if (isCurrentBigger)
                                    {
                                        maxIndex[i, 1] = (currX + maxIndex[i, 1]) / 2;
                                    }
                                    else
                                    {
                                        maxIndex[i, 1] = (lastAddX + maxIndex[i, 1]) / 2;
                                    }
                                    maxIndex[i, 0] = (currXAddY);
                                    break;
                                }
                                //提取第一个点
                                else
                                {
                                    if (isCurrentBigger)
                                    {
                                        maxIndex[i, 0] = (currXAddY);
                                        maxIndex[i, 1] = currX;
                                    }

                                    if (j == yNum - 1)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            //跟随状态 且到了最后一个点---找到边界点
                            if ((j == yNum - 1))
                            {
                                if (!isAim)
                                {
                                    if (isCurrentBigger)
                                    {
                                        maxIndex[i, 1] = (currX + maxIndex[i, 1]) / 2;
                                        break;
                                    }
                                }
                            }
                        }
                        previousPointBigger = isCurrentBigger;
                    }
                }
            }
            #endregion

            return maxIndex;



        }
        #endregion
        #endregion
    }
}
