// The SSPI and certificate-chain calls of the Schannel engine (Sftp.SecureChannel through
// Authentication.SchannelHelpers). Windows only; the engine is used behind IsWindows().
using System;
using System.Runtime.InteropServices;

internal static unsafe partial class WinSSL
{
	[DllImport("secur32.dll")]
	internal static extern int ApplyControlToken([In] Sftp.SecHandle context, ref SecBufferDesc input);

	[DllImport("secur32.dll")]
	internal static extern int EncryptMessage([In] Sftp.SecHandle context, uint quality, SecBufferDesc* message, uint sequence);

	[DllImport("secur32.dll")]
	internal static extern int DecryptMessage([In] Sftp.SecHandle context, SecBufferDesc* message, uint sequence, uint* quality);
}

internal unsafe partial class SecurityBase
{
	[DllImport("secur32.dll", CharSet = CharSet.Unicode)]
	internal static extern int InitializeSecurityContext([In] Sftp.SecHandle credential, [In] Sftp.SecHandle context, string target, uint flags, int reserved1, uint dataRepresentation, SecBufferDesc* input, int reserved2, [In, Out] Sftp.SecHandle newContext, SecBufferDesc* output, ref uint attributes, ref ulong expiry);

	[DllImport("secur32.dll")]
	internal static extern int AcceptSecurityContext([In] Sftp.SecHandle credential, [In] Sftp.SecHandle context, SecBufferDesc* input, uint flags, uint dataRepresentation, [In, Out] Sftp.SecHandle newContext, SecBufferDesc* output, ref uint attributes, ref ulong expiry);

	[DllImport("secur32.dll")]
	internal static extern int QueryContextAttributes([In] Sftp.SecHandle context, uint attribute, void* buffer);

	[DllImport("secur32.dll")]
	internal static extern int FreeContextBuffer(void* buffer);
}

namespace Authentication
{
	internal static unsafe partial class CryptApi
	{
		[DllImport("crypt32.dll")]
		internal static extern bool CertVerifyCertificateChainPolicy(void* policyOid, void* chainContext, CERT_CHAIN_POLICY_PARA* policyPara, CERT_CHAIN_POLICY_STATUS* policyStatus);
	}
}

/// <summary>SCHANNEL_ALERT_TOKEN: the alert ApplyControlToken makes the context send.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct SCHANNEL_ALERT_TOKEN
{
	public uint dwTokenType;
	public uint dwAlertType;
	public uint dwAlertNumber;
}

/// <summary>SSL_EXTRA_CERT_CHAIN_POLICY_PARA: the server name and role of the SSL chain policy.</summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct SSL_EXTRA_CERT_CHAIN_POLICY_PARA
{
	public int cbSize;
	public uint dwAuthType;
	public uint fdwChecks;
	public char* pwszServerName;
}

/// <summary>CERT_CHAIN_POLICY_PARA.</summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CERT_CHAIN_POLICY_PARA
{
	public int cbSize;
	public int dwFlags;
	public void* pvExtraPolicyPara;
}

/// <summary>SecPkgContext_ConnectionInfo: the negotiated protocol and algorithms.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct SecPkgContext_ConnectionInfo
{
	public uint dwProtocol;
	public uint aiCipher;
	public uint dwCipherStrength;
	public uint aiHash;
	public uint dwHashStrength;
	public uint aiExch;
	public uint dwExchStrength;
}

/// <summary>SecPkgContext_SessionInfo: flag 1 when the session was resumed.</summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct SecPkgContext_SessionInfo
{
	public uint dwFlags;
	public uint cbSessionId;
	public fixed byte rgbSessionId[32];
}

/// <summary>SecPkgContext_StreamSizes: the record header, trailer and message sizes.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct SecPkgContext_StreamSizes
{
	public int cbHeader;
	public int cbTrailer;
	public int cbMaximumMessage;
	public int cBuffers;
	public int cbBlockSize;
}
