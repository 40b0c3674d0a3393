namespace App.Crypto.Support
{
	/// <summary>
	/// Certificates.ConfigurableProvider (component base and static defaults) under the names that
	/// the callers in this folder use. A hook that the subclasses here override under several
	/// names is one chain of virtual calls, so each override is reached from the base's call.
	/// </summary>
	internal class EmptyData : global::Certificates.ConfigurableProvider
	{
		protected internal EmptyData(object syncRoot) : base(syncRoot) {}

		public static byte[] EmptyByteArray { get { return EmptyBytes; } }

		public static string EmptyString { get { return EmptyText; } }

		public static bool FipsMode { get { return UseFipsCompliance; } }

		public static bool UsePlatformSecurity { get { return UsePlatformSecurityApi; } }

		public static bool _CYB() { return IsWindows(); }

		protected internal object SyncLock { get { return SyncRoot; } }

		public override string ApplyConfigProperty(string setting) { return ProcessOption(new SettingAccessor(setting)); }

		protected internal virtual string ProcessOption(SettingAccessor setting) { return ApplyConfigItem(setting); }

		public override void OnStatus(int code, string message) { OnErrorRaised(code, message); }

		public virtual void OnErrorRaised(int code, string message) { ReportError(code, message); }

		public virtual void ReportError(int code, string message) { base.OnStatus(code, message); }
	}
}
