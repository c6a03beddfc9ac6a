/*
 * String-keyed settings dictionary whose constructor seeds "BackendVersion" with "V1", so the
 * BackendVersion getter finds its key.
 */
using System.Collections.Generic;

namespace Entities
{
    public class BackendSettings : Dictionary<string, object>
    {
        public string BackendVersion
        {
            get { return this["BackendVersion"].ToString(); }
            set { this["BackendVersion"] = value; }
        }

        public BackendSettings() : base()
        {
            BackendVersion = "V1";
        }
    }
}
