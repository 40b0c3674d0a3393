/*
 * Models one certificate extension as an OID, a criticality flag and the extension's value bytes.
 * Static helpers read or write a whole list of extensions inside a SEQUENCE or a caller-tagged
 * element, and TbsCertificate and the attribute certificate bodies use these helpers.
 */
using System;
using System.Collections.Generic;

namespace Sftp
{
	internal class Extension2
	{

		// CHECKSTYLE:OFF

		public String ExtensionId = "";


		public bool Critical = false;


		public byte[] ExtensionValue = EmptyArrays.Bytes;


		public void ReadFrom(AsnReader reader)
		{
			reader.BeginSequence();
			ExtensionId = reader.ReadObjectIdentifier();

			int tag = reader.PeekTag();
			// The BOOLEAN (tag 1) is optional, and a missing BOOLEAN means not critical.
			if (tag == 1)
			{
				Critical = reader.ReadBoolean();
			}
			else
			{
				Critical = false;
			}

			ExtensionValue = reader.ReadValueBytes();
			reader.EndSequence();
			return;
		}

		public void WriteTo(AsnWriter writer)
		{
			writer.BeginSequence();
			writer.WriteOid(ExtensionId);
			// Critical is written only when true, so a false flag is omitted and reads back as
			// false.
			if (Critical)
			{
				writer.WriteBoolean(Critical);
			}
			writer.WriteOctetString(ExtensionValue);
			writer.EndSequence();
		}

		public static void ReadExtensions(AsnReader reader, List<Extension2> list)
		{
			ReadSequenceTagged(reader, 48, list);
		}

		/// <summary>
		/// Entries are appended to the caller's list, which must not be null; an empty element adds
		/// no entries.
		/// </summary>
		public static void ReadSequenceTagged(AsnReader reader, int tag, List<Extension2> list)
		{
			reader.BeginElement(tag);
			while (reader.HasMoreChildren())
			{
				Extension2 extension = new Extension2();
				extension.ReadFrom(reader);
				list.Add(extension);
			}
			reader.FinishElement();
		}

		public static void WriteExtensions(List<Extension2> list, AsnWriter writer)
		{
			WriteSequenceTagged(list, 48, writer);
		}

		public static void WriteSequenceTagged(List<Extension2> list, int tag, AsnWriter writer)
		{
			writer.BeginElement(tag);
			for (int i = 0; i < list.Count; i++)
			{
				Extension2 extension = list[i];
				extension.WriteTo(writer);
			}
			writer.EndElement();
		}
		// CHECKSTYLE:ON

	}
}
