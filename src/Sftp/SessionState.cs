namespace Sftp
{
	/// <summary>
	/// The proxy ("firewall") settings of a connection: Certificates.FirewallSettings under the
	/// names that the callers in this folder use, with the per-connection enabled flag that the
	/// proxy exception list switches.
	/// </summary>
	internal class SessionState : Certificates.FirewallSettings
	{
		private bool enabled = true;
		private string userAgent = "";
		private string requestUri = "";

		public SessionState() {}

		public string GetUser() { return GetUserName(); }

		public void SetUser(string value) { SetUserName(value); }

		public void SetType(int value) { SetFirewallType(value); }

		public bool IsEnabled() { return enabled; }

		public void SetEnabled(bool value) { enabled = value; }

		/// <summary>
		/// A proxy counts as configured once a type or a host has been set explicitly.
		/// </summary>
		public bool IsConfigured() { return GetFirewallType() != 0 || GetHost().Length > 0; }

		/// <summary>
		/// Active while a connection runs through the proxy.
		/// </summary>
		public bool IsActive() { return IsConnected(); }

		public string GetUserAgent() { return userAgent; }

		public string GetRequestUri() { return requestUri; }
	}
}
