/*
 * Two transform pairs on 8-byte blocks. The quad-key pair expands the key into four words with
 * QuadKeyOps.R and passes a caller-chosen BlockSize value with every block call. The triple-key
 * pair builds three 32-word schedules with UintKeyOps.X from key offsets 0, 8 and 16 and passes
 * all three to TripleKeyOps; any key length other than 24 bytes reuses the first schedule as the
 * third. Both decryptors use the forward operation for CFB and OFB.
 */
namespace BlockCiphers {
    using System.Security.Cryptography;
    
    internal partial class QuadKeyEncryptor : CipherModeTransformBase {
        
        internal QuadKeyEncryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int BlockSize, int feedbackSize) : 
                base(iv, 8, 8, mode, padding, feedbackSize) {
            this.x = new uint[4];
            this.M = 32;
            QuadKeyOps.R(key, this.x);
            // BlockSize replaces the 32 set before R and is the value F receives, while the base
            // is always given 8.
            this.M = BlockSize;
            qz = true;
            rf = true;
        }
        
        protected override void FinishBlock() {
            QuadKeyOps.F(tc, this.x, this.M);
        }

        internal sealed class ThreeKeySentinel {
            
            internal ThreeKeySentinel() {
            }
        }
    }

    internal partial class QuadKeyDecryptor : CipherModeDecryptBase {
        
        internal QuadKeyDecryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int BlockSize, int feedbackSize) : 
                base(iv, 8, 8, mode, padding, feedbackSize) {
            this.D = new uint[4];
            this.C = 32;
            QuadKeyOps.R(key, this.D);
            this.C = BlockSize;
            qz = true;
            rf = true;
        }
        
        protected override void FinishBlock() {
            if (this.te == System.Security.Cryptography.CipherMode.CFB || this.te == System.Security.Cryptography.CipherMode.OFB) {
                QuadKeyOps.F(tc, this.D, this.C);
                return;
            }
            QuadKeyOps.v(tc, this.D, this.C);
        }
    }

    internal partial class TripleKeyEncryptor : CipherModeTransformBase {
        
        /// <summary>
        /// Each schedule comes from eight key bytes: offset 0 for the first, 8 for the second, and
        /// 16 for the third only when the key is 24 bytes long.
        /// </summary>
        internal TripleKeyEncryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int feedbackSize) : 
                base(iv, 8, 8, mode, padding, feedbackSize) {
            this.m.b = new uint[32];
            this.v = new uint[32];
            this.T = new uint[32];
            UintKeyOps.X(key, 0, this.m.b);
            UintKeyOps.X(key, 8, this.v);
            if ((key.Length == 24)) {
                this.T = new uint[32];
                UintKeyOps.X(key, 16, this.T);
            }
            else {
                // With a 16-byte key the third slot refers to the first schedule, so the first and
                // third arguments to C are the same array, built from bytes 0 to 7.
                this.T = this.m.b;
            }
            qz = true;
            rf = true;
        }
        
        protected override void FinishBlock() {
            TripleKeyOps.C(tc, this.m.b, this.v, this.T);
        }
    }

    internal partial class TripleKeyDecryptor : CipherModeDecryptBase {
        
        internal TripleKeyDecryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int feedbackSize) : 
                base(iv, 8, 8, mode, padding, feedbackSize) {
            this.p = new WordKeyHolders.WordKeyHolder();
            this.N = new uint[32];
            this.p.J = new uint[32];
            this.ajy = new uint[32];
            UintKeyOps.X(key, 0, this.N);
            UintKeyOps.X(key, 8, this.p.J);
            if ((key.Length == 24)) {
                this.ajy = new uint[32];
                UintKeyOps.X(key, 16, this.ajy);
            }
            else {
                this.ajy = this.N;
            }
            qz = true;
            rf = true;
        }
        
        protected override void FinishBlock() {
            if (this.te == System.Security.Cryptography.CipherMode.CFB || this.te == System.Security.Cryptography.CipherMode.OFB) {
                TripleKeyOps.C(tc, this.N, this.p.J, this.ajy);
                return;
            }
            // u receives the schedules in the same order as C: first, second, third.
            TripleKeyOps.u(tc, this.N, this.p.J, this.ajy);
        }
    }
}
