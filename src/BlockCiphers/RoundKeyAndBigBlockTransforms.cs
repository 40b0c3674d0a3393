/*
 * Two transform pairs. The round-key pair works on a caller-chosen block size: RoundKeyOps.K fills
 * two 120-word schedules from the key and returns a count, which is kept and passed with the block
 * size to every block call. The big-block pair delegates 64-byte blocks to a BigBlockCore set up
 * with the key, IV, total data length, rounds and bits.
 */
namespace BlockCiphers {
    using System.Security.Cryptography;
    
    internal partial class RoundKeyEncryptor : CipherModeTransformBase {
        
        internal RoundKeyEncryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int BlockSize, int feedbackSize) : 
                base(iv, BlockSize, BlockSize, mode, padding, feedbackSize) {
            this.Q = new uint[120];
            this.b = 16;
            this.s = 10;
            this.b = BlockSize;
            // K's return value replaces the 10 set above, and the encryptor discards the schedule
            // written to the fourth argument.
            this.s = RoundKeyOps.K(key, BlockSize, this.Q, new uint[120]);
            qz = true;
            rf = true;
        }
        
        protected override void FinishBlock() {
            RoundKeyOps.y(tc, this.Q, this.s, this.b);
        }
    }

    internal partial class RoundKeyDecryptor : CipherModeDecryptBase {
        
        internal RoundKeyDecryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int BlockSize, int feedbackSize) : 
                base(iv, BlockSize, BlockSize, mode, padding, feedbackSize) {
            this.m = new uint[120];
            this.M = 16;
            this.B = 10;
            this.M = BlockSize;
            // For CFB and OFB the decryptor keeps the schedule K writes to its third argument,
            // matching the encryptor. Otherwise it keeps the one written to the fourth argument,
            // which is what r receives.
            if (this.te == System.Security.Cryptography.CipherMode.CFB || this.te == System.Security.Cryptography.CipherMode.OFB) {
                this.B = RoundKeyOps.K(key, BlockSize, this.m, new uint[120]);
            }
            else {
                this.B = RoundKeyOps.K(key, BlockSize, new uint[120], this.m);
            }
            qz = true;
            rf = true;
        }
        
        protected override void FinishBlock() {
            if (this.te == System.Security.Cryptography.CipherMode.CFB || this.te == System.Security.Cryptography.CipherMode.OFB) {
                RoundKeyOps.y(tc, this.m, this.B, this.M);
                return;
            }
            RoundKeyOps.r(tc, this.m, this.B, this.M);
        }
    }

    internal partial class BigBlockEncryptor : CipherModeTransformBase {
        
        internal BigBlockEncryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, ulong dataLength, int rounds, int bits) : 
                base(iv, 64, 64, mode, padding, 64) {
            this.b = new BigBlockCore();
            // The data length, round count and bits are all fixed here, before the first block is
            // processed.
            this.b.W(key, iv, dataLength, rounds, bits);
            tf = true;
            qz = true;
            rf = true;
        }
        
        protected override void FinishBlock() {
            this.b.b(tc);
        }
    }

    internal partial class BigBlockDecryptor : CipherModeDecryptBase {
        
        internal BigBlockDecryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, ulong dataLength, int rounds, int bits) : 
                base(iv, 64, 64, mode, padding, 64) {
            this.V = new BigBlockCore();
            this.V.W(key, iv, dataLength, rounds, bits);
            tf = true;
            qz = true;
            rf = true;
        }
        
        protected override void FinishBlock() {
            this.V.n(tc);
        }
    }
}
