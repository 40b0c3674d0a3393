/*
 * Exposes one header key/value pair as read-only, with a writable Handle and Count for handlers.
 */
using System;

namespace Telemetry.Events {
	public class HeaderEventArgs :EventArgs {
		/// <summary>
		/// Owner stays internal with no property and is null until set.
		/// </summary>
		internal string Owner;
		public string Key {
			get {return KeyValue;}
		}
		internal string KeyValue;
		public string Value {
			get {return ValueValue;}
		}
		internal string ValueValue;
		public IntPtr Handle {
			set {HandleValue = value;}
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
