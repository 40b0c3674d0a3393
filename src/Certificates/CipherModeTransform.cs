/*
 * Runs the chaining modes and final-block handling of a block cipher transform, where a subclass
 * supplies the single-block primitive through TransformCurrentBlock. Each mode routine loads bytes
 * into the shared chainBlock buffer, calls the primitive, and combines the result with input and
 * with the iv field, which carries chaining state from call to call. TransformFinalBlock picks the
 * direct, CTS or ordinary block path, merges bytes still held in ctsBuffer, and then strips
 * padding. CBC and CFB feed the input bytes back, not the output bytes, so these routines run in
 * the decrypting direction.
 */
using System;

namespace Certificates;

internal abstract class CipherModeTransform : CipherTransformBase {
	/// <summary>
	/// This is not a named CipherMode member. TransformFinalBlock compares cipherMode with it so
	/// CTR can end on a partial block when padding is None.
	/// </summary>
	private const System.Security.Cryptography.CipherMode CtrMode =
		(System.Security.Cryptography.CipherMode)6;

	protected CipherModeTransform(
			byte[] key,
			int keyOffset,
			int keyLength,
			System.Security.Cryptography.CipherMode mode,
			System.Security.Cryptography.PaddingMode padding,
			int blockSize)
			: base(
				key,
				keyOffset,
				keyLength,
				mode,
				padding,
				blockSize) {
	}

	/// <summary>
	/// Every routine below relies on this transforming chainBlock in place, over its whole current
	/// length.
	/// </summary>
	protected abstract void TransformCurrentBlock();

	protected override void EncryptEcb(
			byte[] input,
			int inputOffset,
			int inputCount,
			byte[] output,
			int outputOffset) {
		while (inputCount > 0) {
			// Works one whole block at a time and keeps no state between blocks, so iv is never
			// touched.
			Array.Copy(input, inputOffset, chainBlock, 0, inputBlockSize);
			inputOffset += inputBlockSize;
			TransformCurrentBlock();
			Array.Copy(chainBlock, 0, output, outputOffset, inputBlockSize);
			outputOffset += inputBlockSize;
			inputCount -= inputBlockSize;
		}
	}

	protected override void EncryptCbc(
			byte[] input,
			int inputOffset,
			int inputCount,
			byte[] output,
			int outputOffset) {
		while (inputCount > 0) {
			Array.Copy(input, inputOffset, chainBlock, 0, inputBlockSize);
			// CBC in decrypting order: transform the input block, XOR it with the previous block
			// held in iv, then keep this input block as the next iv.
			TransformCurrentBlock();
			for (int i = 0; i < inputBlockSize; i++) {
				chainBlock[i] ^= iv[i];
				// Because chainBlock already holds a copy of the block, input can still be read
				// here to save the raw block for the next round.
				iv[i] = input[inputOffset++];
			}
			Array.Copy(chainBlock, 0, output, outputOffset, inputBlockSize);
			outputOffset += inputBlockSize;
			inputCount -= inputBlockSize;
		}
	}

	protected override void EncryptOfb(
			byte[] input,
			int inputOffset,
			int inputCount,
			byte[] output,
			int outputOffset) {
		// The keystream starts from iv. Output never feeds back, so each keystream block is the
		// transform of the one before it.
		Array.Copy(iv, 0, chainBlock, 0, inputBlockSize);
		while (inputCount > 0) {
			TransformCurrentBlock();
			int chunk = Math.Min(inputCount, inputBlockSize);
			for (int i = 0; i < chunk; i++) {
				output[outputOffset++] = (byte)(chainBlock[i] ^ input[inputOffset++]);
				inputCount--;
			}
		}
		// Saving the register lets the next call continue the stream. Unused bytes of a short
		// block are dropped, because the next call transforms the saved register first.
		Array.Copy(chainBlock, 0, iv, 0, inputBlockSize);
	}

	protected override void EncryptOfb8(
			byte[] input,
			int inputOffset,
			int inputCount,
			byte[] output,
			int outputOffset) {
		Array.Copy(iv, 0, chainBlock, 0, inputBlockSize);
		// previous keeps the register as it was before the transform, which the one-byte shift
		// needs.
		byte[] previous = new byte[inputBlockSize];
		while (inputCount > 0) {
			Array.Copy(chainBlock, 0, previous, 0, inputBlockSize);
			TransformCurrentBlock();
			output[outputOffset++] = (byte)(chainBlock[0] ^ input[inputOffset++]);
			inputCount--;
			// Appends the keystream byte before the copy below overwrites chainBlock[0]. With
			// block 16, previous[1..15] then moves to positions 0..14.
			chainBlock[inputBlockSize - 1] = chainBlock[0];
			Array.Copy(previous, 1, chainBlock, 0, inputBlockSize - 1);
		}
		Array.Copy(chainBlock, 0, iv, 0, inputBlockSize);
	}

	protected override void EncryptCfb8(
			byte[] input,
			int inputOffset,
			int inputCount,
			byte[] output,
			int outputOffset) {
		Array.Copy(iv, 0, chainBlock, 0, inputBlockSize);
		byte[] previous = new byte[inputBlockSize];
		while (inputCount > 0) {
			Array.Copy(chainBlock, 0, previous, 0, inputBlockSize);
			TransformCurrentBlock();
			byte value = (byte)(chainBlock[0] ^ input[inputOffset]);
			// Feeds the input byte back into the register, which is the decrypting direction of
			// 8-bit CFB.
			chainBlock[inputBlockSize - 1] = input[inputOffset++];
			output[outputOffset++] = value;
			inputCount--;
			Array.Copy(previous, 1, chainBlock, 0, inputBlockSize - 1);
		}
		Array.Copy(chainBlock, 0, iv, 0, inputBlockSize);
	}

	protected override void EncryptCfb(
			byte[] input,
			int inputOffset,
			int inputCount,
			byte[] output,
			int outputOffset) {
		Array.Copy(iv, 0, chainBlock, 0, inputBlockSize);
		while (inputCount > 0) {
			TransformCurrentBlock();
			int chunk = Math.Min(inputCount, inputBlockSize);
			for (int i = 0; i < chunk; i++) {
				byte value = (byte)(chainBlock[i] ^ input[inputOffset]);
				// After its keystream use, the register byte is replaced by the input byte, so the
				// next transform works on the input block.
				chainBlock[i] = input[inputOffset++];
				output[outputOffset++] = value;
				inputCount--;
			}
		}
		Array.Copy(chainBlock, 0, iv, 0, inputBlockSize);
	}

	protected override void TransformDirect(
			byte[] input,
			int inputOffset,
			int inputCount,
			byte[] output,
			int outputOffset) {
		// Resizes chainBlock to the whole input so the primitive handles it in one call.
		if (chainBlock == null || chainBlock.Length != inputCount) {
			chainBlock = new byte[inputCount];
		}
		Array.Copy(input, inputOffset, chainBlock, 0, inputCount);
		TransformCurrentBlock();
		Array.Copy(chainBlock, 0, output, outputOffset, inputCount);
	}

	protected override byte[] FinalizeCts(
			byte[] input,
			int inputOffset,
			int inputCount) {
		byte[] processed = new byte[inputCount + pendingCount];
		int processedCount;
		processedCount = ProcessCtsBlocks(input, inputOffset, inputCount, processed, 0);
		// Needs one full held block plus m = pendingCount minus block-size tail bytes.
		if (pendingCount <= inputBlockSize) {
			throw new Exception("CTS require the cipher text to be longer than one block.");
		}
		byte[] savedIv = new byte[inputBlockSize];
		Array.Copy(iv, 0, savedIv, 0, inputBlockSize);
		// With block 16 and pendingCount 20, the 4 tail bytes at ctsBuffer[16..19] become
		// iv[0..3], and iv[4..15] are zeroed.
		Array.Copy(ctsBuffer, inputBlockSize, iv, 0, pendingCount - inputBlockSize);
		for (int i = pendingCount - inputBlockSize; i < inputBlockSize; i++) {
			iv[i] = 0;
		}
		byte[] firstPlain = new byte[inputBlockSize];
		// Gives the last 4 plaintext bytes in firstPlain[0..3], and the 12 bytes that complete the
		// short block in firstPlain[4..15].
		EncryptCbc(ctsBuffer, 0, inputBlockSize, firstPlain, 0);
		// EncryptCbc replaced iv, so the saved chaining value must be restored before the second
		// block.
		Array.Copy(savedIv, 0, iv, 0, inputBlockSize);
		byte[] lastCipher = new byte[inputBlockSize];
		Array.Copy(ctsBuffer, inputBlockSize, lastCipher, 0, pendingCount - inputBlockSize);
		// The 4 tail bytes plus firstPlain[4..15] form a full 16-byte block, which is then
		// decrypted against the saved iv.
		Array.Copy(firstPlain, pendingCount - inputBlockSize, lastCipher, pendingCount - inputBlockSize, 2 * inputBlockSize - pendingCount);
		byte[] secondPlain = new byte[inputBlockSize];
		EncryptCbc(lastCipher, 0, inputBlockSize, secondPlain, 0);
		// Result length is processedCount + 16 + 4: the full block comes first, then the short
		// one.
		byte[] result = new byte[processedCount + pendingCount];
		Array.Copy(processed, 0, result, 0, processedCount);
		Array.Copy(secondPlain, 0, result, processedCount, secondPlain.Length);
		Array.Copy(firstPlain, 0, result, processedCount + secondPlain.Length, pendingCount - inputBlockSize);
		return result;
	}

	protected override void EncryptCtr(
			byte[] input,
			int inputOffset,
			int inputCount,
			byte[] output,
			int outputOffset) {
		while (inputCount > 0) {
			// iv acts as the counter. It is copied so the transform leaves it unchanged, and it is
			// incremented after every block, including a short last one.
			Array.Copy(iv, 0, chainBlock, 0, inputBlockSize);
			TransformCurrentBlock();
			int chunk = inputBlockSize;
			if (inputCount < inputBlockSize) {
				chunk = inputCount;
			}
			for (int i = 0; i < chunk; i++) {
				output[outputOffset++] = (byte)(chainBlock[i] ^ input[inputOffset++]);
			}
			inputCount -= chunk;
			IncrementCounter(iv);
		}
	}

	/// <summary>
	/// Does nothing here; subclasses may override it.
	/// </summary>
	public virtual void ResetState(
			byte[] key,
			byte[] initVector,
			byte[] extra,
			int size)
    {
    }

	public override byte[] TransformFinalBlock(
			byte[] input,
			int inputOffset,
			int inputCount) {
		if (inputOffset + inputCount > input.Length) {
			throw new Exception("Offset and length combination goes beyond bounds of array.");
		}
		if (directMode) {
			byte[] direct = new byte[inputCount];
			TransformDirect(
				input,
				inputOffset,
				inputCount,
				direct,
				0);
			return direct;
		}
		if (cipherMode == System.Security.Cryptography.CipherMode.CTS) {
			return FinalizeCts(input, inputOffset, inputCount);
		}
		// Bytes held back by earlier calls go in front of this input, and the held count is reset.
		if (pendingCount > 0) {
			byte[] joined = new byte[pendingCount + inputCount];
			Array.Copy(ctsBuffer, 0, joined, 0, pendingCount);
			Array.Copy(input, inputOffset, joined, pendingCount, inputCount);
			input = joined;
			inputOffset = 0;
			inputCount = joined.Length;
			pendingCount = 0;
		}
		// OFB always accepts a partial last block. CFB and the CtrMode value accept one only when
		// padding is None.
		bool requiresFullBlocks = true;
		if (cipherMode == System.Security.Cryptography.CipherMode.OFB) {
			requiresFullBlocks = false;
		}
		else if (cipherMode == System.Security.Cryptography.CipherMode.CFB
		 && paddingMode == System.Security.Cryptography.PaddingMode.None) {
			requiresFullBlocks = false;
		}
		else if (cipherMode == CtrMode
		 && paddingMode == System.Security.Cryptography.PaddingMode.None) {
			requiresFullBlocks = false;
		}
		if (requiresFullBlocks && inputCount % inputBlockSize != 0) {
			throw new Exception(
				"Length must be a multiple of InputBlockSize.");
		}
		byte[] result = new byte[inputCount];
		ProcessBlocks(
			input,
			inputOffset,
			inputCount,
			result,
			0);
		// OFB output is never unpadded. With padding None, padLength stays 0.
		if (cipherMode != System.Security.Cryptography.CipherMode.OFB) {
			int padLength = 0;
			switch (paddingMode) {
				case System.Security.Cryptography.PaddingMode.PKCS7:
				case System.Security.Cryptography.PaddingMode.ANSIX923:
				case System.Security.Cryptography.PaddingMode.ISO10126:
					// Only the last byte is read as the pad length, so 16 bytes ending in 0x04
					// become 12.
					padLength = result.Length > 0 ? result[result.Length - 1] : 0; break;
				case System.Security.Cryptography.PaddingMode.Zeros:
					// Counts trailing zero bytes, so data ending 41 00 00 loses 2. Plaintext that
					// itself ends in zeros loses those bytes too.
					while (result.Length > padLength
							&& result[result.Length - (1 + padLength)] == 0) {
						padLength++;
					}
					break;
			}
			// A pad-length byte larger than the data, such as 0x20 on 16 bytes, is rejected.
			if (padLength < 0 || padLength > result.Length) {
				throw new System.Security.Cryptography.CryptographicException(
					"Invalid padding. This may be an indication that the key is incorrect.");
			}
			if (padLength > 0) {
				byte[] trimmed = new byte[result.Length - padLength];
				Array.Copy(result, 0, trimmed, 0, trimmed.Length);
				result = trimmed;
			}
		}
		return result;
	}
}
