/*
 * Announces received data. Description and Handle are read-only to handlers, and Count is
 * writable.
 */
using System;

namespace Telemetry.Events {
	public class DataReceivedEventArgs :EventArgs {
		/// <summary>
		/// Tag is internal, has no property and is null until set.
		/// </summary>
		internal string Tag;
		public string Description {
			get {return DescriptionValue;}
		}
		internal string DescriptionValue;
		public IntPtr Handle {
			get {return HandleValue;}
		}
		internal IntPtr HandleValue = IntPtr.Zero;
		public int Count {
			set {CountValue = value;}
			get {return CountValue;}
		}
		internal int CountValue;
	}
}
