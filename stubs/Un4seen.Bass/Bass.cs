// Stand-in for Bass.Net (Un4seen.Bass). Sound output is a device and is not rebuilt here: this plays nothing.
// A stream is given a handle only for a file that exists; every call on handle 0 fails, as BASS's do.
using System;
using System.IO;

namespace Un4seen.Bass
{
    public enum BASSInit
    {
        BASS_DEVICE_DEFAULT = 0
    }

    public enum BASSFlag
    {
        BASS_DEFAULT = 0
    }

    public enum BASSAttribute
    {
        BASS_ATTRIB_VOL = 2
    }

    public static class Bass
    {
        static int last_handle;

        public static bool BASS_Init(int device, int freq, BASSInit flags, IntPtr win)
        {
            return true;
        }

        public static int BASS_StreamCreateFile(string file, long offset, long length, BASSFlag flags)
        {
            // Any existing file gets a handle here, whereas BASS returns 0 for one it cannot
            // decode.
            return File.Exists(file) ? ++last_handle : 0;
        }

        public static bool BASS_StreamFree(int handle)
        {
            return handle != 0;
        }

        public static bool BASS_ChannelPlay(int handle, bool restart)
        {
            return handle != 0;
        }

        public static bool BASS_ChannelStop(int handle)
        {
            return handle != 0;
        }

        public static long BASS_ChannelSeconds2Bytes(int handle, double pos)
        {
            // as 44.1 kHz, 16-bit stereo
            return handle != 0 ? (long)(pos * 44100) * 4 : -1;
        }

        public static bool BASS_ChannelSetPosition(int handle, long pos)
        {
            return handle != 0 && pos >= 0;
        }

        public static bool BASS_ChannelSetAttribute(int handle, BASSAttribute attrib, float value)
        {
            return handle != 0;
        }
    }
}
