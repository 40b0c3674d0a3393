/*
 * Presents an inner non-generic IList of certificate handles as a list of Certificate objects,
 * through both the generic and the non-generic list interfaces. Writes go through ToInner, which
 * turns a Certificate into its handle before storing it. Reads go through ToOuter, which wraps a
 * stored handle in a new Certificate. Null stays null in both directions. Every mutating member
 * checks the read-only flag fixed at construction and throws NotSupportedException, while lookups,
 * counts and copies stay available. Enumerators receive Wrap as their converter, so elements are
 * wrapped only as they are read.
 */
using System;
using System.Collections;
using Sftp;
using Collections;
using System.Collections.Generic;

namespace App.Certificates
{
    public sealed class CertificateList : ICloneable, IList<Certificate>, ICollection<Certificate>, IEnumerable<Certificate>, IList, ICollection, IEnumerable
    {
        /// <summary>
        /// The caller that builds the list supplies this list and keeps its reference, so changes
        /// made on either side are seen by both. Items added through this class are stored as
        /// handles, not as Certificate wrappers.
        /// </summary>
        private IList _items;
        /// <summary>
        /// Set only by the constructor. Every mutator checks it before it touches the inner list.
        /// </summary>
        private bool _readOnly;

        internal CertificateList(IList items, bool readOnly)
        {
            _items = items;
            _readOnly = readOnly;
        }

        public void Add(Certificate value)
        {
            if (_readOnly)
            {
                throw new NotSupportedException("Operation prohibited: list is read-only.");
            }

            _items.Add(ToInner(value));
        }

        public bool Contains(Certificate value)
        {
            // The search compares the handle from GetHandle against the stored items using the
            // inner list's own equality, not the Certificate object that was passed in.
            return _items.Contains(ToInner(value));
        }

        public int IndexOf(Certificate value)
        {
            return _items.IndexOf(ToInner(value));
        }

        public void Insert(int index, Certificate value)
        {
            if (_readOnly)
            {
                throw new NotSupportedException("Operation prohibited: list is read-only.");
            }

            _items.Insert(index, ToInner(value));
        }

        public bool Remove(Certificate value)
        {
            if (_readOnly)
            {
                throw new NotSupportedException("Operation prohibited: list is read-only.");
            }

            // Contains runs before the removal so the method can report whether anything was
            // removed, because IList.Remove returns nothing.
            bool found = _items.Contains(ToInner(value));
            _items.Remove(ToInner(value));
            return found;
        }

        public void CopyTo(Certificate[] array, int index)
        {
            // The generic enumerator already wraps each element, and Wrap returns an existing
            // Certificate unchanged, so ToOuter does not wrap an element a second time.
            IEnumerator enumerator = GetEnumerator();
            // Copying stops once index reaches the array's length, so a short array receives only
            // the elements that fit and no exception is raised.
            while (enumerator.MoveNext() && (index < array.Length))
            {
                array.SetValue((Certificate)ToOuter(enumerator.Current), index++);
            }
        }

        public IEnumerator<Certificate> GetEnumerator()
        {
            // Wrap runs on each read of Current rather than up front, so enumerating builds a
            // Certificate per element as it is visited.
            return new CertificateEnumerator(_items.GetEnumerator(), new Converter(Wrap));
        }

        /// <summary>
        /// The non-generic overloads accept any object. ToInner passes a CertificateHandle through
        /// as it is and casts anything else to Certificate, so other types throw
        /// InvalidCastException. The returned index comes from the inner list.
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
            // Unlike the generic overload, this walks the inner list directly and wraps each
            // element itself.
            IEnumerator enumerator = _items.GetEnumerator();
            while (enumerator.MoveNext() && (index < array.Length))
            {
                array.SetValue(ToOuter(enumerator.Current), index++);
            }
        }

        /// <summary>
        /// Wrap can be applied twice without harm: a Certificate comes back as it is, and anything
        /// else must be a CertificateHandle, which gets a fresh Certificate around it. Reading the
        /// same stored handle twice therefore yields two separate wrapper objects.
        /// </summary>
        private static object Wrap(object item)
        {
            if (item is Certificate)
            {
                return item;
            }

            return new Certificate((CertificateHandle)item);
        }

        /// <summary>
        /// The reverse of Wrap: handles pass through, and a Certificate yields its handle through
        /// GetHandle.
        /// </summary>
        private static object Unwrap(object item)
        {
            if (item is CertificateHandle)
            {
                return item;
            }

            return ((Certificate)item).GetHandle();
        }

        /// <summary>
        /// The null guard sits here rather than in Wrap because enumerators receive Wrap directly
        /// and apply their own null check first.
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
        /// Appends clones without clearing this list first. Because it goes through Add, a
        /// read-only target throws on the first element, and an empty source adds nothing.
        /// </summary>
        public void CopyFrom(CertificateList source)
        {
            foreach (Certificate certificate in source)
            {
                this.Add((Certificate)certificate.Clone());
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
        /// Comes from the inner list and does not depend on the read-only flag.
        /// </summary>
        public bool IsFixedSize
        {
            get
            {
                return _items.IsFixedSize;
            }
        }

        /// <summary>
        /// Reports only the constructor flag, not whether the inner list itself rejects changes.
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

        public Certificate this[int index]
        {
            get
            {
                // Each read of a stored handle builds a new Certificate, so keep the returned
                // object if its identity matters.
                return (Certificate)ToOuter(_items[index]);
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
            // Non-generic enumeration uses ConvertingEnumerator with the same Wrap converter as
            // the generic path.
            return new ConvertingEnumerator(_items.GetEnumerator(), new Converter(Wrap));
        }

        /// <summary>
        /// A deep copy: each certificate is cloned into a new ArrayList. The copy keeps the
        /// read-only flag, but later changes to the original do not reach it.
        /// </summary>
        public object Clone()
        {
            ArrayList copy = new ArrayList();
            for (int i = 0; i < this.Count; i++)
            {
                // Each element is wrapped by the indexer, cloned, and then turned back into a
                // handle, so the copy stores handles just as Add would.
                copy.Add(ToInner(this[i].Clone()));
            }
            return new CertificateList(copy, _readOnly);
        }
    }
}
