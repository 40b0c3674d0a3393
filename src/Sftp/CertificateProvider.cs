/*
 * Turns a certificate store or key file into a list of certificate entries plus one active key,
 * then answers lookups, key exports and chain building over that list. Load records the password
 * and store type, and LoadStore parses the bytes through a CertificateCollection, wrapping each
 * certificate in a CertificateEntry keyed by its subject; a store that yields a private key but no
 * certificates gets a generated self-signed certificate. FindCertificate picks an entry by
 * thumbprint, issuer and serial, subject, or encoded bytes, and as a side effect re-selects the
 * active key, which GetPrivateKey, HasPrivateKey and ExportPrivateKey later read. The host filter
 * is read each time key material is created, so SetHostFilter must run before Load to affect the
 * loaded key.
 */
using System;
using System.Collections;

using Collections;

namespace Sftp {
	// CertificateProvider
	//   Loads certificates and keys from certificate stores and key files and
	//   looks them up for authentication.
	internal class CertificateProvider : ConnectionDefaults, ICertificateProvider, IDisposable {
        /// <summary>
        /// Normalized filter passed to KeyFileReader.CreateKeyMaterial whenever ActiveKey is built;
        /// "*" is stored as empty, so it means the same as no filter.
        /// </summary>
        protected internal string HostFilter = "";
        /// <summary>
        /// Key currently in use; null until a store with a key is loaded. FindCertificate replaces
        /// it when it selects a certificate while a collection is open.
        /// </summary>
        protected internal KeyMaterial ActiveKey;
        /// <summary>
        /// Filled in store order by LoadStore. Nothing in this class removes entries, so a second
        /// Load appends to those of the first; lookups and chain building scan this list.
        /// </summary>
        protected internal ObjectList Entries = new ObjectList();
        /// <summary>
        /// Subject of the certificate that FindCertificate last chose.
        /// </summary>
        protected internal string SelectedSubject = "";
        /// <summary>
        /// Copy of the bytes passed to Load; for store types read from a file, these are the bytes
        /// of the file name, not the file content.
        /// </summary>
        protected internal byte[] RawData = EmptyBytes;
        protected internal string Password = "";
        /// <summary>
        /// Non-empty only when the active key has no key data and the store holds a key only or no
        /// certificates; FindCertificate then describes this key instead of any certificate.
        /// </summary>
        protected internal byte[] PublicKey = EmptyBytes;
        /// <summary>
        /// Encoded form of the descriptor that FindCertificate last returned.
        /// </summary>
        protected internal byte[] LastResult = EmptyBytes;
        /// <summary>
        /// Store type given to Load; types 20 and 23 block private key export and change how
        /// HasPrivateKey answers.
        /// </summary>
        protected internal int StoreType;
        /// <summary>
        /// Metadata of the active key, replaced each time the active key is selected again.
        /// </summary>
        protected internal Hashtable Attributes = new Hashtable();
        /// <summary>
        /// Null until a non-empty store is parsed; FindCertificate uses it to switch the active key
        /// to the chosen certificate's key.
        /// </summary>
        private CertificateCollection _collection;
        protected internal CertificateProvider() : base(new object()) {
		}
        public void SetHostFilter(string filter) {
            HostFilter = ByteUtil.Normalize(filter);
            if (HostFilter.Equals("*")) {
                HostFilter = "";
            }
        }
        public virtual void Load(int storeType, byte[] store, string password) {
            // Password is set before LoadStore runs because LoadStore reads it from the field, not
            // from the argument.
            Password = password;
            StoreType = storeType;
            RawData = ByteUtil.Clone(store);
            LoadStore(storeType, store);
        }
        public virtual void Reset() {
        }
        private void LoadStore(int storeType, byte[] store) {
            // For these store types the argument holds a file name: the bytes are turned into a
            // string and replaced by the content of that file.
            if (storeType == 6 || storeType == 8 || storeType == 13 || storeType == 14 || storeType == 16 || storeType == 18 || storeType == 21) {
                store = KeyFileReader.ReadAllBytes(ByteUtil.BytesToString(store));
            }
            // An empty store or empty file leaves the provider with no entries and no key and
            // raises no error; GetKeyType then returns 0.
            if (store == null || store.Length == 0) {
                return;
            }
            // msgtxt is filled only when the collection loads but yields no active key; the catch
            // block inspects it to tell a wrong password or an unsupported key format apart from
            // other failures.
            string msgtxt = "";
            try {
                _collection = new CertificateCollection();
                _collection.LoadFromBytesWithPassword(store, Password);
                if (_collection.GetActiveKey() == null) {
                    msgtxt = _collection.GetStoreDescription();
                    throw new CryptoException("Invalid certificate data");
                }
                ObjectList records = _collection.GetCertificates();
                for (int j = 0; j < records.Count; j++) {
                    CertificateRecord record = (CertificateRecord)records[j];
                    CertificateEntry tcd = new CertificateEntry();
                    tcd.Certificate = record.Certificate;
                    // LocalKeyId is set to the subject string, which GetCertificateChain later
                    // matches against.
                    tcd.LocalKeyId = GetSubject(record.Certificate);
                    Entries.Add(tcd);
                }
                if (_collection.GetActiveKey() != null) {
                    ActiveKey = KeyFileReader.CreateKeyMaterial(_collection.GetActiveKey(), HostFilter);
                    Attributes = _collection.GetActiveKey().Metadata;
                    // A bare public key is kept only when the active key has no key data and there
                    // is no certificate to describe instead, or the collection reports key-only
                    // content.
                    if (!_collection.GetActiveKey().HasKeyData() && (_collection.HasKeyOnly() || Entries.Count == 0)) {
                        PublicKey = _collection.GetActiveKey().GetPublicKeyPemBody();
                        if (PublicKey.Length == 0) {
                            // Convert PublicKey to bytes.
                            string pubKeyPEM = KeyFileReader.GetPublicKeyPem(_collection.GetActiveKey());
                            // The PEM header and footer are removed only when followed by CR LF;
                            // the base64 body that remains is decoded into the key bytes.
                            pubKeyPEM = pubKeyPEM.Replace("-----BEGIN PUBLIC KEY-----\r\n", "").Replace("-----END PUBLIC KEY-----\r\n", "");
                            PublicKey = ByteUtil.FromBase64(pubKeyPEM);
                        }
                    }
                }
            } catch (CryptoException e) {
                // Failures are mapped in order: a wrong-password description becomes code 280, the
                // unsupported PPK3 description or an exception already carrying
                // UnsupportedKeyErrorCode surfaces with that code, and every other CryptoException
                // becomes code 271. Exceptions of other types are not caught here.
                if (msgtxt.Contains(KeyFileReader.WrongPasswordError)) {
                    throw new CryptoException(280, KeyFileReader.WrongPasswordError);
                }
                if (msgtxt.Contains(KeyFileReader.Ppk3FipsUnsupportedMessage)) {
                    throw new CryptoException(UnsupportedKeyErrorCode, KeyFileReader.Ppk3FipsUnsupportedMessage);
                }
                if (e.GetCode() == UnsupportedKeyErrorCode) {
                    throw e;
                }
                string errmsg = "The certificate store could not be opened.";
                throw new CryptoException(271, errmsg);
            }
            // The generated certificate is marked Selected, so the subject search in
            // FindCertificate returns it before any name comparison.
            if (Entries.Count == 0 && ActiveKey != null && ActiveKey.GetPrivateKey() != null) {
                CertificateEntry tcd1 = new CertificateEntry();
                tcd1.Certificate = CreateSelfSignedCertificate(ActiveKey);
                ByteUtil.Clone(GetRawBytes(tcd1.Certificate));
                tcd1.LocalKeyId = GetSubject(tcd1.Certificate);
                tcd1.Selected = true;
                Entries.Add(tcd1);
            }
        }
        /// <summary>
        /// Imports the key into a fresh CryptoKeyStore and signs a certificate whose CN carries a
        /// unique id, so each generated certificate has a distinct subject. A
        /// CryptographicException from the platform is rethrown as CryptoException, so callers
        /// handle one exception type.
        /// </summary>
        private static CertificateData CreateSelfSignedCertificate(KeyMaterial key) {
            CertificateData certificate = new CertificateData();
            CryptoKeyStore keyStore = new CryptoKeyStore();
            KeyFileReader.ImportKey(keyStore, key);
            try {
                certificate.Structure = KeyFileReader.CreateSelfSigned(keyStore, "CN=pem_key_" + ByteUtil.UniqueId(), 1, 0, 365, null, null, "SHA1");
            } catch (System.Security.Cryptography.CryptographicException e) {
                throw new CryptoException(e);
            }
            return certificate;
        }
        /// <summary>
        /// Returns the field itself, not a copy; because reselection assigns a new table to the
        /// field, a table obtained earlier does not follow later key changes.
        /// </summary>
        public Hashtable GetAttributes() {
            return Attributes;
        }
        public ObjectList GetEntries() {
            return Entries;
        }
        public virtual CertificateDescriptor FindByThumbprint(string thumbprint) {
            return FindCertificate("", "", "", null, thumbprint);
        }
        /// <summary>
        /// Issuer and serial are used only when both are non-empty; otherwise FindCertificate falls
        /// back to the subject search with an empty name.
        /// </summary>
        public virtual CertificateDescriptor FindByIssuerAndSerial(string issuer, string serialNumber) {
            return FindCertificate(issuer, serialNumber, "", null, null);
        }
        public virtual CertificateDescriptor FindBySubjectAndHash(string subjectName, byte[] encoded) {
            return FindCertificate("", "", subjectName, encoded, null);
        }
        /// <summary>
        /// Scans Entries for a match, then builds a descriptor either for the bare PublicKey, which
        /// takes precedence even when an entry matched, or for the chosen entry; with neither it
        /// throws code 272. Choosing an entry also switches ActiveKey and Attributes to that
        /// certificate's key.
        /// </summary>
        protected internal virtual CertificateDescriptor FindCertificate(string issuer, string serialNumber, string subjectName, byte[] encoded, string thumbprint) {
            CertificateEntry tcd = null;
            if (thumbprint != null) {
                // Thumbprints are compared as lower-case text, so the input is lowered with the
                // invariant culture.
                thumbprint = thumbprint.ToLower(System.Globalization.CultureInfo.InvariantCulture);
            }

            for (int j = 0; j < Entries.Count; j++) {
                CertificateEntry tcd1 = (CertificateEntry)Entries[j];
                // With a thumbprint, the issuer and subject tests are never reached: a mismatch
                // continues and a match breaks. Because the length check sits inside the loop, an
                // unsupported length does not throw when there are no entries.
                if (thumbprint != null && thumbprint.Length > 0) {
                    // low-to-high: md5, sha1, sha256
                    string hash = "";
                    // The hash is chosen by hex length: 32 characters means MD5, 40 SHA-1 and 64
                    // SHA-256; for example, a 40-character input is compared with each entry's
                    // SHA-1 thumbprint.
                    if (thumbprint.Length == 32) {
                        hash = tcd1.GetMd5Thumbprint();
                    } else if (thumbprint.Length == 40) {
                        hash = tcd1.GetSha1Thumbprint();
                    } else if (thumbprint.Length == 64) {
                        hash = tcd1.GetSha256Thumbprint();
                    } else {
                        throw new CryptoException(272, "Unsupported thumbprint hash algorithm.");
                    }
                    if (!hash.Equals(thumbprint)) {
                        continue;
                    }
                    tcd = tcd1;
                    break;
                }
                // The issuer must match exactly and the serial hex case-insensitively; there is no
                // break, so the last matching entry wins.
                if (issuer.Length > 0 && serialNumber.Length > 0) {
                    string issuerName = GetIssuer(tcd1.Certificate);
                    string serial = GetThumbprint(tcd1.Certificate);
                    if (issuerName.Equals(issuer) && serial.ToUpper(System.Globalization.CultureInfo.InvariantCulture).Equals(serialNumber.ToUpper(System.Globalization.CultureInfo.InvariantCulture))) {
                        tcd = tcd1;
                    }
                } else {
                    string subject = GetSubject(tcd1.Certificate);
                    // Priority order: "*" or an entry already marked Selected is taken at once,
                    // then a case-insensitive exact or normalized DN match ends the search, then a
                    // substring match is kept only if nothing was chosen earlier. An empty subject
                    // name matches every subject as a substring, since IndexOf of an empty string
                    // returns 0.
                    if (subjectName.Equals("*") || tcd1.Selected) {
                        tcd = tcd1;
                        break;
                    }
                    if (ByteUtil.EqualsIgnoreCase(subject, subjectName) || ByteUtil.EqualsIgnoreCase(KeyFileReader.NormalizeDistinguishedName(subject), KeyFileReader.NormalizeDistinguishedName(subjectName))) {
                        tcd = tcd1;
                        break;
                    }
                    if (tcd == null) {
                        if (subject.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf(subjectName.ToLower(System.Globalization.CultureInfo.InvariantCulture), System.StringComparison.Ordinal) > -1 || KeyFileReader.NormalizeDistinguishedName(subject).ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf(KeyFileReader.NormalizeDistinguishedName(subjectName.ToLower(System.Globalization.CultureInfo.InvariantCulture)), System.StringComparison.Ordinal) > -1) {
                            tcd = tcd1;
                        }
                    }
                    // A byte-for-byte match with the given encoded certificate overrides any
                    // earlier match, but a later entry that matches by name and breaks can still
                    // replace it.
                    if (ByteUtil.BytesEqual(KeyFileReader.DecryptIfEncrypted(encoded), GetRawBytes(tcd1.Certificate))) {
                        tcd = tcd1;
                    }
                }
            }
            CertificateDescriptor tb = new CertificateDescriptor();
            // Key-only case: the descriptor carries the public key and thumbprints computed over
            // EnsureDerPadding's output. Key types 1 to 4 map to signature algorithm names, and
            // any other type leaves the algorithm unset.
            if (PublicKey != null && PublicKey.Length > 0) {
                tb.SetEncoded(PublicKey);
                if (ActiveKey.GetKeyType() == 1) {
                    tb.SetSignatureAlgorithm("RSA_RSA");
                } else if (ActiveKey.GetKeyType() == 2) {
                    tb.SetSignatureAlgorithm("X957_DSA");
                } else if (ActiveKey.GetKeyType() == 3) {
                    tb.SetSignatureAlgorithm("IdEcPublicKey");
                } else if (ActiveKey.GetKeyType() == 4) {
                    tb.SetSignatureAlgorithm("EdDSA");
                }
                byte[] ep = KeyFileReader.EnsureDerPadding(PublicKey);
                tb.SetMd5Thumbprint(KeyFileReader.ComputeHashString("MD5", ep));
                tb.SetSha1Thumbprint(KeyFileReader.ComputeHashString("SHA1", ep));
                tb.SetSha256Thumbprint(KeyFileReader.ComputeHashString("SHA256", ep));
                if (ActiveKey != null) {
                    tb.SetKeySize(ActiveKey.GetKeySize());
                }
            } else if (tcd != null) {
                // Certificate case: thumbprints are computed over the full encoded certificate,
                // the serial number comes from GetThumbprint, and KeySize comes from
                // GetVersionNumber.
                byte[] certificateBytes = GetRawBytes(tcd.Certificate);
                tb.SetEncoded(certificateBytes);
                SelectedSubject = GetSubject(tcd.Certificate);
                if (_collection != null) {
                    // Re-selecting the key in the collection by subject makes later private key
                    // calls act on this certificate's key.
                    _collection.SelectBySubject(SelectedSubject);
                    ActiveKey = KeyFileReader.CreateKeyMaterial(_collection.GetActiveKey(), HostFilter);
                    Attributes = _collection.GetActiveKey().Metadata;
                }
                tb.SetEffectiveDate(GetNotBefore(tcd.Certificate));
                tb.SetExpirationDate(GetNotAfter(tcd.Certificate));
                tb.SetKeyUsage(GetKeyUsage(tcd.Certificate));
                tb.SetIssuer(GetIssuer(tcd.Certificate));
                tb.SetIssuerHex(GetIssuerHex(tcd.Certificate));
                tb.SetLocalKeyId(tcd.LocalKeyId);
                tb.SetSignatureAlgorithm(GetSignatureAlgorithm(tcd.Certificate));
                tb.SetKeySize(GetVersionNumber(tcd.Certificate));
                tb.SetSerialNumber(GetThumbprint(tcd.Certificate));
                tb.SetKeyAlgorithm(GetKeyAlgorithm(tcd.Certificate));
                tb.SetSubject(SelectedSubject);
                tb.SetSubjectHex(GetSubjectHex(tcd.Certificate));
                tb.SetMd5Thumbprint(KeyFileReader.ComputeHashString("MD5", certificateBytes));
                tb.SetSha1Thumbprint(KeyFileReader.ComputeHashString("SHA1", certificateBytes));
                tb.SetSha256Thumbprint(KeyFileReader.ComputeHashString("SHA256", certificateBytes));
                tb.SetVersion(GetVersionName(tcd.Certificate));
                tb.SetFriendlyName(tcd.FriendlyName);
                tb.SetSelected(tcd.Selected);
            } else {
                throw new CryptoException(272, "Cannot find specified certificate.");
            }
            LastResult = tb.GetEncoded();
            return tb;
        }
        public virtual void SetPassword(string password) {
            throw new CryptoException(NotAvailableErrorCode, "Not implemented.");
        }
        protected internal byte[] GetRawBytes(CertificateData certificate) {
            return ByteUtil.Clone(certificate.GetEncoded());
        }
        protected internal string GetNotBefore(CertificateData certificate) {
            // The ASN.1 tag tells the parser which time encoding the text uses; the result is
            // formatted with day, abbreviated month, four-digit year and 24-hour time.
            DateTime date = KeyFileReader.ParseAsn1Time(certificate.Structure.TbsCertificate.Validity.NotBefore.Tag, certificate.Structure.TbsCertificate.Validity.NotBefore.Text);
            return TimeStamp.FormatDate(date, "dd-MMM-yyyy HH:mm:ss");
        }
        protected internal string GetNotAfter(CertificateData certificate) {
            DateTime date = KeyFileReader.ParseAsn1Time(certificate.Structure.TbsCertificate.Validity.NotAfter.Tag, certificate.Structure.TbsCertificate.Validity.NotAfter.Text);
            return TimeStamp.FormatDate(date, "dd-MMM-yyyy HH:mm:ss");
        }
        protected internal ObjectList GetKeyUsage(CertificateData certificate) {
            // Returns an empty list when the key usage extension is absent, so callers need no
            // null check.
            if (certificate.Structure.TbsCertificate.KeyUsage.Present) {
                AsnReader2 reader = new AsnReader2();
                reader.SetData(certificate.Structure.TbsCertificate.KeyUsage.Value);
                return KeyFileReader.ReadKeyUsages(reader);
            }
            return new ObjectList();
        }
        protected internal string GetIssuer(CertificateData certificate) {
            return KeyFileReader.EncodeBuffer(certificate.Structure.TbsCertificate.Issuer.Name);
        }
        protected internal string GetIssuerHex(CertificateData certificate) {
            return KeyFileReader.EncodeBufferWrapped(certificate.Structure.TbsCertificate.Issuer.Name, true);
        }
        protected internal static string GetSubjectCommonName(CertificateData certificate) {
            return KeyFileReader.GetCommonName(certificate.Structure.TbsCertificate.PublicKeyInfo);
        }
        protected internal string GetSignatureAlgorithm(CertificateData certificate) {
            return KeyFileReader.GetSignatureAlgorithmName(certificate.Structure.TbsCertificate.PublicKeyInfo);
        }
        /// <summary>
        /// Returns the key size read from the public key info; FindCertificate stores it as the
        /// descriptor's KeySize.
        /// </summary>
        protected internal int GetVersionNumber(CertificateData certificate) {
            return KeyFileReader.GetKeySize(certificate.Structure.TbsCertificate.PublicKeyInfo);
        }
        /// <summary>
        /// Builds the serial number as upper-case hex. The serial bytes are read as a number with
        /// sign 1, converted to base 16, then left-padded with zeros to two characters per byte,
        /// which restores leading zero bytes that the number conversion drops; for example, bytes
        /// 00 0A give "A", padded to "000A".
        /// </summary>
        protected internal string GetThumbprint(CertificateData certificate) {
            byte[] sn = certificate.Structure.TbsCertificate.SerialNumber.Value;
            string bi1 = new BigNumber(1, sn).ToRadixString(16).ToUpper(System.Globalization.CultureInfo.InvariantCulture);
            for (int j = bi1.Length; j < sn.Length * 2; j++) {
                bi1 = "0" + bi1;
            }
            return bi1;
        }
        protected internal string GetKeyAlgorithm(CertificateData certificate) {
            // Uses the OID of the certificate's outer signature algorithm, not the public key
            // algorithm.
            string oid = certificate.Structure.SignatureAlgorithm.Algorithm.Id;
            return KeyFileReader.GetAlgorithmName(oid);
        }
        protected internal static string GetSubject(CertificateData certificate) {
            return KeyFileReader.EncodeBuffer(certificate.Structure.TbsCertificate.Subject.Name);
        }
        protected internal static string GetSubjectHex(CertificateData certificate) {
            return KeyFileReader.EncodeBufferWrapped(certificate.Structure.TbsCertificate.Subject.Name, true);
        }
        protected internal string GetVersionName(CertificateData certificate) {
            // X.509 encodes versions 1, 2 and 3 as 0, 1 and 2; any other value yields an empty
            // string.
            switch (((X509Version)certificate.Structure.TbsCertificate.Version.Value).Number) {
                case 0:
                return "V1";
                case 1:
                return "V2";
                case 2:
                return "V3";
                default:
                    return "";
            }
        }
        /// <summary>
        /// The subject is not consulted: the private key of ActiveKey is returned, whichever
        /// certificate FindCertificate last selected, or null when no key is loaded.
        /// </summary>
        public virtual AsymmetricKey GetPrivateKey(string subject) {
            if (ActiveKey != null) {
                return ActiveKey.GetPrivateKey();
            }
            return null;
        }
        /// <summary>
        /// When a key is loaded, its public key is returned and both arguments are ignored;
        /// otherwise an entry is chosen by subject or encoded bytes, and its certificate's public
        /// key is returned, or null if nothing matches.
        /// </summary>
        public virtual IHandleBase GetSigningKey(string subject, byte[] encoded) {
            if (ActiveKey != null) {
                return ActiveKey.GetPublicKey();
            }
            CertificateEntry tcd = null;
            for (int j = 0; j < Entries.Count; j++) {
                CertificateEntry tcd1 = (CertificateEntry)Entries[j];
                // Selection rules: "*" keeps overwriting so the last entry wins, a case-sensitive
                // exact subject match overwrites, a substring match is taken only while nothing is
                // chosen, and an exact byte match overwrites. For example, with subjects "CN=ab"
                // then "CN=a" and the subject "CN=a", the first entry is taken by substring, then
                // replaced by the exact match.
                if (subject.Equals("*")) {
                    tcd = tcd1;
                } else if (GetSubject(tcd1.Certificate).Equals(subject)) {
                    tcd = tcd1;
                } else if (tcd == null && GetSubject(tcd1.Certificate).IndexOf(subject, System.StringComparison.Ordinal) > -1) {
                    tcd = tcd1;
                }
                if (ByteUtil.BytesEqual(KeyFileReader.DecryptIfEncrypted(encoded), GetRawBytes(tcd1.Certificate))) {
                    tcd = tcd1;
                }
            }
            if (tcd == null) {
                return null;
            }
            return GetKeyForCertificate(tcd.Certificate);
        }
        protected internal IHandleBase GetKeyForCertificate(CertificateData certificate) {
            if (certificate == null) {
                return null;
            }
            return KeyFileReader.GetPublicKey(certificate.Structure.TbsCertificate.PublicKeyInfo);
        }
        /// <summary>
        /// Unlike GetSigningKey, a matching certificate takes precedence over ActiveKey here; with
        /// neither, the PEM block wraps an empty body.
        /// </summary>
        public virtual string ExportPublicKeyPem(string subject, byte[] encoded) {
            CertificateEntry tcd = null;
            for (int j = 0; j < Entries.Count; j++) {
                CertificateEntry tcd1 = (CertificateEntry)Entries[j];
                if (subject.Equals("*")) {
                    tcd = tcd1;
                } else if (GetSubject(tcd1.Certificate).Equals(subject)) {
                    tcd = tcd1;
                } else if (tcd == null && GetSubject(tcd1.Certificate).IndexOf(subject, System.StringComparison.Ordinal) > -1) {
                    tcd = tcd1;
                }
                if (ByteUtil.BytesEqual(KeyFileReader.DecryptIfEncrypted(encoded), GetRawBytes(tcd1.Certificate))) {
                    tcd = tcd1;
                }
            }
            byte[] keyBytes = EmptyBytes;
            IHandleBase publicKey = null;
            if (tcd != null && tcd.Certificate != null) {
                publicKey = GetKeyForCertificate(tcd.Certificate);
                GetSignatureAlgorithm(tcd.Certificate);
            } else if (ActiveKey != null) {
                publicKey = ActiveKey.GetPublicKey();
                if (ActiveKey.GetKeyType() != 1 && ActiveKey.GetKeyType() != 2 && ActiveKey.GetKeyType() != 3) {
                    ActiveKey.GetKeyType();
                }
            }
            if (publicKey != null) {
                keyBytes = publicKey.GetEncoded();
            }
            return ByteUtil.DecodeText(ByteUtil.PemEncode(keyBytes, "PUBLIC KEY"));
        }
        public virtual string ExportPrivateKey(string subject) {
            // Stores of type 20 and 23 refuse export with code 288 before any key is read.
            if (StoreType == 20 || StoreType == 23) {
                throw new CryptoException(288, "PKCS#11 private key cannot be exported");
            }
            try {
                // Returns null when no key is loaded or when any exception occurs; with a key but
                // no private part, the PEM block has an empty body.
                if (ActiveKey == null) {
                    return null;
                }
                AsymmetricKey privateKey = ActiveKey.GetPrivateKey();
                byte[] keyBytes = EmptyBytes;
                if (privateKey != null) {
                    keyBytes = privateKey.GetEncoded();
                }
                return ByteUtil.DecodeText(ByteUtil.PemEncode(keyBytes, "PRIVATE KEY"));
            } catch (Exception e) {

            }
            return null;
        }
        public virtual bool HasPrivateKey(string subject) {
            try {
                // For store types 20 and 23, the answer is whether the stored key handle attribute
                // is non-zero; if reading or casting it throws, the catch returns false.
                if (StoreType == 20 || StoreType == 23) {
                    return ((ulong)DictionaryHelper.Get(Attributes, "PKCS11_PRIVATE_KEY_HANDLE") != 0);
                }
                if (ActiveKey == null) {
                    return false;
                }
                return (ActiveKey.GetPrivateKey() != null);
            } catch (Exception e) {

            }
            return false;
        }
        public virtual string GetContainerName(string subject) {
            return "";
        }
        /// <summary>
        /// 0 means nothing is loaded, -1 means certificates without a key, and any other value is
        /// the active key's own type.
        /// </summary>
        public virtual int GetKeyType() {
            if (ActiveKey == null) {
                if (Entries.Count > 0) {
                    return -1;
                }
                return 0;
            }
            return ActiveKey.GetKeyType();
        }
        /// <summary>
        /// Uses the last entry whose LocalKeyId, which is its subject string, equals the argument,
        /// or else the first entry; with no entries the array is empty. The leaf comes first,
        /// followed by the issuers that BuildChain appends.
        /// </summary>
        public virtual CertificateHandle2[] GetCertificateChain(string localKeyId) {
            ObjectList chain = new ObjectList();
            CertificateData pad = null;
            for (int j = 0; j < Entries.Count; j++) {
                CertificateEntry tcd = (CertificateEntry)Entries[j];
                if (tcd.LocalKeyId.Equals(localKeyId)) {
                    pad = tcd.Certificate;
                }
            }
            if (pad == null && Entries.Count > 0) {
                pad = ((CertificateEntry)Entries[0]).Certificate;
            }
            if (pad != null) {
                chain.Add(new CertificateHandle2(ByteUtil.PemEncode(GetRawBytes(pad), "CERTIFICATE")));
                BuildChain(pad, chain);
            }
            return (CertificateHandle2[]) chain.ToArray(typeof(CertificateHandle2));
        }
        /// <summary>
        /// Stops at a certificate whose subject and issuer strings are equal. Otherwise it takes
        /// the first entry whose subject equals the issuer and whose key verifies the certificate's
        /// signature, appends it and recurses from it. A candidate whose verification throws
        /// CryptographicException is skipped, and if none verifies, the chain simply ends.
        /// </summary>
        private void BuildChain(CertificateData certificate, ObjectList chain) {
            string subject = GetSubject(certificate);
            string issuer = GetIssuer(certificate);
            if (subject.Equals(issuer)) {
                return;
            }
            for (int j = 0; j < Entries.Count; j++) {
                CertificateEntry tcd = (CertificateEntry)Entries[j];
                string subject1 = GetSubject(tcd.Certificate);
                if (issuer.Equals(subject1)) {
                    CertificateHandle2 oba = new CertificateHandle2(ByteUtil.PemEncode(GetRawBytes(tcd.Certificate), "CERTIFICATE"));
                    try {
                        if (KeyFileReader.VerifySignature(certificate.Structure, oba)) {
                            chain.Add(oba);
                            BuildChain(tcd.Certificate, chain);
                            break;
                        }
                    } catch (System.Security.Cryptography.CryptographicException e) {

                    }
                }
            }
        }
        // Load the certificate(s) into the component certificate store.
        public virtual void ExportTo(CertificateCollector collector) {
            // Each entry is passed on as PEM together with its subject, its issuer and the
            // upper-case hex serial from GetThumbprint; the last argument is always false.
            for (int j = 0; j < Entries.Count; j++) {
                CertificateData ds = ((CertificateEntry)Entries[j]).Certificate;
                collector.AddCertificate(ByteUtil.PemEncode(GetRawBytes(ds), "CERTIFICATE"), GetSubject(ds), GetIssuer(ds), GetThumbprint(ds), false);
            }
        }

        public virtual void CreateCertificate(string subject, int keyAlgorithm, int keySize, int validDays, CertificateHandle2 issuerCertificate, CertificateDescriptor issuerDescriptor, ObjectList extensions, string serialNumber, int flags, string hashAlgorithm, string friendlyName, string keyUsage, string storeName) {
            throw new CryptoException(NotAvailableErrorCode, "Functionality not available");
        }
        public virtual byte[] GetKeyBlob(string subject) {
            throw new CryptoException(NotAvailableErrorCode, "Functionality not available");
        }
        public virtual void ImportCertificate(byte[] data, string password, string subject, int flags) {
            throw new CryptoException(NotAvailableErrorCode, "Functionality not available");
        }
        public virtual void SaveCertificate(string subject, int keyAlgorithm, int keySize, int validDays, CertificateHandle2 issuerCertificate, CertificateDescriptor issuerDescriptor, ObjectList extensions, string serialNumber, int flags, string hashAlgorithm, string friendlyName, string keyUsage) {
            throw new CryptoException(NotAvailableErrorCode, "Functionality not available");
        }
        public virtual string SignData(byte[] data, int offset, int length, int algorithm, string subject) {
            throw new CryptoException(NotAvailableErrorCode, "Functionality not available");
        }
        public virtual IntPtr GetNativeHandle() {
            throw new CryptoException(NotAvailableErrorCode, "Functionality not available");
        }
        public virtual void ReleaseNativeHandle(IntPtr handle) {
            throw new CryptoException(NotAvailableErrorCode, "Functionality not available");
        }
	}
}
