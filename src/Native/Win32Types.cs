using System;
using System.Runtime.InteropServices;

// Windows API structures that the P/Invoke callers name by their Win32 names. Layouts follow the
// Windows SDK headers. SYSTEMTIME and SecBufferDesc are joined in GlobalUsings.cs to the same
// layouts in Native, FILETIME to the framework's.

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct SecBuffer
{
	public int cbBuffer;
	public uint BufferType;
	public byte* pvBuffer;
}

[StructLayout(LayoutKind.Sequential)]
internal struct CRYPT_BLOB
{
	public int cbData;
	public IntPtr pbData;
}

[StructLayout(LayoutKind.Sequential)]
internal struct CRYPT_BIT_BLOB
{
	public int cbData;
	public IntPtr pbData;
	public int cUnusedBits;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CRYPT_ALGORITHM_IDENTIFIER
{
	public byte* pszObjId;
	public CRYPT_BLOB Parameters;
}

[StructLayout(LayoutKind.Sequential)]
internal struct CERT_PUBLIC_KEY_INFO
{
	public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
	public CRYPT_BIT_BLOB PublicKey;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CERT_EXTENSION
{
	public byte* pszObjId;
	public int fCritical;
	public CRYPT_BLOB Value;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CERT_INFO
{
	public uint dwVersion;
	public CRYPT_BLOB SerialNumber;
	public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
	public CRYPT_BLOB Issuer;
	public MYFILETIME NotBefore;
	public MYFILETIME NotAfter;
	public CRYPT_BLOB Subject;
	public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
	public CRYPT_BIT_BLOB IssuerUniqueId;
	public CRYPT_BIT_BLOB SubjectUniqueId;
	public uint cExtension;
	public CERT_EXTENSION* rgExtension;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CERT_REQUEST_INFO
{
	public uint dwVersion;
	public CRYPT_BLOB Subject;
	public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
	public uint cAttribute;
	public void* rgAttribute;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CERT_CONTEXT
{
	public int dwCertEncodingType;
	public byte* pbCertEncoded;
	public int cbCertEncoded;
	public CERT_INFO* pCertInfo;
	public IntPtr hCertStore;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CRYPT_ATTRIBUTE
{
	public byte* pszObjId;
	public int cValue;
	public CRYPT_BLOB* rgValue;
}

/// <summary>CERT_CHAIN_PARA with an empty requested usage (any usage).</summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CERT_CHAIN_PARA
{
	public int cbSize;
	public int dwType;
	public int cUsageIdentifier;
	public byte** rgpszUsageIdentifier;
}

[StructLayout(LayoutKind.Sequential)]
internal struct CERT_TRUST_STATUS
{
	public int dwErrorStatus;
	public int dwInfoStatus;
}

// The chain structures below hold only their leading fields; they are read through the pointers
// crypt32 returns and never allocated here.
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CERT_CHAIN_CONTEXT
{
	public int cbSize;
	public CERT_TRUST_STATUS TrustStatus;
	public int cChain;
	public CERT_SIMPLE_CHAIN** rgpChain;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CERT_SIMPLE_CHAIN
{
	public int cbSize;
	public CERT_TRUST_STATUS TrustStatus;
	public int cElement;
	public CERT_CHAIN_ELEMENT** rgpElement;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CERT_CHAIN_ELEMENT
{
	public int cbSize;
	public CERT_CONTEXT* pCertContext;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CERT_CHAIN_POLICY_STATUS
{
	public int cbSize;
	public uint dwError;
	public int lChainIndex;
	public int lElementIndex;
	public void* pvExtraPolicyStatus;
}
