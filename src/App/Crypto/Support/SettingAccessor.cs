namespace App.Crypto.Support
{
	/// <summary>
	/// Certificates.ConfigItem (one "name=value" setting) under the names that the callers in this
	/// folder use.
	/// </summary>
	internal class SettingAccessor : global::Certificates.ConfigItem
	{
		public SettingAccessor(string setting) : base(setting) {}

		public bool _9Ab(string name) { return NameEquals(name); }

		public bool _Umc() { return IsBareName(); }

		public bool _f1A() { return GetBoolValue(); }

		public int _BhC() { return GetIntValue(); }

		public string _DSC() { return GetValue(); }

		public string _5S() { return GetRawValue(); }
	}
}
