/*
 * Holds one attribute as an object identifier plus a set of values kept as raw encoded elements,
 * so values of any type are carried through decode and encode unchanged. Decode appends to Values
 * instead of replacing it, so decoding twice into one instance accumulates values.
 */
using System.Collections.Generic;

namespace Sftp
{
    internal class CmsAttribute
    {
        public void Decode(AsnReader reader)
        {
            reader.BeginSequence();
            this.Oid = reader.ReadObjectIdentifier();
            reader.BeginSet();
            while (reader.HasMoreChildren())
            {
                byte[] value = reader.ReadWholeElement();
                this.Values.Add(value);
            }
            reader.EndSet();
            reader.EndSequence();
        }

        public void Encode(AsnWriter writer)
        {
            writer.BeginSequence();
            writer.WriteOid(this.Oid);
            writer.BeginSet();
            for (int i = 0; i < this.Values.Count; i++)
            {
                byte[] value = this.Values[i];
                // Values are written back verbatim, so each entry must already be a complete
                // encoded element.
                writer.WriteRaw(value);
            }
            writer.EndSet();
            writer.EndSequence();
        }
        public override string ToString()
        {
            return Oid;
        }


        public string Oid = "";
        public List<byte[]> Values = new List<byte[]>();
    }
}
