/*
 * Decrypts 16-byte blocks using the round keys U.r puts in H.f and the round count kept in H.s.
 */
using System.Security.Cryptography;

namespace BlockCiphers
{
	internal partial class AesDecryptor : BlockCipherDecryptorBase
	{
		internal AesDecryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 16, 16, mode, padding, feedbackSize)
		{
		    this.H.f = new uint[64];
		    this.H.s = 10;
		    // CFB, OFB and counter mode only run the cipher forward, so they fill H.f from the
		    // same U.r argument and call U.v just as AesEncryptor does; every other mode takes
		    // U.r's third array and runs blocks through U.K.
		    if (this.gx != CipherMode.CFB && this.gx != CipherMode.OFB && this.gx != CounterMode)
		    {
		        this.H.s = U.r(key, new uint[64], this.H.f);
		    }
		    else
		    {
		        this.H.s = U.r(key, this.H.f, new uint[64]);
		    }
		    this.gr = true;
		    this.A = true;
		}

		protected override void TransformWorkBlock()
		{
		    if (this.gx != CipherMode.CFB && this.gx != CipherMode.OFB && this.gx != CounterMode)
		    {
		        U.K(this.gv, this.H.f, this.H.s);
		    }
		    else
		    {
		        U.v(this.gv, this.H.f, this.H.s);
		    }
		}
	}
}
