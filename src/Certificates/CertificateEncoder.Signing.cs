/*
 * Builds, signs and checks X.509 certificates and certificate requests, exports a key with its
 * certificates as a password-protected PKCS#12 bundle, and rewrites distinguished-name strings
 * into a comparable form. IssueCertificate is the shared signing path: it fills the to-be-signed
 * part, signs its encoded bytes with the issuer's key or the subject's own key, and stores the
 * signature behind a leading zero byte. CreateSelfSignedCertificate and SignCertificateRequest
 * both end in IssueCertificate. ExportPkcs12 encrypts through EncryptPkcs12Data, fills certificate
 * bags through AddCertificateBag and seals the result with ComputeHmacSha1Mac, all from one
 * password. ReadDnToken feeds NormalizeDistinguishedName, which ContainsDistinguishedName falls
 * back on.
 */
using System;
using System.Security.Cryptography;
using System.Globalization;

namespace Certificates
{
    internal partial class CertificateEncoder
    {
        /// <summary>
        /// Produces the encoded PFX in three layers: a plain Data content holding the
        /// password-encrypted private key, an encrypted content holding the certificate and any
        /// chain certificates, and a MAC over both contents. The one password drives the key
        /// encryption, the certificate encryption and the MAC, so a reader needs only that password
        /// to open every part.
        /// </summary>
        public static byte[] ExportPkcs12(SignerInfo2 certificate, string password, KeyMaterial keyPair, CertificateManager chain)
        {
            CertificationRequest privateKeyInfo = null;
            // Encodes the private key for whichever of the four key types the pair holds; ECDSA
            // and EdDSA share one builder and differ only in which parameters are exported.
            if (keyPair.IsRsa()) privateKeyInfo = BuildRsaSubjectPublicKeyInfo(keyPair.ExportRsaPrivateParameters());
            else if (keyPair.IsDsa()) privateKeyInfo = BuildDsaSubjectPublicKeyInfo(keyPair.ExportDsaPrivateParameters());
            else if (keyPair.IsEcdsa() || keyPair.IsEddsa()) privateKeyInfo = BuildEcSubjectPublicKeyInfo(keyPair.IsEcdsa() ? keyPair.ExportEcdsaPrivateParameters() : keyPair.ExportEddsaPrivateParameters());

            //prepare the PBE parameters
            AlgorithmIdentifierSequence2 pbeParameters = new AlgorithmIdentifierSequence2();
            // An 8-byte salt. The same parameters object and salt array are reused further down
            // for the certificate content, with fresh random bytes.
            byte[] salt = CryptoCompat.GenerateRandomBytes(8);
            CryptoCompat.FillRandomBytes(salt);
            // The salt and the iteration count are written into the parameters so that a reader
            // can derive the same key again from the password.
            pbeParameters.Algorithm.Content = salt;
            // 2000 iterations are used both for the key bag and for the certificate content.
            pbeParameters.Parameters.Value = 2000;

            //encrypt the private key
            ShroudedKeyBag keyBag = new ShroudedKeyBag();
            keyBag.Identifier.AlgorithmOid.Oid = "1.2.840.113549.1.12.1.3";
            keyBag.Identifier.Parameters = pbeParameters;
            // The salt and iteration count passed here are read back from pbeParameters, so the
            // values stored in the bag are exactly the ones used to encrypt it.
            keyBag.Parameters.Content = EncryptPkcs12Data(privateKeyInfo.GetBytes(), "1.2.840.113549.1.12.1.3", pbeParameters.Algorithm.Content, pbeParameters.Parameters.Value, password);

            Pkcs12Attribute localKeyId = new Pkcs12Attribute(), friendlyName = new Pkcs12Attribute();
            localKeyId.AttributeType.Oid = "1.2.840.113549.1.9.21"; //local key id
            Asn1OctetString keyId = new Asn1OctetString();
            // The local key id holds fixed bytes. The same attribute object is attached to the key
            // bag and to the main certificate's bag, and that shared value is what pairs the key
            // with its certificate.
            keyId.Content = StringUtil.IntToBytes(16777216);
            localKeyId.AttributeValues.AddElement(keyId);

            friendlyName.AttributeType.Oid = "1.2.840.113549.1.9.20"; //friendly name
            //get random friendly name
            string friendlyNameText = "";
            System.Random random = new System.Random();
            // Builds the friendly name from random decimal digits; the constant gives the number
            // of digits.
            for (int i = 0; i < CurveBrainpoolP160T1; i++) friendlyNameText += random.Next(0, 9).ToString();

            Asn1Element friendlyNameValue = new Asn1Element();
            // Tag 30 is BMPString, which is why the text is encoded as UTF-16 big-endian on the
            // next line.
            friendlyNameValue.SetTag(30); //BMPString
            friendlyNameValue.Content = StringUtil.EncodeString(friendlyNameText, "UTF-16BE");
            friendlyName.AttributeValues.AddElement(friendlyNameValue);

            SafeBag safeBag = new SafeBag();
            safeBag.BagId.Oid = "1.2.840.113549.1.12.10.1.2"; //shroudedKeyBag
            safeBag.BagValue.Inner = keyBag;
            safeBag.BagAttributes.AddElement(localKeyId);
            safeBag.BagAttributes.AddElement(friendlyName);

            // The key bag set is not encrypted as a whole; only the key inside the shrouded bag
            // is, so it travels inside a plain Data content.
            SafeBagSet keyBags = new SafeBagSet();
            keyBags.AddElement(safeBag);

            OctetStringStream keyData = new OctetStringStream();
            // The key bags are encoded here, before the salt is refreshed for the certificate
            // content below. The key bag shares pbeParameters, so this order must be kept or the
            // key bag would carry a salt different from the one its key was encrypted with.
            keyData.Content = keyBags.GetBytes();

            ContentInfoBody keyContent = new ContentInfoBody();
            keyContent.ContentTypeId.Oid = "1.2.840.113549.1.7.1"; //PKCS-7 Data
            keyContent.ContentValue.Inner = keyData;

            X509CertValue certificateValue = new X509CertValue();
            certificateValue.Content = certificate.GetBytes();

            SafeBagSet certificateBags = new SafeBagSet();

            // Only the leaf certificate gets the local key id; chain certificates are added with
            // none.
            AddCertificateBag(certificateBags, localKeyId, certificateValue);

            //add the chain certificates
            if (chain != null)
            {
                // Chain certificates are added in the order GetChain returns them, after the leaf.
                CertificateManager[] chainCertificates = chain.GetChain();

                for (int i = 0; i < chainCertificates.Length; i++)
                {
                    X509CertValue chainValue = new X509CertValue();
                    chainValue.Content = chainCertificates[i].GetCertificateBytes();

                    AddCertificateBag(certificateBags, null, chainValue);
                }
            }

            //encryptedData
            CryptoCompat.FillRandomBytes(salt);
            // A new salt for the certificate content, written into the shared parameters object.
            // The iteration count stays 2000.
            pbeParameters.Algorithm.Content = salt;
            EncryptedContentInfo encryptedData = new EncryptedContentInfo();
            encryptedData.ContentType.Value = 0;
            encryptedData.Content2.DataType.Oid = "1.2.840.113549.1.7.1";
            encryptedData.Content2.EncryptionAlgorithm.Parameters = pbeParameters;
            // In FIPS mode the certificates are encrypted with the triple-DES OID, because
            // EncryptPkcs12Data throws for the RC2 OIDs in that mode; otherwise the RC2 OID is
            // used, which EncryptPkcs12Data maps to a 40-bit key.
            if (ConfigurableProvider.UseFipsCompliance)
            {
                encryptedData.Content2.EncryptionAlgorithm.AlgorithmOid.Oid = "1.2.840.113549.1.12.1.3";
                encryptedData.Content2.EncryptedContent.Content = EncryptPkcs12Data(certificateBags.GetBytes(), "1.2.840.113549.1.12.1.3", pbeParameters.Algorithm.Content, pbeParameters.Parameters.Value, password); //3des-cbc
            }
            else
            {
                encryptedData.Content2.EncryptionAlgorithm.AlgorithmOid.Oid = "1.2.840.113549.1.12.1.6";
                encryptedData.Content2.EncryptedContent.Content = EncryptPkcs12Data(certificateBags.GetBytes(), "1.2.840.113549.1.12.1.6", pbeParameters.Algorithm.Content, pbeParameters.Parameters.Value, password); //rc2-cbc
            }

            ContentInfoBody certificateContent = new ContentInfoBody();
            certificateContent.ContentTypeId.Oid = "1.2.840.113549.1.7.6"; //PKCS-7 Encrypted
            certificateContent.ContentValue.Inner = encryptedData;

            ContentInfoSet contentInfos = new ContentInfoSet();
            // The key content comes first and the certificate content second; the MAC below is
            // computed over this exact sequence.
            contentInfos.AddElement(keyContent);
            contentInfos.AddElement(certificateContent);

            MacDataSequence macData = new MacDataSequence();
            macData.DigestInfo.DigestAlgorithmId.AlgorithmOid.Oid = "1.3.14.3.2.26";
            // The SHA-1 digest algorithm identifier is written without a parameters field.
            macData.DigestInfo.DigestAlgorithmId.Parameters.SetAllowEncoding(false);

            // The MAC salt is a new array, separate from the encryption salt, with its length
            // given by the constant.
            salt = new byte[CurveBrainpoolP224T1];
            CryptoCompat.FillRandomBytes(salt);
            macData.DigestAlgorithm.Content = salt;
            // The MAC covers the encoded ContentInfo set, the same bytes placed into AuthSafe
            // below. Any change to contentInfos must be made before this call, or the MAC would no
            // longer match the stored content.
            macData.DigestInfo.Digest.Content = ComputeHmacSha1Mac(contentInfos.GetBytes(), salt, password);
            // The iteration count is left out; ComputeHmacSha1Mac derives its key with one
            // iteration, which is the value a PKCS#12 reader assumes when the field is absent.
            macData.IterationCount.SetAllowEncoding(false);

            Pkcs12Pfx pfx = new Pkcs12Pfx();
            // PFX version 3.
            pfx.Version.Value = 0x03;
            pfx.AuthSafe.ContentTypeId.Oid = "1.2.840.113549.1.7.1";
            pfx.AuthSafe.ContentValue.Inner = new Asn1OctetString(contentInfos.GetBytes());
            pfx.MacData = macData;

            return pfx.GetBytes();
        }

        /// <summary>
        /// Creates a self-signed certificate.
        /// </summary>
        public static SignerInfo2 CreateSelfSignedCertificate(KeyMaterial keyPair, string subjectDn)
        {
            // Any exception from IssueCertificate is swallowed, and so is the case of a key
            // without key data. Both end in the same QuicException 291.
            try
            {
                // Self-signed with fixed settings: serial 1, valid from now for 365 days, no
                // issuer, no extensions, SHA1 as the signature name.
                if (keyPair.HasKeyData()) return IssueCertificate(keyPair, subjectDn, 1, 0, 365, null, null, "SHA1");
            }
            catch (Exception)
            {
            }

            throw new QuicException(291, "Cannot create certficate.");
        }

        /// <summary>
        /// Creates a certificate.
        /// </summary>
        /// <param name="subjectKey">the subject key pair</param>
        /// <param name="subjectDn">the subject dn</param>
        /// <param name="serialNumber">the serial number</param>
        /// <param name="validFromDays">the validity period start - number of days, counting from the current day</param>
        /// <param name="validityDays">the validity period end - number of days, counting from the validity period start</param>
        /// <param name="issuer">the issuer key pair</param>
        /// <param name="extensions">the certificate extensions; may be <em>null</em></param>
        /// <param name="signatureAlgorithm">the signature algorithm, such as "SHA1" or "RSA_SHA256"</param>
        /// <returns>the certificate</returns>
        public static SignerInfo2 IssueCertificate(KeyMaterial subjectKey, string subjectDn, int serialNumber, int validFromDays, int validityDays, CertificateManager issuer, FileSystem.ObjectList extensions, string signatureAlgorithm)
        {
            string signatureOid = "";
            // The signature algorithm follows the signing key: the issuer's key when one is given,
            // otherwise the subject's own key. Code 1 is the RSA branch, 2 DSA, 3 ECDSA and 4
            // EdDSA, matching the signing branches below.
            int keyAlgorithm = issuer == null ? subjectKey.KeyType : issuer.GetKeyAlgorithmCode();
            // For RSA the caller's name is mapped by GetSignatureOid, so for example "RSA_SHA256"
            // becomes "1.2.840.113549.1.1.11". The DSA OID is fixed, the ECDSA OID depends on the
            // subject key's curve, and the EdDSA OID comes from the subject key.
            if (keyAlgorithm == 1) signatureOid = GetSignatureOid(signatureAlgorithm);
            else if (keyAlgorithm == 2) signatureOid = "1.2.840.10040.4.3"; //SHA1/DSA
            else if (keyAlgorithm == 3) signatureOid = GetEcdsaSignatureOid(subjectKey.EcdsaData.CurveId); //ECDSA
            else if (keyAlgorithm == 4) signatureOid = subjectKey.EddsaData.GetAlgorithmOid(); //EdDSA

            //prepare the default values
            VersionNumber version = new VersionNumber();
            // The version field counts from zero, so 2 marks a version 3 certificate, the version
            // that allows the extensions added below.
            version.Value = 2;
            SignerInfo2 certificate = new SignerInfo2();

            certificate.TbsCertificate.VersionField.Inner = version;
            certificate.TbsCertificate.SerialNumber.Content = new BigNumber(1, StringUtil.IntToBytes(serialNumber)).ToByteArray();

            //issuer name
            if (issuer == null) certificate.TbsCertificate.Issuer.Names = ParseDistinguishedName(subjectDn);
            else
            {
                //use the issuer certificate's subject dn
                SignerInfo2 issuerCertificate = new SignerInfo2();
                // The issuer certificate is decoded only to copy its subject name, so that the new
                // certificate's issuer name matches the subject name of the certificate that signs
                // it.
                issuerCertificate.DecodeComplete(issuer.GetCertificateBytes());
                certificate.TbsCertificate.Issuer.Names = issuerCertificate.TbsCertificate.Subject.Names;
            }

            //validity
            int[] timeTag = new int[1];
            // NotBefore is the current UTC time plus validFromDays. FormatAsn1Time reports the
            // time tag it chose through timeTag[0], which is copied on the next line.
            certificate.TbsCertificate.Validity.NotBefore.Time = FormatAsn1Time(DateTime.UtcNow.AddDays(validFromDays), timeTag);
            certificate.TbsCertificate.Validity.NotBefore.Tag = timeTag[0];
            // NotAfter counts from the start of validity, not from today. For example
            // validFromDays -1 with validityDays 30 gives a certificate valid from yesterday until
            // 29 days from now.
            certificate.TbsCertificate.Validity.NotAfter.Time = FormatAsn1Time(DateTime.UtcNow.AddDays(validFromDays).AddDays(validityDays), timeTag);
            certificate.TbsCertificate.Validity.NotAfter.Tag = timeTag[0];

            certificate.TbsCertificate.Subject.Names = ParseDistinguishedName(subjectDn);

            byte[] signature = null;

            // All to-be-signed fields, the public key included, must be set before signing,
            // because the signature covers TbsCertificate.GetBytes() as it stands at that moment.
            certificate.TbsCertificate.SubjectPublicKeyInfo = ExtractPublicKey(subjectKey);

            //signatureAlgorithm
            certificate.TbsCertificate.SignatureAlgorithm.AlgorithmOid.Oid = signatureOid;
            // The extensions block is encoded only when at least one extension is given; with null
            // or an empty list it is left out.
            if (extensions != null && extensions.Count > 0)
            {
                certificate.TbsCertificate.ExtensionList.AllowEncoding = true;
                Extensions extensionSet = new Extensions();
                for (int i = 0; i < extensions.Count; i++)
                {
                    // Every list element must be a CertExtension, or this cast throws.
                    CertExtension source = (CertExtension)extensions[i];

                    string extensionOid = source.GetOid();

                    Extension extension = new Extension();

                    extension.Identifier.Oid = extensionOid;
                    extension.Value.Content = source.GetValue();
                    // The critical flag is written only when it is true; a false flag is omitted
                    // rather than encoded.
                    if (source.IsCritical())
                    {
                        extension.Critical.AllowEncoding = true;
                        extension.Critical.Content = new byte[1] { ByteMask };
                    }
                    else
                        extension.Critical.AllowEncoding = false;

                    extensionSet.AddElement(extension);
                }

                certificate.TbsCertificate.ExtensionList.Content = extensionSet.GetBytes();
            }

            if (issuer != null)
            {
                // An RSA issuer signs with its own key parameters, using the hash that matches
                // signatureOid.
                if (issuer.GetKeyAlgorithmCode() == 1)
                {
                    certificate.SignatureAlgorithm.AlgorithmOid.Oid = signatureOid;
                    signature = CryptoCompat.SignData(GetRsaKeyParameters(issuer), certificate.TbsCertificate.GetBytes(), HashNameFromOid(signatureOid));

                }
                else if (issuer.GetKeyAlgorithmCode() == 2)
                {
                    certificate.SignatureAlgorithm.AlgorithmOid.Oid = signatureOid;
                    // A DSA issuer signs with SHA1. The raw signature is split into two halves of
                    // a fixed size given by the constant and stored as the two integer fields of
                    // the structure.
                    byte[] rawSignature = CryptoCompat.SignData(GetDsaKeyParameters(issuer), certificate.TbsCertificate.GetBytes(), "SHA1");

                    RsaPublicKey2 dsaSignature = new RsaPublicKey2();
                    dsaSignature.Modulus.Content = StringUtil.SubArray(rawSignature, 0, CurveBrainpoolP224T1);
                    dsaSignature.PublicExponent.Content = StringUtil.SubArray(rawSignature, CurveBrainpoolP224T1, CurveBrainpoolP224T1);

                    signature = dsaSignature.GetBytes();
                }
                else if (issuer.GetKeyAlgorithmCode() == 3)
                {
                    // Issuers with an ECDSA or EdDSA key are rejected; only RSA and DSA issuers
                    // can sign a certificate for another subject.
                    throw new QuicException("ECDSA issuing certificates are not supported.");
                }
                else if (issuer.GetKeyAlgorithmCode() == 4)
                {
                    throw new QuicException("EdDSA issuing certificates are not supported.");
                }
            }
            else if (subjectKey.IsRsa())
            {
                certificate.SignatureAlgorithm.AlgorithmOid.Oid = signatureOid;
                // With no issuer, the subject key signs its own certificate, which makes it
                // self-signed.
                signature = CryptoCompat.SignData(subjectKey.ExportRsaPrivateParameters(), certificate.TbsCertificate.GetBytes(), HashNameFromOid(signatureOid));
            }
            else if (subjectKey.IsDsa())
            {
                certificate.SignatureAlgorithm.AlgorithmOid.Oid = signatureOid;
                // Unlike the issuer branch, this DSA signature is split at half its own length.
                byte[] rawSignature = CryptoCompat.SignData(subjectKey.ExportDsaPrivateParameters(), certificate.TbsCertificate.GetBytes(), "SHA1");

                RsaPublicKey2 dsaSignature = new RsaPublicKey2();
                dsaSignature.Modulus.Content = StringUtil.SubArray(rawSignature, 0, rawSignature.Length / 2);
                dsaSignature.PublicExponent.Content = StringUtil.SubArray(rawSignature, rawSignature.Length / 2, rawSignature.Length / 2);

                signature = dsaSignature.GetBytes();
            }
            else if (subjectKey.IsEcdsa())
            {
                certificate.SignatureAlgorithm.AlgorithmOid.Oid = signatureOid;
                // The raw ECDSA output is r followed by s in equal halves. For example a 64-byte
                // signature gives 32 bytes of r and 32 bytes of s, each trimmed by TrimDerInteger
                // before being encoded as a two-integer structure.
                byte[] rawSignature = CryptoCompat.SignData(subjectKey.ExportEcdsaPrivateParameters(), certificate.TbsCertificate.GetBytes(), EcdsaHashNameFromOid(signatureOid));

                DsaSignature ecdsaSignature = new DsaSignature();
                ecdsaSignature.R.Content = CryptoCompat.TrimDerInteger(StringUtil.SubArray(rawSignature, 0, rawSignature.Length / 2));
                ecdsaSignature.S.Content = CryptoCompat.TrimDerInteger(StringUtil.SubArray(rawSignature, rawSignature.Length / 2, rawSignature.Length / 2));

                signature = ecdsaSignature.GetBytes();
            }
            else if (subjectKey.IsEddsa())
            {
                certificate.SignatureAlgorithm.AlgorithmOid.Oid = signatureOid;
                // The EdDSA algorithm identifier carries no parameters, and no hash name is passed
                // because EdDSA signs the message itself.
                certificate.SignatureAlgorithm.Parameters.SetAllowEncoding(false);

                signature = CryptoCompat.SignData(subjectKey.ExportEddsaPrivateParameters(), certificate.TbsCertificate.GetBytes(), null);
            }

            // A BIT STRING value starts with a byte that counts the unused bits, here 0, followed
            // by the signature. For example a 256-byte RSA signature becomes 257 bytes.
            byte[] bitString = new byte[signature.Length + 1];
            FileSystem.StreamUtil.CopyArray(signature, 0, bitString, 1, signature.Length);
            certificate.SignatureValue.Content = bitString;
            return certificate;
        }

        /// <summary>
        /// Builds a certificate request signed by its own key pair: version 0, the subject name,
        /// the public key and any attributes form the header, and the header's encoded bytes are
        /// what gets signed.
        /// </summary>
        public static KeyContainer CreateSigningRequest(KeyMaterial keyPair, string subjectDn, string signatureAlgorithm, FileSystem.ObjectList attributes)
        {
            KeyContainer request = new KeyContainer();

            request.Header.Version.Value = 0;
            request.Header.Subject.Names = ParseDistinguishedName(subjectDn);

            request.Header.PublicKeyInfo = ExtractPublicKey(keyPair);

            // The OID from signatureAlgorithm is a default that the DSA, ECDSA and EdDSA branches
            // below overwrite, so the name matters only for RSA keys.
            request.Body.AlgorithmOid.Oid = GetSignatureOid(signatureAlgorithm);
            if (attributes != null && attributes.Count > 0)
            {
                request.Header.RequestAttributes.AllowEncoding = true;
                // The caller's attribute list becomes the element list directly. It is used only
                // when it is non-empty.
                request.Header.RequestAttributes.Elements = attributes;
            }

            // DSA always signs with SHA1 here, whatever name was asked for.
            if (keyPair.IsDsa())
            {
                request.Body.AlgorithmOid.Oid = "1.2.840.10040.4.3"; //SHA1/DSA
                request.Body.Parameters.SetAllowEncoding(false);
            }

            if (keyPair.IsEcdsa())
            {
                // The ECDSA OID depends on the key's curve through GetEcdsaSignatureOid, and
                // EcdsaHashNameFromOid later turns it back into a hash name for signing.
                request.Body.AlgorithmOid.Oid = GetEcdsaSignatureOid(keyPair.EcdsaData.CurveId);
                request.Body.Parameters.SetAllowEncoding(false);
            }
            else if (keyPair.IsEddsa())
            {
                request.Body.AlgorithmOid.Oid = keyPair.EddsaData.GetAlgorithmOid();
                request.Body.Parameters.SetAllowEncoding(false);
            }
            byte[] signature = null;

            if (keyPair.IsRsa())
            {
                // The header must be complete before this line, since its encoded bytes are what
                // gets signed.
                signature = CryptoCompat.SignData(keyPair.RsaData, request.Header.GetBytes(), HashNameFromOid(request.Body.AlgorithmOid.Oid));

            }
            else if (keyPair.IsDsa())
            {
                byte[] rawSignature = CryptoCompat.SignData(keyPair.DsaData, request.Header.GetBytes(), "SHA1");

                RsaPublicKey2 dsaSignature = new RsaPublicKey2();
                // The DSA raw signature is split into equal halves and stored as two integers, the
                // same layout used in IssueCertificate.
                dsaSignature.Modulus.Content = StringUtil.SubArray(rawSignature, 0, rawSignature.Length / 2);
                dsaSignature.PublicExponent.Content = StringUtil.SubArray(rawSignature, rawSignature.Length / 2, rawSignature.Length / 2);

                signature = dsaSignature.GetBytes();
            }
            else if (keyPair.IsEcdsa())
            {
                byte[] rawSignature = CryptoCompat.SignData(keyPair.EcdsaData, request.Header.GetBytes(), EcdsaHashNameFromOid(request.Body.AlgorithmOid.Oid));

                DsaSignature ecdsaSignature = new DsaSignature();
                ecdsaSignature.R.Content = CryptoCompat.TrimDerInteger(StringUtil.SubArray(rawSignature, 0, rawSignature.Length / 2));
                ecdsaSignature.S.Content = CryptoCompat.TrimDerInteger(StringUtil.SubArray(rawSignature, rawSignature.Length / 2, rawSignature.Length / 2));

                signature = ecdsaSignature.GetBytes();
            }
            else if (keyPair.IsEddsa())
            {
                signature = CryptoCompat.SignData(keyPair.EddsaData, request.Header.GetBytes(), null);
            }

            byte[] bitString = new byte[signature.Length + 1];
            FileSystem.StreamUtil.CopyArray(signature, 0, bitString, 1, signature.Length);
            // The same leading zero byte as in IssueCertificate is added, and the result is stored
            // in request.Attributes.
            request.Attributes.Content = bitString;

            return request;
        }

        /// <summary>
        /// Signs the specified csr by the specified issuer.
        /// </summary>
        ///
        /// <param name="request">the csr</param>
        /// <param name="serialNumber">the certificate serial number</param>
        /// <param name="validFromDays">the certificate validity period start, number of days since the current day</param>
        /// <param name="validityDays">the certificate validity period length, number of days since the validity period start</param>
        /// <param name="issuer">the issuer key pair</param>
        /// <param name="signatureAlgorithm">the signature algorithm, such as "SHA1"</param>
        /// <returns>the certificate, PEM encoded</returns>
        public static string SignCertificateRequest(byte[] request, int serialNumber, int validFromDays, int validityDays, CertificateManager issuer, string signatureAlgorithm)
        {
            // The input may be PEM with either request label, or raw DER when neither label is
            // found; PEM is tried first.
            string requestText = StringUtil.BytesToString(request);
            byte[] requestData = GetPemData(requestText, "NEW CERTIFICATE REQUEST");
            if (requestData == null) requestData = GetPemData(requestText, "CERTIFICATE REQUEST");

            if (requestData == null) requestData = request;

            KeyContainer signingRequest = new KeyContainer();
            try { signingRequest.DecodeComplete(requestData); }
            catch (QuicException decodeError)
            {
                // A request that fails to decode is reported as QuicException 271, with the
                // decoder's message included.
                throw new QuicException(271, "Invalid CSR. " + QuicException.GetFullMessage(decodeError));
            }

            KeyMaterial subjectKey = new KeyMaterial();
            // The subject key built here holds only the public key taken from the request. The
            // subject name and the extension-request attribute are carried over into the
            // certificate.
            SetPublicKey(subjectKey, signingRequest.Header.PublicKeyInfo);
            string subjectDn = FormatDistinguishedName(signingRequest.Header.Subject.Names);
            FileSystem.ObjectList extensions = BuildExtensionList(ParseExtensionRequest(signingRequest.Header.RequestAttributes));

            try
            {
                // The certificate is signed with the issuer's key and returned as PEM text with
                // the CERTIFICATE label.
                return StringUtil.BytesToString(StringUtil.ToPem(IssueCertificate(subjectKey, subjectDn, serialNumber, validFromDays, validityDays, issuer, extensions, signatureAlgorithm).GetBytes(), "CERTIFICATE"));
            }
            catch (Exception signError)
            {
                // Any failure while signing, including an ECDSA or EdDSA issuer, becomes
                // QuicException 288.
                throw new QuicException(288, "Sign CSR failed. " + QuicException.GetFullMessage(signError));
            }
        }

        /// <summary>
        /// Determimes whether the signature is valid.
        /// </summary>
        /// <remarks>
        /// Should be applied to self-signed certificates.
        /// </remarks>
        public static bool VerifyCertificate(byte[] certificateData, byte[] issuerCertificate)
        {
            ExtendedCertificateOrCertificate wrapper = new ExtendedCertificateOrCertificate();
            // The bytes are decoded as the wrapper type, and its Certificate field is checked
            // against the issuer certificate built from issuerCertificate.
            wrapper.DecodeComplete(certificateData);

            return VerifyCertificateSignature(wrapper.Certificate, new CertificateManager(issuerCertificate));
        }

        /// <summary>
        /// Checks the outer signature against the to-be-signed part encoded again from the decoded
        /// certificate, using the certificate's own signature OID and the issuer's public key.
        /// </summary>
        public static bool VerifyCertificateSignature(SignerInfo2 certificate, CertificateManager issuer) { return VerifySignatureData(certificate.SignatureValue.Content, certificate.TbsCertificate.GetBytes(), certificate.SignatureAlgorithm.AlgorithmOid.Oid, issuer); }

        public static bool VerifySignatureData(byte[] signature, byte[] data, string algorithmOid, CertificateManager certificate)
        {
            // The signature is BIT STRING content, so its first byte, the unused-bits count, is
            // skipped in every branch. Code 1 is RSA, 2 DSA, 3 ECDSA and 4 EdDSA.
            if (certificate.GetKeyAlgorithmCode() == 1)
            {
                ByteBuffer signatureBits = new ByteBuffer(signature, 1, signature.Length - 1);
                return CryptoCompat.VerifyData(GetRsaKeyParameters(certificate), signatureBits.ToArray(), data, HashNameFromOid(algorithmOid));
            }
            else if (certificate.GetKeyAlgorithmCode() == 2)
            {
                System.Security.Cryptography.DSAParameters dsaParameters = (System.Security.Cryptography.DSAParameters)GetDsaKeyParameters(certificate);
                RsaPublicKey2 dsaSignature = new RsaPublicKey2();
                // A DSA signature is decoded as two integers starting after the first byte and
                // joined into r followed by s, the raw layout VerifyData takes.
                dsaSignature.Decode(signature, 1);

                byte[] rawSignature = new byte[dsaSignature.Modulus.Content.Length + dsaSignature.PublicExponent.Content.Length];
                FileSystem.StreamUtil.CopyArray(dsaSignature.Modulus.Content, 0, rawSignature, 0, dsaSignature.Modulus.Content.Length);
                FileSystem.StreamUtil.CopyArray(dsaSignature.PublicExponent.Content, 0, rawSignature, dsaSignature.Modulus.Content.Length, dsaSignature.PublicExponent.Content.Length);

                return CryptoCompat.VerifyData(dsaParameters, rawSignature, data, "SHA1");
            }
            else if (certificate.GetKeyAlgorithmCode() == 3)
            {
                EcParameters ecParameters = (EcParameters)GetEcKeyParameters(certificate);
                ByteBuffer signatureBits = new ByteBuffer(signature, 1, signature.Length - 1);
                // The ECDSA bytes after the first byte are passed on as they are, with the hash
                // taken from the ECDSA OID.
                return CryptoCompat.VerifyData(ecParameters, signatureBits.ToArray(), data, EcdsaHashNameFromOid(algorithmOid));
            }
            else if (certificate.GetKeyAlgorithmCode() == 4)
            {
                EcParameters edParameters = (EcParameters)GetEdKeyParameters(certificate);
                ByteBuffer signatureBits = new ByteBuffer(signature, 1, signature.Length - 1);
                return CryptoCompat.VerifyData(edParameters, signatureBits.ToArray(), data, null);
            }

            // A key algorithm code other than 1 to 4 gives false rather than an exception.
            return false;
        }

        public static byte[] ComputeSignature(byte[] data, string algorithmOid, KeyMaterial keyPair, AlgorithmIdentifier2 algorithm)
        {
            // The caller's algorithm identifier, when one is given, is changed in place: its OID
            // is set, and for EdDSA its parameters are turned off.
            if (algorithm == null) algorithm = new AlgorithmIdentifier2();

            algorithm.AlgorithmOid.Oid = algorithmOid;

            // Unlike IssueCertificate, this method returns the signature without the leading
            // unused-bits byte. RSA output is returned raw, while DSA and ECDSA output is encoded
            // as two integers.
            if (keyPair.IsRsa()) return CryptoCompat.SignData(keyPair.ExportRsaPrivateParameters(), data, HashNameFromOid(algorithmOid));
            if (keyPair.IsDsa())
            {
                byte[] rawSignature = CryptoCompat.SignData(keyPair.ExportDsaPrivateParameters(), data, "SHA1");

                RsaPublicKey2 dsaSignature = new RsaPublicKey2();
                dsaSignature.Modulus.Content = StringUtil.SubArray(rawSignature, 0, rawSignature.Length / 2);
                dsaSignature.PublicExponent.Content = StringUtil.SubArray(rawSignature, rawSignature.Length / 2, rawSignature.Length / 2);

                return dsaSignature.GetBytes();
            }
            if (keyPair.IsEcdsa())
            {
                byte[] rawSignature = CryptoCompat.SignData(keyPair.ExportEcdsaPrivateParameters(), data, EcdsaHashNameFromOid(algorithmOid));

                DsaSignature ecdsaSignature = new DsaSignature();
                ecdsaSignature.R.Content = CryptoCompat.TrimDerInteger(StringUtil.SubArray(rawSignature, 0, rawSignature.Length / 2));
                ecdsaSignature.S.Content = CryptoCompat.TrimDerInteger(StringUtil.SubArray(rawSignature, rawSignature.Length / 2, rawSignature.Length / 2));

                return ecdsaSignature.GetBytes();
            }
            if (keyPair.IsEddsa())
            {
                algorithm.Parameters.SetAllowEncoding(false);
                return CryptoCompat.SignData(keyPair.ExportEddsaPrivateParameters(), data, null);
            }

            // Key types other than the four handled here raise QuicException 202.
            throw new QuicException(202, "Unknown Key type to used to calculate signature");
        }

        private static string HashNameFromOid(string algorithmOid)
        {
            // Maps RSA signature OIDs to hash names; "1.3.14.3.2.29" also gives SHA1. Any other
            // OID throws CryptographicException, which also ends signing or verification.
            if (algorithmOid.Equals("1.2.840.113549.1.1.2")) return "MD2";
            if (algorithmOid.Equals("1.2.840.113549.1.1.4")) return "MD5";
            if (algorithmOid.Equals("1.2.840.113549.1.1.5") || algorithmOid.Equals("1.3.14.3.2.29")) return "SHA1";
            if (algorithmOid.Equals("1.2.840.113549.1.1.11")) return "SHA256";
            if (algorithmOid.Equals("1.2.840.113549.1.1.12")) return "SHA384";
            if (algorithmOid.Equals("1.2.840.113549.1.1.13")) return "SHA512";
            if (algorithmOid.Equals("1.2.840.113549.1.1.14")) return "SHA224";
            throw new CryptographicException("Unsupported hash.");
        }

        private static string EcdsaHashNameFromOid(string algorithmOid)
        {
            // The ECDSA counterpart of HashNameFromOid; any other OID throws.
            if (algorithmOid.Equals("1.2.840.10045.4.1")) return "SHA1";
            if (algorithmOid.Equals("1.2.840.10045.4.3.2")) return "SHA256";
            if (algorithmOid.Equals("1.2.840.10045.4.3.3")) return "SHA384";
            if (algorithmOid.Equals("1.2.840.10045.4.3.4")) return "SHA512";
            if (algorithmOid.Equals("1.2.840.10045.4.3.1")) return "SHA224";
            throw new CryptographicException("Unsupported hash.");
        }

        private static string GetEcdsaSignatureOid(int curve)
        {
            // Sorts the listed curve ids into three groups that give the ECDSA OIDs
            // EcdsaHashNameFromOid maps to SHA256, SHA384 and SHA512; any other id throws.
            if (curve == 0 || curve == 10 || curve == 9 || curve == 8 || curve == 7 || curve == CurveBrainpoolP160R1 || curve == BitLengthOffset || curve == CurveBrainpoolP224R1 || curve == Brainpool256CurveId || curve == CurveBrainpoolP160T1 || curve == CurveBrainpoolP192T1 || curve == CurveBrainpoolP224T1 || curve == BcfksText)
                return "1.2.840.10045.4.3.2";

            if (curve == 1 || curve == 15 || curve == 22 || curve == AesBlockSize || curve == CurveBrainpoolP384T1) return "1.2.840.10045.4.3.3";

            if (curve == 2 || curve == 17 || curve == CurveBrainpoolP512T1) return "1.2.840.10045.4.3.4";

            throw new CryptographicException("Unsupported algorithm.");
        }

        /// <summary>
        /// Obtains the OID corresponding to the hash algorithm name.
        /// </summary>
        public static string GetSignatureOid(string signatureAlgorithm)
        {
            // A null or empty name gives the SHA1-with-RSA OID.
            if (signatureAlgorithm == null || signatureAlgorithm.Length <= 0) return "1.2.840.113549.1.1.5";

            // The name is upper-cased and searched for substrings, and the first match in this
            // order wins. For example "rsa_sha-384" becomes "RSA_SHA-384" and matches SHA-384.
            string upperName = signatureAlgorithm.ToUpper(CultureInfo.InvariantCulture);
            if (upperName.IndexOf("MD2", StringComparison.Ordinal) >= 0) return "1.2.840.113549.1.1.2"; //$NON-NLS-1$
            if (upperName.IndexOf("MD5", StringComparison.Ordinal) >= 0) return "1.2.840.113549.1.1.4"; //$NON-NLS-1$
            if (upperName.IndexOf("SHA1", StringComparison.Ordinal) >= 0 || upperName.IndexOf("SHA-1", StringComparison.Ordinal) >= 0)
                return "1.2.840.113549.1.1.5"; //$NON-NLS-1$
            if (upperName.IndexOf("SHA256", StringComparison.Ordinal) >= 0 || upperName.IndexOf("SHA-256", StringComparison.Ordinal) >= 0)
                return "1.2.840.113549.1.1.11"; //$NON-NLS-1$
            if (upperName.IndexOf("SHA384", StringComparison.Ordinal) >= 0 || upperName.IndexOf("SHA-384", StringComparison.Ordinal) >= 0)
                return "1.2.840.113549.1.1.12"; //$NON-NLS-1$
            if (upperName.IndexOf("SHA512", StringComparison.Ordinal) >= 0 || upperName.IndexOf("SHA-512", StringComparison.Ordinal) >= 0)
                return "1.2.840.113549.1.1.13"; //$NON-NLS-1$
            if (upperName.IndexOf("SHA224", StringComparison.Ordinal) >= 0 || upperName.IndexOf("SHA-224", StringComparison.Ordinal) >= 0)
                return "1.2.840.113549.1.1.14"; //$NON-NLS-1$
            // A name that matches none of the checks is returned unchanged, so an OID string given
            // as input comes back as itself.
            return signatureAlgorithm;
        }

        /// <summary>
        /// PBE
        /// </summary>
        private static byte[] EncryptPkcs12Data(byte[] data, string algorithmOid, byte[] salt, int iterations, string password)
        {
            // The key length follows the PBE OID; an OID not in the list keeps the default of 40
            // bits.
            int keyBits = 40;
            if (algorithmOid.Equals("1.2.840.113549.1.12.1.1"))
            {
                keyBits = 128;
            }
            else if (algorithmOid.Equals("1.2.840.113549.1.12.1.2"))
            {
                keyBits = 40;
            }
            else if (algorithmOid.Equals("1.2.840.113549.1.12.1.3"))
            {
                keyBits = 192;
            }
            else if (algorithmOid.Equals("1.2.840.113549.1.12.1.4"))
            {
                keyBits = 128;
            }
            else if (algorithmOid.Equals("1.2.840.113549.1.12.1.5"))
            {
                keyBits = 128;
            }
            else if (algorithmOid.Equals("1.2.840.113549.1.12.1.6"))
            {
                keyBits = 40;
            }

            Pkcs12Generator generator = new Pkcs12Generator();
            generator.SetSalt(salt);
            generator.SetHashName("SHA1");
            generator.SetPassword(password);

            try
            {
                // The key length in bytes is keyBits / 8, so 192 bits gives a 24-byte triple-DES
                // key and 40 bits a 5-byte RC2 key. The IV is always 8 bytes, and both come from
                // the same salt and iteration count.
                byte[] key = generator.GenerateKey(iterations, keyBits / 8);
                byte[] iv = generator.GenerateIV(iterations, 8);

                if (algorithmOid.Equals("1.2.840.113549.1.12.1.1") || algorithmOid.Equals("1.2.840.113549.1.12.1.2"))
                {
                    // The RC4 OIDs are refused in FIPS mode.
                    if (ConfigurableProvider.UseFipsCompliance) throw new QuicException(271, "Cannot open certificate store: RC4 is not supported in FIPS compliance mode.");
                    return Rc4Unsupported.Encrypt(data, key);
                }
                if (algorithmOid.Equals("1.2.840.113549.1.12.1.3") || algorithmOid.Equals("1.2.840.113549.1.12.1.4"))
                {
                    System.Security.Cryptography.SymmetricAlgorithm cipher = CryptoCompat.CreateSymmetricAlgorithm("tripledes");
                    CryptoCompat.SetSymmetricMode(cipher, System.Security.Cryptography.CipherMode.CBC);
                    CryptoCompat.SetSymmetricPadding(cipher, System.Security.Cryptography.PaddingMode.PKCS7);

                    // Triple-DES in CBC mode with PKCS7 padding, so the output is the input length
                    // rounded up to the next multiple of 8.
                    return cipher.CreateEncryptor(key, iv).TransformFinalBlock(data, 0, data.Length);
                }
                if (algorithmOid.Equals("1.2.840.113549.1.12.1.5") || algorithmOid.Equals("1.2.840.113549.1.12.1.6"))
                {
                    if (ConfigurableProvider.UseFipsCompliance) throw new QuicException(271, "Cannot open certificate store: RC2 is not supported in FIPS compliance mode.");
                    // The RC2 OIDs are also refused in FIPS mode. keyBits is passed as the
                    // effective key size.
                    return Rc2Utility.Encrypt(data, key, iv, keyBits);
                }

                // A PBE OID none of the branches handles gives an empty array rather than an
                // exception.
                return ConfigurableProvider.EmptyBytes;
            }
            catch (QuicException error)
            {
                // A QuicException keeps its message but is thrown again with code 271; any other
                // failure is reported as a wrong password.
                throw new QuicException(271, error.GetErrorMessage());
            }
            catch (Exception)
            {
                throw new QuicException(271, "Cannot open certificate store: The specified password is not correct.");
            }
        }

        /// <summary>
        /// Pad if first bit is set (ASN1_INTEGER_MAGIC)
        /// </summary>
        private static byte[] EnsurePositiveInteger(byte[] value)
        {
            // If the top bit of the first byte is set, a zero byte is put in front so the value
            // reads as a positive integer. For example {0x80, 0x01} becomes {0x00, 0x80, 0x01}.
            if (value[0] >= 128)
            {
                byte[] padded = new byte[value.Length + 1];
                FileSystem.StreamUtil.CopyArray(value, 0, padded, 1, value.Length);
                return padded;
            }

            return value;
        }

        private static void AddCertificateBag(SafeBagSet bags, Pkcs12Attribute localKeyId, X509CertValue certificate)
        {
            CertBag certBag = new CertBag();
            // Wraps the certificate in a certificate bag and then in a safe bag. A local key id is
            // attached only when one is passed, which ExportPkcs12 does for the leaf certificate
            // alone.
            certBag.CertId.Oid = "1.2.840.113549.1.9.22.1";
            certBag.CertValue.Inner = certificate;

            SafeBag safeBag = new SafeBag();
            safeBag.BagId.Oid = "1.2.840.113549.1.12.10.1.3";
            safeBag.BagValue.Inner = certBag;

            if (localKeyId != null) safeBag.BagAttributes.AddElement(localKeyId);

            bags.AddElement(safeBag);
        }

        private static byte[] ComputeHmacSha1Mac(byte[] data, byte[] salt, string password)
        {
            Pkcs12Generator generator = new Pkcs12Generator();
            generator.SetSalt(salt);
            generator.SetHashName("SHA1");
            generator.SetPassword(password);
            try
            {
                // The MAC key is derived from the password and salt with one iteration and a
                // length given by the constant, then used as the HMAC-SHA1 key over the data.
                byte[] macKey = generator.GenerateMac(1, CurveBrainpoolP224T1);

                System.Security.Cryptography.KeyedHashAlgorithm hmac = CryptoCompat.CreateKeyedHashAlgorithm("HMACSHA1");
                CryptoCompat.SetKeyedHashKey(hmac, macKey);

                return hmac.ComputeHash(data);
            }
            catch (Exception)
            {
                // Any failure while deriving the key or computing the MAC is reported as
                // QuicException 222, a wrong password.
                throw new QuicException(222, "The specified password is not correct.");
            }
        }

        /// <summary>
        /// Reads the attribute value - all characters up until ','  or '=' unless it's quoted.
        /// </summary>
        private static string ReadDnToken(DnTokenizer tokenizer)
        {
            // Removes one token from the front of the tokenizer and returns it: a single '=' or
            // ',', a quoted string with its quotes, or an unquoted run up to the next unescaped
            // ',' or '='. A backslash skips the character after it.
            DnTokenizer token = new DnTokenizer();

            tokenizer.SkipWhitespace();

            // Returns null when only whitespace is left.
            if (tokenizer.GetLength() == 0) return null;

            if (tokenizer.CharAt(0) == '=' || tokenizer.CharAt(0) == ',')
            {
                token.CopyFrom(tokenizer);
                token.SetRange(0, 1);
                tokenizer.Skip(1);

                return token.ToText();
            }
            if (tokenizer.CharAt(0) == '"')
            {
                // The scan starts after the opening quote. If no closing quote is found, null is
                // returned and the tokenizer is not advanced.
                for (int i = 1; i < tokenizer.GetLength(); i++)
                {
                    if (tokenizer.CharAt(i) == '\\') i++;
                    else if (tokenizer.CharAt(i) == '"')
                    {
                        token.CopyFrom(tokenizer);
                        token.SetRange(0, i + 1);
                        tokenizer.Skip(i + 1);

                        return token.ToText();
                    }
                }

                // closing quote is not found.
                return null;
            }
            else
            {
                // For example, after whitespace is skipped, "a\,b, O=x" gives "a\,b", because the
                // escaped comma is skipped.
                for (int i = 0; i < tokenizer.GetLength(); i++)
                {
                    if (tokenizer.CharAt(i) == '\\') i++;
                    else if (tokenizer.CharAt(i) == ',' || tokenizer.CharAt(i) == '=')
                    {
                        token.CopyFrom(tokenizer);
                        token.SetRange(0, i);
                        tokenizer.Skip(i);

                        return token.ToText();
                    }
                }

                // With no delimiter left, the rest of the text is the token and the tokenizer is
                // emptied.
                token.CopyFrom(tokenizer);
                tokenizer.Clear();

                return token.ToText();
            }
        }

        /// <summary>
        /// Normalizes the distinguished name: the attribute types are upper-cased,
        /// hex-encoded values are decoded and the attributes are sorted and joined by commas,
        /// e.g. "CN=myname, O=sbb, C=US" is converted to "C=US,CN=myname,O=sbb".
        /// </summary>
        public static string NormalizeDistinguishedName(string distinguishedName)
        {
            string result = "";
            try
            {
                FileSystem.ObjectList types = new FileSystem.ObjectList();
                FileSystem.ObjectList values = new FileSystem.ObjectList();

                DnTokenizer tokenizer = new DnTokenizer();
                tokenizer.SetText(distinguishedName);
                // Each pass reads a type, an '=', a value and then either a ',' or the end of the
                // text. Any other shape returns the input unchanged.
                while (tokenizer.GetLength() > 0)
                {
                    // read attribute type (name or OID in dot-separated form)
                    string attributeType = ReadDnToken(tokenizer);
                    string attributeValue = ReadDnToken(tokenizer);
                    if (attributeValue == null || !attributeValue.Equals("=")) return distinguishedName;
                    // read value string
                    attributeValue = ReadDnToken(tokenizer);

                    // A prefix such as "OID.2.5.4.3" is dropped when what follows is a valid OID,
                    // so the two spellings compare equal.
                    if (attributeType.ToUpper(CultureInfo.InvariantCulture).StartsWith("OID.", StringComparison.Ordinal) && IsOidString(StringUtil.SubstringFrom(attributeType, 4))) attributeType = StringUtil.SubstringFrom(attributeType, 4);

                    // Only OIDs found in DistinguishedNameOids are replaced by names; other OIDs
                    // stay as dotted numbers.
                    if (IsOidString(attributeType) && DistinguishedNameOids.ContainsKey(attributeType))
                        attributeType = LookupOidName(attributeType);

                    types.Add(attributeType.ToUpper(CultureInfo.InvariantCulture));
                    values.Add(attributeValue);

                    string separator = ReadDnToken(tokenizer);
                    // A missing separator is accepted only at the end of the text.
                    if (separator == null && tokenizer.GetLength() == 0) break;
                    if (!separator.Equals(",")) return distinguishedName;
                }

                for (int i = 0; i < types.Count; i++)
                {
                    // Aliases are mapped after upper-casing, so "s", "email", "emailAddress" and
                    // "title" in any case become ST, E, E and T. This happens before sorting, so
                    // aliases sort under their short names.
                    if (((string)types[i]).Equals("S")) types.SetAt("ST", i);
                    if (((string)types[i]).Equals("EMAIL")) types.SetAt("E", i);
                    if (((string)types[i]).Equals("EMAILADDRESS")) types.SetAt("E", i);
                    if (((string)types[i]).Equals("TITLE")) types.SetAt("T", i);

                    // A value starting with '#' is read as hex-encoded ASN.1. It is decoded
                    // without checking its tag and turned back into text.
                    if (((string)values[i]).StartsWith("#", StringComparison.Ordinal))
                    {
                        string value = StringUtil.SubstringFrom((string)values[i], 1);
                        Asn1Element element = new Asn1Element();
                        element.SetCheckTagOnDecode(false);
                        element.DecodeComplete(StringUtil.HexToBytes(value));
                        value = FormatAttributeValue(element);
                        values.SetAt(value, i);
                    }
                }

                // A bubble sort with ordinal order, by type and then by value. For example "O=b,
                // CN=a, O=a" becomes "CN=a,O=a,O=b".
                for (int i = 0; i < types.Count; i++)
                    for (int j = types.Count - 1; j > i; j--)
                    {
                        string previousType = (string)types[j - 1];
                        string currentType = (string)types[j];
                        string previousValue = (string)values[j - 1];
                        string currentValue = (string)values[j];
                        if (String.Compare(previousType, currentType, StringComparison.Ordinal) > 0 || (String.Compare(previousType, currentType, StringComparison.Ordinal) == 0 && String.Compare(previousValue, currentValue, StringComparison.Ordinal) > 0))
                        {
                            types.SetAt(currentType, j - 1);
                            values.SetAt(currentValue, j - 1);
                            types.SetAt(previousType, j);
                            values.SetAt(previousValue, j);
                        }
                    }

                // The attributes are joined with commas and no spaces, and values are kept as they
                // were read.
                for (int i = 0; i < types.Count; i++)
                {
                    if (result.Length > 0) result += ",";
                    result = result + types[i] + "=" + values[i];
                }
            }
            catch (Exception)
            {
                // Any exception while parsing or decoding gives back the input unchanged.
                result = distinguishedName;
            }

            return result;
        }

        /// <summary>
        /// Determines whether the specified string occurs in the distinguished name.
        /// </summary>
        public static bool ContainsDistinguishedName(string part, string name)
        {
            // A plain substring match is tried first. Only when it fails are both strings
            // normalized, so order, spacing and type aliases stop mattering. For example "O=x,
            // CN=y" is found in "CN=y, C=US, O=x" because both become sorted lists.
            if (name.IndexOf(part, StringComparison.Ordinal) >= 0) return true;

            //normalize the searched part
            part = NormalizeDistinguishedName(part);
            //normalize the distinguished name
            name = NormalizeDistinguishedName(name);

            return name.IndexOf(part, StringComparison.Ordinal) >= 0;
        }

        public static bool IsOidString(string value)
        {
            int digits = 0, dots = 0;
            // 2.4.5.34
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c >= '0' && c <= '9') digits++;
                else if (c == '.')
                {
                    if (digits == 0) return false;

                    digits = 0;
                    dots++;
                }
                else return false;
            }

            return dots > 0 && digits > 0;
        }

        public static string GetSignatureAlgorithmName(string oid)
        {
            // Gives fixed names for the OIDs listed here; both EdDSA OIDs give "EdDSA", and any
            // other OID is passed on to OidToName.
            if (oid.Equals("1.3.14.3.2.29")) return "sha1RSA";
            if (oid.Equals("1.2.840.113549.1.1.5")) return "RSA_SHA1RSA"; //sha1WithRSAEncryption
            if (oid.Equals("1.2.840.10040.4.3")) return "DATA_STRUCTURE"; //id-dsa-with-sha1
            if (oid.Equals("1.2.840.113549.1.1.4")) return "RSA_MD5";  //"md5WithRSAEncryption"
            if (oid.Equals("1.2.840.10045.4.1")) return "ECDSA_SHA1";  //ecdsa-with-SHA1
            if (oid.Equals("1.2.840.10045.4.3.1")) return "ECDSA_SHA224"; //ecdsa-with-SHA224
            if (oid.Equals("1.2.840.10045.4.3.2")) return "ECDSA_SHA256"; //ecdsa-with-SHA256
            if (oid.Equals("1.2.840.10045.4.3.3")) return "ECDSA_SHA384"; //ecdsa-with-SHA384
            if (oid.Equals("1.2.840.10045.4.3.4")) return "ECDSA_SHA512"; //ecdsa-with-SHA512
            if (oid.Equals("1.3.101.112") || oid.Equals("1.3.101.113")) return "EdDSA";
            if (oid.Equals("1.2.840.113549.1.1.10")) return "RSASSA_PSS"; //id-RSASSA-PSS

            return OidToName(oid);
        }
    }
}
