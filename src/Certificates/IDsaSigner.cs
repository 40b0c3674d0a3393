/*
 * Holds a DSA key imported as DSAParameters and can clear it or export its parameters, either
 * current or by index. It signs and verifies data with a named hash algorithm, and SignData also
 * takes an int mode.
 */
using Microsoft.Win32;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Certificates
{
    public interface IDsaSigner
    {
        void ImportKey(DSAParameters parameters);
        void ClearKey();
        DSAParameters ExportParameters();
        DSAParameters ExportParametersFor(int index);
        byte[] SignData(byte[] data, string algorithm, int mode);
        bool VerifyData(byte[] data, byte[] signature, string algorithm);
    }
}
