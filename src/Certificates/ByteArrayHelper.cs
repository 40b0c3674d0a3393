using System.Text;

namespace Certificates {
	/// <summary>
	/// The runtime's byte and string helper (Sftp.ByteUtil) under the names the Certificates and
	/// FileSystem code uses. StringUtil is the same helper under a second name.
	/// </summary>
	internal partial class ByteArrayHelper : Sftp.ByteUtil {
		protected ByteArrayHelper() {
		}

		public static bool StringEquals(string a, string b) { return EqualsOrdinal(a, b); }
		public static bool _84b(string a, string b) { return EqualsIgnoreCase(a, b); }
		public static bool _X8C(byte[] a, byte[] b) { return BytesEqual(a, b); }
		public static bool _fwA(string s) { return string.IsNullOrEmpty(s); }
		public static string _zRb(string s) { return NullToEmpty(s); }
		public static string _40C(string s, int begin) { return s.Substring(begin); }
		public static string _YRc(string s, int begin, int end) { return Substring(s, begin, end); }
		public static string[] _BXc(string s, string delimiters) { return Split(s, delimiters); }
		public static string[] _CXC(string s, string delimiters, bool trim) { return Split(s, delimiters, trim); }
		public static string[] _qic(string s, string delimiters, bool trim, bool keepEmpty) { return Split(s, delimiters, trim, keepEmpty); }
		public static string NewId() { return UniqueId(); }

		public static long ParseInt64(string s) { return ParseLong(s); }
		public static long ParseHexLong(string s) { return ParseHex(s); }
		public static long _2jA(string s, int radix) { return ParseLong(s, radix); }
		public static string IntToHex(int value) { return ToHex(value); }
		public static string BytesToHex(byte[] data) { return ToHex(data); }
		/// <summary>The hex text of an OCSP responder key hash.</summary>
		public static string _sDC(byte[] data) { return ToHex(data); }
		public static byte[] _GDc(string hex) { return FromHex(hex); }

		public static byte[] EncodeString(string text) { return GetBytes(text); }
		public static byte[] EncodeString(string text, string encoding) { return GetBytes(text, encoding); }
		public static byte[] ToBytesWithEncoding(string text, string encoding) { return GetBytes(text, encoding); }
		public static byte[] _xEc(string text, string encoding) { return GetBytes(text, encoding); }
		public static byte[] StringToBytes(string text) { return GetBytes(text); }
		public static byte[] _aVC(string text) { return GetBytes(text); }
		public static byte[] _v8c(string text) { return GetBytes(text); }
		public static byte[] EncodeUtf8(string text) { return GetUtf8Bytes(text); }
		public static byte[] ToUtf8Bytes(string text) { return GetUtf8Bytes(text); }
		public static byte[] ToAsciiBytes(string text) { return GetAsciiBytes(text); }
		public static byte[] StringToAsciiBytes(string text) { return GetAsciiBytes(text); }
		public static Encoding _9lB() { return GetDefaultEncoding(); }
		public static string TextFromBytes(byte[] data) { return GetString(data); }
		public static string GetText(byte[] data) { return GetString(data); }
		public static string FixLineEndings(byte[] pem) { return GetString(pem); }
		public static string _ayB(byte[] data) { return GetString(data); }
		public static string _gVc(byte[] data) { return GetString(data); }
		public static string _v1B(byte[] data) { return GetString(data); }
		public static string DecodeString(byte[] data, int offset, int length) { return GetString(data, offset, length); }
		public static string _LFC(byte[] data, int offset, int length) { return GetString(data, offset, length); }
		public static string DecodeString(byte[] data, string encoding) { return GetString(data, encoding); }
		public static string GetStringWithEncoding(byte[] data, string encoding) { return GetString(data, encoding); }
		public static string _L1A(byte[] data, int offset, int length, string encoding) { return GetString(data, offset, length, encoding); }
		public static string ToUtf8String(byte[] data) { return Utf8ToString(data); }
		public static string BytesToAscii(byte[] data) { return GetAsciiString(data); }
		public static string ToAsciiString(byte[] data) { return GetAsciiString(data); }
		/// <summary>The text of an ASN.1 time value.</summary>
		public static string ParseTime(byte[] data) { return GetAsciiString(data); }

		public static byte[] DecodeBase64(byte[] text) { return Base64Decode(text); }
		public static byte[] _E1C(string text) { return Base64Decode(text); }
		public static byte[] DecodePem(int format, byte[] text) { return Decode(format, text); }
		public static byte[] _WJA(int format, byte[] text) { return Decode(format, text); }
		public static string _KcC(int format, string text) { return Encode(format, text); }
		/// <summary>The Base64 text of a decoded public-key body, as kept with the key.</summary>
		public static byte[] _fvc(byte[] data) { return Base64Encode(data, false); }
		public static byte[] FromPem(byte[] pem, string label) { return DecodePem(pem, label); }
		public static byte[] WrapPemArmor(byte[] data, string label) { return EncodePem(data, label); }
		public static byte[] _OpA(byte[] data, string label) { return EncodePem(data, label); }
		public static byte[] WrapSsh2Armor(byte[] data, string label, int style, int lineLength, string comment) { return EncodePem(data, label, style, lineLength, comment); }
		public static bool IsTextData(byte[] data) { return IsText(data); }

		public static byte[] _kvA(byte[] data) { return Clone(data); }
		public static byte[] _xgA(byte[] data, int offset, int length) { return CopyRange(data, offset, length); }

		public static int BytesToInt(byte[] data, int offset, int count) { return ToInt32(data, offset, count); }
		public static int _vO(byte[] data, int offset) { return ReadInt32(data, offset); }
		public static long _y4(byte[] data, int offset, int count) { return ReadBigEndian(data, offset, count); }
		public static uint _3ob(byte[] data, int offset, int count) { return (uint)ReadLittleEndian(data, offset, count); }
		public static byte[] _zpA(int value) { return IntToBytes(value); }
		public static byte[] _9MC(int value, int count) { return ToBigEndian(value, count); }
		public static byte[] _cTc(long value, int count) { return ToBigEndian(value, count); }
		/// <summary>Little-endian: the CAPI key-blob fields.</summary>
		public static new byte[] IntToBytes(int value, int count) { return ToLittleEndian(value, count); }
		/// <summary>
		/// Key-usage bit strings: flag 0x80 is the first bit of the first content byte, so the
		/// flags are laid out least significant byte first.
		/// </summary>
		public static int ReadInt(byte[] data, int offset, int count) { return (int)ReadLittleEndian(data, offset, count); }
		public static byte[] ToBigEndianBytes(int flags, int count) { return ToLittleEndian(flags, count); }
		/// <summary>The XTS data-unit number, little-endian.</summary>
		public static void WriteInt64(long value, byte[] data, int offset, int count) { WriteLittleEndian(value, data, offset, count); }
		public static void _LGB(long value, byte[] data, int offset, int count) { WriteLittleEndian(value, data, offset, count); }
	}

	/// <summary>The same helper under its other name in the Certificates code.</summary>
	internal class StringUtil : ByteArrayHelper {
		protected StringUtil() {
		}

		public static bool ArrayEquals(byte[] a, byte[] b) { return BytesEqual(a, b); }
		public static bool Matches(byte[] a, byte[] b) { return BytesEqual(a, b); }
		public static Encoding GetEncoding() { return GetDefaultEncoding(); }
		public static string AsciiToString(byte[] data) { return GetAsciiString(data); }
		public static string DecodeAscii(byte[] data) { return GetAsciiString(data); }
		public static string FromBytes(byte[] data) { return GetString(data); }
		public static string FromBytes(byte[] data, int offset, int length) { return GetString(data, offset, length); }
		public static string DecodeBytes(byte[] data, string encoding) { return GetString(data, encoding); }
		public static string NullToEmpty(byte[] data) { return data == null ? "" : GetString(data); }
		public static byte[] CopyBytes(byte[] data) { return Clone(data); }
		public static bool HasLeadingByte(byte[] data) { return IsDerEncoded(data); }
		public static byte[] PrependZeros(int format, byte[] text) { return Decode(format, text); }
		public static byte[] PemEncode(byte[] data, string label, int style, int lineLength, string headers) { return EncodePem(data, label, style, lineLength, headers); }
		public static string _vec(long value, int width) { return ToHexString(value, width); }
		public static void _qiA(long value, byte[] data, int offset, int count) { WriteBigEndian(value, data, offset, count); }
		public static long ReadNumber(byte[] data, int offset, int count, bool littleEndian) {
			return littleEndian ? ReadLittleEndian(data, offset, count) : ReadBigEndian(data, offset, count);
		}
	}
}
