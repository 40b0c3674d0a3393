/*
 * Encodes and decodes a SEQUENCE of an object identifier followed by a value wrapped in a 0xA0
 * tag. The identifier picks the inner type used for the wrapped value: a UTF-8 string for the
 * principal-name identifier, an octet string for the second listed identifier, and a generic
 * element otherwise. Each branch returns early if the wrapped value is incomplete.
 */
using System;

namespace Certificates {
    internal class OtherName : Asn1Element {
        internal Asn1ObjectIdentifier ObjectId = new Asn1ObjectIdentifier();
        /// <summary>
        /// GeneralName reads the inner element's content from this wrapper after decoding a
        /// principal name.
        /// </summary>
        internal TaggedAsn1Wrapper Value = new TaggedAsn1Wrapper(160);

        public OtherName() {
            Tag = 48; // Sequence+constructed(16)
        }

        public override void WriteTo(AsnBuffer e) {
            AsnBuffer buffer = new AsnBuffer();
            ObjectId.WriteTo(buffer);
            Value.WriteTo(buffer);
            buffer.SetTag2(Tag);
            e.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] e, int offset) {
            offset = ObjectId.Decode(e, offset);
            if (!ObjectId.IsComplete) {
                return offset;
            }
            if (ObjectId.Oid.Equals("1.3.6.1.4.1.311.20.2.3")) { // User Principal Name
                offset = Value.DecodeWrapped(e, offset, new Asn1Utf8String());
                if (!Value.IsComplete) {
                    return offset;
                }
            }
            else if (ObjectId.Oid.Equals("1.3.6.1.4.1.311.25.1")) {
                offset = Value.DecodeWrapped(e, offset, new Asn1OctetString());
                if (!Value.IsComplete) {
                    return offset;
                }
            }
            else {
                // An unknown identifier gives no type for the value, so it is read as a generic
                // element.
                offset = Value.DecodeWrapped(e, offset, new Asn1Any());
                if (!Value.IsComplete) {
                    return offset;
                }
            }
            offset = DecodeEndOfContents(e, offset);
            return offset;
        }
    }
}
