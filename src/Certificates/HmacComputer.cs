/*
 * Computes a keyed MAC in pieces. SetAlgorithm selects an HMAC variant by name and key, MacBlock
 * feeds whole arrays and stores the MAC on the final call, and GetMac returns the stored value.
 * SetAlgorithm must be called before MacBlock or Reset, which both use the algorithm it creates.
 */
using System;
namespace Certificates
{
    internal class HmacComputer : IMacComputer
    {
        private System.Security.Cryptography.KeyedHashAlgorithm m_Hash;
        private byte[] m_Value = new byte[0];

        public void SetAlgorithm(string oid, byte[] key)
        {

            // Names are matched case-insensitively with the invariant culture. An unlisted name
            // throws and keeps the previous algorithm.
            string lowerOId = oid.ToLower(System.Globalization.CultureInfo.InvariantCulture);
            if (lowerOId.Equals("hmacsha1"))
            {
                m_Hash = new HmacSha1(key);
            }
            else if (lowerOId.Equals("hmacmd5"))
            {
                m_Hash = new HmacMd5(key);
            }
            else if (lowerOId.Equals("hmacsha256"))
            {
                m_Hash = new HmacSha256(key);
            }
            else if (lowerOId.Equals("hmacsha224"))
            {
                m_Hash = new HmacSha224(key);
            }
            else if (lowerOId.Equals("hmacsha384"))
            {
                m_Hash = new HmacSha384(key);
            }
            else if (lowerOId.Equals("hmacsha512"))
            {
                m_Hash = new HmacSha512(key);
            }
            else if (lowerOId.Equals("hmacripemd160"))
            {
                m_Hash = new HmacRipemd160(key);
            }
            else
            {
                throw
                    new System.Security.Cryptography.CryptographicException(
                        "Could not create keyed hash algorithm: \"" + oid + "\" not supported.");
            }

            m_Hash.Initialize();
        }

        public void MacBlock(byte[] input, bool final)
        {
            if (final)
            {
                // Always processes the entire array, so callers must pass exactly the bytes to
                // authenticate.
                m_Hash.TransformFinalBlock(input, 0, input.Length);
                m_Value = m_Hash.Hash;
            }
            else
                m_Hash.TransformBlock(input, 0, input.Length, null, 0);
        }

        public void Reset()
        {
            // Restarts the running MAC but leaves the last stored value in m_Value.
            m_Hash.Initialize();
        }

        public byte[] GetMac()
        {
            return m_Value;
        }
    }
}
