using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Sftp {
	/// <summary>
	/// The runtime's static byte and string helper. The other folder groups reach the same members
	/// through subclasses under the names their code uses: Certificates.ByteArrayHelper and
	/// Certificates.StringUtil, App.Crypto.Support.TextUtilities, Cryptography.Internal.ByteConverter
	/// and Ciphers.ByteUtil. A subclass declares a member itself only where its callers mean
	/// something else by the same name.
	/// String ranges are (begin, end) as in Java; byte ranges are (offset, length).
	/// </summary>
	internal class ByteUtil {
		protected ByteUtil() {
		}

		static readonly Encoding Utf8 = new UTF8Encoding(false);
		static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
		static readonly char[] HexDigits = "0123456789abcdef".ToCharArray();
		static readonly char[] UpperHexDigits = "0123456789ABCDEF".ToCharArray();

		// ---- text <-> bytes ----

		/// <summary>The system's default character set, as a caller that asks for it gets it.</summary>
		public static Encoding GetDefaultEncoding() {
			return Encoding.Default;
		}

		static Encoding EncodingFor(string name) {
			return string.IsNullOrEmpty(name) ? Utf8 : Encoding.GetEncoding(name);
		}

		/// <summary>Text to bytes in the runtime's character set (UTF-8).</summary>
		public static byte[] GetBytes(string text) {
			return Utf8.GetBytes(text);
		}

		public static byte[] GetBytes(string text, string encoding) {
			return EncodingFor(encoding).GetBytes(text);
		}

		public static string GetString(byte[] data) {
			return Utf8.GetString(data);
		}

		public static string GetString(byte[] data, int offset, int length) {
			return Utf8.GetString(data, offset, length);
		}

		public static string GetString(byte[] data, string encoding) {
			return EncodingFor(encoding).GetString(data);
		}

		public static string GetString(byte[] data, int offset, int length, string encoding) {
			return EncodingFor(encoding).GetString(data, offset, length);
		}

		public static byte[] GetAsciiBytes(string text) {
			return Encoding.ASCII.GetBytes(text);
		}

		public static string GetAsciiString(byte[] data) {
			return Encoding.ASCII.GetString(data);
		}

		public static string GetAsciiString(byte[] data, int offset, int length) {
			return Encoding.ASCII.GetString(data, offset, length);
		}

		// ---- strings ----

		public static bool IsNullOrEmpty(string s) {
			return string.IsNullOrEmpty(s);
		}

		public static bool IsNullOrBlank(string s) {
			return string.IsNullOrWhiteSpace(s);
		}

		public static string NullToEmpty(string s) {
			return s ?? "";
		}

		public static string TrimOrEmpty(string s) {
			return s == null ? "" : s.Trim();
		}

		public static bool EqualsOrdinal(string a, string b) {
			return string.Equals(a, b, StringComparison.Ordinal);
		}

		public static bool EqualsIgnoreCase(string a, string b) {
			return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
		}

		public static bool StringEqualsIgnoreCaseTrim(string a, string b) {
			return EqualsIgnoreCase(a == null ? null : a.Trim(), b == null ? null : b.Trim());
		}

		public static string Substring(string s, int begin) {
			return s.Substring(begin);
		}

		/// <summary>Java substring: from begin up to, not including, end.</summary>
		public static string Substring(string s, int begin, int end) {
			return s.Substring(begin, end - begin);
		}

		public static string SubstringRange(string s, int begin, int end) {
			return Substring(s, begin, end);
		}

		public static string TrimEnd(string s, char[] chars) {
			return s.TrimEnd(chars);
		}

		public static string[] Split(string s, string delimiters) {
			return Split(s, delimiters, false, false);
		}

		public static string[] Split(string s, string delimiters, bool trim) {
			return Split(s, delimiters, trim, false);
		}

		/// <summary>
		/// Splits at every character of delimiters. Tokens are trimmed when trim is set; empty tokens
		/// are dropped unless keepEmpty is set.
		/// </summary>
		public static string[] Split(string s, string delimiters, bool trim, bool keepEmpty) {
			if (s == null) {
				return new string[0];
			}
			string[] parts = s.Split(delimiters.ToCharArray());
			var result = new List<string>(parts.Length);
			foreach (string part in parts) {
				string token = trim ? part.Trim() : part;
				if (keepEmpty || token.Length > 0) {
					result.Add(token);
				}
			}
			return result.ToArray();
		}

		public static string[] Tokenize(string s, string delimiters, bool trim, bool keepEmpty) {
			return Split(s, delimiters, trim, keepEmpty);
		}

		public static string Join(string[] parts, string separator) {
			return string.Join(separator, parts);
		}

		public static bool Contains(string[] values, string value) {
			return Array.IndexOf(values, value) >= 0;
		}

		// ---- numbers in text ----

		public static int ParseInt(string s) {
			return int.Parse(s, CultureInfo.InvariantCulture);
		}

		public static long ParseLong(string s) {
			return long.Parse(s, CultureInfo.InvariantCulture);
		}

		public static long ParseLong(string s, int radix) {
			return radix == 10 ? ParseLong(s) : Convert.ToInt64(s, radix);
		}

		public static long ParseInt64(string s, int radix) {
			return ParseLong(s, radix);
		}

		public static long ParseHex(string s) {
			return Convert.ToInt64(s, 16);
		}

		public static string ToHex(int value) {
			return ((uint)value).ToString("x");
		}

		public static string ToHex(long value) {
			return value.ToString("x");
		}

		public static string ToHexString(int value) {
			return ToHex(value);
		}

		/// <summary>Hex digits of value, zero-padded to width.</summary>
		public static string ToHexString(long value, int width) {
			return value.ToString("x").PadLeft(width, '0');
		}

		public static string FormatHex(uint value, int width, bool upper) {
			return value.ToString(upper ? "X" : "x").PadLeft(width, '0');
		}

		// ---- hex, Base64 and the format codec ----

		public static string ToHex(byte[] data) {
			return ToHex(data, 0, data.Length);
		}

		public static string ToHex(byte[] data, int offset, int length) {
			return new string(HexChars(data, offset, length, false));
		}

		public static string ToHexString(byte[] data) {
			return ToHex(data);
		}

		public static string ToHexByte(byte value) {
			return value.ToString("x2");
		}

		/// <summary>Hex digits as ASCII bytes, two for each input byte.</summary>
		public static byte[] ToHexBytes(byte[] data) {
			return Encode(8, data);
		}

		static char[] HexChars(byte[] data, int offset, int length, bool upper) {
			char[] digits = upper ? UpperHexDigits : HexDigits;
			char[] result = new char[length * 2];
			for (int i = 0; i < length; i++) {
				result[2 * i] = digits[data[offset + i] >> 4];
				result[2 * i + 1] = digits[data[offset + i] & 0xf];
			}
			return result;
		}

		public static byte[] FromHex(string hex) {
			byte[] result = new byte[hex.Length / 2];
			for (int i = 0; i < result.Length; i++) {
				result[i] = (byte)((HexValue(hex[2 * i]) << 4) | HexValue(hex[2 * i + 1]));
			}
			return result;
		}

		static int HexValue(char c) {
			if (c >= '0' && c <= '9') return c - '0';
			if (c >= 'a' && c <= 'f') return c - 'a' + 10;
			if (c >= 'A' && c <= 'F') return c - 'A' + 10;
			throw new FormatException("Invalid hex digit '" + c + "'.");
		}

		public static byte[] HexToBytes(string hex) {
			return FromHex(hex);
		}

		public static byte[] Base64Encode(byte[] data) {
			return Base64Encode(data, true);
		}

		/// <summary>Base64 as ASCII bytes; with wrap set, in lines of 64 characters ended by CRLF.</summary>
		public static byte[] Base64Encode(byte[] data, bool wrap) {
			return EncodeBase64(data, 0, data.Length, wrap, 64);
		}

		public static byte[] EncodeBase64(byte[] data, int offset, int length, bool wrap, int lineLength) {
			string text = Convert.ToBase64String(data, offset, length);
			if (!wrap || lineLength <= 0) {
				return Encoding.ASCII.GetBytes(text);
			}
			StringBuilder lines = new StringBuilder();
			for (int i = 0; i < text.Length; i += lineLength) {
				lines.Append(text, i, Math.Min(lineLength, text.Length - i)).Append("\r\n");
			}
			return Encoding.ASCII.GetBytes(lines.ToString());
		}

		public static string ToBase64(byte[] data) {
			return Convert.ToBase64String(data);
		}

		/// <summary>Decodes Base64 text; whitespace and line breaks are skipped.</summary>
		public static byte[] Base64Decode(string text) {
			return Convert.FromBase64String(text);
		}

		public static byte[] Base64Decode(byte[] text) {
			return Convert.FromBase64String(Encoding.ASCII.GetString(text));
		}

		public static byte[] FromBase64(string text) {
			return Base64Decode(text);
		}

		/// <summary>Base64 with the URL-safe alphabet and no padding, as in a JWK.</summary>
		public static string Base64UrlEncode(byte[] data) {
			return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
		}

		public static byte[] Base64UrlDecode(string text) {
			string s = text.Replace('-', '+').Replace('_', '/');
			return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
		}

		public static byte[] Encode(int format, byte[] data) {
			return Encode(format, data, 0, data.Length, false);
		}

		public static byte[] Encode(int format, byte[] data, bool upper) {
			return Encode(format, data, 0, data.Length, upper);
		}

		public static byte[] EncodeRange(int format, byte[] data, int offset, int length) {
			return Encode(format, data, offset, length, false);
		}

		/// <summary>
		/// Encodes with the runtime's format codes: 1 Base64 (one line), 8 hex; the digests 6 MD5,
		/// 7 SHA-1 and 15 SHA-256.
		/// </summary>
		public static byte[] Encode(int format, byte[] data, int offset, int length, bool upper) {
			switch (format) {
				case 1:
					return EncodeBase64(data, offset, length, false, 0);
				case 8:
					return Encoding.ASCII.GetBytes(HexChars(data, offset, length, upper));
				case 6:
					using (HashAlgorithm md5 = MD5.Create()) return md5.ComputeHash(data, offset, length);
				case 7:
					using (HashAlgorithm sha1 = SHA1.Create()) return sha1.ComputeHash(data, offset, length);
				case 15:
					using (HashAlgorithm sha256 = SHA256.Create()) return sha256.ComputeHash(data, offset, length);
				default:
					throw new ArgumentException("Unsupported encoding format " + format + ".");
			}
		}

		/// <summary>Decodes ASCII text of format 1 (Base64) or 8 (hex).</summary>
		public static byte[] Decode(int format, byte[] data) {
			switch (format) {
				case 1:
					return Base64Decode(data);
				case 8:
					return FromHex(Encoding.ASCII.GetString(data));
				default:
					throw new ArgumentException("Unsupported encoding format " + format + ".");
			}
		}

		/// <summary>Encodes the text's bytes and returns the encoding as text (format 1: HTTP Basic credentials).</summary>
		public static string Encode(int format, string text) {
			return Encoding.ASCII.GetString(Encode(format, GetBytes(text)));
		}

		// ---- PEM and SSH2 armor ----

		/// <summary>PEM: the BEGIN line, the data in Base64 lines of 64, the END line, each ended by CRLF.</summary>
		public static byte[] EncodePem(byte[] data, string label) {
			return EncodePem(data, label, 5, 64, "");
		}

		/// <summary>
		/// Armor with headers. Style 4 is the SSH2 form ("---- BEGIN label ----", headers is the
		/// comment); any other style is PEM with headers written as given after the BEGIN line.
		/// </summary>
		public static byte[] EncodePem(byte[] data, string label, int style, int lineLength, string headers) {
			StringBuilder text = new StringBuilder();
			string dashes = style == 4 ? "----" : "-----";
			string space = style == 4 ? " " : "";
			text.Append(dashes).Append(space).Append("BEGIN ").Append(label).Append(space).Append(dashes).Append("\r\n");
			if (style == 4) {
				if (!string.IsNullOrEmpty(headers)) {
					text.Append("Comment: \"").Append(headers).Append("\"\r\n");
				}
			}
			else if (headers != null) {
				text.Append(headers);
			}
			text.Append(Encoding.ASCII.GetString(EncodeBase64(data, 0, data.Length, true, lineLength)));
			text.Append(dashes).Append(space).Append("END ").Append(label).Append(space).Append(dashes).Append("\r\n");
			return Encoding.ASCII.GetBytes(text.ToString());
		}

		/// <summary>PEM armor around data that is already Base64 text.</summary>
		public static byte[] WrapPem(byte[] base64Text, string label) {
			string body = Encoding.ASCII.GetString(base64Text);
			if (!body.EndsWith("\n", StringComparison.Ordinal)) {
				body += "\r\n";
			}
			return Encoding.ASCII.GetBytes("-----BEGIN " + label + "-----\r\n" + body + "-----END " + label + "-----\r\n");
		}

		public static byte[] WrapPem(byte[] data, string label, int style, int lineLength, string headers) {
			return EncodePem(data, label, style, lineLength, headers);
		}

		/// <summary>
		/// Finds the PEM block with this label and decodes its Base64 body; header lines
		/// ("Name: value") are skipped. Throws when the block is missing.
		/// </summary>
		public static byte[] DecodePem(byte[] pem, string label) {
			string text = Latin1.GetString(pem);
			string begin = "-----BEGIN " + label + "-----";
			string end = "-----END " + label + "-----";
			int start = text.IndexOf(begin, StringComparison.Ordinal);
			int stop = start < 0 ? -1 : text.IndexOf(end, start + begin.Length, StringComparison.Ordinal);
			if (stop < 0) {
				throw new FormatException("No PEM block labelled \"" + label + "\" found.");
			}
			StringBuilder body = new StringBuilder();
			foreach (string line in text.Substring(start + begin.Length, stop - start - begin.Length).Split('\n')) {
				if (line.IndexOf(':') < 0) {
					body.Append(line.Trim());
				}
			}
			return Convert.FromBase64String(body.ToString());
		}

		/// <summary>True unless data is Base64 text, i.e. it is binary (DER, an SSH blob) as it stands.</summary>
		public static bool IsDerEncoded(byte[] data) {
			if (data.Length == 0) {
				return false;
			}
			foreach (byte b in data) {
				bool base64 = (b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9')
					|| b == '+' || b == '/' || b == '=' || b == '\r' || b == '\n' || b == ' ' || b == '\t';
				if (!base64) {
					return true;
				}
			}
			return false;
		}

		/// <summary>True when every byte is printable ASCII or a tab or line break.</summary>
		public static bool IsText(byte[] data) {
			foreach (byte b in data) {
				if ((b < 0x20 || b > 0x7e) && b != '\r' && b != '\n' && b != '\t') {
					return false;
				}
			}
			return true;
		}

		// ---- byte arrays ----

		public static byte[] Clone(byte[] data) {
			return data == null ? null : (byte[])data.Clone();
		}

		public static byte[] CloneBytes(byte[] data) {
			return Clone(data);
		}

		public static byte[] Copy(byte[] data) {
			return Clone(data);
		}

		/// <summary>The length bytes of data from offset.</summary>
		public static byte[] CopyRange(byte[] data, int offset, int length) {
			byte[] result = new byte[length];
			Array.Copy(data, offset, result, 0, length);
			return result;
		}

		public static byte[] Copy(byte[] data, int offset, int length) {
			return CopyRange(data, offset, length);
		}

		public static byte[] CopyOfRange(byte[] data, int offset, int length) {
			return CopyRange(data, offset, length);
		}

		public static byte[] SubArray(byte[] data, int offset, int length) {
			return CopyRange(data, offset, length);
		}

		public static byte[] Slice(byte[] data, int offset, int length) {
			return CopyRange(data, offset, length);
		}

		/// <summary>The parts one after another.</summary>
		public static byte[] Concat(params byte[][] parts) {
			int total = 0;
			foreach (byte[] part in parts) {
				total += part.Length;
			}
			byte[] result = new byte[total];
			int offset = 0;
			foreach (byte[] part in parts) {
				Array.Copy(part, 0, result, offset, part.Length);
				offset += part.Length;
			}
			return result;
		}

		/// <summary>Same length and content; two nulls are equal.</summary>
		public static bool BytesEqual(byte[] a, byte[] b) {
			if (a == null || b == null) {
				return a == b;
			}
			if (a.Length != b.Length) {
				return false;
			}
			for (int i = 0; i < a.Length; i++) {
				if (a[i] != b[i]) {
					return false;
				}
			}
			return true;
		}

		public static bool AreEqual(byte[] a, byte[] b) {
			return BytesEqual(a, b);
		}

		// ---- integers <-> bytes ----

		/// <summary>Unsigned big-endian value of count bytes at offset (fewer if the array ends first).</summary>
		public static long ReadBigEndian(byte[] data, int offset, int count) {
			long value = 0;
			for (int i = offset; i < offset + count && i < data.Length; i++) {
				value = (value << 8) | data[i];
			}
			return value;
		}

		public static long ReadLittleEndian(byte[] data, int offset, int count) {
			long value = 0;
			for (int i = Math.Min(offset + count, data.Length) - 1; i >= offset; i--) {
				value = (value << 8) | data[i];
			}
			return value;
		}

		public static void WriteBigEndian(long value, byte[] data, int offset, int count) {
			for (int i = offset + count - 1; i >= offset; i--) {
				data[i] = (byte)value;
				value >>= 8;
			}
		}

		public static void WriteLittleEndian(long value, byte[] data, int offset, int count) {
			for (int i = offset; i < offset + count; i++) {
				data[i] = (byte)value;
				value >>= 8;
			}
		}

		public static byte[] ToBigEndian(long value, int count) {
			byte[] result = new byte[count];
			WriteBigEndian(value, result, 0, count);
			return result;
		}

		public static byte[] ToLittleEndian(long value, int count) {
			byte[] result = new byte[count];
			WriteLittleEndian(value, result, 0, count);
			return result;
		}

		public static int ToInt32(byte[] data, int offset, int count) {
			return (int)ReadBigEndian(data, offset, count);
		}

		public static int ReadInt32(byte[] data, int offset) {
			return (int)ReadBigEndian(data, offset, 4);
		}

		/// <summary>Four bytes, big-endian.</summary>
		public static byte[] IntToBytes(int value) {
			return ToBigEndian(value, 4);
		}

		public static byte[] IntToBytes(int value, int count) {
			return ToBigEndian(value, count);
		}

		public static byte[] LongToBytes(long value, int count) {
			return ToBigEndian(value, count);
		}

		/// <summary>Little-endian: the CAPI key-blob fields and the XTS data-unit number.</summary>
		public static byte[] ToBytes(long value, int count) {
			return ToLittleEndian(value, count);
		}

		// ---- other ----

		/// <summary>Seconds since 1970-01-01 UTC.</summary>
		public static long UnixTime() {
			return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		}

		public static string UniqueId() {
			return Guid.NewGuid().ToString("N");
		}

		// ---- further names used by the Sftp code (the name is the caller's; the body says what it does) ----

		public static byte[] GetUtf8Bytes(string text) { return GetBytes(text); }
		public static string Utf8ToString(byte[] data) { return GetString(data); }
		public static bool AreEqual(string a, string b) { return EqualsOrdinal(a, b); }
		public static string SubstringFrom(string s, int begin) { return s.Substring(begin); }
		public static string Normalize(string s) { return NullToEmpty(s); }
		public static bool ArraysEqual(byte[] a, byte[] b) { return BytesEqual(a, b); }
		public static bool CertificatesMatch(byte[] a, byte[] b) { return BytesEqual(a, b); }
		public static bool _eBB(byte[] a, byte[] b) { return BytesEqual(a, b); }
		public static bool IsEmpty(string s) { return string.IsNullOrEmpty(s); }
		public static bool IsNullOrEmptyText(string s) { return string.IsNullOrEmpty(s); }
		public static bool TextEquals(string a, string b) { return EqualsIgnoreCase(a, b); }
		public static bool _z0C(string a, string b) { return EqualsIgnoreCase(a, b); }
		public static string Trim(string s, int begin) { return s.Substring(begin); }
		public static string SubstringStartingAt(string s, int begin) { return s.Substring(begin); }
		public static string _80(string s, int begin, int end) { return Substring(s, begin, end); }
		public static string TrimTrailing(string s, char[] chars) { return s.TrimEnd(chars); }
		public static string[] SplitFields(string s, string delimiters, bool trim, bool keepEmpty) { return Split(s, delimiters, trim, keepEmpty); }
		public static string[] SplitLines(string s, string delimiters, bool trim, bool keepEmpty) { return Split(s, delimiters, trim, keepEmpty); }
		public static string[] SplitList(string s, string delimiters) { return Split(s, delimiters); }
		public static string[] SplitList(string s, string delimiters, bool trim, bool keepEmpty) { return Split(s, delimiters, trim, keepEmpty); }
		public static string[] SplitTokens(string s, string delimiters, bool trim) { return Split(s, delimiters, trim); }
		public static string[] SplitWords(string s, string delimiters) { return Split(s, delimiters); }
		public static string[] _Exc(string s, string delimiters) { return Split(s, delimiters); }
		public static string[] _8YA(string s, string delimiters, bool trim) { return Split(s, delimiters, trim); }
		public static string[] _pyB(string s, string delimiters, bool trim, bool keepEmpty) { return Split(s, delimiters, trim, keepEmpty); }
		public static string _EoA(string[] parts, string separator) { return Join(parts, separator); }
		public static long _Md(string s) { return ParseLong(s); }
		/// <summary>The number of an XML character reference "&amp;#x..;" (hex digits).</summary>
		public static long _X5C(string hex) { return ParseHex(hex); }
		public static string FormatNumber(long value, int width) { return ToHexString(value, width); }
		public static string BytesToHex(byte[] data) { return ToHex(data); }
		public static byte[] _D1c(string hex) { return FromHex(hex); }

		public static byte[] DecodeBase64(string text) { return GetBytes(text); }
		public static byte[] EncodeText(string text) { return GetBytes(text); }
		public static byte[] FromText(string text) { return GetBytes(text); }
		public static byte[] ToBytes(string text) { return GetBytes(text); }
		public static byte[] _9oA(string text) { return GetBytes(text); }
		public static byte[] Encode(string text, string encoding) { return GetBytes(text, encoding); }
		public static byte[] ToAscii(string text) { return GetAsciiBytes(text); }
		public static byte[] GetHostBytes(string host) { return GetAsciiBytes(host); }
		public static byte[] _1zB(string text) { return GetAsciiBytes(text); }
		public static byte[] _9e(string text) { return GetUtf8Bytes(text); }
		public static Encoding _HSB() { return GetDefaultEncoding(); }
		public static string BytesToString(byte[] data) { return GetString(data); }
		public static string BytesToText(byte[] data) { return GetString(data); }
		public static string DecodeText(byte[] data) { return GetString(data); }
		public static string FormatBytes(byte[] data) { return GetString(data); }
		public static string ToText(byte[] data) { return GetString(data); }
		public static string ToHexText(byte[] hexText) { return GetString(hexText); }
		public static string _koB(byte[] data) { return GetString(data); }
		public static string _4bb(byte[] data) { return GetString(data); }
		public static string DecodeRange(byte[] data, int offset, int length) { return GetString(data, offset, length); }
		public static string DecodeUtf8(byte[] data) { return Utf8ToString(data); }
		public static string Decode(byte[] data, string encoding) { return GetString(data, encoding); }
		public static string DecodeWithEncoding(byte[] data, string encoding) { return GetString(data, encoding); }
		public static string _2uc(byte[] data, string encoding) { return GetString(data, encoding); }
		public static string _ucC(byte[] data, string encoding) { return GetString(data, encoding); }
		public static string ReadAscii(byte[] data, int offset, int length) { return GetAsciiString(data, offset, length); }
		public static string _Ptc(byte[] data, int offset, int length) { return GetAsciiString(data, offset, length); }

		public static byte[] Pad(int format, byte[] text) { return Decode(format, text); }
		public static byte[] PadLeft(int format, byte[] text) { return Decode(format, text); }
		public static byte[] DecodeFormat(int format, byte[] text) { return Decode(format, text); }
		public static byte[] SubArray(int format, byte[] data) { return Encode(format, data); }
		public static byte[] EncodeFormat(int format, byte[] data) { return Encode(format, data); }
		public static byte[] EncodeWithCase(int format, byte[] data, bool upper) { return Encode(format, data, upper); }
		public static byte[] EncodeBase64(byte[] data, bool wrap) { return Base64Encode(data, wrap); }
		public static string EncodeBase64(int format, string text) { return Encode(format, text); }
		public static string EncodeBytes(byte[] data) { return ToBase64(data); }
		public static byte[] DecodeBytes(string text) { return Base64Decode(text); }
		/// <summary>The file name that a key store's input bytes held, as text.</summary>
		public static string ToProtectedText(byte[] data) { return GetString(data); }
		public static byte[] Base64ToBytes(string text) { return Base64Decode(text); }
		public static byte[] Base64ToBytes(byte[] text) { return Base64Decode(text); }
		/// <summary>The Base64 text of a decoded public-key body, as kept with the key.</summary>
		public static byte[] Base64EncodeUnwrapped(byte[] data) { return Base64Encode(data, false); }
		public static byte[] PemEncode(byte[] data, string label) { return EncodePem(data, label); }
		public static byte[] ToPem(byte[] data, string label) { return EncodePem(data, label); }
		public static byte[] _D3C(byte[] data, string label) { return EncodePem(data, label); }
		public static byte[] ExtractPemBody(byte[] pem, string label) { return DecodePem(pem, label); }
		public static byte[] _ZJc(byte[] pem, string label) { return DecodePem(pem, label); }
		public static bool HasSignPadding(byte[] data) { return IsDerEncoded(data); }
		public static bool _mc(byte[] data) { return IsDerEncoded(data); }
		public static bool _6OA(byte[] data) { return IsText(data); }
		/// <summary>True when the data holds a PEM or SSH2 BEGIN line.</summary>
		public static bool HasPemBeginLine(byte[] data) {
			string text = Latin1.GetString(data);
			return text.Contains("-----BEGIN ") || text.Contains("---- BEGIN ");
		}

		public static byte[] CheckBytes(byte[] data) { return Clone(data); }
		public static byte[] _TIA(byte[] data) { return Clone(data); }
		public static byte[] CopyOf(byte[] data, int offset, int length) { return CopyRange(data, offset, length); }
		public static byte[] _f4(byte[] data, int offset, int length) { return CopyRange(data, offset, length); }

		public static int ReadUInt(byte[] data, int offset, int count) { return (int)ReadBigEndian(data, offset, count); }
		public static int _2Lb(byte[] data, int offset) { return ReadInt32(data, offset); }
		public static int ReadIntBigEndian(byte[] data, int offset, int count) { return (int)ReadBigEndian(data, offset, count); }
		public static int ReadIntBigEndian(byte[] data) { return (int)ReadBigEndian(data, 0, data.Length); }
		public static long ReadLongBigEndian(byte[] data) { return ReadBigEndian(data, 0, data.Length); }
		public static byte[] _03(long value, int count) { return ToLittleEndian(value, count); }
		public static void WriteLong(long value, byte[] data, int offset, int count) { WriteBigEndian(value, data, offset, count); }
		/// <summary>The one-octet context length of Ed25519ctx/Ed448 (dom2/dom4).</summary>
		public static byte[] EncodeLength(int length) { return new byte[] { (byte)length }; }

		public static byte[] ReadFileBytes(string path) { return File.ReadAllBytes(path); }
		/// <summary>Called with a key container name after a key import; it has nothing to do here.</summary>
		public static void _VPb(string containerName) { }
	}
}
