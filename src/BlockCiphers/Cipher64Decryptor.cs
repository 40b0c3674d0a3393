/*
 * Decrypts 8-byte blocks. NC.d fills base.j, a 16-entry uint array, and this class's own byte
 * array j, and its return value replaces the preset 16 in x.V. CFB and OFB run NC.N as
 * Cipher64Encryptor does; other modes run NC.U.
 */
using System.Security.Cryptography;

namespace BlockCiphers
{
	internal partial class Cipher64Decryptor : BlockCipherDecryptorBase
	{
		internal Cipher64Decryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
		{
		    this.x = new Rq.fm();
		    base.j = new uint[16];
		    this.j = new byte[16];
		    int rounds = 16;
		    this.x.V = rounds;
		    int scheduledRounds = NC.d(key, base.j, this.j);
		    this.x.V = scheduledRounds;
		    this.gr = true;
		    this.A = true;
		}

		protected override void TransformWorkBlock()
		{
		    if (this.gx == CipherMode.CFB || this.gx == CipherMode.OFB)
		    {
		        NC.N(this.gv, base.j, this.j, this.x.V);
		    }
		    else
		    {
		        NC.U(this.gv, base.j, this.j, this.x.V);
		    }
		}
	}
}
