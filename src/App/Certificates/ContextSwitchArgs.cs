/*
 * Context-switch event data: SwitchTime, WaitTime and ReadyTime are read-only to outside callers
 * and are filled through internal fields, while OldThreadId can also be set publicly.
 */
namespace App.Certificates {
using System;

public class ContextSwitchArgs : EventArgs {
	/// <summary>
	/// No property exposes this text, so only code inside the assembly sees it.
	/// </summary>
	internal string WaitReasonText;
	public long SwitchTime {
		get {
			return SwitchTimeValue;
		}
	}
	internal long SwitchTimeValue;
	public long WaitTime {
		get {
			return WaitTimeValue;
		}
	}
	internal long WaitTimeValue;
	public long ReadyTime {
		get {
			return ReadyTimeValue;
		}
	}
	internal long ReadyTimeValue;
	public int OldThreadId {
		get {
			return OldThreadIdValue;
		}
		set {
			OldThreadIdValue = value;
		}
	}
	internal int OldThreadIdValue;
}
}
