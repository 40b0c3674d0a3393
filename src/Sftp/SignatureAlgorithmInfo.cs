/*
 * Reads and writes a sequence of an algorithm identifier followed by digest bytes. Both parts are
 * required and appear in this order. SignerInfo embeds one of these directly after its digest OID.
 */
namespace Sftp
{
    internal class SignatureAlgorithmInfo
    {
        public void Decode(AsnReader reader)
        {
            reader.BeginSequence();
            this.Algorithm.ReadFrom(reader);
            this.Digest = reader.ReadValueBytes();
            reader.EndSequence();
        }

        public void Encode(AsnWriter writer)
        {
            writer.BeginSequence();
            this.Algorithm.WriteTo(writer);
            writer.WriteOctetString(this.Digest);
            writer.EndSequence();
        }

        public AlgorithmIdentifier Algorithm = new AlgorithmIdentifier();
        public byte[] Digest = ConnectionDefaults.NoBytes;
    }
}
