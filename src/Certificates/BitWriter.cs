using System.IO;

namespace Certificates
{
	/// <summary>
	/// Collects bits into bytes, least significant bit first as Deflate packs them (Huffman codes
	/// are stored bit-reversed by their trees). Sftp.BitWriter is the same class.
	/// </summary>
	internal class BitWriter
	{
		private readonly MemoryStream bytes = new MemoryStream();
		private int pendingBits;
		private int pendingCount;

		/// <summary>Appends the low <paramref name="count"/> bits of value.</summary>
		public void WriteBits(int value, int count)
		{
			pendingBits |= (value & ((1 << count) - 1)) << pendingCount;
			pendingCount += count;
			while (pendingCount >= 8)
			{
				bytes.WriteByte((byte)pendingBits);
				pendingBits >>= 8;
				pendingCount -= 8;
			}
		}

		public void _luB(int value, int count) { WriteBits(value, count); }

		public void WriteByte(byte value) { WriteBits(value, 8); }

		/// <summary>Pads a started byte with zero bits so that it can be read.</summary>
		public void Flush()
		{
			if (pendingCount > 0) WriteBits(0, 8 - pendingCount);
		}

		public void _QgA() { Flush(); }

		/// <summary>True while no whole byte is waiting.</summary>
		public bool IsEmpty() { return bytes.Length == 0; }

		public bool _L9A() { return IsEmpty(); }

		public byte[] ToArray() { return bytes.ToArray(); }
	}
}

namespace Sftp
{
	internal class BitWriter : Certificates.BitWriter { }
}
