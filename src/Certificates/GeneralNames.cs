/*
 * Holds a SEQUENCE of GeneralName members. Decoding creates each member as a GeneralName. Writing
 * type-checks each member, writes the members in order into a local buffer and tags it 0x30. A
 * wrong member type throws before the output buffer receives anything.
 */
using System;
using FileSystem;

namespace Certificates {
    internal class GeneralNames : Asn1Constructed {

        public GeneralNames() {
            Tag = 0x30; // Sequence+constructed(16)
        }

        public override void WriteTo(AsnBuffer e) {
            AsnBuffer buffer = new AsnBuffer();
            for (int i = 0; i < Elements.Count; i++) {
                if (!(Elements[i] is GeneralName)) {
                    throw new CngException(222, "Type validation error in Extensions.");
                }
                ((GeneralName)Elements[i]).WriteTo(buffer);
            }
            buffer.SetTag2(Tag);
            e.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override Asn1Element CreateNextElement() {
            return new GeneralName();
        }
    }
}
