/*
 * Draws a gaze path as 2-pixel blue segments joining consecutive points of CSV_DataXY, either onto
 * a WPF bitmap (Calc) or onto a System.Drawing line layer that is then laid over a background
 * (Calc_movie). Each call draws only the segments ending at indices before_DataCount through
 * DataCount - 1 into bitmaps the caller passes in, so calling again with higher counts extends the
 * same path. Y is mapped as Resolution[1] - y.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EyeMoT_GameViewer
{
    class Line
    {
        DrawingContext drawContext;
        public RenderTargetBitmap line_bitmap;

        public System.Drawing.Bitmap lineImg2;
        public System.Drawing.Bitmap line_bitmap_movie;

        public void Calc(float[] Color_a, float[] PointvalueColor, float[,] pointvalue_calc, int[,] CSV_DataXY, int[] Resolution, int before_DataCount, int DataCount, int radius, bool line_bool, float[,] pointvalue_before, RenderTargetBitmap bitmap_before)
        {
            DrawingVisual drawVisual = new DrawingVisual();
            line_bitmap = bitmap_before;

            drawContext = drawVisual.RenderOpen();
            // A segment needs a previous point, so index 0 draws nothing; for example,
            // before_DataCount 3 and DataCount 5 draw 2→3 and 3→4.
            for (int t = before_DataCount; t < DataCount; t++)
            {
                if (t > 0)
                {
                    drawContext.DrawLine(new System.Windows.Media.Pen(Brushes.Blue, 2), new System.Windows.Point(CSV_DataXY[t - 1, 0], Resolution[1] - CSV_DataXY[t - 1, 1]), new System.Windows.Point(CSV_DataXY[t, 0], Resolution[1] - CSV_DataXY[t, 1]));
                }
            }
            drawContext.Close();
            line_bitmap.Render(drawVisual);
        }

        public void Calc_movie(float[] Color_a, float[] PointvalueColor, float[,] pointvalue_calc, int[,] CSV_DataXY, int[] Resolution, int before_DataCount, int DataCount, int radius, bool line_bool, float[,] pointvalue_before,
            System.Drawing.Bitmap bitmap_before, System.Drawing.Bitmap background, System.Drawing.Bitmap line, int alpha)
        {
            lineImg2 = line;//線レイヤ
            line_bitmap_movie = bitmap_before;

            // alpha (0–255) sets the pen's opacity, and new segments are added onto the caller's
            // line bitmap.
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(lineImg2))
            using (System.Drawing.Pen pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(alpha, 0, 0, 255), 2))
            {
                for (int t = before_DataCount; t < DataCount; t++)
                {
                    if (t > 0)
                    {
                        graphics.DrawLine(pen, CSV_DataXY[t - 1, 0], Resolution[1] - CSV_DataXY[t - 1, 1], CSV_DataXY[t, 0], Resolution[1] - CSV_DataXY[t, 1]);
                    }
                }
            }

            //背景の上に線レイヤを描画
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(line_bitmap_movie))
            {
                // The background goes first and the line layer on top, both stretched to
                // Resolution[0] by Resolution[1].
                graphics.DrawImage(background, 0, 0, Resolution[0], Resolution[1]);
                graphics.DrawImage(lineImg2, 0, 0, Resolution[0], Resolution[1]);
            }
        }
    }
}
