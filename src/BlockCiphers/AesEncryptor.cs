/*
 * Encrypts 16-byte blocks: U.r fills r from the key, its return value replaces the 10 preset in W,
 * and every work block goes through U.v with both.
 */
using System.Security.Cryptography;

namespace BlockCiphers
{
	internal partial class AesEncryptor : BlockCipherEncryptorBase
	{
		internal AesEncryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 16, 16, mode, padding, feedbackSize)
		{
		    this.r = new uint[64];
		    this.W = 10;
		    this.W = U.r(key, this.r, new uint[64]);
		    this.gr = true;
		    this.A = true;
		}

		protected override void EncryptWorkBlock()
		{
			U.v(this.gv, this.r, this.W);
		}
	}
}
