/*
 * Draws a numbered scan path of gaze data. Consecutive points within radius of a running centre
 * merge into one fixation circle drawn at their mean, joined by a line to the previous fixation
 * and labelled with its index. Calc draws onto the bitmap passed as bitmap_before and exposes it
 * as gazeplot_bitmap. Y values are flipped against Resolution[1], so the data's y grows upward.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using System;

namespace EyeMoT_GameViewer
{
    class Gazeplot
    {
        DrawingVisual drawVisual = new DrawingVisual();

        Brush brush_ellipse;
        Brush brush_edge;

        DrawingContext drawContext;
        public RenderTargetBitmap gazeplot_bitmap;

        FormattedText formattedText = new FormattedText(
            "",
            System.Globalization.CultureInfo.GetCultureInfo("en-us"),
            System.Windows.FlowDirection.LeftToRight,
            new Typeface("Verdana"),
            4,
            System.Windows.Media.Brushes.Black);

        public unsafe void Calc(float[] Color_a, float[] PointvalueColor, float[,] pointvalue_calc, int[,] CSV_DataXY, int[] Resolution, int before_DataCount, int DataCount, int radius, bool gazeplot_bool, float[,] pointvalue_before, RenderTargetBitmap bitmap_before, int font_size)
        {

            int count = 0;
            int radius_gap = 50;

            int avg_x = 0;
            int avg_y = 0;

            int avg_count = 0;

            int c_x = 0;
            int c_y = 0;

            int p_x = 0;
            int p_y = 0;

            // No copy is made, so the drawing below lands on the caller's bitmap object.
            gazeplot_bitmap = bitmap_before;

            Brush brush_ellipse2 = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 0, 200, 255));
            drawContext = drawVisual.RenderOpen();
            // Pinning lets the loop read the array as flat x,y pairs, which assumes CSV_DataXY has
            // two columns and at least DataCount rows.
            fixed (int* ptr = &CSV_DataXY[0, 0])
            {
                for (int i_point = 0; i_point < DataCount; ++i_point)
                {
                    if (i_point == 0)
                    {
                        c_x = *(ptr + i_point * 2);
                        c_y = *(ptr + i_point * 2 + 1);
                    }
                    // Tests whether the point lies strictly within radius of the centre c_x, c_y;
                    // at index 0 the centre is the point itself.
                    if (Math.Sqrt((*(ptr + i_point * 2) - c_x) * (*(ptr + i_point * 2) - c_x) + (*(ptr + i_point * 2 + 1) - c_y) * (*(ptr + i_point * 2 + 1) - c_y)) < radius)
                    {
                        if (i_point > 0)
                        {
                            // Opening a group seeds the sums with both the previous and the
                            // current point and saves the previous centre in p_x, p_y for the
                            // connecting line, and with the later increment avg_count becomes 2.
                            // For example, (100,100) then (104,102) give sums of 204 and 202 and a
                            // centre of (102,101).
                            if (avg_count == 0)
                            {
                                p_x = c_x;
                                p_y = c_y;
                                avg_x += *(ptr + (i_point - 1) * 2);
                                avg_y += *(ptr + (i_point - 1) * 2 + 1);

                                avg_x += *(ptr + i_point * 2);
                                avg_y += *(ptr + i_point * 2 + 1);
                                avg_count++;
                            }
                            else
                            {
                                avg_x += *(ptr + i_point * 2);
                                avg_y += *(ptr + i_point * 2 + 1);
                            }
                            // Each merged point widens the circle by 2 pixels from its base of 50.
                            radius_gap += 2;
                            avg_count++;
                            c_x = avg_x / avg_count;
                            c_y = avg_y / avg_count;
                        }
                    }
                    else
                    {
                        // A point outside the radius closes the group. With no open group, the
                        // lone point itself is drawn; otherwise the truncated integer mean is
                        // drawn, and the line starts from the centre saved when the group opened.
                        if (avg_count == 0)
                        {
                            avg_x = *(ptr + i_point * 2);
                            avg_y = *(ptr + i_point * 2 + 1);
                        }
                        else
                        {
                            avg_x = avg_x / avg_count;
                            avg_y = avg_y / avg_count;
                            c_x = p_x;
                            c_y = p_y;
                        }
                        
                        if (i_point > 1)
                        {
                            
                            drawContext.DrawLine(new System.Windows.Media.Pen(Brushes.Black, 2), new System.Windows.Point(c_x, Resolution[1] - c_y), new System.Windows.Point(avg_x, Resolution[1] - avg_y));
                        }
                            if (i_point > 0)
                        {
                            drawContext.DrawEllipse(brush_ellipse2, new System.Windows.Media.Pen(Brushes.Black, 2), new System.Windows.Point(avg_x, Resolution[1] - avg_y), radius_gap + 3, radius_gap + 3);
                            // Roughly centres the label by shifting it left by half the font size
                            // per digit, less 0.3, and up by half the font size, using integer
                            // halving; for font_size 20 and label 12, the shift is 10 × 1.7 = 17
                            // pixels.
                            drawContext.DrawText(new System.Windows.Media.FormattedText(count.ToString(), System.Globalization.CultureInfo.GetCultureInfo("en-us"), System.Windows.FlowDirection.LeftToRight, new Typeface("Verdana"), font_size, System.Windows.Media.Brushes.Black), new System.Windows.Point((avg_x - ((font_size / 2) * ((count.ToString()).Length-0.3))), Resolution[1] - avg_y - (font_size / 2)));
                        }
                        
                        radius_gap = 50;
                        count = count + 1;
                        avg_count = 0;
                        // The closed group's mean becomes the centre that later points are tested
                        // against.
                        c_x = avg_x;
                        c_y = avg_y;
                        avg_x = 0;
                        avg_y = 0;
                    }
                }
            }
            // A group still open when the data ends is drawn here the same way, joined to its
            // saved previous centre.
            if (avg_count > 0)
            {
                avg_x = avg_x / avg_count;
                avg_y = avg_y / avg_count;
                drawContext.DrawLine(new System.Windows.Media.Pen(Brushes.Black, 2), new System.Windows.Point(p_x, Resolution[1] - p_y), new System.Windows.Point(avg_x, Resolution[1] - avg_y));
                drawContext.DrawEllipse(brush_ellipse2, new System.Windows.Media.Pen(Brushes.Black, 2), new System.Windows.Point(avg_x, Resolution[1] - avg_y), radius_gap + 3, radius_gap + 3);
                drawContext.DrawText(new System.Windows.Media.FormattedText(count.ToString(), System.Globalization.CultureInfo.GetCultureInfo("en-us"), System.Windows.FlowDirection.LeftToRight, new Typeface("Verdana"), font_size, System.Windows.Media.Brushes.Black), new System.Windows.Point((avg_x - ((font_size / 2) * ((count.ToString()).Length-0.3))), Resolution[1] - avg_y - (font_size / 2)));
            }
            drawContext.Close();
            gazeplot_bitmap.Render(drawVisual);
        }
    }
}
