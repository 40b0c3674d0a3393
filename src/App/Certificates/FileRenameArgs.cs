/*
 * Rename event data: NewName is read-only publicly, Flags is settable, and the old name has no
 * public accessor.
 */
namespace App.Certificates {
using System;

public class FileRenameArgs : EventArgs {
	internal string OldNameValue;
	public string NewName {
		get {
			return NewNameValue;
		}
	}
	internal string NewNameValue;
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
