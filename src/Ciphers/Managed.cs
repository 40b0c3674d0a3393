using System;

using System.Security.Cryptography;

namespace Ciphers {
	internal abstract partial class CipherTransformBase : ICryptoTransform, IDisposable  {
		/// <summary>
		/// Not a defined CipherMode member; the cast value selects counter mode throughout these
		/// transforms.
		/// </summary>
		protected const CipherMode CtrMode = (CipherMode)6;

		protected CipherTransformBase(byte[] _key,
			 int inputBlockSize, int outputBlockSize,
			 CipherMode mode, PaddingMode padding, int feedbackSize) 
		{
			_options = new Kp.KeyOptions();
			_canReuseTransform = false;
			_canTransformMultipleBlocks = false;
			_inputBlockSize = 0;
			_outputBlockSize = 0;
			_feedbackSize = 0;
			_IV = null;
			this._key = null;
			_modeCbc = CipherMode.ECB;
			_modePadding = PaddingMode.None;
			_isPartialTransform = false;
			_ctsBuffer = null;
			_ctsBufferIndex = 0;
			_options.k = false;
			_inputBlockSize = inputBlockSize;
			_outputBlockSize = outputBlockSize;
			_feedbackSize = feedbackSize;
			_modeCbc = mode;
			_modePadding = padding;
			// The chaining state is a private copy, so updating it across blocks never changes the
			// caller's array.
			this._key = _key != null ? (byte[])_key.Clone() : null;
			_IV = new byte[_inputBlockSize];
			// Holds up to two blocks so CTS can keep the last two back until the final call.
			_ctsBuffer = new byte[_inputBlockSize * 2];
			_ctsBufferIndex = 0;
		}

		public virtual bool GetCanReuseTransform() { return _canReuseTransform; }
		public virtual bool GetCanTransformMultipleBlocks() { return _canTransformMultipleBlocks; }
		public virtual int GetInputBlockSize() { return _inputBlockSize; }
		public virtual int GetOutputBlockSize() { return _outputBlockSize; }
		public virtual bool CanTransformMultipleBlocks { get { return GetCanTransformMultipleBlocks(); } }
		public virtual bool CanReuseTransform { get { return GetCanReuseTransform(); } }
		public virtual int InputBlockSize { get { return GetInputBlockSize(); } }
		public virtual int OutputBlockSize { get { return GetOutputBlockSize(); } }
		protected virtual void ReleaseResources(bool disposing) {
			if(_options.k == false) {
				_options.k = true;
			}
		}
		~CipherTransformBase () { 
			ReleaseResources (false);
		}
		public void Dispose () {
			ReleaseResources (true);
		}

		public int TransformBlock (byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
			// Bounds are checked before any state changes, so a rejected call leaves chaining
			// state untouched.
			if (inputOffset + inputCount > inputBuffer.Length) throw new global::System.Exception ("Input offset and length combination goes beyond bounds of array.");
			if (outputOffset + inputCount > outputBuffer.Length) throw new global::System.Exception ("Output offset and length combination goes beyond bounds of array.");

			// Authenticated transforms bypass block rounding and take the whole input in one call.
			if (_isPartialTransform == true) {
				Partial_TransformBlock (inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
				return inputCount;
			}

			if (_modeCbc != CipherMode.CFB &&
				_modeCbc != CipherMode.OFB ) {// no need to change size when using feedback chaining
					// Block modes drop a trailing partial block here; for 16-byte blocks an input
					// of 40 becomes 32 and only 32 is reported as processed.
					inputCount = (inputCount / _inputBlockSize) * _inputBlockSize;
			}

			return TransformByMode (inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
		}

		#region Modes implementations
		public int TransformByMode (byte[] inputBuffer, int inputOffset, int inputCount,
			byte[] outputBuffer, int outputOffset) {
				if (_modeCbc == CipherMode.ECB) {
					ECB_TransformBlock (inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
				}
				if (_modeCbc == CipherMode.CBC) {
					CBC_TransformBlock (inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
				}
				if (_modeCbc == CipherMode.CFB) {
					if(_feedbackSize == 8){
						CFB8_TransformBlock (inputBuffer, inputOffset, inputCount,
							outputBuffer, outputOffset);
					} else {
						CFB_TransformBlock (inputBuffer, inputOffset, inputCount,
							outputBuffer, outputOffset);
					}
				}
				if (_modeCbc == CipherMode.OFB) {
					if(_feedbackSize == 8){
						OFB8_TransformBlock (inputBuffer, inputOffset, inputCount,
							outputBuffer, outputOffset);
					} else {
						OFB_TransformBlock (inputBuffer, inputOffset, inputCount,
							outputBuffer, outputOffset);
					}
				}
				if (_modeCbc == CipherMode.CTS) {
					// CTS returns only what it actually wrote, which can be less than inputCount
					// because the tail is held back.
					return ProcessBufferedBlocks (inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
				}
				// Counter mode processes whole blocks, relying on the rounding done by
				// TransformBlock.
				if(_modeCbc == CtrMode) {
					CTR_TransformBlock(inputBuffer, inputOffset, inputCount,
						outputBuffer, outputOffset);
				}
			return inputCount;
		}

		#region Helpers

		protected int ProcessBufferedBlocks (byte[] inputBuffer, int inputOffset, int inputCount,
			byte[] outputBuffer, int outputOffset) {

			#region Proccess the previously unprocessed data
			int processed = 0;
			// Keeps more than one and at most two blocks unprocessed; with 16-byte blocks, 0
			// buffered and 40 new bytes processes 16 and keeps 24.
			while (_ctsBufferIndex + inputCount - processed > _inputBlockSize * 2) {
				processed += _inputBlockSize;
			}
			if (processed > 0) {
				byte[] toProcess = new byte[_ctsBufferIndex + inputCount];
				global::System.Array.Copy (_ctsBuffer, 0, toProcess, 0, _ctsBufferIndex);
				global::System.Array.Copy (inputBuffer, inputOffset, toProcess, _ctsBufferIndex, inputCount);
				// Buffered bytes come first, so output stays in input order across calls.
				CBC_TransformBlock (toProcess, 0, processed, outputBuffer, outputOffset);
				_ctsBufferIndex = toProcess.Length - processed; // len = (_ctsBufferIndex + inputCount) - processed
				global::System.Array.Copy (toProcess, processed, _ctsBuffer, 0, _ctsBufferIndex);
			} else {
				// We don't attempt to continue reoccuring operations till we have
				// information that SHOULD be processed. So lets copy the old input
				// pass this method and wait for new input to concat together.
				global::System.Array.Copy (inputBuffer, inputOffset, _ctsBuffer, _ctsBufferIndex, inputCount);
				_ctsBufferIndex += inputCount;
			}

			#endregion

			// Zero means everything was only buffered and nothing was written to the output.
			return processed;
		}

		protected void IncrementCounter(byte[] counterArr) {
			// Big-endian increment over the whole array; a byte that wraps to zero carries into
			// the next one, and all 0xff wraps to all zero.
			for(int n = counterArr.Length - 1; n >= 0; n--) {
				counterArr[n] = (byte)((counterArr[n] + 1) & 0xff);
				if(counterArr[n] != 0) break;
			}
		}

		#endregion

		#endregion
		}

	internal abstract partial class EncryptModeBase : CipherTransformBase  {
		protected EncryptModeBase(byte[] _key, 
			int inputBlockSize, int outputBlockSize,
			CipherMode mode, PaddingMode padding, int feedbackSize) : base(_key, inputBlockSize, outputBlockSize, mode, padding, feedbackSize)
		{
		}

		#region Encryption

		protected override void ECB_TransformBlock (byte[] inputBuffer, int inputOffset, int inputCount,
			byte[] outputBuffer, int outputOffset) {
				while (inputCount > 0) {
					global::System.Array.Copy (inputBuffer, inputOffset, _IV, 0, _inputBlockSize);
					inputOffset += _inputBlockSize;

					EncryptBlock ();
											
					global::System.Array.Copy (_IV, 0, outputBuffer, outputOffset, _inputBlockSize);
					outputOffset += _inputBlockSize;
					inputCount -= _inputBlockSize;
				}
		}

		protected override void CBC_TransformBlock (byte[] inputBuffer, int inputOffset, int inputCount,
			byte[] outputBuffer, int outputOffset) {


			// The chaining block is kept in _key, so consecutive calls continue one CBC stream.
			global::System.Array.Copy (_key, 0, _IV, 0, _inputBlockSize);
			while (inputCount > 0) {
				for (int n = 0; n < _inputBlockSize; n++) _IV[n] ^= inputBuffer[inputOffset++];

				EncryptBlock ();

				global::System.Array.Copy (_IV, 0, outputBuffer, outputOffset, _inputBlockSize);
				outputOffset += _inputBlockSize;
				inputCount -= _inputBlockSize;
			}
			// Saves the last ciphertext block as the chaining value for the next call.
			global::System.Array.Copy (_IV, 0, _key, 0, _inputBlockSize); // Store last encrypted bytes
		}

		protected override void OFB_TransformBlock (byte[] inputBuffer, int inputOffset, int inputCount,
			byte[] outputBuffer, int outputOffset) {
				global::System.Array.Copy (_key, 0, _IV, 0, _inputBlockSize);
				while (inputCount > 0) {
					EncryptBlock ();

					// The last keystream block may be used only in part, so the stream is
					// byte-exact.
					int n = global::System.Math.Min (inputCount, _inputBlockSize);
					for (int i = 0; i < n; i++) {
						outputBuffer[outputOffset++] = (byte)(_IV[i] ^ inputBuffer[inputOffset++]);
					}
					inputCount -= n;
				}
				global::System.Array.Copy (_IV, 0, _key, 0, _inputBlockSize); // Store last encrypted bytes
		}

		protected override void CFB8_TransformBlock (byte[] inputBuffer, int inputOffset, int inputCount,
			byte[] outputBuffer, int outputOffset) {
				
			global::System.Array.Copy (_key, 0, _IV, 0, _inputBlockSize);

			byte[] tempIV = new byte[_inputBlockSize];
			while (inputCount > 0) {
				global::System.Array.Copy (_IV, 0, tempIV, 0, _inputBlockSize);
				EncryptBlock ();

				// CFB-8 feeds the produced ciphertext byte back into the shift register.
				byte outByte = (byte)(_IV[0] ^ inputBuffer[inputOffset++]);
				_IV[_inputBlockSize - 1] = outByte;
				outputBuffer[outputOffset++] = outByte;

				inputCount -= 1;

				// Shifts the register left by one byte; the byte placed at the end before this is
				// then overwritten, leaving the register taken from tempIV.
				global::System.Array.Copy (tempIV, 1, _IV, 0, _inputBlockSize - 1);
			}

			global::System.Array.Copy (_IV, 0, _key, 0, _inputBlockSize); // Store last encrypted bytes
		}

		protected override void CFB_TransformBlock (byte[] inputBuffer, int inputOffset, int inputCount,
			byte[] outputBuffer, int outputOffset) {
				global::System.Array.Copy (_key, 0, _IV, 0, _inputBlockSize);
				while (inputCount > 0) {
					EncryptBlock ();	

					int n = global::System.Math.Min (inputCount, _inputBlockSize);
					for (int i = 0; i < n; i++) {
						byte outByte = (byte)(_IV[i] ^ inputBuffer[inputOffset++]);
						_IV[i] = outByte;
						outputBuffer[outputOffset++] = outByte;
					}
					inputCount -= n;
				}
				global::System.Array.Copy (_IV, 0, _key, 0, _inputBlockSize); // Store last encrypted bytes
		}

		protected override void OFB8_TransformBlock (byte[] inputBuffer, int inputOffset, int inputCount,
			byte[] outputBuffer, int outputOffset) {
				
			global::System.Array.Copy (_key, 0, _IV, 0, _inputBlockSize);

			byte[] tempIV = new byte[_inputBlockSize];
			while (inputCount > 0) {
				global::System.Array.Copy (_IV, 0, tempIV, 0, _inputBlockSize);
				EncryptBlock ();

				outputBuffer[outputOffset++] = (byte)(_IV[0] ^ inputBuffer[inputOffset++]);
				inputCount -= 1;

				// OFB-8 feeds back the keystream byte rather than the ciphertext byte.
				_IV[_inputBlockSize - 1] = _IV[0];

				global::System.Array.Copy (tempIV, 1, _IV, 0, _inputBlockSize - 1);
			}

			global::System.Array.Copy (_IV, 0, _key, 0, _inputBlockSize); // Store last encrypted bytes
		}

		protected override void Partial_TransformBlock (byte[] inputBuffer, int inputOffset, int inputCount,
			byte[] outputBuffer, int outputOffset) {
				// The block is resized to the input length, so authenticated data need not be a
				// multiple of the block size.
				if (_IV == null || _IV.Length != inputCount) {
					_IV = new byte[inputCount];
				}
				global::System.Array.Copy (inputBuffer, inputOffset, _IV, 0, inputCount);
				EncryptBlock ();
				global::System.Array.Copy (_IV, 0, outputBuffer, outputOffset, inputCount);
		}

        #region CTS Methods

        protected override byte[] TransformFinalCTS(byte[] inputBuffer, int inputOffset, int inputCount) {
            // Sized for the worst case; the trimmed array is built below.
            byte[] returnArr = new byte[inputCount + _ctsBufferIndex];
            int CBC_TransformedBlocksSize = ProcessBufferedBlocks(inputBuffer, inputOffset, inputCount, returnArr as byte[], 0);
            // After buffering, between one and two blocks must remain; exactly one block or less
            // cannot be stolen from.
            if (_ctsBufferIndex <= _inputBlockSize) {
                throw new global::System.Exception("CTS require the plaintext to be longer than one block.");
            }

            byte[] NwLast = new byte[_inputBlockSize];
            // Encrypts the second-to-last full block; only its leading bytes end up at the very
            // end of the output.
            CBC_TransformBlock(_ctsBuffer, 0, _inputBlockSize, NwLast as byte[], 0);
            // Zero-fills the short last block so it can go through CBC as a full block.
            for (int n = _ctsBufferIndex; n < _ctsBuffer.Length; n++) _ctsBuffer[n] = 0;
                byte[] N = new byte[_inputBlockSize];
            CBC_TransformBlock(_ctsBuffer, _inputBlockSize, _inputBlockSize, N as byte[], 0);
            byte[] returnArrWlast = new byte[CBC_TransformedBlocksSize + _ctsBufferIndex];

            global::System.Array.Copy(returnArr, 0, returnArrWlast, 0, CBC_TransformedBlocksSize);
            global::System.Array.Copy(N, 0, returnArrWlast, CBC_TransformedBlocksSize, N.Length);
            // Output length equals input length; with 16-byte blocks and 20 held bytes, 16 bytes
            // of N then 4 bytes of NwLast.
            global::System.Array.Copy(NwLast, 0, returnArrWlast, CBC_TransformedBlocksSize + N.Length, _ctsBufferIndex - _inputBlockSize);
            return returnArrWlast;
        }

        protected override void CTR_TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount,
            byte[] outputBuffer, int outputOffset) {
            while (inputCount > 0) {
                // The counter is kept in _key and copied per block, so encryption overwrites only
                // the copy.
                global::System.Array.Copy(_key, 0, _IV, 0, _inputBlockSize);
                EncryptBlock();

                for (int n = 0; n < _inputBlockSize; n++)
                    outputBuffer[outputOffset++] = (byte)(_IV[n] ^ inputBuffer[inputOffset++]);

                // Always steps a full block, so a partial last block reads past the input count.
                inputCount -= _inputBlockSize;

                // Increment Counter
                IncrementCounter(_key);
            }
        }
        #endregion

		public virtual void SetKeyMaterial (byte[] iv, byte[] aad, int tagSizeInBits) {
		}

		public override byte[] TransformFinalBlock (byte[] inputBuffer, int inputOffset, int inputCount) {
			if (inputOffset + inputCount > inputBuffer.Length) throw new global::System.Exception ("Offset and length combination goes beyond bounds of array.");

			if (_isPartialTransform == true) {
				byte[] partialOutput = new byte[inputCount];
				Partial_TransformBlock (inputBuffer, inputOffset, inputCount, partialOutput, 0);
				return partialOutput;
			}

			if (_modeCbc == CipherMode.CTS) {
				return TransformFinalCTS (inputBuffer, inputOffset, inputCount);
			}

			int remainder = inputCount % _inputBlockSize;
			if (_modeCbc != CipherMode.OFB) {
				// CFB without padding may end mid-block; other block modes need a whole number of
				// blocks.
				if (remainder > 0 && _modePadding == PaddingMode.None && _modeCbc != CipherMode.CFB) {
					throw new global::System.Exception ("Length is not a multiple of InputBlockSize and Padding is set to None.");
				}
				if (_modePadding != PaddingMode.None) {
					// A whole extra block is added when the input is already aligned, because
					// remainder 0 gives padLength 16; Zeros adds none.
					int padLength = (_modePadding == PaddingMode.Zeros && remainder == 0) ? 0 : _inputBlockSize - remainder;
					if (padLength > 0) {
						byte[] padded = new byte[inputCount + padLength];
						global::System.Array.Copy (inputBuffer, inputOffset, padded, 0, inputCount);
						byte padValue = 0;
						switch (_modePadding) {
							case PaddingMode.PKCS7:
							case PaddingMode.ANSIX923:
							case PaddingMode.ISO10126:
								padValue = (byte)padLength;
								break;
							case PaddingMode.Zeros:
								padValue = 0;
								break;
						}
						byte[] randomBytes = RandomBytes.k (_inputBlockSize);
						for (int n = inputCount; n < inputCount + padLength; n++) {
							byte value = padValue;
							// Only the final pad byte carries the count for ANSI X9.23 and ISO
							// 10126; the others are zero or random.
							if (n < inputCount + padLength - 1) {
								if (_modePadding == PaddingMode.ANSIX923) value = 0;
								if (_modePadding == PaddingMode.ISO10126) value = randomBytes[n % _inputBlockSize];
							}
							padded[n] = value;
						}
						inputBuffer = padded;
						inputOffset = 0;
						inputCount += padLength;
					}
				}
			}

			byte[] output = new byte[inputCount];
			TransformByMode (inputBuffer, inputOffset, inputCount, output, 0);
			return output;
		}
        #endregion
	}

    internal partial class KeyedEncryptor : EncryptModeBase {
        internal KeyedEncryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 16, 16, mode, padding, feedbackSize) {
            _keyHolder.Q = new uint[64];
            nrounds = 10;
            // The returned round count replaces the placeholder set just before.
            nrounds = KeySchedule.l(key, _keyHolder.Q, new uint[64]);
            _canReuseTransform = true;
            _canTransformMultipleBlocks = true;
        }

        protected override void EncryptBlock() {
            KeySchedule.U(_IV, _keyHolder.Q, nrounds);
        }
    }

    internal abstract partial class DecryptModeBase : CipherTransformBase {
		protected DecryptModeBase(byte[] k, 
			int inputBlockSize, int outputBlockSize,
			CipherMode mode, PaddingMode padding, int feedbackSize) : base(k, inputBlockSize, outputBlockSize, mode, padding, feedbackSize)
		{
		}

		#region Decryption
		protected override void ECB_TransformBlock (byte[] inputBuffer, int inputOffset, int inputCount,
			byte[] outputBuffer, int outputOffset) {
				while (inputCount > 0) {
					global::System.Array.Copy (inputBuffer, inputOffset, _IV, 0, _inputBlockSize);
					inputOffset += _inputBlockSize;

					DecryptBlock ();
											
					global::System.Array.Copy (_IV, 0, outputBuffer, outputOffset, _inputBlockSize);
					outputOffset += _inputBlockSize;
					inputCount -= _inputBlockSize;
				}
		}

		protected override void CBC_TransformBlock (byte[] inputBuffer, int inputOffset, int inputCount,
			byte[] outputBuffer, int outputOffset) {
			while (inputCount > 0) {
				global::System.Array.Copy (inputBuffer, inputOffset, _IV, 0, _inputBlockSize);

				DecryptBlock ();

				// Plaintext is the decrypted block XORed with the previous ciphertext held in
				// _key.
				for (int n = 0; n < _inputBlockSize; n++) _IV[n] ^= _key[n];
				// Saved before moving on so the next block can be chained.
				global::System.Array.Copy (inputBuffer, inputOffset, _key, 0, _inputBlockSize); // Store last CipherText Block to decrypt next block
				inputOffset += _inputBlockSize;

				global::System.Array.Copy (_IV, 0, outputBuffer, outputOffset, _inputBlockSize);
				outputOffset += _inputBlockSize;
				inputCount -= _inputBlockSize;
			}
		}

		protected override void OFB_TransformBlock (byte[] inputBuffer, int inputOffset, int inputCount,
			byte[] outputBuffer, int outputOffset) {
				global::System.Array.Copy (_key, 0, _IV, 0, _inputBlockSize);
				while (inputCount > 0) {
					// Keystream modes run the forward cipher here too, since the constructor
					// picked the encryption schedule for them.
					DecryptBlock ();
					int HalfBlock = global::System.Math.Min (inputCount, _inputBlockSize);
					for (int i = 0; i < HalfBlock; i++) {
						outputBuffer[outputOffset++] = (byte)(_IV[i] ^ inputBuffer[inputOffset++]);
					}
					inputCount -= HalfBlock;
				}
				global::System.Array.Copy (_IV, 0, _key, 0, _inputBlockSize); // Store last encrypted bytes
		}

		protected override void CFB8_TransformBlock (byte[] inputBuffer, int inputOffset, int inputCount,
			byte[] outputBuffer, int outputOffset) {
				global::System.Array.Copy (_key, 0, _IV, 0, _inputBlockSize);

				byte[] tempIV = new byte[_inputBlockSize];
				while (inputCount > 0) {
					global::System.Array.Copy (_IV, 0, tempIV, 0, _inputBlockSize);
					DecryptBlock ();

					// 1 byte out
					byte outByte = (byte)(_IV[0] ^ inputBuffer[inputOffset]);
					// 1 byte in
					_IV[_inputBlockSize - 1] = inputBuffer[inputOffset++];

					outputBuffer[outputOffset++] = outByte;
					inputCount -= 1;
					
					global::System.Array.Copy (tempIV, 1, _IV, 0, _inputBlockSize - 1);
				}

				global::System.Array.Copy (_IV, 0, _key, 0, _inputBlockSize); // Store last encrypted bytes
		}

		protected override void CFB_TransformBlock (byte[] inputBuffer, int inputOffset, int inputCount,
			byte[] outputBuffer, int outputOffset) {
				global::System.Array.Copy (_key, 0, _IV, 0, _inputBlockSize);
				while (inputCount > 0) {
					DecryptBlock ();

					int n = global::System.Math.Min (inputCount, _inputBlockSize);
					for (int i = 0; i < n; i++) {
						byte outByte = (byte)(_IV[i] ^ inputBuffer[inputOffset]);
						_IV[i] = inputBuffer[inputOffset++];
						outputBuffer[outputOffset++] = outByte;
					}
					inputCount -= n;
				}
				global::System.Array.Copy (_IV, 0, _key, 0, _inputBlockSize); // Store last encrypted bytes
		}

		protected override void OFB8_TransformBlock (byte[] inputBuffer, int inputOffset, int inputCount,
			byte[] outputBuffer, int outputOffset) {
			global::System.Array.Copy (_key, 0, _IV, 0, _inputBlockSize);

			byte[] tempIV = new byte[_inputBlockSize];
			while (inputCount > 0) {
				global::System.Array.Copy (_IV, 0, tempIV, 0, _inputBlockSize);
				DecryptBlock ();

				outputBuffer[outputOffset++] = (byte)(_IV[0] ^ inputBuffer[inputOffset++]);
				inputCount -= 1;

				_IV[_inputBlockSize - 1] = _IV[0];

				global::System.Array.Copy (tempIV, 1, _IV, 0, _inputBlockSize - 1);
			}

			global::System.Array.Copy (_IV, 0, _key, 0, _inputBlockSize); // Store last encrypted bytes
		}

		protected override void Partial_TransformBlock (byte[] inputBuffer, int inputOffset, int inputCount,
			byte[] outputBuffer, int outputOffset) {
				if (_IV == null || _IV.Length != inputCount) {
					_IV = new byte[inputCount];
				}
				global::System.Array.Copy (inputBuffer, inputOffset, _IV, 0, inputCount);
				DecryptBlock ();
				global::System.Array.Copy (_IV, 0, outputBuffer, outputOffset, inputCount);
		}
		#endregion
		#region CTS Methods

		protected override byte[] TransformFinalCTS (byte[] inputBuffer, int inputOffset, int inputCount) {
			byte[] ret = new byte[inputCount + _ctsBufferIndex];
			int origLen = ProcessBufferedBlocks (inputBuffer, inputOffset, inputCount, ret as byte[], 0);
			if (_ctsBufferIndex <= _inputBlockSize) {
				throw new global::System.Exception("CTS require the cipher text to be longer than one block.");
			}

			// _key is borrowed below to decrypt the stolen block, so the chaining value is saved
			// first.
			byte[] lastBlock1 = new byte[_inputBlockSize];
			global::System.Array.Copy (_key, 0, lastBlock1, 0, _inputBlockSize);
			global::System.Array.Copy (_ctsBuffer, _inputBlockSize, _key, 0, _ctsBufferIndex - _inputBlockSize);
			// The last partial ciphertext is zero-padded to act as the chaining value for the
			// penultimate block.
			for (int n = (_ctsBufferIndex - _inputBlockSize); n < _inputBlockSize; n++) _key[n] = 0;

			byte[] XnPlus = new byte[_inputBlockSize];
			CBC_TransformBlock (_ctsBuffer, 0, _inputBlockSize, XnPlus as byte[], 0);
			// undo the damage we did before we potentially turn around and decrypt again
			global::System.Array.Copy (lastBlock1, 0, _key, 0, _inputBlockSize);

			byte[] lastBlock = new byte[_inputBlockSize];
			global::System.Array.Copy (_ctsBuffer, _inputBlockSize, lastBlock, 0, _ctsBufferIndex - _inputBlockSize);
			// Completes the short block with the tail of XnPlus to rebuild the full ciphertext
			// block.
			global::System.Array.Copy (XnPlus, _ctsBufferIndex - _inputBlockSize,
				lastBlock, _ctsBufferIndex - _inputBlockSize, 2 * _inputBlockSize - _ctsBufferIndex);

			byte[] Xn = new byte[_inputBlockSize];
			CBC_TransformBlock (lastBlock as byte[], 0, _inputBlockSize, Xn as byte[], 0);

			byte[] returnArr = new byte[origLen + _ctsBufferIndex];
			global::System.Array.Copy (ret as byte[], 0, returnArr, 0, origLen);
			global::System.Array.Copy (Xn, 0, returnArr as byte[], origLen, (Xn as byte[]).Length);
				global::System.Array.Copy (XnPlus, 0, returnArr, origLen + (Xn as byte[]).Length, _ctsBufferIndex - _inputBlockSize);

			return returnArr as byte[];
		}

		protected override void CTR_TransformBlock (byte[] inputBuffer, int inputOffset, int inputCount,
			byte[] outputBuffer, int outputOffset) {
				while (inputCount > 0) {
					global::System.Array.Copy (_key, 0, _IV, 0, _inputBlockSize);
					DecryptBlock ();

					for (int n = 0; n < _inputBlockSize; n++)
						outputBuffer[outputOffset++] = (byte)(_IV[n] ^ inputBuffer[inputOffset++]);

					inputCount -= _inputBlockSize;

					// Increment Counter
					IncrementCounter (_key);
				}
		}
		#endregion

		public virtual void SetKeyAndTag (byte[] iv, byte[] aad, byte[] tag, int tagSizeInBits) {
		}

		public override byte[] TransformFinalBlock (byte[] inputBuffer, int inputOffset, int inputCount) {
			if (inputOffset + inputCount > inputBuffer.Length) throw new global::System.Exception ("Offset and length combination goes beyond bounds of array.");

			if (_isPartialTransform == true) {
				byte[] partialOutput = new byte[inputCount];
				Partial_TransformBlock (inputBuffer, inputOffset, inputCount, partialOutput, 0);
				return partialOutput;
			}

			if (_modeCbc == CipherMode.CTS) {
				return TransformFinalCTS (inputBuffer, inputOffset, inputCount);
			}

			// OFB, and CFB without padding, may end mid-block; all others must be block-aligned.
			if (!(_modeCbc == CipherMode.OFB || _modeCbc == CipherMode.CFB && _modePadding == PaddingMode.None)) {
				if (inputCount % _inputBlockSize != 0) {
					throw new global::System.Exception ("Length must be a multiple of InputBlockSize.");
				}
			}

			byte[] output = new byte[inputCount];
			TransformByMode (inputBuffer, inputOffset, inputCount, output, 0);

			if (_modeCbc != CipherMode.OFB) {
				int padLength = 0;
				switch (_modePadding) {
					case PaddingMode.PKCS7:
					case PaddingMode.ANSIX923:
					case PaddingMode.ISO10126:
						// Padding length is read from the last byte alone; the other pad bytes are
						// not checked.
						padLength = output[output.Length - 1];
						break;
					case PaddingMode.Zeros:
						// Zero padding strips every trailing zero, including zeros that belonged
						// to the plaintext.
						while (output.Length > padLength && output[output.Length - (1 + padLength)] == 0) {
							padLength++;
						}
						break;
				}
				// A last byte larger than the output, such as 200 in 32 bytes, signals a wrong key
				// or corrupt data.
				if (padLength < 0 || padLength > output.Length) {
					throw new CryptographicException ("Invalid padding. This may be an indication that the key is incorrect.");
				}
				if (padLength > 0) {
					byte[] unpadded = new byte[output.Length - padLength];
					global::System.Array.Copy (output, 0, unpadded, 0, unpadded.Length);
					output = unpadded;
				}
			}
			return output;
		}
	}

	internal partial class KeyedDecryptor : DecryptModeBase  {
		internal KeyedDecryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 16, 16, mode, padding, feedbackSize)
		{
			expdec = new uint[64];
			nrounds = 10;
			// Keystream modes decrypt with the forward cipher, so they need the encryption
			// schedule.
			if(_modeCbc != CipherMode.CFB && _modeCbc != CipherMode.OFB && _modeCbc != CtrMode){
				nrounds = KeySchedule.l(key, new uint[64], expdec);
			}
			else{ 
				nrounds = KeySchedule.l(key, expdec, new uint[64]);
			}
			_canReuseTransform = true;
			_canTransformMultipleBlocks = true;
		}
		protected override void DecryptBlock() {
			if(_modeCbc != CipherMode.CFB&& _modeCbc != CipherMode.OFB && _modeCbc != CtrMode){
				KeySchedule.p (_IV, expdec, nrounds);
			} else{
				KeySchedule.U(_IV , expdec, nrounds);
			}
		}
	}
}
