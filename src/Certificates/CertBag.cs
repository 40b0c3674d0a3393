/*
 * Models a certificate bag: a tag-48 element holding a CertTypeIdentifier followed by a value
 * wrapped in context tag 160 (0xA0, constructed [0]). The identifier is decoded first because its
 * OID picks the element type that decodes the value.
 */
using System;

namespace Certificates
{
	internal class CertBag : Asn1Element
	{
		public CertBag()
		{
			this.Tag = 48;
		}

		public override void WriteTo(AsnBuffer e)
		{
			AsnBuffer xuc = new AsnBuffer();
			this.CertId.WriteTo(xuc);
			this.CertValue.WriteTo(xuc);
			xuc.SetTag2(this.Tag);
			e.WriteEncoded(xuc.FinishEncoding());
		}

		protected internal override int DecodeContent(byte[] e, int a)
		{
			a = this.CertId.Decode(e, a);
			bool flag = !this.CertId.IsComplete;
			int result;
			if (flag)
			{
				result = a;
			}
			else
			{
				// Only the X.509 certificate type gets a typed decoder for the value; any other
				// type is read as a generic element.
				bool flag2 = this.CertId.Oid.Equals("1.2.840.113549.1.9.22.1");
				// The literal equals ObjectIdentifiers.X509CertificateBagType; in either branch an
				// incomplete value returns at once, before end-of-contents.
				if (flag2)
				{
					a = this.CertValue.DecodeWrapped(e, a, new X509CertValue());
					bool flag3 = !this.CertValue.IsComplete;
					if (flag3)
					{
						result = a;
						return result;
					}
				}
				else
				{
					a = this.CertValue.DecodeWrapped(e, a, new Asn1Any());
					bool flag4 = !this.CertValue.IsComplete;
					if (flag4)
					{
						result = a;
						return result;
					}
				}
				// Reached only when both the identifier and the value are complete.
				a = this.DecodeEndOfContents(e, a);
				result = a;
			}
			return result;
		}

		internal CertTypeIdentifier CertId = new CertTypeIdentifier();

		internal TaggedAsn1Wrapper CertValue = new TaggedAsn1Wrapper(160);
	}
}
