using System;
using Certificates;

namespace Sftp
{
	/// <summary>
	/// Certificates.ConfigurableProvider (component base and static defaults) under the names that
	/// the callers in this folder use. A hook that the subclasses here override under several
	/// names is one chain of virtual calls, so each override is reached from the base's call.
	/// </summary>
	internal class ConnectionDefaults : ConfigurableProvider
	{
		protected internal ConnectionDefaults(object syncRoot) : base(syncRoot) {}

		/// <summary>The code of "Functionality not available" and "Not implemented".</summary>
		public const int NotAvailableErrorCode = ErrorNotSupported;
		public const int UnsupportedError = ErrorNotSupported;
		public const int FeatureUnavailableError = ErrorNotSupported;
		/// <summary>The certificate store flag that opens only an existing store (0x4000).</summary>
		public const int OpenExistingStoreFlag = OptionsCompat;
		/// <summary>The code of a key format refused in FIPS compliance mode.</summary>
		public const int UnsupportedKeyErrorCode = 4001;
		/// <summary>The code of a PBES1 algorithm refused in FIPS mode, passed on unchanged.</summary>
		public const int FipsPbes1ErrorCode = 9999;
		/// <summary>The code of a file that cannot be read.</summary>
		public const int FileReadError = 305;

		public static byte[] NoBytes { get { return EmptyBytes; } }

		public static byte[] EmptyByteArray { get { return EmptyBytes; } }

		public static byte[] DefaultSendBuffer { get { return EmptyBytes; } }

		public static byte[] CrlfBytes { get { return CrLfBytes; } }

		public static byte[] LfBytes { get { return LineFeedBytes; } }

		public static new byte[] NewLine { get { return LineFeedBytes; } }

		public static byte[] DefaultFileNameEncoding { get { return NewLineBytes; } }

		public static byte[] DefaultServerEol { get { return NewLineBytes; } }

		public static byte[] DefaultNewline { get { return CrLfBytes; } }

		public static byte[] DefaultLocalEol { get { return CrLfBytes; } }

		public static string Backslash { get { return BackslashText; } }

		public static bool DefaultCipherSet { get { return UseFipsCompliance; } }

		public static int RandomGeneratorType { get { return RngAlgorithm; } }

		public static bool AllowShortKeys { get { return AllowWeakKeyLengths; } }

		public static bool FipsMode { get { return UseFipsCompliance; } }

		public static bool FipsEnabled { get { return UseFipsCompliance; } }

		public static bool UseFips { get { return UseFipsCompliance; } set { UseFipsCompliance = value; } }

		public static bool UsePlatformSsl { get { return UsePlatformSecurityApi; } set { UsePlatformSecurityApi = value; } }

		public static bool UseCng { get { return UsePlatformSecurityApi; } }

		public static bool UseSystemApi { get { return UsePlatformSecurityApi; } }

		public static bool IsWindowsPlatform() { return IsWindows(); }

		public static bool _IL() { return IsWindows(); }

		public static bool IsStoreListAvailable() { return IsWindows(); }

		public static bool SkipIntermediateStores() { return IsMacOS(); }

		public static bool IsMonoRuntime() { return Type.GetType("Mono.Runtime") != null; }

		public static string Crlf { get { return CrLfText; } }

		public const int UnsupportedOperationError = ErrorNotSupported;

		public const int NotSupportedErrorCode = ErrorNotSupported;

		public const int InterruptedError = 114;

		public const int FileOpenError = 303;

		public const int FileOpenErrorCode = 303;

		public const int StreamReadError = 304;

		public const int FileWriteError = 305;

		protected internal CryptoException lastError { get { return LastError; } }

		/// <summary>
		/// The TLS provider flags (bit 0 internal TLS, bit 1 TLS 1.3, bit 3 the provider choice),
		/// which UseInternalSsl and SetPlatformTlsMode read and set.
		/// </summary>
		protected internal int sslFlags { get { return Flags; } set { Flags = value; } }

		protected internal CngException pendingError { get { return PendingError; } set { PendingError = value; } }

		/// <summary>
		/// Raises the error event for an error that does not end the current call.
		/// </summary>
		public void ReportError(Exception error) { FireError(CryptoException.GetErrorCode(error), CryptoException.GetMessage(error)); }

		/// <summary>
		/// Events queued for the master thread; the components that queue any run them here.
		/// </summary>
		protected internal virtual void ProcessQueuedEvents() {}

		/// <summary>
		/// The object that subscribes to the component's events.
		/// </summary>
		public virtual void SetSubscriber(object subscriber) { Subscriber = subscriber; }

		protected internal object Subscriber;

		protected internal object SyncLock { get { return SyncRoot; } }

		protected internal object syncObject { get { return SyncRoot; } }

		protected internal object CloseEvent { get { return SyncRoot; } }

		protected internal bool isDisposed { get { return IsDisposed; } }

		public void _oPd(Exception error) { SetLastError(error); }

		protected internal void _fiA() { ThrowPendingErrors(); }

		public void _E1c(string encoding) { SetEncoding(encoding); }

		public string _je() { return GetEncoding(); }

		public bool UseInternalSsl() { return IsFlagged(); }

		public void SetUseInternalSsl(bool value) { SetFlag(value); }

		public void SetPlatformTlsMode(int flags) { SetFlags(flags); }

		public string Config(string setting) { return ApplyConfigProperty(setting); }

		public override string ApplyConfigProperty(string setting) { return GetOption(new ConfigAccessor(setting)); }

		protected internal virtual string GetOption(ConfigAccessor option) { return HandleOption(option); }

		protected internal virtual string HandleOption(ConfigAccessor option) { return ProcessRequest(option); }

		protected internal virtual string ProcessRequest(ConfigAccessor option) { return ProcessOption(option); }

		protected internal virtual string ProcessOption(ConfigAccessor option) { return GetOrSetOption(option); }

		protected internal virtual string GetOrSetOption(ConfigAccessor option) { return GetFeature(option); }

		protected internal virtual string GetFeature(ConfigAccessor option) { return ApplyConfigItem(option); }

		public override void DisposeManaged(bool disposing)
		{
			if (disposing)
			{
				OnRelease();
			}
			OnInterruptChanged(disposing);
		}

		/// <summary>
		/// Frees what the component holds outside the managed heap; runs on the first Dispose only.
		/// </summary>
		protected virtual void OnRelease() {}

		public virtual void OnInterruptChanged(bool disposing) { ClearState(disposing); }

		public virtual void ClearState(bool disposing) { Dispose(disposing); }

		public virtual void Dispose(bool disposing) { base.DisposeManaged(disposing); }

		public override void OnStatus(int code, string message) { FireError(code, message); }

		public virtual void FireError(int code, string message) { OnError(code, message); }

		public virtual void OnError(int code, string message) { base.OnStatus(code, message); }

		public virtual void SetGuiAvailable(bool value) { OnReset(value); }

		public virtual bool IsGuiAvailable() { return IsInitialized(); }
	}

	/// <summary>
	/// The same class under a second name, used for its empty array.
	/// </summary>
	internal class EmptyArrays : ConnectionDefaults
	{
		private EmptyArrays() : base(new object()) {}

		public static byte[] Bytes { get { return EmptyBytes; } }
	}
}
