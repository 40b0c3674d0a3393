/*
 * Connects native filesystem callbacks to .NET event handlers on the Cbfs component. Each event
 * keeps its subscribers in a private delegate field, and the add and remove accessors update that
 * field with a compare-and-swap loop, so subscribing needs no lock. Each Fire method checks that
 * field and, if it holds a handler, fills a new event-args object with the value of engine.V() and
 * the caller's inputs. It then runs the handler, directly or through InvokeOnControl, and wraps
 * any exception in a CbfsException. Values that go back to the caller travel in one-element
 * arrays: element 0 is read before the handler runs and overwritten from the event args afterward.
 */
using System;
using System.ComponentModel;
using BlockCiphers;

namespace callback.CBFSConnect {
  public partial class Cbfs : System.ComponentModel.Component, ICbfsComponent {

    #region callback fire methods

    /// <summary>
    /// Passes an error code and description to Error subscribers and gives nothing back to the
    /// caller. If the handler throws, the wrapped exception goes only to engine.O, not to
    /// RaiseError as in the other Fire methods.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FireError(int errorCode, string description) {
      // With no subscriber, nothing is built and the method returns at once.
      if (errorHandler != null) {
        // The args carry the value of engine.V() along with the code and description as they were
        // passed in.
        object e = new CbfsErrorEventArgs();
        ((CbfsErrorEventArgs)e).ErrorSourceText = engine.V();
        ((CbfsErrorEventArgs)e).ErrorCodeValue = errorCode;
        ((CbfsErrorEventArgs)e).DescriptionText = description;
        try {
          // InvokeRequired is true when the current thread does not own hostControl. In that case
          // the handler is routed through InvokeOnControl instead of being called on this thread.
          // With no hostControl, the handler always runs here.
          if (hostControl != null && hostControl.InvokeRequired) {
          InvokeOnControl(errorHandler, (CbfsErrorEventArgs)e);
        }
          else errorHandler(this, (CbfsErrorEventArgs)e);
        }
        catch (Exception e2) {
          // The message is a fixed prefix followed by e2.Message. For example, a handler that
          // throws "disk full" yields "An unhandled error occurred in the Error event handler:
          // disk full", with code -1.
          object x = new CbfsException(e2, -1, "An unhandled error occurred in the Error event handler: " + (e2).Message);
          engine.O((CbfsException)x);
        }
      }
    }

    /// <summary>
    /// Fires when the OS needs to flush an open file's data out to storage.
    /// </summary>
    [System.ComponentModel.Description("Fires when the OS needs to flush an open file's data out to storage.")]
    public event OnFlushFileHandler OnFlushFile {
      // Lock-free subscribe. Suppose thread A reads H1 and builds H1+X, while thread B swaps in
      // H1+Y first. CompareExchange then returns H1+Y, which is not H1, so A loops, rereads H1+Y
      // and stores H1+Y+X. Neither subscription is lost.
      add {
        System.MulticastDelegate initial;
        System.MulticastDelegate current;

        do {
          // Snapshot of the current chain. If it is null, Combine returns value itself, so the
          // first subscriber becomes the whole chain.
          initial = flushFileHandler;
          // Combine builds a new delegate and leaves initial untouched. Until the swap succeeds,
          // readers of flushFileHandler see only the old chain.
          current = (OnFlushFileHandler) System.Delegate.Combine(initial, value);
        } while ((object)initial !=
            (object)System.Threading.Interlocked.CompareExchange(ref flushFileHandler, 
            (OnFlushFileHandler)current, 
            (OnFlushFileHandler)initial));
      }

      // Delegate.Remove drops the last occurrence of value. Removing the only subscriber leaves
      // null, which makes FireFlushFile skip the event. Removing a delegate that was never added
      // leaves the chain unchanged.
      remove {
        System.MulticastDelegate initial;
        System.MulticastDelegate current;

        // Retries whenever another thread replaced flushFileHandler between this read and the
        // CompareExchange below.
        do {
          initial = flushFileHandler;
          current = (OnFlushFileHandler) System.Delegate.Remove(initial, value);
        } while ((object)initial !=
            (object)System.Threading.Interlocked.CompareExchange(ref flushFileHandler, 
            (OnFlushFileHandler)current, 
            (OnFlushFileHandler)initial));
      }
    }

    /// <summary>
    /// Passes the file name and file context pointer to OnFlushFile subscribers and returns the
    /// handler's result through resultCode[0]. fileName and fileContext are inputs only.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FireFlushFile(string fileName, IntPtr fileContext, int[] resultCode) {
      if (flushFileHandler != null) {
        // resultCode is indexed before the try. A null or empty array therefore throws straight to
        // the caller, and RaiseError is not reached.
        object e = new CbfsFlushFileEventArgs();
        ((CbfsFlushFileEventArgs)e).RequestPathText = engine.V();
        ((CbfsFlushFileEventArgs)e).FileNameText = fileName;
        ((CbfsFlushFileEventArgs)e).FileContextPointer = fileContext;
        ((CbfsFlushFileEventArgs)e).ResultCodeValue = resultCode[0];
        // The try covers only the handler call, so the copy-back below runs whether or not the
        // handler threw.
        try {
          if (hostControl != null && hostControl.InvokeRequired) {
          InvokeOnControl(flushFileHandler, (CbfsFlushFileEventArgs)e);
        }
          else flushFileHandler(this, (CbfsFlushFileEventArgs)e);
        }
        catch (Exception e2) {
          object x = new CbfsException((Exception)e2, -1, "An unhandled error occurred in the FlushFile event handler: " + (e2).Message);
          // The same wrapped exception goes first to RaiseError and then to engine.O.
          RaiseError((CbfsException)x);
          engine.O((CbfsException)x);
        }
        // The copy-back also runs after a handler exception, so a result the handler set before
        // throwing still reaches the caller. For example, if resultCode is {0} and the handler
        // sets ResultCodeValue to 5, resultCode[0] ends as 5.
        resultCode[0] = ((CbfsFlushFileEventArgs)e).ResultCodeValue;
      }
    }

    /// <summary>
    /// Fires when the virtual filesystem receives a non-standard request (filesystem control code).
    /// </summary>
    [System.ComponentModel.Description("Fires when the virtual filesystem receives a non-standard request (filesystem control code).")]
    public event OnFsctlHandler OnFsctl {
      // Same compare-and-swap subscription as OnFlushFile, applied to fsctlHandler.
      add {
        System.MulticastDelegate initial;
        System.MulticastDelegate current;

        do {
          initial = fsctlHandler;
          current = (OnFsctlHandler) System.Delegate.Combine(initial, value);
        } while ((object)initial !=
            (object)System.Threading.Interlocked.CompareExchange(ref fsctlHandler, 
            (OnFsctlHandler)current, 
            (OnFsctlHandler)initial));
      }

      // Removal retries until fsctlHandler is swapped from the exact chain this thread read.
      remove {
        System.MulticastDelegate initial;
        System.MulticastDelegate current;

        do {
          initial = fsctlHandler;
          current = (OnFsctlHandler) System.Delegate.Remove(initial, value);
        } while ((object)initial !=
            (object)System.Threading.Interlocked.CompareExchange(ref fsctlHandler, 
            (OnFsctlHandler)current, 
            (OnFsctlHandler)initial));
      }
    }

    /// <summary>
    /// Hands a control-code request to OnFsctl subscribers. code, both buffer pointers and both
    /// lengths are inputs only. bytesReturned, fileContext and resultCode are both read and written
    /// through element 0. The handler works on the memory behind outputBuffer directly.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FireFsctl(string fileName, int code, IntPtr inputBuffer, int inputBufferLength, IntPtr outputBuffer, int outputBufferLength, int[] bytesReturned, IntPtr[] fileContext, int[] resultCode) {
      // All three arrays are indexed before the try, so each must have at least one element.
      if (fsctlHandler != null) {
        object e = new CbfsFsctlEventArgs();
        ((CbfsFsctlEventArgs)e).RequestPathText = engine.V();
        ((CbfsFsctlEventArgs)e).FileNameText = fileName;
        ((CbfsFsctlEventArgs)e).CodeValue = code;
        ((CbfsFsctlEventArgs)e).InputBufferPointer = inputBuffer;
        ((CbfsFsctlEventArgs)e).InputBufferLengthValue = inputBufferLength;
        ((CbfsFsctlEventArgs)e).OutputBufferPointer = outputBuffer;
        ((CbfsFsctlEventArgs)e).OutputBufferLengthValue = outputBufferLength;
        ((CbfsFsctlEventArgs)e).BytesReturnedValue = bytesReturned[0];
        ((CbfsFsctlEventArgs)e).FileContextPointer = fileContext[0];
        ((CbfsFsctlEventArgs)e).ResultCodeValue = resultCode[0];
        try {
          if (hostControl != null && hostControl.InvokeRequired) {
          InvokeOnControl(fsctlHandler, (CbfsFsctlEventArgs)e);
        }
          else fsctlHandler(this, (CbfsFsctlEventArgs)e);
        }
        catch (Exception e2) {
          // The message names the Fsctl handler, so the source of the failure can be told apart in
          // RaiseError and engine.O.
          object x = new CbfsException((Exception)e2, -1, "An unhandled error occurred in the Fsctl event handler: " + (e2).Message);
          RaiseError((CbfsException)x);
          engine.O((CbfsException)x);
        }
        // The caller learns how much of outputBuffer the handler filled only from this value, as
        // the handler left it.
        bytesReturned[0] = ((CbfsFsctlEventArgs)e).BytesReturnedValue;
        // The handler may replace the file context pointer, and the caller receives the new
        // pointer here.
        fileContext[0] = ((CbfsFsctlEventArgs)e).FileContextPointer;
        resultCode[0] = ((CbfsFsctlEventArgs)e).ResultCodeValue;
      }
    }

    /// <summary>
    /// Fires when the OS needs the virtual drive's default quota information.
    /// </summary>
    [System.ComponentModel.Description("Fires when the OS needs the virtual drive's default quota information.")]
    public event OnGetDefaultQuotaInfoHandler OnGetDefaultQuotaInfo {
      // Same compare-and-swap subscription pattern, here on getDefaultQuotaInfoHandler.
      add {
        System.MulticastDelegate initial;
        System.MulticastDelegate current;

        do {
          initial = getDefaultQuotaInfoHandler;
          current = (OnGetDefaultQuotaInfoHandler) System.Delegate.Combine(initial, value);
        } while ((object)initial !=
            (object)System.Threading.Interlocked.CompareExchange(ref getDefaultQuotaInfoHandler, 
            (OnGetDefaultQuotaInfoHandler)current, 
            (OnGetDefaultQuotaInfoHandler)initial));
      }

      // Unsubscribing the last handler leaves getDefaultQuotaInfoHandler null, so
      // FireGetDefaultQuotaInfo then leaves all four arrays unchanged.
      remove {
        System.MulticastDelegate initial;
        System.MulticastDelegate current;

        do {
          initial = getDefaultQuotaInfoHandler;
          current = (OnGetDefaultQuotaInfoHandler) System.Delegate.Remove(initial, value);
        } while ((object)initial !=
            (object)System.Threading.Interlocked.CompareExchange(ref getDefaultQuotaInfoHandler, 
            (OnGetDefaultQuotaInfoHandler)current, 
            (OnGetDefaultQuotaInfoHandler)initial));
      }
    }

    /// <summary>
    /// The caller's current threshold, limit and control flags seed the args, and whatever the
    /// handler leaves replaces them. Unlike most Fire methods, the value of engine.V() goes into
    /// VolumePathText rather than RequestPathText.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FireGetDefaultQuotaInfo(long[] defaultQuotaThreshold, long[] defaultQuotaLimit, long[] fileSystemControlFlags, int[] resultCode) {
      // All four arrays must be non-empty, because each is read before the handler runs.
      if (getDefaultQuotaInfoHandler != null) {
        object e = new CbfsGetDefaultQuotaInfoEventArgs();
        ((CbfsGetDefaultQuotaInfoEventArgs)e).VolumePathText = engine.V();
        ((CbfsGetDefaultQuotaInfoEventArgs)e).DefaultQuotaThresholdValue = defaultQuotaThreshold[0];
        ((CbfsGetDefaultQuotaInfoEventArgs)e).DefaultQuotaLimitValue = defaultQuotaLimit[0];
        ((CbfsGetDefaultQuotaInfoEventArgs)e).FileSystemControlFlagsValue = fileSystemControlFlags[0];
        ((CbfsGetDefaultQuotaInfoEventArgs)e).ResultCodeValue = resultCode[0];
        try {
          if (hostControl != null && hostControl.InvokeRequired) {
          InvokeOnControl(getDefaultQuotaInfoHandler, (CbfsGetDefaultQuotaInfoEventArgs)e);
        }
          else getDefaultQuotaInfoHandler(this, (CbfsGetDefaultQuotaInfoEventArgs)e);
        }
        catch (Exception e2) {
          object x = new CbfsException((Exception)e2, -1, "An unhandled error occurred in the GetDefaultQuotaInfo event handler: " + (e2).Message);
          RaiseError((CbfsException)x);
          engine.O((CbfsException)x);
        }
        // A field the handler never sets comes back as it was seeded. For example, a threshold of
        // 1024 passed in stays 1024.
        defaultQuotaThreshold[0] = ((CbfsGetDefaultQuotaInfoEventArgs)e).DefaultQuotaThresholdValue;
        defaultQuotaLimit[0] = ((CbfsGetDefaultQuotaInfoEventArgs)e).DefaultQuotaLimitValue;
        fileSystemControlFlags[0] = ((CbfsGetDefaultQuotaInfoEventArgs)e).FileSystemControlFlagsValue;
        resultCode[0] = ((CbfsGetDefaultQuotaInfoEventArgs)e).ResultCodeValue;
      }
    }

    /// <summary>
    /// Fires when the OS needs information about a file or directory.
    /// </summary>
    [System.ComponentModel.Description("Fires when the OS needs information about a file or directory.")]
    public event OnGetFileInfoHandler OnGetFileInfo {
      // Compare-and-swap subscription for getFileInfoHandler, the same loop as the other events.
      add {
        System.MulticastDelegate initial;
        System.MulticastDelegate current;

        do {
          initial = getFileInfoHandler;
          current = (OnGetFileInfoHandler) System.Delegate.Combine(initial, value);
        } while ((object)initial !=
            (object)System.Threading.Interlocked.CompareExchange(ref getFileInfoHandler, 
            (OnGetFileInfoHandler)current, 
            (OnGetFileInfoHandler)initial));
      }

      // Removal loop for getFileInfoHandler. A concurrent add or remove forces a retry from a
      // fresh read.
      remove {
        System.MulticastDelegate initial;
        System.MulticastDelegate current;

        do {
          initial = getFileInfoHandler;
          current = (OnGetFileInfoHandler) System.Delegate.Remove(initial, value);
        } while ((object)initial !=
            (object)System.Threading.Interlocked.CompareExchange(ref getFileInfoHandler, 
            (OnGetFileInfoHandler)current, 
            (OnGetFileInfoHandler)initial));
      }
    }

    /// <summary>
    /// Of the fourteen parameters, only fileName is input only. The thirteen arrays each seed one
    /// args property and receive it back after the handler. Every array must therefore have at
    /// least one element, or the method throws before the handler runs.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FireGetFileInfo(string fileName, bool[] fileExists, DateTime[] creationTime, DateTime[] lastAccessTime, DateTime[] lastWriteTime, DateTime[] changeTime, long[] size, long[] allocationSize, long[] fileId, long[] attributes, int[] hardLinkCount, string[] shortFileName, string[] realFileName, int[] resultCode) {
      if (getFileInfoHandler != null) {
        object e = new CbfsGetFileInfoEventArgs();
        ((CbfsGetFileInfoEventArgs)e).RequestPathText = engine.V();
        ((CbfsGetFileInfoEventArgs)e).FileNameText = fileName;
        ((CbfsGetFileInfoEventArgs)e).FileExistsFlag = fileExists[0];
        ((CbfsGetFileInfoEventArgs)e).CreationTimeValue = creationTime[0];
        ((CbfsGetFileInfoEventArgs)e).LastAccessTimeValue = lastAccessTime[0];
        ((CbfsGetFileInfoEventArgs)e).LastWriteTimeValue = lastWriteTime[0];
        ((CbfsGetFileInfoEventArgs)e).ChangeTimeValue = changeTime[0];
        ((CbfsGetFileInfoEventArgs)e).SizeValue = size[0];
        ((CbfsGetFileInfoEventArgs)e).AllocationSizeValue = allocationSize[0];
        ((CbfsGetFileInfoEventArgs)e).FileIdValue = fileId[0];
        ((CbfsGetFileInfoEventArgs)e).AttributesValue = attributes[0];
        ((CbfsGetFileInfoEventArgs)e).HardLinkCountValue = hardLinkCount[0];
        ((CbfsGetFileInfoEventArgs)e).ShortFileNameText = shortFileName[0];
        ((CbfsGetFileInfoEventArgs)e).RealFileNameText = realFileName[0];
        ((CbfsGetFileInfoEventArgs)e).ResultCodeValue = resultCode[0];
        // The handler fills in whichever properties apply, and the rest keep the values seeded
        // from the caller.
        try {
          if (hostControl != null && hostControl.InvokeRequired) {
          InvokeOnControl(getFileInfoHandler, (CbfsGetFileInfoEventArgs)e);
        }
          else getFileInfoHandler(this, (CbfsGetFileInfoEventArgs)e);
        }
        catch (Exception e2) {
          object x = new CbfsException((Exception)e2, -1, "An unhandled error occurred in the GetFileInfo event handler: " + (e2).Message);
          RaiseError((CbfsException)x);
          engine.O((CbfsException)x);
        }
        // Copied back even if the handler threw partway. For example, a handler that sets
        // FileExistsFlag to true and SizeValue to 4096 before throwing still returns fileExists[0]
        // == true and size[0] == 4096.
        fileExists[0] = ((CbfsGetFileInfoEventArgs)e).FileExistsFlag;
        creationTime[0] = ((CbfsGetFileInfoEventArgs)e).CreationTimeValue;
        lastAccessTime[0] = ((CbfsGetFileInfoEventArgs)e).LastAccessTimeValue;
        lastWriteTime[0] = ((CbfsGetFileInfoEventArgs)e).LastWriteTimeValue;
        changeTime[0] = ((CbfsGetFileInfoEventArgs)e).ChangeTimeValue;
        size[0] = ((CbfsGetFileInfoEventArgs)e).SizeValue;
        allocationSize[0] = ((CbfsGetFileInfoEventArgs)e).AllocationSizeValue;
        fileId[0] = ((CbfsGetFileInfoEventArgs)e).FileIdValue;
        attributes[0] = ((CbfsGetFileInfoEventArgs)e).AttributesValue;
        hardLinkCount[0] = ((CbfsGetFileInfoEventArgs)e).HardLinkCountValue;
        // Both name strings are passed back as the handler left them, including null.
        shortFileName[0] = ((CbfsGetFileInfoEventArgs)e).ShortFileNameText;
        realFileName[0] = ((CbfsGetFileInfoEventArgs)e).RealFileNameText;
        resultCode[0] = ((CbfsGetFileInfoEventArgs)e).ResultCodeValue;
      }
    }

    /// <summary>
    /// Fires when the component needs to translate a file Id to a file or directory path.
    /// </summary>
    [System.ComponentModel.Description("Fires when the component needs to translate a file Id to a file or directory path.")]
    public event OnGetFileNameByFileIdHandler OnGetFileNameByFileId {
      // Compare-and-swap subscription for the id-to-path event.
      add {
        System.MulticastDelegate initial;
        System.MulticastDelegate current;

        do {
          initial = getFileNameByFileIdHandler;
          current = (OnGetFileNameByFileIdHandler) System.Delegate.Combine(initial, value);
        } while ((object)initial !=
            (object)System.Threading.Interlocked.CompareExchange(ref getFileNameByFileIdHandler, 
            (OnGetFileNameByFileIdHandler)current, 
            (OnGetFileNameByFileIdHandler)initial));
      }

      // Removal loop for getFileNameByFileIdHandler.
      remove {
        System.MulticastDelegate initial;
        System.MulticastDelegate current;

        do {
          initial = getFileNameByFileIdHandler;
          current = (OnGetFileNameByFileIdHandler) System.Delegate.Remove(initial, value);
        } while ((object)initial !=
            (object)System.Threading.Interlocked.CompareExchange(ref getFileNameByFileIdHandler, 
            (OnGetFileNameByFileIdHandler)current, 
            (OnGetFileNameByFileIdHandler)initial));
      }
    }

    /// <summary>
    /// Looks up a path for a file id. fileId is input only, while filePath and resultCode are read
    /// and written through element 0. Here e is typed as EventArgs instead of object, which makes
    /// no difference because every use casts it.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FireGetFileNameByFileId(long fileId, string[] filePath, int[] resultCode) {
      if (getFileNameByFileIdHandler != null) {
        System.EventArgs e = new CbfsGetFileNameByFileIdEventArgs();
        ((CbfsGetFileNameByFileIdEventArgs)e).RequestPathText = engine.V();
        ((CbfsGetFileNameByFileIdEventArgs)e).FileIdValue = fileId;
        ((CbfsGetFileNameByFileIdEventArgs)e).FilePathText = filePath[0];
        ((CbfsGetFileNameByFileIdEventArgs)e).ResultCodeValue = resultCode[0];
        try {
          if (hostControl != null && hostControl.InvokeRequired) {
          InvokeOnControl(getFileNameByFileIdHandler, (CbfsGetFileNameByFileIdEventArgs)e);
        }
          else getFileNameByFileIdHandler(this, (CbfsGetFileNameByFileIdEventArgs)e);
        }
        catch (Exception e2) {
          object x = new CbfsException((Exception)e2, -1, "An unhandled error occurred in the GetFileNameByFileId event handler: " + (e2).Message);
          RaiseError((CbfsException)x);
          engine.O((CbfsException)x);
        }
        // If the handler sets no path, the string seeded from filePath[0] comes back unchanged.
        filePath[0] = ((CbfsGetFileNameByFileIdEventArgs)e).FilePathText;
        resultCode[0] = ((CbfsGetFileNameByFileIdEventArgs)e).ResultCodeValue;
      }
    }

    /// <summary>
    /// Fires when the OS needs to read the Windows security attributes of a file or directory.
    /// </summary>
    [System.ComponentModel.Description("Fires when the OS needs to read the Windows security attributes of a file or directory.")]
    public event OnGetFileSecurityHandler OnGetFileSecurity {
      // Compare-and-swap subscription for getFileSecurityHandler.
      add {
        System.MulticastDelegate initial;
        System.MulticastDelegate current;

        do {
          initial = getFileSecurityHandler;
          current = (OnGetFileSecurityHandler) System.Delegate.Combine(initial, value);
        } while ((object)initial !=
            (object)System.Threading.Interlocked.CompareExchange(ref getFileSecurityHandler, 
            (OnGetFileSecurityHandler)current, 
            (OnGetFileSecurityHandler)initial));
      }

      // Removal loop for getFileSecurityHandler.
      remove {
        System.MulticastDelegate initial;
        System.MulticastDelegate current;

        do {
          initial = getFileSecurityHandler;
          current = (OnGetFileSecurityHandler) System.Delegate.Remove(initial, value);
        } while ((object)initial !=
            (object)System.Threading.Interlocked.CompareExchange(ref getFileSecurityHandler, 
            (OnGetFileSecurityHandler)current, 
            (OnGetFileSecurityHandler)initial));
      }
    }

    /// <summary>
    /// securityDescriptor points to a caller-supplied buffer of bufferLength bytes that the handler
    /// writes into directly. The handler reports the descriptor size through DescriptorLengthValue,
    /// which comes back in descriptorLength[0]. securityInformation and handleInfo are inputs only,
    /// while the file and handle context pointers are read and written.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FireGetFileSecurity(string fileName, int securityInformation, IntPtr securityDescriptor, int bufferLength, int[] descriptorLength, long handleInfo, IntPtr[] fileContext, IntPtr[] handleContext, int[] resultCode) {
      // The four arrays are indexed before the try, so each must have at least one element.
      if (getFileSecurityHandler != null) {
        System.EventArgs e = new CbfsGetFileSecurityEventArgs();
        ((CbfsGetFileSecurityEventArgs)e).RequestPathText = engine.V();
        ((CbfsGetFileSecurityEventArgs)e).FileNameText = fileName;
        ((CbfsGetFileSecurityEventArgs)e).SecurityInformationValue = securityInformation;
        ((CbfsGetFileSecurityEventArgs)e).SecurityDescriptorPointer = securityDescriptor;
        ((CbfsGetFileSecurityEventArgs)e).BufferLengthValue = bufferLength;
        ((CbfsGetFileSecurityEventArgs)e).DescriptorLengthValue = descriptorLength[0];
        ((CbfsGetFileSecurityEventArgs)e).HandleInfoValue = handleInfo;
        ((CbfsGetFileSecurityEventArgs)e).FileContextPointer = fileContext[0];
        ((CbfsGetFileSecurityEventArgs)e).HandleContextPointer = handleContext[0];
        ((CbfsGetFileSecurityEventArgs)e).ResultCodeValue = resultCode[0];
        try {
          if (hostControl != null && hostControl.InvokeRequired) {
          InvokeOnControl(getFileSecurityHandler, (CbfsGetFileSecurityEventArgs)e);
        }
          else getFileSecurityHandler(this, (CbfsGetFileSecurityEventArgs)e);
        }
        catch (Exception e2) {
          object x = new CbfsException((Exception)e2, -1, "An unhandled error occurred in the GetFileSecurity event handler: " + (e2).Message);
          RaiseError((CbfsException)x);
          engine.O((CbfsException)x);
        }
        // The size is returned as the handler set it, which lets the caller compare it with the
        // bufferLength it supplied.
        descriptorLength[0] = ((CbfsGetFileSecurityEventArgs)e).DescriptorLengthValue;
        // Both context pointers may be replaced by the handler, and the new values reach the
        // caller here.
        fileContext[0] = ((CbfsGetFileSecurityEventArgs)e).FileContextPointer;
        handleContext[0] = ((CbfsGetFileSecurityEventArgs)e).HandleContextPointer;
        resultCode[0] = ((CbfsGetFileSecurityEventArgs)e).ResultCodeValue;
      }
    }

    /// <summary>
    /// Fires when the OS wants to read a reparse point for a file or directory.
    /// </summary>
    [System.ComponentModel.Description("Fires when the OS wants to read a reparse point for a file or directory.")]
    public event OnGetReparsePointHandler OnGetReparsePoint {
      // Compare-and-swap subscription for getReparsePointHandler.
      add {
        System.MulticastDelegate initial;
        System.MulticastDelegate current;

        do {
          initial = getReparsePointHandler;
          current = (OnGetReparsePointHandler) System.Delegate.Combine(initial, value);
        } while ((object)initial !=
            (object)System.Threading.Interlocked.CompareExchange(ref getReparsePointHandler, 
            (OnGetReparsePointHandler)current, 
            (OnGetReparsePointHandler)initial));
      }

      // Removal loop for getReparsePointHandler.
      remove {
        System.MulticastDelegate initial;
        System.MulticastDelegate current;

        do {
          initial = getReparsePointHandler;
          current = (OnGetReparsePointHandler) System.Delegate.Remove(initial, value);
        } while ((object)initial !=
            (object)System.Threading.Interlocked.CompareExchange(ref getReparsePointHandler, 
            (OnGetReparsePointHandler)current, 
            (OnGetReparsePointHandler)initial));
      }
    }

    /// <summary>
    /// Unlike FireGetFileSecurity, the buffer length here is both read and written.
    /// reparseBufferLength[0] carries the buffer size in and the handler's value out. reparseBuffer
    /// and handleInfo are inputs only.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FireGetReparsePoint(string fileName, IntPtr reparseBuffer, int[] reparseBufferLength, long handleInfo, IntPtr[] fileContext, IntPtr[] handleContext, int[] resultCode) {
      if (getReparsePointHandler != null) {
        object e = new CbfsGetReparsePointEventArgs();
        ((CbfsGetReparsePointEventArgs)e).RequestPathText = engine.V();
        ((CbfsGetReparsePointEventArgs)e).FileNameText = fileName;
        ((CbfsGetReparsePointEventArgs)e).ReparseBufferPointer = reparseBuffer;
        ((CbfsGetReparsePointEventArgs)e).ReparseBufferLengthValue = reparseBufferLength[0];
        ((CbfsGetReparsePointEventArgs)e).HandleInfoValue = handleInfo;
        ((CbfsGetReparsePointEventArgs)e).FileContextPointer = fileContext[0];
        ((CbfsGetReparsePointEventArgs)e).HandleContextPointer = handleContext[0];
        ((CbfsGetReparsePointEventArgs)e).ResultCodeValue = resultCode[0];
        try {
          if (hostControl != null && hostControl.InvokeRequired) {
          InvokeOnControl(getReparsePointHandler, (CbfsGetReparsePointEventArgs)e);
        }
          else getReparsePointHandler(this, (CbfsGetReparsePointEventArgs)e);
        }
        catch (Exception e2) {
          object x = new CbfsException((Exception)e2, -1, "An unhandled error occurred in the GetReparsePoint event handler: " + (e2).Message);
          RaiseError((CbfsException)x);
          engine.O((CbfsException)x);
        }
        // The length comes back even after a handler exception, together with both context
        // pointers and the result code.
        reparseBufferLength[0] = ((CbfsGetReparsePointEventArgs)e).ReparseBufferLengthValue;
        fileContext[0] = ((CbfsGetReparsePointEventArgs)e).FileContextPointer;
        handleContext[0] = ((CbfsGetReparsePointEventArgs)e).HandleContextPointer;
        resultCode[0] = ((CbfsGetReparsePointEventArgs)e).ResultCodeValue;
      }
    }

    /// <summary>
    /// Fire when the component needs the volume Id.
    /// </summary>
    [System.ComponentModel.Description("Fire when the component needs the volume Id.")]
    public event OnGetVolumeIdHandler OnGetVolumeId {
      // Compare-and-swap subscription for getVolumeIdHandler.
      add {
        System.MulticastDelegate initial;
        System.MulticastDelegate current;

        do {
          initial = getVolumeIdHandler;
          current = (OnGetVolumeIdHandler) System.Delegate.Combine(initial, value);
        } while ((object)initial !=
            (object)System.Threading.Interlocked.CompareExchange(ref getVolumeIdHandler, 
            (OnGetVolumeIdHandler)current, 
            (OnGetVolumeIdHandler)initial));
      }

      // Removal loop for getVolumeIdHandler.
      remove {
        System.MulticastDelegate initial;
        System.MulticastDelegate current;

        do {
          initial = getVolumeIdHandler;
          current = (OnGetVolumeIdHandler) System.Delegate.Remove(initial, value);
        } while ((object)initial !=
            (object)System.Threading.Interlocked.CompareExchange(ref getVolumeIdHandler, 
            (OnGetVolumeIdHandler)current, 
            (OnGetVolumeIdHandler)initial));
      }
    }

    /// <summary>
    /// The caller's volumeId[0] seeds the args and is replaced by the handler's value. Like
    /// FireGetDefaultQuotaInfo, this method stores the value of engine.V() in VolumePathText.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FireGetVolumeId(int[] volumeId, int[] resultCode) {
      if (getVolumeIdHandler != null) {
        System.EventArgs e = new CbfsGetVolumeIdEventArgs();
        ((CbfsGetVolumeIdEventArgs)e).VolumePathText = engine.V();
        ((CbfsGetVolumeIdEventArgs)e).VolumeIdValue = volumeId[0];
        ((CbfsGetVolumeIdEventArgs)e).ResultCodeValue = resultCode[0];
        try {
          if (hostControl != null && hostControl.InvokeRequired) {
          InvokeOnControl(getVolumeIdHandler, (CbfsGetVolumeIdEventArgs)e);
        }
          else getVolumeIdHandler(this, (CbfsGetVolumeIdEventArgs)e);
        }
        catch (Exception e2) {
          object x = new CbfsException((Exception)e2, -1, "An unhandled error occurred in the GetVolumeId event handler: " + (e2).Message);
          RaiseError((CbfsException)x);
          engine.O((CbfsException)x);
        }
        // With no subscriber this line is not reached, so volumeId[0] keeps the caller's value.
        volumeId[0] = ((CbfsGetVolumeIdEventArgs)e).VolumeIdValue;
        resultCode[0] = ((CbfsGetVolumeIdEventArgs)e).ResultCodeValue;
      }
    }

    /// <summary>
    /// Fires when the OS needs the volume label.
    /// </summary>
    [System.ComponentModel.Description("Fires when the OS needs the volume label.")]
    public event OnGetVolumeLabelHandler OnGetVolumeLabel {
      // Compare-and-swap subscription for getVolumeLabelHandler. The first add replaces null with
      // value, and each later add appends to the chain.
      add {
        System.MulticastDelegate initial;
        System.MulticastDelegate current;

        do {
          initial = getVolumeLabelHandler;
          current = (OnGetVolumeLabelHandler) System.Delegate.Combine(initial, value);
        } while ((object)initial !=
            (object)System.Threading.Interlocked.CompareExchange(ref getVolumeLabelHandler, 
            (OnGetVolumeLabelHandler)current, 
            (OnGetVolumeLabelHandler)initial));
      }

      // Removal loop for getVolumeLabelHandler. Removing a handler that is not subscribed leaves
      // the field unchanged.
      remove {
        System.MulticastDelegate initial;
        System.MulticastDelegate current;

        do {
          initial = getVolumeLabelHandler;
          current = (OnGetVolumeLabelHandler) System.Delegate.Remove(initial, value);
        } while ((object)initial !=
            (object)System.Threading.Interlocked.CompareExchange(ref getVolumeLabelHandler, 
            (OnGetVolumeLabelHandler)current, 
            (OnGetVolumeLabelHandler)initial));
      }
    }

    #endregion
  }
}
