/*
 * A decrypting transform with 8-byte blocks and 8-byte feedback, keyed through AN.w, whose
 * DecryptBlocks runs AY.B on kn in every mode; like the 64-byte stream transforms it also sets ks.
 */
using System.Security.Cryptography;

namespace BlockCiphers
{
	internal partial class KeyedBlockTransform : BlockDecryptorBase
	{
		internal KeyedBlockTransform(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode) : base(iv, 8, 8, cipherMode, paddingMode, 8)
		{
			this.n = new AN();
			this.n.w(key);
			this.ks = true;
			this.kb = true;
			this.kc = true;
		}

		protected override void DecryptBlocks()
		{
			AY.B(this.kn, this.n);
		}

		internal sealed partial class KeyHolder
		{
			/// <summary>
			/// HolderKeyCipher keeps its expanded key words in E of an instance.
			/// </summary>
			internal KeyHolder()
			{
			}
		}
	}
}
