/*
 * Provides the shared ICryptoTransform machinery for block ciphers. CipherTransformBase stores the
 * mode, the padding, the block sizes, a cloned IV, a working chainBlock and a two-block ctsBuffer,
 * and it routes TransformBlock either to TransformDirect or, through ProcessBlocks, to one routine
 * per cipher mode. BlockCipherTransform implements those routines on top of a single abstract
 * TransformCurrentBlock that transforms chainBlock, so a subclass supplies only the raw block
 * operation. Chaining state lives in the iv field, which the CBC and feedback routines copy back
 * at the end, and in pendingCount and feedbackPosition. Successive TransformBlock calls therefore
 * continue one stream, while TransformFinalBlock adds padding or finishes ciphertext stealing.
 */
using System;
using System.Security.Cryptography;

namespace Certificates
{
    internal abstract class CipherTransformBase : ICryptoTransform
    {
        protected System.Security.Cryptography.CipherMode cipherMode = System.Security.Cryptography.CipherMode.ECB;
        protected System.Security.Cryptography.PaddingMode paddingMode = System.Security.Cryptography.PaddingMode.None;
        protected bool supportsReuse;
        protected bool supportsMultipleBlocks;
        protected int inputBlockSize;
        protected int outputBlockSize;
        protected int feedbackSize;
        /// <summary>
        /// Working block for TransformCurrentBlock; it starts at inputBlockSize bytes, but
        /// TransformDirect resizes it to each call's length.
        /// </summary>
        protected byte[] chainBlock;
        /// <summary>
        /// Private IV that the CBC, OFB, CFB and counter routines update, so the next call
        /// continues the chain.
        /// </summary>
        protected byte[] iv;
        protected bool directMode;
        /// <summary>
        /// Holds two blocks of carried-over input: either the held-back block of a padded
        /// CipherModeTransform or up to two blocks awaiting ciphertext stealing.
        /// </summary>
        protected byte[] ctsBuffer;
        /// <summary>
        /// Number of valid bytes at the start of ctsBuffer.
        /// </summary>
        protected int pendingCount;
        /// <summary>
        /// Offset of the next unused keystream byte in chainBlock for the counter routine; 0 means
        /// a fresh keystream block is needed.
        /// </summary>
        protected int feedbackPosition;
        private bool disposed;

        protected CipherTransformBase(byte[] iv, int inputSize, int outputSize, CipherMode mode, PaddingMode padding, int feedback)
        {
            inputBlockSize = inputSize;
            outputBlockSize = outputSize;
            feedbackSize = feedback;
            cipherMode = mode;
            paddingMode = padding;
            // Cloning keeps the chaining updates written into iv from reaching the caller's array.
            this.iv = iv != null ? (byte[])iv.Clone() : null;
            chainBlock = new byte[inputBlockSize];
            ctsBuffer = new byte[inputBlockSize * 2];
            pendingCount = 0;
            feedbackPosition = 0;
        }

        public virtual bool IsTransformReusable()
        {
            return supportsReuse;
        }

        public virtual bool AllowsMultipleBlocks()
        {
            return supportsMultipleBlocks;
        }

        public virtual int GetInputBlockSize()
        {
            return inputBlockSize;
        }

        public virtual int GetOutputBlockSize()
        {
            return outputBlockSize;
        }

        public virtual bool CanReuseTransform
        {
            get
            {
                return IsTransformReusable();
            }
        }

        public virtual bool CanTransformMultipleBlocks
        {
            get
            {
                return AllowsMultipleBlocks();
            }
        }

        public virtual int InputBlockSize
        {
            get
            {
                return GetInputBlockSize();
            }
        }

        public virtual int OutputBlockSize
        {
            get
            {
                return GetOutputBlockSize();
            }
        }

        protected virtual void DisposeCore(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            // Only marks the instance as disposed; no buffers are cleared.
            disposed = true;
        }

        ~CipherTransformBase()
        {
            DisposeCore(false);
        }

        public void Dispose()
        {
            DisposeCore(true);
        }

        public virtual int TransformBlock(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            // Both bounds checks use count, and an out-of-range value raises a plain Exception.
            if (inputOffset + count > input.Length)
            {
                throw new Exception("Input offset and length combination goes beyond bounds of array.");
            }

            if (outputOffset + count > output.Length)
            {
                throw new Exception("Output offset and length combination goes beyond bounds of array.");
            }

            if (directMode)
            {
                // In direct mode the whole range goes through TransformCurrentBlock in one call,
                // without block rounding, and all count bytes are reported as written.
                TransformDirect(input, inputOffset, count, output, outputOffset);
                return count;
            }

            if (cipherMode != CipherMode.CFB && cipherMode != CipherMode.OFB)
            {
                // ProcessBlocks sends mode value 6 to EncryptCtr. Apart from CFB and OFB, only
                // value 6 with None padding keeps a partial trailing block here.
                if (cipherMode != (CipherMode)6 || paddingMode != PaddingMode.None)
                {
                    // Trailing bytes short of a block are dropped from this call and from the
                    // returned count; with a 16-byte block, 40 bytes become 32.
                    count = (count / inputBlockSize) * inputBlockSize;
                    // The type test limits the held-back path to CipherModeTransform; other padded
                    // transforms go straight to ProcessBlocks.
                    if (cipherMode != CipherMode.CTS && paddingMode != PaddingMode.None && this is CipherModeTransform)
                    {
                        return ProcessHeldBack(input, inputOffset, count, output, outputOffset);
                    }
                }
            }

            return ProcessBlocks(input, inputOffset, count, output, outputOffset);
        }

        public int ProcessBlocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            if (cipherMode == CipherMode.ECB)
            {
                EncryptEcb(input, inputOffset, count, output, outputOffset);
            }
            else if (cipherMode == CipherMode.CBC)
            {
                EncryptCbc(input, inputOffset, count, output, outputOffset);
            }
            else if (cipherMode == CipherMode.OFB)
            {
                if (feedbackSize == 8)
                {
                    EncryptOfb8(input, inputOffset, count, output, outputOffset);
                }
                else
                {
                    EncryptOfb(input, inputOffset, count, output, outputOffset);
                }
            }
            else if (cipherMode == CipherMode.CFB)
            {
                if (feedbackSize == 8)
                {
                    EncryptCfb8(input, inputOffset, count, output, outputOffset);
                }
                else
                {
                    EncryptCfb(input, inputOffset, count, output, outputOffset);
                }
            }
            else if (cipherMode == CipherMode.CTS)
            {
                // CTS returns the number of bytes it actually wrote, which can be fewer than count
                // because it buffers the tail.
                return ProcessCtsBlocks(input, inputOffset, count, output, outputOffset);
            }
            else if (cipherMode == (CipherMode)6)
            {
                EncryptCtr(input, inputOffset, count, output, outputOffset);
            }

            // Any other mode value writes nothing but still reports count bytes.
            return count;
        }

        private int ProcessHeldBack(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            // Returning early keeps an empty call from releasing the held-back block.
            if (count == 0)
            {
                return 0;
            }

            // A padded decryptor keeps its last block back for TransformFinalBlock, which strips
            // the padding.
            byte[] combined = new byte[pendingCount + count];
            Array.Copy(ctsBuffer, 0, combined, 0, pendingCount);
            Array.Copy(input, inputOffset, combined, pendingCount, count);
            // With a 16-byte block and nothing pending, a 32-byte call writes 16 bytes and keeps
            // 16. Each later 16-byte call writes the block held from before, so output lags input
            // by one block.
            int ready = combined.Length - inputBlockSize;
            ProcessBlocks(combined, 0, ready, output, outputOffset);
            Array.Copy(combined, ready, ctsBuffer, 0, inputBlockSize);
            pendingCount = inputBlockSize;
            return ready;
        }

        protected int ProcessCtsBlocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            int processed = 0;
            // The empty loop only steps processed up by whole blocks until at most two blocks
            // remain, so once the total exceeds two blocks, more than one and at most two stay
            // buffered. With a 16-byte block, nothing pending and 50 new bytes, processed ends at
            // 32 and 18 bytes stay.
            for (; pendingCount + count - processed > 2 * inputBlockSize; processed += inputBlockSize)
            {
            }

            if (processed > 0)
            {
                byte[] combined = new byte[pendingCount + count];
                Array.Copy(ctsBuffer, 0, combined, 0, pendingCount);
                Array.Copy(input, inputOffset, combined, pendingCount, count);
                // Only blocks that cannot be among the last two go through plain CBC here.
                EncryptCbc(combined, 0, processed, output, outputOffset);
                pendingCount = combined.Length - processed;
                Array.Copy(combined, processed, ctsBuffer, 0, pendingCount);
            }
            else
            {
                // Reaching this branch means pendingCount + count is at most two blocks, so the
                // data fits in ctsBuffer.
                Array.Copy(input, inputOffset, ctsBuffer, pendingCount, count);
                pendingCount += count;
            }

            return processed;
        }

        /// <summary>
        /// Big-endian increment with carry: ...00 FF becomes ...01 00, and a counter of all 0xFF
        /// bytes wraps to all zeros.
        /// </summary>
        protected void IncrementCounter(byte[] counter)
        {
            for (int i = (counter.Length - 1); (i >= 0); i--)
            {
                counter[i] = (byte)((counter[i] + 0x1) & 0xFF);
                if (counter[i] != 0)
                {
                    return;
                }
            }
        }

        protected abstract void EncryptEcb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);

        protected abstract void EncryptCbc(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);

        protected abstract void EncryptOfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);

        protected abstract void EncryptOfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);

        protected abstract void EncryptCfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);

        protected abstract void EncryptCfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);

        protected abstract void TransformDirect(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);

        public abstract byte[] TransformFinalBlock(byte[] buff, int offset, int count);

        protected abstract byte[] FinalizeCts(byte[] input, int inputOffset, int count);

        protected abstract void EncryptCtr(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);
    }

    internal abstract class BlockCipherTransform : CipherTransformBase
    {
        /// <summary>
        /// Must leave its result in chainBlock, either in place or by assigning a new array; every
        /// mode routine and TransformDirect read the result from there.
        /// </summary>
        protected abstract void TransformCurrentBlock();

        protected BlockCipherTransform(byte[] iv, int inputSize, int outputSize, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int feedback)
            : base(iv, inputSize, outputSize, mode, padding, feedback)
        {
        }

        protected override void EncryptEcb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            // Expects count to be a multiple of inputBlockSize; on this path, the rounding in
            // TransformBlock and the padding in TransformFinalBlock provide that.
            while (count > 0)
            {
                Array.Copy(input, inputOffset, chainBlock, 0, inputBlockSize);
                inputOffset += inputBlockSize;
                TransformCurrentBlock();
                Array.Copy(chainBlock, 0, output, outputOffset, inputBlockSize);
                outputOffset += inputBlockSize;
                count -= inputBlockSize;
            }
        }

        protected override void EncryptCbc(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            // Starting from the saved iv, and copying the last output block back into it at the
            // end, carries the chain across calls.
            Array.Copy(iv, 0, chainBlock, 0, inputBlockSize);
            while (count > 0)
            {
                for (int i = 0; i < inputBlockSize; i++)
                {
                    chainBlock[i] ^= input[inputOffset++];
                }

                TransformCurrentBlock();
                Array.Copy(chainBlock, 0, output, outputOffset, inputBlockSize);
                outputOffset += inputBlockSize;
                count -= inputBlockSize;
            }

            Array.Copy(chainBlock, 0, iv, 0, inputBlockSize);
        }

        protected override void EncryptOfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            Array.Copy(iv, 0, chainBlock, 0, inputBlockSize);
            while (count > 0)
            {
                // Each pass encrypts the register again to get the next keystream block; a short
                // final block uses only the first count bytes.
                TransformCurrentBlock();

                int length = System.Math.Min(count, inputBlockSize);
                for (int i = 0; i < length; i++)
                {
                    output[outputOffset++] = (byte)(chainBlock[i] ^ input[inputOffset++]);
                    count--;
                }
            }

            // Keystream bytes left unused in a partial block are discarded, because the next call
            // starts by transforming the stored register and so begins a new keystream block.
            Array.Copy(chainBlock, 0, iv, 0, inputBlockSize);
        }

        protected override void EncryptOfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            Array.Copy(iv, 0, chainBlock, 0, inputBlockSize);
            byte[] previous = new byte[inputBlockSize];
            while (count > 0)
            {
                Array.Copy(chainBlock, 0, previous, 0, inputBlockSize);
                TransformCurrentBlock();
                output[outputOffset++] = (byte)(chainBlock[0] ^ input[inputOffset++]);
                count--;
                // Saving the transformed first byte in the last slot has to happen before the copy
                // below, which overwrites chainBlock[0]. The result is the previous register
                // shifted left by one byte, with that keystream byte appended.
                chainBlock[inputBlockSize - 1] = chainBlock[0];
                Array.Copy(previous, 1, chainBlock, 0, inputBlockSize - 1);
            }

            Array.Copy(chainBlock, 0, iv, 0, inputBlockSize);
        }

        protected override void EncryptCfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            Array.Copy(iv, 0, chainBlock, 0, inputBlockSize);
            byte[] previous = new byte[inputBlockSize];
            while (count > 0)
            {
                Array.Copy(chainBlock, 0, previous, 0, inputBlockSize);
                TransformCurrentBlock();
                byte value = (byte)(chainBlock[0] ^ input[inputOffset++]);
                // Unlike OFB-8, the byte fed back into the register is the output byte, not the
                // keystream byte.
                chainBlock[inputBlockSize - 1] = value;
                output[outputOffset++] = value;
                count--;
                Array.Copy(previous, 1, chainBlock, 0, inputBlockSize - 1);
            }

            Array.Copy(chainBlock, 0, iv, 0, inputBlockSize);
        }

        protected override void EncryptCfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            Array.Copy(iv, 0, chainBlock, 0, inputBlockSize);
            while (count > 0)
            {
                TransformCurrentBlock();
                int length = System.Math.Min(count, inputBlockSize);
                for (int i = 0; i < length; i++)
                {
                    byte value = (byte)(chainBlock[i] ^ input[inputOffset++]);
                    // The output byte replaces the keystream byte, so the next pass encrypts this
                    // pass's output. After a partial final block, the remaining register bytes are
                    // still keystream bytes.
                    chainBlock[i] = value;
                    output[outputOffset++] = value;
                    count--;
                }
            }

            Array.Copy(chainBlock, 0, iv, 0, inputBlockSize);
        }

        protected override void TransformDirect(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            // The array is resized to exactly count bytes, so TransformCurrentBlock sees the whole
            // call at once and must accept any length.
            if (chainBlock == null || chainBlock.Length != count)
            {
                chainBlock = new byte[count];
            }

            Array.Copy(input, inputOffset, chainBlock, 0, count);
            TransformCurrentBlock();
            Array.Copy(chainBlock, 0, output, outputOffset, count);
        }

        protected override byte[] FinalizeCts(byte[] input, int inputOffset, int count)
        {
            byte[] processedOutput = new byte[count + pendingCount];
            int processed = ProcessCtsBlocks(input, inputOffset, count, processedOutput, 0);
            // After ProcessCtsBlocks, pendingCount holds the final one to two blocks; stealing
            // needs more than one block of input in total.
            if (pendingCount <= inputBlockSize)
            {
                throw new Exception("CTS require the plaintext to be longer than one block.");
            }

            byte[] lastFull = new byte[inputBlockSize];
            EncryptCbc(ctsBuffer, 0, inputBlockSize, lastFull, 0);
            // Zero-fills the partial last block so that the second CBC call encrypts a full block.
            for (int i = pendingCount; i < ctsBuffer.Length; i++)
            {
                ctsBuffer[i] = 0;
            }

            byte[] lastPartial = new byte[inputBlockSize];
            EncryptCbc(ctsBuffer, inputBlockSize, inputBlockSize, lastPartial, 0);

            // With a 16-byte block and 50 bytes in total, 32 bytes go out as plain CBC and 18
            // remain. The result is those 32 bytes, then all 16 bytes of ciphertext from the
            // zero-padded last block, then the first 2 bytes of ciphertext from the full block, 50
            // bytes in all.
            byte[] result = new byte[processed + pendingCount];
            Array.Copy(processedOutput, 0, result, 0, processed);
            Array.Copy(lastPartial, 0, result, processed, lastPartial.Length);
            Array.Copy(lastFull, 0, result, processed + lastPartial.Length, pendingCount - inputBlockSize);
            return result;
        }

        protected override void EncryptCtr(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            while (count > 0)
            {
                // A new keystream block is made from the current counter only at a block boundary,
                // so a call can resume in the middle of the previous call's keystream.
                if (feedbackPosition == 0)
                {
                    Array.Copy(iv, 0, chainBlock, 0, inputBlockSize);
                    TransformCurrentBlock();
                }

                int start = feedbackPosition;
                int length = inputBlockSize - start;
                // If the data ends inside the block, only the position advances; if it reaches the
                // block's end, even exactly, the counter is incremented and the position reset.
                // With a 16-byte block and two 10-byte calls, the first call leaves position 10.
                // The second uses 6 more bytes, increments the counter, then takes 4 bytes of a
                // new block.
                if (length > count)
                {
                    length = count;
                    feedbackPosition += length;
                }
                else
                {
                    IncrementCounter(iv);
                    feedbackPosition = 0;
                }

                int end = start + length;
                for (int i = start; i < end; i++)
                {
                    output[outputOffset++] = (byte)(chainBlock[i] ^ input[inputOffset++]);
                }

                count -= length;
            }
        }

        /// <summary>
        /// Empty hook that GcmEncryptor overrides.
        /// </summary>
        public virtual void ProcessAad(byte[] key, byte[] nonce, int macSize)
        {
        }

        public override byte[] TransformFinalBlock(byte[] input, int offset, int count)
        {
            if (offset + count > input.Length)
            {
                throw new Exception("Offset and length combination goes beyond bounds of array.");
            }

            // Direct mode finishes in one TransformCurrentBlock call over all count bytes, without
            // padding.
            if (directMode)
            {
                byte[] direct = new byte[count];
                TransformDirect(input, offset, count, direct, 0);
                return direct;
            }

            if (cipherMode == System.Security.Cryptography.CipherMode.CTS)
            {
                return FinalizeCts(input, offset, count);
            }

            int remainder = count % inputBlockSize;

            // OFB never pads, so a partial last block is simply XORed with keystream.
            if (cipherMode != System.Security.Cryptography.CipherMode.OFB)
            {
                // CFB and mode value 6 accept a partial block without padding; other modes with
                // None padding need whole blocks.
                if (remainder > 0 && paddingMode == System.Security.Cryptography.PaddingMode.None && cipherMode != System.Security.Cryptography.CipherMode.CFB && cipherMode != (System.Security.Cryptography.CipherMode)6)
                {
                    throw new Exception("Length is not a multiple of InputBlockSize and Padding is set to None.");
                }
                if (paddingMode != System.Security.Cryptography.PaddingMode.None)
                {
                    // With padding other than Zeros, a block-aligned input still gets one full block
                    // of padding, because the remainder of 0 gives padLength equal to the block size.
                    int padLength = (paddingMode == PaddingMode.Zeros && remainder == 0) ? 0 : inputBlockSize - remainder;
                    if (padLength > 0)
                    {
                        byte[] padded = new byte[count + padLength];
                        Array.Copy(input, offset, padded, 0, count);
                        byte padValue = 0x0;
                        switch (paddingMode)
                        {
                            case PaddingMode.PKCS7:
                            case PaddingMode.ANSIX923:
                            case PaddingMode.ISO10126:
                                // PKCS7 uses padLength for every pad byte, ANSIX923 uses zeros
                                // with padLength last, and ISO10126 uses random bytes with
                                // padLength last. With a 16-byte block and 21 bytes under PKCS7,
                                // the remainder of 5 gives padLength 11, and bytes 21 to 31 become
                                // 0x0B.
                                padValue = (byte)padLength;
                                break;
                            case PaddingMode.Zeros:
                                padValue = 0x0;
                                break;
                        }

                        byte[] randomBytes = null;

                        if (paddingMode == PaddingMode.ISO10126)
                        {
                            // ISO10126 padding is refused with error 702 unless
                            // ConfigurableProvider.AllowWeakAlgorithms is set.
                            if (!ConfigurableProvider.AllowWeakAlgorithms)
                            {
                                throw new CngException(702, "ISO10126 is deprecated.");
                            }

                            randomBytes = CryptoCompat.GenerateRandomBytes(inputBlockSize);
                        }

                        for (int i = count; i < count + padLength; i++)
                        {
                            byte value = padValue;

                            // Only PKCS7 and Zeros keep padValue in every byte before the last.
                            if (i < count + padLength - 1)
                            {
                                if (paddingMode == PaddingMode.ANSIX923)
                                {
                                    value = 0x0;
                                }

                                if (paddingMode == PaddingMode.ISO10126)
                                {
                                    value = randomBytes[(i % inputBlockSize)];
                                }
                            }

                            padded[i] = value;
                        }

                        input = padded;
                        offset = 0;
                        count += padLength;
                    }
                }
            }

            byte[] output = new byte[count];
            // Padded or not, the input goes through the same mode routines as TransformBlock,
            // continuing from the state that earlier calls left in iv and feedbackPosition.
            ProcessBlocks(input, offset, count, output, 0);

            return output;
        }
    }
}
