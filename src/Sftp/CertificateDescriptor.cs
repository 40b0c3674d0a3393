namespace Sftp
{
	/// <summary>
	/// What a certificate store found for one certificate: its encoding and the fields shown for it.
	/// The stores fill it under several names per field; each field keeps the value set last.
	/// </summary>
	internal class CertificateDescriptor
	{
		private byte[] encoded = new byte[0];
		private string effectiveDate = "";
		private string expirationDate = "";
		private Collections.ObjectList extensions = new Collections.ObjectList();
		private string issuer = "";
		private string issuerEncoded = "";
		private string localKeyId = "";
		private string keyAlgorithm = "";
		private int keySize = 0;
		private string serialNumber = "";
		private string signatureAlgorithm = "";
		private string subject = "";
		private string subjectEncoded = "";
		private string md5Thumbprint = "";
		private string sha1Thumbprint = "";
		private string sha256Thumbprint = "";
		private string version = "";
		private string friendlyName = "";
		private bool selected = false;

		public void SetEncoded(byte[] value) { encoded = value; }
		public void _End(byte[] value) { encoded = value; }
		public byte[] GetEncoded() { return encoded; }
		public byte[] _f0() { return encoded; }
		public void SetEffectiveDate(string value) { effectiveDate = value; }
		public void _z9b(string value) { effectiveDate = value; }
		public string GetEffectiveDate() { return effectiveDate; }
		public void SetExpirationDate(string value) { expirationDate = value; }
		public void _HCc(string value) { expirationDate = value; }
		public string GetExpirationDate() { return expirationDate; }
		public void SetKeyUsage(Collections.ObjectList value) { extensions = value; }
		public void SetExtensions(Collections.ObjectList value) { extensions = value; }
		public void _IpA(Collections.ObjectList value) { extensions = value; }
		public Collections.ObjectList GetExtensions() { return extensions; }
		public void SetIssuer(string value) { issuer = value; }
		public void _c4B(string value) { issuer = value; }
		public string GetIssuer() { return issuer; }
		public void SetIssuerHex(string value) { issuerEncoded = value; }
		public void SetIssuerEncoded(string value) { issuerEncoded = value; }
		public void _B1A(string value) { issuerEncoded = value; }
		public string GetIssuerEncoded() { return issuerEncoded; }
		public void SetLocalKeyId(string value) { localKeyId = value; }
		public void SetDisplayName(string value) { localKeyId = value; }
		public void _mXd(string value) { localKeyId = value; }
		public string GetLocalKeyId() { return localKeyId; }
		public string GetDisplayName() { return localKeyId; }
		public void SetSignatureAlgorithm(string value) { keyAlgorithm = value; }
		public void SetPublicKeyAlgorithm(string value) { keyAlgorithm = value; }
		public void _SCC(string value) { keyAlgorithm = value; }
		public string GetAlgorithm() { return keyAlgorithm; }
		public string GetPublicKeyAlgorithm() { return keyAlgorithm; }
		public void SetKeySize(int value) { keySize = value; }
		public void SetPathLengthConstraint(int value) { keySize = value; }
		public void _QGC(int value) { keySize = value; }
		public int GetKeySize() { return keySize; }
		public void SetSerialNumber(string value) { serialNumber = value; }
		public void _2gC(string value) { serialNumber = value; }
		public string GetSerialNumber() { return serialNumber; }
		public void SetKeyAlgorithm(string value) { signatureAlgorithm = value; }
		public void _kDA(string value) { signatureAlgorithm = value; }
		public string GetSignatureAlgorithm() { return signatureAlgorithm; }
		public void SetSubject(string value) { subject = value; }
		public void _xKb(string value) { subject = value; }
		public string GetSubject() { return subject; }
		public void SetSubjectHex(string value) { subjectEncoded = value; }
		public void SetSubjectEncoded(string value) { subjectEncoded = value; }
		public void _1e(string value) { subjectEncoded = value; }
		public string GetSubjectEncoded() { return subjectEncoded; }
		public void SetMd5Thumbprint(string value) { md5Thumbprint = value; }
		public void SetThumbprintMD5(string value) { md5Thumbprint = value; }
		public void _3Yb(string value) { md5Thumbprint = value; }
		public string GetMd5Thumbprint() { return md5Thumbprint; }
		public void SetSha1Thumbprint(string value) { sha1Thumbprint = value; }
		public void SetThumbprintSHA1(string value) { sha1Thumbprint = value; }
		public void _S5C(string value) { sha1Thumbprint = value; }
		public string GetSha1Thumbprint() { return sha1Thumbprint; }
		public void SetSha256Thumbprint(string value) { sha256Thumbprint = value; }
		public void SetThumbprintSHA256(string value) { sha256Thumbprint = value; }
		public void _SFA(string value) { sha256Thumbprint = value; }
		public string GetSha256Thumbprint() { return sha256Thumbprint; }
		public void SetVersion(string value) { version = value; }
		public void _uSd(string value) { version = value; }
		public string GetVersion() { return version; }
		public void SetFriendlyName(string value) { friendlyName = value; }
		public void _XWA(string value) { friendlyName = value; }
		public string GetFriendlyName() { return friendlyName; }
		public void SetSelected(bool value) { selected = value; }
		public bool IsSelected() { return selected; }
	}
}
