/// <summary>
/// The growable byte buffer, Certificates.ByteBuffer, under the names that the callers in the Sftp,
/// App.Crypto and Cryptography folders use (they name it without a namespace). Ranges are
/// (start, end) as in the base class.
/// </summary>
internal class ByteBuffer : Certificates.ByteBuffer
{
	internal ByteBuffer() {}

	internal ByteBuffer(byte[] data) : base(data) {}

	public static bool AreEqual(byte[] left, byte[] right) { return ContentEquals(left, right); }

	public static bool _jPc(byte[] left, byte[] right) { return ContentEquals(left, right); }

	public static bool BytesEqual(byte[] left, int leftOffset, byte[] right, int rightOffset, int count) { return RegionEquals(left, leftOffset, right, rightOffset, count); }

	public static bool _Zsb(byte[] left, int leftOffset, byte[] right, int rightOffset, int count) { return RegionEquals(left, leftOffset, right, rightOffset, count); }

	public static int _PbB(byte[] data, byte[] pattern) { return IndexOfBytes(data, pattern); }

	public void Load(byte[] data) { AssignAll(data); }

	public byte[] Encode() { return ToArray(); }

	public byte[] GetBytes() { return ToArray(); }

	public byte[] _UbC() { return ToArray(); }

	public byte[] _V7c() { return ToArray(); }

	public byte[] _su() { return ToArray(); }

	public int _y3() { return GetLength(); }

	public int _VyB() { return GetLength(); }

	public int _SxC() { return GetLength(); }

	public byte _sQB(int index) { return ByteAt(index); }

	public string ToText() { return GetStringAll(); }

	public void SetEncoding(string encoding) { WithEncoding(encoding); }

	public void _D2A() { Clear(); }

	public void _oQC() { Clear(); }

	public void Append(byte[] data, int start, int end) { AppendRange(data, start, end); }

	public void AddRange(byte[] data, int start, int end) { AppendRange(data, start, end); }

	public void WriteBytes(byte[] data, int start, int end) { WriteRange(data, start, end); }

	public void Append(byte value) { AppendByte(value); }

	public void Write(byte[] data) { Append(data); }

	public void Put(byte[] data) { Append(data); }

	public void Add(byte[] data) { Append(data); }

	public void AppendBytes(byte[] data) { Append(data); }

	public void AppendByte(int value) { base.AppendByte((byte)value); }

	public void WriteByte(int value) { base.AppendByte((byte)value); }

	public void PutByte(int value) { base.AppendByte((byte)value); }

	public void AddByte(byte value) { base.AppendByte(value); }

	public void AppendString(string text) { AppendText(text); }

	public void WriteAscii(string text) { Append(System.Text.Encoding.ASCII.GetBytes(text)); }

	public int IndexOf(byte[] pattern) { return FindIndex(pattern); }

	public byte[] GetRange(int start, int end) { return Slice(start, end); }

	public byte[] _b5A(int start, int end) { return Slice(start, end); }

	public byte[] _jiB(int start, int end) { return Slice(start, end); }

	public byte[] _7Hb(int start) { return SliceFrom(start); }

	public ByteBuffer Remove(int start, int end) { base.RemoveRange(start, end); return this; }

	public new ByteBuffer RemoveRange(int start, int end) { base.RemoveRange(start, end); return this; }

	public void DeleteRange(int start, int end) { base.RemoveRange(start, end); }

	/// <summary>
	/// Puts the bytes in at the given position, moving the bytes after it along.
	/// </summary>
	public void Insert(byte[] data, int position)
	{
		byte[] tail = SliceFrom(position);
		RemoveFrom(position);
		Append(data);
		Append(tail);
	}

	/// <summary>
	/// Takes the first line out of the buffer and returns it without its LF and a CR before it;
	/// with no LF the whole content is the line.
	/// </summary>
	public string ReadLine()
	{
		int lf = FindIndex(new byte[] { 10 });
		int end = lf < 0 ? GetLength() : lf;
		string line = GetStringBetween(0, end > 0 && ByteAt(end - 1) == 13 ? end - 1 : end);
		base.RemoveRange(0, lf < 0 ? end : lf + 1);
		return line;
	}
}
