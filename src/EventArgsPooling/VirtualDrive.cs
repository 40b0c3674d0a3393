/*
 * Exposes native filesystem callbacks as .NET events and forwards settings and commands to a
 * native session object. The native layer calls a Raise method with an array of pointer-sized
 * slots. The method rents an argument object from that event's pool and copies the input slots
 * into it. It then calls the handlers directly, or through EventContext's SynchronizationContext
 * via a blocking post-and-wait. Handler exceptions become CngExceptions, which go to the Error
 * event and the session's last error. Output slots are then written back and the argument object
 * is returned to its pool. Properties and public methods call _session and rethrow its
 * CngException as SerializableInteropException.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using ArrayList = System.Collections.ArrayList;
#pragma warning disable 1591
namespace EventArgsPooling
{
	/// <summary>
	/// FuseService service.
	/// </summary>
	[DefaultEvent("OnWrite")]
	[System.ComponentModel.LicenseProvider(typeof(RuntimeLicenseProvider))]
	public class VirtualDrive : Component, Certificates.EventSink
	{
		#region Managed Members
		/// <summary>
		/// Every property, wrapper method and Raise method goes through this session. The
		/// constructor creates it with this component as its event sink, and Dispose releases it.
		/// </summary>
		private Certificates.FuseSession _session;
		/// <summary>
		/// This one lock object is handed to the session and also locked by
		/// __fuseService_sync_callstack, so both use the same monitor.
		/// </summary>
		private object _syncRoot;
		/// <summary>
		/// Disposed and then set to null on release, so a repeated release skips it.
		/// </summary>
		private License _license;
		/// <summary>
		/// Backing field for EventContext. While it is null, every handler runs on the thread that
		/// called the Raise method.
		/// </summary>
		private SynchronizationContext _synchronizer;

		/// <summary>
		/// There is one pool per argument type. A Raise method rents an instance, fills it from the
		/// native slots, and returns it after the write-back. Repeated callbacks therefore reuse
		/// argument objects instead of allocating new ones.
		/// </summary>
		private FileChangeEventArgsPool _fileChangeArgsPool = new FileChangeEventArgsPool();
		private EntryEventArgsPool _entryArgsPool = new EntryEventArgsPool();
		private ProgressEventArgsPool _progressArgsPool = new ProgressEventArgsPool();
		private FileInfoEventArgsPool _fileInfoArgsPool = new FileInfoEventArgsPool();
		private StatusEventArgsPool _statusArgsPool = new StatusEventArgsPool();
		private MessageEventArgsPool _messageArgsPool = new MessageEventArgsPool();
		private NameEventArgsPool _nameArgsPool = new NameEventArgsPool();
		private MetricEventArgsPool _metricArgsPool = new MetricEventArgsPool();
		private FaultEventArgsPool _faultArgsPool = new FaultEventArgsPool();
		private CountEventArgsPool _countArgsPool = new CountEventArgsPool();
		private TimestampEventArgsPool _timestampArgsPool = new TimestampEventArgsPool();
		private IndexEventArgsPool _indexArgsPool = new IndexEventArgsPool();
		private SizeEventArgsPool _sizeArgsPool = new SizeEventArgsPool();
		private ValueEventArgsPool _valueArgsPool = new ValueEventArgsPool();
		private OptionsEventArgsPool _optionsArgsPool = new OptionsEventArgsPool();
		private HandleEventArgsPool _handleArgsPool = new HandleEventArgsPool();
		private SequenceEventArgsPool _sequenceArgsPool = new SequenceEventArgsPool();
		/// <summary>
		/// RaiseRelease rents its LevelEventArgs from this pool.
		/// </summary>
		private ObjectPool _levelArgsPool = new ObjectPool();
		private PooledTextEventArgsPool _pooledTextArgsPool = new PooledTextEventArgsPool();
		private PooledNamedEventArgsPool _pooledNamedArgsPool = new PooledNamedEventArgsPool();
		private PooledStatsEventArgsPool _pooledStatsArgsPool = new PooledStatsEventArgsPool();
		private PooledCountEventArgsPool _pooledCountArgsPool = new PooledCountEventArgsPool();
		private PooledIndexEventArgsPool _pooledIndexArgsPool = new PooledIndexEventArgsPool();
		private PooledTimedEventArgsPool _pooledTimedArgsPool = new PooledTimedEventArgsPool();
		private PooledFlagEventArgsPool _pooledFlagArgsPool = new PooledFlagEventArgsPool();

		/// <summary>
		/// Creates a new <see cref="VirtualDrive" /> instance.
		/// </summary>
		public VirtualDrive() : this(null, null) { }
		/// <summary>
		/// Creates a new <see cref="VirtualDrive" /> instance.
		/// </summary>
		/// <param name="lic">A <see cref="System.String" /> that represents the development key.</param>
		public VirtualDrive(String lic) : this(null, lic) { }
		/// <summary>
		/// Creates a new <see cref="VirtualDrive" /> instance with the specified container.
		/// </summary>
		/// <param name="container">An <see cref="System.ComponentModel.IContainer" /> that represents the container for <see cref="VirtualDrive" /> instance.</param>
		public VirtualDrive(IContainer container) : this(container, null) { }
		/// <summary>
		/// Creates a new <see cref="VirtualDrive" /> instance with the specified container and the specified license key.
		/// </summary>
		/// <param name="container">An <see cref="System.ComponentModel.IContainer" /> that represents the container for <see cref="VirtualDrive" /> instance.</param>
		/// <param name="lic">A <see cref="System.String" /> that represents the development key.</param>
		public VirtualDrive(IContainer container, String lic)
		{
			// Registering with the container first lets the container dispose this component along
			// with its other components.
			if (container != null) container.Add(this);

			// A CngException from any setup step is caught, so the constructor returns normally.
			// _session then holds whatever state the failing step left, and stays null if the
			// FuseSession constructor itself threw.
			try
			{
				_syncRoot = new object();
				// The session receives this instance as its sink, the shared lock and the key,
				// which may be null when a constructor without a key was used.
				_session = new Certificates.FuseSession(this, _syncRoot, lic);
				_session.SetModuleName("CBFSConnect");
				// These seeds back EventThreading (count), CharacteristicFlags (mode, 16) and
				// UserData (position, 0L), matching the DefaultValue attributes on the last two.
				_session.SetCount(0);
				_session.SetMode(16);
				_session.SetPosition(0L);

			}
			catch (Certificates.CngException) { }
		}

		/// <summary>
		/// Information about the component. Click to visit the product web page.
		/// </summary>
		[
			ParenthesizePropertyName(true),
			Editor("callback.CBFSConnect.AboutFuseTypeEditor, callback.CBFSConnect.Design, Version=22.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a"),
			Description("Information about the component. Click to visit the product web page."),
			DefaultValue("CBFS Connect 2022 - www.callback.com")
		]
		public String AboutInfo
		{
			// The getter returns a fixed string and the setter discards its value, so assigning
			// AboutInfo has no effect.
			get { return "CBFS Connect 2022 [Build 8413]"; }
			set { }
		}

		/// <summary>		
		/// Runtime license key (derived automatically from the development license).
		/// </summary>
		[
			Category("FUSE"),
			DefaultValue(""),
			Description("Runtime license key (derived automatically from the development license)."),
			Browsable(false),
			DesignerSerializationVisibility(DesignerSerializationVisibility.Content)
		]
		public String RuntimeLicenseKey { get { return _session.GetStringProperty() ?? ""; } set { _session.SetStringProperty(value); } }


		/// <summary>
		/// Disposes _license and then the session. _license is nulled so a second call skips it,
		/// while _session keeps its reference.
		/// </summary>
		private void __fuseService_releaseResources()
		{
			if (_license != null)
			{
				_license.Dispose();
				_license = null;
			}
			if (_session != null)
			{
				_session.Dispose();
			}
		}

		/// <summary>
		/// Disposes the FuseService instance.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Because base.Dispose sits in the finally, the Component's own disposal still runs
			// even if releasing the session throws.
			try
			{
				__fuseService_releaseResources();
			}
			finally
			{
				base.Dispose(disposing);
			}
		}

		/// <summary>
		/// Turns a DateTime into a UTC file time for writing into native memory. Values earlier
		/// than 1601 UTC give 0, where ToFileTimeUtc would throw ArgumentOutOfRangeException.
		/// </summary>
		private static Int64 __directoryTimeToFileTime(System.DateTime dt)
		{
			// Utc 2021 skips the block. Local 2021 enters, but its UTC year is still 2021, so it
			// falls through. default(DateTime), which is Unspecified with year 1, enters and is
			// not Local, so it returns 0. Local 1601-01-01 00:30 at UTC+2 converts to 1600 and
			// also returns 0.
			if (dt.Kind == DateTimeKind.Local || dt.Year < 1601)
			{
				if (dt.Kind != DateTimeKind.Local || dt.ToUniversalTime().Year < 1601)
					return 0;
			}

			// ToFileTimeUtc converts Local values to UTC first and treats Utc and Unspecified
			// values as already UTC.
			return dt.ToFileTimeUtc();
		}

		/// <summary>
		/// Holds the cached platform check; null until __isMono runs once.
		/// </summary>
		static Nullable<bool> __mono = null;

		/// <summary>
		/// Returns true on any non-Windows platform. The answer is computed once and cached.
		/// Concurrent first calls at worst compute it twice and store the same value.
		/// </summary>
		private static bool __isMono()
		{
			if (__mono == null)
				__mono = !RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
			return (bool) __mono;
		}


		/// <summary>
		/// Fires when the OS needs to check file access permissions.
		/// </summary>
		 [Description("Fires when the OS needs to check file access permissions.")]
		public event AccessHandler Access;
		/// <summary>
		/// Slot 0 points to a native string, and slots 1 and 2 hold Int32 values directly. Only
		/// slot 2, copied from FlagsValue, goes back to the native caller.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]

		public unsafe void RaiseAccess(Int32 pathLen, IntPtr* path, Int32* mask)
		{
			// With no handler attached, nothing is rented, read or written, and the native slots
			// keep their incoming values.
			if (Access != null)
			{
				FileChangeEventArgs __e = _fileChangeArgsPool.Rent();		
				// Every Raise method puts the session's encoding name into the first field of its
				// argument object.
				__e.DirectoryValue = _session.GetEncodingName();

				// The native string is read as ANSI when __isMono reports a non-Windows platform,
				// and as UTF-16 on Windows.
				__e.FileNameValue = __isMono() ? Marshal.PtrToStringAnsi(*path) : Marshal.PtrToStringUni(*path);
				__e.SizeValue = (Int32) path[1];
				__e.FlagsValue = (Int32) path[2];

				try
				{
					// Marshalling happens only when a context is set and differs from the current
					// one. A callback already running on that context calls the handler directly
					// instead of posting to its own context and waiting on it.
					if (_synchronizer != null && !object.Equals(_synchronizer, System.Threading.SynchronizationContext.Current))
						__fuseService_sync_callstack(Access, __e);
					else
						Access(this, __e);
				}
				catch (System.Exception e)
				{
					// Any handler exception, including one rethrown from the synchronized path, is
					// wrapped with code -1. It is reported through Error and stored as the
					// session's last error, and does not reach the native caller.
					Certificates.CngException ex = new Certificates.CngException(e, -1, "An unhandled error occurred in the Access event handler: " + e.Message);
					__fuseServiceMethodFault(ex);
					_session.SetLastError(ex);
				}

				// The write-back also runs after a handler exception, so the slot then receives
				// whatever FlagsValue held when the handler stopped.
				path[2] = (IntPtr) __e.FlagsValue;

			// The object goes back to the pool only after the write-back has copied its values
			// out.
			_fileChangeArgsPool.Return(__e);			 
			}
		}


		/// <summary>
		/// Fires when the OS needs to change the permission bits of a file.
		/// </summary>
		 [Description("Fires when the OS needs to change the permission bits of a file.")]
		public event ChmodHandler Chmod;
		/// <summary>
		/// Slot 0 is a string, slot 1 is read as Int64, and slots 2 and 3 as Int32. Only slot 3,
		/// copied from LengthValue, is written back.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]

		public unsafe void RaiseChmod(Int32 pathLen, IntPtr* path, Int32* mask)
		{
			if (Chmod != null)
			{
				EntryEventArgs __e = _entryArgsPool.Rent();		
				__e.PathValue = _session.GetEncodingName();

				__e.NameValue = __isMono() ? Marshal.PtrToStringAnsi(*path) : Marshal.PtrToStringUni(*path);
				__e.IndexValue = (Int64) path[1];
				__e.CountValue = (Int32) path[2];
				__e.LengthValue = (Int32) path[3];

				try
				{
					if (_synchronizer != null && !object.Equals(_synchronizer, System.Threading.SynchronizationContext.Current))
						__fuseService_sync_callstack(Chmod, __e);
					else
						Chmod(this, __e);
				}
				catch (System.Exception e)
				{
					Certificates.CngException ex = new Certificates.CngException(e, -1, "An unhandled error occurred in the Chmod event handler: " + e.Message);
					__fuseServiceMethodFault(ex);
					_session.SetLastError(ex);
				}

				// This is the handler's only way to return a value to the native caller for Chmod.
				path[3] = (IntPtr) __e.LengthValue;

			_entryArgsPool.Return(__e);			 
			}
		}


		/// <summary>
		/// Fires when the OS needs to change the owner and group of a file.
		/// </summary>
		 [Description("Fires when the OS needs to change the owner and group of a file.")]
		public event ChownHandler Chown;
		/// <summary>
		/// Slot 0 is a string, slot 1 is Int64, and slots 2 to 4 are Int32. Slot 4 (PercentValue)
		/// is the single output.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]

		public unsafe void RaiseChown(Int32 pathLen, IntPtr* path, Int32* mask)
		{
			if (Chown != null)
			{
				ProgressEventArgs __e = _progressArgsPool.Rent();		
				__e.TitleValue = _session.GetEncodingName();

				__e.LabelValue = __isMono() ? Marshal.PtrToStringAnsi(*path) : Marshal.PtrToStringUni(*path);
				__e.CurrentValue = (Int64) path[1];
				__e.TotalValue = (Int32) path[2];
				__e.ElapsedValue = (Int32) path[3];
				__e.PercentValue = (Int32) path[4];

				try
				{
					if (_synchronizer != null && !object.Equals(_synchronizer, System.Threading.SynchronizationContext.Current))
						__fuseService_sync_callstack(Chown, __e);
					else
						Chown(this, __e);
				}
				catch (System.Exception e)
				{
					Certificates.CngException ex = new Certificates.CngException(e, -1, "An unhandled error occurred in the Chown event handler: " + e.Message);
					__fuseServiceMethodFault(ex);
					_session.SetLastError(ex);
				}

				path[4] = (IntPtr) __e.PercentValue;

			_progressArgsPool.Return(__e);			 
			}
		}


		/// <summary>
		/// Fires when the OS needs to copy a range of data from one file to another.
		/// </summary>
		 [Description("Fires when the OS needs to copy a range of data from one file to another.")]
		public event CopyFileRangeHandler CopyFileRange;
		/// <summary>
		/// The layout is mixed: slots 1 and 4 hold values directly, and slots 2, 5 and 6 hold
		/// addresses of 64-bit values. Slot 3 points to a second string, and slots 7 and 8 are
		/// Int32. Only slot 8 is written back; the 64-bit values behind the addresses are not.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]

		public unsafe void RaiseCopyFileRange(Int32 pathLen, IntPtr* path, Int32* mask)
		{
			if (CopyFileRange != null)
			{
				FileInfoEventArgs __e = _fileInfoArgsPool.Rent();		
				__e.NameValue = _session.GetEncodingName();

				__e.PathValue = __isMono() ? Marshal.PtrToStringAnsi(*path) : Marshal.PtrToStringUni(*path);
				__e.SizeValue = (Int64) path[1];
				// This slot holds an address, so ReadInt64 dereferences it, unlike the direct
				// casts on the neighbouring slots.
				__e.TimestampValue = Marshal.ReadInt64(path[2]);
				// The second string follows the same ANSI or UTF-16 rule as slot 0.
				__e.OwnerValue = __isMono() ? Marshal.PtrToStringAnsi(path[3]) : Marshal.PtrToStringUni(path[3]);
				__e.AttributesValue = (Int64) path[4];
				__e.LengthValue = Marshal.ReadInt64(path[5]);
				__e.CapacityValue = Marshal.ReadInt64(path[6]);
				__e.KindValue = (Int32) path[7];
				__e.LevelValue = (Int32) path[8];

				try
				{
					if (_synchronizer != null && !object.Equals(_synchronizer, System.Threading.SynchronizationContext.Current))
						__fuseService_sync_callstack(CopyFileRange, __e);
					else
						CopyFileRange(this, __e);
				}
				catch (System.Exception e)
				{
					Certificates.CngException ex = new Certificates.CngException(e, -1, "An unhandled error occurred in the CopyFileRange event handler: " + e.Message);
					__fuseServiceMethodFault(ex);
					_session.SetLastError(ex);
				}

				// LevelValue is the one result copied back for CopyFileRange.
				path[8] = (IntPtr) __e.LevelValue;

			_fileInfoArgsPool.Return(__e);			 
			}
		}


		/// <summary>
		/// Fires when the OS wants to create a file.
		/// </summary>
		 [Description("Fires when the OS wants to create a file.")]
		public event CreateHandler Create;
		/// <summary>
		/// Slot 1 is Int32, slot 2 is Int64 and slot 3 is Int32. Slots 2 and 3 are both written
		/// back, so a handler can return two values.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]

		public unsafe void RaiseCreate(Int32 pathLen, IntPtr* path, Int32* mask)
		{
			if (Create != null)
			{
				StatusEventArgs __e = _statusArgsPool.Rent();		
				__e.MessageValue = _session.GetEncodingName();

				__e.DetailValue = __isMono() ? Marshal.PtrToStringAnsi(*path) : Marshal.PtrToStringUni(*path);
				__e.CodeValue = (Int32) path[1];
				__e.ProgressValue = (Int64) path[2];
				__e.RetriesValue = (Int32) path[3];

				try
				{
					if (_synchronizer != null && !object.Equals(_synchronizer, System.Threading.SynchronizationContext.Current))
						__fuseService_sync_callstack(Create, __e);
					else
						Create(this, __e);
				}
				catch (System.Exception e)
				{
					Certificates.CngException ex = new Certificates.CngException(e, -1, "An unhandled error occurred in the Create event handler: " + e.Message);
					__fuseServiceMethodFault(ex);
					_session.SetLastError(ex);
				}

				// ProgressValue is Int64, so it converts to IntPtr without narrowing on a 64-bit
				// process.
				path[2] = (IntPtr) __e.ProgressValue;
				path[3] = (IntPtr) __e.RetriesValue;

			_statusArgsPool.Return(__e);			 
			}
		}


		/// <summary>
		/// Fires on filesystem exit.
		/// </summary>
		 [Description("Fires on filesystem exit.")]
		public event DestroyHandler Destroy;
		/// <summary>
		/// No slots are read or written; the argument object carries only the encoding name.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]

		public unsafe void RaiseDestroy(Int32 pathLen, IntPtr* path, Int32* mask)
		{
			if (Destroy != null)
			{
				MessageEventArgs __e = _messageArgsPool.Rent();			
				__e.TextValue = _session.GetEncodingName();

				try
				{
					if (_synchronizer != null && !object.Equals(_synchronizer, System.Threading.SynchronizationContext.Current))
						__fuseService_sync_callstack(Destroy, __e);
					else
						Destroy(this, __e);
				}
				catch (System.Exception e)
				{
					Certificates.CngException ex = new Certificates.CngException(e, -1, "An unhandled error occurred in the Destroy event handler: " + e.Message);
					__fuseServiceMethodFault(ex);
					_session.SetLastError(ex);
				}

			_messageArgsPool.Return(__e);				 
			}
		}


		/// <summary>
		/// Fires if an unhandled error occurs during an event.
		/// </summary>
		 [Description("Fires if an unhandled error occurs during an event.")]
		public event ErrorHandler Error;
		/// <summary>
		/// Unlike the other events, slot 0 here is a numeric code read as Int32, and the string is
		/// in slot 1.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]

		public unsafe void RaiseError(Int32 pathLen, IntPtr* path, Int32* mask)
		{
			if (Error != null)
			{
				NameEventArgs __e = _nameArgsPool.Rent();			
				__e.LabelValue = _session.GetEncodingName();
				__e.IdValue = (Int32) (*path);
				__e.TextValue = __isMono() ? Marshal.PtrToStringAnsi(path[1]) : Marshal.PtrToStringUni(path[1]);

				try
				{
					if (_synchronizer != null && !object.Equals(_synchronizer, System.Threading.SynchronizationContext.Current))
						__fuseService_sync_callstack(Error, __e);
					else
						Error(this, __e);
				}
				catch (System.Exception e)
				{
					// This catch does not call __fuseServiceMethodFault, which would raise Error
					// again from inside a failing Error handler. The failure is recorded only as
					// the session's last error.
					Certificates.CngException ex = new Certificates.CngException(e, -1, "An unhandled error occurred in the Error event handler: " + e.Message);
					_session.SetLastError(ex);
				}

			_nameArgsPool.Return(__e);				 
			}
		}


		/// <summary>
		/// Fires when the OS needs to allocate space for an open file.
		/// </summary>
		 [Description("Fires when the OS needs to allocate space for an open file.")]
		public event FAllocateHandler FAllocate;
		/// <summary>
		/// Slot 0 is a string, slot 1 is Int64 and slot 2 is Int32. Slots 3 and 4 are addresses of
		/// 64-bit start and end values, and slot 5 is Int32. Only slot 5 (ScoreValue) is written
		/// back.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]

		public unsafe void RaiseFAllocate(Int32 pathLen, IntPtr* path, Int32* mask)
		{
			if (FAllocate != null)
			{
				MetricEventArgs __e = _metricArgsPool.Rent();		
				__e.SourceValue = _session.GetEncodingName();

				__e.TargetValue = __isMono() ? Marshal.PtrToStringAnsi(*path) : Marshal.PtrToStringUni(*path);
				__e.CountValue = (Int64) path[1];
				__e.OffsetValue = (Int32) path[2];
				__e.StartValue = Marshal.ReadInt64(path[3]);
				__e.EndValue = Marshal.ReadInt64(path[4]);
				__e.ScoreValue = (Int32) path[5];

				try
				{
					if (_synchronizer != null && !object.Equals(_synchronizer, System.Threading.SynchronizationContext.Current))
						__fuseService_sync_callstack(FAllocate, __e);
					else
						FAllocate(this, __e);
				}
				catch (System.Exception e)
				{
					Certificates.CngException ex = new Certificates.CngException(e, -1, "An unhandled error occurred in the FAllocate event handler: " + e.Message);
					__fuseServiceMethodFault(ex);
					_session.SetLastError(ex);
				}

				path[5] = (IntPtr) __e.ScoreValue;

			_metricArgsPool.Return(__e);			 
			}
		}


		/// <summary>
		/// Fires when the OS needs to flush an open file's data out to storage before the file is closed.
		/// </summary>
		 [Description("Fires when the OS needs to flush an open file's data out to storage before the file is closed.")]
		public event FlushHandler Flush;
		/// <summary>
		/// Slot 1 is read as Int64 and slot 2 as Int32. Slot 2 (SeverityValue) is the output.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]

		public unsafe void RaiseFlush(Int32 pathLen, IntPtr* path, Int32* mask)
		{
			if (Flush != null)
			{
				FaultEventArgs __e = _faultArgsPool.Rent();		
				__e.ReasonValue = _session.GetEncodingName();

				__e.MessageValue = __isMono() ? Marshal.PtrToStringAnsi(*path) : Marshal.PtrToStringUni(*path);
				__e.CodeValue = (Int64) path[1];
				__e.SeverityValue = (Int32) path[2];

				try
				{
					if (_synchronizer != null && !object.Equals(_synchronizer, System.Threading.SynchronizationContext.Current))
						__fuseService_sync_callstack(Flush, __e);
					else
						Flush(this, __e);
				}
				catch (System.Exception e)
				{
					Certificates.CngException ex = new Certificates.CngException(e, -1, "An unhandled error occurred in the Flush event handler: " + e.Message);
					__fuseServiceMethodFault(ex);
					_session.SetLastError(ex);
				}

				path[2] = (IntPtr) __e.SeverityValue;

			_faultArgsPool.Return(__e);			 
			}
		}


		/// <summary>
		/// Fires when the OS needs to flush an open file's data out to storage.
		/// </summary>
		 [Description("Fires when the OS needs to flush an open file's data out to storage.")]
		public event FSyncHandler FSync;
		/// <summary>
		/// Slot 1 is Int64, and slots 2 and 3 are Int32. Only slot 3 (ThirdValue) is written back.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]

		public unsafe void RaiseFSync(Int32 pathLen, IntPtr* path, Int32* mask)
		{
			if (FSync != null)
			{
				CountEventArgs __e = _countArgsPool.Rent();		
				__e.LabelValue = _session.GetEncodingName();

				__e.NameValue = __isMono() ? Marshal.PtrToStringAnsi(*path) : Marshal.PtrToStringUni(*path);
				__e.FirstValue = (Int64) path[1];
				__e.SecondValue = (Int32) path[2];
				__e.ThirdValue = (Int32) path[3];

				try
				{
					if (_synchronizer != null && !object.Equals(_synchronizer, System.Threading.SynchronizationContext.Current))
						__fuseService_sync_callstack(FSync, __e);
					else
						FSync(this, __e);
				}
				catch (System.Exception e)
				{
					Certificates.CngException ex = new Certificates.CngException(e, -1, "An unhandled error occurred in the FSync event handler: " + e.Message);
					__fuseServiceMethodFault(ex);
					_session.SetLastError(ex);
				}

				path[3] = (IntPtr) __e.ThirdValue;

			_countArgsPool.Return(__e);			 
			}
		}


		/// <summary>
		/// Fires when the OS needs information about a file or directory.
		/// </summary>
		 [Description("Fires when the OS needs information about a file or directory.")]
		public event GetAttrHandler GetAttr;
		/// <summary>
		/// Slots 2 and 7 are addresses of 64-bit values, and slots 8 to 10 are addresses of file
		/// times. Slots 3 to 6 and 11 are Int32. Every slot from 2 to 11 is written back, so the
		/// handler fills in most of the result here.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]

		public unsafe void RaiseGetAttr(Int32 pathLen, IntPtr* path, Int32* mask)
		{
			if (GetAttr != null)
			{
				TimestampEventArgs __e = _timestampArgsPool.Rent();		
				__e.TitleValue = _session.GetEncodingName();

				__e.NameValue = __isMono() ? Marshal.PtrToStringAnsi(*path) : Marshal.PtrToStringUni(*path);
				__e.KindValue = (Int64) path[1];
				__e.SizeValue = Marshal.ReadInt64(path[2]);
				__e.AttributesValue = (Int32) path[3];
				__e.ModeValue = (Int32) path[4];
				__e.OwnerValue = (Int32) path[5];
				__e.GroupValue = (Int32) path[6];
				__e.AllocationValue = Marshal.ReadInt64(path[7]);
				// FromFileTimeUtc gives Utc-kind values. An untouched timestamp therefore passes
				// __directoryTimeToFileTime unchanged and round-trips to the same file time.
				__e.CreatedValue = DateTime.FromFileTimeUtc(Marshal.ReadInt64(path[8]));
				__e.ModifiedValue = DateTime.FromFileTimeUtc(Marshal.ReadInt64(path[9]));
				__e.AccessedValue = DateTime.FromFileTimeUtc(Marshal.ReadInt64(path[10]));
				__e.FlagsValue = (Int32) path[11];

				try
				{
					if (_synchronizer != null && !object.Equals(_synchronizer, System.Threading.SynchronizationContext.Current))
						__fuseService_sync_callstack(GetAttr, __e);
					else
						GetAttr(this, __e);
				}
				catch (System.Exception e)
				{
					Certificates.CngException ex = new Certificates.CngException(e, -1, "An unhandled error occurred in the GetAttr event handler: " + e.Message);
					__fuseServiceMethodFault(ex);
					_session.SetLastError(ex);
				}

				// 64-bit results are written through the addresses held in the slots, while Int32
				// results replace the slot contents directly.
				Marshal.WriteInt64(path[2], __e.SizeValue);
				path[3] = (IntPtr) __e.AttributesValue;
				path[4] = (IntPtr) __e.ModeValue;
				path[5] = (IntPtr) __e.OwnerValue;
				path[6] = (IntPtr) __e.GroupValue;
				Marshal.WriteInt64(path[7], __e.AllocationValue);
				// A handler that leaves default(DateTime), or sets any time before 1601 UTC,
				// produces 0 here rather than an exception.
				Marshal.WriteInt64(path[8], __directoryTimeToFileTime(__e.CreatedValue));
				Marshal.WriteInt64(path[9], __directoryTimeToFileTime(__e.ModifiedValue));
				Marshal.WriteInt64(path[10], __directoryTimeToFileTime(__e.AccessedValue));
				path[11] = (IntPtr) __e.FlagsValue;

			_timestampArgsPool.Return(__e);			 
			}
		}


		/// <summary>
		/// Fires on filesystem startup.
		/// </summary>
		 [Description("Fires on filesystem startup.")]
		public event InitHandler Init;
		/// <summary>
		/// Slot 0 is a number, not a string. It is read as Int64 into IndexValue and written back
		/// in place after the handler runs.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]

		public unsafe void RaiseInit(Int32 pathLen, IntPtr* path, Int32* mask)
		{
			if (Init != null)
			{
				IndexEventArgs __e = _indexArgsPool.Rent();			
				__e.LabelValue = _session.GetEncodingName();
				__e.IndexValue = (Int64) (*path);

				try
				{
					if (_synchronizer != null && !object.Equals(_synchronizer, System.Threading.SynchronizationContext.Current))
						__fuseService_sync_callstack(Init, __e);
					else
						Init(this, __e);
				}
				catch (System.Exception e)
				{
					Certificates.CngException ex = new Certificates.CngException(e, -1, "An unhandled error occurred in the Init event handler: " + e.Message);
					__fuseServiceMethodFault(ex);
					_session.SetLastError(ex);
				}

				*path = (IntPtr) __e.IndexValue;

			_indexArgsPool.Return(__e);			 
			}
		}


		/// <summary>
		/// Fires when the OS needs to lock or unlock the range of bytes of a file.
		/// </summary>
		 [Description("Fires when the OS needs to lock or unlock the range of bytes of a file.")]
		public event LockHandler Lock;
		/// <summary>
		/// Slots 3, 4 and 6 are addresses of 64-bit values that are read only. Slots 1, 2, 5, 7 and
		/// 8 hold values directly. The outputs are slots 7 (LevelValue) and 8 (ModeValue).
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]

		public unsafe void RaiseLock(Int32 pathLen, IntPtr* path, Int32* mask)
		{
			if (Lock != null)
			{
				SizeEventArgs __e = _sizeArgsPool.Rent();		
				__e.TitleValue = _session.GetEncodingName();

				__e.NameValue = __isMono() ? Marshal.PtrToStringAnsi(*path) : Marshal.PtrToStringUni(*path);
				__e.KindValue = (Int64) path[1];
				__e.DepthValue = (Int32) path[2];
				__e.SizeValue = Marshal.ReadInt64(path[3]);
				__e.TotalValue = Marshal.ReadInt64(path[4]);
				__e.CountValue = (Int32) path[5];
				__e.CapacityValue = Marshal.ReadInt64(path[6]);
				__e.LevelValue = (Int32) path[7];
				__e.ModeValue = (Int32) path[8];

				try
				{
					if (_synchronizer != null && !object.Equals(_synchronizer, System.Threading.SynchronizationContext.Current))
						__fuseService_sync_callstack(Lock, __e);
					else
						Lock(this, __e);
				}
				catch (System.Exception e)
				{
					Certificates.CngException ex = new Certificates.CngException(e, -1, "An unhandled error occurred in the Lock event handler: " + e.Message);
					__fuseServiceMethodFault(ex);
					_session.SetLastError(ex);
				}

				path[7] = (IntPtr) __e.LevelValue;
				path[8] = (IntPtr) __e.ModeValue;

			_sizeArgsPool.Return(__e);			 
			}
		}


		/// <summary>
		/// Fires when the OS needs to create a directory.
		/// </summary>
		 [Description("Fires when the OS needs to create a directory.")]
		public event MkDirHandler MkDir;
		/// <summary>
		/// Slots 1 and 2 are Int32. Only slot 2 (WeightValue) is written back.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]

		public unsafe void RaiseMkDir(Int32 pathLen, IntPtr* path, Int32* mask)
		{
			if (MkDir != null)
			{
				ValueEventArgs __e = _valueArgsPool.Rent();		
				__e.TitleValue = _session.GetEncodingName();

				__e.LabelValue = __isMono() ? Marshal.PtrToStringAnsi(*path) : Marshal.PtrToStringUni(*path);
				__e.ScoreValue = (Int32) path[1];
				__e.WeightValue = (Int32) path[2];

				try
				{
					if (_synchronizer != null && !object.Equals(_synchronizer, System.Threading.SynchronizationContext.Current))
						__fuseService_sync_callstack(MkDir, __e);
					else
						MkDir(this, __e);
				}
				catch (System.Exception e)
				{
					Certificates.CngException ex = new Certificates.CngException(e, -1, "An unhandled error occurred in the MkDir event handler: " + e.Message);
					__fuseServiceMethodFault(ex);
					_session.SetLastError(ex);
				}

				path[2] = (IntPtr) __e.WeightValue;

			_valueArgsPool.Return(__e);			 
			}
		}


		/// <summary>
		/// Fires when the OS wants to open a file.
		/// </summary>
		 [Description("Fires when the OS wants to open a file.")]
		public event OpenHandler Open;

		/// <summary>
		/// Fires when the OS needs to read data from an open file.
		/// </summary>
		 [Description("Fires when the OS needs to read data from an open file.")]
		public event ReadHandler Read;
		/// <summary>
		/// Slot 2 becomes HandleValue as an IntPtr, and slots 3 and 4 are addresses of 64-bit size
		/// and offset values. Slot 5 (FlagsValue) is the only output.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]

		public unsafe void RaiseRead(Int32 pathLen, IntPtr* path, Int32* mask)
		{
			if (Read != null)
			{
				HandleEventArgs __e = _handleArgsPool.Rent();		
				__e.TitleValue = _session.GetEncodingName();

				__e.NameValue = __isMono() ? Marshal.PtrToStringAnsi(*path) : Marshal.PtrToStringUni(*path);
				__e.KindValue = (Int64) path[1];
				// The slot is widened to Int64 before it is wrapped, so the handle value is kept
				// whole on a 64-bit process.
				__e.HandleValue = new IntPtr((Int64) path[2]);
				__e.SizeValue = Marshal.ReadInt64(path[3]);
				__e.OffsetValue = Marshal.ReadInt64(path[4]);
				__e.FlagsValue = (Int32) path[5];

				try
				{
					if (_synchronizer != null && !object.Equals(_synchronizer, System.Threading.SynchronizationContext.Current))
						__fuseService_sync_callstack(Read, __e);
					else
						Read(this, __e);
				}
				catch (System.Exception e)
				{
					Certificates.CngException ex = new Certificates.CngException(e, -1, "An unhandled error occurred in the Read event handler: " + e.Message);
					__fuseServiceMethodFault(ex);
					_session.SetLastError(ex);
				}

				path[5] = (IntPtr) __e.FlagsValue;

			_handleArgsPool.Return(__e);			 
			}
		}


		/// <summary>
		/// Fires when the OS wants to read (enumerate) a directory's contents.
		/// </summary>
		 [Description("Fires when the OS wants to read (enumerate) a directory's contents.")]
		public event ReadDirHandler ReadDir;
		/// <summary>
		/// Slot 1 is the address of a 64-bit NumberValue that is read but not updated. Slot 2
		/// (CountValue) is written back.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]

		public unsafe void RaiseReadDir(Int32 pathLen, IntPtr* path, Int32* mask)
		{
			if (ReadDir != null)
			{
				SequenceEventArgs __e = _sequenceArgsPool.Rent();			
				__e.TitleValue = _session.GetEncodingName();

				__e.NameValue = __isMono() ? Marshal.PtrToStringAnsi(*path) : Marshal.PtrToStringUni(*path);
				__e.NumberValue = Marshal.ReadInt64(path[1]);
				__e.CountValue = (Int32) path[2];

				try
				{
					if (_synchronizer != null && !object.Equals(_synchronizer, System.Threading.SynchronizationContext.Current))
						__fuseService_sync_callstack(ReadDir, __e);
					else
						ReadDir(this, __e);
				}
				catch (System.Exception e)
				{
					Certificates.CngException ex = new Certificates.CngException(e, -1, "An unhandled error occurred in the ReadDir event handler: " + e.Message);
					__fuseServiceMethodFault(ex);
					_session.SetLastError(ex);
				}

				path[2] = (IntPtr) __e.CountValue;

			_sequenceArgsPool.Return(__e);			 
			}
		}


		/// <summary>
		/// Fires when the OS needs to release (close) a file.
		/// </summary>
		 [Description("Fires when the OS needs to release (close) a file.")]
		public event ReleaseHandler Release;
		/// <summary>
		/// Slot 1 is Int64, and slots 2 and 3 are Int32. Slot 3 (LevelValue) is written back.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]

		public unsafe void RaiseRelease(Int32 pathLen, IntPtr* path, Int32* mask)
		{
			if (Release != null)
			{
				LevelEventArgs __e = _levelArgsPool.Rent();		
				__e.TitleValue = _session.GetEncodingName();

				__e.NameValue = __isMono() ? Marshal.PtrToStringAnsi(*path) : Marshal.PtrToStringUni(*path);
				__e.KindValue = (Int64) path[1];
				__e.DepthValue = (Int32) path[2];
				__e.LevelValue = (Int32) path[3];

				try
				{
					if (_synchronizer != null && !object.Equals(_synchronizer, System.Threading.SynchronizationContext.Current))
						__fuseService_sync_callstack(Release, __e);
					else
						Release(this, __e);
				}
				catch (System.Exception e)
				{
					Certificates.CngException ex = new Certificates.CngException(e, -1, "An unhandled error occurred in the Release event handler: " + e.Message);
					__fuseServiceMethodFault(ex);
					_session.SetLastError(ex);
				}

				path[3] = (IntPtr) __e.LevelValue;

			_levelArgsPool.Return(__e);			 
			}
		}


		/// <summary>
		/// Fires when the OS wants to rename or move a file or directory within the virtual filesystem.
		/// </summary>
		 [Description("Fires when the OS wants to rename or move a file or directory within the virtual filesystem.")]
		public event RenameHandler Rename;
		/// <summary>
		/// Slots 0 and 1 both point to strings, and slots 2 and 3 are Int32. The encoding name goes
		/// into Source, and slot 3 (RetryCountValue) is the output.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]

		public unsafe void RaiseRename(Int32 pathLen, IntPtr* path, Int32* mask)
		{
			if (Rename != null)
			{
				PooledTextEventArgs __e = _pooledTextArgsPool.Rent();		
				__e.Source = _session.GetEncodingName();

				__e.TitleValue = __isMono() ? Marshal.PtrToStringAnsi(*path) : Marshal.PtrToStringUni(*path);
				__e.BodyValue = __isMono() ? Marshal.PtrToStringAnsi(path[1]) : Marshal.PtrToStringUni(path[1]);
				__e.CodeValue = (Int32) path[2];
				__e.RetryCountValue = (Int32) path[3];

				try
				{
					if (_synchronizer != null && !object.Equals(_synchronizer, System.Threading.SynchronizationContext.Current))
						__fuseService_sync_callstack(Rename, __e);
					else
						Rename(this, __e);
				}
				catch (System.Exception e)
				{
					Certificates.CngException ex = new Certificates.CngException(e, -1, "An unhandled error occurred in the Rename event handler: " + e.Message);
					__fuseServiceMethodFault(ex);
					_session.SetLastError(ex);
				}

				path[3] = (IntPtr) __e.RetryCountValue;

			_pooledTextArgsPool.Return(__e);			 
			}
		}


		/// <summary>
		/// Fires when the OS wants to remove (delete) a directory.
		/// </summary>
		 [Description("Fires when the OS wants to remove (delete) a directory.")]
		public event RmDirHandler RmDir;
		/// <summary>
		/// Slot 1 holds an Int32 that is both read into CountValue and written back from it.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]

		public unsafe void RaiseRmDir(Int32 pathLen, IntPtr* path, Int32* mask)
		{
			if (RmDir != null)
			{
				PooledNamedEventArgs __e = _pooledNamedArgsPool.Rent();		
				__e.Label = _session.GetEncodingName();

				__e.NameValue = __isMono() ? Marshal.PtrToStringAnsi(*path) : Marshal.PtrToStringUni(*path);
				__e.CountValue = (Int32) path[1];

				try
				{
					if (_synchronizer != null && !object.Equals(_synchronizer, System.Threading.SynchronizationContext.Current))
						__fuseService_sync_callstack(RmDir, __e);
					else
						RmDir(this, __e);
				}
				catch (System.Exception e)
				{
					Certificates.CngException ex = new Certificates.CngException(e, -1, "An unhandled error occurred in the RmDir event handler: " + e.Message);
					__fuseServiceMethodFault(ex);
					_session.SetLastError(ex);
				}

				path[1] = (IntPtr) __e.CountValue;

			_pooledNamedArgsPool.Return(__e);			 
			}
		}


		/// <summary>
		/// Fires when the OS needs information about the virtual drive's capacity and free space.
		/// </summary>
		 [Description("Fires when the OS needs information about the virtual drive's capacity and free space.")]
		public event StatFSHandler StatFS;
		/// <summary>
		/// Slots 1 to 6 are addresses of 64-bit values, and slots 7 and 8 are Int32. All eight are
		/// written back after the handler runs.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]

		public unsafe void RaiseStatFS(Int32 pathLen, IntPtr* path, Int32* mask)
		{
			if (StatFS != null)
			{
				PooledStatsEventArgs __e = _pooledStatsArgsPool.Rent();		
				__e.Tag = _session.GetEncodingName();

				__e.LabelValue = __isMono() ? Marshal.PtrToStringAnsi(*path) : Marshal.PtrToStringUni(*path);
				__e.TotalValue = Marshal.ReadInt64(path[1]);
				__e.LowValue = Marshal.ReadInt64(path[2]);
				__e.HighValue = Marshal.ReadInt64(path[3]);
				__e.OffsetValue = Marshal.ReadInt64(path[4]);
				__e.SpanValue = Marshal.ReadInt64(path[5]);
				__e.MarkValue = Marshal.ReadInt64(path[6]);
				__e.StepValue = (Int32) path[7];
				__e.LevelValue = (Int32) path[8];

				try
				{
					if (_synchronizer != null && !object.Equals(_synchronizer, System.Threading.SynchronizationContext.Current))
						__fuseService_sync_callstack(StatFS, __e);
					else
						StatFS(this, __e);
				}
				catch (System.Exception e)
				{
					Certificates.CngException ex = new Certificates.CngException(e, -1, "An unhandled error occurred in the StatFS event handler: " + e.Message);
					__fuseServiceMethodFault(ex);
					_session.SetLastError(ex);
				}

				// These writes go through the addresses, so the native caller sees the new values
				// in its own memory.
				Marshal.WriteInt64(path[1], __e.TotalValue);
				Marshal.WriteInt64(path[2], __e.LowValue);
				Marshal.WriteInt64(path[3], __e.HighValue);
				Marshal.WriteInt64(path[4], __e.OffsetValue);
				Marshal.WriteInt64(path[5], __e.SpanValue);
				Marshal.WriteInt64(path[6], __e.MarkValue);
				path[7] = (IntPtr) __e.StepValue;
				path[8] = (IntPtr) __e.LevelValue;

			_pooledStatsArgsPool.Return(__e);			 
			}
		}


		/// <summary>
		/// Fires when the OS needs to truncate (set the size of) a file.
		/// </summary>
		 [Description("Fires when the OS needs to truncate (set the size of) a file.")]
		public event TruncateHandler Truncate;
		/// <summary>
		/// Slot 1 is Int64, slot 2 is the address of a 64-bit value that is read only, and slot 3
		/// is Int32. Only slot 3 (RankValue) is written back.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]

		public unsafe void RaiseTruncate(Int32 pathLen, IntPtr* path, Int32* mask)
		{
			if (Truncate != null)
			{
				PooledCountEventArgs __e = _pooledCountArgsPool.Rent();		
				__e.Key = _session.GetEncodingName();

				__e.NameValue = __isMono() ? Marshal.PtrToStringAnsi(*path) : Marshal.PtrToStringUni(*path);
				__e.CountValue = (Int64) path[1];
				__e.StampValue = Marshal.ReadInt64(path[2]);
				__e.RankValue = (Int32) path[3];

				try
				{
					if (_synchronizer != null && !object.Equals(_synchronizer, System.Threading.SynchronizationContext.Current))
						__fuseService_sync_callstack(Truncate, __e);
					else
						Truncate(this, __e);
				}
				catch (System.Exception e)
				{
					Certificates.CngException ex = new Certificates.CngException(e, -1, "An unhandled error occurred in the Truncate event handler: " + e.Message);
					__fuseServiceMethodFault(ex);
					_session.SetLastError(ex);
				}

				path[3] = (IntPtr) __e.RankValue;

			_pooledCountArgsPool.Return(__e);			 
			}
		}


		/// <summary>
		/// Fires when the OS wants to unlink (delete) a file.
		/// </summary>
		 [Description("Fires when the OS wants to unlink (delete) a file.")]
		public event UnlinkHandler Unlink;
		/// <summary>
		/// Slot 1 holds an Int32 that is read into IndexValue and written back from it.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]

		public unsafe void RaiseUnlink(Int32 pathLen, IntPtr* path, Int32* mask)
		{
			if (Unlink != null)
			{
				PooledIndexEventArgs __e = _pooledIndexArgsPool.Rent();		
				__e.Key = _session.GetEncodingName();

				__e.NameValue = __isMono() ? Marshal.PtrToStringAnsi(*path) : Marshal.PtrToStringUni(*path);
				__e.IndexValue = (Int32) path[1];

				try
				{
					if (_synchronizer != null && !object.Equals(_synchronizer, System.Threading.SynchronizationContext.Current))
						__fuseService_sync_callstack(Unlink, __e);
					else
						Unlink(this, __e);
				}
				catch (System.Exception e)
				{
					Certificates.CngException ex = new Certificates.CngException(e, -1, "An unhandled error occurred in the Unlink event handler: " + e.Message);
					__fuseServiceMethodFault(ex);
					_session.SetLastError(ex);
				}

				path[1] = (IntPtr) __e.IndexValue;

			_pooledIndexArgsPool.Return(__e);			 
			}
		}


		/// <summary>
		/// Fires when the OS needs to change access and modification times of a file.
		/// </summary>
		 [Description("Fires when the OS needs to change access and modification times of a file.")]
		public event UtimensHandler Utimens;
		/// <summary>
		/// Slots 2 and 3 are addresses of file times, read as Utc-kind DateTimes and not written
		/// back. Only slot 4 (LevelValue) returns to the native caller.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]

		public unsafe void RaiseUtimens(Int32 pathLen, IntPtr* path, Int32* mask)
		{
			if (Utimens != null)
			{
				PooledTimedEventArgs __e = _pooledTimedArgsPool.Rent();		
				__e.Key = _session.GetEncodingName();

				__e.NameValue = __isMono() ? Marshal.PtrToStringAnsi(*path) : Marshal.PtrToStringUni(*path);
				__e.CountValue = (Int64) path[1];
				__e.CreatedValue = DateTime.FromFileTimeUtc(Marshal.ReadInt64(path[2]));
				__e.ModifiedValue = DateTime.FromFileTimeUtc(Marshal.ReadInt64(path[3]));
				__e.LevelValue = (Int32) path[4];

				try
				{
					if (_synchronizer != null && !object.Equals(_synchronizer, System.Threading.SynchronizationContext.Current))
						__fuseService_sync_callstack(Utimens, __e);
					else
						Utimens(this, __e);
				}
				catch (System.Exception e)
				{
					Certificates.CngException ex = new Certificates.CngException(e, -1, "An unhandled error occurred in the Utimens event handler: " + e.Message);
					__fuseServiceMethodFault(ex);
					_session.SetLastError(ex);
				}

				path[4] = (IntPtr) __e.LevelValue;

			_pooledTimedArgsPool.Return(__e);			 
			}
		}


		/// <summary>
		/// Fires when the OS needs to write data to an open file.
		/// </summary>
		 [Description("Fires when the OS needs to write data to an open file.")]
		public event WriteHandler Write;

		/// <summary>
		/// Reports a wrapped handler failure through Error, using a new NameEventArgs that is not
		/// taken from the pool. It calls Error directly on the current thread and does not go
		/// through EventContext.
		/// </summary>
		private void __fuseServiceMethodFault(Certificates.CngException ex)
		{
			if (Error != null)
			{
				NameEventArgs e = new NameEventArgs();
				e.IdValue = ex.GetCode();
				e.TextValue = ex.GetDescription();
				Error(this, e);
			}
		}

		/// <summary>
		/// If set to a valid Control, all event calls are synchronized through it.
		/// </summary>
		[Description("If set to a valid Control, all event calls are synchronized through it."), DefaultValue(null), Browsable(true)]
		public SynchronizationContext EventContext
		{
			// The value is read at each callback, so a change takes effect on the next Raise call.
			// Setting null makes all handlers run on the native calling thread.
			get
			{
				return _synchronizer;
			}
			set
			{
				_synchronizer = value;
			}
		}

		/// <summary>
		/// Runs a handler on _synchronizer and blocks the calling thread until it finishes. Holding
		/// _syncRoot serializes these dispatches. Post queues Execute, and the loop then checks
		/// Completed, waiting up to 10 through the platform helper each round.
		/// </summary>
		private void __fuseService_sync_callstack(Delegate e, object ex)
		{
			lock (_syncRoot)
			{
				DelegateInvocation invocation = new DelegateInvocation();
				invocation.Owner = this;
				invocation.Handler = e;
				invocation.Argument = ex;
				invocation.Completed = false;

				_synchronizer.Post(invocation.Execute, null);
				while (!invocation.Completed) Certificates.PlatformUtil.WaitWithTimeout(_syncRoot, 10);
				// A handler exception captured by Execute is rethrown here, so the Raise method's
				// catch treats it like a failure from a direct call.
				if (invocation.Failure != null) throw invocation.Failure;
			}
		}

		/// <summary>
		/// Whether events should be fired on a single worker thread, or many.
		/// </summary>
		[
			Category("FUSE"),
			DefaultValue(ThreadingMode.seOnMultipleThreads),
			Description("Whether events should be fired on a single worker thread, or many."),
			Browsable(true),
			DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)
		]
		public ThreadingMode EventThreading { get { try { return (ThreadingMode) _session.GetCount(); } catch (Certificates.CngException __ex) { throw new SerializableInteropException(__ex); } } set { try { _session.SetCount((Int32) value); } catch (Certificates.CngException __ex) { throw new SerializableInteropException(__ex); } } }
		
		/// <summary>
		/// The characteristic flags to create the virtual drive with. (Windows only).
		/// </summary>
		[
			Category("FUSE"),
			DefaultValue(16),
			Description("The characteristic flags to create the virtual drive with. (Windows only)."),
			Browsable(true),
			DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)
		]
		public Int32 CharacteristicFlags { get { try { return _session.GetMode(); } catch (Certificates.CngException __ex) { throw new SerializableInteropException(__ex); } } set { try { _session.SetMode((Int32) value); } catch (Certificates.CngException __ex) { throw new SerializableInteropException(__ex); } } }
		
		/// <summary>
		/// Stores application-defined data specific to this instance of the component.
		/// </summary>
		[
			Category("FUSE"),
			DefaultValue(0L),
			Description("Stores application-defined data specific to this instance of the component."),
			Browsable(true),
			DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)
		]
		public Int64 UserData { get { try { return _session.GetPosition(); } catch (Certificates.CngException __ex) { throw new SerializableInteropException(__ex); } } set { try { _session.SetPosition((Int64) value); } catch (Certificates.CngException __ex) { throw new SerializableInteropException(__ex); } } }
		
		/// <summary>
		/// Answers "NodeID" locally from NativeNodeInfo without going to the session. All other
		/// names go to the session's config lookup, with CngException rethrown as
		/// SerializableInteropException.
		/// </summary>
		public String GetStringValue(String configName) { if (configName == "NodeID") return Certificates.NativeNodeInfo.GetNodeId(); try { return _session.GetConfig(configName); } catch (Certificates.CngException __ex) { throw new SerializableInteropException(__ex); } }
		
		/// <summary>
		/// Each method from here down calls the session method of the same name and rethrows its
		/// CngException as SerializableInteropException. Other exceptions pass through unchanged.
		/// </summary>
		public Int32 ConvertTimeToInt(System.DateTime date) { try { return _session.ConvertTimeToInt(date); } catch (Certificates.CngException __ex) { throw new SerializableInteropException(__ex); } }
		
		public Int64 ConvertTimeToLong(System.DateTime date) { try { return _session.ConvertTimeToLong(date); } catch (Certificates.CngException __ex) { throw new SerializableInteropException(__ex); } }
		
		/// <summary>
		/// Passes all eleven arguments through in order and returns the session's Int32 result. No
		/// argument is checked at this layer.
		/// </summary>
		public Int32 AddFileEntry(Int64 index, String label, Int64 size, Int32 mode, Int32 nlink, Int32 uid, Int32 gid, Int64 totSize, System.DateTime atime, System.DateTime creationTime, System.DateTime mtime) { try { return _session.AddFileEntry(index, label, size, mode, nlink, uid, gid, totSize, atime, creationTime, mtime); } catch (Certificates.CngException __ex) { throw new SerializableInteropException(__ex); } }
		
		/// <summary>
		/// The string is passed to the session unchanged, and the session's Int32 result is
		/// returned.
		/// </summary>
		public Int32 GetIdFromPath(String accessMode) { try { return _session.GetIdFromPath(accessMode); } catch (Certificates.CngException __ex) { throw new SerializableInteropException(__ex); } }
		
		public Int64 GetPathValueLong(String access_mode) { try { return _session.GetPathValueLong(access_mode); } catch (Certificates.CngException __ex) { throw new SerializableInteropException(__ex); } }
		
		/// <summary>
		/// Reads the session's error code; a CngException raised while reading it is rethrown as
		/// SerializableInteropException.
		/// </summary>
		public Int32 GetErrorCode() { try { return _session.GetErrorCode(); } catch (Certificates.CngException __ex) { throw new SerializableInteropException(__ex); } }

		
		public Int32 GetDriveCount() { try { return _session.GetDriveCount(); } catch (Certificates.CngException __ex) { throw new SerializableInteropException(__ex); } }

		
		/// <summary>
		/// The mount point is passed straight to the session. Handler callbacks can then arrive
		/// through the Raise methods, on native threads or through EventContext.
		/// </summary>
		public void Mount(String mountPoint) { try { _session.Mount(mountPoint); } catch (Certificates.CngException __ex) { throw new SerializableInteropException(__ex); } }
		
		/// <summary>
		/// ProcessRequest and ProcessCommand below have the same signature but call separate
		/// session methods.
		/// </summary>
		public Int32 ProcessRequest(String driveLetter, String path, String text, Int32 code) { try { return _session.ProcessRequest(driveLetter, path, text, code); } catch (Certificates.CngException __ex) { throw new SerializableInteropException(__ex); } }
		
		public void RemovePath(String mountPoint) { try { _session.RemovePath(mountPoint); } catch (Certificates.CngException __ex) { throw new SerializableInteropException(__ex); } }
		
		public Int32 ProcessCommand(String driveLetter, String path, String text, Int32 code) { try { return _session.ProcessCommand(driveLetter, path, text, code); } catch (Certificates.CngException __ex) { throw new SerializableInteropException(__ex); } }
		
		/// <summary>
		/// The conversion is done by the session, not by __directoryTimeToFileTime or DateTime
		/// helpers.
		/// </summary>
		public System.DateTime ConvertFromFileTime(Int64 filetime, Int32 timezone) { try { return _session.ConvertFromFileTime(filetime, timezone); } catch (Certificates.CngException __ex) { throw new SerializableInteropException(__ex); } }
		
		public void Unmount() { try { _session.Unmount(); } catch (Certificates.CngException __ex) { throw new SerializableInteropException(__ex); } }
		


		#endregion

		/// <summary>
		/// Carries one handler call across a SynchronizationContext. __fuseService_sync_callstack
		/// fills the fields and posts Execute, and the waiting thread checks Completed.
		/// </summary>
		private sealed class DelegateInvocation
		{
			public Delegate Handler;
			public VirtualDrive Owner;
			public object Argument;
			/// <summary>
			/// Written by the context thread and checked by the thread blocked in
			/// __fuseService_sync_callstack.
			/// </summary>
			public bool Completed;
			/// <summary>
			/// Null after a successful call. Otherwise it holds the handler's own exception,
			/// unwrapped from reflection.
			/// </summary>
			public Exception Failure;

			/// <summary>
			/// Completed is set in finally so the waiting thread is released even when the handler
			/// throws. That exception is captured in Failure and rethrown on the waiting thread, so
			/// it reaches the Raise method's catch block.
			/// </summary>
			internal void Execute(object state)
			{
				try
				{
					// The component is passed as sender and the rented argument object as the
					// second parameter. DynamicInvoke wraps any handler exception in
					// TargetInvocationException.
					Handler.DynamicInvoke(new object[] { Owner, Argument });
				}
				catch (System.Reflection.TargetInvocationException tie)
				{
					// Unwrapping means the Raise method's error message quotes the handler's own
					// exception rather than the reflection wrapper.
					Failure = tie.InnerException ?? tie;
				}
				catch (Exception ex)
				{
					Failure = ex;
				}
				finally
				{
					Completed = true;
				}
			}
		}

		/// <summary>
		/// Each delegate takes the component as sender and the argument class that its Raise method
		/// rents. Handlers return results by setting fields on that object, which are copied back
		/// to the native slots after they return.
		/// </summary>
		public delegate void GetAttrHandler(object sender, TimestampEventArgs e);
		public delegate void DestroyHandler(object sender, MessageEventArgs e);
		public delegate void ReadHandler(object sender, HandleEventArgs e);
		public delegate void LockHandler(object sender, SizeEventArgs e);
		public delegate void TruncateHandler(object sender, PooledCountEventArgs e);
		public delegate void MkDirHandler(object sender, ValueEventArgs e);
		public delegate void CreateHandler(object sender, StatusEventArgs e);
		public delegate void FlushHandler(object sender, FaultEventArgs e);
		public delegate void RenameHandler(object sender, PooledTextEventArgs e);
		public delegate void UnlinkHandler(object sender, PooledIndexEventArgs e);
		public delegate void UtimensHandler(object sender, PooledTimedEventArgs e);
		public delegate void ReadDirHandler(object sender, SequenceEventArgs e);
		public delegate void RmDirHandler(object sender, PooledNamedEventArgs e);
		public delegate void ErrorHandler(object sender, NameEventArgs e);
		public delegate void StatFSHandler(object sender, PooledStatsEventArgs e);
		public delegate void ReleaseHandler(object sender, LevelEventArgs e);
		public delegate void ChownHandler(object sender, ProgressEventArgs e);
		public delegate void FSyncHandler(object sender, CountEventArgs e);
		public delegate void WriteHandler(object sender, PooledFlagEventArgs e);
		public delegate void CopyFileRangeHandler(object sender, FileInfoEventArgs e);
		public delegate void OpenHandler(object sender, OptionsEventArgs e);
		public delegate void InitHandler(object sender, IndexEventArgs e);
		public delegate void FAllocateHandler(object sender, MetricEventArgs e);
		public delegate void ChmodHandler(object sender, EntryEventArgs e);
		public delegate void AccessHandler(object sender, FileChangeEventArgs e);
	}
}
