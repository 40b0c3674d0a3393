/*
 * Keeps one tunnel's settings as named entries in the ConfigStore base class. Each typed property
 * reads its entry through GetString or GetInt and writes it through SetKeyValue under a fixed key.
 * MatchesSettings compares all eighteen properties, and Clone builds a new instance filled through
 * CopyFrom.
 */
using System;

namespace Sftp
{
	[Serializable]
	public class TunnelProfile : ConfigStore
	{
		/// <summary>
		/// Returns false at the first property that differs and true only when all eighteen match.
		/// String == compares values ordinally, so "Host" and "host" count as different. A null
		/// other throws on the first access to other.Name.
		/// </summary>
		public bool MatchesSettings(TunnelProfile other)
		{
			if (Name != other.Name) return false;
			if (SshUser != other.SshUser) return false;
			if (SshPassword != other.SshPassword) return false;
			if (StoreType != other.StoreType) return false;
			if (Store != other.Store) return false;
			if (StorePassword != other.StorePassword) return false;
			if (Subject != other.Subject) return false;
			if (SshHost != other.SshHost) return false;
			if (SshPort != other.SshPort) return false;
			if (ListenHost != other.ListenHost) return false;
			if (ListenPort != other.ListenPort) return false;
			if (ForwardHost != other.ForwardHost) return false;
			if (ForwardPort != other.ForwardPort) return false;
			if (FirewallType != other.FirewallType) return false;
			if (FirewallHost != other.FirewallHost) return false;
			if (FirewallPort != other.FirewallPort) return false;
			if (FirewallUser != other.FirewallUser) return false;
			if (FirewallPassword != other.FirewallPassword) return false;
			return true;
		}

		/// <summary>
		/// Creates a TunnelProfile rather than the base type, so the copy still exposes the typed
		/// properties below. How far CopyFrom copies the entries is decided in ConfigStore.
		/// </summary>
		public override object Clone()
		{
			TunnelProfile profile = new TunnelProfile();
			profile.CopyFrom(this);
			return profile;
		}

		public string Name
		{
			get{return GetString("Name");}
			set{SetKeyValue("Name", value);}
		}
		/// <summary>
		/// The stored key is spelled "SSHUser", not like the property name. Editing this string
		/// changes which entry is read and written, so settings saved under the old key would no
		/// longer show up here.
		/// </summary>
		public string SshUser
		{
			get{return GetString("SSHUser");}
			set{SetKeyValue("SSHUser", value);}
		}
		public string SshPassword
		{
			get{return GetString("SSHPassword");}
			set{SetKeyValue("SSHPassword", value);}
		}
		/// <summary>
		/// The numeric settings use GetInt for reading, while writing passes the int straight to
		/// SetKeyValue.
		/// </summary>
		public int StoreType
		{
			get{return GetInt("StoreType");}
			set{SetKeyValue("StoreType", value);}
		}
		public string Store
		{
			get{return GetString("Store");}
			set{SetKeyValue("Store", value);}
		}
		public string StorePassword
		{
			get{return GetString("StorePassword");}
			set{SetKeyValue("StorePassword", value);}
		}
		public string Subject
		{
			get{return GetString("Subject");}
			set{SetKeyValue("Subject", value);}
		}
		public string SshHost
		{
			get{return GetString("SSHHost");}
			set{SetKeyValue("SSHHost", value);}
		}
		public int SshPort
		{
			get{return GetInt("SSHPort");}
			set{SetKeyValue("SSHPort", value);}
		}
		public string ListenHost
		{
			get{return GetString("ListenHost");}
			set{SetKeyValue("ListenHost", value);}
		}
		public int ListenPort
		{
			get{return GetInt("ListenPort");}
			set{SetKeyValue("ListenPort", value);}
		}
		public string ForwardHost
		{
			get{return GetString("ForwardHost");}
			set{SetKeyValue("ForwardHost", value);}
		}
		public int ForwardPort
		{
			get{return GetInt("ForwardPort");}
			set{SetKeyValue("ForwardPort", value);}
		}
		public int FirewallType
		{
			get{return GetInt("FirewallType");}
			set{SetKeyValue("FirewallType", value);}
		}
		public string FirewallHost
		{
			get{return GetString("FirewallHost");}
			set{SetKeyValue("FirewallHost", value);}
		}
		public int FirewallPort
		{
			get{return GetInt("FirewallPort");}
			set{SetKeyValue("FirewallPort", value);}
		}
		public string FirewallUser
		{
			get{return GetString("FirewallUser");}
			set{SetKeyValue("FirewallUser", value);}
		}
		/// <summary>
		/// The firewall password is stored under its own key and is also compared in
		/// MatchesSettings.
		/// </summary>
		public string FirewallPassword
		{
			get{return GetString("FirewallPassword");}
			set{SetKeyValue("FirewallPassword", value);}
		}
	}
}
