using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace Certificates
{
    internal class CryptoCompat
    {
        #region Constants

        public const int ModeOne = 1;
        public const int ModeTwo = 2;
        public const int ModeThree = 3;
        public const int ModeFour = 4;

        public const int KindZero = 0;
        public const int KindOne = 1;
        public const int KindTwo = 2;
        public const int KindThree = 3;

        public const int FormatZero = 0;
        public const int FormatOne = 1;
        public const int FormatTwo = 2;
        public const int FormatThree = 3;
        public const int FormatFour = 4;

        public const int SlotZero = 0;
        public const int SlotOne = 1;
        public const int SlotTwo = 2;
        public const int SlotThree = 3;
        public const int SlotFour = 4;

        public const int SlotFive = 5;
        public const int ChoiceZero = 0;
        public const int ChoiceOne = 1;

        private const int DesKeyLength = 8;

        #endregion Constants

        #region Internal Methods

        /// <summary>
        /// Right bit-shifting.
        /// </summary>
        public static int UnsignedShiftInt(int value, int shift)
        {
            return (int)((uint)value >> shift);
        }

        /// <summary>
        /// Right bit-shifting.
        /// </summary>
        public static long UnsignedShiftLong(long value, int shift)
        {
            return (long)((ulong)value >> shift);
        }

        /// <summary>
        /// Set encryption mode.
        /// </summary>
        public static void SetSymmetricMode(SymmetricAlgorithm algorithm, CipherMode mode)
        {
            algorithm.Mode = mode;
        }

        /// <summary>
        /// Get encryption mode.
        /// </summary>
        public static CipherMode GetSymmetricMode(SymmetricAlgorithm algorithm)
        {
            return algorithm.Mode;
        }

        /// <summary>
        /// Set the padding mode used by the symmetric algorithm.
        /// </summary>
        public static void SetSymmetricPadding(SymmetricAlgorithm algorithm, PaddingMode padding)
        {
            algorithm.Padding = padding;
        }

        /// <summary>
        /// Get the padding mode used by the symmetric algorithm.
        /// </summary>
        public static PaddingMode GetSymmetricPadding(SymmetricAlgorithm algorithm)
        {
            return algorithm.Padding;
        }

        /// <summary>
        /// Set initialization vector.
        /// </summary>
        public static void SetSymmetricIV(SymmetricAlgorithm algorithm, byte[] iv)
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

        /// <summary>
        /// Get initialization vector.
        /// </summary>
        public static byte[] GetSymmetricIV(SymmetricAlgorithm algorithm)
        {
            return algorithm.IV;
        }

        /// <summary>
        /// Set encryption key.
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

        /// <summary>
        /// Get encryption key.
        /// </summary>
        public static byte[] GetSymmetricKey(SymmetricAlgorithm algorithm)
        {
            return algorithm.Key;
        }

        /// <summary>
        /// Set cipher key size.
        /// </summary>
        public static void SetSymmetricKeySize(SymmetricAlgorithm algorithm, int keySize)
        {
            algorithm.KeySize = keySize;
        }

        /// <summary>
        /// Get cipher key size.
        /// </summary>
        public static int GetSymmetricKeySize(SymmetricAlgorithm algorithm)
        {
            return algorithm.KeySize;
        }

        /// <summary>
        /// Get block size of this cipher in bits.
        /// </summary>
        public static int GetBlockSize(SymmetricAlgorithm algorithm)
        {
            return algorithm.BlockSize;
        }

        /// <summary>
        /// Get feedback size of this cipher in bits.
        /// </summary>
        public static int GetFeedbackSize(SymmetricAlgorithm algorithm)
        {
            return algorithm.FeedbackSize;
        }

        /// <summary>
        /// Initialize cipher with desired 'key size', instead of 'modulus size'.
        /// </summary>
        public static void SetAsymmetricKeySize(ref AsymmetricAlgorithm algorithm, int keySize)
        {
            if (algorithm is RSACryptoServiceProvider)
            {
                algorithm = new RSACryptoServiceProvider(keySize);
            }
            else if (algorithm is DSACryptoServiceProvider)
            {
                algorithm = new DSACryptoServiceProvider(keySize);
            }
            else
            {
                algorithm.KeySize = keySize;
            }
        }

        /// <summary>
        /// Get key size.
        /// </summary>
        public static int GetAsymmetricKeySize(AsymmetricAlgorithm algorithm)
        {
            return algorithm.KeySize;
        }

        /// <summary>
        /// Import cipher parameters.
        /// For RSA: KeyParams = RSAParameters;
        /// For DSA: KeyParams = DSAParameters;
        /// For ECC: KeyParams = EcPointUtil;
        /// </summary>
        public static void ImportAsymmetricParameters(AsymmetricAlgorithm algorithm, object parameters)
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
                ((CngECDsa)algorithm).ImportKeyParameters((EcPointUtil)parameters);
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
            else if (algorithm is CipherCore)
            {
                ((CipherCore)algorithm).ImportParameters((EcPointUtil)parameters);
            }
            else
            {
                throw new CryptographicException("Invalid asymmetric algorithm");
            }
        }

        /// <summary>
        /// Get defined cipher parameters.
        /// </summary>
        public static object ExportAsymmetricParameters(AsymmetricAlgorithm algorithm, bool includePrivate)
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

            throw new CryptographicException("Invalid asymmetric algorithm");
        }

        /// <summary>
        /// Get output size for cipher update OP in bytes.
        /// </summary>
        public static int GetOutputBlockSize(ICryptoTransform transform)
        {
            return transform.OutputBlockSize;
        }

        /// <summary>
        /// Get input size for cipher update OP in bytes.
        /// </summary>
        public static int GetInputBlockSize(ICryptoTransform transform)
        {
            return transform.InputBlockSize;
        }

        /// <summary>
        /// Get hash size of this algorithm in bits.
        /// </summary>
        public static int GetHashSize(HashAlgorithm hash)
        {
            return hash.HashSize;
        }

        /// <summary>
        /// Get the hash size, in bits, of standard algorithms.
        /// </summary>
        public static int GetHashBitLength(string name)
        {
            name = name.ToLower(CultureInfo.InvariantCulture);

            if (name.Equals("sha1"))
            {
                return 160;
            }
            if (name.Equals("sha256") || name.Equals("sha-256"))
            {
                return 256;
            }
            if (name.Equals("sha224") || name.Equals("sha-224"))
            {
                return 224;
            }
            if (name.Equals("sha384") || name.Equals("sha-384"))
            {
                return 384;
            }
            if (name.Equals("sha512") || name.Equals("sha-512"))
            {
                return 512;
            }
            if (name.Equals("sha512_224"))
            {
                return 224;
            }
            if (name.Equals("sha512_256"))
            {
                return 256;
            }
            if (name.Equals("md2") || name.Equals("md4") || name.Equals("md5"))
            {
                return 128;
            }
            if (name.Equals("ripemd160") || name.Equals("hmacripemd160"))
            {
                return 160;
            }
            if (name.Equals("md5sha1"))
            {
                return 288;
            }
            if (name.Equals("hmacmd5"))
            {
                return 128;
            }
            if (name.Equals("hmacsha1"))
            {
                return 160;
            }
            if (name.Equals("hmacsha256"))
            {
                return 256;
            }
            if (name.Equals("hmacsha384"))
            {
                return 384;
            }
            if (name.Equals("hmacsha512"))
            {
                return 512;
            }
            if (name.Equals("hmacsha224"))
            {
                return 224;
            }
            if (name.Equals("sha3_224"))
            {
                return 224;
            }
            if (name.Equals("sha3_256"))
            {
                return 256;
            }
            if (name.Equals("sha3_384"))
            {
                return 384;
            }
            if (name.Equals("sha3_512"))
            {
                return 512;
            }

            return -1;
        }

        /// <summary>
        /// Get a copy of the computed hash value.
        /// </summary>
        public static byte[] GetHashValue(HashAlgorithm hash)
        {
            return hash.Hash;
        }

        /// <summary>
        /// Set key.
        /// </summary>
        public static void SetKeyedHashKey(KeyedHashAlgorithm hash, byte[] key)
        {
            hash.Key = key;
        }

        /// <summary>
        /// Get key.
        /// </summary>
        public static byte[] GetKeyedHashKey(KeyedHashAlgorithm hash)
        {
            return hash.Key;
        }

        /// <summary>
        /// Initialize cipher with desired 'key size', instead of 'modulus size' or 'curve name'.
        /// </summary>
        public static void SetEcKeySize(AsymmetricAlgorithm algorithm, int keySize)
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
        /// Check equality ignoring case.
        /// </summary>
        public static bool EqualsIgnoreCase(string first, string second)
        {
            return string.Compare(first, second, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Get AES implementation type.
        /// </summary>
        public static Type GetAesCryptoServiceType()
        {
            return Type.GetType("System.Security.Cryptography.AesCryptoServiceProvider," +
                " System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
        }

        public static SymmetricAlgorithm CreateSymmetricAlgorithm(string name)
        {
            MatchCursor match = CipherNamePattern.Match(name);
            if (match.IsMatched())
            {
                return CryptoProvider.GetDefaultProvider().CreateSymmetricAlgorithm(match.GetGroupValue(1));
            }
            else
            {
                throw new CryptographicException(
                    "Symmetric algorithm \"" + name + "\" is not supported.");
            }
        }

        /// <summary>
        /// Create symmetric algorithm object (Symmetric Cipher) using the specified algorithm name and provider type.
        /// </summary>
        public static SymmetricAlgorithm CreateSymmetricAlgorithmWithProvider(string name, int providerType)
        {
            MatchCursor match = CipherNamePattern.Match(name);
            if (match.IsMatched())
            {
                return CryptoProvider.CreateProvider(providerType).CreateSymmetricAlgorithm(match.GetGroupValue(1));
            }
            else
            {
                throw new CryptographicException(
                    "Symmetric algorithm \"" + name + "\" is not supported.");
            }
        }

        public static ICryptoTransform CreateSymmetricTransform(
            string name,
            byte[] key,
            byte[] iv,
            CipherMode mode,
            PaddingMode padding,
            int feedbackSize,
            bool encrypt)
        {
            SymmetricAlgorithm algorithm = CreateSymmetricAlgorithm(name);
            SetSymmetricKey(algorithm, key);
            SetSymmetricIV(algorithm, iv);
            if (feedbackSize > 0)
            {
                algorithm.FeedbackSize = feedbackSize;
            }
            SetSymmetricMode(algorithm, mode);
            SetSymmetricPadding(algorithm, padding);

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
        /// Get a RNG instance.
        /// </summary>
        public static RandomNumberGenerator CreateRandomGenerator()
        {
            return CryptoProvider.GetDefaultProvider().CreateRandomNumberGenerator(ConfigurableProvider.RngAlgorithm == 2 ? "hash_drbg" : "RNG");
        }

        /// <summary>
        /// Get a RNG instance. If not possible return null.
        /// </summary>
        public static RandomNumberGenerator TryCreateRandomGenerator()
        {
            RandomNumberGenerator generator = null;
            try
            {
                generator = CreateRandomGenerator();
            }
            catch (CryptographicException)
            { /* ignore */ }
            return generator;
        }

        /// <summary>
        /// Get RNG.
        /// </summary>
        public static RandomSource CreateDefaultRandomGenerator(string name)
        {
            return new RandomSource();
        }

        /// <summary>
        /// Get named hash algorithm implementation.
        /// </summary>
        public static HashAlgorithm CreateHashAlgorithm(string name)
        {
            return CryptoProvider.GetDefaultProvider().CreateHashAlgorithm(name);
        }

        public static HashAlgorithm CreateHashAlgorithmWithProvider(string name, int providerType)
        {
            return CryptoProvider.CreateProvider(providerType).CreateHashAlgorithm(name);
        }

        public static HashAlgorithm CreateDefaultHashAlgorithm(string name)
        {
            return CryptoProvider.GetDefaultProvider().CreateTlsHashAlgorithm(name);
        }

        public static byte[] ComputeHashRange(string name, byte[] data, int offset, int count)
        {
            return CreateHashAlgorithm(name).ComputeHash(data, offset, count);
        }

        public static byte[] ComputeHash(string name, byte[] data)
        {
            return ComputeHashRange(name, data, 0, data.Length);
        }

        /// <summary>
        /// Get keyed hash algorithm.
        /// </summary>
        public static KeyedHashAlgorithm CreateKeyedHashAlgorithm(string name)
        {
            return CryptoProvider.GetDefaultProvider().CreateKeyedHashAlgorithm(name);
        }

        public static KeyedHashAlgorithm CreateKeyedHashForVariant(string name, bool useAlternate)
        {
            return CryptoProvider.CreateProvider(useAlternate ? 2 : 1).CreateKeyedHashAlgorithm(name);
        }

        public static byte[] ComputeKeyedHash(string name, byte[] key, byte[] data)
        {
            return ComputeKeyedHashRange(name, key, data, 0, data.Length);
        }

        public static byte[] ComputeKeyedHashRange(string name, byte[] key, byte[] data, int offset, int count)
        {
            KeyedHashAlgorithm hash = CreateKeyedHashAlgorithm(name);
            SetKeyedHashKey(hash, key);
            return hash.ComputeHash(data, offset, count);
        }

        public static AsymmetricAlgorithm CreateAsymmetricAlgorithm(string name)
        {
            return CryptoProvider.GetDefaultProvider().CreateAsymmetricAlgorithm(name);
        }

        public static AsymmetricAlgorithm CreateAsymmetricAlgorithmWithProvider(string name, int providerType)
        {
            return CryptoProvider.CreateProvider(providerType).CreateAsymmetricAlgorithm(name);
        }

        /// <summary>
        /// Get a secure random number array.
        /// </summary>
        public static byte[] GenerateRandomBytes(int count)
        {
            byte[] result = new byte[count];
            TryCreateRandomGenerator().GetBytes(result);
            return result;
        }

        public static byte[] GenerateRandomBytesFrom(RandomNumberGenerator generator, int count)
        {
            byte[] result = new byte[count];
            generator.GetBytes(result);
            return result;
        }

        public static void FillRandomBytes(byte[] buffer)
        {
            TryCreateRandomGenerator().GetBytes(buffer);
        }

        public static void FillRandomBytesFrom(RandomNumberGenerator generator, byte[] buffer)
        {
            generator.GetBytes(buffer);
        }

        public static void FillRandomBytesInternal(byte[] buffer, int offset, int count)
        {
            CopyNonZeroRandomBytes(TryCreateRandomGenerator(), buffer, offset, count);
        }

        /// <summary>
        /// Fill array with secure random numbers.
        /// Use specified RNG instance.
        /// </summary>
        public static void CopyNonZeroRandomBytes(RandomNumberGenerator generator, byte[] buffer, int offset, int count)
        {
            count = Math.Min(count, buffer.Length - offset);
            byte[] random = new byte[count];
            generator.GetNonZeroBytes(random);
            Array.Copy(random, 0, buffer, offset, count);
        }

        public static byte[] SignData(object key, byte[] data, string hashName)
        {
            return SignDataInternal(key, data, hashName, false);
        }

        public static byte[] SignDataInternal(object key, byte[] data, string hashName, bool usePss)
        {
            if (key is EcPointUtil)
            {
                EcPointUtil ecKey = (EcPointUtil)key;
                if (ecKey.IsEdwards() && ByteArrayHelper.IsEmptyOrNull(hashName))
                {
                    AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm("EdDSA");
                    if (algorithm is CngECDsa)
                    {
                        throw new CngException(
                                "EdDSA is not available in CNG.");
                    }
                    else
                    {
                        CipherCore managedEc = (CipherCore)algorithm;
                        managedEc.ImportParameters(ecKey);
                        return managedEc.SignDataDefault(data);
                    }
                }
            }
            byte[] hash = CreateHashAlgorithm(hashName).ComputeHash(data);
            return SignDigestWithOptions(key, hash, hashName, usePss);
        }

        public static byte[] SignDigest(object key, byte[] hash, string hashName)
        {
            return SignDigestWithOptions(key, hash, hashName, false);
        }

        public static byte[] SignDigestWithOptions(object key, byte[] hash, string hashName, bool usePss)
        {
            return SignDigestCore(key, hash, hashName, usePss, hashName, -1, false, true);
        }

        public static byte[] SignDigestFull(object key, byte[] hash, string hashName, bool usePss, string mgfHashName, int saltLength, bool deterministic)
        {
            return SignDigestCore(key, hash, hashName, usePss, mgfHashName, saltLength, deterministic, true);
        }

        public static byte[] SignDigestCore(object key, byte[] hash, string hashName, bool usePss, string mgfHashName, int saltLength, bool deterministic, bool withHashName)
        {
            if (key is RSAParameters)
            {
                AsymmetricAlgorithm rsaAlgorithm = CreateAsymmetricAlgorithm("RSA");
                if (rsaAlgorithm is RSACryptoServiceProvider)
                {
                    if (CryptoProvider.IsFipsCompliant()
                            && ((RSAParameters)key).Modulus.Length * 8 < 2048)
                    {
                        throw new CryptographicException(
                                "Could not generate signature: " +
                                "FIPS mode requires that the RSA modulus size " +
                                "for signature generation must be 2048 bits or more, " +
                                "but the size is only " +
                                ((((RSAParameters)key).Modulus.Length) * 8).ToString() +
                                " bits.");
                    }

                    RSACryptoServiceProvider rsaProvider = (RSACryptoServiceProvider)rsaAlgorithm;
                    RSAParameters rsaParameters = (RSAParameters)key;
                    NormalizeRsaParameters(ref rsaParameters);
                    rsaProvider.ImportParameters(rsaParameters);
                    return rsaProvider.SignHash(hash, hashName);
                }
                else
                {
                    RsaManaged managedRsa = (RsaManaged)rsaAlgorithm;
                    managedRsa.ImportParameters((RSAParameters)key);

                    if (withHashName)
                    {
                        return managedRsa.SignByNameWithPadding(hash, hashName, usePss, mgfHashName, saltLength);
                    }
                    else
                    {
                        return managedRsa.SignRawHash(hash, usePss, mgfHashName, saltLength);
                    }
                }
            }
            else if (key is DSAParameters)
            {
                AsymmetricAlgorithm dsaAlgorithm = CreateAsymmetricAlgorithm("DSA");
                if (dsaAlgorithm is DSACryptoServiceProvider)
                {
                    DSACryptoServiceProvider dsaProvider = (DSACryptoServiceProvider)dsaAlgorithm;
                    DSAParameters dsaParameters = (DSAParameters)key;
                    NormalizeDsaParameters(ref dsaParameters);
                    dsaProvider.ImportParameters(dsaParameters);
                    return dsaProvider.SignHash(hash, hashName);
                }
                else
                {
                    DsaAlgorithm managedDsa = (DsaAlgorithm)dsaAlgorithm;
                    managedDsa.ImportParameters((DSAParameters)key);

                    if (deterministic)
                    {
                        managedDsa.SetSignatureFormat(1);
                    }

                    return managedDsa.CreateSignatureWithHashName(hash, hashName);
                }
            }
            else if (key is EcPointUtil)
            {
                EcPointUtil ecKey = (EcPointUtil)key;
                AsymmetricAlgorithm ecAlgorithm;
                if (ecKey.IsEdwards())
                {
                    ecAlgorithm = CreateAsymmetricAlgorithm("EdDSA");
                }
                else
                {
                    ecAlgorithm = CreateAsymmetricAlgorithm("ECDSA");
                }

                if (ecAlgorithm is CngECDsa)
                {
                    CngECDsa cngEc = (CngECDsa)ecAlgorithm;
                    cngEc.ImportKeyParameters(ecKey);

                    if (deterministic)
                    {
                        cngEc.SetMode(1);
                    }

                    return cngEc.SignHashCore(hash);
                }
                else
                {
                    CipherCore managedEc = (CipherCore)ecAlgorithm;
                    managedEc.ImportParameters(ecKey);

                    if (deterministic)
                    {
                        managedEc.SetSignatureFormat(1);
                    }

                    return managedEc.SignHash(hash);
                }
            }
            throw new CryptographicException(
                    "Cannot use \"" + key.ToString() +
                            "\" algorithm for data signing.");
        }

        public static bool VerifyData(object key, byte[] signature, byte[] data, string hashName)
        {
            return VerifyDataInternal(key, signature, data, hashName, false);
        }

        public static bool VerifyDataInternal(object key, byte[] signature, byte[] data, string hashName, bool usePss)
        {
            try
            {
                if (key is EcPointUtil)
                {
                    EcPointUtil ecKey = (EcPointUtil)key;
                    if (ecKey.IsEdwards() && ByteArrayHelper.IsEmptyOrNull(hashName))
                    {
                        AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm("EdDSA");
                        if (algorithm is CngECDsa)
                        {
                            throw new CngException(
                                    "EdDSA is not available in CNG.");
                        }
                        else
                        {
                            CipherCore managedEc = (CipherCore)algorithm;
                            managedEc.ImportParameters(ecKey);
                            return managedEc.VerifyData(data, signature);
                        }
                    }
                }
                byte[] hash;
                hash = CreateHashAlgorithm(hashName).ComputeHash(data);
                return VerifyDigestWithOptions(key, signature, hash, hashName, usePss, hashName, -1);
            }
            catch (CryptographicException)
            { /* ignore */ }

            return false;
        }

        public static bool VerifyDigest(object key, byte[] signature, byte[] hash, string hashName)
        {
            return VerifyDigestCore(key, signature, hash, hashName, false, hashName, -1, true);
        }

        public static bool VerifyDigestWithOptions(object key, byte[] signature, byte[] hash, string hashName, bool usePss, string mgfHashName, int saltLength)
        {
            return VerifyDigestCore(key, signature, hash, hashName, usePss, mgfHashName, saltLength, true);
        }

        public static bool VerifyDigestCore(object key, byte[] signature, byte[] hash, string hashName, bool usePss, string mgfHashName, int saltLength, bool withHashName)
        {
            try
            {
                if (key is RSAParameters)
                {
                    AsymmetricAlgorithm rsaAlgorithm = CreateAsymmetricAlgorithm("RSA");
                    if (rsaAlgorithm is RSACryptoServiceProvider)
                    {
                        RSACryptoServiceProvider rsaProvider = (RSACryptoServiceProvider)rsaAlgorithm;
                        RSAParameters rsaParameters = (RSAParameters)key;
                        NormalizeRsaParameters(ref rsaParameters);
                        rsaProvider.ImportParameters(rsaParameters);

                        // Pad the signature to the modulus length.
                        byte[] paddedSignature = PadOrTrimBytes(rsaParameters.Modulus.Length, signature);
                        return rsaProvider.VerifyHash(hash, hashName, paddedSignature);
                    }
                    else
                    {
                        RsaManaged managedRsa = (RsaManaged)rsaAlgorithm;
                        managedRsa.ImportParameters((RSAParameters)key);
                        return managedRsa.VerifyByNameCore(hash, hashName, signature, usePss, mgfHashName, saltLength, withHashName);
                    }
                }
                else if (key is EcPointUtil)
                {
                    AsymmetricAlgorithm ecAlgorithm = CreateAsymmetricAlgorithm(((EcPointUtil)key).IsEdwards() ? "EdDSA" : "ECDSA");
                    if (ecAlgorithm is CngECDsa)
                    {
                        CngECDsa cngEc = (CngECDsa)ecAlgorithm;
                        cngEc.ImportKeyParameters((EcPointUtil)key);
                        return cngEc.VerifyHashCore(hash, signature);
                    }
                    else
                    {
                        CipherCore managedEc = (CipherCore)ecAlgorithm;
                        managedEc.ImportParameters((EcPointUtil)key);
                        return managedEc.VerifyHash(hash, signature);
                    }
                }
                else
                {
                    AsymmetricAlgorithm dsaAlgorithm = CreateAsymmetricAlgorithm("DSA");
                    if (dsaAlgorithm is DSACryptoServiceProvider)
                    {
                        DSACryptoServiceProvider dsaProvider = (DSACryptoServiceProvider)dsaAlgorithm;
                        DSAParameters dsaParameters = (DSAParameters)key;
                        NormalizeDsaParameters(ref dsaParameters);
                        dsaProvider.ImportParameters(dsaParameters);
                        byte[] paddedSignature = PadOrTrimBytes(dsaParameters.Q.Length * 2, signature);
                        return dsaProvider.VerifyHash(hash, hashName, paddedSignature);
                    }
                    else
                    {
                        DsaAlgorithm managedDsa = (DsaAlgorithm)dsaAlgorithm;
                        managedDsa.ImportParameters((DSAParameters)key);
                        return managedDsa.VerifySignatureWithHashName(hash, hashName, signature);
                    }
                }
            }
            catch (CryptographicException)
            { /* ignore */ }
            return false;
        }

        public static byte[] EncryptPublicKey(object key, byte[] data, bool useOaep)
        {
            return EncryptPublicKeyCore(key, data, useOaep, null, null, null);
        }

        public static byte[] EncryptPublicKeyCore(object key, byte[] data, bool useOaep, byte[] label, object options, string hashName)
        {
            string algorithmName = "UNKNOWN";
            if (key is RSAParameters)
            {
                algorithmName = "RSA";
                AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm(algorithmName);
                if (algorithm is RSACryptoServiceProvider)
                {
                    RSACryptoServiceProvider rsaProvider = (RSACryptoServiceProvider)algorithm;
                    RSAParameters rsaParameters = (RSAParameters)key;
                    NormalizeRsaParameters(ref rsaParameters);
                    rsaProvider.ImportParameters(rsaParameters);
                    return rsaProvider.Encrypt(data, useOaep);
                }
                else
                {
                    RsaManaged managedRsa = (RsaManaged)algorithm;
                    managedRsa.ImportParameters((RSAParameters)key);
                    return managedRsa.EncryptOaepOrPkcs1(data, useOaep, label, options, hashName);
                }
            }
            else if (key is DSAParameters)
            {
                algorithmName = "DSA";
            }
            throw new CryptographicException(
                    "Algorithm \"" + algorithmName + "\" cannot be used to "
                    + "for public-key data encryption.");
        }

        public static byte[] DecryptPublicKey(object key, byte[] data, bool useOaep)
        {
            return DecryptPublicKeyCore(key, data, useOaep, null, null, null);
        }

        public static byte[] DecryptPublicKeyCore(object key, byte[] data, bool useOaep, byte[] label, object options, string hashName)
        {
            string algorithmName = "UNKNOWN";
            if (key is RSAParameters)
            {
                algorithmName = "RSA";
                AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm(algorithmName);
                if (algorithm is RSACryptoServiceProvider)
                {
                    RSACryptoServiceProvider rsaProvider = (RSACryptoServiceProvider)algorithm;
                    RSAParameters rsaParameters = (RSAParameters)key;
                    NormalizeRsaParameters(ref rsaParameters);
                    rsaProvider.ImportParameters(rsaParameters);
                    return rsaProvider.Decrypt(data, useOaep);
                }
                else
                {
                    RsaManaged managedRsa = (RsaManaged)algorithm;
                    managedRsa.ImportParameters((RSAParameters)key);
                    return managedRsa.DecryptOaepOrPkcs1(data, useOaep, label, options, hashName);
                }
            }
            else if (key is DSAParameters)
            {
                algorithmName = "DSA";
            }
            throw new CryptographicException(
                    "Algorithm \"" + algorithmName + "\" cannot be used to "
                    + "for public-key data decryption.");
        }

        /// <summary>
        /// Derive the key based on the hash algorithm and salt.
        /// In FIPS mode, it will use the native FIPS compliant PBKDF2 method,
        /// otherwise it falls back on a managed implementation of PBKDF2.
        /// </summary>
        public static byte[] DeriveKeyPbkdf2(int iterations, string hashName, byte[] password, byte[] salt, int keyLength)
        {
            if (CryptoProvider.IsFipsCompliant())
            {
                return DeriveKeyFips(iterations, hashName, password, salt, keyLength);
            }
            else
            {
                // If FIPS is not used, we use the managed implementation.
                Pbkdf2KeyDeriver deriver = new Pbkdf2KeyDeriver();
                deriver.SetAlgorithmName(hashName);
                deriver.SetDerivedKeyLength(keyLength * 8);
                deriver.SetPassword(password);
                deriver.SetIterationCount(iterations);
                deriver.SetSalt(salt);
                return deriver.ComputeKey();
            }
        }

        /// <summary>
        /// Derive the key with the native FIPS compliant PBKDF2 method.
        /// </summary>
        private static byte[] DeriveKeyFips(int iterations, string hashName, byte[] password, byte[] salt, int keyLength)
        {
            if (salt.Length < 16)
            {
                throw new CryptographicException(
                        "Salt too short. FIPS mode requires that salt must be at least 16 bytes (128 bits), " +
                        "but the salt is only " + salt.Length.ToString() + " bytes.");
            }

            if (ConfigurableProvider.IsWindows())
            {
                return FipsPbkdf2.DeriveKeyPbkdf2(iterations, hashName, password, salt, keyLength);
            }
            else
            {
                throw new CryptographicException(
                        "FIPS compliant PBKDF2 is supported for Windows only.");
            }
        }

        /// <summary>
        /// Hash three inputs in sequence with the selected hash or keyed hash algorithm.
        /// </summary>
        public static byte[] DeriveKeyPkcs12(int hashType, byte[] first, byte[] second, byte[] third, byte[] hmacKey)
        {
            HashAlgorithm hash;
            switch (hashType)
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

            if ((hashType >= 7) && (hashType <= 11))
            {
                ((KeyedHashAlgorithm)hash).Key = hmacKey;
            }

            hash.TransformBlock(first, 0, first.Length, first, 0);
            hash.TransformBlock(second, 0, second.Length, second, 0);
            hash.TransformFinalBlock(third, 0, third.Length);
            return GetHashValue(hash);
        }

        public static byte[] DeriveEcdhSecret(EcPointUtil privateKey, EcPointUtil publicKey)
        {
            if (privateKey == null)
            {
                throw new CryptographicException(
                        "Private key is missing. Should not happen.");
            }

            if (privateKey.CurveId != publicKey.CurveId)
            {
                throw new CryptographicException(
                        "Not on the same curve. Should not happen.");
            }

            if (ConfigurableProvider.UseFipsCompliance)
            {
                CngECDsa cngEc = new CngECDsa();
                cngEc.ImportKeyParameters(privateKey);
                return cngEc.DeriveKey(publicKey, 99, null, null, null);
            }
            else
            {
                return CipherCore.ComputeSharedSecret(privateKey.GetPrivateScalar(), publicKey, false);
            }

        }

        public static object ExportEcdhPublicKey(int keySize)
        {
            AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm("ecdh");
            if (algorithm is CngECDsa)
            {
                CngECDsa cngEc = (CngECDsa)algorithm;
                cngEc.SetCurve(keySize);
                return cngEc.CreateKeyCopy(true);
            }
            else
            {
                CipherCore managedEc = (CipherCore)algorithm;
                managedEc.SetCurveSize(keySize);
                return managedEc.ExportKey(true);
            }
        }

        public static byte[] ToMinimalBytes(BigNumber value)
        {
            return StripLeadingZero(value.ToByteArray());
        }

        public static byte[] StripLeadingZero(byte[] data)
        {
            if (data[0] == 0)
            {
                byte[] result = new byte[data.Length - 1];
                Array.Copy(data, 1, result, 0, result.Length);
                data = result;
            }
            return data;
        }

        public static byte[] ToPositiveBytes(BigNumber value)
        {
            return AddLeadingZero(value.ToByteArray());
        }

        public static byte[] AddLeadingZero(byte[] data)
        {
            if (data[0] > 127)
            {
                byte[] result = new byte[data.Length + 1];
                Array.Copy(data, 0, result, 1, data.Length);
                result[0] = 0;
                data = result;
            }
            return data;
        }

        public static void NormalizeDsaParameters(ref DSAParameters parameters)
        {
            int keyBits = (((parameters.P.Length * 8 + 8) / 64) * 64);
            parameters.Y = PadOrTrimBytes(keyBits / 8, parameters.Y);
            parameters.G = PadOrTrimBytes(keyBits / 8, parameters.G);
            parameters.P = PadOrTrimBytes(keyBits / 8, parameters.P);

            int qBits;
            if (keyBits < 2048)
            {
                qBits = 160;
            }
            else
            {
                if (keyBits < 3072)
                {
                    if (parameters.Q.Length <= 33 &&
                            parameters.Q.Length >= 31)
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
            }

            parameters.Q = PadOrTrimBytes(qBits / 8, parameters.Q);
            parameters.X = PadOrTrimBytes(qBits / 8, parameters.X);
        }

        public static void NormalizeRsaParameters(ref RSAParameters parameters)
        {
            if (parameters.Modulus == null)
            {
                return;
            }

            int keyBits = CryptoProvider2.GetRsaKeySizeBits(parameters);
            parameters.Modulus = PadOrTrimBytes(keyBits / 8, parameters.Modulus);
            parameters.D = PadOrTrimBytes(keyBits / 8, parameters.D);
            parameters.P = PadOrTrimBytes(keyBits / 16, parameters.P);
            parameters.Q = PadOrTrimBytes(keyBits / 16, parameters.Q);
            parameters.DQ = PadOrTrimBytes(keyBits / 16, parameters.DQ);
            parameters.InverseQ = PadOrTrimBytes(keyBits / 16, parameters.InverseQ);
            parameters.DP = PadOrTrimBytes(keyBits / 16, parameters.DP);
        }

        public static byte[] PadOrTrimBytes(int length, byte[] data)
        {
            if (data == null)
            {
                return null;
            }

            int difference = length - data.Length;
            if (difference != 0)
            {
                byte[] result = new byte[data.Length + difference];
                if (difference > 0)
                {
                    Array.Copy(data, 0, result, difference, data.Length);
                }
                else
                {
                    Array.Copy(data, -difference, result, 0, result.Length);
                }
                return result;
            }
            else
            {
                return data;
            }
        }

        /// <summary>
        /// Get .NET min key size.
        /// </summary>
        public static int GetKeySizeMin(KeySizes sizes)
        {
            return sizes.MinSize;
        }

        /// <summary>
        /// Get .NET max key size.
        /// </summary>
        public static int GetKeySizeMax(KeySizes sizes)
        {
            return sizes.MaxSize;
        }

        /// <summary>
        /// Get .NET skip size.
        /// </summary>
        public static int GetKeySizeStep(KeySizes sizes)
        {
            return sizes.SkipSize;
        }

        /// <summary>
        /// Check if key size is valid.
        /// </summary>
        public static bool IsValidKeySize(KeySizes[] legalSizes, int keySize)
        {
            for (int index = 0; index < legalSizes.Length; index++)
            {
                KeySizes sizes = legalSizes[index];
                if (keySize >= GetKeySizeMin(sizes) && keySize <= GetKeySizeMax(sizes))
                {
                    int step = GetKeySizeStep(sizes);
                    if (step == 0 ? keySize == GetKeySizeMin(sizes) : (keySize - GetKeySizeMin(sizes)) % step == 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Throw exception invalid key size. This is a message for any size,
        /// because any key size is supported using fallback.
        /// </summary>
        public static void ThrowInvalidKeySize(KeySizes[] legalSizes)
        {
            int minSize = 0;
            int maxSize = 0;
            int stepSize = 0;

            for (int index = 0; index < legalSizes.Length; index++)
            {
                KeySizes sizes = legalSizes[index];
                if (minSize == 0 || GetKeySizeMin(sizes) < minSize)
                {
                    minSize = GetKeySizeMin(sizes);
                }
                if (maxSize == 0 || GetKeySizeMax(sizes) > maxSize)
                {
                    maxSize = GetKeySizeMax(sizes);
                }
                if (stepSize == 0)
                {
                    stepSize = GetKeySizeStep(sizes);
                }
            }

            throw new CryptographicException("Invalid key size: " +
                "must be a multiple of " + stepSize.ToString() +
                " bits between " + minSize.ToString() +
                " and " + maxSize.ToString() + ".");
        }

        /// <summary>
        /// Copy input data block to output stream through cipher transformer.
        /// </summary>
        public static int TransformStream(ICryptoTransform transform, Stream input, Stream output)
        {
            int blockSize = GetInputBlockSize(transform);
            byte[] buffer = new byte[blockSize * 1000];
            byte[] src = new byte[blockSize];
            bool prev = false;
            int numRead = 0;
            int start = 0; // start index
            int length = 0;
            int total = 0;
            int len = src.Length;

            while ((numRead = input.Read(buffer, start, buffer.Length - start)) > 0)
            {
                int available = start + numRead; // available length of data
                start = 0; // reset

                if (prev)
                {
                    // have some bytes to flush first
                    if (len < blockSize)
                    { // have some bytes to fill block
                        int delta = Math.Min(available, blockSize - len);
                        Array.Copy(buffer, 0, src, len, delta);
                        available -= delta;
                        len += delta;
                        if (available == 0)
                        { // still not enough to flush to destination stream
                            continue;
                        }
                        start = delta; // modify start index
                    }
                    length = transform.TransformBlock(src, 0, len, src, 0);
                    output.Write(src, 0, length);
                    total += length;
                    prev = false;
                }

                len = available % blockSize;
                if (len == 0)
                {
                    len = Math.Min(available, src.Length);
                }
                Array.Copy(buffer, start + available - len, src, 0, len);
                available -= len;
                prev = true;

                length = transform.TransformBlock(buffer, start, available, buffer, 0);
                output.Write(buffer, 0, length);
                total += length;

                start = 0; // the transform consumed all input given to it
            }

            if (prev)
            {
                byte[] foo = transform.TransformFinalBlock(src, 0, len);
                output.Write(foo, 0, foo.Length);
                total += foo.Length;
            }

            return total;
        }

        private static BigNumber FindCandidateInRange(BigNumber lowerBound, BigNumber upperBound, BigNumber baseValue, BigNumber modulus)
        {
            BigNumber result = baseValue.Gcd(modulus);
            BigNumber two = BigNumber.ValueOf(2L);
            if (!result.Equals(BigNumber.One))
            {
                if (lowerBound.CompareTo(result) <= 0 && result.CompareTo(upperBound) <= 0)
                {
                    return result;
                }
                return null;
            }

            if (modulus.TestBit(0))
            {
                return FindCandidateInRange(lowerBound, upperBound, BigNumber.One.Subtract(baseValue).Multiply(modulus).Mod(two).Add(baseValue), modulus.Multiply(two));
            }

            lowerBound = baseValue.Subtract(lowerBound).Mod(modulus).Add(lowerBound);
            if (lowerBound.CompareTo(upperBound) == 1)
            {
                return null;
            }

            PrimeSieve sieve = new PrimeSieve(lowerBound, upperBound, modulus);
            lowerBound = sieve.NextCandidate();
            while (lowerBound != null)
            {
                if (lowerBound.IsProbablePrime(20))
                {
                    return lowerBound;
                }
                lowerBound = sieve.NextCandidate();
            }
            return null;
        }

        public static BigNumber FindPrimeInRange(BigNumber lowerBound, BigNumber upperBound, BigNumber baseValue, BigNumber modulus, Random random)
        {
            BigNumber candidate;
            int attempts = 0;
            do
            {
                if (++attempts == 16)
                {
                    candidate = FindCandidateInRange(lowerBound, upperBound, baseValue, modulus);
                    if (candidate != null)
                    {
                        if (FindCandidateInRange(candidate, upperBound, baseValue, modulus) == null)
                        {
                            return candidate;
                        }
                    }
                    else
                    {
                        return null;
                    }
                }

                BigNumber range = upperBound.Subtract(lowerBound);
                do
                {
                    candidate = new BigNumber(range.BitLength(), random);
                }
                while (candidate.CompareTo(range) > 0);

                candidate = candidate.Add(lowerBound);
                BigNumber limit = candidate.Add(modulus.Multiply(BigNumber.ValueOf(upperBound.BitLength())));
                if (limit.CompareTo(upperBound) > 0)
                {
                    limit = upperBound;
                }
                candidate = FindCandidateInRange(candidate, limit, baseValue, modulus);
            }
            while (candidate == null);
            return candidate;
        }

        /// <summary>
        /// Parse a DER encoded signature sequence into its two integers r and s.
        /// </summary>
        public static bool TryParseDerSignature(byte[] data, SignatureParts signature)
        {
            int length = data == null ? 0 : data.Length;
            if (length < 6) { return false; }
            int offset = 0;
            int itemLength;
            int sequenceLength = 0;
            if (data[offset++] != 48) return false;
            itemLength = data[offset++] & 0xff;
            if ((itemLength & 0x80) > 0)
            {
                itemLength &= 0x7f;
                if (itemLength > 4) return false;
                for (int index = 0; index < itemLength; index++)
                {
                    if (offset >= length) return false;
                    sequenceLength = (sequenceLength << 8) | (data[offset++] & 0xff);
                }
            }
            else
            {
                sequenceLength = itemLength;
            }
            if (offset + sequenceLength > length) return false;
            if (data[offset++] != 0x02) return false;
            itemLength = data[offset++] & 0xff;
            if (offset + itemLength > length) return false;
            signature.RValue = new byte[itemLength];
            System.Array.Copy(data, offset, signature.RValue, 0, itemLength);
            offset += itemLength;
            if (offset >= length) return false;
            if (data[offset++] != 0x02) return false;
            itemLength = data[offset++] & 0xff;
            if (offset + itemLength > length) return false;
            signature.SValue = new byte[itemLength];
            System.Array.Copy(data, offset, signature.SValue, 0, itemLength);
            return true;
        }

        public static byte[] TrimDerInteger(byte[] value)
        {
            byte[] result = value;
            int length = value.Length;
            if ((length > 1) && ((value[0] & 0xff) >= 0x80))
            {
                result = new byte[length + 1];
                System.Array.Copy(value, 0, result, 1, length);
                return result;
            }
            if (length > 2 && value[0] == 0 && (value[1] & 0xff) < 0x80)
            {
                result = new byte[length - 1];
                System.Array.Copy(value, 1, result, 0, result.Length);
            }

            return result;
        }

        /// <summary>
        /// Encode r and s as a DER signature sequence.
        /// </summary>
        public static byte[] EncodeDerSignature(byte[] r, byte[] s)
        {
            byte[] result;
            int offset = 0;
            r = TrimDerInteger(r);
            s = TrimDerInteger(s);
            int length = r.Length + s.Length + 4;
            if ((length & 0x80) > 0)
            {
                result = new byte[length + 3];
                result[offset++] = 0x30;
                result[offset++] = 0x81;
            }
            else
            {
                result = new byte[length + 2];
                result[offset++] = 0x30;
            }
            result[offset++] = (byte)(length & 0xff);
            result[offset++] = 0x02;
            result[offset++] = (byte)(r.Length & 0xff);
            Array.Copy(r, 0, result, offset, r.Length);
            offset += r.Length;
            result[offset++] = 0x02;
            result[offset++] = (byte)(s.Length & 0xff);
            Array.Copy(s, 0, result, offset, s.Length);
            return result;
        }

        /// <summary>
        /// Check whether the key matches one of the DES semi-weak keys.
        /// </summary>
        public static bool IsWeakDesKey(byte[] key)
        {
            return IsWeakDesKeyAt(key, 0);
        }

        public static bool IsWeakDesKeyAt(byte[] key, int offset)
        {
            byte[][] patterns = new byte[][]{
                new byte[]{1, 254, 1, 254, 1, 254, 1, 254 },
                new byte[]{ 254, 1, 254, 1, 254, 1, 254, 1},
                new byte[]{31, 224, 31, 224, 14, 241, 14, 241 },
                new byte[]{ 224, 31, 224, 31, 241, 14, 241, 14},
                new byte[]{ 1, 224, 1, 224, 1, 241, 1, 241 },
                new byte[]{ 224, 1, 224, 1, 241, 1, 241, 1},
                new byte[]{31, 254, 31, 254, 14, 254, 14, 254 },
                new byte[]{ 254, 31, 254, 31, 254, 14, 254, 14},
                new byte[]{1, 31, 1, 31, 1, 14, 1, 14},
                new byte[]{31, 1, 31, 1, 14, 1, 14, 1},
                new byte[]{224, 254, 224, 254, 241, 254, 241, 254 },
                new byte[]{ 254, 224, 254, 224, 254, 241, 254, 241 }
            };

            int row = 0;
            int column = 0;
            for (; row < patterns.Length; row++)
            {
                column = 0;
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

        /// <summary>
        /// Check whether the key matches one of the DES weak keys.
        /// </summary>
        public static bool IsSemiWeakDesKey(byte[] key)
        {
            return IsSemiWeakDesKeyAt(key, 0);
        }

        public static bool IsSemiWeakDesKeyAt(byte[] key, int offset)
        {
            byte[][] patterns = new byte[][]{
                new byte[]{1, 1, 1, 1, 1, 1, 1, 1},
                new byte[]{254, 254, 254, 254, 254, 254, 254, 254 },
                new byte[]{31, 31, 31, 31, 14, 14, 14, 14},
                new byte[]{ 224, 224, 224, 224, 241, 241, 241, 241 }
            };

            int row = 0;
            int column = 0;
            for (; row < patterns.Length; row++)
            {
                column = 0;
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

        #endregion Internal Methods


        #region Internal Objects

        private static RegexPattern CipherNamePattern = new RegexPattern(
            "((?:3|triple)?des|aes-gcm$|aes-ccm$|aes-ocb$|aes|rijndael|rc2|cast5|cast128|(?:blow|two)fish|rc4|" +
            "chacha20-poly1305|chacha20|idea|salsa20|arcfour|(?:xx|x)?tea)" + // encryptionNames
            "((?<=aes)128|192|256)?((?<=arcfour)[128|256])?(?:(?<=(?:3|triple)des)-ede)?(?:-(cbc|ecb))?", // suffixAndModes
            4);
        #endregion Internal Objects
    }
}
