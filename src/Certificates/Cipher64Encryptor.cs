/*
 * Encrypts 8-byte blocks through the chaining base class, using a four-word key schedule and the
 * round and subround counts given at creation.
 */
namespace Certificates
{
    internal class Cipher64Encryptor : BlockCipherTransform
    {
        private int subrounds;

        private uint[] keySchedule = new uint[4];

        private int rounds = 32;

        internal Cipher64Encryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int roundCount, int subroundCount, int feedbackSize)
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
            // Every mode runs the forward direction on the chain block, matching the decryptor's
            // CFB and OFB case.
            XteaAlgorithm.EncryptBlock(chainBlock, keySchedule, rounds, subrounds);
        }
    }
}
