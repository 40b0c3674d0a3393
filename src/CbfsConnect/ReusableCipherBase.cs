/*
 * Two private adapters expose a ReusableCipherBase owner as buffered encrypting and decrypting
 * transforms. Each builds a QW over the owner, with true for encryption or false for decryption.
 * Each takes the IV, block size and feedback size from the owner, uses CBC and no padding, and
 * passes the owner's V() result to the QW's v. Buffered data, final blocks, nonce changes and tags
 * are then forwarded to that QW.
 */
namespace CbfsConnect
{
    using System;
    using System.Security;
    using System.Security.Cryptography;

    internal abstract partial class ReusableCipherBase : BlockCipherBase
    {
        private partial class EncryptorAdapter : BufferedTransformBase, IAuthenticatedTransform, ICryptoTransform, IDisposable
        {
            public EncryptorAdapter(ReusableCipherBase owner) : base(owner.IV, owner.BlockSize, owner.BlockSize, CipherMode.CBC, PaddingMode.None, owner.FeedbackSize)
            {
                this.E = new ReusableCipherBase.QW(owner, true);
                this.ri = true;
                this.E.v(owner.V());
            }

            public bool VerifyTag()
            {
                return this.E.X();
            }

            /// <summary>
            /// Sends a new value to the same v call the constructor made with the owner's V().
            /// </summary>
            public void SetLastBlock(bool value)
            {
                this.E.v(value);
            }

            /// <summary>
            /// The tag slot receives pB.asp, where the decrypting adapter passes the caller's tag.
            /// </summary>
            public override void ProcessSegment(byte[] nonce, byte[] additionalData, int tagSize)
            {
                this.E.l(nonce, additionalData, pB.asp, tagSize);
            }

            protected override void ProcessBuffer()
            {
                // The whole buffer is transformed in place, with ra given as both input and output
                // at offset 0.
                this.E.TransformBlock(this.ra, 0, this.ra.Length, this.ra, 0);
            }

            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                return this.E.TransformFinalBlock(inputBuffer, inputOffset, inputCount);
            }

            public byte[] GetTag()
            {
                return this.E.W();
            }

            /// <summary>
            /// Ignores the tag; only the decrypting adapter forwards one, through I.
            /// </summary>
            public void SetTag(byte[] tag)
            {}
        }

        private partial class DecryptorAdapter : FeedbackTransformBase, IAuthenticatedTransform, ICryptoTransform, IDisposable
        {
            public DecryptorAdapter(ReusableCipherBase owner) : base(owner.IV, owner.BlockSize, owner.BlockSize, CipherMode.CBC, PaddingMode.None, owner.FeedbackSize)
            {
                this.E = new ReusableCipherBase.QW(owner, false);
                this.ri = true;
                this.E.v(owner.V());
            }

            public bool VerifyTag()
            {
                return this.E.X();
            }

            public void SetLastBlock(bool value)
            {
                this.E.v(value);
            }

            /// <summary>
            /// Unlike the encryptor, the caller's tag goes to the QW along with the nonce,
            /// additional data and tag size.
            /// </summary>
            public override void ProcessSegment(byte[] nonce, byte[] additionalData, byte[] tag, int tagSize)
            {
                this.E.l(nonce, additionalData, tag, tagSize);
            }

            protected override void ProcessBuffer()
            {
                this.E.TransformBlock(this.ra, 0, this.ra.Length, this.ra, 0);
            }

            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                return this.E.TransformFinalBlock(inputBuffer, inputOffset, inputCount);
            }

            public void SetTag(byte[] tag)
            {
                this.E.I(tag);
            }
        }
    }
}
