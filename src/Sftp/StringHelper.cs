namespace Sftp {
	/// <summary>The runtime's byte and string helper (Sftp.ByteUtil) under the name the ASN.1 files use.</summary>
	internal class StringHelper : ByteUtil {
		protected StringHelper() {
		}

		public static byte[] CopyBytes(byte[] data, int offset, int length) { return CopyRange(data, offset, length); }
	}
}

namespace _3A {
	/// <summary>The runtime's byte and string helper under the names the TLS cipher-suite table uses.</summary>
	internal class StringHelper : Cryptography.Internal.ByteConverter {
		protected StringHelper() {
		}

		public static bool _c7c(string s) { return string.IsNullOrEmpty(s); }
		public static string _kuB(long value, int width, bool upper) { return FormatHex((uint)value, width, upper); }
	}
}
