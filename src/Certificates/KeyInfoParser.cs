/*
 * Parses a signed ASN.1 structure made of a body sequence, a digest algorithm and a bit-string
 * signature. Parse walks the body with a moving index, reading required and optional fields in
 * order and storing the version, key algorithm OID, normalized subject name, date strings and any
 * certificate items in the public fields; the signature bytes land in MacValue.
 */
#nullable disable
#pragma warning disable CS1591

using System;

using FileSystem;

namespace Certificates
{
	internal class KeyInfoParser
	{
		public ObjectList CertificateData = new ObjectList();
		public ObjectList CertificateNames = new ObjectList();
		public int Version;
		public string KeyAlgorithmOid;
		public string Subject;
		public string Label;
		public string UniqueId;
		public byte[] EncodedKey;
		public byte[] MacValue;

		public void Parse(byte[] data)
		{
			AsnBuffer outer = new AsnBuffer(data);

			outer.ParseChildren();
			AsnBuffer body = outer.GetChild(0);
			body.ParseChildren();
			// EncodedKey keeps the body's data as read, before any of its fields are decoded.
			EncodedKey = body.GetData();

			int index = 0;

			// Tag 2 is the ASN.1 INTEGER tag: a leading integer is read as the version and
			// skipped; otherwise Version stays 0 and the algorithm is the first child.
			if (body.GetChild(index).GetCurrentTag() == 2)
			{
				Version = body.GetChild(index++).ReadIntegerAt(0);
			}

			OpaqueValue algorithm = new OpaqueValue();
			algorithm.Decode(body.GetChild(index++).GetData(), 0);
			KeyAlgorithmOid = algorithm.ObjectId.Id;

			RdnSequence subject = new RdnSequence();
			subject.DecodeComplete(body.GetChild(index++).GetData());

			Subject = CertificateEncoder.NormalizeDistinguishedName(CertificateEncoder.FormatDistinguishedName(subject));

			// The field after the subject is a time value whose date string is stored as Label.
			Asn1Time label = new Asn1Time();
			label.DecodeComplete(body.GetChild(index++).GetData());
			Label = label.ToDateString();

			// The bounds check guards each optional field. Tag 23, the ASN.1 UTCTime tag, marks a
			// second time stored as UniqueId.
			if (index < body.GetChildCount() && body.GetChild(index).GetCurrentTag() == 23)
			{
				Asn1Time uniqueId = new Asn1Time();
				uniqueId.DecodeComplete(body.GetChild(index++).GetData());
				UniqueId = uniqueId.ToDateString();
			}

			// Tag 48 is an ASN.1 SEQUENCE of items; each supplies certificate bytes and a time,
			// added to CertificateData and CertificateNames at the same position, plus an optional
			// third child that is read and dropped.
			if (index < body.GetChildCount() && body.GetChild(index).GetCurrentTag() == 48)
			{
				AsnBuffer certificates = body.GetChild(index++);
				certificates.ParseChildren();

				for (int i = 0; i < certificates.GetChildCount(); i++)
				{
					AsnBuffer item = certificates.GetChild(i);
					item.ParseChildren();
					byte[] certificateData = item.GetChild(0).ReadBytesAt(0);
					CertificateData.Add(certificateData);
					Asn1Time time = new Asn1Time(ByteArrayHelper.ParseTime(item.GetChild(1).ReadBytesAt(0)));
					string name = time.ToDateString();
					CertificateNames.Add(name);
					if (item.GetChildCount() > 2)
					{
						item.GetChild(2).ReadBytesAt(0);
					}
				}
			}

			// A context-specific [0] element (0xA0) is read and discarded.
			if (index < body.GetChildCount() && body.GetChild(index).GetCurrentTag() == 0xA0)
			{
				body.GetChild(index++).ReadBytesAt(0);
			}

			outer.GetChild(1).ReadBytesAt(0); // digestAlgorithm
			MacValue = outer.GetChild(2).ReadBitString(); // Encrypted Digest
		}
	}
}
