/*
 * Defines ASN.1 SEQUENCE structures for RSA, DSA and elliptic-curve keys and signatures,
 * password-based parameters and a key container, each tagged 48. Each type with a DecodeContent
 * reads its fields in declaration order. It returns at the first field whose IsComplete is false,
 * and otherwise finishes with DecodeEndOfContents. Each WriteTo writes the same fields in the same
 * order into a scratch AsnBuffer, sets the tag and appends the finished encoding to the caller's
 * buffer. EcPublicKeyInfo and PbeParameters only write, building their layout directly with
 * AsnBuffer calls, and ErrorCodes gathers numeric codes such as the 222 thrown by OtherPrimeInfos.
 */
namespace Certificates {
    /// <summary>
    /// Private RSA key held as a SEQUENCE of version, modulus, public and private exponents, two
    /// primes, their two CRT exponents and a coefficient, followed by an optional block of further
    /// primes.
    /// </summary>
    internal class RsaPrivateKey : Asn1Element {
        /// <summary>
        /// Set once the decoder has looked at what follows Coefficient and never cleared, so a
        /// later decode on the same instance skips the check and keeps the earlier decision about
        /// OtherPrimes.
        /// </summary>
        private bool otherPrimesChecked;
        internal VersionNumber Version = new VersionNumber();
        internal Asn1BigInteger Modulus = new Asn1BigInteger();
        internal Asn1BigInteger PublicExponent = new Asn1BigInteger();
        internal Asn1BigInteger PrivateExponent = new Asn1BigInteger();
        internal Asn1BigInteger Prime1 = new Asn1BigInteger();
        internal Asn1BigInteger Prime2 = new Asn1BigInteger();
        internal Asn1BigInteger Exponent1 = new Asn1BigInteger();
        internal Asn1BigInteger Exponent2 = new Asn1BigInteger();
        internal Asn1BigInteger Coefficient = new Asn1BigInteger();
        /// <summary>
        /// Takes part in writing and decoding only while GetAllowEncoding returns true; decoding
        /// turns that on through CheckOtherPrimes.
        /// </summary>
        internal OtherPrimeInfos OtherPrimes = new OtherPrimeInfos();
        public RsaPrivateKey() {
            Tag = 48;
        }
        public override void WriteTo(AsnBuffer output) {
            // Fields go into a separate buffer so the whole content can be wrapped under one tag
            // by SetTag2 and FinishEncoding; the order here must match DecodeContent or encoded
            // keys will not read back.
            AsnBuffer buffer = new AsnBuffer();
            Version.WriteTo(buffer);
            Modulus.WriteTo(buffer);
            PublicExponent.WriteTo(buffer);
            PrivateExponent.WriteTo(buffer);
            Prime1.WriteTo(buffer);
            Prime2.WriteTo(buffer);
            Exponent1.WriteTo(buffer);
            Exponent2.WriteTo(buffer);
            Coefficient.WriteTo(buffer);
            // The optional tail is skipped entirely when the flag is off, so a two-prime key
            // encodes nine values and nothing after them.
            if (OtherPrimes.GetAllowEncoding()) {
                // The block is written under its own SEQUENCE tag 48.
                OtherPrimes.SetTag(48);
                OtherPrimes.WriteTo(buffer);
            }
            buffer.SetTag2(Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }
        /// <summary>
        /// Returns the offset just past what was consumed. An incomplete field stops decoding at
        /// once and returns its offset, leaving every later field as it was.
        /// </summary>
        protected internal override int DecodeContent(byte[] data, int offset) {
            offset = Version.Decode(data, offset);
            if (!Version.IsComplete) {
                return offset;
            }
            offset = Modulus.Decode(data, offset);
            if (!Modulus.IsComplete) {
                return offset;
            }
            offset = PublicExponent.Decode(data, offset);
            if (!PublicExponent.IsComplete) {
                return offset;
            }
            offset = PrivateExponent.Decode(data, offset);
            if (!PrivateExponent.IsComplete) {
                return offset;
            }
            offset = Prime1.Decode(data, offset);
            if (!Prime1.IsComplete) {
                return offset;
            }
            offset = Prime2.Decode(data, offset);
            if (!Prime2.IsComplete) {
                return offset;
            }
            offset = Exponent1.Decode(data, offset);
            if (!Exponent1.IsComplete) {
                return offset;
            }
            offset = Exponent2.Decode(data, offset);
            if (!Exponent2.IsComplete) {
                return offset;
            }
            offset = Coefficient.Decode(data, offset);
            if (!Coefficient.IsComplete) {
                return offset;
            }
            // The optional tail is detected only once. If the data ends right after Coefficient
            // there is no byte to peek at, so decoding goes straight to the end-of-contents step
            // and OtherPrimes stays disabled.
            if (!otherPrimesChecked) {
                if (offset >= data.Length) {
                    return DecodeEndOfContents(data, offset);
                }
                CheckOtherPrimes(data, offset);
            }
            // For example, if the byte after Coefficient is 48, CheckOtherPrimes has enabled the
            // flag and the following SEQUENCE is decoded as prime records; any other byte leaves
            // it to DecodeEndOfContents.
            if (OtherPrimes.GetAllowEncoding()) {
                offset = OtherPrimes.Decode(data, offset);
            }
            offset = DecodeEndOfContents(data, offset);
            return offset;
        }
        /// <summary>
        /// Peeks one byte without advancing the offset: a SEQUENCE tag 48 means an other-primes
        /// block follows.
        /// </summary>
        private void CheckOtherPrimes(byte[] data, int offset) {
            if (ReadByte(data, offset) == 48) {
                OtherPrimes.SetAllowEncoding(true);
            }
            otherPrimesChecked = true;
        }
    }

    /// <summary>
    /// List of OtherPrimeInfo records under a SEQUENCE tag; decoding creates each element through
    /// CreateNextElement, and writing rejects an element of any other type.
    /// </summary>
    internal class OtherPrimeInfos : Asn1Constructed {
        public OtherPrimeInfos() {
            Tag = 48;
        }
        public override void WriteTo(AsnBuffer output) {
            AsnBuffer buffer = new AsnBuffer();
            // Elements are written in list order; an empty list still yields an empty SEQUENCE.
            for (int i = 0; i < Elements.Count; i++) {
                if (!(Elements[i] is OtherPrimeInfo)) {
                    // The throw aborts the whole write on the first foreign element; elements
                    // before it went only into the local buffer, so nothing reaches output.
                    throw new CngException(222, "Type validation error in OtherPrimeInfos.");
                }
                ((OtherPrimeInfo)Elements[i]).WriteTo(buffer);
            }
            buffer.SetTag2(Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }
        /// <summary>
        /// Factory the list decoder calls for each nested element.
        /// </summary>
        protected internal override Asn1Element CreateNextElement() {
            return new OtherPrimeInfo();
        }
    }

    /// <summary>
    /// One extra prime with its CRT exponent and coefficient, held as big integers.
    /// </summary>
    internal class OtherPrimeInfo : Asn1Element {
        internal Asn1BigInteger Prime = new Asn1BigInteger();
        internal Asn1BigInteger Exponent = new Asn1BigInteger();
        internal Asn1BigInteger CrtCoefficient = new Asn1BigInteger();
        public OtherPrimeInfo() {
            Tag = 48;
        }
        public override void WriteTo(AsnBuffer output) {
            AsnBuffer buffer = new AsnBuffer();
            Prime.WriteTo(buffer);
            Exponent.WriteTo(buffer);
            CrtCoefficient.WriteTo(buffer);
            buffer.SetTag2(Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }
        /// <summary>
        /// Reads the three integers in the order WriteTo emits them, returning early on any
        /// incomplete one.
        /// </summary>
        protected internal override int DecodeContent(byte[] data, int offset) {
            offset = Prime.Decode(data, offset);
            if (!Prime.IsComplete) {
                return offset;
            }
            offset = Exponent.Decode(data, offset);
            if (!Exponent.IsComplete) {
                return offset;
            }
            offset = CrtCoefficient.Decode(data, offset);
            if (!CrtCoefficient.IsComplete) {
                return offset;
            }
            offset = DecodeEndOfContents(data, offset);
            return offset;
        }
    }

    /// <summary>
    /// Adds nothing to Asn1BigInteger beyond a separate type name.
    /// </summary>
    internal class SignedInteger : Asn1BigInteger {
        public SignedInteger() {
        }
    }

    /// <summary>
    /// Public RSA key: a SEQUENCE of modulus, then public exponent, in the same order on write and
    /// read.
    /// </summary>
    internal class RsaPublicKey2 : Asn1Element {
        internal Asn1BigInteger Modulus = new Asn1BigInteger();
        internal Asn1BigInteger PublicExponent = new Asn1BigInteger();
        public RsaPublicKey2() {
            Tag = 48;
        }
        public override void WriteTo(AsnBuffer output) {
            AsnBuffer buffer = new AsnBuffer();
            Modulus.WriteTo(buffer);
            PublicExponent.WriteTo(buffer);
            buffer.SetTag2(Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }
        protected internal override int DecodeContent(byte[] data, int offset) {
            offset = Modulus.Decode(data, offset);
            if (!Modulus.IsComplete) {
                return offset;
            }
            offset = PublicExponent.Decode(data, offset);
            if (!PublicExponent.IsComplete) {
                return offset;
            }
            offset = DecodeEndOfContents(data, offset);
            return offset;
        }
    }

    /// <summary>
    /// DSA domain parameters P, Q and G as one SEQUENCE, always in that order on both write and
    /// read.
    /// </summary>
    internal class DsaParameters : Asn1Element {
        internal Asn1BigInteger P = new Asn1BigInteger();
        internal Asn1BigInteger Q = new Asn1BigInteger();
        internal Asn1BigInteger G = new Asn1BigInteger();
        public DsaParameters() {
            Tag = 48;
        }
        public override void WriteTo(AsnBuffer output) {
            AsnBuffer buffer = new AsnBuffer();
            P.WriteTo(buffer);
            Q.WriteTo(buffer);
            G.WriteTo(buffer);
            buffer.SetTag2(Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }
        protected internal override int DecodeContent(byte[] data, int offset) {
            offset = P.Decode(data, offset);
            if (!P.IsComplete) {
                return offset;
            }
            offset = Q.Decode(data, offset);
            if (!Q.IsComplete) {
                return offset;
            }
            offset = G.Decode(data, offset);
            if (!G.IsComplete) {
                return offset;
            }
            offset = DecodeEndOfContents(data, offset);
            return offset;
        }
    }

    /// <summary>
    /// Writes an elliptic-curve private key inside an outer SEQUENCE of version 0, an algorithm
    /// identifier and an octet string. Algorithm must be assigned first, since WriteTo dereferences
    /// it throughout.
    /// </summary>
    internal class EcPublicKeyInfo : Asn1Element {
        internal EcPointUtil Algorithm;
        public EcPublicKeyInfo() {
            Tag = 48;
        }
        public override void WriteTo(AsnBuffer output) {
            AsnBuffer algorithmBuffer = new AsnBuffer();
            algorithmBuffer.BeginSequence();
            // The first identifier is the well-known EC public key algorithm OID; the second names
            // the curve supplied by Algorithm.
            algorithmBuffer.WriteObjectId("1.2.840.10045.2.1");
            algorithmBuffer.WriteObjectId(Algorithm.GetCurveOid());
            AsnBuffer keyBuffer = new AsnBuffer();
            keyBuffer.BeginSequence();
            // The inner key structure starts with version 1 and the raw private key as an OCTET
            // STRING (tag 4).
            keyBuffer.WriteInteger(1);
            keyBuffer.WriteTaggedOctets(Algorithm.PrivateKey, 4);
            AsnBuffer result;
            // The public point is included only when both coordinates are non-null and non-empty;
            // if either is missing the inner structure ends after the private key.
            if (Algorithm.X != null && Algorithm.Y != null && Algorithm.X.Length != 0 && Algorithm.Y.Length != 0) {
                byte[] point = Algorithm.EncodePoint(false);
                AsnBuffer publicKeyBuffer = new AsnBuffer();
                // The encoded point goes in as a BIT STRING (tag 3) inside context tag 161.
                publicKeyBuffer.BeginContextTag(161);
                publicKeyBuffer.WriteUnsignedBytes(point, 3);
                publicKeyBuffer.EndContext();
                keyBuffer.WriteSubBuffer(publicKeyBuffer);
            }
            result = new AsnBuffer();
            result.BeginSequence();
            result.WriteInteger(0);
            result.WriteEncoded(algorithmBuffer.FinishEncoding());
            // The whole inner key structure becomes the content of an OCTET STRING, so its bytes
            // are nested rather than spliced into the outer sequence.
            result.WriteTaggedOctets(keyBuffer.GetEncodedBytes(), 4);
            output.WriteEncoded(result.FinishEncoding());
        }
    }

    /// <summary>
    /// Signature pair as a SEQUENCE of R then S; if R is incomplete, S is not read.
    /// </summary>
    internal class DsaSignature : Asn1Element {
        internal Asn1BigInteger R = new Asn1BigInteger();
        internal Asn1BigInteger S = new Asn1BigInteger();
        public DsaSignature() {
            Tag = 48;
        }
        public override void WriteTo(AsnBuffer output) {
            AsnBuffer buffer = new AsnBuffer();
            R.WriteTo(buffer);
            S.WriteTo(buffer);
            buffer.SetTag2(Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }
        protected internal override int DecodeContent(byte[] data, int offset) {
            offset = R.Decode(data, offset);
            if (!R.IsComplete) {
                return offset;
            }
            offset = S.Decode(data, offset);
            if (!S.IsComplete) {
                return offset;
            }
            offset = DecodeEndOfContents(data, offset);
            return offset;
        }
    }

    /// <summary>
    /// Write-only parameter block made of a version, an identifier taken from Label, a salt and an
    /// optional digest.
    /// </summary>
    internal class PbeParameters : Asn1Element {
        internal string Label;
        internal byte[] Salt;
        internal byte[] Digest;
        public PbeParameters() {
            Tag = 48;
        }
        public override void WriteTo(AsnBuffer output) {
            // The version follows the digest: a non-empty digest gives version 1 plus an extra
            // tagged field, while a null or zero-length digest gives version 0 and no field.
            bool hasDigest = Digest != null && Digest.Length != 0;
            int version = hasDigest ? 1 : 0;
            AsnBuffer buffer = new AsnBuffer();
            buffer.BeginSequenceBlock();
            buffer.WriteInteger(version);
            buffer.BeginSequenceBlock();
            // Label is written as an object identifier inside its own nested SEQUENCE.
            buffer.WriteObjectId(Label);
            buffer.EndSequence();
            // The salt is an OCTET STRING placed inside a context block opened with 4.
            buffer.BeginContextTag(4);
            buffer.WriteTaggedOctets(Salt, 4);
            buffer.EndContext();
            if (hasDigest) {
                // The digest is written with tag 129, and only in the version 1 case.
                buffer.WriteTaggedOctets(Digest, 129);
            }
            buffer.EndSequence();
            output.WriteEncoded(buffer.FinishEncoding());
        }
    }

    /// <summary>
    /// Container SEQUENCE of a KeyParameters header, an AlgorithmIdentifier2 body and a bit string,
    /// read and written in that fixed order.
    /// </summary>
    internal class KeyContainer : Asn1Element {
        internal KeyParameters Header = new KeyParameters();
        internal AlgorithmIdentifier2 Body = new AlgorithmIdentifier2();
        internal Asn1BitString Attributes = new Asn1BitString();
        public KeyContainer() {
            Tag = 48;
        }
        public override void WriteTo(AsnBuffer output) {
            AsnBuffer buffer = new AsnBuffer();
            Header.WriteTo(buffer);
            Body.WriteTo(buffer);
            Attributes.WriteTo(buffer);
            buffer.SetTag2(Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }
        /// <summary>
        /// Any incomplete part stops the decode there; the later parts are not read.
        /// </summary>
        protected internal override int DecodeContent(byte[] data, int offset) {
            offset = Header.Decode(data, offset);
            if (!Header.IsComplete) {
                return offset;
            }
            offset = Body.Decode(data, offset);
            if (!Body.IsComplete) {
                return offset;
            }
            offset = Attributes.Decode(data, offset);
            if (!Attributes.IsComplete) {
                return offset;
            }
            offset = DecodeEndOfContents(data, offset);
            return offset;
        }
    }

    /// <summary>
    /// Four components written and read in declaration order: version, curve octets, PrivateValue,
    /// then PublicValue.
    /// </summary>
    internal class KeyParameters : Asn1Element {
        internal VersionNumber Version = new VersionNumber();
        internal ConstructedOctets Curve = new ConstructedOctets();
        internal SubjectPublicKeyInfo PrivateValue = new SubjectPublicKeyInfo();
        internal IndefiniteAttributeSet PublicValue = new IndefiniteAttributeSet();
        public KeyParameters() {
            Tag = 48;
            // Retags PublicValue to 160, context-specific constructed [0], so its encoding uses
            // that tag instead of its own default.
            PublicValue.Tag = 160;
        }
        public override void WriteTo(AsnBuffer output) {
            AsnBuffer buffer = new AsnBuffer();
            Version.WriteTo(buffer);
            Curve.WriteTo(buffer);
            PrivateValue.WriteTo(buffer);
            PublicValue.WriteTo(buffer);
            buffer.SetTag2(Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }
        protected internal override int DecodeContent(byte[] data, int offset) {
            offset = Version.Decode(data, offset);
            if (!Version.IsComplete) {
                return offset;
            }
            offset = Curve.Decode(data, offset);
            if (!Curve.IsComplete) {
                return offset;
            }
            offset = PrivateValue.Decode(data, offset);
            if (!PrivateValue.IsComplete) {
                return offset;
            }
            offset = PublicValue.Decode(data, offset);
            if (!PublicValue.IsComplete) {
                return offset;
            }
            offset = DecodeEndOfContents(data, offset);
            return offset;
        }
    }

    /// <summary>
    /// Numeric error codes. ErrorCode280Alias and ErrorCode283Alias share values with ErrorCode280
    /// and ErrorCode283, so a comparison by value cannot tell those pairs apart; 222 equals the
    /// literal thrown by OtherPrimeInfos.
    /// </summary>
    internal class ErrorCodes {
        public const int ErrorCode143 = 143;
        public const int ErrorCode144 = 144;
        public const int ErrorCode221 = 221;
        public const int ErrorCode222 = 222;
        public const int ErrorCode270 = 270;
        public const int ErrorCode271 = 271;
        public const int ErrorCode272 = 272;
        public const int ErrorCode273 = 273;
        public const int ErrorCode274 = 274;
        public const int ErrorCode275 = 275;
        public const int ErrorCode276 = 276;
        public const int ErrorCode279 = 279;
        public const int ErrorCode280 = 280;
        public const int ErrorCode280Alias = 280;
        public const int ErrorCode281 = 281;
        public const int ErrorCode282 = 282;
        public const int ErrorCode283 = 283;
        public const int ErrorCode283Alias = 283;
        public const int ErrorCode284 = 284;
        public const int ErrorCode285 = 285;
        public const int ErrorCode286 = 286;
        public const int ErrorCode287 = 287;
        public const int ErrorCode288 = 288;
        public const int ErrorCode289 = 289;
        public const int ErrorCode290 = 290;
        public const int ErrorCode291 = 291;
        public const int ErrorCode292 = 292;
        public const int ErrorCode293 = 293;
        public const int ErrorCode500 = 500;
        public ErrorCodes() {
        }
    }
}
