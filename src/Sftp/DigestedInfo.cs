/*
 * Reads and writes a sequence of an optional algorithm identifier, a digest and optional
 * IssuerSerial parameters. When the first child is not a sequence (48), the algorithm is taken to
 * be SHA-256 (2.16.840.1.101.3.4.2.1) instead of being read. Encode always writes the algorithm,
 * so a defaulted one becomes explicit after a round trip.
 */
namespace Sftp
{
    internal class DigestedInfo
    {
        public void Decode(AsnReader reader)
        {
            reader.BeginSequence();
            if (reader.PeekTag() == 48)
            {
                this.Algorithm.ReadFrom(reader);
            }
            else
            {
                this.Algorithm.AlgorithmOid = "2.16.840.1.101.3.4.2.1";
            }
            this.Digest = reader.ReadValueBytes();
            if (reader.HasMoreChildren())
            {
                this.Parameters = new IssuerSerial();
                this.Parameters.ReadFrom(reader);
            }
            reader.EndSequence();
        }

        public void Encode(AsnWriter writer)
        {
            writer.BeginSequence();
            this.Algorithm.WriteTo(writer);
            writer.WriteOctetString(this.Digest);
            if (this.Parameters != null)
            {
                this.Parameters.WriteTo(writer);
            }
            writer.EndSequence();
        }

        public AlgorithmIdentifier Algorithm = new AlgorithmIdentifier();
        public byte[] Digest = ConnectionDefaults.NoBytes;
        public IssuerSerial Parameters;
    }
}
