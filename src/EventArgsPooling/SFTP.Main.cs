/*
 * Event data lives in internal fields filled by code in this assembly and is exposed to handlers
 * through mostly read-only properties, with a few setters that let a handler write a value back
 * onto the same instance. Every type except LevelEventArgs has a pool class that recycles
 * instances. Rent pops the most recently returned instance or creates one, and Return pushes it
 * back unless the pool already holds ProcessorCount * 2 items. Each pool locks its own list, so
 * calls may come from several threads. Pools never clear fields, so renting code must overwrite
 * every field it relies on.
 */
using System;
using System.IO;
using System.Collections;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace EventArgsPooling
{
    #region SFTP related EventArgs descendants

    /// <summary>
    /// Only Flags has a setter, so it is the one value a handler can change on the instance it
    /// receives. The other properties show whatever code in this assembly stored in the fields.
    /// </summary>
    public class FileChangeEventArgs : System.EventArgs
    {
        /// <summary>
        /// DirectoryValue has no public property, so only code inside this assembly can read it.
        /// </summary>
        internal string DirectoryValue;
        internal string FileNameValue;
        internal int SizeValue;
        internal int FlagsValue;

        public string FileName
        {
            get { return FileNameValue; }
        }

        public int Size
        {
            get { return SizeValue; }
        }

        public int Flags
        {
            get { return FlagsValue; }
            set { FlagsValue = value; }
        }
    }

    /// <summary>
    /// Keeps up to capacity spare FileChangeEventArgs objects for reuse as a stack: Return pushes
    /// onto the end of items and Rent pops from the end. After Return(A) then Return(B), Rent gives
    /// B and the next Rent gives A.
    /// </summary>
    internal class FileChangeEventArgsPool
    {
        /// <summary>
        /// Holds the spare instances and is also the lock object for Rent and Return. It is
        /// assigned once in the constructor, so every call locks the same object.
        /// </summary>
        private ArrayList items;
        /// <summary>
        /// The constructor always replaces this initial 4 before any Rent or Return can run.
        /// </summary>
        private int capacity = 4;

        public FileChangeEventArgsPool()
        {
            // Scales the limit with the machine: on 4 logical processors capacity is 8, so at most
            // 8 spare instances are kept.
            capacity = Environment.ProcessorCount * 2;
            // Sizing the list to capacity up front means pushes up to the limit never make the
            // ArrayList grow its backing array.
            items = new ArrayList(capacity);
        }

        /// <summary>
        /// The pool does not reset fields, so the caller must assign every field it relies on. An
        /// instance whose last use stored SizeValue 500 still reports Size 500 until that field is
        /// overwritten.
        /// </summary>
        public FileChangeEventArgs Rent()
        {
            lock (items)
            {
                if (items.Count > 0)
                {
                    // Items only ever come from Return, which takes FileChangeEventArgs, so this
                    // cast succeeds. A null passed to Return comes back here as null.
                    FileChangeEventArgs args = (FileChangeEventArgs)items[items.Count - 1];
                    // Removing the last element shifts nothing, so the pop stays short while the
                    // lock is held.
                    items.RemoveAt(items.Count - 1);
                    return args;
                }
                // An empty pool creates a new instance instead of waiting. Capacity therefore
                // limits only how many spare instances are kept, not how many are in use.
                return new FileChangeEventArgs();
            }
        }

        /// <summary>
        /// After this call the caller must stop using the instance, because the next Rent may hand
        /// it to another caller.
        /// </summary>
        public void Return(FileChangeEventArgs e)
        {
            lock (items)
            {
                // A full pool drops the instance and leaves it to the garbage collector. With
                // capacity 8 and 8 items stored, a ninth Return keeps nothing.
                if (items.Count < capacity)
                {
                    // There is no check for duplicates or null, so each instance must be returned
                    // at most once. Otherwise it is stored twice and two later Rent calls would
                    // share one object.
                    items.Add(e);
                }
            }
        }
    }

    /// <summary>
    /// Name, Index and Count are read-only and Length is writable. PathValue has no property and is
    /// visible only inside this assembly.
    /// </summary>
    public class EntryEventArgs : System.EventArgs
    {
        internal string PathValue;
        internal string NameValue;
        internal int IndexValue;
        internal int CountValue;
        internal int LengthValue;

        public string Name
        {
            get { return NameValue; }
        }

        public int Index
        {
            get { return IndexValue; }
        }

        public int Count
        {
            get { return CountValue; }
        }

        public int Length
        {
            get { return LengthValue; }
            set { LengthValue = value; }
        }
    }

    /// <summary>
    /// Uses the same stack-based recycling as FileChangeEventArgsPool, keeping at most
    /// ProcessorCount * 2 spare EntryEventArgs instances.
    /// </summary>
    internal class EntryEventArgsPool
    {
        private ArrayList items;
        private int capacity = 4;

        public EntryEventArgsPool()
        {
            capacity = Environment.ProcessorCount * 2;
            items = new ArrayList(capacity);
        }

        /// <summary>
        /// The else branch behaves the same as the early return used by the other pools: a new
        /// instance is made only when none is stored.
        /// </summary>
        public EntryEventArgs Rent()
        {
            lock (items)
            {
                if (items.Count > 0)
                {
                    EntryEventArgs args = (EntryEventArgs)items[items.Count - 1];
                    items.RemoveAt(items.Count - 1);
                    return args;
                }
                else

                    return new EntryEventArgs();
            }
        }

        /// <summary>
        /// Like the other pools, this stores null or a repeated instance without complaint and
        /// silently drops instances once full.
        /// </summary>
        public void Return(EntryEventArgs e)
        {
            lock (items)
            {
                if (items.Count < capacity)
                {
                    items.Add(e);
                }
            }
        }
    }

    /// <summary>
    /// Percent is stored independently of Current and Total; nothing here computes it from them,
    /// and a handler can overwrite it. TitleValue has no property.
    /// </summary>
    public class ProgressEventArgs : System.EventArgs
    {
        internal string TitleValue;
        internal string LabelValue;
        internal int CurrentValue;
        internal int TotalValue;
        internal int ElapsedValue;
        internal int PercentValue;

        public string Label
        {
            get { return LabelValue; }
        }

        public int Current
        {
            get { return CurrentValue; }
        }

        public int Total
        {
            get { return TotalValue; }
        }

        public int Elapsed
        {
            get { return ElapsedValue; }
        }

        public int Percent
        {
            get { return PercentValue; }
            set { PercentValue = value; }
        }
    }

    /// <summary>
    /// A rented ProgressEventArgs keeps its previous Title, Label, Current, Total, Elapsed and
    /// Percent values until the caller reassigns them.
    /// </summary>
    internal class ProgressEventArgsPool
    {
        private ArrayList items;
        private int capacity = 4;

        public ProgressEventArgsPool()
        {
            capacity = Environment.ProcessorCount * 2;
            items = new ArrayList(capacity);
        }

        public ProgressEventArgs Rent()
        {
            lock (items)
            {
                if (items.Count > 0)
                {
                    ProgressEventArgs args = (ProgressEventArgs)items[items.Count - 1];
                    items.RemoveAt(items.Count - 1);
                    return args;
                }
                return new ProgressEventArgs();
            }
        }

        public void Return(ProgressEventArgs e)
        {
            lock (items)
            {
                if (items.Count < capacity)
                {
                    items.Add(e);
                }
            }
        }
    }

    /// <summary>
    /// Size is an int and Length and Capacity are longs, each from its own field, and nothing here
    /// keeps them consistent. Only Level is writable, and NameValue has no property.
    /// </summary>
    public class FileInfoEventArgs : System.EventArgs
    {
        internal string NameValue;
        internal string PathValue;
        internal int SizeValue;
        internal long TimestampValue;
        internal string OwnerValue;
        internal int AttributesValue;
        internal long LengthValue;
        internal long CapacityValue;
        internal int KindValue;
        internal int LevelValue;

        public string Path
        {
            get { return PathValue; }
        }

        public int Size
        {
            get { return SizeValue; }
        }

        public long Timestamp
        {
            get { return TimestampValue; }
        }

        public string Owner
        {
            get { return OwnerValue; }
        }

        public int Attributes
        {
            get { return AttributesValue; }
        }

        public long Length
        {
            get { return LengthValue; }
        }

        public long Capacity
        {
            get { return CapacityValue; }
        }

        public int Kind
        {
            get { return KindValue; }
        }

        public int Level
        {
            get { return LevelValue; }
            set { LevelValue = value; }
        }
    }

    /// <summary>
    /// Pool for FileInfoEventArgs, with the same last-in, first-out reuse and ProcessorCount * 2
    /// limit.
    /// </summary>
    internal class FileInfoEventArgsPool
    {
        private ArrayList items;
        private int capacity = 4;

        public FileInfoEventArgsPool()
        {
            capacity = Environment.ProcessorCount * 2;
            items = new ArrayList(capacity);
        }

        public FileInfoEventArgs Rent()
        {
            lock (items)
            {
                if (items.Count > 0)
                {
                    FileInfoEventArgs args = (FileInfoEventArgs)items[items.Count - 1];
                    items.RemoveAt(items.Count - 1);
                    return args;
                }
                else
                    return new FileInfoEventArgs();
            }
        }

        public void Return(FileInfoEventArgs e)
        {
            lock (items)
            {
                if (items.Count < capacity)
                {
                    items.Add(e);
                }
            }
        }
    }

    /// <summary>
    /// Progress and Retries are the two writable properties a handler can change. MessageValue has
    /// no property and is visible only inside this assembly.
    /// </summary>
    public class StatusEventArgs : System.EventArgs
    {
        internal string MessageValue;
        internal string DetailValue;
        internal int CodeValue;
        internal int ProgressValue;
        internal int RetriesValue;

        public string Detail
        {
            get { return DetailValue; }
        }

        public int Code
        {
            get { return CodeValue; }
        }

        public int Progress
        {
            get { return ProgressValue; }
            set { ProgressValue = value; }
        }

        public int Retries
        {
            get { return RetriesValue; }
            set { RetriesValue = value; }
        }
    }

    /// <summary>
    /// The lock on items serializes concurrent Rent and Return calls, so no two callers pop the
    /// same stored entry.
    /// </summary>
    internal class StatusEventArgsPool
    {
        private ArrayList items;
        private int capacity = 4;
        public StatusEventArgsPool()
        {
            capacity = Environment.ProcessorCount * 2;
            items = new ArrayList(capacity);
        }

        public StatusEventArgs Rent()
        {
            lock (items)
            {
                if (items.Count > 0)
                {
                    StatusEventArgs args = (StatusEventArgs)items[items.Count - 1];
                    items.RemoveAt(items.Count - 1);
                    return args;
                }
                return new StatusEventArgs();
            }
        }

        public void Return(StatusEventArgs e)
        {
            lock (items)
            {
                if (items.Count < capacity)
                {
                    items.Add(e);
                }
            }
        }
    }

    /// <summary>
    /// Has no public members, so code outside this assembly sees only what System.EventArgs
    /// provides. TextValue is reachable only inside the assembly.
    /// </summary>
    public class MessageEventArgs : System.EventArgs
    {
        internal string TextValue;
    }

    /// <summary>
    /// A rented MessageEventArgs still carries the TextValue of its last use until it is
    /// reassigned.
    /// </summary>
    internal class MessageEventArgsPool
    {
        private ArrayList items;
        private int capacity = 4;

        public MessageEventArgsPool()
        {
            capacity = Environment.ProcessorCount * 2;
            items = new ArrayList(capacity);
        }

        public MessageEventArgs Rent()
        {
            lock (items)
            {
                if (items.Count > 0)
                {
                    MessageEventArgs args = (MessageEventArgs)items[items.Count - 1];
                    items.RemoveAt(items.Count - 1);
                    return args;
                }
                return new MessageEventArgs();
            }
        }

        public void Return(MessageEventArgs e)
        {
            lock (items)
            {
                if (items.Count < capacity)
                {
                    items.Add(e);
                }
            }
        }
    }

    /// <summary>
    /// All public properties are read-only, so a handler cannot write anything back. LabelValue has
    /// no property.
    /// </summary>
    public class NameEventArgs : System.EventArgs
    {
        internal string LabelValue;
        internal int IdValue;
        internal string TextValue;

        public int Id
        {
            get { return IdValue; }
        }

        public string Text
        {
            get { return TextValue; }
        }
    }

    /// <summary>
    /// Same stack and limit as the other pools, for NameEventArgs.
    /// </summary>
    internal class NameEventArgsPool
    {
        private ArrayList items;
        private int capacity = 4;

        public NameEventArgsPool()
        {
            capacity = Environment.ProcessorCount * 2;
            items = new ArrayList(capacity);
        }

        public NameEventArgs Rent()
        {
            lock (items)
            {
                if (items.Count > 0)
                {
                    NameEventArgs args = (NameEventArgs)items[items.Count - 1];
                    items.RemoveAt(items.Count - 1);
                    return args;
                }
                return new NameEventArgs();
            }
        }

        public void Return(NameEventArgs e)
        {
            lock (items)
            {
                if (items.Count < capacity)
                {
                    items.Add(e);
                }
            }
        }
    }

    /// <summary>
    /// Start and End are separate longs, and nothing here relates one to the other. Score is the
    /// only writable property, and SourceValue has no property.
    /// </summary>
    public class MetricEventArgs : System.EventArgs
    {
        internal string SourceValue;
        internal string TargetValue;
        internal int CountValue;
        internal int OffsetValue;
        internal long StartValue;
        internal long EndValue;
        internal int ScoreValue;

        public string Target
        {
            get { return TargetValue; }
        }

        public int Count
        {
            get { return CountValue; }
        }

        public int Offset
        {
            get { return OffsetValue; }
        }

        public long Start
        {
            get { return StartValue; }
        }

        public long End
        {
            get { return EndValue; }
        }

        public int Score
        {
            get { return ScoreValue; }
            set { ScoreValue = value; }
        }
    }

    /// <summary>
    /// Pool for MetricEventArgs, with the same limit and last-in, first-out order as the others.
    /// </summary>
    internal class MetricEventArgsPool
    {
        private ArrayList items;
        private int capacity = 4;

        public MetricEventArgsPool()
        {
            capacity = Environment.ProcessorCount * 2;
            items = new ArrayList(capacity);
        }

        public MetricEventArgs Rent()
        {
            lock (items)
            {
                if (items.Count > 0)
                {
                    MetricEventArgs args = (MetricEventArgs)items[items.Count - 1];
                    items.RemoveAt(items.Count - 1);
                    return args;
                }
                return new MetricEventArgs();
            }
        }

        public void Return(MetricEventArgs e)
        {
            lock (items)
            {
                if (items.Count < capacity)
                {
                    items.Add(e);
                }
            }
        }
    }

    /// <summary>
    /// Message, Code and a writable Severity are declared on the same line as the fields.
    /// ReasonValue has no property.
    /// </summary>
    public class FaultEventArgs : System.EventArgs
    {
        internal string ReasonValue;
        internal string MessageValue;
        internal int CodeValue;
        internal int SeverityValue; public string Message { get { return MessageValue; } } public int Code { get { return CodeValue; } } public int Severity { get { return SeverityValue; } set { SeverityValue = value; } } }

    /// <summary>
    /// Uses fully qualified System.Collections and System.Environment names but otherwise follows
    /// the same Rent and Return logic as the other pools.
    /// </summary>
    internal class FaultEventArgsPool
    {
        private System.Collections.ArrayList items;
        private int capacity = 4;

        public FaultEventArgsPool()
        {
            capacity = System.Environment.ProcessorCount * 2;
            items = new System.Collections.ArrayList(capacity);
        }

        public FaultEventArgs Rent()
        {
            lock (items)
            {
                if (items.Count > 0)
                {
                    FaultEventArgs args = (FaultEventArgs)items[items.Count - 1];
                    items.RemoveAt(items.Count - 1);
                    return args;
                }
                return new FaultEventArgs();
            }
        }

        public void Return(FaultEventArgs e)
        {
            lock (items)
            {
                if (items.Count < capacity)
                {
                    items.Add(e);
                }
            }
        }
    }

    /// <summary>
    /// Name, First and Second are read-only and Third is writable. LabelValue has no property.
    /// </summary>
    public class CountEventArgs : System.EventArgs
    {
        internal string LabelValue;
        internal string NameValue;
        internal int FirstValue;
        internal int SecondValue;
        internal int ThirdValue;

        public string Name
        {
            get { return NameValue; }
        }

        public int First
        {
            get { return FirstValue; }
        }

        public int Second
        {
            get { return SecondValue; }
        }

        public int Third
        {
            get { return ThirdValue; }
            set { ThirdValue = value; }
        }
    }

    internal class CountEventArgsPool
    {
        private System.Collections.ArrayList items;
        private int capacity = 4;

        public CountEventArgsPool()
        {
            capacity = System.Environment.ProcessorCount * 2;
            items = new System.Collections.ArrayList(capacity);
        }

        public CountEventArgs Rent()
        {
            lock (items)
            {
                if (items.Count > 0)
                {
                    CountEventArgs args = (CountEventArgs)items[items.Count - 1];
                    items.RemoveAt(items.Count - 1);
                    return args;
                }
                return new CountEventArgs();
            }
        }

        public void Return(CountEventArgs e)
        {
            lock (items)
            {
                if (items.Count < capacity)
                {
                    items.Add(e);
                }
            }
        }
    }

    /// <summary>
    /// Most properties are writable, so a handler can change the size, attributes, mode, owner,
    /// group, allocation, the three times and the flags. Name and Kind stay read-only, and
    /// TitleValue has no property.
    /// </summary>
    public class TimestampEventArgs : System.EventArgs
    {
        internal string TitleValue;
        internal string NameValue;
        internal int KindValue;
        internal long SizeValue;
        internal int AttributesValue;
        internal int ModeValue;
        internal int OwnerValue;
        internal int GroupValue;
        internal long AllocationValue;
        /// <summary>
        /// New instances start their times at file time zero via FromFileTimeUtc(0), not at
        /// default(DateTime). These initializers run only on construction, so a rented instance
        /// keeps the times from its last use.
        /// </summary>
        internal System.DateTime CreatedValue = System.DateTime.FromFileTimeUtc(0);
        internal System.DateTime ModifiedValue = System.DateTime.FromFileTimeUtc(0);
        internal System.DateTime AccessedValue = System.DateTime.FromFileTimeUtc(0);
        internal int FlagsValue;

        public string Name
        {
            get { return NameValue; }
        }

        public int Kind
        {
            get { return KindValue; }
        }

        public long Size
        {
            get { return SizeValue; }
            set { SizeValue = value; }
        }

        public int Attributes
        {
            get { return AttributesValue; }
            set { AttributesValue = value; }
        }

        public int Mode
        {
            get { return ModeValue; }
            set { ModeValue = value; }
        }

        public int Owner
        {
            get { return OwnerValue; }
            set { OwnerValue = value; }
        }

        public int Group
        {
            get { return GroupValue; }
            set { GroupValue = value; }
        }

        public long Allocation
        {
            get { return AllocationValue; }
            set { AllocationValue = value; }
        }

        public System.DateTime Created
        {
            get { return CreatedValue; }
            set { CreatedValue = value; }
        }

        public System.DateTime Modified
        {
            get { return ModifiedValue; }
            set { ModifiedValue = value; }
        }

        public System.DateTime Accessed
        {
            get { return AccessedValue; }
            set { AccessedValue = value; }
        }

        public int Flags
        {
            get { return FlagsValue; }
            set { FlagsValue = value; }
        }
    }

    /// <summary>
    /// Pooled TimestampEventArgs keep every field, including the three DateTime values, so the
    /// renter must set all of them before raising an event.
    /// </summary>
    internal class TimestampEventArgsPool
    {
        private System.Collections.ArrayList items;
        private int capacity = 4;

        public TimestampEventArgsPool()
        {
            capacity = System.Environment.ProcessorCount * 2;
            items = new System.Collections.ArrayList(capacity);
        }

        public TimestampEventArgs Rent()
        {
            lock (items)
            {
                if (items.Count > 0)
                {
                    TimestampEventArgs args = (TimestampEventArgs)items[items.Count - 1];
                    items.RemoveAt(items.Count - 1);
                    return args;
                }
                return new TimestampEventArgs();
            }
        }

        public void Return(TimestampEventArgs e)
        {
            lock (items)
            {
                if (items.Count < capacity)
                {
                    items.Add(e);
                }
            }
        }
    }

    /// <summary>
    /// Carries a single writable Index. LabelValue has no property.
    /// </summary>
    public class IndexEventArgs : System.EventArgs
    {
        internal string LabelValue;
        internal int IndexValue;

        public int Index
        {
            get { return IndexValue; }
            set { IndexValue = value; }
        }
    }

    internal class IndexEventArgsPool
    {
        private System.Collections.ArrayList items;
        private int capacity = 4;

        public IndexEventArgsPool()
        {
            capacity = System.Environment.ProcessorCount * 2;
            items = new System.Collections.ArrayList(capacity);
        }

        public IndexEventArgs Rent()
        {
            lock (items)
            {
                if (items.Count > 0)
                {
                    IndexEventArgs args = (IndexEventArgs)items[items.Count - 1];
                    items.RemoveAt(items.Count - 1);
                    return args;
                }
                return new IndexEventArgs();
            }
        }

        public void Return(IndexEventArgs e)
        {
            lock (items)
            {
                if (items.Count < capacity)
                {
                    items.Add(e);
                }
            }
        }
    }

    /// <summary>
    /// Only Level and Mode are writable. Size, Total and Capacity are longs while Count is an int,
    /// and TitleValue has no property.
    /// </summary>
    public class SizeEventArgs : System.EventArgs
    {
        internal string TitleValue;
        internal string NameValue;
        internal int KindValue;
        internal int DepthValue;
        internal long SizeValue;
        internal long TotalValue;
        internal int CountValue;
        internal long CapacityValue;
        internal int LevelValue;
        internal int ModeValue;

        public string Name
        {
            get { return NameValue; }
        }

        public int Kind
        {
            get { return KindValue; }
        }

        public int Depth
        {
            get { return DepthValue; }
        }

        public long Size
        {
            get { return SizeValue; }
        }

        public long Total
        {
            get { return TotalValue; }
        }

        public int Count
        {
            get { return CountValue; }
        }

        public long Capacity
        {
            get { return CapacityValue; }
        }

        public int Level
        {
            get { return LevelValue; }
            set { LevelValue = value; }
        }

        public int Mode
        {
            get { return ModeValue; }
            set { ModeValue = value; }
        }
    }

    /// <summary>
    /// Same last-in, first-out pool with a ProcessorCount * 2 limit, for SizeEventArgs.
    /// </summary>
    internal class SizeEventArgsPool
    {
        private ArrayList items;
        private int capacity = 4;

        public SizeEventArgsPool()
        {
            capacity = Environment.ProcessorCount * 2;
            items = new ArrayList(capacity);
        }

        public SizeEventArgs Rent()
        {
            lock (items)
            {
                if (items.Count > 0)
                {
                    SizeEventArgs args = (SizeEventArgs)items[items.Count - 1];
                    items.RemoveAt(items.Count - 1);
                    return args;
                }
                return new SizeEventArgs();
            }
        }

        public void Return(SizeEventArgs e)
        {
            lock (items)
            {
                if (items.Count < capacity)
                {
                    items.Add(e);
                }
            }
        }
    }

    /// <summary>
    /// Score is read-only and Weight is writable. TitleValue has no property.
    /// </summary>
    public class ValueEventArgs : System.EventArgs
    {
        internal string TitleValue;
        internal string LabelValue;
        internal int ScoreValue;
        internal int WeightValue;

        public string Label
        {
            get { return LabelValue; }
        }

        public int Score
        {
            get { return ScoreValue; }
        }

        public int Weight
        {
            get { return WeightValue; }
            set { WeightValue = value; }
        }
    }

    internal class ValueEventArgsPool
    {
        private System.Collections.ArrayList items;
        private int capacity = 4;

        public ValueEventArgsPool()
        {
            capacity = System.Environment.ProcessorCount * 2;
            items = new System.Collections.ArrayList(capacity);
        }

        public ValueEventArgs Rent()
        {
            lock (items)
            {
                if (items.Count > 0)
                {
                    ValueEventArgs args = (ValueEventArgs)items[items.Count - 1];
                    items.RemoveAt(items.Count - 1);
                    return args;
                }
                return new ValueEventArgs();
            }
        }

        public void Return(ValueEventArgs e)
        {
            lock (items)
            {
                if (items.Count < capacity)
                {
                    items.Add(e);
                }
            }
        }
    }

    /// <summary>
    /// The three bool fields start as false on construction. Enabled, Visible, ReadOnly, Width and
    /// Height are writable, Name and Index are read-only, and TitleValue is internal only.
    /// </summary>
    public class OptionsEventArgs : System.EventArgs
    {
        internal string TitleValue;
        internal string NameValue;
        internal int IndexValue;
        internal bool EnabledValue;
        internal bool VisibleValue;
        internal bool ReadOnlyValue;
        internal int WidthValue;
        internal int HeightValue;

        public string Name
        {
            get { return NameValue; }
        }

        public int Index
        {
            get { return IndexValue; }
        }

        public bool Enabled
        {
            get { return EnabledValue; }
            set { EnabledValue = value; }
        }

        public bool Visible
        {
            get { return VisibleValue; }
            set { VisibleValue = value; }
        }

        public bool ReadOnly
        {
            get { return ReadOnlyValue; }
            set { ReadOnlyValue = value; }
        }

        public int Width
        {
            get { return WidthValue; }
            set { WidthValue = value; }
        }

        public int Height
        {
            get { return HeightValue; }
            set { HeightValue = value; }
        }
    }

    /// <summary>
    /// Same pool pattern, for OptionsEventArgs.
    /// </summary>
    internal class OptionsEventArgsPool
    {
        private ArrayList items;
        private int capacity = 4;

        public OptionsEventArgsPool()
        {
            capacity = Environment.ProcessorCount * 2;
            items = new ArrayList(capacity);
        }

        public OptionsEventArgs Rent()
        {
            lock (items)
            {
                if (items.Count > 0)
                {
                    OptionsEventArgs args = (OptionsEventArgs)items[items.Count - 1];
                    items.RemoveAt(items.Count - 1);
                    return args;
                }
                return new OptionsEventArgs();
            }
        }

        public void Return(OptionsEventArgs e)
        {
            lock (items)
            {
                if (items.Count < capacity)
                {
                    items.Add(e);
                }
            }
        }
    }

    /// <summary>
    /// HandleValue starts as IntPtr.Zero on construction, and the class has no code that opens,
    /// closes or frees the handle. Handle is read-only to handlers.
    /// </summary>
    public class HandleEventArgs : System.EventArgs
    {
        internal string TitleValue;
        internal string NameValue;
        internal int KindValue;
        internal long SizeValue;
        internal IntPtr HandleValue = IntPtr.Zero;
        internal long OffsetValue;
        internal int FlagsValue;

        public string Name
        {
            get { return NameValue; }
        }

        public int Kind
        {
            get { return KindValue; }
        }

        public IntPtr Handle
        {
            get { return HandleValue; }
        }

        public long Size
        {
            get { return SizeValue; }
        }

        public long Offset
        {
            get { return OffsetValue; }
        }

        public int Flags
        {
            get { return FlagsValue; }
            set { FlagsValue = value; }
        }
    }

    /// <summary>
    /// HandleValue survives Return, so a renter that does not reset it exposes the previous handle
    /// through Handle.
    /// </summary>
    internal class HandleEventArgsPool
    {
        private System.Collections.ArrayList items;
        private int capacity = 4;

        public HandleEventArgsPool()
        {
            capacity = System.Environment.ProcessorCount * 2;
            items = new System.Collections.ArrayList(capacity);
        }

        public HandleEventArgs Rent()
        {
            lock (items)
            {
                if (items.Count > 0)
                {
                    HandleEventArgs args = (HandleEventArgs)items[items.Count - 1];
                    items.RemoveAt(items.Count - 1);
                    return args;
                }
                return new HandleEventArgs();
            }
        }

        public void Return(HandleEventArgs e)
        {
            lock (items)
            {
                if (items.Count < capacity)
                {
                    items.Add(e);
                }
            }
        }
    }

    /// <summary>
    /// Number is a read-only long and Count is a writable int. TitleValue has no property.
    /// </summary>
    public class SequenceEventArgs : System.EventArgs
    {
        internal string TitleValue;
        internal string NameValue;
        internal long NumberValue;
        internal int CountValue;

        public string Name
        {
            get { return NameValue; }
        }

        public long Number
        {
            get { return NumberValue; }
        }

        public int Count
        {
            get { return CountValue; }
            set { CountValue = value; }
        }
    }

    /// <summary>
    /// Same pool pattern, for SequenceEventArgs.
    /// </summary>
    internal class SequenceEventArgsPool
    {
        private System.Collections.ArrayList items;
        private int capacity = 4;

        public SequenceEventArgsPool()
        {
            capacity = System.Environment.ProcessorCount * 2;
            items = new System.Collections.ArrayList(capacity);
        }

        public SequenceEventArgs Rent()
        {
            lock (items)
            {
                if (items.Count > 0)
                {
                    SequenceEventArgs args = (SequenceEventArgs)items[items.Count - 1];
                    items.RemoveAt(items.Count - 1);
                    return args;
                }
                return new SequenceEventArgs();
            }
        }

        public void Return(SequenceEventArgs e)
        {
            lock (items)
            {
                if (items.Count < capacity)
                {
                    items.Add(e);
                }
            }
        }
    }

    #endregion SFTP related EventArgs descendants

    /// <summary>
    /// Name, Kind and Depth are read-only and Level is writable. TitleValue has no property, and no
    /// pool in this file recycles this type.
    /// </summary>
    public class LevelEventArgs : System.EventArgs
    {
        internal string TitleValue;
        internal string NameValue;
        internal int KindValue;
        internal int DepthValue;
        internal int LevelValue;

        public string Name
        {
            get { return NameValue; }
        }

        public int Kind
        {
            get { return KindValue; }
        }

        public int Depth
        {
            get { return DepthValue; }
        }

        public int Level
        {
            get { return LevelValue; }
            set { LevelValue = value; }
        }
    }
}
