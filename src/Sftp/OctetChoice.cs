/*
 * Holds either raw bytes under primitive [0] (128) or an IssuerAndSerialNumber for any other tag.
 * Decode sets exactly one field. Encode prefers Octets when both are set and writes nothing when
 * neither is.
 */
namespace Sftp
{
    internal class OctetChoice
    {
        public void Decode(AsnReader reader)
        {
            if (reader.PeekTag() == 128)
            {
                this.Octets = reader.ReadValueBytes();
                return;
            }
            this.Nested = new IssuerAndSerialNumber();
            this.Nested.ReadFrom(reader);
        }

        public void Encode(AsnWriter writer)
        {
            if (this.Octets != null)
            {
                writer.WriteElement(128, this.Octets);
                return;
            }
            if (this.Nested != null)
            {
                this.Nested.WriteTo(writer);
            }
        }

        public IssuerAndSerialNumber Nested;
        public byte[] Octets;
    }
}
