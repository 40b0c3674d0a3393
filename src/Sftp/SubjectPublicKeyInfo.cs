/*
 * Holds a public key as a SEQUENCE of its AlgorithmIdentifier and the BIT STRING key; KeyBits
 * returns the same array as PublicKey.
 */
using System;
using System.Security.Cryptography;

namespace Sftp
{
	internal class SubjectPublicKeyInfo
	{

		// CHECKSTYLE:OFF

		public AlgorithmIdentifier Algorithm = new AlgorithmIdentifier();


		public byte[] PublicKey = EmptyArrays.Bytes;

		public byte[] KeyBits { get { return PublicKey; } }


		public void ReadFrom(AsnReader reader)
		{
			reader.BeginSequence();
			Algorithm.ReadFrom(reader);
			PublicKey = reader.ReadBitString();
			reader.EndSequence();
		}

		public void WriteTo(AsnWriter writer)
		{
			writer.BeginSequence();
			Algorithm.WriteTo(writer);
			writer.WriteBitString(PublicKey);
			writer.EndSequence();
		}

		public override bool Equals(object obj)
		{
			if (!(obj is SubjectPublicKeyInfo))
			{
				return false;
			}
			SubjectPublicKeyInfo other = (SubjectPublicKeyInfo)obj;
			// Only the algorithm OID and the key bytes are compared; nothing else in Algorithm
			// takes part.
			return other.Algorithm.AlgorithmOid.Equals(Algorithm.AlgorithmOid) && StringHelper.BytesEqual(other.PublicKey, PublicKey);
		}
		// CHECKSTYLE:ON

	}
}
