/*
 * Reads bytes and little-endian 32-bit integers from a readable stream it wraps, and throws at end
 * of stream wherever a full value is needed. ReadInt32 fills a 16-byte scratch buffer through
 * FillBuffer and builds the value from it. ReadByte and ReadBytes read the stream directly. Close,
 * the explicit IDisposable.Dispose and the virtual Dispose all clear the stream reference, so any
 * later read throws ObjectDisposedException. The stream itself is closed only when leaveOpen was
 * false.
 */
using System;
using System.IO;

namespace Entities.Encryption
{
    internal class AFBinaryReader : IDisposable
    {
        private Stream m_stream;
        private byte[] m_buffer;
        private bool m_leaveOpen;

        public AFBinaryReader(Stream input, bool leaveOpen = false)
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }
            if (!input.CanRead)
            {
                throw new ArgumentException("Argument_StreamNotReadable");
            }
            m_leaveOpen = leaveOpen;
            m_stream = input;
            // The 16-byte size caps numBytes in FillBuffer. ReadInt32 uses only the first four
            // bytes.
            m_buffer = new byte[16];
        }

        public virtual Stream BaseStream
        {
            get
            {
                return m_stream;
            }
        }

        public virtual void Close()
        {
            Dispose(true);
        }

        /// <summary>
        /// With leaveOpen the stream stays open, but the reference is still cleared below, so the
        /// reader becomes unusable either way. A second call does nothing, because it finds
        /// m_stream null.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !m_leaveOpen)
            {
                Stream stream = m_stream;
                m_stream = null;
                if (stream != null)
                {
                    stream.Close();
                }
            }
            m_stream = null;
            m_buffer = null;
        }

        /// <summary>
        /// Reads exactly numBytes into m_buffer. It loops because Stream.Read may return fewer
        /// bytes than asked. A zero return means end of stream and throws, so a partial value is
        /// never produced. A one-byte request takes the ReadByte path instead.
        /// </summary>
        protected virtual void FillBuffer(int numBytes)
        {
            int num = 0;
            int num2 = 0;
            if (m_stream == null)
            {
                throw new ObjectDisposedException(null, "ObjectDisposed_FileClosed");
            }
            if (numBytes == 1)
            {
                num2 = m_stream.ReadByte();
                if (num2 == -1)
                {
                    throw new EndOfStreamException("IO.EOF_ReadBeyondEOF");
                }
                m_buffer[0] = (byte)num2;
                return;
            }
            do
            {
                num2 = m_stream.Read(m_buffer, num, numBytes - num);
                if (num2 == 0)
                {
                    throw new EndOfStreamException("IO.EOF_ReadBeyondEOF");
                }
                num += num2;
            } while (num < numBytes);
        }

        public virtual byte ReadByte()
        {
            if (m_stream == null)
            {
                throw new ObjectDisposedException(null, "ObjectDisposed_FileClosed");
            }
            int num = m_stream.ReadByte();
            if (num == -1)
            {
                throw new EndOfStreamException("IO.EOF_ReadBeyondEOF");
            }
            return (byte)num;
        }

        /// <summary>
        /// Unlike FillBuffer, running out of data is not an error here. The loop stops at the first
        /// zero-byte read and the array is trimmed to what arrived. For example, asking for 10
        /// bytes with 6 left returns a 6-byte array. A count of 0 returns an empty array after one
        /// zero-length read.
        /// </summary>
        public virtual byte[] ReadBytes(int count)
        {
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count", "ArgumentOutOfRange_NeedNonNegNum");
            }
            if (m_stream == null)
            {
                throw new ObjectDisposedException(null, "ObjectDisposed_FileClosed");
            }
            byte[] array = new byte[count];
            int num = 0;
            do
            {
                // count drops after each read, so it always holds the number of bytes still
                // missing. That keeps num + count within the array.
                int num2 = m_stream.Read(array, num, count);
                if (num2 == 0)
                {
                    break;
                }
                num += num2;
                count -= num2;
            } while (count > 0);
            if (num != array.Length)
            {
                byte[] array2 = new byte[num];
                Buffer.BlockCopy(array, 0, array2, 0, num);
                array = array2;
            }
            return array;
        }

        /// <summary>
        /// Assembles the four bytes least significant first. For example, bytes 01 02 00 00 give
        /// 0x00000201, which is 513. A last byte of 0x80 or more yields a negative value.
        /// </summary>
        public virtual int ReadInt32()
        {
            FillBuffer(4);
            return (int)m_buffer[0] | (int)m_buffer[1] << 8 | (int)m_buffer[2] << 16 | (int)m_buffer[3] << 24;
        }

        void IDisposable.Dispose()
        {
            Dispose(true);
        }
    }
}
