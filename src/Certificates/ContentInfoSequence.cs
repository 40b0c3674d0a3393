/*
 * Encodes and decodes a tag-48 element pairing a ContentTypeId with a content element of any type.
 * The content is held as a generic Asn1Element whose tag check is turned off in the constructor,
 * so the content's tag comes from the input rather than being matched against a fixed value.
 */
namespace Certificates
{
	internal class ContentInfoSequence : Asn1Element
	{
		public ContentInfoSequence()
		{
			this.Tag = 48;
			this.ContentElement.SetCheckTagOnDecode(false);
		}

		public override void WriteTo(AsnBuffer buffer)
		{
			AsnBuffer xuc = new AsnBuffer();
			this.ContentType.WriteTo(xuc);
			this.ContentElement.WriteTo(xuc);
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
				offset = this.ContentElement.Decode(data, offset);
				bool contentIncomplete = !this.ContentElement.IsComplete;
				if (contentIncomplete)
				{
					result = offset;
				}
				else
				{
					// Reached only once the content element has decoded completely.
					this.ContentElement.UseDecodedTag();
					offset = this.DecodeEndOfContents(data, offset);
					result = offset;
				}
			}
			return result;
		}

		internal ContentTypeId ContentType = new ContentTypeId();

		internal Asn1Element ContentElement = new Asn1Element();
	}
}
