/*
 * Configures AES for 128 to 256 bit keys in 64 bit steps, with a 128 bit block, CBC mode and no
 * padding by default, and passes its current mode, padding and feedback size to each
 * CipherTransform it creates.
 */
using System.Security;
using System.Security.Cryptography;

namespace Certificates;

class CngAesCbc : SymmetricAlgorithmBase {
	public CngAesCbc() {
		LegalKeySizesValue = new KeySizes[1] {
			new KeySizes( 128, 256, 64)
		};
		LegalBlockSizesValue = new KeySizes[1] {
			new KeySizes( 128, 128, 0)
		};
		BlockSizeValue = 128;
		FeedbackSizeValue = 128;
		KeySizeValue = 256;
		ModeValue = CipherMode.CBC;
		PaddingValue = PaddingMode.None;
		return;
	}

	public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV) {
		return new CipherTransform( rgbKey, rgbIV, false, ModeValue, PaddingValue, FeedbackSize);
	}

	public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV) {
		return new CipherTransform( rgbKey, rgbIV, true, ModeValue, PaddingValue, FeedbackSize);
	}

	/// <summary>
	/// IV length is the block size in bytes, here 128 / 8 = 16.
	/// </summary>
	public override void GenerateIV() {
		SetIV( CryptoCompat.GenerateRandomBytes( BlockSizeValue / 8));
	}

	public override void GenerateKey() {
		SetKey( CryptoCompat.GenerateRandomBytes( KeySizeValue / 8));
	}
}
