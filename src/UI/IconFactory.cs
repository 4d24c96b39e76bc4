/*
 * Draws the menu glyph into a DrawingVisual and renders it once into a frozen 24x24 bitmap, which
 * a static field then caches for all later reads.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Ixnenex.Plugin.UI
{
    internal static class IconFactory
    {
        private static ImageSource cached;

        // SimHub extensions-menu glyph: a bold white "P" above a short white bar, rendered once to a 24x24 bitmap.
        public static ImageSource MenuIcon
        {
            get
            {
                // Later reads return the already rendered bitmap.
                if (cached != null) return cached;
                var dv = new DrawingVisual();
                using (var dc = dv.RenderOpen())
                {
                    var ft = new FormattedText("P", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                        new Typeface(new FontFamily("Consolas"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), 19, Brushes.White, 1.0);
                    // Centers the letter horizontally across the 24 px width and vertically within
                    // the top 20 px; e.g. a 12-wide glyph starts at x = 6.
                    dc.DrawText(ft, new Point((24 - ft.Width) / 2, (20 - ft.Height) / 2));
                    // The bar fills y 20 to 22 and x 4 to 20, below the letter's area.
                    dc.DrawRectangle(Brushes.White, null, new Rect(4, 20, 16, 2));
                }
                // At 96 DPI, one device-independent unit equals one pixel.
                var bmp = new RenderTargetBitmap(24, 24, 96, 96, PixelFormats.Pbgra32);
                bmp.Render(dv);
                // Freezing makes the bitmap read-only, which lets it be used from other threads.
                bmp.Freeze();
                cached = bmp;
                return cached;
            }
        }
    }
}
