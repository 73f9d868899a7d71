// Stand-in for Bass.Net (Un4seen.Bass). Sound output is a device and is not rebuilt here: this plays nothing.
// Every call on handle 0 fails, as BASS's do.

namespace Un4seen.Bass
{
    public static class Bass
    {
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
    }
}
