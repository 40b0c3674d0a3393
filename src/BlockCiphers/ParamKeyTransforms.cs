/*
 * Transforms on 8-byte blocks whose ParamKeyOps calls take, besides the four-word schedule built
 * by l, a key length and a block size chosen by the caller. Both values are stored at construction
 * and passed to H or O on every block. The decryptor uses H for CFB and OFB and O for other modes.
 */
namespace BlockCiphers {
    using System.Security.Cryptography;
    
    internal partial class ParamKeyEncryptor : CipherModeTransformBase {
        
        internal ParamKeyEncryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int keyLength, int BlockSize, int feedbackSize) : 
                base(iv, 8, 8, mode, padding, feedbackSize) {
            this.c = new ParamHolders.CompactKeyHolder();
            this.A = new uint[4];
            this.c.M = 32;
            ParamKeyOps.l(key, this.A);
            // keyLength replaces the 32 written above. l does not receive the holder, so only
            // keyLength reaches H.
            this.c.M = keyLength;
            this.tp = BlockSize;
            qz = true;
            rf = true;
        }
        
        protected override void FinishBlock() {
            ParamKeyOps.H(tc, this.A, this.c.M, this.tp);
        }
    }

    internal partial class ParamKeyDecryptor : CipherModeDecryptBase {
        
        internal ParamKeyDecryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int keyLength, int BlockSize, int feedbackSize) : 
                base(iv, 8, 8, mode, padding, feedbackSize) {
            // The decryptor keeps the key length in V.C and the block size in V.u rather than in
            // separate fields.
            this.V = new nsoftware.Sys.Internal.Public.SystemIPHlpAPI.D();
            this.H = new uint[4];
            this.V.C = 32;
            ParamKeyOps.l(key, this.H);
            this.V.C = keyLength;
            this.V.u = BlockSize;
            qz = true;
            rf = true;
        }
        
        protected override void FinishBlock() {
            if (this.te == System.Security.Cryptography.CipherMode.CFB || this.te == System.Security.Cryptography.CipherMode.OFB) {
                ParamKeyOps.H(tc, this.H, this.V.C, this.V.u);
                return;
            }
            ParamKeyOps.O(tc, this.H, this.V.C, this.V.u);
        }

        internal sealed class ParamSentinel {
            
            internal ParamSentinel() {
            }
        }
    }
}
