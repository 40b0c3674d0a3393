/*
 * Decryption transform for an 8-byte block cipher from CompactBlockCore, built on the decrypt-side
 * mode logic. The constructor runs CompactBlockCore.Setup into two 16-entry arrays and keeps its
 * return value in RC5, overwriting the earlier 0x10. Under CFB and OFB the base only XORs data
 * with the hook's output, so the hook runs the forward BlockEncrypt there and BlockDecrypt in
 * every other mode.
 */
namespace BlockCiphers
{
    using System.Security.Cryptography;

    internal partial class CompactNarrowDecryptTransform : CipherModeDecryptBase
    {
        internal CompactNarrowDecryptTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedBackByte) : base(iv, 8, 8, mode, padding, feedBackByte)
        {
            this.Info = new CompactKeyState();
            this.Info.J = new uint[0x10];
            this.Info.m = new byte[0x10];
            this.RC5 = 0x10;
            this.RC5 = CompactBlockCore.Setup(key, this.Info.J, this.Info.m);
            base.Initialized = true;
            base.KsInitialized = true;
        }

        protected override void DecryptBlock()
        {
            if ((base.mode == CipherMode.CFB) || (base.mode == CipherMode.OFB))
            {
                CompactBlockCore.BlockEncrypt(this.Buff, this.Info.J, this.Info.m, this.RC5);
            }
            else
            {
                CompactBlockCore.BlockDecrypt(this.Buff, this.Info.J, this.Info.m, this.RC5);
            }
        }
    }
}
