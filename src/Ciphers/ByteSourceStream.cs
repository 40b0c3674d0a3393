/*
 * Adapts a byte-at-a-time source to the Stream API as a read-only, forward-only stream. Subclasses
 * supply NextByte, which returns a byte value or -1 at the end, and SourceLength, which backs
 * Length. Read and ReadByte both pull through NextByte, while Position, Seek, SetLength and Write
 * throw NotSupportedException.
 */
using System;
using System.IO;

namespace Ciphers
{
    internal class ByteSourceStream : Stream
    {
        /// <summary>
        /// Fills buffer from offset one NextByte call at a time and returns how many bytes were
        /// stored. It returns 0 only when count is 0 or the source is already at its end.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int value = 0;
            int read = 0;
            int result;
            if (buffer == null)
            {
                throw new NullReferenceException();
            }
            // Rejects negative values and ranges that run past the buffer; with length 10 and
            // offset 8, a count of 3 fails because 3 > 10 - 8.
            if (offset < 0 || count < 0 || count > buffer.Length - offset)
            {
                throw new IndexOutOfRangeException();
            }
            if (count == 0)
            {
                result = 0;
            }
            else
            {
                // The first byte is read outside the try, so an IOException here reaches the
                // caller. A -1 means the source is exhausted and yields 0.
                if ((value = NextByte()) == -1)
                {
                    result = 0;
                }
                else
                {
                    buffer[offset] = (byte)value;
                    read = 1;
                    // Once a byte is stored, an IOException ends the loop and the bytes already
                    // read are still returned.
                    try
                    {
                        while (read < count)
                        {
                            if ((value = NextByte()) == -1)
                            {
                                break;
                            }
                            buffer[offset + read] = (byte)value;
                            read++;
                        }
                    }
                    catch (IOException)
                    {
                    }
                    result = read;
                }
            }
            return result;
        }

        public override bool CanRead
        {
            get
            {
                return true;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return false;
            }
        }

        public override bool CanSeek
        {
            get
            {
                return false;
            }
        }

        public virtual int SourceLength()
        {
            return 0;
        }

        /// <summary>
        /// The base returns 0 on every call and never -1, so Read on a plain instance fills the
        /// whole requested count with zeros.
        /// </summary>
        public virtual int NextByte()
        {
            return 0;
        }

        /// <summary>
        /// Passes on NextByte's value unchanged, so -1 marks the end as Stream.ReadByte expects.
        /// </summary>
        public override int ReadByte()
        {
            return NextByte();
        }

        public override void Flush()
        {
        }

        public override long Length
        {
            get
            {
                return SourceLength();
            }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}
