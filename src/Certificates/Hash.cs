/*
 * Two adapters over hash back ends. HashSelector forwards chunked stream calls to an inner stream
 * that WriteString creates, choosing CngHash or DigestWrapper by a flag set beforehand.
 * HmacWrapper builds a keyed hash from a name and key, feeds it blocks, and keeps the MAC produced
 * by the final block.
 */
using System;
using System.Security.Cryptography;

namespace Certificates {
    internal class HashSelector : IChunkStream {
        private bool useFallback;
        private IChunkStream inner;

        public void SetUseFallback(bool value) {
            useFallback = value;
        }

        /// <summary>
        /// Each call builds a fresh inner stream, dropping earlier data, and SetUseFallback only
        /// affects the next WriteString; the other members use inner, so WriteString must come
        /// first.
        /// </summary>
        public void WriteString(string value) {
            if (useFallback) {
                inner = new CngHash();
            } else {
                inner = new DigestWrapper();
            }
            inner.WriteString(value);
        }

        public void WriteBytes(byte[] buffer, int offset, int count, bool final) {
            inner.WriteBytes(buffer, offset, count, final);
        }

        public void Flush() {
            inner.Flush();
        }

        public byte[] ReadBytes() {
            return inner.ReadBytes();
        }

        /// <summary>
        /// Returns the inner stream's clone rather than a HashSelector, so the copy carries no
        /// fallback flag.
        /// </summary>
        public IChunkStream Clone() {
            return inner.Clone();
        }
    }

    internal class HmacWrapper : IMacComputer {
        private KeyedHashAlgorithm hmac;
        private byte[] hash = new byte[0];

        /// <summary>
        /// The name is lower-cased first, so "HMACSHA256" and "hmacsha256" match alike. HMAC-SHA1
        /// is available everywhere; SHA-256/384/512 only on Windows with a major version above 5
        /// and not Windows CE; any other name throws.
        /// </summary>
        public void SetAlgorithm(string algorithm, byte[] key) {
            hmac = null;
            string name = algorithm.ToLower();
            if (name.Equals("hmacsha1")) {
                hmac = new HMACSHA1();
            }
            if (ConfigurableProvider.IsWindows()) {
                if (Environment.OSVersion.Version.Major > 5 && Environment.OSVersion.Platform != PlatformID.WinCE) {
                    if (name.Equals("hmacsha256")) {
                        hmac = new CngHmacSha256();
                    }
                    if (name.Equals("hmacsha384")) {
                        hmac = new CngHmacSha384();
                    }
                    if (name.Equals("hmacsha512")) {
                        hmac = new CngHmacSha512();
                    }
                }
            }
            if (hmac == null) {
                throw new CryptographicException("Could not create keyed hash algorithm: \"" + algorithm + "\" not supported.");
            }
            hmac.Key = key;
            hmac.Initialize();
        }

        public void MacBlock(byte[] data, bool final) {
            if (final) {
                hmac.TransformFinalBlock(data, 0, data.Length);
                // The digest is stored only on the final block; before that GetMac returns the
                // empty array or the previous result.
                hash = hmac.Hash;
                return;
            }
            hmac.TransformBlock(data, 0, data.Length, null, 0);
        }

        /// <summary>
        /// Restarts the MAC with the same key; the result of the last final block stays readable
        /// through GetMac.
        /// </summary>
        public void Reset() {
            hmac.Initialize();
        }

        public byte[] GetMac() {
            return hash;
        }
    }
}
