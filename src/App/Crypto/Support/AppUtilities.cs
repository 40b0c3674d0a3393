/*
 * Static helpers for settings, licensing and logs. Settings live as nested string-keyed
 * dictionaries, where a value that is itself a Dictionary<string, Object> is a section.
 * SerializeIni/ParseIni and WriteRegistryTree/ReadRegistryTree move that tree to and from INI text
 * or the Windows registry, and GetNestedValue reads from it by backslash path. INI values carry
 * their type: long with an L suffix, int, bool, or a quoted and escaped string. The license checks
 * query LicenseNative once and cache the answer in the public status fields. CheckFeatureLicense
 * builds on them, reporting through a message box and the optional ErrorHandler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Text;
using Microsoft.Win32;

namespace App.Crypto.Support
{
	public static class AppUtilities
	{
		/// <summary>
		/// Callback shape for ErrorHandler; CheckFeatureLicense calls it with level 1 and the
		/// finished message.
		/// </summary>
		public delegate void LogHandler(int level, String msg);

		/// <summary>
		/// Cache for HasFullLicense: -1 means not yet queried, then 1 or 0; setting it back to -1
		/// forces a new query.
		/// </summary>
		public static int FullLicenseStatus = -1;
		/// <summary>
		/// Cache for HasLimitedLicense, with the same -1/1/0 meaning as FullLicenseStatus.
		/// </summary>
		public static int LimitedLicenseStatus = -1;
		/// <summary>
		/// Optional; when set, CheckFeatureLicense passes each lock message here as well as to any
		/// message box.
		/// </summary>
		public static LogHandler ErrorHandler = null;

		// Feature list is needed in order to display error message box or to return specific error code for Exception
		// Console will report '997-601:<feature> is not available with the current license'
		// GUI will display error MessageBox
		public const string FeatureRunningAsService = "Running as a Windows service";
		public const string FeatureCommandLine = "Command line management";
		public const string FeatureRestrictDrives = "Restricting drive access";
		public const string FeatureIsolatedMode = "Running in isolated mode";
		/// <summary>
		/// Used as a feature name, so the license text reads "...Starting multiple drives is not
		/// available with the current license...".
		/// </summary>
		public const string MultipleDrivesMessage = "More than one drive is enabled. Please enable only one drive and retry.\r\n\r\nStarting multiple drives";
		public const string FeatureWriteSupport = "Write support";
		public const string FeatureSecurityKey = "Security key authentication";
		public const string FeatureFipsMode = "Running in FIPS mode";

		//This is all compiled feature
		public static readonly List<string> FullFeatures = new List<string> { FeatureRunningAsService, FeatureCommandLine, FeatureRestrictDrives, FeatureIsolatedMode, MultipleDrivesMessage, FeatureWriteSupport, FeatureSecurityKey, FeatureFipsMode };

		//DS eval and embedded features
		public static readonly List<string> LimitedFeatures = new List<string> { FeatureIsolatedMode, FeatureSecurityKey, FeatureFipsMode };


		/// <summary>
		/// Top-level scalar keys go under [Global]. For example {"a"=1, "Net"={"Port"=22L}} becomes
		/// "[Global]", "a=1", "[Net]", "Port=22L", one per line.
		/// </summary>
		public static string SerializeIni(Dictionary<string, object> ini)
		{
			StringBuilder x = new StringBuilder();

			WriteIniSection(x, "", ini);

			return x.ToString();
		}

		/// <summary>
		/// Recursive: splits the entries into scalars and sub-dictionaries, writes the header and
		/// scalars sorted by name, then recurses into each child in sorted order. A level with no
		/// scalars writes no header of its own, but its children still carry the full path, so
		/// ParseIni recreates the missing levels. An empty dictionary writes nothing.
		/// </summary>
		private static void WriteIniSection(StringBuilder x, String groupname, Dictionary<string, object> keyvalues)
		{
			Dictionary<string, Object> keys = new Dictionary<string, Object>();
			Dictionary<string, Dictionary<string, Object>> groups = new Dictionary<string, Dictionary<string, Object>>();

			List<string> groupNames = new List<string>();

			foreach (KeyValuePair<string, Object> keyVal in keyvalues)
			{
				if ((keyVal.Value) is Dictionary<string, Object>)
				{
					groups.Add(keyVal.Key, (Dictionary<string, object>) keyVal.Value);

					groupNames.Add(keyVal.Key);
				}
				else
				{
					keys.Add(keyVal.Key, keyVal.Value);
				}
			}

			if (keys.Count > 0)
			{
				if (groupname.Length == 0)
				{
					x.AppendLine("[Global]");
				}
				else
				{
					x.AppendLine("[" + groupname + "]");
				}

				List<string> keyNames = new List<string>(keys.Keys);

				keyNames.Sort();

				for (int i = 0; i < keyNames.Count; i++)
				{
					string keyName = keyNames[i];

					Object val = keys[keyName];

					// long is checked before int so the L suffix marks the type, and ParseIni
					// reads a trailing L back as long; bool prints as True/False, which ParseIni
					// accepts in any case.
					if (val is long)
					{
						x.Append(keyName).Append("=").Append(val).Append("L").AppendLine();
					}
					else if (val is int || val is bool)
					{
						x.Append(keyName).Append("=").Append(val).AppendLine();
					}
					else if (val is String)
					{
						x.Append(keyName).Append("=").Append(QuoteIniString((string) val)).AppendLine();
					}
					else
					{
						// Any other value, null included, throws, so only long, int, bool and
						// string round-trip.
						throw new Exception("impossible");
					}
				}
			}

			groupNames.Sort();

			for (int i = 0; i < groupNames.Count; i++)
			{
				// Path of the child section, e.g. "A" then "A\B".
				String groupname2 = groupname.Length > 0 ? groupname + "\\" + groupNames[i] : groupNames[i];

				WriteIniSection(x, groupname2, groups[groupNames[i]]);
			}
		}

		/// <summary>
		/// Inverse of SerializeIni. Key lines must follow a section header, because current starts
		/// out null.
		/// </summary>
		public static Dictionary<string, Object> ParseIni(string data)
		{
			Dictionary<string, Object> ini = new Dictionary<string, Object>();

			Dictionary<string, Object> current = null;

			// Line endings are normalised first; blank lines vanish through RemoveEmptyEntries.
			string data2 = data.Replace("\r\n", "\n").Replace("\r", "\n");

			string[] lines = data2.Split(new char[] {'\n'}, StringSplitOptions.RemoveEmptyEntries);

			for (int i = 0; i < lines.Length; i++)
			{
				// '#' counts as a comment only in the first column, before trimming, while ';' is
				// also recognised after leading spaces.
				if (lines[i].StartsWith("#")) continue;

				String l = lines[i].Trim();

				if (l.StartsWith(";")) continue;

				if (l.StartsWith("[") && l.EndsWith("]"))
				{
					string groupName = l.Substring(1, l.Length - 2).Trim();

					// Both '\' and '/' separate levels, so [A/B] and [A\B] are the same section;
					// "[]" or "[\]" leaves no names and throws.
					string[] names = groupName.Split(new char[] {'\\', '/'}, StringSplitOptions.RemoveEmptyEntries);
					if (names.Length == 0)
						throw new Exception("Invalid ini file.");

					// When _wp accepts the first name against "Global", keys go into the root
					// dictionary, matching how SerializeIni writes top-level keys.
					if (TextUtilities._wp(names[0], "Global"))
						current = ini;
					else
					{
						Dictionary<string, Object> group = ini;

						// Walks the path, creating each level if it is missing; the cast throws if
						// a name already holds a scalar.
						for (int j = 0; j < names.Length; j++)
						{
							if (!group.ContainsKey(names[j]))
							{
								group[names[j]] = new Dictionary<string, Object>();
							}

							group = (Dictionary<string, Object>) group[names[j]];
						}

						current = group;
					}
				}
				else
				{
					// A line that is neither a header nor contains '=' is ignored.
					int eq = l.IndexOf('=');

					if (eq >= 0)
					{
						string keyName = l.Substring(0, eq).Trim();

						//compatibility with data directory configuration file

						if (keyName.StartsWith("SFTP_"))
						{
							// The prefix is dropped, so "SFTP_Host" and "Host" fill the same key.
							keyName = keyName.Substring("SFTP_".Length);
						}
						else if (keyName.StartsWith("S3_"))
						{
							keyName = keyName.Substring("S3_".Length);
						}

						String val = l.Substring(eq + 1).Trim();

						object val2 = val;

						// Type is inferred in this order: quoted gives string, true/false in any
						// case gives bool, trailing L gives long, and anything else must parse as
						// int. "Port=22" gives int 22, "Size=5L" gives long 5, while "x=abc", "k="
						// or a lone '"' (too short to unquote) make the parse fail and raise
						// CacheFormatException naming the line.
						try
						{
							if (val.StartsWith("\"") && val.EndsWith("\""))
							{
								val2 = UnquoteIniString(val);
							}
							else if (val.ToLower().Equals("true") || val.ToLower().Equals("false"))
							{
								val2 = bool.Parse(val);
							}
							else if (val.EndsWith("L"))
							{
								val2 = long.Parse(val.Substring(0, val.Length - 1));
							}
							else
							{
								val2 = int.Parse(val);
							}
						}
						catch (Exception)
						{
							throw new CacheFormatException("Incorrect configuration file syntax, line: \"" + l + "\".");
						}

						// A repeated key overwrites its earlier value.
						current[keyName] = val2;
					}
				}
			}

			return ini;
		}

		/// <summary>
		/// Values are stored as GetValue returns them and subkeys become nested dictionaries, read
		/// recursively by full path. A missing key yields an empty map. If a subkey shares a
		/// value's name, the subkey wins because it is written second.
		/// </summary>
		public static Dictionary<string, Object> ReadRegistryTree(string keyPath, bool current_user)
		{
			Dictionary<string, Object> paramMap = new Dictionary<string, object>();

			RegistryKey key = current_user ? Registry.CurrentUser : Registry.LocalMachine;

			RegistryKey subkey = key.OpenSubKey(keyPath);

			if (subkey == null)
			{
				return paramMap;
			}

			using (subkey)
			{
				string[] play = subkey.GetValueNames();

				foreach (string vn in play)
				{
					paramMap[vn] = subkey.GetValue(vn);
				}

				string[] sn = subkey.GetSubKeyNames();

				foreach (string s in sn)
				{
					paramMap[s] = ReadRegistryTree(keyPath + "\\" + s, current_user);
				}
			}

			return paramMap;
		}

		/// <summary>
		/// Sub-dictionaries become subkeys. A key is opened or created only when a scalar is
		/// written to it, so an empty dictionary creates nothing. Existing registry values absent
		/// from the map are left in place.
		/// </summary>
		public static void WriteRegistryTree(string keyPath, bool current_user, Dictionary<string, Object> paramMap)
		{
			foreach (KeyValuePair<string, Object> p in paramMap)
			{
				if (p.Value is Dictionary<string, Object>)
				{
					WriteRegistryTree(keyPath + "\\" + p.Key, current_user, (Dictionary<string, Object>) p.Value);
				}
				else
				{
					RegistryKey key = current_user ? Registry.CurrentUser : Registry.LocalMachine;

					// Opened writable; if missing it is created and then reopened writable.
					RegistryKey subkey = key.OpenSubKey(keyPath, true);

					if (subkey == null)
					{
						key.CreateSubKey(keyPath);

						subkey = key.OpenSubKey(keyPath, true);
					}

					using (subkey)
					{
						subkey.SetValue(p.Key, p.Value);
					}
				}
			}
		}

		public static Object GetNestedValue(Dictionary<string, Object> paramMap, string key, Object defaultVal)
		{
			// The key is a backslash path: "Net\Port" reads paramMap["Net"]["Port"]. A missing
			// segment or a non-dictionary in the middle returns defaultVal. The key needs at least
			// one non-empty segment, otherwise names is empty and indexing it throws.
			string[] names = key.Split(new char[] {'\\'}, StringSplitOptions.RemoveEmptyEntries);

			Dictionary<string, Object> subMap = paramMap;

			if (names.Length > 1)
			{
				for (int i = 0; i < names.Length - 1; i++)
				{
					if (!subMap.ContainsKey(names[i]))
					{
						return defaultVal;
					}

					Object v = subMap[names[i]];

					if (!(v is Dictionary<string, Object>))
					{
						return defaultVal;
					}

					subMap = v as Dictionary<string, Object>;
				}
			}

			if (!subMap.ContainsKey(names[names.Length - 1]))
			{
				return defaultVal;
			}

			return subMap[names[names.Length - 1]];
		}

		/// <summary>
		/// Escapes CR and LF as \r and \n, and puts a backslash before '\' and '"', so a value
		/// stays on one line for ParseIni. For example a"b followed by a newline and c becomes
		/// "a\"b\nc".
		/// </summary>
		public static string QuoteIniString(string str)
		{
			StringBuilder x = new StringBuilder();

			x.Append("\"");

			for (int i = 0; i < str.Length; i++)
			{
				if (str[i] == '\r')
				{
					x.Append("\\r");
					continue;
				}

				if (str[i] == '\n')
				{
					x.Append("\\n");
					continue;
				}

				if (str[i] == '\\' || str[i] == '\"')
				{
					x.Append('\\');
				}

				x.Append(str[i]);
			}

			x.Append("\"");

			return x.ToString();
		}

		/// <summary>
		/// Drops the first and last characters (the quotes ParseIni checked for) and decodes the
		/// four escapes; a backslash followed by anything else, or at the end, is kept as is.
		/// </summary>
		public static string UnquoteIniString(string str)
		{
			StringBuilder x = new StringBuilder();

			str = str.Substring(1, str.Length - 2);

			for (int i = 0; i < str.Length; i++)
			{
				if (str[i] == '\\')
				{
					if (i + 1 < str.Length && str[i + 1] == 'r')
					{
						x.Append('\r');

						i++;
						continue;
					}

					if (i + 1 < str.Length && str[i + 1] == 'n')
					{
						x.Append('\n');

						i++;
						continue;
					}

					if (i + 1 < str.Length && str[i + 1] == '\\')
					{
						x.Append('\\');

						i++;
						continue;
					}

					if (i + 1 < str.Length && str[i + 1] == '\"')
					{
						x.Append('\"');

						i++;
						continue;
					}
				}

				x.Append(str[i]);
			}

			return x.ToString();
		}

		public static bool IsWindows8OrNewer()
		{
			// True for NT version 6.2 and above (Windows 8 is 6.2); 6.1 and lower give false.
			return Environment.OSVersion.Platform == PlatformID.Win32NT && (Environment.OSVersion.Version.Major > 6 || Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor > 1);
		}

		public static bool CheckFeatureLicense(string ft, bool showMsg)
		{
			// Returns true when ft is locked, after reporting it. It is locked if ft is FIPS mode
			// and IsFipsModeActive is false, or if HasFullLicense holds and ft is in FullFeatures,
			// or if HasLimitedLicense holds and ft is in LimitedFeatures.
			bool bLocked = false;

			if (ft == FeatureFipsMode && IsFipsModeActive() == false)
			{
				bLocked = true;
			}

			if ((HasFullLicense() && FullFeatures.Contains(ft)) || (HasLimitedLicense() && LimitedFeatures.Contains(ft)))
			{
				bLocked = true;
			}

			if (bLocked)
			{
				string format = "{0} is not available with the current license. To obtain a trial license, please visit {1} or email {2} [nodeid: {3}]";

				string errorMessage = string.Format(format, ft, "www.vendor.example", "support@vendor.example", NodeIdProvider._0cb());

				if (showMsg)
				{
					MessageBox.Show(errorMessage, "SFTP Drive", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}

				if (ErrorHandler != null)
				{
					ErrorHandler(1, string.Format(errorMessage, ft, "www.vendor.example", "support@vendor.example", NodeIdProvider._0cb()));
				}
				return true;
			}

			return false;
		}

		public static bool HasFullLicense()
		{
			// Queries only on the first call. If _gqB throws the exception is swallowed and key
			// stays null, and a null key gives status 1; otherwise _L2b(key) decides.
			if (FullLicenseStatus < 0)
			{
				int bufLength = 0;

				string key = null;

				try
				{
					LicenseNative._gqB(0, null, ref bufLength, ref key, false);
				}
				catch (Exception)
				{
				}

				FullLicenseStatus = key == null || LicenseNative._L2b(key) ? 1 : 0;
			}

			return FullLicenseStatus == 1;
		}

		public static bool HasLimitedLicense()
		{
			// Same lazy pattern as HasFullLicense, but the decision uses _Sec.
			if (LimitedLicenseStatus < 0)
			{
				int bufLength = 0;

				string key = null;

				try
				{
					LicenseNative._gqB(0, null, ref bufLength, ref key, false);
				}
				catch (Exception)
				{
				}

				LimitedLicenseStatus = key == null || LicenseNative._Sec(key) ? 1 : 0;
			}

			return LimitedLicenseStatus == 1;
		}

		public static int GetLicenseDriveLimit()
		{
			// Uses _ZWC's count when _gqB raised no exception with a message, and 1 otherwise.
			int count = 0;

			string token = "";

			int nodeIdBufferLen = 0;
			string errorMsg = "";

			try
			{
				LicenseNative._gqB(0, null, ref nodeIdBufferLen, ref token, false);
			}
			catch (Exception ex)
			{
				errorMsg = ex.Message;
			}

			if (string.IsNullOrEmpty(errorMsg))
			{
				LicenseNative._ZWC(token, out count);
			}
			else
			{
				count = 1;
			}

			return count;
		}

		public static bool IsFipsModeActive()
		{
			// True exactly when _OxB(null) returns without throwing; nothing is cached, so each
			// call asks again.
			try
			{
				LicenseNative._OxB(null);

				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public static String ReadLogTail(String logfile)
		{
			// Reads at most the last 102400 bytes, opened with FileShare.ReadWrite so a log still
			// being written can be read. It returns the last 100 lines, each trimmed, joined by
			// '\n'. A read failure returns an error string instead of throwing. After a seek the
			// first line may be cut off partway.
			string log = "";

			int max_size = 102400;

			StreamReader sr = null;

			FileStream fs = null;

			try
			{
				fs = new FileStream(logfile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

				FileInfo fi = new FileInfo(logfile);

				if (fi.Length > max_size)
				{
					fs.Seek(-max_size, SeekOrigin.End);
				}

				sr = new StreamReader(fs);

				log = sr.ReadToEnd();
			}
			catch (Exception ex)
			{
				return "Error: read log file(" + logfile + ") failed, " + ex.Message + ".";
			}
			finally
			{
				if (fs != null)
				{
					fs.Close();
				}

				if (sr != null)
				{
					sr.Close();
				}
			}

			int idx = 0;

			// Splitting on '\n' and trimming removes the '\r' of CRLF endings.
			string[] lines = log.Split(new char[] {'\n'});

			log = "";

			//take the tailing 100 lines

			if (lines.Length > 100)
			{
				idx = lines.Length - 100;
			}

			for (; idx < lines.Length; idx++)
			{
				if (log.Length > 0)
				{
					log += "\n";
				}

				log += lines[idx].Trim();
			}

			return log;
		}
	}
}
