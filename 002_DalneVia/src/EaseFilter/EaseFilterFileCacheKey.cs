/*
 * Key made of a folder Guid and a file name, compared by value so two instances with the same
 * folder and the same case-sensitive name find the same dictionary entry.
 */
using System;
using System.Diagnostics;

namespace DalneVia.EaseFilter
{
    [DebuggerDisplay("FolderId={FolderId}, FileName={FileName}")]
    public class EaseFilterFileCacheKey
    {
        public Guid FolderId { get; set; }
        public string FileName { get; set; }

        public override bool Equals(object obj)
        {
            EaseFilterFileCacheKey file = (EaseFilterFileCacheKey)obj;
            return this.FolderId == file.FolderId && this.FileName == file.FileName;
        }

        public override int GetHashCode()
        {
            // XOR of the two field hashes, so keys that Equals treats as equal also hash equally.
            return this.FolderId.GetHashCode() ^ this.FileName.GetHashCode();
        }
    }
}
