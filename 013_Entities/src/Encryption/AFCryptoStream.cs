using System;
using System.IO;
using System.Security.Cryptography;

namespace Entities.Encryption
{
    /// <summary>
    /// Crypto stream over a block transform that can leave the underlying stream open. Without the
    /// final-block flush, the last partial block is transformed zero-padded and cut back to its own
    /// length, so a stream mode (CFB) gives exactly as many bytes as it was given. Reading treats
    /// the last partial block of the source the same way.
    /// </summary>
    internal class AFCryptoStream : Stream
    {
        private Stream m_stream;
        private ICryptoTransform m_transform;
        private CryptoStreamMode m_mode;
        private bool m_leaveOpen;
        private bool m_flushFinalBlock;
        private int m_blockSize;
        private byte[] m_partial;
        private int m_partialCount;
        private byte[] m_output = new byte[0];
        private int m_outputPos;
        private int m_outputCount;
        private bool m_sourceEnded;
        private bool m_disposed;

        public AFCryptoStream(Stream stream, ICryptoTransform transform, CryptoStreamMode mode,
            bool leaveOpen, bool flushFinalBlock)
        {
            m_stream = stream;
            m_transform = transform;
            m_mode = mode;
            m_leaveOpen = leaveOpen;
            m_flushFinalBlock = flushFinalBlock;
            m_blockSize = transform.InputBlockSize;
            m_partial = new byte[m_blockSize];
        }

        public override bool CanRead { get { return m_mode == CryptoStreamMode.Read; } }
        public override bool CanWrite { get { return m_mode == CryptoStreamMode.Write; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
        public override void Flush() { m_stream.Flush(); }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!CanWrite)
                throw new NotSupportedException();
            if (m_partialCount > 0)
            {
                int n = Math.Min(count, m_blockSize - m_partialCount);
                Buffer.BlockCopy(buffer, offset, m_partial, m_partialCount, n);
                m_partialCount += n;
                offset += n;
                count -= n;
                if (m_partialCount < m_blockSize)
                    return;
                WriteBlocks(m_partial, 0, m_blockSize);
                m_partialCount = 0;
            }
            int whole = count - count % m_blockSize;
            if (whole > 0)
                WriteBlocks(buffer, offset, whole);
            m_partialCount = count - whole;
            Buffer.BlockCopy(buffer, offset + whole, m_partial, 0, m_partialCount);
        }

        private void WriteBlocks(byte[] buffer, int offset, int count)
        {
            byte[] result = new byte[count];
            int n = m_transform.TransformBlock(buffer, offset, count, result, 0);
            m_stream.Write(result, 0, n);
        }

        private byte[] TransformPartialPadded()
        {
            Array.Clear(m_partial, m_partialCount, m_blockSize - m_partialCount);
            byte[] result = new byte[m_blockSize];
            m_transform.TransformBlock(m_partial, 0, m_blockSize, result, 0);
            return result;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!CanRead)
                throw new NotSupportedException();
            int done = 0;
            while (done < count)
            {
                if ((m_outputPos == m_outputCount) && !FillOutput(count - done))
                    break;
                int n = Math.Min(count - done, m_outputCount - m_outputPos);
                Buffer.BlockCopy(m_output, m_outputPos, buffer, offset + done, n);
                m_outputPos += n;
                done += n;
            }
            return done;
        }

        /// <summary>
        /// Reads whole blocks up to the wanted count (one block at least) and transforms them; at
        /// the end of the source a partial block is padded, transformed and cut back.
        /// </summary>
        private bool FillOutput(int wanted)
        {
            if (m_sourceEnded)
                return false;
            int size = Math.Max(m_blockSize, wanted - wanted % m_blockSize);
            byte[] input = new byte[size];
            int read = 0, n;
            while ((read < size) && ((n = m_stream.Read(input, read, size - read)) > 0))
                read += n;
            if (read < size)
                m_sourceEnded = true;
            if (m_output.Length < size)
                m_output = new byte[size];
            int whole = read - read % m_blockSize;
            m_outputCount = (whole > 0) ? m_transform.TransformBlock(input, 0, whole, m_output, 0) : 0;
            m_partialCount = read - whole;
            if (m_partialCount > 0)
            {
                Buffer.BlockCopy(input, whole, m_partial, 0, m_partialCount);
                Buffer.BlockCopy(TransformPartialPadded(), 0, m_output, m_outputCount, m_partialCount);
                m_outputCount += m_partialCount;
            }
            m_outputPos = 0;
            return m_outputCount > 0;
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && !m_disposed)
                {
                    m_disposed = true;
                    if (CanWrite)
                    {
                        if (m_flushFinalBlock)
                        {
                            byte[] last = m_transform.TransformFinalBlock(m_partial, 0, m_partialCount);
                            m_stream.Write(last, 0, last.Length);
                        }
                        else if (m_partialCount > 0)
                            m_stream.Write(TransformPartialPadded(), 0, m_partialCount);
                    }
                    if (!m_leaveOpen)
                        m_stream.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
