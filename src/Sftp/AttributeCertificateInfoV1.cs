/*
 * Reads and writes the attribute certificate body used by AttributeCertificateV1. The body holds a
 * version, Holder, AttCertIssuer, signature algorithm, serial, a generalized-time pair and an
 * attribute set, all required and in that order, followed by an optional BIT STRING and an
 * optional extensions SEQUENCE. Unlike AttributeCertificateInfo, the version here is mandatory,
 * and new instances default it to 1.
 */
using System;
using System.Collections.Generic;

namespace Sftp
{
	internal class AttributeCertificateInfoV1
	{
		public int Version = 1;


		public Holder Holder = new Holder();


		public AttCertIssuer Issuer = new AttCertIssuer();


		public AlgorithmIdentifier SignatureAlgorithm = new AlgorithmIdentifier();


		public byte[] SerialNumber = EmptyArrays.Bytes;


		public TextPair IssuerTexts = new TextPair();


		public CmsAttributeSet TaggedAttributes = new CmsAttributeSet(48);


		public byte[] IssuerUniqueId = null;


		public List<Extension2> AttributeList = null;


		public void ReadFrom(AsnReader reader)
		{
			reader.BeginSequence();
			Version = reader.ReadInt32();
			Holder.ReadFrom(reader);
			Issuer.ReadFrom(reader);
			SignatureAlgorithm.ReadFrom(reader);
			SerialNumber = reader.ReadValueBytes();
			IssuerTexts.ReadFrom(reader);
			TaggedAttributes.Decode(reader);
			// Each optional trailer is taken only if the next tag matches (3, then 48); an
			// unexpected tag is left unread here rather than raising an error.
			if (reader.HasMoreChildren())
			{
				int tag = reader.PeekTag();
				if (tag == 3)
				{
					IssuerUniqueId = reader.ReadBitString();
				}
			}
			if (reader.HasMoreChildren())
			{
				int tag = reader.PeekTag();
				if (tag == 48)
				{
					AttributeList = new List<Extension2>();
					Extension2.ReadExtensions(reader, AttributeList);
				}
			}
			reader.EndSequence();
		}

		public void WriteTo(AsnWriter writer)
		{
			writer.BeginSequence();
			writer.WriteInt32(Version);
			Holder.WriteTo(writer);
			Issuer.WriteTo(writer);
			SignatureAlgorithm.WriteTo(writer);
			writer.WriteIntegerBytes(SerialNumber);
			IssuerTexts.WriteTo(writer);
			TaggedAttributes.Encode(writer);
			if (IssuerUniqueId != null)
			{
				writer.WriteBitString(IssuerUniqueId);
			}
			if (AttributeList != null)
			{
				Extension2.WriteExtensions(AttributeList, writer);
			}
			writer.EndSequence();
		}
	}

}
