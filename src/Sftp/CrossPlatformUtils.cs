/*
 * Serializes nested string-keyed dictionaries to and from INI-style text and the Windows registry.
 * A nested dictionary becomes a section or subkey, and its path is joined with backslashes. The
 * code also caches license-tier checks, reads the tail of a log file, wraps the Windows
 * data-protection calls that encrypt bytes for the current user or machine, and sorts list views
 * by a clicked column. ConfigStore keeps settings in one such dictionary plus a key list in
 * first-insertion order, and deep-copies them on clone. It uses the protection wrappers to turn
 * strings into Base64 ciphertext and back. The INI writer accepts only int, long, bool, string or
 * nested Dictionary<string, object> values, and the reader produces the same shape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices; 
using System.Windows.Forms;
using Microsoft.Win32;

namespace Sftp
{
    #region Globally Avaliable Functionality

    /// <summary>
    /// Static helpers with process-wide state: every caller shares the three license caches and the
    /// Logger callback, and no method here resets them.
    /// </summary>
    public static class SystemUtilities
    {
        /// <summary>
        /// Receives a level and a message; CheckFeatureLicense passes level 1.
        /// </summary>
        public delegate void LogCallback(int level, string msg);

        /// <summary>
        /// License tier caches: -1 means not yet checked, 0 means the tier check failed, 1 means it
        /// passed. The Has...License methods fill them on their first call and return the cached
        /// value afterwards.
        /// </summary>
        public static int BaseLicenseState = -1;
        public static int MidLicenseState = -1;
        public static int TopLicenseState = -1;
        /// <summary>
        /// Optional sink for CheckFeatureLicense messages; while it is null those messages are only
        /// shown in a dialog, when requested.
        /// </summary>
        public static LogCallback Logger = null;
        public const string ServiceModeFeature = "Running as a Windows service";
        public const string CommandLineFeature = "Command line management";
        public const string DriveAccessRestrictionFeature = "Restricting drive access";
        public const string IsolatedModeFeature = "Running in isolated mode";
        /// <summary>
        /// This text is a member of AllFeatureNames, so CheckFeatureLicense handles it like any
        /// other feature name and inserts it into its message.
        /// </summary>
        public const string MultipleDrivesMessage = "More than one drive is enabled. Please enable only one drive and retry.\r\n\r\n" +
                                       "Starting multiple drives";
        public const string WriteSupportFeature = "Write support";
        public const string KeyAuthenticationFeature = "Security key authentication";
        public const string FipsModeFeature = "Running in FIPS mode";

        private const int PromptOnUnprotect = 1;
        private const int PromptOnProtect = 2;
        private const int PromptStrong = 8;
        /// <summary>
        /// Error codes carried by the CryptoException thrown when protecting or unprotecting fails.
        /// </summary>
        private const int ProtectFailedCode = 109;
        private const int UnprotectFailedCode = 110;
        /// <summary>
        /// FormatMessage flag bits; GetErrorMessage combines three of them.
        /// </summary>
        private const int FormatMessageAllocateBuffer = 256;
        private const int FormatMessageIgnoreInserts = 512;
        private const int FormatMessageFromString = 1024;
        private const int FormatMessageFromHModule = 2048;
        private const int FormatMessageFromSystem = 4096;
        private const int FormatMessageArgumentArray = 8192;
        private const int FormatMessageMaxWidthMask = 255;

        /// <summary>
        /// Feature tiers: CheckFeatureLicense tests a feature against each list together with the
        /// matching license check. A feature may appear in more than one list; FipsModeFeature is
        /// in all three.
        /// </summary>
        public static readonly List<string> AllFeatureNames = new List<string>() {
            ServiceModeFeature,
            CommandLineFeature,
            DriveAccessRestrictionFeature,
            IsolatedModeFeature,
            MultipleDrivesMessage,
            WriteSupportFeature,
            KeyAuthenticationFeature,
            FipsModeFeature
        };

        public static readonly List<string> AdvancedFeatureNames = new List<string>() {
            IsolatedModeFeature,
            KeyAuthenticationFeature,
            FipsModeFeature
        };

        public static readonly List<string> PremiumFeatureNames = new List<string>() {
            FipsModeFeature
        };

        /// <summary>
        /// Renders a dictionary tree as INI text. Example: {Port=22, Name="x",
        /// Drives={D1={Letter="S"}}} gives "[Global]", "Name=\"x\"" and "Port=22". Drives gets no
        /// header because it has no scalar values, so "[Drives\D1]" and "Letter=\"S\"" follow.
        /// ParseIni reads this text back into the same shape.
        /// </summary>
        public static string ToIniString(Dictionary<string, object> values)
        {
            var block = new System.Text.StringBuilder();
            AppendIniSection(block, "", values);

            return block.ToString();
        }

        /// <summary>
        /// Writes one section: its scalar values come first under its own header, sorted by key.
        /// Each nested dictionary then follows as a child section named parent\child, also sorted,
        /// recursing depth-first. A section that holds only nested dictionaries produces no header
        /// line of its own.
        /// </summary>
        private static void AppendIniSection(System.Text.StringBuilder builder, string sectionName, Dictionary<string, object> values)
        {
            var dict = new Dictionary<string, object>();
            var dicts = new Dictionary<string, Dictionary<string, object>>();
            var keys = new List<string>();
            foreach (var kv in values)
            {
                // Split values into scalars, which are written now, and nested dictionaries, which
                // are written afterwards as subsections.
                if (kv.Value is Dictionary<string, object>)
                {
                    dicts.Add(kv.Key, (Dictionary<string, object>)kv.Value);
                    keys.Add(kv.Key);
                }
                else
                {
                    dict.Add(kv.Key, kv.Value);
                }
            }

            if (dict.Count > 0)
            {
                // The root level has an empty name and is written as [Global], which ParseIni maps
                // back to the root.
                if (sectionName.Length == 0)
                {
                    builder.AppendLine("[Global]");
                }
                else
                {
                    builder.AppendLine("[" + sectionName + "]");
                }

                var allKeys = new List<string>(dict.Keys);
                allKeys.Sort();
                for (int i = 0; i < allKeys.Count; i++)
                {
                    var key = allKeys[i];
                    object valo = dict[key];
                    // Longs get an L suffix so ParseIni can tell them from ints; for example,
                    // 5000000000 is written as 5000000000L.
                    if (valo is long)
                    {
                        builder.Append(key).Append("=").Append(valo).Append("L").AppendLine();
                    }
                    else if ((valo is int) || (valo is bool))
                    {
                        builder.Append(key).Append("=").Append(valo).AppendLine();
                    }
                    else if (valo is string)
                    {
                        // Strings are always quoted, so a string such as "true" or "12" reads back
                        // as a string rather than a bool or int.
                        builder.Append(key).Append("=").Append(QuoteIniString((string)valo)).AppendLine();
                    }
                    else
                    {
                        // Any other value type, such as null, double or an array, stops
                        // serialization with an exception.
                        throw new Exception("impossible");
                    }
                }
            }

            // Child sections are visited in sorted key order, so equal trees give the same output
            // whatever their insertion order.
            keys.Sort();
            for (int i = 0; i < keys.Count; i++)
            {
                var subkey = sectionName.Length > 0 ? sectionName + "\\" + keys[i] : keys[i];
                AppendIniSection(builder, subkey, dicts[keys[i]]);
            }
        }

        /// <summary>
        /// Parses INI text into a dictionary tree. Blank lines are dropped and lines starting with
        /// # or ; are skipped. A [a\b] or [a/b] header selects root[a][b], creating it if needed,
        /// and key=value lines are stored in the section chosen by the last header. Values are
        /// typed by their form: quoted string, true/false, trailing L for long, otherwise int.
        /// </summary>
        public static Dictionary<string, object> ParseIni(string text)
        {
            var dict = new Dictionary<string, object>();
            Dictionary<string, object> section = null;
            //let's replace any "\r\n"s or "\r"s with "\n"s, then split on "\n"s
            var ss = text.Replace("\r\n", "\n").Replace("\r", "\n");
            // RemoveEmptyEntries drops empty lines; whitespace-only lines survive the split but
            // are ignored below because they contain no '='.
            string[] sa = ss.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < sa.Length; i++)
            {
                //#开头的行是注释行
                if (sa[i].StartsWith("#"))
                {
                    continue;
                }

                // The # test above runs on the untrimmed line, while the ; test below runs after
                // Trim, so only ; comments may be indented.
                var line = sa[i].Trim();
                if (line.StartsWith(";"))
                {
                    continue;
                }

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    //this is a section identifier
                    var ids = line.Substring(1, line.Length - 2).Trim();
                    // Both separators split the path, so [Drives/D1] and [Drives\D1] address the
                    // same section; empty segments from doubled separators are dropped.
                    string[] ida = ids.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (ida.Length == 0)
                    {
                        // A header such as [] or [\] has no segments and is rejected.
                        throw new Exception("Invalid ini file.");
                    }
                    // Only the first segment is compared, so any header whose first segment
                    // matches Global selects the root and ignores the rest of the path.
                    if (ByteUtil.TextEquals(ida[0], "Global"))
                    {
                        section = dict;
                    }
                    else
                    {
                        // Walk down from the root, creating empty dictionaries for missing
                        // segments; the cast throws if a segment already holds a scalar value.
                        var node = dict;
                        for (int j = 0; j < ida.Length; j++)
                        {
                            if (!node.ContainsKey(ida[j]))
                            {
                                node[ida[j]] = new Dictionary<string, object>();
                            }
                            node = (Dictionary<string, object>)node[ida[j]];
                        }

                        section = node;
                    }

                    continue;
                }

                //this is likely a key-val pair
                var pos = line.IndexOf('=');
                // Lines without '=' that are neither headers nor comments are ignored.
                if (pos >= 0)
                {
                    var key = line.Substring(0, pos).Trim();
                    // Keys lose one leading SFTP_ or S3_ prefix, so SFTP_Port=22 and Port=22 both
                    // set Port; a later duplicate overwrites the earlier value.
                    if (key.StartsWith("SFTP_"))
                    {
                        key = key.Substring("SFTP_".Length);
                    }
                    else if (key.StartsWith("S3_"))
                    {
                        key = key.Substring("S3_".Length);
                    }
                    var val = line.Substring(pos + 1).Trim();
                    object vobj = val;
                    try
                    {
                        // The order of these checks matters: a quoted "true" stays a string, "12L"
                        // becomes long 12, and "12" becomes int 12. Anything int.Parse rejects,
                        // such as 1.5, an empty value or an unquoted word, is reported as a syntax
                        // error that names the line.
                        if (val.StartsWith("\"") && val.EndsWith("\""))
                        {
                            vobj = UnquoteIniString(val);
                        }
                        else if (val.ToLower().Equals("true") || val.ToLower().Equals("false"))
                        {
                            vobj = bool.Parse(val);
                        }
                        else if (val.EndsWith("L"))
                        {
                            vobj = long.Parse(val.Substring(0, val.Length - 1));
                        }
                        else
                        {
                            vobj = int.Parse(val);
                        }
                    }
                    catch (Exception)
                    {
                        throw new CryptoException("Incorrect configuration file syntax, line: \"" + line + "\".");
                    }
                    section[key] = vobj;
                }
            }

            return dict;
        }

        /// <summary>
        /// Reads a registry key and all its subkeys into a dictionary tree: value names map to
        /// their values, and subkey names map to nested dictionaries built by recursion. A missing
        /// key yields an empty dictionary. If a value and a subkey share a name, the subkey,
        /// written later, replaces the value.
        /// </summary>
        public static Dictionary<string, object> ReadRegistryTree(string keyPath, bool currentUser)
        {
            var dict = new Dictionary<string, object>();
            var hive = currentUser ? Registry.CurrentUser : Registry.LocalMachine;
            var keyg = hive.OpenSubKey(keyPath);
            if (keyg == null)
            {
                return dict;
            }

            // The using block disposes the opened key even if reading throws; the recursion opens
            // each subkey separately by its full path.
            using (keyg)
            {
                var ns = keyg.GetValueNames();
                foreach (var n in ns)
                {
                    dict[n] = keyg.GetValue(n);
                }

                var subkeys = keyg.GetSubKeyNames();
                foreach (var subkey in subkeys)
                {
                    dict[subkey] = ReadRegistryTree(keyPath + "\\" + subkey, currentUser);
                }
            }

            return dict;
        }

        /// <summary>
        /// Writes a dictionary tree to the registry: nested dictionaries become subkeys under
        /// keyPath\key, and other values are set on keyPath, which is created if absent. Values are
        /// only added or overwritten; existing values that are not in the dictionary remain.
        /// </summary>
        public static void WriteRegistryTree(string keyPath,
                       bool currentUser,
                       Dictionary<string, object> values)
        {
            foreach (var kv in values)
            {
                if (kv.Value is Dictionary<string, object>)
                {
                    WriteRegistryTree(keyPath + "\\" + kv.Key, currentUser, (Dictionary<string, object>)kv.Value);
                }
                else
                {
                    RegistryKey hive = currentUser ? Registry.CurrentUser : Registry.LocalMachine;
                    // The key is reopened for writing for every scalar value rather than once per
                    // level.
                    var key = hive.OpenSubKey(keyPath, true);
                    if (key == null)
                    {
                        // CreateSubKey makes the key and any missing parents; its returned handle
                        // is not kept, so the key is opened again for writing.
                        hive.CreateSubKey(keyPath);
                        key = hive.OpenSubKey(keyPath, true);
                    }

                    using (key)
                    {
                        key.SetValue(kv.Key, kv.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Looks up a backslash-separated path such as "Drives\D1\Letter" in a dictionary tree. It
        /// returns defaultValue when any segment is missing or an intermediate segment is not a
        /// nested dictionary. The last segment may name either a scalar or a dictionary.
        /// </summary>
        public static object GetNestedValue(Dictionary<string, object> root,
                                   string path,
                                   object defaultValue)
        {
            // Only backslash is a separator here, unlike ParseIni, which also accepts '/'.
            string[] keys = path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            Dictionary<string, object> dict = root;
            if (keys.Length > 1)
            {
                for (int i = 0; i < keys.Length - 1; i++)
                {
                    if (!dict.ContainsKey(keys[i]))
                    {
                        return defaultValue;
                    }

                    object o = dict[keys[i]];
                    if (!(o is Dictionary<string, object>))
                    {
                        return defaultValue;
                    }

                    dict = (Dictionary<string, object>)o;
                }
            }

            if (!dict.ContainsKey(keys[keys.Length - 1]))
            {
                return defaultValue;
            }

            return dict[keys[keys.Length - 1]];
        }

        /// <summary>
        /// Wraps a string in double quotes so it fits on one INI line. Backslash and quote get a
        /// leading backslash, and CR and LF become \r and \n. Example: a"b\c followed by a newline
        /// becomes "a\"b\\c\n" inside the outer quotes.
        /// </summary>
        public static string QuoteIniString(string value)
        {
            var ret = new System.Text.StringBuilder();
            ret.Append("\"");
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\r')
                {
                    ret.Append("\\r");
                }
                else if (value[i] == '\n')
                {
                    ret.Append("\\n");
                }
                else
                {
                    if ((value[i] == '\\') || (value[i] == '\"'))
                    {
                        ret.Append('\\');
                    }

                    ret.Append(value[i]);
                }
            }

            ret.Append("\"");
            return ret.ToString();
        }

        /// <summary>
        /// Reverses QuoteIniString: strips the first and last characters, then maps \r, \n, \\ and
        /// \" back to their characters. A backslash followed by anything else, or at the very end,
        /// is kept as is.
        /// </summary>
        public static string UnquoteIniString(string value)
        {
            var ret = new System.Text.StringBuilder();
            // A value that is a single quote character gives a negative length here, and ParseIni
            // turns the resulting exception into a syntax error.
            value = value.Substring(1, value.Length - 2);
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\')
                {
                    if ((i + 1 < value.Length) && (value[i + 1] == 'r'))
                    {
                        ret.Append('\r');
                        i++;
                        continue;
                    }
                    else if ((i + 1 < value.Length) && (value[i + 1] == 'n'))
                    {
                        ret.Append('\n');
                        i++;
                        continue;
                    }
                    else if ((i + 1 < value.Length) && (value[i + 1] == '\\'))
                    {
                        ret.Append('\\');
                        i++;
                        continue;
                    }
                    else if ((i + 1 < value.Length) && (value[i + 1] == '\"'))
                    {
                        ret.Append('\"');
                        i++;
                        continue;
                    }
                }

                ret.Append(value[i]);
            }

            return ret.ToString();
        }

        /// <summary>
        /// Returns true only on NT-family platforms whose version is above 6.1, meaning major above
        /// 6, or major 6 with minor 2 or more; version 6.1 itself returns false.
        /// </summary>
        public static bool IsWindows7OrLater()
        {
            return ((Environment.OSVersion.Platform == PlatformID.Win32NT) &&
                    ((Environment.OSVersion.Version.Major > 6) ||
                     ((Environment.OSVersion.Version.Major == 6) && (Environment.OSVersion.Version.Minor > 1))));
        }

        /// <summary>
        /// Returns true and reports the feature as unavailable when any tier check passes and the
        /// feature is in that tier's list; otherwise it returns false. The message is shown in a
        /// dialog only when showMessage is set, but goes to Logger whenever Logger is set. The
        /// clauses short-circuit in order, so later tiers are not queried once an earlier clause
        /// matches.
        /// </summary>
        public static bool CheckFeatureLicense(string feature, bool showMessage)
        {
            if ((HasBaseLicense() && AllFeatureNames.Contains(feature)) || (HasMidLicense() && AdvancedFeatureNames.Contains(feature)) || (HasTopLicense() && PremiumFeatureNames.Contains(feature)))
            {
                var msg = "{0} is not available with the current license. To obtain a trial license, please visit {1} or email {2} [nodeid: {3}].";
                if (showMessage)
                {
                    MessageBox.Show(string.Format(msg, feature, "www.vendor.example", "support@vendor.example", NodeIdentity.GetNodeId()), "Vendor SFTP Drive", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                if (Logger != null)
                {
                    Logger(1, string.Format(msg, feature, "www.vendor.example", "support@vendor.example", NodeIdentity.GetNodeId()));
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Computes the base tier once and caches it in BaseLicenseState. The state is 0 only when
        /// a license string was obtained and IsBaseLicenseValid rejects it. If GetLicense throws or
        /// leaves the string null, the state is 1.
        /// </summary>
        public static bool HasBaseLicense()
        {
            if (BaseLicenseState < 0)
            {
                var code = 0;
                string license = null;
                try
                {
                    // Exceptions from the native lookup are swallowed; license then stays null and
                    // the branch below sets the state to 1.
                    LicenseNative.GetLicense(0, null, ref code, ref license, false);
                }
                catch (Exception)
                {
                }

                if ((license != null) && !LicenseNative.IsBaseLicenseValid(license))
                {
                    BaseLicenseState = 0;
                }
                else
                {
                    BaseLicenseState = 1;
                }
            }

            return (BaseLicenseState == 1);
        }

        /// <summary>
        /// Same scheme as HasBaseLicense, cached in MidLicenseState and judged by
        /// IsMidLicenseValid.
        /// </summary>
        public static bool HasMidLicense()
        {
            if (MidLicenseState < 0)
            {
                var code = 0;
                string license = null;
                try
                {
                    LicenseNative.GetLicense(0, null, ref code, ref license, false);
                }
                catch (Exception)
                {
                }

                if ((license != null) && !LicenseNative.IsMidLicenseValid(license))
                {
                    MidLicenseState = 0;
                }
                else
                {
                    MidLicenseState = 1;
                }
            }

            return (MidLicenseState == 1);
        }

        /// <summary>
        /// Same scheme, cached in TopLicenseState and judged by IsTopLicenseValid.
        /// </summary>
        public static bool HasTopLicense()
        {
            if (TopLicenseState < 0)
            {
                var code = 0;
                string license = null;
                try
                {
                    LicenseNative.GetLicense(0, null, ref code, ref license, false);
                }
                catch (Exception)
                {
                }

                if ((license != null) && !LicenseNative.IsTopLicenseValid(license))
                {
                    TopLicenseState = 0;
                }
                else
                {
                    TopLicenseState = 1;
                }
            }

            return (TopLicenseState == 1);
        }

        /// <summary>
        /// Probes the native library by calling Initialize; any exception, including a failure to
        /// load the library, is reported as false.
        /// </summary>
        public static bool CanLoadNativeLibrary()
        {
            try
            {
                LicenseNative.Initialize(null);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns up to the last 100 lines of a log, each trimmed and joined with \n, reading at
        /// most the last 100 KiB (102400 bytes). On any read error it returns an error text instead
        /// of throwing, so callers can display the result directly.
        /// </summary>
        public static string ReadLogTail(string path)
        {
            string file;
            var readLen = 100 << 10;
            file = "";

            try
            {
                // FileShare.ReadWrite lets the file be opened while another process still has it
                // open for writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (new FileInfo(path).Length > readLen)
                    {
                        // Seeking into the middle of the file can start mid-line, so the first
                        // line read may be partial.
                        fs.Seek(-readLen, SeekOrigin.End);
                    }

                    using (var sr = new StreamReader(fs))
                    {
                        file = sr.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                return "Error: read log file(" + path + ") failed, " + ex.Message + ".";
            }
            var idx = 0;
            var slines = file.Split(new[] { '\n' });
            file = "";
            if (slines.Length > 100)
            {
                idx = slines.Length - 100;
            }

            for (; idx < slines.Length; idx++)
            {
                if (file.Length > 0)
                {
                    file += "\n";
                }

                file += slines[idx].Trim();
            }

            return file;
        }

        /// <summary>
        /// Frees a local-heap block and clears the caller's pointer. LocalFree returns zero on
        /// success, so hMem becomes IntPtr.Zero. A non-zero return means failure and is thrown with
        /// the system message, while a zero pointer is left alone.
        /// </summary>
        internal static void FreeLocalOrThrow(ref IntPtr hMem)
        {
            if (hMem != IntPtr.Zero)
            {
                hMem = LocalFree(hMem);
            }

            //Free the memory and throw an exception if LocalFree failed
            if (hMem != IntPtr.Zero)
            {
                throw new Exception(GetErrorMessage(GetLastError()));
            }
        }

        /// <summary>
        /// internal helper function for System error messge.
        /// </summary>
        /// <param name="errorCode">error id.</param>
        /// <returns>system info of error id.</returns>
        internal static string GetErrorMessage(int errorCode)
        {
            // errorLen holds FormatMessage flags, not a length: the system allocates the buffer,
            // inserts are not expanded, and the text comes from the system message table.
            int errorLen = FormatMessageAllocateBuffer | FormatMessageIgnoreInserts | FormatMessageFromSystem;
            string buffer = "";
            int len = FormatMessage(errorLen, IntPtr.Zero, errorCode, 0, ref buffer, 0, IntPtr.Zero);
            if (buffer != null && len > 0)
            {
                // Trailing CR and LF characters are cut before formatting. The result reads
                // "<message> (0x<code>)", with the code in hex; for example, 255 is shown as 0xFF.
                while (buffer[len - 1] == '\r' || buffer[len - 1] == '\n')
                {
                    --len;
                }

                buffer = buffer.Substring(0, len);
            }
            else
            {
                // When FormatMessage returns no text, a generic message is used but the code is
                // still appended.
                buffer = "Unknown error.";
            }

            return string.Format("{0} (0x{1:X})", buffer, errorCode);
        }

        /// <summary>
        /// Encrypts data with the Windows CryptProtectData call. Data and entropy are copied into
        /// unmanaged memory, the prompt structure is filled, and the output blob is copied into a
        /// managed array. All three unmanaged buffers are released in finally, the output one with
        /// LocalFree. Failure is thrown as CryptoException with ProtectFailedCode and the Win32
        /// error in hex.
        /// </summary>
        public static byte[] ProtectData(byte[] data,
                           string entropy,
                           string description,
                           int prompt,
                           string promptText,
                           int flags)
        {
            byte[] returnArray;
            DataBlob inBlob;
            inBlob = new DataBlob();

            DataBlob outBlob;
            outBlob = new DataBlob();

            DataBlob entropyBlob;
            entropyBlob = new DataBlob();

            PromptStruct pi;
            pi = new PromptStruct();

            try
            {
                //copy our data into an unmanaged memory block
                inBlob.Buffer = Marshal.AllocHGlobal(data.Length);
                Marshal.Copy(data, 0, inBlob.Buffer, data.Length);
                inBlob.Length = data.Length;

                //copy our passphrase string (which is "entropy==extra protection') into an unmanaged memory block
                entropyBlob.Buffer = Marshal.AllocHGlobal(entropy.Length);
                // The entropy blob is sized by the string's character count, and that many bytes
                // are copied from ByteUtil.ToBytes(entropy).
                Marshal.Copy(ByteUtil.ToBytes(entropy), 0, entropyBlob.Buffer, entropy.Length);
                entropyBlob.Length = entropy.Length;

                pi.StructSize = Marshal.SizeOf(typeof(PromptStruct));

                // With prompt > 0 the prompt flags for both protect and unprotect are set along
                // with the text; otherwise Flags stays 0.
                if (prompt > 0)
                {
                    pi.Flags = PromptOnUnprotect | PromptOnProtect;
                    pi.Prompt = promptText;
                }

                if (!CryptProtectData(ref inBlob, description, ref entropyBlob, IntPtr.Zero, ref pi, flags, ref outBlob))
                {
                    throw new CryptoException(ProtectFailedCode, "Cannot protect data (Error 0x" + GetLastError().ToString("X") + ").");
                }

                // When flags equals 0x8 the output blob is not copied and an empty array is
                // returned.
                if (flags != 0x8)
                {
                    var outBytes = new byte[outBlob.Length];
                    Marshal.Copy(outBlob.Buffer, outBytes, 0, outBlob.Length);
                    returnArray = outBytes;
                }
                else
                {
                    returnArray = new byte[0];
                }
            }
            finally
            {
                if (inBlob.Buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(inBlob.Buffer);
                }

                if (entropyBlob.Buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(entropyBlob.Buffer);
                }

                // This runs on every path. outBlob.Buffer starts at zero, so if the native call
                // never filled it, nothing is freed.
                FreeLocalOrThrow(ref outBlob.Buffer);
            }

            return returnArray;
        }

        /// <summary>
        /// Decrypts data from ProtectData using CryptUnprotectData, with the same marshalling and
        /// cleanup. The prompt structure always carries the unprotect prompt flag and promptText.
        /// Failure throws CryptoException with UnprotectFailedCode. The entropy must equal the one
        /// used when protecting.
        /// </summary>
        public static byte[] UnprotectData(byte[] data,
                               string entropy,
                               string description,
                               int prompt,
                               string promptText,
                               int flags)
        {
            DataBlob inBlob = default(DataBlob), outBlob = default(DataBlob), entropyBlob = default(DataBlob);
            PromptStruct pi = default(PromptStruct);
            System.Text.StringBuilder az = null;

            try
            {
                //copy our data into an unmanaged memory block
                inBlob.Buffer = Marshal.AllocHGlobal(data.Length);
                Marshal.Copy(data, 0, inBlob.Buffer, data.Length);
                inBlob.Length = data.Length;

                //copy our passphrase string (which is "entropy==extra protection') into an unmanaged memory block
                entropyBlob.Buffer = Marshal.AllocHGlobal(entropy.Length);
                Marshal.Copy(ByteUtil.ToBytes(entropy), 0, entropyBlob.Buffer, entropy.Length);
                entropyBlob.Length = entropy.Length;

                pi.StructSize = Marshal.SizeOf(typeof(PromptStruct));
                pi.Flags = PromptOnUnprotect;
                pi.Prompt = promptText;

                //Now we can call CryptUnprotectData since all the parameters are in place. Our cleartext is passed back in outBlob.
                if (!CryptUnprotectData(ref inBlob, ref az, ref entropyBlob, IntPtr.Zero, ref pi, flags, ref outBlob))
                {
                    throw new CryptoException(UnprotectFailedCode, "Cannot unprotect data (Error 0x" + GetLastError().ToString("X") + ").");
                }

                description = az.ToString();

                //copy the buffer back to a byte array for our caller
                var outBytes = new byte[outBlob.Length];
                Marshal.Copy(outBlob.Buffer, outBytes, 0, outBlob.Length);

                return outBytes;
            }
            finally
            {
                if (inBlob.Buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(inBlob.Buffer);
                }

                if (entropyBlob.Buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(entropyBlob.Buffer);
                }

                FreeLocalOrThrow(ref outBlob.Buffer);
            }
        }

        /// <summary>
        /// Managed mirror of the native prompt structure; its field order and sequential Unicode
        /// layout must match it. StructSize is set from Marshal.SizeOf before each call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PromptStruct
        {
            public int StructSize;
            public int Flags;
            public IntPtr ParentWindow;
            public string Prompt;
        }

        /// <summary>
        /// Managed mirror of the native data blob, a byte count followed by a pointer, in this
        /// order.
        /// </summary>
        public struct DataBlob
        {
            public int Length;
            public IntPtr Buffer;
        }

        /// <summary>
        /// The ref parameters pass the blobs and prompt structure by address so the native call can
        /// fill pDataOut.
        /// </summary>
        [DllImport("crypt32", EntryPoint = "CryptProtectData", CharSet = CharSet.Auto)]
        static extern bool CryptProtectData(ref DataBlob pDataIn,
            string szDataDescr,
            ref DataBlob pOptionalEntropy,
            IntPtr pvReserved,
            ref PromptStruct pPromptStruct,
            int dwFlags,
            ref DataBlob pDataOut);

        [DllImport("crypt32", EntryPoint = "CryptUnprotectData", CharSet = CharSet.Auto)]
        static extern bool CryptUnprotectData(ref DataBlob pDataIn,
            ref System.Text.StringBuilder ppszDataDescr,
            ref DataBlob pOptionalEntropy,
            IntPtr pvReserved,
            ref PromptStruct pPromptStruct,
            int dwFlags,
            ref DataBlob pDataOut);

        /// <summary>
        /// LocalFree returns zero on success; FreeLocalOrThrow relies on this.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "LocalFree")]
        static extern IntPtr LocalFree(IntPtr hMem);

        [DllImport("Kernel32.dll", EntryPoint = "GetLastError")]
        static extern int GetLastError();

        [DllImport("Kernel32.dll", EntryPoint = "FormatMessage", CharSet = CharSet.Auto)]
        static extern int FormatMessage(int flags, IntPtr source, int messageId, int languageId, ref string buffer, int size, IntPtr arguments);
    }

    /// <summary>
    /// Sorts ListView items by the text of one column, toggling direction when the same column is
    /// chosen again. The instance is stored as the list's ListViewItemSorter, and the cast in
    /// SortByColumn throws if a different IComparer is already installed.
    /// </summary>
    public class ListViewColumnSorter : System.Collections.IComparer
    {
        private int sortColumn = -1;
        private SortOrder lastOrder;
        private SortOrder currentOrder;

        /// <summary>
        /// Example: choosing column 2 three times sorts ascending, then descending, then ascending;
        /// choosing column 3 next starts again at ascending.
        /// </summary>
        public static void SortByColumn(ListView listView, int column)
        {
            ListViewColumnSorter sorter = null;
            if (listView.ListViewItemSorter == null)
            {
                sorter = new ListViewColumnSorter();
                sorter.sortColumn = column;
                sorter.currentOrder = SortOrder.Ascending;
                listView.ListViewItemSorter = sorter;
            }
            else
            {
                sorter = (ListViewColumnSorter)listView.ListViewItemSorter;
                if (column == sorter.sortColumn)
                {
                    // The toggle reads lastOrder because currentOrder was reset to None after the
                    // previous sort.
                    sorter.currentOrder = (sorter.lastOrder == SortOrder.Ascending) ? SortOrder.Descending : SortOrder.Ascending;
                }
                else
                {
                    sorter.sortColumn = column;
                    sorter.currentOrder = SortOrder.Ascending;
                }
            }

            // currentOrder is active only during Sort. Afterwards it is set to None, so later
            // comparisons by the ListView return 0 and leave the order untouched, while lastOrder
            // keeps the direction for the next toggle.
            sorter.lastOrder = sorter.currentOrder;
            listView.Sort();
            sorter.currentOrder = SortOrder.None;
        }

        /// <summary>
        /// Compares two ListViewItems by their text in sortColumn using string.CompareTo, so
        /// numbers compare as text and "10" sorts before "9". Descending order negates the result.
        /// Both items need a subitem at sortColumn.
        /// </summary>
        public int Compare(object x, object y)
        {
            if (sortColumn < 0 || currentOrder == SortOrder.None)
            {
                return 0;
            }

            string a = ((ListViewItem)x).SubItems[sortColumn].Text,
                    b = ((ListViewItem)y).SubItems[sortColumn].Text;
            int ret = a.CompareTo(b);
            if (currentOrder != SortOrder.Ascending)
            {
                ret = -ret;
            }

            return ret;
        }
    }
    #endregion Globally Avaliable Functionality

    #region InheritFromICloneable

    /// <summary>
    /// Settings store backed by one key-value dictionary and a list recording each key in
    /// first-insertion order. Typed getters return a default (empty string, false or 0) for absent
    /// keys and throw InvalidCastException when the stored value has another type. Clone and
    /// CopyFrom deep-copy dictionary values.
    /// </summary>
    [Serializable]
    public class ConfigStore : ICloneable
    {
        /// <summary>
        /// The setter replaces the dictionary object itself; the key order list is left as it was.
        /// </summary>
        public Dictionary<string, object> Values
        {
            get
            {
                return m_KeyVals;
            }
            set
            {
                m_KeyVals = value;
            }
        }

        /// <summary>
        /// Replacing a value keeps its key's original position in m_Keys, and only new keys are
        /// appended. Example: setting A, then B, then A again gives the order A, B.
        /// </summary>
        protected void SetKeyValue(string key, object value)
        {
            if (m_KeyVals.ContainsKey(key))
            {
                m_KeyVals.Remove(key);
            }
            else
            {
                m_Keys.Add(key);
            }

            m_KeyVals.Add(key, value);
        }

        /// <summary>
        /// Unlike the typed getters, this throws KeyNotFoundException for an absent key.
        /// </summary>
        protected object GetValue(string key)
        {
            return m_KeyVals[key];
        }

        protected bool HasKey(string key)
        {
            return m_KeyVals.ContainsKey(key);
        }

        protected void ClearValues()
        {
            m_KeyVals.Clear();
            m_Keys.Clear();
        }

        protected string GetString(string key)
        {
            if (m_KeyVals.ContainsKey(key))
            {
                return (string)m_KeyVals[key];
            }

            return "";
        }

        protected bool GetBool(string key)
        {
            if (m_KeyVals.ContainsKey(key))
            {
                return (bool)m_KeyVals[key];
            }

            return false;
        }

        /// <summary>
        /// Returns the value of the first key in the array that is present, even if later keys are
        /// present too; it returns false if none is.
        /// </summary>
        protected bool GetFirstBool(string[] keys)
        {
            foreach (var ak in keys)
            {
                if (m_KeyVals.ContainsKey(ak))
                {
                    return (bool)m_KeyVals[ak];
                }
            }

            return false;
        }

        protected int GetInt(string key)
        {
            if (m_KeyVals.ContainsKey(key))
            {
                return (int)m_KeyVals[key];
            }

            return 0;
        }

        protected long GetLong(string key)
        {
            if (m_KeyVals.ContainsKey(key))
            {
                return (long)m_KeyVals[key];
            }

            return 0;
        }

        /// <summary>
        /// Replaces this store's contents with a deep copy of the other store's values and the same
        /// key order.
        /// </summary>
        public void CopyFrom(ConfigStore other)
        {
            m_KeyVals.Clear();
            m_Keys.Clear();
            foreach (var kv in other.m_KeyVals)
            {
                m_KeyVals.Add(kv.Key, CloneValue(kv.Value));
            }

            m_Keys.AddRange(other.m_Keys);
        }

        /// <summary>
        /// Returns a plain ConfigStore, so derived classes need their own override to keep their
        /// type.
        /// </summary>
        public virtual object Clone()
        {
            var ret = new ConfigStore();
            ret.CopyFrom(this);
            return ret;
        }

        /// <summary>
        /// Encrypts a string through ProtectData and returns Base64. localMachine passes flag 4, as
        /// noted inline; otherwise flag 0 is passed. An empty string is returned unchanged without
        /// encryption.
        /// </summary>
        public static string ProtectString(string name, string value, bool localMachine)
        {
            if (value.Length == 0)
            {
                return value;
            }

            return ByteUtil.ToBase64(SystemUtilities.ProtectData(ByteUtil.EncodeText(value), "", "", 0, "", localMachine ? /*CRYPTPROTECT_LOCAL_MACHINE*/4 : 0));
        }

        /// <summary>
        /// Reverses ProtectString: Base64-decodes the text, decrypts it with the chosen flag, and
        /// decodes the bytes back to a string. An empty string is returned unchanged.
        /// </summary>
        public static string UnprotectString(string name, string value, bool localMachine)
        {
            if (value.Length == 0)
            {
                return value;
            }

            return ByteUtil.DecodeText(SystemUtilities.UnprotectData(ByteUtil.FromBase64(value), "", "", 0, "", localMachine ? /*CRYPTPROTECT_LOCAL_MACHINE*/4 : 0));
        }

        #region Non UI Members

        /// <summary>
        /// Deep-copies a value: ICloneable values are cloned, and string-to-string dictionaries get
        /// a new dictionary with the same entries. Object dictionaries are copied recursively, and
        /// anything else, such as boxed ints, longs and bools, is returned as is. Strings are
        /// ICloneable, but String.Clone returns the same instance.
        /// </summary>
        private object CloneValue(object value)
        {
            if (value is ICloneable)
            {
                return ((ICloneable)value).Clone();
            }
            else
            {
                if (value is Dictionary<string, string>)
                {
                    var dt = new Dictionary<string, string>();
                    var d1 = value as Dictionary<string, string>;
                    foreach (var kv in d1)
                    {
                        dt.Add(kv.Key, kv.Value);
                    }

                    return dt;
                }

                if (value is Dictionary<string, object>)
                {
                    var dt = new Dictionary<string, object>();
                    var d1 = value as Dictionary<string, object>;
                    foreach (var kv in d1)
                    {
                        dt.Add(kv.Key, CloneValue(kv.Value));
                    }

                    return dt;
                }

                return value;
            }
        }

        /// <summary>
        /// Key-value data and the key order list; SetKeyValue, ClearValues and CopyFrom update both
        /// together.
        /// </summary>
        private Dictionary<string, object> m_KeyVals = new Dictionary<string, object>();
        private List<string> m_Keys = new List<string>();
        #endregion
    }
    #endregion
}
