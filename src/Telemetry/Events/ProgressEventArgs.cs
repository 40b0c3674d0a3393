/*
 * Reports progress as a byte count, plus a status text and a step number that handlers may
 * overwrite.
 */
using System;

namespace Telemetry.Events {
	public class ProgressEventArgs :EventArgs {
		internal string Owner;
		/// <summary>
		/// BytesTransferred reads the field named BytesValue, so the assembly sets it through that
		/// name.
		/// </summary>
		public long BytesTransferred {
			get {return BytesValue;}
		}
		internal long BytesValue;
		public string Status {
			set {StatusValue = value;}
			get {return StatusValue;}
		}
		internal string StatusValue;
		public int Step {
			set {StepValue = value;}
			get {return StepValue;}
		}
		internal int StepValue;
	}
}
