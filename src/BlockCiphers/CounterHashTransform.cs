/*
 * Sector-based tweaked block transform that works in either direction, chosen by the encrypting
 * flag. The key splits into two equal halves: the first gives the data schedule that ECB uses
 * forward or inverse, and the second gives the schedule that encrypts each sector's tweak in
 * Increment. ProcessData XORs the tweak before and after ECB on every block and advances the tweak
 * with Multiply2. Every SectorSize / BlockSize blocks it derives a fresh tweak from the next
 * sector number, and a short final block is handled by ciphertext stealing. Sector, Tweak and
 * SectorBlock persist between TransformBlock calls. TransformFinalBlock clears the tweak and
 * rewinds Sector to the value last given to SetCounter.
 */
namespace BlockCiphers
{
    using callback.CBFSConnect;
    using System;
    using System.Security.Cryptography;

    internal partial class CounterHashTransform : ICryptoTransform, IDisposable
    {
        /// <summary>
        /// Sector value last set by SetCounter; TransformFinalBlock rewinds Sector to it.
        /// </summary>
        private long StartSector;
        /// <summary>
        /// Counts blocks processed under the current sector's tweak and returns to 0 whenever a new
        /// sector tweak is derived.
        /// </summary>
        private int SectorBlock;
        /// <summary>
        /// NR starts at 10 and SectorSize at 512 bytes. A 32-byte key gives two 16-byte halves. The
        /// first half's schedule lands in lockOffsets: as Setup's first output array when
        /// encrypting and as its second when decrypting, so it pairs with Cipher or InvCipher in
        /// ECB. The second half always goes to lockLengths, and that call's return value is not
        /// kept.
        /// </summary>
        internal CounterHashTransform(byte[] key, bool encrypting)
        {
            this.KeyState = new CbfsUnlockFileEventArgs.LockRequest();
            this.KeyState.lockOffsets = new uint[0x40];
            this.NR = 10;
            this.SectorSize = 0x200;
            bool flag = encrypting;
            this.KeyState.exclusive = flag;
            int num2 = key.Length / 2;
            this.KeyState.lockLengths = new uint[0x40];
            uint[] rk = new uint[0x40];
            this.Block = new byte[this.BlockSize];
            if (encrypting)
            {
                this.NR = WideBlockCore.Setup(key, 0, num2, this.KeyState.lockOffsets, rk);
            }
            else
            {
                this.NR = WideBlockCore.Setup(key, 0, num2, rk, this.KeyState.lockOffsets);
            }
            WideBlockCore.Setup(key, num2, num2, this.KeyState.lockLengths, rk);
        }

        public bool GetCanReuse()
        {
            return true;
        }

        public bool GetCanTransformMultiple()
        {
            return true;
        }

        public int GetInputBlockSize()
        {
            return this.BlockSize;
        }

        public int GetOutputBlockSize()
        {
            return this.BlockSize;
        }

        /// <summary>
        /// Only whole blocks are processed. With a block size of 16, 50 bytes become 48, and the
        /// returned count tells the caller how much was consumed.
        /// </summary>
        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            inputCount = (inputCount / this.BlockSize) * this.BlockSize;
            this.ProcessData(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, false);
            return inputCount;
        }

        /// <summary>
        /// Unlike TransformBlock, a short tail is allowed here. Clearing Tweak and rewinding Sector
        /// leaves the object ready to start the next message at the configured sector.
        /// </summary>
        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            byte[] outputBuffer = new byte[inputCount];
            this.ProcessData(inputBuffer, inputOffset, inputCount, outputBuffer, 0, true);
            this.Tweak = null;
            this.Sector = this.StartSector;
            return outputBuffer;
        }

        public void SetCounter(long iv)
        {
            this.Sector = iv;
            this.StartSector = iv;
        }

        /// <summary>
        /// ProcessData divides SectorSize by BlockSize. A value below BlockSize makes that quotient
        /// zero, and the modulo there then throws DivideByZeroException.
        /// </summary>
        public void SetCounterInterval(int size)
        {
            this.SectorSize = size;
        }

        /// <summary>
        /// Derives the tweak for the current Sector. TextUtil.n receives Sector and the Tweak
        /// buffer, and Tweak is then encrypted in place with the lockLengths schedule.
        /// </summary>
        private void Increment()
        {
            TextUtil.n(this.Sector, this.Tweak, 0, this.BlockSize);
            WideBlockCore.Cipher(this.Tweak, this.KeyState.lockLengths, this.NR);
        }

        /// <summary>
        /// Shifts the tweak left by one bit with byte 0 least significant. Each byte's top bit
        /// carries into the next byte's low bit, and a carry out of the last byte is folded back by
        /// XORing 0x87 into byte 0. Example: 80 00 … 00 becomes 00 01 … 00.
        /// </summary>
        private void Multiply2()
        {
            byte num = 0;
            byte num2 = 0;
            for (int i = 0; i < this.BlockSize; i++)
            {
                num2 = (byte) ((this.Tweak[i] >> 7) & 1);
                this.Tweak[i] = (byte) ((this.Tweak[i] << 1) + num);
                num = num2;
            }
            if (num2 != 0)
            {
                this.Tweak[0] = (byte) (this.Tweak[0] ^ 0x87);
            }
        }

        /// <summary>
        /// The direction comes from KeyState.exclusive, which holds the constructor's encrypting
        /// flag: Cipher when it is true, InvCipher otherwise, both applied to Block.
        /// </summary>
        private void ECB()
        {
            if (this.KeyState.exclusive)
            {
                WideBlockCore.Cipher(this.Block, this.KeyState.lockOffsets, this.NR);
            }
            else
            {
                WideBlockCore.InvCipher(this.Block, this.KeyState.lockOffsets, this.NR);
            }
        }

        /// <summary>
        /// Zero length does nothing, less than one block throws, and a remainder is accepted only
        /// on the final call. num3 counts the blocks handled normally: all of them when aligned,
        /// otherwise one fewer, so the last full block is paired with the remainder. With 40 bytes
        /// and 16-byte blocks, num is 2, num2 is 8 and num3 is 1.
        /// </summary>
        private void ProcessData(byte[] input, int inputOffset, int length, byte[] output, int outputOffset, bool finalBlock)
        {
            if (length == 0)
            {
                return;
            }
            if (length < this.BlockSize)
            {
                throw new CryptographicException("Invalid Input.");
            }
            int num = length / this.BlockSize;
            int num2 = length % this.BlockSize;
            if (!finalBlock && (num2 > 0))
            {
                throw new CryptographicException("Invalid Input.");
            }
            int num3 = (num2 == 0) ? num : (num - 1);
            // The first call after construction or after TransformFinalBlock derives the tweak
            // from Sector.
            if (this.Tweak == null)
            {
                this.Tweak = new byte[this.BlockSize];
                this.Increment();
                this.SectorBlock = 0;
            }
            int num4 = length;
            int num5 = 0;
            while ((num5 < num3) && (num4 > 0))
            {
                Array.Copy(input, inputOffset, this.Block, 0, this.BlockSize);
                inputOffset += this.BlockSize;
                // At a sector boundary (512 / 16 = 32 blocks with the defaults), Sector advances
                // and a freshly derived tweak replaces the one that has been advanced by
                // Multiply2.
                if (((this.SectorBlock % (this.SectorSize / this.BlockSize)) == 0) && (this.SectorBlock != 0))
                {
                    this.Sector += 1L;
                    this.Increment();
                    this.SectorBlock = 0;
                }
                for (int j = 0; j < this.BlockSize; j++)
                {
                    this.Block[j] = (byte) (this.Block[j] ^ this.Tweak[j]);
                }
                this.ECB();
                for (int k = 0; k < this.BlockSize; k++)
                {
                    this.Block[k] = (byte) (this.Block[k] ^ this.Tweak[k]);
                }
                this.Multiply2();
                Array.Copy(this.Block, 0, output, outputOffset, this.BlockSize);
                outputOffset += this.BlockSize;
                num4 -= this.BlockSize;
                num5++;
                this.SectorBlock++;
            }
            // Repeating the boundary check after the loop means a stolen block, or the next call,
            // starts on the new sector's tweak.
            if (((this.SectorBlock % (this.SectorSize / this.BlockSize)) == 0) && (this.SectorBlock != 0))
            {
                this.Sector += 1L;
                this.Increment();
                this.SectorBlock = 0;
            }
            if (num2 > 0)
            {
                byte[] tempBuff = new byte[this.BlockSize];
                // The tweak order of the last two blocks depends on direction. When decrypting,
                // the current tweak is saved and the next one is used for the last full block.
                // When encrypting, the current tweak is used here and advanced afterwards.
                if (!this.KeyState.exclusive)
                {
                    Array.Copy(this.Tweak, 0, tempBuff, 0, this.BlockSize);
                    this.Multiply2();
                }
                Array.Copy(input, inputOffset, this.Block, 0, this.BlockSize);
                inputOffset += this.BlockSize;
                for (int m = 0; m < this.BlockSize; m++)
                {
                    this.Block[m] = (byte) (this.Block[m] ^ this.Tweak[m]);
                }
                this.ECB();
                for (int n = 0; n < this.BlockSize; n++)
                {
                    this.Block[n] = (byte) (this.Block[n] ^ this.Tweak[n]);
                }
                if (this.KeyState.exclusive)
                {
                    this.Multiply2();
                }
                // The first num2 bytes of the processed last full block become the short final
                // output. The remaining input bytes overwrite the front of Block, whose tail still
                // holds the rest of that processed block, and together they form the block
                // processed next.
                byte[] destinationArray = new byte[num2];
                Array.Copy(this.Block, 0, destinationArray, 0, num2);
                Array.Copy(input, inputOffset, this.Block, 0, num2);
                // When decrypting, the saved earlier tweak is restored for this block.
                if (!this.KeyState.exclusive)
                {
                    Array.Copy(tempBuff, 0, this.Tweak, 0, this.BlockSize);
                }
                for (int num10 = 0; num10 < this.BlockSize; num10++)
                {
                    this.Block[num10] = (byte) (this.Block[num10] ^ this.Tweak[num10]);
                }
                this.ECB();
                for (int num11 = 0; num11 < this.BlockSize; num11++)
                {
                    this.Block[num11] = (byte) (this.Block[num11] ^ this.Tweak[num11]);
                }
                // The combined block fills the last full-block slot, and the short piece follows
                // it.
                Array.Copy(this.Block, 0, output, outputOffset, this.BlockSize);
                outputOffset += this.BlockSize;
                Array.Copy(destinationArray, 0, output, outputOffset, num2);
            }
        }

        public virtual bool CanReuseTransform
        {
            get
            {
                return this.GetCanReuse();
            }
        }

        public virtual bool CanTransformMultipleBlocks
        {
            get
            {
                return this.GetCanTransformMultiple();
            }
        }

        public virtual int InputBlockSize
        {
            get
            {
                return this.GetInputBlockSize();
            }
        }

        public virtual int OutputBlockSize
        {
            get
            {
                return this.GetOutputBlockSize();
            }
        }

        protected virtual void ReleaseResources(bool disposing)
        {
            if (!this.Disposed)
            {
                this.Disposed = true;
            }
        }

        ~CounterHashTransform()
        {
            this.ReleaseResources(false);
        }

        public void Dispose()
        {
            this.ReleaseResources(true);
        }
    }
}
