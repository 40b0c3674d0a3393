/*
 * Encodes and decodes a SEQUENCE of an integer followed by up to two context-tagged integers: [0]
 * as tag 0x80 and [1] as tag 0x81. Each part is decoded only when the next byte carries its tag,
 * so any of them may be absent. The optional integers are written only when set.
 */
namespace Certificates {
    internal class OptionalAttributes : Asn1Element {
        internal Asn1Integer Optional0;
        internal Asn1Integer Optional1;
        internal Asn1Integer Prefix = new Asn1Integer();

        public OptionalAttributes() {
            Tag = 0x30; // Sequence+constructed(16)
        }

        public override void WriteTo(AsnBuffer output) {
            AsnBuffer buffer = new AsnBuffer();
            Prefix.WriteTo(buffer);
            if (Optional0 != null) {
                // Setting the tag just before writing makes the integer go out as [0] rather than
                // as a plain INTEGER. The same holds for [1] below.
                Optional0.SetTag(0x80);
                Optional0.WriteTo(buffer);
            }
            if (Optional1 != null) {
                Optional1.SetTag(129);
                Optional1.WriteTo(buffer);
            }
            buffer.SetTag2(Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] data, int offset) {
            // Prefix is read only when the first byte is 0x02, the INTEGER tag. Otherwise it keeps
            // its default value.
            if (HasMoreData(data, offset) && ReadByte(data, offset) == 2) {
                offset = Prefix.Decode(data, offset);
            }
            if (HasMoreData(data, offset) && ReadByte(data, offset) == 0x80) {
                Optional0 = new Asn1Integer();
                Optional0.SetTag(0x80);
                offset = Optional0.Decode(data, offset);
            }
            if (HasMoreData(data, offset) && ReadByte(data, offset) == 129) {
                Optional1 = new Asn1Integer();
                Optional1.SetTag(129);
                offset = Optional1.Decode(data, offset);
            }
            offset = DecodeEndOfContents(data, offset);
            return offset;
        }
    }
}
