/*
 * Provides ElGamal public-key encryption over a prime modulus. The abstract base fixes an API
 * where ciphertext is a pair of byte arrays and key material travels as ElGamalParameters. The
 * concrete class keeps p, g, y and x as BigNumber fields shared by every operation; they come
 * either from ImportParameters or from generation on the first export. Encryption pads the message
 * into a block of the modulus byte length and returns (g^k, m·y^k) mod p, and decryption reverses
 * that and strips the padding. A nested Random subclass backed by the platform
 * RandomNumberGenerator supplies randomness for key generation.
 */
using System;
using System.Security.Cryptography;

namespace Certificates {
    internal abstract class ElGamalAlgorithmBase : AsymmetricAlgorithm {
        public abstract byte[] DecryptData(byte[][] data);
        public abstract byte[][] EncryptData(byte[] data);
        public abstract ElGamalParameters ExportParameters(bool includePrivateParameters);
        public abstract void ImportParameters(ElGamalParameters parameters);

        public static new AsymmetricAlgorithm Create() {
            return Create("ElGamal");
        }

        /// <summary>
        /// Only the exact string "ElGamal" passes the ordinal Equals; any other spelling or casing
        /// throws CryptographicException, and a null name fails on the Equals call itself.
        /// </summary>
        public static new AsymmetricAlgorithm Create(string algorithmName) {
            if (algorithmName.Equals("ElGamal")) {
                return new ElGamalAlgorithm();
            }
            throw new CryptographicException("ElGamal implementation " + algorithmName + " is not supported.");
        }

        public override void FromXmlString(string xmlString) {
        }

        public override string ToXmlString(bool includePrivateParameters) {
            return "";
        }
    }

    /// <summary>
    /// Every operation treats generator == null as the sign that no key is loaded.
    /// </summary>
    internal class ElGamalAlgorithm : ElGamalAlgorithmBase {
        private BigNumber prime;
        private BigNumber generator;
        private BigNumber publicKey;
        private BigNumber privateKey;
        /// <summary>
        /// When true, ImportParameters rejects a modulus whose bit length lies outside 512 to 4096
        /// in steps of 64; key generation and encryption never consult this flag.
        /// </summary>
        private bool validateKeySize;

        public ElGamalAlgorithm()
            : this(false) {
        }

        /// <summary>
        /// KeySizeValue of 1024 drives GenerateKeyPair and the ephemeral size in EncryptBlock until
        /// ImportParameters replaces it with the imported modulus bit length.
        /// </summary>
        public ElGamalAlgorithm(bool validateKeySize) {
            this.validateKeySize = validateKeySize;
            LegalKeySizesValue = new KeySizes[]{
                new KeySizes(512, 4096, 64)
            };
            KeySizeValue = 1024;
        }

        public override byte[] DecryptData(byte[][] data) {
            return DecryptBlock(data);
        }

        public override byte[][] EncryptData(byte[] data) {
            return EncryptBlock(data);
        }

        /// <summary>
        /// Exporting with no key loaded first generates one with a full-length auxiliary exponent
        /// of KeySizeValue - 1 bits, so the first call can be slow; the private value is included
        /// only on request.
        /// </summary>
        public override ElGamalParameters ExportParameters(bool includePrivateParameters) {
            if (generator == null) {
                GenerateKeyPair(true);
            }
            ElGamalParameters parameters = new ElGamalParameters();
            parameters.prime = CryptoCompat.ToMinimalBytes(prime);
            parameters.generator = CryptoCompat.ToMinimalBytes(generator);
            parameters.publicKey = CryptoCompat.ToMinimalBytes(publicKey);
            if (includePrivateParameters) {
                parameters.privateKey = CryptoCompat.ToMinimalBytes(privateKey);
            }
            return parameters;
        }

        /// <summary>
        /// With skipGeneration false and no key, the pair is generated with the shorter exponent
        /// from GetExponentBits; with skipGeneration true and no key, the call falls through to the
        /// other overload, which then generates with the full-length exponent.
        /// </summary>
        public ElGamalParameters ExportParameters(bool includePrivateParameters, bool skipGeneration) {
            if (generator == null && !skipGeneration) {
                GenerateKeyPair(false);
            }
            return ExportParameters(includePrivateParameters);
        }

        public override void ImportParameters(ElGamalParameters parameters) {
            BigNumber modulus = null;
            // A null prime throws before any parsing; otherwise the prime is parsed into modulus,
            // and the call throws if that value's IntValue is 0 or if the generator or public key
            // is missing.
            if (parameters.prime == null || ((modulus = new BigNumber(1, parameters.prime)).IntValue() == 0 || parameters.generator == null || parameters.publicKey == null)) {
                throw new CryptographicException("Specified ElGamal parameters are invalid.");
            }
            if (validateKeySize && !CryptoCompat.IsValidKeySize(LegalKeySizesValue, modulus.BitLength())) {
                CryptoCompat.ThrowInvalidKeySize(LegalKeySizesValue);
            }
            // KeySizeValue follows the imported modulus, e.g. a 128-byte prime with its top bit
            // set gives 1024.
            KeySizeValue = modulus.BitLength();
            prime = modulus;
            generator = new BigNumber(1, parameters.generator);
            if (parameters.publicKey != null) {
                publicKey = new BigNumber(1, parameters.publicKey);
            }
            // A missing private key clears any earlier one, so after a public-only import
            // DecryptBlock throws while EncryptBlock still works.
            if (parameters.privateKey != null) {
                privateKey = new BigNumber(1, parameters.privateKey);
            } else {
                privateKey = null;
            }
        }

        public override string KeyExchangeAlgorithm => null;

        public override string SignatureAlgorithm => "http://www.w3.org/2000/09/xmldsig#elgamal";

        ~ElGamalAlgorithm() {
            Dispose(false);
        }

        protected override void Dispose(bool disposing) {
        }

        private byte[] DecryptBlock(byte[][] data) {
            if (data == null) {
                throw new ArgumentNullException("rgb");
            }
            if (data.Length != 2) {
                throw new CryptographicException("Invlid ElGamal data.");
            }
            if (generator == null) {
                throw new CryptographicException("ElGamal parameters not set.");
            }
            if (privateKey == null) {
                throw new CryptographicException("Cannot decrypt without a private key.");
            }
            // Converts the modulus bit length to whole bytes, e.g. 1024 bits gives 128 and 1025
            // bits gives 129.
            int length = (prime.BitLength() + 7) / 8;
            BigNumber first = new BigNumber(1, data[0]);
            BigNumber second = new BigNumber(1, data[1]);
            // Computes b · a^(p-1-x) mod p: since a^(p-1) is 1 modulo a prime p, a^(p-1-x) is the
            // inverse of a^x = y^k, which cancels the factor EncryptBlock multiplied in.
            byte[] block = first.ModPow(prime.Subtract(BigNumber.One).Subtract(privateKey), prime).Multiply(second).Mod(prime).ToByteArray();
            if (block.Length > length) {
                throw new CryptographicException("Invalid cipher text length.");
            }
            // The first recovered byte must be 0, 1 or 2, and the scan below starts at index 1
            // looking for the first zero byte, which ends the padding.
            if (block[0] > 2) {
                throw new CryptographicException("Invalid cipher text. The data may not have been encrypted with the public key corresponding to the specified private key data.");
            }
            int index = 1;
            for (; index < block.Length && block[index] != 0; index++) {
            }
            // A delimiter before index 9 means fewer than eight non-zero bytes after index 0, so
            // the call throws; a delimiter in the very last byte gives an empty result rather than
            // an error.
            if (index < 9) {
                throw new CryptographicException("Inadequate amount of padding in encrypted message.");
            }
            if (index == block.Length) {
                throw new CryptographicException("No delimiter between padding and encrypted data found.");
            }
            byte[] result = new byte[block.Length - index - 1];
            Array.Copy(block, index + 1, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// Builds 0x00, 0x02, non-zero random padding, one zero delimiter, then the message. For
        /// example, with a 128-byte modulus and a 20-byte message, padding fills indexes 2 to 106,
        /// index 107 stays 0, and the message occupies 108 to 127.
        /// </summary>
        public byte[][] EncryptBlock(byte[] data) {
            if (data == null) {
                throw new ArgumentNullException("rgb");
            }
            if (generator == null) {
                throw new CryptographicException("ElGamal parameters not set.");
            }
            int length = (prime.BitLength() + 7) / 8;
            // The 11-byte allowance covers the two header bytes, the delimiter and at least eight
            // padding bytes, e.g. at most 117 message bytes for a 1024-bit modulus.
            if (data.Length > length - 11) {
                throw new CryptographicException("Message too long.");
            }
            byte[] block = new byte[length];
            block[1] = 2;
            CryptoCompat.FillRandomBytesInternal(block, 2, length - data.Length - 3);
            // Random zero bytes become 1, so the first zero after the header is the delimiter that
            // DecryptBlock searches for.
            for (int i = 2; i < length - data.Length - 1; i++) {
                if (block[i] == 0) {
                    block[i] = 1;
                }
            }
            Array.Copy(data, 0, block, length - data.Length, data.Length);
            BigNumber message = new BigNumber(1, block);
            BigNumber ephemeral = new BigNumber(1, CryptoCompat.GenerateRandomBytes(KeySizeValue - 1));
            if (ephemeral.CompareTo(prime.Subtract(BigNumber.One)) > 0) {
                ephemeral = new BigNumber(1, CryptoCompat.GenerateRandomBytes(KeySizeValue - 1));
            }
            // Produces the pair a = g^k mod p and b = m · y^k mod p in that order, the order
            // DecryptBlock reads them.
            byte[][] result = new byte[][] {
                generator.ModPow(ephemeral, prime).ToByteArray(),
                null
            };
            BigNumber sharedSecret = publicKey.ModPow(ephemeral, prime);
            result[1] = message.Multiply(sharedSecret).Mod(prime).ToByteArray();
            return result;
        }

        /// <summary>
        /// After Reset, EncryptBlock and DecryptBlock throw until a key is imported, while
        /// ExportParameters generates a fresh pair.
        /// </summary>
        public void Reset() {
            prime = null;
            generator = null;
            publicKey = null;
            privateKey = null;
        }

        /// <summary>
        /// Fills all four key fields. fullExponent chooses an auxiliary exponent of KeySizeValue -
        /// 1 bits, otherwise the GetExponentBits size. The generator is redrawn while g raised to
        /// new BigNumber(2, random) or to that exponent has IntValue 1 mod p. Then x is redrawn
        /// until it is below p - 1, and y = g^x mod p.
        /// </summary>
        private void GenerateKeyPair(bool fullExponent) {
            Random random = new SecureRandom();
            int exponentBits = KeySizeValue - 1;
            if (!fullExponent) {
                exponentBits = GetExponentBits(KeySizeValue);
            }
            BigNumber exponent = new BigNumber(exponentBits, 100, random);
            prime = new BigNumber(KeySizeValue, 100, random);
            BigNumber squared, power;
            do {
                generator = new BigNumber(KeySizeValue / 2, random);
                squared = generator.ModPow(new BigNumber(2, random), prime);
                power = generator.ModPow(exponent, prime);
            } while (squared.IntValue() == 1 || power.IntValue() == 1);
            do {
                privateKey = new BigNumber(KeySizeValue, random);
            } while (privateKey.CompareTo(prime.Subtract(BigNumber.One)) >= 0);
            publicKey = generator.ModPow(privateKey, prime);
        }

        /// <summary>
        /// Maps the key size to an exponent bit count by thresholds, e.g. 1024 gives 165 and 2048
        /// gives 225; sizes above 5120 fall through to keySize / 8 + 200, so 6144 gives 968.
        /// </summary>
        private int GetExponentBits(int keySize) {
            if (keySize <= 512) {
                return 119;
            }
            if (keySize <= 768) {
                return 145;
            }
            if (keySize <= 1024) {
                return 165;
            }
            if (keySize <= 1280) {
                return 183;
            }
            if (keySize <= 1536) {
                return 198;
            }
            if (keySize <= 1792) {
                return 212;
            }
            if (keySize <= 2048) {
                return 225;
            }
            if (keySize <= 2304) {
                return 237;
            }
            if (keySize <= 2560) {
                return 249;
            }
            if (keySize <= 2816) {
                return 249;
            }
            if (keySize <= 3072) {
                return 259;
            }
            if (keySize <= 3328) {
                return 269;
            }
            if (keySize <= 3584) {
                return 279;
            }
            if (keySize <= 3840) {
                return 288;
            }
            if (keySize <= 4096) {
                return 296;
            }
            if (keySize <= 4352) {
                return 305;
            }
            if (keySize <= 4608) {
                return 313;
            }
            if (keySize <= 4864) {
                return 320;
            }
            if (keySize <= 5120) {
                return 328;
            }
            if (keySize <= 2560) {
                return 335;
            }
            return keySize / 8 + 200;
        }

        /// <summary>
        /// GenerateKeyPair passes this instance to BigNumber wherever a Random is expected, so
        /// those draws come from RandomNumberGenerator.
        /// </summary>
        internal sealed class SecureRandom : Random {
            private readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();

            protected override double Sample() {
                byte[] bytes = new byte[8];
                rng.GetBytes(bytes);
                // Keeps the top 53 of 64 random bits and divides by 2^53, giving a double in [0,
                // 1); even all bits set yields (2^53 - 1) / 2^53, below 1.
                return (BitConverter.ToUInt64(bytes, 0) >> 11) / (double)(1UL << 53);
            }

            public override int Next() {
                return (int)(Sample() * int.MaxValue);
            }

            public override int Next(int minValue, int maxValue) {
                // Widens the range to long so maxValue - minValue cannot overflow, e.g.
                // int.MinValue to int.MaxValue spans 2^32 - 1.
                return (int)(minValue + Sample() * ((long)maxValue - minValue));
            }

            public override void NextBytes(byte[] buffer) {
                rng.GetBytes(buffer);
            }
        }
    }

    /// <summary>
    /// Carries p, g, y and x as byte arrays that ImportParameters reads through new BigNumber(1,
    /// ...); privateKey may stay null for a public-only key.
    /// </summary>
    internal class ElGamalParameters {
        public byte[] prime;
        public byte[] generator;
        public byte[] publicKey;
        public byte[] privateKey;
    }
}
