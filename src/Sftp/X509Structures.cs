namespace Sftp
{
	using System;
	using System.Collections.Generic;
	using Collections;

	/// <summary>The certificate version INTEGER, 0 for v1 to 2 for v3.</summary>
	internal class X509Version : AsnInteger
	{
		internal int Number
		{
			get { return Value; }
			set { Value = value; }
		}
	}

	/// <summary>The [0] EXPLICIT version of a TBSCertificate; absent means v1.</summary>
	internal class VersionAsn : AsnExplicit
	{
		public VersionAsn()
		{
			Value = new X509Version();
		}

		/// <summary>The version INTEGER itself.</summary>
		internal AsnInteger Content
		{
			get { return (AsnInteger)Value; }
			set { Value = value; }
		}
	}

	/// <summary>UTCTime or GeneralizedTime, its text also reached as Text and Time.</summary>
	internal class AsnTimeValue : AsnUtcTime
	{
		internal string Text
		{
			get { return TimeText; }
			set { TimeText = value; }
		}

		internal string Time
		{
			get { return TimeText; }
			set { TimeText = value; }
		}
	}

	internal class ValidityAsn : AsnStructure
	{
		internal AsnTimeValue NotBefore = new AsnTimeValue();
		internal AsnTimeValue NotAfter = new AsnTimeValue();

		protected internal override Asn1Value[] Fields()
		{
			return new Asn1Value[] { NotBefore, NotAfter };
		}
	}

	/// <summary>A distinguished name, kept as its DER encoding.</summary>
	internal class NameAsn : Asn1Value
	{
		internal global::ByteBuffer Name = new global::ByteBuffer();

		public NameAsn()
		{
			TagValue = 48;
		}

		internal global::ByteBuffer RawData
		{
			get { return Name; }
			set { Name = value; }
		}

		internal global::ByteBuffer NameData
		{
			get { return Name; }
			set { Name = value; }
		}

		/// <summary>The DER encoding of the name.</summary>
		internal byte[] Encoded
		{
			get { return Name.Encode(); }
		}

		protected internal override void ReadContent()
		{
			DerStream encoding = new DerStream();
			encoding.WriteContentWithTag(ContentOctets, TagValue);
			Name = new global::ByteBuffer(encoding.GetEncoded());
		}

		public override void Encode(DerStream stream)
		{
			stream.WriteRawBytes(Name.Encode());
		}
	}

	/// <summary>SubjectPublicKeyInfo: the algorithm and the key bits (first byte: unused bits).</summary>
	internal class PublicKeyInfoAsn : AsnStructure
	{
		internal AlgorithmIdentifierAsn Algorithm = new AlgorithmIdentifierAsn();
		internal AsnBitString PublicKey = new AsnBitString();

		internal AsnBitString KeyBits
		{
			get { return PublicKey; }
			set { PublicKey = value; }
		}

		protected internal override Asn1Value[] Fields()
		{
			return new Asn1Value[] { Algorithm, PublicKey };
		}
	}

	/// <summary>TBSCertificate (RFC 5280 4.1).</summary>
	internal class TbsCertificateAsn : AsnStructure
	{
		internal VersionAsn Version = new VersionAsn();
		internal AsnRawInteger SerialNumber = new AsnRawInteger();
		internal AlgorithmIdentifierAsn Signature = new AlgorithmIdentifierAsn();
		internal NameAsn Issuer = new NameAsn();
		internal ValidityAsn Validity = new ValidityAsn();
		internal NameAsn Subject = new NameAsn();
		internal PublicKeyInfoAsn PublicKeyInfo = new PublicKeyInfoAsn();
		internal Asn1Value IssuerUniqueId = new Asn1Value();
		internal Asn1Value SubjectUniqueId = new Asn1Value();
		/// <summary>[3] EXPLICIT Extensions; its content is the encoded SEQUENCE OF Extension.</summary>
		internal Asn1Value Extensions = new Asn1Value();

		public TbsCertificateAsn()
		{
			IssuerUniqueId.Present = false;
			SubjectUniqueId.Present = false;
			Extensions.TagValue = 0xa3;
			Extensions.Present = false;
		}

		internal PublicKeyInfoAsn SubjectPublicKeyInfo
		{
			get { return PublicKeyInfo; }
			set { PublicKeyInfo = value; }
		}

		internal Asn1Value KeyUsage
		{
			get { return Extensions; }
			set { Extensions = value; }
		}

		internal NameAsn SubjectName
		{
			get { return Subject; }
		}

		internal NameAsn IssuerName
		{
			get { return Issuer; }
		}

		internal PublicKeyInfoAsn SubjectKeyInfo
		{
			get { return PublicKeyInfo; }
		}

		protected internal override void ReadFields(List<byte[]> elements)
		{
			int i = 0;
			if ((elements[0][0] & 0xff) == 0xa0)
			{
				Version.DecodeAs(elements[i++], new X509Version());
			}
			SerialNumber.Decode(elements[i++]);
			Signature.Decode(elements[i++]);
			Issuer.Decode(elements[i++]);
			Validity.Decode(elements[i++]);
			Subject.Decode(elements[i++]);
			PublicKeyInfo.Decode(elements[i++]);
			for (; i < elements.Count; i++)
			{
				int tag = elements[i][0] & 0xdf;
				if (tag == 0x81)
				{
					IssuerUniqueId = DecodeAny(elements[i]);
				}
				else if (tag == 0x82)
				{
					SubjectUniqueId = DecodeAny(elements[i]);
				}
				else if (tag == 0x83)
				{
					Extensions = DecodeAny(elements[i]);
				}
			}
		}

		protected internal override void WriteFields(DerStream stream)
		{
			if (Version.Content.Value != 0)
			{
				Version.Encode(stream);
			}
			SerialNumber.Encode(stream);
			Signature.Encode(stream);
			Issuer.Encode(stream);
			Validity.Encode(stream);
			Subject.Encode(stream);
			PublicKeyInfo.Encode(stream);
			foreach (Asn1Value optional in new Asn1Value[] { IssuerUniqueId, SubjectUniqueId, Extensions })
			{
				if (optional.Present)
				{
					optional.Encode(stream);
				}
			}
		}
	}

	/// <summary>An X.509 certificate: the signed body, the signature algorithm and value.</summary>
	internal class CertificateAsn : AsnStructure
	{
		internal TbsCertificateAsn TbsCertificate = new TbsCertificateAsn();
		internal AlgorithmIdentifierAsn SignatureAlgorithm = new AlgorithmIdentifierAsn();
		internal AsnBitString SignatureValue = new AsnBitString();

		internal TbsCertificateAsn Tbs
		{
			get { return TbsCertificate; }
		}

		internal TbsCertificateAsn ToBeSigned
		{
			get { return TbsCertificate; }
		}

		internal TbsCertificateAsn Info
		{
			get { return TbsCertificate; }
		}

		public byte[] GetEncoded()
		{
			return Encode();
		}

		protected internal override Asn1Value[] Fields()
		{
			return new Asn1Value[] { TbsCertificate, SignatureAlgorithm, SignatureValue };
		}
	}

	/// <summary>A certificate as read from a file or store, with the bytes it was read from.</summary>
	internal class CertificateData
	{
		internal CertificateAsn Structure = new CertificateAsn();
		private byte[] encoded;

		internal CertificateAsn Asn
		{
			get { return Structure; }
			set { Structure = value; encoded = null; }
		}

		internal CertificateAsn CertificateStructure
		{
			get { return Structure; }
			set { Structure = value; encoded = null; }
		}

		internal CertificateAsn Certificate
		{
			get { return Structure; }
		}

		public void _lwd(byte[] data)
		{
			Decode(data);
		}

		public void Decode(byte[] data)
		{
			Structure = new CertificateAsn();
			Structure.Decode(data);
			encoded = (byte[])data.Clone();
		}

		/// <summary>The DER certificate: the bytes read, or the structure encoded.</summary>
		public byte[] GetEncoded()
		{
			return encoded != null ? (byte[])encoded.Clone() : Structure.Encode();
		}

		public byte[] GetBytes()
		{
			return GetEncoded();
		}

		public byte[] _ro()
		{
			return GetEncoded();
		}
	}

	/// <summary>A certificate with its public key as a key store.</summary>
	internal class CertificateRecord
	{
		internal CertificateData Certificate;
		internal CryptoKeyStore PublicKey = new CryptoKeyStore();

		public CertificateRecord(CertificateData certificate)
		{
			Certificate = certificate;
			KeyFileReader.LoadPublicKeyPem(PublicKey, KeyFileReader.ToPemText(certificate.Structure.TbsCertificate.PublicKeyInfo.Encode(), "PUBLIC KEY"));
		}

		public CertificateRecord(byte[] encoded) : this(DecodeCertificate(encoded))
		{
		}

		private static CertificateData DecodeCertificate(byte[] encoded)
		{
			CertificateData certificate = new CertificateData();
			certificate.Decode(encoded);
			return certificate;
		}

		internal CertificateData Data
		{
			get { return Certificate; }
		}

		internal CertificateData Subject
		{
			get { return Certificate; }
		}

		internal CertificateData ParsedCertificate
		{
			get { return Certificate; }
		}

		internal CertificateData Content
		{
			get { return Certificate; }
		}

		/// <summary>The DER certificate.</summary>
		public byte[] GetEncoded()
		{
			return Certificate.GetEncoded();
		}

		public byte[] GetData()
		{
			return Certificate.GetEncoded();
		}

		public byte[] GetDerBytes()
		{
			return Certificate.GetEncoded();
		}

		/// <summary>The basic constraints extension (2.5.29.19) of the certificate.</summary>
		internal BasicConstraintsValue BasicConstraints
		{
			get { return new BasicConstraintsValue(Certificate.Structure.TbsCertificate.Extensions); }
		}
	}

	/// <summary>BasicConstraints: the path length limit of a CA.</summary>
	internal class BasicConstraintsValue
	{
		private readonly int pathLength;

		internal BasicConstraintsValue(Asn1Value extensions)
		{
			if (!extensions.Present || extensions.ContentOctets.Length == 0)
			{
				return;
			}
			AsnReader2 list = new AsnReader2();
			list.SetData(extensions.ContentOctets);
			for (int i = 0; i < list.Count(); i++)
			{
				RequestEntry extension = (RequestEntry)list.Get(i);
				if (extension.ExtensionId.Oid != "2.5.29.19")
				{
					continue;
				}
				foreach (byte[] field in Asn1Value.SplitElements(Asn1Value.DecodeAny(extension.ExtensionValue.ContentOctets).ContentOctets))
				{
					if (field[0] == 2)
					{
						AsnInteger limit = new AsnInteger();
						limit.Decode(field);
						pathLength = limit.Value;
					}
				}
			}
		}

		public int GetPathLength()
		{
			return pathLength;
		}
	}

	/// <summary>A BOOLEAN.</summary>
	internal class AsnBooleanValue : Asn1Value
	{
		internal new bool Value;

		public AsnBooleanValue()
		{
			TagValue = 1;
		}

		protected internal override void ReadContent()
		{
			Value = ContentOctets.Length > 0 && ContentOctets[0] != 0;
		}

		public override void Encode(DerStream stream)
		{
			stream.WriteBooleanWithTag(Value, TagValue);
		}
	}

	/// <summary>Extension: the extension id, whether it is critical, and its value octets.</summary>
	internal class RequestEntry : AsnStructure
	{
		internal AsnOidValue ExtensionId = new AsnOidValue();
		internal AsnBooleanValue Critical = new AsnBooleanValue();
		internal AsnOctetString ExtensionValue = new AsnOctetString();

		protected internal override void ReadFields(List<byte[]> elements)
		{
			ExtensionId.Decode(elements[0]);
			int i = 1;
			if (elements.Count > 2)
			{
				Critical.Decode(elements[i++]);
			}
			ExtensionValue.Decode(elements[i]);
		}

		protected internal override void WriteFields(DerStream stream)
		{
			ExtensionId.Encode(stream);
			if (Critical.Value)
			{
				Critical.Encode(stream);
			}
			ExtensionValue.Encode(stream);
		}
	}

	/// <summary>Extensions: a SEQUENCE OF Extension.</summary>
	internal class AsnReader2 : AsnList
	{
		public AsnReader2() : base(48) { }

		protected internal override Asn1Value CreateChild() { return new RequestEntry(); }

		public void SetData(byte[] encoded)
		{
			Decode(encoded);
		}
	}
}

namespace Sftp
{
/// <summary>A certificate chain encoded as a SEQUENCE OF Certificate.</summary>
internal class CertificateSequence : Sftp.AsnList
{
	public CertificateSequence() : base(48) { }

	protected internal override Sftp.Asn1Value CreateChild() { return new Sftp.CertificateAsn(); }

	internal Collections.ObjectList Certificates
	{
		get { return Items; }
	}

	public byte[] GetEncoded()
	{
		return Encode();
	}
}
}
