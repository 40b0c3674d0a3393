namespace Sftp {
    #region Using Directives
    using System;
    using System.Text;
    using System.Collections.Generic;
    #endregion

    // NULL (5.2)
    internal class AsnNull : Asn1Value {
        public AsnNull() { TagValue = 5; }
        public override void Encode(DerStream a) { a.WriteTagOnly(TagValue); }
        protected internal override int DecodeValue(byte[] a, int b) {
            if(ContentLength != 0) throw new CryptoException(446, "Error decoding: malformed NULL.");
            return b;
        }
    }

    // INTEGER (5.4)
    internal class AsnInteger : Asn1Value {
        private const int MaxLength = 4;
        internal int Value;
        internal int _0m { get { return Value; } set { Value = value; } }
        public AsnInteger() { TagValue = 2; }
        public override void Encode(DerStream a) { a.WriteIntegerWithTag(Value, TagValue); }
        protected internal override void ReadContent() {
            // Content longer than four bytes cannot fit in an int, so it is rejected rather than
            // silently truncated.
            if(ContentLength > MaxLength) throw new CryptoException(446, "Error decoding.");
            // A set top bit in the first content byte makes the value negative, so the accumulator
            // starts as all ones for sign extension. An empty content would index past the buffer
            // here.
            Value = (ContentOctets[0] & 128) != 0 ? -1 : 0;
            // Big-endian accumulation, for example content 0x01 0x00 gives 256 and content 0xFF
            // alone gives -1. The four-byte limit above keeps the result within an int.
            for(int a = 0; a < ContentLength; ++a) Value = Value << 8 | ContentOctets[a] & 255;
        }
    }

    // INTEGER, kept as raw bytes
    internal class AsnRawInteger : Asn1Value {
        public BigNumber ToBitStringData() { return new BigNumber(1, ContentOctets); }
        public AsnRawInteger() { TagValue = 2; }
        public override void Encode(DerStream a) { a.WriteIntegerBytesWithTag(ContentOctets, TagValue); }
    }

    // OBJECT IDENTIFIER (5.10)
    internal class AsnObjectIdentifier : Asn1Value {
        internal string Oid;
        internal string _pPA { get { return Oid; } set { Oid = value; } }
        public AsnObjectIdentifier() { TagValue = 6; }
        public override void Encode(DerStream a) { a.WriteOidStringWithTag(Oid, TagValue); }
        protected internal override void ReadContent() { Oid = JoinSubidentifiers(DecodeSubidentifiers()); }
        private int[] DecodeSubidentifiers() {
            int a;

            // Slot zero is left free so that the first encoded value, which packs two arcs, can be
            // split into slots zero and one afterwards.
            int b = 1;
            int[] c = new int[255];
            // An empty identifier has no first subidentifier to split, so it is refused before any
            // reading starts.
            if(ContentLength == 0) throw new CryptoException(446, "Error decoding.");

            int d = 0;
            int e = ContentLength;
            int o;
            while(e > 0) {
                a = 0;
                do {
                    o = ContentOctets[d++] & 255;
                    // Rejects a subidentifier whose top seven bits are already set, since one more
                    // seven-bit shift would overflow the int accumulator.
                    if((a & 4261412864L) != 0) throw new CryptoException(446, "Error decoding: subidentifier too loong.");
                    // Each byte contributes its low seven bits, and the high bit only marks that
                    // another byte follows. For example 0x81 0x00 decodes to 128.
                    a = (a << 7) + (o & -129);
                    e--;
                } while((o & 128) != 0);
                // The buffer holds 255 slots including the reserved first one, so at most 254
                // encoded subidentifiers are accepted.
                if(b == 255) throw new CryptoException(446, "Error decoding: MaxObjID value (" + 255 + ") has been reached.");
                c[b++] = a;
            }

            int[] p = new int[b];
            Runtime2.BufferOps.CopyArray(c, 0, p, 0, b);

            // The first encoded subidentifier packs the first two arcs as X*40+Y. For example 42
            // splits into 1 and 2. Values of 80 or more come out with a first arc above 2 under
            // this arithmetic.
            a = p[1];
            p[0] = a / 40;
            p[1] = a % 40;

            return p;
        }
        private static string JoinSubidentifiers(int[] a) {
            StringBuilder b = new StringBuilder();

            for(int c = a.Length, d = 0; d < c; ++d) {
                // Masking with 0xFFFFFFFF prints the int as an unsigned value, so no minus sign
                // appears.
                b.Append(4294967295L & a[d]);
                if(d < c - 1) b.Append('.');
            }

            return b.ToString();
        }
    }

    // PrintableString
    internal class AsnPrintableString : Asn1Value {
        internal string Text = "";
        public AsnPrintableString() { TagValue = 19; }
        public AsnPrintableString(string a) {
            TagValue = 19;
            this.Text = a;
        }
        public override void Encode(DerStream a) { a.WriteContentWithTag(ByteUtil.GetAsciiBytes(Text), TagValue); }
        protected internal override void ReadContent() { Text = ByteUtil.DecodeText(ContentOctets); }
    }

    // UTCTIME/GENERALIZEDTIME (5.23/5.24)
    internal class AsnUtcTime : Asn1Value
    {
        internal string TimeText = "";

        public AsnUtcTime() {
            TagValue = 23;
            SetCheckTagOnDecode(false);
        }
        public AsnUtcTime(string a) {
            TagValue = 23;
            this.TimeText = a;
            SetCheckTagOnDecode(false);
        }

        public void SetToCurrentTime() {
            TimeText = GetCurrentTimeText();

            // Thirteen characters is the YYMMDDHHMMSSZ form, which must carry the UTCTime tag. Any
            // other length is written as GeneralizedTime.
            if(TimeText.Length == 13)
                TagValue = 23;
            else
                TagValue = 24;
        }

        private static string GetCurrentTimeText() {
            string a, b;

            DateTime c = DateTime.UtcNow;
            a = c.ToString("yyMMddHHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "Z";

            DateTime d = DateTime.UtcNow;
            b = d.ToString("yyyyMMddHHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "Z";

            // Before 2050 the two-digit UTCTime form is returned, and from 2050 on the four-digit
            // GeneralizedTime form is used. SetToCurrentTime relies on the length, 13 or 15
            // characters, to pick tag 23 or 24.
            if (DateTime.UtcNow.Year < 2050)
                return a;

            return b;
        }


        public string ToFullYearString() {
            string time = "";

            // The UTCTime branch only accepts the exact 13-character form. Any other UTCTime
            // length falls through to the exception.
            if(TagValue == 23 && TimeText.Length == 13) {
                // UTCTime - YYMMDDHHMMSS + TZD = YYYYMMDDHHMMSSTZD
                // 1950->2049
                string a = ByteUtil.Substring(TimeText, 0, 2);
                // Two-digit years below 50 map to the 2000s and the rest to the 1900s. For example
                // "491231235959Z" gives 2049 and "500101000000Z" gives 1950.
                if(int.Parse(a) < 50)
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

            // A trailing Z is stripped so that callers get only digits. Text without a Z is
            // returned unchanged.
            if(!time.EndsWith("Z", StringComparison.Ordinal))
                return time;

            return ByteUtil.TrimTrailing(time, new char[] { 'Z' });
        }

        public override void Encode(DerStream a) { a.WriteContentWithTag(ByteUtil.GetAsciiBytes(TimeText), TagValue); }
        protected internal override void ReadContent() {
            TimeText = ByteUtil.DecodeText(ContentOctets);
            // After decoding, the received tag replaces the default, so a GeneralizedTime read
            // here keeps tag 24 when it is encoded again.
            TagValue = DecodedTag;
        }
    }

    // OCTET STRING (5.8)
    internal class AsnOctetString : Asn1Value {
        public AsnOctetString() { TagValue = 4; }
        public AsnOctetString(byte[] a) {
            TagValue = 4;
            ContentOctets = a;
        }
        public override void Encode(DerStream a) { a.WriteContentWithTag(ContentOctets, TagValue); }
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
        public AsnUtf8String(byte[] a) {
            TagValue = 12;
            ContentOctets = a;
        }

        public override void Encode(DerStream a) {
            a.WriteContentWithTag(ContentOctets, TagValue);
        }
    }

    // BIT STRING (5.6)
    internal class AsnBitString : Asn1Value {
        public AsnBitString() {
            TagValue = 3;
        }
        public AsnBitString(byte[] a) {
            TagValue = 3;
            ContentOctets = a;
        }

        public override void Encode(DerStream a) {
            a.WriteBitStringBytes(ContentOctets, TagValue);
        }
    }

    /**
    * A constructed ASN.1 value (SET) whose children are decoded one by one.
    * Concrete types supply the child instances.
    **/
    internal abstract class AsnConstructed : Asn1Value {
        private int consumedLength;

        public abstract override void Encode(DerStream p0);
        protected internal abstract Asn1Value CreateChild();

        internal Runtime2.ObjectList children = new Runtime2.ObjectList();
        public AsnConstructed() { TagValue = 49; }
        public void AddChild(Asn1Value a) { children.Add(a); }
        public int GetChildCount() { return children.Count; }
        public Asn1Value GetChild(int a) { return (Asn1Value)children[a]; }

        protected internal override int DecodeValue(byte[] a, int b) {
            // Decoding may arrive in several chunks. When a child is not yet complete the method
            // returns early, and the next call resumes that same last child instead of creating a
            // new one.
            while(!IsComplete) {
                Asn1Value c;

                int d = children.Count;
                // A last child that is still unfinished is resumed rather than replaced, so
                // partial state carries across calls.
                if(d > 0 && !GetChild(d - 1).IsComplete) {
                    c = GetChild(d - 1);
                }
                else {
                    c = CreateChild();
                    children.Add(c);
                }

                c.SetCheckTagOnDecode(false);
                b = c.Decode(a, b);
                if(!c.IsComplete) return b;

                // The child is finished, so its header plus content length is added to this set's
                // running total.
                c.UseDecodedTag();
                b = AdvanceLength(c.HeaderLength + c.ContentLength, a, b);
            }

            return b;
        }

        protected internal int AdvanceLength(int a, byte[] b, int c) {
            consumedLength += a;
            // With indefinite length the set ends only at two zero bytes, which are consumed here.
            // With definite length it ends once the consumed bytes reach the declared length.
            if(IsIndefinite) {
                // The bounds check stops the read from running off the buffer when the end marker
                // has not arrived yet.
                if(b.Length > c + 1 && ReadByte(b, c) == 0 && ReadByte(b, c + 1) == 0) {
                    IsComplete = true;
                    c += 2;
                }
            }
            else if(consumedLength >= ContentLength)
                IsComplete = true;
            return c;
        }
    }

    /**<pre>
    * [0] IMPLICIT SEQUENCE OF requests,
    * [1] IMPLICIT SEQUENCE OF responses,
    * [2] IMPLICIT SEQUENCE OF Extension
    * </pre>
    */
    internal class OcspMessageBody {
        public List<SingleRequest> Requests;
        public List<OcspResponse> Responses;
        public List<Extension> Extensions;

        public void ReadFrom(AsnReader a) {
            a.BeginSequence();
            while(a.HasMoreChildren()) {
                int b = a.PeekTag();
                // Context tags 160, 161 and 162 are [0], [1] and [2] constructed. Any other tag
                // aborts the whole message.
                switch(b) {
                    // [0] requests
                    case 160: {
                            // A list is created only when its tag is seen. A repeated tag appends
                            // to the same list.
                            if(Requests == null) Requests = new List<SingleRequest>();
                            a.BeginElement(b);
                            a.BeginSequence();
                            while(a.HasMoreChildren()) {
                                SingleRequest c = new SingleRequest();
                                c.ReadFrom(a);
                                Requests.Add(c);
                            }
                            a.EndSequence();
                            break;
                        }
                    // [1] responses
                    case 161: {
                            if(Responses == null) Responses = new List<OcspResponse>();
                            a.BeginElement(b);
                            a.BeginSequence();
                            while(a.HasMoreChildren()) {
                                OcspResponse d = new OcspResponse();
                                d.ReadFrom(a);
                                Responses.Add(d);
                            }
                            a.EndSequence();
                            break;
                        }
                    // [2] extensions
                    case 162: {
                            if(Extensions == null) Extensions = new List<Extension>();
                            a.BeginElement(b);
                            a.BeginSequence();
                            while(a.HasMoreChildren()) {
                                Extension e = new Extension();
                                e.ReadFrom(a);
                                Extensions.Add(e);
                            }
                            a.EndSequence();
                            break;
                        }
                    default:
                        throw new CryptoException(446, "Invalid Asn tag.");
                }
                // Each tagged element is closed after its inner sequence so the reader is back at
                // the outer sequence level.
                a.FinishElement();
            }
            a.EndSequence();
        }
        public void WriteTo(AsnWriter a) {
            a.BeginSequence();
            // Requests
            if(Requests != null) {
                a.BeginElement(160);
                a.BeginSequence();
                for(int b = 0; b < Requests.Count; ++b) {
                    SingleRequest c = Requests[b];
                    c.WriteTo(a);
                }
                a.EndSequence();
                a.EndElement();
            }
            // Responses
            if(Responses != null) {
                a.BeginElement(161);
                a.BeginSequence();
                for(int d = 0; d < Responses.Count; ++d) {
                    OcspResponse e = Responses[d];
                    e.WriteTo(a);
                }
                a.EndSequence();
                a.EndElement();
            }
            // Extensions
            if(Extensions != null) {
                a.BeginElement(162);
                a.BeginSequence();
                for(int o = 0; o < Extensions.Count; ++o) {
                    Extension p = Extensions[o];
                    p.WriteTo(a);
                }
                a.EndSequence();
                a.EndElement();
            }
            a.EndSequence();
        }
    }

    internal class SingleRequest {
        public TbsRequest CertId = new TbsRequest();
        public AlgorithmIdentifier HashAlgorithm = new AlgorithmIdentifier();
        public byte[] IssuerKeyHash = ConnectionDefaults.NoBytes;
        public byte[] RawEncoding = ConnectionDefaults.NoBytes;

        public void ReadFrom(AsnReader a) {
            // The raw bytes are captured around the whole sequence so WriteTo can replay them
            // exactly.
            a.BeginRawData();
            a.BeginSequence();

            CertId.ReadFrom(a);

            HashAlgorithm.ReadFrom(a);

            IssuerKeyHash = a.ReadBitString();

            a.EndSequence();

            RawEncoding = a.EndRawData();
        }
        public void WriteTo(AsnWriter a) {
            // If raw bytes were captured on read they are written unchanged. The fields are only
            // re-encoded when no raw form exists, for example on an object built in code.
            if(RawEncoding.Length > 0) {
                a.WriteRaw(RawEncoding);
                return;
            }

            a.BeginSequence();
            CertId.WriteTo(a);
            HashAlgorithm.WriteTo(a);
            a.WriteBitString(IssuerKeyHash);
            a.EndSequence();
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
        public int Status;
        public ResponseBytes ResponseBytes;

        public void ReadFrom(AsnReader a) {
            a.BeginRawData();
            a.BeginSequence();
            Status = a.ReadInteger();

            // responseBytes is optional. A child with a tag other than [0] is left unread, and the
            // sequence end is then left to the reader.
            if (a.HasMoreChildren()) {
                int b = a.PeekTag();
                if (b == 160) {
                    a.BeginElement(b);
                    ResponseBytes = new ResponseBytes();
                    ResponseBytes.ReadFrom(a);
                    a.FinishElement();
                }
            }

            a.EndSequence();
            RawEncoding = a.EndRawData();
        }
        public void WriteTo(AsnWriter a) {
            a.BeginSequence();

            // The status is written as ENUMERATED even though it is read with ReadInteger.
            a.WriteEnumerated(Status);

            if(ResponseBytes != null) {
                // [0] explicit ResponseBytes.
                a.BeginElement(160);
                ResponseBytes.WriteTo(a);
                a.EndElement();
            }

            a.EndSequence();
        }

        public string GetStatusMessage() {
            // Status value 4 has no message here and falls through to the default text.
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

        public void ReadFrom(AsnReader a) {
            a.BeginSequence();
            ExtensionId = a.ReadObjectIdentifier();
            // The whole remaining element is kept raw, so an optional critical flag stays inside
            // these bytes and is replayed by WriteRaw.
            ExtensionValue = a.ReadWholeElement();
            a.EndSequence();
        }

        public void WriteTo(AsnWriter a) {
            a.BeginSequence();
            a.WriteOid(ExtensionId);
            a.WriteRaw(ExtensionValue);
            a.EndSequence();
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
        public string ResponseType { get { return ResponseTypeOid; } }
        public BasicOcspResponse Response { get { return BasicResponse; } }

        public const string BasicResponseType = "1.3.6.1.5.5.7.48.1.1";

        public void ReadFrom(AsnReader a) {
            a.BeginSequence();
            ResponseTypeOid = a.ReadObjectIdentifier();
            // Only the basic response type is understood. Any other type stops parsing with an
            // exception rather than skipping the content.
            if(ResponseTypeOid.Equals(BasicResponseType)) {
                // Tag 4 is OCTET STRING, whose content is the encoded basic response read in
                // place.
                a.BeginElement(4);
                BasicResponse.ReadFrom(a);
                a.FinishElement();
            }
            else throw new CryptoException(446, "Unsupported OCSP response type: " + ResponseTypeOid);
            a.EndSequence();
        }
        public void WriteTo(AsnWriter a) {
            a.BeginSequence();
            a.WriteOid(ResponseTypeOid);
            a.BeginElement(4);
            BasicResponse.WriteTo(a);
            a.EndElement();
            a.EndSequence();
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
        public byte[] TbsEncoding;          // encoded tbsResponseData
        public List<Certificate> Certificates;         // certs

        public void ReadFrom(AsnReader a) {
            a.BeginRawData();
            a.BeginSequence();

            // BasicOCSPResponse: tbsResponseData
            a.BeginRawData();
            ResponseData.ReadFrom(a);
            TbsEncoding = a.EndRawData();

            // BasicOCSPResponse: signatureAlgorithm
            SignatureAlgorithm.ReadFrom(a);

            // BasicOCSPResponse: signature
            Signature = a.ReadBitString();

            if(a.HasMoreChildren()) {
                // The only optional trailing element is [0] certs. BeginElement(160) expects that
                // tag on whatever child follows.
                a.BeginElement(160);
                Certificates = new List<Certificate>();
                a.BeginSequence();
                while(a.HasMoreChildren()) {
                    Certificate b = new Certificate();
                    b.ReadFrom(a);
                    Certificates.Add(b);
                }
                a.EndSequence();
                a.FinishElement();
            }
            a.EndSequence();

            // Despite its name, this field holds the encoding of the whole BasicOCSPResponse, and
            // WriteTo replays it in full when it is not empty.
            CachedTbsBytes = a.EndRawData();
        }
        public void WriteTo(AsnWriter a) {
            // Replaying the cached bytes keeps the signed content exactly as received. Field edits
            // after a read are not written out.
            if(CachedTbsBytes.Length > 0) {
                a.WriteRaw(CachedTbsBytes);
                return;
            }

            a.BeginSequence();

            ResponseData.WriteTo(a);
            SignatureAlgorithm.WriteTo(a);
            a.WriteBitString(Signature);

            if(Certificates != null) {
                a.BeginElement(160);
                a.BeginSequence();
                for(int b = 0; b < Certificates.Count; ++b) {
                    Certificate c = Certificates[b];
                    c.WriteTo(a);
                }
                a.EndSequence();
                a.EndElement();
            }

            a.EndSequence();
        }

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
        public int Version = 0;
        public X509Name ResponderName = null;
        public byte[] ResponderKeyHash = null;
        public string ProducedAt = "";            // GeneralizedTime
        public List<SingleResponse> Responses = new List<SingleResponse>();   // SEQUENCE of SingleResponse
        public List<Extension2> ResponseExtensions = null;
        public List<Extension2> Extensions { get { return ResponseExtensions; } }

        public void ReadFrom(AsnReader a) {
            a.BeginSequence();

            int b = a.PeekTag();
            // The version is present only with tag [0]. Without it v1, stored as 0, is assumed and
            // the current tag is reused for the responder check.
            if(b == 160) {
                // Version : INTEGER value of 0 <=> v1
                a.BeginElement(b);
                Version = a.ReadInt32();
                a.FinishElement();

                b = a.PeekTag();
            }
            else Version = 0;

            // ResponderID
            if(b == 161) {
                // Name
                a.BeginElement(b);
                ResponderName = new X509Name();
                ResponderName.ReadFrom(a);
                a.FinishElement();
            }
            else if(b == 162) {
                // KeyHash
                a.BeginElement(b);
                ResponderKeyHash = a.ReadValueBytes();
                a.FinishElement();
            }
            else throw new CryptoException(446, "Unsupported ResponderID type: " + b);

            ProducedAt = a.ReadGeneralizedTimeString();

            a.BeginSequence();
            // SingleResponse: one per certificate whose status is reported
            while(a.HasMoreChildren()) {
                SingleResponse c = new SingleResponse();
                c.ReadFrom(a);
                Responses.Add(c);
            }
            a.EndSequence();

            // Only [1] is recognised as trailing extensions. Another trailing tag is left for
            // EndSequence to handle.
            if(a.HasMoreChildren()) {
                b = a.PeekTag();
                if(b == 161) {
                    ResponseExtensions = new List<Extension2>();
                    a.BeginElement(b);
                    Extension2.ReadExtensions(a, ResponseExtensions);
                    a.FinishElement();
                }
            }

            a.EndSequence();
        }
        public void WriteTo(AsnWriter a) {
            a.BeginSequence();

            // Version 0 is the default and is omitted, as DER requires for DEFAULT values.
            if(Version != 0) {
                a.BeginElement(160);
                a.WriteInt32(Version);
                a.EndElement();
            }
            // The name takes precedence when both responder forms are set. When neither is set, no
            // ResponderID is written at all.
            if(ResponderName != null) {
                // Name
                a.BeginElement(161);
                ResponderName.WriteTo(a);
                a.EndElement();
            }
            else if(ResponderKeyHash != null) {
                a.BeginElement(162);
                a.WriteOctetString(ResponderKeyHash);
                a.EndElement();
            }

            a.WriteGeneralizedTime(ProducedAt);

            a.BeginSequence();
            for(int b = 0; b < Responses.Count; ++b) {
                SingleResponse c = Responses[b];
                c.WriteTo(a);
            }
            a.EndSequence();

            if(ResponseExtensions != null) {
                a.BeginElement(161);
                Extension2.WriteExtensions(ResponseExtensions, a);
                a.EndElement();
            }

            a.EndSequence();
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
        public const int ReasonRemoveFromCrl = 8;
        public const int ReasonPrivilegeWithdrawn = 9;
        public const int ReasonAaCompromise = 10;

        public int StatusType;                      // either good(0), revoked(1) or, unknown(2) - CertStatus 
        public string NextUpdate = null;                 // OPTIONAL [0] EXPLICIT GeneralizedTime
        public List<Extension2> Extensions = null;         // OPTIONAL [1] EXPLICIT Extensions
        public RevokedInfo RevokedDetails = null;             // only if we have StatusType == 1
        public CertificateId CertId = new CertificateId();      // CertID
        public string ThisUpdate = "";               // GeneralizedTime

        public void ReadFrom(AsnReader a) {
            a.BeginSequence();

            // CertID
            CertId.ReadFrom(a);

            // CertStatus
            int b = a.PeekTag();
            // Tags 128, 161 and 130 are good [0] primitive NULL, revoked [1] constructed and
            // unknown [2] primitive. The good and unknown forms carry no content worth keeping.
            if(b == 128) {
                a.BeginElement(b);
                a.FinishElement();
                StatusType = StatusGood;
            }
            else if(b == 161) {
                StatusType = StatusRevoked;
                RevokedDetails = new RevokedInfo();
                RevokedDetails.ReadFrom(a, b);
            }
            else if(b == 130) {
                a.BeginElement(b);
                a.FinishElement();
                StatusType = StatusUnknown;
            }
            else throw new CryptoException(446, "Unsupported CertStatus type " + b);

            // Valid; lifetime value in GeneralizedTime; Parsed as string in temporary format
            ThisUpdate = a.ReadGeneralizedTimeString();

            if(a.HasMoreChildren()) {
                b = a.PeekTag();
                // nextUpdate
                if(b == 160) {
                    a.BeginElement(b);
                    NextUpdate = a.ReadGeneralizedTimeString();
                    a.FinishElement();
                }

                // The tag is re-peeked only when another child exists. Otherwise the previous
                // value is kept, and it can only match 161 if nextUpdate was absent, which is the
                // extensions case.
                if(a.HasMoreChildren())
                    b = a.PeekTag();
                if(b == 161) {
                    a.BeginElement(b);
                    Extensions = new List<Extension2>();
                    Extension2.ReadExtensions(a, Extensions);
                    a.FinishElement();
                }
            }
            a.EndSequence();
        }
        public void WriteTo(AsnWriter a) {
            a.BeginSequence();

            // CertID
            CertId.WriteTo(a);

            if(StatusType == StatusGood) {
                // ASN.Implicit/null CertStatus ::= NULL
                a.BeginElement(128);
                a.EndElement();
            }
            else if(StatusType == StatusRevoked) {
                if(RevokedDetails == null) throw new CryptoException(445, "RevokedInfo must be specified.");
                // CertStatus
                RevokedDetails.WriteTagged(a, 161);
            }
            else if(StatusType == StatusUnknown) {
                // CertStatus ::= unknown ASN.1/NULL
                AsnWriter c = a;
                int d = 130;
                // This writes empty content for the unknown status, as the good status is
                // written with empty content.
                byte[] b = new byte[0x0];
                c.WriteElement(d, b);
            }
            else throw new CryptoException(445, "Unsupported CertStatus " + StatusType);

            // Valid; lifetime value in GeneralizedTime; Unparsed as string in temporary format
            a.WriteGeneralizedTime(ThisUpdate);

            if(NextUpdate != null) {
                a.BeginElement(160);
                a.WriteGeneralizedTime(NextUpdate);
                a.EndElement();
            }

            if(Extensions != null) {
                a.BeginElement(161);
                Extension2.WriteExtensions(Extensions, a);
                a.EndElement();
            }

            a.EndSequence();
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
        public int RevocationReason = -1;
        public int Reason { get { return RevocationReason; } }

        /// <summary>
        /// The caller passes the tag because revoked status uses implicit [1] inside CertStatus,
        /// while the standalone form uses SEQUENCE (48).
        /// </summary>
        public void ReadFrom(AsnReader a, int b) {
            a.BeginElement(b);
            RevocationTime = a.ReadGeneralizedTimeString();
            if(a.HasMoreChildren()) {
                a.BeginElement(160);
                // A reason that was absent stays at -1, which WriteTagged treats as "do not
                // write".
                RevocationReason = a.ReadInteger();
                a.FinishElement();
            }
            a.FinishElement();
        }
        public void ReadSequence(AsnReader a) { ReadFrom(a, 48); }
        public void WriteSequence(AsnWriter a) { WriteTagged(a, 48); }
        public void WriteTagged(AsnWriter a, int b) {
            a.BeginElement(b);
            a.WriteGeneralizedTime(RevocationTime);
            // A negative reason, the default being -1, means no reason was given, so the optional
            // [0] element is omitted.
            if(RevocationReason >= 0) {
                a.BeginElement(160);
                a.WriteEnumerated(RevocationReason);
                a.EndElement();
            }
            a.EndElement();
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

        public void ReadFrom(AsnReader a) {
            a.BeginSequence();

            HashAlgorithm.ReadFrom(a);

            IssuerNameHash = a.ReadValueBytes();
            IssuerKeyHash = a.ReadValueBytes();
            // The serial number is kept as raw content bytes and written back as INTEGER content,
            // so leading zero or sign bytes survive a round-trip.
            SerialNumber = a.ReadValueBytes();

            a.EndSequence();
        }
        public void WriteTo(AsnWriter a) {
            a.BeginSequence();

            HashAlgorithm.WriteTo(a);

            a.WriteOctetString(IssuerNameHash);
            a.WriteOctetString(IssuerKeyHash);

            a.WriteIntegerBytes(SerialNumber);

            a.EndSequence();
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
        public int Version = -1;                      // INTEGER value of 0

        public AlgorithmIdentifier SignatureAlgorithm = new AlgorithmIdentifier();             // AlgorithmIdentifier
        public X509Name RequestorName = new X509Name();                // x500.Name

        public TimeStamp RequestorTime = new TimeStamp();               // UTCTime/GeneralizedTime
        public TimeStamp ValidityTime;                   // UTCTime/GeneralizedTime

        public List<ExtensionContainer> Requests;              // SEQUENCE OF entries
        public List<Extension2> ExtensionList;               // Extensions with an explicit tag of [0]

        public void ReadFrom(AsnReader a) {
            a.BeginSequence();

            // INTEGER
            int b = a.PeekTag();
            // Tag 2 is INTEGER. The version is optional and is read only when it comes first.
            if(b == 2)
                Version = a.ReadInt32();

            SignatureAlgorithm.ReadFrom(a);
            RequestorName.ReadFrom(a);

            RequestorTime = a.ReadTimeValue();

            if(a.HasMoreChildren()) {
                b = a.PeekTag();
                // UTCTime/GeneralizedTime
                if(b == 23 || b == 24)
                    ValidityTime = a.ReadTimeValue();

                if(a.HasMoreChildren()) {
                    b = a.PeekTag();
                    // SEQUENCE
                    if(b == 48) {
                        Requests = new List<ExtensionContainer>();
                        a.BeginSequence();
                        while(a.HasMoreChildren()) {
                            ExtensionContainer c = new ExtensionContainer();
                            c.ReadFrom(a);
                            Requests.Add(c);
                        }
                        a.EndSequence();
                    }

                    if(a.HasMoreChildren()) {
                        b = a.PeekTag();
                        if(b == 160) {
                            a.BeginElement(b);
                            ExtensionList = new List<Extension2>();
                            Extension2.ReadExtensions(a, ExtensionList);
                            a.FinishElement();
                        }
                    }
                }
            }
            a.EndSequence();
        }
        public void WriteTo(AsnWriter a) {
            a.BeginSequence();

            // The default -1 means the version was absent, so nothing is written and the original
            // layout is kept.
            if(Version >= 0)
                a.WriteInt32(Version);

            SignatureAlgorithm.WriteTo(a);
            RequestorName.WriteTo(a);

            a.WriteTimeObject(RequestorTime);
            if(ValidityTime != null)
                a.WriteTimeObject(ValidityTime);

            if(Requests != null) {
                a.BeginSequence();
                for(int b = 0; b < Requests.Count; ++b) {
                    ExtensionContainer c = Requests[b];
                    c.WriteTo(a);
                }
                a.EndSequence();
            }

            if(ExtensionList != null) {
                a.BeginElement(160);
                Extension2.WriteExtensions(ExtensionList, a);
                a.EndElement();
            }

            a.EndSequence();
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

        public byte[] Parameters; // parameters ANY DEFINED BY algorithm OPTIONAL
        public object ParsedParameters;

        public void ReadFrom(AsnReader a) { ReadWithTag(a, 48); }
        public void ReadWithTag(AsnReader a, int b) {
            a.BeginElement(b);

            AlgorithmOid = a.ReadObjectIdentifier();
            if(a.HasMoreChildren()) {
                // Tag 5 is NULL. Explicit NULL parameters are stored as an empty array, while
                // absent parameters are stored as null. WriteWithTag keeps the two apart.
                if(a.PeekTag() == 5) {
                    a.ReadNull();
                    Parameters = ConnectionDefaults.NoBytes;
                }
                else {
                    Parameters = a.ReadWholeElement();
                    // Only this algorithm identifier gets its parameters parsed into a structured
                    // record. Other algorithms keep raw bytes only.
                    if(AlgorithmOid.Equals("1.2.840.113549.1.1.10")) {

                        TaggedRecord c = new TaggedRecord();
                        c.ReadFrom(new AsnReader(Parameters));

                        ParsedParameters = c;
                    }
                }
            }
            else Parameters = null;

            a.FinishElement();
        }

        public void WriteTo(AsnWriter a) { WriteWithTag(a, 48); }
        public void WriteWithTag(AsnWriter a, int b) {
            a.BeginElement(b);
            a.WriteOid(AlgorithmOid);

            // Parsed parameters, when present, are re-encoded and override the raw bytes, so edits
            // to the record are written out.
            if(ParsedParameters != null) {
                AsnWriter c = new AsnWriter();
                if(AlgorithmOid.Equals("1.2.840.113549.1.1.10")) {
                    if(ParsedParameters is TaggedRecord)
                        ((TaggedRecord)ParsedParameters).WriteTo(c);
                    Parameters = c.GetBytes();
                }
            }

            // Null writes no parameters, empty writes a NULL, and anything else is replayed raw.
            if(Parameters != null) {
                if(Parameters.Length == 0)
                    a.WriteNull();
                else
                    a.WriteRaw(Parameters);
            }

            a.EndElement();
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
        public List<RelativeNameSet> NameEntries = new List<RelativeNameSet>();

        public void ReadFrom(AsnReader a) { ReadWithTag(a, 48); }
        public void ReadWithTag(AsnReader a, int b) {
            a.BeginElement(b);
            while(a.HasMoreChildren()) {
                RelativeNameSet c = new RelativeNameSet();
                c.ReadFrom(a);
                NameEntries.Add(c);
            }
            a.FinishElement();
        }
        public void WriteTo(AsnWriter a) { WriteWithTag(a, 48); }
        public void WriteWithTag(AsnWriter a, int b) {
            a.BeginElement(b);
            for(int c = 0; c < NameEntries.Count; ++c) {
                RelativeNameSet d = NameEntries[c];
                d.WriteTo(a);
            }
            a.EndElement();
        }
        public override bool Equals(object a) {
            if(!(a is DistinguishedName))
                return false;

            DistinguishedName b = (DistinguishedName)a;

            int c = NameEntries.Count;
            if(b.NameEntries.Count != c)
                return false;

            {
                bool d;
                int e = 0;
                for(; e < c; ++e) {
                    RelativeNameSet o = NameEntries[e];

                    d = false;
                    // The match ignores order: each entry must equal some entry in the other name.
                    // Duplicates are not counted, so [A,A] equals [A,B] only if B equals A.
                    for(int p = 0; p < c; ++p) {
                        RelativeNameSet s = b.NameEntries[p];
                        if(o.Equals(s)) {
                            d = true;
                            break;
                        }
                    }
                    if(!d)
                        return false;
                }
            }

            return true;
        }
        public override string ToString() { return FormatName(false, false); }
        public string FormatName(bool a, bool b) {
            List<RelativeNameSet> c = NameEntries;
            string d = "";
            for(int e = 0; e < c.Count; ++e) {
                RelativeNameSet o = c[e];
                List<AttributeTypeAndValue> p = o.Attributes;
                string s = "";
                for(int x = 0; x < p.Count; ++x) {
                    AttributeTypeAndValue y = p[x];
                    string @as = y.TypeOid;
                    string by = "";
                    bool @do = false;

                    // Known type identifiers are replaced by their short label, and their value is
                    // always printed as text.
                    if(Asn1Value.LookupOidName(@as) != null) {
                        @as = Asn1Value.LookupOidName(@as);
                        @do = true;
                    }
                    // With the first flag set, unknown types print their raw value in hex with a #
                    // prefix. Otherwise the decoded text is used.
                    if(!@do && a != false)
                        by = "#" + ByteUtil.BytesToHex(y.RawValue);
                    else
                        by = y.Value;
                    // Several attributes in one set are joined with single spaces, not plus signs.
                    s = s + (s.Length > 0 ? " " : "") + @as + "=" + by;
                }

                // The second flag reverses the entry order. For example entries C, O with reversal
                // print "O, C" instead of "C, O".
                if(b)
                    d = s + (d.Length > 0 ? ", " : "") + d;
                else
                    d = d + (d.Length > 0 ? ", " : "") + s;
            }
            return d;
        }

        public void ParseName(string a) {
            Runtime2.TextBuilder b = new Runtime2.TextBuilder();
            Runtime2.TextBuilder c = new Runtime2.TextBuilder();
            bool d = true;
            bool e = false;
            bool o = false;
            for(int p = 0; p < a.Length; ++p) {
                char s = a[p];
                // While reading a key, spaces are dropped and the first = switches to value mode.
                if(d) {
                    if(s == '=')
                        d = false;
                    else if(s != ' ')
                        b.AppendChar(s);
                }
                else {
                    // Inside quotes a comma does not end the entry, and the quote characters
                    // themselves are kept in the value.
                    if(e) {
                        if(s == '"') {
                            e = false;
                            c.AppendChar(s);
                        }
                        else
                            c.AppendChar(s);
                    }
                    else if(s == '"') {
                        e = true;
                        c.AppendChar(s);
                    }
                    else if(s == ',') {
                        d = true;
                        o = true;
                    }
                    else
                        c.AppendChar(s);
                    // The last character closes the final entry, so an input with no trailing
                    // comma still adds its last pair. Each pair becomes its own single-attribute
                    // set.
                    if(p == a.Length - 1)
                        o = true;
                    if(o) {
                        RelativeNameSet x = new RelativeNameSet();
                        AttributeTypeAndValue y = new AttributeTypeAndValue();
                        y.TypeOid = b.GetContents();
                        y.Value = c.GetContents();
                        x.Attributes.Add(y);
                        NameEntries.Add(x);
                        o = false;
                        b = new Runtime2.TextBuilder();
                        c = new Runtime2.TextBuilder();
                    }
                }
            }
        }
        public static byte[] EncodeName(string a) {
            DistinguishedName b = new DistinguishedName();
            b.ParseName(a);
            AsnWriter c = new AsnWriter();
            b.WriteWithTag(c, 48);
            return c.GetBytes();
        }
        public static string DecodeName(byte[] a, bool b, bool c) {
            DistinguishedName d = new DistinguishedName();
            d.ReadFrom(new AsnReader(a));
            return d.FormatName(b, c);
        }
    }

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
        public List<AttributeTypeAndValue> Attributes = new List<AttributeTypeAndValue>();

        public void ReadFrom(AsnReader a) {
            a.BeginSet();
            while(a.HasMoreChildren()) {
                AttributeTypeAndValue b = new AttributeTypeAndValue();
                b.ReadFrom(a);
                Attributes.Add(b);
            }
            a.EndSet();
        }
        public void WriteTo(AsnWriter a) {
            a.BeginSet();
            for(int b = 0; b < Attributes.Count; ++b) {
                AttributeTypeAndValue c = Attributes[b];
                c.WriteTo(a);
            }
            a.EndSet();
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
        public override bool Equals(object a) {
            if(!(a is RelativeNameSet))
                return false;

            // Reference equality is checked only after the type test, so the same instance returns
            // true without scanning.
            if(this == a)
                return true;

            RelativeNameSet b = (RelativeNameSet)a;

            int c = Attributes.Count;
            if(c != b.Attributes.Count)
                return false;
            {
                bool d;
                int e = 0;
                for(; e < c; ++e) {
                    AttributeTypeAndValue o = Attributes[e];

                    d = false;
                    for(int p = 0; p < c; ++p)
                        if(o.Equals(b.Attributes[p])) {
                            d = true;
                            break;
                        }

                    if(!d)
                        return false;
                }
            }
            return true;
        }
    }
}
