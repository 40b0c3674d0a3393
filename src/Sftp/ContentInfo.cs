/*
 * Wraps a content-type OID and an explicit [0] (160) element whose body is either SignedData or
 * EnvelopedData. Decode picks the body from the OID, using the standard CMS identifiers for
 * signed-data and enveloped-data, and rejects any other type with CryptoException 446. Encode
 * picks the body from whichever field is set and does not check that ContentType agrees with it.
 */
using System;

namespace Sftp
{
    internal class ContentInfo
    {
        public void Decode(AsnReader reader)
        {
            reader.BeginSequence();
            this.ContentType = reader.ReadObjectIdentifier();
            reader.BeginElement(160);
            if (this.ContentType.Equals("1.2.840.113549.1.7.2"))
            {
                this.Signed = new SignedData();
                this.Signed.Decode(reader);
            }
            else
            {
                if (!this.ContentType.Equals("1.2.840.113549.1.7.3"))
                {
                    throw new CryptoException(446, "Unsupported ContentInfo.contentType " + this.ContentType);
                }
                this.Enveloped = new EnvelopedData();
                this.Enveloped.Decode(reader);
            }
            reader.FinishElement();
            reader.EndSequence();
        }

        public void Encode(AsnWriter writer)
        {
            writer.BeginSequence();
            writer.WriteOid(this.ContentType);
            // Signed wins when both bodies are set. Enveloped is used only when Signed is null,
            // and having neither set raises error 445.
            if (this.Signed != null)
            {
                writer.BeginElement(160);
                this.Signed.Encode(writer);
                writer.EndElement();
            }
            else
            {
                if (this.Enveloped == null)
                {
                    throw new CryptoException(445, "SignedData must be specified.");
                }
                writer.BeginElement(160);
                this.Enveloped.Encode(writer);
                writer.EndElement();
            }
            writer.EndSequence();
        }

        public string ContentType = "";
        public SignedData Signed;
        public EnvelopedData Enveloped;
    }
}
