/*
 * A 16-byte-block decrypting transform; GM.C derives a 40-word array and a 1024-word table from
 * the key.
 */
using System.Security.Cryptography;

namespace BlockCiphers
{
	internal partial class LargeKeyCipher : BlockDecryptorBase
	{
		internal LargeKeyCipher(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, int feedbackSize) : base(iv, 16, 16, cipherMode, paddingMode, feedbackSize)
		{
			this.h.f = new uint[40];
			this.I = new uint[1024];
			GM.C(key, this.h.f, this.I);
			this.kb = true;
			this.kc = true;
		}

		protected override void DecryptBlocks()
		{
			// CFB and OFB use GM.n, the routine LargeKeyTransform encrypts with, since those modes
			// apply the block cipher forward in both directions; other modes use GM.l.
			if (this.kq != CipherMode.CFB && this.kq != CipherMode.OFB)
			{
				GM.l(this.kn, this.h.f, this.I);
			}
			else
			{
				GM.n(this.kn, this.h.f, this.I);
			}
		}
	}
}
