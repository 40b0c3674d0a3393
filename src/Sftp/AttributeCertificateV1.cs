/*
 * Wraps an AttributeCertificateInfoV1 body with its signature algorithm and BIT STRING signature
 * in one element. CertificateChoice uses tag 162, while ReadFrom and WriteTo use a SEQUENCE (48),
 * and both directions handle the three parts in the same order.
 */
namespace Sftp
{
	internal class AttributeCertificateV1
	{
		// CHECKSTYLE:OFF

		public AttributeCertificateInfoV1 Info = new AttributeCertificateInfoV1();


		public AlgorithmIdentifier SignatureAlgorithm = new AlgorithmIdentifier();


		public byte[] SignatureValue = EmptyArrays.Bytes;

		// CHECKSTYLE:ON

		public void ReadFrom(AsnReader reader)
		{
			ReadTagged(reader, 48);
		}

		public void ReadTagged(AsnReader reader, int tag)
		{
			reader.BeginElement(tag);
			Info.ReadFrom(reader);
			SignatureAlgorithm.ReadFrom(reader);
			SignatureValue = reader.ReadBitString();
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
			SignatureAlgorithm.WriteTo(writer);
			writer.WriteBitString(SignatureValue);
			writer.EndElement();
		}
	}
}
