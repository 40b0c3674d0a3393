/*
 * Raises a set of filesystem callbacks on Cbfs and keeps their subscriber lists. A Fire method
 * does work only when a handler is attached. It fills an event-args object from its parameters,
 * using the value of engine.V() as the path, and calls the handler either through InvokeOnControl
 * or directly. It then writes the handler's outputs back into index 0 of its single-element array
 * parameters. A handler exception is wrapped in a CbfsException with code -1 and passed to
 * RaiseError and then engine.O, and the copy-back still runs; the event accessors update the
 * shared handler fields with a lock-free compare-and-swap loop.
 */
using System.Runtime.CompilerServices;

namespace callback.CBFSConnect
{
    public partial class Cbfs : System.ComponentModel.Component, BlockCiphers.ICbfsComponent
    {
        /// <summary>
        /// The array parameters act as in/out slots: index 0 is read before the handler runs and
        /// overwritten after it, so each array must hold at least one element or the indexing
        /// throws IndexOutOfRangeException. With no handler attached nothing is read or written, so
        /// buffer[0] and resultCode[0] keep the caller's values.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public void FireGetVolumeLabel(string[] buffer, int[] resultCode)
        {
            if (this.getVolumeLabelHandler != null)
            {
                CbfsGetVolumeLabelEventArgs eventArgs = new CbfsGetVolumeLabelEventArgs();
                // VolumePathText gets whatever engine.V() returns at call time; it is not one of
                // the parameters and is never copied back to the caller.
                eventArgs.VolumePathText = engine.V();
                // The caller's current buffer[0] is the starting text, so if the handler leaves
                // BufferText untouched the same string goes back into buffer[0] afterwards.
                eventArgs.BufferText = buffer[0];
                eventArgs.ResultCodeValue = resultCode[0];
                try
                {
                    // When hostControl is set and reports InvokeRequired, the same eventArgs
                    // object is passed through InvokeOnControl, so the handler's changes land in
                    // eventArgs on either path; with no hostControl the handler runs on the
                    // calling thread.
                    if (hostControl != null && hostControl.InvokeRequired)
                        this.InvokeOnControl(this.getVolumeLabelHandler, eventArgs);
                    else
                        this.getVolumeLabelHandler(this, eventArgs);
                }
                catch (System.Exception handlerException)
                {
                    // Any exception from the handler is caught here and does not leave the Fire
                    // method; the message is prefixed with the event name, and -1 is passed as the
                    // error code together with the handler's exception.
                    BlockCiphers.CbfsException error = new BlockCiphers.CbfsException(handlerException, -1, "An unhandled error occurred in the GetVolumeLabel event handler: " + handlerException.Message);
                    // RaiseError runs before engine.O, and both receive the same CbfsException
                    // object.
                    this.RaiseError(error);
                    engine.O(error);
                }
                // The copy-back sits after the try/catch. Even when the handler threw, the caller
                // receives whatever BufferText and ResultCodeValue held at that moment: either the
                // handler's partial changes or the original inputs.
                buffer[0] = eventArgs.BufferText;
                resultCode[0] = eventArgs.ResultCodeValue;
            }
        }

        /// <summary>
        /// objectId and extendedInformation are raw pointers passed with their lengths; they go
        /// into the args unchanged and are not read back, so only resultCode[0] is an output slot
        /// here.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public void FireGetVolumeObjectId(System.IntPtr objectId, int objectIdLength, System.IntPtr extendedInformation, int extendedInformationLength, int[] resultCode)
        {
            if (this.getVolumeObjectIdHandler != null)
            {
                CbfsGetVolumeObjectIdEventArgs eventArgs = new CbfsGetVolumeObjectIdEventArgs();
                // The path again comes from engine.V() and is the only value not taken from the
                // parameters.
                eventArgs.VolumePathText = engine.V();
                eventArgs.ObjectIdPointer = objectId;
                eventArgs.ObjectIdLengthValue = objectIdLength;
                eventArgs.ExtendedInformationPointer = extendedInformation;
                eventArgs.ExtendedInformationLengthValue = extendedInformationLength;
                eventArgs.ResultCodeValue = resultCode[0];
                try
                {
                    if (hostControl != null && hostControl.InvokeRequired)
                        this.InvokeOnControl(this.getVolumeObjectIdHandler, eventArgs);
                    else
                        this.getVolumeObjectIdHandler(this, eventArgs);
                }
                catch (System.Exception handlerException)
                {
                    // Same wrap-and-report path as the other Fire methods; only the event name in
                    // the message differs.
                    BlockCiphers.CbfsException error = new BlockCiphers.CbfsException(handlerException, -1, "An unhandled error occurred in the GetVolumeObjectId event handler: " + handlerException.Message);
                    this.RaiseError(error);
                    engine.O(error);
                }
                // Only the result code is written back; the pointer and length fields of eventArgs
                // are not read after the handler returns.
                resultCode[0] = eventArgs.ResultCodeValue;
            }
        }

        /// <summary>
        /// Subscription uses a compare-and-swap loop instead of a lock. Example: threads A and B
        /// both read null. B's CompareExchange stores hB first. A's CompareExchange then returns
        /// hB, which differs from A's previous value of null, so A loops, combines hB with hA and
        /// stores the two-entry list.
        /// </summary>
        [System.ComponentModel.Description("Fires when the OS needs the volume object Id and extended information.")]
        public event OnGetVolumeObjectIdHandler OnGetVolumeObjectId
        {
            add
            {
                // A snapshot of the field; each retry uses the value CompareExchange returned as
                // the next snapshot instead of rereading the field.
                OnGetVolumeObjectIdHandler current = this.getVolumeObjectIdHandler;
                OnGetVolumeObjectIdHandler previous;
                do
                {
                    previous = current;
                    // Delegate.Combine returns value alone when previous is null and returns
                    // previous when value is null, so subscribing null leaves the list as it was.
                    OnGetVolumeObjectIdHandler combined = (OnGetVolumeObjectIdHandler)System.Delegate.Combine(previous, value);
                    // CompareExchange stores combined only if the field still holds previous, and
                    // it returns the field's value from before the call either way.
                    current = System.Threading.Interlocked.CompareExchange(ref this.getVolumeObjectIdHandler, combined, previous);
                } while ((object)current != (object)previous);
            }
            remove
            {
                OnGetVolumeObjectIdHandler current = this.getVolumeObjectIdHandler;
                OnGetVolumeObjectIdHandler previous;
                do
                {
                    previous = current;
                    // Delegate.Remove drops the last matching occurrence of value from the
                    // invocation list and returns previous unchanged if value is not subscribed.
                    // Removing the only handler yields null, which makes FireGetVolumeObjectId
                    // skip the event.
                    OnGetVolumeObjectIdHandler remaining = (OnGetVolumeObjectIdHandler)System.Delegate.Remove(previous, value);
                    // As in add, a changed field makes the loop retry the removal against the
                    // newer list, so a concurrent subscription is not lost.
                    current = System.Threading.Interlocked.CompareExchange(ref this.getVolumeObjectIdHandler, remaining, previous);
                } while ((object)current != (object)previous);
            }
        }

        /// <summary>
        /// totalSectors and availableSectors are in/out long slots. Both reach the handler with the
        /// caller's current values and are written back afterwards without conversion, so a handler
        /// that sets neither returns them unchanged.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public void FireGetVolumeSize(long[] totalSectors, long[] availableSectors, int[] resultCode)
        {
            if (this.getVolumeSizeHandler != null)
            {
                CbfsGetVolumeSizeEventArgs eventArgs = new CbfsGetVolumeSizeEventArgs();
                eventArgs.VolumePathText = engine.V();
                eventArgs.TotalSectorsValue = totalSectors[0];
                eventArgs.AvailableSectorsValue = availableSectors[0];
                eventArgs.ResultCodeValue = resultCode[0];
                try
                {
                    if (hostControl != null && hostControl.InvokeRequired)
                        this.InvokeOnControl(this.getVolumeSizeHandler, eventArgs);
                    else
                        this.getVolumeSizeHandler(this, eventArgs);
                }
                catch (System.Exception handlerException)
                {
                    BlockCiphers.CbfsException error = new BlockCiphers.CbfsException(handlerException, -1, "An unhandled error occurred in the GetVolumeSize event handler: " + handlerException.Message);
                    this.RaiseError(error);
                    engine.O(error);
                }
                // Each slot is assigned independently, so if the handler updated only one value
                // before throwing, that partial update passes through to the caller.
                totalSectors[0] = eventArgs.TotalSectorsValue;
                availableSectors[0] = eventArgs.AvailableSectorsValue;
                resultCode[0] = eventArgs.ResultCodeValue;
            }
        }

        [System.ComponentModel.Description("Fires when the OS needs information about the virtual drive's capacity and free space.")]
        public event OnGetVolumeSizeHandler OnGetVolumeSize
        {
            // Same compare-and-swap subscription as OnGetVolumeObjectId, guarding
            // getVolumeSizeHandler, which FireGetVolumeSize checks for null.
            add
            {
                OnGetVolumeSizeHandler current = this.getVolumeSizeHandler;
                OnGetVolumeSizeHandler previous;
                do
                {
                    previous = current;
                    OnGetVolumeSizeHandler combined = (OnGetVolumeSizeHandler)System.Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.getVolumeSizeHandler, combined, previous);
                } while ((object)current != (object)previous);
            }
            remove
            {
                OnGetVolumeSizeHandler current = this.getVolumeSizeHandler;
                OnGetVolumeSizeHandler previous;
                do
                {
                    previous = current;
                    OnGetVolumeSizeHandler remaining = (OnGetVolumeSizeHandler)System.Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.getVolumeSizeHandler, remaining, previous);
                } while ((object)current != (object)previous);
            }
        }

        /// <summary>
        /// fileName and code are passed by value, and inputBuffer and outputBuffer are pointers
        /// passed unchanged with their lengths. Only bytesReturned[0] and resultCode[0] are read
        /// back.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public void FireIoctl(string fileName, int code, System.IntPtr inputBuffer, int inputBufferLength, System.IntPtr outputBuffer, int outputBufferLength, int[] bytesReturned, int[] resultCode)
        {
            if (this.ioctlHandler != null)
            {
                CbfsIoctlEventArgs eventArgs = new CbfsIoctlEventArgs();
                // RequestPathText comes from engine.V() and is separate from fileName, so the
                // handler receives both.
                eventArgs.RequestPathText = engine.V();
                eventArgs.FileNameText = fileName;
                eventArgs.CodeValue = code;
                eventArgs.InputBufferPointer = inputBuffer;
                eventArgs.InputBufferLengthValue = inputBufferLength;
                eventArgs.OutputBufferPointer = outputBuffer;
                eventArgs.OutputBufferLengthValue = outputBufferLength;
                eventArgs.BytesReturnedValue = bytesReturned[0];
                eventArgs.ResultCodeValue = resultCode[0];
                try
                {
                    if (hostControl != null && hostControl.InvokeRequired)
                        this.InvokeOnControl(this.ioctlHandler, eventArgs);
                    else
                        this.ioctlHandler(this, eventArgs);
                }
                catch (System.Exception handlerException)
                {
                    BlockCiphers.CbfsException error = new BlockCiphers.CbfsException(handlerException, -1, "An unhandled error occurred in the Ioctl event handler: " + handlerException.Message);
                    this.RaiseError(error);
                    engine.O(error);
                }
                // bytesReturned[0] is set from the args even when the handler threw, in which case
                // it may still hold the caller's starting value.
                bytesReturned[0] = eventArgs.BytesReturnedValue;
                resultCode[0] = eventArgs.ResultCodeValue;
            }
        }

        [System.ComponentModel.Description("Fires when the disk behind the virtual filesystem receives a non-standard request (I/O control code).")]
        public event OnIoctlHandler OnIoctl
        {
            // Same lock-free add as the other events, here on ioctlHandler.
            add
            {
                OnIoctlHandler current = this.ioctlHandler;
                OnIoctlHandler previous;
                do
                {
                    previous = current;
                    OnIoctlHandler combined = (OnIoctlHandler)System.Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.ioctlHandler, combined, previous);
                } while ((object)current != (object)previous);
            }
            remove
            {
                OnIoctlHandler current = this.ioctlHandler;
                OnIoctlHandler previous;
                do
                {
                    previous = current;
                    OnIoctlHandler remaining = (OnIoctlHandler)System.Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.ioctlHandler, remaining, previous);
                } while ((object)current != (object)previous);
            }
        }

        /// <summary>
        /// isEmpty[0] and directoryContext[0] are both in/out. The caller's current flag and
        /// context pointer reach the handler, and whatever the args hold afterwards replaces them.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public void FireIsDirectoryEmpty(string directoryName, bool[] isEmpty, System.IntPtr[] directoryContext, int[] resultCode)
        {
            if (this.isDirectoryEmptyHandler != null)
            {
                CbfsIsDirectoryEmptyEventArgs eventArgs = new CbfsIsDirectoryEmptyEventArgs();
                eventArgs.RequestPathText = engine.V();
                eventArgs.DirectoryNameText = directoryName;
                // The incoming flag is the caller's value, not a computed default, so a handler
                // that never sets IsEmptyFlag returns it unchanged.
                eventArgs.IsEmptyFlag = isEmpty[0];
                eventArgs.DirectoryContextPointer = directoryContext[0];
                eventArgs.ResultCodeValue = resultCode[0];
                try
                {
                    if (hostControl != null && hostControl.InvokeRequired)
                        this.InvokeOnControl(this.isDirectoryEmptyHandler, eventArgs);
                    else
                        this.isDirectoryEmptyHandler(this, eventArgs);
                }
                catch (System.Exception handlerException)
                {
                    BlockCiphers.CbfsException error = new BlockCiphers.CbfsException(handlerException, -1, "An unhandled error occurred in the IsDirectoryEmpty event handler: " + handlerException.Message);
                    this.RaiseError(error);
                    engine.O(error);
                }
                isEmpty[0] = eventArgs.IsEmptyFlag;
                // The context pointer is copied back as a plain IntPtr; nothing here frees or
                // takes ownership of the memory behind the old or new value.
                directoryContext[0] = eventArgs.DirectoryContextPointer;
                resultCode[0] = eventArgs.ResultCodeValue;
            }
        }

        [System.ComponentModel.Description("Fires when the OS needs to know whether a directory is empty.")]
        public event OnIsDirectoryEmptyHandler OnIsDirectoryEmpty
        {
            // Same compare-and-swap add, guarding isDirectoryEmptyHandler.
            add
            {
                OnIsDirectoryEmptyHandler current = this.isDirectoryEmptyHandler;
                OnIsDirectoryEmptyHandler previous;
                do
                {
                    previous = current;
                    OnIsDirectoryEmptyHandler combined = (OnIsDirectoryEmptyHandler)System.Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.isDirectoryEmptyHandler, combined, previous);
                } while ((object)current != (object)previous);
            }
            remove
            {
                OnIsDirectoryEmptyHandler current = this.isDirectoryEmptyHandler;
                OnIsDirectoryEmptyHandler previous;
                do
                {
                    previous = current;
                    OnIsDirectoryEmptyHandler remaining = (OnIsDirectoryEmptyHandler)System.Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.isDirectoryEmptyHandler, remaining, previous);
                } while ((object)current != (object)previous);
            }
        }

        /// <summary>
        /// byteOffset and length give the range, and exclusiveLock and failImmediately give the
        /// mode; these and handleInfo are passed by value and not returned. fileContext[0],
        /// handleContext[0] and resultCode[0] round-trip through the handler.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public void FireLockFile(string fileName, long byteOffset, long length, bool exclusiveLock, bool failImmediately, long handleInfo, System.IntPtr[] fileContext, System.IntPtr[] handleContext, int[] resultCode)
        {
            if (this.lockFileHandler != null)
            {
                CbfsLockFileEventArgs eventArgs = new CbfsLockFileEventArgs();
                eventArgs.RequestPathText = engine.V();
                eventArgs.FileNameText = fileName;
                eventArgs.ByteOffsetValue = byteOffset;
                eventArgs.LengthValue = length;
                eventArgs.ExclusiveLockFlag = exclusiveLock;
                eventArgs.FailImmediatelyFlag = failImmediately;
                eventArgs.HandleInfoValue = handleInfo;
                eventArgs.FileContextPointer = fileContext[0];
                eventArgs.HandleContextPointer = handleContext[0];
                eventArgs.ResultCodeValue = resultCode[0];
                try
                {
                    if (hostControl != null && hostControl.InvokeRequired)
                        this.InvokeOnControl(this.lockFileHandler, eventArgs);
                    else
                        this.lockFileHandler(this, eventArgs);
                }
                catch (System.Exception handlerException)
                {
                    BlockCiphers.CbfsException error = new BlockCiphers.CbfsException(handlerException, -1, "An unhandled error occurred in the LockFile event handler: " + handlerException.Message);
                    this.RaiseError(error);
                    engine.O(error);
                }
                // Both context slots are written back even if the handler changed neither, in
                // which case the same values are stored again.
                fileContext[0] = eventArgs.FileContextPointer;
                handleContext[0] = eventArgs.HandleContextPointer;
                resultCode[0] = eventArgs.ResultCodeValue;
            }
        }

        [System.ComponentModel.Description("Fires when the OS needs to lock a range of bytes in a file.")]
        public event OnLockFileHandler OnLockFile
        {
            // Same compare-and-swap add, guarding lockFileHandler.
            add
            {
                OnLockFileHandler current = this.lockFileHandler;
                OnLockFileHandler previous;
                do
                {
                    previous = current;
                    OnLockFileHandler combined = (OnLockFileHandler)System.Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.lockFileHandler, combined, previous);
                } while ((object)current != (object)previous);
            }
            remove
            {
                OnLockFileHandler current = this.lockFileHandler;
                OnLockFileHandler previous;
                do
                {
                    previous = current;
                    OnLockFileHandler remaining = (OnLockFileHandler)System.Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.lockFileHandler, remaining, previous);
                } while ((object)current != (object)previous);
            }
        }

        /// <summary>
        /// The narrowest Fire method here: only the path from engine.V() and resultCode[0] go in,
        /// and only the result code comes back.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public void FireMount(int[] resultCode)
        {
            if (this.mountHandler != null)
            {
                CbfsMountEventArgs eventArgs = new CbfsMountEventArgs();
                eventArgs.VolumePathText = engine.V();
                eventArgs.ResultCodeValue = resultCode[0];
                try
                {
                    if (hostControl != null && hostControl.InvokeRequired)
                        this.InvokeOnControl(this.mountHandler, eventArgs);
                    else
                        this.mountHandler(this, eventArgs);
                }
                catch (System.Exception handlerException)
                {
                    BlockCiphers.CbfsException error = new BlockCiphers.CbfsException(handlerException, -1, "An unhandled error occurred in the Mount event handler: " + handlerException.Message);
                    this.RaiseError(error);
                    engine.O(error);
                }
                // Written back after the catch, so the caller sees the handler's result code, or
                // its own starting value if the handler threw before setting one.
                resultCode[0] = eventArgs.ResultCodeValue;
            }
        }

        [System.ComponentModel.Description("Fires after the component mounts media into the virtual drive, making it available.")]
        public event OnMountHandler OnMount
        {
            // Same compare-and-swap add, guarding mountHandler.
            add
            {
                OnMountHandler current = this.mountHandler;
                OnMountHandler previous;
                do
                {
                    previous = current;
                    OnMountHandler combined = (OnMountHandler)System.Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.mountHandler, combined, previous);
                } while ((object)current != (object)previous);
            }
            remove
            {
                OnMountHandler current = this.mountHandler;
                OnMountHandler previous;
                do
                {
                    previous = current;
                    OnMountHandler remaining = (OnMountHandler)System.Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.mountHandler, remaining, previous);
                } while ((object)current != (object)previous);
            }
        }

        /// <summary>
        /// Here transferLength, tokenType, tokenLength and resultFlags are array slots, so the
        /// handler's values for them are returned. tokenBuffer is a pointer with bufferLength as
        /// its size and is passed unchanged, as are tokenTimeToLive, position, copyLength and
        /// handleInfo.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public void FireOffloadReadFile(string fileName, int tokenTimeToLive, long position, long copyLength, long[] transferLength, int[] tokenType, System.IntPtr tokenBuffer, long bufferLength, int[] tokenLength, int[] resultFlags, long handleInfo, System.IntPtr[] fileContext, System.IntPtr[] handleContext, int[] resultCode)
        {
            if (this.offloadReadFileHandler != null)
            {
                CbfsOffloadReadFileEventArgs eventArgs = new CbfsOffloadReadFileEventArgs();
                eventArgs.RequestPathText = engine.V();
                eventArgs.FileNameText = fileName;
                eventArgs.TokenTimeToLiveValue = tokenTimeToLive;
                eventArgs.PositionValue = position;
                eventArgs.CopyLengthValue = copyLength;
                eventArgs.TransferLengthValue = transferLength[0];
                eventArgs.TokenTypeValue = tokenType[0];
                eventArgs.TokenBufferPointer = tokenBuffer;
                eventArgs.BufferLengthValue = bufferLength;
                // tokenLength enters with the caller's value and is separate from bufferLength,
                // which is never copied back.
                eventArgs.TokenLengthValue = tokenLength[0];
                eventArgs.ResultFlagsValue = resultFlags[0];
                eventArgs.HandleInfoValue = handleInfo;
                eventArgs.FileContextPointer = fileContext[0];
                eventArgs.HandleContextPointer = handleContext[0];
                eventArgs.ResultCodeValue = resultCode[0];
                try
                {
                    if (hostControl != null && hostControl.InvokeRequired)
                        this.InvokeOnControl(this.offloadReadFileHandler, eventArgs);
                    else
                        this.offloadReadFileHandler(this, eventArgs);
                }
                catch (System.Exception handlerException)
                {
                    BlockCiphers.CbfsException error = new BlockCiphers.CbfsException(handlerException, -1, "An unhandled error occurred in the OffloadReadFile event handler: " + handlerException.Message);
                    this.RaiseError(error);
                    engine.O(error);
                }
                // Seven slots are written back in sequence; each is a separate assignment from its
                // own args field, so their order does not affect the caller.
                transferLength[0] = eventArgs.TransferLengthValue;
                tokenType[0] = eventArgs.TokenTypeValue;
                tokenLength[0] = eventArgs.TokenLengthValue;
                resultFlags[0] = eventArgs.ResultFlagsValue;
                fileContext[0] = eventArgs.FileContextPointer;
                handleContext[0] = eventArgs.HandleContextPointer;
                resultCode[0] = eventArgs.ResultCodeValue;
            }
        }

        [System.ComponentModel.Description("Fires when the OS wants the virtual filesystem to perform an offloaded data transfer (ODX) read operation.")]
        public event OnOffloadReadFileHandler OnOffloadReadFile
        {
            // Same compare-and-swap add, guarding offloadReadFileHandler.
            add
            {
                OnOffloadReadFileHandler current = this.offloadReadFileHandler;
                OnOffloadReadFileHandler previous;
                do
                {
                    previous = current;
                    OnOffloadReadFileHandler combined = (OnOffloadReadFileHandler)System.Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.offloadReadFileHandler, combined, previous);
                } while ((object)current != (object)previous);
            }
            remove
            {
                OnOffloadReadFileHandler current = this.offloadReadFileHandler;
                OnOffloadReadFileHandler previous;
                do
                {
                    previous = current;
                    OnOffloadReadFileHandler remaining = (OnOffloadReadFileHandler)System.Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.offloadReadFileHandler, remaining, previous);
                } while ((object)current != (object)previous);
            }
        }

        /// <summary>
        /// Unlike FireOffloadReadFile, tokenType and tokenLength arrive here as plain values and
        /// token as a pointer, so they are inputs only, as is transferOffset. The returned slots
        /// are transferLength, resultFlags, the two contexts and resultCode.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public void FireOffloadWriteFile(string fileName, long position, long copyLength, long transferOffset, long[] transferLength, int tokenType, System.IntPtr token, long tokenLength, int[] resultFlags, long handleInfo, System.IntPtr[] fileContext, System.IntPtr[] handleContext, int[] resultCode)
        {
            if (this.offloadWriteFileHandler != null)
            {
                CbfsOffloadWriteFileEventArgs eventArgs = new CbfsOffloadWriteFileEventArgs();
                eventArgs.RequestPathText = engine.V();
                eventArgs.FileNameText = fileName;
                eventArgs.PositionValue = position;
                eventArgs.CopyLengthValue = copyLength;
                eventArgs.TransferOffsetValue = transferOffset;
                eventArgs.TransferLengthValue = transferLength[0];
                // tokenType is a scalar here, so whatever the handler sets on TokenTypeValue is
                // not passed back.
                eventArgs.TokenTypeValue = tokenType;
                eventArgs.TokenPointer = token;
                eventArgs.TokenLengthValue = tokenLength;
                eventArgs.ResultFlagsValue = resultFlags[0];
                eventArgs.HandleInfoValue = handleInfo;
                eventArgs.FileContextPointer = fileContext[0];
                eventArgs.HandleContextPointer = handleContext[0];
                eventArgs.ResultCodeValue = resultCode[0];
                try
                {
                    if (hostControl != null && hostControl.InvokeRequired)
                        this.InvokeOnControl(this.offloadWriteFileHandler, eventArgs);
                    else
                        this.offloadWriteFileHandler(this, eventArgs);
                }
                catch (System.Exception handlerException)
                {
                    BlockCiphers.CbfsException error = new BlockCiphers.CbfsException(handlerException, -1, "An unhandled error occurred in the OffloadWriteFile event handler: " + handlerException.Message);
                    this.RaiseError(error);
                    engine.O(error);
                }
                // Five slots are written back, the same ones as read from array parameters above,
                // so every array argument here is both input and output.
                transferLength[0] = eventArgs.TransferLengthValue;
                resultFlags[0] = eventArgs.ResultFlagsValue;
                fileContext[0] = eventArgs.FileContextPointer;
                handleContext[0] = eventArgs.HandleContextPointer;
                resultCode[0] = eventArgs.ResultCodeValue;
            }
        }

        [System.ComponentModel.Description("Fires when the OS wants the virtual filesystem to perform an offloaded data transfer (ODX) write operation.")]
        public event OnOffloadWriteFileHandler OnOffloadWriteFile
        {
            // Same compare-and-swap add, guarding offloadWriteFileHandler.
            add
            {
                OnOffloadWriteFileHandler current = this.offloadWriteFileHandler;
                OnOffloadWriteFileHandler previous;
                do
                {
                    previous = current;
                    OnOffloadWriteFileHandler combined = (OnOffloadWriteFileHandler)System.Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.offloadWriteFileHandler, combined, previous);
                } while ((object)current != (object)previous);
            }
            remove
            {
                OnOffloadWriteFileHandler current = this.offloadWriteFileHandler;
                OnOffloadWriteFileHandler previous;
                do
                {
                    previous = current;
                    OnOffloadWriteFileHandler remaining = (OnOffloadWriteFileHandler)System.Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.offloadWriteFileHandler, remaining, previous);
                } while ((object)current != (object)previous);
            }
        }

        /// <summary>
        /// Same lock-free subscription pattern, guarding openFileHandler; unsubscribing a delegate
        /// that was never added leaves the field as it was.
        /// </summary>
        [System.ComponentModel.Description("Fires when the OS wants to open a file or directory.")]
        public event OnOpenFileHandler OnOpenFile
        {
            add
            {
                // The initial snapshot may be stale by the time CompareExchange runs; the loop
                // then retries with the newer value.
                OnOpenFileHandler current = this.openFileHandler;
                OnOpenFileHandler previous;
                do
                {
                    previous = current;
                    OnOpenFileHandler combined = (OnOpenFileHandler)System.Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.openFileHandler, combined, previous);
                } while ((object)current != (object)previous);
            }
            remove
            {
                OnOpenFileHandler current = this.openFileHandler;
                OnOpenFileHandler previous;
                do
                {
                    previous = current;
                    OnOpenFileHandler remaining = (OnOpenFileHandler)System.Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.openFileHandler, remaining, previous);
                } while ((object)current != (object)previous);
            }
        }
    }
}
