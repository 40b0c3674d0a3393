/*
 * Holds the application's settings and its lists of drives and tunnels in the key-value store
 * inherited from ConfigStore. Drive profiles, tunnel profiles, trusted SSH host fingerprints,
 * trusted certificates and content types are kept as collection values under fixed keys, and the
 * property getters cast them straight back out. LoadSettings fills the store from the registry
 * under RegistryHelper's current base key, and WriteSettings and WriteDrive write it back. The
 * import methods briefly point RegistryHelper at another key, and their finally blocks restore it.
 * ExportJson and FromJson turn the store into INI-style text and back, protecting or unprotecting
 * each drive's secret fields on the way. AppConstants.Transport decides which groups of values are
 * read and written.
 */
using ProtocolType = Certificates.ProtocolType2;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Sftp {
	/// <summary>
	/// Marked serializable. ImportOldVersionSettings and TryImportRegistrySettings pass a whole
	/// instance, serialized with RegistryHelper.Serialize, to an elevated process when the registry
	/// cannot be written directly.
	/// </summary>
	[Serializable]
	public class AppSettings : ConfigStore {
		//=============================================================
		#region Member Data
		//-------------------------------------------------------------
		private string m_IniPath = "";
		//-------------------------------------------------------------
		public static string HELP_URL = "https://www.vendor.example/" + "SFTPDrive".ToLower() + "/help/?bld=8825";
		//-------------------------------------------------------------
		public static readonly string[] PROXY_TYPE_NAMES = new string[] { "None", "HTTP Tunnel", "SOCKS4", "SOCKS5"};
		/// <summary>
		/// Indexed by the log level constants below, so LOG_MODE_NAMES[LogVerbose], which is index
		/// 4, gives "Verbose". The array needs one entry for each level from LogOff (0) to
		/// LogDebug2 (6).
		/// </summary>
		public static readonly string[] LOG_MODE_NAMES = new string[] { "Off", "Error", "Warning", "Info", "Verbose", "Debug", "Debug2" };
		/// <summary>
		/// A lowercased lookup that the IgnoredFiles setter rebuilds each time it runs. Each entry
		/// is stored as both key and value. It is an instance field outside the key-value store, so
		/// CopyFrom has to reassign IgnoredFiles to fill it on a copy.
		/// </summary>
		public Dictionary<string, string> IGNORED_FILES = new Dictionary<string, string>();
		/// <summary>
		/// A lowercased lookup that the IgnoredDirs setter rebuilds. Like IGNORED_FILES, it lives
		/// outside the store and is filled only through that setter.
		/// </summary>
		public Dictionary<string, string> IGNORED_DIRS = new Dictionary<string, string>();
		/// <summary>
		/// Drive field names matched case-insensitively in ExportJson and FromJson. Only fields
		/// with these four names are unprotected when exporting with decryption and protected when
		/// importing. Any other drive field passes through the text form unchanged.
		/// </summary>
		public static readonly string[] VALUES_TO_DECRYPT = new string[] {"Password", "CertStorePassword", "SecurityKeyPIN", "SecretKey" };
		/// <summary>
		/// A lowercased lookup that the OtherAllowedFiles setter rebuilds. It lives outside the
		/// store, as IGNORED_FILES does.
		/// </summary>
		public Dictionary<string, string> AES_OTHER_ALLOWED_FILES = new Dictionary<string, string>();
		//-------------------------------------------------------------
		#pragma warning restore 1591
		//-------------------------------------------------------------
		public const int LogOff = 0;
		/// <summary>
		/// Log levels grow more verbose from LogOff (0) up to LogDebug2 (6), and each value is also
		/// the index of its name in LOG_MODE_NAMES. LoadSettings falls back to LogInfo when no
		/// LogMode is stored, and so does FromJson.
		/// </summary>
		public const int LogError = 1;
		public const int LogWarning = 2;
		public const int LogInfo = 3;
		public const int LogVerbose = 4;
		public const int LogDebug = 5;
		public const int LogDebug2 = 6;
		//-------------------------------------------------------------
		public const int MAX_LOG_LEVEL = LogDebug2;
		/// <summary>
		/// This cap is LogDebug (5), one step below MAX_LOG_LEVEL, so LogDebug2 (6) lies above it.
		/// </summary>
		public const int MAX_LOG_LEVEL_UI = LogDebug;
		//-------------------------------------------------------------
		public const int DriveType_Network = 0;
		/// <summary>
		/// DriveType_Network (0) is the value LoadSettings uses when a drive key has no DriveType.
		/// </summary>
		public const int DriveType_Fixed = 1;
		public const int DriveType_Removable = 2;
		public const int DriveType_Folder = 3;
		//-------------------------------------------------------------
		public const int ROOT_TYPE_SERVER_ROOT = 0;
		/// <summary>
		/// FromJson picks one of these root types from RemoteRoot when a drive section has no
		/// RemoteRootType. LoadSettings uses ROOT_TYPE_SERVER_ROOT when the registry has none.
		/// </summary>
		public const int ROOT_TYPE_USERS_HOME = 1;
		public const int ROOT_TYPE_SPECIFIED_FOLDER = 2;
		//-------------------------------------------------------------
		public const int AuthType_Password = 0;
		/// <summary>
		/// AuthType_Password (0) is the value LoadSettings uses when a drive key has no AuthType.
		/// </summary>
		public const int AuthType_PublicKey = 1;
		public const int AuthType_KeyboardInteractive = 2;
		public const int AuthType_Multifactor = 3;
		public const int AuthType_Pageant = 4;
		public const int AuthType_SecurityToken = 5;
		public const int AuthType_PasswordAndOTP = 6;
		//-------------------------------------------------------------
		public const int AuthType_HDFS_None = 0;
		/// <summary>
		/// These numbers are a separate set from the AuthType values above, so the same integer,
		/// such as 1, names a different method in each set.
		/// </summary>
		public const int AuthType_HDFS_Simple = 1;
		public const int AuthType_HDFS_Basic = 2;
		public const int AuthType_HDFS_NTLM = 3;
		public const int AuthType_HDFS_Negotiate = 4;
		public const int AuthType_HDFS_OAuth = 5;
		//-------------------------------------------------------------
		public const int AES_OFN_NONE = 0;
		/// <summary>
		/// Values for a drive's AesObscureFilename. AES_OFN_NONE is used when no ObscureFilename is
		/// stored.
		/// </summary>
		public const int AES_OFN_BASE64 = 1;
		public const int AES_OFN_CHACHA20 = 2;
		//-------------------------------------------------------------
		public const int MAX_RECONNECTATTEMPTS = 99999;
		/// <summary>
		/// LoadSettings clamps ReconnectAttempts to the range -1 to 99999, with any negative
		/// becoming -1, and clamps Timeout to the range 0 to 3600.
		/// </summary>
		public const int MAX_TIMEOUT = 3600;
		//-------------------------------------------------------------
		#endregion Member Data
		//=============================================================
		#region Constructor
		//-------------------------------------------------------------
		public AppSettings()
		{
			// Seeds the five collection keys. The Drives, Tunnels and dictionary getters cast
			// GetValue's result directly, so these keys must exist before those members are used.
			// CopyFrom and LoadValues seed the same five keys again.
			SetKeyValue("Drives", new List<ConnectionProfile>());
			SetKeyValue("Tunnels", new List<TunnelProfile>());
			SetKeyValue("TrustedSSHHostKeys", new Dictionary<string, string>());
			SetKeyValue("TrustedCertificates", new Dictionary<string, string>());
			SetKeyValue("ContentTypes", new Dictionary<string, string>());
		}
		//-------------------------------------------------------------
		/// <summary>
		/// Sets the path to the settings file.
		/// </summary>
		public void SetIniPath(string iniPath) {
			m_IniPath = iniPath;
		}
		//-------------------------------------------------------------
		public string DecryptValue(string field, string val)
		{
			// The result depends on the RunAsService value in force at the moment of the call.
			// ReEncryptPasswords depends on this: it changes RunAsService between its EncryptValue
			// and DecryptValue calls so that each secret is converted from the old mode to the new
			// one.
			return ConfigStore.ProtectString(field, val, RunAsService);
		}
		//-------------------------------------------------------------
		public string EncryptValue(string field, string val)
		{
			// ReEncryptPasswords calls this while RunAsService still holds its previous value, and
			// then calls DecryptValue after switching it.
			return ConfigStore.UnprotectString(field, val, RunAsService);
		}
		//-------------------------------------------------------------
		public ConnectionProfile FindDrive(string p_drivenName)
		{
			// A linear search with an exact, case-sensitive string.Equals that returns the first
			// match or null. A null p_drivenName throws, because Equals is called on it.
			// WriteSettings uses this lookup to decide which registry drive subkeys to delete, so
			// a subkey named "work" is deleted when the only profile is named "Work".
			// HasDriveNamed, by contrast, ignores case.
			for (int i = 0; i < Drives.Count; i++)
			{
				if (p_drivenName.Equals(Drives[i].Name)) {
					return Drives[i];
				}
			}
			return null;
		}
		//-------------------------------------------------------------
		/// <summary>
		/// Collection of mapped drives.
		/// </summary>
		public List<ConnectionProfile> Drives {
			get {
                // LoadSettings, CopyFrom and LoadValues all add profiles through this getter, so
                // they depend on it returning the list stored under the "Drives" key.
                return (List<ConnectionProfile>)GetValue("Drives");
            }
		}
		//-------------------------------------------------------------
		/// <summary>
		/// Collection of tunnels.
		/// </summary>
		public List<TunnelProfile> Tunnels {
			get {
                // LoadSettings, CopyFrom and LoadValues add tunnels through this getter, in the
                // same way as with Drives.
                return (List<TunnelProfile>)GetValue("Tunnels");
            }
		}
		//-------------------------------------------------------------
		/// <summary>
		/// Gets the trusted key fingerprint for the host:port
		/// </summary>
		/// <param name="p_HostPort">Host and port in form "somehost:22"</param>
		/// <returns>string with fingerprint</returns>
		public string GetTrustedSshHostKey(string p_HostPort)
		{
			// Keys are "host:port" strings compared with the dictionary's default case-sensitive
			// comparer, so "Srv:22" and "srv:22" are different entries.
			Dictionary<string, string> hosts = (Dictionary<string, string>)GetValue("TrustedSSHHostKeys");
			if (hosts.ContainsKey(p_HostPort)) {
				return hosts[p_HostPort];
			}
			// An unknown host:port gives an empty string, never null, so callers test the length
			// instead of testing for null.
			return "";
		}
		//-------------------------------------------------------------
		/// <summary>
		/// Sets the trusted key fingerprint for the host:port.
		/// </summary>
		public void SetTrustedSshHostKey(string p_HostPort, string p_Fingerprint)
		{
			// Changes only the in-memory table. LoadSettings uses it to fill the table from the
			// registry and from each drive's stored fingerprint.
			StoreTrustedSshHostKey(p_HostPort, p_Fingerprint, false);
		}
		//-------------------------------------------------------------
		/// <summary>
		/// Sets or removes the trusted key fingerprint for the host:port, optionally saving it.
		/// </summary>
		public void StoreTrustedSshHostKey(string p_HostPort, string p_Fingerprint, bool p_Save)
		{
			Dictionary<string, string> hosts = (Dictionary<string, string>)GetValue("TrustedSSHHostKeys");
			// A non-empty fingerprint adds or replaces the entry, while null or "" removes it.
			// That makes this one method both the trust call and the untrust call.
			if (p_Fingerprint != null && p_Fingerprint.Length > 0)
			{
				hosts[p_HostPort] = p_Fingerprint;

				if (p_Save)
				{
					// SetSettings is handed this instance before any write. The value then goes
					// straight to the registry when that is possible, and the return skips the
					// elevated path. Otherwise a process is started with "/SaveSSHHostKey" and the
					// host:port and fingerprint as its arguments.
					RegistryHelper.SetSettings(this);
					if (RegistryHelper.CanWriteRegistry()) {
						RegistryHelper.SetValue(RegistryHelper.GetBaseKey() + "\\TrustedSSHHostKeys", p_HostPort, p_Fingerprint);
						return;
					}
					RegistryHelper.RunElevated("/SaveSSHHostKey", new string[] { p_HostPort, p_Fingerprint });
				}
			}
			else
			{
				// Removing a host:port that is not present changes nothing. On this branch the
				// registry deletion runs only when p_Save is set, and it has no elevated fallback.
				hosts.Remove(p_HostPort);

				if (p_Save)
				{
					RegistryHelper.DeleteValue(RegistryHelper.GetBaseKey() + "\\TrustedSSHHostKeys\\", p_HostPort);
				}
			}
		}
		//-------------------------------------------------------------
		/// <summary>
		/// Adds a trusted certificate.
		/// </summary>
		public void SetTrustedCertificate(string p_FileName, byte[] p_Contents)
		{
			StoreTrustedCertificate(p_FileName, p_Contents, false);
		}
		//-------------------------------------------------------------
		/// <summary>
		/// Adds a trusted certificate, optionally saving it.
		/// </summary>
		public void StoreTrustedCertificate(string p_FileName, byte[] p_Contents, bool p_Save)
		{
			// The bytes are encoded to a string with ByteUtil.EncodeBytes, and that string is kept
			// in memory and written to the registry. LoadSettings turns it back into bytes with
			// ByteUtil.DecodeBytes before calling SetTrustedCertificate. A file name already
			// present is overwritten.
			string str = ByteUtil.EncodeBytes(p_Contents);
			TrustedCertificates[p_FileName] = str;
			if (p_Save)
			{
				RegistryHelper.SetSettings(this);
				if (RegistryHelper.CanWriteRegistry()) {
					RegistryHelper.SetValue(RegistryHelper.GetBaseKey() + "\\TrustedCertificates", p_FileName, str);
					return;
				}
				// Used only when the direct registry write is not possible. The elevated process
				// receives the file name and the already-encoded string.
				RegistryHelper.RunElevated("/SaveTrustedCertificate", new string[] { p_FileName, str });
			}
		}
		//-------------------------------------------------------------
		public void CopyTrustedCertificatesFrom(AppSettings p_From)
		{
			// This replaces rather than merges: entries missing from p_From are dropped. The
			// values are the encoded strings, copied as they are.
			Dictionary<string, string> certs = TrustedCertificates;
			certs.Clear();
			foreach (KeyValuePair<string, string> item in p_From.TrustedCertificates)
			{
				certs.Add(item.Key, item.Value);
			}
		}
		//-------------------------------------------------------------
		/// <summary>
		/// Checks if the given drive name exists (case insensitive).
		/// </summary>
		/// <param name="p_DriveName">drive name</param>
		/// <returns>true if if exists</returns>
		public bool HasDriveNamed(string p_DriveName, string p_DontCompareDriveName) {
			// Ignores case. Every drive whose name equals p_DontCompareDriveName, also ignoring
			// case, is skipped, which lets a rename check pass over the drive's current name. With
			// drives "Home" and "Work", HasDriveNamed("WORK", "Work") returns false, while
			// HasDriveNamed("WORK", null) returns true.
			for (int i = 0; i < Drives.Count; i++)
			{
				String s1 = Drives[i].Name;
				if (p_DontCompareDriveName != null) {
					if (s1.Equals(p_DontCompareDriveName, StringComparison.OrdinalIgnoreCase)) {
						continue;
					}
				}
				if (s1.Equals(p_DriveName, StringComparison.OrdinalIgnoreCase)) {
					return true;
				}
			}
			return false;
		}
		//-------------------------------------------------------------
		public bool ImportOldVersionSettings()
		{
			bool ret = false;
			// Each candidate key is this base plus one entry of AppConstants.SshPortCandidates. A
			// candidate counts only if it has a "Drives" subkey.
			string baseKey = "SOFTWARE\\nsoftware\\SFTPDrive\\";
			string message =
				"A previous version of SFTP Drive has been detected.\r\n\r\n" +
				"Would you like to import settings from this version now?";
			if (PromptForOldVersionImport) {
				// The loop stops after the first successful import because of the !ret test. If
				// the user declines the prompt, the break ends the loop, and the remaining
				// candidates are not offered.
				for (int i = 0; i < AppConstants.SshPortCandidates.Length && !ret; i++) {
					string key = baseKey + AppConstants.SshPortCandidates[i];
					if (RegistryHelper.KeyExists(key + "\\Drives")) {
						if (MessageBox.Show(message, RegistryHelper.AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
							break;
						}
						// Saves the current base key so the finally block can restore it.
						// LoadSettings then reads from the candidate key.
						string p = RegistryHelper.GetBaseKey();
						try {
							RegistryHelper.SetBaseKey(key);
							this.LoadSettings();
							// For SFTP, a drive with no cache directory gets one under
							// ConnectionProfile.GetDefaultCacheRoot() named after the drive. For a
							// drive "Work" that is Path.Combine(root, "Work").
							if (AppConstants.Transport == ProtocolType.SFTP) {
								foreach (ConnectionProfile f in Drives) {
									if (f.CacheDirectory.Length == 0) {
										f.CacheDirectory = Path.Combine(ConnectionProfile.GetDefaultCacheRoot(), f.Name);
									}
								}
							}
							ret = true;
						} finally {
							PromptForOldVersionImport = false;
							RegistryHelper.SetBaseKey(p);
							if (RegistryHelper.CanWriteRegistry()) {
								WriteSettings(true);
							} else {
								RegistryHelper.RunElevated("/SaveUISettings", new string[] { RegistryHelper.Serialize<AppSettings>(this), "true" });
							}
						}
					}
				}
			}
			// Clears the flag in memory when it is still set, either because no candidate key was
			// found or because the prompt was declined, so the question is not asked again.
			if (PromptForOldVersionImport) {
				PromptForOldVersionImport = false;
			}
			return ret;
		}
		//-------------------------------------------------------------
		public void OnSettingsChanged()
		{
		}
		//-------------------------------------------------------------
		/// <summary>
		/// Checks for settings in the Registry that belong to a different user account.
		/// </summary>
		/// <returns>true if settings were imported</returns>
		public bool TryImportRegistrySettings() {
			// Checked before the root key is switched, so an existing "22\Drives" key under the
			// current root means there is nothing to import and false is returned.
			bool ret = false;
			string baseKey = "SOFTWARE\\nsoftware\\SFTPDrive\\";
			if (RegistryHelper.KeyExists(baseKey + "22\\Drives")) {
				return false;
			}
			string currKey = RegistryHelper.GetBaseKey();
			try {
				// Looks under the current user's hive and takes the last subkey name in the order
				// GetSubKeyNames returns them. Because of the finally block, an early return false
				// still restores the root and base keys.
				RegistryHelper.RootKey = Registry.CurrentUser;
				string[] keys = RegistryHelper.GetSubKeyNames(baseKey);
				if (keys == null || keys.Length == 0)
				{
					return false;
				}
				string key = baseKey + keys[keys.Length - 1];
				if (!RegistryHelper.KeyExists(key + "\\Drives"))
				{
					return false;
				}
				RegistryHelper.SetBaseKey(key);
				LoadSettings();
				// The source key is deleted only after LoadSettings has returned, so a failed load
				// leaves it in place.
				RegistryHelper.DeleteKey(key);
				ret = true;
			} finally {
				// The root is always set back to LocalMachine rather than to whatever it was
				// before. Settings are written only when the import succeeded, directly if
				// possible and otherwise through the elevated "/SaveUISettings" call.
				RegistryHelper.RootKey = Registry.LocalMachine;
				RegistryHelper.SetBaseKey(currKey);
				if (ret) {
					if (RegistryHelper.CanWriteRegistry()) {
						WriteSettings(true);
					} else {
						RegistryHelper.RunElevated("/SaveUISettings", new string[] { RegistryHelper.Serialize<AppSettings>(this), "true" });
					}
				}
			}
			// Reached only when the try block finished without returning early, which means the
			// import took place.
			return true;
		}
		//-------------------------------------------------------------
		public void LoadSettings() {
			// The drive list is emptied first, so each load rebuilds it from the registry subkeys.
			Drives.Clear();

			// Each GetValue call supplies the value used when the registry has none. Flags are
			// stored as integers, and Convert.ToBoolean maps 0 to false and any other value to
			// true. PromptForRegPermissions is assigned through its setter, which also writes the
			// value back to the registry.
			PromptForRegPermissions = Convert.ToBoolean(RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "PromptForRegPermissions", 1));
			// The default of -1 and any other negative number end up as -1 after the clamping at
			// the end of this method.
			ReconnectAttempts = (int)RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "ReconnectAttempts", -1);
			ReconnectInterval = (int)RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "ReconnectInterval", 5);
			KeepAliveInterval = (int)RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "KeepAliveInterval", 15);
			Timeout = (int)RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "Timeout", 60);
			LogToFile = Convert.ToBoolean(RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "LogToFile", 0));
			LogFile = (string)RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "LogFile", "");
			LogMode = (int)RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "LogMode", LogInfo);
			LogPort = (int)RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "LogPort", AppConstants.DefaultPort);
			LogPackets = Convert.ToBoolean(RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "LogPackets", 0));
			MaxLogLines = (int)RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "MaxLogLines", 1000);
			MaskSensitive = Convert.ToBoolean(RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "MaskSensitive", 1));
			RotateLogDays = (int)RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "RotateLogDays", 0);
			RotateLogSize = (int)RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "RotateLogSize", 0);
			DeleteLogDays = (int)RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "DeleteLogDays", 0);
			RunAsService = Convert.ToBoolean(RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "RunAsService", 0));
			UseCompression = Convert.ToBoolean(RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "UseCompression", 0));
			ProxyUsername = (string)RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "ProxyUsername", "");
			ProxyHost = (string)RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "ProxyHost", "");
			ProxyPassword = (string)RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "ProxyPassword", "");
			ProxyPort = (int)RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "ProxyPort", 0);
			ProxyType = (int)RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "ProxyType", 0);
			PasswordEncryptionMethod = (string)RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "PasswordEncryptionMethod", "Auto");
			LocalHost = (string)RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "LocalHost", "");
			SysLogAddress = (string)RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "SysLogAddress", "");
			// Stored in the registry as "Lang". The Language property also uses the store key
			// "Lang".
			Language = (string)RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "Lang", "en_US");
			MountTimeout = (int)RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "MountTimeout", 20);
			DriveDisplayFormat = (int)RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "DriveDisplayFormat", 0);
			// GetFirstValue tries "UseMetadataCache" and then "UseCache", falling back to 1. The
			// UseMetadataCache getter reads both names in the same way.
			UseMetadataCache = Convert.ToBoolean(RegistryHelper.GetFirstValue(RegistryHelper.GetBaseKey(), new string[] { "UseMetadataCache", "UseCache" }, 1));
			ShowDotFiles = Convert.ToBoolean(RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "ShowDotFiles", 1));
			HideDotFiles = Convert.ToBoolean(RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "HideDotFiles", 0));
			ForceFileClose = Convert.ToBoolean(RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "ForceFileClose", 1));
			PromptForOldVersionImport = Convert.ToBoolean(RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "PromptForOldVersionImport", 0));
			IgnoredDirs = (string)RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "IgnoredDirs", "");
			// The && short-circuits, so SystemUtilities.CanLoadNativeLibrary runs only when the
			// stored flag is on. The setting ends up true only when both are true.
			UseFipsCompliantApi = Convert.ToBoolean(RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "UseFIPSCompliantAPI", 0)) && SystemUtilities.CanLoadNativeLibrary();
			// What is read depends on the transport. SFTP takes an ignored-files list of six
			// names. S3 adds thumbs.db to that list and also loads providers and content types.
			// AES reads a session expiration and an allowed-files list. Each list goes through a
			// setter that rebuilds its lowercase lookup.
			if (AppConstants.Transport == ProtocolType.SFTP) {
				IgnoredFiles = (string)RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "IgnoredFiles", "autorun.inf,bootmgr,bootnxt,hiberfil.sys,pagefile.sys,desktop.ini");
			}
			if (AppConstants.Transport == ProtocolType.S3) {
				Providers = GetProviders();
				IgnoredFiles = (string)RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "IgnoredFiles", "autorun.inf,bootmgr,bootnxt,hiberfil.sys,pagefile.sys,desktop.ini,thumbs.db");
				LoadContentTypes();
			}
			if (AppConstants.Transport == ProtocolType.AES) {
				SessionExpirationTime = (int)RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "SessionExpirationTime", 0);
				OtherAllowedFiles = (string)RegistryHelper.GetValue(RegistryHelper.GetBaseKey(), "OtherAllowedFiles", "autorun.inf,bootmgr,bootnxt,hiberfil.sys,pagefile.sys,desktop.ini,thumbs.db");
			}
			string p = RegistryHelper.GetBaseKey() + "\\Drives";
			string[] drives = RegistryHelper.GetSubKeyNames(p);
			// The null check covers a missing "Drives" subkey, in which case no profiles are
			// added.
			for (int i = 0; drives != null && i < drives.Length; i++) {
				string driveKey = p + "\\" + drives[i];
				// Each drive's stored Protocol picks its branch below, with SFTP as the default.
				// Under the AES transport every drive is forced to AES whatever it has stored,
				// which suits WriteDrive, since its AES branch writes no Protocol value.
				ProtocolType l = (ProtocolType)RegistryHelper.GetValue(driveKey, "Protocol", ProtocolType.SFTP);
				if (AppConstants.Transport == ProtocolType.AES) {
					l = ProtocolType.AES;
				}
				ConnectionProfile f2 = new ConnectionProfile(l);
				f2.Name = (string)RegistryHelper.GetValue(driveKey, "DriveName", "");
				f2.MountPoint = (string)RegistryHelper.GetValue(driveKey, "DriveLetter", "");
				f2.DriveType = (int)RegistryHelper.GetValue(driveKey, "DriveType", DriveType_Network);
				f2.AuthType = (int)RegistryHelper.GetValue(driveKey, "AuthType", AuthType_Password);
				f2.Username = (string)RegistryHelper.GetValue(driveKey, "Username", "");
				f2.Password = (string)RegistryHelper.GetValue(driveKey, "Password", "");
				f2.RemoteRootType = (int)RegistryHelper.GetValue(driveKey, "RemoteRootType", ROOT_TYPE_SERVER_ROOT);
				f2.RemoteRoot = (string)RegistryHelper.GetValue(driveKey, "RemoteRoot", "");
				f2.CertStoreType = (int)RegistryHelper.GetValue(driveKey, "CertStoreType", 99);
				f2.CertStore = (string)RegistryHelper.GetValue(driveKey, "CertStore", "");
				f2.CertStorePassword = (string)RegistryHelper.GetValue(driveKey, "CertStorePassword", "");
				f2.CertSubject = (string)RegistryHelper.GetValue(driveKey, "CertSubject", "*");
				f2.OpenSpecifiedFolder = (string)RegistryHelper.GetValue(driveKey, "OpenSpecifiedFolder", "");
				f2.ReadOnly = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "ReadOnly", 0));
				f2.Enabled = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "Enabled", 0));
				f2.Index = (int)RegistryHelper.GetValue(driveKey, "Index", 0);
				f2.UseIPv6 = (int)RegistryHelper.GetValue(driveKey, "UseIPv6", 0);
				f2.QueryAvailableSpace = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "QueryAvailableSpace", 1));
				f2.CaseSensitiveNames = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "CaseSensitiveNames", 0));
				f2.CacheInfoValidityTime = (int)RegistryHelper.GetValue(driveKey, "CacheInfoValidityTime", 30);
				f2.Charset = (string)RegistryHelper.GetValue(driveKey, "Charset", "");
				f2.ProxyUsername = (string)RegistryHelper.GetValue(driveKey, "ProxyUsername", "");
				f2.ProxyHost = (string)RegistryHelper.GetValue(driveKey, "ProxyHost", "");
				f2.ProxyPassword = (string)RegistryHelper.GetValue(driveKey, "ProxyPassword", "");
				f2.ProxyPort = (int)RegistryHelper.GetValue(driveKey, "ProxyPort", 0);
				f2.ProxyType = (int)RegistryHelper.GetValue(driveKey, "ProxyType", 0);
				f2.PromptForProxyPassword = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "PromptForProxyPassword", 0));
				f2.AutoFixCase = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "AutoFixCase", 0));
				if (f2.Protocol == ProtocolType.SFTP) {
					f2.Host = (string)RegistryHelper.GetValue(driveKey, "Host", "");
					f2.Port = (int)RegistryHelper.GetValue(driveKey, "Port", 0);
					f2.SecurityKeyAccount = (string)RegistryHelper.GetValue(driveKey, "SecurityKeyAccount", "");
					f2.SecurityKeyPkcs11LibPath = (string)RegistryHelper.GetValue(driveKey, "SecurityKeyPKCS11LibPath", "");
					f2.SecurityKeyName = (string)RegistryHelper.GetValue(driveKey, "SecurityKeyName", "");
					f2.SecurityKeyPin = (string)RegistryHelper.GetValue(driveKey, "SecurityKeyPIN", "");
					// A fingerprint kept on the drive itself is held here until Host and Port are
					// known. It is then moved into the trusted host table under "host:port", so
					// Host "srv" with Port 22 gives "srv:22". WriteDrive deletes this per-drive
					// value for SFTP drives.
					string f3 = (string)RegistryHelper.GetValue(driveKey, "ServerKeyFingerprint", "");
					f2.SignedSshCert = (string)RegistryHelper.GetValue(driveKey, "SignedSSHCert", "");
					f2.SecurityKeySavePin = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "SecurityKeySavePIN", 0));
					f2.ConfirmPermissions = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "ConfirmPermissions", 0));
					f2.ForceRename = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "ForceRename", 0));
					f2.UseSingleChannel = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "UseSingleChannel", 0));
					f2.Shared = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "Shared", 1));
					f2.OpenRemoteFolder = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "OpenRemoteFolder", 1));
					f2.ServerProfile = (string)RegistryHelper.GetValue(driveKey, "ServerProfile", "");
					f2.SshEncryptionAlgorithms = (string)RegistryHelper.GetValue(driveKey, "SSHEncryptionAlgorithms", "");
					f2.SshMacAlgorithms = (string)RegistryHelper.GetValue(driveKey, "SSHMacAlgorithms", "");
					f2.SshKeyExchangeAlgorithms = (string)RegistryHelper.GetValue(driveKey, "SSHKeyExchangeAlgorithms", "");
					f2.SshKeepAliveInterval = (int)RegistryHelper.GetValue(driveKey, "SSHKeepAliveInterval", -1);
					f2.SshKeepAliveCountMax = (int)RegistryHelper.GetValue(driveKey, "SSHKeepAliveCountMax", -1);
					f2.SshPubKeyAuthSigAlgorithms = (string)RegistryHelper.GetValue(driveKey, "SSHPubKeyAuthSigAlgorithms", "");
					f2.KeyRenegotiationThreshold = (long)RegistryHelper.GetValue(driveKey, "KeyRenegotiationThreshold", -1L);
					f2.DefaultFilePermissions = (string)RegistryHelper.GetValue(driveKey, "DefaultFilePermissions", "");
					f2.DefaultFolderPermissions = (string)RegistryHelper.GetValue(driveKey, "DefaultFolderPermissions", "");
					f2.SftpServerExec = (string)RegistryHelper.GetValue(driveKey, "SftpServerExec", "");
					f2.UseFipsCompliantApi = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "UseFIPSCompliantAPI", 0));
					f2.CacheEnable = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "CacheEnable", 0));
					f2.CacheDirectory = (string)RegistryHelper.GetValue(driveKey, "CacheDirectory", "");
					f2.CacheConcurrentUploadFilesMax = (int)RegistryHelper.GetValue(driveKey, "CacheConcurrentUploadFilesMax", 4);
					f2.CacheConcurrentDownloadFilesMax = (int)RegistryHelper.GetValue(driveKey, "CacheConcurrentDownloadFilesMax", 4);
					f2.CacheEnabledForRead = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "CacheEnabledForRead", 1));
					// These defaults match the values WriteDrive compares against when saving
					// temporary values. WriteDrive writes a cache setting only when it differs
					// from the default, so changing a default here without changing it there would
					// make saved values reload incorrectly. 0x100000 is 1,048,576.
					f2.CacheFileUploadDelay = (int)RegistryHelper.GetValue(driveKey, "CacheFileUploadDelay", 5);
					f2.CacheMaxUploadRetries = (int)RegistryHelper.GetValue(driveKey, "CacheMaxUploadRetries", 3);
					f2.CacheFileUploadDelayThreshold = (int)RegistryHelper.GetValue(driveKey, "CacheFileUploadDelayThreshold", 0x100000);
					f2.CacheConcurrentUploadThreadsPerFile = (int)RegistryHelper.GetValue(driveKey, "CacheConcurrentUploadThreadsPerFile", 4);
					f2.CacheConcurrentDownloadThreadsPerFile = (int)RegistryHelper.GetValue(driveKey, "CacheConcurrentDownloadThreadsPerFile", 4);
					f2.CacheFileDeleteDelay = (int)RegistryHelper.GetValue(driveKey, "CacheFileDeleteDelay", 5);
					f2.CachePreDownloadSmallFileCount = (int)RegistryHelper.GetValue(driveKey, "CachePreDownloadSmallFileCount", 4);
					f2.CachePreDownloadSmallFileSizeLimit = (int)RegistryHelper.GetValue(driveKey, "CachePreDownloadSmallFileSizeLimit", 0x100000);
					f2.CacheOnlyFiles = (string)RegistryHelper.GetValue(driveKey, "CacheOnlyFiles", "");
					// Stored as an integer with 1 as the default. WriteDrive writes it on every
					// save that includes temporary values.
					f2.UseStrictKeyExchange = (int)RegistryHelper.GetValue(driveKey, "UseStrictKeyExchange", 1);
					// Runs only when the drive had a stored fingerprint. Trusted keys read later
					// from the TrustedSSHHostKeys key replace this entry when they name the same
					// host:port.
					if (!ByteUtil.IsNullOrEmpty(f3)) {
						SetTrustedSshHostKey(f2.Host + ":" + f2.Port, f3);
					}
				}
				else if (f2.Protocol == ProtocolType.CALLBACK) {
					f2.Shared = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "Shared", 1));
					f2.OpenRemoteFolder = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "OpenRemoteFolder", 1));
					f2.HdfsUrl = (string)RegistryHelper.GetValue(driveKey, "URL", "");
					f2.HdfsAuthorization = (string)RegistryHelper.GetValue(driveKey, "Authorization", "");
				}
				else if (f2.Protocol == ProtocolType.S3) {
					f2.Shared = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "Shared", 1));
					f2.OpenRemoteFolder = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "OpenRemoteFolder", 1));
					f2.Url = (string)RegistryHelper.GetValue(driveKey, "URL", "");
					f2.AccessKey = (string)RegistryHelper.GetValue(driveKey, "AccessKey", "");
					f2.SecretKey = (string)RegistryHelper.GetValue(driveKey, "SecretKey", "");
					f2.Region = (string)RegistryHelper.GetValue(driveKey, "Region", "");
					f2.ProviderName = (string)RegistryHelper.GetValue(driveKey, "Provider", "Amazon S3");
					f2.StorageNamespace = (string)RegistryHelper.GetValue(driveKey, "Namespace", "");
					f2.AccountId = (string)RegistryHelper.GetValue(driveKey, "AccountID", "");
					f2.SignatureVersion = (string)RegistryHelper.GetValue(driveKey, "SignatureVersion", "");
					f2.UseSsl = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "UseSSL", 1));
					f2.UseVirtualHosting = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "UseVirtualHosting", 1));
					f2.ObjectLockEnabled = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "ObjectLockEnabled", 0));
					f2.UseAwsProfile = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "UseAWSProfile", 0));
					f2.AwsProfile = (string)RegistryHelper.GetValue(driveKey, "AWSProfile", "");
					f2.AwsProfileDir = (string)RegistryHelper.GetValue(driveKey, "AWSProfileDir", "");
					f2.UseEc2RoleCredentials = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "UseEC2RoleCredentials", 0));
					f2.UseEcsInternalEndpoint = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "UseECSInternalEndpoint", 0));
					f2.UseAnonymousAuthentication = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "UseAnonymousAuthentication", 0));
					f2.ImdsVersion = (int)RegistryHelper.GetValue(driveKey, "IMDSVersion", 2);
					// The default of 21600 matches the value WriteDrive compares against, so it is
					// written only when it differs.
					f2.ImdsSessionDuration = (int)RegistryHelper.GetValue(driveKey, "IMDSSessionDuration", 21600);
					f2.UseServerSideEncryption = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "UseServerSideEncryption", 0));
					f2.EnableWriteConflictDetection = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "EnableWriteConflictDetection", 1));
					f2.EnableReadConflictDetection = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "EnableReadConflictDetection", 1));
					f2.CacheFolder = (string)RegistryHelper.GetValue(driveKey, "CacheDirectory", "");
					f2.S3CacheFileUploadDelay = (int)RegistryHelper.GetValue(driveKey, "CacheFileUploadDelay", 5);
					f2.S3CacheMaxUploadRetries = (int)RegistryHelper.GetValue(driveKey, "CacheMaxUploadRetries", 3);
					f2.S3CacheEnabledForRead = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "CacheEnabledForRead", 0));
					f2.S3CacheFileUploadDelayThreshold = (int)RegistryHelper.GetValue(driveKey, "CacheFileUploadDelayThreshold", 0x100000);
					f2.S3CacheConcurrentUploadFilesMax = (int)RegistryHelper.GetValue(driveKey, "CacheConcurrentUploadFilesMax", 8);
					f2.S3CacheConcurrentDownloadFilesMax = (int)RegistryHelper.GetValue(driveKey, "CacheConcurrentDownloadFilesMax", 8);
					f2.S3CacheConcurrentUploadThreadsPerFile = (int)RegistryHelper.GetValue(driveKey, "CacheConcurrentUploadThreadsPerFile", 8);
					f2.S3CacheConcurrentDownloadThreadsPerFile = (int)RegistryHelper.GetValue(driveKey, "CacheConcurrentDownloadThreadsPerFile", 8);
					f2.S3CacheFileDeleteDelay = (int)RegistryHelper.GetValue(driveKey, "CacheFileDeleteDelay", 5);
					f2.S3CachePreDownloadSmallFileCount = (int)RegistryHelper.GetValue(driveKey, "CachePreDownloadSmallFileCount", 4);
					f2.S3CachePreDownloadSmallFileSizeLimit = (int)RegistryHelper.GetValue(driveKey, "CachePreDownloadSmallFileSizeLimit", 0x100000);
					f2.S3CacheLargeFileSizeMinimum = (int)RegistryHelper.GetValue(driveKey, "CacheLargeFileSizeMinimum", 5);
					f2.S3CacheOnlyFiles = (string)RegistryHelper.GetValue(driveKey, "CacheOnlyFiles", "");
					// WriteDrive writes FragmentSize only when it is above this default of
					// 5242880, which is 5 × 1,048,576. After a save and a reload, any value at or
					// below that comes back as 5242880.
					f2.FragmentSize = (int)RegistryHelper.GetValue(driveKey, "FragmentSize", 5242880);
					f2.UseTransferAcceleration = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "UseTransferAcceleration", 0));
					f2.AdfsStsEndpoint = (string)RegistryHelper.GetValue(driveKey, "ADFSSTSEndpoint", "");
					f2.AdfsRelyingParty = (string)RegistryHelper.GetValue(driveKey, "ADFSRelyingParty", "");
					f2.AdfsAuthScheme = (int)RegistryHelper.GetValue(driveKey, "ADFSAuthScheme", 5);
					f2.AdfsUser = (string)RegistryHelper.GetValue(driveKey, "ADFSUser", "");
					f2.AdfsPassword = (string)RegistryHelper.GetValue(driveKey, "ADFSPassword", "");
					f2.AssumeRoleArn = (string)RegistryHelper.GetValue(driveKey, "AssumeRoleARN", "");
					f2.AssumeRolePrincipalArn = (string)RegistryHelper.GetValue(driveKey, "AssumeRolePrincipalARN", "");
					f2.AssumeRoleDuration = (int)RegistryHelper.GetValue(driveKey, "AssumeRoleDuration", 0);
					f2.UseLegacyListObjectsApi = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "UseLegacyListObjectsAPI", 0));
				}
				else if (f2.Protocol == ProtocolType.AES) {
					f2.OpenRemoteFolder = Convert.ToBoolean(RegistryHelper.GetValue(driveKey, "OpenRemoteFolder", 0));
					f2.AesLocation = (string)RegistryHelper.GetValue(driveKey, "Location", "");
					f2.AesObscureFilename = (int)RegistryHelper.GetValue(driveKey, "ObscureFilename", AES_OFN_NONE);
					f2.AesPasswordVerifier = (string)RegistryHelper.GetValue(driveKey, "PasswordVerifier", "");
					f2.AesSalt = (string)RegistryHelper.GetValue(driveKey, "Salt", "");
					f2.AesMasterKey = (string)RegistryHelper.GetValue(driveKey, "MasterKey", "");
				}

				Drives.Add(f2);
			}
			// Ordered by Index and then by Name through CompareDrives, so the list order does not
			// depend on the order of the registry subkeys.
			Drives.Sort(CompareDrives);
			// Value names under TrustedSSHHostKeys are "host:port" strings. They are applied after
			// the drives, so they replace fingerprints taken from the drive keys for the same
			// host:port.
			p = RegistryHelper.GetBaseKey() + "\\TrustedSSHHostKeys";
			drives = RegistryHelper.GetValueNames(p);
			for (int i = 0; drives != null && i < drives.Length; i++) {
				SetTrustedSshHostKey(drives[i], (string)RegistryHelper.GetValue(p, drives[i], ""));
			}
			p = RegistryHelper.GetBaseKey() + "\\TrustedCertificates";
			drives = RegistryHelper.GetValueNames(p);
			for (int i = 0; drives != null && i < drives.Length; i++) {
				// Certificates are stored encoded, and they are decoded back to bytes here because
				// SetTrustedCertificate encodes them again.
				SetTrustedCertificate(drives[i], ByteUtil.DecodeBytes((string)RegistryHelper.GetValue(p, drives[i], "")));
			}
			p = RegistryHelper.GetBaseKey() + "\\SSHTunnels";
			drives = RegistryHelper.GetSubKeyNames(p);
			for (int i = 0; drives != null && i < drives.Length; i++) {
				string d2 = p + "\\" + drives[i];
				// Each SSHTunnels subkey becomes one TunnelProfile, appended to Tunnels.
				TunnelProfile p2 = new TunnelProfile();
				p2.Name = (string)RegistryHelper.GetValue(d2, "TunnelName", "");
				p2.SshUser = (string)RegistryHelper.GetValue(d2, "SSHUser", "");
				p2.SshPassword = (string)RegistryHelper.GetValue(d2, "SSHPassword", "");
				p2.StoreType = (int)RegistryHelper.GetValue(d2, "StoreType", 0);
				p2.Store = (string)RegistryHelper.GetValue(d2, "Store", "");
				p2.StorePassword = (string)RegistryHelper.GetValue(d2, "StorePassword", "");
				p2.Subject = (string)RegistryHelper.GetValue(d2, "Subject", "");
				p2.SshHost = (string)RegistryHelper.GetValue(d2, "SSHHost", "");
				p2.SshPort = (int)RegistryHelper.GetValue(d2, "SSHPort", 0);
				p2.ListenHost = (string)RegistryHelper.GetValue(d2, "ListenHost", "");
				p2.ListenPort = (int)RegistryHelper.GetValue(d2, "ListenPort", 0);
				p2.ForwardHost = (string)RegistryHelper.GetValue(d2, "ForwardHost", "");
				p2.ForwardPort = (int)RegistryHelper.GetValue(d2, "ForwardPort", 0);
				p2.FirewallType = (int)RegistryHelper.GetValue(d2, "FirewallType", 0);
				p2.FirewallHost = (string)RegistryHelper.GetValue(d2, "FirewallHost", "");
				p2.FirewallPort = (int)RegistryHelper.GetValue(d2, "FirewallPort", 0);
				p2.FirewallUser = (string)RegistryHelper.GetValue(d2, "FirewallUser", "");
				p2.FirewallPassword = (string)RegistryHelper.GetValue(d2, "FirewallPassword", "");
				Tunnels.Add(p2);
			}
			// Clamps after all values are read. ReconnectAttempts 150000 becomes 99999, and -7
			// becomes -1. Timeout 5000 becomes 3600, and -3 becomes 0.
			if (ReconnectAttempts > MAX_RECONNECTATTEMPTS) {
				ReconnectAttempts = MAX_RECONNECTATTEMPTS;
			}
			if (ReconnectAttempts < 0) {
				ReconnectAttempts = -1;
			}
			if (Timeout > MAX_TIMEOUT) {
				Timeout = MAX_TIMEOUT;
			}
			if (Timeout < 0) {
				Timeout = 0;
			}
		}
		//-------------------------------------------------------------
		public void SaveSettings()
		{
			// Writes without tool settings. Only WriteSettings(true), as called by the import
			// methods, writes the tool block and the tunnels.
			WriteSettings(false);
		}
		//-------------------------------------------------------------
		public void WriteSettings(bool p_InclToolSettings) {
			// Prunes registry drive subkeys that have no profile of the same name, using
			// FindDrive's case-sensitive match. With subkeys "Old" and "Work" and only "Work" in
			// Drives, "Old" is deleted. Any exception here is swallowed so the rest of the save
			// still runs.
			try {
				string[] keys = RegistryHelper.GetSubKeyNames(RegistryHelper.GetBaseKey() + "\\Drives");
				for (int i = 0; keys != null && i < keys.Length; i++) {
					if (FindDrive(keys[i]) == null) {
						RegistryHelper.DeleteKey(RegistryHelper.GetBaseKey() + "\\Drives\\" + keys[i]);
					}
				}
			} catch (Exception) {
			}
			// AES skips the reconnect, timeout, proxy and FIPS values. S3 and AES both skip
			// keep-alive and compression.
			bool isS3 = AppConstants.Transport == ProtocolType.S3;
			bool isAES = AppConstants.Transport == ProtocolType.AES;
			RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "PromptForRegPermissions", Convert.ToInt32(PromptForRegPermissions));
			if (!isAES) {
				RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "ReconnectAttempts", ReconnectAttempts);
			}
			if (!isAES) {
				RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "ReconnectInterval", ReconnectInterval);
			}
			if (!isS3 && !isAES) {
				RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "KeepAliveInterval", KeepAliveInterval);
			}
			if (!isAES) {
				RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "Timeout", Timeout);
			}
			RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "LogToFile", Convert.ToInt32(LogToFile));
			RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "LogFile", LogFile);
			RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "LogMode", LogMode);
			RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "LogPort", LogPort);
			RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "Lang", Language);
			RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "RotateLogDays", RotateLogDays);
			RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "DeleteLogDays", DeleteLogDays);
			RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "RunAsService", Convert.ToInt32(RunAsService));
			if (!isS3 && !isAES) {
				RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "UseCompression", Convert.ToInt32(UseCompression));
			}
			if (!isAES) {
				RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "ProxyUsername", ProxyUsername);
			}
			if (!isAES) {
				RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "ProxyHost", ProxyHost);
			}
			if (!isAES) {
				RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "ProxyPassword", ProxyPassword);
			}
			if (!isAES) {
				RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "ProxyPort", ProxyPort);
			}
			if (!isAES) {
				RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "ProxyType", ProxyType);
			}
			RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "PromptForOldVersionImport", Convert.ToInt32(PromptForOldVersionImport));
			if (!isAES) {
				RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "UseFIPSCompliantAPI", Convert.ToInt32(UseFipsCompliantApi));
			}
			// For S3, providers and content types are saved at this point whether or not tool
			// settings are included.
			if (isS3) {
				UpdateProviders();
				SaveContentTypes();
			}
			if (isAES) {
				RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "SessionExpirationTime", SessionExpirationTime);
			}
			// Each drive is written with p_InclToolSettings as its p_SaveTempValues, so the
			// optional per-drive values follow the same switch as the tool block.
			for (int i = 0; i < Drives.Count; i++) {
				WriteDrive(Drives[i], p_InclToolSettings);
			}
			// Only adds or overwrites registry values. An entry already removed from the
			// dictionary is deleted in the registry only through StoreTrustedSshHostKey with
			// p_Save set.
			Dictionary<string, string> hosts = (Dictionary<string, string>)GetValue("TrustedSSHHostKeys");
			foreach (KeyValuePair<string, string> item in hosts)
			{
				RegistryHelper.SetValue(RegistryHelper.GetBaseKey() + "\\TrustedSSHHostKeys", item.Key, item.Value);
			}
			foreach (KeyValuePair<string, string> item in TrustedCertificates)
			{
				RegistryHelper.SetValue(RegistryHelper.GetBaseKey() + "\\TrustedCertificates", item.Key, item.Value);
			}
			// In this block most values are written only when they differ from the default
			// LoadSettings uses. For example, MaxLogLines 1000, MountTimeout 20 and
			// PasswordEncryptionMethod "Auto" are skipped, and a missing value reloads as that
			// default.
			if (p_InclToolSettings) {
				if (LogPackets) {
					RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "LogPackets", 1);
				}
				if (MaxLogLines != 1000) {
					RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "MaxLogLines", MaxLogLines);
				}
				// Masking is written either way, so turning it off and on again both stay.
				RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "MaskSensitive", Convert.ToInt32(MaskSensitive));
				if (RotateLogSize > 0) {
					RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "RotateLogSize", RotateLogSize);
				}
				if (PasswordEncryptionMethod != "Auto") {
					RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "PasswordEncryptionMethod", PasswordEncryptionMethod);
				}
				if (LocalHost.Length > 0) {
					RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "LocalHost", LocalHost);
				}
				if (SysLogAddress.Length > 0) {
					RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "SysLogAddress", SysLogAddress);
				}
				if (MountTimeout != 20) {
					RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "MountTimeout", MountTimeout);
				}
				if (DriveDisplayFormat != 0) {
					RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "DriveDisplayFormat", DriveDisplayFormat);
				}
				if (!UseMetadataCache) {
					RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "UseMetadataCache", Convert.ToInt32(0));
				}
				if (!ShowDotFiles) {
					RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "ShowDotFiles", Convert.ToInt32(0));
				}
				if (HideDotFiles) {
					RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "HideDotFiles", Convert.ToInt32(1));
				}
				if (!ForceFileClose) {
					RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "ForceFileClose", Convert.ToInt32(0));
				}
				RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "Lang", Language);
				RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "IgnoredFiles", IgnoredFiles);
				RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "IgnoredDirs", IgnoredDirs);
				if (isAES) {
					RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "OtherAllowedFiles", OtherAllowedFiles);
				}
				// Each tunnel's subkey is named after its Name, so two tunnels with the same name
				// share one subkey and the later one's values win.
				string p2 = "";
				foreach (TunnelProfile tun in Tunnels) {
					p2 = RegistryHelper.GetBaseKey() + "\\SSHTunnels\\" + tun.Name;
					RegistryHelper.SetValue(p2, "TunnelName", tun.Name);
					RegistryHelper.SetValue(p2, "SSHUser", tun.SshUser);
					RegistryHelper.SetValue(p2, "SSHPassword", tun.SshPassword);
					RegistryHelper.SetValue(p2, "StoreType", tun.StoreType);
					RegistryHelper.SetValue(p2, "Store", tun.Store);
					RegistryHelper.SetValue(p2, "StorePassword", tun.StorePassword);
					RegistryHelper.SetValue(p2, "Subject", tun.Subject);
					RegistryHelper.SetValue(p2, "SSHHost", tun.SshHost);
					RegistryHelper.SetValue(p2, "SSHPort", tun.SshPort);
					RegistryHelper.SetValue(p2, "ListenHost", tun.ListenHost);
					RegistryHelper.SetValue(p2, "ListenPort", tun.ListenPort);
					RegistryHelper.SetValue(p2, "ForwardHost", tun.ForwardHost);
					RegistryHelper.SetValue(p2, "ForwardPort", tun.ForwardPort);
					RegistryHelper.SetValue(p2, "FirewallType", tun.FirewallType);
					RegistryHelper.SetValue(p2, "FirewallHost", tun.FirewallHost);
					RegistryHelper.SetValue(p2, "FirewallPort", tun.FirewallPort);
					RegistryHelper.SetValue(p2, "FirewallUser", tun.FirewallUser);
					RegistryHelper.SetValue(p2, "FirewallPassword", tun.FirewallPassword);
				}
				// Deletes and rewrites the ContentTypes key, so a type removed from the dictionary
				// disappears from the registry.
				SaveContentTypes();
			}
		}
		//-------------------------------------------------------------
		public static void SaveDrive(ConnectionProfile p_DriveProfile)
		{
			// Writes only the always-saved fields. The optional per-drive values are skipped.
			WriteDrive(p_DriveProfile, false);
		}
		//-------------------------------------------------------------
		public static void WriteDrive(ConnectionProfile p_DriveProfile, bool p_SaveTempValues)
		{
			// The subkey is built from the current base key and the drive's Name. Renaming a drive
			// therefore writes a new subkey, and the old one is removed by the pruning at the
			// start of the next WriteSettings.
			string p2 = RegistryHelper.GetBaseKey() + "\\Drives\\" + p_DriveProfile.Name;
			RegistryHelper.SetValue(p2, "DriveName", p_DriveProfile.Name);
			RegistryHelper.SetValue(p2, "DriveLetter", p_DriveProfile.MountPoint);
			RegistryHelper.SetValue(p2, "DriveType", p_DriveProfile.DriveType);
			RegistryHelper.SetValue(p2, "RemoteRoot", p_DriveProfile.RemoteRoot);
			RegistryHelper.SetValue(p2, "OpenSpecifiedFolder", p_DriveProfile.OpenSpecifiedFolder);
			RegistryHelper.SetValue(p2, "OpenRemoteFolder", Convert.ToInt32(p_DriveProfile.OpenRemoteFolder));
			RegistryHelper.SetValue(p2, "ReadOnly", Convert.ToInt32(p_DriveProfile.ReadOnly));
			RegistryHelper.SetValue(p2, "Enabled", Convert.ToInt32(p_DriveProfile.Enabled));
			RegistryHelper.SetValue(p2, "Index", p_DriveProfile.Index);
			RegistryHelper.SetValue(p2, "CacheInfoValidityTime", Convert.ToInt32(p_DriveProfile.CacheInfoValidityTime));
			RegistryHelper.SetValue(p2, "CaseSensitiveNames", Convert.ToInt32(p_DriveProfile.CaseSensitiveNames));
			RegistryHelper.SetValue(p2, "UseIPv6", p_DriveProfile.UseIPv6);
			RegistryHelper.SetValue(p2, "ProxyUsername", p_DriveProfile.ProxyUsername);
			RegistryHelper.SetValue(p2, "ProxyHost", p_DriveProfile.ProxyHost);
			RegistryHelper.SetValue(p2, "ProxyPassword", p_DriveProfile.ProxyPassword);
			RegistryHelper.SetValue(p2, "ProxyPort", p_DriveProfile.ProxyPort);
			RegistryHelper.SetValue(p2, "ProxyType", p_DriveProfile.ProxyType);
			RegistryHelper.SetValue(p2, "PromptForProxyPassword", Convert.ToInt32(p_DriveProfile.PromptForProxyPassword));
			// QueryAvailableSpace is written only when it is false, and AutoFixCase only when it
			// is true. Each matches the LoadSettings default in the other case.
			if (p_SaveTempValues) {
				if (!p_DriveProfile.QueryAvailableSpace) {
					RegistryHelper.SetValue(p2, "QueryAvailableSpace", 0);
				}
				if (p_DriveProfile.AutoFixCase) {
					RegistryHelper.SetValue(p2, "AutoFixCase", 1);
				}
			}
			if (p_DriveProfile.Protocol == ProtocolType.SFTP) {
				// Protocol is written as its integer value and read back by LoadSettings to choose
				// the drive's branch.
				RegistryHelper.SetValue(p2, "Protocol", (int)p_DriveProfile.Protocol);
				RegistryHelper.SetValue(p2, "AuthType", p_DriveProfile.AuthType);
				RegistryHelper.SetValue(p2, "Username", p_DriveProfile.Username);
				RegistryHelper.SetValue(p2, "Password", p_DriveProfile.Password);
				RegistryHelper.SetValue(p2, "RemoteRootType", p_DriveProfile.RemoteRootType);
				RegistryHelper.SetValue(p2, "CertStoreType", p_DriveProfile.CertStoreType);
				RegistryHelper.SetValue(p2, "CertStore", p_DriveProfile.CertStore);
				RegistryHelper.SetValue(p2, "CertStorePassword", p_DriveProfile.CertStorePassword);
				RegistryHelper.SetValue(p2, "CertSubject", p_DriveProfile.CertSubject);
				RegistryHelper.SetValue(p2, "Shared", Convert.ToInt32(p_DriveProfile.Shared));
				RegistryHelper.SetValue(p2, "Host", p_DriveProfile.Host);
				RegistryHelper.SetValue(p2, "Port", p_DriveProfile.Port);
				RegistryHelper.SetValue(p2, "SecurityKeyAccount", p_DriveProfile.SecurityKeyAccount);
				RegistryHelper.SetValue(p2, "SecurityKeyPKCS11LibPath", p_DriveProfile.SecurityKeyPkcs11LibPath);
				RegistryHelper.SetValue(p2, "SecurityKeyName", p_DriveProfile.SecurityKeyName);
				// The PIN is stored only when SecurityKeySavePin is set. Otherwise an empty string
				// replaces any PIN stored earlier.
				RegistryHelper.SetValue(p2, "SecurityKeyPIN", p_DriveProfile.SecurityKeySavePin ? p_DriveProfile.SecurityKeyPin : "");
				RegistryHelper.SetValue(p2, "SecurityKeySavePIN", Convert.ToInt32(p_DriveProfile.SecurityKeySavePin));
				RegistryHelper.SetValue(p2, "ForceRename", Convert.ToInt32(p_DriveProfile.ForceRename));
				RegistryHelper.SetValue(p2, "CacheEnable", Convert.ToInt32(p_DriveProfile.CacheEnable));
				RegistryHelper.SetValue(p2, "CacheDirectory", p_DriveProfile.CacheDirectory);
				RegistryHelper.SetValue(p2, "CacheEnabledForRead", Convert.ToInt32(p_DriveProfile.CacheEnabledForRead));
				RegistryHelper.SetValue(p2, "CacheConcurrentUploadFilesMax", p_DriveProfile.CacheConcurrentUploadFilesMax);
				RegistryHelper.SetValue(p2, "CacheConcurrentDownloadFilesMax", p_DriveProfile.CacheConcurrentDownloadFilesMax);
				RegistryHelper.SetValue(p2, "DefaultFilePermissions", p_DriveProfile.DefaultFilePermissions);
				RegistryHelper.SetValue(p2, "DefaultFolderPermissions", p_DriveProfile.DefaultFolderPermissions);
				if (p_SaveTempValues) {
					if (p_DriveProfile.SignedSshCert.Length > 0) {
						RegistryHelper.SetValue(p2, "SignedSSHCert", p_DriveProfile.SignedSshCert);
					}
					if (p_DriveProfile.ConfirmPermissions) {
						RegistryHelper.SetValue(p2, "ConfirmPermissions", 1);
					}
					if (p_DriveProfile.UseSingleChannel) {
						RegistryHelper.SetValue(p2, "UseSingleChannel", 1);
					}
					if (p_DriveProfile.ServerProfile.Length > 0) {
						RegistryHelper.SetValue(p2, "ServerProfile", p_DriveProfile.ServerProfile);
					}
					if (p_DriveProfile.SshEncryptionAlgorithms.Length > 0) {
						RegistryHelper.SetValue(p2, "SSHEncryptionAlgorithms", p_DriveProfile.SshEncryptionAlgorithms);
					}
					if (p_DriveProfile.SshMacAlgorithms.Length > 0) {
						RegistryHelper.SetValue(p2, "SSHMacAlgorithms", p_DriveProfile.SshMacAlgorithms);
					}
					if (p_DriveProfile.SshKeyExchangeAlgorithms.Length > 0) {
						RegistryHelper.SetValue(p2, "SSHKeyExchangeAlgorithms", p_DriveProfile.SshKeyExchangeAlgorithms);
					}
					if (p_DriveProfile.SshKeepAliveInterval > 0) {
						RegistryHelper.SetValue(p2, "SSHKeepAliveInterval", p_DriveProfile.SshKeepAliveInterval);
					}
					if (p_DriveProfile.SshKeepAliveCountMax > 0) {
						RegistryHelper.SetValue(p2, "SSHKeepAliveCountMax", p_DriveProfile.SshKeepAliveCountMax);
					}
					if (p_DriveProfile.SshPubKeyAuthSigAlgorithms.Length > 0) {
						RegistryHelper.SetValue(p2, "SSHPubKeyAuthSigAlgorithms", p_DriveProfile.SshPubKeyAuthSigAlgorithms);
					}
					if (p_DriveProfile.KeyRenegotiationThreshold > 0) {
						RegistryHelper.SetValue(p2, "KeyRenegotiationThreshold", p_DriveProfile.KeyRenegotiationThreshold);
					}
					if (p_DriveProfile.SftpServerExec.Length > 0) {
						RegistryHelper.SetValue(p2, "SftpServerExec", p_DriveProfile.SftpServerExec);
					}
					if (p_DriveProfile.CacheFileUploadDelay != 5) {
						RegistryHelper.SetValue(p2, "CacheFileUploadDelay", p_DriveProfile.CacheFileUploadDelay);
					}
					if (p_DriveProfile.CacheMaxUploadRetries != 3) {
						RegistryHelper.SetValue(p2, "CacheMaxUploadRetries", p_DriveProfile.CacheMaxUploadRetries);
					}
					if (p_DriveProfile.CacheFileUploadDelayThreshold != 0x100000) {
						RegistryHelper.SetValue(p2, "CacheFileUploadDelayThreshold", p_DriveProfile.CacheFileUploadDelayThreshold);
					}
					if (p_DriveProfile.CacheConcurrentUploadThreadsPerFile != 4) {
						RegistryHelper.SetValue(p2, "CacheConcurrentUploadThreadsPerFile", p_DriveProfile.CacheConcurrentUploadThreadsPerFile);
					}
					if (p_DriveProfile.CacheConcurrentDownloadThreadsPerFile != 4) {
						RegistryHelper.SetValue(p2, "CacheConcurrentDownloadThreadsPerFile", p_DriveProfile.CacheConcurrentDownloadThreadsPerFile);
					}
					if (p_DriveProfile.CacheFileDeleteDelay != 5) {
						RegistryHelper.SetValue(p2, "CacheFileDeleteDelay", p_DriveProfile.CacheFileDeleteDelay);
					}
					if (p_DriveProfile.CachePreDownloadSmallFileCount != 4) {
						RegistryHelper.SetValue(p2, "CachePreDownloadSmallFileCount", p_DriveProfile.CachePreDownloadSmallFileCount);
					}
					if (p_DriveProfile.CachePreDownloadSmallFileSizeLimit != 0x100000) {
						RegistryHelper.SetValue(p2, "CachePreDownloadSmallFileSizeLimit", p_DriveProfile.CachePreDownloadSmallFileSizeLimit);
					}
					if (p_DriveProfile.CacheOnlyFiles.Length > 0) {
						RegistryHelper.SetValue(p2, "CacheOnlyFiles", p_DriveProfile.CacheOnlyFiles);
					}
					RegistryHelper.SetValue(p2, "UseStrictKeyExchange", p_DriveProfile.UseStrictKeyExchange);
				}
				// Removes the per-drive fingerprint that LoadSettings moves into the trusted host
				// table, so that move happens only once for each drive.
				RegistryHelper.DeleteValue(p2, "ServerKeyFingerprint");
			}
			else if (p_DriveProfile.Protocol == ProtocolType.CALLBACK) {
				// Writes the credential and certificate fields that LoadSettings reads for every
				// drive, together with the HDFS URL and authorization under "URL" and
				// "Authorization".
				RegistryHelper.SetValue(p2, "Protocol", (int)p_DriveProfile.Protocol);
				RegistryHelper.SetValue(p2, "AuthType", p_DriveProfile.AuthType);
				RegistryHelper.SetValue(p2, "Username", p_DriveProfile.Username);
				RegistryHelper.SetValue(p2, "Password", p_DriveProfile.Password);
				RegistryHelper.SetValue(p2, "RemoteRootType", p_DriveProfile.RemoteRootType);
				RegistryHelper.SetValue(p2, "CertStoreType", p_DriveProfile.CertStoreType);
				RegistryHelper.SetValue(p2, "CertStore", p_DriveProfile.CertStore);
				RegistryHelper.SetValue(p2, "CertStorePassword", p_DriveProfile.CertStorePassword);
				RegistryHelper.SetValue(p2, "CertSubject", p_DriveProfile.CertSubject);
				RegistryHelper.SetValue(p2, "Shared", Convert.ToInt32(p_DriveProfile.Shared));
				RegistryHelper.SetValue(p2, "URL", p_DriveProfile.HdfsUrl);
				RegistryHelper.SetValue(p2, "Authorization", p_DriveProfile.HdfsAuthorization);
			}
			else if (p_DriveProfile.Protocol == ProtocolType.S3) {
				// The S3 properties go back under the same registry names that LoadSettings reads,
				// such as "CacheDirectory" for CacheFolder.
				RegistryHelper.SetValue(p2, "Protocol", (int)p_DriveProfile.Protocol);
				RegistryHelper.SetValue(p2, "Shared", Convert.ToInt32(p_DriveProfile.Shared));
				RegistryHelper.SetValue(p2, "URL", p_DriveProfile.Url);
				RegistryHelper.SetValue(p2, "SignatureVersion", p_DriveProfile.SignatureVersion);
				RegistryHelper.SetValue(p2, "UseSSL", Convert.ToInt32(p_DriveProfile.UseSsl));
				RegistryHelper.SetValue(p2, "UseVirtualHosting", Convert.ToInt32(p_DriveProfile.UseVirtualHosting));
				RegistryHelper.SetValue(p2, "AccessKey", p_DriveProfile.AccessKey);
				RegistryHelper.SetValue(p2, "SecretKey", p_DriveProfile.SecretKey);
				RegistryHelper.SetValue(p2, "Region", p_DriveProfile.Region);
				RegistryHelper.SetValue(p2, "Provider", p_DriveProfile.ProviderName);
				RegistryHelper.SetValue(p2, "Namespace", p_DriveProfile.StorageNamespace);
				RegistryHelper.SetValue(p2, "AccountID", p_DriveProfile.AccountId);
				RegistryHelper.SetValue(p2, "ObjectLockEnabled", Convert.ToInt32(p_DriveProfile.ObjectLockEnabled));
				RegistryHelper.SetValue(p2, "UseEC2RoleCredentials", Convert.ToInt32(p_DriveProfile.UseEc2RoleCredentials));
				RegistryHelper.SetValue(p2, "UseECSInternalEndpoint", Convert.ToInt32(p_DriveProfile.UseEcsInternalEndpoint));
				RegistryHelper.SetValue(p2, "UseAnonymousAuthentication", Convert.ToInt32(p_DriveProfile.UseAnonymousAuthentication));
				RegistryHelper.SetValue(p2, "CacheDirectory", p_DriveProfile.CacheFolder);
				RegistryHelper.SetValue(p2, "CacheFileUploadDelay", p_DriveProfile.S3CacheFileUploadDelay);
				RegistryHelper.SetValue(p2, "CacheMaxUploadRetries", p_DriveProfile.S3CacheMaxUploadRetries);
				RegistryHelper.SetValue(p2, "CacheEnabledForRead", Convert.ToInt32(p_DriveProfile.S3CacheEnabledForRead));
				RegistryHelper.SetValue(p2, "CacheFileUploadDelayThreshold", p_DriveProfile.S3CacheFileUploadDelayThreshold);
				RegistryHelper.SetValue(p2, "CacheConcurrentUploadFilesMax", p_DriveProfile.S3CacheConcurrentUploadFilesMax);
				RegistryHelper.SetValue(p2, "CacheConcurrentDownloadFilesMax", p_DriveProfile.S3CacheConcurrentDownloadFilesMax);
				RegistryHelper.SetValue(p2, "CacheConcurrentUploadThreadsPerFile", p_DriveProfile.S3CacheConcurrentUploadThreadsPerFile);
				RegistryHelper.SetValue(p2, "CacheConcurrentDownloadThreadsPerFile", p_DriveProfile.S3CacheConcurrentDownloadThreadsPerFile);
				RegistryHelper.SetValue(p2, "CacheFileDeleteDelay", p_DriveProfile.S3CacheFileDeleteDelay);
				RegistryHelper.SetValue(p2, "CachePreDownloadSmallFileCount", p_DriveProfile.S3CachePreDownloadSmallFileCount);
				RegistryHelper.SetValue(p2, "CachePreDownloadSmallFileSizeLimit", p_DriveProfile.S3CachePreDownloadSmallFileSizeLimit);
				RegistryHelper.SetValue(p2, "CacheLargeFileSizeMinimum", p_DriveProfile.S3CacheLargeFileSizeMinimum);
				RegistryHelper.SetValue(p2, "UseTransferAcceleration", Convert.ToInt32(p_DriveProfile.UseTransferAcceleration));
				RegistryHelper.SetValue(p2, "UseAWSProfile", Convert.ToInt32(p_DriveProfile.UseAwsProfile));
				RegistryHelper.SetValue(p2, "AWSProfile", p_DriveProfile.AwsProfile);
				RegistryHelper.SetValue(p2, "AWSProfileDir", p_DriveProfile.AwsProfileDir);
				// The IMDS and ADFS values, the role values, the fragment size and the listing
				// option are written only when they differ from their load defaults. The two
				// conflict-detection flags are always written here.
				if (p_SaveTempValues) {
					if (p_DriveProfile.ImdsVersion != 2) {
						RegistryHelper.SetValue(p2, "IMDSVersion", p_DriveProfile.ImdsVersion);
					}
					if (p_DriveProfile.ImdsSessionDuration != 21600) {
						RegistryHelper.SetValue(p2, "IMDSSessionDuration", p_DriveProfile.ImdsSessionDuration);
					}
					if (p_DriveProfile.UseServerSideEncryption) {
						RegistryHelper.SetValue(p2, "UseServerSideEncryption", p_DriveProfile.UseServerSideEncryption);
					}
					RegistryHelper.SetValue(p2, "EnableWriteConflictDetection", Convert.ToInt32(p_DriveProfile.EnableWriteConflictDetection));
					RegistryHelper.SetValue(p2, "EnableReadConflictDetection", Convert.ToInt32(p_DriveProfile.EnableReadConflictDetection));
					if (p_DriveProfile.S3CacheOnlyFiles.Length > 0) {
						RegistryHelper.SetValue(p2, "CacheOnlyFiles", p_DriveProfile.S3CacheOnlyFiles);
					}
					if (p_DriveProfile.FragmentSize > 5242880) {
						RegistryHelper.SetValue(p2, "FragmentSize", p_DriveProfile.FragmentSize);
					}
					if (p_DriveProfile.UseLegacyListObjectsApi) {
						RegistryHelper.SetValue(p2, "UseLegacyListObjectsAPI", p_DriveProfile.UseLegacyListObjectsApi);
					}
					if (p_DriveProfile.AdfsStsEndpoint.Length > 0) {
						RegistryHelper.SetValue(p2, "ADFSSTSEndpoint", p_DriveProfile.AdfsStsEndpoint);
					}
					if (p_DriveProfile.AdfsRelyingParty.Length > 0) {
						RegistryHelper.SetValue(p2, "ADFSRelyingParty", p_DriveProfile.AdfsRelyingParty);
					}
					if (p_DriveProfile.AdfsAuthScheme != 5) {
						RegistryHelper.SetValue(p2, "ADFSAuthScheme", Convert.ToInt32(p_DriveProfile.AdfsAuthScheme));
					}
					if (p_DriveProfile.AdfsUser.Length > 0) {
						RegistryHelper.SetValue(p2, "ADFSUser", p_DriveProfile.AdfsUser);
					}
					if (p_DriveProfile.AdfsPassword.Length > 0) {
						RegistryHelper.SetValue(p2, "ADFSPassword", p_DriveProfile.AdfsPassword);
					}
					if (p_DriveProfile.AssumeRoleArn.Length > 0) {
						RegistryHelper.SetValue(p2, "AssumeRoleARN", p_DriveProfile.AssumeRoleArn);
					}
					if (p_DriveProfile.AssumeRolePrincipalArn.Length > 0) {
						RegistryHelper.SetValue(p2, "AssumeRolePrincipalARN", p_DriveProfile.AssumeRolePrincipalArn);
					}
					if (p_DriveProfile.AssumeRoleDuration > 0) {
						RegistryHelper.SetValue(p2, "AssumeRoleDuration", Convert.ToInt32(p_DriveProfile.AssumeRoleDuration));
						return;
					}
				}
			}
			else if (p_DriveProfile.Protocol == ProtocolType.AES) {
				// No Protocol value is written for AES drives. LoadSettings forces AES for every
				// drive under the AES transport.
				RegistryHelper.SetValue(p2, "Location", p_DriveProfile.AesLocation);
				RegistryHelper.SetValue(p2, "ObscureFilename", p_DriveProfile.AesObscureFilename);
				RegistryHelper.SetValue(p2, "PasswordVerifier", p_DriveProfile.AesPasswordVerifier);
				RegistryHelper.SetValue(p2, "Salt", p_DriveProfile.AesSalt);
				RegistryHelper.SetValue(p2, "MasterKey", p_DriveProfile.AesMasterKey);
			}
		}
		//-------------------------------------------------------------
		public bool IsSameSettings(AppSettings p_Profile)
		{
			// Compares every drive in both directions by count and by name. SettingsEqual(p, true)
			// checks only some drives.
			return SettingsEqual(p_Profile, false);
		}
		//-------------------------------------------------------------
		public bool SettingsEqual(AppSettings p_Profile, bool p_IncludeDriveSettings)
		{
			// Stops at the first difference. Strings are compared with ==, which is ordinal and
			// case-sensitive, so "en_US" and "en_us" differ.
			if (PromptForRegPermissions != p_Profile.PromptForRegPermissions) {
				return false;
			}
			if (ReconnectAttempts != p_Profile.ReconnectAttempts) {
				return false;
			}
			if (ReconnectInterval != p_Profile.ReconnectInterval) {
				return false;
			}
			if (KeepAliveInterval != p_Profile.KeepAliveInterval) {
				return false;
			}
			if (Timeout != p_Profile.Timeout) {
				return false;
			}
			if (LogToFile != p_Profile.LogToFile) {
				return false;
			}
			if (LogFile != p_Profile.LogFile) {
				return false;
			}
			if (LogMode != p_Profile.LogMode) {
				return false;
			}
			if (LogPort != p_Profile.LogPort) {
				return false;
			}
			if (LogPackets != p_Profile.LogPackets) {
				return false;
			}
			if (RotateLogDays != p_Profile.RotateLogDays) {
				return false;
			}
			if (RotateLogSize != p_Profile.RotateLogSize) {
				return false;
			}
			if (DeleteLogDays != p_Profile.DeleteLogDays) {
				return false;
			}
			if (MaxLogLines != p_Profile.MaxLogLines) {
				return false;
			}
			if (RunAsService != p_Profile.RunAsService) {
				return false;
			}
			if (UseCompression != p_Profile.UseCompression) {
				return false;
			}
			if (UseFipsCompliantApi != p_Profile.UseFipsCompliantApi) {
				return false;
			}
			if (ProxyUsername != p_Profile.ProxyUsername) {
				return false;
			}
			if (ProxyPassword != p_Profile.ProxyPassword) {
				return false;
			}
			if (ProxyHost != p_Profile.ProxyHost) {
				return false;
			}
			if (ProxyPort != p_Profile.ProxyPort) {
				return false;
			}
			if (ProxyType != p_Profile.ProxyType) {
				return false;
			}
			if (MaskSensitive != p_Profile.MaskSensitive) {
				return false;
			}
			if (PasswordEncryptionMethod != p_Profile.PasswordEncryptionMethod) {
				return false;
			}
			if (LocalHost != p_Profile.LocalHost) {
				return false;
			}
			if (SysLogAddress != p_Profile.SysLogAddress) {
				return false;
			}
			if (Language != p_Profile.Language) {
				return false;
			}
			if (MountTimeout != p_Profile.MountTimeout) {
				return false;
			}
			if (DriveDisplayFormat != p_Profile.DriveDisplayFormat) {
				return false;
			}
			if (UseMetadataCache != p_Profile.UseMetadataCache) {
				return false;
			}
			if (ShowDotFiles != p_Profile.ShowDotFiles) {
				return false;
			}
			if (HideDotFiles != p_Profile.HideDotFiles) {
				return false;
			}
			if (ForceFileClose != p_Profile.ForceFileClose) {
				return false;
			}
			if (IgnoredFiles != p_Profile.IgnoredFiles) {
				return false;
			}
			if (IgnoredDirs != p_Profile.IgnoredDirs) {
				return false;
			}
			if (Providers != p_Profile.Providers) {
				return false;
			}
			if (SessionExpirationTime != p_Profile.SessionExpirationTime) {
				return false;
			}
			if (OtherAllowedFiles != p_Profile.OtherAllowedFiles) {
				return false;
			}
			// The two dictionaries are equal only when their counts match and every key in this
			// instance maps to an equal value in p_Profile.
			if (TrustedSshHostKeys.Count != p_Profile.TrustedSshHostKeys.Count) {
				return false;
			}
			foreach (string h in TrustedSshHostKeys.Keys) {
				if (!p_Profile.TrustedSshHostKeys.ContainsKey(h)) {
					return false;
				}
				if (!p_Profile.TrustedSshHostKeys[h].Equals(TrustedSshHostKeys[h])) {
					return false;
				}
			}
			if (TrustedCertificates.Count != p_Profile.TrustedCertificates.Count) {
				return false;
			}
			foreach (string h2 in TrustedCertificates.Keys) {
				if (!p_Profile.TrustedCertificates.ContainsKey(h2)) {
					return false;
				}
				if (!p_Profile.TrustedCertificates[h2].Equals(TrustedCertificates[h2])) {
					return false;
				}
			}
			// With drive settings included, only drives in this instance whose Status equals 1 are
			// checked. Counts are not compared, so extra drives in p_Profile do not matter.
			if (p_IncludeDriveSettings) {
				for (int i = 0; i < Drives.Count; i++) {
					if (Drives[i].Status == 1) {
						ConnectionProfile drive = p_Profile.FindDrive(Drives[i].Name);
						if (drive == null || !drive.IsSameAs(Drives[i])) {
							return false;
						}
					}
				}
			}
			else {
				// Without drive settings, the counts must match and each drive must be found by
				// name and pass IsSameAs. With drives A and B here and A and C in p_Profile, B is
				// not found and the result is false.
				if (Drives.Count != p_Profile.Drives.Count) {
					return false;
				}
				for (int i = 0; i < Drives.Count; i++) {
					ConnectionProfile f2 = p_Profile.FindDrive(Drives[i].Name);
					if (f2 == null || !f2.IsSameAs(Drives[i])) {
						return false;
					}
				}
			}
			return true;
		}
		//-------------------------------------------------------------
		public void CopyFrom(AppSettings p_Source)
		{
			// After the base copy, fresh collections replace any shared ones, so later changes to
			// the copy's lists do not reach p_Source. Drives and tunnels are cloned one by one.
			base.CopyFrom(p_Source);

			SetKeyValue("Drives", new List<ConnectionProfile>());
			SetKeyValue("Tunnels", new List<TunnelProfile>());
			SetKeyValue("TrustedSSHHostKeys", new Dictionary<string, string>());
			SetKeyValue("TrustedCertificates", new Dictionary<string, string>());
			SetKeyValue("ContentTypes", new Dictionary<string, string>());

			for (int i = 0; i < p_Source.Drives.Count; i++) {
				Drives.Add((ConnectionProfile)p_Source.Drives[i].Clone());
			}
			for (int i = 0; i < p_Source.Tunnels.Count; i++) {
				Tunnels.Add((TunnelProfile)p_Source.Tunnels[i].Clone());
			}
			foreach (string s in p_Source.TrustedSshHostKeys.Keys) {
				TrustedSshHostKeys.Add(s, p_Source.TrustedSshHostKeys[s]);
			}
			foreach (string s in p_Source.TrustedCertificates.Keys) {
				TrustedCertificates.Add(s, p_Source.TrustedCertificates[s]);
			}
			foreach (string s in p_Source.ContentTypes.Keys) {
				ContentTypes.Add(s, p_Source.ContentTypes[s]);
			}
			// Reassigning the three lists runs their setters, which rebuild this instance's
			// IGNORED_FILES, IGNORED_DIRS and AES_OTHER_ALLOWED_FILES lookups. Those fields are
			// not in the store and are not copied by base.CopyFrom.
			IgnoredFiles = p_Source.IgnoredFiles;
			IgnoredDirs = p_Source.IgnoredDirs;
			OtherAllowedFiles = p_Source.OtherAllowedFiles;
		}
		//-------------------------------------------------------------
		public override object Clone()
		{
			// A new instance plus CopyFrom gives separate collections and rebuilt lookups.
			AppSettings p = new AppSettings();
			p.CopyFrom(this);
			return p;
		}
		//-------------------------------------------------------------
		public string ToJson()
		{
			// Exports without decryption, so drive secrets stay protected and a non-empty
			// ProxyPassword is masked.
			return ExportJson(false);
		}
		//-------------------------------------------------------------
		public string ExportJson(bool p_Decrypt)
		{
			// When p_Decrypt is set, each drive section first loses AutoAddNames and the fields
			// that FromJson added, Name and RemoteRootType. The secret fields are then unprotected
			// using the RunAsService value from the map.
			Dictionary<string, object> rr = BuildValueMap();
			if (p_Decrypt) {
				if (rr.ContainsKey("Drives"))
				{
					bool as2 = (bool)SystemUtilities.GetNestedValue(rr, "RunAsService", false);
					Dictionary<string, object> drives = (Dictionary<string, object>)rr["Drives"];
					foreach (KeyValuePair<string, object> e in drives)
					{
						Dictionary<string, object> vals = (Dictionary<string, object>)e.Value;
						// The loop runs over a copy of the key list because vals is changed while
						// it is walked.
						List<string> fields = new List<string>(vals.Keys);
						if (fields.Contains("AutoAddNames")) {
							string autoAddNames = (string)vals["AutoAddNames"];
							vals.Remove("AutoAddNames");
							string[] bits = ByteUtil.Split(autoAddNames, ",");
							if (ByteUtil.Contains(bits, "Name")) {
								vals.Remove("Name");
							}
							if (ByteUtil.Contains(bits, "RemoteRootType")) {
								vals.Remove("RemoteRootType");
							}
						}
						for (int i = 0; i < fields.Count; i++) {
							string field = fields[i];
							for (int j = 0; j < VALUES_TO_DECRYPT.Length; j++) {
								if (ByteUtil.EqualsIgnoreCase(field, VALUES_TO_DECRYPT[j])) {
									vals[field] = ConfigStore.UnprotectString(field, (string)vals[field], as2);
								}
							}
						}
					}
				}
			}
        	// The AppInfo section carries a version and the name "SFTPDrive". FromJson rejects
        	// text without that name.
        	Dictionary<string, object> ai = new Dictionary<string, object>();
			ai["Version"] = "24.0.8825";
			ai["Name"] = "SFTPDrive";
			rr["AppInfo"] = ai;

        	// A non-empty ProxyPassword is masked only when not decrypting. An empty one is left
        	// as it is, and with p_Decrypt set it is exported unchanged.
        	if (!p_Decrypt && rr.ContainsKey("ProxyPassword") && !(ByteUtil.IsNullOrEmpty((string)rr["ProxyPassword"])))
			{
				rr["ProxyPassword"] = "******";
			}
			return SystemUtilities.ToIniString(rr);
		}
		//-------------------------------------------------------------
		public static AppSettings FromJson(string p_JSON)
		{
			AppSettings p = new AppSettings();

			// Parsed with SystemUtilities.ParseIni. A missing AppInfo section or Name, or a
			// different name, throws an Exception with a message naming the problem.
			Dictionary<string, object> len = SystemUtilities.ParseIni(p_JSON);
			if (!len.ContainsKey("AppInfo")) {
				throw new Exception("Invalid settings file: Missing 'AppInfo' section.");
			}
			Dictionary<string, object> ai = (Dictionary<string, object>)len["AppInfo"];
			if (!ai.ContainsKey("Name")) {
				throw new Exception("Invalid settings file: Missing 'Name' property in the 'AppInfo section'.");
            }
			if ((string)ai["Name"] != "SFTPDrive") {
				throw new Exception("Invalid settings file: Expected the 'Name' value 'SFTPDrive' but was '" + (string)ai["Name"] + "'.");
			}
			// AppInfo has to be removed because LoadValues throws "Unknown: " for any nested
			// section it does not recognise.
			len.Remove("AppInfo");

			if (len.ContainsKey("Drives"))
			{
				// Secrets in each drive section are protected using the RunAsService value from
				// the same text, or false when it has none.
				bool as2 = (bool)SystemUtilities.GetNestedValue(len, "RunAsService", false);
				Dictionary<string, object> drives = (Dictionary<string, object>)len["Drives"];
				foreach (KeyValuePair<string, object> elem in drives)
				{
					Dictionary<string, object> vals = (Dictionary<string, object>)elem.Value;
					List<string> fields = new List<string>(vals.Keys);
					for (int i = 0; i < fields.Count; i++) {
						string s2 = fields[i];
						for (int j = 0; j < VALUES_TO_DECRYPT.Length; j++) {
							if (ByteUtil.EqualsIgnoreCase(s2, VALUES_TO_DECRYPT[j])) {
								vals[s2] = ConfigStore.ProtectString(s2, (string)vals[s2], as2);
							}
						}					
					}		
					// A drive section without Name takes its section key as the name. AutoAddNames
					// records this so that ExportJson(true) removes the name again.
					if (!vals.ContainsKey("Name")) {
						vals.Add("Name", elem.Key);
						if (vals.ContainsKey("AutoAddNames")) {
							vals["AutoAddNames"] = (string)vals["AutoAddNames"] + ",Name";
						} else {
							vals.Add("AutoAddNames", "Name");
						}
					}
					// RemoteRootType comes from RemoteRoot only when RemoteRoot is present. "~"
					// gives USERS_HOME, "~/data" gives SPECIFIED_FOLDER, and "/srv" gives
					// SERVER_ROOT. The added name is also appended to AutoAddNames.
					if (!vals.ContainsKey("RemoteRootType")) {
						if (vals.ContainsKey("RemoteRoot")) {
							string s4 = (string)vals["RemoteRoot"];
							if (s4.Equals("~")) {
								vals.Add("RemoteRootType", ROOT_TYPE_USERS_HOME);
							}
							else if (s4.StartsWith("~")) {
								vals.Add("RemoteRootType", ROOT_TYPE_SPECIFIED_FOLDER);
							}
							else {
								vals.Add("RemoteRootType", ROOT_TYPE_SERVER_ROOT);
							}
							if (vals.ContainsKey("AutoAddNames")) {
								vals["AutoAddNames"] = (string)vals["AutoAddNames"] + ",RemoteRootType";
							} else {
								vals.Add("AutoAddNames", "RemoteRootType");
							}
						}
					}
					// Every key a fresh ConnectionProfile holds but the section lacks is added
					// with that profile's value, so each imported drive ends up with a full set of
					// fields.
					ConnectionProfile th = new ConnectionProfile(AppConstants.Transport);
					Dictionary<string, object> s5 = th.Values;
					foreach (KeyValuePair<string, object> item in s5)
					{
						if (!vals.ContainsKey(item.Key))
						{
							vals.Add(item.Key, item.Value);
						}
					}
				}
			}
			// Text without LogMode loads with LogInfo (3).
			if (!len.ContainsKey("LogMode")) {
				len["LogMode"] = LogInfo;
			}
			p.LoadValues(len);
			return p;
		}
		//-------------------------------------------------------------
		private Dictionary<string, object> BuildValueMap()
		{
			// Works on a clone so that replacing the Drives, Tunnels and dictionary entries does
			// not touch this instance's store. Drives or tunnels with the same name make
			// Dictionary.Add throw.
			AppSettings p2 = (AppSettings)this.Clone();
			Dictionary<string, object> p = p2.Values;

			Dictionary<string, object> item = new Dictionary<string, object>();
			for (int i = 0; i < Drives.Count; i++) {
				item.Add(this.Drives[i].Name, this.Drives[i].Values);
			}
			p["Drives"] = item;

			Dictionary<string, object> item2 = new Dictionary<string, object>();
			for (int i = 0; i < Tunnels.Count; i++) {
				item2.Add(this.Tunnels[i].Name, this.Tunnels[i].Values);
			}
			p["Tunnels"] = item2;

			// Exports only content types that are missing from
			// RegistryHelper.GetDefaultContentTypes() or that map to a different value. An entry
			// equal to its default is left out.
			Dictionary<string, object> res = new Dictionary<string, object>();
			Dictionary<string, string> types = RegistryHelper.GetDefaultContentTypes();
			foreach (KeyValuePair<string, string> elem in ContentTypes) {
				if (!types.ContainsKey(elem.Key) || !types[elem.Key].Equals(elem.Value)) {
					res[elem.Key] = elem.Value;
				}
			}
			p["ContentTypes"] = res;

			Dictionary<string, object> item3 = new Dictionary<string, object>();
			foreach (KeyValuePair<string, string> item4 in TrustedSshHostKeys)
			{
				item3[item4.Key] = item4.Value;
			}
			p["TrustedSSHHostKeys"] = item3;

			Dictionary<string, object> item5 = new Dictionary<string, object>();
			foreach (KeyValuePair<string, string> item6 in TrustedCertificates)
			{
				item5[item6.Key] = item6.Value;
			}
			p["TrustedCertificates"] = item5;
			return p;
		}
		//-------------------------------------------------------------
		private void LoadValues(Dictionary<string, object> p_Values)
		{
			// Clears the store and seeds empty collections, then loads each entry. Scalar values
			// go in through SetKeyValue, which bypasses the property setters, so the
			// IGNORED_FILES, IGNORED_DIRS and AES_OTHER_ALLOWED_FILES lookups are not rebuilt
			// here.
			ClearValues();
			SetKeyValue("Drives", new List<ConnectionProfile>());
			SetKeyValue("Tunnels", new List<TunnelProfile>());
			SetKeyValue("TrustedSSHHostKeys", new Dictionary<string, string>());
			SetKeyValue("TrustedCertificates", new Dictionary<string, string>());
			SetKeyValue("ContentTypes", new Dictionary<string, string>());
			foreach (KeyValuePair<string, object> item in p_Values)
			{
				if (item.Value is Dictionary<string, object>)
				{
					Dictionary<string, object> val = (Dictionary<string, object>)item.Value;
					if (ByteUtil.EqualsIgnoreCase(item.Key, "Drives"))
					{
						foreach (KeyValuePair<string, object> elem in val)
						{
							ConnectionProfile q = new ConnectionProfile(AppConstants.Transport);
							// Each drive's value map comes straight from the parsed section, after
							// FromJson has filled in its missing defaults.
							q.Values = (Dictionary<string, object>)elem.Value;
							Drives.Add(q);
						}
                    }
                    else
                    {
						if (ByteUtil.EqualsIgnoreCase(item.Key, "Tunnels"))
						{
							foreach (KeyValuePair<string, object> elem in val)
							{
								TunnelProfile s2 = new TunnelProfile();
								s2.Values = (Dictionary<string, object>)elem.Value;
								Tunnels.Add(s2);
							}
						}
						else if (ByteUtil.EqualsIgnoreCase(item.Key, "TrustedSSHHostKeys") || (ByteUtil.EqualsIgnoreCase(item.Key, "TrustedCertificates") || ByteUtil.EqualsIgnoreCase(item.Key, "ContentTypes")))
						{
							Dictionary<string, string> cn = new Dictionary<string, string>();
							foreach (KeyValuePair<string, object> item2 in val)
							{
								// Every value in these sections is cast to string, so a value of
								// any other type throws InvalidCastException.
								cn.Add(item2.Key, (string)item2.Value);
							}
							SetKeyValue(item.Key, cn);
						}
                        else
                        {
                            // Any other nested section stops the load with an exception.
                            throw new Exception("Unknown: " + item.Key);
                        }
                    }
                }
                else
                {
					SetKeyValue(item.Key, item.Value);
				}
			}
		}
		//-------------------------------------------------------------
		#endregion Member Functions
		//=============================================================
		#region Member Properties
		//-------------------------------------------------------------
		public bool PromptForRegPermissions
		{
			get {
				return GetBool("PromptForRegPermissions");
			}
			set {
				// The setter also writes to the registry at once, and any failure is ignored.
				// LoadSettings assigns this property, so loading writes the value just read back
				// to the registry.
				SetKeyValue("PromptForRegPermissions", value);
				try {
					RegistryHelper.SetValue(RegistryHelper.GetBaseKey(), "PromptForRegPermissions", Convert.ToInt32(value));
				} catch {}
			}
		}
		//-------------------------------------------------------------
		public int ReconnectAttempts
		{
			get {
				return GetInt("ReconnectAttempts");
			}
			set {
				SetKeyValue("ReconnectAttempts", value);
			}
		}
		//-------------------------------------------------------------
		public int ReconnectInterval
		{
			get {
				return GetInt("ReconnectInterval");
			}
			set {
				SetKeyValue("ReconnectInterval", value);
			}
		}
		//-------------------------------------------------------------
		public int KeepAliveInterval
		{
			get {
				return GetInt("KeepAliveInterval");
			}
			set {
				SetKeyValue("KeepAliveInterval", value);
			}
		}
		//-------------------------------------------------------------
		public int Timeout
		{
			get {
				return GetInt("Timeout");
			}
			set {
				SetKeyValue("Timeout", value);
			}
		}
		//-------------------------------------------------------------
		public bool LogToFile
		{
			get {
				return GetBool("LogToFile");
			}
			set {
				SetKeyValue("LogToFile", value);
			}
		}
		//-------------------------------------------------------------
		public string LogFile
		{
			get {
				return GetString("LogFile");
			}
			set {
				SetKeyValue("LogFile", value);
			}
		}
		//-------------------------------------------------------------
		public int LogMode
		{
			get {
				return GetInt("LogMode");
			}
			set {
				SetKeyValue("LogMode", value);
			}
		}
		//-------------------------------------------------------------
		public int LogPort
		{
			get {
				// Returns AppConstants.DefaultPort when the store has no LogPort, for example
				// after FromJson loads text without one.
				if (!HasKey("LogPort")) {
					return AppConstants.DefaultPort;
				}
				return GetInt("LogPort");
			}
			set {
				SetKeyValue("LogPort", value);
			}
		}
		//-------------------------------------------------------------
		public bool LogPackets
		{
			get {
				return GetBool("LogPackets");
			}
			set {
				SetKeyValue("LogPackets", value);
			}
		}
		//-------------------------------------------------------------
		public int MaxLogLines
		{
			get {
				return GetInt("MaxLogLines");
			}
			set {
				SetKeyValue("MaxLogLines", value);
			}
		}
		//-------------------------------------------------------------
		public int RotateLogDays
		{
			get {
				return GetInt("RotateLogDays");
			}
			set {
				SetKeyValue("RotateLogDays", value);
			}
		}
		//-------------------------------------------------------------
		public int RotateLogSize
		{
			get {
				return GetInt("RotateLogSize");
			}
			set {
				SetKeyValue("RotateLogSize", value);
			}
		}
		//-------------------------------------------------------------
		public int DeleteLogDays
		{
			get {
				return GetInt("DeleteLogDays");
			}
			set {
				SetKeyValue("DeleteLogDays", value);
			}
		}
		//-------------------------------------------------------------
		public bool RunAsService
		{
			get {
				// Setting this only stores the flag. The drives' stored secrets are converted
				// between modes only by ReEncryptPasswords.
				return GetBool("RunAsService");
			}
			set {
				SetKeyValue("RunAsService", value);
			}
		}
		//-------------------------------------------------------------
		public void ReEncryptPasswords(bool p_NewValue)
		{
			// Does nothing when the mode is unchanged. For each drive it converts five secrets:
			// EncryptValue runs under the old mode, then RunAsService switches and DecryptValue
			// runs under the new one. Going from false to true, each secret is first converted
			// with RunAsService false and then with RunAsService true.
			if (p_NewValue != RunAsService)
			{
				for (int i = 0; i < Drives.Count; i++)
				{
					ConnectionProfile drive = Drives[i];
					RunAsService = !p_NewValue;
					string str = EncryptValue("Password", drive.Password);
					string certStorePassword = EncryptValue("CertStorePassword", drive.CertStorePassword);
					string securityKeyPin = EncryptValue("SecurityKeyPIN", drive.SecurityKeyPin);
					string secretKey = EncryptValue("SecretKey", drive.SecretKey);
					string masterKey = EncryptValue("MasterKey", drive.AesMasterKey);
					RunAsService = p_NewValue;
					drive.Password = DecryptValue("Password", str);
					drive.CertStorePassword = DecryptValue("CertStorePassword", certStorePassword);
					drive.SecurityKeyPin = DecryptValue("SecurityKeyPIN", securityKeyPin);
					drive.SecretKey = DecryptValue("SecretKey", secretKey);
					drive.AesMasterKey = DecryptValue("MasterKey", masterKey);
				}
				// Leaves the new mode set even when there are no drives.
				RunAsService = p_NewValue;
			}
		}
		//-------------------------------------------------------------
		public string ProxyUsername
		{
			get {
				return GetString("ProxyUsername");
			}
			set {
				SetKeyValue("ProxyUsername", value);
			}
		}
		//-------------------------------------------------------------
		public string ProxyHost
		{
			get {
				return GetString("ProxyHost");
			}
			set {
				SetKeyValue("ProxyHost", value);
			}
		}
		//-------------------------------------------------------------
		public string ProxyPassword
		{
			get {
				return GetString("ProxyPassword");
			}
			set {
				SetKeyValue("ProxyPassword", value);
			}
		}
		//-------------------------------------------------------------
		public int ProxyPort
		{
			get {
				return GetInt("ProxyPort");
			}
			set {
				SetKeyValue("ProxyPort", value);
			}
		}
		//-------------------------------------------------------------
		public int ProxyType
		{
			get {
				return GetInt("ProxyType");
			}
			set {
				SetKeyValue("ProxyType", value);
			}
		}
		//-------------------------------------------------------------
		public bool UseCompression
		{
			get {
				return GetBool("UseCompression");
			}
			set {
				SetKeyValue("UseCompression", value);
			}
		}
		//-------------------------------------------------------------
		public bool MaskSensitive
		{
			get {
				return GetBool("MaskSensitive");
			}
			set {
				SetKeyValue("MaskSensitive", value);
			}
		}
		//-------------------------------------------------------------
		public string PasswordEncryptionMethod
		{
			get {
				return GetString("PasswordEncryptionMethod");
			}
			set {
				SetKeyValue("PasswordEncryptionMethod", value);
			}
		}
		//-------------------------------------------------------------
		public Dictionary<string, string> TrustedSshHostKeys
		{
			get {
				// Stored under the key "TrustedSSHHostKeys". The setter replaces the whole
				// dictionary object.
				return (Dictionary<string, string>)GetValue("TrustedSSHHostKeys");
			}
			set {
				SetKeyValue("TrustedSSHHostKeys", value);
			}
		}
		//-------------------------------------------------------------
		public Dictionary<string, string> TrustedCertificates
		{
			get {
				return (Dictionary<string, string>)GetValue("TrustedCertificates");
			}
			set {
				SetKeyValue("TrustedCertificates", value);
			}
		}
		//-------------------------------------------------------------
		public string LocalHost
		{
			get {
				return GetString("LocalHost");
			}
			set {
				SetKeyValue("LocalHost", value);
			}
		}
		//-------------------------------------------------------------
		public string SysLogAddress
		{
			get {
				return GetString("SysLogAddress");
			}
			set {
				SetKeyValue("SysLogAddress", value);
			}
		}
		//-------------------------------------------------------------
		public string Language
		{
			get {
				// Stored under "Lang", the same name LoadSettings and WriteSettings use in the
				// registry.
				return GetString("Lang");
			}
			set {
				SetKeyValue("Lang", value);
			}
		}
		//-------------------------------------------------------------
		public int MountTimeout
		{
			get {
				// Falls back to 20 when the key is missing, the same default that LoadSettings
				// uses and that WriteSettings compares against.
				if (!HasKey("MountTimeout")) {
					return 20;
				}
				return GetInt("MountTimeout");
			}
			set {
				SetKeyValue("MountTimeout", value);
			}
		}
		//-------------------------------------------------------------
		public int DriveDisplayFormat
		{
			get {
				return GetInt("DriveDisplayFormat");
			}
			set {
				SetKeyValue("DriveDisplayFormat", value);
			}
		}
		//-------------------------------------------------------------
		public bool UseMetadataCache
		{
			get {
				// Reads "UseMetadataCache" first and then "UseCache". The setter writes only
				// "UseMetadataCache".
				return GetFirstBool(new string[] { "UseMetadataCache", "UseCache" });
			}
			set {
				SetKeyValue("UseMetadataCache", value);
			}
		}
		//-------------------------------------------------------------
		public bool ShowDotFiles
		{
			get {
				return GetBool("ShowDotFiles");
			}
			set {
				SetKeyValue("ShowDotFiles", value);
			}
		}
		//-------------------------------------------------------------
		public bool HideDotFiles
		{
			get {
				return GetBool("HideDotFiles");
			}
			set {
				SetKeyValue("HideDotFiles", value);
			}
		}
		//-------------------------------------------------------------
		public bool ForceFileClose
		{
			get {
				return GetBool("ForceFileClose");
			}
			set {
				SetKeyValue("ForceFileClose", value);
			}
		}
		//-------------------------------------------------------------
		public bool PromptForOldVersionImport
		{
			get {
				return GetBool("PromptForOldVersionImport");
			}
			set {
				SetKeyValue("PromptForOldVersionImport", value);
			}
		}
		//-------------------------------------------------------------
		public int SessionExpirationTime
		{
			get {
				return GetInt("SessionExpirationTime");
			}
			set {
				SetKeyValue("SessionExpirationTime", value);
			}
		}
		//-------------------------------------------------------------
		public string OtherAllowedFiles
		{
			get {
				// Kept in the store under "AES_OtherAllowedFiles", but read from and written to
				// the registry as "OtherAllowedFiles".
				return GetString("AES_OtherAllowedFiles");
			}
			set {
				// Rebuilds the lowercase lookup from the comma-separated value. Dictionary.Add
				// throws on a repeated entry, and the empty catch then leaves only the entries
				// added before that point.
				SetKeyValue("AES_OtherAllowedFiles", value);
				try {
					AES_OTHER_ALLOWED_FILES.Clear();
					string[] aS = ByteUtil.SplitList(OtherAllowedFiles.ToLower(), ",", true, false);
					for (int i = 0; i < aS.Length; i++) {
						AES_OTHER_ALLOWED_FILES.Add(aS[i], aS[i]);
					}
                } catch (Exception) {}
            }
		}
		//-------------------------------------------------------------
		public string IgnoredFiles
		{
			get {
				return GetString("IgnoredFiles");
			}
			set {
				// Rebuilds IGNORED_FILES from the lowercased list, so "autorun.inf,Desktop.ini"
				// gives the keys "autorun.inf" and "desktop.ini". As with OtherAllowedFiles, a
				// repeated entry stops the rebuild at that point without reporting it.
				SetKeyValue("IgnoredFiles", value);
				try {
					IGNORED_FILES.Clear();
					string[] aS = ByteUtil.SplitList(IgnoredFiles.ToLower(), ",", true, false);
					for (int i = 0; i < aS.Length; i++) {
						IGNORED_FILES.Add(aS[i], aS[i]);
					}
                } catch (Exception) {}
            }
		}
		//-------------------------------------------------------------
		public string IgnoredDirs
		{
			get {
				return GetString("IgnoredDirs");
			}
			set {
				// Rebuilds IGNORED_DIRS from the lowercased list in the same way as IgnoredFiles.
				SetKeyValue("IgnoredDirs", value);
				try {
					IGNORED_DIRS.Clear();
					string[] aS = ByteUtil.SplitList(IgnoredDirs.ToLower(), ",", true, false);
					for (int i = 0; i < aS.Length; i++) {
						IGNORED_DIRS.Add(aS[i], aS[i]);
					}
                } catch (Exception) {}
            }
		}
		//-------------------------------------------------------------
		public bool UseFipsCompliantApi
		{
			get {
				// Stored under "UseFIPSCompliantAPI". LoadSettings sets it true only when the
				// native library check also succeeds.
				return GetBool("UseFIPSCompliantAPI");
			}
			set {
				SetKeyValue("UseFIPSCompliantAPI", value);
			}
		}
		//-------------------------------------------------------------
		public string Providers
		{
			get {
				return GetString("Providers");
			}
			set {
				// Storing the value also calls UpdateProviders, and any exception from that call
				// is ignored.
				SetKeyValue("Providers", value);
                try {
                    UpdateProviders();
                } catch {}
            }
		}
		//-------------------------------------------------------------
		private string GetProviders()
		{
			return "";
		}
		//-------------------------------------------------------------
		private void UpdateProviders()
		{
		}
		//-------------------------------------------------------------
		public Dictionary<string, string> ContentTypes
		{
			get {
				return (Dictionary<string, string>)GetValue("ContentTypes");
			}
			set {
				SetKeyValue("ContentTypes", value);
			}
		}
		//-------------------------------------------------------------
		private void LoadContentTypes()
		{
			// Uses the defaults when the registry has no content types. Otherwise the registry set
			// replaces the defaults completely instead of being merged with them.
			string p = RegistryHelper.GetBaseKey() + "\\ContentTypes";
			string[] drives = RegistryHelper.GetValueNames(p);
			if (drives == null || drives.Length == 0)
			{
				ContentTypes = RegistryHelper.GetDefaultContentTypes();
				return;
			}
			Dictionary<string, string> item = new Dictionary<string, string>();
			for (int i = 0; drives != null && i < drives.Length; i++) {
				string s = drives[i];
				string str = (string)RegistryHelper.GetValue(p, s, "");
				if (!item.ContainsKey(s)) {
					item.Add(s, str);
				}
			}
			ContentTypes = item;
		}
		//-------------------------------------------------------------
		private void SaveContentTypes()
		{
			// Deleting the key first makes the registry match the dictionary exactly. The keys are
			// written in sorted order.
			string p = RegistryHelper.GetBaseKey() + "\\ContentTypes";
			RegistryHelper.DeleteKey(p);
			List<string> keys = new List<string>(ContentTypes.Keys);
			keys.Sort();
			for (int i = 0; i < keys.Count; i++) {
				RegistryHelper.SetValue(p, keys[i], ContentTypes[keys[i]]);
			}
		}
		//-------------------------------------------------------------
		private static int CompareDrives(ConnectionProfile p_Compare, ConnectionProfile p_To)
		{
			// Sorts by Index first and then by Name using string.CompareTo. Drives (0, "b"), (1,
			// "a") and (0, "a") end up ordered (0, "a"), (0, "b"), (1, "a").
			if (p_Compare.Index != p_To.Index) {
				return p_Compare.Index.CompareTo(p_To.Index);
			}
			return p_Compare.Name.CompareTo(p_To.Name);
		}
		//-------------------------------------------------------------
		#endregion Member Properties
		//=============================================================
	}
}
