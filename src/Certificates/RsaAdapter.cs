/*
 * Wraps an RsaManaged instance behind IRsaKeyHolder. It passes encryption, decryption, signing and
 * verification to that instance and keeps the last imported RSAParameters in a field.
 */
using System.Security.Cryptography;

namespace Certificates
{
    internal class RsaAdapter : IRsaKeyHolder
    {
        /// <summary>
        /// Default struct until ImportRsaKey. ExportRsaKeyAt and ClearRsaKey act on the algorithm
        /// and leave this field unchanged.
        /// </summary>
        private RSAParameters key;

        public void ImportRsaKey(RSAParameters p)
        {
            // Each imported key goes to a new algorithm instance, so state set on the previous
            // one, such as KeySize from ExportRsaKeyAt, is dropped.
            this.CSP = new RsaManaged();
            this.CSP.ImportParameters(p);
            this.key = p;
        }

        public RSAParameters ExportRsaKey()
        {
            return key;
        }

        public RSAParameters ExportRsaKeyAt(int bits)
        {
            // KeySize is set on the current algorithm before exporting and remains set afterwards.
            this.CSP.KeySize = bits;

            return CSP.ExportParametersOrGenerate(true, false);
        }

        public void ClearRsaKey()
        {
            CSP.ClearKeys();
        }

        public byte[] EncryptData(byte[] data, bool useOaep, byte[] label, string hashName, string paddingName)
        {
            return CSP.EncryptOaepOrPkcs1(data, useOaep, label, hashName, paddingName);
        }

        public byte[] DecryptData(byte[] data, bool useOaep, byte[] label, string hashName, string paddingName)
        {
            return CSP.DecryptOaepOrPkcs1(data, useOaep, label, hashName, paddingName);
        }

        public byte[] SignHash(byte[] hash, string hashName, bool usePss, string paddingName, int saltLength)
        {
            return CSP.SignByNameWithPadding(hash, hashName, usePss, paddingName, saltLength);
        }

        public bool VerifyHashSignature(byte[] signature, byte[] hash, string hashName, bool usePss, string paddingName, int saltLength, bool strict)
        {
            return CSP.VerifyByNameCore(hash, hashName, signature, usePss, paddingName, saltLength, strict);
        }

        RsaManaged CSP = new RsaManaged();
    }
}
