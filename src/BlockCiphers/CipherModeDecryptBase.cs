/*
 * Decryption-side versions of the block cipher modes, all built on one hook: DecryptBlock()
 * replaces or transforms Buff, and each subclass decides which cipher direction that is. The ECB
 * loop and the CBC overload run the hook once per full block. OFB, CFB and the counter path run it
 * on register contents seeded from IVBuff and XOR the result with the data. OFB and CFB write
 * their register back to IVBuff so a later call continues the chain. DecryptCts handles a short
 * last block, and TransformFinalBlock chooses the path, enforces length rules and strips padding.
 */
namespace BlockCiphers
{
    using System;
    using System.Security.Cryptography;

    internal abstract class CipherModeDecryptBase : CipherTransformCore
    {
        protected CipherModeDecryptBase(byte[] key, int maxKeySize, int bSize, CipherMode mode, PaddingMode padding, int feedBackByte) : base(key, maxKeySize, bSize, mode, padding, feedBackByte)
        {
        }

        /// <summary>
        /// ECB loop. Every pass moves exactly BlockSizeByte bytes through Buff, so inputCount is
        /// expected to be a whole number of blocks.
        /// </summary>
        protected override void ProcessEcbBlocks(byte[] input, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            while (inputCount > 0)
            {
                Array.Copy(input, inputOffset, this.Buff, 0, this.BlockSizeByte);
                inputOffset += this.BlockSizeByte;
                this.DecryptBlock();
                Array.Copy(this.Buff, 0, outputBuffer, outputOffset, this.BlockSizeByte);
                outputOffset += this.BlockSizeByte;
                inputCount -= this.BlockSizeByte;
            }
        }

        /// <summary>
        /// CBC decryption. Each block goes through the hook, is XORed with IVBuff (the IV for the
        /// first block, afterwards the previous ciphertext block), and then IVBuff takes the
        /// current ciphertext block, which leaves the chain value ready for the next call.
        /// </summary>
        protected override void DecryptBlock(byte[] input, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            while (inputCount > 0)
            {
                Array.Copy(input, inputOffset, this.Buff, 0, this.BlockSizeByte);
                this.DecryptBlock();
                for (int i = 0; i < this.BlockSizeByte; i++)
                {
                    // IVBuff[i] must be read before it is overwritten, and the new value comes
                    // from input because Buff already holds the decrypted block. Swapping the two
                    // lines would XOR each block with its own ciphertext instead of the previous
                    // one.
                    this.Buff[i] ^= this.IVBuff[i];
                    this.IVBuff[i] = input[inputOffset++];
                }
                Array.Copy(this.Buff, 0, outputBuffer, outputOffset, this.BlockSizeByte);
                outputOffset += this.BlockSizeByte;
                inputCount -= this.BlockSizeByte;
            }
        }

        /// <summary>
        /// OFB. Buff starts as IVBuff and goes through the hook once per block without ever being
        /// mixed with data, so it is also the input for the next keystream block. The last
        /// keystream block is saved to IVBuff, so a short final block still advances the stream by
        /// a full block.
        /// </summary>
        protected override void ProcessOfb(byte[] input, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            Array.Copy(this.IVBuff, 0, this.Buff, 0, this.BlockSizeByte);
            while (inputCount > 0)
            {
                this.DecryptBlock();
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
        /// Byte-wise feedback in which the register keeps the keystream byte. After the hook,
        /// Buff[0] is XORed with one input byte. The register as it was before the hook (saved in
        /// buffer) then shifts left by one byte, and the keystream byte becomes its last byte.
        /// </summary>
        protected override void ProcessCfb8Encrypt(byte[] input, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            Array.Copy(this.IVBuff, 0, this.Buff, 0, this.BlockSizeByte);
            byte[] buffer = new byte[this.BlockSizeByte];
            while (inputCount > 0)
            {
                Array.Copy(this.Buff, 0, buffer, 0, this.BlockSizeByte);
                this.DecryptBlock();
                outputBuffer[outputOffset++] = (byte) (this.Buff[0] ^ input[inputOffset++]);
                inputCount--;
                this.Buff[this.BlockSizeByte - 1] = this.Buff[0];
                Array.Copy(buffer, 1, this.Buff, 0, this.BlockSizeByte - 1);
            }
            Array.Copy(this.Buff, 0, this.IVBuff, 0, this.BlockSizeByte);
        }

        /// <summary>
        /// Byte-wise feedback in which the register takes the incoming byte. The new last byte is
        /// the input byte, read before inputOffset advances, and the rest is the pre-hook register
        /// shifted left by one. With an 8-byte block, register r0..r7 becomes r1..r7 followed by
        /// the input byte.
        /// </summary>
        protected override void ProcessCfb8Decrypt(byte[] input, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            Array.Copy(this.IVBuff, 0, this.Buff, 0, this.BlockSizeByte);
            byte[] buffer = new byte[this.BlockSizeByte];
            while (inputCount > 0)
            {
                Array.Copy(this.Buff, 0, buffer, 0, this.BlockSizeByte);
                this.DecryptBlock();
                byte num2 = input[inputOffset];
                byte num3 = (byte) (this.Buff[0] ^ num2);
                this.Buff[this.BlockSizeByte - 1] = input[inputOffset++];
                outputBuffer[outputOffset++] = num3;
                inputCount--;
                Array.Copy(buffer, 1, this.Buff, 0, this.BlockSizeByte - 1);
            }
            Array.Copy(this.Buff, 0, this.IVBuff, 0, this.BlockSizeByte);
        }

        /// <summary>
        /// Full-block CFB. Each keystream byte is XORed with an input byte and then replaced by
        /// that input byte, so after a complete block Buff holds the ciphertext block that the next
        /// hook call uses. num3 must be computed before Buff[i] is overwritten.
        /// </summary>
        protected override void ProcessCfbDecrypt(byte[] input, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            Array.Copy(this.IVBuff, 0, this.Buff, 0, this.BlockSizeByte);
            while (inputCount > 0)
            {
                this.DecryptBlock();
                int num = Math.Min(inputCount, this.BlockSizeByte);
                for (int i = 0; i < num; i++)
                {
                    byte num3 = (byte) (this.Buff[i] ^ input[inputOffset]);
                    this.Buff[i] = input[inputOffset++];
                    outputBuffer[outputOffset++] = num3;
                    inputCount--;
                }
            }
            Array.Copy(this.Buff, 0, this.IVBuff, 0, this.BlockSizeByte);
        }

        /// <summary>
        /// Runs the hook once over exactly inputCount bytes. Buff is reallocated whenever its
        /// length differs, so subclasses whose hook works on a whole buffer receive the entire
        /// slice here.
        /// </summary>
        protected override void ProcessSingleBlock(byte[] input, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            if ((this.Buff == null) || (this.Buff.Length != inputCount))
            {
                this.Buff = new byte[inputCount];
            }
            Array.Copy(input, inputOffset, this.Buff, 0, inputCount);
            this.DecryptBlock();
            Array.Copy(this.Buff, 0, outputBuffer, outputOffset, inputCount);
        }

        /// <summary>
        /// Decrypts a message whose last block is short by swapping the final two blocks. num bytes
        /// from buffer lead the output, and the tail is read from PaddingBuff, PaddingBuffSize
        /// bytes long. The first tail block is decrypted using the short last block, zero-filled,
        /// as its chain value. The bytes of that result past the short block's length complete the
        /// short block, which is then decrypted with the chain value saved before the tail. The
        /// output length is num + PaddingBuffSize.
        /// </summary>
        protected override byte[] DecryptCts(byte[] input, int offset, int count)
        {
            byte[] buffer = new byte[count + this.PaddingBuffSize];
            int num = this.PaddedLength(input, offset, count, buffer, 0);
            // A tail of one block or less cannot be split this way. PaddedLength has already run,
            // so buffer is filled even when this throws.
            if (this.PaddingBuffSize <= this.BlockSizeByte)
            {
                throw new Exception("CTS require the cipher text to be longer than one block.");
            }
            byte[] buffer2 = new byte[this.BlockSizeByte];
            Array.Copy(this.IVBuff, 0, buffer2, 0, this.BlockSizeByte);
            Array.Copy(this.PaddingBuff, this.BlockSizeByte, this.IVBuff, 0, this.PaddingBuffSize - this.BlockSizeByte);
            for (int i = this.PaddingBuffSize - this.BlockSizeByte; i < this.BlockSizeByte; i++)
            {
                this.IVBuff[i] = 0;
            }
            byte[] buffer3 = new byte[this.BlockSizeByte];
            this.DecryptBlock(this.PaddingBuff, 0, this.BlockSizeByte, buffer3, 0);
            Array.Copy(buffer2, 0, this.IVBuff, 0, this.BlockSizeByte);
            byte[] buffer4 = new byte[this.BlockSizeByte];
            Array.Copy(this.PaddingBuff, this.BlockSizeByte, buffer4, 0, this.PaddingBuffSize - this.BlockSizeByte);
            // Example with 16-byte blocks and a 20-byte tail: buffer4 takes the 4 bytes
            // PaddingBuff[16..19] followed by bytes 4..15 of buffer3, which makes one full block.
            Array.Copy(buffer3, this.PaddingBuffSize - this.BlockSizeByte, buffer4, this.PaddingBuffSize - this.BlockSizeByte, (2 * this.BlockSizeByte) - this.PaddingBuffSize);
            byte[] buffer5 = new byte[this.BlockSizeByte];
            this.DecryptBlock(buffer4, 0, this.BlockSizeByte, buffer5, 0);
            byte[] buffer6 = new byte[num + this.PaddingBuffSize];
            Array.Copy(buffer, 0, buffer6, 0, num);
            Array.Copy(buffer5, 0, buffer6, num, buffer5.Length);
            Array.Copy(buffer3, 0, buffer6, num + buffer5.Length, this.PaddingBuffSize - this.BlockSizeByte);
            return buffer6;
        }

        /// <summary>
        /// Counter path. Every pass runs a copy of IVBuff through the hook, XORs up to one block of
        /// input and calls Increment on IVBuff. Each call starts a fresh keystream block, so 20
        /// bytes with 16-byte blocks move the counter twice and leave 12 keystream bytes of the
        /// second block unused.
        /// </summary>
        protected override void ProcessCfbPartial(byte[] input, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            while (inputCount > 0)
            {
                Array.Copy(this.IVBuff, 0, this.Buff, 0, this.BlockSizeByte);
                this.DecryptBlock();
                int num = this.BlockSizeByte;
                if (inputCount < this.BlockSizeByte)
                {
                    num = inputCount;
                }
                for (int i = 0; i < num; i++)
                {
                    outputBuffer[outputOffset++] = (byte) (this.Buff[i] ^ input[inputOffset++]);
                }
                inputCount -= num;
                Increment(this.IVBuff);
            }
        }

        /// <summary>
        /// No-op; AuthenticatedDecryptTransform overrides it to replace its nonce, AAD, tag and
        /// size.
        /// </summary>
        public virtual void SetIvAndCounter(byte[] nonce, byte[] iv, byte[] aad, int blocksize)
        {
        }

        /// <summary>
        /// Order of work: a bounds check; one hook pass over the slice when Encrypting is set;
        /// DecryptCts for CTS; a length check; TransformFinalBlockDecryptStream to fill the output;
        /// then padding removal in every mode except OFB.
        /// </summary>
        public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            if ((inputOffset + inputCount) > inputBuffer.Length)
            {
                throw new Exception("Offset and length combination goes beyond bounds of array.");
            }
            byte[] outputBuffer;
            if (base.Encrypting)
            {
                outputBuffer = new byte[inputCount];
                this.ProcessSingleBlock(inputBuffer, inputOffset, inputCount, outputBuffer, 0);
                return outputBuffer;
            }
            if (this.mode == CipherMode.CTS)
            {
                return this.DecryptCts(inputBuffer, inputOffset, inputCount);
            }
            // Only OFB, and CFB without padding, may end mid-block. Every other mode must arrive
            // in whole blocks.
            if (((this.mode != CipherMode.OFB) && ((this.mode != CipherMode.CFB) || (this.PaddingValue != PaddingMode.None))) && ((inputCount % this.BlockSizeByte) != 0))
            {
                throw new Exception("Length must be a multiple of InputBlockSize.");
            }
            outputBuffer = new byte[inputCount];
            base.TransformFinalBlockDecryptStream(inputBuffer, inputOffset, inputCount, outputBuffer, 0);
            if (this.mode != CipherMode.OFB)
            {
                int num = 0;
                // PKCS7, ANSIX923 and ISO10126 take the padding length from the last byte alone: a
                // final 0x04 in a 16-byte output leaves 12 bytes. Zeros counts every trailing zero
                // byte, so an all-zero output becomes empty. None leaves the count at 0. A count
                // larger than the output throws CryptographicException.
                switch (this.PaddingValue)
                {
                    case PaddingMode.ISO10126:
                    case PaddingMode.ANSIX923:
                    case PaddingMode.PKCS7:
                        num = outputBuffer[outputBuffer.Length - 1];
                        break;

                    case PaddingMode.Zeros:
                        while ((outputBuffer.Length > num) && (outputBuffer[(outputBuffer.Length - 1) - num] == 0))
                        {
                            num++;
                        }
                        break;
                }
                if ((num < 0) || (num > outputBuffer.Length))
                {
                    throw new CryptographicException("Invalid padding. This may be an indication that the key is incorrect.");
                }
                if (num > 0)
                {
                    byte[] destinationArray = new byte[outputBuffer.Length - num];
                    Array.Copy(outputBuffer, 0, destinationArray, 0, destinationArray.Length);
                    outputBuffer = destinationArray;
                }
            }
            return outputBuffer;
        }
    }
}
