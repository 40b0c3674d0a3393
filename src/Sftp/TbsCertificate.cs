/*
 * Parses and writes the to-be-signed part of a certificate. It covers an optional explicit version
 * under 160, the serial, signature algorithm, issuer, validity, subject and public key, then
 * optional issuer and subject unique IDs (129, 130) and an extensions list wrapped in 163. It also
 * looks up extensions by OID, decodes the extended key usage extension into OID strings, and
 * compares two certificates by serial, validity, key, issuer and subject.
 */
using System;
using System.Collections.Generic;

namespace Sftp
{
	internal class TbsCertificate
	{
		public int Version = 0;


		public byte[] SerialNumber = EmptyArrays.Bytes;


		public AlgorithmIdentifier SignatureAlgorithm = new AlgorithmIdentifier();


		public X509Name Issuer = new X509Name();


		public Validity Validity = new Validity();


		public X509Name Subject = new X509Name();


		public SubjectPublicKeyInfo SubjectPublicKey = new SubjectPublicKeyInfo();

		public SubjectPublicKeyInfo PublicKeyInfo { get { return SubjectPublicKey; } }

		public X509Name SubjectName { get { return Subject; } }


		public byte[] IssuerUniqueId;


		public byte[] SubjectUniqueId;


		public List<Extension2> Extensions;

		// CHECKSTYLE:OFF
		

		public void ReadFrom(AsnReader reader)
		{
			reader.BeginSequence();
			int tag = reader.PeekTag();
			// The version is present only under explicit tag 160; when absent it is 0, and WriteTo
			// omits it again for 0, so a certificate without a version round-trips without one.
			if (tag == 160)
			{
				reader.BeginElement(160);
				Version = reader.ReadInt32();
				reader.FinishElement();
			}
			else
			{
				Version = 0;
			}

			SerialNumber = reader.ReadOctetString();
			SignatureAlgorithm.ReadFrom(reader);
			Issuer.ReadFrom(reader);
			Validity.ReadFrom(reader);
			Subject.ReadFrom(reader);
			SubjectPublicKey.ReadFrom(reader);

			// The trailing loop accepts 129, 130 and 163 in any order; a repeated tag replaces the
			// earlier value, and any other tag throws 446.
			while (reader.HasMoreChildren())
			{
				tag = reader.PeekTag();
				if (tag == 129)
				{
					IssuerUniqueId = reader.ReadBitString();
				}
				else if (tag == 130)
				{
					SubjectUniqueId = reader.ReadBitString();
				}
				else if (tag == 163)
				{
					// The extensions sit inside an explicit 163 wrapper that holds the SEQUENCE
					// read by ReadExtensions.
					reader.BeginElement(tag);
					Extensions = new List<Extension2>();
					Extension2.ReadExtensions(reader, Extensions);
					reader.FinishElement();
				}
				else
				{
					throw new CryptoException(446, "Unsupported TBSCertificate tag " + tag);
				}
			}
			reader.EndSequence();
		}



		public void WriteTo(AsnWriter writer)
		{
			writer.BeginSequence();
			if (Version != 0)
			{
				writer.BeginElement(160);
				writer.WriteInt32(Version);
				writer.EndElement();
			}
			writer.WriteIntegerBytes(SerialNumber);
			SignatureAlgorithm.WriteTo(writer);
			Issuer.WriteTo(writer);
			Validity.WriteTo(writer);
			Subject.WriteTo(writer);
			SubjectPublicKey.WriteTo(writer);
			if (IssuerUniqueId != null)
			{
				writer.WriteTaggedBitString(129, IssuerUniqueId);
			}
			if (SubjectUniqueId != null)
			{
				writer.WriteTaggedBitString(130, SubjectUniqueId);
			}
			if (Extensions != null)
			{
				writer.BeginElement(163);
				Extension2.WriteExtensions(Extensions, writer);
				writer.EndElement();
			}
			writer.EndSequence();
		}

		public List<string> GetExtendedKeyUsage()
		{
			// Returns null when the extension is absent, but an empty list when it is present and
			// holds no OIDs.
			Extension2 extension = FindExtension("2.5.29.37");
			if (extension == null)
			{
				return null;
			}

			List<string> usages = new List<string>();
			// The extension's stored value bytes are parsed on their own as a SEQUENCE of OIDs.
			AsnReader reader = new AsnReader(extension.ExtensionValue);
			reader.BeginSequence();
			while (reader.HasMoreChildren())
			{
				usages.Add(reader.ReadObjectIdentifier());
			}
			reader.EndSequence();
			return usages;
		}

		public Extension2 FindExtension(string oid)
		{
			if (Extensions == null)
			{
				return null;
			}
			for (int i = 0; i < Extensions.Count; i++)
			{
				Extension2 extension = Extensions[i];
				// The first extension with a matching OID is returned; any later duplicate in the
				// list is never returned.
				if (extension.ExtensionId.Equals(oid))
				{
					return extension;
				}
			}
			return null;
		}
		public bool IsSameIdentity(TbsCertificate other)
		{
			// Signature, extensions and unique IDs are not compared, and the validity times are
			// compared as strings.
			return StringHelper.BytesEqual(other.SerialNumber, SerialNumber) && other.Validity.NotAfter.Equals(Validity.NotAfter) && other.Validity.NotBefore.Equals(Validity.NotBefore) && other.SubjectPublicKey.Equals(SubjectPublicKey) && other.Issuer.Equals(Issuer) && other.Subject.Equals(Subject);
		}
		// CHECKSTYLE:ON
	}
}
