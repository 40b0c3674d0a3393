/*
 * Relays local TCP connections through channels of one SSH client, pairing each connection
 * reported to OnPortForward with a new SSH channel and copying data both ways. SshTunnelConnection
 * keeps three shared maps: connection id to channel id, channel id back to connection id, and
 * pending forwards used when no fixed forward target is set. Close and disconnect handlers remove
 * one side of a mapping and then pump ProcessEvents until the other side disappears, so they
 * depend on each other. ConfiguredSshTunnel fills its settings from a TunnelProfile, checks host
 * keys against stored fingerprints or asks the user, and runs the event loop on a thread-pool
 * thread while the calling thread pumps WinForms messages.
 */
using System;
using System.Collections;

namespace Sftp
{
  /// <summary>
  /// Most connection and authentication settings pass straight through to the SshClient in m_oSTC;
  /// only the forward target and the EOF option are kept here.
  /// </summary>
  internal class SshTunnelConnection : ConnectionManager
  {
    /// <summary>
    /// Error ids given to LogError: 1200 when closing an SSH channel fails, 1201 when opening a
    /// forward fails, 1202 when relaying SSH channel data to a local connection fails.
    /// </summary>
    public const int CloseChannelErrorId = 1200;
    public const int ForwardErrorId = 1201;
    public const int ChannelDataErrorId = 1202;

    private int m_iRemotePort;
    /// <summary>
    /// Set through the ShutdownChannelOnEOF or ShutdownChannelOutputOnEOF option; SendEndOfFile
    /// sends nothing while this is false.
    /// </summary>
    private bool m_bShutdownChannelOnEOF;
    /// <summary>
    /// True while OnChannelClosed waits for its channel's reverse mapping to go; StopSession pumps
    /// events until it is false again.
    /// </summary>
    private bool m_bDisconnectRequested;
    private SshClient m_oSTC;
    /// <summary>
    /// Null unless the owner implements ICertEvents, in which case every notification below that
    /// checks it is skipped.
    /// </summary>
    private ICertEvents m_oSW;
    /// <summary>
    /// An empty host together with port 0 means no fixed target (see HasNoForwarding), so channels
    /// wait as pending forwards.
    /// </summary>
    private string m_sRemoteHost = "";
    /// <summary>
    /// Local connection id to SSH channel id; read by OnChannelData and cleared by OnChannelClosed.
    /// </summary>
    private Hashtable m_oLocalClients = new Hashtable();
    /// <summary>
    /// SSH channel id to local connection id; cleared by CloseForward and OnDisconnect, which ends
    /// the wait loop in OnChannelClosed.
    /// </summary>
    private Hashtable m_oSSHConnections = new Hashtable();
    /// <summary>
    /// Local connection id to PendingForward; filled only when HasNoForwarding is true.
    /// </summary>
    private Hashtable m_oFwdedConnections = new Hashtable();

    public SshTunnelConnection( Object owner, Object state ) : base( owner, state )
    {
      if (owner is ICertEvents)
        m_oSW = (ICertEvents)owner;
      Initialize();
    }

    /// <summary>
    /// Replaces every map and the SSH client, so calling it again from Reset drops all earlier
    /// mappings; the field initializers are overwritten here.
    /// </summary>
    private void Initialize()
    {
      m_sRemoteHost = "";
      m_iRemotePort = 0;
      m_oLocalClients = new Hashtable();
      m_oSSHConnections = new Hashtable();
      m_oFwdedConnections = new Hashtable();
      m_bShutdownChannelOnEOF = false;
      m_bDisconnectRequested = false;
      m_oSTC = new SshClient( this, m_oLock );
      m_oSTC.SetTransferMode(1);
      SetSendBuffer(ConnectionDefaults.DefaultSendBuffer);
    }

    /// <summary>
    /// A CryptoException from the SSH client's tick is caught here, so it does not leave this
    /// method after the base tick has run.
    /// </summary>
    internal override void ProcessTick(int v)
    {
      base.ProcessTick(v);
      if (m_oSTC != null)
      {
        try
        {
          m_oSTC.ProcessTick(v);
        }
        catch (CryptoException)
        {
        }
      }
    }

    /// <summary>
    /// Waits out any channel close in progress before the base session and then the SSH client are
    /// shut down.
    /// </summary>
    public override void StopSession()
    {
      while ( m_bDisconnectRequested )
        ProcessEvents();

      base.StopSession();

      m_oSTC.ConnectInternal(false, false);
    }

    /// <summary>
    /// These accessors and the ones below pass straight to the SSH client, except the forward host
    /// and port, which live in this class.
    /// </summary>
    public void SetHost( string v )
    {
      m_oSTC.SetHost(v);
    }

    public string GetHost()
    {
      return m_oSTC.GetHost();
    }

    public void SetPort( int v )
    {
      m_oSTC.SetPort(v);
    }

    public int GetPort()
    {
      return m_oSTC.GetPort();
    }
    
    public void SetForwardHost( string v )
    {
      m_sRemoteHost = v;
    }

    public string GetForwardHost()
    {
      return m_sRemoteHost;
    }

    public void SetForwardPort( int v )
    {
      m_iRemotePort = v;
    }

    public int GetForwardPort()
    {
      return m_iRemotePort;
    }

    public void SetForwardRule( CertificateHandle2 v )
    {
      m_oSTC.SetForwardRule(v);
    }

    public CertificateHandle2 GetForwardRule()
    {
      return m_oSTC.GetForwardRule();
    }

    public void SetTimeout( int v )
    {
      m_oSTC.SetTimeout(v);
    }

    public int GetTimeout()
    {
      return m_oSTC.GetTimeout();
    }

    public void SetRemoteRule( CertificateHandle2 v )
    {
      m_oSTC.SetRemoteRule(v);
    }

    public CertificateHandle2 GetRemoteRule()
    {
      return m_oSTC.GetRemoteRule();
    }

    public void SetPrivateKeyPath( string v )
    {
      m_oSTC.SetPrivateKeyPath(v);
    }

    public string GetPrivateKeyPath()
    {
      return m_oSTC.GetPrivateKeyPath();
    }

    public void SetKnownHostsPath( string v )
    {
      m_oSTC.SetKnownHostsPath(v);
    }

    public string GetKnownHostsPath()
    {
      return m_oSTC.GetKnownHostsPath();
    }

    public void SetServerKey( string v )
    {
      m_oSTC.SetServerKey(v);
    }

    public string GetServerKey()
    {
      return m_oSTC.GetServerKey();
    }

    public void SetProxyHost( string v )
    {
      m_oSTC.SetProxyHost(v);
    }

    public string GetProxyHost()
    {
      return m_oSTC.GetProxyHost();
    }

    public void SetProxyUser( string v )
    {
      m_oSTC.SetProxyUser(v);
    }

    public string GetProxyUser()
    {
      return m_oSTC.GetProxyUser();
    }

    public void SetUserName( string v )
    {
      m_oSTC.SetUserName(v);
    }

    public string GetUserName()
    {
      return m_oSTC.GetUserName();
    }

    public void SetAuthType( string v )
    {
      m_oSTC.SetAuthType(v);
    }
  
    public string GetAuthType()
    {
      return m_oSTC.GetAuthType();
    }

    /// <summary>
    /// Both parts must be unset; host "" with port 22 gives false, so OnPortForward opens the
    /// channel at once with that host and port.
    /// </summary>
    public bool HasNoForwarding()
    {
      return m_sRemoteHost.Length == 0 && m_iRemotePort == 0;
    }

    public override SessionState GetSessionInfo()
    {
      return m_oSTC.GetSessionInfo();
    }

    public override void SetSessionInfo( SessionState GroupInfo )
    {
      m_oSTC.SetSessionInfo(GroupInfo);
    }

    /// <summary>
    /// Does nothing when IsActive already matches. The base is told last, so if ConnectTo throws,
    /// the exception reaches the caller and the base state stays unchanged.
    /// </summary>
    public override void SetConnected(bool bUp)
    {
      if ( IsActive() == bUp )
        return;
      
      if ( bUp )
      {
        if (!m_oSTC.IsConnected())
          m_oSTC.ConnectTo( GetHost(), GetPort() );
      }
      else
      {
        m_oSTC.Connect(false);
      }

      base.SetConnected(bUp);
    }

    /// <summary>
    /// Reports the SSH client's state, which can differ from IsActive, the value SetConnected
    /// compares against.
    /// </summary>
    public override bool IsConnected()
    {
      return m_oSTC.IsConnected();
    }
    
    public override void Reset()
    {
      base.Reset();
      Initialize();
    }

    /// <summary>
    /// The SSH-level names in the first list are answered entirely by the SSH client. The EOF
    /// options are handled here: a query returns the bool as "True" or "False", and a set stores
    /// GetBool and returns "". LogLevel is given to the SSH client, but its result is dropped and
    /// the base answers.
    /// </summary>
    protected internal override string GetOption(ConfigAccessor option)
    {
      if(option.IsName("AuthModeList") || 
        option.IsName("AcceptAnyServerCert") ||
        option.IsName("SSHAcceptAnyServerHostKey") ||
        option.IsName("SSHAcceptServerHostKeyFingerPrint") ||
        option.IsName("KerberosRealm") ||
        option.IsName("KerberosDelegation") ||
        option.IsName("KerberosSPN") ||
        option.IsName("KeyRenegotiationThreshold") ||
        option.IsName("SSHKeyExchangeAlgorithms") ||
        option.IsName("LogSSHPackets") ||
        option.IsName("ClientSSHVersionString") ||
        option.IsName("SignedSSHCert") ||
        option.IsName("SSHAcceptServerCAKey") ||
        option.IsName("SSHMacAlgorithms") ||
        option.IsName("SSHKeepAliveCountMax") ||
        option.IsName("SSHKeepAliveInterval") ||
        option.IsName("SSHKeyRenegotiate") ||
        option.IsName("MaxPacketSize") ||
        option.IsName("MaxWindowSize") ||
        option.IsName("PreferredDHGroupBits") ||
        option.IsName("LogDebug") ||
        option.IsName("ConnectionTimeout") ||
        option.IsName("SSHPubKeyAuthSigAlgorithms") ||
        option.IsName("AutoReconnect") ||
        option.IsName("MaxRetryCount") ||
        option.IsName("RetryInterval"))
      {
        return m_oSTC.GetOption(option);
      }
      else if (option.IsName("ShutdownChannelOutputOnEOF") ||
               option.IsName("ShutdownChannelOnEOF"))
      {
        if (option.IsQuery())
          return m_bShutdownChannelOnEOF.ToString(); 
        else
          m_bShutdownChannelOnEOF = option.GetBool();
        return "";
      }
      else if (option.IsName("LogLevel"))
      {
        m_oSTC.GetOption(option);
      }
      
      return base.GetOption(option);
    }

    public byte[] Encrypt( byte[] payload, string ktype )
    {
      return m_oSTC.Encrypt(payload, ktype);
    }

    public string DecryptToString( byte[] publickey, string ktype )
    {
      return m_oSTC.DecryptToString(publickey, ktype);
    }

    public byte[] Sign( byte[] privatekey, string password, string ktype)
    {
      return m_oSTC.Sign(privatekey, password, ktype);
    }

    public string ComputeHash( byte[] keyblob )
    {
      return m_oSTC.ComputeHash( keyblob );
    }

    public byte[] ReadKeyBlob( string path )
    {
      return m_oSTC.ReadKeyBlob(path);
    }

    /// <summary>
    /// Sink first, then only on errCode 0: make sure the SSH link is up, open a channel, record
    /// both mappings, and either park the channel as a PendingForward or open the forward to the
    /// fixed target, with the local client's remote endpoint as origin.
    /// </summary>
    protected internal override void OnPortForward( string connid, int errCode, string errText )
    {
      if ( m_oSW != null )
        m_oSW.AddCertificateEntry( connid, errCode, errText );
      
      if (errCode == 0)
      {
        SecureTcpClient oInfo = GetConnection( connid );
        try
        {
          if ( !m_oSTC.IsConnected() )
          {
            m_oSTC.Connect(true);
          }
        }
        catch (CryptoException e)
        {
          // When connecting fails, the error is reported, the SSH client is disconnected and the
          // new local connection is dropped, so no mapping is recorded.
          OnError( "", e.GetCode(), "Error connecting to SSH server: " + CryptoException.GetMessage(e) );
          m_oSTC.Connect(false);
          oInfo.ConnectInternal(false, false);
          return;
        }

        try
        {
          if ( !m_oSTC.IsConnected() )
          {
            m_oSTC.Connect(true);
          }

          SshChannel cInfo = m_oSTC.CreateChannel();

          // Both maps use the channel's data string as the SSH channel id, the same id later
          // passed to SendChannelData, CloseForward and SendEndOfFile.
          DictionaryHelper.Add( m_oLocalClients, connid, cInfo.GetChannelData() );
          DictionaryHelper.Add( m_oSSHConnections, cInfo.GetChannelData(), connid );

          if ( HasNoForwarding() )
            DictionaryHelper.Add( m_oFwdedConnections, connid, new PendingForward( oInfo, cInfo ) );
          else
            m_oSTC.OpenForwardChannel( cInfo, m_sRemoteHost, m_iRemotePort, oInfo.GetRemoteHost(), oInfo.GetRemotePort() );          
        }
        catch (System.Exception e) 
        {
          // Any failure from channel creation onward drops the local connection.
          LogError(ForwardErrorId, "Error forwarding connection: " + CryptoException.GetMessage(e));
          oInfo.ConnectInternal(false, false);
        }
      }
    }

    protected internal override void OnHostKeyVerify(string channelid, int errCode, bool[] cancel)
    {
      if ( m_oSW != null )
        m_oSW.AddCertificateFlags( channelid, errCode, cancel );
    }

    /// <summary>
    /// Data arriving from a local connection. Without a fixed target, a pending forward whose state
    /// is nonzero takes the bytes through AppendData. Once it yields a host and a positive port,
    /// the channel is opened there. Nothing is relayed while the state is nonzero.
    /// </summary>
    protected internal override void OnChannelData(string connid, byte[] buf, bool isEOF )
    {
      if ( HasNoForwarding() )
      {
        PendingForward cInfo = (PendingForward)DictionaryHelper.GetValue( m_oFwdedConnections, connid ); 
        
        if (cInfo.GetState() != 0)
        {
          cInfo.AppendData(buf);
          if (cInfo.GetHost().Length > 0 && cInfo.GetPort() > 0)
          {
            try
            {
              m_oSTC.OpenForwardChannel( cInfo.GetChannel(), cInfo.GetHost(), cInfo.GetPort(), cInfo.GetOriginHost(), cInfo.GetOriginPort() );
            }
            catch (System.Exception e) 
            {
              LogError(ForwardErrorId, "Error forwarding connection: " + CryptoException.GetMessage(e));
              cInfo.GetConnection().ConnectInternal(false, false);
            }
          }
          return;
        }
      }
      
      // Otherwise the data goes to the sink and then to the mapped SSH channel, but only if that
      // channel exists, has not sent EOF and is not closed.
      if ( m_oSW != null )
        m_oSW.AddCertificateData( connid, buf, isEOF );

      if ( m_oLocalClients.ContainsKey( connid ) )
      {
        string sshconnid = (string)DictionaryHelper.GetValue( m_oLocalClients, connid );

        if ( m_oSTC.GetChannel(sshconnid) != null &&
             !m_oSTC.GetChannel(sshconnid).IsEofSent() &&
             !m_oSTC.GetChannel(sshconnid).IsClosedChannel() )
        {
          try
          {
            m_oSTC.SendData( sshconnid, buf );

            // On EOF the buffer from GetSendBuffer is sent after the data itself.
            if (isEOF)
              m_oSTC.SendData(sshconnid, GetSendBuffer());
          }
          catch(System.Exception e) 
          {
            CryptoException se = new CryptoException(e);
            // Send errors are reported with the SSH channel id, not the local connection id.
            OnError(sshconnid, se.GetCode(), "Error forwarding plaintext connection data: " + se.GetMessageText());
          }
        }
      }
    }

    /// <summary>
    /// The local side closed. The forward mapping is removed first, then the SSH channel is closed,
    /// and events are pumped until CloseForward or OnDisconnect removes the reverse mapping;
    /// m_bDisconnectRequested stays true throughout so StopSession waits.
    /// </summary>
    protected internal override void OnChannelClosed(string connid, int errCode, string errText)
    {     
      if ( m_oLocalClients.ContainsKey( connid ) )
      {
        string sshconnid = (string)DictionaryHelper.GetValue( m_oLocalClients, connid );
        m_oLocalClients.Remove( connid );
        
        try
        {
          m_oSTC.CloseChannel(sshconnid);
          m_bDisconnectRequested = true;
          while ( m_oSSHConnections.ContainsKey( sshconnid ) )
            ProcessEvents();
        }
        catch (System.Exception e) 
        {
          LogError(CloseChannelErrorId, "Error closing channel: " + CryptoException.GetMessage(e));
        }

        // Cleared even when closing threw, so StopSession cannot stay waiting on this close.
        m_bDisconnectRequested = false;
      }

      if ( m_oFwdedConnections.ContainsKey(connid) )
        m_oFwdedConnections.Remove(connid);

      if ( m_oSW != null )
        m_oSW.AddKeyEntry( connid, errCode, errText );
    }

    protected internal override void OnError(string connid, int errCode, string errText) 
    {        
      if ( m_oSW != null )
        m_oSW.AddStoreEntry( connid, errCode, errText );
    }

    public void OnConnectionRemoved(string v)
    {
      if (m_oSW != null)
        m_oSW.AddErrorEntry(v);
    }

    public override void OnStatus(int errCode, string errText, string sevLevel)
    {
      if( m_oSW != null)
        m_oSW.AddErrorDetail(errCode, errText, sevLevel);
    }
    
    /// <summary>
    /// The SSH link was lost. The id "-1" is passed through OnChannelClosed to signal the
    /// session-wide close, then each channel mapping is removed and its local connection
    /// disconnected, waiting each time until OnChannelClosed has dropped the forward mapping.
    /// </summary>
    public void OnDisconnect( int v1, string v2)
    {
      OnChannelClosed("-1", v1, v2);
      OnStatus(1, "Connection to SSH server closed. All clients will be disconnected.", "Info");
      
      IEnumerator keys = DictionaryHelper.GetKeyEnumerator( m_oSSHConnections );
      while ( keys.MoveNext() )
      {
        string key = (string)keys.Current;
        string value = (string)DictionaryHelper.GetValue( m_oSSHConnections, key );
        m_oSSHConnections.Remove( key );
        GetConnection( value ).ConnectInternal(false, true);
        while ( m_oLocalClients.ContainsKey( value ) )
          ProcessEvents();
      }
    }
      
    public virtual void OnHostKey(byte[] hostkey, string hfstring, string bbstring, string fpstring, string ktype, string ksize, bool[] bCancel)
    {
      if ( m_oSW != null )
        m_oSW.AddLogEntry(hostkey, hfstring, bbstring, fpstring, ktype, ksize, bCancel);
    }

    public void OnChallenge(string name, string instructions, string prompt, string[] response, bool echo)
    {
      if ( m_oSW != null )
        m_oSW.AddChainEntry( name, instructions, prompt, response, echo);
    }

    public void OnMessageList( string[] v )
    {
      if ( m_oSW != null )
        m_oSW.AddNameList( v );
    }

    /// <summary>
    /// Data from an SSH channel to its local connection; unknown channel ids are ignored, and a
    /// send failure logs 1202 and drops that connection.
    /// </summary>
    public void SendChannelData(string sshchannelid, byte[] buf)
    {
      if ( m_oSSHConnections.ContainsKey(sshchannelid) )
      {
        string connid = (string)DictionaryHelper.GetValue( m_oSSHConnections, sshchannelid );

        if ( m_oSW != null )
          m_oSW.AddCertificateData( connid, buf, false );

        SecureTcpClient oInfo = GetConnection( connid );

        try
        {
          oInfo.SendBlockDefault(buf, 1);
        }
        catch(System.Exception e)
        {
          LogError(ChannelDataErrorId, "Error forwarding SSH channel data: " + CryptoException.GetMessage(e));
          oInfo.ConnectInternal(false, false);
        }
      }
    }

    /// <summary>
    /// The SSH side closed a channel. The reverse mapping is removed before disconnecting, which
    /// lets a waiting OnChannelClosed finish; then events are pumped until the forward mapping is
    /// gone.
    /// </summary>
    public void CloseForward(string sshchannelid)
    {
      if ( m_oSSHConnections.ContainsKey(sshchannelid) )
      {
        string connid = (string)DictionaryHelper.GetValue( m_oSSHConnections, sshchannelid );
        m_oSSHConnections.Remove(sshchannelid);
        GetConnection( connid ).ConnectInternal(false, true);
        while ( m_oLocalClients.ContainsKey( connid ) )
          ProcessEvents();
      }
    }      

    /// <summary>
    /// EOF is passed to the SSH channel only for a mapped channel and only with the shutdown-on-EOF
    /// option on.
    /// </summary>
    public void SendEndOfFile( string v )
    {
      if ( m_oSSHConnections.ContainsKey(v) && m_bShutdownChannelOnEOF  )
        m_oSTC.SendEof( m_oSTC.GetChannel(v) );
    }

    public void OnTerminalRequest( 
      string sshchannelid, int errCode, int createMask, int fileMode, int aclFlags, 
      int acetype, int aceflag, int acemask, bool[] bCancel )
    {
      if ( m_oSW != null )
        m_oSW.AddStatusEntry( 
          sshchannelid, errCode, createMask, fileMode, aclFlags, 
          acetype, aceflag, acemask, bCancel);
    }
  }
  
  /// <summary>
  /// The base gets a null owner, so m_oSW is null and every ICertEvents notification above is
  /// skipped; the overrides here log or prompt instead.
  /// </summary>
  internal class ConfiguredSshTunnel: SshTunnelConnection
  {
    /// <summary>
    /// Set true on a successful connect and also when a host key is not accepted; IsKeyRejected
    /// returns it and RunUntilDone stops waiting on it.
    /// </summary>
    private bool m_bDone;
    /// <summary>
    /// Ends both the event loop in Run and the wait in RunUntilDone.
    /// </summary>
    private bool m_bStopRequested;
    private AppSettings m_oSettings;
    private TunnelProfile m_oProfile;

    /// <summary>
    /// Handlers set Accept; when there is at least one handler, no dialog is shown and nothing is
    /// stored.
    /// </summary>
    public event System.EventHandler<HostKeyEventArgs> HostKeyRequested;

    public ConfiguredSshTunnel(AppSettings settings, TunnelProfile profile) : base(null, new object())
    {
      m_oSettings = settings;
      m_oProfile = profile;
    }

    /// <summary>
    /// The certificate rule is set only for a non-empty Store. Firewall settings apply only with
    /// type &gt;= 0, port &gt; 0 and a non-empty host, so port 0 leaves the firewall untouched.
    /// </summary>
    public void ApplyConfiguration()
    {
      Config("ShutdownChannelOutputOnEOF=true");
      SetUserName(m_oProfile.SshUser);
      SetAuthType(m_oProfile.SshPassword);

      if(!ByteUtil.IsNullOrEmpty(m_oProfile.Store))
      {
        CertificateHandle2 fInfo = new CertificateHandle2(m_oProfile.StoreType, m_oProfile.Store, m_oProfile.StorePassword, m_oProfile.Subject);
        SetRemoteRule(fInfo);
      }

      SetHost(m_oProfile.SshHost);
      SetPort(m_oProfile.SshPort);
      SetLocalHost(m_oProfile.ListenHost);
      SetLocalPort(m_oProfile.ListenPort);
      SetForwardHost(m_oProfile.ForwardHost);
      SetForwardPort(m_oProfile.ForwardPort);

      if (m_oProfile.FirewallType >= 0 && m_oProfile.FirewallPort > 0 && !ByteUtil.IsNullOrEmpty(m_oProfile.FirewallHost))
      {
        firewall.SetType(m_oProfile.FirewallType);
        firewall.SetHost(m_oProfile.FirewallHost);
        firewall.SetPort(m_oProfile.FirewallPort);
        firewall.SetUser(m_oProfile.FirewallUser);
        firewall.SetPassword(m_oProfile.FirewallPassword);
      }

      OnOptionChanged(10);
    }

    public bool IsKeyRejected()
    {
      return m_bDone;
    }

    /// <summary>
    /// Here bCancel[0] set to true is the accept result. Stored "aa,bb" with fingerprint "bb"
    /// splits to {"aa","bb"}, finds index 1 and accepts silently. With "cc", the mismatch dialog
    /// appears, and Yes stores "aa,bb,cc". With nothing stored, the confirm dialog stores the
    /// fingerprint alone.
    /// </summary>
    public override void OnHostKey(byte[] hostkey, string hfstring, string bbstring, string fpstring, string ktype, string ksize, bool[] bCancel)
    {
      string trustedKey = m_oSettings.GetTrustedSshHostKey(GetTargetAddress());
      bool hasTrustedKey = !ByteUtil.IsNullOrEmpty(trustedKey);

      // The stored value may be a comma-separated list such as "old,new". A match with any
      // entry accepts the key without asking.
      if (trustedKey == hfstring || (hasTrustedKey && Array.IndexOf(trustedKey.Split(','), hfstring) >= 0))
      {
        bCancel[0] = true;
        return;
      }

      if (HostKeyRequested != null)
      {
        HostKeyEventArgs args = new HostKeyEventArgs();
        args.Fingerprint = hfstring;
        args.Accept = false;
        HostKeyRequested.Invoke(this, args);
        bCancel[0] = args.Accept;
      }
      else if (hasTrustedKey)
      {
        string text = string.Format(LanguageLoader.Languages["TXT_SSHKeyNotMatchWarningText"], hfstring);
        if (System.Windows.Forms.DialogResult.Yes == System.Windows.Forms.MessageBox.Show(text,
          LanguageLoader.Languages["TXT_SSHKeyNotMatchWarningTitle"],
          System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation))
        {
          bCancel[0] = true;
          m_oSettings.StoreTrustedSshHostKey(GetTargetAddress(), string.Concat(trustedKey, ",", hfstring), true);
        }
      }
      else
      {
        string text = string.Format(LanguageLoader.Languages["TXT_SSHKeyConfirmText"], GetHost(), hfstring);
        if (System.Windows.Forms.DialogResult.Yes == System.Windows.Forms.MessageBox.Show(text,
          LanguageLoader.Languages["TXT_SSHKeyConfirmTitle"],
          System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question))
        {
          bCancel[0] = true;
          m_oSettings.StoreTrustedSshHostKey(GetTargetAddress(), hfstring, true);
        }
      }

      // A rejected key sets m_bDone so RunUntilDone stops waiting.
      if (!bCancel[0])
        m_bDone = true;
    }

    /// <summary>
    /// Run executes on a thread-pool thread while this thread keeps the UI responsive, looping
    /// until a connect succeeds, a key is rejected or a stop is requested.
    /// </summary>
    public void RunUntilDone()
    {
      m_bStopRequested = false;
      System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(RunWorker));
      while (!m_bDone && !m_bStopRequested)
        System.Windows.Forms.Application.DoEvents();
    }

    private void RunWorker(object state)
    {
      Run();
    }

    /// <summary>
    /// The flag is set before StopSession so both loops end even if StopSession throws; its
    /// exceptions are ignored.
    /// </summary>
    public void StopTunnel()
    {
      m_bStopRequested = true;
      try
      {
        StopSession();
      }
      catch
      {
      }
    }

    /// <summary>
    /// Replaces sink forwarding with a log entry at level 5 prefixed "[Tunnel] ".
    /// </summary>
    public override void OnStatus(int errCode, string errText, string sevLevel)
    {
      RegistryHelper.Log(5, "[Tunnel] " + errText);
    }

    public override void LogError( 
	    int errCode, string errText)
    {
      base.LogError(errCode, errText);
      RegistryHelper.Log(1, errText);
    }

    public override void OnTunnelDisconnected(int v1, string v2)
    {
      base.OnTunnelDisconnected(v1, v2);
      RegistryHelper.Log(3, 
        "SSH Tunnel \"" + m_oProfile.Name + "\" has been disconnected.");
    }

    /// <summary>
    /// On a failed connect, m_bStopRequested is set, so the event loop is skipped and RunUntilDone
    /// ends through the stop flag with m_bDone false. After the loop, m_bDone is cleared for the
    /// next run.
    /// </summary>
    private void Run()
    {
      if (!IsActive())
      {
        try
        {
          SetConnected(true);
          m_bDone = true;
          RegistryHelper.Log(3, 
            "SSH Tunnel \"" + m_oProfile.Name + "\" successfully established.");
        }
        catch (System.Exception e)
        {
          RegistryHelper.Log(1, 
            "Failed to establish SSH Tunnel \"" + m_oProfile.Name + "\". Error: " + e.Message);
          SetConnected(false);
          m_bStopRequested = true;
          m_bDone = false;
        }
      }

      while (!m_bStopRequested)
        ProcessEvents();

      m_bDone = false;
    }

    /// <summary>
    /// Key for stored host fingerprints; host "h" and port 22 give "h:22".
    /// </summary>
    public string GetTargetAddress()
    {
      return m_oProfile.SshHost + ":" + m_oProfile.SshPort;
    }
  }
}
