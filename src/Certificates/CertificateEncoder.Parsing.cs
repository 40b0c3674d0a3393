/*
 * Generates key material and reads keys and certificates from several encodings: DER structures,
 * XML key values, PEM blocks and PuTTY key files. The two OID readers walk an AsnBuffer tree and
 * return an empty string instead of throwing, and OidToKeyType maps their OIDs onto the same
 * KeyType numbers that CreateKey stores. Certificate chains are ordered from CertificateManager
 * objects by testing candidates with VerifyCertificate and, for alternates and lookups, by
 * comparing distinguished names. On the PEM side, small line helpers feed a state machine in
 * ParsePemBlocks, which falls back to ExtractPemBlock for single-line input and is used by
 * GetPemData.
 */
#region Using directives
using System;
using System.Net.Sockets;
using System.IO;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Collections;
#endregion
namespace Certificates
{
    internal partial class CertificateEncoder
    {
        #region ASN.1
        /// <summary>
        /// Generates a new key for the named algorithm and returns it as KeyMaterial holding the
        /// exported parameters. The first branch whose name test matches wins. keySize is applied
        /// only to RSA and DSA, while the ECDSA and Ed branches take their size from the named
        /// curve and ignore the argument. Any name outside the listed ones throws
        /// CryptographicException.
        /// </summary>
        public static KeyMaterial CreateKey(string algorithmName, int keySize)
        {
            var key = new KeyMaterial();
            AsymmetricAlgorithm algorithm;
            if (ByteArrayHelper._84b(algorithmName, "RSA"))
            {
                algorithm = CryptoCompat.CreateAsymmetricAlgorithm("RSA");
                CryptoCompat.SetAsymmetricKeySize(ref algorithm, keySize);
                var parameters = (RSAParameters)CryptoCompat.ExportAsymmetricParameters(algorithm, true);
                // KeyType 1 marks RSA, and OidToKeyType returns the same number for the RSA OID,
                // so the two must stay in step.
                key.KeyType = 1;
                key.RsaData = parameters;
            }
            else if (ByteArrayHelper._84b(algorithmName, "DSA"))
            {
                algorithm = CryptoCompat.CreateAsymmetricAlgorithm("DSA");
                CryptoCompat.SetAsymmetricKeySize(ref algorithm, keySize);
                var parameters = (DSAParameters)CryptoCompat.ExportAsymmetricParameters(algorithm, true);
                // KeyType 2 is the DSA value, which OidToKeyType also uses for the DSA OID.
                key.KeyType = 2;
                key.DsaData = parameters;
            }
            else if (algorithmName.ToUpper(CultureInfo.InvariantCulture).StartsWith("ECDSA", StringComparison.Ordinal))
            {
                // These numbers are passed unchanged to SetCurve or _Fc. They do not follow the
                // order of the names (secp256k1 is 10 while secp160k1 is 7), so a new curve needs
                // its own distinct number.
                int curve_type;
                if (ByteArrayHelper._84b(algorithmName, "ECDSA_P256"))
                    curve_type = 0;
                else if (ByteArrayHelper._84b(algorithmName, "ECDSA_P384"))
                    curve_type = 1;
                else if (ByteArrayHelper._84b(algorithmName, "ECDSA_P521"))
                    curve_type = 2;
                else if (ByteArrayHelper._84b(algorithmName, "ECDSA_secp256k1"))
                    curve_type = 10;
                else if (ByteArrayHelper._84b(algorithmName, "ECDSA_secp224k1"))
                    curve_type = 9;
                else if (ByteArrayHelper._84b(algorithmName, "ECDSA_secp192k1"))
                    curve_type = 8;
                else if (ByteArrayHelper._84b(algorithmName, "ECDSA_secp160k1"))
                    curve_type = 7;
                else if (ByteArrayHelper._84b(algorithmName, "ECDSA_BRAINPOOLP160R1"))
                    curve_type = 11;
                else if (ByteArrayHelper._84b(algorithmName, "ECDSA_BRAINPOOLP192R1"))
                    curve_type = 12;
                else if (ByteArrayHelper._84b(algorithmName, "ECDSA_BRAINPOOLP224R1"))
                    curve_type = 13;
                else if (ByteArrayHelper._84b(algorithmName, "ECDSA_BRAINPOOLP256R1"))
                    curve_type = 14;
                else if (ByteArrayHelper._84b(algorithmName, "ECDSA_BRAINPOOLP320R1"))
                    curve_type = 15;
                else if (ByteArrayHelper._84b(algorithmName, "ECDSA_BRAINPOOLP384R1"))
                    curve_type = 16;
                else if (ByteArrayHelper._84b(algorithmName, "ECDSA_BRAINPOOLP512R1"))
                    curve_type = 17;
                else if (ByteArrayHelper._84b(algorithmName, "ECDSA_BRAINPOOLP160T1"))
                    curve_type = 18;
                else if (ByteArrayHelper._84b(algorithmName, "ECDSA_BRAINPOOLP192T1"))
                    curve_type = 19;
                else if (ByteArrayHelper._84b(algorithmName, "ECDSA_BRAINPOOLP224T1"))
                    curve_type = 20;
                else if (ByteArrayHelper._84b(algorithmName, "ECDSA_BRAINPOOLP256T1"))
                    curve_type = 21;
                else if (ByteArrayHelper._84b(algorithmName, "ECDSA_BRAINPOOLP320T1"))
                    curve_type = 22;
                else if (ByteArrayHelper._84b(algorithmName, "ECDSA_BRAINPOOLP384T1"))
                    curve_type = 23;
                else if (ByteArrayHelper._84b(algorithmName, "ECDSA_BRAINPOOLP512T1"))
                    curve_type = 24;
                else
                    throw new CryptographicException("Unsupported public key algorithm.");
                // Reached only after a curve was chosen; an ECDSA-prefixed name that is not in the
                // list has already thrown.
                algorithm = CryptoCompat.CreateAsymmetricAlgorithm("ECDSA");
                // The created object is cast to CngECDsa when
                // ConfigurableProvider.UseFipsCompliance is set and to CipherCore otherwise.
                // Either cast throws InvalidCastException if the object is of another type. The
                // curve is set before the parameters are exported.
                if (ConfigurableProvider.UseFipsCompliance)
                    ((CngECDsa)algorithm).SetCurve(curve_type);
                else
                    ((CipherCore)algorithm)._Fc(curve_type);
                var parameters = (EcPointUtil)CryptoCompat.ExportAsymmetricParameters(algorithm, true);
                // KeyType 3 matches the id-ecPublicKey mapping in OidToKeyType.
                key.KeyType = 3;
                key.EcdsaData = parameters;
            }
            else if (algorithmName.ToUpper(CultureInfo.InvariantCulture).StartsWith("ED", StringComparison.Ordinal))
            {
                // Ed25519 and Ed448 go through the same "ECDSA" algorithm object as the ECDSA
                // curves. They differ only in curve_type 3 or 4, in being stored in EddsaData, and
                // in KeyType 4.
                int curve_type;
                if (ByteArrayHelper._84b(algorithmName, "Ed25519"))
                    curve_type = 3;
                else if (ByteArrayHelper._84b(algorithmName, "Ed448"))
                    curve_type = 4;
                else
                    throw new CryptographicException("Unsupported public key algorithm.");
                algorithm = CryptoCompat.CreateAsymmetricAlgorithm("ECDSA");
                if (ConfigurableProvider.UseFipsCompliance)
                    ((CngECDsa)algorithm).SetCurve(curve_type);
                else
                    ((CipherCore)algorithm)._Fc(curve_type);
                var parameters = (EcPointUtil)CryptoCompat.ExportAsymmetricParameters(algorithm, true);
                key.KeyType = 4;
                key.EddsaData = parameters;
            }
            else
            {
                // Names with neither prefix and not matching RSA or DSA end here.
                throw new CryptographicException("Unsupported public key algorithm.");
            }

            return key;
        }
        /// <summary>
        /// Drops one leading zero byte, if present, by passing offset 1 and length minus one to
        /// ByteArrayHelper._xgA. Only the first byte is checked, so {0,0,5} loses just one zero.
        /// When the first byte is not zero, the same array instance is returned. An empty array
        /// throws IndexOutOfRangeException at data[0].
        /// </summary>
        static byte[] StripLeadingZero(byte[] data)
        {
            if (data[0] == 0)
            {
                return ByteArrayHelper._xgA(data, 1, data.Length - 1);
            }

            return data;
        }
        /// <summary>
        /// Returns the algorithm OID of a SubjectPublicKeyInfo-shaped DER structure. The first
        /// child must be a SEQUENCE (tag 48) whose first element is an OBJECT IDENTIFIER (tag 6).
        /// Any mismatch, and any exception from the parser, yields an empty string, so callers
        /// cannot tell malformed input from an unexpected shape.
        /// </summary>
        public static string ReadPublicKeyOid(byte[] data)
        {
            try
            {
                var asn = new AsnBuffer(data);
                asn.ParseChildren();
                if (asn.GetChildCount() > 0 && asn.GetChild(0).CurrentTag == 48)
                {
                    // Each nested level gets its own ParseChildren call before its children are
                    // counted or read.
                    asn.GetChild(0).ParseChildren();
                    if ((asn.GetChild(0).GetChildCount() > 0) && (asn.GetChild(0).GetChild(0).CurrentTag == 6))
                    {
                        return asn.GetChild(0).GetChild(0).ReadObjectIdString();
                    }
                }
            }
            catch (Exception)
            {
                // there are all sort of exceptions that can happen here which we really don't care
            }
            // Reached both when the structure does not match and after a swallowed exception.
            return "";
        }
        /// <summary>
        /// Does the same walk as ReadPublicKeyOid but for the PKCS #8 PrivateKeyInfo shape. The
        /// first child must be an INTEGER (tag 2, the version) and the second a SEQUENCE whose
        /// first element is the algorithm OID. Fewer than two children, wrong tags or a parse
        /// exception all give an empty string.
        /// </summary>
        public static string ReadPrivateKeyOid(byte[] data)
        {
            try
            {
                var asn = new AsnBuffer(data);
                asn.ParseChildren();
                if (asn.GetChildCount() >= 2 && asn.GetChild(0).CurrentTag == 2 && asn.GetChild(1).CurrentTag == 48)
                {
                    asn.GetChild(1).ParseChildren();
                    if ((asn.GetChild(1).GetChildCount() > 0) && (asn.GetChild(1).GetChild(0).CurrentTag == 6))
                    {
                        return asn.GetChild(1).GetChild(0).ReadObjectIdString();
                    }
                }
            }
            catch (Exception)
            {
                // there are all sort of exceptions that can happen here which we really don't care
            }
            return "";
        }
        /// <summary>
        /// Maps a public-key algorithm OID to the KeyType numbers used by CreateKey: rsaEncryption
        /// to 1, DSA to 2, id-ecPublicKey to 3, and the Ed25519 and Ed448 OIDs to 4. Any other
        /// string, including the empty result of the OID readers, gives 0. A null oid throws
        /// NullReferenceException at the first Equals call.
        /// </summary>
        public static int OidToKeyType(string oid)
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
        /// Decodes an encoded SignerInfoList and returns one line per entry: the
        /// ByteArrayHelper._ayB form of that certificate's raw data, followed by CRLF. Entries are
        /// walked from last to first, so with three entries the lines come out as entries 2, 1, 0.
        /// BuildCertificateChain returns bytes of this SignerInfoList form.
        /// </summary>
        public static string FormatCertificateChain(byte[] data)
        {
            var builder = new StringBuilder();
            var signerInfos = new SignerInfoList();
            signerInfos.DecodeComplete(data);
            var entries = signerInfos._ATb;
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                // Each entry is cast to SignerInfo2 and re-encoded with GetBytes to build the
                // CertificateManager. An entry of another type throws InvalidCastException.
                var certificate = new CertificateManager(((SignerInfo2)entries[i]).GetBytes());
                builder.Append(ByteArrayHelper._ayB(certificate.GetRawData()) + "\r\n");
            }
            return builder.ToString();
        }
        /// <summary>
        /// Builds an ordered path that starts with the given certificate, using the certificates
        /// from its GetChain. It then encodes every path member into a SignerInfoList and returns
        /// the bytes. Each accepted candidate is passed to path._PQ with position 0 and becomes the
        /// new current certificate.
        /// </summary>
        public static byte[] BuildCertificateChain(CertificateManager certificate)
        {
            var signerInfos = new SignerInfoList();
            var chain = certificate.GetChain();
            var path = new Asn1Io.ChunkList();
            path.Add(certificate);
            var current = certificate;
            // A candidate is tried only if its bytes differ from the current certificate's under
            // ByteArrayHelper._X8C and it is not already in the path. This keeps a certificate
            // from matching itself and stops the restarts below from accepting one twice.
            for (int i = 0; i < chain.Length; i++)
            {
                var candidate = chain[i];
                if (!ByteArrayHelper._X8C(current.GetCertificateBytes(), candidate.GetCertificateBytes()) && !PathContains(path, candidate))
                {
                    try
                    {
                        // VerifyCertificate gets the current certificate first and the candidate
                        // second; a true result takes the candidate into the path.
                        if (VerifyCertificate(current.GetCertificateBytes(), candidate.GetCertificateBytes()))
                        {
                            path._PQ(candidate, 0);
                            current = candidate;
                            // Setting i to -1 restarts the scan at index 0 after the loop
                            // increment, because an earlier array entry may match the new current
                            // certificate. Example: with chain [C, B], where B matches the start
                            // and C matches B, the first pass accepts B at index 1 and the restart
                            // finds C at index 0.
                            i = -1;
                        }
                    }
                    catch (CryptographicException)
                    {
                        // A CryptographicException ends the whole search, and the path gathered so
                        // far is still encoded.
                        break;
                    }
                }
            }
            // Each path entry is re-decoded as SignerInfo2 from its certificate bytes and added in
            // path order, so the output follows the order path holds.
            for (int i = 0; i < path.Count; i++)
            {
                var cert = (CertificateManager)path[i];
                var signerInfo = new SignerInfo2();
                signerInfo.DecodeComplete(cert.GetCertificateBytes());
                signerInfos._ATb.Add(signerInfo);
            }
            return signerInfos.GetBytes();
        }
        /// <summary>
        /// Compares the candidate's certificate bytes with each path entry's bytes through
        /// ByteArrayHelper._X8C and returns true on the first hit. An empty path gives false.
        /// </summary>
        private static bool PathContains(Asn1Io.ChunkList path, CertificateManager candidate)
        {
            for (int n = 0; n < path.Count; n++)
            {
                if (ByteArrayHelper._X8C(((CertificateManager)path[n]).GetCertificateBytes(), candidate.GetCertificateBytes()))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Appends certificate to chain, then repeatedly appends the alternate whose normalized
        /// issuer equals the current certificate's normalized subject and that passes
        /// VerifyCertificate. Each match becomes the current certificate and is removed from the
        /// candidates, so no alternate is appended twice and the loop ends after at most one pass
        /// per alternate plus one. Only certificate is added when ByteArrayHelper._fwA(alternates)
        /// is true.
        /// </summary>
        public static void CollectChainNodes(CertificateManager certificate, string alternates, Asn1Io.ChunkList chain)
        {
            chain.Add(certificate);
            if (ByteArrayHelper._fwA(alternates)) return;
            string[] names = SplitCertificates(alternates);
            //prioritize the alternate CAs
            var candidates = new Asn1Io.ChunkList();
            for (int i = 0; i < names.Length; i++)
            {
                //create a dummy certificate for checking purposes
                var candidate = new CertificateManager(7, names[i], "", "*");
                candidates.Add(candidate);
            }

            CertificateManager current = certificate;
            while (true)
            {
                // The subject is normalized once per pass and compared with each candidate's
                // normalized issuer, so differences that NormalizeDistinguishedName removes do not
                // block a match.
                string subject = NormalizeDistinguishedName(current.GetSubjectDistinguishedName());
                int j = 0;
                for (; j < candidates.Count; j++)
                {
                    CertificateManager candidate = (CertificateManager)candidates[j];
                    try
                    {
                        if (NormalizeDistinguishedName(candidate.GetIssuerDistinguishedName()).Equals(subject))
                        {
                            if (VerifyCertificate(current.GetCertificateBytes(), candidate.GetCertificateBytes()))
                            {
                                current = candidate;
                                chain.Add(candidate);
                                // Breaking leaves j at the matched index, so that candidate is
                                // removed after the inner loop.
                                break;
                            }
                        }
                    }
                    catch (CryptographicException)
                    {
                        // An exception also breaks with j at the failing candidate. That candidate
                        // is removed, and the next pass searches the rest from the same current
                        // certificate instead of ending the walk.
                        break;
                    }
                }
                // j equals candidates.Count only when the inner loop ran to the end without a
                // match or an exception, which ends the walk. This also covers an empty candidate
                // list.
                if (j >= candidates.Count) break;
                candidates.RemoveAt(j);
            }
        }
        /// <summary>
        /// Compares two byte arrays by value as numbers and is safe with nulls. Both arrays become
        /// BigNumber with sign argument 1 and are compared with Equals instead of byte by byte. Two
        /// nulls are equal, and exactly one null is unequal.
        /// </summary>
        public static bool AreEncodedEqual(byte[] first, byte[] second)
        {
            if (first == null && second == null)
                return true;
            if (first == null || second == null)
                return false;

            var firstNumber = new BigNumber(1, first);
            var secondNumber = new BigNumber(1, second);
            return firstNumber.Equals(secondNumber);
        }
        /// <summary>
        /// Reads explicit EC domain parameters laid out as in SEC 1 ECParameters, in this order: a
        /// version INTEGER, a field SEQUENCE with its type OID and prime, a curve SEQUENCE with a,
        /// b and an optional seed BIT STRING, the base point, the order, and an optional cofactor.
        /// The reads must keep this order, since each call takes the next element of its buffer.
        /// </summary>
        public static EcDomainParameters ParseEcdsaKey(byte[] data)
        {
            var asn = new AsnBuffer(data);
            // The version is read only to move past it.
            asn.ReadInteger();
            var fieldSequence = new AsnBuffer(asn.ReadBytes());
            // The field-type OID is read past without being checked; the next element is always
            // taken as the prime of a PrimeField.
            fieldSequence.ReadObjectId();
            var field = new PrimeField(new BigNumber(1, fieldSequence.ReadBytes()));

            var curveSequence = new AsnBuffer(asn.ReadBytes());
            BigNumber a = new BigNumber(1, curveSequence.ReadBytes());
            BigNumber b = new BigNumber(1, curveSequence.ReadBytes());
            byte[] seed = null;

            // The seed stays null when the curve sequence ends right after b.
            if (!curveSequence.IsAtEnd())
            {
                seed = curveSequence.ReadBitString();
            }
            var curve = new EcCurve(field, a, b, seed);

            var encodedPoint = asn.ReadBytes();
            // An uncompressed point is 0x04 followed by X and Y of equal length, so each
            // coordinate takes half of the remaining bytes. For a 65-byte P-256 point, length is
            // (65 - 1) / 2 = 32, X starts at offset 1 and Y at offset 33.
            int length = (encodedPoint.Length - 1) / 2;
            var x = new byte[length];
            var y = new byte[length];
            if (encodedPoint[0] == 0x04)
            {
                Asn1Io.ArrayHelper._5lB(encodedPoint, 1, x, 0, length);
                Asn1Io.ArrayHelper._5lB(encodedPoint, 1 + length, y, 0, length);
            }
            else
            {
                // Compressed points (0x02, 0x03) and other encodings throw CngException. An empty
                // point throws IndexOutOfRangeException when its first byte is read.
                throw new CngException("Unsupported ECPoint format.");
            }

            var generator = new EcPoint(new BigNumber(1, x), new BigNumber(1, y));

            var order = new BigNumber(1, asn.ReadBytes());
            // The cofactor is optional and stays 1 when the sequence ends after the order.
            int cofactor = 1;
            if (!asn.IsAtEnd())
            {
                cofactor = asn.ReadInteger();
            }
            return new EcDomainParameters(curve, generator, order, cofactor);
        }
        #endregion
        #region XML
        /// <summary>
        /// Fills certificates and keys from XML in the XML-signature style, finding X509Data,
        /// RSAKeyValue and DSAKeyValue elements anywhere in the tree. The text must contain one of
        /// those three names, and at least one certificate or key must result; either failure
        /// throws CngException. Results are appended to the caller's lists, so lists that already
        /// hold entries always pass the emptiness check.
        /// </summary>
        public static void ParseXmlKeyValue(string xml, Asn1Io.ChunkList certificates, Asn1Io.ChunkList keys)
        {
            XmlParser parser;
            if ((xml.IndexOf("DSAKeyValue", StringComparison.Ordinal) >= 0) || (xml.IndexOf("RSAKeyValue", StringComparison.Ordinal) >= 0) || (xml.IndexOf("X509Data", StringComparison.Ordinal) >= 0))
            {
                // The DOM option is switched on before the text is appended, and the walk below
                // starts from parser.rootNode.
                parser = new XmlParser(null, new object());
                parser.SetBuildDom(true);
                parser.AppendText(xml);
                //append all XML elements for checking
                var pending = new Asn1Io.ChunkList();
                // pending works as a stack: the last element is taken each time, giving a
                // depth-first walk. Children are pushed in document order and popped in reverse,
                // so with root children A then B, B and its subtree are handled before A, and
                // results reach the output lists in that reversed order.
                if (parser.rootNode != null) pending.Add(parser.rootNode);
                while (pending.Count > 0)
                {
                    //get the last XML element
                    var element = (ElementNode)pending[pending.Count - 1];
                    pending.RemoveAt(pending.Count - 1);
                    // Once an element matches one of the three names, its children are not pushed,
                    // so a key value nested inside X509Data or inside another key value is never
                    // visited.
                    if (element.MatchesElementName("X509Data"))
                    {
                        //create a new cert and translate the data over
                        var certificateNode = element.FindChild("X509Certificate");
                        // An X509Data without an X509Certificate child adds nothing. The
                        // certificate text is converted with ByteArrayHelper._E1C before
                        // CertificateEntry is built.
                        if (certificateNode != null)
                            certificates.Add(new CertificateEntry(ByteArrayHelper._E1C(certificateNode.GetText())));
                    }
                    else if (element.MatchesElementName("RSAKeyValue"))
                    {
                        //create a dummy RSA key and translate the data over
                        var rsaKey = new KeyMaterial();
                        // Only direct children are examined, matched by name. Children with other
                        // names are skipped, and the key is added even when some members were
                        // never found.
                        rsaKey.KeyType = 1;
                        for (int index = 0; index < element.GetChildElementCount(); index++)
                        {
                            ElementNode child = element.GetChildAt(index);
                            if (child.MatchesElementName("Modulus"))
                                rsaKey.RsaData.Modulus = ByteArrayHelper._E1C(child.GetText());
                            else if (child.MatchesElementName("Exponent"))
                                rsaKey.RsaData.Exponent = ByteArrayHelper._E1C(child.GetText());
                            else if (child.MatchesElementName("D"))
                                rsaKey.RsaData.D = ByteArrayHelper._E1C(child.GetText());
                            else if (child.MatchesElementName("P"))
                                rsaKey.RsaData.P = ByteArrayHelper._E1C(child.GetText());
                            else if (child.MatchesElementName("Q"))
                                rsaKey.RsaData.Q = ByteArrayHelper._E1C(child.GetText());
                            else if (child.MatchesElementName("InverseQ"))
                                rsaKey.RsaData.InverseQ = ByteArrayHelper._E1C(child.GetText());
                            else if (child.MatchesElementName("DP"))
                                rsaKey.RsaData.DP = ByteArrayHelper._E1C(child.GetText());
                            else if (child.MatchesElementName("DQ"))
                                rsaKey.RsaData.DQ = ByteArrayHelper._E1C(child.GetText());
                        }
                        keys.Add(rsaKey);
                    }
                    else if (element.MatchesElementName("DSAKeyValue"))
                    {
                        //create a dummy DSA key and translate the data over
                        var dsaKey = new KeyMaterial();
                        // As in the RSA case, only direct children with the five DSA names are
                        // copied, and the key is added whatever subset was present.
                        dsaKey.KeyType = 2;
                        for (int index = 0; index < element.GetChildElementCount(); index++)
                        {
                            ElementNode child = element.GetChildAt(index);
                            if (child.MatchesElementName("P"))
                                dsaKey.DsaData.P = ByteArrayHelper._E1C(child.GetText());
                            else if (child.MatchesElementName("Q"))
                                dsaKey.DsaData.Q = ByteArrayHelper._E1C(child.GetText());
                            else if (child.MatchesElementName("G"))
                                dsaKey.DsaData.G = ByteArrayHelper._E1C(child.GetText());
                            else if (child.MatchesElementName("Y"))
                                dsaKey.DsaData.Y = ByteArrayHelper._E1C(child.GetText());
                            else if (child.MatchesElementName("X"))
                                dsaKey.DsaData.X = ByteArrayHelper._E1C(child.GetText());
                        }
                        keys.Add(dsaKey);
                    }
                    else
                    {
                        //append all children tags to the list
                        for (int index = 0; index < element.GetChildElementCount(); index++)
                        {
                            // Elements with none of the three names are only searched through:
                            // their direct children are pushed so the walk descends into them.
                            pending.Add(element.GetChildAt(index));
                        }
                    }
                }
                //ensure that there's something here; if not, throw an error
                if ((certificates.Count <= 0) && (keys.Count <= 0))
                    throw new CngException(271, "Cannot open certificate store: XML encoding method is unknown.");
            }
            else
            {
                //ERROR: Unknown XML
                throw new CngException(271, "Cannot open certificate store: XML encoding method is unknown.");
            }
        }
        #endregion
        #region PEM
        /// <summary>
        /// Returns the index of the certificate whose subject best matches name, or -1. A null,
        /// empty or "*" name returns the first non-null entry. Otherwise the first entry accepted
        /// by ContainsDistinguishedName on the raw or normalized names is returned at once; failing
        /// that, the first entry whose lower-cased subject contains the lower-cased name. Every
        /// non-null entry must be an ExtendedCertificateOrCertificate, or the cast throws.
        /// </summary>
        public static int FindCertificateIndex(Asn1Io.ChunkList certificates, string name)
        {
            if (certificates.Count == 0)
            {
                return -1;      //empty
            }
            int f = -1;         //index of CA with SOME similarity (in case there's no exact match)
            for (int i = 0; i < certificates.Count; i++)
            {
                if (certificates[i] != null)
                {
                    string subject = FormatDistinguishedName(((ExtendedCertificateOrCertificate)certificates[i]).Certificate._kOb._UTc._AAc);
                    if (name == null || name.Length == 0 || name.Equals("*"))
                    {
                        return i;
                    }
                    if (ContainsDistinguishedName(subject, name) || ContainsDistinguishedName(NormalizeDistinguishedName(subject), NormalizeDistinguishedName(name)))
                    {
                        //exact match -- return it here
                        return i;
                    }
                    else if (f < 0)
                    {
                        //try to find something closer to what we want [do a substring / case sensitivity check]
                        if (subject.ToLower(CultureInfo.InvariantCulture).Contains(name.ToLower(CultureInfo.InvariantCulture)) ||
                            NormalizeDistinguishedName(subject).ToLower(CultureInfo.InvariantCulture).Contains(NormalizeDistinguishedName(name.ToLower(CultureInfo.InvariantCulture))))
                        {
                            // Only the first loose hit is kept, because f is set only while
                            // negative, and a later exact match still wins. Example: if entry 0
                            // passes only the substring test and entry 2 passes
                            // ContainsDistinguishedName, f becomes 0 but 2 is returned.
                            f = i;
                        }
                    }
                }
            }
            return f;
        }

        /// <summary>
        /// Reads one line from start into line[0] and returns where the next line begins; the
        /// single-element array serves as an out parameter. CRLF, a lone CR or a lone LF ends a
        /// line. For "ab\r\ncd" from 0, the line stops at index 2 and 4 is returned. On a last line
        /// without a terminator, text.Length is returned, which callers use to detect the end.
        /// </summary>
        private static int ReadLine(string text, int start, string[] line)
        {
            line[0] = "";
            int i = start;
            while (i < text.Length && text[i] != '\r' && text[i] != '\n') i++;
            line[0] = ByteArrayHelper._YRc(text, start, i);
            if (i + 1 < text.Length && text[i] == '\r' && text[i + 1] == '\n') return i + 2;
            if (i < text.Length) return i + 1;
            return i;
        }
        /// <summary>
        /// Not a fulltime validator, just checking this string: ^[0-9a-zA-Z+/]*={0,2}  is as-is
        /// </summary>
        private static bool IsBase64Line(string text)
        {
            // empty base64 is a valid string
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '/') continue;
                if (c == '+') continue;
                if (c >= '0' && c <= '9') continue;
                if (c >= 'a' && c <= 'z') continue;
                if (c >= 'A' && c <= 'Z') continue;
                // Padding ends the check: one '=' must be the last character, and two must be the
                // last two. So "QUJD=" and "QU==" pass while "Q=UJ" fails. Because ':', '-' and
                // spaces also fail, header lines and dash-delimited BEGIN and END lines are never
                // taken for data, which the PEM states rely on.
                if (c == '=')
                {
                    // how many == left?
                    if (i + 1 == text.Length) return true;
                    if (i + 2 == text.Length)
                        if (text[i + 1] == '=') return true;
                    return false; //== is allowed only as last two chars
                }
                return false;// end on the first non-alpha
            }
            // An empty string passes, so a blank line counts as a data line in the PEM states.
            return true;
        }
        /// <summary>
        /// Returns the first position of the first non-whitespace character at or after "position". End of the text is at "text.Length" position
        /// </summary>
        private static int SkipWhitespace(string text, int position)
        {
            // Only space, tab, CR and LF are skipped; any other character stops the scan. A
            // position at or past the end is returned unchanged.
            while (position < text.Length)
            {
                if (text[position] == ' ') { position++; continue; }
                if (text[position] == '\t') { position++; continue; }
                if (text[position] == '\r') { position++; continue; }
                if (text[position] == '\n') { position++; continue; }
                break;
            }
            return position;
        }
        /// <summary>
        /// Turns the header text gathered by ParsePemBlocks into a name-to-value table stored
        /// through PlatformUtil.SyncedSet. It returns null instead of an empty table. Lines must be
        /// separated by CRLF, which is how the PEM state machine joins them. For "Proc-Type:
        /// 4,ENCRYPTED" and "DEK-Info: X" joined by CRLF, the table holds both names with trimmed
        /// values.
        /// </summary>
        private static Hashtable ParseHeaders(string text)
        {
            Hashtable headers = new Hashtable();
            if (text != null)
            {
                if (text.Length > 0)
                {
                    //parse this
                    int i = 0;
                    while (i < text.Length)
                    {
                        // Parsing stops once no ':' is left at or after i. A result of 0 also
                        // stops it, which happens only when the text begins with ':'.
                        if (text.IndexOf(':', i) <= 0) break;
                        //read until ':'
                        string name = "";
                        while (text[i] != ':') { name += text[i].ToString(); i++; }
                        i++;    //skip the ':'
                        //skip the whitespace characters
                        while (i < text.Length)
                        {
                            if (text[i] == ' ') { i++; continue; }
                            break;
                        }
                        //read the rest, until a return ends the continuations
                        string value = "";
                        while (i < text.Length && text[i] != '\r')
                        {
                            // A backslash directly before CRLF marks a continuation: the backslash
                            // and line break are dropped, and the next line's text joins the same
                            // value. So "A: one", a backslash, CRLF and "two" give A = "onetwo".
                            if (text[i] == '\\')
                            {
                                //check if the next 2 characters are a return / newline combination
                                if (i + 2 < text.Length)
                                {
                                    if (text[i + 1] == '\r' && text[i + 2] == '\n')
                                    {
                                        //skip the return-newline
                                        i += 3;
                                        continue;
                                    }
                                }
                            }
                            value += text[i].ToString();
                            i++;
                        }
                        // Skipping two characters assumes CRLF. After the last line, i moves past
                        // the end, and the outer loop condition then stops.
                        i += 2; //get rid of the return and the newline
                        name = name.Trim();
                        value = value.Trim();
                        PlatformUtil.SyncedSet(headers, name, value);
                    }
                }
            }
            // Callers get null both for missing text and for text without headers, so they must
            // test for null rather than for an empty table.
            if (headers.Count == 0) headers = null;
            return headers;
        }
        /// <summary>
        /// Rebuilds a PEM block written on one line into a begin line, a data line and an end line
        /// separated by CRLF, so ParsePemBlocks can read it on a second pass. It returns an empty
        /// string when the text does not start with four dashes, a dash run is missing, the end
        /// part does not end in four dashes, or the end type differs from the begin type.
        /// </summary>
        public static string ExtractPemBlock(string text)
        {
            var builder = new Asn1Io.TextBuilder();
            text = text.Trim();
            //begin strip "----XXXXXX----\r\rPUBLIC..."
            if (!text.StartsWith("----", StringComparison.Ordinal)) return "";
            int i = text.IndexOf("----", 4, StringComparison.Ordinal);
            if (i < 0) return "";
            // Example: in "-----BEGIN X-----QUJD-----END X-----", the search from index 4 finds
            // the dashes after X at 12, so i becomes 16. The fifth dash then moves i to 17, and j
            // is found at 21, where the END part starts.
            i += 4;
            //get the very first "XXXXXXX" part
            string beginType = ByteArrayHelper._YRc(text, 0, i).Replace('-', ' ').Replace('\t', ' ').Replace("BEGIN", "").Trim();
            // With five-dash markers, one dash is left after the four found; stepping past it
            // keeps that dash out of the data.
            if (i < text.Length)
                if (text[i] == '-') i++;    //get rid of the second '-'
            builder._nO(ByteArrayHelper._YRc(text, 0, i))._nO("\r\n");
            int j = text.IndexOf("----", i, StringComparison.Ordinal);
            if (j < 0) return "";
            builder._nO(ByteArrayHelper._YRc(text, i, j))._nO("\r\n");
            //begin strip "END XXXXXXX------"
            string endLine = ByteArrayHelper._40C(text, j);
            if (!endLine.EndsWith("----", StringComparison.Ordinal)) return "";
            if (!beginType.Equals(endLine.Replace('-', ' ').Replace('\t', ' ').Replace("END", "").Trim())) return "";
            builder._nO(endLine);
            return builder._Ndb();
        }
        /// <summary>
        /// Splits the PEM blocks of the text into their types, headers and data (one entry each per block).
        /// Lines outside of the blocks are ignored; parsing stops at the first malformed block.
        /// </summary>
        public static bool ParsePemBlocks(string text, Asn1Io.ChunkList types, Asn1Io.ChunkList headers, Asn1Io.ChunkList blocks)
        {
            /*
                states:
                0: idle
                1: 4-dash-begin found
                2: type found (looks ahead for header lines or key data)
                3: header lines, until an empty line or the key data
                4: key data
                5: end line
                MaxAttempts: the block was on a single line, reformat it and start over
            */
            int i = 0, j = text.Length;
            // k holds the current state. dashes keeps the exact dash run of the begin line, which
            // the end line must repeat, and type keeps the text after BEGIN.
            int k = 0;
            string dashes = "";
            Hashtable blockHeaders = null;
            byte[] blockData = null;
            string[] line = new string[1] { "" };
            string type = ""; // type of the current DATA
            string error = null; //possible processing error

            // buffer collects first the header text and then the data text of the current block;
            // state 2 replaces it at the start of each block.
            CipherParameter buffer = null;
            while (i < j)
            {
                //check state
                switch (k)
                {
                    case 0: // idle
                        // strip whitespace, if any,
                        type = "";
                        dashes = "";
                        i = SkipWhitespace(text, i);
                        // check BEGIN
                        i = ReadLine(text, i, line);
                        line[0] = line[0].Trim();
                        // Lines not wrapped in dashes are passed over in the idle state and the
                        // next line is read, so text before, between and after blocks is ignored.
                        if (!line[0].StartsWith("----", StringComparison.Ordinal) || !line[0].EndsWith("----", StringComparison.Ordinal))
                        {
                            //This can be a suffix in the PEM file, too [like a key fingerprint]. Ignore it
                            break;
                        }
                        // ReadLine returns text.Length here only when the begin line had no
                        // terminator, so everything left is on that one line. The MaxAttempts
                        // state then reformats it with ExtractPemBlock and restarts at 0. If that
                        // gives an empty string, j becomes 0 and the loop ends.
                        if (i == text.Length) //if this is the last PEM line, the whole block is on it
                        {
                            i = 0;
                            k = MaxAttempts;   //go to the end
                            break;
                        }
                        k = 1;
                        // goto case 1 handles the begin line in the same pass, without reading
                        // another line.
                        goto case 1;
                    case 1: // start
                        string beginLine = line[0];
                        // Only leading dashes are counted. The run must be 4 or 5 long and must
                        // also end the line, so "-----BEGIN KEY-----" gives five dashes and type
                        // "KEY".
                        for (int n = 0; n < beginLine.Length && beginLine[n] == '-'; n++) dashes += beginLine[n];
                        if (dashes.Length == 4 || dashes.Length == 5) //if less or more than this, it's an error
                        {
                            if (beginLine.EndsWith(dashes, StringComparison.Ordinal))
                            {
                                beginLine = ByteArrayHelper._YRc(beginLine, dashes.Length, beginLine.Length - dashes.Length).Trim();
                                if (beginLine.StartsWith("BEGIN ", StringComparison.Ordinal))
                                {
                                    type = ByteArrayHelper._40C(beginLine, "BEGIN ".Length).Trim();
                                    k = 2;    //look forward for more type descriptors
                                    break;
                                }
                            }
                        }
                        // Setting error stops the loop after this switch; blocks completed before
                        // it are kept.
                        error = "Invalid begin: " + beginLine;
                        break;
                    case 2: // has type descriptors
                        // This is look-ahead only: i is not advanced, so state 3 or 4 reads the
                        // same line again.
                        ReadLine(text, i, line); // look ahead only
                        line[0] = line[0].Trim();
                        buffer = new CipherParameter();
                        blockHeaders = null;
                        // The data test comes first, so a blank or pure Base64 line leads straight
                        // to data, and a line with ':' starts the header state.
                        if (IsBase64Line(line[0])) { k = 4; break; }
                        if (line[0].Contains(":")) { k = 3; break; }
                        error = "Invalid PEM line: " + line[0];
                        break;
                    case 3: // header lines
                        i = ReadLine(text, i, line);
                        line[0] = line[0].Trim();
                        if (line[0].Length > 0)
                        {
                            // When buffer._36 returns false for a backslash and the line passes
                            // IsBase64Line, the header part is over. The gathered text is parsed,
                            // and the line is passed to buffer._kt before the switch to data.
                            if (!buffer._36("\\") && IsBase64Line(line[0]))
                            {
                                //the headers are over, this line is the first one of the key data
                                blockHeaders = ParseHeaders(buffer._hbB());
                                buffer._kt(line[0]);
                                k = 4;
                                break;
                            }
                            // Header lines are joined with CRLF because ParseHeaders ends a value
                            // at '\r' and then skips two characters.
                            if (buffer._8hB() > 0) buffer._a9A("\r\n");
                            buffer._a9A(line[0]);
                            break;
                        }
                        //an empty line ends the headers
                        blockHeaders = ParseHeaders(buffer._hbB());
                        buffer._KTA();
                        k = 4;
                        break;
                    case 4: // key data
                        // newline & get the BASE64 value, add until we reach the "----"
                        i = ReadLine(text, i, line);
                        line[0] = line[0].Trim();
                        // Data lines are appended without separators, so the body's line breaks
                        // are not in the text converted below.
                        if (IsBase64Line(line[0]))
                        {
                            buffer._a9A(line[0]);
                            break;
                        }
                        // The first line that fails IsBase64Line ends the data and goes to state 5
                        // as the end line. If the text runs out first, the loop ends and the
                        // unfinished block is dropped.
                        blockData = ByteArrayHelper._E1C(buffer.ToString());
                        k = 5; //move on	to "end handle"
                        goto case 5;
                    case 5: // end handle
                        // get END
                        string endLine = line[0];
                        // The end line must use the same dash run as the begin line and read "END
                        // " plus the begin type, so a five-dash BEGIN with a four-dash END is an
                        // error.
                        if (endLine.StartsWith(dashes, StringComparison.Ordinal) && endLine.EndsWith(dashes, StringComparison.Ordinal))
                        {
                            endLine = ByteArrayHelper._YRc(endLine, dashes.Length, endLine.Length - dashes.Length).Trim();
                            if (endLine.Equals("END " + type))
                            {
                                // Each block adds one entry to each list, so the same index in
                                // types, headers and blocks describes one block. The headers entry
                                // is null when a block had no header lines.
                                types.Add(type);
                                headers.Add(blockHeaders);
                                blocks.Add(blockData);
                                k = 0;
                                break;
                            }
                        }
                        error = "Invalid end: " + endLine;
                        break;
                    case MaxAttempts: //clean up
                        // Reached only from the idle state after a single-line block; parsing
                        // starts over on the reformatted text.
                        text = ExtractPemBlock(text);
                        i = 0;
                        j = text.Length;
                        k = 0;
                        break;
                    default:
                        break;
                }
                if (error != null)
                {
                    //ERROR FOUND!
                    break;
                }
            }
            // True when at least one block was parsed, even if a later block caused an error.
            return (types.Count > 0);
        }

        /// <summary>
        /// Returns the data of the first PEM block whose type equals type exactly, or null. The
        /// Contains checks skip the full parse when the type cannot be present. They match
        /// substrings, so type "KEY" passes for text holding "BEGIN KEYS", and the exact comparison
        /// after parsing decides.
        /// </summary>
        public static byte[] GetPemData(string text, string type)
        {
            if (text.Contains("BEGIN " + type))
            {
                if (text.Contains("END " + type))
                {
                    var types = new Asn1Io.ChunkList();
                    var headers = new Asn1Io.ChunkList();
                    var blocks = new Asn1Io.ChunkList();
                    if (!ParsePemBlocks(text, types, headers, blocks))
                        return null;
                    //find the data of the right type and return it
                    for (int i = 0; i < types.Count; i++)
                    {
                        if (type.Equals(types[i]))
                            return (byte[])blocks[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reads a PuTTY key file into fields, one entry per "name: value" line, and into blobs
        /// "Public" and "Private", each the joined lines that follow its line count. It then
        /// reports whether the fields form a supported format. Format 3 needs the common fields, a
        /// known key type, and either "none" or "aes256-cbc" with all Argon2 fields. Formats 1 and
        /// 2 need the common fields, a known key type and one of those two encryption names.
        /// </summary>
        public static bool ParsePuttyKey(string text, Hashtable fields, Hashtable blobs)
        {
            int i = 0; int j = text.Length;
            string[] line = new string[1] { "" };
            while (i < j)
            {
                i = ReadLine(text, i, line);
                line[0] = line[0].Trim();
                // Lines without ':' are ignored, except the counted blob lines, which the inner
                // loops consume.
                if (line[0].Contains(":"))
                {
                    // Only the first colon splits the line, so a value may itself contain colons.
                    int colon = line[0].IndexOf(":", StringComparison.Ordinal);
                    string name = ByteArrayHelper._YRc(line[0], 0, colon).Trim();
                    string value = ByteArrayHelper._40C(line[0], colon + 1).Trim();
                    PlatformUtil.SyncedSet(fields, name, value);
                    if (name.Equals("Public-Lines"))
                    {
                        // int.Parse throws FormatException or OverflowException for a bad count.
                        // The next count lines are taken as blob lines whatever they contain.
                        int count = int.Parse(value);
                        string joined = "";
                        for (int k = 0; k < count; k++)
                        {
                            i = ReadLine(text, i, line);
                            line[0] = line[0].Trim();
                            joined += line[0];
                        }
                        PlatformUtil.SyncedSet(blobs, "Public", joined);
                    }
                    if (name.Equals("Private-Lines"))
                    {
                        int count = int.Parse(value);
                        string joined = "";
                        for (int k = 0; k < count; k++)
                        {
                            i = ReadLine(text, i, line);
                            line[0] = line[0].Trim();
                            joined += line[0];
                        }
                        PlatformUtil.SyncedSet(blobs, "Private", joined);
                    }
                }
            }
            //check format
            if (fields.ContainsKey("PuTTY-User-Key-File-3"))
            {
                // Missing any of the five common fields rejects the file before the key type is
                // looked at.
                if (!(fields.ContainsKey("Encryption") && fields.ContainsKey("Comment") && fields.ContainsKey("Public-Lines") && fields.ContainsKey("Private-Lines") && fields.ContainsKey("Private-MAC")))
                    return false;
                string keyType = (string)PlatformUtil.SyncedGet(fields, "PuTTY-User-Key-File-3");
                // The literal "ssh-dsa" is accepted alongside the named type constants.
                if (!keyType.Equals(SshRsaName) && !keyType.Equals("ssh-dsa") && !keyType.Equals(SshDssName) && !keyType.Equals(SshEd25519Name) && !keyType.Equals(SshEd448Name) && !keyType.Equals(EcdsaP256KeyType) && !keyType.Equals(EcdsaP384KeyType) && !keyType.Equals(EcdsaP521KeyType))
                    return false;
                string encryption = (string)PlatformUtil.SyncedGet(fields, "Encryption");
                if (encryption.Equals("aes256-cbc"))
                {
                    // An encrypted format 3 file is valid only with every Argon2 field present;
                    // the result is returned here either way.
                    return fields.ContainsKey("Key-Derivation") && fields.ContainsKey("Argon2-Memory") && fields.ContainsKey("Argon2-Passes") && fields.ContainsKey("Argon2-Parallelism") && fields.ContainsKey("Argon2-Salt");

                }
                if (encryption.Equals("none"))
                {
                    return true;
                }
            }
            else if (fields.ContainsKey("PuTTY-User-Key-File-1") || fields.ContainsKey("PuTTY-User-Key-File-2"))
            {
                if (!(fields.ContainsKey("Encryption") && fields.ContainsKey("Comment") && fields.ContainsKey("Public-Lines") && fields.ContainsKey("Private-Lines") && fields.ContainsKey("Private-MAC")))
                    return false;
                string keyType = fields.ContainsKey("PuTTY-User-Key-File-1") ? (string)PlatformUtil.SyncedGet(fields, "PuTTY-User-Key-File-1") : (string)PlatformUtil.SyncedGet(fields, "PuTTY-User-Key-File-2");
                if (!keyType.Equals(SshRsaName) && !keyType.Equals("ssh-dsa") && !keyType.Equals(SshDssName) && !keyType.Equals(SshEd25519Name) && !keyType.Equals(SshEd448Name) && !keyType.Equals(EcdsaP256KeyType) && !keyType.Equals(EcdsaP384KeyType) && !keyType.Equals(EcdsaP521KeyType))
                    return false;
                string encryption = (string)PlatformUtil.SyncedGet(fields, "Encryption");
                if (encryption.Equals("aes256-cbc") || encryption.Equals("none"))
                {
                    return true;
                }
            }
            // Also reached when no PuTTY-User-Key-File line was found, or when a format 3 file
            // names an encryption other than the two handled.
            return false;   // Encryption form not understood
        }
        #endregion
        #region Components
        /// <summary>
        /// Forwards to ImportInput with the store, blob and password, and null for the remaining
        /// three arguments.
        /// </summary>
        public static void ApplyKeyBlob(Pkcs12Store store, byte[] blob, string password)
        {
            ImportInput(store, blob, password, null, null, null);
        }
        #endregion
    }
}
