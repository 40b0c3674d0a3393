/*
 * Carries one diagnostic with its message, severity, handle and source position. Only Retries and
 * Flags accept writes from handlers; everything else is filled inside the assembly.
 */
using System;

namespace Telemetry.Events {
	public class DiagnosticEventArgs :EventArgs {
		internal string Owner;
		public string Message {
			get {return MessageValue;}
		}
		internal string MessageValue;
		public int Severity {
			get {return SeverityValue;}
		}
		internal int SeverityValue;
		public IntPtr Handle {
			get {return HandleValue;}
		}
		internal IntPtr HandleValue = IntPtr.Zero;
		/// <summary>
		/// Line and Column are plain ints with no range check, so zero or negative values pass
		/// through unchanged.
		/// </summary>
		public int Line {
			get {return LineValue;}
		}
		internal int LineValue;
		public IntPtr Context {
			get {return ContextValue;}
		}
		internal IntPtr ContextValue = IntPtr.Zero;
		public int Column {
			get {return ColumnValue;}
		}
		internal int ColumnValue;
		public int Retries {
			set {RetriesValue = value;}
			get {return RetriesValue;}
		}
		internal int RetriesValue;
		public int Flags {
			set {FlagsValue = value;}
			get {return FlagsValue;}
		}
		internal int FlagsValue;
	}
}
