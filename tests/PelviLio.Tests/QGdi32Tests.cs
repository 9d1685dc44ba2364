/*
 * Runs the QGdi32 drawing calls on a bitmap's Graphics and checks that the Graphics still draws
 * afterwards. It also checks the private colour conversion that turns a Color into a GDI colour
 * value.
 */
using System.Drawing;
using System.Reflection;
using PelviLio;
using Xunit;

namespace PelviLio.Tests
{
    public class QGdi32Tests
    {
        [Fact]
        public void DrawingRunsOnABitmapAndReleasesItsDc()
        {
            using (Bitmap bitmap = new Bitmap(40, 30))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                QGdi32 gdi = new QGdi32();
                gdi.PenColor = Color.Red;
                gdi.DrawLine(g, new Point(1, 1), new Point(20, 10));
                gdi.DrawRectangle(g, new Point(2, 2), new Point(30, 20), false);
                // The corners are given in reverse order, with the flag set to true.
                gdi.DrawRectangle(g, new Point(30, 20), new Point(2, 2), true);
                QGdi32.XorDrawBox(g, new Point(5, 5), new Point(15, 15), Color.Blue, false);
                QGdi32.XorDrawLine(g, new Point(0, 0), new Point(39, 29), Color.Blue);

                // the DC is given back: the Graphics draws again (it refuses while its DC is out)
                g.FillRectangle(Brushes.Lime, 0, 0, 4, 4);
                Assert.Equal(Color.Lime.ToArgb(), bitmap.GetPixel(1, 1).ToArgb());
            }
        }

        [Fact]
        public void PenColourGoesToGdiAsAColorref()
        {
            // COLORREF is 0x00BBGGRR
            MethodInfo rgb = typeof(QGdi32).GetMethod("GetRGBFromColor", BindingFlags.NonPublic | BindingFlags.Instance);
            // Red 0x12 goes to the low byte and blue 0x56 to the third byte, giving 0x563412.
            Assert.Equal(0x563412, rgb.Invoke(new QGdi32(), new object[] { Color.FromArgb(0x12, 0x34, 0x56) }));
        }
    }
}
