/*
 * Reads and writes a SEQUENCE of an integer-encoded payload, a time string and an optional
 * extensions SEQUENCE. Extensions is created only when a child follows the time and is written
 * only when non-null, so its absence survives a round trip.
 */
using System;
using System.Collections.Generic;

namespace Sftp
{
	internal class ExtensionContainer
	{

		// CHECKSTYLE:OFF

		public byte[] Payload = EmptyArrays.Bytes;


		public String Label = "";


		public List<Extension2> Extensions = null;


		public void ReadFrom(AsnReader reader)
		{
			reader.BeginSequence();
			Payload = reader.ReadValueBytes();
			Label = reader.ReadTimeString();
			if (reader.HasMoreChildren())
			{
				Extensions = new List<Extension2>();
				Extension2.ReadExtensions(reader, Extensions);
			}
			reader.EndSequence();
			return;
		}

		public void WriteTo(AsnWriter writer)
		{
			writer.BeginSequence();
			writer.WriteIntegerBytes(Payload);
			writer.WriteTime(Label);
			if (Extensions != null)
			{
				Extension2.WriteExtensions(Extensions, writer);
			}
			writer.EndSequence();
		}

		// CHECKSTYLE:ON

	}
}
