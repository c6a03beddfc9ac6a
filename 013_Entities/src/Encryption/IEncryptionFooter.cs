/*
 * Footer data kept with an encrypted file: length, content hash, version, footer size, tenant id
 * and filter ids, all settable.
 */
using System.Collections.Generic;

namespace Entities.Encryption
{
    public interface IEncryptionFooter
    {
        int Length { get; set; }
        byte[] ContentHash { get; set; }
        int RealVersion { get; set; }
        int FooterSize { get; set; }
        int TenantId { get; set; }
        List<int> FilterIds { get; set; }
    }
}
