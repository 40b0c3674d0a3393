namespace App.Crypto.Support
{
	/// <summary>
	/// An SSH channel (Sftp.SshChannel) under the names that SshClient uses.
	/// </summary>
	internal class SshClientChannel : Sftp.SshChannel
	{
		internal SshClientChannel(Sftp.ISftpRequestContext host, string channelType, string channelData) : base(host, channelType, channelData)
		{
		}

		/// <summary>
		/// Our channel number.
		/// </summary>
		public int _lWC() { return GetLocalChannelId(); }

		/// <summary>
		/// Our channel number as the id the events and the channel table use.
		/// </summary>
		public string GetChannelId() { return "" + GetLocalChannelId(); }

		/// <summary>
		/// The server's channel number, which the messages we send are addressed to.
		/// </summary>
		public int _TD() { return GetChannelNumber(); }

		public void _CvC() { SendClose(); }
	}
}
