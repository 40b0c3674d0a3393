using System;
using System.IO.Compression;
using nsoftware.Sys.Internal.Public;

namespace Authentication
{
	partial class CertificateOperations
	{
		/// <summary>
		/// Stores a pointer to an AllocHGlobal copy of the OID bytes in the algorithm identifier
		/// passed by reference, so it stays valid after the call; the caller frees it.
		/// </summary>
		internal static unsafe void SetCertInfoSignatureAlg(byte[] algorithmOid, ref CERT_INFO info){System.IntPtr pAlgorithmOid=System.Runtime.InteropServices.Marshal.AllocHGlobal(algorithmOid.Length);System.Runtime.InteropServices.Marshal.Copy(algorithmOid,0,pAlgorithmOid,algorithmOid.Length);info.SignatureAlgorithm.pszObjId=(byte*)pAlgorithmOid;}
		/// <summary>
		/// The char array of size elements is scratch space reinterpreted as the key info. size goes by
		/// ref so the call can report the size it used.
		/// </summary>
		internal static unsafe void CryptExportPublicKeyInfo(int size, nint provider, int keySpec, ref CERT_PUBLIC_KEY_INFO publicKeyInfo)
		{ fixed (char* pScratch = new char[size]){CERT_PUBLIC_KEY_INFO* pPublicKeyInfo = (CERT_PUBLIC_KEY_INFO*)pScratch; if(!WinSSL.CryptExportPublicKeyInfo((System.IntPtr)provider, keySpec, 65537, pPublicKeyInfo, ref size)){MemoryApi.GetLastErrorMessage(); throw new NSSystemException("Can\'t export public key.");}publicKeyInfo=*pPublicKeyInfo;}}
		internal static void CertSetCertificateContextProperty(string containerName, string providerName, uint flags, int keySpec, nint context){SetKeyProviderInfo(containerName, providerName, flags, keySpec, Sftp.CryptoProviderContext.ParseProviderType(ref providerName), context);}
		internal static unsafe void SetKeyProviderInfo(string containerName, string providerName, uint flags, int keySpec, uint providerType, nint context){
			// A provider name with a colon after its first character makes the type be derived
			// again from the name, replacing providerType.
			if (providerName != null && providerName.Length > 0 && providerName.IndexOf(':') > 0) providerType = Sftp.CryptoProviderContext.ParseProviderType(ref providerName);
			// The software key storage provider always gets its fixed name and a type of zero,
			// whatever providerName and providerType held.
			if (Sftp.ByteUtil.EqualsIgnoreCase(containerName, "Microsoft Software Key Storage Provider")){providerName = "Microsoft Software Key Storage Provider"; providerType = 0;}
			// Both names get an explicit terminator before pinning because the native side reads
			// them as null-terminated wide strings.
			fixed (char* pContainerName = (containerName + "\0").ToCharArray()) fixed (char* pProviderName = (providerName + "\0").ToCharArray()) {KeyContainerInfo keyProviderInfo; keyProviderInfo.ContainerName = pContainerName; keyProviderInfo.ProviderName = pProviderName; keyProviderInfo.ProviderType = providerType; keyProviderInfo.KeySpec = (uint)keySpec; keyProviderInfo.Flags = flags; if (!WinSSL.CertSetCertificateContextProperty(context, 2, 0, &keyProviderInfo))throw new NSSystemException("Can\'t set key provider info.");}
		}
		internal static unsafe void CryptSignAndEncodeCertificate(System.IntPtr provider, int keySpec, CERT_INFO info, CRYPT_ALGORITHM_IDENTIFIER signatureAlgorithm, byte[] encoded, ref int encodedLength) { fixed (byte* pEncoded = encoded)if(!WinSSL.CryptSignAndEncodeCertificate(provider, keySpec, 1, 2, &info, &signatureAlgorithm, System.IntPtr.Zero, pEncoded, ref encodedLength))throw new NSSystemException("The certificate could not be encoded."); }
		internal static unsafe void CreateSigningRequest(nint provider, int keySpec, byte[] algorithmOid, CERT_REQUEST_INFO requestInfo, byte[] encoded, byte[] attributeValue, byte[] attributeOid, ref int encodedLength) { CRYPT_BLOB parameters = new CRYPT_BLOB(); CRYPT_ALGORITHM_IDENTIFIER signatureAlgorithm = new CRYPT_ALGORITHM_IDENTIFIER(); fixed (byte* pAlgorithmOid = algorithmOid, pAttributeOid = attributeOid, pAttributeValue = attributeValue, pEncoded = encoded) { signatureAlgorithm.pszObjId = pAlgorithmOid; signatureAlgorithm.Parameters = parameters; if(attributeValue != null && attributeOid != null){CRYPT_BLOB valueBlob;CRYPT_ATTRIBUTE attribute; valueBlob.cbData=attributeValue.Length;valueBlob.pbData=new System.IntPtr(pAttributeValue);attribute.pszObjId = pAttributeOid; attribute.cValue = 1; attribute.rgValue = &valueBlob;requestInfo.cAttribute=1;requestInfo.rgAttribute=&attribute;} if(!WinSSL.CryptSignAndEncodeCertificate(provider, keySpec, 65537, 4, &requestInfo, &signatureAlgorithm, System.IntPtr.Zero, pEncoded, ref encodedLength))throw new NSSystemException("Cannot create certificate signing request.");}}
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
