/*
 * Configures a 512-bit-block cipher with 128- or 256-bit keys and no padding. Each Create call
 * hands the key, IV, counter, round count and variant to a new StreamEncryptor or StreamDecryptor.
 * Later changes to Counter, rounds or variant do not reach transforms already created, because
 * these values are passed by value.
 */
using System.Security.Cryptography;
namespace Cryptography.Internal
{
	internal class StreamCipher : SymmetricCipherBase
	{
		protected ulong Counter;
		private int _rounds;
		private int _variant = 1;
		public StreamCipher()
		{
			LegalKeySizesValue = new KeySizes[]
			{
				new KeySizes(128, 256, 128)
			};
			LegalBlockSizesValue = new KeySizes[]
			{
				new KeySizes(512, 512, 0)
			};
			BlockSizeValue = 512;
			FeedbackSizeValue = 512;
			KeySizeValue = 256;
			_rounds = 20;
			PaddingValue = PaddingMode.None;
		}
		public void SetCounter(ulong counter)
		{
			Counter = counter;
		}
		public ulong GetCounter()
		{
			return Counter;
		}
		/// <summary>
		/// Only 8, 12 or 20 are accepted; any other count throws and keeps the current setting.
		/// </summary>
		public void SetRounds(int rounds)
		{
			switch (rounds)
			{
				case 8:
				case 12:
				case 20:
				{
					_rounds = rounds;
					return;
				}
			}
			throw new CryptographicException("The number of rounds must be 8, 12, or 20.");
		}
		public void SetVariant(int variant)
		{
			_variant = variant;
		}
		public int GetVariant()
		{
			return _variant;
		}
		public override byte[] IV
		{
			get
			{
				return GetIV();
			}
			set
			{
				SetIV(value);
			}
		}
		/// <summary>
		/// The IV is cloned, so later edits to the caller's array do not change it. GetIV returns
		/// the stored array itself.
		/// </summary>
		public override void SetIV(byte[] iv)
		{
			IVValue = (byte[])iv.Clone();
		}
		public override byte[] GetIV()
		{
			return IVValue;
		}
		public override void GenerateKey()
		{
			SetKey(RandomBytes.GetBytes(KeySizeValue / 8));
		}
		public override void GenerateIV()
		{
			SetIV(RandomBytes.GetBytes(FeedbackSizeValue / 8));
		}
		public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
		{
			return new StreamDecryptor(key, iv, ModeValue, PaddingValue, Counter, _rounds, _variant);
		}
		public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
		{
			return new StreamEncryptor(key, iv, ModeValue, PaddingValue, Counter, _rounds, _variant);
		}
	}
}
