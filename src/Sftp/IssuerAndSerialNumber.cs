/*
 * Encodes an issuer and serial as a SEQUENCE of an X509Name followed by the serial's value bytes,
 * which are written back as an INTEGER.
 */
namespace Sftp
{
	internal class IssuerAndSerialNumber
	{
		public X509Name Issuer = new X509Name();


		public byte[] SerialNumber = EmptyArrays.Bytes;


		public void ReadFrom(AsnReader reader)
		{
			reader.BeginSequence();
			Issuer.ReadFrom(reader);
			SerialNumber = reader.ReadValueBytes();
			reader.EndSequence();
		}

		public void WriteTo(AsnWriter writer)
		{
			writer.BeginSequence();
			Issuer.WriteTo(writer);
			writer.WriteIntegerBytes(SerialNumber);
			writer.EndSequence();
		}
	}

}
