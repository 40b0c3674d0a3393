/*
 * Stretches a secret and a seed into output of a requested length. ExpandWithHmac chains a keyed
 * hash: each round hashes the previous chain value, then hashes that value followed by the seed to
 * produce output. The SHA-256, SHA-384 and dual-hash variants all call it with a keyed hash they
 * set up. DeriveDualHash expands two halves of the secret with MD5 and SHA-1 keyed hashes and XORs
 * the results. DerivePkcs12 instead nests SHA-1 inside MD5 over a lettered prefix.
 */
using System;
using System.Security.Cryptography;

namespace Certificates {
  internal class KeyDerivation
  {

    public static byte[] DeriveHmacSha256(byte[] secret, byte[] seed, int length)
    {
      KeyedHashAlgorithm hmac = CryptoCompat.CreateKeyedHashAlgorithm("hmacsha256");
      CryptoCompat.SetKeyedHashKey(hmac, secret);
      return ExpandWithHmac(hmac, seed, length);
    }

    public static byte[] DeriveHmacSha384(byte[] secret, byte[] seed, int length)
    {
      KeyedHashAlgorithm hmac = CryptoCompat.CreateKeyedHashAlgorithm("hmacsha384");
      CryptoCompat.SetKeyedHashKey(hmac, secret);
      return ExpandWithHmac(hmac, seed, length);
    }

    public static byte[] DeriveDualHash(byte[] secret, byte[] seed, int length)
    {
      if (ConfigurableProvider.UseFipsCompliance)
        throw new CryptographicException("Not supported in FIPS compliance mode.");
      int secretLength = secret.Length;
      // An odd secret length makes the halves share the middle byte: 5 bytes give halfLength 3, so
      // the halves are bytes 0-2 and bytes 2-4.
      int halfLength = (int)System.Math.Ceiling(secretLength / 2.0);
      byte[] firstHalf = new byte[halfLength];
      byte[] secondHalf = new byte[halfLength];
      System.Array.Copy(secret, 0, firstHalf, 0, halfLength);
      System.Array.Copy(secret, secretLength - halfLength, secondHalf, 0, halfLength);
      Md5KeyedHash md5Hmac = new Md5KeyedHash(firstHalf);
      HmacBase sha1Hmac = new HmacSha1(secondHalf);
      byte[] md5Output = ExpandWithHmac(md5Hmac, seed, length);
      byte[] sha1Output = ExpandWithHmac(sha1Hmac, seed, length);
      byte[] result = new byte[md5Output.Length];
      for (int index = 0; index < result.Length; index++)
      {
        result[index] = (byte)(md5Output[index] ^ sha1Output[index]);
      }

      return result;
    }

    public static byte[] DerivePkcs12(byte[] secret, byte[] salt, int length)
    {
      HashAlgorithm md5 = CryptoCompat.CreateDefaultHashAlgorithm("MD5");
      HashAlgorithm sha1 = CryptoCompat.CreateDefaultHashAlgorithm("SHA1");
      // Round n hashes n copies of one letter ('A', then 'BB', then 'CCC'). The prefix has room
      // for 100 rounds, which is 1600 output bytes.
      byte fillByte = (byte)('A');
      byte[] result = new byte[length];
      byte[] prefix = new byte[100];
      int prefixLength = 1;
      int remaining = result.Length;
      int offset = 0;
      while (remaining > 0)
      {
        for (int index = 0; index < prefixLength; index++)
        {
          prefix[index] = fillByte;
        }

        sha1.Initialize();
        sha1.TransformBlock(prefix, 0, prefixLength, prefix, 0);
        sha1.TransformBlock(secret, 0, secret.Length, secret, 0);
        sha1.TransformFinalBlock(salt, 0, salt.Length);
        byte[] sha1Digest = CryptoCompat.GetHashValue(sha1);
        md5.Initialize();
        md5.TransformBlock(secret, 0, secret.Length, secret, 0);
        md5.TransformFinalBlock(sha1Digest, 0, sha1Digest.Length);
        byte[] md5Digest = CryptoCompat.GetHashValue(md5);
        // Each round copies up to 16 bytes; the last round copies only the bytes still needed.
        int count = System.Math.Min(md5Digest.Length, remaining);
        System.Array.Copy(md5Digest, 0, result, offset, count);
        remaining -= count;
        offset += count;
        prefixLength++;
        fillByte++;
      }

      return result;
    }

    private static byte[] ExpandWithHmac(KeyedHashAlgorithm hmac, byte[] seed, int length)
    {
      // The chain starts at the seed. Each round overwrites the first hashLength bytes of input
      // with the new chain value, and the seed stays behind them. With HMAC-SHA256 and length 48,
      // two rounds yield 32 bytes and then 16.
      byte[] output = new byte[length];
      byte[] chain = seed;
      int hashLength = hmac.HashSize / 8;
      byte[] input = new byte[hashLength + seed.Length];
      System.Array.Copy(seed, 0, input, hashLength, seed.Length);
      int remaining = length;
      int offset = 0;
      while (remaining > 0)
      {
        // The clones give chain and block arrays of their own, so the next ComputeHash cannot
        // change them.
        byte[] nextChain = (byte[])hmac.ComputeHash(chain).Clone();
        System.Array.Copy(nextChain, 0, input, 0, nextChain.Length);
        byte[] block = (byte[])hmac.ComputeHash(input).Clone();
        int count = System.Math.Min(block.Length, remaining);
        System.Array.Copy(block, 0, output, offset, count);
        offset += count;
        remaining -= count;
        chain = nextChain;
      }

      return output;
    }

  }

}
