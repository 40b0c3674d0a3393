/*
 * Decodes and encodes a signer record in this order: version, a digest OID, a
 * SignatureAlgorithmInfo, an integer-tagged value and a generalized-time string. These are
 * followed by optional trailing parts, each recognised by tag: SignerOptions (48), a boolean (1),
 * another integer-tagged value (2), a GeneralName inside [0] (160) and a list of Extension2 items
 * under [1] (161). Each trailing part is checked only after the ones before it, so they must
 * appear in that order. EncapContentInfo parses one of these records from inside its octet string.
 */
using System;
using System.Collections.Generic;

namespace Sftp
{
    internal class SignerInfo
    {
        public void Decode(AsnReader reader)
        {
            reader.BeginSequence();
            this.Version = reader.ReadInt32();
            this.DigestOid = reader.ReadObjectIdentifier();
            this.SignatureAlgorithm.Decode(reader);
            this.Signature = reader.ReadValueBytes();
            // The time string is required, unlike the parts that follow.
            this.Identifier = reader.ReadGeneralizedTimeString();
            if (reader.HasMoreChildren())
            {
                if (reader.PeekTag() == 48)
                {
                    this.Options = new SignerOptions();
                    this.Options.Decode(reader);
                }
                // HasMoreChildren is checked again before each part because an earlier optional
                // part may have used up the last child.
                if (reader.HasMoreChildren() && reader.PeekTag() == 1)
                {
                    this.Flag = reader.ReadBoolean();
                }
                if (reader.HasMoreChildren() && reader.PeekTag() == 2)
                {
                    this.KeyId = reader.ReadValueBytes();
                }
                if (reader.HasMoreChildren() && reader.PeekTag() == 160)
                {
                    reader.BeginElement(160);
                    this.Attributes = new GeneralName();
                    this.Attributes.ReadFrom(reader);
                    reader.FinishElement();
                }
                if (reader.HasMoreChildren() && reader.PeekTag() == 161)
                {
                    this.ContextItems = new List<Extension2>();
                    Extension2.ReadSequenceTagged(reader, 161, this.ContextItems);
                }
            }
            reader.EndSequence();
        }

        public void Encode(AsnWriter writer)
        {
            writer.BeginSequence();
            writer.WriteInt32(this.Version);
            writer.WriteOid(this.DigestOid);
            this.SignatureAlgorithm.Encode(writer);
            // Tag 2 is the INTEGER tag, so Signature, like KeyId below, is written as an integer's
            // content.
            writer.WriteElement(2, this.Signature);
            writer.WriteGeneralizedTime(this.Identifier);
            if (this.Options != null)
            {
                this.Options.Encode(writer);
            }
            // The boolean is written only when true, so a decoded explicit false is dropped on
            // encode; an absent flag and a false flag read back the same.
            if (this.Flag)
            {
                writer.WriteBoolean(this.Flag);
            }
            if (this.KeyId != null)
            {
                writer.WriteElement(2, this.KeyId);
            }
            if (this.Attributes != null)
            {
                writer.BeginElement(160);
                this.Attributes.WriteTo(writer);
                writer.EndElement();
            }
            if (this.ContextItems != null)
            {
                Extension2.WriteSequenceTagged(this.ContextItems, 161, writer);
            }
            writer.EndSequence();
        }

        /// <summary>
        /// Version starts at 1 for newly built records, and Decode overwrites it.
        /// </summary>
        public int Version = 1;
        public string DigestOid = "";
        public SignatureAlgorithmInfo SignatureAlgorithm = new SignatureAlgorithmInfo();
        public byte[] Signature = ConnectionDefaults.NoBytes;
        public string Identifier = "";
        public SignerOptions Options;
        public bool Flag;
        public byte[] KeyId;
        public GeneralName Attributes;
        public List<Extension2> ContextItems;
    }
}
