/*
 * Transforms 16-byte blocks in a tweaked xor-cipher-xor scheme over fixed-size sectors. The key is
 * split in half: the first half keys the block cipher for the chosen direction and the second half
 * keys the tweak. Each message starts from the counter given to SetCounter. That counter is
 * encoded into a 16-byte tweak and passed through the tweak schedule, the tweak is multiplied by x
 * after every block, and the counter steps and the tweak is rebuilt whenever vw bytes of a sector
 * are used. A final length that is not a multiple of 16 is handled by ciphertext stealing.
 */
namespace CbfsConnect
{
    using System;
    using System.Security.Cryptography;

    internal partial class GaloisCounterMode : ICryptoTransform, IDisposable
    {
        // Blocks already processed in the current sector, carried over between calls.
        private int sectorBlockIndex;
        /// <summary>
        /// Counter value that TransformFinalBlock writes back into vz.x, so each message starts at
        /// the same sector number until SetCounter is called again.
        /// </summary>
        private long startCounter;

        internal GaloisCounterMode(byte[] key, bool encrypt)
        {
            this.vz = new CounterState();
            // An odd key length drops its last byte: a 33-byte key gives two 16-byte halves and
            // byte 32 is ignored.
            int halfLength = key.Length / 2;
            uint[] roundKeys = new uint[0x40];
            uint[] data = new uint[0x40];
            this.M = new uint[0x40];
            this.T = new byte[0x10];
            this.vz.aof = roundKeys;
            this.vz.Q = 10;
            // Default sector size of 512 bytes, i.e. 32 blocks of 16 bytes between tweak rebuilds;
            // SetRekeyInterval changes it.
            this.vw = 0x200;
            this.vz.U = encrypt;
            // The cipher half's schedule lands in aof through the first output slot when
            // encrypting and through the second when decrypting, with data taking the other slot.
            // CryptBlock later picks H or r by the same flag.
            if (encrypt)
            {
                this.vz.Q = KeySchedule.l(key, 0, halfLength, this.vz.aof, data);
            }
            else
            {
                this.vz.Q = KeySchedule.l(key, 0, halfLength, data, this.vz.aof);
            }
            // The tweak half is always scheduled into M through the first slot, because
            // UpdateTweak only ever passes the tweak through H, in both directions.
            KeySchedule.l(key, halfLength, halfLength, this.M, data);
        }

        public bool IsReusable()
        {
            return true;
        }

        public bool SupportsMultipleBlocks()
        {
            return true;
        }

        public int GetBlockSize()
        {
            return 0x10;
        }

        public int GetOutputBlockSize()
        {
            return 0x10;
        }

        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            // Only whole blocks are taken: for 40 bytes in, 32 are processed and 32 returned, and
            // the last 8 bytes are neither read nor written.
            inputCount = (inputCount / 0x10) * 0x10;
            this.Process(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, false);
            return inputCount;
        }

        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            byte[] output = new byte[inputCount];
            this.Process(inputBuffer, inputOffset, inputCount, output, 0, true);
            // Clearing the tweak makes the next Process call build a new one from the restored
            // counter, so consecutive messages do not continue each other's tweak sequence.
            this.vz.D = null;
            this.vz.x = this.startCounter;
            return output;
        }

        /// <summary>
        /// Sets both the live counter and the value that each finished message rewinds to.
        /// </summary>
        public void SetCounter(long counter)
        {
            this.vz.x = counter;
            this.startCounter = counter;
        }

        public void SetRekeyInterval(int interval)
        {
            this.vw = interval;
        }

        /// <summary>
        /// The tweak is the counter encoded into the 16-byte buffer, then run through H with the
        /// tweak schedule M and the round value vz.Q.
        /// </summary>
        private void UpdateTweak()
        {
            CounterEncoder.J(this.vz.x, this.vz.D, 0, 0x10);
            KeySchedule.H(this.vz.D, this.M, this.vz.Q);
        }

        /// <summary>
        /// Multiplies the tweak by x in GF(2^128) with byte 0 least significant. Each byte shifts
        /// left one bit and takes in the previous byte's top bit, and a bit carried out of byte 15
        /// folds back into byte 0 as 0x87. For example, a tweak whose only set bit is the top of
        /// byte 15 becomes 0x87 in byte 0 and zeros elsewhere.
        /// </summary>
        private void MultiplyTweak()
        {
            byte carry = 0;
            byte nextCarry = 0;
            for (int i = 0; i < 0x10; i++)
            {
                nextCarry = (byte) ((this.vz.D[i] >> 7) & 1);
                this.vz.D[i] = (byte) (((this.vz.D[i] << 1) + carry) & 0xff);
                carry = nextCarry;
            }
            if (nextCarry != 0)
            {
                this.vz.D[0] = (byte) (this.vz.D[0] ^ 0x87);
            }
        }

        /// <summary>
        /// Transforms T in place: with H when built for encryption, with r otherwise, using the
        /// cipher-half schedule.
        /// </summary>
        private void CryptBlock()
        {
            if (this.vz.U)
            {
                KeySchedule.H(this.T, this.vz.aof, this.vz.Q);
            }
            else
            {
                KeySchedule.r(this.T, this.vz.aof, this.vz.Q);
            }
        }

        private void Process(byte[] input, int inputOffset, int count, byte[] output, int outputOffset, bool isFinal)
        {
            if (count == 0)
            {
                return;
            }
            // Any nonzero input under one block is refused, because stealing needs at least one
            // full block to borrow from.
            if (count < 0x10)
            {
                throw new CryptographicException("Invalid Input.");
            }
            int blockCount = count / 0x10;
            int remainder = count % 0x10;
            if (!isFinal && (remainder > 0))
            {
                throw new CryptographicException("Invalid Input.");
            }
            // When a partial block trails, the last full block is held back for stealing. A final
            // 40 bytes gives blockCount 2 and remainder 8, so one block goes through the loop and
            // the last 16 + 8 bytes through the stealing path.
            int fullBlocks = (remainder == 0) ? blockCount : (blockCount - 1);
            // The tweak is created once a message and then carried over between calls. Sector
            // boundaries are counted across calls.
            if (this.vz.D == null)
            {
                this.vz.D = new byte[0x10];
                this.UpdateTweak();
                this.sectorBlockIndex = 0;
            }
            int remaining = count;
            int block = 0;

            // Each block is xored with the tweak, transformed, xored with the same tweak again,
            // and then the tweak is multiplied by x for the next block.
            for (; (block < fullBlocks) && (remaining > 0); remaining -= 0x10, block++)
            {
                Array.Copy(input, inputOffset, this.T, 0, 0x10);
                inputOffset += 0x10;
                // The sector check runs before the block. With the default 512 bytes, the 33rd
                // block moves to the next counter value with a rebuilt tweak.
                if (this.sectorBlockIndex >= (this.vw / 0x10))
                {
                    this.vz.x += 1L;
                    this.UpdateTweak();
                    this.sectorBlockIndex = 0;
                }
                this.sectorBlockIndex++;
                for (int i = 0; i < 0x10; i++)
                {
                    this.T[i] = (byte) (this.T[i] ^ this.vz.D[i]);
                }
                this.CryptBlock();
                for (int i = 0; i < 0x10; i++)
                {
                    this.T[i] = (byte) (this.T[i] ^ this.vz.D[i]);
                }
                this.MultiplyTweak();
                Array.Copy(this.T, 0, output, outputOffset, 0x10);
                outputOffset += 0x10;
            }
            // The sector check is repeated so that the stealing pair below, or the first block of
            // the next call, starts with the right tweak when the current sector ended exactly
            // here.
            if (this.sectorBlockIndex >= (this.vw / 0x10))
            {
                this.vz.x += 1L;
                this.UpdateTweak();
                this.sectorBlockIndex = 0;
            }
            if (remainder > 0)
            {
                // Decryption uses the two tweaks in the opposite order. It saves the current
                // tweak, handles the last full block with the next tweak, and then restores the
                // saved tweak for the combined block.
                byte[] savedTweak = new byte[0x10];
                if (!this.vz.U)
                {
                    Array.Copy(this.vz.D, 0, savedTweak, 0, 0x10);
                    this.MultiplyTweak();
                }
                Array.Copy(input, inputOffset, this.T, 0, 0x10);
                inputOffset += 0x10;
                for (int i = 0; i < 0x10; i++)
                {
                    this.T[i] = (byte) (this.T[i] ^ this.vz.D[i]);
                }
                this.CryptBlock();
                for (int i = 0; i < 0x10; i++)
                {
                    this.T[i] = (byte) (this.T[i] ^ this.vz.D[i]);
                }
                // Encryption uses the current tweak for the last full block and advances it only
                // afterwards, for the combined block.
                if (this.vz.U)
                {
                    this.MultiplyTweak();
                }
                // The first remainder bytes of that result become the output tail. The combined
                // block is the input tail followed by the remaining bytes of that result, which
                // are still in T.
                byte[] tail = new byte[remainder];
                Array.Copy(this.T, 0, tail, 0, remainder);
                Array.Copy(input, inputOffset, this.T, 0, remainder);
                if (!this.vz.U)
                {
                    Array.Copy(savedTweak, 0, this.vz.D, 0, 0x10);
                }
                for (int i = 0; i < 0x10; i++)
                {
                    this.T[i] = (byte) (this.T[i] ^ this.vz.D[i]);
                }
                this.CryptBlock();
                for (int i = 0; i < 0x10; i++)
                {
                    this.T[i] = (byte) (this.T[i] ^ this.vz.D[i]);
                }
                // The combined block is written in the full-block position and the short tail
                // after it, so an 8-byte remainder gives 16 then 8 output bytes.
                Array.Copy(this.T, 0, output, outputOffset, 0x10);
                outputOffset += 0x10;
                Array.Copy(tail, 0, output, outputOffset, remainder);
            }
        }

        public virtual bool CanReuseTransform
        {
            get
            {
                return this.IsReusable();
            }
        }

        public virtual bool CanTransformMultipleBlocks
        {
            get
            {
                return this.SupportsMultipleBlocks();
            }
        }

        public virtual int InputBlockSize
        {
            get
            {
                return this.GetBlockSize();
            }
        }

        public virtual int OutputBlockSize
        {
            get
            {
                return this.GetOutputBlockSize();
            }
        }

        /// <summary>
        /// Only sets the disposed flag, once; nothing is freed, and later calls return at once.
        /// </summary>
        protected virtual void ReleaseResources(bool disposing)
        {
            if (this.vy)
            {
                return;
            }
            this.vy = true;
        }

        ~GaloisCounterMode()
        {
            this.ReleaseResources(false);
        }

        public void Dispose()
        {
            this.ReleaseResources(true);
        }
    }
}
