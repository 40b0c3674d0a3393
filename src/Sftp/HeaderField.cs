namespace Sftp
{
	/// <summary>
	/// One "Name: value" header line: Certificates.DelimitedValue (continuation lines join the
	/// value after a space) under the names that HeaderCollection uses.
	/// </summary>
	internal class HeaderField : Certificates.DelimitedValue
	{
		public HeaderField(string name, string value) : base(name, value)
		{
		}

		public bool IsNamed(string name) { return MatchesName(name); }
	}
}
