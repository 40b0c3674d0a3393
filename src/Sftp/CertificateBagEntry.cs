namespace Sftp
{
	using System;
	using System.Security.Cryptography;
	using System.Text;
	using Collections;

	/// <summary>
	/// A BCFKS key store: PBES2 (PBKDF2, AES-CCM) protected entries under an HMAC-SHA512 integrity
	/// check. Private key entries give their keys (as PKCS#8 PEM text) and certificate chains;
	/// the first certificate and the first key are the selected ones.
	/// </summary>
	internal class CertificateBagEntry
	{
		public ObjectList Certificates = new ObjectList();
		public ObjectList Keys = new ObjectList();
		public byte[] RawData = new byte[0];
		public CertificateRecord Certificate;
		public CryptoKeyStore Key;
		private string password = "";

		public void _0SA(byte[] data, string password)
		{
			Load(data, password);
		}

		/// <summary>
		/// The MAC is checked before anything is decrypted, so a wrong password fails there. Empty
		/// data leaves the store empty.
		/// </summary>
		public void Load(byte[] data, string password)
		{
			if (data == null || data.Length == 0)
			{
				return;
			}
			this.password = password;
			DerStream store = new DerStream(data);
			store.ParseRecursive();
			// [0] the protection algorithm and the encrypted content, [1] the integrity block.
			if (store.GetChildCount() < 2 || store.GetChild(0).GetChildCount() != 2)
			{
				throw new CryptoException(447, "No more data.");
			}
			DerStream protection = store.GetChild(0).GetChild(0);
			if (protection.GetChild(0).ReadOid() != "1.2.840.113549.1.5.13")
			{
				throw new CryptoException("BCFKS KeyStore cannot recognize protection algorithm.");
			}
			byte[] encryptedContent = store.GetChild(0).GetChild(1).ReadValue();
			DerStream integrity = store.GetChild(1);
			// The MAC algorithm, the PBKDF2 parameters and the stored MAC.
			if (integrity.GetChildCount() != 3)
			{
				throw new CryptoException(447, "No more data.");
			}
			string macAlgorithm = integrity.GetChild(0).GetChild(0).ReadOid();
			byte[] storedMac = integrity.GetChild(2).ReadValue();
			byte[] mac = CalculateMac(store.GetChild(0).GetData(), macAlgorithm, integrity.GetChild(1));
			if (mac == null || Convert.ToBase64String(mac) != Convert.ToBase64String(storedMac))
			{
				throw new CryptoException("BCFKS KeyStore corrupted: MAC calculation failed.");
			}
			byte[] content = Decrypt(encryptedContent, "STORE_ENCRYPTION", protection.GetChild(1));
			if (content == null)
			{
				throw new CryptoException("Decrypted failed.");
			}
			// Version, times, then the entries in child 4.
			DerStream contents = new DerStream(content);
			contents.ParseRecursive();
			DerStream entries = contents.GetChild(4);
			for (int i = 0; i < entries.GetChildCount(); i++)
			{
				ParseEntry(entries.GetChild(i));
			}
			RawData = data;
			if (Certificates.Count == 0)
			{
				throw new CryptoException("error");
			}
			Certificate = new CertificateRecord((CertificateData)Certificates[0]);
			Key = new CryptoKeyStore();
			KeyFileReader.LoadPemKey(Key, (string)Keys[0]);
		}

		/// <summary>
		/// An entry is type, name, two times, the value and optional user data. Private key
		/// entries (types 1 and 3) hold the protected key and its chain; secret keys (2 and 4)
		/// are read and not kept.
		/// </summary>
		private void ParseEntry(DerStream entry)
		{
			int type = entry.GetChild(0).ReadIntValue();
			byte[] value = entry.GetChild(4).ReadValue();
			if (type == 1 || type == 3)
			{
				DerStream keyData = new DerStream(value);
				keyData.ParseRecursive();
				ParsePrivateKey(keyData.GetChild(0));
				DerStream chain = keyData.GetChild(1);
				for (int i = 0; i < chain.GetChildCount(); i++)
				{
					CertificateData certificate = new CertificateData();
					certificate.Decode(chain.GetChild(i).GetData());
					Certificates.Add(certificate);
				}
			}
			else if (type == 2 || type == 4)
			{
				DerStream secret = new DerStream(value);
				secret.ParseRecursive();
				if (secret.GetChild(0).GetChild(0).ReadOid() != "1.2.840.113549.1.5.13")
				{
					throw new CryptoException("BCFKS KeyStore cannot recognize protection algorithm.");
				}
				Decrypt(secret.GetChild(1).ReadValue(), "SECRET_KEY_ENCRYPTION", secret.GetChild(0).GetChild(1));
			}
			else
			{
				throw new CryptoException("BCFKS KeyStore unable to recover secret key: type not recognized");
			}
		}

		private void ParsePrivateKey(DerStream entry)
		{
			if (entry.GetChild(0).GetChild(0).ReadOid() != "1.2.840.113549.1.5.13")
			{
				throw new CryptoException("BCFKS KeyStore cannot recognize protection algorithm.");
			}
			byte[] privateKeyInfo = Decrypt(entry.GetChild(1).ReadValue(), "PRIVATE_KEY_ENCRYPTION", entry.GetChild(0).GetChild(1));
			Keys.Add(KeyFileReader.ToPemText(privateKeyInfo, "PRIVATE KEY"));
		}

		/// <summary>
		/// HMAC-SHA512 under a PBKDF2 key; parameters are salt, iterations, then the PRF alone or
		/// the key size and the PRF. Any failure gives null.
		/// </summary>
		private byte[] CalculateMac(byte[] data, string macAlgorithm, DerStream pbkdf)
		{
			try
			{
				if (pbkdf.GetChild(0).ReadOid() != "1.2.840.113549.1.5.12")
				{
					throw new CryptoException("BCFKS KeyStore: unrecognized MAC PBKD.");
				}
				DerStream parameters = pbkdf.GetChild(1);
				byte[] salt = parameters.GetChild(0).ReadValue();
				int iterations = parameters.GetChild(1).ReadIntValue();
				int keySize = 0;
				string prf;
				if (parameters.GetChildCount() == 4)
				{
					keySize = parameters.GetChild(2).ReadIntValue();
					prf = parameters.GetChild(3).GetChild(0).ReadOid();
				}
				else
				{
					prf = parameters.GetChild(2).GetChild(0).ReadOid();
				}
				if (macAlgorithm != "1.2.840.113549.2.11")
				{
					throw new CryptoException("HMAC algorithm \"" + macAlgorithm + "\" is not supported.");
				}
				using (HMACSHA512 hmac = new HMACSHA512(DeriveKey("INTEGRITY_CHECK", salt, iterations, keySize, prf)))
				{
					return hmac.ComputeHash(data);
				}
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// AES-CCM under a PBKDF2 key: the data is the ciphertext followed by the tag. The key is
		/// 32 bytes and the tag 12 unless the parameters say otherwise. Any failure gives null.
		/// </summary>
		private byte[] Decrypt(byte[] data, string purpose, DerStream scheme)
		{
			try
			{
				byte[] salt = null;
				int iterations = 0;
				int keySize = 32;
				string prf = "";
				byte[] nonce = null;
				int tagLength = 12;
				DerStream kdf = scheme.GetChild(0);
				if (kdf.GetChild(0).ReadOid() == "1.2.840.113549.1.5.12")
				{
					DerStream parameters = kdf.GetChild(1);
					salt = parameters.GetChild(0).ReadValue();
					iterations = parameters.GetChild(1).ReadIntValue();
					if (parameters.GetChildCount() == 4)
					{
						keySize = parameters.GetChild(2).ReadIntValue();
						prf = parameters.GetChild(3).GetChild(0).ReadOid();
					}
					else if (parameters.GetChildCount() == 3)
					{
						prf = parameters.GetChild(2).GetChild(0).ReadOid();
					}
				}
				DerStream cipherScheme = scheme.GetChild(1);
				if (cipherScheme.GetChild(0).ReadOid() == "2.16.840.1.101.3.4.1.47")
				{
					nonce = cipherScheme.GetChild(1).GetChild(0).ReadValue();
					tagLength = cipherScheme.GetChild(1).GetChild(1).ReadIntValue();
				}
				byte[] key = DeriveKey(purpose, salt, iterations, keySize, prf);
				Certificates.AeadAlgorithm cipher = (Certificates.AeadAlgorithm)BigNumberHelper.CreateSymmetric("AES-CCM");
				cipher.SetTagSize(8 * tagLength);
				byte[] tag = new byte[tagLength];
				Array.Copy(data, data.Length - tagLength, tag, 0, tagLength);
				return cipher.CreateDecryptor(key, nonce, null, tag).TransformFinalBlock(data, 0, data.Length - tagLength);
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// PBKDF2 over the password followed by the purpose, so each purpose has its own key;
		/// null for another PRF.
		/// </summary>
		private byte[] DeriveKey(string purpose, byte[] salt, int iterations, int keySize, string prf)
		{
			byte[] passwordBytes = GetPasswordBytes(password);
			byte[] purposeBytes = GetPasswordBytes(purpose);
			byte[] secret = new byte[passwordBytes.Length + purposeBytes.Length];
			Array.Copy(passwordBytes, secret, passwordBytes.Length);
			Array.Copy(purposeBytes, 0, secret, passwordBytes.Length, purposeBytes.Length);
			if (prf == "1.2.840.113549.2.11")
			{
				return CryptoService.DerivePbkdf2Key("HMACSHA512", secret, salt, iterations, keySize);
			}
			if (prf == "2.16.840.1.101.3.4.2.16")
			{
				return CryptoService.DerivePbkdf2Key("HMACSHA3_512", secret, salt, iterations, keySize);
			}
			return null;
		}

		/// <summary>UTF-16BE with a two-byte terminator; "" gives no bytes.</summary>
		public static byte[] GetPasswordBytes(string text)
		{
			if (text.Length == 0)
			{
				return new byte[0];
			}
			byte[] bytes = new byte[(text.Length + 1) * 2];
			Encoding.BigEndianUnicode.GetBytes(text, 0, text.Length, bytes, 0);
			return bytes;
		}
	}
}
