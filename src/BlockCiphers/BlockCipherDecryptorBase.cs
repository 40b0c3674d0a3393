/*
 * Implements the decrypting side of each block mode on top of the abstract TransformWorkBlock,
 * which subclasses apply in place to the work block gv. The chaining modes keep their chain value
 * or register in gw and leave it updated, so consecutive TransformBlock calls continue one stream.
 * TransformFinalBlock sends the whole input to ProcessDirectBlocks when k is set, runs ciphertext
 * stealing for CTS, and otherwise decrypts every block before it checks and strips padding.
 */
using System;
using System.Security.Cryptography;

namespace BlockCiphers
{
	internal abstract partial class BlockCipherDecryptorBase : BlockCipherTransformBase
	{
		protected BlockCipherDecryptorBase(byte[] iv, int inputBlockSize, int outputBlockSize, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, inputBlockSize, outputBlockSize, mode, padding, feedbackSize)
		{
		}

		protected override void ProcessEcbBlocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			while (count > 0)
			{
				Array.Copy(input, inputOffset, this.gv, 0, this.gs);
				inputOffset += this.gs;
				this.TransformWorkBlock();
				Array.Copy(this.gv, 0, output, outputOffset, this.gs);
				outputOffset += this.gs;
				count -= this.gs;
			}
		}

		/// <summary>
		/// Each block is decrypted, XORed with the previous ciphertext held in gw, and then this
		/// block's ciphertext byte replaces it in gw, so the next block chains from it.
		/// </summary>
		protected override void ProcessCbcBlocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			while (count > 0)
			{
				Array.Copy(input, inputOffset, this.gv, 0, this.gs);
				this.TransformWorkBlock();
				for (int index = 0; index < this.gs; index++)
				{
					this.gv[index] ^= this.gw[index];
					this.gw[index] = input[inputOffset++];
				}
				Array.Copy(this.gv, 0, output, outputOffset, this.gs);
				outputOffset += this.gs;
				count -= this.gs;
			}
		}

		protected override void ProcessOfbBlocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			// gv starts as the saved register, and each TransformWorkBlock turns it in place into
			// the next keystream block; a short last chunk uses only its first bytes. Saving gv
			// back lets the next call continue the same keystream.
			Array.Copy(this.gw, 0, this.gv, 0, this.gs);
			while (count > 0)
			{
				this.TransformWorkBlock();
				int chunk = Math.Min(count, this.gs);
				for (int index = 0; index < chunk; index++)
				{
					output[outputOffset++] = (byte)(this.gv[index] ^ input[inputOffset++]);
					count--;
				}
			}
			Array.Copy(this.gv, 0, this.gw, 0, this.gs);
		}

		protected override void ProcessOfb8Blocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			Array.Copy(this.gw, 0, this.gv, 0, this.gs);
			byte[] shiftRegister = new byte[this.gs];
			while (count > 0)
			{
				Array.Copy(this.gv, 0, shiftRegister, 0, this.gs);
				this.TransformWorkBlock();
				output[outputOffset++] = (byte)(this.gv[0] ^ input[inputOffset++]);
				count--;
				// The register moves left one byte and takes the keystream byte at its end: with
				// gs 8, [r0..r7] becomes [r1..r7,k0]. gv[0] has to be copied to the last slot
				// before the Array.Copy overwrites it.
				this.gv[this.gs - 1] = this.gv[0];
				Array.Copy(shiftRegister, 1, this.gv, 0, this.gs - 1);
			}
			Array.Copy(this.gv, 0, this.gw, 0, this.gs);
		}

		protected override void ProcessCfb8Blocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			Array.Copy(this.gw, 0, this.gv, 0, this.gs);
			byte[] shiftRegister = new byte[this.gs];
			while (count > 0)
			{
				Array.Copy(this.gv, 0, shiftRegister, 0, this.gs);
				this.TransformWorkBlock();
				byte value = (byte)(this.gv[0] ^ input[inputOffset]);
				// The ciphertext input byte, not the plaintext produced, becomes the register's
				// last byte, matching the byte the encryptor feeds back.
				this.gv[this.gs - 1] = input[inputOffset++];
				output[outputOffset++] = value;
				count--;
				Array.Copy(shiftRegister, 1, this.gv, 0, this.gs - 1);
			}
			Array.Copy(this.gv, 0, this.gw, 0, this.gs);
		}

		protected override void ProcessCfbBlocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			Array.Copy(this.gw, 0, this.gv, 0, this.gs);
			while (count > 0)
			{
				this.TransformWorkBlock();
				int chunk = Math.Min(count, this.gs);
				for (int index = 0; index < chunk; index++)
				{
					// value is computed before gv[index] is overwritten with the ciphertext byte,
					// which forms the register for the next block; on a short last chunk only the
					// first chunk bytes are replaced.
					byte value = (byte)(this.gv[index] ^ input[inputOffset]);
					this.gv[index] = input[inputOffset++];
					output[outputOffset++] = value;
					count--;
				}
			}
			Array.Copy(this.gv, 0, this.gw, 0, this.gs);
		}

		protected override void ProcessDirectBlocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			// gv is resized to the whole input, so the subclass transform sees all count bytes in
			// one call.
			if (this.gv == null || this.gv.Length != count)
			{
				this.gv = new byte[count];
			}
			Array.Copy(input, inputOffset, this.gv, 0, count);
			this.TransformWorkBlock();
			Array.Copy(this.gv, 0, output, outputOffset, count);
		}

		/// <summary>
		/// ProcessPartialBlock CBC-decrypts all but the last l bytes, which stay in Q. The full
		/// block Q[0..gs) is decrypted with the zero-padded tail as its chain value, giving the
		/// last plaintext; that plaintext's bytes past the tail fill the tail back out to a full
		/// block, which is decrypted with the saved chain value. With gs 16 and l 20, 4 tail bytes
		/// plus 12 bytes of lastPlain rebuild the block, and the result ends with 16 plus 4
		/// plaintext bytes.
		/// </summary>
		protected override byte[] ProcessCtsBlocks(byte[] input, int inputOffset, int count)
		{
		    byte[] buffer = new byte[count + this.l];
		    int processed = this.ProcessPartialBlock(input, inputOffset, count, buffer, 0);
		    // This check comes after ProcessPartialBlock has already consumed the input and
		    // changed gw and Q.
		    if (this.l <= this.gs)
		    {
		        throw new Exception("CTS require the cipher text to be longer than one block.");
		    }
		    byte[] savedIv = new byte[this.gs];
		    Array.Copy(this.gw, 0, savedIv, 0, this.gs);
		    Array.Copy(this.Q, this.gs, this.gw, 0, this.l - this.gs);
		    for (int index = this.l - this.gs; index < this.gs; index++)
		    {
		        this.gw[index] = 0;
		    }
		    byte[] lastPlain = new byte[this.gs];
		    this.ProcessCbcBlocks(this.Q, 0, this.gs, lastPlain, 0);
		    // The CBC call left gw set to Q's first block, so the chain value saved before it is
		    // put back for the second decryption.
		    Array.Copy(savedIv, 0, this.gw, 0, this.gs);
		    byte[] restoredBlock = new byte[this.gs];
		    Array.Copy(this.Q, this.gs, restoredBlock, 0, this.l - this.gs);
		    Array.Copy(lastPlain, this.l - this.gs, restoredBlock, this.l - this.gs, 2 * this.gs - this.l);
		    byte[] previousPlain = new byte[this.gs];
		    this.ProcessCbcBlocks(restoredBlock, 0, this.gs, previousPlain, 0);
		    byte[] result = new byte[processed + this.l];
		    Array.Copy(buffer, 0, result, 0, processed);
		    Array.Copy(previousPlain, 0, result, processed, previousPlain.Length);
		    Array.Copy(lastPlain, 0, result, processed + previousPlain.Length, this.l - this.gs);
			return result;
		}

		/// <summary>
		/// Each pass runs the transform on a copy of the counter in gw, XORs gs bytes with the
		/// result and then increments gw, so the transform never changes the counter itself.
		/// </summary>
		protected override void ProcessCtrBlocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			while (count > 0)
			{
				Array.Copy(this.gw, 0, this.gv, 0, this.gs);
				this.TransformWorkBlock();
				for (int index = 0; index < this.gs; index++)
				{
					output[outputOffset++] = (byte)(this.gv[index] ^ input[inputOffset++]);
				}
				count -= this.gs;
				this.IncrementCounter(this.gw);
			}
		}

		/// <summary>
		/// Empty here; GcmDecryptor overrides it to replace its IV, associated data, tag and tag
		/// size.
		/// </summary>
		public virtual void SetParameters(byte[] iv, byte[] authData, byte[] tag, int tagSize)
		{
		}

		public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
		{
			byte[] result;
			if (inputOffset + inputCount > inputBuffer.Length)
			{
				throw new Exception("Offset and length combination goes beyond bounds of array.");
			}
			if (this.k)
			{
				byte[] direct = new byte[inputCount];
				this.ProcessDirectBlocks(inputBuffer, inputOffset, inputCount, direct, 0);
				result = direct;
			}
			else
			{
				if (this.gx == CipherMode.CTS)
				{
					result = this.ProcessCtsBlocks(inputBuffer, inputOffset, inputCount);
				}
				else
				{
					// OFB accepts any length, and so does CFB when padding is None; every other
					// case needs whole blocks.
					if (this.gx != CipherMode.OFB && (this.gx != CipherMode.CFB || this.gy != PaddingMode.None) && inputCount % this.gs != 0)
					{
						throw new Exception("Length must be a multiple of InputBlockSize.");
					}
					byte[] output = new byte[inputCount];
					this.TransformBlocks(inputBuffer, inputOffset, inputCount, output, 0);
					// OFB output is returned untrimmed even when a padding mode is set.
					if (this.gx != CipherMode.OFB)
					{
						int padLength = 0;
						bool paddingValid = true;
						switch (this.gy)
						{
						case PaddingMode.PKCS7:
						case PaddingMode.ANSIX923:
						case PaddingMode.ISO10126:
							// The last byte gives the pad length, which must be 1 to gs: with gs
							// 16, output ending in 03 03 03 gives 3, and the bytes at Length-3 and
							// Length-2 are then checked.
							padLength = output[output.Length - 1];
							if (padLength == 0 || padLength > this.gs || padLength > output.Length)
							{
								paddingValid = false;
							}
							else if (this.gy != PaddingMode.ISO10126)
							{
								// PKCS7 pad bytes must all equal the length and ANSI X9.23 pad
								// bytes must be zero; ISO 10126 bytes are not checked. Differences
								// are ORed together, so the loop runs over the whole pad before
								// deciding.
								int expected = (this.gy == PaddingMode.PKCS7) ? padLength : 0;
								int mismatch = 0;
								for (int index = output.Length - padLength; index < output.Length - 1; index++)
								{
									mismatch |= output[index] ^ expected;
								}
								paddingValid = mismatch == 0;
							}
							break;
						case PaddingMode.Zeros:
							// Zeros strips every trailing zero byte, including zeros that were
							// part of the plaintext; an all-zero output is trimmed to empty.
							while (output.Length > padLength && output[output.Length - (1 + padLength)] == 0)
							{
								padLength++;
							}
							break;
						}
						if (!paddingValid || padLength < 0 || padLength > output.Length)
						{
							throw new CryptographicException("Invalid padding. This may be an indication that the key is incorrect.");
						}
						if (padLength > 0)
						{
							byte[] trimmed = new byte[output.Length - padLength];
							Array.Copy(output, 0, trimmed, 0, trimmed.Length);
							output = trimmed;
						}
					}
					result = output;
				}
			}
			return result;
		}
	}
}
