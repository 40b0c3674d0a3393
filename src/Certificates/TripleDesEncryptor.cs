/*
 * Encrypts triple DES blocks for BlockCipherTransform. Every mode calls EncryptCore on chainBlock,
 * using schedules built once in the constructor.
 */
using System.Security.Cryptography;

namespace Certificates {
  internal class TripleDesEncryptor : BlockCipherTransform
  {

    private uint[] firstKeySchedule = new uint[32];

    private uint[] secondKeySchedule = new uint[32];

    private uint[] thirdKeySchedule = new uint[32];

    internal TripleDesEncryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
    {
      DesAlgorithm.ExpandKey(key, 0, firstKeySchedule);
      DesAlgorithm.ExpandKey(key, 8, secondKeySchedule);
      // With a 24-byte key, the third schedule comes from bytes 16 onward. Otherwise it is the
      // first schedule, so a 16-byte key encrypts with keys one, two, one.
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
      TripleDesCore.EncryptCore(chainBlock, firstKeySchedule, secondKeySchedule, thirdKeySchedule);
    }

  }

}
