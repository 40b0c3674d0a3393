/*
 * Thread-priority event data with a settable priority and an internal-only thread name.
 */
namespace App.Certificates {
using System;

public class PriorityArgs : EventArgs {
	internal string ThreadNameText;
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
