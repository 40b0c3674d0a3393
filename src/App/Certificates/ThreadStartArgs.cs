/*
 * Thread-start event data: name, owner and creation time are read-only publicly, while stack base,
 * stack limit and priority are settable; the process name has no accessor.
 */
namespace App.Certificates {
using System;

public class ThreadStartArgs : EventArgs {
	internal IntPtr StackBaseValue = IntPtr.Zero;
	internal string ProcessNameText;
	public string ThreadName {
		get {
			return ThreadNameValue;
		}
	}
	internal string ThreadNameValue;
	public string ThreadOwner {
		get {
			return ThreadOwnerValue;
		}
	}
	internal string ThreadOwnerValue;
	public long CreateTime {
		get {
			return CreateTimeValue;
		}
	}
	internal long CreateTimeValue;
	public IntPtr StackBase {
		get {
			return StackBaseValue;
		}
		set {
			StackBaseValue = value;
		}
	}
	internal IntPtr StackLimitValue = IntPtr.Zero;
	/// <summary>
	/// No check ties StackLimit to StackBase; each setter stores its value as given.
	/// </summary>
	public IntPtr StackLimit {
		get {
			return StackLimitValue;
		}
		set {
			StackLimitValue = value;
		}
	}
	public int Priority {
		get {
			return PriorityValue;
		}
		set {
			PriorityValue = value;
		}
	}
	internal int PriorityValue;
}
}
