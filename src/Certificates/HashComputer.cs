/*
 * Computes a message digest in pieces through IChunkStream. WriteString picks the algorithm by
 * name, WriteBytes feeds data and stores the digest on the final call, and ReadBytes returns the
 * stored digest. WriteString must come first, because WriteBytes and Flush use the algorithm field
 * it sets. Flush restarts the running hash without clearing the last stored digest. Clone copies
 * the running hash into a new instance, but only for a few algorithm types.
 */
using System;
namespace Certificates
{
    internal class HashComputer : IChunkStream
    {
        /// <summary>
        /// Null until WriteString succeeds, so WriteBytes or Flush called earlier fail with a
        /// NullReferenceException.
        /// </summary>
        System.Security.Cryptography.HashAlgorithm m_Hash;
        /// <summary>
        /// Digest from the last final WriteBytes call; an empty array until then.
        /// </summary>
        byte[] m_Value = new byte[0];

        public void WriteString(string oid)
        {
            // Matching is case-insensitive and culture-independent, so "SHA-256" and "sha256"
            // select the same class, and several names can map to one class.
            string lowerOId = oid.ToLower(System.Globalization.CultureInfo.InvariantCulture);
            if (lowerOId.Equals("sha1") || lowerOId.Equals("sha-1"))
            {
                m_Hash = new Sha1Hash();
            }
            else if (lowerOId.Equals("md2"))
            {
                m_Hash = new Md2Algorithm();
            }
            else if (lowerOId.Equals("md4"))
            {
                m_Hash = new Md4Algorithm();
            }
            else if (lowerOId.Equals("md5"))
            {
                m_Hash = new Md5Algorithm();
            }
            else if (lowerOId.Equals("md5sha1"))
            {
                m_Hash = new Md5Sha1Algorithm();
            }
            else if (lowerOId.Equals("sha224") || lowerOId.Equals("sha-224"))
            {
                m_Hash = new Sha224Hash();
            }
            else if (lowerOId.Equals("sha256") || lowerOId.Equals("sha-256"))
            {
                m_Hash = new Sha256Hash();
            }
            else if (lowerOId.Equals("sha384") || lowerOId.Equals("sha-384"))
            {
                m_Hash = new Sha384Hash();
            }
            else if (lowerOId.Equals("sha512") || lowerOId.Equals("sha-512"))
            {
                m_Hash = new Sha512Hash();
            }
            else if (lowerOId.Equals("sha512/224") || lowerOId.Equals("sha-512/224"))
            {
                m_Hash = new Sha512_224Hash();
            }
            else if (lowerOId.Equals("sha512/256") || lowerOId.Equals("sha-512/256"))
            {
                m_Hash = new Sha512_256Hash();
            }
            else if (lowerOId.Equals("ripemd160") || lowerOId.Equals("ripemd-160")
                || lowerOId.Equals("md160"))
            {
                m_Hash = new RipeMd160Hasher();
            }
            else if (lowerOId.Equals("sha3_224") || lowerOId.Equals("sha3-224"))
            {
                m_Hash = new Sha3_224Hash();
            }
            else if (lowerOId.Equals("sha3_256") || lowerOId.Equals("sha3-256"))
            {
                m_Hash = new Sha3_256Hash();
            }
            else if (lowerOId.Equals("sha3_384") || lowerOId.Equals("sha3-384"))
            {
                m_Hash = new Sha3_384Hash();
            }
            else if (lowerOId.Equals("sha3_512") || lowerOId.Equals("sha3-512"))
            {
                m_Hash = new KeccakHash();
            }
            else if (lowerOId.Equals("keccak224"))
            {
                // The keccak names reuse the SHA-3 size classes with SetKeccakPadding(true) called
                // on them.
                m_Hash = new Sha3_224Hash();
                ((Sha3_224Hash)m_Hash).SetKeccakPadding(true);
            }
            else if (lowerOId.Equals("keccak256"))
            {
                m_Hash = new Sha3_256Hash();
                ((Sha3_256Hash)m_Hash).SetKeccakPadding(true);
            }
            else if (lowerOId.Equals("keccak384"))
            {
                m_Hash = new Sha3_384Hash();
                ((Sha3_384Hash)m_Hash).SetKeccakPadding(true);
            }
            else if (lowerOId.Equals("keccak512"))
            {
                m_Hash = new KeccakHash();
                ((KeccakHash)m_Hash).SetKeccakPadding(true);
            }
            else if (lowerOId.Equals("shake256"))
            {
                m_Hash = new Keccak512Hash();
            }
            else if (lowerOId.Equals("shake128"))
            {
                m_Hash = new Shake128Hash();
            }
            else if (lowerOId.Equals("blake2b"))
            {
                m_Hash = new Blake2bAlgorithm();
            }
            else
            {
                // Any unlisted name throws, leaving m_Hash as it was before the call.
                throw
                    new System.Security.Cryptography.CryptographicException(
                        "Could not create hash algorithm: \"" + oid + "\" not supported.");
            }

            // Initializes the newly chosen algorithm so the next WriteBytes starts a fresh digest.
            m_Hash.Initialize();
        }

        public void WriteBytes(byte[] input, int offset, int length, bool final)
        {
            if (final)
            {
                // Only the final call produces a digest. m_Value is replaced with the algorithm's
                // Hash and keeps it until the next final call.
                m_Hash.TransformFinalBlock(input, offset, length);
                m_Value = m_Hash.Hash;
            }
            else
                m_Hash.TransformBlock(input, offset, length, null, 0);
        }

        public void Flush()
        {
            // Restarts the running digest; m_Value still holds the previous result.
            m_Hash.Initialize();
        }

        public byte[] ReadBytes()
        {
            return m_Value;
        }

        public IChunkStream Clone()
        {
            HashComputer o = new HashComputer();
            try
            {
                // Only these five types, or types derived from them, are cloned. Any other
                // algorithm reaches the throw below.
                if (m_Hash is Md5Algorithm)
                {
                    o.m_Hash = (System.Security.Cryptography.HashAlgorithm)((Md5Algorithm)m_Hash).Clone();
                }
                else if (m_Hash is Sha1Hash)
                {
                    o.m_Hash = (System.Security.Cryptography.HashAlgorithm)((Sha1Hash)m_Hash).Clone();
                }
                else if (m_Hash is Sha256Hash)
                {
                    o.m_Hash = (System.Security.Cryptography.HashAlgorithm)((Sha256Hash)m_Hash).Clone();
                }
                else if (m_Hash is Sha512Hash)
                {
                    o.m_Hash = (System.Security.Cryptography.HashAlgorithm)((Sha512Hash)m_Hash).Clone();
                }
                else if (m_Hash is RipeMd160Hasher)
                {
                    o.m_Hash = (System.Security.Cryptography.HashAlgorithm)((RipeMd160Hasher)m_Hash).Clone();
                }
                else
                {
                    throw new CngException("Cannot create hash algorithm.");
                }
            }
            catch( Exception e )
            {
                // Every failure, including the CngException thrown just above, is wrapped in a new
                // CngException, so callers see one exception type.
                throw new CngException(e);
            }

            // The copy's m_Value starts empty, since only the hash object is carried over.
            return o;
        }


    }
}
