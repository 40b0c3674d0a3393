/*
 * File I/O event data whose timestamps are DateTime values, unlike the raw long times in the other
 * event types here. The path, times, byte count and offset are read-only publicly, and the handles
 * and flags are settable. FileIoArgsPool hands out reused instances without clearing them.
 */
namespace App.Certificates {
using System;

public class FileIoArgs : EventArgs {
	internal string FileNameText;
	internal string FilePathValue;
	/// <summary>
	/// Unset times hold DateTime.FromFileTimeUtc(0L), not default(DateTime), so a check for a
	/// missing time must compare against that value.
	/// </summary>
	internal DateTime CreateTimeValue = DateTime.FromFileTimeUtc(0L);
	internal DateTime ReadTimeValue = DateTime.FromFileTimeUtc(0L);
	internal DateTime WriteTimeValue = DateTime.FromFileTimeUtc(0L);
	internal DateTime CloseTimeValue = DateTime.FromFileTimeUtc(0L);
	internal IntPtr FileHandleValue = IntPtr.Zero;
	internal IntPtr ProcessHandleValue = IntPtr.Zero;
	public string FilePath {
		get {
			return FilePathValue;
		}
	}
	public DateTime CreateTime {
		get {
			return CreateTimeValue;
		}
	}
	public DateTime ReadTime {
		get {
			return ReadTimeValue;
		}
	}
	public DateTime WriteTime {
		get {
			return WriteTimeValue;
		}
	}
	public DateTime CloseTime {
		get {
			return CloseTimeValue;
		}
	}
	public int ByteCount {
		get {
			return ByteCountValue;
		}
	}
	internal int ByteCountValue;
	public long Offset {
		get {
			return OffsetValue;
		}
	}
	internal long OffsetValue;
	public IntPtr FileHandle {
		get {
			return FileHandleValue;
		}
		set {
			FileHandleValue = value;
		}
	}
	public IntPtr ProcessHandle {
		get {
			return ProcessHandleValue;
		}
		set {
			ProcessHandleValue = value;
		}
	}
	public int Flags {
		get {
			return FlagsValue;
		}
		set {
			FlagsValue = value;
		}
	}
	internal int FlagsValue;
}
}
