/*
 * Implements ICryptoTransform block-cipher transforms. A shared base routes TransformBlock into
 * ECB, CBC, OFB, CFB (one-byte or full-block feedback), CTS or a counter mode. Encryptor and
 * decryptor subclasses supply the per-mode loops, padding and final-block handling, and concrete
 * classes plug in AES, Blowfish or another 8-byte-block cipher through EncryptBlock or
 * DecryptBlock. Every mode works on the one-block buffer kn, which the cipher routine transforms
 * in place, and keeps its chaining value in ko between calls, so calls must arrive in stream
 * order: any number of TransformBlock calls, then one TransformFinalBlock. Padded decryption and
 * CTS hold trailing bytes in ku (count kz) until the final call, while the authenticated classes
 * hand whole messages to GcmCore and produce or check a tag.
 */
using System;
using System.Security.Cryptography;

namespace BlockCiphers
{
internal abstract partial class CipherTransformBase : ICryptoTransform, IDisposable {
	/// <summary>
	/// This is not one of the named CipherMode members, which run from CBC to CTS as 1 to 5.
	/// ProcessBlocks and AesDecryptor compare against it to select the counter path.
	/// </summary>
	protected const CipherMode CounterMode = (CipherMode)6;

	/// <summary>
	/// Fields are first reset, then filled from the arguments. The IV is cloned because ko is
	/// overwritten with the chaining value after each call. kn holds one block and ku two blocks
	/// for held-back or CTS bytes, with kz counting how many of them are in use.
	/// </summary>
	protected CipherTransformBase(byte[] iv, int inputBlockSize, int outputBlockSize, CipherMode mode, PaddingMode padding, int feedbackSize) {
		lh = new DisposeFlag();
		kb = false;
		kc = false;
		kf = 0;
		kj = 0;
		kl = 0;
		kn = null;
		ko = null;
		kq = CipherMode.ECB;
		kr = PaddingMode.None;
		ks = false;
		ku = null;
		kz = 0;
		lh.B = false;
		kf = inputBlockSize;
		kj = outputBlockSize;
		kl = feedbackSize;
		kq = mode;
		kr = padding;
		ko = iv != null ? (byte[])iv.Clone() : null;
		kn = new byte[kf];
		ku = new byte[kf * 2];
		kz = 0;
	}
	/// <summary>
	/// The capability properties forward to these virtual getters, which return kb and kc; both
	/// stay false unless a concrete constructor sets them.
	/// </summary>
	public virtual bool GetCanReuseTransform() {
		return kb;
	}
	public virtual bool GetCanTransformMultipleBlocks() {
		return kc;
	}
	public virtual int GetInputBlockSize() {
		return kf;
	}
	public virtual int GetOutputBlockSize() {
		return kj;
	}
	public virtual bool CanReuseTransform {
		get {
			return GetCanReuseTransform();
		}
	}
	public virtual bool CanTransformMultipleBlocks {
		get {
			return GetCanTransformMultipleBlocks();
		}
	}
	public virtual int InputBlockSize {
		get {
			return GetInputBlockSize();
		}
	}
	public virtual int OutputBlockSize {
		get {
			return GetOutputBlockSize();
		}
	}
	/// <summary>
	/// Only records disposal in lh.B, once. Both Dispose and the finalizer reach it.
	/// </summary>
	protected virtual void Dispose2(bool disposing) {
		if (!lh.B) {
			lh.B = true;
		}
	}
	~CipherTransformBase() {
		Dispose2(false);
	}
	public void Dispose() {
		Dispose2(true);
	}
	/// <summary>
	/// Returns the number of output bytes written. One-shot transforms take the whole range at
	/// once. All modes except CFB and OFB process only whole blocks, so bytes past the last full
	/// block are not consumed; for example, 50 bytes with kf 16 becomes 48.
	/// </summary>
	public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
		if (inputOffset + inputCount > inputBuffer.Length) {
			throw new Exception("Input offset and length combination goes beyond bounds of array.");
		}
		if (outputOffset + inputCount > outputBuffer.Length) {
			throw new Exception("Output offset and length combination goes beyond bounds of array.");
		}
		if (ks) {
			ProcessOneShot(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
			return inputCount;
		}
		if (kq != CipherMode.CFB && kq != CipherMode.OFB) {
			inputCount = inputCount / kf * kf;
			// Padded decryption, unless in CTS mode, holds the last block back so that
			// TransformFinalBlock can strip padding from it.
			if (kq != CipherMode.CTS && kr != PaddingMode.None && this is BlockDecryptorBase) {
				return ProcessHeldBack(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
			}
		}
		return ProcessBlocks(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
	}
	/// <summary>
	/// Dispatches on kq. A kl of 8 selects the one-byte-feedback variants of OFB and CFB, and any
	/// other value the full-block ones. CTS can write fewer bytes than it is given because of
	/// buffering, so its count comes from ProcessBuffered; every other mode reports count.
	/// </summary>
	public int ProcessBlocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
		if (kq == CipherMode.ECB) {
			ProcessEcb(input, inputOffset, count, output, outputOffset);
		} else if (kq == CipherMode.CBC) {
			ProcessCbc(input, inputOffset, count, output, outputOffset);
		} else if (kq == CipherMode.OFB) {
			if (kl == 8) {
				ProcessOfb8(input, inputOffset, count, output, outputOffset);
			} else {
				ProcessOfb(input, inputOffset, count, output, outputOffset);
			}
		} else if (kq == CipherMode.CFB) {
			if (kl == 8) {
				ProcessCfb8(input, inputOffset, count, output, outputOffset);
			} else {
				ProcessCfb(input, inputOffset, count, output, outputOffset);
			}
		} else if (kq == CipherMode.CTS) {
			return ProcessBuffered(input, inputOffset, count, output, outputOffset);
		} else if (kq == CounterMode) {
			ProcessCounter(input, inputOffset, count, output, outputOffset);
		}
		return count;
	}
	/// <summary>
	/// Joins the held-back bytes with the new whole blocks, processes all but the final kf bytes
	/// and keeps those in ku. Example with kf 16: a first call of 48 bytes writes 32 and holds 16;
	/// a next call of 16 processes the held 16, holds the new 16 and returns 16. A zero count
	/// returns before touching ku, so the held block survives.
	/// </summary>
	private int ProcessHeldBack(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
		if (count == 0) {
			return 0;
		}
		byte[] combined = new byte[kz + count];
		Array.Copy(ku, 0, combined, 0, kz);
		Array.Copy(input, inputOffset, combined, kz, count);
		int ready = combined.Length - kf;
		ProcessBlocks(combined, 0, ready, output, outputOffset);
		Array.Copy(combined, ready, ku, 0, kf);
		kz = kf;
		return ready;
	}
	/// <summary>
	/// Processes as many whole blocks as possible with CBC while leaving more than one block, and
	/// at most two, in ku for FinalizeCts. Example with kf 16, kz 0 and count 40: the loop stops at
	/// processed 16, leaving 24 bytes held. When nothing can be processed, the input is appended to
	/// ku, and the loop condition keeps that within its 2*kf capacity.
	/// </summary>
	protected int ProcessBuffered(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
		int processed = 0;
		while (kz + count - processed > 2 * kf) {
			processed += kf;
		}
		if (processed > 0) {
			byte[] combined = new byte[kz + count];
			Array.Copy(ku, 0, combined, 0, kz);
			Array.Copy(input, inputOffset, combined, kz, count);
			ProcessCbc(combined, 0, processed, output, outputOffset);
			kz = combined.Length - processed;
			Array.Copy(combined, processed, ku, 0, kz);
		} else {
			Array.Copy(input, inputOffset, ku, kz, count);
			kz += count;
		}
		return processed;
	}
	/// <summary>
	/// Big-endian increment: adds one to the last byte and carries leftwards only while a byte
	/// wraps to zero. An all-0xFF counter wraps to all zeros.
	/// </summary>
	protected void IncrementCounter(byte[] counter) {
		for (int index = counter.Length - 1; index >= 0; index--) {
			counter[index] = (byte)((counter[index] + 1) & 255);
			if (counter[index] != 0) {
				break;
			}
		}
	}
}
internal abstract partial class BlockEncryptorBase : CipherTransformBase {
	protected BlockEncryptorBase(byte[] iv, int inputBlockSize, int outputBlockSize, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, inputBlockSize, outputBlockSize, mode, padding, feedbackSize) {
	}
	/// <summary>
	/// Expects count to be a multiple of kf, which holds because TransformBlock truncates and
	/// TransformFinalBlock pads. Each block is transformed in place in kn.
	/// </summary>
	protected override void ProcessEcb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
		while (count > 0) {
			Array.Copy(input, inputOffset, kn, 0, kf);
			inputOffset += kf;
			EncryptBlock();
			Array.Copy(kn, 0, output, outputOffset, kf);
			outputOffset += kf;
			count -= kf;
		}
	}
	/// <summary>
	/// kn starts from the chaining value, so each plaintext block is XORed with the previous
	/// ciphertext before encryption. The last ciphertext is stored back in ko so that the next call
	/// continues the chain.
	/// </summary>
	protected override void ProcessCbc(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
		Array.Copy(ko, 0, kn, 0, kf);
		while (count > 0) {
			for (int index = 0; index < kf; index++) {
				kn[index] ^= input[inputOffset++];
			}
			EncryptBlock();
			Array.Copy(kn, 0, output, outputOffset, kf);
			outputOffset += kf;
			count -= kf;
		}
		Array.Copy(kn, 0, ko, 0, kf);
	}
	/// <summary>
	/// The keystream is the repeated encryption of kn and is independent of the data; a short last
	/// chunk uses only part of one block. kn is saved to ko, and the next call starts by encrypting
	/// that saved block.
	/// </summary>
	protected override void ProcessOfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
		Array.Copy(ko, 0, kn, 0, kf);
		while (count > 0) {
			EncryptBlock();
			int chunk = Math.Min(count, kf);
			for (int index = 0; index < chunk; index++) {
				output[outputOffset++] = (byte)(kn[index] ^ input[inputOffset++]);
				count--;
			}
		}
		Array.Copy(kn, 0, ko, 0, kf);
	}
	/// <summary>
	/// Produces one byte per block encryption. The state before encryption is saved in register,
	/// and the cipher's first output byte is the keystream byte. The next state is register shifted
	/// left one byte with that keystream byte appended.
	/// </summary>
	protected override void ProcessOfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
		Array.Copy(ko, 0, kn, 0, kf);
		byte[] register = new byte[kf];
		while (count > 0) {
			Array.Copy(kn, 0, register, 0, kf);
			EncryptBlock();
			output[outputOffset++] = (byte)(kn[0] ^ input[inputOffset++]);
			count--;
			kn[kf - 1] = kn[0];
			Array.Copy(register, 1, kn, 0, kf - 1);
		}
		Array.Copy(kn, 0, ko, 0, kf);
	}
	/// <summary>
	/// Uses the same shift as OFB-8, but the byte appended to the state is the ciphertext byte just
	/// produced.
	/// </summary>
	protected override void ProcessCfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
		Array.Copy(ko, 0, kn, 0, kf);
		byte[] register = new byte[kf];
		while (count > 0) {
			Array.Copy(kn, 0, register, 0, kf);
			EncryptBlock();
			byte cipherByte = (byte)(kn[0] ^ input[inputOffset++]);
			kn[kf - 1] = cipherByte;
			output[outputOffset++] = cipherByte;
			count--;
			Array.Copy(register, 1, kn, 0, kf - 1);
		}
		Array.Copy(kn, 0, ko, 0, kf);
	}
	/// <summary>
	/// Ciphertext bytes are written back into kn, so the next encryption uses the previous
	/// ciphertext block. After a partial chunk, kn mixes ciphertext and keystream bytes, and that
	/// mix is what ko keeps.
	/// </summary>
	protected override void ProcessCfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
		Array.Copy(ko, 0, kn, 0, kf);
		while (count > 0) {
			EncryptBlock();
			int chunk = Math.Min(count, kf);
			for (int index = 0; index < chunk; index++) {
				byte cipherByte = (byte)(kn[index] ^ input[inputOffset++]);
				kn[index] = cipherByte;
				output[outputOffset++] = cipherByte;
				count--;
			}
		}
		Array.Copy(kn, 0, ko, 0, kf);
	}
	/// <summary>
	/// Resizes kn to the whole range and lets EncryptBlock transform it. The authenticated
	/// encryptor's EncryptBlock replaces kn with a new array, which is why the result is read from
	/// kn afterwards.
	/// </summary>
	protected override void ProcessOneShot(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
		if (kn == null || kn.Length != count) {
			kn = new byte[count];
		}
		Array.Copy(input, inputOffset, kn, 0, count);
		EncryptBlock();
		Array.Copy(kn, 0, output, outputOffset, count);
	}
	/// <summary>
	/// Ciphertext stealing over the last two blocks. After ProcessBuffered, ku holds between kf+1
	/// and 2*kf bytes. The first held block is CBC-encrypted, the rest is zero-filled to a full
	/// block and CBC-encrypted chaining from it, and the two are output swapped, the first
	/// truncated to kz-kf bytes. Example with kf 16 and 40 bytes in one final call: 16 bytes go out
	/// normally, then the 16-byte last block, then 8 bytes of the stolen one, 40 in all.
	/// </summary>
	protected override byte[] FinalizeCts(byte[] input, int inputOffset, int count) {
		byte[] processedOutput = new byte[count + kz];
		int processed = ProcessBuffered(input, inputOffset, count, processedOutput, 0);
		if (kz <= kf) {
			throw new Exception("CTS require the plaintext to be longer than one block.");
		}
		byte[] firstCipher = new byte[kf];
		ProcessCbc(ku, 0, kf, firstCipher, 0);
		// Zeroes the bytes after the partial last block; the decryptor relies on these being zero
		// to recover the stolen tail.
		for (int index = kz; index < ku.Length; index++) {
			ku[index] = 0;
		}
		byte[] lastCipher = new byte[kf];
		ProcessCbc(ku, kf, kf, lastCipher, 0);
		byte[] result = new byte[processed + kz];
		Array.Copy(processedOutput, 0, result, 0, processed);
		Array.Copy(lastCipher, 0, result, processed, lastCipher.Length);
		Array.Copy(firstCipher, 0, result, processed + lastCipher.Length, kz - kf);
		return result;
	}
	/// <summary>
	/// Each step encrypts a copy of the counter in ko and XORs all kf bytes, so count must be whole
	/// blocks, which TransformFinalBlock's padding rules ensure. The counter is incremented after
	/// each block and stays in ko for later calls.
	/// </summary>
	protected override void ProcessCounter(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
		while (count > 0) {
			Array.Copy(ko, 0, kn, 0, kf);
			EncryptBlock();
			for (int index = 0; index < kf; index++) {
				output[outputOffset++] = (byte)(kn[index] ^ input[inputOffset++]);
			}
			count -= kf;
			IncrementCounter(ko);
		}
	}
	public virtual void SetParameters(byte[] nonce, byte[] associatedData, int tagBits) {
	}
	/// <summary>
	/// After the one-shot and CTS exits, computes padding. OFB is never padded. CFB without padding
	/// passes a partial last block straight through, and the other modes reject a partial block
	/// when padding is None. Example with kf 16 and 20 bytes: remainder 4 and padLength 12. PKCS7
	/// writes twelve 0x0C bytes, ANSIX923 eleven zeros then 0x0C, ISO10126 eleven bytes from
	/// randomBytes then 0x0C, and Zeros twelve zeros.
	/// </summary>
	public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) {
		if (inputOffset + inputCount > inputBuffer.Length) {
			throw new Exception("Offset and length combination goes beyond bounds of array.");
		}
		if (ks) {
			byte[] single = new byte[inputCount];
			ProcessOneShot(inputBuffer, inputOffset, inputCount, single, 0);
			return single;
		}
		if (kq == CipherMode.CTS) {
			return FinalizeCts(inputBuffer, inputOffset, inputCount);
		}
		int remainder = inputCount % kf;
		if (kq != CipherMode.OFB) {
			if (remainder > 0 && kr == PaddingMode.None && kq != CipherMode.CFB) {
				throw new Exception("Length is not a multiple of InputBlockSize and Padding is set to None.");
			}
			if (kr != PaddingMode.None) {
				// A whole-block input gets a full block of padding (remainder 0 gives padLength
				// kf), so the unpadder always finds at least one pad byte; Zeros adds none.
				int padLength = (kr == PaddingMode.Zeros && remainder == 0) ? 0 : kf - remainder;
				if (padLength > 0) {
					byte[] padded = new byte[inputCount + padLength];
					Array.Copy(inputBuffer, inputOffset, padded, 0, inputCount);
					byte padValue = 0;
					switch (kr) {
					case PaddingMode.PKCS7:
					case PaddingMode.ANSIX923:
					case PaddingMode.ISO10126:
						padValue = (byte)padLength;
						break;
					case PaddingMode.Zeros:
						padValue = 0;
						break;
					}
					// Only ISO10126 uses these bytes, indexed by output position modulo kf.
					byte[] randomBytes = RandomSource.J(kf);
					for (int index = inputCount; index < inputCount + padLength; index++) {
						byte value = padValue;
						// The last pad byte always keeps padValue, which carries the pad length
						// for the modes that record it.
						if (index < inputCount + padLength - 1) {
							if (kr == PaddingMode.ANSIX923) {
								value = 0;
							}
							if (kr == PaddingMode.ISO10126) {
								value = randomBytes[index % kf];
							}
						}
						padded[index] = value;
					}
					inputBuffer = padded;
					inputOffset = 0;
					inputCount += padLength;
				}
			}
		}
		byte[] result = new byte[inputCount];
		ProcessBlocks(inputBuffer, inputOffset, inputCount, result, 0);
		return result;
	}
}
internal partial class AesEncryptor : BlockEncryptorBase {
	/// <summary>
	/// Block size is 16. AesCore.w receives the key and two 64-entry arrays, and only the first is
	/// kept, in E. Its return value lp is passed with E to AesCore.X for every block.
	/// </summary>
	internal AesEncryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 16, 16, mode, padding, feedbackSize) {
		E = new uint[64];
		lp = 10;
		lp = AesCore.w(key, E, new uint[64]);
		kb = true;
		kc = true;
	}
	protected override void EncryptBlock() {
		AesCore.X(kn, E, lp);
	}
}
internal abstract partial class BlockDecryptorBase : CipherTransformBase {
	protected BlockDecryptorBase(byte[] iv, int inputBlockSize, int outputBlockSize, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, inputBlockSize, outputBlockSize, mode, padding, feedbackSize) {
	}
	protected override void ProcessEcb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
		while (count > 0) {
			Array.Copy(input, inputOffset, kn, 0, kf);
			inputOffset += kf;
			DecryptBlock();
			Array.Copy(kn, 0, output, outputOffset, kf);
			outputOffset += kf;
			count -= kf;
		}
	}
	/// <summary>
	/// Each decrypted block is XORed with ko. In the same loop, ko[index] is replaced by the
	/// ciphertext byte only after it has been used, so ko ends as the last ciphertext block and
	/// chains into the next call.
	/// </summary>
	protected override void ProcessCbc(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
		while (count > 0) {
			Array.Copy(input, inputOffset, kn, 0, kf);
			DecryptBlock();
			for (int index = 0; index < kf; index++) {
				kn[index] ^= ko[index];
				ko[index] = input[inputOffset++];
			}
			Array.Copy(kn, 0, output, outputOffset, kf);
			outputOffset += kf;
			count -= kf;
		}
	}
	/// <summary>
	/// Same as encryption: the concrete decryptors' DecryptBlock runs their forward cipher routine
	/// in OFB and CFB.
	/// </summary>
	protected override void ProcessOfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
		Array.Copy(ko, 0, kn, 0, kf);
		while (count > 0) {
			DecryptBlock();
			int chunk = Math.Min(count, kf);
			for (int index = 0; index < chunk; index++) {
				output[outputOffset++] = (byte)(kn[index] ^ input[inputOffset++]);
				count--;
			}
		}
		Array.Copy(kn, 0, ko, 0, kf);
	}
	protected override void ProcessOfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
		Array.Copy(ko, 0, kn, 0, kf);
		byte[] register = new byte[kf];
		while (count > 0) {
			Array.Copy(kn, 0, register, 0, kf);
			DecryptBlock();
			output[outputOffset++] = (byte)(kn[0] ^ input[inputOffset++]);
			count--;
			kn[kf - 1] = kn[0];
			Array.Copy(register, 1, kn, 0, kf - 1);
		}
		Array.Copy(kn, 0, ko, 0, kf);
	}
	/// <summary>
	/// The incoming ciphertext byte, not the output byte, is shifted into the state, matching what
	/// the encryptor appended.
	/// </summary>
	protected override void ProcessCfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
		Array.Copy(ko, 0, kn, 0, kf);
		byte[] register = new byte[kf];
		while (count > 0) {
			Array.Copy(kn, 0, register, 0, kf);
			DecryptBlock();
			byte plainByte = (byte)(kn[0] ^ input[inputOffset]);
			kn[kf - 1] = input[inputOffset++];
			output[outputOffset++] = plainByte;
			count--;
			Array.Copy(register, 1, kn, 0, kf - 1);
		}
		Array.Copy(kn, 0, ko, 0, kf);
	}
	/// <summary>
	/// kn receives each ciphertext byte only after the plaintext has been computed from the
	/// keystream byte it replaces.
	/// </summary>
	protected override void ProcessCfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
		Array.Copy(ko, 0, kn, 0, kf);
		while (count > 0) {
			DecryptBlock();
			int chunk = Math.Min(count, kf);
			for (int index = 0; index < chunk; index++) {
				byte plainByte = (byte)(kn[index] ^ input[inputOffset]);
				kn[index] = input[inputOffset++];
				output[outputOffset++] = plainByte;
				count--;
			}
		}
		Array.Copy(kn, 0, ko, 0, kf);
	}
	/// <summary>
	/// Authenticated decryptors replace kn in DecryptBlock, so the result is read from kn after the
	/// call.
	/// </summary>
	protected override void ProcessOneShot(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
		if (kn == null || kn.Length != count) {
			kn = new byte[count];
		}
		Array.Copy(input, inputOffset, kn, 0, count);
		DecryptBlock();
		Array.Copy(kn, 0, output, outputOffset, count);
	}
	/// <summary>
	/// Undoes the encryptor's swap: ku starts with the full last ciphertext block and ends with
	/// kz-kf bytes of the truncated one. Decrypting the full block against those bytes
	/// zero-extended gives the partial last plaintext in its first kz-kf bytes. Because the
	/// encryptor padded with zeros, the remaining bytes are the stolen tail. The truncated block is
	/// then rebuilt from both parts and decrypted with the saved chaining value to give the
	/// previous plaintext.
	/// </summary>
	protected override byte[] FinalizeCts(byte[] input, int inputOffset, int count) {
		byte[] processedOutput = new byte[count + kz];
		int processed = ProcessBuffered(input, inputOffset, count, processedOutput, 0);
		if (kz <= kf) {
			throw new Exception("CTS require the cipher text to be longer than one block.");
		}
		// ko is replaced only for the first decryption; the real chaining value is restored before
		// the rebuilt block is decrypted.
		byte[] savedIv = new byte[kf];
		Array.Copy(ko, 0, savedIv, 0, kf);
		Array.Copy(ku, kf, ko, 0, kz - kf);
		for (int index = kz - kf; index < kf; index++) {
			ko[index] = 0;
		}
		byte[] lastPlain = new byte[kf];
		ProcessCbc(ku, 0, kf, lastPlain, 0);
		Array.Copy(savedIv, 0, ko, 0, kf);
		byte[] rebuiltCipher = new byte[kf];
		Array.Copy(ku, kf, rebuiltCipher, 0, kz - kf);
		Array.Copy(lastPlain, kz - kf, rebuiltCipher, kz - kf, 2 * kf - kz);
		byte[] previousPlain = new byte[kf];
		ProcessCbc(rebuiltCipher, 0, kf, previousPlain, 0);
		byte[] result = new byte[processed + kz];
		Array.Copy(processedOutput, 0, result, 0, processed);
		Array.Copy(previousPlain, 0, result, processed, previousPlain.Length);
		Array.Copy(lastPlain, 0, result, processed + previousPlain.Length, kz - kf);
		return result;
	}
	/// <summary>
	/// Produces the same keystream as the encryptor; AesDecryptor's DecryptBlock runs the forward
	/// routine in counter mode.
	/// </summary>
	protected override void ProcessCounter(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
		while (count > 0) {
			Array.Copy(ko, 0, kn, 0, kf);
			DecryptBlock();
			for (int index = 0; index < kf; index++) {
				output[outputOffset++] = (byte)(kn[index] ^ input[inputOffset++]);
			}
			count -= kf;
			IncrementCounter(ko);
		}
	}
	public virtual void SetParameters(byte[] nonce, byte[] associatedData, byte[] tag, int tagBits) {
	}
	/// <summary>
	/// Rejoins any block held back by TransformBlock and clears kz, so this is where padded
	/// decryption sees its last block. The length must be whole blocks except in OFB, or in CFB
	/// without padding.
	/// </summary>
	public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) {
		if (inputOffset + inputCount > inputBuffer.Length) {
			throw new Exception("Offset and length combination goes beyond bounds of array.");
		}
		if (ks) {
			byte[] single = new byte[inputCount];
			ProcessOneShot(inputBuffer, inputOffset, inputCount, single, 0);
			return single;
		}
		if (kq == CipherMode.CTS) {
			return FinalizeCts(inputBuffer, inputOffset, inputCount);
		}
		if (kz > 0) {
			byte[] joined = new byte[kz + inputCount];
			Array.Copy(ku, 0, joined, 0, kz);
			Array.Copy(inputBuffer, inputOffset, joined, kz, inputCount);
			inputBuffer = joined;
			inputOffset = 0;
			inputCount = joined.Length;
			kz = 0;
		}
		if (!(kq == CipherMode.OFB || kq == CipherMode.CFB && kr == PaddingMode.None)) {
			if (inputCount % kf != 0) {
				throw new Exception("Length must be a multiple of InputBlockSize.");
			}
		}
		byte[] result = new byte[inputCount];
		ProcessBlocks(inputBuffer, inputOffset, inputCount, result, 0);
		// Removes padding except in OFB. The three length-coded modes take the count from the last
		// byte, so 0x05 on 32 bytes leaves 27, while Zeros strips every trailing zero byte. A
		// count above the result length throws.
		if (kq != CipherMode.OFB) {
			int padLength = 0;
			switch (kr) {
			case PaddingMode.PKCS7:
			case PaddingMode.ANSIX923:
			case PaddingMode.ISO10126:
				padLength = result.Length > 0 ? result[result.Length - 1] : 0;
				break;
			case PaddingMode.Zeros:
				while (result.Length > padLength && result[result.Length - (1 + padLength)] == 0) {
					padLength++;
				}
				break;
			}
			if (padLength > result.Length) {
				throw new CryptographicException("Invalid padding. This may be an indication that the key is incorrect.");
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
internal partial class AesDecryptor : BlockDecryptorBase {
	/// <summary>
	/// CFB, OFB and counter mode use the cipher's forward direction, so they keep the first array
	/// from AesCore.w and call AesCore.X like the encryptor. Other modes keep the second array and
	/// call AesCore.L. H holds w's return value.
	/// </summary>
	internal AesDecryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 16, 16, mode, padding, feedbackSize) {
		J = new uint[64];
		H = 10;
		if (kq == CipherMode.CFB || kq == CipherMode.OFB || kq == CounterMode) {
			H = AesCore.w(key, J, new uint[64]);
		} else {
			H = AesCore.w(key, new uint[64], J);
		}
		kb = true;
		kc = true;
	}
	/// <summary>
	/// The same mode test as in the constructor picks the routine that matches the array stored in
	/// J.
	/// </summary>
	protected override void DecryptBlock() {
		if (kq == CipherMode.CFB || kq == CipherMode.OFB || kq == CounterMode) {
			AesCore.X(kn, J, H);
		} else {
			AesCore.L(kn, J, H);
		}
	}
}
internal partial class AuthenticatedModes : AuthenticatedModeBase {
	internal partial class AuthenticatedEncryptor : BlockEncryptorBase, IAuthenticatedCipher, ICryptoTransform, IDisposable {
		/// <summary>
		/// Whole-message authenticated encryption. ks routes TransformBlock to ProcessOneShot, and
		/// TransformFinalBlock is overridden, so the CBC mode and None padding given to the base
		/// play no part in these paths. The nonce arrives as the base IV and is also kept in v, and
		/// D is the tag length in bits.
		/// </summary>
		internal AuthenticatedEncryptor(byte[] key, byte[] nonce, byte[] associatedData, int tagBits, int feedbackSize) : base(nonce, 16, 16, CipherMode.CBC, PaddingMode.None, feedbackSize) {
			u = new AuthenticationState();
			v = null;
			C = null;
			D = 96;
			kb = true;
			kc = true;
			ks = true;
			u.x = new uint[64];
			v = nonce;
			C = associatedData;
			D = tagBits;
			u.T = AesCore.w(key, u.x, new uint[64]);
		}
		/// <summary>
		/// Replaces the nonce, associated data and tag length for later messages; the key state in
		/// u is kept.
		/// </summary>
		public override void SetParameters(byte[] nonce, byte[] associatedData, int tagBits) {
			v = nonce;
			C = associatedData;
			D = tagBits;
		}
		protected override void EncryptBlock() {
			kn = EncryptPayload(kn);
		}
		/// <summary>
		/// Unless u.J equals 2, GcmCore.Y, d and Q first run on u with the nonce and associated
		/// data. Then GcmCore.h writes into a new array of the same length. The decryptor calls h
		/// with the arrays swapped and the flag false, so in both calls the plaintext array comes
		/// before the ciphertext array.
		/// </summary>
		protected byte[] EncryptPayload(byte[] data) {
			if (u.J != 2) {
				GcmCore.Y(u);
				GcmCore.d(u, v);
				GcmCore.Q(u, C);
			}
			byte[] result = new byte[data.Length];
			GcmCore.h(u, data, result, true);
			return result;
		}
		/// <summary>
		/// The tag is D/8 bytes long, for example 12 for 96 bits or 16 for 128. GcmCore.i runs on
		/// the same state right after the payload step, and its tag is stored in u.aej, where
		/// GetTag reads it.
		/// </summary>
		protected byte[] EncryptWithTag(byte[] input, int offset, int count) {
			if (offset + count > input.Length) {
				throw new Exception("Offset and length combination goes beyond bounds of array.");
			}
			byte[] plainText = new byte[count];
			Array.Copy(input, offset, plainText, 0, count);
			byte[] cipherText = EncryptPayload(plainText);
			byte[] tag = new byte[D / 8];
			GcmCore.i(u, tag);
			u.aej = tag;
			return cipherText;
		}
		public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) {
			return EncryptWithTag(inputBuffer, inputOffset, inputCount);
		}
		public byte[] GetTag() {
			return u.aej;
		}
		public void SetTag(byte[] tag) {
		}
	}
	internal partial class AuthenticatedDecryptor : BlockDecryptorBase, IAuthenticatedCipher, ICryptoTransform, IDisposable {
		/// <summary>
		/// Mirrors the encryptor with its state held in F.d. l is the expected tag and f its length
		/// in bits; both can be replaced through SetParameters, and l through SetTag, before
		/// TransformFinalBlock.
		/// </summary>
		internal AuthenticatedDecryptor(byte[] key, byte[] nonce, byte[] associatedData, byte[] tag, int tagBits, int feedbackSize) : base(nonce, 16, 16, CipherMode.CBC, PaddingMode.None, feedbackSize) {
			F = new StateHolder();
			AuthenticationState state = new AuthenticationState();
			F.d = state;
			k = null;
			D = null;
			l = null;
			f = 96;
			kb = true;
			kc = true;
			ks = true;
			F.d.x = new uint[64];
			k = nonce;
			D = associatedData;
			l = tag;
			f = tagBits;
			F.d.T = AesCore.w(key, F.d.x, new uint[64]);
		}
		public override void SetParameters(byte[] nonce, byte[] associatedData, byte[] tag, int tagBits) {
			k = nonce;
			D = associatedData;
			l = tag;
			f = tagBits;
		}
		protected override void DecryptBlock() {
			kn = DecryptPayload(kn);
		}
		/// <summary>
		/// Runs the same setup as EncryptPayload, on F.d with k and D.
		/// </summary>
		protected byte[] DecryptPayload(byte[] data) {
			if (F.d.J != 2) {
				GcmCore.Y(F.d);
				GcmCore.d(F.d, k);
				GcmCore.Q(F.d, D);
			}
			byte[] result = new byte[data.Length];
			GcmCore.h(F.d, result, data, false);
			return result;
		}
		/// <summary>
		/// The tag must be non-empty and exactly f/8 bytes, so f 128 needs 16 bytes; otherwise
		/// error 2001 is thrown before any decryption. The whole input is then decrypted, and a tag
		/// of the expected length is computed from the same state and compared with l.
		/// </summary>
		protected byte[] DecryptAndVerify(byte[] input, int offset, int count) {
			if (offset + count > input.Length) {
				throw new Exception("Offset and length combination goes beyond bounds of array.");
			}
			if (l.Length <= 0) {
				throw new AeadTagException("Tag must be specified.");
			}
			string failureMessage = "Failed to decrypt: invalid cipher/tag.";
			if (f / 8 != l.Length) {
				throw new AeadTagException(2001, failureMessage);
			}
			byte[] cipherText = new byte[count];
			Array.Copy(input, offset, cipherText, 0, count);
			byte[] plainText = DecryptPayload(cipherText);
			byte[] computedTag = new byte[l.Length];
			GcmCore.i(F.d, computedTag);
			// Every byte is compared before deciding. Any mismatch throws, and no plaintext
			// is returned.
			int difference = 0;
			for (int index = 0; index < l.Length; index++) {
				difference |= computedTag[index] ^ l[index];
			}
			if (difference != 0) {
				throw new AeadTagException(2001, failureMessage);
			}
			return plainText;
		}
		public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) {
			return DecryptAndVerify(inputBuffer, inputOffset, inputCount);
		}
		public byte[] GetTag() {
			return l;
		}
		public void SetTag(byte[] tag) {
			l = tag;
		}
	}
}
internal partial class BlowfishEncryptor : BlockEncryptorBase {
	/// <summary>
	/// Block size is 8. The key, an 18-entry array and four 256-entry arrays, one reached through
	/// J.V, go to BlowfishCore.h. The same arrays go in the same order to BlowfishCore.P for every
	/// block.
	/// </summary>
	internal BlowfishEncryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize) {
		J = new BlowfishKeyState();
		w = new uint[18];
		uint[] firstBox = new uint[256];
		J.V = firstBox;
		n = new uint[256];
		l = new uint[256];
		k = new uint[256];
		BlowfishCore.h(key, w, J.V, n, l, k);
		kb = true;
		kc = true;
	}
	protected override void EncryptBlock() {
		BlowfishCore.P(kn, w, J.V, n, l, k);
	}
}
internal partial class BlowfishDecryptor : BlockDecryptorBase {
	/// <summary>
	/// The arrays take the same positions as in the encryptor, but here the second 256-entry array
	/// is the one reached through y.R.
	/// </summary>
	internal BlowfishDecryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize) {
		y = new BlowfishSboxHolder();
		K = new uint[18];
		f = new uint[256];
		uint[] secondBox = new uint[256];
		y.R = secondBox;
		j = new uint[256];
		q = new uint[256];
		BlowfishCore.h(key, K, f, y.R, j, q);
		kb = true;
		kc = true;
	}
	/// <summary>
	/// CFB and OFB use the forward routine BlowfishCore.P, as the encryptor does; other modes use
	/// BlowfishCore.y.
	/// </summary>
	protected override void DecryptBlock() {
		if (kq == CipherMode.CFB || kq == CipherMode.OFB) {
			BlowfishCore.P(kn, K, f, y.R, j, q);
		} else {
			BlowfishCore.y(kn, K, f, y.R, j, q);
		}
	}
}
internal partial class KeyedBlockEncryptor : BlockEncryptorBase {
	/// <summary>
	/// Block size is 8. The key goes to KeyedBlockCore.l with a 16-entry uint array and a 16-byte
	/// array held in S.W. l's return value y is passed with both arrays to KeyedBlockCore.k for
	/// each block.
	/// </summary>
	internal KeyedBlockEncryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize) {
		lz = new uint[16];
		byte[] keyBytes = new byte[16];
		S.W = keyBytes;
		y = 16;
		y = KeyedBlockCore.l(key, lz, S.W);
		kb = true;
		kc = true;
	}
	protected override void EncryptBlock() {
		KeyedBlockCore.k(kn, lz, S.W, y);
	}
}
internal partial class KeyedBlockDecryptor : BlockDecryptorBase {
	/// <summary>
	/// base.E, a uint array declared on the base, and this class's own byte array E are separate
	/// fields sharing a name. Both, together with L from KeyedBlockCore.l, go to the block
	/// routines.
	/// </summary>
	internal KeyedBlockDecryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize) {
		base.E = new uint[16];
		E = new byte[16];
		L = 16;
		L = KeyedBlockCore.l(key, base.E, E);
		kb = true;
		kc = true;
	}
	/// <summary>
	/// CFB and OFB use KeyedBlockCore.k, the encryptor's routine; other modes use KeyedBlockCore.D.
	/// </summary>
	protected override void DecryptBlock() {
		if (kq == CipherMode.CFB || kq == CipherMode.OFB) {
			KeyedBlockCore.k(kn, base.E, E, L);
		} else {
			KeyedBlockCore.D(kn, base.E, E, L);
		}
	}
}
}
