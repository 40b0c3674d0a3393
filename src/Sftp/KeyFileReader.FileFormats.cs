using System;
using System.Collections;

namespace Sftp
{
    internal partial class KeyFileReader
    {
        public static bool ParsePemBlocks(string text, Runtime2.ObjectList tags,
            Runtime2.ObjectList headerList, Runtime2.ObjectList contents)
        {
            int pos = 0;
            int len = text.Length;
            string[] line = {""};
            string state = "";
            string appended = "";
            System.Collections.Hashtable headers = null;
            byte[] binaryData = null;
            int subState = 0;
            string endMarker = null;
            LogBuilder collectedRawData = null;

            while (pos < len)
            {
                switch (subState)
                {
                    case 0:
                        state = "";
                        appended = "";
                        pos = SkipWhitespace(text, pos);
                        pos = ReadLine(text, pos, line);
                        line[0] = line[0].Trim();
                        if (line[0].StartsWith("----", StringComparison.Ordinal)
                            && line[0].EndsWith("----", StringComparison.Ordinal))
                        {
                            if (pos == text.Length)
                            {
                                pos = 0;
                                subState = MaxRetries;
                                break;
                            }

                            subState = 1;
                            goto case 1;
                        }

                        break;
                    case 1:
                    {
                        string t = line[0];
                        int i;
                        for (i = 0; i < t.Length && t[i] == '-'; ++i)
                            appended += t[i];
                        if ((appended.Length == 4
                             || appended.Length == 5)
                            && t.EndsWith(appended, StringComparison.Ordinal))
                        {
                            t = ByteUtil.Substring(t, appended.Length,
                                t.Length - appended.Length).Trim();
                            if (t.StartsWith("BEGIN ",
                                    StringComparison.Ordinal))
                            {
                                state = ByteUtil.Substring(t,
                                    "BEGIN ".Length).Trim();
                                subState = 2;
                                break;
                            }
                        }

                        endMarker = "Invalid begin: " + t;
                        break;
                    }
                    case 2:
                        ReadLine(text, pos, line);
                        line[0] = line[0].Trim();
                        collectedRawData = new LogBuilder();
                        headers = null;
                        if (IsBase64Line(line[0]))
                        {
                            subState = 4;
                        }
                        else if (line[0].Contains(":"))
                        {
                            subState = 3;
                        }
                        else
                        {
                            // not a valid header
                            endMarker = "Invalid PEM line: "
                                        + line[0];
                        }

                        break;
                    case 3:
                    {
                        pos = ReadLine(text, pos, line);
                        line[0] = line[0].Trim();
                        if (line[0].Length > 0)
                        {
                            if (!collectedRawData.EndsWith("\\") && IsBase64Line(line[0]))
                            {
                                headers = ParseHeaders(collectedRawData.GetText());
                                collectedRawData.SetText(line[0]);
                                subState = 4;
                            }
                            else
                            {
                                if (collectedRawData.GetLength() > 0)
                                {
                                    collectedRawData.Append("\r\n");
                                }

                                collectedRawData.Append(line[0]);
                            }
                        }
                        else
                        {
                            headers = ParseHeaders(collectedRawData.GetText());
                            collectedRawData.Clear();
                            subState = 4;
                        }

                        break;
                    }
                    case 4:
                        pos = ReadLine(text, pos, line);
                        line[0] = line[0].Trim();
                        if (IsBase64Line(line[0]))
                        {
                            collectedRawData.Append(line[0]);
                            break;
                        }

                        binaryData = ByteUtil.FromBase64(collectedRawData.ToString());
                        subState = 5;
                        goto case 5;
                    case 5:
                    {
                        string t = line[0];
                        if (t.StartsWith(appended,
                                StringComparison.Ordinal)
                            && t.EndsWith(appended,
                                StringComparison.Ordinal))
                        {
                            t = ByteUtil.Substring(t, appended.Length,
                                t.Length - appended.Length).Trim();
                            if (t.Equals("END " + state))
                            {
                                tags.Add(state);
                                headerList.Add(headers);
                                contents.Add(binaryData);
                                subState = 0;
                                break;
                            }
                        }

                        endMarker = "Invalid end: " + t;
                        break;
                    }
                    case MaxRetries:
                        text = ExtractPemBody(text);
                        pos = 0;
                        len = text.Length;
                        subState = 0;
                        break;
                    default:
                        break;
                }

                if (endMarker != null)
                {
                    break;
                }
            }

            return tags.Count > 0;
        }

        public static byte[] ExtractPemBlock(string text, string tag)
        {
            if (text.Contains("BEGIN " + tag) && text.Contains("END " + tag))
            {
                Runtime2.ObjectList tags = new Runtime2.ObjectList();
                Runtime2.ObjectList ahashs = new Runtime2.ObjectList();
                Runtime2.ObjectList bytess = new Runtime2.ObjectList();
                if (!ParsePemBlocks(text, tags, ahashs, bytess))
                {
                    return null;
                }

                for (int i = 0; i < tags.Count; ++i)
                {
                    if (tag.Equals(tags[i]))
                    {
                        return (byte[])bytess[i];
                    }
                }
            }

            return null;
        }

        public static bool ParsePuttyKeyFile(string text, System.Collections.Hashtable fields,
            System.Collections.Hashtable keyData)
        {
            int pos = 0;
            int len = text.Length;
            string[] line = {""};
            while (pos < len)
            {
                pos = ReadLine(text, pos, line);
                line[0] = line[0].Trim();
                if (line[0].Contains(":"))
                {
                    int delim = line[0].IndexOf(":",
                        StringComparison.Ordinal);
                    string key = ByteUtil.Substring(line[0], 0, delim).Trim();
                    string value = ByteUtil.Substring(line[0],
                        delim + 1).Trim();
                    DictionaryHelper.SyncedSet(fields, key, value);
                    if (key.Equals("Public-Lines"))
                    {
                        int lines = int.Parse(value);
                        System.String encodedKey = "";
                        for (int i = 0; i < lines; ++i)
                        {
                            pos = ReadLine(text, pos, line);
                            line[0] = line[0].Trim();
                            encodedKey += line[0];
                        }

                        DictionaryHelper.SyncedSet(keyData, "Public", encodedKey);
                    }

                    if (key.Equals("Private-Lines"))
                    {
                        int lines = int.Parse(value);
                        System.String encodedKey = "";
                        for (int i = 0; i < lines; ++i)
                        {
                            pos = ReadLine(text, pos, line);
                            line[0] = line[0].Trim();
                            encodedKey += line[0];
                        }

                        DictionaryHelper.SyncedSet(keyData, "Private", encodedKey);
                    }
                }
            }

            if (fields.ContainsKey("PuTTY-User-Key-File-3"))
            {
                // PPKv3
                if (!(fields.ContainsKey("Encryption")
                      && fields.ContainsKey("Comment")
                      && fields.ContainsKey("Public-Lines")
                      && fields.ContainsKey("Private-Lines")
                      && fields.ContainsKey("Private-MAC")))
                {
                    return false;
                }

                string keyType = (string)DictionaryHelper.SyncedGet(fields,
                    "PuTTY-User-Key-File-3");
                if (!keyType.Equals(RsaKeyType)
                    && !keyType.Equals("ssh-dsa")
                    && !keyType.Equals(DsaKeyType)
                    && !keyType.Equals(Ed25519KeyType)
                    && !keyType.Equals(Ed448KeyType)
                    && !keyType.Equals(EcdsaP256KeyType)
                    && !keyType.Equals(EcdsaP384KeyType)
                    && !keyType.Equals(EcdsaP521KeyType))
                {
                    return false;
                }

                string encType = (string)(DictionaryHelper.SyncedGet(fields, "Encryption"));
                if (encType.Equals("aes256-cbc"))
                {
                    return fields.ContainsKey("Key-Derivation")
                           && fields.ContainsKey("Argon2-Memory")
                           && fields.ContainsKey("Argon2-Passes")
                           && fields.ContainsKey("Argon2-Parallelism")
                           && fields.ContainsKey("Argon2-Salt");
                }

                if (encType.Equals("none"))
                {
                    return true;
                }
            }
            else if (fields.ContainsKey("PuTTY-User-Key-File-1")
                     || fields.ContainsKey("PuTTY-User-Key-File-2"))
            {
                // PPKv1 or PPKv2
                if (!(fields.ContainsKey("Encryption")
                      && fields.ContainsKey("Comment")
                      && fields.ContainsKey("Public-Lines")
                      && fields.ContainsKey("Private-Lines")
                      && fields.ContainsKey("Private-MAC")))
                {
                    return false;
                }

                string keyType = fields.ContainsKey("PuTTY-User-Key-File-1")
                    ? (string)DictionaryHelper.SyncedGet(fields, "PuTTY-User-Key-File-1")
                    : (string)DictionaryHelper.SyncedGet(fields, "PuTTY-User-Key-File-2");
                if (!keyType.Equals(RsaKeyType)
                    && !keyType.Equals("ssh-dsa")
                    && !keyType.Equals(DsaKeyType)
                    && !keyType.Equals(Ed25519KeyType)
                    && !keyType.Equals(Ed448KeyType)
                    && !keyType.Equals(EcdsaP256KeyType)
                    && !keyType.Equals(EcdsaP384KeyType)
                    && !keyType.Equals(EcdsaP521KeyType))
                {
                    return false;
                }

                string encType = (string)DictionaryHelper.SyncedGet(fields, "Encryption");
                if (encType.Equals("aes256-cbc")
                    || encType.Equals("none"))
                {
                    return true;
                }
            }

            return false;
        }

        public static void ParseKeyData(CertificateCollection store, byte[] data,
            string password)
        {
            ParseKeyDataWithLog(store, data, password, null, null, null);
        }

        public static void ParseKeyDataWithLog(CertificateCollection store, byte[] data,
            string password, LogBuilder log, bool[] isKeyFile, int[] fileType)
        {
            store.Reset();
            // Assume that it is not a key file unless specified otherwise.
            bool reportFileType = true;

            if (isKeyFile != null)
            {
                isKeyFile[0] = false;
            }

            if (fileType != null)
            {
                fileType[0] = 0;
            }

            if (data.Length < 1024 && ByteUtil.IsText(data))
            {
                string s = ByteUtil.GetString(data);
                if (new Runtime2.LocalFileInfo(s).Exists())
                {
                    if (log != null)
                    {
                        log.Append(
                            "Input data is in file format.\r\n");
                    }

                    data = ReadAllBytes(s);
                    if (isKeyFile != null)
                    {
                        isKeyFile[0] = true;
                    }

                    reportFileType = false;
                }
            }

            string byteString = ByteUtil.GetString(data);
            bool isPem = ByteUtil.HasPemBeginLine(data);
            Runtime2.ObjectList tags = new Runtime2.ObjectList();
            Runtime2.ObjectList headers = new Runtime2.ObjectList();
            Runtime2.ObjectList bytess = new Runtime2.ObjectList();
            Runtime2.ObjectList listing = new Runtime2.ObjectList();
            Runtime2.ObjectList unknowns = new Runtime2.ObjectList();
            if (isPem && ParsePemBlocks(byteString, tags,
                    headers, bytess))
            {
                if (log != null)
                {
                    log.Append(
                        "Parsed PEM input data successfully.\r\n");
                }

                CertificateRecord certificate = null;
                CryptoKeyStore key = null;
                for (int i = 0; i < tags.Count; ++i)
                {
                    CryptoKeyStore curKey = new CryptoKeyStore();
                    string tag = (string)tags[i];
                    System.Collections.Hashtable curHeaders =
                        (System.Collections.Hashtable)headers[i];
                    byte[] bytes = (byte[])bytess[i];
                    if (log != null)
                    {
                        log.Append("current tag: " + tag + "\r\n");
                    }

                    if (tag.Equals("PKCS7"))
                    {
                        CertificateListEntry p7bKeyStore = new CertificateListEntry();
                        p7bKeyStore.LoadPkcs7(bytes);
                        if (fileType != null)
                        {
                            fileType[0] = reportFileType ? KeyLengthOffset : ElevenTag;
                        }

                        CertificateEntry2 fileEntry = new CertificateEntry2();
                        fileEntry.certificateBag = p7bKeyStore;
                        fileEntry.rawBytes = data;
                        store.AddEntry(fileEntry);
                    }
                    else if (tag.Equals("CERTIFICATE"))
                    {
                        CertificateRecord certObj = new CertificateRecord(bytes);
                        if (fileType != null)
                        {
                            fileType[0] = reportFileType ? 7 : 6;
                        }

                        CertificateEntry2 fileEntry = new CertificateEntry2();
                        fileEntry.certificate = certObj;
                        fileEntry.rawBytes = ByteUtil.EncodePem(bytes,
                            "CERTIFICATE");
                        store.AddEntry(fileEntry);
                        certificate = certObj;
                    }
                    else if (tag.Equals("SSH2 ENCRYPTED PRIVATE KEY"))
                    {
                        LoadSsh2EncryptedKey(curKey, bytes, password);
                        if (fileType != null)
                        {
                            fileType[0] = reportFileType ? 7 : 6;
                        }

                        CertificateEntry2 fileEntry = new CertificateEntry2();
                        fileEntry.keyHandle = curKey;
                        fileEntry.rawBytes = ByteUtil.GetBytes(ExportPkcs8Default(curKey));
                        store.AddEntry(fileEntry);
                    }
                    else if (tag.Equals("SSH2 PUBLIC KEY"))
                    {
                        LoadSshPublicBlob(curKey, bytes);
                        if (fileType != null)
                        {
                            fileType[0] = reportFileType ? 7 : 6;
                        }

                        CertificateEntry2 fileEntry = new CertificateEntry2();
                        fileEntry.keyHandle = curKey;
                        fileEntry.rawBytes = ByteUtil.GetBytes(ExportPkcs8Default(curKey));
                        fileEntry.keyHandle.SetPublicKeyPemBody(ByteUtil.Base64EncodeUnwrapped(bytes));
                        store.AddEntry(fileEntry);
                    }
                    else if (tag.Equals("OPENSSH PRIVATE KEY"))
                    {
                        LoadOpenSshPrivateKey(curKey, bytes, password);
                        if (fileType != null)
                        {
                            fileType[0] = reportFileType ? 7 : 6;
                        }

                        CertificateEntry2 fileEntry = new CertificateEntry2();
                        fileEntry.keyHandle = curKey;
                        fileEntry.rawBytes = ByteUtil.GetBytes(ExportPkcs8Default(curKey));
                        store.AddEntry(fileEntry);
                    }
                    else if (tag.Equals(
                                 "ENCRYPTED PRIVATE KEY")
                             || tag.Equals("PRIVATE KEY"))
                    {
                        LoadPkcs8Private(curKey, bytes,
                            false, tag.Equals("ENCRYPTED PRIVATE KEY"),
                            password);
                        if (fileType != null)
                        {
                            fileType[0] = reportFileType ? 7 : 6;
                        }

                        CertificateEntry2 fileEntry = new CertificateEntry2();
                        fileEntry.keyHandle = curKey;
                        fileEntry.rawBytes = ByteUtil.GetBytes(ExportPkcs8Default(curKey));
                        store.AddEntry(fileEntry);
                        key = curKey;
                    }
                    else if (tag.Equals("PUBLIC KEY"))
                    {
                        LoadPublicKeyPem(curKey, ByteUtil.GetString(ByteUtil.EncodePem(
                            bytes, "PUBLIC KEY")));
                        if (fileType != null)
                        {
                            fileType[0] = reportFileType ? 7 : 6;
                        }

                        CertificateEntry2 fileEntry = new CertificateEntry2();
                        fileEntry.keyHandle = curKey;
                        fileEntry.rawBytes = ByteUtil.GetBytes(ExportPkcs8Default(curKey));
                        fileEntry.keyHandle.SetPublicKeyPemBody(ByteUtil.Base64EncodeUnwrapped(bytes));
                        store.AddEntry(fileEntry);
                    }
                    else
                    {
                        // check for encrypted seed or algorithm
                        string alg = null;
                        byte[] iv = null;
                        if (curHeaders != null && DictionaryHelper.SyncedGet(
                                curHeaders, "DEK-Info") != null)
                        {
                            string[] fragments = ByteUtil.Split((System.String)
                                DictionaryHelper.SyncedGet(curHeaders,
                                    "DEK-Info"), ",", true);
                            alg = fragments[0];
                            iv = ByteUtil.DecodeFormat(8, ByteUtil.GetAsciiBytes(fragments[1]));
                        }

                        if (tag.Equals("RSA PRIVATE KEY"))
                        {
                            bytes = DecryptPem(
                                bytes, password, alg, iv, false);
                            LoadPrivateKeyWithType(curKey, 1, bytes);
                            if (fileType != null)
                            {
                                fileType[0] = reportFileType ? 7 : 6;
                            }

                            CertificateEntry2 fileEntry = new CertificateEntry2();
                            fileEntry.keyHandle = curKey;
                            fileEntry.rawBytes = ByteUtil.GetBytes(ExportPkcs8Default(curKey));
                            store.AddEntry(fileEntry);
                            key = curKey;
                        }
                        else if (tag.Equals("DSA PRIVATE KEY"))
                        {
                            bytes = DecryptPem(
                                bytes, password, alg, iv, false);
                            LoadPrivateKeyWithType(curKey, 2, bytes);
                            if (fileType != null)
                            {
                                fileType[0] = reportFileType ? 7 : 6;
                            }

                            CertificateEntry2 fileEntry = new CertificateEntry2();
                            fileEntry.keyHandle = curKey;
                            fileEntry.rawBytes = ByteUtil.GetBytes(ExportPkcs8Default(curKey));
                            store.AddEntry(fileEntry);
                            key = curKey;
                        }
                        else if (tag.Equals("EC PRIVATE KEY"))
                        {
                            bytes = DecryptPem(
                                bytes, password, alg, iv, false);
                            LoadPrivateKeyWithType(curKey, 3, bytes);
                            if (fileType != null)
                            {
                                fileType[0] = reportFileType ? 7 : 6;
                            }

                            CertificateEntry2 fileEntry = new CertificateEntry2();
                            fileEntry.keyHandle = curKey;
                            fileEntry.rawBytes = ByteUtil.GetBytes(ExportPkcs8Default(curKey));
                            store.AddEntry(fileEntry);
                            key = curKey;
                        }
                        else if (tag.Equals("RSA PUBLIC KEY"))
                        {
                            LoadPublicKeyPem(curKey,
                                ByteUtil.GetString(ByteUtil.EncodePem(bytes,
                                    "RSA PUBLIC KEY")));
                            if (fileType != null)
                            {
                                fileType[0] = reportFileType ? 7 : 6;
                            }

                            CertificateEntry2 fileEntry = new CertificateEntry2();
                            fileEntry.keyHandle = curKey;
                            fileEntry.rawBytes = ByteUtil.GetBytes(ExportPkcs8Default(curKey));
                            fileEntry.keyHandle.SetPublicKeyPemBody(ByteUtil.Base64EncodeUnwrapped(bytes));
                            store.AddEntry(fileEntry);
                        }
                        else if (tag.Equals("DSA PUBLIC KEY"))
                        {
                            LoadPublicKeyPem(curKey,
                                ByteUtil.GetString(ByteUtil.EncodePem(bytes,
                                    "DSA PUBLIC KEY")));
                            if (fileType != null)
                            {
                                fileType[0] = reportFileType ? 7 : 6;
                            }

                            CertificateEntry2 fileEntry = new CertificateEntry2();
                            fileEntry.keyHandle = curKey;
                            fileEntry.rawBytes = ByteUtil.GetBytes(ExportPkcs8Default(curKey));
                            fileEntry.keyHandle.SetPublicKeyPemBody(ByteUtil.Base64EncodeUnwrapped(bytes));
                            store.AddEntry(fileEntry);
                        }
                        else if (tag.Equals("EC PUBLIC KEY"))
                        {
                            LoadPublicKeyPem(curKey,
                                ByteUtil.GetString(ByteUtil.EncodePem(bytes,
                                    "EC PUBLIC KEY")));
                            if (fileType != null)
                            {
                                fileType[0] = reportFileType ? 7 : 6;
                            }

                            CertificateEntry2 fileEntry = new CertificateEntry2();
                            fileEntry.keyHandle = curKey;
                            fileEntry.rawBytes = ByteUtil.GetBytes(ExportPkcs8Default(curKey));
                            fileEntry.keyHandle.SetPublicKeyPemBody(ByteUtil.Base64EncodeUnwrapped(bytes));
                            store.AddEntry(fileEntry);
                        }
                        else if (tag.Equals("SECURITY KEY"))
                        {
                            ShroudedKeyEntry skey = new ShroudedKeyEntry();
                            skey.Load(byteString, password);
                            if (fileType != null)
                            {
                                fileType[0] = BcfksFormat;
                            }

                            CertificateEntry2 fileEntry = new CertificateEntry2();
                            fileEntry.shroudedEntry = skey;
                            fileEntry.rawBytes = data;
                            store.AddEntry(fileEntry);
                        }
                        else if (log != null)
                        {
                            log.Append("Unknown PEM tag (" + tag
                                                        + ") was ignored.\r\n");
                        }
                    }
                }

                if (tags.Count == 2 && certificate != null
                                    && key != null)
                {
                    byte[] pfxData = ExportPfx(
                        certificate.ParsedCertificate.CertificateStructure, password,
                        key, null, "2.16.840.1.101.3.4.1.42",
                        "2.16.840.1.101.3.4.1.42");
                    ParseKeyData(store, pfxData, password);
                    if (fileType != null)
                    {
                        fileType[0] = reportFileType ? 7 : 6;
                    }
                }
                else if (certificate != null && key != null
                                             && store.LinkKeysToCertificates() && fileType != null)
                {
                    fileType[0] = reportFileType ? 7 : 6;
                }

                return;
            }

            if (isPem && IsBase64String(byteString))
            {
                data = ByteUtil.FromBase64(byteString);
                // now try all other parse methods with this raw data
            }

            if (DerStream.IsWellFormedEx(data, true))
            {
                try
                {
                    CertificateRecord certObj = new CertificateRecord(data);
                    if (fileType != null)
                    {
                        fileType[0] = reportFileType ? 7 : 6;
                    }

                    CertificateEntry2 fileEntry = new CertificateEntry2();
                    fileEntry.certificate = certObj;
                    fileEntry.rawBytes = ByteUtil.EncodePem(data, "CERTIFICATE");
                    store.AddEntry(fileEntry);
                    if (log != null)
                    {
                        log.Append(
                            "Successfully parsed ASN.1 input data " +
                            "as X509 certificate.\r\n");
                    }

                    return;
                }
                catch (Exception exc)
                {
                    if (log != null)
                    {
                        log.Append("Parsing ASN.1 input data " +
                                 "as X509 certificate failed: "
                                 + CryptoException.GetMessage(exc) + "\r\n");
                    }
                }

                try
                {
                    Pkcs12Archive pfxStore = new Pkcs12Archive();
                    pfxStore.Load(data, password);
                    if (fileType != null)
                    {
                        fileType[0] = reportFileType ? 3 : 2;
                    }

                    CertificateEntry2 fileEntry = new CertificateEntry2();
                    fileEntry.pkcs12Archive = pfxStore;
                    fileEntry.rawBytes = data;
                    store.AddEntry(fileEntry);
                    if (log != null)
                    {
                        log.Append(
                            "Successfully parsed ASN.1 input data as PFX " +
                            "certificate.\r\n");
                    }

                    return;
                }
                catch (Exception exc)
                {
                    if (log != null)
                    {
                        log.Append("Parsing ASN.1 input data " +
                                 "as PFX certificate failed: "
                                 + CryptoException.GetMessage(exc) + "\r\n");
                    }

                    if (exc is CryptoException
                        && ((CryptoException)exc).GetCode() == 500)
                    {
                        if (fileType != null)
                        {
                            fileType[0] = reportFileType ? 3 : 2;
                        }

                        return;
                    }
                }

                try
                {
                    CertificateListEntry p7bKeyStore = new CertificateListEntry();
                    p7bKeyStore.LoadPkcs7(data);
                    if (fileType != null)
                    {
                        fileType[0] = reportFileType ? KeyLengthOffset : ElevenTag;
                    }

                    CertificateEntry2 fileEntry = new CertificateEntry2();
                    fileEntry.certificateBag = p7bKeyStore;
                    fileEntry.rawBytes = data;
                    store.AddEntry(fileEntry);
                    if (log != null)
                    {
                        log.Append(
                            "Successfully parsed ASN.1 input data as P7B " +
                            "certificate.\r\n");
                    }

                    return;
                }
                catch (Exception exc)
                {
                    if (log != null)
                    {
                        log.Append("Parsing ASN.1 input data " +
                                 "as P7B certificate failed: "
                                 + CryptoException.GetMessage(exc) + "\r\n");
                    }
                }

                try
                {
                    CertificateBagEntry bcfksStore = new CertificateBagEntry();
                    bcfksStore.Load(data, password);
                    if (fileType != null)
                    {
                        fileType[0] = reportFileType ? BcfksProtectedFormat : BcfksFallbackFormat;
                    }

                    CertificateEntry2 fileEntry = new CertificateEntry2();
                    fileEntry.bagEntry = bcfksStore;
                    fileEntry.rawBytes = data;
                    store.AddEntry(fileEntry);
                    if (log != null)
                    {
                        log.Append(
                            "Successfully parsed ASN.1 input data as PFX " +
                            "certificate.\r\n");
                    }

                    return;
                }
                catch (Exception exc)
                {
                    if (log != null)
                    {
                        log.Append("Parsing ASN.1 input data " +
                                 "as BCFKS certificate failed: "
                                 + CryptoException.GetMessage(exc) + "\r\n");
                    }
                }
            }

            // next try an xml keychain
            try
            {
                ParseXmlKey(byteString, listing, unknowns);
                if (fileType != null)
                {
                    fileType[0] = reportFileType ? BrainpoolP512Id : BrainpoolP384Id;
                }

                for (int i = 0; i < listing.Count; ++i)
                {
                    CertificateEntry2 fileEntry = new CertificateEntry2();
                    fileEntry.certificate = (CertificateRecord)listing[i];
                    fileEntry.rawBytes = ByteUtil.EncodePem(
                        fileEntry.certificate.GetEncoded(), "CERTIFICATE");
                    store.AddEntry(fileEntry);
                }

                for (int i = 0; i < unknowns.Count; ++i)
                {
                    CertificateEntry2 fileEntry = new CertificateEntry2();
                    fileEntry.keyHandle = (CryptoKeyStore)unknowns[i];
                    fileEntry.rawBytes = ByteUtil.GetBytes(ExportPkcs8Default(fileEntry.keyHandle));
                    store.AddEntry(fileEntry);
                }

                if (log != null)
                {
                    log.Append(
                        "Successfully parsed ASCII input data as XML.\r\n");
                }

                return;
            }
            catch (Exception exc)
            {
                if (log != null)
                {
                    log.Append(
                        "Parsing input data as XML failed: "
                        + CryptoException.GetMessage(exc) + "\r\n");
                }
            }

            // next try private keys
            try
            {
                CryptoKeyStore key = new CryptoKeyStore();
                ImportPuttyKey(key, byteString, password);
                if (fileType != null)
                {
                    fileType[0] = reportFileType ? ContextTagNumberMask : BrainpoolP256Id;
                }

                CertificateEntry2 fileEntry = new CertificateEntry2();
                fileEntry.keyHandle = key;
                fileEntry.rawBytes = ByteUtil.GetBytes(ExportPkcs8Default(key));
                store.AddEntry(fileEntry);
                if (log != null)
                {
                    log.Append(
                        "Successfully parsed ASCII input data as PPK.\r\n");
                }

                return;
            }
            catch (Exception exc)
            {
                if (log != null)
                {
                    log.Append(
                        "Parsing input data as PPK failed: "
                        + CryptoException.GetMessage(exc) + "\r\n");
                }

                if (CryptoException.GetMessage(exc).Equals(WrongPasswordError))
                {
                    if (fileType != null)
                    {
                        fileType[0] = reportFileType ? ContextTagNumberMask : BrainpoolP256Id;
                    }

                    if (log != null)
                    {
                        log.Append(
                            "Parsing PPK failed: " + WrongPasswordError + "\r\n");
                    }

                    return;
                }
            }

            try
            {
                CryptoKeyStore key = new CryptoKeyStore();
                LoadJwk(key, byteString);
                if (fileType != null)
                {
                    fileType[0] = reportFileType ? JwkProtectedFormat : EighteenTag;
                }

                CertificateEntry2 fileEntry = new CertificateEntry2();
                fileEntry.keyHandle = key;
                fileEntry.rawBytes = ByteUtil.GetBytes(ExportPkcs8Default(key));
                store.AddEntry(fileEntry);
                if (log != null)
                {
                    log.Append(
                        "Successfully parsed ASCII input data as JWK.\r\n");
                }

                return;
            }
            catch (Exception exc)
            {
                if (log != null)
                {
                    log.Append(
                        "Parsing input data as JWK failed: "
                        + CryptoException.GetMessage(exc) + "\r\n");
                }
            }

            try
            {
                string[] lines = {byteString};
                if (byteString.StartsWith("ssh-",
                        StringComparison.Ordinal))
                {
                    if (byteString.Contains("\n")
                        || byteString.Contains("\r"))
                    {
                        byteString = byteString.Replace("\r\n", "\n");
                        byteString = byteString.Replace("\r", "\n");
                        lines = ByteUtil.Split(byteString,
                            "\n", true, false);
                    }
                }

                for (int i = 0; i < lines.Length; ++i)
                {
                    byteString = lines[i];
                    CryptoKeyStore key = new CryptoKeyStore();
                    LoadSshPublicKey(key, byteString);
                    if (fileType != null)
                    {
                        fileType[0] = reportFileType ? Secp256k1Id : SshPublicKeyNoHeaderFormat;
                    }

                    CertificateEntry2 fileEntry = new CertificateEntry2();
                    fileEntry.keyHandle = key;
                    fileEntry.rawBytes = ByteUtil.GetBytes(ExportPkcs8Default(key));
                    string[] fragments = ByteUtil.Split(byteString,
                        " ", true, false);
                    if (fragments.Length >= 2)
                    {
                        fileEntry.keyHandle.SetPublicKeyPemBody(
                            ByteUtil.GetBytes(fragments[1]));
                    }

                    store.AddEntry(fileEntry);
                    if (log != null)
                    {
                        log.Append(
                            "Successfully parsed ASCII input data as " +
                            "OpenSSH public key.\r\n");
                    }
                }

                return;
            }
            catch (Exception exc)
            {
                if (log != null)
                {
                    log.Append(
                        "Parsing input data as OpenSSH public key " +
                        "failed: "
                        + CryptoException.GetMessage(exc) + "\r\n");
                }
            }

            try
            {
                CryptoKeyStore key = new CryptoKeyStore();
                LoadSshPublicBlob(key, data);
                if (fileType != null)
                {
                    fileType[0] = reportFileType ? Secp256k1Id : SshPublicKeyNoHeaderFormat;
                }

                CertificateEntry2 fileEntry = new CertificateEntry2();
                fileEntry.keyHandle = key;
                fileEntry.rawBytes = ByteUtil.GetBytes(ExportPkcs8Default(key));
                store.AddEntry(fileEntry);
                if (log != null)
                {
                    log.Append(
                        "Successfully parsed ASCII input data as SSH " +
                        "public key without header.\r\n");
                }

                return;
            }
            catch (Exception exc)
            {
                if (log != null)
                {
                    log.Append(
                        "Parsing input data as SSH public key without " +
                        "header failed: "
                        + CryptoException.GetMessage(exc) + "\r\n");
                }
            }

            if (log != null)
            {
                log.Append("All attempts to parse the " +
                         "input data failed.\n");
            }
        }

        public static bool IsBase64String(string text)
        {
            int pos = 0;
            int len = text.Length;
            char v = ' ';
            pos = SkipWhitespace(text, pos);
            if (pos >= len)
            {
                return false;
            }

            int valPos = 0;
            while (true)
            {
                while (pos < len)
                {
                    v = text[pos];
                    if (v == '/' || v == '+'
                                 || (v >= '0' && v <= '9')
                                 || (v >= 'a' && v <= 'z')
                                 || (v >= 'A' && v <= 'Z'))
                    {
                        ++pos;
                        ++valPos;
                        continue;
                    }

                    break;
                }

                if (pos < len)
                {
                    if (v == ' ' || v == '\t' || v == '\r' || v == '\n')
                    {
                        while (pos < len && (v == ' ' || v == '\t' ||
                                             v == '\r' || v == '\n'))
                        {
                            ++pos;
                            if (pos < len)
                            {
                                v = text[pos];
                            }
                        }

                        if (pos < len)
                        {
                            continue;
                        }
                    }
                    else if (v == '=')
                    {
                        ++pos;
                        ++valPos;
                        if (pos < len)
                        {
                            if (text[pos] == '=')
                            {
                                ++pos;
                                ++valPos;
                            }
                        }
                    }
                    else
                    {
                        return false;
                    }
                }

                break;
            }

            pos = SkipWhitespace(text, pos);
            return pos >= len && valPos > 0 && valPos % 4 == 0;
        }

        public static System.String GetFormatName(int format)
        {
            switch (format)
            {
                case 0: return "User";
                case 1: return "Machine";
                case 2: return "PFX";
                case 3: return "PFX";
                case 4: return "JKS";
                case 5: return "JKS";
                case 6: return "PEM";
                case 7: return "PEM";
                case 8: return "Public Key";
                case 9: return "Public Key";
                case 11: return "P7B";
                case 12: return "P7B";
                case 10: return "SSH Public Key";
                case 13: return "SSH Public Key";
                case 14: return "PPK";
                case 15: return "PPK";
                case 16: return "XML";
                case 17: return "XML";
                case 18: return "JWK";
                case 19: return "JWK";
                case 21: return "BCFKS";
                case 22: return "BCFKS";
                case 99: return "Auto";
                default: return "Unknown";
            }
        }

        public static System.Collections.Generic.List<CertificateHandle2> SplitCertificatesFromPem(
            string pem)
        {
            if (ByteUtil.IsNullOrEmpty(pem))
            {
                return new System.Collections.Generic.List<CertificateHandle2>();
            }

            System.Collections.Generic.List<string> certTexts =
                new System.Collections.Generic.List<string>();
            int last = 0;
            int next = 0;
            while (true)
            {
                next = pem.IndexOf("-----BEGIN CERTIFICATE-----",
                    next, StringComparison.Ordinal);
                if (next > last)
                {
                    certTexts.Add(ByteUtil.Substring(
                        pem, last, next));
                    last = next;
                }
                else if (next < 0)
                {
                    if (last < 0)
                    {
                        break;
                    }

                    certTexts.Add(ByteUtil.Substring(pem,
                        last));
                    break;
                }

                ++next;
            }

            System.Collections.Generic.List<CertificateHandle2> certInfos =
                new System.Collections.Generic.List<CertificateHandle2>();
            for (int i = 0; i < certTexts.Count; ++i)
            {
                certInfos.Add(new CertificateHandle2(7,
                    certTexts[i], "", "*"));
            }

            return certInfos;
        }

        public static uint VerifyChain(CertificateHandle2 certificate,
            string additionalStorePath, string untrustedStorePath, string issuerDownloadUrl,
            int verificationFlags, string[] rootCertificates, string[] intermediateCertificates)
        {
            return VerifyChainWithFlags(certificate, additionalStorePath, untrustedStorePath,
                issuerDownloadUrl, verificationFlags, rootCertificates, intermediateCertificates, 0);
        }

        public static uint VerifyChainWithFlags(CertificateHandle2 certificate,
            string additionalStorePath, string untrustedStorePath, string issuerDownloadUrl,
            int verificationFlags, string[] rootCertificates, string[] intermediateCertificates,
            int revocationFlags)
        {
            return VerifyChainWithParameters(certificate, additionalStorePath, untrustedStorePath, "",
                issuerDownloadUrl, verificationFlags, rootCertificates, intermediateCertificates,
                revocationFlags, true, "");
        }

        public static uint VerifyChainWithParameters(CertificateHandle2 certificate,
            string additionalStorePath, string untrustedStorePath, string excludedSubjects,
            string issuerDownloadUrl, int verificationFlags, string[] rootCertificates,
            string[] intermediateCertificates, int revocationFlags,
            bool allowOnlineDownload, string policyOid)
        {
            CertificateChainVerifier verifier = new CertificateChainVerifier();
            verifier.SetAdditionalStorePath(additionalStorePath);
            verifier.SetUntrustedStorePath(untrustedStorePath);
            verifier.SetExcludedSubjects(excludedSubjects);
            verifier.SetIssuerDownloadUrl(issuerDownloadUrl);
            verifier.SetVerificationFlags(verificationFlags);
            verifier.SetRevocationFlags(revocationFlags);
            verifier.SetAllowOnlineDownload(allowOnlineDownload);
            verifier.SetPolicyOid(policyOid);
            verifier.SetUseSystemVerifier(ConnectionDefaults.UseSystemApi);
            return verifier.VerifyCertificateChain(certificate, rootCertificates,
                intermediateCertificates);
        }

        public static System.Collections.Generic.List<CertificateHandle2>
            GetSystemCertificates(string storePath, bool isSecretLocal)
        {
            System.Collections.Generic.List<CertificateHandle2> certList =
                new System.Collections.Generic.List<CertificateHandle2>();
            if (ConnectionDefaults.IsWindows())
            {
                return GetSystemRootCertificates(
                    isSecretLocal);
            }
            else if (!IsCfAvailable())
            {
                if (System.Environment.OSVersion.Platform ==
                    PlatformID.Unix && !ByteUtil.IsNullOrEmpty(storePath))
                {
                    return LoadCertificateFiles(storePath);
                }
            }

            return certList;
        }

        public static System.String GetChainErrorMessage(uint status)
        {
            System.String v = "";

            if ((status & 1)
                == 1)
            {
                v += "The certificate or one of the " +
                     "certificates in the certificate chain has expired.";
            }

            if ((status & 32)
                == 32)
            {
                if (v.Length > 0)
                {
                    v += "\r\n";
                }

                v += "The certificate or certificate chain is based " +
                     "on an untrusted root.";
            }

            return v;
        }

        public static void OrderCertificates(Runtime2.ObjectList logs)
        {
            Runtime2.ObjectList actors = new Runtime2.ObjectList();
            Runtime2.ObjectList orders = new Runtime2.ObjectList();
            for (int i = 0; i < logs.Count; ++i)
            {
                orders.Add(((CertificateEntry)logs[i]).Certificate);
                actors.Add(logs[i]);
            }

            OrderChain(orders);
            for (int i = 0; i < logs.Count; ++i)
            {
                int pos = orders.IndexOf(((CertificateEntry)actors[i]).Certificate);
                logs.SetElementAt(actors[i], pos);
            }
        }

        public static void OrderChain(Runtime2.ObjectList chain)
        {
            if (chain.Count <= 1)
            {
                return;
            }

            Runtime2.ObjectList ordered = new Runtime2.ObjectList();
            CertificateData current = (CertificateData)chain[0];
            chain.RemoveAt(0);
            ordered.Add(current);
            while (true)
            {
                CertificateData nc = FindLinkedCertificate(current, chain, true);
                if (nc == null)
                {
                    break;
                }

                current = nc;
                ordered.InsertAt(current, 0);
                chain.Remove(nc);
            }

            current = (CertificateData)ordered[ordered.Count - 1];
            while (true)
            {
                CertificateData nc = FindLinkedCertificate(current, chain, false);
                if (nc == null)
                {
                    break;
                }

                current = nc;
                ordered.Add(current);
                chain.Remove(nc);
            }

            for (int i = 0; i < chain.Count; ++i)
            {
                ordered.Add(chain[i]);
            }

            chain.Clear();
            for (int i = 0; i < ordered.Count; ++i)
            {
                chain.Add(ordered[i]);
            }
        }

        public static int[] KeyUsageBitMasks = { 0x80, 0x40, 0x20, 0x10,
            0x08, 0x04, 0x02, 0x01 };

        public static string[] KeyUsageNames = { "Digital Signature",
            "Non-Repudiation", "Key Encipherment", "Data Encipherment",
            "Key Agreement", "Certificate Signing", "CRL Signing",
            "Encipher Only", "Decipher Only" };

        public static System.String WrongPasswordError = "Error decoding key: " +
                                                         "The specified password is not correct.";

        public static System.String Ppk3FipsUnsupportedMessage = "Cannot open certificate store: " +
                                                                 "PPK version 3 is not supported " +
                                                                 "in FIPS compliance mode.";

        public static int ProcessedCount = 0;

        private static System.Object syncRoot = new System.Object();

        private static CacheStore cache = new CacheStore();

        private static CertificateData FindLinkedCertificate(CertificateData current,
            Runtime2.ObjectList candidates, bool prepend)
        {
            System.String subject = EncodeBuffer(
                current.CertificateStructure.ToBeSigned.SubjectName.NameData);
            System.String issuer = EncodeBuffer(
                current.CertificateStructure.ToBeSigned.IssuerName.NameData);
            if (prepend)
            {
                for (int i = 0; i < candidates.Count; ++i)
                {
                    CertificateData candidate = (CertificateData)candidates[i];
                    System.String candidateSubject = EncodeBuffer(
                        candidate.CertificateStructure.ToBeSigned.SubjectName.NameData);
                    if (issuer.Equals(candidateSubject))
                    {
                        candidates.RemoveAt(i);
                        return candidate;
                    }
                }
            }
            else
            {
                for (int i = 0; i < candidates.Count; ++i)
                {
                    CertificateData candidate = (CertificateData)candidates[i];
                    System.String candidateIssuer = EncodeBuffer(
                        candidate.CertificateStructure.ToBeSigned.IssuerName.NameData);
                    if (subject.Equals(candidateIssuer))
                    {
                        candidates.RemoveAt(i);
                        return candidate;
                    }
                }
            }

            return null;
        }
    }
}
