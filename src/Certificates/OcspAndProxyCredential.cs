/*
 * Builds OCSP requests for a list of certificates and checks the signed responses that come back.
 * It also packs small records into length-prefixed byte arrays and holds proxy-server credentials,
 * including a bypass-list matcher. An OcspRequestMessage keeps request state (issuer certificate,
 * target certificates, hash name, extensions, optional signing certificate). BuildRequest encodes
 * that state as DER and records one CertificateId per target, in order. ParseResponse later checks
 * the reply against those ids, so both calls must be made on the same instance with no Reset
 * between them. ProxyCredential keeps a cached authorization header that is rebuilt whenever the
 * user name, password or scheme changes.
 */
using System;
 using System.Text;


namespace Certificates
{
    #region -- class VersionedBlob -- 

    /// <summary>
    /// Pairs an integer version with a byte payload, written as two 16-bit fields followed by the
    /// payload bytes.
    /// </summary>
    internal class VersionedBlob
    {
        /// <summary>
        /// Reads the layout that Serialize writes: a 16-bit version, a 16-bit length, then exactly
        /// that many payload bytes from the same reader.
        /// </summary>
        internal VersionedBlob(ByteBuffer3 reader)
        {
            Version = reader.ReadInt16();
            // The length is read as a signed 16-bit value, while Serialize writes it as unsigned
            // 16-bit. The two agree only for payloads shorter than 32768 bytes.
            int cboborsize = reader.ReadInt16();
            Payload = reader.ReadBytes(cboborsize);
        }
        /// <summary>
        /// Constructor.
        /// </summary>
        public VersionedBlob()
        {
            // A new blob has version Slot0 and an empty payload, so Serialize gives four bytes:
            // version 0 and length 0.
            Version = Slot0;
            Payload = LineEndings.EmptyByteArray;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="encoding">Version value.</param>
        /// <param name="cborcredref">Payload bytes.</param>
        public VersionedBlob(int encoding, byte[] cborcredref)
        {
            this.Version = encoding;
            this.Payload = cborcredref;
        }


        /// <summary>
        /// Slot0 to Slot10 are the integers 0 to 10. Slot0 is the default version of the
        /// parameterless constructor.
        /// </summary>
        public const int Slot0 = 0;
        public const int Slot1 = 1;
        public const int Slot2 = 2;
        public const int Slot3 = 3;
        public const int Slot4 = 4;
        public const int Slot5 = 5;
        public const int Slot6 = 6;
        public const int Slot7 = 7;
        public const int Slot8 = 8;
        public const int Slot9 = 9;
        public const int Slot10 = 10;
        public int Version;
        public byte[] Payload = LineEndings.EmptyByteArray;

        /// <summary>
        /// Output is 4 + n bytes. For example, version 1 with a 3-byte payload gives 7 bytes: two
        /// for the version, two for the length 3, then the payload.
        /// </summary>
        public byte[] Serialize()
        {
            BigEndianBuffer cborstream = new BigEndianBuffer();
            cborstream.WriteUInt16(this.Version);
            // A null payload is written as length 0 with no bytes after it, so it reads back as a
            // zero-length array, not as null.
            int len = this.Payload != null ? this.Payload.Length : 0;
            cborstream.WriteUInt16(len);
            if (len > 0)
            {
                cborstream.AppendBytes(this.Payload);
            }
            return cborstream.ToArray();
        }
    }
    #endregion

    #region -- class EncodedRecord -- 

    /// <summary>
    /// Flat record of a revision, a digest, a status, a nonce and a signature, serialized as 32-bit
    /// integers and length-prefixed byte fields.
    /// </summary>
    internal class EncodedRecord
    {
        public int Revision;
        public byte[] Digest;
        public int Status;
        public byte[] Nonce;
        public byte[] Signature;

        /// <summary>
        /// Field order is Revision, digest length, digest, Status, nonce length, nonce, signature
        /// length, signature. Each integer takes four bytes. An all-null record gives 20 bytes. A
        /// 20-byte digest, an 8-byte nonce and no signature give 20 + 28 = 48 bytes.
        /// </summary>
        public byte[] Serialize()
        {
            BigEndianBuffer cborstream = new BigEndianBuffer();

            cborstream.WriteUInt32(this.Revision);
            // Null arrays count as length 0 and add no bytes, the same rule used for Nonce and
            // Signature below.
            int lwp = this.Digest != null ? this.Digest.Length : 0;
            cborstream.WriteUInt32(lwp);
            if (lwp > 0)
                cborstream.AppendBytes(this.Digest);
            cborstream.WriteUInt32(this.Status);
            int tcp = this.Nonce != null ? this.Nonce.Length : 0;
            cborstream.WriteUInt32(tcp);

            if (tcp > 0)
                cborstream.AppendBytes(this.Nonce);

            int tp = this.Signature != null ? this.Signature.Length : 0;
            cborstream.WriteUInt32(tp);
            if (tp > 0)
                cborstream.AppendBytes(this.Signature);

            return cborstream.ToArray();
        }
    }

    #endregion // class EncodedRecord

    #region -- class OcspRequestMessage

    /// <summary>
    /// Holds the state of one OCSP exchange. The request side is issuer certificate, target
    /// certificates, hash name, extensions and signer. The response side is responder id,
    /// production time, single responses and response extensions. The request ids produced by
    /// BuildRequest connect the two sides.
    /// </summary>
    internal class OcspRequestMessage
    {
        #region Item Getter/Setters 

        /// <summary>
        /// Nonce extension identifier.
        /// </summary>
        public const string NonceExtensionOid = "1.3.6.1.5.5.7.48.1.2";
        /// <summary>
        /// Throws code 223 when value.HasPrivateKey() is true but value.GetPkcs7WithKey() returns
        /// no bytes. In every other case the certificate is stored and BuildRequest signs with it.
        /// </summary>
        public void SetSigningCertificate(CertificateManager value)
        {
            if (value.HasPrivateKey() && value.GetPkcs7WithKey().Length <= 0)
                throw new CngException(223, "Signing Certificate must have a private key ");

            _signingCertificate = value;
        }

        public CertificateManager GetSigningCertificate()
        {
            return _signingCertificate;
        }
        /// <summary>
        /// The name is passed to ObjectIdentifiers.HashOidFromName and CryptoCompat.ComputeHash2
        /// when CertificateIds are built. The request signature in WriteSignature is computed with
        /// "SHA1" whatever this value is.
        /// </summary>
        public void SetHashAlgorithm(string value)
        {
            this._hashAlgorithm = value;
        }
        public string GetHashAlgorithm()
        {
            return _hashAlgorithm;
        }
        /// <summary>
        /// Returns the live list that ParseResponse fills, in response order. After a successful
        /// parse, entry i matches request certificate i.
        /// </summary>
        public Asn1Io.ChunkList GetSingleResponses()
        {
            return this._singleResponses;
        }
        #endregion
        #region -- Methods --

        /// <summary>
        /// Puts the hash back to "sha1", clears the targets, extensions (nonce included), signer
        /// and requestor name, and drops any parsed response. Call it before reusing the instance
        /// for a different issuer.
        /// </summary>
        public void Reset()
        {
            _issuerCertificate = ConfigurableProvider.EmptyBytes;
            _certificates.Clear();
            _auxiliaryItems.Clear();
            _requestExtensions = new Asn1Io.ChunkList();
            _hashAlgorithm = "sha1";
            _requestorName = "";
            _signingCertificate = null;
            this._requestIds.Clear();
            // Request ids are cleared above, so a response parsed after Reset fails the count
            // check in ParseResponse unless BuildRequest runs again.
            ResetResponse();
        }

        private void ResetResponse()
        {
            _responderId = "";
            _producedAt = "";
            this._singleResponses = new Asn1Io.ChunkList();
            this._responseExtensions = new Asn1Io.ChunkList();
        }

        /// <summary>
        /// Stores the issuer certificate given by ByteArrayHelper._kvA. CreateCertificateId parses
        /// it for every target, and ParseBasicResponse uses it to verify the responder.
        /// </summary>
        public void SetCertificateData(byte[] ccert)
        {
            this._issuerCertificate = ByteArrayHelper._kvA(ccert);
        }
        /// <summary>
        /// Targets are kept in insertion order. BuildRequest emits them in this order, and
        /// ParseResponse expects the single responses in the same order.
        /// </summary>
        public void AddRequestCertificate(byte[] pcreqc)
        {
            this._certificates.Add((object)pcreqc);
        }
        /// <summary>
        /// Encodes the value as a DER OCTET STRING (tag 4) and stores it as a nonce extension.
        /// SetExtension replaces any earlier nonce, so a second call keeps only the newest value.
        /// ParseBasicResponse then requires the response to echo it.
        /// </summary>
        public void AddNonce(byte[] value)
        {
            AsnBuffer asn1nonce = new AsnBuffer();
            asn1nonce.WriteTaggedOctets(value, 4);
            SetExtension(this._requestExtensions, new CertExtension(NonceExtensionOid, asn1nonce.GetEncodedBytes(), false));

        }
        /// <summary>
        /// Builds the OCSP request: a TBSRequest sequence made of an optional requestor name, the
        /// request list and optional extensions. It is wrapped in an outer sequence and, when a
        /// signing certificate is set, followed by a signature block over the exact TBSRequest
        /// bytes.
        /// </summary>
        public byte[] BuildRequest()
        {
            // Rebuilt on every call, so the ids always describe the latest encoded request.
            // Calling BuildRequest twice leaves one id per target, not two.
            _requestIds.Clear();
            AsnBuffer asn1req = new AsnBuffer();
            asn1req.BeginSequenceBlock();
            // The name is written under context tag 161 ([1], constructed) only when
            // ByteArrayHelper._fwA returns false for it.
            if (!ByteArrayHelper._fwA(this._requestorName))
            {
                asn1req.BeginContextTag(161);
                WriteRequestorName(asn1req, this._requestorName);
                asn1req.EndContext();
            }

            // Each request entry is its own sequence that wraps the encoded CertificateId. No
            // per-request extensions are written.
            asn1req.BeginSequenceBlock();
            for (int i = 0; i < this._certificates.Count; i++)
            {
                asn1req.BeginSequenceBlock();
                CertificateId REQObj;

                REQObj = CreateCertificateId(this._hashAlgorithm, this._issuerCertificate, (byte[])this._certificates[i]);

                asn1req.WriteRaw(REQObj.Encode());
                // Ids are stored in the same order the entries are encoded, and ParseResponse
                // compares response i against id i.
                this._requestIds.Add(REQObj);

                asn1req.EndSequence();
            }
            asn1req.EndSequence();
            // Extensions go under context tag 162 ([2]) and only when at least one exists, for
            // example after AddNonce.
            if (this._requestExtensions.Count > 0)
            {
                asn1req.BeginContextTag(162);
                WriteExtensions(asn1req, this._requestExtensions);
                asn1req.EndContext();
            }

            asn1req.EndSequence();

            // The signature must cover the TBSRequest bytes exactly as encoded, so those bytes are
            // captured once in temp and used both for the output and for signing.
            AsnBuffer asn1OCSPRequest = new AsnBuffer();
            asn1OCSPRequest.BeginSequenceBlock();

            byte[] temp = asn1req.GetEncodedBytes();
            asn1OCSPRequest.WriteRaw(temp);

            // Without a signing certificate the request carries no [0] optionalSignature element.
            if (this._signingCertificate != null)
            {
                asn1OCSPRequest.BeginContextTag(160);
                WriteSignature(asn1OCSPRequest, temp, this._signingCertificate);
                asn1OCSPRequest.EndContext();
            }
            asn1OCSPRequest.EndSequence();

            return asn1OCSPRequest.GetEncodedBytes();
        }

        /// <summary>
        /// Expects "type:value", where the type prefix picks the GeneralName choice. Input without
        /// a colon throws code 202, and so does an unknown type.
        /// </summary>
        private static void WriteRequestorName(AsnBuffer e, string dn)
        {
            if (ByteArrayHelper._fwA(dn))
                return;
            int j = dn.IndexOf(':');
            if (j < 0)
            {
                throw new CngException(202, "Bad format in RequestorName");
            }
            // The type is matched case-insensitively because it is lowercased with the invariant
            // culture. The value after the first colon is kept as written, including any further
            // colons.
            string type = ByteArrayHelper._YRc(dn, 0, j).ToLower(System.Globalization.CultureInfo.InvariantCulture);
            string name = ByteArrayHelper._40C(dn, j + 1);
            int asn1type = 0;
            GeneralName names = new GeneralName();
            names.textValue = name;
            // Types are matched by prefix in this order, so "emailaddress" counts as email and
            // "ipaddress" as ip. Each one maps to its GeneralName choice number: rfc822Name 1, URI
            // 6, dNSName 2, registeredID 8, iPAddress 7.
            if (type.StartsWith("email", StringComparison.Ordinal))
            {
                asn1type = 1;
            }
            else if (type.StartsWith("uri", StringComparison.Ordinal))
            {
                asn1type = 6;
            }
            else if (type.StartsWith("dns", StringComparison.Ordinal))
            {
                asn1type = 2;
            }
            else if (type.StartsWith("rid", StringComparison.Ordinal))
            {
                asn1type = 8;
            }
            else if (type.StartsWith("ip", StringComparison.Ordinal))
            {
                asn1type = 7;
            }
            else
            {
                throw new CngException(202, type + " not supported.");
            }
            // Adding 0x80 makes the tag context-specific. For example, "dns:host" gives choice 2
            // and tag 0x82.
            names.SetTag(asn1type | 0x80);
            e.WriteRaw(names.GetBytes());
        }

        /// <summary>
        /// Writes Signature ::= SEQUENCE { algorithm, BIT STRING signature, [0] { SEQUENCE { signer
        /// certificate } } } into the open context of the caller. CngExceptions pass through
        /// unchanged, and any other exception is wrapped in a CngException.
        /// </summary>
        private static void WriteSignature(AsnBuffer asn1msg, byte[] reqderenc, CertificateManager scert)
        {
            try
            {
                AlgorithmIdentifier2 alg = new AlgorithmIdentifier2();

                KeyMaterial prvkey = scert.ExportArchive()._FvA();

                // The private key comes from scert.ExportArchive()._FvA(), and the algorithm
                // object is filled in by ComputeSignature before it is written on the next lines.
                byte[] hash = CertificateEncoder.ComputeSignature(reqderenc, "SHA1", prvkey, alg);


                asn1msg.BeginSequenceBlock();
                asn1msg.WriteRaw(alg.GetBytes());

                // Tag 3 is the universal BIT STRING tag, the type OCSP requires for the signature
                // value.
                asn1msg.WriteUnsignedBytes(hash, 3);

                // 0xa0 is context tag [0], which holds the optional certificate chain. Only the
                // signer's own certificate is included.
                asn1msg.BeginContextTag(0xa0);
                asn1msg.BeginSequenceBlock();
                asn1msg.WriteRaw(scert.GetCertificateBytes());
                asn1msg.EndSequence();
                asn1msg.EndContext();
                asn1msg.EndSequence();
            }
            catch (CngException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                throw new CngException(e);
            }
        }

        /// <summary>
        /// Rewraps each CertExtension as an Extension element and writes the whole list as one
        /// encoded Extensions value. An empty list writes nothing.
        /// </summary>
        private static void WriteExtensions(AsnBuffer asn1msg, Asn1Io.ChunkList exexts)
        {
            if (exexts.Count == 0)
                return;
            Extensions exts = new Extensions();

            for (int i = 0; i < exexts.Count; i++)
            {
                CertExtension ext = (CertExtension)exexts[i];
                string oid = ext._AVC();

                Extension asn1ext = new Extension();
                asn1ext.Identifier._UEA = oid;
                asn1ext.Value.Content = ext._4Yc();
                // Critical.AllowEncoding is false for every extension, whatever flag the
                // CertExtension was built with.
                asn1ext.Critical.AllowEncoding = false;
                exts.AddElement(asn1ext);
            }
            asn1msg.WriteRaw(exts.GetBytes());
        }

        /// <summary>
        /// Builds the CertificateId for one target. The hash name becomes the algorithm OID, and
        /// issuer-name and issuer-key hashes are taken from the parsed issuer. The serial number
        /// comes from the parsed target. Both certificates are parsed again on every call.
        /// </summary>
        private static CertificateId CreateCertificateId(string hashalg, byte[] issuerCert, byte[] cert)
        {
            CertificateEntry ISSUER = new CertificateEntry(issuerCert);
            CertificateEntry USER = new CertificateEntry(cert);

            PrivateKeyInfo tbsis = ISSUER.CertificateBlock._7VC._kOb;
            PrivateKeyInfo tbsus = USER.CertificateBlock._7VC._kOb;

            AlgorithmIdentifier2 alg = new AlgorithmIdentifier2();
            alg._FTC._UEA = ObjectIdentifiers.HashOidFromName(hashalg);

            byte[] issno;
            byte[] issnp;
            try
            {
                // The name hash is computed over tbsis._UTc._rNB, and the key hash over the
                // bit-string contents of tbsis._QmB._5sC. Both use the configured hash name.
                issno = CryptoCompat.ComputeHash2(hashalg, tbsis._UTc._rNB);
                AsnBuffer pk = new AsnBuffer(tbsis._QmB._5sC.GetBytes());
                issnp = CryptoCompat.ComputeHash2(hashalg, pk.ReadBitString());
            }
            catch (CngException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                throw new CngException(e);
            }
            // The serial bytes come from the target certificate, not the issuer. Two targets from
            // the same issuer differ only in this field.
            return new CertificateId(alg, issno, issnp, tbsus._iaB.Content);
        }
        /// <summary>
        /// Parses OCSPResponse ::= SEQUENCE { responseStatus, [0] responseBytes }, accepts only the
        /// basic response type, and verifies it in ParseBasicResponse. It then checks that the
        /// single responses match the ids from the last BuildRequest, one to one and in order.
        /// </summary>
        public void ParseResponse(byte[] resp)
        {
            this.ResetResponse();
            AsnBuffer asn1resp = new AsnBuffer(resp);
            asn1resp.ParseAll();
            // Status 0 means success. Any other value throws code 280. The message names statuses
            // 1, 2, 3, 5 and 6; other values, 4 included, give "Unknown response status: n".
            int osStatus = asn1resp.GetChild(0).ReadInteger();
            if (osStatus != 0)
            {
                string s = "Unknown response status: " + osStatus.ToString();
                switch (osStatus)
                {
                    case 1:
                        s = "Illegal confirmation request";
                        break;
                    case 2:
                        s = "Internal error in issuer";
                        break;
                    case 3:
                        s = "Try again later";
                        break;
                    case 5:
                        s = "Must sign the request";
                        break;
                    case 6:
                        s = "Request unauthorized";
                        break;
                }
                throw new CngException(280, s);
            }

            // A successful response must carry responseBytes as the second child, otherwise code
            // 280 is thrown.
            if (asn1resp.GetChildCount() != 2)
                throw new CngException(280, "ResponseTypes field is missed");
            // Steps through the explicit [0] wrapper to the ResponseBytes sequence { responseType
            // OID, response OCTET STRING }.
            asn1resp = asn1resp.GetChild(1).GetChild(0);

            string type = asn1resp.GetChild(0).ReadObjectIdString();
            // The OCTET STRING contents are the DER BasicOCSPResponse that ParseBasicResponse
            // decodes.
            asn1resp = asn1resp.GetChild(1).ReadSubBuffer();
            byte[] tmp = asn1resp.Data;

            // 1.3.6.1.5.5.7.48.1.1 is the OID of the basic OCSP response type. Any other type
            // throws code 280.
            if (!type.Equals("1.3.6.1.5.5.7.48.1.1"))
            {
                throw new CngException(280, "Unknown ResponseType: " + type);
            }
            ParseBasicResponse(tmp);
            // The count must equal the number of ids from the last BuildRequest. For example, two
            // targets need exactly two single responses.
            if (this._singleResponses.Count != this._requestIds.Count)
                throw new CngException(280, "Invalid response");
            for (int i = 0; i < this._singleResponses.Count; i++)
            {
                // Matches by position using CertificateId.Equals, so a response that lists the
                // right certificates in a different order is rejected.
                if (!((SingleResponse)this._singleResponses[i]).Id.Equals(this._requestIds[i]))
                {
                    throw new CngException(280, "Invalid response");
                }
            }
        }

        /// <summary>
        /// Decodes BasicOCSPResponse { tbsResponseData, signatureAlgorithm, signature, [0] certs }.
        /// It stores the responder id, production time, single responses and extensions, checks the
        /// nonce, picks a signer certificate and verifies the signature over the tbs bytes.
        /// </summary>
        private void ParseBasicResponse(byte[] basic)
        {
            AsnBuffer sr = new AsnBuffer(basic);
            sr.ParseChildren();
            byte[] tbs = sr.GetChild(0).Data;
            byte[] sigalg = sr.GetChild(1).Data;
            byte[] sv = sr.GetChild(2).Data;

            Asn1Io.ChunkList certs = new Asn1Io.ChunkList();
            // A fourth child is the optional [0] certificate list. Each certificate's DER bytes
            // are collected as candidate signers.
            if (sr.GetChildCount() == 4)
            {
                AsnBuffer csrs = new AsnBuffer(sr.GetChild(3).Data);
                csrs.ParseAll();
                csrs = csrs.GetChild(0);

                for (int i = 0; i < csrs.GetChildCount(); i++)
                    certs.Add(csrs.GetChild(i).Data);
            }
            sr = new AsnBuffer(tbs);
            sr.ParseAll();
            // ResponseData starts with an optional [0] version (tag 160). If one is present, every
            // later field is one position further, so off becomes 1.
            int off = 0;
            if (sr.FindChildByTag(160) != null)
                off = 1;
            // Tag 161 is ResponderID byName: the name is decoded and kept in
            // CertificateEncoder.FormatDistinguishedName form.
            if (sr.GetChild(off).GetCurrentTag() == 161)
            {
                ConstructedOctets cid = new ConstructedOctets();
                cid.DecodeComplete(sr.GetChild(off).GetChild(0).Data);
                this._responderId = CertificateEncoder.FormatDistinguishedName(cid._AAc);
            }
            else if (sr.GetChild(off).GetCurrentTag() == 162)
            {

                // Tag 162 is byKey: the key hash octets are kept as the string from
                // ByteArrayHelper._sDC. Any other tag throws code 280.
                this._responderId = ByteArrayHelper._sDC(sr.GetChild(off).GetChild(0).ReadBytes());
            }
            else
            {
                throw new CngException(280, "Unknown ResponseID");
            }
            // producedAt follows the responder id directly, so off advances by one before reading
            // it.
            this._producedAt = DecodeTime(sr.GetChild(++off).Data);
            ++off;
            // The next child is the responses sequence. Each element is decoded into a
            // SingleResponse and appended in the order received.
            int sz = sr.GetChild(off).GetChildCount();
            for (int i = 0; i < sz; i++)
            {
                SingleResponse csr = ParseSingleResponse(sr.GetChild(off).GetChild(i).Data);
                this._singleResponses.Add(csr);
            }

            // Anything past the responses is the [1] responseExtensions element. Without it the
            // list stays empty, so a requested nonce fails the check below.
            ++off;
            this._responseExtensions.Clear();
            if (sr.GetChildCount() > off)
            {
                Extensions exts = new Extensions();
                exts.DecodeComplete(sr.GetChild(off).GetChild(0).Data);
                this._responseExtensions = CertificateEncoder.BuildExtensionList(exts);
            }
            // The nonce check runs only if the request carried a nonce. The response must then
            // contain one whose encoded value is equal according to ByteArrayHelper._X8C.
            CertExtension nonce = FindExtension(_requestExtensions, NonceExtensionOid);
            if (nonce != null)
            {
                CertExtension nonce2 = FindExtension(_responseExtensions, NonceExtensionOid);
                if (nonce2 == null || !ByteArrayHelper._X8C(nonce._4Yc(), nonce2._4Yc()))
                {
                    throw new CngException(280, "Invalid response Nonce");
                }
            }
            // Looks for the responder's own certificate among the included certs. If none matches,
            // csp stays null and the issuer certificate is used to verify.
            byte[] csp = null;
            for (int i = 0; i < certs.Count; i++)
            {
                try
                {
                    CertificateEntry CERT = new CertificateEntry((byte[])certs[i]);
                    // An id of exactly 40 characters is treated as the key-hash form. It is
                    // compared with ByteArrayHelper._sDC of the SHA-1 hash of each certificate's
                    // _QmB._JhB content. Any other length is matched as a distinguished name.
                    if (this._responderId.Length == 40)
                    {
                        if (ByteArrayHelper._sDC(CryptoCompat.ComputeHash2("SHA1", CERT.CertificateBlock._7VC._kOb._QmB._JhB.Content)).Equals(_responderId))
                        {
                            csp = (byte[])certs[i];
                            break;
                        }
                    }
                    else
                    {
                        // The name form compares the id with each certificate's formatted
                        // _UTc._AAc name through CertificateEncoder.ContainsDistinguishedName.
                        if (CertificateEncoder.ContainsDistinguishedName(CertificateEncoder.FormatDistinguishedName(CERT.CertificateBlock._7VC._kOb._UTc._AAc), _responderId))
                        {
                            csp = (byte[])certs[i];
                            break;
                        }
                    }

                }
                catch (Exception)
                {
                    // A certificate that fails to parse or hash is skipped, so one bad entry in
                    // the list does not stop the search.
                    continue;
                }
            }
            // A delegated responder certificate must first be validated against the issuer. If no
            // certificate matched, the issuer certificate itself has to verify the response.
            if (csp != null)
                VerifyResponderCertificate(csp, this._issuerCertificate);
            else
                csp = this._issuerCertificate;
            if (csp == null)
            {
                throw new CngException(280, "No certificate founded to verify the signature of the response");
            }
            {
                AlgorithmIdentifier2 alg = new AlgorithmIdentifier2();
                alg.DecodeComplete(sigalg);
                CertificateManager cert = new CertificateManager(csp);
                try
                {
                    // The algorithm OID from signatureAlgorithm picks the verification method. A
                    // false result or any non-Cng failure both end as code 280 "Invalid signature
                    // value".
                    if (!CertificateEncoder.VerifySignatureData(sv, tbs, alg._FTC._UEA, cert))
                        throw new CngException(280, "Invalid signature value");
                }
                catch (CngException ex)
                {
                    throw ex;
                }
                catch (Exception)
                {
                    throw new CngException(280, "Invalid signature value");
                }
            }

        }

        /// <summary>
        /// Accepts r, the responder certificate, as a signer for i, the issuer. If both carry equal
        /// _QmB._JhB content it returns at once. Otherwise r must carry the OCSP-signing usage,
        /// pass the name checks, and have a certificate signature that verifies with i.
        /// </summary>
        private static void VerifyResponderCertificate(byte[] r, byte[] i)
        {
            try
            {
                CertificateManager RX = new CertificateManager(r);
                CertificateManager IX = new CertificateManager(i);
                CertificateEntry RE = new CertificateEntry(r);
                CertificateEntry IE = new CertificateEntry(i);
                // Equal key content means the issuer itself signed the response, so no delegation
                // checks are needed.
                if (ByteArrayHelper._X8C(RE.CertificateBlock._7VC._kOb._QmB._JhB.Content, IE.CertificateBlock._7VC._kOb._QmB._JhB.Content))
                    return;
                // The responder must carry the OCSP-signing extended key usage. When the issuer
                // names differ, it must also be named by the issuer. In both cases its own signature
                // is then verified with the issuer's key.
                if (!RX.GetExtendedKeyUsage().Contains("1.3.6.1.5.5.7.3.9"))
                {
                    throw new CngException(280, "Untrusted certificate is used to sign the response");
                }
                if (!CertificateEncoder.ContainsDistinguishedName(RX.GetIssuerDistinguishedName(), IX.GetIssuerDistinguishedName()))
                {
                    if (!CertificateEncoder.ContainsDistinguishedName(RX.GetSubjectDistinguishedName(), IX.GetIssuerDistinguishedName()))
                    {
                        throw new CngException(280, "Untrusted certificate is used to sign the response");
                    }
                }
                // Splits the responder certificate into tbsCertificate, signatureAlgorithm and
                // signatureValue, so the issuer's key can check the signature over the tbs bytes.
                AsnBuffer cb = new AsnBuffer(r);
                cb.ParseChildren();
                AlgorithmIdentifier2 calg = new AlgorithmIdentifier2();
                calg.DecodeComplete(cb.GetChild(1).Data);
                if (!CertificateEncoder.VerifySignatureData(cb.GetChild(2).Data, cb.GetChild(0).Data, calg._FTC._UEA, IX))
                    throw new CngException(280, "Failed to verify the signing certificate");
            }
            catch (Exception)
            {
                // Every failure ends here as the same code 280 message, including the two
                // "Untrusted certificate" exceptions thrown above, because they are also caught.
                throw new CngException(280, "Failed to verify the signing certificate");
            }
        }
        /// <summary>
        /// Decodes SingleResponse { certID, certStatus, thisUpdate, [0] nextUpdate, [1]
        /// singleExtensions } into a SingleResponse object, with all times kept as strings.
        /// </summary>
        private static SingleResponse ParseSingleResponse(byte[] cspstatus)
        {
            SingleResponse css = new SingleResponse();

            AsnBuffer asn1csp = new AsnBuffer(cspstatus);
            asn1csp.ParseAll();

            css.Id = CertificateId.Decode(asn1csp.GetChild(0).Data);
            // certStatus choices are good 0x80 ([0] NULL), revoked 0xa1 ([1] constructed) and
            // unknown 0x82 ([2]). Any other tag throws code 280.
            switch (asn1csp.GetChild(1).GetCurrentTag())
            {
                case 0x80:
                    css.Status = SingleResponse.StatusGood;
                    break;
                case 0xa1:
                    css.Status = SingleResponse.StatusRevoked;
                    AsnBuffer sr = asn1csp.GetChild(1);
                    sr.ParseChildren();
                    css.RevocationTime = DecodeTime(sr.GetChild(0).Data);
                    // RevokedInfo holds revocationTime and, optionally, a reason as a second
                    // child. Without it, RevocationReason keeps its default of 0.
                    if (sr.GetChildCount() == 2)
                    {
                        css.RevocationReason = sr.GetChild(1).ReadInteger();
                    }
                    break;
                case 0x82:
                    css.Status = SingleResponse.StatusUnknown;
                    break;
                default:
                    throw new CngException(280, "Unknown CertStatus");
            }
            css.ThisUpdate = DecodeTime(asn1csp.GetChild(2).Data);

            // The optional fields after thisUpdate are identified by tag, not by position.
            // Elements with other tags are ignored.
            for (int i = 3; i < asn1csp.GetChildCount(); i++)
            {
                if (asn1csp.GetChild(i).GetCurrentTag() == 160)
                {
                    css.NextUpdate = DecodeTime(asn1csp.GetChild(i).GetChild(0).Data);
                }
                else if (asn1csp.GetChild(i).GetCurrentTag() == 161)
                {
                    css.Extensions = new Extensions();
                    css.Extensions.DecodeComplete(asn1csp.GetChild(i).GetChild(0).Data);
                }
            }
            return css;
        }

        /// <summary>
        /// Decodes a DER time value and returns it as the string from Asn1Time.ToDateString, the
        /// form used for all stored times.
        /// </summary>
        private static string DecodeTime(byte[] dts)
        {
            Asn1Time dt = new Asn1Time();
            dt.DecodeComplete(dts);
            return dt.ToDateString();
        }

        /// <summary>
        /// DER of the issuer certificate. It is used for every CertificateId and as the default
        /// response signer.
        /// </summary>
        private byte[] _issuerCertificate = ConfigurableProvider.EmptyBytes;
        /// <summary>
        /// Target certificates as DER byte arrays, in request order.
        /// </summary>
        private Asn1Io.ChunkList _certificates = new Asn1Io.ChunkList();
        private Asn1Io.ChunkList _auxiliaryItems = new Asn1Io.ChunkList();
        private Asn1Io.ChunkList _requestExtensions = new Asn1Io.ChunkList();
        /// <summary>
        /// Default hash name for CertificateIds, restored by Reset.
        /// </summary>
        private string _hashAlgorithm = "sha1";
        private string _requestorName = "";
        private CertificateManager _signingCertificate;

        /// <summary>
        /// Linear search by OID through a CertExtension list that returns the first match, or null.
        /// </summary>
        private CertExtension FindExtension(Asn1Io.ChunkList exts, string oid)
        {
            for (int i = 0; i < exts.Count; i++)
            {
                CertExtension ex = (CertExtension)exts[i];
                if (ex._AVC().Equals(oid))
                {
                    return ex;
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces the extension with the same OID in place, keeping its position, or appends it,
        /// so each OID appears at most once.
        /// </summary>
        private static void SetExtension(Asn1Io.ChunkList exts, CertExtension ex)
        {
            for (int i = 0; i < exts.Count; i++)
            {
                if (((CertExtension)exts[i])._AVC().Equals(ex._AVC()))
                {
                    exts._IN(ex, i);
                    return;
                }
            }
            exts.Add((object)ex);
        }

        private string _responderId = "";
        private string _producedAt = "";
        private Asn1Io.ChunkList _singleResponses = new Asn1Io.ChunkList();
        private Asn1Io.ChunkList _responseExtensions = new Asn1Io.ChunkList();
        /// <summary>
        /// CertificateIds in request order, written by BuildRequest and read by ParseResponse.
        /// </summary>
        private Asn1Io.ChunkList _requestIds = new Asn1Io.ChunkList();
        #endregion
    }
    #endregion

    #region -- class SingleResponse --
    /// <summary>
    /// Decoded status of one certificate from a response. Status uses the StatusGood, StatusRevoked
    /// and StatusUnknown values. The revocation fields are set only when the status is revoked.
    /// </summary>
    internal class SingleResponse
    {
        internal CertificateId Id;
        public const int StatusGood = 0;
        public const int StatusRevoked = 1;
        public const int StatusUnknown = 2;

        internal int Status;

        internal string RevocationTime;
        internal int RevocationReason;

        internal string ThisUpdate;
        internal string NextUpdate;
        internal Extensions Extensions;

        /// <summary>
        /// Reason codes follow the CRL reason list, in which 7 is not assigned, so no constant has
        /// that value.
        /// </summary>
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

    }
    #endregion

    #region -- class CertificateId --
    /// <summary>
    /// Identifies one certificate by hash algorithm, issuer name hash, issuer key hash and serial
    /// number. Requests write it, and responses are matched against it.
    /// </summary>
    internal class CertificateId
    {
        internal AlgorithmIdentifier2 HashAlgorithm = new AlgorithmIdentifier2();
        internal byte[] IssuerNameHash = ConfigurableProvider.EmptyBytes;
        internal byte[] IssuerKeyHash = ConfigurableProvider.EmptyBytes;
        internal byte[] SerialNumber = ConfigurableProvider.EmptyBytes;
        public CertificateId() { }
        public CertificateId(AlgorithmIdentifier2 alg, byte[] issuernamehash, byte[] issuerkeyhash, byte[] snum)
        {
            HashAlgorithm = alg;
            IssuerNameHash = issuernamehash;
            IssuerKeyHash = issuerkeyhash;
            SerialNumber = snum;
        }
        /// <summary>
        /// Encodes SEQUENCE { AlgorithmIdentifier, OCTET STRING, OCTET STRING, INTEGER serial },
        /// which is the layout Decode reads back.
        /// </summary>
        public byte[] Encode()
        {
            AsnBuffer certid11 = new AsnBuffer();

            certid11.BeginSequenceBlock();
            certid11.WriteRaw(this.HashAlgorithm.GetBytes());
            certid11.WriteTaggedOctets(this.IssuerNameHash, 4);
            certid11.WriteTaggedOctets(this.IssuerKeyHash, 4);
            certid11.WriteIntegerBytes(this.SerialNumber);
            certid11.EndSequence();
            return certid11.GetEncodedBytes();
        }

        /// <summary>
        /// Reads the four children by position. The serial is taken as the raw contents of its
        /// INTEGER, so it compares equal to the serial bytes CreateCertificateId puts in a request.
        /// </summary>
        public static CertificateId Decode(byte[] enc)
        {

            AsnBuffer asn1certid = new AsnBuffer(enc);
            asn1certid.ParseAll();
            AlgorithmIdentifier2 alg = new AlgorithmIdentifier2();
            byte[] tmp = asn1certid.GetChild(0).Data;
            alg.Decode(tmp, 0);

            byte[] issn = asn1certid.GetChild(1).ReadBytes();
            byte[] issk = asn1certid.GetChild(2).ReadBytes();
            byte[] snum = asn1certid.GetChild(3).ReadSubBuffer().Data;


            return new CertificateId(alg, issn, issk, snum);
        }

        /// <summary>
        /// Two ids are equal when the algorithm OID strings and all three byte arrays match
        /// according to ByteArrayHelper._X8C. The algorithm parameters are not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == this) { return true; }
            if (!(obj is CertificateId))
                return false;
            CertificateId c = (CertificateId)obj;
            return HashAlgorithm._FTC._UEA.Equals(c.HashAlgorithm._FTC._UEA) &&
              ByteArrayHelper._X8C(this.IssuerNameHash, c.IssuerNameHash) &&
              ByteArrayHelper._X8C(this.IssuerKeyHash, c.IssuerKeyHash) &&
              ByteArrayHelper._X8C(this.SerialNumber, c.SerialNumber);
        }

        public override int GetHashCode() { return base.GetHashCode(); }

    }
    #endregion // class CertificateId

    #region -- class ProxyCredential --

    /// <summary>
    /// Proxy address, port and credentials, plus a cached authorization header. The header is
    /// rebuilt whenever the user name, password or scheme changes.
    /// </summary>
    internal class ProxyCredential : CloneableObject
    {
        #region -- Members --
        /// <summary>
        /// _authMode and _authType are separate. The constructors and SetAuthMode set _authMode,
        /// while SetAuthType, SetAuthorizationHeader and the header logic use _authType, which
        /// starts at 0 (Basic).
        /// </summary>
        private int _authMode;
        private int _authType;
        /// <summary>
        /// Authorization for proxy server;
        /// </summary>
        public string AuthorizationHeader="";
        private string _password="";
        private int _port=80;
        private string _address="";
        private string _userName="";
        private string _domain="";
        private bool _enabled=true;
        private bool _autoDetect = false;
#endregion
        #region -- Authentication Indexes --
        /// <summary>
        /// Basic authentication.
        /// </summary>
        public const int AuthBasic = 0;
        /// <summary>
        /// Digest authentication.
        /// </summary>
        public const int AuthDigest = 1;
        /// <summary>
        /// Proprietary authentication.
        /// </summary>
        public const int AuthProprietary = 2;
        /// <summary>
        /// No authentication.
        /// </summary>
        public const int AuthNone = 3;
        /// <summary>
        /// NTLM authentication.
        /// </summary>
        public const int AuthNtlm = 4;
        /// <summary>
        /// Negotiate authentication.
        /// </summary>
        public const int AuthNegotiate = 5;

        #endregion
        #region -- Proxy Authentication Types --
        /// <summary>
        /// Authentication method.
        /// </summary>
        public const string BasicScheme = "Basic";
        /// <summary>
        /// Authentication method.
        /// </summary>
        public const string DigestScheme = "Digest";
        /// <summary>
        /// Proprietary proxy autentication.
        /// </summary>
        public const string ProprietaryScheme = "Proprietary";
        /// <summary>
        /// No autheztication necessary.
        /// </summary>
        public const string NoneScheme = "None";
        /// <summary>
        /// Authentication method.
        /// </summary>
        public const string NtlmScheme = "NTLM";
        /// <summary>
        /// This type string indicates that integrated autentication should be tried.
        /// </summary>
        public const string NegotiateScheme = "Negotiate";
        /// <summary>
        /// Default automatic method.
        /// </summary>
        public const string AutomaticScheme = "Automatic";
        /// <summary>
        /// Authentication method.
        /// </summary>
        public const int AuthAutomatic = 6;
        #endregion // Proxy Authentication Types
        #region -- Constructors/Destructor --

        /// <summary>
        /// Constructor.
        /// </summary>
        public ProxyCredential()
        {

        }
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="address">Proxy address.</param>
        /// <param name="port">Proxy port.</param>
        public ProxyCredential(string address, int port) : this(address, port, "", "", 0, false)
        {
        }
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="address">Proxy address.</param>
        /// <param name="port">Proxy port.</param>
        public ProxyCredential(string address, int port, string username, string password) :
            this(address, port, username, password, 0, false)
        {
        }
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="address">Proxy address.</param>
        /// <param name="port">Proxy port.</param>
        public ProxyCredential(string address, int port, string username, string password, int type, bool auto)
        {
            // Password is set before the user name. Because _authType starts at 0, the Basic
            // header is built once the user name is set, provided both values are non-empty.
            this.SetAddress(address);
            this.SetPassword(password);
            this.SetPort(port);
            // The type argument sets _authMode only. It does not change the scheme used for the
            // header.
            this.SetAuthMode(type);
            this.SetUserName(username);
            // A true auto value makes SetAutoDetect throw code 702, so construction fails after
            // the earlier fields are assigned.
            this.SetAutoDetect(auto);
        }
#endregion // Constructors

        #region -- Properties --

        /// <summary>
        /// Name of the authentication method in use.
        /// </summary>
        public string GetSchemeName()
        {
            // Looks up the name of _authType. For example, a fresh instance gives "Basic", and one
            // after SetAuthorizationHeader gives "Proprietary".
            return SchemeNameFor(this._authType);
        }
        /// <summary>
        /// Authentication mtethod index to use.
        /// </summary>
        public int GetAuthType()
        {
            return this._authType;
        }
        /// <summary>
        /// Returns authorization for proxy server.
        /// </summary>
        public string GetAuthorizationHeader()
        {
            return this.AuthorizationHeader;
        }
        /// <summary>
        /// Returns password for proxy server.
        /// </summary>
        public string GetPassword()
        {
            return this._password;
        }
        /// <summary>
        /// Returns port number for proxy server.
        /// </summary>
        public int GetPort()
        {
            return this._port;
        }
        /// <summary>
        /// Hostname or Ip address of proxy server.
        /// </summary>
        public string GetAddress()
        {
            return this._address;
        }
        /// <summary>
        /// Authentication mode.
        /// </summary>
        public int GetAuthMode()
        {
            return this._authMode;
        }
        /// <summary>
        /// Returns the mode to use.
        /// </summary>
        /// <param name="auto">If 'true' and the mode is 0, returns 3.</param>
        /// <returns>Mode</returns>
        public int ResolveAuthMode(bool auto)
        {
            // Returns AuthNone (3) only when the stored mode is 0 and auto is true. Every other
            // combination returns the stored mode unchanged.
            if ((this._authMode == 0) & auto)
                return AuthNone;
            return this._authMode;
        }
        /// <summary>
        /// Username for proxy server.
        /// </summary>
        public string GetUserName()
        {
            return this._userName;
        }
        /// <summary>
        /// Automatic proxy detection flag.
        /// </summary>
        public bool GetAutoDetect()
        {
            return _autoDetect;
        }

        #region -- Accessors --

        /// <summary>
        /// Sets authentication to use.
        /// </summary>
        public void SetAuthType(int value)
        {
            // Changing the scheme drops any cached header and builds the new scheme's. Switching to
            // None (3) also clears the stored credentials.
            if (this._authType != value)
            {
                // Setting the current value again does nothing, so a header set through
                // SetAuthorizationHeader survives it.
                this.AuthorizationHeader = "";
                // Type 3 wipes both credentials, so the header rebuilt below ends empty.
                if (value == 3)
                    this._userName = this._password = "";
                this._authType = value;
                UpdateAuthorizationHeader();
            }
        }
        /// <summary>
        /// Sets the authorization header and switches to proprietary authentication.
        /// </summary>
        public void SetAuthorizationHeader(string value)
        {
            // A null value is stored as an empty string.
            this.AuthorizationHeader = value == null ? "" : value;
            // Sets _authType straight to 2 without calling SetAuthType, so the header passed in is
            // not cleared or rebuilt.
            this._authType = 2;
        }
        /// <summary>
        /// Password for proxy server.
        /// </summary>
        public void SetPassword(string value)
        {
            // The stored value is whatever ByteArrayHelper._zRb returns. The header is then
            // rebuilt for the current scheme, the same as in SetUserName.
            this._password = ByteArrayHelper._zRb(value);
            UpdateAuthorizationHeader();
        }
        /// <summary>
        /// Port number for proxy server.
        /// </summary>
        public void SetPort(int value)
        {
            this._port = value;
        }
        /// <summary>
        /// Hostname or Ip address of proxy server.
        /// </summary>
        public void SetAddress(string value)
        {
            this._address = value != null ? value : "";
        }
        /// <summary>
        /// Authentication mode.
        /// </summary>
        public void SetAuthMode(int value)
        {
            this._authMode = value;
        }

        /// <summary>
        /// Username for proxy server.
        /// </summary>
        public void SetUserName(string value)
        {
            this._userName = ByteArrayHelper._zRb(value);
            UpdateAuthorizationHeader();
        }

        /// <summary>
        /// Sets the enabled flag.
        /// </summary>
        public void SetEnabled(bool value)
        {
            this._enabled = value;
        }
        /// <summary>
        /// Returns the enabled flag.
        /// </summary>
        public bool IsEnabled()
        {
            return this._enabled;
        }
        /// <summary>
        /// Domain for proxy authentication.
        /// </summary>
        public void SetDomain(string value)
        {
            this._domain = value;
        }
        /// <summary>
        /// Domain for proxy authentication.
        /// </summary>
        public string GetDomain()
        {
            return this._domain;
        }
        /// <summary>
        /// Automatic proxy detection. Enabling it is not supported.
        /// </summary>
        public void SetAutoDetect(bool value)
        {
            // Only false is accepted, so _autoDetect can never become true.
            if (value)
                throw new CngException(702, "Automatic proxy detection functionality is not available in " + LineEndings.GetStandardName() + ".");
            this._autoDetect = value;
        }
        #endregion
        #endregion
        #region -- Methods --

        /// <summary>
        /// Returns letter value for given integer value of authentication method.
        /// </summary>
        public static string SchemeNameFor(int value)
        {
            // Maps the Auth constants 0 to 6 to their scheme strings. Any other value, including
            // negatives, gives "".
            switch (value)
            {
                case 0:
                    return BasicScheme;
                case 1:
                    return DigestScheme;
                case 2:
                    return ProprietaryScheme;
                case 3:
                    return NoneScheme;
                case 4:
                    return NtlmScheme;
                case 5:
                    return NegotiateScheme;
                case 6:
                    return AutomaticScheme;
                default:
                    return "";
            }
        }
        /// <summary>
        /// Resolves the proxy on Windows; returns an empty string elsewhere.
        /// </summary>
        public static string ResolveProxyUri(string password, CipherParameter payload)
        {
            // Only on Windows does this call ProxyResolver._0dc with the given arguments. On other
            // platforms no lookup happens.
            if (ConfigurableProvider.IsWindows())
                return ProxyResolver._0dc(password, payload);

            return "";
        }

        /// <summary>
        /// Automatic detection ultility.
        /// </summary>
        public static bool CanAutoDetect(bool auto)
        {
            // Returns false for either argument.
            return false;
        }

        /// <summary>
        /// Automatic proxy detection ultility.
        /// </summary>
        public static string GetProxyScript(bool auto)
        {
            return "";
        }

        /// <summary>
        /// Always returns false.
        /// </summary>
        /// <param name="hostname">Real hostname.</param>
        /// <param name="port">Real port.</param>
        /// <param name="mask">Mask</param>
        /// <returns></returns>
        public static bool IsProxyListed(string hostname, int port, string mask)
        {
            // Returns false whatever the arguments.
            return false;
        }
        /// <summary>
        /// Tests if host, port or url matches the bypass list.
        /// </summary>
        /// <param name="bypassConfig">Wildcard and separator containing proxy bypass string.</param>
        /// <param name="hostname">Test host name.</param>
        /// <param name="port">Test port.</param>
        /// <param name="url">Test url.</param>
        /// <returns></returns>
        public static bool IsHostBypassed(string bypassConfig, string hostname, int port, string url)
        {
            // The config is a ';'-separated list, trimmed and lowercased. It is checked first
            // against the URL scheme, then the port, then the host name (exact or with '*'
            // wildcards). The first match returns true, and any exception returns false.
            try
            {
                if (bypassConfig == null || bypassConfig.Trim().Length == 0)
                    return false;

                // Empty items are dropped, so "a;;b" gives two entries. An item made only of
                // spaces stays in the list as "" after trimming.
                string[] exceptions = bypassConfig.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0; i < exceptions.Length; i++)
                    exceptions[i] = exceptions[i].Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture);

                if (exceptions.Length == 0)
                    return false;

                if (url != null && url.Trim().Length > 0)
                {
                    url = url.Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture);
                    if (!url.EndsWith("://", StringComparison.Ordinal))
                        url += "://";
                    for (int i = 0; i < exceptions.Length; i++)
                        if (exceptions[i].Equals(url))
                            return true;
                }

                if (port > 0)
                {
                    // The port is matched as its decimal text. For example, port 8080 matches an
                    // entry "8080".
                    for (int i = 0; i < exceptions.Length; i++)
                        if (exceptions[i].Equals(((port).ToString()) ?? ""))
                            return true;
                }

                if (hostname != null && hostname.Trim().Length > 0)
                {
                    hostname = hostname.Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture);
                    for (int i = 0; i < exceptions.Length; i++)
                    {
                        // Both sides are lowercased, so the exact match ignores case.
                        if (exceptions[i].ToLower(System.Globalization.CultureInfo.InvariantCulture).Equals(hostname))
                            return true;

                        // Wildcard match. The pattern is consumed from the left, and each '*'
                        // skips ahead to the first place the next literal piece occurs. For
                        // example, "*.b.c" against "a.b.c": the star is stripped, ".b.c" is found
                        // at index 1, hn becomes ".b.c", no star remains, and the strings are
                        // equal, so it matches.
                        if (exceptions[i].Contains("*"))
                        {
                            bool ok = false;
                            string hn = hostname;
                            string ns = exceptions[i];
                            while (hn.Length > 0 && ns.Length > 0)
                            {
                                if (ns == "*")
                                {
                                    ok = true;
                                    break;
                                }
                                // Several stars in a row are treated as one. A pattern that ends
                                // in stars matches whatever is left of the host.
                                if (ns[0] == '*')
                                {
                                    while (ns.Length > 0 && ns[0] == '*')
                                        ns = ByteArrayHelper._40C(ns, 1);
                                    if (ns.Length == 0)
                                    {
                                        ok = true;
                                        break;
                                    }
                                    int k = ns.IndexOf("*", StringComparison.Ordinal);

                                    string f = (k < 0) ? ns : ByteArrayHelper._YRc(ns, 0, k);
                                    int j = hn.IndexOf(f, StringComparison.Ordinal);
                                    if (j < 0) break;
                                    hn = ByteArrayHelper._40C(hn, j);
                                }
                                else
                                {
                                    // A literal prefix must match exactly. For example, "db*"
                                    // against "db7": "db" equals "db", both sides are cut by 2, ns
                                    // becomes "*", and the loop accepts.
                                    int j = ns.IndexOf("*", StringComparison.Ordinal);
                                    if (j < 0)
                                    {
                                        ok = ns.Equals(hn);
                                        break;
                                    }
                                    if (!ByteArrayHelper._YRc(hn, 0, j).Equals(ByteArrayHelper._YRc(ns, 0, j)))
                                        break;
                                    hn = ByteArrayHelper._40C(hn, j);
                                    ns = ByteArrayHelper._40C(ns, j);
                                }
                            }
                            if (ok)
                                return true;
                        }

                    }
                }
                return false;
            }
            catch (Exception)
            {
                // Any exception while parsing or matching counts as not bypassed.
                return false;
            }
        }
        #region -- Utility --

        /// <summary>
        /// Creates autentication header content.
        /// </summary>
        private void UpdateAuthorizationHeader()
        {
            // For any type other than 0, the header ends empty when the user name or password is
            // empty and otherwise keeps its value. Type 0 always sets it to "Basic " plus
            // ByteArrayHelper._KcC(1, ...) applied to "user:password".
            if (this._userName.Length == 0 || this._password.Length == 0)
                this.AuthorizationHeader = "";
            switch (this._authType)
            {
                case 0:
                    this.AuthorizationHeader = "Basic " + ByteArrayHelper._KcC(1, this._userName + ":" + this._password);
                    break;
            }
        }
        #endregion

        /// <summary>
        /// Clone this
        /// </summary>
        /// <returns></returns>
        public override object Clone()
        {
            // Shallow copy. Every field is a string, int or bool, so the clone shares no mutable
            // state with the original.
            return MemberwiseClone();
        }
        #endregion
    }
    #endregion
}
