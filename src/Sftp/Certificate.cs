/*
 * Reads and writes a certificate as a SEQUENCE of the TbsCertificate body, the signature
 * AlgorithmIdentifier and the BIT STRING signature, in that order. CertificateChoice falls back to
 * this form for any tag it does not map to another form.
 */
namespace Sftp
{
	internal class Certificate
	{
		// CHECKSTYLE:OFF

		public TbsCertificate TbsCertificate = new TbsCertificate();


		public AlgorithmIdentifier SignatureAlgorithm = new AlgorithmIdentifier();


		public byte[] SignatureValue = EmptyArrays.Bytes;


		public void ReadFrom(AsnReader reader)
		{
			reader.BeginSequence();
			TbsCertificate.ReadFrom(reader);
			SignatureAlgorithm.ReadFrom(reader);
			SignatureValue = reader.ReadBitString();
			reader.EndSequence();
			return;
		}

		public void WriteTo(AsnWriter writer)
		{
			writer.BeginSequence();
			TbsCertificate.WriteTo(writer);
			SignatureAlgorithm.WriteTo(writer);
			writer.WriteBitString(SignatureValue);
			writer.EndSequence();
		}

		// CHECKSTYLE:ON
	}
}
