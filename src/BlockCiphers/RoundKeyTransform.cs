/*
 * An encrypting transform with a caller-chosen block size: AP.L gives the schedule in its third
 * array j and returns the round count kept in J.l, and EncryptBlocks passes both with the block
 * size mh to AP.P.
 */
using System.Security.Cryptography;

namespace BlockCiphers
{
	internal partial class RoundKeyTransform : BlockEncryptorBase
	{
		internal RoundKeyTransform(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, int blockSize, int feedbackSize) : base(iv, blockSize, blockSize, cipherMode, paddingMode, feedbackSize)
		{
			this.J = new HM.n();
			this.j = new uint[120];
			this.mh = AP.afn;
			this.J.l = 10;
			this.mh = blockSize;
			this.J.l = AP.L(key, blockSize, this.j, new uint[120]);
			this.kb = true;
			this.kc = true;
		}

		protected override void EncryptBlocks()
		{
			AP.P(this.kn, this.j, this.J.l, this.mh);
		}
	}
}
