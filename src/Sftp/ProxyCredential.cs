/*
 * Holds the settings for reaching a destination through a proxy, along with an authentication
 * scheme id and an authorization header derived from them. The settings are host, port, proxy
 * type, user name, password, domain, and the pre-authenticate and bypass-local flags. Setting the
 * user name, password or scheme runs UpdateAuthorization, so the header follows the latest
 * credentials. SetAuthorization instead stores a header supplied by the caller and switches the
 * scheme to Proprietary. Static helpers read the proxy enable flag, server and bypass list through
 * RegistryReader under one Internet Settings key. MatchBypassList tests a scheme, port or host
 * against a semicolon separated list that may contain '*' wildcards.
 */
namespace Sftp
{
    internal class ProxyCredential : CloneableBase
    {
        /// <summary>
        /// Ids 0 to 6 are the values m_scheme takes; SchemeToName maps each one to the matching
        /// name constant below.
        /// </summary>
        public const int AuthBasic = 0;

        public const int AuthDigest = 1;

        public const int AuthProprietary = 2;

        public const int AuthNone = 3;

        public const int AuthNtlm = 4;

        public const int AuthNegotiate = 5;

        public const int AuthAutomatic = 6;

        public const string BasicName = "Basic";

        public const string DigestName = "Digest";

        public const string ProprietaryName = "Proprietary";

        public const string NoneName = "None";

        public const string NtlmName = "NTLM";

        public const string NegotiateName = "Negotiate";

        public const string AutomaticName = "Automatic";

        /// <summary>
        /// Relative key path passed to RegistryReader.ReadValue by IsProxyEnabled, GetProxyServer
        /// and IsBypassed.
        /// </summary>
        private const string InternetSettingsKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings";

        private int m_proxyType;

        /// <summary>
        /// Public and writable, so code can assign it directly and skip SetAuthorization and the
        /// scheme rules; SetScheme, SetPassword and SetUserName clear or rebuild it.
        /// </summary>
        public string AuthorizationHeader = "";

        private string m_password = "";

        /// <summary>
        /// Defaults to 80 when the parameterless constructor is used; SetPort stores any value
        /// without a range check.
        /// </summary>
        private int m_port = 80;

        private string m_host = "";

        /// <summary>
        /// Starts at 0, which is AuthBasic, so a fresh object builds a Basic header once both
        /// credentials are non-empty.
        /// </summary>
        private int m_scheme;

        private string m_userName = "";

        private bool m_preAuthenticate;

        private string m_domain = "";

        /// <summary>
        /// Defaults to true; here it is only stored and returned by the bypass-local accessors.
        /// </summary>
        private bool m_bypassLocal = true;

        public ProxyCredential()
        {

        }

        public ProxyCredential(string destination, int destinationPort) : this(destination, destinationPort, 
        "", "", 0, false)
        {

        }

        public ProxyCredential(string destination, int destinationPort, string userName, 
        string password) : this(destination, destinationPort, userName, password, 0, false)
        {

        }

        /// <summary>
        /// SetPassword and SetUserName each call UpdateAuthorization, and the user name is set
        /// last, so the final call sees both credentials under the default Basic scheme. The
        /// gatewaySocks4 argument is stored as the pre-authenticate flag.
        /// </summary>
        public ProxyCredential(string destination, int destinationPort, string userName, 
        string password, int proxyType, bool gatewaySocks4) 
        {
            SetHost(destination);
            SetPassword(password);
            SetPort(destinationPort);
            SetProxyType(proxyType);
            SetUserName(userName);
            SetPreAuthenticate(gatewaySocks4);
        }

        public string GetScheme()
        {
            return SchemeToName(m_scheme);
        }

        public int GetSchemeId()
        {
            return m_scheme;
        }

        public string GetAuthorization()
        {
            return AuthorizationHeader;
        }

        public string GetPassword()
        {
            return m_password;
        }

        public int GetPort()
        {
            return m_port;
        }

        public string GetHost()
        {
            return m_host;
        }

        public int GetProxyType()
        {
            return m_proxyType;
        }

        /// <summary>
        /// Get the proxy type accoring to this object and a specified setting indicating
        /// if custom proxies should be used.
        /// </summary>
        /// <param name="callerUsesCustomProxy">Indice if the caller uses a custom proxy</param>
        /// <returns>The proxy type</returns>
        /// <remarks>if callerUsesCustomProxy=true and the proxy type is 0
        /// then it will return 3</remarks>
        public int GetProxyTypeOrDefault(bool callerUsesCustomProxy)
        {
            // Any non-zero type is returned unchanged whatever the flag; type 0 with a false flag
            // also stays 0.
            if (m_proxyType == 0)
            {
                if (callerUsesCustomProxy)
                {
                    return 3;
                }
            }
            return m_proxyType;
        }

        public string GetUserName()
        {
            return m_userName;
        }

        public bool IsPreAuthenticate()
        {
            return m_preAuthenticate;
        }

        public void SetScheme(int scheme)
        {
            // Nothing happens when the scheme is unchanged, so repeating a call keeps a header set
            // earlier through SetAuthorization.
            if (m_scheme != scheme)
            {
                AuthorizationHeader = "";
                if (scheme == AuthNone)
                {
                    // Switching to None discards both credentials, so switching back later does
                    // not restore them; they must be set again.
                    m_userName = m_password = "";
                }
                m_scheme = scheme;
                // Runs after m_scheme is updated so the switch in UpdateAuthorization sees the new
                // scheme; for any scheme other than Basic the header stays empty after the clear
                // above.
                UpdateAuthorization();
            }
        }

        public void SetAuthorization(string value)
        {
            // The stored header survives until SetScheme changes the scheme, or until a credential
            // setter runs while the user name or password is empty. This is because the scheme
            // becomes Proprietary here and UpdateAuthorization is not called.
            AuthorizationHeader = (value == null) ? "" : value;
            m_scheme = AuthProprietary;
        }

        public void SetPassword(string value)
        {
            m_password = ByteUtil.NullToEmpty(value);
            // Recomputes the header from the new password and the current user name and scheme.
            UpdateAuthorization();
        }

        public void SetPort(int port)
        {
            m_port = port;

        }

        public void SetHost(string host)
        {
            // Null becomes an empty string, so GetHost never returns null.
            m_host = host != null ? host : "";
        }

        public void SetProxyType(int proxyType)
        {
            m_proxyType = proxyType;
        }

        public void SetUserName(string value)
        {
            m_userName = ByteUtil.NullToEmpty(value);
            // Recomputes the header from the new user name and the current password and scheme.
            UpdateAuthorization();
        }

        public void SetBypassLocal(bool bypassLocal)
        {
            m_bypassLocal = bypassLocal;
        }

        public bool GetBypassLocal()
        {
            return m_bypassLocal;
        }

        public void SetDomain(string domain)
        {
            // Stored as given, including null; unlike SetHost there is no conversion to an empty
            // string.
            m_domain = domain;
        }

        public string GetDomain()
        {
            return m_domain;
        }

        public void SetPreAuthenticate(bool value)
        {
            m_preAuthenticate = value;
        }

        public static string SchemeToName(int w)
        {
            int i = w;
            switch (i)
            {
                case AuthBasic:
                    return BasicName;
                case AuthDigest:
                    return DigestName;
                case AuthProprietary:
                    return ProprietaryName;
                case AuthNone:
                    return NoneName;
                case AuthNtlm:
                    return NtlmName;
                case AuthNegotiate:
                    return NegotiateName;
                case AuthAutomatic:
                    return AutomaticName;
                // Any id outside 0 to 6 maps to an empty string rather than throwing.
                default:
                    return "";
            }
        }

        public static string GetProxyAuthorization(string dest, LogBuilder log)
        {
            // Only on Windows is an NTLM header built for dest, with the log passed along;
            // elsewhere the result is an empty string.
            if (ConnectionDefaults.IsWindows())
            {
                return NtlmAuthenticator.CreateAuthorization(dest, log);
            }

            return "";
        }

        /// <summary>
        /// Get whether the proxy is enabled for the current user.
        /// </summary>
        /// <param name="throwException">Set to false to ignore read errors, true to abort/throw exception if error while reading</param>
        /// <returns>True is the proxy is enabled, false otherwise</returns>
        public static bool IsProxyEnabled(bool throwException)
        {
            try
            {
                // Only the exact string "1" counts as enabled; "0" or any other value gives false.
                return RegistryReader.ReadValue(InternetSettingsKey, "ProxyEnable").Equals("1");
            }
            catch (System.Exception ex)
            {
                // With throwException false a read error is swallowed and false is returned, so
                // callers cannot tell an error from a disabled proxy.
                if (throwException)
                {
                    throw new CryptoException(0, CryptoException.GetMessage(ex));
                }
            }
            return false;
        }

        /// <summary>
        /// Get the PER user HTTP proxy server that ew should use for the current user (as defined by the REG_SZ "ProxyServer" in the
        /// key "HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings")
        /// </summary>
        /// <returns>See description</returns>
        /// <param name="throwException">Set to false to ignore read errors, true to abort/throw exception if error while reading</param>
        public static string GetProxyServer(bool throwException)
        {
            try
            {
                return RegistryReader.ReadValue(InternetSettingsKey, "ProxyServer");
            }
            catch (System.Exception ex)
            {
                // Same rule as IsProxyEnabled: an error either becomes a CryptoException with code
                // 0 or yields an empty string.
                if (throwException)
                {
                    throw new CryptoException(0, CryptoException.GetMessage(ex));
                }
            }
            return "";
        }

        /// <summary>
        /// Check the host against the PER user host bypass list for the current user (as defined by the REG_SZ "ProxyOverride" in the
        /// key "HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings")
        /// </summary>
        /// <returns>True if the host is bypassed, false otherwise</returns>
        public static bool IsBypassed(string host, int port, string scheme)
        {
            // There is no throwException switch here: any error while reading or matching yields
            // false, meaning not bypassed.
            try
            {
                string overrideString = RegistryReader.ReadValue(InternetSettingsKey, "ProxyOverride");
                return MatchBypassList(overrideString, host, port, scheme);
            }
            catch (System.Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Check the host, port or scheme against a semicolon separated bypass list
        /// </summary>
        /// <returns>True if there is a match, false otherwise</returns>
        public static bool MatchBypassList(string overrideList, string host, int port, string scheme)
        {
            try
            {
                // An absent or blank list matches nothing.
                if (overrideList == null || overrideList.Trim().Length == 0)
                {
                    return false;
                }
                // Pieces are split on ';' with empty pieces dropped, then trimmed and lower-cased
                // in the invariant culture so every comparison ignores case. A piece of only
                // spaces survives the split and becomes an empty string.
                string[] override1 = overrideList.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < override1.Length; ++i)
                {
                    override1[i] = override1[i].Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture);
                }
                if (override1.Length == 0)
                {
                    return false;
                }

                // first check if scheme is specified (same host but different scheme so
                // the port number hasn't been added
                if (scheme != null && scheme.Trim().Length > 0)
                {
                    scheme = scheme.Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture);
                    if (!scheme.EndsWith("://", System.StringComparison.Ordinal))
                    {
                        scheme = scheme + "://";
                    }
                    for (int i = 0; i < override1.Length; i++)
                    {
                        if (override1[i].Equals(scheme))
                        {
                            return true;
                        }
                    }
                }
                // then check port number
                if (port > 0)
                {
                    // A port matches an entry equal to its decimal text, for example port 8080
                    // against entry "8080"; a port of 0 or below skips this check.
                    for (int i = 0; i < override1.Length; ++i)
                    {
                        if (override1[i].Equals(port + ""))
                        {
                            return true;
                        }
                    }
                }

                // check host name
                if (host != null && host.Trim().Length > 0)
                {
                    // The host gets the same trim and lower-casing as the entries, and an exact
                    // match is tried before any wildcard test.
                    host = host.Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture);
                    for (int i = 0; i < override1.Length; i++)
                    {
                        if (override1[i].ToLower(System.Globalization.CultureInfo.InvariantCulture).Equals(host))
                        {
                            return true;
                        }

                        // Wildcard test, traced with host "ftp.example.com" and entry
                        // "*.example.com": the leading '*' is stripped and ".example.com" is found
                        // at index 3. The host becomes ".example.com", and the next pass finds no
                        // '*' and compares the two as equal.
                        if (override1[i].Contains("*"))
                        {
                            bool isRegExpExps = false;
                            string o = host;
                            string p = override1[i];
                            // The loop consumes host o and pattern p together. It ends with no
                            // match when either one runs out first, or on any break that leaves
                            // the flag false.
                            while (o.Length > 0 && p.Length > 0)
                            {
                                if (p == "*")
                                {
                                    // this means all hosts match
                                    isRegExpExps = true;
                                    break;
                                }

                                // contains a *
                                if (p[0] == '*')
                                {
                                    // remove all *
                                    while (p.Length > 0 && p[0] == '*')
                                    {
                                        p = ByteUtil.SubstringFrom(p, 1);
                                    }
                                    if (p.Length == 0)
                                    {
                                        // just a *
                                        isRegExpExps = true;
                                        break;
                                    }
                                    // now find the next * (if any)
                                    int temp = p.IndexOf("*", System.StringComparison.Ordinal);
                                    // s2 is the literal text up to the next '*', or the rest of
                                    // the pattern. The host is cut to start at the first
                                    // occurrence of s2, which stays at the front of o, so the next
                                    // pass compares that literal text again.
                                    string s2 = temp < 0 ? p : ByteUtil.SubstringRange(p, 0, temp);
                                    int ind = o.IndexOf(s2, System.StringComparison.Ordinal);
                                    if (ind < 0)
                                    {
                                        break;
                                    }
                                    o = ByteUtil.SubstringFrom(o, ind);

                                }
                                else
                                {
                                    // does not contain a *
                                    // compare untill the next *
                                    int ind = p.IndexOf("*", System.StringComparison.Ordinal);
                                    // With no '*' left, the rest of the pattern must equal the
                                    // rest of the host exactly.
                                    if (ind < 0)
                                    {
                                        isRegExpExps = p.Equals(o);
                                        break;
                                    }
                                    if (!ByteUtil.SubstringRange(o, 0, ind).Equals(ByteUtil.SubstringRange(p, 0, ind)))
                                    {
                                        break;
                                    }
                                    o = ByteUtil.SubstringFrom(o, ind);
                                    p = ByteUtil.SubstringFrom(p, ind);
                                }
                            }
                            if (isRegExpExps)
                            {
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
            catch (System.Exception)
            {
                // Any exception during matching is treated as no match.
                return false;
            }
        }

        /// <summary>
        /// Clears the header when the user name or password is empty. Then, for the Basic scheme
        /// only, it sets the header to "Basic " plus ByteUtil.EncodeBase64 of user name, colon and
        /// password. For example, user "a" and password "b" encode "a:b". Other schemes keep
        /// whatever header is already stored.
        /// </summary>
        private void UpdateAuthorization()
        {
            // do checks
            if (m_userName.Length == 0 || m_password.Length == 0)
            {
                AuthorizationHeader = "";
            }
            switch (m_scheme)
            {
                case AuthBasic:
                    {
                        AuthorizationHeader = "Basic " + ByteUtil.EncodeBase64(1, m_userName + ":" + m_password);
                        break;
                    }
            }
        }

        public override object Clone()
        {
            // MemberwiseClone gives a shallow copy. Every field is a number, a bool or a string,
            // so changing the copy through its setters does not affect the original.
            return MemberwiseClone();
        }
    }
}
