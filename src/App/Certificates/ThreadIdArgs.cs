/*
 * Event data with a settable thread id and an internal-only process name.
 */
namespace App.Certificates {
using System;

public class ThreadIdArgs : EventArgs {
	internal string ProcessNameText;
	public int ThreadId {
		get {
			return ThreadIdValue;
		}
		set {
			ThreadIdValue = value;
		}
	}
	internal int ThreadIdValue;
}
}
