using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;

namespace App.Certificates {

	/// <summary>
	/// The public exception of the virtual-drive component: wraps the core's CryptoException and
	/// keeps its code. ConfigItem throws it as ProviderException.
	/// </summary>
	public class VirtualDriveException : Exception {
		private int errorCode = -1;

		internal VirtualDriveException(Sftp.CryptoException e) : base(e.GetMessageText(), e) {
			errorCode = e.GetCode();
		}

		/// <summary>The error code, or -1 when there is none.</summary>
		public int ErrorCode {
			get { return errorCode; }
		}
	}

	/// <summary>File data cache the driver uses; the component's default is the system cache.</summary>
	public enum FileCacheKind {
		fcSystem = 1
	}

	/// <summary>How the driver calls the event handlers; the default is on many worker threads.</summary>
	public enum EventThreadingKind {
		seOnMultipleThreads = 0
	}

	/// <summary>The read-only list of the drive's mounting points, as the core keeps them.</summary>
	public sealed class MountPointList : IEnumerable<string> {
		private IList items;

		internal MountPointList(IList items, bool readOnly) {
			this.items = ArrayList.ReadOnly(items);
		}

		public int Count {
			get { return items.Count; }
		}

		public string this[int index] {
			get { return (string)items[index]; }
		}

		public bool Contains(string mountPoint) {
			return items.Contains(mountPoint);
		}

		public IEnumerator<string> GetEnumerator() {
			foreach (object item in items) yield return (string)item;
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}
	}

	/// <summary>
	/// One access rule as the core keeps it (process file name, process id, whether child
	/// processes are included, desired access), read by ConfigItem.
	/// </summary>
	internal interface IConfigSource {
		int GetProcessId();
		bool IncludesChildProcesses();
		int GetDesiredAccess();
		string GetProcessName();
		object CloneSource();
	}

	/// <summary>A core object that can name its own properties.</summary>
	public interface IDescribable {
		string[] GetNames();
		bool IsSupported();
	}

	/// <summary>One entry of the core's open-files list, wrapped by Certificate.</summary>
	internal interface CertificateHandle {
	}

	/// <summary>An open file or directory of the virtual drive, as OpenFileInfos lists it.</summary>
	public class Certificate : ICloneable {
		private CertificateHandle handle;

		internal Certificate(CertificateHandle handle) {
			this.handle = handle;
		}

		internal CertificateHandle GetHandle() {
			return handle;
		}

		public object Clone() {
			return new Certificate(handle);
		}
	}

	/// <summary>The editor of the ProductInfo property: shows the component's about text.</summary>
	public class AboutPropertyEditor : UITypeEditor {
		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context) {
			return UITypeEditorEditStyle.Modal;
		}

		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value) {
			System.Windows.Forms.MessageBox.Show(value as string ?? "", "About");
			return value;
		}
	}
}

namespace Collections {
	/// <summary>Turns one stored item into the object a typed list hands out.</summary>
	public delegate object Converter(object item);

	/// <summary>An untyped enumerator that hands out each item through a converter.</summary>
	public class ConvertingEnumerator : IEnumerator {
		private IEnumerator inner;
		private Converter converter;

		public ConvertingEnumerator(IEnumerator inner, Converter converter) {
			this.inner = inner;
			this.converter = converter;
		}

		public object Current {
			get { return inner.Current == null ? null : converter(inner.Current); }
		}

		public bool MoveNext() {
			return inner.MoveNext();
		}

		public void Reset() {
			inner.Reset();
		}
	}
}
