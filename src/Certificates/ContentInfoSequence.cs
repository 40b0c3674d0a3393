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

		public override void WriteTo(AsnBuffer buffer)
		{
			AsnBuffer xuc = new AsnBuffer();
			this.ContentType.WriteTo(xuc);
			this.Content3.WriteTo(xuc);
			xuc.BeginSequence();
			buffer.WriteEncoded(xuc.FinishEncoding());
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = this.ContentType.Decode(data, offset);
			bool contentTypeIncomplete = !this.ContentType.IsComplete;
			int result;
			if (contentTypeIncomplete)
			{
				result = offset;
			}
			else
			{
				offset = this.Content3.Decode(data, offset);
				bool contentIncomplete = !this.Content3.IsComplete;
				if (contentIncomplete)
				{
					result = offset;
				}
				else
				{
					this.Content3.UseDecodedTag();
					offset = this.DecodeEndOfContents(data, offset);
					result = offset;
				}
			}
			return result;
		}

		internal ContentTypeId ContentType = new ContentTypeId();

		internal Asn1Element Content3 = new Asn1Element();
	}
}
