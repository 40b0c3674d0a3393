/*
 * Encrypts 16-byte Twofish blocks for BlockCipherTransform. The subkeys and S-box tables are
 * expanded once in the constructor, and every mode calls EncryptBlock on chainBlock.
 */
using System.Security.Cryptography;

namespace Certificates {
  internal class TwofishEncryptor : BlockCipherTransform
  {

    private uint[] subKeys = new uint[40];

    private uint[] sBoxes = new uint[1024];

    internal TwofishEncryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int feedbackSize) : base(iv, 16, 16, mode, padding, feedbackSize)
    {
      TwofishAlgorithm.ExpandKey(key, subKeys, sBoxes);
      supportsReuse = true;
      supportsMultipleBlocks = true;
    }

    protected override void TransformCurrentBlock()
    {
      TwofishAlgorithm.EncryptBlock(chainBlock, subKeys, sBoxes);
    }

  }

}
