/*
 * Wraps Windows SSPI/Schannel calls for a TLS channel, plus a set of Win32 helpers that choose
 * their import by platform. SchannelHelpers builds SecBufferDesc descriptors over pinned managed
 * memory and hands them to the provider for handshake steps, alerts, shutdown, record encryption
 * and decryption, attribute queries and SSL chain-policy checks. Most wrappers return the provider
 * status unchanged, but EncryptRecord throws on failure. Handshake input flows through
 * NegotiateSecurityContext and then CopyExtraData, and received records through DecryptRecord and
 * then ExtractMessageParts; each pair shares one SecBuffer array. NativeMethods picks kernel32 or
 * coredll imports for memory copies, time conversion, error text and version checks.
 */
namespace Authentication {
    using System;
    using System.Runtime.InteropServices;
    using nsoftware.Sys.Internal.Public;
    using static Authentication.MemoryApi;
    using SecHandle = Sftp.SecHandle;


    /// <summary>
    /// Stateless wrappers around provider calls; every piece of state (handles, buffers, sizes)
    /// belongs to the caller and is passed in or written back through ref parameters.
    /// </summary>
    internal class SchannelHelpers {

        /// <summary>
        /// Applies a shutdown control token to context and returns the provider status without
        /// throwing. It only applies the token; unlike SendTlsAlert, it makes no context call
        /// afterwards, so no outgoing data is produced here. The caller's token struct is
        /// overwritten.
        /// </summary>
        internal static unsafe int ApplyShutdownToken(ref SecBuffer token, ref SecHandle context) {
            SecBufferDesc bufferDesc = default(SecBufferDesc);
            uint shutdownToken = 1; //SCHANNEL_SHUTDOWN = 1
            // token is pinned because bufferDesc.pBuffers stores its address for the native call;
            // an unpinned ref target could move during the call.
            fixed(SecBuffer* pToken = &token) {

                token.pvBuffer = (byte*)&shutdownToken;
                token.BufferType = 2; //SECBUFFER_TOKEN
                // Four bytes is the size of the uint shutdownToken the buffer points at.
                token.cbBuffer = 4;

                // A single-buffer descriptor; ulVersion 0 is the SECBUFFER_VERSION value the SSPI
                // descriptor expects.
                bufferDesc.cBuffers = 1;
                bufferDesc.pBuffers = pToken;
                bufferDesc.ulVersion = 0;

                // A negative status means failure, and it reaches the caller as is.
                return WinSSL.ApplyControlToken(context, ref bufferDesc);
            }
        }

        /// <summary>
        /// Sends a TLS alert in two steps: it applies an alert control token, then runs one context
        /// call on the same descriptor so the provider writes its output back into token. If the
        /// first step fails, its status is returned and no context call is made. The server flag
        /// selects the server-side or client-side SSPI call.
        /// </summary>
        internal static unsafe int SendTlsAlert(ref SecBuffer token, SecHandle credential, SecHandle context, uint flags, bool server, bool fatal, uint alert) {
            SecBufferDesc bufferDesc = default(SecBufferDesc);

            fixed(SecBuffer* pToken = &token) {
                SCHANNEL_ALERT_TOKEN alertToken = default(SCHANNEL_ALERT_TOKEN);

                alertToken.dwTokenType = 2; //SCHANNEL_ALERT
                // Worked case: fatal = false gives alert type 1 (warning), and fatal = true gives
                // 2.
                alertToken.dwAlertType = (fatal) ? 2 : (uint)1; //FATAL : WARNING
                alertToken.dwAlertNumber = alert;

                // alertToken lives on the stack, so the token buffer cannot outlive this method; both
                // ApplyControlToken and the following context call use it inside the fixed block.
                token.pvBuffer = (byte*)&alertToken;
                token.BufferType = 2; //SECBUFFER_TOKEN
                // The buffer length is the exact struct size, so the provider reads the three
                // fields set above and nothing else.
                token.cbBuffer = sizeof(SCHANNEL_ALERT_TOKEN);

                bufferDesc.cBuffers = 1;
                bufferDesc.pBuffers = pToken;
                bufferDesc.ulVersion = 0;

                int ret = WinSSL.ApplyControlToken(context, ref bufferDesc);
                // Negative SECURITY_STATUS values are failures, so the alert is abandoned before
                // any context call.
                if (ret < 0) {
                    return ret;
                }

                uint ctxrReq;
                ulong ctxrStamp;

                // The attribute flags and expiry the context call writes out are not passed back
                // to the caller.
                ctxrReq = 0;
                ctxrStamp = 0;

                // After the alert token is applied, the context call builds the alert record into
                // bufferDesc; the server side uses AcceptSecurityContext and the client side
                // InitializeSecurityContext.
                if(server) {
                    // No input buffers and no new-context handle are passed, so the existing
                    // context is used in place; 16 is the same native data representation
                    // StepHandshake names.
                    ret = SecurityBase.AcceptSecurityContext(credential, context, null, flags, 16, null, &bufferDesc, ref ctxrReq, ref ctxrStamp);
                }
                else {
                    // The target name is null here because the context already exists; the two
                    // zeros are the reserved arguments.
                    ret = SecurityBase.InitializeSecurityContext(credential, context, null, flags, 0, 16, null, 0, null, &bufferDesc, ref ctxrReq, ref ctxrStamp);
                }

                return ret;
            }
        }

        /// <summary>
        /// Encrypts count plaintext bytes in place inside buffer and returns the length of the
        /// finished record: the header, data and trailer sizes as the provider left them after the
        /// call. Worked case: headerSize 5, count 100 and trailerSize 36 give buffers over bytes
        /// 0–4, 5–104 and 105–140; if the provider keeps those sizes, the result is 141 bytes
        /// starting at buffer[0]. A failure throws NSSystemException instead of returning the code.
        /// </summary>
        internal static unsafe int EncryptRecord(byte[] buffer, int headerSize, int trailerSize, int count, SecHandle context) {
            SecBufferDesc bufferDesc;
            // Four buffers make up the stream layout: header, data, trailer and a trailing empty
            // entry.
            SecBuffer[] buffers = new SecBuffer[4];

            // buffer is pinned for the whole call because all three pointers are derived from its
            // address.
            fixed(byte* bytes = buffer) {
                buffers[0].pvBuffer = bytes;
                buffers[0].cbBuffer = headerSize;
                buffers[0].BufferType = 7; //SECBUFFER_STREAM_HEADER

                // Header, data and trailer must sit back to back in buffer; the caller places plaintext
                // at offset headerSize and leaves trailerSize bytes free after it, so buffer needs at least headerSize + count + trailerSize
                // bytes.
                buffers[1].pvBuffer = bytes + headerSize;
                buffers[1].cbBuffer = count;
                buffers[1].BufferType = 1; //SECBUFFER_DATA

                buffers[2].pvBuffer = bytes + headerSize + count;
                buffers[2].cbBuffer = trailerSize;
                buffers[2].BufferType = 6; //SECBUFFER_STREAM_TRAILER

                buffers[3].pvBuffer = null;
                buffers[3].cbBuffer = 0;
                buffers[3].BufferType = 0;

                bufferDesc.ulVersion = 0;
                bufferDesc.cBuffers = 4;
                // The SecBuffer array is pinned too, since bufferDesc.pBuffers points into it
                // while EncryptMessage runs.
                fixed(SecBuffer* pBuffers = buffers)
                {
                    bufferDesc.pBuffers = pBuffers;

                    // The zero quality-of-protection and sequence-number arguments leave both
                    // choices to the provider.
                    var ret = WinSSL.EncryptMessage(context, 0, &bufferDesc, 0);
                    if(ret < 0) {
                        string msg = "Error encrypting data: " + CodeToString(ret);
                        throw new NSSystemException(msg);
                    }

                    // The sizes are read after the call because the provider may rewrite cbBuffer
                    // (for example, shrink the trailer), so the caller's inputs are not the record
                    // length.
                    return (buffers[0].cbBuffer + buffers[1].cbBuffer + buffers[2].cbBuffer);
                }

            }
        }

        /// <summary>
        /// Runs one client-side handshake step. The first call passes input as null; later calls
        /// pass the received bytes tagged with inputType. The output token starts empty with a null
        /// pointer, so whatever the provider places there can be read with CopyBufferBytes and
        /// released with FreeBuffer. Status codes, including continue-type ones that mean another
        /// round is needed, are returned unchanged for the caller's loop.
        /// </summary>
        internal static unsafe int StepHandshake(SecHandle credential, string targetHost, uint flags, ref uint outFlags, ref ulong expiry, ref SecHandle context, byte[] input, uint inputType, ref SecBuffer output) {
            SecBufferDesc outBufferDesc = default(SecBufferDesc);

            output.pvBuffer = null;
            output.BufferType = 2; // SECBUFFER_TOKEN
            output.cbBuffer = 0;

            // output is pinned because outBufferDesc holds its address while the provider writes
            // the token into it.
            fixed(SecBuffer* pOutput = &output) {

                outBufferDesc.cBuffers = 1;
                outBufferDesc.pBuffers = pOutput;
                outBufferDesc.ulVersion = 0;

                uint dataRep = 16; //SECURITY_NATIVE_DREP

                // A new handle is used on the first call when context is null; later calls pass the same
                // handle as both input and output context.
                SecHandle clientctxh = (context == null) ? new SecHandle() : context;

                int rc = 0;

                // With no input there is no input descriptor at all, which is how the opening
                // message of the handshake is requested.
                if (input == null) {
                    rc = SecurityBase.InitializeSecurityContext(credential, context, targetHost, flags, 0, dataRep, null, 0, clientctxh, &outBufferDesc, ref outFlags, ref expiry);
                }
                else {
                    var bi0 = new SecBuffer();
                    // input is pinned only for the call that reads it; bi0 and inbufs live on the
                    // stack inside this block.
                    fixed(byte* pBuffer = input)
                    {
                        // The caller chooses the input buffer type through inputType, so the same path
                        // serves both token and other input kinds.
                        bi0.BufferType = inputType;
                        bi0.cbBuffer = input.Length;
                        bi0.pvBuffer = pBuffer;

                        SecBufferDesc inbufs = default(SecBufferDesc);
                        inbufs.cBuffers = 1;
                        inbufs.pBuffers = &bi0;
                        inbufs.ulVersion = 0;

                        // This matches the no-input call except for the input descriptor.
                        rc = SecurityBase.InitializeSecurityContext(credential, context, targetHost, flags, 0, dataRep, &inbufs, 0, clientctxh, &outBufferDesc, ref outFlags, ref expiry);
                    }
                }

                // The handle is written back even when rc is an error, so callers must check rc
                // before relying on context.
                context = clientctxh;

                return rc;
            }
        }

        /// <summary>
        /// Exposes the raw buffer pointer as an IntPtr so callers without unsafe code can hold it.
        /// The struct is passed by value, but the pointer it carries is the same.
        /// </summary>
        internal static unsafe IntPtr GetBufferPointer(SecBuffer buffer) {
            return (IntPtr) buffer.pvBuffer;
        }

        /// <summary>
        /// Releases memory the provider allocated for buffer. It is meant only for such
        /// allocations. Because buffer is a copy, the caller's own SecBuffer still holds the old
        /// pointer afterwards.
        /// </summary>
        internal static unsafe void FreeBuffer(SecBuffer buffer) {
            SecurityBase.FreeContextBuffer(buffer.pvBuffer);
        }

        /// <summary>
        /// Copies cbBuffer bytes from native memory into a new managed array; a zero length gives
        /// an empty array. The native buffer is not freed here.
        /// </summary>
        internal static unsafe byte[] CopyBufferBytes(SecBuffer buffer) {
            byte[] ret = new byte[buffer.cbBuffer];
            fixed(byte* bytes = ret)
            {
                NativeMethods.CopyMemory(bytes, buffer.pvBuffer, buffer.cbBuffer);
            }
            return ret;
        }

        /// <summary>
        /// Runs one handshake step as server or client over the bytes of inBuffer from offset up to
        /// inSize. inBufferSec needs at least two elements; after the call, element 1 may describe
        /// trailing extra input, which CopyExtraData then moves. The context handle is replaced
        /// only when the provider actually filled one in. The status is returned unchanged.
        /// </summary>
        internal static unsafe int NegotiateSecurityContext(byte[] inBuffer, SecBuffer[] inBufferSec, uint _fContextReq, SecHandle _cred, bool isSecureServer, int inSize, int offset, ref SecBuffer _outBuffer, ref SecHandle _clientContext, ref uint _contextAttributes, ref ulong _contextExpiration) {
            SecBufferDesc inBufferDesc;
            SecBufferDesc outBufferDesc;
            int ret;
            fixed(byte* bytes = inBuffer) {

                // Worked case: inSize 120 and offset 20 give a token buffer of 100 bytes starting
                // at inBuffer[20].
                inBufferSec[0].pvBuffer = bytes + offset;
                inBufferSec[0].cbBuffer = inSize - offset;
                inBufferSec[0].BufferType = 2; //SECBUFFER_TOKEN

                // The empty second buffer is where the provider reports unused trailing input
                // after the call.
                inBufferSec[1].pvBuffer = null;
                inBufferSec[1].cbBuffer = 0;
                inBufferSec[1].BufferType = 0; //SECBUFFER_EMPTY
                fixed(SecBuffer* pInBuffers = inBufferSec)
                {
                    inBufferDesc.cBuffers = 2;
                    inBufferDesc.pBuffers = pInBuffers;
                    inBufferDesc.ulVersion = 0;

                    _outBuffer.pvBuffer = null;
                    _outBuffer.BufferType = 2; //SECBUFFER_TOKEN
                    _outBuffer.cbBuffer = 0;

                    fixed(SecBuffer* pOutBuffer = &_outBuffer)
                    {
                        outBufferDesc.cBuffers = 1;
                        outBufferDesc.pBuffers = pOutBuffer;
                        outBufferDesc.ulVersion = 0;

                        // With no context yet, a fresh handle receives the new context; otherwise
                        // the existing handle is passed as both input and output context.
                        SecHandle ctxh = (_clientContext == null) ? new SecHandle() : _clientContext;
                        if (isSecureServer) {
                            ret = SecurityBase.AcceptSecurityContext(_cred, _clientContext, &inBufferDesc, _fContextReq, 16, ctxh, &outBufferDesc, ref _contextAttributes, ref _contextExpiration);
                        }
                        else {
                            ret = SecurityBase.InitializeSecurityContext(_cred, _clientContext, null, _fContextReq, 0, 16, &inBufferDesc, 0, ctxh, &outBufferDesc, ref _contextAttributes, ref _contextExpiration);
                        }

                        // A zero handle means no context was created (for example, the first call
                        // failed), so the caller's handle is left as it was rather than set to an
                        // empty one.
                        if (ctxh.dwLower != 0 || ctxh.dwUpper != 0) {
                            _clientContext = ctxh;
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// After a handshake step, copies the extra bytes the provider reported to the end of the
        /// valid data and grows inSize by their count. Worked case: a token buffer at inBuffer[20]
        /// of 100 bytes with 30 extra bytes takes the source inBuffer[90..119] (start + 100 − 30)
        /// and writes it to inBuffer[120..149], so inSize goes from 120 to 150. inBuffer must have
        /// room for those bytes.
        /// </summary>
        internal static unsafe void CopyExtraData(byte[] inBuffer, SecBuffer[] inBufferSec, ref int inSize) {
            fixed(byte* bytes = inBuffer) {
                // Type 5 is SECBUFFER_EXTRA; a missing or empty extra buffer leaves inBuffer and
                // inSize unchanged.
                if (inBufferSec[1].BufferType == 5 && inBufferSec[1].cbBuffer > 0) {
                    byte* inbytes = bytes + inSize;
                    byte* inbytesmov = inBufferSec[0].pvBuffer + inBufferSec[0].cbBuffer - inBufferSec[1].cbBuffer;
                    NativeMethods.CopyMemory(inbytes, inbytesmov, inBufferSec[1].cbBuffer);
                    inSize += inBufferSec[1].cbBuffer;
                }
            }
        }

        /// <summary>
        /// Fills the caller's struct with the negotiated protocol and cipher details; the struct is
        /// pinned so the provider can write into it in place.
        /// </summary>
        internal static unsafe int QueryConnectionInfo(SecHandle context, ref SecPkgContext_ConnectionInfo info) {
            fixed(SecPkgContext_ConnectionInfo* pInfo = &info)
            {
                return SecurityBase.QueryContextAttributes(context, 90, pInfo); //SECPKG_ATTR_CONNECTION_INFO
            }
        }

        /// <summary>
        /// Same pattern as QueryConnectionInfo, with attribute 93 writing session details into
        /// info.
        /// </summary>
        internal static unsafe int QuerySessionInfo(SecHandle context, ref SecPkgContext_SessionInfo info) {
            fixed(SecPkgContext_SessionInfo* pInfo = &info)
            {
                return SecurityBase.QueryContextAttributes(context, 93, pInfo); //SECPKG_ATTR_SESSION_INFO
            }
        }

        /// <summary>
        /// The header and trailer sizes returned here are the kind EncryptRecord takes as
        /// headerSize and trailerSize.
        /// </summary>
        internal static unsafe int QueryStreamSizes(SecHandle context, ref SecPkgContext_StreamSizes sizes) {
            fixed(SecPkgContext_StreamSizes* pSizes = &sizes)
            {
                return SecurityBase.QueryContextAttributes(context, 4, pSizes); //SECPKG_ATTR_STREAM_SIZES
            }
        }

        internal static unsafe int QueryRemoteCertificate(SecHandle context, ref IntPtr remoteCertificate) {
            // The incoming value only seeds the local pointer; the query writes the certificate
            // context pointer through &ceContext.
            CERT_CONTEXT* ceContext = (CERT_CONTEXT*)remoteCertificate;
            // The provider writes a certificate context pointer into ceContext, and that pointer
            // is handed back through remoteCertificate.
            int ret = SecurityBase.QueryContextAttributes(context, 83, &ceContext); //SECPKG_ATTR_REMOTE_CERT_CONTEXT
            // Written back whatever ret is, so callers check ret before using remoteCertificate.
            remoteCertificate = (IntPtr)ceContext;
            return ret;
        }

        /// <summary>
        /// Checks chainContext against the SSL chain policy for serverName and authType. flags goes
        /// both to the policy and to the name decision. A null serverName pins to a null pointer,
        /// which also leaves the name out of the check. The caller's status struct is reset, then
        /// filled by the API.
        /// </summary>
        internal static unsafe bool VerifyCertificateChain(string serverName, IntPtr chainContext, uint authType, int flags, ref CERT_CHAIN_POLICY_STATUS status) {
            SSL_EXTRA_CERT_CHAIN_POLICY_PARA ssl_extra_cert_chain_policy_para; //extended properties
            CERT_CHAIN_POLICY_PARA cert_chain_policy_para; //global properties
            fixed(char* str = serverName) {
                // The cbSize fields tell the API which structure layout it is reading.
                ssl_extra_cert_chain_policy_para.cbSize = sizeof(SSL_EXTRA_CERT_CHAIN_POLICY_PARA);
                ssl_extra_cert_chain_policy_para.dwAuthType = authType;
                // fdwChecks 0 asks the policy to ignore none of its SSL error checks.
                ssl_extra_cert_chain_policy_para.fdwChecks = 0;
                // When the high bit of flags is set, the server name is left out so the chain check
                // skips the name match; otherwise the name in serverName is checked.
                ssl_extra_cert_chain_policy_para.pwszServerName = ((flags & 0x80000000L) != 0) ? null : str; //CERT_CHAIN_POLICY_SSL_F_NO_COMMON_NAME_CERTIFICATE_CHECK
                cert_chain_policy_para.cbSize = sizeof(CERT_CHAIN_POLICY_PARA);
                cert_chain_policy_para.dwFlags = flags;
                cert_chain_policy_para.pvExtraPolicyPara = &ssl_extra_cert_chain_policy_para;
                // Every status field is reset so that nothing from an earlier call survives if the
                // API leaves a field untouched.
                status.cbSize = sizeof(CERT_CHAIN_POLICY_STATUS);
                status.dwError = 0;
                status.lChainIndex = 0;
                status.lElementIndex = 0;
                status.pvExtraPolicyStatus = null;
                fixed(CERT_CHAIN_POLICY_STATUS* policystatus = &status)
                {
                    // The return value only tells whether the policy check ran; the chain verdict
                    // is in status.dwError.
                    return CryptApi.CertVerifyCertificateChainPolicy((void*)4, //CERT_CHAIN_POLICY_SSL,
                                        (void*)chainContext,
                                        &cert_chain_policy_para,
                                        policystatus);
                }
            }
        }

        /// <summary>
        /// Decrypts the bytes of data from start to end in place and returns the provider status
        /// without throwing, unlike EncryptRecord. buffers needs at least four elements; afterwards
        /// they describe the header, plaintext, trailer and any extra bytes, and
        /// ExtractMessageParts reads them. Worked case: start 10 and end 60 hand the provider 50
        /// bytes at data[10].
        /// </summary>
        internal static unsafe int DecryptRecord(SecBuffer[] buffers, SecHandle context, byte[] data, int start, int end) {
            SecBufferDesc bufferDesc;
            fixed (byte* bytes = data) {
                // The whole span from start to end is passed as one data buffer; decryption happens in
                // place and the other three buffers come back filled with header, data, trailer or
                // extra parts.
                buffers[0].pvBuffer = bytes + start;
                buffers[0].cbBuffer = end - start;
                buffers[0].BufferType = 1; //SECBUFFER_DATA

                buffers[1].pvBuffer = null;
                buffers[1].cbBuffer = 0;
                buffers[1].BufferType = 0; //SECBUFFER_EMPTY

                buffers[2].pvBuffer = null;
                buffers[2].cbBuffer = 0;
                buffers[2].BufferType = 0; //SECBUFFER_EMPTY

                buffers[3].pvBuffer = null;
                buffers[3].cbBuffer = 0;
                buffers[3].BufferType = 0; //SECBUFFER_EMPTY

                bufferDesc.ulVersion = 0;
                bufferDesc.cBuffers = 4;
                // The array is pinned because bufferDesc points into it and the provider rewrites
                // the entries during the call.
                fixed(SecBuffer* pBuffers = buffers)
                {
                    bufferDesc.pBuffers = pBuffers;
                    return WinSSL.DecryptMessage(context, &bufferDesc, 0, null);
                }
            }
        }

        /// <summary>
        /// Decrypted data is appended at decrypted, and any extra bytes are placed right after it, ending
        /// at total; both copies write into data, which may overlap the source, so CopyMemory must
        /// tolerate overlap.
        /// </summary>
        internal static unsafe void ExtractMessageParts(byte[] data, SecBuffer[] buffers, ref int decrypted, ref int total) {
            fixed (byte* bytes = data) {
                //check if there's a buffer type SECBUFFER_DATA
                for(int i = 1; i < buffers.Length; i++) {
                    if (buffers[i].BufferType == 1 && (long)buffers[i].pvBuffer != 0) {
                        //for data types this is a leftover
                        //for the handshake operation this could
                        //technically have data but this is disregarded
                       NativeMethods.CopyMemory(bytes + decrypted, buffers[i].pvBuffer, buffers[i].cbBuffer);
                       decrypted += buffers[i].cbBuffer;
                       break;
                    }
                }

                // Extra bytes start right after the copied plaintext, so total begins at the new value
                // of decrypted.
                total = decrypted;
                for(int i = 1; i < buffers.Length; i++) {
                    //check if there's a buffer type SECBUFFER_EXTRA
                    if (buffers[i].BufferType == 5 && (long)buffers[i].pvBuffer != 0) {
                        NativeMethods.CopyMemory(bytes + total, buffers[i].pvBuffer, buffers[i].cbBuffer);
                        total += buffers[i].cbBuffer;
                        break;
                    }
                }
            }
        }

    }


    /// <summary>
    /// Each public helper here checks Environment.OSVersion.Platform: Win32NT uses the kernel32
    /// imports, WinCE uses the coredll imports, and any other platform gets a SystemException
    /// naming the OS.
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    internal class NativeMethods {
        //Platform Invoke Declarations
        const string kernel32 = "kernel32.dll";
        const string coredll = "coredll.dll";

        /// <summary>
        /// Has no CharSet, so the default ANSI marshalling applies to the 128-character name field,
        /// and the GetVersionEx import, which has no CharSet either, resolves to its ANSI form.
        /// </summary>
        internal struct OsVersionInfoEx {
            public int StructSize; // sizeof(OSVERSIONINFOEX)

            public int MajorVersion;
            public int MinorVersion;
            public int BuildNumber;
            public int PlatformId;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string ServicePackName;
            public short ServicePackMajor;
            public short ServicePackMinor;
            public short SuiteMask;
            public byte ProductType;
            public byte Reserved;
        }

        /// <summary>
        /// Declared Unicode to match the wide-character structure RtlGetVersion fills; its size
        /// field is set with Marshal.SizeOf before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct OsVersionInfo {
            public int OsVersionInfoSize;
            public int MajorVersion;
            public int MinorVersion;
            public int BuildNumber;
            public int PlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string ServicePackName;
        }

        /// <summary>
        /// Lets GetWindowsVersionParts call RtlGetVersion through a pointer found at runtime; a
        /// return value of 0 is success.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int RtlGetVersionDelegate(ref OsVersionInfo osv);

        const int FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100;
        const int FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;
        const int FORMAT_MESSAGE_FROM_STRING = 0x00000400;
        const int FORMAT_MESSAGE_FROM_HMODULE = 0x00000800;
        const int FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
        const int FORMAT_MESSAGE_ARGUMENT_ARRAY = 0x00002000;
        const int FORMAT_MESSAGE_MAX_WIDTH_MASK = 0x000000FF;

        internal const byte MarkerOne = 1;
        internal const byte MarkerTwo = 2;
        internal const byte MarkerThree = 3;

        /// <summary>
        /// LoadLibrary, GetProcAddress and FreeLibrary are used together to find RtlGetVersion in
        /// ntdll.dll.
        /// </summary>
        [DllImport(kernel32, EntryPoint = "LoadLibrary")]
        public static extern IntPtr LoadLibrary(string p0);

        [DllImport(kernel32, EntryPoint = "GetProcAddress")]
        public static extern IntPtr GetProcAddress(IntPtr p0, string p1);

        [DllImport(kernel32, EntryPoint = "FreeLibrary")]
        public static extern bool FreeLibrary(IntPtr p0);

        /// <summary>
        /// RtlMoveMemory copies correctly even when the source and destination ranges overlap.
        /// </summary>
        [DllImport(kernel32, EntryPoint = "RtlMoveMemory")]
        static unsafe extern int RtlMoveMemory(byte* p0, byte* p1, int p2);

        /// <summary>
        /// Each NT/CE pair binds the same entry point in a different DLL. P/Invoke resolves an
        /// import only on its first call, so the DLL of the other platform is never loaded.
        /// </summary>
        [DllImport(kernel32, EntryPoint = "FileTimeToLocalFileTime")]
        static unsafe extern bool FileTimeToLocalFileTimeNt(MYFILETIME* p0, MYFILETIME* p1);

        [DllImport(coredll, EntryPoint = "FileTimeToLocalFileTime")]
        static unsafe extern bool FileTimeToLocalFileTimeCe(MYFILETIME* p0, MYFILETIME* p1);

        [DllImport(kernel32, EntryPoint = "FileTimeToSystemTime")]
        static unsafe extern bool FileTimeToSystemTimeNt(MYFILETIME* p0, SYSTEMTIME* p1);

        [DllImport(coredll, EntryPoint = "FileTimeToSystemTime")]
        static unsafe extern bool FileTimeToSystemTimeCe(MYFILETIME* p0, SYSTEMTIME* p1);

        [DllImport(kernel32, EntryPoint = "GetSystemTime")]
        static extern bool GetSystemTimeNt(ref SYSTEMTIME p0);

        [DllImport(coredll, EntryPoint = "GetSystemTime")]
        static extern bool GetSystemTimeCe(ref SYSTEMTIME p0);

        [DllImport(kernel32, EntryPoint = "SystemTimeToFileTime")]
        static extern bool SystemTimeToFileTimeNt(ref SYSTEMTIME p0, ref MYFILETIME p1);

        [DllImport(coredll, EntryPoint = "SystemTimeToFileTime")]
        static extern bool SystemTimeToFileTimeCe(ref SYSTEMTIME p0, ref MYFILETIME p1);

        [DllImport(kernel32, EntryPoint = "GetLastError")]
        static extern int GetLastErrorNt();

        [DllImport(coredll, EntryPoint = "GetLastError")]
        static extern int GetLastErrorCe();

        /// <summary>
        /// CharSet.Auto selects the wide-character FormatMessage on NT.
        /// </summary>
        [DllImport(kernel32, EntryPoint = "FormatMessage", CharSet = CharSet.Auto)]
        static extern int FormatMessageNt(int p0,
                               IntPtr p1,
                               int p2,
                               int p3,
                               ref string p4,
                               int p5,
                               IntPtr p6);

        [DllImport(coredll, EntryPoint = "FormatMessage", CharSet = CharSet.Auto)]
        static extern int FormatMessageCe(int p0,
                               IntPtr p1,
                               int p2,
                               int p3,
                               ref string p4,
                               int p5,
                               IntPtr p6);

        [DllImport(kernel32, EntryPoint = "GetVersionEx")]
        internal static extern bool GetVersionEx(ref OsVersionInfoEx p0);


        //to check for 64-bit running under wow64 process
        //x64 works with x86 here, but x86 requires x64
        [DllImport(kernel32, EntryPoint = "IsWow64Process")]
        static extern bool IsWow64Process([In] IntPtr p0, out bool p1);

        /// <summary>
        /// Index 0 is a blank filler so SYSTEMTIME.wMonth, which runs from 1 to 12, indexes
        /// directly; for example, wMonth 3 gives "Mar".
        /// </summary>
        private static string[] MonthNames = new string[]
        {
            "", "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"
        };

        /// <summary>
        /// Converts a UTC file time to local file time, then to calendar fields, and formats them.
        /// Either failed conversion returns "" instead of throwing. Worked case: format "{1} {0}"
        /// with local day 7 in month 3 gives "Mar 7".
        /// </summary>
        internal static unsafe string FormatFileTime(MYFILETIME time, string format) {
            SYSTEMTIME systemTime;
            MYFILETIME localTime;
            if (!ConvertFileTimeToLocalFileTime(&time, &localTime)) {
                return "";
            }

            if (!ConvertFileTimeToSystemTime(&localTime, &systemTime)) {
                return "";
            }
            // The format string format receives day, month name, year, hour, minute and second as
            // arguments 0 to 5.
            return string.Format(format,
                systemTime.wDay,
                MonthNames[systemTime.wMonth],
                systemTime.wYear,
                systemTime.wHour,
                systemTime.wMinute,
                systemTime.wSecond);
        }

        /// <summary>
        /// Copies length bytes from source to destination. On NT the result is whatever the import
        /// returns; on CE a byte loop runs and 0 is returned; elsewhere it throws.
        /// </summary>
        internal static unsafe int CopyMemory(byte* destination, byte* source, int length) {
            if (System.Environment.OSVersion.Platform == PlatformID.Win32NT) {
                return RtlMoveMemory(destination, source, length);
            }
            else if (System.Environment.OSVersion.Platform == PlatformID.WinCE) {
                // A length of zero or less copies nothing.
                for (int i = 0; i < length; i++)
                    destination[i] = source[i];
                return 0;
            }
            else
            {
                string msg = String.Format("RtlMoveMemory not supported on current operating system ({0}).",
                  System.Environment.OSVersion.ToString());
                throw new SystemException(msg);
            }
        }

        /// <summary>
        /// Thin platform dispatch; the bool is the import's success result, and a false return
        /// means localFileTime was not filled.
        /// </summary>
        internal static unsafe bool ConvertFileTimeToLocalFileTime(MYFILETIME* fileTime, MYFILETIME* localFileTime) {
            if (System.Environment.OSVersion.Platform == PlatformID.Win32NT) {
                return FileTimeToLocalFileTimeNt(fileTime, localFileTime);
            }
            else if (System.Environment.OSVersion.Platform == PlatformID.WinCE) {
                return FileTimeToLocalFileTimeCe(fileTime, localFileTime);
            }
            else
            {
                string msg = String.Format("FileTimeToLocalFileTime not supported on current operating system ({0}).",
                  System.Environment.OSVersion.ToString());
                throw new SystemException(msg);
            }
        }

        /// <summary>
        /// Same dispatch pattern for the calendar-field conversion FormatFileTime runs second.
        /// </summary>
        internal static unsafe bool ConvertFileTimeToSystemTime(MYFILETIME* fileTime, SYSTEMTIME* systemTime) {
            if (System.Environment.OSVersion.Platform == PlatformID.Win32NT) {
                return FileTimeToSystemTimeNt(fileTime, systemTime);
            }
            else if (System.Environment.OSVersion.Platform == PlatformID.WinCE) {
                return FileTimeToSystemTimeCe(fileTime, systemTime);
            }
            else
            {
                string msg = String.Format("FileTimeToSystemTime not supported on current operating system ({0}).",
                  System.Environment.OSVersion.ToString());
                throw new SystemException(msg);
            }
        }

        /// <summary>
        /// Fills systemTime with the current UTC time through the import of the running platform.
        /// </summary>
        internal static bool TryGetSystemTime(ref SYSTEMTIME systemTime) {
            if (System.Environment.OSVersion.Platform == PlatformID.Win32NT) {
                return GetSystemTimeNt(ref systemTime);
            }
            else if (System.Environment.OSVersion.Platform == PlatformID.WinCE) {
                return GetSystemTimeCe(ref systemTime);
            }
            else
            {
                string msg = String.Format("GetSystemTime not supported on current operating system ({0}).",
                  System.Environment.OSVersion.ToString());
                throw new SystemException(msg);
            }
        }

        /// <summary>
        /// Converts calendar fields back to a file time; the bool reports whether the import
        /// succeeded.
        /// </summary>
        internal static bool ConvertSystemTimeToFileTime(ref SYSTEMTIME systemTime, ref MYFILETIME fileTime) {
            if (System.Environment.OSVersion.Platform == PlatformID.Win32NT) {
                return SystemTimeToFileTimeNt(ref systemTime, ref fileTime);
            }
            else if (System.Environment.OSVersion.Platform == PlatformID.WinCE) {
                return SystemTimeToFileTimeCe(ref systemTime, ref fileTime);
            }
            else
            {
                string msg = String.Format("SystemTimeToFileTime not supported on current operating system ({0}).",
                  System.Environment.OSVersion.ToString());
                throw new SystemException(msg);
            }
        }

        /// <summary>
        /// Reads the calling thread's last Win32 error code from the platform import.
        /// </summary>
        internal static int GetLastErrorCode() {
            if (System.Environment.OSVersion.Platform == PlatformID.Win32NT) {
                return GetLastErrorNt();
            }
            else if (System.Environment.OSVersion.Platform == PlatformID.WinCE) {
                return GetLastErrorCe();
            }
            else
            {
                string msg = String.Format("GetLastError not supported on current operating system ({0}).",
                  System.Environment.OSVersion.ToString());
                throw new SystemException(msg);
            }
        }

        /// <summary>
        /// Private dispatch used only by GetLastErrorMessage; the arguments go to the import
        /// unchanged.
        /// </summary>
        static int FormatMessage(int flags,
                            IntPtr source,
                            int messageId, int languageId, ref string buffer, int size, IntPtr arguments) {
            if (System.Environment.OSVersion.Platform == PlatformID.Win32NT) {
                return FormatMessageNt(flags, source, messageId, languageId, ref buffer, size, arguments);
            }
            else if (System.Environment.OSVersion.Platform == PlatformID.WinCE) {
                return FormatMessageCe(flags, source, messageId, languageId, ref buffer, size, arguments);
            }
            else
            {
                string msg = String.Format("FormatMessage not supported on current operating system ({0}).",
                  System.Environment.OSVersion.ToString());
                throw new SystemException(msg);
            }
        }

        /// <summary>
        /// Turns the current last-error code into system message text. The flags ask for the system
        /// message table, no insert processing and a system-allocated buffer; language 0 lets the
        /// system choose. sBuffer starts empty, so "" is what comes back if nothing is written into
        /// it.
        /// </summary>
        internal static string GetLastErrorMessage() {
            int flags = (FORMAT_MESSAGE_ALLOCATE_BUFFER | FORMAT_MESSAGE_IGNORE_INSERTS | FORMAT_MESSAGE_FROM_SYSTEM);
            string sBuffer = "";

            FormatMessage(flags, IntPtr.Zero, GetLastErrorCode(), 0, ref sBuffer, 0, IntPtr.Zero);
            return sBuffer;
        }

        /// <summary>
        /// Returns true unless GetVersionEx succeeds and reports a workstation product type; a
        /// failed GetVersionEx call therefore also yields true. Non-NT platforms throw.
        /// </summary>
        internal static bool IsServerOperatingSystem() {
            if (System.Environment.OSVersion.Platform == PlatformID.Win32NT) {
                OsVersionInfoEx ver = new OsVersionInfoEx();
                ver.StructSize = Marshal.SizeOf(typeof(OsVersionInfoEx));

                return ! (GetVersionEx(ref ver) && ver.ProductType == 1/*VER_NT_WORKSTATION*/);
            }
            else
            {
                string msg = String.Format("FormatMessage not supported on current operating system ({0}).",
                  System.Environment.OSVersion.ToString());
                throw new SystemException(msg);
            }
        }

        /// <summary>
        /// Packs the major version into the high 16 bits and the minor into the low 16, dropping
        /// the build. Worked case: 6.1 gives (6 &lt;&lt; 16) | 1 = 393217.
        /// </summary>
        internal static int GetWindowsVersionNumber() {
            int[] parts = GetWindowsVersionParts();
            return ((parts[0] << 16) | (parts[1] & 0xFFFF));
        }

        /// <summary>
        /// Returns { major, minor, build }. RtlGetVersion is tried first because it reports the
        /// real version regardless of application compatibility settings. Any exception on that
        /// path is swallowed and GetVersionEx is used instead; if that also fails, a
        /// SystemException is thrown. Non-NT platforms throw.
        /// </summary>
        internal static int[] GetWindowsVersionParts() {
            if (System.Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                try
                {
                    IntPtr hModule = LoadLibrary("ntdll.dll");
                    if (hModule != IntPtr.Zero)
                    {
                        IntPtr ptr = GetProcAddress(hModule, "RtlGetVersion");
                        if (ptr != IntPtr.Zero)
                        {
                            // The raw function pointer is wrapped in the delegate so managed code
                            // can call it with the marshalled OsVersionInfo.
                            RtlGetVersionDelegate osvDel = (RtlGetVersionDelegate)Marshal.GetDelegateForFunctionPointer(ptr, typeof(RtlGetVersionDelegate));
                            OsVersionInfo osvi = new OsVersionInfo();
                            osvi.OsVersionInfoSize = Marshal.SizeOf(typeof(OsVersionInfo));

                            // Only a zero status counts; anything else falls through to the
                            // GetVersionEx path.
                            if (osvDel != null && osvDel(ref osvi) == 0)
                                return new int[] { osvi.MajorVersion, osvi.MinorVersion, osvi.BuildNumber };
                        }
                        FreeLibrary(hModule);
                    }
                }
                catch { }

                // Fallback path, reached when ntdll.dll or RtlGetVersion is missing, the call
                // fails, or an exception was swallowed.
                OsVersionInfoEx ver = new OsVersionInfoEx();
                ver.StructSize = Marshal.SizeOf(typeof(OsVersionInfoEx));
                if (GetVersionEx(ref ver))
                {
                    return new int[] { ver.MajorVersion, ver.MinorVersion, ver.BuildNumber };
                }
                else
                {
                    throw new SystemException(String.Format("Failed to get Win32NT version ({0})",
                      System.Environment.OSVersion.ToString()));
                }
            }
            else
            {
                string msg = String.Format("FormatMessage not supported on current operating system ({0}).",
                  System.Environment.OSVersion.ToString());
                throw new SystemException(msg);
            }
        }

        /// <summary>
        /// An 8-byte IntPtr means a 64-bit process, so the OS must be 64-bit. Otherwise, on version
        /// 5.1 or later, a 32-bit process is checked for WOW64; a failed check, or an earlier OS,
        /// gives false.
        /// </summary>
        internal static bool Is64BitOperatingSystem() {
            //if we are a 64-bit process, we are 64 bit
            if (System.IntPtr.Size == 8) return true;
            // The version check keeps IsWow64Process from being called on systems older than 5.1.
            if ((System.Environment.OSVersion.Version.Major == 5 &&
                 System.Environment.OSVersion.Version.Minor >= 1)
                 || System.Environment.OSVersion.Version.Major >= 6)
            {
                // The Process object is disposed after use; only its handle is needed for the
                // WOW64 query.
                using (System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess())
                {
                    //if we are 32-bit process, we may be 64-bit running w/WOW64
                    bool bIsWow64;
                    if (!IsWow64Process(process.Handle, out bIsWow64)) return false;
                    return bIsWow64;
                }
            }
            else
                return false;
        }
    }
}
