/*
 * Holds a SET (tag 0x31) of SignerInfo members. Decoding creates each new member as a SignerInfo.
 * Writing type-checks every member, writes the members in order into a local buffer and tags it,
 * throwing before any output on a member of another type.
 */
using FileSystem;

namespace Certificates {
    internal class SignerInfos : Asn1Constructed {
        public SignerInfos() {
            Tag = 0x31; // Set+constructed(17)
        }

        public override void WriteTo(AsnBuffer e) {
            AsnBuffer buffer = new AsnBuffer();
            for (int i = 0; i < Elements.Count; i++) {
                if (!(Elements[i] is SignerInfo)) {
                    throw new CngException(222, "Type validation error in SignerInfos.");
                }
                ((SignerInfo)Elements[i]).WriteTo(buffer);
            }
            buffer.SetTag2(Tag);
            e.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override Asn1Element CreateNextElement() {
            return new SignerInfo();
        }
    }
}
