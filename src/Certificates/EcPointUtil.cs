global using AsnKeyBuilder = Certificates.EcPointUtil;
global using EcCurveInfo = Certificates.EcPointUtil;
global using EcParameters = Certificates.EcPointUtil;

using System;
using System.Security.Cryptography;

namespace Certificates
{
    /// <summary>
    /// One elliptic-curve key: the curve id and, for the short Weierstrass curves, the private
    /// scalar D and the public point (X, Y), or for Ed25519, Ed448, X25519 and X448 the raw
    /// private and public key bytes. All values are unsigned big-endian bytes, the raw Edwards and
    /// Montgomery keys as RFC 8032 and RFC 7748 write them. The files of each naming reach it under
    /// their own names (EcCurveInfo in Sftp, AsnKeyBuilder in App.Crypto.Support, EcParameters in
    /// the certificate encoder), so most members have several names. Curve ids: 0-2 P-256, P-384
    /// and P-521, 3 Ed25519, 4 Ed448, 5 X25519, 6 X448, 7-10 secp160k1, secp192k1, secp224k1 and
    /// secp256k1, 11-17 brainpoolP160r1 to P512r1 and 18-24 brainpoolP160t1 to P512t1.
    /// </summary>
    internal partial class EcPointUtil
    {
        private int curve;
        private byte[] d;
        private byte[] x;
        private byte[] y;
        private byte[] edPrivate;
        private byte[] edPublic;

        public EcPointUtil()
        {
        }

        /// <summary>
        /// A public key of the curve: raw bytes for the Edwards and Montgomery curves, an encoded
        /// point otherwise.
        /// </summary>
        public EcPointUtil(int curveId, byte[] publicKey)
        {
            curve = curveId;
            SetPublicPoint(publicKey);
        }

        public int CurveId { get { return curve; } set { curve = value; } }
        public int Curve { get { return curve; } set { curve = value; } }
        public int CurveIndex { get { return curve; } set { curve = value; } }
        public int CurveName { get { return curve; } set { curve = value; } }
        public int CurveSize { get { return curve; } set { curve = value; } }
        public int Algorithm { get { return curve; } set { curve = value; } }
        public int _TCd { get { return curve; } set { curve = value; } }
        public int _jnb { get { return curve; } set { curve = value; } }

        public byte[] D { get { return d; } set { d = value; } }
        public byte[] PrivateValue { get { return d; } set { d = value; } }

        public byte[] X { get { return x; } set { x = value; } }
        public byte[] QX { get { return x; } set { x = value; } }
        public byte[] PublicX { get { return x; } set { x = value; } }
        public byte[] _k1A { get { return x; } set { x = value; } }
        public byte[] _vCA { get { return x; } set { x = value; } }

        public byte[] Y { get { return y; } set { y = value; } }
        public byte[] QY { get { return y; } set { y = value; } }
        public byte[] PublicY { get { return y; } set { y = value; } }
        public byte[] _Lm { get { return y; } set { y = value; } }

        public byte[] EdPrivateKey { get { return edPrivate; } set { edPrivate = value; } }
        public byte[] PrivateKey { get { return edPrivate; } set { edPrivate = value; } }
        public byte[] PrivateKeyBytes { get { return edPrivate; } set { edPrivate = value; } }
        public byte[] _CRC { get { return edPrivate; } set { edPrivate = value; } }

        public byte[] EdPublicKey { get { return edPublic; } set { edPublic = value; } }
        public byte[] PublicKey { get { return edPublic; } set { edPublic = value; } }
        public byte[] PublicKeyBytes { get { return edPublic; } set { edPublic = value; } }
        public byte[] _IGB { get { return edPublic; } set { edPublic = value; } }
        public byte[] _4fC { get { return edPublic; } set { edPublic = value; } }

        /// <summary>
        /// The curve OID; setting a known OID selects its curve.
        /// </summary>
        public string CurveOid
        {
            get { return GetCurveOid(); }
            set { SetCurveOid(value); }
        }

        public int GetCurveId() { return curve; }
        public int GetAlgorithm() { return curve; }
        public int GetCurveCode() { return curve; }

        public string GetCurveOid() { return GetCurveOid(curve); }

        /// <summary>
        /// The signature algorithm OID: the curve OID of an Edwards key, id-ecPublicKey otherwise.
        /// </summary>
        public string GetAlgorithmOid()
        {
            return IsEdwards() ? GetCurveOid() : "1.2.840.10045.2.1";
        }

        /// <summary>
        /// Selects the curve of a known OID; an unknown OID leaves the curve as it is.
        /// </summary>
        public void SetCurveOid(string oid)
        {
            int id = GetCurveIdByOid(oid);
            if (id != -1)
            {
                curve = id;
            }
        }
        public void SetCurve(string oid) { SetCurveOid(oid); }
        public void _vRB(string oid) { SetCurveOid(oid); }

        public bool IsEd25519() { return curve == 3; }
        public bool IsEd448() { return curve == 4; }
        public bool IsX25519() { return curve == 5; }
        public bool IsX448() { return curve == 6; }
        public bool _VqA() { return IsX25519(); }
        public bool _gdA() { return IsX448(); }
        public bool IsCurve25519Family() { return curve == 3 || curve == 5; }
        public bool IsCurve448Family() { return curve == 4 || curve == 6; }

        /// <summary>
        /// True for the curves whose keys are raw bytes: Ed25519, Ed448, X25519 and X448.
        /// </summary>
        public bool IsEdwards() { return curve >= 3 && curve <= 6; }
        public bool _ph() { return IsEdwards(); }
        public bool _gXC() { return IsEdwards(); }

        public bool HasPublicKey()
        {
            return IsEdwards() ? Present(edPublic) : Present(x) && Present(y);
        }
        public bool _m0b() { return HasPublicKey(); }

        public bool HasPrivateKey()
        {
            return IsEdwards() ? Present(edPrivate) : Present(d);
        }
        public bool _wBc() { return HasPrivateKey(); }

        public bool HasEdPublicKey() { return Present(edPublic); }

        /// <summary>
        /// True when the curve is known, so a key can be generated for it.
        /// </summary>
        public bool IsKnownCurve() { return curve >= 0 && curve < Names.Length; }

        /// <summary>
        /// The private value key agreement uses: the raw key of X25519 and X448, D otherwise.
        /// </summary>
        public byte[] GetPrivateScalar() { return IsEdwards() ? edPrivate : d; }
        public byte[] _KxB() { return GetPrivateScalar(); }
        public byte[] _ALd() { return GetPrivateScalar(); }

        /// <summary>
        /// The curve's domain parameters; the Edwards and Montgomery curves give their Montgomery
        /// form. Null for an unknown curve.
        /// </summary>
        public CurveRegistry GetDomain()
        {
            string name = GetRegistryName(curve);
            return name == null ? null : CurveRegistry.GetByName(name);
        }

        public int GetFieldSize() { return GetFieldSize(curve); }
        public int GetBlockSize() { return GetFieldSize(); }
        public int GetByteSize() { return GetFieldSize(); }

        public int GetKeySize() { return GetKeySize(curve); }
        public int GetKeyStrength() { return GetKeySize(); }

        /// <summary>
        /// Length of a raw public key: 32 for Ed25519 and X25519, 57 for Ed448, 56 for X448.
        /// </summary>
        public int GetPublicKeyLength() { return GetFieldSize(); }

        /// <summary>
        /// 0x04 X Y, or 0x02/0x03 X when compressed, each coordinate padded to the field length.
        /// An Edwards or Montgomery key gives its raw public bytes.
        /// </summary>
        public byte[] EncodePoint(bool compressed)
        {
            if (IsEdwards())
            {
                return edPublic == null ? null : (byte[])edPublic.Clone();
            }
            int length = GetFieldSize();
            byte[] px = PadToLength(x, length);
            byte[] py = PadToLength(y, length);
            if (compressed)
            {
                byte[] result = new byte[1 + length];
                result[0] = (byte)(2 + (py[py.Length - 1] & 1));
                Array.Copy(px, 0, result, 1, length);
                return result;
            }
            byte[] point = new byte[1 + 2 * length];
            point[0] = 4;
            Array.Copy(px, 0, point, 1, length);
            Array.Copy(py, 0, point, 1 + length, length);
            return point;
        }
        public byte[] Encode(bool compressed) { return EncodePoint(compressed); }
        public byte[] EncodePublicKey(bool compressed) { return EncodePoint(compressed); }
        public byte[] EncodePublicPoint(bool compressed) { return EncodePoint(compressed); }
        public byte[] _Qhb(bool compressed) { return EncodePoint(compressed); }

        /// <summary>
        /// Reads an encoded point (uncompressed, or compressed with the y recovered from the curve
        /// equation) into X and Y; an Edwards or Montgomery key takes the bytes as they are.
        /// </summary>
        public void SetPublicPoint(byte[] encoded)
        {
            if (IsEdwards())
            {
                edPublic = encoded;
                return;
            }
            if (encoded == null || encoded.Length == 0)
            {
                throw new CryptographicException("Invalid EC point.");
            }
            int length = GetFieldSize();
            if (encoded[0] == 4 && encoded.Length == 1 + 2 * length)
            {
                x = ByteArrayHelper.CopyRange(encoded, 1, length);
                y = ByteArrayHelper.CopyRange(encoded, 1 + length, length);
            }
            else if ((encoded[0] == 2 || encoded[0] == 3) && encoded.Length == 1 + length)
            {
                CurveRegistry domain = GetDomain();
                FieldNumber prime = new FieldNumber();
                FieldNumber.FromBytes(domain.P, 0, domain.P.Length, prime);
                FieldNumber fx = null, a = null, b = null, fy = new FieldNumber();
                CurveRegistry.ToField(ByteArrayHelper.CopyRange(encoded, 1, length), prime, ref fx);
                CurveRegistry.ToField(domain.A, prime, ref a);
                CurveRegistry.ToField(domain.B, prime, ref b);
                if (!BinaryPolyMath.TrySolveWithTrace(encoded[0] - 2, fx, a, b, prime, domain.WordSize, ref fy))
                {
                    throw new CryptographicException("Invalid EC point.");
                }
                x = ByteArrayHelper.CopyRange(encoded, 1, length);
                y = BinaryPolyMath.ToFixedSizeBytes(fy, length);
            }
            else
            {
                throw new CryptographicException("Invalid EC point.");
            }
        }
        public void DecodePublicKey(byte[] encoded) { SetPublicPoint(encoded); }

        /// <summary>
        /// Derives the public key from the private one: Q = D * G, the RFC 8032 public key of an
        /// Edwards seed, or the RFC 7748 public value of a Montgomery key.
        /// </summary>
        public void ComputePublicKey()
        {
            if (IsEdwards())
            {
                edPublic = DerivePublic(curve, edPrivate);
                return;
            }
            CurveRegistry domain = GetDomain();
            if (domain == null || !Present(d))
            {
                throw new CryptographicException("Cannot compute the public key.");
            }
            byte[][] point = Multiply(domain, domain.Gx, domain.Gy, d);
            x = point[0];
            y = point[1];
        }
        public void FinalizeKey() { ComputePublicKey(); }
        public void _4Mb() { ComputePublicKey(); }

        /// <summary>
        /// A new key pair on the curve.
        /// </summary>
        public static EcPointUtil GenerateKey(int curveId)
        {
            EcPointUtil key = new EcPointUtil();
            key.curve = curveId;
            if (key.IsEdwards())
            {
                key.edPrivate = RandomBytes(curveId == 4 ? 57 : curveId == 6 ? 56 : 32);
            }
            else
            {
                CurveRegistry domain = key.GetDomain();
                if (domain == null)
                {
                    throw new CryptographicException("Unsupported EC curve.");
                }
                BigNumber order = new BigNumber(1, domain.N);
                BigNumber scalar = new BigNumber(1, RandomBytes(domain.N.Length + 8)).Mod(order.Subtract(BigNumber.One)).Add(BigNumber.One);
                key.d = PadToLength(scalar.ToByteArrayUnsigned(), key.GetFieldSize());
            }
            key.ComputePublicKey();
            return key;
        }

        /// <summary>
        /// Copies the curve and the public parts, and the private parts when includePrivate is set.
        /// </summary>
        public void CopyFrom(EcPointUtil source, bool includePrivate)
        {
            curve = source.curve;
            x = ByteArrayHelper.Clone(source.x);
            y = ByteArrayHelper.Clone(source.y);
            edPublic = ByteArrayHelper.Clone(source.edPublic);
            d = includePrivate ? ByteArrayHelper.Clone(source.d) : null;
            edPrivate = includePrivate ? ByteArrayHelper.Clone(source.edPrivate) : null;
        }
        public void _BVb(EcPointUtil source, bool includePrivate) { CopyFrom(source, includePrivate); }

        /// <summary>
        /// Overwrites and drops the private parts.
        /// </summary>
        public void Clear()
        {
            if (d != null)
            {
                Array.Clear(d, 0, d.Length);
            }
            if (edPrivate != null)
            {
                Array.Clear(edPrivate, 0, edPrivate.Length);
            }
            d = null;
            edPrivate = null;
        }

        /// <summary>
        /// The curve must be known and a key part present. Raw keys must have their curve's
        /// length; a private scalar must lie in [1, n); coordinates must fit the field and, with
        /// strict set, lie on the curve.
        /// </summary>
        public bool IsValid(bool strict)
        {
            if (!IsKnownCurve() || (!HasPublicKey() && !HasPrivateKey()))
            {
                return false;
            }
            int length = GetFieldSize();
            if (IsEdwards())
            {
                return (edPublic == null || edPublic.Length == length) && (edPrivate == null || edPrivate.Length == length);
            }
            CurveRegistry domain = GetDomain();
            if (Present(d))
            {
                BigNumber scalar = new BigNumber(1, d);
                if (scalar.SignValue() <= 0 || scalar.CompareTo(new BigNumber(1, domain.N)) >= 0)
                {
                    return false;
                }
            }
            if (Present(x) != Present(y))
            {
                return false;
            }
            if (Present(x))
            {
                BigNumber prime = new BigNumber(1, domain.P);
                if (new BigNumber(1, x).CompareTo(prime) >= 0 || new BigNumber(1, y).CompareTo(prime) >= 0)
                {
                    return false;
                }
                if (strict)
                {
                    FieldNumber p = new FieldNumber();
                    FieldNumber.FromBytes(domain.P, 0, domain.P.Length, p);
                    FieldNumber fx = null, fy = null, a = null, b = null;
                    CurveRegistry.ToField(x, p, ref fx);
                    CurveRegistry.ToField(y, p, ref fy);
                    CurveRegistry.ToField(domain.A, p, ref a);
                    CurveRegistry.ToField(domain.B, p, ref b);
                    return BinaryPolyMath.PointsEqual(fx, fy, a, b, p, domain.WordSize);
                }
            }
            return true;
        }
        public bool _JGc(bool strict) { return IsValid(strict); }

        /// <summary>
        /// Throws unless the peer holds a valid public key on the same curve.
        /// </summary>
        public void CheckPeer(EcPointUtil peer)
        {
            if (peer == null || peer.curve != curve)
            {
                throw new CryptographicException("The peer key is not on the same curve.");
            }
            if (!peer.HasPublicKey() || !peer.IsValid(true))
            {
                throw new CryptographicException("The peer key is invalid.");
            }
        }

        /// <summary>
        /// The OtherInfo of the concatenation KDF (NIST SP 800-56A): the fields one after the
        /// other, absent optional fields left out.
        /// </summary>
        public static byte[] BuildOtherInfo(byte[] algorithmId, byte[] partyUInfo, byte[] partyVInfo, byte[] suppPubInfo, byte[] suppPrivInfo)
        {
            byte[][] parts = { algorithmId, partyUInfo, partyVInfo, suppPubInfo, suppPrivInfo };
            int length = 0;
            foreach (byte[] part in parts)
            {
                length += part == null ? 0 : part.Length;
            }
            byte[] result = new byte[length];
            int offset = 0;
            foreach (byte[] part in parts)
            {
                if (part != null)
                {
                    Array.Copy(part, 0, result, offset, part.Length);
                    offset += part.Length;
                }
            }
            return result;
        }

        // ---- The named curves -------------------------------------------------------------

        private static readonly string[] Names =
        {
            "nistp256", "nistp384", "nistp521", "ed25519", "ed448", "x25519", "x448",
            "secp160k1", "secp192k1", "secp224k1", "secp256k1",
            "brainpoolP160r1", "brainpoolP192r1", "brainpoolP224r1", "brainpoolP256r1", "brainpoolP320r1", "brainpoolP384r1", "brainpoolP512r1",
            "brainpoolP160t1", "brainpoolP192t1", "brainpoolP224t1", "brainpoolP256t1", "brainpoolP320t1", "brainpoolP384t1", "brainpoolP512t1",
        };

        private static readonly string[] Oids =
        {
            "1.2.840.10045.3.1.7", "1.3.132.0.34", "1.3.132.0.35", "1.3.101.112", "1.3.101.113", "1.3.101.110", "1.3.101.111",
            "1.3.132.0.9", "1.3.132.0.31", "1.3.132.0.32", "1.3.132.0.10",
            "1.3.36.3.3.2.8.1.1.1", "1.3.36.3.3.2.8.1.1.3", "1.3.36.3.3.2.8.1.1.5", "1.3.36.3.3.2.8.1.1.7", "1.3.36.3.3.2.8.1.1.9", "1.3.36.3.3.2.8.1.1.11", "1.3.36.3.3.2.8.1.1.13",
            "1.3.36.3.3.2.8.1.1.2", "1.3.36.3.3.2.8.1.1.4", "1.3.36.3.3.2.8.1.1.6", "1.3.36.3.3.2.8.1.1.8", "1.3.36.3.3.2.8.1.1.10", "1.3.36.3.3.2.8.1.1.12", "1.3.36.3.3.2.8.1.1.14",
        };

        /// <summary>
        /// Key size in bits of each curve.
        /// </summary>
        private static readonly int[] Bits =
        {
            256, 384, 521, 256, 448, 256, 448, 160, 192, 224, 256, 160, 192, 224, 256, 320, 384, 512, 160, 192, 224, 256, 320, 384, 512,
        };

        /// <summary>
        /// Other names the curves go by: the JOSE and FIPS names of the NIST curves and the SEC 2
        /// and X9.62 ones.
        /// </summary>
        private static readonly string[][] Aliases =
        {
            new[] { "P-256", "secp256r1", "prime256v1", "ecdsa-sha2-nistp256" },
            new[] { "P-384", "secp384r1", "ecdsa-sha2-nistp384" },
            new[] { "P-521", "secp521r1", "ecdsa-sha2-nistp521" },
            new[] { "Ed25519" }, new[] { "Ed448" }, new[] { "X25519" }, new[] { "X448" },
        };

        public static int GetCurveIdByOid(string oid)
        {
            return Array.IndexOf(Oids, oid);
        }

        /// <summary>
        /// The curve with this name (case ignored) or OID, or -1.
        /// </summary>
        public static int GetCurveIdByName(string name)
        {
            if (name == null)
            {
                return -1;
            }
            for (int id = 0; id < Names.Length; id++)
            {
                if (string.Equals(Names[id], name, StringComparison.OrdinalIgnoreCase) || Oids[id] == name)
                {
                    return id;
                }
                if (id < Aliases.Length)
                {
                    foreach (string alias in Aliases[id])
                    {
                        if (string.Equals(alias, name, StringComparison.OrdinalIgnoreCase))
                        {
                            return id;
                        }
                    }
                }
            }
            return -1;
        }
        public static int GetCurveId(string oidOrName) { return GetCurveIdByName(oidOrName); }

        /// <summary>
        /// The SSH curve identifier (RFC 5656): nistp256, nistp384 and nistp521, the OID for the
        /// other curves.
        /// </summary>
        public static string GetCurveName(int curveId)
        {
            if (curveId < 0 || curveId >= Names.Length)
            {
                return null;
            }
            return curveId <= 2 ? Names[curveId] : Oids[curveId];
        }

        public static string GetCurveOid(int curveId)
        {
            return curveId < 0 || curveId >= Oids.Length ? null : Oids[curveId];
        }

        /// <summary>
        /// The CurveRegistry name of the curve's domain parameters.
        /// </summary>
        public static string GetRegistryName(int curveId)
        {
            if (curveId < 0 || curveId >= Names.Length)
            {
                return null;
            }
            if (curveId <= 2)
            {
                return Aliases[curveId][1];
            }
            if (curveId <= 6)
            {
                return (curveId & 1) == 1 ? "curve25519" : "curve448";
            }
            return Names[curveId];
        }

        public static int GetKeySize(int curveId)
        {
            return curveId < 0 || curveId >= Bits.Length ? 0 : Bits[curveId];
        }

        /// <summary>
        /// Bytes of one coordinate, or of a raw key (57 for Ed448).
        /// </summary>
        public static int GetFieldSize(int curveId)
        {
            return curveId == 4 ? 57 : (GetKeySize(curveId) + 7) / 8;
        }
        public static int GetKeyLength(int curveId) { return GetFieldSize(curveId); }

        /// <summary>
        /// The value left-padded with zeros to length bytes; leading zeros beyond length are
        /// dropped, and a value that does not fit is returned as it is.
        /// </summary>
        public static byte[] PadToLength(byte[] value, int length)
        {
            if (value == null)
            {
                return null;
            }
            int start = 0;
            while (value.Length - start > length && value[start] == 0)
            {
                start++;
            }
            int count = value.Length - start;
            if (count > length)
            {
                return value;
            }
            byte[] result = new byte[length];
            Array.Copy(value, start, result, length - count, count);
            return result;
        }
        public static byte[] Pad(byte[] value, int length) { return PadToLength(value, length); }
        public static byte[] PadLeft(byte[] value, int length) { return PadToLength(value, length); }

        /// <summary>
        /// PadToLength to the byte length of a size given in bits.
        /// </summary>
        public static byte[] PadToSize(byte[] value, int bits)
        {
            return PadToLength(value, (bits + 7) / 8);
        }

        // ---- Helpers --------------------------------------------------------------------------

        /// <summary>
        /// scalar * (px, py) on the curve, as padded affine coordinates.
        /// </summary>
        private static byte[][] Multiply(CurveRegistry domain, byte[] px, byte[] py, byte[] scalar)
        {
            FieldNumber prime = new FieldNumber();
            FieldNumber.FromBytes(domain.P, 0, domain.P.Length, prime);
            FieldNumber fx = null, fy = null, a = null, k = new FieldNumber(), rx = new FieldNumber(), ry = new FieldNumber();
            CurveRegistry.ToField(px, prime, ref fx);
            CurveRegistry.ToField(py, prime, ref fy);
            CurveRegistry.ToField(domain.A, prime, ref a);
            FieldNumber.FromBytes(scalar, 0, scalar.Length, k);
            BinaryPolyMath.ScalarMultiplyLadder(fx, fy, prime, a, k, domain.WordSize, ref rx, ref ry);
            if (rx.WordCount == 0)
            {
                throw new CryptographicException("The point is at infinity.");
            }
            int length = (CurveRegistry.BitLength(domain.P) + 7) / 8;
            return new byte[][] { BinaryPolyMath.ToFixedSizeBytes(rx, length), BinaryPolyMath.ToFixedSizeBytes(ry, length) };
        }

        /// <summary>
        /// The public key of a raw private key: X25519/X448 of the base point, or the encoded
        /// multiple of the base point by the clamped hash of an Edwards seed.
        /// </summary>
        private static byte[] DerivePublic(int curveId, byte[] privateKey)
        {
            if (privateKey == null)
            {
                throw new CryptographicException("Cannot compute the public key.");
            }
            if (curveId == 5 || curveId == 6)
            {
                byte[] basePoint = new byte[curveId == 5 ? 32 : 56];
                basePoint[0] = (byte)(curveId == 5 ? 9 : 5);
                byte[] result = new byte[basePoint.Length];
                if (curveId == 5)
                {
                    Sftp.EdwardsMath.X25519(privateKey, basePoint, result);
                }
                else
                {
                    Sftp.EdwardsMath.X448(privateKey, basePoint, result);
                }
                return result;
            }
            if (curveId == 3)
            {
                byte[] hash;
                using (SHA512 sha512 = SHA512.Create())
                {
                    hash = sha512.ComputeHash(privateKey, 0, 32);
                }
                hash[0] &= 248;
                hash[31] = (byte)(hash[31] & 63 | 64);
                Sftp.ExtendedPoint point = new Sftp.ExtendedPoint();
                Sftp.EdwardsMath.ScalarMultiplyBase(ref point, hash);
                byte[] encoded = new byte[32];
                Sftp.EdwardsMath.Encode(encoded, point);
                return encoded;
            }
            KeccakBase shake = new KeccakBase();
            shake.SetHashSize(912);
            byte[] expanded = shake.ComputeHash(privateKey, 0, 57);
            expanded[0] &= 252;
            expanded[55] |= 128;
            uint[] scalar = new uint[14];
            Sftp.EdwardsMath.DecodeScalar448(ref scalar, expanded);
            Sftp.ElementBlock5 block = new Sftp.ElementBlock5();
            Sftp.EdwardsMath.ScalarMultiplyBase448(block, scalar);
            byte[] public448 = new byte[57];
            Sftp.EdwardsMath.Encode448(public448, block);
            return public448;
        }

        private static byte[] RandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            return bytes;
        }

        private static bool Present(byte[] value)
        {
            return value != null && value.Length > 0;
        }
    }
}
