/*
 * Holds shared character, byte and string constants for line endings, spaces, tabs and colons,
 * together with the text and byte-array forms that the static constructor builds from them.
 * NewLine and CrLfBytes are always CR LF, while SystemNewLine follows Environment.NewLine, for
 * example "\n" on Linux or macOS. Every static field is filled before first use, so callers can
 * read them without null checks.
 */
namespace Certificates;

using System;

internal class LineEndings {
	public static byte[] EmptyByteArray = new byte[] {  };

	public static char[] EmptyCharArray = new char[] {  };

	public const string Empty = "";

	public const char CarriageReturnChar        = '\r';

	public const char LineFeedChar        = '\n';

	public const char SpaceChar        = ' ';

	public const char TabChar        = '\t';

	public const char ColonChar    = ':';

	public const byte CarriageReturnByte       = 13;

	public const byte LineFeedByte      = 10;

	public const byte SpaceByte      = 32;

	public const byte TabByte      = 9;

	public const byte ColonByte     = 58;

	/// <summary>
	/// Filled by the static constructor; the field initializer leaves it null only until then.
	/// </summary>
	public static string CarriageReturn       = null;

	public static string LineFeed      = null;

	public static string Colon    = null;

	public static string NewLine     = null;

	public static byte[] CarriageReturnBytes     = null;

	public static byte[] LineFeedBytes     = null;

	public static byte[] SpaceBytes     = null;

	public static byte[] TabBytes     = null;

	public static byte[] CrLfBytes   = null;

	public static byte[] DoubleCrLfBytes = null;

	public const string Backslash      = "\\";

	public static string GetSystemNewLine() {
		// The result depends on the platform, unlike the fixed CR LF NewLine.
		return Environment.NewLine;
	}

	public static string GetFrameworkTag() {
		return "DN5";
	}

	public static string GetStandardName() {
		return ".NET Standard";
	}

	public static int GetVersion() {
		return 6;
	}

	public static string SystemNewLine = null;

	public static byte[] SystemNewLineBytes = null;

	public static string TargetFrameworkName = null;

	static LineEndings() {
		LineEndings.CarriageReturn = "\r";
		LineEndings.LineFeed = "\n";
		LineEndings.Colon = ":";
		// Built from the two single-character strings above, so the result is always "\r\n".
		LineEndings.NewLine = LineEndings.CarriageReturn + LineEndings.LineFeed;
		LineEndings.CarriageReturnBytes = new byte[]{
			LineEndings.CarriageReturnByte
		};
		LineEndings.LineFeedBytes = new byte[]{
			LineEndings.LineFeedByte
		};
		LineEndings.SpaceBytes = new byte[]{
			LineEndings.SpaceByte
		};
		LineEndings.TabBytes = new byte[]{
			LineEndings.TabByte
		};
		LineEndings.CrLfBytes = new byte[]{
			LineEndings.CarriageReturnByte, LineEndings.LineFeedByte
		};
		// Two CR LF pairs in a row: bytes 13, 10, 13, 10.
		LineEndings.DoubleCrLfBytes = new byte[]{
			LineEndings.CarriageReturnByte, LineEndings.LineFeedByte, LineEndings.CarriageReturnByte, LineEndings.LineFeedByte
		};
		LineEndings.SystemNewLine = LineEndings.GetSystemNewLine();
		// Converted with the same helper that ConfigurableProvider uses for its NewLineBytes, so
		// on Windows both fields hold CR LF bytes.
		LineEndings.SystemNewLineBytes = ByteArrayHelper.GetBytes( LineEndings.SystemNewLine );
		// Takes the constant tag from GetFrameworkTag rather than asking the runtime.
		LineEndings.TargetFrameworkName = LineEndings.GetFrameworkTag();
	}
}
