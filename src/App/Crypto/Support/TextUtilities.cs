namespace App.Crypto.Support {
	/// <summary>The runtime's byte and string helper (Sftp.ByteUtil) under the names this code uses.</summary>
	internal class TextUtilities : Sftp.ByteUtil {
		protected TextUtilities() {
		}

		public static bool _wp(string a, string b) { return EqualsIgnoreCase(a, b); }
		public static bool _ehc(byte[] a, byte[] b) { return BytesEqual(a, b); }
		public static bool IsNullOrEmptyString(string s) { return string.IsNullOrEmpty(s); }
		public static bool _DuC(string[] values, string value) { return Contains(values, value); }
		public static string _X0(string s, int begin, int end) { return Substring(s, begin, end); }
		public static string[] _DGA(string s, string delimiters) { return Split(s, delimiters); }
		public static string[] _72B(string s, string delimiters, bool trim, bool keepEmpty) { return Split(s, delimiters, trim, keepEmpty); }
		public static string JoinUsing(string separator, string[] parts) { return Join(parts, separator); }
		public static long _XRB(string s) { return ParseLong(s); }
		public static long CurrentUnixMillis() { return FileSystem.StreamUtil.CurrentMillis(); }

		public static byte[] _iTc(string text) { return GetBytes(text); }

		public static string _LqA(byte[] data) { return ToBase64(data); }
		public static byte[] _Y7(string text) { return Base64Decode(text); }

		public static byte[] _Ybb(byte[] data) { return Clone(data); }
		public static byte[] _ltb(byte[] data, int offset, int length) { return CopyRange(data, offset, length); }
	}
}
