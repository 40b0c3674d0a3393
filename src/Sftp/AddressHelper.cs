namespace Sftp
{
	using System;
	using System.Security.Cryptography;

	internal class AddressHelper
	{
		public AddressHelper() {}

		public static string GenerateId(ConnectionDefaults connection) {
			return AddressHelper.GenerateToken(connection, 6);
		}

		public static string GenerateToken(ConnectionDefaults connection, int format) {
			
			// The seed mixes in hash codes so that repeated calls in one process give different
			// values.
			long seed = Runtime2.BufferOps.CurrentMillis() + connection.GetHashCode()
				+ new object().GetHashCode();

			byte[] rndNum = ByteUtil.GetBytes(connection.GetHashCode().ToString() + seed);

			return ByteUtil.GetString( ByteUtil.EncodeFormat(8, ByteUtil.EncodeFormat(format, rndNum)) );
		}

		public static string NormalizeAddress(string address, string domain) {
			// An angle-bracket part is taken whenever domain contains "<". The text
			// between the brackets replaces domain, or everything after "<" if there is no closing ">".
			if (domain.IndexOf("<", StringComparison.Ordinal) >= 0) {
				int startPos = domain.IndexOf("<", StringComparison.Ordinal) + 1;
				if (startPos > 0) {
					int endPos = domain.IndexOf(">", startPos, StringComparison.Ordinal);
					if (endPos > startPos)
						domain = ByteUtil.Substring(domain, startPos, endPos);
					else
						domain = ByteUtil.Substring(domain, startPos);
				}
			}
            
			// A domain is only appended when address has no "@". It comes from domain's "@" part, or from all
			// of domain with "@" in front, and is skipped if address already contains it.
			if (address.IndexOf("@", StringComparison.Ordinal) < 0) {
				int atSignIndex = domain.IndexOf("@", StringComparison.Ordinal);
				if (atSignIndex > 0)
					domain = ByteUtil.Substring(domain, atSignIndex);
				else
					domain = "@" + domain;

				if (address.IndexOf(domain, StringComparison.Ordinal) < 0)
					address += domain;
			}
			return address;
		}
	}
} // namespace
