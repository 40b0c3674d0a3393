/*
 * Wraps a DsaAlgorithm behind IDsaSigner and keeps the last imported DSAParameters in a field
 * beside it. ExportParameters returns that stored copy, not the algorithm's current state.
 */
using System.Security.Cryptography;

namespace Certificates
{
    internal class DsaAdapter : IDsaSigner
    {
        private DSAParameters key;

        public void ImportKey(DSAParameters p)
        {
            this.CSP = new DsaAlgorithm();
            this.CSP.ImportParameters(p);
            this.key = p;
        }

        /// <summary>
        /// Before any ImportKey this is the default struct. ExportParametersFor and ClearKey change
        /// the algorithm but not this field.
        /// </summary>
        public DSAParameters ExportParameters()
        {
            return key;
        }

        public DSAParameters ExportParametersFor(int bits)
        {
            this.CSP.KeySize = bits;

            return CSP.ExportParametersWithGeneration(true, false);
        }

        public void ClearKey()
        {
            CSP.Reset();
        }

        public byte[] SignData(byte[] data, string algorithm, int format)
        {
            // The format is set on the shared algorithm and stays in effect for later signatures.
            CSP.SetSignatureFormat(format);
            return CSP.CreateSignatureWithHashName(data, algorithm);
        }

        public bool VerifyData(byte[] data, byte[] signature, string algorithm)
        {
            return CSP.VerifySignatureWithHashName(signature, algorithm, data);
        }

        DsaAlgorithm CSP = new DsaAlgorithm();
    }
}
