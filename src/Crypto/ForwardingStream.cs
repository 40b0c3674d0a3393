using System.IO;

namespace Crypto
{
	/// <summary>
	/// Represents an I/O stream which passes all calls on to an inner stream.
	/// </summary>
	internal partial class ForwardingStream
		: Stream
	{
		/// <summary>
		/// The wrapped stream is used by every member and is closed along with this one.
		/// </summary>
		public ForwardingStream(Stream S)
		{
			this.inner = S;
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

	    /// <summary>
		/// Gets the length in bytes of the stream.
		/// </summary>
		public override long Length
		{
			get { return this.inner.Length; }
		}

	    /// <summary>
		/// Gets or sets the position within the current stream.
		/// </summary>
		public override long Position
		{
			get
			{
				long result = this.inner.Position;
				return result;
			}
			set
			{
				this.inner.Position = value;
			}
		}

		/// <summary>
		/// Returns the inner stream's count unchanged, so a short or zero read passes straight
		/// through.
		/// </summary>
		public override int Read(byte[] array, int offset, int count)
		{
			int result = this.inner.Read(array, offset, count);
			return result;
		}

	    /// <summary>
		/// When overridden in a derived class, sets the position within the current stream.
		/// </summary>
		/// <param name="offset">A byte offset relative to the origin parameter.</param>
		/// <param name="origin">A value of type SeekOrigin indicating the reference point used to obtain the new position.</param>
		/// <see cref="System.IO.Stream.Seek" />
		public override long Seek(long offset, SeekOrigin origin)
		{
			long result = this.inner.Seek(offset, origin);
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
		/// Closes the current stream and releases any resources (such as sockets and file handles) associated with the current stream.
		/// </summary>
		public override void Close()
		{
			// The inner reference is kept after closing, so later calls reach a closed stream
			// rather than a null one.
			base.Close();
		    if ((this.inner != null))
			{
				this.inner.Close();
			}
		}
	}
}
