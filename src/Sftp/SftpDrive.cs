/*
 * Encodes and decodes a set of nested ASN.1 structures. Each class reads itself from an AsnReader
 * in ReadFrom and writes itself to an AsnWriter in WriteTo, and it delegates to the
 * ReadFrom/WriteTo or Decode/Encode of the classes it holds. When reading, an optional element is
 * detected with HasMoreChildren or PeekTag; when writing, a null field leaves that element out.
 * The order of reads in each class must match the order of writes, because the reader consumes
 * elements strictly in sequence.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Security.Principal;
using System.ServiceProcess;

namespace Sftp
{
    /// <summary>
    /// An outer sequence holding an inner sequence of ExtendedBlob entries, followed by an optional
    /// sequence of NamedValueGroup commands.
    /// </summary>
    internal class EntryBlock
    {
        public void ReadFrom(AsnReader reader)
        {
            // The first BeginSequence opens the outer structure, and the second opens the list of
            // entries inside it.
            reader.BeginSequence();
            reader.BeginSequence();
            while (reader.HasMoreChildren())
            {
                ExtendedBlob entry = new ExtendedBlob();
                entry.Decode(reader);
                Entries.Add(entry);
            }
            reader.EndSequence();
            // Once the entry list is closed, any remaining child is taken as the commands
            // sequence. Commands stays null when that child is absent, and WriteTo relies on this
            // to leave the element out.
            if (reader.HasMoreChildren())
            {
                Commands = new System.Collections.Generic.List<NamedValueGroup>();
                reader.BeginSequence();
                NamedValueGroup.DecodeAll(reader, Commands);
                reader.EndSequence();
            }
            reader.EndSequence();
        }
        public void WriteTo(AsnWriter writer)
        {
            writer.BeginSequence();
            writer.BeginSequence();
            for (int i = 0; i < Entries.Count; i++)
            {
                ExtendedBlob entry = Entries[i];
                entry.Encode(writer);
            }
            writer.EndSequence();
            // A null Commands omits the sequence. An empty, non-null list still writes an empty
            // sequence, so a reader sees the element as present.
            if (Commands != null)
            {
                writer.BeginSequence();
                NamedValueGroup.EncodeAll(Commands, writer);
                writer.EndSequence();
            }
            writer.EndSequence();
        }
        public System.Collections.Generic.List<ExtendedBlob> Entries = new System.Collections.Generic.List<ExtendedBlob>();
        public System.Collections.Generic.List<NamedValueGroup> Commands;
    } // EntryBlock

    /// <summary>
    /// Same layout as EntryBlock: an inner sequence of DigestedInfo rules, then an optional
    /// sequence of NamedValueGroup extensions that is null when absent.
    /// </summary>
    internal class RuleBlock
    {
        public void ReadFrom(AsnReader reader)
        {
            reader.BeginSequence();
            reader.BeginSequence();
            while (reader.HasMoreChildren())
            {
                DigestedInfo rule = new DigestedInfo();
                rule.Decode(reader);
                Rules.Add(rule);
            }
            reader.EndSequence();
            // Anything left after the rule list is read as the extensions sequence.
            if (reader.HasMoreChildren())
            {
                Extensions = new System.Collections.Generic.List<NamedValueGroup>();
                reader.BeginSequence();
                NamedValueGroup.DecodeAll(reader, Extensions);
                reader.EndSequence();
            }
            reader.EndSequence();
        }
        public void WriteTo(AsnWriter writer)
        {
            writer.BeginSequence();
            writer.BeginSequence();
            for (int i = 0; i < Rules.Count; i++)
            {
                DigestedInfo rule = Rules[i];
                rule.Encode(writer);
            }
            writer.EndSequence();
            if (Extensions != null)
            {
                writer.BeginSequence();
                NamedValueGroup.EncodeAll(Extensions, writer);
                writer.EndSequence();
            }
            writer.EndSequence();
        }
        public System.Collections.Generic.List<DigestedInfo> Rules = new System.Collections.Generic.List<DigestedInfo>();
        public System.Collections.Generic.List<NamedValueGroup> Extensions;
    } // RuleBlock

    /// <summary>
    /// Declares no members of its own, so its Decode and Encode come from ContentInfo. The separate
    /// type lets EnvelopeHeader hold it as its optional trailing element.
    /// </summary>
    internal class ExtraInfo : ContentInfo
    {
    } // ExtraInfo

    /// <summary>
    /// A sequence holding an integer Version, an optional sequence of UTF-8 labels and an optional
    /// bit string that carries Description.
    /// </summary>
    internal class DescriptorInfo
    {
        public void ReadFrom(AsnReader reader)
        {
            reader.BeginSequence();
            Version = reader.ReadInt32();
            if (reader.HasMoreChildren())
            {
                // Tag 48 is the universal constructed SEQUENCE tag, so labels are read only when
                // the next element is a sequence. Otherwise the labels step is skipped and any
                // remaining element is treated as Description.
                if (reader.PeekTag() == 48)
                {
                    reader.BeginSequence();
                    Labels = new System.Collections.Generic.List<string>();
                    while (reader.HasMoreChildren())
                    {
                        Labels.Add(reader.ReadUtf8String());
                    }
                    reader.EndSequence();
                }
                if (reader.HasMoreChildren())
                {
                    // The bit string's bytes are turned into text by StringHelper.GetString.
                    Description = StringHelper.GetString(reader.ReadBitString());
                }
            }
            reader.EndSequence();
        }
        public void WriteTo(AsnWriter writer)
        {
            writer.BeginSequence();
            writer.WriteInt32(Version);
            // Labels and Description are each written only when non-null, keeping the order
            // Version, labels, description that ReadFrom expects.
            if (Labels != null)
            {
                writer.BeginSequence();
                for (int i = 0; i < Labels.Count; i++)
                {
                    writer.WriteUtf8String(Labels[i]);
                }
                writer.EndSequence();
            }
            if (Description != null)
            {
                writer.WriteBitString(StringHelper.GetUtf8Bytes(Description));
            }
            writer.EndSequence();
        }
        public int Version;
        public System.Collections.Generic.List<string> Labels;
        public string Description;
    } // DescriptorInfo

    /// <summary>
    /// A sequence made of a DescriptorInfo that is always present, followed by an optional
    /// ExtraInfo. Descriptor is initialised non-null, so WriteTo can call it without a check.
    /// </summary>
    internal class EnvelopeHeader
    {
        public void ReadFrom(AsnReader reader)
        {
            reader.BeginSequence();
            Descriptor.ReadFrom(reader);
            // Any element after the descriptor is decoded as ExtraInfo. When there is none, Extra
            // stays null.
            if (reader.HasMoreChildren())
            {
                Extra = new ExtraInfo();
                Extra.Decode(reader);
            }
            reader.EndSequence();
        }
        public void WriteTo(AsnWriter writer)
        {
            writer.BeginSequence();
            Descriptor.WriteTo(writer);
            if (Extra != null)
            {
                Extra.Encode(writer);
            }
            writer.EndSequence();
        }
        public DescriptorInfo Descriptor = new DescriptorInfo();
        public ExtraInfo Extra;
    } // EnvelopeHeader

    /// <summary>
    /// An OID label plus a payload kept as a complete encoded element and written back unchanged.
    /// </summary>
    internal class LabeledBlob
    {
        public void ReadFrom(AsnReader reader)
        {
            // BeginRawData and EndRawData bracket the whole sequence, so Checksum receives
            // whatever EndRawData returns for that span. WriteTo does not write Checksum.
            reader.BeginRawData();
            reader.BeginSequence();
            Label = reader.ReadObjectIdentifier();
            // ReadWholeElement keeps the payload's tag and length as well as its content, which is
            // why WriteTo can emit it with WriteRaw.
            Payload = reader.ReadWholeElement();
            reader.EndSequence();
            Checksum = reader.EndRawData();
        }
        public void WriteTo(AsnWriter writer)
        {
            writer.BeginSequence();
            writer.WriteOid(Label);
            writer.WriteRaw(Payload);
            writer.EndSequence();
        }
        public string Label = "";
        public byte[] Payload = EmptyArrays.NoBytes;
        public byte[] Checksum = EmptyArrays.NoBytes;
    } // LabeledBlob

    /// <summary>
    /// A choice wrapped in a sequence. Context tag [0] (160) holds a list of SingleRequest, [1]
    /// (161) a list of BasicOcspResponse, and [2] (162) a LabeledBlob.
    /// </summary>
    internal class AlternativeSet
    {
        public void ReadFrom(AsnReader reader)
        {
            reader.BeginSequence();
            // An empty sequence leaves all three fields null.
            if (reader.HasMoreChildren())
            {
                int tag = reader.PeekTag();
                // BeginElement and FinishElement bracket the tagged element. If the tag matches
                // none of the branches, the element is passed over and no field is set.
                reader.BeginElement(tag);
                if (tag == 160)
                {
                    reader.BeginSequence();
                    ListAlternatives = new System.Collections.Generic.List<SingleRequest>();
                    while (reader.HasMoreChildren())
                    {
                        SingleRequest request = new SingleRequest();
                        request.ReadFrom(reader);
                        ListAlternatives.Add(request);
                    }
                    reader.EndSequence();
                }
                else if (tag == 161)
                {
                    reader.BeginSequence();
                    SetAlternatives = new System.Collections.Generic.List<BasicOcspResponse>();
                    while (reader.HasMoreChildren())
                    {
                        BasicOcspResponse response = new BasicOcspResponse();
                        response.ReadFrom(reader);
                        SetAlternatives.Add(response);
                    }
                    reader.EndSequence();
                }
                else if (tag == 162)
                {
                    LabeledAlternative = new LabeledBlob();
                    LabeledAlternative.ReadFrom(reader);
                }
                reader.FinishElement();
            }
            reader.EndSequence();
        }
        public void WriteTo(AsnWriter writer)
        {
            writer.BeginSequence();
            // Only one alternative is written, chosen in the order list, set, labeled. For
            // example, when both ListAlternatives and LabeledAlternative are set, only [0] is
            // written. When all three are null, the result is an empty sequence.
            if (ListAlternatives != null)
            {
                writer.BeginElement(160);
                writer.BeginSequence();
                int count = ListAlternatives.Count;
                for (int i = 0; i < count; i++)
                {
                    SingleRequest request = ListAlternatives[i];
                    request.WriteTo(writer);
                }
                writer.EndSequence();
                writer.EndElement();
            }
            else if (SetAlternatives != null)
            {
                writer.BeginElement(161);
                writer.BeginSequence();
                int count = SetAlternatives.Count;
                for (int i = 0; i < count; i++)
                {
                    BasicOcspResponse response = SetAlternatives[i];
                    response.WriteTo(writer);
                }
                writer.EndSequence();
                writer.EndElement();
            }
            else if (LabeledAlternative != null)
            {
                writer.BeginElement(162);
                LabeledAlternative.WriteTo(writer);
                writer.EndElement();
            }
            writer.EndSequence();
        }
        public System.Collections.Generic.List<SingleRequest> ListAlternatives;
        public System.Collections.Generic.List<BasicOcspResponse> SetAlternatives;
        public LabeledBlob LabeledAlternative;
    } // AlternativeSet

    /// <summary>
    /// A text value whose universal tag is kept in ChoiceTag. Tag 30 is a BMPString and tag 12 a
    /// UTF8String; tag 26 is read with ReadUniversalString.
    /// </summary>
    internal class DisplayText
    {
        public void ReadFrom(AsnReader reader)
        {
            // The tag is peeked rather than consumed, so each branch's read call still sees the
            // full element.
            ChoiceTag = reader.PeekTag();

            if (ChoiceTag == 30)
            {
                Text = reader.ReadBmpString();
            }
            else if (ChoiceTag == 12)
            {
                Text = reader.ReadUtf8String();
            }
            else if (ChoiceTag == 26)
            {
                Text = reader.ReadUniversalString();
            }
            else
            {
                // Any other tag stops decoding with a CryptoException carrying code 446 and the
                // tag value.
                throw new CryptoException(446, "Unsupported DisplayText choice " + ChoiceTag);
            }
        }
        public void WriteTo(AsnWriter writer)
        {
            // A new instance has ChoiceTag 0. It therefore takes the final branch, writing an
            // element tagged 0 that holds StringHelper.GetBytes(Text), until ChoiceTag is set.
            if (ChoiceTag == 30)
            {
                writer.WriteBmpString(Text);
            }
            else if (ChoiceTag == 12)
            {
                writer.WriteUtf8String(Text);
            }
            else if (ChoiceTag == 26)
            {
                writer.WriteVisibleString(Text);
            }
            else
            {
                writer.WriteElement(ChoiceTag, StringHelper.GetBytes(Text));
            }
        }
        public int ChoiceTag;
        public string Text = "";
    } // DisplayText

    /// <summary>
    /// A sequence of a DisplayText followed by a sequence of byte chunks.
    /// </summary>
    internal class DisplayRecord
    {
        public void ReadFrom(AsnReader reader)
        {
            reader.BeginSequence();
            Display.ReadFrom(reader);
            reader.BeginSequence();
            while (reader.HasMoreChildren())
            {
                // ReadValueBytes takes each chunk's content bytes. WriteTo writes every chunk back
                // with WriteIntegerBytes.
                Chunks.Add(reader.ReadValueBytes());
            }
            reader.EndSequence();
            reader.EndSequence();
        }
        public void WriteTo(AsnWriter writer)
        {
            writer.BeginSequence();
            Display.WriteTo(writer);
            writer.BeginSequence();
            for (int i = 0; i < Chunks.Count; i++)
            {
                byte[] chunk = Chunks[i];
                writer.WriteIntegerBytes(chunk);
            }
            writer.EndSequence();
            writer.EndSequence();
        }
        public DisplayText Display = new DisplayText();
        public System.Collections.Generic.List<byte[]> Chunks = new System.Collections.Generic.List<byte[]>();
    } // DisplayRecord

    /// <summary>
    /// A sequence that may hold a DisplayRecord, a DisplayText, both in that order, or neither.
    /// </summary>
    internal class DisplayEnvelope
    {
        public void ReadFrom(AsnReader reader)
        {
            reader.BeginSequence();
            if (reader.HasMoreChildren())
            {
                // A record is read only when the next tag is 48 (SEQUENCE). DisplayText's accepted
                // tags are 30, 12 and 26, so a sequence here can only be the record.
                if (reader.PeekTag() == 48)
                {
                    Record = new DisplayRecord();
                    Record.ReadFrom(reader);
                }
                // Whatever follows is read as DisplayText, which throws if its tag is not one of
                // the three it accepts.
                if (reader.HasMoreChildren())
                {
                    TextChoice = new DisplayText();
                    TextChoice.ReadFrom(reader);
                }
            }
            reader.EndSequence();
        }
        public void WriteTo(AsnWriter writer)
        {
            writer.BeginSequence();
            if (Record != null)
            {
                Record.WriteTo(writer);
            }
            if (TextChoice != null)
            {
                TextChoice.WriteTo(writer);
            }
            writer.EndSequence();
        }
        public DisplayRecord Record;
        public DisplayText TextChoice;
    } // DisplayEnvelope

    /// <summary>
    /// An OID key with its value kept as a whole encoded element, so WriteRaw can return it exactly
    /// as read.
    /// </summary>
    internal class KeyValue
    {
        public void ReadFrom(AsnReader reader)
        {
            reader.BeginSequence();
            Key = reader.ReadObjectIdentifier();
            Value = reader.ReadWholeElement();
            reader.EndSequence();
        }
        public void WriteTo(AsnWriter writer)
        {
            writer.BeginSequence();
            writer.WriteOid(Key);
            writer.WriteRaw(Value);
            writer.EndSequence();
        }
        public string Key = "";
        public byte[] Value = EmptyArrays.NoBytes;
    } // KeyValue

    /// <summary>
    /// An AlgorithmIdentifier header followed by an octet string whose content bytes are kept in
    /// Nonce.
    /// </summary>
    internal class NonceBlock
    {
        public void ReadFrom(AsnReader reader)
        {
            reader.BeginSequence();
            Header.ReadFrom(reader);
            Nonce = reader.ReadValueBytes();
            reader.EndSequence();
        }
        public void WriteTo(AsnWriter writer)
        {
            writer.BeginSequence();
            Header.WriteTo(writer);

            // Writes Nonce as an octet string, mirroring the content bytes that ReadFrom takes
            // with ReadValueBytes.
            writer.WriteOctetString(Nonce);

            writer.EndSequence();
        }
        public AlgorithmIdentifier Header = new AlgorithmIdentifier();
        public byte[] Nonce = EmptyArrays.NoBytes;
    } // NonceBlock

    /// <summary>
    /// An OID title, a NonceBlock, then an optional sequence of KeyValue pairs.
    /// </summary>
    internal class NamedPairSet
    {
        public void ReadFrom(AsnReader reader)
        {
            reader.BeginSequence();
            Title = reader.ReadObjectIdentifier();
            Nonce.ReadFrom(reader);
            // Pairs is created only when a trailing element exists, so a null Pairs means the
            // sequence was absent. An empty list means the sequence was present but held no pairs.
            if (reader.HasMoreChildren())
            {
                Pairs = new System.Collections.Generic.List<KeyValue>();
                reader.BeginSequence();
                while (reader.HasMoreChildren())
                {
                    KeyValue pair = new KeyValue();
                    pair.ReadFrom(reader);
                    Pairs.Add(pair);
                }
                reader.EndSequence();
            }
            reader.EndSequence();
        }
        public void WriteTo(AsnWriter writer)
        {
            writer.BeginSequence();
            writer.WriteOid(Title);
            Nonce.WriteTo(writer);
            if (Pairs != null)
            {
                writer.BeginSequence();
                for (int i = 0; i < Pairs.Count; i++)
                {
                    KeyValue pair = Pairs[i];
                    pair.WriteTo(writer);
                }
                writer.EndSequence();
            }
            writer.EndSequence();
        }
        public string Title = "";
        public NonceBlock Nonce = new NonceBlock();
        public System.Collections.Generic.List<KeyValue> Pairs;
    } // NamedPairSet

    /// <summary>
    /// Either an ASN.1 NULL (universal tag 5) or a NamedPairSet.
    /// </summary>
    internal class OptionalContent
    {
        public void ReadFrom(AsnReader reader)
        {
            if (reader.PeekTag() == 5)
            {
                reader.ReadNull();
                // NullValue is set to an empty array to record that a NULL was read. WriteTo does
                // not look at it and chooses only by whether Content is null.
                NullValue = EmptyArrays.NoBytes;
            }
            else
            {
                Content = new NamedPairSet();
                Content.ReadFrom(reader);
            }
        }
        public void WriteTo(AsnWriter writer)
        {
            // When Content is null, a NULL is written, including on a new instance that was never
            // read.
            if (Content != null)
            {
                Content.WriteTo(writer);
            }
            else
            {
                writer.WriteNull();
            }
        }
        public NamedPairSet Content;
        public byte[] NullValue;
    } // OptionalContent

    /// <summary>
    /// A sequence of optional fields under context tags [0]–[3] (160–163). They may arrive in any
    /// order, and a repeated tag overwrites the earlier value.
    /// </summary>
    internal class TaggedRecord
    {
        public void ReadFrom(AsnReader reader)
        {
            reader.BeginSequence();
            while (reader.HasMoreChildren())
            {
                int tag = reader.PeekTag();
                // Each tagged wrapper is opened before the switch and closed by FinishElement
                // after it, so an unknown tag falls to default and is skipped.
                reader.BeginElement(tag);
                switch (tag)
                {
                    case 160:
                        First = new AlgorithmIdentifier();
                        First.ReadFrom(reader);
                        break;
                    case 161:
                        Second = new AlgorithmIdentifier();
                        Second.ReadFrom(reader);
                        break;
                    case 162:
                        Status = reader.ReadInt32();
                        break;
                    case 163:
                        Data = reader.ReadValueBytes();
                        break;
                    default:
                        break;
                };
                reader.FinishElement();
            }
            reader.EndSequence();
        }
        public void WriteTo(AsnWriter writer)
        {
            writer.BeginSequence();
            if (First != null)
            {
                writer.BeginElement(160);
                First.WriteTo(writer);
                writer.EndElement();
            }
            if (Second != null)
            {
                writer.BeginElement(161);
                Second.WriteTo(writer);
                writer.EndElement();
            }
            // Status is left out when it equals its initial value 0x14. On reading, a record
            // without [2] keeps 0x14 from the field initialiser, so that value survives a round
            // trip. For example, Status 0x14 writes nothing and reads back as 0x14.
            if (Status != 0x14)
            {
                writer.BeginElement(162);
                writer.WriteInt32(Status);
                writer.EndElement();
            }
            if (Data != null)
            {
                writer.BeginElement(163);
                // Data is written inside [3] as an element with universal tag 2 (INTEGER) whose
                // content is the raw bytes. ReadFrom recovers those content bytes with
                // ReadValueBytes.
                writer.WriteElement(2, Data);
                writer.EndElement();
            }
            writer.EndSequence();
        }
        public AlgorithmIdentifier First;
        public AlgorithmIdentifier Second;
        public int Status = 0x14;
        public byte[] Data;
    } // TaggedRecord
} // namespace Sftp
