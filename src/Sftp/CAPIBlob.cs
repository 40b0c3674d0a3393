using System;
using System.Runtime.InteropServices;
using nsoftware.Sys.Internal.Public;

namespace Sftp
{
	/// <summary>
	/// A CryptoAPI data blob in unmanaged memory that this object owns: the encoded X.500 name
	/// that certificate creation passes as subject and issuer. The memory is freed with the object.
	/// </summary>
	internal class CAPIBlob
	{
		private CRYPT_BLOB blob;

		/// <summary>Encodes a distinguished name such as "CN=a, O=b" (CertStrToName, X.500 string form).</summary>
		internal void EncodeName(string name)
		{
			Release();
			int size = 0;
			if (!NativeCertApi.CertStrToName(65537, name, 3, IntPtr.Zero, IntPtr.Zero, ref size, IntPtr.Zero))
			{
				throw new NSSystemException("Cannot encode name: " + WinErrorText.GetLastErrorText());
			}
			blob.pbData = Marshal.AllocHGlobal(size);
			blob.cbData = size;
			if (!NativeCertApi.CertStrToName(65537, name, 3, IntPtr.Zero, blob.pbData, ref blob.cbData, IntPtr.Zero))
			{
				string message = "Cannot encode name: " + WinErrorText.GetLastErrorText();
				Release();
				throw new NSSystemException(message);
			}
		}

		internal CRYPT_BLOB GetBlob()
		{
			return blob;
		}

		private void Release()
		{
			if (blob.pbData != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(blob.pbData);
			}
			blob.pbData = IntPtr.Zero;
			blob.cbData = 0;
		}

		~CAPIBlob()
		{
			Release();
		}
	}
}
