/*
 * Static helpers draw overlays on a QilDisplay and change or read its zoom. Drawing uses static
 * graphics curves and cross lines. Zooming reads the current scale and start point with
 * GetZoomParam before setting new ones.
 */
using LorroviaTool;
using static PelviLio.QilDll;
using System;

namespace PelviLio.Extend_Evnora
{
    public class WDisplay
    {
        public static void ShowCircleOnDisplay(QilDisplay Display, QIL_POINTF ptOrigin, double dRadius)
    {
        // The circle is drawn as 101 points at angles i*6.28/100 radians. The last point lands at
        // 6.28 rad, just short of 2π.
        QIL_POINTF[] ptCircle = new QIL_POINTF[101];
        //计算指示圆圈的坐标
        for (int i = 0; i < 101; i++)
        {//所有的点坐标
            ptCircle[i].x = ptOrigin.x + dRadius * (float )System.Math.Cos(i * 6.28f / 100f);
            ptCircle[i].y = ptOrigin.y + dRadius * (float )System.Math.Sin(i * 6.28f / 100f);
        }
        Display.StaticGraphicsAddCurve(ptCircle, System.Drawing.Color.FromArgb(0,255,0));
        // The cross at the center uses the radius as its size, in the same green as the circle.
        Display.StaticGraphicsAddCrossLine(ptOrigin, dRadius, System.Drawing.Color.FromArgb(0,255,0));
    }

        public static void ShowLineAndCurveOnDisplay(QilDisplay Display, QIL_POINTF[] ptLine, QIL_POINTF[] ptCurve)
        {
            // Either array may be null, and that curve is skipped; the line is drawn before the
            // curve.
            if (ptLine != null)
            {
                Display.StaticGraphicsAddCurve(ptLine, System.Drawing.Color.LightGreen);
            }
            if (ptCurve != null)
            {
                Display.StaticGraphicsAddCurve(ptCurve, System.Drawing.Color.Red);
            }
        }

        /// <summary>
        /// 修改zoom的倍率,以显示区为中心进行缩放
        /// </summary>
        /// <param name="disDisplay"></param>
        /// <param name="AimScale"></param>
        public static void SetZoomScale(QilDisplay disDisplay, double AimScale)
        {
            double curScale = 1;
            double new_StartX = 0.0;
            double new_StartY = 0.0;

            //找出下个步骤需用到的缩放参数
            disDisplay.GetZoomParam(ref curScale, ref new_StartX, ref new_StartY);//从display拿到新的数据
            //calculate origin of current zoom and starting point of this new zoom pattern
            double dCenterX = new_StartX + (disDisplay.Width / 2) * curScale;
            // The view center is the start point plus half the display size times the current
            // scale. For a width of 800, scale 1 and start 0, the center is 400.
            double dCenterY = new_StartY + disDisplay.Height / 2 * curScale;
            // Moving the start keeps that center fixed. In the same example, AimScale 2 gives a
            // new start of 400 - 400*2 = -400.
            new_StartX = dCenterX - disDisplay.Width / 2 * AimScale;
            new_StartY = dCenterY - disDisplay.Height / 2 * AimScale;

            //缩放
            disDisplay.SetZoomParam(AimScale, new_StartX, new_StartY);

        }

        public static void GetZoomScale(QilDisplay disDisplay, ref double CurScale)
        {
            double dLeftTopX = 0;
            double dLeftTopY = 0;
            // Only the scale is returned; the start point is read and thrown away.
            disDisplay.GetZoomParam(ref CurScale, ref dLeftTopX, ref dLeftTopY);
        }
    }
}
