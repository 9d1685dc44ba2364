/*
 * Enums whose values equal the Win32 GDI constants of the same names, so they can be cast to int
 * for GDI calls.
 */
namespace PelviLio
{
    // Win32 GDI values used by QGdi32
    public enum PenStyles
    {
        PS_SOLID = 0,
        PS_DASH = 1,
        PS_DOT = 2,
        PS_DASHDOT = 3,
        PS_DASHDOTDOT = 4,
        PS_NULL = 5,
        PS_INSIDEFRAME = 6,
    }

    public enum BrushStyles
    {
        BS_SOLID = 0,
        BS_NULL = 1,
        BS_HATCHED = 2,
    }

    public enum DrawMode
    {
        /// <summary>
        /// XOR pen: drawing the same shape twice restores the pixels.
        /// </summary>
        R2_XORPEN = 7,
        R2_COPYPEN = 13,
    }

    public enum BackgroundMode
    {
        TRANSPARENT = 1,
        OPAQUE = 2,
    }
}
