/*
 * Runs Triple DES through Windows CNG (BCrypt) for the transform class. Initialize must run first:
 * it stores the mode and padding, opens the 3DES provider, sets its chaining mode and, for CFB,
 * its feedback length, then imports the key into _keyHandle using unmanaged memory held in
 * _keyObject. EncryptBlocks and DecryptBlocks then reuse that key handle and the same _iv array on
 * every call, and their final flag decides whether padding is added or stripped. Release frees the
 * native handles and cancels the finalizer, which otherwise calls ReleaseHandles as a fallback.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;

namespace Certificates
{
    partial class CngCipherEngine
    {
        /// <summary>
        /// Triple DES block length in bytes (64 bits); it is also the IV length and the size of the
        /// padding block.
        /// </summary>
        public const int DesBlockBytes = 8;

        /// <summary>
        /// Not one of CipherMode's named members; Initialize accepts it and gives the provider ECB
        /// chaining for it.
        /// </summary>
        private const CipherMode CounterMode = (CipherMode)6;

        private CipherMode _mode;
        private PaddingMode _padding;
        /// <summary>
        /// In bytes, not bits: feedbackBits / 8 in CFB, 8 for every other mode. DecryptBlocks uses
        /// it as the required length unit.
        /// </summary>
        private int _feedbackSize = 8;
        /// <summary>
        /// Null with a zero _ivLength in ECB; otherwise an 8-byte array passed to every BCrypt
        /// encrypt and decrypt call.
        /// </summary>
        private byte[] _iv;
        private int _ivLength;
        private IntPtr _algorithmHandle = IntPtr.Zero;
        private IntPtr _keyHandle = IntPtr.Zero;
        /// <summary>
        /// Unmanaged buffer sized by the provider's ObjectLength property, given to BCryptImportKey
        /// as storage for the key in _keyHandle.
        /// </summary>
        private IntPtr _keyObject = IntPtr.Zero;

        ~CngCipherEngine()
        {
            ReleaseHandles(false);
        }

        public void Initialize(byte[] key, byte[] iv, bool encrypt, CipherMode mode, PaddingMode padding, int feedbackBits)
        {
            int status = 0;
            _padding = padding;
            _mode = mode;

            // A 16-byte two-key input becomes 24 bytes (K1 K2 K1) by repeating its first 8 bytes:
            // bytes 0..15 are copied, then bytes 0..7 again at positions 16..23.
            if (key.Length == 16)
            {
                byte[] k = new byte[24];
                Array.Copy(key, 0, k, 0, 16);
                Array.Copy(key, 0, k, 16, 8);
                key = k;
            }

            if (mode == CipherMode.ECB)
            {
                _iv = null;
                _ivLength = 0;
            }
            else
            {
                // The IV buffer is always one block long, whatever length the caller passed.
                _iv = new byte[DesBlockBytes];
                _ivLength = DesBlockBytes;
                PlatformUtil.CopyBytes(iv, 0, _iv, 0, iv.Length);
            }

            status = BCryptNative.BCryptOpenAlgorithmProvider(out _algorithmHandle, "3DES", null, 0);

            if (status != 0)
            {
                throw new CngException(1003, "Cannot open 3DES algorithm provider.");
            }

            byte[] x;

            // Chaining mode names go to the provider as UTF-16 bytes.
            if (mode == CipherMode.CBC)
            {
                x = Encoding.Unicode.GetBytes(BCryptNative.ChainModeCbc);
            }
            else if (mode == CipherMode.ECB)
            {
                x = Encoding.Unicode.GetBytes(BCryptNative.ChainModeEcb);
            }
            else if (mode == CipherMode.CFB)
            {
                x = Encoding.Unicode.GetBytes(BCryptNative.ChainModeCfb);
            }
            else if (mode == CounterMode)
            {
                x = Encoding.Unicode.GetBytes(BCryptNative.ChainModeEcb);
            }
            else
            {
                throw new CngException(1001, "Invalid cipher mode.");
            }

            BCryptNative.SetProperty(_algorithmHandle, BCryptNative.ChainingModeProperty, x);

            if (mode == CipherMode.CFB)
            {
                // Example: 8 feedback bits give a 1-byte segment, and 64 bits give 8 bytes.
                _feedbackSize = feedbackBits / 8;
                byte[] feedback = BitConverter.GetBytes(_feedbackSize);
                status = BCryptNative.BCryptSetProperty(_algorithmHandle, BCryptNative.MessageBlockLengthProperty, feedback, 0);

                // For this particular status only an 8-byte segment size raises an error; with any
                // other size Initialize goes on to the key import. Any other nonzero status
                // throws.
                if (status == -1073741637)
                {
                    if (_feedbackSize == 8)
                    {
                        throw new CngException(1001, "CFB 128 cipher mode is not supported.");
                    }
                }
                else if (0 != status)
                {
                    throw new CngException(1001, "Failed to set cipher mode. Error code: " + status.ToString());
                }
            }
            else
            {
                _feedbackSize = 8;
            }

            ReleaseKey();

            // The provider reports how much key object memory it needs, and that many bytes are
            // allocated and owned by this instance.
            int blobSize = BitConverter.ToInt32(BCryptNative.GetProperty(_algorithmHandle, BCryptNative.ObjectLengthProperty), 0);
            _keyObject = Marshal.AllocHGlobal(blobSize);

            // Key data blob layout: the magic, a 4-byte version field, a 4-byte key length, then
            // the key. For a 24-byte key that is the magic length plus 32 bytes.
            byte[] blobKey = new byte[BCryptNative.KeyDataBlobMagic.Length + 4 + 4 + key.Length];

            int offset = 0;
            PlatformUtil.CopyBytes(BCryptNative.KeyDataBlobMagic, 0, blobKey, offset, BCryptNative.KeyDataBlobMagic.Length);

            offset += BCryptNative.KeyDataBlobMagic.Length;
            // Only the low byte of the version field is written, so it reads as version 1; the
            // other three bytes stay zero from the new array.
            blobKey[offset] = 1;

            offset += 4;
            PlatformUtil.CopyBytes(BitConverter.GetBytes(key.Length), 0, blobKey, offset, 4);

            offset += 4;
            PlatformUtil.CopyBytes(key, 0, blobKey, offset, key.Length);

            status = BCryptNative.BCryptImportKey(_algorithmHandle, IntPtr.Zero, BCryptNative.KeyDataBlob, out _keyHandle, _keyObject, blobSize, blobKey, blobKey.Length, 0);

            if (status != 0)
            {
                throw new CngException(1004, "Cannot import key. Error code: " + status.ToString());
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

        /// <summary>
        /// Encrypts whole blocks directly and, when final is set and padding is on, encrypts one
        /// more padded block built from the leftover tail; returns the number of bytes written to
        /// outputBuffer.
        /// </summary>
        public int EncryptBlocks(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset, bool final)
        {
            int status = 0;

            int tailBytes;

            // With no padding and a 1-byte CFB segment any length can be processed, so nothing is
            // held back as a tail; otherwise the bytes past the last full 8-byte block form the
            // tail.
            if ((_padding == PaddingMode.None) && (_feedbackSize == 1))
            {
                tailBytes = 0;
            }
            else
            {
                tailBytes = inputCount % DesBlockBytes;
            }

            if (final)
            {
                if ((tailBytes > 0) && (_padding == PaddingMode.None))
                {
                    throw new CngException(1002, "Length is not a multiple of InputBlockSize and Padding is set to None.");
                }
                else if ((_padding != PaddingMode.None) && (outputBuffer.Length - outputOffset < inputCount + _feedbackSize - tailBytes))
                {
                    // Padded output needs inputCount + _feedbackSize - tailBytes bytes; for
                    // example, 21 input bytes with a 5-byte tail and an 8-byte segment need 24.
                    throw new CngException(1005, "The output buffer is too small.");
                }
            }
            else if (tailBytes > 0)
            {
                // Non-final calls must be block aligned, because no tail is carried over to the
                // next call.
                throw new CngException(1005, "Length must be a multiple of InputBlockSize.");
            }

            int outputBytesTotal = 0, offset = 0;
            // Example: 21 bytes give a 5-byte tail, so 16 bytes go through the loop and 5 go to
            // the padding step.
            int outLen = inputCount - tailBytes;

            // With zero offsets the caller's arrays are used directly; otherwise the loop copies
            // into fresh arrays.
            byte[] block = inputBuffer;
            byte[] block2 = outputBuffer;

            // Each pass encrypts what remains and advances the offsets by the byte count BCrypt
            // reports. If everything is encrypted at once the loop ends after one pass, and with
            // no full blocks it never runs.
            while (outLen > offset)
            {
                outLen = inputCount - tailBytes - offset;

                if (inputOffset > 0)
                {
                    block = new byte[outLen];
                    Array.Copy(inputBuffer, inputOffset, block, 0, block.Length);
                }

                if (outputOffset > 0)
                {
                    block2 = new byte[outLen];
                }

                // block2.Length is the output capacity, which is the whole caller buffer when that
                // buffer is used directly.
                status = BCryptNative.BCryptEncrypt(_keyHandle, block, outLen, IntPtr.Zero, _iv, _ivLength, block2, block2.Length, out outputBytesTotal, 0);

                if (0 != status)
                {
                    throw new CngException(1005, "Encrypt Error: " + status.ToString());
                }

                if (outputOffset > 0)
                {
                    Array.Copy(block2, 0, outputBuffer, outputOffset, outputBytesTotal);
                }

                offset += outputBytesTotal;
                inputOffset += outputBytesTotal;
                outputOffset += outputBytesTotal;
            }


            // A final padded block is added whenever padding is on, except zero padding on aligned
            // input, which adds nothing. Other padding modes with no tail still add a full block
            // of padding.
            if ((final == true) && (_padding != PaddingMode.None) && !((_padding == PaddingMode.Zeros) && (tailBytes == 0)))
            {
                block = new byte[DesBlockBytes];
                Array.Copy(inputBuffer, inputOffset, block, 0, tailBytes);
                // The tail sits at the start of the block and AddPadding fills the other 8 -
                // tailBytes bytes, for example 3 bytes for a 5-byte tail.
                CngSymmetricProvider.AddPadding(block, tailBytes, DesBlockBytes - tailBytes, _padding);

                // Encrypted in place, then copied after the bytes the loop already wrote.
                status = BCryptNative.BCryptEncrypt(_keyHandle, block, block.Length, IntPtr.Zero, _iv, _ivLength, block, block.Length, out outputBytesTotal, 0);

                if (0 != status)
                {
                    throw new CngException(1005, "Encrypt Error: " + status.ToString());
                }

                Array.Copy(block, 0, outputBuffer, outputOffset, outputBytesTotal);
                offset += outputBytesTotal;
            }

            return (offset);
        }

        /// <summary>
        /// Decrypts the input through BCrypt and, on the final call with padding on, strips the
        /// padding in outputBuffer; returns the plaintext length written.
        /// </summary>
        public int DecryptBlocks(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset, bool final)
        {
            if (inputCount == 0)
            {
                return 0;
            }

            int status = 0;

            // The final call needs room for at least one segment.
            if (final && (outputBuffer.Length - outputOffset < _feedbackSize))
            {
                throw new CngException(1005, "The output buffer is too small.");
            }

            // Input must be a whole number of segments: 8 bytes for CBC and ECB, or the CFB
            // segment size for CFB.
            if (inputCount % _feedbackSize > 0)
            {
                throw new CngException(1005, "Length must be a multiple of InputBlockSize.");
            }

            int outputBytesTotal = 0;
            int offset = 0;

            int outLen = inputCount;

            byte[] block = inputBuffer;
            byte[] block2 = outputBuffer;

            while (outLen > offset)
            {
                outLen = inputCount - offset;

                if (inputOffset > 0)
                {
                    block = new byte[outLen];
                    Array.Copy(inputBuffer, inputOffset, block, 0, block.Length);
                }

                if (outputOffset > 0)
                {
                    block2 = new byte[outLen];
                }

                status = BCryptNative.BCryptDecrypt(_keyHandle, block, outLen, IntPtr.Zero, _iv, _ivLength, block2, block2.Length, out outputBytesTotal, 0);

                if (0 != status)
                {
                    throw new CngException(1005, "Decrypt Error: " + status.ToString());
                }

                if (outputOffset > 0)
                {
                    // Unlike in EncryptBlocks, outputOffset stays fixed here and offset carries
                    // the progress.
                    Array.Copy(block2, 0, outputBuffer, outputOffset + offset, outputBytesTotal);
                }

                offset += outputBytesTotal;
                inputOffset += outputBytesTotal;
            }

            if (final && (_padding != PaddingMode.None))
            {
                // RemovePadding reads the offset bytes just decrypted; the unpadded bytes are
                // written back at outputOffset and their count becomes the result.
                block = CngSymmetricProvider.RemovePadding(outputBuffer, outputOffset, offset, _padding);
                Array.Copy(block, 0, outputBuffer, outputOffset, block.Length);
                offset = block.Length;
            }

            return (offset);
        }


        /// <summary>
        /// Frees the native handles now; suppressing finalization keeps the destructor from
        /// releasing them a second time.
        /// </summary>
        public void Release()
        {
            ReleaseHandles(true);
            GC.SuppressFinalize(this);
        }
    }
}
