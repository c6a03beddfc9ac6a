/*
 * Request carrying a tenant id, a device id and a set of process names. Both ids start at -1 and
 * the set starts empty rather than null.
 */
using System.Collections.Generic;

namespace Entities
{
    #region Statistic

    public class TempV2StatisticRequest
    {
        public TempV2StatisticRequest()
        {
            TenantId = -1;
            DeviceId = -1;
            // A HashSet with the default comparer keeps each name once. Names that differ only in
            // case count as separate entries.
            ProcessesNames = new HashSet<string>();
        }

        public int TenantId { get; set; }
        public int DeviceId { get; set; }
        public HashSet<string> ProcessesNames { get; set; }
    }

    #endregion
}
