/*
 * Encrypts 64-byte blocks by handing each Block to a StreamCipherEngine, which is initialized once
 * from the key, IV, counter, rounds and variant that StreamCipher passes in.
 */
using System.Security.Cryptography;
namespace Cryptography.Internal
{
	internal class StreamEncryptor : EncryptTransformBase
	{
		private StreamCipherEngine _engine;
		internal StreamEncryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, ulong counter, int rounds, int variant) : base(iv, 64, 64, mode, padding, 64)
		{
			_engine = new StreamCipherEngine();
			_engine.Init(key, iv, counter, rounds, variant);
			IsStreamMode = true;
			CanProcessMultipleBlocks = true;
			IsReusable = true;
		}
		protected override void EncryptBlock()
		{
			_engine.Encrypt(Block);
		}
	}
}
