/*
 * Decrypting counterpart of DirectKeyTransform: LL.m expands the key into four words held in a
 * KeyedBlockTransform.KeyHolder, and the block size is the IV length.
 */
using System.Security.Cryptography;

namespace BlockCiphers
{
	internal partial class HolderKeyCipher : BlockDecryptorBase
	{
		internal HolderKeyCipher(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, int feedbackSize) : base(iv, iv.Length, iv.Length, cipherMode, paddingMode, feedbackSize)
		{
			this.k = new KeyedBlockTransform.KeyHolder();
			this.k.E = new uint[4];
			LL.m(key, this.k.E);
			this.kb = true;
			this.kc = true;
		}

		protected override void DecryptBlocks()
		{
			// CFB and OFB use LL.r, the routine DirectKeyTransform encrypts with; other modes use
			// LL.F.
			if (this.kq != CipherMode.CFB && this.kq != CipherMode.OFB)
			{
				LL.F(this.kn, this.k.E);
			}
			else
			{
				LL.r(this.kn, this.k.E);
			}
		}
	}
}
