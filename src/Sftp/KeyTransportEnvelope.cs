/*
 * Reads and writes a tagged element holding, in a fixed order, a version, a ValueOrAlgorithm
 * inside explicit [0] (160), ciphertext inside explicit [1] (161), an algorithm identifier, and a
 * sequence of KeyEntry2 items. RecipientInfoChoice uses this element under [1] (161). Every part
 * is required, though the entry sequence may be empty. Version defaults to 3 for new instances.
 */
using System;
using System.Collections.Generic;

namespace Sftp
{
    internal class KeyTransportEnvelope
    {
        public void DecodeTagged(AsnReader reader, int tag)
        {
            reader.BeginElement(tag);
            this.Version = reader.ReadInt32();
            reader.BeginElement(160);
            this.Value.Decode(reader);
            reader.FinishElement();
            reader.BeginElement(161);
            this.Ciphertext = reader.ReadValueBytes();
            reader.FinishElement();
            this.Algorithm.ReadFrom(reader);

            reader.BeginSequence();
            while (reader.HasMoreChildren())
            {
                KeyEntry2 entry = new KeyEntry2();
                entry.Decode(reader);
                this.Entries.Add(entry);
            }
            reader.EndSequence();
            // Closes the outer element that was opened with the caller's tag, after the entry
            // sequence.
            reader.FinishElement();
        }

        public void EncodeTagged(AsnWriter writer, int tag)
        {
            writer.BeginElement(tag);
            writer.WriteInt32(this.Version);
            writer.BeginElement(160);
            this.Value.Encode(writer);
            writer.EndElement();
            writer.BeginElement(161);
            writer.WriteOctetString(this.Ciphertext);
            writer.EndElement();
            this.Algorithm.WriteTo(writer);
            writer.BeginSequence();
            // Entries are written in list order. Decode appends to the list, so decoding twice
            // into one instance doubles it.
            for (int i = 0; i < this.Entries.Count; i++)
            {
                KeyEntry2 entry = this.Entries[i];
                entry.Encode(writer);
            }
            writer.EndSequence();
            writer.EndElement();
        }

        public int Version = 3;
        public ValueOrAlgorithm Value = new ValueOrAlgorithm();
        public AlgorithmIdentifier Algorithm = new AlgorithmIdentifier();
        public List<KeyEntry2> Entries = new List<KeyEntry2>();
        /// <summary>
        /// Ciphertext starts null, unlike the other byte fields, so it has to be assigned before a
        /// built instance is encoded.
        /// </summary>
        public byte[] Ciphertext;
    }
}
