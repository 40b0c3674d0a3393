/*
 * Raises the Cbfs events for setting quotas, reparse points, valid data length, volume label and
 * volume object ID, unlocking byte ranges, unmounting, worker thread creation and termination, and
 * writing file data. Each Fire method does nothing when no handler is attached. Otherwise it fills
 * a new event-args object from o.V(), its plain arguments and element 0 of any array parameters,
 * calls the handler, and copies the handler's changes back into those array slots. When
 * InvokeThrough holds a Control whose InvokeRequired is true, the call goes through
 * __support_invoke, which waits until the control's thread finishes it; otherwise the handler runs
 * on the calling thread. A handler exception is wrapped in a CbfsException with code -1, reported
 * through FireError and passed to o.O, and the write-back then still runs.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;
using callback.CBFSConnect;
using System.Security.Permissions;
using BlockCiphers;
namespace callback.CBFSConnect
{
	public partial class Cbfs
	{
		#region Delegates

        /// <summary>
        /// The SetReparsePoint event handler type.
        /// </summary>
        public delegate void OnSetReparsePointHandler(object sender,
        	CbfsSetReparsePointEventArgs e);

        /// <summary>
        /// The SetValidDataLength event handler type.
        /// </summary>
        public delegate void OnSetValidDataLengthHandler(object sender,
        	CbfsSetValidDataLengthEventArgs e);

        /// <summary>
        /// The SetVolumeLabel event handler type.
        /// </summary>
        public delegate void OnSetVolumeLabelHandler(object sender,
        	CbfsSetVolumeLabelEventArgs e);

        /// <summary>
        /// The SetVolumeObjectId event handler type.
        /// </summary>
        public delegate void OnSetVolumeObjectIdHandler(object sender,
        	CbfsSetVolumeObjectIdEventArgs e);

        /// <summary>
        /// The UnlockFile event handler type.
        /// </summary>
        public delegate void OnUnlockFileHandler(object sender,
        	CbfsUnlockFileEventArgs e);

        /// <summary>
        /// The Unmount event handler type.
        /// </summary>
        public delegate void OnUnmountHandler(object sender,
        	CbfsUnmountEventArgs e);

        /// <summary>
        /// The WorkerThreadCreation event handler type.
        /// </summary>
        public delegate void OnWorkerThreadCreationHandler(object sender,
        	CbfsWorkerThreadCreationEventArgs e);

        /// <summary>
        /// The WorkerThreadTermination event handler type.
        /// </summary>
        public delegate void OnWorkerThreadTerminationHandler(object sender,
        	CbfsWorkerThreadTerminationEventArgs e);

        /// <summary>
        /// The WriteFile event handler type.
        /// </summary>
        public delegate void OnWriteFileHandler(object sender,
        	CbfsWriteFileEventArgs e);

		#endregion

		#region Properties

		/// <summary>
		/// If set to a valid Control, all event calls are synchronized through it.
		/// </summary>
		[Description("If set to a valid Control, all event calls are synchronized through it.")]
		[DefaultValue(null)]
		[Browsable(true)]
		public Control InvokeThrough
		{
			get
			{
				return dbd;
			}
			set
			{
				// Every Fire method below tests this field for null before asking InvokeRequired.
				// A null value therefore makes each handler run directly on whatever thread called
				// the Fire method.
				dbd = value;
			}
		}

		#endregion

		#region Methods

        /// <summary>
        /// Raises SetQuotas. SID, SIDLength, removeQuota, quotaUsed, quotaThreshold and quotaLimit
        /// are input only. quotaFound, enumerationContext and resultCode are one-element arrays:
        /// element 0 goes into the handler and comes back out of it.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        public void FireSetQuotas(IntPtr SID, int SIDLength, bool removeQuota, bool[] quotaFound, long quotaUsed, long quotaThreshold, long quotaLimit, IntPtr[] enumerationContext, int[] resultCode)
        {
            // With no handler attached nothing is read or written, so all three arrays keep
            // exactly what the caller put in them.
            if (dau != null)
            {

                CbfsSetQuotasEventArgs __e = new CbfsSetQuotasEventArgs();

                // Each Fire method fills this first field from o.V() before copying in its own
                // arguments.
                __e.RequestPathText = o.V();

                __e.SIDPointer = SID;
                __e.SIDLengthValue = SIDLength;
                __e.RemoveQuotaFlag = removeQuota;
                // Only element 0 is read. An empty array makes this indexing throw outside the try
                // block, so that exception goes to the caller and the handler never runs.
                __e.QuotaFoundFlag = quotaFound[0];
                __e.QuotaUsedValue = quotaUsed;
                __e.QuotaThresholdValue = quotaThreshold;
                __e.QuotaLimitValue = quotaLimit;
                __e.EnumerationContextPointer = enumerationContext[0];
                __e.ResultCodeValue = resultCode[0];

                // The try covers only the handler call, not the copying of arguments in or out.
                try
                {
                    // Marshaling happens only when a control is set and it reports that the
                    // current thread is not its own. In every other case the handler runs
                    // synchronously on this thread.
                    if ((dbd != null) && (dbd.InvokeRequired))
                    {
                        // __support_invoke does not return until the control's thread has finished
                        // the handler. This means the write-back below sees the handler's changes
                        // on both paths.
                        __support_invoke(this.dau, __e);
                    }
                    else
                    {
                        this.dau(this, __e);
                    }

                }
                catch (Exception __ex)
                {
                    // The original exception is kept inside the new one and -1 is used as its
                    // code. The message names the event, so whoever receives the error can tell
                    // which callback failed.
                    CbfsException __ex_port = new CbfsException(__ex, -1, "An unhandled error occurred in the SetQuotas event handler: " + __ex.Message);
                    // FireError swallows exceptions from its own handler, so reporting a failure
                    // cannot stop execution from reaching o.O.
                    FireError(__ex_port);

                    o.O(__ex_port);

                }

                // This is outside the try, so it also runs after the catch block. Example: the
                // caller passes quotaFound[0] false and the handler sets QuotaFoundFlag to true;
                // after return quotaFound[0] is true, even if the handler threw later.
                quotaFound[0] = __e.QuotaFoundFlag;
                enumerationContext[0] = __e.EnumerationContextPointer;
                resultCode[0] = __e.ResultCodeValue;


            }
        }


		/// <summary>
		/// Fires when the OS wants to create or update a reparse point on a file or directory.
		/// </summary>
		[Description("Fires when the OS wants to create or update a reparse point on a file or directory.")]
        public event OnSetReparsePointHandler OnSetReparsePoint
        {
            // The add and remove accessors only combine delegates into dav. FireSetReparsePoint
            // checks and calls whatever dav holds at the moment it is fired.
            add { dav += value; }
            remove { dav -= value; }
        }

        /// <summary>
        /// Raises SetReparsePoint. The handler gets the reparse buffer pointer and its length as
        /// input only. Only fileContext, handleContext and resultCode are written back.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        public void FireSetReparsePoint(string fileName, long reparseTag, IntPtr reparseBuffer, int reparseBufferLength, long handleInfo, IntPtr[] fileContext, IntPtr[] handleContext, int[] resultCode)
        {
            if(dav != null)
            {

                CbfsSetReparsePointEventArgs __e = new CbfsSetReparsePointEventArgs();

                __e.RequestPathText = o.V();

                __e.FileNameText = fileName;
                __e.ReparseTagValue = reparseTag;
                __e.ReparseBufferPointer = reparseBuffer;
                __e.ReparseBufferLengthValue = reparseBufferLength;
                __e.HandleInfoValue = handleInfo;
                // Both context pointers go through the handler and come back. A handler can
                // therefore replace the values the caller keeps for this file and this handle.
                __e.FileContextPointer = fileContext[0];
                __e.HandleContextPointer = handleContext[0];
                __e.ResultCodeValue = resultCode[0];

                try
                {
                    if((dbd != null) && (dbd.InvokeRequired))
                    {
                        __support_invoke(this.dav, __e);
                    }
                    else
                    {
                        this.dav(this, __e);
                    }

                }
                catch(Exception __ex)
                {
                    CbfsException __ex_port = new CbfsException(__ex, -1, "An unhandled error occurred in the SetReparsePoint event handler: " + __ex.Message);
                    FireError(__ex_port);

                    o.O(__ex_port);

                }

                // Runs whether or not the handler threw, so any context the handler had set before
                // failing is still returned.
                fileContext[0] = __e.FileContextPointer;
                handleContext[0] = __e.HandleContextPointer;
                resultCode[0] = __e.ResultCodeValue;


            }
        }

		/// <summary>
		/// Fires when the OS needs to set a file's valid data length.
		/// </summary>
		[Description("Fires when the OS needs to set a file's valid data length.")]
        public event OnSetValidDataLengthHandler OnSetValidDataLength
        {
            add { daw += value; }
            remove { daw -= value; }
        }

        /// <summary>
        /// Raises SetValidDataLength in the same way, but its args object uses different field
        /// names: fileCtx, handleCtx and status carry the three in/out slots.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        public void FireSetValidDataLength(string fileName, long validDataLength, long handleInfo, IntPtr[] fileContext, IntPtr[] handleContext, int[] resultCode)
        {
            if(daw != null)
            {

                CbfsSetValidDataLengthEventArgs __e = new CbfsSetValidDataLengthEventArgs();

                // filePath takes the o.V() result; the fileName argument goes separately into
                // targetFileName.
                __e.filePath = o.V();

                __e.targetFileName = fileName;
                __e.validLength = validDataLength;
                __e.handleDetails = handleInfo;
                __e.fileCtx = fileContext[0];
                __e.handleCtx = handleContext[0];
                __e.status = resultCode[0];

                try
                {
                    if((dbd != null) && (dbd.InvokeRequired))
                    {
                        __support_invoke(this.daw, __e);
                    }
                    else
                    {
                        this.daw(this, __e);
                    }

                }
                catch(Exception __ex)
                {
                    CbfsException __ex_port = new CbfsException(__ex, -1, "An unhandled error occurred in the SetValidDataLength event handler: " + __ex.Message);
                    FireError(__ex_port);

                    o.O(__ex_port);

                }

                fileContext[0] = __e.fileCtx;
                handleContext[0] = __e.handleCtx;
                // resultCode[0] takes whatever status holds after the handler, or the caller's own
                // value if the handler never changed it.
                resultCode[0] = __e.status;


            }
        }

		/// <summary>
		/// Fires when the OS wants to change the volume label.
		/// </summary>
		[Description("Fires when the OS wants to change the volume label.")]
        public event OnSetVolumeLabelHandler OnSetVolumeLabel
        {
            add { dax += value; }
            remove { dax -= value; }
        }

        /// <summary>
        /// Raises SetVolumeLabel. volumeLabel is input only, so the handler cannot pass a different
        /// label back; only resultCode round-trips.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        public void FireSetVolumeLabel(string volumeLabel, int[] resultCode)
        {
            if(dax != null)
            {

                CbfsSetVolumeLabelEventArgs __e = new CbfsSetVolumeLabelEventArgs();

                // rawLabel takes the o.V() result, while the requested label text goes into
                // labelText.
                __e.rawLabel = o.V();

                __e.labelText = volumeLabel;
                __e.status = resultCode[0];

                try
                {
                    if((dbd != null) && (dbd.InvokeRequired))
                    {
                        __support_invoke(this.dax, __e);
                    }
                    else
                    {
                        this.dax(this, __e);
                    }

                }
                catch(Exception __ex)
                {
                    CbfsException __ex_port = new CbfsException(__ex, -1, "An unhandled error occurred in the SetVolumeLabel event handler: " + __ex.Message);
                    FireError(__ex_port);

                    o.O(__ex_port);

                }

                resultCode[0] = __e.status;


            }
        }

		/// <summary>
		/// Fires when the OS needs to set the volume object Id and extended information.
		/// </summary>
		[Description("Fires when the OS needs to set the volume object Id and extended information.")]
        public event OnSetVolumeObjectIdHandler OnSetVolumeObjectId
        {
            add { day += value; }
            remove { day -= value; }
        }

        /// <summary>
        /// Raises SetVolumeObjectId. Both pointer and length pairs, the object ID and the extended
        /// information, are handed over unchanged as input. Only resultStatus comes back.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        public void FireSetVolumeObjectId(IntPtr objectId, int objectIdLength, IntPtr extendedInformation, int extendedInformationLength, int[] resultCode)
        {
            if(day != null)
            {

                CbfsSetVolumeObjectIdEventArgs __e = new CbfsSetVolumeObjectIdEventArgs();

                __e.volumePath = o.V();

                __e.objectIdBuffer = objectId;
                __e.objectIdSize = objectIdLength;
                __e.extendedInfoBuffer = extendedInformation;
                __e.extendedInfoSize = extendedInformationLength;
                __e.resultStatus = resultCode[0];

                try
                {
                    if((dbd != null) && (dbd.InvokeRequired))
                    {
                        __support_invoke(this.day, __e);
                    }
                    else
                    {
                        this.day(this, __e);
                    }

                }
                catch(Exception __ex)
                {
                    CbfsException __ex_port = new CbfsException(__ex, -1, "An unhandled error occurred in the SetVolumeObjectId event handler: " + __ex.Message);
                    FireError(__ex_port);

                    o.O(__ex_port);

                }

                resultCode[0] = __e.resultStatus;


            }
        }

		/// <summary>
		/// Fires when the OS needs to unlock a range of bytes in a file.
		/// </summary>
		[Description("Fires when the OS needs to unlock a range of bytes in a file.")]
        public event OnUnlockFileHandler OnUnlockFile
        {
            add { daz += value; }
            remove { daz -= value; }
        }

        /// <summary>
        /// Raises UnlockFile for the range starting at byteOffset and spanning length bytes.
        /// Example: offset 100 and length 50 reach the handler as offsetValue 100 and lengthValue
        /// 50, and neither is written back.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        public void FireUnlockFile(string fileName, long byteOffset, long length, long handleInfo, IntPtr[] fileContext, IntPtr[] handleContext, int[] resultCode)
        {
            if(daz != null)
            {

                CbfsUnlockFileEventArgs __e = new CbfsUnlockFileEventArgs();

                __e.sourceLabel = o.V();

                __e.targetFileName = fileName;
                __e.offsetValue = byteOffset;
                __e.lengthValue = length;
                __e.handleDetails = handleInfo;
                __e.fileCtx = fileContext[0];
                __e.handleCtx = handleContext[0];
                __e.status = resultCode[0];

                try
                {
                    if((dbd != null) && (dbd.InvokeRequired))
                    {
                        __support_invoke(this.daz, __e);
                    }
                    else
                    {
                        this.daz(this, __e);
                    }

                }
                catch(Exception __ex)
                {
                    CbfsException __ex_port = new CbfsException(__ex, -1, "An unhandled error occurred in the UnlockFile event handler: " + __ex.Message);
                    FireError(__ex_port);

                    o.O(__ex_port);

                }

                // The context and status slots are copied back even when the handler threw, as in
                // the other Fire methods.
                fileContext[0] = __e.fileCtx;
                handleContext[0] = __e.handleCtx;
                resultCode[0] = __e.status;


            }
        }

		/// <summary>
		/// Fires after the component unmounts media from the virtual drive, making it unavailable.
		/// </summary>
		[Description("Fires after the component unmounts media from the virtual drive, making it unavailable.")]
        public event OnUnmountHandler OnUnmount
        {
            // Handlers added here are the ones that FireUnmount checks for and calls.
            add { T += value; }
            remove { T -= value; }
        }

        /// <summary>
        /// Raises Unmount. Its only in/out value is resultCode.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        public void FireUnmount(int[] resultCode)
        {
            if(T != null)
            {

                CbfsUnmountEventArgs __e = new CbfsUnmountEventArgs();

                __e.volumeName = o.V();

                __e.status = resultCode[0];

                try
                {
                    if((dbd != null) && (dbd.InvokeRequired))
                    {
                        __support_invoke(this.T, __e);
                    }
                    else
                    {
                        this.T(this, __e);
                    }

                }
                catch(Exception __ex)
                {
                    CbfsException __ex_port = new CbfsException(__ex, -1, "An unhandled error occurred in the Unmount event handler: " + __ex.Message);
                    FireError(__ex_port);

                    o.O(__ex_port);

                }

                // resultCode[0] ends up with the handler's status, or with the caller's original
                // value if the handler left status alone.
                resultCode[0] = __e.status;

            }
        }

		/// <summary>
		/// Fires just after a new worker thread is created.
		/// </summary>
		[Description("Fires just after a new worker thread is created.")]
        public event OnWorkerThreadCreationHandler OnWorkerThreadCreation
        {
            add { dba += value; }
            remove { dba -= value; }
        }

        /// <summary>
        /// Raises WorkerThreadCreation with resultCode as its only in/out value.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        public void FireWorkerThreadCreation(int[] resultCode)
        {
            if(dba != null)
            {

                CbfsWorkerThreadCreationEventArgs __e = new CbfsWorkerThreadCreationEventArgs();

                __e.threadName = o.V();

                __e.status = resultCode[0];

                try
                {
                    if((dbd != null) && (dbd.InvokeRequired))
                    {
                        __support_invoke(this.dba, __e);
                    }
                    else
                    {
                        this.dba(this, __e);
                    }

                }
                catch(Exception __ex)
                {
                    CbfsException __ex_port = new CbfsException(__ex, -1, "An unhandled error occurred in the WorkerThreadCreation event handler: " + __ex.Message);
                    FireError(__ex_port);

                    o.O(__ex_port);

                }

                resultCode[0] = __e.status;

            }
        }

		/// <summary>
		/// Fires just before a worker thread is terminated.
		/// </summary>
		[Description("Fires just before a worker thread is terminated.")]
        public event OnWorkerThreadTerminationHandler OnWorkerThreadTermination
        {
            add { dbb += value; }
            remove { dbb -= value; }
        }

        /// <summary>
        /// Raises WorkerThreadTermination. It takes no parameters, so any change the handler makes
        /// to __e is dropped, and a failure is only reported.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        public void FireWorkerThreadTermination()
        {
            if(dbb != null)
            {

                CbfsWorkerThreadTerminationEventArgs __e = new CbfsWorkerThreadTerminationEventArgs();

                __e.threadLabel = o.V();



                try
                {
                    if((dbd != null) && (dbd.InvokeRequired))
                    {
                        __support_invoke(this.dbb, __e);
                    }
                    else
                    {
                        this.dbb(this, __e);
                    }

                }
                catch(Exception __ex)
                {
                    CbfsException __ex_port = new CbfsException(__ex, -1, "An unhandled error occurred in the WorkerThreadTermination event handler: " + __ex.Message);
                    FireError(__ex_port);

                    o.O(__ex_port);

                }




            }
        }

		/// <summary>
		/// Fires when the OS needs to write data to an open file.
		/// </summary>
		[Description("Fires when the OS needs to write data to an open file.")]
        public event OnWriteFileHandler OnWriteFile
        {
            add { dbc += value; }
            remove { dbc -= value; }
        }

        /// <summary>
        /// Raises WriteFile. position, buffer and bytesToWrite are input only. bytesWritten,
        /// fileContext, handleContext and resultCode are one-element in/out arrays.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        public void FireWriteFile(string fileName, long position, IntPtr buffer, long bytesToWrite, long[] bytesWritten, long handleInfo, IntPtr[] fileContext, IntPtr[] handleContext, int[] resultCode)
        {
            if(dbc != null)
            {

                CbfsWriteFileEventArgs __e = new CbfsWriteFileEventArgs();

                __e.filePath = o.V();

                __e.targetFileName = fileName;
                __e.positionValue = position;
                __e.bufferPtr = buffer;
                __e.bytesToWriteCount = bytesToWrite;
                // The caller's current bytesWritten[0] is passed in, so a handler that never sets
                // bytesWrittenCount returns that same value unchanged.
                __e.bytesWrittenCount = bytesWritten[0];
                __e.handleDetails = handleInfo;
                __e.fileCtx = fileContext[0];
                __e.handleCtx = handleContext[0];
                __e.status = resultCode[0];

                try
                {
                    if((dbd != null) && (dbd.InvokeRequired))
                    {
                        __support_invoke(this.dbc, __e);
                    }
                    else
                    {
                        this.dbc(this, __e);
                    }

                }
                catch(Exception __ex)
                {
                    CbfsException __ex_port = new CbfsException(__ex, -1, "An unhandled error occurred in the WriteFile event handler: " + __ex.Message);
                    FireError(__ex_port);

                    o.O(__ex_port);

                }

                // Example: with bytesToWrite 4096 and bytesWritten[0] 0 on entry, a handler that
                // sets bytesWrittenCount to 4096 leaves bytesWritten[0] at 4096. If it leaves the
                // field alone, 0 comes back.
                bytesWritten[0] = __e.bytesWrittenCount;
                fileContext[0] = __e.fileCtx;
                handleContext[0] = __e.handleCtx;
                resultCode[0] = __e.status;


            }
        }

		/// <summary>
		/// Reports a wrapped handler failure to the error event held in dac, filling ErrorCodeValue
		/// from __ex.m() and DescriptionText from __ex.q(). Unlike the Fire methods, it never goes
		/// through InvokeThrough: dac is always called on the current thread.
		/// </summary>
		private void FireError(CbfsException __ex)
		{
			// With no error handler attached, nothing is reported here; the calling Fire method
			// still goes on to call o.O.
			if(dac!=null)
			{
				object __e = new CbfsErrorEventArgs();
				
				((CbfsErrorEventArgs)__e).ErrorCodeValue = __ex.m();
				((CbfsErrorEventArgs)__e).DescriptionText = __ex.q();
				// An exception from the error handler is caught, so the Fire method's catch block
				// still reports the original error and writes back the out values.
				try
				{
					dac(this, (CbfsErrorEventArgs)__e);
				}
				catch(Exception)
				{
				}
			}
		}

		/// <summary>
		/// Runs method with (this, e) on the thread of the InvokeThrough control and returns only
		/// once that call has completed. Every caller calls it only after checking that dbd is
		/// non-null.
		/// </summary>
		private void __support_invoke(Delegate method, Object e)
		{
			// d.a is the object locked here, and the same object is handed to ThreadHelper.C while
			// waiting.
			lock (d.a)
			{
			// BeginInvoke queues the call on the control's thread and returns at once. The
			// argument array order matches the (sender, e) handler signature.
			IAsyncResult __result = dbd.BeginInvoke(method, new Object[] { this, e });

			// Polls IsCompleted and calls ThreadHelper.C between checks, until the control's
			// thread marks the call complete.
			while (!__result.IsCompleted)
				ThreadHelper.C(d.a, 10);

			// EndInvoke finishes the asynchronous call. Anything it throws leaves this method and
			// is caught by the calling Fire method's catch block, because that call sits inside
			// its try.
			dbd.EndInvoke(__result);
			}
		}

		#endregion
	}
}
