/*
 * Decodes a tag-49 set of AttributeSequence members and keeps two extra copies of the input:
 * RawEncoding holds the header bytes, and Content holds the content bytes, copied before the
 * members are parsed.
 */
using System;

namespace Certificates
{
	internal class IndefiniteAttributeSet : Asn1Constructed
	{
		public IndefiniteAttributeSet()
		{
			this.Tag = 49;
		}

		public override int Decode(byte[] data, int offset)
		{
			int result = base.Decode(data, offset);
			// Captured only once, after the header has been decoded; the code assumes a one-byte
			// tag at offset, so the length byte sits at offset+1.
			bool captureHeader = this.HeaderDecoded && this.RawEncoding == null;
			if (captureHeader)
			{
				int lengthByte = data[offset + 1] & byte.MaxValue;
				bool longForm = (lengthByte & 128) > 0;
				if (longForm)
				{
					// Clearing bit 7 leaves the count of length bytes that follow. Example: bytes
					// 31 82 01 2C give 0x82, a count of 2, so RawEncoding copies 4 bytes; the
					// short form 31 05 copies 2.
					lengthByte &= -129;
					this.RawEncoding = new byte[2 + lengthByte];
					for (int i = 0; i < this.RawEncoding.Length; i++)
					{
						this.RawEncoding[i] = data[offset + i];
					}
				}
				else
				{
					this.RawEncoding = new byte[]
					{
						data[offset],
						data[offset + 1]
					};
				}
			}
			return result;
		}

		public override void WriteTo(AsnBuffer output)
		{
			AsnBuffer xuc = new AsnBuffer();
			for (int i = 0; i < this.Elements.Count; i++)
			{
				bool wrongType = !(this.Elements[i] is AttributeSequence);
				if (wrongType)
				{
					throw new CngException(222, "Type validation error in SetOfAttributeValues.");
				}
				((AttributeSequence)this.Elements[i]).WriteTo(xuc);
			}
			xuc.SetTag2(this.Tag);
			output.WriteEncoded(xuc.FinishEncoding());
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			this.Content = ByteArrayHelper.CopyRange(data, offset, this.ContentLength);
			return base.DecodeContent(data, offset);
		}

		protected internal override Asn1Element CreateNextElement()
		{
			return new AttributeSequence();
		}

		internal byte[] RawEncoding;
	}
}
