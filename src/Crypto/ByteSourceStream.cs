/*
 * A read-only, forward-only stream that builds every read from a per-byte source. Subclasses
 * supply that source through ReadSourceByte and the reported length through ComputeLength. Read
 * pulls bytes one at a time until the request is met or the source returns -1, and ReadByte passes
 * one source byte straight through. Seeking, writing and Position all throw NotSupportedException.
 */
using System;

namespace Crypto
{
	/// <summary>
	/// Represents an abstract input stream.
	/// </summary>
	/// <remarks>
	/// For documentation on these methods, please see the corresponding methods of the
	/// <see cref="System.IO.FileStream"/> class.
	/// </remarks>
	internal class ByteSourceStream
		: System.IO.Stream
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
				return this.ComputeLength();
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
			int result;
			if ((buffer == null))
			{
				throw new NullReferenceException();
			}
			// The range must fit inside the buffer. For example, with a 10-byte buffer, offset 8
			// and count 3 throws, since only 2 bytes remain.
			if (((offset < 0 || count < 0) || (count > (buffer.Length - offset))))
			{
				throw new IndexOutOfRangeException();
			}
			if ((count == 0))
			{
				result = 0;
			}
			else
			{
				int nextByte = this.ReadSourceByte();
				if ((nextByte == -1))
				{
					// End of data at the first byte returns 0, as Stream.Read normally does.
					result = 0;
				}
				else
				{
					buffer[offset] = (byte)nextByte;
					int total = 1;
					// An IOException after the first byte ends the loop quietly, and the bytes
					// read so far are returned. For example, a failure while reading the third
					// byte yields 2.
					try
					{
						while ((total < count))
						{
							nextByte = this.ReadSourceByte();
							if ((nextByte == -1))
							{
								break;
							}
							buffer[offset + total] = (byte)nextByte;
							total++;
						}
					}
					catch (System.IO.IOException)
					{
					}
					result = total;
				}
			}
			return result;
		}
		public override long Seek(long offset, System.IO.SeekOrigin origin)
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
		/// <summary>
		/// Length reports this value. The base version returns 0.
		/// </summary>
		public virtual int ComputeLength()
		{
			return 0;
		}
		/// <summary>
		/// Read and ReadByte both draw on this, and Read treats -1 as the end of data. The base
		/// version returns 0.
		/// </summary>
		public virtual int ReadSourceByte()
		{
			return 0;
		}
		public override int ReadByte()
		{
			return this.ReadSourceByte();
		}
	}
}
