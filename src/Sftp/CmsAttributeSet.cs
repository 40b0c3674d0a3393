/*
 * Keeps an ordered list of CmsAttribute objects and encodes them as one element. Its tag defaults
 * to 49, a universal SET, but callers can switch it to a context tag such as 161. Attributes
 * arrive through Decode, through AddValue and AddAttribute, or through a two-step build:
 * BeginAttribute returns a fresh writer for the caller to fill, and CommitAttribute turns that
 * writer's bytes into the attribute's single value. Only one pending attribute exists at a time,
 * so a second BeginAttribute before a commit discards the first. Duplicate OIDs are allowed, and
 * FindByOid returns the first match.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Sftp
{
    internal class CmsAttributeSet
    {
        public CmsAttributeSet()
            : this(49)
        {
        }

        public CmsAttributeSet(int tag)
        {
            this.Tag = tag;
        }

        public void Decode(AsnReader reader)
        {
            // Clearing first makes Decode replace the contents instead of appending to them.
            this.attributes.Clear();
            reader.BeginElement(Tag);
            while (reader.HasMoreChildren())
            {
                CmsAttribute attribute = new CmsAttribute();
                attribute.Decode(reader);
                this.attributes.Add(attribute);
            }
            reader.FinishElement();
        }

        public void Encode(AsnWriter writer)
        {
            writer.BeginElement(Tag);
            for (int i = 0; i < attributes.Count; i++)
            {
                CmsAttribute attribute = attributes[i];
                attribute.Encode(writer);
            }
            writer.EndElement();
        }

        /// <summary>
        /// Returns the object to its freshly constructed state, including the default SET tag, and
        /// drops any attribute that was started but not committed.
        /// </summary>
        public void Reset()
        {
            attributes.Clear();
            Tag = 49;
            pendingWriter = null;
            pendingAttribute = null;
        }

        public int GetCount()
        {
            return this.attributes.Count;
        }

        public CmsAttribute GetAt(int index)
        {
            return this.attributes[index];
        }

        /// <summary>
        /// Searches linearly in insertion order and returns null when nothing matches.
        /// </summary>
        public CmsAttribute FindByOid(string oid)
        {
            int count = this.attributes.Count;
            for (int i = 0; i < count; i++)
            {
                CmsAttribute attribute = this.attributes[i];
                if (attribute.Oid.Equals(oid))
                {
                    return attribute;
                }
            }
            return null;
        }

        public bool ContainsOid(string oid)
        {
            return this.FindByOid(oid) != null;
        }

        /// <summary>
        /// Creates a new attribute each time, so adding the same OID twice yields two separate
        /// attributes rather than two values in one attribute.
        /// </summary>
        public void AddValue(string oid, byte[] value)
        {
            CmsAttribute attribute = new CmsAttribute();
            attribute.Oid = oid;
            attribute.Values.Add(value);
            this.attributes.Add(attribute);
        }

        public void AddAttribute(CmsAttribute attribute)
        {
            this.attributes.Add(attribute);
        }

        /// <summary>
        /// Copies the list of references, not the attributes themselves. Later edits to a shared
        /// CmsAttribute show up in both sets, but adding or removing entries in one set does not
        /// affect the other.
        /// </summary>
        public void CopyFrom(CmsAttributeSet other)
        {
            Tag = other.Tag;
            attributes.Clear();
            attributes.AddRange(other.attributes);
        }

        public AsnWriter BeginAttribute(string oid)
        {
            pendingAttribute = new CmsAttribute();
            pendingAttribute.Oid = oid;
            pendingWriter = new AsnWriter();
            return pendingWriter;
        }

        /// <summary>
        /// Does nothing unless BeginAttribute was called since the last commit or Reset. The
        /// pending fields are cleared afterwards so a repeated call cannot add the same attribute
        /// twice.
        /// </summary>
        public void CommitAttribute()
        {
            if (pendingWriter != null && pendingAttribute != null)
            {
                pendingAttribute.Values.Add(pendingWriter.GetBytes());
                attributes.Add(pendingAttribute);
                pendingWriter = null;
                pendingAttribute = null;
            }
        }

        public byte[] ToBytes()
        {
            AsnWriter writer = new AsnWriter();
            this.Encode(writer);
            return writer.GetBytes();
        }

        private AsnWriter pendingWriter;
        private CmsAttribute pendingAttribute;

        private List<CmsAttribute> attributes = new List<CmsAttribute>();
        public int Tag = 49;
    }
}
