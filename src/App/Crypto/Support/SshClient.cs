/*
 * Runs the client side of an SSH session on top of `SshTransport`. `ConnectToHost` and
 * `ChangeConnection(true)` call `EstablishSession`, whose base handshake drives key exchange
 * through `SendKexInitRequest` and `HandleKeyExchangeMessage` into `VerifyServerHostKey`.
 * `AuthenticateUser` then works through the server's method list until the server reports success
 * or no method is left. Host key acceptance combines the expected key, accepted fingerprints, a
 * trusted CA key, X.509 chain checks and the `OnHostKeyVerify` callback, and the first key seen in
 * a session is pinned for later key exchanges. Settings arrive by name through `ProcessOption`,
 * and reconnection runs from `HandleTimeout` through `RetryReconnect` and `AttemptReconnect` under
 * `TransportLock`, sharing key-exchange fields such as `KeyExchangeState` and
 * `NegotiatedKexAlgorithm` with the base class. Transport callbacks are passed on to an
 * `ISshEventHandler` and an `ISshPromptHandler` taken from the owner or from `SetHandlers`.
 */
using System;
using KeyMaterial = Sftp.CertificateHandle2;
using _jYc = Sftp.IHandleBase;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace App.Crypto.Support
{
    /// <summary>
    /// Connects through `ConnectToHost`, reconnects through `AttemptReconnect` and disconnects
    /// through `Disconnect`, and all three run `ChangeConnection` under `TransportLock`, so a
    /// caller on another thread waits instead of interleaving with a handshake or a close sequence.
    /// </summary>
    internal class SshClient : SshTransport
    {
        /// <summary>
        /// Passed to `FindWindow` as both the window class and the window title. A zero handle
        /// means no agent window exists; `AuthenticateUser` then treats the agent as unavailable,
        /// and `AuthenticateWithPageant` turns that case into an error.
        /// </summary>
        private const string PageantWindowName = "Pageant";
        /// <summary>
        /// Size in bytes (8 * 1024 = 8192) of each shared mapping created for an agent request, and
        /// of each view mapped from it to write the request or read the reply.
        /// </summary>
        private const int AgentMaxMessageLength = 8 * 1024;
        /// <summary>
        /// Window message id passed to `SendMessage` together with a `CopyDataStruct` that carries
        /// the name of the mapping holding the request.
        /// </summary>
        private const int WmCopyData = 74;
        /// <summary>
        /// Stored in `CopyDataStruct.DataId` with each agent request. In a 32-bit process the value
        /// goes through an unchecked `int` cast, because `IntPtr` is only 32 bits wide there.
        /// </summary>
        private const long AgentCopyDataId = 2152616122L;
        /// <summary>
        /// Request code written at offset 4 of the mapping to ask the agent for its list of keys.
        /// </summary>
        private const byte AgentRequestIdentities = 11;
        /// <summary>
        /// Reply code expected at offset 4 after an identities request. Any other byte there is
        /// reported as no response from the agent.
        /// </summary>
        private const byte AgentIdentitiesAnswer = 12;
        /// <summary>
        /// Request code written at offset 4 to ask the agent to sign the authentication data with
        /// one of its keys.
        /// </summary>
        private const byte AgentSignRequest = 13;
        /// <summary>
        /// Reply code expected at offset 4 after a sign request; the signature length follows at
        /// offset 5.
        /// </summary>
        private const byte AgentSignResponse = 14;
        private const int FileMapWrite = 2; // FILE_MAP_WRITE
        private const int FileMapRead = 4; // FILE_MAP_READ
        private const int PageReadOnly = 2; // PAGE_READONLY
        private const int PageReadWrite = 4; // PAGE_READWRITE
        /// <summary>
        /// Thrown by `VerifyServerHostKey` when the first host key of a session is not accepted, or
        /// when a later key exchange presents a different key.
        /// </summary>
        public const int ErrorHostKeyRejected = 1030;
        /// <summary>
        /// Thrown when `VerifyHostKeySignature` rejects the server's signature over the exchange
        /// hash.
        /// </summary>
        public const int ErrorHostKeyVerify = 1031;
        /// <summary>
        /// Code used for authentication failures thrown by `AuthenticateUser` and
        /// `SelectSignatureAlgorithm`, and for type-64 messages that `HandleUserAuthMessage`
        /// reports through `OnErrorRaised`.
        /// </summary>
        public const int ErrorAuthFailed = 1032;
        /// <summary>
        /// Thrown when a request sent by `SendPtyRequest` or `SendChannelRequest` gets a failure
        /// reply.
        /// </summary>
        public const int ErrorChannelRequestFailed = 1033;
        public const int ErrorGenericFailure = 1035;
        /// <summary>
        /// Wraps any exception from `EstablishSession` that is not a `CacheFormatException`, and
        /// prefixes its text with "SSH connection failed: ".
        /// </summary>
        public const int ErrorConnectFailed = 1036;
        /// <summary>
        /// Raised through `OnErrorRaised` when `RetryReconnect` uses up a positive `MaxRetryCount`
        /// and no session has come up.
        /// </summary>
        public const int ErrorReconnectStopped = 1037;
        /// <summary>
        /// Used when the ECDH shared secret cannot be computed, when the fallback Diffie-Hellman
        /// derivation fails, and when `SendEcdhInitRequest` hits a cryptographic exception.
        /// </summary>
        public const int ErrorKeyExchangeFailed = 1038;
        public const int StateNone = 0;
        public const int StateInitial = 1;
        public const int StateGroupRequested = 2;
        public const int StateGroupReceived = 3;
        public const int StateKexReply = 4;
        public const int StateKexComplete = 5;
        public const int StateNewKeys = 6;
        public const int StateGroupReply = 7;
        public const int StateFailed = 8;
        public const int HostKeyModeNone = 0;
        public const int HostKeyModeFull = 1;
        public const int HostKeyModeCert = 2;
        public const int LogLevelNone = 0;
        public const int LogLevelDebug = 5;
        public const int OptionOff = 0;
        public const int OptionOn = 1;
        public const int OptionAuto = 2;
        public const int ModeDisabled = 0;
        public const int ModeEnabled = 1;
        /// <summary>
        /// `AuthenticateUser` treats the `_pageantAuth` values as follows. 0 never looks for the
        /// agent window. 1 uses the agent only when no client key is set and the window exists, and
        /// moves on to other methods if the agent fails. 2 uses the agent whenever public key is
        /// tried and rethrows its failure.
        /// </summary>
        public const int PageantOff = 0;
        public const int PageantOnly = 1;
        public const int PageantAlways = 2;

        /// <summary>
        /// Comma-separated fingerprints that accept the first host key of a session. Each is
        /// compared case-insensitively with the fingerprint in `_fingerprintHashAlgorithm`, and
        /// then with the fingerprints in the other two of SHA256, SHA1 and MD5.
        /// </summary>
        private string _acceptedFingerprints = "";
        /// <summary>
        /// CA public key in the three-field text form read by `ParseSignedCert`. A certificate host
        /// key is accepted when its CA blob equals the decoded bytes of this key. A non-empty value
        /// also moves the RSA certificate algorithm to the front of the host key algorithm list.
        /// </summary>
        private string _serverCaKey = "";
        /// <summary>
        /// Certificate text in the same three-field form. When it is set and no local signer is
        /// available, its algorithm and decoded blob are offered for public-key authentication
        /// instead of the result of `SelectSignatureAlgorithm`.
        /// </summary>
        private string _signedSshCert = ""; //SignedSSHCert
        private string _userName = "";
        private string _password = "";
        /// <summary>
        /// Pattern compared through `PathMatcher.IsMatch` with each lower-cased, trimmed
        /// keyboard-interactive prompt. A match pre-fills the answer with `_password` before
        /// `OnInteractivePrompt` runs.
        /// </summary>
        private string _passwordPrompt = "";
        /// <summary>
        /// When set, the first host key of a session starts out accepted only if its public key
        /// equals this key's, which overrides `_acceptAnyServerCert`. If either public key is null,
        /// the initial value stays as it was.
        /// </summary>
        private KeyMaterial _expectedHostKey;
        /// <summary>
        /// Initial acceptance of the first host key. The expected key, the fingerprints, the CA
        /// key, the X.509 chain check and the callback are applied on top of it.
        /// </summary>
        private bool _acceptAnyServerCert;
        /// <summary>
        /// Key pinned at the first key exchange of a session. `EstablishSession` clears it, and
        /// every later key exchange must present an equal public key or fails with
        /// `ErrorHostKeyRejected`.
        /// </summary>
        private KeyMaterial _serverHostKey;
        /// <summary>
        /// Authentication mode. Value 5 also enables the GSSAPI-with-MIC method, and value 6
        /// replaces the method loop with the custom exchange through `OnCustomAuthentication`.
        /// Other values, such as the default 2, use only the remaining methods.
        /// </summary>
        private int _authMode = 2;
        /// <summary>
        /// When true, the first request names the method "none" to obtain the server's method list.
        /// When false, it writes an empty method name followed by a false flag.
        /// </summary>
        private bool _useNone = true;
        /// <summary>
        /// When true, each attempted method is marked in the `tried` slots of `AuthenticateUser` so
        /// it is not offered again after a failure. When false, a method can be repeated on later
        /// passes.
        /// </summary>
        private bool _doNotRepeatAuthMethods = true;
        // Kerberos properties.
        private string _kerberosRealm; // Kerberos Realm.
        /// <summary>
        /// Passed as the delegation flag to every `TryNegotiateToken` call, both in GSS key
        /// exchange and in GSSAPI-with-MIC authentication.
        /// </summary>
        private bool _kerberosDelegation = true;

        /// <summary>
        /// When true, a failure reply to a signed public-key request whose final byte (the
        /// partial-success flag) is 0 is replaced with a synthesized success message.
        /// </summary>
        private bool _allowRejectedSignature;
        /// <summary>
        /// Numeric selection that `KeyExchangeNames.GetMechanismOids` turns into the list of OIDs
        /// offered in GSSAPI-with-MIC authentication.
        /// </summary>
        private int _gssapiMechanisms;
        private int _pageantAuth;
        /// <summary>
        /// When true, a complete failure lets password authentication run once more with a fresh
        /// prompt, and then lets keyboard-interactive run if it is still untried.
        /// </summary>
        private bool _fallbackKeyboardAuth;
        /// <summary>
        /// When true, `ChangeConnection(false)` keeps processing events until the server ends the
        /// session, instead of closing the transport itself.
        /// </summary>
        private bool _waitForServerDisconnect;
        /// <summary>
        /// True only while `ChangeConnection(false)` sends channel closes and the disconnect
        /// message. The enclosing finally block clears it even when that sequence throws.
        /// </summary>
        protected internal bool loggingOff;
        /// <summary>
        /// When true, a failure moves on to any remaining eligible method instead of ending
        /// authentication with an error.
        /// </summary>
        private bool _tryAllAuthMethods;
        /// <summary>
        /// When true, password authentication is eligible even when `_password` is empty, and the
        /// password is obtained through `OnInteractivePrompt` each time the method is tried.
        /// </summary>
        private bool _fallbackPasswordAuth;
        /// <summary>
        /// When true, and a timeout is configured, `ChangeConnection(false)` waits for open
        /// channels to close before it finishes.
        /// </summary>
        private bool _waitForChannelClose = true;

        /// <summary>
        /// 0 disables automatic retries. Any positive value lets `HandleTimeout` start
        /// `RetryReconnect`. The value 2 also makes `ConnectToHost` mark reconnection active even
        /// when the first connect fails.
        /// </summary>
        private int _autoReconnect;
        /// <summary>
        /// Retry limit for `RetryReconnect`. A value of 0 or less means no limit, which
        /// `AttemptReconnect` reports to `OnRetryCheck` as -1 remaining attempts.
        /// </summary>
        private int _maxRetryCount;
        /// <summary>
        /// Seconds between retries. `RetryReconnect` multiplies the value by 1000, so the default 5
        /// delays the next attempt by 5000 milliseconds.
        /// </summary>
        private int _retryInterval = 5;
        /// <summary>
        /// Set to the server host key only for the duration of the `OnHostKeyVerify` call, so the
        /// `SSHFingerPrint*` options return values only when read from inside that callback.
        /// </summary>
        private KeyMaterial _fingerprintKey;
        /// <summary>
        /// Millisecond timestamp from `CurrentMillis`; before this time `RetryReconnect` does
        /// nothing.
        /// </summary>
        private long _nextRetryTime;
        /// <summary>
        /// Failed reconnect attempts since the last success. It is reset to 0 on success and when
        /// the host key is rejected.
        /// </summary>
        private int _retryAttempt;
        /// <summary>
        /// Whether timeouts may trigger reconnection. It is set after a successful connect and
        /// cleared on disconnect, on cancellation, on host key rejection and when the retry limit
        /// is reached.
        /// </summary>
        private bool _reconnectActive;
        /// <summary>
        /// Hash used for the fingerprint passed to `OnHostKeyVerify`, and the first one tried
        /// against `_acceptedFingerprints`.
        /// </summary>
        private string _fingerprintHashAlgorithm = "SHA256";
        /// <summary>
        /// Re-entrancy guard: true while `RetryReconnect` runs `AttemptReconnect`, so a timeout
        /// raised inside the reconnect is not turned into another retry.
        /// </summary>
        bool _reconnecting;

        /// <summary>
        /// Latest output token from the GSS key-exchange context, sent in the init message and in
        /// continue messages.
        /// </summary>
        private byte[] _gssToken;
        /// <summary>
        /// Latest token received from the server during GSS key exchange. It is null until the
        /// server sends one, and it is fed into the next negotiation step.
        /// </summary>
        private byte[] _gssServerToken;
        /// <summary>
        /// Context for GSS key exchange. `InitializeGssKeyExchange` replaces it on each call, and
        /// `SignGssKeyExchange` later signs with whichever context is current.
        /// </summary>
        private GssContext _gssContext = new GssContext();
        /// <summary>
        /// Service principal chosen by `InitializeGssKeyExchange`, reused when the server's final
        /// token completes the context.
        /// </summary>
        private string _gssPrincipal;
        /// <summary>
        /// Receives prompts, host key decisions, custom authentication data and log messages. When
        /// it is null those calls do nothing, and callers keep their default answers.
        /// </summary>
        private ISshPromptHandler _promptHandler;
        /// <summary>
        /// Receives connection, channel, error and signature events. When it is null those events
        /// are dropped.
        /// </summary>
        private ISshEventHandler _eventHandler;


        /// <summary>
        /// Passes null as the base constructor's second argument. The owner becomes the event
        /// handler, the prompt handler or both, depending on which interfaces it implements.
        /// </summary>
        public SshClient(object owner, object context) :
            base(owner, null, context)
        {
            if (owner is ISshEventHandler)
            {
                _eventHandler = (ISshEventHandler)owner;
            }
            if (owner is ISshPromptHandler)
            {
                _promptHandler = (ISshPromptHandler)owner;
            }
            // `ResetSession` also runs this method, so these defaults are what a reset restores.
            InitializeDefaults();
        }
        /// <summary>
        /// Restores credentials, host key settings, Kerberos options, the signature flag, the GSS
        /// mechanism choice and reconnection state. `_pageantAuth`, the fallback and wait flags,
        /// `_tryAllAuthMethods`, `_fingerprintHashAlgorithm` and the GSS token fields are left as
        /// they are, so they survive a reset.
        /// </summary>
        private void InitializeDefaults()
        {
            _expectedHostKey = null;
            _acceptAnyServerCert = false;

            _acceptedFingerprints = "";
            _serverCaKey = "";
            _signedSshCert = "";
            _userName = "";
            _password = "";
            _serverHostKey = null;
            _passwordPrompt = "";

            _authMode = 2;
            _useNone = true;
            _doNotRepeatAuthMethods = true;

            _kerberosRealm = null;
            _kerberosDelegation = true;

            _allowRejectedSignature = false;
            _gssapiMechanisms = 0;

            _autoReconnect = 0;
            _maxRetryCount = 0;
            _retryInterval = 5;
            _nextRetryTime = 0;
            _retryAttempt = 0;
            _reconnectActive = false;
            _reconnecting = false;

            // Client identification string; the `ClientSSHVersion` option can read or replace it
            // later.
            SetClientVersion("SSH-2.0-IPWorks SSH Client 2022");
            // Preferred group size in bits, sent in the group-exchange request; the
            // `PreferredDHGroupBits` option replaces it with a validated value.
            preferredDhGroupBits = 2048;
        }
        /// <summary>
        /// A handler that implements only one interface replaces only that handler and leaves the
        /// other as it was. The base class still receives the object.
        /// </summary>
        public override void SetHandlers(object handler)
        {
            if (handler is ISshEventHandler)
            {
                _eventHandler = (ISshEventHandler)handler;
            }
            if (handler is ISshPromptHandler)
            {
                _promptHandler = (ISshPromptHandler)handler;
            }
            base.SetHandlers(handler);
        }

        /// <summary>
        /// After this call, events are dropped and prompts keep their callers' defaults. For
        /// example, `OnHostKeyVerify` leaves acceptance as computed from the settings alone.
        /// </summary>
        public override void ReleaseHandlers()
        {
            _eventHandler = null;
            _promptHandler = null;
            base.ReleaseHandlers();
        }
        /// <summary>
        /// `LoggedIn` is set at the end of `AuthenticateUser` and cleared by `OnConnectionClosed`.
        /// </summary>
        public bool IsAuthenticated()
        {
            return LoggedIn;
        }

        public int GetAutoReconnect()
        {
            return _autoReconnect;
        }

        public int GetMaxRetryCount()
        {
            return _maxRetryCount;
        }

        public int GetRetryInterval()
        {
            return _retryInterval;
        }
        public KeyMaterial GetExpectedHostKey()
        {
            return _expectedHostKey;
        }
        public bool GetAcceptAnyServerCert()
        {
            return _acceptAnyServerCert;
        }


        public string GetUserName()
        {
            return _userName;
        }

        public string GetPassword()
        {
            return _password;
        }

        public int GetAuthMode()
        {
            return _authMode;
        }

        public int GetGssapiMechanisms()
        {
            return _gssapiMechanisms;
        }
        public string GetServerCaKey()
        {
            return _serverCaKey;
        }

        public void SetAutoReconnect(int value)
        {
            _autoReconnect = value;
        }

        public void SetMaxRetryCount(int value)
        {
            _maxRetryCount = value;
        }
        public void SetRetryInterval(int value)
        {
            _retryInterval = value;
        }
        /// <summary>
        /// Consulted only at the first key exchange of a session, in `VerifyServerHostKey`.
        /// </summary>
        public void SetExpectedHostKey(KeyMaterial key)
        {
            _expectedHostKey = key;
        }
        public void SetAcceptAnyServerCert(bool value)
        {
            _acceptAnyServerCert = value;
        }
        public void SetUserName(string value)
        {
            _userName = value;
        }

        public void SetPassword(string value)
        {
            _password = value;
        }

        public void SetAuthMode(int mode)
        {
            // GSSAPI with MIC (mode 5) is allowed only where `EmptyData.IsWindows` holds.
            if (!EmptyData.IsWindows() && mode == 5)
            {
                throw new CacheFormatException(NotSupportedError, "GSSAPIWithMic mode is not supported on this operating system.");
            }
            _authMode = mode;
        }

        public void SetGssapiMechanisms(int value)
        {
            _gssapiMechanisms = value;
        }

        /// <summary>
        /// Stores the CA key and rebuilds the host key algorithm list. The RSA certificate
        /// algorithm goes first when the key is non-empty and is removed otherwise, and the other
        /// entries keep their order.
        /// </summary>
        public void SetServerCaKey(string caKey)
        {
            _serverCaKey = caKey;
            string[] algorithms = GetHostKeyAlgorithmList();
            ArrayHelpers.ObjectList list = new ArrayHelpers.ObjectList();
            if (!TextUtilities.IsNullOrEmptyString(caKey))
            {
                list.Add("ssh-rsa-cert-v01@openssh.com");
            }
            for (int i = 0; i < algorithms.Length; i++)
            {
                string s = algorithms[i];
                // The comparison ignores case, so any spelling of the certificate name already in
                // the list is dropped and the name cannot appear twice.
                if (!TextUtilities.EqualsIgnoreCase(s, "ssh-rsa-cert-v01@openssh.com"))
                {
                    list.Add(algorithms[i]);
                }
            }
            // Copies the list back into a string array, which is the form
            // `SetHostKeyAlgorithmList` takes.
            algorithms = new string[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                algorithms[i] = (string)list[i];
            }
            SetHostKeyAlgorithmList(algorithms);
        }

        public void SetFingerprintHashAlgorithm(string algorithm)
        {
            _fingerprintHashAlgorithm = algorithm;
        }

        public string GetFingerprintHashAlgorithm()
        {
            return _fingerprintHashAlgorithm;
        }

        public override void ResetSession()
        {
            base.ResetSession();
            InitializeDefaults();
        }
        /// <summary>
        /// Hook called after `AttemptReconnect` brings the session back; it does nothing here.
        /// </summary>
        protected internal virtual void OnReconnected() { }
        /// <summary>
        /// Hook called with the error code, text, attempt number and remaining count when a
        /// reconnect attempt fails; it does nothing here.
        /// </summary>
        protected internal virtual void OnReconnectFailed(int code, string description, int attempt, int remaining) { }
        /// <summary>
        /// Makes one reconnect attempt. It returns at once if a session exists, lets `OnRetryCheck`
        /// cancel, and then connects under `TransportLock`. Failures are reported and rethrown so
        /// `RetryReconnect` can count them.
        /// </summary>
        protected internal virtual void AttemptReconnect()
        {
            if (IsSessionEstablished())
            {
                return;
            }
            bool[] cancel = new bool[1];
            // Example: a `MaxRetryCount` of 3 with `_retryAttempt` 0 gives 3 - 0 - 1 = 2 remaining
            // attempts; a limit of 0 gives -1.
            int remaining = GetMaxRetryCount() <= 0 ? -1 : GetMaxRetryCount() - _retryAttempt - 1;
            OnRetryCheck(GetRemoteHost(), GetRemotePort(), _retryAttempt + 1, remaining, GetMaxRetryCount(), GetRetryInterval(), 0, 0, cancel);
            // Cancellation ends automatic reconnection entirely, not just this attempt.
            // `RetryReconnect` still advances `_nextRetryTime` afterwards.
            if (cancel[0])
            {
                _reconnectActive = false;
                return;
            }
            lock (TransportLock)
            {
                try
                {
                    // Because of the session check above, `ChangeConnection` does not reach its
                    // already-connected error here.
                    ChangeConnection(true);
                    if (IsSessionEstablished())
                    {
                        // A successful reconnect starts the failure count over before the hook
                        // runs.
                        _retryAttempt = 0;
                        OnReconnected();
                    }
                }
                catch (Exception ex)
                {
                    // Errors are reported only when no session came up. An exception thrown after
                    // the session is established is rethrown without events.
                    if (!IsSessionEstablished())
                    {
                        OnErrorRaised(CacheFormatException.GetErrorCode(ex), CacheFormatException.GetMessage(ex));
                        OnReconnectFailed(CacheFormatException.GetErrorCode(ex), CacheFormatException.GetMessage(ex), _retryAttempt + 1, remaining);
                    }
                    // Rethrown wrapped, so `RetryReconnect` sees both the failure and its code.
                    throw new CacheFormatException(ex);
                }
            }
        }

        /// <summary>
        /// Makes at most one reconnect attempt per call. It skips the attempt while another
        /// reconnect runs, once a positive retry limit is used up, and before `_nextRetryTime`.
        /// </summary>
        protected internal virtual void RetryReconnect()
        {
            if (_reconnecting)
            {
                return;
            }

            // Example: with a limit of 3 and 3 failures so far, no further attempt is made until
            // the counter is reset.
            if (GetMaxRetryCount() > 0 && _retryAttempt >= GetMaxRetryCount())
            {
                return;
            }
            // Example: after a failure at time T with `_retryInterval` 5, every call before T +
            // 5000 returns here.
            if (ArrayHelpers.ByteBuffer.CurrentMillis() < _nextRetryTime)
            {
                return;
            }
            try
            {
                // Set before the attempt, so a timeout raised inside it takes the non-retry branch
                // of `HandleTimeout`.
                _reconnecting = true;
                AttemptReconnect();
                // Also reached when `AttemptReconnect` returned early, either because a session
                // exists or because `OnRetryCheck` cancelled.
                _retryAttempt = 0;
            }
            catch (Exception e)
            {
                // Counted before the host-key check, which then resets the counter.
                _retryAttempt++;
                // An error with code `HostKeyRejectedError` ends automatic reconnection for good and resets the
                // counter.
                if (e is CacheFormatException && ((CacheFormatException)e).GetCode() == HostKeyRejectedError)
                {
                    _reconnectActive = false;
                    _retryAttempt = 0;
                }
            }
            finally
            {
                // Example: with a limit of 2, the second failure makes `_retryAttempt` 2.
                // Reconnection is then switched off, and `ErrorReconnectStopped` is raised if the
                // session is still down.
                if (_reconnectActive && GetMaxRetryCount() > 0 && _retryAttempt >= GetMaxRetryCount())
                {
                    _reconnectActive = false;
                    if (!IsSessionEstablished())
                    {
                        OnErrorRaised(ErrorReconnectStopped, "Reconnection attempts stopped. MaxRetryCount reached.");
                    }
                }
                // Runs after success, failure and cancellation alike, so every path spaces the
                // next attempt by `_retryInterval` seconds.
                _nextRetryTime = ArrayHelpers.ByteBuffer.CurrentMillis() + _retryInterval * 1000;
                _reconnecting = false;
            }
        }


        /// <summary>
        /// Lets the base class handle the timeout and captures any exception, so the method can
        /// choose between retrying and rethrowing.
        /// </summary>
        internal override void HandleTimeout(int timeout)
        {
            Exception ex = null;
            try
            {
                base.HandleTimeout(timeout);
            }
            catch (Exception e)
            {
                ex = e;
            }

            // With reconnection active, a timeout error is reported and the connection is torn
            // down (`TearDown`). A retry is then tried instead of rethrowing. Otherwise the error
            // propagates.
            if (!_reconnecting && _reconnectActive && GetAutoReconnect() > 0)
            {
                // A retry is attempted even when the base class raised nothing; `RetryReconnect`
                // itself decides whether the interval and the limit allow it.
                if (ex != null)
                {
                    OnErrorRaised(CacheFormatException.GetErrorCode(ex), CacheFormatException.GetMessage(ex));
                    TearDown();
                }
                // `RetryReconnect` runs under `TransportLock`, so it cannot overlap a connect or
                // disconnect running on another thread.
                lock (TransportLock)
                {
                    RetryReconnect();
                }
            }
            else
            {
                if (ex != null)
                {
                    // Without active reconnection, callers receive the failure wrapped in a
                    // `CacheFormatException`.
                    throw new CacheFormatException(ex);
                }
            }
        }
        /// <summary>
        /// Reads or writes one named setting. A bare name returns the current value as text. A name
        /// with a value stores the value and returns an empty string. Unknown names go to
        /// `base.ProcessOption`. Booleans are formatted as "True" or "False".
        /// </summary>
        protected internal override string ProcessOption(SettingAccessor setting)
        {
            if (setting.NameEquals("UseNone"))
            {
                if (setting.IsBareName())
                {
                    // Example: with `_useNone` true this returns "True".
                    return _useNone + "";
                }
                _useNone = setting.GetBoolValue();
            }
            else if (setting.NameEquals("AcceptAnyServerCert") || setting.NameEquals("SSHAcceptAnyServerHostKey"))
            {
                if (setting.IsBareName())
                {
                    return GetAcceptAnyServerCert() + "";
                }
                SetAcceptAnyServerCert(setting.GetBoolValue());
            }
            else if (setting.NameEquals("SSHAcceptServerHostKeyFingerPrint"))
            {
                if (setting.IsBareName())
                {
                    return _acceptedFingerprints;
                }
                // Stored as given; splitting and matching happen later in `VerifyServerHostKey`.
                _acceptedFingerprints = setting.GetValue();
            }
            else if (setting.NameEquals("SSHAcceptServerCAKey"))
            {
                if (setting.IsBareName())
                {
                    return GetServerCaKey();
                }
                // Goes through `SetServerCaKey`, so it also reorders the host key algorithm list.
                SetServerCaKey(setting.GetValue());
            }
            else if (setting.NameEquals("DoNotRepeatAuthMethods"))
            {
                if (setting.IsBareName())
                {
                    return _doNotRepeatAuthMethods + "";
                }
                _doNotRepeatAuthMethods = setting.GetBoolValue();
            }
            else if (setting.NameEquals("ClientSSHVersion") || setting.NameEquals("ClientSSHVersionString"))
            {
                if (setting.IsBareName())
                {
                    return GetClientVersion();
                }
                SetClientVersion(setting.GetValue());
            }
            else if ((setting.NameEquals("ServerSSHVersion") || setting.NameEquals("ServerSSHVersionString")) && setting.IsBareName())
            {
                // Only a bare query matches. An assignment to `ServerSSHVersion` fails this
                // condition and falls through to `base.ProcessOption`.
                return GetServerVersionString();
            }
            else if (setting.NameEquals("KerberosRealm"))
            {
                if (setting.IsBareName())
                {
                    // Returns null when no realm was set, because `InitializeDefaults` leaves the
                    // field null.
                    return _kerberosRealm;
                }
                _kerberosRealm = setting.GetRawValue();
            }
            else if (setting.NameEquals("KerberosDelegation"))
            {
                if (setting.IsBareName())
                {
                    return _kerberosDelegation + "";
                }
                _kerberosDelegation = setting.GetBoolValue();
            }
            else if (setting.NameEquals("GSSAPIMechanisms"))
            {
                if (setting.IsBareName())
                {
                    return GetGssapiMechanisms() + "";
                }
                SetGssapiMechanisms(setting.GetIntValue());
            }
            else if (setting.NameEquals("KerberosCacheCredentials"))
            {
                // The platform check comes before the bare-name check, so even reading this
                // setting throws where `EmptyData.IsWindows` is false.
                if (!EmptyData.IsWindows())
                {
                    throw new CacheFormatException(NotSupportedError, "KerberosCacheCredentials is not supported on this operating system.");
                }
                if (setting.IsBareName())
                {
                    return GssContext.IsCachingEnabled() + "";
                }
                GssContext.SetCachingEnabled(setting.GetBoolValue());
            }
            else if (setting.NameEquals("KerberosCacheExpiration"))
            {
                if (!EmptyData.IsWindows())
                {
                    throw new CacheFormatException(NotSupportedError, "KerberosCacheExpiration is not supported on this operating system.");
                }
                if (setting.IsBareName())
                {
                    return GssContext.GetCacheTtl() + "";
                }
                GssContext.SetCacheTtl(setting.GetIntValue());
            }
            else if (setting.NameEquals("KerberosReleaseCachedCredentials"))
            {
                if (!EmptyData.IsWindows())
                {
                    throw new CacheFormatException(NotSupportedError, "KerberosReleaseCachedCredentials is not supported on this operating system.");
                }
                // Has no query form: the name, with or without a value, clears expired cached
                // credentials and returns an empty string.
                GssContext.ClearExpiredCredentials();
            }
            else if (setting.NameEquals("PreferredDHGroupBits"))
            {
                if (setting.IsBareName())
                {
                    return preferredDhGroupBits + "";
                }
                // Stores whatever `KeyExchangeNames.ValidatePreferredGroupBits` returns for the
                // given number.
                preferredDhGroupBits = KeyExchangeNames.ValidatePreferredGroupBits(setting.GetIntValue());
            }
            else if (setting.NameEquals("MaxDHGroupBits"))
            {
                if (setting.IsBareName())
                {
                    return maxDhGroupBits + "";
                }
                // Stores whatever `KeyExchangeNames.ValidateMaxGroupBits` returns; the result is
                // sent as the largest acceptable group size.
                maxDhGroupBits = KeyExchangeNames.ValidateMaxGroupBits(setting.GetIntValue());
            }
            else if (setting.NameEquals("AllowRejectedSignature"))
            {
                if (setting.IsBareName())
                {
                    return _allowRejectedSignature + "";
                }
                _allowRejectedSignature = setting.GetBoolValue();
            }
            else if (setting.NameEquals("UpdateTerminalSize") && !setting.IsBareName())
            {
                // Expects "channel,width,height,usePixels". For example, "3,80,24,false" sends a
                // window change of 80 by 24 characters for channel 3. Any other number of parts is
                // ignored without an error.
                string[] parts = TextUtilities.Split(setting.GetValue(), ",");
                if (parts.Length == 4)
                {
                    // The pixel flag is true only for "true" in any letter case; any other text
                    // means character units.
                    SendWindowChange(FindChannel(parts[0]), (int)TextUtilities.ParseLong(parts[1]), (int)TextUtilities.ParseLong(parts[2]), CompareOrdinalIgnoreCase(parts[3], "true") == 0);
                }
            }
            else if (setting.NameEquals("SignedSSHCert"))
            {
                if (setting.IsBareName())
                {
                    // A null certificate reads back as an empty string.
                    return _signedSshCert != null ? _signedSshCert : "";
                }
                _signedSshCert = setting.GetValue();
            }
            else if (setting.NameEquals("SSHPubKeyAuthSigAlgorithms"))
            {
                if (setting.IsBareName())
                {
                    return GetPubKeyAlgorithms();
                }
                SetPubKeyAlgorithms(setting.GetValue());
            }
            else if (setting.NameEquals("PasswordPrompt"))
            {
                if (setting.IsBareName())
                {
                    return _passwordPrompt;
                }
                _passwordPrompt = setting.GetValue();
            }
            else if (setting.NameEquals("AutoReconnect"))
            {
                if (setting.IsBareName())
                {
                    return _autoReconnect + "";
                }
                // Takes effect at the next connect or timeout; the meaning of the values is given
                // at `_autoReconnect`.
                _autoReconnect = setting.GetIntValue();
            }
            else if (setting.NameEquals("MaxRetryCount"))
            {
                if (setting.IsBareName())
                {
                    return _maxRetryCount + "";
                }
                _maxRetryCount = setting.GetIntValue();
            }
            else if (setting.NameEquals("RetryInterval"))
            {
                if (setting.IsBareName())
                {
                    return _retryInterval + "";
                }
                _retryInterval = setting.GetIntValue();
            }
            else if (setting.NameEquals("SSHFingerprintHashAlgorithm"))
            {
                if (setting.IsBareName())
                {
                    return GetFingerprintHashAlgorithm();
                }
                SetFingerprintHashAlgorithm(setting.GetValue());
            }
            else if (setting.NameEquals("EnablePageantAuth"))
            {
                if (setting.IsBareName())
                {
                    return _pageantAuth + "";
                }

                // Enabling Pageant is rejected where `EmptyData.IsWindows` is false. Setting it to 0 is
                // always allowed.
                if (!EmptyData.IsWindows() && setting.GetIntValue() != 0)
                {
                    throw new CacheFormatException(NotSupportedError, "EnablePageantAuth is not supported on this operating system.");
                }
                // The value is not range-checked here; `AuthenticateUser` treats 0, 1 and 2
                // differently.
                _pageantAuth = setting.GetIntValue();
            }
            else if (setting.NameEquals("FallbackKeyboardAuth"))
            {
                if (setting.IsBareName())
                {
                    return _fallbackKeyboardAuth + "";
                }
                _fallbackKeyboardAuth = setting.GetBoolValue();
            }
            else if (setting.NameEquals("FallbackPasswordAuth"))
            {
                if (setting.IsBareName())
                {
                    return _fallbackPasswordAuth + "";
                }
                _fallbackPasswordAuth = setting.GetBoolValue();
            }
            else if (setting.NameEquals("WaitForServerDisconnect"))
            {
                if (setting.IsBareName())
                {
                    return _waitForServerDisconnect + "";
                }
                _waitForServerDisconnect = setting.GetBoolValue();
            }
            else if (setting.NameEquals("WaitForChannelClose"))
            {
                if (setting.IsBareName())
                {
                    return _waitForChannelClose + "";
                }
                _waitForChannelClose = setting.GetBoolValue();
            }
            else if (setting.NameEquals("TryAllAvailableAuthMethods"))
            {
                if (setting.IsBareName())
                {
                    return _tryAllAuthMethods + "";
                }
                _tryAllAuthMethods = setting.GetBoolValue();
            }
            else if (setting.NameEquals("SSHFingerPrintMD5") && setting.IsBareName())
            {
                // Outside `OnHostKeyVerify`, `_fingerprintKey` is null, so the query falls through
                // to the empty string at the end.
                if (_fingerprintKey != null)
                {
                    return _fingerprintKey.GetHashFingerprint("MD5");
                }
            }
            else if (setting.NameEquals("SSHFingerPrintSHA1") && setting.IsBareName())
            {
                if (_fingerprintKey != null)
                {
                    return _fingerprintKey.GetHashFingerprint("SHA1");
                }
            }
            else if (setting.NameEquals("SSHFingerPrintSHA256") && setting.IsBareName())
            {
                if (_fingerprintKey != null)
                {
                    return _fingerprintKey.GetHashFingerprint("SHA256");
                }
            }
            else if (setting.NameEquals("SendExtInfoC"))
            {
                if (setting.IsBareName())
                {
                    return _ve + "";
                }
                _ve = setting.GetBoolValue();
            }
            else
            {
                // Names not listed here go to the base class, as do the unmatched forms of
                // query-only names.
                return base.ProcessOption(setting);
            }
            // Setting branches, and fingerprint queries with no key available, return an empty
            // string.
            return "";
        }

        /// <summary>
        /// Sets the target and connects under `TransportLock`; the finally block runs whether or
        /// not the connect succeeded.
        /// </summary>
        public virtual void ConnectToHost(string host, int port)
        {
            lock (TransportLock)
            {
                try
                {
                    SetRemoteHost(host);
                    SetRemotePort(port);
                    ChangeConnection(true);
                }
                finally
                {
                    // With `AutoReconnect` 2, reconnection is armed even after a failed first
                    // connect, so later timeouts can retry it.
                    if (GetAutoReconnect() == 2)
                    {
                        _reconnectActive = true;
                    }
                    // The timeout clock is stopped after success and failure alike.
                    EndTimeoutClock();
                    AfterConnect();
                }
            }
        }

        /// <summary>
        /// `true` establishes a session and throws if one already exists. `false` closes channels,
        /// sends a disconnect message and then either waits for the server or closes locally.
        /// `false` with no session does nothing.
        /// </summary>
        public override void ChangeConnection(bool connect)
        {
            lock (TransportLock)
            {
                if (connect)
                {
                    if (IsSessionEstablished())
                    {
                        string message = "Already connected. If you want to reconnect, close the current connection first.";
                        throw new CacheFormatException(104, message);
                    }
                    try
                    {
                        // Reconnection is armed only after the whole handshake, including user
                        // authentication, has succeeded.
                        EstablishSession();
                        _reconnectActive = true;
                    }
                    catch (Exception e)
                    {
                        // A failed session is torn down before the error is examined. An error
                        // with code `ReconnectStoppedError` makes the connect start over.
                        base.ChangeConnection(false);
                        if (e is CacheFormatException)
                        {
                            if (connect && ((CacheFormatException)e).GetCode() == ReconnectStoppedError)
                            {
                                // The nested call re-enters `TransportLock` on the same thread,
                                // which C# `lock` allows, and starts a fresh `EstablishSession`.
                                ChangeConnection(connect);
                                return;
                            }
                            // Other coded errors are rethrown wrapped, keeping their code.
                            throw new CacheFormatException(e);
                        }

                        string text = "SSH connection failed: " + CacheFormatException.GetMessage(e);
                        // Example: an exception with message "X" becomes `ErrorConnectFailed` with
                        // the text "SSH connection failed: X".
                        throw new CacheFormatException(e, ErrorConnectFailed, text);

                    }
                }
                else
                {
                    if (IsSessionEstablished())
                    {
                        BeforeDisconnect();
                        // Cleared first, so timeouts during the close sequence are not treated as
                        // a reason to reconnect.
                        _reconnectActive = false;
                        loggingOff = true;
                        try
                        {
                            // A close is sent on each channel, with its errors ignored, so one
                            // failing channel does not stop the disconnect.
                            Hashtable channels = GetChannelTable();
                            IEnumerator keys = ThreadHelper.DictionaryKeys(channels);
                            while (keys.MoveNext())
                            {
                                string key = (string)keys.Current;
                                try
                                {
                                    ((SshClientChannel)ThreadHelper.SyncedGet(channels, key)).SendClose();
                                }
                                catch (Exception)
                                {
                                }
                            }
                            // Sent after the channel closes, so the server receives them before
                            // the disconnect.
                            SendDisconnect(11, "logoff");
                            // The timeout clock runs only when a timeout is configured and at
                            // least one wait is requested; it bounds the wait loops below.
                            bool waitForClose = HasTimeout && (_waitForChannelClose || _waitForServerDisconnect);
                            try
                            {
                                if (waitForClose)
                                {
                                    BeginTimeoutClock();
                                }
                                if (_waitForChannelClose)
                                {
                                    // Processes events until the channel table empties or the
                                    // session ends.
                                    while (IsSessionEstablished() && ThreadHelper.DictionaryCount(channels) > 0)
                                    {
                                        ProcessEvents();
                                    }
                                }
                            }
                            finally
                            {
                                // Cleared in a finally block, so no channel entries outlive the
                                // disconnect even when waiting throws.
                                channels.Clear();
                                // Either waits for the server to end the session, or closes the
                                // transport through the base class.
                                if (_waitForServerDisconnect)
                                {
                                    while (IsSessionEstablished())
                                    {
                                        ProcessEvents();
                                    }
                                }
                                else
                                {
                                    base.ChangeConnection(false);
                                }
                                if (waitForClose)
                                {
                                    EndTimeoutClock();
                                }
                            }
                        }
                        finally
                        {
                            loggingOff = false;
                        }
                    }
                }
            }
        }

        private void BeforeDisconnect()
        {

        }
        /// <summary>
        /// Prepares a fresh session in order: the old transport is torn down, the pinned host key
        /// and the server signature list are cleared, the first key exchange is flagged, and then
        /// the base handshake and user authentication for "ssh-connection" run.
        /// </summary>
        protected internal override void EstablishSession()
        {
            TearDown();
            // Cleared so that the first key exchange goes through full acceptance in
            // `VerifyServerHostKey` rather than the key comparison used for renegotiation.
            _serverHostKey = null;
            SetServerSignatureAlgorithms(EmptyData.EmptyString);
            SetFirstKex(true);
            base.ClearSessionState(true, true);
            base.EstablishSession();
            // Runs inside the connect, so a failed login makes `ChangeConnection` tear the session
            // down and throw.
            AuthenticateUser("ssh-connection");
            EndTimeoutClock();
        }

        private void AfterConnect()
        {

        }
        public virtual void Disconnect()
        {
            ChangeConnection(false);
        }

        /// <summary>
        /// Closes the transport directly, without the channel closes and the disconnect message
        /// that `Disconnect` sends.
        /// </summary>
        public void Shutdown()
        {
            CloseTransport();
        }

        /// <summary>
        /// Returns the new channel's local id as decimal text; `RequestPseudoTerminal` and
        /// `StartChannelService` resolve such text through `FindChannel`.
        /// </summary>
        public string OpenChannelName(string channelType)
        {
            SshClientChannel channel = OpenChannelWithData(channelType, null);
            return channel.GetLocalChannelId() + "";
        }
        public string OpenExtendedChannelName(string host, int port, string originHost, int originPort)
        {
            SshClientChannel channel = OpenDirectTcpipChannel(host, port, originHost, originPort);
            return channel.GetLocalChannelId() + "";
        }
        public void RequestPseudoTerminal(string channelId, string terminalType, int width, int height, bool usePixels, string modes)
        {
            SendPtyRequest(FindChannel(channelId), terminalType, width, height, usePixels, modes);
        }

        public void StartChannelService(string channelId, string requestType, string parameter)
        {
            SendChannelRequest(FindChannel(channelId), requestType, parameter);
        }

        /// <summary>
        /// Puts credentials, host key settings, local and remote endpoints, the client key, the
        /// cipher list and the firewall back to fixed values; the remote port becomes 22.
        /// </summary>
        protected internal void ResetConnectionSettings()
        {
            _userName = "";
            _password = "";
            _serverHostKey = null;
            _authMode = 2;

            _expectedHostKey = null;

            SetLocalPort(0);
            SetLocalHost("");
            SetRemoteHost("");
            SetRemotePort(22);
            SetClientKey(null);
            SetCiphers("aes256-cbc,3des-cbc,aes256-ctr");
            SetFirewall(null);
        }

        /// <summary>
        /// Only resets the remote port to 22.
        /// </summary>
        protected internal override void OpenTransportPort()
        {
            SetRemotePort(22);
        }

        /// <summary>
        /// Defers to `SshTransport.ChooseAlgorithm` for each negotiated list.
        /// </summary>
        protected internal override string CombineAlgorithms(string[] clientAlgorithms, string[] serverAlgorithms)
        {
            return SshTransport.ChooseAlgorithm(clientAlgorithms, serverAlgorithms);
        }
        public override void SetClientDhPublic(BigIntegerValue value)
        {
            clientDhPublic = value;
        }

        public override void SetServerDhPublic(BigIntegerValue value)
        {
            serverDhPublic = value;
        }
        public override void SetClientEcdhPublic(byte[] value)
        {
            clientEcdhPublicKey = value;
        }
        /// <summary>
        /// Stores the server's ECDH public value in `serverEcdhPublicKey`; both the plain reply
        /// handler and the GSS reply handler call it with the server's blob.
        /// </summary>
        public override void SetEcdhPublicKey(byte[] value)
        {
            serverEcdhPublicKey = value;
        }

        /// <summary>
        /// Computes the shared secret when `EmptyData.FipsMode` holds. ECDH goes through
        /// `CryptoHelper.ComputeEcdhSharedSecret`. Otherwise
        /// `DiffieHellmanAgreement.DeriveSecretFromParties` combines both public values, the
        /// private exponent, the prime and the generator.
        /// </summary>
        private void ComputeSharedSecretFallback()
        {
            if (KeyExchangeNames.IsEcdh(NegotiatedKexAlgorithm))
            {
                byte[] sharedSecret = null;
                AsnKeyBuilder serverKey = new AsnKeyBuilder(ecdhKeyPair.CurveId, serverEcdhPublicKey);
                try
                {
                    sharedSecret = CryptoHelper.ComputeEcdhSharedSecret(ecdhKeyPair, serverKey);
                }
                catch (Exception ex)
                {
                    // An ECDH failure is reported as an event with `ErrorKeyExchangeFailed` rather
                    // than thrown.
                    OnErrorRaised(ErrorKeyExchangeFailed, CacheFormatException.GetMessage(ex));
                }
                kexSharedSecret = new BigIntegerValue(1, sharedSecret);
            }
            else
            {
                try {
                    kexSharedSecret = new BigIntegerValue(1, DiffieHellmanAgreement.DeriveSecretFromParties(serverDhPublic, clientDhPublic, dhPrivateExponent, dhPrime, dhGenerator));
                }
                catch (Exception e)
                {
                    // A Diffie-Hellman failure is thrown, with the underlying message appended to
                    // "Diffie Hellman failed. ".
                    throw new CacheFormatException(ErrorKeyExchangeFailed, "Diffie Hellman failed. " + e.Message);
                }
            }
        }
        /// <summary>
        /// Computes the shared secret `kexSharedSecret` from the server's value and the client's
        /// private key; no key pair is generated here. FIPS mode uses the fallback above, ECDH and
        /// GSS-ECDH use the curve key pair, and other algorithms compute f^x mod p.
        /// </summary>
        public override void GenerateDhKeyPair()
        {
            if (EmptyData.FipsMode)
            {
                ComputeSharedSecretFallback();
                return;
            }
            if (KeyExchangeNames.IsEcdh(NegotiatedKexAlgorithm) || KeyExchangeNames.IsGssEcdh(NegotiatedKexAlgorithm))
            {
                byte[] sharedSecret = null;
                AsnKeyBuilder serverKey = new AsnKeyBuilder(ecdhKeyPair.CurveId, serverEcdhPublicKey);
                try
                {
                    sharedSecret = CryptoHelper.ComputeEcdhSharedSecret(ecdhKeyPair, serverKey);
                }
                catch (Exception ex)
                {
                    OnErrorRaised(ErrorKeyExchangeFailed, CacheFormatException.GetMessage(ex));
                }
                kexSharedSecret = new BigIntegerValue(1, sharedSecret);
            }
            else
            {
                // Example: p = 23, x = 6 and f = 19 give 19^6 mod 23 = 2, since 19^2 mod 23 = 16,
                // 19^4 mod 23 = 3 and 3 * 16 mod 23 = 2.
                kexSharedSecret = serverDhPublic.ModPow(dhPrivateExponent, dhPrime);
            }
        }

        public override void SetClientVersionString(string version)
        {
            clientVersionString = version;
        }

        public override void SetServerVersionString(string version)
        {
            serverVersionString = version;
        }

        /// <summary>
        /// Also returned by `ProcessOption` for the `ServerSSHVersion` query.
        /// </summary>
        public override string GetServerVersionString()
        {
            return serverVersionString;
        }

        public override void SetServerKexInit(byte[] payload)
        {
            serverKexInitPayload = payload;
        }

        public override void SetClientKexInit(byte[] payload)
        {
            clientKexInitPayload = payload;
        }

        /// <summary>
        /// After the base class sends its key-exchange init, chooses the first algorithm-specific
        /// message: a group-size request, an ECDH init, a GSS init carrying a token and a public
        /// value, or a plain Diffie-Hellman init.
        /// </summary>
        protected internal override void SendKexInitRequest(BinaryBuffer message)
        {
            base.SendKexInitRequest(message);
            // Group exchange sends only the size request here; the client's DH value follows once
            // the server's group arrives in `ProcessGroupParameters`.
            if (KeyExchangeNames.IsGroupExchange(NegotiatedKexAlgorithm))
            {
                SendGroupKexInitRequest();
            }
            else if (KeyExchangeNames.IsEcdh(NegotiatedKexAlgorithm))
            {
                SendEcdhInitRequest();
            }
            else if (KeyExchangeNames.IsGssKeyExchange(NegotiatedKexAlgorithm))
            {
                // The ECDH-based GSS variant makes its point first, because `SendEcdhInitRequest`
                // stores it in `clientEcdhPublicKey` without sending it.
                byte[] publicValue = EmptyData.EmptyByteArray;
                if (KeyExchangeNames.IsGssEcdh(NegotiatedKexAlgorithm))
                {
                    SendEcdhInitRequest();
                    publicValue = clientEcdhPublicKey;
                }
                else
                {
                    // The finite-field GSS form uses the fixed group set up by `SetUpFixedDhGroup`
                    // and sends the client public value as bytes.
                    SetUpFixedDhGroup();
                    publicValue = GetClientDhPublic().ToByteArray();
                }

                // Produces `_gssToken`, which must exist before the message below is built.
                InitializeGssKeyExchange();
                // Type 30 here carries the GSS token followed by the client public value.
                message = SshTransport.CreateMessage(30);
                message.WriteBlob(_gssToken);
                message.WriteBlob(publicValue);
                SendMessageNoKexWait(message, true);
            }
            else
            {
                // Plain Diffie-Hellman: a fixed group, then one type-30 message holding the client
                // public value.
                SetUpFixedDhGroup();
                LogVerbose("Sending Diffie-Hellman key exchange initialization request.");
                message = SshTransport.CreateMessage(30);
                message.WriteBlob(GetClientDhPublic().ToByteArray());
                SendMessageNoKexWait(message, true);
            }
        }

        /// <summary>
        /// Asks the server for a group with three 32-bit sizes: the fixed 1024,
        /// `preferredDhGroupBits` and `maxDhGroupBits`.
        /// </summary>
        protected internal void SendGroupKexInitRequest()
        {
            LogVerbose("Sending Diffie-Hellman Group key exchange initialization request.");
            // Where `EmptyData.FipsMode` holds, a preferred size above 4096 bits is refused before
            // anything is sent.
            if (EmptyData.FipsMode && preferredDhGroupBits > 4096)
            {
                throw new CacheFormatException(KeyExchangeFailedError, "The DH key size should less than or equal to 4096 bits.");
            }
            // Example: a preferred size of 2048 and a maximum of 8192 send 1024, 2048 and 8192 in
            // a type-34 message.
            BinaryBuffer request = SshTransport.CreateMessage(34);
            request.WriteUInt32(1024);
            request.WriteUInt32(preferredDhGroupBits);
            request.WriteUInt32(maxDhGroupBits);
            SendMessageNoKexWait(request, true);
        }

        /// <summary>
        /// Creates an ephemeral ECDH key for the negotiated curve, picks the exchange hash, stores
        /// the public value and sends it, unless the exchange is GSS-based.
        /// </summary>
        protected internal void SendEcdhInitRequest()
        {
            LogVerbose("Sending ECDH key exchange initialization request.");
            try
            {
                BinaryBuffer request = SshTransport.CreateMessage(30);
                var alg = CryptoHelper.CreateAsymmetricAlgorithm("ecdh");
                // nistp256 and its GSS form pair with SHA-256, nistp384 with SHA-384, nistp521
                // with SHA-512, and the curve25519 names with SHA-256. An unlisted name leaves the
                // default key size and the previous hash.
                if (NegotiatedKexAlgorithm.Equals("ecdh-sha2-nistp256") || NegotiatedKexAlgorithm.Equals(KeyExchangeNames.GssNistp256Sha256Krb5))
                {
                    CryptoHelper.SetAsymmetricKeySizeForProvider(alg, 0);
                    kexHashAlgorithm = CryptoHelper.CreateHashAlgorithm("SHA256");
                }
                else if (NegotiatedKexAlgorithm.Equals("ecdh-sha2-nistp384"))
                {
                    CryptoHelper.SetAsymmetricKeySizeForProvider(alg, 1);
                    kexHashAlgorithm = CryptoHelper.CreateHashAlgorithm("SHA384");
                }
                else if (NegotiatedKexAlgorithm.Equals("ecdh-sha2-nistp521"))
                {
                    CryptoHelper.SetAsymmetricKeySizeForProvider(alg, 2);
                    kexHashAlgorithm = CryptoHelper.CreateHashAlgorithm("SHA512");
                }
                else if (NegotiatedKexAlgorithm.Equals("curve25519-sha256") || NegotiatedKexAlgorithm.Equals("curve25519-sha256@libssh.org") || NegotiatedKexAlgorithm.Equals(KeyExchangeNames.GssCurve25519Sha256Krb5))
                {
                    CryptoHelper.SetAsymmetricKeySizeForProvider(alg, 5);
                    kexHashAlgorithm = CryptoHelper.CreateHashAlgorithm("SHA256");
                }

                // The exported pair is kept in `ecdhKeyPair` and used to compute the shared secret
                // once the server's value arrives.
                ecdhKeyPair = (AsnKeyBuilder)CryptoHelper.ExportAsymmetricKey(alg, true);
                byte[] publicKey = EmptyData.EmptyByteArray;
                // The curve25519 names send the raw `EdPublicKey`; the nistp curves send
                // `EncodePoint(false)`.
                if (NegotiatedKexAlgorithm.Equals("curve25519-sha256") || NegotiatedKexAlgorithm.Equals("curve25519-sha256@libssh.org") || NegotiatedKexAlgorithm.Equals(KeyExchangeNames.GssCurve25519Sha256Krb5))
                {
                    publicKey = ecdhKeyPair.EdPublicKey;
                }
                else
                {
                    publicKey = ecdhKeyPair.EncodePoint(false);
                }
                // Stored even for GSS exchanges, where `SendKexInitRequest` writes the value into
                // its own message.
                SetClientEcdhPublic(publicKey);
                if (!KeyExchangeNames.IsGssKeyExchange(NegotiatedKexAlgorithm))
                {
                    request.WriteBlob(publicKey);
                    SendMessageNoKexWait(request, true);
                }
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                // Only cryptographic exceptions are converted; other exceptions propagate as they
                // are.
                throw new CacheFormatException(ErrorKeyExchangeFailed, CacheFormatException.GetMessage(e));
            }
        }

        /// <summary>
        /// Handles the server's group. It reads the prime and the generator, picks SHA-256 or SHA-1
        /// for the exchange hash, draws a private exponent and sends the client public value in a
        /// type-32 message.
        /// </summary>
        protected internal void ProcessGroupParameters(BinaryBuffer message)
        {
            dhPrime = new BigIntegerValue(1, message.ReadBlob());
            dhGenerator = new BigIntegerValue(1, message.ReadBlob());
            int bits = dhPrime.BitLength();
            try
            {
                // Only the algorithm `KeyExchangeNames.DhGroupExchangeSha256` hashes with SHA-256. Every other group exchange
                // uses SHA-1.
                if (NegotiatedKexAlgorithm.Equals(KeyExchangeNames.DhGroupExchangeSha256))
                {
                    kexHashAlgorithm = CryptoHelper.CreateHashAlgorithm("SHA256");
                }
                else
                {
                    kexHashAlgorithm = CryptoHelper.CreateHashAlgorithm("SHA1");
                }
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                string text = "Cannot set diffie-hellman group: " + CacheFormatException.GetMessage(e);
                throw new CacheFormatException(KeyExchangeFailedError, text);
            }
            // The exponent gets bits / 8 random bytes. A 2048-bit prime gives 256 bytes, and a
            // 2047-bit prime gives 255, because integer division rounds down.
            SetDhPrivateExponent(new BigIntegerValue(1, CryptoHelper.GenerateRandomBytes(bits / 8)));
            LogVerbose($"Sending Diffie-Hellman group exchange init message. Server selected safe prime with order of {bits} bits.");
            message = SshTransport.CreateMessage(32);
            // Sends `clientDhPublic`, which is read after `SetDhPrivateExponent` has run.
            message.WriteBlob(clientDhPublic.ToByteArray());
            SendMessageNoKexWait(message, true);
        }
        /// <summary>
        /// Checks the server's key-exchange reply. It reads and parses the host key, decides
        /// acceptance on the first exchange or compares with the pinned key afterwards, reads the
        /// server's public value and signature, computes the exchange hash, verifies the signature
        /// and derives the session keys.
        /// </summary>
        protected internal void VerifyServerHostKey(BinaryBuffer message)
        {
            LogVerbose("Verifying server's Diffie-Hellman key exchange response.");
            byte[] hostKeyBlob = message.ReadBlob();
            // Recorded through `SetServerHostKeyBlob` before any check, including when the key is
            // later rejected.
            SetServerHostKeyBlob(hostKeyBlob);
            byte[] caKey = EmptyData.EmptyByteArray;
            bool isValid = false;
            string certSubject = "";
            string certIssuer = "";
            KeyMaterial host = null;
            // The host key blob is read three ways. An OpenSSH RSA certificate is parsed and
            // checked against its CA. When `SshTransport.IsX509HostKeyAlgorithm` holds for the negotiated algorithm, the
            // blob is loaded so subject and issuer strings exist. Any other blob is wrapped as a
            // plain key.
            if (TextUtilities.EqualsIgnoreCase(NegotiatedHostKeyAlgorithm, "ssh-rsa-cert-v01@openssh.com"))
            {
                Hashtable signedHostKey = ParseSignedHostKey(hostKeyBlob);
                // The key is built from the plain RSA blob that `ParseSignedHostKey` rebuilds from
                // the certificate, so the signature check below uses the server's RSA key.
                host = new KeyMaterial(10, (byte[])ThreadHelper.SyncedGet(signedHostKey, "HostKey"), "", "");
                caKey = (byte[])ThreadHelper.SyncedGet(signedHostKey, "CAKey");
                // `isValid` is true only when the certificate parsed, lay within its validity
                // window and carried a CA signature that verified.
                isValid = TextUtilities.EqualsIgnoreCase("true", (string)ThreadHelper.SyncedGet(signedHostKey, "Result"));
            }
            else if (SshTransport.IsX509HostKeyAlgorithm(NegotiatedHostKeyAlgorithm))
            {
                // Built from the whole blob, so that the subject and issuer names can be passed to
                // `OnHostKeyVerify`.
                host = new KeyMaterial(hostKeyBlob);
                certSubject = host.GetSubjectName();
                certIssuer = host.GetIssuerName();
            }
            else
            {
                host = new KeyMaterial(10, hostKeyBlob, "", "");
            }
            // Null only at the first key exchange after `EstablishSession`; later exchanges take
            // the renegotiation branch.
            if (_serverHostKey == null)
            {
                _serverHostKey = host;
                // A one-element array, so the callback can change the decision in place.
                bool[] accept = new bool[]
                {
                    _acceptAnyServerCert
                };
                if (_expectedHostKey != null)
                {
                    _jYc expectedKey = _expectedHostKey.GetPublicKey();
                    _jYc actualKey = _serverHostKey.GetPublicKey();
                    if (expectedKey != null && actualKey != null)
                    {
                        accept[0] = expectedKey.Equals(actualKey);
                    }
                }
                // Computed with the configured hash, and the same value is passed to
                // `OnHostKeyVerify`.
                string fingerprint = _serverHostKey.GetHashFingerprint(GetFingerprintHashAlgorithm());
                if (_acceptedFingerprints != null && _acceptedFingerprints.Length > 0)
                {
                    string[] accepted = TextUtilities.Split(_acceptedFingerprints, ",", true, false);
                    if (accepted != null && accepted.Length > 0)
                    {
                        // The loop stops at the first match, and it does not run at all if the key
                        // is already accepted.
                        for (int i = 0; !accept[0] && i < accepted.Length; i++)
                        {
                            accept[0] |= TextUtilities.EqualsIgnoreCase(fingerprint, accepted[i]);
                        }
                        if (!accept[0])
                        {
                            // Example: with SHA256 configured and a list holding only the MD5
                            // fingerprint, the SHA256 check above fails. Here SHA256 is skipped,
                            // SHA1 fails, MD5 matches and the loop ends.
                            string[] hashAlgorithms = new string[]
                            {
                                    "SHA256",
                                    "SHA1",
                                    "MD5"
                            };
                            for (int j = 0; j < hashAlgorithms.Length; j++)
                            {
                                if (!TextUtilities.EqualsIgnoreCase(hashAlgorithms[j], GetFingerprintHashAlgorithm()))
                                {
                                    string otherFingerprint = _serverHostKey.GetHashFingerprint(hashAlgorithms[j]);
                                    for (int k = 0; !accept[0] && k < accepted.Length; k++)
                                    {
                                        accept[0] |= TextUtilities.EqualsIgnoreCase(otherFingerprint, accepted[k]);
                                    }
                                    if (accept[0])
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                if (!accept[0])
                {
                    // The CA path applies only when no earlier rule accepted the key and the
                    // certificate checked out, which can happen only for the RSA certificate
                    // algorithm.
                    if (isValid)
                    {
                        if (caKey.Length > 0 && !TextUtilities.IsNullOrEmptyString(_serverCaKey))
                        {
                            // The CA blob from the certificate must equal, byte for byte, the
                            // decoded `_serverCaKey`.
                            if (TextUtilities.BytesEqual(caKey, ParseSignedCert(_serverCaKey, null)))
                            {
                                accept[0] = true;
                            }
                        }
                    }
                }
                string authKeyRawData = "";
                // For algorithms where `SshTransport.IsX509HostKeyAlgorithm` holds, the status from `KeyConverter.VerifyCertificateChain`
                // replaces the acceptance decided above. A status of 0 accepts and anything else
                // rejects. An exception counts as a non-zero status.
                if (SshTransport.IsX509HostKeyAlgorithm(NegotiatedHostKeyAlgorithm))
                {
                    string[] chainInfo = new string[1];
                    string[] rawData = new string[1];
                    uint status = 0;
                    try
                    {
                        // Called with empty trust settings; `rawData[0]` receives text that is
                        // passed to the callback when it is non-empty.
                        status = KeyConverter.VerifyCertificateChain(_serverHostKey, new ArrayHelpers.ObjectList(), "", "", 0, "", "", chainInfo, rawData);
                    }
                    catch (Exception)
                    {
                        // An exception becomes the largest possible status, which the next line
                        // treats as rejection.
                        status = uint.MaxValue;
                    }


                    // Example: a key already accepted through a listed fingerprint is rejected
                    // here by any non-zero chain status, unless the callback accepts it again.
                    accept[0] = (status == 0);
                    if (!TextUtilities.IsNullOrEmptyString(rawData[0]))
                    {
                        authKeyRawData = rawData[0];
                    }
                }

                // Exposed only while the callback runs, so fingerprint options can be queried from
                // inside it; it is cleared right afterwards.
                _fingerprintKey = _serverHostKey;
                OnHostKeyVerify(hostKeyBlob, fingerprint, NegotiatedHostKeyAlgorithm, certSubject, certIssuer, authKeyRawData, accept);
                _fingerprintKey = null;
                // The callback's final value decides; a rejected key ends the handshake with
                // `ErrorHostKeyRejected`.
                if (!accept[0])
                {
                    throw new CacheFormatException(ErrorHostKeyRejected, "Server's host key has been rejected by user.");
                }
            }
            else
            {
                // Later key exchanges must present a key equal to the pinned one. A null public
                // key on either side counts as a mismatch.
                LogVerbose("Verifying that server's host key matches original.");
                _jYc newKey = host.GetPublicKey();
                _jYc originalKey = _serverHostKey.GetPublicKey();
                bool matches = false;
                if (newKey != null && originalKey != null)
                {
                    matches = newKey.Equals(originalKey);
                }
                if (!matches)
                {
                    throw new CacheFormatException(ErrorHostKeyRejected, "Server's host key was different during key renegotiation.");
                }
                LogVerbose("Verified server's host key matched original.");
            }
            // The reply continues with the server's public value: a curve point for ECDH,
            // otherwise f as an integer.
            if (KeyExchangeNames.IsEcdh(NegotiatedKexAlgorithm))
            {
                SetEcdhPublicKey(message.ReadBlob());
            }
            else
            {
                SetServerDhPublic(new BigIntegerValue(1, message.ReadBlob()));
            }
            byte[] signature = message.ReadBlob();
            // The signature is read before `ComputeExchangeHash` runs. `GetExchangeHash` then supplies the data the
            // signature is checked against.
            ComputeExchangeHash();
            string algorithm = NegotiatedHostKeyAlgorithm;
            // The RSA certificate's signature is checked as plain "ssh-rsa" against the key
            // rebuilt from the certificate.
            if (NegotiatedHostKeyAlgorithm.Equals("ssh-rsa-cert-v01@openssh.com"))
            {
                algorithm = "ssh-rsa";
            }
            // Checked with the pinned key, which is the same key at the first exchange and an
            // equal key afterwards.
            bool verified = VerifyHostKeySignature(_serverHostKey, algorithm, signature, GetExchangeHash());
            if (!verified)
            {
                throw new CacheFormatException(ErrorHostKeyVerify, "Cannot verify server host key.");
            }
            LogVerbose("Diffie-Hellman key exchange complete. Calculating key sets.");
            // Keys are derived only after the signature has verified; a failed check throws before
            // this point.
            DeriveSessionKeys();
            // When `deferNewKeys` is set, `SendNewKeys` is not called from here and the key packet is left
            // to other code.
            if (!deferNewKeys)
            {
                SendNewKeys();
            }
        }

        /// <summary>
        /// Sends the new-keys message first and switches the outgoing keys afterwards, so that
        /// message itself is sent before the switch.
        /// </summary>
        protected internal override void SendNewKeys()
        {
            LogVerbose("Sending new key packet to server. Setting client keys.");
            SendMessageNoKexWait(SshTransport.CreateMessage(MsgNewKeys), true);
            ActivateOutgoingKeys(OutgoingCipher, OutgoingIv, OutgoingKey, OutgoingMac, OutgoingMacKey, OutgoingCompression);
        }

        /// <summary>
        /// Switches the incoming keys when the server's new-keys message arrives; the outgoing keys
        /// change separately in `SendNewKeys`.
        /// </summary>
        protected internal override void ReceiveNewKeys()
        {
            LogVerbose("Received new key packet from server. Setting server keys.");
            ActivateIncomingKeys(IncomingCipher, IncomingIv, IncomingKey, IncomingMac, IncomingMacKey, IncomingCompression);
        }


        /// <summary>
        /// Picks the public-key signature algorithm for the client key from `GetPubKeyAlgorithms`
        /// and the server's advertised list. It walks the configured names in order and throws
        /// `ErrorAuthFailed` when nothing fits.
        /// </summary>
        private string SelectSignatureAlgorithm()
        {
            string separator = ",";
            string configured = separator;
            string preferred = GetPubKeyAlgorithms();
            if (preferred != null)
            {
                configured = preferred + configured;
            }
            string[] clientAlgorithms = TextUtilities.Split(configured, ",", true, true);
            string[] serverAlgorithms = (ServerSignatureAlgorithms.Length > 0) ? TextUtilities.Split(ServerSignatureAlgorithms, ",", true, true) : null;
            for (int i = 0; i < clientAlgorithms.Length; i++)
            {
                string candidate = clientAlgorithms[i].Trim();
                // Key type 1 takes the RSA branch. When a server list exists, rsa-sha2-256 and
                // then rsa-sha2-512 win whenever both sides list them, whichever candidate is
                // being examined.
                if (GetClientKeyType() == 1)
                {
                    if (serverAlgorithms != null)
                    {
                        // Example: configured "rsa-sha2-512,rsa-sha2-256" and server
                        // "rsa-sha2-512,rsa-sha2-256" return rsa-sha2-256, because that name is
                        // checked first.
                        if (TextUtilities.Contains(clientAlgorithms, "rsa-sha2-256") && TextUtilities.Contains(serverAlgorithms, "rsa-sha2-256"))
                        {
                            return "rsa-sha2-256";
                        }
                        if (TextUtilities.Contains(clientAlgorithms, "rsa-sha2-512") && TextUtilities.Contains(serverAlgorithms, "rsa-sha2-512"))
                        {
                            return "rsa-sha2-512";
                        }
                    }
                    // With no preference, RSA falls back to ssh-rsa; otherwise the candidate must
                    // name an RSA form. Example without a server list: "rsa-sha2-512,ssh-rsa"
                    // returns rsa-sha2-512 on the first candidate.
                    if (TextUtilities.IsNullOrEmptyString(preferred) || TextUtilities.EqualsIgnoreCase(candidate, "ssh-rsa"))
                    {
                        return "ssh-rsa";
                    }
                    if (TextUtilities.EqualsIgnoreCase(candidate, "rsa-sha2-256"))
                    {
                        return "rsa-sha2-256";
                    }
                    if (TextUtilities.EqualsIgnoreCase(candidate, "rsa-sha2-512"))
                    {
                        return "rsa-sha2-512";
                    }
                    if (TextUtilities.EqualsIgnoreCase(candidate, "rsa-sha2-256-cert-v01@openssh.com"))
                    {
                        return "rsa-sha2-256-cert-v01@openssh.com";
                    }
                    if (TextUtilities.EqualsIgnoreCase(candidate, "rsa-sha2-512-cert-v01@openssh.com"))
                    {
                        return "rsa-sha2-512-cert-v01@openssh.com";
                    }
                }
                if (GetClientKeyType() == 2)
                {
                    if (TextUtilities.IsNullOrEmptyString(preferred) || TextUtilities.EqualsIgnoreCase(candidate, "ssh-dss"))
                    {
                        return "ssh-dss";
                    }
                }
                if (GetClientKeyType() == 3)
                {
                    // For key type 3 the returned name is the leading string of the key's own
                    // blob. The curve therefore comes from the key, and a listed ECDSA name only
                    // admits it.
                    if (TextUtilities.IsNullOrEmptyString(preferred) || TextUtilities.EqualsIgnoreCase(candidate, "ecdsa-sha2-nistp256") || TextUtilities.EqualsIgnoreCase(candidate, "ecdsa-sha2-nistp384") || TextUtilities.EqualsIgnoreCase(candidate, "ecdsa-sha2-nistp521"))
                    {
                        byte[] publicKey = GetPublicKeyBlob(GetClientKey());
                        BinaryBuffer reader = new BinaryBuffer(publicKey);
                        return reader.ReadStringDefault();
                    }
                }
                // Key type 4 returns ssh-ed448 here only when the leading string of the key blob
                // is ssh-ed448.
                if (GetClientKeyType() == 4 && TextUtilities.EqualsIgnoreCase(new BinaryBuffer(GetPublicKeyBlob(GetClientKey())).ReadStringDefault(), "ssh-ed448"))
                {
                    if (TextUtilities.IsNullOrEmptyString(preferred) || TextUtilities.EqualsIgnoreCase(candidate, "ssh-ed448"))
                    {
                        return "ssh-ed448";
                    }
                }
                if (GetClientKeyType() == 4)
                {
                    if (TextUtilities.IsNullOrEmptyString(preferred) || TextUtilities.EqualsIgnoreCase(candidate, "ssh-ed25519"))
                    {
                        return "ssh-ed25519";
                    }
                }
                // The `x509v3` forms are allowed only when `IsBareKey` is false on the key and the name
                // appears in the preference list. An empty preference never selects them.
                if (GetClientKeyType() == 1 && !GetClientKey().IsBareKey() && TextUtilities.EqualsIgnoreCase(candidate, "x509v3-sign-rsa"))
                {
                    return "x509v3-sign-rsa";
                }
                if (GetClientKeyType() == 2 && !GetClientKey().IsBareKey() && TextUtilities.EqualsIgnoreCase(candidate, "x509v3-sign-dss"))
                {
                    return "x509v3-sign-dss";
                }
            }
            // Reached when no candidate matched; the message names the configured list when there
            // is one.
            if (TextUtilities.IsNullOrEmptyString(preferred))
            {
                string noAlgorithm = "Cannot find a valid client signing algorithm.";
                throw new CacheFormatException(ErrorAuthFailed, noAlgorithm);
            }
            string notAvailable = "The client signing algorithm is not available: " + preferred;
            throw new CacheFormatException(ErrorAuthFailed, notAvailable);
        }

        /// <summary>
        /// Runs the user authentication phase for `service`. A first probe obtains the method list,
        /// and each pass of the loop then tries one method in a fixed order until a success reply
        /// arrives or no method is left. Finally `LoggedIn` is set.
        /// </summary>
        protected internal void AuthenticateUser(string service)
        {
            // Requests the authentication service before the first authentication request is
            // built.
            RequestService("ssh-userauth");
            LogVerbose("Authenticating user for service \"" + service + "\".");
            BinaryBuffer request = SshTransport.CreateMessage(50);
            request.WriteStringWithEncoding(_userName, "UTF-8");
            request.WriteStringWithEncoding(service, "US-ASCII");
            if (_useNone)
            {
                request.WriteStringWithEncoding("none", "US-ASCII");
            }
            else
            {
                request.WriteString("");
                request.WriteBool(false);
            }
            LogVerbose("Requesting user's authentication mechanism list from SSH host.");
            BinaryBuffer response;
            string methods;
            // Only success and type 51 are accepted as replies. A success here, for instance to
            // "none", skips the loop entirely.
            response = SendAndReceive(request, new byte[]
            {
                MsgUserAuthSuccess,
                51
            });
            methods = "";
            // A type-51 reply starts with the comma-separated method list, which drives the first
            // pass.
            if (SshTransport.MessageTypeOf(response) != MsgUserAuthSuccess)
            {
                methods = response.ReadStringDefault();
            }
            // Marks methods already tried: slot 2 is password, 3 public key, 4
            // keyboard-interactive, 5 GSSAPI with MIC and 7 GSS key exchange. Slot 0 is set at the
            // start.
            bool[] tried = new bool[8];
            tried[0] = true;
            // The agent window is looked up once per authentication; with `_pageantAuth` 0 the
            // handle stays zero.
            IntPtr pageantWindow = IntPtr.Zero;
            if (_pageantAuth != 0)
            {
                pageantWindow = FindWindow(PageantWindowName, PageantWindowName);
            }

            // Set when a failed password is retried once with a fresh prompt under
            // `_fallbackKeyboardAuth`.
            bool retryPassword = false;
            while (SshTransport.MessageTypeOf(response) != MsgUserAuthSuccess)
            {
                // The methods come from the latest type-51 reply; each pass starts a new request
                // with the user name and the service.
                string[] available = TextUtilities.Split(methods, ",");
                // Names the method in logs and error text; it stays "Anonymous" when a pass tries
                // no named method.
                string methodName = "Anonymous";
                request = SshTransport.CreateMessage(50);
                request.WriteStringWithEncoding(_userName, "UTF-8");
                request.WriteStringWithEncoding(service, "US-ASCII");
                // Mode 6 replaces every method with a handler-driven exchange, repeated until a
                // success or type-51 reply arrives.
                if (GetAuthMode() == 6)
                {
                    LogVerbose("Attempting custom authentication.");
                    do
                    {
                        // The handler receives the whole last reply as hex text and must put the
                        // hex of the next payload into the same slot.
                        string[] customData = new string[]
                        {
                                ToHexText(response.ToArray())
                        };
                        OnCustomAuthentication(customData);
                        // A bare buffer rather than `CreateMessage`: a 32-bit zero and a zero byte
                        // come before the handler's bytes.
                        request = new BinaryBuffer();
                        request.WriteUInt32(0);
                        request.WriteByteValue(0);
                        request.AppendBytes(FromHexText(customData[0]));
                        response = SendAndReceive(request, EmptyData.EmptyByteArray);
                    }
                    while (SshTransport.MessageTypeOf(response) != MsgUserAuthSuccess && SshTransport.MessageTypeOf(response) != 51);
                }
                else
                {
                    bool attempted = false;
                    // Public key is eligible when the server lists it and there is a client key,
                    // the agent is forced, or an agent window exists.
                    if (TextUtilities.Contains(available, "publickey"))
                    {
                        if (GetClientKeyType() != 0 || _pageantAuth == 2 || pageantWindow != IntPtr.Zero)
                        {
                            if (!tried[3])
                            {
                                methodName = "Public key";
                                LogVerbose("Attempting public key authentication.");
                                // The agent is used when it is forced, or when there is no client
                                // key and its window exists; otherwise the local key path below
                                // runs.
                                if (_pageantAuth == 2 || (GetClientKeyType() == 0 && pageantWindow != IntPtr.Zero))
                                {
                                    LogVerbose("PageantAuth is enabled, attempting Pageant authentication.");
                                    try
                                    {
                                        // Returns the success reply or throws; after a success the
                                        // loop ends at its condition.
                                        response = AuthenticateWithPageant(service, response);
                                        LogVerbose("Pageant authentication succeeded.");
                                    }
                                    catch (Exception e)
                                    {
                                        LogVerbose("Pageant authentication falied: " + e.Message);
                                        if (_pageantAuth == 2)
                                        {
                                            // In forced agent mode the agent's error ends
                                            // authentication.
                                            throw e;
                                        }
                                        if (_pageantAuth == 1)
                                        {
                                            // With `_pageantAuth` 1, public key is marked tried
                                            // and the loop restarts with the previous reply and
                                            // method list, so another method is chosen.
                                            tried[3] = true;
                                            continue;
                                        }
                                    }
                                }
                                else
                                {
                                    // Local key path: a `KeyStoreSigner` for a key with a private
                                    // part, otherwise a signed certificate, otherwise
                                    // `SelectSignatureAlgorithm`.
                                    byte[] publicKey = EmptyData.EmptyByteArray;

                                    string signatureAlgorithm = "";
                                    int keyType = 0;
                                    string hashAlg = "";

                                    KeyStoreSigner signer = null;
                                    // local key which has a private key.
                                    if (GetClientKey() != null && GetClientKey().HasPrivateKey())
                                    {
                                        try
                                        {
                                            signer = new KeyStoreSigner(null, TransportLock);
                                            signer.OpenTokenKey(GetClientKey());
                                            keyType = GetClientKey().GetKeyType();
                                            // Maps the key type to an algorithm name: 1 gives
                                            // ssh-rsa, 2 ssh-dss, 3 an ECDSA name chosen by curve
                                            // id, and 4 ssh-ed25519 or ssh-ed448 chosen by curve
                                            // id.
                                            if (keyType == 1)
                                            {
                                                signatureAlgorithm = "ssh-rsa";
                                            }
                                            else if (keyType == 2)
                                            {
                                                signatureAlgorithm = "ssh-dss";
                                            }
                                            else if (keyType == 3)
                                            {
                                                // Curve ids 0, 1 and 2 select nistp256, nistp384 and
                                                // nistp521 with SHA-256, SHA-384 and SHA-512; other
                                                // ids leave the name and the hash empty.
                                                int type = ((AsnKeyBuilder)KeyConverter.GetEcParameters(GetClientKey())).CurveId;
                                                if (type == 0)
                                                {
                                                    hashAlg = "SHA256";
                                                    signatureAlgorithm = "ecdsa-sha2-nistp256";
                                                }
                                                else if (type == 1)
                                                {
                                                    hashAlg = "SHA384";
                                                    signatureAlgorithm = "ecdsa-sha2-nistp384";
                                                }
                                                else if (type == 2)
                                                {
                                                    hashAlg = "SHA512";
                                                    signatureAlgorithm = "ecdsa-sha2-nistp521";
                                                }
                                            }
                                            else if (keyType == 4)
                                            {
                                                int type = ((AsnKeyBuilder)KeyConverter.GetEdParameters(GetClientKey())).CurveId;
                                                if (type == 3)
                                                {
                                                    signatureAlgorithm = "ssh-ed25519";
                                                }
                                                else if (type == 4)
                                                {
                                                    signatureAlgorithm = "ssh-ed448";
                                                }
                                            }
                                            publicKey = GetPublicKeyBlob(GetClientKey());
                                        }
                                        catch (Exception)
                                        {
                                            // A failure while setting up the signer releases it
                                            // and leaves `signer` null, so the certificate path or
                                            // the software-key path runs instead.
                                            if (signer.IsTokenLoggedIn())
                                            {
                                                signer.LogoutToken();
                                            }
                                            signer.UnloadLibrary();
                                            signer = null;
                                        }
                                    }

                                    if (signer == null)
                                    {
                                        if (!TextUtilities.IsNullOrEmptyString(_signedSshCert))
                                        {
                                            string[] certAlgorithm = new string[1];

                                            publicKey = ParseSignedCert(_signedSshCert, certAlgorithm);

                                            signatureAlgorithm = certAlgorithm[0];
                                            // A parse failure is only logged; the request is still
                                            // sent, with an empty blob.
                                            if (publicKey.Length == 0)
                                            {
                                                LogVerbose($"Failed to parse \'SignedSSHCert\': \"{_signedSshCert}\".");
                                            }
                                        }
                                        else
                                        {
                                            signatureAlgorithm = SelectSignatureAlgorithm();
                                            publicKey = GetClientPublicKeyBlob(signatureAlgorithm);
                                            if (GetLogLevel() >= 2)
                                            {
                                                WriteLog(2, $"Selected public key signature algorithm: {signatureAlgorithm}");
                                            }
                                        }
                                    }

                                    // First comes a query without a signature (flag false); a
                                    // type-60 reply means the server would accept this key.
                                    request.WriteStringWithEncoding("publickey", "US-ASCII");
                                    request.WriteBool(false);
                                    request.WriteString(signatureAlgorithm);
                                    request.WriteBlob(publicKey);
                                    response = SendAndReceive(request, new byte[]
                                    {
                                        60,
                                        51,
                                        MsgUserAuthSuccess
                                    });
                                    if (SshTransport.MessageTypeOf(response) == 60)
                                    {
                                        // The signed request repeats the query with the flag set
                                        // to true. The data to sign is the session id blob
                                        // followed by this request from offset 5, taken before the
                                        // signature is appended.
                                        request = SshTransport.CreateMessage(50);
                                        request.WriteStringWithEncoding(_userName, "UTF-8");
                                        request.WriteStringWithEncoding(service, "US-ASCII");
                                        request.WriteStringWithEncoding("publickey", "US-ASCII");
                                        request.WriteBool(true);
                                        request.WriteString(signatureAlgorithm);
                                        request.WriteBlob(publicKey);
                                        BinaryBuffer signedData = new BinaryBuffer();
                                        signedData.WriteBlob(GetSshSessionId());
                                        signedData.AppendBytes(request.GetTail(5));
                                        if (signer != null)
                                        {
                                            try
                                            {
                                                // local key which has a private key.
                                                if (keyType == 1)
                                                {
                                                    // RSA data is given to the signer as it is, while
                                                    // ECDSA data is first hashed with the curve's hash.
                                                    signer.SetMechanism(6);
                                                    signer.SetDataToSign(signedData.ToArray());
                                                }
                                                else if (keyType == 3)
                                                {
                                                    var dsaAlg = CryptoHelper.CreateHashAlgorithm(hashAlg);
                                                    byte[] hashBytes = dsaAlg.ComputeHash(signedData.ToArray());
                                                    signer.SetMechanism(4161);
                                                    signer.SetDataToSign(hashBytes);

                                                }
                                                signer.SignData();
                                                byte[] signBytes = signer.GetSignature();
                                                if (keyType == 3)
                                                {
                                                    // need to convert signautre format for ECDSA.
                                                    BinaryBuffer ecdsaBlob = new BinaryBuffer();
                                                    // The signer returns the two halves of an ECDSA
                                                    // signature back to back. Example: 64 bytes are
                                                    // split into two 32-byte values, and each is written
                                                    // as a blob after `PadLeadingZeroByte`.
                                                    int sLen = signBytes.Length / 2;
                                                    ecdsaBlob.WriteBlob(CryptoHelper.PadLeadingZeroByte(TextUtilities.CopyRange(signBytes, 0, sLen)));
                                                    ecdsaBlob.WriteBlob(CryptoHelper.PadLeadingZeroByte(TextUtilities.CopyRange(signBytes, sLen, sLen)));
                                                    signBytes = ecdsaBlob.ToArray();
                                                }
                                                // Outer length of the signature blob: the name
                                                // length plus the signature length plus two 4-byte
                                                // length prefixes. Example: ssh-rsa (7) with 256
                                                // signature bytes gives 7 + 256 + 8 = 271.
                                                request.WriteUInt32(signatureAlgorithm.Length + signBytes.Length + 8);
                                                request.WriteString(signatureAlgorithm);
                                                request.WriteBlob(signBytes);
                                            }
                                            finally
                                            {
                                                // The token session and the library are released
                                                // whether signing succeeded or threw.
                                                if (signer.IsTokenLoggedIn())
                                                {
                                                    signer.LogoutToken();
                                                }
                                                signer.UnloadLibrary();
                                                signer = null;
                                            }
                                        }
                                        else
                                        {
                                            // Without a signer, `AppendClientSignature` signs with
                                            // the configured client key.
                                            AppendClientSignature(request, signedData.ToArray(), signatureAlgorithm);
                                        }
                                        response = SendAndReceive(request, new byte[]
                                        {
                                            MsgUserAuthSuccess,
                                            51
                                        });
                                        // In a type-51 reply the final byte is the partial-success
                                        // flag read after the method list, so 0 means plain
                                        // failure; `_allowRejectedSignature` turns that failure
                                        // into success.
                                        if (SshTransport.MessageTypeOf(response) == 51 && _allowRejectedSignature && response.ByteAt(response.GetLength() - 1) == 0)
                                        {
                                            response = SshTransport.CreateMessage(MsgUserAuthSuccess);
                                        }
                                    }
                                }
                                // Marked only when `_doNotRepeatAuthMethods` holds; otherwise
                                // public key can be tried again on the next pass.
                                if (_doNotRepeatAuthMethods)
                                {
                                    tried[3] = true;
                                }
                                attempted = true;
                            }
                        }
                    }
                    // When public key was not tried on this pass, the order is GSS key exchange,
                    // then GSSAPI with MIC, then password, then keyboard-interactive.
                    if (!attempted)
                    {
                        // GSS key-exchange authentication needs three things: a GSS key exchange
                        // negotiated for this session, `EmptyData.UsePlatformSecurity`, and `EmptyData.IsWindows`. The
                        // MIC covers the session identifier, the request type 50, the user, the
                        // service and the method name.
                        if (EmptyData.UsePlatformSecurity && TextUtilities.Contains(available, "gssapi-keyex") && KeyExchangeNames.IsGssKeyExchange(NegotiatedKexAlgorithm) && !tried[7] && EmptyData.IsWindows())
                        {
                            methodName = "GSS-API KeyExchange";
                            LogVerbose("Attempting GSS-API KeyExchange authentication.");
                            request.WriteStringWithEncoding("gssapi-keyex", "US-ASCII");
                            // The MIC data is signed with the key-exchange context rather than a
                            // new one.
                            BinaryBuffer micData = new BinaryBuffer();
                            micData.WriteBlob(GetSshSessionId());
                            micData.WriteByteValue(50);
                            micData.WriteStringWithEncoding(_userName, "UTF-8");
                            micData.WriteStringWithEncoding(service, "US-ASCII");
                            micData.WriteString("gssapi-keyex");
                            byte[] mic = SignGssKeyExchange(micData.ToArray());
                            request.WriteBlob(mic);
                            // Type 64 is also accepted as a reply; it is not success, so the loop
                            // runs another pass.
                            response = SendAndReceive(request, new byte[]
                            {
                                MsgUserAuthSuccess,
                                51,
                                64
                            });
                            if (_doNotRepeatAuthMethods)
                            {
                                tried[7] = true;
                            }
                        }
                        else if (EmptyData.UsePlatformSecurity && TextUtilities.Contains(available, "gssapi-with-mic") && GetAuthMode() == 5 && !tried[5] && EmptyData.IsWindows())
                        {
                            methodName = "GSS-API with MIC";
                            LogVerbose("Attempting GSS-API with MIC authentication.");
                            request.WriteStringWithEncoding("gssapi-with-mic", "US-ASCII");
                            // A fresh context is created for each attempt and disposed in the
                            // finally block below.
                            GssContext micContext = new GssContext();
                            try
                            {
                                // The offered mechanisms are written as a count followed by each
                                // encoded OID as a blob.
                                string[] mechanisms = KeyExchangeNames.GetMechanismOids(GetGssapiMechanisms());
                                request.WriteUInt32(mechanisms.Length);
                                for (int i = 0; i < mechanisms.Length; i++)
                                {
                                    Asn1Node oid = new Asn1Node();
                                    oid.WriteOidString(mechanisms[i]);
                                    request.WriteBlob(oid.GetEncoded());
                                }
                                response = SendAndReceive(request, new byte[]
                                {
                                    60,
                                    51
                                });
                                // A type-60 reply names the selected mechanism, which sets the
                                // security package; a type-51 reply skips the exchange.
                                if (SshTransport.MessageTypeOf(response) == 60)
                                {
                                    bool useRealm = true;
                                    string realm = _kerberosRealm;
                                    micContext.SetPackageName(KeyExchangeNames.GetSecurityPackage(response.ReadBlob()));
                                    // The realm and principal defaults apply only when the package
                                    // is Kerberos.
                                    useRealm = micContext.IsKerberos();

                                    bool hasPassword = GetPassword() != null && GetPassword().Length > 0;
                                    if (useRealm)
                                    {
                                        if (realm == null || realm.Length == 0)
                                        {
                                            // The default realm is looked up when none is
                                            // configured and either there is no principal or a
                                            // password is set.
                                            if (GetGssPrincipal() == null || GetGssPrincipal().Length == 0 || hasPassword)
                                            {
                                                LogVerbose("Looking up default Kerberos Realm.");
                                                realm = micContext.GetDomainControllerFor(null);
                                            }
                                        }
                                    }
                                    if (realm != null && realm.Length != 0)
                                    {
                                        LogVerbose("Using Kerberos Realm '" + realm + "'.");
                                    }
                                    if (hasPassword)
                                    {
                                        // With a password, the identity is user@realm for Kerberos
                                        // and the plain user name otherwise.
                                        micContext.SetIdentity(GetUserName() + (useRealm ? "@" + realm : ""), null, GetPassword());
                                    }
                                    string principal = GetGssPrincipal();
                                    if (useRealm)
                                    {
                                        if (principal == null || principal.Length == 0)
                                        {
                                            // Default principal: "host/" + remote host + "@" +
                                            // realm. For example, host H and realm R give
                                            // "host/H@R".
                                            principal = string.Concat(new string[]
                                            {
                                                "host/",
                                                GetRemoteHost(),
                                                "@",
                                                realm
                                            });
                                        }
                                    }
                                    if (useRealm)
                                    {
                                        LogVerbose("Acquiring client Kerberos credentials with service principal '" + principal + "'.");
                                    }
                                    BinaryBuffer micData = new BinaryBuffer();
                                    micData.WriteBlob(GetSshSessionId());
                                    micData.WriteByteValue(50);
                                    micData.WriteStringWithEncoding(_userName, "UTF-8");
                                    micData.WriteStringWithEncoding(service, "US-ASCII");
                                    micData.WriteString("gssapi-with-mic");
                                    micContext.AcquireCredentials(principal, false);
                                    byte[] serverToken = null;
                                    byte[] clientToken = null;
                                    bool continueNeeded = true;
                                    // Each step may produce a token. While more steps are needed,
                                    // the token is sent as type 61, and a type-61 reply supplies
                                    // the next server token.
                                    while (continueNeeded)
                                    {
                                        LogVerbose("Calling InitializeSecurityContext." + ((serverToken != null) ? (" Server Token has " + serverToken.Length + " bytes.") : ""));
                                        continueNeeded = micContext.TryNegotiateToken(principal, _kerberosDelegation, false, serverToken, out clientToken);
                                        if (continueNeeded)
                                        {
                                            request = SshTransport.CreateMessage(61);
                                            request.WriteBlob(clientToken);
                                            response = SendAndReceive(request, new byte[]
                                            {
                                                61,
                                                51
                                            });
                                            // Any other reply ends the exchange early; the MIC
                                            // below is still sent.
                                            if (SshTransport.MessageTypeOf(response) != 61)
                                            {
                                                LogVerbose("GSSAPI-WITH-MIC authentication failed - invalid server response");
                                                break;
                                            }
                                            serverToken = response.ReadBlob();
                                        }
                                    }
                                    // A token left over from the final step is sent without
                                    // waiting for a reply.
                                    if (clientToken != null && clientToken.Length > 0)
                                    {
                                        request = SshTransport.CreateMessage(61);
                                        request.WriteBlob(clientToken);
                                        SendOrHoldMessage(request);
                                    }
                                    LogVerbose("Authenticating with username '" + micContext.GetAuthenticatedUser() + "'.");
                                    LogVerbose("Signing GSSAPI MIC packet.");
                                    // The MIC over the session data is sent as type 66; success,
                                    // 51 or 64 may follow.
                                    byte[] mic = micContext.GetMessageSignature(micData.ToArray());
                                    request = SshTransport.CreateMessage(66);
                                    request.WriteBlob(mic);
                                    response = SendAndReceive(request, new byte[]
                                    {
                                        MsgUserAuthSuccess,
                                        51,
                                        64
                                    });
                                }
                            }
                            finally
                            {
                                micContext.Dispose();
                            }
                            if (_doNotRepeatAuthMethods)
                            {
                                tried[5] = true;
                            }
                        }
                        else
                        {
                            if (TextUtilities.Contains(available, "password"))
                            {
                                // Password is eligible with a non-empty password, or when
                                // `_fallbackPasswordAuth` allows prompting for one.
                                if (_fallbackPasswordAuth || (_password != null && _password.Length > 0))
                                {
                                    if (!tried[2])
                                    {
                                        methodName = "Password";
                                        LogVerbose("Attempting password authentication.");
                                        // The stored password is replaced by the prompt's answer,
                                        // and a null answer becomes empty.
                                        if (retryPassword || _fallbackPasswordAuth)
                                        {
                                            string[] passwordResponse = new string[] { "" };
                                            OnInteractivePrompt("", "Please enter the password.", "Password: ", passwordResponse, true);
                                            _password = ((passwordResponse[0] == null) ? "" : passwordResponse[0]);
                                        }
                                        request.WriteStringWithEncoding("password", "US-ASCII");
                                        request.WriteBool(false);
                                        request.WriteStringWithEncoding(_password, "UTF-8");
                                        response = SendAndReceive(request, new byte[]
                                        {
                                            MsgUserAuthSuccess,
                                            51,
                                            60
                                        });
                                        // Type 60 here is a change-password request: the user
                                        // supplies a new password, which is sent with the old one
                                        // and the flag set to true.
                                        if (SshTransport.MessageTypeOf(response) == 60)
                                        {
                                            LogVerbose("SSHHost has requested that the user change their password.");
                                            string[] newPassword = new string[] { "" };
                                            OnInteractivePrompt("", "Please enter a new password.", "New password: ", newPassword, true);
                                            if (newPassword[0] == null)
                                            {
                                                newPassword[0] = "";
                                            }
                                            LogVerbose("Requesting new user password.");
                                            request = SshTransport.CreateMessage(50);
                                            request.WriteStringWithEncoding(_userName, "UTF-8");
                                            request.WriteStringWithEncoding(service, "US-ASCII");
                                            request.WriteStringWithEncoding("password", "US-ASCII");
                                            request.WriteBool(true);
                                            request.WriteStringWithEncoding(_password, "UTF-8");
                                            request.WriteStringWithEncoding(newPassword[0], "UTF-8");
                                            response = SendAndReceive(request, new byte[]
                                            {
                                                MsgUserAuthSuccess,
                                                51
                                            });
                                            // The new password is kept unless the reply is a
                                            // failure.
                                            if (SshTransport.MessageTypeOf(response) != 51)
                                            {
                                                _password = newPassword[0];
                                            }
                                        }
                                        if (_doNotRepeatAuthMethods)
                                        {
                                            tried[2] = true;
                                        }
                                        attempted = true;
                                    }
                                }
                            }
                            if (!attempted)
                            {
                                if (TextUtilities.Contains(available, "keyboard-interactive") && !tried[4])
                                {
                                    methodName = "Keyboard-Interactive";
                                    LogVerbose("Attempting keyboard-interactive authentication.");
                                    request.WriteStringWithEncoding("keyboard-interactive", "US-ASCII");
                                    request.WriteString("");
                                    request.WriteString("");
                                    response = SendAndReceive(request, new byte[]
                                    {
                                        MsgUserAuthSuccess,
                                        60,
                                        51
                                    });
                                    // Each type-60 reply is a prompt set: a name, instructions, a
                                    // discarded string, a count, and that many pairs of prompt
                                    // text and echo flag. The answers go back in one type-61
                                    // message.
                                    while (SshTransport.MessageTypeOf(response) == 60)
                                    {
                                        string promptName = response.ReadStringDefault();
                                        string instructions = response.ReadStringDefault();
                                        response.ReadStringDefault();
                                        int promptCount = response.ReadUInt32();
                                        string[] answer = new string[] { "" };
                                        request = SshTransport.CreateMessage(61);
                                        request.WriteUInt32(promptCount);
                                        // With zero prompts the handler is still called once, so
                                        // it sees the name and the instructions; no answer is
                                        // written.
                                        if (promptCount == 0)
                                        {
                                            OnInteractivePrompt(promptName, instructions, "", answer, false);
                                        }
                                        else
                                        {
                                            for (int l = 0; l < promptCount; l++)
                                            {
                                                string prompt = response.ReadStringDefault();
                                                bool echo = response.ReadBool();
                                                // A prompt matching `_passwordPrompt` starts with
                                                // `_password` as its answer, and the handler may
                                                // still change it.
                                                if (PathMatcher.IsMatch(prompt.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim(), _passwordPrompt.ToLower(System.Globalization.CultureInfo.InvariantCulture)))
                                                {
                                                    answer[0] = _password;
                                                }
                                                OnInteractivePrompt(promptName, instructions, prompt, answer, echo);
                                                if (answer[0] == null)
                                                {
                                                    answer[0] = "";
                                                }
                                                request.WriteString(answer[0]);
                                                // Cleared so the next prompt does not inherit this
                                                // answer.
                                                answer[0] = "";
                                            }
                                        }
                                        response = SendAndReceive(request, new byte[]
                                        {
                                            MsgUserAuthSuccess,
                                            60,
                                            51
                                        });
                                    }
                                    if (_doNotRepeatAuthMethods)
                                    {
                                        tried[4] = true;
                                    }
                                }
                                else
                                {
                                    // Reached when public key was not tried and no other method
                                    // qualified; the message lists the server's methods.
                                    string noMethod = "Cannot authenticate with provided credentials. The following authentication methods are available for this user: " + methods + ".";
                                    throw new CacheFormatException(ErrorAuthFailed, noMethod);
                                }
                            }
                        }
                    }
                }
                // After a failure reply, the method list is refreshed and the partial-success flag
                // decides whether the pass counts as a failure.
                if (SshTransport.MessageTypeOf(response) == 51)
                {
                    methods = response.ReadStringDefault();
                    bool partialSuccess = response.ReadBool();
                    // With partial success the loop continues with the new list; otherwise the
                    // fallbacks below are checked in order.
                    if (!partialSuccess)
                    {
                        // Example: password failed with `_fallbackKeyboardAuth` on. Slot 2 is
                        // cleared and `retryPassword` is set, so the next pass prompts for a
                        // password; a second failure does not reopen the method.
                        if (_fallbackKeyboardAuth && TextUtilities.Contains(available, "password") && tried[2] && !retryPassword)
                        {
                            tried[2] = false;
                            retryPassword = true;
                            continue;
                        }

                        // Keyboard-interactive comes next if it is listed and untried; `continue`
                        // skips the success log.
                        if (_fallbackKeyboardAuth && TextUtilities.Contains(available, "keyboard-interactive") && !tried[4])
                        {
                            LogVerbose(methodName + " authentication failed. Attemping keyboard-interactive authentication.");
                            continue;
                        }

                        if (_fallbackPasswordAuth && TextUtilities.Contains(available, "password") && !tried[2])
                        {
                            LogVerbose(methodName + " authentication failed. Attemping Password authentication.");
                            continue;
                        }

                        // With `_tryAllAuthMethods`, any method that is listed, untried and has
                        // what its branch needs earns another pass.
                        if (_tryAllAuthMethods && (TextUtilities.Contains(available, "password") && !tried[2] && (_password != null && _password.Length > 0) ||
                            TextUtilities.Contains(available, "publickey") && !tried[3] && (GetClientKeyType() != 0 || _pageantAuth == 2 || pageantWindow != IntPtr.Zero) ||
                            TextUtilities.Contains(available, "gssapi-with-mic") && !tried[5] && EmptyData.UsePlatformSecurity && GetAuthMode() == 5 ||
                            TextUtilities.Contains(available, "keyboard-interactive") && !tried[4]))
                        {
                            LogVerbose(methodName + " authentication failed.");
                            continue;
                        }

                        string reason = "";
                        // For a failed public-key attempt, a missing overlap between the
                        // configured and the server signature lists is added to the message as a
                        // possible reason.
                        if (methodName.Equals("Public key") && ServerSignatureAlgorithms.Length > 0)
                        {
                            bool flagPk = false;
                            string[] clientSigAlgs = TextUtilities.Split(GetPubKeyAlgorithms(), ",", true, true);
                            string[] serverSigAlgs = TextUtilities.Split(ServerSignatureAlgorithms, ",", true, true);
                            for (int i = 0; i < clientSigAlgs.Length; i++)
                            {
                                string sigAlg = clientSigAlgs[i].Trim();
                                if (TextUtilities.Contains(serverSigAlgs, sigAlg))
                                {
                                    flagPk = true;
                                    break;
                                }
                            }

                            if (!flagPk)
                            {
                                reason = "no mutually supported public key signature algorithms (client: " + TextUtilities.JoinUsing(",", clientSigAlgs) + " server: " + ServerSignatureAlgorithms + ")";
                            }
                        }

                        string message = methodName + " authentication failed. The following authentication methods are available for this user: " + methods + ".";
                        if (reason.Length > 0)
                        {
                            message = message + " Possible reason: " + reason;
                        }
                        LogVerbose(message);
                        throw new CacheFormatException(ErrorAuthFailed, message);
                    }
                }
                LogVerbose(methodName + " authentication succeeded.");
            }
            // For the delayed compression name, `RejectDelayedCompression` runs once
            // authentication has completed.
            if (IncomingCompression.Equals("zlib@openssh.com"))
            {
                RejectDelayedCompression();
            }
            LogVerbose("Successfully authenticated user for service \"" + service + "\".");
            LoggedIn = true;
        }

        /// <summary>
        /// Asks for a pseudo-terminal on the channel and waits for the reply. The size goes into
        /// either the character pair or the pixel pair, and the other pair is zero.
        /// </summary>
        protected internal void SendPtyRequest(SshClientChannel channel, string terminalType, int width, int height, bool usePixels, string modes)
        {
            int channelId = channel.GetLocalChannelId();
            LogVerbose($"Attempting to open {terminalType} terminal for channel [{channelId}].");
            BinaryBuffer request = SshTransport.CreateMessage(MsgChannelRequest);
            request.WriteUInt32(channel.GetChannelNumber());
            request.WriteString("pty-req");
            request.WriteBool(true);
            request.WriteString(terminalType);
            // Example: width 80 and height 24 without pixels send 80, 24, 0, 0; with pixels they
            // send 0, 0, 80, 24.
            request.WriteUInt32(usePixels ? 0 : width);
            request.WriteUInt32(usePixels ? 0 : height);
            request.WriteUInt32(usePixels ? width : 0);
            request.WriteUInt32(usePixels ? height : 0);
            // Terminal modes are sent as the bytes that `TextUtilities.GetBytes` produces from
            // `modes`.
            request.WriteBlob(TextUtilities.GetBytes(modes));
            BinaryBuffer response = SendAndReceive(request, new byte[]
            {
                MsgChannelSuccess,
                MsgChannelFailure
            });
            if (SshTransport.MessageTypeOf(response) == MsgChannelFailure)
            {
                string text = $"Could not open {terminalType} terminal for channel [{channelId}].";
                throw new CacheFormatException(ErrorChannelRequestFailed, text);
            }
            LogVerbose($"Successfully opened {terminalType} terminal for channel [{channelId}].");
        }

        /// <summary>
        /// Sends a window change with no reply requested, through `SendOrHoldMessage`, so the
        /// success log follows without any confirmation.
        /// </summary>
        protected internal void SendWindowChange(SshClientChannel channel, int width, int height, bool usePixels)
        {
            int channelId = channel.GetLocalChannelId();
            LogVerbose("Attempting to update terminal size for channel [" + channelId + "].");
            BinaryBuffer request = SshTransport.CreateMessage(MsgChannelRequest);
            request.WriteUInt32(channel.GetChannelNumber());
            request.WriteString("window-change");
            request.WriteBool(false);
            request.WriteUInt32(usePixels ? 0 : width);
            request.WriteUInt32(usePixels ? 0 : height);
            request.WriteUInt32(usePixels ? width : 0);
            request.WriteUInt32(usePixels ? height : 0);
            SendOrHoldMessage(request);
            LogVerbose("Successfully update terminal size for channel [" + channelId + "].");
        }

        /// <summary>
        /// Starts a service request that asks for a reply; a failure reply throws
        /// `ErrorChannelRequestFailed`.
        /// </summary>
        protected internal void SendChannelRequest(SshClientChannel channel, string requestType, string parameter)
        {
            string text = "";
            // Affects only the log text: a subsystem named "sftp" appears as "sftp subsystem".
            if (TextUtilities.EqualsIgnoreCase(requestType, "subsystem") && parameter != null && parameter.Length > 0)
            {
                text = text + parameter + " ";
            }
            text += requestType;
            int channelId = channel.GetLocalChannelId();
            LogVerbose($"Attempting to start service \"{text}\" on channel [{channelId}].");
            BinaryBuffer request = SshTransport.CreateMessage(MsgChannelRequest);
            request.WriteUInt32(channel.GetChannelNumber());
            request.WriteString(requestType);
            request.WriteBool(true);
            // The parameter is sent only when non-empty, encoded with the `GetEncoding` encoding.
            if (parameter != null && parameter.Length > 0)
            {
                request.WriteStringWithEncoding(parameter, GetEncoding());
            }
            BinaryBuffer response = SendAndReceive(request, new byte[]
            {
                MsgChannelSuccess,
                MsgChannelFailure
            });
            if (SshTransport.MessageTypeOf(response) == MsgChannelFailure)
            {
                string failure = "Channel request failed: could not start \"" + text + "\".";
                throw new CacheFormatException(ErrorChannelRequestFailed, failure);
            }
            LogVerbose($"Successfully started service \"{text}\" on channel [{channelId}].");
        }

        /// <summary>
        /// Until `KeyExchangeState` is 4, messages go to `HandleKeyExchangeMessage`. After that,
        /// type 53 is logged, type 64 is raised as an error and other types go to the base class.
        /// </summary>
        protected internal override bool HandleUserAuthMessage(BinaryBuffer message)
        {
            if (KeyExchangeState != 4)
            {
                return HandleKeyExchangeMessage(message);
            }
            switch (SshTransport.MessageTypeOf(message))
            {
                case 53:
                    LogVerbose("Userauth banner: " + message.ReadStringWithEncoding("UTF-8"));
                    break;
                case 64:
                    {
                        // Formatted as "(a.b) text" from two 32-bit numbers and a UTF-8 string;
                        // for example "(1.2) please retry".
                        string text = "(" + message.ReadUInt32() + "." + message.ReadUInt32() + ") " + message.ReadStringWithEncoding("UTF-8");
                        OnErrorRaised(ErrorAuthFailed, text);
                        break;
                    }
                default:
                    return base.HandleUserAuthMessage(message);
            }
            return true;
        }

        /// <summary>
        /// Splits certificate text into exactly three space-separated fields, stores the first in
        /// `algorithm[0]` when a slot is given, and returns the base64-decoded second field. Empty
        /// input, a different field count or a decode error all give an empty array.
        /// </summary>
        protected internal byte[] ParseSignedCert(string certificate, string[] algorithm)
        {
            try
            {
                if (TextUtilities.IsNullOrEmptyString(certificate))
                {
                    return EmptyData.EmptyByteArray;
                }
                string[] parts = TextUtilities.Split(certificate, " ", true, false);
                // Example: text with only an algorithm and data, and no third field, fails this
                // check.
                if (parts.Length != 3)
                {
                    return EmptyData.EmptyByteArray;
                }
                if (algorithm != null && algorithm.Length > 0)
                {
                    algorithm[0] = parts[0];
                }
                return TextUtilities.Base64Decode(parts[1]);
            }
            catch (Exception)
            {
                return EmptyData.EmptyByteArray;
            }
        }
        /// <summary>
        /// Builds a new Kerberos context, settles the realm, identity and principal, acquires
        /// credentials and runs one negotiation step with `_gssServerToken`, leaving the output in
        /// `_gssToken`.
        /// </summary>
        private void InitializeGssKeyExchange()
        {
            _gssContext = new GssContext();
            bool useRealm = true;
            string realm = _kerberosRealm;
            _gssContext.SetPackageName("Kerberos");
            useRealm = _gssContext.IsKerberos();

            bool hasPassword = GetPassword() != null && GetPassword().Length > 0;
            if (useRealm)
            {
                if (realm == null || realm.Length == 0)
                {
                    // Same rule as in `AuthenticateUser`: a realm is looked up only when none is
                    // set and either there is no principal or a password exists.
                    if (GetGssPrincipal() == null || GetGssPrincipal().Length == 0 || hasPassword)
                    {
                        LogVerbose("Looking up default Kerberos Realm.");
                        realm = _gssContext.GetDomainControllerFor(null);
                    }
                }
            }
            if (realm != null && realm.Length != 0)
            {
                LogVerbose("Using Kerberos Realm '" + realm + "'.");
            }
            if (hasPassword)
            {
                _gssContext.SetIdentity(GetUserName() + (useRealm ? "@" + realm : ""), null, GetPassword());
            }
            string principal = GetGssPrincipal();
            if (useRealm)
            {
                if (principal == null || principal.Length == 0)
                {
                    // Example: remote host H and realm R give "host/H@R".
                    principal = "host/" + GetRemoteHost() + "@" + realm;
                }
            }
            if (useRealm)
            {
                LogVerbose("Acquiring client Kerberos credentials with service principal '" + principal + "'.");
            }
            _gssContext.AcquireCredentials(principal, false);
            // Saved for the final negotiation step in `HandleKeyExchangeMessage`.
            _gssPrincipal = principal;
            _gssToken = null;
            LogVerbose("Calling InitializeSecurityContext." + ((_gssServerToken != null) ? (" Server Token has " + _gssServerToken.Length + " bytes.") : ""));
            _gssContext.TryNegotiateToken(principal, _kerberosDelegation, false, _gssServerToken, out _gssToken);
            LogVerbose("Authenticating with username '" + _gssContext.GetAuthenticatedUser() + "'.");
        }

        /// <summary>
        /// Repeats the realm, identity and credential steps on the current key-exchange context,
        /// then returns that context's signature over `data` for the gssapi-keyex request.
        /// </summary>
        private byte[] SignGssKeyExchange(byte[] data)
        {
            byte[] mic = null;

            bool useRealm = true;
            string realm = _kerberosRealm;
            useRealm = _gssContext.IsKerberos();

            bool hasPassword = GetPassword() != null && GetPassword().Length > 0;
            if (useRealm)
            {
                if (realm == null || realm.Length == 0)
                {
                    if (GetGssPrincipal() == null || GetGssPrincipal().Length == 0 || hasPassword)
                    {
                        LogVerbose("Looking up default Kerberos Realm.");
                        realm = _gssContext.GetDomainControllerFor(null);
                    }
                }
            }
            if (realm != null && realm.Length != 0)
            {
                LogVerbose("Using Kerberos Realm '" + realm + "'.");
            }
            if (hasPassword)
            {
                _gssContext.SetIdentity(GetUserName() + (useRealm ? "@" + realm : ""), null, GetPassword());
            }
            string principal = GetGssPrincipal();
            if (useRealm)
            {
                if (principal == null || principal.Length == 0)
                {
                    principal = "host/" + GetRemoteHost() + "@" + realm;
                }
            }
            if (useRealm)
            {
                LogVerbose("Acquiring client Kerberos credentials with service principal '" + principal + "'.");
            }
            _gssContext.AcquireCredentials(principal, false);
            // The key exchange fed the server's final token to the context, so it is complete here.
            LogVerbose("Authenticating with username '" + _gssContext.GetAuthenticatedUser() + "'.");
            LogVerbose("Signing GSSAPI MIC packet.");
            mic = _gssContext.GetMessageSignature(data);
            return mic;
        }

        /// <summary>
        /// Authenticates with a key held by the agent. It asks the agent for its keys through a
        /// shared mapping, offers each key to the server until one is acceptable, has the agent
        /// sign the authentication data and returns the success reply; every failure throws.
        /// </summary>
        private BinaryBuffer AuthenticateWithPageant(string service, BinaryBuffer response)
        {
            string keyAlgorithm = "";
            byte[] keyBlob = null;
            byte[] publicKey = null;
            IntPtr mapping = IntPtr.Zero;
            IntPtr readView = IntPtr.Zero;
            IntPtr pageantWindow = FindWindow(PageantWindowName, PageantWindowName);
            if (pageantWindow == IntPtr.Zero)
            {
                throw new CacheFormatException("Pageant is not running");
            }
            try
            {
                // A random name identifies the mapping, and that name is the data sent with the
                // window message.
                string name = System.IO.Path.GetRandomFileName();
                // Handle -1 requests a mapping backed by the paging file rather than by a disk
                // file, sized `AgentMaxMessageLength`.
                mapping = CreateFileMapping(new IntPtr(-1), 0u, PageReadWrite, 0, AgentMaxMessageLength, name);
                if (mapping == IntPtr.Zero)
                {
                    throw new CacheFormatException("Failed to CreateFileMapping.");
                }
                IntPtr writeView = IntPtr.Zero;
                try
                {
                    // The request is written through a short-lived write view, which its finally
                    // block unmaps before the agent is notified.
                    writeView = MapViewOfFile(mapping, FileMapWrite, 0u, 0u, AgentMaxMessageLength);
                    if (writeView == IntPtr.Zero)
                    {
                        throw new CacheFormatException("Failed to MapViewOfFile for hWrite.");
                    }
                    System.Runtime.InteropServices.Marshal.WriteInt32(writeView, 0, System.Net.IPAddress.NetworkToHostOrder(8188));
                    // The request code sits at offset 4, after a 32-bit field.
                    System.Runtime.InteropServices.Marshal.WriteByte(writeView, 4, AgentRequestIdentities);
                }
                finally
                {
                    if (writeView != IntPtr.Zero)
                    {
                        UnmapViewOfFile(writeView);
                        writeView = IntPtr.Zero;
                    }
                }
                CopyDataStruct copyData = default(CopyDataStruct);
                if (IntPtr.Size == 4)
                {
                    copyData.DataId = new IntPtr(unchecked((int)AgentCopyDataId));
                }
                else
                {
                    copyData.DataId = new IntPtr(AgentCopyDataId);
                }
                // The length includes the terminating zero byte that `StringToCoTaskMemAnsi` adds.
                copyData.DataLength = name.Length + 1;
                try
                {
                    copyData.DataPointer = System.Runtime.InteropServices.Marshal.StringToCoTaskMemAnsi(name);
                    // `SendMessage` returns only after the window has handled the message, so the
                    // reply is already in the mapping when it is read below.
                    SendMessage(pageantWindow, WmCopyData, IntPtr.Zero, ref copyData);
                }
                finally
                {
                    if (copyData.DataPointer != IntPtr.Zero)
                    {
                        System.Runtime.InteropServices.Marshal.FreeCoTaskMem(copyData.DataPointer);
                        copyData.DataPointer = IntPtr.Zero;
                    }
                }
                readView = MapViewOfFile(mapping, FileMapRead, 0u, 0u, AgentMaxMessageLength);
                if (readView == IntPtr.Zero)
                {
                    throw new CacheFormatException("Failed to MapViewOfFile for hRead.");
                }
                if (System.Runtime.InteropServices.Marshal.ReadByte(readView, 4) != AgentIdentitiesAnswer)
                {
                    throw new CacheFormatException("No response from Pageant. Verify this application and Pageant are running under the same user account.");
                }
                // The fields are big-endian, and `HostToNetworkOrder` swaps them to host order on
                // little-endian machines. The key count sits at offset 5.
                int keyCount = System.Net.IPAddress.HostToNetworkOrder(System.Runtime.InteropServices.Marshal.ReadInt32(readView, 5));
                if (keyCount == 0)
                {
                    throw new CacheFormatException("No keys are available from Pageant.");
                }
                // Entries start at offset 9 (4 + 1 + 4). Example: a first blob of length L
                // occupies offsets 13 to 12 + L, and its comment length sits at 13 + L.
                int offset = 9;
                for (int i = 0; i < keyCount; i++)
                {
                    int blobLength = System.Net.IPAddress.HostToNetworkOrder(System.Runtime.InteropServices.Marshal.ReadInt32(readView, offset));
                    offset += 4;
                    keyBlob = new byte[blobLength];
                    for (int j = 0; j < blobLength; j++)
                    {
                        keyBlob[j] = System.Runtime.InteropServices.Marshal.ReadByte(readView, offset + j);
                    }
                    offset += blobLength;
                    int commentLength = System.Net.IPAddress.HostToNetworkOrder(System.Runtime.InteropServices.Marshal.ReadInt32(readView, offset));
                    offset += 4;
                    byte[] comment = new byte[commentLength];
                    for (int j = 0; j < commentLength; j++)
                    {
                        comment[j] = System.Runtime.InteropServices.Marshal.ReadByte(readView, offset + j);
                    }
                    offset += commentLength;
                    TextUtilities.ToBase64(comment);
                    BinaryBuffer request = new BinaryBuffer(keyBlob);
                    // The algorithm name is the first string inside the key blob.
                    keyAlgorithm = request.ReadStringDefault();
                    KeyMaterial agentKey = new KeyMaterial(99, keyBlob, "", "");
                    publicKey = GetPublicKeyBlob(agentKey);
                    request = SshTransport.CreateMessage(50);
                    request.WriteStringWithEncoding(_userName, "UTF-8");
                    request.WriteStringWithEncoding(service, "US-ASCII");
                    request.WriteStringWithEncoding("publickey", "US-ASCII");
                    request.WriteBool(false);
                    request.WriteString(keyAlgorithm);
                    request.WriteBlob(publicKey);
                    // Each key is offered without a signature. The first type-60 reply stops the
                    // loop, with `keyBlob` and `publicKey` still holding that key.
                    response = SendAndReceive(request, new byte[]
                    {
                        60,
                        51,
                        MsgUserAuthSuccess
                    });
                    if (SshTransport.MessageTypeOf(response) == 60)
                    {
                        break;
                    }
                }
            }
            finally
            {
                // The identities mapping is released before signing; the sign step creates a new
                // one.
                if (readView != IntPtr.Zero)
                {
                    UnmapViewOfFile(readView);
                    readView = IntPtr.Zero;
                }
                if (mapping != IntPtr.Zero)
                {
                    CloseHandle(mapping);
                    mapping = IntPtr.Zero;
                }
            }
            // If no key drew a type-60 reply, execution skips to the final throw.
            if (response != null)
            {
                if (SshTransport.MessageTypeOf(response) == 60)
                {
                    BinaryBuffer readyData = SshTransport.CreateMessage(50);
                    readyData.WriteStringWithEncoding(_userName, "UTF-8");
                    readyData.WriteStringWithEncoding(service, "US-ASCII");
                    readyData.WriteStringWithEncoding("publickey", "US-ASCII");
                    readyData.WriteBool(true);
                    readyData.WriteString(keyAlgorithm);
                    readyData.WriteBlob(publicKey);
                    BinaryBuffer signedData = new BinaryBuffer();
                    signedData.WriteBlob(GetSshSessionId());
                    // The signed data is built as in local public-key authentication: the session
                    // id blob plus the request from offset 5, before the signature is added.
                    signedData.AppendBytes(readyData.GetTail(5));
                    byte[] dataToSign = signedData.ToArray();
                    try
                    {
                        string name = System.IO.Path.GetRandomFileName();
                        mapping = CreateFileMapping(new IntPtr(-1), 0u, PageReadWrite, 0, AgentMaxMessageLength, name);
                        if (mapping == IntPtr.Zero)
                        {
                            throw new CacheFormatException("Failed to CreateFileMapping.");
                        }
                        IntPtr writeView = IntPtr.Zero;
                        try
                        {
                            writeView = MapViewOfFile(mapping, FileMapWrite, 0u, 0u, AgentMaxMessageLength);
                            if (writeView == IntPtr.Zero)
                            {
                                throw new CacheFormatException("Failed to MapViewOfFile for hWrite.");
                            }
                            System.Runtime.InteropServices.Marshal.WriteInt32(writeView, 0, System.Net.IPAddress.NetworkToHostOrder(8188));
                            System.Runtime.InteropServices.Marshal.WriteByte(writeView, 4, AgentSignRequest);
                            // Layout: code at 4, key length at 5, key from 9, data length at 9 +
                            // L, data from 13 + L. Example: L = 279 puts the data length at 288
                            // and the data from 292.
                            System.Runtime.InteropServices.Marshal.WriteInt32(writeView, 5, System.Net.IPAddress.NetworkToHostOrder(keyBlob.Length));
                            for (int i = 0; i < keyBlob.Length; i++)
                            {
                                System.Runtime.InteropServices.Marshal.WriteByte(writeView, 9 + i, keyBlob[i]);
                            }
                            System.Runtime.InteropServices.Marshal.WriteInt32(writeView, 9 + keyBlob.Length, System.Net.IPAddress.NetworkToHostOrder(dataToSign.Length));
                            for (int i = 0; i < dataToSign.Length; i++)
                            {
                                System.Runtime.InteropServices.Marshal.WriteByte(writeView, 13 + keyBlob.Length + i, dataToSign[i]);
                            }
                        }
                        finally
                        {
                            if (writeView != IntPtr.Zero)
                            {
                                UnmapViewOfFile(writeView);
                                writeView = IntPtr.Zero;
                            }
                        }
                        CopyDataStruct copyData;
                        copyData = default(CopyDataStruct);
                        if (IntPtr.Size == 4)
                        {
                            copyData.DataId = new IntPtr(unchecked((int)AgentCopyDataId));
                        }
                        else
                        {
                            copyData.DataId = new IntPtr(AgentCopyDataId);
                        }
                        copyData.DataLength = name.Length + 1;
                        try
                        {
                            copyData.DataPointer = System.Runtime.InteropServices.Marshal.StringToCoTaskMemAnsi(name);
                            SendMessage(pageantWindow, WmCopyData, IntPtr.Zero, ref copyData);
                        }
                        finally
                        {
                            if (copyData.DataPointer != IntPtr.Zero)
                            {
                                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(copyData.DataPointer);
                                copyData.DataPointer = IntPtr.Zero;
                            }
                        }
                        readView = MapViewOfFile(mapping, FileMapRead, 0u, 0u, AgentMaxMessageLength);
                        if (readView == IntPtr.Zero)
                        {
                            throw new CacheFormatException("Failed to MapViewOfFile for hRead.");
                        }
                        if (System.Runtime.InteropServices.Marshal.ReadByte(readView, 4) != AgentSignResponse)
                        {
                            throw new CacheFormatException("No response from Pageant. Verify this application and Pageant are running under the same user account.");
                        }
                        // Reply layout: code at 4, signature length at 5, signature bytes from 9.
                        int signatureLength = System.Net.IPAddress.HostToNetworkOrder(System.Runtime.InteropServices.Marshal.ReadInt32(readView, 5));
                        byte[] signature = new byte[signatureLength];
                        for (int i = 0; i < signatureLength; i++)
                        {
                            signature[i] = System.Runtime.InteropServices.Marshal.ReadByte(readView, 9 + i);
                        }
                        readyData.WriteBlob(signature);
                        response = SendAndReceive(readyData, new byte[]
                        {
                            MsgUserAuthSuccess,
                            51
                        });
                        if (SshTransport.MessageTypeOf(response) == MsgUserAuthSuccess)
                        {
                            return response;
                        }
                        // A failure reply after signing throws, so `AuthenticateUser` handles it
                        // like any other agent failure.
                        throw new CacheFormatException("Sign get response SSH_MSG_USERAUTH_FAILURE.");
                    }
                    finally
                    {
                        if (readView != IntPtr.Zero)
                        {
                            UnmapViewOfFile(readView);
                            readView = IntPtr.Zero;
                        }
                        if (mapping != IntPtr.Zero)
                        {
                            CloseHandle(mapping);
                            mapping = IntPtr.Zero;
                        }
                    }
                }
            }
            // Reached when the agent had keys but the server accepted none of them.
            throw new CacheFormatException("Pageant does not contain the required key.");
        }
        /// <summary>
        /// Formats a count of seconds after 1970-01-01 as text; for example, 86400 gives
        /// "1970-01-02 00:00:00".
        /// </summary>
        private string FormatUnixTime(long seconds)
        {
            var epoch = new Asn1TimeCodec("19700101000000+00:00");
            var time = epoch.PlusSeconds((int)(seconds));
            return time.FormatAs("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Parses an RSA host certificate. It reads the public exponent and modulus, checks the
        /// validity window against the current time, checks the CA's RSA signature and returns
        /// HostKey, CAKey and Result entries. Result is "False" after expiry, a bad signature or
        /// any parse error.
        /// </summary>
        protected internal Hashtable ParseSignedHostKey(byte[] certificate)
        {
            // Because of these defaults, a parse failure still yields the whole certificate as
            // HostKey, an empty CAKey, and Result "False" from the catch block.
            Hashtable hashtable = new Hashtable();
            ThreadHelper.SyncedSet(hashtable, "HostKey", certificate);
            ThreadHelper.SyncedSet(hashtable, "CAKey", EmptyData.EmptyByteArray);
            ThreadHelper.SyncedSet(hashtable, "Result", "True");
            try
            {
                BinaryBuffer reader = new BinaryBuffer(certificate);
                // Skips the type name and one blob, reads e and n, skips 8 bytes, a 32-bit value,
                // a string and a blob, and then reads the two validity bounds.
                reader.ReadStringDefault();
                reader.ReadBlob();
                byte[] e = reader.ReadBlob();
                byte[] n = reader.ReadBlob();
                reader.ReadBytes(8);
                reader.ReadUInt32();
                reader.ReadStringDefault();
                reader.ReadBlob();
                long validAfter = reader.ReadUInt64();
                long validBefore = reader.ReadUInt64();
                // A bound with the top bit set reads as negative (all ones reads as -1) and is
                // treated as having no upper limit.
                if (validBefore < 0)
                {
                    validBefore = long.MaxValue;
                }
                reader.ReadBlob();
                reader.ReadBlob();
                reader.ReadBlob();
                byte[] caKey = reader.ReadBlob();
                BinaryBuffer caReader = new BinaryBuffer(caKey);
                caReader.ReadStringDefault();
                byte[] caExponent = caReader.ReadBlob();
                byte[] caModulus = caReader.ReadBlob();
                long now = TextUtilities.CurrentUnixMillis();
                if (now < validAfter || now > validBefore)
                {
                    LogVerbose($"The server host key is expired.(valid after: {FormatUnixTime(validAfter)}  valid before: {FormatUnixTime(validBefore)}).");
                    ThreadHelper.SyncedSet(hashtable, "Result", "False");
                }
                else
                {
                    // Everything before the signature blob is the signed part. The position after
                    // the CA key gives its length, and the reader rewinds to copy it.
                    int signedLength = reader.GetPosition();
                    reader.Rewind();
                    byte[] signedData = reader.ReadBytes(signedLength);
                    byte[] signatureBlob = reader.ReadBlob();
                    caReader = new BinaryBuffer(signatureBlob);
                    string signatureAlgorithm = caReader.ReadStringDefault();
                    byte[] signature = caReader.ReadBlob();
                    // rsa-sha2-256 selects SHA256, rsa-sha2-512 selects SHA512, and any other name
                    // selects SHA1.
                    string signatureHash = TextUtilities.EqualsIgnoreCase(signatureAlgorithm, "rsa-sha2-256") ? "SHA256" : (TextUtilities.EqualsIgnoreCase(signatureAlgorithm, "rsa-sha2-512") ? "SHA512" : "SHA1");
                    // The CA signature is checked as RSA with the hash named by the signature
                    // algorithm, using the CA key's exponent and modulus.
                    if (!CryptoHelper.VerifyData(new System.Security.Cryptography.RSAParameters
                    {
                        Exponent = caExponent,
                        Modulus = caModulus
                    }, signature, signedData, signatureHash))
                    {
                        LogVerbose("Failed to verify signed host key.");
                        ThreadHelper.SyncedSet(hashtable, "Result", "False");
                    }
                }
                // A plain ssh-rsa blob built from e and n replaces the certificate as HostKey,
                // even when Result is already "False".
                BinaryBuffer hostKey = new BinaryBuffer();
                hostKey.WriteString("ssh-rsa");
                hostKey.WriteBlob(e);
                hostKey.WriteBlob(n);
                ThreadHelper.SyncedSet(hashtable, "HostKey", hostKey.ToArray());
                ThreadHelper.SyncedSet(hashtable, "CAKey", caKey);

            }
            catch (Exception ex)
            {
                LogVerbose("Failed to parse signed host key: " + CacheFormatException.GetMessage(ex));
                ThreadHelper.SyncedSet(hashtable, "Result", "False");
            }
            return hashtable;
        }

        /// <summary>
        /// Handles key-exchange replies by algorithm family. Group exchange expects type 31 in
        /// state 1 and then type 33 in state 2. GSS exchange handles continue, host key, complete
        /// and error messages. Plain Diffie-Hellman expects type 31 in state 1. Unmatched types go
        /// to the base user-auth handler.
        /// </summary>
        private bool HandleKeyExchangeMessage(BinaryBuffer message)
        {
            if (KeyExchangeNames.IsGroupExchange(NegotiatedKexAlgorithm))
            {
                switch (SshTransport.MessageTypeOf(message))
                {
                    case 31:
                        {
                            // Example: a group message that arrives in state 2 is a protocol error
                            // rather than a second group.
                            if (KeyExchangeState != 1)
                            {
                                string text = "Received unexpected message SSH_MSG_KEX_DH_GEX_GROUP from server.";
                                throw new CacheFormatException(ProtocolError, text);
                            }
                            ProcessGroupParameters(message);
                            KeyExchangeState = 2;
                            break;
                        }
                    case 33:
                        {
                            if (KeyExchangeState != 2)
                            {
                                string text = "Received unexpected message SSH_MSG_KEX_DH_GEX_REPLY from server.";
                                throw new CacheFormatException(ProtocolError, text);
                            }
                            VerifyServerHostKey(message);
                            KeyExchangeState = 3;
                            break;
                        }
                    default:
                        return base.HandleUserAuthMessage(message);
                }
            }
            else
            {
                if (KeyExchangeNames.IsGssKeyExchange(NegotiatedKexAlgorithm))
                {
                    switch (SshTransport.MessageTypeOf(message))
                    {
                        case 31:
                            {
                                // Continue message: the server token feeds a new context step, and
                                // the resulting token goes back as type 31.
                                _gssServerToken = message.ReadBlob();
                                InitializeGssKeyExchange();
                                message = SshTransport.CreateMessage(31);
                                message.WriteBlob(_gssToken);
                                SendMessageNoKexWait(message, true);
                                break;
                            }
                        case 33:
                            {
                                gssHostKey = message.ReadBlob();
                                SetServerHostKeyBlob(gssHostKey);
                                break;
                            }
                        case 32:
                            {
                                if (KeyExchangeNames.IsGssEcdh(NegotiatedKexAlgorithm))
                                {
                                    SetEcdhPublicKey(message.ReadBlob());
                                }
                                else
                                {
                                    SetServerDhPublic(new BigIntegerValue(1, message.ReadBlob()));
                                }
                                byte[] mic = message.ReadBlob();
                                bool hasToken = message.ReadBool();
                                // Without a final token nothing further happens here, and the
                                // state stays as it was.
                                if (!hasToken)
                                {
                                    break;
                                }
                                _gssServerToken = message.ReadBlob();
                                KeyExchangeState = 3;
                                // The final token completes the context, and the server's MIC over
                                // H must verify under it (RFC 4462 2.1); a bad MIC throws.
                                ComputeExchangeHash();
                                _gssContext.TryNegotiateToken(_gssPrincipal, _kerberosDelegation, false, _gssServerToken, out _gssToken);
                                _gssContext.VerifyMessageSignature(GetExchangeHash(), mic);
                                DeriveSessionKeys();
                                if (deferNewKeys)
                                {
                                    break;
                                }
                                SendNewKeys();
                                break;
                            }
                        case 34:
                            {
                                // Two 32-bit numbers and a trailing string are read and dropped;
                                // only the message text is reported.
                                message.ReadUInt32();
                                message.ReadUInt32();
                                string errorMessage = message.ReadStringDefault();
                                message.ReadStringDefault();
                                string text = "GSS Key exchange error: " + errorMessage;
                                throw new CacheFormatException(ProtocolError, text);
                            }
                        default:
                            return base.HandleUserAuthMessage(message);
                    }
                }
                else
                {
                    switch (SshTransport.MessageTypeOf(message))
                    {
                        case 31:
                            {
                                // Example: a reply arriving in state 3, after an exchange has
                                // completed, throws instead of being verified again.
                                if (KeyExchangeState != 1)
                                {
                                    string text = "Received unexpected message SSH_MSG_KEXDH_REPLY from server.";
                                    throw new CacheFormatException(ProtocolError, text);
                                }
                                VerifyServerHostKey(message);
                                KeyExchangeState = 3;
                                break;
                            }
                        default:
                            return base.HandleUserAuthMessage(message);
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// By default this does nothing, so `cancel[0]` stays false and every scheduled retry runs;
        /// `AttemptReconnect` passes the two trailing arguments as 0.
        /// </summary>
        protected internal virtual void OnRetryCheck(string host, int port, int attempt, int remaining, int maxRetryCount, int retryInterval, int extra1, int extra2, bool[] cancel)
        {
        }

        public override void OnDisconnectMessage(int code, string description)
        {
            base.OnDisconnectMessage(code, description);
            if (_eventHandler != null)
            {
                _eventHandler.OnServerDisconnect(code, description);
            }
        }

        /// <summary>
        /// Only the source, code and text reach the handler; `detail` is dropped and the base class
        /// is not called.
        /// </summary>
        public override void OnConnectionStatus(string source, int code, string text, string detail)
        {
            if (_eventHandler != null)
            {
                _eventHandler.OnStatus(source, code, text);
            }
        }
        /// <summary>
        /// Base handling runs first, then the handler; after that `LoggedIn` is cleared and every
        /// channel entry is removed.
        /// </summary>
        public override void OnConnectionClosed(int code, string description)
        {
            base.OnConnectionClosed(code, description);
            if (_eventHandler != null)
            {
                _eventHandler.OnDisconnected(code, description);
            }
            LoggedIn = false;
            Hashtable channels = GetChannelTable();
            IEnumerator keys = ThreadHelper.DictionaryKeys(channels);
            while (keys.MoveNext())
            {
                string key = (string)keys.Current;
                channels.Remove(key);
            }
        }

        /// <summary>
        /// Errors go only to the event handler; without one they are dropped.
        /// </summary>
        public override void OnErrorRaised(int code, string description)
        {
            if (_eventHandler != null)
            {
                _eventHandler.OnError(code, description);
            }
        }
        protected internal override void OnChannelOpened(SshClientChannel channel)
        {
            if (_eventHandler != null)
            {
                _eventHandler.OnChannelOpened(channel.GetLocalChannelId() + "");
            }
        }
        protected internal override void OnChannelEof(SshClientChannel channel)
        {
            if (_eventHandler != null)
            {
                _eventHandler.OnChannelEof(channel.GetLocalChannelId() + "");
            }
        }

        protected internal override void OnChannelDone(SshClientChannel channel)
        {
            if (_eventHandler != null)
            {
                _eventHandler.OnChannelDone(channel.GetLocalChannelId() + "");
            }
        }

        protected internal override void OnChannelDataIn(SshClientChannel channel, BinaryBuffer data)
        {
            if (_eventHandler != null)
            {
                // The handler receives the payload, read as one blob from `data`.
                _eventHandler.OnChannelData(channel.GetChannelId(), data.ReadBlob());
            }
        }

        protected internal override void OnChannelRequest(SshClientChannel channel, string requestType, BinaryBuffer data, bool[] success)
        {
            if (_eventHandler != null)
            {
                _eventHandler.OnChannelRequest(channel.GetChannelId(), requestType, data.ToArray(), success);

            }
        }

        protected internal override void OnExtendedData(SshClientChannel channel, string type, BinaryBuffer data)
        {
            if (_eventHandler != null)
            {
                _eventHandler.OnExtendedData(channel.GetChannelId(), type, data.ToArray());
            }
        }
        protected internal override void OnChannelClose(SshClientChannel channel)
        {
            if (_eventHandler != null)
            {
                _eventHandler.OnChannelClose(channel.GetChannelId());
            }
        }

        protected internal virtual void OnCustomAuthentication(string[] data)
        {
            if (_promptHandler != null)
            {
                _promptHandler.OnCustomAuthentication(data);
            }
        }

        /// <summary>
        /// Without a prompt handler, `accept[0]` keeps the value computed in `VerifyServerHostKey`.
        /// </summary>
        protected internal virtual void OnHostKeyVerify(byte[] hostKey, string fingerprint, string algorithm, string certSubject, string certIssuer, string rawCertData, bool[] accept)
        {
            if (_promptHandler != null)
            {
                _promptHandler.OnHostKeyVerify(hostKey, fingerprint, algorithm, certSubject, certIssuer, rawCertData, accept);
            }
        }

        protected internal override void OnLogMessage(string message)
        {
            if (_promptHandler != null)
            {
                _promptHandler.OnLogMessage(message);
            }
        }
        public override void OnMessageReceived(int code, string description, string detail)
        {
            if (_promptHandler != null)
            {
                _promptHandler.OnMessageReceived(code, description, detail);
            }
        }

        /// <summary>
        /// Without a handler, `response[0]` keeps the caller's value, for example the empty default
        /// in password prompts.
        /// </summary>
        protected internal virtual void OnInteractivePrompt(string name, string instructions, string prompt, string[] response, bool echo)
        {
            if (_promptHandler != null)
            {
                _promptHandler.OnInteractivePrompt(name, instructions, prompt, response, echo);
            }
        }
        protected internal override void OnSignatureRequest(string name, string type, byte[] data, bool[] accept)
        {
            if (_eventHandler != null)
            {
                _eventHandler.OnSignatureRequest(name, type, data, accept);
            }
        }
        #region "Unmanaged functions"
        /// <summary>
        /// Creates a named mapping; `AuthenticateWithPageant` passes handle -1, read-write
        /// protection and a size of `AgentMaxMessageLength`.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Kernel32")]
        private static extern IntPtr CreateFileMapping(IntPtr hFile, uint lpAttributes, uint flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpsFileMappingName);
        [System.Runtime.InteropServices.DllImport("Kernel32")]
        private static extern IntPtr OpenFileMapping(uint dwDesiredAccess, int bInheritHandle, string lpsFileMappingName);
        /// <summary>
        /// Maps a view with the given access; the callers treat a zero return as failure.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Kernel32")]
        private static extern IntPtr MapViewOfFile(IntPtr hMapObject, uint dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, uint dwNumberBytesToMap);
        [System.Runtime.InteropServices.DllImport("Kernel32")]
        private static extern int UnmapViewOfFile(IntPtr lpBaseAddress);
        [System.Runtime.InteropServices.DllImport("Kernel32")]
        private static extern int CloseHandle(IntPtr hObject);
        /// <summary>
        /// Finds a top-level window by class and title, and returns zero when none exists.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32")]
        private static extern IntPtr FindWindow(string p, string p1);
        /// <summary>
        /// Overload that takes the copy-data structure by reference; it sends the mapping name to
        /// the agent window.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref CopyDataStruct lParam);
        #endregion
    }
}
