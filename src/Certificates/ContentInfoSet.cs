/*
 * Represents a tag-48 list of ContentInfoBody elements: decoding builds one ContentInfoBody per
 * member, and WriteTo fails with error 222 on any other element type before writing the members
 * under one header.
 */
using System;

namespace Certificates
{
	internal class ContentInfoSet : Asn1Constructed
	{
		public ContentInfoSet()
		{
			this.Tag = 48;
		}

		public override void WriteTo(AsnBuffer e)
		{
			AsnBuffer xuc = new AsnBuffer();
			for (int i = 0; i < this.Elements.Count; i++)
			{
				bool flag = !(this.Elements[i] is ContentInfoBody);
				if (flag)
				{
					throw new CngException(222, "Type validation error in ContentInfos.");
				}
				((ContentInfoBody)this.Elements[i]).WriteTo(xuc);
			}
			xuc.SetTag2(this.Tag);
			e.WriteEncoded(xuc.FinishEncoding());
		}

		protected internal override Asn1Element CreateNextElement()
		{
			return new ContentInfoBody();
		}
	}
}
