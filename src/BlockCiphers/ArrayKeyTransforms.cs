/*
 * Pairs an encrypting and a decrypting block transform that share one key layout. Each constructor
 * hands the IV, mode, padding and feedback size to its base class and expands the key into a
 * four-word schedule with ArrayKeyOps.G. FinishBlock then runs one ArrayKeyOps call on the buffer
 * tc.
 */
namespace BlockCiphers {
    using System.Security.Cryptography;
    
    internal partial class ArrayKeyEncryptor : CipherModeTransformBase {
        
        internal ArrayKeyEncryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int feedbackSize) : 
                base(iv, iv.Length, iv.Length, mode, padding, feedbackSize) {
            this.C = new uint[4];
            ArrayKeyOps.G(key, this.C);
            qz = true;
            rf = true;
        }
        
        protected override void FinishBlock() {
            ArrayKeyOps.K(tc, this.C);
        }

        internal sealed class ArraySentinel {
            
            internal ArraySentinel() {
            }
        }
    }

    internal partial class ArrayKeyDecryptor : CipherModeDecryptBase {
        
        internal ArrayKeyDecryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int feedbackSize) : 
                base(iv, iv.Length, iv.Length, mode, padding, feedbackSize) {
            this.p = new uint[4];
            ArrayKeyOps.G(key, this.p);
            qz = true;
            rf = true;
        }
        
        protected override void FinishBlock() {
            // CFB and OFB only ever run the block function forward, so in those modes the
            // decryptor uses the same K call as the encryptor, and the inverse r only for the
            // other modes.
            if (this.te == System.Security.Cryptography.CipherMode.CFB || this.te == System.Security.Cryptography.CipherMode.OFB) {
                ArrayKeyOps.K(tc, this.p);
                return;
            }
            ArrayKeyOps.r(tc, this.p);
        }
    }
}
