/*
 * Encrypting counterpart of LargeKeyCipher with 16-byte blocks: GM.C fills v with 40 words and w.J
 * with a 1024-word table from the key, and EncryptBlocks passes both with kn to GM.n.
 */
using System.Security.Cryptography;

namespace BlockCiphers
{
	internal partial class LargeKeyTransform : BlockEncryptorBase
	{
		internal LargeKeyTransform(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, int feedbackSize) : base(iv, 16, 16, cipherMode, paddingMode, feedbackSize)
		{
			this.w = new sZ.l();
			this.v = new uint[40];
			this.w.J = new uint[1024];
			GM.C(key, this.v, this.w.J);
			this.kb = true;
			this.kc = true;
		}

		protected override void EncryptBlocks()
		{
			GM.n(this.kn, this.v, this.w.J);
		}
	}
}
