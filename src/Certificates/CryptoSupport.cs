// RandomSource: the Random over the system CSPRNG that ElGamal's key generation already has.
global using RandomSource = Certificates.ElGamalAlgorithm.SecureRandom;
global using IAeadTransform = Certificates.IAeadTransform;
global using IAuthenticatedCipher = Certificates.AeadAlgorithm;
global using SignatureParts = Certificates.SignatureParts;
using System;

namespace Certificates
{
    /// <summary>
    /// A keyed hash selected by name: SetAlgorithm with the key, blocks through MacBlock, the MAC
    /// after the final block.
    /// </summary>
    internal interface IMacComputer
    {
        void SetAlgorithm(string algorithm, byte[] key);

        void MacBlock(byte[] data, bool final);

        void Reset();

        byte[] GetMac();
    }

    /// <summary>
    /// Base of the mask generation functions: length bytes derived from a seed.
    /// </summary>
    internal abstract class DeriveBytesBase
    {
        public abstract byte[] DeriveBytes(byte[] seed, int length);
    }

    /// <summary>
    /// One-time Poly1305 authenticator over a 32-byte key: data in, then the tag of the requested
    /// size (128 bits by default).
    /// </summary>
    internal class ExtendableOutputEngine
    {
        private readonly Poly1305Authenticator authenticator = new Poly1305Authenticator();
        private int tagBits;
        private bool finished;

        public void Initialize(byte[] key, int bits)
        {
            authenticator.ResetState();
            authenticator.SetKey(key);
            tagBits = bits;
            finished = false;
        }

        public void Absorb(byte[] data)
        {
            authenticator.Update(data, 0, data.Length);
        }

        public void Absorb(byte[] data, int offset, int count)
        {
            authenticator.Update(data, offset, count);
        }

        /// <summary>The last data; the tag is computed after it.</summary>
        public void AbsorbFinal(byte[] data)
        {
            Absorb(data);
            authenticator.Finish();
            finished = true;
        }

        public byte[] Finish()
        {
            if (!finished)
            {
                authenticator.Finish();
                finished = true;
            }
            byte[] tag = authenticator.GetTag();
            if (tagBits / 8 < tag.Length)
            {
                Array.Resize(ref tag, tagBits / 8);
            }
            return tag;
        }
    }
}

namespace Certificates
{
    /// <summary>
    /// The two integers r (RValue) and s (SValue) of a DSA or ECDSA signature, as big-endian bytes.
    /// </summary>
    internal class SignatureParts
    {
        public byte[] RValue;
        public byte[] SValue;

        public byte[] R { get { return RValue; } set { RValue = value; } }

        public byte[] S { get { return SValue; } set { SValue = value; } }
    }

    /// <summary>
    /// The managed DSA of the provider's default set.
    /// </summary>
    internal class DsaAlgorithm : Sftp.ManagedDsa
    {
    }
}

namespace Certificates
{
    /// <summary>
    /// The managed ECDSA, ECDH and EdDSA of the provider's default set, under the member names this
    /// folder's files call it by.
    /// </summary>
    internal class CipherCore : Sftp.EccAlgorithm
    {
        public static byte[] _Jvc(byte[] privateKey, EcPointUtil peerKey, bool useCofactor) { return ComputeSharedSecret(privateKey, peerKey, useCofactor); }
        public void _Cvb(EcPointUtil parameters) { ImportParameters(parameters); }
        public object ExportKey(bool includePrivate) { return ExportParameters(includePrivate); }
        public void _Fc(int curveSize) { SetCurveSize(curveSize); }
        public void SetKeySize(int curveSize) { SetCurveSize(curveSize); }
        public void _GqA(int format) { SetSignatureFormat(format); }
        public void SetMode(int format) { SetSignatureFormat(format); }
        public byte[] _LmA(byte[] hash) { return SignHash(hash); }
        public byte[] Encrypt(byte[] hash) { return SignHash(hash); }
        public bool _jqc(byte[] hash, byte[] signature) { return VerifyHash(hash, signature); }
        public byte[] _wUB(byte[] data) { return SignDataDefault(data); }
        public bool _3yc(byte[] data, byte[] signature) { return VerifyData(data, signature); }
        public byte[] Decrypt(byte[] data, bool preHashed, byte[] context) { return SignEddsa(data, preHashed, context); }
        public bool VerifySignature(byte[] data, byte[] signature, bool preHashed, byte[] context) { return VerifyEddsa(data, signature, preHashed, context); }
        public byte[] DeriveKey(EcPointUtil peerKey, int kdf, byte[] label, byte[] seed, byte[] extra) { return DeriveTlsKey(peerKey, kdf, label, seed, extra); }
        public byte[] WrapKey(EcPointUtil peerKey, string hashName, byte[] algorithmId, byte[] partyUInfo, byte[] partyVInfo, byte[] suppPubInfo, byte[] suppPrivInfo) { return DeriveConcatKey(peerKey, hashName, algorithmId, partyUInfo, partyVInfo, suppPubInfo, suppPrivInfo); }
    }
}
