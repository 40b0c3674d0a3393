/*
 * Encryption transform for 16-byte blocks using WideBlockCore, built on the encrypt-side mode
 * logic. Setup writes the schedule into EKey, its return value replaces the initial 10 in NR, and
 * the hook runs Cipher on Buff.
 */
namespace BlockCiphers
{
    using System.Security.Cryptography;

    internal partial class WideBlockEncryptTransform : CipherModeTransformBase
    {
        internal WideBlockEncryptTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedBackByte) : base(iv, 16, 0x10, mode, padding, feedBackByte)
        {
            this.EKey = new uint[0x40];
            this.NR = 10;
            this.NR = WideBlockCore.Setup(key, 0, key.Length, this.EKey, new uint[0x40]);
            base.Initialized = true;
            base.KsInitialized = true;
        }

        protected override void EncryptBlock()
        {
            WideBlockCore.Cipher(this.Buff, this.EKey, this.NR);
        }
    }
}
