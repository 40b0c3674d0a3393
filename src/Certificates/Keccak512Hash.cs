/*
 * Keccak sponge with 512-bit output and a 136-byte rate (200 - 64).
 */
using System.Security.Cryptography;

namespace Certificates {
  internal class Keccak512Hash : KeccakBase
  {

    public Keccak512Hash()
    {
      HashSizeValue = 512;
      RateBytes = (200 - (256 / 4));
      securityBits = 256;
    }

  }

}
