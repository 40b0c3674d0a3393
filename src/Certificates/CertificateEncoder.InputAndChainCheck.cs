/*
 * Works out the format of key or certificate input by trying one parser after another, and adds
 * what it parses to a store. It also checks certificate chains, with optional CRL revocation
 * checks and a check against an allowed list of signature algorithms. ImportInput tries PEM blocks
 * first, then ASN.1 decoders (PFX, X509, P7B, BCFKS), then XML, PPK, JWK, OpenSSH text lines and
 * finally a headerless SSH blob, returning at the first success. It writes a pair-coded value into
 * format[0], and GetFormatName maps that value to a name. VerifyChain and VerifyChainWithFlags
 * fill defaults and call VerifyChainCore. VerifyChainCore calls CheckRevocation, which uses
 * FetchUrl, SplitCertificates and MatchesAlgorithm.
 */
using Certificates;
using System.Net;

namespace Certificates
{
    internal partial class CertificateEncoder
    {
        /**
         * Parses the input data as keys and certificates in one of the
         * supported formats and adds every item found to the store.
         *
         * @param  store     Store that receives the parsed entries.
         * @param  data      Input data to be parsed, or the name of a file holding it.
         * @param  password  Password to use for decrypting keys if necessary.
         * @param  logger    Receives log messages, may be null.
         * @param  isFile    Output parameter, set when the input data named a file.
         * @param  format    Output parameter represents source format value of the
         *                   input data.
         */
        public static void ImportInput(Pkcs12Store store, byte[] data, string password, CipherParameter logger, bool[] isFile, int[] format)
        {
            store.Reset();
            // isBlob stays true unless the input names an existing file. Every format code below
            // is written as a pair: the first value is used for inline data and the second for
            // data read from a file, as in isBlob ? 7 : 6.
            bool isBlob = true;
            if (isFile != null)
            {
                // isFile and format are single-element output arrays and either may be null.
                // Defaults are written first, so if every parser fails the caller sees false and
                // 0, which GetFormatName reports as "User", unless a parser that failed part-way
                // had already written format[0].
                isFile[0] = false;
            }
            if (format != null)
            {
                format[0] = 0;
            }
            string text;
            FileSystem.ObjectList xmlCertificates;
            FileSystem.ObjectList xmlKeys;
            FileSystem.ObjectList tags;
            FileSystem.ObjectList headers;
            FileSystem.ObjectList bodies;
            // Only inputs shorter than 1024 bytes are tried as a file path. A 40-byte path that
            // names an existing file is read, while a 2000-byte buffer is always parsed as
            // content, even if its bytes would form a valid path.
            if (data.Length < 1024)
            {
                string path = ByteArrayHelper._v1B(data);
                if (new FileSystem.FileHandle(path).Exists())
                {
                    if (logger != null)
                    {
                        logger._a9A("Input data is in file format.\r\n");
                    }
                    // From here on data holds the file's bytes, so every parser below and every
                    // Attributes value that copies data sees the file contents and not the path.
                    data = ReadFileBytes(path);
                    if (isFile != null)
                    {
                        isFile[0] = true;
                    }
                    isBlob = false;
                }
            }
            // text is the string form of the same bytes. The PEM, XML, PPK, JWK and OpenSSH-line
            // parsers read text, while the ASN.1 parsers and the headerless SSH parser read data.
            text = ByteArrayHelper._gVc(data);
            xmlCertificates = new FileSystem.ObjectList();
            xmlKeys = new FileSystem.ObjectList();
            tags = new FileSystem.ObjectList();
            headers = new FileSystem.ObjectList();
            bodies = new FileSystem.ObjectList();
            // ParsePemBlocks fills three parallel lists, so entry i of tags, headers and bodies
            // describes the same block. Once it returns true the method never tries any other
            // format, even if none of the tags turns out to be recognized.
            if (ParsePemBlocks(text, tags, headers, bodies))
            {
                if (logger != null)
                {
                    logger._a9A("Parsed PEM input data successfully.\r\n");
                }
                // These hold the last certificate and the last private key seen in the loop. After
                // the loop they decide whether a certificate and a key are combined into a PFX.
                CertificateEntry certificate = null;
                KeyMaterial privateKey = null;
                for (int i = 0; i < tags.Count; i++)
                {
                    // A new KeyMaterial is made for every block, so each key entry owns its own
                    // key object. Blocks that end up not using it, such as certificates or unknown
                    // tags, simply drop it.
                    KeyMaterial key = new KeyMaterial();
                    string tag = (string)tags[i];
                    System.Collections.Hashtable header = (System.Collections.Hashtable)headers[i];
                    byte[] body = (byte[])bodies[i];
                    if (logger != null)
                    {
                        logger._a9A("current tag: " + tag + "\r\n");
                    }
                    string cipherName;
                    byte[] initVector;
                    // Each recognized tag adds exactly one StoreEntry. Because every branch
                    // overwrites format[0], after the loop the format reflects the last recognized
                    // block, not the first one.
                    if (tag.Equals("PKCS7"))
                    {
                        Pkcs7Store pkcs7 = new Pkcs7Store();
                        pkcs7.LoadPkcs7(body);
                        if (format != null)
                        {
                            // P7B uses the named constants BitLengthOffset and
                            // CurveBrainpoolP160R1 as its blob/file pair instead of literal
                            // numbers. GetFormatName maps both of them to "P7B".
                            format[0] = isBlob ? BitLengthOffset : CurveBrainpoolP160R1;
                        }
                        StoreEntry entry = new StoreEntry();
                        entry.ShroudedKeyBag = pkcs7;
                        // The whole input, not just this block's body, is stored as Attributes for
                        // a PKCS7 entry, so an input with several blocks puts all of its text into
                        // this one entry.
                        entry.Attributes = data;
                        store.AddEntry(entry);
                    }
                    else if (tag.Equals("CERTIFICATE"))
                    {
                        CertificateEntry parsedCertificate = new CertificateEntry(body);
                        if (format != null)
                        {
                            format[0] = isBlob ? 7 : 6;
                        }
                        StoreEntry entry = new StoreEntry();
                        entry.Certificate = parsedCertificate;
                        // Attributes takes _OpA of the raw body with the tag name. The ASN.1 X509
                        // path and the XML certificates use the same call, so certificate entries
                        // look the same whichever way they arrived.
                        entry.Attributes = ByteArrayHelper._OpA(body, "CERTIFICATE");
                        store.AddEntry(entry);
                        // Only CERTIFICATE blocks set this variable, so a certificate that arrives
                        // inside a PKCS7 block never takes part in the certificate-and-key pairing
                        // after the loop.
                        certificate = parsedCertificate;
                    }
                    else if (tag.Equals("SSH2 ENCRYPTED PRIVATE KEY"))
                    {
                        // SSH2 and OpenSSH private keys are stored, but privateKey is not set for
                        // them. Only PKCS#8 and the traditional RSA, DSA and EC private-key tags
                        // take part in the pairing after the loop.
                        ImportOpenSshEncryptedKey(key, body, password);
                        if (format != null)
                        {
                            format[0] = isBlob ? 7 : 6;
                        }
                        StoreEntry entry = new StoreEntry();
                        entry.Key = key;
                        // Key entries take as Attributes the _aVC form of the key exported again
                        // with ExportPkcs8Default. This is not the original block, so the stored
                        // bytes can differ from the input.
                        entry.Attributes = ByteArrayHelper._aVC(ExportPkcs8Default(key));
                        store.AddEntry(entry);
                    }
                    else if (tag.Equals("SSH2 PUBLIC KEY"))
                    {
                        LoadSshPublicKey(key, body);
                        if (format != null)
                        {
                            format[0] = isBlob ? 7 : 6;
                        }
                        StoreEntry entry = new StoreEntry();
                        entry.Key = key;
                        entry.Attributes = ByteArrayHelper._aVC(ExportPkcs8Default(key));
                        // Public key entries also keep the raw PEM body through SetPublicKeyBody.
                        // The private key branches never call it.
                        entry.Key.SetPublicKeyBody(ByteArrayHelper._fvc(body));
                        store.AddEntry(entry);
                    }
                    else if (tag.Equals("OPENSSH PRIVATE KEY"))
                    {
                        DecodeOpenSshPrivateKey(key, body, password);
                        if (format != null)
                        {
                            format[0] = isBlob ? 7 : 6;
                        }
                        StoreEntry entry = new StoreEntry();
                        entry.Key = key;
                        entry.Attributes = ByteArrayHelper._aVC(ExportPkcs8Default(key));
                        store.AddEntry(entry);
                    }
                    else if (tag.Equals("ENCRYPTED PRIVATE KEY") || tag.Equals("PRIVATE KEY"))
                    {
                        // The fourth argument is true only for the ENCRYPTED PRIVATE KEY tag, so a
                        // plain PRIVATE KEY block is parsed without using the password.
                        ImportPkcs8Key(key, body, false, tag.Equals("ENCRYPTED PRIVATE KEY"), password);
                        if (format != null)
                        {
                            format[0] = isBlob ? 7 : 6;
                        }
                        StoreEntry entry = new StoreEntry();
                        entry.Key = key;
                        entry.Attributes = ByteArrayHelper._aVC(ExportPkcs8Default(key));
                        store.AddEntry(entry);
                        privateKey = key;
                    }
                    else if (tag.Equals("PUBLIC KEY"))
                    {
                        // The body is passed through _OpA with the tag and then through _gVc, so
                        // ParsePublicKeyPem receives text rather than raw bytes. The RSA, DSA and
                        // EC public key branches below do the same with their own tag names.
                        ParsePublicKeyPem(key, ByteArrayHelper._gVc(ByteArrayHelper._OpA(body, "PUBLIC KEY")));
                        if (format != null)
                        {
                            format[0] = isBlob ? 7 : 6;
                        }
                        StoreEntry entry = new StoreEntry();
                        entry.Key = key;
                        entry.Attributes = ByteArrayHelper._aVC(ExportPkcs8Default(key));
                        entry.Key.SetPublicKeyBody(ByteArrayHelper._fvc(body));
                        store.AddEntry(entry);
                    }
                    else
                    {
                        // These are reset for every block so that a DEK-Info header on one block
                        // is never applied to a later block. They stay null when the block has no
                        // DEK-Info header, and they are passed that way to DecryptPrivateKey.
                        cipherName = null;
                        initVector = null;
                        if (header != null && PlatformUtil.SyncedGet(header, "DEK-Info") != null)
                        {
                            // The DEK-Info value is split at the comma. The first field is taken
                            // as the cipher name, and the second field, run through _v8c and then
                            // _WJA with 8, becomes the initialization vector.
                            string[] dekInfo = ByteArrayHelper._CXC((string)PlatformUtil.SyncedGet(header, "DEK-Info"), ",", true);
                            cipherName = dekInfo[0];
                            initVector = ByteArrayHelper._WJA(8, ByteArrayHelper._v8c(dekInfo[1]));
                        }
                        if (tag.Equals("RSA PRIVATE KEY"))
                        {
                            body = DecryptPrivateKey(body, password, cipherName, initVector, false);
                            // The three traditional private key tags differ only in the number
                            // passed to LoadKeyBlob: 1 for RSA, 2 for DSA and 3 for EC. Each is
                            // decrypted first with whatever DEK-Info parameters were found.
                            LoadKeyBlob(key, 1, body);
                            if (format != null)
                            {
                                format[0] = isBlob ? 7 : 6;
                            }
                            StoreEntry entry = new StoreEntry();
                            entry.Key = key;
                            entry.Attributes = ByteArrayHelper._aVC(ExportPkcs8Default(key));
                            store.AddEntry(entry);
                            privateKey = key;
                        }
                        else if (tag.Equals("DSA PRIVATE KEY"))
                        {
                            body = DecryptPrivateKey(body, password, cipherName, initVector, false);
                            LoadKeyBlob(key, 2, body);
                            if (format != null)
                            {
                                format[0] = isBlob ? 7 : 6;
                            }
                            StoreEntry entry = new StoreEntry();
                            entry.Key = key;
                            entry.Attributes = ByteArrayHelper._aVC(ExportPkcs8Default(key));
                            store.AddEntry(entry);
                            privateKey = key;
                        }
                        else if (tag.Equals("EC PRIVATE KEY"))
                        {
                            body = DecryptPrivateKey(body, password, cipherName, initVector, false);
                            LoadKeyBlob(key, 3, body);
                            if (format != null)
                            {
                                format[0] = isBlob ? 7 : 6;
                            }
                            StoreEntry entry = new StoreEntry();
                            entry.Key = key;
                            entry.Attributes = ByteArrayHelper._aVC(ExportPkcs8Default(key));
                            store.AddEntry(entry);
                            privateKey = key;
                        }
                        else if (tag.Equals("RSA PUBLIC KEY"))
                        {
                            ParsePublicKeyPem(key, ByteArrayHelper._gVc(ByteArrayHelper._OpA(body, "RSA PUBLIC KEY")));
                            if (format != null)
                            {
                                format[0] = isBlob ? 7 : 6;
                            }
                            StoreEntry entry = new StoreEntry();
                            entry.Key = key;
                            entry.Attributes = ByteArrayHelper._aVC(ExportPkcs8Default(key));
                            entry.Key.SetPublicKeyBody(ByteArrayHelper._fvc(body));
                            store.AddEntry(entry);
                        }
                        else if (tag.Equals("DSA PUBLIC KEY"))
                        {
                            ParsePublicKeyPem(key, ByteArrayHelper._gVc(ByteArrayHelper._OpA(body, "DSA PUBLIC KEY")));
                            if (format != null)
                            {
                                format[0] = isBlob ? 7 : 6;
                            }
                            StoreEntry entry = new StoreEntry();
                            entry.Key = key;
                            entry.Attributes = ByteArrayHelper._aVC(ExportPkcs8Default(key));
                            entry.Key.SetPublicKeyBody(ByteArrayHelper._fvc(body));
                            store.AddEntry(entry);
                        }
                        else if (tag.Equals("EC PUBLIC KEY"))
                        {
                            ParsePublicKeyPem(key, ByteArrayHelper._gVc(ByteArrayHelper._OpA(body, "EC PUBLIC KEY")));
                            if (format != null)
                            {
                                format[0] = isBlob ? 7 : 6;
                            }
                            StoreEntry entry = new StoreEntry();
                            entry.Key = key;
                            entry.Attributes = ByteArrayHelper._aVC(ExportPkcs8Default(key));
                            entry.Key.SetPublicKeyBody(ByteArrayHelper._fvc(body));
                            store.AddEntry(entry);
                        }
                        else if (tag.Equals("SECURITY KEY"))
                        {
                            Pkcs11CertificateStore securityKey = new Pkcs11CertificateStore();
                            // A SECURITY KEY is loaded from the whole input text and not from this
                            // block's body. Its format code CurveBrainpoolP224T1 is written
                            // whatever the value of isBlob.
                            securityKey.Load(text, password);
                            if (format != null)
                            {
                                format[0] = CurveBrainpoolP224T1;
                            }
                            StoreEntry entry = new StoreEntry();
                            entry.SecretBag = securityKey;
                            entry.Attributes = data;
                            store.AddEntry(entry);
                        }
                        else if (logger != null)
                        {
                            logger._a9A("Unknown PEM tag (" + tag + ") was ignored.\r\n");
                        }
                    }
                }
                // When the input is exactly two blocks, a certificate and a private key, they are
                // exported together with the password as a PFX and applied to the store through
                // ApplyKeyBlob. Both separate entries were already added inside the loop.
                if (tags.Count == 2 && certificate != null && privateKey != null)
                {
                    byte[] pfx = ExportPkcs12(certificate.CertificateBlock._7VC, password, privateKey, null);
                    ApplyKeyBlob(store, pfx, password);
                    if (format != null)
                    {
                        format[0] = isBlob ? 7 : 6;
                        return;
                    }
                }
                else if (certificate != null && privateKey != null && store.MatchKeysToCertificates() && format != null)
                {
                    format[0] = isBlob ? 7 : 6;
                }
                return;
            }
            // The input is not PEM. If the text is Base64, data is replaced by its decoded bytes,
            // so the ASN.1 parsers and the final headerless SSH attempt see binary, while text
            // keeps the original string for the text parsers.
            if (IsBase64String(text))
            {
                data = ByteArrayHelper._E1C(text);
            }
            // The four ASN.1 parsers are tried in the order PFX, X509, P7B, BCFKS, and the first
            // that succeeds returns. If IsValidStrict rejects data, all four are skipped and
            // parsing continues with XML.
            if (AsnBuffer.IsValidStrict(data, true))
            {
                try
                {
                    CertificateBag pfxBag = new CertificateBag();
                    pfxBag.ParseContents(data, password);
                    if (format != null)
                    {
                        format[0] = isBlob ? 3 : 2;
                    }
                    StoreEntry entry = new StoreEntry();
                    entry.CertificateBag = pfxBag;
                    entry.Attributes = data;
                    store.AddEntry(entry);
                    if (logger != null)
                    {
                        logger._a9A("Successfully parsed ASN.1 input data as PFX certificate.\r\n");
                    }
                    return;
                }
                catch (System.Exception ex)
                {
                    if (logger != null)
                    {
                        logger._a9A("Parsing ASN.1 input data as PFX certificate failed: " + CngException._brA(ex) + "\r\n");
                    }
                    // A CngException with code 500 from the PFX parser ends all further attempts.
                    // format[0] reports PFX, but no entry is added to the store.
                    if (ex is CngException cngException && cngException._iTB() == 500)
                    {
                        if (format != null)
                        {
                            format[0] = isBlob ? 3 : 2;
                        }
                        return;
                    }
                }
                try
                {
                    // If this constructor throws, the exception is only logged, and the P7B parser
                    // is tried next on the same bytes.
                    CertificateEntry x509 = new CertificateEntry(data);
                    if (format != null)
                    {
                        format[0] = isBlob ? 7 : 6;
                    }
                    StoreEntry entry = new StoreEntry();
                    entry.Certificate = x509;
                    entry.Attributes = ByteArrayHelper._OpA(data, "CERTIFICATE");
                    store.AddEntry(entry);
                    if (logger != null)
                    {
                        logger._a9A("Successfully parsed ASN.1 input data as X509 certificate.\r\n");
                    }
                    return;
                }
                catch (System.Exception ex)
                {
                    if (logger != null)
                    {
                        logger._a9A("Parsing ASN.1 input data as X509 certificate failed: " + CngException._brA(ex) + "\r\n");
                    }
                }
                try
                {
                    Pkcs7Store pkcs7 = new Pkcs7Store();
                    pkcs7.LoadPkcs7(data);
                    if (format != null)
                    {
                        format[0] = isBlob ? BitLengthOffset : CurveBrainpoolP160R1;
                    }
                    StoreEntry entry = new StoreEntry();
                    entry.ShroudedKeyBag = pkcs7;
                    entry.Attributes = data;
                    store.AddEntry(entry);
                    if (logger != null)
                    {
                        logger._a9A("Successfully parsed ASN.1 input data as P7B certificate.\r\n");
                    }
                    return;
                }
                catch (System.Exception ex)
                {
                    if (logger != null)
                    {
                        logger._a9A("Parsing ASN.1 input data as P7B certificate failed: " + CngException._brA(ex) + "\r\n");
                    }
                }
                try
                {
                    BcfksKeyStore bcfks = new BcfksKeyStore();
                    bcfks.Load(data, password);
                    if (format != null)
                    {
                        // BCFKS uses the named constants BcfksBinary and BcfksText as its
                        // blob/file pair, and GetFormatName maps both of them to "BCFKS".
                        format[0] = isBlob ? BcfksBinary : BcfksText;
                    }
                    StoreEntry entry = new StoreEntry();
                    entry.LegacyBag = bcfks;
                    entry.Attributes = data;
                    store.AddEntry(entry);
                    if (logger != null)
                    {
                        logger._a9A("Successfully parsed ASN.1 input data as PFX certificate.\r\n");
                    }
                    return;
                }
                catch (System.Exception ex)
                {
                    if (logger != null)
                    {
                        logger._a9A("Parsing ASN.1 input data as BCFKS certificate failed: " + CngException._brA(ex) + "\r\n");
                    }
                }
            }
            // This point is reached when the input is not PEM, and is either not strict ASN.1 or
            // was rejected by all four ASN.1 parsers. From here on every attempt reads text.
            try
            {
                ParseXmlKeyValue(text, xmlCertificates, xmlKeys);
                if (format != null)
                {
                    // format[0] is written before any entry is added. If ParseXmlKeyValue returns
                    // without throwing, the method reports XML and returns, even when both lists
                    // are empty.
                    format[0] = isBlob ? Brainpool512CurveId : AesBlockSize;
                }
                for (int i = 0; i < xmlCertificates.Count; i++)
                {
                    StoreEntry entry = new StoreEntry();
                    entry.Certificate = (CertificateEntry)xmlCertificates[i];
                    // XML certificates are stored with the same _OpA wrapping of their encoded
                    // form as PEM and DER certificates.
                    entry.Attributes = ByteArrayHelper._OpA(entry.Certificate.GetEncoded(), "CERTIFICATE");
                    store.AddEntry(entry);
                }
                for (int i = 0; i < xmlKeys.Count; i++)
                {
                    StoreEntry entry = new StoreEntry();
                    entry.Key = (KeyMaterial)xmlKeys[i];
                    entry.Attributes = ByteArrayHelper._aVC(ExportPkcs8Default(entry.Key));
                    store.AddEntry(entry);
                }
                if (logger != null)
                {
                    logger._a9A("Successfully parsed ASCII input data as XML.\r\n");
                }
                return;
            }
            catch (System.Exception ex)
            {
                if (logger != null)
                {
                    logger._a9A("Parsing input data as XML failed: " + CngException._brA(ex) + "\r\n");
                }
            }
            try
            {
                KeyMaterial key = new KeyMaterial();
                // PPK parsing uses the password. A failure with any other message falls through to
                // the JWK attempt.
                ImportPuttyKey(key, text, password);
                if (format != null)
                {
                    format[0] = isBlob ? LowNibbleMask : Brainpool256CurveId;
                }
                StoreEntry entry = new StoreEntry();
                entry.Key = key;
                entry.Attributes = ByteArrayHelper._aVC(ExportPkcs8Default(key));
                store.AddEntry(entry);
                if (logger != null)
                {
                    logger._a9A("Successfully parsed ASCII input data as PPK.\r\n");
                }
                return;
            }
            catch (System.Exception ex)
            {
                if (logger != null)
                {
                    logger._a9A("Parsing input data as PPK failed: " + CngException._brA(ex) + "\r\n");
                }
                // An exception whose message equals DecodeErrorMessage stops all further attempts.
                // format[0] reports PPK, but no entry is added to the store.
                if (CngException._brA(ex).Equals(DecodeErrorMessage))
                {
                    if (format != null)
                    {
                        format[0] = isBlob ? LowNibbleMask : Brainpool256CurveId;
                    }
                    if (logger != null)
                    {
                        logger._a9A("Parsing PPK failed: " + DecodeErrorMessage + "\r\n");
                    }
                    return;
                }
            }
            try
            {
                KeyMaterial key = new KeyMaterial();
                // JWK import takes no password, and any exception it throws only leads on to the
                // OpenSSH attempt.
                ImportJwkKey(key, text);
                if (format != null)
                {
                    format[0] = isBlob ? CurveBrainpoolP192T1 : CurveBrainpoolP160T1;
                }
                StoreEntry entry = new StoreEntry();
                entry.Key = key;
                entry.Attributes = ByteArrayHelper._aVC(ExportPkcs8Default(key));
                store.AddEntry(entry);
                if (logger != null)
                {
                    logger._a9A("Successfully parsed ASCII input data as JWK.\r\n");
                }
                return;
            }
            catch (System.Exception ex)
            {
                if (logger != null)
                {
                    logger._a9A("Parsing input data as JWK failed: " + CngException._brA(ex) + "\r\n");
                }
            }
            try
            {
                // The whole text is one line unless it starts with "ssh-" and contains line
                // breaks. In that case CRLF and lone CR are first turned into LF, so mixed line
                // endings split the same way.
                string[] lines = new string[] { text };
                if (text.StartsWith("ssh-", System.StringComparison.Ordinal))
                {
                    if (text.Contains("\n") || text.Contains("\r"))
                    {
                        text = text.Replace("\r\n", "\n").Replace("\r", "\n");
                        lines = ByteArrayHelper._qic(text, "\n", true, false);
                    }
                }
                // Every line is imported as one key. If any line throws, the loop stops and falls
                // through to the next attempt, but the entries already added for earlier lines
                // stay in the store, and format[0] stays set.
                for (int i = 0; i < lines.Length; i++)
                {
                    text = lines[i];
                    KeyMaterial key = new KeyMaterial();
                    ImportSshPublicKey(key, text);
                    if (format != null)
                    {
                        format[0] = isBlob ? Secp256k1CurveId : CurveBrainpoolP224R1;
                    }
                    StoreEntry entry = new StoreEntry();
                    entry.Key = key;
                    entry.Attributes = ByteArrayHelper._aVC(ExportPkcs8Default(key));
                    // For a line such as "ssh-ed25519 AAAAC3Nz… comment", splitting at spaces
                    // gives parts[1] = "AAAAC3Nz…", and that field is kept as the public key body.
                    // A line with no space keeps no body.
                    string[] parts = ByteArrayHelper._qic(text, " ", true, false);
                    if (parts.Length >= 2)
                    {
                        entry.Key.SetPublicKeyBody(ByteArrayHelper._aVC(parts[1]));
                    }
                    store.AddEntry(entry);
                    if (logger != null)
                    {
                        logger._a9A("Successfully parsed ASCII input data as OpenSSH public key.\r\n");
                    }
                }
                return;
            }
            catch (System.Exception ex)
            {
                if (logger != null)
                {
                    logger._a9A("Parsing input data as OpenSSH public key failed: " + CngException._brA(ex) + "\r\n");
                }
            }
            // This is the last attempt: the bytes themselves are read as an SSH public key blob.
            // It uses data, which may already have been replaced by Base64-decoded bytes at the
            // check above.
            try
            {
                KeyMaterial key = new KeyMaterial();
                LoadSshPublicKey(key, data);
                if (format != null)
                {
                    format[0] = isBlob ? Secp256k1CurveId : CurveBrainpoolP224R1;
                }
                StoreEntry entry = new StoreEntry();
                entry.Key = key;
                entry.Attributes = ByteArrayHelper._aVC(ExportPkcs8Default(key));
                store.AddEntry(entry);
                if (logger != null)
                {
                    logger._a9A("Successfully parsed ASCII input data as SSH public key without header.\r\n");
                }
                return;
            }
            catch (System.Exception ex)
            {
                if (logger != null)
                {
                    logger._a9A("Parsing input data as SSH public key without header failed: " + CngException._brA(ex) + "\r\n");
                }
            }
            // No exception reaches the caller when every attempt fails. Callers have to tell
            // failure apart from the store contents and from isFile and format.
            if (logger != null)
            {
                logger._a9A("All attempts to parse the input data failed.\n");
            }
        }

        /// <summary>
        /// Checks if the input data is in Base64 encoding.
        /// </summary>
        /// <param name="data">Input data to be checked</param>
        /// <returns>True if the input data is in Base64. False otherwise.</returns>
        public static bool IsBase64String(string data)
        {
            int position = 0;
            int length = data.Length;
            char current = ' ';
            // The text is rejected if nothing is left after SkipWhitespace, so an empty string or
            // one made only of leading whitespace is never treated as Base64.
            position = SkipWhitespace(data, position);
            if (position >= length)
            {
                return false;
            }
            // count holds the number of Base64 alphabet characters plus any '=' padding
            // characters. Whitespace does not count toward it. URL-safe '-' and '_' fall through
            // to the reject branch.
            int count = 0;
            while (position < length)
            {
                current = data[position];
                if (current == '/' || current == '+' || (current >= '0' && current <= '9') || (current >= 'a' && current <= 'z') || (current >= 'A' && current <= 'Z'))
                {
                    position++;
                    count++;
                    continue;
                }
                // Runs of spaces, tabs, CR and LF inside the data are stepped over, so
                // line-wrapped Base64 such as PEM bodies without headers is still accepted.
                if (current == ' ' || current == '\t' || current == '\r' || current == '\n')
                {
                    while (position < length && (current == ' ' || current == '\t' || current == '\r' || current == '\n'))
                    {
                        position++;
                        if (position < length)
                        {
                            current = data[position];
                        }
                    }
                    continue;
                }
                // At most two '=' are taken, and then scanning stops. Anything after them other
                // than what SkipWhitespace passes over makes the check below fail, so "QQ==QUJD"
                // is rejected.
                if (current == '=')
                {
                    position++;
                    count++;
                    if (position < length && data[position] == '=')
                    {
                        position++;
                        count++;
                    }
                    break;
                }
                return false;
            }
            position = SkipWhitespace(data, position);
            // The total has to be a positive multiple of 4. "QUJD" and "QQ==" both give 4 and are
            // accepted, while "QUI" gives 3 and is rejected.
            return position >= length && count > 0 && count % 4 == 0;
        }

        /// <summary>
        /// Gets the string format description of the input format.
        /// </summary>
        /// <param name="type">Input format number</param>
        /// <returns>String representation of the input format number.</returns>
        public static string GetFormatName(int type)
        {
            // Most formats own two codes, one for inline data and one for data read from a file,
            // matching the pairs written by ImportInput: 7 and 6 are PEM, 3 and 2 are PFX. The
            // named constants are matched as they are declared.
            switch (type)
            {
                case 0:
                    {
                        return "User";
                    }

                case 1:
                    {
                        return "Machine";
                    }

                case 2:
                case 3:
                    {
                        return "PFX";
                    }

                case 4:
                case 5:
                    {
                        return "JKS";
                    }

                case 6:
                case 7:
                    {
                        return "PEM";
                    }

                case 8:
                case 9:
                    {
                        return "Public Key";
                    }

                case CurveBrainpoolP160R1:
                case BitLengthOffset:
                    {
                        return "P7B";
                    }

                case Secp256k1CurveId:
                case CurveBrainpoolP224R1:
                    {
                        return "SSH Public Key";
                    }

                case Brainpool256CurveId:
                case LowNibbleMask:
                    {
                        return "PPK";
                    }

                case AesBlockSize:
                case Brainpool512CurveId:
                    {
                        return "XML";
                    }

                case CurveBrainpoolP160T1:
                case CurveBrainpoolP192T1:
                    {
                        return "JWK";
                    }

                case BcfksText:
                case BcfksBinary:
                    {
                        return "BCFKS";
                    }

                // 99 is the only code that maps to "Auto". Any value not listed, including a
                // negative one, gives "Unknown" rather than an exception.
                case 99:
                    {
                        return "Auto";
                    }

                default:
                    {
                        return "Unknown";
                    }
            }
        }

        /// <summary>
        /// Splits the input data containing a concatenation of certificates in PEM
        /// format into a list of certificates.
        /// </summary>
        /// <param name="data">PEM certificates data to be split</param>
        /// <returns>Array of string representations of the PEM certificates.</returns>
        public static string[] SplitCertificates(string data)
        {
            TextList result = new TextList();
            int start = 0;
            int index = 0;
            // The loop finds each marker. A piece ends where the next marker begins, and the
            // marker itself is moved into the next piece.
            while (true)
            {
                index = data.IndexOf("-----BEGIN CERTIFICATE-----", index, System.StringComparison.Ordinal);
                // A marker at the current start, which happens at position 0 of data, adds nothing
                // and only moves the search forward. Text that comes before the first marker
                // becomes its own element.
                if (index > start)
                {
                    result.AddText(ByteArrayHelper._YRc(data, start, index));
                    start = index;
                }
                else if (index < 0)
                {
                    // When no further marker is found, the rest of the data from start is added.
                    // For "XX" + M + "A" + M + "B", where M is the marker, the result is "XX",
                    // M+"A" and M+"B". Input with no marker, or an empty string, gives a single
                    // element.
                    result.AddText(ByteArrayHelper._40C(data, start));
                    break;
                }
                // Searching again from index + 1 keeps the same marker from being found twice, and
                // the loop moves past it.
                index = index + 1;
            }
            return result.ToArray();
        }

        /// <summary>
        /// Retrieves the content located at the http/https URI.
        /// </summary>
        /// <param name="uri">Full URI location string in http or https</param>
        /// <param name="reqHeaders">Any HTTP request headers to be included, if any</param>
        /// <param name="reqBody">Request body content.</param>
        /// <returns>The response content stream as a byte array. Empty if there was an error or if
        /// the content could not be retrieved.</returns>
        private static byte[] FetchUrl(string uri, FileSystem.ObjectList reqHeaders, byte[] reqBody)
        {
            System.Net.HttpWebRequest request = null;
            System.Net.HttpWebResponse response = null;
            System.IO.MemoryStream content = new System.IO.MemoryStream();
            try
            {
                request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(uri);
                // A null body selects GET and a non-null body selects POST. Redirects are followed
                // automatically.
                request.Method = reqBody == null ? "GET" : "POST";
                request.AllowAutoRedirect = true;
                if (reqHeaders != null)
                {
                    // reqHeaders is read as a flat list of alternating name and value entries, so
                    // it is stepped through two at a time.
                    for (int i = 0; i < reqHeaders._8Ob(); i += 2)
                    {
                        // Content-Type goes to the ContentType property because HttpWebRequest
                        // does not allow that header to be added through its Headers collection.
                        if (ByteArrayHelper._84b((string)reqHeaders._T9(i), "Content-Type"))
                        {
                            request.ContentType = (string)reqHeaders._T9(i + 1);
                        }
                        else
                        {
                            request.Headers.Add((string)reqHeaders._T9(i), (string)reqHeaders._T9(i + 1));
                        }
                    }
                }

                if (reqBody != null)
                {
                    request.GetRequestStream().Write(reqBody, 0, reqBody.Length);
                }

                response = (System.Net.HttpWebResponse)request.GetResponse();
                // Only a 200 response has its body read. Any other status leaves content empty.
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    System.IO.Stream stream = response.GetResponseStream();
                    byte[] buffer = new byte[4096];
                    int read = stream.Read(buffer, 0, buffer.Length);
                    // The body is copied in 4096-byte chunks until Read returns 0, so responses of
                    // any length are collected in full.
                    while (read > 0)
                    {
                        content.Write(buffer, 0, read);
                        read = stream.Read(buffer, 0, buffer.Length);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Any exception from creating the request, writing, receiving or reading is
                // caught, and content keeps whatever had been written by then. The response is
                // closed in all cases, and the method never returns null.
                if (response != null)
                {
                    response.Close();
                }
            }
            return content.ToArray();
        }

        /// <summary>
        /// A convenient wrapper method to VerifyChainWithFlags that verifies
        /// the chain without revocation checks.
        /// </summary>
        /// <param name="cert">Cert to verify.</param>
        /// <param name="caCerts">List of chain certificates in PEM.</param>
        /// <param name="trustedCerts">Trusted certificates in PEM.</param>
        /// <param name="usage">Usage passed to the chain validation.</param>
        /// <param name="options">Bitmask options for the chain validation.</param>
        /// <param name="name">Server name.</param>
        /// <param name="sigAlg">Signature algorithm.</param>
        /// <param name="errors">Error message output.</param>
        /// <param name="msg">Message.</param>
        /// <returns>Result.</returns>
        public static uint VerifyChain(CertificateManager cert, FileSystem.ObjectList caCerts, string trustedCerts, string usage, int options, string name, string sigAlg, string[] errors, string[] msg)
        {
            // Passing 0 as the flags clears every revocation bit that VerifyChainCore tests, so no
            // CRL is consulted.
            return VerifyChainWithFlags(cert, caCerts, trustedCerts, usage, options, name, sigAlg, errors, msg, 0);
        }

        /// <summary>
        /// A convenient wrapper method to VerifyChainCore that searches the
        /// machine store and checks the certificates at the current time.
        /// </summary>
        /// <param name="cert">Cert to verify.</param>
        /// <param name="caCerts">List of chain certificates in PEM.</param>
        /// <param name="trustedCerts">Trusted certificates in PEM.</param>
        /// <param name="usage">Usage passed to the chain validation.</param>
        /// <param name="options">Bitmask options for the chain validation.</param>
        /// <param name="name">Server name.</param>
        /// <param name="sigAlg">Signature algorithm.</param>
        /// <param name="errors">Error message output.</param>
        /// <param name="msg">Message.</param>
        /// <param name="flags">Bitmask flags to enable/disable checks.</param>
        /// <returns>Result</returns>
        public static uint VerifyChainWithFlags(CertificateManager cert, FileSystem.ObjectList caCerts, string trustedCerts, string usage, int options, string name, string sigAlg, string[] errors, string[] msg, int flags)
        {
            // The empty rootKeyOids means the last CA certificate is never left out.
            // searchMachineStore is true, and an empty validationTime is passed to
            // CheckValidityAt, ValidateWithTimeAndOptions and the revocation checks.
            return VerifyChainCore(cert, caCerts, trustedCerts, "", usage, options, name, sigAlg, errors, msg, flags, true, "");
        }

        /// <summary>
        /// Verify a cert chain using Certificate store and CRL.
        /// </summary>
        /// <param name="cert">Cert to verify.</param>
        /// <param name="caCerts">List of chain certificates in PEM.</param>
        /// <param name="trustedCerts">Trusted certificates in PEM.</param>
        /// <param name="rootKeyOids">Comma separated public key OIDs for which the last chain certificate is left out.</param>
        /// <param name="usage">Usage passed to the chain validation.</param>
        /// <param name="options">Bitmask options for the chain validation.</param>
        /// <param name="name">Server name.</param>
        /// <param name="sigAlg">Signature algorithm.</param>
        /// <param name="errors">Error message output.</param>
        /// <param name="msg">Message.</param>
        /// <param name="flags">Bitmask flags to enable/disable revocation checks.</param>
        /// <param name="searchMachineStore">Whether the machine certificate store is searched.</param>
        /// <param name="validationTime">Time at which the certificates are checked.</param>
        /// <returns>Result</returns>
        public static uint VerifyChainCore(CertificateManager cert, FileSystem.ObjectList caCerts, string trustedCerts, string rootKeyOids, string usage, int options, string name, string sigAlg, string[] errors, string[] msg, int flags, bool searchMachineStore, string validationTime)
        {
            // result starts as ChainStatus._F8 and msg[0] as "OK". Each later check runs only
            // while result still has that value, or overrides it. msg must have at least one
            // element, and errors needs one as well if an exception occurs.
            uint result = ChainStatus._F8;
            msg[0] = "OK";
            // Option bit 1 skips the validity-period check. Any other option bits are passed on
            // unchanged to ValidateWithTimeAndOptions.
            if ((options & 1) == 0 && cert.CheckValidityAt(validationTime) != 0)
            {
                msg[0] = "A required certificate is not within its validity period.";
                result = ChainStatus._RYC;
            }
            string chainText = "";
            bool skipRoot = false;
            // If the last CA certificate's public key OID matches any entry in the comma-separated
            // rootKeyOids, that certificate is left out of chainText. For example, rootKeyOids
            // "1.2.840.10045.2.1" leaves out a final EC certificate.
            if (caCerts.Count > 0 && !ByteArrayHelper._fwA(rootKeyOids))
            {
                string[] oids = ByteArrayHelper._BXc(rootKeyOids, ",");
                CertificateManager root = new CertificateManager(9, (string)caCerts[caCerts.Count - 1], "", "*");
                for (int i = 0; i < oids.Length; i++)
                {
                    if (root.GetPublicKeyOid().Equals(oids[i]))
                    {
                        skipRoot = true;
                        break;
                    }
                }
            }
            // The CA PEM texts are joined with CRLF. The single & still stops the loop only at the
            // last index, and only when skipRoot is true.
            for (int i = 0; i < caCerts.Count; i++)
            {
                if (i == caCerts.Count - 1 & skipRoot)
                {
                    break;
                }
                if (chainText.Length > 0)
                {
                    chainText += "\r\n";
                }
                chainText += (string)caCerts[i];
            }
            try
            {
                CertificateLookup lookup = new CertificateLookup();
                lookup.SetSearchMachineStore(searchMachineStore);
                CertificateManager chain = cert;
                // With zero or one CA certificate, chain stays the leaf certificate itself and
                // chainText is not used for validation.
                if (caCerts.Count > 1 && chainText.Length > 0)
                {
                    chain = new CertificateManager(9, chainText, "", cert.GetIssuerDistinguishedName());
                }
                if (result == ChainStatus._F8)
                {
                    // Trusted certificates are split with SplitCertificates, and each piece is
                    // loaded into its own CertificateManager, which is added to the lookup's
                    // trusted list.
                    if (!ByteArrayHelper._fwA(trustedCerts))
                    {
                        string[] trusted = SplitCertificates(trustedCerts);
                        FileSystem.ObjectList trustedList = new FileSystem.ObjectList();
                        for (int i = 0; i < trusted.Length; i++)
                        {
                            CertificateManager trustedCert = new CertificateManager(7, trusted[i], "", "*");
                            trustedList.Add(trustedCert);
                        }
                        lookup.SetTrustedCertificates(trustedList);
                    }
                    // A non-zero result from validation marks the root as untrusted. The
                    // revocation checks below still run, and their CngException can replace this
                    // status and its message.
                    if (lookup.ValidateWithTimeAndOptions(chain, usage, options, validationTime) != 0)
                    {
                        result = ChainStatus._HZb;
                        msg[0] = "A certification chain processed correctly but terminated in a root certificate not trusted by the trust provider.";
                    }
                    try
                    {
                        // Flag bits 4 and 8 call the CheckRevocation overload that takes the whole
                        // chain; bit 8 makes it strict. Bits 1 and 2 call the per-certificate
                        // overload; bit 2 makes only the leaf check strict. With flags 3, the
                        // leaf's CRL must be checked, and the CA certificates from index 1 onward
                        // are checked non-strictly.
                        if ((flags & 4) != 0 || (flags & 8) != 0)
                        {
                            bool strict = (flags & 8) != 0;
                            CheckRevocation(cert, chain, caCerts, trustedCerts, strict, validationTime);
                        }
                        if ((flags & 1) != 0 || (flags & 2) != 0)
                        {
                            bool strict = (flags & 2) != 0;
                            CheckRevocation(cert, 0, chain, caCerts, trustedCerts, strict, validationTime);
                            // Index 0 of caCerts and index 0 of the trusted list are not given
                            // their own CRL check here. Every call after the leaf passes false, so
                            // for those certificates a missing CRL only gives false, while a
                            // revocation still throws.
                            for (int i = 1; i < caCerts.Count; i++)
                            {
                                CheckRevocation(new CertificateManager(9, (string)caCerts[i], "", "*"), i, chain, caCerts, trustedCerts, false, validationTime);
                            }
                            if (!ByteArrayHelper._fwA(trustedCerts))
                            {
                                string[] trusted = SplitCertificates(trustedCerts);
                                for (int i = 1; i < trusted.Length; i++)
                                {
                                    CheckRevocation(new CertificateManager(9, trusted[i], "", "*"), i, chain, caCerts, trustedCerts, false, validationTime);
                                }
                            }
                        }
                    }
                    catch (CngException ex)
                    {
                        // A revocation failure keeps the exception's own code and message as the
                        // chain result.
                        result = (uint)ex._iTB();
                        msg[0] = ex._Lpb();
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any other failure, including exceptions while loading certificates, sets
                // errors[0] and result 275, and skips the revocation checks.
                errors[0] = "Error verifying certificate chain: " + CngException._brA(ex);
                result = 275u;
            }
            // The name is checked only when every earlier step passed. It fails with 275 when it
            // matches neither the issuer distinguished name, compared with _kKB, nor the subject
            // alternative name text, compared with _MAd.
            if (result == ChainStatus._F8 && !ByteArrayHelper._fwA(name) && !ChainStatus._kKB(cert.GetIssuerDistinguishedName(), name) && !ChainStatus._MAd(cert.GetSubjectAltNameText(), name))
            {
                result = 275u;
                msg[0] = "Server name does not match server certificate";
            }
            // This check runs whatever the earlier result was, and returning 280 here replaces
            // that result. The algorithm name comes from GetPublicKeyHash and is trimmed before
            // the comparisons.
            if (!ByteArrayHelper._fwA(sigAlg) && cert != null && cert.GetPublicKeyHash() != null)
            {
                string algorithm = cert.GetPublicKeyHash().Trim();
                bool supported = true;
                // Each recognized name is turned into a lower-case hash and key pair for
                // MatchesAlgorithm. With sigAlg "sha256-rsa" and algorithm RSA_SHA1RSA,
                // MatchesAlgorithm("sha256-rsa", "sha1", "rsa") returns false, and the result is
                // 280.
                if (ByteArrayHelper._84b(algorithm, "sha1RSA"))
                {
                    supported = MatchesAlgorithm(sigAlg, "sha1", "rsa");
                }
                else if (ByteArrayHelper._84b(algorithm, "DATA_STRUCTURE"))
                {
                    supported = MatchesAlgorithm(sigAlg, "sha1", "dsa");
                }
                else if (ByteArrayHelper._84b(algorithm, "dsa-with-sha256"))
                {
                    supported = MatchesAlgorithm(sigAlg, "sha256", "dsa");
                }
                else if (ByteArrayHelper._84b(algorithm, "RSA_MD5"))
                {
                    supported = MatchesAlgorithm(sigAlg, "md5", "rsa");
                }
                else if (ByteArrayHelper._84b(algorithm, "RSA_MD5RSA"))
                {
                    supported = MatchesAlgorithm(sigAlg, "md5", "rsa");
                }
                else if (ByteArrayHelper._84b(algorithm, "RSA_SHA1RSA"))
                {
                    supported = MatchesAlgorithm(sigAlg, "sha1", "rsa");
                }
                else if (ByteArrayHelper._84b(algorithm, "RSA_SHA256RSA"))
                {
                    supported = MatchesAlgorithm(sigAlg, "sha256", "rsa");
                }
                else if (ByteArrayHelper._84b(algorithm, "RSA_SHA384RSA"))
                {
                    supported = MatchesAlgorithm(sigAlg, "sha384", "rsa");
                }
                else if (ByteArrayHelper._84b(algorithm, "RSA_SHA512RSA"))
                {
                    supported = MatchesAlgorithm(sigAlg, "sha512", "rsa");
                }
                else if (ByteArrayHelper._84b(algorithm, "RSA_SHA224RSA"))
                {
                    supported = MatchesAlgorithm(sigAlg, "sha224", "rsa");
                }
                else if (ByteArrayHelper._84b(algorithm, "ECDSA_SHA1"))
                {
                    supported = MatchesAlgorithm(sigAlg, "sha1", "ecdsa");
                }
                else if (ByteArrayHelper._84b(algorithm, "ECDSA_SHA224"))
                {
                    supported = MatchesAlgorithm(sigAlg, "sha224", "ecdsa");
                }
                else if (ByteArrayHelper._84b(algorithm, "ECDSA_SHA256"))
                {
                    supported = MatchesAlgorithm(sigAlg, "sha256", "ecdsa");
                }
                else if (ByteArrayHelper._84b(algorithm, "ECDSA_SHA384"))
                {
                    supported = MatchesAlgorithm(sigAlg, "sha384", "ecdsa");
                }
                else if (ByteArrayHelper._84b(algorithm, "ECDSA_SHA512"))
                {
                    supported = MatchesAlgorithm(sigAlg, "sha512", "ecdsa");
                }
                else
                {
                    // A name outside this list gives 280 even when sigAlg is "all-all".
                    msg[0] = "Unrecognized server certificate signature algorithm (" + algorithm + ").";
                    return 280u;
                }
                if (!supported)
                {
                    msg[0] = "Unsupported certificate signature algorithm (" + algorithm + "). Supported signature algorithms: " + sigAlg;
                    return 280u;
                }
            }
            return result;
        }

        /// <summary>
        /// Verifies a cert of the chain against the CRL of its distribution
        /// points. This is not done as part of the verify cert chain above
        /// because the entire chain is needed in some cases.
        /// </summary>
        /// <param name="cert">Cert to verify.</param>
        /// <param name="depth">Position of the cert in the chain.</param>
        /// <param name="chain">Chain.</param>
        /// <param name="caCerts">List of chain certificates in PEM.</param>
        /// <param name="trustedCerts">Trusted certificates in PEM.</param>
        /// <param name="errexcept">Throw if the CRL cannot be checked.</param>
        /// <param name="validationTime">Time at which the revocation is checked.</param>
        /// <returns>Result.</returns>
        public static bool CheckRevocation(CertificateManager cert, int depth, CertificateManager chain, FileSystem.ObjectList caCerts, string trustedCerts, bool errexcept, string validationTime)
        {
            FileSystem.ObjectList distributionPoints = cert.GetCrlDistributionPoints();
            // A certificate with no distribution points throws 280 in strict mode and otherwise
            // returns false.
            if (distributionPoints.Count == 0)
            {
                if (errexcept)
                {
                    throw new CngException(280, "CRL check failed: CRL is not supported by the certificate.");
                }
                return false;
            }
            for (int i = 0; i < distributionPoints.Count; i++)
            {
                string url = ((string)distributionPoints[i]).Trim();
                if (url.StartsWith("http://", System.StringComparison.Ordinal) || url.StartsWith("https://", System.StringComparison.Ordinal))
                {
                    KeyInfoParser crl = new KeyInfoParser();
                    byte[] response = FetchUrl(url, null, null);
                    // FetchUrl returns an empty array when the download fails or the status is not
                    // 200, so the null test is only defensive. Strict mode throws 280, and
                    // otherwise the method returns false.
                    if (response == null || response.Length == 0)
                    {
                        if (errexcept)
                        {
                            throw new CngException(280, "Failed to get a valid response from the CRL server: " + url);
                        }
                        return false;
                    }
                    crl.Parse(response);
                    CertificateManager issuer = null;
                    byte[] serial;
                    // With more than one CA certificate, the chain is searched from depth onward
                    // for an item whose normalized issuer name equals the CRL's Subject. The CRL
                    // issuer is then rebuilt from that item's raw data.
                    if (caCerts.Count > 1)
                    {
                        CertificateManager[] chainItems = chain.GetChain();
                        for (int j = depth; j < chainItems.Length; j++)
                        {
                            CertificateManager item = chainItems[j];
                            string issuerName = NormalizeDistinguishedName(item.GetIssuerDistinguishedName());
                            if (crl.Subject.Equals(issuerName))
                            {
                                issuer = new CertificateManager(7, item.GetRawData(), "", "*");
                                break;
                            }
                        }
                    }
                    // If the chain gave no match, or has one CA certificate or none, the trusted
                    // certificates are compared by their normalized issuer names.
                    if (issuer == null && !ByteArrayHelper._fwA(trustedCerts))
                    {
                        string[] trusted = SplitCertificates(trustedCerts);
                        for (int j = 0; j < trusted.Length; j++)
                        {
                            CertificateManager trustedCert = new CertificateManager(7, trusted[j], "", "*");
                            string trustedName = NormalizeDistinguishedName(trustedCert.GetIssuerDistinguishedName());
                            if (crl.Subject.Equals(trustedName))
                            {
                                issuer = trustedCert;
                                break;
                            }
                        }
                    }
                    if (issuer == null)
                    {
                        if (errexcept)
                        {
                            throw new CngException(280, "CRL check failed: the issuer certificate of the CRL was not found: " + url);
                        }
                        return false;
                    }
                    // A CRL signature that does not verify against the issuer found always throws
                    // 280, even when errexcept is false.
                    if (!VerifySignatureData(crl.MacValue, crl.EncodedKey, crl.KeyAlgorithmOid, issuer))
                    {
                        throw new CngException(280, "Server CRL cert signature mismatched.");
                    }
                    if (crl.CertificateData.Count != 0)
                    {
                        // The value compared against each listed CRL entry is _GDc of
                        // GetSignatureAlgorithm. It is computed only when the CRL lists at least
                        // one entry.
                        serial = ByteArrayHelper._GDc(cert.GetSignatureAlgorithm());
                        for (int j = 0; j < crl.CertificateData.Count; j++)
                        {
                            if (AreEncodedEqual((byte[])crl.CertificateData[j], serial))
                            {
                                // A matching entry counts as revoked unless a validationTime is
                                // given and the revocation date, parsed as yyyyMMddHHmmss, is
                                // later than that time. In that case the method returns true at
                                // once, without checking the remaining distribution points.
                                if (!ByteArrayHelper._fwA(validationTime))
                                {
                                    System.DateTime checkTime = TimeValue._8B(validationTime);
                                    if (TimeValue._Mz((string)crl.CertificateNames[j], new string[] { "yyyyMMddHHmmss" }, true).CompareTo(checkTime) > 0)
                                    {
                                        return true;
                                    }
                                }
                                // A revocation throws 280 whatever errexcept is, so the caller
                                // always sees revoked certificates.
                                throw new CngException(280, "The certificate was revoked. The revocation date is: " + crl.CertificateNames[j]?.ToString());
                            }
                        }
                    }
                }
            }
            // true is returned only after every HTTP distribution point was fetched, verified and
            // found not to list the certificate.
            return true;
        }

        /// <summary>
        /// Check if the signature based on the signature algorithm indicates that one
        /// of the algorithms supported by the software is used to generate the digital
        /// signature of the certificate to be verified here.
        /// </summary>
        /// <param name="sigAlg">Signature algorithm.</param>
        /// <param name="hash">Hash algorithm of the certificate signature.</param>
        /// <param name="keyType">Key algorithm of the certificate signature.</param>
        /// <returns>true if sigAlg is one of the supported ones.</returns>
        private static bool MatchesAlgorithm(string sigAlg, string hash, string keyType)
        {
            // sigAlg is a comma-separated list of hash-key pairs such as "sha256-rsa,all-ecdsa".
            // Entries that do not split into exactly two parts are ignored.
            string[] algorithms = ByteArrayHelper._qic(sigAlg, ",", true, true);
            bool hashMatched = false;
            bool keyMatched = false;
            for (int i = 0; i < algorithms.Length; i++)
            {
                string[] parts = ByteArrayHelper._qic(algorithms[i], "-", true, true);
                if (parts.Length == 2)
                {
                    string hashName = parts[0].Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture);
                    string keyName = parts[1].Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture);
                    // Each side is matched against the literal names here or the wildcard "all".
                    // Names are compared after trimming and lower-casing with the invariant
                    // culture, so "SHA256-RSA" matches as well.
                    if (!hashMatched)
                    {
                        if (hashName.Equals("none") && hashName.Equals(hash))
                        {
                            hashMatched = true;
                        }
                        else if (hashName.Equals("md5") && hashName.Equals(hash))
                        {
                            hashMatched = true;
                        }
                        else if (hashName.Equals("sha1") && hashName.Equals(hash))
                        {
                            hashMatched = true;
                        }
                        else if (hashName.Equals("sha224") && hashName.Equals(hash))
                        {
                            hashMatched = true;
                        }
                        else if (hashName.Equals("sha256") && hashName.Equals(hash))
                        {
                            hashMatched = true;
                        }
                        else if (hashName.Equals("sha384") && hashName.Equals(hash))
                        {
                            hashMatched = true;
                        }
                        else if (hashName.Equals("sha512") && hashName.Equals(hash))
                        {
                            hashMatched = true;
                        }
                        else if (hashName.Equals("all"))
                        {
                            hashMatched = true;
                        }
                    }
                    // Hash and key are matched independently and across different entries. With
                    // sigAlg "sha256-rsa,sha1-ecdsa", hash sha1 and key rsa both match: the hash
                    // from the second entry and the key from the first. So a combination that is
                    // not listed as a pair can still be accepted.
                    if (!keyMatched)
                    {
                        if (keyName.Equals("anonymous") && keyName.Equals(keyType))
                        {
                            keyMatched = true;
                        }
                        else if (keyName.Equals("rsa") && keyName.Equals(keyType))
                        {
                            keyMatched = true;
                        }
                        else if (keyName.Equals("dsa") && keyName.Equals(keyType))
                        {
                            keyMatched = true;
                        }
                        else if (keyName.Equals("ecdsa") && keyName.Equals(keyType))
                        {
                            keyMatched = true;
                        }
                        else if (keyName.Equals("all"))
                        {
                            keyMatched = true;
                        }
                    }
                    // Scanning stops once both sides have matched. An empty list, or one without a
                    // valid two-part entry, returns false.
                    if (hashMatched & keyMatched)
                    {
                        break;
                    }
                }
            }
            return hashMatched & keyMatched;
        }
    }
}
