/*
 * Encodes and decodes a tag-48 element made of a ContentInfo DigestInfo, an octet-string
 * DigestAlgorithm and an optional integer IterationCount. Whether the optional field is present is
 * kept in IterationCount's allow-encoding flag, which WriteTo obeys and DecodeContent sets by
 * peeking at the next byte.
 */
namespace Certificates
{
	internal class MacDataSequence : Asn1Element
	{
		public MacDataSequence()
		{
			this.Tag = 48;
		}

		public override void WriteTo(AsnBuffer e)
		{
			AsnBuffer xuc = new AsnBuffer();
			this.DigestInfo.WriteTo(xuc);
			this.DigestAlgorithm.WriteTo(xuc);
			bool flag = this.IterationCount.GetAllowEncoding();
			if (flag)
			{
				this.IterationCount.WriteTo(xuc);
			}
			xuc.SetTag2(this.Tag);
			e.WriteEncoded(xuc.FinishEncoding());
		}

		protected internal override int DecodeContent(byte[] e, int a)
		{
			a = this.DigestInfo.Decode(e, a);
			bool flag = !this.DigestInfo.IsComplete;
			int result;
			if (flag)
			{
				result = a;
			}
			else
			{
				a = this.DigestAlgorithm.Decode(e, a);
				bool flag2 = !this.DigestAlgorithm.IsComplete;
				if (flag2)
				{
					result = a;
				}
				else
				{
					bool flag3 = !this._iterationCountChecked;
					if (flag3)
					{
						// With no bytes left the check is skipped and the flag stays unset, so the
						// next call to DecodeContent checks again.
						bool flag4 = a >= e.Length;
						if (flag4)
						{
							return a;
						}
						this.CheckIterationCount(e, a);
					}
					bool flag5 = this.IterationCount.GetAllowEncoding();
					if (flag5)
					{
						a = this.IterationCount.Decode(e, a);
					}
					a = this.DecodeEndOfContents(e, a);
					result = a;
				}
			}
			return result;
		}

		private void CheckIterationCount(byte[] e, int a)
		{
			// Tag byte 2 (INTEGER) means the count is present; any other byte turns it off. The
			// check runs once per instance.
			this.IterationCount.SetAllowEncoding(this.ReadByte(e, a) == 2);
			this._iterationCountChecked = true;
		}

		private bool _iterationCountChecked;

		internal ContentInfo DigestInfo = new ContentInfo();

		internal Asn1OctetString DigestAlgorithm = new Asn1OctetString();

		internal Asn1Integer IterationCount = new Asn1Integer();
	}
}
