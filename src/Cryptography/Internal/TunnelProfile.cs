/*
 * Holds the settings for one tunnel profile: login, certificate store, SSH endpoint, local listen
 * and forward endpoints, and firewall settings. Each property reads and writes a named value
 * through the base class's GetString, GetInt and SetValue rather than through its own fields.
 * MatchesSettings compares two profiles value by value, and Clone builds a new profile and fills
 * it with CopyFrom.
 */
using System;

namespace Cryptography.Internal
{
    [Serializable]
    public class TunnelProfile: SettingsBase
    {
        /// <summary>
        /// Compares every property declared in this class and returns false at the first one that
        /// differs. Strings are compared with value equality, so the check is case-sensitive and
        /// two nulls count as equal. A null other throws NullReferenceException on the first
        /// comparison.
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
        /// Starts from an empty profile and lets CopyFrom fill it from this instance. The result is
        /// a TunnelProfile typed as object, so callers must cast it.
        /// </summary>
        public override object Clone()
        {
            TunnelProfile copy = new TunnelProfile();
            copy.CopyFrom(this);
            return copy;
        }

        public string Name
        {
            get { return GetString("Name"); }
            set { SetValue("Name", value); }
        }

        public string SshUser
        {
            // The stored key is "SSHUser", not the property name. The getter and setter must pass
            // the same string, or the value that is read is not the one that was written.
            get { return GetString("SSHUser"); }
            set { SetValue("SSHUser", value); }
        }

        public string SshPassword
        {
            get { return GetString("SSHPassword"); }
            set { SetValue("SSHPassword", value); }
        }

        public int StoreType
        {
            // GetInt returns an int code here, so StoreType and FirewallType are compared
            // numerically in MatchesSettings.
            get { return GetInt("StoreType"); }
            set { SetValue("StoreType", value); }
        }

        public string Store
        {
            get { return GetString("Store"); }
            set { SetValue("Store", value); }
        }

        public string StorePassword
        {
            get { return GetString("StorePassword"); }
            set { SetValue("StorePassword", value); }
        }

        public string Subject
        {
            get { return GetString("Subject"); }
            set { SetValue("Subject", value); }
        }

        public string SshHost
        {
            get { return GetString("SSHHost"); }
            set { SetValue("SSHHost", value); }
        }

        public int SshPort
        {
            get { return GetInt("SSHPort"); }
            set { SetValue("SSHPort", value); }
        }

        public string ListenHost
        {
            get { return GetString("ListenHost"); }
            set { SetValue("ListenHost", value); }
        }

        public int ListenPort
        {
            get { return GetInt("ListenPort"); }
            set { SetValue("ListenPort", value); }
        }

        public string ForwardHost
        {
            get { return GetString("ForwardHost"); }
            set { SetValue("ForwardHost", value); }
        }

        public int ForwardPort
        {
            get { return GetInt("ForwardPort"); }
            set { SetValue("ForwardPort", value); }
        }

        public int FirewallType
        {
            get { return GetInt("FirewallType"); }
            set { SetValue("FirewallType", value); }
        }

        public string FirewallHost
        {
            get { return GetString("FirewallHost"); }
            set { SetValue("FirewallHost", value); }
        }

        public int FirewallPort
        {
            get { return GetInt("FirewallPort"); }
            set { SetValue("FirewallPort", value); }
        }

        public string FirewallUser
        {
            get { return GetString("FirewallUser"); }
            set { SetValue("FirewallUser", value); }
        }

        public string FirewallPassword
        {
            // The password passes through SetValue as a plain string key-value pair, the same way
            // as every other setting.
            get { return GetString("FirewallPassword"); }
            set { SetValue("FirewallPassword", value); }
        }
    }
}
