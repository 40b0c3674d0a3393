/*
 * Wraps an ExtendedCertificateInfo body with its signature algorithm and BIT STRING signature in
 * one element. The element is tagged 160 when reached through CertificateChoice and is a SEQUENCE
 * (48) through ReadFrom and WriteTo, and both directions handle the parts in the same order.
 */
namespace Sftp
{
	internal class ExtendedCertificate
	{
		// CHECKSTYLE:OFF

		public ExtendedCertificateInfo Info = new ExtendedCertificateInfo();


		public AlgorithmIdentifier Algorithm = new AlgorithmIdentifier();


		public byte[] Signature = EmptyArrays.Bytes;


		public void ReadFrom(AsnReader reader)
		{
			ReadTagged(reader, 48);
		}

		public void ReadTagged(AsnReader reader, int tag)
		{
			reader.BeginElement(tag);
			Info.ReadFrom(reader);
			Algorithm.ReadFrom(reader);
			Signature = reader.ReadBitString();
			reader.FinishElement();
		}

		public void WriteTo(AsnWriter writer)
		{
			WriteTagged(writer, 48);
		}

		public void WriteTagged(AsnWriter writer, int tag)
		{
			writer.BeginElement(tag);
			Info.WriteTo(writer);
			Algorithm.WriteTo(writer);
			writer.WriteBitString(Signature);
			writer.EndElement();
		}
		// CHECKSTYLE:ON

	}
}
