/*
 * Describes a query and its paging window. The query text, offset, limit, cached and final flags
 * and elapsed time are read-only to handlers, while Handle, Context and Count are writable.
 */
using System;

namespace Telemetry.Events {
	public class QueryEventArgs :EventArgs {
		internal string Owner;
		public string Query {
			get {return QueryValue;}
		}
		internal string QueryValue;
		public long Offset {
			get {return OffsetValue;}
		}
		internal long OffsetValue;
		public long Limit {
			get {return LimitValue;}
		}
		internal long LimitValue;
		public bool IsCached {
			get {return IsCachedValue;}
		}
		internal bool IsCachedValue;
		public bool IsFinal {
			get {return IsFinalValue;}
		}
		internal bool IsFinalValue;
		public long Elapsed {
			get {return ElapsedValue;}
		}
		internal long ElapsedValue;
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
		/// <summary>
		/// Count is an int while Limit is a long, and nothing here keeps Count within Limit.
		/// </summary>
		public int Count {
			set {CountValue = value;}
			get {return CountValue;}
		}
		internal int CountValue;
	}
}
