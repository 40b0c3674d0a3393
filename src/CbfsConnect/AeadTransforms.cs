/*
 * Two transforms that hand every operation to a single AeadCore object. The encryptor holds the
 * core directly and the decryptor holds it inside a StateHolder. Each constructor builds the core,
 * gives it the key, nonce, additional data, tag information and counter, and then the flag. After
 * that, buffered blocks, the final block, nonce changes and tag requests all go to that same core.
 * The base is set up with 16-byte blocks, CBC and no padding in both classes.
 */
namespace CbfsConnect
{
    using System;
    using System.Security;
    using System.Security.Cryptography;

    internal partial class AeadTransforms : BlockCipherBase
    {
        internal partial class AeadEncryptor : BufferedTransformBase, IAuthenticatedTransform, ICryptoTransform, IDisposable
        {
            /// <summary>
            /// The core's setup call gets null in the tag slot and true as its last argument, where
            /// the decryptor passes the expected tag and false.
            /// </summary>
            internal AeadEncryptor(byte[] key, byte[] nonce, byte[] additionalData, int tagSize, long counter, bool flag)
                : base(nonce, 16, 16, CipherMode.CBC, PaddingMode.None, 16)
            {
                this.S = new AeadCore();
                this.qi = true;
                this.d = true;
                this.ri = true;
                this.S.f(key, nonce, additionalData, null, tagSize, counter, true);
                this.S.i(flag);
            }

            public override void SetNonce(byte[] nonce, byte[] additionalData, int tagSize)
            {
                this.S.u(nonce, additionalData, null, tagSize);
            }

            protected override void ProcessBuffer()
            {
                // The buffer is replaced by whatever array the core returns, so ra may point to a
                // different array after each call.
                this.ra = this.S.t(this.ra);
            }

            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                return this.S.U(inputBuffer, inputOffset, inputCount);
            }

            public byte[] GetTag()
            {
                return this.S.Y();
            }

            /// <summary>
            /// Always throws, whatever tag is given; on this side a tag can only be read through
            /// GetTag.
            /// </summary>
            public void RejectTag(byte[] tag)
            {
                throw new CbfsException("Encrypt cannot set tag.");
            }
        }

        internal partial class AeadDecryptor : FeedbackTransformBase, IAuthenticatedTransform, ICryptoTransform, IDisposable
        {
            /// <summary>
            /// Unlike the encryptor, the tag size given to the core is fixed at 16 here, whatever
            /// the caller wanted. The tag argument goes to the core at setup.
            /// </summary>
            internal AeadDecryptor(byte[] key, byte[] nonce, byte[] additionalData, byte[] tag, long counter, bool flag)
                : base(nonce, 16, 16, CipherMode.CBC, PaddingMode.None, 16)
            {
                this.h = new StateHolder();
                this.h.Q = new AeadCore();
                this.qi = true;
                this.d = true;
                this.ri = true;
                this.h.Q.f(key, nonce, additionalData, tag, 16, counter, false);
                this.h.Q.i(flag);
            }

            /// <summary>
            /// The tag size reaches the core only through this call, since the constructor always
            /// passes 16.
            /// </summary>
            public override void SetNonce(byte[] nonce, byte[] additionalData, byte[] tag, int tagSize)
            {
                this.h.Q.u(nonce, additionalData, tag, tagSize);
            }

            protected override void ProcessBuffer()
            {
                this.ra = this.h.Q.J(this.ra);
            }

            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                return this.h.Q.U(inputBuffer, inputOffset, inputCount);
            }

            public byte[] GetTag()
            {
                return this.h.Q.Y();
            }

            public void SetTag(byte[] tag)
            {
                this.h.Q.L(tag);
            }
        }
    }
}
