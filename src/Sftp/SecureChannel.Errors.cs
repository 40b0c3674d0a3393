using System;

namespace Sftp
{
	internal partial class SecureChannel
	{
		/// <summary>The separator of the certificates of a chain in PEM text.</summary>
		private const string CertificateSeparator = "\r\n";

		/// <summary>The largest record the engine takes: 16K of data plus the expansion of a record.</summary>
		private const int MaxRecordSize = TlsHandshakeContext.MaxRecordLengthWithHeader;

		private CryptoException error;

		/// <summary>The first error of the channel (a failed handshake or shutdown).</summary>
		public CryptoException GetError() { return error; }

		private void SetError(Exception value)
		{
			if (error == null)
			{
				error = value is CryptoException ? (CryptoException)value : new CryptoException(value);
			}
		}

		/// <summary>A channel that failed takes no more data.</summary>
		private void EnsureOpen()
		{
			if (error != null)
			{
				throw error;
			}
		}
	}
}
