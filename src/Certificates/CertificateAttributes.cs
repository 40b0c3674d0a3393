namespace Certificates
{
	/// <summary>
	/// Holds the descriptive fields of one stored entry; all strings default to "" and the salt to
	/// an empty array, so getters never return null unless a setter stored one.
	/// </summary>
	internal class CertificateAttributes
	{
		internal CertificateAttributes()
		{
		}

		public string GetLabel()
		{
			return this._label;
		}

		public void SetLabel(string e)
		{
			this._label = e;
		}

		public string GetAlias()
		{
			return this._alias;
		}

		public void SetAlias(string e)
		{
			this._alias = e;
		}

		public byte[] GetSalt()
		{
			return this._salt;
		}

		public void SetSalt(byte[] e)
		{
			// The salt is copied on the way in, so later changes to the caller's array do not
			// reach this object; the getter returns the stored array itself.
			this._salt = ByteArrayHelper.CloneBytes(e);
		}

		public string GetFriendlyName()
		{
			return this._friendlyName;
		}

		public void SetFriendlyName(string e)
		{
			this._friendlyName = e;
		}

		public string GetIssuer()
		{
			return this._issuer;
		}

		public void SetIssuer(string e)
		{
			this._issuer = e;
		}

		public Asn1Io.ChunkList GetKeyInfo()
		{
			return this._keyInfo;
		}

		public void SetKeyInfo(Asn1Io.ChunkList e)
		{
			this._keyInfo = e;
		}

		public string GetSubject()
		{
			return this._subject;
		}

		public void SetSubject(string e)
		{
			this._subject = e;
		}

		public string GetSerialNumber()
		{
			return this._serialNumber;
		}

		public void SetSerialNumber(string e)
		{
			this._serialNumber = e;
		}

		public string GetThumbprint()
		{
			return this._thumbprint;
		}

		public void SetThumbprint(string e)
		{
			this._thumbprint = e;
		}

		public int GetIterationCount()
		{
			return this._iterationCount;
		}

		public void SetIterationCount(int e)
		{
			this._iterationCount = e;
		}

		public string GetOrganization()
		{
			return this._organization;
		}

		public void SetOrganization(string e)
		{
			this._organization = e;
		}

		public string GetCommonName()
		{
			return this._commonName;
		}

		public void SetCommonName(string e)
		{
			this._commonName = e;
		}

		public string GetEmail()
		{
			return this._email;
		}

		public void SetEmail(string e)
		{
			this._email = e;
		}

		public string GetCountry()
		{
			return this._country;
		}

		public void SetCountry(string e)
		{
			this._country = e;
		}

		public string GetLocality()
		{
			return this._locality;
		}

		public void SetLocality(string e)
		{
			this._locality = e;
		}

		public string GetState()
		{
			return this._state;
		}

		public void SetState(string e)
		{
			this._state = e;
		}

		public string GetDescription()
		{
			return this._description;
		}

		public void SetDescription(string e)
		{
			this._description = e;
		}

		public string GetTitle()
		{
			return this._title;
		}

		public void SetTitle(string e)
		{
			this._title = e;
		}

		public bool IsImported()
		{
			return this._imported;
		}

		public void SetImported(bool e)
		{
			this._imported = e;
		}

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
