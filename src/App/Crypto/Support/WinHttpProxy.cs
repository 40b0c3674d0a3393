/*
 * Finds the proxy that Windows would use for a given URL, through WinHTTP. ResolveProxy first
 * reads the current user's IE proxy settings. With an auto-config URL it opens an asynchronous
 * session and uses that script; otherwise it opens a synchronous session and auto-detects through
 * DHCP and DNS. It prefers an asynchronous resolver, whose status callback writes the answer into
 * static fields that ResolveProxy polls for up to five seconds. It falls back to the synchronous
 * WinHttpGetProxyForUrl when no resolver is created, and an empty result means no proxy was found.
 */
using System;
using System.Runtime.InteropServices;

namespace App.Crypto.Support
{
    internal class WinHttpProxy
    {
        #region ProxyUtil

        /// <summary>
        /// Field order and wide-string marshalling must match the native layout, since the native
        /// call fills this struct in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct IeProxyConfig
        {
            [MarshalAs(UnmanagedType.Bool)] 
            public bool AutoDetect;
            [MarshalAs(UnmanagedType.LPWStr)] 
            public string AutoConfigUrl; 
            [MarshalAs(UnmanagedType.LPWStr)] 
            public string ProxyString; 
            [MarshalAs(UnmanagedType.LPWStr)] 
            public string ProxyBypass;
        }

        [DllImport("winhttp.dll", EntryPoint = "WinHttpGetIEProxyConfigForCurrentUser", SetLastError = true)]
        static extern bool WinHttpGetIEProxyConfigForCurrentUser(ref IeProxyConfig config);

        /// <summary>
        /// Layout of one resolver result entry; only the first entry is read, and its Scheme picks
        /// the prefix in the callback.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct ProxyResultEntry
        {
            public bool IsDirect;
            public bool IsCached;
            public uint Scheme;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Host;
            public uint Port;
        }

        /// <summary>
        /// The entries live in native memory starting at EntriesPointer, so they are read with
        /// Marshal.PtrToStructure rather than marshalled directly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct ProxyResult
        {
            public uint EntryCount;
            public IntPtr EntriesPointer;
        }

        private const uint AccessTypeDefaultProxy = 0;
        private const uint AccessTypeNoProxy = 1;
        private const uint AccessTypeNamedProxy = 3;
        private const uint AutoProxyAutoDetect = 1;
        private const uint AutoProxyConfigUrl = 2;
        private const uint AutoDetectTypeDhcp = 1;
        private const uint AutoDetectTypeDnsA = 2;
        private const uint CallbackFlagRequestError = 2097152;
        private const uint CallbackFlagGetProxyForUrlComplete = 16777216; 
        private const uint FlagAsync = 268435456;
        private const uint ProxySchemeNone = 0;
        private const uint ProxySchemeHttp = 1;
        private const uint ProxySchemeHttps = 2;
        private const uint ProxySchemeFtp = 3;
        private const uint ProxySchemeSocks = 4;

        [StructLayout(LayoutKind.Sequential)]
        private struct AutoProxyOptions
        {
            public uint Flags;
            public uint AutoDetectFlags;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string AutoConfigUrl;
            public IntPtr Reserved;
            public uint ReservedFlags;
            public bool AutoLogonIfChallenged;
        }

        [DllImport("Winhttp.dll", EntryPoint = "WinHttpOpen", SetLastError = true)]
        static extern IntPtr WinHttpOpen(string userAgent, uint accessType, [MarshalAs(UnmanagedType.LPWStr)] string proxyName, [MarshalAs(UnmanagedType.LPWStr)] string proxyBypass, uint flags);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ProxyInfo
        {
            public uint AccessType;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string ProxyServer;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string ProxyBypassList;
        }

        [DllImport("winhttp.dll", EntryPoint = "WinHttpGetProxyForUrl", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool WinHttpGetProxyForUrl(IntPtr hSession, [MarshalAs(UnmanagedType.LPWStr)] string lpcwszUrl, ref AutoProxyOptions pAutoProxyOptions, out ProxyInfo pProxyInfo);
        [DllImport("winhttp.dll", EntryPoint = "WinHttpCloseHandle", SetLastError = true)]
        static extern bool WinHttpCloseHandle(IntPtr handle);

        [DllImport("winhttp.dll", EntryPoint = "WinHttpCreateProxyResolver", SetLastError = true)]
        static extern uint WinHttpCreateProxyResolver(IntPtr hSession, ref IntPtr pResolver);

        [DllImport("winhttp.dll", EntryPoint = "WinHttpGetProxyForUrlEx", SetLastError = true)]
        static extern bool WinHttpGetProxyForUrlEx(IntPtr hResolver, [MarshalAs(UnmanagedType.LPWStr)] string pcszUrl, ref AutoProxyOptions pAutoProxyOptions, IntPtr pContext);

        [DllImport("winhttp.dll", EntryPoint = "WinHttpGetProxyResult", SetLastError = true)]
        static extern uint WinHttpGetProxyResult(IntPtr resolver, out ProxyResult result);

        #region callback

        private delegate void StatusCallback(IntPtr handle, IntPtr context, uint internetStatus, IntPtr statusInformation, uint statusInformationLength);

        /// <summary>
        /// Shared between ResolveProxy and the callback: ResolveProxy clears both before a request,
        /// and the callback stores the proxy and then sets the flag. Being static, they hold only
        /// the latest resolution.
        /// </summary>
        static bool _resolveCompleted = false;
        static string _resolvedProxy = "";
        /// <summary>
        /// Kept in a static field so the delegate stays reachable while native code holds its
        /// function pointer; a delegate created per call could be collected before the callback
        /// runs.
        /// </summary>
        static readonly StatusCallback _statusCallback = new StatusCallback(OnStatusCallback);

        [DllImport("winhttp.dll", EntryPoint = "WinHttpSetStatusCallback", SetLastError = true)]
        static extern IntPtr WinHttpSetStatusCallback(IntPtr hInternet, StatusCallback lpfnInternetCallback, uint dwNotificationFlags, uint dwReserved);

        static void OnStatusCallback(IntPtr resolver, IntPtr context, uint status, IntPtr info, uint infoLength)
        {
            // The zeroed initial value leaves EntryCount at 0 if fetching the result does not fill
            // it, so no proxy is stored.
            ProxyResult result;
            result = new ProxyResult();
            try
            {
                WinHttpGetProxyResult(resolver, out result);
                if (result.EntryCount > 0)
                {
                    ProxyResultEntry entry = (ProxyResultEntry)Marshal.PtrToStructure(result.EntriesPointer, typeof(ProxyResultEntry));
                    // Scheme None means a direct connection and leaves the proxy empty; HTTP,
                    // HTTPS and FTP give "PROXY host:port", and SOCKS or any other value gives
                    // "SOCKS host:port".
                    switch (entry.Scheme)
                    {
                        case ProxySchemeNone:
                            {
                                break;
                            }
                        case ProxySchemeHttp:
                        case ProxySchemeHttps:
                        case ProxySchemeFtp:
                            {
                                // Only the port's low 16 bits are kept: 8080 stays 8080, while
                                // 70000 would print as 4464.
                                _resolvedProxy = "PROXY " + entry.Host + ":" + ((ushort)entry.Port);
                                break;
                            }
                        case ProxySchemeSocks:
                        default:
                            {
                                _resolvedProxy = "SOCKS " + entry.Host + ":" + ((ushort)entry.Port);
                                break;
                            }
                    }
                }
            }
			finally
			{
                // The callback closes the resolver handle here; ResolveProxy does not close it
                // itself.
                if (resolver != IntPtr.Zero)
                {
                    WinHttpCloseHandle(resolver);
                    resolver = IntPtr.Zero;
                }
			}
            // Set last, after the result is stored and the handle is closed, so the polling loop
            // reads a finished value once it sees true.
            _resolveCompleted = true;
        }
        #endregion

        public static string ResolveProxy(string url, ByteBuffer3 log)
        {
            IeProxyConfig config;
            config = new IeProxyConfig();
            string autoConfigUrl = "";

            try
            {
                // The returned status is ignored; if the call throws, the config URL falls back to
                // empty and auto-detection is used.
                WinHttpGetIEProxyConfigForCurrentUser(ref config);
                autoConfigUrl = config.AutoConfigUrl;
            }
            catch (Exception)
            {
                autoConfigUrl = "";
            }

            AutoProxyOptions options;
            options = new AutoProxyOptions();

            ProxyInfo proxyInfo;
            proxyInfo = new ProxyInfo();

            IntPtr session = IntPtr.Zero;

            try
            {
                // A non-empty auto-config URL selects the script branch; null or empty selects
                // DHCP and DNS auto-detection.
                if ((autoConfigUrl != null) && (autoConfigUrl.Length > 0))
                {
                    log.SetText("System AutoConfigURL: " + autoConfigUrl);
                    // Only this branch opens the session with the async flag; the auto-detect
                    // branch passes 0.
                    session = WinHttpOpen("", AccessTypeDefaultProxy, null, null, FlagAsync);
                    options.Flags = AutoProxyConfigUrl;
                    options.AutoConfigUrl = autoConfigUrl;
                    options.AutoDetectFlags = 0;
                    options.AutoLogonIfChallenged = false;
                    options.Reserved = IntPtr.Zero;
                    options.ReservedFlags = 0;
                }
                else
                {
                    session = WinHttpOpen("", AccessTypeNoProxy, null, null, 0);
                    options.Flags = AutoProxyAutoDetect;
                    options.AutoConfigUrl = "";
                    options.AutoDetectFlags = AutoDetectTypeDhcp | AutoDetectTypeDnsA;
                    options.AutoLogonIfChallenged = true;
                    options.Reserved = IntPtr.Zero;
                    options.ReservedFlags = 0;
                }

                if (session != IntPtr.Zero)
                {
                    IntPtr resolver = IntPtr.Zero;
                    // The status code is ignored: success is judged only by whether a resolver
                    // handle came back, and a zero handle sends the lookup to the synchronous call
                    // below.
                    WinHttpCreateProxyResolver(session, ref resolver);
                    if (resolver != IntPtr.Zero)
                    {
                        StatusCallback callback;
                        callback = _statusCallback;
                        // The callback is registered for both completion and request-error
                        // notifications, so it runs on either outcome and sets the completion
                        // flag.
                        WinHttpSetStatusCallback(resolver, callback, CallbackFlagGetProxyForUrlComplete | CallbackFlagRequestError, 0);
                        // Cleared after registration and before the request, so the loop cannot
                        // see a result left over from an earlier call.
                        _resolveCompleted = false;
                        _resolvedProxy = "";
                        // A false return skips the wait and falls through to the not-found
                        // message.
                        if (WinHttpGetProxyForUrlEx(resolver, url, ref options, IntPtr.Zero))
                        {
                            DateTime deadline;
                            deadline = DateTime.Now.AddSeconds(5);
                            // Polls every 10 ms for up to 5 seconds, about 500 checks; on timeout
                            // an error is logged and whatever the callback has stored so far,
                            // possibly empty, is returned.
                            while (!_resolveCompleted && (DateTime.Now < deadline)) { System.Threading.Thread.Sleep(10); }
                            if (!_resolveCompleted) { log.Append("\r\nError: PACURL timeout"); }
                            // This string has the "PROXY host:port" or "SOCKS host:port" form, or
                            // is empty for a direct connection, unlike the raw server string that
                            // the synchronous path returns.
                            return _resolvedProxy;
                        }
                    }
                    else
                    {
                        if (WinHttpGetProxyForUrl(session, url, ref options, out proxyInfo))
                        {
                            // Only a named-proxy answer with a non-empty server string counts as
                            // found; any other access type falls through to the not-found message.
                            if ((proxyInfo.AccessType == AccessTypeNamedProxy) && (proxyInfo.ProxyServer.Length > 0))
                            {
                                log.Append("\r\nFound proxy for \"" + url + "\". Proxy server: " + proxyInfo.ProxyServer);
                                return proxyInfo.ProxyServer;
                            }
                        }
                    }
                    // Reached when the asynchronous request fails to start or the synchronous
                    // lookup finds no named proxy.
                    log.Append("\r\nDid not find proxy for \"" + url + "\".");
                    return "";
                }
            }
            finally
            {
                // Runs on every exit from the try, including the early returns, so an opened
                // session handle is always released.
                if (session != IntPtr.Zero)
                {
                    WinHttpCloseHandle(session);
                    session = IntPtr.Zero;
                }
            }

            // Reached only when WinHttpOpen returned no session; nothing is logged in that case.
            return "";
        }
        #endregion
    }
}
