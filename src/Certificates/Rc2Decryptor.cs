/*
 * Decrypts RC2 through the CipherModeTransform base, which runs the cipher mode and calls
 * TransformCurrentBlock for each chainBlock. The key is expanded once in the constructor and
 * reused for every block.
 */
namespace Certificates
{
    internal class Rc2Decryptor : CipherModeTransform
    {
        private int[] expandedKey;

        internal Rc2Decryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding,
            int feedbackSize)
            : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            expandedKey = Rc2Engine.ExpandKey(key);
            supportsReuse = true;
            supportsMultipleBlocks = true;
        }

        protected override void TransformCurrentBlock()
        {
            // CFB and OFB decrypt by running the cipher forward on the feedback block, so these
            // modes call EncryptBlock; every other mode calls DecryptBlock.
            if (cipherMode == System.Security.Cryptography.CipherMode.CFB ||
                cipherMode == System.Security.Cryptography.CipherMode.OFB)
            {
                Rc2Engine.EncryptBlock(chainBlock, expandedKey);
            }
            else
            {
                Rc2Engine.DecryptBlock(chainBlock, expandedKey);
            }
        }
    }
}
