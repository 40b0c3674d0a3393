/*
 * Encrypts 8-byte TEA blocks in place for BlockCipherTransform, which supplies chainBlock. Every
 * mode calls the forward Encrypt with the key words and round count set at construction.
 */
using System.Security.Cryptography;

namespace Certificates {
  internal class TeaEncryptor : BlockCipherTransform
  {

    private uint[] keyWords = new uint[4];

    private int rounds = 32;

    internal TeaEncryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int roundCount, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
    {
      TeaCore.LoadKey(key, keyWords);
      rounds = roundCount;
      supportsReuse = true;
      supportsMultipleBlocks = true;
    }

    protected override void TransformCurrentBlock()
    {
      TeaCore.Encrypt(chainBlock, keyWords, rounds);
    }

  }

}
