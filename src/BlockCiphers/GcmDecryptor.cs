/*
 * Decrypts a whole message in one call and checks its tag. The base is set to CBC without padding,
 * but k is set, so TransformBlock hands all bytes to ProcessDirectBlocks, whose TransformWorkBlock
 * decrypts gv through DecryptGcmData. TransformFinalBlock goes through DecryptAndVerify instead,
 * which returns plaintext only after the tag from t.k matches m. SetParameters can replace the IV,
 * associated data, tag and tag size in bits before the next call.
 */
using System;
using System.Security.Cryptography;

namespace BlockCiphers
{
	internal partial class GcmCiphers : F
	{
		internal partial class GcmDecryptor : BlockCipherDecryptorBase, A, ICryptoTransform, IDisposable
		{
			internal GcmDecryptor(byte[] key, byte[] iv, byte[] authData, byte[] tag, int tagSize, int feedbackSize) : base(iv, 16, 16, CipherMode.CBC, PaddingMode.None, feedbackSize)
			{
			    this.D = new io.r();
			    this.x = new PN();
			    this.D.h = null;
			    this.D.R = null;
			    this.m = null;
			    this.jx = 96;
			    this.gr = true;
			    this.A = true;
			    this.k = true;
			    this.x.c = new uint[64];
			    this.D.h = iv;
			    this.D.R = authData;
			    this.m = tag;
			    this.jx = tagSize;
			    // Round keys go into x.c through the same U.r call the AES classes use, and its
			    // return value is stored in x.W.
			    this.x.W = BlockCiphers.U.r(key, this.x.c, new uint[64]);
			}

			public override void SetParameters(byte[] iv, byte[] authData, byte[] tag, int tagSize)
			{
				this.D.h = iv;
				this.D.R = authData;
				this.m = tag;
				this.jx = tagSize;
			}

			protected override void TransformWorkBlock()
			{
				this.gv = this.DecryptGcmData(this.gv);
			}

			protected byte[] DecryptGcmData(byte[] data)
			{
			    // The IV and associated data are passed to t.h and t.R only while x.adg is not 2;
			    // once it is 2, later calls skip this setup.
			    if (this.x.adg != 2)
			    {
			        BlockCiphers.t.p(this.x);
			        BlockCiphers.t.h(this.x, this.D.h);
			        BlockCiphers.t.R(this.x, this.D.R);
			    }
				byte[] output = new byte[data.Length];
				BlockCiphers.t.r(this.x, output, data, false);
				byte[] result = output;
				return result;
			}

			protected byte[] DecryptAndVerify(byte[] input, int inputOffset, int count)
			{
			    if (inputOffset + count > input.Length)
			    {
			        throw new Exception("Offset and length combination goes beyond bounds of array.");
			    }
			    if (this.m.Length <= 0)
			    {
			        throw new kD("Tag must be specified.");
			    }
				string failureMessage = "Failed to decrypt: invalid cipher/tag.";
			    // jx is in bits and must match the tag length in bytes: 128 needs 16 bytes, and
			    // the default 96 needs 12.
			    if (this.jx / 8 != this.m.Length)
			    {
			        throw new kD(2001, failureMessage);
			    }
			    byte[] data = new byte[count];
			    Array.Copy(input, inputOffset, data, 0, count);
			    // All count bytes are decrypted before the tag is checked, but decrypted is
			    // returned only after the check passes.
			    byte[] decrypted = this.DecryptGcmData(data);
			    byte[] computedTag = new byte[this.m.Length];
			    BlockCiphers.t.k(this.x, computedTag);
			    // This compare examines every tag byte before deciding. No plaintext is returned unless every
			    // tag byte matches.
			    int difference = 0;
			    for (int index = 0; index < this.m.Length; index++)
			    {
			        difference |= computedTag[index] ^ this.m[index];
			    }
			    if (difference != 0)
			    {
			        throw new kD(2001, failureMessage);
			    }
			    byte[] result = decrypted;
				return result;
			}

			public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
			{
				byte[] result = this.DecryptAndVerify(inputBuffer, inputOffset, inputCount);
				return result;
			}

			/// <summary>
			/// Returns the held array itself, not a copy.
			/// </summary>
			public byte[] GetTag()
			{
				byte[] tag = this.m;
				return tag;
			}

			public void SetTag(byte[] tag)
			{
				this.m = tag;
			}
		}
	}
}
