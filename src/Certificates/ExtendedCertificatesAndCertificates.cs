/*
 * Holds a SET whose members are decoded as ExtendedCertificateOrCertificate values and written in
 * order into one local buffer under the element's tag. That tag is 0x31 by default, and SignedData
 * replaces it with 0xA0.
 */
using System;
using FileSystem;

namespace Certificates {
    internal class ExtendedCertificatesAndCertificates : Asn1Constructed {

        public ExtendedCertificatesAndCertificates() {
            Tag = 0x31; // Set+constructed(17)
        }

        public override void WriteTo(AsnBuffer e) {
            AsnBuffer buffer = new AsnBuffer();
            for (int i = 0; i < Elements.Count; i++) {
                if (!(Elements[i] is Asn1Element)) {
                    throw new CngException(222, "Type validation error in ExtendedCertificatesAndCertificates.");
                }
                ((ExtendedCertificateOrCertificate)Elements[i]).WriteTo(buffer);
            }
            buffer.SetTag2(Tag);
            e.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override Asn1Element CreateNextElement() {
            return new ExtendedCertificateOrCertificate();
        }
    }
}
