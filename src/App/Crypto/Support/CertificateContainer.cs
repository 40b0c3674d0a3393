/*
 * Holds the entries of a loaded certificate or key store and exposes one of them as the current
 * entry, from which the certificate, raw bytes and private key are read. Loading hands the
 * container to KeyConverter._bdA together with the bytes and password. SelectBySubject then
 * chooses the current entry, or, when there is only one entry, the certificate inside it, and
 * every getter resolves the entry through GetCurrentEntry. Pkcs12Reader parses PKCS#12 data: it
 * walks the content infos, decrypts the encrypted ones with the stored password, and gathers
 * certificates and shrouded keys into index-aligned lists, from which it picks the leaf
 * certificate and its private key.
 */
using System;
using System.Security.Cryptography;

namespace App.Crypto.Support {
internal class CertificateContainer
{
	
	/// <summary>
	/// Entries of the store, each a StoreEntry; which slot of an entry is set decides how each
	/// getter below treats it.
	/// </summary>
	private ArrayHelpers.ObjectList entries = new ArrayHelpers.ObjectList();
    private string subject = "";
    private byte[] rawData = EmptyData._r9;
	private string base64Data = "";
	private ByteBuffer3 encoding = new ByteBuffer3();
	/// <summary>
	/// Index of the selected entry; -1 means none was chosen, and GetCurrentEntry then falls back
	/// to the first entry.
	/// </summary>
	private int currentIndex = -1;
	/// <summary>
	/// Filled from the version out-value of KeyConverter._bdA in LoadFromBytesWithPassword; stays
	/// -1 until a load.
	/// </summary>
	private int formatVersion = -1;
	
	
	/// <summary>
	/// Any out-of-range index, -1 included, gives entries[0] rather than null, so a store with
	/// entries always has a current entry; null comes back only for an empty store.
	/// </summary>
	private StoreEntry GetCurrentEntry() {
		if(currentIndex >= 0 && currentIndex < entries.Count)
			{
				return (StoreEntry)(entries[currentIndex]);
			}
			if(entries.Count > 0) {
				return (StoreEntry)(entries[0]);
			}
			return null;
		}
		
		/// <summary>
		/// Unlike GetCurrentEntry there is no range check, so the index must lie within entries.
		/// </summary>
		private StoreEntry GetEntry(int index)
		{
		    return (StoreEntry)(entries[index]);
		}
	
		
		/// <summary>
		/// Tests the current entry's slots in a fixed order and returns the certificate of the
		/// first one set; a key-only entry ends at entry.Certificate, which is then null. For the
		/// container kinds, the certificate returned is the one SelectBySubject last stored in
		/// them.
		/// </summary>
		public CertificateWrapper GetCurrentCertificate()
		{

		    StoreEntry entry = GetCurrentEntry();
		    if (entry == null) {
		        return null;
			}

			if (entry.Pkcs12Data != null) {
				return entry.Pkcs12Data.LeafCertificate;
			} else if (entry.CertificatePair != null) {
				return entry.CertificatePair.Certificate;
			} else if (entry.CertificateBag != null) {
				return entry.CertificateBag._uDd;
			} else if (entry.SimpleKeyBag != null) {
				return entry.SimpleKeyBag._9Zb;
			} else if (entry.SafeEntry != null) {
				return entry.SafeEntry._j6;
			}
            return entry.Certificate;
        }
	
		
		/// <summary>
		/// With one entry, the match is searched inside that entry and currentIndex stays -1 so
		/// that entry stays current; with several entries, the match picks the entry itself.
		/// </summary>
		public void SelectBySubject(string subject)
		{
		    this.currentIndex = -1;
		    this.subject = subject;

		    // Null, empty or "*", or an empty store, leaves currentIndex at -1, which
		    // GetCurrentEntry reads as the first entry.
		    if ((string.ReferenceEquals(subject, null)) || (subject.Length == 0) || (subject.Equals("*")) || (this.entries.Count == 0))
		    {
		        return;
			}

			if (this.entries.Count == 1)
			{
				// We only have 1 item
				if (((StoreEntry)(this.entries[0])).Pkcs12Data != null)
				{

					Pkcs12Reader reader = ((StoreEntry)(this.entries[0])).Pkcs12Data;

					// A negative result from _BRc is treated as no match.
					int certificateIndex = KeyConverter._BRc(reader.Certificates, subject);

					if (certificateIndex >= 0)
					{


						reader.LeafCertificate = new CertificateWrapper((X509CertificateInfo)(reader.Certificates[certificateIndex]));


						// CertificateFriendlyNames is index-aligned with Certificates, so the same
						// index gives the friendly name; the key stored under that name is loaded
						// into the existing PrivateKey object.
						if (!TextUtilities._HVA((string)(reader.CertificateFriendlyNames[certificateIndex])))
						{
							KeyConverter._aAB(reader.PrivateKey, reader.GetKeyByFriendlyName((string)(reader.CertificateFriendlyNames[certificateIndex])));
						}

					}
					else
					{
						throw new CacheFormatException(271, "No certificate in the store matches the given subject.");
					}


				}

				// These are separate ifs rather than else-ifs, so a single entry with several
				// slots set has each of them updated.
				if (((StoreEntry)(this.entries[0])).CertificateBag != null)
				{


					CertificateBagEntry bag = ((StoreEntry)(this.entries[0])).CertificateBag;

					int bagIndex = KeyConverter._BRc(bag._czC, subject);

					if (bagIndex >= 0)
					{

						bag._uDd = new CertificateWrapper((X509CertificateInfo)(bag._czC[bagIndex]));
					}
					else
					{
						throw new CacheFormatException(271, "No certificate in the store matches the given subject.");

					}

				}

				// When nothing matches, this branch throws nothing and leaves _j6 as it was.
				if (((StoreEntry)(this.entries[0])).SafeEntry != null)
				{


					SafeKeyBagEntry safeEntry = ((StoreEntry)(this.entries[0])).SafeEntry;
					int safeIndex = KeyConverter._BRc(safeEntry._p9C, subject);
					if (safeIndex >= 0)
					{
						safeEntry._j6 = new CertificateWrapper((X509CertificateInfo)(safeEntry._p9C[safeIndex]));
						KeyConverter._aAB(safeEntry._vA, (string)(safeEntry._9ic[safeIndex]));
					}

				}

				return;

			}

			// Each entry is expected to add one name so that the position found below equals the
			// entry's index; a key-only entry adds null to keep its place. Example: entries
			// [key-only, cert A, cert B] with a subject matching B give names [null, A, B] and
			// currentIndex 2.
			ArrayHelpers.ObjectList names = new ArrayHelpers.ObjectList();
			for (int i = 0; i < this.entries.Count; i++)
			{
				StoreEntry entry = (StoreEntry)(this.entries[i]);
				if (entry.Pkcs12Data != null)
				{
					names.Add(entry.Pkcs12Data.LeafCertificate._uld);
				}
				if (entry.CertificatePair != null)
				{
					names.Add(entry.CertificatePair.Certificate._uld);
				}
				if (entry.CertificateBag != null)
				{
					names.Add(entry.CertificateBag._uDd._uld);
				}
				if (entry.Certificate != null)
				{
					names.Add(entry.Certificate._uld);
				}
				if (entry.Key != null)
				{
					names.Add(null);
				}
                if (entry.SimpleKeyBag != null) {
                    names.Add(entry.SimpleKeyBag._9Zb);
                }
                if (entry.SafeEntry != null)
				{
					names.Add(entry.SafeEntry._j6);
				}
			}

			// A failed match leaves currentIndex negative before the throw, so afterwards
			// entries[0] counts as current.
			this.currentIndex = KeyConverter._BRc(names, subject);
			if (this.currentIndex < 0)
			{
				throw new CacheFormatException(271, "No certificate in the store matches the given subject.");

			}
		}
		
		
		/// <summary>
		/// Only a PKCS#12 entry keeps the bytes it was parsed from; any other entry, or an empty
		/// store, gives the shared empty array.
		/// </summary>
		public byte[] GetCurrentStoreData()
		{



			if (GetCurrentEntry() != null && GetCurrentEntry().Pkcs12Data != null)
			{
				return GetCurrentEntry().Pkcs12Data.RawData;

			}
			return EmptyData._r9;

		}
		
		/// <summary>
		/// The certificate is encoded by its _nd; an entry without a certificate, such as a
		/// key-only one, gives the empty array.
		/// </summary>
		public byte[] GetCurrentCertificateRaw() {
            if (this.GetCurrentCertificate() != null) {
                return this.GetCurrentCertificate()._nd();
            } else {
                return EmptyData._r9;
            }
        }
		
		public byte[] GetRawData()
		{
		    return this.rawData;
		}

		public string GetBase64Data() {
            return base64Data;
        }

        public int GetFormatVersion() {
            return formatVersion;
        }
	
		
		public bool IsEmpty() {
			return (entries.Count == 0);
		}

		/// <summary>
		/// Each IsCurrent* test checks one slot of the current entry, so more than one can be true
		/// for an entry with several slots set.
		/// </summary>
		public bool IsCurrentPkcs12Entry() {
			return GetCurrentEntry() != null && GetCurrentEntry().Pkcs12Data != null;
		}

		public bool IsCurrentKeyPair() {
			return GetCurrentEntry() != null && GetCurrentEntry().CertificatePair != null;
		}

		public bool IsCurrentChainEntry() {
			return GetCurrentEntry() != null && GetCurrentEntry().CertificateBag != null;
		}
		
		public bool IsCurrentCertificateOnly() {
			return GetCurrentEntry() != null && GetCurrentEntry().Certificate != null;
		}

		public bool IsCurrentKeyOnly() {
			return GetCurrentEntry() != null && GetCurrentEntry().Key != null;
		}

		public bool IsCurrentSimpleEntry() {
			return GetCurrentEntry() != null && GetCurrentEntry().SimpleKeyBag != null;
		}
		
		public bool IsCurrentSafeEntry() {
		    return GetCurrentEntry() != null && GetCurrentEntry().SafeEntry != null;
		}
		
		/// <summary>
		/// The Has* checks ask the active key for its algorithm and are false when there is no
		/// active key; the Export methods below throw code 288 in that case.
		/// </summary>
		public bool HasRsaKey() {
		    return GetActiveKey() != null && GetActiveKey()._0eC();
		}
		
		public bool HasDsaKey() {
		    return GetActiveKey() != null && GetActiveKey()._B9B();
		}
		
		public bool HasEcdsaKey() {
		    return GetActiveKey() != null && GetActiveKey()._Q2A();
		}

		public bool HasEdDsaKey() {
		    return GetActiveKey() != null && GetActiveKey()._pCA();
		}

		public bool HasAnyKey() {
		    return GetActiveKey() != null && GetActiveKey()._sL();
		}
		
		public RSAParameters ExportRsaParameters()
		{
		    if (!HasRsaKey())
		    {
		        throw new CacheFormatException(288, "Cannot export RSA key.");

			}

			return GetActiveKey()._bjA();

		}
		
		public RSAParameters ExportRsaPrivateParameters() {
			if(!HasRsaKey()) {
				throw new CacheFormatException(288, "Cannot export RSA key.");
			}
			return GetActiveKey()._seb();
		}

		public DSAParameters ExportDsaParameters() {
			if(!HasDsaKey()) {
				throw new CacheFormatException(288, "Cannot export DSA key.");
			}
			return GetActiveKey()._W0B();
		}

		public DSAParameters ExportDsaPrivateParameters() {
			if (!HasDsaKey()) {
				throw new CacheFormatException(288, "Cannot export DSA key.");
			}
			return GetActiveKey()._Kwc();
		}

		public AsnKeyBuilder ExportEcdsaPublicKey() {
			if (!HasEcdsaKey()) {
				throw new CacheFormatException(288, "Cannot export ECDSA key.");
			}
			return GetActiveKey()._n6b();
		}

		public AsnKeyBuilder ExportEcdsaPrivateKey() {
		    if (!HasEcdsaKey()) {
				throw new CacheFormatException(288, "Cannot export ECDSA key.");
			}
			return GetActiveKey()._vj();
		}
		
		public AsnKeyBuilder ExportEdDsaPublicKey() {
		    if (!HasEdDsaKey()) {
				throw new CacheFormatException(288, "Cannot export EdDSA key.");
			}
			return GetActiveKey()._opC();
		}
		
		public AsnKeyBuilder ExportEdDsaPrivateKey() {
		    if (!HasEdDsaKey()) {
				throw new CacheFormatException(288, "Cannot export EdDSA key.");
			}
			return GetActiveKey().GetEdPrivateKey();
		}
		
		/// <summary>
		/// The slot order here starts with the bare key, unlike GetCurrentCertificate; for the
		/// certificate-bag and certificate-only kinds, the key is the one carried by the
		/// certificate (_oYC).
		/// </summary>
		public KeyAlgorithmSpec GetActiveKey()
		{
		    if (this.IsCurrentKeyOnly())
		    {
			    return this.GetCurrentEntry().Key;
			}

			if (this.IsCurrentPkcs12Entry())
			{
			    return this.GetCurrentEntry().Pkcs12Data.PrivateKey;
			}

			if (this.IsCurrentKeyPair())
			{
			    return this.GetCurrentEntry().CertificatePair.Key;
			}

			if (this.IsCurrentChainEntry())
			{
			    return this.GetCurrentEntry().CertificateBag._uDd._oYC;
			}

			if (this.IsCurrentCertificateOnly())
			{
			    return this.GetCurrentEntry().Certificate._oYC;
			}

			if (this.IsCurrentSimpleEntry()) {
				return this.GetCurrentEntry().SimpleKeyBag._9ZA;
			}

			if (this.IsCurrentSafeEntry())
			{
			    return this.GetCurrentEntry().SafeEntry._vA;
			}

			return null;
		}
		
		/// <summary>
		/// Drops all entries, the selected subject and the loaded bytes, and resets the encoding
		/// and the selection.
		/// </summary>
		public void Clear()
		{
		    this.entries.Clear();
		    this.subject = "";
		    this.rawData = EmptyData._r9;
		    this.base64Data = "";
		    this.encoding._4wA();
		    this.currentIndex = -1;
		}
	
		
		/// <summary>
		/// The string is turned into bytes by TextUtilities._VhA and loaded with an empty password.
		/// </summary>
		public void LoadFromBase64(string data)
		{
		    LoadFromBytes(TextUtilities._VhA(data));
		}
		
		public void LoadFromBytes(byte[] data)
		{
		    LoadFromBytesWithPassword(data, "");
		}
		
		/// <summary>
		/// _bdA reports back through one-element arrays: version[0] becomes formatVersion, and
		/// isText[0] tells whether the input was text. Text input keeps its text in base64Data and
		/// the bytes derived from it by _PMA in rawData; binary input is kept as given.
		/// </summary>
		public void LoadFromBytesWithPassword(byte[] data, string password)
		{
		    int[] version = new int[1];
		    bool[] isText = new bool[1];
		    KeyConverter._bdA(this, data, password, this.encoding, isText, version);
		    this.formatVersion = version[0];
		    if (isText[0])
		    {
		        this.base64Data = TextUtilities._LqA(data);
		        this.rawData = KeyConverter._PMA(this.base64Data);

			}
			else
			{
				this.rawData = data;

			}
		}
		
		
		public void AddEntry(StoreEntry entry)
		{
		    this.entries.Add(entry);
		}
		
		/// <summary>
		/// Wraps the key in a key-only entry, the kind that RemoveKey, FindKey and
		/// LinkKeyCertificatePairs look at.
		/// </summary>
		public void AddKey(KeyAlgorithmSpec key)
		{
		    StoreEntry entry = new StoreEntry();
		    entry.Key = key;
		    this.entries.Add(entry);
		}
		
		/// <summary>
		/// Removes only the first key-only entry whose _KrB equals keyId; keys held inside other
		/// kinds of entry are not searched. The break ends the loop right after the removal shifts
		/// the later entries down.
		/// </summary>
		public void RemoveKey(string keyId)
		{
		    for (int i = 0; i < this.entries.Count; i++)
		    {
		        StoreEntry entry = (StoreEntry)(this.entries[i]);
		        if ((entry.Key != null) && (entry.Key._KrB().Equals(keyId)))
		        {
		            this.entries.RemoveAt(i);
		            break;
		        }
		    }
		}
		
		/// <summary>
		/// Uses the same match rule as RemoveKey and returns null when no key-only entry matches.
		/// </summary>
		public KeyAlgorithmSpec FindKey(string keyId)
		{
		    KeyAlgorithmSpec found = null;
		    for (int i = 0; i < this.entries.Count; i++) {
		        StoreEntry entry = (StoreEntry)(this.entries[i]);

		        if ((entry.Key != null) && (entry.Key._KrB().Equals(keyId))) {
		            found = entry.Key;
		            break;
		        }
		    }
		    return found;
		}
	
		
		/// <summary>
		/// Takes one branch per entry, in the order PKCS#12, bag, certificate, pair, simple bag,
		/// safe bag. The list-based kinds contribute all the certificates they hold, each in a new
		/// CertificateWrapper. The single-certificate kinds add their existing wrapper, and a
		/// simple bag adds one only when its certificate is set.
		/// </summary>
		public ArrayHelpers.ObjectList GetCertificates()
		{
		    ArrayHelpers.ObjectList certificates = new ArrayHelpers.ObjectList();
		    
		    for (int i = 0; i < this.entries.Count; i++)
		    {

		        StoreEntry entry = (StoreEntry)(this.entries[i]);

				if (entry.Pkcs12Data != null)
				{
				    for (int j = 0; j < entry.Pkcs12Data.Certificates.Count; j++)
				    {
				        X509CertificateInfo info = (X509CertificateInfo)entry.Pkcs12Data.Certificates[j];
				        certificates.Add(new CertificateWrapper(info));
				    }

				}
				else if (entry.CertificateBag != null)
				{
				    for (int j = 0; j < entry.CertificateBag._czC.Count; j++)
				    {
				        X509CertificateInfo info = (X509CertificateInfo)entry.CertificateBag._czC[j];
				        certificates.Add(new CertificateWrapper(info));
				    }

				}
				else if (entry.Certificate != null)
				{
				    certificates.Add(entry.Certificate);

				}
				else if (entry.CertificatePair != null)
				{
				    certificates.Add(entry.CertificatePair.Certificate);

				}
				else if ((entry.SimpleKeyBag != null) && (entry.SimpleKeyBag._9Zb != null))
				{
				    certificates.Add(entry.SimpleKeyBag._9Zb);

				}
				else if (entry.SafeEntry != null)
				{
				    for (int j = 0; j < entry.SafeEntry._p9C.Count; j++)
				    {
				        X509CertificateInfo info = (X509CertificateInfo)entry.SafeEntry._p9C[j];
				        certificates.Add(new CertificateWrapper(info));
				    }

				}
			}

			return certificates;
		}
	
		
		public string GetEncodingName()
		{
			return this.encoding._QIC();
		}
		
		
		/// <summary>
		/// Only a PKCS#12 entry is touched; EnsureDefaultKey fills PrivateKey with the first key
		/// when Load picked none.
		/// </summary>
		public void EnsureKeyAssigned()
		{
		    if (this.IsCurrentPkcs12Entry())
		    {
		        this.GetCurrentEntry().Pkcs12Data.EnsureDefaultKey();
			}
		}
		
		/// <summary>
		/// For each key-only entry whose key passes _sL, _aNA gives a key that _17A compares with
		/// the key of each certificate-only entry. A match turns that certificate entry into a pair
		/// entry and clears its Certificate, so it cannot match again; the key entry itself stays
		/// in the list. Example: [key K, cert C matching K] becomes [key K, pair(K, C)] and the
		/// method returns true.
		/// </summary>
		public bool LinkKeyCertificatePairs()
		{
		    bool linked = false;
		    for (int i = 0; i < this.entries.Count; i++)
		    {
		        if ((this.GetEntry(i).Key != null) && (this.GetEntry(i).Key._sL()))
		        {
		            KeyAlgorithmSpec publicKey = this.GetEntry(i).Key._aNA();
		            for (int j = 0; j < this.entries.Count; j++) {
		                if ((this.GetEntry(j).Certificate != null) && (this.GetEntry(j).Certificate._oYC._17A(publicKey))) {
		                    KeyCertificatePair pair = new KeyCertificatePair();
		                    pair.Key = this.GetEntry(i).Key;
		                    pair.Certificate = this.GetEntry(j).Certificate;
		                    this.GetEntry(j).CertificatePair = pair;
							this.GetEntry(j).Certificate = null;
							linked = true;
						}
					}

				}
			}

			return linked;
		}
	
	//---- Support classes -------
	
}

	
/// <summary>
/// One slot per kind of store item; GetCurrentCertificate and GetActiveKey test the slots in fixed
/// orders and use the first one that is set.
/// </summary>
internal class StoreEntry
{
	
	public KeyAlgorithmSpec Key;
	public CertificateWrapper Certificate;
	public Pkcs12Reader Pkcs12Data;
	public KeyCertificatePair CertificatePair;
	public CertificateBagEntry CertificateBag;
	public SimpleKeyBagEntry SimpleKeyBag;
	public SafeKeyBagEntry SafeEntry;

    public byte[] Data = EmptyData._r9;
}

internal class KeyCertificatePair
    {
	
	public CertificateWrapper Certificate;
	public KeyAlgorithmSpec Key;

}

/// <summary>
/// Parses PKCS#12 bytes and keeps the certificates and decrypted keys; the password given to Load
/// is kept in a field for the decryption helpers.
/// </summary>
internal class Pkcs12Reader
    {
	
	public CertificateWrapper LeafCertificate;
	public KeyAlgorithmSpec PrivateKey;
	
	/// <summary>
	/// Empty or null input leaves the reader unchanged. Data that fails _fZB is first converted
	/// with _oqc(1, data), and the password is stored before parsing because DecryptBag reads it
	/// from the field.
	/// </summary>
	public void Load(byte[] data, string password)
	{
	    if ((data == null) || (data.Length == 0))
	    {
	        return;
	    }
	    if (!TextUtilities._fZB(data))
	    {
	        data = TextUtilities._oqc(1, data);
	    }
	    this.password = password;
	    ContentInfo contentInfo = new ContentInfo();
	    contentInfo._3kc(data);
	    AsnSequence contents = new AsnSequence();
	    // Only outer content of the octet-string kind is read; otherwise the list stays empty, no
	    // certificates are found and the error below is thrown.
	    if (contentInfo._L1c._qPb._00A is OctetStringContent)
	    {
	        contents._3kc(((OctetStringContent)(contentInfo._L1c._qPb._00A))._aBA);
	    }
	    for (int i = 0; i < contents._K1B(); i++)
	    {
	        ContentEntry entry = (ContentEntry)(contents._kxB(i));
	        // Plain contents go straight to ParseSafeContents, while encrypted ones are first
	        // decrypted with the algorithm and parameters they name.
	        if (entry._qPb._00A is OctetStringContent)
	        {
	            ParseSafeContents(((OctetStringContent)(entry._qPb._00A))._aBA);
	            continue;
	        }
	        if (entry._qPb._00A is EncryptedContentInfo)
	        {
	            string algorithm = ((EncryptedContentInfo)(entry._qPb._00A))._obd._Mkd._FgC._L1A;
	            Asn1Value parameters = ((EncryptedContentInfo)(entry._qPb._00A))._obd._Mkd._MCb;
	            byte[] decrypted = DecryptWithFallback(((EncryptedContentInfo)(entry._qPb._00A))._obd._hVc._aBA, algorithm, parameters);
	            ParseSafeContents(decrypted);
	        }

	    }
	    this.RawData = data;
	    // The first certificate collected becomes the leaf.
	    this.LeafCertificate = ((this.Certificates.Count == 0) ? null : new CertificateWrapper((X509CertificateInfo)(this.Certificates[0])));
	    if (this.LeafCertificate == null)
	    {
	        throw new CacheFormatException("error");
	    }
	    // The first certificate friendly name whose matching key value passes the _HVA check
	    // decides PrivateKey; when none does, PrivateKey stays null until EnsureDefaultKey is
	    // called.
	    for (int i = 0; i < this.CertificateFriendlyNames.Count; i++)
	    {
	        if (!TextUtilities._HVA(GetKeyByFriendlyName((string)(this.CertificateFriendlyNames[i]))))
	        {
	            this.PrivateKey = new KeyAlgorithmSpec();
	            KeyConverter._aAB(this.PrivateKey, GetKeyByFriendlyName((string)(this.CertificateFriendlyNames[i])));
	            return;
	        }

	    }
	}
	
	public void EnsureDefaultKey()
	{
	    if (this.PrivateKey == null && this.KeyValues.Count > 0)
	    {
	        this.PrivateKey = new KeyAlgorithmSpec();
	        KeyConverter._aAB(this.PrivateKey, (string)(this.KeyValues[0]));
	    }
	}
	
	// Other data
	public ArrayHelpers.ObjectList Certificates = new ArrayHelpers.ObjectList();
	/// <summary>
	/// Index-aligned with Certificates, as is CertificateLocalIds: ParseSafeContents adds to all
	/// three for each certificate bag it keeps.
	/// </summary>
	public ArrayHelpers.ObjectList CertificateFriendlyNames = new ArrayHelpers.ObjectList();
	public ArrayHelpers.ObjectList CertificateLocalIds = new ArrayHelpers.ObjectList();
	/// <summary>
	/// KeyValues, KeyFriendlyNames and KeyLocalIds are likewise added to together for each shrouded
	/// key bag, so GetKeyByFriendlyName can read KeyValues at the index of a name.
	/// </summary>
	public ArrayHelpers.ObjectList KeyValues = new ArrayHelpers.ObjectList();
	public ArrayHelpers.ObjectList KeyFriendlyNames = new ArrayHelpers.ObjectList();
	public ArrayHelpers.ObjectList KeyLocalIds = new ArrayHelpers.ObjectList();

	public byte[] RawData = EmptyData._r9;

	private string password = "";
	private string keyAlgorithm = "";
	
	/// <summary>
	/// Only certificate bags whose type OID is 1.2.840.113549.1.9.22.1, and shrouded key bags, are
	/// kept; other bags are skipped.
	/// </summary>
	private void ParseSafeContents(byte[] data)
	{
	    SafeBagList bags = new SafeBagList();
	    bags._3kc(data);
	    for (int i = 0; i < bags._K1B(); i++)
	    {
	        SafeBagEntry bag = (SafeBagEntry)(bags._kxB(i));
	        if (bag._gub._00A is CertificateBagContent)
	        {
	            CertificateBagContent content = (CertificateBagContent)(bag._gub._00A);
	            if (content._xtB._L1A.Equals("1.2.840.113549.1.9.22.1")) {
	                X509CertificateInfo certificate = new X509CertificateInfo();
	                certificate._3kc(((ByteStringValue)(content._2FB._00A))._aBA);

	                CertificateFriendlyNames.Add(this.GetBagAttribute(bag._bHd._WEc, "1.2.840.113549.1.9.21"));
	                CertificateLocalIds.Add(this.GetBagAttribute(bag._bHd._WEc, "1.2.840.113549.1.9.20"));

	                // Save the certificate
	                Certificates.Add(certificate);

	            }
	        }
	        else if (bag._gub._00A is ShroudedKeyBag) {
	            KeyFriendlyNames.Add(this.GetBagAttribute(bag._bHd._WEc, "1.2.840.113549.1.9.21"));
	            KeyLocalIds.Add(this.GetBagAttribute(bag._bHd._WEc, "1.2.840.113549.1.9.20"));
	            // The decrypted key is wrapped by _ZVB with the label PRIVATE KEY and passed
	            // through _O1b before it is stored as a string.
	            KeyValues.Add(TextUtilities._O1b(TextUtilities._ZVB(this.DecryptShroudedKey((ShroudedKeyBag)(bag._gub._00A)), "PRIVATE KEY")));
	        }
		}
				
	}
 	
 	/// <summary>
 	/// Returns the first value of the first matching attribute that has the expected tag: for
 	/// 1.2.840.113549.1.9.21 a tag-4 value is read through _deC, and for 1.2.840.113549.1.9.20 a
 	/// tag-30 value is decoded as UTF-16BE with trailing NUL characters removed. A matching
 	/// attribute with another tag is passed over, and no match gives an empty string.
 	/// </summary>
 	private string GetBagAttribute(ArrayHelpers.ObjectList attributes, string oid)
 	{
 	    for (int i = 0; i < attributes.Count; i++)
 	    {
 	        AttributeEntry2 attribute = (AttributeEntry2)(attributes[i]);
 	        if (attribute._Xfb._L1A.Equals(oid))
 	        {
 	            Asn1Value value = attribute._jUb._kxB(0);
 	            byte[] content = value._aBA;
 	            if (oid.Equals("1.2.840.113549.1.9.21") && value._mMC == 4)
 	            {
 	                return "" + TextUtilities._deC(content, 0, content.Length);
				}

				if (oid.Equals("1.2.840.113549.1.9.20") && value._mMC == 30)
				{
				    var text = TextUtilities._sTb(content, "UTF-16BE");
				    while (text.Length > 0 && text[text.Length - 1] == 0)
				    {
				        text = TextUtilities._X0(text, 0, text.Length - 1);
					}
					return text;
				}
			}

		}
		return "";
	}


	// Decrypt data, use the bag encryption key (bagk)
	// crypto_key = decrypt(bag.encryptedData, bagk)
	
	private byte[] DecryptWithFallback(byte[] data, string algorithm, Asn1Value parameters)
	{
		// The result with the stored password comes first; the retry below only replaces it when
		// that helps.
		byte[] decrypted = this.DecryptBag(data, algorithm, parameters);

		// Try to recode with BMP password if obtained key is not valid DER

		if (this.password.Equals("") || this.password.Equals("\0"))
		{

		    // Only when the password is empty or a single NUL, and _jVB rejects the result, is the
		    // other form tried: "" is retried as "\0" and "\0" as "". The retried output is kept
		    // only if it passes _jVB, exceptions from the retry are dropped, and finally restores
		    // the original password.
		    if (!Asn1Node._jVB(decrypted))
		    {

		        // First, remember original password

		        string originalPassword = this.password;

				// Second, recode password

				try
				{

				    this.password = (this.password.Equals("") ? "\0" : "");

				    byte[] retried = this.DecryptBag(data, algorithm, parameters);
				    if (Asn1Node._jVB(retried))
				    {
				        decrypted = retried;
					}

				    // Keep password unchanged if recoded version is wrong as well
				}
				catch
				{
				}
				finally
				{
				    // Last, return original password back
				    this.password = originalPassword;

				}

			}

		}

		return decrypted;

	}

	/// <summary>
	/// Handles two families: PBES2, whose parameters carry the salt, iteration count, HMAC and
	/// cipher, and the legacy algorithms under 1.2.840.113549.1.12.1, which derive the key and IV
	/// from the password with SHA1.
	/// </summary>
	private byte[] DecryptBag(byte[] data, string algorithm, Asn1Value parameters)
	{
	    Asn1Node parametersNode, kdfParameters;
	    byte[] salt;
	    int iterations;
	    string hashAlgorithm;
	    Asn1Node encryptionScheme;
	    string cipher;
	    byte[] iv;
	    int keySize = 0;

		if (algorithm.Equals("1.2.840.113549.1.5.13")) // PkcsPbes2
		{
			parametersNode = new Asn1Node(parameters._aBA);

			kdfParameters = parametersNode._u7A(0)._u7A(1);
			salt = kdfParameters._Z9C();
			iterations = kdfParameters._6nb();
			if (kdfParameters._pk() == 2)
			{
			    kdfParameters._6nb();
			}

			hashAlgorithm = kdfParameters._WJB()._Q8b();

			encryptionScheme = parametersNode._u7A(1);
			cipher = encryptionScheme._Q8b();
			iv = encryptionScheme._Z9C();

			// Only 1.2.840.113549.2.9 is accepted as the PBES2 hash; any other OID throws code 271
			// naming it.
			if (hashAlgorithm.Equals("1.2.840.113549.2.9")) {
				hashAlgorithm = "hmacsha256";
			} else {
				throw new CacheFormatException(271, "Cannot open certificate store: The specified hash algorithm is not supported for PBES2, oid=" + hashAlgorithm);
			}

            // Maps the cipher OID to the name that KeyConverter.DecryptPemPrivateKey expects; any
            // other OID throws.
            if (cipher.Equals("2.16.840.1.101.3.4.1.42"))
            {
                cipher = "AES-256-CBC";
            }

            else if (cipher.Equals("2.16.840.1.101.3.4.1.2"))
            {
                cipher = "AES-128-CBC";
            }

            else if (cipher.Equals("1.2.840.113549.3.7")) // DES-EDE3-CBC
            {
                cipher = "DES-EDE3-CBC";
            }

            else
            {
                throw new CacheFormatException(271, "Cannot open certificate store: The specified encryption algorithm is not supported for PBES2, oid=" + cipher);
            }

            return KeyConverter.DecryptPemPrivateKey(data, this.password, cipher, salt, false, hashAlgorithm, iterations, iv);

		}

		// Key sizes in bits for the legacy algorithms; an unknown OID keeps 0 and ends at the
		// empty-array return below.
		if (algorithm.Equals("1.2.840.113549.1.12.1.1"))
		{
		    keySize = 128;
		}
		else if (algorithm.Equals("1.2.840.113549.1.12.1.2"))
		{
		    keySize = 40;
		}
		else if (algorithm.Equals("1.2.840.113549.1.12.1.3"))
		{
		    keySize = 192;
		}
		else if (algorithm.Equals("1.2.840.113549.1.12.1.4"))
		{
		    keySize = 128;
		}
		else if (algorithm.Equals("1.2.840.113549.1.12.1.5"))
		{
		    keySize = 128;
		}
		else if (algorithm.Equals("1.2.840.113549.1.12.1.6"))
		{
		    keySize = 40;
		}

		byte[] encodedParameters = parameters._G4b();
		PbeParameters pbe = new PbeParameters();
    		pbe._3kc(encodedParameters);

    		PbkdfDeriver deriver = new PbkdfDeriver();
    		deriver._3Jd(pbe._XdC._aBA);
    		deriver._WIb("SHA1");
    		deriver._qcb(this.password);
    		// Every exception inside this block, the RC4 refusal included, is rethrown as
    		// CacheFormatException 271 saying the password is wrong; errors from the PBES2 branch
    		// above are not wrapped this way.
    		try
    		{
    		        // keySize / 8 gives the key length in bytes, so 40 bits give 5 bytes and 192
    		        // give 24; the IV is always 8 bytes.
    		        byte[] key = deriver._S6c(pbe._Fwc._NfC, keySize / 8);
    		        byte[] initVector = deriver._kp(pbe._Fwc._NfC, 8);
    		        ICryptoTransform transform = null;


    		        // The first two legacy OIDs are decrypted with Rc4Decryptor, and are refused
    		        // when EmptyData._xGC is set.
    		        if (algorithm.Equals("1.2.840.113549.1.12.1.1") ||
    		            algorithm.Equals("1.2.840.113549.1.12.1.2"))
    		        {
    		            if (EmptyData._xGC)
    		            {
    		                throw new CryptographicException("Error decrypting. RC4 is not supported in FIPS compliance mode.");
    		            }
    		            return Rc4Decryptor._shd(data, key);
                        }

                        SymmetricAlgorithm cipherAlgorithm;
                        // 3DES and RC2 both run in CBC mode with PKCS7 padding; RC2 also has its
                        // key size set to keySize.
                        if (algorithm.Equals("1.2.840.113549.1.12.1.3") ||
                             algorithm.Equals("1.2.840.113549.1.12.1.4"))
                        {
                            cipherAlgorithm = CryptoHelper.CreateSymmetricAlgorithm("3des");
                            CryptoHelper.SetPaddingMode(cipherAlgorithm, PaddingMode.PKCS7);
                            CryptoHelper.SetCipherMode(cipherAlgorithm, CipherMode.CBC);

                            transform = cipherAlgorithm.CreateDecryptor(key, initVector);
                            return transform.TransformFinalBlock(data, 0, data.Length);
                        }

                        if (algorithm.Equals("1.2.840.113549.1.12.1.5") ||
                            algorithm.Equals("1.2.840.113549.1.12.1.6"))
                        {
                            cipherAlgorithm = CryptoHelper.CreateSymmetricAlgorithm("rc2");
                            CryptoHelper.SetPaddingMode(cipherAlgorithm, PaddingMode.PKCS7);
                            CryptoHelper.SetCipherMode(cipherAlgorithm, CipherMode.CBC);
                            CryptoHelper.SetSymmetricKeySize(cipherAlgorithm, keySize);
                            transform = cipherAlgorithm.CreateDecryptor(key, initVector);
                            return transform.TransformFinalBlock(data, 0, data.Length);
                        }

                        return EmptyData._r9;

			}

			catch (Exception ex)
			{
			    // Wrap any exceptions into the standard one
			    throw new CacheFormatException(ex, 271, "Cannot open certificate store: The specified password is not correct.");

			}

	}


	/// <summary>
	/// Returns the KeyValues item at the index of the first exactly equal friendly name, or an
	/// empty string.
	/// </summary>
	public string GetKeyByFriendlyName(string friendlyName)
	{

		for (int i = 0; i < this.KeyFriendlyNames.Count; i++)
		{

		    string name = (string)(this.KeyFriendlyNames[i]);
		    if (name.Equals(friendlyName))
		    {
		        return (string)(this.KeyValues[i]);
			}
		}

		return "";
	}
	
	/// <summary>
	/// Decrypts the shrouded key with the same fallback as the bag contents and parses it as
	/// PrivateKeyInfo, turning a parse failure into code 500. The key is then re-encoded according
	/// to its algorithm, and any other algorithm returns null.
	/// </summary>
	private byte[] DecryptShroudedKey(ShroudedKeyBag bag)
	{
		byte[] decrypted = null;

		if (bag != null)
		{
			string algorithm = bag._RW._FgC._L1A;


			Asn1Value parameters = bag._RW._MCb;

			decrypted = this.DecryptWithFallback(bag._31C._aBA, algorithm, parameters);

		}

		PrivateKeyInfo info = new PrivateKeyInfo();

		try
		{
			info._3kc(decrypted);
		}
		catch (Exception)
		{
		    throw new CacheFormatException(500, "Private key could not be parsed.");
		}
		

		this.keyAlgorithm = info._PT._FgC._L1A;

		// For RSA, only the algorithm OID is carried over and the version is 0; both the key bytes
		// and the result pass through _Ybb.
		if (this.keyAlgorithm.Equals("1.2.840.113549.1.1.1"))
		{
		    // RSA

		    byte[] keyData = TextUtilities._Ybb(info._Kkb._aBA);
		    info = new PrivateKeyInfo();
		    info._ebB._NfC = 0;
		    info._PT._FgC._L1A = this.keyAlgorithm;
		    info._Kkb._aBA = keyData;
		    return TextUtilities._Ybb(info._G4b());

		}

		if (this.keyAlgorithm.Equals("1.2.840.10040.4.1"))
		{
		    // DSA

		    byte[] dsaKey = TextUtilities._Ybb(info._Kkb._aBA);
		    // DSA, and EC below, reuse the whole algorithm identifier, parameters included, with
		    // version 0.
		    PrivateKeyInfo dsaInfo = new PrivateKeyInfo();
		    dsaInfo._ebB._NfC = 0;
		    dsaInfo._PT = info._PT;
		    dsaInfo._Kkb._aBA = dsaKey;
		    return TextUtilities._Ybb(dsaInfo._G4b());

		}

		if (this.keyAlgorithm.Equals("1.2.840.10045.2.1"))
		{
		    // EC

		    byte[] ecKey = TextUtilities._Ybb(info._Kkb._aBA);
		    PrivateKeyInfo ecInfo = new PrivateKeyInfo();
		    ecInfo._ebB._NfC = 0;
		    ecInfo._PT = info._PT;
		    ecInfo._Kkb._aBA = ecKey;
		    return TextUtilities._Ybb(ecInfo._G4b());

		}

		// EdDSA uses version 1 and carries the public key; when the key lacks one, it is derived
		// from the private key with AsnKeyBuilder and stored as a node tagged 129.
		if (this.keyAlgorithm.Equals("1.3.101.112") || this.keyAlgorithm.Equals("1.3.101.113"))
		{
		    // EdDSA

		    byte[] edKey = TextUtilities._Ybb(info._Kkb._aBA);
		    PrivateKeyInfo edInfo = new PrivateKeyInfo();
		    edInfo._ebB._NfC = 1;
		    edInfo._PT = info._PT;
		    edInfo._Kkb._aBA = edKey;
		    if (info._uOB == null || info._uOB.Length == 0)
		    {
		        AsnKeyBuilder builder = new AsnKeyBuilder();
		        builder._KPA(info._PT._FgC._L1A);
		        Asn1Node keyNode = new Asn1Node(edKey);
		        builder._RTC = keyNode._Z9C();
		        builder._rTc();
		        Asn1Node publicKeyNode = new Asn1Node();
		        publicKeyNode._PKc(builder._IGB, 129);
		        info._uOB = publicKeyNode._ATc();
		    }
		    edInfo._uOB = info._uOB;
		    return TextUtilities._Ybb(edInfo._G4b());

		}

		return null;

	}

}
}
