namespace Sftp
{
	using System.Collections.Generic;

	/// <summary>
	/// Receives the certificate chain verifier's requests for cached issuers, CRLs and OCSP
	/// responses, and what it fetched.
	/// </summary>
	internal interface ICertificateCallbacks
	{
		void OnChainBuilt(List<CertificateHandle2> chain);
		void OnFetchCrl(CertificateHandle2 certificate, string url, List<byte[]> results);
		void OnCrlReceived(CertificateHandle2 certificate, string url, byte[] data);
		void OnFetchIssuer(CertificateHandle2 certificate, string url, List<byte[]> results);
		void OnIssuerReceived(CertificateHandle2 certificate, string url, byte[] data);
		void OnFetchOcsp(CertificateHandle2 certificate, CertificateHandle2 issuer, string url, List<byte[]> results);
		void OnOcspReceived(CertificateHandle2 certificate, CertificateHandle2 issuer, string url, byte[] data);
	}
}
