namespace Sftp
{
	/// <summary>
	/// The owner of a SecureTcpClient that receives its connection events.
	/// </summary>
	internal interface IEventSink
	{
		void OnConnected(int code, string description);

		void OnConnectionStatus(string message, int code, string description);

		void OnDataIn(byte[] data, bool lineComplete);

		void OnDisconnected(int code, string description);

		void OnError(int code, string description);

		void OnReadyToSend();
	}
}
