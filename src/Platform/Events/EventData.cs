/*
 * Defines event-argument classes that carry values from code in this assembly to event handlers.
 * Each class keeps its data in internal fields, which only code in the same assembly can assign,
 * and exposes them through public properties. Read-only properties fix a value for handlers, while
 * properties with setters let a handler write a value back for the raiser to read after the event
 * returns. No class declares a constructor, so any field left unassigned keeps its default: null
 * for strings, zero for numbers and false for flags.
 */
using System;
using System.Windows.Forms;

namespace Platform.Events
{
	/// <summary>
	/// Handle, Index, IsActive, the offsets and TotalLength are read-only to handlers. IsHandled,
	/// ParentHandle and Priority have setters, so a handler can change them and the raiser can read
	/// the new values once the handlers finish.
	/// </summary>
	public class HandleEventArgs : EventArgs
	{
		/// <summary>
		/// label has no public property, so only code inside this assembly can read it.
		/// </summary>
		internal String label;
		internal int index;
		internal bool isActive;
		internal Boolean isHandled;
		internal Int64 startOffset;
		internal Int64 endOffset;
		internal Int64 totalLength;
		internal Int32 priority;
		
		/// <summary>
		/// Both handles start as IntPtr.Zero, so a handler reading Handle or ParentHandle before
		/// the raiser assigns them gets zero.
		/// </summary>
		internal IntPtr handle = IntPtr.Zero;
		internal IntPtr parentHandle = IntPtr.Zero;

		public IntPtr Handle
		{
			get { return handle; }
		}

		public int Index
		{
			get { return index; }
		}

		public Boolean IsActive
		{
			get { return isActive; }
		}

		/// <summary>
		/// The setter lets a handler mark the event as dealt with. When all subscribers are invoked
		/// with one instance, a later handler sees the value an earlier one set.
		/// </summary>
		public Boolean IsHandled
		{
			get { return isHandled; }
			set { isHandled = value; }
		}

		public Int64 StartOffset
		{
			get { return startOffset; }
		}

		public Int64 EndOffset
		{
			get { return endOffset; }
		}

		public Int64 TotalLength
		{
			get { return totalLength; }
		}

		public IntPtr ParentHandle
		{
			get { return parentHandle; }
			set { parentHandle = value; }
		}
		
		public Int32 Priority
		{
			get { return priority; }
			set { priority = value; }
		}
	}
	
	
	/// <summary>
	/// Path, Size, Owner, Kind and Timestamp are fixed for handlers, while Parent, Target and Flags
	/// can be reassigned by a handler.
	/// </summary>
	public class FileChangeEventArgs : EventArgs
	{
		/// <summary>
		/// summary has no property, so it stays visible only within the assembly.
		/// </summary>
		internal String summary;
		internal String path;
		internal Int64 size;
		internal Int32 kind;
		internal Int64 timestamp;
		internal Int32 flags;
		
		internal IntPtr owner = IntPtr.Zero;
		internal IntPtr parent = IntPtr.Zero;
		internal IntPtr target = IntPtr.Zero;
		
		public String Path
		{
			get { return path; }
		}
		
		public Int64 Size
		{
			get { return size; }
		}
		
		public IntPtr Owner
		{
			get { return owner; }
		}
		
		public int Kind
		{
			get { return kind; }
		}
		
		public Int64 Timestamp
		{
			get { return timestamp; }
		}
		
		public IntPtr Parent
		{
			get { return parent; }
			set { parent = value; }
		}
		
		public IntPtr Target
		{
			get { return target; }
			set { target = value; }
		}

		public Int32 Flags
		{
			get { return flags; }
			set { flags = value; }
		}
	}
	
	
	/// <summary>
	/// source can be read only inside the assembly, while Destination is public. The two handles
	/// and RetryCount are writable, so a handler can hand new values back to the raiser.
	/// </summary>
	public class TransferEventArgs : EventArgs
	{
		internal String source;
		internal String destination;
		internal Int64 bytesSent;
		internal Int64 bytesTotal;
		internal Int32 retryCount;
		
		internal IntPtr sourceHandle = IntPtr.Zero;
		internal IntPtr targetHandle = IntPtr.Zero;
		
		public String Destination
		{
			get { return destination; }
		}
		
		public Int64 BytesSent
		{
			get { return bytesSent; }
		}
		
		public Int64 BytesTotal
		{
			get { return bytesTotal; }
		}
		
		public IntPtr SourceHandle
		{
			get { return sourceHandle; }
			set { sourceHandle = value; }
		}
		
		public IntPtr TargetHandle
		{
			get { return targetHandle; }
			set { targetHandle = value; }
		}

		public Int32 RetryCount
		{
			get { return retryCount; }
			set { retryCount = value; }
		}
	}
	
	/// <summary>
	/// Code is the only value a handler can change; tag is reachable only inside the assembly.
	/// </summary>
	public class StatusEventArgs : EventArgs
	{
		internal String tag;
		internal String message;
		internal Int32 code;
		
		public String Message
		{
			get { return message; }
		}

		public Int32 Code
		{
			get { return code; }
			set { code = value; }
		}
	}
	
	
	/// <summary>
	/// State is the only writable property here; the session name has no public accessor.
	/// </summary>
	public class SessionEventArgs : EventArgs
	{
		internal String sessionName;
		internal int sessionId;
		internal int channel;
		internal int state;

		internal IntPtr localHandle = IntPtr.Zero;
		internal IntPtr remoteHandle = IntPtr.Zero;

		public IntPtr LocalHandle
		{
			get { return localHandle; }
		}

		public int SessionId
		{
			get { return sessionId; }
		}

		public IntPtr RemoteHandle
		{
			get { return remoteHandle; }
		}

		public int Channel
		{
			get { return channel; }
		}

		public int State
		{
			get { return state; }
			set { state = value; }
		}
	}
	
	
	/// <summary>
	/// Only Weight is public and writable; note stays internal.
	/// </summary>
	public class PriorityEventArgs : EventArgs
	{
		internal String note;
		internal Int32 weight;
		
		public Int32 Weight
		{
			get { return weight; }
			set { weight = value; }
		}
	}
	
	
	public class ExitEventArgs : EventArgs
	{
		internal String detail;
		internal Int32 level;
		
		public Int32 Level
		{
			get { return level; }
			set { level = value; }
		}
	}
	
	
	/// <summary>
	/// The byte and packet counters are read-only, while Port and both socket handles can be
	/// replaced by a handler.
	/// </summary>
	public class ConnectionEventArgs2 : EventArgs
	{
		internal String host;
		internal String address;
		internal Int64 bytesIn;
		internal Int64 bytesOut;
		internal Int64 packetCount;
		internal Int32 port;
		
		internal IntPtr localSocket = IntPtr.Zero;
		internal IntPtr remoteSocket = IntPtr.Zero;

		public String Address
		{
			get { return address; }
		}

		public Int64 BytesIn
		{
			get { return bytesIn; }
		}

		public Int64 BytesOut
		{
			get { return bytesOut; }
		}

		public Int64 PacketCount
		{
			get { return packetCount; }
		}

		public IntPtr LocalSocket
		{
			get { return localSocket; }
			set { localSocket = value; }
		}

		public IntPtr RemoteSocket
		{
			get { return remoteSocket; }
			set { remoteSocket = value; }
		}

		public Int32 Port
		{
			get { return port; }
			set { port = value; }
		}
	}
	
	
	/// <summary>
	/// No public member is declared, so a handler outside the assembly gets nothing from this type
	/// beyond what EventArgs provides; reason is readable only internally.
	/// </summary>
	public class EmptyEventArgs : EventArgs
	{
		internal String reason;
	}
	
	
	/// <summary>
	/// Elapsed is writable, while StartTime, EndTime and Duration are read-only. The class does not
	/// derive any of these from the others, so each holds whatever value the raiser stored.
	/// </summary>
	public class DetailedEventArgs : EventArgs
	{
		internal String origin;
		internal String description;
		internal Int64 startTime;
		internal Int64 endTime;
		internal Int64 elapsed;
		internal Int64 duration;
		internal Int32 retries;
		
		internal IntPtr windowHandle = IntPtr.Zero;
		internal IntPtr threadHandle = IntPtr.Zero;
		internal IntPtr processHandle = IntPtr.Zero;
		
		public String Description
		{
			get { return description; }
		}
		
		public Int64 StartTime
		{
			get { return startTime; }
		}
		
		public IntPtr WindowHandle
		{
			get { return windowHandle; }
		}
		
		public Int64 EndTime
		{
			get { return endTime; }
		}
		
		public Int64 Elapsed
		{
			get { return elapsed; }
			set { elapsed = value; }
		}
		
		public Int64 Duration
		{
			get { return duration; }
		}
		
		public IntPtr ThreadHandle
		{
			get { return threadHandle; }
			set { threadHandle = value; }
		}
		
		public IntPtr ProcessHandle
		{
			get { return processHandle; }
			set { processHandle = value; }
		}

		public Int32 Retries
		{
			get { return retries; }
			set { retries = value; }
		}
	}

}
