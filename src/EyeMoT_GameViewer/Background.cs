/*
 * Fills a bitmap of the given width and height with an opaque light grey (240, 240, 240) rectangle
 * to use as a plain backdrop; call Calc before reading background_bitmap, which stays null until
 * then.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;

namespace EyeMoT_GameViewer
{
    class Background
    {
        DrawingVisual drawVisual = new DrawingVisual();

        Brush brush_background;
        DrawingContext drawContext;
        public RenderTargetBitmap background_bitmap;

        public void Calc(int[] Resolution)
        {
            // Each call allocates a new 96 DPI bitmap, so bitmaps handed out earlier keep their
            // old size and content.
            background_bitmap = new RenderTargetBitmap(Resolution[0], Resolution[1], 96, 96, PixelFormats.Pbgra32);

            brush_background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 240, 240, 240));

            drawContext = drawVisual.RenderOpen();
            drawContext.DrawRectangle(brush_background, new System.Windows.Media.Pen(brush_background, 2), new Rect(0, 0, Resolution[0], Resolution[1]));
            drawContext.Close();
            background_bitmap.Render(drawVisual);
        }
    }
}
