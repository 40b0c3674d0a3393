using System;
using System.Collections.Generic;

namespace Certificates
{
	/// <summary>
	/// What the drive of one profile and its worker connections share: the program's settings, the
	/// profile's stored secrets in the clear, the decision on the server's host key and the answers
	/// to the server's keyboard-interactive questions.
	/// </summary>
	class DriveContext
	{
		public readonly Sftp.AppSettings Settings;
		public readonly string Password;
		public readonly string CertStorePassword;
		public readonly string SecurityKeyPin;

		/// <summary>
		/// Asked (host:port, fingerprint) when the server's key is not the trusted one; it may store
		/// the key and answers whether to go on. Without it such a key is refused.
		/// </summary>
		public Func<string, string, bool> ConfirmHostKey;

		/// <summary>
		/// Asked (the server's prompt) for a keyboard-interactive answer that the profile does not
		/// keep, such as a one-time code. Without it the answer is empty.
		/// </summary>
		public Func<string, string> AnswerPrompt;

		/// <summary>Set once a connection has refused the server's host key.</summary>
		public bool HostKeyRejected;

		/// <summary>The profile's RemoteRoot of "~" or "~/name" as the first drive to start resolved it (RemoteDrive.RemoteRoot).</summary>
		public string RemoteRoot;

		/// <summary>The server's revision of each file that a caching drive's copy holds (RemoteDrive.CheckRevision).</summary>
		public readonly Dictionary<string, long> Revisions = new Dictionary<string, long>();

		/// <summary>AnswerPrompt's answers by prompt, kept for the drive's other connections.</summary>
		private readonly Dictionary<string, string> answers = new Dictionary<string, string>();

		public DriveContext(Sftp.AppSettings settings, Sftp.ConnectionProfile profile)
		{
			Settings = settings;
			// The profile keeps these protected; EncryptValue is the call that unprotects them.
			Password = settings.EncryptValue("Password", profile.Password);
			CertStorePassword = settings.EncryptValue("CertStorePassword", profile.CertStorePassword);
			SecurityKeyPin = settings.EncryptValue("SecurityKeyPIN", profile.SecurityKeyPin);
		}

		/// <summary>
		/// A trusted key of host:port (the stored value lists the keys accepted, comma-separated)
		/// accepts at once; any other goes to ConfirmHostKey.
		/// </summary>
		public bool AcceptHostKey(string hostPort, string fingerprint)
		{
			if (Array.IndexOf(Settings.GetTrustedSshHostKey(hostPort).Split(','), fingerprint) >= 0)
				return true;
			bool accepted = ConfirmHostKey != null && ConfirmHostKey(hostPort, fingerprint);
			if (!accepted)
				HostKeyRejected = true;
			return accepted;
		}

		/// <summary>
		/// A keyboard-interactive answer: the stored password to the server's password prompt,
		/// AnswerPrompt's to any other, asked once for all the drive's connections.
		/// </summary>
		public string Answer(string prompt)
		{
			if (prompt.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0)
				return Password;
			lock (answers)
			{
				if (!answers.ContainsKey(prompt))
					answers[prompt] = AnswerPrompt != null ? AnswerPrompt(prompt) : "";
				return answers[prompt];
			}
		}
	}
}
