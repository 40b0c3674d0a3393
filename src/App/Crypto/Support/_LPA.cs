namespace App.Crypto.Support
{
	/// <summary>
	/// The GSS-API (Kerberos/SPNEGO) security context of gssapi-with-mic and gssapi-keyex login.
	/// It needs the platform's security packages (SSPI), which this platform does not provide:
	/// SshClient reaches it only where EmptyData._CYB() holds, and every operation reports that
	/// it is not available. The credential-cache settings are kept.
	/// </summary>
	internal class _LPA
	{
		private static bool cacheCredentials;
		private static int cacheExpiration;
		private string package = "Kerberos";

		private static CacheFormatException NotAvailable()
		{
			return new CacheFormatException(_rmc._0QA, "GSS-API authentication is not available on this platform.");
		}

		public static bool _7vb() { return cacheCredentials; }

		public static void _m5c(bool value) { cacheCredentials = value; }

		public static int _jw() { return cacheExpiration; }

		public static void _p9A(int seconds) { cacheExpiration = seconds; }

		public static void _YId() { }

		public void _2gd(string securityPackage) { package = securityPackage; }

		/// <summary>
		/// Kerberos names need a realm; SPNEGO negotiates its own.
		/// </summary>
		public bool _GIC() { return package == "Kerberos"; }

		public string _OoA(string user) { throw NotAvailable(); }

		public void _4(string user, string domain, string password) { throw NotAvailable(); }

		public void _7GA(string principal, bool server) { throw NotAvailable(); }

		public bool _McA(string principal, bool delegation, bool mutual, byte[] serverToken, out byte[] clientToken)
		{
			clientToken = null;
			throw NotAvailable();
		}

		public string _WYc() { return ""; }

		public byte[] _k4c(byte[] data) { throw NotAvailable(); }

		public void _oV() { }
	}
}
