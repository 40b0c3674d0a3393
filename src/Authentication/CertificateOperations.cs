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
		internal static unsafe void SetCertInfoSignatureAlg(byte[] a, ref CERT_INFO b){fixed(byte* c=a)b.SignatureAlgorithm.pszObjId=c;}
		/// <summary>
		/// The char array of a elements is scratch space reinterpreted as the key info. a goes by
		/// ref so the call can report the size it used.
		/// </summary>
		internal static unsafe void CryptExportPublicKeyInfo(int a, nint b, int c, ref CERT_PUBLIC_KEY_INFO d)
		{ fixed (char* o = new char[a]){CERT_PUBLIC_KEY_INFO* e = (CERT_PUBLIC_KEY_INFO*)o; if(!WinSSL.CryptExportPublicKeyInfo((System.IntPtr)b, c, 65537, e, ref a)){MemoryApi.GetLastErrorMessage(); throw new NSSystemException("Can\'t export public key.");}d=*e;}}
		internal static void CertSetCertificateContextProperty(string a, string b, uint c, int d, nint e){SetKeyProviderInfo(a, b, c, d, Sftp.CryptoProviderContext.ParseProviderType(ref b), e);}
		internal static unsafe void SetKeyProviderInfo(string a, string b, uint c, int d, uint e, nint o){
			// A provider name with a colon after its first character makes the type be derived
			// again from the name, replacing e.
			if (b != null && b.Length > 0 && b.IndexOf(':') > 0) e = Sftp.CryptoProviderContext.ParseProviderType(ref b);
			// The software key storage provider always gets its fixed name and a type of zero,
			// whatever b and e held.
			if (Sftp.ByteUtil.EqualsIgnoreCase(a, "Microsoft Software Key Storage Provider")){b = "Microsoft Software Key Storage Provider"; e = 0;}
			// Both names get an explicit terminator before pinning because the native side reads
			// them as null-terminated wide strings.
			fixed (char* m = (a + "\0").ToCharArray()) fixed (char* n = (b + "\0").ToCharArray()) {KeyContainerInfo p; p.ContainerName = m; p.ProviderName = n; p.ProviderType = e; p.KeySpec = (uint)d; p.Flags = c; if (!WinSSL.CertSetCertificateContextProperty(o, 2, 0, &p))throw new NSSystemException("Can\'t set key provider info.");}
		}
		internal static unsafe void CryptSignAndEncodeCertificate(System.IntPtr a, int b, CERT_INFO c, CRYPT_ALGORITHM_IDENTIFIER d, byte[] e, ref int o) { fixed (byte* p = e)if(!WinSSL.CryptSignAndEncodeCertificate(a, b, 1, 2, &c, &d, System.IntPtr.Zero, p, ref o))throw new NSSystemException("The certificate could not be encoded."); }
		internal static unsafe void CreateSigningRequest(nint a, int b, byte[] c, CERT_REQUEST_INFO d, byte[] e, byte[] o, byte[] p, ref int s) { CRYPT_BLOB x = new CRYPT_BLOB(); CRYPT_ALGORITHM_IDENTIFIER y = new CRYPT_ALGORITHM_IDENTIFIER(); fixed (byte* f = c) y.pszObjId = f; y.Parameters = x; if(o != null && p != null){CRYPT_BLOB z;CRYPT_ATTRIBUTE _z; fixed (byte* v = p) fixed(byte* g=o){z.cbData=o.Length;z.pbData=new System.IntPtr(g);_z.pszObjId = v; _z.cValue = 1; _z.rgValue = &z;d.cAttribute=1;d.rgAttribute=&_z;}}fixed (byte* h = e) {if(!WinSSL.CryptSignAndEncodeCertificate(a, b, 65537, 4, &d, &y, System.IntPtr.Zero, h, ref s))throw new NSSystemException("Cannot create certificate signing request.");}}
		/// <summary>
		/// Two passes: the first call with a zero buffer only reports the needed length, and the
		/// second fills a buffer of that size. The result is copied out at the length the second
		/// call reports, which can be smaller than the first.
		/// </summary>
		internal static unsafe byte[] GetPFXExportCertStore(int a, nint b, CRYPT_BLOB c, String d, uint e)
		{c.cbData=0;c.pbData=System.IntPtr.Zero;if(!WinSSL.PFXExportCertStoreEx((System.IntPtr)b, ref c, d, System.IntPtr.Zero, (int)e))throw new NSSystemException("Can\'t export certificate.");byte[] f=new byte[c.cbData];c.cbData=f.Length;fixed(byte* g=f){c.pbData=new System.IntPtr(g);if(!WinSSL.PFXExportCertStoreEx((System.IntPtr)b, ref c, d, System.IntPtr.Zero, (int)e))throw new NSSystemException("Can\'t export certificate.");}byte[] h=new byte[c.cbData];Array.Copy(f,0,h,0,c.cbData);return h;}
		internal static unsafe CERT_REQUEST_INFO SetCSR(byte[] a) { CERT_REQUEST_INFO b; fixed(byte* c = a) {b=*(CERT_REQUEST_INFO*)c;}return b;}
		/// <summary>
		/// Advances by one whole NativeRecordA (one simple-chain pointer), so the step is the record size, not one byte.
		/// </summary>
		internal static unsafe nint GetNextChain(nint a){NativeRecordA* b;b=(NativeRecordA*)(System.IntPtr)a;b++;return (System.IntPtr)b;}
		/// <summary>
		/// Same stepping as GetNextChain, by the size of NativeRecordB (one chain-element pointer).
		/// </summary>
		internal static unsafe nint GetNextChainElem(nint a){NativeRecordB* b;b=(NativeRecordB*)(System.IntPtr)a;b++;return (System.IntPtr)b;}
	}
}
