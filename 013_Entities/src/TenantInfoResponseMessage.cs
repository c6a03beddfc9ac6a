/*
 * Tenant id, name and encryption key; there is no constructor setting defaults, so the strings
 * start null.
 */
using System;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("TenantId={TenantId}, TenantName={TenantName}")]
    public class TenantInfoResponseMessage
    {
        public Int32 TenantId { get; set; }
        public string TenantName { get; set; }
        public string EncryptionKey { get; set; }
    }
}
