namespace Certificates
{
	/// <summary>
	/// Two-field sequence: algorithm octet string followed by an integer parameter, both required.
	/// </summary>
	internal class AlgorithmIdentifierSequence2 : Asn1Element
	{
		public AlgorithmIdentifierSequence2()
		{
			this.Tag = 48;
		}

		public override void WriteTo(AsnBuffer e)
		{
			AsnBuffer xuc = new AsnBuffer();
			this.Algorithm.WriteTo(xuc);
			this.Parameters.WriteTo(xuc);
			xuc.SetTag2(this.Tag);
			e.WriteEncoded(xuc.FinishEncoding());
		}

		protected internal override int DecodeContent(byte[] e, int a)
		{
			a = this.Algorithm.Decode(e, a);
			bool algorithmIncomplete = !this.Algorithm.IsComplete;
			int result;
			if (algorithmIncomplete)
			{
				result = a;
			}
			else
			{
				a = this.Parameters.Decode(e, a);
				bool parametersIncomplete = !this.Parameters.IsComplete;
				if (parametersIncomplete)
				{
					result = a;
				}
				else
				{
					a = this.DecodeEndOfContents(e, a);
					result = a;
				}
			}
			return result;
		}

		internal Asn1OctetString Algorithm = new Asn1OctetString();

		internal Asn1Integer Parameters = new Asn1Integer();
	}
}
