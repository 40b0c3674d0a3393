namespace Sftp
{
	/// <summary>
	/// Receives what a TLS handshake reports: the server certificate for a decision, the end of
	/// the handshake and log lines.
	/// </summary>
	internal interface IHandshakeObserver
	{
		void CertificateCheck(byte[] certEncoded, string certSubject, string certIssuer, string certStatus, bool[] accept);

		void HandshakeComplete(CryptoException error);

		void LogMessage(string message);

		/// <summary>The TLS engines' names for LogMessage and CertificateCheck.</summary>
		void LogSslMessage(string message);

		void CertificateCheckCore(byte[] certEncoded, string certSubject, string certIssuer, string certStatus, bool[] accept);
	}
}
