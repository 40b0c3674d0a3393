/*
 * Lazily builds two CertificateHandle2 objects from the constructor's values and caches each one
 * on first request, so repeated calls return the same instance. All four text and value getters
 * read from the secondary handle.
 */
namespace Sftp
{
	class CredentialProfile
	{
		private int _bits;
		private byte[] _key;
		private string _password;
		private byte[] _salt;
		private CertificateHandle2 _primary;
		private CertificateHandle2 _secondary;
		
		public CredentialProfile(int nbits, byte[] key, string password, byte[] salt)
		{
			_bits = nbits;
			_key = key;
			_password = password;
			_salt = salt;
			_primary = null;
			_secondary = null;
		}
		
		public CertificateHandle2 GetPrimary()
		{
			if (_primary == null)
			{
				_primary = new CertificateHandle2(_bits, _key, _password, _salt);
			}
			
			return _primary;
		}
		
		public CertificateHandle2 GetSecondary()
		{
			if (_secondary == null)
			{
				// Built from the salt alone plus fixed arguments; the key, password and bit count
				// play no part in this handle.
				_secondary = new CertificateHandle2(9, _salt, "", "*");
			}
			
			return _secondary;
		}

        public string GetPrimaryText()
        {
            return GetSecondary()._1Nd();
        }

        public string GetSecondaryText()
        {
            return GetSecondary()._1Nd();
        }

        public string GetPrimaryValue()
        {
            return GetSecondary()._uXd();
        }

        public string GetSecondaryValue()
        {
            return GetSecondary()._cWd();
        }
	}
}
