/*
 * Wraps a .NET HashAlgorithm behind IChunkStream. WriteString selects and initializes the hash by
 * name, and WriteBytes feeds data in chunks, with the last chunk marked final. ReadBytes returns
 * the digest captured at that final chunk. WriteString must run first, because the other methods
 * use the hash it creates.
 */
using System;
using System.Security.Cryptography;

namespace Certificates
{
    internal class DigestWrapper : IChunkStream
    {
        protected HashAlgorithm hashAlgorithm;
        /// <summary>
        /// Stays empty until a final WriteBytes call, so ReadBytes before then returns a
        /// zero-length array.
        /// </summary>
        protected byte[] hashValue = new byte[0];

        /// <summary>
        /// The SHA-2 providers are resolved by assembly-qualified name when the class loads;
        /// Type.GetType leaves a field null if that type cannot be loaded.
        /// </summary>
        protected static readonly Type sha256Type = Type.GetType(
            "System.Security.Cryptography.SHA256CryptoServiceProvider, System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");

        protected static readonly Type sha384Type = Type.GetType(
            "System.Security.Cryptography.SHA384CryptoServiceProvider, System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");

        protected static readonly Type sha512Type = Type.GetType(
            "System.Security.Cryptography.SHA512CryptoServiceProvider, System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");

        public virtual void WriteString( string name)
        {
            string lowerName = name.ToLower();
            if (lowerName.Equals("sha1"))
            {
                hashAlgorithm = new SHA1CryptoServiceProvider();
            }
            else if (lowerName.Equals("sha256") || lowerName.Equals("sha-256"))
            {
                hashAlgorithm = (HashAlgorithm) Activator.CreateInstance(sha256Type);
            }
            else if (lowerName.Equals("sha384") || lowerName.Equals("sha-384"))
            {
                hashAlgorithm = (HashAlgorithm) Activator.CreateInstance(sha384Type);
            }
            else if (lowerName.Equals("sha512") || lowerName.Equals("sha-512"))
            {
                hashAlgorithm = (HashAlgorithm) Activator.CreateInstance(sha512Type);
            }
            else if (lowerName.Equals("md5"))
            {
                hashAlgorithm = new MD5CryptoServiceProvider();
            }
            else
            {
                throw new CryptographicException("Could not create hash algorithm: \"" + name + "\" not supported.");
            }

            hashAlgorithm.Initialize();
        }

        public void WriteBytes( byte[] buffer, int offset, int count, bool final)
        {
            if (final)
            {
                hashAlgorithm.TransformFinalBlock(buffer, offset, count);
                // The digest is copied into this field so it can still be read after Flush resets
                // the hash.
                hashValue = hashAlgorithm.Hash;
            }
            else
            {
                hashAlgorithm.TransformBlock(buffer, offset, count, null, 0);
            }
        }

        public void Flush()
        {
            // Resets the hash for a new message but keeps hashValue, so ReadBytes returns the
            // previous digest until the next final write.
            hashAlgorithm.Initialize();
        }

        public byte[] ReadBytes()
        {
            return hashValue;
        }

        public IChunkStream Clone()
        {
            throw new CngException(
                "The clone method is not supported in .NET platform implementation");
        }
    }
}
