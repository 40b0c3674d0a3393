/*
 * Holds the settings for one SSH tunnel as typed properties over SettingsBase's key-value store.
 * These cover the SSH login and host, an optional client certificate store, the local listen
 * endpoint, the forward target, and firewall or proxy details. Config keeps a list of these
 * objects in its Tunnels setting. Several property names differ from their stored keys, and the
 * keys are what persisted data uses.
 */
using System;
using BlockCiphers;

namespace nsoftware.core {
	/// <summary>
	/// Marked serializable like Config, so tunnel entries can be serialized along with it.
	/// </summary>
	[Serializable]
	internal class SSHTunnelConfigs : BlockCiphers.SettingsBase {
		/// <summary>
		/// Creates an empty instance and copies this one's values into it with copyFrom, returning
		/// it as object to match the base signature.
		/// </summary>
		public override object Clone() {
			SSHTunnelConfigs c = new SSHTunnelConfigs();
			c.copyFrom(this);
			return (object)c;
		}

		/// <summary>
		/// Stored under the key "Name", not "TunnelName".
		/// </summary>
		public string TunnelName {
			get {
				return GetString("Name");
			}
			set {
				SetValue("Name", value);
			}
		}

		/// <summary>
		/// Stored under "SSHUser"; the key's capitalization differs from the property name.
		/// </summary>
		public string SshUser {
			get {
				return GetString("SSHUser");
			}
			set {
				SetValue("SSHUser", value);
			}
		}

		public string SshPassword {
			get {
				return GetString("SSHPassword");
			}
			set {
				SetValue("SSHPassword", value);
			}
		}
		//------------ SSH Client Certificate -------------
		public int StoreType {
			get {
				return GetInt("StoreType");
			}
			set {
				SetValue("StoreType", value);
			}
		}

		public string Store {
			get {
				return GetString("Store");
			}
			set {
				SetValue("Store", value);
			}
		}

		public string StorePassword {
			set {
				SetValue("StorePassword", value);
			}
			get {
				return GetString("StorePassword");
			}
		}

		public string Subject {
			get {
				return GetString("Subject");
			}
			set {
				SetValue("Subject", value);
			}
		}

		public string SshHost {
			get {
				return GetString("SSHHost");
			}
			set {
				SetValue("SSHHost", value);
			}
		}

		/// <summary>
		/// Read with GetInt from the "SSHPort" key.
		/// </summary>
		public int SshPort {
			get {
				return GetInt("SSHPort");
			}
			set {
				SetValue("SSHPort", value);
			}
		}

		public string ListenHost {
			get {
				return GetString("ListenHost");
			}
			set {
				SetValue("ListenHost", value);
			}
		}

		public int ListenPort {
			get {
				return GetInt("ListenPort");
			}
			set {
				SetValue("ListenPort", value);
			}
		}

		public string ForwardHost {
			get {
				return GetString("ForwardHost");
			}
			set {
				SetValue("ForwardHost", value);
			}
		}

		public int ForwardPort {
			set {
				SetValue("ForwardPort", value);
			}
			get {
				return GetInt("ForwardPort");
			}
		}

		public int FirewallType {
			get {
				return GetInt("FirewallType");
			}
			set {
				SetValue("FirewallType", value);
			}
		}

		public string FirewallHost {
			get {
				return GetString("FirewallHost");
			}
			set {
				SetValue("FirewallHost", value);
			}
		}

		public int FirewallPort {
			get {
				return GetInt("FirewallPort");
			}
			set {
				SetValue("FirewallPort", value);
			}
		}

		public string FirewallUser {
			get {
				return GetString("FirewallUser");
			}
			set {
				SetValue("FirewallUser", value);
			}
		}

		public string FirewallPassword {
			get {
				return GetString("FirewallPassword");
			}
			set {
				SetValue("FirewallPassword", value);
			}
		}
	}
}
