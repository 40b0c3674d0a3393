/*
 * TEA block operations called by TeaEncryptor and TeaDecryptor. LoadKey reads the 16-byte key into
 * four words, and Encrypt and Decrypt transform one 8-byte block in place. Both halves of the
 * block are read and written as big-endian 32-bit words.
 */
using System.Security.Cryptography;

namespace Certificates {
  internal class TeaCore : TeaAlgorithm
  {

    private static uint ReadUInt32(byte[] data, int offset)
    {
      return (((uint)data[offset]) << 24) & 0xFF000000 | (((uint)data[offset + 1]) << 16) & 0x00FF0000 | (((uint)data[offset + 2]) << 8) & 0x0000FF00 | ((uint)data[offset + 3]) & 0x000000FF;
    }

    private static void WriteUInt32(uint value, byte[] data, int offset)
    {
      data[offset] = (byte)(value >> 24);
      data[offset + 1] = (byte)(value >> 16);
      data[offset + 2] = (byte)(value >> 8);
      data[offset + 3] = (byte)(value >> 0);
    }

    internal static void LoadKey(byte[] key, uint[] keyWords)
    {
      for (int index = 0; index < 4; index++)
      {
        keyWords[index] = ReadUInt32(key, index * 4);
      }
    }

    internal static void Encrypt(byte[] block, uint[] key, int rounds)
    {
      uint delta = 0x9E3779B9, sum = 0;
      uint v0 = ReadUInt32(block, 0);
      uint v1 = ReadUInt32(block, 4);
      for (int round = 0; round < rounds; round++)
      {
        sum += delta;
        // Each round updates v0 from v1 with key words 0 and 1, then updates v1 from the new v0
        // with words 2 and 3. uint arithmetic wraps mod 2^32.
        v0 += ((v1 << 4) + key[0]) ^ (v1 + sum) ^ ((v1 >> 5) + key[1]);
        v1 += ((v0 << 4) + key[2]) ^ (v0 + sum) ^ ((v0 >> 5) + key[3]);
      }

      WriteUInt32(v0, block, 0);
      WriteUInt32(v1, block, 4);
    }

    internal static void Decrypt(byte[] block, uint[] key, int rounds)
    {
      // Decryption starts from the final encryption sum, delta * rounds mod 2^32. For 32 rounds
      // that is 0x9E3779B9 << 5 truncated to 0xC6EF3720, so both branches agree.
      uint delta = 0x9E3779B9, sum = (uint)(rounds == 32 ? 0xC6EF3720 : delta * rounds);
      uint v0 = ReadUInt32(block, 0);
      uint v1 = ReadUInt32(block, 4);
      for (int round = 0; round < rounds; round++)
      {
        v1 -= ((v0 << 4) + key[2]) ^ (v0 + sum) ^ ((v0 >> 5) + key[3]);
        v0 -= ((v1 << 4) + key[0]) ^ (v1 + sum) ^ ((v1 >> 5) + key[1]);
        sum -= delta;
      }

      WriteUInt32(v0, block, 0);
      WriteUInt32(v1, block, 4);
    }

    public TeaCore()
    {
    }

  }

}
