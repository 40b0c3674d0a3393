/*
 * Static helpers that sit between callers and the .NET cryptography classes and the project's own
 * provider types. Hashes, HMACs, ciphers, random generators and asymmetric algorithms are built
 * through CryptoProvider, either its default provider or one chosen by a numeric mode. The
 * signing, verification and public-key encryption methods first branch on the key parameter type
 * (RSAParameters, DSAParameters or AsnKeyBuilder). They then branch on which concrete class the
 * provider returned: CryptoServiceProvider, CNG or managed. Before import on the
 * CryptoServiceProvider paths, key parameters are resized to fixed widths. The rest covers DER
 * signature encoding and parsing, streaming a transform, a BigIntegerValue candidate search and
 * fixed 8-byte key pattern checks.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using Certificates;

namespace App.Crypto.Support
{
    // Helpers for .NET-specific cryptography classes.
    class CryptoHelper
    {
        /// <summary>
        /// Plain int codes grouped by name prefix; values repeat across groups (FormatKind1,
        /// StateKind1, LevelKind1 and OptionKind1 are all 1), so a value alone does not say which
        /// group it belongs to.
        /// </summary>
        public const int KeyKind1 = 1;
        public const int KeyKind2 = 2;
        public const int KeyKind3 = 3;
        public const int KeyKind4 = 4;
        public const int FormatKind0 = 0;
        public const int FormatKind1 = 1;
        public const int FormatKind2 = 2;
        public const int FormatKind3 = 3;
        public const int StateKind0 = 0;
        public const int StateKind1 = 1;
        public const int StateKind2 = 2;
        public const int StateKind3 = 3;
        public const int StateKind4 = 4;
        public const int LevelKind0 = 0;
        public const int LevelKind1 = 1;
        public const int LevelKind2 = 2;
        public const int LevelKind3 = 3;
        public const int LevelKind4 = 4;
        public const int LevelKind5 = 5;
        public const int OptionKind0 = 0;
        public const int OptionKind1 = 1;

        /// <summary>
        /// Capture group 1 holds the base algorithm name, and it is the only group the factory
        /// methods below read. Any key size or -cbc/-ecb suffix matched after it is dropped. The 4
        /// is passed through to RegexPattern unchanged.
        /// </summary>
        private static RegexPattern SymmetricNamePattern = new RegexPattern(@"((?:3|triple)?des|aes-gcm$|aes-ccm$|aes-ocb$|aes|rijndael|rc2|cast5|cast128|(?:blow|two)fish|rc4|chacha20-poly1305|chacha20|idea|salsa20|arcfour|(?:xx|x)?tea)((?<=aes)128|192|256)?((?<=arcfour)[128|256])?(?:(?<=(?:3|triple)des)-ede)?(?:-(cbc|ecb))?"
            , 4);

        /// <summary>
        /// Casting to uint makes the right shift fill with zeros instead of copying the sign bit:
        /// -16 shifted by 2 gives 0xFFFFFFF0 &gt;&gt; 2 = 1073741820 rather than -4. C# masks the
        /// shift count to its low five bits.
        /// </summary>
        public static int UnsignedShiftInt(int value, int shift)
        {
            return (int)((uint)value >> shift);
        }

        /// <summary>
        /// Same zero-filling shift as UnsignedShiftInt, done on 64 bits through ulong; the shift
        /// count is masked to its low six bits.
        /// </summary>
        public static long UnsignedShiftLong(long value, int shift)
        {
            return (long)((ulong)value >> shift);
        }

        public static void SetCipherMode(SymmetricAlgorithm algorithm, CipherMode mode)
        {
            algorithm.Mode = mode;
        }

        public static CipherMode GetCipherMode(SymmetricAlgorithm algorithm)
        {
            return algorithm.Mode;
        }

        public static void SetPaddingMode(SymmetricAlgorithm algorithm, PaddingMode padding)
        {
            algorithm.Padding = padding;
        }

        public static PaddingMode GetPaddingMode(SymmetricAlgorithm algorithm)
        {
            return algorithm.Padding;
        }

        /// <summary>
        /// Instances of SymmetricAlgorithmBase receive the IV through their own SetIV method; every
        /// other algorithm gets it through the standard IV property.
        /// </summary>
        public static void SetSymmetricIv(SymmetricAlgorithm algorithm, byte[] iv)
        {
            if (algorithm is SymmetricAlgorithmBase)
            {
                ((SymmetricAlgorithmBase)algorithm).SetIV(iv);
            }
            else
            {
                algorithm.IV = iv;
            }
        }

        public static byte[] GetSymmetricIv(SymmetricAlgorithm algorithm)
        {
            return algorithm.IV;
        }

        /// <summary>
        /// Routes the key like SetSymmetricIv: SymmetricAlgorithmBase through SetKey, anything else
        /// through the Key property.
        /// </summary>
        public static void SetSymmetricKey(SymmetricAlgorithm algorithm, byte[] key)
        {
            if (algorithm is SymmetricAlgorithmBase)
            {
                ((SymmetricAlgorithmBase)algorithm).SetKey(key);
            }
            else
            {
                algorithm.Key = key;
            }
        }

        public static byte[] GetSymmetricKey(SymmetricAlgorithm algorithm)
        {
            return algorithm.Key;
        }

        public static void SetSymmetricKeySize(SymmetricAlgorithm algorithm, int keySize)
        {
            algorithm.KeySize = keySize;
        }

        public static int GetSymmetricKeySize(SymmetricAlgorithm algorithm)
        {
            return algorithm.KeySize;
        }

        public static int GetBlockSize(SymmetricAlgorithm algorithm)
        {
            return algorithm.BlockSize;
        }

        public static int GetFeedbackSize(SymmetricAlgorithm algorithm)
        {
            return algorithm.FeedbackSize;
        }

        /// <summary>
        /// The parameter is passed by ref because for the two CryptoServiceProvider types the
        /// instance is replaced, not changed, so callers must go on using the updated reference.
        /// </summary>
        public static void SetAsymmetricKeySize(ref AsymmetricAlgorithm algorithm, int keySize)
        {
            if (algorithm is RSACryptoServiceProvider)
            {
                // The new provider is built with the requested size, and whatever key the old
                // instance held is not carried over.
                algorithm = new RSACryptoServiceProvider(keySize);
            }
            else if (algorithm is DSACryptoServiceProvider)
            {
                algorithm = new DSACryptoServiceProvider(keySize);
            }
            else
            {
                // Other algorithm types keep their instance and have only the KeySize property
                // set.
                algorithm.KeySize = keySize;
            }
        }

        public static int GetAsymmetricKeySize(AsymmetricAlgorithm algorithm)
        {
            return algorithm.KeySize;
        }

        /// <summary>
        /// The parameters object must be the type that matches the algorithm's branch:
        /// RSAParameters, DSAParameters, ElGamalParameters or AsnKeyBuilder. A mismatched object
        /// fails its cast with InvalidCastException, not CryptographicException. The type tests run
        /// in order, so the first matching branch wins.
        /// </summary>
        public static void ImportAsymmetricKey(AsymmetricAlgorithm algorithm, object parameters)
        {
            if (algorithm is RSACryptoServiceProvider)
            {
                ((RSACryptoServiceProvider)algorithm).ImportParameters((RSAParameters)parameters);
            }
            else if (algorithm is DSACryptoServiceProvider)
            {
                ((DSACryptoServiceProvider)algorithm).ImportParameters((DSAParameters)parameters);
            }
            else if (algorithm is CngECDsa)
            {
                ((CngECDsa)algorithm).ImportKeyParameters((AsnKeyBuilder)parameters);
            }
            else if (algorithm is RsaManaged)
            {
                ((RsaManaged)algorithm).ImportParameters((RSAParameters)parameters);
            }
            else if (algorithm is DsaAlgorithm)
            {
                ((DsaAlgorithm)algorithm).ImportParameters((DSAParameters)parameters);
            }
            else if (algorithm is ElGamalAlgorithm)
            {
                ((ElGamalAlgorithm)algorithm).ImportParameters((ElGamalParameters)parameters);
            }
            else if(algorithm is CipherCore)
            {
                ((CipherCore)algorithm).ImportParameters((AsnKeyBuilder)parameters);
            }
            else
            {
                // Reached only when the algorithm is none of the seven handled types.
                throw new CryptographicException("Invalid asymmetric algorithm");
            }
        }

        /// <summary>
        /// The mirror of ImportAsymmetricKey, with the same type order. The returned object is
        /// whatever the branch's export call produces, so callers must cast it to the type that
        /// matches the algorithm. With includePrivate false, the private parts are left out of the
        /// export.
        /// </summary>
        public static object ExportAsymmetricKey(AsymmetricAlgorithm algorithm, bool includePrivate)
        {
            if (algorithm is RSACryptoServiceProvider)
            {
                return ((RSACryptoServiceProvider)algorithm).ExportParameters(includePrivate);
            }
            else if (algorithm is DSACryptoServiceProvider)
            {
                return ((DSACryptoServiceProvider)algorithm).ExportParameters(includePrivate);
            }
            else if (algorithm is CngECDsa)
            {
                return ((CngECDsa)algorithm).CreateKeyCopy(includePrivate);
            }
            else if (algorithm is RsaManaged)
            {
                return ((RsaManaged)algorithm).ExportParameters(includePrivate);
            }
            else if (algorithm is DsaAlgorithm)
            {
                return ((DsaAlgorithm)algorithm).ExportParameters(includePrivate);
            }
            else if (algorithm is ElGamalAlgorithm)
            {
                return ((ElGamalAlgorithm)algorithm).ExportParameters(includePrivate);
            }
            else if (algorithm is CipherCore)
            {
                return ((CipherCore)algorithm).ExportKey(includePrivate);
            }
            else
            {
                throw new CryptographicException("Invalid asymmetric algorithm");
            }
        }

        public static int GetOutputBlockSize(ICryptoTransform transform)
        {
            return transform.OutputBlockSize;
        }

        public static int GetInputBlockSize(ICryptoTransform transform)
        {
            return transform.InputBlockSize;
        }

        public static int GetHashSize(HashAlgorithm hash)
        {
            return hash.HashSize;
        }

        /// <summary>
        /// Returns the digest length in bits for a known name, or -1 when the name is not in the
        /// list. Matching is exact after lowercasing. "SHA-256" and "sha256" both give 256, but
        /// "sha-1" and "sha512/224" give -1, because only the underscore and listed hyphen
        /// spellings are recognised.
        /// </summary>
        public static int GetHashDigestSize(string name)
        {
            // A null name throws NullReferenceException at this call.
            name = name.ToLower(CultureInfo.InvariantCulture);
            if (name.Equals("sha1"))
            {
                return 160;
            }

            else if (name.Equals("sha256") || name.Equals("sha-256"))
            {
                return 256;
            }
            else if (name.Equals("sha224") || name.Equals("sha-224"))
            {
                return 224;
            }
            else if (name.Equals("sha384") || name.Equals("sha-384"))
            {
                return 384;
            }
            else if (name.Equals("sha512") || name.Equals("sha-512"))
            {
                return 512;
            }
            else if (name.Equals("sha512_224"))
            {
                return 224;
            }
            else if (name.Equals("sha512_256"))
            {
                return 256;
            }
            // Old digest
            else if (name.Equals("md2") || name.Equals("md4") || name.Equals("md5"))
            {
                return 128;
            }
            else if (name.Equals("ripemd160") || name.Equals("hmacripemd160"))
            {
                return 160;
            }
            else if (name.Equals("md5sha1"))
            {
                // 288 is the sum of the 128-bit and 160-bit lengths returned above for md5 and
                // sha1.
                return 288;
            }
            // HMAC
            else if (name.Equals("hmacmd5"))
            {
                return 128;
            }
            else if (name.Equals("hmacsha1"))
            {
                return 160;
            }
            else if (name.Equals("hmacsha256"))
            {
                return 256;
            }
            else if (name.Equals("hmacsha384"))
            {
                return 384;
            }
            else if (name.Equals("hmacsha512"))
            {
                return 512;
            }
            else if (name.Equals("hmacsha224"))
            {
                return 224;
            }
            // SHA-3
            else if (name.Equals("sha3_224"))
            {
                return 224;
            }
            else if (name.Equals("sha3_256"))
            {
                return 256;
            }
            else if (name.Equals("sha3_384"))
            {
                return 384;
            }
            else if (name.Equals("sha3_512"))
            {
                return 512;
            }

            // -1 is the not-found signal; callers must check for it before using the value as a
            // size.
            return -1;
        }

        public static byte[] GetHashValue(HashAlgorithm hash)
        {
            return hash.Hash;
        }

        public static void SetKeyedHashKey(KeyedHashAlgorithm hmac, byte[] key)
        {
            hmac.Key = key;
        }

        public static byte[] GetKeyedHashKey(KeyedHashAlgorithm hmac)
        {
            return hmac.Key;
        }

        /// <summary>
        /// Which cast applies depends only on the global FIPS flag, not on the algorithm's actual
        /// type. An algorithm of the other class fails its cast with InvalidCastException.
        /// </summary>
        public static void SetAsymmetricKeySizeForProvider(AsymmetricAlgorithm algorithm, int keySize)
        {
            if (CryptoProvider.IsFipsCompliant())
            {
                ((CngECDsa)algorithm).SetCurve(keySize);
            }
            else
            {
                ((CipherCore)algorithm).SetCurveSize(keySize);
            }
        }

        /// <summary>
        /// Ordinal comparison, so the result does not depend on the current culture. Two nulls
        /// compare equal, and a null never equals a non-null string.
        /// </summary>
        public static bool EqualsIgnoreCase(string first, string second)
        {
            return String.Compare(first, second, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Looks the type up by its assembly-qualified name. Type.GetType returns null when that
        /// assembly or type cannot be loaded, so callers must handle null.
        /// </summary>
        public static Type GetAesProviderType()
        {
            return Type.GetType("System.Security.Cryptography.AesCryptoServiceProvider, System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
        }

        /// <summary>
        /// Only regex group 1 reaches the provider. "aes256-cbc" becomes "aes" and "3des-ede"
        /// becomes "3des", so key size and mode have to be set on the returned object. A name the
        /// pattern rejects throws CryptographicException.
        /// </summary>
        public static SymmetricAlgorithm CreateSymmetricAlgorithm(string name)
        {
            MatchCursor spec = SymmetricNamePattern.Match(name);
            if (spec.IsMatched())
            {
                // Uses the process-wide default provider; CreateSymmetricAlgorithmWithProvider is
                // the same lookup with an explicit provider mode.
                return CryptoProvider.GetDefaultProvider().CreateSymmetricAlgorithm(spec.GetGroupValue(1));
            }
            else
            {
                throw new CryptographicException("Symmetric algorithm \"" + name + "\" is not supported.");
            }
        }

        /// <summary>
        /// Same parsing and error as CreateSymmetricAlgorithm, but the provider is built from
        /// providerMode.
        /// </summary>
        public static SymmetricAlgorithm CreateSymmetricAlgorithmWithProvider(string name, int providerMode)
        {
            MatchCursor spec = SymmetricNamePattern.Match(name);
            if (spec.IsMatched())
            {
                return CryptoProvider.CreateProvider(providerMode).CreateSymmetricAlgorithm(spec.GetGroupValue(1));
            }
            else
            {
                throw new CryptographicException("Symmetric algorithm \"" + name + "\" is not supported.");
            }
        }

        /// <summary>
        /// Builds a single-direction transform in a fixed order: create, key, IV, optional feedback
        /// size, mode, padding, then encryptor or decryptor. The transform is created last, after
        /// every property has been set.
        /// </summary>
        public static ICryptoTransform CreateCipherTransform(string name, byte[] key, byte[] iv,
            CipherMode mode, PaddingMode padding, int feedbackSize, bool encrypt)
        {
            SymmetricAlgorithm algorithm = CreateSymmetricAlgorithm(name);
            SetSymmetricKey(algorithm, key);
            SetSymmetricIv(algorithm, iv);
            // A feedbackSize of zero or less keeps the algorithm's own default feedback size.
            if (feedbackSize > 0)
            {
                algorithm.FeedbackSize = feedbackSize;
            }
            SetCipherMode(algorithm, mode);
            SetPaddingMode(algorithm, padding);
            if (encrypt)
            {
                return algorithm.CreateEncryptor();
            }
            else
            {
                return algorithm.CreateDecryptor();
            }
        }

        /// <summary>
        /// Asks for "hash_drbg" when ConfigurableProvider.RngAlgorithm is 2 and for "RNG" for any
        /// other value.
        /// </summary>
        public static RandomNumberGenerator CreateRandomGenerator()
        {
            return CryptoProvider.GetDefaultProvider().CreateRandomNumberGenerator(ConfigurableProvider.RngAlgorithm == 2 ? "hash_drbg" : "RNG");
        }

        /// <summary>
        /// Turns a CryptographicException from creation into a null return; other exception types
        /// still propagate.
        /// </summary>
        public static RandomNumberGenerator TryCreateRandomGenerator()
        {
            RandomNumberGenerator generator = null;
            try
            {
                generator = CreateRandomGenerator();
            }
            catch (CryptographicException)
            {
            }
            return generator;
        }

        /// <summary>
        /// The name argument is not read, and each call returns a new RandomSource.
        /// </summary>
        public static RandomSource CreateFallbackProvider(string name)
        {
            return new RandomSource();
        }

        public static HashAlgorithm CreateHashAlgorithm(string name)
        {
            return CryptoProvider.GetDefaultProvider().CreateHashAlgorithm(name);
        }

        public static HashAlgorithm CreateHashAlgorithmWithProvider(string name, int providerMode)
        {
            return CryptoProvider.CreateProvider(providerMode).CreateHashAlgorithm(name);
        }

        public static HashAlgorithm CreateFipsHashAlgorithm(string name)
        {
            return CryptoProvider.GetDefaultProvider().CreateTlsHashAlgorithm(name);
        }

        public static byte[] ComputeHashRange(string name, byte[] data, int offset, int count)
        {
            return CreateHashAlgorithm(name).ComputeHash(data, offset, count);
        }

        /// <summary>
        /// Hashes the whole array; a null data array throws NullReferenceException at data.Length.
        /// </summary>
        public static byte[] ComputeHash(string name, byte[] data)
        {
            return ComputeHashRange(name, data, 0, data.Length);
        }

        public static KeyedHashAlgorithm CreateKeyedHashAlgorithm(string name)
        {
            return CryptoProvider.GetDefaultProvider().CreateKeyedHashAlgorithm(name);
        }

        /// <summary>
        /// strictMode selects provider mode 2, otherwise mode 1.
        /// </summary>
        public static KeyedHashAlgorithm CreateKeyedHashAlgorithmForMode(string name, bool strictMode)
        {
            return CryptoProvider.CreateProvider(strictMode ? 2 : 1).CreateKeyedHashAlgorithm(name);
        }

        public static byte[] ComputeKeyedHash(string name, byte[] key, byte[] data)
        {
            return ComputeKeyedHashRange(name, key, data, 0, data.Length);
        }

        /// <summary>
        /// A new keyed hash is created per call, so no key or state is shared between calls.
        /// </summary>
        public static byte[] ComputeKeyedHashRange(string name, byte[] key, byte[] data, int offset, int count)
        {
            KeyedHashAlgorithm hmac = CreateKeyedHashAlgorithm(name);
            SetKeyedHashKey(hmac, key);
            return hmac.ComputeHash(data, offset, count);
        }

        public static AsymmetricAlgorithm CreateAsymmetricAlgorithm(string name)
        {
            return CryptoProvider.GetDefaultProvider().CreateAsymmetricAlgorithm(name);
        }

        public static AsymmetricAlgorithm CreateAsymmetricAlgorithmWithProvider(string name, int providerMode)
        {
            return CryptoProvider.CreateProvider(providerMode).CreateAsymmetricAlgorithm(name);
        }

        /// <summary>
        /// Allocates count bytes and fills them through the default generator path.
        /// </summary>
        public static byte[] GenerateRandomBytes(int count)
        {
            byte[] buffer = new byte[count];
            FillRandomBytesDefault(buffer, 0, count);
            return buffer;
        }

        /// <summary>
        /// Fills a new array from the caller's generator. Despite the helper's name, the bytes can
        /// include zero (see its summary).
        /// </summary>
        public static byte[] GenerateRandomBytesFrom(RandomNumberGenerator generator, int count)
        {
            byte[] buffer = new byte[count];
            CopyRandomNonZeroBytes(generator, buffer, 0, count);
            return buffer;
        }

        public static void FillRandomBytes(byte[] buffer)
        {
            FillRandomBytesDefault(buffer, 0, buffer.Length);
        }

        public static void FillRandomBytesFrom(RandomNumberGenerator generator, byte[] buffer)
        {
            CopyRandomNonZeroBytes(generator, buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Creates a fresh generator on every call through TryCreateRandomGenerator.
        /// </summary>
        public static void FillRandomBytesDefault(byte[] buffer, int offset, int count)
        {
            CopyRandomNonZeroBytes(TryCreateRandomGenerator(), buffer, offset, count);
        }

        /// <summary>
        /// Fills buffer at offset with random bytes. count is clamped to the space left in the
        /// buffer. The output is uniform over all 256 byte values, zero included.
        /// </summary>
        public static void CopyRandomNonZeroBytes(RandomNumberGenerator generator, byte[] buffer, int offset, int count)
        {
            // For example, a 10-byte buffer with offset 6 and count 8 writes 4 bytes. Random bytes
            // go into a temporary array first, so buffer bytes outside the range are left as they
            // were.
            count = Math.Min(count, buffer.Length - offset);
            byte[] random = new byte[count];
            generator.GetBytes(random);
            Array.Copy(random, 0, buffer, offset, count);
        }

        public static byte[] SignData(object key, byte[] data, string hashName)
        {
            return SignDataInternal(key, data, hashName, false);
        }

        /// <summary>
        /// Edwards keys with no hash name take the whole-message path; every other case, including
        /// an Edwards key with a hash name, hashes the data first and signs the digest. usePss is
        /// only used on the digest path.
        /// </summary>
        public static byte[] SignDataInternal(object key, byte[] data, string hashName, bool usePss)
        {
            if (key is AsnKeyBuilder)
            {
                AsnKeyBuilder ecKey = (AsnKeyBuilder)key;
                // TextUtilities.IsNullOrEmptyString decides what counts as no hash name.
                if (ecKey.IsEdwards() && TextUtilities.IsNullOrEmptyString(hashName))
                {
                    AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm("EdDSA");
                    if (algorithm is CngECDsa)
                    {
                        // This is thrown as CacheFormatException, not CryptographicException, when
                        // the provider returns a CNG algorithm for "EdDSA".
                        throw new CacheFormatException("EdDSA is not available in CNG.");
                    }
                    else
                    {
                        CipherCore ec = (CipherCore)algorithm;
                        ec.ImportParameters(ecKey);
                        return ec.SignDataDefault(data);
                    }
                }
            }

            // The data is hashed in full here, and the digest is passed on with the same hashName
            // so the signature can record which hash was used.
            HashAlgorithm hash = CreateHashAlgorithm(hashName);
            byte[] digest = hash.ComputeHash(data);
            return SignDigest(key, digest, hashName, usePss);
        }

        public static byte[] SignPrehashed(object key, byte[] digest, string hashName)
        {
            return SignDigest(key, digest, hashName, false);
        }

        public static byte[] SignDigest(object key, byte[] digest, string hashName, bool usePss)
        {
            // The defaults used are MGF hash = hashName, salt length -1, random nonce, and hash
            // name included.
            return SignDigestCore(key, digest, hashName, usePss, hashName, -1, false, true);
        }

        public static byte[] SignDigestWithOptions(object key, byte[] digest, string hashName, bool usePss, string mgfHashName, int saltLength, bool deterministicNonce)
        {
            return SignDigestCore(key, digest, hashName, usePss, mgfHashName, saltLength, deterministicNonce, true);
        }

        /// <summary>
        /// Dispatches on the key's runtime type, then on the algorithm class the provider returns.
        /// On the CryptoServiceProvider paths only digest and hashName are used; usePss,
        /// mgfHashName, saltLength and includeHashName affect only RsaManaged. deterministicNonce
        /// affects the DSA and EC managed/CNG paths.
        /// </summary>
        public static byte[] SignDigestCore(object key, byte[] digest, string hashName, bool usePss, string mgfHashName, int saltLength, bool deterministicNonce, bool includeHashName)
        {
            if (key is RSAParameters)
            {
                AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm("RSA");
                if (algorithm is RSACryptoServiceProvider)
                {
                    // The size check is done on the byte array: a 256-byte modulus counts as 2048
                    // bits and passes, while a 128-byte modulus counts as 1024 bits and throws. A
                    // leading zero byte counts toward the size.
                    if (CryptoProvider.IsFipsCompliant() && ((RSAParameters)key).Modulus.Length * 8 < 2048)
                    {
                        throw new CryptographicException("Could not generate signature: FIPS mode requires that the RSA modulus size for signature generation must be 2048 bits or more, but the size is only " + (((RSAParameters)key).Modulus.Length * 8) + " bits.");
                    }
                    RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)algorithm;
                    RSAParameters parameters = (RSAParameters)key;
                    // The parameters are resized to fixed widths before import; the RsaManaged
                    // branch imports them as given.
                    NormalizeRsaParameters(ref parameters);
                    rsa.ImportParameters(parameters);
                    return rsa.SignHash(digest, hashName);
                }
                else
                {
                    RsaManaged rsa = (RsaManaged)algorithm;
                    rsa.ImportParameters((RSAParameters)key);
                    // includeHashName picks between the signing call that takes hashName and the
                    // one that signs the raw digest without it.
                    if (includeHashName)
                    {
                        return rsa.SignByNameWithPadding(digest, hashName, usePss, mgfHashName, saltLength);
                    }
                    else
                    {
                        return rsa.SignRawHash(digest, usePss, mgfHashName, saltLength);
                    }
                }
            }
            if (key is DSAParameters)
            {
                AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm("DSA");
                if (algorithm is DSACryptoServiceProvider)
                {
                    DSACryptoServiceProvider dsa = (DSACryptoServiceProvider)algorithm;
                    DSAParameters parameters = (DSAParameters)key;
                    NormalizeDsaParameters(ref parameters);
                    dsa.ImportParameters(parameters);
                    return dsa.SignHash(digest, hashName);
                }
                else
                {
                    DsaAlgorithm dsa = (DsaAlgorithm)algorithm;
                    dsa.ImportParameters((DSAParameters)key);
                    // Passing format code 1 is how the deterministic-nonce request reaches the
                    // managed DSA signer.
                    if (deterministicNonce)
                    {
                        dsa.SetSignatureFormat(1);
                    }
                    return dsa.CreateSignatureWithHashName(digest, hashName);
                }
            }
            if (key is AsnKeyBuilder)
            {
                AsnKeyBuilder ecKey = (AsnKeyBuilder)key;
                AsymmetricAlgorithm algorithm;
                // Edwards keys ask the provider for "EdDSA" and others for "ECDSA", but from here
                // on both take the same digest-signing calls.
                if (ecKey.IsEdwards())
                {
                    algorithm = CreateAsymmetricAlgorithm("EdDSA");
                }
                else
                {
                    algorithm = CreateAsymmetricAlgorithm("ECDSA");
                }
                // The CNG class enables the option with SetMode(1), the managed class with
                // SetSignatureFormat(1).
                if (algorithm is CngECDsa)
                {
                    CngECDsa cng = (CngECDsa)algorithm;
                    cng.ImportKeyParameters(ecKey);
                    if (deterministicNonce)
                    {
                        cng.SetMode(1);
                    }
                    return cng.SignHashCore(digest);
                }
                else
                {
                    CipherCore ec = (CipherCore)algorithm;
                    ec.ImportParameters(ecKey);
                    if (deterministicNonce)
                    {
                        ec.SetSignatureFormat(1);
                    }
                    return ec.SignHash(digest);
                }
            }
            // Reached for any key of another type. A null key throws NullReferenceException here
            // from key.ToString().
            throw new CryptographicException("Cannot use \"" + key.ToString() +
                "\" algorithm for data signing.");
        }

        public static bool VerifyData(object key, byte[] signature, byte[] data, string hashName)
        {
            return VerifyDataInternal(key, signature, data, hashName, false);
        }

        /// <summary>
        /// An EdDSA key used with a hash name that passes TextUtilities.IsNullOrEmptyString signs or verifies the
        /// whole message. Every other case hashes the data first and verifies the digest.
        /// Cryptographic failures come back as false.
        /// </summary>
        public static bool VerifyDataInternal(object key, byte[] signature, byte[] data, string hashName, bool usePss)
        {
            try
            {
                if (key is AsnKeyBuilder)
                {
                    AsnKeyBuilder ecKey = (AsnKeyBuilder)key;
                    if (ecKey.IsEdwards() && TextUtilities.IsNullOrEmptyString(hashName))
                    {
                        AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm("EdDSA");
                        if (algorithm is CngECDsa)
                        {
                            throw new CacheFormatException("EdDSA is not available in CNG.");
                        }
                        CipherCore ec = (CipherCore)algorithm;
                        ec.ImportParameters(ecKey);
                        return ec.VerifyData(data, signature);
                    }
                }

                // An empty hash name with a non-Edwards key still reaches CreateHashAlgorithm,
                // where the provider decides what happens.
                HashAlgorithm hash = CreateHashAlgorithm(hashName);
                byte[] digest = hash.ComputeHash(data);
                return VerifySignatureWithOptions(key, signature, digest, hashName, usePss, hashName, -1);
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        public static bool VerifySignature(object key, byte[] signature, byte[] digest, string hashName)
        {
            return VerifySignatureCore(key, signature, digest, hashName, false, hashName, -1, true);
        }

        public static bool VerifySignatureWithOptions(object key, byte[] signature, byte[] digest, string hashName,
            bool usePss, string mgfHashName, int saltLength)
        {
            return VerifySignatureCore(key, signature, digest, hashName, usePss, mgfHashName, saltLength, true);
        }

        /// <summary>
        /// Uses the same dispatch order as SignDigestCore, except that any key that is neither
        /// RSAParameters nor AsnKeyBuilder goes to the DSA path and is cast to DSAParameters. A key
        /// of any other type raises InvalidCastException there, which the catch below does not turn
        /// into false.
        /// </summary>
        public static bool VerifySignatureCore(object key, byte[] signature, byte[] digest, string hashName,
            bool usePss, string mgfHashName, int saltLength, bool includeHashName)
        {
            try
            {
                if (key is RSAParameters)
                {
                    AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm("RSA");
                    if (algorithm is RSACryptoServiceProvider)
                    {
                        RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)algorithm;
                        RSAParameters parameters = (RSAParameters)key;
                        NormalizeRsaParameters(ref parameters);
                        rsa.ImportParameters(parameters);
                        // CryptoServiceProvider expects the signature to be exactly as wide as the
                        // modulus: with a 256-byte modulus, a 255-byte signature gets one leading
                        // zero and a 257-byte one loses its first byte.
                        byte[] resized = ResizeKeyBytes(parameters.Modulus.Length, signature);
                        return rsa.VerifyHash(digest, hashName, resized);
                    }
                    else
                    {
                        RsaManaged rsa = (RsaManaged)algorithm;
                        rsa.ImportParameters((RSAParameters)key);
                        return rsa.VerifyByNameCore(digest, hashName, signature, usePss, mgfHashName, saltLength, includeHashName);
                    }
                }
                // The provider name is chosen the same way as in SignDigestCore; on the CNG path,
                // signature must be in the format VerifyHashCore accepts.
                if (key is AsnKeyBuilder)
                {
                    AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm(((AsnKeyBuilder)key).IsEdwards() ? "EdDSA" : "ECDSA");
                    if (algorithm is CngECDsa)
                    {
                        CngECDsa cng = (CngECDsa)algorithm;
                        cng.ImportKeyParameters((AsnKeyBuilder)key);
                        return cng.VerifyHashCore(digest, signature);
                    }
                    else
                    {
                        CipherCore ec = (CipherCore)algorithm;
                        ec.ImportParameters((AsnKeyBuilder)key);
                        return ec.VerifyHash(digest, signature);
                    }
                }
                // The DSA fallback also runs for a DSAParameters key when the provider returns
                // something other than the two DSA classes, which then fails at the DsaAlgorithm
                // cast.
                AsymmetricAlgorithm dsaAlgorithm = CreateAsymmetricAlgorithm("DSA");
                if (dsaAlgorithm is DSACryptoServiceProvider)
                {
                    DSACryptoServiceProvider dsa = (DSACryptoServiceProvider)dsaAlgorithm;
                    DSAParameters parameters = (DSAParameters)key;
                    NormalizeDsaParameters(ref parameters);
                    dsa.ImportParameters(parameters);
                    // The signature is resized to two Q-widths, r followed by s; a 20-byte Q gives
                    // a 40-byte signature.
                    byte[] resized = ResizeKeyBytes(parameters.Q.Length * 2, signature);
                    return dsa.VerifyHash(digest, hashName, resized);
                }
                else
                {
                    DsaAlgorithm dsa = (DsaAlgorithm)dsaAlgorithm;
                    dsa.ImportParameters((DSAParameters)key);
                    return dsa.VerifySignatureWithHashName(digest, hashName, signature);
                }
            }
            catch (CryptographicException)
            {
                // Only CryptographicException becomes false; other exceptions thrown inside the
                // try still reach the caller.
                return false;
            }
        }

        public static byte[] EncryptPublicKey(object key, byte[] data, bool useOaep)
        {
            return EncryptPublicKeyCore(key, data, useOaep, null, null, null);
        }

        /// <summary>
        /// Only RSAParameters keys encrypt. On the CryptoServiceProvider path, label, options and
        /// hashName are not used and only useOaep picks the padding.
        /// </summary>
        public static byte[] EncryptPublicKeyCore(object key, byte[] data, bool useOaep, byte[] label, object options, string hashName)
        {
            string algorithmName = "UNKNOWN";
            if (key is RSAParameters)
            {
                algorithmName = "RSA";
                AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm(algorithmName);
                if (algorithm is RSACryptoServiceProvider)
                {
                    RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)algorithm;
                    RSAParameters parameters = (RSAParameters)key;
                    NormalizeRsaParameters(ref parameters);
                    rsa.ImportParameters(parameters);
                    return rsa.Encrypt(data, useOaep);
                }
                else
                {
                    RsaManaged rsa = (RsaManaged)algorithm;
                    rsa.ImportParameters((RSAParameters)key);
                    return rsa.EncryptOaepOrPkcs1(data, useOaep, label, options, hashName);
                }
            }
            else if (key is DSAParameters)
            {
                algorithmName = "DSA";
            }
            // DSAParameters keys and keys of any other type end here, with "DSA" or "UNKNOWN" in
            // the message.
            throw new CryptographicException("Algorithm \"" + algorithmName +
                "\" cannot be used to for public-key data encryption.");
        }

        public static byte[] DecryptPublicKey(object key, byte[] data, bool useOaep)
        {
            return DecryptPublicKeyCore(key, data, useOaep, null, null, null);
        }

        /// <summary>
        /// Mirrors EncryptPublicKeyCore with Decrypt calls, so the same key-type and padding rules
        /// apply.
        /// </summary>
        public static byte[] DecryptPublicKeyCore(object key, byte[] data, bool useOaep, byte[] label, object options, string hashName)
        {
            string algorithmName = "UNKNOWN";
            if (key is RSAParameters)
            {
                algorithmName = "RSA";
                AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm(algorithmName);
                if (algorithm is RSACryptoServiceProvider)
                {
                    RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)algorithm;
                    RSAParameters parameters = (RSAParameters)key;
                    NormalizeRsaParameters(ref parameters);
                    rsa.ImportParameters(parameters);
                    return rsa.Decrypt(data, useOaep);
                }
                else
                {
                    RsaManaged rsa = (RsaManaged)algorithm;
                    rsa.ImportParameters((RSAParameters)key);
                    return rsa.DecryptOaepOrPkcs1(data, useOaep, label, options, hashName);
                }
            }
            else if (key is DSAParameters)
            {
                algorithmName = "DSA";
            }
            throw new CryptographicException("Algorithm \"" + algorithmName +
                "\" cannot be used to for public-key data decryption.");
        }

        /// <summary>
        /// keyLength is in bytes. The FIPS path gets it unchanged, while the managed deriver takes
        /// bits, so 32 becomes 256.
        /// </summary>
        public static byte[] DerivePbkdf2Key(int iterations, string hashName, byte[] password, byte[] salt, int keyLength)
        {
            if (CryptoProvider.IsFipsCompliant())
            {
                return DeriveFipsPbkdf2Key(iterations, hashName, password, salt, keyLength);
            }
            else
            {
                Pbkdf2KeyDeriver generator = new Pbkdf2KeyDeriver();
                generator.SetAlgorithmName(hashName);
                // The deriver is given its settings one by one before ComputeKey is called.
                generator.SetDerivedKeyLength(keyLength * 8);
                generator.SetPassword(password);
                generator.SetIterationCount(iterations);
                generator.SetSalt(salt);
                return generator.ComputeKey();
            }
        }

        private static byte[] DeriveFipsPbkdf2Key(int iterations, string hashName, byte[] password, byte[] salt, int keyLength)
        {
            // 16 bytes is the lower bound enforced in FIPS mode; a 15-byte salt throws before any
            // derivation.
            if (salt.Length < 16)
            {
                // Per NIST SP800-132 section 5.4, salt must be at least 128 bits.
                throw new CryptographicException("Salt too short. FIPS mode requires that salt must be at least 16 bytes (128 bits), but the salt is only " + salt.Length + " bytes.");
            }
            // Off Windows, FIPS mode has no PBKDF2 path and always throws.
            if (ConfigurableProvider.IsWindows())
            {
                return FipsPbkdf2.DeriveKeyPbkdf2(iterations, hashName, password, salt, keyLength);
            }
            else
            {
                throw new CryptographicException("FIPS compliant PBKDF2 is supported for Windows only.");
            }
        }

        /// <summary>
        /// Hashes three consecutive blocks with the selected algorithm.
        /// </summary>
        /// <param name="algorithmId">Algorithm index. Index 0 = SHA-1, 1 = SHA-256, 2 = SHA-384, 3 = SHA-512, 4 = MD2, 5 = MD4, 6 = MD5, 7-11 = HMAC.</param>
        /// <param name="first">First block</param>
        /// <param name="second">Second block</param>
        /// <param name="last">Final block</param>
        /// <param name="key">Key (only when algorithm is HMAC)</param>
        /// <returns>Byte array of output hash</returns>
        public static byte[] ComputeHashByAlgorithmId(int algorithmId, byte[] first, byte[] second, byte[] last, byte[] key)
        {
            HashAlgorithm hash;
            switch (algorithmId)
            {
                case 0:
                    hash = CreateHashAlgorithm("SHA1");
                    break;
                case 7:
                    hash = CreateKeyedHashAlgorithm("HMACSHA1");
                    break;
                case 1:
                    hash = CreateHashAlgorithm("SHA256");
                    break;
                case 8:
                    hash = CreateKeyedHashAlgorithm("HMACSHA256");
                    break;
                case 2:
                    hash = CreateHashAlgorithm("SHA384");
                    break;
                case 9:
                    hash = CreateKeyedHashAlgorithm("HMACSHA384");
                    break;
                case 3:
                    hash = CreateHashAlgorithm("SHA512");
                    break;
                case 10:
                    hash = CreateKeyedHashAlgorithm("HMACSHA512");
                    break;
                case 4:
                    hash = CreateHashAlgorithm("MD2");
                    break;
                case 5:
                    hash = CreateHashAlgorithm("MD4");
                    break;
                case 6:
                    hash = CreateHashAlgorithm("MD5");
                    break;
                case 11:
                    hash = CreateKeyedHashAlgorithm("HMACMD5");
                    break;
                default:
                    hash = CreateHashAlgorithm("SHA1");
                    break;
            }
            // Only ids 7 to 11 create keyed hashes, so the key is set only for them; for other ids
            // the key argument is ignored. Unknown ids, including negative ones, fall back to
            // SHA-1.
            if (algorithmId >= 7 && algorithmId <= 11)
            {
                // HMAC
                ((KeyedHashAlgorithm)hash).Key = key;
            }
            // Each TransformBlock writes its input back over the same array, so the input arrays
            // end up with the same contents and no separate output buffer is needed.
            hash.TransformBlock(first, 0, first.Length, first, 0);
            hash.TransformBlock(second, 0, second.Length, second, 0);
            // The last block must go through TransformFinalBlock before GetHashValue reads Hash.
            hash.TransformFinalBlock(last, 0, last.Length);
            return GetHashValue(hash);
        }

        /// <summary>
        /// Rejects a null private key and mismatched curve ids before deriving. A null publicKey
        /// throws NullReferenceException at the CurveId comparison.
        /// </summary>
        public static byte[] ComputeEcdhSharedSecret(AsnKeyBuilder privateKey, AsnKeyBuilder publicKey)
        {
            if (privateKey == null)
            {
                throw new CryptographicException("Private key is missing. Should not happen.");
            }
            if (privateKey.CurveId != publicKey.CurveId)
            {
                throw new CryptographicException("Not on the same curve. Should not happen.");
            }
            // This branch follows ConfigurableProvider.UseFipsCompliance, not
            // CryptoProvider.IsFipsCompliant() as used elsewhere in this class.
            if (ConfigurableProvider.UseFipsCompliance)
            {
                CngECDsa cng = new CngECDsa();
                cng.ImportKeyParameters(privateKey);
                return cng.DeriveKey(publicKey, 99, null, null, null);
            }
            else
            {
                return CipherCore.ComputeSharedSecret(privateKey.GetPrivateScalar(), publicKey, false);
            }
        }

        /// <summary>
        /// Creates an "ecdh" algorithm, sets its curve from keySize, and returns its key exported
        /// with includePrivate true. The returned type differs by branch, like ExportAsymmetricKey.
        /// </summary>
        public static object ExportEcdhPublicKey(int keySize)
        {
            AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm("ecdh");
            if (algorithm is CngECDsa)
            {
                CngECDsa cng = (CngECDsa)algorithm;
                cng.SetCurve(keySize);
                return cng.CreateKeyCopy(true);
            }
            else
            {
                CipherCore ec = (CipherCore)algorithm;
                ec.SetCurveSize(keySize);
                return ec.ExportKey(true);
            }
        }

        /// <summary>
        /// Drops at most one leading zero byte from ToByteArray's output.
        /// </summary>
        public static byte[] GetBigNumberBytesTrimmed(BigIntegerValue value)
        {
            return TrimLeadingZeroByte(value.ToByteArray());
        }

        /// <summary>
        /// Removes only the first byte, and only when it is zero: {0x00, 0x00, 0x05} becomes {0x00,
        /// 0x05}. An empty array throws IndexOutOfRangeException.
        /// </summary>
        public static byte[] TrimLeadingZeroByte(byte[] data)
        {
            if (data[0] == 0)
            {
                byte[] trimmed = new byte[data.Length - 1];
                Array.Copy(data, 1, trimmed, 0, trimmed.Length);
                data = trimmed;
            }
            return data;
        }

        public static byte[] GetBigNumberBytesPadded(BigIntegerValue value)
        {
            return PadLeadingZeroByte(value.ToByteArray());
        }

        /// <summary>
        /// Prepends one zero when the first byte has its high bit set: {0x80, 0x01} becomes {0x00,
        /// 0x80, 0x01}, so the value reads as non-negative in signed big-endian form. An empty
        /// array throws.
        /// </summary>
        public static byte[] PadLeadingZeroByte(byte[] data)
        {
            if (data[0] > 0x7F)
            {
                byte[] padded = new byte[data.Length + 1];
                Array.Copy(data, 0, padded, 1, data.Length);
                padded[0] = 0x00;
                data = padded;
            }
            return data;
        }

        /// <summary>
        /// Ensures DSA key parameters are the correct size. FIPS 186-4 section 4.2.
        /// </summary>
        public static void NormalizeDsaParameters(ref DSAParameters parameters)
        {
            // Worked numbers: a 129-byte P (1032 bits) gives (1032+8)/64*64 = 1024, and a 127-byte
            // P (1016 bits) also gives 1024. Adding 8 before the integer division lets one extra
            // or one missing byte land on the same 64-bit multiple.
            int pBits = parameters.P.Length * 8;
            // Calculate the correct length, then round down to the nearest 64 bits if needed.
            pBits = ((pBits + 8) / 64) * 64;
            // Assume Y has same length as P.
            parameters.Y = ResizeKeyBytes(pBits / 8, parameters.Y);
            // Assume G has same length as P.
            parameters.G = ResizeKeyBytes(pBits / 8, parameters.G);
            parameters.P = ResizeKeyBytes(pBits / 8, parameters.P);
            // Q's width is taken from the normalized P size. Below 2048 bits it is 160 bits; from
            // 3072 bits up it is 256 bits.
            int qBits;
            if (pBits < 2048)
            {
                qBits = 160;
            }
            else if (pBits < 3072)
            {
                // Between 2048 and 3072 bits, a Q of 31 to 33 bytes is taken as 256 bits, so a
                // 32-byte Q with a stray leading zero or a missing top byte still normalizes to
                // 32. Any other length is treated as 224 bits.
                if (parameters.Q.Length <= 33 && parameters.Q.Length >= 31)
                {
                    qBits = 256;
                }
                else
                {
                    qBits = 224;
                }
            }
            else
            {
                qBits = 256;
            }
            parameters.Q = ResizeKeyBytes(qBits / 8, parameters.Q);
            // Assume X has same length as Q.
            parameters.X = ResizeKeyBytes(qBits / 8, parameters.X);
        }

        /// <summary>
        /// Ensures RSA key parameters are the correct size.
        /// </summary>
        public static void NormalizeRsaParameters(ref RSAParameters parameters)
        {
            // A null modulus means there is nothing to size against, so the parameters are
            // returned untouched.
            if (parameters.Modulus == null)
            {
                return;
            }
            // The bit size comes from CryptoProvider2.GetRsaKeySizeBits, not from the raw Modulus
            // length.
            int bits = CryptoProvider2.GetRsaKeySizeBits(parameters);
            parameters.Modulus = ResizeKeyBytes(bits / 8, parameters.Modulus);
            parameters.D = ResizeKeyBytes(bits / 8, parameters.D);
            // The CRT components are half the modulus width: a 2048-bit key gives 256 bytes for
            // Modulus and D and 128 bytes for P, Q, DP, DQ and InverseQ. Components that are null
            // stay null.
            parameters.P = ResizeKeyBytes(bits / 16, parameters.P);
            parameters.Q = ResizeKeyBytes(bits / 16, parameters.Q);
            parameters.DQ = ResizeKeyBytes(bits / 16, parameters.DQ);
            parameters.InverseQ = ResizeKeyBytes(bits / 16, parameters.InverseQ);
            parameters.DP = ResizeKeyBytes(bits / 16, parameters.DP);
        }

        /// <summary>
        /// Makes data exactly length bytes by working at the front: a shorter array is left-padded
        /// with zeros and a longer one loses its leading bytes. A null array gives null, and an
        /// array already at the right size is returned as the same instance, not copied.
        /// </summary>
        public static byte[] ResizeKeyBytes(int length, byte[] data)
        {
            if (data == null)
            {
                return null;
            }
            int difference = length - data.Length;
            if (difference != 0)
            {
                byte[] resized = new byte[data.Length + difference];
                if (difference > 0)
                {
                    // Padding, for example length 4 with {1,2}, gives {0,0,1,2}.
                    Array.Copy(data, 0, resized, difference, data.Length);
                }
                else
                {
                    // Truncating, for example length 4 with {0,1,2,3,4}, drops the first byte and
                    // gives {1,2,3,4}.
                    Array.Copy(data, -difference, resized, 0, resized.Length);
                }
                return resized;
            }
            else
            {
                return data;
            }
        }

        public static int GetKeySizeMin(KeySizes keySizes)
        {
            return keySizes.MinSize;
        }

        public static int GetKeySizeMax(KeySizes keySizes)
        {
            return keySizes.MaxSize;
        }

        public static int GetKeySizeStep(KeySizes keySizes)
        {
            return keySizes.SkipSize;
        }

        /// <summary>
        /// Accepts keySize when it falls in any range and lands on that range's step. With min 512,
        /// max 1024 and step 64, 768 passes (256 % 64 = 0) and 800 fails. An empty array always
        /// gives false.
        /// </summary>
        public static bool IsValidKeySize(KeySizes[] legalSizes, int keySize)
        {
            for (int i = 0; i < legalSizes.Length; ++i)
            {
                KeySizes keySizes = legalSizes[i];
                if (keySize >= GetKeySizeMin(keySizes) && keySize <= GetKeySizeMax(keySizes))
                {
                    int delta = keySize - GetKeySizeMin(keySizes);
                    // A range whose step is 0 allows only its minimum.
                    if (GetKeySizeStep(keySizes) == 0 ? delta == 0 : delta % GetKeySizeStep(keySizes) == 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Always throws. The message shows the smallest minimum and the largest maximum across all
        /// ranges, and the first non-zero step in array order. With an empty array, all three show
        /// as 0.
        /// </summary>
        public static void ThrowInvalidKeySize(KeySizes[] legalSizes)
        {
            int min = 0;
            int max = 0;
            int step = 0;
            for (int i = 0; i < legalSizes.Length; ++i)
            {
                KeySizes keySizes = legalSizes[i];
                if (min == 0 || GetKeySizeMin(keySizes) < min)
                {
                    min = GetKeySizeMin(keySizes);
                }
                if (max == 0 || GetKeySizeMax(keySizes) > max)
                {
                    max = GetKeySizeMax(keySizes);
                }
                // Once a non-zero step is found it is kept, even if later ranges use a different
                // step.
                if (step == 0)
                {
                    step = GetKeySizeStep(keySizes);
                }
            }
            throw new CryptographicException("Invalid key size: must be a multiple of " +
                step + " bits between " + min + " and " + max + ".");
        }

        /// <summary>
        /// Streams input through the transform, always holding back the last block or partial block
        /// in tail. That way the final bytes go through TransformFinalBlock and everything before
        /// them through TransformBlock. Returns the total number of bytes written to output.
        /// </summary>
        public static int CopyTransformStream(ICryptoTransform transform, Stream input, Stream output)
        {
            int blockSize = GetInputBlockSize(transform);
            // Reads up to 1000 input blocks at a time.
            byte[] buffer = new byte[blockSize * 1000];
            byte[] tail = new byte[blockSize];
            bool hasTail = false;
            int read = 0;
            int offset = 0;
            int total = 0;
            int written = 0;
            int tailLength = tail.Length;
            while ((read = input.Read(buffer, offset, buffer.Length - offset)) > 0)
            {
                int available = offset + read;
                offset = 0;
                // A tail left from the previous read is first filled to a whole block from the
                // front of the new data, then transformed on its own before the rest of the
                // buffer.
                if (hasTail)
                {
                    if (tailLength < blockSize)
                    {
                        int take = Math.Min(available, blockSize - tailLength);
                        Array.Copy(buffer, 0, tail, tailLength, take);
                        available -= take;
                        tailLength += take;
                        // When the new data only partly fills the tail, nothing is transformed yet
                        // and the next read starts at the buffer front.
                        if (available == 0)
                        {
                            continue;
                        }
                        offset = take;
                    }
                    written = transform.TransformBlock(tail, 0, tailLength, tail, 0);
                    output.Write(tail, 0, written);
                    total += written;
                    hasTail = false;
                }
                // With block size 16 and 40 bytes available, 8 bytes are held back and 32 are
                // transformed. A later read of 10 bytes fills the tail with 8 of them, transforms
                // those 16, and holds back the remaining 2 for the final block.
                tailLength = available % blockSize;
                if (tailLength == 0)
                {
                    // When the data is an exact multiple of the block size, one whole block is
                    // still held back so TransformFinalBlock always has the real last block.
                    tailLength = Math.Min(available, tail.Length);
                }
                Array.Copy(buffer, offset + available - tailLength, tail, 0, tailLength);
                available -= tailLength;
                hasTail = true;
                // Output is written over the start of the same buffer; the input bytes there have
                // already been consumed by this call.
                written = transform.TransformBlock(buffer, offset, available, buffer, 0);
                output.Write(buffer, 0, written);
                total += written;
                // The transform consumes all input it is given, even when it writes fewer bytes,
                // so the next read starts at the front of the buffer.
                offset = 0;
            }
            // tail holds data only when at least one read returned bytes; an empty input stream
            // writes nothing and returns 0.
            if (hasTail)
            {
                byte[] last = transform.TransformFinalBlock(tail, 0, tailLength);
                output.Write(last, 0, last.Length);
                total += last.Length;
            }
            return total;
        }

        /// <summary>
        /// Looks in [lower, upper] for a value congruent to numerator modulo divisor that passes
        /// _cc(20), and returns null if none does. When numerator and divisor share a factor other
        /// than one, that gcd itself is the only possible answer, and it is returned only if it
        /// lies within the range.
        /// </summary>
        private static BigIntegerValue SearchModularSolution(BigIntegerValue lower, BigIntegerValue upper, BigIntegerValue numerator, BigIntegerValue divisor)
        {
            BigIntegerValue quotient = numerator.Gcd(divisor);
            BigIntegerValue two = BigIntegerValue.ValueOf(2L);
            if (!quotient.Equals(BigIntegerValue.One))
            {
                if (lower.CompareTo(quotient) <= 0 && quotient.CompareTo(upper) <= 0)
                {
                    return quotient;
                }
                return null;
            }
            // An odd divisor is doubled and the search recurses with an adjusted numerator.
            // Because the doubled divisor is even, the recursion does not come back through this
            // branch.
            if (divisor.TestBit(0))
            {
                return SearchModularSolution(lower, upper, BigIntegerValue.One.Subtract(numerator).Multiply(divisor).Mod(two).Add(numerator), divisor.Multiply(two));
            }

            // Raises lower to a value congruent to numerator. With a non-negative Mod, lower 100,
            // numerator 3 and divisor 10 give (−97 mod 10) + 100 = 103.
            lower = numerator.Subtract(lower).Mod(divisor).Add(lower);
            // An empty range after the adjustment returns null without building a sieve.
            if (lower.CompareTo(upper) == 1)
            {
                return null;
            }
            // Candidates come from PrimeSieve over [lower, upper] with step divisor, in its own
            // order. The first one that passes _cc(20) is returned.
            PrimeSieve state = new PrimeSieve(lower, upper, divisor);
            lower = state.NextCandidate();
            while (lower != null)
            {
                if (lower._cc(20))
                {
                    return lower;
                }
                lower = state.NextCandidate();
            }
            return null;
        }

        /// <summary>
        /// Retries random windows until SearchModularSolution finds a value. The deterministic
        /// search from lower runs once, on the sixteenth attempt, and can return null there; other
        /// attempts keep looping. The Random instance is the only source of variation.
        /// </summary>
        public static BigIntegerValue GenerateCurveCandidate(BigIntegerValue lower, BigIntegerValue upper, BigIntegerValue numerator, BigIntegerValue divisor, Random random)
        {
            BigIntegerValue result;
            int attempts = 0;
            do
            {
                // attempts keeps counting past 16, so this branch runs at most once per call.
                if ((++attempts) == 16)
                {
                    BigIntegerValue start = lower;
                    result = SearchModularSolution(start, upper, numerator, divisor);
                    if (result != null)
                    {
                        // The found value is returned only if a second search starting from it
                        // finds nothing; otherwise the loop goes on to a random attempt.
                        BigIntegerValue second = SearchModularSolution(result, upper, numerator, divisor);
                        if (second == null)
                        {
                            return result;
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
                BigIntegerValue range = upper.Subtract(lower);
                // Rejection sampling: values with range.BitLength() bits above range are
                // discarded, so the result is uniform over [0, range] and lower + result is
                // uniform over [lower, upper].
                do
                {
                    result = new BigIntegerValue(range.BitLength(), random);
                }
                while (result.CompareTo(range) > 0);
                result = result.Add(lower);
                // The window spans divisor times upper's bit length above the random start, capped
                // at upper. With a 256-bit upper and divisor 2, the window covers at most 512
                // above the start.
                BigIntegerValue limit = result.Add(divisor.Multiply(BigIntegerValue.ValueOf(upper.BitLength())));
                if (limit.CompareTo(upper) > 0)
                {
                    limit = upper;
                }
                result = SearchModularSolution(result, limit, numerator, divisor);
            }
            while (result == null);
            return result;
        }

        /// <summary>
        /// Reads a DER SEQUENCE of two INTEGERs into parts.RValue and parts.SValue. Any leading
        /// zero bytes are kept as encoded. Returns false for null, anything shorter than 6 bytes,
        /// or a wrong tag or length. parts.RValue may already be set when a later check fails.
        /// </summary>
        public static bool TryParseDerSignature(byte[] data, SignatureParts parts)
        {
            int length = (data == null) ? 0 : data.Length;
            if (length < 6)
            {
                return false;
            }
            int position = 0;
            int fieldLength;
            int sequenceLength = 0;
            if (data[position++] != 0x30)
            {
                return false;
            }
            // A length byte with 0x80 set means the low bits give how many length bytes follow; up
            // to four are accepted. 0x81 0x88, for example, gives 136.
            fieldLength = data[position++] & 0xFF;
            if ((fieldLength & 0x80) > 0)
            {
                fieldLength = fieldLength & ~0x80;
                if (fieldLength > 4)
                {
                    return false;
                }
                for (int j = 0; j < fieldLength; j++)
                {
                    if (position >= length)
                    {
                        return false;
                    }
                    sequenceLength = (sequenceLength << 8) | (data[position++] & 0xFF);
                }
            }
            else
            {
                sequenceLength = fieldLength;
            }
            // Only checks that the declared sequence fits in the array; trailing bytes after it
            // are not rejected.
            if (position + sequenceLength > length)
            {
                return false;
            }
            if (data[position++] != 0x02)
            {
                return false;
            }
            fieldLength = data[position++] & 0xFF;
            if (position + fieldLength > length)
            {
                return false;
            }
            // Each INTEGER length is read as one byte, with no long form.
            parts.RValue = new byte[fieldLength];
            Array.Copy(data, position, parts.RValue, 0, fieldLength);
            position += fieldLength;
            if (position >= length)
            {
                return false;
            }
            if (data[position++] != 0x02)
            {
                return false;
            }
            fieldLength = data[position++] & 0xFF;
            if (position + fieldLength > length)
            {
                return false;
            }
            parts.SValue = new byte[fieldLength];
            Array.Copy(data, position, parts.SValue, 0, fieldLength);
            return true;
        }

        /// <summary>
        /// Adjusts one big-endian integer for DER by at most one byte. A first byte of 0x80 or
        /// above gets a zero prepended when the array has more than one byte, and one redundant
        /// leading zero is removed when the array has more than two bytes. {0x00,0x00,0x05} becomes
        /// {0x00,0x05}.
        /// </summary>
        public static byte[] TrimSignedIntegerBytes(byte[] data)
        {
            byte[] result = data;
            int length = data.Length;
            // A single-byte array is never padded, even if that byte is 0x80 or above.
            bool needsPadding = (length > 1 && ((data[0] & 0xFF) >= 0x80));
            if (needsPadding)
            {
                result = new byte[length + 1];
                Array.Copy(data, 0, result, 1, length);
                return result;
            }
            bool hasExtraZero = (length > 2 && data[0] == 0 && ((data[1] & 0xFF) < 0x80));
            if (hasExtraZero)
            {
                result = new byte[length - 1];
                Array.Copy(data, 1, result, 0, result.Length);
            }
            return result;
        }

        /// <summary>
        /// Encodes two integers as a DER SEQUENCE of two INTEGERs, after adjusting each with
        /// TrimSignedIntegerBytes. Each INTEGER's length is written as one byte.
        /// </summary>
        public static byte[] EncodeDerSignature(byte[] first, byte[] second)
        {
            byte[] encoded;
            int position = 0;
            first = TrimSignedIntegerBytes(first);
            second = TrimSignedIntegerBytes(second);
            // The extra 4 covers the tag and length byte of each INTEGER: two 32-byte values give
            // 68 (0x44), which fits the short form, for 70 bytes in total.
            int contentLength = first.Length + second.Length + 4;
            // Use variable length if needed.
            if ((contentLength & 0x80) > 0)
            {
                // When contentLength has its 0x80 bit set, 0x81 introduces a one-byte length: two
                // 66-byte values give 136, so the encoding is 139 bytes long.
                encoded = new byte[contentLength + 3];
                encoded[position++] = 0x30;
                encoded[position++] = 0x81;
            }
            else
            {
                encoded = new byte[contentLength + 2];
                encoded[position++] = 0x30;
            }
            // Only the low byte of contentLength is written.
            encoded[position++] = (byte)(contentLength & 0xFF);
            encoded[position++] = 0x02;
            encoded[position++] = (byte)(first.Length & 0xFF);
            Array.Copy(first, 0, encoded, position, first.Length);
            position += first.Length;
            encoded[position++] = 0x02;
            encoded[position++] = (byte)(second.Length & 0xFF);
            Array.Copy(second, 0, encoded, position, second.Length);
            return encoded;
        }

        public static bool IsWeakDesKey(byte[] key)
        {
            return IsWeakDesKeyAt(key, 0);
        }

        /// <summary>
        /// Returns true when the 8 bytes starting at offset equal any of the 12 fixed rows exactly.
        /// The table is rebuilt on every call, and key needs at least offset + 8 bytes or the read
        /// throws IndexOutOfRangeException.
        /// </summary>
        public static bool IsWeakDesKeyAt(byte[] key, int offset)
        {
            byte[][] patterns = {
                                 new byte[] { 0x01, 0xfe, 0x01, 0xfe, 0x01, 0xfe, 0x01, 0xfe },
                                 new byte[] { 0xfe, 0x01, 0xfe, 0x01, 0xfe, 0x01, 0xfe, 0x01 },
                                 new byte[] { 0x1F, 0xE0, 0x1F, 0xE0, 0x0E, 0xF1, 0x0E, 0xF1 },
                                 new byte[] { 0xE0, 0x1F, 0xE0, 0x1F, 0xF1, 0x0E, 0xF1, 0x0E },
                                 new byte[] { 0x01, 0xE0, 0x01, 0xE0, 0x01, 0xF1, 0x01, 0xF1 },
                                 new byte[] { 0xE0, 0x01, 0xE0, 0x01, 0xF1, 0x01, 0xF1, 0x01 },
                                 new byte[] { 0x1F, 0xfe, 0x1F, 0xfe, 0x0E, 0xfe, 0x0E, 0xfe },
                                 new byte[] { 0xfe, 0x1F, 0xfe, 0x1F, 0xfe, 0x0E, 0xfe, 0x0E },
                                 new byte[] { 0x01, 0x1F, 0x01, 0x1F, 0x01, 0x0E, 0x01, 0x0E },
                                 new byte[] { 0x1F, 0x01, 0x1F, 0x01, 0x0E, 0x01, 0x0E, 0x01 },
                                 new byte[] { 0xE0, 0xfe, 0xE0, 0xfe, 0xF1, 0xfe, 0xF1, 0xfe },
                                 new byte[] { 0xfe, 0xE0, 0xfe, 0xE0, 0xfe, 0xF1, 0xfe, 0xF1 },
                             };
            for (int row = 0; row < patterns.Length; row++)
            {
                int column = 0;
                for (; column < 8; column++)
                {
                    // The row loop stops at the first differing byte; reaching column 8 means
                    // every byte matched.
                    if (patterns[row][column] != key[column + offset])
                    {
                        break;
                    }
                }
                if (column == 8)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsUniformByteKey(byte[] key)
        {
            return IsUniformByteKeyAt(key, 0);
        }

        /// <summary>
        /// Same exact 8-byte comparison as IsWeakDesKeyAt, against these 4 rows; the same offset +
        /// 8 length requirement applies.
        /// </summary>
        public static bool IsUniformByteKeyAt(byte[] key, int offset)
        {
            byte[][] patterns = {
                                 new byte[] { 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01 },
                                 new byte[] { 0xfe, 0xfe, 0xfe, 0xfe, 0xfe, 0xfe, 0xfe, 0xfe },
                                 new byte[] { 0x1F, 0x1F, 0x1F, 0x1F, 0x0E, 0x0E, 0x0E, 0x0E },
                                 new byte[] { 0xE0, 0xE0, 0xE0, 0xE0, 0xF1, 0xF1, 0xF1, 0xF1 },
            };
            for (int row = 0; row < patterns.Length; row++)
            {
                int column = 0;
                for (; column < 8; column++)
                {
                    if (patterns[row][column] != key[column + offset])
                    {
                        break;
                    }
                }
                if (column == 8)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
