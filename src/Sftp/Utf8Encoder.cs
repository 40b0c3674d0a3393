namespace Sftp
{
	/// <summary>
	/// UTF-8 text and bytes (ByteUtil's GetBytes and GetString) and the name of that encoding, the
	/// default of text read from a connection.
	/// </summary>
	internal class Utf8Encoder : ByteUtil
	{
		public static string GetDefault() { return "UTF-8"; }
	}
}
