/*
 * Identifies a signer either by a subject key identifier under primitive tag 128 or, for any other
 * tag, by an IssuerAndSerialNumber. On write the issuer form wins if both are set, and with
 * neither set the write throws 445.
 */
namespace Sftp
{
	internal class SignerIdentifier
	{
		// CHECKSTYLE:OFF

		public byte[] SubjectKeyId = null;


		public IssuerAndSerialNumber IssuerAndSerial = null;

		// CHECKSTYLE:ON

		public void ReadFrom(AsnReader reader)
		{
			int tag = reader.PeekTag();
			if (tag == 128)
			{
				SubjectKeyId = reader.ReadValueBytes();
			}
			else
			{
				IssuerAndSerial = new IssuerAndSerialNumber();
				IssuerAndSerial.ReadFrom(reader);
			}
		}

		public void WriteTo(AsnWriter writer)
		{
			if (IssuerAndSerial != null)
			{
				IssuerAndSerial.WriteTo(writer);
			}
			else if (SubjectKeyId != null)
			{
				writer.WriteElement(128, SubjectKeyId);
			}
			else
			{
				throw new CryptoException(445, "SignerIdentifier must be specified.");
			}
		}
	}
}
