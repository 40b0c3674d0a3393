using System;
using System.Collections;
using System.Security.Cryptography;
using KeyMaterial = Sftp.CertificateHandle2;

namespace App.Crypto.Support
{
	/// <summary>
	/// The SSH transport under the names that SshClient uses: Sftp.ISftpRequestContext with this
	/// folder's message buffer (BinaryBuffer) and channel (_oW), the key-exchange state that
	/// SshClient fills (DH and ECDH values, the exchange hash, the derived keys), the host-key
	/// signature check and the client-key signature of public-key login, and the hooks that
	/// SshClient overrides.
	/// </summary>
	internal class _rmc : Sftp.ISftpRequestContext
	{
		// error codes
		protected internal const int _0QA = 702;
		protected internal const int _41C = 1030;
		protected internal const int _E1B = 1037;
		protected internal const int _rbC = 1038;
		protected internal const int _ZCC = 1100;

		// key exchange values that SshClient reads and writes
		protected internal HashAlgorithm _y2;
		protected internal AsnKeyBuilder _cWc;
		protected internal byte[] _F4C = new byte[0];
		protected internal byte[] _IYB = new byte[0];
		protected internal BigIntegerValue _p1c;
		protected internal BigIntegerValue _JTA;
		protected internal BigIntegerValue _DUb;
		protected internal BigIntegerValue _Uwc;
		protected internal BigIntegerValue _ErB;
		protected internal BigIntegerValue _rSc;
		protected internal string _vK = "";
		protected internal string _GW = "";
		protected internal byte[] _5rb = new byte[0];
		protected internal byte[] _nmc = new byte[0];
		protected internal int _v9A = 2048;
		protected internal int _cz = 8192;
		protected internal bool _rcb;
		protected internal byte[] _4vA;
		private byte[] exchangeHash = new byte[0];
		private string gssPrincipal = "";
		private KeyMaterial clientKey;

		public _rmc(object owner, System.Net.Sockets.Socket socket, object context) : base(owner, socket, context)
		{
		}

		// ---- messages

		public static BinaryBuffer _hFc(int type) { return CreateMessage(type); }

		public static int _tXA(BinaryBuffer message) { return GetMessageType(message); }

		public static string _fZA(string[] client, string[] server) { return ChooseAlgorithm(client, server); }

		/// <summary>
		/// Host-key algorithms whose key comes as an X.509 certificate.
		/// </summary>
		public static bool _oMB(string algorithm)
		{
			return algorithm != null && algorithm.StartsWith("x509v3-", StringComparison.Ordinal);
		}

		protected internal void _AHA(BinaryBuffer message, bool immediate) { SendMessageWith(message, immediate, false); }

		protected internal void _e0(BinaryBuffer message) { SendMessage(message); }

		protected internal BinaryBuffer _On(BinaryBuffer request, byte[] types)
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

		protected internal string _UW { get { return KexAlgorithm; } set { KexAlgorithm = value; } }

		protected internal string _uIA { get { return HostKeyAlgorithm; } set { HostKeyAlgorithm = value; } }

		protected internal int _tHC { get { return KexState; } set { KexState = value; } }

		protected internal bool _1ob { get { return Authenticated; } set { Authenticated = value; } }

		protected internal string _fCC { get { return ServerSigAlgs; } set { ServerSigAlgs = value; } }

		protected internal bool _ve { get { return SendExtInfo; } set { SendExtInfo = value; } }

		protected internal object _U3c { get { return SyncLock; } }

		protected internal bool _sYC { get { return TimeoutCount > 0; } }

		protected internal string _Ebb { get { return CipherOut; } }

		protected internal byte[] _txC { get { return IvOut; } }

		protected internal byte[] _BKC { get { return KeyOut; } }

		protected internal string _Fxb { get { return MacOut; } }

		protected internal byte[] _pg { get { return MacKeyOut; } }

		protected internal string _Vcb { get { return CompressionOut; } }

		protected internal string _fpc { get { return CipherIn; } }

		protected internal byte[] _HW { get { return IvIn; } }

		protected internal byte[] _giC { get { return KeyIn; } }

		protected internal string _rRC { get { return MacIn; } }

		protected internal byte[] _3Z { get { return MacKeyIn; } }

		protected internal string _CAC { get { return CompressionIn; } }

		protected internal byte[] _sbc() { return SessionId; }

		protected internal bool _xbA() { return IsConnected() && KexState == 4; }

		protected internal void _Y6(string version) { ClientVersion = version; }

		protected internal string _SJd() { return ClientVersion; }

		protected internal string _VsB() { return GetRemoteHost(); }

		protected internal int _h6C() { return GetRemotePort(); }

		protected internal void _hUc(string host) { SetRemoteHost(host); }

		protected internal void _G2C(int port) { SetRemotePort(port); }

		protected internal void _QlA(int port) { SetRemotePort(port); }

		protected internal void _6DB(string host) { SetLocalHost(host); }

		protected internal void _Up(int port) { SetLocalPort(port); }

		protected internal void _HSc(Sftp.SessionState firewall) { SetFirewall(firewall); }

		protected internal void _n2b(string ciphers) { SetCiphers(ciphers); }

		protected internal string[] _g4b() { return SplitList(HostKeyAlgorithms); }

		protected internal void _SaC(string[] algorithms) { HostKeyAlgorithms = string.Join(",", algorithms); }

		protected internal string _nHb() { return PubKeyAlgorithms; }

		protected internal void _htA(string algorithms) { PubKeyAlgorithms = algorithms ?? ""; }

		protected internal string _GC() { return gssPrincipal; }

		protected internal string _Hpc() { return GetEncoding(); }

		protected internal int _CGd() { return GetLogLevel(); }

		protected internal void _TH(string message) { WriteLog(2, message); }

		protected internal void _Zid(int level, string message) { WriteLog(level, message); }

		protected internal Hashtable _Aab() { return Channels; }

		protected internal void _1wB() { ProcessEvents(); }

		/// <summary>
		/// Starts a blocking operation's timeout clock (_NI) and ends it (_Fs).
		/// </summary>
		protected internal void _NI()
		{
			if (TimeoutCount > 0 && LastExpectTicks == 0L)
			{
				StartTimeoutClock();
			}
		}

		protected internal void _Fs()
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
		protected internal void _mnC()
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

		protected internal void _CDd(string serverSigAlgs) { ServerSigAlgs = serverSigAlgs ?? ""; }

		protected internal void _7Ld(bool first) { FirstKex = first; }

		/// <summary>
		/// Before a new session: drops what an earlier key exchange negotiated (first flag) and
		/// what an earlier login left (second flag).
		/// </summary>
		protected internal void _slb(bool clearKex, bool clearLogin)
		{
			if (clearKex)
			{
				KexState = 0;
				KexInProgress = false;
				_p1c = null;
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
		protected internal void _pRA()
		{
			throw new CacheFormatException(_0QA, "Compression \"zlib@openssh.com\" is not supported.");
		}

		// text forms of raw packets (custom authentication)

		protected internal string _qdd(byte[] data) { return Sftp.ByteUtil.ToHex(data); }

		protected internal byte[] _liB(string text) { return Sftp.ByteUtil.FromHex(text); }

		protected internal int _4XA(string a, string b) { return string.Compare(a, b, StringComparison.OrdinalIgnoreCase); }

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
			_v9A = 2048;
			_cz = 8192;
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
					return _nHb();
				}
				_htA(setting.GetValue());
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

		public virtual void SetClientDhPublic(BigIntegerValue value) { _JTA = value; }

		public virtual void SetServerDhPublic(BigIntegerValue value) { _DUb = value; }

		public virtual void SetSharedSecret(byte[] value) { _IYB = value; }

		public virtual void SetEcdhPublicKey(byte[] value) { _F4C = value; }

		/// <summary>
		/// Computes the shared secret K = f^x mod p (SshClient adds ECDH).
		/// </summary>
		public virtual void GenerateDhKeyPair() { _p1c = _DUb.ModPow(_Uwc, _ErB); }

		public virtual void SetClientVersionString(string version) { _vK = version; }

		public virtual void SetServerVersionString(string version) { _GW = version; }

		public virtual string GetServerVersionString() { return _GW; }

		public virtual void SetServerKexInit(byte[] payload) { _5rb = payload; }

		public virtual void SetClientKexInit(byte[] payload) { _nmc = payload; }

		protected internal override void OnClientVersion(string version) { SetClientVersionString(version); }

		protected internal override void OnServerVersion(string version) { SetServerVersionString(version); }

		protected internal override void OnClientKexInit(byte[] payload) { SetClientKexInit(payload); }

		protected internal override void OnServerKexInit(byte[] payload) { SetServerKexInit(payload); }

		protected internal override void StartKeyExchange()
		{
			BinaryBuffer message = new BinaryBuffer(_5rb);
			SendKexInitRequest(message);
		}

		/// <summary>
		/// The first message of the negotiated key exchange; SshClient sends it after this.
		/// </summary>
		protected internal virtual void SendKexInitRequest(BinaryBuffer message)
		{
			_y2 = null;
			_p1c = null;
		}

		/// <summary>
		/// SSH_MSG_NEWKEYS, then the outgoing direction switches to the new keys.
		/// </summary>
		protected internal virtual void SendNewKeys()
		{
			_AHA(CreateMessage(21), true);
			ActivateOutgoingKeys(_Ebb, _txC, _BKC, _Fxb, _pg, _Vcb);
		}

		protected internal virtual void ReceiveNewKeys()
		{
			ActivateIncomingKeys(_fpc, _HW, _giC, _rRC, _3Z, _CAC);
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

		public virtual void OnChannelData(string source, int code, string text, string detail) { }

		public override void FireStatus(string message, int code, string description, string detail)
		{
			base.FireStatus(message, code, description, detail);
			OnChannelData(message, code, description, detail);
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

		protected internal virtual void OnChannelOpened(_oW channel) { }

		protected internal virtual void OnChannelEof(_oW channel) { }

		protected internal virtual void OnChannelDone(_oW channel) { }

		protected internal virtual void OnChannelDataIn(_oW channel, BinaryBuffer data) { }

		protected internal virtual void OnChannelRequest(_oW channel, string requestType, BinaryBuffer data, bool[] success) { }

		protected internal virtual void OnExtendedData(_oW channel, string type, BinaryBuffer data) { }

		protected internal virtual void OnChannelClose(_oW channel) { }

		// ---- channels under this folder's names

		/// <summary>
		/// Opens a channel of a type ("session") with extra open data.
		/// </summary>
		protected internal _oW _ABd(string channelType, byte[] extra)
		{
			_oW channel = new _oW(this, channelType, "");
			OpenChannelOn(channel, extra);
			return channel;
		}

		/// <summary>
		/// A "direct-tcpip" channel to host:port for a connection from originHost:originPort
		/// (RFC 4254 7.2).
		/// </summary>
		protected internal _oW _Z9(string host, int port, string originHost, int originPort)
		{
			BinaryBuffer extra = new BinaryBuffer();
			extra.WriteString(host);
			extra.WriteUInt32(port);
			extra.WriteString(originHost);
			extra.WriteUInt32(originPort);
			return _ABd("direct-tcpip", extra.ToArray());
		}

		protected internal _oW _oFC(string channelId)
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
			return (_oW)channel;
		}

		protected internal override void OnChannelOpenedEvent(Sftp.SshChannel channel)
		{
			if (channel is _oW)
			{
				OnChannelOpened((_oW)channel);
			}
		}

		protected internal override void OnChannelMessage(Sftp.SshChannel channel, Sftp.DataBuffer message, bool extended)
		{
			if (channel is _oW)
			{
				BinaryBuffer copy = (BinaryBuffer)message;
				int position = copy.GetPosition();
				if (extended)
				{
					string type = "" + copy.ReadUInt32();
					OnExtendedData((_oW)channel, type, copy);
				}
				else
				{
					OnChannelDataIn((_oW)channel, copy);
				}
				copy.SetPosition(position);
			}
		}

		protected internal override void OnChannelEndOfFile(Sftp.SshChannel channel)
		{
			if (channel is _oW)
			{
				OnChannelEof((_oW)channel);
			}
		}

		protected internal override void OnChannelClosing(Sftp.SshChannel channel)
		{
			if (channel is _oW)
			{
				OnChannelClose((_oW)channel);
				OnChannelDone((_oW)channel);
			}
		}

		protected internal override void OnChannelRequestReceived(Sftp.SshChannel channel, string request, Sftp.DataBuffer message, bool[] success)
		{
			if (channel is _oW)
			{
				int position = message.GetPosition();
				OnChannelRequest((_oW)channel, request, (BinaryBuffer)message, success);
				message.SetPosition(position);
			}
		}

		// ---- key exchange arithmetic

		/// <summary>
		/// The exchange hash input's K_S: the server's host key blob.
		/// </summary>
		protected internal void _No(byte[] hostKeyBlob) { ServerHostKey = hostKeyBlob; }

		protected internal BigIntegerValue _GFB() { return _JTA; }

		/// <summary>
		/// Takes the private exponent x and sends no message: e = g^x mod p.
		/// </summary>
		protected internal void _1g(BigIntegerValue x)
		{
			_Uwc = x;
			SetClientDhPublic(_rSc.ModPow(x, _ErB));
		}

		/// <summary>
		/// The fixed groups of RFC 4253 and RFC 8268: p, g and the hash, then a private exponent
		/// twice as long as the group's security strength.
		/// </summary>
		protected internal void _mdc()
		{
			byte[] prime = _icB.GetGroupPrime(_UW);
			if (prime == null)
			{
				throw new CacheFormatException(_rbC, "Unknown Diffie-Hellman group " + _UW + ".");
			}
			_ErB = new BigIntegerValue(1, prime);
			_rSc = new BigIntegerValue(1, new byte[] { 2 });
			_y2 = CryptoHelper.CreateHashAlgorithm(_icB.GetHashName(_UW));
			int bits = Math.Min(prime.Length * 8 - 1, 512);
			_1g(new BigIntegerValue(1, CryptoHelper.GenerateRandomBytes(bits / 8)));
		}

		/// <summary>
		/// Computes the shared secret and the exchange hash H (RFC 4253 8, RFC 4419 3, RFC 5656
		/// 4, RFC 8731 3).
		/// </summary>
		protected internal void _5gc()
		{
			GenerateDhKeyPair();
			if (_p1c == null)
			{
				throw new CacheFormatException(_rbC, "The key exchange produced no shared secret.");
			}
			BinaryBuffer data = new BinaryBuffer();
			data.WriteString(_vK);
			data.WriteString(_GW);
			data.WriteBlob(_nmc);
			data.WriteBlob(_5rb);
			data.WriteBlob(ServerHostKey);
			if (_icB._uqB(_UW))
			{
				data.WriteUInt32(1024);
				data.WriteUInt32(_v9A);
				data.WriteUInt32(_cz);
				data.WriteBlob(_ErB.ToByteArray());
				data.WriteBlob(_rSc.ToByteArray());
			}
			if (_icB._VNA(_UW) || _icB._aEc(_UW))
			{
				data.WriteBlob(_IYB);
				data.WriteBlob(_F4C);
			}
			else
			{
				data.WriteBlob(_JTA.ToByteArray());
				data.WriteBlob(_DUb.ToByteArray());
			}
			data.WriteBlob(_p1c.ToByteArray());
			if (_y2 == null)
			{
				_y2 = CryptoHelper.CreateHashAlgorithm(_icB.GetHashName(_UW));
			}
			exchangeHash = _y2.ComputeHash(data.ToArray());
		}

		protected internal byte[] _a5c() { return exchangeHash; }

		/// <summary>
		/// Derives the six keys from K and H.
		/// </summary>
		protected internal void _vhd()
		{
			BinaryBuffer k = new BinaryBuffer();
			k.WriteBlob(_p1c.ToByteArray());
			DeriveKeys(_y2, k.ToArray(), exchangeHash);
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
		protected internal bool _As(KeyMaterial key, string algorithm, byte[] signatureBlob, byte[] data)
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
				_TH("Signature algorithm " + signedWith + " does not match " + algorithm + ".");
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
		protected internal int _IQb()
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
		protected internal byte[] _eXb(KeyMaterial key)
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
						string curve = ec._TCd == 0 ? "nistp256" : ec._TCd == 1 ? "nistp384" : "nistp521";
						blob.WriteString("ecdsa-sha2-" + curve);
						blob.WriteString(curve);
						blob.WriteBlob(ec.EncodePoint(false));
						break;
					}
				case 4:
					{
						AsnKeyBuilder ed = (AsnKeyBuilder)KeyConverter.GetEdParameters(key);
						blob.WriteString(ed._TCd == 4 ? "ssh-ed448" : "ssh-ed25519");
						blob.WriteBlob(ed._IGB);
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
		protected internal byte[] _qxB(string signatureAlgorithm)
		{
			if (clientKey == null)
			{
				throw new CacheFormatException(ErrorInvalidArgument, "No client key is set.");
			}
			return _eXb(clientKey);
		}

		/// <summary>
		/// Signs data with the client key for the signature algorithm and appends the signature
		/// field (string algorithm, string signature) to the request.
		/// </summary>
		protected internal void _5B(BinaryBuffer request, byte[] data, string signatureAlgorithm)
		{
			string hash = HashOf(signatureAlgorithm);
			byte[] signature;
			switch (_IQb())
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
