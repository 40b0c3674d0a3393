/*
 * Encrypting counterpart of TripleKeyCipher: three 32-word schedules from key offsets 0, 8 and 16
 * go with kn to GU.w.
 */
using System.Security.Cryptography;

namespace BlockCiphers
{
	internal partial class TripleKeyTransform : BlockEncryptorBase
	{
		internal TripleKeyTransform(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, int feedbackSize) : base(iv, 8, 8, cipherMode, paddingMode, feedbackSize)
		{
			this.M = new uint[32];
			this.E.y = new uint[32];
			this.j = new uint[32];
			sM.V(key, 0, this.M);
			sM.V(key, 8, this.E.y);
			// For a key of any length other than 24 bytes, j is the same array as M, not a copy.
			if (key.Length == 24)
			{
				this.j = new uint[32];
				sM.V(key, 16, this.j);
			}
			else
			{
				this.j = this.M;
			}
			this.kb = true;
			this.kc = true;
		}

		protected override void EncryptBlocks()
		{
			GU.w(this.kn, this.M, this.E.y, this.j);
		}
	}
}
