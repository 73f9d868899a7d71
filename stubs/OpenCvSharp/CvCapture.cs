// Stand-in for OpenCvSharp 2's CvCapture and CaptureProperty. Video decoding is not rebuilt here:
// the constructor throws, as OpenCV does for a file that it cannot open, so the viewer falls back to the .png or to no background.
using System;

namespace OpenCvSharp
{
    public enum CaptureProperty
    {
        PosMsec = 0,
        PosFrames = 1
    }

    public class CvCapture
    {
        public CvCapture(string filename)
        {
            throw new NotSupportedException("Video decoding is not available: " + filename);
        }

        public int FrameCount { get; }
        public double Fps { get; }
        public int PosFrames { get; }

        public IplImage QueryFrame()
        {
            return null;
        }

        public void SetCaptureProperty(CaptureProperty property, double value)
        {
        }

        public void Dispose()
        {
        }
    }
}
