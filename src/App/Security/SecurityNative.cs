// The Windows security and certificate API (crypt32, advapi32, ncrypt, secur32, kernel32) under
// the names the certificate store, key container, certificate helper and Schannel code call. They
// run on Windows only; the callers reach them behind ConnectionDefaults.IsWindows().
global using RtlLib = NSSystem;
global using WinErrorText = NSSystem;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

/// <summary>CryptoAPI, CNG key storage and certificate-store entry points.</summary>
internal static unsafe partial class WinSSL
{
	internal delegate bool CryptAcquireContextFn(ref IntPtr provider, string container, string providerName, uint providerType, uint flags);
	internal delegate bool CryptReleaseContextFn(IntPtr provider, uint flags);
	internal delegate bool CryptDestroyKeyFn(IntPtr key);
	internal delegate bool CryptGetUserKeyFn(IntPtr provider, int keySpec, ref IntPtr key);
	internal delegate bool CryptGenKeyFn(IntPtr provider, int algorithm, uint flags, ref IntPtr key);
	internal delegate bool CryptImportKeyFn(IntPtr provider, byte[] data, int length, IntPtr publicKey, uint flags, ref IntPtr key);
	internal delegate uint NCryptSetPropertyFn(IntPtr handle, string property, byte[] value, int length, uint flags);
	internal delegate uint NCryptExportKeyFn(IntPtr key, IntPtr exportKey, string blobType, IntPtr parameters, byte[] output, int length, out int resultLength, int flags);
	internal delegate int DeleteSecurityContextFn(Sftp.SecHandle context);

	internal static readonly CryptAcquireContextFn CryptAcquireContext = AcquireContext;
	internal static readonly CryptReleaseContextFn CryptReleaseContext = ReleaseContext;
	internal static readonly CryptDestroyKeyFn CryptDestroyKey = DestroyKey;
	internal static readonly CryptGetUserKeyFn CryptGetUserKey = GetUserKey;
	internal static readonly CryptGenKeyFn CryptGenKey = GenKey;
	internal static readonly CryptImportKeyFn CryptImportKey = ImportKey;
	internal static readonly NCryptSetPropertyFn NCryptSetProperty = Sftp.BCryptApi.SetProperty;
	internal static readonly NCryptExportKeyFn NCryptExportKey = Sftp.BCryptApi.ExportKey;
	internal static readonly DeleteSecurityContextFn DeleteSecurityContext = DeleteContext;

	[DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern bool AcquireContext(ref IntPtr provider, string container, string providerName, uint providerType, uint flags);

	[DllImport("advapi32.dll", EntryPoint = "CryptReleaseContext", SetLastError = true)]
	private static extern bool ReleaseContext(IntPtr provider, uint flags);

	[DllImport("advapi32.dll", EntryPoint = "CryptDestroyKey", SetLastError = true)]
	private static extern bool DestroyKey(IntPtr key);

	[DllImport("advapi32.dll", EntryPoint = "CryptGetUserKey", SetLastError = true)]
	private static extern bool GetUserKey(IntPtr provider, int keySpec, ref IntPtr key);

	[DllImport("advapi32.dll", EntryPoint = "CryptGenKey", SetLastError = true)]
	private static extern bool GenKey(IntPtr provider, int algorithm, uint flags, ref IntPtr key);

	[DllImport("advapi32.dll", EntryPoint = "CryptImportKey", SetLastError = true)]
	private static extern bool ImportKey(IntPtr provider, byte[] data, int length, IntPtr publicKey, uint flags, ref IntPtr key);

	[DllImport("secur32.dll", EntryPoint = "DeleteSecurityContext")]
	private static extern int DeleteContext([In] Sftp.SecHandle context);

	[DllImport("advapi32.dll", SetLastError = true)]
	internal static extern bool CryptExportKey(IntPtr key, IntPtr exportKey, int blobType, int flags, byte[] data, ref int length);

	[DllImport("crypt32.dll", SetLastError = true)]
	internal static extern bool CryptAcquireCertificatePrivateKey(IntPtr context, uint flags, IntPtr parameters, ref IntPtr provider, ref int keySpec, ref bool callerFree);

	internal static bool CryptAcquireCertificatePrivateKey(IntPtr context, uint flags, ref IntPtr provider, ref int keySpec, ref bool callerFree)
	{
		return CryptAcquireCertificatePrivateKey(context, flags, IntPtr.Zero, ref provider, ref keySpec, ref callerFree);
	}

	[DllImport("crypt32.dll", SetLastError = true)]
	internal static extern bool CryptDecodeObject(int encoding, int structType, byte[] encoded, int encodedLength, int flags, byte[] decoded, ref int decodedLength);

	[DllImport("crypt32.dll", SetLastError = true)]
	internal static extern void CertFreeCertificateChain(IntPtr chainContext);

	[DllImport("crypt32.dll", SetLastError = true)]
	internal static extern bool CertFreeCertificateContext(IntPtr context);

	[DllImport("crypt32.dll", SetLastError = true)]
	internal static extern IntPtr CertDuplicateCertificateContext(IntPtr context);

	[DllImport("crypt32.dll", SetLastError = true)]
	internal static extern IntPtr CertCreateCertificateContext(int encoding, byte[] encoded, int length);

	[DllImport("crypt32.dll", SetLastError = true)]
	internal static extern bool CertGetCertificateContextProperty(IntPtr context, int propertyId, IntPtr data, ref int length);

	[DllImport("crypt32.dll", SetLastError = true)]
	internal static extern IntPtr CertFindCertificateInStore(IntPtr store, int encoding, int flags, int findType, IntPtr findParameter, IntPtr previous);

	[DllImport("crypt32.dll", SetLastError = true)]
	internal static extern bool CertDeleteCertificateFromStore(IntPtr context);

	[DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	internal static extern IntPtr CertOpenStore(int provider, int encoding, IntPtr cryptProvider, int flags, string parameter);

	[DllImport("crypt32.dll", EntryPoint = "CertOpenStore", SetLastError = true)]
	private static extern IntPtr CertOpenStoreWithData(int provider, int encoding, IntPtr cryptProvider, int flags, void* parameter);

	/// <summary>Opens a store whose parameter is a data blob (a PKCS#7 or serialized store).</summary>
	internal static IntPtr CertOpenStore(int provider, int encoding, IntPtr cryptProvider, int flags, CRYPT_BLOB parameter)
	{
		return CertOpenStoreWithData(provider, encoding, cryptProvider, flags, &parameter);
	}

	[DllImport("crypt32.dll", SetLastError = true)]
	internal static extern bool CertAddCertificateContextToStore(IntPtr store, IntPtr context, int disposition, IntPtr storeContext);

	internal static bool CertAddCertificateContextToStore(IntPtr store, IntPtr context, int disposition)
	{
		return CertAddCertificateContextToStore(store, context, disposition, IntPtr.Zero);
	}

	[DllImport("crypt32.dll", SetLastError = true)]
	internal static extern bool CertCloseStore(IntPtr store, int flags);

	[DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	internal static extern bool PFXExportCertStoreEx(IntPtr store, ref CRYPT_BLOB pfx, string password, IntPtr reserved, int flags);

	[DllImport("crypt32.dll", SetLastError = true)]
	internal static extern bool CertGetCertificateChain(IntPtr engine, IntPtr context, IntPtr time, IntPtr additionalStore, CERT_CHAIN_PARA* parameters, int flags, IntPtr reserved, ref IntPtr chainContext);

	[DllImport("crypt32.dll", SetLastError = true)]
	internal static extern bool CryptExportPublicKeyInfo(IntPtr provider, int keySpec, int encoding, CERT_PUBLIC_KEY_INFO* info, ref int length);

	[DllImport("crypt32.dll", SetLastError = true)]
	internal static extern bool CryptSignAndEncodeCertificate(IntPtr provider, int keySpec, int encoding, int structType, void* info, CRYPT_ALGORITHM_IDENTIFIER* signatureAlgorithm, IntPtr reserved, byte* encoded, ref int length);

	[DllImport("crypt32.dll", SetLastError = true)]
	internal static extern bool CertSetCertificateContextProperty(IntPtr context, int propertyId, int flags, void* data);

	/// <summary>The store as PKCS#12, or null when the export fails.</summary>
	internal static byte[] PFXExportCertStore(IntPtr store, string password, int flags)
	{
		CRYPT_BLOB blob = new CRYPT_BLOB();
		if (!PFXExportCertStoreEx(store, ref blob, password, IntPtr.Zero, flags))
		{
			return null;
		}
		byte[] data = new byte[blob.cbData];
		blob.pbData = Marshal.AllocHGlobal(blob.cbData);
		try
		{
			if (!PFXExportCertStoreEx(store, ref blob, password, IntPtr.Zero, flags))
			{
				return null;
			}
			Marshal.Copy(blob.pbData, data, 0, data.Length);
			return data;
		}
		finally
		{
			Marshal.FreeHGlobal(blob.pbData);
		}
	}

	internal static uint NCryptOpenStorageProvider(ref IntPtr provider, string providerName)
	{
		return Sftp.BCryptApi.OpenStorageProvider(out provider, providerName, 0);
	}

	[DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
	internal static extern uint NCryptImportKey(IntPtr provider, IntPtr importKey, string blobType, NCryptBufferDesc* parameters, ref IntPtr key, byte[] data, int length, int flags);

	[DllImport("ncrypt.dll")]
	internal static extern uint NCryptFinalizeKey(IntPtr key, int flags);

	[DllImport("ncrypt.dll")]
	internal static extern uint NCryptFreeObject(IntPtr handle);

	[DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
	internal static extern uint NCryptOpenKey(IntPtr provider, ref IntPtr key, string keyName, int legacyKeySpec, int flags);

	[DllImport("ncrypt.dll")]
	internal static extern uint NCryptDeleteKey(IntPtr key, int flags);

	[DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
	private static extern uint NCryptEnumKeys(IntPtr provider, string scope, ref IntPtr keyName, ref IntPtr enumState, int flags);

	internal static uint NCryptEnumKeys(IntPtr provider, ref IntPtr keyName, ref IntPtr enumState, int flags)
	{
		return NCryptEnumKeys(provider, null, ref keyName, ref enumState, flags);
	}

	[DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
	internal static extern uint NCryptGetProperty(IntPtr handle, string property, byte[] output, int length, ref int resultLength, int flags);
}

/// <summary>
/// The error code and text of the last failed system call, the OS version and time conversion
/// (also named RtlLib and WinErrorText).
/// </summary>
internal static class NSSystem
{
	internal static int GetLastError()
	{
		return Marshal.GetLastWin32Error();
	}

	internal static string FormatLastError()
	{
		return FormatMessage(GetLastError());
	}

	internal static string GetLastErrorText()
	{
		return FormatLastError();
	}

	internal static string FormatMessage(int code)
	{
		return new Win32Exception(code).Message;
	}

	internal static string GetErrorText(int code)
	{
		return FormatMessage(code);
	}

	/// <summary>The Windows NT version with the major number in the high 16 bits and the minor in the low (0x00060001 for Windows 7).</summary>
	internal static int GetWin32NTVersion()
	{
		Version version = Environment.OSVersion.Version;
		return (version.Major << 16) | (version.Minor & 0xFFFF);
	}

	[DllImport("kernel32.dll", SetLastError = true)]
	internal static extern bool SystemTimeToFileTime(ref SYSTEMTIME systemTime, ref MYFILETIME fileTime);
}

/// <summary>NCrypt buffer (NCryptBuffer/BCryptBuffer).</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct BCryptBuffer
{
	public uint cbBuffer;
	public uint BufferType;
	public IntPtr pvBuffer;
}

/// <summary>NCrypt buffer list (NCryptBufferDesc).</summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct NCryptBufferDesc
{
	public uint ulVersion;
	public uint cBuffers;
	public BCryptBuffer* pBuffers;
}

/// <summary>A key name returned by NCryptEnumKeys (NCryptKeyName).</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct NCryptKeyName
{
	public string pszName;
	public string pszAlgid;
	public int dwLegacyKeySpec;
	public int dwFlags;
}

/// <summary>The header of a CryptoAPI key blob (BLOBHEADER).</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct BLOBHEADER
{
	public byte bType;
	public byte bVersion;
	public short reserved;
	public uint aiKeyAlg;
}

/// <summary>The RSA part of a CryptoAPI key blob header (RSAPUBKEY).</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct RSAPUBKEY
{
	public uint magic;
	public int bitlen;
	public uint pubexp;
}

/// <summary>A CryptoAPI RSA private key blob, its parts in blob (little-endian) or reversed order.</summary>
internal class KEYBLOB
{
	public BLOBHEADER blobheader;
	public RSAPUBKEY rsapubkey;
	public byte[] modulus;
	public byte[] prime1;
	public byte[] prime2;
	public byte[] exponent1;
	public byte[] exponent2;
	public byte[] coefficient;
	public byte[] privateExponent;
}

/// <summary>An RSA private key as the DER RSAPrivateKey fields.</summary>
internal class CapiRsaKey
{
	public byte[] modulus;
	public uint publicExponent;
	public byte[] privateExponent;
	public byte[] prime1;
	public byte[] prime2;
	public byte[] exponent1;
	public byte[] exponent2;
	public byte[] coefficient;
}

/// <summary>crypt32 certificate calls on CERT_CONTEXT pointers.</summary>
internal static unsafe class NativeCertApi
{
	[DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	internal static extern int CertNameToStr(int encoding, ref CRYPT_BLOB name, uint stringType, char* text, int length);

	[DllImport("crypt32.dll", SetLastError = true)]
	internal static extern bool CertAddCertificateContextToStore(IntPtr store, CERT_CONTEXT* context, int disposition, CERT_CONTEXT** storeContext);

	[DllImport("crypt32.dll", SetLastError = true)]
	internal static extern bool CertAddEncodedCertificateToStore(IntPtr store, int encoding, byte* encoded, int length, int disposition, ref CERT_CONTEXT* storeContext);

	[DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	internal static extern bool CertStrToName(int encoding, string text, int stringType, IntPtr reserved, IntPtr encoded, ref int length, IntPtr error);

	[DllImport("crypt32.dll", SetLastError = true)]
	internal static extern CERT_CONTEXT* CertFindCertificateInStore(IntPtr store, int encoding, int flags, int findType, IntPtr findParameter, CERT_CONTEXT* previous);

	[DllImport("crypt32.dll", SetLastError = true)]
	internal static extern bool CertGetCertificateContextProperty(CERT_CONTEXT* context, int propertyId, void* data, ref int length);

	[DllImport("crypt32.dll")]
	internal static extern int CertGetPublicKeyLength(int encoding, CERT_PUBLIC_KEY_INFO* publicKey);

	[DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	internal static extern IntPtr PFXImportCertStore(CRYPT_BLOB* pfx, string password, uint flags);
}

/// <summary>Memory copies and file-time text for the native structures.</summary>
internal static unsafe class NativeMemory
{
	internal static void CopyMemory(byte* destination, byte* source, int length)
	{
		Buffer.MemoryCopy(source, destination, length, length);
	}

	internal static void CopyMemory(byte* destination, IntPtr source, int length)
	{
		CopyMemory(destination, (byte*)source, length);
	}

	/// <summary>A file time as local time in the format (day, month name, year, hour, minute, second).</summary>
	internal static string FormatFileTime(MYFILETIME time, string format)
	{
		long ticks = ((long)(uint)time.dwHighDateTime << 32) | (uint)time.dwLowDateTime;
		DateTime local = DateTime.FromFileTimeUtc(ticks).ToLocalTime();
		return string.Format(System.Globalization.CultureInfo.InvariantCulture, format, local.Day, System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedMonthName(local.Month), local.Year, local.Hour, local.Minute, local.Second);
	}
}

/// <summary>The SSPI calls that acquire and release credentials.</summary>
internal unsafe partial class SecurityBase
{
	[DllImport("secur32.dll", CharSet = CharSet.Unicode)]
	internal static extern int AcquireCredentialsHandle(string principal, string package, int usage, void* logonId, void* authData, int getKeyFunction, int getKeyArgument, [In, Out] Sftp.SecHandle credential, void* expiry);

	[DllImport("secur32.dll")]
	internal static extern int FreeCredentialsHandle([In] Sftp.SecHandle credential);
}

/// <summary>Schannel credentials of TLS 1.3 capable systems (SCH_CREDENTIALS).</summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct SchannelCredentials
{
	public uint Version;
	public uint CredentialFormat;
	public uint CredentialCount;
	public CERT_CONTEXT** Credentials;
	public void* RootStore;
	public uint MapperCount;
	public void** Mappers;
	public uint SessionLifespan;
	public uint Flags;
	public uint TlsParameterCount;
	public SchannelPolicy* TlsParameters;
}

/// <summary>The protocol and algorithm limits of Schannel credentials (TLS_PARAMETERS).</summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct SchannelPolicy
{
	public uint AlpnIdCount;
	public void* AlpnIds;
	public uint DisabledProtocols;
	public uint DisabledCryptoCount;
	public IntPtr DisabledCrypto;
	public uint Flags;
}

/// <summary>Schannel credentials of older systems (SCHANNEL_CRED).</summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct TlsCredentialSettings
{
	public uint Version;
	public uint CredentialCount;
	public CERT_CONTEXT** Credentials;
	public void* RootStore;
	public uint MapperCount;
	public void** Mappers;
	public uint SupportedAlgorithmCount;
	public uint* SupportedAlgorithms;
	public int EnabledProtocols;
	public uint MinimumCipherStrength;
	public uint MaximumCipherStrength;
	public uint SessionLifespan;
	public uint Flags;
	public int CredentialFormat;
}

/// <summary>
/// The key container of a certificate (CRYPT_KEY_PROV_INFO), with room for the strings the
/// property call writes after it.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 512)]
internal unsafe struct KeyContainerInfo
{
	public char* ContainerName;
	public char* ProviderName;
	public uint ProviderType;
	public uint Flags;
	public uint ParameterCount;
	public IntPtr Parameters;
	public uint KeySpec;
}

namespace Sftp
{
	/// <summary>An SSPI credential or context handle (CredHandle, CtxtHandle) as an object.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class SecHandle
	{
		public nint dwLower;
		public nint dwUpper;
	}
}

/// <summary>The trust status of a certificate chain built by the system (CERT_CHAIN_CONTEXT).</summary>
internal static partial class NativeKeychain
{
	/// <summary>The error and information bits of a chain's trust status.</summary>
	internal struct KeyAttributes
	{
		public int Status;
		public int Detail;
	}

	[DllImport("crypt32.dll", EntryPoint = "CertDuplicateCertificateChain")]
	internal static extern IntPtr CopyKeyRef(IntPtr chainContext);

	/// <summary>TrustStatus of the chain context: dwErrorStatus and dwInfoStatus after cbSize.</summary>
	internal static KeyAttributes GetAttributes(IntPtr chainContext)
	{
		KeyAttributes attributes = new KeyAttributes();
		attributes.Status = Marshal.ReadInt32(chainContext, 4);
		attributes.Detail = Marshal.ReadInt32(chainContext, 8);
		return attributes;
	}

	[DllImport("crypt32.dll", EntryPoint = "CertFreeCertificateChain")]
	internal static extern void Release(IntPtr chainContext);
}
