/*
 * Holds an RSA key as RSAParameters and can clear it or export it, either current or by index. It
 * encrypts, decrypts, signs hashes and verifies signatures. Padding is chosen through boolean
 * flags (useOaep, usePss) together with hash-name and padding strings, and signing also takes a
 * salt length. VerifyHashSignature adds a strict flag on top of the signing parameters.
 */
using System.Security.Cryptography;

namespace Certificates
{
    public interface IRsaKeyHolder
    {
        void ImportRsaKey(RSAParameters parameters);
        void ClearRsaKey();
        RSAParameters ExportRsaKey();
        RSAParameters ExportRsaKeyAt(int index);
        byte[] EncryptData(byte[] data, bool useOaep, byte[] label, string hashAlgorithm, string padding);
        byte[] DecryptData(byte[] data, bool useOaep, byte[] label, string hashAlgorithm, string padding);
        byte[] SignHash(byte[] hash, string hashAlgorithm, bool usePss, string padding, int saltLength);
        bool VerifyHashSignature(byte[] hash, byte[] signature, string hashAlgorithm, bool usePss, string padding, int saltLength, bool strict);
    }
}
