/*
 * Decryption transform for an 8-byte block cipher from NarrowBlockCore, built on the decrypt-side
 * mode logic. Setup fills an 18-entry array and four 256-entry tables. The same five arrays go in
 * the same positions to every block call, so the block functions read exactly what Setup wrote.
 * Under CFB and OFB the base only XORs data with the hook's output, so the hook runs BlockEncrypt
 * there and BlockDecrypt otherwise.
 */
namespace BlockCiphers
{
    using System.Security.Cryptography;

    internal partial class NarrowBlockDecryptTransform : CipherModeDecryptBase
    {
        internal NarrowBlockDecryptTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedBackByte) : base(iv, 8, 8, mode, padding, feedBackByte)
        {
            this.Info = new SubkeyHolder();
            this.PA = new uint[0x12];
            this.LKey = new uint[0x100];
            this.N = new uint[0x100];
            this.RKey = new uint[0x100];
            this.Info.b = new uint[0x100];
            NarrowBlockCore.Setup(key, this.PA, this.LKey, this.N, this.RKey, this.Info.b);
            base.Initialized = true;
            base.KsInitialized = true;
        }

        protected override void DecryptBlock()
        {
            if ((base.mode == CipherMode.CFB) || (base.mode == CipherMode.OFB))
            {
                NarrowBlockCore.BlockEncrypt(this.Buff, this.PA, this.LKey, this.N, this.RKey, this.Info.b);
            }
            else
            {
                NarrowBlockCore.BlockDecrypt(this.Buff, this.PA, this.LKey, this.N, this.RKey, this.Info.b);
            }
        }
    }
}
