namespace Sftp
{
    /// <summary>
    /// Declares events for certificate chains with trust status and info, certificate lists with a
    /// private-key flag, key containers, stores, errors and log messages.
    /// </summary>
    public interface ICertificateManagerEvents
    {
        void FireCertChain(byte[] certEncoded, string certSubject, string certIssuer, string certSerialNumber, int trustStatus, int trustInfo);
        void FireCertList(byte[] certEncoded, string certSubject, string certIssuer, string certSerialNumber, bool hasPrivateKey);
        void FireKeyList(string keyContainer, int keyType, string algId, int keyLen);
        void FireError(int errorCode, string description);
        void FireStoreList(string certStore);
        void FireLog(int logLevel, string message, string logType);
    }
}
