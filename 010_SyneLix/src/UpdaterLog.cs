using System;
using System.IO;
using System.Text;

namespace SyneLix
{
    /// <summary>
    /// The updater's log, Log\UpdaterLog.txt beside the program: timestamped lines appended across
    /// runs, errors with their stack, and a progress suffix that rewrites the end of the last line.
    /// </summary>
    public class UpdaterLog : IDisposable
    {
        private readonly FileStream file;
        private long lineEnd;

        public UpdaterLog()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory + @"Log\";
            Directory.CreateDirectory(folder);
            file = new FileStream(folder + "UpdaterLog.txt", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        }

        public void AddLine(string line)
        {
            lock (file)
            {
                file.Seek(0, SeekOrigin.End);
                Write("\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line);
                lineEnd = file.Position;
            }
        }

        public void ChangeSuffix(string suffix)
        {
            lock (file)
            {
                file.SetLength(lineEnd);
                file.Seek(lineEnd, SeekOrigin.Begin);
                Write(suffix);
            }
        }

        public void PublishError(Exception e)
        {
            AddLine("ERROR: " + e);
        }

        public void PublishError(string message)
        {
            AddLine("ERROR: " + message);
        }

        private void Write(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            file.Write(bytes, 0, bytes.Length);
            file.Flush();
        }

        public void Dispose()
        {
            lock (file)
            {
                file.Dispose();
            }
        }
    }
}
