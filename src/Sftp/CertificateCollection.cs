/*
 * Holds a list of loaded certificate and key entries, answers questions about one selected entry,
 * and parses PKCS#12 archives into certificates and PEM private keys. Each CertificateEntry2 is
 * filled in one of several shapes: a bare key, a bare certificate, an archive, a certificate-key
 * pair, a certificate list, a shrouded entry or a bag entry. The Has* checks, CurrentCertificate
 * and GetActiveKey probe those shapes in fixed priority orders. SelectBySubject sets
 * selectedIndex, and while it is -1 the first entry is used. Loading hands this collection and the
 * shared log to KeyFileReader.ParseKeyDataWithLog, then records the status and the stored bytes.
 */
using System;
using System.Security.Cryptography;
using Collections;

namespace Sftp
{
	internal class CertificateCollection
	{
		/// <summary>
		/// Entries stay in the order they were added, and RemoveKey only shifts later ones down.
		/// </summary>
		private ObjectList entries = new ObjectList();

		private string selectedSubject = "";

		private byte[] encodedData = ConnectionDefaults.EmptyBytes;

		private string protectedText = "";

		/// <summary>
		/// Collects text written while parsing; GetStoreDescription returns it and Reset clears it.
		/// </summary>
		private LogBuilder log = new LogBuilder();

		/// <summary>
		/// -1 means no explicit choice, so GetCurrentEntry falls back to the first entry.
		/// </summary>
		private int selectedIndex = -1;

		/// <summary>
		/// Stays -1 until a load runs, then holds the status value KeyFileReader wrote back.
		/// </summary>
		private int loadStatus = -1;

		/// <summary>
		/// An out-of-range index falls back to the first entry. For example, selectedIndex 3 with
		/// two entries returns entries[0], and an empty list returns null.
		/// </summary>
		private CertificateEntry2 GetCurrentEntry()
		{
			if (selectedIndex >= 0 && selectedIndex < entries.Count)
			{
				return (CertificateEntry2)entries[selectedIndex];
			}
			else if (entries.Count > 0)
			{
				return (CertificateEntry2)entries[0];
			}
			else
			{
				return null;
			}
		}

		private CertificateEntry2 GetEntry(int index)
		{
			return (CertificateEntry2)entries[index];
		}

		/// <summary>
		/// Checks the shapes in this order and takes the first one set, so a key-only entry ends at
		/// entry.certificate, which is null unless it was set separately.
		/// </summary>
		public CertificateRecord CurrentCertificate()
		{
			CertificateEntry2 entry = GetCurrentEntry();
			if (entry == null)
			{
				return null;
			}
			if (entry.pkcs12Archive != null)
			{
				return entry.pkcs12Archive.primaryCertificate;
			}
			else if (entry.keyPairEntry != null)
			{
				return entry.keyPairEntry.certificate;
			}
			else if (entry.certificateBag != null)
			{
				return entry.certificateBag.Certificate;
			}
			else if (entry.shroudedEntry != null)
			{
				return entry.shroudedEntry.Certificate;
			}
			else if (entry.bagEntry != null)
			{
				return entry.bagEntry.Certificate;
			}
			else
			{
				return entry.certificate;
			}
		}

		public void SelectBySubject(string subject)
		{
			// Both fields are written before any early return, so every call clears the previous
			// selection.
			selectedIndex = -1;
			selectedSubject = subject;
			// A null, empty or "*" subject leaves selectedIndex at -1, which means the first
			// entry.
			if (subject == null || subject.Length == 0 || subject.Equals("*") || entries.Count == 0)
			{
				return;
			}
			// With a single entry the match is chosen inside that entry, and selectedIndex stays
			// -1, so GetCurrentEntry still returns it.
			if (entries.Count == 1)
			{
				if (((CertificateEntry2)entries[0]).pkcs12Archive != null)
				{
					Pkcs12Archive archive = ((CertificateEntry2)entries[0]).pkcs12Archive;
					int index = KeyFileReader.FindSubjectIndex(archive.certificates, subject);
					if (index >= 0)
					{
						// certificates and certificateLocalKeyIds are parallel lists filled
						// together, so the same index gives the local key id used to reload the
						// matching private key.
						archive.primaryCertificate = new CertificateRecord((CertificateData)archive.certificates[index]);
						if (!ByteUtil.IsEmpty((string)archive.certificateLocalKeyIds[index]))
						{
							KeyFileReader.LoadPemKey(archive.privateKey, archive.FindKeyByLocalId((string)archive.certificateLocalKeyIds[index]));
						}
					}
					else
					{
						throw new CryptoException(271, "No certificate in the store matches the given subject.");
					}
				}
				if (((CertificateEntry2)entries[0]).certificateBag != null)
				{
					CertificateListEntry listEntry = ((CertificateEntry2)entries[0]).certificateBag;
					int index = KeyFileReader.FindSubjectIndex(listEntry.Certificates, subject);
					if (index >= 0)
					{
						listEntry.Certificate = new CertificateRecord((CertificateData)listEntry.Certificates[index]);
					}
					else
					{
						throw new CryptoException(271, "No certificate in the store matches the given subject.");
					}
				}
				// Unlike the two branches above, a miss here raises no error and leaves the bag
				// unchanged.
				if (((CertificateEntry2)entries[0]).bagEntry != null)
				{
					CertificateBagEntry bagEntry = ((CertificateEntry2)entries[0]).bagEntry;
					int index = KeyFileReader.FindSubjectIndex(bagEntry.Certificates, subject);
					if (index >= 0)
					{
						bagEntry.Certificate = new CertificateRecord((CertificateData)bagEntry.Certificates[index]);
						// Keys is read at the same index as Certificates, pairing each certificate
						// with its key.
						KeyFileReader.LoadPemKey(bagEntry.Key, (string)bagEntry.Keys[index]);
					}
				}
				return;
			}
			// For several entries, one item is gathered per populated field, and the matching
			// position in this list becomes selectedIndex.
			ObjectList subjects = new ObjectList();
			for (int i = 0; i < entries.Count; i++)
			{
				CertificateEntry2 entry = (CertificateEntry2)entries[i];
				if (entry.pkcs12Archive != null)
				{
					subjects.Add(entry.pkcs12Archive.primaryCertificate.Subject);
				}
				if (entry.keyPairEntry != null)
				{
					subjects.Add(entry.keyPairEntry.certificate.Subject);
				}
				if (entry.certificateBag != null)
				{
					subjects.Add(entry.certificateBag.Certificate.Subject);
				}
				if (entry.certificate != null)
				{
					subjects.Add(entry.certificate.Subject);
				}
				if (entry.keyHandle != null)
				{
					// A bare key has no subject, so it adds a null placeholder.
					subjects.Add(null);
				}
				if (entry.shroudedEntry != null)
				{
					subjects.Add(entry.shroudedEntry.Certificate);
				}
				if (entry.bagEntry != null)
				{
					subjects.Add(entry.bagEntry.Certificate);
				}
			}
			selectedIndex = KeyFileReader.FindSubjectIndex(subjects, subject);
			if (selectedIndex < 0)
			{
				throw new CryptoException(271, "No certificate in the store matches the given subject.");
			}
		}

		/// <summary>
		/// Only archive entries have raw bytes; every other shape yields the shared empty array.
		/// </summary>
		public byte[] GetRawData()
		{
			if (GetCurrentEntry() != null && GetCurrentEntry().pkcs12Archive != null)
			{
				return GetCurrentEntry().pkcs12Archive.rawArchive;
			}
			else
			{
				return ConnectionDefaults.EmptyBytes;
			}
		}

		/// <summary>
		/// Each call to CurrentCertificate resolves the current entry again.
		/// </summary>
		public byte[] GetCertificateData()
		{
			if (CurrentCertificate() != null)
			{
				return CurrentCertificate().GetEncoded();
			}
			else
			{
				return ConnectionDefaults.EmptyBytes;
			}
		}

		public byte[] GetEncodedData()
		{
			return encodedData;
		}

		public string GetProtectedText()
		{
			return protectedText;
		}

		public int GetLoadStatus()
		{
			return loadStatus;
		}

		/// <summary>This method returns true when no certificate is defined.
		/// </summary>
		/// <returns>True when no Certificate is defined</returns>
		public bool IsEmpty()
		{
			return entries.Count == 0;
		}

		public bool HasPkcs12Entry()
		{
			return GetCurrentEntry() != null && GetCurrentEntry().pkcs12Archive != null;
		}

		public bool HasKeyPairEntry()
		{
			return GetCurrentEntry() != null && GetCurrentEntry().keyPairEntry != null;
		}

		public bool HasListEntry()
		{
			return GetCurrentEntry() != null && GetCurrentEntry().certificateBag != null;
		}

		public bool HasCertificateOnly()
		{
			return GetCurrentEntry() != null && GetCurrentEntry().certificate != null;
		}

		public bool HasKeyOnly()
		{
			return GetCurrentEntry() != null && GetCurrentEntry().keyHandle != null;
		}

		public bool HasShroudedEntry()
		{
			return GetCurrentEntry() != null && GetCurrentEntry().shroudedEntry != null;
		}

		public bool HasBagEntry()
		{
			return GetCurrentEntry() != null && GetCurrentEntry().bagEntry != null;
		}

		/// <summary>
		/// The key-type checks go through GetActiveKey, so for certificate-only shapes they test
		/// the certificate's public key.
		/// </summary>
		public bool HasRsaKey()
		{
			return GetActiveKey() != null && GetActiveKey().IsRsa();
		}

		public bool HasDsaKey()
		{
			return GetActiveKey() != null && GetActiveKey().IsDsa();
		}

		public bool HasEcdsaKey()
		{
			return GetActiveKey() != null && GetActiveKey().IsEcdsa();
		}

		public bool HasEdDsaKey()
		{
			return GetActiveKey() != null && GetActiveKey().IsEdDsa();
		}

		public bool HasExportableKey()
		{
			return GetActiveKey() != null && GetActiveKey().HasKeyData();
		}

		/// <summary>
		/// Each export first runs the matching Has*Key check, so a missing key or wrong key type
		/// raises code 288 before the key store is touched.
		/// </summary>
		public RSAParameters ExportRsaPublicParameters()
		{
			if (!HasRsaKey())
			{
				throw new CryptoException(288, "Cannot export RSA key.");
			}
			return GetActiveKey().ExportRsaPublicParameters();
		}

		public RSAParameters ExportRsaPrivateParameters()
		{
			if (!HasRsaKey())
			{
				throw new CryptoException(288, "Cannot export RSA key.");
			}
			return GetActiveKey().ExportRsaPrivateParameters();
		}

		public DSAParameters ExportDsaPublicParameters()
		{
			if (!HasDsaKey())
			{
				throw new CryptoException(288, "Cannot export DSA key.");
			}
			return GetActiveKey().ExportDsaPublicParameters();
		}

		public DSAParameters ExportDsaPrivateParameters()
		{
			if (!HasDsaKey())
			{
				throw new CryptoException(288, "Cannot export DSA key.");
			}
			return GetActiveKey().ExportDsaPrivateParameters();
		}

		public EcCurveInfo ExportEcdsaPublicKey()
		{
			if (!HasEcdsaKey())
			{
				throw new CryptoException(288, "Cannot export ECDSA key.");
			}
			return GetActiveKey().ExportEcdsaPublicParameters();
		}

		public EcCurveInfo ExportEcdsaPrivateKey()
		{
			if (!HasEcdsaKey())
			{
				throw new CryptoException(288, "Cannot export ECDSA key.");
			}
			return GetActiveKey().ExportEcdsaPrivateParameters();
		}

		public EcCurveInfo ExportEdDsaPublicKey()
		{
			if (!HasEdDsaKey())
			{
				throw new CryptoException(288, "Cannot export EdDSA key.");
			}
			return GetActiveKey().ExportEdDsaPublicParameters();
		}

		/// <summary>Returns the private key</summary>
		/// <returns>Private key</returns>
		public EcCurveInfo ExportEdDsaPrivateKey()
		{
			if (!HasEdDsaKey())
			{
				throw new CryptoException(288, "Cannot export EdDSA key.");
			}
			return GetActiveKey().ExportEdDsaPrivateParameters();
		}

		/// <summary>
		/// Bare keys win, then archive, pair, shrouded and bag private keys; certificate lists and
		/// bare certificates can only supply their certificate's public key.
		/// </summary>
		public CryptoKeyStore GetActiveKey()
		{
			if (HasKeyOnly())
			{
				return GetCurrentEntry().keyHandle;
			}
			else if (HasPkcs12Entry())
			{
				return GetCurrentEntry().pkcs12Archive.privateKey;
			}
			else if (HasKeyPairEntry())
			{
				return GetCurrentEntry().keyPairEntry.key;
			}
			else if (HasListEntry())
			{
				return GetCurrentEntry().certificateBag.Certificate.PublicKey;
			}
			else if (HasCertificateOnly())
			{
				return GetCurrentEntry().certificate.PublicKey;
			}
			else if (HasShroudedEntry())
			{
				return GetCurrentEntry().shroudedEntry.Key;
			}
			else if (HasBagEntry())
			{
				return GetCurrentEntry().bagEntry.Key;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// loadStatus is not reset here and keeps the value from the last load.
		/// </summary>
		public void Reset()
		{
			entries.Clear();
			selectedSubject = "";
			encodedData = ConnectionDefaults.EmptyBytes;
			protectedText = "";
			log.Clear();
			selectedIndex = -1;
		}

		public void LoadFromString(string text)
		{
			LoadFromBytes(ByteUtil.ToBytes(text));
		}

		public void LoadFromBytes(byte[] data)
		{
			LoadFromBytesWithPassword(data, "");
		}

		public void LoadFromBytesWithPassword(byte[] data, string password)
		{
			// One-element arrays let ParseKeyDataWithLog write the status and the encrypted flag
			// back to this method.
			int[] status = new int[1];
			int[] loadStatusArray = status;
			bool[] encrypted = new bool[1];
			bool[] isEncryptedPfxArray = encrypted;
			// The reader receives this collection itself, so entries are added during the call.
			KeyFileReader.ParseKeyDataWithLog(this, data, password, log, isEncryptedPfxArray, loadStatusArray);
			loadStatus = loadStatusArray[0];
			// When the input named a key file, the stored data is that file's contents, read again
			// by its name, and not the raw input.
			if (isEncryptedPfxArray[0])
			{
				protectedText = ByteUtil.ToProtectedText(data);
				encodedData = KeyFileReader.FromProtectedText(protectedText);
			}
			else
			{
				// The caller's array is stored as it is.
				encodedData = data;
			}
		}

		public void AddEntry(CertificateEntry2 entry)
		{
			entries.Add(entry);
		}

		/// <summary>
		/// Wraps the key in an entry whose only field set is keyHandle, so HasKeyOnly holds while
		/// it is current.
		/// </summary>
		public void AddKey(CryptoKeyStore key)
		{
			CertificateEntry2 entry = new CertificateEntry2();
			entry.keyHandle = key;
			entries.Add(entry);
		}

		/// <summary>
		/// Removes just the first bare-key entry with that name; the break also stops the loop
		/// before RemoveAt could shift an entry past the index.
		/// </summary>
		public void RemoveKey(string name)
		{
			for (int i = 0; i < entries.Count; i++)
			{
				CertificateEntry2 entry = (CertificateEntry2)entries[i];
				if (entry.keyHandle != null && entry.keyHandle.GetKeyName().Equals(name))
				{
					entries.RemoveAt(i);
					break;
				}
			}
		}

		public CryptoKeyStore FindKey(string name)
		{
			for (int i = 0; i < entries.Count; i++)
			{
				CertificateEntry2 entry = (CertificateEntry2)entries[i];
				if (entry.keyHandle != null && entry.keyHandle.GetKeyName().Equals(name))
				{
					return entry.keyHandle;
				}
			}
			return null;
		}

		/// <summary>
		/// Within an entry the else-if chain takes only the first populated shape. Archives, lists
		/// and bag entries contribute all their certificates as new records, while the other shapes
		/// contribute their existing record.
		/// </summary>
		public ObjectList GetCertificates()
		{
			ObjectList result = new ObjectList();
			for (int i = 0; i < entries.Count; i++)
			{
				CertificateEntry2 entry = (CertificateEntry2)entries[i];
				if (entry.pkcs12Archive != null)
				{
					for (int j = 0; j < entry.pkcs12Archive.certificates.Count; j++)
					{
						result.Add(new CertificateRecord((CertificateData)entry.pkcs12Archive.certificates[j]));
					}
				}
				else if (entry.certificateBag != null)
				{
					for (int j = 0; j < entry.certificateBag.Certificates.Count; j++)
					{
						result.Add(new CertificateRecord((CertificateData)entry.certificateBag.Certificates[j]));
					}
				}
				else if (entry.certificate != null)
				{
					result.Add(entry.certificate);
				}
				else if (entry.keyPairEntry != null)
				{
					result.Add(entry.keyPairEntry.certificate);
				}
				else if (entry.shroudedEntry != null && entry.shroudedEntry.Certificate != null)
				{
					result.Add(entry.shroudedEntry.Certificate);
				}
				else if (entry.bagEntry != null)
				{
					for (int j = 0; j < entry.bagEntry.Certificates.Count; j++)
					{
						result.Add(new CertificateRecord((CertificateData)entry.bagEntry.Certificates[j]));
					}
				}
			}
			return result;
		}

		public string GetStoreDescription()
		{
			return log.GetText();
		}

		/// <summary>
		/// For an archive where no certificate's local key id matched a key, this falls back to the
		/// first decrypted key.
		/// </summary>
		public void CompleteKeyAssignment()
		{
			if (HasPkcs12Entry())
			{
				GetCurrentEntry().pkcs12Archive.AssignFirstPrivateKey();
			}
		}

		/// <summary>
		/// Pairs each bare key that has key data with every bare-certificate entry whose public key
		/// equals it. For example, entries [key K, cert C with public key K] turn entry 1 into the
		/// pair (K, C) and return true.
		/// </summary>
		public bool LinkKeysToCertificates()
		{
			bool linked = false;
			for (int i = 0; i < entries.Count; i++)
			{
				if (GetEntry(i).keyHandle != null && GetEntry(i).keyHandle.HasKeyData())
				{
					// The clone is used only for the comparison; the pair stores the original
					// handle.
					CryptoKeyStore key = GetEntry(i).keyHandle.Clone();
					for (int j = 0; j < entries.Count; j++)
					{
						if (GetEntry(j).certificate != null && GetEntry(j).certificate.PublicKey.KeyEquals(key))
						{
							CertificateKeyPair pair = new CertificateKeyPair();
							pair.key = GetEntry(i).keyHandle;
							pair.certificate = GetEntry(j).certificate;
							GetEntry(j).keyPairEntry = pair;
							// Clearing the bare certificate turns the entry into a pair and keeps
							// later keys from matching it again.
							GetEntry(j).certificate = null;
							linked = true;
						}
					}
				}
			}
			return linked;
		}
	}

	/// <summary>A number of coupled variables, representing a key/certificate pair.</summary>
	internal class CertificateEntry2
	{
		/// <summary>
		/// Set alone by AddKey; the other fields describe the other shapes.
		/// </summary>
		public CryptoKeyStore keyHandle;

		public CertificateRecord certificate;

		public Pkcs12Archive pkcs12Archive;

		public byte[] rawBytes = ConnectionDefaults.EmptyBytes;

		public CertificateKeyPair keyPairEntry;

		public CertificateListEntry certificateBag;

		public ShroudedKeyEntry shroudedEntry;

		public CertificateBagEntry bagEntry;
	}

	/// <summary>This class represents a Certificate with a private key.</summary>
	internal class CertificateKeyPair
	{
		public CertificateRecord certificate;

		public CryptoKeyStore key;
	}

	/// <summary>A certificate from a PKCS12 file.  The certificate and private key come from one public/private key pair.</summary>
	internal class Pkcs12Archive
	{
		/// <summary>
		/// Built from certificates[0] by Load, and replaced by SelectBySubject on a subject match.
		/// </summary>
		public CertificateRecord primaryCertificate;

		/// <summary>
		/// Parallel to certificateLocalKeyIds and certificateFriendlyNames; ParseSafeContents
		/// appends to all three for each certificate.
		/// </summary>
		public ObjectList certificates = new ObjectList();

		public ObjectList certificateLocalKeyIds = new ObjectList();

		public ObjectList certificateFriendlyNames = new ObjectList();

		/// <summary>
		/// PEM text of each decrypted key, parallel to keyLocalKeyIds and keyFriendlyNames.
		/// </summary>
		public ObjectList privateKeys = new ObjectList();

		public ObjectList keyLocalKeyIds = new ObjectList();

		public ObjectList keyFriendlyNames = new ObjectList();

		public byte[] rawArchive = ConnectionDefaults.EmptyBytes;

		/// <summary>
		/// Read by DecryptContent; DecryptWithFallback swaps it only for the length of one retry.
		/// </summary>
		private string password = "";

		private string keyAlgorithm = "";

		public CryptoKeyStore privateKey;

		/// <summary>
		/// Empty or null input returns with nothing changed. Otherwise it decodes the PFX, reads
		/// each safe-contents item as plain or encrypted, then picks the primary certificate and a
		/// private key.
		/// </summary>
		public void Load(byte[] data, string password)
		{
			if (data == null || data.Length == 0)
			{
				return;
			}
			if (!ByteUtil.IsDerEncoded(data))
			{
				// Input that is not DER is run through ByteUtil.Decode first, and the decoded
				// bytes are what get parsed and stored.
				data = ByteUtil.Decode(1, data);
			}
			this.password = password;
			PfxPacket pfx = new PfxPacket();
			pfx.Decode(data);
			Asn1Sequence contents = new Asn1Sequence();
			// If the authSafe content is not an octet string, no bags are read and the
			// missing-certificate check below throws.
			if (pfx.AuthSafe.Content.Value is Asn1OctetString)
			{
				contents.Decode(((Asn1OctetString)pfx.AuthSafe.Content.Value).Data);
			}
			for (int i = 0; i < contents.Count(); i++)
			{
				Asn1Item item = (Asn1Item)contents.Get(i);
				if (item.Content.Value is Asn1OctetString)
				{
					ParseSafeContents(((Asn1OctetString)item.Content.Value).Data);
				}
				else if (item.Content.Value is EncryptedData)
				{
					EncryptedData encryptedData = (EncryptedData)item.Content.Value;
					string algorithm = encryptedData.ContentInfo.Algorithm.AlgorithmId.Id;
					Asn1Value parameters = encryptedData.ContentInfo.Algorithm.Parameters;
					byte[] decrypted = DecryptWithFallback(encryptedData.ContentInfo.EncryptedContent.Data, algorithm, parameters);
					ParseSafeContents(decrypted);
				}
			}
			rawArchive = data;
			// Throws when the archive held no usable certificate.
			primaryCertificate = (certificates.Count == 0) ? null : new CertificateRecord((CertificateData)certificates[0]);
			if (primaryCertificate == null)
			{
				throw new CryptoException("error");
			}
			// Takes the first certificate whose local key id finds a non-empty key. Because
			// GetAttributeValue returns "" for a missing id, a certificate and a key that both
			// lack one also match.
			for (int i = 0; i < certificateLocalKeyIds.Count; i++)
			{
				if (!ByteUtil.IsEmpty(FindKeyByLocalId((string)certificateLocalKeyIds[i])))
				{
					privateKey = new CryptoKeyStore();
					KeyFileReader.LoadPemKey(privateKey, FindKeyByLocalId((string)certificateLocalKeyIds[i]));
					break;
				}
			}
		}

		public void AssignFirstPrivateKey()
		{
			if (privateKey == null && privateKeys.Count > 0)
			{
				privateKey = new CryptoKeyStore();
				KeyFileReader.LoadPemKey(privateKey, (string)privateKeys[0]);
			}
		}

		/// <summary>
		/// Each item is a bag. Only X.509 certificate bags are kept, and key bags are decrypted to
		/// PKCS#8 and stored as PEM "PRIVATE KEY" text, each appending to its three parallel lists
		/// at once.
		/// </summary>
		private void ParseSafeContents(byte[] data)
		{
			Asn1SetReader bags = new Asn1SetReader();
			bags.Decode(data);
			for (int i = 0; i < bags.Count(); i++)
			{
				Asn1Attribute bag = (Asn1Attribute)bags.Get(i);
				if (bag.BagValue.Value is CertificateBagValue)
				{
					CertificateBagValue certBag = (CertificateBagValue)bag.BagValue.Value;
					if (certBag.CertType.Id.Equals("1.2.840.113549.1.9.22.1"))
					{
						CertificateData cert = new CertificateData();
						cert.Decode(((Asn1OctetBytes)certBag.CertValue.Value).Data);
						certificateLocalKeyIds.Add(GetAttributeValue(bag.BagAttributes.Items, "1.2.840.113549.1.9.21"));
						certificateFriendlyNames.Add(GetAttributeValue(bag.BagAttributes.Items, "1.2.840.113549.1.9.20"));
						certificates.Add(cert);
					}
				}
				else if (bag.BagValue.Value is EncryptedKeyBag)
				{
					keyLocalKeyIds.Add(GetAttributeValue(bag.BagAttributes.Items, "1.2.840.113549.1.9.21"));
					keyFriendlyNames.Add(GetAttributeValue(bag.BagAttributes.Items, "1.2.840.113549.1.9.20"));
					privateKeys.Add(ByteUtil.ToText(ByteUtil.ToPem(DecryptPrivateKey((EncryptedKeyBag)bag.BagValue.Value), "PRIVATE KEY")));
				}
			}
		}

		/// <summary>
		/// localKeyId values with OCTET STRING tag 4 come back as hex. friendlyName values with
		/// BMPString tag 30 are decoded as UTF-16BE with trailing NUL characters trimmed, so bytes
		/// 00 41 00 00 give "A". Any other case yields "".
		/// </summary>
		private string GetAttributeValue(ObjectList attributes, string oid)
		{
			for (int i = 0; i < attributes.Count; i++)
			{
				Asn1AttributeEntry entry = (Asn1AttributeEntry)attributes[i];
				if (entry.AttributeType.Id.Equals(oid))
				{
					Asn1Value value = entry.Values.Get(0);
					byte[] bytes = value.Data;
					if (oid.Equals("1.2.840.113549.1.9.21") && value.Tag == 4)
					{
						return "" + ByteUtil.ToHex(bytes, 0, bytes.Length);
					}
					else if (oid.Equals("1.2.840.113549.1.9.20") && value.Tag == 30)
					{
						string text = ByteUtil.GetString(bytes, "UTF-16BE");
						while (text.Length > 0 && text[(text.Length - 1)] == 0)
						{
							text = ByteUtil.Substring(text, 0, (text.Length - 1));
						}
						return text;
					}
				}
			}
			return "";
		}

		/// <summary>
		/// An empty password can be encoded as "" or as "\0". When the first result is not
		/// well-formed DER, the other form is tried, and its result is kept only if it parses.
		/// </summary>
		private byte[] DecryptWithFallback(byte[] data, string algorithm, Asn1Value parameters)
		{
			byte[] result = DecryptContent(data, algorithm, parameters);
			if (password.Equals("") || password.Equals("\0"))
			{
				if (!DerStream.IsWellFormed(result))
				{
					string savedPassword = password;
					try
					{
						password = password.Equals("") ? "\0" : "";
						byte[] retry = DecryptContent(data, algorithm, parameters);
						if (DerStream.IsWellFormed(retry))
						{
							result = retry;
						}
					}
					catch (Exception)
					{
					}
					finally
					{
						// Restoring the password means later bags start again from the caller's
						// value.
						password = savedPassword;
					}
				}
			}
			return result;
		}

		private byte[] DecryptContent(byte[] data, string algorithm, Asn1Value parameters)
		{
			// PBES2 path: reads the salt, iteration count and PRF from the KDF parameters, and the
			// cipher OID and IV from the scheme; only the listed PRF and ciphers are accepted.
			if (algorithm.Equals("1.2.840.113549.1.5.13"))
			{
				DerStream der = new DerStream(parameters.Data);
				DerStream kdf = der.ReadSubAt(0);
				kdf = kdf.ReadSubAt(1);
				byte[] salt = kdf.ReadValue();
				int iterations = kdf.ReadIntValue();
				// Tag 2 is INTEGER, the optional key length, which is skipped because the cipher
				// name fixes the key size.
				if (kdf.PeekByte() == 2)
				{
					kdf.ReadIntValue();
				}
				string prf = kdf.ReadSub().ReadOid();
				DerStream scheme = der.ReadSubAt(1);
				string cipher = scheme.ReadOid();
				byte[] iv = scheme.ReadValue();
				if (prf.Equals("1.2.840.113549.2.9"))
				{
					prf = "hmacsha256";
				}
				else
				{
					throw new CryptoException(271, "Cannot open certificate store: The specified hash algorithm is not supported for PBES2, oid=" + prf);
				}
				if (cipher.Equals("2.16.840.1.101.3.4.1.42"))
				{
					cipher = "AES-256-CBC";
				}
				else if (cipher.Equals("2.16.840.1.101.3.4.1.2"))
				{
					cipher = "AES-128-CBC";
				}
				else if (cipher.Equals("1.2.840.113549.3.7"))
				{
					cipher = "DES-EDE3-CBC";
				}
				else
				{
					throw new CryptoException(271, "Cannot open certificate store: The specified encryption algorithm is not supported for PBES2, oid=" + cipher);
				}
				return KeyFileReader.DecryptPemPayload(data, password, cipher, salt, false, prf, iterations, iv);
			}
			// Every other algorithm goes through the PKCS#12 PBE path, which is refused with code
			// 9999 in FIPS mode.
			if (ConnectionDefaults.FipsMode)
			{
				throw new CryptoException(9999, "PBES1 algorithm " + algorithm + " is not supported in FIPS mode.");
			}
			// keyBits sets the derived key length, so for example the .3 OID gives 192 bits, a
			// 24-byte key. An unlisted OID leaves 0 and ends at the empty-bytes return below.
			int keyBits = 0;
			if (algorithm.Equals("1.2.840.113549.1.12.1.1"))
			{
				keyBits = 128;
			}
			else if (algorithm.Equals("1.2.840.113549.1.12.1.2"))
			{
				keyBits = 40;
			}
			else if (algorithm.Equals("1.2.840.113549.1.12.1.3"))
			{
				keyBits = 192;
			}
			else if (algorithm.Equals("1.2.840.113549.1.12.1.4"))
			{
				keyBits = 128;
			}
			else if (algorithm.Equals("1.2.840.113549.1.12.1.5"))
			{
				keyBits = 128;
			}
			else if (algorithm.Equals("1.2.840.113549.1.12.1.6"))
			{
				keyBits = 40;
			}
			byte[] encodedParams = parameters.Encode();
			Pkcs12Params pbeParams = new Pkcs12Params();
			pbeParams.Decode(encodedParams);
			Pbkdf2Generator generator = new Pbkdf2Generator();
			generator.SetSalt(pbeParams.Salt.Data);
			generator.SetHashAlgorithm("SHA1");
			generator.SetPassword(password);
			try
			{
				byte[] key = generator.DeriveKey(pbeParams.Iterations.Value, (keyBits / 8));
				// An 8-byte IV is derived from the same salt, password and iteration count.
				byte[] cipherIv = generator.DeriveIv(pbeParams.Iterations.Value, 8);
				CryptoService crypto = new CryptoService();
				string cipherName = "";
				if (algorithm.Equals("1.2.840.113549.1.12.1.1") || algorithm.Equals("1.2.840.113549.1.12.1.2"))
				{
					cipherName = "rc4";
				}
				else if (algorithm.Equals("1.2.840.113549.1.12.1.3") || algorithm.Equals("1.2.840.113549.1.12.1.4"))
				{
					cipherName = "tripledes";
				}
				else if (algorithm.Equals("1.2.840.113549.1.12.1.5") || algorithm.Equals("1.2.840.113549.1.12.1.6"))
				{
					cipherName = "rc2";
				}
				else
				{
					// An unlisted algorithm returns an empty array instead of throwing.
					return ConnectionDefaults.EmptyBytes;
				}
				crypto.InitializeSymmetric(cipherName, key, cipherIv, true, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.PKCS7);
				return crypto.DecryptSymmetricBlock(data, 0, data.Length, true);
			}
			catch (Exception ex)
			{
				// The FIPS-mode code 9999 is rethrown as it is, and every other failure is
				// reported as a wrong password, code 271.
				if (ex is CryptoException && ((CryptoException)ex).GetCode() == 9999)
				{
					throw (CryptoException)ex;
				}
				throw new CryptoException(ex, 271, "Cannot open certificate store: The specified password is not correct.");
			}
		}

		/// <summary>
		/// Returns the PEM text of the first key with an equal id, or "". Callers test the result
		/// with ByteUtil.IsEmpty.
		/// </summary>
		public string FindKeyByLocalId(string localId)
		{
			for (int i = 0; i < keyLocalKeyIds.Count; i++)
			{
				string id = (string)keyLocalKeyIds[i];
				if (id.Equals(localId))
				{
					return (string)privateKeys[i];
				}
			}
			return "";
		}

		/// <summary>
		/// Decrypts the bag and re-encodes the PKCS#8 structure with only version, algorithm and
		/// key, so any other fields are not carried over. Ed keys get version 1 and a public key,
		/// and an unlisted algorithm returns null.
		/// </summary>
		private byte[] DecryptPrivateKey(EncryptedKeyBag bag)
		{
			byte[] decrypted = null;
			if (bag != null)
			{
				string algorithm = bag.Algorithm.AlgorithmId.Id;
				Asn1Value parameters = bag.Algorithm.Parameters;
				decrypted = DecryptWithFallback(bag.EncryptedKey.Data, algorithm, parameters);
			}
			PrivateKeyInfo info = new PrivateKeyInfo();
			try
			{
				info.Decode(decrypted);
			}
			catch (Exception)
			{
				throw new CryptoException(500, "Private key could not be parsed.");
			}
			// keyAlgorithm keeps the algorithm of the most recently decrypted key.
			keyAlgorithm = info.Algorithm.AlgorithmId.Id;
			if (keyAlgorithm.Equals("1.2.840.113549.1.1.1"))
			{
				byte[] rsaKey = ByteUtil.Copy(info.PrivateKey.Data);
				info = new PrivateKeyInfo();
				info.Version.Value = 0;
				info.Algorithm.AlgorithmId.Id = keyAlgorithm;
				info.PrivateKey.Data = rsaKey;
				return ByteUtil.Copy(info.Encode());
			}
			else if (keyAlgorithm.Equals("1.2.840.10040.4.1"))
			{
				byte[] dsaKey = ByteUtil.Copy(info.PrivateKey.Data);
				return ByteUtil.Copy(new PrivateKeyInfo() { Version = { Value = 0 }, Algorithm = info.Algorithm, PrivateKey = { Data = dsaKey } }.Encode());
			}
			else if (keyAlgorithm.Equals("1.2.840.10045.2.1"))
			{
				byte[] ecKey = ByteUtil.Copy(info.PrivateKey.Data);
				return ByteUtil.Copy(new PrivateKeyInfo() { Version = { Value = 0 }, Algorithm = info.Algorithm, PrivateKey = { Data = ecKey } }.Encode());
			}
			else if ((keyAlgorithm.Equals("1.3.101.112") || keyAlgorithm.Equals("1.3.101.113")))
			{
				byte[] edKey = ByteUtil.Copy(info.PrivateKey.Data);
				PrivateKeyInfo edInfo = new PrivateKeyInfo();
				edInfo.Version.Value = 1;
				edInfo.Algorithm = info.Algorithm;
				edInfo.PrivateKey.Data = edKey;
				// When no public key came with an Ed key, it is computed from the private key so
				// the encoding always carries one.
				if ((info.PublicKey == null || info.PublicKey.Length == 0))
				{
					EcCurveInfo curve = new EcCurveInfo();
					curve.SetCurveOid(info.Algorithm.AlgorithmId.Id);
					DerStream keyStream = new DerStream(edKey);
					curve.PrivateKey = keyStream.ReadValue();
					curve.ComputePublicKey();
					DerStream publicStream = new DerStream();
					// Tag 129 is context-specific [1], the public-key field of the version-1
					// private key structure.
					publicStream.WriteBytesWithTag(curve.PublicKey, 129);
					info.PublicKey = publicStream.GetEncoded();
				}
				edInfo.PublicKey = info.PublicKey;
				return ByteUtil.Copy(edInfo.Encode());
			}
			else
			{
				return null;
			}
		}
	}
}
