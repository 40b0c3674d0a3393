namespace App.Crypto.Support
{
	/// <summary>
	/// An owner of SshClient that answers its questions: custom authentication, the server's
	/// host key, keyboard-interactive prompts; and receives its log lines.
	/// </summary>
	internal interface _o8c
	{
		void _uKb(string[] data);

		void _nnb(byte[] hostKey, string fingerprint, string algorithm, string certSubject, string certIssuer, string rawCertData, bool[] accept);

		void _ToA(string message);

		void _4xA(int code, string description, string detail);

		void _EHc(string name, string instructions, string prompt, string[] response, bool echo);
	}
}
