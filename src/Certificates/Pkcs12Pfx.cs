/*
 * Encodes and decodes a tag-48 element made of a VersionNumber, a ContentInfoBody AuthSafe and an
 * optional MacDataSequence, in that order. Whether MacData is present is kept in its
 * allow-encoding flag: WriteTo writes MacData only when the flag is set, and DecodeContent sets it
 * from the byte that follows AuthSafe.
 */
using System;

namespace Certificates
{
	internal class Pkcs12Pfx : Asn1Element
	{
		public Pkcs12Pfx()
		{
			this.Tag = 48;
		}

		public override void WriteTo(AsnBuffer e)
		{
			AsnBuffer xuc = new AsnBuffer();
			this.Version.WriteTo(xuc);
			this.AuthSafe.WriteTo(xuc);
			bool flag = this.MacData.GetAllowEncoding();
			if (flag)
			{
				this.MacData.WriteTo(xuc);
			}
			xuc.SetTag2(this.Tag);
			e.WriteEncoded(xuc.FinishEncoding());
		}

		protected internal override int DecodeContent(byte[] e, int a)
		{
			a = this.Version.Decode(e, a);
			bool flag = !this.Version.IsComplete;
			int result;
			if (flag)
			{
				result = a;
			}
			else
			{
				a = this.AuthSafe.Decode(e, a);
				bool flag2 = !this.AuthSafe.IsComplete;
				if (flag2)
				{
					result = a;
				}
				else
				{
					bool flag3 = !this._macDataChecked;
					if (flag3)
					{
						// No byte follows AuthSafe, so this returns without marking the check
						// done, and MacData keeps its current state.
						bool flag4 = a >= e.Length;
						if (flag4)
						{
							return a;
						}
						this.CheckMacData(e, a);
					}
					bool flag5 = this.MacData.GetAllowEncoding();
					if (flag5)
					{
						a = this.MacData.Decode(e, a);
						bool flag6 = !this.MacData.IsComplete;
						if (flag6)
						{
							return a;
						}
					}
					a = this.DecodeEndOfContents(e, a);
					result = a;
				}
			}
			return result;
		}

		private void CheckMacData(byte[] e, int a)
		{
			// Tag 48 (SEQUENCE) turns MacData on; any other byte leaves the flag as it was, so a
			// flag that was already true is not cleared.
			bool flag = this.ReadByte(e, a) == 48;
			if (flag)
			{
				this.MacData.SetAllowEncoding(true);
			}
			this._macDataChecked = true;
		}

		private bool _macDataChecked;

		internal VersionNumber Version = new VersionNumber();

		internal ContentInfoBody AuthSafe = new ContentInfoBody();

		internal MacDataSequence MacData = new MacDataSequence();
	}
}
