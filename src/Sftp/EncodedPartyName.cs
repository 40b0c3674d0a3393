/*
 * Keeps a party name element as raw encoded pieces rather than parsing them: a required first
 * child, an optional SEQUENCE (48) and an optional SET (49). Each piece is copied whole by
 * ReadWholeElement and replayed byte for byte by WriteRaw, and GeneralName uses the class under
 * tag 163.
 */
using System.Security.Permissions;

namespace Sftp
{
	// CHECKSTYLE:OFF
	internal class EncodedPartyName
	{

		public byte[] PrimaryPart = EmptyArrays.Bytes;


		public byte[] SecondaryPart = null;


		public byte[] TertiaryPart = null;


		public void ReadFrom(AsnReader reader)
		{
			ReadTagged(reader, 48);
		}

		public void ReadTagged(AsnReader reader, int tag)
		{
			reader.BeginElement(tag);
			PrimaryPart = reader.ReadWholeElement();
			// The optional parts are matched by tag only, so a following child with another tag is
			// not stored.
			if (reader.HasMoreChildren() && reader.PeekTag() == 48)
			{
				SecondaryPart = reader.ReadWholeElement();
			}
			if (reader.HasMoreChildren() && reader.PeekTag() == 49)
			{
				TertiaryPart = reader.ReadWholeElement();
			}
			reader.FinishElement();
		}

		public void WriteTo(AsnWriter writer)
		{
			WriteTagged(writer, 48);
		}

		public void WriteTagged(AsnWriter writer, int tag)
		{
			writer.BeginElement(tag);
			writer.WriteRaw(PrimaryPart);
			if (SecondaryPart != null)
			{
				writer.WriteRaw(SecondaryPart);
			}
			if (TertiaryPart != null)
			{
				writer.WriteRaw(TertiaryPart);
			}
			writer.EndElement();
		}
		// CHECKSTYLE:ON
	}
}
