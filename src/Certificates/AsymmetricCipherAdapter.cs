/*
 * Adapts a CipherCore to the ICipherEngine interface by passing each call, unchanged, to one core
 * instance held in a field. Initialize swaps in a fresh core loaded with the given parameters.
 * Until then, the field initializer supplies an empty core, so calls still work but run against
 * it.
 */
namespace Certificates
{
    internal class AsymmetricCipherAdapter : ICipherEngine
    {
        public void Initialize(EcPointUtil parameters)
        {
            // Replacing the core drops any mode or key size set on the previous instance by
            // SetMode or GetStateAt.
            core = new CipherCore();
            core.ImportParameters(parameters);
        }

        public void Reset()
        {
            core.GetParameters().Clear();
        }

        public EcPointUtil GetState()
        {
            return core.GetParameters();
        }

        public EcPointUtil GetStateAt(int keySize)
        {
            // The key size is set on the core before exporting and stays set for later calls.
            core.SetKeySize(keySize);
            return core.ExportParameters(true);
        }

        public void SetMode(int mode)
        {
            core.SetMode(mode);
        }

        public byte[] SignHash(byte[] data)
        {
            return core.SignHash(data);
        }

        public bool VerifyHash(byte[] hash, byte[] signature)
        {
            return core.VerifyHash(hash, signature);
        }

        public byte[] SignEddsa(byte[] data, bool preHashed, byte[] extra)
        {
            return core.SignEddsa(data, preHashed, extra);
        }

        public bool VerifySignature(byte[] data, byte[] signature, bool preHashed, byte[] extra)
        {
            return core.VerifySignature(data, signature, preHashed, extra);
        }

        public byte[] DeriveKey(EcPointUtil publicKey, int length, byte[] first, byte[] second, byte[] third)
        {
            return core.DeriveKey(publicKey, length, first, second, third);
        }

        public byte[] WrapKey(EcPointUtil publicKey, string algorithm, byte[] first, byte[] second, byte[] third, byte[] fourth, byte[] fifth)
        {
            return core.WrapKey(publicKey, algorithm, first, second, third, fourth, fifth);
        }

        private CipherCore core = new CipherCore();
    }
}
