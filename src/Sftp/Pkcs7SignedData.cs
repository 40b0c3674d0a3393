namespace Sftp
{
	using System.Collections.Generic;

	/// <summary>
	/// PKCS#7 SignedData (RFC 2315 9.1) as the certificate list (.p7b) store reads and writes it:
	/// version 1, the digest algorithms, the content info, the [0] certificates, the optional [1]
	/// CRLs and the signer infos, the sets kept as they were read.
	/// </summary>
	internal class Pkcs7SignedData : AsnStructure
	{
		internal AsnInteger Version = new AsnInteger();
		internal Asn1Value DigestAlgorithms = new Asn1Value();
		internal Asn1Item ContentInfo = new Asn1Item();
		internal Pkcs7CertificateList Certificates = new Pkcs7CertificateList();
		internal Asn1Value Crls = new Asn1Value();
		internal Asn1Value SignerInfos = new Asn1Value();

		public Pkcs7SignedData()
		{
			DigestAlgorithms.TagValue = 49;
			Crls.TagValue = 0xa1;
			Crls.Present = false;
			SignerInfos.TagValue = 49;
		}

		internal Asn1Item SignedContentInfo
		{
			get { return ContentInfo; }
		}

		internal Pkcs7CertificateList CertificateSet
		{
			get { return Certificates; }
		}

		protected internal override void ReadFields(List<byte[]> elements)
		{
			int i = 0;
			Version.Decode(elements[i++]);
			DigestAlgorithms = DecodeAny(elements[i++]);
			ContentInfo.Decode(elements[i++]);
			Certificates.Present = false;
			if (i < elements.Count && (elements[i][0] & 0xdf) == 0x80)
			{
				Certificates.SetCheckTagOnDecode(false);
				Certificates.Decode(elements[i++]);
				Certificates.Present = true;
			}
			if (i < elements.Count && (elements[i][0] & 0xdf) == 0x81)
			{
				Crls = DecodeAny(elements[i++]);
			}
			if (i < elements.Count)
			{
				SignerInfos = DecodeAny(elements[i]);
			}
		}

		protected internal override void WriteFields(DerStream stream)
		{
			Version.Value = 1;
			Version.Encode(stream);
			DigestAlgorithms.Encode(stream);
			ContentInfo.Encode(stream);
			if (Certificates.Present)
			{
				Certificates.Encode(stream);
			}
			if (Crls.Present)
			{
				Crls.Encode(stream);
			}
			SignerInfos.Encode(stream);
		}
	}

	/// <summary>
	/// The [0] IMPLICIT SET OF certificates of a SignedData; each item is the CertificateData of
	/// one certificate (extended certificates are skipped).
	/// </summary>
	internal class Pkcs7CertificateList : Asn1Value
	{
		private readonly Collections.ObjectList items = new Collections.ObjectList();

		public Pkcs7CertificateList()
		{
			TagValue = 0xa0;
		}

		public int ItemCount() { return items.Count; }

		public object ItemAt(int index) { return items[index]; }

		public void AddCertificate(CertificateData certificate) { items.Add(certificate); }

		protected internal override void ReadContent()
		{
			items.Clear();
			foreach (byte[] element in SplitElements(ContentOctets))
			{
				if (element[0] == 48)
				{
					CertificateData certificate = new CertificateData();
					certificate.Decode(element);
					items.Add(certificate);
				}
			}
		}

		public override void Encode(DerStream stream)
		{
			DerStream content = new DerStream();
			for (int i = 0; i < items.Count; i++)
			{
				content.WriteRawBytes(((CertificateData)items[i]).GetEncoded());
			}
			stream.WriteContentWithTag(content.GetEncoded(), TagValue);
		}
	}

	/// <summary>The [0] EXPLICIT content of a PKCS#7 ContentInfo.</summary>
	internal class ContentData : AsnExplicit
	{
	}
}
