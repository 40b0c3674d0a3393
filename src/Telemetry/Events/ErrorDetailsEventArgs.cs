/*
 * Hands an error code and its message to handlers; both are read-only outside the assembly.
 */
using System;

namespace Telemetry.Events {
	public class ErrorDetailsEventArgs :EventArgs {
		internal string Source;
		public int Code {
			get {return CodeValue;}
		}
		internal int CodeValue;
		public string Message {
			get {return MessageValue;}
		}
		internal string MessageValue;
	}
}
