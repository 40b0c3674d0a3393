namespace Sftp
{
	/// <summary>
	/// Certificates.ConfigItem (one "name=value" setting) under the names that the callers in this
	/// folder use.
	/// </summary>
	internal class ConfigAccessor : Certificates.ConfigItem
	{
		public ConfigAccessor(string setting) : base(setting) {}

		public bool Matches(string name) { return NameEquals(name); }

		public bool Is(string name) { return NameEquals(name); }

		public bool IsName(string name) { return NameEquals(name); }

		public bool _nsb(string name) { return NameEquals(name); }

		public bool IsQuery() { return IsBareName(); }

		public bool IsGet() { return IsBareName(); }

		public bool _akA() { return IsBareName(); }

		public bool GetBool() { return GetBoolValue(); }

		public bool _IYb() { return GetBoolValue(); }

		public int GetInt() { return GetIntValue(); }

		public int _m7b() { return GetIntValue(); }

		public long GetLong() { return GetLongValue(); }

		public long _ivC() { return GetLongValue(); }

		public string GetString() { return GetValue(); }

		public string _Xoc() { return GetValue(); }

		public string _KbA() { return GetRawValue(); }
	}
}
