/*
 * Holds one of three forms, chosen by tag on decode: raw bytes under primitive [0] (128), a
 * TaggedAlgorithmValue under [1] (161), or an IssuerAndSerialNumber for any other tag. Decode sets
 * exactly one field. Encode checks the fields in a different order, Nested first, then Octets,
 * then Tagged, which matters only when several fields are set by hand.
 */
namespace Sftp
{
    internal class ValueOrAlgorithm
    {
        public void Decode(AsnReader reader)
        {
            int tag = reader.PeekTag();
            if (tag == 128)
            {
                this.Octets = reader.ReadValueBytes();
                return;
            }
            if (tag == 161)
            {
                this.Tagged = new TaggedAlgorithmValue();
                this.Tagged.DecodeTagged(reader, tag);
                return;
            }
            this.Nested = new IssuerAndSerialNumber();
            this.Nested.ReadFrom(reader);
        }

        public void Encode(AsnWriter writer)
        {
            if (this.Nested != null)
            {
                this.Nested.WriteTo(writer);
                return;
            }
            if (this.Octets != null)
            {
                writer.WriteElement(128, this.Octets);
                return;
            }
            if (this.Tagged != null)
            {
                this.Tagged.EncodeTagged(writer, 161);
            }
        }

        public IssuerAndSerialNumber Nested;

        public byte[] Octets;

        public TaggedAlgorithmValue Tagged;
    }
}
