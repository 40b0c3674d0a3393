/*
 * Encodes and decodes a tag-48 (SEQUENCE) element made of an octet-string Algorithm followed by an
 * integer Parameters. WriteTo encodes both children into a scratch buffer and wraps them under
 * Tag, and DecodeContent reads them back in the same order.
 */
namespace Certificates
{
	internal class AlgorithmIdentifierSequence2 : Asn1Element
	{
		public AlgorithmIdentifierSequence2()
		{
			this.Tag = 48;
		}

		public override void WriteTo(AsnBuffer output)
		{
			AsnBuffer xuc = new AsnBuffer();
			this.Algorithm.WriteTo(xuc);
			this.Parameters.WriteTo(xuc);
			xuc.SetTag2(this.Tag);
			output.WriteEncoded(xuc.FinishEncoding());
		}

		/// <summary>
		/// Decoding stops at the first child that is not complete and returns the offset reached so
		/// far, without reading end-of-contents.
		/// </summary>
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = this.Algorithm.Decode(data, offset);
			bool algorithmIncomplete = !this.Algorithm.IsComplete;
			int result;
			if (algorithmIncomplete)
			{
				result = offset;
			}
			else
			{
				offset = this.Parameters.Decode(data, offset);
				bool parametersIncomplete = !this.Parameters.IsComplete;
				if (parametersIncomplete)
				{
					result = offset;
				}
				else
				{
					offset = this.DecodeEndOfContents(data, offset);
					result = offset;
				}
			}
			return result;
		}

		internal Asn1OctetString Algorithm = new Asn1OctetString();

		internal Asn1Integer Parameters = new Asn1Integer();
	}
}
