/*
 * Holds one of two identifier forms: a TaggedKeyInfo under [0] (160), or an IssuerAndSerialNumber
 * for any other tag. Decode fills exactly one field. Encode prefers Other when both are set and
 * writes nothing when neither is.
 */
namespace Sftp
{
    internal class KeyInfoChoice
    {
        public void Decode(AsnReader reader)
        {
            int tag = reader.PeekTag();
            if (tag == 160)
            {
                this.Tagged = new TaggedKeyInfo();
                this.Tagged.DecodeTagged(reader, tag);
                return;
            }
            this.Other = new IssuerAndSerialNumber();
            this.Other.ReadFrom(reader);
        }

        public void Encode(AsnWriter writer)
        {
            if (this.Other != null)
            {
                this.Other.WriteTo(writer);
                return;
            }
            if (this.Tagged != null)
            {
                this.Tagged.EncodeTagged(writer, 160);
            }
        }

        public IssuerAndSerialNumber Other;
        public TaggedKeyInfo Tagged;
    }
}
