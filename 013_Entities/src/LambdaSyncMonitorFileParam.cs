/*
 * Parameter and result for a Lambda call about one file. The request carries a tenant id (starting
 * at -1), a key and a version. The result returns a FileState string and a Filters list, which
 * stays null until set.
 */
using System.Collections.Generic;

namespace Entities
{
    public class LambdaSyncMonitorFileParam : AmazonLambdaParam
    {
        public LambdaSyncMonitorFileParam()
        {
            TenantId = -1;
            Key = "";
            Version = "";
        }

        public int TenantId { get; set; }
        public string Key { get; set; }
        public string Version { get; set; }
    }

    public class LambdaSyncMonitorFileResult : AmazonLambdaResult
    {
        public LambdaSyncMonitorFileResult()
        {
            FileState = "";
            Filters = null;
        }

        public string FileState { get; set; }
        public List<int> Filters { get; set; }
    }
}
