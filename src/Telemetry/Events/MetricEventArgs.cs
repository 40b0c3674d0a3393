/*
 * Publishes aggregate statistics for one named metric. The name, kind, bounds, average and
 * variance are read-only to handlers, while Sum, Count, Level, Rank, Context, Cookie and Flags
 * accept writes.
 */
using System;

namespace Telemetry.Events {
	public class MetricEventArgs :EventArgs {
		internal string Owner;
		public string Metric {
			get {return MetricValue;}
		}
		internal string MetricValue;
		public int Kind {
			get {return KindValue;}
		}
		internal int KindValue;
		public long Minimum {
			get {return MinimumValue;}
		}
		internal long MinimumValue;
		public long Maximum {
			get {return MaximumValue;}
		}
		internal long MaximumValue;
		public long Sum {
			set {SumValue = value;}
			get {return SumValue;}
		}
		internal long SumValue;
		public int Count {
			set {CountValue = value;}
			get {return CountValue;}
		}
		internal int CountValue;
		public IntPtr Handle {
			get {return HandleValue;}
		}
		internal IntPtr HandleValue = IntPtr.Zero;
		/// <summary>
		/// Average is stored, not computed from Sum and Count. If a handler changes Sum from 100 to
		/// 200 with Count 4, Average keeps its stored value instead of becoming 50.
		/// </summary>
		public long Average {
			get {return AverageValue;}
		}
		internal long AverageValue;
		public int Level {
			set {LevelValue = value;}
			get {return LevelValue;}
		}
		internal int LevelValue;
		public int Rank {
			set {RankValue = value;}
			get {return RankValue;}
		}
		internal int RankValue;
		/// <summary>
		/// Variance is a long, so it cannot hold a fractional part.
		/// </summary>
		public long Variance {
			get {return VarianceValue;}
		}
		internal long VarianceValue;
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
