using System;
using System.Security.Cryptography;
using Certificates;

namespace Sftp
{
    /// <summary>
    /// The crypto helper under the names this folder's files use; each member is the
    /// Certificates.CryptoCompat helper of the same job.
    /// </summary>
    internal static class BigNumberHelper
    {
        /// <summary>Random bytes from the system generator.</summary>
        public static byte[] _vy(int count)
        {
            return CryptoCompat.GenerateRandomBytes(count);
        }

        public static byte[] RandomBytes(int count)
        {
            return CryptoCompat.GenerateRandomBytes(count);
        }

        /// <summary>The magnitude of a non-negative number, big-endian, without a sign byte.</summary>
        public static byte[] _6LA(BigNumber value)
        {
            return CryptoCompat.ToMinimalBytes(value);
        }

        /// <summary>DER SEQUENCE of the two INTEGERs r and s.</summary>
        public static byte[] _qvA(byte[] r, byte[] s)
        {
            return CryptoCompat.EncodeDerSignature(r, s);
        }

        public static byte[] EncodeDerSignature(byte[] r, byte[] s)
        {
            return CryptoCompat.EncodeDerSignature(r, s);
        }

        public static bool DecodeDerSignature(byte[] data, SignatureParts parts)
        {
            return CryptoCompat.TryParseDerSignature(data, parts);
        }

        /// <summary>
        /// A probable prime in [lowerBound, upperBound] congruent to baseValue modulo modulus, or
        /// null when none is found.
        /// </summary>
        public static BigNumber FindPrimeInRange(BigNumber lowerBound, BigNumber upperBound, BigNumber baseValue, BigNumber modulus, Random random)
        {
            return CryptoCompat.FindPrimeInRange(lowerBound, upperBound, baseValue, modulus, random);
        }

        public static bool IsValidKeySize(KeySizes[] legalSizes, int keySize)
        {
            return CryptoCompat.IsValidKeySize(legalSizes, keySize);
        }

        public static void ThrowInvalidKeySize(KeySizes[] legalSizes)
        {
            CryptoCompat.ThrowInvalidKeySize(legalSizes);
        }

        /// <summary>Left-pads with zeros, or drops leading bytes, to exactly length bytes.</summary>
        public static byte[] PadToLength(int length, byte[] data)
        {
            return CryptoCompat.PadOrTrimBytes(length, data);
        }

        public static void NormalizeParameters(ref DSAParameters parameters)
        {
            CryptoCompat.NormalizeDsaParameters(ref parameters);
        }

        /// <summary>
        /// The hash (kdf 0-6) or keyed hash (kdf 7-11, keyed with extra) of label, secret and seed
        /// in that order.
        /// </summary>
        public static byte[] DeriveKey(int kdf, byte[] label, byte[] secret, byte[] seed, byte[] extra)
        {
            return CryptoCompat.DeriveKeyPkcs12(kdf, label, secret, seed, extra);
        }

        /// <summary>A hash as TLS may use it (MD5 and MD5+SHA1 included, also in FIPS mode).</summary>
        public static HashAlgorithm CreateHash(string name)
        {
            return CryptoCompat.CreateDefaultHashAlgorithm(name);
        }

        public static HashAlgorithm CreateHashAlgorithm(string name)
        {
            return CryptoCompat.CreateHashAlgorithm(name);
        }

        public static byte[] ComputeHash(string name, byte[] data)
        {
            return CryptoCompat.ComputeHash(name, data);
        }

        public static void SetKeySize(ref AsymmetricAlgorithm algorithm, int keySize)
        {
            CryptoCompat.SetAsymmetricKeySize(ref algorithm, keySize);
        }

        /// <summary>RSAParameters, DSAParameters or the EC key object of the algorithm.</summary>
        public static object ExportParameters(AsymmetricAlgorithm algorithm, bool includePrivate)
        {
            return CryptoCompat.ExportAsymmetricParameters(algorithm, includePrivate);
        }

        public static void NormalizeRsa(ref RSAParameters parameters)
        {
            CryptoCompat.NormalizeRsaParameters(ref parameters);
        }

        public static void NormalizeRsaParameters(ref RSAParameters parameters)
        {
            CryptoCompat.NormalizeRsaParameters(ref parameters);
        }

        public static void NormalizeDsa(ref DSAParameters parameters)
        {
            CryptoCompat.NormalizeDsaParameters(ref parameters);
        }

        public static void NormalizeDsaParameters(ref DSAParameters parameters)
        {
            CryptoCompat.NormalizeDsaParameters(ref parameters);
        }

        /// <summary>Drops one leading zero byte.</summary>
        public static byte[] TrimLeadingZeros(byte[] data)
        {
            return CryptoCompat.StripLeadingZero(data);
        }

        public static KeyedHashAlgorithm CreateKeyedHash(string name)
        {
            return CryptoCompat.CreateKeyedHashAlgorithm(name);
        }

        public static SymmetricAlgorithm CreateSymmetric(string name)
        {
            return CryptoCompat.CreateSymmetricAlgorithm(name);
        }

        public static byte[] GetHash(HashAlgorithm hash)
        {
            return CryptoCompat.GetHashValue(hash);
        }

        public static int GetHashSize(HashAlgorithm hash)
        {
            return CryptoCompat.GetHashSize(hash);
        }

        public static byte[] GetHash(IKeyedHash mac)
        {
            return CryptoCompat.GetHashValue((HashAlgorithm)mac);
        }

        public static int GetHashSize(IKeyedHash mac)
        {
            return CryptoCompat.GetHashSize((HashAlgorithm)mac);
        }

        public static void SetMode(SymmetricAlgorithm algorithm, CipherMode mode)
        {
            CryptoCompat.SetSymmetricMode(algorithm, mode);
        }

        public static void SetPadding(SymmetricAlgorithm algorithm, PaddingMode padding)
        {
            CryptoCompat.SetSymmetricPadding(algorithm, padding);
        }

        public static void SetKeySize(SymmetricAlgorithm algorithm, int keySize)
        {
            CryptoCompat.SetSymmetricKeySize(algorithm, keySize);
        }

        public static int GetKeySize(SymmetricAlgorithm algorithm)
        {
            return CryptoCompat.GetSymmetricKeySize(algorithm);
        }

        public static int GetBlockSize(SymmetricAlgorithm algorithm)
        {
            return CryptoCompat.GetBlockSize(algorithm);
        }

        public static int GetTransformBlockSize(ICryptoTransform transform)
        {
            return CryptoCompat.GetInputBlockSize(transform);
        }

        /// <summary>An asymmetric algorithm (RSA, DSA, ECDSA) of the default provider.</summary>
        public static AsymmetricAlgorithm CreateAlgorithm(string name)
        {
            return CryptoCompat.CreateAsymmetricAlgorithm(name);
        }

        /// <summary>The magnitude of a non-negative number, big-endian, without a sign byte.</summary>
        public static byte[] ToByteArray(BigNumber value)
        {
            return CryptoCompat.ToMinimalBytes(value);
        }

        /// <summary>Drops one leading zero (sign) byte.</summary>
        public static byte[] _IIB(byte[] data)
        {
            return CryptoCompat.StripLeadingZero(data);
        }

        /// <summary>Verifies an RSA signature of data, with PSS padding when usePss is set.</summary>
        public static bool VerifyPss(RSAParameters key, byte[] signature, byte[] data, string hashName, bool usePss)
        {
            return CryptoCompat.VerifyDataInternal(key, signature, data, hashName, usePss);
        }
    }
}

namespace Sftp
{
    /// <summary>
    /// SHA-1, the hash DSA key generation (FIPS 186-2) and the default signing paths use.
    /// </summary>
    internal class DefaultHashAlgorithm : Certificates.Sha1Hash
    {
    }
}

namespace Sftp
{
    /// <summary>
    /// A keyed hash as the ECIES code drives it: key, blocks, final block; the built-in HMACs
    /// implement it.
    /// </summary>
    internal interface IKeyedHash
    {
        void Initialize();

        void SetKey(byte[] key);

        int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset);

        byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount);
    }
}

namespace Sftp
{
    /// <summary>
    /// SHAKE256 with a settable output length, as Ed448 uses it.
    /// </summary>
    internal class ShakeHash : Certificates.Keccak512Hash
    {
        public void SetOutputBits(int bits)
        {
            SetHashSize(bits);
        }
    }

    /// <summary>
    /// The TLS 1.0/1.1 pseudo-random function (HMAC-MD5 and HMAC-SHA1 over the two halves of the
    /// secret, XORed).
    /// </summary>
    internal static class TlsPrf
    {
        public static byte[] Compute(byte[] secret, byte[] labelAndSeed, int length)
        {
            return Certificates.KeyDerivation.DeriveDualHash(secret, labelAndSeed, length);
        }
    }
}
