/*
 * Process-creation event data: command line, creation and start times, parent id and user time are
 * read-only publicly, while process handle, parent handle and flags are settable.
 * ProcessCreateArgsPool reuses instances without resetting their fields.
 */
namespace App.Certificates {
using System;

public class ProcessCreateArgs : EventArgs {
	internal IntPtr ProcessHandleValue = IntPtr.Zero;
	/// <summary>
	/// No property exposes the image name.
	/// </summary>
	internal string ImageNameText;
	public string CommandLine {
		get {
			return CommandLineValue;
		}
	}
	internal string CommandLineValue;
	/// <summary>
	/// Times are stored as raw long values with no conversion.
	/// </summary>
	public long CreateTime {
		get {
			return CreateTimeValue;
		}
	}
	internal long CreateTimeValue;
	public long StartTime {
		get {
			return StartTimeValue;
		}
	}
	internal long StartTimeValue;
	public int ParentId {
		get {
			return ParentIdValue;
		}
	}
	internal int ParentIdValue;
	public long UserTime {
		get {
			return UserTimeValue;
		}
	}
	internal long UserTimeValue;
	public IntPtr ProcessHandle {
		get {
			return ProcessHandleValue;
		}
		set {
			ProcessHandleValue = value;
		}
	}
	internal IntPtr ParentHandleValue = IntPtr.Zero;
	public IntPtr ParentHandle {
		get {
			return ParentHandleValue;
		}
		set {
			ParentHandleValue = value;
		}
	}
	public int Flags {
		get {
			return FlagsValue;
		}
		set {
			FlagsValue = value;
		}
	}
	internal int FlagsValue;
}
}
