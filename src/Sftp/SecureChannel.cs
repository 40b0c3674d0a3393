/*
 * Carries a byte stream over TLS by driving a Windows security context through the SSLSockFilter
 * wrappers. BeginHandshake acquires or reuses a credential handle and, on a client, sends the
 * first handshake token; after that the transport pushes received bytes in through Feed. Received
 * bytes collect in one shared buffer whose front part is plaintext ready for the consumer and
 * whose tail is input not yet processed. OnHandshakeData runs ProcessHandshake until the context
 * is established and DecryptRecord afterwards, handing plaintext to
 * IConnectionEvents.OnDecryptedData or leaving it for Read. A finished handshake checks the peer
 * certificate through the chain policy, optional OCSP/CRL and custom CA checks, and the observer's
 * callback, and then Write encrypts in chunks sized from the context's stream sizes. Close-notify,
 * renegotiation and alerts reuse the same context, and negotiated values go into a property table.
 */
#pragma warning disable 1591

namespace Sftp
{
    #region Using

    using System;
    using System.Collections;
    using System.Text;
    using System.Security.Cryptography.X509Certificates;
    using System.Net.Sockets;
    using System.Collections.Generic;
    using nsoftware.Sys.Internal.Public;
    #endregion

    internal partial class SecureChannel : ExpectSession, ISecureStream
    {
        /// <summary>
        /// Authentication types passed to VerifyCertificate: a server checking its client's
        /// certificate passes AuthTypeClient, and a client checking its server passes
        /// AuthTypeServer.
        /// </summary>
        private const int AuthTypeClient = 1;
        private const int AuthTypeServer = 2;

        /// <summary>
        /// Base request flags given to every context call (first hello, each handshake step,
        /// close-notify and alerts); ProcessHandshake adds bit 2 to them when a server must verify
        /// its client.
        /// </summary>
        private const uint ContextFlags = 49436u;
        /// <summary>
        /// Status codes compared against the results of the context calls; informational codes are
        /// positive and errors negative, so the code tests for failure with scRet &lt; 0.
        /// </summary>
        private const int SEC_I_CONTINUE_NEEDED = 590610;
        private const int SEC_I_CONTEXT_EXPIRED = 590615;
        private const int SEC_I_INCOMPLETE_CREDENTIALS = 590624;
        private const int SEC_I_RENEGOTIATE = 590625;
        /// <summary>
        /// SEC_E_INCOMPLETE_MESSAGE makes ProcessHandshake and DecryptRecord return false, so
        /// processing stops until Feed supplies more bytes.
        /// </summary>
        private const int SEC_E_INCOMPLETE_MESSAGE = -2146893032;
        /// <summary>
        /// Signed form of 0x800B010F, so it equals the value VerifyCertificate returns for the
        /// CN-mismatch case of its switch.
        /// </summary>
        private const int CERT_E_CN_NO_MATCH = -2146762481;

        private bool m_bDecryptStarted;
        private bool m_bEncryptStarted;
        private bool m_bShutdownReceived;
        /// <summary>
        /// True while handshake input is expected; while it is set, Write throws and
        /// OnHandshakeData sends input to ProcessHandshake rather than to the consumer.
        /// </summary>
        private bool m_bNeedChallenge;
        /// <summary>
        /// Set by DecryptRecord on a renegotiate status; OnHandshakeData turns it back into
        /// m_bNeedChallenge so that later input goes to ProcessHandshake again.
        /// </summary>
        private bool m_handshakeRenegotiateStarted;
        private bool m_bReuseSession;
        private bool m_bCheckRevocation;
        private bool m_bChainAsString;
        private int m_nCredentialFlags;
        private int m_nProtocols;
        /// <summary>
        /// Passed to the chain policy check; ProcessHandshake sets its top bit for one repeated
        /// verification after adding a trusted certificate, then clears it.
        /// </summary>
        private int m_nIgnoreCertErrors;
        /// <summary>
        /// Once decryption has started, the count of plaintext bytes at the front of
        /// m_cbHandshakeBuffer; the bytes from this index up to m_cbHandshakeBytes are input not
        /// yet decrypted.
        /// </summary>
        private int m_nDecryptedBytes;
        /// <summary>
        /// Total bytes held in m_cbHandshakeBuffer, plaintext and unprocessed input together;
        /// before decryption starts, all of them are handshake input or pass-through data.
        /// </summary>
        private int m_cbHandshakeBytes;
        private int m_nHeaderSize;
        private int m_nMaximumMessageSize;
        private int m_nTrailerSize;
        private int m_nChainFlags;
        /// <summary>
        /// The single receive buffer shared by the handshake, decryption and Read; BeginHandshake
        /// allocates it at 64 KiB and only Feed enlarges it.
        /// </summary>
        private byte[] m_cbHandshakeBuffer;
        /// <summary>
        /// Encryption scratch buffer laid out as header, message and trailer; InitStreamSizes sizes
        /// it after the handshake, so Write cannot encrypt before that.
        /// </summary>
        private byte[] m_cbIOBufferEncrypt;
        private CredentialHandle m_SSCred;
        private SecHandle m_contextPtr;
        private CertificateHandle2 m_clientCert;
        private IConnectionEvents m_streamSocket;
        private IHandshakeObserver m_logger;

        public static bool IsWindowsXP;
        public static bool SupportsAlpn;

        /// <summary>
        /// IsWindowsXP comes from the runtime's OS version 5.1. SupportsAlpn comes from the NT
        /// version, which holds the major version in its high 16 bits and the minor in its low 16.
        /// For 0x00060003 the major is 6 and the minor 3, so ALPN is enabled; 0x00060001 gives
        /// false. If the query throws, SupportsAlpn keeps its default of false.
        /// </summary>
        static SecureChannel()
        {
            Version version = Environment.OSVersion.Version;
            IsWindowsXP = version.Major == 5 && version.Minor == 1;
            try
            {
                int ntVersion = RtlLib.GetWin32NTVersion();
                int minor = ntVersion & 0xFFFF;
                int major = ntVersion >> 16;
                SupportsAlpn = major > 6 || major == 6 && minor >= 3;
            }
            catch (Exception)
            {
            }
        }

        private bool m_bIsClient = true;
        private bool m_bVerifyCertificate = true;
        private bool m_enableRenegotiate = true;
        private DigestOptions m_validationOptions = new DigestOptions();
        private string m_strCertificateName = "";
        private string m_strTargetHost = "";
        private string m_strCertificateStore = "";
        private string m_ALPN = "";
        private string m_sNegotiatedALPN = "";
        /// <summary>
        /// Negotiated values keyed by SSLNegotiated* names, filled by ProcessHandshake and
        /// GetConnectionInfo. GetNegotiationProperties returns this same table, and
        /// GetNegotiatedVersion reads the version back from it.
        /// </summary>
        private Hashtable m_hshExtendedInfo = new Hashtable(6);
        private string m_sCustomCAStore = "";
        /// <summary>
        /// m_Sync serializes Write calls; m_syncHandshakeBuffer serializes Feed together with all
        /// the receive processing it triggers.
        /// </summary>
        private object m_Sync = new object();
        private object m_syncHandshakeBuffer = new object();

        /// <summary>
        /// Only stores settings; no credential handle or context exists until BeginHandshake.
        /// </summary>
        public SecureChannel(bool isClient, bool checkRevocation, int credentialFlags, String certificateStore,
            int ignoreCertErrors, bool reuseSession, int chainFlags, bool chainAsString)
            : base(new Object())
        {
            m_bIsClient = isClient;
            m_bCheckRevocation = checkRevocation;
            m_nCredentialFlags = credentialFlags;
            m_strCertificateStore = certificateStore;
            m_nIgnoreCertErrors = ignoreCertErrors;
            m_bReuseSession = reuseSession;
            m_nChainFlags = chainFlags;
            m_bChainAsString = chainAsString;
        }

        /// <summary>
        /// Deletes the security context and ignores any failure, then always releases the base
        /// state.
        /// </summary>
        protected override void OnRelease()
        {
            try
            {
                try
                {
                    DeleteContext();
                }
                catch
                {
                }
            }
            finally
            {
                base.OnRelease();
            }
        }

        public void SetCertificateName(String certificateName)
        {
            m_strCertificateName = certificateName;
        }

        public void SetTargetHost(String targetHost)
        {
            m_strTargetHost = targetHost;
        }

        public void SetVerifyCertificate(bool verify)
        {
            m_bVerifyCertificate = verify;
        }

        public void SetClientCertificate(CertificateHandle2 clientcert)
        {
            m_clientCert = clientcert;
        }

        /// <summary>
        /// With SetCredentials this lets a handle acquired by one channel be passed to another;
        /// that channel's BeginHandshake reuses it when reuse is on and Matches accepts the current
        /// settings.
        /// </summary>
        public Object GetCredentials()
        {
            return m_SSCred;
        }

        public void SetCredentials(Object cred)
        {
            // The cast throws for any object that is not a CredentialHandle.
            m_SSCred = (CredentialHandle) cred;
        }

        public void SetProtocols(int protocols)
        {
            m_nProtocols = protocols;
        }

        public void ApplyConnectionSettings(SessionCache settings)
        {
        }

        /// <summary>
        /// Objects that do not implement IHandshakeObserver are ignored and leave any earlier
        /// logger in place. BeginHandshake and the handshake paths log through m_logger without a
        /// null check, so a valid logger must be set before BeginHandshake.
        /// </summary>
        public void SetLogger(Object logger)
        {
            if (logger is IHandshakeObserver)
            {
                m_logger = (IHandshakeObserver)logger;
            }
        }

        public void SetReuseSession(bool reuse)
        {
            m_bReuseSession = reuse;
        }

        public void SetChainAsString(bool chainAsString)
        {
            m_bChainAsString = chainAsString;
        }

        public void SetAllowRenegotiation(bool allow)
        {
            m_enableRenegotiate = allow;
        }

        public Object GetSecurityContext()
        {
            return m_contextPtr;
        }

        public void SetAlpnProtocols(string protocols)
        {
            m_ALPN = protocols;
        }

        /// <summary>
        /// Returns the ALPN protocol the server selected, recorded by ProcessHandshake on the
        /// client side; it is empty until then and BeginHandshake resets it.
        /// </summary>
        public string GetNegotiatedCipher()
        {
            return m_sNegotiatedALPN;
        }

        public void SetValidationOptions(DigestOptions options)
        {
            m_validationOptions = options;
        }

        public void SetCaCertificates(string caCertificates)
        {
            m_sCustomCAStore = caCertificates;
        }

        public Hashtable GetNegotiationProperties()
        {
            return m_hshExtendedInfo;
        }

        /// <summary>
        /// Resets per-connection state and makes sure a matching credential handle exists before
        /// any handshake traffic. A client also sends its hello here, while a server waits for the
        /// client's hello to arrive through Feed.
        /// </summary>
        public void BeginHandshake(IConnectionEvents events)
        {
            m_streamSocket = events;
            m_cbHandshakeBuffer = new byte[65536];
            m_bShutdownReceived = false;
            m_bDecryptStarted = m_bEncryptStarted = false;
            m_sNegotiatedALPN = "";
            m_bNeedChallenge = true;
            IntPtr certContext;
            SecHandle credential;
            try
            {
                // The client certificate context is part of the match test, so changing the
                // certificate forces new credentials.
                certContext = m_clientCert == null ? IntPtr.Zero : m_clientCert.GetContext();
                // A cached handle is disposed when reuse is on but its stored parameters differ
                // from the current ones; the next branch then acquires a fresh handle.
                if (m_bReuseSession && m_SSCred != null
                    && !m_SSCred.Matches(m_nProtocols, m_bIsClient, m_bVerifyCertificate, m_bCheckRevocation, m_nCredentialFlags,
                                        m_strCertificateName, m_strCertificateStore, certContext))
                {
                    m_SSCred.Dispose();
                    m_SSCred = null;
                }
                // When reuse is off, any existing handle is disposed and replaced on every
                // handshake, so resuming happens only with reuse on and a handle that still
                // matches.
                if (!m_bReuseSession || m_SSCred == null)
                {
                    try
                    {
                        credential = null;
                        if (m_SSCred != null)
                        {
                            m_SSCred.Dispose();
                            m_SSCred = null;
                        }
                        credential = CertLib.AcquireCredentials(m_nProtocols, m_bIsClient, m_bVerifyCertificate, m_bCheckRevocation, m_nCredentialFlags,
                            m_strCertificateName, m_strCertificateStore, certContext, null);
                        m_SSCred = new CredentialHandle(credential);
                        // The parameters are stored on the handle so that a later Matches call can
                        // compare them.
                        m_SSCred.SetParameters(m_nProtocols, m_bIsClient, m_bVerifyCertificate, m_bCheckRevocation, m_nCredentialFlags,
                                                m_strCertificateName, m_strCertificateStore, certContext);

                        m_logger.LogSslMessage(GetEnabledVersions(m_nProtocols));
                    }
                    catch (NSSystemException exc)
                    {
                        // Acquisition failures become CryptoException code 273, which the outer
                        // handler wraps again.
                        throw (new CryptoException(exc, 273, exc.Message));
                    }
                }
                else
                {
                    m_logger.LogSslMessage("Resuming previous SSL session.");
                }
                if (m_bIsClient)
                {
                    m_logger.LogSslMessage("Starting secure channel handshake.");
                    StartHandshake();
                }
                // Counts every byte already in the buffer as plaintext, so the first DecryptRecord
                // starts reading after them.
                m_nDecryptedBytes = m_cbHandshakeBytes;
            }
            catch (Exception exc)
            {
                // Every failure, including the CryptoException from the inner handler, leaves here
                // wrapped in a new CryptoException.
                throw (new CryptoException(exc));
            }
        }

        /// <summary>
        /// After decryption starts, only the decrypted front part counts. Before that, buffered
        /// bytes count only when no handshake is pending, because they are then raw pass-through
        /// data.
        /// </summary>
        public bool HasBufferedPlaintext()
        {
            if (m_bDecryptStarted)
            {
                return m_nDecryptedBytes > 0;
            }
            else
            {
                return !m_bNeedChallenge && m_cbHandshakeBytes > 0;
            }
        }

        /// <summary>
        /// Copies plaintext from the front of the shared buffer and shifts the rest down. For
        /// example, with 10 bytes held, 6 of them decrypted, and count 100, count becomes 6; the
        /// remaining 4 input bytes move to the front, m_cbHandshakeBytes becomes 4 and
        /// m_nDecryptedBytes becomes 0.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            // Limits count to the free space after offset in the caller's array, and then to the
            // bytes available to read.
            count = Math.Min(buffer.Length - offset, count);
            if (m_bDecryptStarted)
            {
                count = Math.Min(m_nDecryptedBytes, count);
            }
            else
            {
                count = Math.Min(m_cbHandshakeBytes, count);
            }
            Array.Copy( m_cbHandshakeBuffer , 0 , buffer , offset , count );
            Array.Copy( m_cbHandshakeBuffer , count , m_cbHandshakeBuffer , 0 , m_cbHandshakeBytes - count );
            m_cbHandshakeBytes -= count;
            if (m_bDecryptStarted)
            {
                m_nDecryptedBytes -= count;
            }

            // Once the peer has ended the session and the buffer is empty, a close-notify is
            // returned and the stream is told of the shutdown.
            if (m_bShutdownReceived && m_cbHandshakeBytes == 0)
            {
                SendCloseNotify();
                m_streamSocket.OnShutdown(true);
            }
            return count;
        }

        /// <summary>
        /// Appends received bytes under the receive lock and processes them at once. A cb of 0
        /// reports that the peer disconnected.
        /// </summary>
        public void Feed(byte[] buffer , int offset , int cb )
        {
            lock (m_syncHandshakeBuffer)
            {
                // Grows the buffer only when the free space is too small, to exactly the needed
                // size plus one. For example, with a 65536-byte buffer holding 65000 bytes and cb
                // 1000, only 536 bytes are free, so the new buffer is 66001 bytes.
                if (cb > m_cbHandshakeBuffer.Length - m_cbHandshakeBytes)
                {
                    byte[] newBuffer = new byte[m_cbHandshakeBytes + cb + 1];
                    Array.Copy(m_cbHandshakeBuffer, 0, newBuffer, 0, m_cbHandshakeBuffer.Length);
                    m_cbHandshakeBuffer = newBuffer;
                }
                Array.Copy(buffer, offset, m_cbHandshakeBuffer, m_cbHandshakeBytes, cb);
                OnHandshakeData(cb);
            }
        }

        /// <summary>
        /// Runs the receive state machine after read new bytes were added. It alternates between
        /// ProcessHandshake and DecryptRecord until one reports that no complete record remains,
        /// handles a pending renegotiation, and delivers plaintext to the stream.
        /// </summary>
        private void OnHandshakeData(int read)
        {
            // A zero read while a handshake is pending ends the handshake wait, so later bytes are
            // treated as pass-through data.
            if(read == 0)
            {
                if(m_bNeedChallenge)
                {
                    String s = "Remote end disconnected during SSL handshake.";
                    m_logger.LogSslMessage(s);
                    m_bNeedChallenge = false;
                }
            }
            else
            {
                m_cbHandshakeBytes += read;
                if(m_bNeedChallenge)
                {
                    m_logger.LogSslMessage( "Receiving " + read + " bytes of handshake data." );
                }
                // With no handshake pending and no decryption started, new bytes are not processed
                // and go straight to delivery below.
                bool keepProcessing = m_bDecryptStarted || m_bNeedChallenge;
                while(keepProcessing)
                {
                    // A renegotiation flagged by DecryptRecord during the loop switches the next
                    // pass to ProcessHandshake.
                    if(m_handshakeRenegotiateStarted)
                    {
                        m_bNeedChallenge = true;
                        m_handshakeRenegotiateStarted = false;
                    }
                    if(m_bNeedChallenge)
                    {
                        keepProcessing = ProcessHandshake();
                    }
                    else if(m_bDecryptStarted)
                    {
                        keepProcessing = DecryptRecord();
                    }
                }
            }
            // A renegotiation flagged on the last decrypt pass is handled here: a client sends a
            // new hello, and either side waits for handshake input again.
            if(m_handshakeRenegotiateStarted)
            {
                if (m_bIsClient)
                {
                    StartHandshake();
                }
                m_bNeedChallenge = true;
                m_handshakeRenegotiateStarted = false;
            }
            // OnDecryptedData returns how many bytes it consumed, and those bytes are removed from
            // the front. For example, with 100 plaintext bytes and 40 consumed, 60 stay at the
            // front for the next delivery or Read.
            if(!m_bNeedChallenge)
            {
                int i = m_bDecryptStarted ? m_nDecryptedBytes : m_cbHandshakeBytes;
                i = m_streamSocket.OnDecryptedData(m_cbHandshakeBuffer, 0, i);
                if (m_bDecryptStarted)
                {
                    m_nDecryptedBytes -= i;
                }
                m_cbHandshakeBytes -= i;
                Array.Copy(m_cbHandshakeBuffer, i, m_cbHandshakeBuffer, 0, m_cbHandshakeBytes);
            }
            // Reports the shutdown only when all buffered bytes are consumed, so plaintext that
            // arrived before the close is delivered first.
            if (m_bShutdownReceived && m_cbHandshakeBytes == 0)
            {
                m_streamSocket.OnShutdown(true);
            }
        }

        /// <summary>
        /// Encrypts and sends data once the context is established; before the first handshake or
        /// with none pending, the bytes go out unchanged with the caller's flags. Calls are
        /// serialized on m_Sync.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count, int pDataFlags)
        {
            lock(m_Sync)
            {
                EnsureOpen();
                if(m_bNeedChallenge)
                {
                    // WSAEWOULDBLOCK (10035) is thrown while a handshake is in progress, so the
                    // caller must retry after the handshake completes.
                    throw(new System.Net.Sockets.SocketException(10035));
                }
                if (m_bEncryptStarted)
                {
                    // Splits data into chunks no larger than the maximum message size. For
                    // example, 40000 bytes with a maximum of 16384 become records of 16384, 16384
                    // and 7232 bytes.
                    while (count > 0)
                    {
                        int chunk = Math.Min(count, m_nMaximumMessageSize);
                        // The plaintext is copied after the header space so that Encrypt can fill
                        // the header and trailer around it in the same buffer.
                        Array.Copy(buffer, offset, m_cbIOBufferEncrypt, m_nHeaderSize, chunk);
                        int iLen = 0;
                        try
                        {
                           iLen = SSLSockFilter.Encrypt(m_cbIOBufferEncrypt, m_nHeaderSize, m_nTrailerSize, chunk, m_contextPtr);
                        }
                        catch (NSSystemException exc)
                        {
                            throw (new CryptoException(exc, 283, exc.Message));
                        }
                        // Sends the encrypted length iLen, while also passing the plaintext chunk
                        // length.
                        m_streamSocket.SendData(m_cbIOBufferEncrypt, 0, iLen, 1, chunk);
                        // Flag 2 records the current chunk as pending data in a buffer sized to
                        // that chunk; flag 3 clears the pending data.
                        if (pDataFlags == 2)
                        {
                            byte[] pending = new byte[chunk];
                            Array.Copy(buffer, offset, pending, 0, chunk);
                            m_streamSocket.SetPendingData(pending);
                        }
                        else if (pDataFlags == 3)
                        {
                            m_streamSocket.SetPendingData(null);
                        }
                        count -= chunk;
                        offset += chunk;
                    }
                }
                else
                {
                    m_streamSocket.SendData(buffer, offset, count, pDataFlags, count);
                }
            }
        }

        /// <summary>
        /// Creates the client context and sends the first hello. m_contextPtr is filled by
        /// reference, and every later context call uses it.
        /// </summary>
        private void StartHandshake()
        {
            SecBuffer outBuffer;
            outBuffer = default(SecBuffer);
            uint dwSSPIFlags;
            uint dwSSPIOutFlags = 0u;
            ulong tsExpiry = 0ul;

            dwSSPIFlags = ContextFlags;

            int scRet = 0;
            byte[] alpnBytes = GetAlpnExtension();
            // ALPN is dropped with a warning when the system cannot send it, so the handshake
            // still proceeds without it.
            if (alpnBytes != null && !SupportsAlpn)
            {
                alpnBytes = null;
                if (m_logger != null)
                {
                    m_logger.LogSslMessage("WARNING: The ALPN extension is not supported on this system. The ALPN extension is only supported on Windows 8.1/Windows Server 2012 or later.");
                }
            }

            if (alpnBytes == null)
            {
                scRet = SSLSockFilter.InitalizeSecurityContext(m_SSCred.GetHandle(), m_strTargetHost, dwSSPIFlags, ref dwSSPIOutFlags,
                    ref tsExpiry, ref m_contextPtr, null, 0u, ref outBuffer);
            } 
            else 
            {
                scRet = SSLSockFilter.InitalizeSecurityContext(m_SSCred.GetHandle(), m_strTargetHost, dwSSPIFlags, ref dwSSPIOutFlags,
                    ref tsExpiry, ref m_contextPtr, alpnBytes, 18u, ref outBuffer);
            }
            // The hello is sent only when the call asks to continue and produced a non-empty
            // token; the context buffer is freed even if sending throws.
            if ( scRet == SEC_I_CONTINUE_NEEDED
                 && outBuffer.cbBuffer != 0
                 && SSLSockFilter.GetPVBuffer(outBuffer) != IntPtr.Zero)
            {

                try
                {
                    if (m_logger != null)
                    {
                        m_logger.LogSslMessage( GetHelloMessage( SSLSockFilter.GetBuffer( outBuffer) ) );
                        m_logger.LogSslMessage( "Sending " + outBuffer.cbBuffer + " bytes of handshake data." );
                    }
                    SendToken(outBuffer);
                    m_bNeedChallenge = true;
                }
                finally
                {
                    SSLSockFilter.FreeContextBuffer(outBuffer);
                }
            }
        }

        /**
        * Returns true if more handshake data remains to be processed.
        */
        private bool ProcessHandshake()
        {
            // Feeds the buffered input to the context as one handshake step, sends any token it
            // produces, and on completion verifies the peer and switches to encryption. Failures
            // are reported through CompleteHandshake rather than thrown.
            SecBuffer[] inBuffers = new SecBuffer[2];
            SecBuffer outBuffer;
            outBuffer = default(SecBuffer);
            uint dwSSPIFlags;
            uint dwSSPIOutFlags = 0u;
            ulong tsExpiry = 0ul;
            int scRet = 0;

            dwSSPIFlags = ContextFlags;
            bool fServer = !m_bIsClient;
            string partner = fServer ? "client" : "server";
            // A server that must verify its client adds bit 2 to the request flags.
            if (fServer && m_bVerifyCertificate)
            {
                dwSSPIFlags |= 2u;
            }

            // The input starts at m_nDecryptedBytes and runs to m_cbHandshakeBytes, so handshake
            // data after earlier plaintext is processed without moving that plaintext.
            scRet = SSLSockFilter.GetSecurityContext(m_cbHandshakeBuffer, inBuffers, dwSSPIFlags, m_SSCred.GetHandle(),
                fServer, m_cbHandshakeBytes, m_nDecryptedBytes, ref outBuffer, ref m_contextPtr, ref dwSSPIOutFlags, ref tsExpiry);

            // The token branch runs on success, on continue-needed, and on a failure whose output
            // flags have bit 16384 set.
            if((long)scRet == 0 || scRet == SEC_I_CONTINUE_NEEDED
                || scRet < 0 && (dwSSPIOutFlags & 16384u) != 0)
            {
                if (fServer)
                {
                    // Handshake type 1 is a ClientHello. Its cipher list and the server's reply
                    // are logged only when a reply token exists and the hello passes
                    // ParseClientHelloMessage.
                    if (GetHandshakeType(m_cbHandshakeBuffer) == 1)
                    {
                        int recordLength = 0;
                        if (outBuffer.cbBuffer != 0 && ParseClientHelloMessage(m_cbHandshakeBuffer, ref recordLength))
                        {
                            m_logger.LogSslMessage(GetHelloMessage(m_cbHandshakeBuffer));

                            // The server parses its own outgoing reply token as a ServerHello to
                            // learn the chosen version and suite.
                            ServerHello hello = NewServerHelloMessage(SSLSockFilter.GetBuffer(outBuffer));
                            m_logger.LogSslMessage("Selected TLS Version: " + hello.GetVersionName());
                            m_logger.LogSslMessage("Selected Cipher Suite: " + hello.GetCipherSuiteName());

                            try
                            {
                                // Keeps the text before the character that precedes the first "(":
                                // for a name such as "NAME (x)" it stores "NAME". A name without
                                // "(" makes Substring throw, and nothing is stored.
                                string cipherSuite = hello.GetCipherSuiteName().Substring(0, hello.GetCipherSuiteName().IndexOf("(", StringComparison.Ordinal) - 1);
                                DictionaryHelper.Put(m_hshExtendedInfo, "SSLNegotiatedCipherSuite", cipherSuite);
                            }
                            catch (Exception) { }
                        }
                    }
                }
                else if (GetHandshakeType(m_cbHandshakeBuffer) == 2)
                {
                    // On a client, a buffered record of type 2 (ServerHello) gives the selected
                    // version, the cipher suite and the ALPN protocol.
                    ServerHello shm = NewServerHelloMessage(m_cbHandshakeBuffer);
                    if (shm != null)
                    {
                        m_logger.LogSslMessage("Selected TLS Version: " + shm.GetVersionName());
                        m_logger.LogSslMessage("Selected Cipher Suite: " + shm.GetCipherSuiteName());
                        try
                        {
                            m_sNegotiatedALPN = shm.GetSelectedProtocol();
                            string cipherSuite = shm.GetCipherSuiteName().Substring(0, shm.GetCipherSuiteName().IndexOf("(", StringComparison.Ordinal) - 1);
                            DictionaryHelper.Put(m_hshExtendedInfo, "SSLNegotiatedCipherSuite", cipherSuite);
                        }
                        catch (Exception) { }
                    }
                }
                // Sends any reply token and then frees the context buffer.
                if (outBuffer.cbBuffer != 0 && SSLSockFilter.GetPVBuffer(outBuffer) != IntPtr.Zero)
                {
                    try
                    {
                        m_logger.LogSslMessage("Sending " + outBuffer.cbBuffer + " bytes of handshake data.");
                        SendToken(outBuffer);
                    }
                    finally
                    {
                        SSLSockFilter.FreeContextBuffer(outBuffer);
                    }
                }
            }
            if (scRet == SEC_E_INCOMPLETE_MESSAGE)
            {
                return false;
            }
            // A hard failure ends the handshake with an error and closes the connection.
            if (scRet < 0)
            {
                string msg = string.Format("Error during handshake: {0}", NSSystem.FormatMessage(scRet));
                m_bNeedChallenge = false;
                CompleteHandshake(new CryptoException(TlsHandshakeContext.ErrorHandshakeFailure, msg));
                CloseConnection();
            }
            // Drops the handshake bytes just consumed: the count falls back to the plaintext mark,
            // and SaveExtra then keeps whatever input the call reported as extra.
            m_cbHandshakeBytes = m_nDecryptedBytes;
            SSLSockFilter.SaveExtra(m_cbHandshakeBuffer, inBuffers, ref m_cbHandshakeBytes);
            // Status 0 means the context is established. A client always checks the server
            // certificate, while a server checks the client's only when verification is on.
            if((long)scRet == 0)
            {
                if (!fServer || m_bVerifyCertificate)
                {
                    IntPtr ptr = IntPtr.Zero;
                    string localStatus = null;
                    string subjectName = null;
                    string issuerName = null;
                    string certificate = null;
                    string chain = "";
                    try
                    {
                        // Gets the peer's certificate context; a failure is reported but still
                        // goes on to the observer callback below with empty details.
                        int verifyResult = SSLSockFilter.QueryContextAttributes(m_contextPtr, ref ptr);
                        if ((long)verifyResult != 0)
                        {
                            string message = String.Concat("Can't find ", partner, " certificate. Error ", verifyResult.ToString("X8"));
                            m_logger.LogSslMessage(message);
                            ReportError(new CryptoException(TlsHandshakeContext.ErrorCertificateValidation, message));
                        }
                        else
                        {
                            verifyResult = VerifyCertificate(ptr, fServer ? "" : m_strTargetHost, (uint)(fServer ? AuthTypeClient : AuthTypeServer),
                                ref localStatus, ref subjectName, ref issuerName, ref certificate, ref chain);
                            // On a name mismatch, when the top bit of m_nIgnoreCertErrors is clear
                            // and a target host is set, the received certificate text is added as
                            // trusted for the target host and verification repeats once with that
                            // bit set. Any exception in this step is ignored and keeps the first
                            // result.
                            if (verifyResult == CERT_E_CN_NO_MATCH && (m_nIgnoreCertErrors & 0x80000000L) == 0
                                && !ByteUtil.IsNullOrEmpty(m_strTargetHost))
                            {
                                try
                                {
                                    CertificateHandle2 rootcert = new CertificateHandle2(ByteUtil.GetBytes(certificate));
                                    if (KeyFileReader.AddTrustedCertificate(m_strTargetHost, rootcert, null) == CryptoErrorNames.Success)
                                    {
                                        m_nIgnoreCertErrors = unchecked((int)(m_nIgnoreCertErrors | 0x80000000L));
                                        // chain is cleared first because VerifyCertificate appends
                                        // to it.
                                        chain = "";
                                        verifyResult = VerifyCertificate(ptr, fServer ? "" : m_strTargetHost, (uint)(fServer ? AuthTypeClient : AuthTypeServer),
                                            ref localStatus, ref subjectName, ref issuerName, ref certificate, ref chain);
                                        // Clearing the bit again lets the next handshake take this
                                        // path anew.
                                        m_nIgnoreCertErrors = m_nIgnoreCertErrors & 0x7FFFFFFF;
                                    }
                                }
                                catch (Exception) { }
                            }

                            if ((long)verifyResult == 0)
                            {
                                // OCSP / CRL checking
                                if (m_validationOptions.PrimaryMode > 0 || m_validationOptions.SecondaryMode > 0)
                                {
                                    // The PEM chain is split, and its first certificate is checked
                                    // together with the whole chain using the configured OCSP/CRL
                                    // flags.
                                    int flags = m_validationOptions.ToFlags();
                                    List<CertificateHandle2> certchain = KeyFileReader.SplitCertificatesFromPem(chain);
                                    string[] errorArray = new string[1];
                                    string[] statusArray = new string[1];
                                    uint ocspError = KeyFileReader.VerifyChainWithFlags(certchain[0], "", chain, "", 0, errorArray, statusArray, flags);
                                    if (ocspError == 0)
                                    {
                                        m_logger.LogSslMessage("OCSP/CRL check OK.");
                                        verifyResult = 0;
                                        localStatus = "OK";
                                    }
                                    else
                                    {
                                        // A failed OCSP/CRL check keeps the result nonzero and
                                        // takes the status text from the check.
                                        verifyResult = 1359;
                                        localStatus = statusArray[0];
                                        m_logger.LogSslMessage(localStatus);
                                        ReportError(new CryptoException(TlsHandshakeContext.ErrorCertificateValidation, "OCSP/CRL check failed"));
                                    }
                                }
                            }
                            // When the result is still nonzero and a custom CA store is set, the
                            // first certificate is checked against that store, with the rest of
                            // the chain joined as intermediates and the expected hash supplied.
                            // Success here overrides any earlier failure, including an OCSP/CRL
                            // failure.
                            if ((long)verifyResult != 0 && !ByteUtil.IsNullOrEmpty(m_sCustomCAStore))
                            {
                                List<CertificateHandle2> certs = KeyFileReader.SplitCertificatesFromPem(chain);
                                string remaining = "";
                                for (int i = 1; i < certs.Count; i++)
                                {
                                    remaining = String.Concat(remaining, ByteUtil.GetString(certs[i].GetEncoded()), CertificateSeparator);
                                }
                                string[] errorArr = new string[1];
                                string[] notifArr = new string[1];
                                uint caError = KeyFileReader.VerifyChainWithParameters(certs[0], remaining, m_sCustomCAStore, m_validationOptions.ExpectedHash, "", 0, errorArr,
                                    notifArr, 0, true, "");
                                if (caError == 0)
                                {
                                    m_logger.LogSslMessage("Verified certificate chain with trusted CA certificates successfully");
                                    verifyResult = 0;
                                    localStatus = "OK";
                                }
                                else
                                {
                                    m_logger.LogSslMessage("Verification of certificate chain with trusted CA certificates failed");
                                }
                            }
                            // ReportError raises the error event without stopping the handshake;
                            // whether to go on is decided by the observer verdict below.
                            if ((long)verifyResult != 0)
                            {
                                string local = String.Concat("Error verifying ", partner, " certificate: ", verifyResult.ToString("X8"));
                                m_logger.LogSslMessage(local);
                                ReportError(new CryptoException(TlsHandshakeContext.ErrorCertificateValidation, local));
                            }
                        }
                        // The verdict starts as whether verification passed, and
                        // CertificateCheckCore may change it. If it comes back false, the
                        // handshake fails and decryption never starts, even when verification
                        // passed.
                        bool[] notifyResult = new bool[] { verifyResult == 0 };
                        m_logger.CertificateCheckCore(ByteUtil.GetBytes(certificate), subjectName, issuerName, localStatus, notifyResult);

                        if (!notifyResult[0])
                        {
                            m_logger.LogSslMessage( String.Concat( partner , " certificate verification failed. Aborting connection..." ) );
                            SystemException exc = new SystemException( String.Concat( partner , " certificate verification failed. Connection aborted." ) );
                            CompleteHandshake(exc);
                            return false;
                        }
                    }
                    finally
                    {
                        // Frees the certificate context returned by QueryContextAttributes on
                        // every path.
                        if (ptr != IntPtr.Zero)
                        {
                            WinSSL.CertFreeCertificateContext(ptr);
                        }
                    }
                }
                // From here on, Write encrypts and received records are decrypted; InitStreamSizes
                // must run before Write can build records.
                m_bNeedChallenge = false;
                m_bDecryptStarted = m_bEncryptStarted = true;
                // GetConnectionInfo also records SSLNegotiatedVersion, which DecryptRecord later
                // reads for renegotiation.
                m_logger.LogSslMessage( GetConnectionInfo() );
                InitStreamSizes();
                SecPkgContext_SessionInfo sessionInfo;
                // With validation options enabled, the session must report dwFlags of 1, otherwise
                // the handshake fails with code 293. A failed query leaves the structure zeroed,
                // which also fails this test.
                if (m_validationOptions.Enabled)
                {
                    sessionInfo = default(SecPkgContext_SessionInfo);
                    if ((long)SSLSockFilter.QueryContextAttributes(m_contextPtr, ref sessionInfo) != 0)
                    {
                        m_logger.LogSslMessage("Failed to query session infomartion");
                    }
                    if (sessionInfo.dwFlags != 1u)
                    {
                        CompleteHandshake(new CryptoException(293, "TLS session is not resumed"));
                        return false;
                    }
                }
                CompleteHandshake(null);
            }
            // Returning true makes OnHandshakeData call ProcessHandshake again; a client without a
            // certificate continues anyway after logging.
            if (scRet == SEC_I_INCOMPLETE_CREDENTIALS)
            {
                m_logger.LogSslMessage("Client certificate requested from server.");
                if (m_bIsClient && m_clientCert == null)
                {
                    m_logger.LogSslMessage("Client certificate is not specified.");
                }
                return true;
            }
            // Input left past the plaintext mark means another record is already buffered. After
            // success the loop then moves on to DecryptRecord for application data that arrived
            // with the last handshake message.
            return m_cbHandshakeBytes > m_nDecryptedBytes;
        }

        /// <summary>
        /// Returns the DER encoding of a certificate context as PEM text labelled CERTIFICATE, and
        /// throws a plain Exception when no bytes come back.
        /// </summary>
        private String GetCertificatePem(IntPtr pCertificateContext)
        {
            byte[] pvBuffer = CertLib.GetDEREncoded(pCertificateContext);

            if (pvBuffer == null || pvBuffer.Length == 0)
            {
                throw (new System.Exception());
            }

            byte[] pem = ByteUtil.WrapPem(ByteUtil.Base64Encode(pvBuffer), "CERTIFICATE");
            return ByteUtil.GetString(pem);
        }

        /**
        * Returns true if more received data remains to be decrypted.
        */
        private bool DecryptRecord()
        {
            // Decrypts the record at the plaintext mark in place; LocateData then updates both the
            // mark and the byte count from the result buffers.
            SecBuffer[] buffers = new SecBuffer[4];

            int scRet = SSLSockFilter.DecryptData(buffers, m_contextPtr, m_cbHandshakeBuffer, m_nDecryptedBytes, m_cbHandshakeBytes);
            if (scRet == SEC_E_INCOMPLETE_MESSAGE)
            {
                return false;
            }
            // On Windows XP, a successful decrypt with an empty type-1 buffer is treated as the
            // end of the session when the record is an alert.
            if (IsWindowsXP && (long)scRet == 0)
            {
                for (int i = 1; i < buffers.Length; i++)
                {
                    if (buffers[i].BufferType == 1u
                        && buffers[i].cbBuffer == 0)
                    {
                        // 21 is the TLS alert record type.
                        if (m_cbHandshakeBuffer[m_nDecryptedBytes] != 21)
                        {
                            break;
                        }
                        scRet = SEC_I_CONTEXT_EXPIRED;
                        break;
                    }
                }
            }

            // The peer ended the session: decryption stops, a close-notify is returned if
            // encryption is still on, and OnShutdown follows once the buffered bytes are drained.
            if (scRet == SEC_I_CONTEXT_EXPIRED)
            {
                m_bShutdownReceived = true;
                m_bDecryptStarted = false;
                m_logger.LogSslMessage("Remote end signaled end of session.");
                if(m_bEncryptStarted)
                {
                    SendCloseNotify();
                }
            }
            else if (scRet == SEC_I_RENEGOTIATE)
            {
                // Renegotiation is accepted when allowed, and also whenever the recorded version
                // is TLS1.3.
                if (m_enableRenegotiate || GetNegotiatedVersion().Equals("TLS1.3", StringComparison.Ordinal))
                {
                    m_handshakeRenegotiateStarted = true;
                    m_logger.LogSslMessage("Renegotiate.");
                }
                else
                {
                    m_logger.LogSslMessage("Renegotiate is disabled. Send NO_RENEGOTIATION alert message.");
                    // Sends alert 100, the NO_RENEGOTIATION alert named in the log, and goes on
                    // decrypting with the current context.
                    SendAlert(false, 100);
                }
            }
            else if ((long)scRet != 0)
            {
                // Any other failure closes the connection only when renegotiation is disabled,
                // then throws CryptoException 284 out through Feed.
                if (!m_enableRenegotiate)
                {
                    CloseConnection();
                }
                string msg = "Error decrypting data: " + NSSystem.FormatMessage(scRet);
                throw (new CryptoException( 284 , msg ));
            }
            SSLSockFilter.LocateData(m_cbHandshakeBuffer, buffers, ref m_nDecryptedBytes, ref m_cbHandshakeBytes);
            // Continues only while decryption is active and undecrypted input remains, so a close
            // or incomplete record ends the loop.
            return m_bDecryptStarted && m_cbHandshakeBytes > m_nDecryptedBytes;
        }

        /// <exception cref="CryptoException">On cert verif failure or other error</exception>
        private int VerifyCertificate(IntPtr certContext, string serverName, uint authType, ref string status,
                                ref string subject, ref string issuer, ref string certificate, ref string chain)
        {
            // Builds a chain for the peer certificate with m_nChainFlags and checks it against
            // serverName with m_nIgnoreCertErrors. Failures to build or check the chain throw
            // through RaiseError.
            IntPtr chainContext = IntPtr.Zero;

            certificate = "";
            int id = 0;
            subject = CertLib.GetSubject(certContext);
            issuer = CertLib.GetIssuer(certContext);
            try
            {
                try
                {
                    chainContext = CertMgrLib.GetChainContext(certContext, m_nChainFlags);
                }
                catch (NSSystemException nsysExc)
                {
                    id = 274;
                    RaiseError(new CryptoException(nsysExc));
                    return id;
                }
                CERT_CHAIN_POLICY_STATUS certChainPolicyStatus = default(CERT_CHAIN_POLICY_STATUS);
                if (!SSLSockFilter.VerifyCertificateChainPolicy(serverName, chainContext, authType, m_nIgnoreCertErrors, ref certChainPolicyStatus))
                {
                    id = 275;
                    string localMessage = "Cannot verify certificate chain: " + NSSystem.FormatLastError();
                    RaiseError(new CryptoException(275, localMessage));
                    return id;
                }
                // A nonzero policy error is returned as is. status becomes serverName, the code in
                // brackets and its description; for a host "h" and 0x800B0101 that is "h
                // [800B0101] A required certificate is not within its validity period." A zero
                // error gives "OK" alone.
                id = (int)certChainPolicyStatus.dwError;
                status = serverName + " [" + certChainPolicyStatus.dwError.ToString("X8") + "] ";
                switch (certChainPolicyStatus.dwError)
                {
                    case 0u:
                        status = "OK";
                        break;
                    case 0x80096004u:
                        status += "The signature of the certificate cannot be verified.";
                        break;
                    case 0x80096019u:
                        status += "The certificate's basic constraints are invalid or missing.";
                        break;
                    case 0x80092010u:
                        status += "The certificate or signature has been revoked.";
                        break;
                    case 0x80092013u:
                        status += "Since the revocation server was offline, the called function was not able to complete the revocation check.";
                        break;
                    case 0x800B0101u:
                        status += "A required certificate is not within its validity period.";
                        break;
                    case 0x800B0102u:
                        status += "The validity periods of the certification chain do not nest correctly.";
                        break;
                    case 0x800B0103u:
                        status += "A certificate that can only be used as an end-entity is being used as a CA or visa versa.";
                        break;
                    case 0x800B0106u:
                        status += "A certificate is being used for a non permitted purpose.";
                        break;
                    case 0x800B0109u:
                        status += "A certification chain processed correctly but terminated in a root certificate not trusted by the trust provider.";
                        break;
                    case 0x800B010Au:
                        status += "A chain of certificates was not correctly created.";
                        break;
                    case 0x800B010Cu:
                        status += "A certificate in the chain has been explicitly revoked by its issuer.";
                        break;
                    case 0x800B010Du:
                        status += "The root certificate is a testing certificate and policy settings disallow test certificates.";
                        break;
                    case 0x800B010Eu:
                        status += "The revocation process could not continue. The certificates could not be checked.";
                        break;
                    case 0x800B010Fu:
                        status += "The certificate's CN name does not match the passed value.";
                        break;
                    case 0x800B0110u:
                        status += "The certificate is not valid for the requested usage.";
                        break;
                    default:
                        status += "(unknown status code)";
                        break;
                }
                // Walks every simple chain and, within each, every element that has a certificate
                // context, appending each PEM with CertificateSeparator between entries.
                if (chainContext != IntPtr.Zero)
                {
                    IntPtr simpleChain = CertMgrLib.GetChain(chainContext);
                    int chainCount = CertMgrLib.GetChainCount(chainContext);
                    for (int i = 0; i < chainCount; i++)
                    {
                        IntPtr element = CertMgrLib.GetChainElem(simpleChain);
                        int elementCount = CertMgrLib.GetChainElemCount(simpleChain);
                        for (int j = 0; j < elementCount && CertMgrLib.GetCertContext(element) != IntPtr.Zero; element = CertMgrLib.GetNextChainElem(element), j++)
                        {
                            IntPtr elementContext = CertMgrLib.GetCertContext(element);
                            if (chain.Length > 0)
                            {
                                chain += CertificateSeparator;
                            }
                            chain += GetCertificatePem(elementContext);
                        }
                        simpleChain = CertMgrLib.GetNextChain(simpleChain);
                    }
                }
                // certificate is either the full chain or only the peer's PEM, depending on
                // m_bChainAsString.
                if (m_bChainAsString)
                {
                    certificate = chain;
                }
                else
                {
                    certificate = GetCertificatePem(certContext);
                }
            }
            finally
            {
                // The chain context is freed even when building the PEM text throws.
                if (chainContext != IntPtr.Zero)
                {
                    WinSSL.CertFreeCertificateChain(chainContext);
                }
            }
            return id;
        }

        /// <summary>
        /// Reads the header, maximum message and trailer sizes from the context and allocates the
        /// encryption buffer from their sum; sizes of 5, 16384 and 36 give 16425 bytes. A failed
        /// query throws.
        /// </summary>
        private void InitStreamSizes()
        {
            SecPkgContext_StreamSizes ss;
            ss = default(SecPkgContext_StreamSizes);
            int status = SSLSockFilter.QueryContextAttributes(m_contextPtr, ref ss);
            if ((long)status != 0)
            {
                RaiseError(new SystemException("Could not retrieve needed SSL parameters from the system: 0x" + status.ToString("x")));
                return;
            }
            m_nHeaderSize = ss.cbHeader;
            m_nMaximumMessageSize = ss.cbMaximumMessage;
            m_nTrailerSize = ss.cbTrailer;
            try
            {
                m_cbIOBufferEncrypt = new byte[m_nHeaderSize + m_nMaximumMessageSize + m_nTrailerSize];
            }
            catch (SystemException exc)
            {
                RaiseError(exc);
            }
        }

        /// <summary>
        /// Wraps any exception as a CryptoException, passes it to the stream's error handler and,
        /// for a ConnectionDefaults observer, fires its error event with the code; it does not
        /// throw.
        /// </summary>
        private void ReportError(System.Exception exc)
        {
            CryptoException cryptoExc = exc is CryptoException ? (CryptoException) exc : new CryptoException(exc);

            if (m_streamSocket != null)
            {
                m_streamSocket.OnError(cryptoExc);
            }
            if (m_logger != null && m_logger is ConnectionDefaults)
            {
                ((ConnectionDefaults)m_logger).FireError(cryptoExc.GetCode(), exc.Message);
            }
        }

        /// <summary>
        /// Copies the token bytes out of the context buffer and sends them whole with flag 1;
        /// nothing is sent when no stream is attached. Callers free the context buffer.
        /// </summary>
        private void SendToken(SecBuffer token)
        {
            byte[] pvBuffer = SSLSockFilter.GetBuffer(token);
            if (m_streamSocket != null)
            {
                m_streamSocket.SendData(pvBuffer, 0, pvBuffer.Length , 1 , pvBuffer.Length);
            }
        }

        /// <summary>
        /// Setting the handle to null after deletion makes repeated calls do nothing.
        /// </summary>
        private void DeleteContext()
        {
            if (m_contextPtr != null)
            {
                WinSSL.DeleteSecurityContext.Invoke(m_contextPtr);
                m_contextPtr = null;
            }
        }

        /// <summary>
        /// Sends a TLS close-notify only while encryption is active.
        /// </summary>
        private void SendCloseNotify()
        {
            if (m_bEncryptStarted)
            {
                SecBuffer outBuffer;
                outBuffer = default(SecBuffer);
                uint dwSSPIFlags;
                uint dwSSPIOutFlags = 0u;
                ulong tsExpiry = 0ul;
                // ApplyControlToken prepares the shutdown, and the following context call produces
                // the close-notify bytes. With no context, or a failed control call, nothing is
                // sent and m_bEncryptStarted stays set.
                if (m_contextPtr == null || SSLSockFilter.ApplyControlToken(ref outBuffer, ref m_contextPtr) < 0)
                {
                    return;
                }
                dwSSPIFlags = ContextFlags;
                int scRet = SSLSockFilter.InitalizeSecurityContext(m_SSCred.GetHandle(), m_strTargetHost, dwSSPIFlags, ref dwSSPIOutFlags,
                    ref tsExpiry, ref m_contextPtr, null, 0u, ref outBuffer);
                if (scRet >= 0 && SSLSockFilter.GetPVBuffer(outBuffer) != IntPtr.Zero && outBuffer.cbBuffer != 0)
                {
                    try
                    {
                        SendToken(outBuffer);
                    }
                    finally
                    {
                        SSLSockFilter.FreeContextBuffer(outBuffer);
                    }
                }
                // Clearing the flag makes later calls from Read, DecryptRecord or Shutdown do
                // nothing once close-notify has been handled.
                m_bEncryptStarted = false;
            }
        }

        /// <summary>
        /// Errors from sending close-notify are stored with SetError, so Shutdown does not throw
        /// them.
        /// </summary>
        public void Shutdown()
        {
            try
            {
                SendCloseNotify();
            }
            catch (System.Exception exc)
            {
                SetError(exc);
            }
        }

        /// <summary>
        /// Sends close-notify, then disconnects when the observer is a SecureTcpClient.
        /// </summary>
        private void CloseConnection()
        {
            Shutdown();
            if (m_logger != null && m_logger is SecureTcpClient)
            {
                ((SecureTcpClient)m_logger).Disconnect();
            }
        }

        /// <summary>
        /// Builds an alert token for the current context and sends it. A failure status throws a
        /// CryptoException, while an empty token sends nothing.
        /// </summary>
        private void SendAlert( bool fClient, int alert)
        {
            SecBuffer alertBuffer;
            alertBuffer = default(SecBuffer);

            uint dwSSPIFlags = ContextFlags;

            int scRet = SSLSockFilter.BuildAlertMessage(ref alertBuffer, m_SSCred.GetHandle(), m_contextPtr, dwSSPIFlags, !m_bIsClient, fClient, (uint)alert);
            if (scRet < 0)
            {
                throw new CryptoException(String.Format("Error during build alert message: {0}", NSSystem.FormatMessage(scRet)));
            }

            if (SSLSockFilter.GetPVBuffer(alertBuffer) != IntPtr.Zero && alertBuffer.cbBuffer != 0)
            {
                try
                {
                    SendToken(alertBuffer);
                }
                finally
                {
                    SSLSockFilter.FreeContextBuffer(alertBuffer);
                }
            }
        }

        /// <summary>
        /// Queries the negotiated protocol, cipher, hash and key exchange, builds one log line from
        /// them, and stores them in m_hshExtendedInfo. If the query fails it stores nothing and
        /// returns a fixed message.
        /// </summary>
        private String GetConnectionInfo()
        {
            SecPkgContext_ConnectionInfo connectionInfo;
            connectionInfo = default(SecPkgContext_ConnectionInfo);

            int scRet = SSLSockFilter.QueryContextAttributes(m_contextPtr, ref connectionInfo);
            if ((long)scRet != 0)
            {
                return "Connection info not available.";
            }
            string strText = "Negotiated SSL parameters:";
            uint hashBits = 0;
            strText += " Protocol: ";

            string strVersion = "";
            // Each protocol name covers two adjacent flag values, such as 1024 and 2048 for
            // TLS1.2; an unlisted value is shown as eight hex digits.
            switch(connectionInfo.dwProtocol)
            {
                case 1:
                case 2:
                    strVersion = "PCT1";
                    break;
                case 4:
                case 8:
                    strVersion = "SSL2";
                    break;
                case 16:
                case 32:
                    strVersion = "SSL3";
                    break;
                case 64:
                case 128:
                    strVersion = "TLS1";
                    break;
                case 4096:
                case 8192:
                    strVersion = "TLS1.3";
                    break;
                case 1024:
                case 2048:
                    strVersion = "TLS1.2";
                    break;
                case 256:
                case 512:
                    strVersion = "TLS1.1";
                    break;
                default:
                    strVersion = connectionInfo.dwProtocol.ToString("X8");
                    break;
            }
            strText += strVersion;
            strText += " Cipher: ";
            string strResultCipherName = "";
            switch(connectionInfo.aiCipher)
            {
                case 26625:
                    strResultCipherName = "RC4";
                    break;
                case 26115:
                    strResultCipherName = "Triple DES";
                    break;
                case 26114:
                    strResultCipherName = "RC2";
                    break;
                case 26113:
                case 26124:
                    strResultCipherName = "DES";
                    break;
                case 26122:
                    strResultCipherName = "Skipjack";
                    break;
                case 26126:
                case 26127:
                case 26128:
                case 26129:
                    strResultCipherName = "AES";
                    break;
                default:
                    strResultCipherName = connectionInfo.aiCipher.ToString("X4");
                    break;
            }
            strText += strResultCipherName;

            strText += " Cipher strength: " + (int) connectionInfo.dwCipherStrength;
            strText += " Hash: ";
            switch(connectionInfo.aiHash)
            {
                case 32771:
                    strText += "MD5";
                    hashBits = 128;
                    break;
                case 32772:
                    strText += "SHA";
                    hashBits = 160;
                    break;
                case 32780:
                    strText += "SHA256";
                    hashBits = 256;
                    break;
                case 32781:
                    strText += "SHA384";
                    hashBits = 384;
                    break;
                case 32782:
                    strText += "SHA512";
                    hashBits = 512;
                    break;
                default:
                    strText += connectionInfo.aiHash.ToString("X4");
                    break;
            }
            // A reported hash strength of 0 falls back to the bits chosen in the switch, so SHA256
            // gives 256; an unknown hash with zero strength shows 0.
            strText += " Hash strength: " + (connectionInfo.dwHashStrength == 0 ? hashBits : connectionInfo.dwHashStrength);
            strText += " Key exchange: ";
            string exchangeName = "";
            switch(connectionInfo.aiExch)
            {
                case 9216:
                case 41984:
                    exchangeName = "RSA";
                    break;
                case 43522:
                    exchangeName = "DH Ephemeral";
                    break;
                case 43524:
                    exchangeName = "KEA";
                    break;
                case 44550:
                    exchangeName = "ECDH Ephemeral RSA";
                    break;
                default:
                    exchangeName = connectionInfo.aiExch.ToString("X4");
                    break;
            }
            strText += exchangeName + " Key exchange strength: " + (int) connectionInfo.dwExchStrength;
            // The stored version string is the one DecryptRecord compares with "TLS1.3".
            DictionaryHelper.Put(m_hshExtendedInfo, "SSLNegotiatedVersion", strVersion);
            DictionaryHelper.Put(m_hshExtendedInfo, "SSLNegotiatedCipher", strResultCipherName);
            DictionaryHelper.Put(m_hshExtendedInfo, "SSLNegotiatedKeySize", String.Concat((int)connectionInfo.dwCipherStrength));
            DictionaryHelper.Put(m_hshExtendedInfo, "SSLNegotiatedKeyExchange", exchangeName);
            DictionaryHelper.Put(m_hshExtendedInfo, "SSLNegotiatedKeyExchangeSize", String.Concat((int)connectionInfo.dwExchStrength));

            return strText;
        }

        /// <summary>
        /// Throws the given exception as is; callers use it to abort verification or setup.
        /// </summary>
        private void RaiseError(Exception exc)
        {
            throw exc;
        }

        /// <summary>
        /// Notify status and set the class members. Pass exc == null if successfully authenticated.
        /// </summary>
        private void CompleteHandshake(Exception exc)
        {
            // On failure, the error is stored with SetError and handed to a SecureTcpClient
            // observer; on success, null is passed.
            CryptoException cryptoExc = null;
            if (exc != null)
            {
                cryptoExc = exc is CryptoException ? (CryptoException)exc : new CryptoException(exc);
                SetError(cryptoExc);
            }
            if (m_logger != null && m_logger is SecureTcpClient)
            {
                ((SecureTcpClient)m_logger).HandshakeCompleteCore(cryptoExc);
            }
            if (m_streamSocket != null)
            {
                m_streamSocket.OnHandshakeCompleted();          // Notify the TLS channel setup/accept is completed regardless of success or fail.
            }
        }

        /// <summary>
        /// Builds the ALPN protocol list from the configured comma separated protocol names.
        /// </summary>
        private byte[] GetAlpnExtension()
        {
            // Each name gets a one-byte length prefix. For "h2,http/1.1" the list is 3 + 9 = 12
            // bytes, written after an Int32 of 18 (12 + 6), an Int32 of 2 and an Int16 of 12.
            if (!ByteUtil.IsNullOrEmpty(m_ALPN))
            {
                BufferWriter extension = new BufferWriter();
                String[] namelistArr = ByteUtil.Split(m_ALPN, ",");
                // An empty split result means no extension is sent.
                if (namelistArr.Length == 0)
                {
                    return null;
                }

                BufferWriter namelistWriter = new BufferWriter();
                int index;
                for (index = 0; index < namelistArr.Length; index ++)
                {
                    // Names longer than 255 characters are skipped, since a single byte holds each
                    // length.
                    if (namelistArr[index].Length <= 255)
                    {
                        namelistWriter.WriteByte((byte)(namelistArr[index].Length & 0xFF));
                        namelistWriter.WriteBytes(ByteUtil.GetBytes(namelistArr[index]));
                    }
                }

                byte[] namelistBytes = namelistWriter.ToArray();
                extension.WriteInt32(namelistBytes.Length + 4 + 2);
                extension.WriteInt32(2);
                extension.WriteInt16(namelistBytes.Length);
                extension.WriteBytes(namelistBytes);
                return extension.ToArray();
            }
            return null;
        }

        /// <summary>
        /// Check that the received record holds a complete client hello with well formed extensions.
        /// </summary>
        /// <param name="data">received clienthello bytes</param>
        /// <param name="length">record length, then handshake message length</param>
        private bool ParseClientHelloMessage(byte[] data, ref int length)
        {
            // Reads the fixed ClientHello fields in order and checks that the declared extensions
            // fill the handshake body exactly. Any read past the data throws and returns false.
            try
            {
                DataBuffer reader = new DataBuffer();
                reader.SetData(data);

                // content type
                reader.ReadByte();

                // version
                reader.ReadUInt16();

                // record length
                length = reader.ReadUInt16();
                // Rejects a record header that claims more bytes than data holds.
                if (length + 5 > data.Length)
                {
                    return false;
                }
                // An oversized record is only logged, and parsing goes on.
                if (length >= MaxRecordSize)
                {
                    m_logger.LogSslMessage("Error in response record: The client returned a record larger than the maximum supported size (16K).");
                }

                // handshake type
                reader.ReadByte();

                // handshake length
                length = reader.ReadUInt24();

                // tls version
                reader.ReadUInt16();

                // random
                reader.ReadBytes(32);

                // session ID
                reader.ReadBytes(reader.ReadByte());

                // cipher suites
                reader.ReadBytes(reader.ReadUInt16());

                // compression methods
                reader.ReadBytes(reader.ReadByte());

                int iExtensionLength = reader.ReadUInt16();

                // The body starts after the 5-byte record header and 4-byte handshake header, so
                // the extensions must end at offset length + 9. For a 200-byte body they must end
                // at 209.
                if (reader.Position() + iExtensionLength != length + 9)
                {
                    return false;
                }

                // Each extension uses 4 header bytes plus its data. An overrun drives the
                // remainder negative and the hello is rejected below.
                while (iExtensionLength > 0)
                {
                    int iExtensionType = reader.ReadUInt16();
                    int iExtensionDataLength = reader.ReadUInt16();
                    reader.ReadBytes(iExtensionDataLength);
                    iExtensionLength -= 4 + iExtensionDataLength;
                }

                if (iExtensionLength != 0)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Parse the bytes into a ServerHello object
        /// </summary>
        /// <param name="data">single handshake record</param>
        /// <returns></returns>
        private ServerHello NewServerHelloMessage(byte[] data)
        {
            // Reads the record and handshake headers, checks the declared lengths, and parses only
            // the handshake body. It returns null on a short record or any parse error.
            try
            {
                DataBuffer reader = new DataBuffer();
                reader.SetData(data);

                // content type
                reader.ReadByte();

                // version
                reader.ReadUInt16();

                // record length
                int pos = reader.ReadUInt16();
                // A record header longer than data yields null.
                if (pos + 5 > data.Length)
                {
                    return null;
                }
                if (pos >= MaxRecordSize)
                {
                    m_logger.LogSslMessage("Error in response record: The server returned a record larger than the maximum supported size (16K).");
                }

                // handshake type
                reader.ReadByte();

                // handshake length
                pos = reader.ReadUInt24();
                // A handshake length beyond the remaining bytes yields null.
                if (pos > reader.Remaining())
                {
                    return null;
                }

                ServerHello hello = new ServerHello();
                byte[] body = reader.ReadBytes(pos);
                int[] offset = new int[1];
                hello.Parse(body, offset);
                return hello;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the handshake type byte at offset 5 of a record (1 ClientHello, 2 ServerHello),
        /// or -1 when data is too short.
        /// </summary>
        private int GetHandshakeType(byte[] data)
        {
            try
            {
                DataBuffer reader = new DataBuffer();
                reader.SetData(data);

                // content type
                reader.ReadByte();

                // version
                reader.ReadUInt16();

                // record length
                reader.ReadUInt16();

                // handshake type
                return reader.ReadByte();
            }
            catch { return -1; }
        }

        /// <summary>
        /// Formats a hello's cipher suite list for logging, whether from the client's outgoing
        /// hello or a received ClientHello. A read past the data empties the text, so a malformed
        /// hello gives an empty string.
        /// </summary>
        public string GetHelloMessage(byte[] pvBuffer)
        {
            Runtime2.TextBuilder text = new Runtime2.TextBuilder();
            try
            {
                DataBuffer reader = new DataBuffer();
                reader.SetData(pvBuffer);

                // content type
                reader.ReadByte();

                // version
                reader.ReadUInt16();

                // record length
                reader.ReadUInt16();

                // handshake type
                reader.ReadByte();

                // handshake length
                reader.ReadUInt24();

                // TLS version
                reader.ReadUInt16();

                // random
                reader.ReadBytes(32);

                // session id
                reader.ReadBytes(reader.ReadByte());

                // cipher suites
                int cipherCount = reader.ReadUInt16() / 2;
                // The suites field length is in bytes and each suite takes two, so 8 bytes list 4
                // suites on separate indented lines.
                text.Append("Cipher Suites:\r\n    ");
                for (int i = 0; i < cipherCount; i++)
                {
                    int cipher = reader.ReadUInt16() & 0xFFFF;
                    if (i > 0)
                    {
                        text.Append(";\r\n    ");
                    }
                    text.Append(CipherSuite.GetName(cipher));
                }
            }
            catch { text.SetLength(0); }

            return text.GetText();
        }

        /// <summary>
        /// Tests each version as a two-bit mask, where either bit enables the name; 0x0C00 alone
        /// gives "Enabling TLS versions: TLS1.2 ".
        /// </summary>
        private string GetEnabledVersions(int protocols)
        {
            string result = "Enabling TLS versions: ";
            if ((protocols & 0x3000) != 0)
            {
                result += "TLS1.3 ";
            }
            if ((protocols & 0xC00) != 0)
            {
                result += "TLS1.2 ";
            }
            if ((protocols & 0x300) != 0)
            {
                result += "TLS1.1 ";
            }
            if ((protocols & 0xC0) != 0)
            {
                result += "TLS1.0 ";
            }
            if ((protocols & 0x30) != 0)
            {
                result += "SSL3.0 ";
            }
            if ((protocols & 0xC) != 0)
            {
                result += "SSL2.0 ";
            }
            // The mask is a long, so a negative protocols value with the top two bits set still
            // matches.
            if ((protocols & 0xC0000000L) != 0)
            {
                result += "UNI ";
            }
            if ((protocols & 0x3) != 0)
            {
                result += "PCT1";
            }
            return result;
        }

        /// <summary>
        /// Returns null until GetConnectionInfo has recorded the version.
        /// </summary>
        private string GetNegotiatedVersion()
        {
            return (string) DictionaryHelper.Get(m_hshExtendedInfo, "SSLNegotiatedVersion");
        }
    }
}
