/*
 * Decodes and encodes an enveloped structure in a fixed order: version, an optional [0] (160)
 * certificate and revocation block, a SET of recipient choices, the content, and optional [1]
 * (161) unprotected attributes. Each optional part is recognised by peeking its tag on decode and
 * is written only when its field is non-null on encode. RecipientInfos is appended to rather than
 * cleared, so decoding twice into one instance accumulates recipients.
 */
using System;
using System.Collections.Generic;

namespace Sftp
{
    internal class EnvelopedData
    {
        public void Decode(AsnReader reader)
        {
            reader.BeginSequence();
            this.Version = reader.ReadInt32();
            int tag = reader.PeekTag();
            if (tag == 160)
            {
                this.Revocation = new CertificateRevocationSet();
                this.Revocation.DecodeTagged(reader, tag);
            }
            reader.BeginSet();
            while (reader.HasMoreChildren())
            {
                RecipientInfoChoice recipient = new RecipientInfoChoice();
                recipient.Decode(reader);
                this.RecipientInfos.Add(recipient);
            }
            reader.EndSet();
            this.Content.Decode(reader);
            if (reader.HasMoreChildren())
            {
                tag = reader.PeekTag();
                if (tag == 161)
                {
                    this.UnprotectedAttributes = new CmsAttributeSet();
                    // The attribute set's tag defaults to SET (49), so the peeked tag must be
                    // stored before Decode is called or the element would not match.
                    this.UnprotectedAttributes.Tag = tag;
                    this.UnprotectedAttributes.Decode(reader);
                }
            }
            reader.EndSequence();
        }

        public void Encode(AsnWriter writer)
        {
            writer.BeginSequence();
            writer.WriteInt32(this.Version);
            if (this.Revocation != null)
            {
                this.Revocation.EncodeTagged(writer, 160);
            }
            writer.BeginSet();
            for (int i = 0; i < this.RecipientInfos.Count; i++)
            {
                RecipientInfoChoice recipient = this.RecipientInfos[i];
                recipient.Encode(writer);
            }
            writer.EndSet();
            this.Content.Encode(writer);
            if (this.UnprotectedAttributes != null)
            {
                // Forces the [1] tag on encode as well, so an attribute set built with the default
                // tag still ends up in the right place.
                this.UnprotectedAttributes.Tag = 161;
                this.UnprotectedAttributes.Encode(writer);
            }
            writer.EndSequence();
        }

        public int Version;
        public List<RecipientInfoChoice> RecipientInfos = new List<RecipientInfoChoice>();
        public DigestInfo Content = new DigestInfo();
        public CertificateRevocationSet Revocation;
        public CmsAttributeSet UnprotectedAttributes;
    }
}
