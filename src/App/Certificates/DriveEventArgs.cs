using System;
using System.Collections.Generic;

namespace App.Certificates {

	/// <summary>Data of CanFileBeDeleted: the handler sets CanDelete.</summary>
	public class CanDeleteEventArgs : EventArgs {
		public string Label { get; internal set; }
		public string FileName { get; internal set; }
		public long FileId { get; internal set; }
		public IntPtr FileContext { get; set; }
		public IntPtr HandleContext { get; set; }
		public bool CanDelete { get; set; }
		public int ResultCode { get; set; }
	}

	/// <summary>Data of CleanupFile, the last handle of a file being closed by its process.</summary>
	public class CleanupEventArgs : EventArgs {
		public string Label { get; internal set; }
		public string FileName { get; internal set; }
		public long FileId { get; internal set; }
		public IntPtr FileContext { get; set; }
		public IntPtr HandleContext { get; set; }
		public int ResultCode { get; set; }
	}

	/// <summary>Data of CloseFile; PendingDeletion is set when the file is deleted on close.</summary>
	public class CloseFileEventArgs : EventArgs {
		public string Label { get; internal set; }
		public string FileName { get; internal set; }
		public bool PendingDeletion { get; internal set; }
		public long FileId { get; internal set; }
		public IntPtr FileContext { get; set; }
		public IntPtr HandleContext { get; set; }
		public int ResultCode { get; set; }
	}

	/// <summary>Data of CloseDirectoryEnumeration.</summary>
	public class DirectoryEnumEventArgs : EventArgs {
		public string Label { get; internal set; }
		public string DirectoryName { get; internal set; }
		public IntPtr DirectoryContext { get; set; }
		public IntPtr HandleContext { get; set; }
		public int ResultCode { get; set; }
	}

	/// <summary>Pools args objects, as the component's other pools do: at most twice the processor count kept.</summary>
	internal class ArgsPool<T> where T : new() {
		private readonly List<T> items = new List<T>();
		private readonly int capacity = Environment.ProcessorCount * 2;

		public T Rent() {
			lock (items) {
				if (items.Count > 0) {
					T item = items[items.Count - 1];
					items.RemoveAt(items.Count - 1);
					return item;
				}
			}
			return new T();
		}

		public void Return(T item) {
			lock (items) {
				if (items.Count < capacity) items.Add(item);
			}
		}
	}

	internal class CanDeleteArgsPool : ArgsPool<CanDeleteEventArgs> {
	}

	internal class CleanupArgsPool : ArgsPool<CleanupEventArgs> {
	}

	internal class CloseFileArgsPool : ArgsPool<CloseFileEventArgs> {
	}

	internal class DirectoryEnumArgsPool : ArgsPool<DirectoryEnumEventArgs> {
	}
}
