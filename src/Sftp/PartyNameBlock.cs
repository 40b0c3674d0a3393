/*
 * Keeps a party name block as raw elements: an optional first element tagged 160 and a required
 * main element, each copied whole and replayed in the same order. GeneralName uses it under tag
 * 165, and its content is not parsed.
 */
namespace Sftp
{
	// CHECKSTYLE:OFF
	internal class PartyNameBlock
	{
		public byte[] ExplicitPart = null;


		public byte[] MainPart = EmptyArrays.Bytes;


		public void ReadFrom(AsnReader reader)
		{
			ReadTagged(reader, 48);
		}

		public void ReadTagged(AsnReader reader, int tag)
		{
			reader.BeginElement(tag);
			if (reader.PeekTag() == 160)
			{
				ExplicitPart = reader.ReadWholeElement();
			}
			MainPart = reader.ReadWholeElement();
			reader.FinishElement();
		}

		public void WriteTo(AsnWriter writer)
		{
			WriteTagged(writer, 48);
		}

		public void WriteTagged(AsnWriter writer, int tag)
		{
			writer.BeginElement(tag);
			if (ExplicitPart != null)
			{
				writer.WriteRaw(ExplicitPart);
			}
			writer.WriteRaw(MainPart);
			writer.EndElement();
		}
	}
	// CHECKSTYLE:ON
}
