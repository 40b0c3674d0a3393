/*
 * Maps SSH cipher and MAC algorithm names to the byte sizes the transport needs: cipher block
 * size, cipher key size and MAC digest length. Cipher lookups use exact, case-sensitive
 * comparisons, and MAC lookups use ordinal prefix tests. Any name outside a chain throws a
 * CngException with code 1005 that carries the name. The methods share no state and can be called
 * in any order.
 */
using System;

namespace Certificates
{
	internal class CipherSizes
	{
		/// <summary>
		/// Block size in bytes: 16 for every AES CBC or CTR name, 12 for the two AES-GCM names, 8
		/// for 3DES, CAST128, Blowfish and the ChaCha20-Poly1305 name, and 0 for the arcfour stream
		/// ciphers. A null name throws at the first Equals call.
		/// </summary>
		public static int GetCipherBlockSize(string cipherName)
		{
			if (cipherName.Equals("aes256-cbc") ||
				cipherName.Equals("aes256-ctr") ||
				cipherName.Equals("aes192-cbc") ||
				cipherName.Equals("aes192-ctr") ||
				cipherName.Equals("aes128-cbc") ||
				cipherName.Equals("aes128-ctr"))
				return 16;
			else if (cipherName.Equals("3des-cbc") ||
				cipherName.Equals("3des-ctr"))
				return 8;
			else if (cipherName.Equals("cast128-cbc"))
				return 8;
			else if (cipherName.Equals("blowfish-cbc"))
				return 8;
			else if (cipherName.Equals("arcfour") ||
				cipherName.Equals("arcfour128") ||
				cipherName.Equals("arcfour256"))
				return 0;
			else if (
				cipherName.Equals("aes128-gcm@openssh.com") ||
				cipherName.Equals("aes256-gcm@openssh.com"))
				return 12;
			else if (cipherName.Equals("chacha20-poly1305@openssh.com"))
				return 8;
			else
			{
				string message = "Cipher algorithm \"" + cipherName +
					"\" not supported.";
				throw new CngException(1005, message);
			}
		}

		/// <summary>
		/// Returns key size required for ciphers to operate.  These are the
		/// true values for each Cipher which we support.
		/// </summary>
		/// <param name="cipherName">OpenSSL name of cipher algorithm</param>
		/// <returns>key size for algorithm</returns>
		public static int GetCipherKeySize(string cipherName)
		{
			// Key size comes from the name, not the mode, so aes256-cbc and aes256-gcm both give
			// 32. 3DES gives 24, arcfour and arcfour128 give 16, arcfour256 gives 32, and the
			// ChaCha20-Poly1305 name gives 64.
			if (cipherName.Equals("aes256-cbc") ||
				cipherName.Equals("aes256-ctr") ||
				cipherName.Equals("aes256-gcm@openssh.com"))
				return 32;
			else if (cipherName.Equals("aes192-cbc") ||
				cipherName.Equals("aes192-ctr"))
				return 24;
			else if (cipherName.Equals("aes128-cbc") ||
				cipherName.Equals("aes128-ctr") ||
				cipherName.Equals("aes128-gcm@openssh.com"))
				return 16;
			else if (cipherName.Equals("3des-cbc") ||
				cipherName.Equals("3des-ctr"))
				return 24;
			else if (cipherName.Equals("cast128-cbc"))
				return 16;
			else if (cipherName.Equals("blowfish-cbc"))
				return 16;
			else if (cipherName.Equals("arcfour") ||
				cipherName.Equals("arcfour128"))
				return 16;
			else if (cipherName.Equals("arcfour256"))
				return 32;
			else if (cipherName.Equals("chacha20-poly1305@openssh.com"))
				return 64;
			else
			{
				string message = "Cipher algorithm \"" + cipherName +
					"\" not supported.";
				throw new CngException(1005, message);
			}
		}

		/// <summary>
		/// Return size of hash algorithm in bytes.
		/// </summary>
		/// <param name="macName">OpenSSL name of mac algorithm</param>
		/// <param name="useShortDigest">whether the shortened hmac-sha1 digest is used</param>
		/// <returns>number of bytes in hash</returns>
		public static int GetMacDigestSize(string macName, bool useShortDigest)
		{
			// Names are matched by prefix, so any suffix shares the base size: hmac-sha2-256 with
			// a suffix still gives 32, and hmac-md5-96 gives 16. Only the hmac-sha1 family reads
			// useShortDigest, giving 16 instead of 20.
			if (macName.StartsWith("hmac-sha1", StringComparison.Ordinal))
			{
				if (!useShortDigest)
					return 20;
				return 16;
			}
			else if (macName.StartsWith("hmac-md5", StringComparison.Ordinal))
				return 16;
			else if (macName.StartsWith("hmac-sha2-256", StringComparison.Ordinal))
				return 32;
			else if (macName.StartsWith("hmac-sha2-512", StringComparison.Ordinal))
				return 64;
			else if (macName.StartsWith("hmac-ripemd160", StringComparison.Ordinal))
				return 20;
			else if (macName.StartsWith("umac-", StringComparison.Ordinal))
				return 16;
			else
			{
				string message = "HMAC algorithm \"" + macName +
					"\" not supported.";
				throw new CngException(1005, message);
			}
		}
	}
}
