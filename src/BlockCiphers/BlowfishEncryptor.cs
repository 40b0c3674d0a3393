/*
 * Encrypts 8-byte blocks: Nj.x fills y, b, N, hc and the array held in r from the key, and each
 * work block goes through Nj.w with the same five arrays.
 */
using System.Security.Cryptography;

namespace BlockCiphers
{
	internal partial class BlowfishEncryptor : BlockCipherEncryptorBase
	{
		internal BlowfishEncryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
		{
		    this.r = new oX.bc();
		    this.y = new uint[18];
		    this.b = new uint[256];
		    this.N = new uint[256];
		    this.hc = new uint[256];
		    this.r.n = new uint[256];
		    Nj.x(key, this.y, this.b, this.N, this.hc, this.r.n);
		    this.gr = true;
		    this.A = true;
		}

		protected override void EncryptWorkBlock()
		{
			Nj.w(this.gv, this.y, this.b, this.N, this.hc, this.r.n);
		}
	}
}
