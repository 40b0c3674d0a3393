/*
 * Holds a SET (tag 0x31) of AlgorithmIdentifier members. Decoding creates each new member as an
 * AlgorithmIdentifier, and writing encodes every member into one local buffer under the set tag.
 */
using System;
using FileSystem;

namespace Certificates {
    internal class DigestAlgorithmIdentifiers : Asn1Constructed {
        public DigestAlgorithmIdentifiers() {
            Tag = 49; // Set: universal(17) + bit 5 set for constructed object(collection)
        }

        public override void WriteTo(AsnBuffer e) {
            AsnBuffer buffer = new AsnBuffer();
            // A member of any other type throws before the output buffer has been written to.
            for (int i = 0; i < Elements.Count; i++) {
                if (!(Elements[i] is AlgorithmIdentifier)) {
                    throw new CngException(222, "Type validation error in DigestAlgorithmIdentifiers.");
                }
                ((AlgorithmIdentifier)Elements[i]).WriteTo(buffer);
            }
            buffer.SetTag2(Tag);
            e.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override Asn1Element CreateNextElement() {
            return new AlgorithmIdentifier();
        }
    }
}
