/*
 * Thread-exit event data: exit reason, exit time and user time are read-only publicly, while
 * context address, start address and exit code are settable.
 */
namespace App.Certificates {
using System;

public class ThreadExitArgs : EventArgs {
	/// <summary>
	/// No property exposes the thread name.
	/// </summary>
	internal string ThreadNameText;
	internal IntPtr ContextValue = IntPtr.Zero;
	public string ExitReason {
		get {
			return ExitReasonValue;
		}
	}
	internal string ExitReasonValue;
	public long ExitTime {
		get {
			return ExitTimeValue;
		}
	}
	internal long ExitTimeValue;
	public long UserTime {
		get {
			return UserTimeValue;
		}
	}
	internal long UserTimeValue;
	/// <summary>
	/// Backed by ContextValue; StartAddress likewise uses StartValue, so the property names differ
	/// from their fields.
	/// </summary>
	public IntPtr ContextAddress {
		get {
			return ContextValue;
		}
		set {
			ContextValue = value;
		}
	}
	internal IntPtr StartValue = IntPtr.Zero;
	public IntPtr StartAddress {
		get {
			return StartValue;
		}
		set {
			StartValue = value;
		}
	}
	public int ExitCode {
		get {
			return ExitCodeValue;
		}
		set {
			ExitCodeValue = value;
		}
	}
	internal int ExitCodeValue;
}
}
