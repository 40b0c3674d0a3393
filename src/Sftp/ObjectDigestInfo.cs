/*
 * Encodes a digest over an object as an element with a caller-chosen tag: an integer read into
 * UnusedBits, an optional OID, an AlgorithmIdentifier and the BIT STRING digest. The OID is read
 * only when the next tag is 6 and is written only when non-null.
 */
using System;

namespace Sftp
{
	internal class ObjectDigestInfo
	{

		// CHECKSTYLE:OFF

		public int UnusedBits = 0;


		public String AlgorithmOid = null;


		public AlgorithmIdentifier DigestAlgorithm = new AlgorithmIdentifier();


		public byte[] Digest = EmptyArrays.Bytes;

		// CHECKSTYLE:ON

		public void ReadFrom(AsnReader reader)
		{
			ReadTagged(reader, 48);
		}

		public void ReadTagged(AsnReader reader, int tag)
		{
			reader.BeginElement(tag);
			UnusedBits = reader.ReadInteger();
			if (reader.PeekTag() == 6)
			{
				AlgorithmOid = reader.ReadObjectIdentifier();
			}
			DigestAlgorithm.ReadFrom(reader);
			Digest = reader.ReadBitString();
			reader.FinishElement();
		}

		public void WriteTo(AsnWriter writer)
		{
			WriteTagged(writer, 48);
		}

		public void WriteTagged(AsnWriter writer, int tag)
		{
			writer.BeginElement(tag);
			writer.WriteEnumerated(UnusedBits);
			if (AlgorithmOid != null)
			{
				writer.WriteOid(AlgorithmOid);
			}
			DigestAlgorithm.WriteTo(writer);
			writer.WriteBitString(Digest);
			writer.EndElement();
		}
	}
}
