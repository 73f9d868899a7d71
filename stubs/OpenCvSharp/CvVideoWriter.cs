// Stand-in for OpenCvSharp 2's CvVideoWriter and Cv.FOURCC: no encoder; each frame's pixel rows are written to the file as they are, raw.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace OpenCvSharp
{
    public static class Cv
    {
        public static int FOURCC(char c1, char c2, char c3, char c4)
        {
            return (c1 & 255) | (c2 & 255) << 8 | (c3 & 255) << 16 | (c4 & 255) << 24;
        }
    }

    public class CvVideoWriter : IDisposable
    {
        FileStream stream;

        public CvVideoWriter(string filename, int fourcc, double fps, CvSize frameSize)
        {
            stream = new FileStream(filename, FileMode.Create, FileAccess.Write);
        }

        public unsafe void WriteFrame(IplImage image)
        {
            byte[] row = new byte[image.Width * image.NChannels];
            for (int y = 0; y < image.Height; y++)
            {
                Marshal.Copy((IntPtr)(image.ImageDataPtr + y * image.WidthStep), row, 0, row.Length);
                stream.Write(row, 0, row.Length);
            }
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }
}
