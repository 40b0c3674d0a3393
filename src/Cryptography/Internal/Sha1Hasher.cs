/*
 * Computes a 160-bit digest from data streamed through HashCore. HashCore fills a 64-byte buffer,
 * runs ProcessBlock each time it is full, and keeps a 64-bit bit count in two 32-bit halves.
 * HashFinal pads the tail with PadMessage, appends the bit count and emits the five state words as
 * 20 big-endian bytes. Both HashCore and HashFinal throw CipherException when
 * AlgorithmPolicy.AllowSha1 is false. The constructor calls Initialize, which resets the counts,
 * the buffer offset and the state before hashing starts.
 */
using System;
using System.Security.Cryptography;
namespace Cryptography.Internal
{
	internal class Sha1Hasher : HashAlgorithm
	{
		private const int DigestLength = 20;
		private int _bufferOffset;
		private uint _bitCountHigh;
		private uint _bitCountLow;
		private bool _finalized;
		private uint[] _state;
		private byte[] _buffer;
		private uint[] _schedule;
		/// <summary>
		/// One additive constant per group of 20 rounds in ProcessBlock.
		/// </summary>
		private static uint[] RoundConstants = new uint[] { 1518500249u, 1859775393u, 2400959708u, 3395469782u };
		public Sha1Hasher()
		{
			// Only the first five words serve as chaining state, and CloneHash copies DigestLength
			// (20) of them.
			_state = new uint[20];
			_buffer = new byte[64];
			_schedule = new uint[80];
			HashSizeValue = 160;
			Initialize();
		}
		public virtual object CloneHash()
		{
			Sha1Hasher copy = new Sha1Hasher();
			for (int i = 0; i < DigestLength; i++)
			{
				copy._state[i] = _state[i];
			}
			copy._bufferOffset = _bufferOffset;
			for (int i = 0; i < _buffer.Length; i++)
			{
				copy._buffer[i] = _buffer[i];
			}
			copy._bitCountHigh = _bitCountHigh;
			copy._bitCountLow = _bitCountLow;
			copy._finalized = _finalized;
			for (int i = 0; i < _schedule.Length; i++)
			{
				copy._schedule[i] = _schedule[i];
			}
			return copy;
		}
		public override void Initialize()
		{
			_bitCountLow = 0u;
			_bitCountHigh = 0u;
			_bufferOffset = 0;
			_state[0] = 1732584193u;
			_state[1] = 4023233417u;
			_state[2] = 2562383102u;
			_state[3] = 271733878u;
			_state[4] = 3285377520u;
			_finalized = false;
		}
		protected override byte[] HashFinal()
		{
			if (!AlgorithmPolicy.AllowSha1)
			{
				throw new CipherException(702, "SHA1 is deprecated.");
			}
			// The guard stops a second HashFinal without Initialize from padding again; that call
			// re-emits the stored state.
			if (!_finalized)
			{
				PadMessage();
				int num = 0;
				while (num < 64)
				{
					_buffer[num] = 0;
					num++;
				}
				_bitCountLow = 0u;
				_bitCountHigh = 0u;
				_finalized = true;
			}
			HashValue = new byte[20];
			int num2 = 0;
			while (num2 < 20)
			{
				// Word num2 >> 2 supplies each group of four bytes, most significant first: num2 =
				// 5 takes _state[1] shifted right by 16.
				HashValue[num2] = (byte)(_state[num2 >> 2] >> 8 * (3 - (num2 & 3)));
				num2++;
			}
			return HashValue;
		}
		protected override void HashCore(byte[] array, int ibStart, int cbSize)
		{
			if (!AlgorithmPolicy.AllowSha1)
			{
				throw new CipherException(702, "SHA1 is deprecated.");
			}
			if (array == null)
			{
				throw new ArgumentNullException("data");
			}
			while (cbSize > 0)
			{
				// The chunk never overruns the 64-byte buffer. With _bufferOffset 60 and cbSize
				// 10, num is 4, the block is processed, and the next pass takes the remaining 6.
				int num = Math.Min(cbSize, 64 - _bufferOffset);
				ByteCopier.Copy(array, ibStart, _buffer, _bufferOffset, num);
				ibStart += num;
				cbSize -= num;
				_bufferOffset += num;
				// The bit count is 64 bits split in two; an unsigned wrap of the low half (newLow
				// below the old value) carries into the high half.
				uint newLow = _bitCountLow + (uint)(num * 8);
				if (newLow < _bitCountLow)
				{
					_bitCountHigh += 1u;
					if (_bitCountHigh == 0u)
					{
						return;
					}
				}
				_bitCountLow = newLow;
				if (_bufferOffset == 64)
				{
					// ProcessBlock resets _bufferOffset to 0, so the next chunk starts a fresh
					// block.
					ProcessBlock();
				}
			}
		}
		private void ProcessBlock()
		{
			int num = 0;
			while (num < 16)
			{
				// Loads 16 big-endian words from the buffer, the first byte of each group becoming
				// the top byte.
				_schedule[num] = (uint)(_buffer[num * 4] << 24 & -16777216);
				_schedule[num] |= (uint)_buffer[num * 4 + 1] << 16 & 16711680u;
				_schedule[num] |= (uint)_buffer[num * 4 + 2] << 8 & 65280u;
				_schedule[num] |= (uint)(_buffer[num * 4 + 3] & 255);
				num++;
			}
			num = 16;
			while (num < 80)
			{
				// Expands to 80 words, each the XOR of four earlier words rotated left by one.
				uint temp = _schedule[num - 3] ^ _schedule[num - 8] ^ _schedule[num - 14] ^ _schedule[num - 16];
				_schedule[num] = (temp << 1 | temp >> 31);
				num++;
			}
			uint a = _state[0];
			uint b = _state[1];
			uint c = _state[2];
			uint d = _state[3];
			uint e = _state[4];
			num = 0;
			// The four groups of 20 rounds differ only in their mixing function of b, c and d
			// (select, parity, majority, parity) and in their constant. Each round rotates a left
			// by 5 and b left by 30.
			while (num < 20)
			{
				uint temp = (a << 5 | a >> 27) + (b & c | ~b & d) + e + _schedule[num] + RoundConstants[0];
				e = d;
				d = c;
				c = (b << 30 | b >> 2);
				b = a;
				a = temp;
				num++;
			}
			num = 20;
			while (num < 40)
			{
				uint temp = (a << 5 | a >> 27) + (b ^ c ^ d) + e + _schedule[num] + RoundConstants[1];
				e = d;
				d = c;
				c = (b << 30 | b >> 2);
				b = a;
				a = temp;
				num++;
			}
			num = 40;
			while (num < 60)
			{
				uint temp = (a << 5 | a >> 27) + (b & c | b & d | c & d) + e + _schedule[num] + RoundConstants[2];
				e = d;
				d = c;
				c = (b << 30 | b >> 2);
				b = a;
				a = temp;
				num++;
			}
			num = 60;
			while (num < 80)
			{
				uint temp = (a << 5 | a >> 27) + (b ^ c ^ d) + e + _schedule[num] + RoundConstants[3];
				e = d;
				d = c;
				c = (b << 30 | b >> 2);
				b = a;
				a = temp;
				num++;
			}
			// The block's result is added into the chaining state word by word, modulo 2^32.
			_state[0] += a;
			_state[1] += b;
			_state[2] += c;
			_state[3] += d;
			_state[4] += e;
			_bufferOffset = 0;
		}
		private void PadMessage()
		{
			// Offsets above 55 leave no room for the 128 marker byte plus the 8-byte length, so
			// the padding spills into an extra block. At offset 60 the marker goes in byte 60,
			// bytes 61 to 63 are zeroed, that block is processed, and the next block holds zeros
			// up to 56 and then the length.
			if (_bufferOffset > 55)
			{
				_buffer[_bufferOffset++] = 128;
				while (_bufferOffset < 64)
				{
					_buffer[_bufferOffset++] = 0;
				}
				ProcessBlock();
				while (_bufferOffset < 56)
				{
					_buffer[_bufferOffset++] = 0;
				}
			}
			else
			{
				_buffer[_bufferOffset++] = 128;
				while (_bufferOffset < 56)
				{
					_buffer[_bufferOffset++] = 0;
				}
			}
			// The total bit count is stored big-endian in the last 8 bytes, high half first.
			_buffer[56] = (byte)(_bitCountHigh >> 24);
			_buffer[57] = (byte)(_bitCountHigh >> 16);
			_buffer[58] = (byte)(_bitCountHigh >> 8);
			_buffer[59] = (byte)_bitCountHigh;
			_buffer[60] = (byte)(_bitCountLow >> 24);
			_buffer[61] = (byte)(_bitCountLow >> 16);
			_buffer[62] = (byte)(_bitCountLow >> 8);
			_buffer[63] = (byte)_bitCountLow;
			ProcessBlock();
		}
	}
}
