/*
 * Wraps a native client as a System.ComponentModel.Component that exposes a virtual drive's
 * settings, commands and callback events. The constructor adds the component to an optional
 * container, creates the native client with a lock object both sides share, writes a set of
 * starting settings and validates the license. Most properties and commands then forward to the
 * native client and turn its CacheFormatException into DriveWrapperException. Each public Fire
 * method copies its scalar inputs and element 0 of its one-element arrays into an args object,
 * dispatches through RaiseEvent, and writes the handler's array values back. RaiseEvent either
 * calls subscribers directly or marshals them onto the SynchronizingControl's thread under the
 * shared lock, and hands any handler exception back to the native client instead of letting it
 * escape.
 */
using System;
using App.Crypto.Support;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Design;
using System.ComponentModel;
using System.ComponentModel.Design;
namespace Platform.Events {
    [System.ComponentModel.DefaultEvent("OnWriteFile")] 
    [LicenseProvider(typeof(DriveLicenseProvider))] 
    public class VirtualDrive:System.ComponentModel.Component, IDriveComponent {
        /// <summary>
        /// Created once in the constructor from this component, syncRoot and the runtime license
        /// string. Properties and commands forward to it, each Fire method reads its code page,
        /// RaiseEvent reports handler failures to it, and ReleaseResources disposes it.
        /// </summary>
        private NativeClient nativeClient;
        /// <summary>
        /// Lock object shared by this component and the native client. It is handed to NativeClient
        /// at construction and locked by InvokeSynchronized while a marshaled event is in flight.
        /// Marshaled dispatch is therefore serialized with any native work that takes the same
        /// lock.
        /// </summary>
        private object syncRoot;
        /// <summary>
        /// License granted by LicenseManager.Validate at the end of the constructor.
        /// ReleaseResources disposes it and sets it to null, so a second release skips it.
        /// </summary>
        private License license;
        /// <summary>
        /// Optional Windows Forms control used to marshal event handlers onto the thread that owns
        /// it. When it is null, handlers run on whatever thread calls the Fire method. RaiseEvent
        /// reads it on every raise, so a change applies from the next event on.
        /// </summary>
        private System.Windows.Forms.Control synchronizingControl;

        /// <summary>
        /// The three shorter constructors all chain to the (container, runtimeLicense) constructor
        /// and pass null for the argument they lack, so all setup logic lives in one place.
        /// </summary>
        public VirtualDrive() : this((IContainer)null, (string)null) {
        }

        public VirtualDrive(string runtimeLicense) : this((IContainer)null, runtimeLicense) {
        }

        public VirtualDrive(IContainer container) : this(container, (string)null) {
        }

        /// <summary>
        /// Setup order is: register with the container, build the shared lock and native client,
        /// write the starting settings, then validate the license. The runtime license string goes
        /// to NativeClient unchanged, and every chaining overload may pass null for it.
        /// </summary>
        public VirtualDrive(IContainer container, string runtimeLicense) {
            // A null container skips registration. Container.Add sites the component, so disposing
            // the container later also disposes this component.
            if (container != null) {
                container.Add(this);
            }
            // A CacheFormatException thrown anywhere in this block stops the remaining setup calls
            // and is discarded. Construction then continues to license validation, and every
            // setting after the failing call keeps the native client's own starting value.
            try {
                // The lock object must exist before NativeClient is constructed, because the
                // client receives it as an argument and InvokeSynchronized locks the same instance
                // later.
                syncRoot = new object();
                nativeClient = new NativeClient(this, syncRoot, runtimeLicense);
                // Every setting from here to the end of the block, apart from this one, matches
                // the DefaultValue attribute on its property, so a new instance shows as unchanged
                // in the designer. The cache type is written as the raw int 1 rather than through
                // a CacheType member.
                nativeClient.SetFileDataCacheType(1);
                nativeClient.SetFireAllOpenCloseEvents(false);
                nativeClient.SetMaxFilenameLength(260);
                nativeClient.SetMaxPathLength(32767);
                nativeClient.SetMaxFileSize(0L);
                nativeClient.SetParallelFileOperations(true);
                nativeClient.SetSingleThreadEvents(false);
                // Tag lives in the native client rather than in a field here, so Tag reads and
                // writes use the same wrapped accessors as every other setting.
                nativeClient.SetTag(0L);
                nativeClient.SetSupportsAlternateStreams(false);
                nativeClient.SetCaseSensitive(false);
                nativeClient.SetUseIsDirectoryEmptyEvent(true);
                nativeClient.SetSupportsQuotas(false);
                nativeClient.SetSupportsHardLinks(false);
                nativeClient.SetSupportsReparsePoints(false);
                nativeClient.SetSupportsShortNames(false);
                // Properties not written in this block, such as FileSystemName, the cache sizes,
                // CreateFlags and DriveType, start with the native client's own values. Their
                // DefaultValue attributes are designer metadata and are never applied by this
                // code.
                nativeClient.SetSupportsAclSecurity(false);
            }
            catch (CacheFormatException) {
            }
            // LicenseManager.Validate asks the provider named by the class's LicenseProvider
            // attribute for a license and throws LicenseException when none is granted. The
            // returned license is kept so ReleaseResources can dispose it.
            license = LicenseManager.Validate(typeof(VirtualDrive), this);
        }

        /// <summary>
        /// Shown in the property grid through VersionEditor, the getter returns a fixed build
        /// string. The empty setter discards any assigned value, so reads always give the same
        /// constant.
        /// </summary>
        [System.ComponentModel.ParenthesizePropertyName(true)]
        [System.ComponentModel.Description("Information about the component. Click to visit the product web page.")]
        [System.ComponentModel.DefaultValue("CBFS Connect 2020 - www.callback.com")]
        [System.ComponentModel.Editor(typeof(VersionEditor), typeof(UITypeEditor))]
        public string ComponentVersion {
            get { return "CBFS Connect 2020 [Build 8381]"; }
            set { }
        }

        /// <summary>
        /// Stored in the native client through its file-name accessors, not in a field here. It is
        /// hidden from the property browser but serialized as content by the designer.
        /// </summary>
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Content)] 
        [System.ComponentModel.Browsable (false)] 
        [System.ComponentModel.DefaultValue ("")] 
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Description ("Runtime license key (derived automatically from the development license).")] 
        public string RuntimeLicenseKey {
            // A null from the native client reads back as an empty string, which matches the
            // DefaultValue of "", so an unset key does not count as a designer change. Unlike the
            // settings properties further down, neither accessor converts CacheFormatException.
            get { return nativeClient.GetFileName() ?? ""; }
            set { nativeClient.SetFileName(value); }
        }

        /// <summary>
        /// Disposes the license once and nulls it so that repeated calls skip it, then disposes the
        /// native client. Dispose calls this whether the disposing flag is true or false.
        /// </summary>
        private void ReleaseResources() {
            if (license != null) {
                license.Dispose();
                license = null;
            }
            if (nativeClient != null) {
                nativeClient.Dispose();
            }
        }

        /// <summary>
        /// The finally block guarantees base Component cleanup runs even if releasing the license
        /// or the native client throws; any such exception still propagates after the base call.
        /// </summary>
        protected override void Dispose(bool disposing) {
            try {
                ReleaseResources();
            }
            finally {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Each event is raised by its matching Fire method below, which copies the delegate into a
        /// local, fills an args object and goes through RaiseEvent. Error is also raised by
        /// ReportError. A handler added or removed on another thread affects the next raise, not a
        /// raise already in progress.
        /// </summary>
        [System.ComponentModel.Description ("Fires when the driver needs to know whether a file or directory can be deleted.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event CanFileBeDeletedHandler CanFileBeDeleted;

        [System.ComponentModel.Description ("Fires when the OS needs to clean up a file.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event CleanupFileHandler CleanupFile;
        [System.ComponentModel.Description ("Fires when the OS is finished enumerating a directory's contents.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event CloseDirectoryEnumerationHandler CloseDirectoryEnumeration;

        [System.ComponentModel.Description ("Fires when the OS needs to close a file.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event CloseFileHandler CloseFile;
        [System.ComponentModel.Description ("Fires when the OS is finished enumerating a file's hard links.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event CloseHardLinksEnumerationHandler CloseHardLinksEnumeration;

        [System.ComponentModel.Description ("Fires when the OS is finished enumerating a file's named streams.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event CloseNamedStreamsEnumerationHandler CloseNamedStreamsEnumeration;

        [System.ComponentModel.Description ("Fires when the OS is finished reading or updating quota information.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event CloseQuotasEnumerationHandler CloseQuotasEnumeration;

        [System.ComponentModel.Description ("Fires when the OS wants to create a file or directory.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event CreateFileHandler CreateFile;

        [System.ComponentModel.Description ("Fires when the OS wants to create a new hard link to an existing file.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event CreateHardLinkHandler CreateHardLink;

        [System.ComponentModel.Description ("Fires when the OS needs to delete a file or directory.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event DeleteFileHandler DeleteFile;

        [System.ComponentModel.Description ("Fires when the OS wants to delete a reparse point from a file or directory.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event DeleteReparsePointHandler DeleteReparsePoint;

        [System.ComponentModel.Description ("Fires when the media and virtual drive have been ejected.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event EjectedHandler Ejected;

        [System.ComponentModel.Description ("Fires when the OS wants to enumerate a directory's contents.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event EnumerateDirectoryHandler EnumerateDirectory;

        [System.ComponentModel.Description ("Fires when the OS needs to enumerate a file's hard links.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event EnumerateHardLinksHandler EnumerateHardLinks;

        [System.ComponentModel.Description ("Fires when the OS needs to enumerate a file's named streams.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event EnumerateNamedStreamsHandler EnumerateNamedStreams;

        /// <summary>
        /// Error is raised both by FireError and by ReportError when another event's handler
        /// throws. FireError passes false to RaiseEvent, so an Error handler that throws is not
        /// invoked a second time for its own failure.
        /// </summary>
        [System.ComponentModel.Description ("Fires if an unhandled error occurs during an event.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event ErrorHandler Error;

        [System.ComponentModel.Description ("Fires when the OS needs to flush an open file's data out to storage.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event FlushFileHandler FlushFile;

        [System.ComponentModel.Description ("Fires when the virtual filesystem receives a non-standard request (filesystem control code).")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event FsctlHandler Fsctl;

        [System.ComponentModel.Description ("Fires when the OS needs the virtual drive's default quota information.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event GetDefaultQuotaInfoHandler GetDefaultQuotaInfo;

        [System.ComponentModel.Description ("Fires when the OS needs information about a file or directory.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event GetFileInfoHandler GetFileInfo;

        [System.ComponentModel.Description ("Fires when the component needs to translate a file Id to a file or directory path.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event GetFileNameByFileIdHandler GetFileNameByFileId;

        [System.ComponentModel.Description ("Fires when the OS needs to read the Windows security attributes of a file or directory.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event GetFileSecurityHandler GetFileSecurity;

        [System.ComponentModel.Description ("Fires when the OS wants to read a reparse point for a file or directory.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event GetReparsePointHandler GetReparsePoint;

        [System.ComponentModel.Description ("Fire when the component needs the volume Id.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event GetVolumeIdHandler GetVolumeId;

        [System.ComponentModel.Description ("Fires when the OS needs the volume label.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event GetVolumeLabelHandler GetVolumeLabel;

        [System.ComponentModel.Description ("Fires when the OS needs the volume object Id and extended information.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event GetVolumeObjectIdHandler GetVolumeObjectId;

        [System.ComponentModel.Description ("Fires when the OS needs information about the virtual drive's capacity and free space.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event GetVolumeSizeHandler GetVolumeSize;

        [System.ComponentModel.Description ("Fires when the disk behind the virtual filesystem receives a non-standard request (I/O control code).")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event IoctlHandler Ioctl;

        [System.ComponentModel.Description ("Fires when the OS needs to know whether a directory is empty.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event IsDirectoryEmptyHandler IsDirectoryEmpty;

        [System.ComponentModel.Description ("Fires when the OS needs to lock a range of bytes in a file.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event LockFileHandler LockFile;

        [System.ComponentModel.Description ("Fires after the component mounts media into the virtual drive, making it available.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event MountHandler Mount;

        [System.ComponentModel.Description ("Fires when the OS wants the virtual filesystem to perform an offloaded data transfer (ODX) read operation.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event OffloadReadFileHandler OffloadReadFile;

        [System.ComponentModel.Description ("Fires when the OS wants the virtual filesystem to perform an offloaded data transfer (ODX) write operation.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event OffloadWriteFileHandler OffloadWriteFile;

        [System.ComponentModel.Description ("Fires when the OS wants to open a file or directory.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event OpenFileHandler OpenFile;

        [System.ComponentModel.Description ("Fires when the OS needs to read quota information.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event QueryQuotasHandler QueryQuotas;

        [System.ComponentModel.Description ("Fires when the OS needs to read data from an open file.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event ReadFileHandler ReadFile;

        [System.ComponentModel.Description ("Fires when the OS wants to rename or move a file or directory within the virtual filesystem.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event RenameOrMoveFileHandler RenameOrMoveFile;

        [System.ComponentModel.Description ("Fires when the OS needs to set a file's allocation size.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event SetAllocationSizeHandler SetAllocationSize;

        [System.ComponentModel.Description ("Fires when the OS needs to set the virtual drive's default quota information.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event SetDefaultQuotaInfoHandler SetDefaultQuotaInfo;

        [System.ComponentModel.Description ("Fires when the OS needs to change the attributes of an open file or directory.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event SetFileAttributesHandler SetFileAttributes;

        [System.ComponentModel.Description ("Fires when the OS wants to change the Windows security attributes of a file or directory.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event SetFileSecurityHandler SetFileSecurity;

        [System.ComponentModel.Description ("Fires when the OS needs to change the size of an open file.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event SetFileSizeHandler SetFileSize;

        [System.ComponentModel.Description ("Fires when the OS needs to update quota information.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event SetQuotasHandler SetQuotas;

        [System.ComponentModel.Description ("Fires when the OS wants to create or update a reparse point on a file or directory.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event SetReparsePointHandler SetReparsePoint;

        [System.ComponentModel.Description ("Fires when the OS needs to set a file's valid data length.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event SetValidDataLengthHandler SetValidDataLength;

        [System.ComponentModel.Description ("Fires when the OS wants to change the volume label.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event SetVolumeLabelHandler SetVolumeLabel;

        [System.ComponentModel.Description ("Fires when the OS needs to set the volume object Id and extended information.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event SetVolumeObjectIdHandler SetVolumeObjectId;

        [System.ComponentModel.Description ("Fires when the OS needs to unlock a range of bytes in a file.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event UnlockFileHandler UnlockFile;

        [System.ComponentModel.Description ("Fires after the component unmounts media from the virtual drive, making it unavailable.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event UnmountHandler Unmount;

        /// <summary>
        /// The two worker-thread events use the same RaiseEvent path as the filesystem events. With
        /// a SynchronizingControl set, their handlers run on the control's thread rather than on
        /// the thread that called the Fire method.
        /// </summary>
        [System.ComponentModel.Description ("Fires just after a new worker thread is created.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event WorkerThreadCreationHandler WorkerThreadCreation;

        [System.ComponentModel.Description ("Fires just before a worker thread is terminated.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event WorkerThreadTerminationHandler WorkerThreadTermination;

        [System.ComponentModel.Description ("Fires when the OS needs to write data to an open file.")] 
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")] 
        public event WriteFileHandler WriteFile;

        /// <summary>
        /// Every Fire method has this shape: copy the handler into a local, and if nobody
        /// subscribed, return without touching any argument; otherwise copy the scalars and element
        /// 0 of each array into a new args object, raise through RaiseEvent, then copy the array
        /// fields back. One-element arrays therefore act as by-reference slots, and scalars are
        /// read-only inputs. Here fileName and handleInfo are inputs only, while fileContext,
        /// handleContext, canBeDeleted and resultCode round-trip.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireCanFileBeDeleted(string fileName, long handleInfo, IntPtr[] fileContext, IntPtr[] handleContext, bool[] canBeDeleted, int[] resultCode) {
            // Reading the event into a local once means a subscriber removing itself between the
            // null check and the call cannot cause a null invocation. The same delegate also
            // serves both the direct and the marshaled path.
            CanFileBeDeletedHandler handler = CanFileBeDeleted;
            if (handler != null) {
                CanFileBeDeletedEventArgs args = new CanFileBeDeletedEventArgs();
                // The native client's code page is fetched on every raise rather than cached, so a
                // change on the native side shows up in the next event.
                args.codePage = nativeClient.GetCodePage();
                args.fileName = fileName;
                args.handleInfo = handleInfo;
                // When a handler is subscribed, each array argument must be non-null and hold at
                // least one element. Otherwise this indexing throws before RaiseEvent, outside its
                // catch, and the exception reaches the caller. Only element 0 is ever read or
                // written.
                args.fileContext = fileContext[0];
                args.handleContext = handleContext[0];
                args.canBeDeleted = canBeDeleted[0];
                args.resultCode = resultCode[0];
                // The lambda is the direct call. Handler and args are passed as well so that
                // RaiseEvent can marshal them through SynchronizingControl. The final true asks
                // RaiseEvent to report a handler failure through the Error event.
                RaiseEvent(handler, args, () => handler(this, args), "CanFileBeDeleted", true);
                // Copy-back runs even when the handler threw, because RaiseEvent catches the
                // exception. For example, a handler that sets canBeDeleted to false and then
                // throws leaves canBeDeleted[0] false, while the error itself goes to the native
                // client through SetEventError.
                fileContext[0] = args.fileContext;
                handleContext[0] = args.handleContext;
                canBeDeleted[0] = args.canBeDeleted;
                resultCode[0] = args.resultCode;
            }
        }

        /// <summary>
        /// fileContext and handleContext arrive here as plain IntPtr values, so any change a
        /// handler makes to them is dropped; resultCode is the only value returned. With no
        /// subscriber, resultCode[0] keeps the caller's value.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireCleanupFile(string fileName, long handleInfo, IntPtr fileContext, IntPtr handleContext, int[] resultCode) {
            CleanupFileHandler handler = CleanupFile;
            if (handler != null) {
                CleanupFileEventArgs args = new CleanupFileEventArgs();
                args.codePage = nativeClient.GetCodePage();
                args.fileName = fileName;
                args.handleInfo = handleInfo;
                args.fileContext = fileContext;
                args.handleContext = handleContext;
                args.resultCode = resultCode[0];
                RaiseEvent(handler, args, () => handler(this, args), "CleanupFile", true);
                resultCode[0] = args.resultCode;
            }
        }

        /// <summary>
        /// The directory context round-trips, so a handler can replace or clear the value in
        /// directoryContext[0]. The enumeration context is passed by value and cannot be changed
        /// from here.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireCloseDirectoryEnumeration(string directoryName, IntPtr[] directoryContext, IntPtr enumerationContext, int[] resultCode) {
            CloseDirectoryEnumerationHandler handler = CloseDirectoryEnumeration;
            if (handler != null) {
                CloseDirectoryEnumerationEventArgs args = new CloseDirectoryEnumerationEventArgs();
                args.codePage = nativeClient.GetCodePage();
                args.directoryName = directoryName;
                args.directoryContext = directoryContext[0];
                args.enumerationContext = enumerationContext;
                args.resultCode = resultCode[0];
                RaiseEvent(handler, args, () => handler(this, args), "CloseDirectoryEnumeration", true);
                directoryContext[0] = args.directoryContext;
                resultCode[0] = args.resultCode;
            }
        }

        /// <summary>
        /// pendingDeletion is an input flag only. As in CleanupFile, both contexts go in by value,
        /// so resultCode is the single value a handler can hand back. Per-file state can be
        /// released using the context values the handler receives.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireCloseFile(string fileName, bool pendingDeletion, long handleInfo, IntPtr fileContext, IntPtr handleContext, int[] resultCode) {
            CloseFileHandler handler = CloseFile;
            if (handler != null) {
                CloseFileEventArgs args = new CloseFileEventArgs();
                args.codePage = nativeClient.GetCodePage();
                args.fileName = fileName;
                args.pendingDeletion = pendingDeletion;
                args.handleInfo = handleInfo;
                args.fileContext = fileContext;
                args.handleContext = handleContext;
                args.resultCode = resultCode[0];
                RaiseEvent(handler, args, () => handler(this, args), "CloseFile", true);
                resultCode[0] = args.resultCode;
            }
        }

        /// <summary>
        /// Unlike CloseFile, both the file and handle contexts round-trip here, while the
        /// enumeration context is input only. The three copy-back assignments do not depend on one
        /// another.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireCloseHardLinksEnumeration(string fileName, long handleInfo, IntPtr[] fileContext, IntPtr[] handleContext, IntPtr enumerationContext, int[] resultCode) {
            CloseHardLinksEnumerationHandler handler = CloseHardLinksEnumeration;
            if (handler != null) {
                CloseHardLinksEnumerationEventArgs args = new CloseHardLinksEnumerationEventArgs();
                args.codePage = nativeClient.GetCodePage();
                args.fileName = fileName;
                args.handleInfo = handleInfo;
                args.fileContext = fileContext[0];
                args.handleContext = handleContext[0];
                args.enumerationContext = enumerationContext;
                args.resultCode = resultCode[0];
                RaiseEvent(handler, args, () => handler(this, args), "CloseHardLinksEnumeration", true);
                fileContext[0] = args.fileContext;
                handleContext[0] = args.handleContext;
                resultCode[0] = args.resultCode;
            }
        }

        /// <summary>
        /// Same shape as CloseHardLinksEnumeration: fileName, handleInfo and enumerationContext are
        /// inputs only, and both contexts plus resultCode come back through element 0 of their
        /// arrays.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireCloseNamedStreamsEnumeration(string fileName, long handleInfo, IntPtr[] fileContext, IntPtr[] handleContext, IntPtr enumerationContext, int[] resultCode) {
            CloseNamedStreamsEnumerationHandler handler = CloseNamedStreamsEnumeration;
            if (handler != null) {
                CloseNamedStreamsEnumerationEventArgs args = new CloseNamedStreamsEnumerationEventArgs();
                args.codePage = nativeClient.GetCodePage();
                args.fileName = fileName;
                args.handleInfo = handleInfo;
                args.fileContext = fileContext[0];
                args.handleContext = handleContext[0];
                args.enumerationContext = enumerationContext;
                args.resultCode = resultCode[0];
                RaiseEvent(handler, args, () => handler(this, args), "CloseNamedStreamsEnumeration", true);
                fileContext[0] = args.fileContext;
                handleContext[0] = args.handleContext;
                resultCode[0] = args.resultCode;
            }
        }

        /// <summary>
        /// The smallest result-bearing variant. The enumeration context is input only and
        /// resultCode is the single round-trip slot. A caller that presets resultCode[0] gets that
        /// value back when no handler is attached or the handler leaves it alone.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireCloseQuotasEnumeration(IntPtr enumerationContext, int[] resultCode) {
            CloseQuotasEnumerationHandler handler = CloseQuotasEnumeration;
            if (handler != null) {
                CloseQuotasEnumerationEventArgs args = new CloseQuotasEnumerationEventArgs();
                args.codePage = nativeClient.GetCodePage();
                args.enumerationContext = enumerationContext;
                args.resultCode = resultCode[0];
                RaiseEvent(handler, args, () => handler(this, args), "CloseQuotasEnumeration", true);
                resultCode[0] = args.resultCode;
            }
        }

        /// <summary>
        /// The nine scalars describing the request are inputs only; fileContext, handleContext and
        /// resultCode round-trip. A handler can store new context values in the args object, and
        /// the caller then reads them back from element 0 after this call returns.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireCreateFile(string fileName, int desiredAccess, int attributes, int shareMode, int ntCreateDisposition, int ntDesiredAccess, long fileInfo, long handleInfo, IntPtr[] fileContext, IntPtr[] handleContext, int[] resultCode) {
            CreateFileHandler handler = CreateFile;
            if (handler != null) {
                CreateFileEventArgs args = new CreateFileEventArgs();
                args.codePage = nativeClient.GetCodePage();
                args.fileName = fileName;
                args.desiredAccess = desiredAccess;
                args.attributes = attributes;
                args.shareMode = shareMode;
                args.ntCreateDisposition = ntCreateDisposition;
                args.ntDesiredAccess = ntDesiredAccess;
                args.fileInfo = fileInfo;
                args.handleInfo = handleInfo;
                args.fileContext = fileContext[0];
                args.handleContext = handleContext[0];
                args.resultCode = resultCode[0];
                RaiseEvent(handler, args, () => handler(this, args), "CreateFile", true);
                fileContext[0] = args.fileContext;
                handleContext[0] = args.handleContext;
                resultCode[0] = args.resultCode;
            }
        }

        /// <summary>
        /// fileName and linkName are inputs only. The two contexts and resultCode round-trip
        /// through element 0, in the same way as CreateFile.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireCreateHardLink(string fileName, string linkName, long handleInfo, IntPtr[] fileContext, IntPtr[] handleContext, int[] resultCode) {
            CreateHardLinkHandler handler = CreateHardLink;
            if (handler != null) {
                CreateHardLinkEventArgs args = new CreateHardLinkEventArgs();
                args.codePage = nativeClient.GetCodePage();
                args.fileName = fileName;
                args.linkName = linkName;
                args.handleInfo = handleInfo;
                args.fileContext = fileContext[0];
                args.handleContext = handleContext[0];
                args.resultCode = resultCode[0];
                RaiseEvent(handler, args, () => handler(this, args), "CreateHardLink", true);
                fileContext[0] = args.fileContext;
                handleContext[0] = args.handleContext;
                resultCode[0] = args.resultCode;
            }
        }

        /// <summary>
        /// ProcessStartedArgs is the args type here. executablePath is input only; processHandle
        /// and processId round-trip through element 0, and the code page value is stored in
        /// args.title.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireDeleteFile(string executablePath, IntPtr[] processHandle, int[] processId) {
            DeleteFileHandler handler = DeleteFile;
            if (handler != null) {
                ProcessStartedArgs args = new ProcessStartedArgs();
                args.title = nativeClient.GetCodePage();
                args.executablePath = executablePath;
                args.processHandle = processHandle[0];
                args.processId = processId[0];
                RaiseEvent(handler, args, () => handler(this, args), "DeleteFile", true);
                processHandle[0] = args.processHandle;
                processId[0] = args.processId;
            }
        }

        /// <summary>
        /// WindowEventArgs is the args type here. windowTitle, windowHandle, threadId and
        /// timestampTicks are inputs only; parentHandle, ownerHandle and exitCode round-trip. The
        /// three copy-back lines run after RaiseEvent returns, whether the handler finished
        /// normally or threw.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireDeleteReparsePoint(string windowTitle, IntPtr windowHandle, int threadId, long timestampTicks, IntPtr[] parentHandle, IntPtr[] ownerHandle, int[] exitCode) {
            DeleteReparsePointHandler handler = DeleteReparsePoint;
            if (handler != null) {
                WindowEventArgs args = new WindowEventArgs();
                args.className = nativeClient.GetCodePage();
                args.windowTitle = windowTitle;
                args.windowHandle = windowHandle;
                args.threadId = threadId;
                args.timestampTicks = timestampTicks;
                args.parentHandle = parentHandle[0];
                args.ownerHandle = ownerHandle[0];
                args.exitCode = exitCode[0];
                RaiseEvent(handler, args, () => handler(this, args), "DeleteReparsePoint", true);
                parentHandle[0] = args.parentHandle;
                ownerHandle[0] = args.ownerHandle;
                exitCode[0] = args.exitCode;
            }
        }

        /// <summary>
        /// A single-slot variant: priority[0] goes into PriorityChangedArgs, and whatever the
        /// handler leaves there is written back. No other value returns.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireEjected(int[] priority) {
            EjectedHandler handler = Ejected;
            if (handler != null) {
                PriorityChangedArgs args = new PriorityChangedArgs();
                args.note = nativeClient.GetCodePage();
                args.priority = priority[0];
                RaiseEvent(handler, args, () => handler(this, args), "Ejected", true);
                priority[0] = args.priority;
            }
        }

        /// <summary>
        /// The widest variant, with 21 parameters. fileName, fullPath, isReadOnly, isHidden and
        /// generation are inputs only, and the other 16 are one-element arrays that round-trip. For
        /// example, a handler that only sets size to 4096 leaves size[0] at 4096, and every other
        /// slot receives its own original value back unchanged.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireEnumerateDirectory(string fileName, string fullPath, bool isReadOnly, bool isHidden, bool[] isArchived, string[] owner, string[] group, DateTime[] createdUtc, DateTime[] modifiedUtc, DateTime[] accessedUtc, DateTime[] changedUtc, long[] size, long[] allocatedSize, long[] diskUsage, long[] inodeNumber, long[] linkCount, long generation, IntPtr[] deviceHandle, IntPtr[] parentVolumeHandle, IntPtr[] volumeHandle, int[] attributes) {
            EnumerateDirectoryHandler handler = EnumerateDirectory;
            if (handler != null) {
                FileMetadataArgs args = new FileMetadataArgs();
                args.label = nativeClient.GetCodePage();
                args.fileName = fileName;
                args.fullPath = fullPath;
                args.isReadOnly = isReadOnly;
                args.isHidden = isHidden;
                args.isArchived = isArchived[0];
                // owner and group are string slots copied by reference with no null checks, so a
                // null element stays null unless the handler assigns a string.
                args.owner = owner[0];
                args.group = group[0];
                args.createdUtc = createdUtc[0];
                args.modifiedUtc = modifiedUtc[0];
                args.accessedUtc = accessedUtc[0];
                args.changedUtc = changedUtc[0];
                args.size = size[0];
                args.allocatedSize = allocatedSize[0];
                args.diskUsage = diskUsage[0];
                args.inodeNumber = inodeNumber[0];
                args.linkCount = linkCount[0];
                args.generation = generation;
                args.deviceHandle = deviceHandle[0];
                args.parentVolumeHandle = parentVolumeHandle[0];
                args.volumeHandle = volumeHandle[0];
                args.attributes = attributes[0];
                RaiseEvent(handler, args, () => handler(this, args), "EnumerateDirectory", true);
                // Copy-back mirrors the copy-in order, minus the five input-only values. A new
                // FileMetadataArgs field needs a copy-in line above and, if the handler's value
                // should return to the caller, a matching copy-back line here.
                isArchived[0] = args.isArchived;
                owner[0] = args.owner;
                group[0] = args.group;
                createdUtc[0] = args.createdUtc;
                modifiedUtc[0] = args.modifiedUtc;
                accessedUtc[0] = args.accessedUtc;
                changedUtc[0] = args.changedUtc;
                size[0] = args.size;
                allocatedSize[0] = args.allocatedSize;
                diskUsage[0] = args.diskUsage;
                inodeNumber[0] = args.inodeNumber;
                linkCount[0] = args.linkCount;
                deviceHandle[0] = args.deviceHandle;
                parentVolumeHandle[0] = args.parentVolumeHandle;
                volumeHandle[0] = args.volumeHandle;
                attributes[0] = args.attributes;
            }
        }

        /// <summary>
        /// ConnectionEventArgs is the args type here. remoteAddress and bytesReceived are inputs
        /// only, and the seven array values round-trip. bytesSent is an array while bytesReceived
        /// is a scalar, so only bytesSent can be changed by the handler.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireEnumerateHardLinks(string remoteAddress, bool[] isConnected, string[] protocol, long[] bytesSent, long bytesReceived, IntPtr[] localHandle, IntPtr[] socketHandle, IntPtr[] sessionHandle, int[] retryCount) {
            EnumerateHardLinksHandler handler = EnumerateHardLinks;
            if (handler != null) {
                ConnectionEventArgs args = new ConnectionEventArgs();
                args.localHost = nativeClient.GetCodePage();
                args.remoteAddress = remoteAddress;
                args.isConnected = isConnected[0];
                args.protocol = protocol[0];
                args.bytesSent = bytesSent[0];
                args.bytesReceived = bytesReceived;
                args.localHandle = localHandle[0];
                args.socketHandle = socketHandle[0];
                args.sessionHandle = sessionHandle[0];
                args.retryCount = retryCount[0];
                RaiseEvent(handler, args, () => handler(this, args), "EnumerateHardLinks", true);
                isConnected[0] = args.isConnected;
                protocol[0] = args.protocol;
                bytesSent[0] = args.bytesSent;
                localHandle[0] = args.localHandle;
                socketHandle[0] = args.socketHandle;
                sessionHandle[0] = args.sessionHandle;
                retryCount[0] = args.retryCount;
            }
        }

        /// <summary>
        /// RequestEventArgs is the args type here. requestUrl and durationTicks are inputs only;
        /// isCached, responseText, requestBytes, responseBytes, the three handles and statusCode
        /// round-trip through element 0.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireEnumerateNamedStreams(string requestUrl, bool[] isCached, string[] responseText, long[] requestBytes, long[] responseBytes, long durationTicks, IntPtr[] requestHandle, IntPtr[] responseHandle, IntPtr[] cacheHandle, int[] statusCode) {
            EnumerateNamedStreamsHandler handler = EnumerateNamedStreams;
            if (handler != null) {
                RequestEventArgs args = new RequestEventArgs();
                args.requestId = nativeClient.GetCodePage();
                args.requestUrl = requestUrl;
                args.isCached = isCached[0];
                args.responseText = responseText[0];
                args.requestBytes = requestBytes[0];
                args.responseBytes = responseBytes[0];
                args.durationTicks = durationTicks;
                args.requestHandle = requestHandle[0];
                args.responseHandle = responseHandle[0];
                args.cacheHandle = cacheHandle[0];
                args.statusCode = statusCode[0];
                RaiseEvent(handler, args, () => handler(this, args), "EnumerateNamedStreams", true);
                isCached[0] = args.isCached;
                responseText[0] = args.responseText;
                requestBytes[0] = args.requestBytes;
                responseBytes[0] = args.responseBytes;
                requestHandle[0] = args.requestHandle;
                responseHandle[0] = args.responseHandle;
                cacheHandle[0] = args.cacheHandle;
                statusCode[0] = args.statusCode;
            }
        }

        /// <summary>
        /// There are no array arguments, so nothing is copied back. Passing false to RaiseEvent
        /// means a throwing Error handler is not invoked again through ReportError. Its failure
        /// still reaches the native client through SetEventError.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireError(int level, string message) {
            ErrorHandler handler = Error;
            if (handler != null) {
                LogEntryArgs args = new LogEntryArgs();
                args.source = nativeClient.GetCodePage();
                args.level = level;
                args.message = message;
                RaiseEvent(handler, args, () => handler(this, args), "Error", false);
            }
        }

        /// <summary>
        /// ErrorEventArgs is the args type here. errorMessage and errorHandle are inputs only;
        /// errorCode round-trips, so a handler can replace the code the caller supplied.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireFlushFile(string errorMessage, IntPtr errorHandle, int[] errorCode) {
            FlushFileHandler handler = FlushFile;
            if (handler != null) {
                ErrorEventArgs args = new ErrorEventArgs();
                args.stackTrace = nativeClient.GetCodePage();
                args.errorMessage = errorMessage;
                args.errorHandle = errorHandle;
                args.errorCode = errorCode[0];
                RaiseEvent(handler, args, () => handler(this, args), "FlushFile", true);
                errorCode[0] = args.errorCode;
            }
        }

        /// <summary>
        /// SessionStatusArgs is the args type here. Six scalars are inputs only; revision,
        /// stateHandle and version come back from element 0 of their arrays.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireFsctl(string sessionName, int userId, IntPtr tokenHandle, int windowCount, IntPtr contextHandle, int flags, int[] revision, IntPtr[] stateHandle, int[] version) {
            FsctlHandler handler = Fsctl;
            if (handler != null) {
                SessionStatusArgs args = new SessionStatusArgs();
                args.machineName = nativeClient.GetCodePage();
                args.sessionName = sessionName;
                args.userId = userId;
                args.tokenHandle = tokenHandle;
                args.windowCount = windowCount;
                args.contextHandle = contextHandle;
                args.flags = flags;
                args.revision = revision[0];
                args.stateHandle = stateHandle[0];
                args.version = version[0];
                RaiseEvent(handler, args, () => handler(this, args), "Fsctl", true);
                revision[0] = args.revision;
                stateHandle[0] = args.stateHandle;
                version[0] = args.version;
            }
        }

        /// <summary>
        /// All four values round-trip and none is input only. The handler sees exactly what the
        /// caller placed in element 0 and may replace any of the four.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireGetDefaultQuotaInfo(long[] startTicks, long[] endTicks, long[] elapsedTicks, int[] sampleCount) {
            GetDefaultQuotaInfoHandler handler = GetDefaultQuotaInfo;
            if (handler != null) {
                TimingEventArgs args = new TimingEventArgs();
                args.label = nativeClient.GetCodePage();
                args.startTicks = startTicks[0];
                args.endTicks = endTicks[0];
                args.elapsedTicks = elapsedTicks[0];
                args.sampleCount = sampleCount[0];
                RaiseEvent(handler, args, () => handler(this, args), "GetDefaultQuotaInfo", true);
                startTicks[0] = args.startTicks;
                endTicks[0] = args.endTicks;
                elapsedTicks[0] = args.elapsedTicks;
                sampleCount[0] = args.sampleCount;
            }
        }

        /// <summary>
        /// ArchiveEntryArgs is the args type here. entryName is the only input-only value. All 13
        /// array slots round-trip, including the string slots comment and linkTarget, which are
        /// copied by reference.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireGetFileInfo(string entryName, bool[] isDirectory, DateTime[] createdUtc, DateTime[] modifiedUtc, DateTime[] accessedUtc, DateTime[] archivedUtc, long[] compressedSize, long[] uncompressedSize, long[] checksum, long[] offset, int[] method, string[] comment, string[] linkTarget, int[] depth) {
            GetFileInfoHandler handler = GetFileInfo;
            if (handler != null) {
                ArchiveEntryArgs args = new ArchiveEntryArgs();
                args.archiveName = nativeClient.GetCodePage();
                args.entryName = entryName;
                args.isDirectory = isDirectory[0];
                args.createdUtc = createdUtc[0];
                args.modifiedUtc = modifiedUtc[0];
                args.accessedUtc = accessedUtc[0];
                args.archivedUtc = archivedUtc[0];
                args.compressedSize = compressedSize[0];
                args.uncompressedSize = uncompressedSize[0];
                args.checksum = checksum[0];
                args.offset = offset[0];
                args.method = method[0];
                args.comment = comment[0];
                args.linkTarget = linkTarget[0];
                args.depth = depth[0];
                RaiseEvent(handler, args, () => handler(this, args), "GetFileInfo", true);
                isDirectory[0] = args.isDirectory;
                createdUtc[0] = args.createdUtc;
                modifiedUtc[0] = args.modifiedUtc;
                accessedUtc[0] = args.accessedUtc;
                archivedUtc[0] = args.archivedUtc;
                compressedSize[0] = args.compressedSize;
                uncompressedSize[0] = args.uncompressedSize;
                checksum[0] = args.checksum;
                offset[0] = args.offset;
                method[0] = args.method;
                comment[0] = args.comment;
                linkTarget[0] = args.linkTarget;
                depth[0] = args.depth;
            }
        }

        /// <summary>
        /// chunkOffset is input only; chunkName and chunkIndex round-trip. A handler answers by
        /// setting them, and the caller reads element 0 of each afterwards.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireGetFileNameByFileId(long chunkOffset, string[] chunkName, int[] chunkIndex) {
            GetFileNameByFileIdHandler handler = GetFileNameByFileId;
            if (handler != null) {
                ChunkEventArgs args = new ChunkEventArgs();
                args.sourceName = nativeClient.GetCodePage();
                args.chunkOffset = chunkOffset;
                args.chunkName = chunkName[0];
                args.chunkIndex = chunkIndex[0];
                RaiseEvent(handler, args, () => handler(this, args), "GetFileNameByFileId", true);
                chunkName[0] = args.chunkName;
                chunkIndex[0] = args.chunkIndex;
            }
        }

        /// <summary>
        /// Five scalars are inputs only; errorCount, reportHandle, resultHandle and severity
        /// round-trip. As with the other Fire methods, with no subscriber this returns before any
        /// array is read.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireGetFileSecurity(string scanTarget, int foundCount, IntPtr scanHandle, int skippedCount, int[] errorCount, long scannedBytes, IntPtr[] reportHandle, IntPtr[] resultHandle, int[] severity) {
            GetFileSecurityHandler handler = GetFileSecurity;
            if (handler != null) {
                ScanResultArgs args = new ScanResultArgs();
                args.scanId = nativeClient.GetCodePage();
                args.scanTarget = scanTarget;
                args.foundCount = foundCount;
                args.scanHandle = scanHandle;
                args.skippedCount = skippedCount;
                args.errorCount = errorCount[0];
                args.scannedBytes = scannedBytes;
                args.reportHandle = reportHandle[0];
                args.resultHandle = resultHandle[0];
                args.severity = severity[0];
                RaiseEvent(handler, args, () => handler(this, args), "GetFileSecurity", true);
                errorCount[0] = args.errorCount;
                reportHandle[0] = args.reportHandle;
                resultHandle[0] = args.resultHandle;
                severity[0] = args.severity;
            }
        }

        /// <summary>
        /// sourceAddress, sourceHandle and packetLength are inputs only; port, bufferHandle,
        /// payloadHandle and ttl round-trip through element 0.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireGetReparsePoint(string sourceAddress, IntPtr sourceHandle, int[] port, long packetLength, IntPtr[] bufferHandle, IntPtr[] payloadHandle, int[] ttl) {
            GetReparsePointHandler handler = GetReparsePoint;
            if (handler != null) {
                NetworkPacketArgs args = new NetworkPacketArgs();
                args.interfaceName = nativeClient.GetCodePage();
                args.sourceAddress = sourceAddress;
                args.sourceHandle = sourceHandle;
                args.port = port[0];
                args.packetLength = packetLength;
                args.bufferHandle = bufferHandle[0];
                args.payloadHandle = payloadHandle[0];
                args.ttl = ttl[0];
                RaiseEvent(handler, args, () => handler(this, args), "GetReparsePoint", true);
                port[0] = args.port;
                bufferHandle[0] = args.bufferHandle;
                payloadHandle[0] = args.payloadHandle;
                ttl[0] = args.ttl;
            }
        }

        /// <summary>
        /// Both values round-trip through ProgressEventArgs, and neither is input only.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireGetVolumeId(int[] currentStep, int[] totalSteps) {
            GetVolumeIdHandler handler = GetVolumeId;
            if (handler != null) {
                ProgressEventArgs args = new ProgressEventArgs();
                args.stageName = nativeClient.GetCodePage();
                args.currentStep = currentStep[0];
                args.totalSteps = totalSteps[0];
                RaiseEvent(handler, args, () => handler(this, args), "GetVolumeId", true);
                currentStep[0] = args.currentStep;
                totalSteps[0] = args.totalSteps;
            }
        }

        /// <summary>
        /// text and code both round-trip. A handler answers by setting text; if it sets text to
        /// null, null is written back into text[0].
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireGetVolumeLabel(string[] text, int[] code) {
            GetVolumeLabelHandler handler = GetVolumeLabel;
            if (handler != null) {
                MessageEventArgs args = new MessageEventArgs();
                args.sender = nativeClient.GetCodePage();
                args.text = text[0];
                args.code = code[0];
                RaiseEvent(handler, args, () => handler(this, args), "GetVolumeLabel", true);
                text[0] = args.text;
                code[0] = args.code;
            }
        }

        /// <summary>
        /// readHandle, readCount, writeHandle and writeCount are inputs only. capacity is the one
        /// value a handler can return.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireGetVolumeObjectId(IntPtr readHandle, int readCount, IntPtr writeHandle, int writeCount, int[] capacity) {
            GetVolumeObjectIdHandler handler = GetVolumeObjectId;
            if (handler != null) {
                BufferEventArgs args = new BufferEventArgs();
                args.bufferName = nativeClient.GetCodePage();
                args.readHandle = readHandle;
                args.readCount = readCount;
                args.writeHandle = writeHandle;
                args.writeCount = writeCount;
                args.capacity = capacity[0];
                RaiseEvent(handler, args, () => handler(this, args), "GetVolumeObjectId", true);
                capacity[0] = args.capacity;
            }
        }

        /// <summary>
        /// All three counter values round-trip. The handler may replace any of them, and the caller
        /// reads element 0 of each after the call.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireGetVolumeSize(long[] counterValue, long[] counterMax, int[] counterStep) {
            GetVolumeSizeHandler handler = GetVolumeSize;
            if (handler != null) {
                CounterEventArgs args = new CounterEventArgs();
                args.counterName = nativeClient.GetCodePage();
                args.counterValue = counterValue[0];
                args.counterMax = counterMax[0];
                args.counterStep = counterStep[0];
                RaiseEvent(handler, args, () => handler(this, args), "GetVolumeSize", true);
                counterValue[0] = args.counterValue;
                counterMax[0] = args.counterMax;
                counterStep[0] = args.counterStep;
            }
        }

        /// <summary>
        /// Six scalars are inputs only. weight and rank are the returned values, written back in
        /// that order after RaiseEvent.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireIoctl(string diagnosticText, int diagnosticLevel, IntPtr diagnosticHandle, int category, IntPtr categoryHandle, int code, int[] weight, int[] rank) {
            IoctlHandler handler = Ioctl;
            if (handler != null) {
                DiagnosticEventArgs args = new DiagnosticEventArgs();
                args.source = nativeClient.GetCodePage();
                args.diagnosticText = diagnosticText;
                args.diagnosticLevel = diagnosticLevel;
                args.diagnosticHandle = diagnosticHandle;
                args.category = category;
                args.categoryHandle = categoryHandle;
                args.code = code;
                args.weight = weight[0];
                args.rank = rank[0];
                RaiseEvent(handler, args, () => handler(this, args), "Ioctl", true);
                weight[0] = args.weight;
                rank[0] = args.rank;
            }
        }

        /// <summary>
        /// AuthEventArgs is the args type here. userName is input only; isAuthenticated,
        /// tokenHandle and attemptCount round-trip.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireIsDirectoryEmpty(string userName, bool[] isAuthenticated, IntPtr[] tokenHandle, int[] attemptCount) {
            IsDirectoryEmptyHandler handler = IsDirectoryEmpty;
            if (handler != null) {
                AuthEventArgs args = new AuthEventArgs();
                args.realm = nativeClient.GetCodePage();
                args.userName = userName;
                args.isAuthenticated = isAuthenticated[0];
                args.tokenHandle = tokenHandle[0];
                args.attemptCount = attemptCount[0];
                RaiseEvent(handler, args, () => handler(this, args), "IsDirectoryEmpty", true);
                isAuthenticated[0] = args.isAuthenticated;
                tokenHandle[0] = args.tokenHandle;
                attemptCount[0] = args.attemptCount;
            }
        }

        /// <summary>
        /// FileTransferArgs is the args type here. Six scalars, including both booleans, are inputs
        /// only; transferHandle, checksumHandle and attempt round-trip.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireLockFile(string remoteFileName, long bytesTotal, long bytesDone, bool isResumable, bool isComplete, long speed, IntPtr[] transferHandle, IntPtr[] checksumHandle, int[] attempt) {
            LockFileHandler handler = LockFile;
            if (handler != null) {
                FileTransferArgs args = new FileTransferArgs();
                args.localFileName = nativeClient.GetCodePage();
                args.remoteFileName = remoteFileName;
                args.bytesTotal = bytesTotal;
                args.bytesDone = bytesDone;
                args.isResumable = isResumable;
                args.isComplete = isComplete;
                args.speed = speed;
                args.transferHandle = transferHandle[0];
                args.checksumHandle = checksumHandle[0];
                args.attempt = attempt[0];
                RaiseEvent(handler, args, () => handler(this, args), "LockFile", true);
                transferHandle[0] = args.transferHandle;
                checksumHandle[0] = args.checksumHandle;
                attempt[0] = args.attempt;
            }
        }

        /// <summary>
        /// A single-slot variant: delay round-trips through ThrottleEventArgs and is the only value
        /// a handler can return.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireMount(int[] delay) {
            MountHandler handler = Mount;
            if (handler != null) {
                ThrottleEventArgs args = new ThrottleEventArgs();
                args.reason = nativeClient.GetCodePage();
                args.delay = delay[0];
                RaiseEvent(handler, args, () => handler(this, args), "Mount", true);
                delay[0] = args.delay;
            }
        }

        /// <summary>
        /// The fourteen parameters split evenly. remoteHost, port, localBytes, remoteBytes,
        /// syncHandle, elapsed and checkpoint are inputs only. lag, retries, stage, errors, the two
        /// handles and mode round-trip.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireOffloadReadFile(string remoteHost, int port, long localBytes, long remoteBytes, long[] lag, int[] retries, IntPtr syncHandle, long elapsed, int[] stage, int[] errors, long checkpoint, IntPtr[] localHandle, IntPtr[] remoteHandle, int[] mode) {
            OffloadReadFileHandler handler = OffloadReadFile;
            if (handler != null) {
                SyncEventArgs args = new SyncEventArgs();
                args.source = nativeClient.GetCodePage();
                args.remoteHost = remoteHost;
                args.port = port;
                args.localBytes = localBytes;
                args.remoteBytes = remoteBytes;
                args.lag = lag[0];
                args.retries = retries[0];
                args.syncHandle = syncHandle;
                args.elapsed = elapsed;
                args.stage = stage[0];
                args.errors = errors[0];
                args.checkpoint = checkpoint;
                args.localHandle = localHandle[0];
                args.remoteHandle = remoteHandle[0];
                args.mode = mode[0];
                RaiseEvent(handler, args, () => handler(this, args), "OffloadReadFile", true);
                lag[0] = args.lag;
                retries[0] = args.retries;
                stage[0] = args.stage;
                errors[0] = args.errors;
                localHandle[0] = args.localHandle;
                remoteHandle[0] = args.remoteHandle;
                mode[0] = args.mode;
            }
        }

        /// <summary>
        /// Eight scalars are inputs only; bytesRead, state, readerHandle, writerHandle and retries
        /// round-trip. The scalar checksum is copied in but cannot be changed by the handler.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireOffloadWriteFile(string streamName, long streamPosition, long streamLength, long bufferOffset, long[] bytesRead, int streamFlags, IntPtr streamHandle, long seekOffset, int[] state, long checksum, IntPtr[] readerHandle, IntPtr[] writerHandle, int[] retries) {
            OffloadWriteFileHandler handler = OffloadWriteFile;
            if (handler != null) {
                StreamEventArgs args = new StreamEventArgs();
                args.streamId = nativeClient.GetCodePage();
                args.streamName = streamName;
                args.streamPosition = streamPosition;
                args.streamLength = streamLength;
                args.bufferOffset = bufferOffset;
                args.bytesRead = bytesRead[0];
                args.streamFlags = streamFlags;
                args.streamHandle = streamHandle;
                args.seekOffset = seekOffset;
                args.state = state[0];
                args.checksum = checksum;
                args.readerHandle = readerHandle[0];
                args.writerHandle = writerHandle[0];
                args.retries = retries[0];
                RaiseEvent(handler, args, () => handler(this, args), "OffloadWriteFile", true);
                bytesRead[0] = args.bytesRead;
                state[0] = args.state;
                readerHandle[0] = args.readerHandle;
                writerHandle[0] = args.writerHandle;
                retries[0] = args.retries;
            }
        }

        /// <summary>
        /// ScheduleEventArgs is the args type here. jobName and the seven numeric date and tick
        /// values are inputs only; jobHandle, triggerHandle and runCount round-trip. The date parts
        /// are copied as separate ints, with no range check in this method.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireOpenFile(string jobName, int hour, int minute, int dayOfMonth, int month, int year, long nextRunTicks, long lastRunTicks, IntPtr[] jobHandle, IntPtr[] triggerHandle, int[] runCount) {
            OpenFileHandler handler = OpenFile;
            if (handler != null) {
                ScheduleEventArgs args = new ScheduleEventArgs();
                args.jobId = nativeClient.GetCodePage();
                args.jobName = jobName;
                args.hour = hour;
                args.minute = minute;
                args.dayOfMonth = dayOfMonth;
                args.month = month;
                args.year = year;
                args.nextRunTicks = nextRunTicks;
                args.lastRunTicks = lastRunTicks;
                args.jobHandle = jobHandle[0];
                args.triggerHandle = triggerHandle[0];
                args.runCount = runCount[0];
                RaiseEvent(handler, args, () => handler(this, args), "OpenFile", true);
                jobHandle[0] = args.jobHandle;
                triggerHandle[0] = args.triggerHandle;
                runCount[0] = args.runCount;
            }
        }

        /// <summary>
        /// replicaHandle, replicaIndex, shardCount, logHandle and epoch are inputs only. isPrimary,
        /// the three byte counters, snapshotHandle and term round-trip.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireQueryQuotas(IntPtr replicaHandle, int replicaIndex, int shardCount, bool[] isPrimary, long[] lagBytes, long[] appliedBytes, long[] pendingBytes, IntPtr logHandle, int epoch, IntPtr[] snapshotHandle, int[] term) {
            QueryQuotasHandler handler = QueryQuotas;
            if (handler != null) {
                ReplicationEventArgs args = new ReplicationEventArgs();
                args.nodeName = nativeClient.GetCodePage();
                args.replicaHandle = replicaHandle;
                args.replicaIndex = replicaIndex;
                args.shardCount = shardCount;
                args.isPrimary = isPrimary[0];
                args.lagBytes = lagBytes[0];
                args.appliedBytes = appliedBytes[0];
                args.pendingBytes = pendingBytes[0];
                args.logHandle = logHandle;
                args.epoch = epoch;
                args.snapshotHandle = snapshotHandle[0];
                args.term = term[0];
                RaiseEvent(handler, args, () => handler(this, args), "QueryQuotas", true);
                isPrimary[0] = args.isPrimary;
                lagBytes[0] = args.lagBytes;
                appliedBytes[0] = args.appliedBytes;
                pendingBytes[0] = args.pendingBytes;
                snapshotHandle[0] = args.snapshotHandle;
                term[0] = args.term;
            }
        }

        /// <summary>
        /// QueryEventArgs is the args type here. queryText, rowCount, resultHandle, elapsedMs and
        /// returnedRows are inputs only; scannedRows, cursorHandle, statementHandle and timeout
        /// round-trip.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireReadFile(string queryText, long rowCount, IntPtr resultHandle, long elapsedMs, long[] scannedRows, long returnedRows, IntPtr[] cursorHandle, IntPtr[] statementHandle, int[] timeout) {
            ReadFileHandler handler = ReadFile;
            if (handler != null) {
                QueryEventArgs args = new QueryEventArgs();
                args.queryId = nativeClient.GetCodePage();
                args.queryText = queryText;
                args.rowCount = rowCount;
                args.resultHandle = resultHandle;
                args.elapsedMs = elapsedMs;
                args.scannedRows = scannedRows[0];
                args.returnedRows = returnedRows;
                args.cursorHandle = cursorHandle[0];
                args.statementHandle = statementHandle[0];
                args.timeout = timeout[0];
                RaiseEvent(handler, args, () => handler(this, args), "ReadFile", true);
                scannedRows[0] = args.scannedRows;
                cursorHandle[0] = args.cursorHandle;
                statementHandle[0] = args.statementHandle;
                timeout[0] = args.timeout;
            }
        }

        /// <summary>
        /// alertTitle and alertBody are inputs only; alertHandle and alertLevel round-trip through
        /// AlertEventArgs.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireRenameOrMoveFile(string alertTitle, string alertBody, IntPtr[] alertHandle, int[] alertLevel) {
            RenameOrMoveFileHandler handler = RenameOrMoveFile;
            if (handler != null) {
                AlertEventArgs args = new AlertEventArgs();
                args.alertId = nativeClient.GetCodePage();
                args.alertTitle = alertTitle;
                args.alertBody = alertBody;
                args.alertHandle = alertHandle[0];
                args.alertLevel = alertLevel[0];
                RaiseEvent(handler, args, () => handler(this, args), "RenameOrMoveFile", true);
                alertHandle[0] = args.alertHandle;
                alertLevel[0] = args.alertLevel;
            }
        }

        /// <summary>
        /// userDisplayName and the two tick values are inputs only; userHandle, profileHandle and
        /// loginCount round-trip.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSetAllocationSize(string userDisplayName, long createdTicks, long lastLoginTicks, IntPtr[] userHandle, IntPtr[] profileHandle, int[] loginCount) {
            SetAllocationSizeHandler handler = SetAllocationSize;
            if (handler != null) {
                UserEventArgs args = new UserEventArgs();
                args.userId = nativeClient.GetCodePage();
                args.userDisplayName = userDisplayName;
                args.createdTicks = createdTicks;
                args.lastLoginTicks = lastLoginTicks;
                args.userHandle = userHandle[0];
                args.profileHandle = profileHandle[0];
                args.loginCount = loginCount[0];
                RaiseEvent(handler, args, () => handler(this, args), "SetAllocationSize", true);
                userHandle[0] = args.userHandle;
                profileHandle[0] = args.profileHandle;
                loginCount[0] = args.loginCount;
            }
        }

        /// <summary>
        /// bytesUsed, bytesFree and bytesTotal are inputs only, and usagePercent is the sole
        /// returned value. The three byte counts pass through unchanged, with no check here that
        /// they agree with one another.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSetDefaultQuotaInfo(long bytesUsed, long bytesFree, long bytesTotal, int[] usagePercent) {
            SetDefaultQuotaInfoHandler handler = SetDefaultQuotaInfo;
            if (handler != null) {
                UsageEventArgs args = new UsageEventArgs();
                args.volumeLabel = nativeClient.GetCodePage();
                args.bytesUsed = bytesUsed;
                args.bytesFree = bytesFree;
                args.bytesTotal = bytesTotal;
                args.usagePercent = usagePercent[0];
                RaiseEvent(handler, args, () => handler(this, args), "SetDefaultQuotaInfo", true);
                usagePercent[0] = args.usagePercent;
            }
        }

        /// <summary>
        /// backupName, the four DateTime values, fileCount and totalBytes are inputs only;
        /// backupHandle, catalogHandle and status round-trip.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSetFileAttributes(string backupName, DateTime startedUtc, DateTime finishedUtc, DateTime verifiedUtc, DateTime expiresUtc, int fileCount, long totalBytes, IntPtr[] backupHandle, IntPtr[] catalogHandle, int[] status) {
            SetFileAttributesHandler handler = SetFileAttributes;
            if (handler != null) {
                BackupEventArgs args = new BackupEventArgs();
                args.backupId = nativeClient.GetCodePage();
                args.backupName = backupName;
                args.startedUtc = startedUtc;
                args.finishedUtc = finishedUtc;
                args.verifiedUtc = verifiedUtc;
                args.expiresUtc = expiresUtc;
                args.fileCount = fileCount;
                args.totalBytes = totalBytes;
                args.backupHandle = backupHandle[0];
                args.catalogHandle = catalogHandle[0];
                args.status = status[0];
                RaiseEvent(handler, args, () => handler(this, args), "SetFileAttributes", true);
                backupHandle[0] = args.backupHandle;
                catalogHandle[0] = args.catalogHandle;
                status[0] = args.status;
            }
        }

        /// <summary>
        /// printerName, copyCount, printerHandle, pageCount and jobBytes are inputs only;
        /// spoolHandle, deviceHandle and orientation round-trip.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSetFileSecurity(string printerName, int copyCount, IntPtr printerHandle, int pageCount, long jobBytes, IntPtr[] spoolHandle, IntPtr[] deviceHandle, int[] orientation) {
            SetFileSecurityHandler handler = SetFileSecurity;
            if (handler != null) {
                PrintEventArgs args = new PrintEventArgs();
                args.jobName = nativeClient.GetCodePage();
                args.printerName = printerName;
                args.copyCount = copyCount;
                args.printerHandle = printerHandle;
                args.pageCount = pageCount;
                args.jobBytes = jobBytes;
                args.spoolHandle = spoolHandle[0];
                args.deviceHandle = deviceHandle[0];
                args.orientation = orientation[0];
                RaiseEvent(handler, args, () => handler(this, args), "SetFileSecurity", true);
                spoolHandle[0] = args.spoolHandle;
                deviceHandle[0] = args.deviceHandle;
                orientation[0] = args.orientation;
            }
        }

        /// <summary>
        /// fileName and the two tick values are inputs only; clipHandle, dataHandle and format
        /// round-trip.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSetFileSize(string fileName, long copiedTicks, long pastedTicks, IntPtr[] clipHandle, IntPtr[] dataHandle, int[] format) {
            SetFileSizeHandler handler = SetFileSize;
            if (handler != null) {
                ClipboardEventArgs args = new ClipboardEventArgs();
                args.sourceApp = nativeClient.GetCodePage();
                args.fileName = fileName;
                args.copiedTicks = copiedTicks;
                args.pastedTicks = pastedTicks;
                args.clipHandle = clipHandle[0];
                args.dataHandle = dataHandle[0];
                args.format = format[0];
                RaiseEvent(handler, args, () => handler(this, args), "SetFileSize", true);
                clipHandle[0] = args.clipHandle;
                dataHandle[0] = args.dataHandle;
                format[0] = args.format;
            }
        }

        /// <summary>
        /// handle, index, isActive and the three offset or length values are inputs only.
        /// isHandled, parentHandle and priority round-trip, so isHandled is a value the handler can
        /// set for the caller.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSetQuotas(IntPtr handle, int index, bool isActive, bool[] isHandled, long startOffset, long endOffset, long totalLength, IntPtr[] parentHandle, int[] priority) {
            SetQuotasHandler handler = SetQuotas;
            if (handler != null) {
                HandleEventArgs args = new HandleEventArgs();
                args.label = nativeClient.GetCodePage();
                args.handle = handle;
                args.index = index;
                args.isActive = isActive;
                args.isHandled = isHandled[0];
                args.startOffset = startOffset;
                args.endOffset = endOffset;
                args.totalLength = totalLength;
                args.parentHandle = parentHandle[0];
                args.priority = priority[0];
                RaiseEvent(handler, args, () => handler(this, args), "SetQuotas", true);
                isHandled[0] = args.isHandled;
                parentHandle[0] = args.parentHandle;
                priority[0] = args.priority;
            }
        }

        /// <summary>
        /// path, size, owner, kind and timestamp are inputs only; parent, target and flags
        /// round-trip through FileChangeEventArgs.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSetReparsePoint(string path, long size, IntPtr owner, int kind, long timestamp, IntPtr[] parent, IntPtr[] target, int[] flags) {
            SetReparsePointHandler handler = SetReparsePoint;
            if (handler != null) {
                FileChangeEventArgs args = new FileChangeEventArgs();
                args.summary = nativeClient.GetCodePage();
                args.path = path;
                args.size = size;
                args.owner = owner;
                args.kind = kind;
                args.timestamp = timestamp;
                args.parent = parent[0];
                args.target = target[0];
                args.flags = flags[0];
                RaiseEvent(handler, args, () => handler(this, args), "SetReparsePoint", true);
                parent[0] = args.parent;
                target[0] = args.target;
                flags[0] = args.flags;
            }
        }

        /// <summary>
        /// destination, bytesSent and bytesTotal are inputs only; sourceHandle, targetHandle and
        /// retryCount round-trip.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSetValidDataLength(string destination, long bytesSent, long bytesTotal, IntPtr[] sourceHandle, IntPtr[] targetHandle, int[] retryCount) {
            SetValidDataLengthHandler handler = SetValidDataLength;
            if (handler != null) {
                TransferEventArgs args = new TransferEventArgs();
                args.source = nativeClient.GetCodePage();
                args.destination = destination;
                args.bytesSent = bytesSent;
                args.bytesTotal = bytesTotal;
                args.sourceHandle = sourceHandle[0];
                args.targetHandle = targetHandle[0];
                args.retryCount = retryCount[0];
                RaiseEvent(handler, args, () => handler(this, args), "SetValidDataLength", true);
                sourceHandle[0] = args.sourceHandle;
                targetHandle[0] = args.targetHandle;
                retryCount[0] = args.retryCount;
            }
        }

        /// <summary>
        /// message is input only. code round-trips, so the handler's value replaces the caller's in
        /// code[0].
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSetVolumeLabel(string message, int[] code) {
            SetVolumeLabelHandler handler = SetVolumeLabel;
            if (handler != null) {
                StatusEventArgs args = new StatusEventArgs();
                args.tag = nativeClient.GetCodePage();
                args.message = message;
                args.code = code[0];
                RaiseEvent(handler, args, () => handler(this, args), "SetVolumeLabel", true);
                code[0] = args.code;
            }
        }

        /// <summary>
        /// Four scalars are inputs only, and state is the single value copied back.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSetVolumeObjectId(IntPtr localHandle, int sessionId, IntPtr remoteHandle, int channel, int[] state) {
            SetVolumeObjectIdHandler handler = SetVolumeObjectId;
            if (handler != null) {
                SessionEventArgs args = new SessionEventArgs();
                args.sessionName = nativeClient.GetCodePage();
                args.localHandle = localHandle;
                args.sessionId = sessionId;
                args.remoteHandle = remoteHandle;
                args.channel = channel;
                args.state = state[0];
                RaiseEvent(handler, args, () => handler(this, args), "SetVolumeObjectId", true);
                state[0] = args.state;
            }
        }

        /// <summary>
        /// ConnectionEventArgs2 is the args type here. address and the three counters are inputs
        /// only; localSocket, remoteSocket and port round-trip.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireUnlockFile(string address, long bytesIn, long bytesOut, long packetCount, IntPtr[] localSocket, IntPtr[] remoteSocket, int[] port) {
            UnlockFileHandler handler = UnlockFile;
            if (handler != null) {
                ConnectionEventArgs2 args = new ConnectionEventArgs2();
                args.host = nativeClient.GetCodePage();
                args.address = address;
                args.bytesIn = bytesIn;
                args.bytesOut = bytesOut;
                args.packetCount = packetCount;
                args.localSocket = localSocket[0];
                args.remoteSocket = remoteSocket[0];
                args.port = port[0];
                RaiseEvent(handler, args, () => handler(this, args), "UnlockFile", true);
                localSocket[0] = args.localSocket;
                remoteSocket[0] = args.remoteSocket;
                port[0] = args.port;
            }
        }

        /// <summary>
        /// A single-slot variant: level round-trips through ExitEventArgs.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireUnmount(int[] level) {
            UnmountHandler handler = Unmount;
            if (handler != null) {
                ExitEventArgs args = new ExitEventArgs();
                args.detail = nativeClient.GetCodePage();
                args.level = level[0];
                RaiseEvent(handler, args, () => handler(this, args), "Unmount", true);
                level[0] = args.level;
            }
        }

        /// <summary>
        /// A single-slot variant: weight round-trips through PriorityEventArgs. With a
        /// SynchronizingControl set, this handler runs on the control's thread, not on the thread
        /// that called this method.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireWorkerThreadCreation(int[] weight) {
            WorkerThreadCreationHandler handler = WorkerThreadCreation;
            if (handler != null) {
                PriorityEventArgs args = new PriorityEventArgs();
                args.note = nativeClient.GetCodePage();
                args.weight = weight[0];
                RaiseEvent(handler, args, () => handler(this, args), "WorkerThreadCreation", true);
                weight[0] = args.weight;
            }
        }

        /// <summary>
        /// The one Fire method with no parameters. The args object carries only the code page
        /// value, and nothing is copied back.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireWorkerThreadTermination() {
            WorkerThreadTerminationHandler handler = WorkerThreadTermination;
            if (handler != null) {
                EmptyEventArgs args = new EmptyEventArgs();
                args.reason = nativeClient.GetCodePage();
                RaiseEvent(handler, args, () => handler(this, args), "WorkerThreadTermination", true);
            }
        }

        /// <summary>
        /// description, startTime, windowHandle, endTime and duration are inputs only; elapsed,
        /// threadHandle, processHandle and retries round-trip.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireWriteFile(string description, long startTime, IntPtr windowHandle, long endTime, long[] elapsed, long duration, IntPtr[] threadHandle, IntPtr[] processHandle, int[] retries) {
            WriteFileHandler handler = WriteFile;
            if (handler != null) {
                DetailedEventArgs args = new DetailedEventArgs();
                args.origin = nativeClient.GetCodePage();
                args.description = description;
                args.startTime = startTime;
                args.windowHandle = windowHandle;
                args.endTime = endTime;
                args.elapsed = elapsed[0];
                args.duration = duration;
                args.threadHandle = threadHandle[0];
                args.processHandle = processHandle[0];
                args.retries = retries[0];
                RaiseEvent(handler, args, () => handler(this, args), "WriteFile", true);
                elapsed[0] = args.elapsed;
                threadHandle[0] = args.threadHandle;
                processHandle[0] = args.processHandle;
                retries[0] = args.retries;
            }
        }

        /// <summary>
        /// The shared dispatcher for every Fire method. invokeDirectly is used when no marshaling
        /// is needed; otherwise handler and args go to the SynchronizingControl's thread. Any
        /// exception from either path is caught here, wrapped, optionally reported through Error,
        /// and passed to the native client with SetEventError. The Fire method therefore returns
        /// normally and still copies its values back.
        /// </summary>
        private void RaiseEvent(Delegate handler, object args, Action invokeDirectly, string eventName, bool reportError) {
            try {
                // InvokeRequired is false both when the current thread owns the control and when
                // the control has no window handle yet. Before the handle exists, handlers run
                // directly on the calling thread even though a control is set.
                if (synchronizingControl != null && synchronizingControl.InvokeRequired) {
                    InvokeSynchronized(handler, args);
                }
                else {
                    // Runs all subscribers synchronously on the calling thread. If one subscriber
                    // throws, the rest of the invocation list does not run.
                    invokeDirectly();
                }
            }
            catch (Exception ex) {
                // Wraps the original exception with code -1 and a message that names the event.
                // For example, a CreateFile handler throwing with message "disk full" produces "An
                // unhandled error occurred in the CreateFile event handler: disk full".
                CacheFormatException error = new CacheFormatException(ex, -1, "An unhandled error occurred in the " + eventName + " event handler: " + ex.Message);
                // Only FireError passes false here, so an Error handler's own failure is not fed
                // back into Error.
                if (reportError) {
                    ReportError(error);
                }
                // Runs whether or not the error was reported, and only after the Error event has
                // returned, so the native client learns of the handler failure once Error
                // listeners have seen it.
                nativeClient.SetEventError(error);
            }
        }

        /// <summary>
        /// Raises Error directly on the current thread, using the wrapped error's code as the level
        /// and its message. Unlike the other events, this is not routed through RaiseEvent or
        /// SynchronizingControl, and an exception from this handler is not caught here.
        /// </summary>
        private void ReportError(CacheFormatException error) {
            ErrorHandler handler = Error;
            if (handler != null) {
                LogEntryArgs args = new LogEntryArgs();
                args.level = error.GetErrorCode();
                args.message = error.GetErrorMessage();
                handler(this, args);
            }
        }

        /// <summary>
        /// A plain field-backed property with no validation. RaiseEvent reads the field on each
        /// raise, so setting or clearing it takes effect from the next event.
        /// </summary>
        [System.ComponentModel.Description ("If set to a valid Control, all event calls are synchronized through it.")] 
        [System.ComponentModel.Browsable (true)] 
        [System.ComponentModel.DefaultValue ((string)null)] 
        public System.Windows.Forms.Control SynchronizingControl {
            get { return synchronizingControl; }
            set { synchronizingControl = value; }
        }

        /// <summary>
        /// Marshals one raise onto the control's thread and waits for it while holding syncRoot.
        /// BeginInvoke queues the call, the loop waits for completion, and EndInvoke passes any
        /// handler exception on to RaiseEvent's catch.
        /// </summary>
        private void InvokeSynchronized(Delegate handler, object args) {
            lock (syncRoot) {
                // The argument array {this, args} matches the (sender, e) shape of every handler
                // delegate, so the control calls each subscriber with this component as sender.
                IAsyncResult result = synchronizingControl.BeginInvoke(handler, new object[] { this, args });
                // Polls IsCompleted, calling ThreadHelper.Wait with syncRoot and 10 between
                // checks, until the control's thread has run the handler.
                while (!result.IsCompleted) {
                    ThreadHelper.Wait(syncRoot, 10);
                }
                // Control.EndInvoke rethrows an exception the handler threw on the control's
                // thread. That exception then lands in RaiseEvent's catch, just like a failure on
                // the direct path.
                synchronizingControl.EndInvoke(result);
            }
        }

        /// <summary>
        /// Read-only and hidden from the browser. It queries the native client on every read rather
        /// than caching, so it reflects the native state at the moment of the call.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (false)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Hidden)] 
        [System.ComponentModel.DefaultValue (false)] 
        [System.ComponentModel.ReadOnly (true)] 
        [System.ComponentModel.Description ("Whether the component is active and handling OS requests.")] 
        public bool IsActive { 
            get {
                // As in every wrapped property and command below, a CacheFormatException from the
                // native client is rethrown as DriveWrapperException built from it. Exceptions of
                // any other type pass through unchanged.
                try { return nativeClient.GetIsActive(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// Converted between the CacheType enum and the native int by plain casts, so an int with
        /// no named member still comes back as a CacheType value. The constructor writes 1 directly
        /// rather than going through this setter.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (true)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Visible)] 
        [System.ComponentModel.DefaultValue (CacheType.fcSystem)] 
        [System.ComponentModel.Description ("Which file data cache implementation to use.")] 
        public CacheType FileDataCacheType { 
            get {
                try { return (CacheType)nativeClient.GetFileDataCacheType(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetFileDataCacheType((int)value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// Not written by the constructor, so it starts with the native client's own value. The
        /// "FAT32" DefaultValue only guides the designer.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (false)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Hidden)] 
        [System.ComponentModel.Description ("The name of the virtual filesystem.")] 
        [System.ComponentModel.DefaultValue ("FAT32")] 
        public string FileSystemName { 
            get {
                try { return nativeClient.GetFileSystemName(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetFileSystemName(value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// The constructor writes false, which matches DefaultValue, so a new instance shows this
        /// as unchanged in the designer.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (true)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Visible)] 
        [System.ComponentModel.Description ("Whether to fire events for all file open/close operations, or just the first and last.")] 
        [System.ComponentModel.DefaultValue (false)] 
        public bool FireAllOpenCloseEvents { 
            get {
                try { return nativeClient.GetFireAllOpenCloseEvents(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetFireAllOpenCloseEvents(value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// Not written by the constructor; the DefaultValue false only informs the designer.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (false)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Hidden)] 
        [System.ComponentModel.Description ("Whether to fire the Fsctl event for all FSCTL_* requests.")] 
        [System.ComponentModel.DefaultValue (false)] 
        public bool FireAllFsctlEvents { 
            get {
                try { return nativeClient.GetFireAllFsctlEvents(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetFireAllFsctlEvents(value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// The constructor writes 260, which matches DefaultValue. The setter forwards any int to
        /// the native client with no range check here.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (true)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Visible)] 
        [System.ComponentModel.Description ("The maximum filename length supported by the virtual filesystem.")] 
        [System.ComponentModel.DefaultValue (260)] 
        public int MaxFilenameLength { 
            get {
                try { return nativeClient.GetMaxFilenameLength(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetMaxFilenameLength(value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// The constructor writes 32767, which matches DefaultValue. The value goes to the native
        /// client unchecked.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (true)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Visible)] 
        [System.ComponentModel.Description ("The maximum file path length supported by the virtual filesystem.")] 
        [System.ComponentModel.DefaultValue (32767)] 
        public int MaxPathLength { 
            get {
                try { return nativeClient.GetMaxPathLength(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetMaxPathLength(value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// A long-valued limit. The constructor writes 0L, which matches DefaultValue.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (true)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Visible)] 
        [System.ComponentModel.Description ("The maximum file size supported by the virtual filesystem.")] 
        [System.ComponentModel.DefaultValue (0L)] 
        public long MaxFileSize { 
            get {
                try { return nativeClient.GetMaxFileSize(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetMaxFileSize(value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// Each read wraps a fresh native result in a new MountPointCollection, so two reads return
        /// two different objects; keep one in a local while iterating. The property has no setter.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (false)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Visible)] 
        [System.ComponentModel.Description ("Collection of mounting points for the virtual drive.")] 
        public MountPointCollection MountPoints {
            get {
                try { return new MountPointCollection(nativeClient.GetMountPoints(), true); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// Not written by the constructor; the DefaultValue false only guides the designer.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (false)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Hidden)] 
        [System.ComponentModel.Description ("Whether the nonexistent files cache should be used.")] 
        [System.ComponentModel.DefaultValue (false)] 
        public bool UseNonexistentFilesCache { 
            get {
                try { return nativeClient.GetUseNonexistentFilesCache(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetUseNonexistentFilesCache(value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// Forwarded unchanged to the native client. The constructor does not write it, so the
        /// DefaultValue 2048 is designer metadata only.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (false)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Hidden)] 
        [System.ComponentModel.Description ("The size of the nonexistent files cache.")] 
        [System.ComponentModel.DefaultValue (2048)] 
        public int NonexistentFilesCacheSize { 
            get {
                try { return nativeClient.GetNonexistentFilesCacheSize(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetNonexistentFilesCacheSize(value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// Like MountPoints, every read builds a new OpenObjectCollection around the native result,
        /// so reference comparisons between two reads fail.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (false)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Visible)] 
        [System.ComponentModel.Description ("Collection of information about the objects in the virtual drive that are currently open.")] 
        public OpenObjectCollection OpenObjects {
            get {
                try { return new OpenObjectCollection(nativeClient.GetOpenObjects(), true); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// A read-only count taken from the native client on every read and not cached here.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (false)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Hidden)] 
        [System.ComponentModel.DefaultValue (0)] 
        [System.ComponentModel.ReadOnly (true)] 
        [System.ComponentModel.Description ("The number of handles to filesystem objects in the virtual drive that are currently open.")] 
        public int OpenHandleCount { 
            get {
                try { return nativeClient.GetOpenHandleCount(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// A read-only count of open objects, fetched live from the native client on each read,
        /// like OpenHandleCount.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (false)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Hidden)] 
        [System.ComponentModel.DefaultValue (0)] 
        [System.ComponentModel.ReadOnly (true)] 
        [System.ComponentModel.Description ("The number of filesystem objects in the virtual drive that are currently open.")] 
        public int OpenObjectCount { 
            get {
                try { return nativeClient.GetOpenObjectCount(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// The constructor writes true, which matches DefaultValue.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (true)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Visible)] 
        [System.ComponentModel.Description ("Whether the IsDirectoryEmpty event should be used.")] 
        [System.ComponentModel.DefaultValue (true)] 
        public bool UseIsDirectoryEmptyEvent { 
            get {
                try { return nativeClient.GetUseIsDirectoryEmptyEvent(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetUseIsDirectoryEmptyEvent(value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// The constructor writes false, which matches DefaultValue. The flag is stored in the
        /// native client, not in a field here.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (true)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Visible)] 
        [System.ComponentModel.DefaultValue (false)] 
        [System.ComponentModel.Description ("Whether the virtual filesystem is case-sensitive, or just case-preserving.")] 
        public bool CaseSensitive { 
            get {
                try { return nativeClient.GetCaseSensitive(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetCaseSensitive(value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// Not written by the constructor; the DefaultValue false is designer metadata only.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (false)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Hidden)] 
        [System.ComponentModel.DefaultValue (false)] 
        [System.ComponentModel.Description ("Whether process access restrictions are enabled.")] 
        public bool ProcessRestrictionsEnabled { 
            get {
                try { return nativeClient.GetProcessRestrictionsEnabled(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetProcessRestrictionsEnabled(value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// Each read wraps the native allowed-process list in a new ProcessRuleCollection.
        /// DeniedProcesses below works the same way.
        /// </summary>
        [System.ComponentModel.Description ("Collection of access rules that define which processes may access the virtual drive.")] 
        [System.ComponentModel.Browsable (false)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Visible)] 
        [System.ComponentModel.Category ("CBFS")] 
        public ProcessRuleCollection AllowedProcesses {
            get {
                try { return new ProcessRuleCollection(nativeClient.GetAllowedProcesses(), true); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// Built like AllowedProcesses, but from the native denied-process list. Each read returns
        /// a new wrapper object.
        /// </summary>
        [System.ComponentModel.Description ("Collection of access rules that define which processes may not access the virtual drive.")] 
        [System.ComponentModel.Browsable (false)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Visible)] 
        [System.ComponentModel.Category ("CBFS")] 
        public ProcessRuleCollection DeniedProcesses {
            get {
                try { return new ProcessRuleCollection(nativeClient.GetDeniedProcesses(), true); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// The constructor writes true, which matches DefaultValue.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (true)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Visible)] 
        [System.ComponentModel.DefaultValue (true)] 
        [System.ComponentModel.Description ("Whether non-intersecting operations against the same file should execute serially or in parallel.")] 
        public bool ParallelFileOperations { 
            get {
                try { return nativeClient.GetParallelFileOperations(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetParallelFileOperations(value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// The constructor writes false, which matches DefaultValue. Marshaling through
        /// SynchronizingControl is separate from this flag and is decided in RaiseEvent.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (true)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Visible)] 
        [System.ComponentModel.DefaultValue (false)] 
        [System.ComponentModel.Description ("Whether events should be fired on a single worker thread, or many.")] 
        public bool SingleThreadEvents { 
            get {
                try { return nativeClient.GetSingleThreadEvents(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetSingleThreadEvents(value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// Not written by the constructor; the DefaultValue true is designer metadata only.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (false)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Hidden)] 
        [System.ComponentModel.DefaultValue (true)] 
        [System.ComponentModel.Description ("Whether the metadata cache should be used.")] 
        public bool UseMetadataCache { 
            get {
                try { return nativeClient.GetUseMetadataCache(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetUseMetadataCache(value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// Not written by the constructor; the DefaultValue 2048 only informs the designer.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (false)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Hidden)] 
        [System.ComponentModel.DefaultValue (2048)] 
        [System.ComponentModel.Description ("The size of the metadata cache.")] 
        public int MetadataCacheSize { 
            get {
                try { return nativeClient.GetMetadataCacheSize(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetMetadataCacheSize(value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// An int flag set forwarded as-is. The constructor does not write it, and the 0x00000010
        /// DefaultValue is designer metadata only.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (false)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Hidden)] 
        [System.ComponentModel.DefaultValue (0x00000010)] 
        [System.ComponentModel.Description ("The characteristic flags to create the virtual drive with.")] 
        public int CreateFlags { 
            get {
                try { return nativeClient.GetCreateFlags(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetCreateFlags(value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// A string forwarded unchanged, with no format check in this property. It is not written
        /// by the constructor.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (false)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Hidden)] 
        [System.ComponentModel.DefaultValue ("")] 
        [System.ComponentModel.Description ("The GUID to create the virtual drive with.")] 
        public string VolumeGuid { 
            get {
                try { return nativeClient.GetVolumeGuid(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetVolumeGuid(value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// A read-only status flag queried from the native client on every read.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (false)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Hidden)] 
        [System.ComponentModel.DefaultValue (false)] 
        [System.ComponentModel.ReadOnly (true)] 
        [System.ComponentModel.Description ("Whether a virtual drive has been created.")] 
        public bool IsCreated { 
            get {
                try { return nativeClient.GetIsCreated(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// An int forwarded as-is. The DefaultValue 0 is designer metadata, and the constructor
        /// does not write this property.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (false)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Hidden)] 
        [System.ComponentModel.DefaultValue (0)] 
        [System.ComponentModel.Description ("The type of virtual drive to create.")] 
        public int DriveType { 
            get {
                try { return nativeClient.GetDriveType(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetDriveType(value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// Not written by the constructor; the DefaultValue false is designer metadata only.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (false)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Hidden)] 
        [System.ComponentModel.DefaultValue (false)] 
        [System.ComponentModel.Description ("Whether the virtual filesystem supports the ChangeTime file attribute.")] 
        public bool SupportsChangeTime { 
            get {
                try { return nativeClient.GetSupportsChangeTime(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetSupportsChangeTime(value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// The DefaultValue is true, but the constructor does not write this property, so the
        /// starting value is whatever the native client holds.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (false)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Hidden)] 
        [System.ComponentModel.DefaultValue (true)] 
        [System.ComponentModel.Description ("Whether the virtual filesystem supports the LastAccessTime file attribute.")] 
        public bool SupportsLastAccessTime { 
            get {
                try { return nativeClient.GetSupportsLastAccessTime(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetSupportsLastAccessTime(value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// Not written by the constructor; the DefaultValue false is designer metadata only.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (false)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Hidden)] 
        [System.ComponentModel.DefaultValue (false)] 
        [System.ComponentModel.Description ("Whether the virtual filesystem supports ODX (Offloaded Data Transfer) operations.")] 
        public bool SupportsOdx { 
            get {
                try { return nativeClient.GetSupportsOdx(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetSupportsOdx(value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// An application-defined long stored in the native client. The constructor writes 0L,
        /// which matches DefaultValue.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (true)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Visible)] 
        [System.ComponentModel.DefaultValue (0L)] 
        [System.ComponentModel.Description ("Stores application-defined data specific to this instance of the component.")] 
        public long Tag { 
            get {
                try { return nativeClient.GetTag(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetTag(value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// The constructor writes false, which matches DefaultValue.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (true)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Visible)] 
        [System.ComponentModel.DefaultValue (false)] 
        [System.ComponentModel.Description ("Whether the virtual filesystem supports alternate data streams.")] 
        public bool SupportsAlternateStreams { 
            get {
                try { return nativeClient.GetSupportsAlternateStreams(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetSupportsAlternateStreams(value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// The constructor writes false, which matches DefaultValue.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (true)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Visible)] 
        [System.ComponentModel.DefaultValue (false)] 
        [System.ComponentModel.Description ("Whether the virtual filesystem supports disk quotas.")] 
        public bool SupportsQuotas { 
            get {
                try { return nativeClient.GetSupportsQuotas(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetSupportsQuotas(value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// The constructor writes false, which matches DefaultValue.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (true)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Visible)] 
        [System.ComponentModel.DefaultValue (false)] 
        [System.ComponentModel.Description ("Whether the virtual filesystem supports hard links.")] 
        public bool SupportsHardLinks { 
            get {
                try { return nativeClient.GetSupportsHardLinks(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetSupportsHardLinks(value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// The constructor writes false, which matches DefaultValue.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (true)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Visible)] 
        [System.ComponentModel.DefaultValue (false)] 
        [System.ComponentModel.Description ("Whether the virtual filesystem supports reparse points.")] 
        public bool SupportsReparsePoints { 
            get {
                try { return nativeClient.GetSupportsReparsePoints(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetSupportsReparsePoints(value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// The constructor writes false, which matches DefaultValue.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (true)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Visible)] 
        [System.ComponentModel.DefaultValue (false)] 
        [System.ComponentModel.Description ("Whether the virtual filesystem supports short (8.3) filenames.")] 
        public bool SupportsShortNames { 
            get {
                try { return nativeClient.GetSupportsShortNames(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetSupportsShortNames(value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// The constructor writes false, which matches DefaultValue, as the last of the
        /// constructor's starting settings.
        /// </summary>
        [System.ComponentModel.Category ("CBFS")] 
        [System.ComponentModel.Browsable (true)] 
        [System.ComponentModel.DesignerSerializationVisibility (DesignerSerializationVisibility.Visible)] 
        [System.ComponentModel.DefaultValue (false)] 
        [System.ComponentModel.Description ("Whether the virtual filesystem supports Windows' ACL-based security mechanisms.")] 
        public bool SupportsAclSecurity { 
            get {
                try { return nativeClient.GetSupportsAclSecurity(); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
            set {
                try { nativeClient.SetSupportsAclSecurity(value); }
                catch(CacheFormatException e) { throw new DriveWrapperException(e); }
            }
        }

        /// <summary>
        /// Thin command wrappers begin here. Each one forwards its arguments unchanged and rethrows
        /// CacheFormatException as DriveWrapperException; any return value comes straight from the
        /// native client.
        /// </summary>
        public void CreateDrive(string path, int mode, bool enabled, int flags) {
            try {
             nativeClient.CreateDrive(path, mode, enabled, flags);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Takes the same argument list as CreateDrive and forwards it to the native MountDrive.
        /// </summary>
        public void MountDrive(string path, int mode, bool enabled, int flags) {
            try {
             nativeClient.MountDrive(path, mode, enabled, flags);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// The mount point string, flags and authenticationId all pass through untouched.
        /// </summary>
        public void AddMountPoint(string mountPoint, int flags, long authenticationId) {
            try {
             nativeClient.AddMountPoint(mountPoint, flags, authenticationId);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Forwards Destroy only. It does not dispose this component or the native client; that
        /// still happens through Dispose.
        /// </summary>
        public void Destroy() {
            try {
             nativeClient.Destroy();
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// The "NodeID" key is answered by NodeIdProvider without asking the native client. That
        /// branch sits outside the try, so it does no exception conversion. The comparison is
        /// ordinal and case-sensitive, so "nodeid" goes to the native client.
        /// </summary>
        public string GetConfigValue(string configurationString) {
            if (configurationString == "NodeID")
            {
                return NodeIdProvider.GetNodeId();
            }
            try {
             return nativeClient.GetConfigValue(configurationString);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Forwards Start to the native client. Events raised afterwards pass through RaiseEvent,
        /// so SynchronizingControl should be set before this call if handlers need the control's
        /// thread.
        /// </summary>
        public void Start() {
            try {
             nativeClient.Start();
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Forwards Stop to the native client with no local state change; subscriptions and
        /// SynchronizingControl stay as they were.
        /// </summary>
        public void Stop() {
            try {
             nativeClient.Stop();
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Passes the boolean straight through. IsActive reads the native state back rather than a
        /// field set here.
        /// </summary>
        public void SetActive(bool active) {
            try {
             nativeClient.SetActive(active);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// A boolean toggle forwarded unchanged; SetLogLevel below is a separate native call.
        /// </summary>
        public void SetLogging(bool enabled) {
            try {
             nativeClient.SetLogging(enabled);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// The name and access flags are forwarded unchanged. This component keeps no local copy of
        /// process rules.
        /// </summary>
        public void AddProcessRule(string processName, int accessFlags) {
            try {
             nativeClient.AddProcessRule(processName, accessFlags);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Returns the native client's boolean result. Source and destination strings are forwarded
        /// with no path normalization here.
        /// </summary>
        public bool MoveFile(string source, string destination, bool overwrite) {
            try {
             return nativeClient.MoveFile(source, destination, overwrite);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Returns the native int result for the given process name and id.
        /// </summary>
        public int GetAccessFlags(string processName, int processId) {
            try {
             return nativeClient.GetAccessFlags(processName, processId);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Passes the handle through and returns the native int result.
        /// </summary>
        public int GetCacheStatus(long handle) {
            try {
             return nativeClient.GetCacheStatus(handle);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Passes the file id through and returns the native string result unchanged, which can be
        /// null if the native client returns null.
        /// </summary>
        public string ResolveFileName(long fileId) {
            try {
             return nativeClient.ResolveFileName(fileId);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Passes the handle through and returns the native int result.
        /// </summary>
        public int GetFileFlags(long handle) {
            try {
             return nativeClient.GetFileFlags(handle);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Passes the handle through and returns the native long result.
        /// </summary>
        public long GetAllocatedSize(long handle) {
            try {
             return nativeClient.GetAllocatedSize(handle);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Passes the name and index through and returns the native long result.
        /// </summary>
        public long GetQuotaUsage(string name, int index) {
            try {
             return nativeClient.GetQuotaUsage(name, index);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Returns the native int result; no count is kept in this component.
        /// </summary>
        public int GetOpenFileCount() {
            try {
             return nativeClient.GetOpenFileCount();
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Returns the native string result unchanged.
        /// </summary>
        public string GetDriveInfo() {
            try {
             return nativeClient.GetDriveInfo();
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Returns the native int result unchanged.
        /// </summary>
        public int GetMaxFileCount() {
            try {
             return nativeClient.GetMaxFileCount();
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Returns the native long result unchanged.
        /// </summary>
        public long GetTotalBytes() {
            try {
             return nativeClient.GetTotalBytes();
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Forwards removal by name; no local rule list is touched.
        /// </summary>
        public void RemoveProcessRule(string processName) {
            try {
             nativeClient.RemoveProcessRule(processName);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// All five arguments are forwarded in order, and the native int result is returned.
        /// </summary>
        public int RegisterFileRule(string mask, string filter, string processName, int accessFlags, int mode) {
            try {
             return nativeClient.RegisterFileRule(mask, filter, processName, accessFlags, mode);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Returns the native boolean for the given process name.
        /// </summary>
        public bool HasAccessRule(string processName) {
            try {
             return nativeClient.HasAccessRule(processName);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Returns the native boolean for the given mount point string.
        /// </summary>
        public bool IsMounted(string mountPoint) {
            try {
             return nativeClient.IsMounted(mountPoint);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Forwards the int level unchanged; there is no range check here.
        /// </summary>
        public void SetLogLevel(int level) {
            try {
             nativeClient.SetLogLevel(level);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Returns the native boolean result for the name, id and allowed flag.
        /// </summary>
        public bool SetProcessRule(string processName, int processId, bool allowed) {
            try {
             return nativeClient.SetProcessRule(processName, processId, allowed);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Like MoveFile, but the third argument is an options string rather than a boolean; the
        /// native boolean result is returned.
        /// </summary>
        public bool MoveDirectory(string source, string destination, string options) {
            try {
             return nativeClient.MoveDirectory(source, destination, options);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Returns the native boolean. This is a separate native query from the IsActive property.
        /// </summary>
        public bool IsRunning() {
            try {
             return nativeClient.IsRunning();
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// The mask and flags are forwarded unchanged.
        /// </summary>
        public void SetFileRule(string mask, int flags) {
            try {
             nativeClient.SetFileRule(mask, flags);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// The mount point and flags are forwarded unchanged.
        /// </summary>
        public void SetMountAccess(string mountPoint, int flags) {
            try {
             nativeClient.SetMountAccess(mountPoint, flags);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// All four arguments are forwarded in order with no validation here.
        /// </summary>
        public void SetStorageInfo(int kind, string name, int flags, long value) {
            try {
             nativeClient.SetStorageInfo(kind, name, flags, value);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Forwards Flush to the native client; it takes no arguments and returns nothing.
        /// </summary>
        public void Flush() {
            try {
             nativeClient.Flush();
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Returns the native boolean for a single flag value.
        /// </summary>
        public bool IsFlagSet(int flag) {
            try {
             return nativeClient.IsFlagSet(flag);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Returns the native boolean for the handle, name and flags.
        /// </summary>
        public bool CheckFileAccess(long handle, string name, int flags) {
            try {
             return nativeClient.CheckFileAccess(handle, name, flags);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Forwards removal of one mount point; the MountPoints property reflects the change on its
        /// next read because each read fetches fresh native data.
        /// </summary>
        public void RemoveMountPoint(string mountPoint) {
            try {
             nativeClient.RemoveMountPoint(mountPoint);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Returns the native boolean; the recursive and strict flags pass through untouched.
        /// </summary>
        public bool CheckPathAccess(string path, int flags, bool recursive, bool strict) {
            try {
             return nativeClient.CheckPathAccess(path, flags, recursive, strict);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Forwards the four arguments and returns the native int result.
        /// </summary>
        public int SetNodeProperty(string node, string name, string value, int flags) {
            try {
             return nativeClient.SetNodeProperty(node, name, value, flags);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Forwards the boolean unchanged.
        /// </summary>
        public void SetReadOnly(bool readOnly) {
            try {
             nativeClient.SetReadOnly(readOnly);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Returns the native boolean for the two strings. No case folding happens in this
        /// component, whatever CaseSensitive is set to.
        /// </summary>
        public bool ComparePaths(string first, string second) {
            try {
             return nativeClient.ComparePaths(first, second);
            }
            catch(CacheFormatException e) { throw new DriveWrapperException(e); }
        }

        /// <summary>
        /// Every handler delegate takes (object sender, args e). The Fire methods call them with
        /// this component as sender, and InvokeSynchronized relies on that same two-argument shape
        /// when it passes {this, args} to BeginInvoke.
        /// </summary>
        public delegate void CanFileBeDeletedHandler(object sender, CanFileBeDeletedEventArgs e); 
        public delegate void CleanupFileHandler(object sender, CleanupFileEventArgs e); 
        public delegate void CloseDirectoryEnumerationHandler(object sender, CloseDirectoryEnumerationEventArgs e); 
        public delegate void CloseFileHandler(object sender, CloseFileEventArgs e); 
        public delegate void CloseHardLinksEnumerationHandler(object sender, CloseHardLinksEnumerationEventArgs e); 
        public delegate void CloseNamedStreamsEnumerationHandler(object sender, CloseNamedStreamsEnumerationEventArgs e); 
        public delegate void CloseQuotasEnumerationHandler(object sender, CloseQuotasEnumerationEventArgs e); 
        public delegate void CreateFileHandler(object sender, CreateFileEventArgs e); 
        public delegate void CreateHardLinkHandler(object sender, CreateHardLinkEventArgs e); 
        public delegate void DeleteFileHandler(object sender, ProcessStartedArgs e); 
        public delegate void DeleteReparsePointHandler(object sender, WindowEventArgs e); 
        public delegate void EjectedHandler(object sender, PriorityChangedArgs e); 
        public delegate void EnumerateDirectoryHandler(object sender, FileMetadataArgs e); 
        public delegate void EnumerateHardLinksHandler(object sender, ConnectionEventArgs e); 
        public delegate void EnumerateNamedStreamsHandler(object sender, RequestEventArgs e); 
        public delegate void ErrorHandler(object sender, LogEntryArgs e); 
        public delegate void FlushFileHandler(object sender, ErrorEventArgs e); 
        public delegate void FsctlHandler(object sender, SessionStatusArgs e); 
        public delegate void GetDefaultQuotaInfoHandler(object sender, TimingEventArgs e); 
        public delegate void GetFileInfoHandler(object sender, ArchiveEntryArgs e); 
        public delegate void GetFileNameByFileIdHandler(object sender, ChunkEventArgs e); 
        public delegate void GetFileSecurityHandler(object sender, ScanResultArgs e); 
        public delegate void GetReparsePointHandler(object sender, NetworkPacketArgs e); 
        public delegate void GetVolumeIdHandler(object sender, ProgressEventArgs e); 
        public delegate void GetVolumeLabelHandler(object sender, MessageEventArgs e); 
        public delegate void GetVolumeObjectIdHandler(object sender, BufferEventArgs e); 
        public delegate void GetVolumeSizeHandler(object sender, CounterEventArgs e); 
        public delegate void IoctlHandler(object sender, DiagnosticEventArgs e); 
        public delegate void IsDirectoryEmptyHandler(object sender, AuthEventArgs e); 
        public delegate void LockFileHandler(object sender, FileTransferArgs e); 
        public delegate void MountHandler(object sender, ThrottleEventArgs e); 
        public delegate void OffloadReadFileHandler(object sender, SyncEventArgs e); 
        public delegate void OffloadWriteFileHandler(object sender, StreamEventArgs e); 
        public delegate void OpenFileHandler(object sender, ScheduleEventArgs e); 
        public delegate void QueryQuotasHandler(object sender, ReplicationEventArgs e); 
        public delegate void ReadFileHandler(object sender, QueryEventArgs e); 
        public delegate void RenameOrMoveFileHandler(object sender, AlertEventArgs e); 
        public delegate void SetAllocationSizeHandler(object sender, UserEventArgs e); 
        public delegate void SetDefaultQuotaInfoHandler(object sender, UsageEventArgs e); 
        public delegate void SetFileAttributesHandler(object sender, BackupEventArgs e); 
        public delegate void SetFileSecurityHandler(object sender, PrintEventArgs e); 
        public delegate void SetFileSizeHandler(object sender, ClipboardEventArgs e); 
        public delegate void SetQuotasHandler(object sender, HandleEventArgs e); 
        public delegate void SetReparsePointHandler(object sender, FileChangeEventArgs e); 
        public delegate void SetValidDataLengthHandler(object sender, TransferEventArgs e); 
        public delegate void SetVolumeLabelHandler(object sender, StatusEventArgs e); 
        public delegate void SetVolumeObjectIdHandler(object sender, SessionEventArgs e); 
        public delegate void UnlockFileHandler(object sender, ConnectionEventArgs2 e); 
        public delegate void UnmountHandler(object sender, ExitEventArgs e); 
        public delegate void WorkerThreadCreationHandler(object sender, PriorityEventArgs e); 
        public delegate void WorkerThreadTerminationHandler(object sender, EmptyEventArgs e); 
        public delegate void WriteFileHandler(object sender, DetailedEventArgs e); 
    }
}
