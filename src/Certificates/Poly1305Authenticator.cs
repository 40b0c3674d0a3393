/*
 * Computes a Poly1305 tag. SetKey splits a 32-byte key into a clamped multiplier and a pad, Update
 * feeds message bytes, and Finish produces the 16-byte tag that GetTag returns. Input is processed
 * in 16-byte blocks, and bytes that do not yet fill a block wait in m_Buffer across Update calls.
 * The accumulator is five 32-bit words kept partly reduced modulo 2^130-5. ResetState zeroes the
 * key as well as the accumulator, so SetKey must follow any reset before Update.
 */
using System;

namespace Certificates
{
	/// <summary>
	/// Poly1305 one-time message authenticator
	/// </summary>
	internal class Poly1305Authenticator
    {
		/// <summary>
		/// Size of the block we operate on;
		/// </summary>
		public const int BlockSize = 16;

		/// <summary>
		/// Size of the resulting tag in bits;
		/// </summary>
		public const int OutputBits = 128;

		/// <summary>
		/// Moves a word's top bit down to bit 0, used to extract carry flags without branches.
		/// </summary>
		private const int CarryShift = 31;

		/// <summary>
		/// Count of bytes waiting in m_Buffer; below 16 after each Update.
		/// </summary>
		int m_BufferOffset;

		/// <summary>
		/// The pad added to the final accumulator (second half of the key);
		/// </summary>
		uint[] m_Pad = new uint[4];

		/// <summary>
		/// The clamped multiplier (first half of the key);
		/// </summary>
		uint[] m_State = new uint[4];

		/// <summary>
		/// The running accumulator;
		/// </summary>
		uint[] m_Accumulator = new uint[5];

		byte[] m_Buffer = new byte[BlockSize];

		/// <summary>
		/// The result of the last computation;
		/// </summary>
		byte[] m_HashValue = new byte[0];

		/// <summary>
		///Create a new authenticator;
		/// </summary>
		public Poly1305Authenticator()
		{
			ResetState();
		}

		/// <summary>
		/// Initialize or Reset the state of the authenticator;
		/// </summary>
		public void ResetState()
		{
			m_BufferOffset = 0;
            int i=0;
            for (i=0;i<BlockSize;i++)
            {
                m_Buffer[i] = 0;
            }
			for (i = 0;i<4;i++)
				m_Pad[i] = m_State[i] = 0;
			for (i = 0;i<5;i++)
				m_Accumulator[i] = 0;
			m_HashValue = new byte [0];
		}

        public void Reset()
        {
            ResetState();
        }

		/// <summary>
		/// Reads bytes 0-15 as the multiplier and bytes 16-31 as the pad, little-endian. A key
		/// shorter than 32 bytes causes an IndexOutOfRangeException. The return value is always 0.
		/// </summary>
		public int SetKey(byte[] key)
		{
			P_Decode(key, 0, BlockSize, m_State);
			P_Decode(key, BlockSize, BlockSize, m_Pad);
			P_Clamp();
			return 0;
		}

		public void Update(byte[] data, int offset, int length)
		{
			P_Update(data, offset, length, this);
		}

		public void UpdateFromStart(byte[] data, int length)
		{
			Update(data, 0, length);
		}

        public void Finish()
        {
            m_HashValue = P_Finish(this);
        }

        public byte[] GetTag()
        {
            return m_HashValue;
        }

		/// <summary>
		/// Process each block
		/// </summary>
		private void P_Update(byte[] data, int offset, int length, Poly1305Authenticator d)
		{
            if(data == null)
                throw new ArgumentNullException("data");
            // Zero length is a no-op. The null check above runs first, so a null array throws even
            // then.
            if(length == 0)
                return;
            int resid;
            if(d.m_BufferOffset > 0)
            {
                // Example: with 10 bytes buffered and 20 arriving, 6 complete the buffered block,
                // which is hashed, and the remaining 14 are then buffered below.
                resid = BlockSize - d.m_BufferOffset;
                if(length >= resid)
                {
                    // Fill and process buffer
                    Array.Copy(data,offset,d.m_Buffer,d.m_BufferOffset,resid);
                    // The hibit of 1 adds 2^128 to each complete block, the extra top bit Poly1305
                    // appends to every full block.
                    P_HashBlocks(d.m_Buffer,BlockSize,0,1,d);
                    offset += resid;
                    length -= resid;
                }
                else
                {
                    // Copy to buffer
                    Array.Copy(data,offset,d.m_Buffer,d.m_BufferOffset,length);
                    d.m_BufferOffset += length;
                    return;
                }
            }
            // Only whole 16-byte blocks are hashed straight from the caller's array; the leftover
            // tail goes to the buffer.
            resid = length % BlockSize;
            length -= resid;
            if (length >= BlockSize) {
                P_HashBlocks(data, length, offset, 1, d);
                offset += length;
            }
            if (resid > 0) {
                Array.Copy(data,offset,d.m_Buffer,0,resid);
            }
            d.m_BufferOffset = resid;
		}

		/// <summary>
		/// This is done within a Final block to close the computation
		/// </summary>
		byte[] P_Finish(Poly1305Authenticator d)
		{

			uint[] sum = new uint[5];
			uint mask;
			ulong temp;

			// Do we have partial output to flush?
			if (d.m_BufferOffset > 0)
			{
				// A partial last block gets its 0x01 marker byte and zero fill written explicitly,
				// so it is hashed with hibit 0 instead of 1.
				d.m_Buffer[d.m_BufferOffset++] = 1;
				for (int i = d.m_BufferOffset;i<BlockSize;i++)
					d.m_Buffer[i] = 0;
				P_HashBlocks(d.m_Buffer, BlockSize, 0, 0, d);
			}

			// Computes h + 5. Its bit 130 is set when h is at least 2^130-5, and its low 130 bits
			// then equal h minus 2^130-5.
			sum[0] = (uint)(temp = (ulong)d.m_Accumulator[0] + 5);
			sum[1] = (uint)(temp = d.m_Accumulator[1] + (temp >> 32));
			sum[2] = (uint)(temp = d.m_Accumulator[2] + (temp >> 32));
			sum[3] = (uint)(temp = d.m_Accumulator[3] + (temp >> 32));
			sum[4] = d.m_Accumulator[4] + (uint)(temp >> 32);

			// The mask is all ones when that bit is 1 and zero when it is 0, choosing between the
			// reduced sum and h without a branch.
			mask = 0u - (sum[4] >> 2);

			sum[0] &= mask;
			sum[1] &= mask;
			sum[2] &= mask;
			sum[3] &= mask;
			mask = ~mask;
			d.m_Accumulator[0] = (d.m_Accumulator[0] & mask) | sum[0];
			d.m_Accumulator[1] = (d.m_Accumulator[1] & mask) | sum[1];
			d.m_Accumulator[2] = (d.m_Accumulator[2] & mask) | sum[2];
			d.m_Accumulator[3] = (d.m_Accumulator[3] & mask) | sum[3];

			// Adds the pad modulo 2^128: the carry out of the fourth word and the fifth
			// accumulator word are dropped.
			d.m_Accumulator[0] = (uint)(temp = (ulong)d.m_Accumulator[0] + d.m_Pad[0]);
			d.m_Accumulator[1] = (uint)(temp = d.m_Accumulator[1] + (temp >> 32) + d.m_Pad[1]);
			d.m_Accumulator[2] = (uint)(temp = d.m_Accumulator[2] + (temp >> 32) + d.m_Pad[2]);
			d.m_Accumulator[3] = (uint)(temp = d.m_Accumulator[3] + (temp >> 32) + d.m_Pad[3]);

			d.m_HashValue = P_Encode16(d.m_Accumulator);
			return d.m_HashValue;
			
		}

		byte[] P_Encode16(uint[] input)
		{
			uint i,j;
			byte[] output = new byte[BlockSize];

			i = 0;
			j = 0;
			while (j < BlockSize) 
			{
				output[j++] = (byte)(input[i] & 0xFF);
				output[j++] = (byte)((input[i]>>8) & 0xFF);
				output[j++] = (byte)((input[i]>>16) & 0xFF);
				output[j++] = (byte)((input[i]>>24) & 0xFF);
				i++;
			}

			return output;
		}

		/// <summary>
		/// Decode data from 4 byte little endian format
		/// </summary>
		void P_Decode(byte[] input, int offset, int length, uint[] output)
		{
			int i,j;
			length += offset;

			i = 0;
			j = offset;
			while (j < length) {
				// Example: bytes 01 02 03 04 decode to 0x04030201.
				output[i] = (uint)(input[j++] | (input[j++] << 8) | (input[j++] << 16) | (input[j++] << 24));
				i++;
			}
		}

		/// <summary>
		/// Clamp the multiplier as required by the algorithm
		/// </summary>
		void P_Clamp()
		{
			// Clears the top four bits of every word and the low two bits of words 1-3, the
			// clamping Poly1305 requires for r.
			m_State[0] &= 0x0fffffff;
			m_State[1] &= 0x0ffffffc;
			m_State[2] &= 0x0ffffffc;
			m_State[3] &= 0x0ffffffc;
		}

		void P_HashBlocks(byte[] block, int length, int blockPlace, uint hibit, Poly1305Authenticator d)
		{
			uint[] h = d.m_Accumulator;
			uint[] r = d.m_State;
			// s_i = r_i + r_i/4 = 5·r_i/4. This is exact because clamping cleared the low two
			// bits. Products landing at 2^128 or above fold back using 2^130 ≡ 5 modulo 2^130-5,
			// so 2^128 ≡ 5/4.
			uint s1 = r[1] + (r[1] >> 2);
			uint s2 = r[2] + (r[2] >> 2);
			uint s3 = r[3] + (r[3] >> 2);

			for (; length >= BlockSize; length -= BlockSize) 
			{
				uint temp;
				ulong t0, t1, t2, t3;

				temp = (uint)(block[blockPlace++] | (block[blockPlace++] << 8) | (block[blockPlace++] << 16) | (block[blockPlace++] << 24));
				h[0] = (uint)(t0 = (ulong)h[0] + temp);
				temp = (uint)(block[blockPlace++] | (block[blockPlace++] << 8) | (block[blockPlace++] << 16) | (block[blockPlace++] << 24));
				h[1] = (uint)(t1 = h[1] + (t0 >> 32) + temp);
				temp = (uint)(block[blockPlace++] | (block[blockPlace++] << 8) | (block[blockPlace++] << 16) | (block[blockPlace++] << 24));
				h[2] = (uint)(t2 = h[2] + (t1 >> 32) + temp);
				temp = (uint)(block[blockPlace++] | (block[blockPlace++] << 8) | (block[blockPlace++] << 16) | (block[blockPlace++] << 24));
				h[3] = (uint)(t3 = h[3] + (t2 >> 32) + temp);
				h[4] += (uint)(t3 >> 32) + hibit;

				t0 = (ulong)h[0] * r[0] + (ulong)h[1] * s3 + (ulong)h[2] * s2 + (ulong)h[3] * s1;
				t1 = (ulong)h[0] * r[1] + (ulong)h[1] * r[0] + (ulong)h[2] * s3 + (ulong)h[3] * s2 + (ulong)h[4] * s1;
				t2 = (ulong)h[0] * r[2] + (ulong)h[1] * r[1] + (ulong)h[2] * r[0] + (ulong)h[3] * s3 + (ulong)h[4] * s2;
				t3 = (ulong)h[0] * r[3] + (ulong)h[1] * r[2] + (ulong)h[2] * r[1] + (ulong)h[3] * r[0] + (ulong)h[4] * s3;
				// Word 4 sits at the 2^128 position, so only its product with r[0] stays there;
				// its other products were folded in through s1-s3.
				h[4] *= r[0];
				h[0] = (uint)t0;
				h[1] = (uint)(t1 = t1 + (t0 >> 32));
				h[2] = (uint)(t2 = t2 + (t1 >> 32));
				h[3] = (uint)(t3 = t3 + (t2 >> 32));
				h[4] += (uint)(t3 >> 32);
				// Keeps the low two bits in word 4 and folds the rest back as (h4 >> 2)·5,
				// computed as (h4 >> 2) + (h4 & ~3).
				temp = (h[4] >> 2) + (h[4] & ~3u);
				h[4] &= 3;

				h[0] += temp;
				// Yields 1 exactly when the addition above wrapped, meaning the new word is less
				// than what was added, and propagates that carry without a branch.
				temp = (h[0] ^ ((h[0] ^ temp) | ((h[0] - temp) ^ temp))) >> CarryShift;
				h[1] += temp;
				temp = (h[1] ^ ((h[1] ^ temp) | ((h[1] - temp) ^ temp))) >> CarryShift;
				h[2] += temp;
				temp = (h[2] ^ ((h[2] ^ temp) | ((h[2] - temp) ^ temp))) >> CarryShift;
				h[3] += temp;
				temp = (h[3] ^ ((h[3] ^ temp) | ((h[3] - temp) ^ temp))) >> CarryShift;
				h[4] += temp;
				
			} // ends for loop
		}
	}
}
