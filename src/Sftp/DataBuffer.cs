using Certificates;

namespace Sftp
{
	/// <summary>
	/// The SSH/TLS wire buffer, Certificates.ByteBuffer3, under the names that the callers in this
	/// folder use. Its integers are in network byte order.
	/// </summary>
	internal class DataBuffer : ByteBuffer3
	{
		internal DataBuffer() {}

		internal DataBuffer(byte[] buffer) : base(buffer) {}

		internal DataBuffer(int size) : base(size) {}

		internal DataBuffer(int size, bool isExpandable) : base(size, isExpandable) {}

		internal DataBuffer(byte[] buffer, int offset, int count) : base(buffer, offset, count) {}

		protected internal override IntegerConverter CreateConverter() { return new BigEndianConverter(); }

		protected internal byte[] _data { get { return Data; } set { Data = value; } }

		protected internal int _length { get { return base.Length; } set { base.Length = value; } }

		protected internal int _position { get { return base.Position; } set { base.Position = value; } }

		public new int Length() { return GetLength(); }

		public new int Position() { return GetPosition(); }

		public int _FD() { return GetLength(); }

		public int _0gd() { return GetPosition(); }

		public int Remaining() { return GetRemaining(); }

		public void Clear() { Reset(); }

		public void WriteInt16(int value) { WriteInt16Value(value); }

		public void SetData(byte[] buffer) { SetBuffer(buffer); }

		public void Load(byte[] buffer) { SetBuffer(buffer); }

		public byte[] GetBytes() { return ToArray(); }

		public byte[] _TdB() { return ToArray(); }

		public byte[] GetBuffer() { return GetRawBuffer(); }

		public byte[] _ozC() { return GetRawBuffer(); }

		public byte[] CopyFrom(int offset) { return GetTail(offset); }

		public byte[] Slice(int offset, int count) { return GetBytes(offset, count); }

		public byte[] _SB(int offset, int count) { return GetBytes(offset, count); }

		public byte GetByteAt(int index) { return GetByte(index); }

		public byte PeekByte(int index) { return GetByte(index); }

		public byte _S3A(int index) { return GetByte(index); }

		public int PeekUInt16(int index) { return GetUInt16(index); }

		public int PeekUInt24(int index) { return GetUInt24(index); }

		public int GetInt32At(int index) { return GetInt32(index); }

		public int _CBc(int index) { return GetInt32(index); }

		public void SetInt32At(int index, int value) { SetUInt32(index, value); }

		public void PutInt32At(int index, int value) { SetUInt32(index, value); }

		public void SetUInt16At(int index, int value) { SetUInt16(index, value); }

		public void SetUInt24At(int index, int value) { SetUInt24(index, value); }

		public void Skip(int count) { Advance(count); }

		public byte ReadUInt8() { return ReadByte(); }

		public byte _X3c() { return ReadByte(); }

		public bool ReadBoolean() { return ReadBool(); }

		public int ReadInt() { return ReadUInt32(); }

		public int ReadInt32() { return ReadUInt32(); }

		public int _KyA() { return ReadUInt32(); }

		public int _2wd() { return ReadUInt32(); }

		public long ReadInt64() { return ReadUInt64(); }

		public long _JZA() { return ReadUInt64(); }

		public long ReadNumber(int size) { return ReadInteger(size); }

		public long ReadBigEndian(int size) { return ReadInteger(size); }

		public byte[] ReadBytes() { return ReadBlob(); }

		public byte[] _fKd() { return ReadBlob(); }

		public void SkipString() { ReadBlob(); }

		public byte[] ReadRaw(int count) { return ReadBytes(count); }

		public byte[] _UPd(int count) { return ReadBytes(count); }

		public void ReadInto(byte[] buffer, int offset, int count) { ReadBytesInto(buffer, offset, count); }

		public void ReadIntoArray(byte[] buffer, int offset, int count) { ReadBytesInto(buffer, offset, count); }

		public byte[] ReadMpInt() { return ReadMpint(); }

		public string ReadString() { return ReadStringDefault(); }

		public string ReadText() { return ReadStringDefault(); }

		public string _hVd() { return ReadStringDefault(); }

		public string ReadString(string encoding) { return ReadStringWithEncoding(encoding); }

		public string _4Cd(string encoding) { return ReadStringWithEncoding(encoding); }

		public string ReadUtf8() { return ReadStringWithEncoding("UTF-8"); }

		public void Write(byte[] buffer) { AppendBytes(buffer); }

		public void Write(byte[] buffer, int offset, int count) { AppendBytesRange(buffer, offset, count); }

		public void Write(string value) { WriteString(value); }

		public void Write(byte value) { WriteByte(value); }

		public void Write(bool value) { WriteBool(value); }

		public void Write(int value) { WriteUInt32(value); }

		public void Write(long value) { WriteUInt64(value); }

		public void WriteBytes(byte[] buffer) { AppendBytes(buffer); }

		public void _0rd(byte[] buffer) { AppendBytes(buffer); }

		public void WriteRange(byte[] buffer, int offset, int count) { AppendBytesRange(buffer, offset, count); }

		public void _5NC(byte[] buffer) { WriteBlob(buffer); }

		public void _zlb(byte[] buffer, int offset, int count) { WriteBlobRange(buffer, offset, count); }

		public void WriteByte(int value) { WriteByteValue(value); }

		public void AppendByte(int value) { WriteByteValue(value); }

		public void WriteUInt8(int value) { WriteByteValue(value); }

		public void WriteAttributeType(int value) { WriteByteValue(value); }

		public void _GZA(int value) { WriteByteValue(value); }

		public void _vRc(int value) { WriteByteValue(value); }

		public void _pNd(bool value) { WriteBool(value); }

		public void WriteInt(int value) { WriteUInt32(value); }

		public void WriteInt32(int value) { WriteUInt32(value); }

		public void _pqB(int value) { WriteUInt32(value); }

		public void WriteUnsigned32(long value) { WriteUInt32Value(value); }

		public void _zdc(long value) { WriteUInt32Value(value); }

		public void WriteInt64(long value) { WriteUInt64(value); }

		public void WriteLong(long value) { WriteUInt64(value); }

		public void _bEd(long value) { WriteUInt64(value); }

		public void WriteText(string value) { WriteString(value); }

		public void _sA(string value) { WriteString(value); }

		public void WriteString(string value, string encoding) { WriteStringWithEncoding(value, encoding); }

		public void _sfd(string value, string encoding) { WriteStringWithEncoding(value, encoding); }

		public void WriteRandom(int count) { WriteRandomBytes(count); }
	}
}
