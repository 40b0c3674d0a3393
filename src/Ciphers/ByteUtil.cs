namespace Ciphers {
	/// <summary>The runtime's byte helper (Sftp.ByteUtil) under the names the Ciphers code uses.</summary>
	internal class ByteUtil : Sftp.ByteUtil {
		protected ByteUtil() {
		}

		public static byte[] D(byte[] data, int offset, int length) { return CopyRange(data, offset, length); }
		public static int ReadBigEndianInt(byte[] data, int offset, int count) { return (int)ReadBigEndian(data, offset, count); }
	}
}
