/*
 * Holds a SEQUENCE of Extension members. Decoding creates each member as a new Extension. Writing
 * type-checks every member, encodes them in order into a local buffer and tags it 0x30. A member
 * of another type throws before the output buffer is written.
 */
using System;
using FileSystem;

namespace Certificates {
    internal class Extensions : Asn1Constructed {
        public Extensions() {
            Tag = 48; // Sequence+constructed(16)
        }

        public override void WriteTo(AsnBuffer output) {
            AsnBuffer buffer = new AsnBuffer();
            for (int i = 0; i < Elements.Count; i++) {
                if (!(Elements[i] is Extension)) {
                    throw new CngException(222, "Type validation error in Extensions.");
                }
                ((Extension)Elements[i]).WriteTo(buffer);
            }
            buffer.SetTag2(Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override Asn1Element CreateNextElement() {
            return new Extension();
        }
    }
}
