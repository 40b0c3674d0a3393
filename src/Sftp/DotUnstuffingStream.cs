/*
 * Removes the first dot from any line that begins with one, at stream start or after a newline, so
 * "..x" reads as ".x". Read and ReadByte share the buffered bytes and the line-start flag across
 * calls.
 */
namespace Sftp
{
	internal class DotUnstuffingStream : Runtime2.IDataStream
	{
		private const byte DotByte = (byte)'.';
		private const byte NewLineByte = (byte)'\n';
		private int position;
		private int available;
		internal Runtime2.IDataStream BaseStream;
		private byte[] pending = new byte[0];
		private bool atLineStart = true;
		
		internal DotUnstuffingStream(Runtime2.IDataStream baseStream)
		{
			BaseStream = baseStream;
		}
		
		public override int ReadByte()
		{
			byte[] single = new byte[1];
			int read;
			// A stuffed dot is dropped, so one read can return no byte; the next byte is read then.
			do
			{
				read = this.Read(single, 0, 1);
			}
			while (read == 0);
			if (read != -1)
			{
				return single[0] & 255;
			}
			return -1;
		}
		
		public override int Read(byte[] buffer, int offset, int count)
		{
			// When more is asked for than is buffered, leftover bytes move to the front of a new
			// buffer of size count and the base stream fills the rest. End of input is reported
			// only once nothing is left.
			if (count > available)
			{
				byte[] previous = pending;
				pending = new byte[count];
				Runtime2.BufferOps.Copy(previous, position, pending, 0, available);
				int read = BaseStream.Read(pending, available, count - available);
				if (read == -1)
				{
					if (available == 0)
					{
						return -1;
					}
				}
				else
				{
					available += read;
				}
				position = 0;
			}
			int written = 0;
			int end = position + available;
			while (written < count && position < end)
			{
				// Clearing the flag keeps a second dot, so ".." at a line start yields one dot.
				if (pending[position] == (byte)'.' && atLineStart)
				{
					position++;
					atLineStart = false;
				}
				else
				{
					atLineStart = (pending[position] == (byte)'\n');
					buffer[offset + written++] = pending[position++];
				}
			}
			available = end - position;
			return written;
		}
		
		public override void Flush()
		{
			BaseStream.Flush();
		}
	}
}
