/*
 * Encodes and decodes a tag-48 safe bag: an ObjectIdentifier BagId, a value wrapped in context tag
 * 160, and an optional Pkcs12AttributeSet. The BagId OID selects the element type that decodes the
 * value. Whether attributes are present is kept in BagAttributes' allow-encoding flag, which
 * WriteTo obeys and DecodeContent sets by peeking at the next byte.
 */
using System;

namespace Certificates
{
	internal class SafeBag : Asn1Element
	{
		public SafeBag()
		{
			this.Tag = 48;
		}

		public override void WriteTo(AsnBuffer e)
		{
			AsnBuffer xuc = new AsnBuffer();
			this.BagId.WriteTo(xuc);
			this.BagValue.WriteTo(xuc);
			bool flag = this.BagAttributes.GetAllowEncoding();
			if (flag)
			{
				// The tag is forced to 49 (SET) each time before the attributes are written.
				this.BagAttributes.SetTag(49);
				this.BagAttributes.WriteTo(xuc);
			}
			xuc.SetTag2(this.Tag);
			e.WriteEncoded(xuc.FinishEncoding());
		}

		protected internal override int DecodeContent(byte[] e, int a)
		{
			a = this.BagId.Decode(e, a);
			bool flag = !this.BagId.IsComplete;
			int result;
			if (flag)
			{
				result = a;
			}
			else
			{
				// The three literals equal ObjectIdentifiers.Pkcs12ShroudedKeyBag, Pkcs12CertBag
				// and Pkcs12KeyBag; each branch returns at once if the value is incomplete.
				bool flag2 = this.BagId.Oid.Equals("1.2.840.113549.1.12.10.1.2");
				if (flag2)
				{
					a = this.BagValue.DecodeWrapped(e, a, new ShroudedKeyBag());
					bool flag3 = !this.BagValue.IsComplete;
					if (flag3)
					{
						return a;
					}
				}
				else
				{
					bool flag4 = this.BagId.Oid.Equals("1.2.840.113549.1.12.10.1.3");
					if (flag4)
					{
						a = this.BagValue.DecodeWrapped(e, a, new CertBag());
						bool flag5 = !this.BagValue.IsComplete;
						if (flag5)
						{
							return a;
						}
					}
					else
					{
						bool flag6 = this.BagId.Oid.Equals("1.2.840.113549.1.12.10.1.1");
						if (flag6)
						{
							a = this.BagValue.DecodeWrapped(e, a, new KeyBag());
							bool flag7 = !this.BagValue.IsComplete;
							if (flag7)
							{
								return a;
							}
						}
						else
						{
							// Any other bag type is read as a generic element.
							a = this.BagValue.DecodeWrapped(e, a, new Asn1Any());
							bool flag11 = !this.BagValue.IsComplete;
							if (flag11)
							{
								return a;
							}
						}
					}
				}
				// Attributes are looked for only while bytes remain in the array; at the end of
				// the data the bag finishes without them.
				bool flag8 = a < e.Length;
				if (flag8)
				{
					bool flag9 = !this._bagAttributesChecked;
					if (flag9)
					{
						this.CheckBagAttributes(e, a);
					}
					bool flag10 = this.BagAttributes.GetAllowEncoding();
					if (flag10)
					{
						a = this.BagAttributes.Decode(e, a);
					}
				}
				a = this.DecodeEndOfContents(e, a);
				result = a;
			}
			return result;
		}

		private void CheckBagAttributes(byte[] e, int a)
		{
			// Tag 49 means attributes follow, and any other byte turns them off; the check runs
			// once per instance.
			bool flag = this.ReadByte(e, a) == 49;
			if (flag)
			{
				this.BagAttributes.SetAllowEncoding(true);
			}
			else
			{
				this.BagAttributes.SetAllowEncoding(false);
			}
			this._bagAttributesChecked = true;
		}

		private bool _bagAttributesChecked;

		internal ObjectIdentifier BagId = new ObjectIdentifier();

		internal TaggedAsn1Wrapper BagValue = new TaggedAsn1Wrapper(160);

		internal Pkcs12AttributeSet BagAttributes = new Pkcs12AttributeSet();
	}
}
