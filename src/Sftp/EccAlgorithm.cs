/*
 * Signs and verifies with elliptic-curve keys: ECDSA over prime and binary fields, Ed25519 and
 * Ed448. It also derives shared secrets and keys from a peer's public key, and encrypts or
 * decrypts messages in an ECIES scheme that combines an ephemeral key, a KDF, a cipher or
 * keystream, and an HMAC or GCM tag. Every operation reads the key held in _key, which
 * ImportParameters overwrites and ExportParameters may generate. Encryption keeps per-message
 * state in fields, so ConfigureEcies must run first. After it comes either a one-shot
 * EncryptData/DecryptData or repeated Transform calls followed by the matching Finish call.
 */
namespace Sftp {
    using System;
    using System.Security.Cryptography;

    /// <summary>
    /// Derives from AsymmetricAlgorithm, but the work is done through its own typed methods taking
    /// byte arrays and EcCurveInfo. ECIES state lives in instance fields, so one instance cannot
    /// interleave two messages.
    /// </summary>
    internal class EccAlgorithm : AsymmetricAlgorithm {
        /// <summary>
        /// Shortcut for Create with the one name Create accepts.
        /// </summary>
        public static AsymmetricAlgorithm CreateDefault() {
            return Create("ECC");
        }

        /// <summary>
        /// Hides the base Create. The name must equal "ECC" exactly (ordinal, case-sensitive) and
        /// anything else throws CryptographicException. A null name throws NullReferenceException
        /// from the Equals call.
        /// </summary>
        public static new AsymmetricAlgorithm Create(string name) {
            if (name.Equals("ECC")) {
                return new EccAlgorithm();
            }

            throw new CryptographicException("ECC implementation " + name + " is not supported.");
        }

        /// <summary>
        /// Key and curve description shared by every signing, verification, derivation and ECIES
        /// path. ImportParameters overwrites it through CopyFrom, and ExportParameters replaces it
        /// with a newly generated key when it has no public key yet.
        /// </summary>
        private EcCurveInfo _key = new EcCurveInfo();
        /// <summary>
        /// 0 makes SignEcdsa emit fixed-width r followed by s, and any other value makes it emit
        /// DER. The value 1 also lets SignEcdsa reduce the hash modulo the order when _reduceHash
        /// is set.
        /// </summary>
        private int _signatureFormat;
        /// <summary>
        /// Passed to EcCurveInfo.IsValid both on import and in CheckKey, so it governs how strictly
        /// keys are checked before use.
        /// </summary>
        private bool _strictValidation;
        /// <summary>
        /// When set, the hash integer is reduced modulo the group order instead of being shifted
        /// right to the order's bit length. SignEcdsa honors it only with signature format 1, and
        /// VerifyEcdsa only for non-DER signatures.
        /// </summary>
        private bool _reduceHash;
        /// <summary>
        /// Index read by InitializeCipher: 0 to 4 select SHA1, SHA224, SHA256, SHA384 and SHA512
        /// for the KDF, and other values throw there.
        /// </summary>
        private int _kdfHash;
        /// <summary>
        /// Selects the ECIES protection: 0 AES-CBC, 1 3DES-CBC, 2 XOR keystream with HMAC, 3
        /// AES-GCM. Other values throw when InitializeCipher builds the cipher.
        /// </summary>
        private int _encryptionAlgorithm;
        /// <summary>
        /// MAC key size in bits. Zero or less lets InitializeCipher use the HMAC output size, or 16
        /// bytes under GCM, where those derived bytes become the nonce.
        /// </summary>
        private int _macKeySize;
        /// <summary>
        /// AES key size in bits for modes 0 and 3; 3DES ignores it and always uses 192.
        /// </summary>
        private int _keySize = 256;
        /// <summary>
        /// 0 makes Kdf and KdfTruncated number hash blocks from 0; any other value numbers them
        /// from 1.
        /// </summary>
        private int _kdfCounterStart;
        /// <summary>
        /// Copied in ConfigureEcies and passed by InitializeCipher to ComputeSharedSecret, where it
        /// multiplies the private scalar by the curve cofactor.
        /// </summary>
        private bool _useCofactor;
        /// <summary>
        /// Padding for the CBC ciphers. PKCS7 makes FinishEncrypt produce exactly one final block,
        /// which its output sizing relies on.
        /// </summary>
        private PaddingMode _padding = PaddingMode.PKCS7;
        /// <summary>
        /// When true, three things change in non-GCM modes. The ephemeral public key is put before
        /// the shared secret as KDF input, and XOR mode takes the MAC key from the front of the
        /// derived bytes. ComputeMac also appends the 8-byte bit length of the MAC shared info.
        /// </summary>
        private bool _prefixEphemeralKey = true;
        /// <summary>
        /// Shared info hashed after the counter in each KDF block for non-GCM modes; null is
        /// treated as empty.
        /// </summary>
        private byte[] _kdfSharedInfo;
        /// <summary>
        /// Extra bytes ComputeMac feeds into the MAC after all ciphertext.
        /// </summary>
        private byte[] _macSharedInfo;
        /// <summary>
        /// CBC IV; null or empty makes InitializeCipher use a zero block of the cipher's block
        /// size.
        /// </summary>
        private byte[] _iv;
        /// <summary>
        /// Per-message transform built by InitializeCipher and checked by TransformEncrypt.
        /// FinishEncrypt and EncryptXor set it back to null, so the next message needs
        /// ConfigureEcies again.
        /// </summary>
        private ICryptoTransform _cipher;
        /// <summary>
        /// HMAC for modes other than GCM: created in ConfigureEcies, keyed in InitializeCipher and
        /// fed ciphertext as it is produced or consumed. ComputeMac then finishes it.
        /// </summary>
        private IKeyedHash _mac;
        /// <summary>
        /// While encrypting, the encoded ephemeral public key not yet written to output, cleared
        /// once emitted. While decrypting, the bytes of the sender's ephemeral key gathered so far.
        /// </summary>
        private byte[] _ephemeralKey;
        /// <summary>
        /// Input held back between calls. When encrypting it is a partial block; when decrypting it
        /// is the trailing block and tag that FinishDecrypt needs.
        /// </summary>
        private byte[] _pending;
        /// <summary>
        /// Expected byte length of the encoded ephemeral key, set by ConfigureEcies for decryption
        /// and by EncryptXor.
        /// </summary>
        private int _ephemeralKeyLength;
        /// <summary>
        /// Selects KdfTruncated instead of Kdf, which changes only how many bytes the final hash
        /// block supplies.
        /// </summary>
        private bool _truncatedKdf;
        /// <summary>
        /// In every mode but XOR, leaves the MAC key buffer as allocated instead of filling it from
        /// the KDF output.
        /// </summary>
        private bool _zeroMacKey;
        /// <summary>
        /// GCM tag size in bytes, matching the 128-bit SetTagSize; it also serves as the GCM nonce
        /// length when no MAC key size is set.
        /// </summary>
        private const int TagLength = 16;
        /// <summary>
        /// Ed25519 signature: 32-byte encoded R followed by 32-byte S.
        /// </summary>
        private const int Ed25519SignatureLength = 64;
        /// <summary>
        /// Ed448 signature: 57-byte R and 56-byte S, then one byte that signing sets to 0 and
        /// verification requires to be 0.
        /// </summary>
        private const int Ed448SignatureLength = 114;
        private const int X448KeyLength = 56;
        private const int Ed448ScalarLength = 56;
        /// <summary>
        /// Decaf secret key layout of 144 bytes: scalar at 0..55, public key at 56..111, seed at
        /// 112..143.
        /// </summary>
        private const int DecafSecretKeyLength = 144;
        /// <summary>
        /// Decaf signature: 56-byte R then 56-byte S. The same value is used as the seed offset
        /// inside the secret key.
        /// </summary>
        private const int DecafSignatureLength = 112;
        /// <summary>
        /// Messages shared by the Ed25519, Ed448 and Decaf helpers when an input has the wrong
        /// size.
        /// </summary>
        private const string BadKeyLength = "Bad key parameter length";
        private const string BadPublicKeyLength = "Bad public key parameter length";
        private const string BadSecretKeyLength = "Bad secret key parameter length";
        private const string BadSignatureLength = "Bad signature parameter length";
        private const string BadHashLength = "Bad message hash length";
        private const string BadContextLength = "Bad context parameter length";

        public EccAlgorithm() {
        }

        /// <summary>
        /// Stored without checking; only 0 and 1 change behavior in the ECDSA paths.
        /// </summary>
        public void SetSignatureFormat(int format) {
            _signatureFormat = format;
        }

        public void SetStrictValidation(bool strict) {
            _strictValidation = strict;
        }

        public bool GetStrictValidation() {
            return _strictValidation;
        }

        /// <summary>
        /// Stored on _key. ExportParameters, ConfigureEcies, EncryptXor and ephemeral-key decoding
        /// read it to generate or decode keys of this size.
        /// </summary>
        public void SetCurveSize(int size) {
            _key.CurveSize = size;
        }

        public int GetCurveSize() {
            return _key.CurveSize;
        }

        public override void FromXmlString(string xml) {
        }

        public override string ToXmlString(bool includePrivateParameters) {
            return "";
        }

        /// <summary>
        /// Unlike ExportParameters, never generates a key, so it can return one without key
        /// material.
        /// </summary>
        public EcCurveInfo GetParameters() {
            return _key;
        }

        /// <summary>
        /// Generates a key of the current curve size when _key lacks a public key. The result is a
        /// new instance filled by CopyFrom, with includePrivate passed through.
        /// </summary>
        public EcCurveInfo ExportParameters(bool includePrivate) {
            if (!_key.HasPublicKey()) {
                _key = EcCurveInfo.GenerateKey(_key.CurveSize);
            }

            EcCurveInfo result = new EcCurveInfo();
            result.CopyFrom(_key, includePrivate);
            return result;
        }

        /// <summary>
        /// Validation runs before any copy, so invalid parameters throw and _key keeps its previous
        /// contents.
        /// </summary>
        public void ImportParameters(EcCurveInfo parameters) {
            if (!parameters.IsValid(_strictValidation)) {
                throw new CryptographicException("Specified ECC parameters are invalid.");
            }

            _key.CopyFrom(parameters, true);
        }

        /// <summary>
        /// Edwards keys sign the raw data and never look at hashAlgorithm, not even for null. Other
        /// keys resolve it through GetHashAlgorithm and sign the digest.
        /// </summary>
        public byte[] SignData(byte[] data, object hashAlgorithm) {
            if (_key.IsEdwards()) {
                return SignEddsa(data, false, Empty);
            } else {
                HashAlgorithm hash = GetHashAlgorithm(hashAlgorithm);
                return SignHash(hash.ComputeHash(data));
            }
        }

        /// <summary>
        /// Same split as SignData, with DefaultHashAlgorithm for non-Edwards keys.
        /// </summary>
        public byte[] SignDataDefault(byte[] data) {
            if (_key.IsEdwards()) {
                return SignEddsa(data, false, Empty);
            } else {
                HashAlgorithm hash = new DefaultHashAlgorithm();
                return SignHash(hash.ComputeHash(data));
            }
        }

        /// <summary>
        /// For non-Edwards keys the data is hashed with DefaultHashAlgorithm, so a SignData
        /// signature made with another hash does not match here.
        /// </summary>
        public bool VerifyData(byte[] data, byte[] signature) {
            if (_key.IsEdwards()) {
                return VerifyEddsa(data, signature, false, Empty);
            } else {
                HashAlgorithm hash = new DefaultHashAlgorithm();
                return VerifyHash(hash.ComputeHash(data), signature);
            }
        }

        /// <summary>
        /// Goes through VerifyHash, so for an Edwards key the digest is treated as prehashed input
        /// to the Ph verifiers rather than as the message.
        /// </summary>
        public bool VerifyDataWithHash(byte[] data, byte[] signature, HashAlgorithm hash) {
            return VerifyHash(hash.ComputeHash(data), signature);
        }

        /// <summary>
        /// For Edwards keys the input is taken as a finished digest and passed to the Ph signers,
        /// which require exactly 64 bytes; that branch runs before the null check. Other keys need
        /// a hash, both public coordinates and a non-null D before SignEcdsa runs.
        /// </summary>
        public byte[] SignHash(byte[] hash) {
            if (_key.IsEdwards()) {
                return SignEddsa(hash, true, Empty);
            }

            if (hash == null) {
                throw new ArgumentNullException("rgbHash");
            }

            if (_key.PublicX == null || _key.PublicY == null) {
                throw new CryptographicException("Specified ECC parameters are invalid.");
            }

            if (_key.D == null) {
                throw new CryptographicException("Cannot sign without a private key.");
            }

            return SignEcdsa(hash);
        }

        /// <summary>
        /// Edwards keys verify the digest through the Ph verifiers. Otherwise null arguments and
        /// missing public coordinates throw, while a malformed signature only yields false inside
        /// VerifyEcdsa.
        /// </summary>
        public bool VerifyHash(byte[] hash, byte[] signature) {
            if (_key.IsEdwards()) {
                return VerifyEddsa(hash, signature, true, Empty);
            }

            if (hash == null) {
                throw new ArgumentNullException("rgbHash");
            }

            if (signature == null) {
                throw new ArgumentNullException("rgbSignature");
            }

            if (_key.PublicX == null || _key.PublicY == null) {
                throw new CryptographicException("Specified ECC parameters are invalid.");
            }

            return VerifyEcdsa(hash, signature);
        }

        /// <summary>
        /// Public entry for ECDH key derivation; DeriveTlsKeyCore decides from kdf what the output
        /// is.
        /// </summary>
        public byte[] DeriveTlsKey(EcCurveInfo peerKey, int kdf, byte[] label, byte[] seed, byte[] extra) {
            return DeriveTlsKeyCore(peerKey, kdf, label, seed, extra);
        }

        /// <summary>
        /// A null or empty hash name falls back to SHA256 before the concatenation KDF runs.
        /// </summary>
        public byte[] DeriveConcatKey(EcCurveInfo peerKey, string hashName, byte[] algorithmId, byte[] partyUInfo, byte[] partyVInfo, byte[] suppPubInfo, byte[] suppPrivInfo) {
            if (hashName == null || hashName.Length == 0) {
                hashName = "SHA256";
            }

            return DeriveConcatKeyCore(peerKey, hashName, algorithmId, partyUInfo, partyVInfo, suppPubInfo, suppPrivInfo);
        }

        /// <summary>
        /// The reported name is fixed, Edwards keys included.
        /// </summary>
        public override string SignatureAlgorithm {
            get {
                return "ECDsa";
            }
        }

        public override string KeyExchangeAlgorithm {
            get {
                return null;
            }
        }

        ~EccAlgorithm() {
        }

        protected override void Dispose(bool disposing) {
        }

        /// <summary>
        /// A string is resolved by name through BigNumberHelper.CreateHash and a HashAlgorithm
        /// instance is used directly. Anything else, such as a Type, throws ArgumentException.
        /// </summary>
        private static HashAlgorithm GetHashAlgorithm(object hashAlgorithm) {
            if (hashAlgorithm == null) {
                throw new ArgumentNullException("halg");
            }

            HashAlgorithm hash;
            if (hashAlgorithm is string) {
                hash = BigNumberHelper.CreateHash((string)hashAlgorithm);
            } else if (hashAlgorithm is HashAlgorithm) {
                hash = (HashAlgorithm)hashAlgorithm;
            } else {
                throw new ArgumentException("EC requires a hash.");
            }

            return hash;
        }

        /// <summary>
        /// Checks the curve domain before the key, so a missing or invalid domain is reported even
        /// when the key is also bad. The ECDSA and ECDH derivation paths call it; the EdDSA paths
        /// do not.
        /// </summary>
        private void CheckKey() {
            if (_key.GetDomain() == null || !_key.GetDomain().IsValid()) {
                throw new CryptographicException("Invalid curve parameters");
            }

            if (!_key.IsValid(_strictValidation)) {
                throw new CryptographicException("The key is invalid");
            }
        }

        /// <summary>
        /// Concatenation KDF for DeriveConcatKeyCore. Each block is the hash of a 4-byte counter
        /// starting at 1, then the secret, then otherInfo, and blocks fill the output in order.
        /// </summary>
        private static byte[] ConcatKdf(byte[] secret, HashAlgorithm hash, int length, byte[] otherInfo) {
            int hashLength = BigNumberHelper.GetHashSize(hash) / 8;
            // Counts whole blocks only, with a minimum of one. Its one caller passes exactly one
            // hash length, so SHA256 gives rounds = 32 / 32 = 1 and the output is the block for
            // counter 1.
            int rounds = length / hashLength;
            if (rounds < 1) {
                rounds = 1;
            }

            byte[] output = new byte[length];
            if (otherInfo == null) {
                otherInfo = Empty;
            }

            for (int counter = 1; counter <= rounds; counter++) {
                byte[] counterBytes = ByteUtil.IntToBytes(counter, 4);
                // Resets the reused hash object so each round starts from a fresh state.
                hash.Initialize();
                hash.TransformBlock(counterBytes, 0, counterBytes.Length, counterBytes, 0);
                hash.TransformBlock(secret, 0, secret.Length, secret, 0);
                hash.TransformFinalBlock(otherInfo, 0, otherInfo.Length);
                byte[] block = BigNumberHelper.GetHash(hash);
                Array.Copy(block, 0, output, (counter - 1) * hashLength, hashLength);
            }

            return output;
        }

        /// <summary>
        /// ECDSA signature over an already computed hash. r is the x coordinate of k times the base
        /// point, reduced modulo the order n. Then s = k^-1 (z + r·d) mod n, where z is the hash
        /// integer and d the private value.
        /// </summary>
        private byte[] SignEcdsa(byte[] hash) {
            CurveDomain domain = _key.GetDomain();
            byte[] orderBytes = domain.Order;
            byte[] primeBytes = domain.Prime;
            byte[] privateKey = _key.D;
            byte[] aBytes = domain.A;
            byte[] bBytes = domain.B;
            byte[] gxBytes = domain.Gx;
            byte[] gyBytes = domain.Gy;
            int wordSize = domain.WordSize;
            int fieldType = domain.FieldType;
            // Every domain value and the private key must be present and non-empty. This runs
            // before CheckKey, so missing material reports "Bad key material."
            if (orderBytes == null || orderBytes.Length == 0 || primeBytes == null || primeBytes.Length == 0 || privateKey == null || privateKey.Length == 0 || aBytes == null || aBytes.Length == 0 || bBytes == null || bBytes.Length == 0 || gxBytes == null || gxBytes.Length == 0 || gyBytes == null || gyBytes.Length == 0) {
                throw new CryptographicException("Bad key material.");
            }

            CheckKey();
            FieldNumber hashValue = new FieldNumber();
            FieldNumber baseX = new FieldNumber();
            FieldNumber baseY = new FieldNumber();
            FieldNumber coefA = new FieldNumber();
            FieldNumber coefB = new FieldNumber();
            FieldNumber order = new FieldNumber();
            FieldNumber prime = new FieldNumber();
            FieldNumber privateValue = new FieldNumber();
            FieldNumber r = new FieldNumber();
            FieldNumber s = new FieldNumber();
            FieldNumber pointX = new FieldNumber();
            FieldNumber pointY = new FieldNumber();
            FieldNumber k = new FieldNumber();
            FieldNumber kInverse = new FieldNumber();
            FieldNumber remainder = new FieldNumber();
            // The prime and order are read as plain integers, while the base point and
            // coefficients go through CurveDomain.ToField with the prime, so the prime must be
            // loaded first.
            FieldNumber.FromBytes(primeBytes, 0, primeBytes.Length, prime);
            FieldNumber.FromBytes(orderBytes, 0, orderBytes.Length, order);
            CurveDomain.ToField(gxBytes, prime, ref baseX);
            CurveDomain.ToField(gyBytes, prime, ref baseY);
            CurveDomain.ToField(aBytes, prime, ref coefA);
            CurveDomain.ToField(bBytes, prime, ref coefB);
            // Byte length of the order: a 256-bit order gives (256 + 7) >> 3 = 32, and a 521-bit
            // order gives 66. Both r and s are padded to this width.
            int orderLength = FieldNumber.BitLength(order) + 7 >> 3;
            FieldNumber.FromBytes(hash, 0, hash.Length, hashValue);
            FieldNumber.FromBytes(privateKey, 0, privateKey.Length, privateValue);
            // By default the hash is shifted right to the order's bit length: a 64-byte hash with
            // a 256-bit order gives shift 512 - 256 = 256. A hash no longer than the order is used
            // whole. Format 1 with _reduceHash reduces the hash modulo the order instead.
            if (_signatureFormat == 1 && _reduceHash) {
                if (FieldNumber.GreaterOrEqual(hashValue, order)) {
                    FieldNumber.Mod(hashValue, order, ref remainder);
                    FieldNumber.Assign(ref hashValue, remainder);
                }
            } else {
                int shift = (hash.Length << 3) - FieldNumber.BitLength(order);
                if (shift > 0) {
                    FieldNumber.ShiftRight(hashValue, shift);
                }
            }

            // Draws a fresh nonce and repeats until r is non-zero.
            do {
                // Because + binds tighter than >>, this requests ((orderLength + 3) >> 2) + 2
                // words, two more than the order's size in 4-byte words. A 32-byte order gives 8 +
                // 2 = 10. The oversize value is then reduced modulo the order.
                FieldNumber.Randomize(k, (orderLength + 3 >> 2) + 2);
                FieldNumber.Mod(k, order, ref remainder);
                // A nonce that reduces to zero becomes 0 + 1 = 1, so k is never zero; otherwise
                // the reduced value becomes k.
                if (FieldNumber.IsZero(remainder)) {
                    FieldNumber.AddWord(remainder, 1u, k);
                } else {
                    FieldNumber.Assign(ref k, remainder);
                }

                // The field type picks the arithmetic: 24577 takes the prime-field routines, 24578
                // the binary-field ones, and anything else throws. VerifyEcdsa and
                // ComputeSharedSecret dispatch the same way.
                if (fieldType == 24577) {
                    PointMath.MultiplyPrime(baseX, baseY, prime, coefA, k, wordSize, ref pointX, ref pointY);
                } else if (fieldType == 24578) {
                    PointMath.MultiplyBinary(baseX, baseY, coefA, coefB, prime, k, wordSize, ref pointX, ref pointY);
                } else {
                    throw new CryptographicException("Unsupported field");
                }

                FieldNumber.Mod(pointX, order, ref r);
            } while (FieldNumber.IsZero(r));

            // pointX and pointY are reused as scratch once r is known: pointY = d·r, pointX =
            // pointY + z, pointY = pointX·k^-1. Only the last product is reduced into s.
            FieldNumber.ModInverse(k, order, ref remainder, ref kInverse);
            FieldNumber.Multiply(privateValue, r, ref pointY);
            FieldNumber.Add(pointY, hashValue, pointX);
            FieldNumber.Multiply(pointX, kInverse, ref pointY);
            FieldNumber.Mod(pointY, order, ref s);
            // Fixed width keeps r and s the same length even with leading zero bytes, so a raw
            // signature can be split in half by VerifyEcdsa.
            byte[] rBytes = PointMath.ToBytes(r, orderLength);
            byte[] sBytes = PointMath.ToBytes(s, orderLength);
            byte[] signature;
            // Format 0 gives r || s, for example 64 bytes for a 256-bit order. Any other format
            // gives a DER sequence built by BigNumberHelper.
            if (_signatureFormat == 0) {
                signature = new byte[rBytes.Length + sBytes.Length];
                Array.Copy(rBytes, 0, signature, 0, rBytes.Length);
                Array.Copy(sBytes, 0, signature, rBytes.Length, sBytes.Length);
            } else {
                signature = BigNumberHelper.EncodeDerSignature(rBytes, sBytes);
            }

            return signature;
        }

        /// <summary>
        /// Recomputes u1·G + u2·Q from the public point in _key and compares its x coordinate
        /// modulo the order with r. Malformed signatures, out-of-range values and oversize public
        /// coordinates return false; missing domain or key material throws.
        /// </summary>
        private bool VerifyEcdsa(byte[] hash, byte[] signature) {
            CurveDomain domain = _key.GetDomain();
            CheckKey();
            SignatureParts parts = new SignatureParts();
            // A signature that does not decode as DER is treated as raw r || s, whatever
            // _signatureFormat says.
            bool isDer = BigNumberHelper.DecodeDerSignature(signature, parts);
            int rLength;
            int sLength;
            if (!isDer) {
                // r gets the first half rounded down and s the rest, so 64 bytes split 32/32 and
                // 65 bytes split 32/33. Only an empty signature leaves s empty and returns false.
                rLength = signature.Length >> 1;
                sLength = signature.Length - rLength;
                if (sLength <= 0) {
                    return false;
                }

                parts.R = new byte[rLength];
                parts.S = new byte[sLength];
                Array.Copy(signature, 0, parts.R, 0, rLength);
                Array.Copy(signature, rLength, parts.S, 0, sLength);
            }

            byte[] orderBytes = domain.Order;
            byte[] primeBytes = domain.Prime;
            byte[] aBytes = domain.A;
            byte[] bBytes = domain.B;
            byte[] gxBytes = domain.Gx;
            byte[] gyBytes = domain.Gy;
            byte[] publicX = _key.PublicX;
            byte[] publicY = _key.PublicY;
            int wordSize = domain.WordSize;
            int fieldType = domain.FieldType;
            if (orderBytes == null || orderBytes.Length == 0 || primeBytes == null || primeBytes.Length == 0 || aBytes == null || aBytes.Length == 0 || bBytes == null || bBytes.Length == 0 || gxBytes == null || gxBytes.Length == 0 || gyBytes == null || gyBytes.Length == 0 || publicX == null || publicX.Length == 0 || publicY == null || publicY.Length == 0) {
                throw new CryptographicException("Bad key material.");
            }

            FieldNumber hashValue = new FieldNumber();
            FieldNumber baseX = new FieldNumber();
            FieldNumber baseY = new FieldNumber();
            FieldNumber coefA = new FieldNumber();
            FieldNumber coefB = new FieldNumber();
            FieldNumber order = new FieldNumber();
            FieldNumber prime = new FieldNumber();
            FieldNumber keyX = new FieldNumber();
            FieldNumber keyY = new FieldNumber();
            FieldNumber r = new FieldNumber();
            FieldNumber s = new FieldNumber();
            FieldNumber sInverse = new FieldNumber();
            FieldNumber point1X = new FieldNumber();
            FieldNumber point1Y = new FieldNumber();
            FieldNumber point2X = new FieldNumber();
            FieldNumber point2Y = new FieldNumber();
            FieldNumber u1 = new FieldNumber();
            FieldNumber u2 = new FieldNumber();
            FieldNumber temp = new FieldNumber();
            FieldNumber.FromBytes(primeBytes, 0, primeBytes.Length, prime);
            FieldNumber.FromBytes(orderBytes, 0, orderBytes.Length, order);
            CurveDomain.ToField(gxBytes, prime, ref baseX);
            CurveDomain.ToField(gyBytes, prime, ref baseY);
            CurveDomain.ToField(aBytes, prime, ref coefA);
            CurveDomain.ToField(bBytes, prime, ref coefB);
            // Field byte length. Public coordinates longer than this cannot be field elements, so
            // the signature is rejected.
            int primeLength = FieldNumber.BitLength(prime) + 7 >> 3;

            if (publicX.Length > primeLength || publicY.Length > primeLength) {
                return false;
            }

            CurveDomain.ToField(publicX, prime, ref keyX);
            CurveDomain.ToField(publicY, prime, ref keyY);
            FieldNumber.FromBytes(hash, 0, hash.Length, hashValue);
            FieldNumber.FromBytes(parts.R, 0, parts.R.Length, r);
            FieldNumber.FromBytes(parts.S, 0, parts.S.Length, s);

            // Mirrors SignEcdsa's hash handling, except that the choice of modular reduction
            // depends on the signature not being DER.
            if (!isDer && _reduceHash) {
                if (FieldNumber.GreaterOrEqual(hashValue, order)) {
                    FieldNumber.Mod(hashValue, order, ref temp);
                    FieldNumber.Assign(ref hashValue, temp);
                }
            } else {
                int shift = (hash.Length << 3) - FieldNumber.BitLength(order);
                if (shift > 0) {
                    FieldNumber.ShiftRight(hashValue, shift);
                }
            }

            // r and s must both lie in 1..n-1. Zero or values at or above the order fail before
            // any inversion.
            if (FieldNumber.GreaterOrEqual(r, order) || FieldNumber.GreaterOrEqual(s, order) || FieldNumber.IsZero(r) || FieldNumber.IsZero(s)) {
                return false;
            }

            // u1 = z·s^-1 mod n and u2 = r·s^-1 mod n, with temp as scratch for each product.
            FieldNumber.ModInverse(s, order, ref temp, ref sInverse);
            FieldNumber.Multiply(sInverse, hashValue, ref temp);
            FieldNumber.Mod(temp, order, ref u1);
            FieldNumber.Multiply(sInverse, r, ref temp);
            FieldNumber.Mod(temp, order, ref u2);
            // Computes u1·G and u2·Q separately and adds them. baseX and baseY are no longer
            // needed as the base point, so they receive the sum.
            if (fieldType == 24577) {
                PointMath.MultiplyPrime(baseX, baseY, prime, coefA, u1, wordSize, ref point1X, ref point1Y);
                PointMath.MultiplyPrime(keyX, keyY, prime, coefA, u2, wordSize, ref point2X, ref point2Y);
                PointMath.AddPrime(point1X, point1Y, point2X, point2Y, prime, coefA, wordSize, ref baseX, ref baseY);
            } else if (fieldType == 24578) {
                PointMath.MultiplyBinary(baseX, baseY, coefA, coefB, prime, u1, wordSize, ref point1X, ref point1Y);
                PointMath.MultiplyBinary(keyX, keyY, coefA, coefB, prime, u2, wordSize, ref point2X, ref point2Y);
                PointMath.AddBinary(point1X, point1Y, point2X, point2Y, coefA, prime, wordSize, ref baseX, ref baseY);
            } else {
                throw new CryptographicException("Unsupported field");
            }

            // A sum whose x coordinate has no words, that is zero, is rejected without comparison.
            if (baseX.WordCount == 0) {
                return false;
            }

            // Valid only when x mod n equals r exactly.
            FieldNumber.Mod(baseX, order, ref temp);
            return FieldNumber.AreEqual(temp, r);
        }

        /// <summary>
        /// Computes the ECDH secret from the private scalar in _key and the peer's public key, then
        /// shapes the output according to kdf.
        /// </summary>
        private byte[] DeriveTlsKeyCore(EcCurveInfo peerKey, int kdf, byte[] label, byte[] seed, byte[] extra) {
            // kdf 12 needs a non-empty label and a seed of exactly 64 bytes. These checks run
            // before any key work, so bad TLS inputs throw even when the key is also bad.
            if (kdf == 12) {
                if (label == null || seed == null || seed.Length == 0 || label.Length == 0) {
                    throw new CryptographicException("TLSSeed and TLSLabel must be set.");
                }

                if (seed.Length != 64) {
                    throw new CryptographicException("TLSSeed must be 64 bytes long.");
                }

                if (label == null || label.Length <= 0) {
                    throw new CryptographicException("TLSLabel must be specified.");
                }
            }

            // The own key is checked first, then CheckPeer runs on the peer key, and only then is
            // the secret computed.
            CheckKey();
            _key.CheckPeer(peerKey);
            // Passes false, so no cofactor multiplication happens in this derivation.
            byte[] secret = ComputeSharedSecret(_key.GetPrivateScalar(), peerKey, false);
            byte[] result;
            // 12 runs ComputeTlsPrf for 48 bytes and 99 returns the raw shared secret. Every other
            // value goes, with label, seed and extra, to BigNumberHelper.DeriveKey.
            if (kdf == 12) {
                result = ComputeTlsPrf(secret, label, seed, 48);
            } else if (kdf == 99) {
                result = secret;
            } else {
                result = BigNumberHelper.DeriveKey(kdf, label, secret, seed, extra);
            }

            return result;
        }

        /// <summary>
        /// Algorithm ID and both party infos must be non-empty. The supplementary infos go to
        /// BuildOtherInfo as given, possibly null.
        /// </summary>
        private byte[] DeriveConcatKeyCore(EcCurveInfo peerKey, string hashName, byte[] algorithmId, byte[] partyUInfo, byte[] partyVInfo, byte[] suppPubInfo, byte[] suppPrivInfo) {
            CheckKey();
            _key.CheckPeer(peerKey);
            if (algorithmId == null || algorithmId.Length <= 0) {
                throw new CryptographicException("AlgorithmID must be specified.");
            }

            if (partyUInfo == null || partyUInfo.Length <= 0) {
                throw new CryptographicException("PartyUInfo must be specified.");
            }

            if (partyVInfo == null || partyVInfo.Length <= 0) {
                throw new CryptographicException("PartyVInfo  must be specified.");
            }

            byte[] secret = ComputeSharedSecret(_key.GetPrivateScalar(), peerKey, false);
            byte[] otherInfo = EcCurveInfo.BuildOtherInfo(algorithmId, partyUInfo, partyVInfo, suppPubInfo, suppPrivInfo);
            HashAlgorithm hash = BigNumberHelper.CreateHash(hashName);
            // The output is exactly one digest long: 32 bytes for the default SHA256, 64 for
            // SHA512.
            int hashLength = BigNumberHelper.GetHashSize(hash) / 8;
            return ConcatKdf(secret, hash, hashLength, otherInfo);
        }

        /// <summary>
        /// The PRF input is label followed by seed; with no label the seed is used alone. Its only
        /// caller asks for 48 bytes.
        /// </summary>
        private static byte[] ComputeTlsPrf(byte[] secret, byte[] label, byte[] seed, int length) {
            byte[] labelSeed = seed;
            if (label != null && label.Length > 0) {
                labelSeed = new byte[seed.Length + label.Length];
                Array.Copy(label, 0, labelSeed, 0, label.Length);
                Array.Copy(seed, 0, labelSeed, label.Length, seed.Length);
            }

            return TlsPrf.Compute(secret, labelSeed, length);
        }

        /// <summary>
        /// Static ECDH primitive used by both derivations and by ECIES. It returns the x coordinate
        /// of the private scalar times the peer's point, or the X25519/X448 output for peers of
        /// those types.
        /// </summary>
        public static byte[] ComputeSharedSecret(byte[] privateKey, EcCurveInfo peerKey, bool useCofactor) {
            byte[] x25519Secret;
            // X25519 always yields 32 bytes and X448 56, and the private key bytes are passed
            // through unchanged.
            if (peerKey.IsX25519()) {
                x25519Secret = new byte[32];
                EdwardsMath.X25519(privateKey, peerKey.PublicKeyBytes, x25519Secret);
                return x25519Secret;
            }

            byte[] x448Secret;
            if (peerKey.IsX448()) {
                x448Secret = new byte[56];
                EdwardsMath.X448(privateKey, peerKey.PublicKeyBytes, x448Secret);
                return x448Secret;
            }

            // Every curve value comes from the peer's domain, so the peer key decides the curve,
            // order and field used with the private scalar.
            CurveDomain domain = peerKey.GetDomain();
            byte[] publicX = peerKey.PublicX;
            byte[] publicY = peerKey.PublicY;
            byte[] scalarBytes = privateKey;
            byte[] orderBytes = domain.Order;
            byte[] primeBytes = domain.Prime;
            byte[] aBytes = domain.A;
            byte[] bBytes = domain.B;
            int wordSize = domain.WordSize;
            int fieldType = domain.FieldType;
            FieldNumber keyX = new FieldNumber();
            FieldNumber keyY = new FieldNumber();
            FieldNumber coefA = new FieldNumber();
            FieldNumber coefB = new FieldNumber();
            FieldNumber order = new FieldNumber();
            FieldNumber prime = new FieldNumber();
            FieldNumber scalar = new FieldNumber();
            FieldNumber resultX = new FieldNumber();
            FieldNumber resultY = new FieldNumber();
            FieldNumber.FromBytes(publicX, 0, publicX.Length, keyX);
            FieldNumber.FromBytes(publicY, 0, publicY.Length, keyY);
            FieldNumber.FromBytes(orderBytes, 0, orderBytes.Length, order);
            FieldNumber.FromBytes(scalarBytes, 0, scalarBytes.Length, scalar);
            FieldNumber.FromBytes(primeBytes, 0, primeBytes.Length, prime);
            FieldNumber.FromBytes(aBytes, 0, aBytes.Length, coefA);
            FieldNumber.FromBytes(bBytes, 0, bBytes.Length, coefB);
            FieldNumber scalarCopy;
            int i;
            // Cofactor ECDH adds the original scalar repeatedly: for cofactor 4 the loop runs for
            // i = 2, 3 and 4 and leaves 4·d. With cofactor 1, or when not requested, the scalar is
            // used as is.
            if (useCofactor && domain.Cofactor > 1) {
                scalarCopy = new FieldNumber();
                FieldNumber.Assign(ref scalarCopy, scalar);

                for (i = 2; i <= domain.Cofactor; i++) {
                    FieldNumber.Add(scalar, scalarCopy, scalar);
                }
            }

            // Same field-type dispatch as SignEcdsa. Only the x coordinate of the product is kept.
            if (fieldType == 24577) {
                PointMath.MultiplyPrime(keyX, keyY, prime, coefA, scalar, wordSize, ref resultX, ref resultY);
            } else if (fieldType == 24578) {
                PointMath.MultiplyBinary(keyX, keyY, coefA, coefB, prime, scalar, wordSize, ref resultX, ref resultY);
            } else {
                throw new CryptographicException("Unsupported field");
            }

            // x is written as WordCount·4 bytes and then cut to the field's byte length by
            // dropping leading bytes. A 521-bit field needs 66 bytes, so a 17-word value of 68
            // bytes loses its first 2; a shorter value is returned as is.
            int byteLength = resultX.WordCount * 4;
            byte[] secret = PointMath.ToBytes(resultX, byteLength);
            int fieldLength = domain.GetFieldBits();
            fieldLength = fieldLength + 7 >> 3;
            if (secret.Length > fieldLength) {
                byte[] trimmed = new byte[fieldLength];
                Array.Copy(secret, secret.Length - fieldLength, trimmed, 0, fieldLength);
                return trimmed;
            } else {
                return secret;
            }
        }

        /// <summary>
        /// Prepares one ECIES message and must precede EncryptData, DecryptData or the Transform
        /// and Finish calls. It resets the ephemeral key and pending bytes and builds the MAC. For
        /// encryption outside XOR mode it also generates the ephemeral key pair and the cipher
        /// right away.
        /// </summary>
        public void ConfigureEcies(byte[] iv, int keySize, int macKeySize, int encryptionAlgorithm, int kdfHash, int macAlgorithm, byte[] macSharedInfo, int kdfCounterStart, byte[] kdfSharedInfo, bool useCofactor, bool encrypt, bool truncatedKdf, bool zeroMacKey) {
            // Curve25519 and Curve448 family keys are rejected, so only keys described by a curve
            // domain continue.
            if (_key.IsCurve25519Family() || _key.IsCurve448Family()) {
                throw new CryptoException("ECIES is not supported for this algorithm.");
            }

            // Encryption needs the recipient's public key in _key; decryption needs the private
            // key.
            if (encrypt && !_key.HasPublicKey()) {
                throw new CryptoException("ECC key not set.");
            }

            if (!encrypt && !_key.HasPrivateKey()) {
                throw new CryptoException("ECC key not set.");
            }

            // Every setting is overwritten, including IV and shared infos, so nothing carries over
            // from an earlier message.
            _keySize = keySize;
            _macKeySize = macKeySize;
            _encryptionAlgorithm = encryptionAlgorithm;
            _kdfHash = kdfHash;
            _kdfCounterStart = kdfCounterStart;
            _iv = iv;
            _macSharedInfo = macSharedInfo;
            _kdfSharedInfo = kdfSharedInfo;
            _useCofactor = useCofactor;
            _ephemeralKey = null;
            _pending = null;
            _truncatedKdf = truncatedKdf;
            _zeroMacKey = zeroMacKey;
            // Modes other than GCM get a new HMAC chosen by macAlgorithm 0 to 5, and other values
            // throw. GCM authenticates with its own tag and leaves _mac as it was.
            if (encryptionAlgorithm != 3) {
                if (macAlgorithm == 0) {
                    _mac = (IKeyedHash)BigNumberHelper.CreateKeyedHash("HMACSHA1");
                } else if (macAlgorithm == 1) {
                    _mac = (IKeyedHash)BigNumberHelper.CreateKeyedHash("HMACSHA224");
                } else if (macAlgorithm == 2) {
                    _mac = (IKeyedHash)BigNumberHelper.CreateKeyedHash("HMACSHA256");
                } else if (macAlgorithm == 3) {
                    _mac = (IKeyedHash)BigNumberHelper.CreateKeyedHash("HMACSHA384");
                } else if (macAlgorithm == 4) {
                    _mac = (IKeyedHash)BigNumberHelper.CreateKeyedHash("HMACSHA512");
                } else if (macAlgorithm == 5) {
                    _mac = (IKeyedHash)BigNumberHelper.CreateKeyedHash("HMACRIPEMD160");
                } else {
                    throw new CryptoException("Invalid HMAC algorithm.");
                }

                _mac.Initialize();
            }

            // For encryption the ephemeral key is generated here, except in XOR mode: there the
            // keystream length depends on the data, so EncryptXor generates it.
            if (encrypt) {
                if (_encryptionAlgorithm != 2) {
                    EcCurveInfo ephemeral = EcCurveInfo.GenerateKey(_key.CurveSize);
                    _ephemeralKey = ephemeral.EncodePublicKey(false);
                    InitializeCipher(ephemeral.D, _key, _ephemeralKey, true, 0);
                }
            } else {
                // Size of the uncompressed ephemeral key the sender prepends, 1 + 2 field-length
                // bytes. A 256-bit prime gives ((256 + 7) >> 3 << 1) + 1 = 65. For binary fields
                // one bit is taken off first, so a modulus of bit length 164 gives ((164 + 6) >> 3
                // << 1) + 1 = 43.
                CurveDomain domain = _key.GetDomain();
                if (domain.FieldType == 24577) {
                    _ephemeralKeyLength = (CurveDomain.BitLength(domain.Prime) + 7 >> 3 << 1) + 1;
                } else {
                    _ephemeralKeyLength = (CurveDomain.BitLength(domain.Prime) + 7 - 1 >> 3 << 1) + 1;
                }
            }
        }

        /// <summary>
        /// One-shot encryption. XOR mode goes through EncryptXor, and other modes return ephemeral
        /// key, ciphertext and tag or MAC as one array. Empty input still yields the ephemeral key
        /// plus the final output of FinishEncrypt.
        /// </summary>
        public byte[] EncryptData(byte[] data) {
            if (_encryptionAlgorithm == 2) {
                return EncryptXor(data);
            } else {
                byte[] body = TransformEncrypt(data, 0, data.Length);
                byte[] tail = FinishEncrypt();
                return ByteUtil.Concat(body, tail);
            }
        }

        /// <summary>
        /// One-shot decryption. The body holds plaintext released while streaming, and the tail is
        /// what FinishDecrypt returns after authentication.
        /// </summary>
        public byte[] DecryptData(byte[] data) {
            if (_encryptionAlgorithm == 2) {
                return DecryptXor(data);
            } else {
                byte[] body = TransformDecrypt(data, 0, data.Length);
                byte[] tail = FinishDecrypt();
                if (tail == null || tail.Length == 0) {
                    return body;
                }

                return ByteUtil.Concat(body, tail);
            }
        }

        /// <summary>
        /// Streaming encryption step. The output holds the ephemeral key on the first call and the
        /// ciphertext of all complete blocks. Leftover bytes wait in _pending for the next call or
        /// FinishEncrypt.
        /// </summary>
        public byte[] TransformEncrypt(byte[] data, int offset, int count) {
            bool hasEphemeralKey = false;
            if (_cipher == null) {
                throw new CryptoException("ECIES not initialized.");
            }

            if (_ephemeralKey != null) {
                hasEphemeralKey = true;
            }

            // Once the key has been emitted, an empty chunk produces nothing and leaves _pending
            // alone.
            if (!hasEphemeralKey && count == 0) {
                return Empty;
            }

            bool isGcm = _encryptionAlgorithm == 3;
            int blockSize = BigNumberHelper.GetTransformBlockSize(_cipher);
            int pendingLength = _pending == null ? 0 : _pending.Length;
            int outputLength;
            // On the first call the size is the key plus the whole blocks of this chunk, since
            // nothing is pending yet; later calls count pending bytes too. With 16-byte blocks and
            // a 65-byte key, a 40-byte first chunk gives 65 + 32 = 97 bytes and keeps 8. A
            // following 10-byte chunk gives (8 + 10) / 16 · 16 = 16 bytes and keeps 2.
            if (hasEphemeralKey) {
                outputLength = _ephemeralKey.Length + count / blockSize * blockSize;
            } else {
                outputLength = (count + pendingLength) / blockSize * blockSize;
            }

            byte[] output = new byte[outputLength];
            int outputOffset = 0;

            // The key is written once and the field cleared, so later calls and FinishEncrypt do
            // not repeat it.
            if (hasEphemeralKey) {
                Array.Copy(_ephemeralKey, 0, output, outputOffset, _ephemeralKey.Length);
                outputOffset += _ephemeralKey.Length;
                _ephemeralKey = null;
            }

            int processed;
            byte[] input;
            int inputOffset;
            int inputCount;
            // Pending bytes are joined in front of the new chunk in a new buffer; otherwise the
            // caller's array is read in place.
            if (pendingLength > 0) {
                inputCount = pendingLength + count;
                inputOffset = 0;
                input = new byte[inputCount];
                Array.Copy(_pending, 0, input, 0, pendingLength);
                Array.Copy(data, offset, input, pendingLength, count);
                _pending = null;
            } else {
                input = data;
                inputOffset = offset;
                inputCount = count;
            }

            // All complete blocks are sent to the cipher in one call, and the loop re-checks in
            // case fewer bytes come back. Except under GCM, the ciphertext just written is fed to
            // the MAC, so the MAC covers ciphertext, not plaintext.
            while (inputCount / blockSize > 0) {
                // Cipher failures are rethrown as CryptographicException carrying only the
                // original message.
                try {
                    processed = _cipher.TransformBlock(input, inputOffset, inputCount / blockSize * blockSize, output, outputOffset);
                } catch (Exception ex) {
                    throw new CryptographicException(ex.Message);
                }

                if (!isGcm) {
                    _mac.TransformBlock(output, outputOffset, processed, output, outputOffset);
                }

                outputOffset += processed;
                inputOffset += processed;
                inputCount -= processed;
            }

            // Fewer than a block remains. It is copied out, so the caller may reuse its array.
            if (inputCount > 0) {
                _pending = new byte[inputCount];
                Array.Copy(input, inputOffset, _pending, 0, inputCount);
            }

            return output;
        }

        /// <summary>
        /// Pads and encrypts the pending bytes, then appends the GCM tag or the MAC. Cipher, MAC
        /// and pending state are cleared afterwards, so the instance needs ConfigureEcies again.
        /// </summary>
        public byte[] FinishEncrypt() {
            bool hasEphemeralKey = _ephemeralKey != null;
            int blockSize = BigNumberHelper.GetTransformBlockSize(_cipher);
            int pendingLength = _pending == null ? 0 : _pending.Length;
            bool isGcm = _encryptionAlgorithm == 3;
            int length;
            // GCM needs the pending bytes plus the 16-byte tag. CBC needs one padded block plus
            // the MAC, for example 16 + 32 = 48 bytes with AES and HMAC-SHA256, since fewer than a
            // block is ever pending.
            if (isGcm) {
                length = pendingLength + TagLength;
            } else {
                length = blockSize + BigNumberHelper.GetHashSize(_mac) / 8;
            }

            // The ephemeral key is still present only if TransformEncrypt never ran; it is then
            // written first.
            if (hasEphemeralKey) {
                length += _ephemeralKey.Length;
            }

            byte[] output = new byte[length];
            int outputOffset = 0;
            if (hasEphemeralKey) {
                Array.Copy(_ephemeralKey, 0, output, outputOffset, _ephemeralKey.Length);
                outputOffset += _ephemeralKey.Length;
            }

            if (_pending == null) {
                _pending = Empty;
            }

            byte[] final;
            try {
                // With PKCS7, even an empty pending array yields a full padding block in CBC mode.
                final = _cipher.TransformFinalBlock(_pending, 0, pendingLength);
            } catch (Exception ex) {
                throw new CryptographicException(ex.Message);
            }

            Array.Copy(final, 0, output, outputOffset, final.Length);
            outputOffset += final.Length;
            // GCM reads the tag from the transform after the final block. Other modes feed the
            // final ciphertext to the MAC before ComputeMac adds the shared info.
            if (isGcm) {
                byte[] tag = ((IAeadTransform)_cipher).GetTag();
                Array.Copy(tag, 0, output, outputOffset, tag.Length);
            } else {
                _mac.TransformBlock(final, 0, final.Length, final, 0);
                byte[] macValue = ComputeMac(_mac, _macSharedInfo, _prefixEphemeralKey);
                Array.Copy(macValue, 0, output, outputOffset, macValue.Length);
            }

            // Dropping these forces a new ConfigureEcies before the next message; TransformEncrypt
            // throws without a cipher.
            _cipher = null;
            _mac = null;
            _pending = null;
            return output;
        }

        /// <summary>
        /// Streaming decryption step. The first bytes are gathered as the sender's ephemeral key
        /// until _ephemeralKeyLength is reached, and that derives the keys. After that, ciphertext
        /// is decrypted while the last block plus the tag stays in _pending for FinishDecrypt.
        /// </summary>
        public byte[] TransformDecrypt(byte[] data, int offset, int count) {
            if (count == 0) {
                return Empty;
            }

            int length;
            int available;
            int inputOffset;
            byte[] input;
            int haveLength;
            byte[] keyBuffer;
            EcCurveInfo peerKey;
            // Takes only as many bytes as the key still lacks and appends them to what earlier
            // calls gathered, so a key split across calls is accepted.
            if (_ephemeralKey == null || _ephemeralKey.Length < _ephemeralKeyLength) {
                haveLength = _ephemeralKey == null ? 0 : _ephemeralKey.Length;
                length = Math.Min(count, _ephemeralKeyLength - haveLength);
                keyBuffer = new byte[length + haveLength];
                if (haveLength > 0) {
                    Array.Copy(_ephemeralKey, 0, keyBuffer, 0, haveLength);
                }

                Array.Copy(data, offset, keyBuffer, haveLength, length);
                offset += length;
                _ephemeralKey = keyBuffer;
                // A complete key must start with byte 4, the uncompressed point marker. XOR mode
                // cannot stream and throws here; DecryptData routes it to DecryptXor instead.
                if (_ephemeralKeyLength == _ephemeralKey.Length) {
                    if (_ephemeralKey[0] != 4) {
                        throw new CryptoException("Public key not found");
                    }

                    if (_encryptionAlgorithm == 2) {
                        throw new CryptoException("Stream mode is not supported for XOR.");
                    }

                    peerKey = new EcCurveInfo();
                    peerKey.CurveSize = _key.CurveSize;
                    peerKey.DecodePublicKey(_ephemeralKey);
                    InitializeCipher(_key.D, peerKey, _ephemeralKey, false, 0);
                }

                // Bytes after the key in this chunk become pending input; with none left the call
                // returns nothing yet.
                length = count - length;
                if (length > 0) {
                    _pending = new byte[length];
                    Array.Copy(data, offset, _pending, 0, length);
                    input = _pending;
                    inputOffset = 0;
                    available = length;
                } else {
                    return Empty;
                }
            } else {
                // Key already known: pending bytes and the new chunk are joined as in
                // TransformEncrypt.
                int pendingLength = _pending == null ? 0 : _pending.Length;
                if (pendingLength > 0) {
                    available = pendingLength + count;
                    inputOffset = 0;
                    input = new byte[available];
                    Array.Copy(_pending, 0, input, 0, pendingLength);
                    Array.Copy(data, offset, input, pendingLength, count);
                } else {
                    input = data;
                    inputOffset = offset;
                    available = count;
                }
            }

            // Holds back the tag plus one complete block. With 16-byte blocks, a 32-byte MAC and
            // 100 bytes available, remaining is 68 and blocks = 68 / 16 - 1 = 3. So 48 bytes are
            // decrypted and 52 stay pending, leaving FinishDecrypt the padded block and the tag.
            bool isGcm = _encryptionAlgorithm == 3;
            int tagLength = isGcm ? TagLength : BigNumberHelper.GetHashSize(_mac) / 8;
            byte[] output = Empty;
            if (available > tagLength) {
                int remaining = available - tagLength;
                int blockSize = BigNumberHelper.GetTransformBlockSize(_cipher);
                int blocks = remaining / blockSize - 1;
                if (blocks > 0) {
                    output = new byte[blocks * blockSize];
                    int outputOffset = 0;
                    if (!isGcm) {
                        // The ciphertext about to be decrypted is fed to the MAC first, matching
                        // encryption, which MACs the ciphertext it emits.
                        _mac.TransformBlock(input, inputOffset, output.Length, input, 0);
                    }

                    while (blocks > 0) {
                        try {
                            length = _cipher.TransformBlock(input, inputOffset, output.Length, output, outputOffset);
                        } catch (Exception ex) {
                            throw new CryptographicException(ex.Message);
                        }

                        outputOffset += length;
                        inputOffset += length;
                        available -= length;
                        remaining -= length;
                        blocks = remaining / blockSize - 1;
                    }
                }
            }

            // Everything not yet decrypted, the tag included, replaces _pending.
            _pending = new byte[available];
            Array.Copy(input, inputOffset, _pending, 0, available);
            return output;
        }

        /// <summary>
        /// Authenticates and decrypts the held-back bytes. A mismatch throws
        /// CryptographicException, and this call then returns no plaintext.
        /// </summary>
        public byte[] FinishDecrypt() {
            bool isGcm = _encryptionAlgorithm == 3;
            if (!isGcm && _mac == null) {
                throw new CryptographicException("Invalid cipher.");
            }

            int tagLength = isGcm ? TagLength : BigNumberHelper.GetHashSize(_mac) / 8;
            // Fewer bytes than one tag means the message was cut short.
            if (_pending == null || _pending.Length < tagLength) {
                throw new CryptographicException("Invalid cipher.");
            }

            int dataLength = _pending.Length - tagLength;
            byte[] tag;
            byte[] plain;
            byte[] expectedMac;
            int i;
            byte[] result;
            // Under GCM the last 16 bytes are split off and handed to the transform as the
            // expected tag before the final transform runs over the rest.
            if (isGcm) {
                tag = new byte[TagLength];
                Array.Copy(_pending, dataLength, tag, 0, TagLength);
                ((IAeadTransform)_cipher).SetTag(tag);

                try {
                    result = _cipher.TransformFinalBlock(_pending, 0, dataLength);
                } catch (Exception ex) {
                    throw new CryptographicException(ex.Message);
                }
            } else {
                // Only the ciphertext before the MAC goes to TransformFinalBlock, which removes
                // the padding. With no ciphertext bytes, both decryption and MAC input are
                // skipped.
                plain = Empty;
                if (dataLength > 0) {
                    try {
                        plain = _cipher.TransformFinalBlock(_pending, 0, dataLength);
                    } catch (Exception ex) {
                        throw new CryptographicException(ex.Message);
                    }

                    _mac.TransformBlock(_pending, 0, dataLength, _pending, 0);
                }

                expectedMac = ComputeMac(_mac, _macSharedInfo, _prefixEphemeralKey);

                // Differences are ORed across every MAC byte instead of stopping at the first
                // mismatch, and any non-zero result rejects the message.
                int difference = 0;
                for (i = 0; i < expectedMac.Length; i++) {
                    difference |= expectedMac[i] ^ _pending[dataLength + i];
                }

                if (difference != 0) {
                    throw new CryptographicException("Failed to decrypt.");
                }

                return plain;
            }

            return result;
        }

        /// <summary>
        /// Derives the ECIES keys from the ECDH secret and builds the transform. It picks the KDF
        /// hash and cipher, derives cipher key plus MAC key (or GCM nonce), splits them, keys the
        /// MAC and creates _cipher. XOR mode gets the keystream back; other modes get null.
        /// </summary>
        private byte[] InitializeCipher(byte[] privateKey, EcCurveInfo peerKey, byte[] ephemeralKey, bool encrypt, int xorLength) {
            HashAlgorithm hash;
            // The KDF hash is chosen by its own index, independent of the MAC hash picked in
            // ConfigureEcies.
            if (_kdfHash == 0) {
                hash = BigNumberHelper.CreateHash("SHA1");
            } else if (_kdfHash == 1) {
                hash = BigNumberHelper.CreateHash("SHA224");
            } else if (_kdfHash == 2) {
                hash = BigNumberHelper.CreateHash("SHA256");
            } else if (_kdfHash == 3) {
                hash = BigNumberHelper.CreateHash("SHA384");
            } else if (_kdfHash == 4) {
                hash = BigNumberHelper.CreateHash("SHA512");
            } else {
                throw new CryptoException("Invalid hash algorithm.");
            }

            SymmetricAlgorithm cipher;
            // 3DES is fixed at a 192-bit key, and AES in CBC and GCM uses _keySize. GCM also fixes
            // a 128-bit tag, and XOR mode has no cipher object.
            if (_encryptionAlgorithm == 1) {
                cipher = BigNumberHelper.CreateSymmetric("3DES");
                BigNumberHelper.SetMode(cipher, CipherMode.CBC);
                BigNumberHelper.SetKeySize(cipher, 192);
            } else if (_encryptionAlgorithm == 0) {
                cipher = BigNumberHelper.CreateSymmetric("AES");
                BigNumberHelper.SetMode(cipher, CipherMode.CBC);
                BigNumberHelper.SetKeySize(cipher, _keySize);
            } else if (_encryptionAlgorithm == 3) {
                cipher = BigNumberHelper.CreateSymmetric("aes-gcm");
                BigNumberHelper.SetKeySize(cipher, _keySize);
                ((IAuthenticatedCipher)cipher).SetTagSize(128);
            } else if (_encryptionAlgorithm == 2) {
                cipher = null;
            } else {
                throw new CryptoException("Unsupported encryption algorithm.");
            }

            // Second part of the derived bytes. An explicit size wins, GCM defaults to 16 bytes,
            // and otherwise the MAC key is as long as the MAC output, such as 32 for HMAC-SHA256.
            int macKeyLength;
            if (_macKeySize > 0) {
                macKeyLength = _macKeySize / 8;
            } else if (_encryptionAlgorithm == 3) {
                macKeyLength = TagLength;
            } else {
                macKeyLength = BigNumberHelper.GetHashSize(_mac) / 8;
            }

            // XOR mode needs one keystream byte per message byte, given by xorLength. Other modes
            // take the cipher key size in bytes.
            int encryptionKeyLength;
            if (_encryptionAlgorithm == 2) {
                encryptionKeyLength = xorLength;
            } else {
                encryptionKeyLength = BigNumberHelper.GetKeySize(cipher) / 8;
            }

            byte[] keyMaterial;
            byte[] sharedSecret = ComputeSharedSecret(privateKey, peerKey, _useCofactor);
            // GCM uses the ephemeral key as KDF shared info and ignores _kdfSharedInfo,
            // _prefixEphemeralKey and _truncatedKdf. For AES-256-GCM with SHA256 it requests 32 +
            // 16 = 48 bytes; with counterStart 1, blocks 1 and 2 supply 32 and 16.
            if (_encryptionAlgorithm == 3) {
                keyMaterial = Kdf(sharedSecret, ephemeralKey, hash, encryptionKeyLength + macKeyLength, _kdfCounterStart);
            } else {
                // The optional ephemeral-key prefix changes every derived byte, so both sides must
                // use the same setting.
                if (_prefixEphemeralKey) {
                    keyMaterial = new byte[ephemeralKey.Length + sharedSecret.Length];
                    Array.Copy(ephemeralKey, 0, keyMaterial, 0, ephemeralKey.Length);
                    Array.Copy(sharedSecret, 0, keyMaterial, ephemeralKey.Length, sharedSecret.Length);
                    sharedSecret = keyMaterial;
                }

                // For AES-128-CBC with HMAC-SHA256 this requests 16 + 32 = 48 bytes.
                if (_truncatedKdf) {
                    keyMaterial = KdfTruncated(sharedSecret, _kdfSharedInfo, hash, encryptionKeyLength + macKeyLength, _kdfCounterStart);
                } else {
                    keyMaterial = Kdf(sharedSecret, _kdfSharedInfo, hash, encryptionKeyLength + macKeyLength, _kdfCounterStart);
                }
            }

            byte[] encryptionKey = new byte[encryptionKeyLength];
            byte[] macKey = new byte[macKeyLength];

            // XOR mode with the prefix takes the MAC key first and the keystream after it. Without
            // the prefix, and in every other mode, the cipher key comes first.
            if (_encryptionAlgorithm == 2) {
                if (_prefixEphemeralKey) {
                    Array.Copy(keyMaterial, 0, macKey, 0, macKeyLength);
                    Array.Copy(keyMaterial, macKeyLength, encryptionKey, 0, encryptionKeyLength);
                } else {
                    Array.Copy(keyMaterial, 0, encryptionKey, 0, encryptionKeyLength);
                    Array.Copy(keyMaterial, encryptionKeyLength, macKey, 0, macKeyLength);
                }
            } else {
                Array.Copy(keyMaterial, 0, encryptionKey, 0, encryptionKeyLength);
                if (!_zeroMacKey) {
                    Array.Copy(keyMaterial, encryptionKeyLength, macKey, 0, macKeyLength);
                }
            }

            IAuthenticatedCipher aead;
            // GCM takes the bytes after the cipher key as its nonce; no HMAC is keyed.
            if (_encryptionAlgorithm == 3) {
                aead = (IAuthenticatedCipher)cipher;
                aead.SetKey(encryptionKey);
                aead.SetNonce(macKey);

                if (encrypt) {
                    _cipher = aead.CreateEncryptor();
                } else {
                    _cipher = aead.CreateDecryptor();
                }

                return null;
            }

            // XOR mode hands the keystream back to its caller and creates no transform.
            if (_encryptionAlgorithm == 2) {
                _mac.SetKey(macKey);
                return encryptionKey;
            }

            // CBC uses the configured IV as given, otherwise a zero block of the cipher's block
            // size, so the receiver must be configured with the same IV.
            _mac.SetKey(macKey);
            byte[] iv;
            if (_iv != null && _iv.Length > 0) {
                iv = _iv;
            } else {
                iv = new byte[BigNumberHelper.GetBlockSize(cipher) / 8];
            }

            BigNumberHelper.SetPadding(cipher, _padding);
            if (encrypt) {
                _cipher = cipher.CreateEncryptor(encryptionKey, iv);
            } else {
                _cipher = cipher.CreateDecryptor(encryptionKey, iv);
            }

            return null;
        }

        /// <summary>
        /// XOR-mode encryption in one call. It makes a new ephemeral key and a keystream as long as
        /// the data, and outputs ephemeral key || data XOR keystream || MAC.
        /// </summary>
        private byte[] EncryptXor(byte[] data) {
            int length = data.Length;
            EcCurveInfo ephemeral = EcCurveInfo.GenerateKey(_key.CurveSize);
            _ephemeralKey = ephemeral.EncodePublicKey(false);
            _ephemeralKeyLength = _ephemeralKey.Length;
            byte[] keyStream = InitializeCipher(ephemeral.D, _key, _ephemeralKey, true, length);
            int macLength = BigNumberHelper.GetHashSize(_mac) / 8;
            // A 65-byte key, 10 data bytes and HMAC-SHA1's 20-byte MAC give 95 bytes.
            int totalLength = _ephemeralKeyLength + length + macLength;
            byte[] output = new byte[totalLength];
            int outputOffset = 0;
            Array.Copy(_ephemeralKey, 0, output, outputOffset, _ephemeralKeyLength);
            outputOffset += _ephemeralKeyLength;
            int i;
            for (i = 0; i < length; i++) {
                output[outputOffset++] = (byte)((data[i] ^ keyStream[i]) & 255);
            }

            // The MAC reads only the ciphertext region that starts after the key.
            _mac.TransformBlock(output, _ephemeralKeyLength, length, output, _ephemeralKeyLength);
            byte[] macValue = ComputeMac(_mac, _macSharedInfo, _prefixEphemeralKey);
            Array.Copy(macValue, 0, output, outputOffset, macValue.Length);
            // Ephemeral material is cleared and the per-message state dropped, so the next message
            // needs ConfigureEcies.
            ephemeral.Clear();
            _ephemeralKey = null;
            _cipher = null;
            _mac = null;
            return output;
        }

        /// <summary>
        /// XOR-mode decryption. _ephemeralKeyLength must already be set by ConfigureEcies in
        /// decrypt mode; it fixes where the key ends and the ciphertext begins.
        /// </summary>
        private byte[] DecryptXor(byte[] data) {
            int macLength = BigNumberHelper.GetHashSize(_mac) / 8;
            // The ciphertext is what remains after key and MAC, and input shorter than both
            // throws.
            int length = data.Length - _ephemeralKeyLength - macLength;
            if (length < 0) {
                throw new CryptoException("Invalid cipher.");
            }

            // Takes the sender's key from the front of the input and decodes it at the configured
            // curve size.
            _ephemeralKey = ByteUtil.SubArray(data, 0, _ephemeralKeyLength);
            EcCurveInfo peerKey = new EcCurveInfo();
            peerKey.CurveSize = _key.CurveSize;
            peerKey.DecodePublicKey(_ephemeralKey);
            byte[] keyStream = InitializeCipher(_key.D, peerKey, _ephemeralKey, false, length);
            byte[] output = new byte[length];
            int i;
            // Plaintext is computed before the MAC check but returned only when the check passes.
            for (i = 0; i < length; i++) {
                output[i] = (byte)((keyStream[i] ^ data[_ephemeralKeyLength + i]) & 255);
            }

            _mac.TransformBlock(data, _ephemeralKeyLength, length, data, _ephemeralKeyLength);
            byte[] expectedMac = ComputeMac(_mac, _macSharedInfo, _prefixEphemeralKey);

            int difference = 0;
            for (int j = 0; j < macLength; j++) {
                difference |= expectedMac[j] ^ data[_ephemeralKeyLength + length + j];
            }

            if (difference != 0) {
                throw new CryptographicException("Failed to decrypt.");
            }

            return output;
        }

        /// <summary>
        /// Dispatches on the Edwards curve. Ed25519 uses the Ph signer when preHashed, the plain
        /// signer with no context and the Ctx signer with one. Ed448 uses its Ph signer or its
        /// plain signer, which takes the context directly.
        /// </summary>
        public byte[] SignEddsa(byte[] data, bool preHashed, byte[] context) {
            // Private and public key arrays must both exist and have equal length; each signer
            // then checks for 32 or 57 bytes.
            if (_key.PrivateKeyBytes == null || _key.PublicKeyBytes == null || _key.PrivateKeyBytes.Length != _key.PublicKeyBytes.Length) {
                throw new CryptographicException("Bad key material.");
            }

            byte[] signature;
            if (_key.IsEd25519()) {
                signature = new byte[Ed25519SignatureLength];
                if (preHashed) {
                    SignEd25519Ph(data, 0, data.Length, true, context, _key.PublicKeyBytes, _key.PrivateKeyBytes, signature);
                } else if (context == null || context.Length == 0) {
                    SignEd25519(data, 0, data.Length, _key.PublicKeyBytes, _key.PrivateKeyBytes, signature);
                } else {
                    SignEd25519Ctx(data, 0, data.Length, context, _key.PublicKeyBytes, _key.PrivateKeyBytes, signature);
                }
            } else if (_key.IsEd448()) {
                signature = new byte[Ed448SignatureLength];
                if (preHashed) {
                    SignEd448Ph(data, 0, data.Length, true, context, _key.PublicKeyBytes, _key.PrivateKeyBytes, signature);
                } else {
                    SignEd448(data, 0, data.Length, context, _key.PublicKeyBytes, _key.PrivateKeyBytes, signature);
                }
            } else {
                throw new CryptographicException("Bad key material.");
            }

            return signature;
        }

        /// <summary>
        /// Wrong key or signature sizes return false here instead of reaching the inner verifiers,
        /// which would throw.
        /// </summary>
        public bool VerifyEddsa(byte[] data, byte[] signature, bool preHashed, byte[] context) {
            if (_key.PublicKeyBytes == null || _key.PublicKeyBytes.Length != _key.GetPublicKeyLength()) {
                return false;
            }

            if (_key.IsEd25519()) {
                if (signature.Length != Ed25519SignatureLength) {
                    return false;
                }

                if (preHashed) {
                    return VerifyEd25519Ph(data, 0, data.Length, true, context, _key.PublicKeyBytes, signature);
                } else {
                    if (context == null || context.Length == 0) {
                        return VerifyEd25519(data, 0, data.Length, _key.PublicKeyBytes, signature);
                    } else {
                        return VerifyEd25519Ctx(data, 0, data.Length, context, _key.PublicKeyBytes, signature);
                    }
                }
            } else if (_key.IsEd448()) {
                if (signature.Length != Ed448SignatureLength) {
                    return false;
                }

                if (preHashed) {
                    return VerifyEd448Ph(data, 0, data.Length, true, context, _key.PublicKeyBytes, signature);
                } else {
                    return VerifyEd448(data, 0, data.Length, context, _key.PublicKeyBytes, signature);
                }
            } else {
                return false;
            }
        }

        /// <summary>
        /// Finishes the MAC after feeding the shared info and, when appendLength is set, the shared
        /// info's bit length as 8 bytes. Without shared info those 8 bytes are left as allocated.
        /// For 16 bytes of shared info the length value is 128.
        /// </summary>
        private static byte[] ComputeMac(IKeyedHash mac, byte[] sharedInfo, bool appendLength) {
            if (sharedInfo != null && sharedInfo.Length > 0) {
                mac.TransformBlock(sharedInfo, 0, sharedInfo.Length, sharedInfo, 0);
            }

            if (appendLength) {
                byte[] lengthBytes;
                if (sharedInfo != null && sharedInfo.Length > 0) {
                    long bitLength = sharedInfo.Length * 8L;
                    lengthBytes = ByteUtil.LongToBytes(bitLength, 8);
                } else {
                    lengthBytes = new byte[8];
                }

                mac.TransformBlock(lengthBytes, 0, lengthBytes.Length, lengthBytes, 0);
            }

            mac.TransformFinalBlock(Empty, 0, 0);
            return BigNumberHelper.GetHash(mac);
        }

        /// <summary>
        /// Counter-mode KDF: each block is hash(secret || 4-byte counter || sharedInfo), and blocks
        /// are concatenated with the last one cut to fit.
        /// </summary>
        private static byte[] Kdf(byte[] secret, byte[] sharedInfo, HashAlgorithm hash, int length, int counterStart) {
            int hashLength = BigNumberHelper.GetHashSize(hash) / 8;
            // With length 48 and a 32-byte hash, last = 47 / 32 + 1 = 2. counterStart 1 uses
            // counters 1 and 2, while counterStart 0 uses 0 and 1, so the block count stays the
            // same.
            int last = (length - 1) / hashLength + 1;
            int counter;
            if (counterStart == 0) {
                counter = 0;
                last--;
            } else {
                counter = 1;
            }

            if (sharedInfo == null) {
                sharedInfo = Empty;
            }

            byte[] output = new byte[length];
            int outputOffset = 0;
            for (; counter <= last; counter++) {
                byte[] counterBytes = ByteUtil.IntToBytes(counter, 4);
                hash.Initialize();
                hash.TransformBlock(secret, 0, secret.Length, secret, 0);
                hash.TransformBlock(counterBytes, 0, counterBytes.Length, counterBytes, 0);
                hash.TransformFinalBlock(sharedInfo, 0, sharedInfo.Length);
                byte[] block = BigNumberHelper.GetHash(hash);
                // The last block copies only what is left: 48 - 32 = 16 bytes in that example.
                if (counter == last) {
                    Array.Copy(block, 0, output, outputOffset, length - outputOffset);
                } else {
                    Array.Copy(block, 0, output, outputOffset, hashLength);
                }

                outputOffset += hashLength;
            }

            return output;
        }

        /// <summary>
        /// Same blocks as Kdf; only the final copy length differs.
        /// </summary>
        private static byte[] KdfTruncated(byte[] secret, byte[] sharedInfo, HashAlgorithm hash, int length, int counterStart) {
            int hashLength = BigNumberHelper.GetHashSize(hash) / 8;
            int last = (length - 1) / hashLength + 1;
            int counter;
            if (counterStart == 0) {
                counter = 0;
                last--;
            } else {
                counter = 1;
            }

            if (sharedInfo == null) {
                sharedInfo = Empty;
            }

            byte[] output = new byte[length];
            int outputOffset = 0;
            for (; counter <= last; counter++) {
                byte[] counterBytes = ByteUtil.IntToBytes(counter, 4);
                hash.Initialize();
                hash.TransformBlock(secret, 0, secret.Length, secret, 0);
                hash.TransformBlock(counterBytes, 0, counterBytes.Length, counterBytes, 0);
                hash.TransformFinalBlock(sharedInfo, 0, sharedInfo.Length);
                byte[] block = BigNumberHelper.GetHash(hash);
                if (counter == last) {
                    // The last block supplies length % hashLength bytes. 48 with a 32-byte hash
                    // gives 16, as Kdf does, but 64 gives 0, so the final 32 output bytes keep
                    // their initial values.
                    Array.Copy(block, 0, output, outputOffset, length % hashLength);
                } else {
                    Array.Copy(block, 0, output, outputOffset, hashLength);
                }

                outputOffset += hashLength;
            }

            return output;
        }

        /// <summary>
        /// Ed25519 signing of message[offset..offset+count) into the first 64 bytes of signature,
        /// with a 32-byte private key.
        /// </summary>
        private static void SignEd25519(byte[] message, int offset, int count, byte[] publicKey, byte[] privateKey, byte[] signature) {
            if (privateKey.Length != 32 || publicKey.Length != 32) {
                throw new CryptographicException(BadKeyLength);
            }

            if (signature.Length < Ed25519SignatureLength) {
                throw new CryptographicException(BadSignatureLength);
            }

            ExtendedPoint point = new ExtendedPoint();
            byte[] expandedKey;
            byte[] nonce;
            byte[] challenge;
            HashAlgorithm sha512 = BigNumberHelper.CreateHash("SHA512");
            // The private key's SHA-512 is split: the low 32 bytes become the clamped scalar and
            // the high 32 the nonce prefix. Clamping clears the low three bits and the top bit,
            // and sets the bit below it.
            expandedKey = sha512.ComputeHash(privateKey, 0, privateKey.Length);
            expandedKey[0] = (byte)(expandedKey[0] & 248);
            expandedKey[31] = (byte)(expandedKey[31] & 63 | 64);
            // Deterministic nonce: SHA-512 of the nonce prefix and the message, reduced modulo the
            // group order.
            sha512.Initialize();
            sha512.TransformBlock(expandedKey, 32, 32, expandedKey, 32);
            sha512.TransformFinalBlock(message, offset, count);
            nonce = BigNumberHelper.GetHash(sha512);
            EdwardsMath.Reduce(nonce);
            // R = nonce·B is encoded into the first 32 signature bytes, where the challenge hash
            // reads it back.
            EdwardsMath.ScalarMultiplyBase(ref point, nonce);
            EdwardsMath.Encode(signature, point);
            // Challenge: SHA-512 of R, public key and message, reduced.
            sha512.Initialize();
            sha512.TransformBlock(signature, 0, 32, signature, 0);
            sha512.TransformBlock(publicKey, 0, 32, publicKey, 0);
            sha512.TransformFinalBlock(message, offset, count);
            challenge = BigNumberHelper.GetHash(sha512);
            EdwardsMath.Reduce(challenge);
            // S = nonce + challenge·scalar modulo the order is written at offset 32, completing R
            // || S.
            EdwardsMath.MultiplyAdd(signature, 32, challenge, expandedKey, nonce);
        }

        /// <summary>
        /// Same steps as SignEd25519, except that both hashes start with Ed25519CtxPrefix, the
        /// encoded context length and the context.
        /// </summary>
        private static void SignEd25519Ctx(byte[] message, int offset, int count, byte[] context, byte[] publicKey, byte[] privateKey, byte[] signature) {
            if (privateKey.Length != 32 || publicKey.Length != 32) {
                throw new CryptographicException(BadKeyLength);
            }

            // The context must hold 1 to 255 bytes; an empty context belongs to SignEd25519.
            if (context.Length == 0 || context.Length > 255) {
                throw new CryptographicException(BadContextLength);
            }

            if (signature.Length < Ed25519SignatureLength) {
                throw new CryptographicException(BadSignatureLength);
            }

            ExtendedPoint point = new ExtendedPoint();
            byte[] expandedKey;
            byte[] nonce;
            byte[] challenge;
            byte[] contextLength;
            HashAlgorithm sha512 = BigNumberHelper.CreateHash("SHA512");
            expandedKey = sha512.ComputeHash(privateKey);
            expandedKey[0] = (byte)(expandedKey[0] & 248);
            expandedKey[31] = (byte)(expandedKey[31] & 63 | 64);
            sha512.Initialize();
            sha512.TransformBlock(Ed25519CtxPrefix, 0, Ed25519CtxPrefix.Length, Ed25519CtxPrefix, 0);
            contextLength = ByteUtil.EncodeLength(context.Length);
            sha512.TransformBlock(contextLength, 0, contextLength.Length, contextLength, 0);
            sha512.TransformBlock(context, 0, context.Length, context, 0);
            sha512.TransformBlock(expandedKey, 32, 32, expandedKey, 32);
            sha512.TransformFinalBlock(message, offset, count);
            nonce = BigNumberHelper.GetHash(sha512);
            EdwardsMath.Reduce(nonce);
            EdwardsMath.ScalarMultiplyBase(ref point, nonce);
            EdwardsMath.Encode(signature, point);
            sha512.Initialize();
            sha512.TransformBlock(Ed25519CtxPrefix, 0, Ed25519CtxPrefix.Length, Ed25519CtxPrefix, 0);
            sha512.TransformBlock(contextLength, 0, contextLength.Length, contextLength, 0);
            sha512.TransformBlock(context, 0, context.Length, context, 0);
            sha512.TransformBlock(signature, 0, 32, signature, 0);
            sha512.TransformBlock(publicKey, 0, 32, publicKey, 0);
            sha512.TransformFinalBlock(message, offset, count);
            challenge = BigNumberHelper.GetHash(sha512);
            EdwardsMath.Reduce(challenge);
            EdwardsMath.MultiplyAdd(signature, 32, challenge, expandedKey, nonce);
        }

        /// <summary>
        /// Ed25519 signing over a 64-byte digest, either supplied or computed with SHA-512. The
        /// digest replaces the message in both hashes, which start with Ed25519PhPrefix, the
        /// context length and the context.
        /// </summary>
        private static void SignEd25519Ph(byte[] message, int offset, int count, bool preHashed, byte[] context, byte[] publicKey, byte[] privateKey, byte[] signature) {
            if (privateKey.Length != 32 || publicKey.Length != 32) {
                throw new CryptographicException(BadKeyLength);
            }

            // Unlike the Ctx variant, an empty context is allowed.
            if (context.Length > 255) {
                throw new CryptographicException(BadContextLength);
            }

            if (signature.Length < Ed25519SignatureLength) {
                throw new CryptographicException(BadSignatureLength);
            }

            ExtendedPoint point = new ExtendedPoint();
            byte[] expandedKey;
            byte[] nonce;
            byte[] challenge;
            byte[] contextLength;
            byte[] messageHash;
            HashAlgorithm sha512 = BigNumberHelper.CreateHash("SHA512");
            // Supplied input must be exactly 64 bytes and is copied; otherwise the message is
            // hashed here and the hash object is reset before reuse.
            if (preHashed) {
                if (count != 64) {
                    throw new CryptographicException(BadHashLength);
                }

                messageHash = new byte[count];
                Array.Copy(message, offset, messageHash, 0, count);
            } else {
                messageHash = sha512.ComputeHash(message, offset, count);
                sha512.Initialize();
            }

            expandedKey = sha512.ComputeHash(privateKey, 0, privateKey.Length);
            expandedKey[0] = (byte)(expandedKey[0] & 248);
            expandedKey[31] = (byte)(expandedKey[31] & 63 | 64);
            sha512.Initialize();
            sha512.TransformBlock(Ed25519PhPrefix, 0, Ed25519PhPrefix.Length, Ed25519PhPrefix, 0);
            contextLength = ByteUtil.EncodeLength(context.Length);
            sha512.TransformBlock(contextLength, 0, contextLength.Length, contextLength, 0);
            sha512.TransformBlock(context, 0, context.Length, context, 0);
            sha512.TransformBlock(expandedKey, 32, 32, expandedKey, 32);
            sha512.TransformFinalBlock(messageHash, 0, messageHash.Length);
            nonce = BigNumberHelper.GetHash(sha512);
            EdwardsMath.Reduce(nonce);
            EdwardsMath.ScalarMultiplyBase(ref point, nonce);
            EdwardsMath.Encode(signature, point);
            sha512.Initialize();
            sha512.TransformBlock(Ed25519PhPrefix, 0, Ed25519PhPrefix.Length, Ed25519PhPrefix, 0);
            sha512.TransformBlock(contextLength, 0, contextLength.Length, contextLength, 0);
            sha512.TransformBlock(context, 0, context.Length, context, 0);
            sha512.TransformBlock(signature, 0, 32, signature, 0);
            sha512.TransformBlock(publicKey, 0, 32, publicKey, 0);
            sha512.TransformFinalBlock(messageHash, 0, messageHash.Length);
            challenge = BigNumberHelper.GetHash(sha512);
            EdwardsMath.Reduce(challenge);
            EdwardsMath.MultiplyAdd(signature, 32, challenge, expandedKey, nonce);
        }

        /// <summary>
        /// Rejects a malformed S or public key, recomputes the challenge and combines it with the
        /// decoded key and S. The encoded result is then compared with R.
        /// </summary>
        private static bool VerifyEd25519(byte[] message, int offset, int count, byte[] publicKey, byte[] signature) {
            if (publicKey.Length != 32) {
                throw new CryptographicException(BadPublicKeyLength);
            }

            if (signature.Length != Ed25519SignatureLength) {
                throw new CryptographicException(BadSignatureLength);
            }

            ExtendedPoint keyPoint = new ExtendedPoint();
            ProjectiveTriple result = new ProjectiveTriple();
            byte[] sBytes;
            byte[] check;
            byte[] challenge;
            HashAlgorithm sha512 = BigNumberHelper.CreateHash("SHA512");
            // Any of the three high bits set in the last byte of S rejects the signature at once;
            // so does a public key that fails DecodeNegated.
            if ((signature[63] & 224) != 0 || !EdwardsMath.DecodeNegated(ref keyPoint, publicKey)) {
                return false;
            }

            sBytes = new byte[32];
            Array.Copy(signature, 32, sBytes, 0, 32);
            // Same challenge input as SignEd25519: R, public key, message.
            sha512.TransformBlock(signature, 0, 32, signature, 0);
            sha512.TransformBlock(publicKey, 0, 32, publicKey, 0);
            sha512.TransformFinalBlock(message, offset, count);
            challenge = BigNumberHelper.GetHash(sha512);
            EdwardsMath.Reduce(challenge);
            EdwardsMath.DoubleScalarMultiply(ref result, challenge, keyPoint, sBytes);
            check = new byte[32];
            EdwardsMath.EncodeProjective(check, result);

            // The point must encode to exactly the R bytes at the start of the signature.
            for (int i = 0; i < 32; i++) {
                if (check[i] != signature[i]) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Counterpart of SignEd25519Ctx, with the same 1-to-255 context rule and prefix, so a
        /// context signature only verifies here.
        /// </summary>
        private static bool VerifyEd25519Ctx(byte[] message, int offset, int count, byte[] context, byte[] publicKey, byte[] signature) {
            if (publicKey.Length != 32) {
                throw new CryptographicException(BadPublicKeyLength);
            }

            if (signature.Length != Ed25519SignatureLength) {
                throw new CryptographicException(BadSignatureLength);
            }

            if (context.Length == 0 || context.Length > 255) {
                throw new CryptographicException(BadContextLength);
            }

            ExtendedPoint keyPoint = new ExtendedPoint();
            ProjectiveTriple result = new ProjectiveTriple();
            byte[] sBytes;
            byte[] check;
            byte[] challenge;
            HashAlgorithm sha512 = BigNumberHelper.CreateHash("SHA512");
            if ((signature[63] & 224) != 0 || !EdwardsMath.DecodeNegated(ref keyPoint, publicKey)) {
                return false;
            }

            sBytes = new byte[32];
            Array.Copy(signature, 32, sBytes, 0, 32);
            byte[] contextLength = ByteUtil.EncodeLength(context.Length);
            sha512.TransformBlock(Ed25519CtxPrefix, 0, Ed25519CtxPrefix.Length, Ed25519CtxPrefix, 0);
            sha512.TransformBlock(contextLength, 0, contextLength.Length, contextLength, 0);
            sha512.TransformBlock(context, 0, context.Length, context, 0);
            sha512.TransformBlock(signature, 0, 32, signature, 0);
            sha512.TransformBlock(publicKey, 0, 32, publicKey, 0);
            sha512.TransformFinalBlock(message, offset, count);
            challenge = BigNumberHelper.GetHash(sha512);
            EdwardsMath.Reduce(challenge);
            EdwardsMath.DoubleScalarMultiply(ref result, challenge, keyPoint, sBytes);
            check = new byte[32];
            EdwardsMath.EncodeProjective(check, result);

            for (int i = 0; i < 32; i++) {
                if (check[i] != signature[i]) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Counterpart of SignEd25519Ph. The key and S checks return false before a wrong digest
        /// length can throw.
        /// </summary>
        private static bool VerifyEd25519Ph(byte[] message, int offset, int count, bool preHashed, byte[] context, byte[] publicKey, byte[] signature) {
            if (publicKey.Length != 32) {
                throw new CryptographicException(BadPublicKeyLength);
            }

            if (signature.Length != Ed25519SignatureLength) {
                throw new CryptographicException(BadSignatureLength);
            }

            if (context.Length > 255) {
                throw new CryptographicException(BadContextLength);
            }

            ExtendedPoint keyPoint = new ExtendedPoint();
            ProjectiveTriple result = new ProjectiveTriple();
            if ((signature[63] & 224) != 0 || !EdwardsMath.DecodeNegated(ref keyPoint, publicKey)) {
                return false;
            }

            byte[] sBytes;
            byte[] check;
            byte[] challenge;
            byte[] messageHash;
            HashAlgorithm sha512 = BigNumberHelper.CreateHash("SHA512");
            if (preHashed) {
                if (count != 64) {
                    throw new CryptographicException(BadHashLength);
                }

                messageHash = new byte[count];
                Array.Copy(message, offset, messageHash, 0, count);
            } else {
                messageHash = sha512.ComputeHash(message, offset, count);
                sha512.Initialize();
            }

            sBytes = new byte[32];
            Array.Copy(signature, 32, sBytes, 0, 32);
            byte[] contextLength = ByteUtil.EncodeLength(context.Length);
            sha512.TransformBlock(Ed25519PhPrefix, 0, Ed25519PhPrefix.Length, Ed25519PhPrefix, 0);
            sha512.TransformBlock(contextLength, 0, contextLength.Length, contextLength, 0);
            sha512.TransformBlock(context, 0, context.Length, context, 0);
            sha512.TransformBlock(signature, 0, 32, signature, 0);
            sha512.TransformBlock(publicKey, 0, 32, publicKey, 0);
            sha512.TransformFinalBlock(messageHash, 0, messageHash.Length);
            challenge = BigNumberHelper.GetHash(sha512);
            EdwardsMath.Reduce(challenge);
            EdwardsMath.DoubleScalarMultiply(ref result, challenge, keyPoint, sBytes);
            check = new byte[32];
            EdwardsMath.EncodeProjective(check, result);

            for (int i = 0; i < 32; i++) {
                if (check[i] != signature[i]) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Ed448 signing with a context of up to 255 bytes, using SHAKE at 912-bit output. The
        /// signature is 57-byte R, 56-byte S and a zero byte.
        /// </summary>
        private static void SignEd448(byte[] message, int offset, int count, byte[] context, byte[] publicKey, byte[] privateKey, byte[] signature) {
            if (privateKey.Length != 57 || publicKey.Length != 57) {
                throw new CryptographicException(BadKeyLength);
            }

            if (context.Length > 255) {
                throw new CryptographicException(BadContextLength);
            }

            if (signature.Length != Ed448SignatureLength) {
                throw new CryptographicException(BadSignatureLength);
            }

            uint[] secretScalar;
            uint[] challenge;
            uint[] nonce;
            ElementBlock5 point = new ElementBlock5();
            byte[] expandedKey;
            byte[] nonceHash;
            byte[] challengeHash;
            byte[] encodedS;
            byte[] contextLength;
            ShakeHash shake = new ShakeHash();
            // 912 bits gives 114 bytes. The first 57 form the scalar after clamping, and the last
            // 57, from offset 57, are the nonce prefix.
            shake.SetOutputBits(912);
            expandedKey = shake.ComputeHash(privateKey, 0, 57);
            // Clamping clears the two low bits of byte 0 and sets the top bit of byte 55.
            expandedKey[0] = (byte)(expandedKey[0] & 252);
            expandedKey[55] = (byte)(expandedKey[55] | 128);
            secretScalar = new uint[14];
            EdwardsMath.DecodeScalar448(ref secretScalar, expandedKey);
            // Nonce: SHAKE of Ed448Prefix, context length, context, nonce prefix and message,
            // reduced into 14 words.
            shake.Initialize();
            shake.SetOutputBits(912);
            shake.TransformBlock(Ed448Prefix, 0, Ed448Prefix.Length, Ed448Prefix, 0);
            contextLength = ByteUtil.EncodeLength(context.Length);
            shake.TransformBlock(contextLength, 0, contextLength.Length, contextLength, 0);
            shake.TransformBlock(context, 0, context.Length, context, 0);
            shake.TransformBlock(expandedKey, 57, 57, expandedKey, 57);
            shake.TransformFinalBlock(message, offset, count);
            nonceHash = BigNumberHelper.GetHash(shake);
            nonce = new uint[14];
            EdwardsMath.Reduce448(ref nonce, nonceHash, nonceHash.Length);
            // R = nonce·B is encoded into signature bytes 0..56 and read back for the challenge.
            EdwardsMath.ScalarMultiplyBase448(point, nonce);
            EdwardsMath.Encode448(signature, point);
            shake.Initialize();
            shake.SetOutputBits(912);
            shake.TransformBlock(Ed448Prefix, 0, Ed448Prefix.Length, Ed448Prefix, 0);
            shake.TransformBlock(contextLength, 0, contextLength.Length, contextLength, 0);
            shake.TransformBlock(context, 0, context.Length, context, 0);
            shake.TransformBlock(signature, 0, 57, signature, 0);
            shake.TransformBlock(publicKey, 0, 57, publicKey, 0);
            shake.TransformFinalBlock(message, offset, count);
            challengeHash = BigNumberHelper.GetHash(shake);
            challenge = new uint[14];
            EdwardsMath.Reduce448(ref challenge, challengeHash, challengeHash.Length);
            // Combines nonce, challenge and secret scalar into S in place in the nonce array. S is
            // encoded as 56 bytes at offset 57, and byte 113 is set to 0.
            EdwardsMath.MultiplyAdd448(ref nonce, 14, challenge, 14, secretScalar, 14, -1);
            encodedS = new byte[56];
            EdwardsMath.EncodeScalar448(ref encodedS, nonce, 56);
            Array.Copy(encodedS, 0, signature, 57, 56);
            signature[113] = 0;
        }

        /// <summary>
        /// Same steps as SignEd448, with Ed448PhPrefix and a 64-byte digest in place of the
        /// message.
        /// </summary>
        private static void SignEd448Ph(byte[] message, int offset, int count, bool preHashed, byte[] context, byte[] publicKey, byte[] privateKey, byte[] signature) {
            if (privateKey.Length != 57 || publicKey.Length != 57) {
                throw new CryptographicException(BadKeyLength);
            }

            if (context.Length > 255) {
                throw new CryptographicException(BadContextLength);
            }

            if (signature.Length != Ed448SignatureLength) {
                throw new CryptographicException(BadSignatureLength);
            }

            uint[] secretScalar;
            uint[] challenge;
            uint[] nonce;
            ElementBlock5 point = new ElementBlock5();
            byte[] expandedKey;
            byte[] nonceHash;
            byte[] challengeHash;
            byte[] encodedS;
            byte[] contextLength;
            byte[] messageHash;
            ShakeHash shake = new ShakeHash();
            // A supplied digest must be 64 bytes; otherwise the message is hashed with SHAKE at
            // 512 bits, which also yields 64 bytes.
            if (preHashed) {
                if (count != 64) {
                    throw new CryptographicException(BadHashLength);
                }

                messageHash = new byte[count];
                Array.Copy(message, offset, messageHash, 0, count);
            } else {
                shake.SetOutputBits(512);
                messageHash = shake.ComputeHash(message, offset, count);
            }

            shake.Initialize();
            shake.SetOutputBits(912);
            expandedKey = shake.ComputeHash(privateKey, 0, 57);
            expandedKey[0] = (byte)(expandedKey[0] & 252);
            expandedKey[55] = (byte)(expandedKey[55] | 128);
            secretScalar = new uint[14];
            EdwardsMath.DecodeScalar448(ref secretScalar, expandedKey);
            shake.Initialize();
            shake.SetOutputBits(912);
            shake.TransformBlock(Ed448PhPrefix, 0, Ed448PhPrefix.Length, Ed448PhPrefix, 0);
            contextLength = ByteUtil.EncodeLength(context.Length);
            shake.TransformBlock(contextLength, 0, contextLength.Length, contextLength, 0);
            shake.TransformBlock(context, 0, context.Length, context, 0);
            shake.TransformBlock(expandedKey, 57, 57, expandedKey, 57);
            shake.TransformFinalBlock(messageHash, 0, messageHash.Length);
            nonceHash = BigNumberHelper.GetHash(shake);
            nonce = new uint[14];
            EdwardsMath.Reduce448(ref nonce, nonceHash, nonceHash.Length);
            EdwardsMath.ScalarMultiplyBase448(point, nonce);
            EdwardsMath.Encode448(signature, point);
            shake.Initialize();
            shake.SetOutputBits(912);
            shake.TransformBlock(Ed448PhPrefix, 0, Ed448PhPrefix.Length, Ed448PhPrefix, 0);
            shake.TransformBlock(contextLength, 0, contextLength.Length, contextLength, 0);
            shake.TransformBlock(context, 0, context.Length, context, 0);
            shake.TransformBlock(signature, 0, 57, signature, 0);
            shake.TransformBlock(publicKey, 0, 57, publicKey, 0);
            shake.TransformFinalBlock(messageHash, 0, messageHash.Length);
            challengeHash = BigNumberHelper.GetHash(shake);
            challenge = new uint[14];
            EdwardsMath.Reduce448(ref challenge, challengeHash, challengeHash.Length);
            EdwardsMath.MultiplyAdd448(ref nonce, 14, challenge, 14, secretScalar, 14, -1);
            encodedS = new byte[56];
            EdwardsMath.EncodeScalar448(ref encodedS, nonce, 56);
            Array.Copy(encodedS, 0, signature, 57, 56);
            signature[113] = 0;
        }

        /// <summary>
        /// Compares S·B with R + challenge·A after normalizing both points.
        /// </summary>
        private static bool VerifyEd448(byte[] message, int offset, int count, byte[] context, byte[] publicKey, byte[] signature) {
            if (publicKey.Length != 57) {
                throw new CryptographicException(BadPublicKeyLength);
            }

            if (signature.Length != Ed448SignatureLength) {
                throw new CryptographicException(BadSignatureLength);
            }

            if (context.Length > 255) {
                throw new CryptographicException(BadContextLength);
            }

            ElementBlockSet5 left = new ElementBlockSet5();
            ElementBlockSet5 rPoint = new ElementBlockSet5();
            ElementBlockSet5 right = new ElementBlockSet5();
            CompositeElement composite = new CompositeElement();
            ElementBlock5 keyPoint = new ElementBlock5();
            ElementBlock5 encodedR = new ElementBlock5();
            // The trailing byte must be 0, and both the public key and R must decode as points;
            // any failure returns false.
            if (signature[113] != 0 || !EdwardsMath.DecodePoint448(ref keyPoint, publicKey) || !EdwardsMath.DecodePoint448(ref encodedR, signature)) {
                return false;
            }

            uint[] rScalar;
            uint[] challenge;
            uint[] sScalar;
            byte[] sBytes = new byte[57];
            sScalar = new uint[14];
            Array.Copy(signature, 57, sBytes, 0, 57);
            // S is read from the 57 bytes after R, including the trailing byte already required to
            // be 0. A DecodeScalar448 result of 0 rejects it.
            if (EdwardsMath.DecodeScalar448(ref sScalar, sBytes) == 0u) {
                return false;
            }

            byte[] challengeHash;
            byte[] contextLength;
            ShakeHash shake = new ShakeHash();
            shake.SetOutputBits(912);
            shake.TransformBlock(Ed448Prefix, 0, Ed448Prefix.Length, Ed448Prefix, 0);
            contextLength = ByteUtil.EncodeLength(context.Length);
            shake.TransformBlock(contextLength, 0, contextLength.Length, contextLength, 0);
            shake.TransformBlock(context, 0, context.Length, context, 0);
            shake.TransformBlock(signature, 0, 57, signature, 0);
            shake.TransformBlock(publicKey, 0, 57, publicKey, 0);
            shake.TransformFinalBlock(message, offset, count);
            challengeHash = BigNumberHelper.GetHash(shake);
            challenge = new uint[14];
            EdwardsMath.Reduce448(ref challenge, challengeHash, challengeHash.Length);
            rScalar = new uint[14];
            EdwardsMath.DecodeScalar448(ref rScalar, signature);
            // right = S·B; left starts as the key point, is multiplied by the challenge and then
            // has R added.
            EdwardsMath.ScalarMultiplyBaseSet(ref right, sScalar, 448);
            EdwardsMath.ToSet(ref left, keyPoint);
            EdwardsMath.Multiply448(ref left, challenge);
            EdwardsMath.ToSet(ref rPoint, encodedR);
            EdwardsMath.ToComposite(ref composite, rPoint);
            EdwardsMath.AddComposite(ref left, composite);
            EdwardsMath.Normalize(right);
            EdwardsMath.Normalize(left);
            return EdwardsMath.PointsEqual(left, right);
        }

        /// <summary>
        /// Counterpart of SignEd448Ph. Point and S checks run before the digest length is
        /// validated.
        /// </summary>
        private static bool VerifyEd448Ph(byte[] message, int offset, int count, bool preHashed, byte[] context, byte[] publicKey, byte[] signature) {
            if (publicKey.Length != 57) {
                throw new CryptographicException(BadPublicKeyLength);
            }

            if (signature.Length != Ed448SignatureLength) {
                throw new CryptographicException(BadSignatureLength);
            }

            if (context.Length > 255) {
                throw new CryptographicException(BadContextLength);
            }

            ElementBlockSet5 left = new ElementBlockSet5();
            ElementBlockSet5 rPoint = new ElementBlockSet5();
            ElementBlockSet5 right = new ElementBlockSet5();
            CompositeElement composite = new CompositeElement();
            ElementBlock5 keyPoint = new ElementBlock5();
            ElementBlock5 encodedR = new ElementBlock5();
            if (signature[113] != 0 || !EdwardsMath.DecodePoint448(ref keyPoint, publicKey) || !EdwardsMath.DecodePoint448(ref encodedR, signature)) {
                return false;
            }

            uint[] rScalar;
            uint[] challenge;
            uint[] sScalar;
            byte[] sBytes = new byte[57];
            sScalar = new uint[14];
            Array.Copy(signature, 57, sBytes, 0, 57);
            if (EdwardsMath.DecodeScalar448(ref sScalar, sBytes) == 0u) {
                return false;
            }

            byte[] challengeHash;
            byte[] contextLength;
            byte[] messageHash;
            ShakeHash shake = new ShakeHash();
            if (preHashed) {
                if (count != 64) {
                    throw new CryptographicException(BadHashLength);
                }

                messageHash = new byte[count];
                Array.Copy(message, offset, messageHash, 0, count);
            } else {
                shake.SetOutputBits(512);
                messageHash = shake.ComputeHash(message, offset, count);
            }

            shake.Initialize();
            shake.SetOutputBits(912);
            shake.TransformBlock(Ed448PhPrefix, 0, Ed448PhPrefix.Length, Ed448PhPrefix, 0);
            contextLength = ByteUtil.EncodeLength(context.Length);
            shake.TransformBlock(contextLength, 0, contextLength.Length, contextLength, 0);
            shake.TransformBlock(context, 0, context.Length, context, 0);
            shake.TransformBlock(signature, 0, 57, signature, 0);
            shake.TransformBlock(publicKey, 0, 57, publicKey, 0);
            shake.TransformFinalBlock(messageHash, 0, messageHash.Length);
            challengeHash = BigNumberHelper.GetHash(shake);
            challenge = new uint[14];
            rScalar = new uint[14];
            EdwardsMath.Reduce448(ref challenge, challengeHash, challengeHash.Length);
            EdwardsMath.DecodeScalar448(ref rScalar, signature);
            EdwardsMath.ScalarMultiplyBaseSet(ref right, sScalar, 448);
            EdwardsMath.ToSet(ref left, keyPoint);
            EdwardsMath.Multiply448(ref left, challenge);
            EdwardsMath.ToSet(ref rPoint, encodedR);
            EdwardsMath.ToComposite(ref composite, rPoint);
            EdwardsMath.AddComposite(ref left, composite);
            EdwardsMath.Normalize(right);
            EdwardsMath.Normalize(left);
            return EdwardsMath.PointsEqual(left, right);
        }

        /// <summary>
        /// Builds a 144-byte Decaf secret key from a 32-byte seed. The seed goes to offset 112, and
        /// the scalar from SHA-512 of DerivePkLabel and the seed is encoded at 0. The encoded
        /// public point goes to offset 56.
        /// </summary>
        private static void DeriveDecafKey(byte[] seed, byte[] secretKey) {
            if (seed.Length != 32 || secretKey.Length != DecafSecretKeyLength) {
                throw new CryptographicException(BadKeyLength);
            }

            byte[] hash;
            ElementBlockSet5 point = new ElementBlockSet5();
            UIntVector16 encoded = new UIntVector16();
            Array.Copy(seed, 0, secretKey, DecafSignatureLength, 32);
            HashAlgorithm sha512 = BigNumberHelper.CreateHash("SHA512");
            sha512.TransformBlock(DerivePkLabel, 0, DerivePkLabel.Length, DerivePkLabel, 0);
            sha512.TransformFinalBlock(seed, 0, seed.Length);
            hash = BigNumberHelper.GetHash(sha512);
            uint[] scalar = new uint[14];
            EdwardsMath.Reduce448(ref scalar, hash, hash.Length);
            EdwardsMath.EncodeScalar448(ref secretKey, scalar, 56);
            EdwardsMath.ScalarMultiplyBaseSet(ref point, scalar, 448);
            EdwardsMath.ToVector(ref encoded, point);
            byte[] publicKey = new byte[56];
            EdwardsMath.EncodeVector(publicKey, encoded);
            Array.Copy(publicKey, 0, secretKey, 56, 56);
        }

        /// <summary>
        /// Reads the public key back from bytes 56..111 of the layout written by DeriveDecafKey.
        /// </summary>
        private static void GetDecafPublicKey(byte[] secretKey, byte[] publicKey) {
            if (secretKey.Length != DecafSecretKeyLength) {
                throw new CryptographicException(BadSecretKeyLength);
            }

            if (publicKey.Length != 56) {
                throw new CryptographicException(BadPublicKeyLength);
            }

            Array.Copy(secretKey, 56, publicKey, 0, 56);
        }

        /// <summary>
        /// Decaf signing into 112 bytes, encoded R then S, using the scalar, public key and seed
        /// stored in the secret key.
        /// </summary>
        private static void SignDecaf(byte[] message, int offset, int count, byte[] secretKey, byte[] signature) {
            if (secretKey.Length != DecafSecretKeyLength) {
                throw new CryptographicException(BadSecretKeyLength);
            }

            if (signature.Length < DecafSignatureLength) {
                throw new CryptographicException(BadSignatureLength);
            }

            byte[] hash;
            ElementBlockSet5 point = new ElementBlockSet5();
            UIntVector16 encoded = new UIntVector16();
            uint borrow;
            HashAlgorithm sha512 = BigNumberHelper.CreateHash("SHA512");
            uint[] secretScalar = new uint[14];
            uint[] nonce = new uint[14];
            uint[] challenge = new uint[14];
            // A secret scalar that DecodeScalar448 rejects throws instead of signing.
            if (EdwardsMath.DecodeScalar448(ref secretScalar, secretKey) == 0u) {
                throw new CryptographicException("Invalid secret key");
            }

            // Nonce: SHA-512 of SignNonceLabel, seed, message and seed again, reduced.
            sha512.TransformBlock(SignNonceLabel, 0, SignNonceLabel.Length, SignNonceLabel, 0);
            sha512.TransformBlock(secretKey, DecafSignatureLength, 32, secretKey, DecafSignatureLength);
            sha512.TransformBlock(message, offset, count, message, offset);
            sha512.TransformFinalBlock(secretKey, DecafSignatureLength, 32);
            hash = BigNumberHelper.GetHash(sha512);
            EdwardsMath.Reduce448(ref nonce, hash, hash.Length);
            EdwardsMath.ScalarMultiplyBaseSet(ref point, nonce, 448);
            EdwardsMath.Normalize(point);
            EdwardsMath.ToVector(ref encoded, point);
            byte[] encodedR = new byte[56];
            EdwardsMath.EncodeVector(encodedR, encoded);
            // Challenge: SHA-512 of the stored public key, encoded R and message, reduced and then
            // negated before it is combined with nonce and secret scalar.
            sha512.Initialize();
            sha512.TransformBlock(secretKey, 56, 56, secretKey, 56);
            sha512.TransformBlock(encodedR, 0, encodedR.Length, encodedR, 0);
            sha512.TransformFinalBlock(message, offset, count);
            hash = BigNumberHelper.GetHash(sha512);
            EdwardsMath.Reduce448(ref challenge, hash, hash.Length);
            EdwardsMath.NegateScalar(ref challenge, 14);
            EdwardsMath.MultiplyAdd448(ref nonce, 14, challenge, 14, secretScalar, 14, -1);
            // The borrow from SubtractOrder is passed to ConditionalAdd, completing S in the nonce
            // array.
            borrow = (uint)EdwardsMath.SubtractOrder(ref nonce, nonce, 14, nonce, 0, 14, -1);
            EdwardsMath.ConditionalAdd(ref nonce, 14, borrow);
            // R is copied into the signature before encodedR is reused as the buffer for S;
            // swapping these steps would overwrite R.
            Array.Copy(encodedR, 0, signature, 0, 56);
            EdwardsMath.EncodeScalar448(ref encodedR, nonce, 56);
            Array.Copy(encodedR, 0, signature, 56, 56);
        }

        /// <summary>
        /// Decodes the public key and S, then hashes public key, R and message. The key point is
        /// combined with challenge and S, and the encoding is compared with R.
        /// </summary>
        private static bool VerifyDecaf(byte[] message, int offset, int count, byte[] publicKey, byte[] signature) {
            if (publicKey.Length != 56) {
                throw new CryptographicException(BadPublicKeyLength);
            }

            if (signature.Length < DecafSignatureLength) {
                throw new CryptographicException(BadSignatureLength);
            }

            UIntVector16 keyPoint = new UIntVector16();
            UIntVector16 rPoint = new UIntVector16();
            byte[] hash;
            ElementBlockSet5 point = new ElementBlockSet5();
            HashAlgorithm sha512 = BigNumberHelper.CreateHash("SHA512");
            if (!EdwardsMath.DecodeVector(ref keyPoint, publicKey)) {
                return false;
            }

            uint[] sScalar = new uint[14];
            uint[] challenge = new uint[14];
            byte[] sBytes = new byte[56];
            Array.Copy(signature, 56, sBytes, 0, 56);
            if (EdwardsMath.DecodeScalar448(ref sScalar, sBytes) == 0u) {
                return false;
            }

            sha512.TransformBlock(publicKey, 0, publicKey.Length, publicKey, 0);
            sha512.TransformBlock(signature, 0, 56, signature, 0);
            sha512.TransformFinalBlock(message, offset, count);
            hash = BigNumberHelper.GetHash(sha512);
            EdwardsMath.Reduce448(ref challenge, hash, hash.Length);
            // R is decoded only after the challenge is computed, and a non-decodable R or key
            // point returns false.
            if (!EdwardsMath.DecodeVector(ref rPoint, signature)) {
                return false;
            }

            if (EdwardsMath.FromVector(ref point, keyPoint) == 0) {
                return false;
            }

            // The combined point is turned back into vector form in keyPoint, whose decoded key is
            // no longer needed, and compared with R.
            EdwardsMath.DoubleScalarMultiplySet(point, challenge, 446, sScalar, 446);
            EdwardsMath.ToVector(ref keyPoint, point);
            return !(EdwardsMath.VectorsEqual(rPoint, keyPoint) == 0);
        }

        /// <summary>
        /// Shared zero-length array used for empty contexts, MAC finalization and null shared info;
        /// it must stay zero length.
        /// </summary>
        private static byte[] Empty = new byte[0];
        /// <summary>
        /// Fixed prefixes hashed first in the Ed25519 Ctx and Ph signatures; the two tables differ
        /// only in their last byte, 0 and 1.
        /// </summary>
        private static byte[] Ed25519CtxPrefix = new byte[]{83, 105, 103, 69, 100, 50, 53, 53, 49, 57, 32, 110, 111, 32, 69, 100, 50, 53, 53, 49, 57, 32, 99, 111, 108, 108, 105, 115, 105, 111, 110, 115, 0};
        private static byte[] Ed25519PhPrefix = new byte[]{83, 105, 103, 69, 100, 50, 53, 53, 49, 57, 32, 110, 111, 32, 69, 100, 50, 53, 53, 49, 57, 32, 99, 111, 108, 108, 105, 115, 105, 111, 110, 115, 1};
        /// <summary>
        /// Prefixes for Ed448 plain and Ph signing, again differing only in the last byte.
        /// </summary>
        private static byte[] Ed448Prefix = new byte[]{83, 105, 103, 69, 100, 52, 52, 56, 0};
        private static byte[] Ed448PhPrefix = new byte[]{83, 105, 103, 69, 100, 52, 52, 56, 1};
        /// <summary>
        /// Labels hashed before the seed in DeriveDecafKey and SignDecaf respectively.
        /// </summary>
        private static byte[] DerivePkLabel = new byte[]{100, 101, 114, 105, 118, 101, 112, 107};
        private static byte[] SignNonceLabel = new byte[]{115, 105, 103, 110, 111, 110, 99, 101};
    }
}
