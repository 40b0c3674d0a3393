/*
 * Carries a piece of stream text with its line, column, offset and handle, all read-only to
 * handlers. Cookie, Context and Flags can be written back.
 */
using System;

namespace Telemetry.Events {
	public class StreamEventArgs :EventArgs {
		internal string Owner;
		public string Text {
			get {return TextValue;}
		}
		internal string TextValue;
		public int Line {
			get {return LineValue;}
		}
		internal int LineValue;
		public IntPtr Handle {
			get {return HandleValue;}
		}
		internal IntPtr HandleValue = IntPtr.Zero;
		public int Column {
			get {return ColumnValue;}
		}
		internal int ColumnValue;
		/// <summary>
		/// Offset is a long while Line and Column are ints, and each is stored without reference to
		/// the others.
		/// </summary>
		public long Offset {
			get {return OffsetValue;}
		}
		internal long OffsetValue;
		public IntPtr Cookie {
			set {CookieValue = value;}
			get {return CookieValue;}
		}
		internal IntPtr CookieValue = IntPtr.Zero;
		public IntPtr Context {
			set {ContextValue = value;}
			get {return ContextValue;}
		}
		internal IntPtr ContextValue = IntPtr.Zero;
		public int Flags {
			set {FlagsValue = value;}
			get {return FlagsValue;}
		}
		internal int FlagsValue;
	}
}
