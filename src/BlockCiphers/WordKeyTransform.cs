/*
 * Encrypting counterpart of WordKeyDecryptor: GQ.m expands the key into four words in a
 * StreamBlockEncryptor.StateCarrier, the rounds argument replaces the initial 32, and
 * EncryptBlocks passes both with kn to GQ.q.
 */
using System.Security.Cryptography;

namespace BlockCiphers
{
	internal partial class WordKeyTransform : BlockEncryptorBase
	{
		internal WordKeyTransform(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, int rounds, int feedbackSize) : base(iv, 8, 8, cipherMode, paddingMode, feedbackSize)
		{
			this.G = new StreamBlockEncryptor.StateCarrier();
			this.G.K = new uint[4];
			this.T = 32;
			GQ.m(key, this.G.K);
			this.T = rounds;
			this.kb = true;
			this.kc = true;
		}

		protected override void EncryptBlocks()
		{
			GQ.q(this.kn, this.G.K, this.T);
		}
	}
}
