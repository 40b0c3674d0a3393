namespace Sftp
{
	using System;
	using System.Collections.Generic;
	using Collections;

	/// <summary>
	/// A constructed value (a SEQUENCE unless the tag says otherwise) whose fields are read from
	/// its content once the whole content is there, and written in order.
	/// </summary>
	internal abstract class AsnStructure : Asn1Value
	{
		protected AsnStructure()
		{
			TagValue = 48;
		}

		protected internal override void ReadContent()
		{
			ReadFields(SplitElements(ContentOctets));
		}

		/// <summary>The fields in order: each is read from the element at its place and written when present.</summary>
		protected internal virtual Asn1Value[] Fields()
		{
			return new Asn1Value[0];
		}

		protected internal virtual void ReadFields(List<byte[]> elements)
		{
			Asn1Value[] fields = Fields();
			for (int i = 0; i < fields.Length; i++)
			{
				fields[i].Decode(elements[i]);
			}
		}

		protected internal virtual void WriteFields(DerStream stream)
		{
			foreach (Asn1Value field in Fields())
			{
				if (field.Present)
				{
					field.Encode(stream);
				}
			}
		}

		public override void Encode(DerStream stream)
		{
			DerStream content = new DerStream();
			WriteFields(content);
			stream.WriteContentWithTag(content.GetEncoded(), TagValue);
		}
	}

	/// <summary>A SEQUENCE OF (or SET OF) one kind of value.</summary>
	internal abstract class AsnList : AsnConstructed
	{
		protected AsnList(int tag)
		{
			TagValue = tag;
		}

		internal ObjectList Items { get { return children; } }

		public int Count() { return Items.Count; }

		public Asn1Value Get(int index) { return GetChild(index); }

		public int ItemCount() { return Items.Count; }

		public Asn1Value _drA(int index) { return Get(index); }

		internal ObjectList ItemList { get { return Items; } }

		public void Add(Asn1Value value) { Items.Add(value); }

		public override void Encode(DerStream stream)
		{
			DerStream content = new DerStream();
			for (int i = 0; i < Items.Count; i++)
			{
				Get(i).Encode(content);
			}
			stream.WriteContentWithTag(content.GetEncoded(), TagValue);
		}
	}

	/// <summary>An OBJECT IDENTIFIER, its dotted text also reached as Id.</summary>
	internal class AsnOidValue : AsnObjectIdentifier
	{
		internal string Id
		{
			get { return Oid; }
			set { Oid = value; }
		}
	}

	/// <summary>A version INTEGER.</summary>
	internal class AsnVersionNumber : AsnInteger
	{
		internal int IntValue
		{
			get { return Value; }
			set { Value = value; }
		}
	}

	/// <summary>
	/// An OCTET STRING; a constructed one (BER) has its pieces joined.
	/// </summary>
	internal class Asn1OctetString : Asn1Value
	{
		public Asn1OctetString()
		{
			TagValue = 4;
		}

		protected internal override void ReadContent()
		{
			if ((DecodedTag & 0x20) == 0)
			{
				return;
			}
			List<byte> joined = new List<byte>();
			foreach (byte[] piece in SplitElements(ContentOctets))
			{
				Asn1Value chunk = new Asn1OctetString();
				chunk.SetCheckTagOnDecode(false);
				chunk.Decode(piece);
				joined.AddRange(chunk.ContentOctets);
			}
			ContentOctets = joined.ToArray();
			DecodedTag &= ~0x20;
		}
	}

	/// <summary>The OCTET STRING holding a DER certificate in a certificate bag.</summary>
	internal class Asn1OctetBytes : Asn1OctetString
	{
	}

	/// <summary>
	/// An explicitly tagged value ([0] by default); Value is the one value inside, of the kind the
	/// enclosing structure chose.
	/// </summary>
	internal class AsnExplicit : Asn1Value
	{
		internal new Asn1Value Value;

		internal Asn1Value InnerValue { get { return Value; } set { Value = value; } }

		public AsnExplicit()
		{
			TagValue = 0xa0;
		}

		/// <summary>Decodes the wrapper and the one element inside it as the given value.</summary>
		internal void DecodeAs(byte[] element, Asn1Value inner)
		{
			SetCheckTagOnDecode(false);
			Decode(element);
			inner.SetCheckTagOnDecode(false);
			inner.Decode(SplitElements(ContentOctets)[0]);
			inner.UseDecodedTag();
			Value = inner;
		}

		public override void Encode(DerStream stream)
		{
			DerStream content = new DerStream();
			Value.Encode(content);
			stream.WriteContentWithTag(content.GetEncoded(), TagValue);
		}
	}

	/// <summary>AlgorithmIdentifier: the algorithm OID and its parameters (NULL unless set).</summary>
	internal class AlgorithmIdentifierAsn : AsnStructure
	{
		internal AsnOidValue AlgorithmId = new AsnOidValue();
		internal Asn1Value Parameters = new AsnNull();

		internal AsnOidValue AlgorithmOid { get { return AlgorithmId; } }

		internal Asn1Value Params { get { return Parameters; } set { Parameters = value; } }

		internal AsnOidValue Oid
		{
			get { return AlgorithmId; }
		}

		internal AsnOidValue Algorithm
		{
			get { return AlgorithmId; }
		}

		protected internal override void ReadFields(List<byte[]> elements)
		{
			AlgorithmId.Decode(elements[0]);
			if (elements.Count > 1)
			{
				Parameters = DecodeAny(elements[1]);
			}
			else
			{
				Parameters = new AsnNull();
				Parameters.Present = false;
			}
		}

		protected internal override void WriteFields(DerStream stream)
		{
			AlgorithmId.Encode(stream);
			if (Parameters != null && Parameters.Present)
			{
				Parameters.Encode(stream);
			}
		}
	}

	/// <summary>
	/// PKCS#8 PrivateKeyInfo (RFC 5208, and the public key of RFC 5958 version 1): version,
	/// algorithm, the private key octets, optional [0] attributes and the encoded [1] public key.
	/// </summary>
	internal class PrivateKeyInfo : AsnStructure
	{
		internal AsnVersionNumber Version = new AsnVersionNumber();
		internal AlgorithmIdentifierAsn Algorithm = new AlgorithmIdentifierAsn();
		internal AsnOctetString PrivateKey = new AsnOctetString();
		internal Asn1Value Attributes = new Asn1Value();
		internal byte[] PublicKey = new byte[0];

		internal AsnVersionNumber KeyVersion { get { return Version; } }
		internal AlgorithmIdentifierAsn PrivateKeyAlgorithm { get { return Algorithm; } set { Algorithm = value; } }
		internal AsnOctetString PrivateKeyOctets { get { return PrivateKey; } }
		internal byte[] EncodedPublicKey { get { return PublicKey; } set { PublicKey = value; } }

		public PrivateKeyInfo()
		{
			Attributes.TagValue = 0xa0;
			Attributes.Present = false;
		}

		protected internal override void ReadFields(List<byte[]> elements)
		{
			Version.Decode(elements[0]);
			Algorithm.Decode(elements[1]);
			PrivateKey.Decode(elements[2]);
			for (int i = 3; i < elements.Count; i++)
			{
				int tag = elements[i][0] & 0xdf;
				if (tag == 0x80)
				{
					Attributes = DecodeAny(elements[i]);
				}
				else if (tag == 0x81)
				{
					PublicKey = elements[i];
				}
			}
		}

		protected internal override void WriteFields(DerStream stream)
		{
			Version.Encode(stream);
			Algorithm.Encode(stream);
			PrivateKey.Encode(stream);
			if (Attributes.Present)
			{
				Attributes.Encode(stream);
			}
			if (PublicKey != null && PublicKey.Length > 0)
			{
				stream.WriteRawBytes(PublicKey);
			}
		}
	}

	/// <summary>PKCS#1 RSAPrivateKey, written by the key exporters.</summary>
	internal class PrivateKeyInfoBuilder : AsnStructure
	{
		internal AsnVersionNumber Version = new AsnVersionNumber();
		internal AsnRawInteger Modulus = new AsnRawInteger();
		internal AsnRawInteger PublicExponent = new AsnRawInteger();
		internal AsnRawInteger PrivateExponent = new AsnRawInteger();
		internal AsnRawInteger Prime1 = new AsnRawInteger();
		internal AsnRawInteger Prime2 = new AsnRawInteger();
		internal AsnRawInteger Exponent1 = new AsnRawInteger();
		internal AsnRawInteger Exponent2 = new AsnRawInteger();
		internal AsnRawInteger Coefficient = new AsnRawInteger();
		internal Asn1Value OtherPrimeInfos = new Asn1Value();

		internal AsnRawInteger N { get { return Modulus; } }
		internal AsnRawInteger E { get { return PublicExponent; } }
		internal AsnRawInteger D { get { return PrivateExponent; } }
		internal AsnRawInteger P { get { return Prime1; } }
		internal AsnRawInteger Q { get { return Prime2; } }
		internal AsnRawInteger DP { get { return Exponent1; } }
		internal AsnRawInteger DQ { get { return Exponent2; } }
		internal AsnRawInteger InverseQ { get { return Coefficient; } }

		public PrivateKeyInfoBuilder()
		{
			OtherPrimeInfos.TagValue = 48;
			OtherPrimeInfos.Present = false;
		}

		protected internal override Asn1Value[] Fields()
		{
			return new Asn1Value[] { Version, Modulus, PublicExponent, PrivateExponent, Prime1, Prime2, Exponent1, Exponent2, Coefficient, OtherPrimeInfos };
		}
	}

	/// <summary>DSA domain parameters Dss-Parms (p, q, g).</summary>
	internal class DsaAlgorithmBuilder : AsnStructure
	{
		internal AsnRawInteger P = new AsnRawInteger();
		internal AsnRawInteger Q = new AsnRawInteger();
		internal AsnRawInteger G = new AsnRawInteger();

		internal AsnRawInteger Prime { get { return P; } }
		internal AsnRawInteger Subprime { get { return Q; } }
		internal AsnRawInteger Generator { get { return G; } }

		protected internal override Asn1Value[] Fields()
		{
			return new Asn1Value[] { P, Q, G };
		}
	}

	/// <summary>The DSA private value as an INTEGER.</summary>
	internal class DsaPrivateKeyAsn : AsnRawInteger
	{
	}

	/// <summary>PKCS#12 PFX: version, the authenticated safe, optional MAC data.</summary>
	internal class PfxPacket : AsnStructure
	{
		internal AsnInteger Version = new AsnInteger();
		internal Asn1Item AuthSafe = new Asn1Item();
		internal Asn1Value MacData = new Asn1Value();

		internal Asn1Item AuthenticatedSafe { get { return AuthSafe; } }

		public PfxPacket()
		{
			MacData.Present = false;
		}

		protected internal override void ReadFields(List<byte[]> elements)
		{
			Version.Decode(elements[0]);
			AuthSafe.Decode(elements[1]);
			if (elements.Count > 2)
			{
				MacData = DecodeAny(elements[2]);
			}
		}

		protected internal override Asn1Value[] Fields()
		{
			return new Asn1Value[] { Version, AuthSafe, MacData };
		}
	}

	/// <summary>
	/// PKCS#7 ContentInfo: the content type and, in [0], the content as data (an OCTET STRING)
	/// or encrypted data; other contents are kept as they were read.
	/// </summary>
	internal class Asn1Item : AsnStructure
	{
		internal AsnOidValue ContentType = new AsnOidValue();
		internal AsnExplicit Content = new AsnExplicit();

		internal AsnExplicit ExplicitContent { get { return Content; } set { Content = value; } }

		internal AsnOidValue ContentTypeOid { get { return ContentType; } }

		protected internal override void ReadFields(List<byte[]> elements)
		{
			ContentType.Decode(elements[0]);
			if (elements.Count > 1)
			{
				Asn1Value inner;
				if (ContentType.Oid == "1.2.840.113549.1.7.1")
				{
					inner = new Asn1OctetString();
				}
				else if (ContentType.Oid == "1.2.840.113549.1.7.6")
				{
					inner = new EncryptedData();
				}
				else if (ContentType.Oid == "1.2.840.113549.1.7.2")
				{
					inner = new Pkcs7SignedData();
				}
				else
				{
					inner = new Asn1Value();
				}
				Content.DecodeAs(elements[1], inner);
			}
		}

		public byte[] GetEncoded()
		{
			return Encode();
		}

		protected internal override void WriteFields(DerStream stream)
		{
			ContentType.Encode(stream);
			if (Content.Value != null)
			{
				Content.Encode(stream);
			}
		}
	}

	/// <summary>The authenticated safe: a SEQUENCE OF ContentInfo.</summary>
	internal class Asn1Sequence : AsnList
	{
		public Asn1Sequence() : base(48) { }

		protected internal override Asn1Value CreateChild() { return new Asn1Item(); }
	}

	/// <summary>PKCS#7 EncryptedData: version and the encrypted content info.</summary>
	internal class EncryptedData : AsnStructure
	{
		internal AsnInteger Version = new AsnInteger();
		internal EncryptedContentInfoAsn ContentInfo = new EncryptedContentInfoAsn();

		internal EncryptedContentInfoAsn EncryptedContentInfo { get { return ContentInfo; } }

		protected internal override Asn1Value[] Fields()
		{
			return new Asn1Value[] { Version, ContentInfo };
		}
	}

	/// <summary>EncryptedContentInfo: content type, algorithm, [0] IMPLICIT encrypted octets.</summary>
	internal class EncryptedContentInfoAsn : AsnStructure
	{
		internal AsnOidValue ContentType = new AsnOidValue();
		internal AlgorithmIdentifierAsn Algorithm = new AlgorithmIdentifierAsn();
		internal Asn1OctetString EncryptedContent = new Asn1OctetString();

		internal AlgorithmIdentifierAsn ContentEncryptionAlgorithm { get { return Algorithm; } }
		internal Asn1OctetString EncryptedOctets { get { return EncryptedContent; } }

		public EncryptedContentInfoAsn()
		{
			EncryptedContent.TagValue = 0x80;
		}

		protected internal override void ReadFields(List<byte[]> elements)
		{
			ContentType.Decode(elements[0]);
			Algorithm.Decode(elements[1]);
			if (elements.Count > 2)
			{
				EncryptedContent.SetCheckTagOnDecode(false);
				EncryptedContent.Decode(elements[2]);
			}
		}

		protected internal override Asn1Value[] Fields()
		{
			return new Asn1Value[] { ContentType, Algorithm, EncryptedContent };
		}
	}

	/// <summary>SafeContents: a SEQUENCE OF SafeBag.</summary>
	internal class Asn1SetReader : AsnList
	{
		public Asn1SetReader() : base(48) { }

		protected internal override Asn1Value CreateChild() { return new Asn1Attribute(); }
	}

	/// <summary>
	/// SafeBag: the bag type, in [0] the bag (a certificate bag or a shrouded key bag; others are
	/// kept as read) and the optional bag attributes.
	/// </summary>
	internal class Asn1Attribute : AsnStructure
	{
		internal AsnOidValue BagId = new AsnOidValue();
		internal AsnExplicit BagValue = new AsnExplicit();
		internal AttributeSetAsn BagAttributes = new AttributeSetAsn();

		internal AsnExplicit BagContent { get { return BagValue; } }
		internal AttributeSetAsn Attributes { get { return BagAttributes; } }

		public Asn1Attribute()
		{
			BagAttributes.Present = false;
		}

		protected internal override void ReadFields(List<byte[]> elements)
		{
			BagId.Decode(elements[0]);
			Asn1Value bag;
			if (BagId.Oid == "1.2.840.113549.1.12.10.1.3")
			{
				bag = new CertificateBagValue();
			}
			else if (BagId.Oid == "1.2.840.113549.1.12.10.1.2")
			{
				bag = new EncryptedKeyBag();
			}
			else if (BagId.Oid == "1.2.840.113549.1.12.10.1.1")
			{
				bag = new PlainKeyBag();
			}
			else
			{
				bag = new Asn1Value();
			}
			BagValue.DecodeAs(elements[1], bag);
			if (elements.Count > 2)
			{
				BagAttributes.Decode(elements[2]);
				BagAttributes.Present = true;
			}
		}

		protected internal override Asn1Value[] Fields()
		{
			return new Asn1Value[] { BagId, BagValue, BagAttributes };
		}
	}

	/// <summary>A SET OF Attribute.</summary>
	internal class AttributeSetAsn : AsnList
	{
		public AttributeSetAsn() : base(49) { }

		protected internal override Asn1Value CreateChild() { return new Asn1AttributeEntry(); }
	}

	/// <summary>Attribute: the type and its SET OF values.</summary>
	internal class Asn1AttributeEntry : AsnStructure
	{
		internal AsnOidValue AttributeType = new AsnOidValue();
		internal AttributeValueSetAsn Values = new AttributeValueSetAsn();

		internal AsnOidValue TypeOid { get { return AttributeType; } }
		internal AttributeValueSetAsn ValueSet { get { return Values; } }

		protected internal override Asn1Value[] Fields()
		{
			return new Asn1Value[] { AttributeType, Values };
		}
	}

	/// <summary>The values of an attribute, each kept with the tag it was read with.</summary>
	internal class AttributeValueSetAsn : AsnList
	{
		public AttributeValueSetAsn() : base(49) { }

		protected internal override Asn1Value CreateChild() { return new Asn1Value(); }
	}

	/// <summary>CertBag: the certificate type and, in [0], the certificate octets.</summary>
	internal class CertificateBagValue : AsnStructure
	{
		internal AsnOidValue CertType = new AsnOidValue();
		internal AsnExplicit CertValue = new AsnExplicit();

		internal AsnOidValue CertTypeOid { get { return CertType; } }
		internal AsnExplicit CertificateValue { get { return CertValue; } }

		protected internal override void ReadFields(List<byte[]> elements)
		{
			CertType.Decode(elements[0]);
			CertValue.DecodeAs(elements[1], CertType.Oid == "1.2.840.113549.1.9.22.1" ? new Asn1OctetBytes() : new Asn1Value());
		}

		protected internal override Asn1Value[] Fields()
		{
			return new Asn1Value[] { CertType, CertValue };
		}
	}

	/// <summary>PKCS#8 EncryptedPrivateKeyInfo (the shrouded key bag): algorithm and octets.</summary>
	internal class EncryptedKeyBag : AsnStructure
	{
		internal AlgorithmIdentifierAsn Algorithm = new AlgorithmIdentifierAsn();
		internal Asn1OctetString EncryptedKey = new Asn1OctetString();

		internal AlgorithmIdentifierAsn EncryptionAlgorithm { get { return Algorithm; } }
		internal Asn1OctetString EncryptedKeyOctets { get { return EncryptedKey; } }

		protected internal override Asn1Value[] Fields()
		{
			return new Asn1Value[] { Algorithm, EncryptedKey };
		}
	}

	/// <summary>PKCS#12 PBE parameters: salt and iteration count.</summary>
	internal class Pkcs12Params : AsnStructure
	{
		internal Asn1OctetString Salt = new Asn1OctetString();
		internal AsnInteger Iterations = new AsnInteger();

		internal Asn1OctetString SaltOctets { get { return Salt; } }
		internal AsnInteger IterationCount { get { return Iterations; } }

		protected internal override Asn1Value[] Fields()
		{
			return new Asn1Value[] { Salt, Iterations };
		}
	}
}
