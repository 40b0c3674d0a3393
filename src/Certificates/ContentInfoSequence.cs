namespace Certificates
{
	/// <summary>
	/// Content type followed by content of any tag.
	/// </summary>
	internal class ContentInfoSequence : Asn1Element
	{
		public ContentInfoSequence()
		{
			this.Tag = 48;
			// The content may carry any tag, so the tag is not checked on decode and the decoded
			// tag is kept afterwards so writing reproduces it.
			this.Content3.SetCheckTagOnDecode(false);
		}

		public override void WriteTo(AsnBuffer e)
		{
			AsnBuffer xuc = new AsnBuffer();
			this.ContentType.WriteTo(xuc);
			this.Content3.WriteTo(xuc);
			xuc.BeginSequence();
			e.WriteEncoded(xuc.FinishEncoding());
		}

		protected internal override int DecodeContent(byte[] e, int a)
		{
			a = this.ContentType.Decode(e, a);
			bool contentTypeIncomplete = !this.ContentType.IsComplete;
			int result;
			if (contentTypeIncomplete)
			{
				result = a;
			}
			else
			{
				a = this.Content3.Decode(e, a);
				bool contentIncomplete = !this.Content3.IsComplete;
				if (contentIncomplete)
				{
					result = a;
				}
				else
				{
					this.Content3.UseDecodedTag();
					a = this.DecodeEndOfContents(e, a);
					result = a;
				}
			}
			return result;
		}

		internal ContentTypeId ContentType = new ContentTypeId();

		internal Asn1Element Content3 = new Asn1Element();
	}
}
