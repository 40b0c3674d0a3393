/*
 * Holds a set of certificate-related properties (names, subject and issuer fields, serial number,
 * thumbprint, salt, iteration count, key info and an imported flag) as plain get/set pairs. Apart
 * from the salt, each value is stored and returned exactly as given, with no validation or
 * conversion.
 */
namespace Certificates
{
	internal class CertificateAttributes
	{
		internal CertificateAttributes()
		{
		}

		public string GetLabel()
		{
			return this._label;
		}

		public void SetLabel(string label)
		{
			this._label = label;
		}

		public string GetAlias()
		{
			return this._alias;
		}

		public void SetAlias(string alias)
		{
			this._alias = alias;
		}

		public byte[] GetSalt()
		{
			return this._salt;
		}

		/// <summary>
		/// Unlike the other setters, the salt goes through ByteArrayHelper.CloneBytes before being
		/// stored; GetSalt hands back the stored array itself, so a caller who changes that array
		/// changes this object's salt.
		/// </summary>
		public void SetSalt(byte[] salt)
		{
			this._salt = ByteArrayHelper.CloneBytes(salt);
		}

		public string GetFriendlyName()
		{
			return this._friendlyName;
		}

		public void SetFriendlyName(string friendlyName)
		{
			this._friendlyName = friendlyName;
		}

		public string GetIssuer()
		{
			return this._issuer;
		}

		public void SetIssuer(string issuer)
		{
			this._issuer = issuer;
		}

		/// <summary>
		/// Returns the stored list itself, so changes made through it are seen by later callers;
		/// SetKeyInfo stores the reference it is given.
		/// </summary>
		public Asn1Io.ChunkList GetKeyInfo()
		{
			return this._keyInfo;
		}

		public void SetKeyInfo(Asn1Io.ChunkList keyInfo)
		{
			this._keyInfo = keyInfo;
		}

		public string GetSubject()
		{
			return this._subject;
		}

		public void SetSubject(string subject)
		{
			this._subject = subject;
		}

		public string GetSerialNumber()
		{
			return this._serialNumber;
		}

		public void SetSerialNumber(string serialNumber)
		{
			this._serialNumber = serialNumber;
		}

		public string GetThumbprint()
		{
			return this._thumbprint;
		}

		public void SetThumbprint(string thumbprint)
		{
			this._thumbprint = thumbprint;
		}

		/// <summary>
		/// Zero until set; the setter accepts any int, including zero or negative values.
		/// </summary>
		public int GetIterationCount()
		{
			return this._iterationCount;
		}

		public void SetIterationCount(int iterationCount)
		{
			this._iterationCount = iterationCount;
		}

		public string GetOrganization()
		{
			return this._organization;
		}

		public void SetOrganization(string organization)
		{
			this._organization = organization;
		}

		public string GetCommonName()
		{
			return this._commonName;
		}

		public void SetCommonName(string commonName)
		{
			this._commonName = commonName;
		}

		public string GetEmail()
		{
			return this._email;
		}

		public void SetEmail(string email)
		{
			this._email = email;
		}

		public string GetCountry()
		{
			return this._country;
		}

		public void SetCountry(string country)
		{
			this._country = country;
		}

		public string GetLocality()
		{
			return this._locality;
		}

		public void SetLocality(string locality)
		{
			this._locality = locality;
		}

		public string GetState()
		{
			return this._state;
		}

		public void SetState(string state)
		{
			this._state = state;
		}

		public string GetDescription()
		{
			return this._description;
		}

		public void SetDescription(string description)
		{
			this._description = description;
		}

		public string GetTitle()
		{
			return this._title;
		}

		public void SetTitle(string title)
		{
			this._title = title;
		}

		public bool IsImported()
		{
			return this._imported;
		}

		public void SetImported(bool imported)
		{
			this._imported = imported;
		}

		/// <summary>
		/// Defaults: every string field starts as the empty string, the salt as
		/// ConfigurableProvider.EmptyBytes, the key info as a fresh ChunkList, the count at zero
		/// and the flag false. No setter rejects null, so a getter can return null after null was
		/// set.
		/// </summary>
		private int _iterationCount;

		private bool _imported;

		private byte[] _salt = ConfigurableProvider.EmptyBytes;

		private string _friendlyName = "";

		private string _issuer = "";

		private string _subject = "";

		private string _serialNumber = "";

		private string _thumbprint = "";

		private string _organization = "";

		private string _commonName = "";

		private string _email = "";

		private string _country = "";

		private string _locality = "";

		private string _state = "";

		private string _title = "";

		private string _description = "";

		private string _label = "";

		private string _alias = "";

		private Asn1Io.ChunkList _keyInfo = new Asn1Io.ChunkList();
	}
}
