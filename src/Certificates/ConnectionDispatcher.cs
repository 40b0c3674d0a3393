/*
 * Routes incoming datagrams to per-peer QUIC connections keyed by "host:port". A connection is
 * created only for a first packet of at least 1200 bytes that the connection-request event
 * accepts. The dispatcher owns the key-to-connection table; later packets, sends, closes and
 * disconnects look a connection up by key and throw when it is absent. Connections report back
 * through the On* callbacks, which forward to the Fire* events. A disconnect removes the entry, so
 * the next packet from that peer starts a new connection.
 */
using System.Collections;
using System.Security.Cryptography;

namespace Certificates;

internal class ConnectionDispatcher : ProtocolAdapter
{
	public const int ErrorInvalidConnectionId = 1008;

	public const int ErrorPacketTooShort = 1009;

	/// <summary>
	/// Maps "host:port" strings to QuicConnection2 objects; entries are added in OnDataReceived and
	/// removed in OnDisconnected.
	/// </summary>
	private Hashtable _connections = new Hashtable();

	/// <summary>
	/// Both the timeout and the idle-timeout accessors use this field, so setting either one
	/// changes both.
	/// </summary>
	private int _timeout = 60;

	private long[] _supportedVersions = new long[1] { 4278190109L };

	public ConnectionDispatcher(object owner, object state)
		: base(owner, state)
	{
	}

	public void SetActive(bool active)
	{
		base.SetListening(active);
	}

	public override void OnDataReceived(byte[] packet, string host, int port)
	{
		// Address and port together form the key, so every datagram from the same endpoint reaches
		// the same connection.
		string connectionId = host + ":" + port;
		lock (SyncRoot)
		{
			QuicConnection2 connection = null;
			if (!_connections.ContainsKey(connectionId))
			{
				// An unknown peer must open with a full-size initial packet; shorter ones are
				// reported through OnError and dropped without creating any state.
				if (packet.Length < 1200)
				{
					OnError(ErrorPacketTooShort, "Ignore the QUIC initial packets that length < " + 1200);
					return;
				}
				// The connection object is built before the accept check; if the request is
				// refused, it is discarded without being stored.
				connection = CreateConnection(connectionId);
				// A one-element array lets the event handler change the decision in place.
				bool[] accept = new bool[1] { true };
				FireConnectionRequest(host, port, accept);
				if (!accept[0])
				{
					return;
				}
				// The connection is stored before the first packet is handed over, so callbacks
				// raised while that packet is processed can find it by key.
				PlatformUtil.SyncedSet(_connections, connectionId, connection);
				connection.OnDataReceived(packet, host, port);
			}
			else
			{
				QuicConnection2 existing = GetConnection(connectionId);
				existing.OnDataReceived(packet, host, port);
			}
		}
	}

	protected internal override string ProcessMessage(ConfigItem item)
	{
		return base.ProcessMessage(item);
	}

	public long[] GetSupportedVersions()
	{
		// Returns the field's own array, so changes made by a caller are seen by later calls.
		return _supportedVersions;
	}

	public void SetTimeout(int timeout)
	{
		_timeout = timeout;
	}

	public int GetTimeout()
	{
		return _timeout;
	}

	public Hashtable GetConnections()
	{
		return _connections;
	}

	public bool IsActive()
	{
		return IsListening();
	}

	public void Stop()
	{
		// Only listening stops; connections already in the table stay there.
		SetActive(active: false);
	}

	public void SendToConnection(string connectionId, byte[] data)
	{
		GetConnection(connectionId).Send(data);
	}

	public void CloseConnection(string connectionId)
	{
		GetConnection(connectionId).Close();
	}

	public void DisconnectConnection(string connectionId)
	{
		GetConnection(connectionId).Disconnect();
	}

	public int GetIdleTimeout()
	{
		return _timeout;
	}

	public void SetIdleTimeout(int timeout)
	{
		_timeout = timeout;
	}

	protected internal QuicConnection2 GetConnection(string connectionId)
	{
		object result;
		// A missing key throws QuicException 1008 instead of returning null, so SendToConnection,
		// CloseConnection and DisconnectConnection all fail the same way for an unknown ID.
		if ((result = PlatformUtil.SyncedGet(_connections, connectionId)) == null)
		{
			throw new QuicException(ErrorInvalidConnectionId, "Invalid connectionID.");
		}
		return (QuicConnection2)result;
	}

	private QuicConnection2 CreateConnection(string connectionId)
	{
		return new QuicConnection2(null, new object(), this, connectionId);
	}

	private int GetConnectionCount()
	{
		return _connections.Count;
	}

	public void SendTo(byte[] data, string host, int port)
	{
		// The target endpoint is stored on the adapter itself, so both setters must run before
		// SendBytes.
		SetRemoteHost(host);
		SetRemotePort(port);
		SendBytes(data);
	}

	public void OnConnected(string connectionId, int statusCode, string description)
	{
	}

	public void OnReadyToSend(string connectionId, int statusCode, string description)
	{
	}

	public void OnDataIn(string connectionId, byte[] data)
	{
		FireDataIn(connectionId, data);
	}

	public void OnDisconnected(string connectionId, int statusCode, string description)
	{
		// The disconnect event fires only for a known connection, and it fires before removal so
		// handlers can still look the connection up.
		if (_connections.ContainsKey(connectionId))
		{
			FireDisconnected(connectionId, statusCode, description);
			lock (_connections)
			{
				_connections.Remove(connectionId);
			}
		}
	}

	public void OnConnectionError(string connectionId, int errorCode, string description)
	{
		FireError(connectionId, errorCode, description);
	}

	public void OnLog(string message)
	{
		FireLog(message);
	}

	public void FireInfo(string connectionId, string message)
	{
	}

	public void FireConnected(string connectionId, int statusCode, string description)
	{
	}

	public void FireConnectionRequest(string host, int port, bool[] accept)
	{
	}

	public void FireDataIn(string connectionId, byte[] data)
	{
	}

	public void FireDisconnected(string connectionId, int statusCode, string description)
	{
	}

	public void FireError(string connectionId, int errorCode, string description)
	{
	}

	public void FireLog(string message)
	{
	}
}
