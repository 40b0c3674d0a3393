/*
 * Triple DES settings: keys of 128 or 192 bits and 64-bit blocks. Encryptor and decryptor objects
 * are built from the current mode, padding and feedback size.
 */
using System.Security.Cryptography;

namespace Certificates {
  internal class TripleDesAlgorithm : DesAlgorithmBase
  {

    public TripleDesAlgorithm()
    {
      LegalKeySizesValue = new System.Security.Cryptography.KeySizes[1];
      LegalKeySizesValue[0] = new System.Security.Cryptography.KeySizes(128, 192, 64);
      KeySizeValue = 128;
      BlockSizeValue = 64;
      FeedbackSizeValue = 64;
    }

    public override System.Security.Cryptography.ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
    {
      return new TripleDesDecryptor(rgbKey, rgbIV, ModeValue, PaddingValue, FeedbackSizeValue);
    }

    public override System.Security.Cryptography.ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
    {
      return new TripleDesEncryptor(rgbKey, rgbIV, ModeValue, PaddingValue, FeedbackSizeValue);
    }

    public override void SetKey(byte[] key)
    {
      // After the base stores the key, each 8-byte DES key gets odd parity. A 16-byte key holds
      // only two such keys, so the third is adjusted only for 24 bytes.
      base.SetKey(key);
      DesAlgorithmBase.SetOddParity(KeyValue, 0);
      DesAlgorithmBase.SetOddParity(KeyValue, 8);
      if (KeyValue.Length == 24)
      {
        DesAlgorithmBase.SetOddParity(KeyValue, 16);
      }
    }

  }

}
