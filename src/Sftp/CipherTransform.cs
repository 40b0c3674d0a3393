using System.Security.Cryptography;
namespace Sftp
{
    internal class CipherTransform : BlockTransformBase
    {
        /// <summary>
        /// Holds the one key schedule that TransformBlock uses; the other array given to ExpandKey
        /// is thrown away after the constructor.
        /// </summary>
        uint[] roundKeys = new uint[120];
        int blockSize = 16;
        int rounds = 10;
        internal CipherTransform(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int blockSize, int feedbackSize) : base(iv, blockSize, blockSize, mode, padding, feedbackSize)
        {
            this.blockSize = blockSize;
            // CFB and OFB run the block cipher forward in both directions, so they keep the
            // schedule from the slot that EncryptBlock is paired with; every other mode keeps the
            // schedule for DecryptBlock.
            if (base.Mode == System.Security.Cryptography.CipherMode.CFB || base.Mode == System.Security.Cryptography.CipherMode.OFB)
            {
                // The round count comes back from key expansion, replacing the default of 10.
                this.rounds = CipherCore.ExpandKey(key, blockSize, this.roundKeys, new uint[120]);
            }
            else
            {
                this.rounds = CipherCore.ExpandKey(key, blockSize, new uint[120], this.roundKeys);
            }
            base.CanReuseTransform = true;
            base.CanTransformMultipleBlocks = true;
        }
        override protected void TransformBlock()
        {
            // This test must match the constructor's test, or a block is processed with the wrong
            // schedule.
            if (base.Mode == System.Security.Cryptography.CipherMode.CFB || base.Mode == System.Security.Cryptography.CipherMode.OFB)
            {
                CipherCore.EncryptBlock(base.State, this.roundKeys, this.rounds, this.blockSize);
                return;
            }
            // Any mode other than CFB or OFB reaches this line, so in those modes this transform
            // only decrypts.
            CipherCore.DecryptBlock(base.State, this.roundKeys, this.rounds, this.blockSize);
        }
    }
}
