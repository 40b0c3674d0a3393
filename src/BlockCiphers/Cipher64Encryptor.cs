/*
 * Encrypts 8-byte blocks: NC.d fills hg and r.W from the key, its return value replaces the preset
 * 16 in r.U, and every block runs through NC.N with all three.
 */
using System.Security.Cryptography;

namespace BlockCiphers
{
	internal partial class Cipher64Encryptor : BlockCipherEncryptorBase
	{
		internal Cipher64Encryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
		{
		    this.r = new wo.d();
		    this.hg = new uint[16];
		    this.r.W = new byte[16];
		    int rounds = 16;
		    this.r.U = rounds;
		    int scheduledRounds = NC.d(key, this.hg, this.r.W);
		    this.r.U = scheduledRounds;
		    this.gr = true;
		    this.A = true;
		}

		protected override void EncryptWorkBlock()
		{
			NC.N(this.gv, this.hg, this.r.W, this.r.U);
		}
	}
}
