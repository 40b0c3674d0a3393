/*
 * Works like NamedBlob except that the value is required: a sequence of an OID and exactly one raw
 * element. The element is written back verbatim, so Value must already hold a complete encoded
 * element.
 */
namespace Sftp
{
    internal class NamedValue
    {
        public void Decode(AsnReader reader)
        {
            reader.BeginSequence();
            this.Name = reader.ReadObjectIdentifier();
            this.Value = reader.ReadWholeElement();
            reader.EndSequence();
        }

        public void Encode(AsnWriter writer)
        {
            writer.BeginSequence();
            writer.WriteOid(this.Name);
            writer.WriteRaw(this.Value);
            writer.EndSequence();
        }
        public string Name = "";
        public byte[] Value = ConnectionDefaults.NoBytes;
    }
}
