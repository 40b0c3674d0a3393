namespace App.Crypto.Support
{
	/// <summary>
	/// The SSH wire buffer, Certificates.ByteBuffer3, under the names that the callers in this
	/// folder use. Its integers are in network byte order. It is Sftp.DataBuffer too, so that the
	/// one SSH transport hands the same messages to the callers of both folders.
	/// </summary>
	internal class BinaryBuffer : global::Sftp.DataBuffer
	{
		internal BinaryBuffer() {}

		internal BinaryBuffer(byte[] buffer) : base(buffer) {}

		internal BinaryBuffer(int size, bool isExpandable) : base(size, isExpandable) {}

		public int _q2c() { return GetLength(); }

		public int _tKB() { return GetPosition(); }

		public void _wS() { Rewind(); }

		public byte[] _OXA() { return ToArray(); }

		public byte[] _D0A(int offset) { return GetTail(offset); }

		public int ByteAt(int index) { return GetByte(index); }

		public bool _0JC() { return ReadBool(); }

		public int _4hB() { return ReadUInt32(); }

		public long _jId() { return ReadUInt64(); }

		public byte[] _Tzc(int count) { return ReadBytes(count); }

		public byte[] _LDb() { return ReadBlob(); }

		public string _uCA() { return ReadStringDefault(); }

		public string _uOb(string encoding) { return ReadStringWithEncoding(encoding); }

		public void Append(byte[] buffer, int offset, int count) { AppendBytesRange(buffer, offset, count); }

		public void WriteRaw(byte[] buffer) { AppendBytes(buffer); }

		public void _mg(byte[] buffer) { AppendBytes(buffer); }

		public void WriteBytes(byte[] buffer) { WriteBlob(buffer); }

		public void _WNc(byte[] buffer) { WriteBlob(buffer); }

		public void WriteBlock(byte[] buffer, int offset, int count) { WriteMpint(buffer, offset, count); }

		public void _7K(bool value) { WriteBool(value); }

		public void _hZc(int value) { WriteByteValue(value); }

		public void _E7B(int value) { WriteUInt32(value); }

		public void _IGC(int value) { WriteByteValue(value); }

		public void _LPb(string value) { WriteString(value); }

		public void _Keb(string value, string encoding) { WriteStringWithEncoding(value, encoding); }
	}
}
