/*
 * Declares a DSA signer that imports and exports DSAParameters and signs and verifies data by hash
 * algorithm name.
 */
using System.Security.Cryptography;

namespace Sftp
{
    public interface IDsaSigner
    {
        void ImportParameters(DSAParameters parameters);
        void Reset();
        DSAParameters ExportParameters();
        DSAParameters ExportPartial(int part);
        byte[] SignData(byte[] data, string hashAlgorithm, int option);
        bool VerifyData(byte[] data, byte[] signature, string hashAlgorithm);
    }
}
