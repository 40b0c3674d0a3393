using System;
using System.Security.Cryptography;
using Certificates;
using Sftp;

namespace Cryptography.Internal
{
	/// <summary>
	/// Certificates.CryptoCompat (algorithm factories and property access) under the names that
	/// the cipher-suite table uses. Provider 2 and the alternate keyed hash are the FIPS provider.
	/// </summary>
	internal class CryptoFactory : CryptoCompat
	{
		public static void _hzA(SymmetricAlgorithm algorithm, CipherMode mode) { SetSymmetricMode(algorithm, mode); }

		public static void _9PB(SymmetricAlgorithm algorithm, PaddingMode padding) { SetSymmetricPadding(algorithm, padding); }

		public static void _YiA(SymmetricAlgorithm algorithm, byte[] iv) { SetSymmetricIV(algorithm, iv); }

		public static void _NPb(SymmetricAlgorithm algorithm, byte[] key) { SetSymmetricKey(algorithm, key); }

		public static byte[] _G5C(SymmetricAlgorithm algorithm) { return GetSymmetricKey(algorithm); }

		public static void _Rxb(KeyedHashAlgorithm hash, byte[] key) { SetKeyedHashKey(hash, key); }

		public static int _0(HashAlgorithm hash) { return GetHashSize(hash); }

		public static KeyedHashAlgorithm _GhB(string name, bool fips) { return CreateKeyedHashForVariant(name, fips); }

		public static KeyedHashAlgorithm _V8b(string name) { return CreateKeyedHashAlgorithm(name); }

		public static SymmetricAlgorithm _RzB(string name, int provider) { return CreateSymmetricAlgorithmWithProvider(name, provider); }

		public static SymmetricAlgorithm _97A(string name) { return CreateSymmetricAlgorithm(name); }
	}

	/// <summary>Whether the FIPS provider is used.</summary>
	internal static class PlatformInfo
	{
		public static bool IsFipsMode() { return ConfigurableProvider.UseFipsCompliance; }
	}

	internal static class MacUtils
	{
		/// <summary>The two arrays one after the other (the cipher text and its tag).</summary>
		public static byte[] Concat(byte[] first, byte[] second)
		{
			byte[] result = new byte[first.Length + second.Length];
			Buffer.BlockCopy(first, 0, result, 0, first.Length);
			Buffer.BlockCopy(second, 0, result, first.Length, second.Length);
			return result;
		}
	}

	internal static class ExtensionRegistry
	{
		public static bool IsTls13Version(short version) { return SecurityContext.IsTls13Version(version); }
	}

	internal static class SuiteRegistry
	{
		/// <summary>The group is an elliptic curve the engine supports.</summary>
		public static bool IsSupportedEcGroup(int group) { return TlsHandshakeContext.IsSupportedEcGroup(group); }
	}

	internal static class CurveRegistry
	{
		/// <summary>The TLS named-group id of a curve index.</summary>
		public static int CurveIdFromIndex(int curveIndex) { return EcdhKeyExchange.CurveIdFromIndex(curveIndex); }
	}

	/// <summary>The curve of a certificate's key.</summary>
	internal class CertificateInfo
	{
		public int CurveIndex;

		public CertificateInfo(object parameters)
		{
			CurveIndex = ((EcCurveInfo)parameters).CurveIndex;
		}
	}

	internal static class CertificateHelper
	{
		public static CertificateInfo GetEcCurveInfo(CertificateHandle2 certificate) { return new CertificateInfo(KeyFileReader.GetEcParameters(certificate)); }

		public static CertificateInfo GetEdCurveInfo(CertificateHandle2 certificate) { return new CertificateInfo(KeyFileReader.GetEdParameters(certificate)); }
	}

	internal class TlsException : CryptoException
	{
		public TlsException(Exception inner) : base(inner) {}
	}

	/// <summary>Sftp.DataBuffer under the names of the HKDF label encoder.</summary>
	internal class ByteWriter : DataBuffer
	{
		public void _MqB(int value) { WriteUInt16(value); }

		public void _diA(int value) { WriteUInt8(value); }

		public void _nwC(byte[] data) { WriteBytes(data); }

		public byte[] _WFC() { return ToArray(); }
	}

	/// <summary>
	/// The AEAD transforms of the Certificates ciphers under the calls of the cipher-suite table:
	/// each record sets its own nonce, associated data and (to decrypt) tag on the transform.
	/// </summary>
	internal static class AeadTransformExtensions
	{
		public static void BeginRecord(this BlockCipherTransform encryptor, byte[] nonce, byte[] associatedData, int tagBits) { encryptor.ProcessAad(nonce, associatedData, tagBits); }

		public static void BeginRecord(this CipherModeTransform decryptor, byte[] nonce, byte[] associatedData, byte[] tag, int tagBits) { decryptor.ResetState(nonce, associatedData, tag, tagBits); }

		public static byte[] ReadTag(this IAeadTransform transform) { return transform.GetTag(); }

		/// <summary>
		/// The nonce of each record comes through BeginRecord, never from the algorithm's IV, so
		/// there is nothing to switch on the ChaCha20-Poly1305 algorithm.
		/// </summary>
		public static void UsePerRecordNonce(this AesGcmAlgorithm algorithm, bool perRecordNonce) {}

		/// <summary>1 RSA, 2 DSA, 3 ECDSA, 4 EdDSA.</summary>
		public static int GetKeyAlgorithmId(this CertificateHandle2 certificate) { return certificate.GetKeyType(); }
	}
}
