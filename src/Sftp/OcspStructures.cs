/*
 * Models ASN.1 values and OCSP message structures and converts them between DER bytes and objects.
 * The Asn* classes each hold one value. They decode content octets in ReadContent or DecodeValue
 * and encode through a DerStream; AsnConstructed decodes children one at a time and can resume
 * when the data runs out mid-child. The OCSP and X.509 classes move through a shared AsnReader or
 * AsnWriter cursor, so their ReadFrom calls must follow the order the ASN.1 grammar lists the
 * fields, and WriteTo emits them in that same order. Several readers also capture the exact bytes
 * they consumed, and WriteTo replays those bytes instead of re-encoding while they are non-empty.
 */
namespace Sftp {
    #region Using Directives
    using System;
    using System.Text;
    using System.Collections.Generic;
    #endregion

    // NULL (5.2)
    internal class AsnNull : Asn1Value {
        /// <summary>
        /// Tag 5 is the universal NULL tag; Encode hands only the tag to WriteTagOnly because NULL
        /// carries no content.
        /// </summary>
        public AsnNull() { TagValue = 5; }
        public override void Encode(DerStream stream) { stream.WriteTagOnly(TagValue); }
        /// <summary>
        /// A NULL must have zero content octets; anything else is rejected with error 446. No bytes
        /// are consumed, so the offset is returned unchanged.
        /// </summary>
        protected internal override int DecodeValue(byte[] data, int offset) {
            if(ContentLength != 0) throw new CryptoException(446, "Error decoding: malformed NULL.");
            return offset;
        }
    }

    // INTEGER (5.4)
    internal class AsnInteger : Asn1Value {
        /// <summary>
        /// Four octets is the most a 32-bit Value can hold, so ReadContent refuses longer content.
        /// </summary>
        private const int MaxLength = 4;
        internal int Value;
        internal int _0m { get { return Value; } set { Value = value; } }
        public AsnInteger() { TagValue = 2; }
        public override void Encode(DerStream stream) { stream.WriteIntegerWithTag(Value, TagValue); }
        /// <summary>
        /// Rejects content wider than four octets, then folds the octets big-endian, as two's
        /// complement, into Value.
        /// </summary>
        protected internal override void ReadContent() {
            if(ContentLength > MaxLength) throw new CryptoException(446, "Error decoding.");
            // A set top bit in the first octet means a negative number, so Value starts as all
            // ones and the shifts sign-extend; otherwise it starts at zero.
            Value = (ContentOctets[0] & 128) != 0 ? -1 : 0;
            // Example: octets FF 7F give -1, then (-1 << 8) | 255 = -1, then (-1 << 8) | 127 =
            // -129; octets 01 00 give 0, then 1, then 256.
            for(int a = 0; a < ContentLength; ++a) Value = Value << 8 | ContentOctets[a] & 255;
        }
    }

    // INTEGER, kept as raw bytes
    internal class AsnRawInteger : Asn1Value {
        public BigNumber ToBitStringData() { return new BigNumber(1, ContentOctets); }
        /// <summary>
        /// Uses the same INTEGER tag 2 as AsnInteger but keeps the value only as ContentOctets and
        /// encodes them through WriteIntegerBytesWithTag, so this class has no four-octet limit of
        /// its own.
        /// </summary>
        public AsnRawInteger() { TagValue = 2; }
        public override void Encode(DerStream stream) { stream.WriteIntegerBytesWithTag(ContentOctets, TagValue); }
    }

    // OBJECT IDENTIFIER (5.10)
    internal class AsnObjectIdentifier : Asn1Value {
        /// <summary>
        /// Dotted-decimal text of the identifier; ReadContent fills it and Encode hands it to
        /// WriteOidStringWithTag.
        /// </summary>
        internal string Oid;
        internal string _pPA { get { return Oid; } set { Oid = value; } }
        public AsnObjectIdentifier() { TagValue = 6; }
        public override void Encode(DerStream stream) { stream.WriteOidStringWithTag(Oid, TagValue); }
        /// <summary>
        /// Decoding runs in two steps: the content octets are split into numeric subidentifiers,
        /// which are then joined into dotted text.
        /// </summary>
        protected internal override void ReadContent() { Oid = JoinSubidentifiers(DecodeSubidentifiers()); }
        /// <summary>
        /// Reads base-128 subidentifiers: each octet adds its low seven bits, and a set top bit
        /// means another octet follows. Slot 0 of the scratch array stays free so the first encoded
        /// value, which packs the first two arcs, can be split into slots 0 and 1 at the end.
        /// </summary>
        private int[] DecodeSubidentifiers() {
            int value;

            int count = 1;
            // Scratch space for up to 254 decoded values at indexes 1 to 254; index 0 is filled by
            // the final split.
            int[] subidentifiers = new int[255];
            // An identifier needs at least one subidentifier, so empty content is rejected with
            // error 446.
            if(ContentLength == 0) throw new CryptoException(446, "Error decoding.");

            int position = 0;
            int remaining = ContentLength;
            int o;
            while(remaining > 0) {
                value = 0;
                do {
                    o = ContentOctets[position++] & 255;
                    // The mask tests the top seven bits of the 32-bit accumulator. If any of them
                    // is set, the next seven-bit shift would push bits out, so the subidentifier
                    // is rejected.
                    if((value & 4261412864L) != 0) throw new CryptoException(446, "Error decoding: subidentifier too loong.");
                    // -129 clears bit 7, leaving the seven payload bits of the octet.
                    value = (value << 7) + (o & -129);
                    remaining--;
                } while((o & 128) != 0);
                // Stops before writing index 255, which would be past the end of the scratch
                // array.
                if(count == 255) throw new CryptoException(446, "Error decoding: MaxObjID value (" + 255 + ") has been reached.");
                subidentifiers[count++] = value;
            }

            // Trims to the slots actually filled; count includes the reserved slot 0.
            int[] p = new int[count];
            Runtime2.BufferOps.CopyArray(subidentifiers, 0, p, 0, count);

            // The first encoded value holds 40 times the first arc plus the second. Example:
            // content 2A 86 48 decodes to 42 and 840 (86 gives 6, then 6*128+72), and 42 splits
            // into 1 and 2, giving 1.2.840.
            value = p[1];
            p[0] = value / 40;
            p[1] = value % 40;

            return p;
        }
        /// <summary>
        /// Builds the dotted string; a single element produces no separator.
        /// </summary>
        private static string JoinSubidentifiers(int[] subidentifiers) {
            StringBuilder builder = new StringBuilder();

            for(int count = subidentifiers.Length, d = 0; d < count; ++d) {
                // ANDing with 4294967295L widens the int to a long holding its unsigned 32-bit
                // value, so an accumulator with bit 31 set prints as a large positive number
                // rather than a negative one.
                builder.Append(4294967295L & subidentifiers[d]);
                if(d < count - 1) builder.Append('.');
            }

            return builder.ToString();
        }
    }

    // PrintableString
    internal class AsnPrintableString : Asn1Value {
        internal string Text = "";
        /// <summary>
        /// Tag 19 is PrintableString; Encode converts Text with ByteUtil.GetAsciiBytes, and
        /// ReadContent rebuilds Text from the content octets with ByteUtil.DecodeText.
        /// </summary>
        public AsnPrintableString() { TagValue = 19; }
        public AsnPrintableString(string text) {
            TagValue = 19;
            this.Text = text;
        }
        public override void Encode(DerStream stream) { stream.WriteContentWithTag(ByteUtil.GetAsciiBytes(Text), TagValue); }
        protected internal override void ReadContent() { Text = ByteUtil.DecodeText(ContentOctets); }
    }

    // UTCTIME/GENERALIZEDTIME (5.23/5.24)
    internal class AsnUtcTime : Asn1Value
    {
        /// <summary>
        /// Time kept exactly as its encoded text; TagValue records whether it is UTCTime (23) or
        /// GeneralizedTime (24).
        /// </summary>
        internal string TimeText = "";

        public AsnUtcTime() {
            TagValue = 23;
            // Tag checking is turned off so that a value tagged either 23 or 24 is accepted here;
            // ReadContent then copies the decoded tag into TagValue.
            SetCheckTagOnDecode(false);
        }
        public AsnUtcTime(string timeText) {
            TagValue = 23;
            this.TimeText = timeText;
            SetCheckTagOnDecode(false);
        }

        /// <summary>
        /// Sets the text, then picks the tag from its length. The two-digit-year form is 12 digits
        /// plus Z, 13 characters, and gets tag 23; any other length, such as the 15-character
        /// four-digit-year form, gets 24.
        /// </summary>
        public void SetToCurrentTime() {
            TimeText = GetCurrentTimeText();

            if(TimeText.Length == 13)
                TagValue = 23;
            else
                TagValue = 24;
        }

        /// <summary>
        /// Chooses the two-digit-year form while the current UTC year is below 2050, the window
        /// ToFullYearString maps back, and the four-digit-year form from 2050 on. Both strings end
        /// in Z and are formatted with the invariant culture, so the local calendar and digits play
        /// no part.
        /// </summary>
        private static string GetCurrentTimeText() {
            string utcTime, generalizedTime;

            DateTime utcTimeNow = DateTime.UtcNow;
            utcTime = utcTimeNow.ToString("yyMMddHHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "Z";

            DateTime generalizedTimeNow = DateTime.UtcNow;
            generalizedTime = generalizedTimeNow.ToString("yyyyMMddHHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "Z";

            if (DateTime.UtcNow.Year < 2050)
                return utcTime;

            return generalizedTime;
        }


        /// <summary>
        /// Returns the time with a four-digit year and no trailing Z. UTCTime is accepted only in
        /// its 13-character form, and GeneralizedTime text passes through unchanged; any other tag,
        /// or UTCTime of another length, throws.
        /// </summary>
        public string ToFullYearString() {
            string time = "";

            if(TagValue == 23 && TimeText.Length == 13) {
                // UTCTime - YYMMDDHHMMSS + TZD = YYYYMMDDHHMMSSTZD
                // 1950->2049
                string twoDigitYear = ByteUtil.Substring(TimeText, 0, 2);
                // Two-digit years 00 to 49 get the prefix 20 and 50 to 99 get 19, so text starting
                // 49 becomes 2049... and text starting 50 becomes 1950....
                if(int.Parse(twoDigitYear) < 50)
                    time = "20" + TimeText;
                else
                    time = "19" + TimeText;
            }
            else if(TagValue == 24) {
                // GeneralisedTime = YYYYMMDDHHMMSSfffTZD
                time = TimeText;
            }
            else
                throw new CryptoException("Could not parse the ASN.1 Date.");

            // Only text ending in Z goes to ByteUtil.TrimEnd; text with any other ending, for
            // instance a numeric offset, is returned as it is.
            if(!time.EndsWith("Z", StringComparison.Ordinal))
                return time;

            return ByteUtil.TrimEnd(time, new char[] { 'Z' });
        }

        public override void Encode(DerStream stream) { stream.WriteContentWithTag(ByteUtil.GetAsciiBytes(TimeText), TagValue); }
        /// <summary>
        /// Keeps the tag actually decoded, because tag checking was disabled at construction and
        /// either time type may arrive.
        /// </summary>
        protected internal override void ReadContent() {
            TimeText = ByteUtil.DecodeText(ContentOctets);
            TagValue = DecodedTag;
        }
    }

    // OCTET STRING (5.8)
    internal class AsnOctetString : Asn1Value {
        /// <summary>
        /// OCTET STRING with tag 4; the bytes stay in ContentOctets and are written back unchanged.
        /// </summary>
        public AsnOctetString() { TagValue = 4; }
        public AsnOctetString(byte[] content) {
            TagValue = 4;
            ContentOctets = content;
        }
        public override void Encode(DerStream stream) { stream.WriteContentWithTag(ContentOctets, TagValue); }
    }

    // IA5String
    internal class AsnIa5String : AsnOctetString { public AsnIa5String() { TagValue = 22; } }

    // UTF8String (5.18)
    // the character set of UTF-8 is effectively limitless
    internal class AsnUtf8String : Asn1Value
    {
        public AsnUtf8String() {
            TagValue = 12;
        }
        /// <summary>
        /// UTF8String with tag 12; the content is kept as bytes, and no text conversion happens in
        /// this class.
        /// </summary>
        public AsnUtf8String(byte[] content) {
            TagValue = 12;
            ContentOctets = content;
        }

        public override void Encode(DerStream stream) {
            stream.WriteContentWithTag(ContentOctets, TagValue);
        }
    }

    // BIT STRING (5.6)
    internal class AsnBitString : Asn1Value {
        /// <summary>
        /// BIT STRING with tag 3; ContentOctets are handed to WriteBitStringBytes as they are.
        /// </summary>
        public AsnBitString() {
            TagValue = 3;
        }
        public AsnBitString(byte[] content) {
            TagValue = 3;
            ContentOctets = content;
        }

        public override void Encode(DerStream stream) {
            stream.WriteBitStringBytes(ContentOctets, TagValue);
        }
    }

    /**
    * A constructed ASN.1 value (SET) whose children are decoded one by one.
    * Concrete types supply the child instances.
    **/
    internal abstract class AsnConstructed : Asn1Value {
        /// <summary>
        /// Running total of the header plus content sizes of finished children, compared with
        /// ContentLength to detect the end of a definite-length value. It is never reset, so one
        /// instance decodes one value.
        /// </summary>
        private int consumedLength;

        public abstract override void Encode(DerStream p0);
        /// <summary>
        /// Supplies a fresh child each time DecodeValue starts the next element; subclasses decide
        /// its type.
        /// </summary>
        protected internal abstract Asn1Value CreateChild();

        /// <summary>
        /// Children in decode order; the last one may still be incomplete when decoding has paused.
        /// </summary>
        internal Runtime2.ObjectList children = new Runtime2.ObjectList();
        /// <summary>
        /// 49 is the constructed SET tag, universal 17 with the constructed bit added.
        /// </summary>
        public AsnConstructed() { TagValue = 49; }
        public void AddChild(Asn1Value child) { children.Add(child); }
        public int GetChildCount() { return children.Count; }
        public Asn1Value GetChild(int index) { return (Asn1Value)children[index]; }

        /// <summary>
        /// Decodes children until the value is complete. A last child left partial by an earlier
        /// call is resumed; otherwise a new child is created and appended. When a child runs out of
        /// data the method returns at once, leaving the state in place so a later call with more
        /// data carries on.
        /// </summary>
        protected internal override int DecodeValue(byte[] data, int offset) {
            while(!IsComplete) {
                Asn1Value child;

                int childCount = children.Count;
                if(childCount > 0 && !GetChild(childCount - 1).IsComplete) {
                    child = GetChild(childCount - 1);
                }
                else {
                    child = CreateChild();
                    children.Add(child);
                }

                // Child tags are not checked, so any element is accepted as a child; UseDecodedTag
                // then adopts the tag that was actually read.
                child.SetCheckTagOnDecode(false);
                offset = child.Decode(data, offset);
                // The partial child stays last in the list, which is how the next call finds and
                // resumes it.
                if(!child.IsComplete) return offset;

                child.UseDecodedTag();
                // Only a finished child counts toward the length, using its full header plus
                // content size.
                offset = AdvanceLength(child.HeaderLength + child.ContentLength, data, offset);
            }

            return offset;
        }

        /// <summary>
        /// Adds a finished child's size to the total and decides completion. An indefinite-length
        /// value ends at two zero octets, the end-of-contents marker, which the offset is moved
        /// past. A definite-length value ends once the total reaches ContentLength; for example,
        /// ContentLength 10 with children of 4 and 6 bytes completes after the second child.
        /// </summary>
        protected internal int AdvanceLength(int length, byte[] data, int offset) {
            consumedLength += length;
            if(IsIndefinite) {
                // Both zero octets must already be in the buffer; if the data ends before them,
                // the value stays incomplete.
                if(data.Length > offset + 1 && ReadByte(data, offset) == 0 && ReadByte(data, offset + 1) == 0) {
                    IsComplete = true;
                    offset += 2;
                }
            }
            else if(consumedLength >= ContentLength)
                IsComplete = true;
            return offset;
        }
    }

    /**<pre>
    * [0] IMPLICIT SEQUENCE OF requests,
    * [1] IMPLICIT SEQUENCE OF responses,
    * [2] IMPLICIT SEQUENCE OF Extension
    * </pre>
    */
    internal class OcspMessageBody {
        /// <summary>
        /// Each list stays null until its tag is read, so WriteTo can tell an absent part from an
        /// empty one.
        /// </summary>
        public List<SingleRequest> Requests;
        public List<OcspResponse> Responses;
        public List<Extension> Extensions;

        /// <summary>
        /// Reads an outer SEQUENCE of optional context-tagged parts. Tags 160, 161 and 162 are
        /// constructed [0], [1] and [2]; any other tag throws error 446. Each case opens the tagged
        /// element and its inner SEQUENCE, then reads children until none remain.
        /// </summary>
        public void ReadFrom(AsnReader reader) {
            reader.BeginSequence();
            while(reader.HasMoreChildren()) {
                int tag = reader.PeekTag();
                switch(tag) {
                    // [0] requests
                    case 160: {
                            // The list is created only on the first [0], so a repeated [0] appends
                            // to that same list.
                            if(Requests == null) Requests = new List<SingleRequest>();
                            reader.BeginElement(tag);
                            reader.BeginSequence();
                            while(reader.HasMoreChildren()) {
                                SingleRequest request = new SingleRequest();
                                request.ReadFrom(reader);
                                Requests.Add(request);
                            }
                            reader.EndSequence();
                            break;
                        }
                    // [1] responses
                    case 161: {
                            if(Responses == null) Responses = new List<OcspResponse>();
                            reader.BeginElement(tag);
                            reader.BeginSequence();
                            while(reader.HasMoreChildren()) {
                                OcspResponse response = new OcspResponse();
                                response.ReadFrom(reader);
                                Responses.Add(response);
                            }
                            reader.EndSequence();
                            break;
                        }
                    // [2] extensions
                    case 162: {
                            if(Extensions == null) Extensions = new List<Extension>();
                            reader.BeginElement(tag);
                            reader.BeginSequence();
                            while(reader.HasMoreChildren()) {
                                Extension extension = new Extension();
                                extension.ReadFrom(reader);
                                Extensions.Add(extension);
                            }
                            reader.EndSequence();
                            break;
                        }
                    default:
                        throw new CryptoException(446, "Invalid Asn tag.");
                }
                // Closes the tagged element that BeginElement opened inside whichever case ran.
                reader.FinishElement();
            }
            reader.EndSequence();
        }
        /// <summary>
        /// Writes the parts in the fixed order [0], [1], [2], whatever order they were read in. A
        /// null list is skipped, while an empty list still produces a tagged, empty SEQUENCE.
        /// </summary>
        public void WriteTo(AsnWriter writer) {
            writer.BeginSequence();
            // Requests
            if(Requests != null) {
                writer.BeginElement(160);
                writer.BeginSequence();
                for(int b = 0; b < Requests.Count; ++b) {
                    SingleRequest request = Requests[b];
                    request.WriteTo(writer);
                }
                writer.EndSequence();
                writer.EndElement();
            }
            // Responses
            if(Responses != null) {
                writer.BeginElement(161);
                writer.BeginSequence();
                for(int d = 0; d < Responses.Count; ++d) {
                    OcspResponse response = Responses[d];
                    response.WriteTo(writer);
                }
                writer.EndSequence();
                writer.EndElement();
            }
            // Extensions
            if(Extensions != null) {
                writer.BeginElement(162);
                writer.BeginSequence();
                for(int o = 0; o < Extensions.Count; ++o) {
                    Extension p = Extensions[o];
                    p.WriteTo(writer);
                }
                writer.EndSequence();
                writer.EndElement();
            }
            writer.EndSequence();
        }
    }

    internal class SingleRequest {
        /// <summary>
        /// The first component of the sequence is parsed and written as a TbsRequest.
        /// </summary>
        public TbsRequest CertId = new TbsRequest();
        public AlgorithmIdentifier HashAlgorithm = new AlgorithmIdentifier();
        /// <summary>
        /// Read as a BIT STRING and written back as one.
        /// </summary>
        public byte[] IssuerKeyHash = ConnectionDefaults.NoBytes;
        /// <summary>
        /// Exact encoding captured by ReadFrom; while it is non-empty, WriteTo emits it in place of
        /// the fields.
        /// </summary>
        public byte[] RawEncoding = ConnectionDefaults.NoBytes;

        /// <summary>
        /// BeginRawData is opened before the sequence and closed after it, so RawEncoding receives
        /// every byte consumed, header included, alongside the parsed fields.
        /// </summary>
        public void ReadFrom(AsnReader reader) {
            reader.BeginRawData();
            reader.BeginSequence();

            CertId.ReadFrom(reader);

            HashAlgorithm.ReadFrom(reader);

            IssuerKeyHash = reader.ReadBitString();

            reader.EndSequence();

            RawEncoding = reader.EndRawData();
        }
        public void WriteTo(AsnWriter writer) {
            // Replays the captured bytes, so changes made to the fields after a read are not
            // written unless RawEncoding is first set to an empty array.
            if(RawEncoding.Length > 0) {
                writer.WriteRaw(RawEncoding);
                return;
            }

            writer.BeginSequence();
            CertId.WriteTo(writer);
            HashAlgorithm.WriteTo(writer);
            writer.WriteBitString(IssuerKeyHash);
            writer.EndSequence();
        }
    }

    /**
    * <pre>
    * OCSPResponse ::= SEQUENCE {
    *    responseStatus   OCSPResponseStatus,
    *    responseBytes    [0] EXPLICIT ResponseBytes OPTIONAL }
    * </pre>
    */
    internal class OcspResponse {
        /// <summary>
        /// responseStatus code; GetStatusMessage turns it into text.
        /// </summary>
        public int Status;
        public ResponseBytes ResponseBytes;

        /// <summary>
        /// Reads the status, then the optional [0] ResponseBytes when the next tag is 160;
        /// otherwise ResponseBytes stays null. The raw-data bracket stores the whole sequence in
        /// RawEncoding.
        /// </summary>
        public void ReadFrom(AsnReader reader) {
            reader.BeginRawData();
            reader.BeginSequence();
            Status = reader.ReadInteger();

            if (reader.HasMoreChildren()) {
                int tag = reader.PeekTag();
                if (tag == 160) {
                    reader.BeginElement(tag);
                    ResponseBytes = new ResponseBytes();
                    ResponseBytes.ReadFrom(reader);
                    reader.FinishElement();
                }
            }

            reader.EndSequence();
            RawEncoding = reader.EndRawData();
        }
        public void WriteTo(AsnWriter writer) {
            writer.BeginSequence();

            // The status is emitted with WriteEnumerated.
            writer.WriteEnumerated(Status);

            if(ResponseBytes != null) {
                // [0] explicit ResponseBytes.
                writer.BeginElement(160);
                ResponseBytes.WriteTo(writer);
                writer.EndElement();
            }

            writer.EndSequence();
        }

        /// <summary>
        /// A code without a case, such as 7, falls to the default and yields "Unknown response
        /// status: 7".
        /// </summary>
        public string GetStatusMessage() {
            switch(Status) {
                case 0: return "OK";
                case 1: return "Illegal confirmation request";
                case 2: return "Internal error in issuer";
                case 3: return "Try again later";
                case 5: return "Must sign the request";
                case 6: return "Request unauthorized";
                default: return "Unknown response status: " + Status;
            }
        }

        /// <summary>
        /// Bytes of the whole response as consumed by ReadFrom; empty until a read happens.
        /// </summary>
        public byte[] RawEncoding = ConnectionDefaults.NoBytes;
    }

    /**
    * <pre>
    *     Extension  ::=  SEQUENCE  {
    *          extnID      OBJECT IDENTIFIER,
    *          critical    BOOLEAN DEFAULT FALSE,
    *          extnValue   OCTET STRING  }
    * </pre>
    */
    internal class Extension {
        public string ExtensionId = "";
        public byte[] ExtensionValue = ConnectionDefaults.NoBytes;

        /// <summary>
        /// Reads the OID, then takes the next element through ReadWholeElement. WriteTo puts those
        /// bytes back with WriteRaw, so ExtensionValue must stay in the form ReadWholeElement
        /// returns.
        /// </summary>
        public void ReadFrom(AsnReader reader) {
            reader.BeginSequence();
            ExtensionId = reader.ReadObjectIdentifier();
            ExtensionValue = reader.ReadWholeElement();
            reader.EndSequence();
        }

        public void WriteTo(AsnWriter writer) {
            writer.BeginSequence();
            writer.WriteOid(ExtensionId);
            writer.WriteRaw(ExtensionValue);
            writer.EndSequence();
        }
    }

    /**
    * ResponseBytes OID ::= SEQUENCE {
    *    responseType   OBJECT IDENTIFIER,
    *    response       OCTET STRING
    * }
    */
    internal class ResponseBytes {
        public string ResponseTypeOid = "";
        public BasicOcspResponse BasicResponse = new BasicOcspResponse();
        /// <summary>
        /// Read-only aliases of the two fields.
        /// </summary>
        public string ResponseType { get { return ResponseTypeOid; } }
        public BasicOcspResponse Response { get { return BasicResponse; } }

        /// <summary>
        /// Only this response type OID is parsed; ReadFrom throws error 446 for any other.
        /// </summary>
        public const string BasicResponseType = "1.3.6.1.5.5.7.48.1.1";

        public void ReadFrom(AsnReader reader) {
            reader.BeginSequence();
            ResponseTypeOid = reader.ReadObjectIdentifier();
            if(ResponseTypeOid.Equals(BasicResponseType)) {
                // Tag 4 opens the OCTET STRING, and BasicResponse parses the DER carried inside
                // it.
                reader.BeginElement(4);
                BasicResponse.ReadFrom(reader);
                reader.FinishElement();
            }
            else throw new CryptoException(446, "Unsupported OCSP response type: " + ResponseTypeOid);
            reader.EndSequence();
        }
        /// <summary>
        /// Writes BasicResponse inside an OCTET STRING whatever ResponseTypeOid holds.
        /// </summary>
        public void WriteTo(AsnWriter writer) {
            writer.BeginSequence();
            writer.WriteOid(ResponseTypeOid);
            writer.BeginElement(4);
            BasicResponse.WriteTo(writer);
            writer.EndElement();
            writer.EndSequence();
        }
    }

    // OCSP2 STANDARD (Basic OCSP Response Object)
    /**
    * <pre>
    * BasicOCSPResponse ::= SEQUENCE {
    *    tbsResponseData      ResponseData,
    *    signatureAlgorithm   AlgorithmIdentifier,
    *    signature            BIT STRING,
    *    certs                [0] EXPLICIT SEQUENCE OF Certificate OPTIONAL}
    *
    * ResponseData ::= SEQUENCE {
    *    version              [0] EXPLICIT Version DEFAULT v1,
    *    responderID          ResponderID,
    *    producedAt           GeneralizedTime,
    *    responses            SEQUENCE OF SingleResponse,
    *    responseExtensions   [1] EXPLICIT Extensions OPTIONAL }
    *
    * KeyHash ::= OCTET STRING -- SHA-1 hash of responder's public key
    * (excluding the tag and length fields)
    * </pre>
    */
    internal class BasicOcspResponse {
        /// <summary>
        /// ResponseData bytes exactly as read, filled by the inner raw-data bracket in ReadFrom.
        /// </summary>
        public byte[] TbsEncoding;          // encoded tbsResponseData
        /// <summary>
        /// Null unless the optional [0] certificate list was present.
        /// </summary>
        public List<Certificate> Certificates;         // certs

        /// <summary>
        /// Nests two raw-data captures: the inner one records only the ResponseData into
        /// TbsEncoding, and the outer one records the whole BasicOCSPResponse into CachedTbsBytes.
        /// They close in reverse order of opening, inner first.
        /// </summary>
        public void ReadFrom(AsnReader reader) {
            reader.BeginRawData();
            reader.BeginSequence();

            // BasicOCSPResponse: tbsResponseData
            reader.BeginRawData();
            ResponseData.ReadFrom(reader);
            TbsEncoding = reader.EndRawData();

            // BasicOCSPResponse: signatureAlgorithm
            SignatureAlgorithm.ReadFrom(reader);

            // BasicOCSPResponse: signature
            Signature = reader.ReadBitString();

            // Any element after the signature is opened as [0]; the tag 160 is passed to
            // BeginElement rather than peeked first.
            if(reader.HasMoreChildren()) {
                reader.BeginElement(160);
                Certificates = new List<Certificate>();
                reader.BeginSequence();
                while(reader.HasMoreChildren()) {
                    Certificate certificate = new Certificate();
                    certificate.ReadFrom(reader);
                    Certificates.Add(certificate);
                }
                reader.EndSequence();
                reader.FinishElement();
            }
            reader.EndSequence();

            // Receives the bytes of the entire response sequence, from before its header to after
            // the certificates.
            CachedTbsBytes = reader.EndRawData();
        }
        /// <summary>
        /// Replays CachedTbsBytes when it is non-empty, so field edits after a read are not written
        /// until that array is emptied.
        /// </summary>
        public void WriteTo(AsnWriter writer) {
            if(CachedTbsBytes.Length > 0) {
                writer.WriteRaw(CachedTbsBytes);
                return;
            }

            writer.BeginSequence();

            ResponseData.WriteTo(writer);
            SignatureAlgorithm.WriteTo(writer);
            writer.WriteBitString(Signature);

            if(Certificates != null) {
                writer.BeginElement(160);
                writer.BeginSequence();
                for(int b = 0; b < Certificates.Count; ++b) {
                    Certificate certificate = Certificates[b];
                    certificate.WriteTo(writer);
                }
                writer.EndSequence();
                writer.EndElement();
            }

            writer.EndSequence();
        }

        /// <summary>
        /// These initialisers run at construction like any field initialiser, so ReadFrom and
        /// WriteTo can use the objects even though they are declared below the methods.
        /// </summary>
        public ResponseData ResponseData = new ResponseData();
        public AlgorithmIdentifier SignatureAlgorithm = new AlgorithmIdentifier();
        public byte[] Signature = ConnectionDefaults.NoBytes;
        public byte[] CachedTbsBytes = ConnectionDefaults.NoBytes;
    }

    /**
    * <pre>
    * ResponseData ::= SEQUENCE {
    *    version              [0] EXPLICIT Version DEFAULT v1,
    *    responderID          ResponderID,
    *    producedAt           GeneralizedTime,
    *    responses            SEQUENCE OF SingleResponse,
    *    responseExtensions   [1] EXPLICIT Extensions OPTIONAL }
    *
    * Version ::= INTEGER { v1(0) }
    *
    * ResponderID ::= CHOICE {
    *    byName   [1] Name,
    *    byKey    [2] KeyHash }
    *
    * KeyHash ::= OCTET STRING -- SHA-1 hash of responder's public key
    *
    * (excluding the tag and length fields)
    *
    * SingleResponse ::= SEQUENCE {
    *    certID                       CertID,
    *    certStatus                   CertStatus,
    *    thisUpdate                   GeneralizedTime,
    *    nextUpdate         [0]       EXPLICIT GeneralizedTime OPTIONAL,
    *    singleExtensions   [1]       EXPLICIT Extensions OPTIONAL }
    *
    * CertStatus ::= CHOICE {
    *    good        [0]     IMPLICIT NULL,
    *    revoked     [1]     IMPLICIT RevokedInfo,
    *    unknown     [2]     IMPLICIT UnknownInfo }
    * </pre>
    */
    internal class ResponseData {
        /// <summary>
        /// 0 means v1; ReadFrom sets 0 when the [0] version is absent, and WriteTo omits it when it
        /// is 0.
        /// </summary>
        public int Version = 0;
        /// <summary>
        /// ResponderName and ResponderKeyHash hold the ResponderID choice; ReadFrom sets just one
        /// of them or throws.
        /// </summary>
        public X509Name ResponderName = null;
        public byte[] ResponderKeyHash = null;
        public string ProducedAt = "";            // GeneralizedTime
        public List<SingleResponse> Responses = new List<SingleResponse>();   // SEQUENCE of SingleResponse
        public List<Extension2> ResponseExtensions = null;
        public List<Extension2> Extensions { get { return ResponseExtensions; } }

        /// <summary>
        /// Reads the fields in grammar order and peeks tags to tell the optional and choice fields
        /// apart. After the optional version the tag is peeked again, so the ResponderID test sees
        /// the element that follows.
        /// </summary>
        public void ReadFrom(AsnReader reader) {
            reader.BeginSequence();

            int tag = reader.PeekTag();
            // 160 is [0] EXPLICIT, so the integer sits inside a wrapper that BeginElement opens
            // and FinishElement closes.
            if(tag == 160) {
                // Version : INTEGER value of 0 <=> v1
                reader.BeginElement(tag);
                Version = reader.ReadInt32();
                reader.FinishElement();

                tag = reader.PeekTag();
            }
            else Version = 0;

            // ResponderID
            if(tag == 161) {
                // Name
                reader.BeginElement(tag);
                // Tag 161 selects byName, parsed as an X509Name inside the explicit wrapper; a tag
                // other than 161 or 162 throws error 446.
                ResponderName = new X509Name();
                ResponderName.ReadFrom(reader);
                reader.FinishElement();
            }
            else if(tag == 162) {
                // KeyHash
                reader.BeginElement(tag);
                // Tag 162 selects byKey; the bytes from ReadValueBytes are stored and later
                // written back with WriteOctetString inside the same tag.
                ResponderKeyHash = reader.ReadValueBytes();
                reader.FinishElement();
            }
            else throw new CryptoException(446, "Unsupported ResponderID type: " + tag);

            ProducedAt = reader.ReadGeneralizedTimeString();

            reader.BeginSequence();
            // SingleResponse: one per certificate whose status is reported
            while(reader.HasMoreChildren()) {
                SingleResponse response = new SingleResponse();
                response.ReadFrom(reader);
                Responses.Add(response);
            }
            reader.EndSequence();

            // The optional responseExtensions are [1] EXPLICIT, tag 161; a trailing element with
            // another tag is not read here.
            if(reader.HasMoreChildren()) {
                tag = reader.PeekTag();
                if(tag == 161) {
                    ResponseExtensions = new List<Extension2>();
                    reader.BeginElement(tag);
                    Extension2.ReadExtensions(reader, ResponseExtensions);
                    reader.FinishElement();
                }
            }

            reader.EndSequence();
        }
        public void WriteTo(AsnWriter writer) {
            writer.BeginSequence();

            // Version 0 is the default and is left out, matching the DER rule that default values
            // are omitted.
            if(Version != 0) {
                writer.BeginElement(160);
                writer.WriteInt32(Version);
                writer.EndElement();
            }
            // When both responder fields are set the name is written; the key hash is used only
            // when the name is null.
            if(ResponderName != null) {
                // Name
                writer.BeginElement(161);
                ResponderName.WriteTo(writer);
                writer.EndElement();
            }
            else if(ResponderKeyHash != null) {
                writer.BeginElement(162);
                writer.WriteOctetString(ResponderKeyHash);
                writer.EndElement();
            }

            writer.WriteGeneralizedTime(ProducedAt);

            writer.BeginSequence();
            for(int b = 0; b < Responses.Count; ++b) {
                SingleResponse response = Responses[b];
                response.WriteTo(writer);
            }
            writer.EndSequence();

            if(ResponseExtensions != null) {
                writer.BeginElement(161);
                Extension2.WriteExtensions(ResponseExtensions, writer);
                writer.EndElement();
            }

            writer.EndSequence();
        }
    }

    /**
    * <pre>
    * SingleResponse ::= SEQUENCE {
    *    certID                       CertID,
    *    certStatus                   CertStatus,
    *    thisUpdate                   GeneralizedTime,
    *    nextUpdate         [0]       EXPLICIT GeneralizedTime OPTIONAL,
    *    singleExtensions   [1]       EXPLICIT Extensions OPTIONAL }
    *
    * CertStatus ::= CHOICE {
    *    good        [0]     IMPLICIT NULL,
    *    revoked     [1]     IMPLICIT RevokedInfo,
    *    unknown     [2]     IMPLICIT UnknownInfo }
    * </pre>
    */
    internal class SingleResponse {
        //  CertStatus
        public const int StatusGood = 0;
        public const int StatusRevoked = 1;
        public const int StatusUnknown = 2;

        // CRLReason
        public const int ReasonUnspecified = 0;
        public const int ReasonKeyCompromise = 1;
        public const int ReasonCaCompromise = 2;
        public const int ReasonAffiliationChanged = 3;
        public const int ReasonSuperseded = 4;
        public const int ReasonCessationOfOperation = 5;
        public const int ReasonCertificateHold = 6;
        /// <summary>
        /// No constant is defined for 7; the codes go from 6 to 8.
        /// </summary>
        public const int ReasonRemoveFromCrl = 8;
        public const int ReasonPrivilegeWithdrawn = 9;
        public const int ReasonAaCompromise = 10;

        public int StatusType;                      // either good(0), revoked(1) or, unknown(2) - CertStatus 
        public string NextUpdate = null;                 // OPTIONAL [0] EXPLICIT GeneralizedTime
        public List<Extension2> Extensions = null;         // OPTIONAL [1] EXPLICIT Extensions
        public RevokedInfo RevokedDetails = null;             // only if we have StatusType == 1
        public CertificateId CertId = new CertificateId();      // CertID
        public string ThisUpdate = "";               // GeneralizedTime

        /// <summary>
        /// Parses one SingleResponse in grammar order; StatusType, plus RevokedDetails for revoked
        /// entries, records the CertStatus choice.
        /// </summary>
        public void ReadFrom(AsnReader reader) {
            reader.BeginSequence();

            // CertID
            CertId.ReadFrom(reader);

            // CertStatus
            int tag = reader.PeekTag();
            // The tags are context-specific: 128 is primitive [0] (good, implicit NULL), 161 is
            // constructed [1] (revoked, implicit RevokedInfo) and 130 is primitive [2] (unknown).
            // The empty good and unknown elements are opened and closed just to step past them.
            if(tag == 128) {
                reader.BeginElement(tag);
                reader.FinishElement();
                StatusType = StatusGood;
            }
            else if(tag == 161) {
                StatusType = StatusRevoked;
                RevokedDetails = new RevokedInfo();
                // RevokedInfo opens tag 161 itself and reads the implicit SEQUENCE contents under
                // the context tag.
                RevokedDetails.ReadFrom(reader, tag);
            }
            else if(tag == 130) {
                reader.BeginElement(tag);
                reader.FinishElement();
                StatusType = StatusUnknown;
            }
            else throw new CryptoException(446, "Unsupported CertStatus type " + tag);

            // Valid; lifetime value in GeneralizedTime; Parsed as string in temporary format
            ThisUpdate = reader.ReadGeneralizedTimeString();

            // nextUpdate and singleExtensions are both optional, and tag keeps the last peeked
            // value. After a consumed [0] with nothing following, tag still holds 160, so the [1]
            // test fails.
            if(reader.HasMoreChildren()) {
                tag = reader.PeekTag();
                // nextUpdate
                if(tag == 160) {
                    reader.BeginElement(tag);
                    NextUpdate = reader.ReadGeneralizedTimeString();
                    reader.FinishElement();
                }

                if(reader.HasMoreChildren())
                    tag = reader.PeekTag();
                if(tag == 161) {
                    reader.BeginElement(tag);
                    Extensions = new List<Extension2>();
                    Extension2.ReadExtensions(reader, Extensions);
                    reader.FinishElement();
                }
            }
            reader.EndSequence();
        }
        /// <summary>
        /// Writes the fields in the same order. The CertStatus branch follows StatusType; a revoked
        /// status without RevokedDetails throws error 445, and an unlisted status throws as well.
        /// </summary>
        public void WriteTo(AsnWriter writer) {
            writer.BeginSequence();

            // CertID
            CertId.WriteTo(writer);

            if(StatusType == StatusGood) {
                // ASN.Implicit/null CertStatus ::= NULL
                writer.BeginElement(128);
                writer.EndElement();
            }
            else if(StatusType == StatusRevoked) {
                if(RevokedDetails == null) throw new CryptoException(445, "RevokedInfo must be specified.");
                // CertStatus
                RevokedDetails.WriteTagged(writer, 161);
            }
            else if(StatusType == StatusUnknown) {
                // CertStatus ::= unknown ASN.1/NULL
                AsnWriter c = writer;
                // 130 is primitive [2], the unknown choice of CertStatus.
                int tag = 130;
                // This writes empty content for the unknown status, as the good status is
                // written with empty content.
                byte[] content = new byte[0x0];
                c.WriteElement(tag, content);
            }
            else throw new CryptoException(445, "Unsupported CertStatus " + StatusType);

            // Valid; lifetime value in GeneralizedTime; Unparsed as string in temporary format
            writer.WriteGeneralizedTime(ThisUpdate);

            if(NextUpdate != null) {
                writer.BeginElement(160);
                writer.WriteGeneralizedTime(NextUpdate);
                writer.EndElement();
            }

            if(Extensions != null) {
                writer.BeginElement(161);
                Extension2.WriteExtensions(Extensions, writer);
                writer.EndElement();
            }

            writer.EndSequence();
        }
    }

    /**
    * <pre>
    * RevokedInfo ::= SEQUENCE {
    *    revocationTime     GeneralizedTime,
    *    revocationReason   [0] EXPLICIT CRLReason OPTIONAL }
    * </pre>
    */
    internal class RevokedInfo {
        public string RevocationTime = "";
        /// <summary>
        /// -1 marks an absent revocationReason; WriteTagged writes the [0] reason only for values
        /// of 0 or more.
        /// </summary>
        public int RevocationReason = -1;
        public int Reason { get { return RevocationReason; } }

        /// <summary>
        /// Opens the element under the tag passed in, so one body serves both the implicit [1] form
        /// (161) inside SingleResponse and a plain SEQUENCE (48) via ReadSequence.
        /// </summary>
        public void ReadFrom(AsnReader reader, int tag) {
            reader.BeginElement(tag);
            RevocationTime = reader.ReadGeneralizedTimeString();
            if(reader.HasMoreChildren()) {
                reader.BeginElement(160);
                // Read here with ReadInteger, while WriteTagged emits the reason with
                // WriteEnumerated.
                RevocationReason = reader.ReadInteger();
                reader.FinishElement();
            }
            reader.FinishElement();
        }
        public void ReadSequence(AsnReader reader) { ReadFrom(reader, 48); }
        public void WriteSequence(AsnWriter writer) { WriteTagged(writer, 48); }
        public void WriteTagged(AsnWriter writer, int tag) {
            writer.BeginElement(tag);
            writer.WriteGeneralizedTime(RevocationTime);
            if(RevocationReason >= 0) {
                writer.BeginElement(160);
                writer.WriteEnumerated(RevocationReason);
                writer.EndElement();
            }
            writer.EndElement();
        }
    }

    /**
    * <pre>
    * CertID          ::=     SEQUENCE {
    *      hashAlgorithm       AlgorithmIdentifier,
    *      issuerNameHash      OCTET STRING, -- Hash of Issuer's DN
    *      issuerKeyHash       OCTET STRING, -- Hash of Issuer's public key
    *      serialNumber        CertificateSerialNumber }
    *
    * AlgorithmIdentifier  ::=  SEQUENCE  {
    *      algorithm               OBJECT IDENTIFIER,
    *      parameters              ANY DEFINED BY algorithm OPTIONAL  }
    *                              -- contains a value of the type
    *                              -- registered for use with the
    *                              -- algorithm object identifier value
    * </pre>
    */
    internal class CertificateId {
        public AlgorithmIdentifier HashAlgorithm = new AlgorithmIdentifier();      // AlgorithmIdentifier

        public byte[] IssuerNameHash = ConnectionDefaults.NoBytes;     // Hash of Issuer's DN
        public byte[] IssuerKeyHash = ConnectionDefaults.NoBytes;     // Hash of Issuer's public key
        public byte[] SerialNumber = ConnectionDefaults.NoBytes;     // Certificate Serial Number

        /// <summary>
        /// Reads the four CertID fields in order; the two hashes and the serial number are kept as
        /// the bytes ReadValueBytes returns.
        /// </summary>
        public void ReadFrom(AsnReader reader) {
            reader.BeginSequence();

            HashAlgorithm.ReadFrom(reader);

            IssuerNameHash = reader.ReadValueBytes();
            IssuerKeyHash = reader.ReadValueBytes();
            SerialNumber = reader.ReadValueBytes();

            reader.EndSequence();
        }
        public void WriteTo(AsnWriter writer) {
            writer.BeginSequence();

            HashAlgorithm.WriteTo(writer);

            writer.WriteOctetString(IssuerNameHash);
            writer.WriteOctetString(IssuerKeyHash);

            // The serial number is written as INTEGER bytes, while the two hashes go out as OCTET
            // STRINGs.
            writer.WriteIntegerBytes(SerialNumber);

            writer.EndSequence();
        }
    }

    /**
    * <pre>
    * SEQUENCE {
    *    version              INTEGER OPTIONAL,
    *    signatureAlgorithm   AlgorithmIdentifier,
    *    requestorName        Name,
    *    time                 UTCTime/GeneralizedTime,
    *    validity             UTCTime/GeneralizedTime OPTIONAL,
    *    requests             SEQUENCE OF ... OPTIONAL,
    *    extensions           [0] EXPLICIT Extensions OPTIONAL }
    * </pre>
    */
    internal class TbsRequest {
        /// <summary>
        /// -1 means no version was present; WriteTo writes only values of 0 or more.
        /// </summary>
        public int Version = -1;                      // INTEGER value of 0

        public AlgorithmIdentifier SignatureAlgorithm = new AlgorithmIdentifier();             // AlgorithmIdentifier
        public X509Name RequestorName = new X509Name();                // x500.Name

        public TimeStamp RequestorTime = new TimeStamp();               // UTCTime/GeneralizedTime
        public TimeStamp ValidityTime;                   // UTCTime/GeneralizedTime

        public List<ExtensionContainer> Requests;              // SEQUENCE OF entries
        public List<Extension2> ExtensionList;               // Extensions with an explicit tag of [0]

        /// <summary>
        /// Reads the required algorithm, name and time, then optional parts picked by the peeked
        /// tag. The version is read only when the first tag is 2 (INTEGER), validity when the tag
        /// is 23 or 24, requests when it is 48 (SEQUENCE), and extensions when it is 160 ([0]).
        /// </summary>
        public void ReadFrom(AsnReader reader) {
            reader.BeginSequence();

            // INTEGER
            int tag = reader.PeekTag();
            if(tag == 2)
                Version = reader.ReadInt32();

            SignatureAlgorithm.ReadFrom(reader);
            RequestorName.ReadFrom(reader);

            RequestorTime = reader.ReadTimeValue();

            // Each later optional part is tested only while children remain; an element whose tag
            // matches none of the tests is not consumed.
            if(reader.HasMoreChildren()) {
                tag = reader.PeekTag();
                // UTCTime/GeneralizedTime
                if(tag == 23 || tag == 24)
                    ValidityTime = reader.ReadTimeValue();

                if(reader.HasMoreChildren()) {
                    tag = reader.PeekTag();
                    // SEQUENCE
                    if(tag == 48) {
                        Requests = new List<ExtensionContainer>();
                        reader.BeginSequence();
                        while(reader.HasMoreChildren()) {
                            ExtensionContainer request = new ExtensionContainer();
                            request.ReadFrom(reader);
                            Requests.Add(request);
                        }
                        reader.EndSequence();
                    }

                    if(reader.HasMoreChildren()) {
                        tag = reader.PeekTag();
                        if(tag == 160) {
                            reader.BeginElement(tag);
                            ExtensionList = new List<Extension2>();
                            Extension2.ReadExtensions(reader, ExtensionList);
                            reader.FinishElement();
                        }
                    }
                }
            }
            reader.EndSequence();
        }
        /// <summary>
        /// Writes the fields in the order ReadFrom expects and leaves out null optional members.
        /// </summary>
        public void WriteTo(AsnWriter writer) {
            writer.BeginSequence();

            if(Version >= 0)
                writer.WriteInt32(Version);

            SignatureAlgorithm.WriteTo(writer);
            RequestorName.WriteTo(writer);

            writer.WriteTimeObject(RequestorTime);
            if(ValidityTime != null)
                writer.WriteTimeObject(ValidityTime);

            if(Requests != null) {
                writer.BeginSequence();
                for(int b = 0; b < Requests.Count; ++b) {
                    ExtensionContainer request = Requests[b];
                    request.WriteTo(writer);
                }
                writer.EndSequence();
            }

            if(ExtensionList != null) {
                writer.BeginElement(160);
                Extension2.WriteExtensions(ExtensionList, writer);
                writer.EndElement();
            }

            writer.EndSequence();
        }
    }

    /**
    * <pre>
    *  AlgorithmIdentifier  ::=  SEQUENCE  {
    *      algorithm               OBJECT IDENTIFIER,
    *      parameters              ANY DEFINED BY algorithm OPTIONAL  }
    *                                 -- contains a value of the type
    *                                 -- registered for use with the
    *                                 -- algorithm object identifier value
    * </pre>
    */
    internal class AlgorithmIdentifier {
        public string AlgorithmOid = "";

        /// <summary>
        /// Null when no parameters were present, an empty array when they were an explicit NULL,
        /// and otherwise the element returned by ReadWholeElement.
        /// </summary>
        public byte[] Parameters; // parameters ANY DEFINED BY algorithm OPTIONAL
        /// <summary>
        /// Set only for the RSASSA-PSS OID, to a TaggedRecord parsed from Parameters.
        /// </summary>
        public object ParsedParameters;

        public void ReadFrom(AsnReader reader) { ReadWithTag(reader, 48); }
        /// <summary>
        /// Opens the element under the tag passed in, so callers can read an implicitly tagged
        /// identifier; ReadFrom passes the SEQUENCE tag 48.
        /// </summary>
        public void ReadWithTag(AsnReader reader, int tag) {
            reader.BeginElement(tag);

            AlgorithmOid = reader.ReadObjectIdentifier();
            if(reader.HasMoreChildren()) {
                if(reader.PeekTag() == 5) {
                    reader.ReadNull();
                    Parameters = ConnectionDefaults.NoBytes;
                }
                else {
                    Parameters = reader.ReadWholeElement();
                    if(AlgorithmOid.Equals("1.2.840.113549.1.1.10")) {

                        TaggedRecord pssParameters = new TaggedRecord();
                        // The parameter bytes are parsed again by a separate AsnReader; the raw
                        // copy stays in Parameters.
                        pssParameters.ReadFrom(new AsnReader(Parameters));

                        ParsedParameters = pssParameters;
                    }
                }
            }
            else Parameters = null;

            reader.FinishElement();
        }

        public void WriteTo(AsnWriter writer) { WriteWithTag(writer, 48); }
        /// <summary>
        /// Writes the OID, then the parameters with the same three-way rule ReadWithTag used: null
        /// writes nothing, an empty array writes NULL, and anything else is written raw.
        /// </summary>
        public void WriteWithTag(AsnWriter writer, int tag) {
            writer.BeginElement(tag);
            writer.WriteOid(AlgorithmOid);

            // For the PSS OID, a set ParsedParameters is re-encoded and overwrites Parameters
            // before writing, so edits must go to ParsedParameters. For other OIDs, Parameters is
            // written unchanged.
            if(ParsedParameters != null) {
                AsnWriter parametersWriter = new AsnWriter();
                if(AlgorithmOid.Equals("1.2.840.113549.1.1.10")) {
                    if(ParsedParameters is TaggedRecord)
                        ((TaggedRecord)ParsedParameters).WriteTo(parametersWriter);
                    Parameters = parametersWriter.GetBytes();
                }
            }

            if(Parameters != null) {
                if(Parameters.Length == 0)
                    writer.WriteNull();
                else
                    writer.WriteRaw(Parameters);
            }

            writer.EndElement();
        }
    }

    /**
    * <pre>
    * Name ::= CHOICE {
    *      RDNSequence }
    *
    * RDNSequence ::= SEQUENCE OF RelativeDistinguishedName
    *
    * RelativeDistinguishedName ::= SET SIZE (1 .. MAX) OF AttributeTypeAndValue
    *
    * AttributeTypeAndValue ::= SEQUENCE {
    *      type     AttributeType,
    *      value    AttributeValue }
    *
    *      AttributeType ::= OBJECT IDENTIFIER
    *
    *      AttributeValue ::= ANY DEFINED BY AttributeType
    * </pre>
    */
    internal class DistinguishedName {
        /// <summary>
        /// RDNs in encoded order; each holds one or more attributes.
        /// </summary>
        public List<RelativeNameSet> NameEntries = new List<RelativeNameSet>();

        public void ReadFrom(AsnReader reader) { ReadWithTag(reader, 48); }
        /// <summary>
        /// Reads RDN sets until the element has no children left; the tag parameter lets callers
        /// read an implicitly tagged name.
        /// </summary>
        public void ReadWithTag(AsnReader reader, int tag) {
            reader.BeginElement(tag);
            while(reader.HasMoreChildren()) {
                RelativeNameSet entry = new RelativeNameSet();
                entry.ReadFrom(reader);
                NameEntries.Add(entry);
            }
            reader.FinishElement();
        }
        public void WriteTo(AsnWriter writer) { WriteWithTag(writer, 48); }
        public void WriteWithTag(AsnWriter writer, int tag) {
            writer.BeginElement(tag);
            for(int c = 0; c < NameEntries.Count; ++c) {
                RelativeNameSet entry = NameEntries[c];
                entry.WriteTo(writer);
            }
            writer.EndElement();
        }
        /// <summary>
        /// Compares names ignoring RDN order. The counts must match, and each RDN here must equal
        /// some RDN of the other name under RelativeNameSet.Equals. The search restarts for every
        /// entry, so one RDN of the other name can satisfy several here.
        /// </summary>
        public override bool Equals(object obj) {
            if(!(obj is DistinguishedName))
                return false;

            DistinguishedName other = (DistinguishedName)obj;

            int count = NameEntries.Count;
            if(other.NameEntries.Count != count)
                return false;

            {
                bool found;
                int e = 0;
                for(; e < count; ++e) {
                    RelativeNameSet o = NameEntries[e];

                    found = false;
                    for(int p = 0; p < count; ++p) {
                        RelativeNameSet s = other.NameEntries[p];
                        if(o.Equals(s)) {
                            found = true;
                            break;
                        }
                    }
                    if(!found)
                        return false;
                }
            }

            return true;
        }
        public override string ToString() { return FormatName(false, false); }
        /// <summary>
        /// Joins the attributes of one RDN as type=value separated by spaces, and joins RDNs with a
        /// comma and space. With reverseOrder each RDN is prepended, so RDNs t1=v1 then t2=v2 give
        /// "t2=v2, t1=v1" instead of "t1=v1, t2=v2".
        /// </summary>
        public string FormatName(bool unknownAsHex, bool reverseOrder) {
            List<RelativeNameSet> entries = NameEntries;
            string result = "";
            for(int e = 0; e < entries.Count; ++e) {
                RelativeNameSet entry = entries[e];
                List<AttributeTypeAndValue> attributes = entry.Attributes;
                string text = "";
                for(int x = 0; x < attributes.Count; ++x) {
                    AttributeTypeAndValue attribute = attributes[x];
                    string type = attribute.TypeOid;
                    string value = "";
                    bool known = false;

                    // A type with a name from LookupOidName is shown by that name; otherwise the
                    // dotted OID text stays.
                    if(Asn1Value.LookupOidName(type) != null) {
                        type = Asn1Value.LookupOidName(type);
                        known = true;
                    }
                    // Only unknown types can be shown as # followed by the hex of RawValue, and
                    // only when unknownAsHex is set; known types always use Value.
                    if(!known && unknownAsHex != false)
                        value = "#" + ByteUtil.BytesToHex(attribute.RawValue);
                    else
                        value = attribute.Value;
                    text = text + (text.Length > 0 ? " " : "") + type + "=" + value;
                }

                if(reverseOrder)
                    result = text + (result.Length > 0 ? ", " : "") + result;
                else
                    result = result + (result.Length > 0 ? ", " : "") + text;
            }
            return result;
        }

        /// <summary>
        /// Parses text of the form key=value, key=value into one RDN per pair, each with a single
        /// attribute whose TypeOid is the key text as written. Spaces are dropped from keys but
        /// kept in values, and double quotes are copied into the value and keep commas from ending
        /// it. Example: "CN=a, O=b" yields keys CN and O with values a and b, because the space
        /// after the comma is read in key mode.
        /// </summary>
        public void ParseName(string name) {
            Runtime2.TextBuilder key = new Runtime2.TextBuilder();
            Runtime2.TextBuilder value = new Runtime2.TextBuilder();
            bool readingKey = true;
            bool inQuotes = false;
            bool o = false;
            for(int p = 0; p < name.Length; ++p) {
                char s = name[p];
                if(readingKey) {
                    if(s == '=')
                        readingKey = false;
                    else if(s != ' ')
                        key.AppendChar(s);
                }
                else {
                    if(inQuotes) {
                        if(s == '"') {
                            inQuotes = false;
                            value.AppendChar(s);
                        }
                        else
                            value.AppendChar(s);
                    }
                    else if(s == '"') {
                        inQuotes = true;
                        value.AppendChar(s);
                    }
                    else if(s == ',') {
                        readingKey = true;
                        // o marks a finished pair; a comma outside quotes sets it, and so does
                        // reaching the last character.
                        o = true;
                    }
                    else
                        value.AppendChar(s);
                    // Reaching the last character while reading a value flushes the final pair; a
                    // trailing key whose '=' never appeared adds nothing.
                    if(p == name.Length - 1)
                        o = true;
                    if(o) {
                        RelativeNameSet x = new RelativeNameSet();
                        AttributeTypeAndValue y = new AttributeTypeAndValue();
                        y.TypeOid = key.ToString();
                        y.Value = value.ToString();
                        x.Attributes.Add(y);
                        NameEntries.Add(x);
                        o = false;
                        // Fresh builders start the next key and value.
                        key = new Runtime2.TextBuilder();
                        value = new Runtime2.TextBuilder();
                    }
                }
            }
        }
        /// <summary>
        /// Parses the text with ParseName and encodes the result as a SEQUENCE with tag 48.
        /// </summary>
        public static byte[] EncodeName(string name) {
            DistinguishedName distinguishedName = new DistinguishedName();
            distinguishedName.ParseName(name);
            AsnWriter writer = new AsnWriter();
            distinguishedName.WriteWithTag(writer, 48);
            return writer.GetBytes();
        }
        /// <summary>
        /// Decodes an encoded name and formats it with FormatName's two options.
        /// </summary>
        public static string DecodeName(byte[] encoded, bool unknownAsHex, bool reverseOrder) {
            DistinguishedName distinguishedName = new DistinguishedName();
            distinguishedName.ReadFrom(new AsnReader(encoded));
            return distinguishedName.FormatName(unknownAsHex, reverseOrder);
        }
    }

    /// <summary>
    /// Adds nothing to DistinguishedName; it is the type the OCSP structures use for names.
    /// </summary>
    internal class X509Name : DistinguishedName {
        public X509Name() : base() {
        }
    }

    /**
    * <pre>
    * RDN ::= SET OF AttributeTypeAndValue
    *
    * AttributeTypeAndValue ::= SEQUENCE {
    *      type     AttributeType,
    *      value    AttributeValue }
    *
    *      AttributeType ::= OBJECT IDENTIFIER
    *
    *      AttributeValue ::= ANY DEFINED BY AttributeType
    * </pre>
    **/
    internal class RelativeNameSet {
        /// <summary>
        /// Attributes of one RDN, in the order they were read or added.
        /// </summary>
        public List<AttributeTypeAndValue> Attributes = new List<AttributeTypeAndValue>();

        public void ReadFrom(AsnReader reader) {
            // SET members are read, and written by WriteTo, in list order; no sorting happens
            // here.
            reader.BeginSet();
            while(reader.HasMoreChildren()) {
                AttributeTypeAndValue attribute = new AttributeTypeAndValue();
                attribute.ReadFrom(reader);
                Attributes.Add(attribute);
            }
            reader.EndSet();
        }
        public void WriteTo(AsnWriter writer) {
            writer.BeginSet();
            for(int b = 0; b < Attributes.Count; ++b) {
                AttributeTypeAndValue attribute = Attributes[b];
                attribute.WriteTo(writer);
            }
            writer.EndSet();
        }
        /// <summary>
        /// Equality Comparer.
        /// </summary>
        /// <remarks>
        /// Determines if two Set instances are the same.
        ///
        /// For two Sets are to be considered equal,
        /// they MUST both be non-null, contain the same number of elements, and ALL
        /// elements of both SETs are in each of the elements of both SETs.
        /// 
        /// Note: Does Not verify ordering.
        /// </remarks>
        public override bool Equals(object obj) {
            if(!(obj is RelativeNameSet))
                return false;

            // The same reference is equal without its contents being compared.
            if(this == obj)
                return true;

            RelativeNameSet other = (RelativeNameSet)obj;

            int count = Attributes.Count;
            if(count != other.Attributes.Count)
                return false;
            {
                bool found;
                int e = 0;
                // A match is searched afresh for each attribute here, so one attribute of the
                // other set may satisfy several of these.
                for(; e < count; ++e) {
                    AttributeTypeAndValue o = Attributes[e];

                    found = false;
                    for(int p = 0; p < count; ++p)
                        if(o.Equals(other.Attributes[p])) {
                            found = true;
                            break;
                        }

                    if(!found)
                        return false;
                }
            }
            return true;
        }
    }
}
