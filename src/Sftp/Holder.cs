/*
 * Reads and writes the holder of an attribute certificate as a SEQUENCE of three optional parts in
 * fixed order: an IssuerSerial under 160, a names list under 161 and an ObjectDigestInfo under
 * 162. Each part is read only if children remain and the next tag matches; unset parts stay null
 * and are skipped on write.
 */
using System.Collections.Generic;

namespace Sftp
{
	internal class Holder
	{
		public IssuerSerial BaseCertificate = null;


		public List<GeneralName> EntityNames = null;


		public ObjectDigestInfo ObjectDigest = null;


		public void ReadFrom(AsnReader reader)
		{
			reader.BeginSequence();
			if (reader.HasMoreChildren())
			{
				int tag = reader.PeekTag();
				if (tag == 160)
				{
					BaseCertificate = new IssuerSerial();
					BaseCertificate.ReadTagged(reader, 160);
				}
			}
			if (reader.HasMoreChildren())
			{
				int tag = reader.PeekTag();
				if (tag == 161)
				{
					EntityNames = new List<GeneralName>();
					GeneralName.ReadSequenceTagged(reader, 161, EntityNames);
				}
			}
			if (reader.HasMoreChildren())
			{
				int tag = reader.PeekTag();
				if (tag == 162)
				{
					ObjectDigest = new ObjectDigestInfo();
					ObjectDigest.ReadTagged(reader, 162);
				}
			}
			reader.EndSequence();
		}

		public void WriteTo(AsnWriter writer)
		{
			writer.BeginSequence();
			if (BaseCertificate != null)
			{
				BaseCertificate.WriteTagged(writer, 160);
			}
			if (EntityNames != null)
			{
				GeneralName.WriteSequenceTagged(EntityNames, 161, writer);
			}
			if (ObjectDigest != null)
			{
				ObjectDigest.WriteTagged(writer, 162);
			}
			writer.EndSequence();
		}
	}

}
