using System;
using System.IO.Compression;
using nsoftware.Sys.Internal.Public;

namespace Authentication
{
	class CertificateOperations
	{
		/// <summary>
		/// Stores a pointer into the pinned OID bytes in the algorithm identifier passed by
		/// reference.
		/// </summary>
		internal static unsafe void SetSignatureAlgorithmOid(byte[] a, ref CERT_INFO b){fixed(byte* c=a)b.SignatureAlgorithm.pszObjId=c;}
		/// <summary>
		/// The char array of a elements is scratch space reinterpreted as the key info. a goes by
		/// ref so the call can report the size it used.
		/// </summary>
		internal static unsafe void ExportPublicKey(int a, nint b, int c, ref CERT_PUBLIC_KEY_INFO d)
		{ fixed (char* o = new char[a]){CERT_PUBLIC_KEY_INFO* e = (CERT_PUBLIC_KEY_INFO*)o; if(!CryptApi._SRA((System.IntPtr)b, c, 65537, e, ref a)){MemoryApi._zxC(); throw new nsoftware.Sys.Internal.Public.NSSystemException("Can\'t export public key.");}d=*e;}}
		internal static void SetKeyProvider(string a, string b, uint c, int d, nint e){SetKeyProviderInfo(a, b, c, d, SMIMECryptProv.GetProvType(ref b), e);}
		internal static unsafe void SetKeyProviderInfo(string a, string b, uint c, int d, uint e, nint o){
			// A provider name with a colon after its first character makes the type be derived
			// again from the name, replacing e.
			if (b != null && b.Length > 0 && b.IndexOf(':') > 0) e = SMIMECryptProv.GetProvType(ref b);
			// The software key storage provider always gets its fixed name and a type of zero,
			// whatever b and e held.
			if (StringHelper._rKC(a, "Microsoft Software Key Storage Provider")){b = "Microsoft Software Key Storage Provider"; e = 0;}
			// Both names get an explicit terminator before pinning because the native side reads
			// them as null-terminated wide strings.
			fixed (char* m = (a + "\0").ToCharArray()) fixed (char* n = (b + "\0").ToCharArray()) {KeyProviderInfo p; p._bNB= m; p._LIb = n; p._waA = e; p._Gzc = (uint)d; p._qrb=c; if (!CryptApi._sfb((CERT_CONTEXT*)o, 2, 0, &p))throw new nsoftware.Sys.Internal.Public.NSSystemException("Can\'t set key provider info.");}
		}
		internal static unsafe void EncodeCertificate(System.IntPtr a, int b, CERT_INFO c, CRYPT_ALGORITHM_IDENTIFIER d, byte[] e, ref int o) { fixed (byte* p = e)if(!CryptApi._pCd(a, b, 1, 2, &c, &d, System.IntPtr.Zero, p, ref o))throw new nsoftware.Sys.Internal.Public.NSSystemException("The certificate could not be encoded."); }
		internal static unsafe void CreateSigningRequest(nint a, int b, byte[] c, CERT_REQUEST_INFO d, byte[] e, byte[] o, byte[] p, ref int s) { CRYPT_BLOB x = new CRYPT_BLOB(); CRYPT_ALGORITHM_IDENTIFIER y = new CRYPT_ALGORITHM_IDENTIFIER(); fixed (byte* f = c) y.pszObjId = f; y.Parameters = x; if(o != null && p != null){CRYPT_BLOB z;CryptAttribute _z; fixed (byte* v = p) fixed(byte* g=o){z.cbData=o.Length;z.pbData=new System.IntPtr(g);_z._8PB = v; _z._59B = 1; _z._uFB = &z;d.cAttribute=1;d.rgAttribute=&_z;}}fixed (byte* h = e) {if(!CryptApi._pCd(a, b, 65537, 4, &d, &y, System.IntPtr.Zero, h, ref s))throw new nsoftware.Sys.Internal.Public.NSSystemException("Cannot create certificate signing request.");}}
		/// <summary>
		/// Two passes: the first call with a zero buffer only reports the needed length, and the
		/// second fills a buffer of that size. The result is copied out at the length the second
		/// call reports, which can be smaller than the first.
		/// </summary>
		internal static unsafe byte[] ExportCertificate(int a, nint b, CRYPT_BLOB c, String d, uint e)
		{c.cbData=0;c.pbData=System.IntPtr.Zero;if(!CryptApi._BMb((System.IntPtr)b, &c, d, null, e))throw new nsoftware.Sys.Internal.Public.NSSystemException("Can\'t export certificate.");byte[] f=new byte[c.cbData];c.cbData=f.Length;fixed(byte* g=f){c.pbData=new System.IntPtr(g);if(!CryptApi._BMb((System.IntPtr)b, &c, d, null, e))throw new nsoftware.Sys.Internal.Public.NSSystemException("Can\'t export certificate.");}byte[] h=new byte[c.cbData];Array.Copy(f,0,h,0,c.cbData);return h;}
		internal static unsafe CERT_REQUEST_INFO ReadCertRequestInfo(byte[] a) { CERT_REQUEST_INFO b; fixed(byte* c = a) {b=*(CERT_REQUEST_INFO*)c;}return b;}
		/// <summary>
		/// Advances by one whole NativeRecordA, so the step is the record size, not one byte.
		/// </summary>
		internal static unsafe nint NextEntryA(nint a){NativeRecordA* b;b=(NativeRecordA*)(System.IntPtr)a;b++;return (System.IntPtr)b;}
		/// <summary>
		/// Same stepping as NextEntryA, by the size of NativeRecordB.
		/// </summary>
		internal static unsafe nint NextEntryB(nint a){NativeRecordB* b;b=(NativeRecordB*)(System.IntPtr)a;b++;return (System.IntPtr)b;}
	}
}
