/*
 * Parameter and result shapes for Lambda calls. Each class named with Param inherits a
 * test-environment flag, an access key, a secret key and a session token from AmazonLambdaParam.
 * Each class named with Result inherits a success flag, error text and a log from
 * AmazonLambdaResult. The delete calls add a tenant id and a device name, and their results add a
 * Finish flag. The monitor filter sync sends a filter with its rules and tenants and gets back
 * objects holding a key and a version.
 */
using System;
using System.Collections.Generic;

namespace Entities
{
    public class AmazonLambdaParam
    {
        /// <summary>
        /// All three credential strings start empty rather than null.
        /// </summary>
        public AmazonLambdaParam()
        {
            TestEnvironment = false;
            AccessKey = "";
            SecretKey = "";
            SessionToken = "";
        }

        public bool TestEnvironment { get; set; }
        public string AccessKey { get; set; }
        public string SecretKey { get; set; }
        public string SessionToken { get; set; }
    }

    public class AmazonLambdaResult
    {
        public AmazonLambdaResult()
        {
            Success = false;
            Error = "";
            Log = "";
        }

        public bool Success { get; set; }
        public string Error { get; set; }
        public string Log { get; set; }
    }




    public class LambdaDeleteFromSearchParam: AmazonLambdaParam
    {
        public LambdaDeleteFromSearchParam()
        {
            TenantId = -1;
            DeviceName = "";
        }

        public int TenantId { get; set; }
        public string DeviceName { get; set; }
    }

    public class LambdaDeleteFromSearchResult: AmazonLambdaResult
    {
        public LambdaDeleteFromSearchResult ()
        {
            Finish = false;
        }

        public bool Finish { get; set; }
    }

    public class LambdaDeleteTenantFilesParam: AmazonLambdaParam
    {
        public LambdaDeleteTenantFilesParam()
        {
            TenantId = -1;
            DeviceName = "";
        }

        public int TenantId { get; set; }
        public string DeviceName { get; set; }
    }

    public class LambdaDeleteTenantFilesResult: AmazonLambdaResult
    {
        public LambdaDeleteTenantFilesResult()
        {
            Finish = false;
        }

        public bool Finish { get; set; }
    }


    public class LambdaDeleteTenantIndexedFilesParam : AmazonLambdaParam
    {
        public LambdaDeleteTenantIndexedFilesParam()
        {
            TenantId = -1;
            DeviceName = "";
        }

        public int TenantId { get; set; }
        public string DeviceName { get; set; }
    }

    public class LambdaDeleteTenantIndexedFilesResult : AmazonLambdaResult
    {
        public LambdaDeleteTenantIndexedFilesResult()
        {
            Finish = false;
        }

        public bool Finish { get; set; }
    }



    public class LambdaSyncMonitorFilterRule
    {
        public LambdaSyncMonitorFilterRule()
        {
            FilterType = 0;
            MinRepeat = 0;
            Text = "";
        }

        public int FilterType { get; set; }
        public int MinRepeat { get; set; }
        public string Text { get; set; }
    }

    public class LambdaSyncMonitorFilterParam : AmazonLambdaParam
    {
        public LambdaSyncMonitorFilterParam()
        {
            Id = -1;
            Delete = false;
            Active = false;
            TenantId = -1;
            Match = 0;
            // Rules and Tenants start null, so a receiver must handle their absence; Id and
            // TenantId start at -1.
            Rules = null;

            Tenants = null;
        }
        public int Id { get; set; }
        public bool Delete { get; set; }
        public bool Active { get; set; }
        public int TenantId { get; set; }
        public int Match { get; set; }
        public List<LambdaSyncMonitorFilterRule> Rules { get; set; }

        public List<int> Tenants { get; set; }
    }

    public class LambdaSyncMonitorFilterObject
    {
        public LambdaSyncMonitorFilterObject()
        {
            Key = "";
            Version = "";
        }

        /// <summary>
        /// Two objects are equal when both Key and Version match by ordinal string comparison,
        /// including when both are null. Any other type, or null, gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            var item = obj as LambdaSyncMonitorFilterObject;

            return item != null && this.Key == item.Key && this.Version == item.Version;
        }

        /// <summary>
        /// Combines both string hashes with XOR, which is consistent with Equals. A null Key or
        /// Version throws here, and a Key equal to its Version hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            return this.Key.GetHashCode() ^ this.Version.GetHashCode();
        }

        public string Key { get; set; }
        public string Version { get; set; }
    }

    public class LambdaSyncMonitorFilterResult : AmazonLambdaResult
    {
        public LambdaSyncMonitorFilterResult ()
        {
            // Objects starts null rather than empty.
            Objects = null;
        }

        public List<LambdaSyncMonitorFilterObject> Objects { get; set; }
    }
}
