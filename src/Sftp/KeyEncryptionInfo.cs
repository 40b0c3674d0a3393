/*
 * Handles a sequence of version, a recipient identifier choice, an encryption algorithm and an
 * encrypted payload, all required and always in that order. RecipientInfoChoice selects this form
 * when the element is a plain sequence (48). The OctetChoice field decides between a [0] byte
 * identifier and an issuer-and-serial structure.
 */
using System;

namespace Sftp
{
    internal class KeyEncryptionInfo
    {
        public void Decode(AsnReader reader)
        {
            reader.BeginSequence();
            this.Version = reader.ReadInt32();
            this.Choice.Decode(reader);
            this.Algorithm.ReadFrom(reader);
            this.Payload = reader.ReadValueBytes();
            reader.EndSequence();
        }

        public void Encode(AsnWriter writer)
        {
            writer.BeginSequence();
            writer.WriteInt32(this.Version);
            this.Choice.Encode(writer);
            this.Algorithm.WriteTo(writer);
            writer.WriteOctetString(this.Payload);
            writer.EndSequence();
        }

        public int Version;
        public OctetChoice Choice = new OctetChoice();
        public AlgorithmIdentifier Algorithm = new AlgorithmIdentifier();
        public byte[] Payload = ConnectionDefaults.NoBytes;
    }
}
