/*
 * A decrypting transform over 64-byte blocks whose AE state is set up from key, IV, starting
 * counter, rounds and variant, and whose DecryptBlocks hands kn to AE.x.
 */
using System.Security.Cryptography;

namespace BlockCiphers
{
	internal partial class StreamBlockEncryptor : BlockDecryptorBase
	{
		internal StreamBlockEncryptor(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, ulong counter, int rounds, int variant) : base(iv, 64, 64, cipherMode, paddingMode, 64)
		{
			this.S = new AE();
			this.S.w(key, iv, counter, rounds, variant);
			this.ks = true;
			this.kb = true;
			this.kc = true;
		}

		protected override void DecryptBlocks()
		{
			this.S.x(this.kn);
		}

		internal sealed partial class StateCarrier
		{
			/// <summary>
			/// WordKeyTransform keeps its four key words in K of an instance.
			/// </summary>
			internal StateCarrier()
			{
			}
		}
	}
}
