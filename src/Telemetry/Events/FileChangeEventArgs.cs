/*
 * Describes one changed file system entry: its name and location, type and attribute flags, four
 * UTC timestamps, sizes and raw handles. Name, Directory, IsDirectory, IsHidden and Inode are
 * read-only to handlers. Every other property can be overwritten through the event object. Each
 * value is a plain stored field, so no property is derived from another.
 */
using System;

namespace Telemetry.Events {
	public class FileChangeEventArgs :EventArgs {
		/// <summary>
		/// FullPathValue has no public property and is not built here from Directory and Name; it
		/// stays null unless code in the assembly sets it.
		/// </summary>
		internal string FullPathValue;
		public string Name {
			get {return NameValue;}
		}
		internal string NameValue;
		public string Directory {
			get {return DirectoryValue;}
		}
		internal string DirectoryValue;
		public bool IsDirectory {
			get {return IsDirectoryValue;}
		}
		internal bool IsDirectoryValue;
		public bool IsHidden {
			get {return IsHiddenValue;}
		}
		internal bool IsHiddenValue;
		public bool IsReadOnly {
			set {IsReadOnlyValue = value;}
			get {return IsReadOnlyValue;}
		}
		internal bool IsReadOnlyValue;
		/// <summary>
		/// Here Owner is a public, settable string property backed by OwnerValue, not the internal
		/// Owner field that most other event classes carry.
		/// </summary>
		public string Owner {
			set {OwnerValue = value;}
			get {return OwnerValue;}
		}
		internal string OwnerValue;
		public string Group {
			set {GroupValue = value;}
			get {return GroupValue;}
		}
		internal string GroupValue;
		public DateTime CreatedUtc {
			set {CreatedUtcValue = value;}
			get {return CreatedUtcValue;}
		}
		/// <summary>
		/// DateTime.FromFileTimeUtc(0) yields the Windows file-time epoch in UTC rather than
		/// DateTime.MinValue, so an unset timestamp reads as that epoch.
		/// </summary>
		internal DateTime CreatedUtcValue = DateTime.FromFileTimeUtc(0);
		public DateTime AccessedUtc {
			set {AccessedUtcValue = value;}
			get {return AccessedUtcValue;}
		}
		internal DateTime AccessedUtcValue = DateTime.FromFileTimeUtc(0);
		public DateTime ModifiedUtc {
			set {ModifiedUtcValue = value;}
			get {return ModifiedUtcValue;}
		}
		internal DateTime ModifiedUtcValue = DateTime.FromFileTimeUtc(0);
		public DateTime ChangedUtc {
			set {ChangedUtcValue = value;}
			get {return ChangedUtcValue;}
		}
		internal DateTime ChangedUtcValue = DateTime.FromFileTimeUtc(0);
		public long Size {
			set {SizeValue = value;}
			get {return SizeValue;}
		}
		internal long SizeValue;
		/// <summary>
		/// AllocatedSize and ValidDataLength are independent of Size; no check keeps either above
		/// or below it.
		/// </summary>
		public long AllocatedSize {
			set {AllocatedSizeValue = value;}
			get {return AllocatedSizeValue;}
		}
		internal long AllocatedSizeValue;
		public long ValidDataLength {
			set {ValidDataLengthValue = value;}
			get {return ValidDataLengthValue;}
		}
		internal long ValidDataLengthValue;
		public long Offset {
			set {OffsetValue = value;}
			get {return OffsetValue;}
		}
		internal long OffsetValue;
		/// <summary>
		/// Flags is a long here, wider than the int Flags of the other event classes.
		/// </summary>
		public long Flags {
			set {FlagsValue = value;}
			get {return FlagsValue;}
		}
		internal long FlagsValue;
		/// <summary>
		/// Inode has no setter, so handlers cannot change it; only the assembly fills InodeValue.
		/// </summary>
		public long Inode {
			get {return InodeValue;}
		}
		internal long InodeValue;
		public IntPtr Device {
			set {DeviceValue = value;}
			get {return DeviceValue;}
		}
		internal IntPtr DeviceValue = IntPtr.Zero;
		public IntPtr Parent {
			set {ParentValue = value;}
			get {return ParentValue;}
		}
		internal IntPtr ParentValue = IntPtr.Zero;
		public IntPtr Root {
			set {RootValue = value;}
			get {return RootValue;}
		}
		internal IntPtr RootValue = IntPtr.Zero;
		public int Mode {
			set {ModeValue = value;}
			get {return ModeValue;}
		}
		internal int ModeValue;
	}
}
