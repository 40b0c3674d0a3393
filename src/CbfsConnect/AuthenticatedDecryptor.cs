/*
 * Decrypts and verifies a tag. The constructor builds a CipherState with its key schedule in O.w
 * and stores the nonce, additional data, expected tag and tag size in bits. ProcessBuffer decrypts
 * buffered blocks through DecryptBuffer. TransformFinalBlock decrypts the rest, asks the engine
 * for the computed tag and throws unless it equals the expected one byte for byte. ConfigureNonce
 * and SetTag replace the stored values used by later calls.
 */
namespace CbfsConnect
{
    using System;
    using System.Security;
    using System.Security.Cryptography;

    internal partial class ModeTransforms
    {
        internal partial class AuthenticatedDecryptor : FeedbackTransformBase, IAuthenticatedTransform, ICryptoTransform, IDisposable
        {
            internal AuthenticatedDecryptor(byte[] key, byte[] nonce, byte[] additionalData, byte[] tag, int tagSize, int feedbackSize)
                : base(nonce, 16, 16, CipherMode.CBC, PaddingMode.None, feedbackSize)
            {
                this.O = new CipherState();
                // This 0x60 is overwritten by tagSize before the constructor ends.
                this.w = 0x60;
                this.qi = true;
                this.d = true;
                this.ri = true;
                this.O.w = new uint[0x40];
                this.v = nonce;
                this.rz = additionalData;
                this.t.n = tag;
                // The tag size is in bits, and DecryptAndVerify requires it to equal eight times
                // the expected tag's length; a 16-byte tag needs 128.
                this.w = tagSize;
                // The schedule is written into O.w and the return value is kept in O.ahc. The
                // second 64-word array is never stored.
                this.O.ahc = KeySchedule.l(key, 0, key.Length, this.O.w, new uint[0x40]);
            }

            public override void ConfigureNonce(byte[] nonce, byte[] additionalData, byte[] tag, int tagSize)
            {
                this.v = nonce;
                this.rz = additionalData;
                this.t.n = tag;
                this.w = tagSize;
            }

            protected override void ProcessBuffer()
            {
                this.ra = this.DecryptBuffer(this.ra);
            }

            protected byte[] DecryptBuffer(byte[] data)
            {
                // Feeds the nonce and then the additional data to the engine before decrypting
                // whenever O.aha is not 2; buffers handled while it equals 2 skip this step.
                if (this.O.aha != 2)
                {
                    CipherEngine.f(this.O);
                    CipherEngine.B(this.O, this.v);
                    CipherEngine.U(this.O, this.rz);
                }
                byte[] writeBuffer = new byte[data.Length];
                // The output array comes before the input here and the last argument is false, the
                // reverse of the encryptor's call.
                CipherEngine.f(this.O, writeBuffer, data, false);
                return writeBuffer;
            }

            protected byte[] DecryptAndVerify(byte[] buffer, int offset, int count)
            {
                if ((offset + count) > buffer.Length)
                {
                    throw new Exception("Offset and length combination goes beyond bounds of array.");
                }
                if ((this.t.n.Length <= 0) && (this.w != 0))
                {
                    throw new CbfsException("Tag must be specified.");
                }
                string message = "Failed to decrypt: invalid cipher/tag.";
                // A 96-bit size needs a 12-byte tag; any other length fails with error 0x7d1
                // before anything is decrypted.
                if ((this.w / 8) != this.t.n.Length)
                {
                    throw new CbfsException(0x7d1, message);
                }
                byte[] segment = new byte[count];
                Array.Copy(buffer, offset, segment, 0, count);
                byte[] result = this.DecryptBuffer(segment);
                byte[] computedTag = new byte[this.t.n.Length];
                CipherEngine.p(this.O, computedTag);
                // Differences are ORed over every byte instead of stopping at the first mismatch,
                // so the time taken does not depend on where the tags differ.
                int difference = 0;
                for (int index = 0; index < this.t.n.Length; index++)
                {
                    difference |= computedTag[index] ^ this.t.n[index];
                }
                if (difference != 0)
                {
                    throw new CbfsException(0x7d1, message);
                }
                // Plaintext is returned only after the tags match; on a mismatch the caller gets
                // the exception and no data.
                return result;
            }

            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                return this.DecryptAndVerify(inputBuffer, inputOffset, inputCount);
            }

            public byte[] GetExpectedTag()
            {
                return this.t.n;
            }

            public void SetTag(byte[] tag)
            {
                this.t.n = tag;
            }
        }
    }
}
