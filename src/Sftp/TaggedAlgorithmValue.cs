/*
 * Reads and writes an algorithm identifier followed by a bit string inside an element whose tag
 * the caller passes; ValueOrAlgorithm uses [1] (161). Value is filled by ReadBitString and handed
 * back to WriteBitString.
 */
namespace Sftp
{
    internal class TaggedAlgorithmValue
    {
        public void DecodeTagged(AsnReader reader, int tag)
        {
            reader.BeginElement(tag);
            this.Algorithm.ReadFrom(reader);
            this.Value = reader.ReadBitString();
            reader.EndSequence();
        }

        public void EncodeTagged(AsnWriter writer, int tag)
        {
            writer.BeginElement(tag);
            this.Algorithm.WriteTo(writer);
            writer.WriteBitString(this.Value);
            writer.EndElement();
        }

        public AlgorithmIdentifier Algorithm = new AlgorithmIdentifier();
        public byte[] Value = ConnectionDefaults.NoBytes;
    }
}
