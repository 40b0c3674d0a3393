namespace Sftp
{
	using System;
	using System.Collections;
	using System.Text;

	/// <summary>
	/// A key on a PKCS#11 token, described by text: the Cryptoki library path on the first line,
	/// then a "SECURITY KEY" PEM block with the slot, token and key fields and the public key or
	/// certificate as PEM. The private key stays on the token; its handle is kept with the
	/// other fields in the key's metadata.
	/// </summary>
	internal class ShroudedKeyEntry
	{
		public const string DllPathKey = "PKCS11_DLL_PATH";
		public const string SlotIdKey = "PKCS11_SLOT_ID";
		public const string SlotDescriptionKey = "PKCS11_SLOT_DESC";
		public const string ManufacturerIdKey = "PKCS11_MANUFACTURER_ID";
		public const string HardwareVersionKey = "PKCS11_HARDWARE_VERSION";
		public const string FirmwareVersionKey = "PKCS11_FIRMWARE_VERSION";
		public const string TokenLabelKey = "PKCS11_TOKEN_LABEL";
		public const string TokenManufacturerIdKey = "PKCS11_TOKEN_MANUFACTURER_ID";
		public const string TokenModelKey = "PKCS11_TOKEN_MODEL";
		public const string SerialNumberKey = "PKCS11_SERIAL_NUMBER";
		public const string PublicKeyPemKey = "PKCS11_PUBLIC_KEY_PEM";
		public const string KeyIdKey = "PKCS11_KEY_ID";
		public const string CertSubjectKey = "PKCS11_CERT_SUBJECT";
		public const string CertNameKey = "PKCS11_CERT_NAME";
		public const string PrivateKeyHandleKey = "PKCS11_PRIVATE_KEY_HANDLE";
		public const string PublicKeyHandleKey = "PKCS11_PUBLIC_KEY_HANDLE";

		public Hashtable Attributes = new Hashtable();
		public CertificateRecord Certificate;
		public CryptoKeyStore Key;

		public void _zXb(string data, string password)
		{
			Load(data, password);
		}

		/// <summary>Every failure is reported as code 202.</summary>
		public void Load(string data, string password)
		{
			try
			{
				data = data.Replace("\r\n", "\n").Replace("\r", "\n");
				int lineEnd = data.IndexOf('\n');
				if (lineEnd < 0)
				{
					throw new CryptoException(202, "Invalid PKCS#11 certificate store: PKCS#11 Cryptoki library missed.");
				}
				string dllPath = data.Substring(0, lineEnd);
				DerStream key = new DerStream(KeyFileReader.ExtractPemBlock(data.Substring(lineEnd + 1), "SECURITY KEY"));
				key.ParseRecursive();
				// Fields 0 to 13 are required; field 14, the certificate subject, is optional.
				if (key.GetChildCount() < 14)
				{
					throw new CryptoException(202, "Invalid PKCS#11 certificate store");
				}
				Attributes[DllPathKey] = dllPath;
				Attributes[SlotIdKey] = key.GetChild(0).ReadIntValue();
				string[] fields = { SlotDescriptionKey, ManufacturerIdKey, HardwareVersionKey, FirmwareVersionKey, TokenLabelKey, TokenManufacturerIdKey, TokenModelKey, SerialNumberKey };
				for (int i = 0; i < fields.Length; i++)
				{
					Attributes[fields[i]] = key.GetChild(i + 1).ReadValue();
				}
				string publicKeyPem = Encoding.ASCII.GetString(key.GetChild(9).ReadValue());
				Attributes[PublicKeyPemKey] = publicKeyPem;
				Attributes[KeyIdKey] = key.GetChild(10).ReadValue();
				Attributes[CertNameKey] = Encoding.UTF8.GetString(key.GetChild(11).ReadValue());
				// The key handles are decimal text.
				Attributes[PrivateKeyHandleKey] = ulong.Parse(Encoding.ASCII.GetString(key.GetChild(12).ReadValue()));
				Attributes[PublicKeyHandleKey] = ulong.Parse(Encoding.ASCII.GetString(key.GetChild(13).ReadValue()));
				if (key.GetChildCount() > 14)
				{
					Attributes[CertSubjectKey] = key.GetChild(14).ReadValue();
				}
				// A certificate gives the record and its public key; other PEM text is a bare
				// public key.
				if (publicKeyPem.StartsWith("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal))
				{
					Certificate = new CertificateRecord(KeyFileReader.ExtractPemBlock(publicKeyPem, "CERTIFICATE"));
					Key = Certificate.PublicKey;
				}
				else
				{
					Key = new CryptoKeyStore();
					KeyFileReader.LoadPublicKeyPem(Key, publicKeyPem);
				}
				// The key shares this table, not a copy.
				Key.Metadata = Attributes;
			}
			catch (Exception ex)
			{
				throw new CryptoException(202, "Failed to parse PKCS11 certificate: " + CryptoException.GetMessage(ex));
			}
		}
	}
}
