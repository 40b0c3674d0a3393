/*
 * Derives and holds QUIC packet protection for one traffic secret. The AEAD key, the IV and the
 * header protection key are expanded from the secret. A cipher suite object does payload
 * encryption, while a separate encryptor produces header masks. Create picks AES-GCM or
 * ChaCha20-Poly1305 by cipher ID and falls back to AES-128-GCM sizes when no suite is given, as
 * for Initial keys. NextKeys derives the next key phase from the current secret but keeps the
 * header protection key and encryptor.
 */
using System.Security.Cryptography;

namespace Certificates;

internal class PacketProtection
{
	private ICryptoTransform _headerProtection;

	private CipherSuite _cipherSuite;

	public byte[] Secret = ConfigurableProvider.EmptyBytes;

	public byte[] Key = ConfigurableProvider.EmptyBytes;

	public byte[] Iv = ConfigurableProvider.EmptyBytes;

	public byte[] HeaderProtectionKey = ConfigurableProvider.EmptyBytes;

	/// <summary>
	/// -1 means no packet number has been recorded yet for these keys.
	/// </summary>
	public long LargestPacketNumber = -1L;

	private PacketProtection()
	{
	}

	public byte[] ComputeHeaderMask(byte[] sample)
	{
		// 4867 is the ChaCha20-Poly1305 suite ID, as used in CreateChaCha20Poly1305.
		if (ConfigurableProvider.UseFipsCompliance && _cipherSuite.GetId() == 4867)
		{
			throw new QuicException("ChaCha is not supported in FIPS compliance mode.");
		}
		if (_cipherSuite.GetId() == 4867)
		{
			// For ChaCha the sample is not encrypted directly. Its first four bytes become the
			// block counter and the following bytes the nonce. The mask is the keystream produced
			// by encrypting five zero bytes.
			long counter = StringUtil.ReadNumber(sample, 0, 4, true);
			byte[] nonce = StringUtil.Slice(sample, 4, 12);
			((WideEncryptor)_headerProtection).Reinitialize(HeaderProtectionKey, nonce, counter);
			sample = new byte[5];
		}
		// For AES this is an ECB encryption of the sample itself; for example, a 16-byte sample
		// gives a 16-byte mask.
		return _headerProtection.TransformFinalBlock(sample, 0, sample.Length);
	}

	public byte[] Decrypt(byte[] data, byte[] aad, byte[] nonce, byte[] tag)
	{
		// Nonce, associated data and tag live on the shared cipher object, so each Encrypt or
		// Decrypt depends on the SetParameters call made just before it.
		_cipherSuite.SetParameters(nonce, aad, tag);
		return _cipherSuite.Decrypt(data);
	}

	public byte[] Encrypt(byte[] data, byte[] aad, byte[] nonce)
	{
		_cipherSuite.SetParameters(nonce, aad, null);
		return _cipherSuite.Encrypt(data);
	}

	public static PacketProtection Create(byte[] secret, CipherSuite cipherSuite)
	{
		PacketProtection protection = new PacketProtection();
		// With a null suite the defaults are a 16-byte key, a 12-byte IV and AES-128-GCM (4865),
		// which is how Initial keys are built.
		int keyLength = ((cipherSuite != null) ? cipherSuite.GetKeyLength() : 16);
		int hashAlgorithm = ((cipherSuite != null) ? cipherSuite.GetHashAlgorithm() : 3);
		int ivLength = ((cipherSuite != null) ? cipherSuite.GetIvLength() : 12);
		protection.Secret = secret;
		protection.Key = ExpandLabel(hashAlgorithm, secret, "quic key", keyLength);
		protection.Iv = ExpandLabel(hashAlgorithm, secret, "quic iv", ivLength);
		protection.HeaderProtectionKey = ExpandLabel(hashAlgorithm, secret, "quic hp", keyLength);
		int cipherId = ((cipherSuite != null) ? cipherSuite.GetId() : 4865);
		switch (cipherId)
		{
		case 4865:
		case 4866:
		{
			SymmetricAlgorithm aes = CryptoCompat.CreateSymmetricAlgorithm("AES");
			aes.Mode = CipherMode.ECB;
			// The header protection key has the same length as the AEAD key, so KeySize is that
			// length in bits; for example, 16 bytes gives 128.
			aes.KeySize = keyLength * 8;
			aes.Key = protection.HeaderProtectionKey;
			protection._headerProtection = aes.CreateEncryptor();
			// Suites 4865 and 4866 share this branch, and the key length decides between
			// AES-128-GCM and AES-256-GCM.
			protection._cipherSuite = ((keyLength == 16) ? CreateAes128Gcm() : CreateAes256Gcm());
			protection._cipherSuite.Init(protection.Key, ConfigurableProvider.EmptyBytes);
			return protection;
		}
		case 4867:
		{
			SymmetricAlgorithm chacha = CryptoCompat.CreateSymmetricAlgorithm("chacha20");
			chacha.KeySize = keyLength * 8;
			chacha.Key = protection.HeaderProtectionKey;
			protection._headerProtection = chacha.CreateEncryptor();
			protection._cipherSuite = CreateChaCha20Poly1305();
			protection._cipherSuite.Init(protection.Key, ConfigurableProvider.EmptyBytes);
			return protection;
		}
		default:
			throw new QuicException(202, "Unsupported cipher: " + cipherSuite.GetName());
		}
	}

	public static PacketProtection NextKeys(PacketProtection current)
	{
		// The new secret is expanded from the current one with the "quic ku" label at the same
		// length. Create then derives a new key and IV from it.
		PacketProtection next = Create(ExpandLabel(current._cipherSuite.GetHashAlgorithm(), current.Secret, "quic ku", current.Secret.Length), current._cipherSuite);
		// Header protection does not change across key phases, so the derived header key and
		// encryptor are replaced by a copy of the old key and the old encryptor.
		next.HeaderProtectionKey = StringUtil.CopyBytes(current.HeaderProtectionKey);
		next._headerProtection = current._headerProtection;
		return next;
	}

	public static byte[] ExpandLabel(int hashAlgorithm, byte[] secret, string label, int length)
	{
		// Each label gets ChainStatus.LabelPrefix in front and an empty context.
		return CipherSuite.HkdfExpandLabel(hashAlgorithm, secret, StringUtil.GetBytes(label), ConfigurableProvider.EmptyBytes, length, ChainStatus.LabelPrefix);
	}

	public static CipherSuite CreateAes128Gcm()
	{
		CipherSuite cipherSuite = new CipherSuite("TLS_AES_128_GCM_SHA256", 4865, 0, 3, "AES-GCM", 128, 1, 0, 772);
		cipherSuite.SetUseSystemProvider(true);
		return cipherSuite;
	}

	public static CipherSuite CreateAes256Gcm()
	{
		CipherSuite cipherSuite = new CipherSuite("TLS_AES_256_GCM_SHA384", 4866, 0, 4, "AES-GCM", 256, 1, 0, 772);
		cipherSuite.SetUseSystemProvider(true);
		return cipherSuite;
	}

	public static CipherSuite CreateChaCha20Poly1305()
	{
		CipherSuite cipherSuite = new CipherSuite("TLS_CHACHA20_POLY1305_SHA256 ", 4867, 0, 3, "CHACHA20-POLY1305", 256, 1, 0, 772);
		cipherSuite.SetUseSystemProvider(false);
		return cipherSuite;
	}
}
