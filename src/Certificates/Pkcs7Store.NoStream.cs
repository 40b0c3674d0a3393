/*
 * Loads a PKCS#7 SignedData blob, collects its embedded certificates, orders them as a chain and
 * exposes the first one as FirstEntry.
 */
#nullable disable
#pragma warning disable CS1591


using FileSystem;

namespace Certificates
{
	internal class Pkcs7Store
	{
		public ObjectList Certificates = new ObjectList();
		public CertificateEntry FirstEntry = null;
		public byte[] RawData = ConfigurableProvider.EmptyBytes;

		public void LoadPkcs7(byte[] data)
		{
			ContentInfoBody contentInfo = new ContentInfoBody();
			contentInfo.DecodeComplete(data);
			// ContentInfo
			if (!(contentInfo.Content.Value is SignedData))
			{
				// Any content type other than SignedData is rejected with code 271 before any
				// field changes.
				throw new CngException(271, "Blob is not a correct PKCS7 structure.");
			}

			SignedData signedData = (SignedData)contentInfo.Content.Value;
			for (int i = 0; i < signedData.OptionalCertificates.GetElementCount(); i++)
			{
				Certificates.Add(signedData.OptionalCertificates.GetElement(i));
			}

			// Ordering happens before FirstEntry is chosen, so FirstEntry is whichever certificate
			// OrderChain puts first; with no certificates it stays null.
			CertificateEncoder.OrderChain(Certificates);

			RawData = data;
			FirstEntry = Certificates.Count == 0 ? null : new CertificateEntry((ExtendedCertificateOrCertificate)Certificates[0]);
		}
	}
}
