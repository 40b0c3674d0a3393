namespace Certificates
{
	/// <summary>
	/// One attribute: type identifier followed by its SET of values.
	/// </summary>
	internal class AttributeSequence : Asn1Element
	{
		public AttributeSequence()
		{
			this.Tag = 48;
		}

		public override void WriteTo(AsnBuffer e)
		{
			AsnBuffer xuc = new AsnBuffer();
			this.AttributeType.WriteTo(xuc);
			this.AttributeValues.WriteTo(xuc);
			xuc.BeginSequence();
			e.WriteEncoded(xuc.FinishEncoding());
		}

		protected internal override int DecodeContent(byte[] e, int a)
		{
			a = this.AttributeType.Decode(e, a);
			bool typeIncomplete = !this.AttributeType.IsComplete;
			int result;
			if (typeIncomplete)
			{
				result = a;
			}
			else
			{
				a = this.AttributeValues.Decode(e, a);
				bool valuesIncomplete = !this.AttributeValues.IsComplete;
				if (valuesIncomplete)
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

		internal ContentTypeId AttributeType = new ContentTypeId();

		internal AttributeValueSet AttributeValues = new AttributeValueSet();
	}
}
