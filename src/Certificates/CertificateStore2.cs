/*
 * Wraps one System X509Store, opened read-only by SendRequest, to look up certificates, report
 * their details, export their keys as PEM or PFX, add and remove entries, and issue new
 * certificates from requests. FindCertificate, reached through GetHost, GetHostWithKey and
 * GetHostWithOwner, records a subject filter, key bytes and the resulting attributes in fields
 * that GetToken and ComputeSignature read later, so one of those lookups has to run first. The
 * name-based methods scan the store and keep the last certificate whose friendly name or subject
 * equals the name. Each write opens the store read-write, then closes it and opens it read-only
 * again, so later reads still find it open. GetRoutes follows issuers through the current-user and
 * local-machine stores to build a chain.
 */
using System.Security.Cryptography.X509Certificates;

namespace Certificates
{

    /// <summary>
    /// SendRequest has to run before any member that touches the store, because the store field
    /// starts null and only SendRequest sets it.
    /// </summary>
    internal class CertificateStore2 : ConfigurableProvider, IConnectionHandle, System.IDisposable
    {
        protected internal CertificateStore2() : base(new object())
        {
        }

        /// <summary>
        /// Replaced on each FindCertificate call; ComputeSignature reads its reversed subject as
        /// the new certificate's issuer name and its display name to look up the signing key.
        /// </summary>
        private CertificateAttributes currentAttributes;

        /// <summary>
        /// Set from FindCertificate's subject argument; GetToken matches it against certificate
        /// subjects, with "*" matching any certificate, and ComputeSignature uses it to look up the
        /// public key.
        /// </summary>
        private string subjectFilter = "";

        /// <summary>
        /// Kept from SendRequest; OpenConnection and OpenSession pass it into the generated PFX and
        /// use it again to load that PFX, and when it is empty they load the PFX with a null
        /// password.
        /// </summary>
        private string storePassword = "";

        /// <summary>
        /// Copy of FindCertificate's data argument; ComputeSignature compares it with each
        /// certificate's encoded public key when it looks up the public key.
        /// </summary>
        private byte[] encodedData = ConfigurableProvider.EmptyBytes;

        /// <summary>
        /// Null until SendRequest runs and null again after Disconnect; between those calls it is
        /// left open read-only after every write.
        /// </summary>
        private X509Store store;

        /// <summary>
        /// The store is closed only when disposing is true; the base class runs in both cases.
        /// </summary>
        public override void DisposeManaged(bool disposing)
        {
            if (disposing)
            {
                Disconnect();
            }

            base.DisposeManaged(disposing);
        }

        /// <summary>
        /// Location 0 selects the current user's stores and any other value selects the local
        /// machine's; the store name arrives as UTF-8 bytes, such as the bytes of "My". The
        /// password is only stored here, for later PFX loading.
        /// </summary>
        public virtual void SendRequest(int location, byte[] storeName, string password)
        {
            storePassword = password;
            store = new X509Store(ByteArrayHelper.ToUtf8String(storeName), location == 0 ? StoreLocation.CurrentUser : StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
        }

        /// <summary>
        /// A second call after the store is closed does nothing, because the field is cleared after
        /// Close.
        /// </summary>
        public virtual void Disconnect()
        {
            if (store != null)
            {
                store.Close();
                store = null;
            }
        }

        /// <summary>
        /// Only the thumbprint is supplied, and its hex length picks the hash algorithm inside
        /// FindCertificate.
        /// </summary>
        public virtual CertificateAttributes GetHost(string thumbprint)
        {
            return FindCertificate("", "", "", null, thumbprint);
        }

        /// <summary>
        /// Matches by subject, exactly or by containment while nothing has matched yet, or by data
        /// compared with each certificate's encoding; it also records subject and data for
        /// ComputeSignature and GetToken.
        /// </summary>
        public virtual CertificateAttributes GetHostWithKey(string subject, byte[] data)
        {
            return FindCertificate("", "", subject, data, null);
        }

        /// <summary>
        /// Matches only when issuer and serial number are both non-empty and each equals the
        /// certificate's string exactly.
        /// </summary>
        public virtual CertificateAttributes GetHostWithOwner(string issuer, string serialNumber)
        {
            return FindCertificate(issuer, serialNumber, "", null, null);
        }

        /// <summary>
        /// Scans every certificate and keeps the last one that matches, so a later match replaces
        /// an earlier one. A non-empty thumbprint is the only rule applied; otherwise issuer with
        /// serial, exact subject, subject containment and the data comparison are tried in that
        /// order for each certificate. Returns empty attributes when nothing matches.
        /// </summary>
        public virtual CertificateAttributes FindCertificate(string issuer, string serialNumber, string subject, byte[] data, string thumbprint)
        {
            X509Certificate2 found = null;
            // Both values are recorded before the search, so they hold even when nothing matches.
            subjectFilter = subject;
            encodedData = ByteArrayHelper.CloneBytes(data);
            string hashAlgorithm = null;
            // The hex length gives the digest size: 32 characters are 16 bytes (MD5), 40 are 20
            // bytes (SHA1) and 64 are 32 bytes (SHA256). Any other length throws before the scan
            // starts. Lowercasing lets the input compare with the lowercased Thumbprint property.
            if (thumbprint != null && thumbprint.Length > 0)
            {
                thumbprint = thumbprint.ToLower();
                if (thumbprint.Length == 32)
                {
                    hashAlgorithm = "MD5";
                }
                else if (thumbprint.Length == 40)
                {
                    hashAlgorithm = "SHA1";
                }
                else if (thumbprint.Length == 64)
                {
                    hashAlgorithm = "SHA256";
                }
                else
                {
                    throw new CngException(272, "Unsupported thumbprint hash algorithm.");
                }
            }

            foreach (X509Certificate2 certificate in store.Certificates)
            {
                if (thumbprint != null && thumbprint.Length > 0)
                {
                    // For SHA1 the store's own Thumbprint property is checked first; if it
                    // differs, the digest is still computed from the raw data, as it is for MD5
                    // and SHA256.
                    if (hashAlgorithm.Equals("SHA1") && certificate.Thumbprint.ToLower().Equals(thumbprint))
                    {
                        found = certificate;
                    }
                    else if (CertificateEncoder.ComputeHashHex(hashAlgorithm, certificate.RawData).Equals(thumbprint))
                    {
                        found = certificate;
                    }
                }
                else if (issuer.Length > 0 && serialNumber.Length > 0)
                {
                    if (issuer.Equals(certificate.Issuer) && serialNumber.Equals(certificate.SerialNumber))
                    {
                        found = certificate;
                    }
                }
                else if (subject.Length > 0 && subject.Equals(certificate.Subject))
                {
                    found = certificate;
                }
                else if (found == null && subject.Length > 0 && CertificateEncoder.ContainsDistinguishedName(subject, certificate.Subject))
                {
                    found = certificate;
                }
                else if (ByteArrayHelper.BytesEqual(CertificateEncoder.UnwrapPrivateKeyBlob(data), certificate.Export(X509ContentType.Cert)))
                {
                    found = certificate;
                }
            }

            // A new object on each call, so values from an earlier lookup never carry over; this
            // is also the object ComputeSignature reads.
            currentAttributes = new CertificateAttributes();
            if (found == null)
            {
                return currentAttributes;
            }

            // The setters get their values in the pairing shown here: raw DER goes to SetSalt,
            // NotBefore and NotAfter text to SetFriendlyName and SetIssuer, issuer text to
            // SetSubject and SetAlias, the display name to SetSerialNumber, and subject text to
            // SetEmail and SetLabel. ComputeSignature relies on GetEmail and GetSerialNumber
            // returning these values.
            currentAttributes.SetSalt(ByteArrayHelper.CloneBytes(found.RawData));
            currentAttributes.SetFriendlyName(FormatValidFrom(found));
            currentAttributes.SetIssuer(FormatValidTo(found));
            currentAttributes.SetKeyInfo(GetExtensions(found));
            currentAttributes.SetSubject(ReverseDistinguishedName(found.Issuer));
            currentAttributes.SetAlias(CertificateEncoder.FormatDistinguishedNameBytes(found.IssuerName.RawData, true));
            currentAttributes.SetSerialNumber(GetDisplayName(found));
            currentAttributes.SetThumbprint(GetKeyAlgorithmName(found));
            currentAttributes.SetIterationCount(GetPathLength(found));
            currentAttributes.SetOrganization(found.SerialNumber);
            currentAttributes.SetCommonName(GetSignatureAlgorithm(found));
            currentAttributes.SetEmail(ReverseDistinguishedName(found.Subject));
            currentAttributes.SetLabel(CertificateEncoder.FormatDistinguishedNameBytes(found.SubjectName.RawData, true));
            // All three digests are filled in, whichever algorithm the lookup used.
            currentAttributes.SetCountry(CertificateEncoder.ComputeHashHex("MD5", found.RawData));
            currentAttributes.SetLocality(CertificateEncoder.ComputeHashHex("SHA1", found.RawData));
            currentAttributes.SetState(CertificateEncoder.ComputeHashHex("SHA256", found.RawData));
            currentAttributes.SetTitle(GetVersionString(found));
            currentAttributes.SetDescription(found.FriendlyName);
            return currentAttributes;
        }

        /// <summary>
        /// Splits on comma-space, trims stray commas from each part and puts each part in front of
        /// the result, which reverses the order: "CN=a, O=b, C=US" becomes "C=US, O=b, CN=a". A
        /// comma-space inside a quoted value also splits there, and an empty name gives an empty
        /// result.
        /// </summary>
        private string ReverseDistinguishedName(string name)
        {
            string[] parts = name.Split(new string[] { ", " }, System.StringSplitOptions.RemoveEmptyEntries);
            name = "";
            foreach (string part in parts)
            {
                name = (name.Length > 0 ? part.Trim(',') + ", " : part.Trim(',')) + name;
            }

            return name;
        }

        /// <summary>
        /// Removes every certificate whose friendly name or subject equals the name, then opens
        /// the store read-only again as SendRequest left it.
        /// </summary>
        public virtual void CloseChannel(string name)
        {
            store.Open(OpenFlags.ReadWrite);
            foreach (X509Certificate2 certificate in store.Certificates)
            {
                if (name.Equals(certificate.FriendlyName) || name.Equals(certificate.Subject))
                {
                    store.Remove(certificate);
                }
            }

            store.Close();
            store.Open(OpenFlags.ReadOnly);
        }

        /// <summary>
        /// NotBefore is formatted as day, abbreviated month, four-digit year and 24-hour time;
        /// FormatValidTo does the same for NotAfter.
        /// </summary>
        protected internal string FormatValidFrom(X509Certificate2 certificate)
        {
            return TimeValue.Format(certificate.NotBefore, "dd-MMM-yyyy HH:mm:ss");
        }

        protected internal string FormatValidTo(X509Certificate2 certificate)
        {
            return TimeValue.Format(certificate.NotAfter, "dd-MMM-yyyy HH:mm:ss");
        }

        /// <summary>
        /// Copies each extension's OID, raw DER value and critical flag in store order; the list is
        /// empty when the certificate has no extensions.
        /// </summary>
        protected internal Asn1Io.ChunkList GetExtensions(X509Certificate2 certificate)
        {
            Asn1Io.ChunkList extensions = new Asn1Io.ChunkList();
            foreach (X509Extension extension in certificate.Extensions)
            {
                extensions.Add(new CertExtension(extension.Oid.Value, extension.RawData, extension.Critical));
            }

            return extensions;
        }

        /// <summary>
        /// Falls back to Subject when FriendlyName is empty, so the result always equals one of the
        /// two fields the name-based lookups compare against.
        /// </summary>
        protected internal string GetDisplayName(X509Certificate2 certificate)
        {
            if (certificate.FriendlyName.Length <= 0)
            {
                return certificate.Subject;
            }

            return certificate.FriendlyName;
        }

        /// <summary>
        /// Returns the private key of the last certificate whose friendly name or subject equals
        /// name, as PEM text labelled PRIVATE KEY. It returns empty when nothing matches, when
        /// PrivateKey is null, or when the key is neither RSA nor DSA. ExportParameters(true) asks
        /// for private values, so a key that cannot be exported makes it throw.
        /// </summary>
        public string GetLabel(string name)
        {
            X509Certificate2 certificate = null;
            foreach (X509Certificate2 candidate in store.Certificates)
            {
                if (name.Equals(candidate.FriendlyName) || name.Equals(candidate.Subject))
                {
                    certificate = candidate;
                }
            }

            if (certificate != null)
            {
                if (certificate.PrivateKey is System.Security.Cryptography.RSA)
                {
                    System.Security.Cryptography.RSAParameters rsaParameters = ((System.Security.Cryptography.RSA)certificate.PrivateKey).ExportParameters(true);
                    // The components are written with version 0 in RSA private-key order: modulus,
                    // public and private exponents, both primes, both CRT exponents, then the
                    // coefficient.
                    RsaPrivateKey rsaKey = new RsaPrivateKey();
                    rsaKey.Version.Value = 0;
                    rsaKey.Modulus.Content = new BigNumber(1, rsaParameters.Modulus).ToByteArray();
                    rsaKey.PublicExponent.Content = new BigNumber(1, rsaParameters.Exponent).ToByteArray();
                    rsaKey.PrivateExponent.Content = new BigNumber(1, rsaParameters.D).ToByteArray();
                    rsaKey.Prime1.Content = new BigNumber(1, rsaParameters.P).ToByteArray();
                    rsaKey.Prime2.Content = new BigNumber(1, rsaParameters.Q).ToByteArray();
                    rsaKey.Exponent1.Content = new BigNumber(1, rsaParameters.DP).ToByteArray();
                    rsaKey.Exponent2.Content = new BigNumber(1, rsaParameters.DQ).ToByteArray();
                    rsaKey.Coefficient.Content = new BigNumber(1, rsaParameters.InverseQ).ToByteArray();
                    rsaKey.OtherPrimes.AllowEncoding = false;
                    // The encoded RSA key becomes the content of an outer structure with version
                    // 0, the RSA algorithm OID and no attributes, and that structure is then
                    // wrapped as PEM.
                    return ByteArrayHelper.ToAsciiString(ByteArrayHelper.ToPem(new CertificationRequest
                    {
                        Version =
                        {
                            Value = 0
                        },
                        Subject =
                        {
                            Algorithm =
                            {
                                Id = "1.2.840.113549.1.1.1"
                            }
                        },
                        PublicKeyInfo =
                        {
                            Content = rsaKey.GetBytes()
                        },
                        Attributes =
                        {
                            AllowEncoding = false
                        }
                    }.GetBytes(), "PRIVATE KEY"));
                }

                if (certificate.PrivateKey is System.Security.Cryptography.DSA)
                {
                    // For DSA the domain parameters P, Q and G go into the algorithm parameters,
                    // and the private value X is encoded on its own as an integer in the key
                    // content.
                    System.Security.Cryptography.DSAParameters dsaParameters = ((System.Security.Cryptography.DSACryptoServiceProvider)certificate.PrivateKey).ExportParameters(true);
                    DsaParameters domainParameters = new DsaParameters();
                    domainParameters.P.Content = new BigNumber(1, dsaParameters.P).ToByteArray();
                    domainParameters.Q.Content = new BigNumber(1, dsaParameters.Q).ToByteArray();
                    domainParameters.G.Content = new BigNumber(1, dsaParameters.G).ToByteArray();
                    SignedInteger privateValue = new SignedInteger();
                    privateValue.Content = new BigNumber(1, dsaParameters.X).ToByteArray();
                    CertificationRequest keyInfo = new CertificationRequest
                    {
                        Version =
                        {
                            Value = 0
                        },
                        Subject =
                        {
                            Algorithm =
                            {
                                Id = "1.2.840.10040.4.1"
                            }
                        }
                    };
                    keyInfo.Subject.Parameters.SetAllowEncoding(true);
                    keyInfo.Subject.Parameters = domainParameters;
                    keyInfo.PublicKeyInfo.Content = privateValue.GetBytes();
                    keyInfo.Attributes.AllowEncoding = false;
                    return ByteArrayHelper.ToAsciiString(ByteArrayHelper.ToPem(keyInfo.GetBytes(), "PRIVATE KEY"));
                }
            }

            return "";
        }

        /// <summary>
        /// True only when a name match exists and the last match has a private key;
        /// ComputeSignature uses this to decide whether to load private RSA values.
        /// </summary>
        public bool HasEntry(string name)
        {
            X509Certificate2 certificate = null;
            foreach (X509Certificate2 candidate in store.Certificates)
            {
                if (name.Equals(candidate.FriendlyName) || name.Equals(candidate.Subject))
                {
                    certificate = candidate;
                }
            }

            return certificate != null && certificate.HasPrivateKey;
        }

        /// <summary>
        /// Returns the CSP key container name of the matched certificate's private key; returns
        /// empty when nothing matches or the certificate has no private key.
        /// </summary>
        public string GetPath(string name)
        {
            X509Certificate2 certificate = null;
            foreach (X509Certificate2 candidate in store.Certificates)
            {
                if (name.Equals(candidate.FriendlyName) || name.Equals(candidate.Subject))
                {
                    certificate = candidate;
                }
            }

            if (certificate != null && certificate.HasPrivateKey)
            {
                return ((System.Security.Cryptography.ICspAsymmetricAlgorithm)certificate.PrivateKey).CspKeyContainerInfo.KeyContainerName;
            }

            return "";
        }

        /// <summary>
        /// Looks up by subject or public key bytes and returns that certificate's public key as PEM
        /// labelled PUBLIC KEY, or empty. An exact subject match or key match replaces any earlier
        /// result; containment counts only while nothing has matched. ComputeSignature treats a
        /// non-empty result as a sign that public RSA values are available.
        /// </summary>
        public string GetSignature(string subject, byte[] publicKey)
        {
            X509Certificate2 certificate = null;
            foreach (X509Certificate2 candidate in store.Certificates)
            {
                if (subject.Equals(candidate.Subject))
                {
                    certificate = candidate;
                }
                else if (certificate == null && CertificateEncoder.ContainsDistinguishedName(subject, candidate.Subject))
                {
                    certificate = candidate;
                }
                else if (ByteArrayHelper.BytesEqual(publicKey, candidate.PublicKey.EncodedKeyValue.RawData))
                {
                    certificate = candidate;
                }
            }

            if (certificate != null)
            {
                if (certificate.PublicKey.Oid.Value.Equals("1.2.840.113549.1.1.1"))
                {
                    // GetPublicKey gives the bare key bytes, and the new array starts zeroed, so
                    // copying at offset 1 leaves one zero byte in front, which is the unused-bits
                    // count a DER BIT STRING carries.
                    byte[] keyBytes = certificate.GetPublicKey();
                    byte[] paddedKey = new byte[keyBytes.Length + 1];
                    System.Array.Copy(keyBytes, 0, paddedKey, 1, keyBytes.Length);
                    return ByteArrayHelper.ToAsciiString(ByteArrayHelper.ToPem(new SubjectPublicKeyInfo
                    {
                        AlgorithmId =
                        {
                            Algorithm =
                            {
                                Id = "1.2.840.113549.1.1.1"
                            }
                        },
                        PublicKey =
                        {
                            Content = paddedKey
                        }
                    }.GetBytes(), "PUBLIC KEY"));
                }

                // For DSA the domain parameters are decoded from the certificate's encoded
                // parameters and placed in the algorithm identifier next to the padded key.
                if (certificate.PublicKey.Oid.Value.Equals("1.2.840.10040.4.1"))
                {
                    Asn1Element parameters = new Asn1Element();
                    parameters.SetTag(48);
                    parameters.DecodeComplete(certificate.PublicKey.EncodedParameters.RawData);
                    byte[] dsaKeyBytes = certificate.GetPublicKey();
                    byte[] paddedDsaKey = new byte[dsaKeyBytes.Length + 1];
                    System.Array.Copy(dsaKeyBytes, 0, paddedDsaKey, 1, dsaKeyBytes.Length);
                    SubjectPublicKeyInfo dsaKeyInfo = new SubjectPublicKeyInfo
                    {
                        AlgorithmId =
                        {
                            Algorithm =
                            {
                                Id = "1.2.840.10040.4.1"
                            },
                            Parameters =
                            {
                                AllowEncoding = true,
                                Tag = 48
                            }
                        }
                    };
                    dsaKeyInfo.AlgorithmId.Parameters = parameters;
                    dsaKeyInfo.PublicKey.Content = paddedDsaKey;
                    return ByteArrayHelper.ToAsciiString(ByteArrayHelper.ToPem(dsaKeyInfo.GetBytes(), "PUBLIC KEY"));
                }
            }

            return "";
        }

        /// <summary>
        /// Maps the key algorithm OID to the names used here: the RSA OID to "RSA_RSA", the DSA OID
        /// to "X957_DSA", and anything else to an empty string.
        /// </summary>
        protected internal string GetKeyAlgorithmName(X509Certificate2 certificate)
        {
            string algorithm = certificate.GetKeyAlgorithm();
            if (algorithm.Equals("1.2.840.113549.1.1.1"))
            {
                return "RSA_RSA";
            }

            if (algorithm.Equals("1.2.840.10040.4.1"))
            {
                return "X957_DSA";
            }

            return "";
        }

        /// <summary>
        /// Any failure while parsing the certificate or reading the constraint yields 0, so a zero
        /// result can mean either a zero constraint or an error.
        /// </summary>
        protected internal int GetPathLength(X509Certificate2 certificate)
        {
            try
            {
                return new CertificateEntry(certificate.RawData).X509Cert.GetPathLengthConstraint();
            }
            catch (System.Exception)
            {
            }

            return 0;
        }

        protected internal string GetSignatureAlgorithm(X509Certificate2 certificate)
        {
            return CertificateEncoder.GetSignatureAlgorithmName(certificate.SignatureAlgorithm.Value);
        }

        /// <summary>
        /// Versions 1 to 3 map to "V1" to "V3"; any other value gives an empty string.
        /// </summary>
        protected internal string GetVersionString(X509Certificate2 certificate)
        {
            switch (certificate.Version)
            {
                case 1:
                    return "V1";
                case 2:
                    return "V2";
                case 3:
                    return "V3";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Reports each certificate in the store to sink, in store order, as PEM, together with the
        /// issuer and subject DNs, the signature algorithm and the private-key flag, all parsed
        /// from that PEM by CertificateManager.
        /// </summary>
        public virtual void RegisterListener(CertSink sink)
        {
            for (int index = 0; index < store.Certificates.Count; index++)
            {
                byte[] pem = ByteArrayHelper.ToPem(store.Certificates[index].RawData, "CERTIFICATE");
                CertificateManager manager = new CertificateManager(pem);
                sink.OnCertificate(pem, manager.GetIssuerDistinguishedName(), manager.GetSubjectDistinguishedName(), manager.GetSignatureAlgorithm(), manager.HasPrivateKey());
            }
        }

        /// <summary>
        /// Uses the same name match as GetLabel but returns a key object built from the exported
        /// parameters instead of PEM text. Returns null when nothing matches, there is no private
        /// key, or the key is neither RSA nor DSA. ComputeSignature calls it with the found
        /// certificate's display name.
        /// </summary>
        public IPrivateKey GetEntryStore(string name)
        {
            X509Certificate2 certificate = null;
            foreach (X509Certificate2 candidate in store.Certificates)
            {
                if (name.Equals(candidate.FriendlyName) || name.Equals(candidate.Subject))
                {
                    certificate = candidate;
                }
            }

            if (certificate != null)
            {
                if (certificate.PrivateKey is System.Security.Cryptography.RSA)
                {
                    System.Security.Cryptography.RSAParameters rsaParameters = ((System.Security.Cryptography.RSA)certificate.PrivateKey).ExportParameters(true);
                    // The RSA spec receives the modulus, both exponents, both primes, both CRT
                    // exponents and the coefficient, in that order.
                    EdDsaKeyBase rsaSpec = new RsaCrtKeySpec(new BigNumber(1, rsaParameters.Modulus), new BigNumber(1, rsaParameters.Exponent), new BigNumber(1, rsaParameters.D), new BigNumber(1, rsaParameters.P), new BigNumber(1, rsaParameters.Q), new BigNumber(1, rsaParameters.DP), new BigNumber(1, rsaParameters.DQ), new BigNumber(1, rsaParameters.InverseQ));
                    return AsymmetricKeyFactory.GetInstance("RSA").GeneratePrivate(rsaSpec);
                }

                if (certificate.PrivateKey is System.Security.Cryptography.DSA)
                {
                    System.Security.Cryptography.DSAParameters dsaParameters = ((System.Security.Cryptography.DSA)certificate.PrivateKey).ExportParameters(true);
                    EdDsaKeyBase dsaSpec = new DsaPrivateKeySpec(new BigNumber(1, dsaParameters.X), new BigNumber(1, dsaParameters.P), new BigNumber(1, dsaParameters.Q), new BigNumber(1, dsaParameters.G));
                    return AsymmetricKeyFactory.GetInstance("DSA").GeneratePrivate(dsaSpec);
                }
            }

            return null;
        }

        /// <summary>
        /// Selects a certificate the same way GetSignature does but returns a public key object
        /// instead of PEM; ExportParameters(false) reads only public values. Returns null when
        /// nothing matches or the key is neither RSA nor DSA.
        /// </summary>
        public IPublicKey GetBufferSource(string subject, byte[] publicKey)
        {
            X509Certificate2 certificate = null;
            foreach (X509Certificate2 candidate in store.Certificates)
            {
                if (subject.Equals(candidate.Subject))
                {
                    certificate = candidate;
                }
                else if (certificate == null && CertificateEncoder.ContainsDistinguishedName(subject, candidate.Subject))
                {
                    certificate = candidate;
                }
                else if (ByteArrayHelper.BytesEqual(publicKey, candidate.PublicKey.EncodedKeyValue.RawData))
                {
                    certificate = candidate;
                }
            }

            if (certificate != null)
            {
                if (certificate.PublicKey.Key is System.Security.Cryptography.RSA)
                {
                    System.Security.Cryptography.RSAParameters rsaParameters = ((System.Security.Cryptography.RSA)certificate.PublicKey.Key).ExportParameters(false);
                    BigNumber modulus = new BigNumber(1, rsaParameters.Modulus);
                    BigNumber exponent = new BigNumber(1, rsaParameters.Exponent);
                    EdDsaKeyBase rsaSpec = new RsaPublicKeySpec(modulus, exponent);
                    return AsymmetricKeyFactory.GetInstance("RSA").GeneratePublic(rsaSpec);
                }

                if (certificate.PublicKey.Key is System.Security.Cryptography.DSA)
                {
                    System.Security.Cryptography.DSAParameters dsaParameters = ((System.Security.Cryptography.DSA)certificate.PublicKey.Key).ExportParameters(false);
                    BigNumber y = new BigNumber(1, dsaParameters.Y);
                    BigNumber p = new BigNumber(1, dsaParameters.P);
                    BigNumber q = new BigNumber(1, dsaParameters.Q);
                    BigNumber g = new BigNumber(1, dsaParameters.G);
                    EdDsaKeyBase dsaSpec = new DsaPublicKeySpec(y, p, q, g);
                    return AsymmetricKeyFactory.GetInstance("DSA").GeneratePublic(dsaSpec);
                }
            }

            return null;
        }

        /// <summary>
        /// This store exposes no handle, so both the getter and SetHandle throw.
        /// </summary>
        public nint GetHandle()
        {
            throw new CngException(ErrorNotSupported, "Functionality not available");
        }

        public void SetHandle(nint handle)
        {
            throw new CngException(ErrorNotSupported, "Functionality not available");
        }

        /// <summary>
        /// Returns -1 without counting the store.
        /// </summary>
        public int GetCount()
        {
            return -1;
        }

        /// <summary>
        /// Returns the chain leaf first: the last certificate matching name, then each issuer
        /// BuildChain finds. The chain ends at a self-issued certificate or where no issuer is
        /// found, and the array is empty when name matches nothing.
        /// </summary>
        public CertificateManager[] GetRoutes(string name)
        {
            Asn1Io.ChunkList chain = new Asn1Io.ChunkList();
            X509Certificate2 certificate = null;
            foreach (X509Certificate2 candidate in store.Certificates)
            {
                if (name.Equals(candidate.FriendlyName) || name.Equals(candidate.Subject))
                {
                    certificate = candidate;
                }
            }

            if (certificate != null)
            {
                byte[] pem = ByteArrayHelper.ToPem(certificate.RawData, "CERTIFICATE");
                chain.Add(new CertificateManager(pem));
                BuildChain(certificate, chain);
            }

            return (CertificateManager[])chain.ToArray(typeof(CertificateManager));
        }

        /// <summary>
        /// Recursive, and stops at a certificate whose subject text equals its issuer text.
        /// Otherwise it searches the current-user stores and then the local-machine stores for a
        /// certificate whose subject equals this issuer and that VerifyCertificate accepts for this
        /// certificate. It appends the first such certificate, follows it and returns; if none is
        /// accepted, the chain ends here.
        /// </summary>
        private void BuildChain(X509Certificate2 certificate, Asn1Io.ChunkList chain)
        {
            string subject = certificate.Subject;
            string issuer = certificate.Issuer;
            if (subject.Equals(issuer))
            {
                return;
            }

            CertSink sink = new CertSink(null, new object());
            string[] userStores = null;
            // On Windows the store names come from the sink as text split on CrLfText; elsewhere a
            // fixed list of store names is searched.
            if (ConfigurableProvider.IsWindows())
            {
                userStores = ByteArrayHelper.Split(sink.GetUserStoreNames(), CrLfText, true, false);
            }
            else
            {
                userStores = new string[] { "My", "AddressBook", "AuthRoot", "CertificateAuthority", "TrustedPeople", "TrustedPublisher", "Root", "Intermediate" };
            }

            for (int storeIndex = 0; storeIndex < userStores.Length; storeIndex++)
            {
                X509Store userStore = new X509Store(userStores[storeIndex], StoreLocation.CurrentUser);
                userStore.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 candidate in userStore.Certificates)
                {
                    if (issuer.Equals(candidate.Subject))
                    {
                        byte[] pem = ByteArrayHelper.ToPem(candidate.RawData, "CERTIFICATE");
                        // The store is closed before verification, so the early return below
                        // leaves it closed.
                        userStore.Close();
                        if (CertificateEncoder.VerifyCertificate(certificate.RawData, pem))
                        {
                            chain.Add(new CertificateManager(pem));
                            BuildChain(candidate, chain);
                            return;
                        }
                    }
                }

                userStore.Close();
            }

            string[] machineStores = null;
            if (ConfigurableProvider.IsWindows())
            {
                machineStores = ByteArrayHelper.Split(sink.GetMachineStoreNames(), CrLfText, true, false);
            }
            else
            {
                // Off Windows only the machine Root store is searched.
                machineStores = new string[] { "Root" };
            }

            for (int storeIndex = 0; storeIndex < machineStores.Length; storeIndex++)
            {
                X509Store machineStore = new X509Store(machineStores[storeIndex], StoreLocation.LocalMachine);
                machineStore.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 candidate in machineStore.Certificates)
                {
                    if (issuer.Equals(candidate.Subject))
                    {
                        byte[] pem = ByteArrayHelper.ToPem(candidate.RawData, "CERTIFICATE");
                        machineStore.Close();
                        if (CertificateEncoder.VerifyCertificate(certificate.RawData, pem))
                        {
                            chain.Add(new CertificateManager(pem));
                            BuildChain(candidate, chain);
                            return;
                        }
                    }
                }

                machineStore.Close();
            }
        }

        /// <summary>
        /// Generates a certificate and key as PFX bytes from the given fields, protected with
        /// storePassword, and loads it with an exportable, persisted key. The key goes into the
        /// user or machine key set to match the store's location, and the certificate is added to
        /// the store.
        /// </summary>
        public void OpenConnection(string subject, int serialNumber, int startDays, int validityDays, CertificateManager issuer, CertificateAttributes attributes, Asn1Io.ChunkList extensions, string label, int keyUsage, string signatureAlgorithm, string keyPassword)
        {
            byte[] pfx = CertificateEncoder.ConvertKeyBlob(subject, serialNumber, storePassword, startDays, validityDays, issuer, attributes, extensions, keyUsage, signatureAlgorithm, keyPassword);
            X509Certificate2 certificate = null;
            // An empty store password loads the PFX with a null password instead of the empty
            // string.
            if (storePassword.Length > 0)
            {
                certificate = new X509Certificate2(pfx, storePassword, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet | (store.Location == StoreLocation.CurrentUser ? X509KeyStorageFlags.UserKeySet : X509KeyStorageFlags.MachineKeySet));
            }
            else
            {
                certificate = new X509Certificate2(pfx, null as string, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet | (store.Location == StoreLocation.CurrentUser ? X509KeyStorageFlags.UserKeySet : X509KeyStorageFlags.MachineKeySet));
            }

            // Adding needs a read-write open; closing and then opening read-only gives back the
            // state the other methods expect.
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            store.Close();
            store.Open(OpenFlags.ReadOnly);
        }

        /// <summary>
        /// Exports the first certificate in store order whose subject contains subjectFilter, or
        /// the first certificate when the filter is "*", as PFX; an empty password exports with a
        /// null password. Returns empty bytes when nothing matches. The filter comes from the last
        /// FindCertificate call.
        /// </summary>
        public byte[] GetToken(string password)
        {
            byte[] exported = ConfigurableProvider.EmptyBytes;
            store.Open(OpenFlags.ReadWrite);
            foreach (X509Certificate2 certificate in store.Certificates)
            {
                if (subjectFilter.Equals("*") || CertificateEncoder.ContainsDistinguishedName(subjectFilter, certificate.Subject))
                {
                    exported = certificate.Export(X509ContentType.Pfx, password.Length == 0 ? null : password);
                    break;
                }
            }

            store.Close();
            store.Open(OpenFlags.ReadOnly);
            return exported;
        }

        /// <summary>
        /// Accepts the PFX either raw or as Base64 text. Latin-1 maps each byte to one character,
        /// so the Base64 check sees the bytes unchanged, and text that passes is decoded before
        /// loading.
        /// </summary>
        public void ImportPfx(byte[] data, string password, string friendlyName)
        {
            string text = ByteArrayHelper.ToLatin1String(data);
            if (CertificateEncoder.IsBase64String(text))
            {
                data = ByteArrayHelper.FromBase64(text);
            }

            store.Open(OpenFlags.ReadWrite);
            X509Certificate2 certificate = new X509Certificate2(data, password.Length == 0 ? null : password, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet | (store.Location == StoreLocation.CurrentUser ? X509KeyStorageFlags.UserKeySet : X509KeyStorageFlags.MachineKeySet));
            store.Add(certificate);
            store.Close();
            store.Open(OpenFlags.ReadOnly);
        }

        /// <summary>
        /// Works like OpenConnection, except that the key password passed to ConvertKeyBlob is
        /// always empty.
        /// </summary>
        public void OpenSession(string subject, int serialNumber, int startDays, int validityDays, CertificateManager issuer, CertificateAttributes attributes, Asn1Io.ChunkList extensions, string label, int keyUsage, string signatureAlgorithm)
        {
            byte[] pfx = CertificateEncoder.ConvertKeyBlob(subject, serialNumber, storePassword, startDays, validityDays, issuer, attributes, extensions, keyUsage, signatureAlgorithm, "");
            X509Certificate2 certificate = null;
            if (storePassword.Length > 0)
            {
                certificate = new X509Certificate2(pfx, storePassword, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet | (store.Location == StoreLocation.CurrentUser ? X509KeyStorageFlags.UserKeySet : X509KeyStorageFlags.MachineKeySet));
            }
            else
            {
                certificate = new X509Certificate2(pfx, null as string, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet | (store.Location == StoreLocation.CurrentUser ? X509KeyStorageFlags.UserKeySet : X509KeyStorageFlags.MachineKeySet));
            }

            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            store.Close();
            store.Open(OpenFlags.ReadOnly);
        }

        /// <summary>
        /// Issues a certificate from a PEM certificate request and signs it with RSA using state
        /// from the last FindCertificate: its reversed subject becomes the issuer, its display name
        /// locates the private key, and the stored subject filter and key bytes locate the public
        /// key. Returns the certificate as PEM text, or null when neither key is found.
        /// </summary>
        public string ComputeSignature(byte[] request, int serialNumber, int startDays, int validityDays, string signatureAlgorithm)
        {
            byte[] requestData = ByteArrayHelper.FromPem(request, "NEW CERTIFICATE REQUEST");
            KeyContainer container = new KeyContainer();
            container.DecodeComplete(requestData);
            Asn1Integer version = new Asn1Integer();
            // Version value 2 is how X.509 encodes a version 3 certificate.
            version.Value = 2;
            SignerInfo2 certificate = new SignerInfo2();
            certificate.TbsCertificate.VersionTag.Inner = version;
            certificate.TbsCertificate.SerialNumber.Content = new BigNumber(1, ByteArrayHelper.IntToBytes(serialNumber)).ToByteArray();
            certificate.TbsCertificate.SignatureAlgorithm.Algorithm.Id = CertificateEncoder.GetSignatureOid(signatureAlgorithm);
            certificate.TbsCertificate.Issuer.Names = CertificateEncoder.ParseDistinguishedName(currentAttributes.GetEmail());
            // timeTag works as an output slot: FormatAsn1Time writes the time tag it chose into
            // element 0, and that tag is copied onto each validity field right after.
            int[] timeTag = new int[1];
            Asn1Time notBefore = certificate.TbsCertificate.Validity.NotBefore;
            notBefore.Time = CertificateEncoder.FormatAsn1Time(System.DateTime.UtcNow.AddDays(startDays), timeTag);
            certificate.TbsCertificate.Validity.NotBefore.Tag = timeTag[0];
            Asn1Time notAfter = certificate.TbsCertificate.Validity.NotAfter;
            // notAfter counts from the same start, so startDays 0 and validityDays 365 give a
            // window from now to 365 days later. UtcNow is read twice, so the two ends can differ
            // by the time between the reads.
            notAfter.Time = CertificateEncoder.FormatAsn1Time(System.DateTime.UtcNow.AddDays(startDays).AddDays(validityDays), timeTag);
            certificate.TbsCertificate.Validity.NotAfter.Tag = timeTag[0];
            certificate.TbsCertificate.Subject = container.Header.Subject;
            // The key algorithm is fixed to the RSA OID; only the key bits are taken from the
            // request.
            certificate.TbsCertificate.PublicKeyInfo.AlgorithmId.Algorithm.Id = "1.2.840.113549.1.1.1";
            certificate.TbsCertificate.PublicKeyInfo.PublicKey = container.Header.PublicKeyInfo.PublicKey;
            // The outer signature algorithm has to equal the one inside the signed part, so it is
            // copied from there.
            certificate.SignatureAlgorithm.Algorithm.Id = certificate.TbsCertificate.SignatureAlgorithm.Algorithm.Id;
            IndefiniteAttributeSet requestAttributes = container.Header.Attributes;
            // Request attributes, when there are any, are turned into extensions, and only then is
            // the extensions field enabled for encoding.
            if (requestAttributes != null && requestAttributes.GetElementCount() > 0)
            {
                certificate.TbsCertificate.CertificateExtensions.AllowEncoding = true;
                Extensions extensions = CertificateEncoder.ParseExtensionRequest(requestAttributes);
                certificate.TbsCertificate.CertificateExtensions.Content = extensions.GetBytes();
            }

            // Either key may be null; the method returns null only when both are.
            ISessionContext privateKey = (ISessionContext)GetEntryStore(currentAttributes.GetSerialNumber());
            RsaPublicKey publicKey = (RsaPublicKey)GetBufferSource(subjectFilter, encodedData);
            if (privateKey == null && publicKey == null)
            {
                return null;
            }

            System.Security.Cryptography.RSAParameters rsaParameters = new System.Security.Cryptography.RSAParameters();
            // Public values are loaded first when a public key was found. If a private key exists,
            // its modulus replaces the public one and the private exponent is added; the public
            // exponent, primes and CRT values are added only when the key exposes them through
            // IExtendedContext.
            if (GetSignature(subjectFilter, encodedData).Length > 0)
            {
                rsaParameters.Modulus = ToBytes(publicKey.GetSourceToken());
                rsaParameters.Exponent = ToBytes(publicKey.GetExponent());
            }

            if (HasEntry(currentAttributes.GetSerialNumber()))
            {
                rsaParameters.Modulus = ToBytes(privateKey.GetSourceToken());
                rsaParameters.D = ToBytes(privateKey.GetSessionHandle());
                if (privateKey is IExtendedContext)
                {
                    IExtendedContext crtKey = (IExtendedContext)privateKey;
                    rsaParameters.Exponent = ToBytes(crtKey.GetSourceHandle());
                    rsaParameters.P = ToBytes(crtKey.GetTargetHandle());
                    rsaParameters.Q = ToBytes(crtKey.GetRoutingHandle());
                    rsaParameters.DP = ToBytes(crtKey.GetAuthHandle());
                    rsaParameters.DQ = ToBytes(crtKey.GetTokenHandle());
                    rsaParameters.InverseQ = ToBytes(crtKey.GetFallbackHandle());
                }
            }

            // The signed part's bytes are signed with the hash algorithm that the default provider
            // creates for signatureAlgorithm.
            RsaManaged signer = new RsaManaged();
            signer.ImportParameters(rsaParameters);
            byte[] signature = signer.SignMessage(certificate.TbsCertificate.GetBytes(), CryptoProvider.GetDefaultProvider().CreateHashAlgorithm(signatureAlgorithm));
            // The signature is stored with one byte in front of it, except when it is empty.
            if (signature != null && signature.Length != 0)
            {
                byte[] paddedSignature = new byte[signature.Length + 1];
                Asn1Io.ArrayHelper.CopyArray(signature, 0, paddedSignature, 1, signature.Length);
                certificate.Signature.Content = paddedSignature;
            }
            else
            {
                certificate.Signature.Content = signature;
            }

            return ByteArrayHelper.ToAsciiString(ByteArrayHelper.ToPem(certificate.GetBytes(), "CERTIFICATE"));
        }

        /// <summary>
        /// Adds a PEM certificate to the store, bound to an existing RSA key in a CSP container;
        /// providerName may carry a ":type" suffix that GetProviderType strips. Throws when the
        /// container is not accessible, or when a container name is given and the certificate's
        /// public key blob differs from the container's.
        /// </summary>
        public void SendBuffer(byte[] certificateData, string containerName, string providerName, int keyNumber)
        {
            uint providerType = GetProviderType(ref providerName);
            System.Security.Cryptography.CspKeyContainerInfo containerInfo = new System.Security.Cryptography.CspKeyContainerInfo(new System.Security.Cryptography.CspParameters((int)providerType, providerName, containerName));
            System.Security.Cryptography.RSACryptoServiceProvider key;
            X509Certificate2 certificate;
            if (!containerInfo.Accessible)
            {
                string message = "Could not find key: a key with that name does not exist.";
                throw new CngException(221, message);
            }

            key = new System.Security.Cryptography.RSACryptoServiceProvider(new System.Security.Cryptography.CspParameters((int)providerType, providerName, containerName)
            {
                KeyNumber = keyNumber
            });
            certificate = new X509Certificate2(ByteArrayHelper.FromPem(certificateData, "CERTIFICATE"));
            if (!ByteArrayHelper.IsNullOrEmpty(containerName) && !ByteArrayHelper.BytesEqual((certificate.PublicKey.Key as System.Security.Cryptography.RSACryptoServiceProvider).ExportCspBlob(false), key.ExportCspBlob(false)))
            {
                throw new CngException(282, "The public key doesn't match!");
            }

            certificate.PrivateKey = key;
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            store.Close();
            store.Open(OpenFlags.ReadOnly);
        }

        /// <summary>
        /// Passes null through, so components that are absent leave the matching RSAParameters
        /// fields null.
        /// </summary>
        private static byte[] ToBytes(BigNumber value)
        {
            if (value == null)
            {
                return null;
            }

            return value.ToByteArray();
        }

        public System.Collections.Hashtable GetProperties()
        {
            return new System.Collections.Hashtable();
        }

        /// <summary>
        /// Works out a CSP provider type from providerName and may rewrite providerName. A null or
        /// empty name gives 1. "Some Provider:24" gives 24 and leaves providerName as "Some
        /// Provider". A suffix that does not parse, or a colon at index 0, leaves the name
        /// unchanged and falls through to the name table, which compares case-insensitively.
        /// Unknown names give 1.
        /// </summary>
        public static uint GetProviderType(ref string providerName)
        {
            if (string.IsNullOrEmpty(providerName))
            {
                return 1u;
            }

            int separator = providerName.IndexOf(':');
            if (separator > 0)
            {
                try
                {
                    uint providerType = uint.Parse(providerName.Substring(separator + 1));
                    providerName = providerName.Substring(0, separator);
                    return providerType;
                }
                catch (System.Exception)
                {
                }
            }

            if (string.Compare(providerName, "Microsoft Base DSS and Diffie-Hellman Cryptographic Provider", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
            {
                return 13u;
            }

            if (string.Compare(providerName, "Microsoft Base DSS Cryptographic Provider", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
            {
                return 3u;
            }

            if (string.Compare(providerName, "Microsoft DH SChannel Cryptographic Provider", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
            {
                return 18u;
            }

            if (string.Compare(providerName, "Microsoft Enhanced DSS and Diffie-Hellman Cryptographic Provider", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
            {
                return 13u;
            }

            if (string.Compare(providerName, "Microsoft Enhanced RSA and AES Cryptographic Provider", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
            {
                return 24u;
            }

            if (string.Compare(providerName, "Microsoft RSA SChannel Cryptographic Provider", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
            {
                return 12u;
            }

            return 1u;
        }
    }
}
