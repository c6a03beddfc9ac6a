using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Entities;
using Entities.Encryption;

namespace AFAgentServiceCommon.Classes
{
    /// <summary>
    /// File-level work over an EncryptionKernel: an encrypted file holds the cipher text followed
    /// by the footer; decrypting in place leaves only the plain content.
    /// </summary>
    public class EncryptionExecutor
    {
        // First bytes of the documents a broken file may be restored to: OLE compound files
        // (doc, xls, ppt, sldprt), zip packages (docx, xlsx, pptx) and pdf.
        private static readonly byte[][] documentSignatures =
        {
            new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 },
            new byte[] { 0x50, 0x4B, 0x03, 0x04 },
            new byte[] { 0x25, 0x50, 0x44, 0x46 }
        };

        private EncryptionKernel kernel;

        public EncryptionExecutor(EncryptionKernel kernel)
        {
            this.kernel = kernel;
        }

        /// <summary>
        /// True when the file ends with a footer the kernel recognises; its filter ids are added
        /// to filters. A file that is not there holds no encrypted data.
        /// </summary>
        public bool IsFileEncrypted(string fileName, ref List<int> filters, bool updateLastAccess)
        {
            if (!File.Exists(fileName))
                return false;
            using (var stream = SystemUtils.CreateReadableFileStream(fileName, FileShare.ReadWrite, updateLastAccess))
                return kernel.IsEncrypted(stream, ref filters);
        }

        /// <summary>
        /// The footer at the end of the file; throws when the file is not encrypted, and
        /// EEncrDyDiffCustomerException when another tenant encrypted it.
        /// </summary>
        public IEncryptionFooter LoadFooter(string fileName, int tenantId)
        {
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return kernel.LoadFooter(fileName, stream, tenantId);
        }

        /// <summary>
        /// Replaces the file's content by its cipher text followed by the footer (the content
        /// filters found in it, the content hash and the tenant). Unless updateFileTimes is set,
        /// the file keeps its times.
        /// </summary>
        public void EncryptFileInplace(string fileName, List<int> filters, int tenantId, bool updateFileTimes)
        {
            byte[] content = File.ReadAllBytes(fileName);
            byte[] hash = Utils.CalculateChecksum(new MemoryStream(content), 0, content.Length);
            var encrypted = new MemoryStream();
            kernel.EncryptStream(new MemoryStream(content), content.Length, encrypted);
            kernel.StoreFooter(encrypted, content.Length, filters, hash, tenantId);
            WriteContent(fileName, encrypted.ToArray(), updateFileTimes);
        }

        /// <summary>
        /// Replaces the file's content by its decrypted content. Unless updateFileTimes is set,
        /// the file keeps its times.
        /// </summary>
        public void DecryptFileInplace(string fileName, int tenantId, bool updateFileTimes)
        {
            byte[] decrypted;
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                decrypted = Decrypt(fileName, stream, tenantId, true);
            WriteContent(fileName, decrypted, updateFileTimes);
        }

        /// <summary>
        /// A broken file is cipher text that lost its footer. A footer is added and the content
        /// decrypted; the file is replaced only when that gives a document it did not hold before.
        /// </summary>
        public bool AddFooterToBrokenFileAndDecrypt(string fileName, int tenantId)
        {
            byte[] content = File.ReadAllBytes(fileName);
            if (HasDocumentSignature(content))
                return false;
            var withFooter = new MemoryStream();
            withFooter.Write(content, 0, content.Length);
            kernel.StoreFooter(withFooter, content.Length, null, new byte[20], tenantId);
            byte[] decrypted = Decrypt(fileName, new MemoryStream(withFooter.ToArray()), tenantId, false);
            if (!HasDocumentSignature(decrypted))
                return false;
            WriteContent(fileName, decrypted, false);
            return true;
        }

        public byte[] Decrypt(string fileName, Stream stream, int tenantId, bool checkHash)
        {
            IEncryptionFooter footer = kernel.LoadFooter(fileName, stream, tenantId);
            using (var decrypted = new MemoryStream())
            {
                if (!kernel.DecryptStream(stream, decrypted, footer, checkHash ? footer.Length : 0))
                    throw new Exception(string.Format("File {0} can't be decrypted with this key", fileName));
                return decrypted.ToArray();
            }
        }

        private static bool HasDocumentSignature(byte[] content)
        {
            return documentSignatures.Any(s => content.Length >= s.Length && content.Take(s.Length).SequenceEqual(s));
        }

        private static void WriteContent(string fileName, byte[] content, bool updateFileTimes)
        {
            var info = new FileInfo(fileName);
            DateTime created = info.CreationTimeUtc, written = info.LastWriteTimeUtc, accessed = info.LastAccessTimeUtc;
            File.WriteAllBytes(fileName, content);
            if (!updateFileTimes)
            {
                File.SetCreationTimeUtc(fileName, created);
                File.SetLastWriteTimeUtc(fileName, written);
                File.SetLastAccessTimeUtc(fileName, accessed);
            }
        }
    }
}
