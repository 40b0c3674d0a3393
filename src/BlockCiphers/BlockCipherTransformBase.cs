/*
 * Holds the state every encryptor and decryptor shares: block sizes, feedback size, mode, padding,
 * the chain or counter block gw, the work block gv, and the CTS buffer Q with its fill count l.
 * TransformBlock bounds-checks the input and trims it to whole blocks, then TransformBlocks
 * dispatches on mode to the Process methods the two subclasses implement. ProcessPartialBlock
 * holds back the final CTS data until TransformFinalBlock, and IncrementCounter advances the
 * counter-mode block.
 */
using System;
using System.Security.Cryptography;

namespace BlockCiphers
{
	internal abstract partial class BlockCipherTransformBase : ICryptoTransform, IDisposable
	{
		/// <summary>
		/// A CipherMode value outside the enum's named members; TransformBlocks sends it to
		/// ProcessCtrBlocks, and the AES classes group it with CFB and OFB.
		/// </summary>
		protected const CipherMode CounterMode = (CipherMode)6;

		protected BlockCipherTransformBase(byte[] iv, int inputBlockSize, int outputBlockSize, CipherMode mode, PaddingMode padding, int feedbackSize)
		{
		    this.gr = false;
		    this.A = false;
		    this.gs = 0;
		    this.gt = 0;
		    this.gu = 0;
		    this.gv = null;
		    this.gw = null;
		    this.gx = CipherMode.ECB;
		    this.gy = PaddingMode.None;
		    this.k = false;
		    this.Q = null;
		    this.l = 0;
		    this.b = false;
		    this.gs = inputBlockSize;
		    this.gt = outputBlockSize;
		    this.gu = feedbackSize;
		    this.gx = mode;
		    this.gy = padding;
		    // The IV is cloned, so later changes to the caller's array do not reach the chain
		    // state; a null IV leaves gw null.
		    this.gw = ((iv != null) ? ((byte[])iv.Clone()) : null);
		    this.gv = new byte[this.gs];
		    // Q holds up to two blocks of data that CTS keeps back until the final call, and l
		    // counts its bytes.
		    this.Q = new byte[this.gs * 2];
		    this.l = 0;
		}

		public virtual bool GetReusable()
		{
			bool reusable = this.gr;
			return reusable;
		}

		public virtual bool GetMultiBlock()
		{
			bool multiBlock = this.A;
			return multiBlock;
		}

		public virtual int GetInputBlockSize()
		{
			int size = this.gs;
			return size;
		}

		public virtual int GetOutputBlockSize()
		{
			int size = this.gt;
			return size;
		}

		/// <summary>
		/// Each property reads through its virtual Get method, so overriding the method changes the
		/// property too.
		/// </summary>
		public virtual bool CanReuseTransform
		{
			get
			{
				bool reusable = this.GetReusable();
				return reusable;
			}
		}

		public virtual bool CanTransformMultipleBlocks
		{
			get
			{
				bool multiBlock = this.GetMultiBlock();
				return multiBlock;
			}
		}

		public virtual int InputBlockSize
		{
			get
			{
				int size = this.GetInputBlockSize();
				return size;
			}
		}

		public virtual int OutputBlockSize
		{
			get
			{
				int size = this.GetOutputBlockSize();
				return size;
			}
		}

		/// <summary>
		/// Only sets b on the first call; later calls do nothing.
		/// </summary>
		protected virtual void Dispose2(bool disposing)
		{
		    if (!this.b)
		    {
		        this.b = true;
		        return;
		    }
		}

		~BlockCipherTransformBase()
		{
		    this.Dispose2(false);
		}

		public void Dispose()
		{
		    this.Dispose2(true);
		}

		public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
		{
			int result;
			if (inputOffset + inputCount > inputBuffer.Length)
			{
				throw new Exception("Input offset and length combination goes beyond bounds of array.");
			}
			if (outputOffset + inputCount > outputBuffer.Length)
			{
				throw new Exception("Output offset and length combination goes beyond bounds of array.");
			}
			// When k is set, all inputCount bytes go to ProcessDirectBlocks in one call, with no
			// trimming to whole blocks.
			if (this.k)
			{
				this.ProcessDirectBlocks(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
				result = inputCount;
			}
			else
			{
				if (this.gx != CipherMode.CFB && this.gx != CipherMode.OFB)
				{
					// Other modes round down to whole blocks: with gs 16, 40 bytes become 32, and
					// only those 32 are processed and reported.
					inputCount = inputCount / this.gs * this.gs;
				}
				result = this.TransformBlocks(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
			}
			return result;
		}

		public int TransformBlocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			if (this.gx == CipherMode.ECB)
			{
				this.ProcessEcbBlocks(input, inputOffset, count, output, outputOffset);
			}
			else
			{
				if (this.gx == CipherMode.CBC)
				{
					this.ProcessCbcBlocks(input, inputOffset, count, output, outputOffset);
				}
				else
				{
					if (this.gx == CipherMode.OFB)
					{
						// A feedback size of 8 selects the byte-at-a-time register variants; any
						// other value uses full-block feedback.
						if (this.gu == 8)
						{
							this.ProcessOfb8Blocks(input, inputOffset, count, output, outputOffset);
						}
						else
						{
							this.ProcessOfbBlocks(input, inputOffset, count, output, outputOffset);
						}
					}
					else
					{
						if (this.gx == CipherMode.CFB)
						{
							if (this.gu == 8)
							{
								this.ProcessCfb8Blocks(input, inputOffset, count, output, outputOffset);
							}
							else
							{
								this.ProcessCfbBlocks(input, inputOffset, count, output, outputOffset);
							}
						}
						else
						{
							if (this.gx == CipherMode.CTS)
							{
								// CTS returns the bytes actually written, which can be fewer than
								// count because up to two blocks stay buffered in Q.
								return this.ProcessPartialBlock(input, inputOffset, count, output, outputOffset);
							}
							if (this.gx == CounterMode)
							{
								this.ProcessCtrBlocks(input, inputOffset, count, output, outputOffset);
							}
						}
					}
				}
			}
			return count;
		}

		protected int ProcessPartialBlock(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
		    int processed = 0;
		    // The loop stops once at most 2*gs bytes would remain. With gs 16, l 0 and count 50:
		    // 50 > 32 gives 16, 34 > 32 gives 32, and 18 is not, so 32 bytes are CBC-processed and
		    // 18 are buffered.
		    while (this.l + count - processed > this.gs * 2)
		    {
		        processed += this.gs;
		    }
		    int result;
		    if (processed > 0)
		    {
		        byte[] combined = new byte[this.l + count];
		        Array.Copy(this.Q, 0, combined, 0, this.l);
		        Array.Copy(input, inputOffset, combined, this.l, count);
		        // ProcessCbcBlocks is the subclass's, so this step encrypts or decrypts depending
		        // on the object.
		        this.ProcessCbcBlocks(combined, 0, processed, output, outputOffset);
		        this.l = combined.Length - processed;
		        Array.Copy(combined, processed, this.Q, 0, this.l);
		    }
		    else
		    {
		        // Nothing is processed here, and the loop condition guarantees that l + count fits
		        // in Q's two blocks.
		        Array.Copy(input, inputOffset, this.Q, this.l, count);
		        this.l += count;
		    }
		    result = processed;
		    return result;
		}

		protected void IncrementCounter(byte[] counter)
		{
			// Big-endian increment with carry: ...01 FF becomes ...02 00, and a block of all FF
			// bytes wraps to zeros.
			for (int index = counter.Length - 1; index >= 0; index--)
			{
				counter[index] = (byte)((counter[index] + 1 & 255));
				if (counter[index] != 0)
				{
					break;
				}
			}
		}

	}
}
