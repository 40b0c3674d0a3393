/*
 * Reads and writes ASN.1 tag-length-value encodings held in byte arrays. Reading moves a cursor
 * (Position, bounded by Length) through Data: ReadHeader and ReadLength fill CurrentTag,
 * ContentLength and IsIndefiniteLength, which the typed readers then use. SkipElements caches
 * where the last indexed element starts, so indexed reads walk forward from there. Writing appends
 * to an in-memory output stream: BeginContextTag writes a tag with a placeholder length byte and
 * pushes its offset, and FinishBlock pops that offset and patches the real length in.
 * ParseChildren and ParseAll instead scan the whole buffer into a tree of child buffers.
 */
using System;
using System.Text;
namespace Certificates
{
	internal class AsnBuffer
	{
		public const int EncodingErrorCode = 445;
		public const int DecodingErrorCode = 446;
		public const int NoMoreDataCode = 447;
		public const int UnsupportedVersionCode = 305;
		public const int BooleanTag = 1;
		public const int IntegerTag = 2;
		public const int BitStringTag = 3;
		public const int OctetStringTag = 4;
		public const int NullTag = 5;
		public const int ObjectIdentifierTag = 6;
		public const int EnumeratedTag = 10;
		public const int Utf8StringTag = 12;
		public const int SequenceTag = 16;
		public const int SetTag = 17;
		public const int PrintableStringTag = 19;
		public const int Ia5StringTag = 22;
		public const int UtcTimeTag = 23;
		public const int TopByteShift = 24;
		public const int ClassUniversal = 0;
		public const int ClassApplication = 64;
		public const int ClassContextSpecific = 128;
		public const int ClassPrivate = 192;
		public const int FormPrimitive = 0;
		public const int ConstructedFlag = 32;
		public const int ConstructedSequenceTag = 48;
		public const int ContextSpecificFlag = 128;
		public const int LongTagMarker = 30;
		public const int TagNumberMask = 31;
		public const int LongFormBit = 128;
		internal const int NoValue = -1;
		internal const int ByteMask = 255;
		private const int IntSize = 4;
		private const int MaxLengthBytes = 4;
		private const int LongSize = 8;
		/// <summary>
		/// Read cursor into Data; every read advances it, and HasMoreElements restores it after
		/// peeking.
		/// </summary>
		protected internal int Position;
		/// <summary>
		/// Position at which element number elementIndex starts, cached by SkipElements so later
		/// indexed reads need not rescan from zero.
		/// </summary>
		private int elementStart;
		private int elementIndex;
		/// <summary>
		/// Upper bound for reads. For a nested definite-length reader it is smaller than
		/// Data.Length, so the child cannot read past its own element.
		/// </summary>
		protected internal int Length;
		protected internal int CurrentTag;
		protected internal int ContentLength;
		/// <summary>
		/// Set by ReadLength when the length byte is 0x80; ReadBytes and CreateNestedReader then
		/// switch to reading segment by segment.
		/// </summary>
		protected internal bool IsIndefiniteLength;
		/// <summary>
		/// Copied from the parent reader; it makes HasMoreElements skip the bounds test and makes
		/// ConsumeEndOfContents step over the two end-of-contents bytes.
		/// </summary>
		protected internal bool ParentIndefinite;
		protected internal bool IsEndOfContents;
		/// <summary>
		/// Tag wrapped around output by FinishEncoding and WriteSubBuffer when nonzero; zero means
		/// the output is emitted without a header.
		/// </summary>
		private int elementTag;
		private Asn1Io.BufferStream output;
		/// <summary>
		/// Reader whose cursor ConsumeEndOfContents moves past this nested element.
		/// </summary>
		protected internal AsnBuffer Parent;
		/// <summary>
		/// Offset recorded by WriteEncoded; any value above zero makes FinishEncoding emit an
		/// indefinite-length header.
		/// </summary>
		internal int PendingLength;
		/// <summary>
		/// Stays null until ParseChildren meets a constructed element, so GetChildCount reports
		/// zero before parsing.
		/// </summary>
		private Asn1Io.ChunkList children;
		protected internal byte[] Data = ConfigurableProvider.EmptyBytes;
		/// <summary>
		/// When false, FinishEncoding uses an indefinite-length header and end-of-contents marker
		/// even with no PendingLength.
		/// </summary>
		internal bool DefiniteLengths = true;
		/// <summary>
		/// Stack of output offsets where headers opened by BeginContextTag start; FinishBlock pops
		/// the innermost one.
		/// </summary>
		private Asn1Io.ChunkList openBlocks = new Asn1Io.ChunkList();

		internal AsnBuffer()
		{
			output = new Asn1Io.BufferStream();
		}

		/// <summary>
		/// Nested reader sharing the parent's array; CreateNestedReader sets its Position and
		/// Length afterwards.
		/// </summary>
		internal AsnBuffer(byte[] data, int tag, AsnBuffer parent)
		{
			Data = data;
			elementTag = tag;
			ParentIndefinite = parent.IsIndefiniteLength;
			Length = data.Length;
			Parent = parent;
		}

		internal AsnBuffer(byte[] data, int tag)
		{
			Data = data;
			elementTag = tag;
			Length = data.Length;
		}

		internal AsnBuffer(byte[] data)
		{
			Data = data;
			Length = data.Length;
		}

		internal void Reset()
		{
			output = new Asn1Io.BufferStream();
			Data = ConfigurableProvider.EmptyBytes;
			elementTag = 0;
			Parent = null;
			Position = 0;
			elementStart = 0;
			elementIndex = 0;
			Length = 0;
			CurrentTag = 0;
			ContentLength = 0;
			openBlocks.Clear();
		}

		public int GetContentLength()
		{
			return ContentLength;
		}

		internal int GetPendingTag()
		{
			return elementTag;
		}

		internal int GetCurrentTag()
		{
			return CurrentTag;
		}

		internal byte[] GetData()
		{
			return Data;
		}

		/// <summary>
		/// Grows Data by copying old and new bytes into a fresh array and leaves Position
		/// unchanged, so streamed input can be read across chunks. A null argument counts as empty.
		/// </summary>
		internal void AppendData(byte[] data)
		{
			if (data == null)
			{
				data = new byte[0];
			}
			byte[] previous = Data;
			Length += data.Length;
			Data = new byte[Length];
			Asn1Io.ArrayHelper.CopyArray(previous, 0, Data, 0, previous.Length);
			Asn1Io.ArrayHelper.CopyArray(data, 0, Data, previous.Length, data.Length);
		}

		internal bool IsAtEnd()
		{
			return !HasMoreElements();
		}

		/// <summary>
		/// Peeks the next header and then restores Position, ContentLength and CurrentTag, so
		/// callers see no cursor movement. Example: Position 0, five bytes starting 30 03 gives
		/// Position 2 and ContentLength 3, and 2+3-1=4&lt;5 returns true. A truncated header
		/// (NoMoreDataCode) gives false; any other error is rethrown.
		/// </summary>
		protected internal virtual bool HasMoreElements()
		{
			int savedPosition = Position;
			int savedLength = ContentLength;
			int savedTag = CurrentTag;
			bool result;
			try
			{
				if (Position < Length)
				{
					ReadHeader();
					if (IsEndOfContents)
					{
						result = false;
					}
					else if (ParentIndefinite)
					{
						result = true;
					}
					else
					{
						result = Position + ContentLength - 1 < Data.Length;
					}
				}
				else
				{
					result = false;
				}
			}
			catch (CngException ex)
			{
				if (ex.GetCode() == NoMoreDataCode)
				{
					result = false;
				}
				else
				{
					throw ex;
				}
			}
			Position = savedPosition;
			ContentLength = savedLength;
			CurrentTag = savedTag;
			return result;
		}

		/// <summary>
		/// Moves the unread tail to the front of a new array and resets Position to zero.
		/// elementStart is not adjusted here, so callers must reset it, as ReadBufferedBytes does.
		/// </summary>
		internal void DiscardConsumed()
		{
			Length -= Position;
			byte[] previous = Data;
			Data = new byte[Length];
			Asn1Io.ArrayHelper.CopyArray(previous, Position, Data, 0, Length);
			Position = 0;
		}

		/// <summary>
		/// Replaces Data with only the content of the first element and resets all cursors, so
		/// later reads start inside that element.
		/// </summary>
		internal void TrimToContent()
		{
			ReadHeader();
			if (ContentLength > Data.Length - Position)
			{
				throw new CngException(NoMoreDataCode, "No more data.");
			}
			byte[] content = new byte[ContentLength];
			Asn1Io.ArrayHelper.CopyArray(Data, Position, content, 0, ContentLength);
			Data = content;
			Length = ContentLength;
			Position = elementStart = elementIndex = 0;
		}

		/// <summary>
		/// Masking with 0xffffffffL prints each part as an unsigned 32-bit number; {1,2,840}
		/// becomes "1.2.840" and an empty array gives "".
		/// </summary>
		internal static string FormatOid(int[] parts)
		{
			StringBuilder builder = new StringBuilder();
			for (int count = parts.Length, i = 0; i < count; i++)
			{
				builder.Append(0xffffffffL & parts[i]);
				if (i < count - 1)
				{
					builder.Append('.');
				}
			}
			return builder.ToString();
		}

		/// <summary>
		/// Takes one complete element (header and content) off the front of the buffer and returns
		/// it, or null if none is present. SkipElements(1) leaves elementStart just after the
		/// element, so bytes 0 to elementStart are that element, and DiscardConsumed then drops
		/// them.
		/// </summary>
		internal byte[] ReadBufferedBytes()
		{
			if (HasMoreElements())
			{
				SkipElements(1);
				byte[] element = new byte[elementStart];
				Asn1Io.ArrayHelper.CopyArray(Data, 0, element, 0, element.Length);
				DiscardConsumed();
				elementStart = Position;
				elementIndex = 0;
				CurrentTag = 0;
				ContentLength = 0;
				elementTag = 0;
				return element;
			}
			return null;
		}

		/// <summary>
		/// Returns null instead of throwing when nothing is left. The new buffer gets the element's
		/// tag as its pending tag, not as its CurrentTag.
		/// </summary>
		internal AsnBuffer TryReadSequence()
		{
			if (!HasMoreElements())
			{
				return null;
			}
			return new AsnBuffer(ReadBytes(), CurrentTag);
		}

		internal AsnBuffer ReadSubBuffer()
		{
			return new AsnBuffer(ReadBytes(), CurrentTag);
		}

		internal AsnBuffer ReadSubBufferAfter(int index)
		{
			return new AsnBuffer(ReadBytesAt(index), CurrentTag);
		}

		/// <summary>
		/// Errors carrying ignoredCode give null; any other code propagates.
		/// </summary>
		internal AsnBuffer TryReadSubBuffer(int index, int ignoredCode)
		{
			try
			{
				byte[] content = TryReadBytesAt(index, ignoredCode);
				if (content == null)
				{
					return null;
				}
				return new AsnBuffer(content, CurrentTag);
			}
			catch (CngException ex)
			{
				if (ex.GetCode() != ignoredCode)
				{
					throw ex;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns null once index lies past the last element of the data.
		/// </summary>
		internal AsnBuffer ReadOptionalSubBuffer(int index)
		{
			SkipElements(index);
			if (Position >= Data.Length)
			{
				return null;
			}
			return new AsnBuffer(ReadBytes(), CurrentTag);
		}

		internal int ReadIntegerAt(int index)
		{
			SkipElements(index);
			return ReadInteger();
		}

		/// <summary>
		/// Accepts content longer than four bytes only when the extra leading bytes are zero. The
		/// sign is taken from the first remaining byte. Example: 02 02 FF 7F starts at -1, then
		/// (-1&lt;&lt;8)|0xFF = -1, then (-1&lt;&lt;8)|0x7F = -129.
		/// </summary>
		internal int ReadInteger()
		{
			ReadHeader();
			int value;
			if (ContentLength > 4)
			{
				for (int i = 0; i < ContentLength - 4; i++)
				{
					if (ReadByte() != 0)
					{
						throw new CngException(DecodingErrorCode, "Error decoding.");
					}
				}
			}
			value = (PeekByte() & 128) != 0 ? -1 : 0;
			for (int i = 0; i < Math.Min(ContentLength, 4); i++)
			{
				value = value << 8 | ReadByte();
			}
			return value;
		}

		/// <summary>
		/// Allows up to five content bytes, five only with a leading zero, and masks the result to
		/// unsigned 32 bits. Example: 02 05 00 FF FF FF FF accumulates to int -1 and returns
		/// 4294967295.
		/// </summary>
		internal long ReadUnsignedLongAt(int index)
		{
			SkipElements(index);
			ReadHeader();
			int first = PeekByte();
			if (ContentLength > 5 || (ContentLength == 5 && first != 0))
			{
				throw new CngException(DecodingErrorCode, "Error decoding.");
			}
			int value = (first & 128) != 0 ? -1 : 0;
			for (int i = 0; i < ContentLength; i++)
			{
				value = (value << 8) | ReadByte();
			}
			return value & 0xffffffffL;
		}

		/// <summary>
		/// Applies no length check: bytes shifted past 32 bits are lost, so only the last four
		/// content bytes decide the result.
		/// </summary>
		internal long ReadUnsigned32At(int index)
		{
			SkipElements(index);
			ReadHeader();
			int value = (PeekByte() & 128) != 0 ? -1 : 0;
			for (int i = 0; i < ContentLength; i++)
			{
				value = (value << 8) | ReadByte();
			}
			return value & 0xffffffffL;
		}

		/// <summary>
		/// Allows up to nine content bytes, nine only when the first is zero; sign extension
		/// follows the first byte.
		/// </summary>
		internal long ReadLongAt(int index)
		{
			SkipElements(index);
			ReadHeader();
			long first = PeekByte();
			if (ContentLength > 9 || (ContentLength == 9 && first != 0L))
			{
				throw new CngException(DecodingErrorCode, "Error decoding.");
			}
			long value = (first & 128) != 0 ? -1L : 0L;
			for (int i = 0; i < ContentLength; i++)
			{
				value = (value << 8) | ReadByte();
			}
			return value;
		}

		internal byte[] ReadBytesAt(int index)
		{
			SkipElements(index);
			return ReadBytes();
		}

		/// <summary>
		/// Returns null when index is past the end or when a CngException carries ignoredCode.
		/// </summary>
		internal byte[] TryReadBytesAt(int index, int ignoredCode)
		{
			try
			{
				SkipElements(index);
				if (Position >= Length)
				{
					return null;
				}
				return ReadBytes();
			}
			catch (CngException ex)
			{
				if (ex.GetCode() != ignoredCode)
				{
					throw ex;
				}
			}
			return null;
		}

		/// <summary>
		/// Reads the header and returns a reader over the same array starting at the content. A
		/// definite element bounds the child's Length at its end. An indefinite one keeps the full
		/// Length, and the child inherits ParentIndefinite so it stops at end-of-contents.
		/// </summary>
		protected internal virtual AsnBuffer CreateNestedReader()
		{
			ReadHeader();
			AsnBuffer nested = null;
			nested = new AsnBuffer(Data, CurrentTag, this);
			nested.Position = Position;
			if (!IsIndefiniteLength)
			{
				nested.Length = Position + ContentLength;
			}
			return nested;
		}

		/// <summary>
		/// Requires that the nested reader has no elements left. It then skips the two
		/// end-of-contents bytes if needed and moves the parent cursor to the same spot, so the
		/// parent continues after this element.
		/// </summary>
		protected internal virtual void ConsumeEndOfContents()
		{
			if (!IsAtEnd())
			{
				throw new CngException(DecodingErrorCode, "Error decoding.");
			}
			if (ParentIndefinite)
			{
				Position += 2;
			}
			if (Parent != null)
			{
				Parent.Position = Position;
			}
		}

		/// <summary>
		/// A definite length copies the content directly and advances past it. An indefinite length
		/// steps back over its two header bytes, which is always two because tags are single bytes
		/// and the indefinite length byte is 0x80. It then reopens the element as a nested reader
		/// and concatenates the content of each inner segment.
		/// </summary>
		internal byte[] ReadBytes()
		{
			ReadHeader();
			byte[] result;
			if (!IsIndefiniteLength)
			{
				if (ContentLength > Data.Length - Position)
				{
					throw new CngException(NoMoreDataCode, "No more data.");
				}
				result = new byte[ContentLength];
				Asn1Io.ArrayHelper.CopyArray(Data, Position, result, 0, ContentLength);
				Position += ContentLength;
				return result;
			}
			if ((CurrentTag | ConstructedFlag) == 0)
			{
				throw new CngException(DecodingErrorCode, "Error decoding.");
			}
			Position -= 2;
			AsnBuffer nested = CreateNestedReader();
			ByteBuffer collected = new ByteBuffer();
			while (!nested.IsAtEnd())
			{
				collected.Append(nested.ReadBytes());
			}
			nested.ConsumeEndOfContents();
			return collected.ToArray();
		}

		internal string ReadIpAddressAt(int index)
		{
			byte[] address = ReadBytesAt(index);
			if (address.Length != 4)
			{
				throw new CngException(DecodingErrorCode, "Error decoding.");
			}
			return ((address[0] & ByteMask) + "." + (address[1] & ByteMask) + "." + (address[2] & ByteMask) + "." + (address[3] & ByteMask));
		}

		/// <summary>
		/// The first content byte is the count of unused trailing bits (0 to 7) and is stripped.
		/// Example: 03 02 00 FF returns {FF}, and 03 01 00 returns an empty array.
		/// </summary>
		internal byte[] ReadBitString()
		{
			byte[] content = ReadBytes();
			if (ContentLength == 0 || content[0] > 7)
			{
				throw new CngException(DecodingErrorCode, "Error decoding.");
			}
			if (content.Length == 1)
			{
				return ConfigurableProvider.EmptyBytes;
			}
			byte[] bits = new byte[content.Length - 1];
			Asn1Io.ArrayHelper.CopyArray(content, 1, bits, 0, bits.Length);
			return bits;
		}

		internal int[] ReadObjectIdAt(int index)
		{
			SkipElements(index);
			return ReadObjectId();
		}

		internal string ReadObjectIdString()
		{
			return FormatOid(ReadObjectId());
		}

		/// <summary>
		/// Decodes base-128 subidentifiers whose high bit marks continuation. Parts are stored from
		/// slot 1, leaving slot 0 free for splitting the first subidentifier into two arcs (/40 and
		/// %40). Example: content 2A 86 48 gives parts 42 and (6&lt;&lt;7)+0x48=840, so the result
		/// is {1,2,840}. Empty content returns {0}.
		/// </summary>
		internal int[] ReadObjectId()
		{
			int value;
			int count = 1;
			int[] parts = new int[ByteMask];
			ReadHeader();
			if (ContentLength == 0)
			{
				return new int[1];
			}
			int remaining = ContentLength;
			while (remaining > 0)
			{
				value = 0;
				int current;
				do
				{
					current = ReadByte();
					// Rejects the subidentifier if any of the top seven bits are already set,
					// since the next 7-bit shift would overflow int.
					if ((value & 0xfe000000L) != 0L)
					{
						throw new CngException(DecodingErrorCode, "Error decoding: subidentifier too long.");
					}
					// Adding current with bit 7 cleared keeps only the 7 payload bits of the byte.
					value = (value << 7) + (current & -129);
					remaining--;
				}
				while ((current & 128) != 0);
				if (count == ByteMask)
				{
					throw new CngException(DecodingErrorCode, "Error decoding: MaxObjID value (" + ByteMask + ") has been reached.");
				}
				parts[count++] = value;
			}
			int[] result = new int[count];
			Asn1Io.ArrayHelper.CopyArray(parts, 0, result, 0, count);
			value = result[1];
			result[0] = value / 40;
			result[1] = value % 40;
			return result;
		}

		internal string ReadObjectIdStringAt(int index)
		{
			return FormatOid(ReadObjectIdAt(index));
		}

		internal void ReadNull()
		{
			ReadHeader();
			if (ContentLength != 0)
			{
				throw new CngException(DecodingErrorCode, "Error decoding: malformed NULL.");
			}
		}

		internal int PeekFirstByteAt(int index)
		{
			SkipElements(index);
			return PeekByte();
		}

		/// <summary>
		/// Returns -1 at the end of data instead of throwing.
		/// </summary>
		internal int TryPeekByte()
		{
			try
			{
				return PeekByte();
			}
			catch (CngException)
			{
				return -1;
			}
		}

		/// <summary>
		/// Only single-byte tags are supported; tag number 31, the multi-byte tag form, is
		/// rejected.
		/// </summary>
		internal void ReadHeader()
		{
			CurrentTag = ReadByte();
			if ((CurrentTag & TagNumberMask) == TagNumberMask)
			{
				throw new CngException(UnsupportedVersionCode, "Unsupported version.");
			}
			ReadLength();
		}

		/// <summary>
		/// A short-form byte is the length itself. A long form has its low seven bits as the count
		/// of following length bytes (at most four), so 82 01 00 means 256. 0x80 alone means
		/// indefinite length. A tag byte and length byte that are both zero once bit 0x20 is
		/// cleared mark end-of-contents.
		/// </summary>
		internal void ReadLength()
		{
			int lengthByte = ReadByte();
			IsEndOfContents = (CurrentTag & -33) == 0 && (lengthByte & -33) == 0;
			if (IsEndOfContents)
			{
				return;
			}
			if ((lengthByte & 128) > 0)
			{
				lengthByte = (byte)(lengthByte & -129);
				IsIndefiniteLength = lengthByte == 0;
				if (IsIndefiniteLength)
				{
					return;
				}
				if (lengthByte > 4)
				{
					throw new CngException(DecodingErrorCode, "Error decoding.");
				}
				ContentLength = 0;
				for (int i = 0; i < lengthByte; i++)
				{
					ContentLength = (ContentLength << 8) | ReadByte();
				}
			}
			else
			{
				ContentLength = lengthByte;
				IsIndefiniteLength = false;
			}
			// Four length bytes with the top bit set overflow into a negative int, for example 84
			// 80 00 00 00, and are rejected here.
			if (ContentLength < 0)
			{
				throw new CngException(DecodingErrorCode, "Error decoding.");
			}
		}

		protected internal virtual int PeekByte()
		{
			if (Position < Length)
			{
				return Data[Position] & ByteMask;
			}
			throw new CngException(NoMoreDataCode, "No more data.");
		}

		internal int GetPosition()
		{
			return Position;
		}

		internal int ReadByte()
		{
			if (Position < Length)
			{
				return Data[Position++] & ByteMask;
			}
			throw new CngException(NoMoreDataCode, "No more data.");
		}

		/// <summary>
		/// Positions the cursor at element number index by walking definite-length headers from the
		/// cached element. A request behind the cache restarts from zero; for example, with
		/// elementIndex 2, asking for 1 rescans one element from the start. Asking for the cached
		/// index just returns to elementStart.
		/// </summary>
		internal void SkipElements(int index)
		{
			if (index < elementIndex)
			{
				elementIndex = elementStart = 0;
			}
			Position = elementStart;
			while (elementIndex < index)
			{
				ReadHeader();
				Position += ContentLength;
				elementIndex++;
			}
			elementStart = Position;
		}

		/// <summary>
		/// Treats any run of non-digits as a separator, so "1.2.840" and "1 2 840" both give
		/// {1,2,840}. Each number is parsed as long and then cast to int.
		/// </summary>
		internal static int[] ParseOid(string oid)
		{
			int[] parts = new int[ByteMask];
			int count = 0;
			int start = 0;
			int end = 0;
			int length = oid.Length;
			while (end < length)
			{
				start = end;
				for (;
					start < length && !char.IsDigit(oid[start]);
					start++)
				{
				}
				end = start;
				for (;
					end < length && char.IsDigit(oid[end]);
					end++)
				{
				}
				if (start != end)
				{
					parts[count++] = (int)long.Parse(ByteArrayHelper.Substring(oid, start, end));
				}
			}
			int[] result = new int[count];
			Asn1Io.ArrayHelper.CopyArray(parts, 0, result, 0, count);
			return result;
		}

		internal void SetTag2(int tag)
		{
			elementTag = tag;
		}

		/// <summary>
		/// Appends an already encoded block. A nonzero PrefixSize records the block's offset within
		/// this output in PendingLength, which makes FinishEncoding emit an indefinite header
		/// around it.
		/// </summary>
		internal void WriteEncoded(EncodedBlock block)
		{
			if (block.PrefixSize > 0)
			{
				PendingLength = block.PrefixSize + output.GetLength();
			}
			try
			{
				output.Write(block.Content);
			}
			catch (global::System.IO.IOException ex)
			{
				throw new CngException(ex);
			}
		}

		internal void WriteRaw(byte[] data)
		{
			try
			{
				output.Write(data);
			}
			catch (global::System.IO.IOException ex)
			{
				throw new CngException(ex);
			}
		}

		internal void WriteOctetString(byte[] value)
		{
			WriteTaggedBytes(value, 4);
		}

		internal void WriteInteger(int value)
		{
			WriteTaggedInteger(value, 2);
		}

		/// <summary>
		/// The integer is wrapped in a block opened with tag as given, so the caller supplies the
		/// full tag byte; EndContext then patches the definite length.
		/// </summary>
		internal void WriteExplicitInteger(int tag, int value)
		{
			BeginContextTag(tag);
			WriteInteger(value);
			EndContext();
		}

		internal void WriteSignedInteger(int value)
		{
			WriteTaggedSignedInteger(value, 2);
		}

		internal void WriteLong(long value)
		{
			WriteTaggedLong(value, 2);
		}

		internal void WriteTaggedBoolean(bool value, int tag)
		{
			try
			{
				WriteHeader(output, tag, 1);
				output.WriteByte(value ? ByteMask : 0);
			}
			catch (global::System.IO.IOException ex)
			{
				throw new CngException(ex);
			}
		}

		internal void WriteBoolean(bool value)
		{
			WriteTaggedBoolean(value, 1);
		}

		internal void WriteExplicitBoolean(int tag, bool value)
		{
			BeginContextTag(tag);
			WriteBoolean(value);
			EndContext();
		}

		internal void WriteIntegerTagged(int value, int tag)
		{
			WriteTaggedInteger(value, tag);
		}

		internal void WriteEnumerated(int value)
		{
			WriteTaggedSignedInteger(value, EnumeratedTag);
		}

		internal void WriteTaggedOctets(byte[] value, int tag)
		{
			WriteTaggedBytes(value, tag);
		}

		internal void WriteOctets(byte[] value)
		{
			WriteTaggedBytes(value, 4);
		}

		internal void WriteIpAddress(string address)
		{
			WriteTaggedIpAddress(address, 4);
		}

		internal void WriteNull()
		{
			WriteTaggedNull(5);
		}

		internal void WriteTaggedObjectId(string oid, int tag)
		{
			WriteOid(ParseOid(oid), tag);
		}

		internal void WriteObjectId(string oid)
		{
			WriteOid(ParseOid(oid), 6);
		}

		/// <summary>
		/// Only sets the pending wrapper tag (0x30); the header is written later by FinishEncoding
		/// or WriteSubBuffer.
		/// </summary>
		internal void BeginSequence()
		{
			elementTag = ConstructedSequenceTag;
		}

		internal void BeginSet()
		{
			elementTag = ConstructedSequenceTag | 1;
		}

		/// <summary>
		/// Produces the shortest two's-complement form by dropping the leading byte while the top
		/// nine bits are all zero or all one. Example: 127 shrinks to one byte, 02 01 7F; 128 stops
		/// at two bytes, 02 02 00 80; -1 becomes 02 01 FF.
		/// </summary>
		internal void WriteTaggedInteger(int value, int tag)
		{
			uint mask = 4286578688;
			int size = 4;
			while (
				((value & mask) == 0L
				|| (value & mask) == mask) &&
				size > 1)
			{
				size--;
				value <<= 8;
			}
			try
			{
				WriteHeader(output, tag, size);
			}
			catch (global::System.IO.IOException ex)
			{
				throw new CngException(ex);
			}
			mask = 0xff000000;
			for (; size > 0; size--)
			{
				output.WriteByte((byte)((value & mask) >> TopByteShift));
				value <<= 8;
			}
		}

		/// <summary>
		/// Encodes value as unsigned 32-bit. A set top bit adds a leading zero byte, and leading
		/// bytes whose top nine bits are zero are dropped. Example: 5 gives 02 01 05; 0x80000000
		/// gives 02 05 00 80 00 00 00.
		/// </summary>
		internal void WriteTaggedSignedInteger(int value, int tag)
		{
			bool padded = false;
			int size = 4;
			uint mask = 0xff000000;
			if (((value & mask) >> TopByteShift & 128) != 0)
			{
				padded = true;
				size++;
			}
			mask = 4286578688;
			for (; (value & mask) == 0L && size > 1; size--)
			{
				value <<= 8;
			}
			try
			{
				WriteHeader(output, tag, size);
			}
			catch (global::System.IO.IOException ex)
			{
				throw new CngException(ex);
			}
			if (padded)
			{
				output.WriteByte(0);
				size--;
			}
			mask = 0xff000000;
			for (; size > 0; size--)
			{
				output.WriteByte((byte)((value & mask) >> TopByteShift));
				value <<= 8;
			}
		}

		/// <summary>
		/// Always writes eight bytes without shortening, or nine with a leading zero when the top
		/// bit is set, so the bytes read as unsigned. Each step emits the top byte of high and
		/// shifts the top byte of low into it.
		/// </summary>
		internal void WriteTaggedLong(long value, int tag)
		{
			bool padded = false;
			int size = 8;
			long low = (uint)value;
			long high = (uint)(value >> ConstructedFlag);
			uint mask = 0xff000000;
			if (((high & mask) >> TopByteShift & 128) > 0)
			{
				padded = true;
				size++;
			}
			try
			{
				WriteHeader(output, tag, size);
			}
			catch (global::System.IO.IOException ex)
			{
				throw new CngException(ex);
			}
			if (padded)
			{
				output.WriteByte(0);
				size--;
			}
			while (size > 0)
			{
				output.WriteByte((byte)((high & mask) >> TopByteShift));
				high = (high << 8) | ((low & mask) >> TopByteShift);
				low <<= 8;
				size--;
			}
		}

		internal void WriteTaggedBytes(byte[] value, int tag)
		{
			if (value == null)
			{
				throw new CngException(EncodingErrorCode, "Error encoding.");
			}
			try
			{
				WriteHeader(output, tag, value.Length);
				output.Write(value);
			}
			catch (global::System.IO.IOException ex)
			{
				throw new CngException(ex);
			}
		}

		internal void WriteIntegerBytes(byte[] value)
		{
			WriteTaggedIntegerBytes(value, 2);
		}

		/// <summary>
		/// Prepends a zero when a multi-byte value starts at 0x80 or above, so it stays
		/// non-negative; a single byte is written unchanged.
		/// </summary>
		internal void WriteTaggedIntegerBytes(byte[] value, int tag)
		{
			if (value == null)
			{
				throw new CngException(EncodingErrorCode, "Error encoding.");
			}
			bool padded = value.Length > 1 && (value[0] & 255) >= 128;
			try
			{
				WriteHeader(output, tag, value.Length + (padded ? 1 : 0));
				if (padded)
				{
					output.WriteByte(0);
				}
				output.Write(value);
			}
			catch (global::System.IO.IOException ex)
			{
				throw new CngException(ex);
			}
		}

		/// <summary>
		/// Always prepends a zero byte; empty input is rejected.
		/// </summary>
		internal void WriteUnsignedBytes(byte[] value, int tag)
		{
			if (value == null || value.Length == 0)
			{
				throw new CngException(EncodingErrorCode, "Error encoding.");
			}
			byte[] padded = new byte[value.Length + 1];
			padded[0] = 0;
			Asn1Io.ArrayHelper.CopyArray(value, 0, padded, 1, value.Length);
			WriteTaggedBytes(padded, tag);
		}

		/// <summary>
		/// The caller's first byte must already be the unused-bit count (0 to 7); the bytes are
		/// written unchanged.
		/// </summary>
		internal void WriteBitString(byte[] value, int tag)
		{
			if (value == null || value.Length == 0 || value[0] > 7)
			{
				throw new CngException(EncodingErrorCode, "Error encoding.");
			}
			WriteTaggedBytes(value, tag);
		}

		/// <summary>
		/// Resolves the string to an address and writes its raw bytes; an unknown host becomes an
		/// encoding error.
		/// </summary>
		internal void WriteTaggedIpAddress(string address, int tag)
		{
			try
			{
				WriteTaggedBytes(Asn1Io.AddressResolver.GetAddressBytes(Asn1Io.AddressResolver.Resolve(address)), tag);
			}
			catch (Asn1Io.UnknownHostException)
			{
				throw new CngException(EncodingErrorCode, "Error encoding: IPAddress not known.");
			}
		}

		internal void WriteTaggedNull(int tag)
		{
			try
			{
				WriteHeader(output, tag, 0);
			}
			catch (global::System.IO.IOException ex)
			{
				throw new CngException(ex);
			}
		}

		/// <summary>
		/// The first two arcs are combined as 40*a+b into one byte; fewer than two arcs write a
		/// single zero. Later arcs are written base-128, most significant group first, with bit 7
		/// set on every byte but the last.
		/// </summary>
		private void WriteOid(int[] parts, int tag)
		{
			int count = parts.Length;
			int index = 0;
			Asn1Io.BufferStream content = new Asn1Io.BufferStream();
			if (count < 2)
			{
				content.WriteByte(0);
				index++;
			}
			else
			{
				content.WriteByte(40 * parts[0] + parts[1]);
				index += 2;
			}
			while (
				index < count)
			{
				uint value = (uint)parts[index++];
				if (0u <= value && value < 127u)
				{
					content.WriteUnsigned(value);
				}
				else
				{
					uint topMask = 127u;
					int topShift = 0;
					uint probe = 127u;
					int shift = 0;
					// Finds the highest nonzero 7-bit group. Example: 840 has groups at shift 0
					// (72) and shift 7 (6), leaving topMask 16256 and topShift 7, so the loop
					// below writes 0x86 and then 0x48.
					while (probe != 0u)
					{
						if ((value & probe) != 0u)
						{
							topMask = probe;
							topShift = shift;
						}
						probe <<= 7;
						shift += 7;
					}
					while (topMask != 127u)
					{
						if (topMask == 31457280u)
						{
							topMask = 266338304u;
						}
						content.WriteUnsigned(((value & topMask) >> topShift) | 128u);
						topMask >>= 7;
						topShift -= 7;
					}
					content.WriteUnsigned(value & topMask);
				}
			}
			byte[] encoded = content.ToArray();
			try
			{
				WriteHeader(output, tag, encoded.Length);
				output.Write(encoded);
			}
			catch (global::System.IO.IOException ex)
			{
				throw new CngException(ex);
			}
		}

		/// <summary>
		/// Appends a child encoder's output, preceded by a definite-length header when the child
		/// has a pending tag.
		/// </summary>
		internal void WriteSubBuffer(AsnBuffer buffer)
		{
			try
			{
				if (buffer.elementTag != 0)
				{
					WriteHeader(output, buffer.elementTag, buffer.output.GetLength());
				}
				output.Write(buffer.output.ToArray());
			}
			catch (global::System.IO.IOException ex)
			{
				throw new CngException(ex);
			}
		}

		private static void WriteHeader(Asn1Io.BufferStream stream, int tag, int length)
		{
			stream.WriteByte(tag);
			WriteLength(stream, length);
		}

		private static void WriteIndefiniteHeader(Asn1Io.BufferStream stream, int tag)
		{
			stream.WriteByte(tag);
			stream.WriteByte(128);
		}

		/// <summary>
		/// Lengths under 128 take one byte; otherwise the count of significant bytes (up to four)
		/// is written with 0x80 set, then the bytes big-endian. Example: 300 gives 82 01 2C.
		/// </summary>
		private static void WriteLength(Asn1Io.BufferStream stream, int length)
		{
			if (length < 128)
			{
				stream.WriteByte(length);
				return;
			}
			int byteCount = 0;
			for (int i = 0; i < 4; i++)
			{
				if (length >> 8 * i != 0)
				{
					byteCount = i + 1;
				}
			}
			stream.WriteByte(byteCount | 128);
			for (int i = byteCount; i > 0; i--)
			{
				stream.WriteUnsigned((uint)(length >> 8 * i - 8 & 255));
			}
		}

		internal bool GetDefiniteLengths()
		{
			return DefiniteLengths;
		}

		internal void SetDefiniteLengths(bool value)
		{
			DefiniteLengths = value;
		}

		internal byte[] GetEncodedBytes()
		{
			return FinishEncoding().Content;
		}

		/// <summary>
		/// With a pending tag, the output is wrapped either in a definite header or, when
		/// PendingLength is set or DefiniteLengths is false, in 0x80 plus a trailing 00 00.
		/// PrefixSize then reports PendingLength+2 to the enclosing encoder. Without a tag, the raw
		/// output and PendingLength pass through. Output is not cleared, so a second call encodes
		/// the same bytes again.
		/// </summary>
		internal EncodedBlock FinishEncoding()
		{
			EncodedBlock block = new EncodedBlock();
			if (elementTag != 0)
			{
				Asn1Io.BufferStream stream = new Asn1Io.BufferStream();
				try
				{
					if (PendingLength > 0 || !DefiniteLengths)
					{
						WriteIndefiniteHeader(stream, elementTag);
						block.PrefixSize = PendingLength + 2;
					}
					else
					{
						WriteHeader(stream, elementTag, output.GetLength());
					}
					stream.Write(output.ToArray());
					if (block.PrefixSize != 0)
					{
						stream.Write(new byte[2]);
					}
					block.Content = stream.ToArray();
				}
				catch (global::System.IO.IOException ex)
				{
					throw new CngException(ex);
				}
			}
			else
			{
				block.Content = output.ToArray();
				block.PrefixSize = PendingLength;
			}
			return block;
		}

		/// <summary>
		/// True only when the data is exactly one well-formed element with nothing after it.
		/// </summary>
		public static bool IsValid(byte[] data)
		{
			return IsValidStrict(data, false);
		}

		/// <summary>
		/// With allowTrailing, bytes after the first element are accepted; otherwise the element
		/// must end exactly at the end of the array.
		/// </summary>
		public static bool IsValidStrict(byte[] data, bool allowTrailing)
		{
			int start = 0;
			int end = data.Length;
			int[] tag = new int[1];
			int[] contentStart = new int[1];
			int[] contentEnd = new int[1];
			int[] elementBegin = new int[1];
			int[] elementEnd = new int[1];
			if (!ScanElement(data, start, end, tag, contentStart, contentEnd, elementBegin, elementEnd))
			{
				return false;
			}
			if (allowTrailing)
			{
				return elementBegin[0] == start && !(elementEnd[0] > end);
			}
			return elementBegin[0] == start && elementEnd[0] == end;
		}

		/// <summary>
		/// Validates one element without throwing and returns its bounds through one-element
		/// arrays. An indefinite constructed element is scanned child by child until a two-byte
		/// end-of-contents child appears. Example: 30 80 02 01 05 00 00 gives content end 5 and
		/// element end 7. An indefinite primitive element ends at the first byte pair that is zero
		/// once bit 0x20 is cleared.
		/// </summary>
		private static bool ScanElement(byte[] data, int start, int end, int[] tag, int[] contentStart, int[] contentEnd, int[] elementBegin, int[] elementEnd)
		{
			int pos = start;
			int length = 0;
			bool indefinite = false;
			elementBegin[0] = pos;
			// At least two bytes are needed for a tag and a length.
			if (pos < 0 || end > data.Length || end - pos < 2)
			{
				return false;
			}
			tag[0] = data[pos++] & ByteMask;
			int lengthByte = data[pos++] & ByteMask;
			if (tag[0] == 0 && lengthByte == 0)
			{
				contentStart[0] = pos;
				contentEnd[0] = pos;
				elementEnd[0] = pos;
				return true;
			}
			if ((lengthByte & 128) > 0)
			{
				lengthByte = (ushort)(lengthByte & -129);
				if (lengthByte > 4)
				{
					return false;
				}
				if (lengthByte == 0)
				{
					indefinite = true;
				}
				else
				{
					for (int i = 0; i < lengthByte; i++)
					{
						if (pos >= end)
						{
							return false;
						}
						length = (length << 8) | (data[pos++] & ByteMask);
					}
				}
			}
			else
			{
				length = lengthByte;
			}
			if (length < 0)
			{
				return false;
			}
			contentStart[0] = pos;
			if (indefinite)
			{
				if ((tag[0] & ConstructedFlag) == ConstructedFlag)
				{
					int[] childTag = new int[1];
					int[] childContentStart = new int[1];
					int[] childContentEnd = new int[1];
					int[] childBegin = new int[1];
					int[] childEnd = new int[1];
					for (int childPos = pos, limit = end;
						childPos < limit && ScanElement(data, childPos, limit, childTag, childContentStart, childContentEnd, childBegin, childEnd);
						childPos = childEnd[0])
					{
						if (childTag[0] == 0 && childEnd[0] - childBegin[0] == 2)
						{
							contentEnd[0] = childEnd[0] - 2;
							elementEnd[0] = childEnd[0];
							return true;
						}
					}
					return false;
				}
				for (int i = pos; i < end - 1; i++)
				{
					byte first = data[i];
					byte second = data[i + 1];
					if ((first & -33) == 0 && (second & -33) == 0)
					{
						contentEnd[0] = i;
						elementEnd[0] = i + 2;
						return true;
					}
				}
				return false;
			}
			if (length <= end - pos)
			{
				contentEnd[0] = pos + length;
				elementEnd[0] = pos + length;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Requires the element at Position to end exactly at Length. For a constructed element,
		/// each child gets its own buffer holding a copy of its full encoding, header included,
		/// with CurrentTag preset. For an indefinite element, content end stops before the
		/// end-of-contents marker, so the marker becomes no child.
		/// </summary>
		public void ParseChildren()
		{
			int[] tag = new int[1];
			int[] contentStart = new int[1];
			int[] contentEnd = new int[1];
			int[] elementBegin = new int[1];
			int[] elementEnd = new int[1];
			if (!ScanElementAt(Position, Length, tag, contentStart, contentEnd, elementBegin, elementEnd))
			{
				throw new CngException(DecodingErrorCode, "No more data.");
			}
			if (elementEnd[0] != Length)
			{
				throw new CngException(DecodingErrorCode, "Too much data.");
			}
			CurrentTag = tag[0];
			if ((CurrentTag & ConstructedFlag) == ConstructedFlag)
			{
				children = new Asn1Io.ChunkList();
				int childPos = contentStart[0];
				int limit = contentEnd[0];
				for (;
					childPos < limit;
					childPos = elementEnd[0])
				{
					if (!ScanElementAt(childPos, limit, tag, contentStart, contentEnd, elementBegin, elementEnd))
					{
						throw new CngException(DecodingErrorCode, "No more data.");
					}
					AsnBuffer child = new AsnBuffer(ByteArrayHelper.CopyRange(Data, elementBegin[0], elementEnd[0] - elementBegin[0]));
					child.CurrentTag = tag[0];
					children.Add(child);
				}
			}
		}

		/// <summary>
		/// Each child buffer starts at Position 0 over its own copy, so the recursive ParseChildren
		/// call rescans the child as a complete element.
		/// </summary>
		public void ParseAll()
		{
			ParseChildren();
			for (int i = 0; i < GetChildCount(); i++)
			{
				GetChild(i).ParseAll();
			}
		}

		public int GetChildCount()
		{
			if (children != null)
			{
				return children.Count;
			}
			return 0;
		}

		/// <summary>
		/// Needs a prior ParseChildren on a constructed element, since children is null until then.
		/// </summary>
		public AsnBuffer GetChild(int index)
		{
			return (AsnBuffer)children[index];
		}

		/// <summary>
		/// Compares the whole tag byte, class and constructed bits included, and returns the first
		/// match or null.
		/// </summary>
		public AsnBuffer FindChildByTag(int tag)
		{
			for (int i = 0; i < GetChildCount(); i++)
			{
				if (GetChild(i).GetCurrentTag() == tag)
				{
					return GetChild(i);
				}
			}
			return null;
		}

		/// <summary>
		/// Same scan as ScanElement but over Data, and it throws a decoding error for more than
		/// four length bytes or a negative length instead of returning false.
		/// </summary>
		private bool ScanElementAt(int start, int end, int[] tag, int[] contentStart, int[] contentEnd, int[] elementBegin, int[] elementEnd)
		{
			int pos = start;
			int length = 0;
			bool indefinite = false;
			elementBegin[0] = pos;
			if (pos < 0 || end > Data.Length || end - pos < 2)
			{
				return false;
			}
			tag[0] = Data[pos++] & ByteMask;
			int lengthByte = Data[pos++] & ByteMask;
			if (tag[0] == 0 && lengthByte == 0)
			{
				contentStart[0] = pos;
				contentEnd[0] = pos;
				elementEnd[0] = pos;
				return true;
			}
			if ((lengthByte & 128) > 0)
			{
				lengthByte = (byte)(lengthByte & -129);
				if (lengthByte > 4)
				{
					throw new CngException(DecodingErrorCode, "Error decoding.");
				}
				if (lengthByte == 0)
				{
					indefinite = true;
				}
				else
				{
					for (int i = 0; i < lengthByte; i++)
					{
						if (pos >= end)
						{
							return false;
						}
						length = (length << 8) | (Data[pos++] & ByteMask);
					}
				}
			}
			else
			{
				length = lengthByte;
			}
			if (length < 0)
			{
				throw new CngException(DecodingErrorCode, "Error decoding.");
			}
			contentStart[0] = pos;
			if (indefinite)
			{
				if ((tag[0] & ConstructedFlag) == ConstructedFlag)
				{
					int[] childTag = new int[1];
					int[] childContentStart = new int[1];
					int[] childContentEnd = new int[1];
					int[] childBegin = new int[1];
					int[] childEnd = new int[1];
					for (int childPos = pos, limit = end;
						childPos < limit && ScanElementAt(childPos, limit, childTag, childContentStart, childContentEnd, childBegin, childEnd);
						childPos = childEnd[0])
					{
						if (childTag[0] == 0 && childEnd[0] - childBegin[0] == 2)
						{
							contentEnd[0] = childEnd[0] - 2;
							elementEnd[0] = childEnd[0];
							return true;
						}
					}
					return false;
				}
				for (int i = pos; i < end - 1; i++)
				{
					byte first = Data[i];
					byte second = Data[i + 1];
					if ((first & -33) == 0 && (second & -33) == 0)
					{
						contentEnd[0] = i;
						elementEnd[0] = i + 2;
						return true;
					}
				}
				return false;
			}
			if (length <= end - pos)
			{
				contentEnd[0] = pos + length;
				elementEnd[0] = pos + length;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Writes the tag byte as given, followed by a 0x80 placeholder, and pushes the header's
		/// offset. Every call must be matched by one FinishBlock-based call, innermost first.
		/// </summary>
		public void BeginContextTag(int tag)
		{
			PushBlock(output.GetLength());
			try
			{
				output.Write(new byte[] { (byte)tag, 128 });
			}
			catch (global::System.Exception ex)
			{
				throw new CngException(ex);
			}
		}

		public void EndContext()
		{
			FinishBlock(false);
		}

		/// <summary>
		/// The indefinite form keeps 0x80 and appends 00 00. The definite form patches the
		/// placeholder and inserts long-form length bytes after it. Example: 200 content bytes give
		/// 81 C8. Offsets of still-open outer blocks stay valid because the insertion lies after
		/// their headers.
		/// </summary>
		public void FinishBlock(bool indefinite)
		{
			int blockStart = PopBlock();
			if (indefinite)
			{
				try
				{
					output.Write(new byte[2]);
				}
				catch (global::System.Exception ex)
				{
					throw new CngException(ex);
				}
			}
			else
			{
				int contentStart = blockStart + 2;
				int contentLength = output.GetLength() - contentStart;
				byte[] encoded = output.ToArray();
				if (contentLength < 128)
				{
					encoded[blockStart + 1] = (byte)contentLength;
				}
				else
				{
					byte[] lengthBytes = new byte[4];
					int byteCount = 0;
					int remaining = contentLength;
					while (remaining > 0)
					{
						lengthBytes[3 - byteCount] = (byte)(remaining & ByteMask);
						remaining >>= 8;
						byteCount++;
					}
					encoded[blockStart + 1] = (byte)(byteCount | 128);
					byte[] expanded = new byte[encoded.Length + byteCount];
					Asn1Io.ArrayHelper.CopyArray(encoded, 0, expanded, 0, blockStart + 2);
					Asn1Io.ArrayHelper.CopyArray(lengthBytes, 4 - byteCount, expanded, blockStart + 2, byteCount);
					Asn1Io.ArrayHelper.CopyArray(encoded, blockStart + 2, expanded, blockStart + 2 + byteCount, encoded.Length - blockStart - 2);
					encoded = expanded;
				}
				output.Reset();
				try
				{
					output.Write(encoded);
				}
				catch (global::System.Exception ex)
				{
					throw new CngException(ex);
				}
			}
		}

		public void BeginSequenceBlock()
		{
			BeginContextTag(ConstructedSequenceTag);
		}

		public void EndSequence()
		{
			FinishSequence(false);
		}

		public void FinishSequence(bool indefinite)
		{
			FinishBlock(indefinite);
		}

		public void BeginOctetStringBlock()
		{
			// 36 is OctetStringTag with ConstructedFlag set.
			BeginContextTag(36);
		}

		public void EndOctetString()
		{
			FinishOctetString(false);
		}

		public void FinishOctetString(bool indefinite)
		{
			FinishBlock(indefinite);
		}

		public void BeginSetBlock()
		{
			// 49 is SetTag with ConstructedFlag set, as a single byte.
			BeginContextTag(49);
		}

		public void EndSet()
		{
			FinishSet(false);
		}

		public void FinishSet(bool indefinite)
		{
			FinishBlock(indefinite);
		}

		private void PushBlock(int offset)
		{
			openBlocks.Add(offset);
		}

		/// <summary>
		/// Throws when no block is open, so unbalanced End or Finish calls fail instead of
		/// corrupting output.
		/// </summary>
		private int PopBlock()
		{
			if (openBlocks.Count <= 0)
			{
				throw new CngException(EncodingErrorCode, "Asn encoding error.");
			}
			int offset = (int)Asn1Io.ListHelper.GetLast(openBlocks);
			openBlocks.RemoveAt(openBlocks.Count - 1);
			return offset;
		}
	}
}
