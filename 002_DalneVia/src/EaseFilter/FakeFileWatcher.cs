/*
 * IFileWatcher implementation that does nothing: Start, Stop and the drive-rule call are empty,
 * GetUserName returns an empty string, and the stored observer is never called.
 */
using System.Collections.Generic;

namespace DalneVia.EaseFilter
{
    internal class FakeFileWatcher : IFileWatcher
    {
        private IFileWatcherObserver observer;

        public FakeFileWatcher(IFileWatcherObserver observer)
        {
            this.observer = observer;
        }

        void IFileWatcher.Start()
        {
        }

        void IFileWatcher.Stop()
        {
        }

        string IFileWatcher.GetUserName(byte[] sid)
        {
            return "";
        }

        void IFileWatcher.FirstApplyDriveRules(Dictionary<string, DriveDictionaryItem> driveDictionary)
        {
        }
    }
}
