using System.IO;
using DalneVia.Common;

namespace DalneVia.Helpers
{
    /// <summary>
    /// A FileStream that holds a lock in AgentGlobal.FileLocker for its whole lifetime.
    /// </summary>
    public class LockedFileStream : FileStream
    {
        private LockedFileStream(string path, FileMode mode, FileAccess access, FileShare share)
            : base(path, mode, access, share)
        {

        }
        public static LockedFileStream Create(string path, FileMode mode, FileAccess access, string comment)
        {
            // FileShare.Read is what FileStream shares without one.
            return Create(path, mode, access, FileShare.Read, comment);
        }
        public static LockedFileStream Create(string path, FileMode mode, FileAccess access, FileShare share, string comment)
        {
            // The lock is taken before the file is opened. If the open throws, the lock is
            // released here.
            AgentGlobal.FileLocker.Lock(path, access, comment);
            try
            {
                return new LockedFileStream(path, mode, access, share);
            }
            catch
            {
                AgentGlobal.FileLocker.Unlock(path);
                throw;
            }
        }
        /// <summary>
        /// Unlock is called after base disposal, and only when disposing, so a finalizer never
        /// touches FileLocker.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                AgentGlobal.FileLocker.Unlock(Name);
            }
        }
    }
}
