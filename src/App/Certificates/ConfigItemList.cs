/*
 * Exposes an inner non-generic IList of IConfigSource objects as a list of ConfigItem, through
 * both the generic and the non-generic list interfaces. Stored values are sources: ToInner takes
 * the source out of a ConfigItem before writing, and ToOuter wraps a source in a new ConfigItem
 * when reading. Null stays null in both directions. A read-only flag set at construction blocks
 * every mutator with NotSupportedException but leaves reads, searches and copies working.
 * Enumerators receive Wrap and convert elements as they are read.
 */
using System;
using System.Collections;
using Sftp;
using Collections;
using System.Collections.Generic;

namespace App.Certificates
{
    public sealed class ConfigItemList : ICloneable, IList<ConfigItem>, ICollection<ConfigItem>, IEnumerable<ConfigItem>, IList, ICollection, IEnumerable
    {
        /// <summary>
        /// Supplied and still referenced by the caller, so both see the same contents. Items added
        /// here are stored as IConfigSource, not as ConfigItem.
        /// </summary>
        private IList _items;
        /// <summary>
        /// Fixed at construction; checked by each mutator.
        /// </summary>
        private bool _readOnly;

        internal ConfigItemList(IList items, bool readOnly)
        {
            _items = items;
            _readOnly = readOnly;
        }

        public void Add(ConfigItem value)
        {
            if (_readOnly)
            {
                throw new NotSupportedException("Operation prohibited: list is read-only.");
            }

            _items.Add(ToInner(value));
        }

        public bool Contains(ConfigItem value)
        {
            // Matching runs on the source from GetSource, using the inner list's equality, not on
            // the ConfigItem wrapper.
            return _items.Contains(ToInner(value));
        }

        public int IndexOf(ConfigItem value)
        {
            return _items.IndexOf(ToInner(value));
        }

        public void Insert(int index, ConfigItem value)
        {
            if (_readOnly)
            {
                throw new NotSupportedException("Operation prohibited: list is read-only.");
            }

            _items.Insert(index, ToInner(value));
        }

        public bool Remove(ConfigItem value)
        {
            if (_readOnly)
            {
                throw new NotSupportedException("Operation prohibited: list is read-only.");
            }

            // The membership test comes first because IList.Remove is void and would not say
            // whether an item was present.
            bool found = _items.Contains(ToInner(value));
            _items.Remove(ToInner(value));
            return found;
        }

        public void CopyTo(ConfigItem[] array, int index)
        {
            // Elements from the generic enumerator are already ConfigItems, and Wrap leaves those
            // unchanged, so the extra ToOuter is harmless.
            IEnumerator enumerator = GetEnumerator();
            // The loop ends when the array is full, so extra elements are silently not copied.
            while (enumerator.MoveNext() && (index < array.Length))
            {
                array.SetValue((ConfigItem)ToOuter(enumerator.Current), index++);
            }
        }

        public IEnumerator<ConfigItem> GetEnumerator()
        {
            return new ConfigItemEnumerator(_items.GetEnumerator(), new Converter(Wrap));
        }

        /// <summary>
        /// Objects that are neither IConfigSource nor ConfigItem fail the cast in Unwrap with
        /// InvalidCastException.
        /// </summary>
        public int Add(object value)
        {
            if (_readOnly)
            {
                throw new NotSupportedException("Operation prohibited: list is read-only.");
            }

            return _items.Add(ToInner(value));
        }

        public bool Contains(object value)
        {
            return _items.Contains(ToInner(value));
        }

        public int IndexOf(object value)
        {
            return _items.IndexOf(ToInner(value));
        }

        public void Insert(int index, object value)
        {
            if (_readOnly)
            {
                throw new NotSupportedException("Operation prohibited: list is read-only.");
            }

            _items.Insert(index, ToInner(value));
        }

        object IList.this[int index]
        {
            get
            {
                return ToOuter(_items[index]);
            }

            set
            {
                if (_readOnly)
                {
                    throw new NotSupportedException("Operation prohibited: list is read-only.");
                }

                _items[index] = ToInner(value);
            }
        }

        public void Remove(object value)
        {
            if (_readOnly)
            {
                throw new NotSupportedException("Operation prohibited: list is read-only.");
            }

            _items.Remove(ToInner(value));
        }

        public void CopyTo(Array array, int index)
        {
            // Reads the inner list directly and wraps each source here instead of using the typed
            // enumerator.
            IEnumerator enumerator = _items.GetEnumerator();
            while (enumerator.MoveNext() && (index < array.Length))
            {
                array.SetValue(ToOuter(enumerator.Current), index++);
            }
        }

        /// <summary>
        /// Returns a ConfigItem unchanged; anything else must be an IConfigSource and gets a new
        /// ConfigItem, so two reads of one slot give two distinct wrappers.
        /// </summary>
        private static object Wrap(object item)
        {
            if (item is ConfigItem)
            {
                return item;
            }

            return new ConfigItem((IConfigSource)item);
        }

        /// <summary>
        /// Inverse of Wrap: sources pass through, and a ConfigItem hands back its source.
        /// </summary>
        private static object Unwrap(object item)
        {
            if (item is IConfigSource)
            {
                return item;
            }

            return ((ConfigItem)item).GetSource();
        }

        /// <summary>
        /// Null handling is kept out of Wrap because enumerators call Wrap directly after doing
        /// their own null check.
        /// </summary>
        private object ToOuter(object item)
        {
            if (item == null)
            {
                return null;
            }

            return Wrap(item);
        }

        private object ToInner(object item)
        {
            if (item == null)
            {
                return null;
            }

            return Unwrap(item);
        }

        public int Count
        {
            get
            {
                return _items.Count;
            }
        }

        public bool IsSynchronized
        {
            get
            {
                return _items.IsSynchronized;
            }
        }

        public object SyncRoot
        {
            get
            {
                return _items.SyncRoot;
            }
        }

        /// <summary>
        /// Adds clones after the existing items; a read-only target throws on the first Add, while
        /// an empty source changes nothing.
        /// </summary>
        public void CopyFrom(ConfigItemList source)
        {
            foreach (ConfigItem item in source)
            {
                this.Add((ConfigItem)item.Clone());
            }
        }

        public void Clear()
        {
            if (_readOnly)
            {
                throw new NotSupportedException("Operation prohibited: list is read-only.");
            }

            _items.Clear();
        }

        /// <summary>
        /// Forwarded from the inner list, unrelated to the read-only flag.
        /// </summary>
        public bool IsFixedSize
        {
            get
            {
                return _items.IsFixedSize;
            }
        }

        /// <summary>
        /// Reflects only the constructor flag.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return _readOnly;
            }
        }

        public void RemoveAt(int index)
        {
            if (_readOnly)
            {
                throw new NotSupportedException("Operation prohibited: list is read-only.");
            }

            _items.RemoveAt(index);
        }

        public ConfigItem this[int index]
        {
            get
            {
                // A new ConfigItem is built on each read, so hold on to the result when the same
                // object is needed again.
                return (ConfigItem)ToOuter(_items[index]);
            }

            set
            {
                if (_readOnly)
                {
                    throw new NotSupportedException("Operation prohibited: list is read-only.");
                }

                _items[index] = ToInner(value);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            // Uses ConvertingEnumerator with Wrap for the non-generic path.
            return new ConvertingEnumerator(_items.GetEnumerator(), new Converter(Wrap));
        }

        /// <summary>
        /// Builds a new ArrayList of sources by cloning each wrapped item and unwrapping the clone,
        /// and keeps the read-only flag; the inner list is not shared with the copy.
        /// </summary>
        public object Clone()
        {
            ArrayList copy = new ArrayList();
            for (int i = 0; i < this.Count; i++)
            {
                copy.Add(ToInner(this[i].Clone()));
            }
            return new ConfigItemList(copy, _readOnly);
        }
    }
}
