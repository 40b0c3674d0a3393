/*
 * A Stream wrapper that hands every capability check, read, write, flush, seek, length and
 * position call unchanged to the stream given to its constructor.
 */
using System.IO;

namespace BlockCiphers
{
	internal partial class PassthroughStream : Stream
	{
		/// <summary>
		/// The caller's stream itself is held, not a copy, and Close on this wrapper closes it.
		/// </summary>
		public PassthroughStream(Stream stream)
		{
			this.J = stream;
		}

		public override bool CanRead
		{
			get
			{
				return this.J.CanRead;
			}
		}

		public override bool CanSeek
		{
			get
			{
				return this.J.CanSeek;
			}
		}

		public override bool CanWrite
		{
			get
			{
				return this.J.CanWrite;
			}
		}

		public override void Flush()
		{
			this.J.Flush();
		}

		public override long Length
		{
			get
			{
				return this.J.Length;
			}
		}

		public override long Position
		{
			get
			{
				return this.J.Position;
			}
			set
			{
				this.J.Position = value;
			}
		}

		public override int Read(byte[] buf, int offset, int count)
		{
			int num = this.J.Read(buf, offset, count);
			return num;
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			return this.J.Seek(offset, origin);
		}

		public override void SetLength(long length)
		{
			this.J.SetLength(length);
		}

		public override void Write(byte[] b, int offset, int count)
		{
			this.J.Write(b, offset, count);
		}

		/// <summary>
		/// The base Close runs first, then the inner stream's; J is kept, so a second Close reaches
		/// the inner stream again.
		/// </summary>
		public override void Close()
		{
			base.Close();
			if (this.J != null)
			{
				this.J.Close();
			}
		}

		internal sealed class ReaderState
		{
			internal ReaderState()
			{
			}
		}
	}
}
