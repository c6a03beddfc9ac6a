/*
 * Wraps two Ver3Encryptor instances: one built from the given password and a fallback built from
 * an empty string. It decides which decrypted output to keep by checking it against an expected
 * checksum. Encryption and every footer operation go only to the password-based encryptor.
 * Decryption rewinds both streams between attempts, so both streams must allow setting Position.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace Entities.Encryption
{
    class AggregateEncryptor : IFileEncryptor
    {
        /// <summary>
        /// rightPassEncryptor handles all encryption, footers and the first decryption.
        /// wrongPassEncryptor is used only for the second decryption attempt.
        /// </summary>
        Ver3Encryptor rightPassEncryptor;
        Ver3Encryptor wrongPassEncryptor;


        internal AggregateEncryptor(string password)
        {
            rightPassEncryptor = new Ver3Encryptor(password);
            wrongPassEncryptor = new Ver3Encryptor("");
        }


        public void EncryptStream(Stream sourceStream, int length, Stream destinationStream, bool flushFinalBlock)
        {
            rightPassEncryptor.EncryptStream(sourceStream, length, destinationStream, flushFinalBlock);
        }

        /// <summary>
        /// Without info, the first decryption is kept and true is returned unchecked. With info, a
        /// checksum mismatch triggers a retry with the fallback encryptor. If that also mismatches,
        /// the source is decrypted once more with the password, so the destination ends with the
        /// password-based output, and false is returned.
        /// </summary>
        public bool DecryptStream(Stream sourceStream, int length, Stream destinationStream, IStreamInformation info = null)
        {
            rightPassEncryptor.DecryptStream(sourceStream, length, destinationStream, null);
            if (info != null && !IsHashValid(destinationStream, info))
            {
                sourceStream.Position = 0;
                destinationStream.Position = 0;
                wrongPassEncryptor.DecryptStream(sourceStream, length, destinationStream, null);
                if (!IsHashValid(destinationStream, info))
                {
                    sourceStream.Position = 0;
                    destinationStream.Position = 0;
                    rightPassEncryptor.DecryptStream(sourceStream, length, destinationStream, null);
                    return false;
                }

            }
            return true;
        }

        public void StoreFooter(Stream stream, int length, List<int> filters, byte[] contentHash, int currentTenantId)
        {
            rightPassEncryptor.StoreFooter(stream, length, filters, contentHash, currentTenantId);
        }

        public IEncryptionFooter LoadFooter(Stream stream)
        {
            return rightPassEncryptor.LoadFooter(stream);
        }

        public IEncryptionFooter BuildFooter(int length, List<int> filters, byte[] contentHash, int currentTenantId)
        {
            return rightPassEncryptor.BuildFooter(length, filters, contentHash, currentTenantId);
        }

        /// <summary>
        /// Rewinds the stream and compares the checksum of its first GetRealSize() bytes with the
        /// expected one. A real size of zero counts as valid without any check.
        /// </summary>
        bool IsHashValid(Stream stream, IStreamInformation info)
        {
            stream.Position = 0;
            if (info.GetRealSize() == 0) return true;

            var calculated = Utils.CalculateChecksum(stream, 0, info.GetRealSize());
            return calculated.SequenceEqual(info.GetCheckSum());
        }
    }
}
