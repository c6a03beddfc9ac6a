/*
 * Manages marker files whose existence and recent write time act as a flag. Create, Delete and
 * Check all resolve the name through GetFullFileName to one shared folder, so they agree on the
 * path for a given name.
 */
using System;
using System.IO;

namespace UpdateKernel
{
    public class SignalFile
    {
        /// <summary>
        /// Uses a fixed subfolder of the common application data folder, falls back to the
        /// application base directory when that folder is unknown or missing, and creates the
        /// chosen folder if needed.
        /// </summary>
        private static string GetFullFileName(string fileName)
        {
            var dataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string cacheFilePath;
            if (String.IsNullOrEmpty(dataFolder) || !Directory.Exists(dataFolder))
            {
                cacheFilePath = AppDomain.CurrentDomain.BaseDirectory;
            }
            else
            {
                cacheFilePath = Path.Combine(dataFolder, "Welravex");
            }

            if (!Directory.Exists(cacheFilePath))
            {
                Directory.CreateDirectory(cacheFilePath);
            }

            return Path.Combine(cacheFilePath, fileName);
        }

        public static void Create(string fileName)
        {
            string full = GetFullFileName(fileName);
            if (File.Exists(full))
            {
                File.Delete(full);
            }

            using (var fs = new FileStream(full, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
            {
                // One byte is enough, because Check looks only at existence and write time.
                fs.WriteByte(0);
            }
        }

        public static void Delete(string fileName, bool lockError = false)
        {
            try
            {
                string full = GetFullFileName(fileName);
                if (File.Exists(full))
                {
                    File.Delete(full);
                }
            }
            catch
            {
                // With lockError set, any failure is swallowed, including a failure to resolve or
                // create the folder.
                if (lockError == false) throw;
            }
        }

        public static bool Check(string fileName)
        {
            string full = GetFullFileName(fileName);
            if (File.Exists(full))
            {
                DateTime fileWriteTime = File.GetLastWriteTimeUtc(full);
                DateTime currentTime = DateTime.UtcNow;
                TimeSpan delta = fileWriteTime - currentTime;
                // Fresh means written within 600 seconds either side of now: a write 540 seconds
                // ago gives true and one 700 seconds ago gives false; Math.Abs also accepts a
                // write time up to ten minutes ahead.
                return Math.Abs(delta.TotalSeconds) < 600;
            }
            return false;
        }
    }
}
