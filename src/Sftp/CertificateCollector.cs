namespace Sftp
{
	using System;
	using System.Security.Cryptography.X509Certificates;
	using Collections;

	/// <summary>
	/// Receives the certificates a store lists (each as PEM with its subject, issuer, serial
	/// number and whether the store holds its private key) and names the system stores.
	/// </summary>
	internal class CertificateCollector
	{
		private readonly object syncRoot;

		/// <summary>What was listed, one CertificateListItem per certificate, in order.</summary>
		internal ObjectList Certificates = new ObjectList();

		public CertificateCollector(object owner, object syncRoot)
		{
			this.syncRoot = syncRoot;
		}

		public void AddCertificate(byte[] pem, string subject, string issuer, string serialNumber, bool hasPrivateKey)
		{
			lock (syncRoot)
			{
				Certificates.Add(new CertificateListItem(pem, subject, issuer, serialNumber, hasPrivateKey));
			}
		}

		public void _uEc(byte[] pem, string subject, string issuer, string serialNumber, bool hasPrivateKey)
		{
			AddCertificate(pem, subject, issuer, serialNumber, hasPrivateKey);
		}

		public void OnCertificate(byte[] pem, string subject, string issuer, string serialNumber, bool hasPrivateKey)
		{
			AddCertificate(pem, subject, issuer, serialNumber, hasPrivateKey);
		}

		/// <summary>The system store names of the current user, one per line.</summary>
		public string GetUserStoreNames()
		{
			return GetStoreNames();
		}

		/// <summary>The system store names of the local machine, one per line.</summary>
		public string GetMachineStoreNames()
		{
			return GetStoreNames();
		}

		private static string GetStoreNames()
		{
			return string.Join("\r\n", Enum.GetNames(typeof(StoreName)));
		}
	}

	internal class CertificateListItem
	{
		internal byte[] Pem;
		internal string Subject;
		internal string Issuer;
		internal string SerialNumber;
		internal bool HasPrivateKey;

		internal CertificateListItem(byte[] pem, string subject, string issuer, string serialNumber, bool hasPrivateKey)
		{
			Pem = pem;
			Subject = subject;
			Issuer = issuer;
			SerialNumber = serialNumber;
			HasPrivateKey = hasPrivateKey;
		}
	}
}
