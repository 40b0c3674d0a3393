/*
 * Represents a tag-49 set of Pkcs12Attribute members: decoding creates one Pkcs12Attribute per
 * member, and WriteTo rejects any other element type with error 222 before encoding the members
 * under one set header.
 */
using System;

namespace Certificates
{
	internal class Pkcs12AttributeSet : Asn1Constructed
	{
		public Pkcs12AttributeSet()
		{
			this.Tag = 49;
		}

		public override void WriteTo(AsnBuffer buffer)
		{
			AsnBuffer xuc = new AsnBuffer();
			for (int i = 0; i < this.Elements.Count; i++)
			{
				bool wrongType = !(this.Elements[i] is Pkcs12Attribute);
				if (wrongType)
				{
					throw new CngException(222, "Type validation error in PKCS12AttrSet.");
				}
				((Pkcs12Attribute)this.Elements[i]).WriteTo(xuc);
			}
			xuc.SetTag2(this.Tag);
			buffer.WriteEncoded(xuc.FinishEncoding());
		}

		protected internal override Asn1Element CreateNextElement()
		{
			return new Pkcs12Attribute();
		}
	}
}
