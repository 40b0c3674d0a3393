/*
 * Parses and writes the body of an attribute certificate: an optional version INTEGER, then a
 * subject given either as an IssuerSerial under 160 or as names under 161. After that come an
 * issuer names SEQUENCE, a signature algorithm, a serial, a pair of generalized times and an
 * attribute set, and finally an optional BIT STRING and an optional extensions SEQUENCE. Issuers
 * is appended to rather than replaced, so each parse needs a fresh instance.
 */
using System;
using System.Collections.Generic;

namespace Sftp
{
	internal class AttributeCertificateInfo
	{
		// CHECKSTYLE:OFF

		public int Version = 0;


		public IssuerSerial BaseCertificateId = null;


		public List<GeneralName> SubjectNames = null;
		public List<GeneralName> Issuers = new List<GeneralName>();


		public AlgorithmIdentifier SignatureAlgorithm = new AlgorithmIdentifier();


		public byte[] SerialNumber = EmptyArrays.Bytes;


		public TextPair IssuerText = new TextPair();


		public CmsAttributeSet OptionalAttributes = new CmsAttributeSet(48);


		public byte[] IssuerUid = null;


		public List<Extension2> Attributes = null;

		// CHECKSTYLE:ON

		public void ReadFrom(AsnReader reader)
		{
			reader.BeginSequence();
			// The version is present only if the first child is an INTEGER (tag 2); otherwise it
			// defaults to 0.
			int tag = reader.PeekTag();
			if (tag == 2)
			{
				Version = reader.ReadInt32();
			}
			else
			{
				Version = 0;
			}

			tag = reader.PeekTag();
			// The wrapper is opened with the peeked tag before that tag is checked; inside 160 the
			// IssuerSerial is read as a SEQUENCE, and inside 161 a names SEQUENCE is read.
			reader.BeginElement(tag);
			if (tag == 160)
			{
				BaseCertificateId = new IssuerSerial();
				BaseCertificateId.ReadFrom(reader);
			}
			else if (tag == 161)
			{
				SubjectNames = new List<GeneralName>();
				GeneralName.ReadSequence(reader, SubjectNames);
			}
			else
			{
				throw new CryptoException(446, "Unsupported subject CHOICE tag " + tag);
			}
			reader.FinishElement();

			GeneralName.ReadSequence(reader, Issuers);

			SignatureAlgorithm.ReadFrom(reader);
			SerialNumber = reader.ReadValueBytes();
			IssuerText.ReadFrom(reader);
			OptionalAttributes.Decode(reader);

			// The trailing loop accepts a BIT STRING (3) and an extensions SEQUENCE (48) in any
			// order; a repeated tag overwrites the earlier value, and any other tag throws 446.
			while (reader.HasMoreChildren())
			{
				tag = reader.PeekTag();
				if (tag == 3)
				{
					IssuerUid = reader.ReadBitString();
				}
				else if (tag == 48)
				{
					Attributes = new List<Extension2>();
					Extension2.ReadExtensions(reader, Attributes);
				}
				else
				{
					throw new CryptoException(446, "Unsupported AttributeCertificateInfoV1 tag " + tag);
				}
			}
			reader.EndSequence();
		}

		public void WriteTo(AsnWriter writer)
		{
			writer.BeginSequence();
			// Version is always written, even when it was absent on read and defaulted to 0, so a
			// round trip can add an INTEGER.
			writer.WriteInt32(Version);
			if (BaseCertificateId != null)
			{
				writer.BeginElement(160);
				BaseCertificateId.WriteTo(writer);
				writer.EndElement();
			}
			else if (SubjectNames != null)
			{
				writer.BeginElement(161);
				GeneralName.WriteSequence(SubjectNames, writer);
				writer.EndElement();
			}
			else
			{
				// BaseCertificateId is preferred when both subject forms are set; with neither set
				// the write throws 445.
				throw new CryptoException(445, "baseCertificateID or subjectName must be specified.");
			}
			GeneralName.WriteSequence(Issuers, writer);
			SignatureAlgorithm.WriteTo(writer);
			writer.WriteIntegerBytes(SerialNumber);
			IssuerText.WriteTo(writer);
			OptionalAttributes.Encode(writer);
			if (IssuerUid != null)
			{
				writer.WriteBitString(IssuerUid);
			}
			if (Attributes != null)
			{
				Extension2.WriteExtensions(Attributes, writer);
			}
			writer.EndSequence();
		}
	}
}
