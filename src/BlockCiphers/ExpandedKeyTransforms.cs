/*
 * Encrypting and decrypting transforms on 16-byte blocks. ExpandedKeyOps.P fills a 40-word array
 * and a 1024-word table from the key, and both arrays are passed to every block call. The
 * decryptor picks the forward k for CFB and OFB and e for other modes.
 */
namespace BlockCiphers {
    using System.Security.Cryptography;

    internal partial class ExpandedKeyEncryptor : CipherModeTransformBase {
        
        internal ExpandedKeyEncryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int feedbackSize) : 
                base(iv, 16, 16, mode, padding, feedbackSize) {
            // The encryptor keeps its 40 words in an ExpandedKeyHolder but the table in its own
            // field, while the decryptor holds both directly.
            this.F = new CipherTransformCore.ExpandedKeyHolder();
            this.F.P = new uint[40];
            this.R = new uint[1024];
            ExpandedKeyOps.P(key, this.F.P, this.R);
            qz = true;
            rf = true;
        }
        
        protected override void FinishBlock() {
            ExpandedKeyOps.k(tc, this.F.P, this.R);
        }
    }

    internal partial class ExpandedKeyDecryptor : CipherModeDecryptBase {
        
        internal ExpandedKeyDecryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int feedbackSize) : 
                base(iv, 16, 16, mode, padding, feedbackSize) {
            this.s = new uint[40];
            this.X = new uint[1024];
            ExpandedKeyOps.P(key, this.s, this.X);
            qz = true;
            rf = true;
        }
        
        protected override void FinishBlock() {
            if (this.te == System.Security.Cryptography.CipherMode.CFB || this.te == System.Security.Cryptography.CipherMode.OFB) {
                ExpandedKeyOps.k(tc, this.s, this.X);
                return;
            }
            ExpandedKeyOps.e(tc, this.s, this.X);
        }
    }
}
