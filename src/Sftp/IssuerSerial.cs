/*
 * Encodes an issuer plus serial as an element with a caller-chosen tag that holds a names
 * SEQUENCE, the serial number and an optional trailing BIT STRING. Holder, AttCertIssuerV2 and
 * AttributeCertificateInfo use it under their own tags.
 */
using System.Collections.Generic;

namespace Sftp
{
	internal class IssuerSerial
	{

		// CHECKSTYLE:OFF

		public List<GeneralName> Issuers = new List<GeneralName>();


		public byte[] SerialNumber = EmptyArrays.Bytes;


		public byte[] IssuerUid = null;


		public void ReadFrom(AsnReader reader)
		{
			ReadTagged(reader, 48);
		}

		public void ReadTagged(AsnReader reader, int tag)
		{
			reader.BeginElement(tag);
			GeneralName.ReadSequence(reader, Issuers);
			SerialNumber = reader.ReadValueBytes();
			// Any child left after the serial is read as the BIT STRING, without a check of its
			// tag.
			if (reader.HasMoreChildren())
			{
				this.IssuerUid = reader.ReadBitString();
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
			GeneralName.WriteSequence(Issuers, writer);
			writer.WriteIntegerBytes(SerialNumber);
			if (this.IssuerUid != null)
			{
				writer.WriteBitString(IssuerUid);
			}
			writer.EndElement();
		}

		/// <summary>
		/// Appends a directory-name GeneralName that uses the given list object itself as its
		/// entries.
		/// </summary>
		public void AddDirectoryIssuer(List<RelativeNameSet> entries)
		{
			GeneralName name = new GeneralName();
			name.DirectoryName = new X509Name();
			name.DirectoryName.NameEntries = entries;
			Issuers.Add(name);
		}
		// CHECKSTYLE:ON
	}
}
