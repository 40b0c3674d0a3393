/*
 * Defines ASN.1 element types that write themselves into an AsnBuffer and decode incrementally
 * from byte arrays. The types cover names built from SETs and SEQUENCEs, algorithm identifiers
 * whose parameter parser is picked from the OID, key-transport and content-info records, a
 * streamed octet string, public-key info, and a certificate-shaped body with its signed wrapper.
 * Most writers encode their children into a fresh AsnBuffer, set the outer tag with SetTag2 and
 * pass the FinishEncoding result to the parent's WriteEncoded. Decoding goes through DecodeContent
 * overrides that read children in a fixed order and return the current offset as soon as one is
 * incomplete, so the caller can resume once more bytes arrive. Optional parts are switched with
 * SetAllowEncoding, either by callers before writing or by peeking at the next tag byte while
 * decoding; per-instance flags remember which peeks have already been made.
 */
namespace Certificates
{
    using System;

    /// <summary>
    /// A SET (tag 49, 0x31 in BER) whose members must all be ContentInfoSequence. RdnSequence nests
    /// these sets to form a two-level name.
    /// </summary>
    internal class RdnSet : Asn1Constructed
    {
        public RdnSet()
        {
            this.Tag = 49;
        }

        public override void WriteTo(AsnBuffer output)
        {
            AsnBuffer buffer = new AsnBuffer();
		    // Members are written in list order into the private buffer. Nothing reaches output
		    // until after the loop, so a member of the wrong type throws code 222 before any bytes
		    // of this SET are emitted.
		    for (int i = 0; i < this.Elements.Count; i++)
		    {
			    if (!(this.Elements[i] is ContentInfoSequence))
				    throw new CngException(222, "Type validation error in RDNSequence.");
			    ((ContentInfoSequence) this.Elements[i]).WriteTo(buffer);
		    }
            buffer.SetTag2(this.Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }

        /// <summary>
        /// Supplies the object that the next decoded member is read into. A new instance is
        /// returned on every call, so decoded members never share state.
        /// </summary>
        protected internal override Asn1Element CreateNextElement()
        {
            return new ContentInfoSequence();
        }
    }

    /// <summary>
    /// A SEQUENCE (tag 48, 0x30) of RdnSet items. Only RdnSet members are accepted when writing,
    /// and decoding creates one RdnSet per member.
    /// </summary>
    internal class RdnSequence : Asn1Constructed
    {
        public RdnSequence()
        {
            this.Tag = 48;
        }

        public override void WriteTo(AsnBuffer output)
        {
            AsnBuffer buffer = new AsnBuffer();
            for (int i = 0; i < this.Elements.Count; i++)
            {
                // The type check runs per member, so a mixed list fails at the first foreign
                // element. That error uses the same code and message as the other constructed
                // types in this file.
                if (!(this.Elements[i] is RdnSet))
                    throw new CngException(222, "Type validation error in RDNSequence.");
                ((RdnSet)this.Elements[i]).WriteTo(buffer);
            }
            buffer.SetTag2(this.Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override Asn1Element CreateNextElement()
        {
            return new RdnSet();
        }
    }
    /// <summary>
    /// A SEQUENCE whose members are all AlgorithmIdentifier2. It uses the same validate, write and
    /// wrap steps as RdnSequence, including its error code 222 and message text.
    /// </summary>
    internal class AlgorithmIdentifierSequence : Asn1Constructed
    {
        public AlgorithmIdentifierSequence()
        {
            this.Tag = 48;
        }

        public override void WriteTo(AsnBuffer output)
        {
            AsnBuffer buffer = new AsnBuffer();
            for (int i = 0; i < this.Elements.Count; i++)
            {
                if (!(this.Elements[i] is AlgorithmIdentifier2))
                    throw new CngException(222, "Type validation error in RDNSequence.");
                ((AlgorithmIdentifier2)this.Elements[i]).WriteTo(buffer);
            }
            buffer.SetTag2(this.Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override Asn1Element CreateNextElement()
        {
            return new AlgorithmIdentifier2();
        }
    }
    /// <summary>
    /// Holds a name as an RdnSequence and also keeps the exact bytes the name was decoded from. A
    /// decoded name is therefore written back byte for byte rather than rebuilt from Name.
    /// </summary>
    internal class ConstructedOctets : Asn1Element
    {
        /// <summary>
        /// Null until the first Decode call. Once it is set, WriteTo ignores Name, so edits made to
        /// Name after decoding do not reach the output.
        /// </summary>
        internal byte[] RawEncoding;
        internal RdnSequence Name = new RdnSequence();

        public override void WriteTo(AsnBuffer output)
        {
            if (this.RawEncoding != null)
            {
                output.WriteRaw(this.RawEncoding);
                return;
            }
            Name.WriteTo(output);
        }

        public override int Decode(byte[] data, int offset)
        {
            // A finished element consumes nothing on later calls and hands the offset back
            // unchanged.
            if (this.IsComplete)
            {
                return offset;
            }
            // start marks where this call began. The slice saved below therefore covers only the
            // bytes that Name consumed during this call.
            int start = 0;
            start = offset;
            offset = Name.Decode(data, offset);
            // The first call copies its slice. A call that resumes after partial input appends to
            // the bytes kept so far.
            if (this.RawEncoding == null)
            {
                this.RawEncoding = ByteArrayHelper._xgA(data, start, offset - start);
            }
            else
            {
                // Example: 10 bytes kept from an earlier partial call plus a resume that consumes
                // 6 more gives a 16-byte array, with the earlier bytes first.
                byte[] combined = new byte[this.RawEncoding.Length + (offset - start)];
                PlatformUtil.CopyBytes(this.RawEncoding, 0, combined, 0, this.RawEncoding.Length);
                PlatformUtil.CopyBytes(data, start, combined, this.RawEncoding.Length, offset - start);
                this.RawEncoding = combined;
            }
            // Completion mirrors Name, so input that ends inside the name leaves this element
            // resumable.
            this.IsComplete = this.Name.IsComplete;
            return offset;
        }
    }

    /// <summary>
    /// An integer element that also keeps its raw content bytes. A decoded value is then written
    /// back under the current Tag exactly as it was read, rather than re-encoded from its numeric
    /// value.
    /// </summary>
    internal class OctetStringBody : Asn1BigInteger
    {
        /// <summary>
        /// Null until DecodeContent sees content longer than zero. While it is null, WriteTo falls
        /// back to the base integer encoding.
        /// </summary>
        internal byte[] RawValue;

        public override void WriteTo(AsnBuffer output)
        {
            if (this.RawValue != null)
            {
                output.WriteTaggedBytes(this.RawValue, this.Tag);
                return;
            }
            base.WriteTo(output);
        }

        protected internal override int DecodeContent(byte[] data, int offset)
        {
            // Content of length zero leaves RawValue null, so writing such an element uses the
            // base encoding.
            if (this.ContentLength > 0)
            {
                this.RawValue = ByteArrayHelper._xgA(data, offset, this.ContentLength);
            }
            // The base still decodes the content, so the numeric value is filled in as well. The
            // offset returned is the one the base computes.
            return base.DecodeContent(data, offset);
        }
    }

    /// <summary>
    /// A SEQUENCE made of a name (Issuer) followed by an integer kept in raw form (SerialNumber).
    /// ContentInfo2 reads and writes it when its version is 0.
    /// </summary>
    internal class EncryptedContent : Asn1Element
    {
        internal ConstructedOctets Issuer = new ConstructedOctets();

        internal OctetStringBody SerialNumber = new OctetStringBody();

        public EncryptedContent()
        {
            this.Tag = 48;
        }

        public override void WriteTo(AsnBuffer output)
        {
            AsnBuffer buffer = new AsnBuffer();
            this.Issuer.WriteTo(buffer);
            this.SerialNumber.WriteTo(buffer);
            buffer.SetTag2(this.Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] data, int offset)
        {
            // The fields decode strictly in order. If Issuer stops short, SerialNumber is not
            // touched and the offset reached so far is returned, so the caller can resume.
            offset = this.Issuer.Decode(data, offset);
            if (!this.Issuer.IsComplete)
            {
                return offset;
            }
            offset = this.SerialNumber.Decode(data, offset);
            if (!this.SerialNumber.IsComplete)
            {
                return offset;
            }
            // The end-of-contents step runs only after both fields are complete.
            offset = base.DecodeEndOfContents(data, offset);
            return offset;
        }
    }

    /// <summary>
    /// A SEQUENCE of an integer and an octet string (Iv). The integer stores a coded form of the
    /// key size, which SetKeySize and GetKeySize translate in both directions.
    /// </summary>
    internal class Rc2Parameters : Asn1Element
    {
        public const int UnsupportedKeySizeCode = 223;

        internal Asn1Integer Version = new Asn1Integer();

        internal Asn1OctetString Iv = new Asn1OctetString();

        public Rc2Parameters()
        {
            this.Tag = 48;
        }

        /// <summary>
        /// Maps 40 to 160, 64 to 120 and 128 to 58 in Version. Any other size throws code 223 and
        /// leaves Version unchanged.
        /// </summary>
        public void SetKeySize(int keySize)
        {
            switch (keySize)
            {
                case 40:
                    this.Version.Value = 160;
                    return;
                case 64:
                    this.Version.Value = 120;
                    return;
                case 128:
                    this.Version.Value = 58;
                    return;
                default:
                    throw new CngException(UnsupportedKeySizeCode, "Unsupported key size for RC2.");
            }
        }

        /// <summary>
        /// Inverse of SetKeySize: 120 gives 64, 58 gives 128 and 160 gives 40. Any other stored
        /// value throws code 223. Example: a decoded Version of 58 returns 128.
        /// </summary>
        public int GetKeySize()
        {
            int version = this.Version.Value;
            switch (version)
            {
                case 120:
                    return 64;
                case 58:
                    return 128;
            }
            // Reached only for values other than 120 and 58. Of the rest, only 160 passes on to
            // return 40.
            if (version != 160)
            {
                throw new CngException(UnsupportedKeySizeCode, "Unsupported key size for RC2.");
            }
            return 40;
        }

        public override void WriteTo(AsnBuffer output)
        {
            AsnBuffer buffer = new AsnBuffer();
            this.Version.WriteTo(buffer);
            this.Iv.WriteTo(buffer);
            buffer.SetTag2(this.Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] data, int offset)
        {
            offset = this.Version.Decode(data, offset);
            if (!this.Version.IsComplete)
            {
                return offset;
            }
            offset = this.Iv.Decode(data, offset);
            if (!this.Iv.IsComplete)
            {
                return offset;
            }
            offset = base.DecodeEndOfContents(data, offset);
            return offset;
        }
    }

    /// <summary>
    /// A SEQUENCE of an octet string (Nonce) followed by an integer (IcvLength).
    /// AlgorithmIdentifier2 picks this parser for three of the OIDs it recognises.
    /// </summary>
    internal class CbcParameters : Asn1Element
    {
        internal Asn1OctetString Nonce = new Asn1OctetString();

        internal Asn1Integer IcvLength = new Asn1Integer();

        public CbcParameters()
        {
            this.Tag = 48;
        }

        public override void WriteTo(AsnBuffer output)
        {
            AsnBuffer buffer = new AsnBuffer();
            this.Nonce.WriteTo(buffer);
            this.IcvLength.WriteTo(buffer);
            buffer.SetTag2(this.Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] data, int offset)
        {
            // The integer is read only after the octet string is complete. Both must be complete
            // before the end-of-contents step.
            offset = this.Nonce.Decode(data, offset);
            if (!this.Nonce.IsComplete)
            {
                return offset;
            }
            offset = this.IcvLength.Decode(data, offset);
            if (!this.IcvLength.IsComplete)
            {
                return offset;
            }
            offset = base.DecodeEndOfContents(data, offset);
            return offset;
        }
    }

    /// <summary>
    /// Parameters made of three optional explicitly tagged members: [0] (byte 160), [1] (161) and
    /// [2] (162). Each member is unwrapped by reading a generic Asn1Element with that tag and
    /// decoding its Content in one go with DecodeComplete.
    /// </summary>
    internal class DigestAlgorithmParameters : Asn1ObjectIdentifier
    {
        internal AlgorithmIdentifier2 HashAlgorithm = new AlgorithmIdentifier2();

        internal MaskGenAlgorithm MaskGenFunction = new MaskGenAlgorithm();

        internal AlgorithmIdentifier2 SourceAlgorithm = new AlgorithmIdentifier2();

        public DigestAlgorithmParameters()
        {
            this.Tag = 48;
            // HashAlgorithm starts with the OID 1.3.14.3.2.26. WriteTo omits the [0] member while
            // the OID still has that value, so the default and an absent member encode the same
            // way.
            this.HashAlgorithm.AlgorithmOid.Oid = "1.3.14.3.2.26";
        }

        /// <summary>
        /// Overrides the inherited post-decode hook with nothing, so whatever the base does after
        /// decoding does not run on this element's SEQUENCE content.
        /// </summary>
        protected internal override void OnDecoded()
        {
        }

        protected internal override int DecodeContent(byte[] data, int offset)
        {
            // Each member is recognised only by its leading tag byte, and they are checked in the
            // order [0], [1], [2]. A member that is absent keeps the object it already had.
            if (this.ReadByte(data, offset) == 160)
            {
                Asn1Element wrapper = new Asn1Element();
                wrapper.SetTag(160);
                // The wrapper advances offset past the whole tagged member. A new
                // AlgorithmIdentifier2 then replaces the default, and the wrapper's Content is
                // decoded into it.
                offset = wrapper.Decode(data, offset);
                this.HashAlgorithm = new AlgorithmIdentifier2();
                this.HashAlgorithm.DecodeComplete(wrapper.Content);
            }
            if (this.ReadByte(data, offset) == 161)
            {
                Asn1Element wrapper = new Asn1Element();
                wrapper.SetTag(161);
                offset = wrapper.Decode(data, offset);
                this.MaskGenFunction = new MaskGenAlgorithm();
                this.MaskGenFunction.DecodeComplete(wrapper.Content);
            }
            if (this.ReadByte(data, offset) == 162)
            {
                Asn1Element wrapper = new Asn1Element();
                wrapper.SetTag(162);
                offset = wrapper.Decode(data, offset);
                this.SourceAlgorithm = new AlgorithmIdentifier2();
                this.SourceAlgorithm.DecodeComplete(wrapper.Content);
            }
            // The element is marked complete once the three tag checks have run, even when none of
            // them matched. No end-of-contents step is made here.
            this.IsComplete = true;
            return offset;
        }

        public override void WriteTo(AsnBuffer output)
        {
            AsnBuffer buffer = new AsnBuffer();
            // The [0] member is written only when its OID differs from the default set in the
            // constructor.
            if (!this.HashAlgorithm.AlgorithmOid.Oid.Equals("1.3.14.3.2.26"))
            {
                AsnBuffer tagged = new AsnBuffer();
                this.HashAlgorithm.WriteTo(tagged);
                tagged.SetTag2(160);
                buffer.WriteEncoded(tagged.FinishEncoding());
            }
            // The mask-generation member is tested against the same OID on its Algorithm, and it
            // is written under [1] only when the two differ.
            if (!this.MaskGenFunction.Algorithm.AlgorithmOid.Oid.Equals("1.3.14.3.2.26"))
            {
                AsnBuffer tagged = new AsnBuffer();
                this.MaskGenFunction.WriteTo(tagged);
                tagged.SetTag2(161);
                buffer.WriteEncoded(tagged.FinishEncoding());
            }
            // The [2] member is written every time, whatever it holds.
            AsnBuffer sourceTagged = new AsnBuffer();
            this.SourceAlgorithm.WriteTo(sourceTagged);
            sourceTagged.SetTag2(162);
            buffer.WriteEncoded(sourceTagged.FinishEncoding());
            buffer.SetTag2(this.Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }
    }

    /// <summary>
    /// A SEQUENCE of an OID and optional parameters, where the parameter parser is chosen from the
    /// OID while decoding. Parameters starts as a generic element that skips the tag check, so
    /// parameters of an OID that is not listed are still read.
    /// </summary>
    internal class AlgorithmIdentifier2 : Asn1Element
    {
        /// <summary>
        /// Set once InspectFirstBytes has run. A resumed decode then neither repeats the presence
        /// check nor replaces a Parameters object that is part way through decoding.
        /// </summary>
        private bool inspected;

        internal Asn1ObjectIdentifier AlgorithmOid = new Asn1ObjectIdentifier();

        public Asn1Element Parameters = new Asn1Element();

        public AlgorithmIdentifier2()
        {
            this.Tag = 48;
            this.Parameters.SetCheckTagOnDecode(false);
            // Parameters are written by default. Decoding turns this off when the content ends
            // right after the OID.
            this.Parameters.SetAllowEncoding(true);
        }

        public override void WriteTo(AsnBuffer output)
        {
            AsnBuffer buffer = new AsnBuffer();
            this.AlgorithmOid.WriteTo(buffer);
            // To write the OID alone, a caller must turn off AllowEncoding on Parameters.
            // Otherwise whatever Parameters holds is written after the OID.
            if (this.Parameters.GetAllowEncoding())
            {
                this.Parameters.WriteTo(buffer);
            }
            buffer.SetTag2(this.Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] data, int offset)
        {
            offset = this.AlgorithmOid.Decode(data, offset);
            // Returns early while the OID is incomplete. In the indefinite-length form it also
            // returns when fewer than two bytes follow the OID, because the check below must look
            // at two bytes for the end-of-contents marker.
            if (!this.AlgorithmOid.IsComplete || (this.IsIndefinite && offset + 1 >= data.Length))
            {
                return offset;
            }
            // resumed is read before InspectFirstBytes sets inspected. It is therefore true only
            // on calls after the first one that got this far.
            bool resumed = this.inspected;
            if (!this.inspected)
            {
                // The OID's full size, header plus content, is passed as consumed. Example:
                // content length 11 with a 2-byte header and 9-byte OID gives 11 >= 11, so
                // parameters are marked absent.
                this.InspectFirstBytes(this.AlgorithmOid.HeaderLength + this.AlgorithmOid.ContentLength, data, offset);
            }
            if (this.Parameters.GetAllowEncoding())
            {
                if (!resumed)
                {
                    // A parser is chosen only on the first pass. An OID that is not listed keeps
                    // the generic element from the constructor.
                    if (this.AlgorithmOid.Oid.Equals("1.2.840.113549.1.1.10"))
                    {
                        this.Parameters = new PssParameters();
                    }
                    else if (this.AlgorithmOid.Oid.Equals("1.2.840.10045.2.1"))
                    {
                        this.Parameters = new Asn1ObjectIdentifier();
                    }
                    else if (this.AlgorithmOid.Oid.Equals("1.2.840.113549.1.1.7"))
                    {
                        this.Parameters = new DigestAlgorithmParameters();
                    }
                    else if (this.AlgorithmOid.Oid.Equals("1.2.840.113549.1.1.9"))
                    {
                        this.Parameters = new Asn1OctetString();
                    }
                    else if (this.AlgorithmOid.Oid.Equals("1.2.840.113549.3.2"))
                    {
                        this.Parameters = new Rc2Parameters();
                    }
                    else if (this.AlgorithmOid.Oid.Equals("2.16.840.1.101.3.4.1.6") || this.AlgorithmOid.Oid.Equals("2.16.840.1.101.3.4.1.26") || this.AlgorithmOid.Oid.Equals("2.16.840.1.101.3.4.1.46"))
                    {
                        this.Parameters = new CbcParameters();
                    }
                }

                // A parser chosen here is kept for later calls, so when decoding resumes it
                // continues with the same parser.
                offset = this.Parameters.Decode(data, offset);
                if (!this.Parameters.IsComplete)
                {
                    return offset;
                }
                this.Parameters.UseDecodedTag();
            }
            // Reached either when parameters are absent or when they have been decoded completely.
            offset = base.DecodeEndOfContents(data, offset);
            return offset;
        }

        /// <summary>
        /// Indefinite length: two zero bytes at offset form the end-of-contents marker, so no
        /// parameters follow. Definite length: parameters are absent when the OID used up all of
        /// the content. In all other cases the current AllowEncoding setting is kept.
        /// </summary>
        protected internal void InspectFirstBytes(int consumed, byte[] data, int offset)
        {
            if (this.IsIndefinite)
            {
                if (this.ReadByte(data, offset) == 0 && this.ReadByte(data, offset + 1) == 0)
                {
                    this.Parameters.SetAllowEncoding(false);
                }
            }
            else if (consumed >= this.ContentLength)
            {
                this.Parameters.SetAllowEncoding(false);
            }
            this.inspected = true;
        }
    }

    /// <summary>
    /// Subclasses with no behaviour of their own. They differ from their base only in type.
    /// </summary>
    internal class PrimaryAlgorithmIdentifier : AlgorithmIdentifier2
    {
    }

    internal class SecondaryAlgorithmIdentifier : AlgorithmIdentifier2
    {
    }

    internal class SignatureIntegerValue : Asn1OctetString
    {
    }

    internal class VersionNumber : Asn1Integer
    {
    }

    /// <summary>
    /// An octet string carried under tag 128 (0x80, primitive context [0]) instead of the universal
    /// tag. ContentInfo2 uses it as the identifier when its version is 2.
    /// </summary>
    internal class ContextTaggedInteger : Asn1OctetString
    {
        public ContextTaggedInteger()
        {
            this.Tag = 128;
        }
    }

    /// <summary>
    /// A SEQUENCE of a version, an identifier chosen by that version, an algorithm identifier and
    /// an octet string. Version 0 selects the name-and-integer form and version 2 the [0]-tagged
    /// octet string; any other version writes and reads neither.
    /// </summary>
    internal class ContentInfo2 : Asn1Element
    {
        internal VersionNumber Version = new VersionNumber();

        internal EncryptedContent IssuerAndSerial = new EncryptedContent();

        internal ContextTaggedInteger SubjectKeyId = new ContextTaggedInteger();

        internal PrimaryAlgorithmIdentifier KeyEncryptionAlgorithm = new PrimaryAlgorithmIdentifier();

        internal SignatureIntegerValue EncryptedKey = new SignatureIntegerValue();

        public ContentInfo2()
        {
            this.Tag = 48;
        }

        public override void WriteTo(AsnBuffer output)
        {
            AsnBuffer buffer = new AsnBuffer();
            this.Version.WriteTo(buffer);
            // Writing follows Version.Value, so a caller must set the version that matches the
            // identifier it filled in. The other identifier is ignored.
            if (this.Version.Value == 0)
            {
                this.IssuerAndSerial.WriteTo(buffer);
            }
            else if (this.Version.Value == 2)
            {
                this.SubjectKeyId.WriteTo(buffer);
            }
            this.KeyEncryptionAlgorithm.WriteTo(buffer);
            this.EncryptedKey.WriteTo(buffer);
            buffer.SetTag2(this.Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] data, int offset)
        {
            offset = this.Version.Decode(data, offset);
            if (!this.Version.IsComplete)
            {
                return offset;
            }
            // The version must be complete before this branch, because its value decides which
            // identifier is read next.
            if (this.Version.Value == 0)
            {
                offset = this.IssuerAndSerial.Decode(data, offset);
                if (!this.IssuerAndSerial.IsComplete)
                {
                    return offset;
                }
            }
            else if (this.Version.Value == 2)
            {
                offset = this.SubjectKeyId.Decode(data, offset);
                if (!this.SubjectKeyId.IsComplete)
                {
                    return offset;
                }
            }
            offset = this.KeyEncryptionAlgorithm.Decode(data, offset);
            if (!this.KeyEncryptionAlgorithm.IsComplete)
            {
                return offset;
            }
            offset = this.EncryptedKey.Decode(data, offset);
            if (!this.EncryptedKey.IsComplete)
            {
                return offset;
            }
            offset = base.DecodeEndOfContents(data, offset);
            return offset;
        }
    }

    internal class ObjectIdentifierBase : Asn1ObjectIdentifier
    {
    }

    /// <summary>
    /// A SET (tag 49) of ContentInfo2 records, checked and written the same way as RdnSet.
    /// </summary>
    internal class ContentInfoSequence2 : Asn1Constructed
    {
        public ContentInfoSequence2()
        {
            this.Tag = 49;
        }

        public override void WriteTo(AsnBuffer output)
        {
            AsnBuffer buffer = new AsnBuffer();
            for (int i = 0; i < this.Elements.Count; i++)
            {
                if (!(this.Elements[i] is ContentInfo2))
                    throw new CngException(222, "Type validation error in RDNSequence.");
                ((ContentInfo2)this.Elements[i]).WriteTo(buffer);
            }
            buffer.SetTag2(this.Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override Asn1Element CreateNextElement()
        {
            return new ContentInfo2();
        }
    }

    /// <summary>
    /// A SEQUENCE of a content-type OID, an algorithm identifier and an octet string that can be
    /// streamed. The parameterless constructor tags the body 128 (primitive [0]). The sink
    /// constructor tags it 160 (constructed [0]) and passes the sink on, so body chunks go to the
    /// sink instead of into memory.
    /// </summary>
    internal class SignedAttributesBlock : Asn1Element
    {
        internal OctetStringStream EncryptedBody;

        internal ObjectIdentifierBase ContentType = new ObjectIdentifierBase();

        internal SecondaryAlgorithmIdentifier EncryptionAlgorithm = new SecondaryAlgorithmIdentifier();

        public SignedAttributesBlock()
        {
            this.Tag = 48;
            this.EncryptedBody = new OctetStringStream();
            this.EncryptedBody.SetTag(128);
        }

        public SignedAttributesBlock(IBlockSink sink)
        {
            this.Tag = 48;
            this.EncryptedBody = new OctetStringStream(sink);
            this.EncryptedBody.SetTag(160);
        }

        public override void WriteTo(AsnBuffer output)
        {
            AsnBuffer buffer = new AsnBuffer();
            this.ContentType.WriteTo(buffer);
            this.EncryptionAlgorithm.WriteTo(buffer);
            this.EncryptedBody.WriteTo(buffer);
            buffer.SetTag2(this.Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] data, int offset)
        {
            // The three fields are read in order, and each must be complete before the next is
            // tried.
            offset = this.ContentType.Decode(data, offset);
            if (!this.ContentType.IsComplete)
            {
                return offset;
            }
            offset = this.EncryptionAlgorithm.Decode(data, offset);
            if (!this.EncryptionAlgorithm.IsComplete)
            {
                return offset;
            }
            offset = this.EncryptedBody.Decode(data, offset);
            if (!this.EncryptedBody.IsComplete)
            {
                return offset;
            }
            offset = base.DecodeEndOfContents(data, offset);
            return offset;
        }
    }

    /// <summary>
    /// Extends ContentParser with an optional [1] attribute set, an octet string (Mac) and an
    /// optional [2] element. These follow three inherited members, _IEb, _QUB and _nyB, which are
    /// written and decoded first.
    /// </summary>
    internal class SignedPayload : ContentParser
    {
        /// <summary>
        /// Each flag makes its optional-tag peek happen once. A resumed decode therefore keeps the
        /// first decision instead of peeking at a byte inside the optional part.
        /// </summary>
        private bool authAttributesChecked;

        private bool unauthAttributesChecked;

        internal IndefiniteAttributeSet AuthAttributes = new IndefiniteAttributeSet();

        internal Asn1OctetString Mac = new Asn1OctetString();

        internal Asn1Any UnauthAttributes = new Asn1Any();

        public SignedPayload()
        {
            // Both optional parts start switched off. Decoding switches them on only when their
            // tag byte is seen, so a caller building an object for writing must switch them on
            // itself.
            this.AuthAttributes.SetAllowEncoding(false);
            this.AuthAttributes.Tag = 161;

            this.UnauthAttributes.SetAllowEncoding(false);
            this.UnauthAttributes.Tag = 162;
        }

        public SignedPayload(IBlockSink sink)
        : base(sink)
        {
            this.AuthAttributes.SetAllowEncoding(false);
            this.AuthAttributes.Tag = 161;

            this.UnauthAttributes.SetAllowEncoding(false);
            this.UnauthAttributes.Tag = 162;
        }

        public override void WriteTo(AsnBuffer output)
        {
            AsnBuffer buffer = new AsnBuffer();
            this._IEb.WriteTo(buffer);
            this._QUB.WriteTo(buffer);
            this._nyB.WriteTo(buffer);
            if (this.AuthAttributes.GetAllowEncoding())
            {
                this.AuthAttributes.SetTag(161);
                this.AuthAttributes.WriteTo(buffer);
            }
            this.Mac.WriteTo(buffer);
            if (this.UnauthAttributes.GetAllowEncoding())
            {
                this.UnauthAttributes.SetTag(162);
                this.UnauthAttributes.WriteTo(buffer);
            }
            buffer.SetTag2(base.Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] data, int offset)
        {
            offset = this._IEb.Decode(data, offset);
            if (!this._IEb.IsComplete)
            {
                return offset;
            }

            offset = this._QUB.Decode(data, offset);
            if (!this._QUB.IsComplete)
            {
                return offset;
            }

            offset = this._nyB.Decode(data, offset);
            if (!this._nyB.IsComplete)
            {
                return offset;
            }

            // The peek needs at least one byte after the three inherited members. With none left,
            // the method returns and the check waits for more data.
            if (!this.authAttributesChecked)
            {
                if (offset >= data.Length)
                {
                    return offset;
                }
                this.InspectOptionalTag161(data, offset);
            }

            // When present, the attribute set must be complete before Mac is read.
            if (this.AuthAttributes.GetAllowEncoding())
            {
                offset = this.AuthAttributes.Decode(data, offset);
                if (!this.AuthAttributes.IsComplete)
                {
                    return offset;
                }
            }

            offset = this.Mac.Decode(data, offset);
            if (!this.Mac.IsComplete)
            {
                return offset;
            }

            // The [2] part is looked for only when bytes remain after Mac. If the buffer ends
            // exactly there, no check is made and the flag stays unset, so a later call with more
            // data can still make it.
            if (offset < data.Length)
            {
                if (!this.unauthAttributesChecked)
                {
                    this.InspectOptionalTag162(data, offset);
                }
                if (this.UnauthAttributes.GetAllowEncoding())
                {
                    offset = this.UnauthAttributes.Decode(data, offset);
                }
            }

            offset = base.DecodeEndOfContents(data, offset);
            return offset;
        }

        /// <summary>
        /// The attribute set is switched on only when the next byte is 161. Any other byte switches
        /// it off, so Mac is read at that position.
        /// </summary>
        protected internal void InspectOptionalTag161(byte[] data, int offset)
        {
            if (base.ReadByte(data, offset) == 161) {
                this.AuthAttributes.SetAllowEncoding(true);
            } else {
                this.AuthAttributes.SetAllowEncoding(false);
            }
            this.authAttributesChecked = true;
        }

        /// <summary>
        /// The same test for byte 162. Here the part being enabled or disabled is the element read
        /// after Mac.
        /// </summary>
        protected internal void InspectOptionalTag162(byte[] data, int offset)
        {
            if (base.ReadByte(data, offset) == 162) {
                this.UnauthAttributes.SetAllowEncoding(true);
            } else {
                this.UnauthAttributes.SetAllowEncoding(false);
            }
            this.unauthAttributesChecked = true;
        }
    }

    /// <summary>
    /// An explicit tag around one inner element, whose full encoding forms the content. Decode
    /// creates a generic inner when none is set, while DecodeWrapped lets the caller supply the
    /// inner parser.
    /// </summary>
    internal class TaggedAsn1Wrapper : Asn1Element
    {
        internal Asn1Element Inner;

        public TaggedAsn1Wrapper()
        {
            this.Tag = 160;
        }

        public TaggedAsn1Wrapper(int tag)
        {
            this.Tag = tag;
        }

        public override void WriteTo(AsnBuffer output)
        {
            AsnBuffer buffer = new AsnBuffer();
            // Inner must be set before writing, because its encoding is the entire content of the
            // tagged wrapper.
            this.Inner.WriteTo(buffer);
            buffer.SetTag2(this.Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }

        public override int Decode(byte[] data, int offset)
        {
            if (this.IsComplete)
            {
                return offset;
            }

            // base.Decode handles this wrapper's own tag and length. DecodeContent below returns
            // the offset unchanged, so that call consumes no content and leaves it for Inner.
            offset = base.Decode(data, offset);
            if (this.Inner == null)
            {
                // The generic element is created once and kept, so a resumed call continues with
                // the same inner object.
                this.Inner = new Asn1Element();
            }
            offset = this.Inner.Decode(data, offset);
            if (!this.Inner.IsComplete)
            {
                return offset;
            }
            offset = base.DecodeEndOfContents(data, offset);
            return offset;
        }

        public int DecodeWrapped(byte[] data, int offset, Asn1Element inner)
        {
            // This path has no IsComplete guard at the top. The supplied inner is used only while
            // Inner is still null, so on a resume the first object is kept and later arguments are
            // ignored.
            offset = base.Decode(data, offset);
            if (this.Inner == null)
            {
                this.Inner = inner;
            }
            // A completed Inner is skipped. A call that lacked only the end-of-contents bytes
            // therefore does not decode the inner element twice.
            if (!this.Inner.IsComplete)
            {
                offset = this.Inner.Decode(data, offset);
                if (!this.Inner.IsComplete)
                {
                    return offset;
                }
            }
            offset = base.DecodeEndOfContents(data, offset);
            return offset;
        }

        protected internal override int DecodeContent(byte[] data, int offset)
        {
            return offset;
        }
    }

	/// <summary>
	/// An octet string that can pass its content to an IBlockSink while decoding instead of keeping
	/// it in Content. It handles primitive values, constructed values of definite length, and the
	/// indefinite form, where each chunk is a nested header followed by its bytes.
	/// </summary>
	internal class OctetStringStream : Asn1OctetString
	{
		internal IBlockSink Sink;

		/// <summary>
		/// Counts the bytes of a primitive definite value already passed to Sink across calls, so a
		/// value split over several buffers resumes where it stopped.
		/// </summary>
		internal int BytesWritten;

		public OctetStringStream()
		{
			this.Tag = 4;
		}

		public OctetStringStream(IBlockSink sink)
		{
			this.Tag = 4;
			this.Sink = sink;
			this.BytesWritten = 0;
		}

		public override void WriteTo(AsnBuffer output)
		{
			// Empty content is written as a constructed header (tag ORed with 32) with definite
			// lengths switched off, not as an empty primitive string.
			if (this.Content.Length == 0)
			{
				AsnBuffer buffer = new AsnBuffer();
				buffer.SetDefiniteLengths(false);
				buffer.SetTag2(this.Tag | 32);
				output.WriteEncoded(buffer.FinishEncoding());
				return;
			}
			base.WriteTo(output);
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			if (this.IsIndefinite)
			{
				while (!this.IsComplete)
				{
					// HeaderDecoded is cleared so DecodeHeader reads the next chunk header into
					// this element's own fields. IsIndefinite is then set back to true because
					// that header read can change it.
					this.HeaderDecoded = false;
					int chunkStart = this.DecodeHeader(data, offset);
					this.IsIndefinite = true;
					if (this.IsComplete)
					{
						break;
					}
					// If the header could not be read, the offset before the chunk is returned, so
					// the next call starts again at that header.
					if (!this.HeaderDecoded)
					{
						this.HeaderDecoded = true;
						return offset;
					}
					if (this.IsComplete)
					{
						break;
					}
					// A chunk is taken only when it has a positive tag and at least one byte of
					// the buffer follows it. Otherwise the offset before the chunk is returned and
					// the chunk is read again later. Example: chunkStart 20, length 10 and data
					// length 30 returns.
					if (this.DecodedTag <= 0 || chunkStart + this.ContentLength >= data.Length)
					{
						return offset;
					}
					if (this.Sink != null)
					{
						this.Sink.WriteBlockBuffer(data, chunkStart, this.ContentLength);
					}
					else
					{
						// Without a sink, chunks are appended to Content. Example: 5 bytes already
						// held plus a 3-byte chunk gives an 8-byte Content, with the older bytes
						// first.
						byte[] previous = ByteArrayHelper._kvA(this.Content);
						this.Content = new byte[previous.Length + this.ContentLength];
						Array.Copy(previous, 0, this.Content, 0, previous.Length);
						Array.Copy(data, chunkStart, this.Content, previous.Length, this.ContentLength);
					}
					// The next chunk header starts right after this chunk's bytes.
					offset = chunkStart + this.ContentLength;
				}
			}
			else
			{
				// Definite form, whole-value path: it needs the header already read, nothing
				// streamed yet, and the complete value inside the buffer.
				if (this.HeaderDecoded && this.BytesWritten == 0 && offset + this.ContentLength <= data.Length)
				{
					// A constructed definite value: its inner chunks are read as in the indefinite
					// form, within the bound end. The element is then marked complete and end
					// returned, without an end-of-contents step.
					if ((this.DecodedTag & 32) == 32)
					{
						int end = offset + this.ContentLength;
						while (!this.IsComplete && offset < end)
						{
							this.HeaderDecoded = false;
							int chunkStart = this.DecodeHeader(data, offset);
							// A chunk header that reaches past end, or a header read that marks
							// completion, ends the inner loop.
							if (this.IsComplete || chunkStart > end)
							{
								break;
							}
							if (!this.HeaderDecoded)
							{
								this.HeaderDecoded = true;
								break;
							}
							if (this.DecodedTag <= 0 || chunkStart + this.ContentLength > data.Length)
							{
								break;
							}
							if (this.Sink != null)
							{
								this.Sink.WriteBlockBuffer(data, chunkStart, this.ContentLength);
							}
							else
							{
								byte[] previous = ByteArrayHelper._kvA(this.Content);
								this.Content = new byte[previous.Length + this.ContentLength];
								Array.Copy(previous, 0, this.Content, 0, previous.Length);
								Array.Copy(data, chunkStart, this.Content, previous.Length, this.ContentLength);
							}
							offset = chunkStart + this.ContentLength;
						}
						this.IsComplete = true;
						return end;
					}
					// A primitive value that is wholly present is either streamed to the sink in
					// one call or copied into Content.
					if (this.Sink != null)
					{
						this.Sink.WriteBlockBuffer(data, offset, this.ContentLength);
					}
					else
					{
						this.Content = ByteArrayHelper._xgA(data, offset, this.ContentLength);
					}
					offset += this.ContentLength;
				}
				else if (this.HeaderDecoded && this.Sink != null && (this.DecodedTag & 32) == 0)
				{
					// Streams a primitive value split across buffers, taking whichever is smaller:
					// what is left of the value or what is left of the buffer. Example:
					// ContentLength 100, BytesWritten 60 and 25 bytes left writes 25, raises
					// BytesWritten to 85 and returns to wait.
					int count = Math.Min(this.ContentLength - this.BytesWritten, data.Length - offset);
					this.Sink.WriteBlockBuffer(data, offset, count);
					offset += count;
					this.BytesWritten += count;
					if (this.BytesWritten < this.ContentLength)
					{
						return offset;
					}
				}
				else
				{
					// Without a sink, or when constructed, a partial definite value waits until
					// all of it is in the buffer.
					return offset;
				}
			}
			offset = base.DecodeEndOfContents(data, offset);
			return offset;
		}
	}

    /// <summary>
    /// A SEQUENCE of a content-type OID and an optional [0] explicit wrapper whose inner parser is
    /// chosen from that OID. An OID that is not listed throws code 224.
    /// </summary>
    internal class ContentInfoBody : Asn1Element
    {
        public const int UnrecognizedContentTypeCode = 224;

        /// <summary>
        /// The parser chosen from the OID. It is created once, passed to
        /// ExplicitContent.DecodeWrapped, and kept across resumed calls.
        /// </summary>
        internal Asn1Element ContentObject;

        /// <summary>
        /// Passed to the parsers that accept a sink. It is null when the parameterless constructor
        /// was used.
        /// </summary>
        private IBlockSink sink;

        internal ObjectIdentifierBase ContentType = new ObjectIdentifierBase();

        internal TaggedAsn1Wrapper ExplicitContent = new TaggedAsn1Wrapper(160);

        public ContentInfoBody()
        {
            this.Tag = 48;
        }

        public ContentInfoBody(IBlockSink sink)
        {
            this.sink = sink;
            this.Tag = 48;
        }

        public override void WriteTo(AsnBuffer output)
        {
            AsnBuffer buffer = new AsnBuffer();
            this.ContentType.WriteTo(buffer);
            if (this.ExplicitContent.GetAllowEncoding())
            {
                this.ExplicitContent.WriteTo(buffer);
            }
            buffer.SetTag2(this.Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] data, int offset)
        {
            // ContentType is decoded only until it is complete, because a resumed call enters this
            // method again from the top.
            if (!this.ContentType.IsComplete)
            {
                offset = this.ContentType.Decode(data, offset);
                if (!this.ContentType.IsComplete)
                {
                    return offset;
                }
            }
            // The OID's total size, used to see whether definite-length content ends right after
            // it.
            int consumed = this.ContentType.HeaderLength + this.ContentType.ContentLength;
            if (this.IsIndefinite)
            {
                // Two bytes are needed to test for the end-of-contents marker. The marker test
                // below runs only before any parser exists, so it is not applied to bytes of the
                // wrapped content.
                if (offset + 1 >= data.Length)
                {
                    return offset;
                }
                if (this.ContentObject == null && this.ReadByte(data, offset) == 0 && this.ReadByte(data, offset + 1) == 0)
                {
                    this.ExplicitContent.SetAllowEncoding(false);
                }
            }
            else if (consumed >= this.ContentLength)
            {
                // The content ends at the OID, so the wrapper is marked absent and is not written
                // later.
                this.ExplicitContent.SetAllowEncoding(false);
            }
            if (this.ExplicitContent.GetAllowEncoding())
            {
                // The parser is picked only once. A resumed call reuses the object that already
                // holds the partial state.
                if (this.ContentObject == null)
                {
                    if (this.ContentType.Oid.Equals("1.2.840.113549.1.7.3"))
                    {
                        this.ContentObject = new ContentParser(this.sink);
                    }
                    else if (this.ContentType.Oid.Equals("1.2.840.113549.1.7.2"))
                    {
                        this.ContentObject = new SignedData(this.sink);
                    }
                    else if (this.ContentType.Oid.Equals("1.2.840.113549.1.7.1"))
                    {
                        this.ContentObject = new OctetStringStream(this.sink);
                    }
                    else if (this.ContentType.Oid.Equals("1.2.840.113549.1.9.16.1.9"))
                    {
                        this.ContentObject = new OriginatorInfo(this.sink);
                    }
                    else if (this.ContentType.Oid.Equals("1.2.840.113549.1.7.6"))
                    {
                        this.ContentObject = new EncryptedContentInfo();
                    }
                    else if (this.ContentType.Oid.Equals("1.2.840.113549.1.9.16.1.4"))
                    {
                        this.ContentObject = new RawCertificationRequest();
                    }
                    else if (this.ContentType.Oid.Equals("1.3.6.1.5.5.7.12.3"))
                    {
                        this.ContentObject = new UnparsedOctets();
                    }
                    else
                    {
                        // The last listed OID builds a SignedPayload. Anything else throws, with
                        // the OID added to the message.
                        if (!this.ContentType.Oid.Equals("1.2.840.113549.1.9.16.1.23"))
                        {
                            throw new CngException(UnrecognizedContentTypeCode, "Unrecognized Content-Type object identifier " + this.ContentType.Oid);
                        }
                        this.ContentObject = new SignedPayload(this.sink);
                    }
                }
                if (!this.ExplicitContent.IsComplete)
                {
                    // The wrapper reads its own tag, then lets ContentObject decode the content.
                    // When the input runs short, the offset reached so far goes back to the
                    // caller.
                    offset = this.ExplicitContent.DecodeWrapped(data, offset, this.ContentObject);
                    if (!this.ExplicitContent.IsComplete)
                    {
                        return offset;
                    }
                }
            }
            // The end-of-contents step runs only when the wrapper is absent or complete.
            if (this.ExplicitContent.GetAllowEncoding() && !this.ExplicitContent.IsComplete)
            {
                return offset;
            }
            offset = base.DecodeEndOfContents(data, offset);
            return offset;
        }
    }

    /// <summary>
    /// A sequence of SignerInfo2 items read until the list's own content ends. A buffer that ends
    /// inside an item leaves the list incomplete, so a later call starts that item again.
    /// </summary>
    internal class SignerInfoList : Asn1Element
    {
        internal Asn1Io.ChunkList Items = new Asn1Io.ChunkList();

        public SignerInfoList()
        {
            this.Tag = 48;
        }

        protected internal override int DecodeContent(byte[] data, int offset)
        {
            // Only finished items are added, and the loop ends with the list's content.
            while (base.HasMoreData(data, offset))
            {
                SignerInfo2 item = new SignerInfo2();
                int start = offset;
                offset = item.Decode(data, offset);
                if (!item.IsComplete)
                {
                    // Nothing consumed by the partial item is kept, so the caller must still hold
                    // those bytes when it calls again.
                    return start;
                }
                this.Items.Add(item);
            }
            offset = base.DecodeEndOfContents(data, offset);
            return offset;
        }

        public override void WriteTo(AsnBuffer output)
        {
            AsnBuffer buffer = new AsnBuffer();
            // Each item is cast to SignerInfo2. Decoding adds only SignerInfo2 objects, so other
            // types must never be put into Items.
            for (int i = 0; i < this.Items.Count; i++)
            {
                ((SignerInfo2)this.Items[i]).WriteTo(buffer);
            }
            buffer.SetTag2(this.Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }
    }

    /// <summary>
    /// A SEQUENCE of two big integers, Modulus then Exponent, read in that order.
    /// SubjectPublicKeyInfo builds it for one of its OIDs.
    /// </summary>
    internal class RsaPublicKey : Asn1Element
    {
        internal Asn1BigInteger Modulus = new Asn1BigInteger();

        internal Asn1BigInteger Exponent = new Asn1BigInteger();

        public RsaPublicKey()
        {
            this.Tag = 48;
        }

        public override void WriteTo(AsnBuffer output)
        {
            AsnBuffer buffer = new AsnBuffer();
            this.Modulus.WriteTo(buffer);
            this.Exponent.WriteTo(buffer);
            buffer.SetTag2(this.Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] data, int offset)
        {
            offset = this.Modulus.Decode(data, offset);
            if (!this.Modulus.IsComplete)
            {
                return offset;
            }
            offset = this.Exponent.Decode(data, offset);
            if (!this.Exponent.IsComplete)
            {
                return offset;
            }
            offset = base.DecodeEndOfContents(data, offset);
            return offset;
        }
    }

    /// <summary>
    /// Write-only: no DecodeContent override is given. It writes a SEQUENCE holding an algorithm
    /// SEQUENCE of two OIDs, the fixed 1.2.840.10045.2.1 and then CurveOid, followed by PublicPoint
    /// written by WriteUnsignedBytes with argument 3.
    /// </summary>
    internal class EcPublicKeyInfo2 : Asn1Element
    {
        internal string CurveOid;

        internal byte[] PublicPoint;

        public EcPublicKeyInfo2()
        {
            this.Tag = 48;
        }

        public override void WriteTo(AsnBuffer output)
        {
            // The inner algorithm sequence is finished in its own buffer first, then embedded in
            // the outer buffer before the point bytes.
            AsnBuffer algorithm = new AsnBuffer();
            algorithm.BeginSequence();
            algorithm.WriteObjectId("1.2.840.10045.2.1");
            algorithm.WriteObjectId(this.CurveOid);
            AsnBuffer outer = new AsnBuffer();
            outer.BeginSequence();
            outer.WriteEncoded(algorithm.FinishEncoding());
            outer.WriteUnsignedBytes(this.PublicPoint, 3);
            output.WriteEncoded(outer.FinishEncoding());
        }
    }

    /// <summary>
    /// Write-only, with the same outer shape as EcPublicKeyInfo2 but one OID in the inner sequence.
    /// It nests Begin and End calls on a single buffer, so each EndSequence must close the most
    /// recent begin: the inner one before the key bytes, the outer one after.
    /// </summary>
    internal class PublicKeyEncoder : Asn1Element
    {
        internal string AlgorithmOid;

        internal byte[] KeyBytes;

        public PublicKeyEncoder()
        {
            this.Tag = 48;
        }

        public override void WriteTo(AsnBuffer output)
        {
            AsnBuffer buffer = new AsnBuffer();
            buffer.BeginSequenceBlock();
            buffer.BeginSequenceBlock();
            buffer.WriteObjectId(this.AlgorithmOid);
            buffer.EndSequence();
            buffer.WriteUnsignedBytes(this.KeyBytes, 3);
            buffer.EndSequence();
            output.WriteEncoded(buffer.FinishEncoding());
        }
    }

    /// <summary>
    /// A SEQUENCE of two time values, NotBefore then NotAfter, read in order.
    /// </summary>
    internal class PairSequence : Asn1Element
    {
        internal Asn1Time NotBefore = new Asn1Time();

        internal Asn1Time NotAfter = new Asn1Time();

        public PairSequence()
        {
            this.Tag = 48;
        }

        public override void WriteTo(AsnBuffer output)
        {
            AsnBuffer buffer = new AsnBuffer();
            this.NotBefore.WriteTo(buffer);
            this.NotAfter.WriteTo(buffer);
            buffer.SetTag2(this.Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] data, int offset)
        {
            offset = this.NotBefore.Decode(data, offset);
            if (!this.NotBefore.IsComplete)
            {
                return offset;
            }
            offset = this.NotAfter.Decode(data, offset);
            if (!this.NotAfter.IsComplete)
            {
                return offset;
            }
            offset = base.DecodeEndOfContents(data, offset);
            return offset;
        }
    }

    /// <summary>
    /// A SEQUENCE of an algorithm identifier and a bit string. Once both have decoded, the bit
    /// string content is turned into PublicKey according to the algorithm OID.
    /// </summary>
    internal class SubjectPublicKeyInfo : Asn1Element
    {
        public const int UnrecognizedKeyCode = 225;

        internal Asn1Element PublicKey;

        internal AlgorithmIdentifier2 Algorithm = new AlgorithmIdentifier2();

        internal Asn1BitString KeyBits = new Asn1BitString();

        public SubjectPublicKeyInfo()
        {
            this.Tag = 48;
        }

        public override void WriteTo(AsnBuffer output)
        {
            AsnBuffer buffer = new AsnBuffer();
            this.Algorithm.WriteTo(buffer);
            this.KeyBits.WriteTo(buffer);
            buffer.SetTag2(this.Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] data, int offset)
        {
            offset = this.Algorithm.Decode(data, offset);
            if (!this.Algorithm.IsComplete)
            {
                return offset;
            }
            offset = this.KeyBits.Decode(data, offset);
            if (!this.KeyBits.IsComplete)
            {
                return offset;
            }
            byte[] bits = this.KeyBits.Content;
            // The first content byte must be 0. Any other value throws code 225 before the OID is
            // even looked at.
            if (bits[0] != 0)
            {
                throw new CngException(UnrecognizedKeyCode, "Unrecognized public key format.");
            }
            // keyData drops that leading byte. Example: a 271-byte content yields 270 key bytes.
            byte[] keyData = new byte[bits.Length - 1];
            Array.Copy(bits, 1, keyData, 0, keyData.Length);
            if (this.Algorithm.AlgorithmOid.Oid.Equals("1.2.840.113549.1.1.1"))
            {
                this.PublicKey = new RsaPublicKey();
                // keyData is a complete buffer read from offset 0, and the returned offset is not
                // used.
                this.PublicKey.Decode(keyData, 0);
            }
            else if (this.Algorithm.AlgorithmOid.Oid.Equals("1.2.840.10040.4.1"))
            {
                this.PublicKey = new Asn1BigInteger();
                this.PublicKey.Decode(keyData, 0);
            }
            else if (this.Algorithm.AlgorithmOid.Oid.Equals("1.2.840.10045.2.1"))
            {
                // For this OID and the two below, the key bytes are passed to the Asn1BitString
                // constructor instead of being decoded as ASN.1.
                this.PublicKey = new Asn1BitString(keyData);
            }
            else if (this.Algorithm.AlgorithmOid.Oid.Equals("1.3.101.112") || this.Algorithm.AlgorithmOid.Oid.Equals("1.3.101.113"))
            {
                this.PublicKey = new Asn1BitString(keyData);
            }
            else
            {
                throw new CngException(UnrecognizedKeyCode, "Unrecognized public key format (algorithm: " + this.Algorithm.AlgorithmOid.Oid + ").");
            }
            offset = base.DecodeEndOfContents(data, offset);
            return offset;
        }
    }

    /// <summary>
    /// A SEQUENCE laid out as an optional [0] version, an integer, an algorithm identifier, a name,
    /// a pair of times, another name and public-key info. Optional parts tagged 161, 162 and 163
    /// may follow. Each optional tag is peeked once and remembered in a flag, so resumed decodes
    /// keep the same decisions.
    /// </summary>
    internal class PrivateKeyInfo : Asn1Element
    {
        private bool issuerUniqueIdChecked;

        private bool subjectUniqueIdChecked;

        private bool extensionsChecked;

        /// <summary>
        /// Remembers that the 160 byte was seen. A resumed call then continues decoding the version
        /// even though the byte at the new offset is no longer 160.
        /// </summary>
        private bool versionStarted;

        internal TaggedAsn1Wrapper Version = new TaggedAsn1Wrapper(160);

        internal OctetStringBody SerialNumber = new OctetStringBody();

        internal AlgorithmIdentifier2 SignatureAlgorithm = new AlgorithmIdentifier2();

        internal ConstructedOctets Issuer = new ConstructedOctets();

        internal PairSequence Validity = new PairSequence();

        internal ConstructedOctets Subject = new ConstructedOctets();

        internal SubjectPublicKeyInfo PublicKeyInfo = new SubjectPublicKeyInfo();

        internal Asn1Any IssuerUniqueId = new Asn1Any();

        internal Asn1Any SubjectUniqueId = new Asn1Any();

        internal Asn1Any Extensions = new Asn1Any();

        public PrivateKeyInfo()
        {
            this.Tag = 48;
            this.IssuerUniqueId.SetTag(161);
            this.SubjectUniqueId.SetTag(162);
            this.Extensions.SetTag(163);
            this.IssuerUniqueId.SetAllowEncoding(false);
            this.SubjectUniqueId.SetAllowEncoding(false);
            this.Extensions.SetAllowEncoding(false);
            // The [0] wrapper's inner is a VersionNumber, so decoding reads an integer into it.
            // WriteTo includes the wrapper only while its AllowEncoding is on.
            this.Version.Inner = new VersionNumber();
        }

        public override void WriteTo(AsnBuffer output)
        {
            AsnBuffer buffer = new AsnBuffer();
            if (this.Version.AllowEncoding)
            {
                this.Version.WriteTo(buffer);
            }
            this.SerialNumber.WriteTo(buffer);
            this.SignatureAlgorithm.WriteTo(buffer);
            this.Issuer.WriteTo(buffer);
            this.Validity.WriteTo(buffer);
            this.Subject.WriteTo(buffer);
            this.PublicKeyInfo.WriteTo(buffer);
            buffer.SetTag2(this.Tag);
            if (this.IssuerUniqueId.GetAllowEncoding())
            {
                this.IssuerUniqueId.SetTag(161);
                this.IssuerUniqueId.WriteTo(buffer);
            }
            if (this.SubjectUniqueId.GetAllowEncoding())
            {
                this.SubjectUniqueId.SetTag(162);
                this.SubjectUniqueId.WriteTo(buffer);
            }
            if (this.Extensions.GetAllowEncoding())
            {
                this.Extensions.SetTag(163);
                this.Extensions.WriteTo(buffer);
            }
            output.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] data, int offset)
        {
            // With no bytes there is nothing to peek at for the optional version, so the method
            // returns before making any decision.
            if (offset >= data.Length)
            {
                return offset;
            }
            if (this.versionStarted || this.ReadByte(data, offset) == 160)
            {
                this.versionStarted = true;
                offset = this.Version.Decode(data, offset);
                if (!this.Version.IsComplete)
                {
                    return offset;
                }
            }
            else if (!this.Version.IsComplete)
            {
                // The first byte is not 160, so the version is marked absent and WriteTo skips it
                // later.
                this.Version.SetAllowEncoding(false);
            }
            offset = this.SerialNumber.Decode(data, offset);
            if (!this.SerialNumber.IsComplete)
            {
                return offset;
            }
            offset = this.SignatureAlgorithm.Decode(data, offset);
            if (!this.SignatureAlgorithm.IsComplete)
            {
                return offset;
            }
            offset = this.Issuer.Decode(data, offset);
            if (!this.Issuer.IsComplete)
            {
                return offset;
            }
            offset = this.Validity.Decode(data, offset);
            if (!this.Validity.IsComplete)
            {
                return offset;
            }
            offset = this.Subject.Decode(data, offset);
            if (!this.Subject.IsComplete)
            {
                return offset;
            }
            offset = this.PublicKeyInfo.Decode(data, offset);
            if (!this.PublicKeyInfo.IsComplete)
            {
                return offset;
            }
            if (!this.issuerUniqueIdChecked)
            {
                // The peek needs a byte after the public-key info. Without one, the method returns
                // and the check is made on a later call.
                if (offset >= data.Length)
                {
                    return offset;
                }
                this.CheckIssuerUniqueId(data, offset);
            }
            if (this.IssuerUniqueId.GetAllowEncoding())
            {
                // The optional parts are decoded without a completion test. Each returned offset
                // feeds straight into the next peek.
                offset = this.IssuerUniqueId.Decode(data, offset);
            }
            if (!this.subjectUniqueIdChecked)
            {
                if (offset >= data.Length)
                {
                    return offset;
                }
                this.CheckSubjectUniqueId(data, offset);
            }
            if (this.SubjectUniqueId.GetAllowEncoding())
            {
                offset = this.SubjectUniqueId.Decode(data, offset);
            }
            if (!this.extensionsChecked)
            {
                if (offset >= data.Length)
                {
                    return offset;
                }
                this.CheckExtensions(data, offset);
            }
            if (this.Extensions.GetAllowEncoding())
            {
                offset = this.Extensions.Decode(data, offset);
            }
            offset = base.DecodeEndOfContents(data, offset);
            return offset;
        }

        /// <summary>
        /// Switches the part on only when the byte is 161. It never switches it off, so the setting
        /// from the constructor stays when the part is absent.
        /// </summary>
        private void CheckIssuerUniqueId(byte[] data, int offset)
        {
            if (base.ReadByte(data, offset) == 161)
            {
                this.IssuerUniqueId.SetAllowEncoding(true);
            }
            this.issuerUniqueIdChecked = true;
        }

        private void CheckSubjectUniqueId(byte[] data, int offset)
        {
            if (base.ReadByte(data, offset) == 162)
            {
                this.SubjectUniqueId.SetAllowEncoding(true);
            }
            this.subjectUniqueIdChecked = true;
        }

        private void CheckExtensions(byte[] data, int offset)
        {
            if (base.ReadByte(data, offset) == 163)
            {
                this.Extensions.SetAllowEncoding(true);
            }
            this.extensionsChecked = true;
        }
    }

    /// <summary>
    /// A SEQUENCE of the certificate-shaped body, an algorithm identifier and a bit string. When
    /// RawEncoding is set, WriteTo emits those bytes instead. DecodeContent here does not fill
    /// RawEncoding.
    /// </summary>
    internal class SignerInfo2 : Asn1Element
    {
        /// <summary>
        /// When set, this must hold the complete encoding of the element, tag and length included,
        /// because it is written out unchanged.
        /// </summary>
        internal byte[] RawEncoding;

        internal PrivateKeyInfo TbsCertificate = new PrivateKeyInfo();

        internal AlgorithmIdentifier2 SignatureAlgorithm = new AlgorithmIdentifier2();

        internal Asn1BitString Signature = new Asn1BitString();

        public SignerInfo2()
        {
            this.Tag = 48;
        }

        public override void WriteTo(AsnBuffer output)
        {
            if (this.RawEncoding != null)
            {
                output.WriteRaw(this.RawEncoding);
                return;
            }
            AsnBuffer buffer = new AsnBuffer();
            this.TbsCertificate.WriteTo(buffer);
            this.SignatureAlgorithm.WriteTo(buffer);
            this.Signature.WriteTo(buffer);
            buffer.SetTag2(this.Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] data, int offset)
        {
            // The body must be complete before the algorithm and the bit string are read. A short
            // buffer returns the offset reached so far.
            offset = this.TbsCertificate.Decode(data, offset);
            if (!this.TbsCertificate.IsComplete)
            {
                return offset;
            }
            offset = this.SignatureAlgorithm.Decode(data, offset);
            if (!this.SignatureAlgorithm.IsComplete)
            {
                return offset;
            }
            offset = this.Signature.Decode(data, offset);
            if (!this.Signature.IsComplete)
            {
                return offset;
            }
            offset = base.DecodeEndOfContents(data, offset);
            return offset;
        }
    }

}
