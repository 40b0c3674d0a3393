/*
 * An 8-byte-block decrypting transform keyed by GQ.m into four words in T.c, with the rounds
 * argument replacing the initial 32 in H.
 */
using System.Security.Cryptography;

namespace BlockCiphers
{
	internal partial class WordKeyDecryptor : BlockDecryptorBase
	{
		internal WordKeyDecryptor(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, int rounds, int feedbackSize) : base(iv, 8, 8, cipherMode, paddingMode, feedbackSize)
		{
			this.T = new wH.G();
			this.T.c = new uint[4];
			this.H = 32;
			GQ.m(key, this.T.c);
			this.H = rounds;
			this.kb = true;
			this.kc = true;
		}

		protected override void DecryptBlocks()
		{
			// CFB and OFB use GQ.q, the routine WordKeyTransform encrypts with; other modes use
			// GQ.C.
			if (this.kq != CipherMode.CFB && this.kq != CipherMode.OFB)
			{
				GQ.C(this.kn, this.T.c, this.H);
			}
			else
			{
				GQ.q(this.kn, this.T.c, this.H);
			}
		}

		internal sealed class StateHolder
		{
			internal StateHolder()
			{
			}
		}
	}
}
