using System;
using System.IO;

namespace DalneVia.Helpers
{
    /// <summary>
    /// Reads a file's plain content: an encrypted file is decrypted as it is read.
    /// </summary>
    public class DecryptFileStream : Stream
    {
        public DecryptFileStream(string path, FileShare share)
        {
            throw new NotImplementedException("see issue 9");
        }

        public override bool CanRead { get { throw new NotImplementedException("see issue 9"); } }
        public override bool CanSeek { get { throw new NotImplementedException("see issue 9"); } }
        public override bool CanWrite { get { throw new NotImplementedException("see issue 9"); } }
        public override long Length { get { throw new NotImplementedException("see issue 9"); } }
        public override long Position
        {
            get { throw new NotImplementedException("see issue 9"); }
            set { throw new NotImplementedException("see issue 9"); }
        }
        public override void Flush() { throw new NotImplementedException("see issue 9"); }
        public override int Read(byte[] buffer, int offset, int count) { throw new NotImplementedException("see issue 9"); }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotImplementedException("see issue 9"); }
        public override void SetLength(long value) { throw new NotImplementedException("see issue 9"); }
        public override void Write(byte[] buffer, int offset, int count) { throw new NotImplementedException("see issue 9"); }
    }
}
