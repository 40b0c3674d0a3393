/*
 * Runs both the client and the server side of an SSL/TLS connection over a byte transport supplied
 * through IConnectionEvents. BeginHandshake either sends the first ClientHello or sets the server
 * to wait for one. ProcessIncoming (or ProcessIncomingBytes for bare handshake messages) splits
 * received bytes into records and sends each to a handler by content type and handshake type,
 * while WriteAppData encrypts outgoing data in chunks of at most 16384 bytes. Two SecurityContext
 * objects are shared by the methods: pendingContext gathers what is being negotiated, and
 * activeContext holds the keys that protect records; ChangeCipherSpec, TLS 1.3 secret derivation
 * and traffic-key activation move values from the first to the second. Every handshake message
 * sent or received is appended to handshakeMessages, which is the transcript hashed by Finished,
 * CertificateVerify, the extended master secret and the TLS 1.3 key schedule, and the state field,
 * checked by each message handler, enforces message order.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace Sftp
{
    internal partial class TlsHandshakeContext : ISecureStream
    {
        /// <summary>
        /// client selects the role used throughout the state machine. flags is passed unchanged to
        /// chain verification in ValidateCertificate, where a clear top bit (0x80000000) also turns
        /// on the client's host-name check against targetHost.
        /// </summary>
        public TlsHandshakeContext(bool client, int flags)
        {
            isClient = client;
            validationFlags = flags;
        }

        /// <summary>
        /// When false, VerifyChainWithParameters is told not to verify the chain; the result still
        /// goes through the certificate-check callbacks before the handshake continues.
        /// </summary>
        public void SetVerifyCertificateChain(bool value)
        {
            verifyCertificateChain = value;
        }

        public bool IsServer()
        {
            return isClient;
        }

        public void SetDebugLogging(bool value)
        {
            debugLogging = value;
        }

        public void SetLocalCertificate(CertificateHandle2 certificate)
        {
            localCertificate = certificate;
        }

        public void SetRequireClientCertificate(bool value)
        {
            requireClientCertificate = value;
        }

        /// <summary>
        /// Returns the SessionEntry that CreateContext consults for resumption and that
        /// NewSessionTicket handling stores tickets into; it may be null before any handshake.
        /// </summary>
        public object GetSessionStore()
        {
            return session;
        }

        /// <summary>
        /// Objects that are not a SessionEntry are ignored and the current session stays as it was,
        /// so passing null never clears it.
        /// </summary>
        public void SetSessionStore(object store)
        {
            if (store is SessionEntry)
            {
                session = (SessionEntry) store;
            }
        }

        /// <summary>
        /// The cache is used only on the server: FindSession looks up the ClientHello session id,
        /// and SendChangeCipherSpec adds each new session. Without a cache every pre-1.3 server
        /// handshake is a full one.
        /// </summary>
        public void SetSessionCallback(SessionCache cache)
        {
            sessionCache = cache;
        }

        /// <summary>
        /// Bit mask read by the Is...Enabled methods. The default 65535 has all the tested bits
        /// set, so every version is enabled until this narrows it; a value equal to Tls13Flag alone
        /// makes the server refuse anything below TLS 1.3.
        /// </summary>
        public void SetEnabledProtocols(int protocols)
        {
            enabledProtocols = protocols;
        }

        /// <summary>
        /// Passed to SetIsServer on the read and write states of every context that CreateContext
        /// builds, so it must be set before BeginHandshake to take effect.
        /// </summary>
        public void SetStrictVersionCheck(bool value)
        {
            strictVersionCheck = value;
        }

        /// <summary>
        /// A non-empty path makes WriteKeyLog append a line for the master secret and for each TLS
        /// 1.3 secret as soon as it is derived; the empty default turns this off.
        /// </summary>
        public void SetKeyLogPath(string path)
        {
            keyLogPath = path;
        }

        public bool GetStrictVersionCheck()
        {
            return strictVersionCheck;
        }

        public string GetTls12SupportedGroups()
        {
            return tls12SupportedGroups;
        }

        /// <summary>
        /// Comma-separated group names used for pre-1.3 ECDHE: the client advertises them when it
        /// offers EC suites, and the server intersects them with the client's list and takes the
        /// first common one.
        /// </summary>
        public void SetTls12SupportedGroups(string value)
        {
            tls12SupportedGroups = value;
        }

        public string GetTls12SignatureAlgorithms()
        {
            return tls12SignatureAlgorithms;
        }

        /// <summary>
        /// Comma-separated hash-signature pairs such as sha256-rsa. They are converted to bytes by
        /// ParseSignatureAlgorithms for the TLS 1.2 ClientHello and also passed to
        /// CheckSignatureAlgorithms when a TLS 1.2 client checks the server chain.
        /// </summary>
        public void SetTls12SignatureAlgorithms(string value)
        {
            tls12SignatureAlgorithms = value;
        }

        public string GetTls13SignatureAlgorithms()
        {
            return tls13SignatureAlgorithms;
        }

        /// <summary>
        /// Comma-separated TLS 1.3 scheme names. The client sends them in signature_algorithms, the
        /// server sends them in its CertificateRequest, and GetSignatureSchemes filters them by the
        /// local certificate's key type to pick the scheme actually used.
        /// </summary>
        public void SetTls13SignatureAlgorithms(string value)
        {
            tls13SignatureAlgorithms = value;
        }

        public string GetTls13SupportedGroups()
        {
            return tls13SupportedGroups;
        }

        /// <summary>
        /// Groups a TLS 1.3 peer may use. The client lists them in supported_groups and the server
        /// intersects the client's list with them; in FIPS mode only names also in
        /// FfdheAndEcdheGroups count.
        /// </summary>
        public void SetTls13SupportedGroups(string value)
        {
            tls13SupportedGroups = value;
        }

        public string GetKeyShareGroups()
        {
            return keyShareGroups;
        }

        /// <summary>
        /// Only groups whose names appear in this string get a key pair generated in the first
        /// ClientHello; the other offered groups can still be chosen by the server through a
        /// HelloRetryRequest.
        /// </summary>
        public void SetKeyShareGroups(string value)
        {
            keyShareGroups = value;
        }

        /// <summary>
        /// When true, WriteRecord, EncryptAndSend, SendRecord and ProcessRecord pass each record to
        /// TracePacket, which logs it as hex, with the plaintext next to the ciphertext for
        /// encrypted records.
        /// </summary>
        public void SetPacketTracing(bool value)
        {
            packetTracing = value;
        }

        /// <summary>
        /// Passed to GetChain when SendCertificate builds the local certificate chain.
        /// </summary>
        public void SetClientCertificatePassword(string value)
        {
            clientCertificatePassword = value;
        }

        public void SetOcspUrl(string value)
        {
            ocspUrl = value;
        }

        /// <summary>
        /// Controls several handshake switches read elsewhere: AllowRetry sends and accepts the
        /// extended master secret extension, Enabled reports an error completion when a session is
        /// not resumed, and ToFlags/ExpectedHash feed chain verification.
        /// </summary>
        public void SetValidationOptions(DigestOptions options)
        {
            validationOptions = options;
        }

        public string GetAlpnProtocols()
        {
            return alpnProtocols;
        }

        /// <summary>
        /// Comma-separated ALPN protocol names placed in the ClientHello; names longer than 255
        /// characters are left out when the extension is built.
        /// </summary>
        public void SetAlpnProtocols(string value)
        {
            alpnProtocols = value;
        }

        /// <summary>
        /// Empty until the peer's ALPN extension is parsed, and reset to empty by every
        /// BeginHandshake.
        /// </summary>
        public string GetNegotiatedAlpn()
        {
            return negotiatedAlpn;
        }

        public bool AllowsWeakKeys()
        {
            return allowWeakKeys;
        }

        /// <summary>
        /// When false, ProcessServerDhKeyExchange refuses a server DH prime shorter than 1024 bits;
        /// the flag is also passed to cipher suite listing and selection.
        /// </summary>
        public void SetAllowWeakKeys(bool value)
        {
            allowWeakKeys = value;
        }

        public int GetEphemeralKeySize()
        {
            return ephemeralKeySize;
        }

        /// <summary>
        /// Key size passed to the DH generator when a server sends a finite-field DH
        /// ServerKeyExchange; the default is 2048.
        /// </summary>
        public void SetEphemeralKeySize(int value)
        {
            ephemeralKeySize = value;
        }

        public string GetSniHostName()
        {
            return sniHostName;
        }

        /// <summary>
        /// Passed only to chain verification in ValidateCertificate; the server_name extension in
        /// the ClientHello is built from targetHost instead.
        /// </summary>
        public void SetSniHostName(string value)
        {
            sniHostName = value;
        }

        /// <summary>
        /// Each Is...Enabled method is a nonzero test of one mask against enabledProtocols, so any
        /// combination of versions can be on at once.
        /// </summary>
        public bool IsSsl3Enabled()
        {
            return (enabledProtocols & MasterSecretLength) != 0;
        }

        public bool IsTls10Enabled()
        {
            return (enabledProtocols & Ssl3Flag) != 0;
        }

        public bool IsTls11Enabled()
        {
            return (enabledProtocols & Ssl2Version) != 0;
        }

        public bool IsTls12Enabled()
        {
            return (enabledProtocols & Tls12Flag) != 0;
        }

        public bool IsTls13Enabled()
        {
            return (enabledProtocols & Tls13Flag) != 0;
        }

        /// <summary>
        /// targetHost is written into the ClientHello server_name extension, checked against the
        /// server certificate, and used to match stored sessions and tickets for resumption.
        /// </summary>
        public void SetTargetHost(string host)
        {
            targetHost = host;
        }

        public string GetTargetHost()
        {
            return targetHost;
        }

        public string GetExpectedHostName()
        {
            return expectedHostName;
        }

        /// <summary>
        /// Null or empty becomes "*". The value is upper-cased with the invariant culture, for
        /// example "srv" becomes "SRV", before it is passed to cipher suite listing and selection.
        /// </summary>
        public void SetExpectedHostName(string value)
        {
            if (value == null || value.Length == 0)
            {
                value = "*";
            }
            expectedHostName = value.ToUpper(CultureInfo.InvariantCulture);
        }

        public bool IsSessionResumptionEnabled()
        {
            return sessionResumptionEnabled;
        }

        /// <summary>
        /// When false, CreateContext never reuses a stored session and CanResume returns false, so
        /// no ticket or PSK is offered.
        /// </summary>
        public void SetSessionResumptionEnabled(bool value)
        {
            sessionResumptionEnabled = value;
        }

        public bool ParseAllCertificates()
        {
            return parseAllCertificates;
        }

        /// <summary>
        /// When false, ProcessCertificate stops after the first certificate in the peer's list and
        /// only the leaf is parsed and handed to validation.
        /// </summary>
        public void SetParseAllCertificates(bool value)
        {
            parseAllCertificates = value;
        }

        /// <summary>
        /// Read by the client when BeginHandshake decides whether to offer secure renegotiation,
        /// and by both sides when a HelloRequest or a new ClientHello arrives on a connected
        /// session.
        /// </summary>
        public void SetRenegotiationEnabled(bool value)
        {
            renegotiationEnabled = value;
        }

        public bool IsRenegotiationEnabled()
        {
            return renegotiationEnabled;
        }

        public byte[] GetExtraHandshakeData()
        {
            return extraHandshakeData;
        }

        /// <summary>
        /// Raw bytes appended at the end of the ClientHello extension block with no type or length
        /// added, so the caller must supply complete extension encodings.
        /// </summary>
        public void SetExtraHandshakeData(byte[] value)
        {
            extraHandshakeData = value;
        }

        public bool IsSessionResumed()
        {
            return sessionResumed;
        }

        /// <summary>
        /// True in every state other than StateConnected and StateClosed, including StateInitial
        /// before anything is sent; WriteAppData waits on this unless a renegotiation is running.
        /// </summary>
        public bool IsHandshakeInProgress()
        {
            return state != StateConnected && state != StateClosed;
        }

        public object GetLocalIdentity()
        {
            return null;
        }

        public Hashtable GetNegotiatedParameters()
        {
            return negotiatedParameters;
        }

        /// <summary>
        /// Reads activeContext, which stays null until a ChangeCipherSpec or TLS 1.3
        /// handshake-secret derivation installs it, so this must not be called earlier.
        /// </summary>
        public CipherSuite GetCurrentCipher()
        {
            return activeContext.ReadState.Cipher;
        }

        public byte[] GetNoBytes()
        {
            return null;
        }

        public byte[] GetClientHandshakeSecret()
        {
            return clientHandshakeSecret;
        }

        public byte[] GetServerHandshakeSecret()
        {
            return serverHandshakeSecret;
        }

        public byte[] GetClientTrafficSecret()
        {
            return clientTrafficSecret;
        }

        public byte[] GetServerTrafficSecret()
        {
            return serverTrafficSecret;
        }

        /// <summary>
        /// With deferRecords, SendRecord sends handshake bodies without a record header or
        /// encryption, ProcessFinished switches the read keys itself, and QUIC transport parameters
        /// are added to the ClientHello.
        /// </summary>
        public void SetDeferRecords(bool value)
        {
            deferRecords = value;
        }

        public byte[] GetQuicTransportParameters()
        {
            return quicTransportParameters;
        }

        public void SetQuicTransportParameters(byte[] value)
        {
            quicTransportParameters = value;
        }

        /// <summary>
        /// Resets the fields left over from an earlier handshake, then either sends the first
        /// client flight or, on a server, only moves to StateClientHello and waits for the peer's
        /// ClientHello through ProcessIncoming. Any failure is first reported through
        /// HandleException and then wrapped in a new CryptoException.
        /// </summary>
        public void BeginHandshake(IConnectionEvents events)
        {
            connectionEvents = events;
            try
            {
                // Clearing both contexts also stops CreateContext from copying a session id, peer
                // certificate or master secret from an earlier connection's activeContext.
                activeContext = pendingContext = null;
                negotiatedAlpn = "";
                extendedMasterSecret = false;
                renegotiating = false;
                remoteSignatureScheme = localSignatureScheme = "";
                // A client offers secure renegotiation only when renegotiation is enabled; a
                // server starts with it off and turns it on only if the ClientHello asks for it.
                if (isClient)
                {
                    secureRenegotiation = renegotiationEnabled;
                    StartClientHandshake();
                }
                else
                {
                    secureRenegotiation = false;
                    state = StateClientHello;
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
                throw new CryptoException(ex);
            }
        }

        /// <summary>
        /// The first call tries to send a close_notify alert; any failure to send is swallowed so
        /// state still becomes StateClosed. A second call only drops connectionEvents, so no
        /// further callbacks fire.
        /// </summary>
        public void Close()
        {
            if (state != StateClosed)
            {
                try
                {
                    SendCloseNotify();
                }
                catch (Exception)
                {
                }
                state = StateClosed;
            }
            else
            {
                connectionEvents = null;
            }
        }

        public bool HasLeftoverAppData()
        {
            return leftoverAppData != null;
        }

        /// <summary>
        /// Copies at most count bytes and no more than fit after offset, then keeps the rest.
        /// Example: 10 leftover bytes and room for 4 copy 4 and keep the last 6; once all are read
        /// leftoverAppData becomes null and HasLeftoverAppData turns false. leftoverAppData is read
        /// without a null check, so call HasLeftoverAppData first.
        /// </summary>
        public int ReadLeftoverAppData(byte[] buffer, int offset, int count)
        {
            count = Math.Min(buffer.Length - offset, count);
            count = Math.Min(leftoverAppData.Length, count);
            Runtime2.BufferOps.Copy(leftoverAppData, 0, buffer, offset, count);
            if (count < leftoverAppData.Length)
            {
                leftoverAppData = ByteUtil.SubArray(leftoverAppData, count, leftoverAppData.Length - count);
            }
            else
            {
                leftoverAppData = null;
            }
            return count;
        }

        /// <summary>
        /// Joins the bytes saved from the last call with the new ones, then processes every
        /// complete record. Only the join is under readLock; record processing runs outside it.
        /// Every failure goes through HandleException and is rethrown as a CryptoException, and if
        /// the records left the connection closed OnClosed(true) is raised.
        /// </summary>
        public void ProcessIncoming(byte[] data, int offset, int count)
        {
            if (count == 0)
            {
                return;
            }
            Exception exception = null;
            DataBuffer buffer = null;
            object sync = readLock;
            int pendingLength;
            Monitor.Enter(sync);
            try
            {
                // pendingInput is the incomplete tail saved by NextRecord last time. Example: 3
                // saved bytes plus 100 new ones give a 103-byte buffer that starts with the saved
                // bytes, so a record split across reads is rebuilt in order.
                pendingLength = pendingInput != null ? pendingInput.Length : 0;
                buffer = new DataBuffer(pendingLength + count);
                if (pendingLength > 0)
                {
                    buffer.WriteBytes(pendingInput);
                }
                buffer.WriteRange(data, offset, count);
            }
            finally
            {
                Monitor.Exit(sync);
            }
            try
            {
                ProcessRecords(buffer);
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            if (exception != null)
            {
                HandleException(exception);
                if (exception is CryptoException)
                {
                    throw (CryptoException) exception;
                }
                throw new CryptoException(exception);
            }
            if (state == StateClosed && connectionEvents != null)
            {
                connectionEvents.OnClosed(true);
            }
        }

        /// <summary>
        /// writeLock serializes writers, so chunks from two callers never interleave and each
        /// record takes the next write sequence number in order. After close the bytes go to the
        /// transport as they are, with no record framing. Before the handshake is done the caller
        /// blocks in WaitForData, letting the transport deliver incoming records, unless a
        /// renegotiation is running; in that case data goes out under the current keys.
        /// </summary>
        public void WriteAppData(byte[] data, int offset, int count, int mode)
        {
            object sync = writeLock;
            Monitor.Enter(sync);
            try
            {
                if (state == StateClosed && connectionEvents != null)
                {
                    connectionEvents.Send(data, offset, count, mode, count);
                    return;
                }
                while (IsHandshakeInProgress() && !renegotiating)
                {
                    WaitForData();
                }
                try
                {
                    WriteAppDataCore(data, offset, count, mode);
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                    if (ex is CryptoException)
                    {
                        throw;
                    }
                    throw new CryptoException(ex);
                }
            }
            finally
            {
                Monitor.Exit(sync);
            }
        }

        /// <summary>
        /// One object may fill both roles; an object implementing neither interface leaves both
        /// fields unchanged.
        /// </summary>
        public void SetHandshakeObserver(object observer)
        {
            if (observer is IHandshakeObserver)
            {
                handshakeObserver = (IHandshakeObserver) observer;
            }
            if (observer is ICertWriterBase)
            {
                certificateEvents = (ICertWriterBase) observer;
            }
        }

        /// <summary>
        /// Picks the hash factory by negotiated version: if the active context, or failing that the
        /// pending one, is TLS 1.0 or 1.1, BigNumberHelper.CreateHash is used, and for SSL 3.0, TLS
        /// 1.2 or no context CreateHashAlgorithm is used. Both signing and checking of
        /// ServerKeyExchange parameters go through here, so the two sides hash the same way.
        /// </summary>
        private HashAlgorithm CreateSignatureHash(string hashName)
        {
            bool isTls10Or11 = activeContext != null && activeContext.IsTls() && !activeContext.IsSsl3() && !activeContext.IsTls12();
            if (!isTls10Or11)
            {
                isTls10Or11 = pendingContext != null && pendingContext.IsTls() && !pendingContext.IsSsl3() && !pendingContext.IsTls12();
            }
            if (isTls10Or11)
            {
                return BigNumberHelper.CreateHash(hashName);
            }
            return BigNumberHelper.CreateHashAlgorithm(hashName);
        }

        /// <summary>
        /// Reports a problem that does not stop the handshake: it raises OnError and, when the
        /// observer is a ConnectionDefaults, FireError, but neither throws nor changes state. Used
        /// for chain-building and CRL messages.
        /// </summary>
        private void ReportError(int code, string message)
        {
            if (connectionEvents != null)
            {
                connectionEvents.OnError(new CryptoException(code, message));
            }
            if (handshakeObserver != null)
            {
                var defaults = handshakeObserver as ConnectionDefaults;
                if (defaults != null)
                {
                    defaults.FireError(code, message);
                }
            }
        }

        /// <summary>
        /// Shared error path for BeginHandshake, ProcessIncoming and WriteAppData. Errors that are
        /// not CryptoException are wrapped, both listeners are told, and if the connection never
        /// reached StateConnected the handshake is also reported as finished with this error.
        /// ConnectionDefaults.FireError receives the original exception's message, not the
        /// wrapper's.
        /// </summary>
        private void HandleException(Exception exception)
        {
            CryptoException error;
            if (exception is CryptoException)
            {
                error = (CryptoException) exception;
            }
            else
            {
                error = new CryptoException(exception);
            }
            if (connectionEvents != null)
            {
                connectionEvents.OnError(error);
            }
            if (handshakeObserver != null)
            {
                var defaults = handshakeObserver as ConnectionDefaults;
                if (defaults != null)
                {
                    defaults.FireError(error.GetCode(), exception.Message);
                }
            }
            if (state != StateConnected)
            {
                NotifyHandshakeComplete(error);
            }
        }

        private void Log(string message)
        {
            if (handshakeObserver != null)
            {
                handshakeObserver.LogSslMessage(message);
            }
        }

        /// <summary>
        /// Lets the observer override the chain result: accept[0] starts as whether status is
        /// Success, and the observer can flip it either way through the shared array. A failing
        /// status is prefixed as "[hex code] message". Before that, the key exchange name is stored
        /// in negotiatedParameters: TLS 1.3 reads the group of activeContext, filled by
        /// DeriveHandshakeSecrets by this point, and earlier versions read the pending cipher.
        /// Without an observer the status alone decides.
        /// </summary>
        private bool CheckServerCertificate(byte[] encoded, CertificateHandle2 certificate, uint status, string message)
        {
            if (handshakeObserver != null)
            {
                string keyExchange = isTls13 ? CryptoErrorNames.GroupName(activeContext.KeyExchange.GetGroupId()) : pendingContext.ReadState.Cipher.GetKeyExchangeName();
                DictionaryHelper.Set(negotiatedParameters, "SSLNegotiatedKeyExchange", keyExchange);
                bool[] accept = { status == CryptoErrorNames.Success };
                if (status != CryptoErrorNames.Success)
                {
                    message = "[" + ByteUtil.ToHex((int) status) + "] " + message;
                }
                handshakeObserver.CertificateCheckCore(encoded, certificate.GetSubject(), certificate.GetIssuer(), message, accept);
                return accept[0];
            }
            return status == CryptoErrorNames.Success;
        }

        /// <summary>
        /// A null error means success. fatalError is recorded only when the observer is a
        /// SecureTcpClient, and that client is told before OnHandshakeComplete is raised.
        /// </summary>
        private void NotifyHandshakeComplete(CryptoException error)
        {
            if (handshakeObserver != null && handshakeObserver is SecureTcpClient)
            {
                var client = (SecureTcpClient) handshakeObserver;
                fatalError = error;
                client.HandshakeCompleteCore(error);
            }
            if (connectionEvents != null)
            {
                connectionEvents.OnHandshakeComplete();
            }
        }

        /// <summary>
        /// The four arrays each hold one value and work as in/out slots: the listener may overwrite
        /// store type, store, password or subject, and ProcessClientHello compares them afterwards
        /// to decide whether to switch certificates.
        /// </summary>
        private void FireConnectionRequest(string cipherSuites, string signatureAlgorithms, int[] storeType, string[] store, string[] password, string[] subject)
        {
            if (certificateEvents != null)
            {
                certificateEvents.FireConnectionRequest("", cipherSuites, signatureAlgorithms, storeType, store, password, subject);
            }
        }

        /// <summary>
        /// Server-side twin of CheckServerCertificate, going through certificateEvents: accept[0]
        /// starts as whether status is Success, the listener may change it, and without a listener
        /// the status decides.
        /// </summary>
        private bool CheckClientCertificate(byte[] encoded, CertificateHandle2 certificate, uint status, string message)
        {
            if (certificateEvents != null)
            {
                bool[] accept = { status == CryptoErrorNames.Success };
                if (status != CryptoErrorNames.Success)
                {
                    message = "[" + ByteUtil.ToHex((int) status) + "] " + message;
                }
                certificateEvents.CertificateCheck("", encoded, certificate.GetSubject(), certificate.GetIssuer(), message, accept);
                return accept[0];
            }
            return status == CryptoErrorNames.Success;
        }

        /// <summary>
        /// Without a transport this returns at once; callers loop and recheck the handshake state
        /// after every return.
        /// </summary>
        private void WaitForData()
        {
            if (connectionEvents != null)
            {
                connectionEvents.WaitForData();
            }
        }

        /// <summary>
        /// While outputBuffer is non-null, Send appends records to it instead of transmitting, so a
        /// whole flight such as Certificate, ServerKeyExchange, CertificateRequest and
        /// ServerHelloDone reaches the transport in one call.
        /// </summary>
        private void BeginBuffering()
        {
            outputBuffer = new DataBuffer(MaxRecordLength);
        }

        /// <summary>
        /// The field is cleared before Send so the buffered bytes go straight to the transport;
        /// callers run this in finally, so whatever was built before a failure is still sent.
        /// </summary>
        private void FlushBuffered()
        {
            var buffered = outputBuffer;
            outputBuffer = null;
            Send(buffered);
        }

        /// <summary>
        /// Sends data as records of at most MaxRecordLength bytes; 40000 bytes become records of
        /// 16384, 16384 and 7232. The handshake state is rechecked before every chunk. Mode 2
        /// passes a copy of each chunk to OnDataSent, mode 3 passes null once per chunk, and other
        /// modes report nothing.
        /// </summary>
        private void WriteAppDataCore(byte[] data, int offset, int count, int mode)
        {
            int remaining = count;
            while (remaining > 0)
            {
                int chunk = Math.Min(MaxRecordLength, remaining);
                while (IsHandshakeInProgress() && !renegotiating)
                {
                    WaitForData();
                }
                WriteRecord(23, activeContext.Version, data, offset, chunk);
                if (mode == 2 && connectionEvents != null)
                {
                    byte[] sent = ByteUtil.SubArray(data, offset, chunk);
                    connectionEvents.OnDataSent(sent);
                }
                else if (mode == 3 && connectionEvents != null)
                {
                    connectionEvents.OnDataSent(null);
                }
                offset += chunk;
                remaining -= chunk;
            }
        }

        /// <summary>
        /// With deferRecords the body is sent bare, with no 5-byte record header and no encryption;
        /// otherwise WriteRecord frames it and encrypts it once write keys are active.
        /// </summary>
        private void SendRecord(byte contentType, short version, DataBuffer body)
        {
            if (deferRecords)
            {
                Send(body);
                if (packetTracing)
                {
                    TracePacket(body, null, true);
                }
            }
            else
            {
                WriteRecord(contentType, version, body.GetBuffer(), 0, body.Length());
            }
        }

        /// <summary>
        /// Builds the 5-byte header (type, version, 16-bit length) followed by the payload; callers
        /// keep count at or below 16384, so the length fits. TLS 1.3 always puts 771 in the header.
        /// </summary>
        private void WriteRecord(byte contentType, short version, byte[] data, int offset, int count)
        {
            if (isTls13)
            {
                version = 771;
            }
            DataBuffer record = CreateRecord(contentType, version);
            record.WriteUInt16(count);
            record.WriteRange(data, offset, count);
            // Once keys are active the plaintext record is rewound and handed to EncryptAndSend,
            // which reads the header again, encrypts, sends and traces; otherwise the plaintext
            // record is sent and traced here.
            if (activeContext != null && activeContext.CanEncrypt())
            {
                record.Rewind();
                EncryptAndSend(record);
                return;
            }
            Send(record);
            if (packetTracing)
            {
                TracePacket(record, null, true);
            }
        }

        /// <summary>
        /// Fills in the 24-bit length, then adds the whole message to the transcript before sending
        /// it, so any hash computed later (Finished, CertificateVerify, key schedule) includes it.
        /// The record version comes from pendingContext, which must exist.
        /// </summary>
        private void SendHandshake(DataBuffer message)
        {
            SetHandshakeLength(message);
            handshakeMessages.WriteBytes(message.GetBuffer());
            SendRecord(22, pendingContext.Version, message);
        }

        /// <summary>
        /// A handshake header is one type byte plus a 24-bit length, so the length is the total
        /// minus 4: a 40-byte message gets 36 written at offset 1, over the zero placeholder from
        /// CreateHandshake.
        /// </summary>
        private void SetHandshakeLength(DataBuffer message)
        {
            int length = message.Length() - 4;
            message.SetUInt24At(1, length);
        }

        /// <summary>
        /// Sends a fatal (level 2) alert, encrypted if write keys are active, then throws, so no
        /// statement after a Fail call runs.
        /// </summary>
        private void Fail(int alert, string message)
        {
            SendAlert(2, alert);
            throw new CryptoException(message);
        }

        private void EncryptAndSend(DataBuffer record)
        {
            // The record was built and rewound by WriteRecord, so its header is read again here.
            // innerType keeps the real content type, because TLS 1.3 hides it inside the
            // ciphertext and shows 23 outside.
            byte contentType = record.ReadByte();
            byte innerType = contentType;
            short version = record.ReadInt16();
            if (isTls13)
            {
                contentType = 23;
            }
            int length = record.ReadInt16();
            DataBuffer plain = new DataBuffer();
            // For block ciphers the IV length is also the block size used for padding and for the
            // explicit IV below.
            int blockSize = activeContext.WriteState.Cipher.GetIvLength();
            byte[] payload = record.ReadBytes(length);
            // TLS 1.3 inner plaintext is the payload, then the real content type byte, then
            // paddingLength zero bytes; with paddingLength fixed at 0, a 100-byte payload becomes
            // 101 bytes.
            if (isTls13)
            {
                LogHexDump("AEAD plainText", payload);
                int paddingLength = 0;
                byte[] padded = new byte[payload.Length + 1 + paddingLength];
                Runtime2.BufferOps.Copy(payload, 0, padded, 0, payload.Length);
                padded[payload.Length] = innerType;
                for (int i = 0; i < paddingLength; i++)
                {
                    padded[payload.Length + i + 1] = 0;
                }
                payload = padded;
                LogHexDump("AEAD plainTextWithPadding", padded);
            }
            DataBuffer output = CreateRecord(contentType, version);
            if (activeContext.WriteState.Cipher.IsAead())
            {
                DataBuffer nonce = new DataBuffer();
                DataBuffer additionalData = new DataBuffer();
                // Each protected record uses one write sequence number, shared by the nonce and
                // the additional data; ChangeCipherSpec and traffic-key activation reset the
                // counter to zero.
                long sequence = activeContext.WriteState.NextSequenceNumber();
                // TLS 1.3: the nonce is the per-direction IV from GetTag with the sequence XORed
                // into its last 8 bytes, and the additional data is the outer header, whose length
                // counts the ciphertext plus the tag.
                if (isTls13)
                {
                    byte[] tag = activeContext.WriteState.GetTag();
                    nonce.WriteBytes(ApplySequenceNumber(tag, sequence));
                    additionalData.WriteByte(contentType);
                    additionalData.WriteInt16(version);
                    additionalData.WriteUInt16(payload.Length + activeContext.WriteState.Cipher.GetTagLength());
                }
                else
                {
                    // TLS 1.2 AEAD: the nonce is the GetTag value followed by the 8-byte sequence,
                    // and the additional data is sequence, content type, version and plaintext
                    // length.
                    nonce.WriteBytes(activeContext.WriteState.GetTag());
                    nonce.WriteInt64(sequence);
                    additionalData.WriteInt64(sequence);
                    additionalData.WriteByte(contentType);
                    additionalData.WriteInt16(version);
                    additionalData.WriteUInt16(length);
                }
                activeContext.WriteState.Cipher.InitAead(nonce.ToArray(), additionalData.ToArray(), null);
                if (debugLogging)
                {
                    LogHexDump("AEAD encrypt Nonce", nonce.ToArray());
                    LogHexDump("AEAD encrypt additional_data", additionalData.ToArray());
                    LogHexDump("AEAD encrypt Key", activeContext.WriteState.Cipher.GetKey());
                }
                byte[] encrypted = activeContext.WriteState.Cipher.Encrypt(payload);
                LogHexDump("AEAD encrypted data+tag", encrypted);
                // TLS 1.3 sends only ciphertext plus tag. TLS 1.2 puts the 8-byte explicit nonce
                // (the sequence number) first, so the record length is 8 larger than the
                // ciphertext.
                if (isTls13)
                {
                    output.WriteUInt16(encrypted.Length);
                    output.WriteBytes(encrypted);
                }
                else
                {
                    output.WriteUInt16(8 + encrypted.Length);
                    output.WriteInt64(sequence);
                    output.WriteBytes(encrypted);
                }
                Send(output);
            }
            else
            {
                // Block ciphers that use an explicit IV get a fresh random IV block in front of
                // the data. The MAC is computed over the payload alone, without the IV, using the
                // same sequence number slot as the AEAD path.
                if (!activeContext.WriteState.Cipher.IsStream() && activeContext.UsesExplicitIv())
                {
                    byte[] iv = BigNumberHelper.RandomBytes(blockSize);
                    plain.WriteBytes(iv);
                }
                plain.WriteBytes(payload);
                long sequence = activeContext.WriteState.NextSequenceNumber();
                AppendMac(payload, plain, sequence, contentType);
                if (!activeContext.WriteState.Cipher.IsStream())
                {
                    int plainLength = plain.Length();
                    // Pads so that data, padding and the final length byte fill whole blocks, with
                    // every padding byte and the length byte holding the pad count. Example: block
                    // 16, plainLength 136 gives (137 % 16) = 9, so padding 7 and a total of 144.
                    // plainLength 15 gives 16, which drops to 0, so only the length byte is added.
                    int padding = blockSize - (plainLength + 1) % blockSize;
                    if (padding == blockSize)
                    {
                        padding = 0;
                    }
                    for (int j = 0; j < padding; j++)
                    {
                        plain.WriteUInt8(padding);
                    }
                    plain.WriteUInt8(padding);
                }
                byte[] plainBytes = plain.ToArray();
                LogHexDump("Plain", plainBytes);
                byte[] encrypted = activeContext.WriteState.Cipher.Encrypt(plainBytes);
                LogHexDump("Encrypted", encrypted);
                output.WriteUInt16(encrypted.Length);
                output.WriteBytes(encrypted);
                Send(output);
            }
            // Tracing logs the plaintext record together with the encrypted output that was
            // actually sent.
            if (packetTracing)
            {
                TracePacket(record, output, true);
            }
        }

        /// <summary>
        /// While buffering, the record is appended to outputBuffer; otherwise it goes to the
        /// transport with mode 1. With neither a buffer nor connectionEvents nothing is sent.
        /// </summary>
        private void Send(DataBuffer record)
        {
            byte[] bytes = record.GetBuffer();
            int length = record.Length();
            if (outputBuffer == null)
            {
                if (connectionEvents != null)
                {
                    connectionEvents.Send(bytes, 0, length, 1, length);
                    return;
                }
            }
            else
            {
                outputBuffer.WriteRange(bytes, 0, length);
            }
        }

        /// <summary>
        /// Writes only type and version; the caller appends the 16-bit length and the body.
        /// </summary>
        private DataBuffer CreateRecord(byte contentType, short version)
        {
            DataBuffer record = new DataBuffer();
            record.WriteByte(contentType);
            record.WriteInt16(version);
            return record;
        }

        /// <summary>
        /// Writes the type byte and a zero 24-bit length, which SetHandshakeLength fills in once
        /// the body is complete.
        /// </summary>
        private DataBuffer CreateHandshake(byte messageType)
        {
            DataBuffer message = new DataBuffer();
            message.WriteByte(messageType);
            message.WriteUInt24(0);
            return message;
        }

        /// <summary>
        /// Reads a length prefix of sizeBytes bytes, then values of intSize bytes until that many
        /// bytes are used, and returns the bytes used including the prefix. Example: prefix 6 with
        /// intSize 2 gives three values and returns 8. A total that is not a multiple of intSize
        /// reads past it, and the returned count then differs from the expected size, which the
        /// callers treat as a malformed list.
        /// </summary>
        private static int ReadIntList(DataBuffer buffer, int sizeBytes, int intSize, Runtime2.ObjectList items)
        {
            int read = 0;
            int total;
            switch (sizeBytes)
            {
                case 1:
                    total = buffer.ReadByte();
                    break;

                case 2:
                    total = buffer.ReadInt16();
                    break;

                case 3:
                    total = buffer.ReadUInt24();
                    break;

                case 4:
                    total = buffer.ReadUInt32();
                    break;

                default:
                    throw new CryptoException("Invalid sizeBytes=" + sizeBytes);
            }
            while (read < total)
            {
                int value;
                switch (intSize)
                {
                    case 1:
                        value = buffer.ReadByte();
                        items.Add(value);
                        read += intSize;
                        break;

                    case 2:
                        value = buffer.ReadInt16();
                        items.Add(value);
                        read += intSize;
                        break;

                    case 3:
                        value = buffer.ReadUInt24();
                        items.Add(value);
                        read += intSize;
                        break;

                    case 4:
                        value = buffer.ReadUInt32();
                        items.Add(value);
                        read += intSize;
                        break;

                    default:
                        throw new CryptoException("Invalid intSize=" + intSize);
                }
            }
            return read + sizeBytes;
        }

        /// <summary>
        /// Parses entries of (type, length, data) with configurable field widths; a typeSize of 0
        /// means entries carry no type. Returns bytes used including the outer prefix. Example with
        /// widths 2/2/2: prefix 8, type 0x0033, length 4 and 4 data bytes give one type, one 4-byte
        /// item and a return of 10. types and items stay parallel unless typeSize is 0.
        /// </summary>
        private static int ReadItemList(DataBuffer buffer, int sizeBytes, int typeSize, int itemLengthSize, Runtime2.ObjectList types, Runtime2.ObjectList items)
        {
            int read = 0;
            int total;
            switch (sizeBytes)
            {
                case 1:
                    total = buffer.ReadByte();
                    break;

                case 2:
                    total = buffer.ReadInt16();
                    break;

                case 3:
                    total = buffer.ReadUInt24();
                    break;

                case 4:
                    total = buffer.ReadUInt32();
                    break;

                default:
                    throw new CryptoException("Invalid sizeBytes=" + sizeBytes);
            }
            read += sizeBytes;
            while (read < total + sizeBytes)
            {
                int type;
                switch (typeSize)
                {
                    case 1:
                        type = buffer.ReadByte();
                        types.Add(type);
                        break;

                    case 2:
                        type = buffer.ReadInt16();
                        types.Add(type);
                        break;

                    case 3:
                        type = buffer.ReadUInt24();
                        types.Add(type);
                        break;

                    case 4:
                        type = buffer.ReadUInt32();
                        types.Add(type);
                        break;

                    case 0:
                        break;

                    default:
                        throw new CryptoException("Invalid typeSize=" + typeSize);
                }
                read += typeSize;
                int itemLength;
                switch (itemLengthSize)
                {
                    case 1:
                        itemLength = buffer.ReadByte();
                        break;

                    case 2:
                        itemLength = buffer.ReadInt16();
                        break;

                    case 3:
                        itemLength = buffer.ReadUInt24();
                        break;

                    case 4:
                        itemLength = buffer.ReadUInt32();
                        break;

                    default:
                        throw new CryptoException("Invalid itemLenSize=" + itemLengthSize);
                }
                read += itemLengthSize;
                byte[] item = buffer.ReadBytes(itemLength);
                read += itemLength;
                items.Add(item);
            }
            return read;
        }

        /// <summary>
        /// Client side of the TLS 1.3 EncryptedExtensions message. server_name is skipped,
        /// supported_groups must parse to exactly its declared size, ALPN replaces negotiatedAlpn,
        /// QUIC transport parameters are kept, and every other type ends the handshake with a fatal
        /// alert. Returns the bytes read including the 2-byte prefix, which the caller checks
        /// against the message length.
        /// </summary>
        private int ProcessEncryptedExtensions(DataBuffer buffer)
        {
            int total = buffer.ReadInt16();
            int read = 0;
            while (read < total)
            {
                // Masking keeps the low 16 bits, so extension codes above 0x7FFF compare as
                // unsigned values.
                int type = buffer.ReadInt16() & 65535;
                int length = buffer.ReadInt16();
                read += 4 + length;
                switch (type)
                {
                    case TlsExtension.ServerName:
                        buffer.Skip(length);
                        break;

                    case TlsExtension.MaxFragmentLength:
                        buffer.Skip(length);
                        Fail(47, "Unsupported extension: EXT_MAX_FRAGMENT_LENGTH");
                        break;

                    case TlsExtension.SupportedGroups:
                    {
                        var groups = new Runtime2.ObjectList();
                        int size = ReadIntList(buffer, 2, 2, groups);
                        if (size != length)
                        {
                            Fail(50, "Invalid EXT_SUPPORTED_GROUPS size.");
                        }
                        break;
                    }

                    case TlsExtension.UseSrtp:
                        buffer.Skip(length);
                        Fail(47, "Unsupported extension: EXT_USE_SRTP");
                        break;

                    case TlsExtension.Heartbeat:
                        buffer.Skip(length);
                        Fail(47, "Unsupported extension: EXT_HEARTBEAT");
                        break;

                    case TlsExtension.ApplicationLayerProtocol:
                    {
                        // Skips the 2-byte list length, then reads names that each have a one-byte
                        // length; position starts at 2 so it can be compared with the extension
                        // length. Several names are joined with commas.
                        buffer.ReadInt16();
                        int position = 2;
                        negotiatedAlpn = "";
                        while (position < length)
                        {
                            int nameLength = buffer.ReadByte() & 255;
                            if (nameLength > 0 && negotiatedAlpn.Length > 0)
                            {
                                negotiatedAlpn += ",";
                            }
                            if (nameLength > 0)
                            {
                                negotiatedAlpn += ByteUtil.BytesToString(buffer.ReadBytes(nameLength));
                            }
                            position += nameLength + 1;
                        }
                        break;
                    }

                    case TlsExtension.ClientCertificateType:
                        buffer.Skip(length);
                        Fail(47, "Unsupported extension: EXT_CLIENT_CERTIFICATE_TYPE");
                        break;

                    case TlsExtension.EarlyData:
                        buffer.Skip(length);
                        Fail(47, "Unsupported extension: EXT_EARLY_DATA");
                        break;

                    case TlsExtension.QuicTransportParameters:
                        quicTransportParameters = buffer.ReadBytes(length);
                        break;

                    default:
                        buffer.Skip(length);
                        Fail(47, "Unsupported extension: " + type);
                        break;
                }
            }
            // A resumed session has no certificate messages, so it goes straight to waiting for
            // Finished; otherwise the client next expects a CertificateRequest or Certificate.
            state = sessionResumed ? StateHandshakeFinishing : StateAwaitingCertificate;
            return read + 2;
        }

        /// <summary>
        /// TLS 1.3 reads lifetime, age add, nonce, ticket and extensions, and stores the ticket
        /// with activeContext's session id and resumption secret (set by CompleteHandshake) and the
        /// cipher id. Earlier versions store lifetime and ticket with the pending master secret,
        /// using a new random 32-byte id when none was negotiated. session must already exist:
        /// CompleteHandshake creates it for TLS 1.3 and a TLS 1.2 client creates it in
        /// SendChangeCipherSpec. Returns the bytes read for the caller's length check.
        /// </summary>
        private int ProcessNewSessionTicket(DataBuffer buffer, bool tls13)
        {
            int start = buffer.Position();
            if (tls13)
            {
                long lifetime = buffer.ReadNumber(4);
                long ageAdd = buffer.ReadNumber(4);
                byte[] nonce = buffer.ReadBytes(buffer.ReadByte());
                byte[] ticket = buffer.ReadBytes(buffer.ReadInt16());
                var extensionTypes = new Runtime2.ObjectList();
                var extensionData = new Runtime2.ObjectList();
                ReadItemList(buffer, 2, 2, 2, extensionTypes, extensionData);
                session.StoreAll(activeContext.SessionId, activeContext.ResumptionSecret, ticket, lifetime, ageAdd, nonce, targetHost, activeContext.ReadState.Cipher.GetId());
            }
            else
            {
                long lifetime = buffer.ReadNumber(4);
                byte[] ticket = buffer.ReadBytes(buffer.ReadInt16());
                byte[] sessionId = pendingContext.SessionId == null || pendingContext.SessionId.Length == 0 ? NewSessionId() : pendingContext.SessionId;
                session.Store(sessionId, pendingContext.MasterSecret, ticket, lifetime, targetHost);
            }
            return buffer.Position() - start;
        }

        /// <summary>
        /// Server TLS 1.3 ticket: lifetime 604800 seconds (7 × 86400), 4 random age-add bytes, an
        /// empty nonce, the ticket from EncryptTicket carrying cipher id, resumption secret and
        /// issue time, and no extensions. The empty nonce matches ProcessPreSharedKey, which
        /// rebuilds binders with an empty nonce. It is sent through SendRecord directly, so it is
        /// not added to the transcript.
        /// </summary>
        private void SendNewSessionTicket(bool send)
        {
            if (send)
            {
                DataBuffer message = CreateHandshake(4);
                byte[] ticket = EncryptTicket(activeContext.ReadState.Cipher.GetId(), activeContext.ResumptionSecret, ByteUtil.UnixTime());
                message.WriteUInt32(604800);
                message.WriteBytes(CryptoService.GetRandomBytes(4));
                message.WriteUInt8(0);
                message.WriteUInt16(ticket.Length);
                message.WriteBytes(ticket);
                message.WriteUInt16(0);
                SetHandshakeLength(message);
                SendRecord(22, pendingContext.Version, message);
                Log("NewSessionTicket message sent");
            }
        }

        /// <summary>
        /// Handles one complete record: decrypts it if read keys are active, joins a handshake
        /// message split across records, traces it, then dispatches it by content type (20
        /// ChangeCipherSpec, 21 alert, 22 handshake, 23 application data, as the handlers below
        /// show).
        /// </summary>
        private void ProcessRecord(DataBuffer record)
        {
            DataBuffer current = record;
            DataBuffer encrypted = new DataBuffer();
            // After close the raw bytes go to the application with no parsing or decryption.
            if (state == StateClosed)
            {
                DeliverAppData(current.GetBuffer(), 0, current.Length());
                return;
            }
            byte contentType = current.PeekByte(0);
            if (activeContext != null && activeContext.CanDecrypt())
            {
                // Before TLS 1.3 every record is decrypted once read keys exist; in TLS 1.3 only
                // outer type 23 is, so plaintext records of other types pass through unchanged.
                if (!isTls13 || contentType == 23)
                {
                    if (packetTracing)
                    {
                        encrypted.WriteBytes(record.ToArray());
                    }
                    current = DecryptRecord(current);
                }
            }
            // With no context at all, GetHighestVersion is called only for its check; its result
            // is discarded, and it throws when no version is enabled.
            if (activeContext == null && pendingContext == null)
            {
                GetHighestVersion();
            }
            int length;
            // The bytes saved from the previous record are joined with this record's body
            // (CopyFrom(5) skips the 5-byte header) and processed as one handshake record of the
            // joined length.
            if (partialHandshake != null)
            {
                byte[] joined = CryptoErrorNames.Concat(partialHandshake, current.CopyFrom(5));
                current = new DataBuffer(joined);
                contentType = 22;
                length = joined.Length;
                partialHandshake = null;
            }
            else
            {
                contentType = current.ReadByte();
                current.ReadInt16();
                length = current.ReadInt16();
            }
            if (packetTracing)
            {
                TracePacket(current, encrypted.Length() > 0 ? encrypted : null, false);
            }
            switch (contentType)
            {
                case 20:
                    // A server refuses ChangeCipherSpec until a master secret has been computed.
                    if (!isClient && pendingContext.MasterSecret == null)
                    {
                        UnexpectedMessage("ChangeCipherSpec");
                    }
                    ProcessChangeCipherSpec();
                    return;

                case 21:
                    ProcessAlert(current);
                    return;

                case 22:
                    ProcessHandshakeRecord(current, length);
                    return;

                case 23:
                    ProcessAppData(current, length);
                    return;

                default:
                    // An unknown type while the server still waits for a hello is read as SSL 2.0
                    // framing; the original record, not the decrypted copy, is passed on.
                    if (state == StateClientHello)
                    {
                        ProcessSsl2Record(record);
                        return;
                    }
                    throw new CryptoException(ErrorProtocol, "SSL data packet with unknown Content Type");
            }
        }

        /// <summary>
        /// SSL 2.0 framing: a 2-byte length whose top bit is a flag (masked off with 32767), then
        /// the message type, where only 1 (client hello) is accepted. The transcript restarts with
        /// the message minus its 2-byte length before it is parsed.
        /// </summary>
        private void ProcessSsl2Record(DataBuffer record)
        {
            record.Rewind();
            int length = record.ReadInt16() & 32767;
            byte messageType = record.ReadByte();
            if (messageType != 1)
            {
                throw new CryptoException(ErrorProtocol, "SSL 2.0 not supported");
            }
            handshakeMessages = new DataBuffer();
            RecordHandshake(messageType, record, 2, length);
            ProcessSsl2ClientHello(record);
        }

        /// <summary>
        /// Type 0 (HelloRequest) is never added to the transcript; other types append length bytes
        /// from offset of the buffer's backing array.
        /// </summary>
        private void RecordHandshake(byte messageType, DataBuffer buffer, int offset, int length)
        {
            if (messageType == 0)
            {
                return;
            }
            handshakeMessages.WriteRange(buffer.GetBuffer(), offset, length);
        }

        /// <summary>
        /// Copies the IV and XORs the 64-bit sequence, big-endian, into its last 8 bytes, leaving
        /// the caller's array unchanged. Example: with sequence 1 only the last byte changes, by
        /// XOR with 0x01; the IV must be at least 8 bytes long.
        /// </summary>
        internal byte[] ApplySequenceNumber(byte[] iv, long sequence)
        {
            byte[] nonce = ByteUtil.Clone(iv);
            for (int i = 0; i < 8; i++)
            {
                nonce[nonce.Length - i - 1] ^= (byte) (sequence >> (i * 8) & 255L);
            }
            return nonce;
        }

        /// <summary>
        /// Returns a rebuilt plaintext record (type, version, 16-bit length, data), rewound so
        /// ProcessRecord can read its header again. AEAD suites are checked through the cipher's
        /// tag; other suites check padding and MAC here. Every failure sends a fatal alert and
        /// throws a decryption error.
        /// </summary>
        private DataBuffer DecryptRecord(DataBuffer record)
        {
            DataBuffer result = new DataBuffer();
            byte contentType = record.ReadByte();
            short version = record.ReadInt16();
            int length = record.ReadInt16();
            if (activeContext.ReadState.Cipher.IsAead())
            {
                DataBuffer nonce = new DataBuffer();
                DataBuffer additionalData = new DataBuffer();
                byte[] cipherText = ConnectionDefaults.EmptyBytes;
                byte[] tag = ConnectionDefaults.EmptyBytes;
                if (isTls13)
                {
                    // A TLS 1.3 record must be longer than the tag, leaving at least the inner
                    // content type byte; with a 16-byte tag a 16-byte record is refused. The nonce
                    // mirrors EncryptAndSend using the read sequence, and the additional data is
                    // the received header.
                    if (length <= activeContext.ReadState.Cipher.GetTagLength())
                    {
                        SendAlert(2, 50);
                        throw new CryptoException(ErrorDecryption, "AEAD encrypted packet is too short.");
                    }
                    byte[] iv = activeContext.ReadState.GetTag();
                    long sequence = activeContext.ReadState.NextSequenceNumber();
                    nonce.WriteBytes(ApplySequenceNumber(iv, sequence));
                    cipherText = record.ReadBytes(record.Remaining() - activeContext.ReadState.Cipher.GetTagLength());
                    tag = record.ReadBytes(activeContext.ReadState.Cipher.GetTagLength());
                    additionalData.WriteByte(contentType);
                    additionalData.WriteInt16(version);
                    additionalData.WriteUInt16(length);
                }
                else
                {
                    // A TLS 1.2 AEAD record is an 8-byte explicit nonce, ciphertext and tag. The
                    // nonce is GetImplicitIv plus that explicit part, and the additional data
                    // holds the plaintext length: record length 124 with a 16-byte tag gives
                    // dataLength 100.
                    if (length < 8 + activeContext.ReadState.Cipher.GetTagLength())
                    {
                        SendAlert(2, 50);
                        throw new CryptoException(ErrorDecryption, "AEAD encrypted packet is too short.");
                    }
                    long sequence = activeContext.ReadState.NextSequenceNumber();
                    byte[] explicitNonce = record.ReadBytes(8);
                    int dataLength = length - 8 - activeContext.ReadState.Cipher.GetTagLength();
                    nonce.WriteBytes(activeContext.ReadState.Cipher.GetImplicitIv());
                    nonce.WriteBytes(explicitNonce);
                    additionalData.WriteInt64(sequence);
                    additionalData.WriteByte(contentType);
                    additionalData.WriteInt16(version);
                    additionalData.WriteUInt16(dataLength);
                    cipherText = record.ReadBytes(dataLength);
                    tag = record.ReadBytes(activeContext.ReadState.Cipher.GetTagLength());
                }
                try
                {
                    activeContext.ReadState.Cipher.InitAead(nonce.ToArray(), additionalData.ToArray(), tag);
                    if (debugLogging)
                    {
                        LogHexDump("AEAD decrypt Nonce", nonce.ToArray());
                        LogHexDump("AEAD decrypt additional_data", additionalData.ToArray());
                        LogHexDump("AEAD decrypt tag", tag);
                        LogHexDump("AEAD encrypt Key", activeContext.ReadState.Cipher.GetKey());
                        LogHexDump("AEAD encrypted data", cipherText);
                    }
                    byte[] plain = activeContext.ReadState.Cipher.Decrypt(cipherText);
                    LogHexDump("PlainText from Decrypted", plain);
                    if (isTls13)
                    {
                        // Strips TLS 1.3 zero padding from the end; the last non-zero byte is the
                        // real content type and is moved into the rebuilt header. Example:
                        // plaintext "hi" 0x17 0x00 0x00 gives 2 zeros, type 0x17 and data "hi".
                        int zeros = 0;
                        for (int i = plain.Length - 1; i >= 0; i--)
                        {
                            if (plain[i] != 0)
                            {
                                break;
                            }
                            zeros++;
                        }
                        byte realContentType = plain[plain.Length - zeros - 1];
                        if (debugLogging)
                        {
                            LogDebug("Data realContentType:" + realContentType);
                        }
                        plain = ByteUtil.SubArray(plain, 0, plain.Length - zeros - 1);
                        result.WriteByte(realContentType);
                    }
                    else
                    {
                        result.WriteByte(contentType);
                    }
                    result.WriteInt16(version);
                    LogHexDump("AEAD decrypted plaintext", plain);
                    result.WriteUInt16(plain.Length);
                    result.WriteBytes(plain);
                }
                catch (Exception ex)
                {
                    if (debugLogging)
                    {
                        LogDebug("AEAD decrypt failed. (" + CryptoException.GetMessage(ex) + ")");
                    }
                    SendAlert(2, StateClosed);
                    throw new CryptoException(ErrorDecryption, "AEAD decrypt failed.");
                }
            }
            else
            {
                result.WriteByte(contentType);
                result.WriteInt16(version);
                byte[] encryptedData = record.ReadBytes(length);
                LogHexDump("Encrypted data", encryptedData);
                byte[] decrypted = activeContext.ReadState.Cipher.Decrypt(encryptedData);
                LogHexDump("Decrypted data", decrypted);
                int decryptedLength = decrypted.Length;
                int padding = 0;
                int dataStart = 0;
                if (!activeContext.ReadState.Cipher.IsStream())
                {
                    padding = (decrypted[decryptedLength - 1] & 255);
                    if (padding >= decryptedLength)
                    {
                        SendAlert(2, StateClosed);
                        throw new CryptoException(ErrorDecryption, "Invalid padding found in encrypted packet");
                    }
                    if (activeContext.UsesExplicitIv())
                    {
                        dataStart += activeContext.ReadState.Cipher.GetIvLength();
                    }
                }
                int macLength = activeContext.ReadState.Cipher.GetMacLength();
                // dataEnd is where the MAC starts. Example: 144 bytes, IV 16, MAC 20, padding 7
                // give dataStart 16 and dataEnd 144 − 20 − 1 − 7 = 116, so 100 data bytes. Stream
                // ciphers have no padding, so dataEnd is length minus MAC.
                int dataEnd = decryptedLength - macLength - 1 - padding;
                if (activeContext.ReadState.Cipher.IsStream())
                {
                    dataEnd = decryptedLength - macLength;
                }
                // The MAC is computed with the next read sequence number over the data only,
                // before either the padding or the MAC comparison is made.
                long sequence = activeContext.ReadState.NextSequenceNumber();
                byte[] mac = ComputeMac(activeContext.ReadState, decrypted, dataStart, dataEnd - dataStart, sequence, contentType);
                // Only TLS checks padding contents (SSL 3.0 leaves them free): the bytes below the
                // length byte, down to index length − padding, must equal the pad count.
                if (!activeContext.ReadState.Cipher.IsStream() && activeContext.IsTls())
                {
                    for (int i = decryptedLength - 2; i > decryptedLength - 1 - padding; i--)
                    {
                        if (decrypted[i] != (byte) padding)
                        {
                            SendAlert(2, StateClosed);
                            throw new CryptoException(ErrorDecryption, "Invalid padding found in encrypted packet");
                        }
                    }
                }
                for (int j = 0; j < macLength; j++)
                {
                    if (decrypted[dataEnd + j] != mac[j])
                    {
                        SendAlert(2, StateClosed);
                        throw new CryptoException(ErrorDecryption, "Invalid MAC found in encrypted packet");
                    }
                }
                // The rebuilt record carries the original type and version, so later dispatch is
                // the same as for a plaintext record.
                result.WriteUInt16(dataEnd - dataStart);
                result.WriteRange(decrypted, dataStart, dataEnd - dataStart);
            }
            result.Rewind();
            return result;
        }

        /// <summary>
        /// Keeps the unread bytes from offset for the next ProcessIncoming and clears pendingInput
        /// when nothing is left.
        /// </summary>
        private void SavePending(DataBuffer buffer, int offset)
        {
            int remaining = buffer.Length() - offset;
            if (remaining == 0)
            {
                pendingInput = null;
                return;
            }
            pendingInput = buffer.CopyFrom(offset);
        }

        /// <summary>
        /// Returns a view of the next complete record, or null after saving the incomplete rest. A
        /// TLS record needs 5 header bytes plus its 16-bit length: 3 bytes available, or a header
        /// announcing 300 with only 200 present, both wait. A first byte that is not a content type
        /// is refused on a client; a server reads it as SSL 2.0 framing, a 15-bit length from the
        /// first two bytes plus 2.
        /// </summary>
        private DataBuffer NextRecord(DataBuffer buffer, int offset)
        {
            int available = buffer.Length() - offset;
            if (available < 5)
            {
                SavePending(buffer, offset);
                return null;
            }
            byte contentType = buffer.PeekByte(offset);
            if (CryptoErrorNames.IsContentType(contentType))
            {
                int length = buffer.PeekUInt16(offset + 3);
                if (available < length + 5)
                {
                    SavePending(buffer, offset);
                    return null;
                }
                int recordLength = length + 5;
                return new DataBuffer(buffer.GetBuffer(), offset, recordLength);
            }
            else
            {
                if (isClient)
                {
                    throw new CryptoException(ErrorHandshakeFailure, "Unrecognized SSL packet data received.");
                }
                int ssl2Length = buffer.PeekUInt16(0) & 32767;
                if (available < ssl2Length + 2)
                {
                    SavePending(buffer, offset);
                    return null;
                }
                return new DataBuffer(buffer.GetBuffer(), offset, ssl2Length + 2);
            }
        }

        /// <summary>
        /// Walks the buffer one record at a time, moving current past each record, and stops when
        /// NextRecord saves an incomplete tail. Records are handled in order because each one may
        /// change the keys used for the next, as ChangeCipherSpec does.
        /// </summary>
        private void ProcessRecords(DataBuffer buffer)
        {
            int current = 0;
            bool more = true;
            while (more)
            {
                var record = NextRecord(buffer, current);
                if (record == null || record.Length() == 0)
                {
                    more = false;
                }
                else
                {
                    current += record.Length();
                    ProcessRecord(record);
                }
            }
        }

        /// <summary>
        /// Delivers decrypted data while respecting how much the application takes
        /// (OnDataReceived's return). Older leftover goes first; if it is still not fully taken,
        /// the new record is queued behind it and none of it is offered. Example: 10 leftover, 4
        /// taken, 50 new give 56 queued bytes. Without connectionEvents the data is dropped.
        /// </summary>
        private void ProcessAppData(DataBuffer record, int length)
        {
            if (connectionEvents == null)
            {
                return;
            }
            int delivered = 0;
            int offset = record.Position();
            byte[] bytes = record.GetBuffer();
            if (leftoverAppData != null)
            {
                delivered = DeliverAppData(leftoverAppData, 0, leftoverAppData.Length);
                if (delivered < leftoverAppData.Length)
                {
                    DataBuffer joined = new DataBuffer(leftoverAppData.Length - delivered + length);
                    joined.WriteRange(leftoverAppData, delivered, leftoverAppData.Length - delivered);
                    joined.WriteRange(bytes, offset, length);
                    leftoverAppData = joined.GetBuffer();
                    return;
                }
            }
            delivered = DeliverAppData(bytes, offset, length);
            if (delivered < length)
            {
                leftoverAppData = ByteUtil.SubArray(bytes, offset + delivered, length - delivered);
            }
            else
            {
                leftoverAppData = null;
            }
        }

        /// <summary>
        /// Without a listener all bytes count as delivered.
        /// </summary>
        private int DeliverAppData(byte[] data, int offset, int count)
        {
            if (connectionEvents != null)
            {
                return connectionEvents.OnDataReceived(data, offset, count);
            }
            return count;
        }

        /// <summary>
        /// Offers the queued bytes once more before close; the return value is ignored, so rejected
        /// bytes remain in leftoverAppData for ReadLeftoverAppData.
        /// </summary>
        private void FlushLeftover()
        {
            if (connectionEvents != null && leftoverAppData != null)
            {
                DeliverAppData(leftoverAppData, 0, leftoverAppData.Length);
            }
        }

        /// <summary>
        /// Appends the raw alert record to the transcript; it is only used for a TLS 1.3 alert with
        /// description 1.
        /// </summary>
        private void RecordAlert(DataBuffer record)
        {
            RecordHandshake(21, record, 0, record.Length());
        }

        /// <summary>
        /// A warning-level alert with description 0, which ProcessAlert treats as the close signal.
        /// </summary>
        private void SendCloseNotify()
        {
            SendAlert(1, 0);
        }

        /// <summary>
        /// Description 0 closes: queued data is flushed, a close_notify is sent back unless already
        /// closed (a send failure is ignored), and state becomes StateClosed so ProcessIncoming
        /// raises OnClosed. A fatal alert goes through HandleException without throwing here, so
        /// later records in the same buffer are still processed. Other alerts are only logged.
        /// </summary>
        private void ProcessAlert(DataBuffer record)
        {
            byte level = record.ReadByte();
            byte description = record.ReadByte();
            string alertName = CryptoErrorNames.AlertName(description, isTls13);
            if (isTls13 && description == 1)
            {
                RecordAlert(record);
            }
            if (description == 0)
            {
                FlushLeftover();
                Log("Received ALERT_CLOSE_NOTIFY, closing SSL connection");
                if (state != StateClosed)
                {
                    try
                    {
                        SendCloseNotify();
                    }
                    catch (CryptoException)
                    {
                    }
                }
                state = StateClosed;
                return;
            }
            if (level == 2)
            {
                HandleException(new CryptoException(ErrorDecryption, "Received fatal alert: " + alertName));
                return;
            }
            Log("Warning Alert: " + alertName);
        }

        /// <summary>
        /// Switches only the read direction: the pending read state becomes active with its
        /// sequence reset to 0, and the remaining fields are then copied from pendingContext and
        /// the context reinitialized. On the first handshake activeContext simply becomes the
        /// pending context. The write direction switches in SendChangeCipherSpec.
        /// </summary>
        private void ProcessChangeCipherSpec()
        {
            if (activeContext == null)
            {
                activeContext = pendingContext;
            }
            activeContext.ReadState = pendingContext.ReadState;
            activeContext.ReadState.ResetSequence();
            Log("ChangeCipherSpec message received. Switching read context");
            activeContext.CopyFrom(pendingContext);
            activeContext.Initialize();
        }

        /// <summary>
        /// Splits a handshake record into messages using each 24-bit length. A message that fills
        /// the rest is handled in place, a shorter one is copied out first so the position moves
        /// past it, and a longer one is saved in partialHandshake for the next record. Example: a
        /// 100-byte record holding messages of 40 and 60 bytes gives two calls; a 120-byte message
        /// in it is saved.
        /// </summary>
        private void ProcessHandshakeRecord(DataBuffer record, int length)
        {
            while (length > 0)
            {
                int position = record.Position();
                int messageLength = record.PeekUInt24(position + 1);
                int totalLength = messageLength + 4;
                if (totalLength == length)
                {
                    ProcessHandshakeMessage(record);
                    partialHandshake = null;
                    length -= totalLength;
                }
                else if (totalLength < length)
                {
                    var message = new DataBuffer(record.ReadBytes(totalLength));
                    ProcessHandshakeMessage(message);
                    partialHandshake = null;
                    length -= totalLength;
                }
                else
                {
                    partialHandshake = record.CopyFrom(position);
                    length = 0;
                }
            }
        }

        /// <summary>
        /// Accepts handshake messages with no record headers and no decryption. Saved bytes and new
        /// ones are joined under readLock, every complete message (4-byte header plus body) is
        /// processed, and the remainder is saved under the lock again. Example: 10 bytes with a
        /// header announcing 20 are all kept for later.
        /// </summary>
        public void ProcessIncomingBytes(byte[] data)
        {
            DataBuffer buffer = null;
            object sync = readLock;
            int pendingLength;
            Monitor.Enter(sync);
            try
            {
                pendingLength = pendingInput != null ? pendingInput.Length : 0;
                buffer = new DataBuffer(pendingLength + data.Length);
                if (pendingLength > 0)
                {
                    buffer.WriteBytes(pendingInput);
                }
                buffer.WriteBytes(data);
            }
            finally
            {
                Monitor.Exit(sync);
            }
            buffer.Rewind();
            while (buffer.Remaining() > 4)
            {
                int messageLength = ByteUtil.ReadUInt(buffer.Slice(buffer.Position() + 1, 3), 0, 3);
                if (buffer.Remaining() < messageLength + 4)
                {
                    break;
                }
                var message = new DataBuffer(buffer.ReadBytes(messageLength + 4));
                ProcessHandshakeMessage(message);
            }
            object sync2 = readLock;
            Monitor.Enter(sync2);
            try
            {
                pendingInput = buffer.ReadBytes(buffer.Remaining());
            }
            finally
            {
                Monitor.Exit(sync2);
            }
        }

        /// <summary>
        /// Hands one complete message to its handler by type and keeps the transcript in step. Most
        /// messages are recorded before their handler runs, but CertificateVerify and Finished are
        /// recorded after, because their handlers hash the transcript without themselves. start is
        /// read before the header so the recorded bytes include it.
        /// </summary>
        public void ProcessHandshakeMessage(DataBuffer message)
        {
            int start = message.Position();
            byte messageType = message.ReadByte();
            int length = message.ReadUInt24();
            int totalLength = length + 4;
            switch (messageType)
            {
                case 0:
                    ProcessHelloRequest(message, length);
                    return;

                case 1:
                    // A fresh ClientHello restarts the transcript, except the second hello after a
                    // TLS 1.3 HelloRetryRequest, which must follow the synthetic hash entry built
                    // when the retry was sent.
                    if (!isTls13 || pendingContext == null || !pendingContext.HelloRetried)
                    {
                        handshakeMessages = new DataBuffer();
                    }
                    RecordHandshake(messageType, message, start, totalLength);
                    if (debugLogging)
                    {
                        LogHexDump("ClientHello", message.Slice(start, totalLength));
                    }
                    ProcessClientHello(message, length);
                    return;

                case 2:
                    if (debugLogging)
                    {
                        LogHexDump("ServerHello", message.Slice(start, totalLength));
                    }
                    RecordHandshake(messageType, message, start, totalLength);
                    ProcessServerHello(message, length);
                    return;

                case 4:
                    if (debugLogging)
                    {
                        LogHexDump("NEW_SESSION_TICKET", message.Slice(start, totalLength));
                    }
                    // Only pre-1.3 tickets go into the transcript; a TLS 1.3 ticket arrives after
                    // the handshake is complete.
                    if (!isTls13)
                    {
                        RecordHandshake(messageType, message, start, totalLength);
                    }
                    int ticketLength = ProcessNewSessionTicket(message, isTls13);
                    if (ticketLength != length)
                    {
                        Fail(50, "Invalid NEW_SESSION_TICKET length.");
                        return;
                    }
                    return;

                case 6:
                    if (debugLogging)
                    {
                        LogHexDump("Tls_1_3_HELLO_RETRY_REQUEST", message.Slice(start, totalLength));
                    }
                    RecordHandshake(messageType, message, start, totalLength);
                    ProcessHelloRetryRequest(message, length);
                    return;

                case 8:
                    if (debugLogging)
                    {
                        LogHexDump("EncryptedExtensions", message.Slice(start, totalLength));
                    }
                    RecordHandshake(messageType, message, start, totalLength);
                    int extensionsLength = ProcessEncryptedExtensions(message);
                    if (extensionsLength != length)
                    {
                        Fail(50, "Invalid Encrypted Extensions length.");
                        return;
                    }
                    return;

                case 11:
                    if (debugLogging)
                    {
                        LogHexDump("CERTIFICATE", message.Slice(start, totalLength));
                    }
                    RecordHandshake(messageType, message, start, totalLength);
                    ProcessCertificate(message, length);
                    return;

                case ServerKeyExchangeType:
                    RecordHandshake(messageType, message, start, totalLength);
                    ProcessServerKeyExchange(message, length);
                    return;

                case 13:
                    RecordHandshake(messageType, message, start, totalLength);
                    if (isTls13)
                    {
                        ProcessTls13CertificateRequest(message, length);
                        return;
                    }
                    ProcessCertificateRequest(message, length);
                    return;

                case 14:
                    RecordHandshake(messageType, message, start, totalLength);
                    ProcessServerHelloDone(length);
                    return;

                case 15:
                    if (debugLogging)
                    {
                        LogHexDump("CERTIFICATE_VERIFY", message.Slice(start, totalLength));
                    }
                    ProcessCertificateVerify(message, length);
                    RecordHandshake(messageType, message, start, totalLength);
                    return;

                case 16:
                    // The server derives the key block right away so keys are ready before the
                    // client's ChangeCipherSpec arrives.
                    RecordHandshake(messageType, message, start, totalLength);
                    ProcessClientKeyExchange(message, length);
                    DeriveKeys(pendingContext);
                    return;

                case 20:
                    if (debugLogging)
                    {
                        LogHexDump("FINISHED", message.Slice(start, totalLength));
                    }
                    ProcessFinished(message, length);
                    RecordHandshake(messageType, message, start, totalLength);
                    // A TLS 1.3 client gets here on the server's Finished: it derives application
                    // secrets over the transcript including that Finished, sends its Certificate
                    // and CertificateVerify if asked plus its Finished under handshake keys, and
                    // only then activates traffic keys. A server gets here on the client's
                    // Finished and only activates the keys DeriveTrafficSecrets already made.
                    if (isTls13)
                    {
                        if (pendingContext.IsClient)
                        {
                            DeriveTrafficSecrets(false);
                            if (pendingContext.CertificateRequested)
                            {
                                SendCertificate();
                                SendCertificateVerify();
                            }
                            SendFinished(pendingContext);
                        }
                        ActivateTrafficKeys(pendingContext);
                    }
                    else if (isClient && sessionResumed || (!isClient && !sessionResumed))
                    {
                        SendChangeCipherSpec();
                        SendFinished(pendingContext);
                    }
                    CompleteHandshake();
                    // A TLS 1.3 server sends one session ticket right after the handshake
                    // completes.
                    if (isTls13 && !pendingContext.IsClient)
                    {
                        SendNewSessionTicket(true);
                        return;
                    }
                    return;

                default:
                    // Unknown types are logged and ignored, not refused.
                    Log("Unexpected Handshake message: " + messageType);
                    return;
            }
        }

        /// <summary>
        /// Derives the application secrets from the master secret and the transcript hash through
        /// the server Finished (the server calls this right after sending it, the client right
        /// after receiving it). The exporter secret and both traffic keys and IVs are stored in
        /// activeContext but only take effect in ActivateTrafficKeys. server is passed to
        /// GetTrafficCipher to choose the cipher whose hash is used.
        /// </summary>
        private void DeriveTrafficSecrets(bool server)
        {
            byte[] messages = GetHandshakeMessages();
            LogHexDump("data for h4, hsMessages", messages);
            byte[] transcriptHash = activeContext.HashHandshake(messages);
            LogHexDump("h4", transcriptHash);
            CipherSuite cipher = activeContext.GetTrafficCipher(server);
            clientTrafficSecret = CipherSuite.DeriveSecret(cipher.GetHashAlgorithm(), activeContext.MasterSecret, CryptoErrorNames.ClientApTrafficLabel, transcriptHash, CryptoErrorNames.LabelPrefix);
            // Each secret is written to the key log only when a path was set; lines are keyed by
            // the client random.
            if (keyLogPath.Length > 0)
            {
                WriteKeyLog("CLIENT_TRAFFIC_SECRET_0", activeContext.ClientRandom, clientTrafficSecret);
            }
            LogHexDump("context.Tls13_ClientTrafficSecret", clientTrafficSecret);
            serverTrafficSecret = CipherSuite.DeriveSecret(cipher.GetHashAlgorithm(), activeContext.MasterSecret, CryptoErrorNames.ServerApTrafficLabel, transcriptHash, CryptoErrorNames.LabelPrefix);
            if (keyLogPath.Length > 0)
            {
                WriteKeyLog("SERVER_TRAFFIC_SECRET_0", activeContext.ClientRandom, serverTrafficSecret);
            }
            LogHexDump("context.Tls13_ServerTrafficSecret", serverTrafficSecret);
            activeContext.ExporterSecret = CipherSuite.DeriveSecret(cipher.GetHashAlgorithm(), activeContext.MasterSecret, CryptoErrorNames.ExporterLabel, transcriptHash, CryptoErrorNames.LabelPrefix);
            if (keyLogPath.Length > 0)
            {
                WriteKeyLog("EXPORTER_SECRET", activeContext.ClientRandom, activeContext.ExporterSecret);
            }
            LogHexDump("context.Tls13_ExportSecret", activeContext.ExporterSecret);
            activeContext.ClientTrafficKey = CipherSuite.ExpandLabel(cipher.GetHashAlgorithm(), clientTrafficSecret, ByteUtil.GetBytes("key"), ConnectionDefaults.EmptyBytes, cipher.GetKeyLength(), CryptoErrorNames.LabelPrefix);
            LogHexDump("context.Tls13_ClientTrafficKey", activeContext.ClientTrafficKey);
            activeContext.ClientTrafficIv = CipherSuite.ExpandLabel(cipher.GetHashAlgorithm(), clientTrafficSecret, ByteUtil.GetBytes("iv"), ConnectionDefaults.EmptyBytes, cipher.GetIvLength(), CryptoErrorNames.LabelPrefix);
            LogHexDump("context.Tls13_ClientTrafficIV", activeContext.ClientTrafficIv);
            activeContext.ServerTrafficKey = CipherSuite.ExpandLabel(cipher.GetHashAlgorithm(), serverTrafficSecret, ByteUtil.GetBytes("key"), ConnectionDefaults.EmptyBytes, cipher.GetKeyLength(), CryptoErrorNames.LabelPrefix);
            LogHexDump("context.Tls13_ServerTrafficKey", activeContext.ServerTrafficKey);
            activeContext.ServerTrafficIv = CipherSuite.ExpandLabel(cipher.GetHashAlgorithm(), serverTrafficSecret, ByteUtil.GetBytes("iv"), ConnectionDefaults.EmptyBytes, cipher.GetIvLength(), CryptoErrorNames.LabelPrefix);
            LogHexDump("context.Tls13_ServerTrafficIV", activeContext.ServerTrafficIv);
        }

        /// <summary>
        /// Client side. Ignored while a handshake is running; when connected it either refuses with
        /// a warning alert (description 100) or starts a new ClientHello.
        /// </summary>
        private void ProcessHelloRequest(DataBuffer message, int length)
        {
            Log("HelloRequest message received; server wants to renegotiate connection");
            if (state != StateConnected)
            {
                return;
            }
            if (!IsRenegotiationEnabled())
            {
                Log("Renegotiate is disabled. Send NO_RENEGOTIATION alert message.");
                SendAlert(1, 100);
                return;
            }
            SendClientHello();
        }

        /// <summary>
        /// Accepted once per handshake. After a 2-byte field it parses the extensions and checks
        /// their total against length. The group comes from the first two key_share bytes,
        /// big-endian (bytes 0x00 0x1D give 29), and must be in AllSupportedGroups; it becomes
        /// SelectedGroup so the next ClientHello builds a share only for it.
        /// </summary>
        private void ProcessHelloRetryRequest(DataBuffer message, int length)
        {
            if (pendingContext.HelloRetried)
            {
                Fail(StateConnected, "HELLO_RETRY_REQUEST can only be sent once.");
            }
            pendingContext.HelloRetried = true;
            message.ReadInt16();
            int read = 2;
            var types = new Runtime2.ObjectList();
            var items = new Runtime2.ObjectList();
            read += ReadItemList(message, 2, 2, 2, types, items);
            if (read != length)
            {
                Fail(50, "Invalid length of HELLO_RETRY_REQUEST");
            }
            int groupId = 0;
            for (int i = 0; i < types.Count; i++)
            {
                int type = (int) types[i];
                if (type == TlsExtension.KeyShare)
                {
                    var data = (byte[]) items[i];
                    groupId = data[0] & 255;
                    groupId <<= 8;
                    groupId |= data[1] & 255;
                    break;
                }
            }
            if (groupId == 0)
            {
                Fail(50, "Cannot find group id in HELLO_RETRY_REQUEST");
            }
            bool found = false;
            string[] groups = ByteUtil.Split(AllSupportedGroups, ",", true, false);
            for (int j = 0; j < groups.Length; j++)
            {
                int id = CryptoErrorNames.ParseGroup(groups[j]);
                if (id == groupId)
                {
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                Fail(50, "Cannot find a matching group id in HELLO_RETRY_REQUEST, the selected groupid is: " + groupId);
            }
            pendingContext.SelectedGroup = groupId;
            SendClientHello();
        }

        /// <summary>
        /// Server side of ClientHello. It checks state, picks the version, reads suites,
        /// compression and extensions, lets the connection-request event swap the local
        /// certificate, and chooses signature scheme, suite and key exchange. It then either sends
        /// a HelloRetryRequest (TLS 1.3 with no usable key share) or fills pendingContext and
        /// continues in ContinueServerHandshake.
        /// </summary>
        private void ProcessClientHello(DataBuffer message, int length)
        {
            Log("ClientHello message received");
            if (state == StateConnected && !IsRenegotiationEnabled())
            {
                Log("Renegotiate is disabled. Send NO_RENEGOTIATION alert message.");
                SendAlert(1, 100);
                return;
            }
            // Valid only before the first handshake or, for renegotiation, once connected.
            if (state != StateConnected && state != StateClientHello)
            {
                UnexpectedMessage("ClientHello");
            }
            Log(DescribeEnabledVersions());
            // The second hello after a retry keeps the same context, so the server random and
            // HelloRetried flag survive.
            if (!isTls13 || pendingContext == null || !pendingContext.HelloRetried)
            {
                pendingContext = CreateContext();
            }
            // ClientHello.Parse works on a copy of the position and supplies only the legacy
            // version and supported_versions; the message is then read again field by field,
            // starting by skipping the 2-byte version.
            var hello = new ClientHello();
            byte[] data = message.GetBuffer();
            int[] position = new[] { 0 };
            position[0] = message.Position();
            hello.Parse(data, position);
            message.ReadInt16();
            pendingContext.ClientVersion = (short) hello.ProtocolVersion;
            short version = NegotiateClientVersion(hello);
            isTls13 = SecurityContext.IsTls13Version(version);
            pendingContext.Version = version;
            pendingContext.ClientRandom = message.ReadBytes(32);
            byte[] sessionId = message.ReadBytes(message.ReadByte());
            SessionEntry cachedSession = FindSession(sessionId);
            if (cachedSession != null)
            {
                Log("Resuming previous SSL session.");
            }
            // The suite list length is in bytes, two per suite; each suite is masked to an
            // unsigned value.
            int suiteCount = message.ReadInt16() / 2;
            int[] suites = new int[suiteCount];
            for (int i = 0; i < suiteCount; i++)
            {
                suites[i] = (message.ReadInt16() & 65535);
            }
            Log(DescribeCipherSuites(suites));
            byte[] compressionMethods = message.ReadBytes(message.ReadByte());
            int compression = -1;
            for (int j = 0; j < compressionMethods.Length; j++)
            {
                if (compressionMethods[j] == 0)
                {
                    compression = compressionMethods[j];
                    break;
                }
            }
            // Only null compression (0) is supported; a list without 0 is refused with a fatal
            // alert.
            if (compression != 0)
            {
                SendAlert(2, 40);
                throw new CryptoException(ErrorProtocol, "Could not agree on a compression method");
            }
            var extensionTypes = new Runtime2.ObjectList();
            var extensionData = new Runtime2.ObjectList();
            // Extensions are optional; when present, their parsed size must equal every remaining
            // byte.
            int remaining = message.Remaining();
            if (remaining > 0)
            {
                int read = ReadItemList(message, 2, 2, 2, extensionTypes, extensionData);
                if (read != remaining)
                {
                    Fail(50, "Invalid Extensions.");
                }
            }
            var keyShareIds = new Runtime2.ObjectList();
            var keyShareKeys = new Runtime2.ObjectList();
            var tls13Groups = new Runtime2.ObjectList();
            var tls12Groups = new Runtime2.ObjectList();
            var signatureSchemes = new Runtime2.ObjectList();
            // Reset so that a ClientHello without pre_shared_key does not carry an earlier PSK
            // choice into ServerHello.
            selectedPskIndex = -1;
            for (int k = 0; k < extensionTypes.Count; k++)
            {
                int type = (int) extensionTypes[k] & 65535;
                var extension = (byte[]) extensionData[k];
                switch (type)
                {
                    // Intersects the client's groups with the configured lists in client order: a
                    // group goes to tls13Groups if named in tls13SupportedGroups (in FIPS mode
                    // only names also in FfdheAndEcdheGroups count) and to tls12Groups if named in
                    // tls12SupportedGroups.
                    case TlsExtension.SupportedGroups:
                    {
                        var groups = new Runtime2.ObjectList();
                        int read = ReadIntList(new DataBuffer(extension), 2, 2, groups);
                        if (read != extension.Length)
                        {
                            Fail(50, "Invalid EXT_SUPPORTED_GROUPS");
                        }
                        string[] tls13Names = ByteUtil.Split(tls13SupportedGroups, ",", true, false);
                        string[] tls12Names = ByteUtil.Split(tls12SupportedGroups, ",", true, false);
                        for (int l = 0; l < groups.Count; l++)
                        {
                            int group = (int) groups[l];
                            for (int m = 0; m < tls13Names.Length; m++)
                            {
                                if (!ConnectionDefaults.FipsMode || FfdheAndEcdheGroups.Contains(tls13Names[m]))
                                {
                                    int id = CryptoErrorNames.ParseGroup(tls13Names[m]);
                                    if (id == group)
                                    {
                                        tls13Groups.Add(group);
                                        break;
                                    }
                                }
                            }
                            for (int m = 0; m < tls12Names.Length; m++)
                            {
                                int id = CryptoErrorNames.ParseGroup(tls12Names[m]);
                                if (id == group)
                                {
                                    tls12Groups.Add(group);
                                    break;
                                }
                            }
                        }
                        break;
                    }

                    case TlsExtension.KeyShare:
                    {
                        // Group ids and key bytes go into parallel lists in the client's order.
                        var keyShare = new DataBuffer(extension);
                        int read = ReadItemList(keyShare, 2, 2, 2, keyShareIds, keyShareKeys);
                        if (read != extension.Length)
                        {
                            Fail(50, "Invalid EXT_KEY_SHARE");
                        }
                        break;
                    }

                    case TlsExtension.PskKeyExchangeModes:
                    {
                        // The modes are only checked for length; their values are not kept.
                        var modes = new DataBuffer(extension);
                        for (int count = modes.ReadByte(); count > 0; count--)
                        {
                            modes.ReadByte();
                        }
                        if (modes.Remaining() != 0)
                        {
                            Fail(50, "Invalid EXT_PSK_KEY_EXCHANGE_MODES");
                        }
                        break;
                    }

                    case TlsExtension.SignatureAlgorithms:
                    {
                        int read = ReadIntList(new DataBuffer(extension), 2, 2, signatureSchemes);
                        if (read != extension.Length)
                        {
                            Fail(50, "Invalid EXT_SIG_ALG");
                        }
                        break;
                    }

                    case TlsExtension.RenegotiationInfo:
                    {
                        // An empty value marks a first handshake and clears both verify-data
                        // fields. Otherwise the value must be 12 or 36 bytes and equal
                        // clientVerifyData, and if already connected this starts a renegotiation,
                        // so WriteAppData stops blocking. In both cases secure renegotiation is
                        // turned on for the ServerHello.
                        var renegotiation = new DataBuffer(extension);
                        int infoLength = renegotiation.ReadByte();
                        if (infoLength == 0)
                        {
                            clientVerifyData = (serverVerifyData = ConnectionDefaults.EmptyBytes);
                        }
                        else
                        {
                            if (infoLength != 12 && infoLength != 36)
                            {
                                SendAlert(2, 47);
                                throw new CryptoException(ErrorDecryption, "Invalid EXT_RENEGOTIATION_INFO");
                            }
                            if (!ByteUtil.AreEqual(renegotiation.ReadBytes(infoLength), clientVerifyData))
                            {
                                SendAlert(2, 47);
                                throw new CryptoException(ErrorDecryption, "Invalid EXT_RENEGOTIATION_INFO");
                            }
                            if (state == StateConnected)
                            {
                                renegotiating = true;
                                Log("Rehandshake start");
                            }
                        }
                        secureRenegotiation = true;
                        break;
                    }

                    case TlsExtension.PreSharedKey:
                    {
                        // The hello bytes are sliced from the message buffer for binder checks. A
                        // match sets selectedPskIndex and sessionResumed, and the returned secret
                        // is used by DeriveHandshakeSecrets; the nonce is empty because tickets
                        // from SendNewSessionTicket carry none.
                        byte[] helloBytes = message.Slice(5, length + 4);
                        int[] pskIndex = new[] { 0 };
                        pskIndex[0] = -1;
                        resumptionSecret = ProcessPreSharedKey(extension, helloBytes, pskIndex);
                        ticketNonce = ConnectionDefaults.EmptyBytes;
                        selectedPskIndex = pskIndex[0];
                        sessionResumed = (selectedPskIndex >= 0);
                        break;
                    }

                    case TlsExtension.ExtendedMasterSecret:
                        // Extended master secret is used only when validationOptions.AllowRetry is
                        // set; otherwise the request is ignored.
                        if (validationOptions.AllowRetry)
                        {
                            extendedMasterSecret = true;
                        }
                        break;
                }
            }
            string suiteNames = "";
            string schemeNames = "";
            for (int k = 0; k < suites.Length; k++)
            {
                // Suite value 255 turns on secure renegotiation with empty verify data, like an
                // empty renegotiation_info. Only suites whose names are known are listed for the
                // connection-request event.
                if (suites[k] == 255)
                {
                    secureRenegotiation = true;
                    serverVerifyData = (clientVerifyData = ConnectionDefaults.EmptyBytes);
                }
                string suiteName = CipherSuite.DescribeSuite(suites[k]);
                if (!suiteName.StartsWith("Unknown", StringComparison.Ordinal))
                {
                    if (suiteNames.Length > 0)
                    {
                        suiteNames += ",";
                    }
                    suiteNames += suiteName;
                }
            }
            for (int k = 0; k < signatureSchemes.Count; k++)
            {
                string schemeName = CryptoErrorNames.SignatureSchemeName((int) signatureSchemes[k]);
                // A scheme is listed only when SignatureSchemeName returns a name rather than the
                // number as text.
                if (!schemeName.Equals(string.Concat(new object[] { (int) signatureSchemes[k] })))
                {
                    if (schemeNames.Length > 0)
                    {
                        schemeNames += ",";
                    }
                    schemeNames += schemeName;
                }
            }
            // The one-element arrays let the connection-request listener pick another certificate.
            // If all four values come back non-null and any differs, a new CertificateHandle2 is
            // built and set on both this object and the pending context; otherwise the current
            // certificate stays.
            string store = ByteUtil.DecodeText(localCertificate.GetStoreName());
            int[] storeTypes = new[] { localCertificate.GetStoreType() };
            string[] stores = new[] { store };
            string[] passwords = new[] { localCertificate.GetStorePassword() };
            string[] subjects = new[] { localCertificate.GetSubject() };
            FireConnectionRequest(suiteNames, schemeNames, storeTypes, stores, passwords, subjects);
            if (stores[0] != null && passwords[0] != null && subjects[0] != null)
            {
                if (storeTypes[0] != localCertificate.GetStoreType() || !stores[0].Equals(store) || !passwords[0].Equals(localCertificate.GetStorePassword()) || !subjects[0].Equals(localCertificate.GetSubject()))
                {
                    localCertificate = new CertificateHandle2(storeTypes[0], stores[0], passwords[0], subjects[0]);
                    pendingContext.LocalCertificate = localCertificate;
                    Log("The certificate is changed in the event SSLConnectionRequest.");
                }
            }
            // The first scheme, in client order, that the local certificate can sign with
            // (GetSignatureSchemes filters tls13SignatureAlgorithms by key type) becomes both peer
            // and local scheme. No match leaves 0, which is fatal for TLS 1.3 below.
            int selectedScheme = 0;
            if (signatureSchemes.Count != 0)
            {
                Runtime2.ObjectList ourSchemes = GetSignatureSchemes(localCertificate, tls13SignatureAlgorithms);
                for (int n = 0; n < signatureSchemes.Count; n++)
                {
                    int scheme = (int) signatureSchemes[n];
                    for (int o = 0; o < ourSchemes.Count; o++)
                    {
                        if (scheme == (int) ourSchemes[o])
                        {
                            pendingContext.PeerSignatureScheme = scheme;
                            selectedScheme = scheme;
                            break;
                        }
                    }
                    if (selectedScheme != 0)
                    {
                        pendingContext.LocalSignatureScheme = selectedScheme;
                        break;
                    }
                }
                if (debugLogging)
                {
                    LogDebug("Selected Tls13_PeerSignatureScheme:" + CryptoErrorNames.SignatureSchemeName(pendingContext.PeerSignatureScheme));
                    LogDebug("Selected Tls13_OurSignatureScheme:" + CryptoErrorNames.SignatureSchemeName(pendingContext.LocalSignatureScheme));
                }
            }
            if (enabledProtocols == Tls13Flag && !isTls13)
            {
                SendAlert(2, 40);
                throw new CryptoException(ErrorProtocol, "Could not agree on tls version. Only tls 1.3 is accepted.");
            }
            if (isTls13 && selectedScheme == 0)
            {
                Fail(40, "Cannot find a matching signature scheme.");
            }
            // Suite selection uses the group list matching the negotiated version; no common suite
            // is fatal.
            CipherSuite cipher = CipherSuite.Select(suites, localCertificate, isTls13 ? tls13Groups : tls12Groups, expectedHostName, requireClientCertificate, allowWeakKeys, isTls13, version);
            if (cipher == null)
            {
                SendAlert(2, 40);
                throw new CryptoException(ErrorProtocol, "Could not agree on a cipher suite");
            }
            // If the chosen suite is not a TLS 1.3 suite, the connection falls back to that
            // suite's protocol version.
            if (isTls13 && cipher.GetProtocolVersion() != 772)
            {
                isTls13 = false;
                version = (short) (cipher.GetProtocolVersion() & 65535);
                pendingContext.Version = version;
            }
            Log(DescribeVersion(version));
            Log("Selected Cipher Suite: " + cipher);
            // When TLS 1.3 is enabled but a lower version was chosen, the last bytes of
            // ServerRandom are overwritten with the 1.2 or 1.1 downgrade marker;
            // ProcessServerHello checks for these on the client.
            if (IsTls13Enabled() && !SecurityContext.IsTls13Version(version) && !isTls13)
            {
                byte[] marker = null;
                if (version == 771)
                {
                    marker = CryptoErrorNames.Tls12DowngradeMarker;
                }
                else if (version == 770)
                {
                    marker = CryptoErrorNames.Tls11DowngradeMarker;
                }
                if (marker != null)
                {
                    Runtime2.BufferOps.Copy(marker, 0, pendingContext.ServerRandom, pendingContext.ServerRandom.Length - marker.Length, marker.Length);
                }
            }
            if (isTls13)
            {
                byte[] selectedKey = null;
                int selectedGroup = 0;
                if (tls13Groups.Count == 0)
                {
                    SendAlert(2, 40);
                    throw new CryptoException(ErrorProtocol, "Could not agree on a group");
                }
                // The key share is the first client share, in client order, whose group is among
                // tls13Groups.
                for (int p = 0; p < keyShareKeys.Count; p++)
                {
                    int group = (int) keyShareIds[p];
                    for (int q = 0; q < tls13Groups.Count; q++)
                    {
                        if ((int) tls13Groups[q] == group)
                        {
                            selectedKey = (byte[]) keyShareKeys[p];
                            selectedGroup = group;
                            break;
                        }
                    }
                    if (selectedKey != null)
                    {
                        break;
                    }
                }
                Log("Selected Group: " + CryptoErrorNames.GroupName(selectedGroup));
                // No usable share: if no retry has happened yet, the transcript so far is replaced
                // by a synthetic entry (type byte 254, two zero bytes, one byte of hash length,
                // then the ClientHello hash, e.g. 254 00 00 32 and 32 bytes for SHA-256), and a
                // HelloRetryRequest asks for the first common group. A second failure is fatal.
                if (selectedKey == null)
                {
                    if (tls13Groups.Count > 0 && !pendingContext.HelloRetried)
                    {
                        pendingContext.SessionId = sessionId;
                        pendingContext.ReadState.SetCipher(cipher);
                        pendingContext.ReadState.SetEpoch(compression);
                        pendingContext.Initialize();
                        byte[] helloHash = pendingContext.HashHandshake(handshakeMessages.GetBuffer());
                        handshakeMessages.Clear();
                        handshakeMessages.WriteUInt8(254);
                        handshakeMessages.WriteBytes(new byte[2]);
                        handshakeMessages.WriteUInt8(helloHash.Length);
                        handshakeMessages.WriteBytes(helloHash);
                        SendHelloRetryRequest(pendingContext, cipher.GetId(), (int) tls13Groups[0]);
                        return;
                    }
                    Fail(50, "Invalid key share for DHE group.");
                }
                KeyAgreement keyExchange;
                // The server makes its own share on the chosen group (ECDH for groups
                // IsSupportedEcGroup lists, finite-field DH otherwise) and stores the client's
                // share as the peer key, so DeriveHandshakeSecrets can compute the shared secret.
                if (IsSupportedEcGroup(selectedGroup))
                {
                    keyExchange = KeyAgreement.CreateEcdh();
                    var ecdh = (EcdhKeyExchange) keyExchange;
                    ecdh.SetCurve(selectedGroup, true);
                    ecdh.GenerateKey();
                }
                else
                {
                    keyExchange = KeyAgreement.CreateDiffieHellman();
                    keyExchange.Generate(false, selectedGroup, true);
                }
                pendingContext.KeyExchange = keyExchange;
                LogHexDump("selectedKeyShare", selectedKey);
                pendingContext.KeyExchange.SetPeerPublicKey(selectedKey);
            }
            else if (cipher.IsEcdhe())
            {
                int curveId;
                if (cipher.IsFixedEcdh())
                {
                    curveId = EcdhKeyExchange.CurveIdFromIndex(((EcCurveInfo) KeyFileReader.GetEcParameters(localCertificate)).CurveIndex);
                }
                else
                {
                    if (tls12Groups.Count == 0)
                    {
                        SendAlert(2, 40);
                        throw new CryptoException(ErrorProtocol, "Could not agree on a group");
                    }
                    curveId = (int) tls12Groups[0];
                }
                Log("Selected Group: " + CryptoErrorNames.GroupName(curveId));
                var ecdhExchange = KeyAgreement.CreateEcdh();
                ((EcdhKeyExchange) ecdhExchange).SetCurve(curveId, false);
                pendingContext.KeyExchange = ecdhExchange;
            }
            // A pre-1.3 session not found in the cache gets a new 32-byte id; a cached one keeps
            // the client's id for resumption. TLS 1.3 echoes the client's id.
            if (!isTls13 && cachedSession == null)
            {
                sessionId = NewSessionId();
            }
            pendingContext.SessionId = sessionId;
            // compression is 0 by now and is stored through SetEpoch; SendServerHello writes it
            // back as the compression byte.
            pendingContext.ReadState.SetCipher(cipher);
            pendingContext.ReadState.SetEpoch(compression);
            pendingContext.WriteState.SetCipher(cipher);
            pendingContext.WriteState.SetEpoch(compression);
            pendingContext.Initialize();
            ContinueServerHandshake(cachedSession);
        }

        /// <summary>
        /// Turns the configured names into scheme codes and keeps only those usable with the
        /// certificate's key type: type 1 keeps 2052, 2053 and 2054; type 3 keeps the single code
        /// that matches its curve index 0, 1 or 2; type 4 keeps 2055 or 2056 for curve 3 or 4. Any
        /// other type, or no certificate (type 0), gives an empty list. The configured order is
        /// kept.
        /// </summary>
        private static Runtime2.ObjectList GetSignatureSchemes(CertificateHandle2 certificate, string algorithms)
        {
            string[] names = ByteUtil.Split(algorithms, ",", true, false);
            int[] schemes = new int[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                schemes[i] = CryptoErrorNames.ParseSignatureScheme(names[i]);
            }
            var result = new Runtime2.ObjectList();
            int keyType = 0;
            if (certificate != null)
            {
                keyType = certificate.GetKeyType();
            }
            switch (keyType)
            {
                case 1:
                    for (int j = 0; j < schemes.Length; j++)
                    {
                        int scheme = schemes[j];
                        if (scheme == 2052 || scheme == 2053 || scheme == 2054)
                        {
                            result.Add(scheme);
                        }
                    }
                    break;

                case 3:
                {
                    int curve = ((EcCurveInfo) KeyFileReader.GetEcParameters(certificate)).CurveIndex;
                    for (int j = 0; j < schemes.Length; j++)
                    {
                        int scheme = schemes[j];
                        if (curve == 0 && scheme == 1027)
                        {
                            result.Add(scheme);
                        }
                        else if (curve == 1 && scheme == 1283)
                        {
                            result.Add(scheme);
                        }
                        else if (curve == 2 && scheme == 1539)
                        {
                            result.Add(scheme);
                        }
                    }
                    break;
                }

                case 4:
                {
                    int curve = ((EcCurveInfo) KeyFileReader.GetEdParameters(certificate)).CurveIndex;
                    for (int j = 0; j < schemes.Length; j++)
                    {
                        int scheme = schemes[j];
                        if (curve == 3 && scheme == 2055)
                        {
                            result.Add(scheme);
                        }
                        else if (curve == 4 && scheme == 2056)
                        {
                            result.Add(scheme);
                        }
                    }
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Sent as a ServerHello (type 2) carrying HelloRetryRandom, legacy version 771, the
        /// client's session id, the chosen suite, the compression byte from the epoch field, and
        /// two extensions: key_share with only the requested group, and supported_versions.
        /// SendHandshake appends it after the synthetic hash entry, and HelloRetried is set so a
        /// second mismatch is fatal.
        /// </summary>
        private void SendHelloRetryRequest(SecurityContext context, int cipherSuite, int group)
        {
            DataBuffer message = CreateHandshake(2);
            message.WriteUInt16(771);
            message.WriteBytes(CryptoErrorNames.HelloRetryRandom);
            message.WriteUInt8(context.SessionId.Length);
            message.WriteBytes(context.SessionId);
            message.WriteUInt16(cipherSuite);
            message.WriteUInt8(context.ReadState.GetEpoch());
            var extensions = new DataBuffer();
            extensions.WriteUInt16(TlsExtension.KeyShare);
            extensions.WriteUInt16(2);
            extensions.WriteUInt16(group);
            extensions.WriteUInt16(TlsExtension.SupportedVersions);
            extensions.WriteUInt16(2);
            extensions.WriteInt16(context.Version);
            message.WriteUInt16(extensions.Length());
            message.WriteBytes(extensions.ToArray());
            SendHandshake(message);
            Log("HelloRetryRequest message sent");
            context.HelloRetried = true;
        }

        /// <summary>
        /// Parses an SSL 2.0-format hello: version, then the lengths of the 3-byte cipher specs,
        /// session id and challenge. The client's session id is read but replaced by a new one. The
        /// challenge becomes the client random: 16 to 31 bytes are right-aligned behind zeros, so
        /// 16 bytes become 16 zeros then the challenge, and anything longer than 32 keeps its last
        /// 32 bytes. Under 16 is refused.
        /// </summary>
        private void ProcessSsl2ClientHello(DataBuffer record)
        {
            Log("ClientHello (SSL2) message received");
            short version = record.ReadInt16();
            if (version < Ssl2Version)
            {
                throw new CryptoException(ErrorProtocol, "SSL2 not supported");
            }
            pendingContext = CreateContext();
            pendingContext.ClientVersion = version;
            version = NegotiateVersion(version);
            pendingContext.Version = version;
            int suiteCount = record.ReadInt16() / 3;
            int sessionIdLength = record.ReadInt16();
            int challengeLength = record.ReadInt16();
            int[] suites = new int[suiteCount];
            for (int i = 0; i < suiteCount; i++)
            {
                suites[i] = record.ReadUInt24();
            }
            Log(DescribeCipherSuites(suites));
            var cipher = CipherSuite.Select(suites, localCertificate, null, expectedHostName, requireClientCertificate, allowWeakKeys, false, version);
            if (cipher == null)
            {
                SendAlert(2, 40);
                throw new CryptoException(ErrorProtocol, "Could not agree on a cipher suite");
            }
            Log(DescribeVersion(version));
            Log("Selected Cipher Suite: " + cipher);
            byte[] sessionId = record.ReadBytes(sessionIdLength);
            sessionId = NewSessionId();
            byte[] challenge = record.ReadBytes(challengeLength);
            if (challengeLength < 16)
            {
                throw new CryptoException(ErrorProtocol, "SSL2 ClientHello challenge too short");
            }
            if (challengeLength >= 16 && challengeLength < 32)
            {
                byte[] padded = new byte[32];
                Runtime2.BufferOps.Copy(challenge, 0, padded, padded.Length - challengeLength, challengeLength);
                challenge = padded;
            }
            else if (challengeLength > 32)
            {
                byte[] truncated = new byte[32];
                Runtime2.BufferOps.Copy(challenge, challenge.Length - truncated.Length, truncated, 0, truncated.Length);
                challenge = truncated;
            }
            pendingContext.SessionId = sessionId;
            pendingContext.ClientRandom = challenge;
            pendingContext.ReadState.SetCipher(cipher);
            pendingContext.WriteState.SetCipher(cipher);
            pendingContext.ReadState.SetEpoch(0);
            pendingContext.WriteState.SetEpoch(0);
            pendingContext.Initialize();
            ContinueServerHandshake(null);
        }

        /// <summary>
        /// Always sends an empty extension block with length 0.
        /// </summary>
        private void SendEncryptedExtensions(SecurityContext context)
        {
            DataBuffer message = CreateHandshake(8);
            var extensions = new DataBuffer();
            message.WriteUInt16(extensions.Length());
            message.WriteBytes(extensions.ToArray());
            SendHandshake(message);
            Log("Encrypted Extensions message sent");
        }

        /// <summary>
        /// TLS 1.3: ServerHello, handshake keys, EncryptedExtensions, a CertificateRequest if
        /// client certificates are required, Certificate and CertificateVerify unless resuming,
        /// Finished, then application secrets. Earlier versions: a cached session reuses its master
        /// secret and sends ChangeCipherSpec and Finished at once; otherwise Certificate,
        /// ServerKeyExchange, CertificateRequest and ServerHelloDone are buffered and sent
        /// together.
        /// </summary>
        private void ContinueServerHandshake(SessionEntry cachedSession)
        {
            SendServerHello(pendingContext);
            if (isTls13)
            {
                // DeriveHandshakeSecrets installs handshake keys in activeContext, so WriteRecord
                // encrypts every message sent after ServerHello.
                DeriveHandshakeSecrets();
                SendEncryptedExtensions(pendingContext);
                if (!sessionResumed)
                {
                    if (requireClientCertificate && !pendingContext.ReadState.Cipher.IsAnonymous())
                    {
                        SendTls13CertificateRequest();
                    }
                    SendCertificate();
                    SendCertificateVerify();
                }
                SendFinished(pendingContext);
                DeriveTrafficSecrets(true);
                // The server now waits for the client's Certificate when one is required, or
                // directly for its Finished.
                state = (requireClientCertificate && !pendingContext.ReadState.Cipher.IsAnonymous()) ? StateCertificateRequested : StateHandshakeFinishing;
                return;
            }
            state = StateHandshakeFinishing;
            if (activeContext == null)
            {
                activeContext = CreateContext();
            }
            if (cachedSession != null)
            {
                pendingContext.MasterSecret = cachedSession.GetMasterSecret();
                sessionResumed = true;
                DeriveKeys(pendingContext);
                SendChangeCipherSpec();
                SendFinished(pendingContext);
                return;
            }
            BeginBuffering();
            try
            {
                if (localCertificate != null && !pendingContext.ReadState.Cipher.IsAnonymous())
                {
                    SendCertificate();
                }
                SendServerKeyExchange();
                if (requireClientCertificate && !pendingContext.ReadState.Cipher.IsAnonymous())
                {
                    SendCertificateRequest();
                }
                SendServerHelloDone();
            }
            finally
            {
                FlushBuffered();
            }
        }

        /// <summary>
        /// Runs the TLS 1.3 key schedule up to the master secret: early secret from the PSK,
        /// derived secret over the empty hash, handshake secret from the (EC)DH shared secret,
        /// client and server handshake traffic secrets over ClientHello..ServerHello, their keys,
        /// IVs and finished keys, then master secret. Both sides call it right after ServerHello is
        /// in the transcript, and the result becomes or is copied into activeContext, so records
        /// switch to handshake keys at once.
        /// </summary>
        private void DeriveHandshakeSecrets()
        {
            // Cleared first, so on a non-resumed handshake the else branch below always installs
            // the all-zero PSK.
            pendingContext.PreSharedKey = null;
            pendingContext.KeyExchange.ComputeSecret();
            byte[] dhSecret = pendingContext.KeyExchange.GetSecret();
            LogHexDump("dhSecret", dhSecret);
            pendingContext.Initialize();
            CipherSuite cipher = pendingContext.ReadState.Cipher;
            // zeros has the hash length (the MAC length here); it is the salt of the first Extract
            // and the input of the last one.
            byte[] zeros = new byte[cipher.GetMacLength()];
            // Resumption turns the stored resumption secret and ticketNonce into the PSK with the
            // "resumption" label, so both sides derive the same early secret from the ticket.
            if (sessionResumed)
            {
                pendingContext.PreSharedKey = CipherSuite.ExpandLabel(cipher.GetHashAlgorithm(), resumptionSecret, ByteUtil.GetBytes("resumption"), ticketNonce, cipher.GetMacLength(), CryptoErrorNames.LabelPrefix);
            }
            else if (pendingContext.PreSharedKey == null)
            {
                pendingContext.PreSharedKey = zeros;
            }
            LogHexDump("PSK", pendingContext.PreSharedKey);
            byte[] earlySecret = CipherSuite.Extract(cipher.GetHashAlgorithm(), zeros, pendingContext.PreSharedKey);
            if (keyLogPath.Length > 0)
            {
                WriteKeyLog("CLIENT_EARLY_TRAFFIC_SECRET", pendingContext.ClientRandom, earlySecret);
            }
            LogHexDump("Tls13_EarlySecret", earlySecret);
            byte[] emptyHash = BigNumberHelper.CreateHashAlgorithm(cipher.GetHashName()).ComputeHash(ConnectionDefaults.EmptyBytes);
            LogHexDump("h0", emptyHash);
            byte[] preHandshakeSecret = CipherSuite.DeriveSecret(cipher.GetHashAlgorithm(), earlySecret, CryptoErrorNames.DerivedLabel, emptyHash, CryptoErrorNames.LabelPrefix);
            LogHexDump("preHandshakeSecret", preHandshakeSecret);
            byte[] handshakeSecret = CipherSuite.Extract(cipher.GetHashAlgorithm(), preHandshakeSecret, dhSecret);
            LogHexDump("Tls13_HandshakeSecret", handshakeSecret);
            if (debugLogging)
            {
                LogHexDump("h2 bytes:", handshakeMessages.ToArray());
            }
            byte[] transcriptHash = pendingContext.HashHandshake(handshakeMessages.ToArray());
            LogHexDump("h2", transcriptHash);
            clientHandshakeSecret = CipherSuite.DeriveSecret(cipher.GetHashAlgorithm(), handshakeSecret, CryptoErrorNames.ClientHsTrafficLabel, transcriptHash, CryptoErrorNames.LabelPrefix);
            if (keyLogPath.Length > 0)
            {
                WriteKeyLog("CLIENT_HANDSHAKE_TRAFFIC_SECRET", pendingContext.ClientRandom, clientHandshakeSecret);
            }
            LogHexDump("Tls13_ClientHandshakeTrafficSecret", clientHandshakeSecret);
            serverHandshakeSecret = CipherSuite.DeriveSecret(cipher.GetHashAlgorithm(), handshakeSecret, CryptoErrorNames.ServerHsTrafficLabel, transcriptHash, CryptoErrorNames.LabelPrefix);
            if (keyLogPath.Length > 0)
            {
                WriteKeyLog("SERVER_HANDSHAKE_TRAFFIC_SECRET", pendingContext.ClientRandom, serverHandshakeSecret);
            }
            LogHexDump("Tls13_ServerHandshakeTrafficSecret", serverHandshakeSecret);
            byte[] clientKey = CipherSuite.ExpandLabel(cipher.GetHashAlgorithm(), clientHandshakeSecret, ByteUtil.GetBytes("key"), ConnectionDefaults.EmptyBytes, cipher.GetKeyLength(), CryptoErrorNames.LabelPrefix);
            LogHexDump("Tls13_ClientHandshakeKey", clientKey);
            byte[] clientIv = CipherSuite.ExpandLabel(cipher.GetHashAlgorithm(), clientHandshakeSecret, ByteUtil.GetBytes("iv"), ConnectionDefaults.EmptyBytes, cipher.GetIvLength(), CryptoErrorNames.LabelPrefix);
            LogHexDump("Tls13_ClientHandshakeIV", clientIv);
            byte[] serverKey = CipherSuite.ExpandLabel(cipher.GetHashAlgorithm(), serverHandshakeSecret, ByteUtil.GetBytes("key"), ConnectionDefaults.EmptyBytes, cipher.GetKeyLength(), CryptoErrorNames.LabelPrefix);
            LogHexDump("Tls13_ServerHandshakeKey", serverKey);
            byte[] serverIv = CipherSuite.ExpandLabel(cipher.GetHashAlgorithm(), serverHandshakeSecret, ByteUtil.GetBytes("iv"), ConnectionDefaults.EmptyBytes, cipher.GetIvLength(), CryptoErrorNames.LabelPrefix);
            LogHexDump("Tls13_ServerHandshakeIV", serverIv);
            byte[] derivedSecret = CipherSuite.DeriveSecret(cipher.GetHashAlgorithm(), handshakeSecret, CryptoErrorNames.DerivedLabel, emptyHash, CryptoErrorNames.LabelPrefix);
            pendingContext.MasterSecret = CipherSuite.Extract(cipher.GetHashAlgorithm(), derivedSecret, zeros);
            LogHexDump("MasterSecret", pendingContext.MasterSecret);
            pendingContext.SetClientKeys(clientKey, clientIv);
            pendingContext.SetServerKeys(serverKey, serverIv);
            byte[] clientFinishedKey = CipherSuite.ExpandLabel(cipher.GetHashAlgorithm(), clientHandshakeSecret, CryptoErrorNames.FinishedLabel, ConnectionDefaults.EmptyBytes, cipher.GetMacLength(), CryptoErrorNames.LabelPrefix);
            LogHexDump("client_finished_key", clientFinishedKey);
            byte[] serverFinishedKey = CipherSuite.ExpandLabel(cipher.GetHashAlgorithm(), serverHandshakeSecret, CryptoErrorNames.FinishedLabel, ConnectionDefaults.EmptyBytes, cipher.GetMacLength(), CryptoErrorNames.LabelPrefix);
            LogHexDump("server_finished_key", serverFinishedKey);
            // The finished keys are installed as MAC keys, so ComputeVerifyData can produce
            // Finished values with the traffic cipher's ComputeMac; both sequence numbers restart
            // at 0 under the new keys.
            pendingContext.SetMacKeys(clientFinishedKey, serverFinishedKey);
            pendingContext.SetIvs(clientIv, serverIv);
            pendingContext.ReadState.ResetSequence();
            pendingContext.WriteState.ResetSequence();
            if (activeContext == null)
            {
                activeContext = pendingContext;
                return;
            }
            activeContext.CopyFrom(pendingContext);
        }

        /// <summary>
        /// Client side of ServerHello and of a TLS 1.3 HelloRetryRequest, which has the same type
        /// and is recognized by HelloRetryRandom. TLS 1.3 checks version and suite, handles PSK,
        /// cookie and key share, and derives handshake keys; earlier versions check for a
        /// downgrade, read suite and extensions, and resume when the session id matches.
        /// </summary>
        private void ProcessServerHello(DataBuffer message, int length)
        {
            bool helloRetry = false;
            Log("ServerHello message received");
            if (state != StateInitial)
            {
                UnexpectedMessage("ServerHello");
            }
            // A version that is not enabled is refused; with TLS 1.3 enabled, 771 is accepted
            // because a 1.3 server puts it in the legacy field.
            short version = message.ReadInt16();
            if (!IsVersionEnabled(version))
            {
                throw new CryptoException(ErrorHandshakeFailure, "Error during handshake: The client and server cannot communicate, because they do not possess a common algorithm.");
            }
            // length counts the unread body bytes, so extensions are parsed only when some remain.
            length -= 2;
            pendingContext.ServerRandom = message.ReadBytes(32);
            LogHexDump("ServerRandom", pendingContext.ServerRandom);
            if (ByteUtil.AreEqual(pendingContext.ServerRandom, CryptoErrorNames.HelloRetryRandom))
            {
                if (pendingContext.HelloRetried)
                {
                    Fail(StateConnected, "HELLO_RETRY_REQUEST can only be sent once.");
                }
                helloRetry = true;
                pendingContext.HelloRetried = true;
            }
            length -= 32;
            pendingContext.Version = version;
            // TryGetSupportedVersion looks ahead and restores the position, so the normal
            // field-by-field parse continues unchanged.
            if (version == 771)
            {
                int[] supportedVersion = new[] { (int) version };
                if (TryGetSupportedVersion(message, supportedVersion))
                {
                    version = (short) (supportedVersion[0] & 65535);
                    pendingContext.Version = version;
                }
            }
            isTls13 = SecurityContext.IsTls13Version(version);
            if (isTls13)
            {
                bool offered = false;
                // The selected version must be one the client listed in its supported_versions.
                for (int i = 0; i < offeredVersions.Count; i++)
                {
                    if (version == (int) offeredVersions[i])
                    {
                        offered = true;
                        break;
                    }
                }
                if (!offered)
                {
                    Fail(70, "Invalid version.");
                }
                Log(DescribeVersion(version));
                pendingContext.SessionId = message.ReadBytes(message.ReadByte());
                length -= pendingContext.SessionId.Length + 1;
                short suite = message.ReadInt16();
                length -= 2;
                bool suiteOffered = false;
                for (int j = 0; j < offeredCipherSuites.Length; j++)
                {
                    if (suite == offeredCipherSuites[j])
                    {
                        suiteOffered = true;
                        break;
                    }
                }
                if (!suiteOffered)
                {
                    Fail(47, "Cipher suite invalid.");
                }
                Log("Selected cipher suite: " + CipherSuite.DescribeSuite(suite));
                pendingContext.ReadState.SetCipherSuite(suite);
                pendingContext.WriteState.SetCipherSuite(suite);
                byte compression = message.ReadByte();
                length--;
                pendingContext.ReadState.SetEpoch(compression);
                pendingContext.WriteState.SetEpoch(compression);
                sessionResumed = false;
                if (length > 0)
                {
                    int extensionsLength = message.ReadInt16();
                    short groupId = 0;
                    short keyLength = 0;
                    byte[] groupKey = null;
                    while (extensionsLength > 0)
                    {
                        int type = message.ReadInt16();
                        int extensionLength = message.ReadInt16();
                        extensionsLength -= 4 + extensionLength;
                        // Only one identity is ever offered, so the server must pick index 0; any
                        // other index is fatal.
                        if (type == TlsExtension.PreSharedKey)
                        {
                            int pskIndex = message.ReadInt16();
                            if (pskIndex == 0)
                            {
                                sessionResumed = true;
                                continue;
                            }
                            Fail(47, "Invalid EXT_PRE_SHARED_KEY.");
                            continue;
                        }
                        if (type == TlsExtension.Cookie)
                        {
                            // The cookie is stored and echoed in the second ClientHello.
                            pendingContext.Cookie = message.ReadBytes(message.ReadInt16());
                            continue;
                        }
                        if (type == TlsExtension.KeyShare)
                        {
                            if (helloRetry)
                            {
                                // The retry names a group that must be in AllSupportedGroups; it
                                // becomes SelectedGroup for the single share of the next
                                // ClientHello.
                                bool found = false;
                                int selectedGroup = message.ReadInt16();
                                string[] groups = ByteUtil.Split(AllSupportedGroups, ",", true, false);
                                for (int k = 0; k < groups.Length; k++)
                                {
                                    if (selectedGroup == CryptoErrorNames.ParseGroup(groups[k]))
                                    {
                                        found = true;
                                        break;
                                    }
                                }
                                if (!found)
                                {
                                    Fail(50, "Cannot find a matching group id in HELLO_RETRY_REQUEST, the selected groupid is: " + selectedGroup);
                                }
                                pendingContext.SelectedGroup = selectedGroup;
                            }
                            else
                            {
                                // A normal ServerHello has one share whose group matches one of
                                // ours; a second share or an unknown group is fatal.
                                if (pendingContext.KeyExchange != null)
                                {
                                    Fail(47, "The server sent more than one server_share entry.");
                                }
                                groupId = message.ReadInt16();
                                Log("Selected Group: " + CryptoErrorNames.GroupName(groupId));
                                keyLength = message.ReadInt16();
                                groupKey = message.ReadBytes(keyLength);
                                LogHexDump("group_key", groupKey);
                                for (int k = 0; k < keyShares.Count; k++)
                                {
                                    var share = (KeyAgreement) keyShares[k];
                                    if (share.GetGroupId() == groupId)
                                    {
                                        pendingContext.KeyExchange = share;
                                        break;
                                    }
                                }
                                if (pendingContext.KeyExchange == null)
                                {
                                    Fail(47, "No matching group found.");
                                }
                            }
                            continue;
                        }
                        message.ReadBytes(extensionLength);
                    }
                    // The server's public key completes the exchange and handshake secrets are
                    // derived at once, so the next records are decrypted with handshake keys.
                    if (!helloRetry)
                    {
                        LogHexDump("group_key", groupKey);
                        pendingContext.KeyExchange.SetPeerPublicKey(groupKey);
                        DeriveHandshakeSecrets();
                    }
                }
                if (helloRetry)
                {
                    // Session id cleared and context reinitialized for the new hello;
                    // SendClientHello keeps this context and transcript because HelloRetried is
                    // set.
                    pendingContext.SessionId = null;
                    pendingContext.Initialize();
                    byte[] messages = handshakeMessages.GetBuffer();
                    // helloLength is the transcript length minus a size computed from the retry
                    // message, taken as the end of the first ClientHello. Those bytes are replaced
                    // by the synthetic hash entry and the retry message bytes are kept after it.
                    int helloLength = messages.Length - (message.Length() - 4 - 1);
                    byte[] helloHash = pendingContext.HashHandshake(handshakeMessages.Slice(0, helloLength));
                    handshakeMessages.Clear();
                    handshakeMessages.WriteUInt8(254);
                    handshakeMessages.WriteBytes(new byte[2]);
                    handshakeMessages.WriteUInt8(helloHash.Length);
                    handshakeMessages.WriteBytes(helloHash);
                    handshakeMessages.WriteRange(messages, helloLength, messages.Length - helloLength);
                    SendClientHello();
                    return;
                }
                // The client next expects EncryptedExtensions.
                state = StateAwaitingPeerFinished;
                return;
            }
            // A 1.3-capable client that got a lower version checks whether the last bytes of
            // ServerRandom equal the downgrade marker (the 1.2 one for 771, the 1.1 one otherwise)
            // and aborts if they do. The comparison runs from the last byte backwards, and index <
            // 0 means every byte matched.
            if (IsTls13Enabled())
            {
                byte[] marker = null;
                string warning = "";
                if (version == 771)
                {
                    marker = CryptoErrorNames.Tls12DowngradeMarker;
                    warning = "tls 1.2 downgrade attack detected.";
                }
                else
                {
                    marker = CryptoErrorNames.Tls11DowngradeMarker;
                    warning = "tls 1.1 downgrade attack detected.";
                }
                if (marker != null)
                {
                    int offset = pendingContext.ServerRandom.Length - marker.Length;
                    int index = marker.Length - 1;
                    while (index >= 0)
                    {
                        if (marker[index] != pendingContext.ServerRandom[offset + index])
                        {
                            break;
                        }
                        index--;
                    }
                    if (index < 0)
                    {
                        Fail(47, warning);
                    }
                }
            }
            byte[] sessionId = message.ReadBytes(message.ReadByte());
            length -= sessionId.Length + 1;
            int cipherSuite = message.ReadInt16() & 65535;
            byte epoch = message.ReadByte();
            length -= 3;
            // The server must pick one of the suites we offered.
            if (Array.IndexOf(offeredCipherSuites, cipherSuite) < 0)
            {
                Fail(47, "Cipher suite invalid.");
            }
            pendingContext.SessionId = sessionId;
            pendingContext.ReadState.SetCipherSuite(cipherSuite);
            pendingContext.ReadState.SetEpoch(epoch);
            pendingContext.WriteState.SetCipherSuite(cipherSuite);
            pendingContext.WriteState.SetEpoch(epoch);
            pendingContext.Initialize();
            if (length > 0)
            {
                int extensionsLength = message.ReadInt16();
                ProcessServerExtensions(message, extensionsLength);
            }
            Log(DescribeVersion(pendingContext.Version));
            Log("Selected " + pendingContext.ReadState.Cipher + " cipher suite");
            state = StateServerHello;
            sessionResumed = false;
            // The server echoed the non-empty session id we stored, so the master secret placed by
            // CreateContext is reused, keys are derived, and the client waits for the server's
            // ChangeCipherSpec and Finished instead of certificates.
            if (session != null && sessionId.Length > 0 && session.MatchesSessionId(sessionId))
            {
                state = StateHandshakeFinishing;
                DeriveKeys(pendingContext);
                if (keyLogPath.Length > 0 && pendingContext.Version != 772)
                {
                    WriteKeyLog("CLIENT_RANDOM", pendingContext.ClientRandom, pendingContext.MasterSecret);
                }
                if (activeContext == null)
                {
                    activeContext = pendingContext;
                }
                else
                {
                    activeContext.CopyFrom(pendingContext);
                }
                sessionResumed = true;
                Log("Resuming previous SSL session.");
            }
        }

        /// <summary>
        /// Pre-1.3 ServerHello extensions: ALPN sets negotiatedAlpn, with the last name read
        /// becoming the value; extended master secret is turned on only when AllowRetry is set;
        /// every other extension is skipped by its length.
        /// </summary>
        private void ProcessServerExtensions(DataBuffer message, int length)
        {
            while (length > 0)
            {
                int type = message.ReadInt16();
                int extensionLength = message.ReadInt16();
                if (type != TlsExtension.ApplicationLayerProtocol)
                {
                    if (type == TlsExtension.ExtendedMasterSecret)
                    {
                        if (validationOptions.AllowRetry)
                        {
                            extendedMasterSecret = true;
                        }
                    }
                    else
                    {
                        message.ReadBytes(extensionLength);
                    }
                }
                else
                {
                    int listLength = message.ReadInt16();
                    while (listLength > 0)
                    {
                        int nameLength = message.ReadByte();
                        if (negotiatedAlpn.Length > 0)
                        {
                            negotiatedAlpn += ",";
                        }
                        negotiatedAlpn = ByteUtil.BytesToString(message.ReadBytes(nameLength));
                        listLength -= nameLength + 1;
                    }
                }
                length -= 4 + extensionLength;
            }
        }

        /// <summary>
        /// Looks past session id, suite and compression for supported_versions and returns its
        /// 2-byte value. The finally block restores the position on every path, including return
        /// and exception, and any parse error counts as no extension. Two or fewer remaining bytes
        /// mean there are no extensions.
        /// </summary>
        private bool TryGetSupportedVersion(DataBuffer message, int[] version)
        {
            int start = message.Position();
            bool result;
            try
            {
                message.ReadBytes(message.ReadByte());
                message.ReadInt16();
                message.ReadByte();
                if (message.Remaining() <= 2)
                {
                    result = false;
                }
                else
                {
                    int extensionsLength = message.ReadInt16();
                    int end = extensionsLength + message.Position();
                    while (message.Position() < end)
                    {
                        int type = message.ReadInt16();
                        int extensionLength = message.ReadInt16();
                        if (type == TlsExtension.SupportedVersions)
                        {
                            version[0] = message.ReadInt16();
                            return true;
                        }
                        message.ReadBytes(extensionLength);
                    }
                    result = false;
                }
            }
            catch (Exception)
            {
                result = false;
            }
            finally
            {
                message.SetPosition(start);
            }
            return result;
        }

        /// <summary>
        /// Allowed on a pre-1.3 client after ServerHello, on a TLS 1.3 client after
        /// EncryptedExtensions or CertificateRequest, and on a server after it sent a
        /// CertificateRequest.
        /// </summary>
        private void ProcessCertificate(DataBuffer message, int length)
        {
            Log("Certificate message received");
            if (isTls13)
            {
                if (state != StateCertificateRequested && state != StateAwaitingCertificate)
                {
                    UnexpectedMessage("Certificate");
                }
            }
            else if ((isClient && state != StateServerHello) || (!isClient && state != StateCertificateRequested))
            {
                UnexpectedMessage("Certificate");
            }
            int read = 0;
            if (isTls13)
            {
                // TLS 1.3 begins with the request context, which is read and skipped.
                int contextLength = message.ReadByte();
                read++;
                message.ReadBytes(contextLength);
                read += contextLength;
            }
            var certificates = new Runtime2.ObjectList();
            int listLength = message.ReadUInt24();
            read += 3;
            int position = 0;
            // Reads certificates with 24-bit lengths, plus each one's extension block in TLS 1.3.
            // Unless ParseAllCertificates is set the loop stops after the first, leaving the rest
            // unread. A zero-length entry advances only past its length field.
            while (position < listLength)
            {
                int certificateLength = message.ReadUInt24();
                position += 3;
                if (certificateLength > 0)
                {
                    byte[] certificate = message.ReadBytes(certificateLength);
                    certificates.Add(certificate);
                    position += certificateLength;
                    if (isTls13)
                    {
                        int extensionsLength = message.ReadInt16();
                        position += 2;
                        if (extensionsLength > 0)
                        {
                            var types = new Runtime2.ObjectList();
                            var items = new Runtime2.ObjectList();
                            int extensionsRead = ReadItemList(message, 2, 2, 2, types, items);
                            position += extensionsRead;
                            if (extensionsLength != extensionsRead)
                            {
                                Fail(50, "Invalid contentLen");
                            }
                        }
                    }
                    if (!ParseAllCertificates())
                    {
                        break;
                    }
                }
            }
            if (certificates.Count > 0)
            {
                pendingContext.PeerCertificate = new CertificateHandle2((byte[]) certificates[0]);
            }
            // A server that requires client certificates aborts when the client sent none.
            if (pendingContext.PeerCertificate == null && !isClient && requireClientCertificate)
            {
                throw new CryptoException(ErrorHandshakeFailure, "Client did not send any certificates and SSLAuthenticateClients is true");
            }
            // Throws when the chain is rejected, so the key and state changes below only follow an
            // accepted certificate.
            ValidateCertificate(pendingContext.PeerCertificate, certificates);
            // Key exchange types 13 and 14, which never receive a ServerKeyExchange, take the
            // peer's key from the certificate's EC parameters.
            if (pendingContext.ReadState.Cipher.GetKeyExchangeType() == 13 || pendingContext.ReadState.Cipher.GetKeyExchangeType() == 14)
            {
                KeyAgreement keyExchange = KeyAgreement.CreateEcdh();
                var ecdh = (EcdhKeyExchange) keyExchange;
                var curve = (EcCurveInfo) KeyFileReader.GetEcParameters(pendingContext.PeerCertificate);
                ecdh.SetPeerKey(curve);
                pendingContext.KeyExchange = keyExchange;
            }
            if (!isClient || isTls13)
            {
                state = StateCertificateReceived;
            }
            remoteSignatureScheme = pendingContext.PeerCertificate.GetSignatureAlgorithm();
        }

        /// <summary>
        /// Checks the peer's signature over the transcript before this message. TLS 1.2 and 1.3
        /// read a 2-byte scheme first: 1.3 keeps it, 1.2 maps its high byte to a hash name. With no
        /// name, RSA uses MD5SHA1 and other keys SHA1, and RSA moves to SHA256 or SHA384 when
        /// PrfHash is 1 or 2. SSL 3.0 uses the MD5+SHA1 construction with the master secret; TLS
        /// 1.3 uses ComputeTls13VerifyHash.
        /// </summary>
        private void ProcessCertificateVerify(DataBuffer message, int length)
        {
            Log("CertificateVerify message received");
            if (state != StateCertificateReceived)
            {
                UnexpectedMessage("CertificateVerify");
            }
            string hashName = "";
            if (pendingContext.IsTls12() || pendingContext.IsTls13())
            {
                int scheme = message.ReadInt16();
                if (pendingContext.IsTls13())
                {
                    pendingContext.PeerSignatureScheme = scheme;
                }
                else
                {
                    hashName = GetHashNameFromScheme(scheme);
                }
                if (debugLogging)
                {
                    LogDebug("CertificateVerify SignatureScheme:" + CryptoErrorNames.SignatureSchemeName(scheme));
                }
            }
            byte[] signature = message.ReadBytes(message.ReadInt16());
            LogHexDump("signature", signature);
            byte[] messages = GetHandshakeMessages();
            LogHexDump("data for h2 : hsMessages", messages);
            bool isRsa = pendingContext.PeerCertificate.GetKeyType() == 1;
            if (hashName.Length == 0)
            {
                hashName = (isRsa ? "MD5SHA1" : "SHA1");
                if (isRsa && pendingContext.PrfHash == 1)
                {
                    hashName = "SHA256";
                }
                if (isRsa && pendingContext.PrfHash == 2)
                {
                    hashName = "SHA384";
                }
            }
            byte[] toVerify = null;
            if (pendingContext.IsSsl3())
            {
                toVerify = ComputeSsl3Hash(null, pendingContext.MasterSecret, messages);
            }
            else
            {
                if (pendingContext.IsTls13())
                {
                    hashName = CryptoErrorNames.HashNameForScheme(pendingContext.PeerSignatureScheme);
                    toVerify = pendingContext.ComputeTls13VerifyHash(messages, false);
                }
                else
                {
                    var hashAlgorithm = BigNumberHelper.CreateHash(hashName);
                    toVerify = hashAlgorithm.ComputeHash(messages);
                }
                LogHexDump("toVerify", toVerify);
            }
            if (!pendingContext.VerifySignature(toVerify, signature, hashName))
            {
                Log("Could not validate client certificate verify message");
                throw new CryptoException(ErrorHandshakeFailure, "Could not verify certificate verify signature");
            }
            remoteSignatureScheme = DescribeSignature(pendingContext.PeerCertificate, hashName, false);
            state = StateHandshakeFinishing;
        }

        /// <summary>
        /// Types 1 and 2 carry RSA parameters, 11, 12 and 15 ECDH, and 13 and 14 must not send this
        /// message; every other type is finite-field DH.
        /// </summary>
        private void ProcessServerKeyExchange(DataBuffer message, int length)
        {
            Log("ServerKeyExchange message received");
            if (state != StateServerHello)
            {
                UnexpectedMessage("ServerKeyExchange");
            }
            switch (pendingContext.ReadState.Cipher.GetKeyExchangeType())
            {
                case 1:
                case 2:
                    ProcessServerRsaKeyExchange(message, length);
                    return;

                case 11:
                case 12:
                case 15:
                    ProcessServerEcdhKeyExchange(message, length);
                    return;

                case 13:
                case 14:
                    UnexpectedMessage("ServerKeyExchange");
                    return;

                default:
                    ProcessServerDhKeyExchange(message, length);
                    return;
            }
        }

        /// <summary>
        /// Stores the request context, which SendCertificate echoes, and picks the local signature
        /// scheme as the first peer scheme we support from signature_algorithms or
        /// signature_algorithms_cert. A choice from the _cert extension is never replaced by the
        /// plain one. Unknown extensions are skipped, and length counts the remaining bytes so the
        /// loop stops at the end of the extension block.
        /// </summary>
        private void ProcessTls13CertificateRequest(DataBuffer message, int length)
        {
            Log("CertificateRequest message received");
            if (state != StateAwaitingCertificate)
            {
                UnexpectedMessage("CertificateRequest");
            }
            byte contextLength = message.ReadByte();
            length--;
            pendingContext.CertificateRequestContext = message.ReadBytes(contextLength);
            length -= contextLength;
            var extensions = new DataBuffer();
            int extensionsLength = message.ReadInt16();
            length -= 2;
            extensions.Load(message.ReadBytes(extensionsLength));
            if (length < extensionsLength)
            {
                Fail(40, "Failed to parse the extensions of CertificateRequest.");
                return;
            }
            bool fromCertificateExtension = false;
            while (length > 0)
            {
                int type = extensions.ReadInt16();
                length -= 2;
                int extensionLength = extensions.ReadInt16();
                length = length - 2 - extensionLength;
                if (extensionLength > extensions.Remaining())
                {
                    Fail(40, "Invalid extension: bad length.");
                    return;
                }
                if (type != TlsExtension.SignatureAlgorithms && type != TlsExtension.SignatureAlgorithmsCert)
                {
                    extensions.Skip(extensionLength);
                    Log("Unknown extention \"" + type + "\" in the CertificateRequest, ignore it.");
                }
                else
                {
                    var peerSchemes = new Runtime2.ObjectList();
                    ReadIntList(extensions, 2, 2, peerSchemes);
                    var ourSchemes = GetSignatureSchemes(localCertificate, tls13SignatureAlgorithms);
                    if (ourSchemes.Count == 0)
                    {
                        Fail(40, "Invalid signature schemes: " + tls13SignatureAlgorithms);
                    }
                    int selected = 0;
                    for (int i = 0; i < peerSchemes.Count; i++)
                    {
                        int scheme = (int) peerSchemes[i];
                        for (int j = 0; j < ourSchemes.Count; j++)
                        {
                            if (scheme == (int) ourSchemes[j])
                            {
                                selected = scheme;
                                break;
                            }
                        }
                        if (selected > 0)
                        {
                            break;
                        }
                    }
                    if (selected == 0)
                    {
                        Fail(109, "No matching signature scheme.");
                    }
                    if (type == TlsExtension.SignatureAlgorithmsCert)
                    {
                        if (debugLogging)
                        {
                            LogDebug("Selected Tls13_OurSignatureScheme(EXT_SIG_ALG_CERT):" + CryptoErrorNames.SignatureSchemeName(selected));
                        }
                        fromCertificateExtension = true;
                        pendingContext.LocalSignatureScheme = selected;
                    }
                    else if (!fromCertificateExtension)
                    {
                        if (debugLogging)
                        {
                            LogDebug("Selected Tls13_OurSignatureScheme(EXT_SIG_ALG):" + CryptoErrorNames.SignatureSchemeName(selected));
                        }
                        pendingContext.LocalSignatureScheme = selected;
                    }
                }
            }
            state = StateCertificateRequested;
            pendingContext.CertificateRequested = true;
        }

        /// <summary>
        /// Pre-1.3 request: only notes that a certificate is wanted. The type list and the
        /// length-prefixed block after it are read and discarded.
        /// </summary>
        private void ProcessCertificateRequest(DataBuffer message, int length)
        {
            Log("CertificateRequest message received");
            if (state != StateServerHello)
            {
                UnexpectedMessage("CertificateRequest");
            }
            int count = message.ReadByte() & 65535;
            int[] types = new int[count];
            for (int i = 0; i < count; i++)
            {
                types[i] = message.ReadByte();
            }
            int authoritiesLength = message.ReadInt16();
            message.ReadBytes(authoritiesLength);
            pendingContext.CertificateRequested = true;
        }

        /// <summary>
        /// Only curve type 3 is accepted: 16-bit curve id, then a public point with a one-byte
        /// length. The signed parameters run from the curve type to the end of the point. In TLS
        /// 1.2 a hash byte and a signature byte follow: hash codes 1 to 6 map to MD5..SHA512, and
        /// the scheme pairs 2052/2057, 2053/2058 and 2054/2059 give SHA256, SHA384 and SHA512 and
        /// set the flag that DescribeSignature shows as _PSS.
        /// </summary>
        private void ProcessServerEcdhKeyExchange(DataBuffer message, int length)
        {
            KeyAgreement keyExchange = KeyAgreement.CreateEcdh();
            int start = message.Position();
            int curveType = message.ReadByte();
            if (curveType == 3)
            {
                int curveId = message.ReadInt16() & 65535;
                Log("Selected Group: " + CryptoErrorNames.GroupName(curveId));
                var publicKey = message.ReadBytes(message.ReadByte() & 255);
                var ecdh = (EcdhKeyExchange) keyExchange;
                ecdh.SetCurve(curveId, false);
                ecdh.SetPeerPublicKey(publicKey);
            }
            else
            {
                throw new CryptoException("Unsupported curve type: " + curveType);
            }
            int end = message.Position();
            int parametersLength = end - start;
            var parameters = message.Slice(start, parametersLength);
            if (!pendingContext.ReadState.Cipher.IsAnonymous())
            {
                bool algIsSigAndHash = false;
                string hashName = pendingContext.ReadState.Cipher.IsRsa() ? "MD5SHA1" : "SHA1";
                if (pendingContext.IsTls12())
                {
                    int hash = message.ReadByte();
                    int scheme = hash << 8 | message.ReadByte();
                    if (hash == 1)
                    {
                        hashName = "MD5";
                    }
                    else if (hash == 2)
                    {
                        hashName = "SHA1";
                    }
                    else if (hash == 3)
                    {
                        hashName = "SHA224";
                    }
                    else if (hash == 4)
                    {
                        hashName = "SHA256";
                    }
                    else if (hash == 5)
                    {
                        hashName = "SHA384";
                    }
                    else if (hash == 6)
                    {
                        hashName = "SHA512";
                    }
                    else if (scheme == 2052 || scheme == 2057)
                    {
                        hashName = "SHA256";
                        algIsSigAndHash = true;
                    }
                    else if (scheme == 2053 || scheme == 2058)
                    {
                        hashName = "SHA384";
                        algIsSigAndHash = true;
                    }
                    else if (scheme == 2054 || scheme == 2059)
                    {
                        hashName = "SHA512";
                        algIsSigAndHash = true;
                    }
                    else
                    {
                        Log("onServerECDHKeyExchange: Unknown hash algorithm value 0x" + ByteUtil.ToHex(scheme));
                    }
                }
                VerifyKeyExchangeSignature(parameters, message, hashName, algIsSigAndHash);
                remoteSignatureScheme = DescribeSignature(pendingContext.PeerCertificate, hashName, algIsSigAndHash);
            }
            pendingContext.KeyExchange = keyExchange;
        }

        /// <summary>
        /// Reads prime, generator and public value, each with a 16-bit length. Unless weak keys are
        /// allowed a prime under 1024 bits is refused, so a 128-byte prime (exactly 1024 bits)
        /// passes. In TLS 1.2 the RSA default hash follows PrfHash, and the scheme read from the
        /// message overrides it when recognized.
        /// </summary>
        private void ProcessServerDhKeyExchange(DataBuffer message, int length)
        {
            var keyExchange = KeyAgreement.CreateDiffieHellmanClient();
            int start = message.Position();
            keyExchange.SetPrime(message.ReadBytes(message.ReadInt16()));
            keyExchange.SetGenerator(message.ReadBytes(message.ReadInt16()));
            keyExchange.SetPeerPublicKey(message.ReadBytes(message.ReadInt16()));
            if (!allowWeakKeys && keyExchange.GetPrime().Length * 8 < 1024)
            {
                SendAlert(2, 47);
                throw new CryptoException(ErrorDecryption, "Received a weak ephemeral Diffie-Hellman key (less than 1024 bits) in Server Key Exchange handshake message.");
            }
            int end = message.Position();
            int parametersLength = end - start;
            byte[] parameters = message.Slice(start, parametersLength);
            if (!pendingContext.ReadState.Cipher.IsAnonymous())
            {
                bool algIsSigAndHash = false;
                string hashName = pendingContext.ReadState.Cipher.IsRsa() ? "MD5SHA1" : "SHA1";
                if (pendingContext.IsTls12())
                {
                    int scheme = message.ReadInt16();
                    if (pendingContext.ReadState.Cipher.IsRsa())
                    {
                        hashName = "SHA256";
                        if (pendingContext.PrfHash == 2)
                        {
                            hashName = "SHA384";
                        }
                    }
                    if (scheme == 513)
                    {
                        hashName = "SHA1";
                    }
                    else if (scheme == 1025)
                    {
                        hashName = "SHA256";
                    }
                    else if (scheme == 1537)
                    {
                        hashName = "SHA512";
                    }
                    else if (scheme == 2052 || scheme == 2057)
                    {
                        hashName = "SHA256";
                        algIsSigAndHash = true;
                    }
                    else if (scheme == 2053 || scheme == 2058)
                    {
                        hashName = "SHA384";
                        algIsSigAndHash = true;
                    }
                    else if (scheme == 2054 || scheme == 2059)
                    {
                        hashName = "SHA512";
                        algIsSigAndHash = true;
                    }
                    else
                    {
                        Log("onServerDHKeyExchange: Unknown hash algorithm value 0x" + ByteUtil.ToHex(scheme));
                    }
                }
                VerifyKeyExchangeSignature(parameters, message, hashName, algIsSigAndHash);
                remoteSignatureScheme = DescribeSignature(pendingContext.PeerCertificate, hashName, algIsSigAndHash);
            }
            pendingContext.KeyExchange = keyExchange;
        }

        /// <summary>
        /// Reads a temporary RSA modulus and exponent; the key is stored only after its signature
        /// checks out. The TLS 1.2 hash choice follows the same rules as the DH handler.
        /// </summary>
        private void ProcessServerRsaKeyExchange(DataBuffer message, int length)
        {
            var parameters = default(RSAParameters);
            int start = message.Position();
            parameters.Modulus = message.ReadBytes(message.ReadInt16());
            parameters.Exponent = message.ReadBytes(message.ReadInt16());
            int end = message.Position();
            int parametersLength = end - start;
            byte[] signedData = message.Slice(start, parametersLength);
            bool algIsSigAndHash = false;
            string hashName = pendingContext.ReadState.Cipher.IsRsa() ? "MD5SHA1" : "SHA1";
            if (pendingContext.IsTls12())
            {
                int scheme = message.ReadInt16();
                if (pendingContext.ReadState.Cipher.IsRsa())
                {
                    hashName = "SHA256";
                    if (pendingContext.PrfHash == 2)
                    {
                        hashName = "SHA384";
                    }
                }
                if (scheme == 513)
                {
                    hashName = "SHA1";
                }
                else if (scheme == 1025)
                {
                    hashName = "SHA256";
                }
                else if (scheme == 1537)
                {
                    hashName = "SHA512";
                }
                else if (scheme == 2052 || scheme == 2057)
                {
                    hashName = "SHA256";
                    algIsSigAndHash = true;
                }
                else if (scheme == 2053 || scheme == 2058)
                {
                    hashName = "SHA384";
                    algIsSigAndHash = true;
                }
                else if (scheme == 2054 || scheme == 2059)
                {
                    hashName = "SHA512";
                    algIsSigAndHash = true;
                }
                else
                {
                    Log("onServerRSAKeyExchange: Unknown hash algorithm value 0x" + ByteUtil.ToHex(scheme));
                }
            }
            VerifyKeyExchangeSignature(signedData, message, hashName, algIsSigAndHash);
            pendingContext.SetRsaKey(parameters);
            remoteSignatureScheme = DescribeSignature(pendingContext.PeerCertificate, hashName, algIsSigAndHash);
        }

        /// <summary>
        /// The client's second flight, buffered and sent in one write: Certificate if asked,
        /// ClientKeyExchange (which computes the master secret and keys), CertificateVerify if
        /// asked and a certificate is set, ChangeCipherSpec (which switches write keys) and
        /// Finished, in that order.
        /// </summary>
        private void ProcessServerHelloDone(int length)
        {
            Log("ServerHelloDone message received");
            state = StateHandshakeFinishing;
            BeginBuffering();
            try
            {
                if (pendingContext.CertificateRequested)
                {
                    SendCertificate();
                }
                SendClientKeyExchange();
                if (pendingContext.CertificateRequested)
                {
                    SendCertificateVerify();
                }
                SendChangeCipherSpec();
                SendFinished(pendingContext);
            }
            finally
            {
                FlushBuffered();
            }
        }

        /// <summary>
        /// Compares the peer's verify data, computed over the transcript before this message is
        /// added, with our own value; a mismatch is fatal. With deferRecords the read keys are
        /// switched here, as a ChangeCipherSpec record would. The received value is kept in the
        /// verify-data field chosen by IsServer() for renegotiation_info.
        /// </summary>
        private void ProcessFinished(DataBuffer message, int length)
        {
            if (deferRecords)
            {
                ProcessChangeCipherSpec();
            }
            if (state != StateHandshakeFinishing)
            {
                UnexpectedMessage("Finished");
            }
            byte[] theirVerify = message.ReadBytes(length);
            LogHexDump("theirVerify", theirVerify);
            byte[] label = activeContext.GetFinishedLabel(false);
            LogHexDump("label", label);
            byte[] ourVerify = ComputeVerifyData(activeContext, label, false);
            LogHexDump("ourVerify", ourVerify);
            if (!ByteUtil.AreEqual(ourVerify, theirVerify))
            {
                SendAlert(2, 40);
                throw new CryptoException(ErrorDecryption, "Could not verify the Finished message received");
            }
            if (IsServer())
            {
                serverVerifyData = theirVerify;
            }
            else
            {
                clientVerifyData = theirVerify;
            }
            Log("Finished message received and verified successfully");
        }

        /// <summary>
        /// Accepted after ServerHelloDone (StateHandshakeFinishing) or after the client's
        /// Certificate; the handler is chosen by key exchange type as in ProcessServerKeyExchange.
        /// </summary>
        private void ProcessClientKeyExchange(DataBuffer message, int length)
        {
            if (state != StateHandshakeFinishing && state != StateCertificateReceived)
            {
                UnexpectedMessage("ClientKeyExchange");
            }
            switch (pendingContext.ReadState.Cipher.GetKeyExchangeType())
            {
                case 1:
                case 2:
                    ProcessClientRsaKeyExchange(message, length);
                    return;

                case 11:
                case 12:
                case 13:
                case 14:
                case 15:
                    ProcessClientEcdhKeyExchange(message);
                    return;

                default:
                    ProcessClientDhKeyExchange(message, length);
                    return;
            }
        }

        /// <summary>
        /// TLS puts a 16-bit length in front of the encrypted secret; SSL 3.0 uses the whole body.
        /// A decryption failure and a wrong version in the first two bytes both lead to a random
        /// 48-byte secret, so every such case ends the same way, with a Finished mismatch later.
        /// The secret is wiped once the master secret exists.
        /// </summary>
        private void ProcessClientRsaKeyExchange(DataBuffer message, int length)
        {
            Log("ClientKeyExchange message with rsa encrypted pre-master-secret received");
            int encryptedLength = length;
            if (pendingContext.IsTls())
            {
                encryptedLength = message.ReadInt16();
            }
            byte[] encrypted = message.ReadBytes(encryptedLength);
            byte[] preMasterSecret = null;
            try
            {
                preMasterSecret = pendingContext.DecryptPreMasterSecret(encrypted);
            }
            catch (Exception)
            {
            }
            byte major = (byte) (pendingContext.ClientVersion >> 8);
            byte minor = (byte) (pendingContext.ClientVersion & 255);
            if (preMasterSecret == null || preMasterSecret[0] != major || preMasterSecret[1] != minor)
            {
                preMasterSecret = BigNumberHelper.RandomBytes(MasterSecretLength);
                Log("Failed to decrypt Client RSA pre-master-secret, generating new random one");
            }
            ComputeMasterSecret(preMasterSecret);
            Wipe(preMasterSecret);
        }

        /// <summary>
        /// An empty public value, which would mean taking the key from the client certificate, is
        /// refused. Leading zeros of the shared secret are trimmed before the master secret is
        /// computed.
        /// </summary>
        private void ProcessClientDhKeyExchange(DataBuffer message, int length)
        {
            Log("ClientKeyExchange with client's diffie-hellman public key received");
            byte[] publicKey = message.ReadBytes(message.ReadInt16());
            if (publicKey.Length != 0)
            {
                pendingContext.KeyExchange.SetPeerPublicKey(publicKey);
            }
            else
            {
                if (pendingContext.PeerCertificate == null)
                {
                    throw new CryptoException(ErrorHandshakeFailure, "Client has no certificate and didn't provide DH keys");
                }
                throw new CryptoException(ErrorProtocol, "Certificates with Fixed Diffie-Hellman keys not supported at this time");
            }
            byte[] sharedSecret = pendingContext.KeyExchange.GetSharedSecret();
            ComputeMasterSecret(SecurityContext.TrimLeadingZeros(sharedSecret));
            Wipe(sharedSecret);
        }

        /// <summary>
        /// The public point has a one-byte length. For key exchange types 13 and 14 the private key
        /// comes from the local certificate's EC parameters before the secret is computed.
        /// </summary>
        private void ProcessClientEcdhKeyExchange(DataBuffer message)
        {
            Log("ClientKeyExchange with client's Elliptic Curve Diffie-Hellman public key received");
            int keyLength = message.ReadByte() & 255;
            byte[] publicKey = message.ReadBytes(keyLength);
            if (publicKey.Length != 0)
            {
                pendingContext.KeyExchange.SetPeerPublicKey(publicKey);
            }
            else
            {
                if (pendingContext.PeerCertificate == null)
                {
                    throw new CryptoException(ErrorHandshakeFailure, "Client has no certificate and didn't provide ECDH keys");
                }
                throw new CryptoException(ErrorProtocol, "Certificates with Fixed Elliptic Curve Diffie-Hellman keys not supported at this time");
            }
            if (pendingContext.ReadState.Cipher.GetKeyExchangeType() == 14 || pendingContext.ReadState.Cipher.GetKeyExchangeType() == 13)
            {
                var curve = (EcCurveInfo) KeyFileReader.GetEcParameters(localCertificate);
                ((EcdhKeyExchange) pendingContext.KeyExchange).SetPrivateKey(curve);
            }
            byte[] sharedSecret = pendingContext.KeyExchange.GetSharedSecret();
            ComputeMasterSecret(sharedSecret);
            Wipe(sharedSecret);
        }

        /// <summary>
        /// Builds the negotiated-parameters line for the log and the negotiatedParameters table
        /// (version, cipher, suite, key bits, key exchange and its strength), derives the TLS 1.3
        /// resumption secret over the full transcript, then drops the transcript and moves to
        /// StateConnected. Key size is key length × 8, so a 32-byte key shows 256.
        /// </summary>
        private void CompleteHandshake()
        {
            string text = "Negotiated SSL parameters:";
            text += " Protocol: ";
            string versionName = "";
            switch (activeContext.Version)
            {
                case 768:
                    versionName = "SSL3";
                    break;

                case 769:
                    versionName = "TLS1";
                    break;

                case 770:
                    versionName = "TLS1.1";
                    break;

                case 771:
                    versionName = "TLS1.2";
                    break;

                case 772:
                    versionName = "TLS1.3";
                    break;

                default:
                    versionName = "";
                    break;
            }
            text += versionName;
            var cipher = activeContext.ReadState.Cipher;
            text = text + " Cipher: " + cipher.GetName() + " Cipher strength: " + cipher.GetKeyLength() * 8;
            if (!cipher.IsAead())
            {
                text += " Hash: " + cipher.GetHashName();
                text = text + " Hash Strength: " + ByteUtil.ToHexString(cipher.GetMacLength(), 4);
            }
            string keyExchange = "";
            if (isTls13)
            {
                keyExchange = CryptoErrorNames.GroupName(activeContext.KeyExchange.GetGroupId());
            }
            else
            {
                keyExchange = cipher.GetKeyExchangeName();
            }
            text = text + " Key exchange: " + keyExchange + " Key exchange strength: " + activeContext.GetKeyExchangeStrength();
            if (isTls13)
            {
                text = text + " Local Signature scheme: " + ((activeContext.LocalSignatureScheme == 0) ? "None" : CryptoErrorNames.SignatureSchemeName(activeContext.LocalSignatureScheme));
                text = text + " Remote Signature scheme: " + ((activeContext.PeerSignatureScheme == 0) ? "None" : CryptoErrorNames.SignatureSchemeName(activeContext.PeerSignatureScheme));
            }
            else
            {
                text = text + " Local Signature scheme: " + ((localSignatureScheme.Length == 0) ? "None" : localSignatureScheme);
                text = text + " Remote Signature scheme: " + ((remoteSignatureScheme.Length == 0) ? "None" : remoteSignatureScheme);
            }
            DictionaryHelper.Set(negotiatedParameters, "SSLNegotiatedVersion", versionName);
            DictionaryHelper.Set(negotiatedParameters, "SSLNegotiatedCipher", cipher.GetName());
            DictionaryHelper.Set(negotiatedParameters, "SSLNegotiatedCipherSuite", cipher.GetSuiteName());
            DictionaryHelper.Set(negotiatedParameters, "SSLNegotiatedKeySize", "" + (cipher.GetKeyLength() * 8));
            DictionaryHelper.Set(negotiatedParameters, "SSLNegotiatedKeyExchange", keyExchange);
            DictionaryHelper.Set(negotiatedParameters, "SSLNegotiatedKeyExchangeSize", "" + activeContext.GetKeyExchangeStrength());
            if (isTls13)
            {
                byte[] transcriptHash;
                try
                {
                    transcriptHash = activeContext.HashHandshake(handshakeMessages.ToArray());
                    activeContext.ResumptionSecret = CipherSuite.DeriveSecret(activeContext.ReadState.Cipher.GetHashAlgorithm(), activeContext.MasterSecret, CryptoErrorNames.ResumptionMasterLabel, transcriptHash, CryptoErrorNames.LabelPrefix);
                }
                catch (Exception e)
                {
                    throw new CryptoException(e);
                }
                // A session object must exist so a later NewSessionTicket has somewhere to be
                // stored.
                if (session == null)
                {
                    session = new SessionEntry(ConnectionDefaults.EmptyBytes, ConnectionDefaults.EmptyBytes);
                }
            }
            Log(text);
            handshakeMessages = null;
            state = StateConnected;
            activeContext.HelloRetried = false;
            // With validationOptions.Enabled a full handshake is reported as finished with error
            // 293; a completed renegotiation is only logged, so the completion callback fires once
            // per connection.
            if (validationOptions.Enabled && !sessionResumed)
            {
                NotifyHandshakeComplete(new CryptoException(293, "TLS session is not resumed"));
                return;
            }
            if (renegotiating)
            {
                renegotiating = false;
                Log("Rehandshake done");
                return;
            }
            NotifyHandshakeComplete(null);
        }

        /// <summary>
        /// Sends a fatal alert, logs and throws, so the handler that called it stops there.
        /// </summary>
        private void UnexpectedMessage(string messageName)
        {
            SendAlert(2, StateConnected);
            Log("Unexpected " + messageName + " message received from peer. Aborting.");
            throw new CryptoException(ErrorHandshakeFailure, messageName);
        }

        /// <summary>
        /// Uses the SSL 2.0-format hello only when IsSsl3Enabled() is true and IsTls13Enabled() is
        /// false; otherwise a normal ClientHello.
        /// </summary>
        private void StartClientHandshake()
        {
            if (IsSsl3Enabled() && !IsTls13Enabled())
            {
                SendSsl2ClientHello();
                return;
            }
            SendClientHello();
        }

        /// <summary>
        /// Fields: 2-byte length with top bit set, type 1, highest version, lengths of specs,
        /// session id and challenge, 3-byte specs, session id, 16-byte challenge. The challenge is
        /// the second half of ClientRandom and its first 16 bytes are zeroed, matching the
        /// right-aligned random a server builds. Example: 3 specs, no id → 36 bytes, header 34 |
        /// 0x8000 = 0x8022. The transcript gets all but the 2-byte length.
        /// </summary>
        private void SendSsl2ClientHello()
        {
            state = StateInitial;
            partialHandshake = null;
            handshakeMessages = new DataBuffer();
            pendingContext = CreateContext();
            var message = new DataBuffer();
            message.WriteUInt16(0);
            message.WriteByte(1);
            pendingContext.ClientVersion = GetHighestVersion();
            message.WriteInt16(pendingContext.ClientVersion);
            Log(DescribeEnabledVersions());
            int[] suites = CipherSuite.GetSupported(expectedHostName, pendingContext.ClientVersion, allowWeakKeys, enabledProtocols, ConnectionDefaults.FipsMode);
            offeredCipherSuites = suites;
            byte[] sessionId = pendingContext.SessionId;
            if (sessionId == null)
            {
                sessionId = ConnectionDefaults.EmptyBytes;
            }
            message.WriteUInt16(suites.Length * 3);
            message.WriteUInt16(sessionId.Length);
            message.WriteUInt16(16);
            for (int i = 0; i < suites.Length; i++)
            {
                message.WriteUInt24(suites[i]);
            }
            Log(DescribeCipherSuites(suites));
            message.WriteBytes(sessionId);
            for (int i = 0; i < 16; i++)
            {
                pendingContext.ClientRandom[i] = 0;
            }
            message.WriteRange(pendingContext.ClientRandom, 16, 16);
            int length = message.Length() - 2;
            length = ((length & 32767) | 32768);
            message.SetUInt16At(0, length);
            handshakeMessages.WriteRange(message.GetBuffer(), 2, message.Length() - 2);
            Send(message);
            Log("ClientHello (SSL2) message sent");
        }

        private void SendClientHello()
        {
            state = StateInitial;
            partialHandshake = null;
            // Starts a fresh transcript and context unless TLS 1.3 is enabled and the pending
            // context has been retried; the second hello after a retry must keep both.
            if (handshakeMessages == null || (!IsTls13Enabled() || (pendingContext != null && !pendingContext.HelloRetried)))
            {
                handshakeMessages = new DataBuffer();
                pendingContext = CreateContext();
            }
            // The hello's version field is capped at 771 even with TLS 1.3 on; 1.3 is offered only
            // through supported_versions.
            pendingContext.ClientVersion = GetHighestVersion();
            if (!isTls13 && !pendingContext.HelloRetried)
            {
                pendingContext.Version = pendingContext.ClientVersion;
            }
            offeredCipherSuites = CipherSuite.GetSupported(expectedHostName, (!IsTls13Enabled()) ? pendingContext.ClientVersion : 772, allowWeakKeys, enabledProtocols, ConnectionDefaults.FipsMode);
            Log(DescribeEnabledVersions());
            Log(DescribeCipherSuites(offeredCipherSuites));
            // Groups and key shares are rebuilt for every hello, so after a retry only the
            // requested share is generated.
            offeredGroups.Clear();
            keyShares.Clear();
            // With a stored ticket, PreparePsk builds a trial hello first to compute the binder
            // placed in the real one.
            if (IsTls13Enabled() && CanResume() && session.GetPeerCertificate().Length > 0)
            {
                if (session.HasTicket())
                {
                    PreparePsk();
                }
            }
            DataBuffer hello = BuildClientHello();
            if (debugLogging)
            {
                LogHexDump("ClientHello", hello.ToArray());
            }
            SendHandshake(hello);
            Log("ClientHello message sent");
        }

        /// <summary>
        /// The compression list has one entry, 0. The extension length is always written, even when
        /// it is 0.
        /// </summary>
        private DataBuffer BuildClientHello()
        {
            DataBuffer hello = CreateHandshake(1);
            hello.WriteInt16(pendingContext.ClientVersion);
            hello.WriteBytes(pendingContext.ClientRandom);
            if (pendingContext.SessionId != null)
            {
                hello.WriteUInt8(pendingContext.SessionId.Length);
                hello.WriteBytes(pendingContext.SessionId);
            }
            else
            {
                hello.WriteUInt8(0);
            }
            hello.WriteUInt16(offeredCipherSuites.Length * 2);
            for (int i = 0; i < offeredCipherSuites.Length; i++)
            {
                hello.WriteUInt16(offeredCipherSuites[i]);
            }
            hello.WriteUInt8(1);
            hello.WriteUInt8(0);
            DataBuffer extensions = BuildClientExtensions();
            hello.WriteUInt16(extensions.Length());
            if (extensions.Length() > 0)
            {
                hello.WriteBytes(extensions.ToArray());
            }
            return hello;
        }

        /// <summary>
        /// Writes an extension whose data has its own 1- or 2-byte length: outer length = data +
        /// prefix size. Example: 4 bytes with lengthSize 2 give type, 6, 4, data.
        /// </summary>
        private void WriteExtension(DataBuffer buffer, int type, byte[] data, int lengthSize)
        {
            buffer.WriteUInt16(type);
            buffer.WriteUInt16(data.Length + lengthSize);
            if (lengthSize == 1)
            {
                buffer.WriteUInt8(data.Length);
            }
            else
            {
                buffer.WriteUInt16(data.Length);
            }
            buffer.WriteBytes(data);
        }

        private DataBuffer BuildClientExtensions()
        {
            var extensions = new DataBuffer();
            // supported_versions lists 772 first, then each enabled lower version from highest
            // down; offeredVersions keeps the list for the check in ProcessServerHello.
            if (IsTls13Enabled())
            {
                var versions = new DataBuffer();
                offeredVersions.Clear();
                versions.WriteUInt16(772);
                offeredVersions.Add(772);
                if (IsTls12Enabled())
                {
                    versions.WriteUInt16(771);
                    offeredVersions.Add(771);
                }
                if (IsTls11Enabled())
                {
                    versions.WriteUInt16(770);
                    offeredVersions.Add(770);
                }
                if (IsTls10Enabled())
                {
                    versions.WriteUInt16(769);
                    offeredVersions.Add(769);
                }
                if (IsSsl3Enabled())
                {
                    versions.WriteUInt16(Ssl2Version);
                    offeredVersions.Add(Ssl2Version);
                }
                WriteExtension(extensions, TlsExtension.SupportedVersions, versions.ToArray(), 1);
                // Groups and shares are built only when empty, so PreparePsk's trial hello and the
                // real one carry the same key pairs. Shares are made for groups named in
                // keyShareGroups; after a retry only SelectedGroup gets one and the loop stops
                // there, so later groups are not offered.
                if (keyShares.Count == 0 || offeredGroups.Count == 0)
                {
                    string[] groupNames = ByteUtil.Split(tls13SupportedGroups, ",", true, false);
                    for (int i = 0; i < groupNames.Length; i++)
                    {
                        string groupName = groupNames[i];
                        if (!ConnectionDefaults.FipsMode || FfdheAndEcdheGroups.Contains(groupName))
                        {
                            int groupId = CryptoErrorNames.ParseGroup(groupName);
                            offeredGroups.Add(groupId);
                            bool share = keyShareGroups.Contains(groupName);
                            if (pendingContext.HelloRetried)
                            {
                                share = (groupId == pendingContext.SelectedGroup);
                            }
                            if (share)
                            {
                                KeyAgreement keyExchange;
                                if (IsSupportedEcGroup(groupId))
                                {
                                    keyExchange = KeyAgreement.CreateEcdh();
                                    var ecdh = (EcdhKeyExchange) keyExchange;
                                    ecdh.SetCurve(groupId, true);
                                    ecdh.GenerateKey();
                                }
                                else
                                {
                                    keyExchange = KeyAgreement.CreateDiffieHellmanClient();
                                    keyExchange.Generate(false, groupId, true);
                                }
                                keyShares.Add(keyExchange);
                                if (pendingContext.HelloRetried)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
                var groupList = new DataBuffer();
                var keyShareList = new DataBuffer();
                for (int j = 0; j < offeredGroups.Count; j++)
                {
                    groupList.WriteUInt16((int) offeredGroups[j]);
                }
                for (int i = 0; i < keyShares.Count; i++)
                {
                    var keyExchange = (KeyAgreement) keyShares[i];
                    keyShareList.WriteUInt16(keyExchange.GetGroupId());
                    byte[] publicKey = keyExchange.GetPublicKey();
                    keyShareList.WriteUInt16(publicKey.Length);
                    keyShareList.WriteBytes(publicKey);
                    LogHexDump("send keyshare pbk", publicKey);
                }
                WriteExtension(extensions, TlsExtension.SupportedGroups, groupList.ToArray(), 2);
                WriteExtension(extensions, TlsExtension.KeyShare, keyShareList.ToArray(), 2);
                if (IsTls13Enabled() && pendingContext.HelloRetried && pendingContext.Cookie != null)
                {
                    WriteExtension(extensions, TlsExtension.Cookie, pendingContext.Cookie, 2);
                }
                var pskModes = new DataBuffer();
                pskModes.WriteUInt8(1);
                WriteExtension(extensions, TlsExtension.PskKeyExchangeModes, pskModes.ToArray(), 1);
            }
            // When IsIpAddress(targetHost) returns true a server_name extension is written with
            // one entry of name type 0; list length = name + 3 and extension length = name + 5.
            if (IsIpAddress(targetHost))
            {
                byte[] hostBytes = ByteUtil.GetHostBytes(targetHost);
                extensions.WriteUInt16(TlsExtension.ServerName);
                extensions.WriteUInt16(hostBytes.Length + 1 + 2 + 2);
                extensions.WriteUInt16(hostBytes.Length + 1 + 2);
                extensions.WriteUInt8(0);
                extensions.WriteUInt16(hostBytes.Length);
                extensions.WriteBytes(hostBytes);
            }
            // TLS 1.3 sends the configured scheme codes. Without 1.3, groups and point formats are
            // sent only when EC suites are offered, and TLS 1.2 adds signature_algorithms built
            // from the hash-signature pairs.
            if (IsTls13Enabled())
            {
                var schemes = new DataBuffer();
                string[] schemeNames = ByteUtil.Split(tls13SignatureAlgorithms, ",", true, false);
                for (int i = 0; i < schemeNames.Length; i++)
                {
                    schemes.WriteUInt16(CryptoErrorNames.ParseSignatureScheme(schemeNames[i]));
                }
                WriteExtension(extensions, TlsExtension.SignatureAlgorithms, schemes.ToArray(), 2);
            }
            else
            {
                bool hasEcSuites = CipherSuite.HasEcSuites(offeredCipherSuites);
                if (hasEcSuites)
                {
                    var groups = new DataBuffer();
                    string[] groupNames = ByteUtil.Split(tls12SupportedGroups, ",", true, false);
                    for (int i = 0; i < groupNames.Length; i++)
                    {
                        int groupId = CryptoErrorNames.ParseGroup(groupNames[i]);
                        groups.WriteUInt16(groupId);
                    }
                    WriteExtension(extensions, TlsExtension.SupportedGroups, groups.ToArray(), 2);
                    groups.Clear();
                    // The point format list is taken from clientCertificateTypes, one zero byte by
                    // default.
                    for (int i = 0; i < clientCertificateTypes.Length; i++)
                    {
                        groups.WriteUInt8(clientCertificateTypes[i]);
                    }
                    WriteExtension(extensions, TlsExtension.EcPointFormats, groups.ToArray(), 1);
                }
                if (IsTls12Enabled() && !ByteUtil.IsEmpty(tls12SignatureAlgorithms))
                {
                    byte[] algorithms = ParseSignatureAlgorithms(tls12SignatureAlgorithms);
                    if (algorithms.Length > 0)
                    {
                        extensions.WriteUInt16(TlsExtension.SignatureAlgorithms);
                        extensions.WriteUInt16(algorithms.Length + 2);
                        extensions.WriteUInt16(algorithms.Length);
                        extensions.WriteBytes(algorithms);
                    }
                }
            }
            // Each name gets a one-byte length and names over 255 characters are left out; the
            // list is wrapped in a 2-byte length inside the extension.
            if (!ByteUtil.IsEmpty(alpnProtocols))
            {
                string[] protocols = ByteUtil.SplitList(alpnProtocols, ",");
                if (protocols.Length > 0)
                {
                    var protocolList = new DataBuffer();
                    for (int i = 0; i < protocols.Length; i++)
                    {
                        if (protocols[i].Length <= 255)
                        {
                            protocolList.WriteByte((byte) (protocols[i].Length & 255));
                            protocolList.WriteBytes(ByteUtil.GetBytes(protocols[i]));
                        }
                    }
                    byte[] protocolBytes = protocolList.ToArray();
                    extensions.WriteUInt16(TlsExtension.ApplicationLayerProtocol);
                    extensions.WriteUInt16(protocolBytes.Length + 2);
                    extensions.WriteUInt16(protocolBytes.Length);
                    extensions.WriteBytes(protocolBytes);
                }
            }
            if (validationOptions.AllowRetry)
            {
                // Raw extension of type 23 with an empty body, the same bytes SendServerHello
                // writes when extendedMasterSecret is set.
                extensions.WriteBytes(new byte[] { 0, 23, 0, 0 });
            }
            // Carries our last Finished verify data, which is empty on the first handshake; it is
            // not sent when TLS 1.3 is enabled.
            if (secureRenegotiation && !IsTls13Enabled())
            {
                WriteExtension(extensions, TlsExtension.RenegotiationInfo, clientVerifyData, 1);
            }
            if (deferRecords && quicTransportParameters != null)
            {
                // The parameters are written with only the extension length, no inner length
                // prefix.
                extensions.WriteUInt16(TlsExtension.QuicTransportParameters);
                extensions.WriteUInt16(quicTransportParameters.Length);
                extensions.WriteBytes(quicTransportParameters);
            }
            if (extraHandshakeData != null && extraHandshakeData.Length > 0)
            {
                extensions.WriteBytes(extraHandshakeData);
            }
            // With a resumable session, a TLS 1.3 ticket goes into pre_shared_key with one
            // identity (ticket, 32-bit age) and the binder from PreparePsk; otherwise the stored
            // bytes go into session_ticket. This block is written last because ComputePskBinder
            // strips the trailing binder list (3 + hash length bytes) before hashing. With nothing
            // to resume an empty extension of type 35 is written.
            if (CanResume() && session.GetPeerCertificate().Length > 0)
            {
                if (session.HasTicket())
                {
                    byte[] ticket = session.GetPeerCertificate();
                    var preSharedKey = new DataBuffer();
                    preSharedKey.WriteUInt16(2 + ticket.Length + 4);
                    preSharedKey.WriteUInt16(ticket.Length);
                    preSharedKey.WriteBytes(ticket);
                    preSharedKey.WriteUnsigned32(ticketAge);
                    preSharedKey.WriteUInt16(1 + pskBinder.Length);
                    preSharedKey.WriteUInt8(pskBinder.Length);
                    preSharedKey.WriteBytes(pskBinder);
                    extensions.WriteUInt16(TlsExtension.PreSharedKey);
                    extensions.WriteUInt16(preSharedKey.Length());
                    extensions.WriteBytes(preSharedKey.ToArray());
                }
                else
                {
                    extensions.WriteUInt16(TlsExtension.SessionTicket);
                    extensions.WriteUInt16(session.GetPeerCertificate().Length);
                    extensions.WriteBytes(session.GetPeerCertificate());
                }
            }
            else
            {
                extensions.WriteBytes(new byte[] { 0, 35, 0, 0 });
            }
            return extensions;
        }

        /// <summary>
        /// TLS 1.3 writes 771 as the legacy version and puts the real one in supported_versions,
        /// along with our key share and the chosen PSK index. Earlier versions add EC point formats
        /// for EC suites, renegotiation_info (empty on a first handshake, client then server verify
        /// data during renegotiation) and the extended master secret echo. The extension length is
        /// written only if extensions exist.
        /// </summary>
        private void SendServerHello(SecurityContext context)
        {
            bool tls13 = SecurityContext.IsTls13Version(context.Version);
            var message = CreateHandshake(2);
            if (tls13)
            {
                message.WriteUInt16(771);
            }
            else
            {
                message.WriteInt16(context.Version);
            }
            message.WriteBytes(context.ServerRandom);
            message.WriteUInt8(context.SessionId.Length);
            message.WriteBytes(context.SessionId);
            int suiteId = context.ReadState.Cipher.GetId();
            message.WriteUInt16(suiteId);
            var extensions = new DataBuffer();
            if (isTls13)
            {
                message.WriteUInt8(context.ReadState.GetEpoch());
                extensions.WriteUInt16(TlsExtension.KeyShare);
                var keyShare = new DataBuffer();
                keyShare.WriteUInt16(context.KeyExchange.GetGroupId());
                byte[] publicKey = context.KeyExchange.GetPublicKey();
                keyShare.WriteUInt16(publicKey.Length);
                keyShare.WriteBytes(publicKey);
                extensions.WriteUInt16(keyShare.Length());
                extensions.WriteBytes(keyShare.ToArray());
                keyShare.Clear();
                keyShare.WriteInt16(context.Version);
                extensions.WriteUInt16(TlsExtension.SupportedVersions);
                extensions.WriteUInt16(keyShare.Length());
                extensions.WriteBytes(keyShare.ToArray());
                if (selectedPskIndex >= 0)
                {
                    extensions.WriteUInt16(TlsExtension.PreSharedKey);
                    extensions.WriteUInt16(2);
                    extensions.WriteUInt16(selectedPskIndex);
                }
            }
            else
            {
                message.WriteUInt8(context.ReadState.GetEpoch());
                if (CipherSuite.IsEcSuite(suiteId))
                {
                    var formats = new DataBuffer();
                    for (int i = 0; i < clientCertificateTypes.Length; i++)
                    {
                        formats.WriteUInt8(clientCertificateTypes[i]);
                    }
                    WriteExtension(extensions, TlsExtension.EcPointFormats, formats.ToArray(), 1);
                }
                if (secureRenegotiation)
                {
                    if (clientVerifyData.Length == 0)
                    {
                        WriteExtension(extensions, TlsExtension.RenegotiationInfo, ConnectionDefaults.EmptyBytes, 1);
                    }
                    else
                    {
                        WriteExtension(extensions, TlsExtension.RenegotiationInfo, ByteUtil.Concat(clientVerifyData, serverVerifyData), 1);
                    }
                }
                if (extendedMasterSecret)
                {
                    extensions.WriteBytes(new byte[] { 0, 23, 0, 0 });
                }
            }
            int extensionsLength = extensions.Length();
            if (extensionsLength > 0)
            {
                message.WriteUInt16(extensionsLength);
                message.WriteBytes(extensions.ToArray());
            }
            SendHandshake(message);
            if (debugLogging)
            {
                LogHexDump("ServerHello", message.ToArray());
            }
            Log("ServerHello message sent");
        }

        /// <summary>
        /// An empty body; the client's second flight starts when it receives this.
        /// </summary>
        private void SendServerHelloDone()
        {
            DataBuffer message = CreateHandshake(14);
            SendHandshake(message);
            Log("ServerHelloDone message sent");
        }

        /// <summary>
        /// Pre-1.3 request: two certificate types (1 and 2), in TLS 1.2 the pairs sha256-rsa and
        /// sha1-dsa, then the subject names of system CA certificates. The 16-bit list length is
        /// written as 0 and patched later; names stop before the message would exceed 16384 bytes.
        /// State moves to StateCertificateRequested so the client's Certificate is accepted.
        /// </summary>
        private void SendCertificateRequest()
        {
            DataBuffer message = CreateHandshake(13);
            message.WriteUInt8(2);
            message.WriteUInt8(1);
            message.WriteUInt8(2);
            if (pendingContext.IsTls12())
            {
                byte[] algorithms = ParseSignatureAlgorithms("sha256-rsa,sha1-dsa");
                message.WriteUInt16(algorithms.Length);
                message.WriteBytes(algorithms);
            }
            var trustedCertificates = KeyFileReader.GetSystemCertificates("/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem", true);
            var lengthPosition = message.Position();
            message.WriteUInt16(0);
            var authoritiesLength = 0;
            for (var i = 0; i < trustedCertificates.Count; i++)
            {
                byte[] name = DistinguishedName.EncodeName(trustedCertificates[i].GetSubject());
                if (message.Position() + name.Length + 2 > MaxRecordLength)
                {
                    Log("CA certificates list exceeds 16K. The list will be truncated.");
                    break;
                }
                message.WriteUInt16(name.Length);
                message.WriteBytes(name);
                authoritiesLength += name.Length + 2;
            }
            message.SetUInt16At(lengthPosition, authoritiesLength);
            SendHandshake(message);
            state = StateCertificateRequested;
            Log("CertificateRequest message sent");
        }

        /// <summary>
        /// Echoes the request context (null on a server in this code, so length 0) and sends
        /// signature_algorithms with every configured TLS 1.3 scheme; extension length = 2 × count
        /// + 2.
        /// </summary>
        private void SendTls13CertificateRequest()
        {
            DataBuffer message = CreateHandshake(13);
            int contextLength = (pendingContext.CertificateRequestContext != null) ? pendingContext.CertificateRequestContext.Length : 0;
            message.WriteUInt8(contextLength);
            if (contextLength > 0)
            {
                message.WriteBytes(pendingContext.CertificateRequestContext);
            }
            DataBuffer extensions = new DataBuffer();
            extensions.WriteUInt16(TlsExtension.SignatureAlgorithms);
            string[] schemeNames = ByteUtil.Split(tls13SignatureAlgorithms, ",", true, false);
            extensions.WriteUInt16(schemeNames.Length * 2 + 2);
            extensions.WriteUInt16(schemeNames.Length * 2);
            for (int i = 0; i < schemeNames.Length; i++)
            {
                extensions.WriteUInt16(CryptoErrorNames.ParseSignatureScheme(schemeNames[i]));
            }
            message.WriteUInt16(extensions.Length());
            message.WriteBytes(extensions.ToArray());
            SendHandshake(message);
            Log("CertificateRequest message sent");
        }

        /// <summary>
        /// Sends the one-byte body 1, then stores the session (the client keeps it with the host
        /// name for resumption, the server adds it to the cache) and switches the write direction.
        /// A server always adopts pendingContext as active; a client does so only when none exists
        /// yet. The pending write state is then taken over with its sequence reset.
        /// </summary>
        private void SendChangeCipherSpec()
        {
            var body = new DataBuffer();
            body.WriteUInt8(1);
            SendRecord(StateClosed, pendingContext.Version, body);
            if (isClient)
            {
                session = new SessionEntry(pendingContext.SessionId, pendingContext.MasterSecret);
                session.SetHostName(targetHost);
            }
            else
            {
                CacheSession(new SessionEntry(pendingContext.SessionId, pendingContext.MasterSecret));
            }
            if (!isClient || activeContext == null)
            {
                activeContext = pendingContext;
            }
            activeContext.WriteState = pendingContext.WriteState;
            activeContext.WriteState.ResetSequence();
            Log("ChangeCipherSpec message sent. Switching write context");
        }

        /// <summary>
        /// Verify data covers the transcript before this message and uses the sending label; it is
        /// kept for renegotiation_info in the verify-data field chosen by IsServer().
        /// </summary>
        private void SendFinished(SecurityContext context)
        {
            byte[] label = context.GetFinishedLabel(true);
            DataBuffer message = CreateHandshake(20);
            if (IsServer())
            {
                clientVerifyData = ComputeVerifyData(context, label, true);
                message.WriteBytes(clientVerifyData);
            }
            else
            {
                serverVerifyData = ComputeVerifyData(context, label, true);
                message.WriteBytes(serverVerifyData);
            }
            SendHandshake(message);
            Log("Finished message sent");
        }

        /// <summary>
        /// Reinstalls the same suites, loads the application keys and IVs made by
        /// DeriveTrafficSecrets, and resets both sequences to 0, switching both directions
        /// together.
        /// </summary>
        private void ActivateTrafficKeys(SecurityContext context)
        {
            context.ReadState.SetCipherSuite(context.ReadState.Cipher.GetId());
            context.WriteState.SetCipherSuite(context.WriteState.Cipher.GetId());
            context.SetClientKeys(context.ClientTrafficKey, context.ClientTrafficIv);
            context.SetServerKeys(context.ServerTrafficKey, context.ServerTrafficIv);
            context.SetIvs(context.ClientTrafficIv, context.ServerTrafficIv);
            context.ReadState.ResetSequence();
            context.WriteState.ResetSequence();
        }

        /// <summary>
        /// Uses pendingContext's version, falling back to activeContext's; it goes through
        /// SendRecord, so it is encrypted once write keys are active.
        /// </summary>
        private void SendAlert(int level, int description)
        {
            var alert = new DataBuffer(2);
            alert.WriteUInt8(level);
            alert.WriteUInt8(description);
            var version = (pendingContext != null) ? pendingContext.Version : activeContext.Version;
            SendRecord(21, version, alert);
        }

        /// <summary>
        /// Returns a copy, so hashing it does not disturb later appends.
        /// </summary>
        private byte[] GetHandshakeMessages()
        {
            return handshakeMessages.ToArray();
        }

        /// <summary>
        /// TLS 1.3 starts with the request context. Without a local certificate an empty 24-bit
        /// list is sent. If the chain cannot be built the error is reported without stopping the
        /// handshake and only the leaf is sent. Each entry has a 24-bit length, plus an empty
        /// extension block in TLS 1.3.
        /// </summary>
        private void SendCertificate()
        {
            var message = CreateHandshake(11);
            if (isTls13)
            {
                message.WriteUInt8((pendingContext.CertificateRequestContext == null) ? 0 : pendingContext.CertificateRequestContext.Length);
                if (pendingContext.CertificateRequestContext != null)
                {
                    message.WriteBytes(pendingContext.CertificateRequestContext);
                }
            }
            if (localCertificate == null)
            {
                message.WriteUInt24(0);
                if (pendingContext.IsClient && pendingContext.CertificateRequested)
                {
                    Log("Client certificate is not specified.");
                }
            }
            else
            {
                var certificates = new DataBuffer();
                CertificateHandle2[] chain = null;
                try
                {
                    chain = localCertificate.GetChain(clientCertificatePassword);
                }
                catch (CryptoException)
                {
                    ReportError(ErrorCertificateRejected, "Could not get certificate chain for our certificate");
                    chain = new[]
                    {
                        localCertificate
                    };
                }
                for (int i = 0; chain != null && i < chain.Length; i++)
                {
                    // The last element of a chain with more than one entry is skipped: a 3-entry
                    // chain sends indices 0 and 1, and a single-entry chain still sends its only
                    // certificate.
                    if (i != chain.Length - 1 || i <= 0)
                    {
                        byte[] encoded = chain[i].GetEncoded();
                        if (encoded != null && encoded.Length > 0)
                        {
                            certificates.WriteUInt24(encoded.Length);
                            certificates.WriteBytes(encoded);
                            if (isTls13)
                            {
                                int extensionsLength = 0;
                                certificates.WriteUInt16(extensionsLength);
                            }
                        }
                    }
                }
                message.WriteUInt24(certificates.Length());
                message.WriteRange(certificates.GetBuffer(), 0, certificates.Length());
                localSignatureScheme = localCertificate.GetSignatureAlgorithm();
            }
            SendHandshake(message);
            if (localCertificate != null)
            {
                Log("Certificate sent to peer");
            }
        }

        /// <summary>
        /// Type 2 sends parameters only when UsesExportRsa is true; types 5 to 10 send DH, 11, 12
        /// and 15 ECDH, and the rest send nothing.
        /// </summary>
        private void SendServerKeyExchange()
        {
            switch (pendingContext.ReadState.Cipher.GetKeyExchangeType())
            {
                case 2:
                    if (pendingContext.UsesExportRsa())
                    {
                        SendRsaServerKeyExchange();
                    }
                    break;

                case 5:
                case 6:
                case 7:
                case 8:
                case 9:
                case 10:
                    SendDhServerKeyExchange();
                    break;

                case 11:
                case 12:
                case 15:
                    SendEcdhServerKeyExchange();
                    break;
            }
        }

        /// <summary>
        /// Generates a temporary RSA key pair, sends modulus and exponent trimmed of leading zeros
        /// with 16-bit lengths, and signs client random + server random + parameters. TLS 1.2 adds
        /// the hash-signature pair chosen by PrfHash for RSA, else sha1.
        /// </summary>
        private void SendRsaServerKeyExchange()
        {
            var parameters = SecurityContext.GenerateRsaParameters();
            byte[] modulus = SecurityContext.TrimLeadingZeros(parameters.Modulus);
            byte[] exponent = SecurityContext.TrimLeadingZeros(parameters.Exponent);
            pendingContext.SetRsaKey(parameters);
            var buffer = new DataBuffer(modulus.Length + exponent.Length + 4);
            buffer.WriteUInt16(modulus.Length);
            buffer.WriteBytes(modulus);
            buffer.WriteUInt16(exponent.Length);
            buffer.WriteBytes(exponent);
            byte[] keyParameters = buffer.ToArray();
            var message = CreateHandshake(ServerKeyExchangeType);
            message.WriteBytes(keyParameters);
            bool isRsa = pendingContext.ReadState.Cipher.IsRsa();
            string hashName = isRsa ? "MD5SHA1" : "SHA1";
            if (pendingContext.IsTls12())
            {
                string algorithm = "sha1";
                if (isRsa && pendingContext.PrfHash == 1)
                {
                    algorithm = "sha256";
                    hashName = "SHA256";
                }
                if (isRsa && pendingContext.PrfHash == 2)
                {
                    algorithm = "sha384";
                    hashName = "SHA384";
                }
                message.WriteBytes(ParseSignatureAlgorithms(algorithm + (isRsa ? "-rsa" : "-dsa")));
            }
            byte[] signature = SignKeyExchange(keyParameters, hashName);
            message.WriteUInt16(signature.Length);
            message.WriteBytes(signature);
            SendHandshake(message);
            Log("ServerKeyExchange message with ephemeral RSA keys sent");
            localSignatureScheme = DescribeSignature(pendingContext.LocalCertificate, hashName, false);
        }

        /// <summary>
        /// Generates DH parameters (the export variant for export suites, ephemeralKeySize bits)
        /// and sends prime, generator and public value, each with a 16-bit length, so the buffer
        /// needs 6 extra bytes. Non-anonymous suites append a signature with the same hash rules as
        /// the RSA case.
        /// </summary>
        private void SendDhServerKeyExchange()
        {
            var keyExchange = KeyAgreement.CreateDiffieHellman();
            keyExchange.Generate(pendingContext.ReadState.Cipher.IsExport(), ephemeralKeySize, false);
            byte[] prime = SecurityContext.TrimLeadingZeros(keyExchange.GetPrime());
            byte[] generator = keyExchange.GetGenerator();
            byte[] publicValue = SecurityContext.TrimLeadingZeros(keyExchange.GetPublicValue());
            int size = 6 + prime.Length + generator.Length + publicValue.Length;
            var buffer = new DataBuffer(size);
            buffer.WriteUInt16(prime.Length);
            buffer.WriteBytes(prime);
            buffer.WriteUInt16(generator.Length);
            buffer.WriteBytes(generator);
            buffer.WriteUInt16(publicValue.Length);
            buffer.WriteBytes(publicValue);
            byte[] keyParameters = buffer.ToArray();
            var message = CreateHandshake(ServerKeyExchangeType);
            message.WriteBytes(keyParameters);
            if (!pendingContext.ReadState.Cipher.IsAnonymous())
            {
                bool isRsa = pendingContext.ReadState.Cipher.IsRsa();
                string hashName = isRsa ? "MD5SHA1" : "SHA1";
                if (pendingContext.IsTls12())
                {
                    string algorithm = "sha1";
                    if (isRsa && pendingContext.PrfHash == 1)
                    {
                        algorithm = "sha256";
                        hashName = "SHA256";
                    }
                    if (isRsa && pendingContext.PrfHash == 2)
                    {
                        algorithm = "sha384";
                        hashName = "SHA384";
                    }
                    message.WriteBytes(ParseSignatureAlgorithms(algorithm + (isRsa ? "-rsa" : "-dsa")));
                }
                byte[] signature = SignKeyExchange(keyParameters, hashName);
                message.WriteUInt16(signature.Length);
                message.WriteBytes(signature);
                localSignatureScheme = DescribeSignature(pendingContext.LocalCertificate, hashName, false);
            }
            pendingContext.KeyExchange = keyExchange;
            SendHandshake(message);
            Log("ServerKeyExchange message with Diffie-Hellman keys sent");
        }

        /// <summary>
        /// Generates the key pair on the curve chosen in ProcessClientHello and sends curve type 3,
        /// curve id and the point with a one-byte length. TLS 1.2 writes hash byte 4, 5 or 2 for
        /// PrfHash 1, 2 or other, and signature byte 3 for key exchange type 11, otherwise 1.
        /// </summary>
        private void SendEcdhServerKeyExchange()
        {
            var ecdh = (EcdhKeyExchange) pendingContext.KeyExchange;
            ecdh.GenerateKey();
            byte[] publicKey = ecdh.GetPublicValue();
            var parameters = new DataBuffer();
            parameters.WriteUInt8(3);
            parameters.WriteUInt16(ecdh.GetCurveId());
            parameters.WriteUInt8(publicKey.Length);
            parameters.WriteBytes(publicKey);
            byte[] keyParameters = parameters.ToArray();
            var message = CreateHandshake(ServerKeyExchangeType);
            message.WriteBytes(keyParameters);
            if (!pendingContext.ReadState.Cipher.IsAnonymous())
            {
                string hashAlgName = "MD5SHA1";
                if (pendingContext.IsTls12())
                {
                    int hash;
                    if (pendingContext.PrfHash == 1)
                    {
                        hash = 4;
                        hashAlgName = "sha256";
                    }
                    else if (pendingContext.PrfHash == 2)
                    {
                        hash = 5;
                        hashAlgName = "sha384";
                    }
                    else
                    {
                        hash = 2;
                        hashAlgName = "sha1";
                    }
                    int signatureType;
                    if (pendingContext.ReadState.Cipher.GetKeyExchangeType() == 11)
                    {
                        signatureType = 3;
                    }
                    else
                    {
                        signatureType = 1;
                    }
                    message.WriteUInt8(hash);
                    message.WriteUInt8(signatureType);
                }
                byte[] signature = SignKeyExchange(keyParameters, hashAlgName);
                message.WriteUInt16(signature.Length);
                message.WriteBytes(signature);
                localSignatureScheme = DescribeSignature(pendingContext.LocalCertificate, hashAlgName, false);
            }
            SendHandshake(message);
            Log("ServerKeyExchange message with Elliptic Curve Diffie-Hellman keys sent");
        }

        /// <summary>
        /// After the message is sent, DeriveKeys expands the new master secret into the key block.
        /// </summary>
        private void SendClientKeyExchange()
        {
            switch (pendingContext.WriteState.Cipher.GetKeyExchangeType())
            {
                case 1:
                case 2:
                    SendRsaClientKeyExchange();
                    break;

                case 11:
                case 12:
                case 13:
                case 14:
                case 15:
                    SendEcdhClientKeyExchange();
                    break;

                default:
                    SendDhClientKeyExchange();
                    break;
            }
            DeriveKeys(pendingContext);
        }

        /// <summary>
        /// The 48-byte pre-master secret begins with the ClientVersion offered in the hello (771
        /// gives 0x03 0x03), which the server checks after decryption. It is wiped once the master
        /// secret is derived.
        /// </summary>
        private void SendRsaClientKeyExchange()
        {
            byte[] preMasterSecret = BigNumberHelper.RandomBytes(MasterSecretLength);
            preMasterSecret[0] = (byte) (pendingContext.ClientVersion >> 8);
            preMasterSecret[1] = (byte) (pendingContext.ClientVersion & 255);
            var message = CreateHandshake(16);
            pendingContext.EncryptPreMasterSecret(preMasterSecret, message);
            SendHandshake(message);
            Log("ClientKeyExchange message with encrypted pre-master-secret sent");
            ComputeMasterSecret(preMasterSecret);
            Wipe(preMasterSecret);
        }

        private void SendEcdhClientKeyExchange()
        {
            pendingContext.KeyExchange.GenerateKeyPair();
            byte[] publicKey = pendingContext.KeyExchange.GetPublicValue();
            int keyLength = publicKey.Length;
            var message = CreateHandshake(16);
            message.WriteUInt8(keyLength);
            message.WriteBytes(publicKey);
            SendHandshake(message);
            Log("ClientKeyExchange message with Elliptic Curve Diffie-Hellman public key sent");
            byte[] sharedSecret = pendingContext.KeyExchange.GetSharedSecret();
            ComputeMasterSecret(sharedSecret);
            Wipe(sharedSecret);
        }

        /// <summary>
        /// A public value of odd length has its first byte left out: 257 bytes are sent as the last
        /// 256. Leading zeros of the shared secret are trimmed before the master secret.
        /// </summary>
        private void SendDhClientKeyExchange()
        {
            pendingContext.KeyExchange.GenerateKeyPair();
            byte[] publicKey = pendingContext.KeyExchange.GetPublicKey();
            var message = CreateHandshake(16);
            if ((publicKey.Length & 1) != 0)
            {
                message.WriteUInt16(publicKey.Length - 1);
                message.WriteRange(publicKey, 1, publicKey.Length - 1);
            }
            else
            {
                message.WriteUInt16(publicKey.Length);
                message.WriteBytes(publicKey);
            }
            SendHandshake(message);
            Log("ClientKeyExchange message with Diffie-Hellman public key sent");
            byte[] sharedSecret = pendingContext.KeyExchange.GetSharedSecret();
            ComputeMasterSecret(SecurityContext.TrimLeadingZeros(sharedSecret));
            Wipe(sharedSecret);
        }

        /// <summary>
        /// Does nothing without a local certificate. Signs the transcript so far: SSL 3.0 uses its
        /// MD5+SHA1 hash, TLS 1.3 ComputeTls13VerifyHash, RSA keys HashHandshake, others SHA1. TLS
        /// 1.2 puts the hash-signature pair first and TLS 1.3 the chosen scheme.
        /// </summary>
        private void SendCertificateVerify()
        {
            if (localCertificate == null)
            {
                return;
            }
            var message = CreateHandshake(15);
            byte[] messages = GetHandshakeMessages();
            LogHexDump("Calc certificate verify, hsMessages:", messages);
            byte[] toSign;
            if (pendingContext.IsSsl3())
            {
                toSign = ComputeSsl3Hash(null, pendingContext.MasterSecret, messages);
            }
            else if (pendingContext.IsTls13())
            {
                toSign = pendingContext.ComputeTls13VerifyHash(messages, true);
            }
            else if (pendingContext.LocalCertificate.GetKeyType() == 1)
            {
                toSign = pendingContext.HashHandshake(messages);
            }
            else
            {
                HashAlgorithm hashAlgorithm = BigNumberHelper.CreateHash("SHA1");
                toSign = hashAlgorithm.ComputeHash(messages);
            }
            LogHexDump("Calc certificate verify, toVerify:", toSign);
            byte[] signature = pendingContext.Sign(toSign);
            LogHexDump("Calc certificate verify, signature:", signature);
            if (pendingContext.IsTls12())
            {
                bool isRsa = pendingContext.LocalCertificate.GetKeyType() == 1;
                string hashName = "sha1";
                if (isRsa && pendingContext.PrfHash == 1)
                {
                    hashName = "sha256";
                }
                if (isRsa && pendingContext.PrfHash == 2)
                {
                    hashName = "sha384";
                }
                message.WriteBytes(ParseSignatureAlgorithms(hashName + (isRsa ? "-rsa" : "-dsa")));
                localSignatureScheme = DescribeSignature(pendingContext.LocalCertificate, hashName, false);
            }
            else if (pendingContext.IsTls13())
            {
                message.WriteUInt16(pendingContext.LocalSignatureScheme);
            }
            message.WriteUInt16(signature.Length);
            message.WriteBytes(signature);
            SendHandshake(message);
        }

        /// <summary>
        /// SSL 3.0 uses the MD5/SHA1 construction with the label as sender. TLS 1.3 is an HMAC of
        /// the transcript hash using the finished key that DeriveHandshakeSecrets set as MAC key,
        /// choosing the side by sending. Other TLS versions use PRF(master secret, label,
        /// transcript hash) with the suite's verify length, computed through activeContext, which
        /// must exist.
        /// </summary>
        private byte[] ComputeVerifyData(SecurityContext context, byte[] label, bool sending)
        {
            byte[] masterSecret = context.MasterSecret;
            byte[] messages = GetHandshakeMessages();
            LogHexDump("masterSecret", masterSecret);
            LogHexDump("data for hsMessages", messages);
            if (context.IsSsl3())
            {
                return ComputeSsl3Hash(label, masterSecret, messages);
            }
            if (context.IsTls13())
            {
                byte[] hash = context.HashHandshake(messages);
                LogHexDump("hash", hash);
                CipherSuite trafficCipher = context.GetTrafficCipher(sending);
                LogHexDump("cipher hmac base key", trafficCipher.GetMacKey());
                return trafficCipher.ComputeMac(hash);
            }
            byte[] transcriptHash = context.HashHandshake(messages);
            CipherSuite cipher = context.WriteState.Cipher ?? context.ReadState.Cipher;
            return activeContext.Prf(masterSecret, label, transcriptHash, cipher.GetVerifyDataLength());
        }

        /// <summary>
        /// For each of MD5 and SHA1 computes hash(secret + pad2 + hash(messages + sender + secret +
        /// pad1)) and joins the results, 16 + 20 = 36 bytes. sender is null for CertificateVerify.
        /// </summary>
        private byte[] ComputeSsl3Hash(byte[] sender, byte[] masterSecret, byte[] messages)
        {
            HashAlgorithm md5 = BigNumberHelper.CreateHash("MD5");
            HashAlgorithm sha1 = BigNumberHelper.CreateHash("SHA1");
            var data = new DataBuffer();
            data.WriteBytes(messages);
            if (sender != null)
            {
                data.WriteBytes(sender);
            }
            data.WriteBytes(masterSecret);
            byte[] md5Hash = HashOuter(md5, masterSecret, CipherSuite.Md5Pad2, HashInner(md5, data.ToArray(), CipherSuite.Md5Pad1));
            byte[] sha1Hash = HashOuter(sha1, masterSecret, CipherSuite.Sha1Pad2, HashInner(sha1, data.ToArray(), CipherSuite.Sha1Pad1));
            return CryptoErrorNames.Concat(md5Hash, sha1Hash);
        }

        private void ComputeMasterSecret(byte[] preMasterSecret)
        {
            LogHexDump("pre-master-secret", preMasterSecret);
            pendingContext.MasterSecret = (pendingContext.IsTls() ? DeriveTlsMasterSecret(preMasterSecret) : DeriveSsl3MasterSecret(preMasterSecret));
            if (keyLogPath.Length > 0)
            {
                WriteKeyLog("CLIENT_RANDOM", pendingContext.ClientRandom, pendingContext.MasterSecret);
            }
            LogHexDump("master-secret", pendingContext.MasterSecret);
            Log("Master Secret Key generated");
        }

        /// <summary>
        /// With extended master secret the seed is the label plus the hash of the transcript
        /// through ClientKeyExchange; otherwise it is label + client random + server random. Both
        /// produce 48 bytes.
        /// </summary>
        private byte[] DeriveTlsMasterSecret(byte[] preMasterSecret)
        {
            if (extendedMasterSecret)
            {
                Log("Use extended master secret");
                var messages = GetHandshakeMessages();
                var sessionHash = pendingContext.HashHandshake(messages);
                byte[] seed = CryptoErrorNames.Concat(CryptoErrorNames.ExtendedMasterSecretLabel, sessionHash, ConnectionDefaults.EmptyBytes);
                LogHexDump("calc Session hash, hsMessages", messages);
                LogHexDump("seed", seed);
                return pendingContext.DeriveMasterSecret(preMasterSecret, seed, MasterSecretLength);
            }
            byte[] label = CryptoErrorNames.MasterSecretLabel;
            byte[] clientRandom = pendingContext.ClientRandom;
            LogHexDump("client-random", clientRandom);
            byte[] serverRandom = pendingContext.ServerRandom;
            LogHexDump("server-random", serverRandom);
            byte[] labelAndSeed = CryptoErrorNames.Concat(label, clientRandom, serverRandom);
            return pendingContext.DeriveMasterSecret(preMasterSecret, labelAndSeed, MasterSecretLength);
        }

        /// <summary>
        /// SSL 3.0 has no label; the seed is client random followed by server random.
        /// </summary>
        private byte[] DeriveSsl3MasterSecret(byte[] preMasterSecret)
        {
            byte[] clientRandom = pendingContext.ClientRandom;
            LogHexDump("client-random", clientRandom);
            byte[] serverRandom = pendingContext.ServerRandom;
            LogHexDump("server-random", serverRandom);
            byte[] seed = CryptoErrorNames.Concat(clientRandom, serverRandom);
            return pendingContext.DeriveMasterSecret(preMasterSecret, seed, MasterSecretLength);
        }

        /// <summary>
        /// Initialize resets the shared hash object, so the same instance can be reused between the
        /// inner and outer passes.
        /// </summary>
        private byte[] HashInner(HashAlgorithm hash, byte[] data, byte[] pad)
        {
            hash.Initialize();
            hash.TransformBlock(data, 0, data.Length, data, 0);
            hash.TransformFinalBlock(pad, 0, pad.Length);
            return BigNumberHelper.GetHash(hash);
        }

        private byte[] HashOuter(HashAlgorithm hash, byte[] secret, byte[] pad, byte[] inner)
        {
            hash.Initialize();
            hash.TransformBlock(secret, 0, secret.Length, secret, 0);
            hash.TransformBlock(pad, 0, pad.Length, pad, 0);
            hash.TransformFinalBlock(inner, 0, inner.Length);
            return BigNumberHelper.GetHash(hash);
        }

        /// <summary>
        /// New contexts start at version 769. During renegotiation the session id, peer certificate
        /// and master secret come from activeContext; a stored session then overrides them if it is
        /// valid, resumption is on and its host matches. The random is 4 bytes of Unix seconds plus
        /// 28 random bytes, stored as client or server random by role.
        /// </summary>
        private SecurityContext CreateContext()
        {
            var context = new SecurityContext();
            context.ReadState.SetIsServer(strictVersionCheck);
            context.WriteState.SetIsServer(strictVersionCheck);
            context.IsClient = isClient;
            context.Version = 769;
            context.LocalCertificate = localCertificate;
            if (activeContext != null)
            {
                context.SessionId = activeContext.SessionId;
                context.PeerCertificate = activeContext.PeerCertificate;
                context.MasterSecret = activeContext.MasterSecret;
            }
            if (session != null && session.IsValid() && sessionResumptionEnabled && session.MatchesHost(targetHost))
            {
                context.SessionId = session.GetSessionId();
                context.MasterSecret = session.GetMasterSecret();
                Log("Resuming previous SSL session.");
            }
            var random = new DataBuffer();
            random.WriteUnsigned32(Runtime2.BufferOps.CurrentTimeMillis() / 1000L);
            random.WriteRandom(28);
            if (isClient)
            {
                context.ClientRandom = random.ToArray();
            }
            else
            {
                context.ServerRandom = random.ToArray();
            }
            return context;
        }

        /// <summary>
        /// Key expansion uses seed server random + client random. AEAD suites need 2 × (key + 4)
        /// bytes, split into client key, server key and two 4-byte IVs, so 16-byte keys use 40
        /// bytes. Other suites draw 256 bytes and take two MAC keys, two encryption keys and two
        /// IVs in that order; MAC 20, key 16 and IV 16 use 104.
        /// </summary>
        private void DeriveKeys(SecurityContext context)
        {
            byte[] masterSecret = context.MasterSecret;
            CipherSuite cipher = context.ReadState.Cipher;
            byte[] label = context.IsSsl3() ? ConnectionDefaults.EmptyBytes : CryptoErrorNames.KeyExpansionLabel;
            byte[] seed = CryptoErrorNames.Concat(context.ServerRandom, context.ClientRandom);
            if (cipher.IsAead())
            {
                var keyBlock = context.Prf(masterSecret, label, seed, 2 * (cipher.GetKeyLength() + 4));
                LogHexDump("Key Block", keyBlock);
                var reader = new DataBuffer(keyBlock);
                byte[] clientKey = reader.ReadBytes(cipher.GetKeyLength());
                byte[] serverKey = reader.ReadBytes(cipher.GetKeyLength());
                byte[] clientIv = reader.ReadBytes(4);
                byte[] serverIv = reader.ReadBytes(4);
                context.SetClientKeys(clientKey, ConnectionDefaults.EmptyBytes);
                context.SetServerKeys(serverKey, ConnectionDefaults.EmptyBytes);
                context.SetIvs(clientIv, serverIv);
                return;
            }
            byte[] block = context.Prf(masterSecret, label, seed, 256);
            LogHexDump("Key Block", block);
            var blockReader = new DataBuffer(block);
            byte[] clientMacKey = blockReader.ReadBytes(cipher.GetMacLength());
            LogHexDump("Client MAC Key", clientMacKey);
            byte[] serverMacKey = blockReader.ReadBytes(cipher.GetMacLength());
            LogHexDump("Server MAC Key", serverMacKey);
            byte[] clientWriteKey = blockReader.ReadBytes(cipher.GetKeyLength());
            byte[] serverWriteKey = blockReader.ReadBytes(cipher.GetKeyLength());
            // Export suites re-derive the short keys with client-first random order, and the IVs
            // come from a PRF over an empty secret instead of the key block.
            if (cipher.IsExport())
            {
                seed = CryptoErrorNames.Concat(context.ClientRandom, context.ServerRandom);
                clientWriteKey = context.Prf(clientWriteKey, CryptoErrorNames.ClientWriteKeyLabel, seed, cipher.GetExportKeyLength());
                serverWriteKey = context.Prf(serverWriteKey, CryptoErrorNames.ServerWriteKeyLabel, seed, cipher.GetExportKeyLength());
                blockReader = new DataBuffer(context.Prf(ConnectionDefaults.EmptyBytes, CryptoErrorNames.IvBlockLabel, seed, 2 * cipher.GetIvLength()));
            }
            byte[] clientIvBytes = blockReader.ReadBytes(cipher.GetIvLength());
            byte[] serverIvBytes = blockReader.ReadBytes(cipher.GetIvLength());
            LogHexDump("Client Encryption Key", clientWriteKey);
            LogHexDump("Server Encryption Key", serverWriteKey);
            LogHexDump("Client IV", clientIvBytes);
            LogHexDump("server IV", serverIvBytes);
            context.SetMacKeys(clientMacKey, serverMacKey);
            context.SetClientKeys(clientWriteKey, clientIvBytes);
            context.SetServerKeys(serverWriteKey, serverIvBytes);
        }

        /// <summary>
        /// 771 is also accepted whenever TLS 1.3 is enabled, because a 1.3 server sends it as the
        /// legacy version.
        /// </summary>
        private bool IsVersionEnabled(short version)
        {
            return (version == Ssl2Version && IsSsl3Enabled()) || (version == 769 && IsTls10Enabled()) || (version == 770 && IsTls11Enabled()) || (version == 771 && IsTls12Enabled()) || (IsTls13Enabled() && (SecurityContext.IsTls13Version(version) || version == 771));
        }

        /// <summary>
        /// Verifies the chain, then for a TLS 1.2 client its signature algorithms, then the host
        /// name for a client unless the flag's top bit is set. Status 280 throws at once; other
        /// failures are reported and then passed to the certificate-check callback, which decides.
        /// Rejection sends a fatal alert and throws, so any return means acceptance.
        /// </summary>
        private bool ValidateCertificate(CertificateHandle2 chain, Runtime2.ObjectList certificates)
        {
            string[] crlMessages = new string[1];
            string[] messages = new string[1];
            string pem = "";
            for (int i = 0; i < certificates.Count; i++)
            {
                pem = pem + ByteUtil.BytesToString(ByteUtil.ToPem((byte[]) certificates[i], "CERTIFICATE")) + "\r\n";
            }
            int checkFlags = validationOptions.ToFlags();
            uint status = KeyFileReader.VerifyChainWithParameters(chain, pem, ocspUrl, validationOptions.ExpectedHash, sniHostName, validationFlags, crlMessages, messages, checkFlags, verifyCertificateChain, "");
            if (status == CryptoErrorNames.Success && isClient && pendingContext.IsTls12())
            {
                status = KeyFileReader.CheckSignatureAlgorithms(tls12SignatureAlgorithms, chain, messages);
            }
            if (status == CryptoErrorNames.Success && isClient && (validationFlags & 2147483648u) == 0u)
            {
                status = KeyFileReader.CheckHostName(targetHost, chain, messages);
            }
            if (checkFlags != 0 && status == CryptoErrorNames.Success)
            {
                Log("OCSP/CRL check OK.");
            }
            if (!ByteUtil.IsEmpty(crlMessages[0]))
            {
                ReportError(ErrorCertificateValidation, crlMessages[0]);
            }
            if (status == 280u)
            {
                Log(messages[0]);
                throw new CryptoException(ErrorCertificateValidation, messages[0]);
            }
            string peer = isClient ? "Server" : "Client";
            if (status != CryptoErrorNames.Success)
            {
                string error = "Error verifying " + peer + " certificate: " + ByteUtil.FormatHex(status, 4, true) + " " + messages[0];
                Log(error);
                ReportError(ErrorCertificateValidation, error);
            }
            bool accepted = false;
            if (isClient)
            {
                accepted = CheckServerCertificate(ByteUtil.GetBytes(pem), chain, status, messages[0]);
            }
            else
            {
                accepted = CheckClientCertificate(ByteUtil.GetBytes(pem), chain, status, messages[0]);
            }
            if (!accepted)
            {
                SendAlert(2, 46);
                Log(peer + " certificate validation failed. Aborting connection...");
                throw new CryptoException(ErrorCertificateValidation, peer + " certificate validation failed. Connection aborted.");
            }
            return accepted;
        }

        private void AppendMac(byte[] data, DataBuffer output, long sequence, byte contentType)
        {
            byte[] mac = ComputeMac(activeContext.WriteState, data, 0, data.Length, sequence, contentType);
            output.WriteBytes(mac);
        }

        /// <summary>
        /// The HMAC or SSL 3.0 choice follows activeContext's version, for the read and write
        /// states alike.
        /// </summary>
        private byte[] ComputeMac(ConnectionState connectionState, byte[] data, int offset, int count, long sequence, byte contentType) { return activeContext.IsTls() ? ComputeHmac(connectionState, data, offset, count, sequence, contentType) : ComputeSsl3Mac(connectionState, data, offset, count, sequence, contentType); }

        /// <summary>
        /// MAC input is 8-byte sequence, type, version and 16-bit length followed by the data,
        /// which is 13 + count bytes.
        /// </summary>
        private byte[] ComputeHmac(ConnectionState connectionState, byte[] data, int offset, int count, long sequence, byte contentType)
        {
            var buffer = new DataBuffer(13 + count);
            buffer.WriteInt64(sequence);
            buffer.WriteByte(contentType);
            buffer.WriteInt16(activeContext.Version);
            buffer.WriteUInt16(count);
            buffer.WriteRange(data, offset, count);
            return connectionState.Cipher.ComputeMac(buffer.ToArray());
        }

        /// <summary>
        /// Computes hash(key + pad2 + hash(key + pad1 + sequence + type + length + data)); unlike
        /// TLS, no version field is included.
        /// </summary>
        private byte[] ComputeSsl3Mac(ConnectionState connectionState, byte[] data, int offset, int count, long sequence, byte contentType)
        {
            CipherSuite cipher = connectionState.Cipher;
            byte[] macKey = cipher.GetMacKey();
            byte[] pad1 = cipher.GetPad1();
            var buffer = new DataBuffer(macKey.Length + 8 + 1 + 2 + count + pad1.Length);
            buffer.WriteBytes(macKey);
            buffer.WriteBytes(pad1);
            buffer.WriteInt64(sequence);
            buffer.WriteByte(contentType);
            buffer.WriteUInt16(count);
            buffer.WriteRange(data, offset, count);
            string hashName = cipher.GetHashName();
            byte[] inner = Hash(hashName, buffer.ToArray());
            byte[] outer = CryptoErrorNames.Concat(macKey, cipher.GetPad2(), inner);
            return Hash(hashName, outer);
        }

        private static byte[] Hash(string hashName, byte[] data)
        {
            HashAlgorithm hashAlgorithm = BigNumberHelper.CreateHash(hashName);
            return hashAlgorithm.ComputeHash(data);
        }

        /// <summary>
        /// Hashes client random + server random + parameters and reads the signature that follows
        /// with its 16-bit length. A failed check sends an alert at level 1 and throws.
        /// </summary>
        private void VerifyKeyExchangeSignature(byte[] parameters, DataBuffer message, string hashName, bool algIsSigAndHash)
        {
            byte[] signed = CryptoErrorNames.Concat(pendingContext.ClientRandom, pendingContext.ServerRandom, parameters);
            HashAlgorithm hashAlgorithm = CreateSignatureHash(hashName);
            signed = hashAlgorithm.ComputeHash(signed);
            byte[] signature = message.ReadBytes(message.ReadInt16());
            if (!pendingContext.VerifyServerSignature(signed, signature, hashName, algIsSigAndHash))
            {
                SendAlert(1, 40);
                throw new CryptoException(ErrorHandshakeFailure, "Failed to verify key exchange signature");
            }
        }

        /// <summary>
        /// Signs the same input the peer rebuilds in VerifyKeyExchangeSignature, with the same hash
        /// factory.
        /// </summary>
        private byte[] SignKeyExchange(byte[] parameters, string hashName)
        {
            byte[] signed = CryptoErrorNames.Concat(pendingContext.ClientRandom, pendingContext.ServerRandom, parameters);
            HashAlgorithm hashAlgorithm = CreateSignatureHash(hashName);
            signed = hashAlgorithm.ComputeHash(signed);
            return pendingContext.Sign(signed);
        }

        /// <summary>
        /// Produces the key algorithm name, "_", the upper-cased hash name, and "_PSS" when pss is
        /// set; with no certificate the result is empty, which CompleteHandshake shows as "None".
        /// </summary>
        private string DescribeSignature(CertificateHandle2 certificate, string hashName, bool pss)
        {
            if (certificate == null)
            {
                return "";
            }
            return certificate.GetKeyAlgorithm() + "_" + hashName.ToUpper(CultureInfo.InvariantCulture) + (pss ? "_PSS" : "");
        }

        /// <summary>
        /// 32 random bytes used as a new session id.
        /// </summary>
        private byte[] NewSessionId()
        {
            return BigNumberHelper.RandomBytes(32);
        }

        /// <summary>
        /// Overwrites a secret with zeros in place once it is no longer needed.
        /// </summary>
        private void Wipe(byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = 0;
            }
        }

        /// <summary>
        /// Without a cache the entry is not kept, so the session cannot be resumed.
        /// </summary>
        private void CacheSession(SessionEntry entry)
        {
            if (sessionCache != null)
            {
                sessionCache.Add(entry);
            }
        }

        private SessionEntry FindSession(byte[] sessionId)
        {
            if (sessionCache != null)
            {
                return sessionCache.Find(sessionId);
            }
            return null;
        }

        /// <summary>
        /// TLS 1.2 and 1.3 both yield 771, since 1.3 is offered only through supported_versions.
        /// </summary>
        private short GetHighestVersion()
        {
            if (IsTls12Enabled() || IsTls13Enabled())
            {
                return 771;
            }
            if (IsTls11Enabled())
            {
                return 770;
            }
            if (IsTls10Enabled())
            {
                return 769;
            }
            if (IsSsl3Enabled())
            {
                return Ssl2Version;
            }
            throw new CryptoException(ErrorProtocol, "No supported protocol versions enabled");
        }

        private short GetLowestVersion()
        {
            if (IsSsl3Enabled())
            {
                return Ssl2Version;
            }
            if (IsTls10Enabled())
            {
                return 769;
            }
            if (IsTls11Enabled())
            {
                return 770;
            }
            if (IsTls12Enabled() || IsTls13Enabled())
            {
                return 771;
            }
            throw new CryptoException(ErrorProtocol, "No supported protocol versions enabled");
        }

        private string VersionName(short version)
        {
            switch (version)
            {
                case 768:
                    return "SSL3.0";

                case 769:
                    return "TLS1.0";

                case 770:
                    return "TLS1.1";

                case 771:
                    return "TLS1.2";

                case 772:
                    return "TLS1.3";

                default:
                    return "Unknown SSL/TLS version";
            }
        }

        /// <summary>
        /// Picks the highest enabled version not above the client's: a client at 770 with 1.2 and
        /// 1.1 enabled gets 770. If nothing fits, a fatal alert names the client's version and our
        /// lowest one.
        /// </summary>
        private short NegotiateVersion(short clientVersion)
        {
            if (clientVersion < Ssl2Version)
            {
                throw new CryptoException(ErrorProtocol, "SSL 2.0 not supported");
            }
            if (IsTls12Enabled() || IsTls13Enabled())
            {
                if (clientVersion >= 771)
                {
                    return 771;
                }
            }
            if (IsTls11Enabled() && clientVersion >= 770)
            {
                return 770;
            }
            if (IsTls10Enabled() && clientVersion >= 769)
            {
                return 769;
            }
            if (IsSsl3Enabled() && clientVersion >= Ssl2Version)
            {
                return Ssl2Version;
            }
            SendAlert(2, 40);
            throw new CryptoException(ErrorHandshakeFailure, "Client wants " + VersionName(clientVersion) + " protocol, but the lowest enabled protocol is " + VersionName(GetLowestVersion()));
        }

        /// <summary>
        /// Walks the client's supported versions in the client's order and returns the first one
        /// enabled, so the client's ordering decides. Versions passed over are collected for the
        /// error message.
        /// </summary>
        private short NegotiateClientVersion(ClientHello hello)
        {
            if (hello.ProtocolVersion < Ssl2Version)
            {
                throw new CryptoException(ErrorProtocol, "SSL 2.0 not supported");
            }
            int[] versions = hello.GetSupportedVersions();
            string wanted = "";
            for (int i = 0; i < versions.Length; i++)
            {
                int version = versions[i];
                if ((version == 772 && IsTls13Enabled()) || (version == 771 && IsTls12Enabled()) || (version == 770 && IsTls11Enabled()) || (version == 769 && IsTls10Enabled()) || (version == Ssl2Version && IsSsl3Enabled()))
                {
                    return (short) version;
                }
                if (wanted.Length > 0)
                {
                    wanted += ",";
                }
                wanted += VersionName((short) version);
            }
            SendAlert(2, 40);
            throw new CryptoException(ErrorHandshakeFailure, "Negotiate SSL version failed: client wants " + wanted);
        }

        private bool CanResume()
        {
            return sessionResumptionEnabled && session != null && session.IsValid();
        }

        /// <summary>
        /// Builds a trial hello whose binder is zero bytes of hash length, so the message already
        /// has its final size, sets its length, computes the real binder over it, and keeps the
        /// ticket value as nonce and the stored secret for DeriveHandshakeSecrets.
        /// </summary>
        private void PreparePsk()
        {
            try
            {
                var context = new SecurityContext();
                context.Version = 772;
                context.ReadState.SetCipherSuite(session.GetCipherSuite());
                context.Initialize();
                var cipher = context.ReadState.Cipher;
                pskBinder = new byte[cipher.GetMacLength()];
                ticketAge = session.GetAge();
                DataBuffer hello = BuildClientHello();
                SetHandshakeLength(hello);
                pskBinder = ComputePskBinder(hello.ToArray(), cipher, session.GetMasterSecret(), session.GetTicket());
                ticketNonce = session.GetTicket();
                resumptionSecret = session.GetMasterSecret();
            }
            catch (Exception e)
            {
                throw new CryptoException(e);
            }
        }

        /// <summary>
        /// Removes the binder list (3 + hash length bytes, 35 for SHA-256) from the end of the
        /// hello, turns the secret into a PSK with the resumption label and nonce, derives early
        /// secret, binder key and finished key, and returns the HMAC of the truncated hello's hash
        /// under the finished key.
        /// </summary>
        private byte[] ComputePskBinder(byte[] hello, CipherSuite cipher, byte[] secret, byte[] nonce)
        {
            LogHexDump("CalcPSKBinder ClientHello", hello);
            LogHexDump("CalcPSKBinder Cipher", ByteUtil.GetBytes(cipher.GetName()));
            LogHexDump("CalcPSKBinder ResumptionSecret", secret);
            LogHexDump("CalcPSKBinder Nonce", nonce);
            var truncatedHello = new DataBuffer(hello, 0, hello.Length - (3 + cipher.GetMacLength()));
            byte[] psk = CipherSuite.ExpandLabel(cipher.GetHashAlgorithm(), secret, CryptoErrorNames.ResumptionLabel, nonce, cipher.GetMacLength(), CryptoErrorNames.LabelPrefix);
            byte[] earlySecret = CipherSuite.Extract(cipher.GetHashAlgorithm(), new byte[cipher.GetMacLength()], psk);
            byte[] binderKey = CipherSuite.DeriveSecret(cipher.GetHashAlgorithm(), earlySecret, CryptoErrorNames.ResumptionBinderLabel, Hash(cipher.GetHashName(), ConnectionDefaults.EmptyBytes), CryptoErrorNames.LabelPrefix);
            byte[] helloHash = Hash(cipher.GetHashName(), truncatedHello.ToArray());
            byte[] finishedKey = CipherSuite.ExpandLabel(cipher.GetHashAlgorithm(), binderKey, CryptoErrorNames.FinishedLabel, ConnectionDefaults.EmptyBytes, cipher.GetMacLength(), CryptoErrorNames.LabelPrefix);
            var hmac = new CryptoService();
            hmac.InitializeKeyedHash(CipherSuite.GetHmacName(cipher.GetHashAlgorithm()), finishedKey);
            hmac.AppendKeyedHashData(helloHash, true);
            return hmac.GetKeyedHashValue();
        }

        /// <summary>
        /// Parses identities (16-bit length, ticket, 32-bit age) and binders (8-bit length); their
        /// counts must match. Tickets that fail to decrypt are skipped, those older than 604800
        /// seconds are ignored, and the binder is rebuilt with an empty nonce. The first match
        /// returns its secret and index; with none the index is -1 and the secret empty.
        /// </summary>
        private byte[] ProcessPreSharedKey(byte[] extension, byte[] hello, int[] selectedIndex)
        {
            try
            {
                var identities = new Runtime2.ObjectList();
                var ages = new Runtime2.ObjectList();
                var binders = new Runtime2.ObjectList();
                var reader = new DataBuffer(extension);
                int remaining = reader.ReadInt16();
                while (remaining > 0)
                {
                    int identityLength = reader.ReadInt16();
                    identities.Add(reader.ReadBytes(identityLength));
                    ages.Add(reader.ReadUInt32());
                    remaining -= 2 + identityLength + 4;
                }
                remaining = reader.ReadInt16();
                while (remaining > 0)
                {
                    int binderLength = reader.ReadByte();
                    binders.Add(reader.ReadBytes(binderLength));
                    remaining -= 1 + binderLength;
                }
                if (identities.Count != binders.Count)
                {
                    throw new CryptoException(ErrorHandshakeFailure, "Invalid Pre-Shared Key extension");
                }
                for (int i = 0; i < identities.Count; i++)
                {
                    int[] suite = new[]
                    {
                        0
                    };
                    long[] issued = new[]
                    {
                        0L
                    };
                    byte[] secret = ConnectionDefaults.EmptyBytes;
                    try
                    {
                        secret = DecryptTicket((byte[]) identities[i], suite, issued);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    if (ByteUtil.UnixTime() - issued[0] <= 604800L)
                    {
                        var context = new SecurityContext();
                        context.Version = 772;
                        context.ReadState.SetCipherSuite(suite[0]);
                        context.Initialize();
                        var cipher = context.ReadState.Cipher;
                        byte[] binder = ComputePskBinder(hello, cipher, secret, new byte[0]);
                        if (ByteUtil.AreEqual(binder, (byte[]) binders[i]))
                        {
                            selectedIndex[0] = i;
                            return secret;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new CryptoException(e);
            }
            selectedIndex[0] = -1;
            return ConnectionDefaults.EmptyBytes;
        }

        /// <summary>
        /// ticketKey's first 16 bytes encrypt and the next 16 authenticate. The plaintext is 772,
        /// suite, secret length, secret and 32-bit issue time. The ticket is the 16-byte label,
        /// 16-byte IV, 16-bit length, ciphertext and an HMAC-SHA256 over everything before it, so
        /// 34 + n + 32 bytes.
        /// </summary>
        private byte[] EncryptTicket(int cipherSuite, byte[] secret, long issued)
        {
            byte[] encryptionKey = ByteUtil.SubArray(ticketKey, 0, 16);
            byte[] macKey = ByteUtil.SubArray(ticketKey, 16, 16);
            byte[] iv = CryptoService.GetRandomBytes(16);
            var plain = new DataBuffer();
            plain.WriteUInt16(772);
            plain.WriteUInt16(cipherSuite);
            plain.WriteUInt16(secret.Length);
            plain.WriteBytes(secret);
            plain.WriteUnsigned32(issued);
            var encryptor = new CryptoService();
            encryptor.InitializeSymmetricWithProvider("AES", encryptionKey, iv, false, (CipherMode) 6, PaddingMode.None, 0, "");
            byte[] encrypted = encryptor.DecryptSymmetricBlock(plain.ToArray(), 0, plain.Length(), true);
            var ticket = new DataBuffer();
            ticket.WriteBytes(ByteUtil.GetBytes("TLS13 Ticket Key"));
            ticket.WriteBytes(iv);
            ticket.WriteUInt16(encrypted.Length);
            ticket.WriteBytes(encrypted);
            var hmac = new CryptoService();
            hmac.InitializeKeyedHash("HMACSHA256", macKey);
            hmac.AppendKeyedHashData(ticket.ToArray(), true);
            ticket.WriteBytes(hmac.GetKeyedHashValue());
            return ticket.ToArray();
        }

        /// <summary>
        /// The HMAC over the first 34 + n bytes is checked before decryption; a mismatch throws,
        /// and ProcessPreSharedKey then skips the identity. ticketKey is static and random, so only
        /// tickets issued by this process decrypt.
        /// </summary>
        private byte[] DecryptTicket(byte[] ticket, int[] cipherSuite, long[] issued)
        {
            byte[] encryptionKey = ByteUtil.SubArray(ticketKey, 0, 16);
            byte[] macKey = ByteUtil.SubArray(ticketKey, 16, 16);
            var reader = new DataBuffer(ticket, 0, ticket.Length);
            reader.ReadBytes(16);
            byte[] iv = reader.ReadBytes(16);
            byte[] encrypted = reader.ReadBytes(reader.ReadInt16());
            byte[] mac = reader.ReadBytes(32);
            byte[] macData = ByteUtil.SubArray(ticket, 0, 34 + encrypted.Length);
            var hmac = new CryptoService();
            hmac.InitializeKeyedHash("HMACSHA256", macKey);
            hmac.AppendKeyedHashData(macData, true);
            if (!ByteUtil.AreEqual(hmac.GetKeyedHashValue(), mac))
            {
                throw new CryptoException("Invalid ticket mac");
            }
            var decryptor = new CryptoService();
            decryptor.InitializeSymmetricWithProvider("AES", encryptionKey, iv, false, (CipherMode) 6, PaddingMode.None, 0, "");
            byte[] plain = decryptor.DecryptSymmetricBlock(encrypted, 0, encrypted.Length, true);
            reader = new DataBuffer(plain);
            reader.ReadInt16();
            cipherSuite[0] = reader.ReadInt16();
            byte[] secret = reader.ReadBytes(reader.ReadInt16());
            issued[0] = reader.ReadUInt32();
            return secret;
        }

        /// <summary>
        /// Appends "LABEL hex(client random) hex(secret)" and a newline; a 32-byte random is
        /// written as 64 hex characters. The file is created if missing and opened allowing shared
        /// read and write.
        /// </summary>
        private void WriteKeyLog(string label, byte[] clientRandom, byte[] secret)
        {
            if (!File.Exists(keyLogPath))
            {
                File.Create(keyLogPath).Close();
            }
            FileStream fileStream = File.Open(keyLogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            fileStream.Write(ByteUtil.GetBytes(label), 0, label.Length);
            fileStream.WriteByte(32);
            fileStream.Write(ByteUtil.ToHexBytes(clientRandom), 0, 2 * clientRandom.Length);
            fileStream.WriteByte(32);
            fileStream.Write(ByteUtil.ToHexBytes(secret), 0, 2 * secret.Length);
            fileStream.WriteByte(10);
            fileStream.Close();
        }

        /// <summary>
        /// Returns false for null or empty text and for any string IPAddress.Parse accepts, and
        /// true when parsing throws.
        /// </summary>
        internal static bool IsIpAddress(string host)
        {
            if (host == null || host.Length == 0)
            {
                return false;
            }
            try
            {
                IPAddress.Parse(host);
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Each "hash-signature" pair becomes two bytes: "sha256-rsa,sha1-dsa" gives 04 01 02 02.
        /// Entries without exactly one dash, or with an unknown name on either side, are left out.
        /// </summary>
        internal static byte[] ParseSignatureAlgorithms(string algorithms)
        {
            string[] entries = ByteUtil.Split(algorithms, ",", true, true);
            var result = new ByteBuffer();
            for (int i = 0; i < entries.Length; i++)
            {
                string[] parts = ByteUtil.Split(entries[i], "-", true, true);
                if (parts.Length == 2)
                {
                    int hash = -1;
                    int signature = -1;
                    string hashName = parts[0].Trim().ToLower(CultureInfo.InvariantCulture);
                    string signatureName = parts[1].Trim().ToLower(CultureInfo.InvariantCulture);
                    if (hashName.Equals("none"))
                    {
                        hash = 0;
                    }
                    else if (hashName.Equals("md5"))
                    {
                        hash = 1;
                    }
                    else if (hashName.Equals("sha1"))
                    {
                        hash = 2;
                    }
                    else if (hashName.Equals("sha224"))
                    {
                        hash = 3;
                    }
                    else if (hashName.Equals("sha256"))
                    {
                        hash = 4;
                    }
                    else if (hashName.Equals("sha384"))
                    {
                        hash = 5;
                    }
                    else if (hashName.Equals("sha512"))
                    {
                        hash = 6;
                    }
                    else if (hashName.Equals("all"))
                    {
                        hash = 255;
                    }
                    if (signatureName.Equals("anonymous"))
                    {
                        signature = 0;
                    }
                    else if (signatureName.Equals("rsa"))
                    {
                        signature = 1;
                    }
                    else if (signatureName.Equals("dsa"))
                    {
                        signature = 2;
                    }
                    else if (signatureName.Equals("ecdsa"))
                    {
                        signature = 3;
                    }
                    else if (signatureName.Equals("all"))
                    {
                        signature = 255;
                    }
                    if (hash >= 0 && signature >= 0)
                    {
                        result.Append(new[]
                        {
                            (byte) hash,
                            (byte) signature
                        });
                    }
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// The hash is the high byte of the scheme: 0x0401 gives 4 and "SHA256". Zero, 255 and
        /// codes above 6 give "", which callers treat as no hash named.
        /// </summary>
        internal static string GetHashNameFromScheme(int scheme)
        {
            int hash = (scheme & 65280) >> 8;
            if (hash == 0)
            {
                return "";
            }
            if (hash == 1)
            {
                return "MD5";
            }
            if (hash == 2)
            {
                return "SHA1";
            }
            if (hash == 3)
            {
                return "SHA224";
            }
            if (hash == 4)
            {
                return "SHA256";
            }
            if (hash == 5)
            {
                return "SHA384";
            }
            if (hash == 6)
            {
                return "SHA512";
            }
            if (hash == 255)
            {
                return "";
            }
            return "";
        }

        internal static string DescribeCipherSuites(int[] suites)
        {
            var builder = new Runtime2.TextBuilder();
            builder.Append("Cipher Suites:\r\n    ");
            for (int i = 0; i < suites.Length; i++)
            {
                if (i > 0)
                {
                    builder.Append(";\r\n    ");
                }
                builder.Append(CipherSuite.DescribeSuite(suites[i]));
            }
            return builder.GetText();
        }

        /// <summary>
        /// Values other than 768 to 771 are checked with IsTls13Version before being shown as
        /// unknown.
        /// </summary>
        internal static string DescribeVersion(int version)
        {
            var builder = new Runtime2.TextBuilder();
            builder.Append("Selected TLS Version: ");
            switch (version)
            {
                case 768:
                    builder.Append("SSL3.0");
                    break;

                case 769:
                    builder.Append("TLS1.0");
                    break;

                case 770:
                    builder.Append("TLS1.1");
                    break;

                case 771:
                    builder.Append("TLS1.2");
                    break;

                default:
                    if (SecurityContext.IsTls13Version((short) (version & 65535)))
                    {
                        builder.Append("TLS1.3");
                    }
                    else
                    {
                        builder.Append("Unknown (" + version + ")");
                    }
                    break;
            }
            return builder.GetText();
        }

        internal string DescribeEnabledVersions()
        {
            var builder = new Runtime2.TextBuilder();
            builder.Append("Enabling TLS versions: ");
            if (IsTls13Enabled())
            {
                builder.Append("TLS1.3 ");
            }
            if (IsTls12Enabled())
            {
                builder.Append("TLS1.2 ");
            }
            if (IsTls11Enabled())
            {
                builder.Append("TLS1.1 ");
            }
            if (IsTls10Enabled())
            {
                builder.Append("TLS1.0 ");
            }
            if (IsSsl3Enabled())
            {
                builder.Append("SSL3.0");
            }
            return builder.GetText();
        }

        /// <summary>
        /// Debug lines are written only when debugLogging is on and carry a "==" prefix.
        /// </summary>
        internal void LogDebug(string message)
        {
            if (!debugLogging)
            {
                return;
            }
            Log("==" + message);
        }

        /// <summary>
        /// Writes 16 bytes per line as hex plus a printable column in which bytes outside 32..126
        /// show as '.'. A short last line gets 3 spaces per missing byte so the columns line up: 20
        /// bytes give one full line, then 4 bytes and 36 spaces.
        /// </summary>
        internal void LogHexDump(string title, byte[] data)
        {
            if (!debugLogging)
            {
                return;
            }
            string text = string.Concat("==", title, "==(", data.Length, " bytes)\r\n");
            string hexDigits = "0123456789ABCDEF";
            string printable = "";
            for (int i = 0; i < data.Length; i++)
            {
                text = string.Concat(text, hexDigits[(data[i] & 255) >> 4], hexDigits[data[i] & 15], " ");
                if (data[i] < 32 || data[i] > 126)
                {
                    printable += ".";
                }
                else
                {
                    printable += (char) data[i];
                }
                if ((i + 1) % 16 == 0)
                {
                    text = text + "    " + printable + "\r\n";
                    printable = "";
                }
            }
            if (printable.Length > 0)
            {
                for (int j = 0; j < 16 - printable.Length; j++)
                {
                    text += "   ";
                }
                text = text + "    " + printable;
            }
            Log(text);
        }

        /// <summary>
        /// The content type is read from byte 0 and the handshake type from byte 5, the first byte
        /// after the 5-byte header. The size shown is the encrypted size when an encrypted copy is
        /// given.
        /// </summary>
        internal void TracePacket(DataBuffer record, DataBuffer encrypted, bool outgoing)
        {
            if (!packetTracing)
            {
                return;
            }
            byte[] plainBytes = record.ToArray();
            byte[] encryptedBytes = (encrypted != null) ? encrypted.ToArray() : ConnectionDefaults.EmptyBytes;
            var output = new LogBuilder();
            var description = new LogBuilder();
            int contentType = plainBytes[0];
            if (contentType == 22)
            {
                int handshakeType = plainBytes[5];
                switch (handshakeType)
                {
                    case 0:
                        description.Append("Handshake Protocol: Hello Request");
                        break;

                    case 1:
                        description.Append("Handshake Protocol: Client Hello");
                        break;

                    case 2:
                        description.Append("Handshake Protocol: Server Hello");
                        break;

                    case 4:
                        description.Append("Handshake Protocol: New Session Ticket");
                        break;

                    case 6:
                        description.Append("Handshake Protocol: Hello Retry Request");
                        break;

                    case 8:
                        description.Append("Handshake Protocol: Encrypted Extensions");
                        break;

                    case 11:
                        description.Append("Handshake Protocol: Certificate");
                        break;

                    case ServerKeyExchangeType:
                        description.Append("Handshake Protocol: Server Key Exchange");
                        break;

                    case 13:
                        description.Append("Handshake Protocol: Certificate Request");
                        break;

                    case 14:
                        description.Append("Handshake Protocol: Server Hello Done");
                        break;

                    case 15:
                        description.Append("Handshake Protocol: Certificate Verify");
                        break;

                    case 16:
                        description.Append("Handshake Protocol: Client Key Exchange");
                        break;

                    case 20:
                        description.Append("Handshake Protocol: Finished");
                        break;

                    default:
                        description.AppendFormat("Handshake Protocol: Unknown (%d)", new object[]
                        {
                            handshakeType
                        });
                        break;
                }
            }
            else if (contentType == StateClosed)
            {
                description.Append("ChangeCipherSpecProtocol: ChangeCipherSpec");
            }
            else if (contentType == 21)
            {
                description.Append("Alert");
            }
            else if (contentType == 23)
            {
                description.Append("Application Data Protocol: Application Data");
            }
            else
            {
                description.AppendFormat("Unknown SSL Content Type (%d)", new object[]
                {
                    contentType
                });
            }
            output.AppendFormat("[TLS] %s %s (%d bytes)\r\n", new object[]
            {
                outgoing ? "Outgoing" : "Incoming",
                description.GetText(),
                (encryptedBytes.Length > 0) ? encryptedBytes.Length : plainBytes.Length
            });
            if (encrypted != null)
            {
                output.AppendHex(encryptedBytes);
                output.AppendFormatLine("\r\n-----Decrypted (%d bytes)-----\r\n", new object[]
                {
                    plainBytes.Length
                });
            }
            output.AppendHex(plainBytes);
            Log(output.GetText());
        }

        /// <summary>
        /// True only for the five group ids listed; callers create finite-field DH for any other
        /// id.
        /// </summary>
        public static bool IsSupportedEcGroup(int group)
        {
            return group == 23 || group == 24 || group == 25 || group == 29 || group == StateAwaitingPeerFinished;
        }

        /// <summary>
        /// Null or blank input gives "". Otherwise every comma-separated entry must be a
        /// hash-signature pair using the names ParseSignatureAlgorithms knows, or error 202 is
        /// thrown; the trimmed input is returned.
        /// </summary>
        public static string ValidateTls12SignatureAlgorithms(string value)
        {
            if (value == null)
            {
                return "";
            }
            value = value.Trim();
            if (value.Length == 0)
            {
                return "";
            }
            string[] entries = ByteUtil.Split(value, ",", true, false);
            for (int i = 0; i < entries.Length; i++)
            {
                string[] parts = ByteUtil.Split(entries[i], "-", true, false);
                if (parts.Length != 2)
                {
                    throw new CryptoException(202, "Invalid TLS12SignatureAlgorithms value '" + entries[i] + "'.");
                }
                string hashName = parts[0].Trim().ToLower(CultureInfo.InvariantCulture);
                string signatureName = parts[1].Trim().ToLower(CultureInfo.InvariantCulture);
                if ((!hashName.Equals("none") && !hashName.Equals("md5") && !hashName.Equals("sha1") && !hashName.Equals("sha224") && !hashName.Equals("sha256") && !hashName.Equals("sha384") && !hashName.Equals("sha512") && !hashName.Equals("all")) || (!signatureName.Equals("anonymous") && !signatureName.Equals("rsa") && !signatureName.Equals("dsa") && !signatureName.Equals("ecdsa") && !signatureName.Equals("all")))
                {
                    throw new CryptoException(202, "Invalid TLS12SignatureAlgorithms value '" + entries[i] + "'.");
                }
            }
            return value;
        }

        /// <summary>
        /// Null or blank input gives ""; every entry is checked against
        /// SupportedTls13SignatureSchemes and error 202 is thrown for one not found.
        /// </summary>
        public static string ValidateTls13SignatureAlgorithms(string value)
        {
            if (value == null)
            {
                return "";
            }
            value = value.Trim();
            if (value.Length == 0)
            {
                return "";
            }
            string[] entries = ByteUtil.Split(value, ",", true, false);
            for (int i = 0; i < entries.Length; i++)
            {
                if (!SupportedTls13SignatureSchemes.Contains(entries[i]))
                {
                    throw new CryptoException(202, "Invalid TLS13SignatureAlgorithms value '" + entries[i] + "'.");
                }
            }
            return value;
        }

        /// <summary>
        /// TLS 1.3 lists are checked against AllSupportedGroups and TLS 1.2 lists against
        /// EcdheGroupsOnly; an entry not found throws error 202.
        /// </summary>
        public static string ValidateSupportedGroups(string value, bool tls13)
        {
            if (value == null)
            {
                return "";
            }
            value = value.Trim();
            if (value.Length == 0)
            {
                return "";
            }
            string[] entries = ByteUtil.Split(value, ",", true, false);
            string allowed = tls13 ? AllSupportedGroups : EcdheGroupsOnly;
            for (int i = 0; i < entries.Length; i++)
            {
                if (!allowed.Contains(entries[i]))
                {
                    throw new CryptoException(202, "Invalid TLSSupportedGroups value '" + entries[i] + "'.");
                }
            }
            return value;
        }

        /// <summary>
        /// Values held in state; each message handler compares state with these to enforce message
        /// order.
        /// </summary>
        public const int StateInitial = 0;

        public const int StateServerHello = 1;

        public const int StateClientHello = 2;

        public const int StateCertificateRequested = 3;

        public const int StateCertificateReceived = 4;

        public const int StateHandshakeFinishing = 8;

        public const int StateConnected = 10;

        public const int StateClosed = 20;

        public const int StateAwaitingPeerFinished = 30;

        public const int StateAwaitingCertificate = 31;

        /// <summary>
        /// Largest plaintext fragment per record; also the initial size of the flight buffer and
        /// the size limit on CertificateRequest.
        /// </summary>
        public const int MaxRecordLength = 16384;

        public const int MaxRecordLengthWithHeader = 19456;

        /// <summary>
        /// Error codes carried by the CryptoException values thrown here.
        /// </summary>
        public const int ErrorHandshakeFailure = 276;

        public const int ErrorProtocol = 278;

        public const int ErrorCertificateRejected = 279;

        public const int ErrorCertificateValidation = 280;

        public const int ErrorDecryption = 286;

        public const int ServerKeyExchangeType = 12;

        public const int MasterSecretLength = 48;

        public const int Ssl3Flag = 192;

        public const int Ssl2Version = 768;

        /// <summary>
        /// Masks tested against enabledProtocols; enabledProtocols equal to Tls13Flag alone limits
        /// a server to TLS 1.3.
        /// </summary>
        public const int Tls12Flag = 3072;

        public const int Tls13Flag = 12288;

        public const string DefaultTls12SignatureAlgorithms = "sha512-ecdsa,sha512-rsa,sha512-dsa,sha384-ecdsa,sha384-rsa,sha384-dsa,sha256-ecdsa,sha256-rsa,sha256-dsa,sha224-ecdsa,sha224-rsa,sha224-dsa,sha1-ecdsa,sha1-rsa,sha1-dsa";

        public const string SupportedTls13SignatureSchemes = "rsa_pss_sha256,rsa_pss_sha384,rsa_pss_sha512,rsa_pkcs1_sha256,rsa_pkcs1_sha384,rsa_pkcs1_sha512,ecdsa_secp256r1_sha256,ecdsa_secp384r1_sha384,ecdsa_secp521r1_sha512,ed25519,ed448";

        public const string EcdheGroupsOnly = "ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1";

        /// <summary>
        /// Group names allowed for TLS 1.3, also used to check the group asked for in a
        /// HelloRetryRequest.
        /// </summary>
        public const string AllSupportedGroups = "ecdhe_x25519,ecdhe_x448,ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1,ffdhe_2048,ffdhe_3072,ffdhe_4096,ffdhe_6144,ffdhe_8192";

        /// <summary>
        /// Groups still allowed for TLS 1.3 when ConnectionDefaults.FipsMode is on.
        /// </summary>
        public const string FfdheAndEcdheGroups = "ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1,ffdhe_2048,ffdhe_3072,ffdhe_4096,ffdhe_6144,ffdhe_8192";

        public const string DefaultKeyShareGroups = "ecdhe_x25519,ecdhe_secp256r1,ecdhe_secp384r1,ffdhe_2048,ffdhe_3072";

        /// <summary>
        /// Static and shared by every instance; written out as the EC point format list, one zero
        /// byte by default.
        /// </summary>
        public static int[] clientCertificateTypes = new int[1];

        /// <summary>
        /// Unprocessed tail of received bytes, read and written under readLock.
        /// </summary>
        private byte[] pendingInput;

        /// <summary>
        /// Keys that currently protect records; null until the first ChangeCipherSpec or TLS 1.3
        /// handshake-key derivation.
        /// </summary>
        private SecurityContext activeContext;

        /// <summary>
        /// Parameters being negotiated; created by each hello and copied into activeContext when
        /// keys switch.
        /// </summary>
        private SecurityContext pendingContext;

        private int state;

        /// <summary>
        /// True while a renegotiation runs over an established connection, letting application
        /// writes go on under the old keys.
        /// </summary>
        private bool renegotiating;

        /// <summary>
        /// Transcript of handshake messages; set to null by CompleteHandshake and recreated by the
        /// next hello.
        /// </summary>
        private DataBuffer handshakeMessages;

        private bool requireClientCertificate;

        private CertificateHandle2 localCertificate;

        private SessionEntry session;

        private bool parseAllCertificates;

        /// <summary>
        /// Set when a cached session, ticket or PSK is accepted; it skips certificate messages and
        /// changes the Finished order.
        /// </summary>
        private bool sessionResumed;

        private SessionCache sessionCache;

        private string targetHost;

        /// <summary>
        /// Non-null only between BeginBuffering and FlushBuffered.
        /// </summary>
        private DataBuffer outputBuffer;

        /// <summary>
        /// Decrypted application data the application has not taken yet.
        /// </summary>
        private byte[] leftoverAppData;

        /// <summary>
        /// Start of a handshake message that continues in the next record.
        /// </summary>
        private byte[] partialHandshake;

        private int validationFlags;

        private bool allowWeakKeys;

        private bool debugLogging;

        private bool packetTracing;

        /// <summary>
        /// Whether TLS 1.3 was negotiated; it controls record format, encryption and which handlers
        /// run.
        /// </summary>
        private bool isTls13;

        /// <summary>
        /// Ticket age written into the pre_shared_key identity by BuildClientExtensions.
        /// </summary>
        private long ticketAge;

        private bool extendedMasterSecret;

        /// <summary>
        /// Whether renegotiation_info is sent in the hello or ServerHello.
        /// </summary>
        private bool secureRenegotiation;

        /// <summary>
        /// Error passed to a SecureTcpClient observer when the handshake ended badly.
        /// </summary>
        protected internal CryptoException fatalError;

        private IConnectionEvents connectionEvents;

        private IHandshakeObserver handshakeObserver;

        private ICertWriterBase certificateEvents;

        private bool deferRecords;

        private byte[] clientHandshakeSecret;

        private byte[] serverHandshakeSecret;

        private byte[] clientTrafficSecret;

        private byte[] serverTrafficSecret;

        private byte[] quicTransportParameters;

        /// <summary>
        /// Random per process and static, so a ticket is accepted only by an instance in the
        /// process that issued it.
        /// </summary>
        private static byte[] ticketKey = CryptoService.GetRandomBytes(32);

        private bool isClient = true;

        /// <summary>
        /// Separate locks: writeLock serializes WriteAppData, readLock guards pendingInput.
        /// </summary>
        private object writeLock = new object();

        private object readLock = new object();

        private bool sessionResumptionEnabled = true;

        /// <summary>
        /// Every tested version bit is set by default, so all versions are enabled.
        /// </summary>
        private int enabledProtocols = 65535;

        private string expectedHostName = "*";

        private bool renegotiationEnabled = true;

        private string tls12SignatureAlgorithms = "sha512-ecdsa,sha512-rsa,sha512-dsa,sha384-ecdsa,sha384-rsa,sha384-dsa,sha256-ecdsa,sha256-rsa,sha256-dsa,sha224-ecdsa,sha224-rsa,sha224-dsa,sha1-ecdsa,sha1-rsa,sha1-dsa";

        private string alpnProtocols = "";

        private string negotiatedAlpn = "";

        private int ephemeralKeySize = 2048;

        private string tls12SupportedGroups = "ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1";

        private bool strictVersionCheck = true;

        private string clientCertificatePassword = "";

        private string ocspUrl = "";

        private string keyLogPath = "";

        private string remoteSignatureScheme = "";

        private string localSignatureScheme = "";

        private DigestOptions validationOptions = new DigestOptions();

        private Runtime2.ObjectList offeredVersions = new Runtime2.ObjectList();

        /// <summary>
        /// Suites sent in the last hello; the server's choice must be one of them.
        /// </summary>
        private int[] offeredCipherSuites = new int[0];

        private string tls13SignatureAlgorithms = "rsa_pss_sha256,rsa_pss_sha384,rsa_pss_sha512,rsa_pkcs1_sha256,rsa_pkcs1_sha384,rsa_pkcs1_sha512,ecdsa_secp256r1_sha256,ecdsa_secp384r1_sha384,ecdsa_secp521r1_sha512,ed25519,ed448";

        private string tls13SupportedGroups = "ecdhe_x25519,ecdhe_x448,ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1,ffdhe_2048,ffdhe_3072,ffdhe_4096,ffdhe_6144,ffdhe_8192";

        private string keyShareGroups = "ecdhe_x25519,ecdhe_secp256r1,ecdhe_secp384r1,ffdhe_2048,ffdhe_3072";

        /// <summary>
        /// Key pairs generated for the last ClientHello; ProcessServerHello picks the one matching
        /// the server's group.
        /// </summary>
        private Runtime2.ObjectList keyShares = new Runtime2.ObjectList();

        private Runtime2.ObjectList offeredGroups = new Runtime2.ObjectList();

        /// <summary>
        /// Binder placed in the pre_shared_key extension; PreparePsk sets it.
        /// </summary>
        private byte[] pskBinder = ConnectionDefaults.EmptyBytes;

        /// <summary>
        /// Index of the PSK identity the server accepted, or -1; SendServerHello writes it when it
        /// is at least 0.
        /// </summary>
        private int selectedPskIndex = -1;

        /// <summary>
        /// Secret from the accepted ticket, used by DeriveHandshakeSecrets to derive the PSK when
        /// resuming.
        /// </summary>
        private byte[] resumptionSecret = ConnectionDefaults.EmptyBytes;

        private byte[] ticketNonce = ConnectionDefaults.EmptyBytes;

        private byte[] extraHandshakeData = ConnectionDefaults.EmptyBytes;

        private string sniHostName = "";

        private Hashtable negotiatedParameters = new Hashtable(6);

        /// <summary>
        /// Last Finished verify data on each side, sent in renegotiation_info and checked against a
        /// renegotiating ClientHello.
        /// </summary>
        private byte[] clientVerifyData = ConnectionDefaults.EmptyBytes;

        private byte[] serverVerifyData = ConnectionDefaults.EmptyBytes;

        private bool verifyCertificateChain = true;
    }
}
