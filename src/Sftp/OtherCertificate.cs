/*
 * Holds a certificate of another format as a format OID plus the next element kept as raw bytes,
 * so that content is never parsed. CertificateChoice uses tag 163, and the raw bytes are replayed
 * unchanged on write.
 */
using System;

namespace Sftp
{
	internal class OtherCertificate
	{
		// CHECKSTYLE:OFF

		public String FormatOid = "";


		public byte[] FormatValue = EmptyArrays.Bytes;

		// CHECKSTYLE:ON

		public void ReadFrom(AsnReader reader)
		{
			ReadTagged(reader, 48);
		}

		public void ReadTagged(AsnReader reader, int tag)
		{
			reader.BeginElement(tag);
			FormatOid = reader.ReadObjectIdentifier();
			FormatValue = reader.ReadWholeElement();
			reader.FinishElement();
		}

		public void WriteTo(AsnWriter writer)
		{
			WriteTagged(writer, 48);
		}

		public void WriteTagged(AsnWriter writer, int tag)
		{
			writer.BeginElement(tag);
			writer.WriteOid(FormatOid);
			writer.WriteRaw(FormatValue);
			writer.EndElement();
		}
	}
}
