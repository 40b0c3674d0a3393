namespace Sftp
{
	using System.Collections.Generic;
	using Collections;

	/// <summary>
	/// The certificates of a PKCS#7 SignedData blob (a .p7b), ordered as a chain; the first one
	/// is the selected certificate.
	/// </summary>
	internal class CertificateListEntry
	{
		public ObjectList Certificates = new ObjectList();
		public CertificateRecord Certificate;
		public byte[] RawData = new byte[0];

		public void _Ugc(byte[] data)
		{
			LoadPkcs7(data);
		}

		public void LoadPkcs7(byte[] data)
		{
			Asn1Item contentInfo = new Asn1Item();
			contentInfo.Decode(data);
			if (contentInfo.ContentType.Oid != "1.2.840.113549.1.7.2" || contentInfo.Content.Value == null)
			{
				throw new CryptoException(271, "Blob is not a correct PKCS7 structure.");
			}
			// SignedData: version, digest algorithms, content, [0] IMPLICIT certificates, ...
			foreach (byte[] field in Asn1Value.SplitElements(contentInfo.Content.Value.ContentOctets))
			{
				if ((field[0] & 0xff) != 0xa0)
				{
					continue;
				}
				foreach (byte[] element in Asn1Value.SplitElements(Asn1Value.DecodeAny(field).ContentOctets))
				{
					// Only plain certificates are taken; extended and other certificate formats
					// are tagged and left out.
					if ((element[0] & 0xff) == 0x30)
					{
						CertificateData certificate = new CertificateData();
						certificate.Decode(element);
						Certificates.Add(certificate);
					}
				}
			}
			KeyFileReader.OrderChain(Certificates);
			RawData = data;
			Certificate = Certificates.Count == 0 ? null : new CertificateRecord((CertificateData)Certificates[0]);
		}
	}
}
