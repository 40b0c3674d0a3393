/*
 * Process-wide constants for the drive: two window message IDs computed once when the class is
 * first used, global mutex names, an identifier, name strings that the settings parser substitutes
 * into values, and protocol defaults.
 */
using nsoftware.core;


namespace App.Crypto.Support {
	 // Global settings for the driver
	internal class DriveConstants
	{

		 // Internal Commands
		public static readonly int RestoreWindowMessage 
			= Win32.RegisterWindowMessage("SFTPDRIVE22_RESTOREWINDOW|{0}", new object[] { "228d12c6f-8916-4afd-92ef-684ca5ecd004" });

		 // Internal Command
		public static readonly int CloseWindowMessage
			= Win32.RegisterWindowMessage("SFTPDRIVE22_CLOSEWINDOW|{0}", new object[] { "228d12c6f-8916-4afd-92ef-684ca5ecd005" });




		 // Session mutex for this driver
		public static string MainMutexName = @"Global\SFTPDRIVE22-AA06C825-ADF0-8394-46d1-2F7CE4D13526";

		/// <summary>
		/// The Global\ prefix places this mutex in the machine-wide namespace, shared across user
		/// sessions.
		/// </summary>
		public static string SecondaryMutexName = @"Global\SFTPDRIVE22-9FD6C49F-8F23-481A-9AE4-498AC822663A";

		public static string ProductId = "22713CC6CE-B3E2-4fd9-838D-E28F558F6866";



		 // Drive type name

		public static string DriveTypeName = "SFTP";

		 // Drive CN type name
		public static string DriveDisplayName = "SFTP";

	


		public static TransferProtocol DefaultProtocol = TransferProtocol.SFTP;

		public static int DefaultPort = 8266;

		public static string[] SupportedVersions = { "3", "2" };
	}
}
