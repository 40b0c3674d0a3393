/*
 * Keyed hash over MD5, built by HmacBase from the key, with CreateHash supplying the default MD5.
 */
using System.Security.Cryptography;

namespace Certificates {
  internal class Md5KeyedHash : HmacBase
  {

    public Md5KeyedHash(byte[] key) : base("MD5", key)
    {
    }

    protected override System.Security.Cryptography.HashAlgorithm CreateHash(string algorithmName)
    {
      return CryptoCompat.CreateDefaultHashAlgorithm(algorithmName);
    }

  }

}
