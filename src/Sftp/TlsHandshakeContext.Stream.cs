namespace Sftp
{
	/// <summary>
	/// The managed engine's own names for the setup calls of ISecureStream.
	/// </summary>
	internal partial class TlsHandshakeContext
	{
		void ISecureStream.SetLogger(object logger) { SetHandshakeObserver(logger); }

		void ISecureStream.SetClientCertificate(CertificateHandle2 certificate) { SetLocalCertificate(certificate); }

		void ISecureStream.SetVerifyCertificate(bool verify) { SetRequireClientCertificate(verify); }

		void ISecureStream.SetCredentials(object credentials) { SetSessionStore(credentials); }

		object ISecureStream.GetCredentials() { return GetSessionStore(); }

		void ISecureStream.ApplyConnectionSettings(SessionCache settings) { SetSessionCallback(settings); }

		void ISecureStream.SetProtocols(int protocols) { SetEnabledProtocols(protocols); }

		void ISecureStream.SetReuseSession(bool reuse) { SetSessionResumptionEnabled(reuse); }

		void ISecureStream.SetChainAsString(bool chainAsString) { SetParseAllCertificates(chainAsString); }

		void ISecureStream.SetCertificateName(string cipherSuites) { SetExpectedHostName(cipherSuites); }

		void ISecureStream.SetAllowRenegotiation(bool allow) { SetRenegotiationEnabled(allow); }

		void ISecureStream.SetCaCertificates(string caCertificates) { SetOcspUrl(caCertificates); }

		object ISecureStream.GetSecurityContext() { return GetLocalIdentity(); }
	}
}

