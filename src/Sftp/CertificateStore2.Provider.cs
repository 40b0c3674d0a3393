namespace Sftp
{
	using System;

	/// <summary>
	/// The system store (X509Store) answers the store interface under the names CertificateHandle2
	/// calls; this class names the same operations differently.
	/// </summary>
	partial class CertificateStore2
	{
		/// <summary>The separator of the store-name lists the certificate collector gives.</summary>
		internal string ListSeparator { get { return "\r\n"; } }

		void ICertificateProvider.Load(int storeType, byte[] store, string password) { OpenStore(storeType, store, password); }
		void ICertificateProvider.Reset() { CloseStore(); }
		CertificateDescriptor ICertificateProvider.FindByIssuerAndSerial(string issuer, string serialNumber) { return FindByIssuerSerial(issuer, serialNumber); }
		CertificateDescriptor ICertificateProvider.FindBySubjectAndHash(string subjectName, byte[] encoded) { return FindBySubjectAndKey(subjectName, encoded); }
		void ICertificateProvider.SetPassword(string name) { RemoveCertificate(name); }
		AsymmetricKey ICertificateProvider.GetPrivateKey(string subject) { return GetPrivateKeyData(subject); }
		IHandleBase ICertificateProvider.GetSigningKey(string subject, byte[] encoded) { return GetPublicKeyData(subject, encoded); }
		string ICertificateProvider.ExportPrivateKey(string subject) { return ExportPrivateKeyPem(subject); }
		string ICertificateProvider.GetContainerName(string subject) { return GetKeyContainerName(subject); }
		int ICertificateProvider.GetKeyType() { return GetStoreRevision(); }
		void ICertificateProvider.ExportTo(CertificateCollector collector) { EnumerateCertificates(collector); }
		void ICertificateProvider.CreateCertificate(string subject, int keyAlgorithm, int keySize, int validDays, CertificateHandle2 issuerCertificate, CertificateDescriptor issuerDescriptor, Collections.ObjectList extensions, string serialNumber, int flags, string hashAlgorithm, string friendlyName, string keyUsage, string storeName)
		{
			AddSignedCertificate(subject, keyAlgorithm, keySize, validDays, issuerCertificate, issuerDescriptor, extensions, serialNumber, flags, hashAlgorithm, friendlyName, keyUsage, storeName);
		}
		byte[] ICertificateProvider.GetKeyBlob(string password) { return ExportPkcs12(password); }
		void ICertificateProvider.ImportCertificate(byte[] data, string container, string provider, int keyNumber) { ImportCertificateWithKey(data, container, provider, keyNumber); }
		void ICertificateProvider.SaveCertificate(string subject, int keyAlgorithm, int keySize, int validDays, CertificateHandle2 issuerCertificate, CertificateDescriptor issuerDescriptor, Collections.ObjectList extensions, string serialNumber, int flags, string hashAlgorithm, string friendlyName, string keyUsage)
		{
			AddCertificate(subject, keyAlgorithm, keySize, validDays, issuerCertificate, issuerDescriptor, extensions, serialNumber, flags, hashAlgorithm, friendlyName, keyUsage);
		}
		string ICertificateProvider.SignData(byte[] request, int serialNumber, int startOffset, int validDays, string algorithm) { return CreateCertificateRequest(request, serialNumber, startOffset, validDays, algorithm); }
		void ICertificateProvider.ReleaseNativeHandle(IntPtr handle) { SetNativeHandle(handle); }
	}
}
