/*
 * Reads and writes a signer record as a SEQUENCE of version, SignerIdentifier, digest algorithm,
 * an optional signed-attribute set under 160, signature algorithm, signature bytes and an optional
 * unsigned-attribute set under 161. The two Find methods look up an attribute by OID and return
 * null when the set is absent.
 */
using System;

namespace Sftp
{
	// CHECKSTYLE:OFF
	internal class SignerInfo2
	{

		public SignerIdentifier SignerId = new SignerIdentifier();


		public AlgorithmIdentifier DigestAlgorithm = new AlgorithmIdentifier();


		public AlgorithmIdentifier SignatureAlgorithm = new AlgorithmIdentifier();


		public byte[] Signature = EmptyArrays.Bytes;


		public int Version;


		public CmsAttributeSet SignedAttributes = null;


		public CmsAttributeSet UnsignedAttributes = null;

		public void ReadFrom(AsnReader reader)
		{
			reader.BeginSequence();
			Version = reader.ReadInt32();
			SignerId.ReadFrom(reader);
			DigestAlgorithm.ReadFrom(reader);
			int tag = reader.PeekTag();
			if (tag == 160)
			{
				SignedAttributes = new CmsAttributeSet(tag);
				SignedAttributes.Decode(reader);
			}
			SignatureAlgorithm.ReadFrom(reader);
			Signature = reader.ReadValueBytes();
			// The unsigned set is taken only if a child remains and its tag is 161.
			if (reader.HasMoreChildren())
			{
				tag = reader.PeekTag();
				if (tag == 161)
				{
					UnsignedAttributes = new CmsAttributeSet(tag);
					UnsignedAttributes.Decode(reader);
				}
			}
			reader.EndSequence();
		}

		public void WriteTo(AsnWriter writer)
		{
			writer.BeginSequence();
			writer.WriteInt32(Version);
			SignerId.WriteTo(writer);
			DigestAlgorithm.WriteTo(writer);
			if (SignedAttributes != null)
			{
				// The tag is forced to 160 before encoding, so a set built with another tag is
				// still written as the signed set; the unsigned set is likewise forced to 161.
				SignedAttributes.Tag = 160;
				SignedAttributes.Encode(writer);
			}
			SignatureAlgorithm.WriteTo(writer);
			writer.WriteOctetString(Signature);
			if (UnsignedAttributes != null)
			{
				UnsignedAttributes.Tag = 161;
				UnsignedAttributes.Encode(writer);
			}
			writer.EndSequence();
		}

		public CmsAttribute FindSignedAttribute(String oid)
		{
			if (SignedAttributes == null)
			{
				return null;
			}
			return SignedAttributes.FindByOid(oid);
		}

		public CmsAttribute FindUnsignedAttribute(String oid)
		{
			if (UnsignedAttributes == null)
			{
				return null;
			}
			return UnsignedAttributes.FindByOid(oid);
		}
	}
}
