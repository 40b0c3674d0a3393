/*
 * Holds a SEQUENCE of AttributeSequence members. Decoding creates each new member as an
 * AttributeSequence. Writing type-checks every member, writes the members in order to a local
 * buffer and tags it 0x30, and throws before any output on a member of another type.
 */
using System;
using FileSystem;

namespace Certificates {
    internal class PrivateKeyAttributes : Asn1Constructed {
        public PrivateKeyAttributes() {
            Tag = 48;
        }

        public override void WriteTo(AsnBuffer output) {
            AsnBuffer buffer = new AsnBuffer();
            for (int i = 0; i < Elements.Count; i++) {
                if (!(Elements[i] is AttributeSequence)) {
                    throw new CngException(222, "Type validation error in PrivateKeyAttributes.");
                }
                ((AttributeSequence)Elements[i]).WriteTo(buffer);
            }
            buffer.SetTag2(Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override Asn1Element CreateNextElement() {
            return new AttributeSequence();
        }
    }
}
