/*
 * Represents a tag-49 (SET) of attribute values held as plain Asn1Element instances. Decoding
 * creates one generic element per member, and WriteTo re-encodes each member inside a single set
 * header.
 */
using System;

namespace Certificates
{
	internal class AttributeValueSet : Asn1Constructed
	{
		public AttributeValueSet()
		{
			this.Tag = 49;
		}

		public override void WriteTo(AsnBuffer buffer)
		{
			AsnBuffer xuc = new AsnBuffer();
			for (int i = 0; i < this.Elements.Count; i++)
			{
				// Any element that is not an Asn1Element aborts encoding with error 222.
				bool wrongType = !(this.Elements[i] is Asn1Element);
				if (wrongType)
				{
					throw new CngException(222, "Type validation error in SetOfAttributeValues.");
				}
				((Asn1Element)this.Elements[i]).WriteTo(xuc);
			}
			xuc.SetTag2(this.Tag);
			buffer.WriteEncoded(xuc.FinishEncoding());
		}

		protected internal override Asn1Element CreateNextElement()
		{
			return new Asn1Element();
		}
	}
}
