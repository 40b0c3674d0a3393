/*
 * Computes a digest by buffering input bytes into 64-byte blocks and running a 64-round
 * compression on each full block into eight state words. Before output, the tail is padded with
 * the 64-bit bit count. HashSizeValue decides how many leading state bytes HashFinal returns, so
 * Sha224Hasher changes only that size and the starting words. CopyStateTo lets subclasses clone
 * every field into a fresh instance of their own type.
 */
using System;
using System.Security.Cryptography;
namespace Cryptography.Internal
{
	internal class Sha256Base : HashAlgorithm
	{
		private const int BlockSize = 64;
		private int _bufferOffset;
		private uint _bitCountHigh;
		private uint _bitCountLow;
		private bool _finalized;
		/// <summary>
		/// Set when the 64-bit bit count wraps; HashCore then stops taking bytes.
		/// </summary>
		private bool _overflowed;
		protected uint[] State;
		private byte[] _buffer;
		/// <summary>
		/// One constant per round of ProcessBlock, indexed by round number.
		/// </summary>
		public static uint[] RoundConstants = new uint[]
		{
			1116352408u, 1899447441u, 3049323471u, 3921009573u, 961987163u, 1508970993u, 2453635748u, 2870763221u,
			3624381080u, 310598401u, 607225278u, 1426881987u, 1925078388u, 2162078206u, 2614888103u, 3248222580u,
			3835390401u, 4022224774u, 264347078u, 604807628u, 770255983u, 1249150122u, 1555081692u, 1996064986u,
			2554220882u, 2821834349u, 2952996808u, 3210313671u, 3336571891u, 3584528711u, 113926993u, 338241895u,
			666307205u, 773529912u, 1294757372u, 1396182291u, 1695183700u, 1986661051u, 2177026350u, 2456956037u,
			2730485921u, 2820302411u, 3259730800u, 3345764771u, 3516065817u, 3600352804u, 4094571909u, 275423344u,
			430227734u, 506948616u, 659060556u, 883997877u, 958139571u, 1322822218u, 1537002063u, 1747873779u,
			1955562222u, 2024104815u, 2227730452u, 2361852424u, 2428436474u, 2756734187u, 3204031479u, 3329325298u
		};
		public Sha256Base()
		{
			State = new uint[8];
			_buffer = new byte[64];
			HashSizeValue = 256;
			Initialize();
		}
		/// <summary>
		/// Copies into a target whose arrays its own constructor has already allocated; State and
		/// _buffer are copied element by element, not shared.
		/// </summary>
		protected void CopyStateTo(Sha256Base target)
		{
			for (int i = 0; i < State.Length; i++)
			{
				target.State[i] = State[i];
			}
			target._bufferOffset = _bufferOffset;
			for (int j = 0; j < _buffer.Length; j++)
			{
				target._buffer[j] = _buffer[j];
			}
			target._bitCountHigh = _bitCountHigh;
			target._bitCountLow = _bitCountLow;
			target._finalized = _finalized;
			target._overflowed = _overflowed;
		}
		public virtual object CloneHash()
		{
			Sha256Base copy = new Sha256Base();
			CopyStateTo(copy);
			return copy;
		}
		public override void Initialize()
		{
			_bitCountLow = 0u;
			_bitCountHigh = 0u;
			_bufferOffset = 0;
			State[0] = 1779033703u;
			State[1] = 3144134277u;
			State[2] = 1013904242u;
			State[3] = 2773480762u;
			State[4] = 1359893119u;
			State[5] = 2600822924u;
			State[6] = 528734635u;
			State[7] = 1541459225u;
			_finalized = false;
			_overflowed = false;
		}
		private uint RotateRight(uint value, int bits)
		{
			// Callers pass bits between 2 and 25, so neither shift reaches 32.
			return value >> bits | value << 32 - bits;
		}
		protected override byte[] HashFinal()
		{
			if (!_finalized)
			{
				PadMessage();
				int index = 0;
				while (index < _buffer.Length)
				{
					_buffer[index] = 0;
					index++;
				}
				_bitCountLow = 0u;
				_bitCountHigh = 0u;
				_finalized = true;
			}
			// The byte count follows HashSizeValue: 32 for 256 bits and 28 for 224, so a 224-bit
			// digest never reads State[7].
			HashValue = new byte[HashSizeValue / 8];
			int i = 0;
			while (i < HashValue.Length)
			{
				// Bytes come out big-endian per word: i = 27 reads State[6] shifted by 0, which is
				// its low byte.
				HashValue[i] = (byte)(State[i >> 2] >> ((3 - (i & 3)) * 8 & 31));
				i++;
			}
			return HashValue;
		}
		protected override void HashCore(byte[] array, int ibStart, int cbSize)
		{
			if (array == null)
			{
				throw new ArgumentNullException("data");
			}
			// The pre-decrement means cbSize 0 takes no bytes. One byte moves per pass and the bit
			// count grows by 8, carrying into the high half when the low half wraps to 0.
			while (--cbSize >= 0 && !_overflowed)
			{
				_buffer[_bufferOffset++] = array[ibStart++];
				_bitCountLow += 8u;
				if (_bitCountLow == 0u)
				{
					_bitCountHigh += 1u;
					if (_bitCountHigh == 0u)
					{
						_overflowed = true;
					}
				}
				if (_bufferOffset == 64)
				{
					ProcessBlock();
				}
			}
		}
		private void ProcessBlock()
		{
			// The 64-word schedule is allocated per block; its first 16 words are the block read
			// big-endian.
			uint[] words = new uint[64];
			for (int i = 0; i < 16; i++)
			{
				words[i] = (uint)(_buffer[i * 4] << 24 & -16777216);
				words[i] |= (uint)_buffer[i * 4 + 1] << 16 & 16711680u;
				words[i] |= (uint)_buffer[i * 4 + 2] << 8 & 65280u;
				words[i] |= (uint)(_buffer[i * 4 + 3] & 255);
			}
			for (int i = 16; i < 64; i++)
			{
				// Each later word mixes words i-16, i-15, i-7 and i-2 through rotations and
				// shifts.
				uint s0 = RotateRight(words[i - 15], 7) ^ RotateRight(words[i - 15], 18) ^ words[i - 15] >> 3;
				uint s1 = RotateRight(words[i - 2], 17) ^ RotateRight(words[i - 2], 19) ^ words[i - 2] >> 10;
				words[i] = words[i - 16] + s0 + words[i - 7] + s1;
			}
			uint a = State[0];
			uint b = State[1];
			uint c = State[2];
			uint d = State[3];
			uint e = State[4];
			uint f = State[5];
			uint g = State[6];
			uint h = State[7];
			// Each round shifts the eight working words down by one, feeding d + temp1 into e and
			// temp1 + temp2 into a.
			for (int j = 0; j < 64; j++)
			{
				uint s0 = RotateRight(a, 2) ^ RotateRight(a, 13) ^ RotateRight(a, 22);
				uint maj = (a & b ^ a & c ^ b & c);
				uint temp2 = s0 + maj;
				uint s1 = RotateRight(e, 6) ^ RotateRight(e, 11) ^ RotateRight(e, 25);
				uint ch = (e & f ^ ~e & g);
				uint temp1 = h + s1 + ch + RoundConstants[j] + words[j];
				h = g;
				g = f;
				f = e;
				e = d + temp1;
				d = c;
				c = b;
				b = a;
				a = temp1 + temp2;
			}
			State[0] += a;
			State[1] += b;
			State[2] += c;
			State[3] += d;
			State[4] += e;
			State[5] += f;
			State[6] += g;
			State[7] += h;
			// Resetting the offset marks the buffer empty for HashCore and PadMessage.
			_bufferOffset = 0;
		}
		private void PadMessage()
		{
			// Above offset 55, the 128 marker and the 8-byte length cannot fit in one block. At
			// offset 58 the marker goes in byte 58, bytes 59 to 63 are zeroed, that block is
			// processed, and a new block is zero-filled up to byte 56.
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
