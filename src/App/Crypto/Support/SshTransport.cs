using System;
using System.Collections;
using System.Security.Cryptography;
using KeyMaterial = Sftp.CertificateHandle2;

namespace App.Crypto.Support
{
	/// <summary>
	/// The SSH transport under the names that SshClient uses: Sftp.ISftpRequestContext with this
	/// folder's message buffer (BinaryBuffer) and channel (SshClientChannel), the key-exchange state that
	/// SshClient fills (DH and ECDH values, the exchange hash, the derived keys), the host-key
	/// signature check and the client-key signature of public-key login, and the hooks that
	/// SshClient overrides.
	/// </summary>
	internal class SshTransport : Sftp.ISftpRequestContext
	{
		// error codes
		protected internal const int NotSupportedError = 702;
		protected internal const int HostKeyRejectedError = 1030;
		protected internal const int ReconnectStoppedError = 1037;
		protected internal const int KeyExchangeFailedError = 1038;
		protected internal const int ProtocolError = 1100;

		// key exchange values that SshClient reads and writes
		protected internal HashAlgorithm kexHashAlgorithm;
		protected internal AsnKeyBuilder ecdhKeyPair;
		protected internal byte[] serverEcdhPublicKey = new byte[0];
		protected internal byte[] clientEcdhPublicKey = new byte[0];
		protected internal BigIntegerValue kexSharedSecret;
		protected internal BigIntegerValue clientDhPublic;
		protected internal BigIntegerValue serverDhPublic;
		protected internal BigIntegerValue dhPrivateExponent;
		protected internal BigIntegerValue dhPrime;
		protected internal BigIntegerValue dhGenerator;
		protected internal string clientVersionString = "";
		protected internal string serverVersionString = "";
		protected internal byte[] serverKexInitPayload = new byte[0];
		protected internal byte[] clientKexInitPayload = new byte[0];
		protected internal int preferredDhGroupBits = 2048;
		protected internal int maxDhGroupBits = 8192;
		protected internal bool deferNewKeys;
		protected internal byte[] gssHostKey;
		private byte[] exchangeHash = new byte[0];
		private string gssPrincipal = "";
		private KeyMaterial clientKey;

		public SshTransport(object owner, System.Net.Sockets.Socket socket, object context) : base(owner, socket, context)
		{
		}

		// ---- messages

		public static BinaryBuffer _hFc(int type) { return CreateMessage(type); }

		public static int MessageTypeOf(BinaryBuffer message) { return GetMessageType(message); }

		public static string _fZA(string[] client, string[] server) { return ChooseAlgorithm(client, server); }

		/// <summary>
		/// Host-key algorithms whose key comes as an X.509 certificate.
		/// </summary>
		public static bool IsX509HostKeyAlgorithm(string algorithm)
		{
			return algorithm != null && algorithm.StartsWith("x509v3-", StringComparison.Ordinal);
		}

		protected internal void SendMessageNoKexWait(BinaryBuffer message, bool immediate) { SendMessageWith(message, immediate, false); }

		protected internal void SendOrHoldMessage(BinaryBuffer message) { SendMessage(message); }

		protected internal BinaryBuffer SendAndReceive(BinaryBuffer request, byte[] types)
		{
			Sftp.DataBuffer reply = SendAndWait(request, types);
			if (!(reply is BinaryBuffer))
			{
				BinaryBuffer copy = new BinaryBuffer(reply.ToArray());
				copy.SetPosition(HeaderLength + 1);
				return copy;
			}
			return (BinaryBuffer)reply;
		}

		protected internal void _hOB(string service) { RequestService(service); }

		protected internal void _04C(int reason, string description) { SendDisconnect(reason, description); }

		// ---- state under this folder's names

		protected internal string NegotiatedKexAlgorithm { get { return KexAlgorithm; } set { KexAlgorithm = value; } }

		protected internal string NegotiatedHostKeyAlgorithm { get { return HostKeyAlgorithm; } set { HostKeyAlgorithm = value; } }

		protected internal int KeyExchangeState { get { return KexState; } set { KexState = value; } }

		protected internal bool LoggedIn { get { return Authenticated; } set { Authenticated = value; } }

		protected internal string ServerSignatureAlgorithms { get { return ServerSigAlgs; } set { ServerSigAlgs = value; } }

		protected internal bool _ve { get { return SendExtInfo; } set { SendExtInfo = value; } }

		protected internal object TransportLock { get { return SyncLock; } }

		protected internal bool HasTimeout { get { return TimeoutCount > 0; } }

		protected internal string OutgoingCipher { get { return CipherOut; } }

		protected internal byte[] OutgoingIv { get { return IvOut; } }

		protected internal byte[] OutgoingKey { get { return KeyOut; } }

		protected internal string OutgoingMac { get { return MacOut; } }

		protected internal byte[] OutgoingMacKey { get { return MacKeyOut; } }

		protected internal string OutgoingCompression { get { return CompressionOut; } }

		protected internal string IncomingCipher { get { return CipherIn; } }

		protected internal byte[] IncomingIv { get { return IvIn; } }

		protected internal byte[] IncomingKey { get { return KeyIn; } }

		protected internal string IncomingMac { get { return MacIn; } }

		protected internal byte[] IncomingMacKey { get { return MacKeyIn; } }

		protected internal string IncomingCompression { get { return CompressionIn; } }

		protected internal byte[] GetSshSessionId() { return SessionId; }

		protected internal bool IsSessionEstablished() { return IsConnected() && KexState == 4; }

		protected internal void SetClientVersion(string version) { ClientVersion = version; }

		protected internal string GetClientVersion() { return ClientVersion; }

		protected internal string _VsB() { return GetRemoteHost(); }

		protected internal int _h6C() { return GetRemotePort(); }

		protected internal void _hUc(string host) { SetRemoteHost(host); }

		protected internal void _G2C(int port) { SetRemotePort(port); }

		protected internal void _QlA(int port) { SetRemotePort(port); }

		protected internal void _6DB(string host) { SetLocalHost(host); }

		protected internal void _Up(int port) { SetLocalPort(port); }

		protected internal void _HSc(Sftp.SessionState firewall) { SetFirewall(firewall); }

		protected internal void _n2b(string ciphers) { SetCiphers(ciphers); }

		protected internal string[] GetHostKeyAlgorithmList() { return SplitList(HostKeyAlgorithms); }

		protected internal void SetHostKeyAlgorithmList(string[] algorithms) { HostKeyAlgorithms = string.Join(",", algorithms); }

		protected internal string GetPubKeyAlgorithms() { return PubKeyAlgorithms; }

		protected internal void SetPubKeyAlgorithms(string algorithms) { PubKeyAlgorithms = algorithms ?? ""; }

		protected internal string GetGssPrincipal() { return gssPrincipal; }

		protected internal string _Hpc() { return GetEncoding(); }

		protected internal int _CGd() { return GetLogLevel(); }

		protected internal void LogVerbose(string message) { WriteLog(2, message); }

		protected internal void _Zid(int level, string message) { WriteLog(level, message); }

		protected internal Hashtable GetChannelTable() { return Channels; }

		protected internal void _1wB() { ProcessEvents(); }

		/// <summary>
		/// Starts a blocking operation's timeout clock (BeginTimeoutClock) and ends it (EndTimeoutClock).
		/// </summary>
		protected internal void BeginTimeoutClock()
		{
			if (TimeoutCount > 0 && LastExpectTicks == 0L)
			{
				StartTimeoutClock();
			}
		}

		protected internal void EndTimeoutClock()
		{
			LastExpectTicks = 0L;
			if (SynchronizeEvents)
			{
				RestorePreviousThread();
			}
		}

		/// <summary>
		/// Tears a connection down and clears the transport for the next one.
		/// </summary>
		protected internal void TearDown()
		{
			if (IsConnected() || IsConnecting())
			{
				CloseTransport();
			}
			ResetTransport();
		}

		/// <summary>
		/// Closes at once, without the logoff exchange.
		/// </summary>
		protected internal void _oRb()
		{
			CloseTransport();
		}

		protected internal void SetServerSignatureAlgorithms(string serverSigAlgs) { ServerSigAlgs = serverSigAlgs ?? ""; }

		protected internal void SetFirstKex(bool first) { FirstKex = first; }

		/// <summary>
		/// Before a new session: drops what an earlier key exchange negotiated (first flag) and
		/// what an earlier login left (second flag).
		/// </summary>
		protected internal void ClearSessionState(bool clearKex, bool clearLogin)
		{
			if (clearKex)
			{
				KexState = 0;
				KexInProgress = false;
				kexSharedSecret = null;
				exchangeHash = new byte[0];
			}
			if (clearLogin)
			{
				Authenticated = false;
			}
		}

		/// <summary>
		/// zlib@openssh.com starts after login; no compression is offered by this client, so it
		/// is negotiated only when configured, and then refused.
		/// </summary>
		protected internal void RejectDelayedCompression()
		{
			throw new CacheFormatException(NotSupportedError, "Compression \"zlib@openssh.com\" is not supported.");
		}

		// text forms of raw packets (custom authentication)

		protected internal string ToHexText(byte[] data) { return Sftp.ByteUtil.ToHex(data); }

		protected internal byte[] FromHexText(string text) { return Sftp.ByteUtil.FromHex(text); }

		protected internal int CompareOrdinalIgnoreCase(string a, string b) { return string.Compare(a, b, StringComparison.OrdinalIgnoreCase); }

		// ---- hooks that SshClient overrides

		public virtual void SetHandlers(object handler) { SetEventSink(handler); }

		public virtual void ReleaseHandlers() { ClearEventSink(); }

		/// <summary>
		/// Restores the SSH settings (SshClient overrides it); the TCP component's own reset of the
		/// same name is another method.
		/// </summary>
		public new virtual void ResetSession()
		{
			ClientVersion = "SSH-2.0-SSH Client";
			KexAlgorithms = DefaultKexAlgorithms;
			HostKeyAlgorithms = DefaultHostKeyAlgorithms;
			Ciphers = DefaultCiphers;
			Macs = DefaultMacs;
			Compressions = DefaultCompression;
			PubKeyAlgorithms = DefaultPubKeyAlgorithms;
			preferredDhGroupBits = 2048;
			maxDhGroupBits = 8192;
		}

		public override void Reset()
		{
			base.Reset();
			ResetSession();
		}

		/// <summary>
		/// One timed wait for events; SshClient wraps it for automatic reconnection.
		/// </summary>
		internal virtual void HandleTimeout(int timeout)
		{
			base.WaitAndPump(timeout);
		}

		internal override void WaitAndPump(int timeout)
		{
			HandleTimeout(timeout);
		}

		protected internal override string GetOrSetOption(Sftp.ConfigAccessor option)
		{
			return ProcessOption(new SettingAccessor(TextOf(option)));
		}

		/// <summary>
		/// A setting's "name[argument]=value" text, to pass it on under the other folder's name.
		/// </summary>
		private static string TextOf(global::Certificates.ConfigItem item)
		{
			string name = item.GetArgument().Length > 0 ? item.GetName() + "[" + item.GetArgument() + "]" : item.GetName();
			return item.IsBareName() ? name : name + "=" + item.GetRawValue();
		}

		protected internal virtual string ProcessOption(SettingAccessor setting)
		{
			if (setting.NameEquals("SSHPubKeyAuthSigAlgorithms") || setting.NameEquals("PubKeyAlgorithms"))
			{
				if (setting.IsBareName())
				{
					return GetPubKeyAlgorithms();
				}
				SetPubKeyAlgorithms(setting.GetValue());
				return "";
			}
			if (setting.NameEquals("GSSAPIServicePrincipal"))
			{
				if (setting.IsBareName())
				{
					return gssPrincipal;
				}
				gssPrincipal = setting.GetValue();
				return "";
			}
			return base.GetOrSetOption(new Sftp.ConfigAccessor(TextOf(setting)));
		}

		/// <summary>
		/// connect=true opens the session (SshClient overrides it with login); false closes the
		/// transport.
		/// </summary>
		public virtual void ChangeConnection(bool connect)
		{
			if (connect)
			{
				EstablishSession();
			}
			else
			{
				CloseTransport();
			}
		}

		protected internal virtual void OpenTransportPort() { SetRemotePort(22); }

		protected internal virtual string CombineAlgorithms(string[] client, string[] server) { return ChooseAlgorithm(client, server); }

		protected internal override string CombineAlgorithmLists(string[] client, string[] server) { return CombineAlgorithms(client, server); }

		public virtual void SetClientDhPublic(BigIntegerValue value) { clientDhPublic = value; }

		public virtual void SetServerDhPublic(BigIntegerValue value) { serverDhPublic = value; }

		public virtual void SetClientEcdhPublic(byte[] value) { clientEcdhPublicKey = value; }

		public virtual void SetEcdhPublicKey(byte[] value) { serverEcdhPublicKey = value; }

		/// <summary>
		/// Computes the shared secret K = f^x mod p (SshClient adds ECDH).
		/// </summary>
		public virtual void GenerateDhKeyPair() { kexSharedSecret = serverDhPublic.ModPow(dhPrivateExponent, dhPrime); }

		public virtual void SetClientVersionString(string version) { clientVersionString = version; }

		public virtual void SetServerVersionString(string version) { serverVersionString = version; }

		public virtual string GetServerVersionString() { return serverVersionString; }

		public virtual void SetServerKexInit(byte[] payload) { serverKexInitPayload = payload; }

		public virtual void SetClientKexInit(byte[] payload) { clientKexInitPayload = payload; }

		protected internal override void OnClientVersion(string version) { SetClientVersionString(version); }

		protected internal override void OnServerVersion(string version) { SetServerVersionString(version); }

		protected internal override void OnClientKexInit(byte[] payload) { SetClientKexInit(payload); }

		protected internal override void OnServerKexInit(byte[] payload) { SetServerKexInit(payload); }

		protected internal override void StartKeyExchange()
		{
			BinaryBuffer message = new BinaryBuffer(serverKexInitPayload);
			SendKexInitRequest(message);
		}

		/// <summary>
		/// The first message of the negotiated key exchange; SshClient sends it after this.
		/// </summary>
		protected internal virtual void SendKexInitRequest(BinaryBuffer message)
		{
			kexHashAlgorithm = null;
			kexSharedSecret = null;
		}

		/// <summary>
		/// SSH_MSG_NEWKEYS, then the outgoing direction switches to the new keys.
		/// </summary>
		protected internal virtual void SendNewKeys()
		{
			SendMessageNoKexWait(CreateMessage(MsgNewKeys), true);
			ActivateOutgoingKeys(OutgoingCipher, OutgoingIv, OutgoingKey, OutgoingMac, OutgoingMacKey, OutgoingCompression);
		}

		protected internal virtual void ReceiveNewKeys()
		{
			ActivateIncomingKeys(IncomingCipher, IncomingIv, IncomingKey, IncomingMac, IncomingMacKey, IncomingCompression);
		}

		protected internal override void OnNewKeysReceived() { ReceiveNewKeys(); }

		protected internal void _HJB(string cipher, byte[] iv, byte[] key, string mac, byte[] macKey, string compression)
		{
			ActivateOutgoingKeys(cipher, iv, key, mac, macKey, compression);
		}

		protected internal void _vEc(string cipher, byte[] iv, byte[] key, string mac, byte[] macKey, string compression)
		{
			ActivateIncomingKeys(cipher, iv, key, mac, macKey, compression);
		}

		/// <summary>
		/// Key exchange and login messages (SshClient); the rest go to the connection layer.
		/// </summary>
		protected internal virtual bool HandleUserAuthMessage(BinaryBuffer message)
		{
			return base.HandleMessage(message);
		}

		protected internal override bool HandleMessage(Sftp.DataBuffer message)
		{
			return HandleUserAuthMessage((BinaryBuffer)message);
		}

		public virtual void OnDisconnectMessage(int code, string description) { }

		protected internal override void OnServerDisconnect(int reason, string description) { OnDisconnectMessage(reason, description); }

		public virtual void OnConnectionStatus(string source, int code, string text, string detail) { }

		public override void FireStatus(string message, int code, string description, string detail)
		{
			base.FireStatus(message, code, description, detail);
			OnConnectionStatus(message, code, description, detail);
		}

		public virtual void OnConnectionClosed(int code, string description) { }

		public override void FireDisconnected(int code, string description)
		{
			base.FireDisconnected(code, description);
			OnConnectionClosed(code, description);
		}

		public virtual void OnErrorRaised(int code, string description) { }

		public override void FireError(int code, string description)
		{
			base.FireError(code, description);
			OnErrorRaised(code, description);
		}

		public virtual void OnMessageReceived(int code, string description, string detail) { }

		protected internal virtual void OnLogMessage(string message) { }

		public override void LogDetail(int level, string message, string category)
		{
			base.LogDetail(level, message, category);
			OnLogMessage(message);
		}

		protected internal virtual void OnSignatureRequest(string name, string type, byte[] data, bool[] accept) { }

		protected internal virtual void OnChannelOpened(SshClientChannel channel) { }

		protected internal virtual void OnChannelEof(SshClientChannel channel) { }

		protected internal virtual void OnChannelDone(SshClientChannel channel) { }

		protected internal virtual void OnChannelDataIn(SshClientChannel channel, BinaryBuffer data) { }

		protected internal virtual void OnChannelRequest(SshClientChannel channel, string requestType, BinaryBuffer data, bool[] success) { }

		protected internal virtual void OnExtendedData(SshClientChannel channel, string type, BinaryBuffer data) { }

		protected internal virtual void OnChannelClose(SshClientChannel channel) { }

		// ---- channels under this folder's names

		/// <summary>
		/// Opens a channel of a type ("session") with extra open data.
		/// </summary>
		protected internal SshClientChannel OpenChannelWithData(string channelType, byte[] extra)
		{
			SshClientChannel channel = new SshClientChannel(this, channelType, "");
			OpenChannelOn(channel, extra);
			return channel;
		}

		/// <summary>
		/// A "direct-tcpip" channel to host:port for a connection from originHost:originPort
		/// (RFC 4254 7.2).
		/// </summary>
		protected internal SshClientChannel OpenDirectTcpipChannel(string host, int port, string originHost, int originPort)
		{
			BinaryBuffer extra = new BinaryBuffer();
			extra.WriteString(host);
			extra.WriteUInt32(port);
			extra.WriteString(originHost);
			extra.WriteUInt32(originPort);
			return OpenChannelWithData("direct-tcpip", extra.ToArray());
		}

		protected internal SshClientChannel FindChannel(string channelId)
		{
			object channel;
			lock (Channels.SyncRoot)
			{
				channel = Channels[channelId];
			}
			if (channel == null)
			{
				throw new CacheFormatException(ErrorInvalidArgument, "Invalid channel id: " + channelId + ".");
			}
			return (SshClientChannel)channel;
		}

		protected internal override void OnChannelOpenedEvent(Sftp.SshChannel channel)
		{
			if (channel is SshClientChannel)
			{
				OnChannelOpened((SshClientChannel)channel);
			}
		}

		protected internal override void OnChannelMessage(Sftp.SshChannel channel, Sftp.DataBuffer message, bool extended)
		{
			if (channel is SshClientChannel)
			{
				BinaryBuffer copy = (BinaryBuffer)message;
				int position = copy.GetPosition();
				if (extended)
				{
					string type = "" + copy.ReadUInt32();
					OnExtendedData((SshClientChannel)channel, type, copy);
				}
				else
				{
					OnChannelDataIn((SshClientChannel)channel, copy);
				}
				copy.SetPosition(position);
			}
		}

		protected internal override void OnChannelEndOfFile(Sftp.SshChannel channel)
		{
			if (channel is SshClientChannel)
			{
				OnChannelEof((SshClientChannel)channel);
			}
		}

		protected internal override void OnChannelClosing(Sftp.SshChannel channel)
		{
			if (channel is SshClientChannel)
			{
				OnChannelClose((SshClientChannel)channel);
				OnChannelDone((SshClientChannel)channel);
			}
		}

		protected internal override void OnChannelRequestReceived(Sftp.SshChannel channel, string request, Sftp.DataBuffer message, bool[] success)
		{
			if (channel is SshClientChannel)
			{
				int position = message.GetPosition();
				OnChannelRequest((SshClientChannel)channel, request, (BinaryBuffer)message, success);
				message.SetPosition(position);
			}
		}

		// ---- key exchange arithmetic

		/// <summary>
		/// The exchange hash input's K_S: the server's host key blob.
		/// </summary>
		protected internal void SetServerHostKeyBlob(byte[] hostKeyBlob) { ServerHostKey = hostKeyBlob; }

		protected internal BigIntegerValue GetClientDhPublic() { return clientDhPublic; }

		/// <summary>
		/// Takes the private exponent x and sends no message: e = g^x mod p.
		/// </summary>
		protected internal void SetDhPrivateExponent(BigIntegerValue x)
		{
			dhPrivateExponent = x;
			SetClientDhPublic(dhGenerator.ModPow(x, dhPrime));
		}

		/// <summary>
		/// The fixed groups of RFC 4253 and RFC 8268: p, g and the hash, then a private exponent
		/// twice as long as the group's security strength.
		/// </summary>
		protected internal void SetUpFixedDhGroup()
		{
			byte[] prime = KeyExchangeNames.GetGroupPrime(NegotiatedKexAlgorithm);
			if (prime == null)
			{
				throw new CacheFormatException(KeyExchangeFailedError, "Unknown Diffie-Hellman group " + NegotiatedKexAlgorithm + ".");
			}
			dhPrime = new BigIntegerValue(1, prime);
			dhGenerator = new BigIntegerValue(1, new byte[] { 2 });
			kexHashAlgorithm = CryptoHelper.CreateHashAlgorithm(KeyExchangeNames.GetHashName(NegotiatedKexAlgorithm));
			int bits = Math.Min(prime.Length * 8 - 1, 512);
			SetDhPrivateExponent(new BigIntegerValue(1, CryptoHelper.GenerateRandomBytes(bits / 8)));
		}

		/// <summary>
		/// Computes the shared secret and the exchange hash H (RFC 4253 8, RFC 4419 3, RFC 5656
		/// 4, RFC 8731 3).
		/// </summary>
		protected internal void ComputeExchangeHash()
		{
			GenerateDhKeyPair();
			if (kexSharedSecret == null)
			{
				throw new CacheFormatException(KeyExchangeFailedError, "The key exchange produced no shared secret.");
			}
			BinaryBuffer data = new BinaryBuffer();
			data.WriteString(clientVersionString);
			data.WriteString(serverVersionString);
			data.WriteBlob(clientKexInitPayload);
			data.WriteBlob(serverKexInitPayload);
			data.WriteBlob(ServerHostKey);
			if (KeyExchangeNames.IsGroupExchange(NegotiatedKexAlgorithm))
			{
				data.WriteUInt32(1024);
				data.WriteUInt32(preferredDhGroupBits);
				data.WriteUInt32(maxDhGroupBits);
				data.WriteBlob(dhPrime.ToByteArray());
				data.WriteBlob(dhGenerator.ToByteArray());
			}
			if (KeyExchangeNames.IsEcdh(NegotiatedKexAlgorithm) || KeyExchangeNames.IsGssEcdh(NegotiatedKexAlgorithm))
			{
				data.WriteBlob(clientEcdhPublicKey);
				data.WriteBlob(serverEcdhPublicKey);
			}
			else
			{
				data.WriteBlob(clientDhPublic.ToByteArray());
				data.WriteBlob(serverDhPublic.ToByteArray());
			}
			data.WriteBlob(kexSharedSecret.ToByteArray());
			if (kexHashAlgorithm == null)
			{
				kexHashAlgorithm = CryptoHelper.CreateHashAlgorithm(KeyExchangeNames.GetHashName(NegotiatedKexAlgorithm));
			}
			exchangeHash = kexHashAlgorithm.ComputeHash(data.ToArray());
		}

		protected internal byte[] GetExchangeHash() { return exchangeHash; }

		/// <summary>
		/// Derives the six keys from K and H.
		/// </summary>
		protected internal void DeriveSessionKeys()
		{
			BinaryBuffer k = new BinaryBuffer();
			k.WriteBlob(kexSharedSecret.ToByteArray());
			DeriveKeys(kexHashAlgorithm, k.ToArray(), exchangeHash);
		}

		// ---- signatures

		private static string HashOf(string algorithm)
		{
			if (algorithm.StartsWith("rsa-sha2-512", StringComparison.Ordinal) || algorithm == "ecdsa-sha2-nistp521")
			{
				return "SHA512";
			}
			if (algorithm.StartsWith("rsa-sha2-256", StringComparison.Ordinal) || algorithm == "ecdsa-sha2-nistp256")
			{
				return "SHA256";
			}
			if (algorithm == "ecdsa-sha2-nistp384")
			{
				return "SHA384";
			}
			if (algorithm == "ssh-ed25519" || algorithm == "ssh-ed448")
			{
				return "";
			}
			return "SHA1";
		}

		private static int EcFieldBytes(string algorithm)
		{
			return algorithm.EndsWith("nistp521", StringComparison.Ordinal) ? 66 : algorithm.EndsWith("nistp384", StringComparison.Ordinal) ? 48 : 32;
		}

		private static byte[] FixedLength(byte[] value, int length)
		{
			byte[] result = new byte[length];
			int start = 0;
			while (start < value.Length - length && value[start] == 0)
			{
				start++;
			}
			int count = Math.Min(length, value.Length - start);
			Buffer.BlockCopy(value, start, result, length - count, count);
			return result;
		}

		/// <summary>
		/// Verifies a signature blob (string algorithm, string signature) made by the key over the
		/// data, for the named host-key algorithm.
		/// </summary>
		protected internal bool VerifyHostKeySignature(KeyMaterial key, string algorithm, byte[] signatureBlob, byte[] data)
		{
			BinaryBuffer reader = new BinaryBuffer(signatureBlob);
			string signedWith = reader.ReadStringDefault();
			byte[] signature = reader.ReadBlob();
			if (algorithm.StartsWith("x509v3-", StringComparison.Ordinal))
			{
				algorithm = algorithm.IndexOf("dss", StringComparison.Ordinal) >= 0 ? "ssh-dss" : "ssh-rsa";
			}
			if (signedWith != algorithm)
			{
				LogVerbose("Signature algorithm " + signedWith + " does not match " + algorithm + ".");
				return false;
			}
			string hash = HashOf(algorithm);
			object parameters;
			if (algorithm.StartsWith("ecdsa-", StringComparison.Ordinal))
			{
				BinaryBuffer rs = new BinaryBuffer(signature);
				int size = EcFieldBytes(algorithm);
				byte[] r = FixedLength(rs.ReadBlob(), size);
				byte[] s = FixedLength(rs.ReadBlob(), size);
				signature = Sftp.ByteUtil.Concat(r, s);
				parameters = KeyConverter.GetEcParameters(key);
			}
			else if (algorithm == "ssh-ed25519" || algorithm == "ssh-ed448")
			{
				parameters = KeyConverter.GetEdParameters(key);
			}
			else if (algorithm == "ssh-dss")
			{
				parameters = KeyConverter.GetDsaParameters(key);
			}
			else
			{
				parameters = KeyConverter.GetRsaParameters(key);
			}
			if (parameters == null)
			{
				return false;
			}
			return CryptoHelper.VerifyData(parameters, signature, data, hash);
		}

		// ---- the client key for public-key login

		public KeyMaterial GetClientKey() { return clientKey; }

		public void SetClientKey(KeyMaterial key) { clientKey = key; }

		protected internal KeyMaterial _p0b() { return clientKey; }

		protected internal void _gV(KeyMaterial key) { clientKey = key; }

		/// <summary>
		/// The client key's type: 0 none, 1 RSA, 2 DSA, 3 ECDSA, 4 EdDSA.
		/// </summary>
		protected internal int GetClientKeyType()
		{
			if (clientKey == null || !clientKey.HasPrivateKey())
			{
				return 0;
			}
			return clientKey.GetKeyType();
		}

		/// <summary>
		/// The SSH public key blob of a key (RFC 4253 6.6, RFC 5656 3.1, RFC 8709 4).
		/// </summary>
		protected internal byte[] GetPublicKeyBlob(KeyMaterial key)
		{
			BinaryBuffer blob = new BinaryBuffer();
			switch (key.GetKeyType())
			{
				case 1:
					{
						RSAParameters rsa = (RSAParameters)KeyConverter.GetRsaKeyParts(key, true);
						blob.WriteString("ssh-rsa");
						blob.WriteBlob(ToMpint(rsa.Exponent));
						blob.WriteBlob(ToMpint(rsa.Modulus));
						break;
					}
				case 2:
					{
						DSAParameters dsa = (DSAParameters)KeyConverter.GetDsaParameters(key);
						blob.WriteString("ssh-dss");
						blob.WriteBlob(ToMpint(dsa.P));
						blob.WriteBlob(ToMpint(dsa.Q));
						blob.WriteBlob(ToMpint(dsa.G));
						blob.WriteBlob(ToMpint(dsa.Y));
						break;
					}
				case 3:
					{
						AsnKeyBuilder ec = (AsnKeyBuilder)KeyConverter.GetEcParameters(key);
						string curve = ec.CurveId == 0 ? "nistp256" : ec.CurveId == 1 ? "nistp384" : "nistp521";
						blob.WriteString("ecdsa-sha2-" + curve);
						blob.WriteString(curve);
						blob.WriteBlob(ec.EncodePoint(false));
						break;
					}
				case 4:
					{
						AsnKeyBuilder ed = (AsnKeyBuilder)KeyConverter.GetEdParameters(key);
						blob.WriteString(ed.CurveId == 4 ? "ssh-ed448" : "ssh-ed25519");
						blob.WriteBlob(ed.EdPublicKey);
						break;
					}
				default:
					throw new CacheFormatException(ErrorInvalidArgument, "The certificate has no usable key.");
			}
			return blob.ToArray();
		}

		/// <summary>
		/// The public key blob sent with a signature algorithm: the client key's blob.
		/// </summary>
		protected internal byte[] GetClientPublicKeyBlob(string signatureAlgorithm)
		{
			if (clientKey == null)
			{
				throw new CacheFormatException(ErrorInvalidArgument, "No client key is set.");
			}
			return GetPublicKeyBlob(clientKey);
		}

		/// <summary>
		/// Signs data with the client key for the signature algorithm and appends the signature
		/// field (string algorithm, string signature) to the request.
		/// </summary>
		protected internal void AppendClientSignature(BinaryBuffer request, byte[] data, string signatureAlgorithm)
		{
			string hash = HashOf(signatureAlgorithm);
			byte[] signature;
			switch (GetClientKeyType())
			{
				case 1:
					signature = CryptoHelper.SignData(KeyConverter.GetRsaParameters(clientKey), data, hash);
					break;
				case 2:
					signature = CryptoHelper.SignData(KeyConverter.GetDsaParameters(clientKey), data, hash);
					break;
				case 3:
					{
						byte[] rs = CryptoHelper.SignData(KeyConverter.GetEcParameters(clientKey), data, hash);
						int half = rs.Length / 2;
						BinaryBuffer ecdsa = new BinaryBuffer();
						ecdsa.WriteBlob(ToMpint(TextUtilities.CopyRange(rs, 0, half)));
						ecdsa.WriteBlob(ToMpint(TextUtilities.CopyRange(rs, half, half)));
						signature = ecdsa.ToArray();
						break;
					}
				case 4:
					signature = CryptoHelper.SignData(KeyConverter.GetEdParameters(clientKey), data, "");
					break;
				default:
					throw new CacheFormatException(SshClient.ErrorAuthFailed, "The client key cannot sign.");
			}
			BinaryBuffer field = new BinaryBuffer();
			field.WriteString(signatureAlgorithm);
			field.WriteBlob(signature);
			request.WriteBlob(field.ToArray());
		}
	}
}
