/*
 * Describes a window whose title, width and height are read-only to handlers, and whose handle,
 * context and state they can set.
 */
using System;

namespace Telemetry.Events {
	public class WindowEventArgs :EventArgs {
		internal string Owner;
		public string Title {
			get {return TitleValue;}
		}
		internal string TitleValue;
		/// <summary>
		/// Width and Height are longs here, while RecordEventArgs uses ints for the same names.
		/// </summary>
		public long Width {
			get {return WidthValue;}
		}
		internal long WidthValue;
		public long Height {
			get {return HeightValue;}
		}
		internal long HeightValue;
		public IntPtr Handle {
			set {HandleValue = value;}
			get {return HandleValue;}
		}
		internal IntPtr HandleValue = IntPtr.Zero;
		public IntPtr Context {
			set {ContextValue = value;}
			get {return ContextValue;}
		}
		internal IntPtr ContextValue = IntPtr.Zero;
		public int State {
			set {StateValue = value;}
			get {return StateValue;}
		}
		internal int StateValue;
	}
}
