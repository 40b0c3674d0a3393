/*
 * Twofish settings and factory. It creates encryptor and decryptor objects from the current mode,
 * padding and feedback size, and fills keys and IVs with random bytes.
 */
using System.Security.Cryptography;

namespace Certificates {
  internal class TwofishAlgorithm2 : SymmetricAlgorithmBase
  {

    public TwofishAlgorithm2()
    {
      LegalKeySizesValue = new System.Security.Cryptography.KeySizes[1];
      // Keys may be 128 to 256 bits in 8-bit steps, and blocks are fixed at 128 bits. The defaults
      // are a 256-bit key, CBC and no padding.
      LegalKeySizesValue[0] = new System.Security.Cryptography.KeySizes(128, 256, 8);
      LegalBlockSizesValue = new System.Security.Cryptography.KeySizes[1];
      LegalBlockSizesValue[0] = new System.Security.Cryptography.KeySizes(128, 128, 0);
      BlockSizeValue = 128;
      FeedbackSizeValue = 128;
      KeySizeValue = 256;
      ModeValue = System.Security.Cryptography.CipherMode.CBC;
      PaddingValue = System.Security.Cryptography.PaddingMode.None;
    }

    public override System.Security.Cryptography.ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
    {
      return new TwofishDecryptor(rgbKey, rgbIV, this.ModeValue, this.PaddingValue, this.FeedbackSizeValue);
    }

    public override System.Security.Cryptography.ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
    {
      return new TwofishEncryptor(rgbKey, rgbIV, this.ModeValue, this.PaddingValue, this.FeedbackSizeValue);
    }

    public override void GenerateKey()
    {
      // Key length follows KeySizeValue, which is 32 bytes by default.
      SetKey(CryptoCompat.GenerateRandomBytes(this.KeySizeValue / 8));
    }

    public override void GenerateIV()
    {
      SetIV(CryptoCompat.GenerateRandomBytes(this.BlockSizeValue / 8));
    }

    public override void SetKey(byte[] rgbKey)
    {
      base.SetKey(rgbKey);
    }

  }

}
