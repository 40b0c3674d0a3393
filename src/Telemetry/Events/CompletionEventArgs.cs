/*
 * Reports the end of an operation. The handle, code, context and retry count are read-only to
 * handlers; only Priority can be changed by them.
 */
using System;

namespace Telemetry.Events {
	public class CompletionEventArgs :EventArgs {
		/// <summary>
		/// Owner is internal with no property and stays null until set in the assembly.
		/// </summary>
		internal string Owner;
		public IntPtr Handle {
			get {return HandleValue;}
		}
		internal IntPtr HandleValue = IntPtr.Zero;
		public int Code {
			get {return CodeValue;}
		}
		internal int CodeValue;
		public IntPtr Context {
			get {return ContextValue;}
		}
		internal IntPtr ContextValue = IntPtr.Zero;
		public int Retries {
			get {return RetriesValue;}
		}
		internal int RetriesValue;
		public int Priority {
			set {PriorityValue = value;}
			get {return PriorityValue;}
		}
		internal int PriorityValue;
	}
}
