/*
 * Represents one GeneralName choice, with one field per alternative keyed by context tag: 160
 * other name, 129 email text, 130 DNS name, 163 EDI party, 164 directory name, 165 party name, 134
 * URI, 135 IP address and 136 registered OID. ReadFrom sets only the field for the tag it sees,
 * and WriteTo writes the first non-null field in that order. Static helpers read or write lists of
 * names inside a SEQUENCE or a caller-tagged element, and AttCertIssuer, Holder, IssuerSerial and
 * the attribute certificate types call them.
 */
using System;
using System.Collections.Generic;

namespace Sftp
{
	internal class GeneralName
	{

		// CHECKSTYLE:OFF

		public OtherName OtherNameValue = null;


		public String Rfc822Name = null;


		public String DnsName = null;


		public EncodedPartyName EdiPartyName = null;


		public X509Name DirectoryName = null;


		public PartyNameBlock PartyName = null;


		public String UniformResourceId = null;


		public String IpAddress = null;


		public String RegisteredId = null;


		// CHECKSTYLE:ON

		public void ReadFrom(AsnReader reader)
		{
			int tag = reader.PeekTag();
			// The alternatives 160, 163, 164 and 165 are parsed as nested structures, while 129,
			// 130, 134, 135 and 136 are read as text or an OID; any other tag throws 446.
			switch (tag)
			{
			case 160:
				OtherNameValue = new OtherName();
				OtherNameValue.ReadTagged(reader, tag);
				break;
			case 129:
				Rfc822Name = reader.ReadPrintableString();
				break;
			case 130:
				DnsName = reader.ReadPrintableString();
				break;
			case 163:
				EdiPartyName = new EncodedPartyName();
				EdiPartyName.ReadTagged(reader, tag);
				break;
			case 164:
				// The directory name has an explicit wrapper: tag 164 is opened here and the
				// X509Name is read inside it, and WriteTo mirrors this.
				reader.BeginElement(tag);
				DirectoryName = new X509Name();
				DirectoryName.ReadFrom(reader);
				reader.FinishElement();
				break;
			case 165:
				PartyName = new PartyNameBlock();
				PartyName.ReadTagged(reader, tag);
				break;
			case 134:
				UniformResourceId = reader.ReadPrintableString();
				break;
			case 135:
				IpAddress = reader.ReadSingleByteString();
				break;
			case 136:
				RegisteredId = reader.ReadObjectIdentifier();
				break;
			default:
				throw new CryptoException(446, "Unsupported GeneralName tag " + tag);
			}
		}

		public void WriteTo(AsnWriter writer)
		{
			if (OtherNameValue != null)
			{
				OtherNameValue.WriteTagged(writer, 160);
			}
			else if (Rfc822Name != null)
			{
				// String alternatives are written as the bytes from StringHelper.GetBytes under
				// their context tag.
				writer.WriteElement(129, StringHelper.GetBytes(Rfc822Name));
			}
			else if (DnsName != null)
			{
				writer.WriteElement(130, StringHelper.GetBytes(DnsName));
			}
			else if (EdiPartyName != null)
			{
				EdiPartyName.WriteTagged(writer, 163);
			}
			else if (DirectoryName != null)
			{
				writer.BeginElement(164);
				DirectoryName.WriteTo(writer);
				writer.EndElement();
			}
			else if (PartyName != null)
			{
				PartyName.WriteTagged(writer, 165);
			}
			else if (UniformResourceId != null)
			{
				writer.WriteElement(134, StringHelper.GetBytes(UniformResourceId));
			}
			else if (IpAddress != null)
			{
				writer.WriteElement(135, StringHelper.GetBytes(IpAddress));
			}
			else if (RegisteredId != null)
			{
				writer.WriteOidWithTag(136, RegisteredId);
			}
			else
			{
				// With every field null the write throws 445.
				throw new CryptoException(445, "GeneralName must be specified.");
			}
		}

		public static void ReadSequence(AsnReader reader, List<GeneralName> list)
		{
			ReadSequenceTagged(reader, 48, list);
		}

		public static void ReadSequenceTagged(AsnReader reader, int tag, List<GeneralName> list)
		{
			reader.BeginElement(tag);
			// Names are appended to the given list until the element has no children left, so an
			// empty element leaves the list unchanged.
			while (reader.HasMoreChildren())
			{
				GeneralName name = new GeneralName();
				name.ReadFrom(reader);
				list.Add(name);
			}
			reader.FinishElement();
		}

		public static void WriteSequence(List<GeneralName> list, AsnWriter writer)
		{
			WriteSequenceTagged(list, 48, writer);
		}

		public static void WriteSequenceTagged(List<GeneralName> list, int tag, AsnWriter writer)
		{
			writer.BeginElement(tag);
			for (int i = 0; i < list.Count; i++)
			{
				GeneralName name = list[i];
				name.WriteTo(writer);
			}
			writer.EndElement();
		}
	}
}
