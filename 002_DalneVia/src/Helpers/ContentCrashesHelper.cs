using System;
using System.Collections.Generic;

namespace DalneVia.Helpers
{
    /// <summary>
    /// Remembers the files being parsed, so that files that crashed the parser are found at the
    /// next start and kept out of content search.
    /// </summary>
    public static class ContentCrashesHelper
    {
        public static int ProcessContentCrashes()
        {
            throw new NotImplementedException("see issue 8");
        }

        public static void PutContentCrashes(IEnumerable<int> fileIds, long crashEpisodeTime)
        {
            throw new NotImplementedException("see issue 8");
        }

        public static void RemoveContentCrashes(long crashEpisodeTime)
        {
            throw new NotImplementedException("see issue 8");
        }
    }
}
