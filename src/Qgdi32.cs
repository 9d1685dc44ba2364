/*
 * Draws lines, rectangle outlines and row-filled rectangles onto a .NET Graphics by calling GDI
 * directly on its device context. Each drawing method first calls InitPenAndBrush, which takes the
 * HDC, creates and selects a pen, and sets the raster and background modes. It then issues
 * MoveToEx/LineTo calls and ends with Dispose(g), which restores the previous pen and modes,
 * deletes the pen and releases the HDC. The static Xor helpers build a throwaway instance with the
 * XOR raster operation, so repeating the same call with the same colour inverts the pixels back.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace PelviLio
{
    public class QGdi32
    {
        [DllImport("gdi32.dll")]
        public static extern Boolean Ellipse(IntPtr hdc, int x1, int y1, int x2, int y2);

        [DllImport("gdi32.dll")]
        public static extern Boolean Rectangle(IntPtr hdc, int X1, int Y1, int X2, int Y2);

        [DllImport("gdi32.dll")]
        public static extern IntPtr MoveToEx(IntPtr hdc, int x, int y, IntPtr lpPoint);

        [DllImport("gdi32.dll")]
        public static extern Boolean LineTo(IntPtr hdc, int x, int y);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreatePen(PenStyles enPenStyle, int nWidth, int crColor);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateSolidBrush(BrushStyles enBrushStyle, int crColor);

        [DllImport("gdi32.dll")]
        public static extern Boolean DeleteObject(IntPtr hObject);

        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hObject);

        [DllImport("gdi32.dll")]
        public static extern IntPtr GetStockObject(int brStyle);

        [DllImport("gdi32.dll")]
        public static extern int SetROP2(IntPtr hdc, int enDrawMode);



        private Color borderColor;
        private Color fillColor;
        private int lineWidth;
        /// <summary>
        /// Valid only between InitPenAndBrush and Dispose(g); the HDC property still returns the
        /// last handle taken, even after it was released.
        /// </summary>
        private IntPtr hdc;
        private IntPtr gdiPen;
        /// <summary>
        /// Pen that was selected before ours; Dispose(g) reselects it so our pen is no longer
        /// selected when it is deleted.
        /// </summary>
        private IntPtr oldPen;
        private int oldRopMode;
        /// <summary>
        /// Raster operation used for each draw; R2_COPYPEN by default, and set to R2_XORPEN only by
        /// the static Xor helpers, which write the field directly because it has no property.
        /// </summary>
        private int ropMode;
        private int oldBkMode;
        private BrushStyles brushStyle;
        private PenStyles penStyle;


        public Color BrushColor
        {
            get { return this.fillColor; }
            set { this.fillColor = value; }
        }

        public BrushStyles BrushStyle
        {
            get { return this.brushStyle; }
            set { this.brushStyle = value; }
        }

        public Color PenColor
        {
            get { return this.borderColor; }
            set { this.borderColor = value; }
        }

        public PenStyles PenStyle
        {
            get { return this.penStyle; }
            set { this.penStyle = value; }

        }

        public int PenWidth
        {
            get { return this.lineWidth; }
            set { this.lineWidth = value; }
        }

        public IntPtr HDC
        {
            get { return this.hdc; }
        }

        public QGdi32()
        {
            this.gdiPen = IntPtr.Zero;
            this.borderColor = Color.Transparent;
            this.fillColor = Color.White;
            this.lineWidth = 1;
            this.brushStyle = BrushStyles.BS_NULL;
            this.penStyle = PenStyles.PS_SOLID;
            this.ropMode = (int)DrawMode.R2_COPYPEN;
        }

        [DllImport("gdi32.dll")]
        public static extern int SetBkMode(IntPtr hdc, int bkMode);


        private int GetRGBFromColor(Color fromColor)
        {
            return ColorTranslator.ToWin32(fromColor);
        }



        public void DrawLine(Graphics g, Point p1, Point p2)
        {
            // Negating the clip origin shifts the points into HDC coordinates: with
            // VisibleClipBounds starting at (10, 5), point (50, 20) is drawn at (40, 15).
            int x_margin = (int)-g.VisibleClipBounds.X;
            int y_margin = (int)-g.VisibleClipBounds.Y;
            // Every call to InitPenAndBrush needs a matching Dispose(g) afterwards, or the pen
            // stays allocated and the Graphics keeps its HDC.
            this.InitPenAndBrush(g);
            MoveToEx(this.hdc, p1.X + x_margin, p1.Y + y_margin, IntPtr.Zero);
            LineTo(this.hdc, p2.X + x_margin, p2.Y + y_margin);   
         

            this.Dispose(g);
        }

     

        public void DrawRectangle(Graphics g, Point p1, Point p2, bool bFill)
        {
            int x_margin = (int)-g.VisibleClipBounds.X;
            int y_margin = (int)-g.VisibleClipBounds.Y;

            this.InitPenAndBrush(g);

            // The fill uses the pen, not a brush: one horizontal line per row from p1.Y to p2.Y
            // inclusive, stepping in whichever direction reaches p2.Y, so rows 10 to 12 take three
            // lines.
            if (bFill)
            {
                if (p1.Y > p2.Y)
                {
                    for (int i = p1.Y; i >= p2.Y; i--)
                    {
                        MoveToEx(this.hdc, p1.X + x_margin, i + y_margin, IntPtr.Zero);
                        LineTo(this.hdc, p2.X + x_margin, i + y_margin);
                    }
                }
                else
                {
                    for (int i = p1.Y; i <= p2.Y; i++)
                    {
                        MoveToEx(this.hdc, p1.X + x_margin, i + y_margin, IntPtr.Zero);
                        LineTo(this.hdc, p2.X + x_margin, i + y_margin);
                    }
                }
            }
            else
            {
                // The outline walks p1, (p2.X, p1.Y), p2, (p1.X, p2.Y) and back to p1, so the two
                // corners may be given in any order.
                MoveToEx(this.hdc, p1.X + x_margin, p1.Y + y_margin, IntPtr.Zero);
                LineTo(this.hdc, p2.X + x_margin, p1.Y + y_margin);
                LineTo(this.hdc, p2.X + x_margin, p2.Y + y_margin);
                LineTo(this.hdc, p1.X + x_margin, p2.Y + y_margin);
                LineTo(this.hdc, p1.X + x_margin, p1.Y + y_margin);
            }
            this.Dispose(g);
        }


        public void InitPenAndBrush(Graphics g)
        {
            // Dispose(g) undoes these steps in reverse, using the old pen, ROP and background mode
            // saved here.
            this.hdc = g.GetHdc();
            this.gdiPen = CreatePen(this.penStyle, this.lineWidth, GetRGBFromColor(this.PenColor));
            this.oldRopMode = SetROP2(this.hdc, this.ropMode);
            this.oldBkMode = SetBkMode(this.hdc, (int)BackgroundMode.TRANSPARENT);
            this.oldPen = SelectObject(this.hdc, this.gdiPen);
        }

        public void Dispose(Graphics g)
        {
            // The old pen goes back first so the created pen is no longer selected when
            // DeleteObject runs.
            SelectObject(this.hdc, this.oldPen);
            DeleteObject(this.gdiPen);
            SetBkMode(this.hdc, this.oldBkMode);
            SetROP2(this.hdc, this.oldRopMode);
            g.ReleaseHdc(this.hdc);
        }

        /// <summary>
        /// Only works between InitPenAndBrush and Dispose(g), since it selects into the held hdc.
        /// When the style or colour changes, a new pen is selected and the pen it replaces is
        /// deleted at once, so gdiPen tracks the newest pen for Dispose(g). If nothing changes, no
        /// call is made.
        /// </summary>
        public void SetPen(PenStyles ps, Color clr)
        {
            if (this.penStyle != ps || this.borderColor != clr)
            {
                this.penStyle = ps;
                this.borderColor = clr;
                this.gdiPen = CreatePen(this.penStyle, this.lineWidth, GetRGBFromColor(this.PenColor));
                DeleteObject(SelectObject(this.hdc, this.gdiPen));
            }
        }

        /// <summary>
        /// A null Graphics returns without drawing. Because of the XOR raster operation, a second
        /// identical call inverts the same pixels back.
        /// </summary>
        public static void XorDrawBox(Graphics g, Point pt1, Point pt2, Color penColor, bool bFill)
        {
            if (g == null) return;

            QGdi32 qGdi32 = new QGdi32();
            qGdi32.PenColor = penColor;
            if (!bFill)
                qGdi32.PenStyle = PenStyles.PS_SOLID;
            qGdi32.ropMode = (int)DrawMode.R2_XORPEN;

            qGdi32.DrawRectangle(g, pt1, pt2, bFill);
        }


        /// <summary>
        /// Like XorDrawBox but always with a dotted pen of the default width 1.
        /// </summary>
        public static void XorDrawLine(Graphics g, Point pt1, Point pt2, Color penColor)
        {
            if (g == null) return;
            QGdi32 qGdi32 = new QGdi32();

            qGdi32.PenColor = penColor;
            qGdi32.PenStyle = PenStyles.PS_DOT;


            qGdi32.ropMode = (int)DrawMode.R2_XORPEN;
            qGdi32.DrawLine(g, pt1, pt2);
        }
    }

}
