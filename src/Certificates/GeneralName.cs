/*
 * Converts between one tagged name alternative and a text value. Decoding takes the low four bits
 * of the tag byte as the alternative number and reads the body with a matching element type. It
 * then turns the content into textValue: a principal-name other-name becomes text cut at its first
 * zero byte, a four-byte address becomes dotted decimal, and anything else becomes a string of its
 * content. Writing supports only alternatives 1, 2, 6 and 7.
 */
using System;
using FileSystem;

namespace Certificates {
    internal class GeneralName : Asn1Element {
        /// <summary>
        /// Alternative number from the low four bits of the tag. For example, 0x87 gives 7.
        /// </summary>
        internal int tagNumber;
        internal string textValue = "";

        public GeneralName() {
            Tag = 0xa0;
        }

        public override void WriteTo(AsnBuffer e) {
            AsnBuffer buffer = new AsnBuffer();
            buffer.SetTag2(Tag);
            tagNumber = (Tag & 0xF);
            int num = Tag & 0xF;
            switch (num) {
            case 1:
            case 2:
            case 6:
                buffer.WriteRaw(ByteArrayHelper.EncodeString(textValue));
                break;
            case 7:
                string[] array = ByteArrayHelper.Split(textValue, ".");
                if (array.Length != 4) {
                    throw new CngException(textValue + " not supported");
                }
                byte[] array2 = new byte[4];
                array2[0] = (byte)(int.Parse(array[0]) & 0xff);
                array2[1] = (byte)(int.Parse(array[1]) & 0xff);
                array2[2] = (byte)(int.Parse(array[2]) & 0xff);
                array2[3] = (byte)(int.Parse(array[3]) & 0xff);
                buffer.WriteRaw(array2);
                break;
            case 0:
            case 8:
            default:
                throw new CngException("SubjectAltName:" + Tag.ToString() + " not supported.");
            }
            e.WriteEncoded(buffer.FinishEncoding());
        }

        public override int Decode(byte[] e, int offset) {
            if (offset >= e.Length) {
                return offset;
            }
            int start = offset;
            Asn1Element element = null;
            // Only alternatives 0, 1, 2, 6 and 7 can be decoded. Any other low nibble throws.
            int num = ReadByte(e, offset) & 0xf;
            tagNumber = num;
            switch (num) {
            case 0:
                element = new OtherName();
                break;
            case 1:
            case 2:
            case 6:
                element = new Asn1Ia5String();
                break;
            case 7:
                element = new Asn1OctetString();
                break;
            default:
                throw new CngException(446, "Error decoding.");
            }
            // Tag keeps the alternative number with bit 0x80 set, so 7 gives 0x87. The child
            // element is given the exact byte read.
            Tag = num | 128;
            element.SetTag(ReadByte(e, offset));
            offset = element.Decode(e, offset);
            // An incomplete child makes the call return the start offset, so the caller sees no
            // bytes consumed.
            if (!element.IsComplete) {
                return start;
            }
            if (num == 0 && ((OtherName)element).ObjectId.Oid.Equals("1.3.6.1.4.1.311.20.2.3")) {
                byte[] array = ((OtherName)element).Value.WrappedElement.Content;
                int num2 = 0;
                // Scans to the first zero byte or the end. For example, content 'a','b',0,'c'
                // gives length 2 and the text "ab".
                for (num2 = 0; num2 < array.Length && array[num2] != 0; num2++) {
                }
                textValue = ByteArrayHelper.DecodeString(array, 0, num2);
            }
            else if (num == 7) {
                if (element.Content.Length != 4) {
                    throw new CngException(446, "Error decoding.");
                }
                textValue = (element.Content[0] & 0xff).ToString() + "." + (element.Content[1] & 0xff).ToString() + "." + (element.Content[2] & 0xff).ToString() + "." + (element.Content[3] & 0xff).ToString();
            }
            else {
                textValue = ByteArrayHelper.BytesToString(element.Content);
            }
            HeaderLength = element.HeaderLength;
            ContentLength = element.ContentLength;
            offset = DecodeEndOfContents(e, offset);
            return offset;
        }
    }
}
