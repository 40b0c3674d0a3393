/*
 * Dispatches native file-system callbacks to .NET event subscribers for create-file, hard-link
 * creation, deletion, reparse-point deletion, eject and three kinds of enumeration, and declares
 * the error event. Each Fire method returns at once when no subscriber is attached. Otherwise it
 * copies its arguments into a fresh event-args object, runs the handler through InvokeOnControl
 * when hostControl reports InvokeRequired or directly otherwise, and then writes the fields a
 * handler may change back into slot 0 of the caller's arrays. Exceptions from a handler are
 * wrapped in a CbfsException with code -1 and passed to RaiseError and then to engine.O, and the
 * copy-back still runs afterwards. Subscriptions are updated with lock-free compare-and-swap loops
 * on the private handler fields.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading;
using BlockCiphers;

namespace callback.CBFSConnect {
  // Event handler delegates and event dispatch of the component.

    public partial class Cbfs {

        /// <summary>
        /// Hands a create or open request to the OnCreateFile subscribers. fileContext,
        /// handleContext and resultCode are single-element in/out arrays: slot 0 is read into the
        /// event args before the handler runs and overwritten from them afterwards, so the caller
        /// sees any context pointer or result code the handler set. Each of these arrays must hold
        /// at least one element, or indexing throws before the handler is reached. The
        /// EditorBrowsable attribute hides it from IntelliSense, as it does the other Fire methods.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireCreateFile(string fileName, int desiredAccess, int attributes, int shareMode, int NTCreateDisposition, int NTDesiredAccess, long fileInfo, long handleInfo, IntPtr[] fileContext, IntPtr[] handleContext, int[] resultCode) {
            // With no subscriber the method returns before touching the arrays, so the caller's
            // fileContext, handleContext and resultCode keep whatever values it passed in.
            if (createFileHandler == null) return;
            CbfsCreateFileEventArgs e = new CbfsCreateFileEventArgs();
            {
                // The requestor token is taken from engine.V() at fire time rather than from a
                // parameter; the remaining fields mirror the arguments one to one.
                e.RequestorTokenText = engine.V();
                e.FileNameText = fileName;
                e.DesiredAccessValue = desiredAccess;
                e.AttributesValue = attributes;
                e.ShareModeValue = shareMode;
                e.NTCreateDispositionValue = NTCreateDisposition;
                e.NTDesiredAccessValue = NTDesiredAccess;
                e.FileInfoValue = fileInfo;
                e.HandleInfoValue = handleInfo;
                // Only slot 0 of each array is used; any extra elements are ignored both here and
                // in the copy-back.
                e.FileContextPointer = fileContext[0];
                e.HandleContextPointer = handleContext[0];
                e.ResultCodeValue = resultCode[0];
            }

            try {
                // InvokeRequired is true when the current thread is not the one that owns
                // hostControl's window handle; in that case the handler is routed through
                // InvokeOnControl, otherwise it runs synchronously on the calling thread. With
                // hostControl null the handler always runs on the calling thread.
                if (hostControl != null && hostControl.InvokeRequired) InvokeOnControl(createFileHandler, e);
                else createFileHandler(this, e);
            } catch (Exception ex) {
                // The wrapped exception keeps the original as its inner cause and uses -1 as its
                // code, and the message names the event so the failure can be told apart from the
                // other handlers' failures.
                CbfsException err = new CbfsException(ex, -1, "An unhandled error occurred in the CreateFile event handler: " + ex.Message);
                RaiseError(err);
                // The error goes first to RaiseError and then to engine.O; it is not rethrown, so
                // control always falls through to the copy-back below.
                engine.O(err);
            }
            // Copy-back runs even after a handler exception, so whatever the handler assigned
            // before throwing still reaches the caller. Input-only values such as fileName and
            // desiredAccess are not copied back.
            fileContext[0] = e.FileContextPointer;
            handleContext[0] = e.HandleContextPointer;
            resultCode[0] = e.ResultCodeValue;
        }

        /// <summary>
        /// Fires when the OS wants to create a new hard link to an existing file.
        /// </summary>
        [Description("Fires when the OS wants to create a new hard link to an existing file.")]
        public event OnCreateHardLinkHandler OnCreateHardLink {
            // Lock-free subscribe: read the field, build a combined delegate, and publish it only
            // if the field still holds the value that was read. If another thread changed it in
            // between, CompareExchange returns the newer value and the loop retries with it.
            // Example: threads A and B both read null; A swaps in its delegate; B's exchange fails
            // and returns A's delegate, so B retries and stores A+B.
            add {
                OnCreateHardLinkHandler current = createHardLinkHandler, previous;
                do {
                    previous = current;
                    // Delegate.Combine with a null previous simply returns value, so the first
                    // subscription stores the handler itself.
                    current = Interlocked.CompareExchange(ref createHardLinkHandler, (OnCreateHardLinkHandler)Delegate.Combine(previous, value), previous);
                } while (!ReferenceEquals(current, previous));
            }
            // Unsubscribe uses the same retry loop with Delegate.Remove; removing the last handler
            // yields null, which makes FireCreateHardLink return early.
            remove {
                OnCreateHardLinkHandler current = createHardLinkHandler, previous;
                do {
                    previous = current;
                    // Removing a delegate that was never added returns previous unchanged, so the
                    // exchange succeeds at once and nothing is altered.
                    current = Interlocked.CompareExchange(ref createHardLinkHandler, (OnCreateHardLinkHandler)Delegate.Remove(previous, value), previous);
                } while (!ReferenceEquals(current, previous));
            }
        }
        /// <summary>
        /// Signature that OnCreateHardLink subscribers must match; sender is the Cbfs instance that
        /// fired the event.
        /// </summary>
        public delegate void OnCreateHardLinkHandler(object sender, CbfsCreateHardLinkEventArgs e);
        /// <summary>
        /// Passes a hard-link request to subscribers, carrying the existing fileName and the new
        /// linkName. fileContext, handleContext and resultCode are read from slot 0 and written
        /// back to it, in the same way as in FireCreateFile.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireCreateHardLink(string fileName, string linkName, long handleInfo, IntPtr[] fileContext, IntPtr[] handleContext, int[] resultCode) {
            if (createHardLinkHandler == null) return;
            CbfsCreateHardLinkEventArgs e = new CbfsCreateHardLinkEventArgs();
            {
                e.RequestorTokenText = engine.V();
                e.FileNameText = fileName;
                e.LinkNameText = linkName;
                e.HandleInfoValue = handleInfo;
                e.FileContextPointer = fileContext[0];
                e.HandleContextPointer = handleContext[0];
                e.ResultCodeValue = resultCode[0];
            }

            try {
                // The thread choice matches FireCreateFile: the call is marshalled through
                // InvokeOnControl only when hostControl exists and requires invoke.
                if (hostControl != null && hostControl.InvokeRequired) InvokeOnControl(createHardLinkHandler, e);
                else createHardLinkHandler(this, e);
            } catch (Exception ex) {
                CbfsException err = new CbfsException(ex, -1, "An unhandled error occurred in the CreateHardLink event handler: " + ex.Message);
                RaiseError(err);
                engine.O(err);
            }
            // linkName and handleInfo are input-only; only the two contexts and the result code
            // return to the caller.
            fileContext[0] = e.FileContextPointer;
            handleContext[0] = e.HandleContextPointer;
            resultCode[0] = e.ResultCodeValue;
        }

        /// <summary>
        /// Fires when the OS needs to delete a file or directory.
        /// </summary>
        [Description("Fires when the OS needs to delete a file or directory.")]
        public event OnDeleteFileHandler OnDeleteFile {
            // Same compare-and-swap subscription loop as OnCreateHardLink, applied to
            // deleteFileHandler.
            add {
                OnDeleteFileHandler current = deleteFileHandler, previous;
                do {
                    previous = current;
                    current = Interlocked.CompareExchange(ref deleteFileHandler, (OnDeleteFileHandler)Delegate.Combine(previous, value), previous);
                } while (!ReferenceEquals(current, previous));
            }
            remove {
                OnDeleteFileHandler current = deleteFileHandler, previous;
                do {
                    previous = current;
                    current = Interlocked.CompareExchange(ref deleteFileHandler, (OnDeleteFileHandler)Delegate.Remove(previous, value), previous);
                } while (!ReferenceEquals(current, previous));
            }
        }
        /// <summary>
        /// Signature for OnDeleteFile subscribers.
        /// </summary>
        public delegate void OnDeleteFileHandler(object sender, CbfsDeleteFileEventArgs e);
        /// <summary>
        /// Raises OnDeleteFile for fileName. Unlike the create and hard-link paths there is no
        /// handle context here; only the file context and the result code travel in both
        /// directions.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireDeleteFile(string fileName, IntPtr[] fileContext, int[] resultCode) {
            if (deleteFileHandler == null) return;
            CbfsDeleteFileEventArgs e = new CbfsDeleteFileEventArgs();
            {
                e.RequestorTokenText = engine.V();
                e.FileNameText = fileName;
                e.FileContextPointer = fileContext[0];
                e.ResultCodeValue = resultCode[0];
            }
            
            // A throwing handler does not stop this method from returning normally; the error is
            // reported and the values in e are still copied back.
            try {
                if (hostControl != null && hostControl.InvokeRequired) InvokeOnControl(deleteFileHandler, e);
                else deleteFileHandler(this, e);
            } catch (Exception ex) {
                CbfsException err = new CbfsException(ex, -1, "An unhandled error occurred in the DeleteFile event handler: " + ex.Message);
                RaiseError(err);
                engine.O(err);
            }
            fileContext[0] = e.FileContextPointer;
            resultCode[0] = e.ResultCodeValue;
        }
        
        /// <summary>
        /// Fires when the OS wants to delete a reparse point from a file or directory.
        /// </summary>
        [Description("Fires when the OS wants to delete a reparse point from a file or directory.")]
        public event OnDeleteReparsePointHandler OnDeleteReparsePoint {
            // Compare-and-swap subscription for deleteReparsePointHandler; the loop ends only when
            // the exchange finds the field unchanged.
            add {
                OnDeleteReparsePointHandler current = deleteReparsePointHandler, previous;
                do {
                    previous = current;
                    current = Interlocked.CompareExchange(ref deleteReparsePointHandler, (OnDeleteReparsePointHandler)Delegate.Combine(previous, value), previous);
                } while (!ReferenceEquals(current, previous));
            }
            remove {
                OnDeleteReparsePointHandler current = deleteReparsePointHandler, previous;
                do {
                    previous = current;
                    current = Interlocked.CompareExchange(ref deleteReparsePointHandler, (OnDeleteReparsePointHandler)Delegate.Remove(previous, value), previous);
                } while (!ReferenceEquals(current, previous));
            }
        }
        /// <summary>
        /// Signature for OnDeleteReparsePoint subscribers.
        /// </summary>
        public delegate void OnDeleteReparsePointHandler(object sender, CbfsDeleteReparsePointEventArgs e);
        /// <summary>
        /// Raises OnDeleteReparsePoint. reparseBuffer and reparseBufferLength are handed to the
        /// args as a raw pointer and a length and are not copied back, so the handler works on the
        /// pointer itself.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireDeleteReparsePoint(string fileName, IntPtr reparseBuffer, int reparseBufferLength, long handleInfo, IntPtr[] fileContext, IntPtr[] handleContext, int[] resultCode) {
            if (deleteReparsePointHandler == null) return;
            CbfsDeleteReparsePointEventArgs e = new CbfsDeleteReparsePointEventArgs();
            {
                e.RequestorTokenText = engine.V();
                e.FileNameText = fileName;
                e.ReparseBufferPointer = reparseBuffer;
                e.ReparseBufferLengthValue = reparseBufferLength;
                e.HandleInfoValue = handleInfo;
                e.FileContextPointer = fileContext[0];
                e.HandleContextPointer = handleContext[0];
                e.ResultCodeValue = resultCode[0];
            }
            
            try {
                if (hostControl != null && hostControl.InvokeRequired) InvokeOnControl(deleteReparsePointHandler, e);
                else deleteReparsePointHandler(this, e);
            } catch (Exception ex) {
                CbfsException err = new CbfsException(ex, -1, "An unhandled error occurred in the DeleteReparsePoint event handler: " + ex.Message);
                RaiseError(err);
                engine.O(err);
            }
            // The two context pointers and the result code are returned; the buffer arguments are
            // not.
            fileContext[0] = e.FileContextPointer;
            handleContext[0] = e.HandleContextPointer;
            resultCode[0] = e.ResultCodeValue;
        }
        
        /// <summary>
        /// Fires when the media and virtual drive have been ejected.
        /// </summary>
        [Description("Fires when the media and virtual drive have been ejected.")]
        public event OnEjectedHandler OnEjected {
            // Same lock-free subscription loop as the other events, over ejectedHandler.
            add {
                OnEjectedHandler current = ejectedHandler, previous;
                do {
                    previous = current;
                    current = Interlocked.CompareExchange(ref ejectedHandler, (OnEjectedHandler)Delegate.Combine(previous, value), previous);
                } while (!ReferenceEquals(current, previous));
            }
            remove {
                OnEjectedHandler current = ejectedHandler, previous;
                do {
                    previous = current;
                    current = Interlocked.CompareExchange(ref ejectedHandler, (OnEjectedHandler)Delegate.Remove(previous, value), previous);
                } while (!ReferenceEquals(current, previous));
            }
        }
        public delegate void OnEjectedHandler(object sender, CbfsEjectedEventArgs e);
        /// <summary>
        /// Raises OnEjected. It carries no path or context, only the requestor token and the result
        /// code, so resultCode is the sole in/out array and must have at least one element.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireEjected(int[] resultCode) {
            if (ejectedHandler == null) return;
            CbfsEjectedEventArgs e = new CbfsEjectedEventArgs();
            {
                e.RequestorTokenText = engine.V();
                e.ResultCodeValue = resultCode[0];
            }
            
            try {
                if (hostControl != null && hostControl.InvokeRequired) InvokeOnControl(ejectedHandler, e);
                else ejectedHandler(this, e);
            } catch (Exception ex) {
                CbfsException err = new CbfsException(ex, -1, "An unhandled error occurred in the Ejected event handler: " + ex.Message);
                RaiseError(err);
                engine.O(err);
            }
            // This is the only value returned to the caller; a handler that does not set it leaves
            // the incoming code in place.
            resultCode[0] = e.ResultCodeValue;
        }
        
        /// <summary>
        /// Fires when the OS wants to enumerate a directory's contents.
        /// </summary>
        [Description("Fires when the OS wants to enumerate a directory's contents.")]
        public event OnEnumerateDirectoryHandler OnEnumerateDirectory {
            // Lock-free subscription over enumerateDirectoryHandler.
            add {
                OnEnumerateDirectoryHandler current = enumerateDirectoryHandler, previous;
                do {
                    previous = current;
                    current = Interlocked.CompareExchange(ref enumerateDirectoryHandler, (OnEnumerateDirectoryHandler)Delegate.Combine(previous, value), previous);
                } while (!ReferenceEquals(current, previous));
            }
            remove {
                OnEnumerateDirectoryHandler current = enumerateDirectoryHandler, previous;
                do {
                    previous = current;
                    current = Interlocked.CompareExchange(ref enumerateDirectoryHandler, (OnEnumerateDirectoryHandler)Delegate.Remove(previous, value), previous);
                } while (!ReferenceEquals(current, previous));
            }
        }
        /// <summary>
        /// Signature for OnEnumerateDirectory subscribers.
        /// </summary>
        public delegate void OnEnumerateDirectoryHandler(object sender, CbfsEnumerateDirectoryEventArgs e);
        /// <summary>
        /// Raises OnEnumerateDirectory, with room for one directory entry per call. directoryName,
        /// mask, caseSensitive, restart and handleInfo are inputs only. Each of the sixteen array
        /// parameters is a single-slot in/out value: a handler fills fileFound, the names, the four
        /// timestamps, the sizes, fileId, attributes and reparseTag for one entry and may replace
        /// the three context pointers. Every array needs at least one element, or the first short
        /// one throws IndexOutOfRangeException before the handler runs.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireEnumerateDirectory(string directoryName, string mask, bool caseSensitive, bool restart, bool[] fileFound, string[] fileName, string[] shortFileName, DateTime[] creationTime, DateTime[] lastAccessTime, DateTime[] lastWriteTime, DateTime[] changeTime, long[] size, long[] allocationSize, long[] fileId, long[] attributes, long[] reparseTag, long handleInfo, IntPtr[] directoryContext, IntPtr[] handleContext, IntPtr[] enumerationContext, int[] resultCode) {
            if (enumerateDirectoryHandler == null) return;
            CbfsEnumerateDirectoryEventArgs e = new CbfsEnumerateDirectoryEventArgs();
            {
                e.SearchPathText = engine.V();
                e.DirectoryNameText = directoryName;
                e.MaskText = mask;
                e.CaseSensitiveFlag = caseSensitive;
                e.RestartFlag = restart;
                // The caller's current slot-0 values seed the args, so a handler that leaves a
                // field alone returns it unchanged.
                e.FileFoundFlag = fileFound[0];
                e.FileNameText = fileName[0];
                e.ShortFileNameText = shortFileName[0];
                e.CreationTimeValue = creationTime[0];
                e.LastAccessTimeValue = lastAccessTime[0];
                e.LastWriteTimeValue = lastWriteTime[0];
                e.ChangeTimeValue = changeTime[0];
                e.SizeValue = size[0];
                e.AllocationSizeValue = allocationSize[0];
                e.FileIdValue = fileId[0];
                e.AttributesValue = attributes[0];
                e.ReparseTagValue = reparseTag[0];
                e.HandleInfoValue = handleInfo;
                e.DirectoryContextPointer = directoryContext[0];
                e.HandleContextPointer = handleContext[0];
                // enumerationContext is a third pointer, separate from the directory and handle
                // contexts, that round-trips through the caller's array on each call.
                e.EnumerationContextPointer = enumerationContext[0];
                e.ResultCodeValue = resultCode[0];
            }
            
            try {
                if (hostControl != null && hostControl.InvokeRequired) InvokeOnControl(enumerateDirectoryHandler, e);
                else enumerateDirectoryHandler(this, e);
            } catch (Exception ex) {
                CbfsException err = new CbfsException(ex, -1, "An unhandled error occurred in the EnumerateDirectory event handler: " + ex.Message);
                RaiseError(err);
                engine.O(err);
            }
            // Every array slot is refreshed from e, including after a handler exception.
            fileFound[0] = e.FileFoundFlag;
            fileName[0] = e.FileNameText;
            shortFileName[0] = e.ShortFileNameText;
            creationTime[0] = e.CreationTimeValue;
            lastAccessTime[0] = e.LastAccessTimeValue;
            lastWriteTime[0] = e.LastWriteTimeValue;
            changeTime[0] = e.ChangeTimeValue;
            size[0] = e.SizeValue;
            allocationSize[0] = e.AllocationSizeValue;
            fileId[0] = e.FileIdValue;
            attributes[0] = e.AttributesValue;
            reparseTag[0] = e.ReparseTagValue;
            directoryContext[0] = e.DirectoryContextPointer;
            handleContext[0] = e.HandleContextPointer;
            enumerationContext[0] = e.EnumerationContextPointer;
            resultCode[0] = e.ResultCodeValue;
        }
        
        /// <summary>
        /// Fires when the OS needs to enumerate a file's hard links.
        /// </summary>
        [Description("Fires when the OS needs to enumerate a file's hard links.")]
        public event OnEnumerateHardLinksHandler OnEnumerateHardLinks {
            // Compare-and-swap subscription over enumerateHardLinksHandler.
            add {
                OnEnumerateHardLinksHandler current = enumerateHardLinksHandler, previous;
                do {
                    previous = current;
                    current = Interlocked.CompareExchange(ref enumerateHardLinksHandler, (OnEnumerateHardLinksHandler)Delegate.Combine(previous, value), previous);
                } while (!ReferenceEquals(current, previous));
            }
            remove {
                OnEnumerateHardLinksHandler current = enumerateHardLinksHandler, previous;
                do {
                    previous = current;
                    current = Interlocked.CompareExchange(ref enumerateHardLinksHandler, (OnEnumerateHardLinksHandler)Delegate.Remove(previous, value), previous);
                } while (!ReferenceEquals(current, previous));
            }
        }
        /// <summary>
        /// Signature for OnEnumerateHardLinks subscribers.
        /// </summary>
        public delegate void OnEnumerateHardLinksHandler(object sender, CbfsEnumerateHardLinksEventArgs e);
        /// <summary>
        /// Raises OnEnumerateHardLinks, with room for one link per call: linkFound, linkName and
        /// parentId come back through slot 0 alongside the file, handle and enumeration contexts
        /// and the result code. fileName and handleInfo are input-only.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireEnumerateHardLinks(string fileName, bool[] linkFound, string[] linkName, long[] parentId, long handleInfo, IntPtr[] fileContext, IntPtr[] handleContext, IntPtr[] enumerationContext, int[] resultCode) {
            if (enumerateHardLinksHandler == null) return;
            CbfsEnumerateHardLinksEventArgs e = new CbfsEnumerateHardLinksEventArgs();
            {
                e.SourcePathText = engine.V();
                e.FileNameText = fileName;
                e.LinkFoundFlag = linkFound[0];
                e.LinkNameText = linkName[0];
                e.ParentIdValue = parentId[0];
                e.HandleInfoValue = handleInfo;
                e.FileContextPointer = fileContext[0];
                e.HandleContextPointer = handleContext[0];
                e.EnumerationContextPointer = enumerationContext[0];
                e.ResultCodeValue = resultCode[0];
            }
            
            try {
                if (hostControl != null && hostControl.InvokeRequired) InvokeOnControl(enumerateHardLinksHandler, e);
                else enumerateHardLinksHandler(this, e);
            } catch (Exception ex) {
                CbfsException err = new CbfsException(ex, -1, "An unhandled error occurred in the EnumerateHardLinks event handler: " + ex.Message);
                RaiseError(err);
                engine.O(err);
            }
            // Seven values return to the caller, matching the seven arrays read into e above.
            linkFound[0] = e.LinkFoundFlag;
            linkName[0] = e.LinkNameText;
            parentId[0] = e.ParentIdValue;
            fileContext[0] = e.FileContextPointer;
            handleContext[0] = e.HandleContextPointer;
            enumerationContext[0] = e.EnumerationContextPointer;
            resultCode[0] = e.ResultCodeValue;
        }
        
        /// <summary>
        /// Fires when the OS needs to enumerate a file's named streams.
        /// </summary>
        [Description("Fires when the OS needs to enumerate a file's named streams.")]
        public event OnEnumerateNamedStreamsHandler OnEnumerateNamedStreams {
            // Compare-and-swap subscription over enumerateNamedStreamsHandler.
            add {
                OnEnumerateNamedStreamsHandler current = enumerateNamedStreamsHandler, previous;
                do {
                    previous = current;
                    current = Interlocked.CompareExchange(ref enumerateNamedStreamsHandler, (OnEnumerateNamedStreamsHandler)Delegate.Combine(previous, value), previous);
                } while (!ReferenceEquals(current, previous));
            }
            remove {
                OnEnumerateNamedStreamsHandler current = enumerateNamedStreamsHandler, previous;
                do {
                    previous = current;
                    current = Interlocked.CompareExchange(ref enumerateNamedStreamsHandler, (OnEnumerateNamedStreamsHandler)Delegate.Remove(previous, value), previous);
                } while (!ReferenceEquals(current, previous));
            }
        }
        /// <summary>
        /// Signature for OnEnumerateNamedStreams subscribers.
        /// </summary>
        public delegate void OnEnumerateNamedStreamsHandler(object sender, CbfsEnumerateNamedStreamsEventArgs e);
        /// <summary>
        /// Raises OnEnumerateNamedStreams, with room for one stream per call: namedStreamFound,
        /// streamName, streamSize and streamAllocationSize return through slot 0 together with
        /// three context pointers and the result code.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireEnumerateNamedStreams(string fileName, bool[] namedStreamFound, string[] streamName, long[] streamSize, long[] streamAllocationSize, long handleInfo, IntPtr[] fileContext, IntPtr[] handleContext, IntPtr[] enumerationContext, int[] resultCode) {
            if (enumerateNamedStreamsHandler == null) return;
            CbfsEnumerateNamedStreamsEventArgs e = new CbfsEnumerateNamedStreamsEventArgs();
            {
                e.SourceNameText = engine.V();
                e.FileNameText = fileName;
                e.NamedStreamFoundFlag = namedStreamFound[0];
                e.StreamNameText = streamName[0];
                e.StreamSizeValue = streamSize[0];
                e.StreamAllocationSizeValue = streamAllocationSize[0];
                e.HandleInfoValue = handleInfo;
                e.FileContextPointer = fileContext[0];
                e.HandleContextPointer = handleContext[0];
                e.EnumerationContextPointer = enumerationContext[0];
                e.ResultCodeValue = resultCode[0];
            }
            
            try {
                if (hostControl != null && hostControl.InvokeRequired) InvokeOnControl(enumerateNamedStreamsHandler, e);
                else enumerateNamedStreamsHandler(this, e);
            } catch (Exception ex) {
                CbfsException err = new CbfsException(ex, -1, "An unhandled error occurred in the EnumerateNamedStreams event handler: " + ex.Message);
                RaiseError(err);
                engine.O(err);
            }
            // Each array is written independently from the matching field of e, so the order of
            // these assignments does not matter.
            namedStreamFound[0] = e.NamedStreamFoundFlag;
            streamName[0] = e.StreamNameText;
            streamSize[0] = e.StreamSizeValue;
            streamAllocationSize[0] = e.StreamAllocationSizeValue;
            fileContext[0] = e.FileContextPointer;
            handleContext[0] = e.HandleContextPointer;
            enumerationContext[0] = e.EnumerationContextPointer;
            resultCode[0] = e.ResultCodeValue;
        }
        
        /// <summary>
        /// Fires if an unhandled error occurs during an event.
        /// </summary>
        [Description("Fires if an unhandled error occurs during an event.")]
        public event OnErrorHandler OnError {
            // Same compare-and-swap loop, applied to errorHandler.
            add {
                OnErrorHandler current = errorHandler, previous;
                do {
                    previous = current;
                    current = Interlocked.CompareExchange(ref errorHandler, (OnErrorHandler)Delegate.Combine(previous, value), previous);
                } while (!ReferenceEquals(current, previous));
            }
            remove {
                OnErrorHandler current = errorHandler, previous;
                do {
                    previous = current;
                    current = Interlocked.CompareExchange(ref errorHandler, (OnErrorHandler)Delegate.Remove(previous, value), previous);
                } while (!ReferenceEquals(current, previous));
            }
        }
        /// <summary>
        /// Handlers receive a CBFSConnectError rather than the CbfsException built in the Fire
        /// methods' catch blocks.
        /// </summary>
        public delegate void OnErrorHandler(object sender, CBFSConnectError e);
    }
}
