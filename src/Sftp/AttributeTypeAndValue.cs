/*
 * Represents one type and value pair of a distinguished name: an OID followed by a string whose
 * ASN.1 string type is kept in stringTag, so it can be written back the same way. On read, the
 * value text is quoted when it contains separator characters; on write, the quoting is removed and
 * the OID is mapped through Asn1Value.OidNames. For new instances with no recorded tag, WriteTo
 * chooses a tag from the OID and text and keeps it.
 */
using System;
using System.Collections.Generic;

namespace Sftp
{
	internal class AttributeTypeAndValue
	{

		// CHECKSTYLE:OFF

		/// <summary>
		/// OBJECT IDENTIFIER
		/// Value of tag.
		/// </summary>
		public String TypeOid = "";


		/// <summary>
		/// tag: 20 -> T61String
		/// tag: 19 -> PrintableString
		/// tag: 22 -> IA5String - includes emailAddress, domainComponent
		/// tag: 12 -> UTF8String - X.500 standard uses PrintableString, some older X500 use 
		/// TeletexString

		/// probably emailAddress uses IA5String, domainComponent is IA5String or 
		/// PrintableString
		/// </summary>
		private int stringTag = 0;


		/// <summary>
		/// obtain value
		/// </summary>
		public String Value = "";


		/// <summary>
		/// Holds what EndRawData returns for the span opened by BeginRawData just before the value,
		/// so it covers the value element only, not the OID.
		/// </summary>
		public byte[] RawValue = null;


		public void ReadFrom(AsnReader reader)
		{
			reader.BeginSequence();
			TypeOid = reader.ReadObjectIdentifier();
			reader.BeginRawData();
			stringTag = reader.PeekTag();
			// Tags 19 and 4 and any unlisted tag are read as single-byte text; an unlisted tag
			// stays in stringTag, so WriteTo later throws 445 for it.
			switch (stringTag)
			{
			    case  19:
				    Value = reader.ReadSingleByteString();
				    break;
			    case  4:
				    Value = reader.ReadSingleByteString();
				    break;
			    case  12:
				    Value = reader.ReadUtf8String();
				    break;
			    case  22:
				    Value = reader.ReadPrintableString();
				    break;
			    case 20:
				    Value = reader.ReadT61String();
				    break;
			    case 30:
                    Value = reader.ReadBmpString();
				    break;
			    default:
				    Value = reader.ReadSingleByteString();
				    break;
			}
		    RawValue = reader.EndRawData();
			// Quoting happens after RawValue is captured, so RawValue keeps the bytes as encoded
			// while Value holds the quoted form.
			Value = QuoteIfNeeded(Value);
			reader.EndSequence();
			return;
		}

		public void WriteTo(AsnWriter writer)
		{
			// A stringTag of 0 means nothing was read; the chosen tag is stored, so later writes
			// and Equals use it.
			if (stringTag == 0)
			{
				stringTag = TagForOid(TypeOid, Value);
			}
			string text = UnquoteValue(Value);
			writer.BeginSequence();
			// OidDisplayName turns a string found among the OidNames values back into its key, and
			// an unmatched string passes through unchanged.
			writer.WriteOid(OidDisplayName(TypeOid));
			if (stringTag == 12)
			{
				writer.WriteUtf8String(text);
			}
			else if (stringTag == 19)
			{
				writer.WritePrintableString(text);
			}
			else if (stringTag == 4)
			{
				writer.WriteOctetStringText(text);
			}
		    else if (stringTag == 22)
			{
				writer.WriteIa5String(text);
			}
			else if (stringTag == 20)
			{
				writer.WriteT61String(text);
			}
			else if (stringTag == 30)
			{
				writer.WriteBmpString(text);
			}
			else
			{
					throw new CryptoException(445, "CAsnAttributeTypeAndValue: unsupported tag value '" + stringTag + "'");
			}
			writer.EndSequence();
			return;
		}

		public override bool Equals(object obj)
		{
			if (!(obj is AttributeTypeAndValue))
			{
				return false;
			}
			if (this == obj)
			{
				return true;
			}
			AttributeTypeAndValue other = (AttributeTypeAndValue)obj;
			// The comparison uses the quoted Value and stringTag, so an instance not yet read or
			// written (stringTag 0) is unequal to a read one with the same OID and text.
			if (stringTag != other.stringTag || !TypeOid.Equals(other.TypeOid))
			{
				return false;
			}
			if (Value.Equals(other.Value))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Four fixed OIDs always get IA5String (22); any other OID gets PrintableString (19) when
		/// AsnWriter.IsPrintable accepts the text, and UTF8String (12) otherwise.
		/// </summary>
		public static int TagForOid(String oid, String value)
		{
			if (oid.Equals("1.2.840.113549.1.9.1"))
			{
				//IA5String
				return 22;
			}
			else if (oid.Equals("0.9.2342.19200300.100.1.25"))
			{
				//IA5String
				return 22;
			}
			else if (oid.Equals("0.9.2342.19200300.100.1.3"))
			{
				//IA5String
				return 22;
			}
			else if (oid.Equals("1.2.840.113549.1.9.2"))
			{
				//IA5String
				return 22;
			}
			else
			{

				if (AsnWriter.IsPrintable(value))
				{
					//PrintableString
					return 19;
				}
			}
					//UTF8String
							return 12;
 		}

		public static String QuoteIfNeeded(String value)
		{
			// Example: a,b becomes "a,b", and say "hi" becomes "say \"hi\"", because inner quotes
			// are escaped with a backslash before the value is wrapped; a leading or trailing
			// space also forces quoting.
			bool needsQuotes = value.Contains(",") || value.Contains("+") || value.Contains("=") || value.Contains("#")
				|| value.Contains("<") || value.Contains(">") || value.Contains("\"")
				|| value.StartsWith(" ", StringComparison.Ordinal) || value.EndsWith(" ", StringComparison.Ordinal);
			if (!needsQuotes)
			{
				return value;
			}
			if (value.Contains("\""))
			{
				value = value.Replace("\"", "\\\"");
			}
			return "\"" + value + "\"";
 		}

		public static String UnquoteValue(String value)
		{
			// Only text that both starts and ends with a double quote counts as quoted;
			// backslash-escaped quotes inside it are then restored to plain quotes, undoing
			// QuoteIfNeeded.
			if (value.StartsWith("\"", StringComparison.Ordinal) && value.EndsWith("\"", StringComparison.Ordinal))
			{
				value = StringHelper.Substring(value, 1, value.Length - 1);
				if (value.Contains("\\\""))
				{
					value = value.Replace("\\\"", "\"");
				}
			}
			return value;
		}


		public static String OidDisplayName(String name)
		{
			// Scans every OidNames entry in turn; the first key whose value matches through
			// StringHelper.TextEquals is returned.
			System.Collections.IEnumerator keys = DictionaryHelper.GetKeys(Asn1Value.OidNames);
			while (keys.MoveNext())
			{
				String key = (String)keys.Current;
				String mapped = (String)DictionaryHelper.GetValue(Asn1Value.OidNames, key);
				if (StringHelper.TextEquals(name, mapped))
				{
					return key;
				}
			}
			return name;
		}
        // CHECKSTYLE:ON

	}
}
