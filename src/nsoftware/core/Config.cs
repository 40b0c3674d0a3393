/*
 * Holds the application's settings as typed properties over a shared key-value store inherited
 * from SettingsBase, reading and writing each one through GetString, GetInt, GetBool and SetValue
 * under a fixed key. Drives, tunnels, trusted SSH host keys, trusted certificates and content
 * types are kept as collections in the same store, and the constructor seeds them so their getters
 * can cast without null checks. Some setters also write straight to the registry through
 * RegistryStore, or forward the value as a command when the registry is not writable.
 * SerializeJson and LoadFromString turn the whole store into JSON and back, stamping and then
 * checking an AppInfo block and passing each drive's sensitive values through decrypt or encrypt
 * on the way.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Design;
using System.Configuration;
using System.Security.Cryptography;
using BlockCiphers;

namespace nsoftware.core {
	[Serializable]
	internal partial class Config : BlockCiphers.SettingsBase {

		/// <summary>
		/// Log levels rise in verbosity from 0 (Off) to 6 (Debug2); each level is also the index of
		/// its name in LOG_MODE_NAMES.
		/// </summary>
		public const int LogOff = 0;
		public const int LogError = 1;
		public const int LogWarning = 2;
		public const int LogInfo = 3;
		public const int LogVerbose = 4;
		public const int LogDebug = 5;
		public const int LogDebug2 = 6;

		/// <summary>
		/// The highest level the code accepts is Debug2 (6), while the UI limit stops one step
		/// lower at Debug (5).
		/// </summary>
		public const int MAX_LOG_LEVEL = LogDebug2;
		public const int MAX_LOG_LEVEL_UI = LogDebug;


		/// <summary>
		/// Indexed by log level, so LOG_MODE_NAMES[LogWarning] is "Warning"; the order must match
		/// the constants above.
		/// </summary>
		public static readonly string[] LOG_MODE_NAMES = new string[] {
			"Off",
			"Error",
			"Warning",
			"Info",
			"Verbose",
			"Debug",
			"Debug2"
		};

		/// <summary>
		/// Drive keys listed here are compared ignoring case against every key of every drive in
		/// SerializeJson and LoadFromString, and only matching values pass through decrypt or
		/// encrypt.
		/// </summary>
		public static readonly string[] VALUES_TO_DECRYPT = new string[] { "Password", "CertStorePassword", "SecurityKeyPIN", "S3_SecretKey" };

		public static string HELP_URL = "https://docs.example/help/ND3/app";

		public const int DriveType_Network = 0;
		public const int DriveType_Fixed = 1;
		public const int DriveType_Removable = 2;
		public const int DriveType_Folder = 3;

		public const int ROOT_TYPE_SERVER_ROOT = 0;
		public const int ROOT_TYPE_USERS_HOME = 1;
		public const int ROOT_TYPE_SPECIFIED_FOLDER = 2;

		public const int AuthType_Password = 0;
		public const int AuthType_PublicKey = 1;
		public const int AuthType_KeyboardInteractive = 2;
		public const int AuthType_Multifactor = 3;
		public const int AuthType_Pageant = 4;
		public const int AuthType_SecurityToken = 5;
		public const int AuthType_PasswordAndOTP = 6;

		public const int AuthType_HDFS_None = 0;
		public const int AuthType_HDFS_Simple = 1;
		public const int AuthType_HDFS_Basic = 2;
		public const int AuthType_HDFS_NTLM = 3;
		public const int AuthType_HDFS_Negotiate = 4;
		public const int AuthType_HDFS_OAuth = 5;

		public const int AES_OFN_NONE = 0;
		public const int AES_OFN_BASE64 = 1;
		public const int AES_OFN_CHACHA20 = 2;

		public const int MAX_RECONNECTATTEMPTS = 99999;
		/// <summary>
		/// Evaluates to 3600.
		/// </summary>
		public const int MAX_TIMEOUT = 300*12;

		/// <summary>
		/// Puts empty collections in the store first so Drives, Tunnels and the trusted-key getters
		/// cast a real object instead of failing on a missing entry.
		/// </summary>
		public Config() {
			values["Drives"] = new List<DriveConfigs>();
			values["Tunnels"] = new List<SSHTunnelConfigs>();
			values["TrustedSSHHostKeys"] = new Dictionary<string, string>();
			values["TrustedCertificates"] = new Dictionary<string, string>();
			values["ContentTypes"] =  new Dictionary<string, string>(); 
		}

		public System.Collections.Generic.Dictionary<String, String> IGNORED_FILES = new System.Collections.Generic.Dictionary<String, String>();

		public System.Collections.Generic.Dictionary<String, String> IGNORED_DIRS = new System.Collections.Generic.Dictionary<String, String>();

		/// <summary>
		/// Used as a set of lowercased names: the AesOtherAllowedFiles setter rebuilds it, mapping
		/// each name to itself.
		/// </summary>
		public System.Collections.Generic.Dictionary<String, String> AES_OTHER_ALLOWED_FILES = new System.Collections.Generic.Dictionary<String, String>();

		
		/// <summary>
		/// The setter writes the value to the store and also to the registry as 0 or 1; a registry
		/// failure is swallowed, so the value in memory still changes.
		/// </summary>
		public bool PromptForRegPermissions {
			set {
				SetValue("PromptForRegPermissions", value);

				try {
					RegistryStore.SetRegistryValue(RegistryStore.GetRegistryPath(), "PromptForRegPermissions", System.Convert.ToInt32(value));
				}catch(Exception) {
				}
			}
			get {
				return GetBool("PromptForRegPermissions");
			}
		}

		/// <summary>
		/// The getter returns the live list in the store, so adding to or removing from it changes
		/// the settings directly.
		/// </summary>
		public List<DriveConfigs> Drives {
			get {
				return (List<DriveConfigs>)values["Drives"];
			}
		}

		public List<SSHTunnelConfigs> Tunnels {
			get {
				return (List<SSHTunnelConfigs>)values["Tunnels"];
			}
		}

		public int ReconnectAttempts {
			set {
				SetValue("ReconnectAttempts", value);
			}
			get {
				return GetInt("ReconnectAttempts");
			}
		}

		public int ReconnectInterval {
			set {
				SetValue("ReconnectInterval", value);
			}
			get {
				return GetInt("ReconnectInterval");
			}
		}

		public int KeepAliveInterval {
			set {
				SetValue("KeepAliveInterval", value);
			}
			get {
				return GetInt("KeepAliveInterval");
			}
		}

		public int Timeout {
			set {
				SetValue("Timeout", value);
			}
			get {
				return GetInt("Timeout");
			}
		}

		public bool LogToFile {
			set {
				SetValue("LogToFile", value);
			}
			get {
				return GetBool("LogToFile");
			}
		}

		public string LogFile {
			get {
				return GetString("LogFile");
			}
			set {
				SetValue("LogFile", value);
			}
		}

		public int LogMode {
			set {
				SetValue("LogMode", value);
			}
			get {
				return GetInt("LogMode");
			}
		}

		public int LogPort {
			set {
				SetValue("LogPort", value);
			}
			get {
				return GetInt("LogPort");
			}
		}

		public bool LogPackets {
			set {
				SetValue("LogPackets", value);
			}
			get {
				return GetBool("LogPackets");
			}
		}

		public int MaxLogLines {
			set {
				SetValue("MaxLogLines", value);
			}
			get {
				return GetInt("MaxLogLines");
			}
		}

		public int RotateLogDays {
			get {
				return GetInt("RotateLogDays");
			}
			set {
				SetValue("RotateLogDays", value);
			}
		}

		public int RotateLogSize {
			get {
				return GetInt("RotateLogSize");
			}
			set {
				SetValue("RotateLogSize", value);
			}
		}

		public int DeleteLogDays {
			get {
				return GetInt("DeleteLogDays");
			}
			set {
				SetValue("DeleteLogDays", value);
			}
		}

		public bool RunAsService {
			set {
				SetValue("RunAsService", value);
			}
			get {
				return GetBool("RunAsService");
			}
		}

		public bool ProxyChecked {
			get {
				return GetBool("ProxyChecked");
			}
			set {
				SetValue("ProxyChecked", value);
			}
		}

		public string ProxyUsername {
			set {
				SetValue("ProxyUsername", value);
			}
			get {
				return GetString("ProxyUsername");
			}
		}

		public string ProxyHost {
			set {
				SetValue("ProxyHost", value);
			}
			get {
				return GetString("ProxyHost");
			}
		}

		public string ProxyPassword {
			get {
				return GetString("ProxyPassword");
			}
			set {
				SetValue("ProxyPassword", value);
			}
		}

		public int ProxyPort {
			get {
				return GetInt("ProxyPort");
			}
			set {
				SetValue("ProxyPort", value);
			}
		}

		public int ProxyType {
			get {
				return GetInt("ProxyType");
			}
			set {
				SetValue("ProxyType", value);
			}
		}

		public bool UseCompression {
			set {
				SetValue("UseCompression", value);
			}
			get {
				return GetBool("UseCompression");
			}
		}

		public bool MaskSensitive {
			get {
				return GetBool("MaskSensitive");
			}
			set {
				SetValue("MaskSensitive", value);
			}
		}

		public string PasswordEncryptionMethod {
			set {
				SetValue("PasswordEncryptionMethod", value);
			}
			get {
				return GetString("PasswordEncryptionMethod");
			}
		}

		/// <summary>
		/// The setter replaces the whole dictionary in the store, and later SaveSshHostKey and
		/// GetSshHostKey calls read whatever dictionary was put there.
		/// </summary>
		public Dictionary<String, String> TrustedSshHostKeys {
			get {
				return (Dictionary<String, String>)values["TrustedSSHHostKeys"];
			}
			set {
				values["TrustedSSHHostKeys"] = value;
			}
		}

		public Dictionary<string, string> TrustedCertificates {
			get {
				return (Dictionary<string, string>)values["TrustedCertificates"];
			}
			set {
				values["TrustedCertificates"] = value;
			}
		}

		/// <summary>
		/// Changes the in-memory dictionary only; it never touches the registry.
		/// </summary>
		public void SetSshHostKey(string hostkeyname, string hostkey) {
			SaveSshHostKey(hostkeyname, hostkey, false);
		}

		/// <summary>
		/// A null or empty host key removes the entry instead of storing it. When saveToRegistry is
		/// set and the registry is not writable, the name and key go to
		/// RegistryStore.LineReceivedFromServer as a /SaveSSHHostKey command instead of being
		/// written to the TrustedSSHHostKeys subkey.
		/// </summary>
		public void SaveSshHostKey(string hostkeyname, string hostkey, bool saveToRegistry) {
			System.Collections.Generic.Dictionary<String, String> trustedSSHHostKeys = (System.Collections.Generic.Dictionary<String, String>)values["TrustedSSHHostKeys"];
			if (hostkey != null && hostkey.Length > 0) {
				trustedSSHHostKeys[hostkeyname] = hostkey;
				if (saveToRegistry) {
					// InitRegReader is called with this config before HasWriteAccess, so the
					// access check runs against this instance.
					RegistryStore.InitRegReader(this);
					if (!RegistryStore.HasWriteAccess()) {
						RegistryStore.LineReceivedFromServer("/SaveSSHHostKey", new string[] { hostkeyname, hostkey });
					} else {
						RegistryStore.SetRegistryValue(RegistryStore.GetRegistryPath() + "\\TrustedSSHHostKeys", hostkeyname, hostkey);
					}
				}
			} else {
				trustedSSHHostKeys.Remove(hostkeyname);
				if (saveToRegistry) {
					RegistryStore.DeleteRegistryValue(RegistryStore.GetRegistryPath() + "\\TrustedSSHHostKeys\\", hostkeyname);
				}
			}
		}

		/// <summary>
		/// Returns an empty string, not null, for an unknown name, so callers can check the length
		/// of the result.
		/// </summary>
		public string GetSshHostKey(string name) {
			System.Collections.Generic.Dictionary<String, String> trustedSSHHostKeys = (System.Collections.Generic.Dictionary<String, String>)values["TrustedSSHHostKeys"];
			if (trustedSSHHostKeys.ContainsKey(name)) {
				return trustedSSHHostKeys[name];
			}
			return "";
		}

		public void SetTrustedCertificate(string name, byte[] cert) {
			SetTrustedCertificate(name, cert, false);
		}
		/// <summary>
		/// The certificate bytes are stored as base64 text. The registry path works like
		/// SaveSshHostKey's: a direct write when the registry is writable, otherwise a
		/// /SaveTrustedCertificate command. This method has no branch that removes an entry.
		/// </summary>
		public void SetTrustedCertificate(string name, byte[] cert, bool saveToRegistry) {
			string sCert = TextUtil.base64Encode(cert);
			TrustedCertificates[name] = sCert;
			if (saveToRegistry) {
				RegistryStore.InitRegReader(this);
				if (!RegistryStore.HasWriteAccess()) {
					RegistryStore.LineReceivedFromServer("/SaveTrustedCertificate", new string[] { name, sCert });
				} else {
					RegistryStore.SetRegistryValue(RegistryStore.GetRegistryPath() + "\\TrustedCertificates", name, sCert);
				}
			}

		}

		/// <summary>
		/// Clears this config's certificates and then copies every entry from the other config, so
		/// afterward this config holds exactly the source's set.
		/// </summary>
		public void CopyTrustedCertificates(Config config) {
			System.Collections.Generic.Dictionary<String, String> destTrustedCerts = TrustedCertificates;
			destTrustedCerts.Clear();
			foreach (KeyValuePair<string, string> entry in config.TrustedCertificates) {
				destTrustedCerts.Add(entry.Key, entry.Value);
			}
		}


		public string LocalHost {
			get {
				return GetString("LocalHost");
			}
			set {
				SetValue("LocalHost", value);
			}
		}

		public string SysLogAddress {
			get {
				return GetString("SysLogAddress");
			}
			set {
				SetValue("SysLogAddress", value);
			}
		}

		public string Lang {
			get {
				return GetString("Lang");
			}
			set {
				SetValue("Lang", value);
			}
		}

		public int MountTimeout {
			get {
				return GetInt("MountTimeout");
			}
			set {
				SetValue("MountTimeout", value);
			}
		}

		public int DriveDisplayFormat {
			set {
				SetValue("DriveDisplayFormat", value);
			}
			get {
				return GetInt("DriveDisplayFormat");
			}
		}

		public bool UseMetadataCache {
			set {
				SetValue("UseMetadataCache", value);
			}
			get {
				// Asks TestIsTrue about two keys, UseMetadataCache and UseCache, while the setter
				// writes only UseMetadataCache.
				return TestIsTrue(new string[] { "UseMetadataCache", "UseCache" });
			}
		}

		public bool ShowDotFiles {
			get {
				return GetBool("ShowDotFiles");
			}
			set {
				SetValue("ShowDotFiles", value);
			}
		}

		public bool HideDotFiles {
			get {
				return GetBool("HideDotFiles");
			}
			set {
				SetValue("HideDotFiles", value);
			}
		}

		public bool ForceFileClose {
			set {
				SetValue("ForceFileClose", value);
			}
			get {
				return GetBool("ForceFileClose");
			}
		}

		public bool PromptForOldVersionImport {
			set {
				SetValue("PromptForOldVersionImport", value);
			}
			get {
				return GetBool("PromptForOldVersionImport");
			}
		}

		public int SessionExpirationTime {
			set {
				SetValue("SessionExpirationTime", value);
			}
			get {
				return GetInt("SessionExpirationTime");
			}
		}

		public string AesOtherAllowedFiles {
			get {
				return GetString("AES_OtherAllowedFiles");
			}
			// After storing the raw text, rebuilds AES_OTHER_ALLOWED_FILES from it. The text is
			// lowercased before it is split on commas, so "A.TXT" and "a.txt" give the same key.
			set {
				SetValue("AES_OtherAllowedFiles", value);
				// If the list yields the same name twice, Dictionary.Add throws and the empty
				// catch ends the rebuild at that point, leaving only the names added so far.
				try {
					AES_OTHER_ALLOWED_FILES.Clear();
					string[] values = TextUtil.convertCharSeparatedStringToArray(AesOtherAllowedFiles.ToLower(), ",", true, false);
					for (int i = 0; i < values.Length; i++) {
						AES_OTHER_ALLOWED_FILES.Add(values[i], values[i]);
					}
				} catch (Exception) {
				}
			}
		}

		public string IgnoredFiles {
			get {
				return GetString("IgnoredFiles");
			}
		}

		public string IgnoredDirs {
			get {
				return GetString("IgnoredDirs");
			}
		}

		public string Providers {
			get {
				return GetString("Providers");
			}
			set {
				SetValue("Providers", value);
				try {
					RefreshCloudProviders();
				} catch { }
			}
		}

		private string GetDefaultProviders() {
			return "";
		}


		private void RefreshCloudProviders() {
		}

		public Dictionary<String, String> ContentTypes {
			get {
				return (Dictionary<String, String>)values["ContentTypes"];
			}
			set {
				SetValue("ContentTypes", value);
			}
		}

		/// <summary>
		/// Loads extension-to-content-type pairs from the ContentTypes registry subkey. If there
		/// are no value names, it uses RegistryStore.GetDefaultContentTypes instead.
		/// </summary>
		void ReadContentTypes() {
			string regPath = RegistryStore.GetRegistryPath() + "\\ContentTypes";
			string[] valueNames = RegistryStore.GetValueNames(regPath);
			if (valueNames == null || valueNames.Length == 0) {
				ContentTypes = RegistryStore.GetDefaultContentTypes();
				return;
			}

			Dictionary<string, string> dict = new Dictionary<string, string>();
			for (int i = 0; valueNames != null && i < valueNames.Length; i++) {
				string ext = valueNames[i];

				string contentType = (string)RegistryStore.GetRegistryValue(regPath, ext, "");
				// If a name appears twice, the first value read is kept.
				if (!dict.ContainsKey(ext)) {
					dict.Add(ext, contentType);
				}
			}
			ContentTypes = dict;
		}

		/// <summary>
		/// The subkey is deleted before the rewrite, so extensions no longer in ContentTypes do not
		/// remain in the registry. The keys are then written in sorted order.
		/// </summary>
		void WriteContentTypes() {
			string regPath = RegistryStore.GetRegistryPath() + "\\ContentTypes";
			RegistryStore.DeleteRegistryKey(regPath);

			List<String> keys = new List<String>(ContentTypes.Keys);
			keys.Sort();
			for (int i = 0; i < keys.Count; i++) {
				RegistryStore.SetRegistryValue(regPath, keys[i], ContentTypes[keys[i]]);
			}
		}

		/// <summary>
		/// Passes false to DoCommit.
		/// </summary>
		public void Save() {
			DoCommit(false);
		}

		public static void AddDrive(DriveConfigs driveConfig) {
			AddDrive(driveConfig, false);
		}

		public bool ApplyConfig(Config config) {
			return UpdateConfig(config, false);
		}

		/// <summary>
		/// Builds a new Config first, so its constructor creates the collections, and then copies
		/// this instance's settings into it with copyConfigFrom.
		/// </summary>
		public override object Clone() {
			Config c = new Config();
			c.copyConfigFrom(this);
			return c;
		}

		public string ToJson() {
			return SerializeJson(false);
		}

		/// <summary>
		/// Works on the snapshot from GetData, where Drives is a dictionary of per-drive
		/// dictionaries. With encryptEntirely set, each sensitive drive value is replaced with
		/// decrypt(key, value, RunAsService) before serializing. An AppInfo block with the version
		/// and application name is always added, replacing any existing one.
		/// </summary>
		public string SerializeJson(bool encryptEntirely) {
			Dictionary<String, Object> data = GetData();
			if (encryptEntirely) {
				if (data.ContainsKey("Drives")) {
					bool useService = (bool)JsonStore.readDictionaryValue(data, "RunAsService", false);
					Dictionary<String, Object> drives = (Dictionary<String, Object>)data["Drives"];
					foreach (KeyValuePair<String, Object> kvp in drives) {
						Dictionary<String, Object> drive = (Dictionary<String, Object>)kvp.Value;
						// The keys are copied to a list first so the loop can replace values
						// without enumerating the dictionary it is changing.
						List<string> keyList = new List<string>(drive.Keys);
						for (int i = 0; i < keyList.Count; i++) {
							string key = keyList[i];
							for (int j = 0; j < VALUES_TO_DECRYPT.Length; j++) {
								if (TextUtil.EqualsIgnoreCase(key, VALUES_TO_DECRYPT[j])) {
									drive[key] = decrypt(key, (string)drive[key], useService);
								}
							}
						}
					}
				}
			}
			Dictionary<String, Object> appInfo = new Dictionary<String, Object>();
			appInfo.Add("Version", "3.0.8165");
			appInfo.Add("Name", "SFTPDrive");
			data["AppInfo"] = appInfo;
			return JsonStore.Serialize(data);
		}

		/// <summary>
		/// Rejects input that has no AppInfo block, or whose AppInfo Name is not the expected
		/// application name, by throwing "Invalid config file". AppInfo is removed before LoadData,
		/// so it never becomes a setting.
		/// </summary>
		public static Config LoadFromString(string sdata) {
			Config config = new Config();
			Dictionary<String, Object> data = (Dictionary<String, Object>)JsonStore.Deserialize(sdata);

			if (!data.ContainsKey("AppInfo")) {
				throw new Exception("Invalid config file");
			}
			Dictionary<String, Object> appInfo = (Dictionary<String, Object>)data["AppInfo"];
			if (!appInfo.ContainsKey("Name") || (string)appInfo["Name"] != "SFTPDrive") {
				throw new Exception("Invalid config file");
			}

			data.Remove("AppInfo");
			if (data.ContainsKey("Drives")) {
				// RunAsService is read from the incoming data, with false as the default, and
				// passed to encrypt for each sensitive drive value. This mirrors the decrypt step
				// in SerializeJson.
				bool useService = (bool)JsonStore.readDictionaryValue(data, "RunAsService", false);
				Dictionary<String, Object> drives = (Dictionary<String, Object>)data["Drives"];
				foreach (KeyValuePair<String, Object> kvp in drives) {
					Dictionary<String, Object> drive = (Dictionary<String, Object>)kvp.Value;
					List<string> keyList = new List<string>(drive.Keys);
					for (int i = 0; i < keyList.Count; i++) {
						string key = keyList[i];
						for (int j = 0; j < VALUES_TO_DECRYPT.Length; j++) {
							if (TextUtil.EqualsIgnoreCase(key, VALUES_TO_DECRYPT[j])) {
								drive[key] = encrypt(key, (string)drive[key], useService);
							}
						}
					}
				}
			}
			config.LoadData(data);
			return config;
		}
	}

}
