namespace Certificates
{
	/// <summary> Converts integer values to and from byte sequences. </summary>
	internal abstract class IntegerConverter
	{
		/// <summary> Instantiates an IntegerConverter. </summary>
		protected IntegerConverter()
		{
		}
		
		/// <summary> Writes the value into the specified array at the given offset, using the given number of bytes. </summary>
		public abstract void WriteValue(long value, byte[] buffer, int offset, int count);
		
		/// <summary> Converts and returns the value stored in the array at the given offset and of the given number of bytes. </summary>
		public abstract long ReadValue(byte[] buffer, int offset, int count);
	}


	/// <summary> Concrete converter used by default for packet values. </summary>
	internal class LittleEndianConverter:IntegerConverter
	{
		public override void WriteValue(long value, byte[] buffer, int offset, int count)
		{
			// Writes count bytes, least significant first. Higher bytes of the value are dropped.
			ByteArrayHelper.WriteLittleEndian(value, buffer, offset, count);
		}
		
		public override long ReadValue(byte[] buffer, int offset, int count)
		{
			return ByteArrayHelper.ReadLittleEndian(buffer, offset, count);
		}
	}
	
	
	/// <summary> Concrete converter used by big endian packet buffers. </summary>
	internal class BigEndianConverter:IntegerConverter
	{
		public override void WriteValue(long value, byte[] buffer, int offset, int count)
		{
			// Writes count bytes, most significant first. For example 0x0102 with count 2 gives 01
			// 02.
			ByteArrayHelper.WriteBigEndian(value, buffer, offset, count);
		}
		
		public override long ReadValue(byte[] buffer, int offset, int count)
		{
			return ByteArrayHelper.ReadBigEndian(buffer, offset, count);
		}
	}
}
