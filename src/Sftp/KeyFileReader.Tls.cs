using System;
using System.Globalization;
using System.Net;

namespace Sftp
{
	/// <summary>
	/// The checks of a TLS peer certificate that follow the chain check: the host name against the
	/// certificate's names, and the certificate's signature algorithm against the allowed ones.
	/// </summary>
	internal partial class KeyFileReader
	{
		/// <summary>CERT_E_CN_NO_MATCH.</summary>
		private const uint HostNameMismatch = 0x800B010F;

		/// <summary>TRUST_E_CERT_SIGNATURE.</summary>
		private const uint SignatureAlgorithmRefused = 0x80096004;

		/// <summary>The name check of the platform engine, for a name that the system refused.</summary>
		public static uint AddTrustedCertificate(string host, CertificateHandle2 certificate, string[] messages)
		{
			return CheckHostName(host, certificate, messages);
		}

		/// <summary>
		/// Success when the host is one of the DNS names (or IP addresses) of the subject
		/// alternative name extension, or, without DNS names there, the subject's common name. A
		/// name "*.example.com" stands for one label in front of example.com.
		/// </summary>
		public static uint CheckHostName(string host, CertificateHandle2 certificate, string[] messages)
		{
			host = host.Trim().TrimEnd('.');
			IPAddress address;
			bool isAddress = IPAddress.TryParse(host, out address);
			bool hasDnsNames = false;
			byte[] value = certificate.GetExtensionValue("2.5.29.17");
			if (value.Length > 0)
			{
				DerStream names = new DerStream(value);
				names.ParseRecursive();
				for (int i = 0; i < names.GetChildCount(); i++)
				{
					DerStream name = names.GetChild(i);
					int tag = name.GetTag() & 0x1f;
					byte[] content = name.ReadBytesAt(0);
					if (tag == 2)
					{
						hasDnsNames = true;
						if (!isAddress && HostMatches(host, System.Text.Encoding.ASCII.GetString(content)))
						{
							return CryptoErrorNames.Success;
						}
					}
					else if (tag == 7 && isAddress && ByteUtil.AreEqual(content, address.GetAddressBytes()))
					{
						return CryptoErrorNames.Success;
					}
				}
			}
			if (!hasDnsNames && !isAddress)
			{
				foreach (string part in certificate.GetSubject().Split(','))
				{
					string field = part.Trim();
					if (field.StartsWith("CN=", StringComparison.OrdinalIgnoreCase) && HostMatches(host, field.Substring(3).Trim().Trim('"')))
					{
						return CryptoErrorNames.Success;
					}
				}
			}
			if (messages != null)
			{
				messages[0] = "The certificate's name does not match the host name " + host + ".";
			}
			return HostNameMismatch;
		}

		private static bool HostMatches(string host, string name)
		{
			name = name.Trim().TrimEnd('.');
			if (name.StartsWith("*.", StringComparison.Ordinal))
			{
				int dot = host.IndexOf('.');
				return dot > 0 && string.Equals(host.Substring(dot + 1), name.Substring(2), StringComparison.OrdinalIgnoreCase);
			}
			return string.Equals(host, name, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Success when the certificate's signature algorithm is in the list ("sha256-rsa,
		/// sha384-ecdsa, ..."; "all" on either side of the dash matches anything). An empty list
		/// and algorithms the list cannot name (EdDSA, RSA-PSS) are allowed.
		/// </summary>
		public static uint CheckSignatureAlgorithms(string allowed, CertificateHandle2 certificate, string[] messages)
		{
			if (allowed == null || allowed.Trim().Length == 0)
			{
				return CryptoErrorNames.Success;
			}
			DerStream structure = new DerStream(certificate.GetEncoded());
			structure.ParseRecursive();
			string oid = structure.GetChild(1).GetChild(0).ReadOid();
			string algorithm = SignatureAlgorithmOfOid(oid);
			if (algorithm == null)
			{
				return CryptoErrorNames.Success;
			}
			string[] parts = algorithm.Split('-');
			foreach (string entry in allowed.ToLower(CultureInfo.InvariantCulture).Split(','))
			{
				string[] allowedParts = entry.Trim().Split('-');
				if (allowedParts.Length == 2 && (allowedParts[0] == "all" || allowedParts[0] == parts[0]) && (allowedParts[1] == "all" || allowedParts[1] == parts[1]))
				{
					return CryptoErrorNames.Success;
				}
			}
			if (messages != null)
			{
				messages[0] = "The certificate's signature algorithm " + algorithm + " is not allowed.";
			}
			return SignatureAlgorithmRefused;
		}

		/// <summary>The "hash-signature" name of a certificate signature OID, null for the others.</summary>
		private static string SignatureAlgorithmOfOid(string oid)
		{
			switch (oid)
			{
				case "1.2.840.113549.1.1.4": return "md5-rsa";
				case "1.2.840.113549.1.1.5": return "sha1-rsa";
				case "1.2.840.113549.1.1.14": return "sha224-rsa";
				case "1.2.840.113549.1.1.11": return "sha256-rsa";
				case "1.2.840.113549.1.1.12": return "sha384-rsa";
				case "1.2.840.113549.1.1.13": return "sha512-rsa";
				case "1.2.840.10040.4.3": return "sha1-dsa";
				case "2.16.840.1.101.3.4.3.1": return "sha224-dsa";
				case "2.16.840.1.101.3.4.3.2": return "sha256-dsa";
				case "1.2.840.10045.4.1": return "sha1-ecdsa";
				case "1.2.840.10045.4.3.1": return "sha224-ecdsa";
				case "1.2.840.10045.4.3.2": return "sha256-ecdsa";
				case "1.2.840.10045.4.3.3": return "sha384-ecdsa";
				case "1.2.840.10045.4.3.4": return "sha512-ecdsa";
			}
			return null;
		}
	}
}
