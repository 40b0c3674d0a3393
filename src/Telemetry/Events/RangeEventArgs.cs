/*
 * Carries a start and an end that handlers may set freely; no check keeps Start at or below End.
 */
using System;

namespace Telemetry.Events {
	public class RangeEventArgs :EventArgs {
		internal string Owner;
		public int Start {
			set {StartValue = value;}
			get {return StartValue;}
		}
		internal int StartValue;
		public int End {
			set {EndValue = value;}
			get {return EndValue;}
		}
		internal int EndValue;
	}
}
