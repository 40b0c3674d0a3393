namespace Sftp
{
	using System.Collections.Generic;

	/// <summary>
	/// A PKCS#10 certification request (RFC 2986): the request info, the signature algorithm and
	/// the signature.
	/// </summary>
	internal class CertificateRequestReader : AsnStructure
	{
		internal CertificationRequestInfoAsn RequestInfo = new CertificationRequestInfoAsn();
		internal AlgorithmIdentifierAsn SignatureAlgorithm = new AlgorithmIdentifierAsn();
		internal AsnBitString Signature = new AsnBitString();

		protected internal override Asn1Value[] Fields()
		{
			return new Asn1Value[] { RequestInfo, SignatureAlgorithm, Signature };
		}
	}

	/// <summary>CertificationRequestInfo: version, subject, public key and [0] attributes.</summary>
	internal class CertificationRequestInfoAsn : AsnStructure
	{
		internal AsnInteger Version = new AsnInteger();
		internal NameAsn Subject = new NameAsn();
		internal PublicKeyInfoAsn SubjectPublicKeyInfo = new PublicKeyInfoAsn();
		internal AsnSequenceList Attributes = new AsnSequenceList();

		protected internal override void ReadFields(List<byte[]> elements)
		{
			Version.Decode(elements[0]);
			Subject.Decode(elements[1]);
			SubjectPublicKeyInfo.Decode(elements[2]);
			if (elements.Count > 3)
			{
				Attributes.SetCheckTagOnDecode(false);
				Attributes.Decode(elements[3]);
			}
		}

		protected internal override Asn1Value[] Fields()
		{
			return new Asn1Value[] { Version, Subject, SubjectPublicKeyInfo, Attributes };
		}
	}

	/// <summary>The [0] IMPLICIT SET OF Attribute of a certification request.</summary>
	internal class AsnSequenceList : AsnList
	{
		public AsnSequenceList() : base(0xa0) { }

		protected internal override Asn1Value CreateChild() { return new Asn1AttributeEntry(); }

		public int GetCount() { return Count(); }

		public Asn1AttributeEntry GetAttribute(int index) { return (Asn1AttributeEntry)Get(index); }
	}

	/// <summary>
	/// PKCS#12 keyBag: a PKCS#8 PrivateKeyInfo carried unencrypted in a safe bag.
	/// </summary>
	internal class PlainKeyBag : PrivateKeyInfo
	{
	}

	/// <summary>RSA signing with the managed RSA of the Certificates code.</summary>
	internal class RsaSigner : Certificates.RsaManaged
	{
		/// <summary>The PKCS#1 v1.5 signature of data under the hash.</summary>
		public byte[] Sign(byte[] data, System.Security.Cryptography.HashAlgorithm hash)
		{
			return SignMessage(data, hash);
		}
	}
}
