/*
 * A decrypting transform with a caller-chosen block size whose schedule x comes from AP.L, which
 * also returns the round count kept in no.
 */
using System.Security.Cryptography;

namespace BlockCiphers
{
	internal partial class ConfigurableKeyTransform : BlockDecryptorBase
	{
		internal ConfigurableKeyTransform(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, int blockSize, int feedbackSize) : base(iv, blockSize, blockSize, cipherMode, paddingMode, feedbackSize)
		{
			this.x = new uint[120];
			this.K = AP.afn;
			this.no = 10;
			this.K = blockSize;
			// In CFB and OFB x takes AP.L's third array and blocks go through AP.P, as in
			// RoundKeyTransform's encryption; other modes keep the fourth array and use AP.n.
			if (this.kq != CipherMode.CFB && this.kq != CipherMode.OFB)
			{
				this.no = AP.L(key, blockSize, new uint[120], this.x);
			}
			else
			{
				this.no = AP.L(key, blockSize, this.x, new uint[120]);
			}
			this.kb = true;
			this.kc = true;
		}

		protected override void DecryptBlocks()
		{
			if (this.kq != CipherMode.CFB && this.kq != CipherMode.OFB)
			{
				AP.n(this.kn, this.x, this.no, this.K);
			}
			else
			{
				AP.P(this.kn, this.x, this.no, this.K);
			}
		}
	}
}
