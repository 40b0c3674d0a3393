/*
 * Loads a PKCS #7 certificate bundle from bytes or a file, in DER, PEM-marked or "SIGNED DATA"
 * text form. The certificates become Entries, sorted into an issuer chain. FindBySubjectAndHash
 * selects one certificate and fills a descriptor, setting SelectedSubject and LastResult. The
 * static helpers build a signed-data container and add certificates to it. CertificateEntry caches
 * its thumbprints lazily.
 */
using System;
using System.Configuration.Install;
using System.Management;
using System.Windows.Forms;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Security.Cryptography;


namespace Sftp {
	internal class Pkcs7Store: CertificateProvider, ICertificateProvider, System.IDisposable {

		protected internal Pkcs7Store() {}

		public override void Load(int type, byte[] data, string password)
		{
			string path;
			Runtime2.LocalFileInfo file;

			// For type 11 the data holds a file path. A missing file and a read failure are
			// reported with different error codes.
			if (type == 11) {
				path = ByteUtil.GetString(data);
				file = new Runtime2.LocalFileInfo(path);
				if (!file.Exists()) throw new CryptoException(FileOpenErrorCode, "Could not open file ("+file.GetOriginalPath()+").");
				try
				{
					data = KeyFileReader.ReadAllBytes(path);
				}
				catch(Exception)
				{
					throw new CryptoException(FileReadError, "Could not read file ("+file.GetOriginalPath()+").");
				}
			}
			byte[] beginMarker = ByteUtil.GetBytes("-----BEGIN PKCS7-----");
			byte[] endMarker = ByteUtil.GetBytes("-----END PKCS7-----");
			// The begin marker must sit at offset 0. The Base64 body runs from just after the
			// marker and its line breaks to just before the end marker's preceding line breaks.
			// Example: marker, "\r\n", four Base64 characters, "\r\n", end marker; only those four
			// characters are decoded.
			if (ByteBuffer.RegionEquals(beginMarker, 0, data, 0, beginMarker.Length)) {
				int start = beginMarker.Length;
				while (start < data.Length && (data[start] == 13 || data[start] == 10)) start++;
				int end = ByteBuffer.IndexOfBytes(data, endMarker);
				if (end < 0) throw new CryptoException(0, "Cannot find '-----END PKCS7-----' in the P7B file.");
				// end starts one byte before the end marker, so it indexes the last body byte, and
				// the copied length is end-start+1.
				end--;
				while (end >= 0 && (data[end] == 13 || data[end] == 10)) end--;
				data = ByteUtil.Base64ToBytes(ByteUtil.CopyRange(data, start, end-start+1));
			}
			else if (ByteUtil.IsText(data)) {
				string text = ByteUtil.GetString(data);
				int from = text.IndexOf("-----BEGIN PKCS #7 SIGNED DATA-----", StringComparison.Ordinal);
				if (from >= 0) {
					int to = text.IndexOf("-----END PKCS #7 SIGNED DATA-----", from, StringComparison.Ordinal);
					if(to > from) {
						from += "-----BEGIN PKCS #7 SIGNED DATA-----".Length;
						text = ByteUtil.Substring(text, from, to);
						text = text.Replace("\r", "").Replace("\n", "").Replace("\t", "").Replace(" ", "");
						try
						{
							// If Base64 decoding fails, data is left unchanged and still goes to
							// ParseBlob, which then reports its own error.
							byte[] decoded = ByteUtil.FromBase64(text);
							data = decoded;
						}
						catch(Exception)
						{
						}
					}
				}
			}
			ParseBlob(data);
		}

		/// <summary>
		/// Rejects anything whose outer content is not signed data with code 271. Each certificate
		/// gets its subject string as LocalKeyId, and the list is then chained.
		/// </summary>
		private void ParseBlob(byte[] blob) {
			int i;
			CertificateEntry entry;
			Asn1Item item;
			Pkcs7SignedData signedData;

			item = new Asn1Item();
			item.Decode(blob);
			if (!(item.ExplicitContent.InnerValue is Pkcs7SignedData)) throw new CryptoException(271, "Blob is not a correct PKCS7 structure.");
			signedData = (Pkcs7SignedData)item.ExplicitContent.InnerValue;
			for (i = 0; i < signedData.CertificateSet.ItemCount(); i++) {
				entry = new CertificateEntry();
				entry.Certificate = (CertificateData)signedData.CertificateSet.ItemAt(i);
				entry.LocalKeyId = CertificateProvider.GetSubject(entry.Certificate);
				Entries.Add(entry);
			}
			SortChain(Entries);
		}

		/// <summary>
		/// Starts from the first entry, prepends issuers until none is found, then appends
		/// certificates issued by the last one reached. Example: list [B, A, C], where A issued B
		/// and B issued C, gives [A, B, C]. Entries not linked into this single chain are not kept.
		/// </summary>
		private void SortChain(Runtime2.ObjectList list) {
			if (list.Count <= 1) return;

			Runtime2.ObjectList chain = new Runtime2.ObjectList();

			CertificateEntry current = (CertificateEntry)list[0];
			list.RemoveAt(0);
			chain.Add(current);
			while (true) {
				// FindLinked removes each match from the candidate list, so even a self-issued
				// certificate cannot loop forever.
				CertificateEntry issuer = FindLinked(current, list, true);
				if (issuer == null) break;
				current = issuer;
				chain.InsertAt(current, 0);
			}
			// Walks down from the original entry, appending each certificate issued by the current one.
			current = (CertificateEntry)chain[chain.Count - 1];
			while (true) {
				CertificateEntry issued = FindLinked(current, list, false);
				if (issued == null) break;
				current = issued;
				chain.Add(current);

			}
			list.Clear();
			for (int i = 0; i < chain.Count; i++) {
				list.Add(chain[i]);
			}
		}

		/// <summary>
		/// Compares subject and issuer strings exactly and returns the first match. The match is
		/// removed from candidates, which the callers rely on for termination.
		/// </summary>
		private CertificateEntry FindLinked(CertificateEntry current, Runtime2.ObjectList candidates, bool findIssuer) {
			int i;
			string subject;
			string issuer;

			subject = CertificateProvider.GetSubject(current.Certificate);
			issuer = GetIssuer(current.Certificate);

			if (findIssuer) {
				for (i = 0; i < candidates.Count; i++) {
					CertificateEntry candidate = (CertificateEntry)candidates[i];
					string candidateSubject = CertificateProvider.GetSubject(candidate.Certificate);
					if (issuer.Equals(candidateSubject)) {
						candidates.RemoveAt(i);
						return candidate;
					}
				}
			}
			else
			{
				for (i = 0; i < candidates.Count; i++) {
					CertificateEntry candidate = (CertificateEntry)candidates[i];
					string candidateIssuer = GetIssuer(candidate.Certificate);
					if (subject.Equals(candidateIssuer)) {
						candidates.RemoveAt(i);
						return candidate;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Subject "*" picks the last entry. An exact case-insensitive match or a match after
		/// normalization replaces earlier picks. A substring match is used only while nothing has
		/// been found yet.
		/// </summary>
		public override CertificateDescriptor FindBySubjectAndHash(string subject, byte[] hash) {
			int i;
			CertificateEntry entry;
			string entrySubject;
			CertificateEntry found;
			byte[] raw;
			CertificateDescriptor descriptor;

			found = null;
			for (i = 0; i < Entries.Count; i++) {
				entry = (CertificateEntry)Entries[i];
				entrySubject = CertificateProvider.GetSubject(entry.Certificate);
				if (subject.Equals("*")) {
					found = entry;
				}
				else if (ByteUtil.EqualsIgnoreCase(entrySubject, subject) || ByteUtil.EqualsIgnoreCase(KeyFileReader.NormalizeDistinguishedName(entrySubject), KeyFileReader.NormalizeDistinguishedName(subject))) {
						found = entry;
				}
				else if (found == null) {
						if (entrySubject.ToLower(CultureInfo.InvariantCulture).IndexOf(subject.ToLower(CultureInfo.InvariantCulture), StringComparison.Ordinal) > -1 ||
							KeyFileReader.NormalizeDistinguishedName(entrySubject).ToLower(CultureInfo.InvariantCulture).IndexOf((KeyFileReader.NormalizeDistinguishedName(subject.ToLower(CultureInfo.InvariantCulture))), StringComparison.Ordinal) > -1) {
							found = entry;
						}
				}
				// A hash equal to the certificate's raw bytes, after DecryptIfEncrypted, overrides
				// the subject-based choice for that entry.
				if (ByteUtil.BytesEqual(KeyFileReader.DecryptIfEncrypted(hash), GetRawBytes(entry.Certificate))) found = entry;
			}
			// The descriptor is filled from the chosen certificate, including MD5, SHA1 and SHA256
			// hashes of its raw bytes. No match throws code 272.
			descriptor = new CertificateDescriptor();
			if(found != null) {
				SelectedSubject = CertificateProvider.GetSubject(found.Certificate);
				raw = GetRawBytes(found.Certificate);
				descriptor._End(raw);
				descriptor._z9b(GetNotBefore(found.Certificate));
				descriptor._HCc(GetNotAfter(found.Certificate));
				descriptor._IpA(GetKeyUsage(found.Certificate));
				descriptor._c4B(GetIssuer(found.Certificate));
				descriptor._B1A(GetIssuerHex(found.Certificate));
				descriptor._mXd(found.LocalKeyId);
				descriptor._SCC(GetSignatureAlgorithm(found.Certificate));
				descriptor._QGC(GetVersionNumber(found.Certificate));
				descriptor._2gC(GetThumbprint(found.Certificate));
				descriptor._kDA(GetKeyAlgorithm(found.Certificate));
				descriptor._xKb(SelectedSubject);
				descriptor._1e(CertificateProvider.GetSubjectHex(found.Certificate));
				descriptor._3Yb(KeyFileReader.ComputeHashString("MD5", raw));
				descriptor._S5C(KeyFileReader.ComputeHashString("SHA1", raw));
				descriptor._SFA(KeyFileReader.ComputeHashString("SHA256", raw));
				descriptor._uSd(GetVersionName(found.Certificate));
				descriptor._XWA(found.FriendlyName);
			}
			else {
				throw new CryptoException(272, "Cannot find specified certificate.");
			}
			LastResult = descriptor._f0();
			return descriptor;
		}

		/// <summary>
		/// Builds an empty signed-data container. The inner content info has its type OID and
		/// content marked absent, so only the outer type and the certificate set get encoded.
		/// </summary>
		public static Asn1Item CreateEmpty()
		{
			Asn1Item item = new Asn1Item();
			item.ExplicitContent = new ContentData();
			Pkcs7SignedData signedData = new Pkcs7SignedData();
			item.ExplicitContent.InnerValue = signedData;
			signedData.SignedContentInfo.ContentTypeOid.Oid = "1.2.840.113549.1.7.1";
			signedData.SignedContentInfo.ContentTypeOid.SetPresent(false);
			signedData.SignedContentInfo.ExplicitContent.SetPresent(false);
			item.ContentTypeOid.Oid = "1.2.840.113549.1.7.2";
			return item;
		}

		public static void AddCertificate(Asn1Item item, byte[] encoded)
		{
			// Missing containers are created the same way as in CreateEmpty, so this also works on
			// a fresh Asn1Item.
			if(item.ExplicitContent == null) item.ExplicitContent = new ContentData();
			Pkcs7SignedData signedData = (Pkcs7SignedData)item.ExplicitContent.InnerValue;
			if(signedData == null) {
				signedData = new Pkcs7SignedData();
				item.ExplicitContent.InnerValue = signedData;
				signedData.SignedContentInfo.ContentTypeOid.Oid = "1.2.840.113549.1.7.1";
				signedData.SignedContentInfo.ContentTypeOid.SetPresent(false);
				signedData.SignedContentInfo.ExplicitContent.SetPresent(false);
			}
			CertificateData certificate = new CertificateData();
			CertificateAsn asn = new CertificateAsn();
			// The encoded certificate is decoded as DER before being appended to the certificate
			// set.
			asn.Decode(encoded);
			certificate.CertificateStructure = asn;
			signedData.CertificateSet.AddCertificate(certificate);
		}

		/// <summary>
		/// Returns the raw bytes of the first entry whose issuer is another entry's subject and
		/// whose subject issues no other entry. Example: with A issuing B and B issuing C, this
		/// returns C. An empty list, no such entry, or any exception gives null.
		/// </summary>
		public byte[] GetRootCertificate() {
			string[] issuers, subjects;

			if(Entries.Count == 0) return null;

			try {
				issuers = new string[Entries.Count];
				subjects = new string[Entries.Count];
				for(int i = 0; i < Entries.Count; i++) {
					issuers[i] = GetIssuer(((CertificateEntry)Entries[i]).Certificate);
					subjects[i] = CertificateProvider.GetSubject(((CertificateEntry)Entries[i]).Certificate);
				}
				for(int j = 0; j < Entries.Count; j++) {
					bool issuerFound = false, issuesOther = false;
					for(int m = 0; m < Entries.Count; m++) {
						if(m != j) {
							if(!issuerFound && issuers[j].Equals(subjects[m])) issuerFound = true;
							if(!issuesOther && subjects[j].Equals(issuers[m])) issuesOther = true;
						}
					}
					if(issuerFound && !issuesOther) {
						return GetRawBytes(((CertificateEntry)Entries[j]).Certificate);
					}
				}

				return null;
			}
			catch(Exception) {
				return null;
			}

		}
	}
	/// <summary>
	/// A certificate with optional key id and friendly name. An empty thumbprint string means "not
	/// computed yet"; with no certificate, each getter returns "".
	/// </summary>
	internal class CertificateEntry {
		internal string LocalKeyId = "";
		internal string FriendlyName = "";
		internal CertificateData Certificate;
		internal string Md5Thumbprint = "";
		internal string Sha1Thumbprint = "";
		internal string Sha256Thumbprint = "";
		/// <summary>
		/// Each thumbprint is computed on the first call and cached in its field.
		/// </summary>
		public string GetMd5Thumbprint() {
			if (Md5Thumbprint.Length == 0 && Certificate != null) {
				Md5Thumbprint = KeyFileReader.ComputeHashString("MD5", Certificate._ro());
			}
			return Md5Thumbprint;
		}

		public string GetSha1Thumbprint() {
			if (Sha1Thumbprint.Length == 0 && Certificate != null) {
				Sha1Thumbprint = KeyFileReader.ComputeHashString("SHA1", Certificate._ro());
			}
			return Sha1Thumbprint;
		}

		public string GetSha256Thumbprint() {
			if (Sha256Thumbprint.Length == 0 && Certificate != null) {
				Sha256Thumbprint = KeyFileReader.ComputeHashString("SHA256", Certificate._ro());
			}
			return Sha256Thumbprint;
		}
		internal bool Selected;
	}
}
