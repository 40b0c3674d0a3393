/*
 * Provides a base for provider objects: shared error codes and text constants, process-wide
 * security settings in static fields, and per-instance state. Each instance holds a lock object,
 * two error slots, flags, a label and tag, and a ResultState that stores the charset mode and
 * encoding. Configuration strings go through ApplyConfigProperty into a ConfigItem and are
 * dispatched by ApplyConfigItem, where a bare name returns the current setting and "name=value"
 * changes it. Errors are recorded with SetLastError or SetPendingError and raised later by
 * ThrowPendingErrors, which clears each slot as it throws. The constructor must receive a non-null
 * lock object, because the error methods lock on it.
 */
namespace Certificates;

using System;
using System.Globalization;


internal class ConfigurableProvider: IDisposable {
	protected static bool PlatformSecurityEnabled;

	public const int ErrorNone       = 0;
	public const int ErrorInvalidEncoding  = 508;
	public const int ErrorInvalidKey        = 201;
	public const int ErrorInvalidArgument         = 202;
	public const int ErrorBadMode    = 285;
	public const int ErrorNotInitialized   = 301;
	public const int ErrorBufferTooSmall  = 303;
	public const int ErrorBadState = 304;
	public const int ErrorCryptoFailure = 305;
	public const int ErrorTimeout  = 306;
	public const int ErrorUnknown     = 4001;
	public const int ErrorInternal = 699;
	public const int ErrorRetry     = 700;
	public const int ErrorNotSupported = 702;
	public const int ErrorUnset = -1;

	protected internal const int OptionsDefault = 65536; // 0x10000
	protected internal const int OptionsLarge     = 1048576; // 0x100000
	protected internal const int OptionsHash      = 262144; // 0x40000
	protected internal const int OptionsLegacy = 65536;
	protected internal const int OptionsCompat      = 16384; // 0x4000

	public static byte[] EmptyBytes = new byte[] {  };

	public static char[] EmptyChars = new char[] {  };

	public const string EmptyText = "";

	public const int CarriageReturnCode        = 13;

	public const int LineFeedCode        = 10;

	public const string CarriageReturnText          = "\r";

	public const string LineFeedText      = "\n";

	public const string CrLfText      = "\r\n";

	public const string ColonText      = ":";

	public const int LevelOne      = 0x1;

	public const int LevelTwo      = 0x2;

	public const int LevelThree      = 0x3;

	public const int StageZero  = 0;

	public const int StageOne  = 1;

	public const int StageTwo  = 2;

	public const int StageThree  = 3;

	public const int StageFour = 4;

	public const int ChoiceZero    = 0;

	public const int ChoiceOne    = 1;

	public const int ChoiceTwo    = 2;

	public const int ChoiceThree    = 3;

	public const int ModeNone   = 0;

	public const int ModeDefault   = 0;

	public const int ModeOne   = 1;

	public const int ModeTwo   = 2;

	public const int ModeThree   = 3;

	public const int FlagOne   = 1;

	public const int FlagBasic   = 0x1;

	public const int FlagExtended   = 0x2;

	public const int FlagFour   = 0x4;

	public const int FlagEight   = 0x8;

	public const int FlagHigh   = unchecked(0x40000000);

	public const int SizeOne   = 0x1;

	public const int SizeTwo   = 0x2;

	public static byte[] CarriageReturnBytes = null;

	public static byte[] LineFeedBytes = null;

	public static byte[] CrLfBytes = null;

	public static byte[] DoubleCrLfBytes = null;

	public static string NewLine = null;

	public static byte[] NewLineBytes = null;

	public static string BackslashText = null;

	public static bool IsPlatformSecurityEnabled() {
		return PlatformSecurityEnabled;
	}

	public static bool IsPlatformSecurityUnsupported() {
		// Returns true only when the protected static flag is set and the process is not running
		// on Windows.
		if( !PlatformSecurityEnabled ) {
			return false;
		}
		if( IsWindows() ) {
			return false;
		}
		return true;
	}

	public static bool IsWindows() {
		return global::System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform( global::System.Runtime.InteropServices.OSPlatform.Windows );
	}

	public static bool IsMacOS() {
		return global::System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform( global::System.Runtime.InteropServices.OSPlatform.OSX );
	}

	public static void SetPlatformSecurityApi( bool enable ) {
		// Any request to enable throws the not-supported exception in both branches, so only false
		// is ever stored.
		if( enable ) {
			string message = "The 'UsePlatformSecurityAPI' functionality is unavailable in current platform.";
			if( IsPlatformSecurityEnabled() ) {
				bool ok = IsWindows();
				throw new CngException( ConfigurableProvider.ErrorNotSupported, message );
			}
			throw new CngException( ConfigurableProvider.ErrorNotSupported, message );
		}
		UsePlatformSecurityApi = enable;
	}

	public bool ReadyFlag;

	protected internal CngException LastError;

	protected internal CngException PendingError;

	protected internal bool IsDisposed;

	protected internal object SyncRoot;

	/// <summary>
	/// Static field initializers run before this body, so the values assigned here win. The end
	/// state is: platform API off, FIPS off, weak algorithms and key lengths allowed, and
	/// RngAlgorithm 1.
	/// </summary>
	static ConfigurableProvider() {
		CarriageReturnBytes = new byte[1];
		LineFeedBytes = new byte[1];
		CrLfBytes = new byte[2];
		DoubleCrLfBytes = new byte[4];
		UsePlatformSecurityApi = true;
		UseFipsCompliance = false;
		AllowWeakAlgorithms = true;
		AllowWeakKeyLengths = true;
		RngAlgorithm = 1;
		ConfigurableProvider.CarriageReturnBytes[0] = ConfigurableProvider.CarriageReturnCode;
		ConfigurableProvider.LineFeedBytes[0] = ConfigurableProvider.LineFeedCode;
		ConfigurableProvider.CrLfBytes[0] = ConfigurableProvider.CarriageReturnCode;
		ConfigurableProvider.CrLfBytes[1] = ConfigurableProvider.LineFeedCode;
		ConfigurableProvider.DoubleCrLfBytes[0] = ConfigurableProvider.CarriageReturnCode;
		ConfigurableProvider.DoubleCrLfBytes[1] = ConfigurableProvider.LineFeedCode;
		ConfigurableProvider.DoubleCrLfBytes[2] = ConfigurableProvider.CarriageReturnCode;
		ConfigurableProvider.DoubleCrLfBytes[3] = ConfigurableProvider.LineFeedCode;
		ConfigurableProvider.NewLine = CrLfText;
		// Built through the helper from the CR LF text, so it should hold the same two codes as
		// CrLfBytes.
		ConfigurableProvider.NewLineBytes = ByteArrayHelper.GetBytes( NewLine );
		ConfigurableProvider.BackslashText = "\\";
		PlatformSecurityEnabled = false;
		UsePlatformSecurityApi = false;
	}

	public void SetFlag( bool enable ) {
		if( enable ) {
			// Only bit 0 changes; SetFlags replaces every bit at once.
			Flags |= 1;
		}
		else {
			Flags &= ~1;
		}
	}

	public void SetFlags( int flags ) {
		Flags = flags;
	}

	public bool IsFlagged() {
		// Returns true when any flag bit is set or when the static platform API switch is off.
		if( Flags != 0 || !ConfigurableProvider.UsePlatformSecurityApi ) {
			return true;
		}
		return false;
	}

	public virtual void SetLabel( string label ) {
		Label = label;
	}

	public string GetLabel() {
		return Label;
	}

	public void SetTag( string tag ) {
		Tag = tag;
	}

	public string GetTag() {
		return Tag;
	}

	/// <summary>
	/// Created by its initializer before the constructor body runs, so the SetCharsetMode call in
	/// the constructor already has a state to write to.
	/// </summary>
	protected internal ResultState State = new ResultState( false );

	protected internal int Flags;

	protected internal string Label = "";

	protected internal string Tag = "";

	protected internal ConfigurableProvider( object syncRoot ) {
		// The lock object is set before anything else, because the error methods lock on it. The
		// virtual GetDefaultCharsetMode and SetCharsetMode calls run derived overrides before the
		// derived constructor body has run.
		SetSyncRoot( syncRoot );
		SetCharsetMode(GetDefaultCharsetMode());
	}

	~ConfigurableProvider() {
		try {
			// Exceptions from disposal are swallowed here, so a failing DisposeManaged cannot
			// escape from finalization.
			Dispose();
			return;
		}
		catch( Exception ) {
		}
	}

	public ResultState GetState() {
		return State;
	}

	public void Dispose() {
		try {
			// The argument is true only on the first call, because IsDisposed is set afterwards.
			// The finally block marks the object disposed and suppresses finalization even if
			// DisposeManaged throws.
			DisposeManaged(!IsDisposed);
		}
		finally {
			IsDisposed = true;
			GC.SuppressFinalize( this );
		}
	}

	public virtual void DisposeManaged( bool disposing ) {
	}

	public object GetSyncRoot() {
		return SyncRoot;
	}

	public virtual void SetSyncRoot( object syncRoot ) {
		if( syncRoot == null ) {
			throw new CngException( ConfigurableProvider.ErrorInvalidArgument, "Synchronization object cannot be null." );
		}
		SyncRoot = syncRoot;
	}

	protected internal virtual int GetDefaultCharsetMode() {
		// Returns mode 1 only when the helper's default encoding reports code page 932, and 0 for
		// any other code page.
		if( ( ByteArrayHelper.GetDefaultEncoding() ).CodePage == 932 ) {
			return 1;
		}
		return 0;
	}

	public virtual void OnReset( bool value ) {
	}

	public virtual bool IsInitialized() {
		return false;
	}

	public virtual void SetCharsetMode( int mode ) {
		State.SetCharsetMode( mode );
	}

	public virtual int GetCharsetMode() {
		return State.GetCharsetMode();
	}

	public virtual void SetEncoding( string encoding ) {
		State.SetEncoding( encoding );
	}

	public virtual string GetEncoding() {
		return State.GetEncoding();
	}

	public virtual void SetLastError( Exception error ) {
		lock( SyncRoot ) {
			// Passing null clears the slot. Otherwise the first error recorded is kept until
			// cleared, later ones are ignored, and a non-CngException is wrapped.
			if( error == null ) {
				LastError = null;
			}
			else if( LastError == null ) {
				if( error is CngException ) {
					LastError = (CngException)error;
				}
				else {
					LastError = new CngException( error );
				}
			}
		}
	}

	protected internal CngException GetLastError() {
		return LastError;
	}

	protected internal void ThrowPendingErrors() {
		lock( SyncRoot ) {
			// LastError is checked first. If both slots are set, only LastError is thrown and
			// cleared, and PendingError waits for the next call.
			if( LastError != null ) {
				try {
					throw LastError;
				}
				finally {
					LastError = null;
				}
			}
			if( PendingError != null ) {
				try {
					throw PendingError;
				}
				finally {
					PendingError = null;
				}
			}
		}
	}

	public void SetPendingError( CngException error ) {
		PendingError = error;
	}

	/// <summary>
	/// A bare name returns the current value as text, such as "True", "False", the encoding or a
	/// number. "name=value" applies the change and returns "". Names are compared without the
	/// bracket argument, so "charset[x]=utf-8" is handled as charset. Unknown names throw with the
	/// invalid-argument code.
	/// </summary>
	protected internal virtual string ApplyConfigItem( ConfigItem item ) {
		if( item.NameEquals( "UsePlatformSecurityAPI" ) ) {
			if( item.IsBareName() ) {
				if( UsePlatformSecurityApi ) {
					return "True";
				}
				return "False";
			}
			// Setting "UsePlatformSecurityAPI=true" throws, because SetPlatformSecurityApi rejects
			// true.
			ConfigurableProvider.SetPlatformSecurityApi( item.GetBoolValue() );
		}
		else if( item.NameEquals( "UseInternalSecurityAPI" ) || item.NameEquals( "UseManagedSecurityAPI" ) ) {
			if( item.IsBareName() ) {
				if( !UsePlatformSecurityApi ) {
					return "True";
				}
				return "False";
			}
			// These two names store the inverse: "UseManagedSecurityAPI=false" asks to enable the
			// platform API and so throws, while "=true" turns it off.
			ConfigurableProvider.SetPlatformSecurityApi( !item.GetBoolValue() );
		}
		else if( item.NameEquals( "UseFIPSCompliantAPI" ) ) {
			if( item.IsBareName() ) {
				if( ConfigurableProvider.UseFipsCompliance ) {
					return "True";
				}
				return "False";
			}
			ConfigurableProvider.UseFipsCompliance = item.GetBoolValue();
			// The new static value is passed on to CryptoProvider, so its FIPS mode follows this
			// setting.
			CryptoProvider.SetFipsMode( ConfigurableProvider.UseFipsCompliance );
		}
		else if( item.NameEquals( "CryptoProvider" ) ) {
			if( item.IsBareName() ) {
				return CryptoProvider.GetDefaultProvider().GetProviderName();
			}
			CryptoProvider.SetDefaultProvider( item.GetValue() );
		}
		else if( item.NameEquals( "charset" ) || item.NameEquals( "encoding" ) ) {
			if( item.IsBareName() ) {
				return GetEncoding();
			}
			SetEncoding( item.GetRawValue() );
		}
		else if( item.NameEquals( "charsetmode" ) ) {
			if( item.IsBareName() ) {
				return GetCharsetMode().ToString();
			}
			SetCharsetMode( item.GetIntValue() );
		}
		else if( item.NameEquals( "AllowWeakAlgorithms" ) ) {
			if( item.IsBareName() ) {
				if( AllowWeakAlgorithms ) {
					return "True";
				}
				return "False";
			}
			AllowWeakAlgorithms = item.GetBoolValue();
		}
		else if( item.NameEquals( "AllowWeakKeyLengths" ) ) {
			if( item.IsBareName() ) {
				if( ConfigurableProvider.AllowWeakKeyLengths ) {
					return "True";
				}
				return "False";
			}
			ConfigurableProvider.AllowWeakKeyLengths = item.GetBoolValue();
		}
		else if( item.NameEquals( "RNGAlgorithm" ) ) {
			if( item.IsBareName() ) {
				return RngAlgorithm.ToString();
			}
			RngAlgorithm = item.GetIntValue();
		}
		else {
			throw new CngException( ConfigurableProvider.ErrorInvalidArgument, "Unknown config property name \"" + item.GetName() + "\"." );
		}
		return "";
	}

	public virtual string ApplyConfigProperty( string setting ) {
		// The item is parsed without unescaping, so backslash sequences in quoted values are kept
		// as they are.
		return ApplyConfigItem( new ConfigItem( setting ) );
	}

	public virtual void NotifyError( CngException error ) {
		if( error != null ) {
			// A null error is reported as code 0 with "OK".
			OnStatus( error.GetCode(), error.GetMessage() );
		}
		else {
			OnStatus( 0, "OK" );
		}
	}

	public virtual void OnStatus( int code, string message ) {
	}

	public virtual int GetLength( string text ) {
		return text.Length;
	}

	public virtual int CompareOrdinal( string first, string second ) {
		return String.CompareOrdinal( first, second );
	}

	public virtual int CompareIgnoreCase( string first, string second ) {
		// Both strings are lower-cased with the invariant culture and then compared ordinally
		// through the virtual CompareOrdinal, so overriding that method also changes this one.
		return CompareOrdinal( first.ToLower( CultureInfo.InvariantCulture ), second.ToLower( CultureInfo.InvariantCulture ) );
	}

	public virtual int CompareIgnoreCaseLimited( string first, string second, int limit ) {
		// Each string is cut to at most limit characters after lower-casing. "ABCdef" and "abcxyz"
		// with limit 3 both become "abc" and compare equal.
		int firstLength = Math.Min( first.Length, limit );
		int secondLength = Math.Min( second.Length, limit );
		return CompareOrdinal( ByteArrayHelper.Substring( first.ToLower( CultureInfo.InvariantCulture ), 0, firstLength ), ByteArrayHelper.Substring( second.ToLower( CultureInfo.InvariantCulture ), 0, secondLength ) );
	}

	public virtual int CompareOrdinalLimited( string first, string second, int limit ) {
		int firstLength = Math.Min( first.Length, limit );
		int secondLength = Math.Min( second.Length, limit );
		return CompareOrdinal( ByteArrayHelper.Substring( first, 0, firstLength ), ByteArrayHelper.Substring( second, 0, secondLength ) );
	}

	public int ParseInt( string text ) {
		if( text == null || text.Length == 0 ) {
			return 0;
		}
		int start = 0;
		int end;
		// A leading sign is skipped only while scanning for digits.
		if( '-' == text[0] ) {
			start++;
		}
		else if( '+' == text[0] ) {
			start++;
		}
		end = start;
		// The scan stops at the first non-digit, so trailing text is ignored.
		while( end < text.Length ) {
			if( text[end] < '0' || text[end] > '9' ) {
				break;
			}
			end++;
		}
		try {
			// Only a minus sign is put back into the parsed text; a plus sign is left out.
			// "-42abc" parses "-42" to -42, and "+7" parses "7".
			if( '-' == text[0] ) {
				start--;
			}
			return int.Parse( ByteArrayHelper.Substring( text, start, end ) );
		}
		catch( Exception ) {
		}
		// Reached when no digits follow, as in "abc", or when the value overflows int, as with
		// "99999999999"; both give 0.
		return 0;
	}

	public int ParseIntOrZero( string text ) {
		return ParseInt( text );
	}

	/// <summary>
	/// Works the same way as ParseInt but with long range, so "-42abc" gives -42 and overflow or no
	/// digits gives 0.
	/// </summary>
	public long ParseLong( string text ) {
		if( text == null || text.Length == 0 ) {
			return 0;
		}
		int start = 0;
		int end;
		if( '-' == text[0] ) {
			start++;
		}
		else if( '+' == text[0] ) {
			start++;
		}
		end = start;
		while( end < text.Length ) {
			if( text[end] < '0' || text[end] > '9' ) {
				break;
			}
			end++;
		}
		try {
			if( '-' == text[0] ) {
				start--;
			}
			return long.Parse( ByteArrayHelper.Substring( text, start, end ) );
		}
		catch( Exception ) {
		}
		return 0;
	}

	public static string BoolToString( bool value ) {
		// Returns "1" or "0" rather than "True"/"False"; ApplyConfigItem writes its own words
		// instead.
		if( !value ) {
			return "0";
		}
		return "1";
	}

	public static string IntToString( int value ) {
		return value.ToString();
	}

	public static string PassThroughString( string value ) {
		return value;
	}

	/// <summary>
	/// Process-wide, so a change made through any instance affects every instance.
	/// </summary>
	public static bool UsePlatformSecurityApi = false;

	public static bool UseFipsCompliance = false;

	protected internal static bool AllowWeakAlgorithms = false;

	protected internal static bool AllowWeakKeyLengths = false;

	protected internal static int RngAlgorithm;
}
