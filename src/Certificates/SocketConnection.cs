using System;
using System.Net.Sockets;

namespace Certificates
{
	/// <summary>
	/// A single client connection whose events are forwarded to the owning server.
	/// </summary>
	/// <seealso cref="SocketServer">
	/// The server that receives the events of this connection.
	/// </seealso>
	internal class SocketConnection : ClientConnection, ICloneable, IConnectionSink
	{
		/// <summary>
		/// All events for this connection are relayed to this server, tagged with ChannelName.
		/// </summary>
		private SocketServer _server;
		/// <summary>
		/// The number of prefix bytes pending for the first received record. It is set by
		/// ResetPrefixState and cleared on the next ReceiveData call.
		/// </summary>
		private int _skipBytes;
		
		/// <summary>Indicates if the connection is flagged as active </summary>
		protected internal bool ActiveFlag;
		/// <summary>Contains the handle assigned to and used to identify this connection </summary>
		protected internal string ChannelName;
		/// <summary>Contains data to send for next request </summary>
		private byte[] _rawData = ConfigurableProvider.EmptyBytes;
		
		/// <summary>
		/// The base receives null in place of an owner, so server dispatch goes only through
		/// _server.
		/// </summary>
		internal SocketConnection(SocketServer server, Socket socket, object state, string channelName) : base(null, socket, state)
		{
			_server = server;
			ChannelName = channelName;
		}
		
		public void LogMessage(string message)
		{
			if (LogContext.GetLogger() != null)
				LogContext.GetLogger().Log(message);
		}
		
		public string GetLogUser()
		{
			// The logger must implement ILogSink, or this cast throws. "*" is returned when no
			// logger is set.
			if (LogContext.GetLogger() != null)
				return ((ILogSink) LogContext.GetLogger()).GetUserName();
			else
				return "*";
		}
		
		/// <summary>Sets the active flag of the connection. </summary>
		public override void SetActive(bool active)
		{
			ActiveFlag = active;
		}
		
		
		/// <summary>Returns true if the connection is flagged as active. </summary>
		public override bool IsActive()
		{
			return ActiveFlag;
		}
		
		/// <summary>Handles a received message. The default passes it on to the base connection's processing. </summary>
		public virtual void HandleMessage(Asn1Io.ByteSource message)
		{
			ProcessMessage(message);
		}
		
		/// <summary>Used to retrieve the connection's unique identifier. </summary>
		public string GetChannelName()
		{
			return ChannelName;
		}
		
		/// <summary>Returns the data to use for the next request </summary>
		public byte[] GetRawData()
		{
			return _rawData;
		}
		
		/// <summary>Sets the next data to use for future requests.
		/// </summary>
		/// <param name="data" />
		public void SetRawData(byte[] data)
		{
			_rawData = data;
		}
		
		
		/// <summary> Copies and sets the next data to use for future requests </summary>
		public void SetRawDataSegment(byte[] data, int offset, int count)
		{
			SetRawData(ByteArrayHelper.CopyRange(data, offset, count));
		}
		
		public string GetConnectionInfo()
		{
			return GetLocalHost();
		}

		public override void ResetPrefixState()
		{
			// The skip length is 16 only when explicit IVs are in use, otherwise zero.
			_skipBytes = UsesExplicitIv() ? 16 : 0;
		}
		
		public override void ReportStatus(int code, string description)
		{
			_server.HandleConnectionClosed(ChannelName, code, description);
		}
		
		public override void NotifyClosed()
		{
			_server.HandleSessionEnded(ChannelName);
		}
		
		public override void ReceiveData(byte[] data, bool isFinal)
		{
			// While a skip is pending, a record starting with the four bytes 20, 0, 0, 12 is
			// swallowed and not forwarded. Shorter data is forwarded.
			if (_skipBytes > 0 && data.Length >= 4 && data[0] == 20 && data[1] == 0 && data[2] == 0 && data[3] == 12)
			{
				_skipBytes = 0;
				return;
			}
			// The skip applies only to the first record after a reset, whether or not that record
			// matched.
			_skipBytes = 0;
			
			_server.HandleDataReceived(ChannelName, data, isFinal);
		}
		
		public override void ReportWarning(int code, string description)
		{
			_server.HandleConnectionDropped(ChannelName, code, description);
		}
		
		public override void ReportFailure(int code, string description)
		{
			_server.HandleConnectionError(ChannelName, code, description);
		}
		
		public override void SendRequest(byte[] data, string first, string second, string third, bool[] flags)
		{
			_server.ForwardBinaryCommand(ChannelName, data, first, second, third, flags);
		}
		
		public override void SendMessage(string message)
		{
			_server.ForwardCommand(ChannelName, message);
		}
		
		/// <summary>
		/// The name argument is ignored, and the command is routed by ChannelName alone.
		/// </summary>
		public void SendCommand(string name, byte[] data, string first, string second, string third, bool[] flags)
		{
			_server.ForwardBinaryCommand(ChannelName, data, first, second, third, flags);
		}
		
		public void SendText(string name, string text)
		{
			_server.ForwardCommand(ChannelName, text);
		}
		
		/// <summary>
		/// The name argument is ignored here too.
		/// </summary>
		public void SendExtended(string name, string first, string second, int[] values, string[] names, string[] types, string[] extras)
		{
			_server.ForwardListCommand(ChannelName, first, second, values, names, types, extras);
		}
		
		/// <summary> Cloning is not supported for connections. </summary>
		/// <exception cref="CngException">Always thrown. </exception>
		public virtual object Clone()
		{
			throw new CngException(ErrorNotSupported, "Clone is not supported by Connection.");
		}
	}
}
