/*
 * Wraps a CngCipherTransform as an ICryptoTransform, taking the encrypt or decrypt path from the
 * direction fixed at construction. TransformBlock passes data straight through.
 * TransformFinalBlock makes the last call, and for CFB without padding it zero-fills a partial
 * tail to a whole block and then trims the result. SetDataUnitLength and SetInitialTweak forward
 * settings to the same cipher object, and Dispose releases that object.
 */
using System;
using System.Security.Cryptography;

namespace Certificates;

class CipherTransform : ICryptoTransform, IDisposable {
	private bool encrypting;

	private CngCipherTransform cipher = new CngCipherTransform();

	public int InputBlockSize => 128;

	public int OutputBlockSize => 128;

	public bool CanTransformMultipleBlocks => true;

	public bool CanReuseTransform => true;

	/// <summary>
	/// Direction is fixed here, and every transform call picks the encrypt or decrypt path from it.
	/// </summary>
	public CipherTransform(byte[] key, byte[] iv, bool encrypt, CipherMode mode, PaddingMode padding, int feedbackSize) {
		encrypting = encrypt;
		cipher.Initialize( key, iv, encrypt, mode, padding, feedbackSize );
	}

	public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
		if( encrypting ) {
			return cipher.EncryptBlocks( inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, false);
		}

		return cipher.DecryptBlocks( inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, false);
	}

	public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) {
		var written = 0;
		// For CFB with no padding, a partial last block is padded with zeros to a whole block; if
		// GetBlockSize returns 16 and inputCount is 20, then 32 bytes are transformed and only the
		// first 20 are returned.
		if( cipher.GetCipherMode() == CipherMode.CFB && cipher.GetPaddingMode() == PaddingMode.None) {
			var blockSize = cipher.GetBlockSize();
			if( inputCount % blockSize != 0 ) {
				var padded = new byte[(inputCount / blockSize + 1) * blockSize];
				Array.Copy( inputBuffer, inputOffset, padded, 0, inputCount);
				var paddedOutput = new byte[padded.Length];
				if( encrypting ) {
					written = cipher.EncryptBlocks( padded, 0, padded.Length, paddedOutput, 0, true);
				} else {
					written = cipher.DecryptBlocks( padded, 0, padded.Length, paddedOutput, 0, true);
				}

				var trimmed = new byte[inputCount];
				Array.Copy( paddedOutput, 0, trimmed, 0, inputCount);
				return trimmed;
			}
		}

		byte[] output = null;
		if( encrypting ) {
			// The extra 16 bytes leave room for output the final encrypt call may add beyond the
			// input; only the written count is copied into the result.
			output = new byte[inputCount + 16];
			written = cipher.EncryptBlocks( inputBuffer, inputOffset, inputCount, output, 0, true);
		} else {
			output = new byte[inputCount];
			written = cipher.DecryptBlocks( inputBuffer, inputOffset, inputCount, output, 0, true);
		}

		var result = new byte[written];
		Array.Copy( output, 0, result, 0, written);
		return result;
	}

	public void SetDataUnitLength(int length) {
		cipher.SetMessageBlockLength( length );
	}

	public void SetInitialTweak(long tweak) {
		cipher.SetPosition( tweak );
	}

	public void Dispose() {
		cipher.Dispose();
		GC.SuppressFinalize( this );
	}
}
