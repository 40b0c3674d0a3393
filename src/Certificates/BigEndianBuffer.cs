namespace Certificates
{
	/// <summary> Packet buffer that reads and writes its integer values with a BigEndianConverter. </summary>
	internal class BigEndianBuffer:ByteBuffer3
	{
		/// <summary> Instantiates a default Packet. </summary>
		internal BigEndianBuffer() : base()
		{
		}


		/// <summary> Instantiates a new instance of the Packet class with the specified array, offset within that array and byte count. </summary>
		/// <param name="buffer"> An array of bytes to wrap, for serialization or deserialization.
		/// </param>
		/// <param name="offset"> An integer representing the offset into <c>buffer</c> that represents the start of the valid data.
		/// </param>
		/// <param name="count"> Total number of valid bytes.  
		/// </param>
		internal BigEndianBuffer(byte[] buffer, int offset, int count) : this()
		{
			// This calls this(), not the base constructor taking an array, so the base default
			// constructor runs CreateConverter first, and this override supplies the big endian
			// converter.
			SetSegment(buffer, offset, count);
		}


		/// <summary> Instantiates a new instance of the Packet class with the specified array, representing the entire buffer. </summary>
		/// <param name="buffer"> An array of bytes to wrap, assumed to represent the entire packet.
		/// </param>
		internal BigEndianBuffer(byte[] buffer):this(buffer, 0, buffer.Length)
		{
		}


		/// <summary> Instantiates a new instance of the Packet class with an internal buffer of the specified size. </summary>
		/// <param name="size"> The total size of the buffer.
		/// </param>
		internal BigEndianBuffer(int size) : this(new byte[size])
		{
		}


		/// <summary> Returns the converter to use for reading and writing integer values. </summary>
		/// <returns> A BigEndianConverter instance. </returns>
		protected internal override IntegerConverter CreateConverter()
		{
			// Network byte order, as SSH uses for its uint32 lengths and mpint prefixes.
			return new BigEndianConverter();
		}
	}
}
