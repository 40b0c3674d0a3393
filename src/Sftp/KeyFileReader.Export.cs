/*
 * Converts keys and certificates into export formats, generates new key pairs, and parses DER, XML
 * key and PEM-style text. ExportCertificateOrKey is the main entry point. It picks a branch by
 * comparing the format name without regard to case, checks what the CertificateCollection holds,
 * and hands the active key or certificate to a format writer. Its PEM branch calls the method
 * again with a concrete format. BuildCapiKeyBlob writes RSA and DSA private keys as little-endian
 * blobs through WriteReversed. The chain helpers link certificates to issuers through IsSignedBy,
 * and the small text readers near the end take apart armored and header-style text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Collections;

namespace Sftp
{
    internal partial class KeyFileReader
    {
        /// <summary>
        /// Builds a private key blob in which every integer is stored little-endian. The blob has a
        /// fixed 8-byte header and a four-character tag per algorithm, then length fields, then the
        /// key integers, each reversed and zero-padded by WriteReversed to a width derived from the
        /// key size. A key that is neither RSA nor DSA returns ConnectionDefaults.EmptyBytes
        /// instead of throwing.
        /// </summary>
        public static byte[] BuildCapiKeyBlob(CryptoKeyStore key)
        {
            ByteBuffer buffer = new ByteBuffer();
            if (key.IsRsa())
            {
                RSAParameters rsa = key.ExportRsaPrivateParameters();
                // All lengths below are measured after this call, so they depend on the arrays it
                // leaves in rsa.
                BigNumberHelper.NormalizeRsaParameters(ref rsa);
                // Rounds the modulus size to a multiple of 512 bits, with an 8-bit allowance so
                // that one byte more or less still lands on the same size. A 256-byte modulus
                // gives (2048+8)/512*512 = 2048. A 257-byte one with a leading zero gives
                // (2056+8)/512*512 = 2048, and a 255-byte one gives (2040+8)/512*512 = 2048.
                int bitLength = (rsa.Modulus.Length * 8 + 8) / 512 * 512;
                BigNumber prime = new BigNumber(1, rsa.P);
                BigNumber inverseQ = new BigNumber(1, rsa.InverseQ);
                // The coefficient written is InverseQ reduced modulo P, so a value at or above P
                // is brought into the range 0 to P-1 before it is serialized.
                BigNumber coefficient = inverseQ.Mod(prime);
                // Fixed header bytes for the RSA blob, written exactly as listed.
                buffer.Write(new byte[]
                {
                    7,
                    2,
                    0,
                    0,
                    0,
                    164,
                    0,
                    0
                });
                buffer.WriteAscii("RSA2");
                // The 4-byte bit length is followed by the public exponent, which is built from
                // the first four bytes of rsa.Exponent.
                buffer.Write(ByteUtil.ToBytes(bitLength, 4));
                int exponent = ByteUtil.ToInt32(rsa.Exponent, 0, 4);
                buffer.Write(ByteUtil.ToBytes(exponent, 4));
                // The modulus and the private exponent are padded to bitLength/8 bytes, while the
                // five CRT values use bitLength / BrainpoolP384Id. The order of these writes is
                // the field order of the blob.
                WriteReversed(buffer, rsa.Modulus, bitLength / 8);
                WriteReversed(buffer, rsa.P, bitLength / BrainpoolP384Id);
                WriteReversed(buffer, rsa.Q, bitLength / BrainpoolP384Id);
                WriteReversed(buffer, rsa.DP, bitLength / BrainpoolP384Id);
                WriteReversed(buffer, rsa.DQ, bitLength / BrainpoolP384Id);
                // The reduced coefficient is a BigNumber, so it is turned back into bytes before
                // it can be reversed and padded like the other values.
                byte[] coefficientBytes = BigNumberHelper.ToByteArray(coefficient);
                WriteReversed(buffer, coefficientBytes, bitLength / BrainpoolP384Id);
                WriteReversed(buffer, rsa.D, bitLength / 8);
                return buffer.ToArray();
            }
            if (key.IsDsa())
            {
                DSAParameters dsa = key.ExportDsaPrivateParameters();
                BigNumberHelper.NormalizeDsaParameters(ref dsa);
                // Leading zero bytes are removed so that the bit lengths written below reflect
                // each integer's real size. p, q and x are then written at their own length, and g
                // and y are padded to bitLength/8.
                byte[] p = BigNumberHelper.TrimLeadingZeros(dsa.P);
                byte[] q = BigNumberHelper.TrimLeadingZeros(dsa.Q);
                byte[] g = BigNumberHelper.TrimLeadingZeros(dsa.G);
                byte[] y = BigNumberHelper.TrimLeadingZeros(dsa.Y);
                byte[] x = BigNumberHelper.TrimLeadingZeros(dsa.X);
                // Rounds p's bit size to a multiple of 64 with the same 8-bit allowance. A
                // 128-byte p gives (1024+8)/64*64 = 1024, so g and y are padded to 128 bytes each.
                int bitLength = (p.Length * 8 + 8) / 64 * 64;
                // Fixed header bytes for the DSA blob, written exactly as listed.
                buffer.Write(new byte[]
                {
                    7,
                    3,
                    0,
                    0,
                    0,
                    34,
                    0,
                    0
                });
                buffer.WriteAscii("DSS4");
                // Bit lengths come from the trimmed byte counts; for example, a 20-byte q is
                // written as 160.
                buffer.Write(ByteUtil.ToBytes(p.Length * 8, 4));
                buffer.Write(ByteUtil.ToBytes(q.Length * 8, 4));
                // The zero field, the bit length of x, the four bytes of byte.MaxValue and the 20
                // zero bytes are fixed layout fields that precede the integers.
                buffer.Write(new byte[4]);
                buffer.Write(ByteUtil.ToBytes(x.Length * 8, 4));
                buffer.Write(new byte[]
                {
                    byte.MaxValue,
                    byte.MaxValue,
                    byte.MaxValue,
                    byte.MaxValue
                });
                buffer.Write(new byte[20]);
                // Because p, q and x pass their own lengths, WriteReversed adds no padding to
                // them.
                WriteReversed(buffer, p, p.Length);
                WriteReversed(buffer, q, q.Length);
                WriteReversed(buffer, g, bitLength / 8);
                WriteReversed(buffer, y, bitLength / 8);
                WriteReversed(buffer, x, x.Length);
                return buffer.ToArray();
            }
            return ConnectionDefaults.EmptyBytes;
        }

        /// <summary>
        /// Reverses data in place, so the caller's array stays in little-endian order afterwards.
        /// It then writes the array and appends zero bytes up to length. For example, data {01, 02}
        /// with length 4 writes 02 01 00 00. When data is longer than length, only the first length
        /// bytes of the reversed array are written.
        /// </summary>
        private static void WriteReversed(ByteBuffer buffer, byte[] data, int length)
        {
            int padding = 0;
            if (data.Length < length)
            {
                padding = length - data.Length;
                // length shrinks to data.Length so that the copy reads only existing bytes, and
                // the padding loop supplies the high-order zeros.
                length -= padding;
            }
            Array.Reverse(data);
            buffer.WriteBytes(data, 0, length);
            for (int i = 0; i < padding; i++)
            {
                buffer.WriteByte(0);
            }
        }

        /// <summary>
        /// Loads PEM key text into a fresh CryptoKeyStore and re-exports it through ExportKeyString
        /// as PKCS1 text. Nothing is caught here, so errors from LoadPemKey reach the caller.
        /// </summary>
        public static string ConvertKeyToPkcs1String(string keyText)
        {
            CryptoKeyStore key = new CryptoKeyStore();
            LoadPemKey(key, keyText);
            return ExportKeyString(key, "PKCS1");
        }

        /// <summary>
        /// Uses the same load step as the PKCS1 conversion, then encodes the key as PPK with the
        /// given password and comment and turns the returned bytes into a string.
        /// </summary>
        public static string ConvertKeyToPpkString(string keyText, string password, string comment)
        {
            CryptoKeyStore key = new CryptoKeyStore();
            LoadPemKey(key, keyText);
            return ByteUtil.GetString(ExportPpk(key, password, comment));
        }

        /// <summary>
        /// Returns the store's content encoded in the requested format. 'Auto' chooses a form from
        /// what the store holds. Format names starting with openssh, ssh2publickey or
        /// ssh2privatekey may carry a '|N' suffix that sets the line length. Any name, or any store
        /// content, that reaches the end of the branches without returning throws CryptoException
        /// with 'Unsupported export format'.
        /// </summary>
        public static byte[] ExportCertificateOrKey(CertificateCollection store, string format, bool includePrivateKey, string password, Hashtable options, string pbeAlgorithm, string macAlgorithm)
        {
            // An empty store is rejected before any format is looked at.
            if (store.IsEmpty())
            {
                throw new CryptoException(288, "A valid certificate must be loaded before exporting.");
            }
            // When HasShroudedEntry is true, every private-key export fails here, whatever the
            // format.
            if (includePrivateKey && store.HasShroudedEntry())
            {
                throw new CryptoException(288, "Cannot export PKCS#11 certificate's private key");
            }
            // This comment feeds the SSH public key, SSH2 private key and PPK outputs. When the
            // 'Comment' option is absent, it is an empty string.
            string comment = DictionaryHelper.Get(options, "Comment") == null ? "" : ((string)DictionaryHelper.Get(options, "Comment"));
            // Auto tries these in order: PFX when a PKCS#12 entry exists and the private key is
            // wanted; the certificate as PEM when certificate bytes exist; then PKCS8 private or
            // public for a key-only store. A store that matches none of these goes on to the final
            // unsupported-format exception.
            if (ByteUtil.EqualsIgnoreCase(format, "Auto"))
            {
                if (store.HasPkcs12Entry())
                {
                    if (includePrivateKey)
                    {
                        return ExportPfx(store.CurrentCertificate().Data.Asn, password, store.GetActiveKey(), null, pbeAlgorithm, macAlgorithm);
                    }
                }
                if (store.GetCertificateData().Length > 0)
                {
                    return ByteUtil.ToPem(store.GetCertificateData(), "CERTIFICATE");
                }
                if (store.HasKeyOnly())
                {
                    if (includePrivateKey)
                    {
                        if (!store.HasExportableKey())
                        {
                            throw new CryptoException(288, "Cannot export public key to PKCS8 private key format.");
                        }
                        return ByteUtil.GetBytes(ExportPkcs8PrivateKey(store.GetActiveKey(), password));
                    }
                    else
                    {
                        return ByteUtil.GetBytes(ExportPkcs8PublicKey(store.GetActiveKey()));
                    }
                }
            }
            else
            {
                // PFX and PKCS12 are the same branch; the key is passed whenever one exists,
                // regardless of includePrivateKey.
                if (ByteUtil.EqualsIgnoreCase(format, "PFX") || ByteUtil.EqualsIgnoreCase(format, "PKCS12"))
                {
                    if (store.HasPkcs12Entry())
                    {
                        return ExportPfx(store.CurrentCertificate().Data.Asn, password, store.GetActiveKey(), null, pbeAlgorithm, macAlgorithm);
                    }
                    // With no certificate, a placeholder certificate is built from the key, using
                    // the 'FakeCertSubject' option as its subject (null when absent). The key
                    // itself is packed into the PFX only when HasKeyData is true.
                    if (store.HasKeyOnly())
                    {
                        string fakeSubject = (string)DictionaryHelper.Get(options, "FakeCertSubject");
                        CertificateAsn fakeCertificate = CreateFakeCertificate(store.GetActiveKey(), fakeSubject);
                        if (!store.GetActiveKey().HasKeyData())
                        {
                            return ExportPfx(fakeCertificate, password, null, null, pbeAlgorithm, macAlgorithm);
                        }
                        return ExportPfx(fakeCertificate, password, store.GetActiveKey(), null, pbeAlgorithm, macAlgorithm);
                    }
                    else if (store.HasCertificateOnly())
                    {
                        // A certificate with no key is packed into a PFX without a private key.
                        return ExportPfx(store.CurrentCertificate().Data.Asn, password, null, null, pbeAlgorithm, macAlgorithm);
                    }
                }
                else
                {
                    if (ByteUtil.EqualsIgnoreCase(format, "P7B"))
                    {
                        // A store that already holds a list is returned in its stored encoding,
                        // unchanged. Otherwise a new empty PKCS#7 structure receives the single
                        // certificate.
                        if (store.HasListEntry())
                        {
                            return store.GetEncodedData();
                        }
                        if (store.HasKeyOnly())
                        {
                            throw new CryptoException(288, "Cannot export key to P7B format.");
                        }
                        Asn1Item pkcs7 = Pkcs7Store.CreateEmpty();
                        Pkcs7Store.AddCertificate(pkcs7, store.GetCertificateData());
                        return pkcs7.GetEncoded();
                    }
                    else
                    {
                        if (ByteUtil.EqualsIgnoreCase(format, "X509"))
                        {
                            // X509 output is the certificate as PEM; a store holding only a key
                            // cannot produce it.
                            if (store.HasKeyOnly())
                            {
                                throw new CryptoException(288, "Cannot export key to X509 format.");
                            }
                            return ByteUtil.ToPem(store.GetCertificateData(), "CERTIFICATE");
                        }
                        else
                        {
                            if (ByteUtil.EqualsIgnoreCase(format, "XML"))
                            {
                                // For public output with certificate bytes present, the result is
                                // an X509Data element around the Base64 certificate. Otherwise RSA
                                // or DSA key values are written, public or private according to
                                // includePrivateKey. A store with no active key and no usable
                                // certificate falls through to the unsupported-format exception.
                                if (!includePrivateKey && store.GetCertificateData().Length > 0)
                                {
                                    return ByteUtil.GetBytes("<X509Data><X509Certificate>" + ByteUtil.GetString(ByteUtil.Base64Encode(store.GetCertificateData())) + "</X509Certificate></X509Data>");
                                }
                                if (store.GetActiveKey() != null)
                                {
                                    if (includePrivateKey && !store.HasExportableKey())
                                    {
                                        throw new CryptoException(288, "Cannot export public key to XML private key format.");
                                    }
                                    if (store.HasRsaKey())
                                    {
                                        if (!includePrivateKey)
                                        {
                                            return ByteUtil.GetBytes(RsaToXml(store.ExportRsaPublicParameters(), false));
                                        }
                                        return ByteUtil.GetBytes(RsaToXml(store.ExportRsaPrivateParameters(), true));
                                    }
                                    else
                                    {
                                        // Only RSA and DSA have an XML key form here; any other
                                        // key type throws.
                                        if (!store.HasDsaKey())
                                        {
                                            throw new CryptoException(288, "Cannot export ECDSA key or EdDSA key to XML format.");
                                        }
                                        if (!includePrivateKey)
                                        {
                                            return ByteUtil.GetBytes(DsaToXml(store.ExportDsaPublicParameters(), false));
                                        }
                                        return ByteUtil.GetBytes(DsaToXml(store.ExportDsaPrivateParameters(), true));
                                    }
                                }
                            }
                            else
                            {
                                if (ByteUtil.EqualsIgnoreCase(format, "PKCS8"))
                                {
                                    // PKCS8 needs a key. Private output also needs
                                    // HasExportableKey, while public output works from any key.
                                    if (store.GetActiveKey() == null)
                                    {
                                        throw new CryptoException(288, "Cannot export certificate to PKCS8 format.");
                                    }
                                    if (includePrivateKey)
                                    {
                                        if (!store.HasExportableKey())
                                        {
                                            throw new CryptoException(288, "Cannot export public key to PKCS8 private key format.");
                                        }
                                        return ByteUtil.GetBytes(ExportPkcs8PrivateKey(store.GetActiveKey(), password));
                                    }
                                    else
                                    {
                                        return ByteUtil.GetBytes(ExportPkcs8PublicKey(store.GetActiveKey()));
                                    }
                                }
                                else
                                {
                                    // PEM is resolved by calling this method again with a concrete
                                    // format. Private output goes to PKCS1 for RSA and DSA keys
                                    // and to PKCS8 for other keys. Public output prefers the
                                    // current certificate as X509, and otherwise uses the key.
                                    if (ByteUtil.EqualsIgnoreCase(format, "PEM"))
                                    {
                                        if (includePrivateKey)
                                        {
                                            return ExportCertificateOrKey(store, (store.GetActiveKey().IsRsa() || store.GetActiveKey().IsDsa()) ? "PKCS1" : "PKCS8", true, password, options, pbeAlgorithm, macAlgorithm);
                                        }
                                        if (store.CurrentCertificate() != null)
                                        {
                                            return ExportCertificateOrKey(store, "X509", false, password, options, pbeAlgorithm, macAlgorithm);
                                        }
                                        if (store.GetActiveKey() != null)
                                        {
                                            return ExportCertificateOrKey(store, (store.GetActiveKey().IsRsa() || store.GetActiveKey().IsDsa()) ? "PKCS1" : "PKCS8", false, password, options, pbeAlgorithm, macAlgorithm);
                                        }
                                    }
                                    else
                                    {
                                        if (ByteUtil.EqualsIgnoreCase(format, "PKCS1"))
                                        {
                                            if (store.GetActiveKey() == null)
                                            {
                                                throw new CryptoException(288, "Cannot export certificate to PKCS1 format.");
                                            }
                                            if (includePrivateKey)
                                            {
                                                if (!store.HasExportableKey())
                                                {
                                                    throw new CryptoException(288, "Cannot export public key to PKCS1/PEM private key format.");
                                                }
                                                return ByteUtil.GetBytes(ExportPkcs1PrivateKey(store.GetActiveKey(), password));
                                            }
                                            else
                                            {
                                                return ByteUtil.GetBytes(ExportPkcs1PublicKey(store.GetActiveKey()));
                                            }
                                        }
                                        else
                                        {
                                            // Matches any name that begins with 'openssh' once
                                            // lowered, such as 'OpenSSH' or 'OpenSSH|64'. Private
                                            // output takes its comment from the key's own metadata
                                            // 'comment' entry rather than from options.
                                            if (format.ToLower(CultureInfo.InvariantCulture).StartsWith("openssh", StringComparison.Ordinal))
                                            {
                                                if (store.GetActiveKey() == null)
                                                {
                                                    throw new CryptoException(288, "Cannot export certificate to OpenSSH format.");
                                                }
                                                if (includePrivateKey)
                                                {
                                                    if (!store.HasExportableKey())
                                                    {
                                                        throw new CryptoException(288, "Cannot export public key to OpenSSHPrivateKey format.");
                                                    }
                                                    string keyComment = DictionaryHelper.Get(store.GetActiveKey().Metadata, "comment") == null ? "" : ((string)DictionaryHelper.Get(store.GetActiveKey().Metadata, "comment"));
                                                    return ByteUtil.GetBytes(ExportOpenSshPrivateKey(store.GetActiveKey(), password, keyComment));
                                                }
                                                // A second '|' part sets the line length, otherwise
                                                // 72 is used: 'OpenSSH|64' gives 64. int.Parse
                                                // throws if that part is not a number.
                                                string[] opensshParts = ByteUtil.Split(format, "|", true);
                                                int opensshLineLength = (opensshParts.Length > 1) ? int.Parse(opensshParts[1]) : 72;
                                                return ByteUtil.GetBytes(ExportSshPublicKey(store.GetActiveKey(), false, opensshLineLength, comment));
                                            }
                                            else
                                            {
                                                if (format.ToLower(CultureInfo.InvariantCulture).StartsWith("ssh2publickey", StringComparison.Ordinal))
                                                {
                                                    if (store.GetActiveKey() == null)
                                                    {
                                                        throw new CryptoException(288, "Cannot export certificate to SSH2PublicKey format.");
                                                    }
                                                    string[] publicParts = ByteUtil.Split(format, "|", true);
                                                    int publicLineLength = (publicParts.Length > 1) ? int.Parse(publicParts[1]) : 72;
                                                    // ssh2publickey uses the same line-length suffix but
                                                    // passes true where the openssh branch passes false
                                                    // to ExportSshPublicKey.
                                                    return ByteUtil.GetBytes(ExportSshPublicKey(store.GetActiveKey(), true, publicLineLength, comment));
                                                }
                                                else
                                                {
                                                    // This branch writes the private key with the
                                                    // password and never consults includePrivateKey or
                                                    // HasExportableKey.
                                                    if (format.ToLower(CultureInfo.InvariantCulture).StartsWith("ssh2privatekey", StringComparison.Ordinal))
                                                    {
                                                        if (store.GetActiveKey() == null)
                                                        {
                                                            throw new CryptoException(288, "Cannot export certificate to SSH2PublicKey format.");
                                                        }
                                                        string[] privateParts = ByteUtil.Split(format, "|", true);
                                                        int privateLineLength = (privateParts.Length > 1) ? int.Parse(privateParts[1]) : 72;
                                                        return ByteUtil.GetBytes(ExportSsh2PrivateKey(store.GetActiveKey(), privateLineLength, comment, password));
                                                    }
                                                    else
                                                    {
                                                        if (ByteUtil.EqualsIgnoreCase(format, "JWK"))
                                                        {
                                                            if (store.GetActiveKey() == null)
                                                            {
                                                                throw new CryptoException(288, "Cannot export certificate to JWK format.");
                                                            }
                                                            // The key's Metadata is replaced by the 'CertAttrs'
                                                            // option before the exportability check. The store's
                                                            // active key is therefore changed even when the next
                                                            // check throws.
                                                            store.GetActiveKey().Metadata = (Hashtable)DictionaryHelper.Get(options, "CertAttrs");
                                                            if (includePrivateKey && !store.HasExportableKey())
                                                            {
                                                                throw new CryptoException(288, "Cannot export public key to JWK private key format.");
                                                            }
                                                            return ByteUtil.GetBytes(ExportJwk(store.GetActiveKey(), includePrivateKey));
                                                        }
                                                        else
                                                        {
                                                            if (ByteUtil.EqualsIgnoreCase(format, "PPK"))
                                                            {
                                                                if (store.GetActiveKey() == null)
                                                                {
                                                                    throw new CryptoException(288, "Cannot export certificate to PPK format.");
                                                                }
                                                                // PPK always needs an exportable key, whatever
                                                                // includePrivateKey says, and ExportPpk's bytes are
                                                                // returned as they are.
                                                                if (!store.HasExportableKey())
                                                                {
                                                                    throw new CryptoException(288, "Cannot export public key to PPK format.");
                                                                }
                                                                return ExportPpk(store.GetActiveKey(), password, comment);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Reached by unknown names and by known names whose branch found nothing to export.
            throw new CryptoException(292, "Unsupported export format: " + format);
        }

        /// <summary>
        /// Creates a key pair in a new CryptoKeyStore and sets KeyType to 1 for RSA, 2 for DSA, 3
        /// for ECDSA curves and 4 for Ed25519 or Ed448. keySize is applied only to RSA and DSA; for
        /// curves the name alone fixes the size. Names are matched without regard to case, and any
        /// unrecognized name throws CryptographicException.
        /// </summary>
        public static CryptoKeyStore GenerateKeyPair(string algorithm, int keySize)
        {
            CryptoKeyStore result = new CryptoKeyStore();
            AsymmetricAlgorithm provider;
            if (ByteUtil.EqualsIgnoreCase(algorithm, "RSA"))
            {
                provider = BigNumberHelper.CreateAlgorithm("RSA");
                BigNumberHelper.SetKeySize(ref provider, keySize);
                // Passing true asks ExportParameters for the private values as well, which the
                // store keeps as RsaKey.
                RSAParameters rsa = (RSAParameters)BigNumberHelper.ExportParameters(provider, true);
                result.KeyType = 1;
                result.RsaKey = rsa;
            }
            else if (ByteUtil.EqualsIgnoreCase(algorithm, "DSA"))
            {
                provider = BigNumberHelper.CreateAlgorithm("DSA");
                BigNumberHelper.SetKeySize(ref provider, keySize);
                DSAParameters dsa = (DSAParameters)BigNumberHelper.ExportParameters(provider, true);
                result.KeyType = 2;
                result.DsaKey = dsa;
            }
            else if (algorithm.ToUpper(CultureInfo.InvariantCulture).StartsWith("ECDSA", StringComparison.Ordinal))
            {
                // Each accepted name maps to a curve number handed to the provider. An 'ECDSA'
                // prefix with any other suffix throws.
                int curve;
                if (ByteUtil.EqualsIgnoreCase(algorithm, "ECDSA_P256"))
                {
                    curve = 0;
                }
                else if (ByteUtil.EqualsIgnoreCase(algorithm, "ECDSA_P384"))
                {
                    curve = 1;
                }
                else if (ByteUtil.EqualsIgnoreCase(algorithm, "ECDSA_P521"))
                {
                    curve = 2;
                }
                else if (ByteUtil.EqualsIgnoreCase(algorithm, "ECDSA_secp256k1"))
                {
                    curve = 10;
                }
                else if (ByteUtil.EqualsIgnoreCase(algorithm, "ECDSA_secp224k1"))
                {
                    curve = 9;
                }
                else if (ByteUtil.EqualsIgnoreCase(algorithm, "ECDSA_secp192k1"))
                {
                    curve = 8;
                }
                else if (ByteUtil.EqualsIgnoreCase(algorithm, "ECDSA_secp160k1"))
                {
                    curve = 7;
                }
                else if (ByteUtil.EqualsIgnoreCase(algorithm, "ECDSA_BRAINPOOLP160R1"))
                {
                    curve = 11;
                }
                else if (ByteUtil.EqualsIgnoreCase(algorithm, "ECDSA_BRAINPOOLP192R1"))
                {
                    curve = 12;
                }
                else if (ByteUtil.EqualsIgnoreCase(algorithm, "ECDSA_BRAINPOOLP224R1"))
                {
                    curve = 13;
                }
                else if (ByteUtil.EqualsIgnoreCase(algorithm, "ECDSA_BRAINPOOLP256R1"))
                {
                    curve = 14;
                }
                else if (ByteUtil.EqualsIgnoreCase(algorithm, "ECDSA_BRAINPOOLP320R1"))
                {
                    curve = 15;
                }
                else if (ByteUtil.EqualsIgnoreCase(algorithm, "ECDSA_BRAINPOOLP384R1"))
                {
                    curve = 16;
                }
                else if (ByteUtil.EqualsIgnoreCase(algorithm, "ECDSA_BRAINPOOLP512R1"))
                {
                    curve = 17;
                }
                else if (ByteUtil.EqualsIgnoreCase(algorithm, "ECDSA_BRAINPOOLP160T1"))
                {
                    curve = 18;
                }
                else if (ByteUtil.EqualsIgnoreCase(algorithm, "ECDSA_BRAINPOOLP192T1"))
                {
                    curve = 19;
                }
                else if (ByteUtil.EqualsIgnoreCase(algorithm, "ECDSA_BRAINPOOLP224T1"))
                {
                    curve = 20;
                }
                else if (ByteUtil.EqualsIgnoreCase(algorithm, "ECDSA_BRAINPOOLP256T1"))
                {
                    curve = 21;
                }
                else if (ByteUtil.EqualsIgnoreCase(algorithm, "ECDSA_BRAINPOOLP320T1"))
                {
                    curve = 22;
                }
                else if (ByteUtil.EqualsIgnoreCase(algorithm, "ECDSA_BRAINPOOLP384T1"))
                {
                    curve = 23;
                }
                else if (ByteUtil.EqualsIgnoreCase(algorithm, "ECDSA_BRAINPOOLP512T1"))
                {
                    curve = 24;
                }
                else
                {
                    throw new CryptographicException("Unsupported public key algorithm.");
                }
                provider = BigNumberHelper.CreateAlgorithm("ECDSA");
                // The provider is a different type depending on ConnectionDefaults.UseCng, so the
                // cast used to set the curve must follow that flag. The curve is set before the
                // parameters are exported.
                if (ConnectionDefaults.UseCng)
                {
                    ((CngEdDsaProvider)provider).SetCurve(curve);
                }
                else
                {
                    ((EccAlgorithm)provider).SetCurveSize(curve);
                }
                EcCurveInfo ecKey = (EcCurveInfo)BigNumberHelper.ExportParameters(provider, true);
                result.KeyType = 3;
                result.EcdsaKey = ecKey;
            }
            else
            {
                // Names not starting with 'ED' are rejected here, and of the ED names only Ed25519
                // and Ed448 are accepted.
                if (!algorithm.ToUpper(CultureInfo.InvariantCulture).StartsWith("ED", StringComparison.Ordinal))
                {
                    throw new CryptographicException("Unsupported public key algorithm.");
                }
                int curve;
                if (ByteUtil.EqualsIgnoreCase(algorithm, "Ed25519"))
                {
                    curve = 3;
                }
                else
                {
                    if (!ByteUtil.EqualsIgnoreCase(algorithm, "Ed448"))
                    {
                        throw new CryptographicException("Unsupported public key algorithm.");
                    }
                    curve = 4;
                }
                // EdDSA keys also come from the provider created under "ECDSA", with curve 3 or 4
                // selected through the same UseCng switch.
                provider = BigNumberHelper.CreateAlgorithm("ECDSA");
                if (ConnectionDefaults.UseCng)
                {
                    ((CngEdDsaProvider)provider).SetCurve(curve);
                }
                else
                {
                    ((EccAlgorithm)provider).SetCurveSize(curve);
                }
                EcCurveInfo edKey = (EcCurveInfo)BigNumberHelper.ExportParameters(provider, true);
                result.KeyType = 4;
                result.EdDsaKey = edKey;
            }
            return result;
        }

        /// <summary>
        /// Drops a single leading zero byte; {00, 80, 01} becomes {80, 01} and {00, 00, 01} becomes
        /// {00, 01}. data[0] is read unconditionally, so an empty array throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static byte[] StripLeadingZero(byte[] data)
        {
            if (data[0] == 0)
            {
                return ByteUtil.SubArray(data, 1, data.Length - 1);
            }
            return data;
        }

        /// <summary>
        /// Returns the first element of the first SEQUENCE when that element is an OID; 48 and 6
        /// are the DER tags for SEQUENCE and OBJECT IDENTIFIER. Any parse error or other shape
        /// yields an empty string instead of an exception.
        /// </summary>
        public static string ReadCurveOid(byte[] data)
        {
            try
            {
                DerStream stream = new DerStream(data);
                stream.ParseChildren();
                if (stream.GetChildCount() > 0 && stream.GetChild(0).Tag == 48)
                {
                    stream.GetChild(0).ParseChildren();
                    if (stream.GetChild(0).GetChildCount() > 0 && stream.GetChild(0).GetChild(0).Tag == 6)
                    {
                        return stream.GetChild(0).GetChild(0).ReadOid();
                    }
                }
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// Expects an INTEGER (tag 2) followed by a SEQUENCE whose first element is an OID, as in
        /// the version and algorithm fields of a PKCS#8 PrivateKeyInfo, and returns that OID. Any
        /// other layout or exception gives an empty string.
        /// </summary>
        public static string ReadAlgorithmOid(byte[] data)
        {
            try
            {
                DerStream stream = new DerStream(data);
                stream.ParseChildren();
                if (stream.GetChildCount() >= 2 && stream.GetChild(0).Tag == 2 && stream.GetChild(1).Tag == 48)
                {
                    stream.GetChild(1).ParseChildren();
                    if (stream.GetChild(1).GetChildCount() > 0 && stream.GetChild(1).GetChild(0).Tag == 6)
                    {
                        return stream.GetChild(1).GetChild(0).ReadOid();
                    }
                }
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// Maps a key algorithm OID to the KeyType numbers GenerateKeyPair assigns: rsaEncryption
        /// to 1, the DSA OID to 2, id-ecPublicKey to 3, and the Ed25519 and Ed448 OIDs to 4. Any
        /// other OID, including the empty string from the readers above, gives 0, and a null oid
        /// throws.
        /// </summary>
        public static int GetKeyTypeFromOid(string oid)
        {
            int keyType = 0;
            if (oid.Equals("1.2.840.113549.1.1.1"))
            {
                keyType = 1;
            }
            else if (oid.Equals("1.2.840.10040.4.1"))
            {
                keyType = 2;
            }
            else if (oid.Equals("1.2.840.10045.2.1"))
            {
                keyType = 3;
            }
            else if (oid.Equals("1.3.101.112") || oid.Equals("1.3.101.113"))
            {
                keyType = 4;
            }
            else
            {
                keyType = 0;
            }
            return keyType;
        }

        /// <summary>
        /// Decodes a certificate sequence and writes each certificate as PEM text followed by CRLF.
        /// The loop runs from last to first, so the output lists the certificates in reverse of
        /// their decoded order.
        /// </summary>
        public static string ConvertPemChainToText(byte[] data)
        {
            StringBuilder text = new StringBuilder();
            CertificateSequence collection = new CertificateSequence();
            collection.Decode(data);
            ObjectList certificates = collection.Certificates;
            for (int i = certificates.Count - 1; i >= 0; i--)
            {
                CertificateAsn asn = (CertificateAsn)certificates[i];
                CertificateHandle2 certificate = new CertificateHandle2(asn.GetEncoded());
                text.Append(ByteUtil.DecodeText(certificate.ExportPem()) + "\r\n");
            }
            return text.ToString();
        }

        /// <summary>
        /// Builds an encoded certificate sequence that starts with the topmost issuer found and
        /// ends with the given certificate. Each candidate from the certificate's store that signed
        /// the current certificate is put at the front and becomes current. The scan then restarts
        /// from the first candidate, because i = -1 becomes 0 after the increment. The walk ends
        /// when a full pass finds no signer or IsSignedBy throws CryptographicException.
        /// </summary>
        public static byte[] BuildCertificateChain(CertificateHandle2 certificate)
        {
            CertificateSequence collection = new CertificateSequence();
            CertificateHandle2[] candidates = certificate.GetStoreCertificates();
            ObjectList chain = new ObjectList();
            chain.Add(certificate);
            CertificateHandle2 current = certificate;
            for (int i = 0; i < candidates.Length; i++)
            {
                CertificateHandle2 candidate = candidates[i];
                // Skipping a candidate whose raw bytes equal the current certificate keeps a
                // self-signed root from being added as its own issuer.
                if (!ByteUtil.ArraysEqual(current.GetRawData(), candidate.GetRawData()))
                {
                    try
                    {
                        if (IsSignedBy(current.GetRawData(), candidate.GetRawData()))
                        {
                            chain.InsertAt(candidate, 0);
                            current = candidate;
                            i = -1;
                        }
                    }
                    catch (CryptographicException)
                    {
                        // A failed signature check stops the search and keeps the chain built so
                        // far.
                        break;
                    }
                }
            }
            // The chain is re-decoded into CertificateAsn objects in list order, root first,
            // before encoding.
            for (int j = 0; j < chain.Count; j++)
            {
                CertificateHandle2 member = (CertificateHandle2)chain[j];
                CertificateAsn asn = new CertificateAsn();
                asn.Decode(member.GetRawData());
                collection.Certificates.Add(asn);
            }
            return collection.GetEncoded();
        }

        /// <summary>
        /// Appends certificate and then its issuers to chain, walking upward in a loop until it
        /// reaches a self-signed certificate or finds no issuer. An issuer's subject must equal the
        /// current issuer name, and IsSignedBy must confirm the signature. Used candidates are
        /// removed from a local copy, so the caller's list is left unchanged and each candidate is
        /// used at most once.
        /// </summary>
        public static void BuildChainRecursive(CertificateHandle2 certificate, List<CertificateHandle2> candidates, ObjectList chain)
        {
            chain.Add(certificate);
            if (candidates == null || candidates.Count == 0)
            {
                return;
            }
            List<CertificateHandle2> remaining = new List<CertificateHandle2>();
            remaining.AddRange(candidates);
            CertificateHandle2 current = certificate;
            while (true)
            {
                // A self-signed starting certificate stops the walk at once, leaving a chain of
                // one.
                if (current.IsSelfSigned())
                {
                    return;
                }
                int i;
                for (i = 0; i < remaining.Count; i++)
                {
                    CertificateHandle2 issuer = remaining[i];
                    try
                    {
                        if (NamesEqual(issuer.GetSubjectName(), current.GetIssuerName()) && IsSignedBy(current.GetRawData(), issuer.GetRawData()))
                        {
                            current = issuer;
                            chain.Add(issuer);
                            break;
                        }
                    }
                    catch (CryptographicException)
                    {
                        // After this break, i is still in range, so the candidate that threw is
                        // removed below and the search repeats with the same current certificate.
                        break;
                    }
                }
                // A full pass with no match ends the walk.
                if (i >= remaining.Count)
                {
                    break;
                }
                remaining.RemoveAt(i);
            }
        }

        /// <summary>
        /// Tries to extend the chain from its last certificate. First, BuildChainRecursive runs
        /// from that certificate, and any issuers it finds are appended. If none are found, the
        /// chain is searched from the end for a certificate that also appears among the candidates,
        /// matched by subject, issuer and serial number. The chain is cut back to that certificate
        /// and true is returned, even when the match is the last entry and nothing is removed. The
        /// result is false for an empty candidate list or no match.
        /// </summary>
        public static bool TryExtendChain(List<CertificateHandle2> chain, List<CertificateHandle2> candidates)
        {
            if (candidates.Count == 0)
            {
                return false;
            }
            CertificateHandle2 last = chain[chain.Count - 1];
            ObjectList extension = new ObjectList();
            BuildChainRecursive(last, candidates, extension);
            // extension[0] is last itself, so only the entries from index 1 onward are new.
            if (extension.Count > 1)
            {
                for (int i = 1; i < extension.Count; i++)
                {
                    chain.Add((CertificateHandle2)extension[i]);
                }
                return true;
            }
            for (int j = chain.Count - 1; j >= 0; j--)
            {
                CertificateHandle2 member = chain[j];
                for (int k = 0; k < candidates.Count; k++)
                {
                    CertificateHandle2 candidate = candidates[k];
                    if (NamesEqual(member.GetSubjectName(), candidate.GetSubjectName()) && NamesEqual(member.GetIssuerName(), candidate.GetIssuerName()) && member.GetSerialNumber().Equals(candidate.GetSerialNumber()))
                    {
                        // Removes everything after the matched member, from the end backward, so
                        // that earlier indexes stay valid.
                        for (int l = chain.Count - 1; l > j; l--)
                        {
                            chain.RemoveAt(l);
                        }
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Compares two byte arrays as unsigned big-endian integers, so leading zeros do not
        /// matter: {00, 01} equals {01}. Two nulls are equal, and a single null is not equal to
        /// anything.
        /// </summary>
        public static bool BytesEqual(byte[] first, byte[] second)
        {
            if (first == null && second == null)
            {
                return true;
            }
            if (first == null || second == null)
            {
                return false;
            }
            BigNumber firstNumber = new BigNumber(1, first);
            BigNumber secondNumber = new BigNumber(1, second);
            return firstNumber.Equals(secondNumber);
        }

        /// <summary>
        /// Reads explicit elliptic-curve domain parameters from DER in a fixed order. The order is
        /// a version integer, the field holding the prime p, the coefficients a and b with an
        /// optional seed, the base point, the curve order, and an optional cofactor. Values in any
        /// other order are read into the wrong fields or cause an exception.
        /// </summary>
        public static EcCurve ParseEcPrivateKey(byte[] data)
        {
            EcCurve result = null;
            DerStream sequence = new DerStream(data);
            sequence.ReadIntValue();
            DerStream fieldStream = new DerStream(sequence.ReadValue());
            fieldStream.ParseOidArcs();
            BigNumber prime = new BigNumber(1, fieldStream.ReadValue());
            EcFieldInfo field = new EcFieldInfo(prime);
            DerStream curveStream = new DerStream(sequence.ReadValue());
            BigNumber coefficientA = new BigNumber(1, curveStream.ReadValue());
            BigNumber coefficientB = new BigNumber(1, curveStream.ReadValue());
            byte[] seed = null;
            // The seed is optional, so it is read only when the curve sequence has data left.
            if (!curveStream.IsEnd())
            {
                seed = curveStream.ReadBitStringValue();
            }
            EcCurveParams curveParams = new EcCurveParams(field, coefficientA, coefficientB, seed);
            byte[] encodedPoint = sequence.ReadValue();
            // The point must be uncompressed: a 04 prefix byte, then x and y of equal length. A
            // 65-byte point gives (65-1)/2 = 32 bytes per coordinate.
            int coordinateLength = (encodedPoint.Length - 1) / 2;
            byte[] x = new byte[coordinateLength];
            byte[] y = new byte[coordinateLength];
            if (encodedPoint[0] == 4)
            {
                ArrayUtil.Copy(encodedPoint, 1, x, 0, coordinateLength);
                ArrayUtil.Copy(encodedPoint, 1 + coordinateLength, y, 0, coordinateLength);
            }
            else
            {
                // Any other prefix, including compressed points, throws.
                throw new CryptoException("Unsupported ECPoint format.");
            }
            EcPoint generator = new EcPoint(new BigNumber(1, x), new BigNumber(1, y));
            BigNumber order = new BigNumber(1, sequence.ReadValue());
            // The cofactor defaults to 1 when the sequence ends after the order.
            int cofactor = 1;
            if (!sequence.IsEnd())
            {
                cofactor = sequence.ReadIntValue();
            }
            result = new EcCurve(curveParams, generator, order, cofactor);
            return result;
        }

        /// <summary>
        /// Collects certificates and RSA or DSA keys from XML text. The text must contain
        /// DSAKeyValue, RSAKeyValue or X509Data, checked case-sensitively, or it is rejected before
        /// parsing. The DOM is walked depth-first with pending used as a stack. Elements are taken
        /// from the end, so siblings are visited in reverse document order, and a matched element's
        /// children are not searched further.
        /// </summary>
        public static void ParseXmlKey(string xml, ObjectList certificates, ObjectList keys)
        {
            if (xml.IndexOf("DSAKeyValue", StringComparison.Ordinal) >= 0 || xml.IndexOf("RSAKeyValue", StringComparison.Ordinal) >= 0 || xml.IndexOf("X509Data", StringComparison.Ordinal) >= 0)
            {
                MarkupReader reader = new MarkupReader(null, new object());
                reader.SetBuildDom(true);
                reader.WriteText(xml);
                ObjectList pending = new ObjectList();
                if (reader.rootNode != null)
                {
                    pending.Add(reader.rootNode);
                }
                while (pending.Count > 0)
                {
                    DomElement element = (DomElement)pending[pending.Count - 1];
                    pending.RemoveAt(pending.Count - 1);
                    if (element.HasName("X509Data"))
                    {
                        DomElement certificateElement = element.FindChild("X509Certificate");
                        // An X509Data element without an X509Certificate child adds nothing.
                        if (certificateElement != null)
                        {
                            certificates.Add(new CertificateRecord(ByteUtil.Base64Decode(certificateElement.GetText())));
                        }
                    }
                    else if (element.HasName("RSAKeyValue"))
                    {
                        CryptoKeyStore key = new CryptoKeyStore();
                        key.KeyType = 1;
                        // Children named Modulus, Exponent, D, P, Q, InverseQ, DP or DQ fill the
                        // matching field; other names are ignored, and absent fields are left as
                        // they were.
                        for (int i = 0; i < element.ChildCount(); i++)
                        {
                            DomElement child = element.GetChild(i);
                            if (child.HasName("Modulus"))
                            {
                                key.RsaKey.Modulus = ByteUtil.Base64Decode(child.GetText());
                            }
                            else if (child.HasName("Exponent"))
                            {
                                key.RsaKey.Exponent = ByteUtil.Base64Decode(child.GetText());
                            }
                            else if (child.HasName("D"))
                            {
                                key.RsaKey.D = ByteUtil.Base64Decode(child.GetText());
                            }
                            else if (child.HasName("P"))
                            {
                                key.RsaKey.P = ByteUtil.Base64Decode(child.GetText());
                            }
                            else if (child.HasName("Q"))
                            {
                                key.RsaKey.Q = ByteUtil.Base64Decode(child.GetText());
                            }
                            else if (child.HasName("InverseQ"))
                            {
                                key.RsaKey.InverseQ = ByteUtil.Base64Decode(child.GetText());
                            }
                            else if (child.HasName("DP"))
                            {
                                key.RsaKey.DP = ByteUtil.Base64Decode(child.GetText());
                            }
                            else if (child.HasName("DQ"))
                            {
                                key.RsaKey.DQ = ByteUtil.Base64Decode(child.GetText());
                            }
                        }
                        keys.Add(key);
                    }
                    else if (element.HasName("DSAKeyValue"))
                    {
                        CryptoKeyStore key = new CryptoKeyStore();
                        key.KeyType = 2;
                        for (int j = 0; j < element.ChildCount(); j++)
                        {
                            DomElement child = element.GetChild(j);
                            if (child.HasName("P"))
                            {
                                key.DsaKey.P = ByteUtil.Base64Decode(child.GetText());
                            }
                            else if (child.HasName("Q"))
                            {
                                key.DsaKey.Q = ByteUtil.Base64Decode(child.GetText());
                            }
                            else if (child.HasName("G"))
                            {
                                key.DsaKey.G = ByteUtil.Base64Decode(child.GetText());
                            }
                            else if (child.HasName("Y"))
                            {
                                key.DsaKey.Y = ByteUtil.Base64Decode(child.GetText());
                            }
                            else if (child.HasName("X"))
                            {
                                key.DsaKey.X = ByteUtil.Base64Decode(child.GetText());
                            }
                        }
                        keys.Add(key);
                    }
                    else
                    {
                        // An element that matches none of the names is not used itself, but its
                        // children are pushed for inspection.
                        for (int k = 0; k < element.ChildCount(); k++)
                        {
                            pending.Add(element.GetChild(k));
                        }
                    }
                }
                // This count includes anything the lists held before the call, so pre-filled lists
                // also avoid the exception.
                if (certificates.Count > 0 || keys.Count > 0)
                {
                    return;
                }
                throw new CryptoException(271, "Cannot open certificate store: XML encoding method is unknown.");
            }
            throw new CryptoException(271, "Cannot open certificate store: XML encoding method is unknown.");
        }

        /// <summary>
        /// Finds a certificate index by subject. A null, empty or '*' subject returns the first
        /// non-null entry. Otherwise an exact SubjectsMatch, raw or after NormalizeSubject, returns
        /// at once. Failing that, the first entry whose subject contains the search text
        /// case-insensitively is returned, and -1 is returned when nothing matches. Null entries
        /// are skipped.
        /// </summary>
        public static int FindCertificateIndex(ObjectList entries, string subject)
        {
            if (entries.Count == 0)
            {
                return -1;
            }
            int partialMatch = -1;
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i] != null)
                {
                    CertificateData entry = (CertificateData)entries[i];
                    string entrySubject = EncodeBuffer(entry.Asn.Tbs.Subject.RawData);
                    if (subject == null || subject.Length == 0 || subject.Equals("*"))
                    {
                        return i;
                    }
                    if (SubjectsMatch(entrySubject, subject) || SubjectsMatch(NormalizeSubject(entrySubject), NormalizeSubject(subject)))
                    {
                        return i;
                    }
                    // Only the first partial match is remembered, and it is used only when no
                    // entry matches exactly. For example, a partial match at index 0 loses to an
                    // exact match at index 2.
                    if (partialMatch < 0 && (entrySubject.ToLower(CultureInfo.InvariantCulture).Contains(subject.ToLower(CultureInfo.InvariantCulture)) || NormalizeSubject(entrySubject).ToLower(CultureInfo.InvariantCulture).Contains(NormalizeSubject(subject.ToLower(CultureInfo.InvariantCulture)))))
                    {
                        partialMatch = i;
                    }
                }
            }
            return partialMatch;
        }

        /// <summary>
        /// Reads one line starting at start into line[0] and returns the position where the next
        /// line begins. CRLF counts as one break, and a lone CR or LF also counts as one. For 'ab'
        /// CRLF 'cd' read from 0, line[0] is 'ab' and the result is 4. At the end of the text, the
        /// result equals text.Length.
        /// </summary>
        private static int ReadLine(string text, int start, string[] line)
        {
            line[0] = "";
            int i;
            for (i = start; i < text.Length; i++)
            {
                if (text[i] == '\r' || text[i] == '\n')
                {
                    break;
                }
            }
            line[0] = ByteUtil.Substring(text, start, i);
            // Checking i + 1 < text.Length first keeps text[i + 1] inside the string.
            if (i + 1 < text.Length && text[i] == '\r' && text[i + 1] == '\n')
            {
                return i + 2;
            }
            if (i < text.Length)
            {
                return i + 1;
            }
            return i;
        }

        /// <summary>
        /// Returns true when every character is a Base64 letter, digit, '+' or '/', and '=' appears
        /// only as the last character or the last two. 'QUJD' and 'QQ==' pass, 'Q=Q' fails, and an
        /// empty line passes. The method returns as soon as it sees valid padding.
        /// </summary>
        private static bool IsBase64Line(string line)
        {
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c != '/' && c != '+')
                {
                    if (c < '0' || c > '9')
                    {
                        if (c < 'a' || c > 'z')
                        {
                            if (c < 'A' || c > 'Z')
                            {
                                if (c == '=' && i + 1 == line.Length)
                                {
                                    return true;
                                }
                                if (c == '=' && i + 2 == line.Length && line[i + 1] == '=')
                                {
                                    return true;
                                }
                                return false;
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Skips spaces, tabs, CR and LF, and returns text.Length when only whitespace remains.
        /// </summary>
        private static int SkipWhitespace(string text, int position)
        {
            while (position < text.Length && (text[position] == ' ' || text[position] == '\t' || text[position] == '\r' || text[position] == '\n'))
            {
                position++;
            }
            return position;
        }

        /// <summary>
        /// Parses 'Name: value' lines ended by CRLF into a Hashtable, trimming both parts. A
        /// backslash directly before CRLF joins the value with the next line and drops all three
        /// characters: 'Comment: ab', backslash, CRLF, 'cd', CRLF stores Comment = 'abcd'. Returns
        /// null instead of an empty table.
        /// </summary>
        private static Hashtable ParseHeaders(string headerText)
        {
            Hashtable headers = new Hashtable();
            if (headerText != null && headerText.Length > 0)
            {
                int i = 0;
                // The loop continues only while a colon remains at or after i.
                while (i < headerText.Length && headerText.IndexOf(':', i) > 0)
                {
                    string text = "";
                    string value = "";
                    while (headerText[i] != ':')
                    {
                        text = text + headerText[i];
                        i++;
                    }
                    i++;
                    while (i < headerText.Length && headerText[i] == ' ')
                    {
                        i++;
                    }
                    while (i < headerText.Length && headerText[i] != '\r')
                    {
                        if (headerText[i] == '\\' && i + 2 < headerText.Length && headerText[i + 1] == '\r' && headerText[i + 2] == '\n')
                        {
                            i += 3;
                        }
                        else
                        {
                            value += headerText[i];
                            i++;
                        }
                    }
                    // Skips the CR and the LF assumed to follow it.
                    i += 2;
                    text = text.Trim();
                    value = value.Trim();
                    DictionaryHelper.Put(headers, text, value);
                }
            }
            if (headers.Count > 0)
            {
                return headers;
            }
            return null;
        }

        /// <summary>
        /// Checks that pem is a single armored block and returns it rebuilt as header, CRLF, body,
        /// CRLF, footer; any malformed part returns an empty string. The header label, with dashes
        /// and BEGIN removed, must equal the footer label with END removed. The footer runs to the
        /// end of the trimmed text, so anything after it, such as a second block, makes the labels
        /// differ.
        /// </summary>
        public static string ExtractPemBody(string pem)
        {
            TextBuilder builder = new TextBuilder();
            pem = pem.Trim();
            if (!pem.StartsWith("----", StringComparison.Ordinal))
            {
                return "";
            }
            // For '-----BEGIN CERTIFICATE-----', the search from index 4 finds the closing dashes
            // at 22, i becomes 26, and the label is 'CERTIFICATE'.
            int i = pem.IndexOf("----", 4, StringComparison.Ordinal);
            if (i < 0)
            {
                return "";
            }
            i += 4;
            string text = ByteUtil.Substring(pem, 0, i).Replace('-', ' ').Replace('\t', ' ').Replace("BEGIN", "").Trim();
            // One more dash is taken so that a five-dash header ends at 27. Only one extra dash is
            // handled.
            if (i < pem.Length && pem[i] == '-')
            {
                i++;
            }
            builder.Append(ByteUtil.Substring(pem, 0, i)).Append("\r\n");
            // The footer starts at the next four dashes after the header, and the body is
            // everything in between, including its own line breaks.
            int footerStart = pem.IndexOf("----", i, StringComparison.Ordinal);
            if (footerStart < 0)
            {
                return "";
            }
            builder.Append(ByteUtil.Substring(pem, i, footerStart)).Append("\r\n");
            string footer = ByteUtil.SubstringFrom(pem, footerStart);
            if (!footer.EndsWith("----", StringComparison.Ordinal))
            {
                return "";
            }
            if (!text.Equals(footer.Replace('-', ' ').Replace('\t', ' ').Replace("END", "").Trim()))
            {
                return "";
            }
            builder.Append(footer);
            return builder.ToText();
        }
    }
}
