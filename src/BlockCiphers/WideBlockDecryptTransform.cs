/*
 * Decryption transform for 16-byte blocks using WideBlockCore, built on the decrypt-side mode
 * logic. CFB, OFB and CounterMode only XOR data with the hook's output, so for them EKey receives
 * the first schedule Setup writes and the hook runs Cipher. Every other mode passes the arrays in
 * swapped order, so EKey receives the second schedule and InvCipher uses it. The mode tests in the
 * constructor and in DecryptBlock must match, or the hook pairs a schedule with the wrong
 * function.
 */
namespace BlockCiphers
{
    using System.Security.Cryptography;

    internal partial class WideBlockDecryptTransform : CipherModeDecryptBase
    {
        internal WideBlockDecryptTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedBackByte) : base(iv, 0x10, 0x10, mode, padding, feedBackByte)
        {
            this.EKey = new uint[0x40];
            this.NR = 10;
            if ((base.mode == CipherMode.CFB) || (base.mode == CipherMode.OFB) || (base.mode == CipherModeTransformBase.CounterMode))
            {
                this.NR = WideBlockCore.Setup(key, 0, key.Length, this.EKey, new uint[0x40]);
            }
            else
            {
                this.NR = WideBlockCore.Setup(key, 0, key.Length, new uint[0x40], this.EKey);
            }
            base.Initialized = true;
            base.KsInitialized = true;
        }

        protected override void DecryptBlock()
        {
            if ((base.mode == CipherMode.CFB) || (base.mode == CipherMode.OFB) || (base.mode == CipherModeTransformBase.CounterMode))
            {
                WideBlockCore.Cipher(this.Buff, this.EKey, this.NR);
            }
            else
            {
                WideBlockCore.InvCipher(this.Buff, this.EKey, this.NR);
            }
        }
    }
}
