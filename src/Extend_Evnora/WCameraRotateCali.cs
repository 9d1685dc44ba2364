/*
 * Computes a grid of calibration points for a camera image that is mounted at an angle, and saves
 * the grid and its spacing to an INI file. Setters fill in the camera parameters.
 * ComputerPointData then runs GetRowCol, GetDis and GetGrid in that order: grid size comes from
 * the image size, spacing comes from the grid size, and the rotated points come from the spacing.
 * The result is kept in m_PointfList_GridBuf. The SaveParamToIniFile overloads read that buffer,
 * so ComputerPointData must succeed before them.
 */
using LorroviaTool;
using LorroviaMath;
using static PelviLio.QilDll;
using System;
using System.Linq;

namespace PelviLio.Extend_Evnora
{
    /// <summary>
    /// 针对来料理芯8相机带自旋的标定方法
    /// 在原标准标定中增加相机旋转角度的标定
    /// 
    /// </summary>
    public class WCameraRotateCali
    {

        private double m_dCameraPixelSize = 5.2e-3; //相机CCD尺寸
        private int m_nCameraPixel_W = 1280; //相机宽（像素）
        private int m_nCameraPixel_H = 1024; //相机高（像素）
        private double m_dLensRatio = 1; //镜头的放大倍数
        private double m_dCameraRotateAngle = 0; //相机安装自旋角度
        private bool m_bUserLensRatio = true;//true, 尺寸和像素的换算是否是使用镜头的放大倍数
        private double m_dScalX = 1;//相机X轴换算尺寸（针对使用镜头倍数换算）
        private double m_dScalY = 1;//相机Y轴换算尺寸（针对使用镜头倍数换算）
        /// <summary>
        /// The center fields are never assigned in this class, so SaveParamToIniFile always writes
        /// 0 for CENTERX and CENTERY.
        /// </summary>
        private double m_dCenterX_Log = 0;
        private double m_dCenterY_Log = 0;
        private double m_dSpaceX_Log = 1;
        private double m_dSpaceY_Log = 1;
        /// <summary>
        /// Pixel spacing between grid points, set by GetDis; both axes get the same value.
        /// </summary>
        private int m_nSpaceX_Pixel = 100;
        private int m_nSpaceY_Pixel = 100;
        /// <summary>
        /// Point counts along each axis; GetRowCol overwrites these defaults from the image size.
        /// </summary>
        private int m_nCaliPoint_row = 5;
        private int m_nCaliPoint_col = 5;
        /// <summary>
        /// Indexed [column, row] as built by GetGrid; stays null until ComputerPointData succeeds.
        /// </summary>
        private QIL_POINTF[,] m_PointfList_GridBuf;
        //上面是需要的参数――――――――――――――――――――――――――――――――――――――――――――――――――――――――――――――――

        /// <summary>
        /// 设置相机CCD尺寸（毫米）
        /// </summary>
        /// <param name="value"></param>
        public double CameraPixelSize
        {
            set
            {
                this.m_dCameraPixelSize = value;
            }
        }

        /// <summary>
        /// 设置输入图像宽（像素）
        /// </summary>
        /// <param name="value"></param>
        public int CameraPixel_W
        {
            set
            {
                this.m_nCameraPixel_W = value;
            }
        }

        /// <summary>
        /// 设置输入图像高（像素）
        /// </summary>
        /// <param name="value"></param>
        public int CameraPixel_H
        {
            set
            {
                this.m_nCameraPixel_H = value;
            }
        }

        /// <summary>
        /// 设置相机镜头的放大倍数
        /// </summary>
        /// <param name="value"></param>
        public double LensRatio
        {
            set
            {
                this.m_dLensRatio = value;
            }
        }

        /// <summary>
        /// 设置相机的旋转角度
        /// </summary>
        /// <param name="value"></param>
        public double CameraRotateAngle
        {
            // The angle is in degrees; GetGridPoint converts it to radians before rotating.
            set
            {
                this.m_dCameraRotateAngle = value;
            }
        }

        /// <summary>
        /// 设置true, 尺寸和像素的换算是否是使用镜头的放大倍数
        /// </summary>
        /// <param name="value"></param>
        public bool UserLensRatio
        {
            set
            {
                this.m_bUserLensRatio = value;
            }
        }

        /// <summary>
        /// 设置X轴换算尺寸（针对使用镜头倍数换算）
        /// </summary>
        public double ScalX
        {
            set
            {
                this.m_dScalX = value;
            }
        }

        /// <summary>
        /// 设置Y轴换算尺寸（针对使用镜头倍数换算）
        /// </summary>
        /// <param name="value"></param>
        public double ScalY
        {
            set
            {
                this.m_dScalY = value;
            }
        }

        /// <summary>
        /// Only the three exact width/height pairs below get denser grids; any other size,
        /// including a swapped width and height, falls back to 5 x 5.
        /// </summary>
        private void GetRowCol()
        {
            if (m_nCameraPixel_H == 1024 && m_nCameraPixel_W == 1280)
            {
                m_nCaliPoint_row = 9;
                m_nCaliPoint_col = 11;
            }
            else if (m_nCameraPixel_H == 2048 && m_nCameraPixel_W == 2448)//1600万黑白相机
            {
                m_nCaliPoint_row = 11;
                m_nCaliPoint_col = 13;
            }
            else if (m_nCameraPixel_H == 1944 && m_nCameraPixel_W == 2592)//500万
            {
                m_nCaliPoint_row = 9;
                m_nCaliPoint_col = 11;
            }
            else  //可以自己按图像的大小选好点没的个数
            {
                m_nCaliPoint_row = 5;
                m_nCaliPoint_col = 5;
            }
        }

        private void GetDis()
        {
            // Width is divided by row count and height by column count. For 1280x1024 with 9 rows
            // and 11 columns this gives 1280/8=160 and 1024/10=102.4; the smaller value is
            // truncated to 102.
            double HorStep = (double)m_nCameraPixel_W / (m_nCaliPoint_row - 1);
            double VerStep = (double)m_nCameraPixel_H / (m_nCaliPoint_col - 1);//最小间距
            m_nSpaceX_Pixel = (int)Math.Min(HorStep, VerStep);//求x,y方向上最小间距
            m_nSpaceY_Pixel = m_nSpaceX_Pixel;
            // With the lens ratio and the defaults, 102 * 5.2e-3 / 1 = 0.5304 mm. Otherwise each
            // axis is scaled by its own factor, so X and Y may differ.
            if (m_bUserLensRatio)//使用镜头的放大倍数换算
            {
                m_dSpaceX_Log = m_nSpaceX_Pixel * m_dCameraPixelSize / m_dLensRatio;
                m_dSpaceY_Log = m_dSpaceX_Log;
            }
            else//直接使用输入的系数换算
            {
                m_dSpaceX_Log = m_nSpaceX_Pixel * m_dScalX;
                m_dSpaceY_Log = m_nSpaceY_Pixel * m_dScalY;
            }
        }

        //需要的参数――――――――――――――――――――――――――――――――――――――――――――――――――――――――――――――――
        //X方向上的间距 (m_nCameraPixel_W/(m_nCaliPoint_row-1))
        //Y方向上的间距(m_nCameraPixel_H/(m_nCaliPoint_col-1))
        //中点:(x=m_nCameraPixel_W/2,y=m_nCameraPixel_H/2)
        //m_nCaliPoint_row;
        //m_nCaliPoint_col;
        private QIL_POINTF GetGridPoint(int x, int y)
        {
            QIL_POINTF	ptResult = new QIL_POINTF ();
            Pt2d	pPoint; 
            //X、Y方向上的点距离中点相隔的栅格数
            pPoint = new Pt2d((x - (m_nCaliPoint_col - 1) / 2) * m_nSpaceX_Pixel, (y - (m_nCaliPoint_row - 1) / 2) * m_nSpaceY_Pixel);
            //先初始化p在原始坐标系中的位置（排除到中点有最小间距的问题，最小间距统一后在平移可能超出图像的范围）
            pPoint.Rotate((System.Math.PI / 180.0) * (m_dCameraRotateAngle));//再旋转
            // The offset is shifted to the image center. For 1280x1024 the unrotated x values span
            // 130..1150 and y spans 104..920.
            ptResult.x = m_nCameraPixel_W / 2.0 + pPoint.X;
            ptResult.y = m_nCameraPixel_H / 2.0 + pPoint.Y;
            return ptResult;
        }

        public QIL_POINTF[,] GetGrid()
        {
            // The first index runs over columns (x) and the second over rows (y), so pList[i, j]
            // is column i, row j.
            QIL_POINTF[,] pList = new QIL_POINTF[m_nCaliPoint_col, m_nCaliPoint_row];
            for (int j = 0; j < m_nCaliPoint_row; j++) //保存点坐标到新数组里，从上往下，从左往右保存   
            {
                for (int i = 0; i < m_nCaliPoint_col; i++)
                {
                    pList[i, j] = GetGridPoint(i, j);
                }
            }
            return pList;
        }

        /// <summary>
        /// 计算出标定后点的坐标
        /// </summary>
        /// <returns></returns>
        public bool ComputerPointData(ref string strErr)
        {
            // GetRowCol must run before GetDis, which divides by the counts it sets. GetDis must
            // run before GetGrid, which uses the spacing. Any exception leaves strErr set to its
            // message and returns false.
            strErr = null;
            try
            {
                GetRowCol();
                GetDis();
                m_PointfList_GridBuf = GetGrid();
            }
            catch (Exception ee)
            {
                strErr = ee.Message;
                return false;
            }
            return true;
        }

        public bool SaveParamToIniFile(JIniFile ini)
        {
            string SectionName = "PARAM";
            try
            {
                // The existing file is loaded first so that keys in other sections survive
                // WriteFile.
                ini.ReadFile();//万一没有加载文件
                ini.SetValueB(SectionName, "bIsCalibrate", true);
                ini.SetValueI(SectionName, "ImageWidth", m_nCameraPixel_W);
                ini.SetValueI(SectionName, "ImageHeight", m_nCameraPixel_H);
                ini.SetValueF(SectionName, "CENTERX", m_dCenterX_Log);
                ini.SetValueF(SectionName, "CENTERY", m_dCenterY_Log);
                ini.SetValueF(SectionName, "SPACINGX", m_dSpaceX_Log);
                ini.SetValueF(SectionName, "SPACINGY", m_dSpaceY_Log);
                ini.SetValueI(SectionName, "HorDist", m_nSpaceX_Pixel);
                ini.SetValueI(SectionName, "VerDist", m_nSpaceY_Pixel);

                ini.SetValueI(SectionName, "row", m_nCaliPoint_row);
                ini.SetValueI(SectionName, "col", m_nCaliPoint_col);
                for (int j = 0; j < m_nCaliPoint_col; j++)//保存点坐标到新数组里，从上往下，从左往右保存   
                {
                    for (int i = 0; i < m_nCaliPoint_row; i++)
                    {
                        // n is a row-major index: nCol = n % col gives back j and nRow = n / col
                        // gives back i. For example, i=2, j=3 with 11 columns gives n=25 and the
                        // keys R2_C3_X and R2_C3_Y.
                        int n = i * m_nCaliPoint_col + j;
                        // Throws if ComputerPointData has not filled the buffer; the catch below
                        // then turns this into false.
                        QIL_POINTF pPos = m_PointfList_GridBuf[j, i];
                        int nCol = n % m_nCaliPoint_col;
                        int nRow = n / m_nCaliPoint_col;
                        string  key = "R" + nRow.ToString() + "_C" + nCol.ToString() +"_X";
                        ini.SetValueF(SectionName, key, pPos.x);
                        string key2 = "R" + nRow.ToString() + "_C" + nCol.ToString() + "_Y";
                        ini.SetValueF(SectionName, key2, pPos.y);
                    }
                }
                // The method's result is WriteFile's own result; any exception raised earlier
                // returns false instead.
                return ini.WriteFile();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the same keys as the other overload, but into the section the caller names
        /// instead of PARAM.
        /// </summary>
        public bool SaveParamToIniFile(JIniFile ini,string strKeyName)
        {
            try
            {
                ini.ReadFile();//万一没有加载文件
                ini.SetValueB(strKeyName, "bIsCalibrate", true);
                ini.SetValueI(strKeyName, "ImageWidth", m_nCameraPixel_W);
                ini.SetValueI(strKeyName, "ImageHeight", m_nCameraPixel_H);
                ini.SetValueF(strKeyName, "CENTERX", m_dCenterX_Log);
                ini.SetValueF(strKeyName, "CENTERY", m_dCenterY_Log);
                ini.SetValueF(strKeyName, "SPACINGX", m_dSpaceX_Log);
                ini.SetValueF(strKeyName, "SPACINGY", m_dSpaceY_Log);
                ini.SetValueI(strKeyName, "HorDist", m_nSpaceX_Pixel);
                ini.SetValueI(strKeyName, "VerDist", m_nSpaceY_Pixel);

                ini.SetValueI(strKeyName, "row", m_nCaliPoint_row);
                ini.SetValueI(strKeyName, "col", m_nCaliPoint_col);
                for (int j = 0; j < m_nCaliPoint_col; j++)//保存点坐标到新数组里，从上往下，从左往右保存   
                {
                    for (int i = 0; i < m_nCaliPoint_row; i++)
                    {
                        int n = i * m_nCaliPoint_col + j;
                        QIL_POINTF pPos = m_PointfList_GridBuf[j, i];
                        int nCol = n % m_nCaliPoint_col;
                        int nRow = n / m_nCaliPoint_col;
                        string key = "R" + nRow.ToString() + "_C" + nCol.ToString() + "_X";
                        ini.SetValueF(strKeyName, key, pPos.x);
                        string key2 = "R" + nRow.ToString() + "_C" + nCol.ToString() + "_Y";
                        ini.SetValueF(strKeyName, key2, pPos.y);
                    }
                }
                return ini.WriteFile();
            }
            catch
            {
                return false;
            }
        }
    }
}
