namespace Sftp
{
	using System;
	using System.Text;

	/// <summary>
	/// One general name as text, chosen by the low four bits of its context tag: 1 e-mail, 2 DNS
	/// name and 6 URI are text, 7 an IPv4 address, 0 an other-name of which the user principal
	/// name is read. An access description's location is such a name.
	/// </summary>
	internal class AccessDescription : Asn1Value
	{
		internal int TagNumber;
		internal string Name = "";
		internal string Method = "";

		public AccessDescription()
		{
			TagValue = 0xa0;
		}

		internal string Location
		{
			get { return Name; }
			set { Name = value; }
		}

		internal string _Bw
		{
			get { return Name; }
			set { Name = value; }
		}

		/// <summary>Only tags 1, 2, 6 and 7 can be encoded.</summary>
		public override void Encode(DerStream stream)
		{
			TagNumber = TagValue & 0xf;
			byte[] content;
			switch (TagNumber)
			{
				case 1:
				case 2:
				case 6:
					content = Encoding.UTF8.GetBytes(Name);
					break;
				case 7:
					string[] parts = Name.Split('.');
					if (parts.Length != 4)
					{
						throw new CryptoException(Name + " not supported");
					}
					content = new byte[4];
					for (int i = 0; i < 4; i++)
					{
						content[i] = (byte)(int.Parse(parts[i]) & 0xff);
					}
					break;
				default:
					throw new CryptoException("SubjectAltName:" + TagValue + " not supported.");
			}
			stream.WriteContentWithTag(content, TagValue);
		}

		/// <summary>
		/// Decodes one name; a name that is not yet all there consumes nothing and is decoded again
		/// from its tag.
		/// </summary>
		public override int Decode(byte[] data, int offset)
		{
			if (offset >= data.Length)
			{
				return offset;
			}
			int start = offset;
			TagNumber = ReadByte(data, offset) & 0xf;
			if (TagNumber != 0 && TagNumber != 1 && TagNumber != 2 && TagNumber != 6 && TagNumber != 7)
			{
				throw new CryptoException(446, "Error decoding.");
			}
			Asn1Value element = new Asn1Value();
			element.SetCheckTagOnDecode(false);
			offset = element.Decode(data, offset);
			if (!element.IsComplete)
			{
				return start;
			}
			// Kept as a primitive context tag, so 0xA0 from the input becomes 0x80.
			TagValue = TagNumber | 128;
			byte[] content = element.ContentOctets;
			if (TagNumber == 0)
			{
				// OtherName ::= SEQUENCE { type-id OID, value [0] EXPLICIT ANY }; a user principal
				// name is text up to the first zero byte.
				DerStream other = new DerStream(element.GetSourceBytes(data));
				other.ParseRecursive();
				if (other.GetChildCount() > 1 && other.GetChild(0).ReadOid().Equals("1.3.6.1.4.1.311.20.2.3") && other.GetChild(1).GetChildCount() > 0)
				{
					byte[] text = other.GetChild(1).GetChild(0).ReadBytesAt(0);
					int end = 0;
					while (end < text.Length && text[end] != 0)
					{
						end++;
					}
					Name = Encoding.UTF8.GetString(text, 0, end);
				}
			}
			else if (TagNumber == 7)
			{
				if (content.Length != 4)
				{
					throw new CryptoException(446, "Error decoding.");
				}
				Name = (content[0] & 0xff) + "." + (content[1] & 0xff) + "." + (content[2] & 0xff) + "." + (content[3] & 0xff);
			}
			else
			{
				Name = Encoding.UTF8.GetString(content);
			}
			ContentOctets = content;
			HeaderLength = element.HeaderLength;
			ContentLength = element.ContentLength;
			IsComplete = true;
			return offset;
		}
	}
}
