/*
 * An 8-byte-block decrypting transform that builds three 32-word schedules with sM.V from key
 * bytes at offsets 0, 8 and 16.
 */
using System.Security.Cryptography;

namespace BlockCiphers
{
	internal partial class TripleKeyCipher : BlockDecryptorBase
	{
		internal TripleKeyCipher(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, int feedbackSize) : base(iv, 8, 8, cipherMode, paddingMode, feedbackSize)
		{
			this.w = new uint[32];
			this.e = new uint[32];
			this.L.k = new uint[32];
			sM.V(key, 0, this.w);
			sM.V(key, 8, this.e);
			// Only a 24-byte key gets its own third schedule; any other length reuses the first,
			// so a 16-byte key applies its first 8 bytes twice.
			if (key.Length == 24)
			{
				this.L.k = new uint[32];
				sM.V(key, 16, this.L.k);
			}
			else
			{
				this.L.k = this.w;
			}
			this.kb = true;
			this.kc = true;
		}

		protected override void DecryptBlocks()
		{
			// CFB and OFB use GU.w, as TripleKeyTransform does to encrypt; other modes use GU.C.
			if (this.kq != CipherMode.CFB && this.kq != CipherMode.OFB)
			{
				GU.C(this.kn, this.w, this.e, this.L.k);
			}
			else
			{
				GU.w(this.kn, this.w, this.e, this.L.k);
			}
		}
	}
}
