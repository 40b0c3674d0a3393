/*
 * Computes HMAC over a configurable hash. The hash name sets the block size and creates two hash
 * instances, and the key is folded into inner and outer pads. HashCore starts the inner hash with
 * the inner pad and feeds it whole blocks from a buffer. HashFinal finishes the inner hash, then
 * hashes the outer pad followed by the inner digest. The key can change only before hashing starts
 * or after Initialize; the subclasses just fix the hash name.
 */
using System;
using System.Security.Cryptography;

namespace Certificates {
    internal abstract class HmacBase : KeyedHashAlgorithm, Sftp.IKeyedHash {
        /// <summary>
        /// 54 and 92 are 0x36 and 0x5C, XORed over every pad byte after the key is copied in.
        /// </summary>
        private const int InnerPadByte = 54;
        private const int OuterPadByte = 92;
        /// <summary>
        /// True from the first HashCore until Initialize or InitializeHash; while true, SetKey
        /// throws.
        /// </summary>
        private bool hashing;
        private HashAlgorithm innerHash;
        private HashAlgorithm outerHash;
        private string hashName;
        private byte[] innerPad;
        private byte[] outerPad;
        private int blockSize = 64;
        /// <summary>
        /// buffer gathers input until a full block is ready for innerHash; bufferCount is how many
        /// bytes it holds.
        /// </summary>
        private byte[] buffer;
        private int bufferCount;

        public static new HashAlgorithm Create() {
            return Create("HMACSHA1");
        }

        public static new HashAlgorithm Create(string algorithmName) {
            if (ByteArrayHelper.EqualsIgnoreCase(algorithmName, "HMACSHA1")) {
                return new HmacSha1();
            }
            if (ByteArrayHelper.EqualsIgnoreCase(algorithmName, "HMACMD5")) {
                return new HmacMd5();
            }
            if (ByteArrayHelper.EqualsIgnoreCase(algorithmName, "HMACSHA224")) {
                return new HmacSha224();
            }
            if (ByteArrayHelper.EqualsIgnoreCase(algorithmName, "HMACSHA256")) {
                return new HmacSha256();
            }
            if (ByteArrayHelper.EqualsIgnoreCase(algorithmName, "HMACSHA384")) {
                return new HmacSha384();
            }
            if (ByteArrayHelper.EqualsIgnoreCase(algorithmName, "HMACSHA512")) {
                return new HmacSha512();
            }
            if (ByteArrayHelper.EqualsIgnoreCase(algorithmName, "HMACRIPEMD160")) {
                return new HmacRipemd160();
            }
            throw new CryptographicException("Keyed hash algorithm " + algorithmName + " is not supported.");
        }

        protected HmacBase(string hashAlgorithm)
            : this(hashAlgorithm, null) {
        }

        /// <summary>
        /// Block size must be set before the key, since SetKey sizes the pads from it; the
        /// hash must exist before the key too, since long keys are hashed first.
        /// </summary>
        protected HmacBase(string hashAlgorithm, byte[] key) {
            ConfigureBlockSize(hashAlgorithm);
            InitializeHash(hashAlgorithm);
            SetKey(key);
        }

        /// <summary>
        /// Blocks are 64 bytes for SHA1, SHA224, SHA256, MD5 and RIPEMD160 and 128 for SHA384 and
        /// SHA512; any other name throws before the pads are touched. The pads are reallocated at
        /// the new size and stay empty until SetKey fills them.
        /// </summary>
        public void ConfigureBlockSize(string hashAlgorithm) {
            if (ByteArrayHelper.EqualsIgnoreCase(hashAlgorithm, "SHA1")) {
                blockSize = 64;
            } else if (ByteArrayHelper.EqualsIgnoreCase(hashAlgorithm, "SHA224")) {
                blockSize = 64;
            } else if (ByteArrayHelper.EqualsIgnoreCase(hashAlgorithm, "SHA256")) {
                blockSize = 64;
            } else if (ByteArrayHelper.EqualsIgnoreCase(hashAlgorithm, "SHA384")) {
                blockSize = 128;
            } else if (ByteArrayHelper.EqualsIgnoreCase(hashAlgorithm, "SHA512")) {
                blockSize = 128;
            } else if (ByteArrayHelper.EqualsIgnoreCase(hashAlgorithm, "MD5")) {
                blockSize = 64;
            } else {
                if (!ByteArrayHelper.EqualsIgnoreCase(hashAlgorithm, "RIPEMD160")) {
                    throw new CryptographicException("Keyed hash algorithm " + hashAlgorithm + " is not supported.");
                }
                blockSize = 64;
            }
            innerPad = new byte[blockSize];
            outerPad = new byte[blockSize];
        }

        public string GetHashName() {
            return hashName;
        }

        /// <summary>
        /// Creates separate inner and outer instances so the two passes share no state; the MAC
        /// size is taken from the outer one.
        /// </summary>
        public void InitializeHash(string hashAlgorithm) {
            hashName = hashAlgorithm;
            innerHash = CreateHash(hashName);
            outerHash = CreateHash(hashName);
            hashing = false;
            HashSizeValue = CryptoCompat.GetHashSize(outerHash);
            HashValue = new byte[HashSizeValue / 8];
        }

        protected virtual HashAlgorithm CreateHash(string hashAlgorithm) {
            return CryptoCompat.CreateHashAlgorithm(hashAlgorithm);
        }

        public override byte[] Key {
            get {
                return base.Key;
            }
            set {
                SetKey(value);
            }
        }

        /// <summary>
        /// A null key becomes empty; a key longer than the block is replaced by its digest; a
        /// shorter key is cloned. The pads are zeroed, the key copied in, then every byte XORed.
        /// For example, a 100-byte key with SHA256 becomes a 32-byte digest, zero-filled to 64.
        /// </summary>
        public void SetKey(byte[] key) {
            if (hashing) {
                throw new CryptographicException("Cannot set key once hashing has begun.");
            }
            if (key == null) {
                KeyValue = new byte[0];
            } else if (key.Length > blockSize) {
                KeyValue = innerHash.ComputeHash(key);
            } else {
                KeyValue = (byte[])key.Clone();
            }
            for (int i = 0; i < blockSize; i++) {
                outerPad[i] = 0;
                innerPad[i] = 0;
            }
            Array.Copy(KeyValue, 0, innerPad, 0, KeyValue.Length);
            Array.Copy(KeyValue, 0, outerPad, 0, KeyValue.Length);
            for (int i = 0; i < blockSize; i++) {
                innerPad[i] ^= InnerPadByte;
                outerPad[i] ^= OuterPadByte;
            }
        }

        public string HashName {
            get {
                return GetHashName();
            }
            // Reconfigures the block size and hashes, then re-derives the pads from the stored
            // KeyValue, which for a long key is its digest under the previous hash.
            set {
                ConfigureBlockSize(value);
                InitializeHash(value);
                SetKey(KeyValue);
            }
        }

        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
        }

        /// <summary>
        /// Resets bufferCount but not the buffer contents; the next HashCore starts a fresh inner
        /// hash with the inner pad.
        /// </summary>
        public override void Initialize() {
            hashing = false;
            bufferCount = 0;
            innerHash.Initialize();
            outerHash.Initialize();
        }

        /// <summary>
        /// The first call after Initialize starts innerHash with the inner pad block. Input is then
        /// gathered into block-sized chunks: with 64-byte blocks, 100 bytes send one full block to
        /// innerHash and leave 36 buffered.
        /// </summary>
        protected override void HashCore(byte[] data, int offset, int count) {
            if (!hashing) {
                innerHash.Initialize();
                innerHash.TransformBlock(innerPad, 0, blockSize, innerPad, 0);
                buffer = new byte[blockSize];
                hashing = true;
            }
            int processed = 0;
            while (processed < count) {
                int chunk = Math.Min(buffer.Length - bufferCount, count - processed);
                Array.Copy(data, offset + processed, buffer, bufferCount, chunk);
                bufferCount += chunk;
                processed += chunk;
                if (bufferCount == buffer.Length) {
                    innerHash.TransformBlock(buffer, 0, buffer.Length, buffer, 0);
                    bufferCount = 0;
                }
            }
        }

        /// <summary>
        /// Finishes the inner hash over the buffered tail, then computes H(outerPad || innerResult)
        /// and copies it into HashValue.
        /// </summary>
        protected override byte[] HashFinal() {
            innerHash.TransformFinalBlock(buffer, 0, bufferCount);
            bufferCount = 0;
            byte[] innerResult = CryptoCompat.GetHashValue(innerHash);
            outerHash.Initialize();
            outerHash.TransformBlock(outerPad, 0, blockSize, outerPad, 0);
            outerHash.TransformFinalBlock(innerResult, 0, innerResult.Length);
            Array.Copy(CryptoCompat.GetHashValue(outerHash), 0, HashValue, 0, HashSizeValue / 8);
            return HashValue;
        }
    }

    /// <summary>
    /// Each subclass below only fixes the hash name; the parameterless constructors pass a null
    /// key, which SetKey turns into an empty key.
    /// </summary>
    internal class HmacMd5 : HmacBase {
        public HmacMd5()
            : this(null) {
        }

        public HmacMd5(byte[] key)
            : base("MD5", key) {
        }
    }

    internal class HmacRipemd160 : HmacBase {
        public HmacRipemd160()
            : this(null) {
        }

        public HmacRipemd160(byte[] key)
            : base("RIPEMD160", key) {
        }
    }

    internal class HmacSha1 : HmacBase {
        public HmacSha1()
            : this(null) {
        }

        public HmacSha1(byte[] key)
            : base("SHA1", key) {
        }
    }

    internal class HmacSha224 : HmacBase {
        public HmacSha224()
            : this(null) {
        }

        public HmacSha224(byte[] key)
            : base("SHA224", key) {
        }
    }

    internal class HmacSha256 : HmacBase {
        public HmacSha256()
            : this(null) {
        }

        public HmacSha256(byte[] key)
            : base("SHA256", key) {
        }
    }

    internal class HmacSha384 : HmacBase {
        public HmacSha384()
            : this(null) {
        }

        public HmacSha384(byte[] key)
            : base("SHA384", key) {
        }
    }

    internal class HmacSha512 : HmacBase {
        public HmacSha512()
            : this(null) {
        }

        public HmacSha512(byte[] key)
            : base("SHA512", key) {
        }
    }
}
