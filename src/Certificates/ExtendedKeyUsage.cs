/*
 * Holds a SEQUENCE of object identifiers. Decoding creates each member as an Asn1ObjectIdentifier.
 * Writing checks every member's type, encodes the members in order into a local buffer, then tags
 * it 0x30. A member of any other type throws before anything reaches the output buffer.
 */
using System;
using FileSystem;

namespace Certificates {
    internal class ExtendedKeyUsage : Asn1Constructed {
        public ExtendedKeyUsage() {
            Tag = 0x30; // Sequence+constructed(16)
        }

        public override void WriteTo(AsnBuffer output) {
            AsnBuffer buffer = new AsnBuffer();
            for (int i = 0; i < Elements.Count; i++) {
                if (!(Elements[i] is Asn1ObjectIdentifier)) {
                    throw new CngException(222, "Type validation error in ExtKeyUsage.");
                }
                ((Asn1ObjectIdentifier)Elements[i]).WriteTo(buffer);
            }
            buffer.SetTag2(Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override Asn1Element CreateNextElement() {
            return new Asn1ObjectIdentifier();
        }
    }
}
