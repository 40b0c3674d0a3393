namespace App.Crypto.Support
{
	/// <summary>
	/// An owner of SshClient that receives its connection and channel events.
	/// </summary>
	internal interface ISshEventHandler
	{
		void OnServerDisconnect(int code, string description);

		void OnStatus(string source, int code, string text);

		void OnDisconnected(int code, string description);

		void OnError(int code, string description);

		void OnChannelOpened(string channelId);

		void OnChannelEof(string channelId);

		void OnChannelDone(string channelId);

		void OnChannelData(string channelId, byte[] data);

		void OnChannelRequest(string channelId, string requestType, byte[] data, bool[] success);

		void OnExtendedData(string channelId, string dataType, byte[] data);

		void OnChannelClose(string channelId);

		void OnSignatureRequest(string name, string type, byte[] data, bool[] accept);
	}
}
