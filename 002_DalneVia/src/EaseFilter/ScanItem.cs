/*
 * ScanItem describes one directory entry. ScanStackItem holds one level of a directory walk: its
 * root path, its listed entries and a cursor position.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Diagnostics;

using EaseFilterApi;

namespace DalneVia.EaseFilter
{
    [DebuggerDisplay("Name={Name}, IsDirectory={IsDirectory}")]
    public class ScanItem
    {
        public string Name { get; set; }
        public bool IsDirectory { get; set; }
        public DateTime LastModified { get; set; }
        public long Size { get; set; }
        public string Extension { get; set; }
    }

    [DebuggerDisplay("RootFullName={RootFullName}, Index={Index}, MaxIndex={MaxIndex}")]
    public class ScanStackItem
    {
        public string RootFullName { get; set; }
        public List<ScanItem> Items { get; set; }
        public int Index { get; set; }
        public int MaxIndex { get; set; }
        public bool LastScannedFound { get; set; }

        /// <summary>
        /// True only when LastScannedFound is set and the cursor has moved past MaxIndex; for
        /// example, with MaxIndex 3, Index must be 4 or more.
        /// </summary>
        public bool IsLastScanned()
        {
            return LastScannedFound && (Index > MaxIndex);
        }
    }
}
