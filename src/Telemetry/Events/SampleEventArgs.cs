/*
 * Delivers statistics for one sample category. Minimum, maximum, mean, kind, handle, offset and
 * length are read-only to handlers, while Total, Rank, Context, Cookie and Flags can be written.
 */
using System;

namespace Telemetry.Events {
	public class SampleEventArgs :EventArgs {
		internal string Owner;
		public string Category {
			get {return CategoryValue;}
		}
		internal string CategoryValue;
		public long Minimum {
			get {return MinimumValue;}
		}
		internal long MinimumValue;
		public long Maximum {
			get {return MaximumValue;}
		}
		internal long MaximumValue;
		/// <summary>
		/// Mean is stored rather than computed from Total, and it is a long, so a fractional mean
		/// cannot be held.
		/// </summary>
		public long Mean {
			get {return MeanValue;}
		}
		internal long MeanValue;
		public long Total {
			set {TotalValue = value;}
			get {return TotalValue;}
		}
		internal long TotalValue;
		public int Kind {
			get {return KindValue;}
		}
		internal int KindValue;
		public IntPtr Handle {
			get {return HandleValue;}
		}
		internal IntPtr HandleValue = IntPtr.Zero;
		/// <summary>
		/// Offset and Length are independent longs with no bounds here.
		/// </summary>
		public long Offset {
			get {return OffsetValue;}
		}
		internal long OffsetValue;
		public int Rank {
			set {RankValue = value;}
			get {return RankValue;}
		}
		internal int RankValue;
		public long Length {
			get {return LengthValue;}
		}
		internal long LengthValue;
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
		public int Flags {
			set {FlagsValue = value;}
			get {return FlagsValue;}
		}
		internal int FlagsValue;
	}
}
