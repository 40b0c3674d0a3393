/*
 * Decodes a CHOICE between a SignerInfo2 (tag 0x30) and an ExtendedCertificate (tag 0xA0). It
 * picks the branch from the first byte and then delegates to it. After each decode call it copies
 * the header length, content length and completion flag from the chosen branch and appends the
 * consumed bytes to rawBuffer. GetEncoded returns those captured bytes once decoding is complete.
 * Writing instead encodes whichever branch is set, and prefers Certificate when both are set.
 */
using FileSystem;

namespace Certificates {
    internal class ExtendedCertificateOrCertificate : Asn1Container {
        public const int ChoiceErrorCode = 226;
        internal SignerInfo2 Certificate;
        internal ExtendedCertificate ExtendedCertificateChoice;
        /// <summary>
        /// Set once the first byte has picked a branch, so later calls keep decoding that same
        /// branch.
        /// </summary>
        private bool choiceResolved;
        internal ByteBuffer rawBuffer = new ByteBuffer(0);

        public ExtendedCertificateOrCertificate() { }

        public override void WriteTo(AsnBuffer e) {
            if (Certificate == null && ExtendedCertificateChoice == null) {
                throw new CngException(ChoiceErrorCode, "None of the choices were specified in ExtendedCertificateOrCertificate.");
            }
            if (Certificate != null) {
                Certificate.WriteTo(e);
                return;
            }
            if (ExtendedCertificateChoice != null) {
                ExtendedCertificateChoice.WriteTo(e);
            }
        }

        public override int Decode(byte[] e, int offset) {
            if (IsComplete) {
                return offset;
            }
            int start = offset;
            if (Certificate != null && Certificate.IsComplete) {
                Certificate = null;
            }
            if (ExtendedCertificateChoice != null && ExtendedCertificateChoice.IsComplete) {
                ExtendedCertificateChoice = null;
            }
            if (!choiceResolved) {
                // With no byte available no branch can be chosen, so the call returns with the
                // choice still open.
                if (offset >= e.Length) {
                    rawBuffer.AppendRange(e, start, offset);
                    return offset;
                }
                if (ReadByte(e, offset) == 160) {
                    ExtendedCertificateChoice = new ExtendedCertificate();
                    choiceResolved = true;
                } else if (ReadByte(e, offset) == 48) {
                    Certificate = new SignerInfo2();
                    choiceResolved = true;
                } else {
                    // Any first byte other than 0xA0 or 0x30 is rejected.
                    throw new CngException(222, "Unrecognized ASN type found in ExtendedCertificateOrCertificate.");
                }
            }
            if (ExtendedCertificateChoice != null) {
                offset = ExtendedCertificateChoice.Decode(e, offset);
                HeaderLength = ExtendedCertificateChoice.HeaderLength;
                ContentLength = ExtendedCertificateChoice.ContentLength;
                IsComplete = ExtendedCertificateChoice.IsComplete;
            } else if (Certificate != null) {
                offset = Certificate.Decode(e, offset);
                HeaderLength = Certificate.HeaderLength;
                ContentLength = Certificate.ContentLength;
                IsComplete = Certificate.IsComplete;
            }
            rawBuffer.AppendRange(e, start, offset);
            return offset;
        }

        public byte[] GetEncoded() {
            // Captured bytes are used only when decoding finished and something was captured.
            // Otherwise the base class's GetBytes produces the result.
            if (IsComplete && rawBuffer.GetLength() > 0) {
                return rawBuffer.ToArray();
            }
            return base.GetBytes();
        }
    }
}
