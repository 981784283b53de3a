using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace codelanguage
{
    /// <summary>
    /// Small 12×12 coloured icons for the IntelliSense suggestion list, drawn once and cached.
    /// </summary>
    internal static class CompletionIcons
    {
        /// <summary>Renders a small flat icon (filled square with translucent border); frozen for cross-thread reuse.</summary>
        private static ImageSource? MakeIcon(string hex)
        {
            try
            {
                Color c = (Color)ColorConverter.ConvertFromString(hex)!;
                var bmp = new WriteableBitmap(12, 12, 96, 96, PixelFormats.Bgra32, null);
                int stride = 12 * 4;
                byte[] pixels = new byte[12 * stride];
                byte r = c.R, g = c.G, b = c.B;
                byte border = 80; // lower alpha on the edge pixels
                for (int y = 0; y < 12; y++)
                    for (int x = 0; x < 12; x++)
                    {
                        bool edge = (y == 0 || y == 11 || x == 0 || x == 11);
                        int i = y * stride + x * 4;
                        pixels[i]     = b;
                        pixels[i + 1] = g;
                        pixels[i + 2] = r;
                        pixels[i + 3] = edge ? border : (byte)220;
                    }
                bmp.WritePixels(new System.Windows.Int32Rect(0, 0, 12, 12), pixels, stride, 0);
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }

        public static ImageSource? Keyword  { get; } = MakeIcon("#5C9AC1");
        public static ImageSource? TypePath { get; } = MakeIcon("#4EC9B0"); // teal
        public static ImageSource? Builtin  { get; } = MakeIcon("#DCDCAA"); // yellow
        public static ImageSource? Proc     { get; } = MakeIcon("#C586C0"); // purple
        public static ImageSource? Var      { get; } = MakeIcon("#9CDCFE"); // light-blue
        public static ImageSource? Snippet  { get; } = MakeIcon("#CE9178"); // orange
    }
}
