using System;
using System.Collections;
using System.Threading;
using App.Crypto.Support;

namespace Sftp
{
	/// <summary>
	/// The SSH client base of SftpFileSession, ScpTransfer and SessionChannel: the client of
	/// App.Crypto.Support.SshClient (connection, key exchange, host-key check, login) under the
	/// names these classes call, with the channel operations they use and their event hooks.
	/// Each subclass overrides the same hook under its own name, so every hook calls the next
	/// name down, and the transport's events reach all of them.
	/// </summary>
	internal class ISshChannel : App.Crypto.Support.SshClient
	{
		public const int ErrorInterrupted = InterruptedError;
		public const int ErrorLocalFile = 303;
		public const int ErrorReadFile = 304;
		public const int ErrorWriteFile = 305;
		public const int ErrorCreateFile = 306;
		public const int WarningCode = 1110;
		public const int IoErrorCode = 1111;
		public const int DisconnectedError = ErrorDisconnected;
		public const int ServerDisconnectedError = ErrorDisconnected;
		public const int NoChannelsError = ErrorNoChannels;
		public const int BadPacketError = ErrorBadPacket;
		public const int LocalFileReadError = ErrorReadFile;
		protected internal const string InfoCategory = "Info";
		protected internal static string LineBreak = "\r\n";

		private Thread workerThread;
		private bool autoClose = true;
		private bool dumpPayloads;
		protected internal bool CloseStreams = true;
		protected internal int BufferSize = 32768;

		public ISshChannel(object owner, object context) : base(owner, context)
		{
		}

		// ---- names of shared state

		protected internal Hashtable ChannelTable { get { return Channels; } }

		protected internal int NextChannelNumber { get { return NextChannel; } set { NextChannel = value; } }

		protected internal int GetMaxChannels() { return MaxChannels; }

		protected internal int GetLocalWindow() { return LocalWindow; }

		protected internal int GetLocalMaxPacket() { return LocalMaxPacket; }

		protected internal bool IsLoggingOff { get { return loggingOff; } }

		/// <summary>
		/// A key re-exchange is running; channel traffic waits for it.
		/// </summary>
		protected internal bool IsRekeying { get { return KexInProgress && !FirstKex; } }

		protected internal bool AutoCloseStreams { get { return CloseStreams; } set { CloseStreams = value; } }

		protected internal new CryptoException LastError
		{
			get { return base.LastError; }
			set
			{
				if (value == null)
				{
					base.LastError = null;
				}
				else
				{
					SetLastError(value);
				}
			}
		}

		// ---- connection

		/// <summary>
		/// Connects to the configured host and port and logs in.
		/// </summary>
		protected internal virtual void Connect()
		{
			ConnectToHost(GetRemoteHost(), GetRemotePort() == 0 ? 22 : GetRemotePort());
		}

		public virtual void Start()
		{
			Connect();
		}

		/// <summary>
		/// Logs off (closing the channels) and closes the connection.
		/// </summary>
		internal new virtual void Disconnect()
		{
			ChangeConnection(false);
		}

		internal virtual void Process()
		{
			ProcessEvents();
		}

		public virtual void Cancel()
		{
			Abort();
		}

		public virtual void Abort()
		{
			Interrupt();
		}

		public virtual void Close()
		{
			Disconnect();
		}

		public virtual void WriteInput(byte[] data)
		{
		}

		public bool _a8b() { return IsConnected(); }

		public void _Roc(bool connect, bool blocking) { ConnectInternal(connect, blocking); }

		/// <summary>
		/// The start of a blocking operation: its timeout clock runs from here, and its thread is
		/// the worker thread.
		/// </summary>
		protected internal void OnStateChanged()
		{
			if (TimeoutCount > 0 && LastExpectTicks == 0L)
			{
				StartTimeoutClock();
			}
			if (SynchronizeEvents)
			{
				AttachCurrentThread();
			}
			workerThread = Thread.CurrentThread;
		}

		protected internal void _3EC() { OnStateChanged(); }

		/// <summary>
		/// The end of a blocking operation.
		/// </summary>
		protected internal void EndAction()
		{
			LastExpectTicks = 0L;
			if (SynchronizeEvents)
			{
				RestorePreviousThread();
			}
			workerThread = null;
		}

		protected internal void _NxB() { EndAction(); }

		public Thread GetWorkerThread() { return workerThread; }

		public Thread CurrentWorkerThread() { return workerThread; }

		public void PulseWaiters() { Monitor.PulseAll(SyncLock); }

		/// <summary>
		/// Activity: the timeout clock starts again.
		/// </summary>
		public void SetIdleTime(int value) { RefreshTimeoutClock(value); }

		public void _0EC(int value) { RefreshTimeoutClock(value); }

		public void UpdateActivity(int value) { RefreshTimeoutClock(value); }

		public void DoEvents() { ProcessEvents(); }

		public void _6DA() { ProcessEvents(); }

		public void SetBlocking(bool value) { SetBlockingInternal(value); }

		public void _h4A(bool value) { SetBlockingInternal(value); }

		public void SetAutoClose(bool value) { autoClose = value; }

		public void EnableAutoClose(bool value) { autoClose = value; }

		public bool GetAutoClose() { return autoClose; }

		public void _8u(bool value) { SetFlowControlEnabled(value); }

		public void ClearState()
		{
			SetLastError(null);
			PendingError = null;
		}

		public bool HandlesKeepAlive() { return false; }

		/// <summary>
		/// Reports the error, then raises it for the caller.
		/// </summary>
		public void HandleException(Exception error)
		{
			ReportError(CryptoException.GetErrorCode(error), CryptoException.GetMessage(error));
			if (error is CryptoException)
			{
				throw (CryptoException)error;
			}
			throw new CryptoException(error, CryptoException.GetErrorCode(error), CryptoException.GetMessage(error));
		}

		// ---- logging and events

		public void LogInfo(string message) { WriteLog(1, message); }

		public void WriteInfo(string message) { WriteLog(1, message); }

		public void Log(string message) { WriteLog(2, message); }

		protected internal override void LogMessage(string message) { WriteLog(2, message); }

		public int _vGC() { return GetLogLevel(); }

		public bool DumpsPayloads() { return dumpPayloads; }

		public void LogDetailAtLevel(int level, string message, string category)
		{
			if (level <= GetLogLevel())
			{
				LogDetail(level, message, category);
			}
		}

		public override void LogDetail(int level, string message, string category)
		{
			OnStatus(level, message);
			base.LogDetail(level, message, category);
		}

		/// <summary>
		/// A log line (SftpFileSession's name for it); it goes on to OnLog.
		/// </summary>
		public override void OnStatus(int level, string message)
		{
			OnLog(level, message);
		}

		public virtual void OnLog(int level, string message) { }

		public virtual void OnWarning(int code, string message) { }

		public void RaiseError(int code, string message)
		{
			if (code == WarningCode)
			{
				OnWarning(code, message);
			}
			else
			{
				ReportError(code, message);
			}
		}

		public virtual void ReportError(int code, string message)
		{
			OnErrorRaised(code, message);
		}

		public void _z1b(int code, string message) { ReportError(code, message); }

		/// <summary>
		/// A connection status line (SftpFileSession: OnPrompt, ScpTransfer: OnTransferStatus).
		/// </summary>
		public override void OnConnectionStatus(string source, int code, string text, string detail)
		{
			OnPrompt(source, code, text, detail);
			base.OnConnectionStatus(source, code, text, detail);
		}

		public virtual void OnPrompt(string source, int code, string message, string detail)
		{
			OnTransferStatus(source, code, message, detail);
		}

		public virtual void OnTransferStatus(string source, int code, string message, string detail) { }

		public virtual void SetEventTarget(object target) { SetListener(target); }

		public virtual void SetListener(object listener) { SetHandlers(listener); }

		// ---- channels

		/// <summary>
		/// Opens a channel of a type ("session").
		/// </summary>
		public SshChannel OpenChannel(string channelType)
		{
			LogInfo("Attempting to open \"" + channelType + "\" channel.");
			return OpenChannelWithData(channelType, null);
		}

		public SshChannel _gid(string channelType) { return OpenChannel(channelType); }

		/// <summary>
		/// Opens a channel object that the caller made and entered in the channel table.
		/// </summary>
		public void Register(SessionChannel2 channel, object extra)
		{
			OpenChannelOn(channel, extra as byte[]);
		}

		public void RegisterChannel(SessionChannel2 channel, object extra) { Register(channel, extra); }

		/// <summary>
		/// SSH_MSG_CHANNEL_REQUEST with a reply wanted; a refusal throws.
		/// </summary>
		public void SendChannelRequest(SshChannel channel, string requestType, string parameter)
		{
			string label = (requestType == "subsystem" && !string.IsNullOrEmpty(parameter) ? parameter + " " : "") + requestType;
			LogInfo("Attempting to start service \"" + label + "\" on channel [" + channel.GetLocalChannelId() + "].");
			BinaryBuffer data = new BinaryBuffer();
			if (!string.IsNullOrEmpty(parameter))
			{
				data.WriteStringWithEncoding(parameter, GetEncoding());
			}
			if (!SendChannelRequestMessage(channel, requestType, data.ToArray(), true))
			{
				throw new CryptoException(ErrorChannelRequestFailed, "Channel request failed: could not start \"" + label + "\".");
			}
			LogInfo("Successfully started service \"" + label + "\" on channel [" + channel.GetLocalChannelId() + "].");
		}

		public void SendRequest(SshChannel channel, string requestType, string parameter) { SendChannelRequest(channel, requestType, parameter); }

		public void _8Pd(SshChannel channel, string requestType, string parameter) { SendChannelRequest(channel, requestType, parameter); }

		public void SendData(SshChannel channel, byte[] data) { SendChannelData(channel, data, 0, data.Length); }

		public void WriteChannel(SshChannel channel, byte[] data, int offset, int count) { SendChannelData(channel, data, offset, count); }

		/// <summary>
		/// Sends end-of-file and close for a channel and forgets it.
		/// </summary>
		public void CloseSshChannel(SshChannel channel)
		{
			if (channel == null)
			{
				return;
			}
			lock (SyncLock)
			{
				if (IsConnected())
				{
					channel.SendEof();
				}
				channel.SendClose();
				lock (Channels.SyncRoot)
				{
					Channels.Remove("" + channel.GetLocalChannelId());
				}
			}
		}

		/// <summary>
		/// Closes every open channel.
		/// </summary>
		public void CloseChannel()
		{
			ArrayList open;
			lock (Channels.SyncRoot)
			{
				open = new ArrayList(Channels.Values);
			}
			foreach (SshChannel channel in open)
			{
				try
				{
					CloseSshChannel(channel);
				}
				catch (CryptoException)
				{
				}
			}
		}

		// raw SFTP packet text (the SendSFTPPacket setting)

		public byte[] HexToBytes(string hex) { return ByteUtil.FromHex(hex); }

		public string BytesToHex(byte[] data) { return ByteUtil.ToHex(data); }

		// ---- the transport's channel events under the subclasses' names

		/// <summary>
		/// Channel data: an attached channel (SessionChannel2, such as an SftpSession) takes its
		/// own data; otherwise OnData and then OnDataReceived get it, positioned at the data
		/// string (extended data: at its type code).
		/// </summary>
		protected internal override void OnChannelMessage(SshChannel channel, DataBuffer message, bool extended)
		{
			int position = message.GetPosition();
			if (!extended && channel is SessionChannel2)
			{
				channel.OnMessageReceived(message);
			}
			else if (extended)
			{
				OnExtendedData(channel, message);
			}
			else
			{
				OnData(channel, message);
			}
			message.SetPosition(position);
			base.OnChannelMessage(channel, message, extended);
		}

		protected internal virtual void OnData(SshChannel channel, DataBuffer data) { OnDataReceived(channel, data); }

		protected internal virtual void OnDataReceived(SshChannel channel, DataBuffer data) { }

		protected internal virtual void OnExtendedData(SshChannel channel, DataBuffer data) { }

		protected internal override void OnChannelEndOfFile(SshChannel channel)
		{
			OnChannelEnded(channel);
			base.OnChannelEndOfFile(channel);
		}

		protected internal virtual void OnChannelEnded(SshChannel channel) { }

		protected internal override void OnChannelClosing(SshChannel channel)
		{
			OnChannelClose(channel);
			base.OnChannelClosing(channel);
		}

		protected internal virtual void OnChannelClose(SshChannel channel) { OnChannelClosed(channel); }

		protected internal virtual void OnChannelClosed(SshChannel channel) { }

		protected internal override void OnChannelRequestReceived(SshChannel channel, string request, DataBuffer message, bool[] success)
		{
			int position = message.GetPosition();
			OnRequest(channel, request, message, success);
			message.SetPosition(position);
			base.OnChannelRequestReceived(channel, request, message, success);
		}

		protected internal virtual void OnRequest(SshChannel channel, string requestType, DataBuffer data, bool[] reply) { }
	}
}
