/*
 * Implements RSA in managed code on a big-integer type, covering key generation, key import and
 * export, the raw public and private modular exponentiations, and the padding schemes built on
 * them. Encryption (PKCS#1 v1.5 type 2 or OAEP) builds a key-sized block and passes it to
 * PublicKeyOperation. Decryption runs PrivateKeyOperation, then checks the padding and strips it.
 * Signing builds a type-1 or PSS block for the private operation, and verification checks the
 * block that the public operation recovers. All of these share the key fields: ImportParameters or
 * the generators set them and ClearKeys resets them. Hash choice goes through ResolveHashAlgorithm
 * and the DigestInfo prefix lookups, by instance type or by name.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.IO;
namespace Certificates
{
    // Managed RSA implementation providing PKCS#1 v1.5 and OAEP encryption and PKCS#1 v1.5 and PSS signatures.
    internal class RsaManaged : RSA
    {
        /// <summary>
        /// Both PKCS#1 v1.5 decryption failures throw this one text, the oversized result and the
        /// bad padding alike, so a caller cannot tell which check failed.
        /// </summary>
        private const string InvalidCipherTextMessage = "Invalid cipher text. The data may not have been encrypted with the public key corresponding to the specified private key data.";
        // Private member variables
        private BigNumber modulus; // public modulus
        private BigNumber exponent; // public exponent
        /// <summary>
        /// Stays null when the imported parameters carry no D; private operations then need the
        /// full CRT set of P, Q, DP, DQ and InverseQ.
        /// </summary>
        private BigNumber privateExponent; // private exponent
        private BigNumber primeP; // P, first prime
        private BigNumber primeQ; // Q second prime
        /// <summary>
        /// ImportParameters derives this from P and Q when it is not supplied, and the CRT branch
        /// of PrivateKeyOperation multiplies by it modulo P.
        /// </summary>
        private BigNumber inverseQ; // U, (inverse of Q) mod P
        // private CRT parameters
        private BigNumber crtDp;  // DP
        private BigNumber crtDq;  // DQ
        // whether imported keys are checked against the legal key sizes
        private bool checkKeySize;
        // SHA-1 hash of empty input
        private static byte[] EmptySha1Hash = new byte[] {
            0xda, 0x39, 0xa3, 0xee, 0x5e, 0x6b, 0x4b, 0x0d, 0x32, 0x55,
            0xbf, 0xef, 0x95, 0x60, 0x18, 0x90, 0xaf, 0xd8, 0x07, 0x09};
        // SHA-224 hash of empty input
        private static byte[] EmptySha224Hash = new byte[] {
            0xd1, 0x4a, 0x02, 0x8c, 0x2a, 0x3a, 0x2b, 0xc9, 0x47, 0x61, 0x02, 0xbb, 0x28, 0x82,
            0x34, 0xc4, 0x15, 0xa2, 0xb0, 0x1f, 0x82, 0x8e, 0xa6, 0x2a, 0xc5, 0xb3, 0xe4, 0x2f };
        // SHA-256 hash of empty input
        private static byte[] EmptySha256Hash = new byte[] {
            0xe3, 0xb0, 0xc4, 0x42, 0x98, 0xfc, 0x1c, 0x14, 0x9a, 0xfb, 0xf4, 0xc8, 0x99, 0x6f, 0xb9, 0x24,
            0x27, 0xae, 0x41, 0xe4, 0x64, 0x9b, 0x93, 0x4c, 0xa4, 0x95, 0x99, 0x1b, 0x78, 0x52, 0xb8, 0x55 };
        // SHA-384 hash of empty input
        private static byte[] EmptySha384Hash = new byte[] {
            0x38, 0xb0, 0x60, 0xa7, 0x51, 0xac, 0x96, 0x38, 0x4c, 0xd9, 0x32, 0x7e, 0xb1, 0xb1, 0xe3, 0x6a,
            0x21, 0xfd, 0xb7, 0x11, 0x14, 0xbe, 0x07, 0x43, 0x4c, 0x0c, 0xc7, 0xbf, 0x63, 0xf6, 0xe1, 0xda,
            0x27, 0x4e, 0xde, 0xbf, 0xe7, 0x6f, 0x65, 0xfb, 0xd5, 0x1a, 0xd2, 0xf1, 0x48, 0x98, 0xb9, 0x5b };
        // SHA-512 hash of empty input
        private static byte[] EmptySha512Hash = new byte[] {
            0xcf, 0x83, 0xe1, 0x35, 0x7e, 0xef, 0xb8, 0xbd, 0xf1, 0x54, 0x28, 0x50, 0xd6, 0x6d, 0x80, 0x07,
            0xd6, 0x20, 0xe4, 0x05, 0x0b, 0x57, 0x15, 0xdc, 0x83, 0xf4, 0xa9, 0x21, 0xd3, 0x6c, 0xe9, 0xce,
            0x47, 0xd0, 0xd1, 0x3c, 0x5d, 0x85, 0xf2, 0xb0, 0xff, 0x83, 0x18, 0xd2, 0x87, 0x7e, 0xec, 0x2f,
            0x63, 0xb9, 0x31, 0xbd, 0x47, 0x41, 0x7a, 0x81, 0xa5, 0x38, 0x32, 0x7a, 0xf9, 0x27, 0xda, 0x3e };
        // 1.2.840.113549.2.2
        private static byte[] Md2Prefix = new byte[] { 0x30, 0x20, 0x30, 0x0c, 0x06, 0x08, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x02, 0x02, 0x05, 0x00, 0x04, 0x10 };
        // 1.2.840.113549.2.5
        private static byte[] Md5Prefix = new byte[] { 0x30, 0x20, 0x30, 0x0c, 0x06, 0x08, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x02, 0x05, 0x05, 0x00, 0x04, 0x10 };
        // 1.3.14.3.2.26
        private static byte[] Sha1Prefix = new byte[] { 0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2b, 0x0e, 0x03, 0x02, 0x1a, 0x05, 0x00, 0x04, 0x14 };
        // 2.16.840.1.101.3.4.2.1
        private static byte[] Sha256Prefix = new byte[] { 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 };
        // 2.16.840.1.101.3.4.2.2
        private static byte[] Sha384Prefix = new byte[] { 0x30, 0x41, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02, 0x05, 0x00, 0x04, 0x30 };
        // 2.16.840.1.101.3.4.2.3
        private static byte[] Sha512Prefix = new byte[] { 0x30, 0x51, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03, 0x05, 0x00, 0x04, 0x40 };
        // 2.16.840.1.101.3.4.2.4
        private static byte[] Sha224Prefix = new byte[] { 0x30, 0x2d, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x04, 0x05, 0x00, 0x04, 0x1c };
        // 1.3.36.3.2.1
        private static byte[] RipeMd160Prefix = new byte[] { 0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2b, 0x24, 0x03, 0x02, 0x01, 0x05, 0x00, 0x04, 0x14 };
        // MD5SHA1 has no DigestInfo; the only entry is the combined hash length
        private static byte[] Md5Sha1Prefix = new byte[] { 0x24 };

        /// <summary>
        /// SignRawHash passes this prefix, so the hash goes into the signature block bare.
        /// SignPkcs1Hash skips its hash-length check when the prefix is empty.
        /// </summary>
        private static byte[] EmptyPrefix = new byte[] { };
        /// <summary>
        /// Chooses the prefix from the runtime type of the hash instance. The last byte of the
        /// returned array is what SignPkcs1Hash and VerifyPkcs1Hash compare against the hash
        /// length. Any type not listed throws.
        /// </summary>
        private static byte[] GetDigestInfoPrefix(HashAlgorithm hash)
        {
            if (hash is Md5Algorithm)
                return Md5Prefix;
            if (hash is Md2Algorithm)
                return Md2Prefix;
            if (hash is Sha1Hash)
                return Sha1Prefix;
            if (hash is Sha224Hash)
                return Sha224Prefix;
            if (hash is Sha256Hash)
                return Sha256Prefix;
            if (hash is Sha384Hash)
                return Sha384Prefix;
            if (hash is Sha512Hash)
                return Sha512Prefix;
            // The MD5SHA1 entry is a single byte. SignPkcs1Hash and VerifyPkcs1Hash detect it by
            // reference to leave the DigestInfo out of the block.
            if (hash is Md5Sha1Algorithm)
                return Md5Sha1Prefix;
            if (hash is RipeMd160Hasher)
                return RipeMd160Prefix;
            throw new CryptographicException("Unsupported hash.");
        }
        /// <summary>
        /// Looks up the prefix by name, ignoring case. A null name selects SHA1. A spelling not
        /// listed, such as "SHA-256", falls through and throws. RIPEMD160 is accepted with or
        /// without the hyphen.
        /// </summary>
        private static byte[] GetDigestInfoPrefixByName(string hashName)
        {
            if (hashName != null)
            {
                // Invariant upper-casing keeps the match independent of the current culture, for
                // example for the letter i in "ripemd160".
                hashName = hashName.ToUpper(CultureInfo.InvariantCulture);
            }
            if (hashName == null || hashName.Equals("SHA1"))
            {
                return Sha1Prefix;
            }
            if (hashName.Equals("MD5"))
            {
                return Md5Prefix;
            }
            if (hashName.Equals("MD2"))
            {
                return Md2Prefix;
            }
            if (hashName.Equals("SHA256"))
            {
                return Sha256Prefix;
            }
            if (hashName.Equals("SHA384"))
            {
                return Sha384Prefix;
            }
            if (hashName.Equals("SHA512"))
            {
                return Sha512Prefix;
            }
            if (hashName.Equals("SHA224"))
            {
                return Sha224Prefix;
            }
            if (hashName.Equals("RIPEMD160") || hashName.Equals("RIPEMD-160"))
            {
                return RipeMd160Prefix;
            }
            if (hashName.Equals("MD5SHA1"))
            {
                return Md5Sha1Prefix;
            }
            throw new CryptographicException("Unsupported hash.");
        }
        /// <summary>
        /// Accepts either a name, which CryptoCompat.CreateHashAlgorithm turns into an instance, or
        /// a HashAlgorithm instance, which is returned as is. A null argument and any other type
        /// both throw.
        /// </summary>
        private static HashAlgorithm ResolveHashAlgorithm(object halg)
        {
            if (halg == null)
            {
                throw new ArgumentNullException("halg");
            }
            HashAlgorithm hashAlgorithm;
            if (halg is string)
            {
                hashAlgorithm = CryptoCompat.CreateHashAlgorithm((string)halg);
            }
            else
            {
                if (!(halg is HashAlgorithm))
                {
                    throw new ArgumentException("RSA requires a hash.");
                }

                hashAlgorithm = (HashAlgorithm)halg;
            }
            return hashAlgorithm;
        }
        /// <summary>
        /// Key sizes are not checked on import with this constructor.
        /// </summary>
        public RsaManaged() : this(false)
        {
        }

        /// <summary>
        /// The flag only affects ImportParameters. KeySizeValue is the size both generators build
        /// to when a key is needed before any import.
        /// </summary>
        public RsaManaged(bool validateKeySize)
        {
            checkKeySize = validateKeySize;

            // default to 1024 bit
            LegalKeySizesValue = new KeySizes[1] { new KeySizes(384, 4096, 8) };
            KeySizeValue = 1024;
        }
        /// <summary>
        /// Reads the input as an unsigned big-endian integer, raises it to the public exponent
        /// modulo the modulus, and left-pads the result with zeros to KeySizeValue / 8 bytes. For
        /// example, a 127-byte result under a 1024-bit key becomes 128 bytes with one leading zero.
        /// Callers that need the ceiling byte length pad again with PadToLength.
        /// </summary>
        private byte[] PublicKeyOperation(byte[] input)
        {
            // The public exponent is null when the key was imported with D but no Exponent, so
            // every encryption and verification throws here for such a key.
            if (modulus == null || exponent == null)
                throw new CryptographicException("RSA parameters not set (public key data missing).");

            BigNumber value = new BigNumber(1, input);

            byte[] result = CryptoCompat.ToMinimalBytes(value.ModPow(exponent, modulus));

            if (result.Length < KeySizeValue / 8)
            {
                byte[] padded = new byte[KeySizeValue / 8];
                PlatformUtil.CopyBytes(result, 0, padded, padded.Length - result.Length, result.Length);
                result = padded;
            }
            return result;
        }
        /// <summary>
        /// Throws up front only when both the d-and-n data and the CRT data are missing, and then
        /// prefers CRT. Worked example with p=5, q=3, dP=3, dQ=1, qInv=2 and input 7: modP=343 mod
        /// 5=3, modQ=7 mod 3=1, h=(3-1)·2 mod 5=4, result=1+3·4=13. That matches 7^3 mod 15.
        /// </summary>
        private byte[] PrivateKeyOperation(byte[] input)
        {
            // decrypt, either with CRT or d and n
            // assumes input is same size as key
            if (privateExponent == null || modulus == null)
            {
                if (primeP == null || primeQ == null || inverseQ == null)
                    throw new CryptographicException("RSA parameters not set (private key data missing).");
            }

            BigNumber value = new BigNumber(1, input);

            byte[] result = null;
            // do the decryption
            if (crtDp != null && crtDq != null && primeP != null && primeQ != null && inverseQ != null)
            {
                // do decryption with p, q, CRT inverse, CRT dP, CRT dQ

                BigNumber modP = value.ModPow(crtDp, primeP);
                BigNumber modQ = value.ModPow(crtDq, primeQ);

                // The CRT recombination is h = (m1 − m2)·qInv mod p followed by m2 + q·h. This
                // gives the full residue modulo p·q without exponentiating modulo n.
                BigNumber h = modP.Subtract(modQ).Multiply(inverseQ).Mod(primeP);
                BigNumber hq = primeQ.Multiply(h);
                result = modQ.Add(hq).ToByteArrayUnsigned();
            }
            else if (privateExponent != null && modulus != null)
            {
                // do decryption with the private exponent and the modulus
                result = value.ModPow(privateExponent, modulus).ToByteArrayUnsigned();
            }
            else
                throw new CryptographicException("RSA parameters not set (private key data missing).");

            // strip a leading zero byte

            if (result[0] == 0)
            {
                // Drops one leading zero byte, so the output length varies and can be shorter than
                // the key. Each caller restores the key length by right-aligning the result into a
                // key-sized block or by using PadToLength.
                byte[] trimmed = new byte[result.Length - 1];
                System.Array.Copy(result, 1, trimmed, 0, trimmed.Length);
                result = trimmed;
            }
            return result;
        }
        /// <summary>
        /// Hash length defaults to 20 bytes when no hash is given. The key must hold at least 2h+2
        /// bytes: a 1024-bit key (128 bytes) with a 32-byte hash passes, since 128 ≥ 66.
        /// </summary>
        internal byte[] DecryptOaep(byte[] data, byte[] label, object halg, string mgfHashName)
        {
            if (data == null)
            {
                throw new ArgumentNullException("rgb");
            }
            if (modulus == null)
            {
                throw new CryptographicException("RSA parameters not set.");
            }

            int hashLength = 20;
            HashAlgorithm hash = null;
            if (halg != null)
            {
                hash = ResolveHashAlgorithm(halg);
                hashLength = CryptoCompat.GetHashSize(hash) / 8;
            }
            int keyLength = (modulus.GetBitLength() + 7) / 8;
            if (keyLength < 2 * hashLength + 2)
            {
                throw new CryptographicException("RSA key too short.");
            }

            // The private result can be shorter than the key because leading zeros were dropped.
            // The next copy right-aligns it so the block layout is positional again.
            byte[] decrypted = PrivateKeyOperation(data);
            if (decrypted.Length > keyLength)
            {
                throw new CryptographicException("Invalid cipher text length.");
            }

            byte[] block = new byte[keyLength];
            Array.Copy(decrypted, 0, block, keyLength - decrypted.Length, decrypted.Length);

            // Without an MGF hash name the mask generator keeps its own default hash. Errors from
            // SetHashName are rethrown as CryptographicException carrying the same message.
            SeedDeriveBytes mgf = new SeedDeriveBytes();
            if (!StringUtil.IsNullOrEmpty(mgfHashName))
            {
                try
                {
                    mgf.SetHashName(mgfHashName);
                }
                catch (Exception ex)
                {
                    throw new CryptographicException(ex.Message);
                }
            }

            // The block holds the leading byte Y, then the masked seed (h bytes), then the masked
            // DB (k−h−1 bytes). The seed is recovered first with a mask derived from the masked
            // DB, and the DB is then unmasked with a mask derived from the seed, reversing the
            // encryption order.
            byte[] maskedDb = new byte[keyLength - hashLength - 1];
            Array.Copy(block, hashLength + 1, maskedDb, 0, keyLength - hashLength - 1);
            byte[] seedMask = mgf.DeriveBytes(maskedDb, hashLength);
            byte[] seed = new byte[hashLength];
            int index = 0;
            for (; index < hashLength; index++)
            {
                seed[index] = (byte)(block[index + 1] ^ seedMask[index]);
            }
            byte[] dbMask = mgf.DeriveBytes(seed, maskedDb.Length);
            index = 0;
            for (; index < maskedDb.Length; index++)
            {
                maskedDb[index] ^= dbMask[index];
            }
            // check collects every failure without branching: the leading byte must be zero, the
            // label hash must match, and the separator must be 1. Any nonzero bit fails the
            // decryption with a single exception.
            int check = block[0];
            byte[] labelHash = null;
            // A null label and an empty label are treated alike. The precomputed empty-input hash
            // is chosen by hash length, and any length not listed falls back to the SHA-1 value.
            if (label == null || label.Length == 0)
            {
                if (hashLength == 20)
                {
                    labelHash = EmptySha1Hash;
                }
                else if (hashLength == 28)
                {
                    labelHash = EmptySha224Hash;
                }
                else if (hashLength == 32)
                {
                    labelHash = EmptySha256Hash;
                }
                else if (hashLength == 48)
                {
                    labelHash = EmptySha384Hash;
                }
                else if (hashLength == 64)
                {
                    labelHash = EmptySha512Hash;
                }
                else
                    labelHash = EmptySha1Hash;
            }
            else if (hash != null)
            {
                // A nonempty label is hashed with the resolved algorithm, or with SHA-1 when no
                // algorithm was given, matching the 20-byte default length.
                labelHash = hash.ComputeHash(label);
            }
            else
                labelHash = SHA1.Create().ComputeHash(label);

            index = 0;
            for (; index < hashLength; index++)
            {
                check |= maskedDb[index] ^ labelHash[index];
            }
            // Skips the zero padding after the label hash. The bound stops index at the last DB
            // position, so the byte tested against 1 always exists, even when the padding runs to
            // the end.
            index = hashLength;
            for (; index < keyLength - hashLength - 2; index++)
            {
                if (maskedDb[index] != 0)
                {
                    break;
                }
            }
            check |= maskedDb[index] ^ 1;

            if (check != 0)
            {
                throw new CryptographicException("Invalid cipher text length.");
            }

            // The message starts right after the 1 separator. It is empty when the separator is
            // the last DB byte.
            index++;
            byte[] result = new byte[maskedDb.Length - index];
            Array.Copy(maskedDb, index, result, 0, maskedDb.Length - index);
            return result;
        }
        /// <summary>
        /// Expects the block 00 02 PS 00 M, where PS is at least eight nonzero bytes. The minimum
        /// key length of 11 bytes leaves room for that framing with an empty message.
        /// </summary>
        internal byte[] DecryptPkcs1(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("rgb");
            }
            if (modulus == null)
            {
                throw new CryptographicException("RSA parameters not set.");
            }
            int keyLength = (modulus.GetBitLength() + 7) / 8;
            if (keyLength < 11)
            {
                throw new CryptographicException("RSA key too short to decrypt message.");
            }
            byte[] decrypted = PrivateKeyOperation(data);
            if (decrypted.Length > keyLength)
            {
                throw new CryptographicException(InvalidCipherTextMessage);
            }
            byte[] block = PadToLength(decrypted, keyLength);
            int separator = 0;
            // Finds the first zero byte from index 2 without data-dependent branches. (b | −b) >>
            // 31 is −1 for a nonzero b and 0 for zero, so isZero becomes 1 only on a zero byte.
            // notFound stays 1 while separator is still 0. For example, if the first zero sits at
            // index 10, separator becomes 10 and later zeros leave it unchanged.
            for (int i = 2; i < block.Length; i++)
            {
                int isZero = ((block[i] | -block[i]) >> 31) + 1;
                int notFound = ((separator | -separator) >> 31) + 1;
                separator |= i & -(isZero & notFound);
            }
            // A block is rejected when its first byte is nonzero, when its second byte is not 2,
            // or when the separator is below 10. A separator below 10 means fewer than eight
            // padding bytes, and a separator of 0 means none was found. For example, a separator
            // of 9 gives (9−10) >> 31 = −1, which is nonzero.
            int invalid = block[0] | (block[1] ^ 2) | ((separator - 10) >> 31);
            if (invalid != 0)
            {
                throw new CryptographicException(InvalidCipherTextMessage);
            }
            // The message length is k − separator − 1. It is zero when the separator is the final
            // byte.
            byte[] result = new byte[block.Length - separator - 1];
            Array.Copy(block, separator + 1, result, 0, result.Length);
            return result;
        }
        /// <summary>
        /// Passes no label, hash or MGF name, so OAEP runs with its 20-byte default and an empty
        /// label.
        /// </summary>
        public byte[] DecryptByPadding(byte[] data, bool useOaep)
        {
            return DecryptOaepOrPkcs1(data, useOaep, null, null, null);
        }
        public byte[] DecryptOaepOrPkcs1(byte[] data, bool useOaep, byte[] label, object halg, string mgfHashName)
        {
            if (useOaep)
            {
                return DecryptOaep(data, label, halg, mgfHashName);
            }
            return DecryptPkcs1(data);
        }
        /// <summary>
        /// The override applies PKCS#1 v1.5 unpadding rather than returning the raw private-key
        /// result.
        /// </summary>
        public override byte[] DecryptValue(byte[] rgb)
        {
            return DecryptPkcs1(rgb);
        }
        /// <summary>
        /// The message may be at most k−2h−2 bytes. A 256-byte key with a 20-byte hash therefore
        /// takes at most 214 bytes.
        /// </summary>
        internal byte[] OaepEncrypt(byte[] data, byte[] paddingString, byte[] label, object halg, string mgfHashName)
        {
            if (data == null)
            {
                throw new ArgumentNullException("rgb");
            }
            if (modulus == null)
            {
                throw new CryptographicException("RSA parameters not set.");
            }
            int hashLength = 20;
            HashAlgorithm hash = null;
            if (halg != null)
            {
                hash = ResolveHashAlgorithm(halg);
                hashLength = CryptoCompat.GetHashSize(hash) / 8;
            }
            int keyLength = (modulus.GetBitLength() + 7) / 8;
            if (data.Length > keyLength - 2 * hashLength - 2)
            {
                throw new CryptographicException("Message too long.");
            }
            // DB is built as labelHash, then PS, then 0x01, then the message, for a total of k−h−1
            // bytes. It is later masked and placed after the masked seed.
            byte[] db = new byte[keyLength - hashLength - 1];
            byte[] labelHash = null;
            if (label == null || label.Length == 0)
            {
                if (hashLength == 20)
                {
                    labelHash = EmptySha1Hash;
                }
                else if (hashLength == 28)
                {
                    labelHash = EmptySha224Hash;
                }
                else if (hashLength == 32)
                {
                    labelHash = EmptySha256Hash;
                }
                else if (hashLength == 48)
                {
                    labelHash = EmptySha384Hash;
                }
                else if (hashLength == 64)
                {
                    labelHash = EmptySha512Hash;
                }
                else
                    labelHash = EmptySha1Hash;
            }
            else if (hash != null)
            {
                labelHash = hash.ComputeHash(label);
            }
            else
                labelHash = SHA1.Create().ComputeHash(label);

            int offset = 0;
            Array.Copy(labelHash, 0, db, offset, labelHash.Length);
            offset += hashLength;
            // The padding run PS is normally zero bytes. An optional paddingString overwrites it
            // from the start, cut to the PS length. EncryptOaepOrPkcs1 always passes null.
            int paddingLength = keyLength - data.Length - 2 * hashLength - 2;
            if (paddingLength > 0 && paddingString != null)
            {
                if (paddingString.Length <= paddingLength)
                {
                    Array.Copy(paddingString, 0, db, offset, paddingString.Length);
                }
                else
                {
                    Array.Copy(paddingString, 0, db, offset, paddingLength);
                }
            }
            offset += paddingLength;
            db[offset++] = 1;
            Array.Copy(data, 0, db, offset, data.Length);
            SeedDeriveBytes mgf = new SeedDeriveBytes();
            if (!StringUtil.IsNullOrEmpty(mgfHashName))
            {
                try
                {
                    mgf.SetHashName(mgfHashName);
                }
                catch (Exception ex)
                {
                    throw new CryptographicException(ex.Message);
                }
            }
            // A fresh random seed of h bytes masks DB, and the masked DB in turn masks the seed.
            // DecryptOaep undoes the two steps in reverse order.
            byte[] seed = CryptoCompat.GenerateRandomBytes(hashLength);
            byte[] dbMask = mgf.DeriveBytes(seed, db.Length);
            int index = 0;
            for (; index < db.Length; index++)
            {
                db[index] ^= dbMask[index];
            }
            byte[] seedMask = mgf.DeriveBytes(db, hashLength);
            index = 0;
            for (; index < hashLength; index++)
            {
                seed[index] ^= seedMask[index];
            }
            // block[0] stays zero, which keeps the integer below 2^(8(k−1)). That value is never
            // above the modulus, whose top bit lies in byte 0.
            byte[] block = new byte[keyLength];
            Array.Copy(seed, 0, block, 1, hashLength);
            Array.Copy(db, 0, block, hashLength + 1, db.Length);
            return PublicKeyOperation(block);
        }
        /// <summary>
        /// Builds 00 02 PS 00 M with PS made of random nonzero bytes. A message needs at least 11
        /// bytes of overhead within the key length.
        /// </summary>
        internal byte[] EncryptPkcs1(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("rgb");
            }

            if (modulus == null)
            {
                throw new CryptographicException("RSA parameters not set.");
            }

            // size of the RSA key in bytes
            int keyLength = (modulus.GetBitLength() + 7) / 8;
            // length of pad is at least 11 bytes (2 + 8 for PS + 1 for terminator)
            if ((data.Length + 11) > keyLength)
                throw new CryptographicException("Message too long.");

            byte[] block = new byte[keyLength];
            block[1] = 0x02;
            // Build up the middle of this byte array of non-zero random bytes
            CryptoCompat.FillRandomBytesInternal(block, 2, keyLength - data.Length - 3);
            for (int index = 2; index < keyLength - data.Length - 1; index++)
            {
                if (block[index] == 0)
                    block[index] = 0x01;
            }
            Array.Copy(data, 0, block, keyLength - data.Length, data.Length);
            return PublicKeyOperation(block);
        }
        /// <summary>
        /// Uses the default OAEP parameters: an empty label and a 20-byte hash length.
        /// </summary>
        public byte[] EncryptByPadding(byte[] data, bool useOaep)
        {
            return EncryptOaepOrPkcs1(data, useOaep, null, null, null);
        }

        public byte[] EncryptOaepOrPkcs1(byte[] data, bool useOaep, byte[] label, object halg, string mgfHashName)
        {
            if (useOaep)
            {
                return OaepEncrypt(data, null, label, halg, mgfHashName);
            }
            return EncryptPkcs1(data);
        }
        /// <summary>
        /// The override applies PKCS#1 v1.5 padding before the public operation rather than
        /// exponentiating the raw input.
        /// </summary>
        public override byte[] EncryptValue(byte[] rgb)
        {
            return EncryptPkcs1(rgb);
        }
        /// <summary>
        /// Without a modulus, this generates a key with the bounded-prime generator unless
        /// skipGeneration is set. When skipGeneration is set, ExportParameters still runs and,
        /// finding no modulus, generates one through GenerateKeyPair.
        /// </summary>
        public RSAParameters ExportParametersOrGenerate(bool includePrivateParameters, bool skipGeneration)
        {
            if (modulus == null && !skipGeneration)
            {
                GenerateKeyPairFromBoundedPrime();
            }
            return ExportParameters(includePrivateParameters);
        }

        /// <summary>
        /// The modulus is exported in unsigned big-endian form and every other value in minimal
        /// form. Private fields are included only on request.
        /// </summary>
        public override RSAParameters ExportParameters(bool includePrivateParameters)
        {
            if (modulus == null)
            {
                GenerateKeyPair();
            }

            RSAParameters rsaparams = new RSAParameters();
            rsaparams.Modulus = modulus.ToByteArrayUnsigned();
            rsaparams.Exponent = CryptoCompat.ToMinimalBytes(exponent);
            if (includePrivateParameters)
            {
                rsaparams.P = CryptoCompat.ToMinimalBytes(primeP);
                rsaparams.Q = CryptoCompat.ToMinimalBytes(primeQ);
                rsaparams.DP = CryptoCompat.ToMinimalBytes(crtDp);
                rsaparams.DQ = CryptoCompat.ToMinimalBytes(crtDq);
                rsaparams.InverseQ = CryptoCompat.ToMinimalBytes(inverseQ);
                rsaparams.D = CryptoCompat.ToMinimalBytes(privateExponent);
            }

            return rsaparams;
        }

        /// <summary>
        /// Every validation, including the optional key-size check, runs before any field is
        /// assigned. A rejected parameter set therefore leaves the previous key intact.
        /// </summary>
        public override void ImportParameters(RSAParameters parameters)
        {
            // Fields not supplied are cleared, or derived from the supplied ones where possible.
            BigNumber mod = null, exp = null, dParam = null;

            if (parameters.Modulus == null)
                throw new CryptographicException("Missing RSA parameter: Modulus.");

            mod = new BigNumber(1, parameters.Modulus);
            if (mod.Equals(BigNumber.Zero))
                throw new CryptographicException("Invalid RSA parameter: Modulus cannot be zero.");

            if (parameters.Exponent == null && parameters.D == null)
                throw new CryptographicException("Missing RSA parameters: Public or Private exponent must be present.");

            if (parameters.Exponent != null)
            {
                exp = new BigNumber(1, parameters.Exponent);
                if (exp.Equals(BigNumber.Zero))
                    throw new CryptographicException("Invalid RSA parameter: Exponent cannot be zero.");
            }

            if (parameters.D != null)
            {
                dParam = new BigNumber(1, parameters.D);
                if (dParam.Equals(BigNumber.Zero))
                    throw new CryptographicException("Invalid RSA paramete: D cannot be zero.");
            }

            if (checkKeySize && !CryptoCompat.IsValidKeySize(LegalKeySizesValue, mod.GetBitLength()))
                CryptoCompat.ThrowInvalidKeySize(LegalKeySizesValue);

            // KeySizeValue becomes the exact bit length of the imported modulus, so a 1023-bit
            // modulus reports 1023.
            KeySizeValue = mod.GetBitLength();
            modulus = mod;
            exponent = exp;
            privateExponent = dParam;
            // Old CRT values are cleared first so they never combine with a new modulus. Arrays
            // that are null or empty both count as absent below.
            primeP = null;
            primeQ = null;
            crtDp = null;
            crtDq = null;
            inverseQ = null;

            // check P and Q for presence and length
            if (parameters.P != null && parameters.P.Length != 0)
                primeP = new BigNumber(1, parameters.P);

            if (parameters.Q != null && parameters.Q.Length != 0)
                primeQ = new BigNumber(1, parameters.Q);

            // Optional params
            if (parameters.DP != null && parameters.DP.Length != 0)
                crtDp = new BigNumber(1, parameters.DP);
            else if (privateExponent != null && primeP != null)
                crtDp = privateExponent.Mod(primeP.Subtract(BigNumber.One));

            // A missing DQ is derived as d mod (q−1) when D and Q exist, in the same way DP is
            // derived from P. Without D it stays null and the CRT path is unavailable.
            if (parameters.DQ != null && parameters.DQ.Length != 0)
                crtDq = new BigNumber(1, parameters.DQ);
            else if (privateExponent != null && primeQ != null)
                crtDq = privateExponent.Mod(primeQ.Subtract(BigNumber.One));

            // A missing InverseQ is derived as q⁻¹ mod p. For p=5 and q=3 that gives 2, since 3·2
            // = 6 ≡ 1 mod 5.
            if (parameters.InverseQ != null && parameters.InverseQ.Length != 0)
                inverseQ = new BigNumber(1, parameters.InverseQ);
            else if (primeP != null && primeQ != null)
                inverseQ = primeQ.ModInverse(primeP);
        }
        /// <summary>
        /// Builds 00 01 FF..FF 00 prefix hash and applies the private operation. Unless the prefix
        /// is empty, the hash length must equal the prefix's last byte. The key must exceed prefix
        /// plus hash by at least 11 bytes.
        /// </summary>
        private byte[] SignPkcs1Hash(byte[] hash, byte[] prefix)
        {
            if (hash == null)
            {
                throw new ArgumentNullException("rgbHash");
            }
            if (prefix.Length != 0 && hash.Length != prefix[prefix.Length - 1])
            {
                throw new CryptographicException("Hash size invalid.");
            }
            if (modulus == null)
            {
                throw new CryptographicException("RSA parameters not set.");
            }
            int keyLength = (modulus.GetBitLength() + 7) / 8;
            if (keyLength < prefix.Length + hash.Length + 11)
            {
                throw new CryptographicException("RSA key too short to sign message.");
            }
            byte[] block = new byte[keyLength];
            block[1] = 1;
            byte[] signature;
            // The reference comparison singles out MD5SHA1, whose block carries the bare
            // concatenated hash with no DigestInfo.
            if (prefix != Md5Sha1Prefix)
            {
                // prefixOffset is where the prefix begins. FF fills 2..prefixOffset−2 and index
                // prefixOffset−1 stays zero as the separator. For example, k=128 with a 19-byte
                // prefix and a 32-byte hash gives offset 77: FF at 2..75, zero at 76, prefix at
                // 77..95 and hash at 96..127.
                int prefixOffset = keyLength - prefix.Length - hash.Length;
                for (int i = 2; i < prefixOffset - 1; i++)
                {
                    block[i] = byte.MaxValue;
                }
                Array.Copy(prefix, 0, block, prefixOffset, prefix.Length);
                Array.Copy(hash, 0, block, prefixOffset + prefix.Length, hash.Length);
            }
            else
            {
                // Without a prefix, paddingLength = k−hash−3. With k=128 and a 20-byte hash there
                // are 105 FF bytes at 2..106, a zero at 107 and the hash at 108..127.
                int paddingLength = keyLength - hash.Length - 3;
                for (int j = 2; j < paddingLength + 2; j++)
                {
                    block[j] = byte.MaxValue;
                }
                Array.Copy(hash, 0, block, paddingLength + 3, hash.Length);
            }
            signature = PrivateKeyOperation(block);
            // PrivateKeyOperation may drop leading zeros, so the signature is padded back to
            // exactly keyLength bytes.
            return PadToLength(signature, keyLength);
        }

        /// <summary>
        /// Left-pads with zeros to the given length. An array already at least that long is
        /// returned as the same instance, unchanged.
        /// </summary>
        private byte[] PadToLength(byte[] data, int length)
        {
            if (data.Length < length)
            {
                byte[] padded = new byte[length];
                Array.Copy(data, 0, padded, length - data.Length, data.Length);
                data = padded;
            }
            return data;
        }
        /// <summary>
        /// An MGF hash name is required. The encoding is sized to one bit less than the modulus so
        /// that the encoded integer stays below it.
        /// </summary>
        private byte[] SignPssHash(byte[] hash, object halg, string mgfHashName, int saltLength)
        {
            if (mgfHashName == null || mgfHashName.Length == 0)
            {
                throw new ArgumentNullException("mgf1HashAlg");
            }
            if (hash == null)
            {
                throw new ArgumentNullException("rgbHash");
            }
            if (modulus == null)
            {
                throw new CryptographicException("RSA parameters not set.");
            }
            byte[] encoded = EncodePss(hash, halg, mgfHashName, modulus.GetBitLength() - 1, saltLength);
            byte[] signature = PrivateKeyOperation(encoded);
            int keyLength = (modulus.GetBitLength() + 7) / 8;
            return PadToLength(signature, keyLength);
        }
        /// <summary>
        /// A negative salt length selects the hash output size. For example, a 2048-bit modulus
        /// gives emBits 2047 and emLen 256, and with a 32-byte hash and 32-byte salt this passes,
        /// since 256 ≥ 66.
        /// </summary>
        private byte[] EncodePss(byte[] hash, object halg, string mgfHashName, int emBits, int saltLength)
        {
            HashAlgorithm hashAlgorithm = ResolveHashAlgorithm(halg);
            int emLength = (emBits + 7) / 8;
            if (saltLength < 0)
            {
                saltLength = CryptoCompat.GetHashSize(hashAlgorithm) / 8;
            }
            if (emLength < hash.Length + saltLength + 2)
            {
                throw new CryptographicException("RSA key too short to sign message.");
            }
            byte[] salt = new byte[0];
            if (saltLength > 0)
            {
                salt = CryptoCompat.GenerateRandomBytes(saltLength);
            }
            byte[] hPrime = new byte[hash.Length];
            byte[] zeroPadding = new byte[8];
            // Computes H' as the hash of eight zero bytes, the message hash and the salt, using
            // incremental transforms. The output buffer passed here is discarded, because hPrime
            // is taken from Hash after the final block.
            hashAlgorithm.TransformBlock(zeroPadding, 0, zeroPadding.Length, hPrime, 0);
            hashAlgorithm.TransformBlock(hash, 0, hash.Length, hPrime, 0);
            hashAlgorithm.TransformFinalBlock(salt, 0, salt.Length);
            hPrime = hashAlgorithm.Hash;
            // DB has emLen−hLen−1 bytes: zeros, then 0x01 at dbLength−saltLength−1, then the salt
            // at the end. It is XORed with a mask derived from H'.
            int dbLength = emLength - hash.Length - 1;
            SeedDeriveBytes maskGenerationMethod = new SeedDeriveBytes();
            try
            {
                maskGenerationMethod.SetHashName(mgfHashName);
            }
            catch (Exception ex)
            {
                throw new CryptographicException(ex.Message);
            }
            byte[] dbMask = maskGenerationMethod.DeriveBytes(hPrime, dbLength);
            byte[] db = new byte[dbLength];
            db[dbLength - saltLength - 1] = 1;
            Array.Copy(salt, 0, db, dbLength - saltLength, saltLength);
            for (int i = 0; i < dbLength; i++)
            {
                db[i] ^= dbMask[i];
            }
            // unusedBits is (modBits−1) & 7, since subtraction binds tighter than &. For a
            // 2048-bit modulus it is 7, so the mask 255 >> 1 clears the top bit of db[0] and keeps
            // the encoding below 2^emBits.
            int unusedBits = modulus.GetBitLength() - 1 & 7;
            if (unusedBits > 0)
            {
                db[0] &= (byte)(255 >> 8 - unusedBits);
            }
            byte[] encoded = new byte[dbLength + hPrime.Length + 1];
            Array.Copy(db, 0, encoded, 0, dbLength);
            Array.Copy(hPrime, 0, encoded, dbLength, hPrime.Length);
            // The trailer byte 188 ends every encoding, and VerifyPssEncoding rejects any encoding
            // that lacks it.
            encoded[encoded.Length - 1] = 188;
            return encoded;
        }
        /// <summary>
        /// Hashes the data with the resolved algorithm and signs with PKCS#1 v1.5, using the
        /// DigestInfo prefix that matches the hash type.
        /// </summary>
        public byte[] SignMessage(byte[] data, object halg)
        {
            HashAlgorithm hashAlgorithm = ResolveHashAlgorithm(halg);
            return SignPkcs1Hash(hashAlgorithm.ComputeHash(data), GetDigestInfoPrefix(hashAlgorithm));
        }

        /// <summary>
        /// Always uses PKCS#1 v1.5. The salt length of 0 passed here is ignored on that path.
        /// </summary>
        public byte[] SignRange(byte[] data, int offset, int count, object halg)
        {
            return SignRangeCore(data, offset, count, halg, false, "", 0);
        }

        /// <summary>
        /// A salt length of −1 makes a PSS signature use a salt as long as the hash output.
        /// </summary>
        public byte[] SignRangeWithPadding(byte[] data, int offset, int count, object halg, bool usePss, string mgfHashName)
        {
            return SignRangeCore(data, offset, count, halg, usePss, mgfHashName, -1);
        }
        public byte[] SignRangeCore(byte[] data, int offset, int count, object halg, bool usePss, string mgfHashName, int saltLength)
        {
            HashAlgorithm hashAlgorithm = ResolveHashAlgorithm(halg);
            if (usePss)
            {
                return SignPssHash(hashAlgorithm.ComputeHash(data, offset, count), halg, mgfHashName, saltLength);
            }
            return SignPkcs1Hash(hashAlgorithm.ComputeHash(data, offset, count), GetDigestInfoPrefix(hashAlgorithm));
        }
        /// <summary>
        /// Read failures from the stream are rethrown as CryptographicException. The stream is
        /// hashed from its current position.
        /// </summary>
        public byte[] SignStream(Stream input, object halg)
        {
            HashAlgorithm hashAlgorithm = ResolveHashAlgorithm(halg);
            try
            {
                return SignPkcs1Hash(hashAlgorithm.ComputeHash(input), GetDigestInfoPrefix(hashAlgorithm));
            }
            catch (IOException)
            {
                throw new CryptographicException("Cannot read from input stream.");
            }
        }

        public byte[] SignPkcs1ByName(byte[] hash, string hashName)
        {
            return SignPkcs1Hash(hash, GetDigestInfoPrefixByName(hashName));
        }
        /// <summary>
        /// In the PSS path the hash name doubles as the halg argument, which ResolveHashAlgorithm
        /// turns into an instance.
        /// </summary>
        public byte[] SignByNameWithPadding(byte[] hash, string hashName, bool usePss, string mgfHashName, int saltLength)
        {
            if (usePss)
            {
                return SignPssHash(hash, hashName, mgfHashName, saltLength);
            }
            return SignPkcs1Hash(hash, GetDigestInfoPrefixByName(hashName));
        }
        /// <summary>
        /// The caller supplies a hash that is already computed. The PSS path uses mgfHashName as
        /// both the hash algorithm and the MGF hash. The PKCS#1 path uses EmptyPrefix, giving 00 01
        /// FF..FF 00 hash with no DigestInfo.
        /// </summary>
        public byte[] SignRawHash(byte[] hash, bool usePss, string mgfHashName, int saltLength)
        {
            if (usePss)
            {
                return SignPssHash(hash, mgfHashName, mgfHashName, saltLength);
            }
            return SignPkcs1Hash(hash, EmptyPrefix);
        }
        public byte[] SignRawHashPkcs1(byte[] hash)
        {
            return SignRawHash(hash, false, "", -1);
        }
        /// <summary>
        /// A signature that is not exactly keyLength bytes throws rather than returning false. The
        /// recovered block is padded to keyLength before it is decoded.
        /// </summary>
        private bool VerifyPssHash(byte[] hash, object halg, string mgfHashName, byte[] signature, int saltLength)
        {
            if (hash == null)
            {
                throw new ArgumentNullException("rgbHash");
            }
            if (signature == null)
            {
                throw new ArgumentNullException("rgbSignature");
            }
            if (mgfHashName == null || mgfHashName.Length == 0)
            {
                throw new ArgumentNullException("mgf1HashAlg");
            }
            if (modulus == null)
            {
                throw new CryptographicException("RSA parameters not set.");
            }
            int keyLength = (modulus.GetBitLength() + 7) / 8;
            if (signature.Length != keyLength)
            {
                throw new CryptographicException("Invalid signature.");
            }
            byte[] decrypted = PublicKeyOperation(signature);
            return VerifyPssEncoding(hash, PadToLength(decrypted, keyLength), halg, mgfHashName, modulus.GetBitLength() - 1, saltLength);
        }
        /// <summary>
        /// Malformed encodings return false. The only exceptions come from resolving the hash or
        /// setting the MGF hash. The checks run in order: size, the 188 trailer, zero top bits,
        /// unmasking, the 0x01 marker, the salt length and the recomputed H'.
        /// </summary>
        private bool VerifyPssEncoding(byte[] hash, byte[] encoded, object halg, string mgfHashName, int emBits, int saltLength)
        {
            HashAlgorithm hashAlgorithm = ResolveHashAlgorithm(halg);
            int hashLength = hash.Length;
            int emLength = (emBits + 7) / 8;
            if (saltLength < 0)
            {
                saltLength = CryptoCompat.GetHashSize(hashAlgorithm) / 8;
            }
            if (emLength < hash.Length + saltLength + 2)
            {
                return false;
            }
            if (encoded[encoded.Length - 1] != 188)
            {
                return false;
            }
            int unusedBits = modulus.GetBitLength() - 1 & 7;
            // The shift happens in int, so for a 2048-bit modulus the mask 255 << 7 tests only bit
            // 7 of the first byte. With unusedBits 0 the whole first byte must be zero.
            if ((encoded[0] & (byte.MaxValue << unusedBits)) != 0)
            {
                return false;
            }
            int dbLength = emLength - hashLength - 1;
            byte[] maskedDb = new byte[dbLength];
            byte[] storedHash = new byte[hashLength];
            Array.Copy(encoded, 0, maskedDb, 0, maskedDb.Length);
            Array.Copy(encoded, maskedDb.Length, storedHash, 0, hashLength);
            SeedDeriveBytes maskGenerationMethod = new SeedDeriveBytes();
            try
            {
                maskGenerationMethod.SetHashName(mgfHashName);
            }
            catch (Exception ex)
            {
                throw new CryptographicException(ex.Message);
            }
            byte[] dbMask = maskGenerationMethod.DeriveBytes(storedHash, dbLength);
            byte[] db = new byte[dbLength];
            for (int i = 0; i < dbLength; i++)
            {
                db[i] = (byte)(maskedDb[i] ^ dbMask[i]);
            }
            if (unusedBits > 0)
            {
                db[0] &= (byte)(255 >> 8 - unusedBits);
            }
            int j;
            // Skips the zero run in the unmasked DB, stopping at the last index so that the marker
            // test always reads a valid position.
            for (j = 0; db[j] == 0 && j < dbLength - 1; j++)
            {
            }
            // The first nonzero byte must be the 0x01 marker. j then points at the first salt
            // byte.
            if (db[j++] != 1)
            {
                return false;
            }
            // With a salt length of 0, this check is skipped and an empty salt goes into the hash.
            if (saltLength > 0 && dbLength - j != saltLength)
            {
                return false;
            }
            byte[] salt = new byte[saltLength];
            Array.Copy(db, dbLength - saltLength, salt, 0, saltLength);
            byte[] zeroPadding = new byte[8];
            byte[] computedHash = new byte[hashLength];
            // The instance is reset before the incremental hash, so no earlier state mixes into
            // H'.
            hashAlgorithm.Initialize();
            hashAlgorithm.TransformBlock(zeroPadding, 0, zeroPadding.Length, computedHash, 0);
            hashAlgorithm.TransformBlock(hash, 0, hash.Length, computedHash, 0);
            hashAlgorithm.TransformFinalBlock(salt, 0, salt.Length);
            computedHash = hashAlgorithm.Hash;
            // Compares the stored and recomputed H' byte by byte, returning false at the first
            // difference.
            for (j = 0; j < storedHash.Length; j++)
            {
                if (storedHash[j] != computedHash[j])
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Expects 00 01 FF..FF 00 prefix hash. A wrong hash size or a key that is too short
        /// throws, while any block mismatch returns false. offset starts at the separator index, k
        /// − prefix − hash − 1.
        /// </summary>
        private bool VerifyPkcs1Hash(byte[] hash, byte[] prefix, byte[] signature, bool checkPrefix)
        {
            if (hash == null)
            {
                throw new ArgumentNullException("rgbHash");
            }
            if (signature == null)
            {
                throw new ArgumentNullException("rgbSignature");
            }
            if (hash.Length != prefix[prefix.Length - 1])
            {
                throw new CryptographicException("Invalid hash size.");
            }
            if (modulus == null)
            {
                throw new CryptographicException("RSA parameters not set.");
            }
            int keyLength = (modulus.GetBitLength() + 7) / 8;
            if (keyLength < prefix.Length + hash.Length + 11)
            {
                throw new CryptographicException("RSA key too short to decrypt message.");
            }
            byte[] block = PublicKeyOperation(signature);
            block = PadToLength(block, keyLength);
            if (block[0] != 0 || block[1] != 1)
            {
                return false;
            }
            int offset = keyLength - prefix.Length - hash.Length - 1;
            int i;
            for (i = 2; i < offset; i++)
            {
                if (block[i] != byte.MaxValue)
                {
                    return false;
                }
            }
            // When checkPrefix is false, or for MD5SHA1, the separator and prefix bytes are
            // skipped rather than compared, and only the padding and hash are checked.
            if (checkPrefix && prefix != Md5Sha1Prefix)
            {
                if (block[offset++] != 0)
                {
                    return false;
                }
                for (int j = 0; j < prefix.Length; j++)
                {
                    if (prefix[j] != block[offset + j])
                    {
                        return false;
                    }
                }
            }
            else
            {
                offset++;
            }
            offset += prefix.Length;
            for (i = 0; i < hash.Length; i++)
            {
                if (block[offset] != hash[i])
                {
                    return false;
                }
                offset++;
            }
            return true;
        }
        /// <summary>
        /// Verifies with PKCS#1 v1.5 and full prefix checking. The salt length of 0 passed here is
        /// unused on that path.
        /// </summary>
        public bool VerifyMessage(byte[] data, object halg, byte[] signature)
        {
            return VerifyCore(data, halg, signature, false, null, 0, true);
        }
        /// <summary>
        /// A salt length of −1 makes PSS expect a salt as long as the hash output.
        /// </summary>
        public bool VerifyMessageWithPadding(byte[] data, object halg, byte[] signature, bool usePss, string mgfHashName)
        {
            return VerifyCore(data, halg, signature, usePss, mgfHashName, -1, true);
        }
        public bool VerifyMessageWithLength(byte[] data, object halg, byte[] signature, bool usePss, string mgfHashName, int saltLength)
        {
            return VerifyCore(data, halg, signature, usePss, mgfHashName, saltLength, true);
        }
        /// <summary>
        /// Hashes the data once, then dispatches to PSS or PKCS#1 verification. The prefix comes
        /// from the resolved hash type.
        /// </summary>
        public bool VerifyCore(byte[] data, object halg, byte[] signature, bool usePss, string mgfHashName, int saltLength, bool checkPrefix)
        {
            HashAlgorithm hashAlgorithm = ResolveHashAlgorithm(halg);
            if (usePss)
            {
                return VerifyPssHash(hashAlgorithm.ComputeHash(data), halg, mgfHashName, signature, saltLength);
            }
            return VerifyPkcs1Hash(hashAlgorithm.ComputeHash(data), GetDigestInfoPrefix(hashAlgorithm), signature, checkPrefix);
        }

        /// <summary>
        /// Verifies with PKCS#1 v1.5 by hash name. The name is also passed as the MGF name, which
        /// the non-PSS path ignores.
        /// </summary>
        public bool VerifySignatureByName(byte[] hash, string hashName, byte[] signature)
        {
            return VerifyByNameWithPadding(hash, hashName, signature, false, hashName, 0);
        }
        public bool VerifyByNameWithPadding(byte[] hash, string hashName, byte[] signature, bool usePss, string mgfHashName, int saltLength)
        {
            return VerifyByNameCore(hash, hashName, signature, usePss, mgfHashName, saltLength, true);
        }
        public bool VerifyByNameCore(byte[] hash, string hashName, byte[] signature, bool usePss, string mgfHashName, int saltLength, bool checkPrefix)
        {
            if (usePss)
            {
                return VerifyPssHash(hash, hashName, mgfHashName, signature, saltLength);
            }
            return VerifyPkcs1Hash(hash, GetDigestInfoPrefixByName(hashName), signature, checkPrefix);
        }
        /// <summary>
        /// Resets every key field but keeps KeySizeValue. A later ExportParameters then generates a
        /// new key of that size.
        /// </summary>
        public void ClearKeys()
        {
            modulus = null;
            exponent = null;
            privateExponent = null;
            primeP = null;
            primeQ = null;
            inverseQ = null;
            crtDp = null;
            crtDq = null;
        }
        /// <summary>
        /// Fixes e at 65537 and draws P between the two bounds computed below, the upper one being
        /// the largest value of half the key size. Each retry draws a new Q. The larger prime is
        /// kept in primeP. Generation repeats until the modulus has exactly KeySizeValue bits and e
        /// is coprime to phi.
        /// </summary>
        private void GenerateKeyPairFromBoundedPrime()
        {
            exponent = new BigNumber("65537");
            RandomSource prng = new RandomSource();
            BigNumber two = BigNumber.ValueOf(2L);
            BigNumber lowerBound = BigNumber.ValueOf(182L).ShiftLeft(KeySizeValue / 2 - 8);
            BigNumber upperBound = two.Pow(KeySizeValue / 2).Subtract(BigNumber.One);
            primeP = CryptoCompat.FindPrimeInRange(lowerBound, upperBound, BigNumber.Zero, BigNumber.One, prng);
            BigNumber pMinusOne, qMinusOne, phi;
            while (true)
            {
                primeQ = new BigNumber(KeySizeValue / 2, 100, prng);
                if (primeP.CompareTo(primeQ) < 0)
                {
                    BigNumber swap = primeP;
                    primeP = primeQ;
                    primeQ = swap;
                }
                modulus = primeP.Multiply(primeQ);
                if (modulus.GetBitLength() != KeySizeValue)
                {
                    continue;
                }
                pMinusOne = primeP.Subtract(BigNumber.One);
                qMinusOne = primeQ.Subtract(BigNumber.One);
                phi = pMinusOne.Multiply(qMinusOne);
                if (exponent.Gcd(phi).Equals(BigNumber.One))
                {
                    break;
                }
            }
            // dP is computed as e⁻¹ mod (p−1). Since phi is a multiple of p−1, this equals d mod
            // (p−1), the value ImportParameters derives.
            privateExponent = exponent.ModInverse(phi);
            crtDp = exponent.ModInverse(pMinusOne);
            crtDq = exponent.ModInverse(qMinusOne);
            inverseQ = primeQ.ModInverse(primeP);
        }
        /// <summary>
        /// Both primes are random halves of the key size. Besides an exact modulus size and gcd(e,
        /// phi) = 1, a key is accepted only when d fills KeySizeValue/8 bytes. For a 1024-bit key,
        /// d must therefore have 1017 to 1024 bits.
        /// </summary>
        private void GenerateKeyPair()
        {
            exponent = new BigNumber("65537");
            RandomSource prng = new RandomSource();
            while (true)
            {
                primeP = new BigNumber(KeySizeValue / 2, 100, prng);
                primeQ = new BigNumber(KeySizeValue / 2, 100, prng);
                // Swapping keeps P as the larger prime, and InverseQ is then computed as q⁻¹ mod
                // p.
                if (primeP.CompareTo(primeQ) < 0)
                {
                    BigNumber swap = primeP;
                    primeP = primeQ;
                    primeQ = swap;
                }
                modulus = primeP.Multiply(primeQ);
                if (modulus.GetBitLength() != KeySizeValue)
                {
                    continue;
                }
                BigNumber pMinusOne = primeP.Subtract(BigNumber.One);
                BigNumber qMinusOne = primeQ.Subtract(BigNumber.One);
                BigNumber phi = pMinusOne.Multiply(qMinusOne);
                if (exponent.Gcd(phi).Equals(BigNumber.One))
                {
                    privateExponent = exponent.ModInverse(phi);
                    crtDp = exponent.ModInverse(pMinusOne);
                    crtDq = exponent.ModInverse(qMinusOne);
                    inverseQ = primeQ.ModInverse(primeP);
                }
                if (privateExponent != null && (privateExponent.GetBitLength() + 7) / 8 == KeySizeValue / 8)
                {
                    break;
                }
            }
        }
        public override string SignatureAlgorithm
        {
            get { return "RSA-PKCS1-KeyEx"; }
        }

        public override string KeyExchangeAlgorithm
        {
            get { return "http://www.w3.org/2000/09/xmldsig#rsa-sha1"; }
        }
        ~RsaManaged()
        {
            Dispose(false);
        }
        /// <summary>
        /// The override has an empty body, so disposal leaves the key fields set. ClearKeys is the
        /// member that resets them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
        }
    }
}
