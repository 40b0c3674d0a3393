/*
 * Carries a single settable Score; Owner stays internal.
 */
using System;

namespace Telemetry.Events {
	public class ResultEventArgs :EventArgs {
		internal string Owner;
		public int Score {
			set {ScoreValue = value;}
			get {return ScoreValue;}
		}
		internal int ScoreValue;
	}
}
