/*
 * Bridges a TLS engine and a QUIC connection. It starts the TLS handshake in QUIC mode, moves
 * handshake bytes between the two, and turns TLS secrets into packet protection keys for the
 * Initial, Handshake, early-data and application levels. Output produced during StartHandshake is
 * buffered and returned to the caller; once handshaking, output goes straight to the connection.
 * It runs key updates, keeping the previous read keys until EndKeyUpdate, computes Retry integrity
 * tags, and decides certificate acceptance before passing certificate and session events on.
 */
using System;
using System.Collections;

namespace Certificates;

internal class TlsHandshake : HandshakeBase, IStreamReader, IConnectionSink
{
	public static byte[] RetryKeyAlt1 = new byte[16];

	public static byte[] RetryNonceAlt1 = new byte[12];

	public static byte[] RetryKeyAlt2 = new byte[16];

	public static byte[] RetryNonceAlt2 = new byte[12];

	public static byte[] InitialSaltAlt1 = new byte[20];

	private static byte[] InitialSaltAlt2 = new byte[20];

	/// <summary>
	/// Defaults that each instance's _retryKey, _retryNonce and _initialSalt start from, and that
	/// Reset restores.
	/// </summary>
	public static byte[] RetryKey = new byte[16];

	public static byte[] RetryNonce = new byte[12];

	public static byte[] InitialSalt = new byte[20];

	public const int StateIdle = 0;

	public const int StateStarting = 1;

	public const int StateHandshaking = 2;

	public const int StateEstablished = 3;

	public const int StateClosed = 4;

	public const int LevelInitial = 0;

	public const int LevelHandshake = 1;

	public const int LevelApplication = 2;

	public const int LevelEarlyData = 3;

	private const int CipherAes128Gcm = 4865;

	private const int CipherAes256Gcm = 4866;

	private const int CipherChaCha20Poly1305 = 4867;

	public const int TagLength = 16;

	private TransportParameters _localTransportParameters;

	private ILogSink _tls;

	/// <summary>
	/// Holds one of the State constants; StartHandshake moves it from 1 to 2, and Reset sets it
	/// back to 0.
	/// </summary>
	private int _state;

	private PacketProtection _earlyKeys;

	private PacketProtection _initialClientKeys;

	private PacketProtection _initialServerKeys;

	private PacketProtection _handshakeClientKeys;

	private PacketProtection _handshakeServerKeys;

	private PacketProtection _applicationClientKeys;

	private PacketProtection _applicationServerKeys;

	private QuicConnection _connection;

	private bool _clientMode = true;

	private bool _keyUpdating;

	private int _keyPhase;

	private long _keyUpdateDeadline;

	private byte[] _clientSecret = ConfigurableProvider.EmptyBytes;

	private byte[] _serverSecret = ConfigurableProvider.EmptyBytes;

	private string _applicationProtocols = "";

	/// <summary>
	/// Read keys of the phase before the last update, kept until EndKeyUpdate.
	/// </summary>
	private PacketProtection _previousKeys;

	private bool _acceptAnyCertificate;

	private CertificateManager _trustedCertificate;

	private CertificateManager _peerCertificate;

	/// <summary>
	/// Collects TLS output written while the state is not 2; StartHandshake returns and clears it.
	/// </summary>
	private ByteBuffer _handshakeBuffer = new ByteBuffer();

	private ByteBuffer _outputBuffer = new ByteBuffer();

	private byte[] _initialSalt = InitialSalt;

	private byte[] _retryKey = RetryKey;

	private byte[] _retryNonce = RetryNonce;

	/// <summary>
	/// Connection ID the Initial keys were last derived from; it stays empty until the first
	/// successful derivation.
	/// </summary>
	private byte[] _initialConnectionId = ConfigurableProvider.EmptyBytes;

	/// <summary>
	/// -1 while no key update is in progress.
	/// </summary>
	private long _keyUpdatePacketNumber = -1L;

	private CertificateManager _localCertificate;

	public TlsHandshake(QuicConnection connection)
	{
		_connection = connection;
	}

	public bool IsServer()
	{
		return _connection.IsServer();
	}

	public PacketProtection GetEarlyReadKeys()
	{
		return _earlyKeys;
	}

	public PacketProtection GetEarlyWriteKeys()
	{
		// Early data uses one key set for both directions, so the read and write getters return
		// the same object.
		return _earlyKeys;
	}

	public PacketProtection GetInitialClientKeys()
	{
		return _initialClientKeys;
	}

	public PacketProtection GetInitialServerKeys()
	{
		return _initialServerKeys;
	}

	public PacketProtection GetHandshakeClientKeys()
	{
		return _handshakeClientKeys;
	}

	public PacketProtection GetHandshakeServerKeys()
	{
		return _handshakeServerKeys;
	}

	public PacketProtection GetApplicationClientKeys()
	{
		return _applicationClientKeys;
	}

	public PacketProtection GetApplicationServerKeys()
	{
		return _applicationServerKeys;
	}

	public string GetServerName()
	{
		return _tls.GetServerName();
	}

	public void SetServerName(string serverName)
	{
		_tls.SetServerName(serverName);
	}

	public string GetApplicationProtocols()
	{
		return _applicationProtocols;
	}

	public void SetApplicationProtocols(string protocols)
	{
		_applicationProtocols = protocols;
	}

	public TransportParameters GetLocalTransportParameters()
	{
		return _localTransportParameters;
	}

	public void SetLocalTransportParameters(TransportParameters parameters)
	{
		_localTransportParameters = parameters;
	}

	public int GetKeyPhase()
	{
		return _keyPhase;
	}

	public bool IsKeyUpdating()
	{
		return _keyUpdating;
	}

	public long GetKeyUpdatePacketNumber()
	{
		return _keyUpdatePacketNumber;
	}

	public PacketProtection GetPreviousKeys()
	{
		return _previousKeys;
	}

	public long GetKeyUpdateDeadline()
	{
		return _keyUpdateDeadline;
	}

	public Hashtable GetProperties()
	{
		return _tls.GetProperties();
	}

	public TransportParameters GetPeerTransportParameters()
	{
		byte[] data;
		// Null until the TLS engine holds the peer's parameters. After that they are decoded again
		// on each call, giving a new object every time.
		if ((data = _tls.GetRemoteTransportParameters()) == null)
		{
			return null;
		}
		TransportParameters parameters = new TransportParameters();
		parameters.Decode(data);
		return parameters;
	}

	public void SetLargestPacketNumber(int level, bool incoming, long packetNumber)
	{
		PacketProtection keys = null;
		switch (level)
		{
		case 0:
			// Incoming packets use the peer's keys and outgoing packets use our own; for example,
			// a server reading an Initial packet updates the client Initial keys.
			keys = ((!incoming) ? (_connection.IsServer() ? GetInitialServerKeys() : GetInitialClientKeys()) : (_connection.IsServer() ? GetInitialClientKeys() : GetInitialServerKeys()));
			break;
		case 1:
			keys = ((!incoming) ? (_connection.IsServer() ? GetHandshakeServerKeys() : GetHandshakeClientKeys()) : (_connection.IsServer() ? GetHandshakeClientKeys() : GetHandshakeServerKeys()));
			break;
		case 2:
			keys = ((!incoming) ? (_connection.IsServer() ? GetApplicationServerKeys() : GetApplicationClientKeys()) : (_connection.IsServer() ? GetApplicationClientKeys() : GetApplicationServerKeys()));
			break;
		}
		keys.LargestPacketNumber = packetNumber;
	}

	public bool HasHandshakeSecrets()
	{
		// Both directions' secrets must exist before handshake keys can be derived.
		return _tls.GetClientHandshakeSecret() != null && _tls.GetServerHandshakeSecret() != null;
	}

	public bool HasApplicationSecrets()
	{
		return _tls.GetClientApplicationSecret() != null && _tls.GetServerApplicationSecret() != null;
	}

	public CertificateManager GetPeerCertificate()
	{
		return _peerCertificate;
	}

	public CertificateManager GetTrustedCertificate()
	{
		return _trustedCertificate;
	}

	public void SetTrustedCertificate(CertificateManager certificate)
	{
		_trustedCertificate = certificate;
	}

	public CertificateManager GetLocalCertificate()
	{
		return _localCertificate;
	}

	public void SetLocalCertificate(CertificateManager certificate)
	{
		_localCertificate = certificate;
	}

	public bool GetAcceptAnyCertificate()
	{
		return _acceptAnyCertificate;
	}

	public void SetAcceptAnyCertificate(bool accept)
	{
		_acceptAnyCertificate = accept;
	}

	public void DeriveEarlyKeys()
	{
		byte[] secret = _tls.GetEarlySecret();
		_earlyKeys = PacketProtection.Create(secret, null);
	}

	public void DeriveInitialKeys(byte[] connectionId)
	{
		// The same connection ID as last time means the Initial keys are already current, so
		// nothing is recomputed.
		if (!ByteBuffer.ContentEquals(connectionId, _initialConnectionId))
		{
			// A failure leaves the old keys and the recorded ID in place, so a later call with the
			// same ID tries again.
			try
			{
				// The initial secret is HKDF-Extract of the connection ID with the current salt.
				// "client in" and "server in" then give 32-byte per-direction secrets, and the
				// null suite selects AES-128-GCM sizes.
				byte[] initialSecret = CipherSuite.HkdfExtract(3, _initialSalt, connectionId);
				byte[] clientSecret = PacketProtection.ExpandLabel(3, initialSecret, "client in", 32);
				byte[] serverSecret = PacketProtection.ExpandLabel(3, initialSecret, "server in", 32);
				_initialClientKeys = PacketProtection.Create(clientSecret, null);
				_initialServerKeys = PacketProtection.Create(serverSecret, null);
				_initialConnectionId = connectionId;
				// Later-level keys are cleared so they are derived again after the Initial keys
				// change.
				_handshakeClientKeys = null;
				_handshakeServerKeys = null;
				_applicationClientKeys = null;
				_applicationServerKeys = null;
			}
			catch (Exception)
			{
			}
		}
	}

	public void DeriveHandshakeKeys()
	{
		// Keys are derived once and then kept until Reset or a new Initial derivation clears them.
		if (_handshakeClientKeys == null)
		{
			_handshakeClientKeys = PacketProtection.Create(_tls.GetClientHandshakeSecret(), _tls.GetCipherSuite());
			_handshakeServerKeys = PacketProtection.Create(_tls.GetServerHandshakeSecret(), _tls.GetCipherSuite());
		}
	}

	public void DeriveApplicationKeys()
	{
		// Same once-only rule as the handshake keys; key updates replace these through
		// UpdateApplicationKeys instead.
		if (_applicationClientKeys == null)
		{
			_applicationClientKeys = PacketProtection.Create(_tls.GetClientApplicationSecret(), _tls.GetCipherSuite());
			_applicationServerKeys = PacketProtection.Create(_tls.GetServerApplicationSecret(), _tls.GetCipherSuite());
		}
	}

	public void ProcessHandshakeData(byte[] data)
	{
		try
		{
			_tls.ProcessInput(data);
		}
		catch (Exception ex)
		{
			// Any engine error reaches the caller wrapped in a QuicException.
			throw new QuicException(ex);
		}
	}

	public byte[] StartHandshake(TransportParameters parameters)
	{
		try
		{
			// State 1 during Start makes Write buffer the first flight instead of passing it to
			// the connection.
			_state = 1;
			_tls = new ILogSink(_clientMode, 0);
			_tls.SetServerName(_connection.GetRemoteHost());
			_tls.SetReader(this);
			_tls.SetQuicMode(true);
			_tls.SetOptions(12288);
			_tls.SetCipherSuites("TLS_AES_128_GCM_SHA256;TLS_AES_256_GCM_SHA384;TLS_CHACHA20_POLY1305_SHA256");
			_tls.SetSupportedGroups("ecdhe_x25519,ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1");
			_tls.SetApplicationProtocols(_applicationProtocols);
			_tls.SetTransportParameters(parameters.Encode());
			// Start emits the first handshake flight through Write, so it lands in
			// _handshakeBuffer.
			_tls.Start(this);
			byte[] result = _handshakeBuffer.ToArray();
			_handshakeBuffer.Reset();
			_state = 2;
			return result;
		}
		catch (Exception)
		{
			// Any setup failure yields null rather than an exception.
			return null;
		}
	}

	public byte[] ComputeRetryIntegrityTag(byte[] originalConnectionId, byte[] retryPacket)
	{
		try
		{
			ByteBuffer3 pseudoPacket = new ByteBuffer3();
			// Pseudo-packet layout: one length byte, the original destination connection ID, then
			// the Retry packet.
			pseudoPacket.WriteByteValue(originalConnectionId.Length);
			pseudoPacket.AppendBytes(originalConnectionId);
			pseudoPacket.AppendBytes(retryPacket);
			CipherSuite cipherSuite = PacketProtection.CreateAes128Gcm();
			if (cipherSuite.GetCipher() is CngAesGcm)
			{
				((CngAesGcm)cipherSuite.GetCipher()).SetUseSoftwareMode(false);
			}
			cipherSuite.Init(_retryKey, ConfigurableProvider.EmptyBytes);
			cipherSuite.SetParameters(_retryNonce, pseudoPacket.ToArray(), null);
			// AES-128-GCM over an empty plaintext, with the pseudo-packet as associated data,
			// yields the Retry integrity tag.
			return cipherSuite.Encrypt(ConfigurableProvider.EmptyBytes);
		}
		catch (Exception)
		{
			// Failure returns an empty array rather than throwing.
			return ConfigurableProvider.EmptyBytes;
		}
	}

	public void UpdateApplicationKeys()
	{
		// Only the keys used to read the peer's packets are kept as _previousKeys, so packets still
		// using the old phase can be read during the update.
		_previousKeys = _connection.IsServer() ? _applicationClientKeys : _applicationServerKeys;
		// NextKeys keeps header protection, so only payload keys change, in both directions.
		_applicationClientKeys = PacketProtection.NextKeys(_applicationClientKeys);
		_applicationServerKeys = PacketProtection.NextKeys(_applicationServerKeys);
	}

	public void StartKeyUpdate(long packetNumber, int keyPhase)
	{
		// Start and End must alternate; a second start without an end throws.
		if (_keyUpdating)
		{
			throw new QuicException("startKeyUpdating: IsKeyUpdating is true");
		}
		_keyUpdating = true;
		// The old keys remain usable until about one probe timeout from now.
		_keyUpdateDeadline = FileSystem.StreamUtil.CurrentMillis() + _connection.GetRttEstimator().GetProbeTimeout(0L);
		_keyUpdatePacketNumber = packetNumber;
		_keyPhase = keyPhase;
		_connection.LogVerbose("KeyUpdate Start: PktNum(" + packetNumber + "), KeyPhase(" + keyPhase + ")");
	}

	public void EndKeyUpdate()
	{
		if (!_keyUpdating)
		{
			throw new QuicException("endKeyUpdating: IsKeyUpdating is false");
		}
		_keyUpdating = false;
		_keyUpdateDeadline = 0L;
		_keyUpdatePacketNumber = -1L;
		// Once the previous keys are dropped, packets of the old phase can no longer be read.
		_previousKeys = null;
		_connection.LogVerbose("KeyUpdate End");
	}

	public void Reset()
	{
		// The trusted and local certificates, the accept-any flag and the application protocols
		// survive Reset. Everything tied to the handshake returns to its start values.
		_clientSecret = ConfigurableProvider.EmptyBytes;
		_serverSecret = ConfigurableProvider.EmptyBytes;
		_localTransportParameters = null;
		_tls = null;
		_handshakeBuffer.Reset();
		_outputBuffer.Reset();
		_state = 0;
		_earlyKeys = null;
		_initialClientKeys = null;
		_initialServerKeys = null;
		_handshakeClientKeys = null;
		_handshakeServerKeys = null;
		_applicationClientKeys = null;
		_applicationServerKeys = null;
		_initialSalt = InitialSalt;
		_retryKey = RetryKey;
		_retryNonce = RetryNonce;
		_initialConnectionId = ConfigurableProvider.EmptyBytes;
		_keyUpdating = false;
		_keyPhase = 0;
		_keyUpdateDeadline = 0L;
		_previousKeys = null;
		_keyUpdatePacketNumber = -1L;
		_peerCertificate = null;
	}

	public int Read(byte[] buffer, int offset, int count)
	{
		return 0;
	}

	public void Write(byte[] data, int offset, int count, int level, int flags)
	{
		byte[] slice = new byte[count];
		// The range is copied into a new array, so neither the buffer nor the connection holds the
		// engine's own array.
		Array.Copy(data, offset, slice, 0, count);
		// In state 2 output goes straight to the connection; in any other state it waits in
		// _handshakeBuffer.
		if (_state == 2)
		{
			_connection.ProcessHandshakeState(slice);
		}
		else
		{
			_handshakeBuffer.Append(slice);
		}
	}

	public void OnSend(byte[] data)
	{
	}

	public void OnFailure(QuicException error)
	{
	}

	public void OnHandshakeComplete()
	{
		_connection.OnHandshakeDone();
	}

	public void OnClosed(bool graceful)
	{
	}

	public void OnDisconnected()
	{
	}

	public void OnWarning(string message)
	{
		_connection.OnWarning(message);
	}

	public void OnServerCertificate(byte[] certificate, string subject, string issuer, string status, bool[] accept)
	{
		CertificateManager received = new CertificateManager(certificate);
		// Accept-any wins. Otherwise a trusted certificate decides only when the engine has not
		// already accepted and the trusted data is non-empty.
		if (_acceptAnyCertificate)
		{
			accept[0] = true;
		}
		else if (_trustedCertificate != null)
		{
			byte[] trusted = _trustedCertificate.GetRawData();
			if (!accept[0] && trusted.Length != 0)
			{
				// A trusted value matching ChainStatus.AnyCertificate accepts any certificate;
				// otherwise the received certificate must be byte-for-byte equal to it.
				if (StringUtil.Matches(trusted, ChainStatus.AnyCertificate))
				{
					accept[0] = true;
				}
				else
				{
					accept[0] = StringUtil.BytesEqual(trusted, received.GetRawData());
				}
			}
		}
		_peerCertificate = received;
		// The connection receives the same accept array, so it sees the decision made above.
		_connection.OnStatusInfo(certificate, subject, issuer, status, accept);
	}

	public void OnCertificateRequest(string name, byte[] data, string subject, string issuer, string status, bool[] accept)
	{
		_connection.OnDetailedInfo(name, data, subject, issuer, status, accept);
	}

	public void OnSessionValue(string name, string value)
	{
		_connection.OnValueInfo(name, value);
	}

	public void OnSessionInfo(string protocol, string cipher, string keyExchange, int[] strengths, string[] names, string[] values, string[] details)
	{
		_connection.OnFullInfo(protocol, cipher, keyExchange, strengths, names, values, details);
	}
}
