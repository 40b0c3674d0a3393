/*
 * Encryption transform for an 8-byte block cipher from NarrowBlockCore, built on the encrypt-side
 * mode logic. Setup fills an 18-entry array and four 256-entry tables, and EncryptBlock passes the
 * same arrays in the same order to BlockEncrypt along with Buff.
 */
namespace BlockCiphers
{
    using System.Security.Cryptography;

    internal partial class NarrowBlockEncryptTransform : CipherModeTransformBase
    {
        internal NarrowBlockEncryptTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedBackByte) : base(iv, 8, 8, mode, padding, feedBackByte)
        {
            this.Info = new SubkeyTableHolder();
            this.PA = new uint[0x12];
            this.LKey = new uint[0x100];
            this.Info.c = new uint[0x100];
            this.RKey = new uint[0x100];
            this.N = new uint[0x100];
            NarrowBlockCore.Setup(key, this.PA, this.LKey, this.Info.c, this.RKey, this.N);
            base.Initialized = true;
            base.KsInitialized = true;
        }

        protected override void EncryptBlock()
        {
            NarrowBlockCore.BlockEncrypt(this.Buff, this.PA, this.LKey, this.Info.c, this.RKey, this.N);
        }
    }
}
