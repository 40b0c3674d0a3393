/*
 * Declares P/Invoke entry points into the macOS CoreFoundation, Security, Foundation and libSystem
 * libraries, and uses some of them to run certificates through the system trust evaluator.
 * EvaluateCertificateTrust turns each byte array into a certificate reference and gathers them
 * into a CF array. It builds an SSL policy through CreateSslPolicy and CreateCFString, then
 * creates and evaluates a trust object. Every CF object it creates is handed to Release in a
 * finally block. The other imports cover dynamic loading, proxy lookup and CF string, number,
 * dictionary and array access.
 */
using System;
using System.Runtime.InteropServices;

namespace App.Security
{
    internal partial class MacosNativeMethods
    {
        /// <summary>
        /// Absolute paths to the system libraries; each DllImport below repeats the matching path
        /// as a literal, so a path change has to be made in both places.
        /// </summary>
        private const string CoreFoundationLibrary = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
        private const string SecurityLibrary = "/System/Library/Frameworks/Security.framework/Security";
        private const string SystemLibrary = "/usr/lib/libSystem.dylib";
        private const string FoundationLibrary = "/System/Library/Frameworks/Foundation.framework/Versions/C/Foundation";
        /// <summary>
        /// Value returned by IsAvailable; as a static readonly field it can only be assigned by a
        /// static initializer or a static constructor.
        /// </summary>
        private static readonly bool isAvailable;
        private static readonly IntPtr symbolPointer;
        private static IntPtr coreFoundationHandle;
        private static IntPtr securityHandle;
        private static IntPtr foundationHandle;
        /// <summary>
        /// POSIX dynamic-loader calls exported by libSystem: dlopen returns a library handle, dlsym
        /// looks up a symbol in that handle, and dlclose releases it.
        /// </summary>
        [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "dlclose")]
        public static extern int dlclose(IntPtr handle);
        [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "dlopen")]
        public static extern IntPtr dlopen(string path, int mode);
        [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "dlsym")]
        public static extern IntPtr dlsym(IntPtr handle, string symbol);
        /// <summary>
        /// Length is an IntPtr because CFIndex is a pointer-sized signed integer; the returned
        /// CFData follows the Create rule and must be released by whoever receives it.
        /// </summary>
        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFDataCreate")]
        internal static extern IntPtr CFDataCreate(IntPtr allocator, IntPtr bytes, IntPtr length);
        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
        internal static extern void CFRelease(IntPtr reference);
        [DllImport("/System/Library/Frameworks/Security.framework/Security", EntryPoint = "SecCertificateCreateWithData")]
        private static extern IntPtr SecCertificateCreateWithData(IntPtr allocator, IntPtr data);
        [DllImport("/System/Library/Frameworks/Security.framework/Security", EntryPoint = "SecPolicyCreateSSL")]
        private static extern IntPtr SecPolicyCreateSSL(bool server, IntPtr hostName);
        /// <summary>
        /// CharSet.Unicode marshals the string as UTF-16, matching the UniChar buffer
        /// CoreFoundation reads; length counts UTF-16 code units, not bytes.
        /// </summary>
        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFStringCreateWithCharacters", CharSet = CharSet.Unicode)]
        private static extern IntPtr CFStringCreateWithCharacters(IntPtr allocator, string chars, int length);
        [DllImport("/System/Library/Frameworks/Security.framework/Security", EntryPoint = "SecTrustCreateWithCertificates")]
        private static extern nsoftware.Sys.Internal.Private.CFSecStatusCode SecTrustCreateWithCertificates(IntPtr certificates, IntPtr policies, out IntPtr trust);
        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFArrayCreate")]
        private static extern IntPtr CFArrayCreate(IntPtr allocator, IntPtr values, int count, IntPtr callbacks);
        [DllImport("/System/Library/Frameworks/Security.framework/Security", EntryPoint = "SecTrustEvaluate")]
        private static extern nsoftware.Sys.Internal.Private.CFSecStatusCode SecTrustEvaluate(IntPtr trust, out TrustResultType result);
        [DllImport("/System/Library/Frameworks/Foundation.framework/Versions/C/Foundation", EntryPoint = "CFURLCreateWithBytes", CharSet = CharSet.Unicode)]
        private static extern IntPtr CFURLCreateWithBytes(IntPtr allocator, string url, int length, int encoding, IntPtr baseUrl);
        [DllImport("/System/Library/Frameworks/Foundation.framework/Versions/C/Foundation", EntryPoint = "CFNetworkCopySystemProxySettings", CharSet = CharSet.Unicode)]
        private static extern IntPtr CFNetworkCopySystemProxySettings();
        [DllImport("/System/Library/Frameworks/Foundation.framework/Versions/C/Foundation", EntryPoint = "CFNetworkCopyProxiesForURL", CharSet = CharSet.Unicode)]
        private static extern IntPtr CFNetworkCopyProxiesForURL(IntPtr url, IntPtr proxySettings);
        [DllImport("/System/Library/Frameworks/Foundation.framework/Versions/C/Foundation", EntryPoint = "CFArrayGetValueAtIndex", CharSet = CharSet.Unicode)]
        private static extern IntPtr CFArrayGetValueAtIndex(IntPtr array, int index);
        [DllImport("/System/Library/Frameworks/Foundation.framework/Versions/C/Foundation", EntryPoint = "CFDictionaryGetValue", CharSet = CharSet.Unicode)]
        private static extern IntPtr CFDictionaryGetValue(IntPtr dictionary, IntPtr key);
        [DllImport("/System/Library/Frameworks/Foundation.framework/Versions/C/Foundation", EntryPoint = "CFNumberGetValue")]
        private static extern bool CFNumberGetValue(IntPtr number, int type, out int value);
        [DllImport("/System/Library/Frameworks/Foundation.framework/Versions/C/Foundation", EntryPoint = "CFStringGetLength")]
        private static extern int CFStringGetLength(IntPtr text);
        [DllImport("/System/Library/Frameworks/Foundation.framework/Versions/C/Foundation", EntryPoint = "CFStringGetCString", CharSet = CharSet.Unicode)]
        private static extern bool CFStringGetCString(IntPtr text, IntPtr buffer, int bufferSize, int encoding);

        /// <summary>
        /// Evaluates the chain with an SSL policy for the server or client side and returns the raw
        /// SecTrustResultType as an int. Security evaluates the first certificate and uses the rest
        /// to build the chain, so certificate order matters.
        /// </summary>
        internal static int EvaluateCertificateTrust(bool server, string hostName, params byte[][] certificates)
        {
            IntPtr[] certificateRefs = null;
            IntPtr certificateArray = IntPtr.Zero;
            IntPtr policy = IntPtr.Zero;
            IntPtr trust = IntPtr.Zero;
            // Checked before any native object exists, so nothing needs releasing on this path.
            if (certificates == null)
            {
                throw new Native.CryptoException("Certificates should not be null.");
            }
            // Created before the try so the finally block can always index it; slots not reached
            // because CreateCertificate threw still hold IntPtr.Zero when they are passed to
            // Release.
            certificateRefs = new IntPtr[certificates.Length];
            try
            {
                for (int i = 0; i < certificates.Length; i++)
                {
                    certificateRefs[i] = CreateCertificate(certificates[i]);
                }
                certificateArray = CreateCFArray(certificateRefs);
                policy = CreateSslPolicy(server, hostName);
                nsoftware.Sys.Internal.Private.CFSecStatusCode status = SecTrustCreateWithCertificates(certificateArray, policy, out trust);
                // A zero status with a null trust reference is also treated as failure.
                if (status != 0 || trust == IntPtr.Zero)
                {
                    throw new Native.CryptoException("Create SecTrust with certificates failed: " + status + ".");
                }

                status = SecTrustEvaluate(trust, out TrustResultType result);
                if (status != 0)
                {
                    throw new Native.CryptoException("Evaluate trust failed: " + status + ".");
                }
                // A zero status only means evaluation ran; whether the chain is trusted is carried
                // by result, which callers must inspect.
                return (int)result;
            }
            finally
            {
                // Runs on success and on every exception; the trust object is never returned, so
                // every reference created here ends in Release.
                for (int i = 0; i < certificates.Length; i++)
                {
                    Release(certificateRefs[i]);
                }
                Release(certificateArray);
                Release(policy);
                Release(trust);
            }
        }

        internal static bool IsAvailable()
        {
            return isAvailable;
        }

        /// <summary>
        /// The returned CFString is owned by the caller under the Create rule; CreateSslPolicy
        /// releases its copy right after building the policy.
        /// </summary>
        internal static IntPtr CreateCFString(string text)
        {
            if (text == null)
            {
                throw new Native.CryptoException("String should not be null.");
            }
            return CFStringCreateWithCharacters(IntPtr.Zero, text, text.Length);
        }

        internal static IntPtr CreateSslPolicy(bool server, string hostName)
        {
            // A null host name passes IntPtr.Zero, which asks SecPolicyCreateSSL not to check the
            // host name.
            IntPtr hostNameRef = (hostName == null) ? IntPtr.Zero : CreateCFString(hostName);
            try
            {
                return SecPolicyCreateSSL(server, hostNameRef);
            }
            finally
            {
                // Releases the temporary string whether or not policy creation succeeds; with no
                // host name it receives IntPtr.Zero.
                Release(hostNameRef);
            }
        }
    }
}
