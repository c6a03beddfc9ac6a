/*
 * Records a file name together with the time it was opened.
 */
using System;
using System.Diagnostics;

namespace DalneVia.EaseFilter
{
    [DebuggerDisplay("FileName={FileName}, OpenTime={OpenTime}")]
    public class EaseFilterRecentlyOpenedFile
    {
        public string FileName { get; set; }
        public DateTime OpenTime { get; set; }
    }
}
