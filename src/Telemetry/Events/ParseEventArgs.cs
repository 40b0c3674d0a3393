/*
 * Reports parser state. Handle, line, column, context and depth are read-only to handlers, while
 * validity, offset, length, position, cookie and flags can be changed by them.
 */
using System;

namespace Telemetry.Events {
	public class ParseEventArgs :EventArgs {
		internal string Owner;
		public IntPtr Handle {
			get {return HandleValue;}
		}
		internal IntPtr HandleValue = IntPtr.Zero;
		public int Line {
			get {return LineValue;}
		}
		internal int LineValue;
		public int Column {
			get {return ColumnValue;}
		}
		internal int ColumnValue;
		/// <summary>
		/// IsValid defaults to false, so an event raised without setting it reads as invalid.
		/// </summary>
		public bool IsValid {
			set {IsValidValue = value;}
			get {return IsValidValue;}
		}
		internal bool IsValidValue;
		/// <summary>
		/// Offset, Length and Position are separate longs, and nothing here checks one against
		/// another.
		/// </summary>
		public long Offset {
			set {OffsetValue = value;}
			get {return OffsetValue;}
		}
		internal long OffsetValue;
		public long Length {
			set {LengthValue = value;}
			get {return LengthValue;}
		}
		internal long LengthValue;
		public long Position {
			set {PositionValue = value;}
			get {return PositionValue;}
		}
		internal long PositionValue;
		public IntPtr Context {
			get {return ContextValue;}
		}
		internal IntPtr ContextValue = IntPtr.Zero;
		/// <summary>
		/// Depth is filled only inside the assembly.
		/// </summary>
		public int Depth {
			get {return DepthValue;}
		}
		internal int DepthValue;
		public IntPtr Cookie {
			set {CookieValue = value;}
			get {return CookieValue;}
		}
		internal IntPtr CookieValue = IntPtr.Zero;
		public int Flags {
			set {FlagsValue = value;}
			get {return FlagsValue;}
		}
		internal int FlagsValue;
	}
}
