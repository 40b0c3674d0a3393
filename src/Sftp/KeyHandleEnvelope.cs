/*
 * Reads and writes a version, a KeyHandle, an algorithm identifier and an octet-string payload
 * inside one element whose tag the caller passes; RecipientInfoChoice uses 162. All four parts are
 * required. Version starts at 4 for newly built instances, and Decode overwrites it with the
 * stored value.
 */
using System;

namespace Sftp
{
    internal class KeyHandleEnvelope
    {
        public void DecodeTagged(AsnReader reader, int tag)
        {
            reader.BeginElement(tag);
            this.Version = reader.ReadInt32();
            this.Handle.Decode(reader);
            this.Algorithm.ReadFrom(reader);
            this.Payload = reader.ReadOctetString();
            reader.FinishElement();
        }

        public void EncodeTagged(AsnWriter writer, int tag)
        {
            writer.BeginElement(tag);
            writer.WriteInt32(this.Version);
            this.Handle.Encode(writer);
            this.Algorithm.WriteTo(writer);
            writer.WriteOctetString(this.Payload);
            writer.EndElement();
        }

        public int Version = 4;
        public KeyHandle Handle = new KeyHandle();
        public AlgorithmIdentifier Algorithm = new AlgorithmIdentifier();
        public byte[] Payload = ConnectionDefaults.NoBytes;
    }
}
