/*
 * Builds DER-encoded OCSP requests for a set of certificates issued by one issuer and checks the
 * responses that come back. The issuer certificate, the certificates to check, an optional nonce
 * and an optional signing certificate are set first; Encode then hashes each certificate into a
 * CertID, records those CertIDs in m_requestList and optionally signs the request body. Decode
 * reads a response, checks its status, type, nonce, signer certificate and signature, and when
 * Encode ran on the same object it requires the returned CertIDs to match the requested ones in
 * order. RequestEncoder separately packs a few fields into a flat buffer where each byte field has
 * an int length before it.
 */
namespace Sftp
{
    /// <summary>
    /// Writes Version, then IssuerKeyHash, Flags, SerialNumber and Extensions in that fixed order;
    /// each byte field has its length written first, so a null or empty field becomes a single 0
    /// length and no bytes.
    /// </summary>
    internal class RequestEncoder
    {
        public int Version;
        public byte[] IssuerKeyHash;
        public int Flags;
        public byte[] SerialNumber;
        public byte[] Extensions;
        public byte[] Encode()
        {
            BufferWriter writer = new BufferWriter();
            writer.WriteInt(Version);
                     
            int rnl = IssuerKeyHash == null ? 0 : IssuerKeyHash.Length;
            writer.WriteInt(rnl);
            if (rnl > 0) writer.WriteBytes(IssuerKeyHash);

            writer.WriteInt(Flags);

            int rvl = SerialNumber == null ? 0 : SerialNumber.Length;
            writer.WriteInt(rvl);
            if (rvl > 0) writer.WriteBytes(SerialNumber);

            int iml = Extensions == null ? 0 : Extensions.Length;
            writer.WriteInt(iml);
            if (iml > 0) writer.WriteBytes(Extensions);

            return writer.ToArray();
        }
    }
    internal class OcspRequest
    {
        /// <summary>
        /// DER issuer certificate; CreateCertId parses it for every request entry, and it is the
        /// fallback key for checking the response signature.
        /// </summary>
        private byte[] m_issuerCert = ConnectionDefaults.EmptyBytes;
        /// <summary>
        /// DER certificates to query, kept in the order they were added, which becomes the order of
        /// the request entries.
        /// </summary>
        private Collections.ObjectList m_certs = new Collections.ObjectList();
        private Collections.ObjectList m_respStatus = new Collections.ObjectList();
        private System.Collections.Generic.List<Extension2> m_exts = new System.Collections.Generic.List<Extension2>();
        private string m_hashAlgorithm = "sha1"; //SHA1
        private string m_requestorName = "";
        private string m_resRepliedTo = "";
        private string m_resByName = "";
        private System.Collections.Generic.List<SingleResponse> m_resList = new System.Collections.Generic.List<SingleResponse>();
        private System.Collections.Generic.List<Extension2> m_resExts = new System.Collections.Generic.List<Extension2>();
        /// <summary>
        /// CertIDs built by the last Encode, in request order; Decode uses it to check each
        /// response entry against the entry at the same index.
        /// </summary>
        private System.Collections.Generic.List<CertificateId> m_requestList = new System.Collections.Generic.List<CertificateId>();
        public const string NonceOid = "1.3.6.1.5.5.7.48.1.2";

        /// <summary>
        /// When set, Encode adds a signature over the request body; null leaves the request
        /// unsigned.
        /// </summary>
        CertificateHandle2 m_signingCertificate;

        public void SetSigningCertificate(CertificateHandle2 signingCert)
        {
            // Rejects a certificate that reports a private key but returns empty key text; any
            // other certificate is stored as given.
            if (signingCert.HasPrivateKey() && signingCert.GetPrivateKeyText().Length <= 0)
            {
                throw new CryptoException(223, "Signing Certificate must have a private key ");
            }
            m_signingCertificate = signingCert;
        }

        public CertificateHandle2 GetSigningCertificate()
        {
            return m_signingCertificate;
        }

        public void SetHashAlgorithm(string hashAlgorithm)
        {
            m_hashAlgorithm = hashAlgorithm;
        }

        public string GetHashAlgorithm()
        {
            return m_hashAlgorithm;
        }

        public System.Collections.Generic.List<SingleResponse> GetResponses()
        {
            return m_resList;
        }

        /// <summary>
        /// Clears both the request setup and any decoded response, so the object can be reused for
        /// another request.
        /// </summary>
        public void Reset()
        {
            m_issuerCert = ConnectionDefaults.EmptyBytes;
            m_certs.Clear();
            m_respStatus.Clear();
            m_exts.Clear();
            m_hashAlgorithm = "sha1";
            m_requestorName = "";
            m_signingCertificate = null;

            m_requestList.Clear();
            ResetResponse();
        }

        /// <summary>
        /// Replaces the response lists with new ones instead of clearing them, so a list returned
        /// earlier by GetResponses keeps its contents.
        /// </summary>
        private void ResetResponse()
        {
            m_resByName = "";
            m_resRepliedTo = "";
            m_resList = new System.Collections.Generic.List<SingleResponse>();
            m_resExts = new System.Collections.Generic.List<Extension2>();
        }

        public void SetCertificate(byte[] cert)
        {
            m_issuerCert = ByteUtil.CloneBytes(cert);
        }

        /// <summary>
        /// Associates a request with a set of X509Certificates in a generic format. 
        /// Each DER encoded certificates is represented as a byte array.
        /// </summary>
        /// <param name="cert">DER encoded certificate</param>
        public void AddCertificate(byte[] cert)
        {
            // Each call adds one request entry; the response entries must come back in this same
            // order for Decode to accept them.
            m_certs.Add(cert);
        }

        /// <summary>
        /// Add the value of the nonce extension as a byte array
        /// </summary>
        /// <param name="value"> value of the nonce </param>
        public void AddNonce(byte[] value)
        {
            Extension2 ext = new Extension2();
            ext.ExtensionId = NonceOid;
            DerStream asn = new DerStream();
            // Tag 4 wraps the nonce as an OCTET STRING, and this encoded form is what
            // ProcessBasicResponse compares against the response nonce.
            asn.WriteBytesWithTag(value, 4);

            ext.ExtensionValue = asn.GetEncoded();

            // A second AddNonce replaces the earlier nonce, so the request never carries two nonce
            // extensions.
            AddOrReplaceExtension(m_exts, ext);
        }

        /// <summary>
        /// Converts a OCSPRequest to a ASN.1 encoded byte array
        /// </summary>
        /// <returns>ASN.1 encoded </returns>
        public byte[] Encode()
        {
            // Cleared so that calling Encode again rebuilds the list instead of appending
            // duplicates that would break the count check in Decode.
            m_requestList.Clear();
            // ASN.1 encoder for the whole OCSP request
            DerStream asn = new DerStream(); // begin of request      
            asn.BeginSequence();

            //if requestor name is informed asn must be inserted before reqcerts
            if (!ByteUtil.IsNullOrEmpty(m_requestorName))
            {
                // Context tag [1] holds the requestor name inside the request body, ahead of the
                // certificate list.
                asn.BeginConstructed(0xA1);
                WriteRequestorName(asn, m_requestorName);
                asn.EndConstructed();
            }


            // begin of the list of requested certificates    
            asn.BeginSequence();

            // Each certificate is hashed against the same issuer certificate with the current hash
            // algorithm; for example, two added certificates give two CertIDs in m_requestList.
            for (int i = 0; i < m_certs.Count; i++)
            {
                // begin of sequence of the hash entries for that particular reqcert element
                asn.BeginSequence();
                // hash algorithm, issuer name hash, issuer key hash and serial number
                CertificateId hashedEntries = CreateCertId(m_hashAlgorithm, m_issuerCert, (byte[])m_certs[i]);
                AsnWriter octn = new AsnWriter();
                hashedEntries.WriteTo(octn);
                asn.WriteRawBytes(octn.GetBytes());

                m_requestList.Add(hashedEntries);
                // end of ASN.1 tree for that particular element
                asn.EndSequence();
            }

            // end of the requested certificates sequence
            asn.EndSequence();

            // nonce extension
            if (m_exts.Count > 0)
            {
                // Context tag [2] holds the request extensions, and it is written only when at
                // least one extension, such as the nonce, exists.
                asn.BeginConstructed(0xa2);
                WriteExtensions(asn, m_exts);
                asn.EndConstructed();
            }

            // end of the request sequence
            asn.EndSequence();

            // Put the signature on the remainig sequence 
            // ASN.1 encoder for the signature         
            DerStream hbuf = new DerStream();
            hbuf.BeginSequence();

            // The finished request body is kept as bytes so that the signature is computed over
            // exactly the bytes embedded in the outer sequence.
            byte[] ocspReq = asn.GetEncoded();
            hbuf.WriteRawBytes(ocspReq);

            if (m_signingCertificate != null)
            {
                // Context tag [0] holds the optional signature block after the request body.
                hbuf.BeginConstructed(0xa0);
                WriteSignature(hbuf, ocspReq, m_signingCertificate);

                hbuf.EndConstructed();
            }

            // end of the of the whole ASN.1 tree request           
            hbuf.EndSequence();

            return hbuf.GetEncoded();
        }

        /// <summary>
        /// Looks for the response entry whose CertID matches one rebuilt from the given certificate
        /// and issuer; on a match it writes that entry's update times into element 0 of the two
        /// arrays, which must therefore have at least one element, and returns true; otherwise the
        /// arrays are left unchanged and it returns false.
        /// </summary>
        public static bool FindSigner(OcspResponse response, CertificateHandle2 certificate, CertificateHandle2 issuer, string[] thisUpdate, string[] nextUpdate)
        {
            int count = response.ResponseBytes.Response.ResponseData.Responses.Count;
            for (int i = 0; i < count; i++)
            {
                SingleResponse single = response.ResponseBytes.Response.ResponseData.Responses[i];
                // The CertID is rebuilt with the hash algorithm the response used, so a match does
                // not depend on the algorithm the request used.
                string hashAlgorithm = OidMapper.GetHashName(single.CertId.HashAlgorithm.AlgorithmOid);
                CertificateId certId = CreateCertId(hashAlgorithm, issuer.GetEncoded(), certificate.GetEncoded());
                if (MatchCertId(certId, single.CertId))
                {
                    thisUpdate[0] = single.ThisUpdate;
                    nextUpdate[0] = single.NextUpdate;
                    return true;
                }
            }
            return false;
        }

        private static void WriteRequestorName(DerStream Asn, string m_requestorName)
        {
            //Put the RequestorName param in the format GeneralName = type:name, where type can be: email, uri, dns
            if (ByteUtil.IsNullOrEmpty(m_requestorName))
            {
                return;
            }
            int i = m_requestorName.IndexOf(':');
            if (i < 0)
            {
                throw new CryptoException(202, "Bad format in RequestorName");
            }

            string type = ByteUtil.SubstringRange(m_requestorName, 0, i).ToLower(System.Globalization.CultureInfo.InvariantCulture);
            string name = ByteUtil.SubstringFrom(m_requestorName, i + 1);

            const int EXPLICT_TAG = 128;
            const int GENERAL_NAME = 0;

            int subType = GENERAL_NAME;
            AccessDescription gn = new AccessDescription();
            gn.Name = name;

            // Types are matched by prefix after lowercasing, so "EMAIL:a@b" gives type "email" and
            // subtype 1, and any type that starts with "email" is treated the same way.
            if (type.StartsWith("email", System.StringComparison.Ordinal))
                subType = 0x1; // rfc822Name
            else if (type.StartsWith("uri", System.StringComparison.Ordinal))
                subType = 0x6; // uniformResourceIdentifier
            else if (type.StartsWith("dns", System.StringComparison.Ordinal))
                subType = 0x2; // dNSName
            else if (type.StartsWith("rid", System.StringComparison.Ordinal))
                subType = 8;   // registeredID
            else if (type.StartsWith("ip", System.StringComparison.Ordinal))
                subType = 7;   // iPAddress
            else if (type.StartsWith("dirname", System.StringComparison.Ordinal))
            {
                // directoryName
                throw new CryptoException(202, type + " not supported.");
            }
            else if (type.StartsWith("othername", System.StringComparison.Ordinal))
            {
                // Only the email, uri, dns, rid and ip types get a tag; dirname, othername and
                // every other type throw.
                throw new CryptoException(202, type + " not supported.");
            }
            else
                throw new CryptoException(202, type + " not supported.");

            // OR-ing in 128 sets the context-specific class bit, so an email name gets tag 1 | 128
            // = 129 (0x81).
            gn.SetTag(subType | EXPLICT_TAG);
            Asn.WriteRawBytes(gn.Encode());
        }

        /**
        * add signature to the  request     
        */
        private static void WriteSignature(DerStream Asn, byte[] Data, CertificateHandle2 singingCertificate)
        {
            try
            {
                AlgorithmIdentifierAsn df = new AlgorithmIdentifierAsn();


                // The request is always signed with SHA1 using the certificate's active key,
                // whatever hash algorithm was chosen for the CertIDs.
                CryptoKeyStore pk = singingCertificate.GetKeyContainer().GetActiveKey();
                // df is passed to Sign before its encoding is written below.
                byte[] result = KeyFileReader.Sign(Data, "SHA1", pk, df);


                // Writes SEQUENCE { algorithm identifier, BIT STRING signature, [0] { SEQUENCE {
                // signer certificate } } }.
                Asn.BeginSequence();
                Asn.WriteRawBytes(df.Encode());
                Asn.WriteBitStringWithTag(result, 3);
                Asn.BeginConstructed(0xa0);
                Asn.BeginSequence();
                Asn.WriteRawBytes(singingCertificate.GetEncoded());

                Asn.EndSequence();
                Asn.EndConstructed();
                Asn.EndSequence();
            }
            catch (CryptoException ocsp)
            {
                // CryptoExceptions reach the caller unchanged, and any other failure during
                // signing is wrapped in a CryptoException.
                throw ocsp;
            }
            catch (System.Exception ex)
            {
                throw new CryptoException(ex);
            }
        }

        /// <summary>
        /// Each extension is written as non-critical, and an empty list writes nothing.
        /// </summary>
        private static void WriteExtensions(DerStream asn, System.Collections.Generic.List<Extension2> exts)
        {

            if (exts.Count == 0)
            {
                return;
            }


            AsnReader2 asnSequence = new AsnReader2();
            for (int i = 0; i < exts.Count; i++)
            {

                Extension2 ext = exts[i];

                string oid = ext.ExtensionId;
                RequestEntry asnExt = new RequestEntry();

                asnExt.ExtensionId.Oid = oid;
                asnExt.ExtensionValue.Value = ext.ExtensionValue;
                asnExt.Critical.Value = false;
                asnSequence.Add(asnExt);
            }

            asn.WriteRawBytes(asnSequence.Encode());
        }



        /// <summary>
        /// utility function Hash the Certificates for the OCSP request 
        /// </summary>
        /// <param name="hashAlgorithm">hash algorithm for the OCSP request: text format</param>
        /// <param name="issuer">the DER encoded certificate of the Issuer</param>
        /// <param name="cert">the DER encoded certificate to validate</param>
        /// <returns>the ASN.1 encoding of the hashed certificate  
        /// ASN.1 structure of the certificate to verify:
        /// CertID          ::=     SEQUENCE {
        ///             hashAlgorithm       AlgorithmIdentifier,		// hash algorithm parameter 
        ///             issuerNameHash      OCTET STRING, 			// hash of the issuer name
        ///             issuerKeyHash       OCTET STRING, 			// hash of the issuer public key
        ///             serialNumber        CertificateSerialNumber }	// the serial number of the //certificate to verify</returns>
        /// 
        private static CertificateId CreateCertId(string hashAlgorithm, byte[] issuer, byte[] cert)
        {
            // Both certificates are parsed in full; the issuer gives the name and key hashes, and
            // the subject gives only the serial number.
            var Issuer = new CertificateRecord(issuer);
            var Subject = new CertificateRecord(cert);

            var certIssuer = Issuer.Content.Certificate.Info;
            var certSubject = Subject.Content.Certificate.Info;

            byte[] issuerNameHash;
            byte[] issuerKeyHash;
            try
            {
                // The issuer name hash is taken over the DER encoding of the issuer's subject
                // name.
                issuerNameHash = BigNumberHelper.ComputeHash(hashAlgorithm, certIssuer.Subject.Encoded);

                DerStream asn = new DerStream(certIssuer.SubjectPublicKeyInfo.PublicKey.Encode());
                // The key hash covers only the contents of the public key BIT STRING, not its tag
                // and length, so the encoded key is read back to pull out that value.
                issuerKeyHash = BigNumberHelper.ComputeHash(hashAlgorithm, asn.ReadBitStringValue());
            }
            catch (CryptoException e)
            {
                throw e;
            }
            catch (System.Exception ex)
            {
                throw new CryptoException(ex);
            }

            // The algorithm OID comes from the same text name used for hashing, so MatchCertId can
            // compare the algorithms by OID.
            return new CertificateId
            {
                HashAlgorithm = { AlgorithmOid = OidMapper.GetHashOid(hashAlgorithm) },
                IssuerKeyHash = issuerKeyHash,
                IssuerNameHash = issuerNameHash,
                SerialNumber = certSubject.SerialNumber.Value
            };
        }

        // Process the response from the OCSP authority server

        /// <summary>
        /// Perform the processing of the response from the OCSP authority server. 
        /// </summary>
        /// <param name="binaryResp">the binary response from the OCSP authority server in ASN.1 format</param>

        public void Decode(byte[] binaryResp)
        {
            // Earlier response data is dropped before parsing, so GetResponses never mixes two
            // responses.
            ResetResponse();
            OcspResponse bresp = new OcspResponse();
            bresp.ReadFrom(new AsnReader(binaryResp));
            if (bresp.Status != 0)
            {
                // Any response status other than 0 is treated as a failure, and the status message
                // is carried in the exception.
                throw new CryptoException(280, bresp.GetStatusMessage());
            }

            if (bresp.ResponseBytes == null)
            {
                throw new CryptoException(280, "ResponseTypes field is missed");
            }

            // Basic
            // Content type is BasicOCSPResponse and not id_pkix_ocsp_response

            if (!bresp.ResponseBytes.ResponseType.Equals("1.3.6.1.5.5.7.48.1.1"))
            {
                throw new CryptoException(280, "Unknown ResponseType: " + bresp.ResponseBytes.ResponseType);
            }

            ProcessBasicResponse(bresp.ResponseBytes.Response);

            // The match against the request runs only when Encode filled m_requestList; for
            // example, two requested certificates and one returned entry fail the count check.
            if (m_requestList.Count > 0)
            {
                if (m_resList.Count != m_requestList.Count)
                {
                    throw new CryptoException(280, "Invalid response");
                }
                for (int i = 0; i < m_resList.Count; i++)
                {
                    SingleResponse stat = m_resList[i];
                    // Entries are compared by position, so a response that lists the same
                    // certificates in another order is rejected.
                    if (!MatchCertId(stat.CertId, m_requestList[i]))
                    {
                        throw new CryptoException(280, "Invalid response");
                    }
                }
            }
        }

        private void ProcessBasicResponse(BasicOcspResponse r)
        {
            if (r.ResponseData.ResponderName != null)
            {
                // The responder is identified either by name or, when there is no name, by the hex
                // text of its key hash; the signer search below depends on this form.
                m_resRepliedTo = r.ResponseData.ResponderName.ToString();
            }
            else
            {
                m_resRepliedTo = ByteUtil.ToHex(r.ResponseData.ResponderKeyHash);
            }
            m_resByName = r.ResponseData.ProducedAt;

            m_resList = r.ResponseData.Responses;
            m_resExts = r.ResponseData.Extensions;

            // The nonce is checked only when the request carried one, and then the response must
            // hold an identical encoded value.
            Extension2 responseNonce = FindExtension(m_exts, NonceOid);
            Extension2 tmp;
            if (responseNonce != null)
            {

                tmp = FindExtension(m_resExts, NonceOid);

                if (tmp == null || !ByteUtil.BytesEqual(responseNonce.ExtensionValue, tmp.ExtensionValue))
                {
                    throw new CryptoException(280, "Invalid response Nonce");
                }

            }

            byte[] cert = null;
            for (int i = 0; r.Certificates != null && i < r.Certificates.Count; i++)
            {
                try
                {
                    Certificate x509s = r.Certificates[i];

                    // Hex text of a SHA-1 hash is 40 characters (20 bytes), so a 40-character
                    // identifier is treated as a key hash and compared with the SHA-1 of each
                    // certificate's key bits.
                    if (m_resRepliedTo.Length == 40)
                    {// SHA1                

                        byte[] hash = BigNumberHelper.ComputeHash("SHA1", x509s.TbsCertificate.PublicKeyInfo.KeyBits);

                        if (!ByteUtil.ToHex(hash).Equals(m_resRepliedTo))
                        {
                            continue;
                        }

                    }
                    else
                    {
                        string name = r.Certificates[i].TbsCertificate.SubjectName.ToString();
                        if (!KeyFileReader.NamesEqual(name, m_resRepliedTo))
                        {
                            continue;
                        }
                    }

                    AsnWriter writer = new AsnWriter();
                    x509s.WriteTo(writer);
                    cert = writer.GetBytes();

                }
                catch (System.Exception)
                {
                    // A certificate that fails to parse or hash is skipped, and the first
                    // certificate that matches ends the search.
                    continue;
                }
                break;
            }
            if (cert != null)
            {
                // A certificate taken from the response must be tied to the issuer before its key
                // is trusted; when none matches, the issuer's own key is used to check the
                // signature.
                VerifySigningCertificate(cert, m_issuerCert);
            }
            else
            {
                cert = m_issuerCert;
            }
            if (cert == null)
            {
                throw new CryptoException(280, "No certificate founded to verify the signature of the response");
            }
            CertificateHandle2 x509 = new CertificateHandle2(cert);
            try
            {
                // For RSA-PSS signatures the hash algorithm is taken from the first field of the
                // PSS parameters, and verification goes through VerifyPss instead of
                // VerifySignature.
                if (r.SignatureAlgorithm.AlgorithmOid.Equals("1.2.840.113549.1.1.10"))
                {
                    var rsaKey = (System.Security.Cryptography.RSAParameters)KeyFileReader.GetRsaParameters(x509);
                    TaggedRecord rsaPSS = (TaggedRecord)r.SignatureAlgorithm.ParsedParameters;
                    var dd = KeyFileReader.GetHashAlgorithmName(rsaPSS.First.AlgorithmOid);
                    BigNumberHelper.VerifyPss(rsaKey, r.Signature, r.TbsEncoding, dd, true);
                }
                else if (!KeyFileReader.VerifySignature(r.Signature, r.TbsEncoding, r.SignatureAlgorithm.AlgorithmOid, x509))
                {
                    throw new CryptoException(280, "Invalid signature value");
                }
                
            }
            catch (CryptoException e)
            {
                throw e;
            }
            catch (System.Exception)
            {
                // Any non-crypto failure during verification, such as a parse error, is reported
                // as an invalid signature.
                throw new CryptoException(280, "Invalid signature value");
            }
        }

        /// <summary>
        /// utility function verify if the returned signing certificate in OCSP Response is valid 
        /// </summary>
        /// <param name="respCert">the returned signing certificate</param>
        /// <param name="reqCert">the OCSP request certificate</param>

        private static void VerifySigningCertificate(byte[] respCert, byte[] reqCert)
        {

            try
            {
                CertificateHandle2 x509 = new CertificateHandle2(respCert);
                CertificateHandle2 x509Local = new CertificateHandle2(reqCert);

                // The CA itself signed the response when the signing certificate carries the CA's key.
                if (ByteUtil.BytesEqual(new CertificateRecord(respCert).Content.Certificate.Info.SubjectPublicKeyInfo.PublicKey.Encode(), new CertificateRecord(reqCert).Content.Certificate.Info.SubjectPublicKeyInfo.PublicKey.Encode()))
                    return;

                string s = x509.GetExtendedKeyUsage();
                //If the signing certificate does not have a id-kp-OCSPSigning extended key, check for the issuer
                if (!s.Contains("1.3.6.1.5.5.7.3.9"))
                {
                    throw new CryptoException(280, "Untrusted certificate is used to sign the response");
                }

                // check the certificate issuer, and that the issuer's key signed it
                if (!KeyFileReader.NamesEqual(x509.GetIssuer(), x509Local.GetSubject()) || !KeyFileReader.VerifyCertificateSignature(respCert, reqCert))
                {
                    throw new CryptoException(280, "Untrusted certificate is used to sign the response");
                }
            }
            catch (System.Exception)
            {
                // The catch-all also catches the CryptoExceptions thrown above, so every failure
                // here reaches the caller with this single message.
                throw new CryptoException(280, "Failed to verify the signing certificate");
            }

        }

        /// <summary>
        /// Returns the first extension with the given OID, or null when there is none.
        /// </summary>
        private Extension2 FindExtension(System.Collections.Generic.List<Extension2> list, string oid)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].ExtensionId.Equals(oid))
                {
                    return list[i];
                }
            }
            return null;
        }

        private static void AddOrReplaceExtension(System.Collections.Generic.List<Extension2> exts, Extension2 v)
        {
            for (int i = 0; i < exts.Count; ++i)
            {
                Extension2 ext = exts[i];

                // A matching extension is replaced in place, so it keeps its position in the list.
                if (ext.ExtensionId.Equals(v.ExtensionId))
                {
                    exts[i] = v;
                    return;
                }
            }
            exts.Add(v);
        }

        private static bool MatchCertId(CertificateId h1, CertificateId h2)
        {
            // All four CertID fields must be equal, with algorithm OIDs compared as strings and
            // the hashes and serial number compared byte by byte.
            return h1.HashAlgorithm.AlgorithmOid.Equals(h2.HashAlgorithm.AlgorithmOid) && ByteUtil.BytesEqual(h1.IssuerNameHash, h2.IssuerNameHash) && ByteUtil.BytesEqual(h1.IssuerKeyHash, h2.IssuerKeyHash) && ByteUtil.BytesEqual(h1.SerialNumber, h2.SerialNumber);
        }
    }
}
