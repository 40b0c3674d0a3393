/*
 * Process-exit event data in which only Flags has a public setter; handle, exit code, parent
 * handle and parent id are filled through internal fields, and the image name has no public
 * accessor.
 */
namespace App.Certificates {
using System;

public class ProcessExitArgs : EventArgs {
	internal string ImageNameText;
	public IntPtr ProcessHandle {
		get {
			return ProcessHandleValue;
		}
	}
	internal IntPtr ProcessHandleValue = IntPtr.Zero;
	public int ExitCode {
		get {
			return ExitCodeValue;
		}
	}
	internal int ExitCodeValue;
	public IntPtr ParentHandle {
		get {
			return ParentHandleValue;
		}
	}
	internal IntPtr ParentHandleValue = IntPtr.Zero;
	public int ParentId {
		get {
			return ParentIdValue;
		}
	}
	internal int ParentIdValue;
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
