namespace App.Crypto.Support
{
	/// <summary>
	/// The GSS-API (Kerberos/SPNEGO) security context of gssapi-with-mic and gssapi-keyex login
	/// under the names the SSH client uses. It is Authentication.SspiAuthenticator, over SSPI;
	/// SshClient reaches it only where EmptyData.IsWindows() holds.
	/// </summary>
	internal class GssContext : Authentication.SspiAuthenticator
	{
		public static bool _7vb() { return IsCachingEnabled(); }

		public static void _m5c(bool value) { SetCachingEnabled(value); }

		public static int _jw() { return GetCacheTtl(); }

		public static void _p9A(int seconds) { SetCacheTtl(seconds); }

		public static void _YId() { ClearExpiredCredentials(); }

		public void _2gd(string securityPackage) { SetPackageName(securityPackage); }

		public bool _GIC() { return IsKerberos(); }

		/// <summary>The domain of the nearest domain controller: the default Kerberos realm.</summary>
		public string _OoA(string serverName) { return GetDomainControllerFor(serverName); }

		public void _4(string user, string domain, string password) { SetIdentity(user, domain, password); }

		public void _7GA(string principal, bool server) { AcquireCredentials(principal, server); }

		public bool _McA(string principal, bool delegation, bool server, byte[] serverToken, out byte[] clientToken)
		{
			return TryNegotiateToken(principal, delegation, server, serverToken, out clientToken);
		}

		public string _WYc() { return GetAuthenticatedUser(); }

		public byte[] _k4c(byte[] data) { return GetMessageSignature(data); }

		public void _oV() { Dispose(); }
	}
}
