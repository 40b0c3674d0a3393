/*
 * Declares two bare elements whose only setting is their tag, 0xA0 or 0xA1.
 */
namespace Certificates {
    internal class ContextTag0Value : Asn1Element {
        public ContextTag0Value() {
            Tag = 160;
        }
    }

    internal class ContextTag1Value : Asn1Element {
        public ContextTag1Value() {
            Tag = 161;
        }
    }
}
