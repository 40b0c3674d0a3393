using System;

namespace Sftp
{
	/// <summary>
	/// A TLS engine under a connection: the platform one (SecureChannel) or the managed one
	/// (TlsHandshakeContext). SecureTcpClient sets it up through these members before the
	/// handshake starts.
	/// </summary>
	internal interface ISecureStream
	{
		void SetLogger(object logger);

		void SetClientCertificate(CertificateHandle2 certificate);

		/// <summary>A server asks the client for its certificate.</summary>
		void SetVerifyCertificate(bool verify);

		/// <summary>The session (or credentials) of an earlier connection, for reuse.</summary>
		void SetCredentials(object credentials);

		object GetCredentials();

		void ApplyConnectionSettings(SessionCache settings);

		void SetProtocols(int protocols);

		void SetTargetHost(string targetHost);

		void SetReuseSession(bool reuse);

		/// <summary>The peer's certificate is reported with its whole chain.</summary>
		void SetChainAsString(bool chainAsString);

		/// <summary>The enabled cipher suites ("*" for all).</summary>
		void SetCertificateName(string cipherSuites);

		void SetAllowRenegotiation(bool allow);

		/// <summary>Further trusted certificates, a path or PEM text.</summary>
		void SetCaCertificates(string caCertificates);

		object GetSecurityContext();
	}

	/// <summary>
	/// What a TLS engine calls on the socket under it. The platform engine and the managed engine
	/// name the same calls differently; both sets are here.
	/// </summary>
	internal interface IConnectionEvents
	{
		void Send(byte[] buffer, int offset, int count, int flags, int total);

		void SendData(byte[] buffer, int offset, int count, int flags, int total);

		/// <summary>Plaintext for the owner; returns how many bytes it took.</summary>
		int OnDataReceived(byte[] buffer, int offset, int count);

		int OnDecryptedData(byte[] buffer, int offset, int count);

		void OnDataSent(byte[] pending);

		void SetPendingData(byte[] pending);

		void OnClosed(bool remote);

		void OnShutdown(bool remote);

		void OnError(Exception error);

		void OnHandshakeComplete();

		void OnHandshakeCompleted();

		void WaitForData();
	}

	/// <summary>
	/// The certificate revocation and session settings of a TLS connection (SSLCheckCRL,
	/// SSLCheckOCSP, SSLExcludedCACerts, SSLUseExtendedMasterSecret, SSLRequireReuseSSLSession).
	/// </summary>
	internal class DigestOptions
	{
		/// <summary>Subjects of CA certificates that are not trusted.</summary>
		public string ExpectedHash = "";

		/// <summary>CRL check: 0 off, 1 when the chain is otherwise valid, 2 always and strict.</summary>
		public int PrimaryMode;

		/// <summary>OCSP check, with the same values as the CRL check.</summary>
		public int SecondaryMode;

		/// <summary>The extended master secret is used.</summary>
		public bool AllowRetry;

		/// <summary>A session that is not resumed fails the handshake.</summary>
		public bool Enabled;

		/// <summary>
		/// The revocation flags of the chain check: CRL 1 (checked) and 2 (strict), OCSP 4 and 8.
		/// </summary>
		public int ToFlags()
		{
			int flags = 0;
			if (PrimaryMode == 1)
			{
				flags |= 1;
			}
			else if (PrimaryMode >= 2)
			{
				flags |= 2;
			}
			if (SecondaryMode == 1)
			{
				flags |= 4;
			}
			else if (SecondaryMode >= 2)
			{
				flags |= 8;
			}
			return flags;
		}
	}

	/// <summary>
	/// Schannel credentials with the settings they were acquired for, so that a later connection
	/// reuses them only for the same settings. Disposing frees the handle.
	/// </summary>
	internal class CredentialHandle : IDisposable
	{
		private SecHandle handle;
		private int protocols;
		private bool isClient;
		private bool verify;
		private bool checkRevocation;
		private int credentialFlags;
		private string cipherSuites;
		private string package;
		private IntPtr certificate;

		public CredentialHandle(SecHandle handle)
		{
			this.handle = handle;
		}

		public void SetParameters(int protocols, bool isClient, bool verify, bool checkRevocation, int credentialFlags, string cipherSuites, string package, IntPtr certificate)
		{
			this.protocols = protocols;
			this.isClient = isClient;
			this.verify = verify;
			this.checkRevocation = checkRevocation;
			this.credentialFlags = credentialFlags;
			this.cipherSuites = cipherSuites;
			this.package = package;
			this.certificate = certificate;
		}

		public bool Matches(int protocols, bool isClient, bool verify, bool checkRevocation, int credentialFlags, string cipherSuites, string package, IntPtr certificate)
		{
			return handle != null && this.protocols == protocols && this.isClient == isClient && this.verify == verify
				&& this.checkRevocation == checkRevocation && this.credentialFlags == credentialFlags
				&& this.cipherSuites == cipherSuites && this.package == package && this.certificate == certificate;
		}

		public SecHandle GetHandle()
		{
			return handle;
		}

		public void Dispose()
		{
			if (handle != null)
			{
				SecurityBase.FreeCredentialsHandle(handle);
				handle = null;
			}
		}
	}
}
