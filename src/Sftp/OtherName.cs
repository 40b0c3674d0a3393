/*
 * Holds an other-name entry as a type OID followed by one element captured whole as raw bytes and
 * written back unchanged; GeneralName reads and writes it under tag 160.
 */
using System;

namespace Sftp
{
	internal class OtherName
	{
		public String TypeId = "";


		public byte[] Value = EmptyArrays.Bytes;


		/// tag=48
		public void ReadFrom(AsnReader reader)
		{
			ReadTagged(reader, 48);
		}

		public void ReadTagged(AsnReader reader, int tag)
		{
			reader.BeginElement(tag);
			TypeId = reader.ReadObjectIdentifier();
			Value = reader.ReadWholeElement();
			reader.FinishElement();
		}

		public void WriteTo(AsnWriter writer)
		{
			WriteTagged(writer, 48);
		}

		public void WriteTagged(AsnWriter writer, int tag)
		{
			writer.BeginElement(tag);
			writer.WriteOid(TypeId);
			writer.WriteRaw(Value);
			writer.EndElement();
		}
	}
}
