/*
 * Encrypts a whole message in one call and produces its tag. As in GcmDecryptor, k routes
 * TransformBlock through ProcessDirectBlocks to EncryptGcmData, while TransformFinalBlock goes
 * through EncryptAndTag. After encrypting, EncryptAndTag asks t.k for a tag of gz/8 bytes and
 * keeps it in V.g for GetTag. SetParameters swaps the IV, associated data and tag size for later
 * calls.
 */
using System;
using System.Security.Cryptography;

namespace BlockCiphers
{
	internal partial class GcmCiphers : F
	{
		internal partial class GcmEncryptor : BlockCipherEncryptorBase, A, ICryptoTransform, IDisposable
		{
			internal GcmEncryptor(byte[] key, byte[] iv, byte[] authData, int tagSize, int feedbackSize) : base(iv, 16, 16, CipherMode.CBC, PaddingMode.None, feedbackSize)
			{
			    this.V = new PN();
			    this.x = null;
			    this.w = null;
			    this.gz = 96;
			    this.gr = true;
			    this.A = true;
			    this.k = true;
			    this.V.c = new uint[64];
			    this.x = iv;
			    this.w = authData;
			    this.gz = tagSize;
			    this.V.W = BlockCiphers.U.r(key, this.V.c, new uint[64]);
			}

			public override void SetParameters(byte[] iv, byte[] authData, int tagSize)
			{
			    this.x = iv;
			    this.w = authData;
			    this.gz = tagSize;
			}

			protected override void EncryptWorkBlock()
			{
				this.gv = this.EncryptGcmData(this.gv);
			}

			protected byte[] EncryptGcmData(byte[] data)
			{
			    // Setup with the IV x and the associated data w runs only while V.adg is not 2.
			    if (this.V.adg != 2)
			    {
			        BlockCiphers.t.p(this.V);
			        BlockCiphers.t.h(this.V, this.x);
			        BlockCiphers.t.R(this.V, this.w);
			    }
				byte[] output = new byte[data.Length];
				BlockCiphers.t.r(this.V, data, output, true);
				byte[] result = output;
				return result;
			}

			protected byte[] EncryptAndTag(byte[] input, int inputOffset, int count)
			{
			    if (inputOffset + count > input.Length)
			    {
			        throw new Exception("Offset and length combination goes beyond bounds of array.");
			    }
			    byte[] data = new byte[count];
			    Array.Copy(input, inputOffset, data, 0, count);
			    byte[] encrypted = this.EncryptGcmData(data);
			    // gz is in bits, so the default 96 gives a 12-byte tag and 128 gives 16; the tag
			    // is taken only after all data is encrypted.
			    byte[] tag = new byte[this.gz / 8];
			    BlockCiphers.t.k(this.V, tag);
			    // Each EncryptAndTag call replaces V.g, and GetTag returns that array itself.
			    this.V.g = tag;
			    byte[] result = encrypted;
				return result;
			}

			public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
			{
				byte[] result = this.EncryptAndTag(inputBuffer, inputOffset, inputCount);
				return result;
			}

			public byte[] GetTag()
			{
				byte[] tag = this.V.g;
				return tag;
			}

			public void SetTag(byte[] tag)
			{
			}
		}
	}
}
