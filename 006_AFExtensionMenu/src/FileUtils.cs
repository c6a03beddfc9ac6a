using System.IO;

namespace AFExtensionMenu
{
    /// <summary>
    /// Path helpers of the extension.
    /// </summary>
    public static class FileUtils
    {
        public static string GetPathRoot(string path)
        {
            return Path.GetPathRoot(path);
        }
    }
}
