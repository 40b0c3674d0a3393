namespace App.Crypto.Support
{
	/// <summary>
	/// An owner of SshClient that receives its connection and channel events.
	/// </summary>
	internal interface _3FB
	{
		void _pTC(int code, string description);

		void _DwB(string source, int code, string text);

		void _4cB(int code, string description);

		void _OJA(int code, string description);

		void _Zib(string channelId);

		void _8fB(string channelId);

		void _u6B(string channelId);

		void _2Vb(string channelId, byte[] data);

		void _LHb(string channelId, string requestType, byte[] data, bool[] success);

		void _zaC(string channelId, string dataType, byte[] data);

		void _KLB(string channelId);

		void _jhB(string name, string type, byte[] data, bool[] accept);
	}
}
