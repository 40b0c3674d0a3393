using System;
using System.IO.Compression;
using nsoftware.Sys.Internal.Public;

namespace Authentication
{
	partial class CertificateOperations
	{
		/// <summary>
		/// Stores a pointer into the pinned OID bytes in the algorithm identifier passed by
		/// reference.
		/// </summary>
		internal static unsafe void SetCertInfoSignatureAlg(byte[] algorithmOid, ref CERT_INFO info){fixed(byte* pAlgorithmOid=algorithmOid)info.SignatureAlgorithm.pszObjId=pAlgorithmOid;}
		/// <summary>
		/// The char array of size elements is scratch space reinterpreted as the key info. size goes by
		/// ref so the call can report the size it used.
		/// </summary>
		internal static unsafe void CryptExportPublicKeyInfo(int size, nint provider, int keySpec, ref CERT_PUBLIC_KEY_INFO publicKeyInfo)
		{ fixed (char* o = new char[size]){CERT_PUBLIC_KEY_INFO* pPublicKeyInfo = (CERT_PUBLIC_KEY_INFO*)o; if(!WinSSL.CryptExportPublicKeyInfo((System.IntPtr)provider, keySpec, 65537, pPublicKeyInfo, ref size)){MemoryApi.GetLastErrorMessage(); throw new NSSystemException("Can\'t export public key.");}publicKeyInfo=*pPublicKeyInfo;}}
		internal static void CertSetCertificateContextProperty(string containerName, string providerName, uint flags, int keySpec, nint context){SetKeyProviderInfo(containerName, providerName, flags, keySpec, Sftp.CryptoProviderContext.ParseProviderType(ref providerName), context);}
		internal static unsafe void SetKeyProviderInfo(string containerName, string providerName, uint flags, int keySpec, uint providerType, nint o){
			// A provider name with a colon after its first character makes the type be derived
			// again from the name, replacing providerType.
			if (providerName != null && providerName.Length > 0 && providerName.IndexOf(':') > 0) providerType = Sftp.CryptoProviderContext.ParseProviderType(ref providerName);
			// The software key storage provider always gets its fixed name and a type of zero,
			// whatever providerName and providerType held.
			if (Sftp.ByteUtil.EqualsIgnoreCase(containerName, "Microsoft Software Key Storage Provider")){providerName = "Microsoft Software Key Storage Provider"; providerType = 0;}
			// Both names get an explicit terminator before pinning because the native side reads
			// them as null-terminated wide strings.
			fixed (char* m = (containerName + "\0").ToCharArray()) fixed (char* n = (providerName + "\0").ToCharArray()) {KeyContainerInfo p; p.ContainerName = m; p.ProviderName = n; p.ProviderType = providerType; p.KeySpec = (uint)keySpec; p.Flags = flags; if (!WinSSL.CertSetCertificateContextProperty(o, 2, 0, &p))throw new NSSystemException("Can\'t set key provider info.");}
		}
		internal static unsafe void CryptSignAndEncodeCertificate(System.IntPtr provider, int keySpec, CERT_INFO info, CRYPT_ALGORITHM_IDENTIFIER signatureAlgorithm, byte[] encoded, ref int o) { fixed (byte* p = encoded)if(!WinSSL.CryptSignAndEncodeCertificate(provider, keySpec, 1, 2, &info, &signatureAlgorithm, System.IntPtr.Zero, p, ref o))throw new NSSystemException("The certificate could not be encoded."); }
		internal static unsafe void CreateSigningRequest(nint provider, int keySpec, byte[] algorithmOid, CERT_REQUEST_INFO requestInfo, byte[] encoded, byte[] o, byte[] p, ref int s) { CRYPT_BLOB x = new CRYPT_BLOB(); CRYPT_ALGORITHM_IDENTIFIER y = new CRYPT_ALGORITHM_IDENTIFIER(); fixed (byte* pAlgorithmOid = algorithmOid) y.pszObjId = pAlgorithmOid; y.Parameters = x; if(o != null && p != null){CRYPT_BLOB z;CRYPT_ATTRIBUTE _z; fixed (byte* v = p) fixed(byte* pAttributeValue=o){z.cbData=o.Length;z.pbData=new System.IntPtr(pAttributeValue);_z.pszObjId = v; _z.cValue = 1; _z.rgValue = &z;requestInfo.cAttribute=1;requestInfo.rgAttribute=&_z;}}fixed (byte* pEncoded = encoded) {if(!WinSSL.CryptSignAndEncodeCertificate(provider, keySpec, 65537, 4, &requestInfo, &y, System.IntPtr.Zero, pEncoded, ref s))throw new NSSystemException("Cannot create certificate signing request.");}}
		/// <summary>
		/// Two passes: the first call with a zero buffer only reports the needed length, and the
		/// second fills a buffer of that size. The result is copied out at the length the second
		/// call reports, which can be smaller than the first.
		/// </summary>
		internal static unsafe byte[] GetPFXExportCertStore(int a, nint store, CRYPT_BLOB blob, String password, uint flags)
		{blob.cbData=0;blob.pbData=System.IntPtr.Zero;if(!WinSSL.PFXExportCertStoreEx((System.IntPtr)store, ref blob, password, System.IntPtr.Zero, (int)flags))throw new NSSystemException("Can\'t export certificate.");byte[] buffer=new byte[blob.cbData];blob.cbData=buffer.Length;fixed(byte* pBuffer=buffer){blob.pbData=new System.IntPtr(pBuffer);if(!WinSSL.PFXExportCertStoreEx((System.IntPtr)store, ref blob, password, System.IntPtr.Zero, (int)flags))throw new NSSystemException("Can\'t export certificate.");}byte[] pfx=new byte[blob.cbData];Array.Copy(buffer,0,pfx,0,blob.cbData);return pfx;}
		internal static unsafe CERT_REQUEST_INFO SetCSR(byte[] decoded) { CERT_REQUEST_INFO requestInfo; fixed(byte* pDecoded = decoded) {requestInfo=*(CERT_REQUEST_INFO*)pDecoded;}return requestInfo;}
		/// <summary>
		/// Advances by one whole NativeRecordA (one simple-chain pointer), so the step is the record size, not one byte.
		/// </summary>
		internal static unsafe nint GetNextChain(nint chainEntry){NativeRecordA* entry;entry=(NativeRecordA*)(System.IntPtr)chainEntry;entry++;return (System.IntPtr)entry;}
		/// <summary>
		/// Same stepping as GetNextChain, by the size of NativeRecordB (one chain-element pointer).
		/// </summary>
		internal static unsafe nint GetNextChainElem(nint elementEntry){NativeRecordB* entry;entry=(NativeRecordB*)(System.IntPtr)elementEntry;entry++;return (System.IntPtr)entry;}
	}
}
