/*
 * A read-only, non-seekable stream base class whose bytes come one at a time from the virtual
 * ReadNextByte, with Length taken from the virtual GetAvailableBytes. Read copies bytes into the
 * caller's buffer until it has count bytes or ReadNextByte returns -1. A subclass supplies its
 * data by overriding those two hooks. Every write, seek and position member throws
 * NotSupportedException.
 */
using System;

namespace BlockCiphers
{
    internal class ForwardOnlyReadStream : System.IO.Stream
    {
        public override bool CanRead
        {
            get
            {
                return true;
            }
        }

        public override bool CanSeek
        {
            get
            {
                return false;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return false;
            }
        }

        public override void Flush()
        {
        }

        public override long Length
        {
            get
            {
                // Length is whatever GetAvailableBytes reports at the moment of the call, so its
                // meaning depends on the subclass override.
                return GetAvailableBytes();
            }
        }

        public override long Position
        {
            get
            {
                throw new System.NotSupportedException();
            }
            set
            {
                throw new System.NotSupportedException();
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int nextByte;
            int bytesRead;

            if( buffer == null)
            {
                throw new System.NullReferenceException();
            }
            // Rejects ranges that run past the buffer end; for example, a 10-byte buffer with
            // offset 4 and count 7 fails because 7 is more than the 6 bytes left.
            if((( offset < 0) || (count < 0)) || (count > (buffer.Length - offset)))
            {
                throw new System.IndexOutOfRangeException();
            }
            // A zero count returns before ReadNextByte is called, so no source byte is consumed.
            if (count == 0)
            {
                return 0;
            }
            nextByte = ReadNextByte();
            // If nothing is available at the start, this returns 0, as Stream callers expect at
            // the end.
            if (nextByte == -1)
            {
                return 0;
            }
            buffer[offset] = (byte)nextByte;
            bytesRead = 1;
            // An IOException after the first byte is swallowed, so the bytes already copied are
            // still returned; an IOException on the first read is outside this try and reaches the
            // caller.
            try
            {
                // For example, a count of 5 against a source that has 3 bytes and then -1 returns
                // 3.
                while (bytesRead < count)
                {
                    nextByte = ReadNextByte();
                    if (nextByte == -1)
                    {
                        break;
                    }
                    buffer[offset + bytesRead] = (byte)nextByte;
                    bytesRead++;
                }
            }
            catch (System.IO.IOException)
            {
            }
            return bytesRead;
        }

        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
            throw new System.NotSupportedException();
        }

        public override void SetLength(long length)
        {
            throw new System.NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new System.NotSupportedException();
        }

        public virtual int GetAvailableBytes()
        {
            return 0;
        }

        public virtual int ReadNextByte()
        {
            return 0;
        }

        public override int ReadByte()
        {
            // The hook's value is returned as is, so a -1 from ReadNextByte is the end marker that
            // Stream.ReadByte callers expect.
            return ReadNextByte();
        }
    }
}
