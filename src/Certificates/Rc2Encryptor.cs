/*
 * Encrypts RC2 through the BlockCipherTransform base. The key is expanded once at construction,
 * and every block the base hands over in chainBlock goes to EncryptBlock, whatever the mode.
 */
namespace Certificates
{
    internal class Rc2Encryptor : BlockCipherTransform
    {
        private int[] expandedKey;

        internal Rc2Encryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding,
            int feedbackSize)
            : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            expandedKey = Rc2Engine.ExpandKey(key);
            supportsReuse = true;
            supportsMultipleBlocks = true;
        }

        protected override void TransformCurrentBlock()
        {
            Rc2Engine.EncryptBlock(chainBlock, expandedKey);
        }
    }
}
