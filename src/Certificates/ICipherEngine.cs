/*
 * Internal engine that is initialized with EcPointUtil state and reports that state, either
 * current or by index. It can be reset, signs and verifies hashes, and has EdDSA-named sign and
 * verify methods that take a prehash flag and a key. It also derives or wraps key material from
 * EcPointUtil parameters and up to five byte arrays.
 */
using System.Security.Cryptography;

namespace Certificates
{
    internal interface ICipherEngine
    {
        void Initialize(EcPointUtil parameters);
        void Reset();
        EcPointUtil GetState();
        EcPointUtil GetStateAt(int index);
        void SetMode(int mode);
        byte[] SignHash(byte[] data);
        bool VerifyHash(byte[] hash, byte[] expected);
        byte[] SignEddsa(byte[] data, bool preHashed, byte[] key);
        bool VerifySignature(byte[] data, byte[] signature, bool preHashed, byte[] key);
        byte[] DeriveKey(EcPointUtil parameters, int length, byte[] first, byte[] second, byte[] third);
        byte[] WrapKey(EcPointUtil parameters, string algorithm, byte[] first, byte[] second, byte[] third, byte[] fourth, byte[] fifth);
    }
}
