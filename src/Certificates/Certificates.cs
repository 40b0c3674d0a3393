/*
 * Runs a TCP server that keeps each accepted client in a hashtable under a generated id, copies
 * its own settings onto every new connection and routes per-connection calls and events by that
 * id. A client passes through AcceptClient: a capacity check, the block and allow lists and an
 * optional owner filter decide it, then CreateConnection builds it, it is stored in Connections,
 * and InitializeConnection marks it connected on a pool task. Connection events come back through
 * the Handle methods, which notify the owner when it implements IRemoteFileSession and remove
 * entries from Connections and PendingRemovals. StopAllConnections depends on those removals to
 * finish. FileTransferConnection is a line-mode connection that sends commands and then waits for
 * a reply line by pumping ProcessEvents; it also copies file or stream data out and writes
 * received data to a local stream or file. TransferProgress keeps a byte total and the last
 * computed percentage.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Certificates
{
	/// <summary>
	/// Server that owns the table of client connections; the owner passed to the constructor
	/// receives its events when it implements the matching interfaces.
	/// </summary>
	internal class SocketServer
		:TcpServerBase
	{
		/// <summary>
		/// Error code that GetConnection throws with when an id is not in Connections, so every
		/// per-id method fails this way for an unknown id.
		/// </summary>
		public const int InvalidConnectionCode = 0x0000007E;
		public const int ErrorCodeLegacy = 0x00000069;
		public const int ErrorCodeTimeout = 0x0000006C;
		/// <summary>
		/// Set while StopAllConnections runs, so a nested or concurrent call returns at once.
		/// </summary>
		private bool isStopping = false;
		/// <summary>
		/// Stored by SetEnabled and copied to each new connection as its active flag in
		/// AcceptClient.
		/// </summary>
		protected internal bool IsEnabled = false;
		/// <summary>
		/// Set only when the owner implements IConnectionSink; when it is null the Forward methods
		/// do nothing.
		/// </summary>
		internal protected IConnectionSink EventSink = null;
		private bool passiveMode = false;
		private int retryCount = 0;
		private int connectionTimeout = 0;
		private int idleTimeout = 0;
		/// <summary>
		/// Set only when the owner implements IRemoteFileSession; when it is null, FilterConnection
		/// and every Notify and Raise method do nothing.
		/// </summary>
		private IRemoteFileSession fileSession = null;
		/// <summary>
		/// A new client is refused once Connections.Count reaches this value (see AcceptClient and
		/// HasFreeSlot).
		/// </summary>
		protected internal int MaxConnections = 100000;
		/// <summary>
		/// Given to every connection built by CreateConnection, so all connections share one
		/// session cache; ResetDefaults replaces it with a new one.
		/// </summary>
		protected internal SessionCache Options = new SessionCache();
		private int preferredDhGroupBits = 2048;
		/// <summary>
		/// Maps the generated id string to its connection; entries are added in AcceptClient and
		/// removed in HandleConnectionClosed or HandleConnectionDropped.
		/// </summary>
		public Hashtable Connections = new Hashtable();
		/// <summary>
		/// Ids whose close was reported with code 0 but which are still in Connections until
		/// HandleConnectionDropped removes them.
		/// </summary>
		public FileSystem.ObjectList PendingRemovals = new FileSystem.ObjectList();
		private byte[] sslCertificate = ConfigurableProvider.EmptyBytes;
		private int maxLineLength = 2048;
		/// <summary>
		/// "*", null or blank lets every address through; otherwise a comma-separated list of
		/// patterns.
		/// </summary>
		private string allowedClients = "*";
		/// <summary>
		/// Comma-separated patterns; null or empty blocks nobody.
		/// </summary>
		private string blockedClients = "";
		/// <summary>
		/// The order matters: fileSession is taken from the owner first, then ResetDefaults runs,
		/// then the sink is wired. A CngException from SetSslStartMode(3) is ignored, so
		/// construction still succeeds.
		/// </summary>
		public SocketServer(object owner, object lockObject)
		 : base(owner, lockObject)
		{
			if (owner is IRemoteFileSession)
			{
				fileSession = (IRemoteFileSession)owner;
			}
			ResetDefaults();
			if (owner is IConnectionSink)
			{
				EventSink = (IConnectionSink)owner;
				SetSslClientMode(false);
				try
				{
					SetSslStartMode(3);
				}
				catch (CngException)
				{
				}
			}
		}
		public override void Reinitialize()
		{
			ResetDefaults();
		}
		/// <summary>
		/// Restores the server-level defaults and replaces Connections, PendingRemovals and Options
		/// with new objects. idleTimeout, allowedClients, blockedClients and the owner references
		/// are left as they were. Buffer sizes are set only when LineEndings.GetVersion() is 6 or
		/// more.
		/// </summary>
		private void ResetDefaults()
		{
			MaxConnections = 100000;
			isStopping = false;
			IsEnabled = false;
			Options = new SessionCache();
			preferredDhGroupBits = 2048;
			Connections = new Hashtable();
			PendingRemovals = new FileSystem.ObjectList();
			sslCertificate = ConfigurableProvider.EmptyBytes;
			passiveMode = false;
			retryCount = 0;
			connectionTimeout = 0;
			maxLineLength = 2048;
			SetTimeout(0);
			if (LineEndings.GetVersion() >= 6)
			{
				SetReceiveBufferSize(65536);
				SetSendBufferSize(OptionsCompat);
			}
			useDefaultHost = false;
			allowFallback = true;
		}
		/// <summary>
		/// When disposing and not yet disposed, all connections are shut down before the base class
		/// handles the change.
		/// </summary>
		public override void OnActivationChanged(bool disposing)
		{
			if (((disposing)) && (!IsDisposed))
			{
				StopAllConnections();
			}
			base.OnActivationChanged(disposing);
		}
		/// <summary>
		/// Each Send method looks up the connection with GetConnection, so an unknown id throws a
		/// CngException with InvalidConnectionCode and nothing is sent.
		/// </summary>
		public virtual void SendString(object connectionId, string text)
		{
			GetConnection(connectionId).SendString(text);
		}
		public void SendStream(object connectionId, FileSystem.ByteStream stream)
		{
			GetConnection(connectionId).SendStream(stream);
		}
		public void SendBytes(object connectionId, byte[] data)
		{
			GetConnection(connectionId).SendBytes(data);
		}
		public void SendBytesRaw(object connectionId, byte[] data)
		{
			GetConnection(connectionId).SendBytesRaw(data);
		}
		public void SendByteRange(object connectionId, byte[] data, int offset, int length)
		{
			GetConnection(connectionId).SendByteRange(data, offset, length);
		}
		/// <summary>
		/// Encodes the text with the server's current encoding and sends the bytes through
		/// SendBytesRaw.
		/// </summary>
		public virtual void SendEncodedText(object connectionId, string text)
		{
			SendBytesRaw(connectionId, ByteArrayHelper.EncodeString(text, GetEncoding()));
		}
		public void SendDataStream(object connectionId, FileSystem.ByteStream stream)
		{
			GetConnection(connectionId).SendDataStream(stream);
		}
		/// <summary>
		/// Appends CrLfText before encoding with TextEncoder, so the peer receives one terminated
		/// line.
		/// </summary>
		public void SendLine(object connectionId, string text)
		{
			GetConnection(connectionId).SendBytes(TextEncoder.GetBytes(text + CrLfText));
		}
		/// <summary>
		/// Does the same as SendDataStream.
		/// </summary>
		public void SendContentStream(object connectionId, FileSystem.ByteStream stream)
		{
			GetConnection(connectionId).SendDataStream(stream);
		}
		public void SendCode(object connectionId, int code)
		{
			GetConnection(connectionId).SendCode(code);
		}
		public void FlushConnection(object connectionId)
		{
			GetConnection(connectionId).Flush();
		}
		public void ShutdownConnection(object connectionId)
		{
			GetConnection(connectionId).Shutdown();
		}
		public virtual void DisableConnectionReuse(object connectionId)
		{
			GetConnection(connectionId).SetReuseEnabled(false);
		}
		public void DisconnectClient(string connectionId)
		{
			GetConnection(connectionId).Disconnect();
		}
		public void StopServer()
		{
			StopAllConnections();
		}
		/// <summary>
		/// Start and Stop2 only switch listening on or off; existing connections stay open after
		/// Stop2.
		/// </summary>
		public void Start()
		{
			SetListening(true);
		}
		public void Stop2()
		{
			SetListening(false);
		}
		/// <summary>
		/// Shutdown runs in order. First listening stops, so no new clients arrive. Then events are
		/// pumped once if some connections have not reported a normal close. Then the remaining
		/// connections are forced down. Then events are pumped until the table is empty. The
		/// isStopping flag makes a second call return at once instead of running the sequence
		/// again.
		/// </summary>
		public virtual void StopAllConnections()
		{
			// The flag is tested and set under SyncRoot, so only one caller runs the sequence. A
			// CngException from stopping the listener is ignored, so connections are still shut
			// down.
			lock (SyncRoot)
			{
				if (isStopping)
				{
					return;
				}
				isStopping = true;
				try
				{
					SetListening(false);
				}
				catch (CngException)
				{
				}
			}
			try
			{
				// PendingRemovals gains an id for each close with code 0 (see
				// HandleConnectionClosed). Events are pumped once here, so normal closes already
				// under way can be reported before the rest are forced down.
				if (PendingRemovals.Count < PlatformUtil.DictionaryCount(Connections))
				{
					ProcessEvents();
				}
				// Iterates a clone because HandleConnectionDropped removes entries from
				// Connections while this loop runs. Each lookup reads the live table under the
				// lock, so ids that are already gone give null and are skipped.
				IEnumerator keys = PlatformUtil.DictionaryKeys((Hashtable)Connections.Clone());
				while (keys.MoveNext())
				{
					object key = keys.Current;
					object connection = null;
					lock (SyncRoot)
					{
						connection = PlatformUtil.SyncedGet(Connections, key);
					}
					if (connection != null && connection is ClientConnection)
					{
						((ClientConnection)connection).SetConnected(false, false);
					}
				}
				// Ends only when event handling has removed every entry through
				// HandleConnectionDropped.
				while (PlatformUtil.DictionaryCount(Connections) > 0)
				{
					ProcessEvents();
				}
				PendingRemovals.Clear();
			}
			finally
			{
				// Cleared in finally, so a later call can stop again even after an exception.
				isStopping = false;
			}
		}
		public void RefreshConnection(object connectionId)
		{
			ClientConnection connection = GetConnection(connectionId);
			// Sets the idle counter to the value it already holds; any effect comes from
			// ClientConnection.SetIdleCounter.
			connection.SetIdleCounter(connection.GetIdleCounter());
		}
		public void ResetConnection(object connectionId)
		{
			GetConnection(connectionId).Reset();
		}
		/// <summary>
		/// Only stores the flag; it reaches connections accepted after this call, not ones already
		/// open.
		/// </summary>
		public override void SetEnabled(bool enabled)
		{
			IsEnabled = enabled;
		}
		public override bool GetEnabled()
		{
			return IsEnabled;
		}
		/// <summary>
		/// For each recognised name, a bare name returns the current value as text and a name with
		/// a value stores it and returns "". Names that are not recognised go to the base class.
		/// For example, a bare "MaxConnections" right after ResetDefaults returns "100000".
		/// </summary>
		protected internal override string GetConfigValue(ConfigItem item)
		{
			if (item.NameEquals("MaxConnections"))
			{
				if (item.IsBareName())
				{
					return GetMaxConnections().ToString() ?? "";
				}
				SetMaxConnections(item.GetIntValue());
			}
			else if (item.NameEquals("MaxLineLength") || item.NameEquals("DefaultMaxLineLength"))
			{
				if (item.IsBareName())
				{
					return GetMaxLineLength().ToString() ?? "";
				}
				SetMaxLineLength(item.GetIntValue());
			}
			else if (item.NameEquals("PreferredDHGroupBits"))
			{
				if (item.IsBareName())
				{
					return preferredDhGroupBits.ToString() ?? "";
				}
				preferredDhGroupBits = item.GetIntValue();
			}
			else if (item.NameEquals("SSLProvider"))
			{
				if (item.IsBareName())
				{
					return GetSslProvider() ?? "";
				}
				SetSslProvider(item.GetValue());
			}
			else if (item.NameEquals("SSLCipherStrength"))
			{
				if (item.IsBareName())
				{
					return GetSslCipherStrength().ToString() ?? "";
				}
				SetSslCipherStrength(item.GetIntValue());
			}
			else if (item.NameEquals("SSLEnabledProtocols"))
			{
				if (item.IsBareName())
				{
					return GetSslEnabledProtocols().ToString() ?? "";
				}
				SetSslEnabledProtocols(item.GetIntValue());
			}
			else if (item.NameEquals("SSLEnabledCipherSuites") || item.NameEquals("DefaultSSLEnabledCipherSuites"))
			{
				// With an argument, the call targets the connection with that id: a bare name
				// returns its GetLogUser() and a value is passed to its LogMessage. Without an
				// argument, the server's own cipher suite list is read or written.
				if (!(ByteArrayHelper.IsNullOrEmpty(item.GetArgument())))
				{
					SocketConnection connection = (SocketConnection)GetConnection(item.GetArgument());
					if (item.IsBareName())
					{
						return connection.GetLogUser();
					}
					connection.LogMessage(item.GetValue());
				}
				else
				{
					if (item.IsBareName())
					{
						return GetSslEnabledCipherSuites();
					}
					// Uses the raw value, unlike the other setters, which use GetValue or the
					// typed getters.
					SetSslEnabledCipherSuites(item.GetRawValue());
				}
			}
			else if (item.NameEquals("SSLSecurityFlags"))
			{
				if (item.IsBareName())
				{
					return GetSslSecurityFlags().ToString() ?? "";
				}
				SetSslSecurityFlags(item.GetIntValue());
			}
			else if (item.NameEquals("SSLClientMode"))
			{
				if (item.IsBareName())
				{
					return GetSslClientMode().ToString() ?? "";
				}
				SetSslClientMode(item.GetBoolValue());
			}
			else if (item.NameEquals("KeepAlive"))
			{
				if (item.IsBareName())
				{
					return GetKeepAlive().ToString() ?? "";
				}
				SetKeepAlive(item.GetBoolValue());
			}
			else if (item.NameEquals("Linger"))
			{
				if (item.IsBareName())
				{
					return GetLinger().ToString() ?? "";
				}
				SetLinger(item.GetBoolValue());
			}
			else if (item.NameEquals("DefaultConnectionTimeout"))
			{
				if (item.IsBareName())
				{
					return GetConnectionTimeout().ToString() ?? "";
				}
				SetConnectionTimeout(item.GetIntValue());
			}
			else if (item.NameEquals("AllowedClients"))
			{
				if (item.IsBareName())
				{
					return GetAllowedClients();
				}
				SetAllowedClients(item.GetValue());
			}
			else if (item.NameEquals("BlockedClients"))
			{
				if (item.IsBareName())
				{
					return GetBlockedClients();
				}
				SetBlockedClients(item.GetValue());
			}
			else if (item.NameEquals("DefaultIdleTimeout"))
			{
				if (item.IsBareName())
				{
					return GetIdleTimeout().ToString() ?? "";
				}
				SetIdleTimeout(item.GetIntValue());
			}
			else if (item.NameEquals("IdleTimeout"))
			{
				// Works only per connection: without an argument nothing is read or set and "" is
				// returned.
				if (!(ByteArrayHelper.IsNullOrEmpty(item.GetArgument())))
				{
					ClientConnection connection = GetConnection(item.GetArgument());
					if (item.IsBareName())
					{
						return connection.GetConnectionIdleTimeout().ToString() ?? "";
					}
					connection.SetConnectionIdleTimeout(item.GetIntValue());
				}
			}
			else if (item.NameEquals("SSLNegotiatedVersion") || item.NameEquals("SSLNegotiatedCipherEncAlg") || item.NameEquals("SSLNegotiatedCipher") || item.NameEquals("SSLNegotiatedCipherSuite") || item.NameEquals("SSLNegotiatedKeySize") || item.NameEquals("SSLNegotiatedKeyExchange") || item.NameEquals("SSLNegotiatedKeyExchangeSize"))
			{
				if (item.IsBareName())
				{
					if (!(ByteArrayHelper.IsNullOrEmpty(item.GetArgument())))
					{
						return GetConnection(item.GetArgument()).ApplyConfigProperty(item.GetName());
					}
				}
				else
				{
					return base.GetConfigValue(item);
				}
			}
			else
			{
				return base.GetConfigValue(item);
			}
			return "";
		}
		public byte[] GetSslCertificate()
		{
			return sslCertificate;
		}
		public void SetSslCertificate(byte[] certificate)
		{
			sslCertificate = certificate;
		}
		public bool GetPassiveMode()
		{
			return passiveMode;
		}
		public void SetPassiveMode(bool passive)
		{
			passiveMode = passive;
		}
		public string GetAllowedClients()
		{
			return allowedClients;
		}
		public void SetAllowedClients(string clients)
		{
			allowedClients = clients;
		}
		public string GetBlockedClients()
		{
			lock (SyncRoot)
			{
				return blockedClients;
			}
		}
		public void SetBlockedClients(string clients)
		{
			lock (SyncRoot)
			{
				blockedClients = clients;
			}
		}
		public int GetRetryCount()
		{
			return retryCount;
		}
		/// <summary>
		/// Also switches LogContext tracing on for any count above 0. AcceptClient hands this count
		/// to each new connection's SetTimeout.
		/// </summary>
		public virtual void SetRetryCount(int count)
		{
			retryCount = count;
			LogContext.SetTracing(count > 0);
		}
		public int GetConnectionTimeout()
		{
			return connectionTimeout;
		}
		public void SetConnectionTimeout(int timeout)
		{
			connectionTimeout = timeout;
		}
		public virtual int GetIdleTimeout()
		{
			return idleTimeout;
		}
		public virtual void SetIdleTimeout(int timeout)
		{
			idleTimeout = timeout;
		}
		public int GetMaxLineLength()
		{
			return maxLineLength;
		}
		public void SetMaxLineLength(int length)
		{
			maxLineLength = length;
		}
		protected internal override bool HasFreeSlot()
		{
			return Connections.Count < MaxConnections;
		}
		/// <summary>
		/// Checks run only when listening is being switched on and SSL is required. Then a missing
		/// certificate throws and the cipher suite list is validated before the base class opens
		/// the listener. Switching off never checks anything.
		/// </summary>
		public override void SetListening(bool listening)
		{
			if (((listening)) && (IsSslRequired()))
			{
				if (GetCertificate() == null)
				{
					string message = "A valid certificate is required before the server can be activated.";
					throw new CngException(ErrorNoCertificate, message);
				}
				ClientConnection.CheckCipherSuites(IsFlagged(), GetSslEnabledCipherSuites());
			}
			base.SetListening(listening);
		}
		protected internal override bool AcceptClient(Socket socket)
		{
			// A one-element array lets FilterConnection, and through it the owner's SetFlags,
			// overwrite the decision. The capacity, block and allow checks are combined first, and
			// the filter sees that result and may change it either way.
			bool[] accept = new bool[] { Connections.Count < MaxConnections };
			accept[0] = accept[0] && (!(IsClientBlocked(PlatformUtil.SocketRemoteAddress(socket))) && (IsClientAllowed(PlatformUtil.SocketRemoteAddress(socket))));
			FilterConnection(PlatformUtil.SocketRemoteAddress(socket), PlatformUtil.SocketRemotePort(socket), accept);
			if (accept[0])
			{
				// The id is the socket hash code followed by the current millisecond count; a hash
				// of 1234 at millisecond 1700 gives "12341700".
				string connectionId = socket.GetHashCode().ToString() + FileSystem.StreamUtil.CurrentMillis().ToString();
				ClientConnection connection = CreateConnection(socket, connectionId);
				// Copies every server setting onto the connection before it is stored. Client mode
				// is forced off, so the connection always takes the server role whatever the
				// server's own SslClientMode is.
				connection.SetOutbound(false);
				connection.SetTimeout(GetRetryCount());
				connection.SetConnectTimeout(GetConnectionTimeout());
				connection.SetCertificateData(GetSslCertificate());
				connection.SetPassive(GetPassiveMode());
				connection.SetLineLimit(GetMaxLineLength());
				connection.SetLinger(GetLinger());
				connection.SetLocalHost(GetLocalHost());
				connection.SetLocalPort(GetLocalPort());
				connection.SetKeepAlive(GetKeepAlive());
				connection.SetSendBufferSize(GetSendBufferSize());
				connection.SetReceiveBufferSize(GetReceiveBufferSize());
				connection.SetCloseStreamAfterTransfer(GetCloseStreamAfterTransfer());
				connection.SetTcpNoDelay(GetTcpNoDelay());
				connection.SetCharsetMode(GetCharsetMode());
				connection.SetEncoding(GetEncoding());
				connection.SetCultureName(GetCultureName());
				connection.SetUiCultureName(GetUiCultureName());
				connection.SetSocketOptions(GetSocketOptions());
				connection.SetConnectionOptions(GetConnectionOptions());
				connection.SetFlags(Flags);
				connection.SetSslOptions(GetSslOptions());
				connection.SetSslCipherStrength(GetSslCipherStrength());
				connection.SetSslEnabledCipherSuites(GetSslEnabledCipherSuites());
				connection.SetSslEnabledProtocols(GetSslEnabledProtocols());
				connection.SetSslCertStoreType(GetSslCertStoreType());
				connection.SetSslCertStore(GetSslCertStore());
				connection.SetSslCertStorePassword(GetSslCertStorePassword());
				connection.SetSslCertSubject(GetSslCertSubject());
				connection.SetSslSecurityFlags(GetSslSecurityFlags());
				connection.SetSslRevocationMode(GetSslRevocationMode());
				connection.SetSslStartMode(GetSslStartMode());
				connection.SetSslOptions(GetSslOptions());
				connection.SetSslClientMode(false);
				connection.SetCertificate(GetCertificate());
				connection.SetCertificateContext(GetCertificateContext());
				connection.SetActive(GetEnabled());
				connection.SetOwner(this);
				connection.SetDebugMode(GetDebugMode());
				connection.PreferredDhGroupBits = preferredDhGroupBits;
				connection.SetConnectionIdleTimeout(GetIdleTimeout());
				connection.SetTransferOptions(GetTransferOptions());
				connection.SetProtocolOptions(GetProtocolOptions());
				connection.SetSecurityOptions(GetSecurityOptions());
				connection.SetSessionOptions(GetSessionOptions());
				connection.SetStreamOptions(GetStreamOptions());
				connection.SetExtendedOptions(GetExtendedOptions());
				// Stored before the task starts, so events raised during InitializeConnection can
				// already find the id.
				PlatformUtil.SyncedSet(Connections, connectionId, connection);
				// Runs on a pool task, so AcceptClient returns without waiting for the connection
				// to start.
				Task.Run(() => InitializeConnection(connection));
			}
			return accept[0];
		}
		/// <summary>
		/// Applies the configured culture names to the pool thread. Any exception, such as an
		/// unknown culture name, is swallowed, so the connection still starts. The connection is
		/// then marked connected under its own lock.
		/// </summary>
		protected internal virtual void InitializeConnection(object connection)
		{
			try
			{
				if (!(ByteArrayHelper.IsNullOrEmpty(GetUiCultureName())))
				{
					Thread.CurrentThread.CurrentUICulture = new CultureInfo(GetUiCultureName());
				}
				if (!(ByteArrayHelper.IsNullOrEmpty(GetCultureName())))
				{
					Thread.CurrentThread.CurrentCulture = new CultureInfo(GetCultureName());
				}
			}
			catch
			{
			}
			SocketConnection socketConnection = (SocketConnection)connection;
			lock (socketConnection.GetSyncRoot())
			{
				socketConnection.SetConnected(true, false);
			}
		}
		/// <summary>
		/// Overridable factory; the connection shares the server's SyncRoot and session cache.
		/// </summary>
		protected internal virtual ClientConnection CreateConnection(Socket socket, string connectionId)
		{
			SocketConnection connection = new SocketConnection(this, socket, SyncRoot, connectionId);
			connection.SetSessionCache(Options);
			return connection;
		}
		public void SetMaxConnections(int count)
		{
			lock (SyncRoot)
			{
				MaxConnections = count;
			}
		}
		public int GetMaxConnections()
		{
			lock (SyncRoot)
			{
				return MaxConnections;
			}
		}
		/// <summary>
		/// Returns the live table, not a copy, so callers see later additions and removals.
		/// </summary>
		public Hashtable GetConnections()
		{
			return Connections;
		}

		/// <summary>
		/// The lookup runs under SyncRoot; a missing id throws a CngException instead of returning
		/// null.
		/// </summary>
		protected internal ClientConnection GetConnection(object connectionId)
		{
			object connection = null;
			lock (SyncRoot)
			{
				connection = PlatformUtil.SyncedGet(Connections, connectionId);
			}
			if (connection == null)
			{
				throw new CngException(InvalidConnectionCode, "Invalid connectionID.");
			}
			return (ClientConnection)connection;
		}

		/// <summary>
		/// Any ':' gives false. Otherwise the entry counts as a host name if it contains at least
		/// one ASCII letter or '-'. Examples: "10.0.0.*" gives false, "host1" gives true and
		/// "fe80::1" gives false.
		/// </summary>
		public bool IsHostName(string entry)
		{
			if ((entry.Contains(":")))
			{
				return false;
			}
			for (int i = 0; i < entry.Length; i++)
			{
				if ((((((entry[i] >= 'a') && (entry[i] <= 'z'))) || (((('A' <= entry[i]) && (entry[i] <= 'Z'))))) || ((entry[i] == '-'))))
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Each trimmed pattern is first tried as a wildcard match against the address. If the
		/// pattern looks like a host name, the address is also compared with each string
		/// PlatformUtil.EmptyStringArray returns for it. The first match allows the client.
		/// </summary>
		public bool IsClientAllowed(string address)
		{
			if ((((allowedClients == null) || (allowedClients.Equals("*"))) || (allowedClients.Trim().Equals(""))))
			{
				return true;
			}
			foreach (string entry in ByteArrayHelper.Split(allowedClients, ","))
			{
				string pattern = entry.Trim();
				if ((WildcardMatcher.IsMatch(address, pattern)))
				{
					return true;
				}
				if ((IsHostName(pattern)))
				{
					foreach (string resolved in PlatformUtil.EmptyStringArray(pattern))
					{
						if ((resolved.ToString().Equals(address)))
						{
							return true;
						}
					}
				}
			}
			return false;
		}
		/// <summary>
		/// Reads the list through GetBlockedClients, so it is read under SyncRoot, and matches it
		/// the same way as IsClientAllowed.
		/// </summary>
		public bool IsClientBlocked(string address)
		{
			string clients = GetBlockedClients();
			if ((ByteArrayHelper.IsNullOrEmpty(clients)))
			{
				return false;
			}
			foreach (string entry in ByteArrayHelper.Split(clients, ","))
			{
				string pattern = entry.Trim();
				if ((WildcardMatcher.IsMatch(address, pattern)))
				{
					return true;
				}
				if ((IsHostName(pattern)))
				{
					foreach (string resolved in PlatformUtil.EmptyStringArray(pattern))
					{
						if ((resolved.ToString().Equals(address)))
						{
							return true;
						}
					}
				}
			}
			return false;
		}
		protected internal virtual void FilterConnection(string address, int port, bool[] accept)
		{
			if ((fileSession != null))
			{
				fileSession.SetFlags(address, port, accept);
			}
		}
		/// <summary>
		/// Ids not in Connections are ignored. A close with code 0 is recorded in PendingRemovals
		/// and the entry stays until HandleConnectionDropped. Any other code removes the entry
		/// right after the notification, so the handler can still reach the connection by id.
		/// </summary>
		public void HandleConnectionClosed(object connectionId, int code, string description)
		{
			if ((Connections.ContainsKey(connectionId)))
			{
				if ((code == 0))
				{
					PendingRemovals.Add(connectionId);
				}
				NotifyConnectionClosed((string)connectionId, code, description);
				if ((((code != 0)) && (Connections.ContainsKey(connectionId))))
				{
					Connections.Remove(connectionId);
				}
			}
		}
		protected internal virtual void NotifyConnectionClosed(string connectionId, int code, string description)
		{
			if ((fileSession != null))
			{
				fileSession.SendFileLines(connectionId, code, description);
			}
		}
		/// <summary>
		/// Passes received data on to the owner unchanged, keyed by the connection id.
		/// </summary>
		public void HandleDataReceived(object connectionId, byte[] data, bool complete)
		{
			RaiseDataReceived((string)connectionId, data, complete);
		}
		protected internal virtual void RaiseDataReceived(string connectionId, byte[] data, bool complete)
		{
			if ((fileSession != null))
			{
				fileSession.WriteBlob(connectionId, data, complete);
			}
		}
		/// <summary>
		/// Notifies first, then removes the id from PendingRemovals and Connections under the lock.
		/// This removal is what lets the wait loop in StopAllConnections finish.
		/// </summary>
		public void HandleConnectionDropped(object connectionId, int code, string description)
		{
			if ((Connections.ContainsKey(connectionId)))
			{
				NotifyConnectionDropped((string)connectionId, code, description);
				lock (SyncRoot)
				{
					if ((PendingRemovals.Contains(connectionId)))
					{
						PendingRemovals.RemoveItem(connectionId);
					}
					Connections.Remove(connectionId);
				}
			}
		}
		protected internal virtual void NotifyConnectionDropped(string connectionId, int code, string description)
		{
			if ((fileSession != null))
			{
				fileSession.SendRemoteFile(connectionId, code, description);
			}
		}
		public void HandleSessionEnded(object connectionId)
		{
			NotifySessionEnded((string)connectionId);
		}
		public virtual void NotifySessionEnded(string connectionId)
		{
			if ((fileSession != null))
			{
				fileSession.DeleteRemote(connectionId);
			}
		}
		/// <summary>
		/// The owner receives the description prefixed with the id; id "42" and description "x"
		/// give "42: x".
		/// </summary>
		public void HandleConnectionError(object connectionId, int code, string description)
		{
			NotifyConnectionError((string)connectionId, code, description);
		}
		protected internal virtual void NotifyConnectionError(string connectionId, int code, string description)
		{
			if ((fileSession != null))
			{
				fileSession.ReceiveFile(connectionId, code, connectionId + ": " + description);
			}
		}
		/// <summary>
		/// Server-level errors use the id "0", so the owner receives "0: " followed by the message.
		/// </summary>
		public override void OnError(int code, string message)
		{
			NotifyConnectionError("0", code, message);
		}
		/// <summary>
		/// The Forward methods pass their arguments to EventSink unchanged and do nothing when no
		/// sink is set.
		/// </summary>
		public virtual void ForwardCommand(object connectionId, string text)
		{
			if ((EventSink != null))
			{
				EventSink.SendText((string)connectionId, text);
			}
		}
		public virtual void ForwardBinaryCommand(object connectionId, byte[] data, string command, string argument, string reply, bool[] handled)
		{
			if ((EventSink != null))
			{
				EventSink.SendCommand((string)connectionId, data, command, argument, reply, handled);
			}
		}
		public virtual void ForwardListCommand(object connectionId, string command, string path, int[] codes, string[] names, string[] descriptions, string[] entries)
		{
			if ((EventSink != null))
			{
				EventSink.SendExtended((string)connectionId, command, path, codes, names, descriptions, entries);
			}
		}
		/// <summary>
		/// After the base class, the state goes to each connection in a snapshot of the table whose
		/// idle timeout is above 0; other connections are skipped.
		/// </summary>
		internal override void PropagateState(int state)
		{
			base.PropagateState(state);
			Hashtable snapshot = (Hashtable)Connections.Clone();
			IEnumerator keys = PlatformUtil.DictionaryKeys(snapshot);
			while (keys.MoveNext())
			{
				object key = keys.Current;
				ClientConnection connection = (ClientConnection)PlatformUtil.SyncedGet(snapshot, key);
				if (((connection != null)) && (connection.GetConnectionIdleTimeout() > 0))
				{
					connection.PropagateState(state);
				}
			}
		}
	}

	internal class TransferModes
	{
		internal const int Ascii = 0;
		internal const int Binary = 1;
	}

	/// <summary>
	/// Connection that sends text commands and waits for a reply line, and copies file or stream
	/// data in either direction.
	/// </summary>
	internal class FileTransferConnection
		:ClientConnection
	{
		protected internal const int StateNone = 0;
		protected internal const int StateActive = 1;
		/// <summary>
		/// Last reply line decoded from ReceiveBuffer; null while a reply is awaited, and
		/// WaitForResponse loops until it is set.
		/// </summary>
		protected internal string ResponseText = null;
		/// <summary>
		/// Upload source; TransferFileTo prefers it over a file name, and SetFilePath with a
		/// non-empty path clears it.
		/// </summary>
		protected internal FileSystem.ByteStream InputStream = null;
		/// <summary>
		/// Used in OpenLocalFile: 0 throws the open error, 1 reports it through NotifyError and any
		/// other value drops it.
		/// </summary>
		protected internal int ErrorAction = 0;
		/// <summary>
		/// Download target; WriteDataRange writes here in preference to the local file.
		/// </summary>
		protected internal FileSystem.ByteStream LocalStream = null;
		private FileSystem.RandomAccessFile localFile = null;
		protected internal int transferType = 0;
		/// <summary>
		/// Running count of bytes written, increased in OnBytesWritten.
		/// </summary>
		internal long bytesTransferred = 0L;
		internal int AsciiMode = 0;
		/// <summary>
		/// Holds received bytes that do not yet form a complete line.
		/// </summary>
		protected internal ByteBuffer ReceiveBuffer = new ByteBuffer();
		protected internal string FilePath = "";
		protected internal string LocalFilePath = "";
		protected internal TransferProgress[] ProgressTrackers = new TransferProgress[] { new TransferProgress(), new TransferProgress() };
		internal FileTransferConnection(object owner, object lockObject)
		 :this(owner, (Socket)null, lockObject)
		{
		}
		/// <summary>
		/// New connections start with a timeout of 60 and line mode on.
		/// </summary>
		internal FileTransferConnection(object owner, Socket socket, object lockObject)
		 : base(owner, socket, lockObject)
		{
			SetTimeout(60);
			SetLineMode(true);
		}
		internal static string ConcatPaths(string basePath, string relativePath)
		{
			return ByteArrayHelper.CombinePaths(basePath, relativePath);
		}
		/// <summary>
		/// A non-zero SSL start mode is kept. When it is 0, the mode becomes 2 if the remote port
		/// equals AsciiMode and 1 otherwise.
		/// </summary>
		internal override void ResolveMode()
		{
			SslMode = GetSslStartMode();
			if ((SslMode == 0))
			{
				SslMode = ((GetRemotePort() == AsciiMode) ? 2 : 1);
			}
		}
		public virtual int GetTransferType()
		{
			return transferType;
		}
		public virtual void SetTransferType(int type)
		{
			transferType = type;
		}
		public string GetResponseText()
		{
			if ((ResponseText == null))
			{
				return "";
			}
			return ResponseText;
		}
		public virtual string GetLocalFilePath()
		{
			return LocalFilePath;
		}
		/// <summary>
		/// Null is stored as "". A non-empty path clears LocalStream, so the later of the two
		/// setters decides where data goes; an empty path leaves the stream as it was.
		/// </summary>
		public virtual void SetLocalFilePath(string path)
		{
			LocalFilePath = ByteArrayHelper.NullToEmpty(path);
			if ((LocalFilePath.Length != 0))
			{
				LocalStream = null;
			}
		}
		public FileSystem.ByteStream GetLocalStream()
		{
			return LocalStream;
		}
		public void SetLocalStream(FileSystem.ByteStream stream)
		{
			LocalStream = stream;
		}
		public string GetFilePath()
		{
			return FilePath;
		}
		/// <summary>
		/// Same rule as SetLocalFilePath: a non-empty path clears InputStream.
		/// </summary>
		public void SetFilePath(string path)
		{
			FilePath = ByteArrayHelper.NullToEmpty(path);
			if ((FilePath.Length != 0))
			{
				InputStream = null;
			}
		}
		public FileSystem.ByteStream GetInputStream()
		{
			return InputStream;
		}
		public virtual void SetInputStream(FileSystem.ByteStream stream)
		{
			InputStream = stream;
		}
		internal override void ResetState()
		{
			base.ResetState();
			ProtocolPhase = 1;
		}
		/// <summary>
		/// Writes the bytes with mode 1 and then blocks until a reply line arrives.
		/// </summary>
		internal void SendBinary(byte[] data)
		{
			WriteBytes(data, 1);
			WaitForResponse();
		}
		internal void SendCommand(string command, string terminator)
		{
			SendFormatted(command, null, terminator);
		}
		/// <summary>
		/// The argument is added after a space only when it is non-empty; ("RETR", "a.txt", "\r\n")
		/// sends "RETR a.txt\r\n". A null command sends nothing but still waits, so a reply can be
		/// read without sending anything.
		/// </summary>
		internal void SendFormatted(string command, string argument, string terminator)
		{
			if ((command != null))
			{
				if ((((argument != null)) && ((argument.Length > 0))))
				{
					command = command + " " + argument;
				}
				SendText(command + terminator);
			}
			WaitForResponse();
		}
		internal void SendEncodedBytes(string text, int mode)
		{
			WriteBytes(TextEncoder.GetBytes(text), mode);
		}
		internal void SendText(string text)
		{
			SendTextToStream(text, null);
		}
		internal void SendTextToStream(string text, FileSystem.ByteStream target)
		{
			WriteBytesToStream(TextEncoder.GetBytes(text), 1, target);
		}
		internal void SendRaw(byte[] data)
		{
			WriteBytes(data, 1);
		}
		internal override void WriteBytes(byte[] data, int mode)
		{
			WriteBuffer(data, 0, data.Length, mode, null);
		}
		internal void WriteBytesToStream(byte[] data, int mode, FileSystem.ByteStream target)
		{
			WriteBuffer(data, 0, data.Length, mode, target);
		}
		/// <summary>
		/// With a target stream, the bytes go to that stream, and OnBytesWritten is called only
		/// when mode is not 1; an IOException becomes a CngException. Without a target, the bytes
		/// go to the socket.
		/// </summary>
		internal void WriteBuffer(byte[] data, int offset, int length, int mode, FileSystem.ByteStream target)
		{
			if ((target != null))
			{
				try
				{
					target.Write(data, offset, length);
					if ((mode != 1))
					{
						OnBytesWritten(length, data);
					}
					return;
				}
				catch (IOException ex)
				{
					throw new CngException(ErrorBadState, ex.Message);
				}
			}
			SendToSocket(data, offset, length, mode);
		}
		/// <summary>
		/// Does nothing while connected. Otherwise it clears the waiting flag, discards buffered
		/// input and calls SetConnected(true, true), all under the lock.
		/// </summary>
		internal virtual void AbortTransfer()
		{
			lock (SyncRoot)
			{
				if ((IsConnected()))
				{
					return;
				}
				SetWaiting(false);
				ReceiveBuffer.Reset();
				SetConnected(true, true);
			}
		}
		/// <summary>
		/// Holds SyncRoot and pumps events at least once, then keeps pumping until the connection
		/// reports it is no longer connected.
		/// </summary>
		internal void DrainTransfer()
		{
			lock (SyncRoot)
			{
				SetWaiting(true);
				do
				{
					ProcessEvents();
				}
				while (IsConnected());
			}
		}
		/// <summary>
		/// A blank-line terminator is appended, so IndexOf always finds one. The result runs up to
		/// and including the CRLF before the first blank line. "A: 1\r\nB: 2" gives "A: 1\r\nB:
		/// 2\r\n"; "A: 1\r" is completed to "A: 1\r\n\r\n" and gives "A: 1\r\n".
		/// </summary>
		protected internal static string ExtractHeaders(string text)
		{
			if ((((text == null)) || ((text.Length == 0))))
			{
				return "";
			}
			string terminated = text.EndsWith("\r", StringComparison.Ordinal) ? text + "\n\r\n" : text + "\r\n\r\n";
			int end = terminated.IndexOf("\r\n\r\n", StringComparison.Ordinal);
			return ByteArrayHelper.Substring(terminated, 0, end + 2);
		}
		/// <summary>
		/// Decodes the challenge with the Base64 codec and computes HMAC-MD5 over it, keyed with
		/// the secret. Each hash byte becomes two lowercase hex digits, padded with a leading zero,
		/// so 0x0A gives "0a". The codec then encodes "user hex" and returns the encoded bytes. A
		/// CryptographicException is rethrown as a CngException.
		/// </summary>
		internal byte[] ComputeHmacResponse(byte[] challenge, string user, string secret)
		{
			Base64 codec = new Base64(null, SyncRoot);
			codec.SetFormat(1);
			codec.SetLineBreaks(false);
			codec.SetEncodedData(challenge);
			codec.Convert(1);
			try
			{
				KeyedHashAlgorithm hmac = CryptoCompat.CreateKeyedHashAlgorithm("hmacmd5");
				CryptoCompat.SetKeyedHashKey(hmac, ByteArrayHelper.ToBytes(secret));
				byte[] hash = hmac.ComputeHash(codec.GetDecodedData());
				string hex = "";
				for (int i = 0; i < hash.Length; i++)
				{
					string digit = ByteArrayHelper.ToHexString(((hash[i] & 0xFF)))
						.ToLower(System.Globalization.CultureInfo.InvariantCulture);
					hex += ((digit.Length == 1) ? "0" + digit : digit);
				}
				codec.SetDecodedData(ByteArrayHelper.ToBytes(user + " " + hex));
				codec.Convert(2);
			}
			catch (CryptographicException ex)
			{
				throw new CngException(ex.Message);
			}
			return codec.GetEncodedData();
		}
		protected internal bool HasLocalSource()
		{
			return ((LocalStream != null) || (LocalFilePath.Length != 0));
		}
		/// <summary>
		/// With an InputStream, the result is the bytes left in its base stream; length 1000 at
		/// position 300 gives 700. An empty MemoryStream at position 0 that still has bytes
		/// available reports Available() instead. An IOException falls back to Available(), and any
		/// other exception gives 0. Without a stream, the size of FilePath is used, and a missing
		/// file throws; with neither, the result is 0.
		/// </summary>
		protected internal long GetSourceLength()
		{
			if ((InputStream != null))
			{
				try
				{
					try
					{
						Stream stream = InputStream.BaseStream;
						if ((((stream.Length == 0L) && (stream.Position == 0L) && ((object)stream is MemoryStream) && InputStream.Available() > 0)))
						{
							return InputStream.Available();
						}
						return stream.Length - stream.Position;
					}
					catch (IOException)
					{
					}
					return InputStream.Available();
				}
				catch (Exception)
				{
					return 0L;
				}
			}
			if ((((FilePath != null)) && ((FilePath.Length > 0))))
			{
				FileSystem.FileHandle file = new FileSystem.FileHandle(FilePath);
				if ((!(file.Exists())))
				{
					throw new CngException(ErrorBufferTooSmall, "Specified file does not exist.");
				}
				return file.Size;
			}
			return 0L;
		}
		/// <summary>
		/// Offset 0 deletes any existing file first, so the download starts empty. A larger offset
		/// keeps the file and cuts it to that length; an 800-byte file with offset 500 keeps 500
		/// bytes and writing continues at 500.
		/// </summary>
		protected internal virtual void OpenLocalFile(long offset)
		{
			try
			{
				if ((offset == 0L))
				{
					FileSystem.FileHandle file = new FileSystem.FileHandle(LocalFilePath);
					if ((file.Exists()))
						file.Delete();
				}
				localFile = new FileSystem.RandomAccessFile(LocalFilePath, "w");
				localFile.SeekTo(offset);
				if ((offset > 0L))
				{
					localFile.SetLength(offset);
				}
			}
			catch (IOException)
			{
				CngException error = new CngException(ErrorBadState, "Cannot open/write file \"" + LocalFilePath + "\".");
				switch (ErrorAction)
				{
					case 0:
						throw error;
					case 1:
						NotifyError(error);
						break;
				}
			}
		}
		protected internal void WriteData(byte[] data, byte[] suffix)
		{
			WriteDataRange(data, 0, data.Length, suffix);
		}
		/// <summary>
		/// Writes to LocalStream when it is set, otherwise to the local file, and nothing is
		/// written when neither is open. A non-empty suffix follows the data. On an IOException,
		/// both local targets are closed before the CngException is thrown.
		/// </summary>
		protected internal void WriteDataRange(byte[] data, int offset, int length, byte[] suffix)
		{
			if ((LocalStream != null))
			{
				try
				{
					LocalStream.Write(data, offset, length);
					if ((suffix.Length != 0))
					{
						LocalStream.WriteAll(suffix);
					}
				}
				catch (IOException)
				{
					CloseLocalStreams();
					throw new CngException(ErrorBadState, "Cannot write to local stream.");
				}
			}
			else if ((localFile != null))
			{
				try
				{
					localFile.WriteBytesRange(data, offset, length);
					if ((suffix.Length != 0))
					{
						localFile.WriteBytes(suffix);
					}
				}
				catch (IOException)
				{
					CloseLocalStreams();
					throw new CngException(ErrorBadState, "Cannot write file \"" + LocalFilePath + "\".");
				}
			}
		}
		/// <summary>
		/// LocalStream is closed and released only when CloseStreamAfterTransfer is on; the local
		/// file is always closed. The references are cleared in finally even if Close fails.
		/// </summary>
		protected internal void CloseLocalStreams()
		{
			if ((LocalStream != null) && GetCloseStreamAfterTransfer())
			{
				try
				{
					LocalStream.Close();
				}
				catch (IOException)
				{
				}
				finally
				{
					LocalStream = null;
				}
			}
			if ((localFile != null))
			{
				try
				{
					localFile.Close();
				}
				catch (IOException)
				{
				}
				finally
				{
					localFile = null;
				}
			}
		}
		protected internal void TransferFile(string fileName, int mode, int type, bool append)
		{
			TransferFileTo(fileName, mode, type, append, null);
		}
		/// <summary>
		/// An InputStream that is set takes precedence, and fileName is then ignored.
		/// </summary>
		protected internal void TransferFileTo(string fileName, int mode, int type, bool append, FileSystem.ByteStream target)
		{
			if ((InputStream == null))
			{
				OpenAndTransfer(fileName, mode, type, append, target);
				return;
			}
			TransferFromStream(InputStream, mode, type, append, target);
		}
		protected internal void TransferFileFromPath(string fileName, int mode, int type, bool append)
		{
			OpenAndTransfer(fileName, mode, type, append, null);
		}
		/// <summary>
		/// Type 1 wraps the file in a TextModeStream before copying. Any IOException while opening
		/// or copying becomes a "Cannot open file" CngException. The source is closed in finally,
		/// and errors from that close are ignored.
		/// </summary>
		protected internal void OpenAndTransfer(string fileName, int mode, int type, bool append, FileSystem.ByteStream target)
		{
			FileSystem.ByteStream source = null;
			try
			{
				source = FileSystem.ByteStream.Buffered(new FileSystem.ByteStreamReader(FileSystem.ByteStream.FromStream(new FileSystem.FileReader(fileName))));
				if ((type == 1))
				{
					source = new TextModeStream(source);
				}
				TransferFromStream(source, mode, type, append, target);
			}
			catch (IOException)
			{
				throw new CngException(ErrorBufferTooSmall, "Cannot open file \"" + fileName + "\".");
			}
			finally
			{
				try
				{
					source.Close();
				}
				catch (Exception)
				{
				}
			}
		}
		protected internal void TransferStream(FileSystem.ByteStream source, int mode, int type, bool append)
		{
			TransferFromStream(source, mode, type, append, null);
		}
		/// <summary>
		/// Closes the source after copying when no InputStream is configured or
		/// CloseStreamAfterTransfer is on, so a configured InputStream otherwise stays open for the
		/// caller.
		/// </summary>
		protected internal void TransferFromStream(FileSystem.ByteStream source, int mode, int type, bool append, FileSystem.ByteStream target)
		{
			try
			{
				CopyStream(source, mode, target);
			}
			finally
			{
				if ((((InputStream == null)) || (GetCloseStreamAfterTransfer())))
				{
					try
					{
						source.Close();
					}
					catch (Exception)
					{
					}
				}
			}
		}
		private void CopyStream(FileSystem.ByteStream source, int mode, FileSystem.ByteStream target)
		{
			// Chunks are the configured send buffer size, or 65536 bytes when that size is 0.
			byte[] buffer = new byte[(((GetSendBufferSize() == 0) ? 65536 : GetSendBufferSize()))];
			while (true)
			{
				int read;
				try
				{
					read = source.Read(buffer, 0, buffer.Length);
				}
				catch (IOException ex)
				{
					throw new CngException(ErrorCryptoFailure, ex.Message);
				}
				// -1 marks the end of the source; each chunk read before it is passed to
				// WriteBuffer with the same mode and target.
				if ((read == -1))
					break;
				WriteBuffer(buffer, 0, read, mode, target);
			}
		}
		internal bool TryReadFromBuffer()
		{
			return ReadPendingData(true);
		}
		/// <summary>
		/// An empty terminator never matches, so nothing is consumed. With "\r\n" and a buffer
		/// holding "220 ok\r\nnext", the index is 6, ResponseText becomes "220 ok" and 8 bytes are
		/// removed, leaving "next".
		/// </summary>
		internal bool ReadPendingData(bool consume)
		{
			int index = -1;
			int length = 0;
			byte[] terminator = GetLineTerminator();
			if ((terminator.Length != 0))
			{
				index = ReceiveBuffer.FindIndex(terminator);
				length = terminator.Length;
			}
			if (((!(index == -1)) & consume))
			{
				byte[] buffer = ReceiveBuffer.GetBuffer();
				ResponseText = DecodeResponse(buffer, 0, index);
				ReceiveBuffer.RemoveRange(0, index + length);
			}
			return !(index == -1);
		}
		/// <summary>
		/// Pending errors are raised first. A complete line already in the buffer returns at once;
		/// otherwise events are pumped until ResponseText is set. A disconnect throws LastError, or
		/// a generic closed error when there is none.
		/// </summary>
		internal virtual void WaitForResponse()
		{
			ThrowPendingErrors();
			ResponseText = null;
			if ((((ReceiveBuffer.GetLength() > 0)) && (TryReadFromBuffer())))
			{
				return;
			}
			SetWaiting(true);
			PropagateState(0);
			while ((ResponseText == null))
			{
				if ((!(IsConnected())))
				{
					throw ((LastError == null) ? new CngException(ErrorConnectionClosed, "Connection closed.") : LastError);
				}
				ProcessEvents();
			}
		}
		/// <summary>
		/// Pumps events only once, so ResponseText may still be null when this returns.
		/// </summary>
		internal virtual void ReceiveResponse()
		{
			lock (SyncRoot)
			{
				ThrowPendingErrors();
				ResponseText = null;
				if ((((ReceiveBuffer.GetLength() > 0)) && (TryReadFromBuffer())))
				{
					return;
				}
				SetWaiting(true);
				ProcessEvents();
				SetWaiting(false);
			}
		}
		protected internal virtual string DecodeResponse(byte[] data, int offset, int length)
		{
			return ByteArrayHelper.GetString(data, offset, length);
		}
		/// <summary>
		/// A complete chunk that arrives while the buffer is empty becomes the reply as it is.
		/// Otherwise the chunk is buffered, and a complete chunk gets a terminator appended so its
		/// last piece forms a line. The waiting flag stays set until a full line has been read.
		/// </summary>
		public override void ProcessReceived(byte[] data, bool complete)
		{
			if ((((ReceiveBuffer.GetLength() == 0)) & complete))
			{
				ResponseText = DecodeResponse(data, 0, data.Length);
			}
			else
			{
				ReceiveBuffer.WriteBytes(data);
				if ((complete))
				{
					ReceiveBuffer.AppendText(ByteArrayHelper.BytesToString(GetLineTerminator()));
				}
				if ((!(TryReadFromBuffer())))
				{
					return;
				}
			}
			SetWaiting(false);
		}
		/// <summary>
		/// Counts only while no error is pending and reports the running total with direction 0.
		/// </summary>
		public override void OnBytesWritten(int count, byte[] data)
		{
			if ((LastError == null))
			{
				bytesTransferred += count;
				OnDataChunkReceived(0, bytesTransferred, data);
			}
		}
		/// <summary>
		/// Gives -1 when done exceeds total or total is 0. 50 of 200 gives 25. The integer division rounds down,
		/// so 199 of 200 gives 99.
		/// </summary>
		internal static int ComputePercent(long done, long total)
		{
			if ((done > total) || (total == 0L))
			{
				return -1;
			}
			return (int)((done * 100L / total));
		}
		/// <summary>
		/// These hooks do nothing here; subclasses override them to observe status, progress and
		/// data.
		/// </summary>
		public override void OnStatus(int code, string message)
		{
		}
		public virtual void OnProgressMessage(int code, string message)
		{
		}
		public virtual void OnProgressUpdate(int percent)
		{
		}
		/// <summary>
		/// Copies the given range so the hook receives an array holding just those bytes.
		/// </summary>
		public virtual void OnDataChunk(int direction, long total, byte[] data, int offset, int length)
		{
			OnDataChunkReceived(direction, total, ByteArrayHelper.CopyRange(data, offset, length));
		}
		public virtual void OnDataChunkReceived(int direction, long total, byte[] data)
		{
		}
		public virtual void OnPhaseChanged(int phase)
		{
		}
		protected internal static byte[] SpaceBytes = ByteArrayHelper.GetBytes(" ");
		protected internal static byte[] DashBytes = ByteArrayHelper.GetBytes("-");
	}

	/// <summary>
	/// Holds one transfer's total size and its last computed percentage.
	/// </summary>
	internal class TransferProgress
	{
		internal long TotalBytes = 0L;
		public void SetTotal(long total)
		{
			TotalBytes = total;
		}
		public void Reset()
		{
			TotalBytes = 0L;
			percent = -1;
		}
		/// <summary>
		/// The percentage is recomputed only when both the total and done are above 0; otherwise
		/// the last value stays. With a total of 400, done 100 gives 25, and a later done of 0
		/// still returns 25. Done beyond the total is not capped, so 500 gives 125.
		/// </summary>
		internal int GetPercent(long done)
		{
			if((((TotalBytes > 0L)) && ((done > 0L))))
			{
				percent = (int)(100L * done / TotalBytes);
			}
			return percent;
		}
		/// <summary>
		/// -1 until the first computation and again after Reset.
		/// </summary>
		private int percent = -1;
	}
}
