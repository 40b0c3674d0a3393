/*
 * Holds the issuer of an attribute certificate as one of two alternatives: a plain SEQUENCE of
 * general names, or a V2 form tagged 160 that AttCertIssuerV2 reads and writes.
 */
using System.Collections.Generic;

namespace Sftp
{
	internal class AttCertIssuer
	{
		// CHECKSTYLE:OFF

		public List<GeneralName> Names = null;


		public AttCertIssuerV2 V2Issuer = null;


		/// <summary>
		/// ------------------- AttCertIssuer -------------------///
		/// </summary>
		public void ReadFrom(AsnReader reader)
		{
			// Only the next tag is peeked: 160 selects the V2 form, and any other tag is parsed as
			// a names SEQUENCE.
			if (reader.PeekTag() == 160)
			{
				V2Issuer = new AttCertIssuerV2();
				V2Issuer.ReadTagged(reader, 160);
			}
			else
			{
				Names = new List<GeneralName>();
				GeneralName.ReadSequence(reader, Names);
			}
		}

		// CHECKSTYLE:ON
		public void WriteTo(AsnWriter writer)
		{
			// Names wins when both fields are set; with neither set the write throws code 445.
			if (Names != null)
			{
				GeneralName.WriteSequence(Names, writer);
			}
			else if (V2Issuer != null)
			{
				V2Issuer.WriteTagged(writer, 160);
			}
			else
			{
				throw new CryptoException(445, "AttCertIssuer must be specified.");
			}
		}
	}
}
