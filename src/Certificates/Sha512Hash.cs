/*
 * Computes SHA-512 as a HashAlgorithm. HashCore copies input one byte at a time into a 128-byte
 * buffer and counts bits in a 128-bit counter. ProcessBlock compresses each full buffer into the
 * eight state words, and HashFinal pads once and writes the state out big-endian. The finalized
 * flag lets repeated HashFinal calls reuse the state, and Initialize resets everything for a new
 * message. Clone carries a mid-message state into a new instance.
 */
using System;
using System.Security.Cryptography;

namespace Certificates {
  internal class Sha512Hash : HashAlgorithm
  {

    private int bufferOffset;

    private const int BlockBytes = 128;

    private ulong bitCountHigh = 0;

    private ulong bitCountLow = 0;

    private bool finalized = false;

    private bool lengthOverflow = false;

    /// <summary>
    /// Eight chaining words, updated by ProcessBlock and read by HashFinal.
    /// </summary>
    protected ulong[] state = new ulong[8];

    private byte[] buffer = new byte[BlockBytes];

    public Sha512Hash()
    {
      HashSizeValue = 512;
      Initialize();
    }

    /// <summary>
    /// Copies every field, including the buffered bytes and the finalized flag, so the target can
    /// continue the same message.
    /// </summary>
    protected void CopyStateTo(Sha512Hash target)
    {
      for (int i = 0; i < state.Length; i++)
      {
        target.state[i] = state[i];
      }

      target.bufferOffset = bufferOffset;

      for (int i = 0; i < buffer.Length; i++)
      {
        target.buffer[i] = buffer[i];
      }

      target.bitCountHigh = bitCountHigh;
      target.bitCountLow = bitCountLow;
      target.finalized = finalized;
      target.lengthOverflow = lengthOverflow;
    }

    public virtual object Clone()
    {
      Sha512Hash copy = new Sha512Hash();
      CopyStateTo(copy);
      return copy;
    }

    public override void Initialize()
    {
      bitCountLow = 0;
      bitCountHigh = 0;
      bufferOffset = 0;
      state[0] = 0x6A09E667F3BCC908;
      state[1] = 0xBB67AE8584CAA73B;
      state[2] = 0x3C6EF372FE94F82B;
      state[3] = 0xA54FF53A5F1D36F1;
      state[4] = 0x510E527FADE682D1;
      state[5] = 0x9B05688C2B3E6C1F;
      state[6] = 0x1F83D9ABFB41BD6B;
      state[7] = 0x5BE0CD19137E2179;
      finalized = false;
      lengthOverflow = false;
    }

    private ulong RotateRight(ulong value, int count)
    {
      // Callers pass counts from 1 to 63. A count of 0 would also return value, because C# masks
      // ulong shift counts to six bits.
      return value >> count | value << 64 - count;
    }

    protected override byte[] HashFinal()
    {
      if (!finalized)
      {
        // Padding and the last compression run only once, and then the buffer and bit counts are
        // zeroed. Later calls only re-emit the state until Initialize clears finalized.
        PadMessage();
        for (int i = 0; i < buffer.Length; i++)
        {
          buffer[i] = 0;
        }

        bitCountLow = 0;
        bitCountHigh = 0;
        finalized = true;
      }

      HashValue = new byte[HashSizeValue / 8];
      for (int i = 0; i < HashValue.Length; i++)
      {
        // Byte i comes from word i / 8, highest byte first; for example, i = 9 takes word 1
        // shifted right by 48 bits. Only HashSizeValue / 8 bytes are produced.
        HashValue[i] = (byte)(state[i >> 3] >> ((7 - (i & 7)) << 3));
      }

      return HashValue;
    }

    protected override void HashCore(byte[] data, int offset, int count)
    {
      if (data == null)
      {
        throw new ArgumentNullException("data");
      }

      // Each byte adds 8 to the low bit count, and a wrap to 0 carries into the high count. A wrap
      // of the high count sets lengthOverflow, which ends this loop and leaves the remaining bytes
      // unhashed, even in later calls, until Initialize runs.
      while (count > 0 && !lengthOverflow)
      {
        count--;
        buffer[bufferOffset++] = data[offset++];
        bitCountLow += 8;
        if (bitCountLow == 0)
        {
          bitCountHigh++;
          if (bitCountHigh == 0)
          {
            lengthOverflow = true;
          }
        }

        if (bufferOffset == BlockBytes)
        {
          // A full 128-byte buffer is compressed at once, and ProcessBlock resets bufferOffset to
          // 0.
          ProcessBlock();
        }
      }
    }

    private void ProcessBlock()
    {
      ulong[] w = new ulong[80];
      ulong a, b, c, d, e, f, g, h, sigma0, sigma1, choose, majority, temp1, temp2;
      for (int i = 0; i < 16; i++)
      {
        // Loads sixteen 64-bit words big-endian, with byte i*8 as the most significant byte of
        // word i.
        w[i] = (((ulong)buffer[i * 8]) << 56) & 0xFF00000000000000UL;
        w[i] |= (((ulong)buffer[i * 8 + 1]) << 48) & 0x00FF000000000000UL;
        w[i] |= (((ulong)buffer[i * 8 + 2]) << 40) & 0x0000FF0000000000UL;
        w[i] |= (((ulong)buffer[i * 8 + 3]) << 32) & 0x000000FF00000000UL;
        w[i] |= (((ulong)buffer[i * 8 + 4]) << 24) & 0x00000000FF000000UL;
        w[i] |= (((ulong)buffer[i * 8 + 5]) << 16) & 0x0000000000FF0000UL;
        w[i] |= (((ulong)buffer[i * 8 + 6]) << 8) & 0x000000000000FF00UL;
        w[i] |= (((ulong)buffer[i * 8 + 7]) << 0) & 0x00000000000000FFUL;
      }

      // Extends the schedule to 80 words, one per round, built from the words 2, 7, 15 and 16
      // positions back.
      for (int i = 16; i < 80; i++)
      {
        sigma0 = RotateRight(w[i - 15], 1) ^ RotateRight(w[i - 15], 8) ^ (w[i - 15] >> 7);
        sigma1 = RotateRight(w[i - 2], 19) ^ RotateRight(w[i - 2], 61) ^ (w[i - 2] >> 6);
        w[i] = w[i - 16] + sigma0 + w[i - 7] + sigma1;
      }

      a = state[0];
      b = state[1];
      c = state[2];
      d = state[3];
      e = state[4];
      f = state[5];
      g = state[6];
      h = state[7];
      for (int i = 0; i < 80; i++)
      {
        sigma0 = RotateRight(a, 28) ^ RotateRight(a, 34) ^ RotateRight(a, 39);
        majority = (a & b) ^ (a & c) ^ (b & c);
        temp2 = sigma0 + majority;
        sigma1 = RotateRight(e, 14) ^ RotateRight(e, 18) ^ RotateRight(e, 41);
        choose = (e & f) ^ (~e & g);
        temp1 = h + sigma1 + choose + RoundConstants[i] + w[i];
        h = g;
        g = f;
        f = e;
        e = d + temp1;
        d = c;
        c = b;
        b = a;
        a = temp1 + temp2;
      }

      // Adds the round result into the chaining state, which carries each block's effect into the
      // next block.
      state[0] += a;
      state[1] += b;
      state[2] += c;
      state[3] += d;
      state[4] += e;
      state[5] += f;
      state[6] += g;
      state[7] += h;
      bufferOffset = 0;
    }

    private void PadMessage()
    {
      // Padding needs one 0x80 byte plus a 16-byte length, 17 bytes in all. With bufferOffset 111,
      // the 0x80 lands at 111 and the length fills 112-127 in the same block. At 112 or more, the
      // block is closed with zeros and compressed, and a second block holds zeros up to 112
      // followed by the length.
      if (bufferOffset > BlockBytes - 17)
      {
        buffer[bufferOffset++] = 0x80;
        while (bufferOffset < BlockBytes)
        {
          buffer[bufferOffset++] = 0;
        }

        ProcessBlock();
        while (bufferOffset < BlockBytes - 16)
        {
          buffer[bufferOffset++] = 0;
        }
      }
      else
      {
        buffer[bufferOffset++] = 0x80;
        while (bufferOffset < BlockBytes - 16)
        {
          buffer[bufferOffset++] = 0;
        }
      }

      // The length is the message size in bits as a 128-bit big-endian value: the high word fills
      // bytes 112-119 and the low word fills 120-127.
      buffer[BlockBytes - 16] = (byte)(bitCountHigh >> 56);
      buffer[BlockBytes - 15] = (byte)((bitCountHigh >> 48) & 0xFF);
      buffer[BlockBytes - 14] = (byte)((bitCountHigh >> 40) & 0xFF);
      buffer[BlockBytes - 13] = (byte)((bitCountHigh >> 32) & 0xFF);
      buffer[BlockBytes - 12] = (byte)((bitCountHigh >> 24) & 0xFF);
      buffer[BlockBytes - 11] = (byte)((bitCountHigh >> 16) & 0xFF);
      buffer[BlockBytes - 10] = (byte)((bitCountHigh >> 8) & 0xFF);
      buffer[BlockBytes - 9] = (byte)(bitCountHigh & 0xFF);
      buffer[BlockBytes - 8] = (byte)(bitCountLow >> 56);
      buffer[BlockBytes - 7] = (byte)((bitCountLow >> 48) & 0xFF);
      buffer[BlockBytes - 6] = (byte)((bitCountLow >> 40) & 0xFF);
      buffer[BlockBytes - 5] = (byte)((bitCountLow >> 32) & 0xFF);
      buffer[BlockBytes - 4] = (byte)((bitCountLow >> 24) & 0xFF);
      buffer[BlockBytes - 3] = (byte)((bitCountLow >> 16) & 0xFF);
      buffer[BlockBytes - 2] = (byte)((bitCountLow >> 8) & 0xFF);
      buffer[BlockBytes - 1] = (byte)(bitCountLow & 0xFF);
      ProcessBlock();
    }

    /// <summary>
    /// Eighty 64-bit constants, one per round, indexed by the round number in ProcessBlock.
    /// </summary>
    public static ulong[] RoundConstants = new ulong[]{
      0x428A2F98D728AE22, 0x7137449123EF65CD, 0xB5C0FBCFEC4D3B2F, 0xE9B5DBA58189DBBC,
      0x3956C25BF348B538, 0x59F111F1B605D019, 0x923F82A4AF194F9B, 0xAB1C5ED5DA6D8118,
      0xD807AA98A3030242, 0x12835B0145706FBE, 0x243185BE4EE4B28C, 0x550C7DC3D5FFB4E2,
      0x72BE5D74F27B896F, 0x80DEB1FE3B1696B1, 0x9BDC06A725C71235, 0xC19BF174CF692694,
      0xE49B69C19EF14AD2, 0xEFBE4786384F25E3, 0x0FC19DC68B8CD5B5, 0x240CA1CC77AC9C65,
      0x2DE92C6F592B0275, 0x4A7484AA6EA6E483, 0x5CB0A9DCBD41FBD4, 0x76F988DA831153B5,
      0x983E5152EE66DFAB, 0xA831C66D2DB43210, 0xB00327C898FB213F, 0xBF597FC7BEEF0EE4,
      0xC6E00BF33DA88FC2, 0xD5A79147930AA725, 0x06CA6351E003826F, 0x142929670A0E6E70,
      0x27B70A8546D22FFC, 0x2E1B21385C26C926, 0x4D2C6DFC5AC42AED, 0x53380D139D95B3DF,
      0x650A73548BAF63DE, 0x766A0ABB3C77B2A8, 0x81C2C92E47EDAEE6, 0x92722C851482353B,
      0xA2BFE8A14CF10364, 0xA81A664BBC423001, 0xC24B8B70D0F89791, 0xC76C51A30654BE30,
      0xD192E819D6EF5218, 0xD69906245565A910, 0xF40E35855771202A, 0x106AA07032BBD1B8,
      0x19A4C116B8D2D0C8, 0x1E376C085141AB53, 0x2748774CDF8EEB99, 0x34B0BCB5E19B48A8,
      0x391C0CB3C5C95A63, 0x4ED8AA4AE3418ACB, 0x5B9CCA4F7763E373, 0x682E6FF3D6B2B8A3,
      0x748F82EE5DEFB2FC, 0x78A5636F43172F60, 0x84C87814A1F0AB72, 0x8CC702081A6439EC,
      0x90BEFFFA23631E28, 0xA4506CEBDE82BDE9, 0xBEF9A3F7B2C67915, 0xC67178F2E372532B,
      0xCA273ECEEA26619C, 0xD186B8C721C0C207, 0xEADA7DD6CDE0EB1E, 0xF57D4F7FEE6ED178,
      0x06F067AA72176FBA, 0x0A637DC5A2C898A6, 0x113F9804BEF90DAE, 0x1B710B35131C471B,
      0x28DB77F523047D84, 0x32CAAB7B40C72493, 0x3C9EBE0A15C9BEBC, 0x431D67C49C100D4C,
      0x4CC5D4BECB3E42B6, 0x597F299CFC657E2A, 0x5FCB6FAB3AD6FAEC, 0x6C44198C4A475817
    };

  }

}
