/*
 * Describes a connection attempt. Host, port, socket, retries and duration are fixed for handlers,
 * while Timeout, both handles and Flags can be written back through the event object.
 */
using System;

namespace Telemetry.Events {
	public class ConnectionEventArgs :EventArgs {
		/// <summary>
		/// Owner is internal only and defaults to null.
		/// </summary>
		internal string Owner;
		public string Host {
			get {return HostValue;}
		}
		internal string HostValue;
		public int Port {
			get {return PortValue;}
		}
		internal int PortValue;
		/// <summary>
		/// Socket reads IntPtr.Zero until the assembly assigns SocketValue.
		/// </summary>
		public IntPtr Socket {
			get {return SocketValue;}
		}
		internal IntPtr SocketValue = IntPtr.Zero;
		public int Retries {
			get {return RetriesValue;}
		}
		internal int RetriesValue;
		public int Timeout {
			set {TimeoutValue = value;}
			get {return TimeoutValue;}
		}
		internal int TimeoutValue;
		/// <summary>
		/// Duration is a raw long that the filling code supplies; this class does not compute it.
		/// </summary>
		public long Duration {
			get {return DurationValue;}
		}
		internal long DurationValue;
		public IntPtr LocalHandle {
			set {LocalHandleValue = value;}
			get {return LocalHandleValue;}
		}
		internal IntPtr LocalHandleValue = IntPtr.Zero;
		public IntPtr RemoteHandle {
			set {RemoteHandleValue = value;}
			get {return RemoteHandleValue;}
		}
		internal IntPtr RemoteHandleValue = IntPtr.Zero;
		public int Flags {
			set {FlagsValue = value;}
			get {return FlagsValue;}
		}
		internal int FlagsValue;
	}
}
