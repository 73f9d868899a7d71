/*
 * xUnit tests run the viewer's heatmap, line and file-reading code on a 60 by 60 canvas with fixed
 * gaze samples, then compare chosen pixels and values with worked expectations. Samples builds
 * repeated gaze points and Pixel reads one pixel's bytes straight from an IplImage buffer. The
 * heatmap test builds the lookup table first because Calc_movie takes it as an argument. The line
 * test passes the first call's output bitmaps into the second call, so earlier segments have to
 * persist.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using EyeMoT_GameViewer;
using OpenCvSharp;
using Xunit;

namespace EyeMoT_GameViewer.Tests
{
    public class ViewerTests
    {
        const int W = 60;
        const int H = 60;
        /// <summary>
        /// The recorded resolution equals the canvas, so in these tests a sample at (30, 10) lands
        /// on column 30, as the asserted positions assume.
        /// </summary>
        static readonly int[] Resolution = { W, H };

        /// <summary>
        /// Gives count rows that all hold the same (x, y) point; Samples(50, 30, 10) stacks fifty
        /// hits on one pixel.
        /// </summary>
        static int[,] Samples(int count, int x, int y)
        {
            int[,] xy = new int[count, 2];
            for (int i = 0; i < count; i++)
            {
                xy[i, 0] = x;
                xy[i, 1] = y;
            }
            return xy;
        }

        /// <summary>
        /// Steps rows by WidthStep rather than by W * 3, since IplImage rows may be padded, and
        /// returns the three channel bytes in stored order.
        /// </summary>
        static unsafe byte[] Pixel(IplImage img, int x, int row)
        {
            byte* p = img.ImageDataPtr + row * img.WidthStep + x * 3;
            return new[] { p[0], p[1], p[2] };
        }

        [Fact]
        public void LookupTable_is_a_disc_that_is_zero_from_the_radius_outwards()
        {
            int radius = 10;
            int[,] lut = new Heatmap_BitmapMake().LookupTable(new int[radius * 2 + 1, radius * 2 + 1], radius);

            // The centre weighs 4 and five cells out it weighs 2; the loop then requires 0 on
            // every cell at or past the radius, the square's corners included.
            Assert.Equal(4, lut[radius, radius]);
            Assert.Equal(2, lut[radius, radius + 5]);
            for (int a = 0; a <= radius * 2; a++)
            {
                for (int b = 0; b <= radius * 2; b++)
                {
                    if (Math.Sqrt((a - radius) * (a - radius) + (b - radius) * (b - radius)) >= radius) Assert.Equal(0, lut[a, b]);
                }
            }
        }

        [Fact]
        public unsafe void Heatmap_Calc_movie_blends_the_heat_over_the_background_with_y_flipped_and_clips_at_the_edge()
        {
            int radius = 10;
            Heatmap_BitmapMake h_make = new Heatmap_BitmapMake();
            int[,] lut = h_make.LookupTable(new int[radius * 2 + 1, radius * 2 + 1], radius);
            IplImage background = new IplImage(new CvSize(W, H), BitDepth.U8, 3);
            for (int row = 0; row < H; row++)
            {
                // Offset 2 is the third stored channel, so every background pixel reads { 0, 0,
                // 200 }, which is what an unheated pixel must still show.
                for (int x = 0; x < W; x++) background.ImageDataPtr[row * background.WidthStep + x * 3 + 2] = 200;
            }
            IplImage heat = new IplImage(new CvSize(W, H), BitDepth.U8, 3);
            IplImage converted = new IplImage(new CvSize(W, H), BitDepth.U8, 3);
            float[,] pointvalue = new float[W, H];
            float[] color = new float[W * H * 3];
            float[] color_a = new float[W * H];

            // 50 samples at (30, 10): the centre sums to 200 (blue 255, green 200, alpha 200)
            h_make.Calc_movie(background, heat, converted, 255, pointvalue, new float[W, H], color, color_a, Samples(50, 30, 10), Resolution, 0, 50, radius, true, true, true, lut);

            // 50 samples times the centre weight 4 give 200.
            Assert.Equal(200, h_make.pointvalue[30, 10]);
            // The heated pixel is read at row H - 1 - 10 = 49 because y is flipped.
            Assert.Equal(new byte[] { 200, 156, 43 }, Pixel(h_make.convertedImg2, 30, H - 1 - 10));
            // Row 10 itself, the unflipped position, must still hold the untouched background.
            Assert.Equal(new byte[] { 0, 0, 200 }, Pixel(h_make.convertedImg2, 30, 10));

            // a point one pixel above the bottom edge: what falls below it is dropped, not wrapped into the next column
            h_make.Calc_movie(background, heat, converted, 255, new float[W, H], new float[W, H], color, color_a, Samples(1, 30, 1), Resolution, 0, 1, radius, true, true, true, lut);

            // One sample alone gives the centre weight 4.
            Assert.Equal(4, h_make.pointvalue[30, 1]);
            // In a row-major float[60, 60], index [30, -4] would be 30 * 60 - 4 = 1796, the same
            // cell as [29, 56], so an unclipped write below row 0 shows up here.
            Assert.Equal(0, h_make.pointvalue[29, H - 4]);
        }

        [Fact]
        public void Line_Calc_movie_draws_each_segment_over_the_background_and_keeps_the_earlier_ones()
        {
            Line l = new Line();
            // Three points make two segments: a horizontal one at y 10 and a vertical one at x 35
            // from y 10 to 40.
            int[,] xy = { { 5, 10 }, { 35, 10 }, { 35, 40 } };
            Bitmap background = new Bitmap(W, H, PixelFormat.Format32bppRgb);
            using (Graphics graphics = Graphics.FromImage(background)) graphics.Clear(Color.FromArgb(200, 0, 0));
            // what Movie_Click's MakeTransparent gives under GDI+ (libgdiplus fills it white instead)
            Bitmap line = new Bitmap(W, H, PixelFormat.Format32bppArgb);
            Color blue = Color.FromArgb(0, 0, 255);
            Color red = Color.FromArgb(200, 0, 0);

            // the export's first call starts at -1
            l.Calc_movie(null, null, null, xy, Resolution, -1, 2, 75, true, null, new Bitmap(W, H, PixelFormat.Format32bppRgb), background, line, 255);

            // Only the first segment is drawn by now: (20, 10) in flipped rows is blue while (35,
            // 25) on the second segment is still background red.
            Assert.Equal(blue.ToArgb(), l.line_bitmap_movie.GetPixel(20, H - 10).ToArgb());
            Assert.Equal(red.ToArgb(), l.line_bitmap_movie.GetPixel(20, 10).ToArgb());
            Assert.Equal(red.ToArgb(), l.line_bitmap_movie.GetPixel(35, H - 25).ToArgb());

            // Reusing the first call's output bitmaps as inputs is what lets the second segment be
            // added on top of the first.
            l.Calc_movie(null, null, null, xy, Resolution, 2, 3, 75, true, null, l.line_bitmap_movie, background, l.lineImg2, 255);

            Assert.Equal(blue.ToArgb(), l.line_bitmap_movie.GetPixel(35, H - 25).ToArgb());
            // The first segment must survive the second call.
            Assert.Equal(blue.ToArgb(), l.line_bitmap_movie.GetPixel(20, H - 10).ToArgb());
        }

        [Fact]
        public void FileRead_returns_every_line_in_order()
        {
            // The input holds an empty line and has no trailing newline, so the test checks that
            // both the blank line and the final unterminated line are returned.
            StreamReader reader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes("a\n1920,1080\n\n0.1,5,6")));

            List<string> lines = FileIO.FileRead(reader);

            Assert.Equal(new[] { "a", "1920,1080", "", "0.1,5,6" }, lines);
        }
    }
}
