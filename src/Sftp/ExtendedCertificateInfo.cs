/*
 * Encodes the signed body of an extended certificate as a SEQUENCE of a version INTEGER, a full
 * Certificate and an attribute set created with tag 49 (SET), read and written in that fixed
 * order.
 */
using System;

namespace Sftp
{
	internal class ExtendedCertificateInfo
	{
		// CHECKSTYLE:OFF

		public Certificate CertificateBody = new Certificate();


		public CmsAttributeSet Attributes = new CmsAttributeSet(49);


		public int Version = 0;


		public void ReadFrom(AsnReader reader)
		{
			reader.BeginSequence();
			Version = reader.ReadInt32();
			CertificateBody.ReadFrom(reader);
			Attributes.Decode(reader);
			reader.EndSequence();
		}

		public void WriteTo(AsnWriter writer)
		{
			writer.BeginSequence();
			writer.WriteInt32(Version);
			CertificateBody.WriteTo(writer);
			Attributes.Encode(writer);
			writer.EndSequence();
		}
		// CHECKSTYLE:ON

	}
}
