/*
 * Encrypts and produces a tag. The constructor builds a CipherState with its key schedule and
 * keeps the nonce in base.D, the additional data in w.L and the tag size in bits in vr. Buffered
 * blocks and the final block both pass through EncryptBuffer. After the final block the engine
 * writes a tag of vr/8 bytes, which is stored in ro.c for GetTag to return.
 */
namespace CbfsConnect
{
    using System;
    using System.Security;
    using System.Security.Cryptography;

    internal partial class ModeTransforms : BlockCipherBase
    {
        internal partial class AuthenticatedEncryptor : BufferedTransformBase, IAuthenticatedTransform, ICryptoTransform, IDisposable
        {
            internal AuthenticatedEncryptor(byte[] key, byte[] nonce, byte[] additionalData, int tagSize, int feedbackSize)
                : base(nonce, 16, 16, CipherMode.CBC, PaddingMode.None, feedbackSize)
            {
                this.ro = new CipherState();
                this.vr = 0x60;
                this.qi = true;
                this.d = true;
                this.ri = true;
                this.ro.w = new uint[0x40];
                base.D = nonce;
                this.w.L = additionalData;
                this.vr = tagSize;
                // Same key setup as the decryptor: the schedule goes to ro.w, the return value to
                // ro.ahc, and the scratch array is discarded.
                this.ro.ahc = KeySchedule.l(key, 0, key.Length, this.ro.w, new uint[0x40]);
            }

            public override void SetNonceAndTagSize(byte[] nonce, byte[] additionalData, int tagSize)
            {
                base.D = nonce;
                this.w.L = additionalData;
                this.vr = tagSize;
            }

            protected override void ProcessBuffer()
            {
                this.ra = this.EncryptBuffer(this.ra);
            }

            protected byte[] EncryptBuffer(byte[] data)
            {
                // Nonce and additional data go to the engine first whenever ro.aha is not 2, in
                // the same order the decryptor uses.
                if (this.ro.aha != 2)
                {
                    CipherEngine.f(this.ro);
                    CipherEngine.B(this.ro, base.D);
                    CipherEngine.U(this.ro, this.w.L);
                }
                byte[] output = new byte[data.Length];
                // Input comes before output here and the last argument is true, the reverse of the
                // decryptor's call.
                CipherEngine.f(this.ro, data, output, true);
                return output;
            }

            protected byte[] EncryptSegment(byte[] buffer, int offset, int count)
            {
                if ((offset + count) > buffer.Length)
                {
                    throw new Exception("Offset and length combination goes beyond bounds of array.");
                }
                byte[] result = new byte[count];
                byte[] segment = new byte[count];
                Array.Copy(buffer, offset, segment, 0, count);
                result = this.EncryptBuffer(segment);
                // The tag length in bytes is the bit size divided by 8, truncated: a size of 100
                // gives a 12-byte tag.
                byte[] tag = new byte[this.vr / 8];
                CipherEngine.p(this.ro, tag);
                this.ro.c = tag;
                return result;
            }

            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                return this.EncryptSegment(inputBuffer, inputOffset, inputCount);
            }

            public byte[] GetTag()
            {
                return this.ro.c;
            }

            /// <summary>
            /// Does nothing. Additional data reaches this transform only through the constructor or
            /// SetNonceAndTagSize.
            /// </summary>
            public void SetAdditionalData(byte[] data)
            {}
        }
    }
}
