/*
 * Carries timing figures that handlers can all overwrite; Label is an internal string with no
 * property.
 */
using System;

namespace Telemetry.Events {
	public class TimingEventArgs :EventArgs {
		internal string Label;
		public long Ticks {
			set {TicksValue = value;}
			get {return TicksValue;}
		}
		internal long TicksValue;
		public long Elapsed {
			set {ElapsedValue = value;}
			get {return ElapsedValue;}
		}
		internal long ElapsedValue;
		/// <summary>
		/// Budget and Elapsed are separate longs, and they are not compared here.
		/// </summary>
		public long Budget {
			set {BudgetValue = value;}
			get {return BudgetValue;}
		}
		internal long BudgetValue;
		public int Attempts {
			set {AttemptsValue = value;}
			get {return AttemptsValue;}
		}
		internal int AttemptsValue;
	}
}
