/*
 * Reads and writes an OID followed by one raw element inside an element whose tag the caller
 * passes; RecipientInfoChoice uses 164. Value must already be a complete encoded element, because
 * it is written verbatim.
 */
namespace Sftp
{
    internal class TaggedOidValue
    {

        public void DecodeTagged(AsnReader reader, int tag)
        {
            reader.BeginElement(tag);
            this.Oid = reader.ReadObjectIdentifier();
            this.Value = reader.ReadWholeElement();
            reader.FinishElement();
        }

        public void EncodeTagged(AsnWriter writer, int tag)
        {
            writer.BeginElement(tag);
            writer.WriteOid(this.Oid);
            writer.WriteRaw(this.Value);
            writer.EndElement();
        }

        public string Oid = "";
        public byte[] Value = ConnectionDefaults.NoBytes;
    }
}
