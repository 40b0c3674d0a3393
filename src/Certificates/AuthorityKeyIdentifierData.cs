/*
 * Decodes a SEQUENCE whose parts are read in a fixed order. First comes an integer. If content
 * remains, a list of UTF-8 strings follows, joined with CRLF into KeyIdentifierValue. If content
 * still remains, a bit string follows.
 */
using FileSystem;

namespace Certificates {
    internal class AuthorityKeyIdentifierData : Asn1Element {
        internal string KeyIdentifierValue;
        internal Asn1BitString Name;
        internal Asn1Integer Serial = new Asn1Integer();

        public AuthorityKeyIdentifierData() {
            Tag = 0x30; // Sequence+constructed(16)
        }

        protected internal override int DecodeContent(byte[] data, int offset) {
            offset = Serial.Decode(data, offset);
            if (HasMoreData(data, offset)) {
                KeyIdentifierList keyIds = new KeyIdentifierList();
                offset = keyIds.Decode(data, offset);
                // Strings "a" and "b" give "a\r\nb", and an empty list gives an empty string.
                KeyIdentifierValue = keyIds.JoinAsString("\r\n");
            }
            if (HasMoreData(data, offset)) {
                Name = new Asn1BitString();
                offset = Name.Decode(data, offset);
            }
            offset = DecodeEndOfContents(data, offset);
            return offset;
        }
    }
}
