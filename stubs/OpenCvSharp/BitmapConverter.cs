// Stand-in for OpenCvSharp 2's OpenCvSharp.Extensions converters: pixel copies between a 3-channel IplImage
// and a System.Drawing.Bitmap or a WPF bitmap (Bgr24).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Media.Imaging;

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        public static unsafe void CopyFrom(this IplImage img, Bitmap bitmap)
        {
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, img.Width, img.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            for (int y = 0; y < img.Height; y++)
            {
                Buffer.MemoryCopy((byte*)data.Scan0 + y * data.Stride, img.ImageDataPtr + y * img.WidthStep, img.WidthStep, img.Width * 3);
            }
            bitmap.UnlockBits(data);
        }

        public static unsafe Bitmap ToBitmap(this IplImage img)
        {
            Bitmap bitmap = new Bitmap(img.Width, img.Height, PixelFormat.Format24bppRgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, img.Width, img.Height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            for (int y = 0; y < img.Height; y++)
            {
                Buffer.MemoryCopy(img.ImageDataPtr + y * img.WidthStep, (byte*)data.Scan0 + y * data.Stride, data.Stride, img.Width * 3);
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }
    }

    public static class WriteableBitmapConverter
    {
        /// <summary>
        /// This stub copies rows without checking that dst matches src in size or pixel format;
        /// OpenCvSharp checks the size and throws ArgumentException on a mismatch.
        /// </summary>
        public static unsafe void ToWriteableBitmap(IplImage src, WriteableBitmap dst)
        {
            dst.Lock();
            for (int y = 0; y < src.Height; y++)
            {
                Buffer.MemoryCopy(src.ImageDataPtr + y * src.WidthStep, (byte*)dst.BackBuffer + y * dst.BackBufferStride, dst.BackBufferStride, src.Width * 3);
            }
            dst.AddDirtyRect(new Int32Rect(0, 0, src.Width, src.Height));
            dst.Unlock();
        }

        public static unsafe IplImage ToIplImage(BitmapSource src)
        {
            IplImage dst = new IplImage(new CvSize(src.PixelWidth, src.PixelHeight), BitDepth.U8, src.Format.BitsPerPixel / 8);
            src.CopyPixels(new Int32Rect(0, 0, src.PixelWidth, src.PixelHeight), (IntPtr)dst.ImageDataPtr, dst.WidthStep * dst.Height, dst.WidthStep);
            return dst;
        }
    }
}
