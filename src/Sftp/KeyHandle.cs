/*
 * Reads and writes a sequence of identifier bytes, an optional generalized-time string and an
 * optional NamedBlob. On decode the NamedBlob is looked for only after a time value, because the
 * parts are read by position. A null Label or Info means that part is absent, and Encode skips it.
 */
namespace Sftp
{
    internal class KeyHandle
    {
        public void Decode(AsnReader reader)
        {
            reader.BeginSequence();
            this.Id = reader.ReadValueBytes();
            if (reader.HasMoreChildren())
            {
                this.Label = reader.ReadGeneralizedTimeString();
                if (reader.HasMoreChildren())
                {
                    this.Info = new NamedBlob();
                    this.Info.Decode(reader);
                }
            }
            reader.EndSequence();
        }

        public void Encode(AsnWriter writer)
        {
            writer.BeginSequence();
            writer.WriteOctetString(this.Id);
            if (this.Label != null)
            {
                writer.WriteGeneralizedTime(this.Label);
            }
            if (this.Info != null)
            {
                this.Info.Encode(writer);
            }
            writer.EndSequence();
        }

        public byte[] Id = ConnectionDefaults.NoBytes;
        public string Label;
        public NamedBlob Info;
    }
}
