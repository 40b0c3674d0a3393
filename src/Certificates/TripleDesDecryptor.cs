/*
 * Decrypts triple DES blocks for CipherModeTransform. The DES key schedules are built once at
 * construction and applied to chainBlock for each block.
 */
using System.Security.Cryptography;

namespace Certificates {
  internal class TripleDesDecryptor : CipherModeTransform
  {

    /// <summary>
    /// Each schedule is 32 words, filled by DesAlgorithm.ExpandKey from the key at offset 0, 8 or
    /// 16.
    /// </summary>
    private uint[] firstKeySchedule = new uint[32];

    private uint[] secondKeySchedule = new uint[32];

    private uint[] thirdKeySchedule = new uint[32];

    internal TripleDesDecryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
    {
      DesAlgorithm.ExpandKey(key, 0, firstKeySchedule);
      DesAlgorithm.ExpandKey(key, 8, secondKeySchedule);
      // A 24-byte key gives three separate schedules. Any other length reuses the first schedule
      // as the third, so a 16-byte key decrypts with keys one, two, one.
      if (key.Length == 24)
      {
        thirdKeySchedule = new uint[32];
        DesAlgorithm.ExpandKey(key, 16, thirdKeySchedule);
      }
      else
      {
        thirdKeySchedule = firstKeySchedule;
      }

      supportsReuse = true;
      supportsMultipleBlocks = true;
    }

    protected override void TransformCurrentBlock()
    {
      // In CFB, OFB and CTR (mode 6) the keystream comes from forward encryption, so decryption
      // runs EncryptCore here.
      if (cipherMode == System.Security.Cryptography.CipherMode.CFB || cipherMode == System.Security.Cryptography.CipherMode.OFB || cipherMode == (System.Security.Cryptography.CipherMode)6)
      {
        TripleDesCore.EncryptCore(chainBlock, firstKeySchedule, secondKeySchedule, thirdKeySchedule);
      }
      else
      {
        TripleDesCore.DecryptCore(chainBlock, firstKeySchedule, secondKeySchedule, thirdKeySchedule);
      }
    }

  }

}
