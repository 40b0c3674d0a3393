using System.Security.Cryptography;

namespace Certificates {
  /// <summary>
  /// TEA over 64-bit blocks with a 128-bit key; it defaults to CBC without padding and to 32
  /// rounds.
  /// </summary>
  internal class TeaAlgorithm : SymmetricAlgorithmBase
  {

    private int rounds;

    public TeaAlgorithm()
    {
      LegalKeySizesValue = new System.Security.Cryptography.KeySizes[1];
      LegalKeySizesValue[0] = new System.Security.Cryptography.KeySizes(128, 128, 0);
      LegalBlockSizesValue = new System.Security.Cryptography.KeySizes[1];
      LegalBlockSizesValue[0] = new System.Security.Cryptography.KeySizes(64, 64, 0);
      // TeaCore counts each loop of both half-updates as one round, so 32 here means the 32
      // cycles of standard TEA, the same as the encryptor and decryptor default.
      rounds = 32;
      BlockSizeValue = 64;
      FeedbackSizeValue = 64;
      KeySizeValue = 128;
      ModeValue = System.Security.Cryptography.CipherMode.CBC;
      PaddingValue = System.Security.Cryptography.PaddingMode.None;
    }

    public override void GenerateKey()
    {
      SetKey(CryptoCompat.GenerateRandomBytes(KeySizeValue / 8));
    }

    public override void GenerateIV()
    {
      SetIV(CryptoCompat.GenerateRandomBytes(BlockSizeValue / 8));
    }

    /// <summary>
    /// Encryptors and decryptors read the round count only when they are created, so it must be set
    /// before CreateEncryptor or CreateDecryptor.
    /// </summary>
    public void SetRounds(int value)
    {
      rounds = value;
    }

    public override System.Security.Cryptography.ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
    {
      return new TeaDecryptor(rgbKey, rgbIV, ModeValue, PaddingValue, rounds, FeedbackSizeValue);
    }

    public override System.Security.Cryptography.ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
    {
      return new TeaEncryptor(rgbKey, rgbIV, ModeValue, PaddingValue, rounds, FeedbackSizeValue);
    }

  }

}
