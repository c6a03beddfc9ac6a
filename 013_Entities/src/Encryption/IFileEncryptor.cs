/*
 * Internal contract for encrypting and decrypting streams and for building, storing and loading
 * the footer described by IEncryptionFooter.
 */
using System.Collections.Generic;
using System.IO;

namespace Entities.Encryption
{
    interface IFileEncryptor
    {
        void EncryptStream(Stream sourceStream, int length, Stream destinationStream, bool flushFinalBlock);
        bool DecryptStream(Stream sourceStream, int length, Stream destinationStream, IStreamInformation info = null);
        /// <summary>
        /// Takes the same values as BuildFooter, matching the footer's Length, FilterIds,
        /// ContentHash and TenantId.
        /// </summary>
        void StoreFooter(Stream stream, int length, List<int> filters, byte[] contentHash, int currentTenantId);
        IEncryptionFooter LoadFooter(Stream stream);
        IEncryptionFooter BuildFooter(int length, List<int> filters, byte[] contentHash,  int currentTenantId);
    }
}
