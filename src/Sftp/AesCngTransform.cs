/*
 * Wraps native AES calls to encrypt and decrypt in CBC, ECB, CFB, a counter mode and an XTS mode,
 * holding its keys as handles and unmanaged memory in fields. Initialize or InitializeXts must run
 * before Encrypt, Decrypt, ProcessXts or the data-unit methods, because each of these uses the key
 * handle that setup imports. Counter mode builds its keystream in ProcessCtr from the IV and XORs
 * it with the data. XTS uses a native XTS-AES provider when the static constructor finds one.
 * Otherwise it computes tweaks with a separate tweak key and applies them around plain native
 * block calls, with ciphertext stealing for a short final block. _dataUnit carries the XTS
 * position from one call to the next.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using nsoftware.Sys.Internal.Public;
using System.Text;

namespace Sftp
{
	/// <summary>
	/// Owns one algorithm handle, one or two imported key handles and the unmanaged memory behind
	/// them. An instance holds one key at a time, and each initialization releases the earlier keys
	/// before importing new ones.
	/// </summary>
	internal class AesCngTransform
	{
		/// <summary>
		/// Provider handle from NativeMethods._6jB; only Dispose releases it.
		/// </summary>
		private IntPtr _algHandle = IntPtr.Zero;
		private IntPtr _keyHandle = IntPtr.Zero;
		/// <summary>
		/// Unmanaged buffer sized from the provider's _1RC property and passed to the key import;
		/// ReleaseKeys frees it after the key handle.
		/// </summary>
		private IntPtr _keyObject = IntPtr.Zero;
		/// <summary>
		/// Set only on the manual XTS path, where the second half of the key encrypts the tweaks.
		/// </summary>
		private IntPtr _tweakKeyHandle = IntPtr.Zero;
		private IntPtr _tweakKeyObject = IntPtr.Zero;
		private CipherMode _mode;
		private PaddingMode _padding;
		/// <summary>
		/// 16, except in CFB, where it becomes feedbackBits / 8 (1 for 8-bit feedback); Encrypt and
		/// Decrypt check lengths against it.
		/// </summary>
		private int _blockSize = AesBlockSize;		// block size in bytes
		private byte[] _iv;					// Initialization Vector
		private int _ivLength;						// Length of Initialization Vector
		/// <summary>
		/// XTS data unit number used as the tweak by the next Encrypt or Decrypt; ProcessXts
		/// advances it by the number of whole message blocks it processed.
		/// </summary>
		private long _dataUnit;
		/// <summary>
		/// Bytes per XTS data unit; the manual path starts a fresh tweak every _messageBlockLength
		/// / 16 AES blocks.
		/// </summary>
		private int _messageBlockLength;
		/// <summary>
		/// Scratch space for counter blocks and their keystream; ProcessCtr replaces it with a
		/// larger array whenever a call needs more room.
		/// </summary>
		private byte[] _counter = ConnectionDefaults._IjC;		// Counter for CTR mode.

		public const int AesBlockSize = 16;
		/// <summary>
		/// Default XTS data unit length in bytes; EncryptDataUnits and DecryptDataUnits require
		/// both position and length to be multiples of it.
		/// </summary>
		public const int XtsBlockSize = 512;
		/// <summary>
		/// These values lie past the members the framework's CipherMode enum defines, and serve
		/// here as private tags for counter and XTS modes.
		/// </summary>
		private const CipherMode CtrMode = (CipherMode)6;
		private const CipherMode XtsMode = (CipherMode)7;
		private const int StatusNotSupported = unchecked((int)0xC00000BB);
		/// <summary>
		/// Written once by the static constructor; every XTS path branches on it to pick native
		/// calls or the manual tweak code.
		/// </summary>
		private static bool _xtsSupported;

		/// <summary>
		/// Probes once per process for an "XTS-AES" provider. A zero status marks XTS as supported,
		/// and any handle returned is closed at once with _dXC, the same call Dispose uses on
		/// _algHandle.
		/// </summary>
		static AesCngTransform()
		{
			IntPtr hAlg = IntPtr.Zero;
			int status = NativeMethods._6jB(out hAlg, "XTS-AES", null, 0);
			if (status == 0) _xtsSupported = true;
			if (hAlg != IntPtr.Zero)
			{
				NativeMethods._dXC(hAlg, 0);
				hAlg = IntPtr.Zero;
			}
		}

		/// <summary>
		/// Releases the native handles and memory when Dispose was never called.
		/// </summary>
		~AesCngTransform()
		{
			Dispose(false);
		}

		/// <summary>
		/// Records mode and padding, then imports the key. XTS goes to InitializeXts with a
		/// 512-byte data unit and ignores iv. Every other mode opens an "AES" provider, sets its
		/// chaining property and imports key as a blob. Throws CryptoException 1001 for an unknown
		/// mode, and 1003 or 1004 when opening the provider or importing the key fails.
		/// </summary>
		public void Initialize(byte[] key, byte[] iv, bool encrypt, CipherMode mode, PaddingMode padding, int feedbackBits)
		{
			_padding = padding;
			this._mode = mode;
			if (mode == XtsMode)
			{
				InitializeXts(key, XtsBlockSize);
			}
			else
			{
				if (mode != CipherMode.ECB)
				{
					// iv is copied to the front of a fresh 16-byte buffer, so a shorter iv leaves
					// zeros at the end; ProcessCtr later steps this same buffer as the counter.
					_iv = new byte[AesBlockSize];
					this._ivLength = AesBlockSize;
					DictionaryHelper._b0B(iv, 0, _iv, 0, iv.Length);
				}
                else
                {
					_iv = null;
                    _ivLength = 0;
                }


				// The earlier provider handle is not closed here; only Dispose releases
				// _algHandle.
				int status = NativeMethods._6jB(out _algHandle, "AES", null, 0);
				if (status != 0)
				{
					throw new CryptoException(1003, "Cannot open AES algorithm provider.");
				}

				byte[] cipherMode;
				if (mode == CipherMode.CBC)
				{
					cipherMode = System.Text.Encoding.Unicode.GetBytes(NativeMethods._sLc);
				}
                else if (mode == CipherMode.ECB)
                {
					cipherMode = System.Text.Encoding.Unicode.GetBytes(NativeMethods._9UA);
				}
                else if (mode == CipherMode.CFB)
                {
					cipherMode = System.Text.Encoding.Unicode.GetBytes(NativeMethods._9Tc);
				}
                else if (mode == CtrMode)
                {
					// Counter mode sets the same chaining value as the ECB branch, because
					// ProcessCtr builds the counter blocks itself and runs them through the key
					// with no IV.
					cipherMode = System.Text.Encoding.Unicode.GetBytes(NativeMethods._9UA);
				}
				else
				{
					throw new CryptoException(1001, "Invalid cipher mode.");
				}
				NativeMethods._Oic(_algHandle, NativeMethods._23c, cipherMode);

				// Feedback size in bits becomes the block size in bytes, e.g. 8 bits gives 1, and
				// is set through property _5OB. A StatusNotSupported reply is fatal only for
				// 128-bit feedback; for other sizes the code carries on with the smaller
				// _blockSize.
				if (mode == CipherMode.CFB)
				{
					this._blockSize = feedbackBits / 8;
					byte[] blockLength = BitConverter.GetBytes(_blockSize);
					status = NativeMethods._unC(_algHandle, NativeMethods._5OB, blockLength, 0);
					if (status == StatusNotSupported)
					{
						if (_blockSize == AesBlockSize)
						{
							throw new CryptoException(1001, "CFB 128 cipher mode is not supported.");
						}
					}
					else if (status != 0)
					{
						throw new CryptoException(1001, "Failed to set cipher mode. Error code: " + status);
					}
				}
				else
				{
					this._blockSize = AesBlockSize;
				}

				// Frees any key left from an earlier call before allocating a new key object, so
				// repeated initialization does not keep the old key memory.
				ReleaseKeys();
				// The property comes back as bytes; its first four are read as the key object
				// length.
				byte[] dwKeyObjectLength = NativeMethods._6o(_algHandle, NativeMethods._1RC);
				int keyObjectLen = BitConverter.ToInt32(dwKeyObjectLength, 0);
				_keyObject = Marshal.AllocHGlobal(keyObjectLen);

				// Blob layout: header _2yC, a 4-byte field whose first byte is 1, the 4-byte key
				// length, then the key. A 32-byte key gives a buffer of _2yC.Length + 40 bytes.
				byte[] aesKeyBuffer = new byte[(NativeMethods._2yC).Length + 4 + 4 + key.Length];
				int bufIdx = 0;

				DictionaryHelper._b0B(NativeMethods._2yC, 0, aesKeyBuffer, bufIdx, NativeMethods._2yC.Length);
				bufIdx += NativeMethods._2yC.Length;

				aesKeyBuffer[bufIdx] = 1;
				// Skips the whole 4-byte field; its other three bytes stay zero from the array
				// allocation.
				bufIdx += 4;

				byte[] keyLength = BitConverter.GetBytes(key.Length);
				DictionaryHelper._b0B(keyLength, 0, aesKeyBuffer, bufIdx, 4);
				bufIdx += 4;

				// add the actual key immediately after the header and length of the key:
				DictionaryHelper._b0B(key, 0, aesKeyBuffer, bufIdx, key.Length);

				// The import writes the key into _keyObject, so that memory must outlive
				// _keyHandle; ReleaseKeys frees it after the handle.
				status = (int)NativeMethods._lxc(_algHandle, IntPtr.Zero, NativeMethods._9cC, out _keyHandle, _keyObject, keyObjectLen, aesKeyBuffer, aesKeyBuffer.Length, 0);
				if (status != 0)
				{
					throw new CryptoException(1004, "Cannot import key. Error code: " + status);
				}
			}
		}

		/// <summary>
		/// Overload that uses the default 512-byte data unit.
		/// </summary>
		public void InitializeXts(byte[] key)
		{
			InitializeXts(key, AesCngTransform.XtsBlockSize);
		}

		/// <summary>
		/// Imports an XTS key. With native support, the whole key goes to _YBB and the data unit
		/// length is set on the key through _5OB. Otherwise key is split in half, e.g. 64 bytes
		/// into two 32-byte keys. The first half processes data and the second encrypts tweaks,
		/// each imported with its own key object on an "AES" provider set up like the ECB branch of
		/// Initialize.
		/// </summary>
		public void InitializeXts(byte[] key, int blockLength)
		{
			ReleaseKeys();

			// Setting the mode here means a direct call to InitializeXts still sends Encrypt and
			// Decrypt to ProcessXts.
			_mode = XtsMode;
			this._messageBlockLength = blockLength;
			if (_xtsSupported)
			{
				int status = NativeMethods._6jB(out _algHandle, "XTS-AES", null, 0);
				if (status != 0)
				{
					throw new CryptoException(1003, "Cannot open XTS-AES algorithm provider.");
				}

				status = NativeMethods._YBB(_algHandle, out _keyHandle, null, 0, key, key.Length, 0);
				if (status != 0)
				{
					throw new CryptoException(1004, "Failed to generate symmetric key.");
				}
				byte[] blockLengthByte = BitConverter.GetBytes(blockLength);
				status = NativeMethods._whC(_keyHandle, NativeMethods._5OB, blockLengthByte, blockLengthByte.Length, 0);
				if (status != 0)
				{
					throw new CryptoException(1005, "Failed to set MessageBlockLength property.");
				}
			}
			else
			{
				byte[] dataKey = ByteUtil._f4(key, 0, key.Length / 2);
				byte[] tweakKey = ByteUtil._f4(key, key.Length / 2, key.Length / 2);

				int status = NativeMethods._6jB(out _algHandle, "AES", null, 0);
				if (status != 0)
				{
					throw new CryptoException(1003, "Cannot open AES algorithm provider.");
				}

				byte[] cipherMode = System.Text.Encoding.Unicode.GetBytes(NativeMethods._9UA);
				NativeMethods._Oic(_algHandle, NativeMethods._23c, cipherMode);

				byte[] dwKeyObjectLength = NativeMethods._6o(_algHandle, NativeMethods._1RC);
				int keyObjectLen = BitConverter.ToInt32(dwKeyObjectLength, 0);
				_keyObject = Marshal.AllocHGlobal(keyObjectLen);
                
				// Same order as the blob built in Initialize: header _2yC, the 1,0,0,0 field, the
				// key length, then the key bytes.
				var keyBuffer = new ByteBuffer();
				keyBuffer._WKA(NativeMethods._2yC);
				keyBuffer._WKA(new byte[] { 1, 0, 0, 0 });
				keyBuffer._uwd(BitConverter.GetBytes(dataKey.Length), 0, 4);
				keyBuffer._uwd(dataKey, 0, dataKey.Length);

				status = (int)NativeMethods._lxc(_algHandle, IntPtr.Zero, NativeMethods._9cC, out _keyHandle, _keyObject, keyObjectLen, keyBuffer._UbC(), keyBuffer._y3(), 0);
				if (status != 0)
				{
					throw new CryptoException(1004, "Cannot import key. Error code: " + status);
				}

				var tweakKeyBuffer = new ByteBuffer();
				tweakKeyBuffer._WKA(NativeMethods._2yC);
				tweakKeyBuffer._WKA(new byte[] { 1, 0, 0, 0 });
                tweakKeyBuffer._uwd(BitConverter.GetBytes(tweakKey.Length), 0, 4);
				tweakKeyBuffer._uwd(tweakKey, 0, tweakKey.Length);

				// The tweak key gets its own key object of the same size, so both keys exist at
				// once; ReleaseKeys frees both.
				_tweakKeyObject = Marshal.AllocHGlobal(keyObjectLen);
				status = (int)NativeMethods._lxc(_algHandle, IntPtr.Zero, NativeMethods._9cC, out _tweakKeyHandle, _tweakKeyObject, keyObjectLen, tweakKeyBuffer._UbC(), tweakKeyBuffer._y3(), 0);
				if (status != 0)
				{
					throw new CryptoException(1004, "Cannot import key. Error code: " + status);
				}
			}
		}

		public CipherMode GetMode()
		{
			return _mode;
		}

		public PaddingMode GetPadding()
		{
			return _padding;
		}

		public int GetBlockSize()
		{
			return _blockSize;
		}

		/// <summary>
		/// Encrypts count bytes into output and returns the number of bytes written; XTS goes to
		/// ProcessXts at _dataUnit. Non-final calls must be whole 16-byte blocks. On the final call
		/// the leftover is padded into one more block or, in counter mode without padding, XORed
		/// with a partial keystream. Whole blocks come first, and both offsets advance so that the
		/// leftover starts where the blocks ended.
		/// </summary>
		public int Encrypt(byte[] input, int inputOffset, int count, byte[] output, int outputOffset, bool isFinalBlock)
		{
			if (_mode == XtsMode)
			{
				return ProcessXts(input, inputOffset, count, output, outputOffset, _dataUnit, true, isFinalBlock);
			}

			int status = 0;
			bool isCtr = _mode == CtrMode;

			int blockLeftover;
			// CFB with 8-bit feedback and no padding works byte by byte, so any length is
			// accepted.
			if (_padding == PaddingMode.None && _blockSize == 1)
			{
				blockLeftover = 0;//Don't handle stream cipher
			}
			else
			{
				blockLeftover = count % AesBlockSize;
			}

			if (isFinalBlock)
			{
				if (blockLeftover > 0 && _padding == PaddingMode.None && !isCtr)
				{
					throw new CryptoException(1002, "Length is not a multiple of InputBlockSize and Padding is set to None.");
				}
				else if (_padding != PaddingMode.None && output.Length - outputOffset < (count + _blockSize - blockLeftover))//no padding then don't check space
				{
					throw new CryptoException(1005, "The output buffer is too small.");
				}
			}
            else
            {
				if (blockLeftover > 0)
				{
					throw new CryptoException(1005, "Length must be a multiple of InputBlockSize.");
				}
			}

			int bytesToWrite;
			int totalWritten = 0;
			int totalDsLength = count - blockLeftover;
			byte[] inputBuffer = input;
			byte[] outputBuffer = output;
			while (totalDsLength > totalWritten)
			{
				totalDsLength = count - blockLeftover - totalWritten;
				if (isCtr)
				{
					bytesToWrite = ProcessCtr(input, inputOffset, totalDsLength, output, outputOffset);
				}
				else
				{
					// The native call takes whole arrays, so a non-zero offset means copying the
					// input into a temporary array and copying the results back to output at
					// outputOffset.
					if (inputOffset > 0)
					{
						inputBuffer = new byte[totalDsLength];
						Array.Copy(input, inputOffset, inputBuffer, 0, inputBuffer.Length);
					}
					if (outputOffset > 0)
					{
						outputBuffer = new byte[totalDsLength];
					}
					// _iv and _ivLength are passed on each call; in ECB they are null and 0.
					status = NativeMethods._Dib(_keyHandle, inputBuffer, totalDsLength, IntPtr.Zero, _iv, this._ivLength,
						outputBuffer, outputBuffer.Length, out bytesToWrite, 0);
					if (status != 0)
					{
						throw new CryptoException(1005, "Encrypt Error: " + status);
					}
					if (outputOffset > 0)
					{
						Array.Copy(outputBuffer, 0, output, outputOffset, bytesToWrite);
					}
				}
				totalWritten += bytesToWrite;
				inputOffset += bytesToWrite;
				outputOffset += bytesToWrite;
			}

			// Counter mode without padding encrypts the trailing partial block as it is, so the
			// ciphertext is exactly as long as the plaintext.
			if (isFinalBlock && isCtr && _padding == PaddingMode.None && blockLeftover > 0)
			{
				totalWritten += ProcessCtr(input, inputOffset, blockLeftover, output, outputOffset);
			}

			// Zeros padding adds nothing when the data already ends on a block boundary. Every
			// other padding mode emits one final block, even when blockLeftover is 0.
			if (isFinalBlock && _padding != PaddingMode.None && !(_padding == PaddingMode.Zeros && blockLeftover == 0))//no padding then don't finalize block
			{
				// The leftover bytes go into a zeroed 16-byte block. DesSymmetricProvider._l1b
				// then receives the block, the leftover count, the room left and the padding mode,
				// and the block is encrypted in place.
				inputBuffer = new byte[AesBlockSize];
				Array.Copy(input, inputOffset, inputBuffer, 0, blockLeftover);
				DesSymmetricProvider._l1b(inputBuffer, blockLeftover, AesBlockSize - blockLeftover, _padding);
                
				if (isCtr)
				{
					bytesToWrite = ProcessCtr(inputBuffer, 0, inputBuffer.Length, inputBuffer, 0);
				}
				else
				{
					status = NativeMethods._Dib(_keyHandle, inputBuffer, inputBuffer.Length, IntPtr.Zero, _iv, this._ivLength,
					inputBuffer, inputBuffer.Length, out bytesToWrite, 0);
					if (status != 0)
					{
						throw new CryptoException(1005, "Encrypt Error: " + status);
					}
				}
				
				Array.Copy(inputBuffer, 0, output, outputOffset, bytesToWrite);
				totalWritten += bytesToWrite;
			}
			return totalWritten;
		}

		/// <summary>
		/// Decrypts count bytes and returns the plaintext length. Input must be a multiple of
		/// _blockSize, except on the final call in counter mode. Unlike Encrypt, outputOffset stays
		/// fixed and each write lands at outputOffset + totalWritten.
		/// </summary>
		public int Decrypt(byte[] input, int inputOffset, int count, byte[] output
			, int outputOffset, bool isFinalBlock)
		{
			if (_mode == XtsMode)
			{
				return ProcessXts(input, inputOffset, count, output, outputOffset, _dataUnit, false, isFinalBlock);
			}

			// Empty input returns 0 before any length or buffer checks.
			if (count == 0) return 0;

			int status = 0;
			bool isCtr = _mode == CtrMode;

			// The final call needs at least one block of room after outputOffset, whatever count
			// is.
			if (isFinalBlock && output.Length - outputOffset < this._blockSize)
			{
				throw new CryptoException(1005, "The output buffer is too small.");
			}
			if (count % this._blockSize > 0 && !(isCtr && isFinalBlock))
			{
				throw new CryptoException(1005, "Length must be a multiple of InputBlockSize.");
			}

			int totalWritten = 0;
			int bytesWritten = 0;
			int totalDsLength = count;
			byte[] inputBuffer = input;
			byte[] outputBuffer = output;
			while (totalDsLength > totalWritten)
			{
				totalDsLength = count - totalWritten;
				if (isCtr)
				{
					bytesWritten = ProcessCtr(input, inputOffset, totalDsLength, output, outputOffset + totalWritten);
				}
				else
				{
					if (inputOffset > 0)
					{
						inputBuffer = new byte[totalDsLength];
						Array.Copy(input, inputOffset, inputBuffer, 0, inputBuffer.Length);
					}
					if (outputOffset > 0)
					{
						outputBuffer = new byte[totalDsLength];
					}
					status = NativeMethods._zt(_keyHandle, inputBuffer, totalDsLength, IntPtr.Zero, _iv, this._ivLength,
						outputBuffer, outputBuffer.Length, out bytesWritten, 0);
					if (status != 0)
					{
						throw new CryptoException(1005, "Decrypt Error: " + status);
					}
					if (outputOffset > 0)
					{
						Array.Copy(outputBuffer, 0, output, outputOffset + totalWritten, bytesWritten);
					}
				}
				totalWritten += bytesWritten;
				inputOffset += bytesWritten;
			}

			// DesSymmetricProvider._JWB receives the decrypted bytes and the padding mode. Its
			// result is copied back to outputOffset, and its length becomes the return value.
			if (isFinalBlock && _padding != PaddingMode.None)//no padding then don't finalize block
			{
				outputBuffer = DesSymmetricProvider._JWB(output, outputOffset, totalWritten, _padding);
				Array.Copy(outputBuffer, 0, output, outputOffset, outputBuffer.Length);	// No offset for final dest buffer.
				totalWritten = outputBuffer.Length;
			}

			return totalWritten;
		}

		/// <summary>
		/// Copies _iv into one 16-byte slot of _counter per block, stepping _iv after each, runs
		/// all slots through the key in one call with no IV, and XORs the result into output. For
		/// length 20 there are 2 blocks and 32 keystream bytes, of which 20 are used. _iv advances
		/// by blockCount per call, so the next call continues the counter and any unused keystream
		/// bytes are dropped.
		/// </summary>
		private int ProcessCtr(byte[] input, int inputOffset, int length, byte[] output, int outputOffset)
		{
			int processed = 0;
			int count = length;
			long blockCount = (length + _ivLength - 1) / _ivLength;
			int counterLength = (Int32)(blockCount * _ivLength);

			if (_counter.Length < counterLength)
			{
				_counter = new byte[counterLength];
			}
			
			for (int i = 0; i < blockCount; i++)
			{
				Array.Copy(_iv, 0, _counter, i * _ivLength, _ivLength);
				IncrementCounter(_iv, 1);
			}
			// Processed in place, so the first counterLength bytes of _counter become the
			// keystream.
			int status = NativeMethods._Dib(_keyHandle, _counter, counterLength, IntPtr.Zero, null, 0,
				_counter, counterLength, out processed, 0);
			if (status != 0)
			{
				throw new CryptoException(1005, "ProcessCTR Error: " + status);
			}

			// Limit the result to the input length.
			// The extra bytes come from the fact that length
			// is not necessarily a multiple of _ivLength.
			if (processed > count)
			{
				processed = count;
			}

			for (int i = 0; i < processed; i++)
			{
				output[i + outputOffset] = (byte)(input[i + inputOffset] ^ _counter[i]);
			}

			return processed;
		}

		/// <summary>
		/// Adds increment to counter as a big-endian number, carrying from the last byte toward the
		/// first; a carry out of byte 0 is dropped, so the counter wraps.
		/// </summary>
		private void IncrementCounter(byte[] counter, int increment)
		{
			// Trailing 0xFF bytes become 0 until one byte can be raised, e.g. 00 FF FF becomes 01
			// 00 00.
			if (increment == 1)
			{
				for (int i = counter.Length - 1; i >= 0; i--)
				{
					if ((counter[i] & 0xFF) == 0xFF)
					{
						counter[i] = 0;
					}
					else
					{
						counter[i] = (byte)(counter[i] + 1);
						break;
					}
				}
			}
			else
			{
				// Takes one byte of increment per position and folds any carry back into
				// increment. Example: 0x00FF + 0x0102 gives low byte 0x01 with a carry, then 0x00
				// + 0x01 + 1 = 0x02, so the result is 0x0201.
				for (int i = counter.Length - 1; i >= 0; i--)
				{
					int j = increment & 0xFF;
					increment >>= 8;
					int x = counter[i];
					if (x + j > 0xFF)
					{
						counter[i] = (byte)((x + j) & 0xFF);
						increment++;
					}
					else
					{
						counter[i] = (byte)(counter[i] + j);
						if (increment == 0)
							break;
					}
				}
			}
		}

		/// <summary>
		/// Sets the data unit number that the next XTS Encrypt or Decrypt uses as its tweak.
		/// </summary>
		public void SetDataUnit(long dataUnit)
		{
			this._dataUnit = dataUnit;
		}

		/// <summary>
		/// Stores the data unit length used by the manual tweak schedule. With native XTS it also
		/// sets the length on the key, so it must be called after InitializeXts has created
		/// _keyHandle.
		/// </summary>
		public void SetMessageBlockLength(int messageBlockLength)
		{
			this._messageBlockLength = messageBlockLength;
			if (_xtsSupported)
			{
				byte[] blockLength = BitConverter.GetBytes(messageBlockLength);
				int status = NativeMethods._whC(_keyHandle, NativeMethods._5OB, blockLength, blockLength.Length, 0);
				if (status != 0)
				{
					throw new CryptoException(1005, "Failed to set MessageBlockLength property.");
				}
			}
		}

		/// <summary>
		/// Processes count bytes of XTS data starting at data unit position, returns the bytes
		/// produced and adds the whole message blocks done to _dataUnit. Input shorter than 16
		/// bytes throws, and a partial block is allowed only when isFinalBlock is true.
		/// </summary>
		public int ProcessXts(byte[] input, int inputOffset, int count,
			byte[] output, int outputOffset, long position, bool encrypt, bool isFinalBlock)
		{
			if (count == 0) return 0;
			if (count < AesBlockSize)
			{
				throw new CryptoException(1005, "Invalid Input.");
			}

			int status = 0;
			byte[] inputBuffer = input;
			byte[] outputBuffer = output;

			// Use temporary buffer for input.
			if (inputOffset > 0)
			{
				inputBuffer = new byte[count];
				Array.Copy(input, inputOffset, inputBuffer, 0, inputBuffer.Length);
			}

			if (outputOffset > 0)
			{
				outputBuffer = new byte[count];
			}

			int bytesToWrite;
			if (_xtsSupported)
			{
				// The native path passes position's BitConverter bytes as the tweak and lets the
				// provider handle every block.
				byte[] tweak = BitConverter.GetBytes(position);
				if (encrypt)
				{
					status = NativeMethods._Dib(_keyHandle, inputBuffer, count, IntPtr.Zero,
					tweak, tweak.Length, outputBuffer, count, out bytesToWrite, 0);
				}
                else
                {
					status = NativeMethods._zt(_keyHandle, inputBuffer, count, IntPtr.Zero,
					tweak, tweak.Length, outputBuffer, count, out bytesToWrite, 0);
				}
				
				if (status != 0)
				{
					throw new CryptoException(1005, "Encrypt Error: " + status);
				}
				if (outputOffset > 0)
				{
					Array.Copy(outputBuffer, 0, output, outputOffset, count);
				}
				// E.g. 1024 bytes with 512-byte units moves _dataUnit forward by 2.
				_dataUnit += bytesToWrite / this._messageBlockLength;
				return bytesToWrite;
			}

			// No native XTS-AES provider, do the encryption manually.
			long tmpPos = position;
			int encryptedLength = 0;
			int xtsEncryptedLength = 0;
			int xtsInputBlocks = count / AesBlockSize;
			int xtsRemainder = count % AesBlockSize;
			if (xtsRemainder > 0 && !isFinalBlock)
			{
				throw new CryptoException(1005, "Length is not a multiple of InputBlockSize.");
			}
			// With a remainder, the last whole block is held back for ciphertext stealing: count
			// 40 gives 2 input blocks and 8 bytes left over, and only 1 block is processed in the
			// main pass.
			int fullBlocks = (xtsRemainder == 0) ? xtsInputBlocks : (xtsInputBlocks - 1);
			byte[] nextTweak = new byte[AesBlockSize];
			// One tweak per block, counting a partial block as whole; count 40 gives 48 bytes.
			byte[] tweaks = new byte[(count + AesBlockSize - 1) / AesBlockSize * AesBlockSize];
			int xtsIdx = 0;
			// Runs at least once, so a tweak exists even when there is no full block. A new tweak
			// starts every _messageBlockLength / 16 blocks (every 32 blocks for 512-byte units),
			// built from tmpPos and encrypted under the tweak key; between these, MultiplyTweak
			// steps it once per block.
			for (; xtsIdx < xtsInputBlocks || xtsIdx == 0; xtsIdx++)
			{
				if ((xtsIdx % (this._messageBlockLength / AesBlockSize)) == 0)
				{
					Array.Clear(nextTweak, 0, AesBlockSize);
					ByteUtil._8ld(tmpPos++, nextTweak, 0, sizeof(long));
					// Encrypt the tweak using K2.
					status = NativeMethods._Dib(_tweakKeyHandle, nextTweak, nextTweak.Length, IntPtr.Zero,
						null, 0,
						nextTweak, nextTweak.Length, out xtsEncryptedLength, 0);
					if (status != 0)
					{
						throw new CryptoException(1005, "Encrypt Error: " + status);
					}
				}

				// Keep the encrypted tweak for next step.
				Array.Copy(nextTweak, 0, tweaks, xtsIdx * AesBlockSize, AesBlockSize);
				MultiplyTweak(nextTweak);
			}
			if (xtsRemainder > 0)
			{
				// After the loop, nextTweak is the tweak for the block after the last whole input
				// block, kept for the stealing step.
				Array.Copy(nextTweak, 0, tweaks, xtsIdx * AesBlockSize, AesBlockSize);
			}
			xtsIdx = 0;
			for (; xtsIdx < fullBlocks; xtsIdx++)
			{
				int offset = xtsIdx * AesBlockSize;
				// Each block is XORed with its tweak before and after one shared native call over
				// all full blocks.
				outputBuffer[offset] = (byte)(inputBuffer[offset] ^ tweaks[offset]);
				outputBuffer[1 + offset] = (byte)(inputBuffer[1 + offset] ^ tweaks[1 + offset]);
				outputBuffer[2 + offset] = (byte)(inputBuffer[2 + offset] ^ tweaks[2 + offset]);
				outputBuffer[3 + offset] = (byte)(inputBuffer[3 + offset] ^ tweaks[3 + offset]);
				outputBuffer[4 + offset] = (byte)(inputBuffer[4 + offset] ^ tweaks[4 + offset]);
				outputBuffer[5 + offset] = (byte)(inputBuffer[5 + offset] ^ tweaks[5 + offset]);
				outputBuffer[6 + offset] = (byte)(inputBuffer[6 + offset] ^ tweaks[6 + offset]);
				outputBuffer[7 + offset] = (byte)(inputBuffer[7 + offset] ^ tweaks[7 + offset]);
				outputBuffer[8 + offset] = (byte)(inputBuffer[8 + offset] ^ tweaks[8 + offset]);
				outputBuffer[9 + offset] = (byte)(inputBuffer[9 + offset] ^ tweaks[9 + offset]);
				outputBuffer[10 + offset] = (byte)(inputBuffer[10 + offset] ^ tweaks[10 + offset]);
				outputBuffer[11 + offset] = (byte)(inputBuffer[11 + offset] ^ tweaks[11 + offset]);
				outputBuffer[12 + offset] = (byte)(inputBuffer[12 + offset] ^ tweaks[12 + offset]);
				outputBuffer[13 + offset] = (byte)(inputBuffer[13 + offset] ^ tweaks[13 + offset]);
				outputBuffer[14 + offset] = (byte)(inputBuffer[14 + offset] ^ tweaks[14 + offset]);
				outputBuffer[15 + offset] = (byte)(inputBuffer[15 + offset] ^ tweaks[15 + offset]);
			}

			if (encrypt)
			{
				status = NativeMethods._Dib(_keyHandle, outputBuffer, fullBlocks * AesBlockSize, IntPtr.Zero, null, 0,
					outputBuffer, fullBlocks * AesBlockSize, out xtsEncryptedLength, 0);
			}
            else
            {
				status = NativeMethods._zt(_keyHandle, outputBuffer, fullBlocks * AesBlockSize, IntPtr.Zero, null, 0,
					outputBuffer, fullBlocks * AesBlockSize, out xtsEncryptedLength, 0);
			}
            
			if (status != 0)
			{
				throw new CryptoException(1005, "Encrypt Error: " + status);
			}
			encryptedLength += xtsEncryptedLength;
			xtsIdx = 0;
			for (; xtsIdx < fullBlocks; xtsIdx++)
			{
				int offset = xtsIdx * AesBlockSize;
				outputBuffer[offset] ^= tweaks[offset];
				outputBuffer[1 + offset] ^= tweaks[1 + offset];
				outputBuffer[2 + offset] ^= tweaks[2 + offset];
				outputBuffer[3 + offset] ^= tweaks[3 + offset];
				outputBuffer[4 + offset] ^= tweaks[4 + offset];
				outputBuffer[5 + offset] ^= tweaks[5 + offset];
				outputBuffer[6 + offset] ^= tweaks[6 + offset];
				outputBuffer[7 + offset] ^= tweaks[7 + offset];
				outputBuffer[8 + offset] ^= tweaks[8 + offset];
				outputBuffer[9 + offset] ^= tweaks[9 + offset];
				outputBuffer[10 + offset] ^= tweaks[10 + offset];
				outputBuffer[11 + offset] ^= tweaks[11 + offset];
				outputBuffer[12 + offset] ^= tweaks[12 + offset];
				outputBuffer[13 + offset] ^= tweaks[13 + offset];
				outputBuffer[14 + offset] ^= tweaks[14 + offset];
				outputBuffer[15 + offset] ^= tweaks[15 + offset];
			}
			if (xtsRemainder != 0)
			{
				byte[] remainderBlock = new byte[AesBlockSize];

				int offset, remainderOffset;
				// Encryption handles the last full block with the earlier tweak and the stolen
				// block with the later one. Decryption swaps them, because on the encrypt side the
				// block now last was produced with the later tweak.
				if (encrypt)
				{
					offset = fullBlocks * AesBlockSize;
					remainderOffset = (fullBlocks + 1) * AesBlockSize;
				}
                else
                {
					remainderOffset= fullBlocks * AesBlockSize;
					offset = (fullBlocks + 1) * AesBlockSize;
				}

				int xtsOut;
				for (xtsOut = 0; xtsOut < AesBlockSize; xtsOut++)
				{
					outputBuffer[xtsOut + fullBlocks * AesBlockSize] =
						(byte)(inputBuffer[xtsOut + fullBlocks * AesBlockSize]
						^ tweaks[xtsOut + offset]);
				}

				Array.Copy(outputBuffer,
					fullBlocks * AesBlockSize,
					remainderBlock,
					0,
					AesBlockSize);

				if (encrypt)
				{
					status = NativeMethods._Dib(_keyHandle, remainderBlock, AesBlockSize, IntPtr.Zero, null, 0,
					remainderBlock, remainderBlock.Length, out xtsEncryptedLength, 0);
				}
                else
                {
					status = NativeMethods._zt(_keyHandle, remainderBlock, AesBlockSize, IntPtr.Zero, null, 0,
								remainderBlock, remainderBlock.Length, out xtsEncryptedLength, 0);
				}

				if (status != 0)
				{
					throw new CryptoException(1005, "Encrypt Error: " + status);
				}

				encryptedLength += xtsEncryptedLength;

				for (xtsOut = 0; xtsOut < AesBlockSize; xtsOut++)
				{
					outputBuffer[xtsOut + (fullBlocks * AesBlockSize)] =
						(byte)(remainderBlock[xtsOut]
						^ tweaks[xtsOut + offset]);
				}

				// Ciphertext stealing: the partial block takes the head of the last full block,
				// the rest of that block is processed again with the next tweak.
				byte[] stealBlock = remainderBlock;

				// The partial tail of output takes the head of the block just processed, and
				// stealBlock takes the input tail followed by the rest of that block.
				for (xtsOut = 0; xtsOut < xtsRemainder; xtsOut++)
				{
					stealBlock[xtsOut] = inputBuffer[xtsOut + (fullBlocks + 1) * AesBlockSize];
					outputBuffer[xtsOut + (fullBlocks + 1) * AesBlockSize] = outputBuffer[xtsOut + fullBlocks * AesBlockSize];
				}
				for (xtsOut = xtsRemainder; xtsOut < AesBlockSize; xtsOut++)
				{
					stealBlock[xtsOut] = outputBuffer[xtsOut + fullBlocks * AesBlockSize];
				}

				for (xtsOut = 0; xtsOut < AesBlockSize; xtsOut++)
				{
					stealBlock[xtsOut] ^= tweaks[xtsOut + remainderOffset];
				}

				if (encrypt)
				{
					status = NativeMethods._Dib(_keyHandle, stealBlock, AesBlockSize,
						IntPtr.Zero, null, 0, stealBlock, stealBlock.Length, out xtsEncryptedLength, 0);
				}
                else
                {
					status = NativeMethods._zt(_keyHandle, stealBlock, AesBlockSize,
					IntPtr.Zero, null, 0, stealBlock, stealBlock.Length, out xtsEncryptedLength, 0);
				}

				if (status != 0)
				{
					throw new CryptoException(1005, "Encrypt Error: " + status);
				}

				// Only the partial bytes are added here, since the block before was already
				// counted.
				encryptedLength += xtsRemainder;

				for (xtsOut = 0; xtsOut < AesBlockSize; xtsOut++)
				{
					outputBuffer[xtsOut + (fullBlocks * AesBlockSize)] =
						(byte)(stealBlock[xtsOut] ^ tweaks[xtsOut + remainderOffset]);
				}
			}

			_dataUnit+= encryptedLength / this._messageBlockLength;
            // Output was built in the temporary buffer from index 0, so it is copied to
            // outputOffset only when a temporary buffer was used.
            if (outputOffset > 0)
            {
				Array.Copy(outputBuffer, 0, output, outputOffset, count);
			}
			return encryptedLength;
		}

		// Encrypts whole data units in place.
		public void EncryptDataUnits(byte[] data, long position)
		{
			// position is a byte offset; it and data.Length must both be multiples of 512. The
			// first tweak is data unit position / 512, so 1024 bytes at position 512 use units 1
			// and 2.
			if (position % AesCngTransform.XtsBlockSize != 0)
				throw new CryptoException(1005, "Position should be positive multiple of MessageBlockLength");
			if (data.Length % AesCngTransform.XtsBlockSize != 0)
				throw new CryptoException(1005, "The length of the data should be positive multiple of MessageBlockLength");

			int encryptedLength = 0;
			// Native XTS handles the whole array in one call, with the unit number's BitConverter
			// bytes as the tweak.
			if (_xtsSupported)
			{
				byte[] tweak = BitConverter.GetBytes(position / XtsBlockSize);
				int status = NativeMethods._Dib(_keyHandle, data, data.Length, IntPtr.Zero,
					tweak, tweak.Length, data, data.Length, out encryptedLength, 0);
				if (status != 0)
				{
					throw new CryptoException(1005, "Encrypt Error: " + status);
				}
			}
            else
            {
				// No native XTS-AES provider, do the encryption manually.
				long dataUnit = position / XtsBlockSize;
				int status = 0;
				int xtsInputBlocks = data.Length / AesBlockSize;
				int xtsRemainder = data.Length % AesBlockSize;

				int fullBlocks;
				if (xtsRemainder == 0)
				{
					fullBlocks = xtsInputBlocks;
				}
				else
				{
					fullBlocks = xtsInputBlocks - 1;
				}

				byte[] tweak = null;
				byte[] tweaks = new byte[data.Length];

				int xtsIdx = 0;
				// A new tweak is made every 32 AES blocks, since 32 × 16 = 512 bytes is one data
				// unit. MultiplyTweak steps it after each block.
				for (; xtsIdx < fullBlocks || xtsIdx == 0; xtsIdx++)
				{
					if ((xtsIdx % 32) == 0)
					{
						tweak = new byte[AesBlockSize];
						byte[] plainTweak = new byte[AesBlockSize];
						// ByteUtil._03 gives the unit number as 8 bytes, placed at the start of a
						// zeroed 16-byte block before it is encrypted under the tweak key.
						byte[] tweakArray = ByteUtil._03(dataUnit++, sizeof(Int64));

						Array.Copy(tweakArray, 0, plainTweak, 0, tweakArray.Length);

						status = NativeMethods._Dib(_tweakKeyHandle, plainTweak, plainTweak.Length, IntPtr.Zero,
						null, 0,
						tweak, tweak.Length, out encryptedLength, 0);
						if (status != 0)
						{
							throw new CryptoException(1005, "Encrypt Error: " + status);
						}

						if (xtsIdx == 0)
							for (int i = (int)(position % XtsBlockSize) / AesBlockSize; i > 0; i--) 
								MultiplyTweak(tweak);
					}
					// Keep the encrypted tweak for next step.
					Array.Copy(tweak, 0, tweaks, xtsIdx * AesBlockSize, AesBlockSize);
					MultiplyTweak(tweak);
				}
				for (int i = 0; i < fullBlocks; i++)
				{
					int offset = i * AesBlockSize;
					data[0 + offset] = (byte)(data[0 + offset] ^ tweaks[0 + offset]);
					data[1 + offset] = (byte)(data[1 + offset] ^ tweaks[1 + offset]);
					data[2 + offset] = (byte)(data[2 + offset] ^ tweaks[2 + offset]);
					data[3 + offset] = (byte)(data[3 + offset] ^ tweaks[3 + offset]);
					data[4 + offset] = (byte)(data[4 + offset] ^ tweaks[4 + offset]);
					data[5 + offset] = (byte)(data[5 + offset] ^ tweaks[5 + offset]);
					data[6 + offset] = (byte)(data[6 + offset] ^ tweaks[6 + offset]);
					data[7 + offset] = (byte)(data[7 + offset] ^ tweaks[7 + offset]);
					data[8 + offset] = (byte)(data[8 + offset] ^ tweaks[8 + offset]);
					data[9 + offset] = (byte)(data[9 + offset] ^ tweaks[9 + offset]);
					data[10 + offset] = (byte)(data[10 + offset] ^ tweaks[10 + offset]);
					data[11 + offset] = (byte)(data[11 + offset] ^ tweaks[11 + offset]);
					data[12 + offset] = (byte)(data[12 + offset] ^ tweaks[12 + offset]);
					data[13 + offset] = (byte)(data[13 + offset] ^ tweaks[13 + offset]);
					data[14 + offset] = (byte)(data[14 + offset] ^ tweaks[14 + offset]);
					data[15 + offset] = (byte)(data[15 + offset] ^ tweaks[15 + offset]);
				}

				// The full blocks are copied out as input, and the native call writes its result
				// back into data from index 0.
				byte[] fullBlockData = ByteUtil._f4(data, 0, fullBlocks * AesBlockSize);

				status = NativeMethods._Dib(_keyHandle, fullBlockData, fullBlockData.Length, IntPtr.Zero,
					null, 0,
					data, data.Length, out encryptedLength, 0);
				if (status != 0)
				{
					throw new CryptoException(1005, "Encrypt Error: " + status);
				}

				for (int i = 0; i < fullBlocks; i++)
				{
					int offset = i * AesBlockSize;
					data[0 + offset] = (byte)(data[0 + offset] ^ tweaks[0 + offset]);
					data[1 + offset] = (byte)(data[1 + offset] ^ tweaks[1 + offset]);
					data[2 + offset] = (byte)(data[2 + offset] ^ tweaks[2 + offset]);
					data[3 + offset] = (byte)(data[3 + offset] ^ tweaks[3 + offset]);
					data[4 + offset] = (byte)(data[4 + offset] ^ tweaks[4 + offset]);
					data[5 + offset] = (byte)(data[5 + offset] ^ tweaks[5 + offset]);
					data[6 + offset] = (byte)(data[6 + offset] ^ tweaks[6 + offset]);
					data[7 + offset] = (byte)(data[7 + offset] ^ tweaks[7 + offset]);
					data[8 + offset] = (byte)(data[8 + offset] ^ tweaks[8 + offset]);
					data[9 + offset] = (byte)(data[9 + offset] ^ tweaks[9 + offset]);
					data[10 + offset] = (byte)(data[10 + offset] ^ tweaks[10 + offset]);
					data[11 + offset] = (byte)(data[11 + offset] ^ tweaks[11 + offset]);
					data[12 + offset] = (byte)(data[12 + offset] ^ tweaks[12 + offset]);
					data[13 + offset] = (byte)(data[13 + offset] ^ tweaks[13 + offset]);
					data[14 + offset] = (byte)(data[14 + offset] ^ tweaks[14 + offset]);
					data[15 + offset] = (byte)(data[15 + offset] ^ tweaks[15 + offset]);
				}

				// The partial last block uses ciphertext stealing: the last full block is
				// processed with the current tweak, which is then stepped for the stolen block.
				if (xtsRemainder != 0)
				{
					byte[] block = new byte[AesBlockSize];
					int xtsOut;
					for (xtsOut = 0; xtsOut < AesBlockSize; xtsOut++)
					{
						data[xtsOut + fullBlocks * AesBlockSize] ^= tweak[xtsOut];
					}

					status = NativeMethods._Dib(_keyHandle, ByteUtil._f4(data, fullBlocks * AesBlockSize, AesBlockSize), AesBlockSize, IntPtr.Zero,
					null, 0,
					block, block.Length, out encryptedLength, 0);
					if (status != 0)
					{
						throw new CryptoException(1005, "Encrypt Error: " + status);
					}

					for (xtsOut = 0; xtsOut < AesBlockSize; xtsOut++)
					{
						data[xtsOut + fullBlocks * AesBlockSize] = (byte)(block[xtsOut] ^ tweak[xtsOut]);
					}

					MultiplyTweak(tweak);

					// Ciphertext stealing for the final partial block.
					byte[] stealBlock = new byte[AesBlockSize];

					for (int rIdx = 0; rIdx < xtsRemainder; rIdx++)
					{
						stealBlock[rIdx] = data[rIdx + (fullBlocks + 1) * AesBlockSize];
						data[rIdx + (fullBlocks + 1) * AesBlockSize] = data[rIdx + fullBlocks * AesBlockSize];
					}
					for (int rIdx = xtsRemainder; rIdx < AesBlockSize; rIdx++)
					{
						stealBlock[rIdx] = data[rIdx + fullBlocks * AesBlockSize];
					}

					for (int rIdx = 0; rIdx < AesBlockSize; rIdx++)
					{
						stealBlock[rIdx] ^= tweak[rIdx];
					}

					status = NativeMethods._Dib(_keyHandle, stealBlock, AesBlockSize,
						IntPtr.Zero, null, 0, block, block.Length, out encryptedLength, 0);
					if (status != 0)
					{
						throw new CryptoException(1005, "Encrypt Error: " + status);
					}

					for (int rIdx = 0; rIdx < AesBlockSize; rIdx++)
					{
						data[rIdx + (fullBlocks * AesBlockSize)] = (byte)(block[rIdx] ^ tweak[rIdx]);
					}
				}
			}
		}

		// Decrypts whole data units in place.
		public void DecryptDataUnits(byte[] data, long position)
		{
			// Same checks and tweak numbering as EncryptDataUnits, with native decryption in place
			// of encryption.
			if (position % AesCngTransform.XtsBlockSize != 0)
				throw new CryptoException(1005, "Position should be positive multiple of MessageBlockLength");
			if (data.Length % AesCngTransform.XtsBlockSize != 0)
				throw new CryptoException(1005, "The length of the data should be positive multiple of MessageBlockLength");

			int encryptedLength = 0;
			if (_xtsSupported)
			{
				byte[] tweak = BitConverter.GetBytes(position / XtsBlockSize);
				int status = NativeMethods._zt(_keyHandle, data, data.Length, IntPtr.Zero,
					tweak, tweak.Length, data, data.Length, out encryptedLength, 0);
				if (status != 0)
				{
					throw new CryptoException(1005, "Decrypt Error: " + status);
				}
			}
			else
			{
				// No native XTS-AES provider, do the decryption manually.
				long dataUnit = position / XtsBlockSize;
				int status = 0;
				int xtsInputBlocks = data.Length / AesBlockSize;
				int xtsRemainder = data.Length % AesBlockSize;

				int fullBlocks;
				if (xtsRemainder == 0)
				{
					fullBlocks = xtsInputBlocks;
				}
				else
				{
					fullBlocks = xtsInputBlocks - 1;
				}
				
				byte[] tweak = null;
				byte[] tweaks = new byte[data.Length];

				int xtsIdx = 0;
				for (; xtsIdx < fullBlocks || xtsIdx == 0; xtsIdx++)
				{
					if ((xtsIdx % 32) == 0)
					{
						tweak = new byte[AesBlockSize];
						byte[] plainTweak = new byte[AesBlockSize];
						byte[] tweakArray = ByteUtil._03(dataUnit++, sizeof(Int64));

						Array.Copy(tweakArray, 0, plainTweak, 0, tweakArray.Length);

						status = NativeMethods._Dib(_tweakKeyHandle, plainTweak, plainTweak.Length, IntPtr.Zero,
						null, 0,
						tweak, tweak.Length, out encryptedLength, 0);
						if (status != 0)
						{
							throw new CryptoException(1005, "Encrypt Error: " + status);
						}

						if (xtsIdx == 0)
							for (int i = (int)(position % XtsBlockSize) / AesBlockSize; i > 0; i--)
								MultiplyTweak(tweak);
					}
					// Keep the encrypted tweak for next step.
					Array.Copy(tweak, 0, tweaks, xtsIdx * AesBlockSize, AesBlockSize);
					MultiplyTweak(tweak);
				}
				for (int i = 0; i < fullBlocks; i++)
				{
					int offset = i * AesBlockSize;
					data[0 + offset] = (byte)(data[0 + offset] ^ tweaks[0 + offset]);
					data[1 + offset] = (byte)(data[1 + offset] ^ tweaks[1 + offset]);
					data[2 + offset] = (byte)(data[2 + offset] ^ tweaks[2 + offset]);
					data[3 + offset] = (byte)(data[3 + offset] ^ tweaks[3 + offset]);
					data[4 + offset] = (byte)(data[4 + offset] ^ tweaks[4 + offset]);
					data[5 + offset] = (byte)(data[5 + offset] ^ tweaks[5 + offset]);
					data[6 + offset] = (byte)(data[6 + offset] ^ tweaks[6 + offset]);
					data[7 + offset] = (byte)(data[7 + offset] ^ tweaks[7 + offset]);
					data[8 + offset] = (byte)(data[8 + offset] ^ tweaks[8 + offset]);
					data[9 + offset] = (byte)(data[9 + offset] ^ tweaks[9 + offset]);
					data[10 + offset] = (byte)(data[10 + offset] ^ tweaks[10 + offset]);
					data[11 + offset] = (byte)(data[11 + offset] ^ tweaks[11 + offset]);
					data[12 + offset] = (byte)(data[12 + offset] ^ tweaks[12 + offset]);
					data[13 + offset] = (byte)(data[13 + offset] ^ tweaks[13 + offset]);
					data[14 + offset] = (byte)(data[14 + offset] ^ tweaks[14 + offset]);
					data[15 + offset] = (byte)(data[15 + offset] ^ tweaks[15 + offset]);
				}

				byte[] fullBlockData = ByteUtil._f4(data, 0, fullBlocks * AesBlockSize);

				status = NativeMethods._zt(_keyHandle, fullBlockData, fullBlockData.Length, IntPtr.Zero,
					null, 0,
					data, data.Length, out encryptedLength, 0);
				if (status != 0)
				{
					throw new CryptoException(1005, "Encrypt Error: " + status);
				}

				for (int i = 0; i < fullBlocks; i++)
				{
					int offset = i * AesBlockSize;
					data[0 + offset] = (byte)(data[0 + offset] ^ tweaks[0 + offset]);
					data[1 + offset] = (byte)(data[1 + offset] ^ tweaks[1 + offset]);
					data[2 + offset] = (byte)(data[2 + offset] ^ tweaks[2 + offset]);
					data[3 + offset] = (byte)(data[3 + offset] ^ tweaks[3 + offset]);
					data[4 + offset] = (byte)(data[4 + offset] ^ tweaks[4 + offset]);
					data[5 + offset] = (byte)(data[5 + offset] ^ tweaks[5 + offset]);
					data[6 + offset] = (byte)(data[6 + offset] ^ tweaks[6 + offset]);
					data[7 + offset] = (byte)(data[7 + offset] ^ tweaks[7 + offset]);
					data[8 + offset] = (byte)(data[8 + offset] ^ tweaks[8 + offset]);
					data[9 + offset] = (byte)(data[9 + offset] ^ tweaks[9 + offset]);
					data[10 + offset] = (byte)(data[10 + offset] ^ tweaks[10 + offset]);
					data[11 + offset] = (byte)(data[11 + offset] ^ tweaks[11 + offset]);
					data[12 + offset] = (byte)(data[12 + offset] ^ tweaks[12 + offset]);
					data[13 + offset] = (byte)(data[13 + offset] ^ tweaks[13 + offset]);
					data[14 + offset] = (byte)(data[14 + offset] ^ tweaks[14 + offset]);
					data[15 + offset] = (byte)(data[15 + offset] ^ tweaks[15 + offset]);
				}

				if (xtsRemainder != 0)
				{
					byte[] block = new byte[AesBlockSize];
					// Decryption processes the last full block with the next tweak and the stolen
					// block with the current one, the reverse of the encrypt order.
					byte[] nextTweak = new byte[tweak.Length];
					Array.Copy(tweak, 0, nextTweak, 0, tweak.Length);
					MultiplyTweak(nextTweak);
					int xtsOut;
					for (xtsOut = 0; xtsOut < AesBlockSize; xtsOut++)
					{
						data[xtsOut + fullBlocks * AesBlockSize] ^= nextTweak[xtsOut];
					}

					status = NativeMethods._zt(_keyHandle, ByteUtil._f4(data, fullBlocks * AesBlockSize, AesBlockSize), AesBlockSize, IntPtr.Zero,
					null, 0,
					block, block.Length, out encryptedLength, 0);
					if (status != 0)
					{
						throw new CryptoException(1005, "Encrypt Error: " + status);
					}

					for (xtsOut = 0; xtsOut < AesBlockSize; xtsOut++)
					{
						data[xtsOut + fullBlocks * AesBlockSize] = (byte)(block[xtsOut] ^ nextTweak[xtsOut]);
					}

					// Ciphertext stealing for the final partial block.
					byte[] stealBlock = new byte[AesBlockSize];
					
					for (int rIdx = 0; rIdx < xtsRemainder; rIdx++)
					{
						stealBlock[rIdx] = data[rIdx + (fullBlocks + 1) * AesBlockSize];
						data[rIdx + (fullBlocks + 1) * AesBlockSize] = data[rIdx + fullBlocks * AesBlockSize];
					}
					for (int rIdx = xtsRemainder; rIdx < AesBlockSize; rIdx++)
					{
						stealBlock[rIdx] = data[rIdx + fullBlocks * AesBlockSize];
					}

					for (int rIdx = 0; rIdx < AesBlockSize; rIdx++)
					{
						stealBlock[rIdx] ^= tweak[rIdx];
					}

					status = NativeMethods._zt(_keyHandle, stealBlock, AesBlockSize,
						IntPtr.Zero, null, 0, block, block.Length, out encryptedLength, 0);
					if (status != 0)
					{
						throw new CryptoException(1005, "Encrypt Error: " + status);
					}

					for (int rIdx = 0; rIdx < AesBlockSize; rIdx++)
					{
						data[rIdx + (fullBlocks * AesBlockSize)] = (byte)(block[rIdx] ^ tweak[rIdx]);
					}
				}
			}
		}

		/// <summary>
		/// Passes the tweak to SystemCrypto.Mul2, which produces the tweak for the next block in
		/// place.
		/// </summary>
		private void MultiplyTweak(byte[] tweak)
		{
			SystemCrypto.Mul2(tweak);
		}

		/// <summary>
		/// Releases everything now and stops the finalizer from doing it again.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// disposing is not checked: everything released is unmanaged, so the finalizer and Dispose
		/// do the same work.
		/// </summary>
		private void Dispose(bool disposing)
		{
			ReleaseKeys();
			if (_algHandle != IntPtr.Zero)
			{
				NativeMethods._dXC(_algHandle, 0);
				_algHandle = IntPtr.Zero;
			}
		}

		/// <summary>
		/// Releases each key handle through _wqA before freeing the memory it was imported with.
		/// The fields are then zeroed, so repeated calls do nothing.
		/// </summary>
		private void ReleaseKeys()
		{
			if (_keyHandle != IntPtr.Zero)
			{
				NativeMethods._wqA(_keyHandle);
				_keyHandle = IntPtr.Zero;
			}
			if (_keyObject != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(_keyObject);
				_keyObject = IntPtr.Zero;
			}
			if (_tweakKeyHandle != IntPtr.Zero)
			{
				NativeMethods._wqA(_tweakKeyHandle);
				_tweakKeyHandle = IntPtr.Zero;
			}
			if (_tweakKeyObject != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(_tweakKeyObject);
				_tweakKeyObject = IntPtr.Zero;
			}
		}
	}
}
