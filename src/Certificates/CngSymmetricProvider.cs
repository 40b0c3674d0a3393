/*
 * Builds a symmetric algorithm and a one-direction transform from a name, key, IV, mode, padding
 * and options string, and provides static helpers that add or strip padding. Only Windows is
 * accepted. The name is matched case-insensitively to CngAesCbc, CngAesGcm or CngTripleDes.
 * Options are applied before the key, IV, mode and padding are set.
 */
using System;
using System.Security;
using System.Security.Cryptography;

namespace Certificates;

class CngSymmetricProvider : SymmetricProviderBase {
	public override void InitializeTransform(string algorithmName, byte[] key, byte[] iv, bool decrypt, CipherMode mode, PaddingMode padding, string options) {
		if( !ConfigurableProvider.IsWindows() ) {
			throw new CryptographicException( "FIPS compliant mode is only applicable on Windows." );
		}
		algorithm = null;
		var name = algorithmName.ToLower();
		if( name.Equals( "aes" ) ) {
			algorithm = new CngAesCbc();
		} else if( name.Equals( "aes-gcm" ) ) {
			algorithm = new CngAesGcm();
		} else if( name.Equals( "3des" ) || name.Equals( "tripledes" ) ) {
			algorithm = new CngTripleDes();
		} else {
			throw new CryptographicException( "Could not create symmetric algorithm: \"" + algorithmName + "\" not supported." );
		}

		long initialTweak = 0L;
		var dataUnitLength = 0;
		// Options are comma-separated name=value pairs such as BlockSize=128,FeedbackSize=8;
		// entries that do not split into exactly two parts, and unknown names, are ignored.
		if( options.Length > 0 ) {
			var pairs = ByteArrayHelper.Split( options, ",");
			foreach( var pair in pairs ) {
				var parts = ByteArrayHelper.Split( pair, "=");
				if( parts.Length == 2 ) {
					CipherParameter paramName = new CipherParameter();
					CipherParameter paramValue = new CipherParameter();
					paramName.SetValue( parts[0]);
					paramValue.SetValue( parts[1]);

					if( paramName.Matches( "AESXTSInitialTweak" ) ) {
						initialTweak = paramValue.ToInt64();
					} else if( paramName.Matches( "AESXTSDataUnitLength" ) ) {
						dataUnitLength = paramValue.ToInt32();
					} else if( paramName.Matches( "BlockSize" ) ) {
						algorithm.BlockSize = paramValue.ToInt32();
					} else if( paramName.Matches( "FeedbackSize" ) ) {
						algorithm.FeedbackSize = paramValue.ToInt32();
					}
				}
			}
		}

		((SymmetricAlgorithmBase)algorithm).SetKey( key );

		// An empty IV leaves the algorithm's current IV unchanged.
		if( iv.Length != 0 ) {
			((SymmetricAlgorithmBase)algorithm).SetIV( iv );
		}

		// A zero enum value counts as unspecified and keeps the algorithm's default mode or
		// padding.
		if( mode > 0 ) {
			algorithm.Mode = mode;
		}

		if( padding > 0 ) {
			algorithm.Padding = padding;
		}

		isDecryptor = decrypt;

		if( decrypt ) {
			transform = algorithm.CreateDecryptor();
		} else {
			transform = algorithm.CreateEncryptor();
		}

		// The tweak and data unit length reach only a CipherTransform; any other transform returns
		// here with those options unused.
		if( ! (transform is CipherTransform cipherTransform) ) {
			return;
		}

		if( initialTweak > 0L) {
			cipherTransform.SetInitialTweak( initialTweak );
		}

		if( dataUnitLength > 0) {
			cipherTransform.SetDataUnitLength( dataUnitLength );
		}

		return;
	}

	/// <summary>
	/// Writes count padding bytes at offset: ISO10126 with count 5 gives four random bytes followed
	/// by 5, PKCS7 gives five bytes of 5, and other modes write nothing.
	/// </summary>
	public static void AddPadding(byte[] buffer, int offset, int count, PaddingMode padding) {
		if( count > 0) {
			switch( padding ) {
				default:
					break;
				case PaddingMode.ISO10126:
					CryptoCompat.FillRandomBytesInternal( buffer, offset, count - 1);
					buffer[offset + count - 1] = ( byte)( count & 255);
					break;
				case PaddingMode.ANSIX923:
					for( var i = 0; i < count - 1; i++) {
						buffer[offset + i] = 0;
					}

					buffer[offset + count - 1] = ( byte)( count & 255);
					break;
				case PaddingMode.Zeros:
					for( var i = 0; i < count; i++) {
						buffer[offset + i] = 0;
					}

					break;
				case PaddingMode.PKCS7:
					for( var i = 0; i < count; i++) {
						buffer[offset + i] = ( byte)( count & 255);
					}

					break;
			}
		}

		return;
	}

	/// <summary>
	/// The last byte gives the padding length for ISO10126, ANSIX923 and PKCS7, while Zeros counts
	/// trailing zero bytes, so 41 42 00 00 yields two bytes of data.
	/// </summary>
	public static byte[] RemovePadding(byte[] buffer, int offset, int count, PaddingMode padding) {
		var paddingLength = 0;
		if( count > 0) {
			switch( padding ) {
				case PaddingMode.ISO10126:
					paddingLength = buffer[offset + count - 1];
					break;
				case PaddingMode.ANSIX923:
					paddingLength = buffer[offset + count - 1];
					break;
				case PaddingMode.Zeros:
					while( count > paddingLength) {
						if( buffer[offset + count - paddingLength - 1] != 0) {
							break;
						}

						paddingLength++;
					}

					break;
				case PaddingMode.PKCS7:
					paddingLength = buffer[offset + count - 1];
					break;
				default:
					break;
			}

			// A length larger than the data, such as a last byte of 20 in 16 bytes, raises
			// CngException 1002.
			if( paddingLength > count) {
				throw new CngException( 1002, "Invalid padding. This may be an indication that the key is incorrect.");
			}
		}

		// With count 0 the result is an empty array.
		var result = new byte[count - paddingLength];
		Array.Copy( buffer, offset, result, 0, result.Length);
		return result;
	}
}
