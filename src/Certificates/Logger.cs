namespace Certificates
{
	/// <summary>The drive layer's log: lines go to the program's log (Sftp.RegistryHelper.Log).</summary>
	internal static class Logger
	{
		public static void Log(int level, string message)
		{
			Sftp.RegistryHelper.Log(level, message);
		}
	}
}
