/*
 * A Stream wrapper that can replay the bytes read after AllocateBuffer: reads fill buffer w from
 * the inner stream J, O counts the bytes filled and alt is the read index among them. While w
 * exists, Position and Seek inside the buffered window only move alt, so data is read again
 * without seeking J; reading past a full, used-up buffer or moving outside it drops w and returns
 * to plain pass-through.
 */
using System;
using System.IO;

namespace BlockCiphers
{
	internal partial class RewindableStream : Stream
	{
		public RewindableStream(Stream s)
		{
			this.w = null;
			this.O = 0;
			this.alt = 0;
			this.J = s;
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
				if (this.w != null)
				{
					// J has already moved past all O buffered bytes, so the position is the buffer
					// start plus alt: a buffer started at 100 and filled with 1024 bytes puts J at
					// 1124, and alt 10 gives 110.
					return this.J.Position - (long)this.O + (long)this.alt;
				}
				return this.J.Position;
			}
			set
			{
				if (this.w != null)
				{
					// num is where the buffer starts; the window spans the buffer's full capacity,
					// and FillBuffer runs before checking that value lies within bytes actually
					// read, throwing if J supplied too few.
					long num = this.J.Position - (long)this.O;
					if (value >= num && value < num + (long)this.w.Length)
					{
						this.FillBuffer();
						if (value < num + (long)this.O)
						{
							this.alt = (int)(value - num);
							return;
						}
						throw new Exception("Can not set position");
					}
					else
					{
						// A target outside the window discards the buffer, so no later move can
						// come back into it.
						this.w = null;
					}
				}
				this.J.Position = value;
			}
		}

		public override int Read(byte[] buf, int offset, int count)
		{
			if (this.w != null)
			{
				this.FillBuffer();
				int num = Math.Min(count, this.O - this.alt);
				Array.Copy(this.w, this.alt, buf, offset, num);
				this.alt += num;
				offset += num;
				count -= num;
				// While the buffer is not full only buffered bytes are returned and a later call
				// fills more; a full buffer that is used up is dropped and the rest comes from J,
				// e.g. 16 filled, alt 12, count 10 gives 4 from the buffer plus up to 6 from J.
				if (this.O < this.w.Length || count == 0)
				{
					return num;
				}
				this.w = null;
				return this.J.Read(buf, offset, count) + num;
			}
			else
			{
				int num2 = this.J.Read(buf, offset, count);
				return num2;
			}
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			if (this.w != null)
			{
				// The seek becomes an absolute target routed through the Position setter so the
				// buffer window rules apply.
				long target = origin == SeekOrigin.Begin ? offset : (origin == SeekOrigin.Current ? this.Position + offset : this.J.Length + offset);
				this.Position = target;
				return this.Position;
			}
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

		public void AllocateBuffer(int max_rewind)
		{
			// A size of zero or less leaves any current buffer as it is; otherwise the new buffer
			// starts at J's current position and is filled by later reads.
			if (max_rewind <= 0)
			{
				return;
			}
			this.w = new byte[max_rewind];
			int num;
			this.alt = (num = 0);
			this.O = num;
		}

		/// <summary>
		/// Rewinds to the buffer start without touching J; while no buffer exists, alt is not used
		/// by reads.
		/// </summary>
		public void ResetBufferOffset()
		{
			this.alt = 0;
		}

		private void FillBuffer()
		{
			if (this.w != null && this.O < this.w.Length)
			{
				int num = this.J.Read(this.w, this.O, this.w.Length - this.O);
				this.O += num;
			}
		}

		public override void Close()
		{
			base.Close();
			// J is set to null after closing, so a repeated Close skips it.
			if (this.J != null)
			{
				this.J.Close();
				this.J = null;
			}
		}
	}
}
