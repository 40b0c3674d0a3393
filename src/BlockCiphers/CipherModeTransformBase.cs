/*
 * Encryption-side versions of the block cipher modes, all built on one hook: EncryptBlock()
 * replaces or transforms Buff, and each subclass supplies the cipher. The ECB loop and CBC run the
 * hook per full block. OFB, the CFB variants and the counter path run it on register contents
 * seeded from IVBuff; all but the counter path save the register back for the next call, and the
 * counter path tracks its position with KeyStreamPos. EncryptCts handles a short last block.
 * TransformFinalBlock appends padding before TransformFinalBlockDecryptStream fills the output.
 */
namespace BlockCiphers
{
    using System;
    using System.Security.Cryptography;

    internal abstract class CipherModeTransformBase : CipherTransformCore
    {
        /// <summary>
        /// Six is outside the members .NET defines for CipherMode. The length checks here and the
        /// schedule choice in WideBlockDecryptTransform treat it alongside OFB and CFB.
        /// </summary>
        internal const CipherMode CounterMode = (CipherMode) 6;

        protected CipherModeTransformBase(byte[] rgbKey, int maxKeyLen, int blockSizeByte, CipherMode mode, PaddingMode padding, int feedBackByte) : base(rgbKey, maxKeyLen, blockSizeByte, mode, padding, feedBackByte)
        {
        }

        /// <summary>
        /// ECB loop. Every pass moves exactly BlockSizeByte bytes, so inputCount is expected to be
        /// whole blocks.
        /// </summary>
        protected override void EncryptBlock(byte[] input, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            while (inputCount > 0)
            {
                Array.Copy(input, inputOffset, this.Buff, 0, this.BlockSizeByte);
                inputOffset += this.BlockSizeByte;
                this.EncryptBlock();
                Array.Copy(this.Buff, 0, outputBuffer, outputOffset, this.BlockSizeByte);
                outputOffset += this.BlockSizeByte;
                inputCount -= this.BlockSizeByte;
            }
        }

        /// <summary>
        /// CBC encryption. Buff starts as IVBuff, each plaintext block is XORed into it and the
        /// hook encrypts the result, so every pass leaves the ciphertext block in Buff to chain
        /// into the next one. The last ciphertext block is saved to IVBuff.
        /// </summary>
        protected override void ProcessCbcEncrypt(byte[] input, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            Array.Copy(this.IVBuff, 0, this.Buff, 0, this.BlockSizeByte);
            while (inputCount > 0)
            {
                for (int i = 0; i < this.BlockSizeByte; i++)
                {
                    this.Buff[i] ^= input[inputOffset++];
                }
                this.EncryptBlock();
                Array.Copy(this.Buff, 0, outputBuffer, outputOffset, this.BlockSizeByte);
                outputOffset += this.BlockSizeByte;
                inputCount -= this.BlockSizeByte;
            }
            Array.Copy(this.Buff, 0, this.IVBuff, 0, this.BlockSizeByte);
        }

        /// <summary>
        /// Same keystream loop as the decrypt side's OFB. Buff goes through the hook once per block
        /// and is never mixed with data, and it is saved to IVBuff at the end.
        /// </summary>
        protected override void ProcessOfb(byte[] input, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            Array.Copy(this.IVBuff, 0, this.Buff, 0, this.BlockSizeByte);
            while (inputCount > 0)
            {
                this.EncryptBlock();
                int num = Math.Min(inputCount, this.BlockSizeByte);
                for (int i = 0; i < num; i++)
                {
                    outputBuffer[outputOffset++] = (byte) (this.Buff[i] ^ input[inputOffset++]);
                    inputCount--;
                }
            }
            Array.Copy(this.Buff, 0, this.IVBuff, 0, this.BlockSizeByte);
        }

        /// <summary>
        /// Byte-wise feedback in which the register keeps the keystream byte, the same shape as the
        /// decrypt side's method of the same name.
        /// </summary>
        protected override void ProcessCfb8Encrypt(byte[] input, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            Array.Copy(this.IVBuff, 0, this.Buff, 0, this.BlockSizeByte);
            byte[] buffer = new byte[this.BlockSizeByte];
            while (inputCount > 0)
            {
                Array.Copy(this.Buff, 0, buffer, 0, this.BlockSizeByte);
                this.EncryptBlock();
                outputBuffer[outputOffset++] = (byte) (this.Buff[0] ^ input[inputOffset++]);
                inputCount--;
                this.Buff[this.BlockSizeByte - 1] = this.Buff[0];
                Array.Copy(buffer, 1, this.Buff, 0, this.BlockSizeByte - 1);
            }
            Array.Copy(this.Buff, 0, this.IVBuff, 0, this.BlockSizeByte);
        }

        /// <summary>
        /// Byte-wise feedback in which the register takes the byte just produced. With an 8-byte
        /// block, r0..r7 becomes r1..r7 followed by the output byte.
        /// </summary>
        protected override void ProcessCfb8Decrypt(byte[] input, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            Array.Copy(this.IVBuff, 0, this.Buff, 0, this.BlockSizeByte);
            byte[] buffer = new byte[this.BlockSizeByte];
            while (inputCount > 0)
            {
                Array.Copy(this.Buff, 0, buffer, 0, this.BlockSizeByte);
                this.EncryptBlock();
                byte num = (byte) (this.Buff[0] ^ input[inputOffset++]);
                this.Buff[this.BlockSizeByte - 1] = num;
                outputBuffer[outputOffset++] = num;
                inputCount--;
                Array.Copy(buffer, 1, this.Buff, 0, this.BlockSizeByte - 1);
            }
            Array.Copy(this.Buff, 0, this.IVBuff, 0, this.BlockSizeByte);
        }

        /// <summary>
        /// Full-block CFB encryption. Each output byte is written back into Buff, so a complete
        /// block leaves the ciphertext in Buff for the next hook call. A short last block leaves
        /// Buff part ciphertext and part keystream, and that mixture is what IVBuff receives.
        /// </summary>
        protected override void ProcessCfbEncrypt(byte[] input, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            Array.Copy(this.IVBuff, 0, this.Buff, 0, this.BlockSizeByte);
            while (inputCount > 0)
            {
                this.EncryptBlock();
                int num = Math.Min(inputCount, this.BlockSizeByte);
                for (int i = 0; i < num; i++)
                {
                    byte num3 = (byte) (this.Buff[i] ^ input[inputOffset++]);
                    this.Buff[i] = num3;
                    outputBuffer[outputOffset++] = num3;
                    inputCount--;
                }
            }
            Array.Copy(this.Buff, 0, this.IVBuff, 0, this.BlockSizeByte);
        }

        /// <summary>
        /// Runs the hook once over exactly inputCount bytes, reallocating Buff when its length
        /// differs. The authenticated transforms rely on this to see the whole slice.
        /// </summary>
        protected override void ProcessSingleBlock(byte[] input, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            if (((this.Buff == null) || (this.Buff.Length != inputCount)))
            {
                this.Buff = new byte[inputCount];
            }
            Array.Copy(input, inputOffset, this.Buff, 0, inputCount);
            this.EncryptBlock();
            Array.Copy(this.Buff, 0, outputBuffer, outputOffset, inputCount);
        }

        /// <summary>
        /// Swaps the final two blocks so a short last block needs no padding. The first tail block
        /// is CBC-encrypted, which also moves IVBuff on. Everything in PaddingBuff past
        /// PaddingBuffSize is zeroed so the short block is zero-filled, and that block is
        /// CBC-encrypted in turn. The output is the num leading bytes, the full last ciphertext
        /// block, then only the first PaddingBuffSize - BlockSizeByte bytes of the earlier one: 16
        /// + 4 bytes for a 20-byte tail with 16-byte blocks.
        /// </summary>
        protected override byte[] EncryptCts(byte[] input, int offset, int count)
        {
            byte[] buffer = new byte[count + this.PaddingBuffSize];
            int num = this.PaddedLength(input, offset, count, buffer, 0);
            if (this.PaddingBuffSize <= this.BlockSizeByte)
            {
                throw new Exception("CTS require the plaintext to be longer than one block.");
            }
            byte[] buffer2 = new byte[this.BlockSizeByte];
            this.ProcessCbcEncrypt(this.PaddingBuff, 0, this.BlockSizeByte, buffer2, 0);
            for (int i = this.PaddingBuffSize; i < this.PaddingBuff.Length; i++)
            {
                this.PaddingBuff[i] = 0;
            }
            byte[] buffer3 = new byte[this.BlockSizeByte];
            this.ProcessCbcEncrypt(this.PaddingBuff, this.BlockSizeByte, this.BlockSizeByte, buffer3, 0);
            byte[] buffer4 = new byte[num + this.PaddingBuffSize];
            Array.Copy(buffer, 0, buffer4, 0, num);
            Array.Copy(buffer3, 0, buffer4, num, buffer3.Length);
            Array.Copy(buffer2, 0, buffer4, num + buffer3.Length, this.PaddingBuffSize - this.BlockSizeByte);
            return buffer4;
        }

        /// <summary>
        /// Counter path that keeps its place across calls. KeyStreamPos marks how much of the
        /// keystream block in Buff is used, a new block is made from IVBuff only at position 0, and
        /// IVBuff is incremented as soon as a block is used up. At position 10 with 16-byte blocks,
        /// 4 bytes use keystream bytes 10..13 and leave position 14; 6 bytes use 10..15, increment
        /// the counter and reset to 0. Buff must not change between calls.
        /// </summary>
        protected override void ProcessCfbPartial(byte[] input, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            while (inputCount > 0)
            {
                if (this.KeyStreamPos == 0)
                {
                    Array.Copy(this.IVBuff, 0, this.Buff, 0, this.BlockSizeByte);
                    this.EncryptBlock();
                }
                int start = this.KeyStreamPos;
                int num = this.BlockSizeByte - start;
                if (num > inputCount)
                {
                    num = inputCount;
                    this.KeyStreamPos += num;
                }
                else
                {
                    Increment(this.IVBuff);
                    this.KeyStreamPos = 0;
                }
                for (int i = start; i < (start + num); i++)
                {
                    outputBuffer[outputOffset++] = (byte) (this.Buff[i] ^ input[inputOffset++]);
                }
                inputCount -= num;
            }
        }

        /// <summary>
        /// No-op; AuthenticatedEncryptTransform overrides it to replace its nonce, AAD and tag
        /// size.
        /// </summary>
        public virtual void SetIv(byte[] nonce, byte[] aad, int blocksize)
        {
        }

        /// <summary>
        /// When Encrypting is set, the slice goes through a single hook pass. Otherwise CTS goes to
        /// EncryptCts, the length is checked, padding is appended unless the mode is OFB, and the
        /// stream routine fills an output of the padded length.
        /// </summary>
        public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            if ((inputOffset + inputCount) > inputBuffer.Length)
            {
                throw new Exception("Offset and length combination goes beyond bounds of array.");
            }
            if (base.Encrypting)
            {
                byte[] encrypted = new byte[inputCount];
                this.ProcessSingleBlock(inputBuffer, inputOffset, inputCount, encrypted, 0);
                return encrypted;
            }
            if (this.mode == CipherMode.CTS)
            {
                return this.EncryptCts(inputBuffer, inputOffset, inputCount);
            }
            int num = inputCount % this.BlockSizeByte;
            // Only unpadded input outside OFB, CFB and CounterMode must be whole blocks. Padded
            // input is extended to a block boundary below.
            if ((((num > 0) && (this.PaddingValue == PaddingMode.None)) && ((this.mode != CipherMode.OFB) && (this.mode != CipherMode.CFB))) && (this.mode != CounterMode))
            {
                throw new Exception("Length is not a multiple of InputBlockSize and Padding is set to None.");
            }
            if ((this.mode != CipherMode.OFB) && (this.PaddingValue != PaddingMode.None))
            {
                // num3 lies in 0..BlockSizeByte. An aligned input (num = 0) gets a whole extra
                // padding block, except with Zeros. For example, 32 bytes with a 16-byte block become 48.
                int num3 = ((this.PaddingValue == PaddingMode.Zeros) && (num == 0)) ? 0 : this.BlockSizeByte - num;
                if (num3 > 0)
                {
                    // With 13 input bytes and 16-byte blocks, num3 is 3. PKCS7 writes 03 03 03,
                    // ANSIX923 writes 00 00 03, ISO10126 writes two bytes taken from buffer3
                    // followed by 03, and Zeros writes 00 00 00. The last pad byte is always b.
                    byte[] sourceArray = new byte[inputCount + num3];
                    Array.Copy(inputBuffer, inputOffset, sourceArray, 0, inputCount);
                    byte b = 0;
                    switch (this.PaddingValue)
                    {
                        case PaddingMode.ISO10126:
                        case PaddingMode.ANSIX923:
                        case PaddingMode.PKCS7:
                            b = (byte) num3;
                            break;

                        case PaddingMode.Zeros:
                            b = 0;
                            break;
                    }
                    byte[] buffer3 = null;
                    if (this.PaddingValue == PaddingMode.ISO10126)
                    {
                        // ISO10126 is refused with CbfsException 702 unless
                        // FeatureSwitches.Activated is set. The filler bytes come from one block
                        // obtained from ElGamalMath.GetPRNG, indexed by position modulo the block
                        // size.
                        if (!FeatureSwitches.Activated)
                        {
                            throw new CbfsException(702, "ISO10126 is deprecated.");
                        }
                        buffer3 = ElGamalMath.GetPRNG(this.BlockSizeByte);
                    }
                    for (int i = inputCount; i < (inputCount + num3); i++)
                    {
                        byte num5 = b;
                        if (i < ((inputCount + num3) - 1))
                        {
                            if (this.PaddingValue == PaddingMode.ANSIX923)
                            {
                                num5 = 0;
                            }
                            if (this.PaddingValue == PaddingMode.ISO10126)
                            {
                                num5 = buffer3[i % this.BlockSizeByte];
                            }
                        }
                        sourceArray[i] = num5;
                    }
                    // The padded copy replaces the caller's slice, so the offset resets to 0 and
                    // the count grows by num3.
                    inputBuffer = sourceArray;
                    inputOffset = 0;
                    inputCount += num3;
                }
            }
            byte[] outputBuffer = new byte[inputCount];
            this.TransformFinalBlockDecryptStream(inputBuffer, inputOffset, inputCount, outputBuffer, 0);
            return outputBuffer;
        }
    }
}
