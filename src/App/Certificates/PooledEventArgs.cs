/*
 * Defines fifteen event-argument classes, each paired with an internal pool that recycles
 * instances of that class. Each class keeps its data in internal fields, which code in the same
 * assembly fills directly, and exposes them through public properties: some have only a getter,
 * others also have a setter any caller can use. All fifteen pools work the same way. Rent takes
 * the most recently returned instance from a capped ArrayList under a lock, or allocates a new one
 * when the list is empty. Return puts an instance back only while the list holds fewer than twice
 * the processor count. Neither call resets fields, so whoever rents an object must overwrite every
 * field it depends on and must stop using the object once it is returned.
 */
namespace App.Certificates
{
    using System;
    using System.Collections;

    /// <summary>
    /// Carries process event data. ProcessName, StartTicks and ParentHandle have only getters, so
    /// their values come from the internal fields, which code in this assembly sets. ProcessHandle,
    /// ThreadHandle and ExitCode can also be changed by any caller through their setters.
    /// MachineName has no property, so code outside the assembly cannot read it.
    /// </summary>
    public class ProcessEventArgs2 : System.EventArgs
    {
        internal string MachineName = null;
        internal string ProcessNameValue = null;
        internal long StartTicksValue = 0;
        internal int ExitCodeValue = 0;

        public string ProcessName
        {
            get { return this.ProcessNameValue; }
        }

        public long StartTicks
        {
            get { return this.StartTicksValue; }
        }

        public IntPtr ProcessHandle
        {
            get
            {
                return this.ProcessHandleValue;
            }
            set
            {
                this.ProcessHandleValue = value;
            }
        }

        public IntPtr ThreadHandle
        {
            get
            {
                return this.ThreadHandleValue;
            }
            set
            {
                this.ThreadHandleValue = value;
            }
        }

        public IntPtr ParentHandle
        {
            get { return this.ParentHandleValue; }
        }

        public int ExitCode
        {
            get
            {
                return this.ExitCodeValue;
            }
            set
            {
                this.ExitCodeValue = value;
            }
        }

        /// <summary>
        /// Declared below the properties that use them; placement does not matter to the
        /// properties. On a freshly constructed instance all three are IntPtr.Zero, but an instance
        /// taken from the pool keeps whatever its previous user stored.
        /// </summary>
        internal IntPtr ProcessHandleValue = IntPtr.Zero;
        internal IntPtr ThreadHandleValue = IntPtr.Zero;
        internal IntPtr ParentHandleValue = IntPtr.Zero;
    }

    /// <summary>
    /// Bounded, thread-safe stack of reusable ProcessEventArgs2 objects. When it is empty, Rent
    /// allocates, and when it is full, Return discards the extra, so neither call waits or fails
    /// for lack of space or items.
    /// </summary>
    internal class ProcessEventArgsPool
    {
        /// <summary>
        /// Serves both as storage and as the lock object. Every read and write of it happens inside
        /// lock(this._pool), which lets Rent and Return run on several threads at once.
        /// </summary>
        private ArrayList _pool;
        /// <summary>
        /// The initializer value 4 never survives construction, because the constructor always
        /// overwrites it.
        /// </summary>
        private int _size = 4;
        public ProcessEventArgsPool()
        {
            // Cap is twice the logical processor count; with 8 processors the pool retains at most
            // 16 objects.
            this._size = System.Environment.ProcessorCount * 2;
            // Initial capacity equals the cap, and Return never adds past the cap, so the list
            // should not need to grow.
            this._pool = new ArrayList(this._size);
        }
        /// <summary>
        /// Returns a pooled instance if one is available, otherwise a new one. A pooled instance
        /// keeps the field values left by its previous user, not the defaults declared in the
        /// class.
        /// </summary>
        public ProcessEventArgs2 Rent()
        {
            lock(this._pool)
            {
                if (this._pool.Count > 0)
                {
                    ProcessEventArgs2 item;
                    // Reads and removes the last element, so no other elements shift. This makes
                    // the pool last-in, first-out: after returning A and then B, the next Rent
                    // gets B.
                    item = (ProcessEventArgs2)this._pool[this._pool.Count - 1];
                    this._pool.RemoveAt(this._pool.Count - 1);
                    return item;
                }
            }
            // Reached only when the list was empty. The allocation happens after the lock is
            // released, so other threads are not held up while the object is constructed.
            return new ProcessEventArgs2();
        }
        /// <summary>
        /// Adds the instance back unless the pool already holds _size items, in which case the
        /// instance is simply not kept. The item is neither checked nor cleared. Returning the same
        /// instance twice stores two references to it, so two later Rent calls could hand out one
        /// shared object.
        /// </summary>
        public void Return(ProcessEventArgs2 item)
        {
            lock(this._pool)
            {
                // Strict less-than keeps the count at or below _size: with a cap of 16, the
                // sixteenth return is kept and the seventeenth is dropped.
                if (this._pool.Count < this._size)
                {
                    this._pool.Add(item);
                }
            }
        }
    }

    /// <summary>
    /// Carries thread event data. ThreadName, CreateTicks and TebAddress have only getters and are
    /// filled through the internal fields. StartAddress, StackBase and Priority also have public
    /// setters. ThreadLabel has no property.
    /// </summary>
    public class ThreadEventArgs2 : System.EventArgs
    {
        internal string ThreadLabel = null;
        internal string ThreadNameValue = null;
        internal long CreateTicksValue = 0;
        internal int PriorityValue = 0;

        public string ThreadName
        {
            get { return this.ThreadNameValue; }
        }

        public long CreateTicks
        {
            get { return this.CreateTicksValue; }
        }

        public IntPtr StartAddress
        {
            get
            {
                return this.StartAddressValue;
            }
            set
            {
                this.StartAddressValue = value;
            }
        }

        public IntPtr StackBase
        {
            get
            {
                return this.StackBaseValue;
            }
            set
            {
                this.StackBaseValue = value;
            }
        }

        public IntPtr TebAddress
        {
            get { return this.TebAddressValue; }
        }

        public int Priority
        {
            get
            {
                return this.PriorityValue;
            }
            set
            {
                this.PriorityValue = value;
            }
        }

        /// <summary>
        /// All three start as IntPtr.Zero only on a new instance; a rented one may hold the
        /// previous user's pointers until they are overwritten.
        /// </summary>
        internal IntPtr StartAddressValue = IntPtr.Zero;
        internal IntPtr StackBaseValue = IntPtr.Zero;
        internal IntPtr TebAddressValue = IntPtr.Zero;
    }

    /// <summary>
    /// Same capped last-in, first-out recycling as ProcessEventArgsPool, applied to
    /// ThreadEventArgs2 with its own list and lock. It therefore shares nothing with the other
    /// pools.
    /// </summary>
    internal class ThreadEventArgsPool
    {
        private ArrayList _pool;
        /// <summary>
        /// Always replaced in the constructor; 4 is never the effective cap.
        /// </summary>
        private int _size = 4;
        public ThreadEventArgsPool()
        {
            // For example, 4 processors give a cap of 8 retained instances.
            this._size = System.Environment.ProcessorCount * 2;
            this._pool = new ArrayList(this._size);
        }
        public ThreadEventArgs2 Rent()
        {
            lock(this._pool)
            {
                // The count is checked and the item removed under the same lock, so two threads
                // cannot both take the last remaining instance.
                if (this._pool.Count > 0)
                {
                    ThreadEventArgs2 item;
                    item = (ThreadEventArgs2)this._pool[this._pool.Count - 1];
                    this._pool.RemoveAt(this._pool.Count - 1);
                    return item;
                }
            }
            // Pool was empty, so a fresh object with all fields at their declared defaults is
            // created.
            return new ThreadEventArgs2();
        }
        /// <summary>
        /// Callers should hand back an instance only once per Rent and must not touch it
        /// afterwards, because the next Rent on any thread may receive it with its data intact.
        /// </summary>
        public void Return(ThreadEventArgs2 item)
        {
            lock(this._pool)
            {
                // Once the pool is full, returned instances are dropped, so steady load beyond the
                // cap turns into ordinary allocation.
                if (this._pool.Count < this._size)
                {
                    this._pool.Add(item);
                }
            }
        }
    }

    /// <summary>
    /// Carries module event data. ModuleBase has only a getter and is filled through
    /// ModuleBaseValue. ModuleFlags can be set by any caller. ModuleLabel has no property.
    /// </summary>
    public class ModuleEventArgs2 : System.EventArgs
    {
        internal string ModuleLabel = null;
        internal int ModuleFlagsValue = 0;

        public IntPtr ModuleBase
        {
            get { return this.ModuleBaseValue; }
        }

        public int ModuleFlags
        {
            get
            {
                return this.ModuleFlagsValue;
            }
            set
            {
                this.ModuleFlagsValue = value;
            }
        }

        /// <summary>
        /// IntPtr.Zero on a new instance; a pooled one keeps the last stored base.
        /// </summary>
        internal IntPtr ModuleBaseValue = IntPtr.Zero;
    }

    /// <summary>
    /// Recycles ModuleEventArgs2 instances the same way as the other pools: capped at twice the
    /// processor count, last in first out, guarded by a lock on the list.
    /// </summary>
    internal class ModuleEventArgsPool
    {
        private ArrayList _pool;
        /// <summary>
        /// Overwritten by the constructor before any Rent or Return can run.
        /// </summary>
        private int _size = 4;
        public ModuleEventArgsPool()
        {
            // Computed once; the cap does not track later changes in the processor count reported
            // by Environment.
            this._size = System.Environment.ProcessorCount * 2;
            this._pool = new ArrayList(this._size);
        }
        public ModuleEventArgs2 Rent()
        {
            lock(this._pool)
            {
                // An empty list falls through the lock to allocation below, so Rent never returns
                // null for an empty pool.
                if (this._pool.Count > 0)
                {
                    ModuleEventArgs2 item;
                    // Cast is needed because ArrayList stores object. It only ever sees
                    // ModuleEventArgs2, since Return accepts no other type.
                    item = (ModuleEventArgs2)this._pool[this._pool.Count - 1];
                    this._pool.RemoveAt(this._pool.Count - 1);
                    return item;
                }
            }
            return new ModuleEventArgs2();
        }
        /// <summary>
        /// No reset happens here. Whatever ModuleFlagsValue or ModuleBaseValue the caller left will
        /// be seen by the next renter.
        /// </summary>
        public void Return(ModuleEventArgs2 item)
        {
            lock(this._pool)
            {
                // Keeps the pool at most _size long; surplus instances are released to the garbage
                // collector.
                if (this._pool.Count < this._size)
                {
                    this._pool.Add(item);
                }
            }
        }
    }

    /// <summary>
    /// Carries image event data. Path, the version parts, PatchLevel and the load and unload ticks
    /// have only getters, so they are written through their internal fields. ImageBase, EntryPoint
    /// and LoadFlags can also be set through properties. ImageLabel has no property.
    /// </summary>
    public class ImageEventArgs2 : System.EventArgs
    {
        internal string ImageLabel = null;
        internal string ImagePathValue = null;
        /// <summary>
        /// The version parts are separate integers; nothing here combines or validates them, so any
        /// int value is accepted.
        /// </summary>
        internal int MajorVersionValue = 0;
        internal int MinorVersionValue = 0;
        internal int BuildNumberValue = 0;
        internal int RevisionNumberValue = 0;
        internal int PatchLevelValue = 0;
        internal long LoadTicksValue = 0;
        internal long UnloadTicksValue = 0;
        internal int LoadFlagsValue = 0;

        public string ImagePath
        {
            get { return this.ImagePathValue; }
        }

        public int MajorVersion
        {
            get { return this.MajorVersionValue; }
        }

        public int MinorVersion
        {
            get { return this.MinorVersionValue; }
        }

        public int BuildNumber
        {
            get { return this.BuildNumberValue; }
        }

        public int RevisionNumber
        {
            get { return this.RevisionNumberValue; }
        }

        public int PatchLevel
        {
            get { return this.PatchLevelValue; }
        }

        public long LoadTicks
        {
            get { return this.LoadTicksValue; }
        }

        public long UnloadTicks
        {
            get { return this.UnloadTicksValue; }
        }

        public IntPtr ImageBase
        {
            get
            {
                return this.ImageBaseValue;
            }
            set
            {
                this.ImageBaseValue = value;
            }
        }

        public IntPtr EntryPoint
        {
            get
            {
                return this.EntryPointValue;
            }
            set
            {
                this.EntryPointValue = value;
            }
        }

        public int LoadFlags
        {
            get
            {
                return this.LoadFlagsValue;
            }
            set
            {
                this.LoadFlagsValue = value;
            }
        }

        /// <summary>
        /// Zero on construction; a reused instance carries the previous image's values until
        /// replaced.
        /// </summary>
        internal IntPtr ImageBaseValue = IntPtr.Zero;
        internal IntPtr EntryPointValue = IntPtr.Zero;
    }

    /// <summary>
    /// Pool for ImageEventArgs2 with the same bounded last-in, first-out behavior. Because of the
    /// many fields this class carries, the renter has to refill every field it relies on.
    /// </summary>
    internal class ImageEventArgsPool
    {
        private ArrayList _pool;
        /// <summary>
        /// Constructor always replaces this value.
        /// </summary>
        private int _size = 4;
        public ImageEventArgsPool()
        {
            // Two retained instances per logical processor.
            this._size = System.Environment.ProcessorCount * 2;
            this._pool = new ArrayList(this._size);
        }
        public ImageEventArgs2 Rent()
        {
            lock(this._pool)
            {
                // Only checked inside the lock, so the count cannot change between the test and
                // the removal.
                if (this._pool.Count > 0)
                {
                    ImageEventArgs2 item;
                    item = (ImageEventArgs2)this._pool[this._pool.Count - 1];
                    this._pool.RemoveAt(this._pool.Count - 1);
                    return item;
                }
            }
            // Fresh instance: strings null, numbers zero, pointers IntPtr.Zero.
            return new ImageEventArgs2();
        }
        /// <summary>
        /// Instances past the cap are not stored, and the method gives no sign of whether the item
        /// was kept.
        /// </summary>
        public void Return(ImageEventArgs2 item)
        {
            lock(this._pool)
            {
                // With a cap of 8 and 8 items already held, the item is dropped.
                if (this._pool.Count < this._size)
                {
                    this._pool.Add(item);
                }
            }
        }
    }

    /// <summary>
    /// Carries registry event data. KeyPath, ValueName and WriteTicks have only getters and come
    /// from the internal fields. KeyHandle, ValueHandle and ValueKind are settable. RegistryLabel
    /// has no property.
    /// </summary>
    public class RegistryEventArgs : System.EventArgs
    {
        internal string RegistryLabel = null;
        internal string KeyPathValue = null;
        internal string ValueNameValue = null;
        internal long WriteTicksValue = 0;
        /// <summary>
        /// Stored as a plain int; nothing in this class restricts or interprets its range.
        /// </summary>
        internal int ValueKindValue = 0;

        public string KeyPath
        {
            get { return this.KeyPathValue; }
        }

        public string ValueName
        {
            get { return this.ValueNameValue; }
        }

        public long WriteTicks
        {
            get { return this.WriteTicksValue; }
        }

        public IntPtr KeyHandle
        {
            get
            {
                return this.KeyHandleValue;
            }
            set
            {
                this.KeyHandleValue = value;
            }
        }

        public IntPtr ValueHandle
        {
            get
            {
                return this.ValueHandleValue;
            }
            set
            {
                this.ValueHandleValue = value;
            }
        }

        public int ValueKind
        {
            get
            {
                return this.ValueKindValue;
            }
            set
            {
                this.ValueKindValue = value;
            }
        }

        /// <summary>
        /// Zero only on a new instance, not after reuse.
        /// </summary>
        internal IntPtr KeyHandleValue = IntPtr.Zero;
        internal IntPtr ValueHandleValue = IntPtr.Zero;
    }

    /// <summary>
    /// Bounded stack of reusable RegistryEventArgs objects sharing the same Rent and Return rules
    /// as the other pools.
    /// </summary>
    internal class RegistryEventArgsPool
    {
        private ArrayList _pool;
        /// <summary>
        /// Overwritten in the constructor.
        /// </summary>
        private int _size = 4;
        public RegistryEventArgsPool()
        {
            // Cap scales with the machine; 2 processors give a cap of 4.
            this._size = System.Environment.ProcessorCount * 2;
            this._pool = new ArrayList(this._size);
        }
        public RegistryEventArgs Rent()
        {
            lock(this._pool)
            {
                if (this._pool.Count > 0)
                {
                    RegistryEventArgs item;
                    // Last element taken, so the most recently returned instance is reused first.
                    item = (RegistryEventArgs)this._pool[this._pool.Count - 1];
                    this._pool.RemoveAt(this._pool.Count - 1);
                    return item;
                }
            }
            // Allocated outside the lock.
            return new RegistryEventArgs();
        }
        /// <summary>
        /// Callers must not keep using the instance after this call, since another thread may rent
        /// it immediately.
        /// </summary>
        public void Return(RegistryEventArgs item)
        {
            lock(this._pool)
            {
                // Guards the cap; at the cap the item is discarded.
                if (this._pool.Count < this._size)
                {
                    this._pool.Add(item);
                }
            }
        }
    }

    /// <summary>
    /// Carries service event data. ServiceName has only a getter and is filled through
    /// ServiceNameValue. ServiceHandle and ServiceState can be set by any caller. ServiceLabel has
    /// no property.
    /// </summary>
    public class ServiceEventArgs : System.EventArgs
    {
        internal string ServiceLabel = null;
        internal string ServiceNameValue = null;
        internal int ServiceStateValue = 0;

        public string ServiceName
        {
            get { return this.ServiceNameValue; }
        }

        public IntPtr ServiceHandle
        {
            get
            {
                return this.ServiceHandleValue;
            }
            set
            {
                this.ServiceHandleValue = value;
            }
        }

        public int ServiceState
        {
            get
            {
                return this.ServiceStateValue;
            }
            set
            {
                this.ServiceStateValue = value;
            }
        }

        /// <summary>
        /// IntPtr.Zero when new; a pooled instance may still hold an earlier handle.
        /// </summary>
        internal IntPtr ServiceHandleValue = IntPtr.Zero;
    }

    /// <summary>
    /// Same bounded, lock-guarded, last-in, first-out pool, for ServiceEventArgs.
    /// </summary>
    internal class ServiceEventArgsPool
    {
        private ArrayList _pool;
        /// <summary>
        /// Replaced by the constructor.
        /// </summary>
        private int _size = 4;
        public ServiceEventArgsPool()
        {
            // Cap fixed at construction as twice the processor count.
            this._size = System.Environment.ProcessorCount * 2;
            this._pool = new ArrayList(this._size);
        }
        public ServiceEventArgs Rent()
        {
            lock(this._pool)
            {
                if (this._pool.Count > 0)
                {
                    ServiceEventArgs item;
                    // Removing from the end keeps each Rent constant-time regardless of pool size.
                    item = (ServiceEventArgs)this._pool[this._pool.Count - 1];
                    this._pool.RemoveAt(this._pool.Count - 1);
                    return item;
                }
            }
            // Empty pool leads to a new instance with declared defaults.
            return new ServiceEventArgs();
        }
        /// <summary>
        /// Return does not reset ServiceNameValue or ServiceStateValue; the next renter sees them.
        /// </summary>
        public void Return(ServiceEventArgs item)
        {
            lock(this._pool)
            {
                // Items beyond _size are dropped rather than stored.
                if (this._pool.Count < this._size)
                {
                    this._pool.Add(item);
                }
            }
        }
    }

    /// <summary>
    /// Carries network event data. HostName, SocketHandle, PortNumber and ConnectTicks have only
    /// getters, so they are written through the internal fields. LocalAddress, RemoteAddress and
    /// Protocol are settable. NetworkLabel has no property.
    /// </summary>
    public class NetworkEventArgs2 : System.EventArgs
    {
        internal string NetworkLabel = null;
        internal string HostNameValue = null;
        /// <summary>
        /// Plain int with no range check in this class.
        /// </summary>
        internal int PortNumberValue = 0;
        internal long ConnectTicksValue = 0;
        internal int ProtocolValue = 0;

        public string HostName
        {
            get { return this.HostNameValue; }
        }

        public IntPtr SocketHandle
        {
            get { return this.SocketHandleValue; }
        }

        public int PortNumber
        {
            get { return this.PortNumberValue; }
        }

        public long ConnectTicks
        {
            get { return this.ConnectTicksValue; }
        }

        public IntPtr LocalAddress
        {
            get
            {
                return this.LocalAddressValue;
            }
            set
            {
                this.LocalAddressValue = value;
            }
        }

        public IntPtr RemoteAddress
        {
            get
            {
                return this.RemoteAddressValue;
            }
            set
            {
                this.RemoteAddressValue = value;
            }
        }

        public int Protocol
        {
            get
            {
                return this.ProtocolValue;
            }
            set
            {
                this.ProtocolValue = value;
            }
        }

        /// <summary>
        /// All three are IntPtr.Zero on a fresh instance only.
        /// </summary>
        internal IntPtr SocketHandleValue = IntPtr.Zero;
        internal IntPtr LocalAddressValue = IntPtr.Zero;
        internal IntPtr RemoteAddressValue = IntPtr.Zero;
    }

    /// <summary>
    /// Recycles NetworkEventArgs2 instances under the same cap and ordering rules as the other
    /// pools.
    /// </summary>
    internal class NetworkEventArgsPool
    {
        private ArrayList _pool;
        /// <summary>
        /// Always overwritten by the constructor.
        /// </summary>
        private int _size = 4;
        public NetworkEventArgsPool()
        {
            // With 16 processors, up to 32 instances are retained.
            this._size = System.Environment.ProcessorCount * 2;
            this._pool = new ArrayList(this._size);
        }
        public NetworkEventArgs2 Rent()
        {
            lock(this._pool)
            {
                if (this._pool.Count > 0)
                {
                    NetworkEventArgs2 item;
                    // Cast from object is valid because only NetworkEventArgs2 is ever added.
                    item = (NetworkEventArgs2)this._pool[this._pool.Count - 1];
                    this._pool.RemoveAt(this._pool.Count - 1);
                    return item;
                }
            }
            // Allocation happens without holding the lock.
            return new NetworkEventArgs2();
        }
        /// <summary>
        /// Returning the same instance twice would place it in the list twice.
        /// </summary>
        public void Return(NetworkEventArgs2 item)
        {
            lock(this._pool)
            {
                // Full pool means the item is not kept.
                if (this._pool.Count < this._size)
                {
                    this._pool.Add(item);
                }
            }
        }
    }

    /// <summary>
    /// Smallest event class: Count is settable by any caller, while CounterLabel has no property.
    /// </summary>
    public class CounterEventArgs : System.EventArgs
    {
        internal string CounterLabel = null;
        internal int CountValue = 0;

        public int Count
        {
            get
            {
                return this.CountValue;
            }
            set
            {
                this.CountValue = value;
            }
        }
    }

    /// <summary>
    /// Pool of CounterEventArgs with the same capped last-in, first-out behavior.
    /// </summary>
    internal class CounterEventArgsPool
    {
        private ArrayList _pool;
        /// <summary>
        /// Constructor replaces this value.
        /// </summary>
        private int _size = 4;
        public CounterEventArgsPool()
        {
            // Cap equals twice the logical processor count.
            this._size = System.Environment.ProcessorCount * 2;
            this._pool = new ArrayList(this._size);
        }
        public CounterEventArgs Rent()
        {
            lock(this._pool)
            {
                if (this._pool.Count > 0)
                {
                    CounterEventArgs item;
                    // The most recent return is handed out first.
                    item = (CounterEventArgs)this._pool[this._pool.Count - 1];
                    this._pool.RemoveAt(this._pool.Count - 1);
                    return item;
                }
            }
            // New instance starts with CountValue at zero; a pooled one keeps its last count.
            return new CounterEventArgs();
        }
        /// <summary>
        /// Count is not cleared, so a renter that increments it rather than assigning it would
        /// build on the previous user's value.
        /// </summary>
        public void Return(CounterEventArgs item)
        {
            lock(this._pool)
            {
                // Keeps the pool within its cap.
                if (this._pool.Count < this._size)
                {
                    this._pool.Add(item);
                }
            }
        }
    }

    /// <summary>
    /// Largest event class, carrying file name, path, attributes, flags, sizes, timestamps, handles
    /// and an error code. FileName, FullPath, IsDirectory, IsHidden, Attributes and Sequence have
    /// only getters and are filled through internal fields; the remaining properties can be set by
    /// any caller. FileLabel has no property.
    /// </summary>
    public class FileEventArgs2 : System.EventArgs
    {
        /// <summary>
        /// The four timestamps start at DateTime.FromFileTimeUtc(0), the Windows file-time epoch,
        /// rather than DateTime.MinValue. Code that checks whether a time was filled in has to
        /// compare against that value, and a pooled instance may instead hold an earlier real time.
        /// </summary>
        internal DateTime CreatedUtcValue = DateTime.FromFileTimeUtc(0);
        internal DateTime ModifiedUtcValue = DateTime.FromFileTimeUtc(0);
        internal DateTime AccessedUtcValue = DateTime.FromFileTimeUtc(0);
        internal DateTime ChangedUtcValue = DateTime.FromFileTimeUtc(0);
        internal string FileLabel = null;
        internal string FileNameValue = null;
        internal string FullPathValue = null;
        /// <summary>
        /// IsDirectory, IsHidden and IsReadOnly are stored apart from AttributesValue, and nothing
        /// here keeps them consistent with it.
        /// </summary>
        internal bool IsDirectoryValue = false;
        internal bool IsHiddenValue = false;
        internal int AttributesValue = 0;
        internal bool IsReadOnlyValue = false;
        internal string ExtensionValue = null;
        internal string OwnerValue = null;
        /// <summary>
        /// Length, AllocatedSize and CompressedSize are independent fields; this class neither
        /// derives one from another nor checks their relative sizes.
        /// </summary>
        internal long LengthValue = 0;
        internal long AllocatedSizeValue = 0;
        internal long CompressedSizeValue = 0;
        internal long InodeValue = 0;
        internal long FlagsValue = 0;
        internal long SequenceValue = 0;
        /// <summary>
        /// Three pointer fields start at IntPtr.Zero and are not cleared on reuse.
        /// </summary>
        internal IntPtr HandleValue = IntPtr.Zero;
        internal IntPtr DescriptorValue = IntPtr.Zero;
        internal IntPtr ContextValue = IntPtr.Zero;
        internal int ErrorCodeValue = 0;

        public string FileName
        {
            get { return this.FileNameValue; }
        }

        public string FullPath
        {
            get { return this.FullPathValue; }
        }

        public bool IsDirectory
        {
            get { return this.IsDirectoryValue; }
        }

        public bool IsHidden
        {
            get { return this.IsHiddenValue; }
        }

        public int Attributes
        {
            get { return this.AttributesValue; }
        }

        public bool IsReadOnly
        {
            get
            {
                return this.IsReadOnlyValue;
            }
            set
            {
                this.IsReadOnlyValue = value;
            }
        }

        public string Extension
        {
            get
            {
                return this.ExtensionValue;
            }
            set
            {
                this.ExtensionValue = value;
            }
        }

        public string Owner
        {
            get
            {
                return this.OwnerValue;
            }
            set
            {
                this.OwnerValue = value;
            }
        }

        public DateTime CreatedUtc
        {
            get
            {
                return this.CreatedUtcValue;
            }
            set
            {
                this.CreatedUtcValue = value;
            }
        }

        public DateTime ModifiedUtc
        {
            get
            {
                return this.ModifiedUtcValue;
            }
            set
            {
                this.ModifiedUtcValue = value;
            }
        }

        public DateTime AccessedUtc
        {
            get
            {
                return this.AccessedUtcValue;
            }
            set
            {
                this.AccessedUtcValue = value;
            }
        }

        public DateTime ChangedUtc
        {
            get
            {
                return this.ChangedUtcValue;
            }
            set
            {
                this.ChangedUtcValue = value;
            }
        }

        public long Length
        {
            get
            {
                return this.LengthValue;
            }
            set
            {
                this.LengthValue = value;
            }
        }

        public long AllocatedSize
        {
            get
            {
                return this.AllocatedSizeValue;
            }
            set
            {
                this.AllocatedSizeValue = value;
            }
        }

        public long CompressedSize
        {
            get
            {
                return this.CompressedSizeValue;
            }
            set
            {
                this.CompressedSizeValue = value;
            }
        }

        public long Inode
        {
            get
            {
                return this.InodeValue;
            }
            set
            {
                this.InodeValue = value;
            }
        }

        public long Flags
        {
            get
            {
                return this.FlagsValue;
            }
            set
            {
                this.FlagsValue = value;
            }
        }

        /// <summary>
        /// Has only a getter; SequenceValue is set through the internal field.
        /// </summary>
        public long Sequence
        {
            get { return this.SequenceValue; }
        }

        public IntPtr Handle
        {
            get
            {
                return this.HandleValue;
            }
            set
            {
                this.HandleValue = value;
            }
        }

        public IntPtr Descriptor
        {
            get
            {
                return this.DescriptorValue;
            }
            set
            {
                this.DescriptorValue = value;
            }
        }

        public IntPtr Context
        {
            get
            {
                return this.ContextValue;
            }
            set
            {
                this.ContextValue = value;
            }
        }

        public int ErrorCode
        {
            get
            {
                return this.ErrorCodeValue;
            }
            set
            {
                this.ErrorCodeValue = value;
            }
        }
    }

    /// <summary>
    /// Pool of FileEventArgs2 instances with the same bounded last-in, first-out rules. With so
    /// many fields, a renter that sets only some of them leaves the rest from the previous use.
    /// </summary>
    internal class FileEventArgsPool
    {
        private ArrayList _pool;
        /// <summary>
        /// Replaced in the constructor.
        /// </summary>
        private int _size = 4;
        public FileEventArgsPool()
        {
            // Twice the processor count; 8 processors give 16.
            this._size = System.Environment.ProcessorCount * 2;
            this._pool = new ArrayList(this._size);
        }
        public FileEventArgs2 Rent()
        {
            lock(this._pool)
            {
                if (this._pool.Count > 0)
                {
                    FileEventArgs2 item;
                    // Reads the last element before removing it; both steps sit in the same locked
                    // block.
                    item = (FileEventArgs2)this._pool[this._pool.Count - 1];
                    this._pool.RemoveAt(this._pool.Count - 1);
                    return item;
                }
            }
            // Fresh instance with epoch timestamps and zero or null elsewhere.
            return new FileEventArgs2();
        }
        /// <summary>
        /// The instance is kept as is, timestamps and handles included.
        /// </summary>
        public void Return(FileEventArgs2 item)
        {
            lock(this._pool)
            {
                // Returns past the cap are dropped.
                if (this._pool.Count < this._size)
                {
                    this._pool.Add(item);
                }
            }
        }
    }

    /// <summary>
    /// Carries handle event data. HandleName and ObjectId have only getters and come from the
    /// internal fields; the others, including three pointer values, have public setters.
    /// HandleLabel has no property.
    /// </summary>
    public class HandleEventArgs2 : System.EventArgs
    {
        internal string HandleLabel = null;
        internal string HandleNameValue = null;
        internal bool IsInheritedValue = false;
        internal string TypeNameValue = null;
        internal long GrantedAccessValue = 0;
        internal long ObjectIdValue = 0;
        internal int ReferenceCountValue = 0;
        internal IntPtr OwnerHandleValue = IntPtr.Zero;
        internal IntPtr DuplicateHandleValue = IntPtr.Zero;
        internal IntPtr TargetHandleValue = IntPtr.Zero;

        public string HandleName
        {
            get { return this.HandleNameValue; }
        }

        public bool IsInherited
        {
            get
            {
                return this.IsInheritedValue;
            }
            set
            {
                this.IsInheritedValue = value;
            }
        }

        public string TypeName
        {
            get
            {
                return this.TypeNameValue;
            }
            set
            {
                this.TypeNameValue = value;
            }
        }

        public long GrantedAccess
        {
            get
            {
                return this.GrantedAccessValue;
            }
            set
            {
                this.GrantedAccessValue = value;
            }
        }

        public long ObjectId
        {
            get { return this.ObjectIdValue; }
        }

        public IntPtr OwnerHandle
        {
            get
            {
                return this.OwnerHandleValue;
            }
            set
            {
                this.OwnerHandleValue = value;
            }
        }

        public IntPtr DuplicateHandle
        {
            get
            {
                return this.DuplicateHandleValue;
            }
            set
            {
                this.DuplicateHandleValue = value;
            }
        }

        public IntPtr TargetHandle
        {
            get
            {
                return this.TargetHandleValue;
            }
            set
            {
                this.TargetHandleValue = value;
            }
        }

        public int ReferenceCount
        {
            get
            {
                return this.ReferenceCountValue;
            }
            set
            {
                this.ReferenceCountValue = value;
            }
        }
    }

    /// <summary>
    /// Same capped, lock-guarded, last-in, first-out pool, for HandleEventArgs2.
    /// </summary>
    internal class HandleEventArgsPool
    {
        private ArrayList _pool;
        /// <summary>
        /// Overwritten by the constructor.
        /// </summary>
        private int _size = 4;
        public HandleEventArgsPool()
        {
            // Cap computed once from the processor count.
            this._size = System.Environment.ProcessorCount * 2;
            this._pool = new ArrayList(this._size);
        }
        public HandleEventArgs2 Rent()
        {
            lock(this._pool)
            {
                if (this._pool.Count > 0)
                {
                    HandleEventArgs2 item;
                    // Most recently returned instance comes out first.
                    item = (HandleEventArgs2)this._pool[this._pool.Count - 1];
                    this._pool.RemoveAt(this._pool.Count - 1);
                    return item;
                }
            }
            // New instance when the pool is empty.
            return new HandleEventArgs2();
        }
        /// <summary>
        /// The three pointer fields and the rest are left as they are for the next renter.
        /// </summary>
        public void Return(HandleEventArgs2 item)
        {
            lock(this._pool)
            {
                // At the cap, the instance is discarded.
                if (this._pool.Count < this._size)
                {
                    this._pool.Add(item);
                }
            }
        }
    }

    /// <summary>
    /// Carries disk and volume event data. VolumeName and AvailableBytes have only getters; the
    /// other properties are settable. The byte counts are separate fields that this class does not
    /// compare or derive from each other. DiskLabel has no property.
    /// </summary>
    public class DiskEventArgs : System.EventArgs
    {
        internal string DiskLabel = null;
        internal string VolumeNameValue = null;
        internal bool IsMountedValue = false;
        internal string MountPointValue = null;
        internal long TotalBytesValue = 0;
        internal long FreeBytesValue = 0;
        internal long AvailableBytesValue = 0;
        internal int SectorSizeValue = 0;
        internal IntPtr DeviceHandleValue = IntPtr.Zero;
        internal IntPtr RootHandleValue = IntPtr.Zero;
        internal IntPtr VolumeHandleValue = IntPtr.Zero;

        public string VolumeName
        {
            get { return this.VolumeNameValue; }
        }

        public bool IsMounted
        {
            get
            {
                return this.IsMountedValue;
            }
            set
            {
                this.IsMountedValue = value;
            }
        }

        public string MountPoint
        {
            get
            {
                return this.MountPointValue;
            }
            set
            {
                this.MountPointValue = value;
            }
        }

        public long TotalBytes
        {
            get
            {
                return this.TotalBytesValue;
            }
            set
            {
                this.TotalBytesValue = value;
            }
        }

        public long FreeBytes
        {
            get
            {
                return this.FreeBytesValue;
            }
            set
            {
                this.FreeBytesValue = value;
            }
        }

        public long AvailableBytes
        {
            get { return this.AvailableBytesValue; }
        }

        public IntPtr DeviceHandle
        {
            get
            {
                return this.DeviceHandleValue;
            }
            set
            {
                this.DeviceHandleValue = value;
            }
        }

        public IntPtr RootHandle
        {
            get
            {
                return this.RootHandleValue;
            }
            set
            {
                this.RootHandleValue = value;
            }
        }

        public IntPtr VolumeHandle
        {
            get
            {
                return this.VolumeHandleValue;
            }
            set
            {
                this.VolumeHandleValue = value;
            }
        }

        public int SectorSize
        {
            get
            {
                return this.SectorSizeValue;
            }
            set
            {
                this.SectorSizeValue = value;
            }
        }
    }

    /// <summary>
    /// Recycles DiskEventArgs instances under the shared pooling rules.
    /// </summary>
    internal class DiskEventArgsPool
    {
        private ArrayList _pool;
        /// <summary>
        /// Replaced in the constructor.
        /// </summary>
        private int _size = 4;
        public DiskEventArgsPool()
        {
            // Two instances per logical processor at most.
            this._size = System.Environment.ProcessorCount * 2;
            this._pool = new ArrayList(this._size);
        }
        public DiskEventArgs Rent()
        {
            lock(this._pool)
            {
                if (this._pool.Count > 0)
                {
                    DiskEventArgs item;
                    // Cast is valid since only DiskEventArgs is added.
                    item = (DiskEventArgs)this._pool[this._pool.Count - 1];
                    this._pool.RemoveAt(this._pool.Count - 1);
                    return item;
                }
            }
            // Allocated outside the lock when the pool is empty.
            return new DiskEventArgs();
        }
        /// <summary>
        /// Size and handle fields are not reset, so stale values remain until the next user sets
        /// them.
        /// </summary>
        public void Return(DiskEventArgs item)
        {
            lock(this._pool)
            {
                // Enforces the cap.
                if (this._pool.Count < this._size)
                {
                    this._pool.Add(item);
                }
            }
        }
    }

    /// <summary>
    /// Carries an HResult and a message as two read-only properties, filled through the internal
    /// fields. It derives from EventArgs, not Exception, so these properties do not hide members of
    /// a base class. ExceptionLabel has no property.
    /// </summary>
    public class ExceptionEventArgs : System.EventArgs
    {
        internal string ExceptionLabel = null;
        internal int HResultValue = 0;
        internal string MessageValue = null;

        public int HResult
        {
            get { return this.HResultValue; }
        }

        public string Message
        {
            get { return this.MessageValue; }
        }
    }

    /// <summary>
    /// Bounded pool of ExceptionEventArgs with the same last-in, first-out behavior.
    /// </summary>
    internal class ExceptionEventArgsPool
    {
        private ArrayList _pool;
        /// <summary>
        /// Overwritten by the constructor.
        /// </summary>
        private int _size = 4;
        public ExceptionEventArgsPool()
        {
            // Cap equals twice the processor count.
            this._size = System.Environment.ProcessorCount * 2;
            this._pool = new ArrayList(this._size);
        }
        public ExceptionEventArgs Rent()
        {
            lock(this._pool)
            {
                if (this._pool.Count > 0)
                {
                    ExceptionEventArgs item;
                    // Taken from the end under the lock.
                    item = (ExceptionEventArgs)this._pool[this._pool.Count - 1];
                    this._pool.RemoveAt(this._pool.Count - 1);
                    return item;
                }
            }
            // Empty pool leads to a new instance with a zero HResult and a null message.
            return new ExceptionEventArgs();
        }
        /// <summary>
        /// A returned instance keeps its message and HResult until the next renter overwrites them.
        /// </summary>
        public void Return(ExceptionEventArgs item)
        {
            lock(this._pool)
            {
                // Full pool drops the item.
                if (this._pool.Count < this._size)
                {
                    this._pool.Add(item);
                }
            }
        }
    }

    /// <summary>
    /// Carries socket event data. Address and SocketDescriptor have only getters; BytesTransferred
    /// can be set by any caller. SocketLabel has no property.
    /// </summary>
    public class SocketEventArgs2 : System.EventArgs
    {
        internal string SocketLabel = null;
        internal string AddressValue = null;
        internal IntPtr SocketDescriptorValue = IntPtr.Zero;
        internal int BytesTransferredValue = 0;

        public string Address
        {
            get { return this.AddressValue; }
        }

        public IntPtr SocketDescriptor
        {
            get { return this.SocketDescriptorValue; }
        }

        public int BytesTransferred
        {
            get
            {
                return this.BytesTransferredValue;
            }
            set
            {
                this.BytesTransferredValue = value;
            }
        }
    }

    /// <summary>
    /// Pool of SocketEventArgs2 instances following the common bounded, lock-guarded pattern.
    /// </summary>
    internal class SocketEventArgsPool
    {
        private ArrayList _pool;
        /// <summary>
        /// Constructor always replaces this.
        /// </summary>
        private int _size = 4;
        public SocketEventArgsPool()
        {
            // 4 processors give a cap of 8.
            this._size = System.Environment.ProcessorCount * 2;
            this._pool = new ArrayList(this._size);
        }
        public SocketEventArgs2 Rent()
        {
            lock(this._pool)
            {
                if (this._pool.Count > 0)
                {
                    SocketEventArgs2 item;
                    // Last in, first out.
                    item = (SocketEventArgs2)this._pool[this._pool.Count - 1];
                    this._pool.RemoveAt(this._pool.Count - 1);
                    return item;
                }
            }
            // New object when none is pooled.
            return new SocketEventArgs2();
        }
        /// <summary>
        /// BytesTransferred is not zeroed; a renter must assign it, not add to it.
        /// </summary>
        public void Return(SocketEventArgs2 item)
        {
            lock(this._pool)
            {
                // Keeps at most _size items.
                if (this._pool.Count < this._size)
                {
                    this._pool.Add(item);
                }
            }
        }
    }

    /// <summary>
    /// Carries window event data. Title, ProcessId, WindowHandle, ThreadId, ParentWindow and
    /// ChildCount have only getters and are filled through internal fields. Visibility, OwnerWindow
    /// and Style can be set by any caller. WindowLabel has no property.
    /// </summary>
    public class WindowEventArgs : System.EventArgs
    {
        internal string WindowLabel = null;
        internal string TitleValue = null;
        internal int ProcessIdValue = 0;
        internal int ThreadIdValue = 0;
        internal int ChildCountValue = 0;
        internal int VisibilityValue = 0;
        internal int StyleValue = 0;
        internal IntPtr WindowHandleValue = IntPtr.Zero;
        internal IntPtr ParentWindowValue = IntPtr.Zero;
        internal IntPtr OwnerWindowValue = IntPtr.Zero;

        public string Title
        {
            get { return this.TitleValue; }
        }

        public int ProcessId
        {
            get { return this.ProcessIdValue; }
        }

        public IntPtr WindowHandle
        {
            get { return this.WindowHandleValue; }
        }

        public int ThreadId
        {
            get { return this.ThreadIdValue; }
        }

        public IntPtr ParentWindow
        {
            get { return this.ParentWindowValue; }
        }

        public int ChildCount
        {
            get { return this.ChildCountValue; }
        }

        public int Visibility
        {
            get
            {
                return this.VisibilityValue;
            }
            set
            {
                this.VisibilityValue = value;
            }
        }

        public IntPtr OwnerWindow
        {
            get
            {
                return this.OwnerWindowValue;
            }
            set
            {
                this.OwnerWindowValue = value;
            }
        }

        public int Style
        {
            get
            {
                return this.StyleValue;
            }
            set
            {
                this.StyleValue = value;
            }
        }
    }

    /// <summary>
    /// Same capped last-in, first-out pool, for WindowEventArgs.
    /// </summary>
    internal class WindowEventArgsPool
    {
        private ArrayList _pool;
        /// <summary>
        /// Replaced in the constructor.
        /// </summary>
        private int _size = 4;
        public WindowEventArgsPool()
        {
            // Cap fixed once from the processor count.
            this._size = System.Environment.ProcessorCount * 2;
            this._pool = new ArrayList(this._size);
        }
        public WindowEventArgs Rent()
        {
            lock(this._pool)
            {
                if (this._pool.Count > 0)
                {
                    WindowEventArgs item;
                    // Most recent return is reused first.
                    item = (WindowEventArgs)this._pool[this._pool.Count - 1];
                    this._pool.RemoveAt(this._pool.Count - 1);
                    return item;
                }
            }
            // Allocated after the lock is released.
            return new WindowEventArgs();
        }
        /// <summary>
        /// Window values from the previous use remain on the instance.
        /// </summary>
        public void Return(WindowEventArgs item)
        {
            lock(this._pool)
            {
                // Surplus returns are not stored.
                if (this._pool.Count < this._size)
                {
                    this._pool.Add(item);
                }
            }
        }
    }

    /// <summary>
    /// Carries timing totals; all four values have public setters, so handlers can change them. The
    /// three time fields are independent longs that this class neither sums nor checks. TimingLabel
    /// has no property.
    /// </summary>
    public class TimingEventArgs : System.EventArgs
    {
        internal string TimingLabel = null;
        internal long KernelTimeValue = 0;
        internal long UserTimeValue = 0;
        internal long IdleTimeValue = 0;
        internal int SampleCountValue = 0;

        public long KernelTime
        {
            get
            {
                return this.KernelTimeValue;
            }
            set
            {
                this.KernelTimeValue = value;
            }
        }

        public long UserTime
        {
            get
            {
                return this.UserTimeValue;
            }
            set
            {
                this.UserTimeValue = value;
            }
        }

        public long IdleTime
        {
            get
            {
                return this.IdleTimeValue;
            }
            set
            {
                this.IdleTimeValue = value;
            }
        }

        public int SampleCount
        {
            get
            {
                return this.SampleCountValue;
            }
            set
            {
                this.SampleCountValue = value;
            }
        }
    }

    /// <summary>
    /// Pool of TimingEventArgs instances with the same bounded, lock-guarded, last-in, first-out
    /// rules as every other pool here.
    /// </summary>
    internal class TimingEventArgsPool
    {
        private ArrayList _pool;
        /// <summary>
        /// Overwritten by the constructor.
        /// </summary>
        private int _size = 4;
        public TimingEventArgsPool()
        {
            // Cap equals twice the logical processor count.
            this._size = System.Environment.ProcessorCount * 2;
            this._pool = new ArrayList(this._size);
        }
        public TimingEventArgs Rent()
        {
            lock(this._pool)
            {
                if (this._pool.Count > 0)
                {
                    TimingEventArgs item;
                    // Cast from object is safe because Return only accepts TimingEventArgs.
                    item = (TimingEventArgs)this._pool[this._pool.Count - 1];
                    this._pool.RemoveAt(this._pool.Count - 1);
                    return item;
                }
            }
            // Fresh instance with all times and the sample count at zero.
            return new TimingEventArgs();
        }
        /// <summary>
        /// Times and counts are kept as is; a renter that accumulates into them rather than
        /// assigning them would include the previous user's totals.
        /// </summary>
        public void Return(TimingEventArgs item)
        {
            lock(this._pool)
            {
                // Once the pool holds _size instances, further returns are dropped.
                if (this._pool.Count < this._size)
                {
                    this._pool.Add(item);
                }
            }
        }
    }
}
