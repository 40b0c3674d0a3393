/*
 * Keccak sponge with a 256-bit default output and a 168-byte rate (200 - 32).
 */
using System.Security.Cryptography;

namespace Certificates {
  internal class Shake128Hash : KeccakBase
  {

    public Shake128Hash()
    {
      HashSizeValue = 256;
      RateBytes = (200 - (128 / 4));
      securityBits = 128;
    }

  }

}
