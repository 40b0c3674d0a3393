using System;
using System.IO;

namespace Ciphers
{
    internal class ByteSourceStream : Stream
    {
        public override int Read(byte[] buffer, int offset, int count)
        {
            int value = 0;
            int read = 0;
            int result;
            if (buffer == null)
            {
                throw new NullReferenceException();
            }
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
                if ((value = NextByte()) == -1)
                {
                    result = 0;
                }
                else
                {
                    buffer[offset] = (byte)value;
                    read = 1;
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
                bool result = true;
                return result;
            }
        }

        public override bool CanWrite
        {
            get
            {
                bool result = false;
                return result;
            }
        }

        public override bool CanSeek
        {
            get
            {
                bool result = false;
                return result;
            }
        }

        public virtual int SourceLength()
        {
            int result = 0;
            return result;
        }

        public virtual int NextByte()
        {
            int result = 0;
            return result;
        }

        public override int ReadByte()
        {
            int result = NextByte();
            return result;
        }

        public override void Flush()
        {
        }

        public override long Length
        {
            get
            {
                long result = SourceLength();
                return result;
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
