/*
 * Passes a change-notification request to handlers. Path and Total are read-only, while recursion,
 * filter, seconds, limit, the three handles and Code can be rewritten through the same object.
 */
using System;

namespace Telemetry.Events {
	public class ChangeNotifyEventArgs :EventArgs {
		/// <summary>
		/// Source is internal and has no accessor; it is null until code in the assembly sets it.
		/// </summary>
		internal string Source;
		public string Path {
			get {return PathValue;}
		}
		internal string PathValue;
		public bool IsRecursive {
			set {IsRecursiveValue = value;}
			get {return IsRecursiveValue;}
		}
		internal bool IsRecursiveValue;
		public string Filter {
			set {FilterValue = value;}
			get {return FilterValue;}
		}
		internal string FilterValue;
		public long Seconds {
			set {SecondsValue = value;}
			get {return SecondsValue;}
		}
		internal long SecondsValue;
		public long Limit {
			set {LimitValue = value;}
			get {return LimitValue;}
		}
		/// <summary>
		/// Limit and Total are separate fields. Nothing here clamps Total to Limit or compares the
		/// two.
		/// </summary>
		internal long LimitValue;
		public long Total {
			get {return TotalValue;}
		}
		internal long TotalValue;
		public IntPtr Handle {
			set {HandleValue = value;}
			get {return HandleValue;}
		}
		/// <summary>
		/// The IntPtr.Zero initializers match the default value, so an unset handle, cookie or
		/// context reads as zero.
		/// </summary>
		internal IntPtr HandleValue = IntPtr.Zero;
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
		public int Code {
			set {CodeValue = value;}
			get {return CodeValue;}
		}
		internal int CodeValue;
	}
}
