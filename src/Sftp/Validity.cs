/*
 * Holds a validity period as two time strings, NotBefore then NotAfter, inside one SEQUENCE; the
 * strings pass through ReadTimeString and WriteTime and are not parsed here.
 */
using System;

namespace Sftp
{
	internal class Validity
	{

		// CHECKSTYLE:OFF

		public String NotBefore = "";


		public String NotAfter = "";


		public void ReadFrom(AsnReader reader)
		{
			reader.BeginSequence();
			NotBefore = reader.ReadTimeString();
			NotAfter = reader.ReadTimeString();
			reader.EndSequence();
		}

		public void WriteTo(AsnWriter writer)
		{
			writer.BeginSequence();
			writer.WriteTime(NotBefore);
			writer.WriteTime(NotAfter);
			writer.EndSequence();
		}
		// CHECKSTYLE:ON

	}
}
