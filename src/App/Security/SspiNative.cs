// The SSPI calls of the GSS-API (Kerberos/SPNEGO) context of SSH login (Authentication.SspiHelper
// and SspiAuthenticator). Windows only; the SSH client reaches them behind EmptyData.IsWindows().
using System;
using System.Runtime.InteropServices;

/// <summary>
/// The SSPI entry points, called statically, and the base of the SSPI contexts: a context's
/// Dispose frees the handles it holds.
/// </summary>
internal unsafe partial class SecurityBase
{
	public virtual void Dispose() {}

	[DllImport("secur32.dll")]
	internal static extern int QueryCredentialsAttributes([In] Sftp.SecHandle credential, uint attribute, void* buffer);

	[DllImport("secur32.dll")]
	internal static extern int QuerySecurityContextToken([In] Sftp.SecHandle context, out IntPtr token);

	[DllImport("secur32.dll")]
	internal static extern int MakeSignature([In] Sftp.SecHandle context, uint quality, SecBufferDesc* message, uint sequence);

	[DllImport("secur32.dll")]
	internal static extern int VerifySignature([In] Sftp.SecHandle context, SecBufferDesc* message, uint sequence, ref uint quality);

	internal static int DeleteSecurityContext(Sftp.SecHandle context) { return WinSSL.DeleteSecurityContext(context); }

	internal static int EncryptMessage(Sftp.SecHandle context, uint quality, SecBufferDesc* message, uint sequence) { return WinSSL.EncryptMessage(context, quality, message, sequence); }

	internal static int DecryptMessage(Sftp.SecHandle context, SecBufferDesc* message, uint sequence, ref uint quality)
	{
		fixed (uint* qualityPointer = &quality)
		{
			return WinSSL.DecryptMessage(context, message, sequence, qualityPointer);
		}
	}

	internal static bool CloseHandle(IntPtr handle) { return Sftp.WindowsImpersonator.CloseHandle(handle); }
}

/// <summary>SecBuffer types and the Kerberos wrap flag of EncryptMessage.</summary>
internal static class SecurityMechanism
{
	public const uint SECBUFFER_DATA = 1;
	public const uint SECBUFFER_TOKEN = 2;
	public const uint SECBUFFER_PADDING = 9;
	public const uint SECBUFFER_STREAM = 10;
	public const uint SECBUFFER_CHANNEL_BINDINGS = 14;
	public const uint KERB_WRAP_NO_ENCRYPT = 0x80000001;
}

/// <summary>The QueryContextAttributes attributes.</summary>
internal static class SECPKG_ATTR
{
	public const uint SECPKG_ATTR_NAMES = 1;
	public const uint SECPKG_ATTR_SESSION_KEY = 9;
	public const uint SECPKG_ATTR_NATIVE_NAMES = 13;
	public const uint SECPKG_ATTR_ENDPOINT_BINDINGS = 26;
}

/// <summary>The QueryCredentialsAttributes attribute and the AcquireCredentialsHandle uses.</summary>
internal static class SECPKG_CRED
{
	public const uint SECPKG_CRED_ATTR_NAMES = 1;
	public const int SECPKG_CRED_INBOUND = 1;
	public const int SECPKG_CRED_OUTBOUND = 2;
}

/// <summary>SecPkgContext_Names: the user name of a context or credential.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct SecPkgContextNames
{
	public IntPtr UserName;
}

/// <summary>SecPkgContext_NativeNames: the client and server names of a context.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct SecPkgContextNativeNames
{
	public IntPtr ClientName;
	public IntPtr ServerName;
}

/// <summary>SecPkgContext_SessionKey: the session key of a context.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct SecPkgContextBytes
{
	public uint Length;
	public IntPtr Buffer;
}

/// <summary>SecPkgContext_Bindings: the channel bindings of a TLS context.</summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct SecPkgContext_Bindings
{
	public uint BindingsLength;
	public void* Bindings;
}

/// <summary>SEC_WINNT_AUTH_IDENTITY_W: explicit credentials for AcquireCredentialsHandle.</summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct SecWinntAuthIdentity
{
	public char* User;
	public int UserLength;
	public char* Domain;
	public int DomainLength;
	public char* Password;
	public int PasswordLength;
	public int Flags;
}

/// <summary>DOMAIN_CONTROLLER_INFOW, as DsGetDcName returns it.</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct DomainControllerInfo
{
	public string DomainControllerName;
	public string DomainControllerAddress;
	public uint DomainControllerAddressType;
	public Guid DomainGuid;
	public string DomainName;
	public string DnsForestName;
	public uint Flags;
	public string DcSiteName;
	public string ClientSiteName;
}
