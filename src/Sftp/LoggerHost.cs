using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Sftp
{
  /// <summary>
  /// A log line: isError is true when the line came from the peer over the channel, false when it
  /// was raised in this process.
  /// </summary>
  public delegate void StatusUpdateHandler(object sender, bool isError, int level, string message);

  /// <summary>
  /// The process-wide log and command channel.
  /// </summary>
  internal static class LoggerHost
  {
    public static CommanderClient ControlClient
    {
      get { return CommanderClient.Instance; }
    }
  }

  /// <summary>
  /// Receives what arrives on a CommanderConnection.
  /// </summary>
  public interface CommanderBase
  {
    void HandleEvent(int eventCode, string kind, int uniqueID, string connectionId, string host, string user, string sPrompts, bool bBool, byte[] b64Response, string lastText, int sessionId);
  }

  /// <summary>
  /// Names the channel's callers use: the UI listens on Port (the settings' LogPort) and sends
  /// its commands to RemotePort, which the service announces with "PORT n" / "PING n". The service
  /// listens on a free port (ListenPort) and sends its log lines and messages to LogPort, the
  /// UI's port. A second instance sets Port to the UI's port and Connects to it.
  /// </summary>
  public partial class CommanderClient
  {
    public int RemotePort
    {
      get { return _connection.GetRemotePort(); }
      set { _connection.SetRemotePort(value); }
    }

    public int LogPort
    {
      get { return RemotePort; }
      set { RemotePort = value; }
    }

    public int ListenPort
    {
      get { return _connection.GetListenPort(); }
    }

    public int LogMode
    {
      get { return LogLevel; }
      set { LogLevel = value; }
    }

    public int Protocol { get; set; }

    /// <summary>
    /// Opens the outgoing connection to Port, for a process that only sends.
    /// </summary>
    public void Connect()
    {
      RemotePort = Port;
      _connection.OpenChannel();
    }

    public void Disconnect()
    {
      _connection.CloseChannel();
    }

    public event StatusUpdateHandler StatusUpdated
    {
      add { LogMessage += value; }
      remove { LogMessage -= value; }
    }

    public event Certificates.CommandReceivedHandler CommandReceived
    {
      add { DataReceived += value; }
      remove { DataReceived -= value; }
    }
  }

  /// <summary>
  /// The channel's transport over loopback TCP. A listener accepts any number of peers; each event
  /// is one frame (code, level, text). Outgoing events go over one kept connection to the remote
  /// port, opened on first use and opened anew when the port changes or the peer went away.
  /// </summary>
  public class CommanderConnection : IDisposable
  {
    private readonly CommanderBase _owner;
    private readonly object _syncRoot;
    private readonly object _sendLock = new object();
    private string _listenerHost = IPAddress.Loopback.ToString();
    private string _outgoingHost = IPAddress.Loopback.ToString();
    private int _port;
    private int _remotePort;
    private int _timeout;
    private Encoding _encoding = Encoding.UTF8;
    private TcpListener _listener;
    private int _listenPort;
    private readonly List<TcpClient> _peers = new List<TcpClient>();
    private int _nextPeerId;
    private TcpClient _channel;
    private BinaryWriter _writer;

    public CommanderConnection(CommanderBase owner, object syncRoot)
    {
      _owner = owner;
      _syncRoot = syncRoot;
    }

    public string GetListenerHost() { return _listenerHost; }
    public void SetListenerHost(string host) { _listenerHost = host; }
    public string GetOutgoingHost() { return _outgoingHost; }
    public void SetOutgoingHost(string host) { _outgoingHost = host; }
    public int GetPort() { return _port; }
    public void SetPort(int port) { _port = port; }
    public int GetTimeout() { return _timeout; }
    public void SetTimeout(int timeout) { _timeout = timeout; }
    public void SetCodePage(string name) { _encoding = Encoding.GetEncoding(name); }
    public int GetListenPort() { return _listener != null ? _listenPort : 0; }
    public int GetRemotePort() { return _remotePort; }

    public void SetRemotePort(int port)
    {
      lock (_sendLock)
      {
        if (port != _remotePort)
          CloseChannel();
        _remotePort = port;
      }
    }

    public bool GetConnected()
    {
      return _listener != null;
    }

    /// <summary>
    /// true starts listening on the listener host and port (0 takes a free port); false stops
    /// listening and closes every connection.
    /// </summary>
    public void SetConnected(bool connected)
    {
      if (connected)
      {
        if (_listener != null)
          return;
        TcpListener listener = new TcpListener(IPAddress.Parse(_listenerHost), _port);
        listener.Start();
        _listenPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        _listener = listener;
        Thread thread = new Thread(AcceptLoop);
        thread.IsBackground = true;
        thread.Start(listener);
        return;
      }
      TcpListener old = _listener;
      _listener = null;
      if (old != null)
        old.Stop();
      lock (_peers)
      {
        foreach (TcpClient peer in _peers)
          peer.Close();
        _peers.Clear();
      }
      CloseChannel();
    }

    public void OpenChannel()
    {
      lock (_sendLock)
      {
        if (_channel != null)
          return;
        TcpClient client = new TcpClient(new IPEndPoint(IPAddress.Parse(_outgoingHost), 0));
        if (_timeout > 0)
        {
          client.SendTimeout = _timeout;
          client.ReceiveTimeout = _timeout;
        }
        try
        {
          client.Connect(IPAddress.Parse(_listenerHost), _remotePort);
        }
        catch
        {
          client.Close();
          throw;
        }
        _channel = client;
        _writer = new BinaryWriter(client.GetStream(), _encoding);
      }
    }

    public void CloseChannel()
    {
      lock (_sendLock)
      {
        if (_channel != null)
          _channel.Close();
        _channel = null;
        _writer = null;
      }
    }

    /// <summary>
    /// Sends one event to the remote port. A connection the peer has closed is opened again once.
    /// </summary>
    public void SendEvent(int eventCode, int level, string text)
    {
      lock (_sendLock)
      {
        for (int attempt = 0; ; attempt++)
        {
          bool reused = _channel != null;
          OpenChannel();
          try
          {
            _writer.Write(eventCode);
            _writer.Write(level);
            _writer.Write(text);
            _writer.Flush();
            return;
          }
          catch (IOException)
          {
            CloseChannel();
            if (!reused || attempt > 0)
              throw;
          }
        }
      }
    }

    private void AcceptLoop(object state)
    {
      TcpListener listener = (TcpListener)state;
      while (true)
      {
        TcpClient peer;
        try
        {
          peer = listener.AcceptTcpClient();
        }
        catch (Exception)
        {
          return; // the listener was stopped
        }
        int id;
        lock (_peers)
        {
          _peers.Add(peer);
          id = ++_nextPeerId;
        }
        Thread thread = new Thread(ReadLoop);
        thread.IsBackground = true;
        thread.Start(new object[] { peer, id });
      }
    }

    private void ReadLoop(object state)
    {
      TcpClient peer = (TcpClient)((object[])state)[0];
      int id = (int)((object[])state)[1];
      string host = "";
      try
      {
        host = ((IPEndPoint)peer.Client.RemoteEndPoint).Address.ToString();
        BinaryReader reader = new BinaryReader(peer.GetStream(), _encoding);
        while (true)
        {
          int eventCode = reader.ReadInt32();
          int level = reader.ReadInt32();
          string text = reader.ReadString();
          _owner.HandleEvent(eventCode, "", level, id.ToString(), host, "", text, false, null, text, id);
        }
      }
      catch (Exception)
      {
        // the peer closed the connection, or the listener was stopped
      }
      finally
      {
        lock (_peers)
          _peers.Remove(peer);
        peer.Close();
      }
    }

    public void Dispose()
    {
      SetConnected(false);
    }
  }
}
