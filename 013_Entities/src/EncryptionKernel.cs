/*
 * Wraps an Encryptor built from a password and exposes stream encryption, footer handling and two
 * string schemes over it. Prepare must run before any other member, because every operation calls
 * through the encryptor field, which stays null until then; IsPrepared reports whether that has
 * happened. Token strings are UTF-8 encoded, encrypted and Base64 encoded as they are.
 * EncryptString lowercases and pads the text, appends its length as a trailing byte and maps
 * backslashes to '|', and DecryptString undoes these steps. The two Encrept helpers only choose
 * between the matching pair.
 */
using Entities.Encryption;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Entities
{
    public class EncryptionKernel
    {
        Encryptor encryptor = null;
        /// <summary>
        /// BuildFooter writes this value into new footers, and it is passed as the version when
        /// decrypting token strings and plain strings.
        /// </summary>
        public const byte Version = 3;
        /// <summary>
        /// EncryptString appends this before encrypting, and DecryptString removes its 18
        /// characters again.
        /// </summary>
        public const string AddTO16 = "123456789123456789";

        public bool IsPrepared()
        {
            return encryptor != null;
        }

        /// <summary>
        /// An empty password throws, and a null one throws on the Length check. Calling this again
        /// replaces the encryptor.
        /// </summary>
        public void Prepare(string password)
        {
            if (password.Length == 0)
            {
                throw new Exception("encryption password cannot be empty");
            }
            encryptor = new Encryptor(password);
        }

        /// <summary>
        /// Supplies the encryptor with the real size and the footer's content hash when a file
        /// stream is decrypted.
        /// </summary>
        private class FileStreamInformation : IStreamInformation
        {
            private IEncryptionFooter footer;
            private long realSize;

            internal FileStreamInformation(IEncryptionFooter footer, long realSize)
            {
                this.footer = footer;
                this.realSize = realSize;
            }

            public long GetRealSize()
            {
                return realSize;
            }

            public byte[] GetCheckSum()
            {
                return footer.ContentHash;
            }
        }

        public void EncryptStream(Stream sourceStream, int length, Stream destinationStream)
        {
            encryptor.EncryptStream(sourceStream, length, destinationStream, false);
        }

        /// <summary>
        /// Uses the footer's Length and RealVersion rather than the Version constant, so the
        /// version comes from the footer.
        /// </summary>
        public bool DecryptStream(Stream sourceStream, Stream destinationStream, IEncryptionFooter footer, long realSize)
        {
            return encryptor.DecryptStream(sourceStream, footer.Length, destinationStream, new FileStreamInformation(footer, realSize), footer.RealVersion);
        }

        public void StoreFooter(Stream stream, int length, List<int> filters, byte[] contentHash, int currentTenantId)
        {
            encryptor.StoreFooter(stream, length, filters, contentHash, currentTenantId);
        }

        public IEncryptionFooter LoadFooter(string fileName, Stream stream, int currentTenantId)
        {
            return encryptor.LoadFooter(fileName, stream, currentTenantId);
        }

        public IEncryptionFooter BuildFooter(int length, List<int> filters, byte[] contentHash, int currentTenantId)
        {
            return encryptor.BuildFooter(Version, length, filters, contentHash, currentTenantId);
        }

        public bool IsEncrypted(Stream stream, ref List<int> filters)
        {
            return encryptor.IsEncrypted(stream, ref filters);
        }

        /// <summary>
        /// Null or empty input comes back unchanged. Otherwise the UTF-8 bytes are encrypted whole
        /// and Base64 encoded, keeping their case, unlike EncryptString.
        /// </summary>
        public string EncryptTokenString(string sourceString)
        {
            if (String.IsNullOrEmpty(sourceString))
            {
                return sourceString;
            }

            string result = "";
            byte[] barr = Encoding.UTF8.GetBytes(sourceString);

            using (MemoryStream sourceStream = new MemoryStream(barr))
            using (MemoryStream destinationStream = new MemoryStream())
            {
                encryptor.EncryptStream(sourceStream, barr.Length, destinationStream, true);
                result = Convert.ToBase64String(destinationStream.ToArray());
            }

            return result;
        }

        public string DecryptTokenString(string sourceString)
        {
            if (String.IsNullOrEmpty(sourceString))
            {
                return sourceString;
            }

            string result = "";

            result = sourceString;

            byte[] barr = Convert.FromBase64String(result);

            using (MemoryStream sourceStream = new MemoryStream(barr))
            using (MemoryStream destinationStream = new MemoryStream())
            {
                // Decrypts using the full byte count and the Version constant, then reads the
                // bytes back as UTF-8.
                encryptor.DecryptStream(sourceStream, barr.Length, destinationStream, null, Version);
                result = Encoding.UTF8.GetString(destinationStream.ToArray());
            }

            return result;
        }


        public string EncryptString(string sourceString)
        {
            if (String.IsNullOrEmpty(sourceString))
            {
                return sourceString;
            }

            string result = "";

            // Padding is added before lowercasing, so "ABC" becomes "abc123456789123456789", and
            // DecryptString later returns "abc" rather than the original case.
            sourceString = sourceString + AddTO16;

            byte[] barr = Encoding.UTF8.GetBytes(sourceString.ToLower());

            using (MemoryStream sourceStream = new MemoryStream(barr))
            using (MemoryStream destinationStream = new MemoryStream())
            {
                encryptor.EncryptStream(sourceStream, barr.Length, destinationStream, true);
                // The last byte before Base64 encoding is the padded string's character count, 21
                // for "ABC". The byte cast keeps only the low 8 bits, so a padded length of 300
                // stores 44.
                result = Convert.ToBase64String(destinationStream.ToArray().Concat(new byte[] { (byte)sourceString.Length }).ToArray());
            }

            result = result.Replace(@"\", "|");

            return result;
        }

        public string DecryptString(string sourceString)
        {
            if (String.IsNullOrEmpty(sourceString))
            {
                return sourceString;
            }

            string result = "";

            result = sourceString;

            result = sourceString.Replace("|", @"\");

            byte[] barr0 = Convert.FromBase64String(result);

            // The trailing byte is the stored length. It is split off and passed as the decrypt
            // length, and the remaining bytes are the ciphertext.
            byte counter = barr0[barr0.Length - 1];

            byte[] barr = new byte[barr0.Length - 1];

            Array.Copy(barr0, 0, barr, 0, barr0.Length - 1);



            using (MemoryStream sourceStream = new MemoryStream(barr))
            using (MemoryStream destinationStream = new MemoryStream())
            {
                encryptor.DecryptStream(sourceStream, counter, destinationStream, null, Version);
                result = Encoding.UTF8.GetString(destinationStream.ToArray());
            }

            // Trailing NUL characters are left out of the length count, then the 18 pad characters
            // are cut; for example, "abc123456789123456789" gives "abc". Text shorter than 18
            // characters after trimming throws.
            result = result.Substring(0, result.TrimEnd('\0').Length - AddTO16.Length);

            return result;
        }

        public string TokenEncreptDecripte(string sourceString, bool Encrept)
        {
            string result = "";
            if (Encrept)
            {
                result = EncryptTokenString(sourceString);
            }
            else
            {
                result = DecryptTokenString(sourceString);
            }

            return result;
        }

        public string EncreptDecripte(string sourceString, bool Encrept)
        {
            string result = "";
            if (Encrept)
            {
                result = EncryptString(sourceString);
            }
            else
            {
                result = DecryptString(sourceString);
            }


            return result;
        }
    }
}
