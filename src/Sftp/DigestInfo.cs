/*
 * Models an OID, an AlgorithmIdentifier and optional value bytes collected into a ByteBuffer. On
 * decode the value may be a constructed element, detected through the 32 (constructed) bit of its
 * tag, whose octet-string children are concatenated; otherwise it is a single octet string. On
 * encode, UseImplicitTag chooses between writing the bytes under primitive context tag [0] (128)
 * and wrapping one octet string in explicit [0] (160).
 */
namespace Sftp
{
    internal class DigestInfo
    {
        public void Decode(AsnReader reader)
        {
            reader.BeginSequence();
            this.Oid = reader.ReadObjectIdentifier();
            this.Algorithm.ReadFrom(reader);
            // Values stays null when nothing follows the algorithm, and Encode then writes nothing
            // for it.
            if (reader.HasMoreChildren())
            {
                this.Values = new ByteBuffer();
                // Example: tag 160 has bit 32 set, so it takes the constructed branch; tag 128
                // lacks that bit and is read as a single octet string.
                if ((reader.PeekTag() & 32) == 32)
                {
                    reader.BeginElement(160);
                    while (reader.HasMoreChildren())
                    {
                        this.Values.Write(reader.ReadOctetString());
                    }
                    reader.FinishElement();
                }
                else
                {
                    this.Values.Write(reader.ReadOctetString());
                }
            }
            reader.EndSequence();
        }

        public void Encode(AsnWriter writer)
        {
            writer.BeginSequence();
            writer.WriteOid(this.Oid);
            this.Algorithm.WriteTo(writer);
            if (this.Values != null)
            {
                // UseImplicitTag defaults to true, so a value decoded from constructed form is
                // re-encoded in primitive form unless the caller clears the flag.
                if (this.UseImplicitTag)
                {
                    writer.WriteElement(128, this.Values.ToArray());
                }
                else
                {
                    writer.BeginElement(160);
                    writer.WriteOctetString(this.Values.ToArray());
                    writer.EndElement();
                }
            }
            writer.EndSequence();
        }

        public string Oid = "";
        public AlgorithmIdentifier Algorithm = new AlgorithmIdentifier();
        public bool UseImplicitTag = true;
        public ByteBuffer Values;
    }
}
