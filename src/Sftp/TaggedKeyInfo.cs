/*
 * Reads and writes identifier bytes, an optional generalized-time string and an optional NamedBlob
 * inside an element whose tag the caller chooses; KeyInfoChoice uses [0] (160). The body matches
 * KeyHandle but sits under the given tag instead of a sequence. The parts are read by position, so
 * Named is read only after a time value.
 */
namespace Sftp
{
    internal class TaggedKeyInfo
    {
        public void DecodeTagged(AsnReader reader, int tag)
        {
            reader.BeginElement(tag);
            this.Data = reader.ReadValueBytes();
            if (reader.HasMoreChildren())
            {
                this.Label = reader.ReadGeneralizedTimeString();
                if (reader.HasMoreChildren())
                {
                    this.Named = new NamedBlob();
                    this.Named.Decode(reader);
                }
            }
            reader.FinishElement();
        }

        public void EncodeTagged(AsnWriter writer, int tag)
        {
            writer.BeginElement(tag);
            writer.WriteOctetString(this.Data);
            if (this.Label != null)
            {
                writer.WriteGeneralizedTime(this.Label);
            }
            if (this.Named != null)
            {
                this.Named.Encode(writer);
            }
            writer.EndElement();
        }

        public byte[] Data = ConnectionDefaults.NoBytes;
        public string Label;
        public NamedBlob Named;
    }
}
