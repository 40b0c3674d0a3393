namespace App.Crypto.Support {
	/// <summary>The runtime's byte and string helper (Sftp.ByteUtil) under the names this code uses.</summary>
	internal class TextUtilities : Sftp.ByteUtil {
		protected TextUtilities() {
		}

		public static bool _wp(string a, string b) { return EqualsIgnoreCase(a, b); }
		public static bool _ehc(byte[] a, byte[] b) { return BytesEqual(a, b); }
		public static bool _HVA(string s) { return string.IsNullOrEmpty(s); }
		public static bool _DuC(string[] values, string value) { return Contains(values, value); }
		public static string _X0(string s, int begin, int end) { return Substring(s, begin, end); }
		public static string[] _DGA(string s, string delimiters) { return Split(s, delimiters); }
		public static string[] _72B(string s, string delimiters, bool trim, bool keepEmpty) { return Split(s, delimiters, trim, keepEmpty); }
		public static string _Zpb(string separator, string[] parts) { return Join(parts, separator); }
		public static int _asc(string s) { return ParseInt(s); }
		public static long _XRB(string s) { return ParseLong(s); }
		public static string _mgd(byte[] data) { return ToHex(data); }
		public static long _jKA() { return CurrentMillis(); }

		public static byte[] _cpA(string text) { return GetBytes(text); }
		public static byte[] _iTc(string text) { return GetBytes(text); }
		public static string _erC(byte[] data) { return GetString(data); }
		public static string _O1b(byte[] data) { return GetString(data); }
		public static string _sTb(byte[] data, string encoding) { return GetString(data, encoding); }

		public static byte[] _a9(int format, byte[] data, int offset, int length, bool upper) { return Encode(format, data, offset, length, upper); }
		public static byte[] _bbA(int format, byte[] data, int offset, int length) { return EncodeRange(format, data, offset, length); }
		public static byte[] _hLA(int format, byte[] data, int offset, int length) { return EncodeRange(format, data, offset, length); }
		public static byte[] _Kk(int format, byte[] data, bool upper) { return Encode(format, data, upper); }
		public static byte[] _oqc(int format, byte[] text) { return Decode(format, text); }
		public static byte[] _awB(byte[] data, bool wrap) { return Base64Encode(data, wrap); }
		public static string _LqA(byte[] data) { return ToBase64(data); }
		public static string _rf(byte[] data) { return ToBase64(data); }
		public static byte[] _VhA(string text) { return Base64Decode(text); }
		public static byte[] _Y7(string text) { return Base64Decode(text); }
		public static byte[] _ZVB(byte[] data, string label) { return EncodePem(data, label); }
		public static byte[] _46A(byte[] pem, string label) { return DecodePem(pem, label); }
		public static byte[] _PEB(byte[] data, string label, int style, int lineLength, string headers) { return EncodePem(data, label, style, lineLength, headers); }
		public static byte[] EncodeSsh2PublicKey(byte[] data, string label, int style, int lineLength, string comment) { return EncodePem(data, label, style, lineLength, comment); }
		public static bool _fZB(byte[] data) { return IsDerEncoded(data); }

		public static byte[] _Ybb(byte[] data) { return Clone(data); }
		public static byte[] _ltb(byte[] data, int offset, int length) { return CopyRange(data, offset, length); }
		public static int _IWc(byte[] data, int offset, int count) { return (int)ReadBigEndian(data, offset, count); }
		public static long _deC(byte[] data, int offset, int count) { return ReadBigEndian(data, offset, count); }
		public static void _EwC(long value, byte[] data, int offset, int count) { WriteBigEndian(value, data, offset, count); }
	}
}
