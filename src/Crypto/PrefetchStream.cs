/*
 * Wraps an inner stream and can keep a prefetch buffer in front of it once SetBufferSize is
 * called. bufferState.c counts the bytes filled into the buffer, and bufferState.w is the next
 * offset read from it. While the buffer exists, reads are served from it, and Position can move
 * anywhere inside the buffered window, including back to its start. When the buffer is full and a
 * read needs more, or on Seek or a Position outside the window, the buffer is dropped and every
 * later call passes straight through.
 */
using System.IO;

namespace Crypto
{
	internal partial class PrefetchStream
		: Stream
	{
		public PrefetchStream(Stream source)
		{
			this.bufferState = new BufferState();
			this.buffer = null;
		    int innerCount = 0;
		    this.bufferState.c = innerCount;
		    int _count = 0;
		    this.bufferState.w = _count;
			this.inner = source;
		}

		public override bool CanRead
		{
			get { return this.inner.CanRead; }
		}

		public override bool CanSeek
		{
			get { return this.inner.CanSeek; }
		}

		public override bool CanWrite
		{
			get { return this.inner.CanWrite; }
		}

		public override void Flush()
		{
			this.inner.Flush();
		}

		public override long Length
		{
			get { return this.inner.Length; }
		}

		public override long Position
		{
			get
			{
				if (this.buffer != null)
				{
					// The inner position minus the filled bytes gives the stream offset of the
					// buffer's start. For example, inner 100, c 40 and w 10 give 70.
					long length = this.inner.Position - this.bufferState.c + this.bufferState.w;
					return length;
				}
				else
				{
					return this.inner.Position;
				}
			}
			set
			{
				if (this.buffer != null)
				{
					long length = this.inner.Position - this.bufferState.c;
				    // Stays buffered only if the target lies within the buffer's capacity from its
				    // start. It keeps filling until enough bytes are present or a fill adds
				    // nothing.
				    if ((value >= length && value < length + this.buffer.Length))
					{
						int before;
						do
						{
							before = this.bufferState.c;
							this.FillBuffer();
						} while ((value >= length + this.bufferState.c) && (this.bufferState.c != before));
						if ((value < length + this.bufferState.c))
						{
							this.bufferState.w = (int) (value - length);
							return;
						}
						// Reached when the inner stream ended before the target offset.
						throw new System.Exception("Can not set position");
					}
					this.buffer = null;
				}
				this.inner.Position = value;
			}
		}

		public override int Read(byte[] array, int offset, int count)
		{
			int result;
			if ((this.buffer != null))
			{
				this.FillBuffer();
				int copied = System.Math.Min(count, this.bufferState.c - this.bufferState.w);
				System.Array.Copy(this.buffer, this.bufferState.w, array, offset, copied);
				this.bufferState.w += copied;
				offset += copied;
				count -= copied;
				// For example, with a full 16-byte buffer, w 10 and count 20, six bytes are copied
				// and the remaining 14 are read directly from the inner stream.
				if ((this.bufferState.c >= this.buffer.Length) && (count != 0))
				{
					this.buffer = null;
					result = this.inner.Read(array, offset, count) + copied;
				}
				else
				{
					result = copied;
				}
			}
			else
			{
				result = this.inner.Read(array, offset, count);
			}
			return result;
		}

		public override long Seek(long value, SeekOrigin origin)
		{
			if ((this.buffer != null))
			{
				if (origin == SeekOrigin.Current)
				{
					// The inner stream is ahead of the logical position, so a relative seek is
					// made absolute first.
					value += this.Position;
					origin = SeekOrigin.Begin;
				}
				this.buffer = null;
			}
			long result = this.inner.Seek(value, origin);
			return result;
		}

		public override void SetLength(long value)
		{
			this.inner.SetLength(value);
		}
		public override void Write(byte[] array, int offset, int count)
		{
			this.inner.Write(array, offset, count);
		}
		/// <summary>
		/// A size of zero or less leaves everything unchanged. A new buffer starts empty.
		/// </summary>
		public void SetBufferSize(int size)
		{
			if ((size > 0))
			{
				this.buffer = new byte[size];
				int start = 0;
				this.bufferState.c = start;
				this.bufferState.w = start;
			}
		}
		/// <summary>
		/// Replays bytes already buffered. The fill count is kept.
		/// </summary>
		public void RewindBuffer()
		{
			const int start = 0;
			this.bufferState.w = start;
		}
		private void FillBuffer()
		{
			if ((this.buffer != null) && (this.bufferState.c < this.buffer.Length))
			{
				// This is a single Read and may fill only part of the buffer. A zero result leaves
				// c unchanged, which stops the Position setter's loop.
				int read = this.inner.Read(this.buffer, this.bufferState.c, this.buffer.Length - this.bufferState.c);
                this.bufferState.c = this.bufferState.c + read;
			}
		}

		public override void Close()
		{
			base.Close();
			if ((this.inner != null))
			{
				this.inner.Close();
				// Clearing the field keeps a second Close from closing the inner stream again.
				this.inner = null;
			}
		}
	}
}
