/*
 * Describes a snapshot run. Only Label is read-only to handlers; the completion flag, four UTC
 * times, byte and error counts, attempts, endpoints and priority can all be set through the event
 * object. These are plain fields with no cross-checks, so they can end up inconsistent, such as
 * Sent above Bytes.
 */
using System;

namespace Telemetry.Events {
	public class SnapshotEventArgs :EventArgs {
		internal string Owner;
		public string Label {
			get {return LabelValue;}
		}
		internal string LabelValue;
		public bool IsCompleted {
			set {IsCompletedValue = value;}
			get {return IsCompletedValue;}
		}
		internal bool IsCompletedValue;
		public DateTime StartedUtc {
			set {StartedUtcValue = value;}
			get {return StartedUtcValue;}
		}
		/// <summary>
		/// Each time starts at DateTime.FromFileTimeUtc(0), the file-time epoch in UTC, so an unset
		/// time reads as that epoch rather than DateTime.MinValue.
		/// </summary>
		internal DateTime StartedUtcValue = DateTime.FromFileTimeUtc(0);
		public DateTime EndedUtc {
			set {EndedUtcValue = value;}
			get {return EndedUtcValue;}
		}
		internal DateTime EndedUtcValue = DateTime.FromFileTimeUtc(0);
		public DateTime ScheduledUtc {
			set {ScheduledUtcValue = value;}
			get {return ScheduledUtcValue;}
		}
		internal DateTime ScheduledUtcValue = DateTime.FromFileTimeUtc(0);
		public DateTime ExpiresUtc {
			set {ExpiresUtcValue = value;}
			get {return ExpiresUtcValue;}
		}
		internal DateTime ExpiresUtcValue = DateTime.FromFileTimeUtc(0);
		/// <summary>
		/// Bytes, Sent and Received are independent, so Sent plus Received need not equal Bytes.
		/// </summary>
		public long Bytes {
			set {BytesValue = value;}
			get {return BytesValue;}
		}
		internal long BytesValue;
		public long Sent {
			set {SentValue = value;}
			get {return SentValue;}
		}
		internal long SentValue;
		public long Received {
			set {ReceivedValue = value;}
			get {return ReceivedValue;}
		}
		internal long ReceivedValue;
		public long Errors {
			set {ErrorsValue = value;}
			get {return ErrorsValue;}
		}
		internal long ErrorsValue;
		public int Attempts {
			set {AttemptsValue = value;}
			get {return AttemptsValue;}
		}
		internal int AttemptsValue;
		/// <summary>
		/// Source is a public string property here, unlike the internal Source field in other event
		/// classes.
		/// </summary>
		public string Source {
			set {SourceValue = value;}
			get {return SourceValue;}
		}
		internal string SourceValue;
		public string Destination {
			set {DestinationValue = value;}
			get {return DestinationValue;}
		}
		internal string DestinationValue;
		public int Priority {
			set {PriorityValue = value;}
			get {return PriorityValue;}
		}
		internal int PriorityValue;
	}
}
