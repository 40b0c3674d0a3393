namespace App.Crypto.Support
{
	/// <summary>
	/// An owner of SshClient that answers its questions: custom authentication, the server's
	/// host key, keyboard-interactive prompts; and receives its log lines.
	/// </summary>
	internal interface ISshPromptHandler
	{
		void OnCustomAuthentication(string[] data);

		void OnHostKeyVerify(byte[] hostKey, string fingerprint, string algorithm, string certSubject, string certIssuer, string rawCertData, bool[] accept);

		void OnLogMessage(string message);

		void OnMessageReceived(int code, string description, string detail);

		void OnInteractivePrompt(string name, string instructions, string prompt, string[] response, bool echo);
	}
}
