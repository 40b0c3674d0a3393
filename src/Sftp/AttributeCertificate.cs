/*
 * Wraps an attribute certificate as info, signature algorithm and BIT STRING signature inside one
 * element, always in that order. CertificateChoice reads and writes it under tag 161, while
 * ReadFrom and WriteTo use a plain SEQUENCE (48).
 */
namespace Sftp
{
	// CHECKSTYLE:OFF
	internal class AttributeCertificate
	{

		public AttributeCertificateInfo Info = new AttributeCertificateInfo();


		public AlgorithmIdentifier SignatureAlgorithm = new AlgorithmIdentifier();


		public byte[] SignatureValue = EmptyArrays.Bytes;


		public void ReadTagged(AsnReader reader, int tag)
		{
			reader.BeginElement(tag);
			Info.ReadFrom(reader);
			SignatureAlgorithm.ReadFrom(reader);
			SignatureValue = reader.ReadBitString();
			reader.FinishElement();
		}

		public void ReadFrom(AsnReader reader)
		{
			ReadTagged(reader, 48);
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
	// CHECKSTYLE:ON
}
