using KeyMaterial = Sftp.CertificateHandle2;

namespace App.Crypto.Support
{
	/// <summary>
	/// The key and certificate reader under the names the SSH client uses: the key parts of a
	/// KeyMaterial for signing and host-key checks, and the certificate chain check of X.509 host
	/// keys. It is Sftp.KeyFileReader; this folder's own copy (KeyConverter.cs, KeyConverter.Writers.cs,
	/// KeyConverter.Ocsp.cs) stays out of the build.
	/// </summary>
	internal class KeyConverter : Sftp.KeyFileReader
	{
		/// <summary>RSAParameters of the key; only the public part when publicOnly is set.</summary>
		public static object GetRsaKeyParts(KeyMaterial key, bool publicOnly)
		{
			return GetRsaParametersCore(key, publicOnly);
		}

		/// <summary>
		/// Checks a certificate chain: the chain certificates (PEM texts), further trusted
		/// certificates (PEM), the policy, the check options, and when given the host name and the
		/// allowed signature algorithms. Returns 0 when the chain is trusted; errors[0] tells why
		/// the check could not run and messages[0] why the chain was refused.
		/// </summary>
		public static uint VerifyCertificateChain(KeyMaterial certificate, ArrayHelpers.ObjectList chain, string trustedCertificates, string policy, int options, string hostName, string signatureAlgorithms, string[] errors, string[] messages)
		{
			string chainText = "";
			for (int i = 0; i < chain.Count; i++)
			{
				chainText += (chainText.Length > 0 ? "\r\n" : "") + (string)chain[i];
			}
			uint status = VerifyChainWithParameters(certificate, chainText, trustedCertificates, "", "", options, errors, messages, 0, true, policy);
			if (status == Sftp.CryptoErrorNames.Success && !string.IsNullOrEmpty(hostName))
			{
				status = CheckHostName(hostName, certificate, messages);
			}
			if (status == Sftp.CryptoErrorNames.Success && !string.IsNullOrEmpty(signatureAlgorithms))
			{
				status = CheckSignatureAlgorithms(signatureAlgorithms, certificate, messages);
			}
			return status;
		}
	}

	/// <summary>Sftp.DerStream, the DER writer, under the names this folder uses.</summary>
	internal class Asn1Node : Sftp.DerStream
	{
		/// <summary>Writes an OBJECT IDENTIFIER given in dotted form.</summary>
		public void _2vc(string oid) { WriteOidString(oid); }

		public byte[] _ATc() { return GetEncoded(); }
	}

	/// <summary>Sftp.TimeStamp, a point in time read from text, under the names this folder uses.</summary>
	internal class Asn1TimeCodec : Sftp.TimeStamp
	{
		public Asn1TimeCodec(string text) : base(text) {}

		/// <summary>Adds seconds and returns this time.</summary>
		public Asn1TimeCodec PlusSeconds(int seconds)
		{
			AddSeconds(seconds);
			return this;
		}

		public string _Pkd(string format) { return FormatAs(format); }
	}
}
