/*
 * Encodes the V2 issuer form as an element whose tag the caller supplies (48, a SEQUENCE, by
 * default, or 160 from AttCertIssuer). The element holds three optional parts in fixed order: a
 * names SEQUENCE, an IssuerSerial tagged 160 and an ObjectDigestInfo tagged 161. Reading and
 * writing mirror each other, and unset parts are null and left out.
 */
using System.Collections.Generic;

namespace Sftp
{
	internal class AttCertIssuerV2
	{
		// CHECKSTYLE:OFF

		/// <summary>
		/// ------------------- V2Form -------------------///
		/// </summary>
		public List<GeneralName> Names = null;


		public IssuerSerial IssuerSerialPart = null;


		public ObjectDigestInfo DigestInfo = null;

		// CHECKSTYLE:ON

		public void ReadFrom(AsnReader reader)
		{
			ReadTagged(reader, 48);
		}

		public void ReadTagged(AsnReader reader, int tag)
		{
			reader.BeginElement(tag);
			// Each part is taken only when children remain and the next tag matches, so a missing
			// part leaves its field null.
			if (reader.HasMoreChildren() && reader.PeekTag() == 48)
			{
				Names = new List<GeneralName>();
				GeneralName.ReadSequence(reader, Names);
			}
			if (reader.HasMoreChildren() && reader.PeekTag() == 160)
			{
				IssuerSerialPart = new IssuerSerial();
				IssuerSerialPart.ReadTagged(reader, 160);
			}
			if (reader.HasMoreChildren() && reader.PeekTag() == 161)
			{
				DigestInfo = new ObjectDigestInfo();
				DigestInfo.ReadTagged(reader, 161);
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
			if (Names != null)
			{
				GeneralName.WriteSequence(Names, writer);
			}
			if (IssuerSerialPart != null)
			{
				IssuerSerialPart.WriteTagged(writer, 160);
			}
			if (DigestInfo != null)
			{
				DigestInfo.WriteTagged(writer, 161);
			}
			writer.EndElement();
		}
	}
}
