/*
 * Wraps a decoded certificate together with a KeyMaterial holding its subject public key, built
 * either from an already decoded certificate object or from encoded bytes.
 */
#nullable disable
#pragma warning disable CS1591


namespace Certificates
{
	/**
	 * a core object for a PKCS#7 certificate
	 */
	internal class CertificateEntry
	{
		public ExtendedCertificateOrCertificate CertificateBlock;
		public KeyMaterial X509Cert;

		public CertificateEntry(ExtendedCertificateOrCertificate certificate)
		{
			CertificateBlock = certificate;
			X509Cert = new KeyMaterial();
			// The public key is taken from the certificate's SubjectPublicKeyInfo during
			// construction, so X509Cert is ready as soon as the entry exists.
			CertificateEncoder.SetPublicKey(X509Cert, CertificateBlock.Certificate.TbsCertificate.SubjectPublicKeyInfo);
		}

		public CertificateEntry(byte[] encoded)
		{
			CertificateBlock = new ExtendedCertificateOrCertificate();
			X509Cert = new KeyMaterial();
			CertificateBlock.DecodeComplete(encoded);
			CertificateEncoder.SetPublicKey(X509Cert, CertificateBlock.Certificate.TbsCertificate.SubjectPublicKeyInfo);
		}

		/// <summary>
		/// Returns ConfigurableProvider.EmptyBytes rather than null when no certificate block is
		/// set.
		/// </summary>
		public byte[] GetEncoded()
		{
			if (CertificateBlock != null)
			{
				return CertificateBlock.GetEncoded();
			}
			return ConfigurableProvider.EmptyBytes;
		}
	}
}
