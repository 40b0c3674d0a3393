/*
 * Encrypts or decrypts a byte source with the Windows data protection APIs and writes the result
 * to a sink. Input comes from a caller stream, a file or an in-memory buffer. Output goes to a
 * caller stream, a file, or a memory stream whose contents are copied into the output buffer on
 * close; OpenStreams picks these and CloseStreams releases the ones it owns. Process either reads
 * all input and calls CryptProtectData/CryptUnprotectData (or the NCrypt secret calls when a
 * protection descriptor is used), or, with descriptor and stream mode both on, feeds chunks to an
 * NCrypt stream whose callback writes the output and reports progress. Settings persist across
 * calls until Reset clears them.
 */
namespace App.Crypto.Support
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using nsoftware.Sys.Internal.Public;

    internal class DataProtector : EmptyData
    {
        /// <summary>
        /// Held as 0 or 1 by SetPromptEnabled and passed to ProtectData, where only a value above 0
        /// sets a prompt.
        /// </summary>
        private int promptEnabled;
        private int protectionFlags;
        private ArrayHelpers.DataStream inputStream = null;
        private ArrayHelpers.DataStream outputStream = null;
        /// <summary>
        /// Input length taken in OpenStreams, or -1 when the input stream cannot report it; any
        /// value of 0 or below makes AddProgressBytes report -1 as the percentage.
        /// </summary>
        private long totalBytes;
        /// <summary>
        /// Running count of bytes handed to AddProgressBytes; within this class only OnStreamOutput
        /// feeds it, so the whole-buffer path reports no progress.
        /// </summary>
        private long processedBytes;
        private bool overwrite;

        private ByteBuffer3 entropy = new ByteBuffer3();
        private ByteBuffer3 dataDescription = new ByteBuffer3();
        private ByteBuffer3 promptText = new ByteBuffer3();
        private ByteBuffer3 inputBytes = new ByteBuffer3();
        private ByteBuffer3 outputBytes = new ByteBuffer3();
        private ByteBuffer3 inputFile = new ByteBuffer3();
        private ByteBuffer3 outputFile = new ByteBuffer3();
        private ByteBuffer3 protectionDescriptor = new ByteBuffer3();
        /// <summary>
        /// Cache for GetEscapedDescriptor; SetProtectionDescriptor and ResetState clear it so the
        /// next read rebuilds it from protectionDescriptor.
        /// </summary>
        private ByteBuffer3 escapedDescriptor = new ByteBuffer3();

        private ProgressListener listener = null;

        /// <summary>
        /// Decided anew by each OpenStreams call: true for streams OpenStreams creates itself, and
        /// the matching AfterProcessing setting for streams the caller supplied; CloseStreams reads
        /// them.
        /// </summary>
        private bool closeInput;
        private bool closeOutput;
        /// <summary>
        /// Reachable only through ConfigureSetting; both start as true and ResetState leaves them,
        /// and useStreamMode, unchanged.
        /// </summary>
        private bool closeInputAfterProcessing;
        private bool closeOutputAfterProcessing;

        private bool useDescriptor;
        private bool useStreamMode;
        /// <summary>
        /// When true, GetEscapedDescriptor returns the escaped form; ResetState puts it back to
        /// true.
        /// </summary>
        private bool escapeDescriptor;
        private bool useIntermediate;
        /// <summary>
        /// Set at the start of every Process call; OpenStreams reads it for the descriptor check
        /// and OnStreamOutput reads it to decide whether to transform output.
        /// </summary>
        private bool encrypting;

        public const int UiForbiddenFlag = 1;
        public const int ExtendedFlag = 0x20000000;
        
        public const int LocalMachineFlag = 4;
        public const int AuditFlag = 16;
        public const int VerifyFlag = 64;
        public const int NoRecoveryFlag = 32;
        public const int StreamModeFlag = 1;

        private const int ProtectModeFlag = 0x00000001;
        private const int UnprotectModeFlag = 0x00000002;

        // Internal (not exposed)
        private event WinSSL.PFNCryptStreamOutputCallbackDelegate streamOutputCallback;

        /// <summary>
        /// Sequential Unicode layout matching the native prompt structure; Size must be filled with
        /// the marshalled size before a call, as ProtectData and UnprotectData do.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PromptInfo
        {
            public int Size;
            public int PromptFlags;
            public IntPtr AppWindow;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Prompt;
        }

        /// <summary>
        /// Length and pointer pair passed by ref to the crypt32 calls; the pointer is owned by
        /// whoever allocated it, so the caller frees input blobs and the output blob is freed with
        /// FreeHLocal.
        /// </summary>
        public struct DataBlob
        {
            public int Length;
            public IntPtr Data;
        }

        [DllImport("crypt32", CharSet = CharSet.Auto)]
        private static extern bool CryptProtectData(
            ref DataBlob pDataIn,
            String szDataDescr,
            ref DataBlob pOptionalEntropy,
            IntPtr pvReserved,
            ref PromptInfo pPromptStruct,
            int dwFlags,
            ref DataBlob pDataOut);

        [DllImport("crypt32", CharSet = CharSet.Auto)]
        private static extern bool CryptUnprotectData(
            ref DataBlob pDataIn,
            ref System.Text.StringBuilder szDataDescr,
            ref DataBlob pOptionalEntropy,
            IntPtr pvReserved,
            ref PromptInfo pPromptStruct,
            int dwFlags,
            ref DataBlob pDataOut);

        /// <summary>
        /// The first argument is kept only when it is a ProgressListener, otherwise progress and
        /// errors go nowhere. ResetState runs last, and because closeInput and closeOutput are
        /// still false on a new instance its CloseStreams call closes nothing.
        /// </summary>
        public DataProtector(Object a, Object b) : base(b)
        {
            if (a is ProgressListener)
            {
                this.listener = (ProgressListener)a;
            }

            this.closeInputAfterProcessing = true;
            this.closeOutputAfterProcessing = true;
            this.useStreamMode = false;
            this.escapeDescriptor = true;

            this.ResetState();
        }

        public byte[] GetInputBytes()
        {
            return this.inputBytes._VXb();
        }

        /// <summary>
        /// Used as input only when neither an input stream nor an input file is set when processing
        /// starts.
        /// </summary>
        public void SetInputBytes(byte[] a)
        {
            this.inputBytes._2Nc(a);
        }

        public byte[] GetOutputBytes()
        {
            return this.outputBytes._VXb();
        }

        public string GetInputFile()
        {
            return this.inputFile._QIC();
        }

        public void SetInputFile(string a)
        {
            this.inputFile._SiB(a);
        }

        public string GetOutputFile()
        {
            return this.outputFile._QIC();
        }

        public void SetOutputFile(string a)
        {
            this.outputFile._SiB(a);
        }

        public void SetEntropy(string a)
        {
            this.entropy._SiB(a);
        }

        public string GetEntropy()
        {
            return this.entropy._QIC();
        }

        public void SetDataDescription(string a)
        {
            this.dataDescription._SiB(a);
        }

        public string GetDataDescription()
        {
            return this.dataDescription._QIC();
        }

        public void SetPromptText(string a)
        {
            this.promptText._SiB(a);
        }

        public string GetPromptText()
        {
            return this.promptText._QIC();
        }

        public void SetProtectionFlags(int a)
        {
            this.protectionFlags = a;
        }

        public int GetProtectionFlags()
        {
            return this.protectionFlags;
        }

        public void SetPromptEnabled(bool a)
        {
            this.promptEnabled = (a) ? 1 : 0;
        }

        public bool IsPromptEnabled()
        {
            return (this.promptEnabled == 0) ? false : true;
        }

        public bool IsOverwrite()
        {
            return this.overwrite;
        }

        public void SetOverwrite(bool a)
        {
            this.overwrite = a;
        }

        public bool IsUseDescriptor()
        {
            return this.useDescriptor;
        }

        public void SetUseDescriptor(bool a)
        {
            this.useDescriptor = a;
        }

        public bool IsUseIntermediate()
        {
            return this.useIntermediate;
        }

        public void SetUseIntermediate(bool a)
        {
            this.useIntermediate = a;
        }

        /// <summary>
        /// Reflects the direction of the most recent Encrypt or Decrypt call, and stays false
        /// before the first one.
        /// </summary>
        public bool IsEncrypting()
        {
            return this.encrypting;
        }

        public string GetProtectionDescriptor()
        {
            return this.protectionDescriptor._QIC();
        }

        public void SetProtectionDescriptor(string a)
        {
            // Clearing the cache here means a changed descriptor is escaped again on the next
            // GetEscapedDescriptor call rather than returning the old text.
            this.protectionDescriptor._SiB(a);
            this.escapedDescriptor._4wA();
        }

        /// <summary>
        /// With escaping off, the raw descriptor is returned and the cache is ignored. With it on,
        /// the escaped text is built once and reused. An empty descriptor leaves the cache empty,
        /// so it is rebuilt, still empty, on each call.
        /// </summary>
        public string GetEscapedDescriptor()
        {
            if (!this.escapeDescriptor)
            {
                return this.protectionDescriptor._QIC();
            }
            else
            {
                if (escapedDescriptor._F8() == 0)
                {
                    escapedDescriptor._SiB(EscapeDescriptor(this.protectionDescriptor._QIC()));
                }

                return escapedDescriptor._QIC();
            }
        }

        public void Encrypt()
        {
            this.Process(true);
        }

        public void Decrypt()
        {
            this.Process(false);
        }

        public void Reset()
        {
            this.ResetState();
        }

        /// <summary>
        /// A supplied stream takes precedence over the input file and bytes; if it is closed after
        /// processing, the field is set back to null, so the next run falls back to the file or
        /// bytes.
        /// </summary>
        public void SetInputStream(ArrayHelpers.DataStream a)
        {
            this.inputStream = a;
        }

        public void SetOutputStream(ArrayHelpers.DataStream a)
        {
            this.outputStream = a;
        }

        // Tag processing
        protected internal override string ConfigureSetting(SettingAccessor param)
        {
            // Each recognised name either reads or writes one setting: when _Umc() is true the
            // current value is returned as text, otherwise the accessor's value is stored.
            // Unrecognised names are passed to the base class.
            if (param._9Ab("CloseInputStreamAfterProcessing"))
            {
                if (param._Umc())
                {
                    // String.Concat on a bool yields "True" or "False".
                    return String.Concat(this.closeInputAfterProcessing);
                }
                else
                {
                    this.closeInputAfterProcessing = param._f1A();
                }
            }
            else if (param._9Ab("CloseOutputStreamAfterProcessing"))
            {
                if (param._Umc())
                {
                    return String.Concat(this.closeOutputAfterProcessing);
                }
                else
                {
                    this.closeOutputAfterProcessing = param._f1A();
                }
            }
            else if (param._9Ab("ProtectionFlags"))
            {
                if (param._Umc())
                {
                    return String.Concat(this.GetProtectionFlags());
                }
                else
                {
                    this.SetProtectionFlags(param._BhC());
                }
            }
            else if (param._9Ab("UseStreamMode"))
            {
                if (param._Umc())
                {
                    return String.Concat(this.useStreamMode);
                }
                else
                {
                    this.useStreamMode = param._f1A();
                }
            }
            else if (param._9Ab("EscapeDescriptor"))
            {
                if (param._Umc())
                {
                    return String.Concat(this.escapeDescriptor);
                }
                else
                {
                    this.escapeDescriptor = param._f1A();
                }
            }
            else
            {
                return base.ConfigureSetting(param);
            }
            // A successful write returns an empty string, as do the read branches that fell
            // through only after a write.
            return "";
        }

        // Reset control
        protected internal virtual void ResetState()
        {
            // Clears all user settings and buffers except the AfterProcessing and UseStreamMode
            // settings, then closes only the streams that the last OpenStreams marked as owned.
            this.protectionFlags = 0;
            this.promptEnabled = 0;
            this.totalBytes = 0;
            this.processedBytes = 0;
            this.overwrite = false;
            this.useDescriptor = false;
            this.useIntermediate = false;
            this.escapeDescriptor = true;

            // The delegate is kept in a field so it stays referenced for as long as native code
            // may call it through a stream handle opened with it.
            this.streamOutputCallback = new WinSSL.PFNCryptStreamOutputCallbackDelegate(this.OnStreamOutput);

            this.entropy._4wA();
            this.dataDescription._4wA();
            this.promptText._4wA();
            this.inputBytes._4wA();
            this.outputBytes._4wA();
            this.inputFile._4wA();
            this.outputFile._4wA();
            this.protectionDescriptor._4wA();
            this.escapedDescriptor._4wA();

            this.CloseStreams();
        }

        // Internal Use
        private void OpenStreams()
        {
            // Input is chosen in the order input stream, input file, input bytes; output in the
            // order output stream, output file, new memory stream. Both progress counters restart
            // here for each run.
            this.totalBytes = this.processedBytes = 0;

            // This check applies only when output goes to a file that this class opens; it throws
            // 111 when IsKnownAlgorithm returns true for the file name and Overwrite is off.
            if (this.outputStream == null && this.outputFile._F8() > 0
                && !this.overwrite
                && EncodingUtilities.IsKnownAlgorithm(this.outputFile._QIC()))
            {
                throw new CacheFormatException(111, "OutputFile already exists and Overwrite is False.");
            }

            // Only encryption needs a descriptor; decryption reads it from the protected data.
            if (this.useDescriptor && this.encrypting && this.protectionDescriptor._F8() <= 0)
            {
                throw new CacheFormatException(105, "ProtectionDescriptor must be specified.");
            }

            this.closeInput = false;
            this.closeOutput = false;

            // Streams opened here are always closed afterwards, whatever the AfterProcessing
            // settings say.
            if (this.inputStream == null)
            {
                this.closeInput = true;
                if (this.inputFile._F8() > 0)
                {
                    try
                    {
                        this.inputStream = new ArrayHelpers.FileReadStream(this.inputFile._QIC());
                    }
                    catch (FileNotFoundException ex)
                    {
                        throw new CacheFormatException(_U7B, "An I/O exception has occurred: " + CacheFormatException._IiA(ex));
                    }
                }
                else
                {
                    this.inputStream = new ArrayHelpers.MemoryReadStream(this.inputBytes._VXb());
                }
            }
            else
            {
                this.closeInput = this.closeInputAfterProcessing;
            }

            try
            {
                // Any exception from the length query is swallowed and recorded as -1, so progress
                // is still reported but without a percentage.
                this.totalBytes = this.inputStream._wfd();
            }
            catch (Exception)
            {
                this.totalBytes = -1;
            }

            if (this.outputStream == null)
            {
                this.closeOutput = true;
                if (this.outputFile._F8() > 0)
                {
                    try
                    {
                        this.outputStream = new ArrayHelpers.FileWriteStream(this.outputFile._QIC());
                    }
                    catch (FileNotFoundException ex)
                    {
                        throw new CacheFormatException(_2AA, "An I/O exception has occurred: " + CacheFormatException._IiA(ex));
                    }
                }
                else
                {
                    // closeOutput is already true, so CloseStreams will later copy this memory
                    // stream into outputBytes.
                    this.outputStream = new ArrayHelpers.MemoryWriteStream();
                    return;
                }
            }
            else
            {
                this.closeOutput = this.closeOutputAfterProcessing;
            }
        }

        /// <summary>
        /// Closes only the streams flagged as owned and nulls their fields. A caller stream left
        /// open stays assigned and is reused on the next run.
        /// </summary>
        private void CloseStreams()
        {
            try
            {
                if (this.closeInput)
                {
                    if (this.inputStream != null) this.inputStream._mUB();
                    this.inputStream = null;
                }
                if (this.closeOutput)
                {
                    if (this.outputStream != null)
                    {
                        // The memory contents are copied into outputBytes before the stream is
                        // closed; this is the only place outputBytes is filled.
                        if (this.outputStream is ArrayHelpers.MemoryWriteStream)
                        {
                            this.outputBytes._2Nc(((ArrayHelpers.MemoryWriteStream)this.outputStream)._gy());
                        }
                        this.outputStream._mUB();
                    }
                    this.outputStream = null;
                }
            }
            catch (IOException)
            {
                // An IOException while closing, for example when a file write is flushed, is
                // rethrown as this library's exception type.
                throw new CacheFormatException(_bYC, "Error writing data.");
            }
        }

        /// <summary>
        /// The argument selects encryption (true) or decryption. OpenStreams runs before either try
        /// block, so its exceptions propagate directly and no finally block runs for them.
        /// </summary>
        private void Process(bool a)
        {
            byte[] b = new byte[_9PB];
            ByteBuffer3 c = new ByteBuffer3();
            int d = 0;
            ByteBuffer3 e = new ByteBuffer3();

            this.encrypting = a;

            // Initialize streams
            this.OpenStreams();

            // Chunked NCrypt streaming is used only when both the descriptor and stream mode
            // settings are on; every other combination buffers the whole input.
            if (this.useDescriptor && this.useStreamMode)
            {
                IntPtr ncryptStreamHandleC = IntPtr.Zero;

                try
                {
                    ncryptStreamHandleC = this.OpenProtectionStream(a);
                    // Each positive read is sent as a non-final update; the first read returning 0
                    // or less sends one final empty update and ends the loop. For example, 10
                    // bytes with a larger buffer gives one 10-byte update followed by one final
                    // update.
                    do
                    {
                        d = this.inputStream._fb(b);
                        if (d > 0)
                        {
                            this.UpdateStream(a, b, d, false, ncryptStreamHandleC);
                        }
                        else
                        {
                            this.UpdateStream(a, EmptyData._r9, 0, true, ncryptStreamHandleC);
                        }
                    } while (d > 0);
                }
                catch (IOException ex)
                {
                    throw new CacheFormatException(104, "An I/O exception has occurred: " + CacheFormatException._IiA(ex));
                }
                finally
                {
                    // The NCrypt handle is closed before CloseStreams, because the handle's
                    // callback writes to outputStream and CloseStreams sets that field to null.
                    this.CloseProtectionStream(ncryptStreamHandleC);
                    this.CloseStreams();
                }
            }
            else
            {
                try
                {
                    // The whole input is collected in c before any protection call, so memory use
                    // grows with the input size.
                    do
                    {
                        d = this.inputStream._fb(b);
                        if (d > 0)
                            c._s4(b, d);
                    } while (d > 0);

                    if (a)
                    {
                        b = this.ProtectData(c, this.entropy, this.dataDescription, this.promptEnabled,
                            this.promptText, this.protectionFlags);

                        // When the intermediate setting is on, the protected bytes are passed
                        // through ReadBigInteger into e and e's bytes are written instead.
                        if (this.useIntermediate)
                        {
                            EncodingUtilities.ReadBigInteger(b, b.Length, e);
                            b = e._VXb();
                        }

                        outputStream._ZWB(b, 0, b.Length);
                    }
                    else
                    {
                        // With the intermediate setting on, the collected input is first passed
                        // through ComputeHash into e, and e is what gets unprotected.
                        if (useIntermediate)
                        {
                            EncodingUtilities.ComputeHash(c._VXb(), 0, c._F8(), e);
                        }

                        // With a descriptor, protectionDescriptor is handed over and receives the
                        // descriptor read from the data; otherwise dataDescription receives the
                        // description string.
                        outputStream._FWb(this.UnprotectData(this.useIntermediate ? e : c, this.entropy,
                            this.useDescriptor ? this.protectionDescriptor : this.dataDescription, this.promptEnabled,
                            this.promptText, this.protectionFlags));
                    }
                }
                catch (IOException ex)
                {
                    throw new CacheFormatException(104, "An I/O exception has occurred: " + CacheFormatException._IiA(ex));
                }
                finally
                {
                    this.CloseStreams();
                }
            }
        }

        /// <summary>
        /// The last argument marks the final call. A non-zero status from NCryptStreamUpdate
        /// becomes error 109; the first argument is not read.
        /// </summary>
        private void UpdateStream(bool a, byte[] b, int c, bool d, IntPtr e)
        {
            uint f = 0;
            f = WinSSL.NCryptStreamUpdate(e, b, (uint)c, d);
            if (f != 0)
            {
                throw new CacheFormatException(109, "Cannot update stream (Error 0x"
                    + NSSystem.GetLastError().ToString("X") + ").");
            }
        }

        /// <summary>
        /// Called by NCrypt with each piece of output. If pbData is zero, the array keeps cbData
        /// zero bytes. It returns 0, the success status, so the native stream continues.
        /// </summary>
        public uint OnStreamOutput(IntPtr pvCallbackCtxt, IntPtr pbData,
            uint cbData, bool fEOF)
        {
            byte[] bData = new byte[cbData];

            if (pbData != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.Copy(pbData, bData,
                    0, bData.Length);
            }

            // Only encrypted output is transformed by ReadBigInteger; decrypted output is written
            // unchanged, and the stream path applies no matching step to its input.
            if (this.useIntermediate && this.encrypting)
            {
                ByteBuffer3 encoded = new ByteBuffer3();
                EncodingUtilities.ReadBigInteger(bData, bData.Length, encoded);
                this.outputStream._ZWB(encoded._VXb(), 0, encoded._F8());
            }
            else
            {
                this.outputStream._ZWB(bData, 0, bData.Length);
            }

            // Progress counts the bytes handed over by NCrypt before any transform, compared
            // against the input length.
            this.AddProgressBytes(cbData);
            return 0;
        }

        /// <summary>
        /// The returned handle must be released with CloseProtectionStream; a failure here throws
        /// 109 before any handle is returned.
        /// </summary>
        private IntPtr OpenProtectionStream(bool a)
        {
            NCRYPT_PROTECT_STREAM_INFO info =
                new NCRYPT_PROTECT_STREAM_INFO();
            info.pfnStreamOutput = this.streamOutputCallback;
            // No context pointer is used; the callback reaches its state through this instance's
            // fields.
            info.pvCallbackCtxt = IntPtr.Zero;

            IntPtr ptr1 = IntPtr.Zero;
            uint num;
            IntPtr ptr2 = IntPtr.Zero;

            if (a)
            {
                try
                {
                    num = WinSSL.NCryptCreateProtectionDescriptor(
                        this.GetEscapedDescriptor(), 0, out ptr2);
                    if (num != 0)
                    {
                        throw new CacheFormatException(109,
                            "Cannot create Descriptor handle (Error 0x"
                            + NSSystem.GetLastError().ToString("X") + ").");
                    }

                    num = WinSSL.NCryptStreamOpenToProtect(
                        ptr2, 0, IntPtr.Zero, ref info, ref ptr1);
                    if (num != 0)
                    {
                        throw new CacheFormatException(109,
                            "Cannot open NCryptStream to protect (Error 0x"
                            + NSSystem.GetLastError().ToString("X") + ").");
                    }
                }
                finally
                {
                    // The descriptor handle is needed only to open the stream and is closed
                    // whether or not the open succeeded.
                    if (ptr2 != IntPtr.Zero)
                    {
                        WinSSL.NCryptCloseProtectionDescriptor(ptr2);
                    }
                }
            }
            else
            {
                // No descriptor is passed for unprotecting; only the callback information is
                // supplied.
                num = WinSSL.NCryptStreamOpenToUnprotect(
                    ref info, 0, IntPtr.Zero, out ptr1);
                if (num != 0)
                {
                    throw new CacheFormatException(109,
                        "Cannot open NCryptStream to unProtect (Error 0x"
                        + NSSystem.GetLastError().ToString("X") + ").");
                }
            }

            return ptr1;
        }

        /// <summary>
        /// The zero check covers runs where OpenProtectionStream threw before a handle was
        /// assigned.
        /// </summary>
        private void CloseProtectionStream(IntPtr ncryptStreamHandle)
        {
            if (ncryptStreamHandle != IntPtr.Zero)
            {
                WinSSL.NCryptStreamClose(ncryptStreamHandle);
            }
        }

        /// <summary>
        /// Protects all of a's bytes under the current descriptor (escaped or raw per the setting).
        /// Entropy, prompt and protectionFlags play no part on this path. Both native handles are
        /// released in finally, whether the call succeeds or throws.
        /// </summary>
        private byte[] ProtectSecret(ByteBuffer3 a, ByteBuffer3 b)
        {
            uint num;
            IntPtr ptr1 = IntPtr.Zero;
            IntPtr ptr2 = IntPtr.Zero;

            try
            {
                num = WinSSL.NCryptCreateProtectionDescriptor(
                    this.GetEscapedDescriptor(), 0, out ptr1);
                if (num != 0)
                {
                    throw new CacheFormatException(109, "Cannot create descriptor handle (Error 0x"
                        + NSSystem.GetLastError().ToString("X") + ").");
                }

                uint num2;
                num = WinSSL.NCryptProtectSecret(
                    ptr1, 0, a._VXb(),
                    (uint)a._F8(), IntPtr.Zero, IntPtr.Zero,
                    out ptr2, out num2);
                if (num != 0)
                {
                    throw new CacheFormatException(109, "Cannot protect data (Error 0x"
                        + NSSystem.GetLastError().ToString("X") + ").");
                }
                byte[] buffer1 = new byte[num2];
                Marshal.Copy(ptr2, buffer1, 0, buffer1.Length);
                return buffer1;
            }
            finally
            {
                if (ptr1 != IntPtr.Zero)
                {
                    WinSSL.NCryptCloseProtectionDescriptor(ptr1);
                }
                if (ptr2 != IntPtr.Zero)
                {
                    NSSystem.FreeHLocal(ref ptr2);
                }
            }
        }

        /// <summary>
        /// Unprotects a's bytes and stores the descriptor string recovered from the data in b,
        /// which Process passes as protectionDescriptor. This overwrites the value the caller set.
        /// </summary>
        private byte[] UnprotectSecret(ByteBuffer3 a, ByteBuffer3 b)
        {
            IntPtr ptr1 = IntPtr.Zero;
            IntPtr ptr2 = IntPtr.Zero;

            try
            {
                uint num1;
                uint num2 = WinSSL.NCryptUnprotectSecret(
                    out ptr1, 0, a._VXb(), (uint)a._F8(), IntPtr.Zero,
                    IntPtr.Zero, out ptr2, out num1);
                if (num2 != 0)
                {
                    throw new CacheFormatException(110,
                        "Cannot unprotect data (Error 0x"
                        + NSSystem.GetLastError().ToString("X") + ").");
                }

                // The descriptor handle returned by NCryptUnprotectSecret is queried for its text
                // form before being closed in finally.
                string text1;
                num2 = WinSSL.NCryptGetProtectionDescriptorInfo(
                    ptr1, IntPtr.Zero, 1, out text1);
                if (num2 != 0)
                {
                    throw new CacheFormatException(110,
                        "Cannot get data desc string (Error 0x"
                        + NSSystem.GetLastError().ToString("X") + ").");
                }

                b._SiB(text1);
                byte[] buffer1 = new byte[num1];
                Marshal.Copy(ptr2, buffer1, 0, buffer1.Length);
                return buffer1;
            }
            finally
            {
                if (ptr1 != IntPtr.Zero)
                {
                    WinSSL.NCryptCloseProtectionDescriptor(ptr1);
                }
                if (ptr2 != IntPtr.Zero)
                {
                    NSSystem.FreeHLocal(ref ptr2);
                }
            }
        }

        /// <summary>
        /// Without a descriptor, this copies input and entropy into native memory, calls
        /// CryptProtectData with the description c and flags o, and copies the output blob back.
        /// The native input buffers are freed with FreeHGlobal and the output with FreeHLocal.
        /// </summary>
        private byte[] ProtectData(ByteBuffer3 a, ByteBuffer3 b, ByteBuffer3 c, int d, ByteBuffer3 e, int o)
        {
            if (this.useDescriptor)
                return this.ProtectSecret(a, c);

            DataBlob blobIn = new DataBlob();
            DataBlob blobOut = new DataBlob();
            DataBlob blobEntropy = new DataBlob();
            PromptInfo prompt = new PromptInfo();
            try
            {
                blobIn.Data = Marshal.AllocHGlobal(a._F8());
                Marshal.Copy(a._VXb(), 0, blobIn.Data, a._F8());
                blobIn.Length = a._F8();

                // The entropy blob is always passed, even when the entropy buffer is empty and its
                // length is 0.
                blobEntropy.Data = Marshal.AllocHGlobal(b._F8());
                Marshal.Copy(b._VXb(), 0, blobEntropy.Data, b._F8());
                blobEntropy.Length = b._F8();

                // A prompt structure is always supplied; only its size is set unless prompting is
                // enabled.
                prompt.Size = Marshal.SizeOf(typeof(PromptInfo));
                if (d > 0)
                {
                    prompt.PromptFlags = 3;
                    prompt.Prompt = e._QIC();
                }

                if (!CryptProtectData(ref blobIn, c._QIC(), ref blobEntropy, IntPtr.Zero,
                    ref prompt, o, ref blobOut))
                {
                    throw new CacheFormatException(109, "Cannot protect data (Error 0x"
                        + NSSystem.GetLastError().ToString("X") + ").");
                }

                // With protectionFlags exactly 8 (the credential-sync value alone), an empty array is returned and
                // nothing is written to the output. If any other bit is combined with it, the blob
                // is returned as usual.
                if (this.protectionFlags != 8)
                {
                    byte[] buffer1 = new byte[blobOut.Length];
                    Marshal.Copy(blobOut.Data, buffer1, 0, blobOut.Length);
                    return buffer1;
                }
                return EmptyData._r9;
            }
            finally
            {
                if (blobIn.Data != IntPtr.Zero)
                    Marshal.FreeHGlobal(blobIn.Data);
                if (blobEntropy.Data != IntPtr.Zero)
                    Marshal.FreeHGlobal(blobEntropy.Data);
                // The output blob comes from the native call, so it is released with FreeHLocal
                // rather than FreeHGlobal.
                NSSystem.FreeHLocal(ref blobOut.Data);
            }
        }

        /// <summary>
        /// Mirrors ProtectData for decryption and writes the description returned by
        /// CryptUnprotectData into c. The prompt text is supplied whether or not prompting is
        /// enabled.
        /// </summary>
        private byte[] UnprotectData(ByteBuffer3 a, ByteBuffer3 b, ByteBuffer3 c, int d, ByteBuffer3 e, int o)
        {
            if (this.useDescriptor)
                return this.UnprotectSecret(a, c);

            DataBlob blobIn = new DataBlob();
            DataBlob blobOut = new DataBlob();
            DataBlob blobEntropy = new DataBlob();
            PromptInfo prompt = new PromptInfo();
            System.Text.StringBuilder sb = null;
            try
            {
                blobIn.Data = Marshal.AllocHGlobal(a._F8());
                Marshal.Copy(a._VXb(), 0, blobIn.Data, a._F8());
                blobIn.Length = a._F8();

                blobEntropy.Data = Marshal.AllocHGlobal(b._F8());
                Marshal.Copy(b._VXb(), 0, blobEntropy.Data, b._F8());
                blobEntropy.Length = b._F8();

                prompt.Size = Marshal.SizeOf(typeof(PromptInfo));
                prompt.PromptFlags = 1;
                prompt.Prompt = e._QIC();

                if (!CryptUnprotectData(ref blobIn, ref sb, ref blobEntropy, IntPtr.Zero,
                    ref prompt, o, ref blobOut))
                {
                    throw new CacheFormatException(110, "Cannot unprotect data (Error 0x"
                        + NSSystem.GetLastError().ToString("X") + ").");
                }

                c._SiB(sb.ToString());

                byte[] buffer1 = new byte[blobOut.Length];
                Marshal.Copy(blobOut.Data, buffer1, 0, blobOut.Length);
                return buffer1;
            }
            finally
            {
                if (blobIn.Data != IntPtr.Zero)
                    Marshal.FreeHGlobal(blobIn.Data);
                if (blobEntropy.Data != IntPtr.Zero)
                    Marshal.FreeHGlobal(blobEntropy.Data);
                NSSystem.FreeHLocal(ref blobOut.Data);
            }
        }

        /// <summary>
        /// Zero or negative counts are ignored. The percentage is clamped to 100 because output can
        /// exceed input: with totalBytes 200, processing 50 gives 25, and processing 250 gives 125,
        /// which is clamped to 100.
        /// </summary>
        public virtual void AddProgressBytes(long a)
        {
            if (a <= 0)
            {
                return;
            }

            this.processedBytes += a;

            int num1 = -1;
            if (this.totalBytes > 0L)
            {
                num1 = (int)((this.processedBytes * 100) / this.totalBytes);
                if (num1 > 100)
                {
                    num1 = 100;
                }
            }

            this.NotifyProgress(processedBytes, num1);
        }

        /// <summary>
        /// Errors are passed to the listener when one was given to the constructor, and are dropped
        /// otherwise.
        /// </summary>
        public override void ReportError(int a, string b)
        {
            if (this.listener != null)
            {
                this.listener._Q6b(a, b);
            }
        }

        /// <summary>
        /// Puts a backslash before each backslash, double quote, comma, less-than, greater-than and
        /// hash sign, so "x,y#z" becomes "x\,y\#z". A null argument throws when its Length is read.
        /// </summary>
        public static string EscapeDescriptor(string a)
        {
            StringBuilder _returnSB = new StringBuilder();

            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] == '\\' || a[i] == '"' || a[i] == ',' ||
                    a[i] == '<' || a[i] == '>' || a[i] == '#')
                {
                    _returnSB.Append('\\');
                }

                _returnSB.Append(a[i]);
            }

            return _returnSB.ToString();
        }

        /// <summary>
        /// Forwards the byte count and percentage, which may be -1 when the total is unknown, to
        /// the listener if one exists.
        /// </summary>
        public virtual void NotifyProgress(long a, int b)
        {
            if (this.listener != null)
            {
                this.listener._9yc(a, b);
            }
        }
        
    }
}
