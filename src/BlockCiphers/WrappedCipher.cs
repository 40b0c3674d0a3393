/*
 * Adapts a WrappedCipher to the block-transform base classes. Each adapter takes the outer
 * cipher's IV, block size and feedback size, creates a CipherStreamCore for its direction and sets
 * the core's flush mode from outer.V(). FinishBlock runs tc through the core's TransformBlock. The
 * final block, IV setup, tag handling and completion check are forwarded to the core as well.
 */
namespace BlockCiphers {
    using System;
    using System.Security.Cryptography;
    
    internal abstract partial class WrappedCipher : CipherWrapperBase {

        private partial class WrappedEncryptor : CipherModeTransformBase, IAuthenticatedTransform {
            
            public WrappedEncryptor(WrappedCipher outer) : 
                    base(outer.IV, outer.BlockSize, outer.BlockSize, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.None, outer.FeedbackSize) {
                this.K = new WrappedCipher.CipherStreamCore(outer, true);
                tf = true;
                // C is the same call SetFlushMode makes, so the outer cipher's setting is only the
                // starting value.
                this.K.C(outer.V());
            }

            public bool IsComplete() {
                return this.K.Q();
            }

            public void SetFlushMode(bool flush) {
                this.K.C(flush);
            }

            public override void SetIv(byte[] src, byte[] dest, int blockSize) {
                // SetIv has no counter argument, so FeatureSwitches.aso is passed in its place to
                // the core's s.
                this.K.s(src, dest, FeatureSwitches.aso, blockSize);
            }
            
            protected override void FinishBlock() {
                // The core reads the whole of tc and writes its output back into tc from offset 0.
                this.K.TransformBlock(tc, 0, tc.Length, tc, 0);
            }
            
            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputLength) {
                return this.K.TransformFinalBlock(inputBuffer, inputOffset, inputLength);
            }
            
            public byte[] ReadTag() {
                return this.K.o();
            }

            /// <summary>
            /// An encryptor has no tag to check, so a supplied tag is ignored.
            /// </summary>
            public void SetTag(byte[] tag) {
            }
        }

        private partial class WrappedDecryptor : CipherModeDecryptBase, IAuthenticatedTransform {
            
            public WrappedDecryptor(WrappedCipher outer) : 
                    base(outer.IV, outer.BlockSize, outer.BlockSize, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.None, outer.FeedbackSize) {
                this.ama = new CipherStreamCore(outer, false);
                tf = true;
                this.ama.C(outer.V());
            }

            public bool IsComplete() {
                return this.ama.Q();
            }

            public void SetFlushMode(bool flush) {
                this.ama.C(flush);
            }

            public override void SetIvAndCounter(byte[] src, byte[] dest, byte[] counter, int blockSize) {
                this.ama.s(src, dest, counter, blockSize);
            }
            
            protected override void FinishBlock() {
                this.ama.TransformBlock(tc, 0, tc.Length, tc, 0);
            }
            
            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputLength) {
                return this.ama.TransformFinalBlock(inputBuffer, inputOffset, inputLength);
            }
            
            /// <summary>
            /// The decryptor does not hand out a tag; it is given one through SetTag, which
            /// forwards it to c.
            /// </summary>
            public byte[] ReadTag() {
                throw new System.NotSupportedException();
            }

            public void SetTag(byte[] iv) {
                this.ama.c(iv);
            }
        }
    }
}
