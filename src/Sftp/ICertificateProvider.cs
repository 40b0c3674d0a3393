namespace Sftp
{
	using System;
	using System.Collections;
	using Collections;

	/// <summary>
	/// A certificate store as CertificateHandle2 uses it: loaded by type, searched by thumbprint,
	/// issuer and serial, or subject, and asked for keys, chains and exports.
	/// </summary>
	internal interface ICertificateProvider : IDisposable
	{
		void Load(int storeType, byte[] store, string password);
		void Reset();
		CertificateDescriptor FindByThumbprint(string thumbprint);
		CertificateDescriptor FindByIssuerAndSerial(string issuer, string serialNumber);
		CertificateDescriptor FindBySubjectAndHash(string subjectName, byte[] encoded);
		void SetPassword(string password);
		AsymmetricKey GetPrivateKey(string subject);
		IHandleBase GetSigningKey(string subject, byte[] encoded);
		string ExportPublicKeyPem(string subject, byte[] encoded);
		string ExportPrivateKey(string subject);
		bool HasPrivateKey(string subject);
		string GetContainerName(string subject);
		int GetKeyType();
		CertificateHandle2[] GetCertificateChain(string localKeyId);
		void ExportTo(CertificateCollector collector);
		void CreateCertificate(string subject, int keyAlgorithm, int keySize, int validDays, CertificateHandle2 issuerCertificate, CertificateDescriptor issuerDescriptor, ObjectList extensions, string serialNumber, int flags, string hashAlgorithm, string friendlyName, string keyUsage, string storeName);
		byte[] GetKeyBlob(string subject);
		void ImportCertificate(byte[] data, string password, string subject, int flags);
		void SaveCertificate(string subject, int keyAlgorithm, int keySize, int validDays, CertificateHandle2 issuerCertificate, CertificateDescriptor issuerDescriptor, ObjectList extensions, string serialNumber, int flags, string hashAlgorithm, string friendlyName, string keyUsage);
		string SignData(byte[] data, int offset, int length, int algorithm, string subject);
		IntPtr GetNativeHandle();
		void ReleaseNativeHandle(IntPtr handle);
		Hashtable GetAttributes();
	}
}
