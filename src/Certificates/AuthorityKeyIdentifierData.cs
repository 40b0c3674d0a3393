using FileSystem;

namespace Certificates {
    /// <summary>
    /// Sequence of an integer, an optional list of strings joined with CRLF, and an optional bit
    /// string.
    /// </summary>
    internal class AuthorityKeyIdentifierData : Asn1Element {
        internal string KeyIdentifierValue;
        internal Asn1BitString Name;
        internal Asn1Integer Serial = new Asn1Integer();

        public AuthorityKeyIdentifierData() {
            Tag = 0x30; // Sequence+constructed(16)
        }

        /// <summary>
        /// Optional parts are detected only from whether data remains, not from their tags.
        /// </summary>
        protected internal override int DecodeContent(byte[] e, int offset) {
            offset = Serial.Decode(e, offset);
            if (HasMoreData(e, offset)) {
                KeyIdentifierList keyIds = new KeyIdentifierList();
                offset = keyIds.Decode(e, offset);
                KeyIdentifierValue = keyIds.JoinAsString("\r\n");
            }
            if (HasMoreData(e, offset)) {
                Name = new Asn1BitString();
                offset = Name.Decode(e, offset);
            }
            offset = DecodeEndOfContents(e, offset);
            return offset;
        }
    }
}
