/*
 * Reads and writes a sequence of a key-identifier choice followed by wrapped bytes. Both parts are
 * required, and KeyTransportEnvelope collects any number of these as its entry list.
 */
namespace Sftp
{
    internal class KeyEntry2
    {
        public void Decode(AsnReader reader)
        {
            reader.BeginSequence();
            this.Choice.Decode(reader);
            this.Wrapped = reader.ReadValueBytes();
            reader.EndSequence();
        }

        public void Encode(AsnWriter writer)
        {
            writer.BeginSequence();
            this.Choice.Encode(writer);
            writer.WriteOctetString(this.Wrapped);
            writer.EndSequence();
        }

        public KeyInfoChoice Choice = new KeyInfoChoice();
        public byte[] Wrapped = ConnectionDefaults.NoBytes;
    }
}
