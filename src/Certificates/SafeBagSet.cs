/*
 * Represents a tag-48 list of SafeBag members: decoding creates a SafeBag for each member, and
 * WriteTo throws error 222 on any other element type before encoding the members under one header.
 */
using System;

namespace Certificates
{
	internal class SafeBagSet : Asn1Constructed
	{
		public SafeBagSet()
		{
			this.Tag = 48;
		}

		public override void WriteTo(AsnBuffer e)
		{
			AsnBuffer xuc = new AsnBuffer();
			for (int i = 0; i < this.Elements.Count; i++)
			{
				bool flag = !(this.Elements[i] is SafeBag);
				if (flag)
				{
					throw new CngException(222, "Type validation error in SafeContents.");
				}
				((SafeBag)this.Elements[i]).WriteTo(xuc);
			}
			xuc.SetTag2(this.Tag);
			e.WriteEncoded(xuc.FinishEncoding());
		}

		protected internal override Asn1Element CreateNextElement()
		{
			return new SafeBag();
		}
	}
}
