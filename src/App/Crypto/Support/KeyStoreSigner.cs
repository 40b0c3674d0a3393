using KeyMaterial = Sftp.CertificateHandle2;

namespace App.Crypto.Support
{
	/// <summary>
	/// Signs with a key that stays in a key store, for public-key login with such a key: a key on a
	/// security key (a PKCS#11 token, store type 20 or 23) through a session on the token's library.
	/// This platform has no other such store, so taking any other key fails and SshClient signs with
	/// the key itself instead (SshTransport.AppendClientSignature).
	/// </summary>
	internal class KeyStoreSigner : Sftp.Pkcs11Session
	{
		private int mechanism;
		private byte[] data;
		private byte[] signature = new byte[0];

		public KeyStoreSigner(object owner, object syncRoot) : base(null, syncRoot)
		{
		}

		/// <summary>Opens the key's token and logs in with its PIN (the store password).</summary>
		public void OpenTokenKey(KeyMaterial value)
		{
			if (!value.IsPkcs11())
			{
				throw new CacheFormatException(SshTransport.NotSupportedError, "Signing through the platform key store is not available on this platform.");
			}
			SelectKey(value);
		}

		/// <summary>The PKCS#11 mechanism (CKM_SHA1_RSA_PKCS 6, CKM_ECDSA 0x1041).</summary>
		public void SetMechanism(int algorithm) { mechanism = algorithm; }

		public void SetDataToSign(byte[] data) { this.data = data; }

		public void SignData() { signature = Sign(mechanism, data); }

		public byte[] GetSignature() { return signature; }

		public bool IsTokenLoggedIn() { return IsLoggedIn(); }

		public void LogoutToken() { Logout(); }

		public void UnloadLibrary() { CloseLibrary(); }
	}
}
