/*
 * Decrypts 16-byte Twofish blocks for CipherModeTransform. The subkeys and S-box tables are
 * expanded once from the key and reused for every block.
 */
using System.Security.Cryptography;

namespace Certificates {
  internal class TwofishDecryptor : CipherModeTransform
  {

    private uint[] subKeys = new uint[40];

    private uint[] sBoxes = new uint[1024];

    internal TwofishDecryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int feedbackSize) : base(iv, 16, 16, mode, padding, feedbackSize)
    {
      TwofishAlgorithm.ExpandKey(key, subKeys, sBoxes);
      supportsReuse = true;
      supportsMultipleBlocks = true;
    }

    protected override void TransformCurrentBlock()
    {
      // CFB and OFB decrypt by running the forward cipher on the chain block, while the other
      // modes use DecryptBlock.
      if (cipherMode == System.Security.Cryptography.CipherMode.CFB || cipherMode == System.Security.Cryptography.CipherMode.OFB)
      {
        TwofishAlgorithm.EncryptBlock(chainBlock, subKeys, sBoxes);
      }
      else
      {
        TwofishAlgorithm.DecryptBlock(chainBlock, subKeys, sBoxes);
      }
    }

  }

}
