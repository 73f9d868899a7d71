// Stand-in for OpenCvSharp 2's IplImage, CvSize and BitDepth: an 8-bit image buffer in pinned memory, rows padded to 4 bytes.
using System.Runtime.InteropServices;

namespace OpenCvSharp
{
    /// <summary>
    /// These imitate OpenCvSharp's image types, but pixels live in a pinned managed array freed by
    /// the finalizer, not in native OpenCV memory.
    /// </summary>
    public enum BitDepth
    {
        U8 = 8
    }

    public struct CvSize
    {
        public int Width;
        public int Height;

        public CvSize(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }

    public unsafe class IplImage
    {
        GCHandle data_handle;

        public int Width { get; private set; }
        public int Height { get; private set; }
        public int NChannels { get; private set; }
        public int WidthStep { get; private set; }
        public byte* ImageDataPtr { get; private set; }

        public IplImage()
        {
        }

        public IplImage(CvSize size, BitDepth depth, int channels)
        {
            Width = size.Width;
            Height = size.Height;
            NChannels = channels;
            WidthStep = (Width * channels + 3) / 4 * 4;
            data_handle = GCHandle.Alloc(new byte[WidthStep * Height], GCHandleType.Pinned);
            ImageDataPtr = (byte*)data_handle.AddrOfPinnedObject();
        }

        ~IplImage()
        {
            if (data_handle.IsAllocated) data_handle.Free();
        }
    }
}
