namespace Cryptography.Internal {
	/// <summary>The runtime's byte and string helper (Sftp.ByteUtil) under the names this code uses.</summary>
	internal class ByteConverter : Sftp.ByteUtil {
		protected ByteConverter() {
		}

		public static bool _omc(string a, string b) { return EqualsOrdinal(a, b); }
		public static string SubstringStartingAt(string s, int begin) { return s.Substring(begin); }
		public static string[] _DvA(string s, string delimiters, bool trim) { return Split(s, delimiters, trim); }
		public static string _8rA(byte[] data) { return GetString(data); }
	}
}
