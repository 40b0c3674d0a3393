/*
 * Wraps RSACryptoServiceProvider behind IRsaKeyHolder. It keeps the active provider, the last
 * imported parameters and their modulus size in bits. Import replaces the provider with the
 * normalized key. ExportRsaKeyAt and ClearRsaKey replace it with a provider holding a new key of
 * the requested or imported size.
 */
using System.Security.Cryptography;

namespace Certificates {
    public class RsaFipsEngine : IRsaKeyHolder {
        private RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
        private RSAParameters parameters;
        private int keySize;

        public void ImportRsaKey(RSAParameters rsaParameters) {
            CryptoCompat.NormalizeRsaParameters(ref rsaParameters);
            rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(rsaParameters);
            parameters = rsaParameters;
            // Converts the modulus byte count to bits, e.g. 128 bytes gives 128*8 =
            // 1024, which is then passed as a key size.
            keySize = parameters.Modulus.Length * 8;
        }

        /// <summary>
        /// Returns the parameters from the last import rather than the provider's current key, so
        /// after ExportRsaKeyAt or ClearRsaKey the two differ.
        /// </summary>
        public RSAParameters ExportRsaKey() {
            return parameters;
        }

        /// <summary>
        /// The new provider becomes the active key for later encrypt, decrypt, sign and verify
        /// calls, and its private parameters are returned.
        /// </summary>
        public RSAParameters ExportRsaKeyAt(int size) {
            rsa = new RSACryptoServiceProvider(size);
            return rsa.ExportParameters(true);
        }

        /// <summary>
        /// Replaces the active key with a fresh one of the size recorded at import.
        /// </summary>
        public void ClearRsaKey() {
            rsa = new RSACryptoServiceProvider(keySize);
        }

        public byte[] EncryptData(byte[] data, bool useOaep, byte[] label, string hashName, string mgfHashName) {
            return rsa.Encrypt(data, useOaep);
        }

        public byte[] DecryptData(byte[] data, bool useOaep, byte[] label, string hashName, string mgfHashName) {
            return rsa.Decrypt(data, useOaep);
        }

        public byte[] SignHash(byte[] hash, string hashAlgorithm, bool usePss, string mgfHashName, int saltLength) {
            return rsa.SignHash(hash, hashAlgorithm);
        }

        public bool VerifyHashSignature(byte[] signature, byte[] hash, string hashAlgorithm, bool usePss, string mgfHashName, int saltLength, bool strict) {
            return rsa.VerifyHash(hash, hashAlgorithm, signature);
        }
    }
}
