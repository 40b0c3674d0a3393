/*
 * Exposes a file-system engine as a designer component whose callbacks surface as .NET events. The
 * constructors create the engine, apply a fixed series of setup calls to it and validate a
 * component license; Dispose releases the license first and then the engine. Each event keeps its
 * delegates in a private field that add and remove update with a compare-and-swap retry loop. Each
 * matching Fire method takes one-element arrays as in/out slots, copies them into an event-args
 * object, runs the handlers, and then writes chosen fields back into the slots. Handler exceptions
 * are caught in the Fire method, wrapped, passed to RaiseError and then to engine.O.
 */
namespace callback.CBFSConnect
{
	using System.Collections.Generic;
	using System;
	using System.Runtime.CompilerServices;

	[System.ComponentModel.DefaultEvent("OnWriteFile")]
	[System.ComponentModel.LicenseProvider(typeof(BlockCiphers.CbfsLicenseProvider))]
	public partial class Cbfs : System.ComponentModel.Component, BlockCiphers.ICbfsComponent
	{
		/// <summary>
		/// Chains to the key-taking constructor with a null key, which in turn chains to the full
		/// constructor with no container, so every overload ends in the same setup path.
		/// </summary>
		public Cbfs()
			: this((string)null)
		{
		}

		/// <summary>
		/// Builds the component without a container; the key is passed through unchanged to the
		/// engine constructor.
		/// </summary>
		public Cbfs(string rtk)
			: this(null, rtk)
		{
		}

		/// <summary>
		/// Registers the component with the given container and passes a null key to the engine.
		/// </summary>
		public Cbfs(System.ComponentModel.IContainer container)
			: this(container, null)
		{

		}

		/// <summary>
		/// Shared holder for the object handed to the engine and for the validated license;
		/// ReleaseResources reads and clears the license slot from here.
		/// </summary>
		private BlockCiphers.FF.SyncState hostContext = new BlockCiphers.FF.SyncState();

		/// <summary>
		/// Full constructor: container registration, then engine creation and setup, then license
		/// validation, always in that order.
		/// </summary>
		public Cbfs(System.ComponentModel.IContainer container, string rtk)
		{
			// Adding to an IContainer makes the container dispose this component when the
			// container itself is disposed, which reaches ReleaseResources through Dispose.
			if (container != null)
			{
				container.Add(this);
			}
			// A CbfsException thrown while creating or configuring the engine is caught here, so
			// execution still reaches the license check below; any other exception type leaves the
			// constructor.
			try
			{
				// A fresh object is stored in hostContext.a and the same reference is given to the
				// engine, so both sides hold one shared instance.
				object component_temp = new object();
				this.hostContext.a = component_temp;
				// The engine gets this component as its owner along with the key; the Fire methods
				// below read engine.V() and report to engine.O through this same instance.
				this.engine = new BlockCiphers.CbfsEngine(this, this.hostContext.a, rtk);
				// These setup calls run in a fixed order right after creation; if one throws a
				// CbfsException, the ones after it are skipped while construction still goes on.
				this.engine.Gp(1);
				this.engine.GT(false);
				this.engine.Gw(260);
				this.engine.Gy(32767);
				this.engine.GO(0);
				this.engine.Kl(true);
				this.engine.KH(false);
				this.engine.KE(false);
				this.engine.KS(false);
				this.engine.Kb(true);
				this.engine.Kx(false);
				this.engine.Km(false);
				this.engine.KZ(false);
				this.engine.rV(false);
				this.engine.rG(false);
			}
			catch (BlockCiphers.CbfsException e)
			{
			}

			// LicenseManager.Validate throws a LicenseException when no valid license is available
			// for the type, so a failed check ends construction after the engine already exists.
			object license_temp = System.ComponentModel.LicenseManager.Validate(typeof(Cbfs), this);
			// The license is kept so that ReleaseResources can dispose it; the as-cast leaves null
			// if the result is not a License.
			this.hostContext.k = license_temp as System.ComponentModel.License;
		}

		[System.ComponentModel.ParenthesizePropertyName(true)]
		[System.ComponentModel.DefaultValue("CBFS Connect 2020 - www.callback.com")]
		[System.ComponentModel.Description("Information about the component. Click to visit the product web page.")]
		[System.ComponentModel.Editor(typeof(AboutCbfsTypeEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public string About
		{
			get
			{
				return "CBFS Connect 2020 [Build 7906]";
			}
			// Assignments are accepted and ignored, so reading the property afterward still
			// returns the fixed text.
			set
			{
			}
		}

		[System.ComponentModel.Category("CBFS")]
		[System.ComponentModel.Description("Runtime license key (derived automatically from the development license).")]
		[System.ComponentModel.DefaultValue("")]
		[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Content)]
		[System.ComponentModel.Browsable(false)]
		public string RuntimeLicense
		{
			get
			{
				// engine.b() is called twice, once for the null test and once for the value, and a
				// null result is reported as an empty string instead of null.
				return (this.engine.b() == null)? "" : this.engine.b();
			}
			set
			{
				// The value is forwarded to engine.GG as given, including null or empty.
				this.engine.GG(value);
			}
		}

		/// <summary>
		/// Created once in the constructor and disposed in ReleaseResources; every Fire method also
		/// calls into it.
		/// </summary>
		private BlockCiphers.CbfsEngine engine;

		/// <summary>
		/// Disposes the license before the engine.
		/// </summary>
		private void ReleaseResources()
		{
			// The null check together with the reset below means a second call skips disposing the
			// license again.
			if (this.hostContext.k != null)
			{
				this.hostContext.k.Dispose();
				// Stores null through the same as-cast pattern used when the license was first
				// saved.
				object license_temp = null;
				this.hostContext.k = license_temp as System.ComponentModel.License;
			}
			// The engine reference is disposed but not cleared, so it still points at the disposed
			// engine afterwards.
			if (this.engine != null)
				this.engine.Dispose();
		}

	    /// <summary>
	    /// Overrides Component.Dispose so that both container-driven and explicit disposal release
	    /// the license and the engine.
	    /// </summary>
	    protected override void Dispose(bool disposing)
	    {
	        try
	        {
	            // If release throws, the finally block still runs the base disposal before the
	            // exception continues upward.
	            ReleaseResources();
	        }
	        finally
	        {
	            base.Dispose(disposing);
	        }
	    }

		/// <summary>
		/// One private delegate field per event; a null field means no subscribers, and each Fire
		/// method then returns without touching its in/out arrays.
		/// </summary>
		private OnCanFileBeDeletedHandler canFileBeDeletedHandler;
		private OnCleanupFileHandler cleanupFileHandler;
		private OnCloseDirectoryEnumerationHandler closeDirectoryEnumerationHandler;
		private OnCloseFileHandler closeFileHandler;
		private OnCloseHardLinksEnumerationHandler closeHardLinksEnumerationHandler;
		private OnCloseNamedStreamsEnumerationHandler closeNamedStreamsEnumerationHandler;
		private OnCloseQuotasEnumerationHandler closeQuotasEnumerationHandler;
		private OnCreateFileHandler createFileHandler;
		private OnCreateHardLinkHandler createHardLinkHandler;
		private OnDeleteFileHandler deleteFileHandler;
		private OnDeleteReparsePointHandler deleteReparsePointHandler;
		private OnEjectedHandler ejectedHandler;
		private OnEnumerateDirectoryHandler enumerateDirectoryHandler;
		private OnEnumerateHardLinksHandler enumerateHardLinksHandler;
		private OnEnumerateNamedStreamsHandler enumerateNamedStreamsHandler;
		private OnErrorHandler errorHandler;
		private OnFlushFileHandler flushFileHandler;
		private OnFsctlHandler fsctlHandler;
		private OnGetDefaultQuotaInfoHandler getDefaultQuotaInfoHandler;
		private OnGetFileInfoHandler getFileInfoHandler;
		private OnGetFileNameByFileIdHandler getFileNameByFileIdHandler;
		private OnGetFileSecurityHandler getFileSecurityHandler;
		private OnGetReparsePointHandler getReparsePointHandler;
		private OnGetVolumeIdHandler getVolumeIdHandler;
		private OnGetVolumeLabelHandler getVolumeLabelHandler;
		private OnGetVolumeObjectIdHandler getVolumeObjectIdHandler;
		private OnGetVolumeSizeHandler getVolumeSizeHandler;
		private OnIoctlHandler ioctlHandler;
		private OnIsDirectoryEmptyHandler isDirectoryEmptyHandler;
		private OnLockFileHandler lockFileHandler;
		private OnMountHandler mountHandler;
		private OnOffloadReadFileHandler offloadReadFileHandler;
		private OnOffloadWriteFileHandler offloadWriteFileHandler;
		private OnOpenFileHandler openFileHandler;
		private OnQueryQuotasHandler queryQuotasHandler;
		private OnReadFileHandler readFileHandler;
		private OnRenameOrMoveFileHandler renameOrMoveFileHandler;
		private OnSetAllocationSizeHandler setAllocationSizeHandler;
		private OnSetDefaultQuotaInfoHandler setDefaultQuotaInfoHandler;
		private OnSetFileAttributesHandler setFileAttributesHandler;
		private OnSetFileSecurityHandler setFileSecurityHandler;
		private OnSetFileSizeHandler setFileSizeHandler;
		private OnSetQuotasHandler setQuotasHandler;
		private OnSetReparsePointHandler setReparsePointHandler;
		private OnSetValidDataLengthHandler setValidDataLengthHandler;
		private OnSetVolumeLabelHandler setVolumeLabelHandler;
		private OnSetVolumeObjectIdHandler setVolumeObjectIdHandler;
		private OnUnlockFileHandler unlockFileHandler;
		private OnUnmountHandler unmountHandler;
		private OnWorkerThreadCreationHandler workerThreadCreationHandler;
		private OnWorkerThreadTerminationHandler workerThreadTerminationHandler;
		private OnWriteFileHandler writeFileHandler;
		/// <summary>
		/// When set and reporting InvokeRequired, the Fire methods hand the handler to
		/// InvokeOnControl instead of calling it directly on the current thread.
		/// </summary>
		private System.Windows.Forms.Control hostControl;

		/// <summary>
		/// Raised through FireCanFileBeDeleted; its add and remove accessors show the lock-free
		/// pattern repeated for every event below.
		/// </summary>
		[System.ComponentModel.Description("Fires when the OS needs to know whether a file or directory can be deleted.")]
		public event OnCanFileBeDeletedHandler OnCanFileBeDeleted
		{
			add
			{
			    // Snapshot of the current delegate list; the loop below starts from it and retries
			    // when another thread changes the field first.
			    System.MulticastDelegate _oldValue = this.canFileBeDeletedHandler;
                System.MulticastDelegate _refValue;
                // Example: thread A reads null and builds h1, while thread B stores h2 in the
                // meantime; A's CompareExchange then returns h2, which differs from null, so A
                // loops again and stores h2 combined with h1 instead of overwriting B's change.
                do {
                	_refValue = (OnCanFileBeDeletedHandler)_oldValue;
                	OnCanFileBeDeletedHandler _newValue = (OnCanFileBeDeletedHandler)System.Delegate.Combine(_refValue, value);
                	// CompareExchange writes the new list only if the field still holds the
                	// snapshot, and it returns whatever the field held, which the loop condition
                	// compares by reference.
                	_oldValue = System.Threading.Interlocked.CompareExchange<OnCanFileBeDeletedHandler>(ref this.canFileBeDeletedHandler, _newValue, (OnCanFileBeDeletedHandler)_refValue);
                } while ((object)_oldValue != (object)_refValue);
			}
			remove
			{
				System.MulticastDelegate _oldValue = this.canFileBeDeletedHandler;
                System.MulticastDelegate _refValue;
                do {
                	_refValue = (OnCanFileBeDeletedHandler)_oldValue;
                	// Delegate.Remove drops the last matching occurrence of the value; removing a
                	// delegate that is not subscribed gives back the same list, so the swap
                	// succeeds with no change.
                	OnCanFileBeDeletedHandler _newValue = (OnCanFileBeDeletedHandler)System.Delegate.Remove(_refValue, value);
                    _oldValue = System.Threading.Interlocked.CompareExchange<OnCanFileBeDeletedHandler>(ref this.canFileBeDeletedHandler, _newValue, (OnCanFileBeDeletedHandler)_refValue);
                } while ((object)_oldValue != (object)_refValue);
			}
		}

  		/// <summary>
  		/// Called with one-element arrays as in/out cells; only index 0 is read and written, so
  		/// each array must hold at least one element.
  		/// </summary>
  		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public void FireCanFileBeDeleted(string fileName, long handleInfo, IntPtr[] fileContext, IntPtr[] handleContext, bool[] canBeDeleted, int[] resultCode)
		{
			// The field is read here and read again for the call below, so a handler removed
			// between those two reads would be seen as null at call time.
			if (this.canFileBeDeletedHandler != null)
			{
			    // The args object is filled from element 0 of each array, and the first field
			    // takes the value of engine.V().
			    System.EventArgs __e = new CbfsCanFileBeDeletedEventArgs();
  				((CbfsCanFileBeDeletedEventArgs)(object) __e).Y = this.engine.V();
  				((CbfsCanFileBeDeletedEventArgs)(object) __e).r = fileName;
			    ((CbfsCanFileBeDeletedEventArgs)(object) __e).U = handleInfo;
			    ((CbfsCanFileBeDeletedEventArgs)(object) __e).cyp= fileContext[0];
			    ((CbfsCanFileBeDeletedEventArgs)(object) __e).P= handleContext[0];
			    ((CbfsCanFileBeDeletedEventArgs)(object) __e).m= canBeDeleted[0];
			    ((CbfsCanFileBeDeletedEventArgs)(object) __e).M= resultCode[0];
				// Any exception from a handler is caught, so the copy-back below runs whether the
				// handlers finished normally or not.
				try
				{
					// If hostControl was never set, the handler always runs directly on the
					// calling thread.
					if ((this.hostControl != null) && this.hostControl.InvokeRequired)
					    InvokeOnControl(this.canFileBeDeletedHandler, (CbfsCanFileBeDeletedEventArgs) __e);
					else
				        this.canFileBeDeletedHandler(this, (CbfsCanFileBeDeletedEventArgs) __e);
	  			}
	  			catch (System.Exception ex)
				{
				    // The wrapped exception carries code -1 and the handler's message; RaiseError
				    // is called first and engine.O second.
				    BlockCiphers.CbfsException __exc = new BlockCiphers.CbfsException((System.Exception) ex, -1, "An unhandled error occurred in the CanFileBeDeleted event handler: " + ((System.Exception) ex).Message);
				    RaiseError((BlockCiphers.CbfsException) (object) __exc);
	    			this.engine.O((BlockCiphers.CbfsException) (object) __exc);
	  			}
			    // Values are copied back after a failure too, so anything a handler changed before
			    // throwing is still returned to the caller.
			    fileContext[0] = ((CbfsCanFileBeDeletedEventArgs)(object) __e).cyp;
			    handleContext[0] = ((CbfsCanFileBeDeletedEventArgs)(object) __e).P;
			    canBeDeleted[0] = ((CbfsCanFileBeDeletedEventArgs)(object) __e).m;
			    resultCode[0] = ((CbfsCanFileBeDeletedEventArgs)(object) __e).M;
			}
		}

		/// <summary>
		/// Raised through FireCleanupFile; add and remove use the same compare-and-swap retry loop
		/// as OnCanFileBeDeleted.
		/// </summary>
		[System.ComponentModel.Description("Fires when the OS needs to clean up a file.")]
		public event OnCleanupFileHandler OnCleanupFile
		{
			add
			{
				object _oldValue = this.cleanupFileHandler;
                object _refValue;
                do {
                	_refValue = (OnCleanupFileHandler)_oldValue;
                	OnCleanupFileHandler _newValue = (OnCleanupFileHandler)System.Delegate.Combine((OnCleanupFileHandler)_refValue, value);
                	_oldValue = System.Threading.Interlocked.CompareExchange<OnCleanupFileHandler>(ref this.cleanupFileHandler, _newValue, (OnCleanupFileHandler)_refValue);
                } while (_oldValue != _refValue);
			}
			remove
			{
				object _oldValue = this.cleanupFileHandler;
                object _refValue;
                do {
                	_refValue = (OnCleanupFileHandler)_oldValue;
                	OnCleanupFileHandler _newValue = (OnCleanupFileHandler)System.Delegate.Remove((OnCleanupFileHandler)_refValue, value);
                    _oldValue = System.Threading.Interlocked.CompareExchange<OnCleanupFileHandler>(ref this.cleanupFileHandler, _newValue, (OnCleanupFileHandler)_refValue);
                } while (_oldValue != _refValue);
			}
		}

  		/// <summary>
  		/// Unlike FireCanFileBeDeleted, the two contexts arrive as plain values, so only resultCode
  		/// is an in/out cell here.
  		/// </summary>
  		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public void FireCleanupFile(string fileName, long handleInfo, IntPtr fileContext, IntPtr handleContext, int[] resultCode)
		{
			// With no subscribers, resultCode[0] is left exactly as the caller passed it.
			if (this.cleanupFileHandler != null)
			{
			    System.EventArgs __e = new CbfsCleanupFileEventArgs();
  				((CbfsCleanupFileEventArgs)(object) __e).v = this.engine.V();
  				((CbfsCleanupFileEventArgs)(object) __e).m = fileName;
			    ((CbfsCleanupFileEventArgs)(object) __e).Q= handleInfo;
			    ((CbfsCleanupFileEventArgs)(object) __e).b= fileContext;
			    ((CbfsCleanupFileEventArgs)(object) __e).s= handleContext;
			    ((CbfsCleanupFileEventArgs)(object) __e).p= resultCode[0];
				// Same dispatch, wrapping and error reporting as FireCanFileBeDeleted, with the
				// CleanupFile event name used in the message.
				try
				{
					if ((this.hostControl != null) && this.hostControl.InvokeRequired)
					    InvokeOnControl(this.cleanupFileHandler, (CbfsCleanupFileEventArgs) __e);
					else
				        this.cleanupFileHandler(this, (CbfsCleanupFileEventArgs) __e);
	  			}
	  			catch (System.Exception ex)
				{
				    BlockCiphers.CbfsException __exc = new BlockCiphers.CbfsException((System.Exception) ex, -1, "An unhandled error occurred in the CleanupFile event handler: " + ((System.Exception) ex).Message);
				    RaiseError((BlockCiphers.CbfsException) (object) __exc);
	    			this.engine.O((BlockCiphers.CbfsException) (object) __exc);
	  			}
			    // Only the result code goes back; changes a handler makes to the context fields in
			    // the args are not returned to the caller.
			    resultCode[0] = ((CbfsCleanupFileEventArgs)(object) __e).p;
			}
		}

		/// <summary>
		/// Raised through FireCloseDirectoryEnumeration; the accessors keep the same retry loop
		/// with their casts spelled out.
		/// </summary>
		[System.ComponentModel.Description("Fires when the OS is finished enumerating a directory's contents.")]
		public event OnCloseDirectoryEnumerationHandler OnCloseDirectoryEnumeration
		{
			add
			{
			    object _oldValue = this.closeDirectoryEnumerationHandler;
                System.MulticastDelegate _refValue;
                do {
                	_refValue = (OnCloseDirectoryEnumerationHandler)_oldValue;
                	System.MulticastDelegate _newValue = (OnCloseDirectoryEnumerationHandler)System.Delegate.Combine(((OnCloseDirectoryEnumerationHandler) _refValue), value);
                	_oldValue = System.Threading.Interlocked.CompareExchange<OnCloseDirectoryEnumerationHandler>(ref this.closeDirectoryEnumerationHandler, ((OnCloseDirectoryEnumerationHandler) _newValue), ((OnCloseDirectoryEnumerationHandler) _refValue));
                } while ((object)((OnCloseDirectoryEnumerationHandler) _oldValue) != (object)((OnCloseDirectoryEnumerationHandler) _refValue));
			}
			remove
			{
			    System.MulticastDelegate _oldValue = this.closeDirectoryEnumerationHandler;
                System.MulticastDelegate _refValue;
                do {
                	_refValue = ((OnCloseDirectoryEnumerationHandler) _oldValue);
                	System.MulticastDelegate _newValue = (OnCloseDirectoryEnumerationHandler)System.Delegate.Remove(((OnCloseDirectoryEnumerationHandler) _refValue), value);
                    _oldValue = System.Threading.Interlocked.CompareExchange<OnCloseDirectoryEnumerationHandler>(ref this.closeDirectoryEnumerationHandler, ((OnCloseDirectoryEnumerationHandler) _newValue), ((OnCloseDirectoryEnumerationHandler) _refValue));
                } while ((object)((OnCloseDirectoryEnumerationHandler) _oldValue) != (object)((OnCloseDirectoryEnumerationHandler) _refValue));
			}
		}

  		/// <summary>
  		/// directoryContext and resultCode are in/out cells, while enumerationContext is passed in
  		/// by value and not returned.
  		/// </summary>
  		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public void FireCloseDirectoryEnumeration(string directoryName, IntPtr[] directoryContext, IntPtr enumerationContext, int[] resultCode)
		{
			// No subscribers leaves both cells as the caller passed them.
			if (this.closeDirectoryEnumerationHandler != null)
			{
			    System.EventArgs __e = new CbfsCloseDirectoryEnumerationEventArgs();
  				((CbfsCloseDirectoryEnumerationEventArgs)(object) __e).J = this.engine.V();
  				((CbfsCloseDirectoryEnumerationEventArgs)(object) __e).m = directoryName;
			    ((CbfsCloseDirectoryEnumerationEventArgs)(object) __e).P= directoryContext[0];
			    ((CbfsCloseDirectoryEnumerationEventArgs)(object) __e).l= enumerationContext;
			    ((CbfsCloseDirectoryEnumerationEventArgs)(object) __e).F= resultCode[0];
				try
				{
					if ((this.hostControl != null) && this.hostControl.InvokeRequired)
					    InvokeOnControl(this.closeDirectoryEnumerationHandler, (CbfsCloseDirectoryEnumerationEventArgs) __e);
					else
				        this.closeDirectoryEnumerationHandler(this, (CbfsCloseDirectoryEnumerationEventArgs) __e);
	  			}
	  			catch (System.Exception ex)
				{
				    BlockCiphers.CbfsException __exc = new BlockCiphers.CbfsException((System.Exception) ex, -1, "An unhandled error occurred in the CloseDirectoryEnumeration event handler: " + ((System.Exception) ex).Message);
				    RaiseError((BlockCiphers.CbfsException) (object) __exc);
	    			this.engine.O((BlockCiphers.CbfsException) (object) __exc);
	  			}
			    // Both the directory context and the result code are written back, so a handler
			    // can replace the context stored for the directory.
			    directoryContext[0] = ((CbfsCloseDirectoryEnumerationEventArgs)(object) __e).P;
			    resultCode[0] = ((CbfsCloseDirectoryEnumerationEventArgs)(object) __e).F;
			}
		}

		/// <summary>
		/// Raised through FireCloseFile with the same compare-and-swap accessors.
		/// </summary>
		[System.ComponentModel.Description("Fires when the OS needs to close a file.")]
		public event OnCloseFileHandler OnCloseFile
		{
			add
			{
				object _oldValue = this.closeFileHandler;
                object _refValue;
                do {
                	_refValue = (OnCloseFileHandler)_oldValue;
                	OnCloseFileHandler _newValue = (OnCloseFileHandler)System.Delegate.Combine((OnCloseFileHandler)_refValue, value);
                	_oldValue = System.Threading.Interlocked.CompareExchange<OnCloseFileHandler>(ref this.closeFileHandler, _newValue, (OnCloseFileHandler)_refValue);
                } while (_oldValue != _refValue);
			}
			// The loop compares the returned field value with the snapshot by reference, and a
			// mismatch means another thread changed the field in between, so it retries.
			remove
			{
			    object _oldValue = this.closeFileHandler;
                object _refValue;
                do {
                	_refValue = (OnCloseFileHandler)_oldValue;
                	System.MulticastDelegate _newValue = (OnCloseFileHandler)System.Delegate.Remove(((OnCloseFileHandler) _refValue), value);
                    _oldValue = System.Threading.Interlocked.CompareExchange<OnCloseFileHandler>(ref this.closeFileHandler, ((OnCloseFileHandler) _newValue), (OnCloseFileHandler)_refValue);
                } while ((object)((OnCloseFileHandler) _oldValue) != _refValue);
			}
		}

  		/// <summary>
  		/// deleteFile, handleInfo and both contexts arrive by value; resultCode is the only in/out
  		/// cell.
  		/// </summary>
  		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public void FireCloseFile(string fileName, bool deleteFile, long handleInfo, IntPtr fileContext, IntPtr handleContext, int[] resultCode)
		{
			// When nothing is subscribed, resultCode[0] stays as passed.
			if (this.closeFileHandler != null)
			{
			    System.EventArgs __e = new CbfsCloseFileEventArgs();
  				((CbfsCloseFileEventArgs)(object) __e).b = this.engine.V();
  				((CbfsCloseFileEventArgs)(object) __e).v = fileName;
			    ((CbfsCloseFileEventArgs)(object) __e).c= deleteFile;
			    ((CbfsCloseFileEventArgs)(object) __e).Y= handleInfo;
			    ((CbfsCloseFileEventArgs)(object) __e).cyq= fileContext;
			    ((CbfsCloseFileEventArgs)(object) __e).m= handleContext;
			    ((CbfsCloseFileEventArgs)(object) __e).Q= resultCode[0];
				try
				{
					if ((this.hostControl != null) && this.hostControl.InvokeRequired)
					    InvokeOnControl(this.closeFileHandler, (CbfsCloseFileEventArgs) __e);
					else
				        this.closeFileHandler(this, (CbfsCloseFileEventArgs) __e);
	  			}
	  			catch (System.Exception ex)
				{
				    BlockCiphers.CbfsException __exc = new BlockCiphers.CbfsException((System.Exception) ex, -1, "An unhandled error occurred in the CloseFile event handler: " + ((System.Exception) ex).Message);
				    RaiseError((BlockCiphers.CbfsException) (object) __exc);
	    			this.engine.O((BlockCiphers.CbfsException) (object) __exc);
	  			}
			    // Only the result code is copied back; any context change a handler makes stays
			    // inside the args object.
			    resultCode[0] = ((CbfsCloseFileEventArgs)(object) __e).Q;
			}
		}

		/// <summary>
		/// Raised through FireCloseHardLinksEnumeration; the accessors use the same
		/// compare-and-swap loop as the events above.
		/// </summary>
		[System.ComponentModel.Description("Fires when the OS is finished enumerating a file's hard links.")]
		public event OnCloseHardLinksEnumerationHandler OnCloseHardLinksEnumeration
		{
			add
			{
				System.MulticastDelegate _oldValue = this.closeHardLinksEnumerationHandler;
                System.MulticastDelegate _refValue;
                do {
                	_refValue = ((OnCloseHardLinksEnumerationHandler) _oldValue);
                	System.MulticastDelegate _newValue = (OnCloseHardLinksEnumerationHandler)System.Delegate.Combine(((OnCloseHardLinksEnumerationHandler) _refValue), value);
                	_oldValue = System.Threading.Interlocked.CompareExchange<OnCloseHardLinksEnumerationHandler>(ref this.closeHardLinksEnumerationHandler, ((OnCloseHardLinksEnumerationHandler) _newValue), ((OnCloseHardLinksEnumerationHandler) _refValue));
                } while ((object)((OnCloseHardLinksEnumerationHandler) _oldValue) != (object)((OnCloseHardLinksEnumerationHandler) _refValue));
			}
			remove
			{
				System.MulticastDelegate _oldValue = this.closeHardLinksEnumerationHandler;
                System.MulticastDelegate _refValue;
                do {
                	_refValue = ((OnCloseHardLinksEnumerationHandler) _oldValue);
                	System.MulticastDelegate _newValue = (OnCloseHardLinksEnumerationHandler)System.Delegate.Remove(((OnCloseHardLinksEnumerationHandler) _refValue), value);
                    _oldValue = System.Threading.Interlocked.CompareExchange<OnCloseHardLinksEnumerationHandler>(ref this.closeHardLinksEnumerationHandler, ((OnCloseHardLinksEnumerationHandler) _newValue), ((OnCloseHardLinksEnumerationHandler) _refValue));
                } while ((object)((OnCloseHardLinksEnumerationHandler) _oldValue) != (object)((OnCloseHardLinksEnumerationHandler) _refValue));
			}
		}

  		/// <summary>
  		/// fileContext, handleContext and resultCode are in/out cells; enumerationContext is passed
  		/// by value and not written back.
  		/// </summary>
  		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public void FireCloseHardLinksEnumeration(string fileName, long handleInfo, IntPtr[] fileContext, IntPtr[] handleContext, IntPtr enumerationContext, int[] resultCode)
		{
			// With no subscribers, none of the three cells is modified.
			if (this.closeHardLinksEnumerationHandler != null)
			{
			    System.EventArgs __e = new CbfsCloseHardLinksEnumerationEventArgs();
  				((CbfsCloseHardLinksEnumerationEventArgs)(object) __e).V = this.engine.V();
  				((CbfsCloseHardLinksEnumerationEventArgs)(object) __e).Q = fileName;
			    ((CbfsCloseHardLinksEnumerationEventArgs)(object) __e).U= handleInfo;
			    ((CbfsCloseHardLinksEnumerationEventArgs)(object) __e).M= fileContext[0];
			    ((CbfsCloseHardLinksEnumerationEventArgs)(object) __e).cyr= handleContext[0];
			    ((CbfsCloseHardLinksEnumerationEventArgs)(object) __e).F= enumerationContext;
			    ((CbfsCloseHardLinksEnumerationEventArgs)(object) __e).Y= resultCode[0];
				try
				{
					if ((this.hostControl != null) && this.hostControl.InvokeRequired)
					    InvokeOnControl(this.closeHardLinksEnumerationHandler, (CbfsCloseHardLinksEnumerationEventArgs) __e);
					else
				        this.closeHardLinksEnumerationHandler(this, (CbfsCloseHardLinksEnumerationEventArgs) __e);
	  			}
	  			catch (System.Exception ex)
				{
				    BlockCiphers.CbfsException __exc = new BlockCiphers.CbfsException((System.Exception) ex, -1, "An unhandled error occurred in the CloseHardLinksEnumeration event handler: " + ((System.Exception) ex).Message);
				    RaiseError((BlockCiphers.CbfsException) (object) __exc);
	    			this.engine.O((BlockCiphers.CbfsException) (object) __exc);
	  			}
			    // The three in/out values are copied back in parameter order, after a handler
			    // failure as well.
			    fileContext[0] = ((CbfsCloseHardLinksEnumerationEventArgs)(object) __e).M;
			    handleContext[0] = ((CbfsCloseHardLinksEnumerationEventArgs)(object) __e).cyr;
			    resultCode[0] = ((CbfsCloseHardLinksEnumerationEventArgs)(object) __e).Y;
			}
		}

		/// <summary>
		/// Raised through FireCloseNamedStreamsEnumeration with the same lock-free add and remove.
		/// </summary>
		[System.ComponentModel.Description("Fires when the OS is finished enumerating a file's named streams.")]
		public event OnCloseNamedStreamsEnumerationHandler OnCloseNamedStreamsEnumeration
		{
			add
			{
				System.MulticastDelegate _oldValue = this.closeNamedStreamsEnumerationHandler;
                System.MulticastDelegate _refValue;
                do {
                	_refValue = ((OnCloseNamedStreamsEnumerationHandler) _oldValue);
                	System.MulticastDelegate _newValue = (OnCloseNamedStreamsEnumerationHandler)System.Delegate.Combine(((OnCloseNamedStreamsEnumerationHandler) _refValue), value);
                	_oldValue = System.Threading.Interlocked.CompareExchange<OnCloseNamedStreamsEnumerationHandler>(ref this.closeNamedStreamsEnumerationHandler, ((OnCloseNamedStreamsEnumerationHandler) _newValue), ((OnCloseNamedStreamsEnumerationHandler) _refValue));
                } while ((object)((OnCloseNamedStreamsEnumerationHandler) _oldValue) != (object)((OnCloseNamedStreamsEnumerationHandler) _refValue));
			}
			remove
			{
			    System.MulticastDelegate _oldValue = this.closeNamedStreamsEnumerationHandler;
                System.MulticastDelegate _refValue;
                do {
                	_refValue = ((OnCloseNamedStreamsEnumerationHandler) _oldValue);
                	OnCloseNamedStreamsEnumerationHandler _newValue = (OnCloseNamedStreamsEnumerationHandler)System.Delegate.Remove(((OnCloseNamedStreamsEnumerationHandler) _refValue), value);
                    _oldValue = System.Threading.Interlocked.CompareExchange<OnCloseNamedStreamsEnumerationHandler>(ref this.closeNamedStreamsEnumerationHandler, _newValue, ((OnCloseNamedStreamsEnumerationHandler) _refValue));
                } while ((object)((OnCloseNamedStreamsEnumerationHandler) _oldValue) != (object)((OnCloseNamedStreamsEnumerationHandler) _refValue));
			}
		}

  		/// <summary>
  		/// Takes the same parameter shape as FireCloseHardLinksEnumeration: two context cells and a
  		/// result cell in/out, with the enumeration context passed by value.
  		/// </summary>
  		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public void FireCloseNamedStreamsEnumeration(string fileName, long handleInfo, IntPtr[] fileContext, IntPtr[] handleContext, IntPtr enumerationContext, int[] resultCode)
		{
			// No subscribers leaves every cell unchanged.
			if (this.closeNamedStreamsEnumerationHandler != null)
			{
			    System.EventArgs __e = new CbfsCloseNamedStreamsEnumerationEventArgs();
  				((CbfsCloseNamedStreamsEnumerationEventArgs)(object) __e).b = this.engine.V();
  				((CbfsCloseNamedStreamsEnumerationEventArgs)(object) __e).s = fileName;
			    ((CbfsCloseNamedStreamsEnumerationEventArgs)(object) __e).M= handleInfo;
			    ((CbfsCloseNamedStreamsEnumerationEventArgs)(object) __e).Q= fileContext[0];
			    ((CbfsCloseNamedStreamsEnumerationEventArgs)(object) __e).O= handleContext[0];
			    ((CbfsCloseNamedStreamsEnumerationEventArgs)(object) __e).y= enumerationContext;
			    ((CbfsCloseNamedStreamsEnumerationEventArgs)(object) __e).cys= resultCode[0];
				try
				{
					if ((this.hostControl != null) && this.hostControl.InvokeRequired)
					    InvokeOnControl(this.closeNamedStreamsEnumerationHandler, (CbfsCloseNamedStreamsEnumerationEventArgs) __e);
					else
				        this.closeNamedStreamsEnumerationHandler(this, (CbfsCloseNamedStreamsEnumerationEventArgs) __e);
	  			}
	  			catch (System.Exception ex)
				{
				    BlockCiphers.CbfsException __exc = new BlockCiphers.CbfsException((System.Exception) ex, -1, "An unhandled error occurred in the CloseNamedStreamsEnumeration event handler: " + ((System.Exception) ex).Message);
				    RaiseError((BlockCiphers.CbfsException) (object) __exc);
	    			this.engine.O((BlockCiphers.CbfsException) (object) __exc);
	  			}
			    // The file context, handle context and result code are written back;
			    // enumerationContext is not.
			    fileContext[0] = ((CbfsCloseNamedStreamsEnumerationEventArgs)(object) __e).Q;
			    handleContext[0] = ((CbfsCloseNamedStreamsEnumerationEventArgs)(object) __e).O;
			    resultCode[0] = ((CbfsCloseNamedStreamsEnumerationEventArgs)(object) __e).cys;
			}
		}

		/// <summary>
		/// Raised through FireCloseQuotasEnumeration; add and remove keep the compare-and-swap
		/// retry pattern.
		/// </summary>
		[System.ComponentModel.Description("Fires when the OS is finished reading or updating quota information.")]
		public event OnCloseQuotasEnumerationHandler OnCloseQuotasEnumeration
		{
			add
			{
			    object _oldValue = this.closeQuotasEnumerationHandler;
                object _refValue;
                do {
                	_refValue = ((OnCloseQuotasEnumerationHandler) _oldValue);
                	System.MulticastDelegate _newValue = (OnCloseQuotasEnumerationHandler)System.Delegate.Combine(((OnCloseQuotasEnumerationHandler) _refValue), value);
                	_oldValue = System.Threading.Interlocked.CompareExchange<OnCloseQuotasEnumerationHandler>(ref this.closeQuotasEnumerationHandler, ((OnCloseQuotasEnumerationHandler) _newValue), ((OnCloseQuotasEnumerationHandler) _refValue));
                } while ((object)((OnCloseQuotasEnumerationHandler) _oldValue) != (object)((OnCloseQuotasEnumerationHandler) _refValue));
			}
			remove
			{
				object _oldValue = this.closeQuotasEnumerationHandler;
                object _refValue;
                do {
                	_refValue = ((OnCloseQuotasEnumerationHandler) _oldValue);
                	System.MulticastDelegate _newValue = (OnCloseQuotasEnumerationHandler)System.Delegate.Remove(((OnCloseQuotasEnumerationHandler) _refValue), value);
                    _oldValue = System.Threading.Interlocked.CompareExchange<OnCloseQuotasEnumerationHandler>(ref this.closeQuotasEnumerationHandler, ((OnCloseQuotasEnumerationHandler) _newValue), ((OnCloseQuotasEnumerationHandler) _refValue));
                } while ((object)((OnCloseQuotasEnumerationHandler) _oldValue) != (object)((OnCloseQuotasEnumerationHandler) _refValue));
			}
		}

  		/// <summary>
  		/// Has no file or handle data; only the enumeration context comes in, and resultCode is the
  		/// single in/out cell.
  		/// </summary>
  		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public void FireCloseQuotasEnumeration(IntPtr enumerationContext, int[] resultCode)
		{
			// When no handler is attached, resultCode[0] keeps the caller's value.
			if (this.closeQuotasEnumerationHandler != null)
			{
			    System.EventArgs __e = new CbfsCloseQuotasEnumerationEventArgs();
  				((CbfsCloseQuotasEnumerationEventArgs)(object) __e).m = this.engine.V();
  				((CbfsCloseQuotasEnumerationEventArgs)(object) __e).M= enumerationContext;
			    ((CbfsCloseQuotasEnumerationEventArgs)(object) __e).J= resultCode[0];
				try
				{
					if ((this.hostControl != null) && this.hostControl.InvokeRequired)
					    InvokeOnControl(this.closeQuotasEnumerationHandler, (CbfsCloseQuotasEnumerationEventArgs) __e);
					else
				        this.closeQuotasEnumerationHandler(this, (CbfsCloseQuotasEnumerationEventArgs) __e);
	  			}
	  			catch (System.Exception ex)
				{
				    BlockCiphers.CbfsException __exc = new BlockCiphers.CbfsException((System.Exception) ex, -1, "An unhandled error occurred in the CloseQuotasEnumeration event handler: " + ((System.Exception) ex).Message);
				    RaiseError((BlockCiphers.CbfsException) (object) __exc);
	    			this.engine.O((BlockCiphers.CbfsException) (object) __exc);
	  			}
			    // The result code is returned even when the handler threw, after RaiseError and
			    // engine.O have run.
			    resultCode[0] = ((CbfsCloseQuotasEnumerationEventArgs)(object) __e).J;
			}
		}

		/// <summary>
		/// Its delegate list is stored in createFileHandler and changed only through these
		/// accessors.
		/// </summary>
		[System.ComponentModel.Description("Fires when the OS wants to create a file or directory.")]
		public event OnCreateFileHandler OnCreateFile
		{
			// Combine appends the new delegate after existing ones, so handlers run in
			// subscription order when the event fires.
			add
			{
				System.MulticastDelegate _oldValue = this.createFileHandler;
                object _refValue;
                do {
                	_refValue = ((OnCreateFileHandler) _oldValue);
                	System.MulticastDelegate _newValue = (OnCreateFileHandler)System.Delegate.Combine(((OnCreateFileHandler) _refValue), value);
                	_oldValue = System.Threading.Interlocked.CompareExchange<OnCreateFileHandler>(ref this.createFileHandler, ((OnCreateFileHandler) _newValue), ((OnCreateFileHandler) _refValue));
                } while ((object)((OnCreateFileHandler) _oldValue) != (object)((OnCreateFileHandler) _refValue));
			}
			// If a concurrent add or remove changes the field before the swap, CompareExchange
			// returns that newer list and the loop repeats Remove against it.
			remove
			{
				System.MulticastDelegate _oldValue = this.createFileHandler;
                object _refValue;
                do {
                	_refValue = ((OnCreateFileHandler) _oldValue);
                	System.MulticastDelegate _newValue = (OnCreateFileHandler)System.Delegate.Remove(((OnCreateFileHandler) _refValue), value);
                    _oldValue = System.Threading.Interlocked.CompareExchange<OnCreateFileHandler>(ref this.createFileHandler, ((OnCreateFileHandler) _newValue), ((OnCreateFileHandler) _refValue));
                } while ((object)((OnCreateFileHandler) _oldValue) != (object)((OnCreateFileHandler) _refValue));
			}
		}
	}
}
