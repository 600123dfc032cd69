using System.Collections;

namespace KP352Printer
{
    /// <summary>
    /// A one-bit image: Dots holds Width * Height dots row by row, true for a printed dot.
    /// </summary>
    public class BitmapData
    {
        public BitArray Dots;
        public int Width;
        public int Height;
    }
}
