/*
 * Holds one revocation entry: an OtherRevocationInfo under [1] (161), or, for any other tag, a
 * SingleRequest read as the default form. Decode sets exactly one field. Encode prefers Crl when
 * both are set and writes nothing when neither is.
 */
namespace Sftp
{
    internal class RevocationInfoChoice
    {
        public void Decode(AsnReader reader)
        {
            int tag = reader.PeekTag();
            if (tag == 161)
            {
                this.OtherRevocation = new OtherRevocationInfo();
                this.OtherRevocation.DecodeTagged(reader, 161);
                return;
            }
            this.Crl = new SingleRequest();
            this.Crl.ReadFrom(reader);
        }

        public void Encode(AsnWriter writer)
        {
            if (this.Crl != null)
            {
                this.Crl.WriteTo(writer);
                return;
            }
            if (this.OtherRevocation != null)
            {
                this.OtherRevocation.EncodeTagged(writer, 161);
            }
        }

        public SingleRequest Crl;
        public OtherRevocationInfo OtherRevocation;
    }
}
