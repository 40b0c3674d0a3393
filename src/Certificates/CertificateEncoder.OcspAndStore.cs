/*
 * Checks a certificate's revocation status over OCSP, orders certificate chains by linking issuer
 * and subject names, and holds a PKCS#12-style store whose entries carry certificates and keys.
 * CheckRevocation reads the responder and issuer URLs from the certificate, finds the issuer in a
 * chain, in supplied text or by download, then posts a request and judges the single response.
 * OrderChain and SortChainCertificates rebuild chain order from name links. Pkcs12Store keeps a
 * list of StoreEntry objects plus a selected index that accessors read through GetCurrentEntry.
 * CertificateBag decodes a PFX with a stored password into parallel lists of certificates, names
 * and PEM key text.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
namespace Certificates
{
	internal partial class CertificateEncoder
	{
		/// <summary>
		/// Returns true when the responder reports the certificate good, or revoked only after
		/// validationDate. throwOnFailure turns the missing-URL, failed-download and empty-response
		/// cases into exceptions. A missing issuer, a response count other than one, a revoked
		/// status not covered by validationDate and an unknown status throw regardless. chain only
		/// decides whether chainSource's chain is searched.
		/// </summary>
		public static bool CheckRevocation(CertificateManager certificate, CertificateManager chainSource, Asn1Io.ChunkList chain, string issuerCertificates, bool throwOnFailure, string validationDate){
			Asn1Io.ChunkList accessInfo = certificate.GetAuthorityInfoAccess();
			// Without authority-info-access data there is no responder to ask.
			if (accessInfo.Count == 0)
			{
				if (throwOnFailure)
				{
					{throw new CngException(280, "OCSP check failed: OCSP is not supported by the certificate.");}
				}
				return false;
			}
			string ocspUrl = "";
			string issuerUrl = "";
			// accessInfo holds flat pairs, method then location, so i steps by two. A later
			// http(s) location for the same method overwrites an earlier one. The loop stops as
			// soon as both URLs are set.
			for (int i = 0; i < accessInfo.Count; i += 2)
			{
				string accessMethod = (string)accessInfo[i];
				GeneralName location = (GeneralName)accessInfo[i + 1];
				// This method supplies the responder URL; the one tested below supplies a URL from
				// which the issuer certificate can be downloaded.
				if (accessMethod.Equals("1.3.6.1.5.5.7.48.1"))
				{
					// Only http and https locations count; other schemes for this method are
					// ignored, which can leave ocspUrl empty.
					if (location.textValue.StartsWith("http://", System.StringComparison.Ordinal) || location.textValue.StartsWith("https://", System.StringComparison.Ordinal))
					{
						ocspUrl = location.textValue;
					}
				}
				if (accessMethod.Equals("1.3.6.1.5.5.7.48.2"))
				{
					if (location.textValue.StartsWith("http://", System.StringComparison.Ordinal) || location.textValue.StartsWith("https://", System.StringComparison.Ordinal))
					{
						issuerUrl = location.textValue;
					}
				}
				if (ocspUrl.Length > 0 && issuerUrl.Length > 0)
				{
					break;
				}
			}
			// The issuer URL is optional, but without a responder URL the check cannot go on.
			if (ocspUrl.Length == 0)
			{
				if (throwOnFailure)
				{
					{throw new CngException(280, "OCSP check failed: OCSP is not supported by the certificate.");}
				}
				return false;
			}
			// The name stored as issuerName is the certificate's issuer, and candidates are
			// compared by their subject name. Changing either side of this comparison changes which
			// chain member is picked.
			string issuerName = NormalizeDistinguishedName(certificate.GetIssuerDistinguishedName());
			CertificateManager issuer = null;
			// The issuer is looked for in three sources, in this order: chainSource's chain (only
			// when chain has more than one element), then the issuerCertificates text, then a
			// download from issuerUrl. In the first two sources, the first subject-name match
			// wins.
			if (chain.Count > 1)
			{
				foreach (CertificateManager candidate in chainSource.GetChain()){
					string candidateName = NormalizeDistinguishedName(candidate.GetSubjectDistinguishedName());
					if (issuerName.Equals(candidateName))
					{
						issuer = candidate;
						break;
					}
				}
			}
			if (issuer == null && !ByteArrayHelper.IsNullOrEmpty(issuerCertificates))
			{
				// issuerCertificates may hold several certificates; each split piece is parsed and
				// its normalized subject name is compared.
				string[] issuerTexts = SplitCertificates(issuerCertificates);
				for (int j = 0; j < issuerTexts.Length; j++)
				{
					CertificateManager candidate = new CertificateManager(7, issuerTexts[j], "", "*");
					string candidateName = NormalizeDistinguishedName(candidate.GetSubjectDistinguishedName());
					if (issuerName.Equals(candidateName))
					{
						issuer = candidate;
						break;
					}
				}
			}
			if (issuer == null && issuerUrl.Length > 0)
			{
				byte[] issuerData = FetchUrl(issuerUrl, null, null);
				if (issuerData == null || issuerData.Length == 0)
				{
					if (throwOnFailure)
					{
						{throw new CngException(280, "Failed to get the Issuer from the url: " + issuerUrl);}
					}
					return false;
				}
				// The downloaded bytes become the issuer without any name comparison.
				issuer = new CertificateManager(7, issuerData, "", "*");
			}
			// Reached when no source produced an issuer, for example no chain match, no matching
			// text and no issuer URL. This throws even when throwOnFailure is false.
			if (issuer == null)
			{
				{throw new CngException(280, "Failed to find the Issuer of the certificate: " + certificate.GetIssuerDistinguishedName());}
			}
			// Exactly one certificate is added to the request, which is why the response check
			// below insists on exactly one single response.
			OcspRequestMessage request = new OcspRequestMessage();
			request.SetCertificateData(issuer.GetCertificateBytes());
			request.AddRequestCertificate(certificate.GetCertificateBytes());
			byte[] requestData = request.BuildRequest();
			// Headers are passed as flat name/value pairs. Unlike the issuer download, which
			// passes null for both, this call sends the request body.
			Asn1Io.ChunkList headers = new Asn1Io.ChunkList();
			headers.Add((object)"Content-Type");
			headers.Add((object)"application/ocsp-request");
			byte[] responseData = FetchUrl(ocspUrl, headers, requestData);
			if (responseData == null || responseData.Length == 0)
			{
				if (throwOnFailure)
				{
					{throw new CngException(280, "Failed to get a valid response from the OCSP server: " + ocspUrl);}
				}
				return false;
			}
			// The parsed result is read back from the same request object.
			request.ParseResponse(responseData);
			Asn1Io.ChunkList responses = request.GetSingleResponses();
			if (responses.Count != 1)
			{
				{throw new CngException(280, "OCSP response doesn't match request");}
			}
			SingleResponse response = (SingleResponse)responses[0];
			// Good falls through to return true. Revoked returns true only when validationDate is
			// set and the revocation time, parsed with format yyyyMMddHHmmss, is later than it.
			// Otherwise Revoked throws with the time and reason, and Unknown throws.
			if (response.Status != (int)OcspCertStatus.Good)
			{
				if (response.Status == (int)OcspCertStatus.Revoked)
				{
					if (!ByteArrayHelper.IsNullOrEmpty(validationDate))
					{
						System.DateTime validationTime = TimeValue.Parse(validationDate);
						if (TimeValue.ParseExact(response.RevocationTime, new string[]{"yyyyMMddHHmmss"}, true).CompareTo(validationTime) > 0)
						{
							return true;
						}
					}
					{throw new CngException(280, "The certificate was revoked. The revocation date is: " + response.RevocationTime + ". Reason: " + response.RevocationReason.ToString());}
				}
				else if (response.Status == (int)OcspCertStatus.Unknown)
				{
					{throw new CngException(280, "Unknown certificate");}
				}
			}
			return true;
		}
		/// <summary>
		/// Tests two X509ChainStatusFlags bits in status. A status with both NotTimeValid and
		/// UntrustedRoot gives the expiry sentence, a CRLF, then the root sentence. A status with
		/// neither gives an empty string, and other flags add nothing.
		/// </summary>
		public static string GetChainErrorMessage(int status){
			string message = "";
			if ((status & (int)X509ChainStatusFlags.NotTimeValid) == (int)X509ChainStatusFlags.NotTimeValid)
			{
				message += "The certificate or one of the certificates in the certificate chain has expired.";
			}
			if ((status & (int)X509ChainStatusFlags.UntrustedRoot) == (int)X509ChainStatusFlags.UntrustedRoot)
			{
				if (message.Length > 0)
				{
					message += "\r\n";
				}
				message += "The certificate or certificate chain is based on an untrusted root.";
			}
			return message;
		}
		/// <summary>
		/// Reorders entries to match OrderChain. The certificates are ordered in a separate list,
		/// then each original entry is written at the index its certificate reached, found with
		/// IndexOf. The copy in original is needed because entries is overwritten while its old
		/// order is still being read.
		/// </summary>
		public static void SortChainCertificates(Asn1Io.ChunkList entries){
			Asn1Io.ChunkList original = new Asn1Io.ChunkList();
			Asn1Io.ChunkList certificates = new Asn1Io.ChunkList();
			for (int i = 0; i < entries.Count; i++)
			{
				certificates.Add((object)((CertificateEntry2)entries[i]).Certificate);
				original.Add(entries[i]);
			}
			OrderChain(certificates);
			for (int i = 0; i < entries.Count; i++)
			{
				int position = certificates.IndexOf((object)((CertificateEntry2)original[i]).Certificate);
				entries.SetAt(original[i], position);
			}
		}
		/// <summary>
		/// Builds the chain by name links around the first certificate. Example: [intermediate,
		/// leaf, root]. The intermediate starts the list and the issuer walk inserts root in front,
		/// giving [root, intermediate]. The subject walk from the last element then appends leaf,
		/// giving [root, intermediate, leaf]. Certificates linked to neither are appended in their
		/// remaining order. The result is copied back into the same list, so callers see it in
		/// place.
		/// </summary>
		public static void OrderChain(Asn1Io.ChunkList certificates){
			if (certificates.Count <= 1)
			{
				return;
			}
			Asn1Io.ChunkList ordered = new Asn1Io.ChunkList();
			ExtendedCertificateOrCertificate current = (ExtendedCertificateOrCertificate)certificates[0];
			certificates.RemoveAt(0);
			ordered.Add((object)current);
			while (true)
			{
				// Each issuer found is inserted at the front, so the list reads issuer first. Each
				// certificate leaves the candidates as it is placed, so a self-issued root cannot
				// match itself and keep the loop going.
				ExtendedCertificateOrCertificate issuer = FindNextChainLink(current, certificates, true);
				if (issuer == null)
				{
					break;
				}
				current = issuer;
				ordered.InsertAt(current, 0);
				certificates.Remove((object)issuer);
			}
			// The subject walk starts from the last element, which is still the original first
			// certificate because issuers went only to the front.
			current = (ExtendedCertificateOrCertificate)ordered[ordered.Count - 1];
			while (true)
			{
				ExtendedCertificateOrCertificate subject = FindNextChainLink(current, certificates, false);
				if (subject == null)
				{
					break;
				}
				current = subject;
				ordered.Add((object)current);
				certificates.Remove((object)subject);
			}
			// Unlinked leftovers keep their relative order after the linked part.
			for (int i = 0; i < certificates.Count; i++)
			{
				ordered.Add(certificates[i]);
			}
			certificates.Clear();
			for (int i = 0; i < ordered.Count; i++)
			{
				certificates.Add(ordered[i]);
			}
		}
		/// <summary>
		/// Compares names in FormatDistinguishedName form. With findIssuer, returns the first
		/// candidate whose subject equals this certificate's issuer; otherwise, the first candidate
		/// whose issuer equals this certificate's subject. The match is taken out of candidates
		/// before it is returned, and null means no link.
		/// </summary>
		private static ExtendedCertificateOrCertificate FindNextChainLink(ExtendedCertificateOrCertificate certificate, Asn1Io.ChunkList candidates, bool findIssuer){
			string subjectName = FormatDistinguishedName(certificate.Certificate.TbsCertificate.Subject.Name);
			string issuerName = FormatDistinguishedName(certificate.Certificate.TbsCertificate.Issuer.Name);
			if (findIssuer)
			{
				for (int i = 0; i < candidates.Count; i++)
				{
					ExtendedCertificateOrCertificate candidate = (ExtendedCertificateOrCertificate)candidates[i];
					string candidateSubject = FormatDistinguishedName(candidate.Certificate.TbsCertificate.Subject.Name);
					if (issuerName.Equals(candidateSubject))
					{
						candidates.RemoveAt(i);
						return candidate;
					}
				}
			}
			else
			{
				for (int i = 0; i < candidates.Count; i++)
				{
					ExtendedCertificateOrCertificate candidate = (ExtendedCertificateOrCertificate)candidates[i];
					string candidateIssuer = FormatDistinguishedName(candidate.Certificate.TbsCertificate.Issuer.Name);
					if (subjectName.Equals(candidateIssuer))
					{
						candidates.RemoveAt(i);
						return candidate;
					}
				}
			}
			return null;
		}
	}
	/// <summary>
	/// Accessors go through GetCurrentEntry, so the selection made by SelectBySubject decides which
	/// entry's certificate and key are read.
	/// </summary>
	internal class Pkcs12Store
	{
		Asn1Io.ChunkList entries = new Asn1Io.ChunkList();
		string subject = "";
		byte[] rawData = ConfigurableProvider.EmptyBytes;
		string sourceText = "";
		CipherParameter storeInfo = new CipherParameter();
		/// <summary>
		/// -1 means no selection; GetCurrentEntry then falls back to the first entry.
		/// </summary>
		int selectedIndex = -1;
		/// <summary>
		/// Written from the status ImportInput reports during the last load; Reset leaves it as is.
		/// </summary>
		int lastStatus = -1;
		/// <summary>
		/// Returns the selected entry when selectedIndex is in range, otherwise the first entry, or
		/// null for an empty store. An out-of-range index therefore acts like no selection.
		/// </summary>
		private StoreEntry GetCurrentEntry(){
			if (selectedIndex >= 0 && selectedIndex < entries.Count)
			{
				return (StoreEntry)entries[selectedIndex];
			}
			if (entries.Count <= 0)
			{
				return null;
			}
			return (StoreEntry)entries[0];
		}
		private StoreEntry GetEntry(int index){
			return (StoreEntry)entries[index];
		}
		/// <summary>
		/// Checks the entry's content fields in a fixed order and returns the certificate of the
		/// first one set. It falls back to the plain Certificate field, which may itself be null.
		/// </summary>
		public CertificateEntry GetCurrentCertificate(){
			StoreEntry entry = GetCurrentEntry();
			if (entry == null)
			{
				return null;
			}
			if (entry.CertificateBag != null)
			{
				return entry.CertificateBag.PrimaryCertificate;
			}
			if (entry.Pair != null)
			{
				return entry.Pair.Certificate;
			}
			if (entry.ShroudedKeyBag != null)
			{
				return entry.ShroudedKeyBag.FirstEntry;
			}
			if (entry.SecretBag != null)
			{
				return entry.SecretBag.ParsedCertificate;
			}
			if (entry.LegacyBag != null)
			{
				return entry.LegacyBag.PrimaryEntry;
			}
			return entry.Certificate;
		}
		/// <summary>
		/// Selection works two ways. With one entry, selectedIndex stays -1 and the bag inside that
		/// entry is changed in place so the matching certificate becomes its primary one. With
		/// several entries, a list of certificate blocks is searched and the hit becomes
		/// selectedIndex. Null, empty or "*" clear the selection.
		/// </summary>
		public void SelectBySubject(string subject){
			selectedIndex = -1;
			this.subject = subject;
			if (subject == null || subject.Length == 0 || subject.Equals("*") || entries.Count == 0)
			{
				return;
			}
			// Each bag kind is handled in turn, so an entry holding more than one kind has each
			// switched. A miss throws for the certificate bag and the shrouded bag but is ignored
			// for the legacy bag.
			if (entries.Count == 1)
			{
				if (((StoreEntry)entries[0]).CertificateBag != null)
				{
					CertificateBag bag = ((StoreEntry)entries[0]).CertificateBag;
					int index = CertificateEncoder.FindCertificateIndex(bag.Certificates, subject);
					if (index >= 0)
					{
						bag.PrimaryCertificate = new CertificateEntry((ExtendedCertificateOrCertificate)bag.Certificates[index]);
						// The certificate's name from FriendlyNames at the same index picks the
						// key blob loaded into PrimaryKey. With no name, the previous key stays.
						if (!ByteArrayHelper.IsNullOrEmpty((string)bag.FriendlyNames[index]))
						{
							CertificateEncoder.ImportKeyText(bag.PrimaryKey, bag.FindKeyByFriendlyName((string)bag.FriendlyNames[index]));
						}
					}
					else
					{
						{throw new CngException(271, "No certificate in the store matches the given subject.");}
					}
				}
				if (((StoreEntry)entries[0]).ShroudedKeyBag != null)
				{
					Pkcs7Store store = ((StoreEntry)entries[0]).ShroudedKeyBag;
					int index = CertificateEncoder.FindCertificateIndex(store.Certificates, subject);
					if (index >= 0)
					{
						store.FirstEntry = new CertificateEntry((ExtendedCertificateOrCertificate)store.Certificates[index]);
					}
					else
					{
						{throw new CngException(271, "No certificate in the store matches the given subject.");}
					}
				}
				if (((StoreEntry)entries[0]).LegacyBag != null)
				{
					BcfksKeyStore keyStore = ((StoreEntry)entries[0]).LegacyBag;
					int index = CertificateEncoder.FindCertificateIndex(keyStore.Certificates, subject);
					if (index >= 0)
					{
						keyStore.PrimaryEntry = new CertificateEntry((ExtendedCertificateOrCertificate)keyStore.Certificates[index]);
						// PrivateKeys is read at the certificate's index, so that list must line
						// up with Certificates.
						CertificateEncoder.ImportKeyText(keyStore.Certificate, (string)keyStore.PrivateKeys[index]);
					}
				}
				return;
			}
			// blocks gets one element per populated field of each entry, in this field order. A
			// key-only entry adds null so it still takes a slot. The index FindCertificateIndex
			// returns is then used directly as an entries index.
			Asn1Io.ChunkList blocks = new Asn1Io.ChunkList();
			for (int i = 0; i < entries.Count; i++)
			{
				StoreEntry entry = (StoreEntry)entries[i];
				if (entry.CertificateBag != null)
				{
					blocks.Add((object)entry.CertificateBag.PrimaryCertificate.CertificateBlock);
				}
				if (entry.Pair != null)
				{
					blocks.Add((object)entry.Pair.Certificate.CertificateBlock);
				}
				if (entry.ShroudedKeyBag != null)
				{
					blocks.Add((object)entry.ShroudedKeyBag.FirstEntry.CertificateBlock);
				}
				if (entry.Certificate != null)
				{
					blocks.Add((object)entry.Certificate.CertificateBlock);
				}
				if (entry.Key != null)
				{
					blocks.Add((object)null);
				}
				if (entry.SecretBag != null)
				{
					blocks.Add((object)entry.SecretBag.ParsedCertificate);
				}
				if (entry.LegacyBag != null)
				{
					blocks.Add((object)entry.LegacyBag.PrimaryEntry);
				}
			}
			selectedIndex = CertificateEncoder.FindCertificateIndex(blocks, subject);
			if (selectedIndex < 0)
			{
				{throw new CngException(271, "No certificate in the store matches the given subject.");}
			}
		}
		/// <summary>
		/// Only a certificate bag keeps raw PFX bytes; other kinds give an empty array.
		/// </summary>
		public byte[] GetCurrentRawData(){
			if (GetCurrentEntry().CertificateBag != null)
			{
				return GetCurrentEntry().CertificateBag.RawData;
			}
			return ConfigurableProvider.EmptyBytes;
		}
		public byte[] GetCurrentCertificateData(){
			if (GetCurrentCertificate() != null)
			{
				return GetCurrentCertificate().GetEncoded();
			}
			return ConfigurableProvider.EmptyBytes;
		}
		public byte[] GetRawData(){
			return rawData;
		}
		/// <summary>
		/// Returns the text decoded from the loaded data when the loader flagged it as a file;
		/// otherwise returns the empty string.
		/// </summary>
		public string GetPasswordText(){
			return sourceText;
		}
		public int GetLastStatus(){
			return lastStatus;
		}
		public bool IsEmpty(){
			return entries.Count == 0;
		}
		public bool HasCertificateBag(){
			return GetCurrentEntry() != null && GetCurrentEntry().CertificateBag != null;
		}
		public bool HasKeyCertificateEntry(){
			return GetCurrentEntry() != null && GetCurrentEntry().Pair != null;
		}
		public bool HasShroudedKeyEntry(){
			return GetCurrentEntry() != null && GetCurrentEntry().ShroudedKeyBag != null;
		}
		public bool HasPlainCertificateEntry(){
			return GetCurrentEntry() != null && GetCurrentEntry().Certificate != null;
		}
		public bool HasPrivateKeyEntry(){
			return GetCurrentEntry() != null && GetCurrentEntry().Key != null;
		}
		public bool HasSecretEntry(){
			return GetCurrentEntry() != null && GetCurrentEntry().SecretBag != null;
		}
		public bool HasLegacyEntry(){
			return GetCurrentEntry() != null && GetCurrentEntry().LegacyBag != null;
		}
		/// <summary>
		/// The Has*Key checks and the Export* methods all act on GetActiveKey, so they follow the
		/// current selection. Each Export* method throws code 288 when the key is of another type
		/// or absent.
		/// </summary>
		public bool HasRsaKey(){
			return GetActiveKey() != null && GetActiveKey().IsRsa();
		}
		public bool HasDsaKey(){
			return GetActiveKey() != null && GetActiveKey().IsDsa();
		}
		public bool HasEcdsaKey(){
			return GetActiveKey() != null && GetActiveKey().IsEcdsa();
		}
		public bool HasEdDsaKey(){
			return GetActiveKey() != null && GetActiveKey().IsEddsa();
		}
		public bool HasPrivateKeyMaterial(){
			return GetActiveKey() != null && GetActiveKey().HasKeyData();
		}
		public System.Security.Cryptography.RSAParameters ExportRsaPublicParameters(){
			if (!HasRsaKey())
			{
				{throw new CngException(288, "Cannot export RSA key.");}
			}
			return GetActiveKey().ExportRsaPublicParameters();
		}
		public System.Security.Cryptography.RSAParameters ExportRsaParameters(){
			if (!HasRsaKey())
			{
				{throw new CngException(288, "Cannot export RSA key.");}
			}
			return GetActiveKey().ExportRsaPrivateParameters();
		}
		public System.Security.Cryptography.DSAParameters ExportDsaPublicParameters(){
			if (!HasDsaKey())
			{
				{throw new CngException(288, "Cannot export DSA key.");}
			}
			return GetActiveKey().ExportDsaPublicParameters();
		}
		public System.Security.Cryptography.DSAParameters ExportDsaParameters(){
			if (!HasDsaKey())
			{
				{throw new CngException(288, "Cannot export DSA key.");}
			}
			return GetActiveKey().ExportDsaPrivateParameters();
		}
		public EcPointUtil ExportEcdsaParameters(){
			if (!HasEcdsaKey())
			{
				{throw new CngException(288, "Cannot export ECDSA key.");}
			}
			return GetActiveKey().ExportEcdsaPrivateParameters();
		}
		/// <summary>
		/// This method returns the public parameters, while ExportEcdsaParameters returns the
		/// private ones.
		/// </summary>
		public EcPointUtil ExportEcdsaPublicParameters(){
			if (!HasEcdsaKey())
			{
				{throw new CngException(288, "Cannot export ECDSA key.");}
			}
			return GetActiveKey().ExportEcdsaPublicParameters();
		}
		public EcPointUtil ExportEdDsaPublicKey(){
			if (!HasEdDsaKey())
			{
				{throw new CngException(288, "Cannot export EdDSA key.");}
			}
			return GetActiveKey().ExportEddsaPublicParameters();
		}
		public EcPointUtil ExportEdDsaKey(){
			if (!HasEdDsaKey())
			{
				{throw new CngException(288, "Cannot export EdDSA key.");}
			}
			return GetActiveKey().ExportEddsaPrivateParameters();
		}
		/// <summary>
		/// Key sources are checked in this order: a standalone key entry, the bag's primary key,
		/// the pair's key, and last the certificate-like objects of the other kinds. Returns null
		/// for an empty store or an entry with nothing set.
		/// </summary>
		public KeyMaterial GetActiveKey(){
			if (HasPrivateKeyEntry())
			{
				return GetCurrentEntry().Key;
			}
			if (HasCertificateBag())
			{
				return GetCurrentEntry().CertificateBag.PrimaryKey;
			}
			if (HasKeyCertificateEntry())
			{
				return GetCurrentEntry().Pair.PrivateKey;
			}
			if (HasShroudedKeyEntry())
			{
				return GetCurrentEntry().ShroudedKeyBag.FirstEntry.X509Cert;
			}
			if (HasPlainCertificateEntry())
			{
				return GetCurrentEntry().Certificate.X509Cert;
			}
			if (HasSecretEntry())
			{
				return GetCurrentEntry().SecretBag.Certificate;
			}
			if (HasLegacyEntry())
			{
				return GetCurrentEntry().LegacyBag.Certificate;
			}
			return null;
		}
		/// <summary>
		/// Clears all loaded content, storeInfo and the selection, but not lastStatus.
		/// </summary>
		public void Reset(){
			entries.Clear();
			subject = "";
			rawData = ConfigurableProvider.EmptyBytes;
			sourceText = "";
			storeInfo.Clear();
			selectedIndex = -1;
		}
		public void LoadFromEncodedString(string encoded){
			LoadFromBytes(ByteArrayHelper.GetBytes(encoded));
		}
		public void LoadFromBytes(byte[] data){
			LoadFromBytesWithPassword(data, "");
		}
		/// <summary>
		/// ImportInput receives this store, the password and storeInfo, and writes a status and a
		/// file flag into the one-element arrays. When the flag is set, data is decoded to text,
		/// and the text is handed to ReadFileBytes, whose result becomes rawData. Otherwise data
		/// itself is kept.
		/// </summary>
		public void LoadFromBytesWithPassword(byte[] data, string password){
			int[] status = new int[1];
			bool[] isFile = new bool[1];
			CertificateEncoder.ImportInput(this, data, password, storeInfo, isFile, status);
			lastStatus = status[0];
			if (isFile[0])
			{
				sourceText = ByteArrayHelper.GetString(data);
				rawData = CertificateEncoder.ReadFileBytes(sourceText);
			}
			else
			{
				rawData = data;
			}
		}
		public void AddEntry(StoreEntry entry){
			entries.Add((object)entry);
		}
		public void AddKeyEntry(KeyMaterial key){
			StoreEntry entry = new StoreEntry();
			entry.Key = key;
			entries.Add((object)entry);
		}
		/// <summary>
		/// Only key entries are compared, by GetKeyName. The first match is removed and later
		/// duplicates stay; no match changes nothing.
		/// </summary>
		public void RemoveEntryByAlias(string alias){
			for (int i = 0; i < entries.Count; i++)
			{
				StoreEntry entry = (StoreEntry)entries[i];
				if (entry.Key != null && entry.Key.GetKeyName().Equals(alias))
				{
					entries.RemoveAt(i);
					return;
				}
			}
		}
		/// <summary>
		/// Same lookup as RemoveEntryByAlias; returns the first matching key or null.
		/// </summary>
		public KeyMaterial GetKeyByAlias(string alias){
			for (int i = 0; i < entries.Count; i++)
			{
				StoreEntry entry = (StoreEntry)entries[i];
				if (entry.Key != null && entry.Key.GetKeyName().Equals(alias))
				{
					return entry.Key;
				}
			}
			return null;
		}
		/// <summary>
		/// Each entry contributes through the first kind set in this else-if order. Bag kinds add a
		/// new CertificateEntry for every certificate they hold. The single-certificate kinds add
		/// their existing object.
		/// </summary>
		public Asn1Io.ChunkList GetCertificateList(){
			Asn1Io.ChunkList result = new Asn1Io.ChunkList();
			for (int i = 0; i < entries.Count; i++)
			{
				StoreEntry entry = (StoreEntry)entries[i];
				if (entry.CertificateBag != null)
				{
					for (int j = 0; j < entry.CertificateBag.Certificates.Count; j++)
					{
						result.Add((object)new CertificateEntry((ExtendedCertificateOrCertificate)entry.CertificateBag.Certificates[j]));
					}
				}
				else if (entry.ShroudedKeyBag != null)
				{
					for (int j = 0; j < entry.ShroudedKeyBag.Certificates.Count; j++)
					{
						result.Add((object)new CertificateEntry((ExtendedCertificateOrCertificate)entry.ShroudedKeyBag.Certificates[j]));
					}
				}
				else if (entry.Certificate != null)
				{
					result.Add((object)entry.Certificate);
				}
				else if (entry.Pair != null)
				{
					result.Add((object)entry.Pair.Certificate);
				}
				else if (entry.SecretBag != null && entry.SecretBag.ParsedCertificate != null)
				{
					result.Add((object)entry.SecretBag.ParsedCertificate);
				}
				else if (entry.LegacyBag != null)
				{
					for (int j = 0; j < entry.LegacyBag.Certificates.Count; j++)
					{
						result.Add((object)new CertificateEntry((ExtendedCertificateOrCertificate)entry.LegacyBag.Certificates[j]));
					}
				}
			}
			return result;
		}
		public string GetStoreLabel(){
			return storeInfo.GetLabel();
		}
		/// <summary>
		/// When parsing matched no key by friendly name, the bag falls back to its first key blob.
		/// </summary>
		public void FillMissingKeyAlias(){
			if (HasCertificateBag())
			{
				GetCurrentEntry().CertificateBag.AssignDefaultKeyName();
			}
		}
		/// <summary>
		/// Pairs each standalone key that has key data with every plain certificate entry whose
		/// certificate matches it. The match test uses a copy of the key, while the pair keeps the
		/// original. Clearing Certificate turns the entry into a pair entry, so a later key cannot
		/// match it again. The key entry itself stays in the list. Returns true if any pair was
		/// formed.
		/// </summary>
		public bool MatchKeysToCertificates(){
			bool matched = false;
			for (int i = 0; i < entries.Count; i++)
			{
				if (GetEntry(i).Key != null && GetEntry(i).Key.HasKeyData())
				{
					KeyMaterial key = GetEntry(i).Key.Copy();
					for (int j = 0; j < entries.Count; j++)
					{
						if (GetEntry(j).Certificate != null && GetEntry(j).Certificate.X509Cert.MatchesKey(key))
						{
							KeyCertificatePair pair = new KeyCertificatePair();
							pair.PrivateKey = GetEntry(i).Key;
							pair.Certificate = GetEntry(j).Certificate;
							GetEntry(j).Pair = pair;
							GetEntry(j).Certificate = null;
							matched = true;
						}
					}
				}
			}
			return matched;
		}
	}
	/// <summary>
	/// Readers check these fields in fixed orders that differ between methods, so which field wins
	/// when several are set depends on the method.
	/// </summary>
	internal class StoreEntry
	{
		public KeyMaterial Key;
		public CertificateEntry Certificate;
		public CertificateBag CertificateBag;
		public KeyCertificatePair Pair;
		public Pkcs7Store ShroudedKeyBag;
		public Pkcs11CertificateStore SecretBag;
		public BcfksKeyStore LegacyBag;
		public byte[] Attributes = ConfigurableProvider.EmptyBytes;
	}
	internal class KeyCertificatePair
	{
		public CertificateEntry Certificate;
		public KeyMaterial PrivateKey;
	}
	/// <summary>
	/// Certificates, FriendlyNames and LocalKeyIds are parallel lists with one element per
	/// certificate. KeyBlobs, KeyFriendlyNames and KeyLocalKeyIds are parallel with one element per
	/// key. Key blobs are PEM text, and names link certificates to keys.
	/// </summary>
	internal class CertificateBag
	{
		public Asn1Io.ChunkList Certificates = new Asn1Io.ChunkList();
		public Asn1Io.ChunkList FriendlyNames = new Asn1Io.ChunkList();
		public Asn1Io.ChunkList LocalKeyIds = new Asn1Io.ChunkList();
		public CertificateEntry PrimaryCertificate;
		public KeyMaterial PrimaryKey;
		public Asn1Io.ChunkList KeyBlobs = new Asn1Io.ChunkList();
		public Asn1Io.ChunkList KeyFriendlyNames = new Asn1Io.ChunkList();
		public Asn1Io.ChunkList KeyLocalKeyIds = new Asn1Io.ChunkList();
		public byte[] RawData = ConfigurableProvider.EmptyBytes;
		/// <summary>
		/// Set by ParseContents and read by the decrypt helpers; DecryptData swaps it only for the
		/// length of one retry.
		/// </summary>
		private string password = "";
		private string keyAlgorithm = "";
		/// <summary>
		/// Non-DER input is decoded first, then parsed as a PFX. Only an authSafe given as an octet
		/// string is read. Plain content infos are parsed directly, and encrypted ones are
		/// decrypted with the password first. The first certificate becomes PrimaryCertificate, and
		/// having no certificates at all throws. PrimaryKey comes from the first certificate
		/// friendly name that has a key blob with the same name.
		/// </summary>
		public void ParseContents(byte[] data, string storePassword){
			if (data == null || data.Length == 0)
			{
				return;
			}
			if (!ByteArrayHelper.IsDerEncoded(data))
			{
				data = ByteArrayHelper.Decode(1, data);
			}
			password = storePassword;
			Pkcs12Pfx pfx = new Pkcs12Pfx();
			pfx.DecodeComplete(data);
			ContentInfoSet contentInfos = new ContentInfoSet();
			if (pfx.AuthSafe.ExplicitContent.Inner is OctetStringStream)
			{
				contentInfos.DecodeComplete(((OctetStringStream)pfx.AuthSafe.ExplicitContent.Inner).Content);
			}
			for (int i = 0; i < contentInfos.GetElementCount(); i++)
			{
				ContentInfoBody contentInfo = (ContentInfoBody)contentInfos.GetElement(i);
				if (contentInfo.ExplicitContent.Inner is OctetStringStream)
				{
					ParseSafeContents(((OctetStringStream)contentInfo.ExplicitContent.Inner).Content);
				}
				else if (contentInfo.ExplicitContent.Inner is EncryptedContentInfo)
				{
					EncryptedContentInfo encrypted = (EncryptedContentInfo)contentInfo.ExplicitContent.Inner;
					string algorithm = encrypted.Content2.EncryptionAlgorithm.Algorithm.Oid;
					Asn1Element parameters = encrypted.Content2.EncryptionAlgorithm.Parameters;
					byte[] decrypted = DecryptData(encrypted.Content2.EncryptedContent.Content, algorithm, parameters);
					ParseSafeContents(decrypted);
				}
			}
			// RawData keeps the bytes after any decoding, not the original input.
			RawData = data;
			if (Certificates.Count == 0)
			{
				PrimaryCertificate = null;
			}
			else
			{
				PrimaryCertificate = new CertificateEntry((ExtendedCertificateOrCertificate)Certificates[0]);
			}
			if (PrimaryCertificate == null)
			{
				{throw new CngException("error");}
			}
			for (int i = 0; i < FriendlyNames.Count; i++)
			{
				if (!ByteArrayHelper.IsNullOrEmpty(FindKeyByFriendlyName((string)FriendlyNames[i])))
				{
					PrimaryKey = new KeyMaterial();
					CertificateEncoder.ImportKeyText(PrimaryKey, FindKeyByFriendlyName((string)FriendlyNames[i]));
					break;
				}
			}
		}
		public void AssignDefaultKeyName(){
			if (PrimaryKey == null && KeyBlobs.Count > 0)
			{
				PrimaryKey = new KeyMaterial();
				CertificateEncoder.ImportKeyText(PrimaryKey, (string)KeyBlobs[0]);
			}
		}
		/// <summary>
		/// Cert bags add to the certificate lists only when their certId matches the one type
		/// tested; other cert bags and other bag kinds are skipped. Shrouded key bags are decrypted
		/// and stored as PEM text. Every list of a group is added to together, so indexes stay
		/// aligned.
		/// </summary>
		private void ParseSafeContents(byte[] data){
			SafeBagSet bags = new SafeBagSet();
			bags.DecodeComplete(data);
			for (int i = 0; i < bags.GetElementCount(); i++)
			{
				SafeBag bag = (SafeBag)bags.GetElement(i);
				if (bag.BagValue.Inner is CertBag)
				{
					CertBag certBag = (CertBag)bag.BagValue.Inner;
					if (certBag.CertId.Oid.Equals("1.2.840.113549.1.9.22.1"))
					{
						ExtendedCertificateOrCertificate certificate = new ExtendedCertificateOrCertificate();
						certificate.DecodeComplete(((X509CertValue)certBag.CertValue.Inner).Content);
						FriendlyNames.Add((object)GetAttributeValue(bag.BagAttributes.Elements, "1.2.840.113549.1.9.21"));
						LocalKeyIds.Add((object)GetAttributeValue(bag.BagAttributes.Elements, "1.2.840.113549.1.9.20"));
						Certificates.Add((object)certificate);
					}
				}
				else if (bag.BagValue.Inner is ShroudedKeyBag)
				{
					KeyFriendlyNames.Add((object)GetAttributeValue(bag.BagAttributes.Elements, "1.2.840.113549.1.9.21"));
					KeyLocalKeyIds.Add((object)GetAttributeValue(bag.BagAttributes.Elements, "1.2.840.113549.1.9.20"));
					KeyBlobs.Add((object)ByteArrayHelper.GetText(ByteArrayHelper.ToPem(DecryptShroudedKey((ShroudedKeyBag)bag.BagValue.Inner), "PRIVATE KEY")));
				}
			}
		}
		/// <summary>
		/// Returns the first value of the first attribute with this OID. For the .21 OID, an OCTET
		/// STRING value (tag 4) comes back as hex. For the .20 OID, a BMPString value (tag 30) is
		/// decoded as UTF-16BE and trailing NULs are stripped, so "ab\0\0" gives "ab". Every other
		/// case gives an empty string, which keeps the parallel lists aligned.
		/// </summary>
		private string GetAttributeValue(Asn1Io.ChunkList attributes, string attributeOid){
			for (int i = 0; i < attributes.Count; i++)
			{
				Pkcs12Attribute attribute = (Pkcs12Attribute)attributes[i];
				if (attribute.AttributeType.Oid.Equals(attributeOid))
				{
					Asn1Element element = attribute.AttributeValues.GetElement(0);
					byte[] value = element.Content;
					if (attributeOid.Equals("1.2.840.113549.1.9.21") && element.Tag == 4)
					{
						return ByteArrayHelper.ToHex(value, 0, value.Length).ToString() ?? "";
					}
					if (attributeOid.Equals("1.2.840.113549.1.9.20") && element.Tag == 30)
					{
						string text = ByteArrayHelper.DecodeString(value, "UTF-16BE");
						for (; text.Length > 0 && text[text.Length - 1] == 0; text = ByteArrayHelper.Substring(text, 0, text.Length - 1))
						{
							;
						}
						return text;
					}
				}
			}
			return "";
		}
		/// <summary>
		/// Decrypts with the current password. If that password is empty or a single NUL and the
		/// output is not valid ASN.1, it retries once with the other of those two values. The retry
		/// result is kept only if it parses. Retry errors are swallowed and finally restores the
		/// password, so a failed retry returns the first result.
		/// </summary>
		private byte[] DecryptData(byte[] data, string algorithm, Asn1Element parameters){
			byte[] result = DecryptWithPassword(data, algorithm, parameters);
			if (password.Equals("") || password.Equals("\0"))
			{
				if (!AsnBuffer.IsValid(result))
				{
					string savedPassword = password;
					try
					{
						password = password.Equals("") ? "\0" : "";
						byte[] retry = DecryptWithPassword(data, algorithm, parameters);
						if (AsnBuffer.IsValid(retry))
						{
							result = retry;
						}
					}
					catch (System.Exception)
					{
					}
					finally
					{
						password = savedPassword;
					}
				}
			}
			return result;
		}
		/// <summary>
		/// Handles two families. The PBES2 OID reads its key derivation and cipher from parameters.
		/// The other OIDs use the SHA1 PKCS#12 key generator with a key size per OID. An unlisted
		/// OID leaves keyBits at 0 and matches none of the cipher branches below.
		/// </summary>
		private byte[] DecryptWithPassword(byte[] data, string algorithm, Asn1Element parameters){
			if (algorithm.Equals("1.2.840.113549.1.5.13"))
			{
				AsnBuffer pbesParameters = new AsnBuffer(parameters.Content);
				AsnBuffer kdfParameters = pbesParameters.ReadSubBufferAfter(0).ReadSubBufferAfter(1);
				byte[] salt = kdfParameters.ReadBytes();
				int iterations = kdfParameters.ReadInteger();
				// Tag 2 is INTEGER: an optional integer between the iteration count and the hash
				// identifier is read and discarded.
				if (kdfParameters.PeekByte() == 2)
				{
					kdfParameters.ReadInteger();
				}
				string hashAlgorithm = kdfParameters.ReadSubBuffer().ReadObjectIdString();
				AsnBuffer schemeParameters = pbesParameters.ReadSubBufferAfter(1);
				string cipherName = schemeParameters.ReadObjectIdString();
				byte[] iv = schemeParameters.ReadBytes();
				// Only one hash OID is accepted, renamed for DecryptPrivateKeyCore; any other
				// throws before the cipher is checked.
				if (hashAlgorithm.Equals("1.2.840.113549.2.9"))
				{
					hashAlgorithm = "hmacsha256";
				}
				else
				{
					{throw new CngException(271, "Cannot open certificate store: The specified hash algorithm is not supported for PBES2, oid=" + hashAlgorithm);}
				}
				if (cipherName.Equals("2.16.840.1.101.3.4.1.42"))
				{
					cipherName = "AES-256-CBC";
				}
				else if (cipherName.Equals("2.16.840.1.101.3.4.1.2"))
				{
					cipherName = "AES-128-CBC";
				}
				else if (cipherName.Equals("1.2.840.113549.3.7"))
				{
					cipherName = "DES-EDE3-CBC";
				}
				else
				{
					{throw new CngException(271, "Cannot open certificate store: The specified encryption algorithm is not supported for PBES2, oid=" + cipherName);}
				}
				return CertificateEncoder.DecryptPrivateKeyCore(data, password, cipherName, salt, false, hashAlgorithm, iterations, iv);
			}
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
			byte[] encodedParameters = parameters.GetBytes();
			AlgorithmIdentifierSequence2 pbeParameters = new AlgorithmIdentifierSequence2();
			pbeParameters.DecodeComplete(encodedParameters);
			Pkcs12Generator generator = new Pkcs12Generator();
			generator.SetSalt(pbeParameters.Algorithm.Content);
			generator.SetHashName("SHA1");
			generator.SetPassword(password);
			try
			{
				// Key length in bytes is keyBits / 8, so 192 gives 24 and 40 gives 5. An 8-byte IV
				// is always derived, even for the first two OIDs, whose branch does not use it.
				// Iterations come from pbeParameters.Parameters.Number.
				byte[] key = generator.GenerateKey(pbeParameters.Parameters.Number, keyBits / 8);
				byte[] initVector = generator.GenerateIV(pbeParameters.Parameters.Number, 8);
				if (algorithm.Equals("1.2.840.113549.1.12.1.1") || algorithm.Equals("1.2.840.113549.1.12.1.2"))
				{
					// In FIPS mode this branch refuses, and the catch below rewraps that refusal,
					// like any failure here, as the wrong-password error.
					if (ConfigurableProvider.UseFipsCompliance)
					{
						throw new System.Security.Cryptography.CryptographicException("Error decrypting. RC4 is not supported in FIPS compliance mode.");
					}
					return Rc4Unsupported.Decrypt(data, key);
				}
				else if (algorithm.Equals("1.2.840.113549.1.12.1.3") || algorithm.Equals("1.2.840.113549.1.12.1.4"))
				{
					System.Security.Cryptography.SymmetricAlgorithm tripleDes = CryptoCompat.CreateSymmetricAlgorithm("3des");
					CryptoCompat.SetSymmetricPadding(tripleDes, System.Security.Cryptography.PaddingMode.PKCS7);
					CryptoCompat.SetSymmetricMode(tripleDes, System.Security.Cryptography.CipherMode.CBC);
					return tripleDes.CreateDecryptor(key, initVector).TransformFinalBlock(data, 0, data.Length);
				}
				else if (algorithm.Equals("1.2.840.113549.1.12.1.5") || algorithm.Equals("1.2.840.113549.1.12.1.6"))
				{
					System.Security.Cryptography.SymmetricAlgorithm rc2 = CryptoCompat.CreateSymmetricAlgorithm("rc2");
					CryptoCompat.SetSymmetricPadding(rc2, System.Security.Cryptography.PaddingMode.PKCS7);
					CryptoCompat.SetSymmetricMode(rc2, System.Security.Cryptography.CipherMode.CBC);
					// Setting the key size to keyBits is what separates the 40-bit and 128-bit
					// variants.
					CryptoCompat.SetSymmetricKeySize(rc2, keyBits);
					return rc2.CreateDecryptor(key, initVector).TransformFinalBlock(data, 0, data.Length);
				}
				return ConfigurableProvider.EmptyBytes;
			}
			catch (System.Exception ex)
			{
				{throw new CngException(ex, 271, "Cannot open certificate store: The specified password is not correct.");}
			}
		}
		/// <summary>
		/// Exact, case-sensitive match; returns the blob of the first key with this name, or an
		/// empty string when none matches.
		/// </summary>
		public string FindKeyByFriendlyName(string friendlyName){
			for (int i = 0; i < KeyFriendlyNames.Count; i++)
			{
				if (((string)KeyFriendlyNames[i]).Equals(friendlyName))
				{
					return (string)KeyBlobs[i];
				}
			}
			return "";
		}
		/// <summary>
		/// Decrypts the bag, parses the result, records the key algorithm OID, and re-encodes a
		/// fresh structure for that algorithm. An unrecognized algorithm returns null. A parse
		/// failure becomes code 500.
		/// </summary>
		private byte[] DecryptShroudedKey(ShroudedKeyBag keyBag){
			byte[] decrypted = null;
			if (keyBag != null)
			{
				string algorithm = keyBag.EncryptionAlgorithm.Algorithm.Oid;
				Asn1Element parameters = keyBag.EncryptionAlgorithm.Parameters;
				decrypted = DecryptData(keyBag.EncryptedData.Content, algorithm, parameters);
			}
			CertificationRequest keyInfo = new CertificationRequest();
			try
			{
				keyInfo.DecodeComplete(decrypted);
			}
			catch (System.Exception)
			{
				{throw new CngException(500, "Private key could not be parsed.");}
			}
			keyAlgorithm = keyInfo.Subject.Algorithm.Oid;
			// This branch keeps only the algorithm OID and the key bytes with version 0, so
			// algorithm parameters are not carried over. The next two branches copy the whole
			// Subject instead.
			if (keyAlgorithm.Equals("1.2.840.113549.1.1.1"))
			{
				byte[] keyData = ByteArrayHelper.CloneBytes(keyInfo.PublicKeyInfo.Content);
				keyInfo = new CertificationRequest();
				keyInfo.Version.Number = 0;
				keyInfo.Subject.Algorithm.Oid = keyAlgorithm;
				keyInfo.PublicKeyInfo.Content = keyData;
				return ByteArrayHelper.CloneBytes(keyInfo.GetBytes());
			}
			else if (keyAlgorithm.Equals("1.2.840.10040.4.1"))
			{
				byte[] keyData = ByteArrayHelper.CloneBytes(keyInfo.PublicKeyInfo.Content);
				return ByteArrayHelper.CloneBytes(new CertificationRequest(){Version = {Number = 0}, Subject = keyInfo.Subject, PublicKeyInfo = {Content = keyData}}.GetBytes());
			}
			else if (keyAlgorithm.Equals("1.2.840.10045.2.1"))
			{
				byte[] keyData = ByteArrayHelper.CloneBytes(keyInfo.PublicKeyInfo.Content);
				return ByteArrayHelper.CloneBytes(new CertificationRequest(){Version = {Number = 0}, Subject = keyInfo.Subject, PublicKeyInfo = {Content = keyData}}.GetBytes());
			}
			else if (keyAlgorithm.Equals("1.3.101.112") || keyAlgorithm.Equals("1.3.101.113"))
			{
				byte[] keyData = ByteArrayHelper.CloneBytes(keyInfo.PublicKeyInfo.Content);
				CertificationRequest result = new CertificationRequest(){Version = {Number = 1}, Subject = keyInfo.Subject, PublicKeyInfo = {Content = keyData}};
				if (keyInfo.signature == null || keyInfo.signature.Length == 0)
				{
					EcPointUtil point = new EcPointUtil();
					point.SetCurve(keyInfo.Subject.Algorithm.Oid);
					AsnBuffer reader = new AsnBuffer(keyData);
					point.PrivateKey = reader.ReadBytes();
					point.ComputePublicKey();
					AsnBuffer writer = new AsnBuffer();
					writer.WriteTaggedOctets(point.PublicKey, 129);
					keyInfo.signature = writer.GetEncodedBytes();
				}
				result.signature = keyInfo.signature;
				return ByteArrayHelper.CloneBytes(result.GetBytes());
			}
			return null;
		}
	}
}
