/*
 * Keeps small per-type free lists of event-argument objects, so that code can reuse an instance
 * instead of allocating a new one each time. Each pool class pairs with one argument type. Rent
 * takes the most recently returned instance, or builds a new one when the list is empty. Return
 * puts an instance back unless the list already holds capacity items. The argument classes store
 * their data in internal fields that only this assembly can write; outside code reads them through
 * public properties and can write only the ones with setters.
 */
namespace EventArgsPooling
{
    using System;
    using System.Collections;

    /// <summary>
    /// Events pool implementation.
    /// </summary>
    internal class ObjectPool
    {
        /// <summary>
        /// Free list of idle instances. It is also the lock object for Rent and Return and is their
        /// only synchronization, so every access to it has to stay inside lock (items).
        /// </summary>
        ArrayList items;
        /// <summary>
        /// The initializer value of 4 never survives construction, because the constructor always
        /// overwrites it.
        /// </summary>
        int capacity = 4;

        public ObjectPool()
        {
            // Bounds only the number of idle instances kept, not how many Rent can hand out. With
            // 8 logical processors the pool keeps at most 16.
            capacity = Environment.ProcessorCount * 2;
            // Sized up front, so adding up to capacity items does not make the ArrayList grow.
            items = new ArrayList(capacity);
        }

        /// <summary>
        /// The caller owns the returned instance until it passes it to Return. When the pool is
        /// empty, Rent creates a new instance instead of waiting.
        /// </summary>
        public LevelEventArgs Rent()
        {
            lock (items)
            {
                // Takes the last item, giving last-in-first-out order, and removing at the end
                // shifts no other elements.
                if (items.Count > 0)
                {
                    // Return is the only method that adds to items and it accepts only
                    // LevelEventArgs, so this cast matches what was stored.
                    LevelEventArgs e = (LevelEventArgs)items[items.Count - 1];
                    items.RemoveAt(items.Count - 1);
                    return e;
                }
                else
                {
                    // The new instance is not tracked; it joins the pool only if the caller later
                    // passes it to Return.
                    return new LevelEventArgs();
                }
            }
        }

        /// <summary>
        /// Fields of e are not cleared here, so the next Rent of this object sees its old values.
        /// Nothing checks whether e is already pooled, so returning the same object twice stores it
        /// twice.
        /// </summary>
        public void Return(LevelEventArgs e)
        {
            lock (items)
            {
                // When the list is full, e is simply dropped and left to the garbage collector.
                // For example, with capacity 16 and 16 idle items, the next Return keeps nothing.
                if (items.Count < capacity)
                {
                    items.Add(e);
                }
            }
        }
    }

    /// <summary>
    /// Carries a title, body and numeric code. Outside code can read Title, Body and Code and can
    /// read or write Retries. Source has no property, so it is visible only inside the assembly.
    /// </summary>
    public class PooledTextEventArgs : EventArgs
    {
        internal string Source = null;
        internal string TitleValue = null;
        internal string BodyValue = null;
        /// <summary>
        /// No initializer; CodeValue starts at 0 as a default int field.
        /// </summary>
        internal int CodeValue;
        internal int RetryCountValue = 0;

        public string Title
        {
            get
            {
                return TitleValue;
            }
        }

        public string Body
        {
            get
            {
                return BodyValue;
            }
        }

        public int Code
        {
            get
            {
                return CodeValue;
            }
        }

        /// <summary>
        /// Retries is the only settable property here. A value written by any holder stays on the
        /// instance, including across pool reuse, until some code overwrites it.
        /// </summary>
        public int Retries
        {
            get
            {
                return RetryCountValue;
            }
            set
            {
                RetryCountValue = value;
            }
        }
    }

    /// <summary>
    /// Events pool implementation.
    /// </summary>
    internal class PooledTextEventArgsPool
    {
        /// <summary>
        /// Holds idle PooledTextEventArgs instances and doubles as the lock for both methods below.
        /// </summary>
        ArrayList items;
        int capacity = 4;

        public PooledTextEventArgsPool()
        {
            // Overwrites the initializer with twice the processor count, e.g. 4 processors give
            // capacity 8.
            capacity = Environment.ProcessorCount * 2;
            items = new ArrayList(capacity);
        }

        public PooledTextEventArgs Rent()
        {
            lock (items)
            {
                if (items.Count > 0)
                {
                    // Takes the most recently returned instance, so it may still hold the Title,
                    // Body and Code from its last use.
                    PooledTextEventArgs e = (PooledTextEventArgs)items[items.Count - 1];
                    items.RemoveAt(items.Count - 1);
                    return e;
                }
                else
                {
                    // A fresh instance starts with null strings and zero numbers.
                    return new PooledTextEventArgs();
                }
            }
        }

        public void Return(PooledTextEventArgs e)
        {
            lock (items)
            {
                // Once the list holds capacity items, further returns are discarded instead of
                // growing the list.
                if (items.Count < capacity)
                {
                    items.Add(e);
                }
            }
        }
    }

    /// <summary>
    /// Carries a name and a count. Name is read-only outside the assembly and Count is read-write.
    /// Label has no property.
    /// </summary>
    public class PooledNamedEventArgs : EventArgs
    {
        internal string Label = null;
        internal string NameValue = null;
        internal int CountValue = 0;

        public string Name
        {
            get
            {
                return NameValue;
            }
        }

        public int Count
        {
            get
            {
                return CountValue;
            }
            set
            {
                CountValue = value;
            }
        }
    }

    /// <summary>
    /// Events pool implementation.
    /// </summary>
    internal class PooledNamedEventArgsPool
    {
        /// <summary>
        /// Free list and lock object for PooledNamedEventArgs, used the same way as in the other
        /// pools.
        /// </summary>
        ArrayList items;
        int capacity = 4;

        public PooledNamedEventArgsPool()
        {
            // Same sizing as the other pools: twice the logical processor count.
            capacity = Environment.ProcessorCount * 2;
            items = new ArrayList(capacity);
        }

        public PooledNamedEventArgs Rent()
        {
            lock (items)
            {
                if (items.Count > 0)
                {
                    // Removing from the end keeps the operation cheap for ArrayList, since no
                    // elements shift.
                    PooledNamedEventArgs e = (PooledNamedEventArgs)items[items.Count - 1];
                    items.RemoveAt(items.Count - 1);
                    return e;
                }
                else
                {
                    return new PooledNamedEventArgs();
                }
            }
        }

        public void Return(PooledNamedEventArgs e)
        {
            lock (items)
            {
                // Items beyond capacity are dropped, so the list never holds more than capacity
                // instances.
                if (items.Count < capacity)
                {
                    items.Add(e);
                }
            }
        }
    }

    /// <summary>
    /// Carries a label and eight numeric values. Every numeric value has a public setter, so any
    /// code holding the instance can change it. Label is read-only and Tag is internal only.
    /// </summary>
    public class PooledStatsEventArgs : EventArgs
    {
        internal string Tag = null;
        internal string LabelValue = null;
        /// <summary>
        /// Six long fields followed by two int fields. All are 0 on a new instance, but a rented
        /// instance keeps whatever its previous user left in them.
        /// </summary>
        internal long TotalValue = 0;
        internal long LowValue = 0;
        internal long HighValue = 0;
        internal long OffsetValue = 0;
        internal long SpanValue = 0;
        internal long MarkValue = 0;
        internal int StepValue = 0;
        internal int LevelValue = 0;

        public string Label
        {
            get
            {
                return LabelValue;
            }
        }

        public long Total
        {
            get
            {
                return TotalValue;
            }
            set
            {
                TotalValue = value;
            }
        }

        public long Low
        {
            get
            {
                return LowValue;
            }
            set
            {
                LowValue = value;
            }
        }

        public long High
        {
            get
            {
                return HighValue;
            }
            set
            {
                HighValue = value;
            }
        }

        public long Offset
        {
            get
            {
                return OffsetValue;
            }
            set
            {
                OffsetValue = value;
            }
        }

        public long Span
        {
            get
            {
                return SpanValue;
            }
            set
            {
                SpanValue = value;
            }
        }

        public long Mark
        {
            get
            {
                return MarkValue;
            }
            set
            {
                MarkValue = value;
            }
        }

        public int Step
        {
            get
            {
                return StepValue;
            }
            set
            {
                StepValue = value;
            }
        }

        public int Level
        {
            get
            {
                return LevelValue;
            }
            set
            {
                LevelValue = value;
            }
        }
    }

    /// <summary>
    /// Events pool implementation.
    /// </summary>
    internal class PooledStatsEventArgsPool
    {
        /// <summary>
        /// Free list for PooledStatsEventArgs, also used as the lock in Rent and Return.
        /// </summary>
        ArrayList items;
        int capacity = 4;

        public PooledStatsEventArgsPool()
        {
            capacity = Environment.ProcessorCount * 2;
            items = new ArrayList(capacity);
        }

        public PooledStatsEventArgs Rent()
        {
            lock (items)
            {
                if (items.Count > 0)
                {
                    // Last-in-first-out reuse; the statistics on this instance are not reset
                    // before it is handed out.
                    PooledStatsEventArgs e = (PooledStatsEventArgs)items[items.Count - 1];
                    items.RemoveAt(items.Count - 1);
                    return e;
                }
                else
                {
                    return new PooledStatsEventArgs();
                }
            }
        }

        public void Return(PooledStatsEventArgs e)
        {
            lock (items)
            {
                // A full pool discards e rather than enlarging the list.
                if (items.Count < capacity)
                {
                    items.Add(e);
                }
            }
        }
    }

    /// <summary>
    /// Carries a name, count and stamp, all read-only outside the assembly, plus a settable Rank.
    /// Key has no property.
    /// </summary>
    public class PooledCountEventArgs : EventArgs
    {
        internal string Key = null;
        internal string NameValue = null;
        /// <summary>
        /// CountValue and StampValue have no initializers and start at 0 as default field values.
        /// </summary>
        internal int CountValue;
        internal long StampValue;
        internal int RankValue = 0;

        public string Name
        {
            get
            {
                return NameValue;
            }
        }

        public int Count
        {
            get
            {
                return CountValue;
            }
        }

        public long Stamp
        {
            get
            {
                return StampValue;
            }
        }

        public int Rank
        {
            get
            {
                return RankValue;
            }
            set
            {
                RankValue = value;
            }
        }
    }

    /// <summary>
    /// Events pool implementation.
    /// </summary>
    internal class PooledCountEventArgsPool
    {
        /// <summary>
        /// Free list and lock for PooledCountEventArgs.
        /// </summary>
        ArrayList items;
        int capacity = 4;

        public PooledCountEventArgsPool()
        {
            capacity = Environment.ProcessorCount * 2;
            items = new ArrayList(capacity);
        }

        public PooledCountEventArgs Rent()
        {
            lock (items)
            {
                if (items.Count > 0)
                {
                    // Pops the last element, so items returned most recently are reused first.
                    PooledCountEventArgs e = (PooledCountEventArgs)items[items.Count - 1];
                    items.RemoveAt(items.Count - 1);
                    return e;
                }
                else
                {
                    return new PooledCountEventArgs();
                }
            }
        }

        public void Return(PooledCountEventArgs e)
        {
            lock (items)
            {
                // Returns past capacity are silently ignored.
                if (items.Count < capacity)
                {
                    items.Add(e);
                }
            }
        }
    }

    /// <summary>
    /// Carries a name and a read-write Index. Key is internal only.
    /// </summary>
    public class PooledIndexEventArgs : EventArgs
    {
        internal string Key = null;
        internal string NameValue = null;
        internal int IndexValue = 0;

        public string Name
        {
            get
            {
                return NameValue;
            }
        }

        public int Index
        {
            get
            {
                return IndexValue;
            }
            set
            {
                IndexValue = value;
            }
        }
    }

    /// <summary>
    /// Events pool implementation.
    /// </summary>
    internal class PooledIndexEventArgsPool
    {
        /// <summary>
        /// Free list and lock for PooledIndexEventArgs.
        /// </summary>
        ArrayList items;
        int capacity = 4;

        public PooledIndexEventArgsPool()
        {
            capacity = Environment.ProcessorCount * 2;
            items = new ArrayList(capacity);
        }

        public PooledIndexEventArgs Rent()
        {
            lock (items)
            {
                if (items.Count > 0)
                {
                    // The cast cannot fail, because only PooledIndexEventArgs values are ever
                    // added through Return.
                    PooledIndexEventArgs e = (PooledIndexEventArgs)items[items.Count - 1];
                    items.RemoveAt(items.Count - 1);
                    return e;
                }
                else
                {
                    return new PooledIndexEventArgs();
                }
            }
        }

        public void Return(PooledIndexEventArgs e)
        {
            lock (items)
            {
                // Keeps at most capacity idle instances and drops the rest.
                if (items.Count < capacity)
                {
                    items.Add(e);
                }
            }
        }
    }

    /// <summary>
    /// Carries a name, count, level and two timestamps. Created and Modified are read-only outside
    /// the assembly.
    /// </summary>
    public class PooledTimedEventArgs : EventArgs
    {
        internal string Key = null;
        internal string NameValue = null;
        internal int CountValue;
        /// <summary>
        /// Both timestamps start at DateTime.FromFileTimeUtc(0), the file-time epoch in UTC, not
        /// DateTime.MinValue. A check for an unset time must compare against that value.
        /// </summary>
        internal DateTime CreatedValue = DateTime.FromFileTimeUtc(0);
        internal DateTime ModifiedValue = DateTime.FromFileTimeUtc(0);
        internal int LevelValue = 0;

        public string Name
        {
            get
            {
                return NameValue;
            }
        }

        public int Count
        {
            get
            {
                return CountValue;
            }
        }

        public DateTime Created
        {
            get
            {
                return CreatedValue;
            }
        }

        public DateTime Modified
        {
            get
            {
                return ModifiedValue;
            }
        }

        public int Level
        {
            get
            {
                return LevelValue;
            }
            set
            {
                LevelValue = value;
            }
        }
    }

    /// <summary>
    /// Events pool implementation.
    /// </summary>
    internal class PooledTimedEventArgsPool
    {
        /// <summary>
        /// Free list and lock for PooledTimedEventArgs.
        /// </summary>
        ArrayList items;
        int capacity = 4;

        public PooledTimedEventArgsPool()
        {
            capacity = Environment.ProcessorCount * 2;
            items = new ArrayList(capacity);
        }

        public PooledTimedEventArgs Rent()
        {
            lock (items)
            {
                if (items.Count > 0)
                {
                    // A reused instance still carries the Created and Modified values of its
                    // previous use.
                    PooledTimedEventArgs e = (PooledTimedEventArgs)items[items.Count - 1];
                    items.RemoveAt(items.Count - 1);
                    return e;
                }
                else
                {
                    return new PooledTimedEventArgs();
                }
            }
        }

        public void Return(PooledTimedEventArgs e)
        {
            lock (items)
            {
                // A return that would exceed capacity leaves e to the garbage collector.
                if (items.Count < capacity)
                {
                    items.Add(e);
                }
            }
        }
    }

    /// <summary>
    /// Carries a name, count, flag, size, handle and stamp, all read-only outside the assembly,
    /// plus a settable Level. Key is internal only.
    /// </summary>
    public class PooledFlagEventArgs : EventArgs
    {
        internal string Key = null;
        internal string NameValue = null;
        internal int CountValue;
        internal bool FlagValue = false;
        internal long SizeValue;
        internal long StampValue = 0;
        /// <summary>
        /// Only stores a pointer-sized value; this class neither opens nor releases whatever the
        /// handle refers to.
        /// </summary>
        internal IntPtr HandleValue = IntPtr.Zero;
        internal int LevelValue = 0;

        public string Name
        {
            get
            {
                return NameValue;
            }
        }

        public int Count
        {
            get
            {
                return CountValue;
            }
        }

        public bool Flag
        {
            get
            {
                return FlagValue;
            }
        }

        public long Size
        {
            get
            {
                return SizeValue;
            }
        }

        public IntPtr Handle
        {
            get
            {
                return HandleValue;
            }
        }

        public long Stamp
        {
            get
            {
                return StampValue;
            }
        }

        public int Level
        {
            get
            {
                return LevelValue;
            }
            set
            {
                LevelValue = value;
            }
        }
    }

    /// <summary>
    /// Events pool implementation.
    /// </summary>
    internal class PooledFlagEventArgsPool
    {
        /// <summary>
        /// Free list and lock for PooledFlagEventArgs.
        /// </summary>
        ArrayList items;
        int capacity = 4;

        public PooledFlagEventArgsPool()
        {
            capacity = Environment.ProcessorCount * 2;
            items = new ArrayList(capacity);
        }

        public PooledFlagEventArgs Rent()
        {
            lock (items)
            {
                if (items.Count > 0)
                {
                    // Reuses the newest idle instance; its Handle and other fields are whatever
                    // they were when it was returned.
                    PooledFlagEventArgs e = (PooledFlagEventArgs)items[items.Count - 1];
                    items.RemoveAt(items.Count - 1);
                    return e;
                }
                else
                {
                    return new PooledFlagEventArgs();
                }
            }
        }

        public void Return(PooledFlagEventArgs e)
        {
            lock (items)
            {
                // When the pool is full, the returned instance is not kept.
                if (items.Count < capacity)
                {
                    items.Add(e);
                }
            }
        }
    }
}
