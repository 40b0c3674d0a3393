/*
 * Switches the AES provider opened by the base class to GCM chaining and generates 12-byte random
 * IVs instead of block-sized ones.
 */
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Certificates;

class CngAesGcm : CngBlockCipher {
	public CngAesGcm() {
		var chainMode = Encoding.Unicode.GetBytes( BCryptNative.ChainModeGcm);
		BCryptNative.SetProperty( algorithmHandle, BCryptNative.ChainingModeProperty, chainMode );
		return;
	}

	public override void GenerateIV() {
		SetIV( CryptoCompat.GenerateRandomBytes( 12));
	}
}
