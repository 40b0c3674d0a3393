/*
 * A read-only, non-seekable Stream whose bytes come one at a time from ReadByteCore, with -1
 * marking the end, and whose Length comes from GetLength; subclasses supply the source by
 * overriding those two virtual methods, while Position, Seek, SetLength and Write throw
 * NotSupportedException.
 */
using System;
using System.IO;

namespace BlockCiphers
{
	internal class ByteReaderStream : Stream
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
				return this.GetLength();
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

		public override int Read(byte[] buffer, int offset, int count)
		{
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
				return 0;
			}

			// The first byte is read outside the try, so an IOException there propagates; a -1
			// returns 0 for end of stream.
			int nextByte = this.ReadByteCore();
			if (nextByte == -1)
			{
				return 0;
			}
			buffer[offset] = (byte)nextByte;
			int i = 1;
			// Later IOExceptions end the loop quietly and the bytes already stored count: with
			// count 4 and -1 on the third byte, Read returns 2.
			try
			{
				for (; i < count; i++)
				{
					nextByte = this.ReadByteCore();
					if (nextByte == -1)
					{
						break;
					}
					buffer[offset + i] = (byte)nextByte;
				}
			}
			catch (IOException)
			{
			}
			return i;
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long length)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public virtual int GetLength()
		{
			return 0;
		}

		public virtual int ReadByteCore()
		{
			return 0;
		}

		public override int ReadByte()
		{
			return this.ReadByteCore();
		}
	}
}
