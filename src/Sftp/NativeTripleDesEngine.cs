/*
 * Wraps a native cipher provider for triple DES with 8-byte blocks. InitializeKey opens the
 * provider, sets the chaining mode and the CFB feedback size, and imports the key; it must run
 * before EncryptBlocks or DecryptBlocks, which pass data through native calls that all share the
 * same _iv buffer. Padding for final blocks goes through DesSymmetricProvider helpers. Close, or
 * the finalizer, releases the key handle, its unmanaged memory and the provider handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using nsoftware.Sys.Internal.Public;

namespace Sftp
{
	class NativeTripleDesEngine
	{
		public const int BlockSize = 8;

		/// <summary>
		/// Native status compared against the result of setting the feedback size, to tell an
		/// unsupported size apart from other failures.
		/// </summary>
		private const int StatusNotSupported = -1073741637;

		private CipherMode _mode;
		private PaddingMode _padding;
		private byte[] _iv;
		private int _ivLength;
		/// <summary>
		/// Feedback size in bytes, not bits; it stays 8 (one block) in every mode except CFB.
		/// </summary>
		private int _feedbackSize = 8;
		private IntPtr _algorithmHandle = IntPtr.Zero;
		private IntPtr _keyHandle = IntPtr.Zero;
		private IntPtr _keyObject = IntPtr.Zero;
		
		~NativeTripleDesEngine()
		{
			FreeResources(false);
		}

		public void InitializeKey(byte[] key, byte[] initVector, bool encrypting, CipherMode mode, PaddingMode padding, int feedbackSize)
		{
		    int res = 0;

            _padding = padding;
            _mode = mode;
            
			// Two-key form: a 16-byte key becomes 24 bytes by appending its first 8 bytes again,
			// so bytes 16-23 equal bytes 0-7.
			if (key.Length == 16)
			{
				byte[] key24 = new byte[24];
				Array.Copy(key, 0, key24, 0, 16);
				Array.Copy(key, 0, key24, 16, 8);
				key = key24;
			}

			if (mode == CipherMode.ECB)
			{
				_iv = null;
				_ivLength = 0;
			}
			else
			{
				// Non-ECB modes use an 8-byte IV buffer. initVector may be shorter, leaving the
				// rest zero, but a longer one makes BlockCopy throw and a null one throws too.
				_iv = new byte[BlockSize];
				_ivLength = BlockSize;

				Buffer.BlockCopy(initVector, 0, _iv, 0, initVector.Length);
			}

			res = NativeMethods._6jB(out _algorithmHandle, "3DES", null, 0);

			if (res != 0)
			{
				throw new CryptoException(1003, "Cannot open 3DES algorithm provider.");
			}

			byte[] prop;
			if (mode == CipherMode.CBC)
			{
				prop = Encoding.Unicode.GetBytes(NativeMethods._sLc);
			}
			else if (mode == CipherMode.ECB)
			{
				prop = Encoding.Unicode.GetBytes(NativeMethods._9UA);
			}
			else if (mode == CipherMode.CFB)
			{
				prop = Encoding.Unicode.GetBytes(NativeMethods._9Tc);
			}
			else if (mode == (CipherMode)6)
			{
				prop = Encoding.Unicode.GetBytes(NativeMethods._9UA);
			}
			else
			{
				throw new CryptoException(1001, "Invalid cipher mode.");
			}

			NativeMethods._Oic(_algorithmHandle, NativeMethods._23c, prop);

			byte[] modeVal;
			if (mode == CipherMode.CFB)
			{
				// Converts bits to bytes: a feedback size of 64 gives 8, and 8 gives 1.
				_feedbackSize = feedbackSize / 8;
				modeVal = BitConverter.GetBytes(_feedbackSize);
				res = NativeMethods._unC(_algorithmHandle, NativeMethods._5OB, modeVal, 0);

				// An unsupported size is fatal only for an 8-byte feedback; any other unsupported
				// size is passed over and initialization continues.
				if (res == StatusNotSupported)
				{
					if (_feedbackSize == 8)
						throw new CryptoException(1001, "CFB 128 cipher mode is not supported.");
				}
				else if (res != 0)
				{
					throw new CryptoException(1001, "Failed to set cipher mode. Error code: " + res);
				}
			}
			else
			{
				_feedbackSize = 8;
			}

			// Frees any key from an earlier call before a new key object is allocated, so
			// reinitializing does not leak it.
			DestroyKey();

			// The provider reports how many bytes the key object needs; that unmanaged buffer is
			// kept until DestroyKey frees it after the key handle.
			byte[] bufferLength = NativeMethods._6o(_algorithmHandle, NativeMethods._1RC);
			int iBufferLength = BitConverter.ToInt32(bufferLength, 0);

			_keyObject = Marshal.AllocHGlobal(iBufferLength);

			// Blob layout: the _2yC header bytes, a 4-byte field whose first byte is 1, the key
			// length as 4 bytes in machine byte order, then the key itself. A 24-byte key gives
			// the header length plus 32 bytes.
			byte[] keyblob = new byte[NativeMethods._2yC.Length + 4 + 4 + key.Length];
			int keyblobOffset = 0;

			Buffer.BlockCopy(NativeMethods._2yC, 0, keyblob, keyblobOffset, NativeMethods._2yC.Length);
			keyblobOffset += NativeMethods._2yC.Length;

			keyblob[keyblobOffset] = 1;
			keyblobOffset += 4;

			byte[] bkeyLength = BitConverter.GetBytes(key.Length);

			Buffer.BlockCopy(bkeyLength, 0, keyblob, keyblobOffset, 4);
			keyblobOffset += 4;

			Buffer.BlockCopy(key, 0, keyblob, keyblobOffset, key.Length);

			res = (int)NativeMethods._lxc(_algorithmHandle, IntPtr.Zero, NativeMethods._9cC, out _keyHandle, _keyObject, iBufferLength, keyblob, keyblob.Length, 0u);

			if (res != 0)
			{
				throw new CryptoException(1004, "Cannot import key. Error code: " + res);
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

		public int GetFeedbackSize()
		{
			return _feedbackSize;
		}

		public int EncryptBlocks(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset, bool final)
		{
		    int res = 0;
			int rem;

			// With no padding and a 1-byte feedback, every length is a whole number of units, so
			// nothing is held back as a remainder.
			if (_padding == PaddingMode.None && _feedbackSize == 1)
			{
				rem = 0;
			}
			else
			{
				// Otherwise bytes past the last full 8-byte block are held back; e.g. 20 bytes
				// give rem 4, and 16 bytes go through the loop.
				rem = inputCount % BlockSize;
			}
            
            if (final)
            {
                if (rem > 0 && _padding == PaddingMode.None)
                {
                    throw new CryptoException(1002, "Length is not a multiple of InputBlockSize and Padding is set to None.");
				}

				if (_padding != PaddingMode.None)
				{
					// A padded final call needs room for the full blocks plus one extra unit: for
					// 20 bytes, 20 + 8 - 4 = 24.
					if (outputBuffer.Length - outputOffset < (inputCount + _feedbackSize) - rem)
					{
						throw new CryptoException(1005, "The output buffer is too small.");
					}
				}
            }
            else if (rem > 0)
            {
                throw new CryptoException(1005, "Length must be a multiple of InputBlockSize.");
            }
            
            int readed = 0;
            int offset = 0;
			int length = inputCount - rem;
			byte[] tempIn = inputBuffer;
			byte[] tempOut = outputBuffer;

			// Repeats until the native call has produced all full-block bytes; when the full-block
			// length is 0 the loop is skipped.
			while (length > offset)
			{
				length = (inputCount - rem) - offset;

				// The native call reads from index 0, so input at a nonzero offset is copied into
				// a fresh array. Output at a nonzero offset is staged the same way and copied back
				// after the call.
				if (inputOffset > 0)
				{
					tempIn = new byte[length];
					Array.Copy(inputBuffer, inputOffset, tempIn, 0, tempIn.Length);
				}

				if (outputOffset > 0)
				{
					tempOut = new byte[length];
				}

				// readed is the count the native call wrote; it advances both offsets for any
				// further pass.
				res = NativeMethods._Dib(_keyHandle, tempIn, length, IntPtr.Zero, _iv, _ivLength, tempOut, tempOut.Length, out readed, 0);
                
				if (res != 0)
				{
                    throw new CryptoException(1005, "Encrypt Error: " + res);
				}
                
                if (outputOffset > 0)
                {
                    Array.Copy(tempOut, 0, outputBuffer, outputOffset, readed);
                }
                
                offset += readed;
                inputOffset += readed;
                outputOffset += readed;
            }
                
			// The padded last block is built unless padding is Zeros and the data already ended on
			// a block boundary; other paddings still encrypt a full 8-byte block when rem is 0.
			if (final && _padding != PaddingMode.None && !(_padding == PaddingMode.Zeros && rem == 0))
			{
				tempIn = new byte[BlockSize];
				// Leftover bytes go to the start of an 8-byte block, and _l1b is given how many
				// are used and how many remain to fill. The block is then encrypted in place.
				Array.Copy(inputBuffer, inputOffset, tempIn, 0, rem);

				DesSymmetricProvider._l1b(tempIn, rem, BlockSize - rem, _padding);

				res = NativeMethods._Dib(_keyHandle, tempIn, tempIn.Length, IntPtr.Zero, _iv, _ivLength, tempIn, tempIn.Length, out readed, 0);
				
				if (res != 0)
				{
                    throw new CryptoException(1005, "Encrypt Error: " + res);
				}

				Array.Copy(tempIn, 0, outputBuffer, outputOffset, readed);

				offset += readed;
			}

            return offset;
		}

		public int DecryptBlocks(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset, bool final)
		{
			// An empty input returns 0 at once, even on a final call, without any padding step.
			if (inputCount == 0)
			{
				return 0;
			}
            
            int res = 0;
			// Final calls need output room for at least one unit.
			if (final && outputBuffer.Length - outputOffset < _feedbackSize)
			{
                throw new CryptoException(1005, "The output buffer is too small.");
			}
            
            // Ciphertext must be whole units: 8 bytes for most modes, or the CFB feedback size in
            // bytes.
            if (inputCount % _feedbackSize > 0)
            {
                throw new CryptoException(1005, "Length must be a multiple of InputBlockSize.");
            }
            
            int offset = 0;
            int readed = 0;
			int length = inputCount;
			byte[] tempIn = inputBuffer;
			byte[] tempOut = outputBuffer;

			while (length > offset)
			{
				length = inputCount - offset;

				if (inputOffset > 0)
				{
					tempIn = new byte[length];
					Array.Copy(inputBuffer, inputOffset, tempIn, 0, tempIn.Length);
				}

				if (outputOffset > 0)
				{
					tempOut = new byte[length];
				}
                
				res = NativeMethods._zt(_keyHandle, tempIn, length, IntPtr.Zero, _iv, _ivLength, tempOut, tempOut.Length, out readed, 0);
                
                if (res != 0)
                {
                    throw new CryptoException(1005, "Decrypt Error: " + res);
				}
                
                if (outputOffset > 0)
                {
                    // Unlike encryption, the copy target adds the running offset, while
                    // outputOffset itself stays fixed.
                    Array.Copy(tempOut, 0, outputBuffer, outputOffset + offset, readed);
                }
                
                offset += readed;
				inputOffset += readed;
            }

            // With padding, the decrypted bytes from outputOffset are handed to _JWB. Its result
            // is copied back over them, and its length becomes the count returned.
            if (final && _padding != PaddingMode.None)
            {
                tempOut = DesSymmetricProvider._JWB(outputBuffer, outputOffset, offset, _padding);
                Array.Copy(tempOut, 0, outputBuffer, outputOffset, tempOut.Length);
				offset = tempOut.Length;
            }
            
            return offset;
		}

		public void Close()
		{
			FreeResources(true);
			// The native handles are already freed, so the finalizer must not run FreeResources
			// again.
			GC.SuppressFinalize(this);
		}

		private void FreeResources(bool notFromFinalizer)
		{
			// The key, created from the provider handle, is released before that handle is closed.
			DestroyKey();
            
            if (_algorithmHandle != IntPtr.Zero)
            {
				NativeMethods._dXC(_algorithmHandle, 0);
				_algorithmHandle = IntPtr.Zero;
            }
		}

		private void DestroyKey()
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
		}
    
	}
}
