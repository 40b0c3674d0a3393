/*
 * Reads and writes a sequence of one octet value followed by optional IssuerSerial parameters.
 * Parameters stays null when the sequence ends after the data, and Encode then omits it. Encode
 * writes the fields in the same order Decode reads them.
 */
namespace Sftp
{
    internal class ExtendedBlob
    {
        public void Decode(AsnReader reader)
        {
            reader.BeginSequence();
            this.Data = reader.ReadValueBytes();
            if (reader.HasMoreChildren())
            {
                this.Parameters = new IssuerSerial();
                this.Parameters.ReadFrom(reader);
            }
            reader.EndSequence();
        }

        public void Encode(AsnWriter writer)
        {
            writer.BeginSequence();
            writer.WriteOctetString(this.Data);
            if (this.Parameters != null)
            {
                this.Parameters.WriteTo(writer);
            }
            writer.EndSequence();
        }

        public byte[] Data = ConnectionDefaults.NoBytes;
        public IssuerSerial Parameters;
    }
}
