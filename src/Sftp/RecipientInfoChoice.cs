/*
 * Holds one recipient entry chosen by its tag. A plain sequence (48) becomes KeyEncryptionInfo,
 * and context tags 161 through 164 map in turn to KeyTransportEnvelope, KeyHandleEnvelope,
 * VersionedEnvelope and TaggedOidValue. Decode sets at most one field. Encode writes the first
 * non-null field in the same order and under the same tag it was read with, so a decoded entry
 * re-encodes in its original form.
 */
namespace Sftp
{
    internal class RecipientInfoChoice
    {
        public void Decode(AsnReader reader)
        {
            // With no children left the entry stays empty; EnvelopedData calls Decode only while
            // children remain.
            if (!reader.HasMoreChildren())
            {
                return;
            }
            int tag = reader.PeekTag();
            if (tag == 48)
            {
                this.KeyTransport = new KeyEncryptionInfo();
                this.KeyTransport.Decode(reader);
                return;
            }
            if (tag == 161)
            {
                this.KeyAgreement = new KeyTransportEnvelope();
                this.KeyAgreement.DecodeTagged(reader, 161);
                return;
            }
            if (tag == 162)
            {
                this.KeyHandle = new KeyHandleEnvelope();
                this.KeyHandle.DecodeTagged(reader, 162);
                return;
            }
            if (tag == 163)
            {
                this.Envelope = new VersionedEnvelope();
                this.Envelope.DecodeTagged(reader, 163);
                return;
            }
            // Any other tag, including 160, sets no field and reads nothing.
            if (tag == 164)
            {
                this.TaggedOid = new TaggedOidValue();
                this.TaggedOid.DecodeTagged(reader, 164);
            }
        }

        /// <summary>
        /// With no field set, nothing is written.
        /// </summary>
        public void Encode(AsnWriter writer)
        {
            if (this.KeyTransport != null)
            {
                this.KeyTransport.Encode(writer);
                return;
            }
            if (this.KeyAgreement != null)
            {
                this.KeyAgreement.EncodeTagged(writer, 161);
                return;
            }
            if (this.KeyHandle != null)
            {
                this.KeyHandle.EncodeTagged(writer, 162);
                return;
            }
            if (this.Envelope != null)
            {
                this.Envelope.EncodeTagged(writer, 163);
                return;
            }
            if (this.TaggedOid != null)
            {
                this.TaggedOid.EncodeTagged(writer, 164);
            }
        }

        public KeyEncryptionInfo KeyTransport;
        public KeyTransportEnvelope KeyAgreement;
        public KeyHandleEnvelope KeyHandle;
        public VersionedEnvelope Envelope;
        public TaggedOidValue TaggedOid;
    }
}
