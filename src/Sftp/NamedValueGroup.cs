/*
 * Reads and writes a sequence of a type OID and an optional nested sequence of NamedValue items. A
 * null Items means the nested sequence is absent, while an empty list writes an empty sequence, so
 * the two cases stay distinct. DecodeAll and EncodeAll handle a run of groups placed directly in a
 * container that is already open; the caller opens and closes that container around them.
 */
using System;
using System.Collections.Generic;

namespace Sftp
{
    internal class NamedValueGroup
    {
        public void Decode(AsnReader reader)
        {
            reader.BeginSequence();
            this.Type = reader.ReadObjectIdentifier();
            if (reader.HasMoreChildren())
            {
                this.Items = new List<NamedValue>();
                reader.BeginSequence();
                while (reader.HasMoreChildren())
                {
                    NamedValue item = new NamedValue();
                    item.Decode(reader);
                    this.Items.Add(item);
                }
                reader.EndSequence();
            }
            reader.EndSequence();
        }

        public void Encode(AsnWriter writer)
        {
            writer.BeginSequence();
            writer.WriteOid(this.Type);
            if (this.Items != null)
            {
                writer.BeginSequence();
                for (int i = 0; i < this.Items.Count; i++)
                {
                    NamedValue item = this.Items[i];
                    item.Encode(writer);
                }
                writer.EndSequence();
            }
            writer.EndSequence();
        }

        /// <summary>
        /// Reads groups until the current container has no children left and appends them to the
        /// caller's list without clearing it.
        /// </summary>
        public static void DecodeAll(AsnReader reader, List<NamedValueGroup> groups)
        {
            while (reader.HasMoreChildren())
            {
                NamedValueGroup group = new NamedValueGroup();
                group.Decode(reader);
                groups.Add(group);
            }
        }

        /// <summary>
        /// Writes groups in list order and adds no wrapper of its own.
        /// </summary>
        public static void EncodeAll(List<NamedValueGroup> groups, AsnWriter writer)
        {
            for (int i = 0; i < groups.Count; i++)
            {
                NamedValueGroup group = groups[i];
                group.Encode(writer);
            }
        }

        public string Type = "";
        public List<NamedValue> Items;
    }
}
