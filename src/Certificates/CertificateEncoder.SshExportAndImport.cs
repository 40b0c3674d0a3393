/*
 * Converts KeyMaterial between its in-memory key parts and several key formats: OpenSSH one-line
 * and SSH2 public keys, SSH2 and OpenSSH private keys, PuTTY PPK, JWK, PKCS#8, and PEM or blob
 * text. Exporters build SSH-style string and blob fields in a ByteBuffer3, may encrypt the private
 * part, and then wrap the bytes in armor. Importers run the other way: they parse or unwrap,
 * decrypt when a password is given, fill RsaData, DsaData, EcdsaData or EddsaData and set KeyType.
 * Throughout the file KeyType 1 is RSA, 2 DSA, 3 ECDSA and 4 EdDSA. ExportSsh2PrivateKey and
 * ImportOpenSshEncryptedKey use one field order, so a change to either must be made in both.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Security.Cryptography;

namespace Certificates
{
	internal partial class CertificateEncoder
	{
		/// <summary>
		/// Builds the public key blob first and then renders it one of two ways. With ssh2Format
		/// the blob goes inside "SSH2 PUBLIC KEY" armor, where lineLength and comment take effect.
		/// Without it the result is the one-line "type base64 comment" form, which ignores
		/// lineLength.
		/// </summary>
		public static string ExportPublicKey(KeyMaterial key, bool ssh2Format, int lineLength, string comment)
		{
			// A null comment becomes empty, so the armor call and the Length check further down
			// always receive a string.
			if (comment == null)
			{
				comment = "";
			}

			var blob = new ByteBuffer3();
			EcPointUtil point;
			// The RSA blob holds the type name, then the exponent, then the modulus. DSA holds p,
			// q, g, y, and ECDSA holds the type name, the curve name and the point.
			if (key.KeyType == 1)
			{
				blob.WriteString(SshRsaName);
				blob.WriteBlob(key.RsaData.Exponent);
				blob.WriteBlob(key.RsaData.Modulus);
			}
			else if (key.KeyType == 2)
			{
				blob.WriteString(SshDssName);
				blob.WriteBlob(key.DsaData.P);
				blob.WriteBlob(key.DsaData.Q);
				blob.WriteBlob(key.DsaData.G);
				blob.WriteBlob(key.DsaData.Y);
			}
			else if (key.KeyType == 3)
			{
				// Only curve indexes 0, 1 and 2 are accepted. Any other index throws here before
				// the prefix branch below runs, so that branch never meets an unknown ECDSA curve.
				if (key.EcdsaData.GetAlgorithm() == 0)
				{
					blob.WriteString(EcdsaP256KeyType);
				}
				else if (key.EcdsaData.GetAlgorithm() == 1)
				{
					blob.WriteString(EcdsaP384KeyType);
				}
				else if (key.EcdsaData.GetAlgorithm() == 2)
				{
					blob.WriteString(EcdsaP521KeyType);
				}
				else
				{
					throw new CngException(288, "Unsupported key algorithm");
				}

				blob.WriteString(EcKeyData.GetCurveName(key.EcdsaData.GetAlgorithm()));
				point = new EcPointUtil();
				point.Algorithm = key.EcdsaData.GetAlgorithm();
				// X and Y are left-padded to the curve's field length so that the uncompressed
				// point (EncodePoint(false)) has a fixed width even when a coordinate has leading
				// zero bytes.
				point.X = EcPointUtil.PadLeft(key.EcdsaData.X, point.GetFieldLength());
				point.Y = EcPointUtil.PadLeft(key.EcdsaData.Y, point.GetFieldLength());
				blob.WriteBlob(point.EncodePoint(false));
			}
			else if (key.KeyType == 4)
			{
				// For EdDSA, algorithm 3 writes the Ed25519 name and 4 writes the Ed448 name. The
				// raw public key bytes follow as one blob.
				if (key.EddsaData.GetAlgorithm() == 3)
				{
					blob.WriteString(SshEd25519Name);
				}
				else if (key.EddsaData.GetAlgorithm() == 4)
				{
					blob.WriteString(SshEd448Name);
				}
				else
				{
					throw new CngException(288, "Invalid EdDSA algorithm.");
				}

				blob.WriteBlob(key.EddsaData.PublicKey);
			}
			else
			{
				throw new CngException(288, "Unsupported key algorithm");
			}

			if (ssh2Format)
			{
				// The whole blob is base64-armored together with the comment, and lines are
				// wrapped at lineLength.
				return ByteArrayHelper.GetString(ByteArrayHelper.WrapSsh2Armor(blob.ToArray(), "SSH2 PUBLIC KEY", 4, lineLength, comment));
			}
			else
			{
				// The text prefix is chosen again from KeyType and the curve. It must match the
				// type name already written inside the blob, because readers may check the two
				// against each other.
				string result = "";
				if (key.KeyType == 1)
				{
					result = "ssh-rsa ";
				}
				else if (key.KeyType == 2)
				{
					result = "ssh-dss ";
				}
				else if (key.KeyType == 3)
				{
					if (key.EcdsaData.GetAlgorithm() == 0)
					{
						result = "ecdsa-sha2-nistp256 ";
					}
					else if (key.EcdsaData.GetAlgorithm() == 1)
					{
						result = "ecdsa-sha2-nistp384 ";
					}
					else if (key.EcdsaData.GetAlgorithm() == 2)
					{
						result = "ecdsa-sha2-nistp521 ";
					}
				}
				else if (key.KeyType == 4)
				{
					if (key.EddsaData.GetAlgorithm() == 3)
					{
						result = "ssh-ed25519 ";
					}
					else if (key.EddsaData.GetAlgorithm() == 4)
					{
						result = "ssh-ed448 ";
					}
				}

				// The base64 helper output can contain CRLF line breaks. Removing them keeps the
				// key on a single line.
				result += ByteArrayHelper.BytesToAscii(ByteArrayHelper.Base64Encode(blob.ToArray())).Replace("\r\n", "");
				// An empty comment adds nothing, so the result has no trailing space. For example,
				// the comment "laptop" gives "ssh-ed25519 <base64> laptop".
				if (comment.Length > 0)
				{
					result = result + " " + comment;
				}

				return result;
			}
		}

		/// <summary>
		/// Writes an SSH2 "ENCRYPTED PRIVATE KEY" container. It holds a plain header with the
		/// magic, total length, key type name and cipher name, followed by the key body as one
		/// blob. The body is 3des-cbc encrypted when the password is non-empty. Only KeyType 1 to 3
		/// are supported.
		/// </summary>
		public static string ExportSsh2PrivateKey(KeyMaterial key, int lineLength, string comment, string password)
		{
			if (comment == null)
			{
				comment = "";
			}

			var body = new ByteBuffer3();
			// This is a placeholder for the body length, overwritten once every field is written.
			body.WriteUInt32(0);
			if (key.KeyType == 1)
			{
				// Each number is written as its bit count followed by the raw bytes. For example,
				// a 256-byte modulus is preceded by 2048. The order e, d, n, InverseQ, Q, P is the
				// order ImportOpenSshEncryptedKey reads back.
				body.WriteUInt32(8 * key.RsaData.Exponent.Length);
				body.AppendBytes(key.RsaData.Exponent);
				body.WriteUInt32(8 * key.RsaData.D.Length);
				body.AppendBytes(key.RsaData.D);
				body.WriteUInt32(8 * key.RsaData.Modulus.Length);
				body.AppendBytes(key.RsaData.Modulus);
				body.WriteUInt32(8 * key.RsaData.InverseQ.Length);
				body.AppendBytes(key.RsaData.InverseQ);
				body.WriteUInt32(8 * key.RsaData.Q.Length);
				body.AppendBytes(key.RsaData.Q);
				body.WriteUInt32(8 * key.RsaData.P.Length);
				body.AppendBytes(key.RsaData.P);
			}
			else if (key.KeyType == 2)
			{
				// DSA gets an extra zero word ahead of its fields. This is why the importer skips
				// two words before P, and why it reads P, G, Q, Y, X in this order.
				body.WriteUInt32(0);
				body.WriteUInt32(8 * key.DsaData.P.Length);
				body.AppendBytes(key.DsaData.P);
				body.WriteUInt32(8 * key.DsaData.G.Length);
				body.AppendBytes(key.DsaData.G);
				body.WriteUInt32(8 * key.DsaData.Q.Length);
				body.AppendBytes(key.DsaData.Q);
				body.WriteUInt32(8 * key.DsaData.Y.Length);
				body.AppendBytes(key.DsaData.Y);
				body.WriteUInt32(8 * key.DsaData.X.Length);
				body.AppendBytes(key.DsaData.X);
			}
			else if (key.KeyType == 3)
			{
				// ECDSA writes a word of 1, the curve name and only D. The importer recomputes the
				// public point from D.
				body.WriteUInt32(1);
				body.WriteString(EcKeyData.GetCurveName(key.EcdsaData.Algorithm));
				body.WriteUInt32(8 * key.EcdsaData.D.Length);
				body.AppendBytes(key.EcdsaData.D);
			}
			else
			{
				// EdDSA keys (KeyType 4) and any other type cannot be written in this format.
				throw new CngException(288, "Unsupported key algorithm");
			}

			// This overwrites offset 0 with the final body length, a count that includes the four
			// length bytes themselves.
			body.SetUInt32(0, body.GetLength());
			var container = new ByteBuffer3();
			string keyTypeName = "";
			// These names are stored in the container. The importer matches them by prefix
			// ("if-modn{sign{rsa", "dl-modp{sign{dsa", "ec-modp"), so changing them breaks
			// round-tripping.
			switch (key.KeyType)
			{
				case 1:
					{
						keyTypeName = "if-modn{sign{rsa-pkcs1-sha1},encrypt{rsa-pkcs1v2-oaep}}";
						break;
					}

				case 2:
					{
						keyTypeName = "dl-modp{sign{dsa-nist-sha1},dh{plain}}";
						break;
					}

				case 3:
					{
						keyTypeName = "ec-modp";
						break;
					}
			}

			// A non-empty password selects 3des-cbc and an empty one selects "none". The same name
			// goes both into the header and to the encryption call.
			string cipherName = password.Length > 0 ? "3des-cbc" : "none";
			// The importer rejects any container whose first word differs from this magic value.
			container.WriteUInt32(1064303083);
			// This is a placeholder for the container length, filled in after the key blob is
			// written.
			container.WriteUInt32(0);
			container.WriteString(keyTypeName);
			container.WriteString(cipherName);
			byte[] keyData = body.ToArray();
			if (password.Length > 0)
			{
				// Only the key body is encrypted. The magic, type name and cipher name stay
				// readable so the importer can choose how to decrypt.
				keyData = EncryptPrivateKeyCore(keyData, password, cipherName, null, true, null, 0, null);
			}

			container.WriteBlob(keyData);
			container.SetUInt32(4, container.GetLength());
			return ByteArrayHelper.GetString(ByteArrayHelper.WrapSsh2Armor(container.ToArray(), "SSH2 ENCRYPTED PRIVATE KEY", 4, lineLength, comment));
		}

		public static string ExportOpenSshPrivateKey(KeyMaterial key, string password, string comment)
		{
			// Always asks for aes256-cbc with the rounds value AesBlockSize.
			// EncodeOpenSshPrivateKeyBlob drops to no encryption when the password is null or
			// empty. The blob is then PEM-armored as "OPENSSH PRIVATE KEY".
			return ByteArrayHelper.GetString(ByteArrayHelper.WrapPemArmor(EncodeOpenSshPrivateKeyBlob(key, password, comment, "aes256-cbc", AesBlockSize), "OPENSSH PRIVATE KEY"));
		}

		/// <summary>
		/// Produces the raw openssh-key-v1 structure. It holds a magic string, the cipher and KDF
		/// names, the KDF options, a key count of 1, the public key blob, and a private section
		/// that may be encrypted. The private section carries check ints, key fields, the comment
		/// and padding. A non-positive rounds falls back to AesBlockSize.
		/// </summary>
		public static byte[] EncodeOpenSshPrivateKeyBlob(KeyMaterial key, string password, string comment, string cipherName, int rounds)
		{
			string kdfName = "bcrypt";
			if (rounds <= 0)
			{
				rounds = AesBlockSize;
			}

			// Without a password, cipher and KDF are both forced to "none", whatever cipherName
			// was passed. With a password, an empty cipherName means aes256-cbc, and any other
			// name throws 283.
			if (ByteArrayHelper.IsNullOrEmpty(password))
			{
				cipherName = "none";
				kdfName = "none";
			}
			else if (ByteArrayHelper.IsNullOrEmpty(cipherName))
			{
				cipherName = "aes256-cbc";
			}
			else if (!ByteArrayHelper.EqualsIgnoreCase(cipherName, "aes256-cbc"))
			{
				throw new CngException(283, "Cannot encode certificate: unsupported encryption algorithm " + cipherName);
			}

			// The key and IV are filled only by the bcrypt branch. With "none" they stay zeroed,
			// and they are never used because no encryption happens then.
			byte[] cipherKey = new byte[32];
			byte[] cipherIv = new byte[AesBlockSize];
			int blockSize = AesBlockSize;
			var output = new ByteBuffer3();
			// The magic is written NUL-terminated rather than length-prefixed, and the cipher and
			// KDF names follow.
			output.AppendCString(OpenSshV1Magic);
			output.WriteString(cipherName);
			output.WriteString(kdfName);
			try
			{
				if (ByteArrayHelper.EqualsIgnoreCase(kdfName, "bcrypt"))
				{
					// A fresh random salt is drawn on every call, so the same password and key
					// give different output each time.
					byte[] salt = new byte[AesBlockSize];
					CryptoCompat.FillRandomBytes(salt);
					DeriveBcryptKey(password, kdfName, salt, rounds, cipherKey, cipherIv);
					var kdfOptions = new ByteBuffer3();
					// The KDF options are a single blob that contains the salt blob followed by
					// the rounds word.
					kdfOptions.WriteBlob(salt);
					kdfOptions.WriteUInt32(rounds);
					output.WriteBlob(kdfOptions.ToArray());
				}
				else if (ByteArrayHelper.EqualsIgnoreCase(kdfName, "none"))
				{
					// With no KDF the options field is still present, as an empty string.
					output.WriteString("");
				}

				output.WriteUInt32(1);
				// The same random value is written twice at the start of the private section.
				// After decryption a reader compares the two copies to detect a wrong password.
				// GetInt32(int.MaxValue) returns a value from 0 to int.MaxValue − 1.
				int checkInt = RandomNumberGenerator.GetInt32(int.MaxValue);
				var publicBlob = new ByteBuffer3();
				var privateBlob = new ByteBuffer3();
				privateBlob.WriteUInt32(checkInt);
				privateBlob.WriteUInt32(checkInt);
				if (key.IsRsa())
				{
					// The public blob carries e then n. The private section repeats the type name
					// and then holds n, e, d, InverseQ, P, Q, an order that differs from the
					// public blob.
					RSAParameters rsa = key.ExportRsaPrivateParameters();
					publicBlob.WriteString(SshRsaName);
					publicBlob.WriteBlob(rsa.Exponent);
					publicBlob.WriteBlob(rsa.Modulus);
					output.WriteBlob(publicBlob.ToArray());
					privateBlob.WriteString(SshRsaName);
					privateBlob.WriteBlob(rsa.Modulus);
					privateBlob.WriteBlob(rsa.Exponent);
					privateBlob.WriteBlob(rsa.D);
					privateBlob.WriteBlob(rsa.InverseQ);
					privateBlob.WriteBlob(rsa.P);
					privateBlob.WriteBlob(rsa.Q);
				}
				else if (key.IsDsa())
				{
					publicBlob.WriteString(SshDssName);
					DSAParameters dsa = key.ExportDsaPrivateParameters();
					publicBlob.WriteBlob(dsa.P);
					publicBlob.WriteBlob(dsa.Q);
					publicBlob.WriteBlob(dsa.G);
					publicBlob.WriteBlob(dsa.Y);
					output.WriteBlob(publicBlob.ToArray());
					privateBlob.WriteString(SshDssName);
					privateBlob.WriteBlob(dsa.P);
					privateBlob.WriteBlob(dsa.Q);
					privateBlob.WriteBlob(dsa.G);
					privateBlob.WriteBlob(dsa.Y);
					privateBlob.WriteBlob(dsa.X);
				}
				else if (key.IsEcdsa())
				{
					// Both blobs start with the same ECDSA type name, followed by the short curve
					// name and the same uncompressed point. The private section adds D. Curve
					// indexes other than 0 to 2 throw 283.
					EcPointUtil ecdsa = key.ExportEcdsaPrivateParameters();
					int curve = ecdsa.Algorithm;
					string curveName;
					if (curve == 0)
					{
						publicBlob.WriteString(EcdsaP256KeyType);
						privateBlob.WriteString(EcdsaP256KeyType);
						curveName = "nistp256";
					}
					else if (curve == 1)
					{
						publicBlob.WriteString(EcdsaP384KeyType);
						privateBlob.WriteString(EcdsaP384KeyType);
						curveName = "nistp384";
					}
					else if (curve == 2)
					{
						publicBlob.WriteString(EcdsaP521KeyType);
						privateBlob.WriteString(EcdsaP521KeyType);
						curveName = "nistp521";
					}
					else
					{
						throw new CngException(283, "Unsupported algorithm.");
					}

					byte[] encodedPoint = ecdsa.EncodePoint(false);
					publicBlob.WriteString(curveName);
					publicBlob.WriteBlob(encodedPoint);
					output.WriteBlob(publicBlob.ToArray());
					privateBlob.WriteString(curveName);
					privateBlob.WriteBlob(encodedPoint);
					privateBlob.WriteBlob(ecdsa.D);
				}
				else if (key.IsEddsa())
				{
					EcPointUtil eddsa = key.ExportEddsaPrivateParameters();
					byte[] publicKey = eddsa.PublicKey;
					// Any algorithm other than 3 is labelled Ed448 here.
					string algorithmName = eddsa.Algorithm == 3 ? SshEd25519Name : SshEd448Name;
					publicBlob.WriteString(algorithmName);
					publicBlob.WriteBlob(publicKey);
					output.WriteBlob(publicBlob.ToArray());
					byte[] privateKey = eddsa.PrivateKey;
					// The EdDSA private part is the name, the public key, and one blob holding the
					// private bytes followed by the public bytes. It is built in its own buffer
					// and appended raw after the check ints.
					var eddsaBlob = new ByteBuffer3();
					eddsaBlob.WriteString(algorithmName);
					eddsaBlob.WriteBlob(publicKey);
					var combined = new byte[privateKey.Length + publicKey.Length];
					FileSystem.StreamUtil.CopyArray(privateKey, 0, combined, 0, privateKey.Length);
					FileSystem.StreamUtil.CopyArray(publicKey, 0, combined, privateKey.Length, publicKey.Length);
					eddsaBlob.WriteBlob(combined);
					privateBlob.AppendBytes(eddsaBlob.ToArray());
				}
				else
				{
					throw new CngException("Unsupported key algorithm.");
				}

				// The comment sits inside the private section, so it is encrypted along with the
				// key.
				privateBlob.WriteString(comment);
				// The padding bytes are 1, 2, 3… up to the next block boundary. A section already
				// on a boundary gets a whole extra block. For example, with a block size of 16, a
				// 70-byte section gets 10 bytes (70 % 16 = 6, 16 − 6 = 10).
				int paddingLength = blockSize - (privateBlob.GetLength() % blockSize);
				var padding = new byte[paddingLength];
				for (int i = 0; i < paddingLength; i++)
				{
					padding[i] = (byte)(i + 1);
				}

				privateBlob.AppendBytes(padding);
				byte[] privateData = privateBlob.ToArray();
				// The AES-CBC transform uses PaddingMode.None because the padding above already
				// makes the data a multiple of the block size. Errors from the transform are
				// rethrown as 283.
				if (ByteArrayHelper.EqualsIgnoreCase(cipherName, "aes256-cbc"))
				{
					SymmetricAlgorithm aes = CryptoCompat.CreateSymmetricAlgorithm("aes");
					CryptoCompat.SetSymmetricMode(aes, CipherMode.CBC);
					CryptoCompat.SetSymmetricPadding(aes, PaddingMode.None);
					ICryptoTransform encryptor = aes.CreateEncryptor(cipherKey, cipherIv);
					try
					{
						privateData = encryptor.TransformFinalBlock(privateData, 0, privateData.Length);
					}
					catch (Exception ex)
					{
						throw new CngException(283, CngException.GetMessage(ex));
					}
				}

				output.WriteBlob(privateData);
			}
			catch (CryptographicException ex)
			{
				throw new CngException(271, "Failed to encode OpenSSH private key: " + CngException.GetMessage(ex));
			}

			return output.ToArray();
		}

		/// <summary>
		/// Derives the cipher key and IV from the password in the bcrypt style. The password's
		/// SHA-512 is computed once, each 32-byte block comes from bcrypt-hashing it against
		/// SHA-512 of salt‖counter, extra rounds are XORed in, and the blocks are interleaved into
		/// a 48-byte buffer. Any kdfName other than bcrypt leaves key and iv untouched.
		/// </summary>
		public static void DeriveBcryptKey(string password, string kdfName, byte[] salt, int rounds, byte[] key, byte[] iv)
		{
			if (ByteArrayHelper.EqualsIgnoreCase(kdfName, "bcrypt"))
			{
				// FIPS compliance mode rejects this derivation outright, before any work is done.
				if (ConfigurableProvider.UseFipsCompliance)
				{
					throw new CngException(4001, "OpenSSH formatted keys are not supported in FIPS compliance mode.");
				}

				// The 48 bytes are split as key.Length bytes from offset 0 and iv.Length bytes
				// from offset 32. key may therefore be at most 48 bytes and iv at most 16.
				byte[] derived = new byte[48];
				byte[] output = new byte[32];
				byte[] temp = new byte[32];
				int remaining = 48;
				// With 48 bytes and 32-byte blocks, stride = (48+31)/32 = 2 and amount =
				// (48+2−1)/2 = 24. So two blocks are computed and each contributes 24 bytes.
				int stride = (remaining + 32 - 1) / 32;
				int amount = (remaining + stride - 1) / stride;
				int totalLength = remaining;
				HashAlgorithm sha = CryptoCompat.CreateHashAlgorithm("sha512");
				sha.Initialize();
				byte[] passwordBytes = ByteArrayHelper.GetUtf8Bytes(password);
				sha.TransformFinalBlock(passwordBytes, 0, passwordBytes.Length);
				byte[] passwordHash = CryptoCompat.GetHashValue(sha);
				byte[] countSalt = new byte[salt.Length + 4];
				PlatformUtil.CopyBytes(salt, 0, countSalt, 0, salt.Length);
				int counter = 1;
				while (remaining > 0)
				{
					// The four bytes after the salt are rewritten from the counter on each pass.
					// Each block therefore hashes a different salt.
					countSalt[salt.Length] = (byte)((counter & 0xFF000000L) >> CurveBrainpoolP512T1);
					countSalt[salt.Length + 1] = (byte)((counter & 0xFF0000) >> AesBlockSize);
					countSalt[salt.Length + 2] = (byte)((counter & 0xFF00) >> 8);
					countSalt[salt.Length + 3] = (byte)(counter & ByteMask);
					sha.Initialize();
					sha.TransformFinalBlock(countSalt, 0, countSalt.Length);
					byte[] saltHash = CryptoCompat.GetHashValue(sha);
					BlowfishAlgorithm.BcryptHash(passwordHash, saltHash, output);
					Array.Copy(output, 0, temp, 0, temp.Length);
					// The first bcrypt output is already in output. Each of the rounds−1 further
					// iterations hashes the previous temp, bcrypt-hashes it again and XORs it into
					// output. With rounds = 1 only the first hash counts.
					for (int round = 1; round < rounds; round++)
					{
						sha.Initialize();
						sha.TransformFinalBlock(temp, 0, temp.Length);
						saltHash = CryptoCompat.GetHashValue(sha);
						BlowfishAlgorithm.BcryptHash(passwordHash, saltHash, temp);
						for (int j = 0; j < 32; j++)
						{
							output[j] ^= temp[j];
						}
					}

					// Output bytes are spread with the stride. Block 1 (counter 1) fills positions
					// 0, 2, …, 46 and block 2 fills 1, 3, …, 47, while remaining goes 48 → 24 → 0.
					int written = amount;
					amount = amount > remaining ? remaining : amount;
					for (int i = 0; i < amount; i++)
					{
						int dest = (i * stride) + (counter - 1);
						// If a position would fall past the buffer, written is cut to the count
						// actually stored, so remaining still drops correctly and the loop ends.
						if (dest >= totalLength)
						{
							written = i;
							break;
						}
						else
						{
							derived[dest] = output[i];
						}
					}

					remaining -= written;
					counter += 1;
				}

				Array.Copy(derived, 0, key, 0, key.Length);
				Array.Copy(derived, 32, iv, 0, iv.Length);
			}
		}

		/// <summary>
		/// The format string must be exactly "PKCS8" or "PKCS1", compared case-sensitively. PKCS1
		/// covers only RSA and DSA keys.
		/// </summary>
		public static string ExportKeyInFormat(KeyMaterial key, string format)
		{
			if (format.Equals("PKCS8"))
			{
				return ExportPkcs8Default(key);
			}
			else if (format.Equals("PKCS1"))
			{
				switch (key.KeyType)
				{
					case 1:
						{
							return RsaToPem(key.RsaData);
						}

					case 2:
						{
							return DsaToPem(key.DsaData);
						}

					default:
						{
							throw new CngException("Cannot export to PKCS1.");
						}
				}
			}

			throw new CngException("Unknown format.");
		}

		/// <summary>
		/// Copies the parts of a parsed AsymmetricKeyData into key according to the data's
		/// algorithm id. Only non-null parts are copied, so public-only data leaves the private
		/// fields empty.
		/// </summary>
		public static void ImportKeyBlob(KeyMaterial key, AsymmetricKeyData data)
		{
			// Reset runs first so that values from a previous key cannot mix with the new one.
			key.Reset();
			if (data.GetAlgorithmId() == 1)
			{
				var rsa = (RsaKeyData)data;
				key.KeyType = 1;
				if (rsa.PublicExponent != null)
				{
					key.RsaData.Exponent = rsa.PublicExponent.ToByteArray();
				}

				if (rsa.Modulus != null)
				{
					key.RsaData.Modulus = rsa.Modulus.ToByteArray();
				}

				if (rsa.Prime1 != null)
				{
					key.RsaData.P = rsa.Prime1.ToByteArray();
				}

				if (rsa.Prime2 != null)
				{
					key.RsaData.Q = rsa.Prime2.ToByteArray();
				}

				if (rsa.Exponent1 != null)
				{
					key.RsaData.DP = rsa.Exponent1.ToByteArray();
				}

				if (rsa.Exponent2 != null)
				{
					key.RsaData.DQ = rsa.Exponent2.ToByteArray();
				}

				if (rsa.Coefficient != null)
				{
					key.RsaData.InverseQ = rsa.Coefficient.ToByteArray();
				}

				if (rsa.PrivateExponent != null)
				{
					key.RsaData.D = rsa.PrivateExponent.ToByteArray();
				}
			}
			else if (data.GetAlgorithmId() == 2)
			{
				var dsa = (DsaKeyData)data;
				key.KeyType = 2;
				if (dsa.PrimeP != null)
				{
					key.DsaData.P = dsa.PrimeP.ToByteArray();
				}

				if (dsa.PrimeQ != null)
				{
					key.DsaData.Q = dsa.PrimeQ.ToByteArray();
				}

				if (dsa.Generator != null)
				{
					key.DsaData.G = dsa.Generator.ToByteArray();
				}

				if (dsa.PublicValue != null)
				{
					key.DsaData.Y = dsa.PublicValue.ToByteArray();
				}

				if (dsa.PrivateValue != null)
				{
					key.DsaData.X = dsa.PrivateValue.ToByteArray();
				}
			}
			else if (data.GetAlgorithmId() == 3)
			{
				var ec = (EcKeyData)data;
				key.KeyType = ec.GetAlgorithmId();
				// The curve is assigned before the PadLeft calls below, which size each value by
				// key.EcdsaData.GetFieldLength().
				key.EcdsaData.Algorithm = ec.CurveId;
				if (ec.PublicX != null)
				{
					key.EcdsaData.X = EcPointUtil.PadLeft(ec.PublicX.ToByteArray(), key.EcdsaData.GetFieldLength());
				}

				if (ec.PublicY != null)
				{
					key.EcdsaData.Y = EcPointUtil.PadLeft(ec.PublicY.ToByteArray(), key.EcdsaData.GetFieldLength());
				}

				if (ec.PrivateKeyValue != null)
				{
					key.EcdsaData.D = EcPointUtil.PadLeft(ec.PrivateKeyValue.ToByteArray(), key.EcdsaData.GetFieldLength());
				}
			}
			else if (data.GetAlgorithmId() == 4)
			{
				var eddsa = (EdDsaKeyData)data;
				key.KeyType = eddsa.GetAlgorithmId();
				key.EddsaData.Algorithm = eddsa.Algorithm;
				if (eddsa.GetPublicKey() != null)
				{
					key.EddsaData.PublicKey = eddsa.PublicKeyBytes;
				}

				if (eddsa.GetPrivateKey() != null)
				{
					key.EddsaData.PrivateKey = eddsa.PrivateKeyBytes;
				}
			}
		}

		/// <summary>
		/// Reads a PuTTY .ppk text into key. The headers and the Public and Private sections are
		/// parsed, the private section is decrypted, and then the fields are read by algorithm
		/// name. RSA and DSA take the public numbers from Public and the secret ones from Private.
		/// </summary>
		public static void ImportPuttyKey(KeyMaterial key, string text, string password)
		{
			var headers = new Hashtable();
			var sections = new Hashtable();
			// Text that the PPK parser does not recognise fails with 271 before any decryption is
			// attempted.
			if (!ParsePuttyKey(text, headers, sections))
			{
				throw new CngException(271, "Cannot open certificate store: PPK encoding method is unknown.");
			}

			string encryption = (string)PlatformUtil.SyncedGet(headers, "Encryption");
			string publicText = (string)PlatformUtil.SyncedGet(sections, "Public");
			string privateText = (string)PlatformUtil.SyncedGet(sections, "Private");
			byte[] derivedKey = null;
			// Only a version-3 file using aes256-cbc gets an Argon2-derived key. For other files
			// derivedKey stays null, and DecryptOpenSshKey receives the password and encryption
			// name instead.
			if (headers.ContainsKey("PuTTY-User-Key-File-3") && ByteArrayHelper.EqualsIgnoreCase(encryption, "aes256-cbc"))
			{
				if (ConfigurableProvider.UseFipsCompliance)
				{
					throw new CngException(4001, FipsErrorMessage);
				}

				try
				{
					var hasher = new Argon2Hasher();
					hasher.SetVariantByName((string)PlatformUtil.SyncedGet(headers, "Key-Derivation"));
					hasher.SetMemoryCost(int.Parse((string)PlatformUtil.SyncedGet(headers, "Argon2-Memory")));
					hasher.SetPasses(int.Parse((string)PlatformUtil.SyncedGet(headers, "Argon2-Passes")));
					hasher.SetParallelism(int.Parse((string)PlatformUtil.SyncedGet(headers, "Argon2-Parallelism")));
					hasher.SetSalt(ByteArrayHelper.HexToBytes((string)PlatformUtil.SyncedGet(headers, "Argon2-Salt")));
					byte[] passwordBytes = ByteArrayHelper.GetUtf8Bytes(password);
					derivedKey = hasher.DeriveKey(passwordBytes, 0, passwordBytes.Length);
				}
				catch (Exception)
				{
					throw new CngException(280, DecodeErrorMessage);
				}
			}

			// The private section goes through decryption. The public section is only decoded,
			// since PPK never encrypts it.
			var privateBuffer = new ByteBuffer3(DecryptOpenSshKey(EnsureLeadingByte(ByteArrayHelper.GetUtf8Bytes(privateText)), derivedKey, password, encryption));
			var publicBuffer = new ByteBuffer3(EnsureLeadingByte(ByteArrayHelper.GetUtf8Bytes(publicText)));
			string algorithm = "";
			try
			{
				// The first string of the public section names the algorithm. If it cannot be
				// read, the error is 271 with the original exception kept as inner.
				algorithm = publicBuffer.ReadStringDefault();
			}
			catch (CngException ex)
			{
				string message = "Cannot open certificate store: Unknown key structure. Please verify that the PEM data is correctly encoded.";
				throw new CngException(ex, 271, message);
			}

			if (ByteArrayHelper.EqualsIgnoreCase(algorithm, SshRsaName))
			{
				key.KeyType = 1;
				try
				{
					// Private blobs are read in the order d, p, q, InverseQ. A short or garbled
					// buffer, for example after a wrong password, surfaces as 280.
					key.RsaData.Exponent = publicBuffer.ReadBlob();
					key.RsaData.Modulus = publicBuffer.ReadBlob();
					key.RsaData.D = privateBuffer.ReadBlob();
					key.RsaData.P = privateBuffer.ReadBlob();
					key.RsaData.Q = privateBuffer.ReadBlob();
					key.RsaData.InverseQ = privateBuffer.ReadBlob();
				}
				catch (Exception)
				{
					throw new CngException(280, DecodeErrorMessage);
				}
			}
			else if (ByteArrayHelper.EqualsIgnoreCase(algorithm, SshDssName))
			{
				key.KeyType = 2;
				try
				{
					key.DsaData.P = publicBuffer.ReadBlob();
					key.DsaData.Q = publicBuffer.ReadBlob();
					key.DsaData.G = publicBuffer.ReadBlob();
					key.DsaData.Y = publicBuffer.ReadBlob();
					key.DsaData.X = privateBuffer.ReadBlob();
				}
				catch (Exception)
				{
					throw new CngException(280, DecodeErrorMessage);
				}
			}
			else if (ByteArrayHelper.EqualsIgnoreCase(algorithm, SshEd25519Name) || ByteArrayHelper.EqualsIgnoreCase(algorithm, SshEd448Name))
			{
				key.KeyType = 4;
				byte[] privateKey, publicKey;
				try
				{
					// EdDSA takes the private key from the first private blob and the public key
					// from the blob after the name. The algorithm is chosen below from the name:
					// Ed25519 gives 3, otherwise 4.
					privateKey = privateBuffer.ReadBlob();
					publicKey = publicBuffer.ReadBlob();
				}
				catch (Exception)
				{
					throw new CngException(280, DecodeErrorMessage);
				}

				key.EddsaData.Algorithm = ByteArrayHelper.EqualsIgnoreCase(algorithm, SshEd25519Name) ? 3 : 4;
				key.EddsaData.PublicKey = publicKey;
				key.EddsaData.PrivateKey = privateKey;
			}
			else if (ByteArrayHelper.EqualsIgnoreCase(algorithm, EcdsaP256KeyType) || ByteArrayHelper.EqualsIgnoreCase(algorithm, EcdsaP384KeyType) || ByteArrayHelper.EqualsIgnoreCase(algorithm, EcdsaP521KeyType))
			{
				key.KeyType = 3;
				try
				{
					// ECDSA reads the curve name, then the encoded point from the public section,
					// then D from the private section.
					key.EcdsaData.Algorithm = EcKeyData.GetCurveIdByName(publicBuffer.ReadStringDefault());
					key.EcdsaData.DecodePoint(publicBuffer.ReadBlob());
					key.EcdsaData.D = privateBuffer.ReadBlob();
				}
				catch (Exception)
				{
					throw new CngException(280, DecodeErrorMessage);
				}
			}
			else
			{
				throw new CngException(271, "Cannot open certificate store: Unrecognized SSH public key algorithm.");
			}
		}

		/// <summary>
		/// Fills key from a JWK JSON object. "kty" is read first to set KeyType, then every
		/// top-level member is applied by name for that type and also saved raw into
		/// key.Properties. The required members are checked only after the loop.
		/// </summary>
		public static void ImportJwkKey(KeyMaterial key, string json)
		{
			var reader = new JsonReader(null, new object());
			reader.SetPathMode(1);
			reader.SetRelaxedParsing(true);
			reader.SetCaseSensitive(true);
			reader.LoadText(json);
			// "kty" is resolved before the loop because the member handling depends on KeyType,
			// whatever order the members appear in. A missing or unknown kty throws 271.
			if (reader.TrySelect("/json/kty"))
			{
				string keyType;
				keyType = reader.GetValue();
				if (keyType.Equals("RSA"))
				{
					key.KeyType = 1;
				}
				else if (keyType.Equals("EC"))
				{
					key.KeyType = 3;
				}
				else if (keyType.Equals("OKP"))
				{
					key.KeyType = 4;
				}
				else
				{
					throw new CngException(271, "Unsupported 'kty'.");
				}
			}
			else
			{
				throw new CngException(271, "No 'kty' found.");
			}

			reader.Select("/json/");
			// Each child of the root is selected by name and its text value read. The same value
			// string is both decoded into key fields and stored as a property.
			FileSystem.ObjectList children = reader.GetChildren();
			for (int i = 0; i < children.Count; i++)
			{
				var node = (JsonNode)children[i];
				string name = node.GetName();
				reader.Select("/json/" + name);
				string value = reader.GetValue();
				if (key.KeyType == 3)
				{
					// The EC curve names map to curve ids. P-256, P-384 and P-521 become 0, 1 and
					// 2, the other curves use named constants, and unknown names throw 271.
					if ("crv".Equals(name))
					{
						if ("P-256".Equals(value))
						{
							key.EcdsaData.Algorithm = 0;
						}
						else if ("P-384".Equals(value))
						{
							key.EcdsaData.Algorithm = 1;
						}
						else if ("P-521".Equals(value))
						{
							key.EcdsaData.Algorithm = 2;
						}
						else if ("secp256k1".Equals(value))
						{
							key.EcdsaData.Algorithm = Secp256k1CurveId;
						}
						else if ("BP-256".Equals(value))
						{
							key.EcdsaData.Algorithm = Brainpool256CurveId;
						}
						else if ("BP-384".Equals(value))
						{
							key.EcdsaData.Algorithm = AesBlockSize;
						}
						else if ("BP-512".Equals(value))
						{
							key.EcdsaData.Algorithm = Brainpool512CurveId;
						}
						else
						{
							throw new CngException(271, "Unsupported 'crv' value.");
						}
					}
					else if ("x".Equals(name))
					{
						key.EcdsaData.X = ByteArrayHelper.Base64UrlDecode(value);
					}
					else if ("y".Equals(name))
					{
						key.EcdsaData.Y = ByteArrayHelper.Base64UrlDecode(value);
					}
					else if ("d".Equals(name))
					{
						key.EcdsaData.D = ByteArrayHelper.Base64UrlDecode(value);
					}
				}

				if (key.KeyType == 1)
				{
					// For RSA every member's value is base64url-decoded before its name is
					// checked, including members that are later ignored.
					var bytes = (byte[])ByteArrayHelper.Base64UrlDecode(value);
					if ("n".Equals(name))
					{
						key.RsaData.Modulus = bytes;
					}
					else if ("e".Equals(name))
					{
						key.RsaData.Exponent = bytes;
					}
					else if ("d".Equals(name))
					{
						key.RsaData.D = bytes;
					}
					else if ("p".Equals(name))
					{
						key.RsaData.P = bytes;
					}
					else if ("q".Equals(name))
					{
						key.RsaData.Q = bytes;
					}
					else if ("dp".Equals(name))
					{
						key.RsaData.DP = bytes;
					}
					else if ("dq".Equals(name))
					{
						key.RsaData.DQ = bytes;
					}
					else if ("qi".Equals(name))
					{
						key.RsaData.InverseQ = bytes;
					}
				}

				if (key.KeyType == 4)
				{
					if ("crv".Equals(name))
					{
						if ("Ed25519".Equals(value))
						{
							key.EddsaData.Algorithm = 3;
						}
						else if ("Ed448".Equals(value))
						{
							key.EddsaData.Algorithm = 4;
						}
						else if ("X25519".Equals(value))
						{
							// X25519 and X448 are accepted as 5 and 6 while KeyType stays 4.
							key.EddsaData.Algorithm = 5;
						}
						else if ("X448".Equals(value))
						{
							key.EddsaData.Algorithm = 6;
						}
						else
						{
							throw new CngException(271, "Unsupported 'crv' value.");
						}
					}
					else if ("x".Equals(name))
					{
						key.EddsaData.PublicKey = ByteArrayHelper.Base64UrlDecode(value);
					}
					else if ("d".Equals(name))
					{
						key.EddsaData.PrivateKey = ByteArrayHelper.Base64UrlDecode(value);
					}
				}

				// The property key combines the reader's document id and the member name, so each
				// member of each loaded document, kty and crv included, is kept as text.
				PlatformUtil.SyncedSet(key.Properties, "JWK_" + reader.GetDocumentId() + "_" + name, value);
			}

			// RSA needs n and e, and EC needs x and y. OKP keys are not checked for x here.
			if (key.KeyType == 1)
			{
				if (key.RsaData.Modulus is null || key.RsaData.Exponent is null)
				{
					throw new CngException(271, "RSA's 'n' and/or 'e' header is missing.");
				}
			}

			if (key.KeyType == 3)
			{
				if (key.EcdsaData.X is null || key.EcdsaData.Y is null)
				{
					throw new CngException(271, "ECDSA's 'x' and/or 'y' header is missing.");
				}
			}
		}

		/// <summary>
		/// Text containing "PRIVATE KEY" (an ordinal, case-sensitive match) goes to the PEM parser,
		/// and anything else to the blob-text parser. Both results are then loaded through
		/// ImportKeyBlob.
		/// </summary>
		public static void ImportKeyText(KeyMaterial key, string text)
		{
			AsymmetricKeyData data = null;
			if (text.Contains("PRIVATE KEY"))
			{
				data = ImportPemKeyText(text);
			}
			else
			{
				data = ImportKeyBlobText(text);
			}

			ImportKeyBlob(key, data);
		}

		/// <summary>
		/// Loads a PKCS#8 private key. When encrypted is set, the outer structure is unwrapped, the
		/// PBES2 or PBES1 parameters are read from the algorithm identifier, and the inner bytes
		/// are decrypted. The key type is then taken from the private key OID and the key is
		/// loaded.
		/// </summary>
		public static void ImportPkcs8Key(KeyMaterial key, byte[] data, bool decode, bool encrypted, string password)
		{
			AsnBuffer asn = null;
			try
			{
				if (decode)
				{
					data = EnsureLeadingByte(data);
				}

				if (encrypted)
				{
					// The first element of the outer sequence holds the algorithm identifier, and
					// its second member is the encrypted bytes.
					asn = new AsnBuffer(data);
					data = asn.ReadSubBufferAfter(0).ReadBytesAt(1);
					string pbesOid = asn.ReadSubBufferAfter(0).ReadSubBufferAfter(0).ReadObjectIdString();
					AsnBuffer kdfParams = null;
					string cipher = "";
					byte[] cipherIv = null;
					byte[] salt = null;
					int iterations = 0;
					string prf = "";
					// This is the PBES2 branch. It reads the KDF OID and salt, the iteration
					// count, an optional PRF, and the cipher OID with its IV.
					if (pbesOid.Equals("1.2.840.113549.1.5.13"))
					{
						string kdfOid = asn.ReadSubBufferAfter(0).ReadSubBufferAfter(0).ReadSubBufferAfter(1).ReadSubBufferAfter(0).ReadObjectIdString();
						kdfParams = asn.ReadSubBufferAfter(0).ReadSubBufferAfter(0).ReadSubBufferAfter(1).ReadSubBufferAfter(0).ReadSubBufferAfter(1);
						salt = kdfParams.ReadBytes();
						iterations = kdfParams.ReadInteger();
						prf = "hmacsha1";
						// The PRF element is optional. If it is missing or unreadable the
						// exception is swallowed and HMAC-SHA1 is kept, and only the HMAC-SHA256
						// OID changes it.
						try
						{
							if (kdfParams.ReadSubBufferAfter(2).ReadObjectIdString().Equals("1.2.840.113549.2.9"))
							{
								prf = "hmacsha256";
							}
						}
						catch (Exception)
						{
						}

						AsnBuffer cipherParams = asn.ReadSubBufferAfter(0).ReadSubBufferAfter(0).ReadSubBufferAfter(1).ReadSubBufferAfter(1);
						cipher = cipherParams.ReadObjectIdString();
						cipherIv = cipherParams.ReadBytes();
						// Only PBKDF2 under PBES2 is accepted. The cipher OID must be one of the
						// three mapped here, or the call throws 271.
						if (!kdfOid.Equals("1.2.840.113549.1.5.12") || !pbesOid.Equals("1.2.840.113549.1.5.13"))
						{
							throw new CngException(271, "Failed to decode PKCS8 private key: Unsupported PBKDF or PBES2 algorithm.");
						}

						if (cipher.Equals("1.2.840.113549.3.7"))
						{
							cipher = "DES-EDE3-CBC";
						}
						else if (cipher.Equals("2.16.840.1.101.3.4.1.2"))
						{
							cipher = "AES-128-CBC";
						}
						else if (cipher.Equals("2.16.840.1.101.3.4.1.42"))
						{
							cipher = "AES-256-CBC";
						}
						else
						{
							throw new CngException(271, "Failed to decode PKCS8 private key: Unsupported encryption algorithm. (OID: " + cipher + ")");
						}
					}
					else
					{
						// This is the PBES1 branch. Its parameters are just a salt and an
						// iteration count, and the scheme OID alone decides the cipher and hash
						// pair, for example 1.5.3 maps to DES-CBC with MD5.
						kdfParams = asn.ReadSubBufferAfter(0).ReadSubBufferAfter(0).ReadSubBufferAfter(1);
						salt = kdfParams.ReadBytes();
						iterations = kdfParams.ReadInteger();
						if (pbesOid.Equals("1.2.840.113549.1.5.1"))
						{
							cipher = "DES-CBC";
							prf = "MD2";
						}
						else if (pbesOid.Equals("1.2.840.113549.1.5.4"))
						{
							cipher = "RC2-CBC";
							prf = "MD2";
						}
						else if (pbesOid.Equals("1.2.840.113549.1.5.3"))
						{
							cipher = "DES-CBC";
							prf = "MD5";
						}
						else if (pbesOid.Equals("1.2.840.113549.1.5.6"))
						{
							cipher = "RC2-CBC";
							prf = "MD5";
						}
						else if (pbesOid.Equals("1.2.840.113549.1.5.10"))
						{
							cipher = "DES-CBC";
							prf = "SHA1";
						}
						else if (pbesOid.Equals("1.2.840.113549.1.5.11"))
						{
							cipher = "RC2-CBC";
							prf = "SHA1";
						}
						else
						{
							throw new CngException(271, "Failed to decode PKCS8 private key: Unsupported pbesType oid: " + pbesOid + ".");
						}
					}

					// For PBES1 cipherIv stays null and is passed as such.
					data = DecryptPrivateKeyCore(data, password, cipher, salt, false, prf, iterations, cipherIv);
				}

				// The plain PrivateKeyInfo's algorithm OID picks the key type, and LoadKeyBlob
				// fills key from the same bytes.
				int keyType = OidToKeyType(ReadPrivateKeyOid(data));
				LoadKeyBlob(key, keyType, data);
			}
			catch (Exception ex)
			{
				// Every exception, including the CngExceptions thrown above, is rethrown as 271
				// with this prefix.
				throw new CngException(271, "Failed to decode PKCS8 private key: " + CngException.GetMessage(ex));
			}
		}

		/// <summary>
		/// Reads the SSH2 private key container that ExportSsh2PrivateKey writes. The magic is
		/// checked, the blob is decrypted with the named cipher, and the numbers are read in the
		/// order they were written.
		/// </summary>
		public static void ImportOpenSshEncryptedKey(KeyMaterial key, byte[] data, string password)
		{
			data = EnsureLeadingByte(data);
			var reader = new ByteBuffer3(data);
			if (reader.ReadUInt32() != 1064303083)
			{
				string message = "Cannot open certificate store: Invalid header in \"SSH2 ENCRYPTED PRIVATE\" data.";
				throw new CngException(271, message);
			}

			// This is the container's length word, which is not needed for parsing.
			reader.ReadUInt32();
			string keyTypeName = reader.ReadStringDefault();
			string cipherName = reader.ReadStringDefault();
			data = reader.ReadBlob();
			data = DecryptPrivateKey(data, password, cipherName, null, true);
			// The type name is lower-cased invariantly so that the ordinal prefix tests below are
			// case-insensitive.
			keyTypeName = keyTypeName.ToLower(CultureInfo.InvariantCulture);
			var keyReader = new ByteBuffer3(data);
			if (keyTypeName.StartsWith("if-modn{sign{rsa", StringComparison.Ordinal))
			{
				try
				{
					key.KeyType = 1;
					// This skips the body length word that the exporter wrote at offset 0.
					keyReader.ReadUInt32();
					key.RsaData.Exponent = keyReader.ReadMpint();
					key.RsaData.D = keyReader.ReadMpint();
					key.RsaData.Modulus = keyReader.ReadMpint();
					key.RsaData.InverseQ = keyReader.ReadMpint();
					key.RsaData.Q = keyReader.ReadMpint();
					key.RsaData.P = keyReader.ReadMpint();
				}
				catch (Exception)
				{
					// With a wrong password the decrypted bytes are garbage and the length fields
					// break, so any read failure is reported as an incorrect password.
					string message = "Error decoding key: Password was incorrect.";

					throw new CngException(280, message);
				}
			}
			else if (keyTypeName.StartsWith("dl-modp{sign{dsa", StringComparison.Ordinal))
			{
				try
				{
					key.KeyType = 2;
					// This skips the length word and the extra zero word that DSA bodies carry.
					keyReader.ReadUInt32();
					keyReader.ReadUInt32();
					key.DsaData.P = keyReader.ReadMpint();
					key.DsaData.G = keyReader.ReadMpint();
					key.DsaData.Q = keyReader.ReadMpint();
					key.DsaData.Y = keyReader.ReadMpint();
					key.DsaData.X = keyReader.ReadMpint();
				}
				catch (Exception)
				{
					string message = "Error decoding key: Password was incorrect.";

					throw new CngException(280, message);
				}
			}
			else if (keyTypeName.StartsWith("ec-modp", StringComparison.Ordinal))
			{
				try
				{
					key.KeyType = 3;
					keyReader.ReadUInt32();
					keyReader.ReadUInt32();
					key.EcdsaData.Algorithm = EcKeyData.GetCurveIdByName(keyReader.ReadStringDefault());
					key.EcdsaData.D = EcPointUtil.PadLeft(keyReader.ReadMpint(), key.EcdsaData.GetFieldLength());
					// The format stores only D, so the public point is rebuilt from it after D is
					// padded to the curve's field length.
					key.EcdsaData.ComputePublicPoint();
				}
				catch (Exception)
				{
					string message = "Error decoding key: Password was incorrect.";

					throw new CngException(280, message);
				}
			}
			else
			{
				throw new CngException(280, "Unsupported key type.");
			}
		}

		/// <summary>
		/// Parses the one-line OpenSSH public key form. After a known algorithm prefix, the base64
		/// field runs to the next space, and any further text becomes the "Comment" property.
		/// </summary>
		public static void ImportSshPublicKey(KeyMaterial key, string text)
		{
			text = text.Trim();
			// Each prefix includes its trailing space, so a line holding only the type name is
			// rejected. "ssh-dsa " is accepted alongside "ssh-dss ".
			if (text.StartsWith("ssh-rsa ", StringComparison.Ordinal) || text.StartsWith("ssh-dsa ", StringComparison.Ordinal) || text.StartsWith("ssh-dss ", StringComparison.Ordinal) || text.StartsWith("ssh-ed25519 ", StringComparison.Ordinal) || text.StartsWith("ssh-ed448 ", StringComparison.Ordinal) || text.StartsWith("ecdsa-sha2-nistp256 ", StringComparison.Ordinal) || text.StartsWith("ecdsa-sha2-nistp384 ", StringComparison.Ordinal) || text.StartsWith("ecdsa-sha2-nistp521 ", StringComparison.Ordinal))
			{
				// start points just past the first space. For "ssh-rsa BLOB work laptop" the
				// second space follows BLOB, and "work laptop" is stored as Comment.
				int space = text.IndexOf(' ');
				int start = space + 1;
				space = text.IndexOf(' ', start);
				if (space > 0 && ByteArrayHelper.SubstringRange(text, space + 1, text.Length).Trim().Length > 0)
				{
					PlatformUtil.SyncedSet(key.Properties, "Comment", ByteArrayHelper.SubstringRange(text, space + 1, text.Length).Trim());
				}

				// With no second space, the base64 field runs to the end of the text.
				text = ByteArrayHelper.SubstringRange(text, start, space > 0 ? space : text.Length);
				// The decoded blob carries its own type name, which LoadSshPublicKey reads to fill
				// key.
				LoadSshPublicKey(key, ByteArrayHelper.Base64Decode(text));
			}
			else
			{
				string message = "Cannot open certificate store: Unrecognized SSH public key algorithm.";

				throw new CngException(271, message);
			}
		}
	}
}
