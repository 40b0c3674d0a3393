/*
 * Holds a content-type OID and optional content inside explicit [0] (160). For the type
 * 1.2.840.113549.1.9.16.1.4, the inner octet string is parsed in place as a SignerInfo, and its
 * raw bytes are also captured into Content. Any other type keeps only the bytes.
 */
using System;

namespace Sftp
{
    internal class EncapContentInfo
    {
        public void Decode(AsnReader reader)
        {
            reader.BeginSequence();
            this.ContentType = reader.ReadObjectIdentifier();
            if (reader.HasMoreChildren())
            {
                reader.BeginElement(160);
                if (this.ContentType.Equals("1.2.840.113549.1.9.16.1.4"))
                {
                    reader.BeginElement(4);
                    // BeginRawData and EndRawData bracket the SignerInfo decode so that Content
                    // receives exactly the bytes that were parsed.
                    reader.BeginRawData();
                    this.NestedSignerInfo = new SignerInfo();
                    this.NestedSignerInfo.Decode(reader);
                    this.Content = reader.EndRawData();
                    reader.FinishElement();
                }
                else
                {
                    this.Content = reader.ReadValueBytes();
                }
                reader.FinishElement();
            }
            reader.EndSequence();
        }

        public void Encode(AsnWriter writer)
        {
            writer.BeginSequence();
            writer.WriteOid(this.ContentType);
            // Content takes precedence over NestedSignerInfo. A decoded value of the nested type
            // has both fields set, so it is written back from Content rather than by re-encoding
            // the SignerInfo. With neither field set, only the OID is written.
            if (this.Content != null)
            {
                writer.BeginElement(160);
                writer.WriteOctetString(this.Content);
                writer.EndElement();
            }
            else if (this.NestedSignerInfo != null)
            {
                writer.BeginElement(160);
                writer.BeginElement(4);
                this.NestedSignerInfo.Encode(writer);
                writer.EndElement();
                writer.EndElement();
            }
            writer.EndSequence();
        }

        public string ContentType = "";
        public byte[] Content;
        public SignerInfo NestedSignerInfo;
    }
}
