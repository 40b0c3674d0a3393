/*
 * An 8-byte-block decrypting transform keyed by LC.L into four words in l, with a round count in
 * j.l and a mask value in nd; the 32 and 0 set first are replaced by the constructor arguments.
 */
using System.Security.Cryptography;

namespace BlockCiphers
{
	internal partial class MaskedKeyCipher : BlockDecryptorBase
	{
		internal MaskedKeyCipher(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, int rounds, int mask, int feedbackSize) : base(iv, 8, 8, cipherMode, paddingMode, feedbackSize)
		{
			this.j = new HM.n();
			this.l = new uint[4];
			this.j.l = 32;
			this.nd = 0;
			LC.L(key, this.l);
			this.j.l = rounds;
			this.nd = mask;
			this.kb = true;
			this.kc = true;
		}

		protected override void DecryptBlocks()
		{
			// CFB and OFB use LC.m, as MaskedKeyTransform does to encrypt; other modes use LC.c.
			if (this.kq != CipherMode.CFB && this.kq != CipherMode.OFB)
			{
				LC.c(this.kn, this.l, this.j.l, this.nd);
			}
			else
			{
				LC.m(this.kn, this.l, this.j.l, this.nd);
			}
		}
	}
}
