/*
 * Encryption transform for an 8-byte block cipher from CompactBlockCore, built on the encrypt-side
 * mode logic. The constructor fills EKey and DKey through Setup and stores Setup's return value in
 * Info.M, overwriting the initial 0x10. EncryptBlock passes all three to BlockEncrypt together
 * with Buff.
 */
namespace BlockCiphers
{
    using System.Security.Cryptography;

    internal partial class CompactNarrowEncryptTransform : CipherModeTransformBase
    {
        internal CompactNarrowEncryptTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedBackByte) : base(iv, 8, 8, mode, padding, feedBackByte)
        {
            this.Info = new ParamHolders.CompactKeyHolder();
            this.EKey = new uint[0x10];
            this.DKey = new byte[0x10];
            int num = 0x10;
            this.Info.M = num;
            int num2 = CompactBlockCore.Setup(key, this.EKey, this.DKey);
            this.Info.M = num2;
            base.Initialized = true;
            base.KsInitialized = true;
        }

        protected override void EncryptBlock()
        {
            CompactBlockCore.BlockEncrypt(this.Buff, this.EKey, this.DKey, this.Info.M);
        }
    }
}
