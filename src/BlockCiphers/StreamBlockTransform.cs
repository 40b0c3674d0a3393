/*
 * Encrypting counterpart of StreamBlockEncryptor, set up the same way with 64-byte blocks and an
 * AE state, but running AE.N over kn.
 */
using System.Security.Cryptography;

namespace BlockCiphers
{
	internal partial class StreamBlockTransform : BlockEncryptorBase
	{
		internal StreamBlockTransform(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, ulong counter, int rounds, int variant) : base(iv, 64, 64, cipherMode, paddingMode, 64)
		{
			this.W = new AE();
			this.W.w(key, iv, counter, rounds, variant);
			this.ks = true;
			this.kb = true;
			this.kc = true;
		}

		protected override void EncryptBlocks()
		{
			this.W.N(this.kn);
		}
	}
}
