/*
 * Creates the directory at a path only when it does not yet exist, returning null when it already
 * does.
 */
using System.IO;

namespace EyeMoT_GameViewer
{
    public static class DirectoryUtils
    {
        public static DirectoryInfo SafeCreateDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                return null;
            }
            return Directory.CreateDirectory(path);
        }
    }
}
