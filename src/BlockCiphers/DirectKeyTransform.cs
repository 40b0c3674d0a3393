/*
 * An encrypting block transform whose block size is the IV length; LL.m expands the key into four
 * words in w, and EncryptBlocks runs LL.r over the base buffer kn with them.
 */
using System.Security.Cryptography;

namespace BlockCiphers
{
	internal partial class DirectKeyTransform : BlockEncryptorBase
	{
		internal DirectKeyTransform(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, int feedbackSize) : base(iv, iv.Length, iv.Length, cipherMode, paddingMode, feedbackSize)
		{
			this.w = new uint[4];
			LL.m(key, this.w);
			this.kb = true;
			this.kc = true;
		}

		protected override void EncryptBlocks()
		{
			LL.r(this.kn, this.w);
		}
	}
}
