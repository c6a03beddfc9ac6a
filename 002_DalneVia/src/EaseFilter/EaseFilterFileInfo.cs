/*
 * Plain data holder for one file's name, temporary full path, extension, modification time, size
 * and a merge flag; the constructor gives every field an empty or zero default, so no string
 * starts out null.
 */
using System;
using System.Diagnostics;
using EaseFilterApi;

namespace DalneVia.EaseFilter
{
    [DebuggerDisplay("Name={Name}, LastModified={LastModified}, Size={Size}, ForMerge={ForMerge}")]
    public class EaseFilterFileInfo
    {
        public EaseFilterFileInfo()
        {
            Name = "";
            TempFullName = "";
            Extension = "";
            LastModified = new DateTime();
            Size = 0;
            ForMerge = false;
        }

        public string Name { get; set; }
        public string TempFullName { get; set; }
        public string Extension { get; set; }
        public DateTime LastModified { get; set; }
        public long Size { get; set; }
        public bool ForMerge { get; set; }
    }
}
