/*
 * Writes single bytes, byte arrays and little-endian 32-bit integers straight to the stream it
 * wraps. It has no buffering of its own, so Flush only forwards to that stream. Integers pass
 * through a reused scratch array in the byte order that AFBinaryReader.ReadInt32 reads back. Close
 * and both Dispose entry points close the stream unless leaveOpen was set.
 */
using System;
using System.IO;

namespace Entities.Encryption
{
    public class AFBinaryWriter : IDisposable
    {
        protected Stream OutStream;
        private byte[] _buffer;
        private bool _leaveOpen;


        public AFBinaryWriter(Stream output, bool leaveOpen = false)
        {
            if (output == null)
            {
                throw new ArgumentNullException("output");
            }
            if (!output.CanWrite)
            {
                throw new ArgumentException("Argument_StreamNotWritable");
            }
            this._leaveOpen = leaveOpen;
            this.OutStream = output;
            this._buffer = new byte[16];
        }

        public virtual Stream BaseStream
        {
            get
            {
                this.Flush();
                return this.OutStream;
            }
        }

        public virtual void Close()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Unlike the reader, OutStream is kept after disposal. With leaveOpen the writer keeps
        /// working after Dispose. Without it, later writes go to the closed stream.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !this._leaveOpen)
            {
                this.OutStream.Close();
            }
        }

        public virtual void Flush()
        {
            this.OutStream.Flush();
        }

        void IDisposable.Dispose()
        {
            this.Dispose(true);
        }

        public virtual void Write(byte value)
        {
            this.OutStream.WriteByte(value);
        }

        public virtual void Write(byte[] buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            this.OutStream.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Splits the value low byte first. For example, 513 becomes 01 02 00 00 and -1 becomes FF
        /// FF FF FF, matching AFBinaryReader.ReadInt32.
        /// </summary>
        public virtual void Write(int value)
        {
            this._buffer[0] = (byte)value;
            this._buffer[1] = (byte)(value >> 8);
            this._buffer[2] = (byte)(value >> 16);
            this._buffer[3] = (byte)(value >> 24);
            this.OutStream.Write(this._buffer, 0, 4);
        }

    }
}
