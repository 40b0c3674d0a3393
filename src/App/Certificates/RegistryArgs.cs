/*
 * Registry event data: key name and start and end times are read-only publicly, while key object,
 * value object and status are settable; the key path has no accessor.
 */
namespace App.Certificates {
using System;

public class RegistryArgs : EventArgs {
	internal IntPtr KeyObjectValue = IntPtr.Zero;
	internal string KeyPathText;
	public string KeyName {
		get {
			return KeyNameValue;
		}
	}
	internal string KeyNameValue;
	/// <summary>
	/// Start and end are raw longs; no duration is derived here.
	/// </summary>
	public long StartTime {
		get {
			return StartTimeValue;
		}
	}
	internal long StartTimeValue;
	public long EndTime {
		get {
			return EndTimeValue;
		}
	}
	internal long EndTimeValue;
	public IntPtr KeyObject {
		get {
			return KeyObjectValue;
		}
		set {
			KeyObjectValue = value;
		}
	}
	internal IntPtr ValueObjectValue = IntPtr.Zero;
	public IntPtr ValueObject {
		get {
			return ValueObjectValue;
		}
		set {
			ValueObjectValue = value;
		}
	}
	public int Status {
		get {
			return StatusValue;
		}
		set {
			StatusValue = value;
		}
	}
	internal int StatusValue;
}
}
