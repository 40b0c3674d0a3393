/*
 * Reads and writes a version, an optional algorithm identifier under [0] (160), a required
 * algorithm identifier and an octet-string payload, all inside an element whose tag the caller
 * passes; RecipientInfoChoice uses 163. The optional identifier is detected on decode by peeking
 * for 160 and is written only when OptionalAlgorithm is non-null. ReadWithTag and WriteWithTag are
 * both given 160, so the same tag is used in both directions.
 */
using System;

namespace Sftp
{
    internal class VersionedEnvelope
    {
        public void DecodeTagged(AsnReader reader, int tag)
        {
            reader.BeginElement(tag);
            this.Version = reader.ReadInt32();
            if (reader.PeekTag() == 160)
            {
                this.OptionalAlgorithm = new AlgorithmIdentifier();
                this.OptionalAlgorithm.ReadWithTag(reader, 160);
            }
            this.Algorithm.ReadFrom(reader);
            this.Payload = reader.ReadOctetString();
            reader.FinishElement();
        }

        public void EncodeTagged(AsnWriter writer, int tag)
        {
            writer.BeginElement(tag);
            writer.WriteInt32(this.Version);
            if (this.OptionalAlgorithm != null)
            {
                this.OptionalAlgorithm.WriteWithTag(writer, 160);
            }
            this.Algorithm.WriteTo(writer);
            writer.WriteOctetString(this.Payload);
            writer.EndElement();
        }

        public int Version;
        public AlgorithmIdentifier OptionalAlgorithm;
        public AlgorithmIdentifier Algorithm = new AlgorithmIdentifier();
        public byte[] Payload = ConnectionDefaults.NoBytes;
    }
}
