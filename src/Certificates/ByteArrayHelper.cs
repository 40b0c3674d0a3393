using System.Text;

namespace Certificates {
	/// <summary>
	/// The runtime's byte and string helper (Sftp.ByteUtil) under the names the Certificates and
	/// FileSystem code uses. StringUtil is the same helper under a second name.
	/// </summary>
	internal partial class ByteArrayHelper : Sftp.ByteUtil {
		protected ByteArrayHelper() {
		}

		public static bool _84b(string a, string b) { return EqualsIgnoreCase(a, b); }
		public static bool _X8C(byte[] a, byte[] b) { return BytesEqual(a, b); }
		public static bool IsEmptyOrNull(string s) { return string.IsNullOrEmpty(s); }
		public static string _YRc(string s, int begin, int end) { return Substring(s, begin, end); }
		public static string[] _BXc(string s, string delimiters) { return Split(s, delimiters); }

		public static long ParseInt64(string s) { return ParseLong(s); }
		public static long ParseHexLong(string s) { return ParseHex(s); }

		public static byte[] EncodeString(string text) { return GetBytes(text); }
		public static byte[] EncodeString(string text, string encoding) { return GetBytes(text, encoding); }
		public static byte[] ToBytesWithEncoding(string text, string encoding) { return GetBytes(text, encoding); }
		public static byte[] _xEc(string text, string encoding) { return GetBytes(text, encoding); }
		public static byte[] StringToBytes(string text) { return GetBytes(text); }
		public static byte[] _v8c(string text) { return GetBytes(text); }
		public static byte[] StringToAsciiBytes(string text) { return GetAsciiBytes(text); }
		public static Encoding _9lB() { return GetDefaultEncoding(); }
		public static string GetText(byte[] data) { return GetString(data); }
		public static string DecodeString(byte[] data, int offset, int length) { return GetString(data, offset, length); }
		public static string _LFC(byte[] data, int offset, int length) { return GetString(data, offset, length); }
		public static string DecodeString(byte[] data, string encoding) { return GetString(data, encoding); }
		public static string GetStringWithEncoding(byte[] data, string encoding) { return GetString(data, encoding); }
		public static string _L1A(byte[] data, int offset, int length, string encoding) { return GetString(data, offset, length, encoding); }

		public static byte[] DecodeBase64(byte[] text) { return Base64Decode(text); }
		public static byte[] DecodePem(int format, byte[] text) { return Decode(format, text); }

		public static byte[] _kvA(byte[] data) { return Clone(data); }
		public static byte[] _xgA(byte[] data, int offset, int length) { return CopyRange(data, offset, length); }

		public static long _y4(byte[] data, int offset, int count) { return ReadBigEndian(data, offset, count); }
		public static uint ReadLittleEndianUInt(byte[] data, int offset, int count) { return (uint)ReadLittleEndian(data, offset, count); }
		public static byte[] _zpA(int value) { return IntToBytes(value); }
		public static byte[] BigEndianBytes(int value, int count) { return ToBigEndian(value, count); }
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

		public static bool Matches(byte[] a, byte[] b) { return BytesEqual(a, b); }
		public static Encoding GetEncoding() { return GetDefaultEncoding(); }
		public static string FromBytes(byte[] data) { return GetString(data); }
		public static string FromBytes(byte[] data, int offset, int length) { return GetString(data, offset, length); }
		public static string DecodeBytes(byte[] data, string encoding) { return GetString(data, encoding); }
		public static string NullToEmpty(byte[] data) { return data == null ? "" : GetString(data); }
		public static byte[] CopyBytes(byte[] data) { return Clone(data); }
		public static byte[] PemEncode(byte[] data, string label, int style, int lineLength, string headers) { return EncodePem(data, label, style, lineLength, headers); }
		public static long ReadNumber(byte[] data, int offset, int count, bool littleEndian) {
			return littleEndian ? ReadLittleEndian(data, offset, count) : ReadBigEndian(data, offset, count);
		}
	}
}
