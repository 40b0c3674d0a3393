/*
 * Reports an operation on a file path. Path and Length are read-only to handlers, while the
 * deleted flag, target, position, handles and Code can be rewritten by them.
 */
using System;

namespace Telemetry.Events {
	public class FileOperationEventArgs :EventArgs {
		/// <summary>
		/// Source is internal with no property and is null until set in the assembly.
		/// </summary>
		internal string Source;
		public string Path {
			get {return PathValue;}
		}
		internal string PathValue;
		public bool IsDeleted {
			set {IsDeletedValue = value;}
			get {return IsDeletedValue;}
		}
		internal bool IsDeletedValue;
		public string Target {
			set {TargetValue = value;}
			get {return TargetValue;}
		}
		internal string TargetValue;
		/// <summary>
		/// Position is settable but Length is not, so a handler can move Position past Length
		/// without any check here.
		/// </summary>
		public long Position {
			set {PositionValue = value;}
			get {return PositionValue;}
		}
		internal long PositionValue;
		public long Length {
			get {return LengthValue;}
		}
		internal long LengthValue;
		/// <summary>
		/// The handle, context and cookie start at IntPtr.Zero.
		/// </summary>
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
		public IntPtr Cookie {
			set {CookieValue = value;}
			get {return CookieValue;}
		}
		internal IntPtr CookieValue = IntPtr.Zero;
		public int Code {
			set {CodeValue = value;}
			get {return CodeValue;}
		}
		internal int CodeValue;
	}
}
