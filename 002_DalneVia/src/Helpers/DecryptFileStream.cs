using System;
using System.Collections.Generic;
using System.IO;
using AFAgentServiceCommon.Classes;
using DalneVia.Common;

namespace DalneVia.Helpers
{
    /// <summary>
    /// Reads a file's plain content: an encrypted file is decrypted when it is opened (throwing
    /// EEncrDyDiffCustomerException for another tenant's file), any other file is read as it is.
    /// </summary>
    public class DecryptFileStream : Stream
    {
        private Stream stream;

        public DecryptFileStream(string path, FileShare share)
        {
            FileStream file = AgentGlobal.CreateReadableFileStream(path, share);
            try
            {
                List<int> filters = new List<int>();
                if (!AgentGlobal.EncryptionKernel.IsEncrypted(file, ref filters))
                {
                    stream = file;
                    return;
                }
                stream = new MemoryStream(new EncryptionExecutor(AgentGlobal.EncryptionKernel).Decrypt(path, file, ServerApi.Settings.Tenant.Id, true));
                file.Dispose();
            }
            catch
            {
                file.Dispose();
                throw;
            }
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return true; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { return stream.Length; } }
        public override long Position
        {
            get { return stream.Position; }
            set { stream.Position = value; }
        }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) { return stream.Read(buffer, offset, count); }
        public override long Seek(long offset, SeekOrigin origin) { return stream.Seek(offset, origin); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
        public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                stream.Dispose();
            base.Dispose(disposing);
        }
    }
}
