/*
 * Wraps a virtual drive core as a designer-friendly Component. The constructor creates the core
 * with this object as its callback target and pushes a fixed set of default settings into it.
 * Properties and methods forward each call to the core and rethrow its Sftp.CryptoException as
 * VirtualDriveException. The public Raise methods take an event id, an array of raw parameter
 * slots and an array of lengths, and each works the same way: rent a pooled args object, unpack
 * the slots into it, and run the subscribed handlers either inline or through SyncContext while
 * the raising thread waits. The method then copies selected fields back into the same slots and
 * returns the args to its pool. Handler exceptions become an Error event plus a report to the core
 * instead of propagating, subscription uses lock-free compare-and-swap, and syncRoot is the lock
 * object shared between the core and the marshalling path.
 */
using System;
using System.Security;
using System.Security.Permissions;
using System.ComponentModel;
using System.Threading;
using System.Runtime.InteropServices;
namespace App.Certificates {
	
#region Class VirtualDriveComponent

	[LicenseProvider(typeof(LicenseKeyProvider))]
	[DefaultEvent("OnWriteFile")]
	public partial class VirtualDriveComponent : Component, Sftp.IDriveCallbacks {
		
		/// <summary>
		/// Every property, method and configuration call goes through this object. It is created in
		/// the constructor with this component as its callback target and the shared syncRoot, and
		/// disposed in ReleaseResources. It stays null if its own construction throws the
		/// Sftp.CryptoException that the constructor swallows.
		/// </summary>
		private Sftp.VirtualDriveCore core;
		/// <summary>
		/// Lock object handed to the core at construction and also entered by PostToContext for the
		/// whole time it waits on a marshalled handler, so the core and the marshalling wait use
		/// the same monitor object.
		/// </summary>
		private object syncRoot;
		/// <summary>
		/// Disposed and set back to null by ReleaseResources whenever it is non-null, so a repeated
		/// dispose does not dispose it twice.
		/// </summary>
		private System.ComponentModel.License license;
		/// <summary>
		/// When non-null and different from the raising thread's SynchronizationContext.Current,
		/// every Raise method sends its handlers through PostToContext instead of calling them
		/// inline.
		/// </summary>
		private SynchronizationContext syncContext;

		/// <summary>
		/// Backing delegates for the public events, one per event. They are swapped atomically by
		/// the add and remove accessors and read by the matching Raise method, which does nothing
		/// at all while its field is null.
		/// </summary>
		private CanFileBeDeletedHandler onCanFileBeDeleted;
		private CleanupFileHandler onCleanupFile;
		private CloseDirectoryEnumerationHandler onCloseDirectoryEnumeration;
		private CloseFileHandler onCloseFile;
		private CloseHardLinksEnumerationHandler onCloseHardLinksEnumeration;
		private CloseNamedStreamsEnumerationHandler onCloseNamedStreamsEnumeration;
		private CloseQuotasEnumerationHandler onCloseQuotasEnumeration;
		private CreateFileHandler onCreateFile;
		private CreateHardLinkHandler onCreateHardLink;
		private DeleteFileHandler onDeleteFile;
		private DeleteReparsePointHandler onDeleteReparsePoint;
		private EjectedHandler onEjected;
		private EnumerateDirectoryHandler onEnumerateDirectory;
		private EnumerateHardLinksHandler onEnumerateHardLinks;
		private EnumerateNamedStreamsHandler onEnumerateNamedStreams;
		private ErrorHandler onError;
		private FlushFileHandler onFlushFile;
		private FsctlHandler onFsctl;
		private GetDefaultQuotaInfoHandler onGetDefaultQuotaInfo;
		private GetFileInfoHandler onGetFileInfo;
		private GetFileNameByFileIdHandler onGetFileNameByFileId;
		private GetFileSecurityHandler onGetFileSecurity;
		private GetReparsePointHandler onGetReparsePoint;
		private GetVolumeIdHandler onGetVolumeId;
		private GetVolumeLabelHandler onGetVolumeLabel;
		private GetVolumeObjectIdHandler onGetVolumeObjectId;
		private GetVolumeSizeHandler onGetVolumeSize;
		private IoctlHandler onIoctl;
		private IsDirectoryEmptyHandler onIsDirectoryEmpty;
		private LockFileHandler onLockFile;
		private MountHandler onMount;
		private OffloadReadFileHandler onOffloadReadFile;
		private OffloadWriteFileHandler onOffloadWriteFile;
		private OpenFileHandler onOpenFile;
		private QueryQuotasHandler onQueryQuotas;
		private ReadFileHandler onReadFile;
		private RenameOrMoveFileHandler onRenameOrMoveFile;
		private SetAllocationSizeHandler onSetAllocationSize;
		private SetDefaultQuotaInfoHandler onSetDefaultQuotaInfo;
		private SetFileAttributesHandler onSetFileAttributes;
		private SetFileSecurityHandler onSetFileSecurity;
		private SetFileSizeHandler onSetFileSize;
		private SetQuotasHandler onSetQuotas;
		private SetReparsePointHandler onSetReparsePoint;
		private SetValidDataLengthHandler onSetValidDataLength;
		private SetVolumeLabelHandler onSetVolumeLabel;
		private SetVolumeObjectIdHandler onSetVolumeObjectId;
		private UnlockFileHandler onUnlockFile;
		private UnmountHandler onUnmount;
		private WorkerThreadCreationHandler onWorkerThreadCreation;
		private WorkerThreadTerminationHandler onWorkerThreadTermination;
		private WriteFileHandler onWriteFile;

		/// <summary>
		/// One args pool per event, each used only by its own Raise method: Rent at the start and
		/// Return after the results have been copied back into the parameter slots. On both the
		/// inline and the marshalled path the rented object is returned only after the handler call
		/// has completed.
		/// </summary>
		private CanDeleteArgsPool canFileBeDeletedPool = new CanDeleteArgsPool();
		private CleanupArgsPool cleanupFilePool = new CleanupArgsPool();
		private DirectoryEnumArgsPool closeDirectoryEnumerationPool = new DirectoryEnumArgsPool();
		private CloseFileArgsPool closeFilePool = new CloseFileArgsPool();
		private ProcessEventArgsPool closeHardLinksEnumerationPool = new ProcessEventArgsPool();
		private ThreadEventArgsPool closeNamedStreamsEnumerationPool = new ThreadEventArgsPool();
		private ModuleEventArgsPool closeQuotasEnumerationPool = new ModuleEventArgsPool();
		private ImageEventArgsPool createFilePool = new ImageEventArgsPool();
		private RegistryEventArgsPool createHardLinkPool = new RegistryEventArgsPool();
		private ServiceEventArgsPool deleteFilePool = new ServiceEventArgsPool();
		private NetworkEventArgsPool deleteReparsePointPool = new NetworkEventArgsPool();
		private CounterEventArgsPool ejectedPool = new CounterEventArgsPool();
		private FileEventArgsPool enumerateDirectoryPool = new FileEventArgsPool();
		private HandleEventArgsPool enumerateHardLinksPool = new HandleEventArgsPool();
		private DiskEventArgsPool enumerateNamedStreamsPool = new DiskEventArgsPool();
		private ExceptionEventArgsPool errorPool = new ExceptionEventArgsPool();
		private SocketEventArgsPool flushFilePool = new SocketEventArgsPool();
		private WindowEventArgsPool fsctlPool = new WindowEventArgsPool();
		private TimingEventArgsPool getDefaultQuotaInfoPool = new TimingEventArgsPool();
		private TraceArgsPool getFileInfoPool = new TraceArgsPool();
		private ThreadArgsPool getFileNameByFileIdPool = new ThreadArgsPool();
		private FileArgsPool getFileSecurityPool = new FileArgsPool();
		private SocketArgsPool getReparsePointPool = new SocketArgsPool();
		private ProcessArgsPool getVolumeIdPool = new ProcessArgsPool();
		private ModuleArgsPool getVolumeLabelPool = new ModuleArgsPool();
		private ImageArgsPool getVolumeObjectIdPool = new ImageArgsPool();
		private MemoryArgsPool getVolumeSizePool = new MemoryArgsPool();
		private DeviceArgsPool ioctlPool = new DeviceArgsPool();
		private HandleArgsPool isDirectoryEmptyPool = new HandleArgsPool();
		private SessionArgsPool lockFilePool = new SessionArgsPool();
		private CounterArgsPool mountPool = new CounterArgsPool();
		private ContextArgsPool offloadReadFilePool = new ContextArgsPool();
		private NetworkArgsPool offloadWriteFilePool = new NetworkArgsPool();
		private ThroughputArgsPool openFilePool = new ThroughputArgsPool();
		private PooledItemPool queryQuotasPool = new PooledItemPool();
		private ImageLoadArgsPool readFilePool = new ImageLoadArgsPool();
		private ThreadStartArgsPool renameOrMoveFilePool = new ThreadStartArgsPool();
		private ThreadExitArgsPool setAllocationSizePool = new ThreadExitArgsPool();
		private ContextSwitchArgsPool setDefaultQuotaInfoPool = new ContextSwitchArgsPool();
		private FileIoArgsPool setFileAttributesPool = new FileIoArgsPool();
		private DiskIoArgsPool setFileSecurityPool = new DiskIoArgsPool();
		private RegistryArgsPool setFileSizePool = new RegistryArgsPool();
		private NetworkArgsPool2 setQuotasPool = new NetworkArgsPool2();
		private TcpArgsPool setReparsePointPool = new TcpArgsPool();
		private UdpArgsPool setValidDataLengthPool = new UdpArgsPool();
		private FileRenameArgsPool setVolumeLabelPool = new FileRenameArgsPool();
		private ProcessExitArgsPool setVolumeObjectIdPool = new ProcessExitArgsPool();
		private ProcessCreateArgsPool unlockFilePool = new ProcessCreateArgsPool();
		private PriorityArgsPool unmountPool = new PriorityArgsPool();
		private ThreadIdArgsPool workerThreadCreationPool = new ThreadIdArgsPool();
		private ImageNameArgsPool workerThreadTerminationPool = new ImageNameArgsPool();
		private ObjectPool writeFilePool = new ObjectPool();
		
		#region Constructors/Destructors

		/// <summary>
		/// Delegates to the full constructor with no container and no runtime license, so the core
		/// receives a null license string.
		/// </summary>
		public VirtualDriveComponent() : this(null, null) {
		}
		
		/// <summary>
		/// For code that supplies a runtime license key directly; no container is registered, so
		/// nothing disposes the component automatically.
		/// </summary>
		public VirtualDriveComponent(string runtimeLicense) : this (null, runtimeLicense) {
		}
		
		/// <summary>
		/// Designer-style constructor: registers with the given container and passes no runtime
		/// license.
		/// </summary>
		public VirtualDriveComponent(System.ComponentModel.IContainer container) : this(container, null) {
		}

		/// <summary>
		/// Registers with the container first, then builds the core and applies the defaults. Each
		/// setter value here matches the DefaultValue attribute on the corresponding property,
		/// which the designer uses to decide whether a value needs serializing. Changing one
		/// without the other makes the designer persist or omit settings inconsistently.
		/// </summary>
		public VirtualDriveComponent(System.ComponentModel.IContainer container, string runtimeLicense) {
			// A null container is allowed; the component then has no site and is only disposed
			// when the caller disposes it.
			if (container != null) {
				container.Add(this);
			}
			
			// Any Sftp.CryptoException from here on is swallowed. The settings after the failing
			// call are not applied, and construction still returns normally.
			try {
				// Created before the core because the core takes it as a constructor argument and
				// shares it with PostToContext.
				syncRoot = new object();
				
				// Passes this component, as an Sftp.IDriveCallbacks, together with syncRoot and
				// the optional runtime license; a null license is passed through unchanged.
				core = new Sftp.VirtualDriveCore(this, syncRoot, runtimeLicense);
				
				// Product name and build number are fixed identity values handed to the core; the
				// same build number also appears literally in the ProductInfo getter, so the two
				// texts are kept by hand in step.
				core.SetProductName("CBFSConnect");
				core.SetBuildNumber("8791");
				// Passed as a raw int. The CacheImplementation property casts the core's int to
				// FileCacheKind, whose attribute default is fcSystem.
				core.SetCacheImplementation(1);
				core.SetFileSystemName("FAT32");
				core.SetFireAllOpenCloseEvents(false);
				core.SetFsctlEventsEnabled(false);
				// 260 and 32767 are the same numbers as the DefaultValue attributes on
				// MaxFileNameLength and MaxPathLength.
				core.SetMaxFileNameLength(260);
				core.SetMaxPathLength(32767);
				// 0L is the same as MaxFileSize's DefaultValue(0L); no meaning is attached to it
				// in this component.
				core.SetMaxFileSize(0L);
				core.SetMetadataCacheEnabled(true);
				// 2 * 1024 evaluates to 2048, the same constant expression used in the
				// DefaultValue attributes of MetadataCacheSize and NonexistentFilesCacheSize.
				core.SetMetadataCacheSize(2 * 1024);
				core.SetNonexistentFilesCacheEnabled(true);
				core.SetNonexistentFilesCacheSize(2 * 1024);
				core.SetProcessAccessRestrictionsEnabled(false);
				core.SetParallelOperations(true);
				// Raw int again: EventThreadingMode casts it to and from EventThreadingKind, whose
				// attribute default is seOnMultipleThreads.
				core.SetEventThreadingMode(0);
				// 16 is the same value as CreationFlags' DefaultValue(16).
				core.SetCreationFlags(16);
				core.SetCreationGuid("");
				core.SetDriveType(0);
				// Among the flags set from here down, only SupportsLastAccessTime,
				// UseIsDirectoryEmptyEvent, SupportsFileIds and SupportsVolumeObjectId start true;
				// all the others start false.
				core.SetSupportsChangeTime(false);
				core.SetSupportsCompression(false);
				core.SetSupportsLastAccessTime(true);
				core.SetSupportsOdx(false);
				core.SetTag(0L);
				core.SetSupportsAlternateStreams(false);
				core.SetCaseSensitive(false);
				core.SetUseIsDirectoryEmptyEvent(true);
				core.SetSupportsQuotas(false);
				core.SetSupportsFileIds(true);
				core.SetSupportsHardLinks(false);
				core.SetSupportsVolumeObjectId(true);
				core.SetSupportsReparsePoints(false);
				core.SetSupportsShortNames(false);
				core.SetSupportsAcls(false);
				
			} catch (Sftp.CryptoException) {
				
			}
		}

		#endregion
	
		#region Properties

		/// <summary>
		/// Fixed descriptive text for the designer's About-style entry. The empty setter lets the
		/// property show as editable with its custom editor while discarding any assigned value.
		/// </summary>
		[DefaultValue("CBFS Connect 2022 - www.callback.com")]
		[Description("Information about the component. Click to visit the product web page.")]
		[Editor(typeof(AboutPropertyEditor), typeof(System.Drawing.Design.UITypeEditor))]
		[ParenthesizePropertyName(true)]
		public string ProductInfo {
			get { return "CBFS Connect 2022 [Build 8791]"; }
			set { }
		}
		
		[DefaultValue("")]
		[Category("CBFS")]
		[Description("Runtime license key (derived automatically from the development license).")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public string RuntimeLicenseKey {
			// A null from the core becomes an empty string, so readers, and the designer's
			// DefaultValue("") comparison, never see null.
			get { return core.GetRuntimeLicense() ?? ""; }
			// Forwards the value straight to the core, null included; no exception translation
			// happens here, unlike the other core-backed properties.
			set { core.SetRuntimeLicense(value); }
		}
		
		#endregion

		#region Methods

		/// <summary>
		/// Runs ReleaseResources for both the disposing and finalizer paths. The finally makes sure
		/// base.Dispose still runs, which removes the component from its container and raises
		/// Disposed, even when releasing the license or the core throws.
		/// </summary>
		protected override void Dispose (bool disposing) {
			try {
				ReleaseResources();
			}
			finally {
				base.Dispose(disposing);
			}
		}

		/// <summary>
		/// Disposes the license and clears the field so a later call skips it. The null check on
		/// core covers the case where the core constructor threw inside the constructor's swallowed
		/// catch.
		/// </summary>
		private void ReleaseResources() {
		if (license != null) {
			license.Dispose();
			license = null;
		}
			if (core != null) core.Dispose();
		}

		/// <summary>
		/// Converts a DateTime into a UTC FILETIME for writing back into a parameter slot,
		/// returning 0 instead of letting ToFileTimeUtc throw for instants before 1601 UTC. Local
		/// values are checked after conversion to UTC; Utc and Unspecified values are checked by
		/// their own year. Examples: new DateTime(1600, 12, 31) gives 0; 1601-01-01 00:30 Local in
		/// a UTC+1 zone is 1600-12-31 23:30 UTC and also gives 0; DateTime.FromFileTimeUtc(0) is
		/// 1601-01-01 UTC and reaches ToFileTimeUtc, which yields 0.
		/// </summary>
		private static long ToFileTimeSafe(DateTime value) {
			// Only Local values, or values whose own year is before 1601, need the closer check;
			// everything else goes straight to the conversion.
			if (value.Kind == DateTimeKind.Local || value.Year < 1601) {
				// A non-Local value that gets here is before 1601 by its own year and is rejected
				// outright; a Local value is rejected only if its UTC form falls before 1601.
				if (value.Kind != DateTimeKind.Local || value.ToUniversalTime().Year < 1601) {
					return 0L;
				}
			}
			// ToFileTimeUtc converts Local values to UTC first and treats Unspecified values as
			// already UTC.
			return value.ToFileTimeUtc();
		}

		/// <summary>
		/// Decides once per process whether strings in parameter slots are read as ANSI (Mono on
		/// Unix or macOS) or as UTF-16 (everything else). The answer is cached in the static
		/// isMonoOnUnix, so the type lookup runs only on the first call; concurrent first calls
		/// compute the same value.
		/// </summary>
		private static bool IsMonoOnUnix() {
			if (!isMonoOnUnix.HasValue) {
				// The Mono.Runtime type exists only when running on Mono. The platform check keeps
				// Mono on Windows on the UTF-16 path.
				isMonoOnUnix = Type.GetType("Mono.Runtime") != null && (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX);
			}
			return isMonoOnUnix.Value;
		}

		#endregion
		
		#region Events

		/// <summary>
		/// Every event in this region follows the same two-part pattern. Custom add/remove
		/// accessors update the private backing field without locks, and a public Raise method,
		/// hidden from IntelliSense by EditorBrowsable(Never), bridges from raw parameter slots to
		/// a typed args object.
		/// </summary>
		[Description("This event fires when the driver needs to know whether a file or directory can be deleted.")]
		public event CanFileBeDeletedHandler CanFileBeDeleted {
			// Lock-free subscribe: read the current delegate, build a combined copy, and publish
			// it only if the field still holds what was read. If another thread changed the field
			// in between, CompareExchange returns that other value, the comparison fails and the
			// loop retries with fresh data, so concurrent subscriptions are not lost.
			add {
				CanFileBeDeletedHandler current;
				CanFileBeDeletedHandler updated;
				do {
					current = onCanFileBeDeleted;
					// Delegates are immutable, so Combine builds a new invocation list; the list
					// already published is never modified in place while a Raise method is
					// invoking it.
					updated = (CanFileBeDeletedHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onCanFileBeDeleted, updated, current) != current);
			}
			// Unsubscribe uses the same retry loop. Delegate.Remove takes out the last matching
			// occurrence and yields null once the list is empty, which makes the Raise method skip
			// the event entirely.
			remove {
				CanFileBeDeletedHandler current;
				CanFileBeDeletedHandler updated;
				do {
					current = onCanFileBeDeleted;
					updated = (CanFileBeDeletedHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onCanFileBeDeleted, updated, current) != current);
			}
		}

		/// <summary>
		/// Fills a CanDeleteEventArgs from slots 0 to 5, runs the handlers, then writes slots 2 to
		/// 5 back. Slot 0 is a string pointer and slot 1 points at a 64-bit file id; slots 2 and 3
		/// are context values carried through unchanged unless a handler replaces them. Slot 4 is a
		/// nonzero-means-true flag and slot 5 an int result code. Slots 0 and 1 are input only.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseCanFileBeDeleted(int eventId, IntPtr* parameters, int* lengths) {
			// With no subscriber nothing is read or written, so every slot keeps exactly the value
			// the caller supplied.
			if (onCanFileBeDeleted != null) {
				// Rented instead of allocated per call; the same object is handed back at the end,
				// after its fields have been copied into the slots.
				CanDeleteEventArgs args = canFileBeDeletedPool.Rent();

				// The instance label is fetched from the core again on every raise rather than
				// cached.
				args.Label = core.GetInstanceLabel();
				// Mono on Unix reads the name as ANSI, everything else as UTF-16; a zero pointer
				// yields a null string on either path.
				args.FileName = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				// Slot 1 holds an address, not the value: the 64-bit id is read from the memory it
				// points to.
				args.FileId = Marshal.ReadInt64(parameters[1]);
				args.FileContext = parameters[2];
				args.HandleContext = parameters[3];
				// Any nonzero slot value counts as true, not only 1.
				args.CanDelete = (parameters[4] != (IntPtr)0);
				// The slot's pointer-sized value is narrowed to an int.
				args.ResultCode = (int)parameters[5];

				try {
					// Handlers are marshalled only when a SyncContext is set and the raising
					// thread is not already running under it. Posting from the context's own
					// thread and then waiting would keep the posted call from ever running on a
					// single-threaded context, so that case calls the handlers inline.
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						// Blocks until the marshalled handlers have run, so the write-back below
						// sees whatever they stored in args.
						PostToContext(onCanFileBeDeleted, args);
					} else {
						// All subscribers run in order on the raising thread. If one throws, the
						// rest of the invocation list is skipped and the catch below takes over.
						onCanFileBeDeleted(this, args);
					}
				} catch (Exception ex) {
					// An inline handler exception is wrapped with -1 and a message naming the
					// event. Exceptions from a marshalled handler are thrown on the context's
					// thread instead and never reach this catch.
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the CanFileBeDeleted event handler: " + ex.Message);
					// Error subscribers hear about the failure first, then the core is told. The
					// raise itself carries on and still writes results back.
					FireErrorEvent(error);
					core.ReportError(error);
				}

				// Write-back runs even after a handler failure, so the slots receive whatever the
				// args held at that point, which is the original input if nothing was changed.
				parameters[2] = args.FileContext;
				parameters[3] = args.HandleContext;
				parameters[4] = (args.CanDelete ? (IntPtr)1 : (IntPtr)0);
				// Casting an int to IntPtr sign-extends on 64-bit, so a result code of -1 comes
				// back as an all-ones slot value rather than a large positive one.
				parameters[5] = (IntPtr)args.ResultCode;

				// Returned only after every field needed for the write-back has been read.
				canFileBeDeletedPool.Return(args);
			}
		}

		[Description("This event fires when the OS needs to clean up a file.")]
		public event CleanupFileHandler CleanupFile {
			add {
				CleanupFileHandler current;
				CleanupFileHandler updated;
				do {
					current = onCleanupFile;
					updated = (CleanupFileHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onCleanupFile, updated, current) != current);
			}
			remove {
				CleanupFileHandler current;
				CleanupFileHandler updated;
				do {
					current = onCleanupFile;
					updated = (CleanupFileHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onCleanupFile, updated, current) != current);
			}
		}

		/// <summary>
		/// Reads the name from slot 0, a 64-bit file id through the pointer in slot 1, two context
		/// values from slots 2 and 3, and an int result code from slot 4. After the handlers, slots
		/// 2, 3 and 4 are written back, so a handler can replace either context or set the result
		/// code; slots 0 and 1 are input only.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseCleanupFile(int eventId, IntPtr* parameters, int* lengths) {
			if (onCleanupFile != null) {
				CleanupEventArgs args = cleanupFilePool.Rent();

				args.Label = core.GetInstanceLabel();
				args.FileName = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.FileId = Marshal.ReadInt64(parameters[1]);
				args.FileContext = parameters[2];
				args.HandleContext = parameters[3];
				args.ResultCode = (int)parameters[4];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onCleanupFile, args);
					} else {
						onCleanupFile(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the CleanupFile event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[2] = args.FileContext;
				parameters[3] = args.HandleContext;
				parameters[4] = (IntPtr)args.ResultCode;

				cleanupFilePool.Return(args);
			}
		}

		[Description("This event fires when the OS is finished enumerating a directory's contents.")]
		public event CloseDirectoryEnumerationHandler CloseDirectoryEnumeration {
			add {
				CloseDirectoryEnumerationHandler current;
				CloseDirectoryEnumerationHandler updated;
				do {
					current = onCloseDirectoryEnumeration;
					updated = (CloseDirectoryEnumerationHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onCloseDirectoryEnumeration, updated, current) != current);
			}
			remove {
				CloseDirectoryEnumerationHandler current;
				CloseDirectoryEnumerationHandler updated;
				do {
					current = onCloseDirectoryEnumeration;
					updated = (CloseDirectoryEnumerationHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onCloseDirectoryEnumeration, updated, current) != current);
			}
		}

		/// <summary>
		/// Slot 0 is the directory name, slots 1 and 2 are context values and slot 3 is the result
		/// code. Only slots 1 and 3 are written back: HandleContext from slot 2 is read into the
		/// args but not copied back, so a handler's change to it does not reach the caller.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseCloseDirectoryEnumeration(int eventId, IntPtr* parameters, int* lengths) {
			if (onCloseDirectoryEnumeration != null) {
				DirectoryEnumEventArgs args = closeDirectoryEnumerationPool.Rent();

				args.Label = core.GetInstanceLabel();
				args.DirectoryName = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.DirectoryContext = parameters[1];
				args.HandleContext = parameters[2];
				args.ResultCode = (int)parameters[3];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onCloseDirectoryEnumeration, args);
					} else {
						onCloseDirectoryEnumeration(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the CloseDirectoryEnumeration event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[1] = args.DirectoryContext;
				parameters[3] = (IntPtr)args.ResultCode;

				closeDirectoryEnumerationPool.Return(args);
			}
		}

		[Description("This event fires when the OS needs to close a file.")]
		public event CloseFileHandler CloseFile {
			add {
				CloseFileHandler current;
				CloseFileHandler updated;
				do {
					current = onCloseFile;
					updated = (CloseFileHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onCloseFile, updated, current) != current);
			}
			remove {
				CloseFileHandler current;
				CloseFileHandler updated;
				do {
					current = onCloseFile;
					updated = (CloseFileHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onCloseFile, updated, current) != current);
			}
		}

		/// <summary>
		/// Slot 1 is a nonzero-means-true pending-deletion flag, slot 2 points at the 64-bit file
		/// id, and slots 3 to 5 hold the file context, the handle context and the result code. The
		/// write-back covers slots 3 to 5 only; the name, the flag and the id are inputs.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseCloseFile(int eventId, IntPtr* parameters, int* lengths) {
			if (onCloseFile != null) {
				CloseFileEventArgs args = closeFilePool.Rent();

				args.Label = core.GetInstanceLabel();
				args.FileName = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.PendingDeletion = (parameters[1] != (IntPtr)0);
				args.FileId = Marshal.ReadInt64(parameters[2]);
				args.FileContext = parameters[3];
				args.HandleContext = parameters[4];
				args.ResultCode = (int)parameters[5];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onCloseFile, args);
					} else {
						onCloseFile(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the CloseFile event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[3] = args.FileContext;
				parameters[4] = args.HandleContext;
				parameters[5] = (IntPtr)args.ResultCode;

				closeFilePool.Return(args);
			}
		}

		[Description("This event fires when the OS is finished enumerating a file's hard links.")]
		public event CloseHardLinksEnumerationHandler CloseHardLinksEnumeration {
			add {
				CloseHardLinksEnumerationHandler current;
				CloseHardLinksEnumerationHandler updated;
				do {
					current = onCloseHardLinksEnumeration;
					updated = (CloseHardLinksEnumerationHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onCloseHardLinksEnumeration, updated, current) != current);
			}
			remove {
				CloseHardLinksEnumerationHandler current;
				CloseHardLinksEnumerationHandler updated;
				do {
					current = onCloseHardLinksEnumeration;
					updated = (CloseHardLinksEnumerationHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onCloseHardLinksEnumeration, updated, current) != current);
			}
		}

		/// <summary>
		/// Fills a ProcessEventArgs2, putting the instance label into MachineName. The slot 0
		/// string goes into ProcessNameValue, the 64-bit value behind slot 1 into StartTicksValue,
		/// slots 2 to 4 into the three handle fields and slot 5 into ExitCodeValue. Write-back
		/// covers slots 2, 3 and 5; ParentHandleValue from slot 4 is read but not returned.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseCloseHardLinksEnumeration(int eventId, IntPtr* parameters, int* lengths) {
			if (onCloseHardLinksEnumeration != null) {
				ProcessEventArgs2 args = closeHardLinksEnumerationPool.Rent();

				args.MachineName = core.GetInstanceLabel();
				args.ProcessNameValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.StartTicksValue = Marshal.ReadInt64(parameters[1]);
				args.ProcessHandleValue = parameters[2];
				args.ThreadHandleValue = parameters[3];
				args.ParentHandleValue = parameters[4];
				args.ExitCodeValue = (int)parameters[5];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onCloseHardLinksEnumeration, args);
					} else {
						onCloseHardLinksEnumeration(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the CloseHardLinksEnumeration event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}


				parameters[2] = args.ProcessHandleValue;
				parameters[3] = args.ThreadHandleValue;
				parameters[5] = (IntPtr)args.ExitCodeValue;

				closeHardLinksEnumerationPool.Return(args);
			}
		}

		[Description("This event fires when the OS is finished enumerating a file's named streams.")]
		public event CloseNamedStreamsEnumerationHandler CloseNamedStreamsEnumeration {
			add {
				CloseNamedStreamsEnumerationHandler current;
				CloseNamedStreamsEnumerationHandler updated;
				do {
					current = onCloseNamedStreamsEnumeration;
					updated = (CloseNamedStreamsEnumerationHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onCloseNamedStreamsEnumeration, updated, current) != current);
			}
			remove {
				CloseNamedStreamsEnumerationHandler current;
				CloseNamedStreamsEnumerationHandler updated;
				do {
					current = onCloseNamedStreamsEnumeration;
					updated = (CloseNamedStreamsEnumerationHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onCloseNamedStreamsEnumeration, updated, current) != current);
			}
		}

		/// <summary>
		/// Fills a ThreadEventArgs2 with the label in ThreadLabel, the slot 0 string, the 64-bit
		/// value addressed by slot 1, the raw values in slots 2 to 4 and the int in slot 5. Slots
		/// 2, 3 and 5 are written back from StartAddressValue, StackBaseValue and PriorityValue;
		/// TebAddressValue from slot 4 is input only.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseCloseNamedStreamsEnumeration(int eventId, IntPtr* parameters, int* lengths) {
			if (onCloseNamedStreamsEnumeration != null) {
				ThreadEventArgs2 args = closeNamedStreamsEnumerationPool.Rent();

				args.ThreadLabel = core.GetInstanceLabel();
				args.ThreadNameValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.CreateTicksValue = Marshal.ReadInt64(parameters[1]);
				args.StartAddressValue = parameters[2];
				args.StackBaseValue = parameters[3];
				args.TebAddressValue = parameters[4];
				args.PriorityValue = (int)parameters[5];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onCloseNamedStreamsEnumeration, args);
					} else {
						onCloseNamedStreamsEnumeration(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the CloseNamedStreamsEnumeration event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[2] = args.StartAddressValue;
				parameters[3] = args.StackBaseValue;
				parameters[5] = (IntPtr)args.PriorityValue;

				closeNamedStreamsEnumerationPool.Return(args);
			}
		}

		[Description("This event fires when the OS is finished reading or updating quota information.")]
		public event CloseQuotasEnumerationHandler CloseQuotasEnumeration {
			add {
				CloseQuotasEnumerationHandler current;
				CloseQuotasEnumerationHandler updated;
				do {
					current = onCloseQuotasEnumeration;
					updated = (CloseQuotasEnumerationHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onCloseQuotasEnumeration, updated, current) != current);
			}
			remove {
				CloseQuotasEnumerationHandler current;
				CloseQuotasEnumerationHandler updated;
				do {
					current = onCloseQuotasEnumeration;
					updated = (CloseQuotasEnumerationHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onCloseQuotasEnumeration, updated, current) != current);
			}
		}

		/// <summary>
		/// Uses just two slots and no string. Slot 0 is kept as a raw pointer-sized value in
		/// ModuleBaseValue and slot 1 is an int in ModuleFlagsValue. Only slot 1 is written back,
		/// so a handler can change the flags but not the base value.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseCloseQuotasEnumeration(int eventId, IntPtr* parameters, int* lengths) {
			if (onCloseQuotasEnumeration != null) {
				ModuleEventArgs2 args = closeQuotasEnumerationPool.Rent();

				args.ModuleLabel = core.GetInstanceLabel();
				args.ModuleBaseValue = parameters[0];
				args.ModuleFlagsValue = (int)parameters[1];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onCloseQuotasEnumeration, args);
					} else {
						onCloseQuotasEnumeration(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the CloseQuotasEnumeration event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}
				parameters[1] = (IntPtr)args.ModuleFlagsValue;

				closeQuotasEnumerationPool.Return(args);
			}
		}

		[Description("This event fires when the OS wants to create a file or directory.")]
		public event CreateFileHandler CreateFile {
			add {
				CreateFileHandler current;
				CreateFileHandler updated;
				do {
					current = onCreateFile;
					updated = (CreateFileHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onCreateFile, updated, current) != current);
			}
			remove {
				CreateFileHandler current;
				CreateFileHandler updated;
				do {
					current = onCreateFile;
					updated = (CreateFileHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onCreateFile, updated, current) != current);
			}
		}

		/// <summary>
		/// The widest mapping without flags: slot 0 is a string, slots 1 to 5 are ints, and slots 6
		/// and 7 are addresses of 64-bit values read into LoadTicksValue and UnloadTicksValue.
		/// Slots 8 and 9 are raw values and slot 10 an int. Only slots 8, 9 and 10 go back; nothing
		/// is written behind slots 6 and 7, so handler changes to those two fields are dropped.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseCreateFile(int eventId, IntPtr* parameters, int* lengths) {
			if (onCreateFile != null) {
				ImageEventArgs2 args = createFilePool.Rent();

				args.ImageLabel = core.GetInstanceLabel();
				args.ImagePathValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.MajorVersionValue = (int)parameters[1];
				args.MinorVersionValue = (int)parameters[2];
				args.BuildNumberValue = (int)parameters[3];
				args.RevisionNumberValue = (int)parameters[4];
				args.PatchLevelValue = (int)parameters[5];
				args.LoadTicksValue = Marshal.ReadInt64(parameters[6]);
				args.UnloadTicksValue = Marshal.ReadInt64(parameters[7]);
				args.ImageBaseValue = parameters[8];
				args.EntryPointValue = parameters[9];
				args.LoadFlagsValue = (int)parameters[10];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onCreateFile, args);
					} else {
						onCreateFile(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the CreateFile event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[8] = args.ImageBaseValue;
				parameters[9] = args.EntryPointValue;
				parameters[10] = (IntPtr)args.LoadFlagsValue;

				createFilePool.Return(args);
			}
		}

		[Description("This event fires when the OS wants to create a new hard link to an existing file.")]
		public event CreateHardLinkHandler CreateHardLink {
			add {
				CreateHardLinkHandler current;
				CreateHardLinkHandler updated;
				do {
					current = onCreateHardLink;
					updated = (CreateHardLinkHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onCreateHardLink, updated, current) != current);
			}
			remove {
				CreateHardLinkHandler current;
				CreateHardLinkHandler updated;
				do {
					current = onCreateHardLink;
					updated = (CreateHardLinkHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onCreateHardLink, updated, current) != current);
			}
		}

		/// <summary>
		/// Two strings arrive in slots 0 and 1, each decoded with the same ANSI or UTF-16 choice. A
		/// 64-bit value is read through the pointer in slot 2, two raw handle values from slots 3
		/// and 4, and an int from slot 5. Handlers can update slots 3 to 5; the strings and the
		/// 64-bit value are input only.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseCreateHardLink(int eventId, IntPtr* parameters, int* lengths) {
			if (onCreateHardLink != null) {
				RegistryEventArgs args = createHardLinkPool.Rent();

				args.RegistryLabel = core.GetInstanceLabel();
				args.KeyPathValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.ValueNameValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[1]) : Marshal.PtrToStringUni(parameters[1]);
				args.WriteTicksValue = Marshal.ReadInt64(parameters[2]);
				args.KeyHandleValue = parameters[3];
				args.ValueHandleValue = parameters[4];
				args.ValueKindValue = (int)parameters[5];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onCreateHardLink, args);
					} else {
						onCreateHardLink(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the CreateHardLink event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[3] = args.KeyHandleValue;
				parameters[4] = args.ValueHandleValue;
				parameters[5] = (IntPtr)args.ValueKindValue;

				createHardLinkPool.Return(args);
			}
		}

		[Description("This event fires when the OS needs to delete a file or directory.")]
		public event DeleteFileHandler DeleteFile {
			add {
				DeleteFileHandler current;
				DeleteFileHandler updated;
				do {
					current = onDeleteFile;
					updated = (DeleteFileHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onDeleteFile, updated, current) != current);
			}
			remove {
				DeleteFileHandler current;
				DeleteFileHandler updated;
				do {
					current = onDeleteFile;
					updated = (DeleteFileHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onDeleteFile, updated, current) != current);
			}
		}

		/// <summary>
		/// Three slots: a string in slot 0, a raw value in slot 1 and an int in slot 2. Slots 1 and
		/// 2 are returned from ServiceHandleValue and ServiceStateValue.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseDeleteFile(int eventId, IntPtr* parameters, int* lengths) {
			if (onDeleteFile != null) {
				ServiceEventArgs args = deleteFilePool.Rent();

				args.ServiceLabel = core.GetInstanceLabel();
				args.ServiceNameValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.ServiceHandleValue = parameters[1];
				args.ServiceStateValue = (int)parameters[2];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onDeleteFile, args);
					} else {
						onDeleteFile(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the DeleteFile event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[1] = args.ServiceHandleValue;
				parameters[2] = (IntPtr)args.ServiceStateValue;

				deleteFilePool.Return(args);
			}
		}

		[Description("This event fires when the OS wants to delete a reparse point from a file or directory.")]
		public event DeleteReparsePointHandler DeleteReparsePoint {
			add {
				DeleteReparsePointHandler current;
				DeleteReparsePointHandler updated;
				do {
					current = onDeleteReparsePoint;
					updated = (DeleteReparsePointHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onDeleteReparsePoint, updated, current) != current);
			}
			remove {
				DeleteReparsePointHandler current;
				DeleteReparsePointHandler updated;
				do {
					current = onDeleteReparsePoint;
					updated = (DeleteReparsePointHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onDeleteReparsePoint, updated, current) != current);
			}
		}

		/// <summary>
		/// Slot 0 is a string, slot 1 a raw value, slot 2 an int, slot 3 the address of a 64-bit
		/// value, slots 4 and 5 raw values and slot 6 an int. Only slots 4, 5 and 6 are written
		/// back; the host name, socket value, port and 64-bit value are inputs.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseDeleteReparsePoint(int eventId, IntPtr* parameters, int* lengths) {
			if (onDeleteReparsePoint != null) {
				NetworkEventArgs2 args = deleteReparsePointPool.Rent();

				args.NetworkLabel = core.GetInstanceLabel();
				args.HostNameValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				// The ternary maps zero to IntPtr.Zero and otherwise round-trips the slot through
				// long, so the result always equals the slot's own value; the slot is used as a
				// value here, not as an address to read from.
				args.SocketHandleValue = ((long)(parameters[1]) == 0) ? IntPtr.Zero : (IntPtr)((long)(parameters[1]));
				args.PortNumberValue = (int)parameters[2];
				args.ConnectTicksValue = Marshal.ReadInt64(parameters[3]);
				args.LocalAddressValue = parameters[4];
				args.RemoteAddressValue = parameters[5];
				args.ProtocolValue = (int)parameters[6];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onDeleteReparsePoint, args);
					} else {
						onDeleteReparsePoint(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the DeleteReparsePoint event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[4] = args.LocalAddressValue;
				parameters[5] = args.RemoteAddressValue;
				parameters[6] = (IntPtr)args.ProtocolValue;

				deleteReparsePointPool.Return(args);
			}
		}

		[Description("Fires when the media and virtual drive have been ejected (Windows only).")]
		public event EjectedHandler Ejected {
			add {
				EjectedHandler current;
				EjectedHandler updated;
				do {
					current = onEjected;
					updated = (EjectedHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onEjected, updated, current) != current);
			}
			remove {
				EjectedHandler current;
				EjectedHandler updated;
				do {
					current = onEjected;
					updated = (EjectedHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onEjected, updated, current) != current);
			}
		}

		/// <summary>
		/// Single-slot event: slot 0 itself, not memory it points to, is read as an int into
		/// CountValue, and the handler's CountValue is stored back into the same slot.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseEjected(int eventId, IntPtr* parameters, int* lengths) {
			if (onEjected != null) {
				CounterEventArgs args = ejectedPool.Rent();

				args.CounterLabel = core.GetInstanceLabel();
				// *parameters is simply slot 0.
				args.CountValue = (int)(*parameters);

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onEjected, args);
					} else {
						onEjected(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the Ejected event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}
				*parameters = (IntPtr)args.CountValue;

				ejectedPool.Return(args);
			}
		}

		[Description("This event fires when the OS wants to enumerate a directory's contents.")]
		public event EnumerateDirectoryHandler EnumerateDirectory {
			add {
				EnumerateDirectoryHandler current;
				EnumerateDirectoryHandler updated;
				do {
					current = onEnumerateDirectory;
					updated = (EnumerateDirectoryHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onEnumerateDirectory, updated, current) != current);
			}
			remove {
				EnumerateDirectoryHandler current;
				EnumerateDirectoryHandler updated;
				do {
					current = onEnumerateDirectory;
					updated = (EnumerateDirectoryHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onEnumerateDirectory, updated, current) != current);
			}
		}

		/// <summary>
		/// The largest mapping here, with 22 slots. Strings sit in 0, 1, 6 and 7;
		/// nonzero-means-true flags in 2, 3 and 5; an int in 4; FILETIME values behind the pointers
		/// in 8 to 11; 64-bit values behind 12 to 17; raw values in 18 to 20 and an int in 21.
		/// Afterwards slot 5, the strings in 6 and 7, the values behind 8 to 16 and slots 18 to 21
		/// are written back. Slots 0 to 4 and the value behind 17 are input only.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseEnumerateDirectory(int eventId, IntPtr* parameters, int* lengths) {
			if (onEnumerateDirectory != null) {
				FileEventArgs2 args = enumerateDirectoryPool.Rent();

				args.FileLabel = core.GetInstanceLabel();
				args.FileNameValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.FullPathValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[1]) : Marshal.PtrToStringUni(parameters[1]);
				args.IsDirectoryValue = (parameters[2] != (IntPtr)0);
				args.IsHiddenValue = (parameters[3] != (IntPtr)0);
				args.AttributesValue = (int)parameters[4];
				args.IsReadOnlyValue = (parameters[5] != (IntPtr)0);
				args.ExtensionValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[6]) : Marshal.PtrToStringUni(parameters[6]);
				args.OwnerValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[7]) : Marshal.PtrToStringUni(parameters[7]);
				// Negative FILETIME values are clamped to 0 because DateTime.FromFileTimeUtc
				// throws on negative input; 0 becomes 1601-01-01 UTC.
				long createdTime = Marshal.ReadInt64(parameters[8]);
				if (createdTime < 0) createdTime = 0;
				args.CreatedUtcValue = DateTime.FromFileTimeUtc(createdTime);
				long modifiedTime = Marshal.ReadInt64(parameters[9]);
				if (modifiedTime < 0) modifiedTime = 0;
				args.ModifiedUtcValue = DateTime.FromFileTimeUtc(modifiedTime);
				long accessedTime = Marshal.ReadInt64(parameters[10]);
				if (accessedTime < 0) accessedTime = 0;
				args.AccessedUtcValue = DateTime.FromFileTimeUtc(accessedTime);
				long changedTime = Marshal.ReadInt64(parameters[11]);
				if (changedTime < 0) changedTime = 0;
				args.ChangedUtcValue = DateTime.FromFileTimeUtc(changedTime);
				args.LengthValue = Marshal.ReadInt64(parameters[12]);
				args.AllocatedSizeValue = Marshal.ReadInt64(parameters[13]);
				args.CompressedSizeValue = Marshal.ReadInt64(parameters[14]);
				args.InodeValue = Marshal.ReadInt64(parameters[15]);
				args.FlagsValue = Marshal.ReadInt64(parameters[16]);
				args.SequenceValue = Marshal.ReadInt64(parameters[17]);
				args.HandleValue = parameters[18];
				args.DescriptorValue = parameters[19];
				args.ContextValue = parameters[20];
				args.ErrorCodeValue = (int)parameters[21];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onEnumerateDirectory, args);
					} else {
						onEnumerateDirectory(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the EnumerateDirectory event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[5] = (args.IsReadOnlyValue ? (IntPtr)1 : (IntPtr)0);
				// String results go through WriteStringResult with the buffer pointer from the
				// slot and the caller's length entry for it, and the returned value replaces that
				// entry in lengths. The strings from slots 0 and 1 are not returned this way.
				lengths[6] = WriteStringResult(args.ExtensionValue, parameters[6], lengths[6]);
				lengths[7] = WriteStringResult(args.OwnerValue, parameters[7], lengths[7]);
				// Times return through ToFileTimeSafe. Trace for an unset time: a slot holding -1
				// is read as 0 and becomes 1601-01-01 UTC. If the handler leaves it alone,
				// ToFileTimeSafe turns it back into 0, so the caller sees 0 rather than -1.
				Marshal.WriteInt64(parameters[8], ToFileTimeSafe(args.CreatedUtcValue));
				Marshal.WriteInt64(parameters[9], ToFileTimeSafe(args.ModifiedUtcValue));
				Marshal.WriteInt64(parameters[10], ToFileTimeSafe(args.AccessedUtcValue));
				Marshal.WriteInt64(parameters[11], ToFileTimeSafe(args.ChangedUtcValue));
				// These WriteInt64 calls store into the memory the slots point at, not into the
				// slots themselves, so the caller's buffers behind slots 12 to 16 receive the
				// handler's values.
				Marshal.WriteInt64(parameters[12], args.LengthValue);
				Marshal.WriteInt64(parameters[13], args.AllocatedSizeValue);
				Marshal.WriteInt64(parameters[14], args.CompressedSizeValue);
				Marshal.WriteInt64(parameters[15], args.InodeValue);
				Marshal.WriteInt64(parameters[16], args.FlagsValue);
				parameters[18] = args.HandleValue;
				parameters[19] = args.DescriptorValue;
				parameters[20] = args.ContextValue;
				parameters[21] = (IntPtr)args.ErrorCodeValue;

				enumerateDirectoryPool.Return(args);
			}
		}

		[Description("This event fires when the OS needs to enumerate a file's hard links.")]
		public event EnumerateHardLinksHandler EnumerateHardLinks {
			add {
				EnumerateHardLinksHandler current;
				EnumerateHardLinksHandler updated;
				do {
					current = onEnumerateHardLinks;
					updated = (EnumerateHardLinksHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onEnumerateHardLinks, updated, current) != current);
			}
			remove {
				EnumerateHardLinksHandler current;
				EnumerateHardLinksHandler updated;
				do {
					current = onEnumerateHardLinks;
					updated = (EnumerateHardLinksHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onEnumerateHardLinks, updated, current) != current);
			}
		}

		/// <summary>
		/// Reads a string in slot 0, a flag in slot 1, a second string in slot 2, 64-bit values
		/// behind slots 3 and 4, raw values in 5 to 7 and an int in 8. Written back are the flag as
		/// 1 or 0, the slot 2 string, the 64-bit value behind slot 3, and slots 5 to 8. The slot 0
		/// string and ObjectIdValue from behind slot 4 are not returned.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseEnumerateHardLinks(int eventId, IntPtr* parameters, int* lengths) {
			if (onEnumerateHardLinks != null) {
				HandleEventArgs2 args = enumerateHardLinksPool.Rent();

				args.HandleLabel = core.GetInstanceLabel();
				args.HandleNameValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.IsInheritedValue = (parameters[1] != (IntPtr)0);
				args.TypeNameValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[2]) : Marshal.PtrToStringUni(parameters[2]);
				args.GrantedAccessValue = Marshal.ReadInt64(parameters[3]);
				args.ObjectIdValue = Marshal.ReadInt64(parameters[4]);
				args.OwnerHandleValue = parameters[5];
				args.DuplicateHandleValue = parameters[6];
				args.TargetHandleValue = parameters[7];
				args.ReferenceCountValue = (int)parameters[8];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onEnumerateHardLinks, args);
					} else {
						onEnumerateHardLinks(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the EnumerateHardLinks event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[1] = (args.IsInheritedValue ? (IntPtr)1 : (IntPtr)0);
				// lengths[2] is both the length handed to WriteStringResult and the place its
				// result is stored.
				lengths[2] = WriteStringResult(args.TypeNameValue, parameters[2], lengths[2]);
				Marshal.WriteInt64(parameters[3], args.GrantedAccessValue);
				parameters[5] = args.OwnerHandleValue;
				parameters[6] = args.DuplicateHandleValue;
				parameters[7] = args.TargetHandleValue;
				parameters[8] = (IntPtr)args.ReferenceCountValue;

				enumerateHardLinksPool.Return(args);
			}
		}

		[Description("This event fires when the OS needs to enumerate a file's named streams.")]
		public event EnumerateNamedStreamsHandler EnumerateNamedStreams {
			add {
				EnumerateNamedStreamsHandler current;
				EnumerateNamedStreamsHandler updated;
				do {
					current = onEnumerateNamedStreams;
					updated = (EnumerateNamedStreamsHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onEnumerateNamedStreams, updated, current) != current);
			}
			remove {
				EnumerateNamedStreamsHandler current;
				EnumerateNamedStreamsHandler updated;
				do {
					current = onEnumerateNamedStreams;
					updated = (EnumerateNamedStreamsHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onEnumerateNamedStreams, updated, current) != current);
			}
		}

		/// <summary>
		/// Slots 0 and 2 are strings, slot 1 a flag, slots 3 to 5 addresses of 64-bit values, slots
		/// 6 to 8 raw values and slot 9 an int. Returned are slot 1, the slot 2 string via
		/// WriteStringResult with lengths[2], the values behind 3 and 4, and slots 6 to 9.
		/// AvailableBytesValue, read from behind slot 5, is not written back.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseEnumerateNamedStreams(int eventId, IntPtr* parameters, int* lengths) {
			if (onEnumerateNamedStreams != null) {
				DiskEventArgs args = enumerateNamedStreamsPool.Rent();

				args.DiskLabel = core.GetInstanceLabel();
				args.VolumeNameValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.IsMountedValue = (parameters[1] != (IntPtr)0);
				args.MountPointValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[2]) : Marshal.PtrToStringUni(parameters[2]);
				args.TotalBytesValue = Marshal.ReadInt64(parameters[3]);
				args.FreeBytesValue = Marshal.ReadInt64(parameters[4]);
				args.AvailableBytesValue = Marshal.ReadInt64(parameters[5]);
				args.DeviceHandleValue = parameters[6];
				args.RootHandleValue = parameters[7];
				args.VolumeHandleValue = parameters[8];
				args.SectorSizeValue = (int)parameters[9];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onEnumerateNamedStreams, args);
					} else {
						onEnumerateNamedStreams(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the EnumerateNamedStreams event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[1] = (args.IsMountedValue ? (IntPtr)1 : (IntPtr)0);
				lengths[2] = WriteStringResult(args.MountPointValue, parameters[2], lengths[2]);
				Marshal.WriteInt64(parameters[3], args.TotalBytesValue);
				Marshal.WriteInt64(parameters[4], args.FreeBytesValue);
				parameters[6] = args.DeviceHandleValue;
				parameters[7] = args.RootHandleValue;
				parameters[8] = args.VolumeHandleValue;
				parameters[9] = (IntPtr)args.SectorSizeValue;

				enumerateNamedStreamsPool.Return(args);
			}
		}

		[Description("This event fires if an unhandled error occurs during an event.")]
		public event ErrorHandler Error {
			// Subscribers receive both the errors raised through RaiseError and the handler
			// failures from every other event forwarded by FireErrorEvent.
			add {
				ErrorHandler current;
				ErrorHandler updated;
				do {
					current = onError;
					updated = (ErrorHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onError, updated, current) != current);
			}
			remove {
				ErrorHandler current;
				ErrorHandler updated;
				do {
					current = onError;
					updated = (ErrorHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onError, updated, current) != current);
			}
		}

		/// <summary>
		/// Reads the int in slot 0 into HResultValue and the string in slot 1 into MessageValue; no
		/// slot or length is written back afterwards.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseError(int eventId, IntPtr* parameters, int* lengths) {
			if (onError != null) {
				ExceptionEventArgs args = errorPool.Rent();

				args.ExceptionLabel = core.GetInstanceLabel();
				args.HResultValue = (int)(*parameters);
				args.MessageValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[1]) : Marshal.PtrToStringUni(parameters[1]);

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onError, args);
					} else {
						onError(this, args);
					}
				} catch (Exception ex) {
					// Unlike the other Raise methods, a failure in the Error handler goes only to
					// core.ReportError; calling FireErrorEvent here would run the same failing
					// handler a second time.
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the Error event handler: " + ex.Message);
					core.ReportError(error);
				}

				errorPool.Return(args);
			}
		}

		[Description("This event fires when the OS needs to flush an open file's data out to storage.")]
		public event FlushFileHandler FlushFile {
			add {
				FlushFileHandler current;
				FlushFileHandler updated;
				do {
					current = onFlushFile;
					updated = (FlushFileHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onFlushFile, updated, current) != current);
			}
			remove {
				FlushFileHandler current;
				FlushFileHandler updated;
				do {
					current = onFlushFile;
					updated = (FlushFileHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onFlushFile, updated, current) != current);
			}
		}

		/// <summary>
		/// Slot 0 is a string, slot 1 a raw value kept in SocketDescriptorValue, and slot 2 an int.
		/// Only slot 2 is written back, from BytesTransferredValue.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseFlushFile(int eventId, IntPtr* parameters, int* lengths) {
			if (onFlushFile != null) {
				SocketEventArgs2 args = flushFilePool.Rent();

				args.SocketLabel = core.GetInstanceLabel();
				args.AddressValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.SocketDescriptorValue = parameters[1];
				args.BytesTransferredValue = (int)parameters[2];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onFlushFile, args);
					} else {
						onFlushFile(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the FlushFile event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[2] = (IntPtr)args.BytesTransferredValue;

				flushFilePool.Return(args);
			}
		}

		[Description("This event fires when the virtual filesystem receives a nonstandard request (filesystem control code).")]
		public event FsctlHandler Fsctl {
			add {
				FsctlHandler current;
				FsctlHandler updated;
				do {
					current = onFsctl;
					updated = (FsctlHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onFsctl, updated, current) != current);
			}
			remove {
				FsctlHandler current;
				FsctlHandler updated;
				do {
					current = onFsctl;
					updated = (FsctlHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onFsctl, updated, current) != current);
			}
		}

		/// <summary>
		/// Slots 2 and 4 are copied by value with zero kept as IntPtr.Zero. Slots 1, 3, 5, 6 and 8
		/// are ints, slot 0 is a string and slot 7 a raw value. Handlers can change slots 6, 7 and
		/// 8; every other slot is input only.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseFsctl(int eventId, IntPtr* parameters, int* lengths) {
			if (onFsctl != null) {
				WindowEventArgs args = fsctlPool.Rent();

				args.WindowLabel = core.GetInstanceLabel();
				args.TitleValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.ProcessIdValue = (int)parameters[1];
				args.WindowHandleValue = ((long)(parameters[2]) == 0) ? IntPtr.Zero : (IntPtr)((long)(parameters[2]));
				args.ThreadIdValue = (int)parameters[3];
				args.ParentWindowValue = ((long)(parameters[4]) == 0) ? IntPtr.Zero : (IntPtr)((long)(parameters[4]));
				args.ChildCountValue = (int)parameters[5];
				args.VisibilityValue = (int)parameters[6];
				args.OwnerWindowValue = parameters[7];
				args.StyleValue = (int)parameters[8];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onFsctl, args);
					} else {
						onFsctl(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the Fsctl event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[6] = (IntPtr)args.VisibilityValue;
				parameters[7] = args.OwnerWindowValue;
				parameters[8] = (IntPtr)args.StyleValue;

				fsctlPool.Return(args);
			}
		}

		[Description("This event fires when the OS needs the virtual drive's default quota information.")]
		public event GetDefaultQuotaInfoHandler GetDefaultQuotaInfo {
			add {
				GetDefaultQuotaInfoHandler current;
				GetDefaultQuotaInfoHandler updated;
				do {
					current = onGetDefaultQuotaInfo;
					updated = (GetDefaultQuotaInfoHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onGetDefaultQuotaInfo, updated, current) != current);
			}
			remove {
				GetDefaultQuotaInfoHandler current;
				GetDefaultQuotaInfoHandler updated;
				do {
					current = onGetDefaultQuotaInfo;
					updated = (GetDefaultQuotaInfoHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onGetDefaultQuotaInfo, updated, current) != current);
			}
		}

		/// <summary>
		/// The three 64-bit values live behind the pointers in slots 0 to 2, and slot 3 is an int.
		/// All four are written back, so this event both reads and returns its full set of values.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseGetDefaultQuotaInfo(int eventId, IntPtr* parameters, int* lengths) {
			if (onGetDefaultQuotaInfo != null) {
				TimingEventArgs args = getDefaultQuotaInfoPool.Rent();

				args.TimingLabel = core.GetInstanceLabel();
				args.KernelTimeValue = Marshal.ReadInt64(parameters[0]);
				args.UserTimeValue = Marshal.ReadInt64(parameters[1]);
				args.IdleTimeValue = Marshal.ReadInt64(parameters[2]);
				args.SampleCountValue = (int)parameters[3];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onGetDefaultQuotaInfo, args);
					} else {
						onGetDefaultQuotaInfo(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the GetDefaultQuotaInfo event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				Marshal.WriteInt64(parameters[0], args.KernelTimeValue);
				Marshal.WriteInt64(parameters[1], args.UserTimeValue);
				Marshal.WriteInt64(parameters[2], args.IdleTimeValue);
				parameters[3] = (IntPtr)args.SampleCountValue;

				getDefaultQuotaInfoPool.Return(args);
			}
		}

		[Description("This event fires when the OS needs information about a file or directory.")]
		public event GetFileInfoHandler GetFileInfo {
			add {
				GetFileInfoHandler current;
				GetFileInfoHandler updated;
				do {
					current = onGetFileInfo;
					updated = (GetFileInfoHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onGetFileInfo, updated, current) != current);
			}
			remove {
				GetFileInfoHandler current;
				GetFileInfoHandler updated;
				do {
					current = onGetFileInfo;
					updated = (GetFileInfoHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onGetFileInfo, updated, current) != current);
			}
		}

		/// <summary>
		/// Fills a TraceEventArgs from 16 slots: strings in 0, 13 and 14; ints in 1, 12 and 15; a
		/// flag in 2; FILETIME values behind 3 to 6, clamped at 0 when negative; and 64-bit values
		/// behind 7 to 11. Everything except the slot 0 string and the int in slot 1 is written
		/// back. The flag returns as 1 or 0, the times through ToFileTimeSafe, the 64-bit values
		/// into the memory they came from, the two strings through WriteStringResult, and the ints
		/// directly.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseGetFileInfo(int eventId, IntPtr* parameters, int* lengths) {
			if (onGetFileInfo != null) {
				TraceEventArgs args = getFileInfoPool.Rent();

				args.traceLabel = core.GetInstanceLabel();
				args.traceName = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.traceId = (int)parameters[1];
				args.isCompleted = (parameters[2] != (IntPtr)0);
				long startFileTime = Marshal.ReadInt64(parameters[3]);
				if (startFileTime < 0) startFileTime = 0;
				args.startTime = DateTime.FromFileTimeUtc(startFileTime);
				long endFileTime = Marshal.ReadInt64(parameters[4]);
				if (endFileTime < 0) endFileTime = 0;
				args.endTime = DateTime.FromFileTimeUtc(endFileTime);
				long createdFileTime = Marshal.ReadInt64(parameters[5]);
				if (createdFileTime < 0) createdFileTime = 0;
				args.createdTime = DateTime.FromFileTimeUtc(createdFileTime);
				long updatedFileTime = Marshal.ReadInt64(parameters[6]);
				if (updatedFileTime < 0) updatedFileTime = 0;
				args.updatedTime = DateTime.FromFileTimeUtc(updatedFileTime);
				args.startTicks = Marshal.ReadInt64(parameters[7]);
				args.endTicks = Marshal.ReadInt64(parameters[8]);
				args.elapsedTicks = Marshal.ReadInt64(parameters[9]);
				args.cpuTicks = Marshal.ReadInt64(parameters[10]);
				args.ioBytes = Marshal.ReadInt64(parameters[11]);
				args.processId = (int)parameters[12];
				args.hostName = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[13]) : Marshal.PtrToStringUni(parameters[13]);
				args.userName = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[14]) : Marshal.PtrToStringUni(parameters[14]);
				args.threadCount = (int)parameters[15];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onGetFileInfo, args);
					} else {
						onGetFileInfo(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the GetFileInfo event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[2] = (args.isCompleted ? (IntPtr)1 : (IntPtr)0);
				// A handler that stores a time before 1601 UTC, including a Local time that
				// converts to before 1601, sends back 0 here instead of making the raise throw.
				Marshal.WriteInt64(parameters[3], ToFileTimeSafe(args.startTime));
				Marshal.WriteInt64(parameters[4], ToFileTimeSafe(args.endTime));
				Marshal.WriteInt64(parameters[5], ToFileTimeSafe(args.createdTime));
				Marshal.WriteInt64(parameters[6], ToFileTimeSafe(args.updatedTime));
				Marshal.WriteInt64(parameters[7], args.startTicks);
				Marshal.WriteInt64(parameters[8], args.endTicks);
				Marshal.WriteInt64(parameters[9], args.elapsedTicks);
				Marshal.WriteInt64(parameters[10], args.cpuTicks);
				Marshal.WriteInt64(parameters[11], args.ioBytes);
				parameters[12] = (IntPtr)args.processId;
				// hostName and userName each go back through WriteStringResult with their own
				// lengths entries, 13 and 14.
				lengths[13] = WriteStringResult(args.hostName, parameters[13], lengths[13]);
				lengths[14] = WriteStringResult(args.userName, parameters[14], lengths[14]);
				parameters[15] = (IntPtr)args.threadCount;

				getFileInfoPool.Return(args);
			}
		}

		[Description("This event fires when the component needs to translate a file Id to a file or directory path.")]
		public event GetFileNameByFileIdHandler GetFileNameByFileId {
			add {
				GetFileNameByFileIdHandler current;
				GetFileNameByFileIdHandler updated;
				do {
					current = onGetFileNameByFileId;
					updated = (GetFileNameByFileIdHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onGetFileNameByFileId, updated, current) != current);
			}
			remove {
				GetFileNameByFileIdHandler current;
				GetFileNameByFileIdHandler updated;
				do {
					current = onGetFileNameByFileId;
					updated = (GetFileNameByFileIdHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onGetFileNameByFileId, updated, current) != current);
			}
		}

		/// <summary>
		/// The 64-bit value behind slot 0 is input only. The string in slot 1 goes back through
		/// WriteStringResult with lengths[1], and slot 2 receives threadState, so threadName is the
		/// one string a handler can return here.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseGetFileNameByFileId(int eventId, IntPtr* parameters, int* lengths) {
			if (onGetFileNameByFileId != null) {
				ThreadEventArgs args = getFileNameByFileIdPool.Rent();

				args.threadLabel = core.GetInstanceLabel();
				args.threadStamp = Marshal.ReadInt64(parameters[0]);
				args.threadName = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[1]) : Marshal.PtrToStringUni(parameters[1]);
				args.threadState = (int)parameters[2];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onGetFileNameByFileId, args);
					} else {
						onGetFileNameByFileId(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the GetFileNameByFileId event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				lengths[1] = WriteStringResult(args.threadName, parameters[1], lengths[1]);
				parameters[2] = (IntPtr)args.threadState;

				getFileNameByFileIdPool.Return(args);

			}
		}

		[Description("This event fires when the OS needs to read the Windows security attributes of a file or directory.")]
		public event GetFileSecurityHandler GetFileSecurity {
			add {
				GetFileSecurityHandler current;
				GetFileSecurityHandler updated;
				do {
					current = onGetFileSecurity;
					updated = (GetFileSecurityHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onGetFileSecurity, updated, current) != current);
			}
			remove {
				GetFileSecurityHandler current;
				GetFileSecurityHandler updated;
				do {
					current = onGetFileSecurity;
					updated = (GetFileSecurityHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onGetFileSecurity, updated, current) != current);
			}
		}

		/// <summary>
		/// Slot 0 is a string, and slots 1, 3, 4 and 8 are ints. Slot 2 is copied by value with
		/// zero kept as IntPtr.Zero, slot 5 addresses a 64-bit value, and slots 6 and 7 are raw
		/// values. Slots 4, 6, 7 and 8 are written back; fileSize, fileHandle, fileFlags and
		/// fileOffset are input only.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseGetFileSecurity(int eventId, IntPtr* parameters, int* lengths) {
			if (onGetFileSecurity != null) {
				FileEventArgs args = getFileSecurityPool.Rent();

				args.fileLabel = core.GetInstanceLabel();
				args.filePath = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.fileSize = (int)parameters[1];
				args.fileHandle = ((long)(parameters[2]) == 0) ? IntPtr.Zero : (IntPtr)((long)(parameters[2]));
				args.fileFlags = (int)parameters[3];
				args.fileMode = (int)parameters[4];
				args.fileOffset = Marshal.ReadInt64(parameters[5]);
				args.readHandle = parameters[6];
				args.writeHandle = parameters[7];
				args.fileAttempts = (int)parameters[8];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onGetFileSecurity, args);
					} else {
						onGetFileSecurity(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the GetFileSecurity event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[4] = (IntPtr)args.fileMode;
				parameters[6] = args.readHandle;
				parameters[7] = args.writeHandle;
				parameters[8] = (IntPtr)args.fileAttempts;

				getFileSecurityPool.Return(args);
			}
		}

		[Description("This event fires when the OS wants to read a reparse point for a file or directory.")]
		public event GetReparsePointHandler GetReparsePoint {
			add {
				GetReparsePointHandler current;
				GetReparsePointHandler updated;
				do {
					current = onGetReparsePoint;
					updated = (GetReparsePointHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onGetReparsePoint, updated, current) != current);
			}
			remove {
				GetReparsePointHandler current;
				GetReparsePointHandler updated;
				do {
					current = onGetReparsePoint;
					updated = (GetReparsePointHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onGetReparsePoint, updated, current) != current);
			}
		}

		/// <summary>
		/// The label goes into socketName and the slot 0 string into socketAddress. Slot 1 is
		/// copied by value, slot 2 is an int, slot 3 addresses a 64-bit value, slots 4 and 5 are
		/// raw values and slot 6 is an int. Slot 2 and slots 4 to 6 are written back.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseGetReparsePoint(int eventId, IntPtr* parameters, int* lengths) {
			if (onGetReparsePoint != null) {
				SocketEventArgs args = getReparsePointPool.Rent();

				args.socketName = core.GetInstanceLabel();
				args.socketAddress = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.socketHandle = ((long)(parameters[1]) == 0) ? IntPtr.Zero : (IntPtr)((long)(parameters[1]));
				args.socketPort = (int)parameters[2];
				args.socketTicks = Marshal.ReadInt64(parameters[3]);
				args.remoteHandle = parameters[4];
				args.localHandle = parameters[5];
				args.socketFlags = (int)parameters[6];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onGetReparsePoint, args);
					} else {
						onGetReparsePoint(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the GetReparsePoint event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[2] = (IntPtr)args.socketPort;
				parameters[4] = args.remoteHandle;
				parameters[5] = args.localHandle;
				parameters[6] = (IntPtr)args.socketFlags;

				getReparsePointPool.Return(args);
			}
		}

		[Description("This event fires when the component needs the volume Id.")]
		public event GetVolumeIdHandler GetVolumeId {
			add {
				GetVolumeIdHandler current;
				GetVolumeIdHandler updated;
				do {
					current = onGetVolumeId;
					updated = (GetVolumeIdHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onGetVolumeId, updated, current) != current);
			}
			remove {
				GetVolumeIdHandler current;
				GetVolumeIdHandler updated;
				do {
					current = onGetVolumeId;
					updated = (GetVolumeIdHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onGetVolumeId, updated, current) != current);
			}
		}

		/// <summary>
		/// Two int slots, both read and both written back, so whatever a handler leaves in
		/// processIdValue and parentProcessId reaches the caller.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseGetVolumeId(int eventId, IntPtr* parameters, int* lengths) {
			if (onGetVolumeId != null) {
				ProcessEventArgs args = getVolumeIdPool.Rent();

				args.processName = core.GetInstanceLabel();
				args.processIdValue = (int)(*parameters);
				args.parentProcessId = (int)parameters[1];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onGetVolumeId, args);
					} else {
						onGetVolumeId(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the GetVolumeId event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				*parameters = (IntPtr)args.processIdValue;
				parameters[1] = (IntPtr)args.parentProcessId;

				getVolumeIdPool.Return(args);
			}
		}

		[Description("This event fires when the OS needs the volume label.")]
		public event GetVolumeLabelHandler GetVolumeLabel {
			add {
				GetVolumeLabelHandler current;
				GetVolumeLabelHandler updated;
				do {
					current = onGetVolumeLabel;
					updated = (GetVolumeLabelHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onGetVolumeLabel, updated, current) != current);
			}
			remove {
				GetVolumeLabelHandler current;
				GetVolumeLabelHandler updated;
				do {
					current = onGetVolumeLabel;
					updated = (GetVolumeLabelHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onGetVolumeLabel, updated, current) != current);
			}
		}

		/// <summary>
		/// Slot 0 is both the string input and the output buffer: the name read from it is returned
		/// through WriteStringResult into the same pointer, with lengths[0] passed in and replaced.
		/// Slot 1 is an int written back from moduleIndex.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseGetVolumeLabel(int eventId, IntPtr* parameters, int* lengths) {
			if (onGetVolumeLabel != null) {
				ModuleEventArgs args = getVolumeLabelPool.Rent();

				args.moduleLabel = core.GetInstanceLabel();
				args.moduleName = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.moduleIndex = (int)parameters[1];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onGetVolumeLabel, args);
					} else {
						onGetVolumeLabel(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the GetVolumeLabel event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				lengths[0] = WriteStringResult(args.moduleName, *parameters, lengths[0]);
				parameters[1] = (IntPtr)args.moduleIndex;

				getVolumeLabelPool.Return(args);
			}
		}

		[Description("This event fires when the OS needs the volume object Id and extended information.")]
		public event GetVolumeObjectIdHandler GetVolumeObjectId {
			add {
				GetVolumeObjectIdHandler current;
				GetVolumeObjectIdHandler updated;
				do {
					current = onGetVolumeObjectId;
					updated = (GetVolumeObjectIdHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onGetVolumeObjectId, updated, current) != current);
			}
			remove {
				GetVolumeObjectIdHandler current;
				GetVolumeObjectIdHandler updated;
				do {
					current = onGetVolumeObjectId;
					updated = (GetVolumeObjectIdHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onGetVolumeObjectId, updated, current) != current);
			}
		}

		/// <summary>
		/// Slots 0 and 2 are copied by value with zero kept as IntPtr.Zero, and slots 1, 3 and 4
		/// are ints. Only slot 4 is written back, from imageFlags.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseGetVolumeObjectId(int eventId, IntPtr* parameters, int* lengths) {
			if (onGetVolumeObjectId != null) {
				ImageEventArgs args = getVolumeObjectIdPool.Rent();

				args.imageLabel = core.GetInstanceLabel();
				args.imageBaseAddress = ((long)(parameters[0]) == 0) ? IntPtr.Zero : (IntPtr)((long)(parameters[0]));
				args.imageSize = (int)parameters[1];
				args.imageEntryAddress = ((long)(parameters[2]) == 0) ? IntPtr.Zero : (IntPtr)((long)(parameters[2]));
				args.imageChecksum = (int)parameters[3];
				args.imageFlags = (int)parameters[4];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onGetVolumeObjectId, args);
					} else {
						onGetVolumeObjectId(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the GetVolumeObjectId event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[4] = (IntPtr)args.imageFlags;

				getVolumeObjectIdPool.Return(args);
			}
		}

		[Description("This event fires when the OS needs information about the virtual drive's capacity and free space.")]
		public event GetVolumeSizeHandler GetVolumeSize {
			add {
				GetVolumeSizeHandler current;
				GetVolumeSizeHandler updated;
				do {
					current = onGetVolumeSize;
					updated = (GetVolumeSizeHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onGetVolumeSize, updated, current) != current);
			}
			remove {
				GetVolumeSizeHandler current;
				GetVolumeSizeHandler updated;
				do {
					current = onGetVolumeSize;
					updated = (GetVolumeSizeHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onGetVolumeSize, updated, current) != current);
			}
		}

		/// <summary>
		/// The 64-bit values behind slots 0 and 1 and the int in slot 2 are all read and all
		/// written back; the two WriteInt64 calls store into the caller's memory at those
		/// addresses.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseGetVolumeSize(int eventId, IntPtr* parameters, int* lengths) {
			if (onGetVolumeSize != null) {
				MemoryEventArgs args = getVolumeSizePool.Rent();

				args.memoryLabel = core.GetInstanceLabel();
				args.memoryUsed = Marshal.ReadInt64(parameters[0]);
				args.memoryLimit = Marshal.ReadInt64(parameters[1]);
				args.memoryRegion = (int)parameters[2];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onGetVolumeSize, args);
					} else {
						onGetVolumeSize(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the GetVolumeSize event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				Marshal.WriteInt64(parameters[0], args.memoryUsed);
				Marshal.WriteInt64(parameters[1], args.memoryLimit);
				parameters[2] = (IntPtr)args.memoryRegion;

				getVolumeSizePool.Return(args);
			}
		}

		[Description("This event fires when the disk behind the virtual filesystem receives a nonstandard request (I/O control code).")]
		public event IoctlHandler Ioctl {
			add {
				IoctlHandler current;
				IoctlHandler updated;
				do {
					current = onIoctl;
					updated = (IoctlHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onIoctl, updated, current) != current);
			}
			remove {
				IoctlHandler current;
				IoctlHandler updated;
				do {
					current = onIoctl;
					updated = (IoctlHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onIoctl, updated, current) != current);
			}
		}

		/// <summary>
		/// Slot 0 is a string, slots 2 and 4 are copied by value with zero kept as IntPtr.Zero, and
		/// slots 1, 3, 5, 6 and 7 are ints. Only deviceCode and deviceFlags return, into slots 6
		/// and 7.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseIoctl(int eventId, IntPtr* parameters, int* lengths) {
			if (onIoctl != null) {
				DeviceEventArgs args = ioctlPool.Rent();

				args.deviceLabel = core.GetInstanceLabel();
				args.deviceName = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.deviceId = (int)parameters[1];
				args.deviceHandle = ((long)(parameters[2]) == 0) ? IntPtr.Zero : (IntPtr)((long)(parameters[2]));
				args.deviceType = (int)parameters[3];
				args.deviceParentHandle = ((long)(parameters[4]) == 0) ? IntPtr.Zero : (IntPtr)((long)(parameters[4]));
				args.deviceStatus = (int)parameters[5];
				args.deviceCode = (int)parameters[6];
				args.deviceFlags = (int)parameters[7];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onIoctl, args);
					} else {
						onIoctl(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the Ioctl event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[6] = (IntPtr)args.deviceCode;
				parameters[7] = (IntPtr)args.deviceFlags;

				ioctlPool.Return(args);
			}
		}

		[Description("This event fires when the OS needs to know whether a directory is empty.")]
		public event IsDirectoryEmptyHandler IsDirectoryEmpty {
			add {
				IsDirectoryEmptyHandler current;
				IsDirectoryEmptyHandler updated;
				do {
					current = onIsDirectoryEmpty;
					updated = (IsDirectoryEmptyHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onIsDirectoryEmpty, updated, current) != current);
			}
			remove {
				IsDirectoryEmptyHandler current;
				IsDirectoryEmptyHandler updated;
				do {
					current = onIsDirectoryEmpty;
					updated = (IsDirectoryEmptyHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onIsDirectoryEmpty, updated, current) != current);
			}
		}

		/// <summary>
		/// Slot 0 is the name string, slot 1 a flag, slot 2 a raw value and slot 3 an int. Slots 1
		/// to 3 are all written back, with the flag normalised to 1 or 0.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseIsDirectoryEmpty(int eventId, IntPtr* parameters, int* lengths) {
			if (onIsDirectoryEmpty != null) {
				HandleEventArgs args = isDirectoryEmptyPool.Rent();

				args.handleLabel = core.GetInstanceLabel();
				args.handleName = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.handleValid = (parameters[1] != (IntPtr)0);
				args.handleValue = parameters[2];
				args.handleCount = (int)parameters[3];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onIsDirectoryEmpty, args);
					} else {
						onIsDirectoryEmpty(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the IsDirectoryEmpty event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[1] = (args.handleValid ? (IntPtr)1 : (IntPtr)0);
				parameters[2] = args.handleValue;
				parameters[3] = (IntPtr)args.handleCount;

				isDirectoryEmptyPool.Return(args);
			}
		}

		[Description("This event fires when the OS needs to lock a range of bytes in a file.")]
		public event LockFileHandler LockFile {
			add {
				LockFileHandler current;
				LockFileHandler updated;
				do {
					current = onLockFile;
					updated = (LockFileHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onLockFile, updated, current) != current);
			}
			remove {
				LockFileHandler current;
				LockFileHandler updated;
				do {
					current = onLockFile;
					updated = (LockFileHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onLockFile, updated, current) != current);
			}
		}

		/// <summary>
		/// Slot 0 is a string, slots 1, 2 and 6 address 64-bit values, slots 3 and 9 are ints,
		/// slots 4 and 5 are flags and slots 7 and 8 are raw values. Only slots 7, 8 and 9 are
		/// written back; the flags and 64-bit values are input only.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseLockFile(int eventId, IntPtr* parameters, int* lengths) {
			if (onLockFile != null) {
				SessionEventArgs args = lockFilePool.Rent();

				args.sessionLabel = core.GetInstanceLabel();
				args.sessionName = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.sessionStart = Marshal.ReadInt64(parameters[1]);
				args.sessionEnd = Marshal.ReadInt64(parameters[2]);
				args.sessionCount = (int)parameters[3];
				args.sessionActive = (parameters[4] != (IntPtr)0);
				args.sessionPaused = (parameters[5] != (IntPtr)0);
				args.sessionDuration = Marshal.ReadInt64(parameters[6]);
				args.sessionHandle = parameters[7];
				args.sessionParentHandle = parameters[8];
				args.sessionState = (int)parameters[9];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onLockFile, args);
					} else {
						onLockFile(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the LockFile event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[7] = args.sessionHandle;
				parameters[8] = args.sessionParentHandle;
				parameters[9] = (IntPtr)args.sessionState;

				lockFilePool.Return(args);
			}
		}

		[Description("This event fires after the component mounts media into the virtual drive, making it available.")]
		public event MountHandler Mount {
			add {
				MountHandler current;
				MountHandler updated;
				do {
					current = onMount;
					updated = (MountHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onMount, updated, current) != current);
			}
			remove {
				MountHandler current;
				MountHandler updated;
				do {
					current = onMount;
					updated = (MountHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onMount, updated, current) != current);
			}
		}

		/// <summary>
		/// Same single-slot shape as Ejected: slot 0 is read as an int into counterValue and stored
		/// back afterwards.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseMount(int eventId, IntPtr* parameters, int* lengths) {
			if (onMount != null) {
				CounterEventArgs2 args = mountPool.Rent();

				args.counterLabel = core.GetInstanceLabel();
				args.counterValue = (int)(*parameters);

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onMount, args);
					} else {
						onMount(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the Mount event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				*parameters = (IntPtr)args.counterValue;

				mountPool.Return(args);
			}
		}

		[Description("This event fires when the OS wants the virtual filesystem to perform an offloaded data transfer (ODX) read operation.")]
		public event OffloadReadFileHandler OffloadReadFile {
			add {
				OffloadReadFileHandler current;
				OffloadReadFileHandler updated;
				do {
					current = onOffloadReadFile;
					updated = (OffloadReadFileHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onOffloadReadFile, updated, current) != current);
			}
			remove {
				OffloadReadFileHandler current;
				OffloadReadFileHandler updated;
				do {
					current = onOffloadReadFile;
					updated = (OffloadReadFileHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onOffloadReadFile, updated, current) != current);
			}
		}

		/// <summary>
		/// Fourteen slots: a string in 0; ints in 1, 5, 8, 9 and 13; 64-bit values behind 2, 3, 4,
		/// 7 and 10; slot 6 copied by value with zero kept as IntPtr.Zero; raw values in 11 and 12.
		/// Returned are contextTimeout into the memory behind slot 4, and slots 5, 8, 9, 11, 12 and
		/// 13. The values behind 2, 3, 7 and 10 are not written back.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseOffloadReadFile(int eventId, IntPtr* parameters, int* lengths) {
			if (onOffloadReadFile != null) {
				ContextEventArgs args = offloadReadFilePool.Rent();

				args.contextLabel = core.GetInstanceLabel();
				args.contextName = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.contextDepth = (int)parameters[1];
				args.contextStart = Marshal.ReadInt64(parameters[2]);
				args.contextEnd = Marshal.ReadInt64(parameters[3]);
				args.contextTimeout = Marshal.ReadInt64(parameters[4]);
				args.contextRetries = (int)parameters[5];
				args.contextHandle = ((long)(parameters[6]) == 0) ? IntPtr.Zero : (IntPtr)((long)(parameters[6]));
				args.contextBytes = Marshal.ReadInt64(parameters[7]);
				args.contextPriority = (int)parameters[8];
				args.contextFlags = (int)parameters[9];
				args.contextTicks = Marshal.ReadInt64(parameters[10]);
				args.contextParentHandle = parameters[11];
				args.contextOwnerHandle = parameters[12];
				args.contextIndex = (int)parameters[13];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onOffloadReadFile, args);
					} else {
						onOffloadReadFile(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the OffloadReadFile event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				Marshal.WriteInt64(parameters[4], args.contextTimeout);
				parameters[5] = (IntPtr)args.contextRetries;
				parameters[8] = (IntPtr)args.contextPriority;
				parameters[9] = (IntPtr)args.contextFlags;
				parameters[11] = args.contextParentHandle;
				parameters[12] = args.contextOwnerHandle;
				parameters[13] = (IntPtr)args.contextIndex;

				offloadReadFilePool.Return(args);
			}
		}

		[Description("This event fires when the OS wants the virtual filesystem to perform an offloaded data transfer (ODX) write operation.")]
		public event OffloadWriteFileHandler OffloadWriteFile {
			add {
				OffloadWriteFileHandler current;
				OffloadWriteFileHandler updated;
				do {
					current = onOffloadWriteFile;
					updated = (OffloadWriteFileHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onOffloadWriteFile, updated, current) != current);
			}
			remove {
				OffloadWriteFileHandler current;
				OffloadWriteFileHandler updated;
				do {
					current = onOffloadWriteFile;
					updated = (OffloadWriteFileHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onOffloadWriteFile, updated, current) != current);
			}
		}

		/// <summary>
		/// Thirteen slots: a string in 0; 64-bit values behind 1 to 4, 7 and 9; ints in 5, 8 and
		/// 12; slot 6 copied by value with zero kept as IntPtr.Zero; raw values in 10 and 11.
		/// Returned are networkJitter into the memory behind slot 4, and slots 8, 10, 11 and 12.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseOffloadWriteFile(int eventId, IntPtr* parameters, int* lengths) {
			if (onOffloadWriteFile != null) {
				NetworkEventArgs args = offloadWriteFilePool.Rent();

				args.networkLabel = core.GetInstanceLabel();
				args.networkHost = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.networkSentBytes = Marshal.ReadInt64(parameters[1]);
				args.networkReceivedBytes = Marshal.ReadInt64(parameters[2]);
				args.networkLatency = Marshal.ReadInt64(parameters[3]);
				args.networkJitter = Marshal.ReadInt64(parameters[4]);
				args.networkPort = (int)parameters[5];
				args.networkSocket = ((long)(parameters[6]) == 0) ? IntPtr.Zero : (IntPtr)((long)(parameters[6]));
				args.networkPacketCount = Marshal.ReadInt64(parameters[7]);
				args.networkProtocol = (int)parameters[8];
				args.networkTimestamp = Marshal.ReadInt64(parameters[9]);
				args.networkLocalHandle = parameters[10];
				args.networkRemoteHandle = parameters[11];
				args.networkRetries = (int)parameters[12];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onOffloadWriteFile, args);
					} else {
						onOffloadWriteFile(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the OffloadWriteFile event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				Marshal.WriteInt64(parameters[4], args.networkJitter);
				parameters[8] = (IntPtr)args.networkProtocol;
				parameters[10] = args.networkLocalHandle;
				parameters[11] = args.networkRemoteHandle;
				parameters[12] = (IntPtr)args.networkRetries;

				offloadWriteFilePool.Return(args);
			}
		}

		[Description("This event fires when the OS wants to open a file or directory.")]
		public event OpenFileHandler OpenFile {
			add {
				OpenFileHandler current;
				OpenFileHandler updated;
				do {
					current = onOpenFile;
					updated = (OpenFileHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onOpenFile, updated, current) != current);
			}
			remove {
				OpenFileHandler current;
				OpenFileHandler updated;
				do {
					current = onOpenFile;
					updated = (OpenFileHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onOpenFile, updated, current) != current);
			}
		}

		/// <summary>
		/// Slot 0 is a string, slots 1 to 5 and 10 are ints, slots 6 and 7 address 64-bit values
		/// and slots 8 and 9 are raw values. Only slots 8, 9 and 10 are written back.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseOpenFile(int eventId, IntPtr* parameters, int* lengths) {
			if (onOpenFile != null) {
				ThroughputEventArgs args = openFilePool.Rent();

				args.throughputLabel = core.GetInstanceLabel();
				args.throughputUnit = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.throughputMinimum = (int)parameters[1];
				args.throughputMaximum = (int)parameters[2];
				args.throughputAverage = (int)parameters[3];
				args.throughputSamples = (int)parameters[4];
				args.throughputWindow = (int)parameters[5];
				args.throughputStart = Marshal.ReadInt64(parameters[6]);
				args.throughputEnd = Marshal.ReadInt64(parameters[7]);
				args.throughputHandle = parameters[8];
				args.throughputParentHandle = parameters[9];
				args.throughputErrors = (int)parameters[10];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onOpenFile, args);
					} else {
						onOpenFile(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the OpenFile event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[8] = args.throughputHandle;
				parameters[9] = args.throughputParentHandle;
				parameters[10] = (IntPtr)args.throughputErrors;

				openFilePool.Return(args);
			}
		}

		[Description("This event fires when the OS needs to read quota information.")]
		public event QueryQuotasHandler QueryQuotas {
			add {
				QueryQuotasHandler current;
				QueryQuotasHandler updated;
				do {
					current = onQueryQuotas;
					updated = (QueryQuotasHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onQueryQuotas, updated, current) != current);
			}
			remove {
				QueryQuotasHandler current;
				QueryQuotasHandler updated;
				do {
					current = onQueryQuotas;
					updated = (QueryQuotasHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onQueryQuotas, updated, current) != current);
			}
		}

		/// <summary>
		/// Rents a TimerEventArgs from a PooledItemPool and reads no string. Slots 0 and 7 are
		/// copied by value with zero kept as IntPtr.Zero, slots 1, 2, 8 and 10 are ints, slot 3 is
		/// a flag, slots 4 to 6 address 64-bit values and slot 9 is a raw value. Written back are
		/// the flag, the values behind 4 to 6, and slots 9 and 10.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseQueryQuotas(int eventId, IntPtr* parameters, int* lengths) {
			if (onQueryQuotas != null) {
				TimerEventArgs args = queryQuotasPool.Rent();

				args.timerLabel = core.GetInstanceLabel();
				args.timerHandle = ((long)(parameters[0]) == 0) ? IntPtr.Zero : (IntPtr)((long)(parameters[0]));
				args.timerInterval = (int)parameters[1];
				args.timerCount = (int)parameters[2];
				args.timerEnabled = (parameters[3] != (IntPtr)0);
				args.timerElapsed = Marshal.ReadInt64(parameters[4]);
				args.timerDue = Marshal.ReadInt64(parameters[5]);
				args.timerPeriod = Marshal.ReadInt64(parameters[6]);
				args.timerParentHandle = ((long)(parameters[7]) == 0) ? IntPtr.Zero : (IntPtr)((long)(parameters[7]));
				args.timerTickCount = (int)parameters[8];
				args.timerCallbackHandle = parameters[9];
				args.timerState = (int)parameters[10];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onQueryQuotas, args);
					} else {
						onQueryQuotas(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the QueryQuotas event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				// The flag returns as exactly 1 or 0, so a slot that arrived holding 5 comes back
				// as 1 if the handler leaves timerEnabled true.
				parameters[3] = (args.timerEnabled ? (IntPtr)1 : (IntPtr)0);
				Marshal.WriteInt64(parameters[4], args.timerElapsed);
				Marshal.WriteInt64(parameters[5], args.timerDue);
				Marshal.WriteInt64(parameters[6], args.timerPeriod);
				parameters[9] = args.timerCallbackHandle;
				parameters[10] = (IntPtr)args.timerState;

				queryQuotasPool.Return(args);
			}
		}

		[Description("This event fires when the OS needs to read data from an open file.")]
		public event ReadFileHandler ReadFile {
			add {
				ReadFileHandler current;
				ReadFileHandler updated;
				do {
					current = onReadFile;
					updated = (ReadFileHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onReadFile, updated, current) != current);
			}
			remove {
				ReadFileHandler current;
				ReadFileHandler updated;
				do {
					current = onReadFile;
					updated = (ReadFileHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onReadFile, updated, current) != current);
			}
		}

		/// <summary>
		/// The label goes into ImagePathText and the slot 0 string into FileNameText. Slots 1, 3, 4
		/// and 5 address 64-bit values, slot 2 is copied by value, slots 6 and 7 are raw values and
		/// slot 8 an int. Only ChecksumValue, behind slot 4, and slots 6 to 8 are returned.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseReadFile(int eventId, IntPtr* parameters, int* lengths) {
			if (onReadFile != null) {
				ImageLoadArgs args = readFilePool.Rent();

				args.ImagePathText = core.GetInstanceLabel();
				args.FileNameText = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.LoadTimeValue = Marshal.ReadInt64(parameters[1]);
				args.BaseAddressValue = ((long)(parameters[2]) == 0) ? IntPtr.Zero : (IntPtr)((long)(parameters[2]));
				args.UnloadTimeValue = Marshal.ReadInt64(parameters[3]);
				args.ChecksumValue = Marshal.ReadInt64(parameters[4]);
				args.SizeValue = Marshal.ReadInt64(parameters[5]);
				args.ImageBaseValue = parameters[6];
				args.EntryPointValue = parameters[7];
				args.ProcessIdValue = (int)parameters[8];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onReadFile, args);
					} else {
						onReadFile(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the ReadFile event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				Marshal.WriteInt64(parameters[4], args.ChecksumValue);
				parameters[6] = args.ImageBaseValue;
				parameters[7] = args.EntryPointValue;
				parameters[8] = (IntPtr)args.ProcessIdValue;

				readFilePool.Return(args);
			}
		}

		[Description("This event fires when the OS wants to rename or move a file or directory within the virtual filesystem.")]
		public event RenameOrMoveFileHandler RenameOrMoveFile {
			add {
				RenameOrMoveFileHandler current;
				RenameOrMoveFileHandler updated;
				do {
					current = onRenameOrMoveFile;
					updated = (RenameOrMoveFileHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onRenameOrMoveFile, updated, current) != current);
			}
			remove {
				RenameOrMoveFileHandler current;
				RenameOrMoveFileHandler updated;
				do {
					current = onRenameOrMoveFile;
					updated = (RenameOrMoveFileHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onRenameOrMoveFile, updated, current) != current);
			}
		}

		/// <summary>
		/// Both strings, in slots 0 and 1, are input only, as is the 64-bit value behind slot 2.
		/// Slots 3, 4 and 5 come back from StackBaseValue, StackLimitValue and PriorityValue.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseRenameOrMoveFile(int eventId, IntPtr* parameters, int* lengths) {
			if (onRenameOrMoveFile != null) {
				ThreadStartArgs args = renameOrMoveFilePool.Rent();

				args.ProcessNameText = core.GetInstanceLabel();
				args.ThreadNameValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.ThreadOwnerValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[1]) : Marshal.PtrToStringUni(parameters[1]);
				args.CreateTimeValue = Marshal.ReadInt64(parameters[2]);
				args.StackBaseValue = parameters[3];
				args.StackLimitValue = parameters[4];
				args.PriorityValue = (int)parameters[5];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onRenameOrMoveFile, args);
					} else {
						onRenameOrMoveFile(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the RenameOrMoveFile event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}
				parameters[3] = args.StackBaseValue;
				parameters[4] = args.StackLimitValue;
				parameters[5] = (IntPtr)args.PriorityValue;

				renameOrMoveFilePool.Return(args);
			}
		}

		[Description("This event fires when the OS needs to set a file's allocation size.")]
		public event SetAllocationSizeHandler SetAllocationSize {
			add {
				SetAllocationSizeHandler current;
				SetAllocationSizeHandler updated;
				do {
					current = onSetAllocationSize;
					updated = (SetAllocationSizeHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onSetAllocationSize, updated, current) != current);
			}
			remove {
				SetAllocationSizeHandler current;
				SetAllocationSizeHandler updated;
				do {
					current = onSetAllocationSize;
					updated = (SetAllocationSizeHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onSetAllocationSize, updated, current) != current);
			}
		}

		/// <summary>
		/// Slot 0 is a string, slots 1 and 2 address 64-bit values, slots 3 and 4 are raw values
		/// and slot 5 is an int. Slots 3 to 5 are written back.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseSetAllocationSize(int eventId, IntPtr* parameters, int* lengths) {
			if (onSetAllocationSize != null) {
				ThreadExitArgs args = setAllocationSizePool.Rent();

				args.ThreadNameText = core.GetInstanceLabel();
				args.ExitReasonValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.ExitTimeValue = Marshal.ReadInt64(parameters[1]);
				args.UserTimeValue = Marshal.ReadInt64(parameters[2]);
				args.ContextValue = parameters[3];
				args.StartValue = parameters[4];
				args.ExitCodeValue = (int)parameters[5];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onSetAllocationSize, args);
					} else {
						onSetAllocationSize(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the SetAllocationSize event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[3] = args.ContextValue;
				parameters[4] = args.StartValue;
				parameters[5] = (IntPtr)args.ExitCodeValue;

				setAllocationSizePool.Return(args);
			}
		}

		[Description("This event fires when the OS needs to set the virtual drive's default quota information.")]
		public event SetDefaultQuotaInfoHandler SetDefaultQuotaInfo {
			add {
				SetDefaultQuotaInfoHandler current;
				SetDefaultQuotaInfoHandler updated;
				do {
					current = onSetDefaultQuotaInfo;
					updated = (SetDefaultQuotaInfoHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onSetDefaultQuotaInfo, updated, current) != current);
			}
			remove {
				SetDefaultQuotaInfoHandler current;
				SetDefaultQuotaInfoHandler updated;
				do {
					current = onSetDefaultQuotaInfo;
					updated = (SetDefaultQuotaInfoHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onSetDefaultQuotaInfo, updated, current) != current);
			}
		}

		/// <summary>
		/// The 64-bit values behind slots 0 to 2 are read into the args but never written back;
		/// only the int in slot 3 returns, from OldThreadIdValue. No string slot is involved.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseSetDefaultQuotaInfo(int eventId, IntPtr* parameters, int* lengths) {
			if (onSetDefaultQuotaInfo != null) {
				ContextSwitchArgs args = setDefaultQuotaInfoPool.Rent();

				args.WaitReasonText = core.GetInstanceLabel();
				args.SwitchTimeValue = Marshal.ReadInt64(parameters[0]);
				args.WaitTimeValue = Marshal.ReadInt64(parameters[1]);
				args.ReadyTimeValue = Marshal.ReadInt64(parameters[2]);
				args.OldThreadIdValue = (int)parameters[3];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onSetDefaultQuotaInfo, args);
					} else {
						onSetDefaultQuotaInfo(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the SetDefaultQuotaInfo event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[3] = (IntPtr)args.OldThreadIdValue;

				setDefaultQuotaInfoPool.Return(args);
			}
		}

		[Description("This event fires when the OS needs to change the attributes of an open file or directory.")]
		public event SetFileAttributesHandler SetFileAttributes {
			add {
				SetFileAttributesHandler current;
				SetFileAttributesHandler updated;
				do {
					current = onSetFileAttributes;
					updated = (SetFileAttributesHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onSetFileAttributes, updated, current) != current);
			}
			remove {
				SetFileAttributesHandler current;
				SetFileAttributesHandler updated;
				do {
					current = onSetFileAttributes;
					updated = (SetFileAttributesHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onSetFileAttributes, updated, current) != current);
			}
		}

		/// <summary>
		/// Four FILETIME values behind slots 1 to 4 get the same negative-to-zero clamp as in
		/// EnumerateDirectory but, unlike there, are not written back. Slot 5 is an int, slot 6
		/// addresses a 64-bit value, slots 7 and 8 are raw values and slot 9 is an int; only slots
		/// 7 to 9 return.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseSetFileAttributes(int eventId, IntPtr* parameters, int* lengths) {
			if (onSetFileAttributes != null) {
				FileIoArgs args = setFileAttributesPool.Rent();

				args.FileNameText = core.GetInstanceLabel();
				args.FilePathValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				long createFileTime = Marshal.ReadInt64(parameters[1]);
				if (createFileTime < 0) createFileTime = 0;
				args.CreateTimeValue = DateTime.FromFileTimeUtc(createFileTime);
				long readFileTime = Marshal.ReadInt64(parameters[2]);
				if (readFileTime < 0) readFileTime = 0;
				args.ReadTimeValue = DateTime.FromFileTimeUtc(readFileTime);
				long writeFileTime = Marshal.ReadInt64(parameters[3]);
				if (writeFileTime < 0) writeFileTime = 0;
				args.WriteTimeValue = DateTime.FromFileTimeUtc(writeFileTime);
				long closeFileTime = Marshal.ReadInt64(parameters[4]);
				if (closeFileTime < 0) closeFileTime = 0;
				args.CloseTimeValue = DateTime.FromFileTimeUtc(closeFileTime);
				args.ByteCountValue = (int)parameters[5];
				args.OffsetValue = Marshal.ReadInt64(parameters[6]);
				args.FileHandleValue = parameters[7];
				args.ProcessHandleValue = parameters[8];
				args.FlagsValue = (int)parameters[9];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onSetFileAttributes, args);
					} else {
						onSetFileAttributes(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the SetFileAttributes event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[7] = args.FileHandleValue;
				parameters[8] = args.ProcessHandleValue;
				parameters[9] = (IntPtr)args.FlagsValue;

				setFileAttributesPool.Return(args);
			}
		}

		[Description("This event fires when the OS wants to change the Windows security attributes of a file or directory.")]
		public event SetFileSecurityHandler SetFileSecurity {
			add {
				SetFileSecurityHandler current;
				SetFileSecurityHandler updated;
				do {
					current = onSetFileSecurity;
					updated = (SetFileSecurityHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onSetFileSecurity, updated, current) != current);
			}
			remove {
				SetFileSecurityHandler current;
				SetFileSecurityHandler updated;
				do {
					current = onSetFileSecurity;
					updated = (SetFileSecurityHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onSetFileSecurity, updated, current) != current);
			}
		}

		/// <summary>
		/// Slot 0 is a string and slots 1, 3 and 7 are ints. Slot 2 is copied by value with zero
		/// kept as IntPtr.Zero, slot 4 addresses a 64-bit value, and slots 5 and 6 are raw values.
		/// Slots 5, 6 and 7 are written back.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseSetFileSecurity(int eventId, IntPtr* parameters, int* lengths) {
			if (onSetFileSecurity != null) {
				DiskIoArgs args = setFileSecurityPool.Rent();

				args.DiskPathText = core.GetInstanceLabel();
				args.DiskNameValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.DiskNumberValue = (int)parameters[1];
				args.IrpAddressValue = ((long)(parameters[2]) == 0) ? IntPtr.Zero : (IntPtr)((long)(parameters[2]));
				args.TransferSizeValue = (int)parameters[3];
				args.OffsetValue = Marshal.ReadInt64(parameters[4]);
				args.ThreadAddressValue = parameters[5];
				args.FileObjectValue = parameters[6];
				args.FlagsValue = (int)parameters[7];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onSetFileSecurity, args);
					} else {
						onSetFileSecurity(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the SetFileSecurity event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[5] = args.ThreadAddressValue;
				parameters[6] = args.FileObjectValue;
				parameters[7] = (IntPtr)args.FlagsValue;

				setFileSecurityPool.Return(args);
			}
		}

		[Description("This event fires when the OS needs to change the size of an open file.")]
		public event SetFileSizeHandler SetFileSize {
			add {
				SetFileSizeHandler current;
				SetFileSizeHandler updated;
				do {
					current = onSetFileSize;
					updated = (SetFileSizeHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onSetFileSize, updated, current) != current);
			}
			remove {
				SetFileSizeHandler current;
				SetFileSizeHandler updated;
				do {
					current = onSetFileSize;
					updated = (SetFileSizeHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onSetFileSize, updated, current) != current);
			}
		}

		/// <summary>
		/// Slot 0 is a string, slots 1 and 2 address 64-bit values, slots 3 and 4 are raw values
		/// and slot 5 an int. Only slots 3 to 5 are written back, so StartTimeValue and
		/// EndTimeValue act as inputs.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseSetFileSize(int eventId, IntPtr* parameters, int* lengths) {
			if (onSetFileSize != null) {
				RegistryArgs args = setFileSizePool.Rent();

				args.KeyPathText = core.GetInstanceLabel();
				args.KeyNameValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.StartTimeValue = Marshal.ReadInt64(parameters[1]);
				args.EndTimeValue = Marshal.ReadInt64(parameters[2]);
				args.KeyObjectValue = parameters[3];
				args.ValueObjectValue = parameters[4];
				args.StatusValue = (int)parameters[5];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onSetFileSize, args);
					} else {
						onSetFileSize(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the SetFileSize event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[3] = args.KeyObjectValue;
				parameters[4] = args.ValueObjectValue;
				parameters[5] = (IntPtr)args.StatusValue;

				setFileSizePool.Return(args);
			}
		}

		[Description("This event fires when the OS needs to update quota information.")]
		public event SetQuotasHandler SetQuotas {
			add {
				SetQuotasHandler current;
				SetQuotasHandler updated;
				do {
					current = onSetQuotas;
					updated = (SetQuotasHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onSetQuotas, updated, current) != current);
			}
			remove {
				SetQuotasHandler current;
				SetQuotasHandler updated;
				do {
					current = onSetQuotas;
					updated = (SetQuotasHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onSetQuotas, updated, current) != current);
			}
		}

		/// <summary>
		/// No string here. Slot 0 is copied by value with zero kept as IntPtr.Zero, slot 1 is an
		/// int, slots 2 and 3 are flags, slots 4 to 6 address 64-bit values, slot 7 is a raw value
		/// and slot 8 an int. Of the two flags only slot 3, IsSentValue, is written back, along
		/// with slots 7 and 8.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseSetQuotas(int eventId, IntPtr* parameters, int* lengths) {
			if (onSetQuotas != null) {
				NetworkArgs args = setQuotasPool.Rent();

				args.HostNameText = core.GetInstanceLabel();
				args.ConnectionIdValue = ((long)(parameters[0]) == 0) ? IntPtr.Zero : (IntPtr)((long)(parameters[0]));
				args.ProtocolNumberValue = (int)parameters[1];
				args.IsIpv6Value = (parameters[2] != (IntPtr)0);
				args.IsSentValue = (parameters[3] != (IntPtr)0);
				args.SourceAddressValue = Marshal.ReadInt64(parameters[4]);
				args.DestAddressValue = Marshal.ReadInt64(parameters[5]);
				args.SizeValue = Marshal.ReadInt64(parameters[6]);
				args.ContextValue = parameters[7];
				args.FlagsValue = (int)parameters[8];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onSetQuotas, args);
					} else {
						onSetQuotas(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the SetQuotas event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[3] = (args.IsSentValue ? (IntPtr)1 : (IntPtr)0);
				parameters[7] = args.ContextValue;
				parameters[8] = (IntPtr)args.FlagsValue;

				setQuotasPool.Return(args);
			}
		}

		[Description("This event fires when the OS wants to create or update a reparse point on a file or directory.")]
		public event SetReparsePointHandler SetReparsePoint {
			add {
				SetReparsePointHandler current;
				SetReparsePointHandler updated;
				do {
					current = onSetReparsePoint;
					updated = (SetReparsePointHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onSetReparsePoint, updated, current) != current);
			}
			remove {
				SetReparsePointHandler current;
				SetReparsePointHandler updated;
				do {
					current = onSetReparsePoint;
					updated = (SetReparsePointHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onSetReparsePoint, updated, current) != current);
			}
		}

		/// <summary>
		/// Slot 0 is a string, slots 1 and 4 address 64-bit values, and slot 2 is copied by value
		/// with zero kept as IntPtr.Zero. Slots 3 and 7 are ints and slots 5 and 6 raw values.
		/// Slots 5, 6 and 7 are written back.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseSetReparsePoint(int eventId, IntPtr* parameters, int* lengths) {
			if (onSetReparsePoint != null) {
				TcpArgs args = setReparsePointPool.Rent();

				args.LocalNameText = core.GetInstanceLabel();
				args.ServerNameValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.SequenceValue = Marshal.ReadInt64(parameters[1]);
				args.SocketHandleValue = ((long)(parameters[2]) == 0) ? IntPtr.Zero : (IntPtr)((long)(parameters[2]));
				args.PortValue = (int)parameters[3];
				args.AckNumberValue = Marshal.ReadInt64(parameters[4]);
				args.ConnectionHandleValue = parameters[5];
				args.OwnerValue = parameters[6];
				args.FlagsValue = (int)parameters[7];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onSetReparsePoint, args);
					} else {
						onSetReparsePoint(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the SetReparsePoint event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[5] = args.ConnectionHandleValue;
				parameters[6] = args.OwnerValue;
				parameters[7] = (IntPtr)args.FlagsValue;

				setReparsePointPool.Return(args);
			}
		}

		[Description("This event fires when the OS needs to set a file's valid data length.")]
		public event SetValidDataLengthHandler SetValidDataLength {
			add {
				SetValidDataLengthHandler current;
				SetValidDataLengthHandler updated;
				do {
					current = onSetValidDataLength;
					updated = (SetValidDataLengthHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onSetValidDataLength, updated, current) != current);
			}
			remove {
				SetValidDataLengthHandler current;
				SetValidDataLengthHandler updated;
				do {
					current = onSetValidDataLength;
					updated = (SetValidDataLengthHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onSetValidDataLength, updated, current) != current);
			}
		}

		/// <summary>
		/// Slot 0 is a string, slots 1 and 2 address 64-bit values, slots 3 and 4 are raw values
		/// and slot 5 is an int. Slots 3 to 5 return; the 64-bit values do not.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseSetValidDataLength(int eventId, IntPtr* parameters, int* lengths) {
			if (onSetValidDataLength != null) {
				UdpArgs args = setValidDataLengthPool.Rent();

				args.LocalNameText = core.GetInstanceLabel();
				args.RemoteNameValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.SequenceValue = Marshal.ReadInt64(parameters[1]);
				args.LengthValue = Marshal.ReadInt64(parameters[2]);
				args.SocketHandleValue = parameters[3];
				args.ContextValue = parameters[4];
				args.PortValue = (int)parameters[5];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onSetValidDataLength, args);
					} else {
						onSetValidDataLength(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the SetValidDataLength event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[3] = args.SocketHandleValue;
				parameters[4] = args.ContextValue;
				parameters[5] = (IntPtr)args.PortValue;

				setValidDataLengthPool.Return(args);
			}
		}

		[Description("This event fires when the OS wants to change the volume label.")]
		public event SetVolumeLabelHandler SetVolumeLabel {
			add {
				SetVolumeLabelHandler current;
				SetVolumeLabelHandler updated;
				do {
					current = onSetVolumeLabel;
					updated = (SetVolumeLabelHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onSetVolumeLabel, updated, current) != current);
			}
			remove {
				SetVolumeLabelHandler current;
				SetVolumeLabelHandler updated;
				do {
					current = onSetVolumeLabel;
					updated = (SetVolumeLabelHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onSetVolumeLabel, updated, current) != current);
			}
		}

		/// <summary>
		/// The instance label is stored in OldNameValue and the slot 0 string in NewNameValue. Only
		/// the int in slot 1 is written back, from FlagsValue, so a handler cannot change the
		/// string the caller passed.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseSetVolumeLabel(int eventId, IntPtr* parameters, int* lengths) {
			if (onSetVolumeLabel != null) {
				FileRenameArgs args = setVolumeLabelPool.Rent();

				args.OldNameValue = core.GetInstanceLabel();
				args.NewNameValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.FlagsValue = (int)parameters[1];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onSetVolumeLabel, args);
					} else {
						onSetVolumeLabel(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the SetVolumeLabel event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[1] = (IntPtr)args.FlagsValue;

				setVolumeLabelPool.Return(args);
			}
		}

		[Description("This event fires when the OS needs to set the volume object Id and extended information.")]
		public event SetVolumeObjectIdHandler SetVolumeObjectId {
			add {
				SetVolumeObjectIdHandler current;
				SetVolumeObjectIdHandler updated;
				do {
					current = onSetVolumeObjectId;
					updated = (SetVolumeObjectIdHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onSetVolumeObjectId, updated, current) != current);
			}
			remove {
				SetVolumeObjectIdHandler current;
				SetVolumeObjectIdHandler updated;
				do {
					current = onSetVolumeObjectId;
					updated = (SetVolumeObjectIdHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onSetVolumeObjectId, updated, current) != current);
			}
		}

		/// <summary>
		/// Slots 0 and 2 are copied by value with zero kept as IntPtr.Zero, and slots 1, 3 and 4
		/// are ints. Only slot 4 returns, from FlagsValue.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseSetVolumeObjectId(int eventId, IntPtr* parameters, int* lengths) {
			if (onSetVolumeObjectId != null) {
				ProcessExitArgs args = setVolumeObjectIdPool.Rent();

				args.ImageNameText = core.GetInstanceLabel();
				args.ProcessHandleValue = ((long)(parameters[0]) == 0) ? IntPtr.Zero : (IntPtr)((long)(parameters[0]));
				args.ExitCodeValue = (int)parameters[1];
				args.ParentHandleValue = ((long)(parameters[2]) == 0) ? IntPtr.Zero : (IntPtr)((long)(parameters[2]));
				args.ParentIdValue = (int)parameters[3];
				args.FlagsValue = (int)parameters[4];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onSetVolumeObjectId, args);
					} else {
						onSetVolumeObjectId(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the SetVolumeObjectId event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}
				parameters[4] = (IntPtr)args.FlagsValue;

				setVolumeObjectIdPool.Return(args);
			}
		}

		[Description("This event fires when the OS needs to unlock a range of bytes in a file.")]
		public event UnlockFileHandler UnlockFile {
			add {
				UnlockFileHandler current;
				UnlockFileHandler updated;
				do {
					current = onUnlockFile;
					updated = (UnlockFileHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onUnlockFile, updated, current) != current);
			}
			remove {
				UnlockFileHandler current;
				UnlockFileHandler updated;
				do {
					current = onUnlockFile;
					updated = (UnlockFileHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onUnlockFile, updated, current) != current);
			}
		}

		/// <summary>
		/// Slot 0 is a string, slots 1, 2 and 4 address 64-bit values, slots 3 and 7 are ints, and
		/// slots 5 and 6 are raw values. Only slots 5, 6 and 7 are written back.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseUnlockFile(int eventId, IntPtr* parameters, int* lengths) {
			if (onUnlockFile != null) {
				ProcessCreateArgs args = unlockFilePool.Rent();

				args.ImageNameText = core.GetInstanceLabel();
				args.CommandLineValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.CreateTimeValue = Marshal.ReadInt64(parameters[1]);
				args.StartTimeValue = Marshal.ReadInt64(parameters[2]);
				args.ParentIdValue = (int)parameters[3];
				args.UserTimeValue = Marshal.ReadInt64(parameters[4]);
				args.ProcessHandleValue = parameters[5];
				args.ParentHandleValue = parameters[6];
				args.FlagsValue = (int)parameters[7];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onUnlockFile, args);
					} else {
						onUnlockFile(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the UnlockFile event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				parameters[5] = args.ProcessHandleValue;
				parameters[6] = args.ParentHandleValue;
				parameters[7] = (IntPtr)args.FlagsValue;

				unlockFilePool.Return(args);
			}
		}

		[Description("This event fires after the component unmounts media from the virtual drive, making it unavailable.")]
		public event UnmountHandler Unmount {
			add {
				UnmountHandler current;
				UnmountHandler updated;
				do {
					current = onUnmount;
					updated = (UnmountHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onUnmount, updated, current) != current);
			}
			remove {
				UnmountHandler current;
				UnmountHandler updated;
				do {
					current = onUnmount;
					updated = (UnmountHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onUnmount, updated, current) != current);
			}
		}

		/// <summary>
		/// Single-slot shape like Ejected and Mount: slot 0 is read as an int into PriorityValue
		/// and written back from it.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseUnmount(int eventId, IntPtr* parameters, int* lengths) {
			if (onUnmount != null) {
				PriorityArgs args = unmountPool.Rent();

				args.ThreadNameText = core.GetInstanceLabel();
				args.PriorityValue = (int)(*parameters);

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onUnmount, args);
					} else {
						onUnmount(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the Unmount event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}
				*parameters = (IntPtr)args.PriorityValue;

				unmountPool.Return(args);
			}
		}

		[Description("Fires just after a new worker thread is created.")]
		public event WorkerThreadCreationHandler WorkerThreadCreation {
			add {
				WorkerThreadCreationHandler current;
				WorkerThreadCreationHandler updated;
				do {
					current = onWorkerThreadCreation;
					updated = (WorkerThreadCreationHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onWorkerThreadCreation, updated, current) != current);
			}
			remove {
				WorkerThreadCreationHandler current;
				WorkerThreadCreationHandler updated;
				do {
					current = onWorkerThreadCreation;
					updated = (WorkerThreadCreationHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onWorkerThreadCreation, updated, current) != current);
			}
		}

		/// <summary>
		/// Single-slot shape: slot 0 is read as an int into ThreadIdValue, and the handler's value
		/// is stored back there before the args go back to the pool.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseWorkerThreadCreation(int eventId, IntPtr* parameters, int* lengths) {
			if (onWorkerThreadCreation != null) {
				ThreadIdArgs args = workerThreadCreationPool.Rent();

				args.ProcessNameText = core.GetInstanceLabel();
				args.ThreadIdValue = (int)(*parameters);

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onWorkerThreadCreation, args);
					} else {
						onWorkerThreadCreation(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the WorkerThreadCreation event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				*parameters = (IntPtr)args.ThreadIdValue;
				workerThreadCreationPool.Return(args);
			}
		}

		[Description("Fires just before a worker thread is terminated.")]
		public event WorkerThreadTerminationHandler WorkerThreadTermination {
			add {
				WorkerThreadTerminationHandler current;
				WorkerThreadTerminationHandler updated;
				do {
					current = onWorkerThreadTermination;
					updated = (WorkerThreadTerminationHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onWorkerThreadTermination, updated, current) != current);
			}
			remove {
				WorkerThreadTerminationHandler current;
				WorkerThreadTerminationHandler updated;
				do {
					current = onWorkerThreadTermination;
					updated = (WorkerThreadTerminationHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onWorkerThreadTermination, updated, current) != current);
			}
		}

		/// <summary>
		/// The args carry only the instance label in ImageName; no slot is read and none is
		/// written, so handlers can only observe this event.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseWorkerThreadTermination(int eventId, IntPtr* parameters, int* lengths) {
			if (onWorkerThreadTermination != null) {
				ImageNameArgs args = workerThreadTerminationPool.Rent();

				args.ImageName = core.GetInstanceLabel();

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onWorkerThreadTermination, args);
					} else {
						onWorkerThreadTermination(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the WorkerThreadTermination event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				workerThreadTerminationPool.Return(args);
			}
		}

		[Description("This event fires when the OS needs to write data to an open file.")]
		public event WriteFileHandler WriteFile {
			add {
				WriteFileHandler current;
				WriteFileHandler updated;
				do {
					current = onWriteFile;
					updated = (WriteFileHandler) Delegate.Combine(current, value);
				} while (Interlocked.CompareExchange(ref onWriteFile, updated, current) != current);
			}
			remove {
				WriteFileHandler current;
				WriteFileHandler updated;
				do {
					current = onWriteFile;
					updated = (WriteFileHandler) Delegate.Remove(current, value);
				} while (Interlocked.CompareExchange(ref onWriteFile, updated, current) != current);
			}
		}

		/// <summary>
		/// Rents a SocketArgs from an ObjectPool. Slot 0 is a string, slots 1 and 3 to 5 address
		/// 64-bit values, slot 2 is copied by value with zero kept as IntPtr.Zero, slots 6 and 7
		/// are raw values and slot 8 is an int.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public unsafe void RaiseWriteFile(int eventId, IntPtr* parameters, int* lengths) {
			if (onWriteFile != null) {
				SocketArgs args = writeFilePool.Rent();

				args.HostNameText = core.GetInstanceLabel();
				args.HostNameValue = (IsMonoOnUnix()) ? Marshal.PtrToStringAnsi(parameters[0]) : Marshal.PtrToStringUni(parameters[0]);
				args.SequenceValue = Marshal.ReadInt64(parameters[1]);
				args.SocketHandleValue = ((long)(parameters[2]) == 0) ? IntPtr.Zero : (IntPtr)((long)(parameters[2]));
				args.ByteCountValue = Marshal.ReadInt64(parameters[3]);
				args.SizeValue = Marshal.ReadInt64(parameters[4]);
				args.OffsetValue = Marshal.ReadInt64(parameters[5]);
				args.ContextValue = parameters[6];
				args.OwnerValue = parameters[7];
				args.FlagsValue = (int)parameters[8];

				try {
					if (syncContext != null && syncContext != SynchronizationContext.Current) {
						PostToContext(onWriteFile, args);
					} else {
						onWriteFile(this, args);
					}
				} catch (Exception ex) {
					Sftp.CryptoException error = new Sftp.CryptoException(ex, -1, "An unhandled error occurred in the WriteFile event handler: " + ex.Message);
					FireErrorEvent(error);
					core.ReportError(error);
				}

				// Only SizeValue is stored back into the memory behind slot 4. The values behind
				// slots 1, 3 and 5, including ByteCountValue and OffsetValue, stay as the caller
				// wrote them, and slots 6 to 8 follow.
				Marshal.WriteInt64(parameters[4], args.SizeValue);
				parameters[6] = args.ContextValue;
				parameters[7] = args.OwnerValue;
				parameters[8] = (IntPtr)args.FlagsValue;

				writeFilePool.Return(args);
			}
		}

		#endregion

		#region Events to Invoke
		/// <summary>
		/// Raises the Error event synchronously on the calling thread, without SyncContext
		/// marshalling and without pooled args. A throw from the Error handler here is caught, so
		/// the surrounding catch block still reports the original error.
		/// </summary>
		private void FireErrorEvent(Sftp.CryptoException error) {
			// With no Error subscriber nothing happens here, and the caller's core.ReportError
			// call still passes the error on.
			if (onError != null) {
				ExceptionEventArgs errorArgs = new ExceptionEventArgs();
				errorArgs.HResultValue = error.GetCode();
				errorArgs.MessageValue = error.GetMessageText();
				try {
					onError(this, errorArgs);
				} catch (Exception) {
				}
			}
		}
		#endregion
		
		/// <summary>
		/// Set this to run handlers on a particular SynchronizationContext. Each raise coming from
		/// a different context then blocks in PostToContext until its handlers have finished; null,
		/// the default, runs handlers on the raising thread.
		/// </summary>
		[Description("If set to a valid Control, all event calls are synchronized through it.")]
		[DefaultValue(null)]
		[Browsable(true)]
		public SynchronizationContext SyncContext {
			get { return syncContext; }
			// May be changed at any time; each raise reads the field when it chooses between
			// inline and marshalled dispatch.
			set { syncContext = value; }
		}
		
		/// <summary>
		/// Everything one marshalled call needs: the sender, which is this component, the handler
		/// delegate and the args object.
		/// </summary>
		private sealed class EventInvokeState {
			public VirtualDriveComponent Owner;
			public Delegate Handler;
			public object Argument;
		}

		/// <summary>
		/// Runs one marshalled handler call on the context and signals completion through Done,
		/// which PostToContext polls.
		/// </summary>
		private sealed class EventPostHelper {
			public EventInvokeState State;

			public bool Done;

			/// <summary>
			/// The parameter receives the null state passed to Post. DynamicInvoke calls the
			/// handler with Owner as sender and Argument as args; an exception from the handler
			/// arrives wrapped in TargetInvocationException on the context's thread.
			/// </summary>
			public void Invoke(object unused) {
				try {
					State.Handler.DynamicInvoke(new object[] { State.Owner, State.Argument });
				} finally {
					// Set in finally so the waiting thread is released even when the handler
					// throws; without it PostToContext would keep looping.
					Done = true;
				}
			}
		}
		
		/// <summary>
		/// Marshals one handler call to syncContext and blocks the raising thread until it has run,
		/// so the Raise method's write-back sees the handler's changes. The monitor on syncRoot is
		/// held for the whole post-and-wait, and completion is detected by checking helper.Done
		/// around calls to Sftp.DictionaryHelper.WaitForSignal with syncRoot and 10.
		/// </summary>
		private void PostToContext(Delegate handler, object argument) {
			EventPostHelper helper;
			EventInvokeState state = new EventInvokeState();
			state.Handler = handler;
			state.Argument = argument;
			state.Owner = this;
			object lockObject;
			// lockObject keeps the exact object that was entered, so the finally exits that same
			// monitor.
			System.Threading.Monitor.Enter(lockObject = syncRoot);
			try {
				// A new helper for each call keeps each post's Done flag separate from any other
				// post.
				helper = new EventPostHelper();
				helper.State = state;
				helper.Done = false;
				// Post queues the call and returns at once; the loop that follows is what makes
				// this method synchronous for its caller.
				syncContext.Post(new SendOrPostCallback(helper.Invoke), null);
				while (!helper.Done) Sftp.DictionaryHelper.WaitForSignal(syncRoot, 10);
			}
			finally {
				// Runs even if Post throws, so a failed post does not leave syncRoot held.
				System.Threading.Monitor.Exit(lockObject);
			}
		}
	
		
		/// <summary>
		/// Static, so shared by all instances; null until the first IsMonoOnUnix call stores the
		/// result.
		/// </summary>
		private static bool? isMonoOnUnix = null;
		


		#region Properties
		
		/// <summary>
		/// Each read wraps the core's current deny rules in a new ConfigItemList, so two reads
		/// return distinct objects. A Sftp.CryptoException from the core is rethrown as
		/// VirtualDriveException built from it, the same translation every core-backed member below
		/// uses.
		/// </summary>
		[Description("Collection of access rules that define which processes may not access the virtual drive.")]
		[Category("CBFS")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public ConfigItemList DenyAccessRules {
			get {
				try {
					return new ConfigItemList(core.GetDenyAccessRules(), true);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}
		
		/// <summary>
		/// Same shape as DenyAccessRules over the core's allow rules. There is no setter;
		/// AddAccessRule is the method here that passes a rule to the core.
		/// </summary>
		[Description("Collection of access rules that define which processes may access the virtual drive.")]
		[Category("CBFS")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public ConfigItemList AllowAccessRules {
			get {
				try {
					return new ConfigItemList(core.GetAllowAccessRules(), true);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		/// <summary>
		/// Read-only and hidden from designer serialization; the value comes from the core on every
		/// read and is not cached in this component.
		/// </summary>
		[Description("This property specifies whether the component is active and handling OS requests.")]
		[Category("CBFS")]
		[DefaultValue(false)]
		[Browsable(false)]
		[ReadOnly(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		
		public bool IsActive {
			get {
				try {
					return core.GetIsActive();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		/// <summary>
		/// Kept in the core as an int: the getter casts the core's value to FileCacheKind and the
		/// setter casts back, so an int with no named enum member passes through unchanged.
		/// </summary>
		[Description("This property specifies which file data cache implementation to use.")]
		[Category("CBFS")]
		[DefaultValue(FileCacheKind.fcSystem)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public FileCacheKind CacheImplementation {
			get {
				try {
					return (FileCacheKind) core.GetCacheImplementation();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetCacheImplementation(((int) value));
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		[Description("The name of the virtual filesystem.")]
		[Category("CBFS")]
		[DefaultValue("FAT32")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string FileSystemName {
			get {
				try {
					return core.GetFileSystemName();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetFileSystemName(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		[Description("This property specifies whether to fire events for all file open/close operations, or just the first and last.")]
		[Category("CBFS")]
		[DefaultValue(false)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public bool FireAllOpenCloseEvents {
			get {
				try {
					return core.GetFireAllOpenCloseEvents();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetFireAllOpenCloseEvents(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		[Description("This property specifies whether or not to fire the Fsctl event for all FSCTL_* requests.")]
		[Category("CBFS")]
		[DefaultValue(false)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public bool FsctlEventsEnabled {
			get {
				try {
					return core.GetFsctlEventsEnabled();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetFsctlEventsEnabled(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		/// <summary>
		/// Forwarded as given; any range check belongs to the core, and a rejection from it arrives
		/// as VirtualDriveException.
		/// </summary>
		[Description("This property includes the maximum filename length supported by the virtual filesystem.")]
		[Category("CBFS")]
		[DefaultValue(260)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int MaxFileNameLength {
			get {
				try {
					return core.GetMaxFileNameLength();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetMaxFileNameLength(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		[Description("This property includes the maximum file path length supported by the virtual filesystem.")]
		[Category("CBFS")]
		[DefaultValue(32767)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int MaxPathLength {
			get {
				try {
					return core.GetMaxPathLength();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetMaxPathLength(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		/// <summary>
		/// A long, unlike the int length limits above; no validation happens in this component.
		/// </summary>
		[Description("This property includes the maximum file size supported by the virtual filesystem.")]
		[Category("CBFS")]
		[DefaultValue(0L)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public long MaxFileSize {
			get {
				try {
					return core.GetMaxFileSize();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetMaxFileSize(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		[Description("This property specifies whether or not the metadata cache should be used.")]
		[Category("CBFS")]
		[DefaultValue(true)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public bool MetadataCacheEnabled {
			get {
				try {
					return core.GetMetadataCacheEnabled();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetMetadataCacheEnabled(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		/// <summary>
		/// DefaultValue(2 * 1024) is the constant 2048, equal to the value the constructor writes.
		/// </summary>
		[Description("This property includes the size of the metadata cache.")]
		[Category("CBFS")]
		[DefaultValue(2 * 1024)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int MetadataCacheSize {
			get {
				try {
					return core.GetMetadataCacheSize();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetMetadataCacheSize(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		/// <summary>
		/// A new MountPointList is built from the core on every read, in the same way as the
		/// access-rule collections.
		/// </summary>
		[Description("Collection of mounting points for the virtual drive.")]
		[Category("CBFS")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public MountPointList MountPoints {
			get {
				try {
					return new MountPointList(core.GetMountPoints(), true);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		[Description("This property specifies whether or not the nonexistent files cache should be used.")]
		[Category("CBFS")]
		[DefaultValue(true)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public bool NonexistentFilesCacheEnabled {
			get {
				try {
					return core.GetNonexistentFilesCacheEnabled();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetNonexistentFilesCacheEnabled(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		[Description("This property includes the size of the nonexistent files cache.")]
		[Category("CBFS")]
		[DefaultValue(2 * 1024)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int NonexistentFilesCacheSize {
			get {
				try {
					return core.GetNonexistentFilesCacheSize();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetNonexistentFilesCacheSize(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		/// <summary>
		/// Returns a CertificateList wrapping the core's open-file information, created anew on
		/// each read.
		/// </summary>
		[Description("Collection of information about the objects in the virtual drive that are currently open.")]
		[Category("CBFS")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public CertificateList OpenFileInfos {
			get {
				try {
					return new CertificateList(core.GetOpenFileInfos(), true);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		/// <summary>
		/// Read-only count fetched from the core on each access; DefaultValue(0) only informs the
		/// designer.
		/// </summary>
		[Description("This property includes the number of handles to filesystem objects in the virtual drive that are currently open.")]
		[Category("CBFS")]
		[DefaultValue(0)]
		[Browsable(false)]
		[ReadOnly(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		
		
		public int OpenHandleCount {
			get {
				try {
					return core.GetOpenHandleCount();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		/// <summary>
		/// Counts open objects, while OpenHandleCount counts handles; both come straight from the
		/// core.
		/// </summary>
		[Description("This property includes the number of filesystem objects in the virtual drive that are currently open.")]
		[Category("CBFS")]
		[DefaultValue(0)]
		[Browsable(false)]
		[ReadOnly(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		
		
		public int OpenObjectCount {
			get {
				try {
					return core.GetOpenObjectCount();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		[Description("Whether process access restrictions are enabled.")]
		[Category("CBFS")]
		[DefaultValue(false)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public bool ProcessAccessRestrictionsEnabled {
			get {
				try {
					return core.GetProcessAccessRestrictionsEnabled();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetProcessAccessRestrictionsEnabled(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		[Description("This property specifies whether nonintersecting operations against the same file should execute serially or in parallel.")]
		[Category("CBFS")]
		[DefaultValue(true)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public bool ParallelOperations {
			get {
				try {
					return core.GetParallelOperations();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetParallelOperations(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		/// <summary>
		/// Stored as an int in the core and cast to and from EventThreadingKind here; the
		/// constructor writes the raw value 0.
		/// </summary>
		[Description("Whether events should be fired on a single worker thread, or many.")]
		[Category("CBFS")]
		[DefaultValue(EventThreadingKind.seOnMultipleThreads)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public EventThreadingKind EventThreadingMode {
			get {
				try {
					return (EventThreadingKind) core.GetEventThreadingMode();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetEventThreadingMode(((int) value));
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		[Description("The characteristic flags to create the virtual drive with (Windows only).")]
		[Category("CBFS")]
		[DefaultValue(16)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int CreationFlags {
			get {
				try {
					return core.GetCreationFlags();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetCreationFlags(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		/// <summary>
		/// The string is passed to the core without any format check in this component.
		/// </summary>
		[Description("The GUID to create the virtual drive with.")]
		[Category("CBFS")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string CreationGuid {
			get {
				try {
					return core.GetCreationGuid();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetCreationGuid(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		[Description("This property specifies whether a virtual drive has been created.")]
		[Category("CBFS")]
		[DefaultValue(false)]
		[Browsable(false)]
		[ReadOnly(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		
		
		public bool IsCreated {
			get {
				try {
					return core.GetIsCreated();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		[Description("The type of virtual drive to create (Windows only).")]
		[Category("CBFS")]
		[DefaultValue(0)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int DriveType {
			get {
				try {
					return core.GetDriveType();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetDriveType(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		[Description("This property specifies whether the virtual filesystem supports the ChangeTime file attribute.")]
		[Category("CBFS")]
		[DefaultValue(false)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public bool SupportsChangeTime {
			get {
				try {
					return core.GetSupportsChangeTime();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetSupportsChangeTime(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		[Description("This property specifies whether the virtual filesystem supports the Compressed file attribute.")]
		[Category("CBFS")]
		[DefaultValue(false)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public bool SupportsCompression {
			get {
				try {
					return core.GetSupportsCompression();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetSupportsCompression(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		[Description("This property specifies whether the virtual filesystem supports the LastAccessTime file attribute.")]
		[Category("CBFS")]
		[DefaultValue(true)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public bool SupportsLastAccessTime {
			get {
				try {
					return core.GetSupportsLastAccessTime();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetSupportsLastAccessTime(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		/// <summary>
		/// The OffloadReadFile and OffloadWriteFile Raise methods do not consult this flag; the
		/// property only forwards the setting to the core.
		/// </summary>
		[Description("This property specifies whether the virtual filesystem supports ODX (Offloaded Data Transfer) operations.")]
		[Category("CBFS")]
		[DefaultValue(false)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public bool SupportsOdx {
			get {
				try {
					return core.GetSupportsOdx();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetSupportsOdx(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		/// <summary>
		/// Kept in the core rather than in a field here, so it goes through the same exception
		/// translation as every other setting.
		/// </summary>
		[Description("This property stores application-defined data specific to a particular instance of the component.")]
		[Category("CBFS")]
		[DefaultValue(0L)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public long Tag {
			get {
				try {
					return core.GetTag();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetTag(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		[Description("This property specifies whether or not the virtual filesystem supports alternate data streams.")]
		[Category("CBFS")]
		[DefaultValue(false)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public bool SupportsAlternateStreams {
			get {
				try {
					return core.GetSupportsAlternateStreams();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetSupportsAlternateStreams(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		[Description("This property specifies whether the virtual filesystem is case-sensitive or just case-preserving.")]
		[Category("CBFS")]
		[DefaultValue(false)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public bool CaseSensitive {
			get {
				try {
					return core.GetCaseSensitive();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetCaseSensitive(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		/// <summary>
		/// Only toggles the core's setting; RaiseIsDirectoryEmpty itself still returns without work
		/// when no handler is subscribed.
		/// </summary>
		[Description("This property specifies whether the IsDirectoryEmpty event should be used.")]
		[Category("CBFS")]
		[DefaultValue(true)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public bool UseIsDirectoryEmptyEvent {
			get {
				try {
					return core.GetUseIsDirectoryEmptyEvent();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetUseIsDirectoryEmptyEvent(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		/// <summary>
		/// The quota-related Raise methods (QueryQuotas, SetQuotas, GetDefaultQuotaInfo,
		/// SetDefaultQuotaInfo, CloseQuotasEnumeration) do not check this flag; it is only
		/// forwarded to the core.
		/// </summary>
		[Description("This property specifies whether the virtual filesystem supports disk quotas.")]
		[Category("CBFS")]
		[DefaultValue(false)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public bool SupportsQuotas {
			get {
				try {
					return core.GetSupportsQuotas();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetSupportsQuotas(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		[Description("This property specifies whether the virtual filesystem supports file Ids.")]
		[Category("CBFS")]
		[DefaultValue(true)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public bool SupportsFileIds {
			get {
				try {
					return core.GetSupportsFileIds();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetSupportsFileIds(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		/// <summary>
		/// CreateHardLink, EnumerateHardLinks and CloseHardLinksEnumeration are raised
		/// independently of this value; it is passed to the core as is.
		/// </summary>
		[Description("This property specifies whether the virtual filesystem supports hard links.")]
		[Category("CBFS")]
		[DefaultValue(false)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public bool SupportsHardLinks {
			get {
				try {
					return core.GetSupportsHardLinks();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetSupportsHardLinks(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		[Description("This property specifies whether the virtual filesystem supports a volume object Id.")]
		[Category("CBFS")]
		[DefaultValue(true)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public bool SupportsVolumeObjectId {
			get {
				try {
					return core.GetSupportsVolumeObjectId();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetSupportsVolumeObjectId(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		/// <summary>
		/// The reparse-point Raise methods do not read this flag; the core receives the value
		/// unchanged.
		/// </summary>
		[Description("This property specifies whether the virtual filesystem supports reparse points.")]
		[Category("CBFS")]
		[DefaultValue(false)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public bool SupportsReparsePoints {
			get {
				try {
					return core.GetSupportsReparsePoints();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetSupportsReparsePoints(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		[Description("This property specifies whether the virtual filesystem supports short (8.3) filenames.")]
		[Category("CBFS")]
		[DefaultValue(false)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public bool SupportsShortNames {
			get {
				try {
					return core.GetSupportsShortNames();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetSupportsShortNames(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}

		[Description("This property specifies whether the virtual filesystem supports Windows' ACL-based security mechanisms.")]
		[Category("CBFS")]
		[DefaultValue(false)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public bool SupportsAcls {
			get {
				try {
					return core.GetSupportsAcls();
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
			set {
				try {
					core.SetSupportsAcls(value);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}
		
		#endregion

		#region Methods
		
		
		/// <summary>
		/// Every method from here on forwards its arguments unchanged to the core and converts only
		/// Sftp.CryptoException into VirtualDriveException; other exception types pass through
		/// untranslated.
		/// </summary>
		public void CreateDrive(string path, int flags, bool global, int options) {
			try {
				core.CreateDrive(path, flags, global, options);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public void MountDrive(string mountPoint, int flags, bool global, int options) {
			try {
				core.MountDrive(mountPoint, flags, global, options);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public void SetFileSystemInfo(string name, int flags, long value) {
			try {
				core.SetFileSystemInfo(name, flags, value);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public void DismountDrive() {
			try {
				core.DismountDrive();
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		/// <summary>
		/// The name "NodeID" is answered by Sftp.NodeIdProvider without consulting the core, and
		/// that path has no exception translation. Every other name, including null, goes to
		/// core.GetProperty. The comparison is ordinal and case-sensitive, so "nodeid" also goes to
		/// the core.
		/// </summary>
		public string GetProperty(string name) {
			if (name == "NodeID") {
				return Sftp.NodeIdProvider.GetNodeId();
			} else {
			
				try {
					return core.GetProperty(name);
				} catch (Sftp.CryptoException error) {
					throw new VirtualDriveException(error);
				}
			}
		}
		
		public void DeleteDrive() {
			try {
				core.DeleteDrive();
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public void ResetDrive() {
			try {
				core.ResetDrive();
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public void SetDebugMode(bool enabled) {
			try {
				core.SetDebugMode(enabled);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public void SetLogging(bool enabled) {
			try {
				core.SetLogging(enabled);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public void ClearCache() {
			try {
				core.ClearCache();
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		/// <summary>
		/// Rule text and flags reach the core unchanged; the AllowAccessRules and DenyAccessRules
		/// collections are read back from the core, not from anything stored here.
		/// </summary>
		public void AddAccessRule(string rule, int flags) {
			try {
				core.AddAccessRule(rule, flags);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public bool MoveFileTo(string source, string destination, bool overwrite) {
			try {
				return core.MoveFileTo(source, destination, overwrite);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public int GetFileCount(string path, int flags) {
			try {
				return core.GetFileCount(path, flags);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public string GetDriveStatus() {
			try {
				return core.GetDriveStatus();
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public int GetVolumeLabelLength(long volumeId) {
			try {
				return core.GetVolumeLabelLength(volumeId);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public string GetFileNameForId(long fileId) {
			try {
				return core.GetFileNameForId(fileId);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public int GetOpenCount(long fileId) {
			try {
				return core.GetOpenCount(fileId);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public long GetFreeSpace(long volumeId) {
			try {
				return core.GetFreeSpace(volumeId);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public long GetFileIdForName(string fileName, int flags) {
			try {
				return core.GetFileIdForName(fileName, flags);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public int GetHandleLimit() {
			try {
				return core.GetHandleLimit();
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public string GetDriveGuid() {
			try {
				return core.GetDriveGuid();
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public int GetMaxSize() {
			try {
				return core.GetMaxSize();
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public long GetTotalSize() {
			try {
				return core.GetTotalSize();
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public void SetDriveGuid(string guid) {
			try {
				core.SetDriveGuid(guid);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public int CopyDriveData(string source, string destination, string filter, int flags, int options) {
			try {
				return core.CopyDriveData(source, destination, filter, flags, options);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}

		public bool IsPathValid(string path) {
			try {
				return core.IsPathValid(path);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public bool IsPathMounted(string path) {
			try {
				return core.IsPathMounted(path);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public void SetTimeout(int timeout) {
			try {
				core.SetTimeout(timeout);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}

		public bool CheckAccess(string path, int access, string user, bool inherit) {
			try {
				return core.CheckAccess(path, access, user, inherit);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}

		public bool ValidateGuid(string guid, string product, string version) {
			try {
				return core.ValidateGuid(guid, product, version);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public bool IsDriveReady() {
			try {
				return core.IsDriveReady();
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public void SetOwnerName(string ownerName, int flags) {
			try {
				core.SetOwnerName(ownerName, flags);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public void SetGroupName(string groupName, int flags) {
			try {
				core.SetGroupName(groupName, flags);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public void SetSecurityOptions(int options, string descriptor, int flags, long value) {
			try {
				core.SetSecurityOptions(options, descriptor, flags, value);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public void FlushDriveData() {
			try {
				core.FlushDriveData();
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public bool IsFeatureEnabled(int feature) {
			try {
				return core.IsFeatureEnabled(feature);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public bool CheckFileLock(long fileId, string path, int flags) {
			try {
				return core.CheckFileLock(fileId, path, flags);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public void RemoveMountPoint(string mountPoint) {
			try {
				core.RemoveMountPoint(mountPoint);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		public bool TryOpenFile(string path, int access, bool create, bool exclusive) {
			try {
				return core.TryOpenFile(path, access, create, exclusive);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}

		public int GetFileStatus(string path, string stream, string user, int flags) {
			try {
				return core.GetFileStatus(path, stream, user, flags);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}

		public void SetReadOnly(bool readOnly) {
			try {
				core.SetReadOnly(readOnly);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}

		public bool CompareNames(string first, string second) {
			try {
				return core.CompareNames(first, second);
			} catch (Sftp.CryptoException error) {
				throw new VirtualDriveException(error);
			}
		}
		
		#endregion

		#region Delegates

		/// <summary>
		/// Handler types for the events above. Each Raise method passes this component as sender
		/// and the rented args object as e, and hands e back to its pool's Return once it finishes,
		/// so a handler should read and set e only during the call.
		/// </summary>
		public delegate void IsDirectoryEmptyHandler(object sender, HandleEventArgs e);
		public delegate void CloseQuotasEnumerationHandler(object sender, ModuleEventArgs2 e);
		public delegate void SetQuotasHandler(object sender, NetworkArgs e);
		public delegate void GetVolumeLabelHandler(object sender, ModuleEventArgs e);
		public delegate void DeleteReparsePointHandler(object sender, NetworkEventArgs2 e);
		public delegate void ErrorHandler(object sender, ExceptionEventArgs e);
		public delegate void SetFileAttributesHandler(object sender, FileIoArgs e);
		public delegate void CleanupFileHandler(object sender, CleanupEventArgs e);
		public delegate void EnumerateHardLinksHandler(object sender, HandleEventArgs2 e);
		public delegate void CloseHardLinksEnumerationHandler(object sender, ProcessEventArgs2 e);
		public delegate void UnlockFileHandler(object sender, ProcessCreateArgs e);
		public delegate void EjectedHandler(object sender, CounterEventArgs e);
		public delegate void SetFileSecurityHandler(object sender, DiskIoArgs e);
		public delegate void GetFileInfoHandler(object sender, TraceEventArgs e);
		public delegate void GetVolumeObjectIdHandler(object sender, ImageEventArgs e);
		public delegate void DeleteFileHandler(object sender, ServiceEventArgs e);
		public delegate void OpenFileHandler(object sender, ThroughputEventArgs e);
		public delegate void SetVolumeLabelHandler(object sender, FileRenameArgs e);
		public delegate void CreateFileHandler(object sender, ImageEventArgs2 e);
		public delegate void FlushFileHandler(object sender, SocketEventArgs2 e);
		public delegate void FsctlHandler(object sender, WindowEventArgs e);
		public delegate void EnumerateNamedStreamsHandler(object sender, DiskEventArgs e);
		public delegate void GetFileSecurityHandler(object sender, FileEventArgs e);
		public delegate void SetValidDataLengthHandler(object sender, UdpArgs e);
		public delegate void ReadFileHandler(object sender, ImageLoadArgs e);
		public delegate void SetVolumeObjectIdHandler(object sender, ProcessExitArgs e);
		public delegate void MountHandler(object sender, CounterEventArgs2 e);
		public delegate void CloseNamedStreamsEnumerationHandler(object sender, ThreadEventArgs2 e);
		public delegate void WorkerThreadTerminationHandler(object sender, ImageNameArgs e);
		public delegate void GetDefaultQuotaInfoHandler(object sender, TimingEventArgs e);
		public delegate void WriteFileHandler(object sender, SocketArgs e);
		public delegate void UnmountHandler(object sender, PriorityArgs e);
		public delegate void IoctlHandler(object sender, DeviceEventArgs e);
		public delegate void CloseDirectoryEnumerationHandler(object sender, DirectoryEnumEventArgs e);
		public delegate void GetVolumeSizeHandler(object sender, MemoryEventArgs e);
		public delegate void SetAllocationSizeHandler(object sender, ThreadExitArgs e);
		public delegate void CreateHardLinkHandler(object sender, RegistryEventArgs e);
		public delegate void LockFileHandler(object sender, SessionEventArgs e);
		public delegate void OffloadReadFileHandler(object sender, ContextEventArgs e);
		public delegate void RenameOrMoveFileHandler(object sender, ThreadStartArgs e);
		public delegate void OffloadWriteFileHandler(object sender, NetworkEventArgs e);
		public delegate void WorkerThreadCreationHandler(object sender, ThreadIdArgs e);
		public delegate void EnumerateDirectoryHandler(object sender, FileEventArgs2 e);
		public delegate void SetReparsePointHandler(object sender, TcpArgs e);
		public delegate void CloseFileHandler(object sender, CloseFileEventArgs e);
		public delegate void GetReparsePointHandler(object sender, SocketEventArgs e);
		public delegate void SetFileSizeHandler(object sender, RegistryArgs e);
		public delegate void GetFileNameByFileIdHandler(object sender, ThreadEventArgs e);
		public delegate void QueryQuotasHandler(object sender, TimerEventArgs e);
		public delegate void SetDefaultQuotaInfoHandler(object sender, ContextSwitchArgs e);
		public delegate void CanFileBeDeletedHandler(object sender, CanDeleteEventArgs e);
		public delegate void GetVolumeIdHandler(object sender, ProcessEventArgs e);

		#endregion
	}

#endregion
}
