using System;

namespace Certificates
{
	
	/// <summary> Wraps a byte array that represents an SSH packet, with methods to read and write data through an integer converter. Reads and writes are tracked and the buffer automatically expands if necessary; the class also tracks the number of valid bytes for network transfer purposes. </summary>
	internal class ByteBuffer3
	{
		/// <summary> Returns the total number of bytes valid in the Packet. </summary>
		protected internal int Length;
		/// <summary> Returns the object instance that converts long values to an array of bytes before insertion into the Packet (or vice versa when read). Can be overridden by derived classes to provide other formats. </summary>
		protected internal IntegerConverter Converter;
		/// <summary> Returns the current read or write index into the Packet's underlying byte array. </summary>
		protected internal int Position;
		/// <summary> Returns true if the data array should grow by an extra half to avoid doing many Append operations. </summary>
		protected internal bool IsExpandable;
		/// <summary> Returns the underlying byte array containing the Packet data. </summary>
		protected internal byte[] Data = ConfigurableProvider.EmptyBytes;
		
		
		/// <summary> Instantiates a default Packet. </summary>
		internal ByteBuffer3()
		{
			// A virtual call from the constructor, so derived overrides must not depend on their
			// own constructor having run.
			Converter = CreateConverter();
		}


		/// <summary> Instantiates a new instance of the Packet class with the specified array, offset within that array and byte count. </summary>
		/// <param name="buffer"> An array of bytes to wrap, for serialization or deserialization.
		/// </param>
		/// <param name="offset"> An integer representing the offset into <c>buffer</c> that represents the start of the valid data.
		/// </param>
		/// <param name="count"> Total number of valid bytes.  
		/// </param>
		internal ByteBuffer3(byte[] buffer, int offset, int count) : this()
		{
			// Position stays at 0, so reads begin at the start of the segment.
			SetSegment(buffer, offset, count);
		}


		/// <summary> Instantiates a new instance of the Packet class with the specified array, representing the entire buffer. </summary>
		/// <param name="buffer"> An array of bytes to wrap, assumed to represent the entire packet.
		/// </param>
		internal ByteBuffer3(byte[] buffer) : this(buffer, 0, buffer.Length)
		{
		}


		/// <summary> Instantiates a new instance of the Packet class with an internal buffer of the specified size. </summary>
		/// <param name="size"> The total size of the buffer.
		/// </param>
		internal ByteBuffer3(int size) : this(new byte[size])
		{
			// The array is preallocated, but Length is cleared so appends start writing at offset
			// 0.
			Length = 0;
		}


		/// <summary> Instantiates a new instance of the Packet class with an internal buffer of the specified size. </summary>
		/// <param name="size"> The total size of the buffer.
		/// </param>
		/// <param name="isExpandable">True if there will be many appends to the buffer.
		/// </param>
		internal ByteBuffer3(int size, bool isExpandable) : this(size)
		{
			this.IsExpandable = isExpandable;
		}


		/// <summary> Returns the converter to use for reading and writing integer values. Derived classes can provide a different converter. </summary>
		/// <returns> An IntegerConverter object. </returns>
		protected internal virtual IntegerConverter CreateConverter()
		{
			// The default is little endian. BigEndianBuffer overrides this for network-order SSH
			// fields.
			return new LittleEndianConverter();
		}
		
		
		/// <summary> Removes from the buffer the specified amount of bytes at the specified offset. </summary>
		/// <param name="index"> the index to begin removing bytes. </param>
		/// <param name="count"> the number of bytes to remove. </param>
		public void RemoveRange(int index, int count)
		{
			// Only the array size bounds the range, not Length, and negative arguments are not
			// checked here.
			if (index + count > Data.Length)
				throw new CngException("");


			byte[] remaining = new byte[Data.Length - count];
			if (index > 0)
				Asn1Io.ArrayHelper.CopyArray(Data, 0, remaining, 0, index);
			Asn1Io.ArrayHelper.CopyArray(Data, index + count, remaining, index, remaining.Length - index);

			Data = remaining;
			// Position and Length both move to the end of the remaining valid bytes, so later
			// appends go after all remaining bytes.
			Length -= count;
			Position = Length;
		}
		
		
		/// <summary> Uses the specified array as the buffer; the whole array is valid data. </summary>
		public void SetBuffer(byte[] buffer)
		{
			Data = buffer;
			Length = buffer.Length;
		}
		
		
		/// <summary> Uses the specified part of the array as the buffer. If the part is the whole array, the array itself is used; otherwise the part is copied. </summary>
		/// <param name="buffer"/>
		/// <param name="offset"/>
		/// <param name="count"/>
		public void SetSegment(byte[] buffer, int offset, int count)
		{
			// The whole array is shared with no copy, so caller changes show through. A partial
			// range is copied.
			if (offset == 0 && count == buffer.Length)
				SetBuffer(buffer);
			else
				SetBuffer(ByteArrayHelper.CopyRange(buffer, offset, count));
		}
		
		
		/// <summary> Updates the single byte at the specified index. </summary>
		public void SetByte(int index, byte value)
		{
			Data[index] = value;
		}
		
		
		/// <summary> Gets the single byte at the specified index, without removing it from the buffer. </summary>
		public byte GetByte(int index)
		{
			return Data[index];
		}
		
		
		/// <summary> Writes the lower 2 bytes of the specified value to the packet at the specified index, using the Converter. </summary>
		public void SetUInt16(int index, long value)
		{
			Converter.WriteValue(value, Data, index, 2);
		}


		/// <summary> Reads a signed 2-byte value from the packet at the specified index, using the Converter. </summary>
		public int GetInt16(int index)
		{
			return (short) Converter.ReadValue(Data, index, 2);
		}


		/// <summary> Reads an unsigned 2-byte value from the packet at the specified index, using the Converter. </summary>
		public int GetUInt16(int index)
		{
			return (int) (Converter.ReadValue(Data, index, 2) & 0x0000FFFF);
		}


		/// <summary> Writes the lower 4 bytes of the specified value to the packet at the specified index, using the Converter. </summary>
		public void SetUInt32(int index, long value)
		{
			Converter.WriteValue(value, Data, index, 4);
		}


		/// <summary> Reads an integer from the packet at the specified index, using the Converter. </summary>
		public int GetInt32(int index)
		{
			return (int) Converter.ReadValue(Data, index, 4);
		}


		/// <summary> Reads a 4-byte value as a long from the packet at the specified index, using the Converter. </summary>
		public long GetUInt32(int index)
		{
			return Converter.ReadValue(Data, index, 4);
		}


		/// <summary> Places the lower 3 bytes into the packet at the specified index. Uses the Converter to write the value in the correct format. </summary>
		public void SetUInt24(int index, int value)
		{
			Converter.WriteValue(value, Data, index, 3);
		}


		/// <summary> Reads a 3 byte integer from the packet at the specified index, using the Converter. </summary>
		public int GetUInt24(int index)
		{
			return (int) Converter.ReadValue(Data, index, 3);
		}


		/// <summary> Writes the specified value as a 64-bit integer to the packet at the specified index. The Converter is used to write the bytes in the correct format. </summary>
		public void SetUInt64(int index, long value)
		{
			Converter.WriteValue(value, Data, index, 8);
		}


		/// <summary> Reads a signed 64-bit integer from the packet at the specified index. Uses the Converter to read the bytes in the correct format. </summary>
		public long GetUInt64(int index)
		{
			return Converter.ReadValue(Data, index, 8);
		}


		/// <summary> Place the supplied bytes at the specified index in the packet. </summary>
		public void SetBytes(int index, byte[] buffer)
		{
			SetBytesRange(index, buffer, 0, buffer.Length);
		}


		/// <summary> Write the specified amount of bytes at the specified offset and index into the packet object. </summary>
		public void SetBytesRange(int index, byte[] buffer, int offset, int count)
		{
			Asn1Io.ArrayHelper.CopyArray(buffer, offset, Data, index, count);
		}


		/// <summary> Returns a copy of the internal data bytes from the specified index and of the specified count. </summary>
		public byte[] GetBytes(int index, int count)
		{
			return ByteArrayHelper.CopyRange(Data, index, count);
		}


		/// <summary> Return the total number of bytes valid for serialization or deserialization of the packet. This differs from the Position in that it tracks the number of valid bytes in the underlying array. </summary>
		public virtual int GetLength()
		{
			return Length;
		}


		/// <summary> Copies the data internally stored in the packet at the specified offset into the provided array (up until the total bytes). </summary>
		public virtual void CopyBytesTo(int index, int count, byte[] destination, int destinationOffset)
		{
			// Clamps to both the valid bytes from index and the room left in the destination. For
			// example Length 10, index 6, count 8, destination room 3 gives 3.
			count = System.Math.Min((Length - index), count);
			count = System.Math.Min(destination.Length - destinationOffset, count);
			
			Asn1Io.ArrayHelper.CopyArray(Data, index, destination, destinationOffset, count);
		}


		/// <summary> Returns the current read or write pointer index of the underlying packet. All reads and writes are assumed to begin at this index. </summary>
		public int GetPosition()
		{
			return Position;
		}


		/// <summary> Repositions the packet's read or write offset to the index specified. </summary>
		public void SetPosition(int index)
		{
			Position = index;
		}


		/// <summary> Repositions the packet's read or write offset to the current index plus the supplied amount of bytes. </summary>
		public void Advance(int count)
		{
			Position += count;
		}


		/// <summary> Clears out the buffer. Bytes between the class and the underlying array are no longer valid. Subsequent read and write operations continue at index 0. </summary>
		public virtual void Reset()
		{
			Data = ConfigurableProvider.EmptyBytes;
			Position = Length = 0;
		}


		/// <summary> Moves the read or write offset back to index 0 without changing the data. </summary>
		public void Rewind()
		{
			Position = 0;
		}
		
		
		/// <summary> Returns the number of bytes valid for reading in the packet's underlying array. </summary>
		public int GetRemaining()
		{
			return GetLength() - GetPosition();
		}
		
		
		/// <summary>
		/// Returns the data array internally stored. Returns the entire array, or a copy truncated to the valid length, depending on how much of the array is valid. 
		/// </summary>
		/// <seealso cref="GetLength">
		/// Used to determine how much data is actually valid in the packet's internal array. </seealso>
		public virtual byte[] ToArray()
		{
			// Returns the internal array itself when it is full, so callers that modify the result
			// also modify the buffer.
			if (Length == Data.Length)
				return Data;
			else
				return ByteArrayHelper.CopyRange(Data, 0, Length);
		}
		
		
		/// <summary> Gets a reference to the internal byte array without copying it. </summary>
		/// <returns>Reference to internal byte array. </returns>
		public byte[] GetRawBuffer()
		{
			return Data;
		}
		
		
		/// <summary> Copies the data from the Packet from the specified offset only. </summary>
		public byte[] GetTail(int offset)
		{
			return ByteArrayHelper.CopyRange(Data, offset, Length - offset);
		}
		
		
		/// <summary> This method ensures there is enough room in the byte array to accommodate the needed packet size. It is called by all methods that write data to the packet internally. </summary>
		protected internal void EnsureCapacity(int count)
		{
			// Check if sufficient space, if not append some more
			int missing = Position + count - Data.Length;
			
			if (missing > 0)
			{
				if (IsExpandable)
				{
					// Expandable buffers add half of the needed size again. For example length 10
					// with 6 missing gives 16 + 8 = 24.
					byte[] grown = new byte[Data.Length + missing + ((Data.Length + missing) / 2)];
					// Only bytes before Position are kept, so valid data beyond Position is lost
					// when the array grows.
					Asn1Io.ArrayHelper.CopyArray(Data, 0, grown, 0, Position);
					Data = grown;
				}
				else
				{
					byte[] grown = new byte[Data.Length + missing];
					Asn1Io.ArrayHelper.CopyArray(Data, 0, grown, 0, Position);
					Data = grown;
				}
			}
		}
		
		
		/// <summary> Appends the specified array to the Packet's total bytes. </summary>
		public void AppendBytes(byte[] buffer)
		{
			AppendBytesRange(buffer, 0, buffer.Length);
		}
		
		
		/// <summary> Appends the specified array to the Packet, starting at the specified offset and adding the specified amount of bytes to the packet. </summary>
		public void AppendBytesRange(byte[] buffer, int offset, int count)
		{
			// Check if sufficient space, if not append some more
			EnsureCapacity(count);

			Asn1Io.ArrayHelper.CopyArray(buffer, offset, Data, Position, count);
			Position += count;
			// Length grows by count even when the write overwrote bytes below Length, so it then
			// exceeds the real data.
			this.Length += count;
		}


		/// <summary> Appends the string as a null terminated byte sequence. </summary>
		public void AppendCString(string value)
		{
			byte[] bytes = ByteArrayHelper.ToBytes(value);
			int count = 0;
			// The string is cut at the first embedded zero. A terminator is appended only when
			// none was found, and in that case the zero is not copied either.
			while (count < bytes.Length && bytes[count] != 0)
				count++;
			AppendBytesRange(bytes, 0, count);
			if (count == bytes.Length)
				WriteByteValue(0);
		}


		/// <summary> Appends the Boolean value as 1 or 0. </summary>
		public void WriteBool(bool value)
		{
			WriteByte((byte) (value?1:0));
		}


		/// <summary> Append an 1-byte value (given as int). </summary>
		public void WriteByteValue(int value)
		{
			WriteByte((byte) value);
		}


		/// <summary> Append an 1-byte value. </summary>
		public void WriteByte(byte value)
		{
			// Check if sufficient space, if not append some more
			EnsureCapacity(1);
			
			Data[Position++] = value;
			Length++;
		}


		/// <summary> Append a 2-byte integer. </summary>
		public void WriteUInt16(int value)
		{
			WriteNumber(value, 2);
		}


		/// <summary> Append a 2-byte short. </summary>
		public void WriteInt16(short value)
		{
			WriteNumber(value, 2);
		}


		/// <summary> Append a 2-byte long integer (note, only appends the lower 2 bytes). </summary>
		public void WriteInt16Value(long value)
		{
			WriteNumber(value, 2);
		}


		/// <summary> Append a 3-byte integer. </summary>
		public void WriteUInt24(int value)
		{
			WriteNumber(value, 3);
		}


		/// <summary> Append a 32-bit integer. </summary>
		public void WriteUInt32(int value)
		{
			WriteNumber(value, 4);
		}


		/// <summary> Append a 32-bit integer (note, only appends the lower 4 bytes of the long). </summary>
		public void WriteUInt32Value(long value)
		{
			WriteNumber(value, 4);
		}


		/// <summary> Writes a 6-byte long to the packet. </summary>
		public void WriteUInt48(long value)
		{
			WriteNumber(value, 6);
		}


		/// <summary> Append a 64-bit integer. </summary>
		public void WriteUInt64(long value)
		{
			WriteNumber(value, 8);
		}


		/// <summary> Appends the specified long to the packet, using the Converter. </summary>
		private void WriteNumber(long value, int size)
		{
			// Check if sufficient space, if not append some more
			EnsureCapacity(size);
			
			Converter.WriteValue(value, Data, Position, size);
			Position += size;
			Length += size;
		}


		/// <summary> Appends the specified part of the string to the packet, according to SSH string format (4 byte length followed by string bytes). </summary>
		public void WriteStringSegment(string value, int start, int count)
		{
			WriteBlob(ByteArrayHelper.ToBytes(ByteArrayHelper.Substring(value, start, count)));
		}


		/// <summary> Appends the specified string to the packet, encoded using the specified encoding type. </summary>
		public void WriteStringWithEncoding(string value, string encoding)
		{
			WriteBlob(ByteArrayHelper.ToBytesWithEncoding(value, encoding));
		}


		/// <summary> Appends the string to the packet, according to SSH string format (4 byte length followed by string bytes). </summary>
		public void WriteString(string value)
		{
			WriteBlob(ByteArrayHelper.ToBytes(value));
		}
		
		
		/// <summary> Write a string to the packet (creates 4-byte length according to SSH string dictates, then appends the bytes to the end). </summary>
		public virtual void WriteBlob(byte[] buffer)
		{
			WriteBlobRange(buffer, 0, buffer.Length);
		}
		
		
		/// <summary> Writes the 4-byte length, and the bytes out to the packet after it. </summary>
		public void WriteBlobRange(byte[] buffer, int offset, int count)
		{
			// Check if sufficient space, if not append some more
			EnsureCapacity(count + 4);
			
			WriteUInt32(count);
			
			AppendBytesRange(buffer, offset, count);
		}


		/// <summary> Adds the specified number of random bytes to the buffer. </summary>
		/// <param name="count"> Number of bytes to add to the buffer. 
		/// </param>
		public void WriteRandomBytes(int count)
		{
			EnsureCapacity(count);
			
			CryptoCompat.TryCreateRandomGenerator().GetBytes(Data, Position, count);
			Position += count;
			Length += count;
		}


		/// <summary> Writes the bytes as an SSH mpint: if the high bit of the first byte is set, a leading zero byte is added. </summary>
		public void WriteMpint(byte[] buffer, int offset, int count)
		{
			// Reads the first byte, so count must be at least 1. Otherwise an empty value throws.
			if ((buffer[offset] & 0xFF) < 0x80)
			{
				WriteBlobRange(buffer, offset, count);
				return ;
			}
			
			// Check if sufficient space, if not append some more
			EnsureCapacity(count + 1);
			
			// The length includes the added zero byte. For example the bytes 0x80 0x01 are written
			// as length 3, then 00 80 01.
			WriteUInt32(count + 1);
			WriteByteValue(0);
			AppendBytesRange(buffer, offset, count);
		}


		/// <summary> Throws an exception if the packet does not have the specified number of bytes after the Position. Essentially provides a type of bounds checking for a specified length. </summary>
		protected internal void EnsureAvailable(int count)
		{
			if (Position + count > Length)
			{
				throw new CngException(0, "Packet too short.");
			}
		}


		/// <summary> Read the bytes into the specified buffer, starting at the offset given, and reading the specified amount of packet bytes. </summary>
		/// <returns> The number of bytes actually read from the packet. 
		/// </returns>
		/// <param name="buffer">Buffer in which to write the bytes.
		/// </param>
		/// <param name="offset">Starting position to write in the buffer.
		/// </param>
		/// <param name="count">Number of bytes to read from the packet.
		/// </param>
		public int ReadBytesInto(byte[] buffer, int offset, int count)
		{
			// Reads are clamped to the bytes remaining, so the return value can be less than
			// count.
			count = System.Math.Min(Length - Position, count);
			Asn1Io.ArrayHelper.CopyArray(Data, Position, buffer, offset, count);
			Position += count;
			return count;
		}


		/// <summary> Read an array of bytes of the specified amount in length. </summary>
		public byte[] ReadBytes(int count)
		{
			EnsureAvailable(count);
			byte[] test = new byte[count];
			ReadBytesInto(test, 0, count);
			return test;
		}


		/// <summary> Returns all bytes from the current position to the end of the packet. </summary>
		public byte[] ReadRemaining()
		{
			return ReadBytes(Length - Position);
		}


		/// <summary> Read a UNIX string from the packet (byte array terminated by 0x00). </summary>
		public string ReadCString()
		{
			int end = 0;
			
			// Search for the null (0x00) string delimiter in the buffer
			end = Position;
			while (end < Length && Data[end] != 0)
				end++;
			// Reaching Length means no terminator was found, so the string is rejected.
			if (end >= Length)
			{
				string message = "Could not find null terminator for string.";
				throw new CngException(0, message);
			}
			string test = ByteArrayHelper.GetString(Data, Position, end - Position);
			Position = (end + 1);
			return test;
		}


		/// <summary> Read a boolean value. </summary>
		public bool ReadBool()
		{
			return (ReadByte() != 0);
		}


		/// <summary> Read a single byte. </summary>
		public byte ReadByte()
		{
			EnsureAvailable(1);
			return Data[Position++];
		}


		/// <summary> Read a long value of the specified amount of bytes. The serialization format is determined by the Converter instance. </summary>
		public long ReadInteger(int size)
		{
			EnsureAvailable(size);
			long test = Converter.ReadValue(Data, Position, size);
			Position += size;
			return test;
		}


		/// <summary> Read a 2-byte signed value. </summary>
		public short ReadInt16()
		{
			return (short) ReadInteger(2);
		}
		
		
		/// <summary> Read a 2-byte unsigned value. </summary>
		public int ReadUInt16()
		{
			// The mask drops sign extension. For example 0xFFFF reads as 65535, not -1.
			return (int) (ReadInteger(2) & 0x0000FFFF);
		}
		
		
		/// <summary> Read a 3-byte unsigned value. </summary>
		public int ReadUInt24()
		{
			return (int) ReadInteger(3);
		}


		/// <summary> Read a 32-bit value. </summary>
		public int ReadUInt32()
		{
			// Values of 2^31 and above come back negative, and a negative blob length then fails
			// in ReadBytes.
			return (int) ReadInteger(4);
		}


		/// <summary> Read a 6-byte unsigned value. </summary>
		public long ReadUInt48()
		{
			return ReadInteger(6);
		}


		/// <summary> Read a 64-bit value. </summary>
		public long ReadUInt64()
		{
			return ReadInteger(8);
		}


		/// <summary> Read an SSH string and decode it with the specified encoding. </summary>
		public string ReadStringWithEncoding(string encoding)
		{
			return ByteArrayHelper.GetStringWithEncoding(ReadBlob(), encoding);
		}


		/// <summary> Read an SSH string and decode it with the default encoding. </summary>
		public string ReadStringDefault()
		{
			return ByteArrayHelper.BytesToString(ReadBlob());
		}


		/// <summary> Reads a 4-byte length, then that many bytes of an SSH string. </summary>
		public virtual byte[] ReadBlob()
		{
			return ReadBytes(ReadUInt32());
		}
		
		
		/// <summary> Reads a 4-byte length given in bits, then the number of bytes needed to hold that many bits (rounded up). </summary>
		public virtual byte[] ReadMpint()
		{
			// The prefix is a bit count rounded up to whole bytes. For example 9 bits gives (9 +
			// 7) / 8 = 2 bytes.
			return ReadBytes((ReadUInt32() + 7) / 8);
		}
	}
}
