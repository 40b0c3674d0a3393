/*
 * Loads a PKCS#12 (PFX) store from bytes or a file. Certificates go into the inherited
 * Certificates list and key bags into keyEntries, and later calls look things up in them.
 * SendRequest must run first: it records the password, raw input and store type, PEM-decodes input
 * that is not DER, and walks PFX, then content infos, then bags, decrypting encrypted content with
 * the stored password. Keys stay encrypted until requested; GetLabel, GetCount and GetEntryStore
 * decrypt them on demand through DecryptData and record the key's algorithm OID in
 * keyAlgorithmOid. Certificates and keys are linked by matching a certificate's Alias to a key's
 * LocalKeyId.
 */
namespace Certificates
{
    using System;
    using System.Security;
    using System.Security.Cryptography;
    using System.Text;

    using FileSystem;

    internal class Pkcs12Store2 : CertificateStore
    {
        /// <summary>
        /// When set, FindKeyEntry returns the first key bag if no local key id matches, so a store
        /// with a single key still works when ids differ or are absent.
        /// </summary>
        public Boolean AllowFallbackKey;
        /// <summary>
        /// Algorithm OID of the key most recently decoded. GetLabel, GetPrivateKeyInfoBytes,
        /// GetCount and GetEntryStore write it, and GetLabel reads it right after
        /// GetPrivateKeyInfoBytes sets it.
        /// </summary>
        private String keyAlgorithmOid = "";
        /// <summary>
        /// KeyBagEntry items in the order their bags appear in the store; index 0 is what GetCount
        /// inspects and what the fallback lookup returns.
        /// </summary>
        private FileSystem.ObjectList keyEntries = new FileSystem.ObjectList();

        protected internal Pkcs12Store2()
        {
        }

        protected internal Pkcs12Store2(Boolean e)
        {
            this.AllowFallbackKey = e;
        }

        public override void SendRequest(Int32 e, Byte[] @as, String by)
        {
            // Password, original input and type are stored before loading so DecryptData can read
            // the password and OpenConnection can later write back to the same target.
            this.Password = by;
            this.RawData = ByteArrayHelper.CloneBytes(@as);
            this.StoreType = e;
            byte[] @do;
            // Type 2 means the bytes hold a file path; the file contents replace the input, and a
            // missing or empty file leaves the store empty without an error.
            if (e == 2)
            {
                @do = CertificateEncoder.ReadFileBytes(ByteArrayHelper.BytesToString(@as));
                if (@do == null || @do.Length == 0)
                {
                    return;
                }
                @as = @do;
            }
            else if (@as.Length == 0)
            {
                return;
            }

            // Anything not already DER is treated as PEM and decoded first.
            if (!ByteArrayHelper.IsDerEncoded(@as))
            {
                @as = ByteArrayHelper.DecodePem(1, @as);
            }

            try
            {
                LoadPfx(@as);
            }
            catch (CngException id)
            {
                // ErrorUnknown failures, such as the FIPS refusals in DecryptWithPassword, pass
                // through unchanged; all others are rewrapped with a generic format-or-password
                // message.
                if (id.GetCode() == ErrorUnknown)
                {
                    throw id;
                }
                throw new CngException(id, "Cannot open certificate store: Invalid format or the specified password is not correct.");
            }
        }

        /// <summary>
        /// Decodes the outer PFX, then the set of content infos held in its octet string. Each
        /// entry is either plain data, parsed directly, or encrypted data, decrypted first with
        /// that entry's own algorithm and parameters. If the outer body is not an octet string, the
        /// set stays empty and nothing loads.
        /// </summary>
        private void LoadPfx(Byte[] e)
        {
            Pkcs12Pfx @as = new Pkcs12Pfx();
            @as.DecodeComplete(e);
            ContentInfoSet by = new ContentInfoSet();
            if (@as.AuthSafe.Body.Item is OctetStringStream)
            {
                by.DecodeComplete(((OctetStringStream)@as.AuthSafe.Body.Item).Content);
            }
            for (Int32 @do = 0; @do < by.GetElementCount(); @do++)
            {
                ContentInfoBody id = (ContentInfoBody)by.GetElement(@do);
                if (id.Body.Item is OctetStringStream)
                {
                    LoadSafeContents(((OctetStringStream)id.Body.Item).Content);
                }
                else if (id.Body.Item is EncryptedContentInfo)
                {
                    EncryptedContentInfo @if = (EncryptedContentInfo)id.Body.Item;
                    String ij = @if.Content2.ContentEncryptionAlgorithm.Algorithm.Value;
                    Asn1Element ik = @if.Content2.ContentEncryptionAlgorithm.Parameters;
                    Byte[] il = DecryptData(@if.Content2.EncryptedContent.Content, ij, ik);
                    LoadSafeContents(il);
                }
            }
        }

        /// <summary>
        /// Sorts each bag by type: certificate bags of the one accepted certificate type become
        /// CertificateEntry2 items, shrouded and plain key bags become KeyBagEntry items, and other
        /// bag types are skipped.
        /// </summary>
        private void LoadSafeContents(Byte[] e)
        {
            SafeBagSet @as = new SafeBagSet();
            @as.DecodeComplete(e);
            for (Int32 by = 0; by < @as.GetElementCount(); by++)
            {
                SafeBag @do = (SafeBag)@as.GetElement(by);
                if (@do.BagValue.Item is CertBag)
                {
                    CertBag id = (CertBag)@do.BagValue.Item;
                    // Only this certificate-type OID is decoded; bags with any other cert type are
                    // ignored.
                    if (id.CertId.Value.Equals("1.2.840.113549.1.9.22.1"))
                    {
                        ExtendedCertificateOrCertificate @if = new ExtendedCertificateOrCertificate();
                        @if.DecodeComplete(((X509CertValue)id.CertValue.Item).Content);
                        CertificateEntry2 ij = new CertificateEntry2();
                        // The same attribute becomes Alias here and LocalKeyId on key bags, which
                        // is how RegisterListener pairs a certificate with its key through
                        // HasEntry.
                        ij.Alias = GetAttributeValue(@do.BagAttributes.Elements, "1.2.840.113549.1.9.21");
                        ij.FriendlyName = GetAttributeValue(@do.BagAttributes.Elements, "1.2.840.113549.1.9.20");
                        ij.Certificate = @if;
                        this.Certificates.Add(ij);
                    }
                }
                else if (@do.BagValue.Item is ShroudedKeyBag)
                {
                    // Shrouded keys are kept encrypted; decryption waits until a key is requested.
                    KeyBagEntry ik = new KeyBagEntry();
                    ik.LocalKeyId = GetAttributeValue(@do.BagAttributes.Elements, "1.2.840.113549.1.9.21");
                    ik.FriendlyName = GetAttributeValue(@do.BagAttributes.Elements, "1.2.840.113549.1.9.20");
                    ik.EncryptedKeyInfo = (ShroudedKeyBag)@do.BagValue.Item;
                    keyEntries.Add(ik);
                }
                else if (@do.BagValue.Item is KeyBag)
                {
                    KeyBagEntry il = new KeyBagEntry();
                    il.LocalKeyId = GetAttributeValue(@do.BagAttributes.Elements, "1.2.840.113549.1.9.21");
                    il.FriendlyName = GetAttributeValue(@do.BagAttributes.Elements, "1.2.840.113549.1.9.20");
                    il.PlainKey = (KeyBag)@do.BagValue.Item;
                    keyEntries.Add(il);
                }
            }
        }

        /// <summary>
        /// Returns the first value of the named attribute, converted by its tag: the local-key-id
        /// attribute as hex text when it is an octet string (tag 4), the friendly-name attribute as
        /// UTF-16BE text when it is a BMP string (tag 30). Absence, any other attribute or any
        /// other tag yields "". A match with an unexpected tag does not end the search, so later
        /// attributes of the same type are still checked.
        /// </summary>
        private String GetAttributeValue(FileSystem.ObjectList e, String @as)
        {
            for (Int32 by = 0; by < e.Count; by++)
            {
                Pkcs12Attribute @do = (Pkcs12Attribute)e[by];
                if (@do.AttributeType.Value.Equals(@as))
                {
                    Asn1Element id = @do.AttributeValues.GetElement(0);
                    Byte[] @if = id.Content;
                    if (@as.Equals("1.2.840.113549.1.9.21") && id.Tag == 4)
                    {
                        return ByteArrayHelper.ToHex(@if, 0, @if.Length).ToString() ?? "";
                    }
                    if (@as.Equals("1.2.840.113549.1.9.20") && id.Tag == 30)
                    {
                        String ik = ByteArrayHelper.DecodeString(@if, "UTF-16BE");
                        // Strips trailing NUL characters, e.g. "key" followed by one zero code
                        // unit becomes "key".
                        for (; ik.Length > 0 && ik[ik.Length - 1] == 0; ik = ByteArrayHelper.Substring(ik, 0, ik.Length - 1))
                        {
                        }
                        return ik;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Picks a certificate and returns its signature hash, or "" if none is picked. The loop
        /// keeps the last hit: "*" selects every certificate in turn, so the last one wins;
        /// otherwise the normalized search text must appear inside the normalized subject name. An
        /// exact raw-data match also selects a certificate, even when the name test failed.
        /// </summary>
        public override String GetSignature(String e, Byte[] @as)
        {
            CertificateEntry2 by = null;
            for (Int32 @do = 0; @do < this.Certificates.Count; @do++)
            {
                CertificateEntry2 id = (CertificateEntry2)this.Certificates[@do];
                if (e.Equals("*"))
                {
                    by = id;
                }
                else if (CertificateEncoder.NormalizeDistinguishedName(CertificateStore.GetSubjectSimpleName(id.Certificate)).IndexOf(CertificateEncoder.NormalizeDistinguishedName(e), StringComparison.Ordinal) > -1)
                {
                    by = id;
                }
                if (ByteArrayHelper.AreEqual(@as, this.GetRawData(id.Certificate)))
                {
                    by = id;
                }
            }
            if (by == null)
            {
                return "";
            }
            return CertificateStore.GetSignatureHash(by.Certificate);
        }

        /// <summary>
        /// An empty password and a single NUL password are both tried, because writers differ on
        /// how they encode an empty password; the other form is used only when the first attempt
        /// fails or its result is not valid ASN.1.
        /// </summary>
        private Byte[] DecryptData(Byte[] e, String @as, Asn1Element by)
        {
            Byte[] @do = null;
            CngException ig = null;
            try
            {
                @do = this.DecryptWithPassword(e, @as, by);
            }
            catch (CngException ih)
            {
                // Only password errors on an empty-style password are held for a retry; with a
                // real password, or an ErrorUnknown code, the failure is final.
                if (ih.GetCode() == ErrorUnknown || !(this.Password.Equals("") || this.Password.Equals("\0")))
                {
                    throw;
                }
                ig = ih;
            }
            if (this.Password.Equals("") || this.Password.Equals("\0"))
            {
                // Retries with the other empty form when the first attempt failed or produced
                // bytes that do not parse as ASN.1; the retry result is accepted only if it
                // parses.
                if (@do == null || !AsnBuffer.IsValid(@do))
                {
                    String id = this.Password;
                    try
                    {
                        // Swaps "" and "\0" in the field, because DecryptWithPassword reads the
                        // password from this.Password rather than from a parameter.
                        this.Password = this.Password.Equals("") ? "\0" : "";
                        Byte[] @if = this.DecryptWithPassword(e, @as, by);
                        if (AsnBuffer.IsValid(@if))
                        {
                            @do = @if;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // Restores the caller's password whether or not the retry succeeded.
                        this.Password = id;
                    }
                }
            }
            // The first error is rethrown only when no attempt produced bytes; a first result that
            // failed validation is still returned if the retry also failed.
            if (@do == null && ig != null)
            {
                throw ig;
            }
            return @do;
        }

        /// <summary>
        /// Decrypts data for one algorithm identifier using this.Password. The PBES2 OID takes the
        /// scheme branch; the listed PKCS#12 PBE OIDs derive key and IV with Pkcs12Generator over
        /// SHA1.
        /// </summary>
        private Byte[] DecryptWithPassword(Byte[] e, String @as, Asn1Element by)
        {
            if (@as.Equals("1.2.840.113549.1.5.13"))
            {
                // Walks the scheme parameters: the key derivation part yields salt, iteration
                // count, an optional key length and the PRF OID; the encryption part yields the
                // cipher OID and its IV.
                AsnBuffer iu = new AsnBuffer(by.Content);
                AsnBuffer ik = iu.ReadSubBufferAfter(0).ReadSubBufferAfter(1);
                Byte[] il = ik.ReadBytes();
                Int32 im = ik.ReadInteger();
                // Tag 2 is an INTEGER, so an optional key-length field is present; it is read only
                // to move past it, and the cipher name decides the key size.
                if (ik.PeekByte() == 2)
                {
                    Int32 unused = ik.ReadInteger();
                }

                String @in = ik.ReadSubBuffer().ReadObjectIdString();
                AsnBuffer iv = iu.ReadSubBufferAfter(1);
                String io = iv.ReadObjectIdString();
                Byte[] ip = iv.ReadBytes();
                // Only this PRF OID is accepted; any other raises error 271.
                if (@in.Equals("1.2.840.113549.2.9"))
                {
                    @in = "hmacsha256";
                }
                else
                {
                    throw new CngException(271, "Cannot open certificate store: The specified hash algorithm is not supported for PBES2, oid=" + @in);
                }
                // Cipher OIDs are mapped to the names DecryptPrivateKeyCore expects; unknown ones
                // raise error 271.
                if (io.Equals("2.16.840.1.101.3.4.1.42"))
                {
                    io = "AES-256-CBC";
                }
                else if (io.Equals("2.16.840.1.101.3.4.1.2"))
                {
                    io = "AES-128-CBC";
                }
                else if (io.Equals("1.2.840.113549.3.7"))
                {
                    io = "DES-EDE3-CBC";
                }
                else
                {
                    throw new CngException(271, "Cannot open certificate store: The specified encryption algorithm is not supported for PBES2, oid=" + io);
                }
                return CertificateEncoder.DecryptPrivateKeyCore(e, this.Password, io, il, false, @in, im, ip);
            }
            // Key size in bits for each PBE OID. An OID not listed leaves 0, and if key generation
            // accepts that, the method ends with EmptyBytes.
            Int32 @do = 0;
            if (@as.Equals("1.2.840.113549.1.12.1.1"))
            {
                @do = 128;
            }
            else if (@as.Equals("1.2.840.113549.1.12.1.2"))
            {
                @do = 40;
            }
            else if (@as.Equals("1.2.840.113549.1.12.1.3"))
            {
                @do = 192;
            }
            else if (@as.Equals("1.2.840.113549.1.12.1.4"))
            {
                @do = 128;
            }
            else if (@as.Equals("1.2.840.113549.1.12.1.5"))
            {
                @do = 128;
            }
            else if (@as.Equals("1.2.840.113549.1.12.1.6"))
            {
                @do = 40;
            }
            Byte[] id = by.GetBytes();
            AlgorithmIdentifierSequence2 @if = new AlgorithmIdentifierSequence2();
            @if.DecodeComplete(id);
            Pkcs12Generator ij = new Pkcs12Generator();
            // The salt is read from the first decoded field and the iteration count from the
            // second (IntValue).
            ij.SetSalt(@if.Algorithm.Content);
            ij.SetHashName("SHA1");
            ij.SetPassword(this.Password);
            try
            {
                // Key length in bytes is the bit size over 8, e.g. 192 bits gives 24 bytes and 40
                // gives 5; the IV is always 8 bytes, the block size of 3DES and RC2.
                Byte[] iq = ij.GenerateKey(@if.Parameters.IntValue, @do / 8);
                Byte[] ir = ij.GenerateIV(@if.Parameters.IntValue, 8);
                // These two OIDs use RC4, which is refused under FIPS compliance with ErrorUnknown
                // so the refusal is not reported as a wrong password.
                if (@as.Equals("1.2.840.113549.1.12.1.1") || @as.Equals("1.2.840.113549.1.12.1.2"))
                {
                    if (ConfigurableProvider.UseFipsCompliance)
                    {
                        throw new CngException(ErrorUnknown, "Cannot open certificate store: RC4 is not supported in FIPS compliance mode.");
                    }
                    return Rc4Unsupported.Decrypt(e, iq);
                }
                if (@as.Equals("1.2.840.113549.1.12.1.3") || @as.Equals("1.2.840.113549.1.12.1.4"))
                {
                    SymmetricAlgorithm iw = CryptoCompat.CreateSymmetricAlgorithm("3des");
                    CryptoCompat.SetSymmetricPadding(iw, PaddingMode.PKCS7);
                    CryptoCompat.SetSymmetricMode(iw, CipherMode.CBC);
                    return iw.CreateDecryptor(iq, ir).TransformFinalBlock(e, 0, e.Length);
                }
                // RC2 also takes its effective key size explicitly, 128 or 40 bits, to match the
                // derived key.
                if (@as.Equals("1.2.840.113549.1.12.1.5") || @as.Equals("1.2.840.113549.1.12.1.6"))
                {
                    if (ConfigurableProvider.UseFipsCompliance)
                    {
                        throw new CngException(ErrorUnknown, "Cannot open certificate store: RC2 is not supported in FIPS compliance mode.");
                    }
                    SymmetricAlgorithm ix = CryptoCompat.CreateSymmetricAlgorithm("rc2");
                    CryptoCompat.SetSymmetricPadding(ix, PaddingMode.PKCS7);
                    CryptoCompat.SetSymmetricMode(ix, CipherMode.CBC);
                    CryptoCompat.SetSymmetricKeySize(ix, @do);
                    return ix.CreateDecryptor(iq, ir).TransformFinalBlock(e, 0, e.Length);
                }
                return ConfigurableProvider.EmptyBytes;
            }
            catch (Exception it)
            {
                // Any other failure, such as a padding error from a wrong key, is reported as
                // error 271, which DecryptData treats as a password failure open to the
                // empty-password retry.
                if (it is CngException && ((CngException)it).GetCode() == ErrorUnknown)
                {
                    throw (CngException)it;
                }
                throw new CngException(it, 271, "Cannot open certificate store: The specified password is not correct.");
            }
        }

        /// <summary>
        /// Closing is not supported by this store and always throws.
        /// </summary>
        public override void CloseChannel(String e)
        {
            throw new CngException(ErrorNotSupported, "Not implemented.");
        }

        /// <summary>
        /// Returns the key bag whose LocalKeyId equals the given id; otherwise the first bag when
        /// AllowFallbackKey is set and any exist; otherwise null.
        /// </summary>
        private KeyBagEntry FindKeyEntry(String e)
        {
            for (Int32 @as = 0; @as < this.keyEntries.Count; @as++)
            {
                KeyBagEntry by = (KeyBagEntry)this.keyEntries[@as];
                if (by.LocalKeyId.Equals(e))
                {
                    return by;
                }
            }
            if (this.AllowFallbackKey && this.keyEntries.Count > 0)
            {
                return (KeyBagEntry)this.keyEntries[0];
            }
            return null;
        }

        /// <summary>
        /// Returns the key as PEM text labelled "PRIVATE KEY" for the five supported key OIDs and
        /// "" for others; a missing key or any failure raises error 289.
        /// </summary>
        public override String GetLabel(String e)
        {
            KeyBagEntry @as = this.FindKeyEntry(e);
            if (@as == null)
            {
                throw new CngException(289, "Unable to parse private key");
            }
            try
            {
                Byte[] by;
                // For shrouded bags GetPrivateKeyInfoBytes sets keyAlgorithmOid, and for plain
                // bags it is set below, so the check that follows sees the current key's OID.
                if (@as.EncryptedKeyInfo != null)
                {
                    by = this.GetPrivateKeyInfoBytes(@as.EncryptedKeyInfo);
                }
                else
                {
                    CertificationRequest ij = @as.PlainKey;
                    this.keyAlgorithmOid = ij.Subject.Algorithm.Value;
                    by = ByteArrayHelper.CloneBytes(ij.GetBytes());
                }
                if (
                    this.keyAlgorithmOid.Equals("1.2.840.113549.1.1.1") ||
                    this.keyAlgorithmOid.Equals("1.2.840.10040.4.1") ||
                    this.keyAlgorithmOid.Equals("1.2.840.10045.2.1") ||
                    this.keyAlgorithmOid.Equals("1.3.101.112") ||
                    this.keyAlgorithmOid.Equals("1.3.101.113"))
                {
                    return ByteArrayHelper.ToText(ByteArrayHelper.ToPem(by, "PRIVATE KEY"));
                }
                return "";
            }
            catch (Exception)
            {
                throw new CngException(289, "Unable to parse private key");
            }
        }

        /// <summary>
        /// Decrypts a shrouded key and re-encodes it, rebuilt from version, algorithm and key
        /// octets. RSA, DSA and EC use version 0; the EdDSA OIDs use version 1 and also carry the
        /// signature field, computed when absent. Unknown algorithms return null. A null bag leaves
        /// nothing to decode.
        /// </summary>
        private Byte[] GetPrivateKeyInfoBytes(ShroudedKeyBag e)
        {
            Byte[] @as = null;
            if (e != null)
            {
                String @do = e.Identifier.Algorithm.Value;
                Asn1Element id = e.Identifier.Parameters;
                @as = DecryptData(e.Parameters.Content, @do, id);
            }
            CertificationRequest by = new CertificationRequest();
            by.DecodeComplete(@as);
            this.keyAlgorithmOid = by.Subject.Algorithm.Value;
            if (this.keyAlgorithmOid.Equals("1.2.840.113549.1.1.1"))
            {
                // For RSA the algorithm identifier is rebuilt from the OID alone, so parameters in
                // the original are not carried over; DSA and EC keep the whole identifier.
                Byte[] @if = ByteArrayHelper.CloneBytes(by.PublicKeyInfo.Content);
                by = new CertificationRequest();
                by.Version.IntValue = 0;
                by.Subject.Algorithm.Value = this.keyAlgorithmOid;
                by.PublicKeyInfo.Content = @if;
                return ByteArrayHelper.CloneBytes(by.GetBytes());
            }
            if (this.keyAlgorithmOid.Equals("1.2.840.10040.4.1"))
            {
                Byte[] ij = ByteArrayHelper.CloneBytes(by.PublicKeyInfo.Content);
                return ByteArrayHelper.CloneBytes(new CertificationRequest()
                {
                    Version = { IntValue = 0 },
                    Subject = by.Subject,
                    PublicKeyInfo = { Content = ij }
                }.GetBytes());
            }
            if (this.keyAlgorithmOid.Equals("1.2.840.10045.2.1"))
            {
                Byte[] ik = ByteArrayHelper.CloneBytes(by.PublicKeyInfo.Content);
                return ByteArrayHelper.CloneBytes(new CertificationRequest()
                {
                    Version = { IntValue = 0 },
                    Subject = by.Subject,
                    PublicKeyInfo = { Content = ik }
                }.GetBytes());
            }
            if (this.keyAlgorithmOid.Equals("1.3.101.112") || this.keyAlgorithmOid.Equals("1.3.101.113"))
            {
                Byte[] il = ByteArrayHelper.CloneBytes(by.PublicKeyInfo.Content);
                CertificationRequest ir = new CertificationRequest()
                {
                    Version = { IntValue = 1 },
                    Subject = by.Subject,
                    PublicKeyInfo = { Content = il }
                };
                // When the decoded key has no signature value, one is computed: the curve comes
                // from the algorithm OID, the key octets are read as the private key, and the
                // derived public key is written with tag 129.
                if (by.signature == null || by.signature.Length == 0)
                {
                    EcPointUtil im = new EcPointUtil();
                    im.SetCurve(by.Subject.Algorithm.Value);
                    AsnBuffer @in = new AsnBuffer(il);
                    im.PrivateKey = @in.ReadBytes();
                    im.ComputePublicKey();
                    AsnBuffer io = new AsnBuffer();
                    io.WriteTaggedOctets(im.PublicKey, 129);
                    by.signature = io.GetEncodedBytes();
                }
                ir.signature = by.signature;
                return ByteArrayHelper.CloneBytes(ir.GetBytes());
            }
            return null;
        }

        /// <summary>
        /// True when FindKeyEntry finds a key; with AllowFallbackKey this holds for any id once the
        /// store has a key.
        /// </summary>
        public override Boolean HasEntry(String e)
        {
            return this.FindKeyEntry(e) != null;
        }

        /// <summary>
        /// Returns the matched key's friendly name, or "" when there is no key.
        /// </summary>
        public override String GetPath(String e)
        {
            KeyBagEntry @as = this.FindKeyEntry(e);
            if (@as != null)
            {
                return @as.FriendlyName;
            }
            return "";
        }

        /// <summary>
        /// Reports the algorithm family of the first key bag only: 1, 2, 3 and 4 for the OIDs
        /// GetEntryStore builds as RSA, DSA, EC and EdDSA keys, and -1 when there are no keys or
        /// the OID is unknown. Decryption errors propagate from DecryptData.
        /// </summary>
        public override Int32 GetCount()
        {
            if (this.keyEntries.Count > 0)
            {
                KeyBagEntry ie = (KeyBagEntry)this.keyEntries[0];
                ShroudedKeyBag e = ie.EncryptedKeyInfo;
                CertificationRequest id = ie.PlainKey;
                if (e != null)
                {
                    Byte[] @as = null;
                    String by = e.Identifier.Algorithm.Value;
                    Asn1Element @do = e.Identifier.Parameters;
                    @as = DecryptData(e.Parameters.Content, by, @do);
                    id = new CertificationRequest();
                    id.DecodeComplete(@as);
                }
                String @if = id.Subject.Algorithm.Value;
                this.keyAlgorithmOid = @if;
                if (@if.Equals("1.2.840.113549.1.1.1"))
                {
                    return 1;
                }
                if (@if.Equals("1.2.840.10040.4.1"))
                {
                    return 2;
                }
                if (@if.Equals("1.2.840.10045.2.1"))
                {
                    return 3;
                }
                if (@if.Equals("1.3.101.112") || @if.Equals("1.3.101.113"))
                {
                    return 4;
                }
            }
            return -1;
        }

        /// <summary>
        /// Builds a private key object for the matched bag; a missing bag or any decoding failure
        /// raises error 289, and an unsupported OID returns null.
        /// </summary>
        public override IPrivateKey GetEntryStore(String e)
        {
            KeyBagEntry @as = this.FindKeyEntry(e);
            if (@as == null)
            {
                throw new CngException(289, "Unable to parse private key");
            }
            try
            {
                Byte[] by = null;
                CertificationRequest @do = null;
                if (@as.EncryptedKeyInfo != null)
                {
                    String id = @as.EncryptedKeyInfo.Identifier.Algorithm.Value;
                    Asn1Element @if = @as.EncryptedKeyInfo.Identifier.Parameters;
                    by = this.DecryptData(@as.EncryptedKeyInfo.Parameters.Content, id, @if);
                }
                else if (@as.PlainKey != null)
                {
                    @do = @as.PlainKey;
                    by = @do.GetBytes();
                }
                // Shrouded bags only have decrypted bytes at this point, so they are decoded here;
                // plain bags are already structured.
                if (@do == null)
                {
                    @do = new CertificationRequest();
                    @do.DecodeComplete(by);
                }
                this.keyAlgorithmOid = @do.Subject.Algorithm.Value;
                if (this.keyAlgorithmOid.Equals("1.2.840.113549.1.1.1"))
                {
                    RsaPrivateKey ij = new RsaPrivateKey();
                    ij.DecodeComplete(@do.PublicKeyInfo.Content);
                    // Sign argument 1 reads each big-endian field as non-negative, so a value with
                    // a high leading bit is not taken as negative.
                    BigNumber iz = new BigNumber(1, ij.Modulus.Content);
                    BigNumber ik = new BigNumber(1, ij.PublicExponent.Content);
                    BigNumber il = new BigNumber(1, ij.PrivateExponent.Content);
                    BigNumber im = new BigNumber(1, ij.Prime1.Content);
                    BigNumber @in = new BigNumber(1, ij.Prime2.Content);
                    BigNumber io = new BigNumber(1, ij.Exponent1.Content);
                    BigNumber ip = new BigNumber(1, ij.Exponent2.Content);
                    BigNumber iq = new BigNumber(1, ij.Coefficient.Content);
                    EdDsaKeyBase ir = new RsaCrtKeySpec(iz, ik, il, im, @in, io, ip, iq);
                    return CertificateEncoder.CreateKeyFactory("RSA").CreatePrivateKey(ir);
                }
                if (this.keyAlgorithmOid.Equals("1.2.840.10040.4.1"))
                {
                    DsaParameters it = new DsaParameters();
                    // Domain parameters P, Q and G come from the algorithm identifier, and the
                    // private value comes from the key octets, read as an integer.
                    it.DecodeComplete(@do.Subject.Parameters.GetBytes());
                    SignedInteger iu = new SignedInteger();
                    iu.DecodeComplete(@do.PublicKeyInfo.Content);
                    BigNumber ja = new BigNumber(1, iu.Content);
                    BigNumber iv = new BigNumber(1, it.P.Content);
                    BigNumber iw = new BigNumber(1, it.Q.Content);
                    BigNumber ix = new BigNumber(1, it.G.Content);
                    EdDsaKeyBase iy = new DsaPrivateKeySpec(ja, iv, iw, ix);
                    return CertificateEncoder.CreateKeyFactory("DSA").CreatePrivateKey(iy);
                }
                if (this.keyAlgorithmOid.Equals("1.2.840.10045.2.1"))
                {
                    KeyMaterial jb = new KeyMaterial();
                    // EC and EdDSA keys are loaded from the key bytes, decrypted for shrouded
                    // bags and encoded from the plain key otherwise.
                    CertificateEncoder.LoadKeyBlob(jb, 3, by);
                    return CertificateEncoder.CreateKeyFromState(jb, this.Provider).ToPrivateKey();
                }
                if (this.keyAlgorithmOid.Equals("1.3.101.112") || this.keyAlgorithmOid.Equals("1.3.101.113"))
                {
                    KeyMaterial jc = new KeyMaterial();
                    CertificateEncoder.LoadKeyBlob(jc, 4, by);
                    return CertificateEncoder.CreateKeyFromState(jc, this.Provider).ToPrivateKey();
                }
                return null;
            }
            catch (Exception)
            {
                throw new CngException(289, "Unable to parse private key");
            }
        }

        /// <summary>
        /// Passes every certificate to the sink as PEM, together with its subject name, issuer,
        /// serial number and whether a key bag matches its Alias.
        /// </summary>
        public override void RegisterListener(CertSink e)
        {
            for (Int32 @as = 0; @as < this.Certificates.Count; @as++)
            {
                ExtendedCertificateOrCertificate by = ((CertificateEntry2)this.Certificates[@as]).Certificate;
                e.AddCertificate(ByteArrayHelper.ToPem(this.GetRawData(by), "CERTIFICATE"), CertificateStore.GetSubjectSimpleName(by), this.GetIssuer(by), this.GetSerialNumber(by), this.HasEntry(((CertificateEntry2)this.Certificates[@as]).Alias));
            }
        }

        /// <summary>
        /// Uses the same selection rule as GetSignature, but the subject test is a plain substring
        /// match without normalization, and it returns the certificate's public key or null.
        /// </summary>
        public override IPublicKey GetBufferSource(String e, Byte[] @as)
        {
            CertificateEntry2 by = null;
            // Sorting reorders the shared Certificates list in place, so which match comes last,
            // and wins, depends on the sorted chain order.
            CertificateEncoder.SortChainCertificates(this.Certificates);
            for (Int32 @do = 0; @do < this.Certificates.Count; @do++)
            {
                CertificateEntry2 id = (CertificateEntry2)this.Certificates[@do];
                if (e.Equals("*"))
                {
                    by = id;
                }
                else if (CertificateStore.GetSubjectSimpleName(id.Certificate).IndexOf(e, StringComparison.Ordinal) > -1)
                {
                    by = id;
                }
                if (ByteArrayHelper.AreEqual(@as, this.GetRawData(id.Certificate)))
                {
                    by = id;
                }
            }
            if (by == null)
            {
                return null;
            }
            return this.GetPublicKeyOf(by.Certificate);
        }

        /// <summary>
        /// Converts key material with ConvertKeyBlob using the stored password and saves the
        /// result: to the original file path for type 2 stores, otherwise into RawData. Any failure
        /// becomes error 291 with the cause's description.
        /// </summary>
        public override void OpenConnection(String e, Int32 @as, Int32 by, Int32 @do, CertificateManager id, CertificateAttributes @if, Asn1Io.ChunkList ij, String ik, Int32 il, String im, String @in)
        {
            try
            {
                Byte[] io = CertificateEncoder.ConvertKeyBlob(e, @as, Password, by, @do, id, @if, ij, il, im, @in);
                if (StoreType == 2)
                {
                    // RawData still holds the path bytes given to SendRequest, not the file
                    // contents.
                    LocalFileWriter iq = new LocalFileWriter(ByteArrayHelper.BytesToString(this.RawData));
                    iq.Write(io);
                    iq.Close();
                    return;
                }
                RawData = ByteArrayHelper.CloneBytes(io);
            }
            catch (Exception ip)
            {
                throw new CngException(291, CngException.DescribeException(ip));
            }
        }
    }
}
