/*
 * Reads and writes a format OID followed by one raw element, either as a plain sequence (48)
 * through the Sequence methods or under a tag the caller chooses; RevocationInfoChoice uses [1]
 * (161). Data is written back verbatim, so it must be a complete encoded element.
 * SignedData.AddOcspResponse stores a whole response here.
 */
namespace Sftp
{
    internal class OtherRevocationInfo
    {
        public void DecodeSequence(AsnReader reader)
        {
            DecodeTagged(reader, 48);
        }

        public void DecodeTagged(AsnReader reader, int tag)
        {
            reader.BeginElement(tag);
            this.FormatOid = reader.ReadObjectIdentifier();
            this.Data = reader.ReadWholeElement();
            reader.FinishElement();
        }

        public void EncodeSequence(AsnWriter writer)
        {
            EncodeTagged(writer, 48);
        }

        public void EncodeTagged(AsnWriter writer, int tag)
        {
            writer.BeginElement(tag);
            writer.WriteOid(this.FormatOid);
            writer.WriteRaw(this.Data);
            writer.EndElement();
        }

        public string FormatOid = "";
        public byte[] Data = ConnectionDefaults.NoBytes;
    }
}
