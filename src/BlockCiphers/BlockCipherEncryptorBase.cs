/*
 * Implements the encrypting side of each block mode around the abstract EncryptWorkBlock, which
 * subclasses apply in place to gv. As in the decryptor, gw carries the chain value, register or
 * counter between calls. TransformFinalBlock pads the last data unless the mode is OFB, CTS or
 * direct, then encrypts it all through TransformBlocks.
 */
using System;
using System.Security.Cryptography;

namespace BlockCiphers
{
	internal abstract partial class BlockCipherEncryptorBase : BlockCipherTransformBase
	{
		protected BlockCipherEncryptorBase(byte[] iv, int inputBlockSize, int outputBlockSize, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, inputBlockSize, outputBlockSize, mode, padding, feedbackSize)
		{
		}

		protected override void ProcessEcbBlocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			while (count > 0)
			{
				Array.Copy(input, inputOffset, this.gv, 0, this.gs);
				inputOffset += this.gs;
				this.EncryptWorkBlock();
				Array.Copy(this.gv, 0, output, outputOffset, this.gs);
				outputOffset += this.gs;
				count -= this.gs;
			}
		}

		/// <summary>
		/// gv holds the previous ciphertext block, starting from gw; each plaintext block is XORed
		/// into it and encrypted in place, and the last ciphertext is saved to gw for the next
		/// call.
		/// </summary>
		protected override void ProcessCbcBlocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			Array.Copy(this.gw, 0, this.gv, 0, this.gs);
			while (count > 0)
			{
				for (int index = 0; index < this.gs; index++)
				{
					this.gv[index] ^= input[inputOffset++];
				}
				this.EncryptWorkBlock();
				Array.Copy(this.gv, 0, output, outputOffset, this.gs);
				outputOffset += this.gs;
				count -= this.gs;
			}
			Array.Copy(this.gv, 0, this.gw, 0, this.gs);
		}

		/// <summary>
		/// Same keystream steps as the decryptor's OFB, since encryption and decryption here are
		/// the same XOR.
		/// </summary>
		protected override void ProcessOfbBlocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			Array.Copy(this.gw, 0, this.gv, 0, this.gs);
			while (count > 0)
			{
				this.EncryptWorkBlock();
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
				this.EncryptWorkBlock();
				output[outputOffset++] = (byte)(this.gv[0] ^ input[inputOffset++]);
				count--;
				// Same register shift as the decryptor's OFB-8: the keystream byte must reach the
				// last slot before Array.Copy overwrites gv[0].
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
				this.EncryptWorkBlock();
				byte value = (byte)(this.gv[0] ^ input[inputOffset++]);
				// The ciphertext byte produced here enters the register, the same byte the
				// decryptor feeds back from its input.
				this.gv[this.gs - 1] = value;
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
				this.EncryptWorkBlock();
				int chunk = Math.Min(count, this.gs);
				for (int index = 0; index < chunk; index++)
				{
					// Each ciphertext byte replaces its keystream byte in gv, so the next block
					// encrypts the previous ciphertext.
					byte value = (byte)(this.gv[index] ^ input[inputOffset++]);
					this.gv[index] = value;
					output[outputOffset++] = value;
					count--;
				}
			}
			Array.Copy(this.gv, 0, this.gw, 0, this.gs);
		}

		protected override void ProcessDirectBlocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			if (this.gv == null || this.gv.Length != count)
			{
				this.gv = new byte[count];
			}
			Array.Copy(input, inputOffset, this.gv, 0, count);
			this.EncryptWorkBlock();
			Array.Copy(this.gv, 0, output, outputOffset, count);
		}

		/// <summary>
		/// After ProcessPartialBlock, Q holds l bytes with gs &lt; l &lt;= 2*gs. The full block
		/// Q[0..gs) is CBC-encrypted first, which moves gw to its ciphertext; the tail is
		/// zero-padded and encrypted chained from it. The output swaps them: the tail's full
		/// ciphertext block, then only the first l-gs bytes of the earlier one. With gs 16 and l 20
		/// the result ends with 16 plus 4 bytes, the same length as the input.
		/// </summary>
		protected override byte[] ProcessCtsBlocks(byte[] input, int inputOffset, int count)
		{
			byte[] buffer = new byte[count + this.l];
			int processed = this.ProcessPartialBlock(input, inputOffset, count, buffer, 0);
			if (this.l <= this.gs)
			{
				throw new Exception("CTS require the plaintext to be longer than one block.");
			}
			byte[] lastFullBlock = new byte[this.gs];
			this.ProcessCbcBlocks(this.Q, 0, this.gs, lastFullBlock, 0);
			// The stolen tail is padded with zeros; bytes past l may still hold data from earlier
			// buffering.
			for (int index = this.l; index < this.Q.Length; index++)
			{
				this.Q[index] = 0;
			}
			byte[] lastBlock = new byte[this.gs];
			this.ProcessCbcBlocks(this.Q, this.gs, this.gs, lastBlock, 0);
			byte[] result = new byte[processed + this.l];
			Array.Copy(buffer, 0, result, 0, processed);
			Array.Copy(lastBlock, 0, result, processed, lastBlock.Length);
			Array.Copy(lastFullBlock, 0, result, processed + lastBlock.Length, this.l - this.gs);
			return result;
		}

		/// <summary>
		/// As in the decryptor, the transform runs on a copy of gw, and gw is incremented after
		/// each block.
		/// </summary>
		protected override void ProcessCtrBlocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			while (count > 0)
			{
				Array.Copy(this.gw, 0, this.gv, 0, this.gs);
				this.EncryptWorkBlock();
				for (int index = 0; index < this.gs; index++)
				{
					output[outputOffset++] = (byte)(this.gv[index] ^ input[inputOffset++]);
				}
				count -= this.gs;
				this.IncrementCounter(this.gw);
			}
		}

		/// <summary>
		/// Empty here; GcmEncryptor overrides it to replace its IV, associated data and tag size.
		/// </summary>
		public virtual void SetParameters(byte[] iv, byte[] authData, int tagSize)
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
				byte[] output = new byte[inputCount];
				this.ProcessDirectBlocks(inputBuffer, inputOffset, inputCount, output, 0);
				result = output;
			}
			else
			{
				if (this.gx == CipherMode.CTS)
				{
					result = this.ProcessCtsBlocks(inputBuffer, inputOffset, inputCount);
				}
				else
				{
					int remainder = inputCount % this.gs;
					if (this.gx != CipherMode.OFB)
					{
						// CFB may end on a partial block without padding; ECB, CBC and counter
						// mode may not when padding is None.
						if (remainder > 0 && this.gy == PaddingMode.None && this.gx != CipherMode.CFB)
						{
							throw new Exception("Length is not a multiple of InputBlockSize and Padding is set to None.");
						}
						if (this.gy != PaddingMode.None)
						{
							// When remainder is 0, padLength equals one full block, so PKCS7, ANSI
							// X9.23 and ISO 10126 add a whole extra block; with 16-byte blocks and
							// 10 bytes, 6 bytes of value 6 are added. Zeros adds no block then.
							int padLength = (this.gy == PaddingMode.Zeros && remainder == 0) ? 0 : this.gs - remainder;
							if (padLength > 0)
							{
								byte[] padded = new byte[inputCount + padLength];
								Array.Copy(inputBuffer, inputOffset, padded, 0, inputCount);
								byte padValue = 0;
								switch (this.gy)
								{
								case PaddingMode.PKCS7:
								case PaddingMode.ANSIX923:
								case PaddingMode.ISO10126:
									padValue = (byte)padLength;
									break;
								case PaddingMode.Zeros:
									padValue = 0;
									break;
								}
								// The final pad byte always gets padValue; before it, ANSI X9.23
								// writes zeros and ISO 10126 writes bytes from the array NF.D(gs)
								// returns, at index % gs. With 13 bytes left over in a 16-byte
								// block, PKCS7 adds 03 03 03, ANSI X9.23 adds 00 00 03 and Zeros
								// adds 00 00 00.
								byte[] randomBytes = NF.D(this.gs) as byte[];
								for (int index = inputCount; index < inputCount + padLength; index++)
								{
									byte value = padValue;
									if (index < inputCount + padLength - 1)
									{
										if (this.gy == PaddingMode.ANSIX923)
										{
											value = 0;
										}
										if (this.gy == PaddingMode.ISO10126)
										{
											value = randomBytes[index % this.gs];
										}
									}
									padded[index] = value;
								}
								// The padded copy replaces the caller's buffer from here on, so
								// the offset resets to 0.
								inputBuffer = padded;
								inputOffset = 0;
								inputCount += padLength;
							}
						}
					}
					byte[] transformed = new byte[inputCount];
					this.TransformBlocks(inputBuffer, inputOffset, inputCount, transformed, 0);
					result = transformed;
				}
			}
			return result;
		}
	}
}
