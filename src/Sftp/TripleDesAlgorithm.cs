/*
 * Exposes the native triple DES engine through ICryptoTransform. TripleDesAlgorithm holds the key,
 * mode, padding and feedback settings and hands them to a new TripleDesTransform for each
 * encryptor or decryptor. Each transform owns its own NativeTripleDesEngine, initialized in its
 * constructor, and routes block and final-block calls to it. Disposing the transform closes the
 * engine.
 */
using System;
using System.Security.Cryptography;

namespace Sftp
{	
	class TripleDesAlgorithm : _FtC
	{
		public TripleDesAlgorithm()
		{
			// Keys of 128 or 192 bits (128 to 192 in steps of 64) and 64-bit blocks only. Defaults
			// are a 192-bit key, CBC mode and no padding.
			LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 192, 64) };
			LegalBlockSizesValue = new KeySizes[] { new KeySizes(64, 64, 0) };

			KeySizeValue = 192;
			BlockSizeValue = 64;
			FeedbackSizeValue = 64;
			ModeValue = CipherMode.CBC;
			PaddingValue = PaddingMode.None;
		}

		public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
		{
			// Both factories pass the current mode, padding and feedback size, so these must be
			// changed before a transform is created.
			return new TripleDesTransform(rgbKey, rgbIV, false, ModeValue, PaddingValue, FeedbackSize);
		}

		public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
		{
			return new TripleDesTransform(rgbKey, rgbIV, true, ModeValue, PaddingValue, FeedbackSize);
		}

		public override void SetKey(byte[] value)
		{
			// A 16-byte key is stored as 24 bytes with its first 8 bytes repeated at the end,
			// matching the engine's own expansion.
			if (value.Length == 16)
			{
				byte[] key24 = new byte[24];
				Array.Copy(value, 0, key24, 0, 16);
				Array.Copy(value, 0, key24, 16, 8);
				value = key24;
			}
			
			base.SetKey(value);
		}

		public override void GenerateIV()
		{
			// BlockSizeValue / 8 = 8 bytes are obtained from BigNumberHelper._vy and passed to
			// _Bqd.
			_Bqd(BigNumberHelper._vy(BlockSizeValue / 8));
		}

		public override void GenerateKey()
		{
			// 192 / 8 = 24 bytes, set through SetKey so any expansion rule applies.
			SetKey(BigNumberHelper._vy(KeySizeValue / 8));
		}
	}

	class TripleDesTransform : ICryptoTransform, IDisposable
	{
		private bool _encrypting;

		/// <summary>
		/// One engine per transform; it holds its native handles until Dispose.
		/// </summary>
		private NativeTripleDesEngine _engine = new NativeTripleDesEngine();

		public int InputBlockSize
		{
			get
			{
				return 64;
			}
		}

		public int OutputBlockSize
		{
			get
			{
				return 64;
			}
		}

		public bool CanTransformMultipleBlocks
		{
			get
			{
				return true;
			}
		}

		public bool CanReuseTransform
		{
			get
			{
				return true;
			}
		}

		public TripleDesTransform(byte[] key, byte[] initVector, bool encrypting, CipherMode mode, PaddingMode padding, int feedbackSize)
		{
			_encrypting = encrypting;
			_engine.InitializeKey(key, initVector, encrypting, mode, padding, feedbackSize);
		}

		public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
		{
			if (_encrypting == true)
			{
				return _engine.EncryptBlocks(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, false);
			}

			return _engine.DecryptBlocks(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, false);
		}

		public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
		{
			int readed = 0;
			byte[] outputBuffer;

			// CFB without padding may end with a partial unit. E.g. a feedback of 8 bytes and 13
			// input bytes give a zero-filled 16-byte buffer, and only the first 13 output bytes
			// are returned.
			if (_engine.GetMode() == CipherMode.CFB && _engine.GetPadding() == PaddingMode.None)
			{
				int blockSize = _engine.GetFeedbackSize();
				if ((inputCount % blockSize) != 0)
				{
					int finalBufferSize = (inputCount / blockSize + 1) * blockSize;
					byte[] finalBuffer = new byte[finalBufferSize];
	                                
					Array.Copy(inputBuffer, inputOffset, finalBuffer, 0, inputCount);
                                
					outputBuffer = new byte[finalBuffer.Length];

					if (_encrypting == true)
					{
						readed = _engine.EncryptBlocks(finalBuffer, 0, finalBuffer.Length, outputBuffer, 0, true);
					
					}
					else 
					{
						readed = _engine.DecryptBlocks(finalBuffer, 0, finalBuffer.Length, outputBuffer, 0, true);
					}
	                        
					byte[] data = new byte[inputCount];
					Array.Copy(outputBuffer, 0, data, 0, inputCount);
	                        
					return data;
				}
			}

			if (_encrypting == true)
			{
				// Leaves room for the one extra 8-byte block that padding may add.
				outputBuffer = new byte[inputCount + NativeTripleDesEngine.BlockSize];
				readed = _engine.EncryptBlocks(inputBuffer, inputOffset, inputCount, outputBuffer, 0, true);
			}
			else
			{
				outputBuffer = new byte[inputCount];
				readed = _engine.DecryptBlocks(inputBuffer, inputOffset, inputCount, outputBuffer, 0, true);
			}
			
			// The result is trimmed to the byte count the engine reports.
			byte[] data2 = new byte[readed];
			Array.Copy(outputBuffer, 0, data2, 0, readed);
			
			return data2;
		}

		public void Dispose()
		{
			_engine.Close();
			GC.SuppressFinalize(this);
		}
	}
	
}
