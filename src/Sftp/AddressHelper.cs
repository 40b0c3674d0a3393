namespace Sftp
{
	using System;
	using System.Security.Cryptography;

	internal class AddressHelper
	{
		public AddressHelper() {}

		public static string GenerateId(ConnectionDefaults a) {
			return AddressHelper.GenerateToken(a, 6);
		}

		public static string GenerateToken(ConnectionDefaults a, int b) {
			
			// The seed mixes in hash codes so that repeated calls in one process give different
			// values.
			long seed = Runtime2.BufferOps.CurrentMillis() + a.GetHashCode()
				+ new object().GetHashCode();

			byte[] rndNum = ByteUtil.GetBytes(a.GetHashCode().ToString() + seed);

			return ByteUtil.GetString( ByteUtil.EncodeFormat(8, ByteUtil.EncodeFormat(b, rndNum)) );
		}

		public static string NormalizeAddress(string a, string b) {
			// An angle-bracket part is taken whenever b contains "<". The text
			// between the brackets replaces b, or everything after "<" if there is no closing ">".
			if (b.IndexOf("<", StringComparison.Ordinal) >= 0) {
				int startPos = b.IndexOf("<", StringComparison.Ordinal) + 1;
				if (startPos > 0) {
					int endPos = b.IndexOf(">", startPos, StringComparison.Ordinal);
					if (endPos > startPos)
						b = ByteUtil.Substring(b, startPos, endPos);
					else
						b = ByteUtil.SubstringStartingAt(b, startPos);
				}
			}
            
			// A domain is only appended when a has no "@". It comes from b's "@" part, or from all
			// of b with "@" in front, and is skipped if a already contains it.
			if (a.IndexOf("@", StringComparison.Ordinal) < 0) {
				int atSignIndex = b.IndexOf("@", StringComparison.Ordinal);
				if (atSignIndex > 0)
					b = ByteUtil.SubstringStartingAt(b, atSignIndex);
				else
					b = "@" + b;

				if (a.IndexOf(b, StringComparison.Ordinal) < 0)
					a += b;
			}
			return a;
		}
	}
} // namespace
