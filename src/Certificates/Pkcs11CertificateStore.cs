/*
 * Converts a PKCS#11 security-key text to and from an attribute table. Load takes a first line
 * holding the Cryptoki library path and then a PEM block labelled SECURITY KEY whose ASN.1
 * sequence has at least 14 fields; it copies each field into Attributes under the constants below
 * and builds a key store from the embedded public key or certificate PEM. Export writes the same
 * fields back in the same order. Here CertificateEntry and CertificateEncoder are aliases for
 * Sftp.CertificateRecord and Sftp.KeyFileReader, not the Certificates types of those names.
 */
#nullable disable
#pragma warning disable CS1591

using System.Collections;
using CertificateEntry = Sftp.CertificateRecord;
using CertificateEncoder = Sftp.KeyFileReader;

namespace Certificates
{
	/**
	 * Converter for PKCS#11 Security Key 
	 */
	internal class Pkcs11CertificateStore
	{
		/// <summary>
		/// Keys into Attributes; Load and Export handle them in the field order of the encoded
		/// sequence.
		/// </summary>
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

		/// <summary>
		/// Filled by Load and read by Export; Load also assigns this same table to
		/// Certificate.Metadata.
		/// </summary>
		public Hashtable Attributes = new Hashtable();

		public CertificateEntry ParsedCertificate;
		public Sftp.CryptoKeyStore Certificate = null;

		public void Load(string data, string password)
		{
			try
			{
				// Line endings are normalized first so that the library path ends at the first \n
				// whatever the source used; text with no newline at all has no path line and is
				// rejected.
				data = data.Replace("\r\n", "\n").Replace("\r", "\n");
				int lineEnd = data.IndexOf("\n", System.StringComparison.Ordinal);
				if (lineEnd < 0)
				{
					throw new CngException(202, "Invalid PKCS#11 certificate store: PKCS#11 Cryptoki library missed.");
				}

				string dllPath = ByteArrayHelper.Substring(data, 0, lineEnd);

				AsnBuffer key = new AsnBuffer(CertificateEncoder.ExtractPemBlock(ByteArrayHelper.Substring(data, lineEnd + 1, data.Length), "SECURITY KEY"));
				key.ParseAll();

				// Fourteen fields are required; a fifteenth, the certificate subject, is optional.
				if (key.GetChildCount() < 14)
				{
					throw new CngException(202, "Invalid PKCS#11 certificate store");
				}

				PlatformUtil.SyncedSet(Attributes, DllPathKey, dllPath);
				PlatformUtil.SyncedSet(Attributes, SlotIdKey, key.GetChild(0).ReadInteger());
				PlatformUtil.SyncedSet(Attributes, SlotDescriptionKey, key.GetChild(1).ReadBytes());
				PlatformUtil.SyncedSet(Attributes, ManufacturerIdKey, key.GetChild(2).ReadBytes());
				PlatformUtil.SyncedSet(Attributes, HardwareVersionKey, key.GetChild(3).ReadBytes());
				PlatformUtil.SyncedSet(Attributes, FirmwareVersionKey, key.GetChild(4).ReadBytes());
				PlatformUtil.SyncedSet(Attributes, TokenLabelKey, key.GetChild(5).ReadBytes());
				PlatformUtil.SyncedSet(Attributes, TokenManufacturerIdKey, key.GetChild(6).ReadBytes());
				PlatformUtil.SyncedSet(Attributes, TokenModelKey, key.GetChild(7).ReadBytes());
				PlatformUtil.SyncedSet(Attributes, SerialNumberKey, key.GetChild(8).ReadBytes());

				string publicKeyPem = ByteArrayHelper.BytesToString(key.GetChild(9).ReadBytes());
				PlatformUtil.SyncedSet(Attributes, PublicKeyPemKey, publicKeyPem);
				PlatformUtil.SyncedSet(Attributes, KeyIdKey, key.GetChild(10).ReadBytes());
				PlatformUtil.SyncedSet(Attributes, CertNameKey, ByteArrayHelper.Utf8ToString(key.GetChild(11).ReadBytes()));
				// Key handles are stored as decimal text and kept in Attributes as ulong; Export
				// writes them back with ulong.ToString, so a handle of 42 round-trips as the text
				// "42".
				PlatformUtil.SyncedSet(Attributes, PrivateKeyHandleKey, (ulong)ByteArrayHelper.ParseInt64(ByteArrayHelper.BytesToString(key.GetChild(12).ReadBytes())));
				PlatformUtil.SyncedSet(Attributes, PublicKeyHandleKey, (ulong)ByteArrayHelper.ParseInt64(ByteArrayHelper.BytesToString(key.GetChild(13).ReadBytes())));

				if (key.GetChildCount() > 14)
				{
					PlatformUtil.SyncedSet(Attributes, CertSubjectKey, key.GetChild(14).ReadBytes());
				}
				// A PEM beginning with a certificate header is parsed as a certificate and its
				// public key taken; any other PEM is loaded as a bare public key.
				if (publicKeyPem.StartsWith("-----BEGIN CERTIFICATE-----", System.StringComparison.Ordinal))
				{
					ParsedCertificate = new CertificateEntry(ByteArrayHelper.DecodePem(ByteArrayHelper.StringToAsciiBytes(publicKeyPem), "CERTIFICATE"));
					Certificate = ParsedCertificate.PublicKey;
				}
				else
				{
					Certificate = new Sftp.CryptoKeyStore();
					CertificateEncoder.LoadPublicKeyPem(Certificate, publicKeyPem);
				}

				Certificate.Metadata = Attributes;
			}
			catch (System.Exception ex)
			{
				throw new CngException(202, "Failed to parse PKCS11 certificate: " + CngException.GetMessage(ex));
			}
		}

		/// <summary>
		/// Rebuilds the sequence from Attributes in the order Load reads it and returns the library
		/// path line followed by the PEM-framed base64 of the encoding. The slot id must be stored
		/// as an int and the handles as ulong for the casts to succeed.
		/// </summary>
		public string Export(string password)
		{
			string dllPath = (string)PlatformUtil.SyncedGet(Attributes, DllPathKey);

			AsnBuffer key = new AsnBuffer();
			key.BeginSequenceBlock();
			key.WriteInteger((int)PlatformUtil.SyncedGet(Attributes, SlotIdKey));
			key.WriteOctetString((byte[])PlatformUtil.SyncedGet(Attributes, SlotDescriptionKey));
			key.WriteOctetString((byte[])PlatformUtil.SyncedGet(Attributes, ManufacturerIdKey));
			key.WriteOctetString((byte[])PlatformUtil.SyncedGet(Attributes, HardwareVersionKey));
			key.WriteOctetString((byte[])PlatformUtil.SyncedGet(Attributes, FirmwareVersionKey));
			key.WriteOctetString((byte[])PlatformUtil.SyncedGet(Attributes, TokenLabelKey));
			key.WriteOctetString((byte[])PlatformUtil.SyncedGet(Attributes, TokenManufacturerIdKey));
			key.WriteOctetString((byte[])PlatformUtil.SyncedGet(Attributes, TokenModelKey));
			key.WriteOctetString((byte[])PlatformUtil.SyncedGet(Attributes, SerialNumberKey));
			key.WriteOctetString(ByteArrayHelper.StringToBytes((string)PlatformUtil.SyncedGet(Attributes, PublicKeyPemKey)));
			key.WriteOctetString((byte[])PlatformUtil.SyncedGet(Attributes, KeyIdKey));
			key.WriteOctetString(ByteArrayHelper.StringToBytes((string)PlatformUtil.SyncedGet(Attributes, CertNameKey)));
			key.WriteOctetString(ByteArrayHelper.StringToBytes(((ulong)PlatformUtil.SyncedGet(Attributes, PrivateKeyHandleKey)).ToString()));
			key.WriteOctetString(ByteArrayHelper.StringToBytes(((ulong)PlatformUtil.SyncedGet(Attributes, PublicKeyHandleKey)).ToString()));
			// The certificate subject is written as the fifteenth field on every export.
			key.WriteOctetString((byte[])PlatformUtil.SyncedGet(Attributes, CertSubjectKey));
			key.EndSequence();

			// The whole base64 text sits on one line between the header and footer lines.
			return dllPath + "\n-----BEGIN SECURITY KEY-----\n" + ByteArrayHelper.ToBase64(key.GetEncodedBytes()) + "\n-----END SECURITY KEY-----";
		}
	}
}
