/*
 * Decrypts 8-byte blocks with an 18-entry array and four 256-entry arrays that Nj.x fills from the
 * key. CFB and OFB only run the cipher forward, so they call Nj.w as BlowfishEncryptor does; other
 * modes call Nj.m.
 */
using System.Security.Cryptography;

namespace BlockCiphers
{
	internal partial class BlowfishDecryptor : BlockCipherDecryptorBase
	{
		internal BlowfishDecryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
		{
		    this.U.r = new uint[18];
		    this.U.h = new uint[256];
		    this.X = new uint[256];
		    this.hu = new uint[256];
		    this.M = new uint[256];
		    Nj.x(key, this.U.r, this.U.h, this.X, this.hu, this.M);
		    this.gr = true;
		    this.A = true;
		}

		protected override void TransformWorkBlock()
		{
		    if (this.gx == CipherMode.CFB || this.gx == CipherMode.OFB)
		    {
		        Nj.w(this.gv, this.U.r, this.U.h, this.X, this.hu, this.M);
		    }
		    else
		    {
		        Nj.m(this.gv, this.U.r, this.U.h, this.X, this.hu, this.M);
		    }
		}
	}
}
