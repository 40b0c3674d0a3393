/*
 * Loads a certificate store from bytes or from a file named by those bytes, keeps its certificates
 * and active key, and answers lookups against them. SendRequest records the password and store
 * type and then calls LoadStore. LoadStore opens the data as a Pkcs12Store, wraps each certificate
 * in a CertificateEntry2 and sets CurrentKey, Attributes and, when needed, PublicKeyBytes.
 * FindCertificate, GetBufferSource, GetSignature, GetRoutes and RegisterListener all read that
 * shared state, and FindCertificate can switch the active key. A store holding a private key but
 * no certificates gets a generated self-signed entry, so lookups still have something to match.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Security.Cryptography;

namespace Certificates;

/// <summary>
/// Keeps one loaded store in mutable fields, so every lookup depends on a successful SendRequest
/// having run first; the interface members it cannot serve throw ErrorNotSupported.
/// </summary>
internal class CertificateStore : ConfigurableProvider, IConnectionHandle, IDisposable
{
    /// <summary>
    /// Active key built from the store's active key; null until LoadStore finds one, and replaced
    /// when FindCertificate selects another subject.
    /// </summary>
    internal protected AsymmetricKeyData CurrentKey = null;
    /// <summary>
    /// Store type passed to SendRequest; GetLabel and HasEntry branch on it later.
    /// </summary>
    internal protected int StoreType = 0;
    /// <summary>
    /// Open store; stays null if loading never got past construction, which FindCertificate checks
    /// before reselecting a key.
    /// </summary>
    private Pkcs12Store Pkcs12 = null;
    /// <summary>
    /// Provider name handed to CreateKeyFromState; an empty string stands for the "*" wildcard.
    /// </summary>
    internal protected string Provider = "";
    /// <summary>
    /// CertificateEntry2 objects in store order; the lookups cast every item to that type.
    /// </summary>
    internal protected Asn1Io.ChunkList Certificates = new();
    /// <summary>
    /// Subject name of the last certificate FindCertificate matched.
    /// </summary>
    internal protected string SelectedAlias = "";
    internal protected byte[] RawData = EmptyBytes;
    internal protected string Password = "";
    /// <summary>
    /// Public key body used when the active key has no key data; when non-empty it makes
    /// FindCertificate describe this key instead of any certificate.
    /// </summary>
    internal protected byte[] PublicKeyBytes = EmptyBytes;
    /// <summary>
    /// Salt of the most recent FindCertificate result.
    /// </summary>
    internal protected byte[] LastResult = EmptyBytes;
    /// <summary>
    /// Properties of the active key, also read by HasEntry for some store types.
    /// </summary>
    internal protected Hashtable Attributes = new();

    internal protected CertificateStore() : base(new object())
    {
    }

    /// <summary>
    /// Normalizes the provider name and maps the "*" wildcard to an empty provider.
    /// </summary>
    public void SetProvider(string provider)
    {
        Provider = ByteArrayHelper.Normalize(provider);
        if (Provider.Equals("*"))
        {
            Provider = "";
        }
    }

    /// <summary>
    /// Password and StoreType must be set before LoadStore runs, because LoadStore reads the
    /// Password field rather than a parameter.
    /// </summary>
    public virtual void SendRequest(int storeType, byte[] store, string password)
    {
        Password = password;
        StoreType = storeType;
        // Keeps a copy, so later changes to the caller's array do not reach RawData.
        RawData = ByteArrayHelper.Copy(store);
        LoadStore(storeType, store);
    }

    public virtual void Disconnect()
    {
    }

    /// <summary>
    /// Parses the store into Certificates and CurrentKey, and turns store-open failures into
    /// CngException codes that callers can tell apart.
    /// </summary>
    private void LoadStore(int storeType, byte[] data)
    {
        var text = ByteArrayHelper.BytesToString(data);
        // For the listed store types the incoming bytes are read as text and passed to
        // ReadAllFileBytes, and its result replaces the data to parse.
        switch (storeType)
        {
            case 6:
            case 8:
            case 13:
            case 14:
            case 16:
            case 18:
            case 21:
                data = CertificateEncoder.ReadAllFileBytes(text);
                break;
            default:
                break;
        }
        // Empty or missing data returns quietly and leaves the store with no certificates and no
        // key.
        if (data == null || data.Length == 0)
        {
            return;
        }
        if (ByteArrayHelper.IsTextData(data))
        {
            text = ByteArrayHelper.TextFromBytes(data);
            // A PEM block with no newline is handed to ExtractPemBlock; the bytes given to the
            // store below are not changed by this step.
            if (text.Contains("----BEGIN ") && text.Contains("----END ") && !text.Contains("\n"))
            {
                text = CertificateEncoder.ExtractPemBlock(text);
            }
        }
        var storeLabel = "";
        try
        {
            Pkcs12 = new Pkcs12Store();
            Pkcs12.LoadFromBytesWithPassword(data, Password);
            // A store without an active key counts as a failure; its label is saved first so the
            // catch block can pick a more specific error.
            if (Pkcs12.GetActiveKey() == null)
            {
                storeLabel = Pkcs12.GetStoreLabel();
                throw new CngException("Invalid certificate data");
            }
            var list = Pkcs12.GetCertificateList();
            for (var i = 0; i < list.Count; i++)
            {
                var source = (CertificateEntry)list[i];
                CertificateEntry2 entry = new CertificateEntry2();
                entry.Certificate = source.CertificateBlock;
                // Each entry's alias is the certificate's formatted subject name, so aliases
                // repeat when subjects repeat.
                entry.Alias = GetSubjectSimpleName(source.CertificateBlock);
                Certificates.Add((object)entry);
            }
            if (Pkcs12.GetActiveKey() != null)
            {
                CurrentKey = CertificateEncoder.CreateKeyFromState(Pkcs12.GetActiveKey(), Provider);
                Attributes = Pkcs12.GetActiveKey().Properties;
                // The public key is kept separately only when the active key has no key data of
                // its own but the store does contain a private key entry.
                if (!Pkcs12.GetActiveKey().HasKeyData() && Pkcs12.HasPrivateKeyEntry())
                {
                    PublicKeyBytes = Pkcs12.GetActiveKey().GetPublicKeyBody();
                    if (PublicKeyBytes.Length == 0)
                    {
                        // Fallback: the key is exported as PEM, its header and footer are
                        // stripped, and the base64 body is decoded; the stripping works only if
                        // those lines end in "\r\n" exactly as written here.
                        var pem = CertificateEncoder.ExportPkcs8(Pkcs12.GetActiveKey());
                        pem = pem.Replace("-----BEGIN PUBLIC KEY-----\r\n", "").Replace("-----END PUBLIC KEY-----\r\n", "");
                        PublicKeyBytes = ByteArrayHelper.FromBase64(pem);
                    }
                }
            }
        }
        catch (CngException ex)
        {
            // The store label is checked for the decode message first and then the FIPS message,
            // and each is rethrown with its own code.
            if (storeLabel.Contains(CertificateEncoder.DecodeErrorMessage))
            {
                throw new CngException(280, CertificateEncoder.DecodeErrorMessage);
            }
            if (storeLabel.Contains(CertificateEncoder.FipsErrorMessage))
            {
                throw new CngException(ErrorUnknown, CertificateEncoder.FipsErrorMessage);
            }
            // Errors already coded ErrorUnknown pass through unchanged; every other CngException
            // becomes code 271 with a generic message.
            if (ex.GetErrorCode() == ErrorUnknown)
            {
                throw ex;
            }
            const string message = "The certificate store could not be opened.";
            throw new CngException(271, message);
        }
        // A key-only store gets a generated certificate marked IsKeyEntry, and FindCertificate
        // matches such an entry for any subject.
        if (Certificates.Count == 0 && CurrentKey != null && CurrentKey.GetPrivateKey() != null)
        {
            var keyEntry = new CertificateEntry2();
            keyEntry.Certificate = CreateSelfSignedCertificate(CurrentKey);
            ByteArrayHelper.CheckBytes(GetRawData(keyEntry.Certificate));
            keyEntry.Alias = GetSubjectSimpleName(keyEntry.Certificate);
            keyEntry.IsKeyEntry = true;
            Certificates.Add((object)keyEntry);
        }
    }

    /// <summary>
    /// Imports the key into KeyMaterial and issues a certificate for it whose subject is
    /// "CN=pem_key_" plus a fresh id, so each call yields a different subject;
    /// CryptographicException is rethrown as CngException.
    /// </summary>
    private static ExtendedCertificateOrCertificate CreateSelfSignedCertificate(AsymmetricKeyData key)
    {
        var result = new ExtendedCertificateOrCertificate();
        KeyMaterial material = new();
        CertificateEncoder.ImportKeyBlob(material, key);
        try
        {
            result.Certificate = CertificateEncoder.IssueCertificate(material, "CN=pem_key_" + ByteArrayHelper.NewId(), 1, 0, 365, null, null, "SHA1");
        }
        catch (CryptographicException ex)
        {
            throw new CngException(ex);
        }
        return result;
    }

    public Hashtable GetProperties()
    {
        return Attributes;
    }

    /// <summary>
    /// Looks up by thumbprint only; the empty issuer, serial and subject strings keep the other
    /// criteria from matching.
    /// </summary>
    public virtual CertificateAttributes GetHost(string thumbprint)
    {
        return FindCertificate("", "", "", null, thumbprint);
    }

    /// <summary>
    /// Looks up by issuer and serial number; both must be non-empty, or the search falls back to
    /// subject matching.
    /// </summary>
    public virtual CertificateAttributes GetHostWithOwner(string issuer, string serialNumber)
    {
        return FindCertificate(issuer, serialNumber, "", null, null);
    }

    /// <summary>
    /// Looks up by subject, or by a key blob compared against each certificate's encoded bytes.
    /// </summary>
    public virtual CertificateAttributes GetHostWithKey(string subject, byte[] keyBlob)
    {
        return FindCertificate("", "", subject, keyBlob, null);
    }

    /// <summary>
    /// Scans the entries and fills a CertificateAttributes either from PublicKeyBytes or from the
    /// matched certificate, throwing 272 when neither exists; issuer, serialNumber and subject must
    /// not be null.
    /// </summary>
    protected internal virtual CertificateAttributes FindCertificate(string issuer, string serialNumber, string subject, byte[] keyBlob, string thumbprint)
    {
        CertificateEntry2 match = null;
        if (thumbprint != null)
        {
            // Thumbprints are lowercased, so a match needs ComputeHashHex to return the same case.
            thumbprint = thumbprint.ToLower(CultureInfo.InvariantCulture);
        }
        for (var i = 0; i < Certificates.Count; i++)
        {
            var entry = (CertificateEntry2)Certificates[i];
            // A non-empty thumbprint replaces every other criterion: a matching entry ends the
            // search and any other entry is skipped.
            if (thumbprint is { Length: > 0 })
            {
                var hash = "";
                // The hash is chosen from the hex length: 32 characters is MD5, 40 is SHA-1 and 64
                // is SHA-256; for example a 40-character thumbprint is compared with
                // GetSha1Thumbprint, and any other length throws 272.
                switch (thumbprint.Length)
                {
                    case 32:
                    {
                        hash = entry.GetMd5Thumbprint();
                        break;
                    }
                    case 40:
                    {
                        hash = entry.GetSha1Thumbprint();
                        break;
                    }
                    case 64:
                    {
                        hash = entry.GetSha256Thumbprint();
                        break;
                    }
                    default:
                    {
                        throw new CngException(272, "Unsupported thumbprint hash algorithm.");
                    }
                }
                if (!hash.Equals(thumbprint))
                {
                    continue;
                }

                match = entry;
                break;
            }
            // Issuer must match exactly, while the serial is compared case-insensitively; there is
            // no break, so the last matching entry wins.
            if (issuer.Length > 0 && serialNumber.Length > 0)
            {
                var certIssuer = GetIssuer(entry.Certificate);
                var certSerial = GetSerialNumber(entry.Certificate);
                if (certIssuer.Equals(issuer) && certSerial.ToUpper(CultureInfo.InvariantCulture).Equals(serialNumber.ToUpper(CultureInfo.InvariantCulture)))
                {
                    match = entry;
                }
            }
            else
            {
                var subjectName = GetSubjectSimpleName(entry.Certificate);
                // "*" or a generated key entry matches at once and stops the scan.
                if (subject.Equals("*") || entry.IsKeyEntry)
                {
                    match = entry;
                    break;
                }
                if (ByteArrayHelper.EqualsIgnoreCase(subjectName, subject) || ByteArrayHelper.EqualsIgnoreCase(CertificateEncoder.NormalizeDistinguishedName(subjectName), CertificateEncoder.NormalizeDistinguishedName(subject)))
                {
                    match = entry;
                    break;
                }
                // A substring match is only tentative and is kept only if nothing matched before;
                // an empty subject is found at index 0 in every name, so the first entry becomes
                // the fallback.
                if (match == null)
                {
                    if (subjectName.ToLower(CultureInfo.InvariantCulture).IndexOf(subject.ToLower(CultureInfo.InvariantCulture), StringComparison.Ordinal) > -1 || CertificateEncoder.NormalizeDistinguishedName(subjectName).ToLower(CultureInfo.InvariantCulture).IndexOf(CertificateEncoder.NormalizeDistinguishedName(subject.ToLower(CultureInfo.InvariantCulture)), StringComparison.Ordinal) > -1)
                    {
                        match = entry;
                    }
                }

                // A key blob equal to the certificate's encoded bytes overrides earlier matches
                // for every entry the scan reaches.
                if (ByteArrayHelper.BytesEqual(CertificateEncoder.UnwrapPrivateKeyBlob(keyBlob), GetRawData(entry.Certificate)))
                {
                    match = entry;
                }
            }
        }
        var result = new CertificateAttributes();
        // When a separate public key exists, the result describes it and the matched certificate
        // is ignored, so no "not found" error is raised.
        if (PublicKeyBytes != null && PublicKeyBytes.Length != 0)
        {
            result.SetSalt(PublicKeyBytes);
            // Algorithm ids 1 to 4 map to the names stored through SetThumbprint; any other id
            // leaves that field unset.
            if (CurrentKey.GetAlgorithmId() == 1)
            {
                result.SetThumbprint("RSA_RSA");
            }
            else if (CurrentKey.GetAlgorithmId() == 2)
            {
                result.SetThumbprint("X957_DSA");
            }
            else if (CurrentKey.GetAlgorithmId() == 3)
            {
                result.SetThumbprint("IdEcPublicKey");
            }
            else if (CurrentKey.GetAlgorithmId() == 4)
            {
                result.SetThumbprint("EdDSA");
            }
            var publicKey = CertificateEncoder.EnsureLeadingByte(PublicKeyBytes);
            // The three digests are taken over the public key after EnsureLeadingByte, not over a
            // certificate.
            result.SetCountry(CertificateEncoder.ComputeHashHex("MD5", publicKey));
            result.SetLocality(CertificateEncoder.ComputeHashHex("SHA1", publicKey));
            result.SetState(CertificateEncoder.ComputeHashHex("SHA256", publicKey));
            if (CurrentKey != null)
            {
                result.SetIterationCount(CurrentKey.GetKeySize());
            }
        }
        else if (match != null)
        {
            SelectedAlias = GetSubjectSimpleName(match.Certificate);
            if (Pkcs12 != null)
            {
                // Selecting a certificate also switches the store's active key to that subject and
                // refreshes CurrentKey and Attributes, which later key calls use.
                Pkcs12.SelectBySubject(SelectedAlias);
                CurrentKey = CertificateEncoder.CreateKeyFromState(Pkcs12.GetActiveKey(), Provider);
                Attributes = Pkcs12.GetActiveKey().Properties;
            }
            var rawData = GetRawData(match.Certificate);
            // Every setter below takes the value from the getter named in its argument, and
            // callers read the result by the setter names, so changing any pairing changes what
            // they see.
            result.SetSalt(rawData);
            result.SetFriendlyName(GetValidFrom(match.Certificate));
            result.SetIssuer(GetValidTo(match.Certificate));
            result.SetKeyInfo(GetExtensions(match.Certificate));
            result.SetSubject(GetIssuer(match.Certificate));
            result.SetAlias(GetIssuerSimpleName(match.Certificate));
            result.SetSerialNumber(match.Alias);
            result.SetThumbprint(GetAlgorithmName(match.Certificate));
            result.SetIterationCount(GetKeyLength(match.Certificate));
            result.SetOrganization(GetSerialNumber(match.Certificate));
            result.SetCommonName(GetKeyUsage(match.Certificate));
            result.SetEmail(SelectedAlias);
            result.SetLabel(GetSubjectName(match.Certificate));
            result.SetCountry(CertificateEncoder.ComputeHashHex("MD5", rawData));
            result.SetLocality(CertificateEncoder.ComputeHashHex("SHA1", rawData));
            result.SetState(CertificateEncoder.ComputeHashHex("SHA256", rawData));
            result.SetTitle(GetVersionString(match.Certificate));
            result.SetDescription(match.FriendlyName);
            result.SetImported(match.IsKeyEntry);
        }
        else
        {
            throw new CngException(272, "Cannot find specified certificate.");
        }
        LastResult = result.GetSalt();
        return result;
    }

    public virtual void CloseChannel(string name)
    {
        throw new CngException(ErrorNotSupported, "Not implemented.");
    }

    /// <summary>
    /// Returns a copy of the encoded certificate, so callers can change it without touching the
    /// entry.
    /// </summary>
    protected internal byte[] GetRawData(ExtendedCertificateOrCertificate certificate)
    {
        return ByteArrayHelper.Copy(certificate.GetEncoded());
    }

    protected internal string GetValidFrom(ExtendedCertificateOrCertificate certificate)
    {
        // Converts the notBefore time from its ASN.1 tag and text and formats it as "dd-MMM-yyyy
        // HH:mm:ss".
        return TimeValue.Format(CertificateEncoder.ParseAsn1Time(certificate.Certificate.TbsCertificate.Validity.NotBefore.Tag, certificate.Certificate.TbsCertificate.Validity.NotBefore.Text), "dd-MMM-yyyy HH:mm:ss");
    }

    protected internal string GetValidTo(ExtendedCertificateOrCertificate certificate)
    {
        return TimeValue.Format(CertificateEncoder.ParseAsn1Time(certificate.Certificate.TbsCertificate.Validity.NotAfter.Tag, certificate.Certificate.TbsCertificate.Validity.NotAfter.Text), "dd-MMM-yyyy HH:mm:ss");
    }

    protected internal Asn1Io.ChunkList GetExtensions(ExtendedCertificateOrCertificate certificate)
    {
        // Extensions are decoded only when the encoding is allowed; otherwise an empty list is
        // returned.
        if (certificate.Certificate.TbsCertificate.ExtensionData.AllowEncoding)
        {
            var extensions = new Extensions();
            extensions.DecodeComplete(certificate.Certificate.TbsCertificate.ExtensionData.Content);
            return CertificateEncoder.BuildExtensionList(extensions);
        }
        return new Asn1Io.ChunkList();
    }

    protected internal string GetIssuer(ExtendedCertificateOrCertificate certificate)
    {
        return CertificateEncoder.FormatDistinguishedName(certificate.Certificate.TbsCertificate.Issuer.Name);
    }

    protected internal string GetIssuerSimpleName(ExtendedCertificateOrCertificate certificate)
    {
        return CertificateEncoder.FormatDistinguishedNameReversed(certificate.Certificate.TbsCertificate.Issuer.Name, true);
    }

    protected internal static string GetSignatureHash(ExtendedCertificateOrCertificate certificate)
    {
        return CertificateEncoder.PublicKeyToPem(certificate.Certificate.TbsCertificate.SubjectPublicKeyInfo);
    }

    protected internal string GetAlgorithmName(ExtendedCertificateOrCertificate certificate)
    {
        return CertificateEncoder.GetKeyAlgorithmName(certificate.Certificate.TbsCertificate.SubjectPublicKeyInfo);
    }

    protected internal int GetKeyLength(ExtendedCertificateOrCertificate certificate)
    {
        return CertificateEncoder.GetKeySizeInBits(certificate.Certificate.TbsCertificate.SubjectPublicKeyInfo);
    }

    protected internal string GetSerialNumber(ExtendedCertificateOrCertificate certificate)
    {
        var serial = certificate.Certificate.TbsCertificate.SerialNumber.Content;
        // Reads the serial bytes as a positive number, prints it in upper-case hex, and pads with
        // leading zeros to two characters per byte; for bytes 00 0A the value 10 prints "A" and is
        // padded to "000A".
        var hex = new BigNumber(1, serial).ToString(16).ToUpper(CultureInfo.InvariantCulture);
        for (var i = hex.Length; i < serial.Length * 2; i++)
        {
            hex = "0" + hex;
        }
        return hex;
    }

    protected internal string GetKeyUsage(ExtendedCertificateOrCertificate certificate)
    {
        return CertificateEncoder.GetSignatureAlgorithmName(certificate.Certificate.SignatureAlgorithm.Algorithm.Id);
    }

    /// <summary>
    /// Gives the formatted subject that serves as alias, as the match key in every lookup and in
    /// chain building.
    /// </summary>
    protected internal static string GetSubjectSimpleName(ExtendedCertificateOrCertificate certificate)
    {
        return CertificateEncoder.FormatDistinguishedName(certificate.Certificate.TbsCertificate.Subject.Name);
    }

    protected internal static string GetSubjectName(ExtendedCertificateOrCertificate certificate)
    {
        return CertificateEncoder.FormatDistinguishedNameReversed(certificate.Certificate.TbsCertificate.Subject.Name, true);
    }

    protected internal string GetVersionString(ExtendedCertificateOrCertificate certificate)
    {
        // The stored version values 0, 1 and 2 stand for V1, V2 and V3; any other value gives an
        // empty string.
        switch (((VersionNumber)certificate.Certificate.TbsCertificate.Version.Element).Value)
        {
            case 0:
            {
                return "V1";
            }
            case 1:
            {
                return "V2";
            }
            case 2:
            {
                return "V3";
            }
            default:
                return "";
        }
    }

    public virtual IPrivateKey GetEntryStore(string alias)
    {
        // Returns null when no key is loaded; the alias is not used.
        return CurrentKey?.GetPrivateKey();
    }

    /// <summary>
    /// A loaded key always wins; otherwise entries are matched by subject, where "*" and exact
    /// matches keep the last hit, a substring counts only as a first fallback, and a key-blob match
    /// overrides; returns null when nothing matches.
    /// </summary>
    public virtual IPublicKey GetBufferSource(string subject, byte[] keyBlob)
    {
        if (CurrentKey != null)
        {
            return CurrentKey.GetPublicKey();
        }
        CertificateEntry2 match = null;
        for (var i = 0; i < Certificates.Count; i++)
        {
            var entry = (CertificateEntry2)Certificates[i];
            // Exact subject comparison here is case-sensitive, unlike in FindCertificate.
            if (subject.Equals("*"))
            {
                match = entry;
            }
            else if (GetSubjectSimpleName(entry.Certificate).Equals(subject))
            {
                match = entry;
            }
            else
            {
                if (match == null && GetSubjectSimpleName(entry.Certificate).IndexOf(subject, StringComparison.Ordinal) > -1)
                {
                    match = entry;
                }
            }
            if (ByteArrayHelper.BytesEqual(CertificateEncoder.UnwrapPrivateKeyBlob(keyBlob), GetRawData(entry.Certificate)))
            {
                match = entry;
            }
        }
        return GetPublicKeyOf(match?.Certificate);
    }

    protected internal IPublicKey GetPublicKeyOf(ExtendedCertificateOrCertificate certificate)
    {
        return certificate == null ? null : CertificateEncoder.ToAsymmetricKey(certificate.Certificate.TbsCertificate.SubjectPublicKeyInfo);
    }

    /// <summary>
    /// Uses the same matching as GetBufferSource, but prefers the matched certificate's public key
    /// over CurrentKey and returns the result as a "PUBLIC KEY" PEM string.
    /// </summary>
    public virtual string GetSignature(string subject, byte[] keyBlob)
    {
        CertificateEntry2 match = null;
        for (var i = 0; i < Certificates.Count; i++)
        {
            var entry = (CertificateEntry2)Certificates[i];
            if (subject.Equals("*"))
            {
                match = entry;
            }
            else if (GetSubjectSimpleName(entry.Certificate).Equals(subject))
            {
                match = entry;
            }
            else
            {
                if (match == null && GetSubjectSimpleName(entry.Certificate).IndexOf(subject, StringComparison.Ordinal) > -1)
                {
                    match = entry;
                }
            }
            if (ByteArrayHelper.BytesEqual(CertificateEncoder.UnwrapPrivateKeyBlob(keyBlob), GetRawData(entry.Certificate)))
            {
                match = entry;
            }
        }
        var encoded = EmptyBytes;
        IPublicKey publicKey = null;
        if (match != null && match.Certificate != null)
        {
            publicKey = GetPublicKeyOf(match.Certificate);
            GetAlgorithmName(match.Certificate);
        }
        else if (CurrentKey != null)
        {
            publicKey = CurrentKey.GetPublicKey();
        }
        // With no match and no key, an empty byte array is encoded.
        if (publicKey != null)
        {
            encoded = publicKey.GetEncoded();
        }
        return ByteArrayHelper.FixLineEndings(ByteArrayHelper.ToPem(encoded, "PUBLIC KEY"));
    }

    public virtual string GetLabel(string alias)
    {
        // Store types 20 and 23 throw 288 before the try, so that error reaches the caller; for
        // other types any failure while exporting the private key yields null.
        switch (StoreType)
        {
            case 20:
            case 23:
                throw new CngException(288, "PKCS#11 private key cannot be exported");
            default:
                try
                {
                    if (CurrentKey == null)
                    {
                        return null;
                    }
                    var privateKey = CurrentKey.GetPrivateKey();
                    var encoded = EmptyBytes;
                    if (privateKey != null)
                    {
                        encoded = privateKey.GetEncoded();
                    }
                    return ByteArrayHelper.FixLineEndings(ByteArrayHelper.ToPem(encoded, "PRIVATE KEY"));
                }
                catch (Exception)
                {
                    // Do nothing.
                }

                break;
        }
        return null;
    }

    public virtual bool HasEntry(string alias)
    {
        try
        {
            switch (StoreType)
            {
                case 20:
                case 23:
                {
                    // For store types 20 and 23 the answer is whether a non-zero key handle is
                    // stored in Attributes; if reading or unboxing the value throws, the catch
                    // returns false.
                    return (ulong)PlatformUtil.SyncedGet(Attributes, "PKCS11_PRIVATE_KEY_HANDLE") != 0UL;
                }
                default:
                    if (CurrentKey == null)
                    {
                        return false;
                    }
                    return CurrentKey.GetPrivateKey() != null;
            }
        }
        catch (Exception)
        {
            // Do nothing
        }

        return false;
    }

    public virtual string GetPath(string alias)
    {
        return "";
    }

    /// <summary>
    /// Returns the loaded key's algorithm id, or -1 when there are only certificates, or 0 for an
    /// empty store.
    /// </summary>
    public virtual int GetCount()
    {
        if (CurrentKey != null)
        {
            return CurrentKey.GetAlgorithmId();
        }
        if (Certificates.Count > 0)
        {
            return -1;
        }
        return 0;
    }

    public virtual CertificateManager[] GetRoutes(string alias)
    {
        Asn1Io.ChunkList chain = new();
        ExtendedCertificateOrCertificate certificate = null;
        // The last entry whose alias equals the argument wins; if none does, the first entry is
        // used.
        for (var i = 0; i < Certificates.Count; i++)
        {
            var entry = (CertificateEntry2)Certificates[i];
            if (entry.Alias.Equals(alias))
            {
                certificate = entry.Certificate;
            }
        }
        if (certificate == null && Certificates.Count > 0)
        {
            certificate = ((CertificateEntry2)Certificates[0]).Certificate;
        }
        if (certificate != null)
        {
            // The chain starts with the selected certificate as PEM, followed by its issuers in
            // order up toward the root.
            chain.Add((object)new CertificateManager(ByteArrayHelper.ToPem(GetRawData(certificate), "CERTIFICATE")));
            AddIssuerChain(certificate, chain);
        }
        return (CertificateManager[]) chain.ToArray(typeof (CertificateManager));
    }

    /// <summary>
    /// Appends issuers one at a time by matching issuer name to subject name, and stops at a
    /// self-issued certificate or when no candidate verifies.
    /// </summary>
    private void AddIssuerChain(ExtendedCertificateOrCertificate certificate, Asn1Io.ChunkList chain)
    {
        var subject = GetSubjectSimpleName(certificate);
        var issuer = GetIssuer(certificate);
        if (subject.Equals(issuer))
        {
            return;
        }
        for (var i = 0; i < Certificates.Count; i++)
        {
            var entry = (CertificateEntry2)Certificates[i];
            var entrySubject = GetSubjectSimpleName(entry.Certificate);
            if (!issuer.Equals(entrySubject))
            {
                continue;
            }
            var issuerCertificate = new CertificateManager(ByteArrayHelper.ToPem(GetRawData(entry.Certificate), "CERTIFICATE"));
            try
            {
                // Only a candidate whose key verifies the signature is added; the first one that
                // verifies ends this level, and a CryptographicException just moves on to the next
                // candidate.
                if (CertificateEncoder.VerifyCertificateSignature(certificate.Certificate, issuerCertificate))
                {
                    chain.Add(issuerCertificate);
                    AddIssuerChain(entry.Certificate, chain);
                    break;
                }
            }
            catch (CryptographicException)
            {
                // Ignore any exceptions.
            }
        }
    }

    public virtual void RegisterListener(CertSink sink)
    {
        // Passes every entry to the sink as PEM with its subject, issuer and serial, always with
        // false as the last argument.
        for (var i = 0; i < Certificates.Count; i++)
        {
            var certificate = ((CertificateEntry2)Certificates[i]).Certificate;
            sink.AddCertificate(ByteArrayHelper.ToPem(GetRawData(certificate), "CERTIFICATE"), GetSubjectSimpleName(certificate), GetIssuer(certificate), GetSerialNumber(certificate), false);
        }
    }

    public virtual void OpenConnection(string host, int port, int timeout, int flags, CertificateManager manager, CertificateAttributes attributes, Asn1Io.ChunkList items, string user, int mode, string options, string extra)
    {
        throw new CngException(ErrorNotSupported, "Functionality not available");
    }

    public virtual byte[] GetToken(string alias)
    {
        throw new CngException(ErrorNotSupported, "Functionality not available");
    }

    public virtual void SendBuffer(byte[] data, string alias, string algorithm, int flags)
    {
        throw new CngException(ErrorNotSupported, "Functionality not available");
    }

    public virtual void OpenSession(string host, int port, int timeout, int flags, CertificateManager manager, CertificateAttributes attributes, Asn1Io.ChunkList items, string user, int mode, string options)
    {
        throw new CngException(ErrorNotSupported, "Functionality not available");
    }

    public virtual string ComputeSignature(byte[] data, int offset, int length, int flags, string algorithm)
    {
        throw new CngException(ErrorNotSupported, "Functionality not available");
    }

    public virtual IntPtr GetHandle()
    {
        throw new CngException(ErrorNotSupported, "Functionality not available");
    }

    public virtual void SetHandle(IntPtr handle)
    {
        throw new CngException(ErrorNotSupported, "Functionality not available");
    }
}

internal class CertificateEntry2
{
    internal ExtendedCertificateOrCertificate Certificate;

    internal string Alias = "";
    internal string FriendlyName = "";
    internal bool IsKeyEntry = false;

    internal string Md5Cache = "";

    /// <summary>
    /// Each thumbprint is computed once and cached, with an empty string meaning not yet computed;
    /// with no certificate it returns "". The caches are never cleared, so replacing Certificate
    /// afterwards leaves the old values.
    /// </summary>
    public string GetMd5Thumbprint()
    {
        if (Md5Cache.Length == 0 && Certificate != null)
        {
            Md5Cache = CertificateEncoder.ComputeHashHex("MD5", Certificate.GetEncoded());
        }
        return Md5Cache;
    }

    internal string Sha1Cache = "";

    public string GetSha1Thumbprint()
    {
        if (Sha1Cache.Length == 0 && Certificate != null)
        {
            Sha1Cache = CertificateEncoder.ComputeHashHex("SHA1", Certificate.GetEncoded());
        }
        return Sha1Cache;
    }

    internal string Sha256Cache = "";

    public string GetSha256Thumbprint()
    {
        if (Sha256Cache.Length == 0 && Certificate != null)
        {
            Sha256Cache = CertificateEncoder.ComputeHashHex("SHA256", Certificate.GetEncoded());
        }
        return Sha256Cache;
    }
}
