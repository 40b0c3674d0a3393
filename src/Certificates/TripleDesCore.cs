/*
 * Runs triple DES on one 8-byte block in place. The block is read as two little-endian words,
 * passed through three DesAlgorithm steps and written back.
 */
using System.Security.Cryptography;

namespace Certificates {
  internal class TripleDesCore : TripleDesAlgorithm
  {

    internal static void EncryptCore(byte[] block, uint[] firstKey, uint[] secondKey, uint[] thirdKey)
    {
      uint[] words = new uint[2];
      int i, j;
      for (i = j = 0; i < 2; i++)
      {
        // C# evaluates operands left to right, so the four j++ reads take bytes j to j+3, with the
        // first byte lowest.
        words[i] = ((uint)(block[j++] & 0xFF | (block[j++] << 8) & 0xFF00 | (block[j++] << 16) & 0xFF0000)) | (((uint)block[j++] << 24) & 0xFF000000);
      }

      // The steps are encrypt, decrypt, encrypt with keys one, two and three. DecryptCore undoes
      // this by running the inverse steps in reverse key order.
      DesAlgorithm.EncryptBlock(words, firstKey);
      DesAlgorithm.DecryptBlock(words, secondKey);
      DesAlgorithm.EncryptBlock(words, thirdKey);
      for (i = j = 0; i < 2; i++)
      {
        block[j++] = (byte)words[i];
        block[j++] = (byte)(words[i] >> 8);
        block[j++] = (byte)(words[i] >> 16);
        block[j++] = (byte)(words[i] >> 24);
      }
    }

    internal static void DecryptCore(byte[] block, uint[] firstKey, uint[] secondKey, uint[] thirdKey)
    {
      uint[] words = new uint[2];
      int i, j;
      for (i = j = 0; i < 2; i++)
      {
        words[i] = ((uint)(block[j++] & 0xFF | (block[j++] << 8) & 0xFF00 | (block[j++] << 16) & 0xFF0000)) | (((uint)block[j++] << 24) & 0xFF000000);
      }

      DesAlgorithm.DecryptBlock(words, thirdKey);
      DesAlgorithm.EncryptBlock(words, secondKey);
      DesAlgorithm.DecryptBlock(words, firstKey);
      for (i = j = 0; i < 2; i++)
      {
        block[j++] = (byte)words[i];
        block[j++] = (byte)(words[i] >> 8);
        block[j++] = (byte)(words[i] >> 16);
        block[j++] = (byte)(words[i] >> 24);
      }
    }

  }

}
