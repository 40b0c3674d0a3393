/*
 * Runs AES through Windows CNG (BCrypt) in ECB, CBC, CFB, CTR or XTS mode over caller byte arrays.
 * Initialize, or InitializeXts/SetupKeys for XTS, must run first: they choose the mode, open an
 * algorithm provider and import the key into unmanaged key-object buffers that stay in instance
 * fields until disposal. EncryptBlocks and DecryptBlocks then route by mode. ECB, CBC and CFB go
 * straight to BCrypt, CTR builds a keystream in ProcessCtr from the running counter held in _iv,
 * and XTS goes to ProcessSectors, which uses _position as the starting sector. EncryptSector and
 * DecryptSector transform 512-byte-aligned runs in place. Every XTS path either uses a native
 * XTS-AES provider or builds tweaks itself with a separate tweak key and MultiplyTweak.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Cryptography;


namespace Certificates
{
    internal partial class CngCipherTransform
    {
        // CipherMode has no members for CTR and XTS
        private const System.Security.Cryptography.CipherMode CtrMode = (System.Security.Cryptography.CipherMode)6;
        /// <summary>
        /// Compared against _cipherMode to send EncryptBlocks and DecryptBlocks into
        /// ProcessSectors; SetupKeys stores this value whenever XTS keys are set up.
        /// </summary>
        private const System.Security.Cryptography.CipherMode XtsMode = (System.Security.Cryptography.CipherMode)7;

        // NTSTATUS STATUS_NOT_SUPPORTED
        private const int StatusNotSupported = -1073741637;


        /// <summary>
        /// Set by Initialize or SetupKeys and read on every EncryptBlocks/DecryptBlocks call to
        /// pick the processing path.
        /// </summary>
        private System.Security.Cryptography.CipherMode _cipherMode;
        /// <summary>
        /// Only Initialize sets it. It decides the length checks, the extra final block when
        /// encrypting and padding removal when decrypting; the XTS paths ignore it.
        /// </summary>
        private System.Security.Cryptography.PaddingMode _paddingMode;

        // For CBC/CTR
        private byte[] _iv;
        /// <summary>
        /// 0 for ECB and 16 for every other mode Initialize sets up. It is passed to BCrypt with
        /// _iv, and ProcessCtr uses it as the counter block size.
        /// </summary>
        private int _ivLength = 0;
        /// <summary>
        /// Sector number where the next XTS EncryptBlocks/DecryptBlocks call starts. SetPosition
        /// sets it, and ProcessSectors adds one per whole message block it processed.
        /// </summary>
        private long _position = 0;
        /// <summary>
        /// For CFB it is feedbackSize / 8, so 8 bits give 1 and 128 give 16; Initialize sets 16 for
        /// the other modes. It drives remainder handling and GetBlockSize.
        /// </summary>
        private int _blockSize = 16; // block size; feedback size for cfb

        // For Xts
        private int _messageBlockLength;

        // use the native XTS-AES provider
        private static bool _useNativeXts = false;

        // Constants
        public const int BlockSize = 16; // block size of ctr,ecb,cbc
        /// <summary>
        /// With 16-byte AES blocks, a 512-byte message block holds 32 blocks, so the managed XTS
        /// code encrypts a fresh tweak every 32 blocks.
        /// </summary>
        public const int DefaultMessageBlockSize = 512; // message block size of xts


        // algo for aes
        IntPtr _algorithmHandle = IntPtr.Zero;

        // key handle
        IntPtr _keyHandle = IntPtr.Zero;

        // key object buffer
        IntPtr _keyObject = IntPtr.Zero;

        // tweak key handle
        IntPtr _tweakKeyHandle = IntPtr.Zero;

        // tweak key object buffer
        IntPtr _tweakKeyObject = IntPtr.Zero;

        // tmp var for ctr chunk
        byte[] _ctrBuffer = ConfigurableProvider.EmptyBytes;

        /// <summary>
        /// Runs only if Dispose() was not called, because Dispose() suppresses finalization; it
        /// passes false, the value the standard dispose pattern uses for finalizer calls.
        /// </summary>
        ~CngCipherTransform() {
            Dispose(false);
        }

        //================================================================
        // Keys

        // for CBC, ECB, CFB, CTR, set symmetric key
        public void Initialize(byte[] key, byte[] iv, bool encrypting,
            System.Security.Cryptography.CipherMode mode, 
            System.Security.Cryptography.PaddingMode padding,
            int feedbackSize)
        {

            // vars
            int status = 0;
            

            // Stored before the XTS early return, so GetPaddingMode reports the argument even for
            // XTS, where no padding is applied.
            _paddingMode = padding;
            _cipherMode = mode;

            // use xts
            if (_cipherMode == XtsMode) {
                // XTS ignores iv and feedbackSize; SetupKeys takes the whole key and uses 512-byte
                // message blocks.
                SetupKeys(key, DefaultMessageBlockSize);
                return;
            }

            // ECB keeps no IV. Every other mode gets a 16-byte buffer: CBC and CFB hand it to
            // BCrypt, and CTR treats it as the counter that ProcessCtr increments in place.
            switch (mode) {
                case System.Security.Cryptography.CipherMode.ECB:
                    _iv = null;
                    _ivLength = 0;
                    break;
                default:
                    _iv = new byte[BlockSize];
                    _ivLength = BlockSize;
                    // Copies iv.Length bytes into a fresh zeroed buffer, so a shorter iv leaves
                    // the rest of the 16 bytes zero.
                    PlatformUtil.CopyBytes(iv, 0, _iv, 0, iv.Length);
                    break;
            }


            //================================================

            status = BCryptNative.OpenAlgorithmProvider(out _algorithmHandle, "AES", null, 0);
            // Any nonzero status from opening the provider becomes CngException 1003; the status
            // value itself is not included in the message.
            if (status != 0) {
                throw new CngException(1003, "Cannot open AES algorithm provider.");
            }

            // Chaining-mode names are passed as UTF-16 bytes, the string encoding BCrypt
            // properties use. CTR maps to ECB because ProcessCtr encrypts counter blocks itself
            // and XORs the result, so the provider must not chain.
            byte[] chainMode = null;
            switch (mode) {
                case System.Security.Cryptography.CipherMode.CBC:
                    chainMode = System.Text.Encoding.Unicode.GetBytes(BCryptNative.BCRYPT_CHAIN_MODE_CBC);
                    break;
                case System.Security.Cryptography.CipherMode.CFB:
                    chainMode = System.Text.Encoding.Unicode.GetBytes(BCryptNative.BCRYPT_CHAIN_MODE_CFB);
                    break;
                case System.Security.Cryptography.CipherMode.ECB:
                    chainMode = System.Text.Encoding.Unicode.GetBytes(BCryptNative.BCRYPT_CHAIN_MODE_ECB);
                    break;
                case CtrMode:
                    chainMode = System.Text.Encoding.Unicode.GetBytes(BCryptNative.BCRYPT_CHAIN_MODE_ECB);
                    break;
                default:
                    // OFB, CTS or any other mode value stops here, before any key is imported.
                    throw new CngException(1001, "Invalid cipher mode.");
            }

            BCryptNative.SetProperty(
                _algorithmHandle, BCryptNative.BCRYPT_CHAINING_MODE, chainMode);

            if (mode == System.Security.Cryptography.CipherMode.CFB) {
                // Feedback size is given in bits, so 8 gives a 1-byte segment (CFB8). The byte
                // count goes to the provider as 4 bytes in machine byte order.
                _blockSize = feedbackSize / 8;
                byte[] blockLength = BitConverter.GetBytes(_blockSize);

                status = BCryptNative.SetAlgorithmProperty(
                    _algorithmHandle, BCryptNative.BCRYPT_MESSAGE_BLOCK_LENGTH, blockLength, 0);
                // STATUS_NOT_SUPPORTED is tolerated for segment sizes other than 16, and setup
                // continues without the property; for a 16-byte segment it is an error. Any other
                // nonzero status fails.
                if (status == StatusNotSupported) {
                    if (_blockSize == BlockSize) {
                        // not supported 
                        throw new CngException(1001, "CFB 128 cipher mode is not supported.");
                    }
                }
                else if (status != 0)
                {
                    throw new CngException(1001, "Failed to set cipher mode. Error code: " + status.ToString());
                }
            }
            else {
                // All non-CFB modes work on whole 16-byte blocks.
                _blockSize = BlockSize;
            }

            ReleaseKeys();
            
            // BCRYPT_OBJECT_LENGTH reports how large the unmanaged key-object buffer must be.
            // ImportKey places the key in that buffer, so it is kept in _keyObject for as long as
            // _keyHandle is in use.
            int objectLength = BitConverter.ToInt32(BCryptNative.GetProperty(
                _algorithmHandle, BCryptNative.BCRYPT_OBJECT_LENGTH), 0);
            _keyObject = Marshal.AllocHGlobal(objectLength);

            // Key data blob layout: the BCRYPT_KEY_DATA_BLOB header bytes, a 4-byte version field,
            // a 4-byte key length, then the raw key. For a 32-byte key the blob is the header
            // length plus 8 plus 32 bytes.
            byte[] blob = new Byte[BCryptNative.BCRYPT_KEY_DATA_BLOB.Length + 4 + 4 + key.Length];
            int offset = 0;
            PlatformUtil.CopyBytes(BCryptNative.BCRYPT_KEY_DATA_BLOB, 0, blob, offset, BCryptNative.BCRYPT_KEY_DATA_BLOB.Length);
            offset += BCryptNative.BCRYPT_KEY_DATA_BLOB.Length;
            // Only the low byte of the version field is written, giving version 1 in
            // little-endian; the other three bytes stay zero from array creation.
            blob[offset] = 1;
            offset += 4;
            // Key length in bytes, in machine byte order; the provider takes the AES key size from
            // this field.
            PlatformUtil.CopyBytes(BitConverter.GetBytes(key.Length), 0, blob, offset, 4);
            offset += 4;
            PlatformUtil.CopyBytes(key, 0, blob, offset, key.Length);

            // On success _keyHandle refers to a key stored in the _keyObject buffer, and every
            // later Encrypt/Decrypt call for these modes uses it.
            status = BCryptNative.ImportKey(
                _algorithmHandle, IntPtr.Zero, BCryptNative.BCRYPT_KEY_DATA_BLOB_TYPE,
                out _keyHandle, _keyObject, objectLength, blob, blob.Length, 0);

            if (status != 0) {
                throw new CngException(1004, "Cannot import key. Error code: " + status.ToString());
            }
        }

        //================================================================
        // Keys

        // for XTS, set symmetric key
        public void InitializeXts(byte[] key) {
            // Leaves _paddingMode unchanged, unlike Initialize, and sets the default 512-byte
            // message block.
            SetupKeys(key, DefaultMessageBlockSize);
        }

        /// <summary>
        /// Sets up XTS either through the native XTS-AES provider with the whole key, or by
        /// splitting the key in two. In the split case the first half encrypts data and the second
        /// encrypts tweak values, and both are imported as ECB AES keys on one provider handle.
        /// </summary>
        public void SetupKeys(byte[] key, int messageBlockLength)
        {
            ReleaseKeys();

            // Set here as well, so calling SetupKeys directly also switches
            // EncryptBlocks/DecryptBlocks to ProcessSectors.
            _cipherMode = XtsMode;
            _messageBlockLength = messageBlockLength;


            // _useNativeXts is static, so every instance shares this choice. ProcessSectors,
            // EncryptSector, DecryptSector and SetMessageBlockLength branch on it again, so it has
            // to hold the same value at setup and during processing.
            if (_useNativeXts) {
                //================================================
                // generate xts mode algo provider
                if (BCryptNative.OpenAlgorithmProvider(
                    out _algorithmHandle, "XTS-AES", null, 0) != 0) {
                    throw new CngException(1003, "Cannot open XTS-AES algorithm provider.");
                }

                // The native provider receives the full, double-length key unchanged.
                if (BCryptNative.GenerateSymmetricKey(
                    _algorithmHandle, out _keyHandle, null, 0, key, key.Length, 0) != 0) {
                    throw new CngException(1004, "Failed to generate symmetric key.");
                }

                // Sets the data-unit size on the native key; SetMessageBlockLength can change it
                // later.
                byte[] blockLength = BitConverter.GetBytes(messageBlockLength);
                if (BCryptNative.SetKeyProperty(_keyHandle, BCryptNative.BCRYPT_MESSAGE_BLOCK_LENGTH,
                    blockLength, blockLength.Length, 0) != 0) {
                    throw new CngException(1005, "Failed to set MessageBlockLength property.");
                }
            }
            else {
                // key[0..15] -> key1
                // key[16..31] -> key2
                byte[] dataKey = ByteArrayHelper.SubArray(key, 0, key.Length / 2);
                // For example, a 32-byte key gives a 16-byte data key from bytes 0-15 and a
                // 16-byte tweak key from bytes 16-31; a 64-byte key gives two 32-byte halves.
                byte[] tweakKey = ByteArrayHelper.SubArray(key, key.Length / 2, key.Length / 2);

                //================================================
                // generate aes mode algo provider

                int status = BCryptNative.OpenAlgorithmProvider(
                    out _algorithmHandle, "AES", null, 0);
                if (status != 0) {
                    throw new CngException(1003, "Cannot open AES algorithm provider.");
                }

                // ECB encrypts each 16-byte block on its own; the tweak XORs before and after are
                // done in managed code.
                BCryptNative.SetProperty(
                    _algorithmHandle, BCryptNative.BCRYPT_CHAINING_MODE, Encoding.Unicode.GetBytes(BCryptNative.BCRYPT_CHAIN_MODE_ECB));

                // Both keys share this provider, so one object length serves both, but each key
                // gets its own buffer.
                int objectLength = BitConverter.ToInt32(BCryptNative.GetProperty(
                    _algorithmHandle, BCryptNative.BCRYPT_OBJECT_LENGTH), 0);
                _keyObject = Marshal.AllocHGlobal(objectLength);

                ByteBuffer keyBlob = new ByteBuffer();
                keyBlob.Append(BCryptNative.BCRYPT_KEY_DATA_BLOB);
                // Same blob layout as in Initialize, with the version field written as 1,0,0,0 and
                // the length as a uint.
                keyBlob.Append(new byte[] { 1, 0, 0, 0 });
                keyBlob.AppendRange(BitConverter.GetBytes((uint)dataKey.Length), 0, 4);
                keyBlob.AppendRange(dataKey, 0, dataKey.Length);

                status = BCryptNative.ImportKey(
                    _algorithmHandle, IntPtr.Zero, BCryptNative.BCRYPT_KEY_DATA_BLOB_TYPE,
                    out _keyHandle, _keyObject, objectLength, keyBlob.ToArray(), keyBlob.GetLength(), 0);
                if (status != 0) {
                    throw new CngException(1004, "Cannot import key. Error code: " + status.ToString());
                }

                //================================================
                // tweak key

                _tweakKeyObject = Marshal.AllocHGlobal(objectLength);

                // The tweak key is imported the same way into _tweakKeyObject; only the
                // tweak-generation steps use _tweakKeyHandle.
                ByteBuffer tweakBlob = new ByteBuffer();
                tweakBlob.Append(BCryptNative.BCRYPT_KEY_DATA_BLOB);
                tweakBlob.Append(new byte[] { 1, 0, 0, 0 });
                tweakBlob.AppendRange(BitConverter.GetBytes((uint)tweakKey.Length), 0, 4);
                tweakBlob.AppendRange(tweakKey, 0, tweakKey.Length);

                status = BCryptNative.ImportKey(
                    _algorithmHandle, IntPtr.Zero, BCryptNative.BCRYPT_KEY_DATA_BLOB_TYPE,
                    out _tweakKeyHandle, _tweakKeyObject, objectLength, tweakBlob.ToArray(), tweakBlob.GetLength(), 0);
                if (status != 0) {
                    throw new CngException(1004, "Cannot import key. Error code: " + status.ToString());
                }
            }
        }

        //================================================================
        // Encrypt

        public System.Security.Cryptography.CipherMode GetCipherMode() { return _cipherMode; }
        public System.Security.Cryptography.PaddingMode GetPaddingMode() { return _paddingMode; }
        /// <summary>
        /// Returns bytes, not bits: 1 for CFB8 and 16 for the other Initialize modes. XTS setup
        /// leaves the earlier value unchanged.
        /// </summary>
        public int GetBlockSize() { return _blockSize; } // block size in bytes

        // for cbc, ecb, ctr
        public int EncryptBlocks(byte[] input, int inputOffset, int count,
            byte[] output, int outputOffset, bool final)
        {
            // xts
            if (_cipherMode == XtsMode) {
                // XTS ignores padding and starts at sector _position. ProcessSectors advances
                // _position, so consecutive calls continue the sector numbering.
                return ProcessSectors(input, inputOffset, count, output, outputOffset, _position, true, final);
            }

            // cbc, ecb, ctr
            // vars
            int status = 0;
            bool isCtr = (_cipherMode == CtrMode);

            // remaining partial block size
            int remainder;
            // With no padding and a 1-byte segment (CFB8), every length is whole segments, so no
            // partial block is held back. Otherwise remainder is the number of bytes past the last
            // 16-byte boundary; for example, 37 bytes give 5.
            if (_paddingMode == System.Security.Cryptography.PaddingMode.None &&
                _blockSize == 1) {
                remainder = 0;
            } else {
                remainder = count % BlockSize;
            }
            
            // check validity of inputs
            if (final) {
                // A final call may end with a partial block only if it will be padded or, for CTR,
                // XORed with part of one more keystream block.
                if (remainder > 0 && _paddingMode == System.Security.Cryptography.PaddingMode.None && isCtr == false) {
                    throw new CngException(1002, "Length is not a multiple of InputBlockSize and Padding is set to None.");
                }
                else if (_paddingMode != System.Security.Cryptography.PaddingMode.None &&
                    output.Length - outputOffset < (count + _blockSize - remainder)) {
                    // Padded output needs room for the data plus the padding that rounds it up.
                    // Count 37 needs 37 + 16 - 5 = 48 bytes, and count 32 also needs 48 because a
                    // full padding block is added.
                    throw new CngException(1005, "The output buffer is too small.");
                }
            }
            else if (remainder > 0) {
                // Non-final calls must be whole blocks, so no bytes are left over between calls.
                throw new CngException(1005, "Length must be a multiple of InputBlockSize.");
            }

            // converted length
            int total = 0;
            int processed = 0;
            // Only the whole-block part goes through the main loop; the tail is handled by the CTR
            // and padding steps below.
            int length = count - remainder;

            byte[] inputBlock = input;
            byte[] outputBlock = output;

            // Each pass processes what is still outstanding and moves both offsets forward by the
            // bytes done. When length is 0, as in a final call under 16 bytes, the loop is
            // skipped.
            while (length > total) {
                length = count - remainder - total;

                if (isCtr) { // CTR
                    processed = ProcessCtr(input, inputOffset, length, output, outputOffset);
                }
                else { // CBC, ECB 

                    // BCryptNative.Encrypt takes arrays without an offset. A nonzero input offset
                    // therefore forces a copy of the slice, and a nonzero output offset forces a
                    // temporary buffer that is copied back afterwards.
                    if (inputOffset > 0) {
                        inputBlock = new byte[length];
                        Array.Copy(input, inputOffset, inputBlock, 0, inputBlock.Length);
                    }

                    if (outputOffset > 0) {
                        outputBlock = new byte[length];
                    }

                    // _iv is handed to BCrypt on every call, null with length 0 for ECB; BCrypt
                    // writes the chaining value back into an IV buffer it receives.
                    status = BCryptNative.Encrypt(
                        _keyHandle, inputBlock, length, IntPtr.Zero, _iv, _ivLength, outputBlock, outputBlock.Length, out processed, 0);
                    if (status != 0) {
                        throw new CngException(1005, "Encrypt Error: " + status.ToString());
                    }

                    if (outputOffset > 0) {
                        Array.Copy(outputBlock, 0, output, outputOffset, processed);
                    }
                }

                total += processed;
                inputOffset += processed;
                outputOffset += processed;
            }

            // CTR without padding finishes a partial tail by XORing it with the first bytes of one
            // more keystream block. For example, 37 bytes give 32 from the loop plus 5 here.
            if (final && isCtr && _paddingMode == System.Security.Cryptography.PaddingMode.None && remainder > 0) {
                total += ProcessCtr(input, inputOffset, remainder, output, outputOffset);
            }

            if (final && _paddingMode != System.Security.Cryptography.PaddingMode.None &&
                !(_paddingMode == System.Security.Cryptography.PaddingMode.Zeros && remainder == 0)) {
                // The tail is copied into a zeroed 16-byte block and padded to full size. When the
                // remainder is 0, a complete block of padding is still added, except for Zeros.
                inputBlock = new byte[BlockSize];
                // inputOffset has already been moved past the whole blocks, so this copies exactly
                // the trailing remainder bytes into the zeroed block.
                Array.Copy(input, inputOffset, inputBlock, 0, remainder);

                // Fills bytes remainder through 15 according to the padding mode: remainder 5 adds
                // 11 padding bytes, and remainder 0 adds 16.
                CngSymmetricProvider.AddPadding(inputBlock, remainder, BlockSize - remainder, _paddingMode);

                if (isCtr) { // CTR
                    // The padded block is processed in place in the temporary buffer and then
                    // copied out; for CTR this uses one more counter value.
                    processed = ProcessCtr(inputBlock, 0, inputBlock.Length, inputBlock, 0);
                }
                else { // CBC
                    // Also taken for ECB and CFB; the shared _iv continues from where the main
                    // loop left it.
                    status = BCryptNative.Encrypt(
                        _keyHandle, inputBlock, inputBlock.Length, IntPtr.Zero, _iv, _ivLength,
                        inputBlock, inputBlock.Length, out processed, 0);
                    if (status != 0) {
                        throw new CngException(1005, "Encrypt Error: " + status.ToString());
                    }
                }

                Array.Copy(inputBlock, 0, output, outputOffset, processed);

                total += processed;
            }

            // Bytes written: for example, 48 for 37 bytes with PKCS7, or 37 for CTR without
            // padding.
            return total;
        }


        //================================================================
        // Decrypt

        public int DecryptBlocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset, bool final) {
            // xts
            if (_cipherMode == XtsMode) {
                // Same XTS routing as EncryptBlocks, with decryption and the same _position
                // advance.
                return ProcessSectors(input, inputOffset, count, output, outputOffset, _position, false, final);
            }

            // cbc, ecb, ctr
            // vars
            if (count == 0)
            {
                return 0;
            }
            int status = 0;
            bool isCtr = (_cipherMode == CtrMode);
            
            // check validity of inputs
            if (final && output.Length - outputOffset < _blockSize) {
                // A final call needs room for at least one block, even when removing padding will
                // shrink the result.
                throw new CngException(1005, "The output buffer is too small.");
            }

            // Only a final CTR call may end mid-block. CBC, ECB and CFB need multiples of
            // _blockSize, which lets CFB8 accept any length.
            if ((count % _blockSize) > 0 && !(isCtr && final)) {
                throw new CngException(1005, "Length must be a multiple of InputBlockSize.");
            }

            
            // converted length
            int total = 0;
            int processed = 0;
            int length = count;

            byte[] inputBlock = input;
            byte[] outputBlock = output;

            while (length > total) {
                length = count - total;

                if (isCtr) { // CTR
                    // Unlike EncryptBlocks, outputOffset stays fixed here and total is added at
                    // each write.
                    processed = ProcessCtr(input, inputOffset, length, output, outputOffset + total);
                }
                else { // CBC, ECB 
                    if (inputOffset > 0) {
                        inputBlock = new byte[length];
                        Array.Copy(input, inputOffset, inputBlock, 0, inputBlock.Length);
                    }

                    if (outputOffset > 0) {
                        outputBlock = new byte[length];
                    }

                    status = BCryptNative.Decrypt(
                        _keyHandle, inputBlock, length, IntPtr.Zero, _iv, _ivLength, outputBlock, outputBlock.Length, out processed, 0);
                    if (status != 0) {
                        throw new CngException(1005, "Decrypt Error: " + status.ToString());
                    }

                    if (outputOffset > 0) {
                        // The temporary output is copied to the caller's offset plus what earlier
                        // passes already wrote.
                        Array.Copy(outputBlock, 0, output, outputOffset + total, processed);
                    }
                }

                total += processed;
                inputOffset += processed;
            }

            // Padding is stripped only on the final call, so the last padded block has to arrive
            // in a final call.
            if (final && _paddingMode != System.Security.Cryptography.PaddingMode.None)
            {
                // RemovePadding returns the unpadded bytes as a new array, which is copied back
                // over the start of the output. For example, 48 decrypted bytes ending in 5 data
                // bytes plus 11 PKCS7 bytes give a total of 37.
                outputBlock = CngSymmetricProvider.RemovePadding(output, outputOffset, total, _paddingMode);

                Array.Copy(outputBlock, 0, output, outputOffset, outputBlock.Length);

                total = outputBlock.Length;
            }

            return total;
        }

        // for CTR
        private int ProcessCtr(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {

            // vars
            int processed = 0;

            // round up to whole blocks
            int requested = count;
            // Rounds up to whole counter blocks: count 20 with 16-byte counters gives 2 blocks and
            // 32 keystream bytes.
            long blockCount = ((count + _ivLength - 1) / _ivLength);
            int paddedLength = (int)(blockCount * _ivLength);
            // _ctrBuffer only grows and is reused between calls, so it can be longer than
            // paddedLength; only the first paddedLength bytes are written and read.
            if (_ctrBuffer.Length < paddedLength) {
                _ctrBuffer = new byte[paddedLength];
            }

            int i;
            // Writes successive counter values: each block gets the current _iv, and then _iv is
            // incremented. When done, _iv holds the next unused counter; for 20 bytes it has
            // advanced by 2.
            for (i = 0; i < blockCount; i++) {
                Array.Copy(_iv, 0, _ctrBuffer, i * _ivLength, _ivLength);
                IncrementCounter(_iv, 1);
            }
            // Encrypts all counter blocks in one ECB call, in place, to form the keystream.
            int status = BCryptNative.Encrypt(
                _keyHandle, _ctrBuffer, paddedLength, IntPtr.Zero, null, 0, _ctrBuffer, paddedLength, out processed, 0);
            if (status != 0) {
                throw new CngException(1005, "ProcessCTR Error: " + status.ToString());
            }

            // remove padding
            if (processed > requested)
            {
                // Keystream past count is dropped. Requesting 20 bytes leaves 12 unused bytes of
                // the second block, whose counter value has already been consumed.
                processed = requested;
            }

            // The same XOR both encrypts and decrypts. Input and output may be the same array at
            // the same offset, as the final padding step uses them.
            for (int j = 0; j < processed; j++) {
                output[j + outputOffset] = (byte)(input[j + inputOffset] ^ _ctrBuffer[j]);
            }


            return processed;
        }

        // for ctr mode
        private void IncrementCounter(byte[] counter, int value) {
            // The counter is big-endian, with its last byte least significant. Adding 1 turns
            // trailing 0xFF bytes into 0 and increments the first lower byte, so ...00 FF becomes
            // ...01 00, and an all-0xFF counter wraps to all zero.
            if (value == 1) { 
                for (int i = counter.Length - 1; i >= 0; i--)
                {
                    if ((counter[i] & 0xFF) == 0xFF)
                    {
                        counter[i] = 0;
                    }
                    else {
                        counter[i] += 1;
                        break;
                    }
                }

                return;
            }

            // General addition takes one byte of value per position from the end and folds any
            // carry into the remaining value. Counter 00 10 plus 0x01F0: 0x10 + 0xF0 overflows to
            // 00 and carries, then the first byte becomes 1 + 1 = 02, giving 02 00.
            for (int i = counter.Length - 1; i >= 0; i--) {
                int addend = (value & 0xFF);
                value >>= 8;

                int current = counter[i];
                if (current + addend > 0xFF)
                {
                    counter[i] = (byte)((current + addend) & 0xFF);
                    value++;
                }
                else {
                    counter[i] += (byte)(addend);
                    // Stops once no higher bytes of value or carry remain.
                    if (value == 0)
                    {
                        break;
                    }
                }
            }
        }

        //================================================================
        // XTS code 

        public void SetPosition(long position) {
           // This is a sector index, not a byte offset; the next XTS EncryptBlocks/DecryptBlocks
           // call tweaks its first message block with it.
           _position = position;
        }

        public void SetMessageBlockLength(int length) {
            // ProcessSectors divides this by 16 to get blocks per tweak (4096 gives 256) and
            // divides processed bytes by it to advance _position.
            _messageBlockLength = length;

            // The native key needs its property updated too. EncryptSector and DecryptSector use
            // DefaultMessageBlockSize, not this value.
            if (_useNativeXts) {
                byte[] blockLength = BitConverter.GetBytes(length);
                if (BCryptNative.SetKeyProperty(_keyHandle, BCryptNative.BCRYPT_MESSAGE_BLOCK_LENGTH, 
                    blockLength, blockLength.Length, 0) != 0) {
                    throw new CngException(1005, "Failed to set MessageBlockLength property.");
                }
            }
        }

        // length must be at least one block
        public int ProcessSectors(byte[] input, int inputOffset, int count, 
            byte[] output, int outputOffset, long sector, bool encrypt, bool final)
        {

            if (count == 0) {
                return 0;
            }

            // Inputs of 1 to 15 bytes are rejected because ciphertext stealing needs one full
            // block to borrow from.
            if (count < BlockSize)
            {
                throw new CngException(1005,
                    "Invalid Input.");
            }

            int processed = 0;

            byte[] source = input;
            byte[] target = output;

            // Nonzero offsets are handled on zero-based copies, and the results go back to output
            // at the end.
            if (inputOffset > 0) {
                source = new byte[count];
                Array.Copy(input, inputOffset, source, 0, source.Length);
            }

            if (outputOffset > 0) {
                target = new byte[count];
            }

            if (_useNativeXts) {
                // The native path passes the sector number as an 8-byte IV in machine byte order
                // and leaves tweaks and partial blocks to the provider.
                byte[] tweakBytes = BitConverter.GetBytes(sector);

                int nativeStatus;
                if (encrypt)
                {
                    nativeStatus = BCryptNative.Encrypt(
                        _keyHandle, 
                        source, count, IntPtr.Zero, tweakBytes, tweakBytes.Length, target, count, out processed, 0);
                }
                else {
                    nativeStatus = BCryptNative.Decrypt(
                        _keyHandle,
                        source, count, IntPtr.Zero, tweakBytes, tweakBytes.Length, target, count, out processed, 0);
                }
                if (nativeStatus != 0)
                {
                    throw new CngException(1005, "Encrypt Error: " + nativeStatus.ToString());
                }

                if (outputOffset > 0)
                {
                    Array.Copy(target, 0, output, outputOffset, count);
                }

                // _position grows by whole message blocks only: 1024 processed bytes at 512 add 2,
                // while 40 bytes add 0.
                _position += (processed / _messageBlockLength);

                return processed;
            }

            long tweakIndex = sector;
            int status = 0;
            int total = 0;

            // For example, 40 bytes give 2 full blocks and 8 left over, so blocks = 1. That one
            // block goes through the bulk path, and the last full block plus the 8 bytes go
            // through ciphertext stealing.
            int fullBlocks = count / BlockSize;
            int remainder = count % BlockSize;

            // A trailing partial block is accepted only on a final call.
            if (remainder > 0 && !final) {
                throw new CngException(1005,
                    "Length is not a multiple of InputBlockSize.");
            }

            int blocks = (remainder == 0) ? fullBlocks : fullBlocks - 1;

            byte[] tweak = new byte[BlockSize];
            byte[] tweaks = new byte[((count + BlockSize - 1) / BlockSize) * BlockSize];

            int i = 0;
            // The i == 0 term forces at least one pass. At the start of each message block, a new
            // tweak is made by encrypting the sector number with the tweak key; within a message
            // block, each next tweak is the previous one multiplied by x.
            for (; i < fullBlocks || i == 0; i++) {
                if ((i % (_messageBlockLength / BlockSize)) == 0)
                {
                    Array.Clear(tweak, 0, BlockSize);

                    // The sector number fills the first 8 bytes of the zeroed block, and
                    // tweakIndex then moves to the next sector.
                    ByteArrayHelper.WriteInt64(tweakIndex++, tweak, 0, 8);

                    // Encrypted in place under the tweak key, as ECB with no IV.
                    status = BCryptNative.Encrypt(
                        _tweakKeyHandle,
                        tweak, tweak.Length, IntPtr.Zero, null, 0, tweak, tweak.Length, out processed, 0);
                    if (status != 0)
                    {
                        throw new CngException(1005, "Encrypt Error: " + status.ToString());
                    }
                }

                Array.Copy(tweak, 0, tweaks, i * BlockSize, BlockSize);

                MultiplyTweak(tweak);
            }

            // After the loop, tweak already holds the next multiple, the tweak for the partial
            // block, which is stored in the slot after the last full block. For 40 bytes that is
            // slot 2, at offset 32.
            if (remainder > 0) {
                Array.Copy(tweak, 0, tweaks, i * BlockSize, BlockSize);
            }

            // First half of the XEX step: each bulk block is XORed with its own tweak into target.
            // The unrolled body handles one 16-byte block per pass.
            i = 0;
            for (; i < blocks; i++) {
                int offset = i * BlockSize;

                target[offset +  0] = (byte)(source[offset +  0] ^ tweaks[offset +  0]);
                target[offset +  1] = (byte)(source[offset +  1] ^ tweaks[offset +  1]);
                target[offset +  2] = (byte)(source[offset +  2] ^ tweaks[offset +  2]);
                target[offset +  3] = (byte)(source[offset +  3] ^ tweaks[offset +  3]);
                target[offset +  4] = (byte)(source[offset +  4] ^ tweaks[offset +  4]);
                target[offset +  5] = (byte)(source[offset +  5] ^ tweaks[offset +  5]);
                target[offset +  6] = (byte)(source[offset +  6] ^ tweaks[offset +  6]);
                target[offset +  7] = (byte)(source[offset +  7] ^ tweaks[offset +  7]);
                target[offset +  8] = (byte)(source[offset +  8] ^ tweaks[offset +  8]);
                target[offset +  9] = (byte)(source[offset +  9] ^ tweaks[offset +  9]);
                target[offset + 10] = (byte)(source[offset + 10] ^ tweaks[offset + 10]);
                target[offset + 11] = (byte)(source[offset + 11] ^ tweaks[offset + 11]);
                target[offset + 12] = (byte)(source[offset + 12] ^ tweaks[offset + 12]);
                target[offset + 13] = (byte)(source[offset + 13] ^ tweaks[offset + 13]);
                target[offset + 14] = (byte)(source[offset + 14] ^ tweaks[offset + 14]);
                target[offset + 15] = (byte)(source[offset + 15] ^ tweaks[offset + 15]);
            }

            // All bulk blocks go through one ECB call, in place in target.
            if (encrypt)
            {
                status = BCryptNative.Encrypt(
                    _keyHandle,
                    target, blocks * BlockSize, IntPtr.Zero, null, 0,
                    target, blocks * BlockSize, out processed, 0);
            }
            else {
                status = BCryptNative.Decrypt(
                    _keyHandle,
                    target, blocks * BlockSize, IntPtr.Zero, null, 0,
                    target, blocks * BlockSize, out processed, 0);
            }
            if (status != 0)
            {
                throw new CngException(1005, "Encrypt Error: " + status.ToString());
            }

            // total counts the bulk bytes first, and the stealing steps below add the rest so it
            // ends equal to count: 16 + 16 + 8 for 40 bytes.
            total += processed;

            // A second XOR with the same tweaks completes each bulk block.
            i = 0;
            for (; i < blocks; i++) {
                int offset = i * BlockSize;

                target[offset +  0] ^= tweaks[offset +  0];
                target[offset +  1] ^= tweaks[offset +  1];
                target[offset +  2] ^= tweaks[offset +  2];
                target[offset +  3] ^= tweaks[offset +  3];
                target[offset +  4] ^= tweaks[offset +  4];
                target[offset +  5] ^= tweaks[offset +  5];
                target[offset +  6] ^= tweaks[offset +  6];
                target[offset +  7] ^= tweaks[offset +  7];
                target[offset +  8] ^= tweaks[offset +  8];
                target[offset +  9] ^= tweaks[offset +  9];
                target[offset + 10] ^= tweaks[offset + 10];
                target[offset + 11] ^= tweaks[offset + 11];
                target[offset + 12] ^= tweaks[offset + 12];
                target[offset + 13] ^= tweaks[offset + 13];
                target[offset + 14] ^= tweaks[offset + 14];
                target[offset + 15] ^= tweaks[offset + 15];
            }

            // Ciphertext stealing. When encrypting, the last full block uses its own tweak and the
            // stolen block uses the next one. When decrypting the order is swapped, so the last
            // full ciphertext block is decrypted with the later tweak first.
            if (remainder != 0)
            {
                byte[] block = new byte[BlockSize];

                int firstTweak;
                int secondTweak;
                if (encrypt)
                {
                    // With blocks = 1, firstTweak is offset 16 (the block's own tweak) and
                    // secondTweak is offset 32 (the partial block's tweak).
                    firstTweak = blocks * BlockSize;
                    secondTweak = (blocks + 1) * BlockSize;

                    for (int j = 0; j < BlockSize; j++)
                    {
                        target[j + blocks * BlockSize] =
                            (byte)(source[j + blocks * BlockSize] ^ tweaks[j + firstTweak]);
                    }

                    Array.Copy(target, blocks * BlockSize, block, 0, BlockSize);

                    status = BCryptNative.Encrypt(
                        _keyHandle,
                        block, BlockSize, IntPtr.Zero, null, 0, block, block.Length, out processed, 0);
                    if (status != 0)
                    {
                        throw new CngException(1005, "Encrypt Error: " + status.ToString());
                    }

                    total += processed;

                    for (int j = 0; j < BlockSize; j++) {
                        target[j + blocks * BlockSize] =
                            (byte)(block[j] ^ tweaks[j + firstTweak]);
                    }
                }
                else {
                    // For the same 40-byte case, decryption swaps them: firstTweak becomes offset
                    // 32 and secondTweak offset 16.
                    secondTweak = blocks * BlockSize;
                    firstTweak = (blocks + 1) * BlockSize;

                    for (int j = 0; j < BlockSize; j++)
                    {
                        target[j + blocks * BlockSize] =
                            (byte)(source[j + blocks * BlockSize] ^ tweaks[j + firstTweak]);
                    }

                    Array.Copy(target, blocks * BlockSize, block, 0, BlockSize);

                    status = BCryptNative.Decrypt(
                        _keyHandle,
                        block, BlockSize, IntPtr.Zero, null, 0, block, block.Length, out processed, 0);
                    if (status != 0)
                    {
                        throw new CngException(1005, "Encrypt Error: " + status.ToString());
                    }

                    total += processed;

                    for (int j = 0; j < BlockSize; j++)
                    {
                        target[j + blocks * BlockSize] =
                            (byte)(block[j] ^ tweaks[j + firstTweak]);
                    }
                }

                // ciphertext stealing
                byte[] stolen = block;

                // The partial bytes from source go to the front of the stolen block, and the first
                // remainder bytes of the just-processed block become the short final output block.
                i = 0;
                for (; i < remainder; i++)
                {
                    stolen[i] = source[i + (blocks + 1) * BlockSize];
                    target[i + (blocks + 1) * BlockSize] = target[i + blocks * BlockSize];
                }

                i = remainder;
                // The rest of the stolen block is filled from the processed block's tail, making
                // it a full 16 bytes again.
                for (; i < BlockSize; i++)
                {
                    stolen[i] = target[i + blocks * BlockSize];
                }

                // The stolen block gets the XEX step with secondTweak, and the result is written
                // over the last full-block slot.
                for (int j = 0; j < BlockSize; j++)
                {
                    stolen[j] ^= tweaks[j + secondTweak];
                }

                if (encrypt)
                {
                    status = BCryptNative.Encrypt(
                        _keyHandle,
                        stolen, BlockSize, IntPtr.Zero, null, 0, stolen, BlockSize, out processed, 0);
                }
                else
                {
                    status = BCryptNative.Decrypt(
                        _keyHandle,
                        stolen, BlockSize, IntPtr.Zero, null, 0, stolen, BlockSize, out processed, 0);
                }

                if (status != 0)
                {
                    throw new CngException(1005,
                        "Encrypt Error: " + status.ToString());
                }

                // Only remainder bytes are new output, since the stolen block rewrites a slot that
                // was already counted.
                total += remainder;

                for (int j = 0; j < BlockSize; j++)
                {
                    target[j + blocks * BlockSize] = (byte)(stolen[j] ^ tweaks[j + secondTweak]);
                }
            }

            // The advance uses total, so a run shorter than one message block leaves _position
            // unchanged.
            _position += (total / _messageBlockLength);

            if (outputOffset > 0)
            {
                Array.Copy(target, 0, output, outputOffset, count);
            }

            return total;
        }

        //================================================================
        // Extra codes

        public void EncryptSector(byte[] data, long position) {

            // position is a byte offset and must sit on a 512-byte boundary; data length must
            // likewise be a multiple of 512.
            if (position % DefaultMessageBlockSize != 0)
            {
                throw new CngException(1005,
                    "Position should be positive multiple of MessageBlockLength");
            }
            if (data.Length % DefaultMessageBlockSize != 0) {
                throw new CngException(1005,
                    "The length of the data should be positive multiple of MessageBlockLength");
            }
            
            // convert
            int processed = 0;
            if (_useNativeXts)
            {
                // The sector number is position / 512, passed as an 8-byte IV; for example,
                // position 4096 gives sector 8.
                byte[] tweakBytes = BitConverter.GetBytes(position / DefaultMessageBlockSize);

                int status = BCryptNative.Encrypt(
                    _keyHandle, data, data.Length, IntPtr.Zero, tweakBytes, tweakBytes.Length, data, data.Length, out processed, 0);
                if (status != 0)
                {
                    throw new CngException(1005,
                        "Encrypt Error: " + status.ToString());
                }
            }
            else {
                long tweakIndex = (position / DefaultMessageBlockSize);

                int status = 0;

                int fullBlocks = data.Length / BlockSize;
                int remainder = data.Length % BlockSize;
                int blocks = (remainder == 0) ? fullBlocks : (fullBlocks - 1);

                byte[] tweak = null;
                byte[] tweaks = new byte[data.Length];

                // One tweak per 512-byte sector: at each 32-block boundary, a fresh tweak is made
                // from the next sector number with the tweak key and then multiplied by x for each
                // later block.
                for (int i = 0; i < blocks || (i == 0); i++)
                {
                    if ((i % (DefaultMessageBlockSize / BlockSize)) == 0)
                    {
                        tweak = new byte[BlockSize];
                        byte[] tweakInput = new byte[BlockSize];

                        // ByteArrayHelper.ToBytes gives the 8-byte encoding of the sector number,
                        // which is placed at the front of a zeroed 16-byte block.
                        byte[] indexBytes = ByteArrayHelper.ToBytes(tweakIndex++, 8);
                        Array.Copy(indexBytes, 0, tweakInput, 0, indexBytes.Length);

                        status = BCryptNative.Encrypt(
                            _tweakKeyHandle,
                            tweakInput,
                            tweakInput.Length,
                            IntPtr.Zero,
                            null,
                            0,
                            tweak,
                            tweak.Length,
                            out processed, 0);

                        if (status != 0)
                        {
                            throw new CngException(1005,
                                "Encrypt Error: " + status.ToString());
                        }

                        if (i == 0) {
                            // Advances the first tweak by the number of 16-byte blocks that
                            // position lies into its sector.
                            int skip = (int)((position % DefaultMessageBlockSize) / BlockSize);
                            for (int j = 0; j < skip; j++)
                            {
                                MultiplyTweak(tweak);
                            }
                        }
                    }

                    Array.Copy(tweak, 0, tweaks, i * BlockSize, BlockSize);

                    MultiplyTweak(tweak);
                }

                for (int i = 0; i < blocks; i++)
                {
                    int offset = i * BlockSize;

                    data[offset +  0] ^= tweaks[offset +  0];
                    data[offset +  1] ^= tweaks[offset +  1];
                    data[offset +  2] ^= tweaks[offset +  2];
                    data[offset +  3] ^= tweaks[offset +  3];
                    data[offset +  4] ^= tweaks[offset +  4];
                    data[offset +  5] ^= tweaks[offset +  5];
                    data[offset +  6] ^= tweaks[offset +  6];
                    data[offset +  7] ^= tweaks[offset +  7];
                    data[offset +  8] ^= tweaks[offset +  8];
                    data[offset +  9] ^= tweaks[offset +  9];
                    data[offset + 10] ^= tweaks[offset + 10];
                    data[offset + 11] ^= tweaks[offset + 11];
                    data[offset + 12] ^= tweaks[offset + 12];
                    data[offset + 13] ^= tweaks[offset + 13];
                    data[offset + 14] ^= tweaks[offset + 14];
                    data[offset + 15] ^= tweaks[offset + 15];
                }

                // BCryptNative.Encrypt takes no input offset, so the bulk blocks are copied out
                // and the ECB result is written over the front of data.
                byte[] blocksData = ByteArrayHelper.SubArray(data, 0, blocks * BlockSize);

                status = BCryptNative.Encrypt(
                    _keyHandle,
                    blocksData, blocksData.Length, IntPtr.Zero, null, 0, data, data.Length, out processed, 0);
                if (status != 0)
                {
                    throw new CngException(1005,
                        "Encrypt Error: " + status.ToString());
                }

                for (int i = 0; i < blocks; i++)
                {
                    int offset = i * BlockSize;

                    data[offset +  0] ^= tweaks[offset +  0];
                    data[offset +  1] ^= tweaks[offset +  1];
                    data[offset +  2] ^= tweaks[offset +  2];
                    data[offset +  3] ^= tweaks[offset +  3];
                    data[offset +  4] ^= tweaks[offset +  4];
                    data[offset +  5] ^= tweaks[offset +  5];
                    data[offset +  6] ^= tweaks[offset +  6];
                    data[offset +  7] ^= tweaks[offset +  7];
                    data[offset +  8] ^= tweaks[offset +  8];
                    data[offset +  9] ^= tweaks[offset +  9];
                    data[offset + 10] ^= tweaks[offset + 10];
                    data[offset + 11] ^= tweaks[offset + 11];
                    data[offset + 12] ^= tweaks[offset + 12];
                    data[offset + 13] ^= tweaks[offset + 13];
                    data[offset + 14] ^= tweaks[offset + 14];
                    data[offset + 15] ^= tweaks[offset + 15];
                }

                //
                // encrypt partial block
                //

                if (remainder != 0)
                {
                    byte[] block = new byte[BlockSize];

                    for (int j = 0; j < BlockSize; j++)
                    {
                        data[j + blocks * BlockSize] ^= tweak[j];
                    }

                    status = BCryptNative.Encrypt(
                        _keyHandle,
                        ByteArrayHelper.SubArray(data, blocks * BlockSize, BlockSize),
                        BlockSize, IntPtr.Zero, null, 0, block, block.Length, out processed, 0);
                    if (status != 0)
                    {
                        throw new CngException(1005,
                            "Encrypt Error: " + status.ToString());
                    }

                    for (int j = 0; j < BlockSize; j++)
                    {
                        data[j + blocks * BlockSize] = (byte)(block[j] ^ tweak[j]);
                    }

                    MultiplyTweak(tweak);

                    byte[] stolen = new byte[BlockSize];

                    for (int j = 0; j < remainder; j++)
                    {
                        stolen[j] = data[j + (blocks + 1) * BlockSize];
                        data[j + (blocks + 1) * BlockSize] = data[j + blocks * BlockSize];
                    }

                    for (int j = remainder; j < BlockSize; j++)
                    {
                        stolen[j] = data[j + blocks * BlockSize];
                    }

                    for (int j = 0; j < BlockSize; j++)
                    {
                        stolen[j] ^= tweak[j];
                    }

                    status = BCryptNative.Encrypt(
                        _keyHandle,
                        stolen, BlockSize, IntPtr.Zero, null, 0, block, block.Length, out processed, 0);
                    if (status != 0)
                    {
                        throw new CngException(1005,
                            "Encrypt Error: " + status.ToString());
                    }

                    for (int j = 0; j < BlockSize; j++)
                    {
                        data[j + blocks * BlockSize] = (byte)(block[j] ^ tweak[j]);
                    }
                } // partial block
            }
        }

        /// <summary>
        /// Reverses EncryptSector for the same position: the same checks and the same tweak
        /// sequence, with Decrypt under the data key between the two XORs.
        /// </summary>
        public void DecryptSector(byte[] data, long position) {
            if ((position % DefaultMessageBlockSize) != 0)
            {
                throw new CngException(1005,
                    "Position should be positive multiple of MessageBlockLength");
            }
            if ((data.Length % DefaultMessageBlockSize) != 0)
            {
                throw new CngException(1005,
                    "The length of the data should be positive multiple of MessageBlockLength");
            }

            int processed = 0;

            if (_useNativeXts)
            {
                byte[] tweakBytes = BitConverter.GetBytes(position / DefaultMessageBlockSize);

                int status = BCryptNative.Decrypt(
                    _keyHandle, data, data.Length, IntPtr.Zero, tweakBytes, tweakBytes.Length, 
                    data, data.Length, out processed, 0);
                if (status != 0)
                {
                    throw new CngException(1005, "Decrypt Error: " + status.ToString());
                }
            }
            else {
                long tweakIndex = (position / DefaultMessageBlockSize);

                int status = 0;

                int fullBlocks = data.Length / BlockSize;
                int remainder = data.Length % BlockSize;
                int blocks = (remainder == 0) ? fullBlocks : (fullBlocks - 1);

                byte[] tweak = null;
                byte[] tweaks = new byte[data.Length];

                // Builds the same tweak sequence as EncryptSector, so a sector decrypts correctly
                // only at the position it was encrypted at.
                for (int i = 0; i < blocks || (i == 0); i++) {
                    if ((i % (DefaultMessageBlockSize / BlockSize)) == 0) {
                        tweak = new byte[BlockSize];
                        byte[] tweakInput = new byte[BlockSize];

                        byte[] indexBytes = ByteArrayHelper.ToBytes(tweakIndex++, 8);
                        Array.Copy(indexBytes, 0, tweakInput, 0, indexBytes.Length);

                        status = BCryptNative.Encrypt(
                            _tweakKeyHandle,
                            tweakInput,
                            tweakInput.Length,
                            IntPtr.Zero,
                            null,
                            0,
                            tweak,
                            tweak.Length,
                            out processed, 0);

                        if (status != 0) {
                            throw new CngException(1005,
                                "Encrypt Error: " + status.ToString());
                        }

                        if (i == 0) {
                            int skip = (int)((position % DefaultMessageBlockSize) / BlockSize);
                            for (int j = 0; j < skip; j++)
                            {
                                MultiplyTweak(tweak);
                            }
                        }
                    }

                    Array.Copy(tweak, 0, tweaks, i * BlockSize, BlockSize);

                    MultiplyTweak(tweak);
                }

                for (int i = 0; i < blocks; i++)
                {
                    int offset = i * BlockSize;

                    data[offset +  0] ^= tweaks[offset +  0];
                    data[offset +  1] ^= tweaks[offset +  1];
                    data[offset +  2] ^= tweaks[offset +  2];
                    data[offset +  3] ^= tweaks[offset +  3];
                    data[offset +  4] ^= tweaks[offset +  4];
                    data[offset +  5] ^= tweaks[offset +  5];
                    data[offset +  6] ^= tweaks[offset +  6];
                    data[offset +  7] ^= tweaks[offset +  7];
                    data[offset +  8] ^= tweaks[offset +  8];
                    data[offset +  9] ^= tweaks[offset +  9];
                    data[offset + 10] ^= tweaks[offset + 10];
                    data[offset + 11] ^= tweaks[offset + 11];
                    data[offset + 12] ^= tweaks[offset + 12];
                    data[offset + 13] ^= tweaks[offset + 13];
                    data[offset + 14] ^= tweaks[offset + 14];
                    data[offset + 15] ^= tweaks[offset + 15];
                }

                // The bulk blocks are copied out because Decrypt takes no input offset, and the
                // result is written over the front of data.
                byte[] blocksData = ByteArrayHelper.SubArray(data, 0, blocks * BlockSize);

                status = BCryptNative.Decrypt(
                    _keyHandle, blocksData, blocksData.Length, IntPtr.Zero, null, 0, data, data.Length, out processed, 0);
                if (status != 0)
                {
                    throw new CngException(1005,
                        "Encrypt Error: " + status.ToString());
                }

                for (int i = 0; i < blocks; i++)
                {
                    int offset = i * BlockSize;

                    data[offset +  0] ^= tweaks[offset +  0];
                    data[offset +  1] ^= tweaks[offset +  1];
                    data[offset +  2] ^= tweaks[offset +  2];
                    data[offset +  3] ^= tweaks[offset +  3];
                    data[offset +  4] ^= tweaks[offset +  4];
                    data[offset +  5] ^= tweaks[offset +  5];
                    data[offset +  6] ^= tweaks[offset +  6];
                    data[offset +  7] ^= tweaks[offset +  7];
                    data[offset +  8] ^= tweaks[offset +  8];
                    data[offset +  9] ^= tweaks[offset +  9];
                    data[offset + 10] ^= tweaks[offset + 10];
                    data[offset + 11] ^= tweaks[offset + 11];
                    data[offset + 12] ^= tweaks[offset + 12];
                    data[offset + 13] ^= tweaks[offset + 13];
                    data[offset + 14] ^= tweaks[offset + 14];
                    data[offset + 15] ^= tweaks[offset + 15];
                }

                //
                // decrypt partial block
                //

                if (remainder != 0)
                {
                    byte[] block = new byte[BlockSize];

                    byte[] nextTweak = new byte[tweak.Length];
                    Array.Copy(tweak, 0, nextTweak, 0, tweak.Length);
                    MultiplyTweak(nextTweak);

                    for (int j = 0; j < BlockSize; j++)
                    {
                        data[j + blocks * BlockSize] ^= nextTweak[j];
                    }

                    status = BCryptNative.Decrypt(
                        _keyHandle,
                        ByteArrayHelper.SubArray(data, blocks * BlockSize, BlockSize),
                        BlockSize, IntPtr.Zero, null, 0, block, block.Length, out processed, 0);
                    if (status != 0)
                    {
                        throw new CngException(1005,
                            "Encrypt Error: " + status.ToString());
                    }

                    for (int j = 0; j < BlockSize; j++)
                    {
                        data[j + blocks * BlockSize] = (byte)(block[j] ^ nextTweak[j]);
                    }

                    byte[] stolen = new byte[BlockSize];

                    for (int j = 0; j < remainder; j++)
                    {
                        stolen[j] = data[j + (blocks + 1) * BlockSize];
                        data[j + (blocks + 1) * BlockSize] = data[j + blocks * BlockSize];
                    }

                    for (int j = remainder; j < BlockSize; j++)
                    {
                        stolen[j] = data[j + blocks * BlockSize];
                    }

                    for (int j = 0; j < BlockSize; j++)
                    {
                        stolen[j] ^= tweak[j];
                    }

                    status = BCryptNative.Decrypt(
                        _keyHandle,
                        stolen, BlockSize, IntPtr.Zero, null, 0, block, block.Length, out processed, 0);
                    if (status != 0)
                    {
                        throw new CngException(1005,
                            "Encrypt Error: " + status.ToString());
                    }

                    for (int j = 0; j < BlockSize; j++)
                    {
                        data[j + blocks * BlockSize] = (byte)(block[j] ^ tweak[j]);
                    }
                } // partial block
            }
        }

        // multiply the tweak by x in GF(2^128)
        private void MultiplyTweak(byte[] tweak)
        {

            // Byte 0 is least significant: shifting left one bit moves each byte's top bit into
            // the low bit of the next byte.
            byte carryIn = 0;
            byte carryOut = 0;

            for (int i = 0; i < BlockSize; i++) {
                carryOut = (byte)(tweak[i] >> 7);
                tweak[i] = (byte)((tweak[i] << 1 | carryIn) & 0xFF);
                carryIn = carryOut;
            }

            // A bit shifted out of byte 15 is folded back by XORing 0x87 into byte 0, the
            // reduction for x^128 + x^7 + x^2 + x + 1. For example, a tweak with only 0x80 in byte
            // 15 becomes 0x87 in byte 0 and zeros elsewhere.
            if (carryOut > 0)
            {
                tweak[0 ] ^= 0x87;
            }
        }

        /// <summary>
        /// Calls Dispose(true) and then suppresses finalization, so the finalizer's Dispose(false)
        /// no longer runs for this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
