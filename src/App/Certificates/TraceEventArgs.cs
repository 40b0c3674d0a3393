/*
 * Holds data records for trace, thread, file, socket, process, module, image, memory, device,
 * handle, session, counter, context, network, throughput and timer events, each an EventArgs
 * subclass whose internal fields are exposed through properties. Some properties have no setter,
 * so only code in this assembly can change those values, by writing the fields directly. Every
 * type except the timer one has a matching pool that reuses instances. A pool's Rent pops the last
 * stored object from a locked ArrayList or builds a new one, and its Return pushes an object back
 * while fewer than twice the processor count are held. Reused objects keep the field values their
 * previous holder left.
 */
using System;
using System.Collections;

namespace App.Certificates {
/// <summary>
/// Carries one trace record. TraceName and TraceId are read-only to outside code, while the other
/// properties can be set by any holder.
/// </summary>
public class TraceEventArgs : System.EventArgs
{
  /// <summary>
  /// Has no property, so it is visible only inside this assembly.
  /// </summary>
  internal string traceLabel;
  internal string traceName;
  public string TraceName
  {
    get
    {
      return traceName;
    }
  }
  /// <summary>
  /// Public code reads this through TraceId only, so it can be assigned only inside the assembly.
  /// </summary>
  internal int traceId;
  internal bool isCompleted;
  /// <summary>
  /// The four timestamps start at DateTime.FromFileTimeUtc(0), the file-time epoch in UTC, not at
  /// default(DateTime). A reader testing for an unset time must therefore compare against that
  /// epoch value, not DateTime.MinValue.
  /// </summary>
  internal DateTime startTime = DateTime.FromFileTimeUtc(0l);
  internal DateTime endTime = DateTime.FromFileTimeUtc(0l);
  internal DateTime createdTime = DateTime.FromFileTimeUtc(0l);
  internal DateTime updatedTime = DateTime.FromFileTimeUtc(0l);
  /// <summary>
  /// Tick and byte fields are independent, and nothing here derives ElapsedTicks from StartTicks
  /// and EndTicks. For example, start 1000 and end 1500 leaves ElapsedTicks at whatever was last
  /// stored until someone sets it to 500.
  /// </summary>
  internal long startTicks;
  internal long endTicks;
  internal long elapsedTicks;
  internal long cpuTicks;
  internal long ioBytes;
  internal int processId;
  internal string hostName;
  internal string userName;
  internal int threadCount;
  public int TraceId
  {
    get
    {
      return traceId;
    }
  }
  /// <summary>
  /// Unlike TraceId and TraceName, completion state can be changed by any holder of the object.
  /// </summary>
  public bool IsCompleted
  {
    get
    {
      return isCompleted;
    }
    set
    {
      isCompleted = value;
    }
  }
  public DateTime StartTime
  {
    get
    {
      return startTime;
    }
    set
    {
      startTime = value;
    }
  }
  public DateTime EndTime
  {
    get
    {
      return endTime;
    }
    set
    {
      endTime = value;
    }
  }
  public DateTime CreatedTime
  {
    get
    {
      return createdTime;
    }
    set
    {
      createdTime = value;
    }
  }
  public DateTime UpdatedTime
  {
    get
    {
      return updatedTime;
    }
    set
    {
      updatedTime = value;
    }
  }
  public long StartTicks
  {
    get
    {
      return startTicks;
    }
    set
    {
      startTicks = value;
    }
  }
  public long EndTicks
  {
    get
    {
      return endTicks;
    }
    set
    {
      endTicks = value;
    }
  }
  public long ElapsedTicks
  {
    get
    {
      return elapsedTicks;
    }
    set
    {
      elapsedTicks = value;
    }
  }
  public long CpuTicks
  {
    get
    {
      return cpuTicks;
    }
    set
    {
      cpuTicks = value;
    }
  }
  public long IoBytes
  {
    get
    {
      return ioBytes;
    }
    set
    {
      ioBytes = value;
    }
  }
  public int ProcessId
  {
    get
    {
      return processId;
    }
    set
    {
      processId = value;
    }
  }
  public string HostName
  {
    get
    {
      return hostName;
    }
    set
    {
      hostName = value;
    }
  }
  public string UserName
  {
    get
    {
      return userName;
    }
    set
    {
      userName = value;
    }
  }
  public int ThreadCount
  {
    get
    {
      return threadCount;
    }
    set
    {
      threadCount = value;
    }
  }
};
/// <summary>
/// Keeps spare TraceEventArgs for reuse in a list used as a stack. The pools that follow repeat
/// this pattern for their own argument type.
/// </summary>
internal class TraceArgsPool
{
  /// <summary>
  /// Serves both as the store and as the lock object. It is assigned once in the constructor, so
  /// every lock in Rent and Return uses the same instance.
  /// </summary>
  ArrayList items;
  /// <summary>
  /// The initializer value of 4 is always overwritten by the constructor before any Rent or Return
  /// can run.
  /// </summary>
  private int capacity = 4;
  public TraceArgsPool()
  {
    // The bound scales with the machine. For example, 8 logical processors gives 16, so at most 16
    // idle objects are held.
    capacity = System.Environment.ProcessorCount * 2;
    // The list is pre-sized to the bound, so Adds up to capacity do not make it grow.
    items = new System.Collections.ArrayList(capacity);
  }
  /// <summary>
  /// Hands out the most recently returned object first, or a new one when the list is empty. A
  /// reused object keeps all the field values its last user set, so a caller must assign every
  /// field it relies on.
  /// </summary>
  public TraceEventArgs Rent()
  {
    lock (items)
    {
      TraceEventArgs args;
      if (items.Count > 0)
      {
        // Reads from the end, so RemoveAt shifts no elements. Reading and removing both happen
        // under one lock, so two threads cannot receive the same stored instance.
        args = (TraceEventArgs)items[items.Count - 1];
        items.RemoveAt(items.Count - 1);
        return args;
      }
    }
    // Reached only when the list was empty. Allocation happens after the lock is released, so
    // other threads are not held up while the object is constructed.
    return new TraceEventArgs();
  }
  /// <summary>
  /// Adds the argument exactly as given, null or already stored alike. A later Rent hands back
  /// whatever was added, so returning one instance twice lets two renters share it.
  /// </summary>
  public void Return(TraceEventArgs args)
  {
    lock (items)
    {
      // Once the list holds capacity items, further returns are not kept. With a capacity of 16
      // and 16 stored, the 17th returned object is dropped and left to the garbage collector.
      if (items.Count < capacity)
        items.Add(args);
    }
  }
};
/// <summary>
/// A small thread record. ThreadStamp is read-only to outside code, and threadLabel is reachable
/// only inside the assembly.
/// </summary>
public class ThreadEventArgs : System.EventArgs
{
  internal string threadLabel;
  internal long threadStamp;
  public long ThreadStamp
  {
    get
    {
      return threadStamp;
    }
  }
  internal string threadName;
  internal int threadState;
  public string ThreadName
  {
    get
    {
      return threadName;
    }
    set
    {
      threadName = value;
    }
  }
  public int ThreadState
  {
    get
    {
      return threadState;
    }
    set
    {
      threadState = value;
    }
  }
};
/// <summary>
/// Same bounded stack pool as above, holding ThreadEventArgs.
/// </summary>
internal class ThreadArgsPool
{
  ArrayList items;
  private int capacity = 4;
  public ThreadArgsPool()
  {
    capacity = System.Environment.ProcessorCount * 2;
    items = new System.Collections.ArrayList(capacity);
  }
  /// <summary>
  /// Returns the last stored instance with its previous values, or a fresh one whose fields are all
  /// defaults.
  /// </summary>
  public ThreadEventArgs Rent()
  {
    lock (items)
    {
      ThreadEventArgs args;
      if (items.Count > 0)
      {
        args = (ThreadEventArgs)items[items.Count - 1];
        items.RemoveAt(items.Count - 1);
        return args;
      }
    }
    return new ThreadEventArgs();
  }
  /// <summary>
  /// Stores the instance only while below capacity, with no reset of its fields.
  /// </summary>
  public void Return(ThreadEventArgs args)
  {
    lock (items)
    {
      if (items.Count < capacity)
        items.Add(args);
    }
  }
};
/// <summary>
/// Describes a file operation. Path, size, handle, flags and offset are read-only to outside code,
/// while mode, read and write handles and attempt count are settable. The three IntPtr fields start
/// at IntPtr.Zero and are plain stored values: nothing here opens or closes them.
/// </summary>
public class FileEventArgs : System.EventArgs
{
  internal IntPtr fileHandle = IntPtr.Zero;
  internal string fileLabel;
  public string FilePath
  {
    get
    {
      return filePath;
    }
  }
  internal string filePath;
  /// <summary>
  /// Stored as int, unlike the long fileOffset, so its range ends at int.MaxValue.
  /// </summary>
  internal int fileSize;
  public int FileSize
  {
    get
    {
      return fileSize;
    }
  }
  public IntPtr FileHandle
  {
    get
    {
      return fileHandle;
    }
  }
  internal int fileFlags;
  public int FileFlags
  {
    get
    {
      return fileFlags;
    }
  }
  internal int fileMode;
  public int FileMode
  {
    get
    {
      return fileMode;
    }
    set
    {
      fileMode = value;
    }
  }
  internal long fileOffset;
  public long FileOffset
  {
    get
    {
      return fileOffset;
    }
  }
  internal IntPtr readHandle = IntPtr.Zero;
  public IntPtr ReadHandle
  {
    get
    {
      return readHandle;
    }
    set
    {
      readHandle = value;
    }
  }
  internal IntPtr writeHandle = IntPtr.Zero;
  public IntPtr WriteHandle
  {
    get
    {
      return writeHandle;
    }
    set
    {
      writeHandle = value;
    }
  }
  internal int fileAttempts;
  public int FileAttempts
  {
    get
    {
      return fileAttempts;
    }
    set
    {
      fileAttempts = value;
    }
  }
};
/// <summary>
/// Pools FileEventArgs. A rented instance may still carry the handle values left by its previous
/// user.
/// </summary>
internal class FileArgsPool
{
  ArrayList items;
  private int capacity = 4;
  public FileArgsPool()
  {
    capacity = System.Environment.ProcessorCount * 2;
    items = new System.Collections.ArrayList(capacity);
  }
  /// <summary>
  /// Pops under the lock and falls back to construction outside it, matching the other pools.
  /// </summary>
  public FileEventArgs Rent()
  {
    lock (items)
    {
      FileEventArgs args;
      if (items.Count > 0)
      {
        args = (FileEventArgs)items[items.Count - 1];
        items.RemoveAt(items.Count - 1);
        return args;
      }
    }
    return new FileEventArgs();
  }
  /// <summary>
  /// Keeps at most twice the processor count of instances; extras are dropped.
  /// </summary>
  public void Return(FileEventArgs args)
  {
    lock (items)
    {
      if (items.Count < capacity)
        items.Add(args);
    }
  }
};
/// <summary>
/// Describes a socket. Address, handle and ticks are read-only to outside code, and socketName has
/// no property at all.
/// </summary>
public class SocketEventArgs : System.EventArgs
{
  internal IntPtr socketHandle = IntPtr.Zero;
  internal string socketName;
  internal string socketAddress;
  public string SocketAddress
  {
    get
    {
      return socketAddress;
    }
  }
  public IntPtr SocketHandle
  {
    get
    {
      return socketHandle;
    }
  }
  internal int socketPort;
  public int SocketPort
  {
    get
    {
      return socketPort;
    }
    set
    {
      socketPort = value;
    }
  }
  internal long socketTicks;
  public long SocketTicks
  {
    get
    {
      return socketTicks;
    }
  }
  internal IntPtr remoteHandle = IntPtr.Zero;
  public IntPtr RemoteHandle
  {
    get
    {
      return remoteHandle;
    }
    set
    {
      remoteHandle = value;
    }
  }
  internal IntPtr localHandle = IntPtr.Zero;
  public IntPtr LocalHandle
  {
    get
    {
      return localHandle;
    }
    set
    {
      localHandle = value;
    }
  }
  internal int socketFlags;
  public int SocketFlags
  {
    get
    {
      return socketFlags;
    }
    set
    {
      socketFlags = value;
    }
  }
};
/// <summary>
/// Bounded stack pool for SocketEventArgs, sized from the processor count.
/// </summary>
internal class SocketArgsPool
{
  ArrayList items;
  private int capacity = 4;
  public SocketArgsPool()
  {
    capacity = System.Environment.ProcessorCount * 2;
    items = new System.Collections.ArrayList(capacity);
  }
  /// <summary>
  /// A reused instance keeps its old port, flags and handle values until they are overwritten.
  /// </summary>
  public SocketEventArgs Rent()
  {
    lock (items)
    {
      SocketEventArgs args;
      if (items.Count > 0)
      {
        args = (SocketEventArgs)items[items.Count - 1];
        items.RemoveAt(items.Count - 1);
        return args;
      }
    }
    return new SocketEventArgs();
  }
  /// <summary>
  /// Returned instances beyond capacity are not stored.
  /// </summary>
  public void Return(SocketEventArgs args)
  {
    lock (items)
    {
      if (items.Count < capacity)
        items.Add(args);
    }
  }
};
/// <summary>
/// The public ProcessId property is backed by processIdValue, not by a field named processId. The
/// processName field has no property and is visible only inside the assembly.
/// </summary>
public class ProcessEventArgs : System.EventArgs
{
  internal string processName;
  internal int processIdValue;
  public int ProcessId
  {
    get
    {
      return processIdValue;
    }
    set
    {
      processIdValue = value;
    }
  }
  internal int parentProcessId;
  public int ParentProcessId
  {
    get
    {
      return parentProcessId;
    }
    set
    {
      parentProcessId = value;
    }
  }
};
/// <summary>
/// Bounded stack pool for ProcessEventArgs.
/// </summary>
internal class ProcessArgsPool
{
  ArrayList items;
  private int capacity = 4;
  public ProcessArgsPool()
  {
    capacity = System.Environment.ProcessorCount * 2;
    items = new System.Collections.ArrayList(capacity);
  }
  public ProcessEventArgs Rent()
  {
    lock (items)
    {
      ProcessEventArgs args;
      if (items.Count > 0)
      {
        args = (ProcessEventArgs)items[items.Count - 1];
        items.RemoveAt(items.Count - 1);
        return args;
      }
    }
    return new ProcessEventArgs();
  }
  public void Return(ProcessEventArgs args)
  {
    lock (items)
    {
      if (items.Count < capacity)
        items.Add(args);
    }
  }
};
/// <summary>
/// Module record whose name and index are both settable by any holder; moduleLabel stays internal.
/// </summary>
public class ModuleEventArgs : System.EventArgs
{
  internal string moduleLabel;
  internal string moduleName;
  public string ModuleName
  {
    get
    {
      return moduleName;
    }
    set
    {
      moduleName = value;
    }
  }
  internal int moduleIndex;
  public int ModuleIndex
  {
    get
    {
      return moduleIndex;
    }
    set
    {
      moduleIndex = value;
    }
  }
};
/// <summary>
/// Bounded stack pool for ModuleEventArgs.
/// </summary>
internal class ModuleArgsPool
{
  ArrayList items;
  private int capacity = 4;
  public ModuleArgsPool()
  {
    capacity = System.Environment.ProcessorCount * 2;
    items = new System.Collections.ArrayList(capacity);
  }
  public ModuleEventArgs Rent()
  {
    lock (items)
    {
      ModuleEventArgs args;
      if (items.Count > 0)
      {
        args = (ModuleEventArgs)items[items.Count - 1];
        items.RemoveAt(items.Count - 1);
        return args;
      }
    }
    return new ModuleEventArgs();
  }
  public void Return(ModuleEventArgs args)
  {
    lock (items)
    {
      if (items.Count < capacity)
        items.Add(args);
    }
  }
};
/// <summary>
/// Describes a loaded image. Base address, entry address, size and checksum are read-only to
/// outside code; only ImageFlags has a setter.
/// </summary>
public class ImageEventArgs : System.EventArgs
{
  internal IntPtr imageBaseAddress = IntPtr.Zero;
  internal string imageLabel;
  internal int imageSize;
  public int ImageSize
  {
    get
    {
      return imageSize;
    }
  }
  internal IntPtr imageEntryAddress = IntPtr.Zero;
  public IntPtr ImageEntryAddress
  {
    get
    {
      return imageEntryAddress;
    }
  }
  internal int imageChecksum;
  public int ImageChecksum
  {
    get
    {
      return imageChecksum;
    }
  }
  internal int imageFlags;
  public int ImageFlags
  {
    get
    {
      return imageFlags;
    }
    set
    {
      imageFlags = value;
    }
  }
  /// <summary>
  /// The base address is declared first among the fields but exposed last; it is read-only outside
  /// the assembly.
  /// </summary>
  public IntPtr ImageBaseAddress
  {
    get
    {
      return imageBaseAddress;
    }
  }
};
/// <summary>
/// Bounded stack pool for ImageEventArgs.
/// </summary>
internal class ImageArgsPool
{
  ArrayList items;
  private int capacity = 4;
  public ImageArgsPool()
  {
    capacity = System.Environment.ProcessorCount * 2;
    items = new System.Collections.ArrayList(capacity);
  }
  public ImageEventArgs Rent()
  {
    lock (items)
    {
      ImageEventArgs args;
      if (items.Count > 0)
      {
        args = (ImageEventArgs)items[items.Count - 1];
        items.RemoveAt(items.Count - 1);
        return args;
      }
    }
    return new ImageEventArgs();
  }
  public void Return(ImageEventArgs args)
  {
    lock (items)
    {
      if (items.Count < capacity)
        items.Add(args);
    }
  }
};
/// <summary>
/// Memory figures that are all settable. Nothing relates MemoryUsed to MemoryLimit, so a used value
/// above the limit is stored as is.
/// </summary>
public class MemoryEventArgs : System.EventArgs
{
  internal string memoryLabel;
  internal long memoryUsed;
  public long MemoryUsed
  {
    get
    {
      return memoryUsed;
    }
    set
    {
      memoryUsed = value;
    }
  }
  internal long memoryLimit;
  public long MemoryLimit
  {
    get
    {
      return memoryLimit;
    }
    set
    {
      memoryLimit = value;
    }
  }
  internal int memoryRegion;
  public int MemoryRegion
  {
    get
    {
      return memoryRegion;
    }
    set
    {
      memoryRegion = value;
    }
  }
};
/// <summary>
/// Bounded stack pool for MemoryEventArgs.
/// </summary>
internal class MemoryArgsPool
{
  ArrayList items;
  private int capacity = 4;
  public MemoryArgsPool()
  {
    capacity = System.Environment.ProcessorCount * 2;
    items = new System.Collections.ArrayList(capacity);
  }
  public MemoryEventArgs Rent()
  {
    lock (items)
    {
      MemoryEventArgs args;
      if (items.Count > 0)
      {
        args = (MemoryEventArgs)items[items.Count - 1];
        items.RemoveAt(items.Count - 1);
        return args;
      }
    }
    return new MemoryEventArgs();
  }
  public void Return(MemoryEventArgs args)
  {
    lock (items)
    {
      if (items.Count < capacity)
        items.Add(args);
    }
  }
};
/// <summary>
/// Device record. Name, id, handle, type, parent handle and status are read-only to outside code;
/// only DeviceCode and DeviceFlags can be set publicly.
/// </summary>
public class DeviceEventArgs : System.EventArgs
{
  internal IntPtr deviceHandle = IntPtr.Zero;
  internal string deviceLabel;
  internal string deviceName;
  public string DeviceName
  {
    get
    {
      return deviceName;
    }
  }
  internal int deviceId;
  public int DeviceId
  {
    get
    {
      return deviceId;
    }
  }
  public IntPtr DeviceHandle
  {
    get
    {
      return deviceHandle;
    }
  }
  internal int deviceType;
  public int DeviceType
  {
    get
    {
      return deviceType;
    }
  }
  internal IntPtr deviceParentHandle = IntPtr.Zero;
  public IntPtr DeviceParentHandle
  {
    get
    {
      return deviceParentHandle;
    }
  }
  internal int deviceStatus;
  public int DeviceStatus
  {
    get
    {
      return deviceStatus;
    }
  }
  internal int deviceCode;
  public int DeviceCode
  {
    get
    {
      return deviceCode;
    }
    set
    {
      deviceCode = value;
    }
  }
  internal int deviceFlags;
  public int DeviceFlags
  {
    get
    {
      return deviceFlags;
    }
    set
    {
      deviceFlags = value;
    }
  }
};
/// <summary>
/// Bounded stack pool for DeviceEventArgs.
/// </summary>
internal class DeviceArgsPool
{
  ArrayList items;
  private int capacity = 4;
  public DeviceArgsPool()
  {
    capacity = System.Environment.ProcessorCount * 2;
    items = new System.Collections.ArrayList(capacity);
  }
  public DeviceEventArgs Rent()
  {
    lock (items)
    {
      DeviceEventArgs args;
      if (items.Count > 0)
      {
        args = (DeviceEventArgs)items[items.Count - 1];
        items.RemoveAt(items.Count - 1);
        return args;
      }
    }
    return new DeviceEventArgs();
  }
  public void Return(DeviceEventArgs args)
  {
    lock (items)
    {
      if (items.Count < capacity)
        items.Add(args);
    }
  }
};
/// <summary>
/// IsHandleValid is a separate flag from HandleValue. Setting HandleValue to IntPtr.Zero leaves the
/// flag unchanged, so the two must be kept consistent by whoever fills the object.
/// </summary>
public class HandleEventArgs : System.EventArgs
{
  internal IntPtr handleValue = IntPtr.Zero;
  internal string handleLabel;
  internal string handleName;
  public string HandleName
  {
    get
    {
      return handleName;
    }
  }
  internal bool handleValid;
  public bool IsHandleValid
  {
    get
    {
      return handleValid;
    }
    set
    {
      handleValid = value;
    }
  }
  public IntPtr HandleValue
  {
    get
    {
      return handleValue;
    }
    set
    {
      handleValue = value;
    }
  }
  internal int handleCount;
  public int HandleCount
  {
    get
    {
      return handleCount;
    }
    set
    {
      handleCount = value;
    }
  }
};
/// <summary>
/// Bounded stack pool for HandleEventArgs. A reused instance may still report the old handle as
/// valid.
/// </summary>
internal class HandleArgsPool
{
  ArrayList items;
  private int capacity = 4;
  public HandleArgsPool()
  {
    capacity = System.Environment.ProcessorCount * 2;
    items = new System.Collections.ArrayList(capacity);
  }
  public HandleEventArgs Rent()
  {
    lock (items)
    {
      HandleEventArgs args;
      if (items.Count > 0)
      {
        args = (HandleEventArgs)items[items.Count - 1];
        items.RemoveAt(items.Count - 1);
        return args;
      }
    }
    return new HandleEventArgs();
  }
  public void Return(HandleEventArgs args)
  {
    lock (items)
    {
      if (items.Count < capacity)
        items.Add(args);
    }
  }
};
/// <summary>
/// Session record. Start, end and duration are separate stored fields with no derivation between
/// them. Active and paused are independent booleans, so both can read true at once.
/// </summary>
public class SessionEventArgs : System.EventArgs
{
  internal IntPtr sessionHandle = IntPtr.Zero;
  internal string sessionLabel;
  internal string sessionName;
  public string SessionName
  {
    get
    {
      return sessionName;
    }
  }
  internal long sessionStart;
  public long SessionStart
  {
    get
    {
      return sessionStart;
    }
  }
  internal long sessionEnd;
  public long SessionEnd
  {
    get
    {
      return sessionEnd;
    }
  }
  internal int sessionCount;
  public int SessionCount
  {
    get
    {
      return sessionCount;
    }
  }
  internal bool sessionActive;
  public bool IsSessionActive
  {
    get
    {
      return sessionActive;
    }
  }
  internal bool sessionPaused;
  public bool IsSessionPaused
  {
    get
    {
      return sessionPaused;
    }
  }
  internal long sessionDuration;
  public long SessionDuration
  {
    get
    {
      return sessionDuration;
    }
  }
  /// <summary>
  /// Declared among the read-only fields but exposed with a setter through SessionParentHandle
  /// below.
  /// </summary>
  internal IntPtr sessionParentHandle = IntPtr.Zero;
  public IntPtr SessionHandle
  {
    get
    {
      return sessionHandle;
    }
    set
    {
      sessionHandle = value;
    }
  }
  public IntPtr SessionParentHandle
  {
    get
    {
      return sessionParentHandle;
    }
    set
    {
      sessionParentHandle = value;
    }
  }
  internal int sessionState;
  public int SessionState
  {
    get
    {
      return sessionState;
    }
    set
    {
      sessionState = value;
    }
  }
};
/// <summary>
/// Bounded stack pool for SessionEventArgs.
/// </summary>
internal class SessionArgsPool
{
  ArrayList items;
  private int capacity = 4;
  public SessionArgsPool()
  {
    capacity = System.Environment.ProcessorCount * 2;
    items = new System.Collections.ArrayList(capacity);
  }
  public SessionEventArgs Rent()
  {
    lock (items)
    {
      SessionEventArgs args;
      if (items.Count > 0)
      {
        args = (SessionEventArgs)items[items.Count - 1];
        items.RemoveAt(items.Count - 1);
        return args;
      }
    }
    return new SessionEventArgs();
  }
  public void Return(SessionEventArgs args)
  {
    lock (items)
    {
      if (items.Count < capacity)
        items.Add(args);
    }
  }
};
/// <summary>
/// Holds a single settable counter value; counterLabel stays internal.
/// </summary>
public class CounterEventArgs2 : System.EventArgs
{
  internal string counterLabel;
  internal int counterValue;
  public int CounterValue
  {
    get
    {
      return counterValue;
    }
    set
    {
      counterValue = value;
    }
  }
};
/// <summary>
/// Pools CounterEventArgs2 instances, following the same rent and return rules.
/// </summary>
internal class CounterArgsPool
{
  ArrayList items;
  private int capacity = 4;
  public CounterArgsPool()
  {
    capacity = System.Environment.ProcessorCount * 2;
    items = new System.Collections.ArrayList(capacity);
  }
  public CounterEventArgs2 Rent()
  {
    lock (items)
    {
      CounterEventArgs2 args;
      if (items.Count > 0)
      {
        args = (CounterEventArgs2)items[items.Count - 1];
        items.RemoveAt(items.Count - 1);
        return args;
      }
    }
    return new CounterEventArgs2();
  }
  public void Return(CounterEventArgs2 args)
  {
    lock (items)
    {
      if (items.Count < capacity)
        items.Add(args);
    }
  }
};
/// <summary>
/// Context record with three distinct handle fields: parent, own and owner. Only the parent and
/// owner handles have public setters; ContextHandle is read-only outside the assembly.
/// </summary>
public class ContextEventArgs : System.EventArgs
{
  /// <summary>
  /// Declared first, but its property ContextParentHandle appears after the other members.
  /// </summary>
  internal IntPtr contextParentHandle = IntPtr.Zero;
  internal string contextLabel;
  internal string contextName;
  public string ContextName
  {
    get
    {
      return contextName;
    }
  }
  internal int contextDepth;
  public int ContextDepth
  {
    get
    {
      return contextDepth;
    }
  }
  /// <summary>
  /// Start, end, ticks and bytes are stored values that outside code can only read; none is
  /// computed from another.
  /// </summary>
  internal long contextStart;
  public long ContextStart
  {
    get
    {
      return contextStart;
    }
  }
  internal long contextEnd;
  public long ContextEnd
  {
    get
    {
      return contextEnd;
    }
  }
  internal long contextTimeout;
  public long ContextTimeout
  {
    get
    {
      return contextTimeout;
    }
    set
    {
      contextTimeout = value;
    }
  }
  internal int contextRetries;
  public int ContextRetries
  {
    get
    {
      return contextRetries;
    }
    set
    {
      contextRetries = value;
    }
  }
  internal IntPtr contextHandle = IntPtr.Zero;
  public IntPtr ContextHandle
  {
    get
    {
      return contextHandle;
    }
  }
  internal long contextBytes;
  public long ContextBytes
  {
    get
    {
      return contextBytes;
    }
  }
  internal int contextPriority;
  public int ContextPriority
  {
    get
    {
      return contextPriority;
    }
    set
    {
      contextPriority = value;
    }
  }
  internal int contextFlags;
  public int ContextFlags
  {
    get
    {
      return contextFlags;
    }
    set
    {
      contextFlags = value;
    }
  }
  internal long contextTicks;
  public long ContextTicks
  {
    get
    {
      return contextTicks;
    }
  }
  /// <summary>
  /// A separate field from contextHandle and contextParentHandle, each with its own property.
  /// </summary>
  internal IntPtr contextOwnerHandle = IntPtr.Zero;
  public IntPtr ContextParentHandle
  {
    get
    {
      return contextParentHandle;
    }
    set
    {
      contextParentHandle = value;
    }
  }
  public IntPtr ContextOwnerHandle
  {
    get
    {
      return contextOwnerHandle;
    }
    set
    {
      contextOwnerHandle = value;
    }
  }
  internal int contextIndex;
  public int ContextIndex
  {
    get
    {
      return contextIndex;
    }
    set
    {
      contextIndex = value;
    }
  }
};
/// <summary>
/// Bounded stack pool for ContextEventArgs.
/// </summary>
internal class ContextArgsPool
{
  ArrayList items;
  private int capacity = 4;
  public ContextArgsPool()
  {
    capacity = System.Environment.ProcessorCount * 2;
    items = new System.Collections.ArrayList(capacity);
  }
  public ContextEventArgs Rent()
  {
    lock (items)
    {
      ContextEventArgs args;
      if (items.Count > 0)
      {
        args = (ContextEventArgs)items[items.Count - 1];
        items.RemoveAt(items.Count - 1);
        return args;
      }
    }
    return new ContextEventArgs();
  }
  public void Return(ContextEventArgs args)
  {
    lock (items)
    {
      if (items.Count < capacity)
        items.Add(args);
    }
  }
};
/// <summary>
/// Network record. Host, byte counts, latency, port, socket, packet count and timestamp are
/// read-only to outside code. Jitter, protocol, local and remote handles and retries are settable.
/// </summary>
public class NetworkEventArgs : System.EventArgs
{
  internal IntPtr networkSocket = IntPtr.Zero;
  internal string networkLabel;
  internal string networkHost;
  public string NetworkHost
  {
    get
    {
      return networkHost;
    }
  }
  internal long networkSentBytes;
  public long NetworkSentBytes
  {
    get
    {
      return networkSentBytes;
    }
  }
  internal long networkReceivedBytes;
  public long NetworkReceivedBytes
  {
    get
    {
      return networkReceivedBytes;
    }
  }
  internal long networkLatency;
  public long NetworkLatency
  {
    get
    {
      return networkLatency;
    }
  }
  internal long networkJitter;
  public long NetworkJitter
  {
    get
    {
      return networkJitter;
    }
    set
    {
      networkJitter = value;
    }
  }
  internal int networkPort;
  public int NetworkPort
  {
    get
    {
      return networkPort;
    }
  }
  /// <summary>
  /// Backs NetworkLocalHandle further down, not NetworkSocket, which returns networkSocket.
  /// </summary>
  internal IntPtr networkLocalHandle = IntPtr.Zero;
  public IntPtr NetworkSocket
  {
    get
    {
      return networkSocket;
    }
  }
  internal long networkPacketCount;
  public long NetworkPacketCount
  {
    get
    {
      return networkPacketCount;
    }
  }
  internal int networkProtocol;
  public int NetworkProtocol
  {
    get
    {
      return networkProtocol;
    }
    set
    {
      networkProtocol = value;
    }
  }
  internal long networkTimestamp;
  public long NetworkTimestamp
  {
    get
    {
      return networkTimestamp;
    }
  }
  /// <summary>
  /// Backs NetworkRemoteHandle and is independent of both networkSocket and networkLocalHandle.
  /// </summary>
  internal IntPtr networkRemoteHandle = IntPtr.Zero;
  public IntPtr NetworkLocalHandle
  {
    get
    {
      return networkLocalHandle;
    }
    set
    {
      networkLocalHandle = value;
    }
  }
  public IntPtr NetworkRemoteHandle
  {
    get
    {
      return networkRemoteHandle;
    }
    set
    {
      networkRemoteHandle = value;
    }
  }
  internal int networkRetries;
  public int NetworkRetries
  {
    get
    {
      return networkRetries;
    }
    set
    {
      networkRetries = value;
    }
  }
};
/// <summary>
/// Bounded stack pool for NetworkEventArgs.
/// </summary>
internal class NetworkArgsPool
{
  ArrayList items;
  private int capacity = 4;
  public NetworkArgsPool()
  {
    capacity = System.Environment.ProcessorCount * 2;
    items = new System.Collections.ArrayList(capacity);
  }
  public NetworkEventArgs Rent()
  {
    lock (items)
    {
      NetworkEventArgs args;
      if (items.Count > 0)
      {
        args = (NetworkEventArgs)items[items.Count - 1];
        items.RemoveAt(items.Count - 1);
        return args;
      }
    }
    return new NetworkEventArgs();
  }
  public void Return(NetworkEventArgs args)
  {
    lock (items)
    {
      if (items.Count < capacity)
        items.Add(args);
    }
  }
};
/// <summary>
/// Throughput summary. Minimum, maximum, average, sample count and window are stored as given and
/// not computed here. For example, minimum 10, maximum 5 and average 20 would be held without
/// complaint.
/// </summary>
public class ThroughputEventArgs : System.EventArgs
{
  internal IntPtr throughputHandle = IntPtr.Zero;
  internal string throughputLabel;
  internal string throughputUnit;
  public string ThroughputUnit
  {
    get
    {
      return throughputUnit;
    }
  }
  internal int throughputMinimum;
  public int ThroughputMinimum
  {
    get
    {
      return throughputMinimum;
    }
  }
  internal int throughputMaximum;
  public int ThroughputMaximum
  {
    get
    {
      return throughputMaximum;
    }
  }
  internal int throughputAverage;
  public int ThroughputAverage
  {
    get
    {
      return throughputAverage;
    }
  }
  internal int throughputSamples;
  public int ThroughputSamples
  {
    get
    {
      return throughputSamples;
    }
  }
  internal int throughputWindow;
  public int ThroughputWindow
  {
    get
    {
      return throughputWindow;
    }
  }
  internal long throughputStart;
  public long ThroughputStart
  {
    get
    {
      return throughputStart;
    }
  }
  internal long throughputEnd;
  public long ThroughputEnd
  {
    get
    {
      return throughputEnd;
    }
  }
  /// <summary>
  /// Exposed with a setter, like throughputHandle, while the numeric summary fields are read-only
  /// outside the assembly.
  /// </summary>
  internal IntPtr throughputParentHandle = IntPtr.Zero;
  public IntPtr ThroughputHandle
  {
    get
    {
      return throughputHandle;
    }
    set
    {
      throughputHandle = value;
    }
  }
  public IntPtr ThroughputParentHandle
  {
    get
    {
      return throughputParentHandle;
    }
    set
    {
      throughputParentHandle = value;
    }
  }
  internal int throughputErrors;
  public int ThroughputErrors
  {
    get
    {
      return throughputErrors;
    }
    set
    {
      throughputErrors = value;
    }
  }
};
/// <summary>
/// Bounded stack pool for ThroughputEventArgs.
/// </summary>
internal class ThroughputArgsPool
{
  ArrayList items;
  private int capacity = 4;
  public ThroughputArgsPool()
  {
    capacity = System.Environment.ProcessorCount * 2;
    items = new System.Collections.ArrayList(capacity);
  }
  public ThroughputEventArgs Rent()
  {
    lock (items)
    {
      ThroughputEventArgs args;
      if (items.Count > 0)
      {
        args = (ThroughputEventArgs)items[items.Count - 1];
        items.RemoveAt(items.Count - 1);
        return args;
      }
    }
    return new ThroughputEventArgs();
  }
  public void Return(ThroughputEventArgs args)
  {
    lock (items)
    {
      if (items.Count < capacity)
        items.Add(args);
    }
  }
};
/// <summary>
/// Timer record in which each property is declared before its backing field, which C# allows.
/// Interval, count, handle, parent handle and tick count are read-only to outside code.
/// </summary>
public class TimerEventArgs : System.EventArgs
{
  internal IntPtr timerHandle = IntPtr.Zero;
  internal string timerLabel;
  public int TimerInterval
  {
    get
    {
      return timerInterval;
    }
  }
  internal int timerInterval;
  public int TimerCount
  {
    get
    {
      return timerCount;
    }
  }
  /// <summary>
  /// Kept separately from timerTickCount; the two are never synchronised here.
  /// </summary>
  internal int timerCount;
  public bool TimerEnabled
  {
    get
    {
      return timerEnabled;
    }
    set
    {
      timerEnabled = value;
    }
  }
  internal bool timerEnabled;
  public long TimerElapsed
  {
    get
    {
      return timerElapsed;
    }
    set
    {
      timerElapsed = value;
    }
  }
  internal long timerElapsed;
  public long TimerDue
  {
    get
    {
      return timerDue;
    }
    set
    {
      timerDue = value;
    }
  }
  internal long timerDue;
  public long TimerPeriod
  {
    get
    {
      return timerPeriod;
    }
    set
    {
      timerPeriod = value;
    }
  }
  internal long timerPeriod;
  public IntPtr TimerHandle
  {
    get
    {
      return timerHandle;
    }
  }
  internal IntPtr timerParentHandle = IntPtr.Zero;
  public IntPtr TimerParentHandle
  {
    get
    {
      return timerParentHandle;
    }
  }
  internal int timerTickCount;
  public int TimerTickCount
  {
    get
    {
      return timerTickCount;
    }
  }
  /// <summary>
  /// One of three IntPtr fields that start at IntPtr.Zero; only this one and the state have public
  /// setters among the handles and state.
  /// </summary>
  internal IntPtr timerCallbackHandle = IntPtr.Zero;
  public IntPtr TimerCallbackHandle
  {
    get
    {
      return timerCallbackHandle;
    }
    set
    {
      timerCallbackHandle = value;
    }
  }
  internal int timerState;
  public int TimerState
  {
    get
    {
      return timerState;
    }
    set
    {
      timerState = value;
    }
  }
};
}//nameSpaceEnd
