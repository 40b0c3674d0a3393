// Keys in a CNG key storage provider by name (the platform provider of CertificateStore's
// platform certificates). Windows only, like the rest of NativeKeychain.
using System;
using nsoftware.Sys.Internal.Public;

internal static partial class NativeKeychain
{
	/// <summary>
	/// Imports a private key blob of the given CNG blob type into a provider as the persisted key
	/// keyName (flags may hold the machine-key flag), allows it signing only for key spec 2
	/// (AT_SIGNATURE) or every use otherwise, sets the password as its PIN when there is one,
	/// and finalizes it.
	/// </summary>
	internal static unsafe void ImportPersistedKey(string keyName, byte[] keyBlob, uint flags, int keySpec, string providerName, string blobType, string password)
	{
		IntPtr provider = IntPtr.Zero;
		IntPtr key = IntPtr.Zero;
		try
		{
			Check(WinSSL.NCryptOpenStorageProvider(ref provider, providerName), "Could not open storage provider: ");
			fixed (char* name = keyName + "\0")
			{
				BCryptBuffer buffer = new BCryptBuffer();
				buffer.BufferType = 45; // NCRYPTBUFFER_PKCS_KEY_NAME
				buffer.pvBuffer = (IntPtr)name;
				buffer.cbBuffer = (uint)(keyName.Length * 2 + 2);
				NCryptBufferDesc description = new NCryptBufferDesc();
				description.cBuffers = 1;
				description.pBuffers = &buffer;
				// Properties can be set only before the key is finalized.
				Check(WinSSL.NCryptImportKey(provider, IntPtr.Zero, blobType, &description, ref key, keyBlob, keyBlob.Length, (int)(flags | 1024 /*NCRYPT_DO_NOT_FINALIZE_FLAG*/)), "Could not import key: ");
			}
			int usage = keySpec == 2 ? 2 /*NCRYPT_ALLOW_SIGNING_FLAG*/ : 0x00ffffff /*NCRYPT_ALLOW_ALL_USAGES*/;
			Check(WinSSL.NCryptSetProperty.Invoke(key, "Key Usage", BitConverter.GetBytes(usage), 4, 0), "Could not set key usage property: ");
			SetPin(key, password);
			Check(WinSSL.NCryptFinalizeKey(key, 0), "Could not finalize the key: ");
		}
		finally
		{
			if (key != IntPtr.Zero)
				WinSSL.NCryptFreeObject(key);
			if (provider != IntPtr.Zero)
				WinSSL.NCryptFreeObject(provider);
		}
	}

	/// <summary>
	/// Exports the persisted key keyName of a provider as a blob of the given CNG blob type,
	/// giving the PIN first when there is one.
	/// </summary>
	internal static byte[] ExportPersistedKey(string keyName, string providerName, string blobType, string pin)
	{
		IntPtr provider = IntPtr.Zero;
		IntPtr key = IntPtr.Zero;
		try
		{
			Check(WinSSL.NCryptOpenStorageProvider(ref provider, providerName), "Could not open storage provider: ");
			Check(WinSSL.NCryptOpenKey(provider, ref key, keyName, 0, 0), "Could not open key: ");
			SetPin(key, pin);
			byte[] buffer = new byte[12000];
			int size;
			Check(WinSSL.NCryptExportKey.Invoke(key, IntPtr.Zero, blobType, IntPtr.Zero, buffer, buffer.Length, out size, 0), "Could not export key: ");
			byte[] exported = new byte[size];
			Array.Copy(buffer, 0, exported, 0, size);
			return exported;
		}
		finally
		{
			if (key != IntPtr.Zero)
				WinSSL.NCryptFreeObject(key);
			if (provider != IntPtr.Zero)
				WinSSL.NCryptFreeObject(provider);
		}
	}

	private static void SetPin(IntPtr key, string pin)
	{
		if (pin != null && pin.Length > 0)
		{
			byte[] value = System.Text.Encoding.Unicode.GetBytes(pin + "\0");
			Check(WinSSL.NCryptSetProperty.Invoke(key, "SmartCardPin", value, value.Length, 0), "Could not set the key PIN: ");
		}
	}

	private static void Check(uint status, string message)
	{
		if (status != 0)
		{
			throw new NSSystemException(message + WinErrorText.GetErrorText((int)status));
		}
	}
}
