/*
 * Reads and writes a sequence of up to three optional integers: Level as a plain INTEGER (2),
 * Limit under primitive [0] (128) and Span under primitive [1] (129). Decode accepts them only in
 * that order. Encode treats zero or a negative value as absent, so a decoded 0 is dropped. Because
 * the fields default to 0, a new instance encodes as an empty sequence.
 */
using System;

namespace Sftp
{
    internal class SignerOptions
    {
        public void Decode(AsnReader reader)
        {
            reader.BeginSequence();
            if (reader.HasMoreChildren() && reader.PeekTag() == 2)
            {
                this.Level = reader.ReadInt32();
            }
            if (reader.HasMoreChildren() && reader.PeekTag() == 128)
            {
                this.Limit = reader.ReadInt32();
            }
            if (reader.HasMoreChildren() && reader.PeekTag() == 129)
            {
                this.Span = reader.ReadInt32();
            }
            reader.EndSequence();
        }

        public void Encode(AsnWriter writer)
        {
            writer.BeginSequence();
            if (this.Level > 0)
            {
                writer.WriteInt32(this.Level);
            }
            if (this.Limit > 0)
            {
                writer.WriteTaggedInt32(128, this.Limit);
            }
            if (this.Span > 0)
            {
                writer.WriteTaggedInt32(129, this.Span);
            }
            writer.EndSequence();
        }

        public int Level;
        public int Limit;
        public int Span;
    }
}
