/*
 * Holds one of five certificate forms, chosen by the leading tag: 160 extended, 161 attribute, 162
 * attribute V1, 163 other, and any other tag an ordinary Certificate. ReadFrom sets exactly one
 * field. WriteTo writes the first non-null field in the order above with its matching tag, so if
 * several fields are set only that one is written.
 */
namespace Sftp
{
	internal class CertificateChoice
	{
		// CHECKSTYLE:OFF

		public Certificate Certificate = null;


		public ExtendedCertificate ExtendedCertificate = null;


		public AttributeCertificate AttributeCertificate = null;


		public AttributeCertificateV1 AttributeCertificateV1 = null;


		public OtherCertificate OtherCertificate = null;

		// CHECKSTYLE:ON

		public void ReadFrom(AsnReader reader)
		{
			// Tags outside 160 to 163 all go to the default Certificate branch, so no tag is
			// rejected at this level.
			int tag = reader.PeekTag();
			if (tag == 160)
			{
				ExtendedCertificate = new ExtendedCertificate();
				ExtendedCertificate.ReadTagged(reader, tag);
			}
			else if (tag == 161)
			{
				AttributeCertificate = new AttributeCertificate();
				AttributeCertificate.ReadTagged(reader, tag);
			}
			else if (tag == 162)
			{
				AttributeCertificateV1 = new AttributeCertificateV1();
				AttributeCertificateV1.ReadTagged(reader, tag);
			}
			else if (tag == 163)
			{
				OtherCertificate = new OtherCertificate();
				OtherCertificate.ReadTagged(reader, tag);
			}
			else
			{
				Certificate = new Certificate();
				Certificate.ReadFrom(reader);
			}
		}

		public void WriteTo(AsnWriter writer)
		{
			if (ExtendedCertificate != null)
			{
				ExtendedCertificate.WriteTagged(writer, 160);
			}
			else if (AttributeCertificate != null)
			{
				AttributeCertificate.WriteTagged(writer, 161);
			}
			else if (AttributeCertificateV1 != null)
			{
				AttributeCertificateV1.WriteTagged(writer, 162);
			}
			else if (OtherCertificate != null)
			{
				OtherCertificate.WriteTagged(writer, 163);
			}
			else if (Certificate != null)
			{
				Certificate.WriteTo(writer);
			}
			else
			{
				// With every field null the write throws 445.
				throw new CryptoException(445, "Empty CertificateChoices");
			}
		}
	}
}
