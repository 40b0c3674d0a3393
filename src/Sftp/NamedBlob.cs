/*
 * Reads and writes a sequence of an OID naming the content and an optional content element kept as
 * raw encoded bytes. Content stays null when only the OID is present, and then only the OID is
 * written, so the absent case is preserved through a round trip.
 */
namespace Sftp
{
    internal class NamedBlob
    {
        public void Decode(AsnReader reader)
        {
            reader.BeginSequence();
            this.Name = reader.ReadObjectIdentifier();
            if (reader.HasMoreChildren())
            {
                this.Content = reader.ReadWholeElement();
            }
            reader.EndSequence();
        }

        public void Encode(AsnWriter writer)
        {
            writer.BeginSequence();
            writer.WriteOid(this.Name);
            if (this.Content != null)
            {
                writer.WriteRaw(this.Content);
            }
            writer.EndSequence();
        }

        public string Name = "";
        public byte[] Content;
    }
}
