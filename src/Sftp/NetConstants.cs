/*
 * Holds shared character, string and byte constants for CR, LF, space, tab, colon and backslash,
 * plus small lookups for the runtime and OS. CloneableBase derives from this class, so its
 * subclasses reach these names unqualified. Static fields are initialized in textual order, so a
 * static field built from another static field must stay below it; const fields are compile-time
 * values and can be used from anywhere.
 */
namespace Sftp
{
	using System;

	internal class NetConstants
	{
		public const string Empty  = "";
		public const char   CarriageReturn      = (char)13;
		public const char   LineFeed      = (char)10;
		public const char   Space   = (char)32;
		public const char   Tab    = (char)9;
		public const char   Colon     = (char)58;

		public static byte[]  EmptyBytes       = new byte[]{};
		public static char[]  EmptyChars        = new Char[]{};
		public static string  CrString         = "" + NetConstants.CarriageReturn;
		public static string  LfString         = "" + NetConstants.LineFeed;
		public static string  ColonString        = "" + NetConstants.Colon;
		/// <summary>
		/// Built from CrString and LfString, which must already be initialized above this line.
		/// </summary>
		public static string  CrLf       = NetConstants.CrString + NetConstants.LfString;

		/// <summary>
		/// CrByte is a const, so using it above its own declaration is fine.
		/// </summary>
		public static byte[]  CrBytes    = new byte[] {NetConstants.CrByte};
		public const  byte    CrByte   = 13;
		public static byte[]  LfBytes    = new byte[] {NetConstants.LfByte};
		public const  byte    LfByte   = 10;
		public static byte[]  SpaceBytes      = new byte[] {NetConstants.SpaceByte};
		public const  byte    SpaceByte    = 32;
		public static byte[]  TabBytes       = new byte[] {NetConstants.TabByte};
		public const  byte    TabByte    = 9;

		public static byte[]  CrLfBytes       = new byte[] {NetConstants.CrByte, NetConstants.LfByte};
		/// <summary>
		/// CR LF CR LF, the two line breaks in a row that end a header block.
		/// </summary>
		public static byte[]  HeaderEndBytes     = new byte[] {NetConstants.CrByte, NetConstants.LfByte, NetConstants.CrByte, NetConstants.LfByte};
		public const  byte    ColonByte   = 58;

		public static string  NewLine     = NetConstants.GetNewLine();
		/// <summary>
		/// Depends on NewLine being initialized first and converts it through
		/// ByteUtil.GetAsciiBytes.
		/// </summary>
		public static byte[]  NewLineBytes    = ByteUtil.GetAsciiBytes(NetConstants.NewLine);

		/// <summary>
		/// A runtime whose major version is 4 yields "DN4".
		/// </summary>
		public static string  DotNetVersionTag     = NetConstants.BuildDotNetVersion();
		public const  string  Backslash  = "\\";

		/// <summary> Returns the line delimiter for the current environment. </summary>
		public static string GetNewLine()
		{
            return Environment.NewLine;
		}

		/// <summary> 
		/// Returns a tag made of "DN" and the major version of the runtime.
		/// </summary>
		public static string BuildDotNetVersion()
		{
            return "DN" + Environment.Version.Major;
		}

		/// <summary> Returns the current runtime environment's name. </summary>
		public static string GetFrameworkName()
		{
            return ".NET 2.0";
		}

		/// <summary> Returns the major version of the operating system. </summary>
		public static int GetOsMajorVersion()
		{
            return Environment.OSVersion.Version.Major;
        }

		/// <summary>
		/// Runs before any static member is first used. Any exception from reading the
		/// configuration section is discarded, so it cannot make type initialization fail.
		/// </summary>
		static NetConstants() {
			
			try {
				System.Configuration.ConfigurationSettings.GetConfig("");
			} 
			catch (Exception) {}
		}
	}
}
