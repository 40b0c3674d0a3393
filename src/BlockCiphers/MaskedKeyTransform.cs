/*
 * Encrypting counterpart of MaskedKeyCipher: LC.L expands the key into G.K, the rounds and mask
 * arguments replace the initial 32 and 0, and EncryptBlocks passes all three with kn to LC.m.
 */
using System.Security.Cryptography;

namespace BlockCiphers
{
	internal partial class MaskedKeyTransform : BlockEncryptorBase
	{
		internal MaskedKeyTransform(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, int rounds, int mask, int feedbackSize) : base(iv, 8, 8, cipherMode, paddingMode, feedbackSize)
		{
			this.G.K = new uint[4];
			this.G.f = 32;
			this.P = 0;
			LC.L(key, this.G.K);
			this.G.f = rounds;
			this.P = mask;
			this.kb = true;
			this.kc = true;
		}

		protected override void EncryptBlocks()
		{
			LC.m(this.kn, this.G.K, this.G.f, this.P);
		}

		internal sealed class MaskHolder
		{
			internal MaskHolder()
			{
			}
		}
	}
}
