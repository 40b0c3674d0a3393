/*
 * Holds one attribute as a tag-48 element: a ContentTypeId AttributeType followed by an
 * AttributeValueSet, written and read in that order.
 */
namespace Certificates
{
	internal class AttributeSequence : Asn1Element
	{
		public AttributeSequence()
		{
			this.Tag = 48;
		}

		public override void WriteTo(AsnBuffer buffer)
		{
			AsnBuffer xuc = new AsnBuffer();
			this.AttributeType.WriteTo(xuc);
			this.AttributeValues.WriteTo(xuc);
			// Tag is not passed here; the outer header is set by BeginSequence rather than by
			// SetTag2 as in the sibling element types.
			xuc.BeginSequence();
			buffer.WriteEncoded(xuc.FinishEncoding());
		}

		/// <summary>
		/// Stops at the first incomplete child and returns its offset, skipping the end-of-contents
		/// step.
		/// </summary>
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = this.AttributeType.Decode(data, offset);
			bool typeIncomplete = !this.AttributeType.IsComplete;
			int result;
			if (typeIncomplete)
			{
				result = offset;
			}
			else
			{
				offset = this.AttributeValues.Decode(data, offset);
				bool valuesIncomplete = !this.AttributeValues.IsComplete;
				if (valuesIncomplete)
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

		internal ContentTypeId AttributeType = new ContentTypeId();

		internal AttributeValueSet AttributeValues = new AttributeValueSet();
	}
}
