/*
 * Wraps macOS CoreFoundation, Security and CFNetwork C functions so managed code can evaluate
 * certificate trust and read the system proxy for a URL. The static constructor loads the
 * CoreFoundation array callbacks once. EvaluateTrust builds certificate objects, packs them with
 * CreateCFArray, adds a policy from CreateSslPolicy and evaluates the result. GetSystemProxy
 * resolves three proxy dictionary keys on first use and caches them. Objects that EvaluateTrust,
 * CreateSslPolicy and GetSystemProxy create for their own use are released through SafeRelease in
 * finally blocks, so a thrown NSSystemException does not skip cleanup.
 */
using System;
using System.Runtime.InteropServices;
using nsoftware.Sys.Internal.Public;

namespace Authentication
{
#pragma warning disable	CS0219, CS1591, CS0618, CS0169, CS3021, CS1571, CS1570, CS1574, CS0252, CS0660, CS0661, CS1572, CS0162, CS1573, CS1587, CA1401, CA1069, CA1707, CA1720, CA1719
	internal partial class AppleNativeMethods
	{
		private const string CoreFoundationLibrary = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
		private const string SecurityLibrary = "/System/Library/Frameworks/Security.framework/Security";
		private const string SystemLibrary = "/usr/lib/libSystem.dylib";
		private const string FoundationLibrary = "/System/Library/Frameworks/Foundation.framework/Versions/C/Foundation";
		/// <summary>
		/// True only after the static constructor opened CoreFoundation; IsLoaded reports it, and
		/// any exception during loading leaves it false.
		/// </summary>
		private static readonly bool loaded;
		/// <summary>
		/// Holds the address of the kCFTypeArrayCallBacks symbol, not a value read from it, because
		/// CFArrayCreate takes that pointer directly. It stays zero if loading failed.
		/// </summary>
		private static readonly IntPtr typeArrayCallBacks;
		/// <summary>
		/// The three proxy key fields hold symbol addresses found with dlsym and cached by
		/// GetSystemProxy. Each key itself is read through its address with Marshal.ReadIntPtr.
		/// </summary>
		private static IntPtr proxyPortNumberKey;
		private static IntPtr proxyHostNameKey;
		private static IntPtr proxyTypeKey;

		[DllImport(SystemLibrary, EntryPoint="dlclose")] public static extern int dlclose(IntPtr p0);
		[DllImport(SystemLibrary, EntryPoint="dlopen")] public static extern IntPtr dlopen(string p0, int p1);
		[DllImport(SystemLibrary, EntryPoint="dlsym")] public static extern IntPtr dlsym(IntPtr p0, string p1);
		[DllImport(CoreFoundationLibrary, EntryPoint="CFDataCreate")] internal static extern IntPtr CFDataCreate(IntPtr p0, IntPtr p1, IntPtr p2);
		[DllImport(CoreFoundationLibrary, EntryPoint="CFRelease")] internal static extern void CFRelease(IntPtr p0);
		[DllImport(SecurityLibrary, EntryPoint="SecCertificateCreateWithData")] private static extern IntPtr SecCertificateCreateWithData(IntPtr p0, IntPtr p1);
		[DllImport(SecurityLibrary, EntryPoint="SecPolicyCreateSSL")] private static extern IntPtr SecPolicyCreateSSL(bool p0, IntPtr p1);
		[DllImport(CoreFoundationLibrary, EntryPoint="CFStringCreateWithCharacters", CharSet=CharSet.Unicode)] private static extern IntPtr CFStringCreateWithCharacters(IntPtr p0, string p1, int p2);
		[DllImport(SecurityLibrary, EntryPoint="SecTrustCreateWithCertificates")] private static extern SecStatus SecTrustCreateWithCertificates(IntPtr p0, IntPtr p1, out IntPtr p2);
		[DllImport(CoreFoundationLibrary, EntryPoint="CFArrayCreate")] private static extern IntPtr CFArrayCreate(IntPtr p0, IntPtr p1, int p2, IntPtr p3);
		[DllImport(SecurityLibrary, EntryPoint="SecTrustEvaluate")] private static extern SecStatus SecTrustEvaluate(IntPtr p0, out TrustResultType p1);


		[DllImport (FoundationLibrary, EntryPoint = "CFURLCreateWithBytes")] private static extern IntPtr CFURLCreateWithBytes (IntPtr p0, string p1, int p2, int p3, IntPtr p4);
		[DllImport (FoundationLibrary, EntryPoint = "CFNetworkCopySystemProxySettings")] private static extern IntPtr CFNetworkCopySystemProxySettings ();
		[DllImport (FoundationLibrary, EntryPoint = "CFNetworkCopyProxiesForURL")] private static extern IntPtr CFNetworkCopyProxiesForURL (IntPtr p0, IntPtr p1);

		[DllImport (FoundationLibrary, EntryPoint = "CFArrayGetValueAtIndex")] private static extern IntPtr CFArrayGetValueAtIndex (IntPtr p0, int p1);
		[DllImport (FoundationLibrary, EntryPoint = "CFDictionaryGetValue")] private static extern IntPtr CFDictionaryGetValue (IntPtr p0, IntPtr p1);
		[DllImport (FoundationLibrary, EntryPoint = "CFNumberGetValue")] private static extern bool CFNumberGetValue (IntPtr p0, int p1, out int p2);
		[DllImport (FoundationLibrary, EntryPoint = "CFStringGetLength")] private static extern int CFStringGetLength (IntPtr p0);
		[DllImport (FoundationLibrary, EntryPoint = "CFStringGetCString")] private static extern bool CFStringGetCString (IntPtr p0, IntPtr p1, int p2, int p3);

		/// <summary>
		/// Fields are reset to zero before loading, so a failed or throwing dlopen leaves a
		/// consistent unloaded state. The empty catch keeps a missing library from surfacing as a
		/// TypeInitializationException on every later use of the class.
		/// </summary>
		static AppleNativeMethods ()
		{
			loaded = false;
			typeArrayCallBacks = IntPtr.Zero;
			proxyPortNumberKey = IntPtr.Zero;
			proxyHostNameKey = IntPtr.Zero;
			proxyTypeKey = IntPtr.Zero;

			try {
				var p = dlopen (CoreFoundationLibrary, 0);
				if (p != IntPtr.Zero) {
					try {
						loaded = true;
						// dlsym gives the address of the global callbacks structure. It is passed
						// on unchanged, so arrays built by CreateCFArray retain their items.
						typeArrayCallBacks = dlsym (p, "kCFTypeArrayCallBacks");
					} finally {
						dlclose (p);
					}
				}
			} catch { }
		}

		/// <summary>
		/// Returns the Security framework's trust result cast to int; str is an optional host name
		/// for the SSL policy. Throws NSSystemException on a null dat or when the create or
		/// evaluate status is not success. An empty dat still reaches native code as an empty
		/// array.
		/// </summary>
		internal static int EvaluateTrust (bool server, string str, params byte[][] dat)
		{
			if (dat == null) {
				throw new NSSystemException ("Certificates should not be null.");
			}
			// Slots start at IntPtr.Zero, so if creating a certificate throws partway, the finally
			// releases only the ones already made.
			IntPtr[] certificates = new IntPtr[dat.Length];
			IntPtr certificateArray = IntPtr.Zero;
			IntPtr policy = IntPtr.Zero;
			IntPtr zero = IntPtr.Zero;
			try {
				for (int i = 0; i < dat.Length; i++) {
					certificates [i] = CreateSecCertificate (dat [i]);
				}
				certificateArray = CreateCFArray (certificates);
				policy = CreateSslPolicy (server, str);
				SecStatus createStatus = SecTrustCreateWithCertificates (certificateArray, policy, out zero);
				if (createStatus != SecStatus.errSecSuccess || zero == IntPtr.Zero) {
					throw new NSSystemException ("Create SecTrust with certificates failed: " + createStatus + ".");
				}
				TrustResultType result;
				SecStatus evalStatus = SecTrustEvaluate (zero, out result);
				if (evalStatus != SecStatus.errSecSuccess) {
					throw new NSSystemException ("Evaluate trust failed: " + evalStatus + ".");
				}
				return (int)result;
			} finally {
				// Releasing the certificates here balances their creation. The array holds its own
				// references, which go away when certificateArray is released.
				for (int j = 0; j < dat.Length; j++) {
					SafeRelease (certificates [j]);
				}
				SafeRelease (certificateArray);
				SafeRelease (policy);
				SafeRelease (zero);
			}
		}

		/// <summary>
		/// The returned array belongs to the caller, who must release it. fixed pins items only for
		/// the call, which is enough because CFArrayCreate copies the pointer values into the new
		/// array.
		/// </summary>
		internal static unsafe IntPtr CreateCFArray (params IntPtr[] items)
		{
			if (items == null) {
				throw new NSSystemException ("Items should not be null.");
			}
			fixed (IntPtr* itemsPtr = items) {
				return CFArrayCreate (IntPtr.Zero, (IntPtr)itemsPtr, items.Length, typeArrayCallBacks);
			}
		}

		internal static bool IsLoaded ()
		{
			return loaded;
		}

		/// <summary>
		/// Passes str.Length UTF-16 code units, matching CharSet.Unicode marshalling, so a
		/// surrogate pair counts as two. The caller owns the returned string.
		/// </summary>
		internal static IntPtr CreateCFString (string str)
		{
			if (str == null) {
				throw new NSSystemException ("String should not be null.");
			}
			return CFStringCreateWithCharacters (IntPtr.Zero, str, str.Length);
		}

		internal static IntPtr CreateSslPolicy (bool server, string str)
		{
			// A null str passes IntPtr.Zero as the host name. The temporary string is released in
			// finally whether or not policy creation succeeds, and SafeRelease skips the zero
			// case.
			IntPtr p = (str == null) ? IntPtr.Zero : CreateCFString (str);
			try {
				return SecPolicyCreateSSL (server, p);
			} finally {
				SafeRelease (p);
			}
		}

		/// <summary>
		/// Writes hostName and proxyPort only when the first proxy the system returns for url has
		/// all three keys and a type that fits the URL scheme. Otherwise the refs keep their values
		/// or an NSSystemException is thrown. url must not be null, since its Length is read first.
		/// </summary>
		internal static void GetSystemProxy (string url, ref string hostName, ref int proxyPort)
		{
			var cfUrlRef = IntPtr.Zero;
			var proxyRef = IntPtr.Zero;
			var proxiesRef = IntPtr.Zero;
			var dictRef = IntPtr.Zero;
			var sPtr = IntPtr.Zero;
			var tPtr = IntPtr.Zero;
			var nPtr = IntPtr.Zero;
			var iPtr = IntPtr.Zero;
			var jPtr = IntPtr.Zero;
			try {
				cfUrlRef = CFURLCreateWithBytes (IntPtr.Zero, url, url.Length, 0x600, IntPtr.Zero);
				if (cfUrlRef == IntPtr.Zero) {
					throw new NSSystemException ("CFURLCreateWithBytes failed.");
				}
				proxyRef = CFNetworkCopySystemProxySettings ();
				if (proxyRef == IntPtr.Zero) {
					throw new NSSystemException ("CFNetworkCopySystemProxySettings failed.");
				}
				proxiesRef = CFNetworkCopyProxiesForURL (cfUrlRef, proxyRef);
				if (proxiesRef == IntPtr.Zero) {
					throw new NSSystemException ("CFNetworkCopyProxiesForURL failed.");
				}
				// Only the first entry is used. It comes from a Get call, not a Copy, so it is not
				// released.
				dictRef = CFArrayGetValueAtIndex (proxiesRef, 0);
				if (dictRef == IntPtr.Zero) {
					throw new NSSystemException ("CFArrayGetValueAtIndex failed.");
				}
				// Keys are looked up once and cached. If any of the three is still zero, all three
				// are looked up again on the next call.
				if (proxyPortNumberKey == IntPtr.Zero || proxyHostNameKey == IntPtr.Zero || proxyTypeKey == IntPtr.Zero) {
					var p1 = dlopen ("/System/Library/Frameworks/CoreServices.framework/Frameworks/CFNetwork.framework/CFNetwork", 0);
					if (p1 != IntPtr.Zero) {
						try {
							proxyPortNumberKey = dlsym (p1, "kCFProxyPortNumberKey");
							proxyHostNameKey = dlsym (p1, "kCFProxyHostNameKey");
							proxyTypeKey = dlsym (p1, "kCFProxyTypeKey");
						} finally {
							dlclose (p1);
						}
					}
				}
				if (proxyPortNumberKey != IntPtr.Zero) {
					// The dlsym result points at the variable holding the key, so ReadIntPtr
					// fetches the key object itself.
					iPtr = CFDictionaryGetValue (dictRef, Marshal.ReadIntPtr(proxyPortNumberKey));
				}
				if(iPtr == IntPtr.Zero) {
					throw new NSSystemException ("CFDictionaryGetValue get porNumber failed.");
				}
				if (proxyHostNameKey != IntPtr.Zero) {
					sPtr = CFDictionaryGetValue (dictRef, Marshal.ReadIntPtr(proxyHostNameKey));
				}
				if(sPtr == IntPtr.Zero) {
					throw new NSSystemException ("CFDictionaryGetValue get hostName failed.");
				}
				if (proxyTypeKey != IntPtr.Zero) {
					tPtr = CFDictionaryGetValue (dictRef, Marshal.ReadIntPtr(proxyTypeKey));
				}
				if(tPtr == IntPtr.Zero) {
					throw new NSSystemException ("CFDictionaryGetValue tet typeName failed.");
				}

				int p2 = 0;
				var result = CFNumberGetValue (iPtr, 3, out p2);
				if (!result) {
					throw new NSSystemException ("CFNumberGetValue failed.");
				}

				// The buffer is one byte longer than the string length, to leave room for the
				// terminator.
				int length1 = CFStringGetLength (sPtr) + 1;
				nPtr = Marshal.AllocHGlobal (length1);
				result = CFStringGetCString (sPtr, nPtr, length1, 0x600);
				if (!result) {
					throw new NSSystemException ("CFStringGetCString failed.");
				}
				int length2 = CFStringGetLength (tPtr) + 1;
				jPtr = Marshal.AllocHGlobal (length2);
				result = CFStringGetCString (tPtr, jPtr, length2, 0x600);
				if (!result) {
					throw new NSSystemException ("CFStringGetCString failed.");
				}

				var typeName = Marshal.PtrToStringAuto (jPtr).ToLower ();
				if (typeName.EndsWith ("socks", StringComparison.Ordinal) && !url.ToLower ().StartsWith ("socks", StringComparison.Ordinal)) {
					return;
				}
				if (typeName.EndsWith ("https", StringComparison.Ordinal) && !url.ToLower ().StartsWith ("https", StringComparison.Ordinal)) {
					return;
				}
				if (typeName.EndsWith ("http", StringComparison.Ordinal) && !url.ToLower ().StartsWith ("http", StringComparison.Ordinal)) {
					return;
				}

				hostName = Marshal.PtrToStringAuto (nPtr);
				proxyPort = p2;
			} finally {
				// Buffers are freed and owned objects released here. dictRef and the key values
				// come from Get calls and are not released.
				if (nPtr != IntPtr.Zero) {
					Marshal.FreeHGlobal (nPtr);
				}
				if (jPtr != IntPtr.Zero) {
					Marshal.FreeHGlobal (jPtr);
				}
				SafeRelease (cfUrlRef);
				SafeRelease (proxyRef);
				SafeRelease (proxiesRef);
			}
		}

		/// <summary>
		/// Skips IntPtr.Zero so callers can release slots that were never filled. Exceptions are
		/// swallowed so one failed release does not stop the rest of a finally block.
		/// </summary>
		private static void SafeRelease (IntPtr p)
		{
			if (p != IntPtr.Zero) {
				try {
					CFRelease (p);
				} catch { }
			}
		}
	}
#pragma warning restore 67
}
