namespace Sftp
{
    /// <summary>
    /// The certificate callbacks a TLS handshake makes to the connection it runs on.
    /// </summary>
    public interface ICertWriterBase
    {
        void FireConnectionRequest(string id, string cipherSuites, string signatureAlgorithms, int[] storeType, string[] store, string[] password, string[] subject);

        void CertificateCheck(string id, byte[] certificate, string subject, string issuer, string status, bool[] accept);
    }
}
