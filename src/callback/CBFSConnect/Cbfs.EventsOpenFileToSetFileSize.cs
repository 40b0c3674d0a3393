/*
 * Turns calls from the engine into .NET events for opening, reading, renaming, resizing,
 * attribute, security and quota requests. Each Fire method returns at once when its handler field
 * is null; otherwise it copies its arguments into a new event-args object, taking in/out values
 * from element 0 of one-element arrays. It then runs the handler, directly or through
 * InvokeOnControl when a host control reports another thread, and afterwards writes the possibly
 * changed values back into those same slots. An exception from a handler is wrapped in a
 * CbfsException, passed to RaiseError and then to engine.ReturnSubmittedException, and the
 * write-back still runs. The event accessors update the handler fields with a compare-and-swap
 * loop instead of a lock.
 */
namespace callback.CBFSConnect
{
#region Imports

using System;
using System.ComponentModel;
using System.Windows.Forms;
#endregion

    /// <summary>
    /// <para>The class used to interface with the file system.</para>
    /// <para>The Cbfs class provides the main functionality of this toolkit.</para>
    /// </summary>
    public partial class Cbfs
    {
        #region Unwrapped Event Methods

        /// <summary>
        /// Runs the OpenFile handler and returns its answers through the array slots. fileContext,
        /// handleContext and resultCode each act as one in/out value at index 0, so the caller must
        /// pass arrays of at least one element. An empty array throws IndexOutOfRangeException
        /// while the args are built, before any handler runs and outside the try block. After the
        /// call the caller reads index 0 back, whether the handler set it or not.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireOpenFile(
            string fileName,
            int desiredAccess,
            int attributes,
            int shareMode,
            int NTCreateDisposition,
            int NTDesiredAccess,
            long fileInfo,
            long handleInfo,
            IntPtr[] fileContext,
            IntPtr[] handleContext,
            int[] resultCode)
        {
            // With no subscriber the method returns before touching any slot, so the caller keeps
            // exactly the values it passed in, including its own result code.
            if (openFileHandler == null)
                return;

            CbfsOpenFileEventArgs e = new CbfsOpenFileEventArgs();
            // RequestPathText takes the engine's connection id, not a file path; the file name
            // goes in separately on the next line.
            e.RequestPathText = engine.GetConnectionId();
            e.FileNameText = fileName;
            e.DesiredAccessValue = desiredAccess;
            e.AttributesValue = attributes;
            e.ShareModeValue = shareMode;
            e.NTCreateDispositionValue = NTCreateDisposition;
            e.NTDesiredAccessValue = NTDesiredAccess;
            e.FileInfoValue = fileInfo;
            e.HandleInfoValue = handleInfo;
            // The incoming context values are placed on the args so the handler can read what an
            // earlier call stored and replace it.
            e.FileContextPointer = fileContext[0];
            e.HandleContextPointer = handleContext[0];
            e.ResultCodeValue = resultCode[0];

            try
            {
                // When no host control is set, or the control is already on its own thread, the
                // handler is called directly on the engine's calling thread.
                if (hostControl != null && hostControl.InvokeRequired)
                {   //Running on non-UI thread.
                    // The handler and args go to InvokeOnControl rather than being called here, so
                    // the handler does not run on this thread.
                    InvokeOnControl(openFileHandler, e);
                }
                else
                {
                    // A direct call runs every subscriber of the multicast delegate in the order
                    // they were added; if one throws, the later ones are skipped and control goes
                    // to the catch block.
                    openFileHandler(this, e);
                }
            }
            catch (Exception ex)
            {
                // The -1 code and the message prefix mark the error as coming from the OpenFile
                // handler, with the original exception kept as the inner one.
                CbfsException exception = new CbfsException(ex, -1, "An unhandled error occurred in the OpenFile event handler: " + ex.Message);
                // The error is raised on the component first and only then handed to the engine,
                // so both see the same exception object.
                RaiseError(exception);
                engine.ReturnSubmittedException(exception);
            }

            // The write-back sits after the try/catch, so it also runs when the handler threw:
            // anything the handler set before the exception is returned, and resultCode keeps
            // whatever value e held, since the catch block does not change it.
            fileContext[0] = e.FileContextPointer;
            handleContext[0] = e.HandleContextPointer;
            resultCode[0] = e.ResultCodeValue;
        }

        /// <summary>
        /// Runs the QueryQuotas handler for one quota entry. SID and SIDOut are raw pointers passed
        /// on with their lengths; no buffer is copied here, so anything the handler writes through
        /// SIDOut lands directly in the caller's memory. quotaFound, the three quota amounts,
        /// enumerationContext and resultCode are one-element in/out slots read before and written
        /// after the handler.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireQueryQuotas(
            IntPtr SID,
            int SIDLength,
            int index,
            bool[] quotaFound,
            long[] quotaUsed,
            long[] quotaThreshold,
            long[] quotaLimit,
            IntPtr SIDOut,
            int SIDOutLength,
            IntPtr[] enumerationContext,
            int[] resultCode)
        {
            if (queryQuotasHandler == null)
                return;

            CbfsQueryQuotasEventArgs e = new CbfsQueryQuotasEventArgs();
            e.RequestPathText = engine.GetConnectionId();
            e.SIDPointer = SID;
            e.SIDLengthValue = SIDLength;
            e.IndexValue = index;
            e.QuotaFoundFlag = quotaFound[0];
            e.QuotaUsedValue = quotaUsed[0];
            e.QuotaThresholdValue = quotaThreshold[0];
            e.QuotaLimitValue = quotaLimit[0];
            e.SIDOutPointer = SIDOut;
            e.SIDOutLengthValue = SIDOutLength;
            // The enumeration context goes round trip, so the handler can keep its place between
            // successive calls that pass a different index.
            e.EnumerationContextPointer = enumerationContext[0];
            e.ResultCodeValue = resultCode[0];

            try
            {
                if (hostControl != null && hostControl.InvokeRequired)
                {   //Running on non-UI thread.
                    InvokeOnControl(queryQuotasHandler, e);
                }
                else
                {
                    queryQuotasHandler(this, e);
                }
            }
            catch (Exception ex)
            {
                CbfsException exception = new CbfsException(ex, -1, "An unhandled error occurred in the QueryQuotas event handler: " + ex.Message);
                RaiseError(exception);
                engine.ReturnSubmittedException(exception);
            }

            // Values are returned in the same order they were read. If the handler leaves
            // quotaFound false, the caller still gets the three amounts unchanged, either as
            // passed in or as the handler set them.
            quotaFound[0] = e.QuotaFoundFlag;
            quotaUsed[0] = e.QuotaUsedValue;
            quotaThreshold[0] = e.QuotaThresholdValue;
            quotaLimit[0] = e.QuotaLimitValue;
            enumerationContext[0] = e.EnumerationContextPointer;
            resultCode[0] = e.ResultCodeValue;
        }

        /// <summary>
        /// Runs the ReadFile handler. buffer and bytesToRead describe memory owned by the caller;
        /// only the pointer is handed on, and the handler reports how much it filled through
        /// bytesRead[0]. For example, a caller passing bytesRead[0] = 0 and a handler setting
        /// BytesReadValue to 4096 leaves bytesRead[0] at 4096 once this method returns.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireReadFile(
            string fileName,
            long position,
            IntPtr buffer,
            long bytesToRead,
            long[] bytesRead,
            long handleInfo,
            IntPtr[] fileContext,
            IntPtr[] handleContext,
            int[] resultCode)
        {
            if (readFileHandler == null)
                return;

            CbfsReadFileEventArgs e = new CbfsReadFileEventArgs();
            e.RequestPathText = engine.GetConnectionId();
            e.FileNameText = fileName;
            e.PositionValue = position;
            e.BufferPointer = buffer;
            e.BytesToReadValue = bytesToRead;
            // The initial bytesRead value is whatever the caller put in the slot; the handler sees
            // it before deciding on its own count.
            e.BytesReadValue = bytesRead[0];
            e.HandleInfoValue = handleInfo;
            e.FileContextPointer = fileContext[0];
            e.HandleContextPointer = handleContext[0];
            e.ResultCodeValue = resultCode[0];

            try
            {
                if (hostControl != null && hostControl.InvokeRequired)
                {   //Running on non-UI thread.
                    InvokeOnControl(readFileHandler, e);
                }
                else
                {
                    readFileHandler(this, e);
                }
            }
            catch (Exception ex)
            {
                CbfsException exception = new CbfsException(ex, -1, "An unhandled error occurred in the ReadFile event handler: " + ex.Message);
                RaiseError(exception);
                engine.ReturnSubmittedException(exception);
            }

            // The byte count is copied back first, with the contexts and result code, even after a
            // handler exception, so a partial count set before the throw reaches the caller.
            bytesRead[0] = e.BytesReadValue;
            fileContext[0] = e.FileContextPointer;
            handleContext[0] = e.HandleContextPointer;
            resultCode[0] = e.ResultCodeValue;
        }

        /// <summary>
        /// Runs the RenameOrMoveFile handler with the old and new names. Only fileContext and
        /// resultCode are in/out here; unlike the other file calls there is no handle context or
        /// handle info.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireRenameOrMoveFile(
            string fileName,
            string newFileName,
            IntPtr[] fileContext,
            int[] resultCode)
        {
            if (renameOrMoveFileHandler == null)
                return;

            CbfsRenameOrMoveFileEventArgs e = new CbfsRenameOrMoveFileEventArgs();
            e.RequestPathText = engine.GetConnectionId();
            e.FileNameText = fileName;
            e.NewFileNameText = newFileName;
            // The file context read here belongs to the source name; whatever the handler leaves
            // in it is returned in fileContext[0].
            e.FileContextPointer = fileContext[0];
            e.ResultCodeValue = resultCode[0];

            try
            {
                if (hostControl != null && hostControl.InvokeRequired)
                {   //Running on non-UI thread.
                    InvokeOnControl(renameOrMoveFileHandler, e);
                }
                else
                {
                    renameOrMoveFileHandler(this, e);
                }
            }
            catch (Exception ex)
            {
                CbfsException exception = new CbfsException(ex, -1, "An unhandled error occurred in the RenameOrMoveFile event handler: " + ex.Message);
                RaiseError(exception);
                engine.ReturnSubmittedException(exception);
            }

            fileContext[0] = e.FileContextPointer;
            resultCode[0] = e.ResultCodeValue;
        }

        /// <summary>
        /// Runs the SetAllocationSize handler with the requested allocation size, following the
        /// same read, invoke and write-back sequence as FireOpenFile, with fileContext,
        /// handleContext and resultCode as one-element in/out slots.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSetAllocationSize(
            string fileName,
            long allocationSize,
            long handleInfo,
            IntPtr[] fileContext,
            IntPtr[] handleContext,
            int[] resultCode)
        {
            if (setAllocationSizeHandler == null)
                return;

            CbfsSetAllocationSizeEventArgs e = new CbfsSetAllocationSizeEventArgs();
            e.RequestPathText = engine.GetConnectionId();
            e.FileNameText = fileName;
            // allocationSize is passed through unchanged; no range or sign check is made here, so
            // any checking is up to the handler.
            e.AllocationSizeValue = allocationSize;
            e.HandleInfoValue = handleInfo;
            e.FileContextPointer = fileContext[0];
            e.HandleContextPointer = handleContext[0];
            e.ResultCodeValue = resultCode[0];

            try
            {
                if (hostControl != null && hostControl.InvokeRequired)
                {   //Running on non-UI thread.
                    InvokeOnControl(setAllocationSizeHandler, e);
                }
                else
                {
                    setAllocationSizeHandler(this, e);
                }
            }
            catch (Exception ex)
            {
                CbfsException exception = new CbfsException(ex, -1, "An unhandled error occurred in the SetAllocationSize event handler: " + ex.Message);
                RaiseError(exception);
                engine.ReturnSubmittedException(exception);
            }

            fileContext[0] = e.FileContextPointer;
            handleContext[0] = e.HandleContextPointer;
            resultCode[0] = e.ResultCodeValue;
        }

        /// <summary>
        /// Runs the SetDefaultQuotaInfo handler for the whole volume rather than for a file, so
        /// there are no file or handle contexts and only resultCode comes back.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSetDefaultQuotaInfo(
            long defaultQuotaThreshold,
            long defaultQuotaLimit,
            long fileSystemControlFlags,
            int[] resultCode)
        {
            if (setDefaultQuotaInfoHandler == null)
                return;

            CbfsSetDefaultQuotaInfoEventArgs e = new CbfsSetDefaultQuotaInfoEventArgs();
            // The connection id is stored in VolumePathText here, where the per-file methods use
            // RequestPathText.
            e.VolumePathText = engine.GetConnectionId();
            e.DefaultQuotaThresholdValue = defaultQuotaThreshold;
            e.DefaultQuotaLimitValue = defaultQuotaLimit;
            e.FileSystemControlFlagsValue = fileSystemControlFlags;
            e.ResultCodeValue = resultCode[0];

            try
            {
                if (hostControl != null && hostControl.InvokeRequired)
                {   //Running on non-UI thread.
                    InvokeOnControl(setDefaultQuotaInfoHandler, e);
                }
                else
                {
                    setDefaultQuotaInfoHandler(this, e);
                }
            }
            catch (Exception ex)
            {
                CbfsException exception = new CbfsException(ex, -1, "An unhandled error occurred in the SetDefaultQuotaInfo event handler: " + ex.Message);
                RaiseError(exception);
                engine.ReturnSubmittedException(exception);
            }

            // Only the result code is copied back; changes the handler makes to the threshold,
            // limit or flags values on the args are not returned.
            resultCode[0] = e.ResultCodeValue;
        }

        /// <summary>
        /// Runs the SetFileAttributes handler with four timestamps and an attribute mask. The
        /// DateTime values are forwarded exactly as received, with no conversion or check on their
        /// values; file and handle contexts and the result code come back through their slots.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSetFileAttributes(
            string fileName,
            DateTime creationTime,
            DateTime lastAccessTime,
            DateTime lastWriteTime,
            DateTime changeTime,
            int attributes,
            long handleInfo,
            IntPtr[] fileContext,
            IntPtr[] handleContext,
            int[] resultCode)
        {
            if (setFileAttributesHandler == null)
                return;

            CbfsSetFileAttributesEventArgs e = new CbfsSetFileAttributesEventArgs();
            e.RequestPathText = engine.GetConnectionId();
            e.FileNameText = fileName;
            e.CreationTimeValue = creationTime;
            e.LastAccessTimeValue = lastAccessTime;
            e.LastWriteTimeValue = lastWriteTime;
            e.ChangeTimeValue = changeTime;
            e.AttributesValue = attributes;
            e.HandleInfoValue = handleInfo;
            // Contexts are read last among the inputs so the handler sees the state stored for
            // this file and handle alongside the new values.
            e.FileContextPointer = fileContext[0];
            e.HandleContextPointer = handleContext[0];
            e.ResultCodeValue = resultCode[0];

            try
            {
                if (hostControl != null && hostControl.InvokeRequired)
                {   //Running on non-UI thread.
                    InvokeOnControl(setFileAttributesHandler, e);
                }
                else
                {
                    setFileAttributesHandler(this, e);
                }
            }
            catch (Exception ex)
            {
                CbfsException exception = new CbfsException(ex, -1, "An unhandled error occurred in the SetFileAttributes event handler: " + ex.Message);
                RaiseError(exception);
                engine.ReturnSubmittedException(exception);
            }

            fileContext[0] = e.FileContextPointer;
            handleContext[0] = e.HandleContextPointer;
            resultCode[0] = e.ResultCodeValue;
        }

        /// <summary>
        /// Runs the SetFileSecurity handler. securityDescriptor is a raw pointer forwarded with its
        /// length, and securityInformation is forwarded as received, with no parsing here. Contexts
        /// and resultCode are returned through their one-element arrays as in the other file calls.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSetFileSecurity(
            string fileName,
            int securityInformation,
            IntPtr securityDescriptor,
            int length,
            long handleInfo,
            IntPtr[] fileContext,
            IntPtr[] handleContext,
            int[] resultCode)
        {
            if (setFileSecurityHandler == null)
                return;

            CbfsSetFileSecurityEventArgs e = new CbfsSetFileSecurityEventArgs();
            e.RequestPathText = engine.GetConnectionId();
            e.FileNameText = fileName;
            e.SecurityInformationValue = securityInformation;
            e.SecurityDescriptorPointer = securityDescriptor;
            // The length is passed with the pointer; the args carry no copy of the descriptor, so
            // the handler must read within that many bytes of the caller's memory.
            e.LengthValue = length;
            e.HandleInfoValue = handleInfo;
            e.FileContextPointer = fileContext[0];
            e.HandleContextPointer = handleContext[0];
            e.ResultCodeValue = resultCode[0];

            try
            {
                if (hostControl != null && hostControl.InvokeRequired)
                {   //Running on non-UI thread.
                    InvokeOnControl(setFileSecurityHandler, e);
                }
                else
                {
                    setFileSecurityHandler(this, e);
                }
            }
            catch (Exception ex)
            {
                CbfsException exception = new CbfsException(ex, -1, "An unhandled error occurred in the SetFileSecurity event handler: " + ex.Message);
                RaiseError(exception);
                engine.ReturnSubmittedException(exception);
            }

            fileContext[0] = e.FileContextPointer;
            handleContext[0] = e.HandleContextPointer;
            resultCode[0] = e.ResultCodeValue;
        }

        /// <summary>
        /// Runs the SetFileSize handler with the new size, using the same slot protocol as
        /// SetAllocationSize: contexts and result code in from index 0, handler call, then back to
        /// index 0.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSetFileSize(
            string fileName,
            long size,
            long handleInfo,
            IntPtr[] fileContext,
            IntPtr[] handleContext,
            int[] resultCode)
        {
            if (setFileSizeHandler == null)
                return;

            CbfsSetFileSizeEventArgs e = new CbfsSetFileSizeEventArgs();
            e.RequestPathText = engine.GetConnectionId();
            e.FileNameText = fileName;
            // size is forwarded as is, with no comparison to the file's current size.
            e.SizeValue = size;
            e.HandleInfoValue = handleInfo;
            e.FileContextPointer = fileContext[0];
            e.HandleContextPointer = handleContext[0];
            e.ResultCodeValue = resultCode[0];

            try
            {
                if (hostControl != null && hostControl.InvokeRequired)
                {   //Running on non-UI thread.
                    InvokeOnControl(setFileSizeHandler, e);
                }
                else
                {
                    setFileSizeHandler(this, e);
                }
            }
            catch (Exception ex)
            {
                CbfsException exception = new CbfsException(ex, -1, "An unhandled error occurred in the SetFileSize event handler: " + ex.Message);
                RaiseError(exception);
                engine.ReturnSubmittedException(exception);
            }

            // Written back after the try/catch, so the caller gets the handler's context and
            // result values even when the handler threw.
            fileContext[0] = e.FileContextPointer;
            handleContext[0] = e.HandleContextPointer;
            resultCode[0] = e.ResultCodeValue;
        }
        #endregion

        #region Public Events

        ///<summary>
        ///<para>Fires when the OS needs to read quota information.</para>
        ///</summary>
        [Description("Fires when the OS needs to read quota information.")]
        public event Cbfs.OnQueryQuotasHandler OnQueryQuotas
        {
            // Adds a subscriber without a lock: read the current delegate, build a combined one,
            // and publish it only if the field still holds what was read. If another thread
            // changed the field in between, CompareExchange returns that newer value, the test
            // fails, and the loop combines again on top of it, so no concurrent add or remove is
            // lost.
            add
            {
                Cbfs.OnQueryQuotasHandler current = queryQuotasHandler;
                Cbfs.OnQueryQuotasHandler previous;
                do
                {
                    previous = current;
                    // Delegate.Combine returns a new delegate and leaves previous unchanged, which
                    // lets the retry start from a fresh value; combining with a null value leaves
                    // the list as it was.
                    Cbfs.OnQueryQuotasHandler updated = (Cbfs.OnQueryQuotasHandler)System.Delegate.Combine(previous, value);
                    // The returned value is what the field held just before the exchange; it
                    // equals previous only when the swap took place.
                    current = System.Threading.Interlocked.CompareExchange(ref queryQuotasHandler, updated, previous);
                } while ((object)current != (object)previous);
            }
            // Removes a subscriber with the same retry loop. Delegate.Remove drops the last
            // matching entry and returns the list unchanged when the value is not in it; removing
            // the only entry yields null, after which FireQueryQuotas returns at once.
            remove
            {
                Cbfs.OnQueryQuotasHandler current = queryQuotasHandler;
                Cbfs.OnQueryQuotasHandler previous;
                do
                {
                    previous = current;
                    Cbfs.OnQueryQuotasHandler updated = (Cbfs.OnQueryQuotasHandler)System.Delegate.Remove(previous, value);
                    // Reference comparison of current and previous decides whether the swap
                    // happened; a changed field means another thread got in first and the removal
                    // is retried.
                    current = System.Threading.Interlocked.CompareExchange(ref queryQuotasHandler, updated, previous);
                } while ((object)current != (object)previous);
            }
        }

        ///<summary>
        ///<para>Fires when the OS needs to read data from an open file.</para>
        ///</summary>
        [Description("Fires when the OS needs to read data from an open file.")]
        public event Cbfs.OnReadFileHandler OnReadFile
        {
            // Same compare-and-swap add as OnQueryQuotas, applied to readFileHandler, the field
            // FireReadFile checks before building its args.
            add
            {
                Cbfs.OnReadFileHandler current = readFileHandler;
                Cbfs.OnReadFileHandler previous;
                do
                {
                    previous = current;
                    Cbfs.OnReadFileHandler updated = (Cbfs.OnReadFileHandler)System.Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref readFileHandler, updated, previous);
                } while ((object)current != (object)previous);
            }
            // Removing the last ReadFile subscriber leaves the field null, so FireReadFile then
            // returns without touching bytesRead or the other slots.
            remove
            {
                Cbfs.OnReadFileHandler current = readFileHandler;
                Cbfs.OnReadFileHandler previous;
                do
                {
                    previous = current;
                    Cbfs.OnReadFileHandler updated = (Cbfs.OnReadFileHandler)System.Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref readFileHandler, updated, previous);
                } while ((object)current != (object)previous);
            }
        }

        ///<summary>
        ///<para>Fires when the OS wants to rename or move a file or directory within the virtual filesystem.</para>
        ///</summary>
        [Description("Fires when the OS wants to rename or move a file or directory within the virtual filesystem.")]
        public event Cbfs.OnRenameOrMoveFileHandler OnRenameOrMoveFile
        {
            // Lock-free add for the rename handler; a thread that loses the race re-reads the
            // field and combines again.
            add
            {
                Cbfs.OnRenameOrMoveFileHandler current = renameOrMoveFileHandler;
                Cbfs.OnRenameOrMoveFileHandler previous;
                do
                {
                    previous = current;
                    Cbfs.OnRenameOrMoveFileHandler updated = (Cbfs.OnRenameOrMoveFileHandler)System.Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref renameOrMoveFileHandler, updated, previous);
                } while ((object)current != (object)previous);
            }
            // Lock-free removal for the rename handler; removing a delegate that was never added
            // leaves the list as it was.
            remove
            {
                Cbfs.OnRenameOrMoveFileHandler current = renameOrMoveFileHandler;
                Cbfs.OnRenameOrMoveFileHandler previous;
                do
                {
                    previous = current;
                    Cbfs.OnRenameOrMoveFileHandler updated = (Cbfs.OnRenameOrMoveFileHandler)System.Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref renameOrMoveFileHandler, updated, previous);
                } while ((object)current != (object)previous);
            }
        }

        ///<summary>
        ///<para>Fires when the OS needs to set a file's allocation size.</para>
        ///</summary>
        [Description("Fires when the OS needs to set a file's allocation size.")]
        public event Cbfs.OnSetAllocationSizeHandler OnSetAllocationSize
        {
            // Compare-and-swap add for setAllocationSizeHandler, matching the other event
            // accessors.
            add
            {
                Cbfs.OnSetAllocationSizeHandler current = setAllocationSizeHandler;
                Cbfs.OnSetAllocationSizeHandler previous;
                do
                {
                    previous = current;
                    Cbfs.OnSetAllocationSizeHandler updated = (Cbfs.OnSetAllocationSizeHandler)System.Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref setAllocationSizeHandler, updated, previous);
                } while ((object)current != (object)previous);
            }
            // Compare-and-swap removal for setAllocationSizeHandler; once the list is null,
            // FireSetAllocationSize returns before reading its array slots.
            remove
            {
                Cbfs.OnSetAllocationSizeHandler current = setAllocationSizeHandler;
                Cbfs.OnSetAllocationSizeHandler previous;
                do
                {
                    previous = current;
                    Cbfs.OnSetAllocationSizeHandler updated = (Cbfs.OnSetAllocationSizeHandler)System.Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref setAllocationSizeHandler, updated, previous);
                } while ((object)current != (object)previous);
            }
        }

        ///<summary>
        ///<para>Fires when the OS needs to set the virtual drive's default quota information.</para>
        ///</summary>
        [Description("Fires when the OS needs to set the virtual drive's default quota information.")]
        public event Cbfs.OnSetDefaultQuotaInfoHandler OnSetDefaultQuotaInfo
        {
            // Compare-and-swap add for the volume-wide default quota handler.
            add
            {
                Cbfs.OnSetDefaultQuotaInfoHandler current = setDefaultQuotaInfoHandler;
                Cbfs.OnSetDefaultQuotaInfoHandler previous;
                do
                {
                    previous = current;
                    Cbfs.OnSetDefaultQuotaInfoHandler updated = (Cbfs.OnSetDefaultQuotaInfoHandler)System.Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref setDefaultQuotaInfoHandler, updated, previous);
                } while ((object)current != (object)previous);
            }
            // Compare-and-swap removal for the default quota handler; a null result makes
            // FireSetDefaultQuotaInfo leave resultCode as the caller passed it.
            remove
            {
                Cbfs.OnSetDefaultQuotaInfoHandler current = setDefaultQuotaInfoHandler;
                Cbfs.OnSetDefaultQuotaInfoHandler previous;
                do
                {
                    previous = current;
                    Cbfs.OnSetDefaultQuotaInfoHandler updated = (Cbfs.OnSetDefaultQuotaInfoHandler)System.Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref setDefaultQuotaInfoHandler, updated, previous);
                } while ((object)current != (object)previous);
            }
        }

        ///<summary>
        ///<para>Fires when the OS needs to change the attributes of an open file or directory.</para>
        ///</summary>
        [Description("Fires when the OS needs to change the attributes of an open file or directory.")]
        public event Cbfs.OnSetFileAttributesHandler OnSetFileAttributes
        {
            // Compare-and-swap add for the attributes handler; subscribers run in the order they
            // were combined.
            add
            {
                Cbfs.OnSetFileAttributesHandler current = setFileAttributesHandler;
                Cbfs.OnSetFileAttributesHandler previous;
                do
                {
                    previous = current;
                    Cbfs.OnSetFileAttributesHandler updated = (Cbfs.OnSetFileAttributesHandler)System.Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref setFileAttributesHandler, updated, previous);
                } while ((object)current != (object)previous);
            }
            // Compare-and-swap removal for the attributes handler.
            remove
            {
                Cbfs.OnSetFileAttributesHandler current = setFileAttributesHandler;
                Cbfs.OnSetFileAttributesHandler previous;
                do
                {
                    previous = current;
                    Cbfs.OnSetFileAttributesHandler updated = (Cbfs.OnSetFileAttributesHandler)System.Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref setFileAttributesHandler, updated, previous);
                } while ((object)current != (object)previous);
            }
        }

        ///<summary>
        ///<para>Fires when the OS wants to change the Windows security attributes of a file or directory.</para>
        ///</summary>
        [Description("Fires when the OS wants to change the Windows security attributes of a file or directory.")]
        public event Cbfs.OnSetFileSecurityHandler OnSetFileSecurity
        {
            // Compare-and-swap add for the security handler used by FireSetFileSecurity.
            add
            {
                Cbfs.OnSetFileSecurityHandler current = setFileSecurityHandler;
                Cbfs.OnSetFileSecurityHandler previous;
                do
                {
                    previous = current;
                    Cbfs.OnSetFileSecurityHandler updated = (Cbfs.OnSetFileSecurityHandler)System.Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref setFileSecurityHandler, updated, previous);
                } while ((object)current != (object)previous);
            }
            // Compare-and-swap removal for the security handler.
            remove
            {
                Cbfs.OnSetFileSecurityHandler current = setFileSecurityHandler;
                Cbfs.OnSetFileSecurityHandler previous;
                do
                {
                    previous = current;
                    Cbfs.OnSetFileSecurityHandler updated = (Cbfs.OnSetFileSecurityHandler)System.Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref setFileSecurityHandler, updated, previous);
                } while ((object)current != (object)previous);
            }
        }

        ///<summary>
        ///<para>Fires when the OS needs to change the size of an open file.</para>
        ///</summary>
        [Description("Fires when the OS needs to change the size of an open file.")]
        public event Cbfs.OnSetFileSizeHandler OnSetFileSize
        {
            // Compare-and-swap add for the file size handler used by FireSetFileSize.
            add
            {
                Cbfs.OnSetFileSizeHandler current = setFileSizeHandler;
                Cbfs.OnSetFileSizeHandler previous;
                do
                {
                    previous = current;
                    Cbfs.OnSetFileSizeHandler updated = (Cbfs.OnSetFileSizeHandler)System.Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref setFileSizeHandler, updated, previous);
                } while ((object)current != (object)previous);
            }
            // Compare-and-swap removal for the file size handler.
            remove
            {
                Cbfs.OnSetFileSizeHandler current = setFileSizeHandler;
                Cbfs.OnSetFileSizeHandler previous;
                do
                {
                    previous = current;
                    Cbfs.OnSetFileSizeHandler updated = (Cbfs.OnSetFileSizeHandler)System.Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref setFileSizeHandler, updated, previous);
                } while ((object)current != (object)previous);
            }
        }

        ///<summary>
        ///<para>Fires when the OS needs to update quota information.</para>
        ///</summary>
        [Description("Fires when the OS needs to update quota information.")]
        public event Cbfs.OnSetQuotasHandler OnSetQuotas
        {
            // Compare-and-swap add for setQuotasHandler, following the same retry loop as the
            // other events.
            add
            {
                Cbfs.OnSetQuotasHandler current = setQuotasHandler;
                Cbfs.OnSetQuotasHandler previous;
                do
                {
                    previous = current;
                    Cbfs.OnSetQuotasHandler updated = (Cbfs.OnSetQuotasHandler)System.Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref setQuotasHandler, updated, previous);
                } while ((object)current != (object)previous);
            }
            // Compare-and-swap removal for setQuotasHandler; removing the last subscriber sets the
            // field back to null.
            remove
            {
                Cbfs.OnSetQuotasHandler current = setQuotasHandler;
                Cbfs.OnSetQuotasHandler previous;
                do
                {
                    previous = current;
                    Cbfs.OnSetQuotasHandler updated = (Cbfs.OnSetQuotasHandler)System.Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref setQuotasHandler, updated, previous);
                } while ((object)current != (object)previous);
            }
        }
        #endregion
    }
}
