/*
 * Decrypts 8-byte TEA blocks for the chaining code in CipherModeTransform, using the key words and
 * round count fixed at construction.
 */
using System.Security.Cryptography;

namespace Certificates {
  internal class TeaDecryptor : CipherModeTransform
  {

    private uint[] keyWords = new uint[4];

    private int rounds = 32;

    internal TeaDecryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int roundCount, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
    {
      TeaCore.LoadKey(key, keyWords);
      rounds = roundCount;
      supportsReuse = true;
      supportsMultipleBlocks = true;
    }

    protected override void TransformCurrentBlock()
    {
      // CFB and OFB need the forward cipher even when decrypting, while the other modes run
      // Decrypt.
      if (cipherMode == CipherMode.CFB || cipherMode == CipherMode.OFB)
      {
        TeaCore.Encrypt(chainBlock, keyWords, rounds);
      }
      else
      {
        TeaCore.Decrypt(chainBlock, keyWords, rounds);
      }
    }

  }

}
