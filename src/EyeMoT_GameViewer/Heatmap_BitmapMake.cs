/*
 * Turns a list of gaze coordinates into a heatmap. For each sample it stamps a precomputed
 * cone-shaped kernel into a float density grid, then recolours only the pixels that stamp covers.
 * LookupTable fills the (2·radius+1)-square kernel that Calc and Calc_movie both read, so it has
 * to be filled before either runs. Calc draws into a WriteableBitmap and can move either way: it
 * adds the kernels of newly reached samples when the count grows and subtracts them when it
 * shrinks. Calc_movie only adds; it paints an OpenCV heatmap layer and then alpha-blends that
 * layer over a background image into an output image. The density grid and the alpha array are
 * x-major (x·height + y), while the colour array is row-major by y with three floats per pixel,
 * and both drawing methods flip y when they write pixels.
 */
using System;
using System.Windows.Media.Imaging;
using System.Windows;

namespace EyeMoT_GameViewer
{
    /// <summary>
    /// Holds references to the arrays and images used by the latest pass. The caller owns all of
    /// them and passes them in again on every call, so the grid and the images carry the
    /// accumulated heatmap from one call to the next.
    /// </summary>
    class Heatmap_BitmapMake
    {

        /// <summary>
        /// Set by Calc to the bitmap it drew into, which is the same object the caller passed as
        /// bitmap_before.
        /// </summary>
        public WriteableBitmap HeatMap_BitMap;
        /// <summary>
        /// Set by both methods to the caller's density array. Arrays are reference types, so writes
        /// made through the pinned pointer are seen by the caller without any copy.
        /// </summary>
        public float[,] pointvalue;
        public int ProgressValue_HeatMap;
        /// <summary>
        /// Both methods declare a parameter with this same name, so inside them Color_a refers to
        /// the parameter and not to this field.
        /// </summary>
        private float[] Color_a;

        /// <summary>
        /// Set by Calc_movie to the output image that receives the blend of background and heatmap.
        /// </summary>
        public OpenCvSharp.IplImage convertedImg2;
        /// <summary>
        /// Set by Calc_movie to the image that holds the heatmap layer before blending.
        /// </summary>
        public OpenCvSharp.IplImage HeatmapImg;

        /// <summary>
        /// Fills lut with a cone centred on cell (radius, radius). A cell gets (radius −
        /// distance)·0.4, truncated to int, or 0 when its truncated distance reaches radius. lut is
        /// written through a flat pointer with rows 2·radius+1 wide, so it must be at least that
        /// size in both dimensions. The loop is the midpoint circle walk: x and z trace one octant
        /// of the edge, and each step fills whole vertical runs at columns ±x and ±z, which
        /// together cover the disc. For radius 10 the centre gets 4, a cell 5 away gets 2 and a
        /// cell 10 away gets 0.
        /// </summary>
        unsafe public int[,] LookupTable(int[,] lut,int radius)
        {
            // x walks outward from 0 and z starts at the radius; e is the midpoint decision value
            // and starts at 1 − radius.
            int x=0;
            int z = radius;
            int e = 1 - z;
            double r = 0;
            double r1, r2, r3, r4;
            // Falloff scale, so the peak value at the centre is radius·0.4 truncated, e.g. 4 for
            // radius 10.
            float A = 0.4F;
            // Pinning lets the 2D array be written as one contiguous row-major block while the
            // pointer is in use.
            fixed (int* pointLUT = &lut[0, 0])
            {
                // Ends once x passes z, which is one octant of the circle; the mirrored writes
                // below fill the rest of the disc.
                while (x <= z)
                {
                    // Squared edge offsets. r2 equals r1 and r4 equals r3 because squaring drops
                    // the sign, so each pair of mirrored columns gets the same values.
                    r1 = Math.Pow(z, 2);
                    r2 = Math.Pow(-z, 2);
                    r3 = Math.Pow(x, 2);
                    r4 = Math.Pow(-x, 2);
                    // Fills the outer columns at ±z, near the left and right sides of the disc,
                    // over rows −x to x−1.
                    for (int i = -x; i < x; i++)
                    {
                        r = Math.Sqrt(Math.Pow(i, 2) + r1);
                        // The int cast means a cell counts as inside only while its truncated
                        // distance is below radius. With radius 10 and r = 9.8 the test is 10 − 9
                        // = 1 > 0, yet (0.2·0.4) still truncates to 0.
                        if (radius - (int)r > 0)
                        {
                            pointLUT[(i + radius) * (radius * 2 + 1) + z + radius] = (int)((radius - r) * A);
                        }
                        else
                        {
                            pointLUT[(i + radius) * (radius * 2 + 1) + z + radius] = 0;
                        }
                        r = Math.Sqrt(Math.Pow(i, 2) + r2);
                        if (radius - (int)r > 0)
                        {
                            pointLUT[(i + radius) * (radius * 2 + 1) - z + radius] = (int)((radius - r) * A);
                        }
                        else
                        {
                            pointLUT[(i + radius) * (radius * 2 + 1) - z + radius] = 0;
                        }
                    }
                    // Fills the inner columns at ±x over rows −z to z−1, the tall middle part of
                    // the disc.
                    for (int i = -z; i < z; i++)
                    {
                        r = Math.Sqrt(Math.Pow(i, 2) + r3);
                        if (radius - (int)r > 0)
                        {
                            pointLUT[(i + radius) * (radius * 2 + 1) + x + radius] = (int)((radius - r) * A);
                        }
                        else
                        {
                            pointLUT[(i + radius) * (radius * 2 + 1) + x + radius] = 0;
                        }
                        r = Math.Sqrt(Math.Pow(i, 2) + r4);
                        if (radius - (int)r > 0)
                        {
                            pointLUT[(i + radius) * (radius * 2 + 1) - x + radius] = (int)((radius - r) * A);
                        }
                        else
                        {
                            pointLUT[(i + radius) * (radius * 2 + 1) - x + radius] = 0;
                        }
                    }
                    // Midpoint step: x always advances. When e is above zero the next edge point
                    // lies one step inward, so z drops by one and e gets the diagonal increment
                    // instead of the straight one.
                    x++;
                    if (e <= 0)
                        e += 2 * x + 1;
                    else
                    {
                        z--;
                        e += 2 * (x - z) + 1;
                    }
                }
            }
            // Returns the same array object that was passed in, now filled.
            return lut;
        }

        /// <summary>
        /// Brings the density grid and the WriteableBitmap in line with the samples between
        /// before_DataCount and DataCount. When the count grows, each new sample's kernel is added.
        /// When it shrinks, the kernels of the dropped samples are subtracted, so stepping back
        /// restores the earlier grid. Equal counts change no pixels but still mark the whole bitmap
        /// dirty. CSV_DataXY[k,0] is x and CSV_DataXY[k,1] is y, and Resolution holds width then
        /// height. The grid is updated whether or not heatmap_bool is set, but colours and pixels
        /// are written only when it is.
        /// </summary>
        unsafe public void Calc(float[] Color_a,float[] PointvalueColor,float[,] pointvalue_calc,int[,] CSV_DataXY,int[] Resolution,int before_DataCount,int DataCount,int radius,bool heatmap_bool,
            float[,] pointvalue_before,WriteableBitmap bitmap_before, int[,] LUT)
        {      
            // Keeps a reference to the caller's grid, which persists between calls and holds the
            // running sum of every stamp applied so far.
            pointvalue = pointvalue_before;
            int XY2, Y2;
            // Full channel value and an alpha offset. With the offset at zero, alpha equals the
            // density below 256 and 255 above it.
            int RColor = 255;
            int Background = 0;


        HeatMap_BitMap = bitmap_before;
            // The back buffer may only be written between Lock and Unlock. Unlock comes at the
            // end, after the dirty rectangle has been added.
            HeatMap_BitMap.Lock();
            // A row is BackBufferStride bytes long, which can exceed width·4, so rows are
            // addressed by stride below.
            byte* BitMap = (byte*)HeatMap_BitMap.BackBuffer;

            // Pinning stops the garbage collector from moving these arrays while raw pointers into
            // them are live. Each array needs at least one element, because the address of element
            // 0 is taken.
            fixed (float* Pointvalue = &pointvalue[0, 0])
            {             
                // Pinned as a flat run of (x, y) pairs: sample k's x is at 2k and its y at 2k+1.
                fixed (int* CSVDataXY = &CSV_DataXY[0, 0])
                {
                    // Three floats per pixel, row-major by y: pixel (x, y) starts at (y·width +
                    // x)·3.
                    fixed (float* PointvalueColor_fix = &PointvalueColor[0])
                    {
                        // Per-pixel alpha, laid out x-major like the density grid: pixel (x, y) is
                        // at x·height + y.
                        fixed (float* Color_a_fix = &Color_a[0])
                        {
                            // Read with i (x offset) as the column and j (y offset) as the row, in
                            // rows 2·radius+1 wide.
                            fixed (int* LUT_fix = &LUT[0, 0])
                            {                         
                                //データ追加の場合
                                if (before_DataCount < DataCount)
                                {
                                    // Walks only the newly added samples, so a run of calls with a
                                    // rising count stamps each sample exactly once.
                                    for (int all_DataCount = before_DataCount; all_DataCount < DataCount; all_DataCount++)
                                    {
                                        // Start of column x in the x-major grid; adding Y2 and the
                                        // offsets gives (x+i)·height + (y+j). With height 600, x
                                        // 100, y 50, i −2 and j 3 that is 98·600 + 53 = 58853.
                                        XY2 = CSVDataXY[all_DataCount * 2] * Resolution[1];
                                        Y2 = CSVDataXY[all_DataCount * 2 + 1];

                                        // The stamp covers offsets −radius to radius−1 on each
                                        // axis, a square 2·radius on a side, so the kernel's last
                                        // row and column are never read.
                                        for (int i = -radius; i < radius; i++)
                                        {
                                            for (int j = -radius; j < radius; j++)
                                            {
                                                // Skips pixels outside the frame; the strict > 0
                                                // tests also skip row 0 and column 0. Without this
                                                // check the pointer writes would land outside the
                                                // grid, colour array and bitmap. Inside the frame,
                                                // kernel cell [j+radius, i+radius] is added to grid
                                                // cell (x+i, y+j).
                                                if (Y2 + j > 0 && Y2 + j < Resolution[1] && CSVDataXY[all_DataCount * 2] + i > 0 && CSVDataXY[all_DataCount * 2] + i < Resolution[0])
                                                {
                                                    *(Pointvalue + (XY2 + Y2 + i * Resolution[1] + j)) = *(Pointvalue + (XY2 + Y2 + i * Resolution[1] + j)) + *(LUT_fix + i + radius + (j + radius) * (radius * 2 + 1));

                                                    //以下描画
                                                    if (heatmap_bool) //ヒートマップにチェック入っていたら
                                                    {
                                                        // Maps the new total v to a colour triple (channels
                                                        // 0, 1, 2) and an alpha. Negative v gives full
                                                        // channel 2 with alpha equal to v. Below 256,
                                                        // channel 1 rises with v while channel 2 stays full.
                                                        // From 256 to 511 channel 2 falls, from 512 to 767
                                                        // channel 0 rises, and from 768 to 1023 channel 1
                                                        // falls. At 1024 and above only channel 0 is full.
                                                        // For v = 600 the triple is (88, 255, 0) with alpha
                                                        // 255.
                                                        if (*(Pointvalue + (XY2 + Y2 + i * Resolution[1] + j)) < 0)
                                                        {
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[all_DataCount * 2] + i) * 3)] = 0;
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[all_DataCount * 2] + i) * 3) + 1] = 0;
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[all_DataCount * 2] + i) * 3) + 2] = RColor;
                                                            // Color_a is indexed x-major like the grid, while
                                                            // the triple above is indexed row-major by y, so the
                                                            // two indexes differ for the same pixel.
                                                            Color_a_fix[XY2 + Y2 + i * Resolution[1] + j] = *(Pointvalue + (XY2 + Y2 + i * Resolution[1] + j)) + Background;
                                                        }
                                                        else if (Pointvalue[XY2 + Y2 + i * Resolution[1] + j] > 0 && Pointvalue[XY2 + Y2 + i * Resolution[1] + j] < 256)
                                                        {
                                                            // For v = 100 the triple is (0, 100, 255) with alpha
                                                            // 100, so low-density areas are drawn partly
                                                            // transparent.
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[all_DataCount * 2] + i) * 3)] = 0;
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[all_DataCount * 2] + i) * 3) + 1] = Pointvalue[XY2 + Y2 + i * Resolution[1] + j];
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[all_DataCount * 2] + i) * 3) + 2] = RColor;
                                                            Color_a_fix[XY2 + Y2 + i * Resolution[1] + j] = *(Pointvalue + (XY2 + Y2 + i * Resolution[1] + j)) + Background;
                                                        }
                                                        else if (Pointvalue[XY2 + Y2 + i * Resolution[1] + j] >= 256 && Pointvalue[XY2 + Y2 + i * Resolution[1] + j] < 512)
                                                        {

                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[all_DataCount * 2] + i) * 3)] = 0;
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[all_DataCount * 2] + i) * 3) + 1] = 255;
                                                            // Channel 2 falls from 255 at v = 256 to 0 at v =
                                                            // 511; v = 300 gives 255 − 44 = 211.
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[all_DataCount * 2] + i) * 3) + 2] = RColor - (Pointvalue[XY2 + Y2 + i * Resolution[1] + j] - 256);
                                                            Color_a_fix[XY2 + Y2 + i * Resolution[1] + j] = RColor + Background;
                                                        }
                                                        else if (Pointvalue[XY2 + Y2 + i * Resolution[1] + j] >= 512 && Pointvalue[XY2 + Y2 + i * Resolution[1] + j] < 768)
                                                        {

                                                            // Channel 0 rises from 0 to 255 across 512–767, e.g.
                                                            // 88 at v = 600.
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[all_DataCount * 2] + i) * 3)] = Pointvalue[XY2 + Y2 + i * Resolution[1] + j] - 512;
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[all_DataCount * 2] + i) * 3) + 1] = 255;
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[all_DataCount * 2] + i) * 3) + 2] = 0;
                                                            Color_a_fix[XY2 + Y2 + i * Resolution[1] + j] = RColor + Background;
                                                        }
                                                        else if (Pointvalue[XY2 + Y2 + i * Resolution[1] + j] >= 768 && Pointvalue[XY2 + Y2 + i * Resolution[1] + j] < 1024)
                                                        {

                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[all_DataCount * 2] + i) * 3)] = 255;
                                                            // Channel 1 falls from 255 to 0 across 768–1023.
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[all_DataCount * 2] + i) * 3) + 1] = RColor - (Pointvalue[XY2 + Y2 + i * Resolution[1] + j] - 768);
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[all_DataCount * 2] + i) * 3) + 2] = 0;
                                                            Color_a_fix[XY2 + Y2 + i * Resolution[1] + j] = RColor + Background;
                                                        }
                                                        else if (Pointvalue[XY2 + Y2 + i * Resolution[1] + j] >= 1024)
                                                        {
                                                            // Saturated: every total of 1024 or more gets this
                                                            // one colour.
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[all_DataCount * 2] + i) * 3)] = 255;
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[all_DataCount * 2] + i) * 3) + 1] = 0;
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[all_DataCount * 2] + i) * 3) + 2] = 0;
                                                            Color_a_fix[XY2 + Y2 + i * Resolution[1] + j] = RColor + Background;
                                                        }
                                                        else
                                                        {
                                                            // Reached when v is exactly 0, or NaN, which fails
                                                            // every comparison above. The pixel gets no colour
                                                            // and zero alpha.
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[all_DataCount * 2] + i) * 3)] = 0;
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[all_DataCount * 2] + i) * 3) + 1] = 0;
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[all_DataCount * 2] + i) * 3) + 2] = 0;
                                                            Color_a_fix[XY2 + Y2 + i * Resolution[1] + j] = 0;
                                                        }

                                                        // An all-zero triple only clears the alpha byte.
                                                        // That hides the pixel in the bitmap but leaves its
                                                        // colour bytes as they were.
                                                        if (PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[all_DataCount * 2] + i) * 3)] == 0
                                                            && PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[all_DataCount * 2] + i) * 3) + 1] == 0
                                                            && PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[all_DataCount * 2] + i) * 3) + 2] == 0)
                                                        {
                                                            // Rows are flipped, so grid row y+j lands on bitmap
                                                            // row height−1−(y+j) and y counts up from the
                                                            // bottom. Each bitmap pixel is 4 bytes.
                                                            BitMap[(Resolution[1] - 1 - (j + Y2)) * HeatMap_BitMap.BackBufferStride + ((CSVDataXY[all_DataCount * 2] + i) * 4 + 3)] = 0;
                                                        }
                                                        else
                                                        {
                                                            // Channel 0 goes to byte 2, channel 1 to byte 1,
                                                            // channel 2 to byte 0 and alpha to byte 3, so the
                                                            // triple is written in reverse byte order.
                                                            BitMap[(Resolution[1] - 1 - (j + Y2)) * HeatMap_BitMap.BackBufferStride + ((CSVDataXY[all_DataCount * 2] + i) * 4 + 2)] = (byte)PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[all_DataCount * 2] + i) * 3)];
                                                            BitMap[(Resolution[1] - 1 - (j + Y2)) * HeatMap_BitMap.BackBufferStride + ((CSVDataXY[all_DataCount * 2] + i) * 4 + 1)] = (byte)PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[all_DataCount * 2] + i) * 3) + 1];
                                                            BitMap[(Resolution[1] - 1 - (j + Y2)) * HeatMap_BitMap.BackBufferStride + (CSVDataXY[all_DataCount * 2] + i) * 4] = (byte)PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[all_DataCount * 2] + i) * 3) + 2];
                                                            BitMap[(Resolution[1] - 1 - (j + Y2)) * HeatMap_BitMap.BackBufferStride + ((CSVDataXY[all_DataCount * 2] + i) * 4 + 3)] = (byte)Color_a[XY2 + Y2 + i * Resolution[1] + j];
                                                        }                                                       
                                                    }
                                                }
                                            }
                                        }                                       
                                    }                                   
                                }
                                //データ再生
                                else if (before_DataCount > DataCount)
                                {
                                    // Walks the samples being dropped, from the new count up to
                                    // the old one, and undoes their stamps in the grid.
                                    for (int t = DataCount; t < before_DataCount; t++)
                                    {
                                        // Same x-major column offset as in the adding branch.
                                        XY2 = CSVDataXY[t * 2] * Resolution[1];
                                        Y2 = CSVDataXY[t * 2 + 1];

                                        for (int i = -radius; i < radius; i++)
                                        {
                                            for (int j = -radius; j < radius; j++)
                                            {
                                                // Same frame test as the adding branch. The same
                                                // kernel cell is subtracted, so removing a sample
                                                // takes away exactly what adding it put in.
                                                if (Y2 + j > 0 && Y2 + j < Resolution[1] && CSVDataXY[t * 2] + i > 0 && CSVDataXY[t * 2] + i < Resolution[0])
                                                {
                                                    *(Pointvalue + (XY2 + Y2 + i * Resolution[1] + j)) = *(Pointvalue + (XY2 + Y2 + i * Resolution[1] + j)) - *(LUT_fix + i + radius + (j + radius) * (radius * 2 + 1));

                                                    //以下描画
                                                    if (heatmap_bool) //ヒートマップにチェック入っていたら
                                                    {

                                                        // Same ramp as the adding branch, but with no
                                                        // separate negative case. Any total at or below zero
                                                        // falls through to the last branch and the pixel is
                                                        // hidden.
                                                        if (Pointvalue[XY2 + Y2 + i * Resolution[1] + j] > 0 && Pointvalue[XY2 + Y2 + i * Resolution[1] + j] < 256)
                                                        {
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3)] = 0;
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 1] = (int)Pointvalue[XY2 + Y2 + i * Resolution[1] + j];
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 2] = RColor;
                                                            Color_a_fix[XY2 + Y2 + i * Resolution[1] + j] = *(Pointvalue + (XY2 + Y2 + i * Resolution[1] + j)) + Background;
                                                        }
                                                        else if (*(Pointvalue + (XY2 + Y2 + i * Resolution[1] + j)) >= 256 && *(Pointvalue + (XY2 + Y2 + i * Resolution[1] + j)) < 512)
                                                        {
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3)] = 0;
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 1] = 255;
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 2] = RColor - ((int)Pointvalue[XY2 + Y2 + i * Resolution[1] + j] - 256);
                                                            Color_a_fix[XY2 + Y2 + i * Resolution[1] + j] = RColor + Background;
                                                        }
                                                        else if (Pointvalue[XY2 + Y2 + i * Resolution[1] + j] >= 512 && Pointvalue[XY2 + Y2 + i * Resolution[1] + j] < 768)
                                                        {
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3)] = (int)Pointvalue[XY2 + Y2 + i * Resolution[1] + j] - 512;
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 1] = 255;
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 2] = 0;
                                                            Color_a_fix[XY2 + Y2 + i * Resolution[1] + j] = RColor + Background;
                                                        }
                                                        else if (Pointvalue[XY2 + Y2 + i * Resolution[1] + j] >= 768 && Pointvalue[XY2 + Y2 + i * Resolution[1] + j] < 1024)
                                                        {
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3)] = 255;
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 1] = RColor - ((int)Pointvalue[XY2 + Y2 + i * Resolution[1] + j] - 768);
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 2] = 0;
                                                            Color_a_fix[XY2 + Y2 + i * Resolution[1] + j] = RColor + Background;
                                                        }
                                                        else if (Pointvalue[XY2 + Y2 + i * Resolution[1] + j] >= 1024)
                                                        {
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3)] = 255;
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 1] = 0;
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 2] = 0;
                                                            Color_a_fix[XY2 + Y2 + i * Resolution[1] + j] = RColor + Background;
                                                        }
                                                        else
                                                        {
                                                            // Reached when the subtraction brings the total to
                                                            // zero or below; colour and alpha are both cleared.
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3)] = 0;
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 1] = 0;
                                                            PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 2] = 0;
                                                            Color_a_fix[XY2 + Y2 + i * Resolution[1] + j] = 0;
                                                        }

                                                        // As in the adding branch, an empty colour only
                                                        // clears the alpha byte.
                                                        if (PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3)] == 0
                                                            && PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 1] == 0
                                                            && PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 2] == 0)
                                                        {
                                                            BitMap[(Resolution[1] - 1 - (j + Y2)) * HeatMap_BitMap.BackBufferStride + ((CSVDataXY[t * 2] + i) * 4 + 3)] = 0;
                                                        }
                                                        else
                                                        {
                                                            // Same byte layout as the adding branch: alpha at
                                                            // byte 3, then channels 0, 1 and 2 at bytes 2, 1 and
                                                            // 0.
                                                            BitMap[(Resolution[1] - 1 - (j + Y2)) * HeatMap_BitMap.BackBufferStride + ((CSVDataXY[t * 2] + i) * 4 + 3)] = (byte)Color_a[XY2 + Y2 + i * Resolution[1] + j];
                                                            BitMap[(Resolution[1] - 1 - (j + Y2)) * HeatMap_BitMap.BackBufferStride + ((CSVDataXY[t * 2] + i) * 4 + 2)] = (byte)PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3)];
                                                            BitMap[(Resolution[1] - 1 - (j + Y2)) * HeatMap_BitMap.BackBufferStride + ((CSVDataXY[t * 2] + i) * 4 + 1)] = (byte)PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 1];
                                                            BitMap[(Resolution[1] - 1 - (j + Y2)) * HeatMap_BitMap.BackBufferStride + (CSVDataXY[t * 2] + i) * 4] = (byte)PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 2];
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }

            // Marks the whole bitmap as changed, not just the stamped squares, so all of it is
            // refreshed once Unlock runs.
            HeatMap_BitMap.AddDirtyRect(new Int32Rect(0, 0, HeatMap_BitMap.PixelWidth, HeatMap_BitMap.PixelHeight));
            HeatMap_BitMap.Unlock();

        }

        /// <summary>
        /// Adds the stamps of samples before_DataCount up to DataCount−1 to the grid and paints
        /// their colours into HeatmapImg2, an image with three bytes per pixel. After each sample
        /// it rebuilds all of convertedImg by blending that layer over BackgroundImg. It never
        /// subtracts, so when DataCount is not greater than before_DataCount nothing is drawn. The
        /// three images are indexed as width by height with three bytes per pixel and their own row
        /// steps. alpha2 scales every pixel's alpha, from 0 (background only) up to 255 (full
        /// heatmap alpha).
        /// </summary>
        unsafe public void Calc_movie(OpenCvSharp.IplImage BackgroundImg,OpenCvSharp.IplImage HeatmapImg2, OpenCvSharp.IplImage convertedImg,int alpha2,float[,] pointvalue_before,float[,] pointvalue_calc,
            float[] PointvalueColor, float[] Color_a,int[,] CSV_DataXY, int[] Resolution, int before_DataCount, int DataCount, 
            int radius, bool heatmap_bool,bool line_bool,bool gazeplot_bool, int[,] LUT)
        {
            // Full channel value for the ramp; unlike Calc, no background offset is added to
            // alpha.
            int R_Color = 255;
            // Shares the caller's grid, so stamps accumulate across calls just as they do in Calc.
            pointvalue = pointvalue_before;
            convertedImg2 = convertedImg;//背景レイヤ用
            HeatmapImg = HeatmapImg2;//Heatmap作成用
            int XY2, Y2;

            // Raw pixel pointer and row step for each image. Rows can carry padding, so each image
            // is addressed with its own WidthStep rather than width·3.
            byte* data = convertedImg2.ImageDataPtr;//背景レイヤ用
            int step = convertedImg2.WidthStep;//背景レイヤ用

            // The heatmap layer keeps its pixels between calls and changes only where a stamp
            // recolours them.
            byte* data2 = HeatmapImg.ImageDataPtr;//HeatMap用
            int step2 = HeatmapImg.WidthStep;//HeatMap用

            // Background pixels are only read; they supply the colour wherever the heatmap layer
            // is empty.
            byte* data3 = BackgroundImg.ImageDataPtr;//背景レイヤ用画像
            int step3 = BackgroundImg.WidthStep;

            // Same pinned layouts as in Calc: x-major grid and alpha, row-major colour triples,
            // flat (x, y) pairs, and kernel rows 2·radius+1 wide.
            fixed (float* Pointvalue = &pointvalue[0, 0])
            {
                
                fixed (int* CSVDataXY = &CSV_DataXY[0, 0])
                {
                    fixed (float* PointvalueColor_fix = &PointvalueColor[0])
                    {
                        fixed (float* Color_a_fix = &Color_a[0])
                        {
                            fixed (int* LUT_fix = &LUT[0, 0])
                            {
                                // Each pass stamps one sample, then recomposites the whole output
                                // frame.
                                for (int t = before_DataCount; t < DataCount; t++)
                                {
                                    // x-major offset of column x; adding Y2 and the offsets gives
                                    // grid cell (x+i)·height + (y+j).
                                    XY2 = CSVDataXY[t * 2] * Resolution[1];
                                    Y2 = CSVDataXY[t * 2 + 1];

                                    for (int i = -radius; i < radius; i++)
                                    {
                                        for (int j = -radius; j < radius; j++)
                                        {
                                            // Frame test as in Calc; row 0 and column 0 are
                                            // skipped as well.
                                            if (Y2 + j > 0 && Y2 + j < Resolution[1] && CSVDataXY[t * 2] + i > 0 && CSVDataXY[t * 2] + i < Resolution[0])
                                            {
                                                *(Pointvalue + (XY2 + Y2 + i * Resolution[1] + j))= *(Pointvalue + (XY2 + Y2 + i * Resolution[1] + j)) + *(LUT_fix + i + radius + (j + radius) * (radius * 2 + 1));

                                                //以下描画
                                                if (heatmap_bool) //ヒートマップにチェック入っていたら
                                                {   //Heatmapを1つのBitMapに描画
                                                    // Same thresholds and colour ramp as Calc. Alpha is
                                                    // the raw total below 256 and 255 from 256 up.
                                                    if (Pointvalue[XY2 + Y2 + i * Resolution[1] + j] < 0)
                                                    {
                                                        PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) +((CSVDataXY[t * 2] + i) * 3)] = 0;
                                                        PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 1] = 0;
                                                        PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 2] = R_Color;
                                                        Color_a_fix[XY2 + Y2 + i * Resolution[1] + j] = Pointvalue[XY2 + Y2 + i * Resolution[1] + j];
                                                    }
                                                    else if (Pointvalue[XY2 + Y2 + i * Resolution[1] + j] > 0 && Pointvalue[XY2 + Y2 + i * Resolution[1] + j] < 256)
                                                    {
                                                        PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3)] = 0;
                                                        PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 1] = Pointvalue[XY2 + Y2 + i * Resolution[1] + j];
                                                        PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 2] = R_Color;
                                                        Color_a_fix[XY2 + Y2 + i * Resolution[1] + j] = Pointvalue[XY2 + Y2 + i * Resolution[1] + j];
                                                    }
                                                    else if (Pointvalue[XY2 + Y2 + i * Resolution[1] + j] >= 256 && Pointvalue[XY2 + Y2 + i * Resolution[1] + j] < 512)
                                                    {
                                                        PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3)] = 0;
                                                        PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 1] = 255;
                                                        PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 2] = R_Color - (Pointvalue[XY2 + Y2 + i * Resolution[1] + j] - 256);
                                                        Color_a_fix[XY2 + Y2 + i * Resolution[1] + j] = R_Color;
                                                    }
                                                    else if (Pointvalue[XY2 + Y2 + i * Resolution[1] + j] >= 512 && Pointvalue[XY2 + Y2 + i * Resolution[1] + j] < 768)
                                                    {
                                                        PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3)] = Pointvalue[XY2 + Y2 + i * Resolution[1] + j] - 512;
                                                        PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 1] = 255;
                                                        PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 2] = 0;
                                                        Color_a_fix[XY2 + Y2 + i * Resolution[1] + j] = R_Color;
                                                    }
                                                    else if (Pointvalue[XY2 + Y2 + i * Resolution[1] + j] >= 768 && Pointvalue[XY2 + Y2 + i * Resolution[1] + j] < 1024)
                                                    {
                                                        PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3)] = 255;
                                                        PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 1] = R_Color - (Pointvalue[XY2 + Y2 + i * Resolution[1] + j] - 768);
                                                        PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 2] = 0;
                                                        Color_a_fix[XY2 + Y2 + i * Resolution[1] + j] = R_Color;
                                                    }
                                                    else if (Pointvalue[XY2 + Y2 + i * Resolution[1] + j] >= 1024)
                                                    {
                                                        PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3)] = 255;
                                                        PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 1] = 0;
                                                        PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 2] = 0;
                                                        Color_a_fix[XY2 + Y2 + i * Resolution[1] + j] = R_Color;
                                                    }
                                                    else
                                                    {
                                                        PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3)] = 0;
                                                        PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 1] = 0;
                                                        PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 2] = 0;
                                                        Color_a_fix[XY2 + Y2 + i * Resolution[1] + j] = 0;
                                                    }

                                                    // An all-zero colour writes nothing, so the layer
                                                    // keeps whatever it already had at that pixel.
                                                    if (PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3)] == 0
                                                        && PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 1] == 0
                                                        && PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 2] == 0)
                                                    {
                                                    }
                                                    else
                                                    {                      
                                                        // Three bytes per pixel: channel 0 goes to byte 2,
                                                        // channel 1 to byte 1 and channel 2 to byte 0. Rows
                                                        // are flipped the same way as in Calc.
                                                        data2[(Resolution[1] - 1 - (j + Y2)) * step2 + ((CSVDataXY[t * 2] + i) * 3 + 2)] = (byte)PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3)];
                                                        data2[(Resolution[1] - 1 - (j + Y2)) * step2 + ((CSVDataXY[t * 2] + i) * 3 + 1)] = (byte)PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 1];
                                                        data2[(Resolution[1] - 1 - (j + Y2)) * step2 + (CSVDataXY[t * 2] + i) * 3] = (byte)PointvalueColor_fix[(Y2 + j) * (Resolution[0] * 3) + ((CSVDataXY[t * 2] + i) * 3) + 2];                                                      
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    //背景レイヤ描画用の処理
                                    for (int i = 0; i < Resolution[0]; i++)
                                    {
                                        // Visits every pixel of the frame. Because this sits
                                        // inside the sample loop, adding k samples in one call
                                        // composites the whole frame k times, and each pass
                                        // overwrites the one before it.
                                        for (int j = 0; j < Resolution[1]; j++)
                                        {
                                            // A black heatmap pixel counts as empty, and the
                                            // background pixel is copied through unchanged.
                                            if (data2[(Resolution[1] - 1 - j) * step2 + (i * 3 + 2)] == 0 && data2[(Resolution[1] - 1 - j) * step2 + (i * 3 + 1)] == 0 && data2[(Resolution[1] - 1- j) * step2 + i * 3] == 0)
                                            {
                                                data[(Resolution[1] - 1 - j) * step + (i * 3 + 2)] = data3[(Resolution[1] - 1 - j) * step3 + (i * 3 + 2)];
                                                data[(Resolution[1] - 1 - j) * step + (i * 3 + 1)] = data3[(Resolution[1] - 1 - j) * step3 + (i * 3 + 1)];
                                                data[(Resolution[1] - 1 - j) * step + i * 3] = data3[(Resolution[1] - 1 - j) * step3 + i * 3];
                                            }
                                            else
                                            {
                                                // Effective alpha is the x-major per-pixel alpha
                                                // scaled by alpha2; alpha 255 with alpha2 128 gives
                                                // 128.
                                                int color_a = (int)(Color_a_fix[j + i * Resolution[1]] * alpha2 / 255F);
                                                // Integer blend out = heat·a/255 + back·(255−a)/255,
                                                // with each term rounded down. With a = 128, heat
                                                // 200 and back 100 this is 100 + 49 = 149.
                                                data[(Resolution[1] - 1 - j) * step + (i * 3 + 2)] = (byte)((data2[(Resolution[1] - 1 - j) * step2 + (i * 3 + 2)] * (color_a) / 255) + (data3[(Resolution[1] - 1 - j) * step3 + (i * 3 + 2)] * (255 - (color_a)) / 255));
                                                data[(Resolution[1] - 1 - j) * step + (i * 3 + 1)] = (byte)((data2[(Resolution[1] - 1 - j) * step2 + (i * 3 + 1)] * (color_a) / 255) + (data3[(Resolution[1] - 1 - j) * step3 + (i * 3 + 1)] * (255 - (color_a)) / 255));
                                                data[(Resolution[1] - 1 - j) * step + i * 3] = (byte)((data2[(Resolution[1] - 1 - j) * step2 + i * 3] * (color_a) / 255) + (data3[(Resolution[1] - 1 - j) * step3 + i * 3] * (255 - (color_a)) / 255));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
