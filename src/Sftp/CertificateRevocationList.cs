namespace Sftp
{
	using System.Collections.Generic;

	/// <summary>
	/// An X.509 CRL (RFC 5280 5.1) as the chain verifier reads it: the signed body, its signature
	/// algorithm and signature, the issuer, and the serial numbers of the revoked certificates
	/// with their revocation dates ("yyyyMMddHHmmss").
	/// </summary>
	internal class CertificateRevocationList
	{
		public int Version;
		public string SignatureAlgorithm = "";
		public byte[] Issuer = new byte[0];
		public string ThisUpdate = "";
		public string NextUpdate = "";
		public byte[] TbsData = new byte[0];
		public byte[] Signature = new byte[0];
		public Collections.ObjectList RevokedSerialNumbers = new Collections.ObjectList();
		public Collections.ObjectList RevocationDates = new Collections.ObjectList();

		public void Decode(byte[] data)
		{
			List<byte[]> outer = Asn1Value.SplitElements(Asn1Value.DecodeAny(data).ContentOctets);
			TbsData = outer[0];
			List<byte[]> body = Asn1Value.SplitElements(Asn1Value.DecodeAny(outer[0]).ContentOctets);
			int index = 0;
			if (body[index][0] == 2)
			{
				AsnInteger version = new AsnInteger();
				version.Decode(body[index++]);
				Version = version.Value;
			}
			AlgorithmIdentifierAsn algorithm = new AlgorithmIdentifierAsn();
			algorithm.Decode(body[index++]);
			SignatureAlgorithm = algorithm.AlgorithmId.Oid;
			Issuer = body[index++];
			ThisUpdate = ReadTime(body[index++]);
			if (index < body.Count && (body[index][0] == 23 || body[index][0] == 24))
			{
				NextUpdate = ReadTime(body[index++]);
			}
			if (index < body.Count && body[index][0] == 48)
			{
				foreach (byte[] entry in Asn1Value.SplitElements(Asn1Value.DecodeAny(body[index++]).ContentOctets))
				{
					List<byte[]> fields = Asn1Value.SplitElements(Asn1Value.DecodeAny(entry).ContentOctets);
					AsnRawInteger serial = new AsnRawInteger();
					serial.Decode(fields[0]);
					RevokedSerialNumbers.Add(serial.Data);
					RevocationDates.Add(ReadTime(fields[1]));
				}
			}
			byte[] bits = Asn1Value.DecodeAny(outer[2]).ContentOctets;
			Signature = ByteUtil.CopyRange(bits, 1, bits.Length - 1);
		}

		/// <summary>UTCTime or GeneralizedTime as "yyyyMMddHHmmss".</summary>
		private static string ReadTime(byte[] element)
		{
			Asn1Value time = Asn1Value.DecodeAny(element);
			string text = ByteUtil.GetAsciiString(time.ContentOctets);
			if (time.Tag == 23)
			{
				text = (int.Parse(text.Substring(0, 2)) < 50 ? "20" : "19") + text;
			}
			return text.Length >= 14 ? text.Substring(0, 14) : text;
		}
	}
}
