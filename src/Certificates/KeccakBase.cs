/*
 * Completes a Keccak-style sponge kept by KeccakHash. HashFinal pads the bytes left in
 * PendingBlock and passes them to AbsorbBlocks. It then copies the rate lanes out as little-endian
 * bytes, passing further all-zero blocks to AbsorbBlocks until HashSizeValue / 8 bytes exist.
 * Subclasses set RateBytes and HashSizeValue, and SetHashSize changes the output length.
 */
using System;
using System.Security.Cryptography;

namespace Certificates {

  internal class KeccakBase : KeccakHash
  {

    protected int securityBits = 256;

    public KeccakBase()
    {
      HashSizeValue = 512;
      RateBytes = (200 - (256 / 4));
    }

    public void SetHashSize(int hashSize)
    {
      HashSizeValue = hashSize;
    }

    protected override byte[] HashFinal()
    {
      byte[] block = PadFinalBlock(PendingBlock, pendingCount);
      HashValue = new byte[HashSizeValue / 8];
      int outputIndex = 0;
      while (outputIndex < HashSizeValue / 8)
      {
        AbsorbBlocks(block, RateBytes);
        for (int y = 0; y < 5; y++)
        {
          for (int x = 0; x < 5; x++)
          {
            if (x + (5 * y) < RateBytes / 8)
            {
              ulong lane = Lanes[x][y];
              for (int j = 0; j < 8 && outputIndex < HashSizeValue / 8; j++)
              {
                HashValue[outputIndex] = (byte)lane;
                outputIndex++;
                lane >>= 8;
              }
            }
          }
        }

        block = new byte[RateBytes];
      }

      return HashValue;
    }

    private byte[] PadFinalBlock(byte[] pending, int count)
    {
      // Pads up to the end of the rate, with 0x1F after the data and 0x80 XORed into the last rate
      // byte. With count 135 and rate 136, both land on byte 135, giving 0x9F.
      byte[] padded = new byte[count + RateBytes - (count % RateBytes)];
      System.Array.Copy(pending, 0, padded, 0, count);
      padded[count] = 0x1F;
      padded[RateBytes - 1] ^= 0x80;
      return padded;
    }

  }

}
