/*
 * Decrypts 8-byte blocks through the chaining base class, loading the key into a four-word
 * schedule and running the block function with the round and subround counts the algorithm
 * supplies.
 */
namespace Certificates
{
    internal class Cipher64Decryptor : CipherModeTransform
    {
        private int subrounds;

        private uint[] keySchedule = new uint[4];

        private int rounds = 32;

        internal Cipher64Decryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int roundCount, int subroundCount, int feedbackSize)
            : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            XteaAlgorithm.LoadKey(key, keySchedule);
            rounds = roundCount;
            subrounds = subroundCount;
            supportsReuse = true;
            supportsMultipleBlocks = true;
        }

        protected override void TransformCurrentBlock()
        {
            // CFB and OFB use the block function only to make keystream from the feedback
            // register, so decryption runs it forward; the other modes invert the block.
            if (cipherMode == System.Security.Cryptography.CipherMode.CFB || cipherMode == System.Security.Cryptography.CipherMode.OFB)
            {
                XteaAlgorithm.EncryptBlock(chainBlock, keySchedule, rounds, subrounds);
            }
            else
            {
                XteaAlgorithm.DecryptBlock(chainBlock, keySchedule, rounds, subrounds);
            }
        }
    }
}
