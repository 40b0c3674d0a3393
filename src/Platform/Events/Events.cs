/*
 * Defines EventArgs subclasses that carry data about processes, windows, files, connections,
 * storage, scheduling and other notifications; none of them raise events or contain logic. Each
 * class stores its values in internal fields, which code in the same assembly can write directly,
 * and exposes them through public properties. A property with only a getter cannot be changed by
 * code outside the assembly, while a property with a setter can be changed by any holder of the
 * object. Handle fields start at zero, DateTime fields at DateTime.FromFileTimeUtc(0), and every
 * other field at its type's default, and in each class one string field has no property at all.
 */
using System;

namespace Platform.Events {
  /// <summary>
  /// Carries a process's executable path, handle and id. ExecutablePath has only a getter, so only
  /// code in the same assembly can set it, through executablePath; any holder can replace the
  /// handle and the id.
  /// </summary>
  public class ProcessStartedArgs: System.EventArgs {

    /// <summary>
    /// nint and IntPtr share a runtime type, so this initializer stores 0; the field stays 0 until
    /// something assigns a handle.
    /// </summary>
    internal nint processHandle = System.IntPtr.Zero;
    /// <summary>
    /// title has no property, so only code in the same assembly can read or write it.
    /// </summary>
    internal string title;
    internal string executablePath;
    internal int processId;

    public string ExecutablePath {
      get => executablePath;
    }
    /// <summary>
    /// The setter replaces only the stored number; nothing here opens, closes or validates the
    /// handle it names.
    /// </summary>
    public nint ProcessHandle {
      get => this.processHandle;
      set => this.processHandle = value;
    }
    public int ProcessId {
      get => processId;
      set => processId = value;
    }
  }

  /// <summary>
  /// Describes a window by handle, title, thread, timestamp, parent and owner handles, and exit
  /// code. WindowHandle, WindowTitle, ThreadId and Timestamp have no setters, so code outside the
  /// assembly sees whatever the creator stored; the parent, owner and exit code can be reassigned
  /// freely.
  /// </summary>
  public class WindowEventArgs: System.EventArgs {

    internal nint windowHandle  = System.IntPtr.Zero;
    internal nint parentHandle = System.IntPtr.Zero;
    internal nint ownerHandle = System.IntPtr.Zero;
    internal string className;
    internal string windowTitle;
    internal int threadId;
    /// <summary>
    /// Timestamp returns this raw long unchanged; nothing here converts it or checks it against a
    /// clock.
    /// </summary>
    internal long timestampTicks;
    internal int exitCode;

    public string WindowTitle {
      get => windowTitle;
    }
    public nint WindowHandle {
      get => this.windowHandle;
    }
    public int ThreadId {
      get => threadId;
    }
    public long Timestamp { 
      get => timestampTicks;
    }
    public nint ParentHandle {
      get => this.parentHandle;
      set => this.parentHandle = value;
    }
    public nint OwnerHandle {
      get => this.ownerHandle;
      set => this.ownerHandle = value;
    }
    public int ExitCode {
      get => exitCode;
      set => exitCode = value;
    }
  }

  /// <summary>
  /// Holds a priority with a public getter and setter, and an internal note. No range is enforced,
  /// so any int, including negative values, is stored as given.
  /// </summary>
  public class PriorityChangedArgs: System.EventArgs {

    internal string note;
    internal int  priority;

    public int Priority {
      get => priority;
      set => priority = value;
    }
  }

  /// <summary>
  /// Collects metadata for one file: names, flags, owner and group, four UTC timestamps, size
  /// figures, identifiers, attributes and three handles. FileName, FullPath, IsReadOnly, IsHidden
  /// and Generation have only getters; the other properties can be reassigned. The fields are
  /// independent: setting Attributes does not update IsReadOnly, IsHidden or IsArchived, and Size,
  /// AllocatedSize and DiskUsage are not checked against one another.
  /// </summary>
  public class FileMetadataArgs: System.EventArgs {

    internal nint deviceHandle = System.IntPtr.Zero;
    internal nint parentVolumeHandle = System.IntPtr.Zero;
    internal nint volumeHandle = System.IntPtr.Zero;
    internal string label;
    internal string fileName;
    internal string fullPath;
    internal bool   isReadOnly;
    internal bool   isHidden;
    internal bool   isArchived;
    internal string owner;
    internal string group;
    /// <summary>
    /// An unset timestamp equals DateTime.FromFileTimeUtc(0), the file-time epoch with Kind Utc,
    /// and not default(DateTime), so a test for a missing value has to compare against the former.
    /// The setters store whatever DateTime they receive without converting its Kind.
    /// </summary>
    internal System.DateTime createdUtc = System.DateTime.FromFileTimeUtc(0);
    internal System.DateTime modifiedUtc = System.DateTime.FromFileTimeUtc(0);
    internal System.DateTime accessedUtc = System.DateTime.FromFileTimeUtc(0);
    internal System.DateTime changedUtc = System.DateTime.FromFileTimeUtc(0);
    internal long size;
    internal long allocatedSize;
    internal long diskUsage;
    internal long inodeNumber;
    internal long linkCount;
    internal long generation;
    internal int attributes;

    public string FileName {
      get => fileName;
    }
    public string FullPath {
      get => fullPath;
    }
    public bool IsReadOnly {
      get => isReadOnly;
    }
    public bool IsHidden { 
      get => isHidden;
    }
    public bool IsArchived {
      get => isArchived;
      set => isArchived = value;
    }
    public string Owner {
      get => owner;
      set => owner = value;
    }
    public string Group {
      get => group;
      set => group = value;
    }
    public System.DateTime CreatedUtc {
      get => createdUtc;
      set => createdUtc = value;
    }
    public System.DateTime ModifiedUtc {
      get => modifiedUtc;
      set => modifiedUtc = value;
    }
    public System.DateTime AccessedUtc {
      get => accessedUtc;
      set => accessedUtc = value;
    }
    public System.DateTime ChangedUtc {
      get => changedUtc;
      set => changedUtc = value;
    }
    public long Size {
      get => size;
      set => size = value;
    }
    public long AllocatedSize {
      get => allocatedSize;
      set => allocatedSize = value;
    }
    public long DiskUsage {
      get => diskUsage;
      set => diskUsage = value;
    }
    public long InodeNumber {
      get => inodeNumber;
      set => inodeNumber = value;
    }
    public long LinkCount {
      get => linkCount;
      set => linkCount = value;
    }
    public long Generation {
      get => generation;
    }
    public nint DeviceHandle {
      get => this.deviceHandle;
      set => this.deviceHandle = value;
    }
    public nint ParentVolumeHandle {
      get => this.parentVolumeHandle;
      set => this.parentVolumeHandle = value;
    }
    public nint VolumeHandle {
      get => this.volumeHandle;
      set => this.volumeHandle = value;
    }
    public int Attributes {
      get => attributes;
      set => attributes = value;
    }
  }

  /// <summary>
  /// Reports a connection's remote address, state, protocol, byte counters, retry count and three
  /// handles. RemoteAddress and BytesReceived have only getters while BytesSent has a setter, so
  /// code outside the assembly can adjust one counter but not the other.
  /// </summary>
  public class ConnectionEventArgs: System.EventArgs {

    internal nint localHandle = System.IntPtr.Zero;
    internal nint socketHandle = System.IntPtr.Zero;
    internal nint sessionHandle = System.IntPtr.Zero;
    internal string localHost;
    internal string remoteAddress;
    internal bool   isConnected;
    internal string protocol;
    internal long bytesSent;
    internal long bytesReceived;
    /// <summary>
    /// RetryCount accepts any int; nothing in this class increments or bounds it.
    /// </summary>
    internal int retryCount;

    public string RemoteAddress {
      get => remoteAddress;
    }
    public bool IsConnected {
      get => isConnected;
      set => isConnected = value;
    }
    public string Protocol {
      get => protocol;
      set => protocol = value;
    }
    public long BytesSent {
      get => bytesSent;
      set => bytesSent = value;
    }
    public long BytesReceived {
      get => bytesReceived;
    }
    public nint LocalHandle {
      get => this.localHandle;
      set => this.localHandle = value;
    }
    public nint SocketHandle {
      get => this.socketHandle;
      set => this.socketHandle = value;
    }
    public nint SessionHandle {
      get => this.sessionHandle;
      set => this.sessionHandle = value;
    }
    public int RetryCount {
      get => retryCount;
      set => retryCount = value;
    }
  }

  /// <summary>
  /// Describes a request and its response: URL, cache flag, response text, byte counts, duration,
  /// status code and three handles. RequestUrl and DurationTicks have only getters; requestId has
  /// no property and is reachable only through the internal field.
  /// </summary>
  public class RequestEventArgs: System.EventArgs {

    internal nint requestHandle = System.IntPtr.Zero;
    internal nint responseHandle = System.IntPtr.Zero;
    internal nint cacheHandle = System.IntPtr.Zero;
    internal string requestId;
    internal string requestUrl;
    internal bool isCached;
    internal string responseText;
    internal long requestBytes;
    internal long responseBytes;
    internal long durationTicks;
    /// <summary>
    /// StatusCode is a plain int with no validation, so a value outside any protocol's range is
    /// stored as given.
    /// </summary>
    internal int  statusCode;

    public string RequestUrl {
      get => requestUrl;
    }
    public bool IsCached {
      get => isCached;
      set => isCached = value;
    }
    public string ResponseText {
      get => responseText;
      set => responseText = value;
    }
    public long RequestBytes {
      get => requestBytes;
      set => requestBytes = value;
    }
    public long ResponseBytes {
      get => responseBytes;
      set => responseBytes = value;
    }
    public long DurationTicks {
      get => durationTicks;
    }
    public nint RequestHandle {
      get => this.requestHandle;
      set => this.requestHandle = value;
    }
    public nint ResponseHandle {
      get => this.responseHandle;
      set => this.responseHandle = value;
    }
    public nint CacheHandle {
      get => this.cacheHandle;
      set => this.cacheHandle = value;
    }
    public int StatusCode {
      get => statusCode;
      set => statusCode= value;
    }
  } 

  /// <summary>
  /// Exposes a log level and message through getters only, so only code in the same assembly can
  /// fill them, through the internal fields. source has no property.
  /// </summary>
  public class LogEntryArgs: System.EventArgs {

    internal string source;
    internal int level;
    internal string message;

    public int Level {
      get => level;
    }
    public string Message {
      get => message;
    }
  }

  /// <summary>
  /// Carries an error message, handle and code. The message and handle have only getters and the
  /// code has a setter; stackTrace has no property, so it is visible only inside the assembly.
  /// </summary>
  public class ErrorEventArgs: System.EventArgs {

    internal nint errorHandle = System.IntPtr.Zero;
    internal string stackTrace;
    internal string errorMessage;
    internal int errorCode;

    public string ErrorMessage {
      get => errorMessage;
    }
    public nint ErrorHandle {
      get => this.errorHandle;
    }
    public int ErrorCode {
      get => errorCode;
      set => errorCode = value;
    }
  }

  /// <summary>
  /// Describes a session: name, user id, window count, flags, three handles, revision and version.
  /// Only Revision, StateHandle and Version have setters; the rest stay as the creator stored them
  /// for any code outside the assembly.
  /// </summary>
  public class SessionStatusArgs: System.EventArgs {

    internal nint tokenHandle = System.IntPtr.Zero;
    internal nint contextHandle = System.IntPtr.Zero;
    internal nint stateHandle = System.IntPtr.Zero;
    internal string machineName;
    internal string sessionName;
    internal int userId;
    internal int windowCount;
    /// <summary>
    /// Flags is exposed as a raw int; no bits are interpreted in this class.
    /// </summary>
    internal int flags;
    internal int revision;
    internal int version;

    public string SessionName {
      get => sessionName;
    }
    public int UserId {
      get => userId;
    }
    public nint TokenHandle {
      get => this.tokenHandle;
    }
    public int WindowCount {
      get => windowCount;
    }
    public nint ContextHandle {
      get => this.contextHandle;
    } 
    public int Flags {
      get => flags;
    }
    public int Revision {
      get => revision;
      set => revision = value;
    }
    public nint StateHandle {
      get => this.stateHandle;
      set => this.stateHandle = value;
    }
    public int Version {
      get => version;
      set => version = value;
    }
  }

  /// <summary>
  /// Holds start, end and elapsed tick values and a sample count, all settable. ElapsedTicks is
  /// stored rather than computed: setting StartTicks to 100 and EndTicks to 250 leaves ElapsedTicks
  /// at 0 until it is set to 150 separately.
  /// </summary>
  public class TimingEventArgs: System.EventArgs {

    internal string label;
    internal long startTicks;
    internal long endTicks;
    internal long elapsedTicks;
    internal int  sampleCount;

    public long StartTicks {
      get => startTicks;
      set => startTicks = value;
    }
    public long EndTicks {
      get => endTicks;
      set => endTicks = value;
    }
    public long ElapsedTicks {
      get => elapsedTicks;
      set => elapsedTicks = value;
    }
    public int SampleCount {
      get => sampleCount;
      set => sampleCount = value;
    }
  }


  /// <summary>
  /// Describes one archive entry: name, directory flag, four UTC timestamps, compressed and
  /// uncompressed sizes, checksum, offset, method, comment, link target and depth. Only EntryName
  /// lacks a setter. The two sizes are independent, so a ratio computed from them has to allow an
  /// UncompressedSize of 0.
  /// </summary>
  public class ArchiveEntryArgs: System.EventArgs {

    internal string archiveName;
    internal string entryName;
    internal bool isDirectory;
    internal long compressedSize;
    internal long uncompressedSize;
    internal long checksum;
    internal long offset;
    internal int  method;
    internal string comment;
    internal string linkTarget;
    internal int  depth;
    /// <summary>
    /// As in FileMetadataArgs, an unassigned date equals DateTime.FromFileTimeUtc(0) rather than
    /// default(DateTime).
    /// </summary>
    internal System.DateTime createdUtc = System.DateTime.FromFileTimeUtc(0);
    internal System.DateTime modifiedUtc = System.DateTime.FromFileTimeUtc(0);
    internal System.DateTime accessedUtc = System.DateTime.FromFileTimeUtc(0);
    internal System.DateTime archivedUtc = System.DateTime.FromFileTimeUtc(0);

    public string EntryName {
      get => entryName;
    }
    public bool IsDirectory {
      get => isDirectory;
      set => isDirectory = value;
    }
    public System.DateTime CreatedUtc {
      get => createdUtc;
      set => createdUtc = value;
    }
    public System.DateTime ModifiedUtc {
      get => modifiedUtc;
      set => modifiedUtc = value;
    }
    public System.DateTime AccessedUtc {
      get => accessedUtc;
      set => accessedUtc = value;
    }
    public System.DateTime ArchivedUtc {
      get => archivedUtc;
      set => archivedUtc = value;
    }
    public long CompressedSize {
      get => compressedSize;
      set => compressedSize = value;
    }
    public long UncompressedSize {
      get => uncompressedSize;
      set => uncompressedSize = value;
    }
    public long Checksum {
      get => checksum;
      set => checksum = value;
    }
    public long Offset {
      get => offset;
      set => offset = value;
    }
    public int Method {
      get => method;
      set => method= value;
    }
    public string Comment {
      get => comment;
      set => comment= value;
    }
    public string LinkTarget {
      get => linkTarget;
      set => linkTarget= value;
    }
    public int Depth {
      get => depth;
      set => depth = value;
    }
  } 

  /// <summary>
  /// Identifies a chunk by offset, name and index. ChunkOffset has only a getter, while the name
  /// and index can be reassigned. The offset is a long and the index an int, so offsets above
  /// int.MaxValue can be stored but indexes above it cannot.
  /// </summary>
  public class ChunkEventArgs: System.EventArgs {

    internal string sourceName;
    internal long chunkOffset;
    internal string chunkName;
    internal int chunkIndex;

    public long ChunkOffset {
      get => chunkOffset;
    }
    public string ChunkName {
      get => chunkName;
      set => chunkName = value;
    }
    public int ChunkIndex {
      get => chunkIndex;
      set => chunkIndex = value;
    }
  }

  /// <summary>
  /// Summarizes a scan: target, found, skipped and error counts, scanned bytes, severity and three
  /// handles. ScanTarget, FoundCount, SkippedCount, ScannedBytes and ScanHandle have only getters;
  /// ErrorCount, Severity and the report and result handles can be set by any holder.
  /// </summary>
  public class ScanResultArgs: System.EventArgs {

    /// <summary>
    /// IntPtr appears here without the System prefix, which resolves only because of the using
    /// System directive at the top of the file.
    /// </summary>
    internal nint scanHandle = IntPtr.Zero;
    internal nint reportHandle = IntPtr.Zero;
    internal nint resultHandle = IntPtr.Zero;
    internal string scanId;
    internal string scanTarget;
    internal int foundCount;
    internal int skippedCount;
    internal int errorCount;
    internal long scannedBytes;
    internal int severity;

    public string ScanTarget {
      get => scanTarget;
    }
    public int FoundCount {
      get => foundCount;
    }
    public nint ScanHandle {
      get => this.scanHandle;
    }
    public int SkippedCount {
      get => skippedCount;
    }
    public int ErrorCount {
      get => errorCount;
      set => errorCount = value;
    }
    public long ScannedBytes {
      get => scannedBytes;
    }
    public nint ReportHandle {
      get => this.reportHandle;
      set => this.reportHandle = value;
    }
    public nint ResultHandle {
      get => this.resultHandle;
      set => this.resultHandle = value;
    }
    public int Severity {
      get => severity;
      set => severity = value;
    }
  }

  /// <summary>
  /// Describes a packet: source address and handle, port, length, TTL, and buffer and payload
  /// handles. Port and Ttl are plain ints with no range check, so values larger than a protocol
  /// header could hold are stored unchanged.
  /// </summary>
  public class NetworkPacketArgs: System.EventArgs {

    internal nint sourceHandle = System.IntPtr.Zero;
    internal nint bufferHandle = System.IntPtr.Zero;
    internal nint payloadHandle = System.IntPtr.Zero;
    internal string interfaceName;
    internal string sourceAddress;
    internal int  port;
    internal long packetLength;
    internal int ttl;

    public string SourceAddress {
      get => sourceAddress;
    }
    public nint SourceHandle {
      get => this.sourceHandle;
    }
    public int Port {
      get => port;
      set => port = value;
    }
    public long PacketLength {
      get => packetLength;
    }
    public nint BufferHandle {
      get => this.bufferHandle;
      set => this.bufferHandle = value;
    }
    public nint PayloadHandle {
      get => this.payloadHandle;
      set => this.payloadHandle = value;
    }
    public int Ttl {
      get => ttl;
      set => ttl = value;
    }
  }

  /// <summary>
  /// Carries a step position and a step total, both settable, and nothing ties them together:
  /// CurrentStep 7 with TotalSteps 5 is stored as given. A percentage derived as CurrentStep * 100
  /// / TotalSteps throws DivideByZeroException while TotalSteps is still 0.
  /// </summary>
  public class ProgressEventArgs: System.EventArgs {

    internal string stageName;
    internal int currentStep;
    internal int totalSteps;

    public int CurrentStep {
      get => currentStep;
      set => currentStep = value;
    }
    public int TotalSteps {
      get => totalSteps;
      set => totalSteps = value;
    }
  }

  /// <summary>
  /// Holds a settable text and code; the sender field has no property and is reachable only inside
  /// the assembly.
  /// </summary>
  public class MessageEventArgs: System.EventArgs {

    internal string sender;
    internal string text;
    internal int code;

    public string Text {
      get => text;
      set => text = value;
    }
    public int Code {
      get => code;
      set => code = value;
    }
  }

  /// <summary>
  /// Reports read and write handles and counts plus a capacity. Only Capacity has a setter, and it
  /// is not compared with ReadCount or WriteCount, so counts above the capacity can be stored.
  /// </summary>
  public class BufferEventArgs: System.EventArgs {

    internal nint readHandle = System.IntPtr.Zero;
    internal nint writeHandle = System.IntPtr.Zero;
    internal string bufferName;
    internal int readCount;
    internal int writeCount;
    internal int capacity;

    public nint ReadHandle {
      get => this.readHandle;
    }
    public int ReadCount {
      get => readCount;
    }
    public nint WriteHandle {
      get => this.writeHandle;
    }
    public int WriteCount {
      get => writeCount;
    }
    public int Capacity {
      get => capacity;
      set => capacity = value;
    }
  }

  /// <summary>
  /// Holds a counter's value, maximum and step, all settable. CounterValue is not clamped to
  /// CounterMax, and nothing here applies CounterStep to the value.
  /// </summary>
  public class CounterEventArgs: System.EventArgs {

    internal string counterName;
    internal long counterValue;
    internal long counterMax;
    internal int counterStep;

    public long CounterValue {
      get => counterValue;
      set => counterValue = value;
    }
    public long CounterMax {
      get => counterMax;
      set => counterMax = value;
    }
    public int CounterStep {
      get => counterStep;
      set => counterStep = value;
    }
  }

  /// <summary>
  /// Describes a diagnostic: text, level, category, code, two handles, weight and rank. Only Weight
  /// and Rank have setters; everything else is fixed for code outside the assembly.
  /// </summary>
  public class DiagnosticEventArgs: System.EventArgs {

    internal nint diagnosticHandle = System.IntPtr.Zero;
    internal nint categoryHandle = System.IntPtr.Zero;
    internal string source;
    internal string diagnosticText;
    internal int  diagnosticLevel;
    internal int  category;
    internal int  code;
    internal int  weight;
    internal int  rank;

    public   string DiagnosticText {
      get => diagnosticText;
    }
    public   int    DiagnosticLevel {
      get => diagnosticLevel;
    }
    public nint DiagnosticHandle {
      get => this.diagnosticHandle;
    }
    public int Category{
      get => category;
    }
    public nint CategoryHandle {
      get => this.categoryHandle;
    }
    public int Code {
      get => code;
    }
    public int Weight {
      get => weight;
      set => weight = value;
    }
    public int Rank {
      get => rank;
      set => rank = value;
    }
  }

  /// <summary>
  /// Carries an authentication outcome: user name, authenticated flag, token handle and attempt
  /// count. UserName has only a getter, and realm has no property. IsAuthenticated and TokenHandle
  /// are set separately, so a true flag does not imply a nonzero handle.
  /// </summary>
  public class AuthEventArgs: System.EventArgs {

    internal nint tokenHandle = System.IntPtr.Zero;
    internal string realm;
    internal string userName;
    internal bool isAuthenticated;
    internal int  attemptCount;

    public string UserName {
      get => userName;
    }
    public bool IsAuthenticated {
      get => isAuthenticated;
      set => isAuthenticated = value;
    }
    public nint TokenHandle {
      get => this.tokenHandle;
      set => this.tokenHandle = value;
    }
    public int AttemptCount {
      get => attemptCount;
      set => attemptCount = value;
    }
  }

  /// <summary>
  /// Reports a file transfer: remote name, total and completed bytes, resumable and complete flags,
  /// speed, attempt and two handles. BytesDone and BytesTotal are independent, and IsComplete is a
  /// stored flag rather than a test that BytesDone equals BytesTotal.
  /// </summary>
  public class FileTransferArgs: System.EventArgs {

    internal nint transferHandle = System.IntPtr.Zero;
    internal nint checksumHandle = System.IntPtr.Zero;
    internal string localFileName;
    internal string remoteFileName;
    internal long bytesTotal;
    internal long bytesDone;
    internal bool isResumable;
    internal bool isComplete;
    internal long speed;
    internal int attempt;

    public string RemoteFileName {
      get => remoteFileName;
    }
    public long BytesTotal {
      get => bytesTotal;
    }
    public long BytesDone {
      get => bytesDone;
    }
    public bool IsResumable {
      get => isResumable;
    }
    public bool IsComplete {
      get => isComplete;
    }
    public long Speed {
      get => speed;
    }
    public nint TransferHandle {
      get => this.transferHandle;
      set => this.transferHandle = value;
    }
    public nint ChecksumHandle {
      get => this.checksumHandle;
      set => this.checksumHandle = value;
    }
    public int Attempt {
      get => attempt;
      set => attempt = value;
    }
  }

  /// <summary>
  /// Holds a settable delay and an internal reason. The delay is a plain int; no unit or range is
  /// enforced here.
  /// </summary>
  public class ThrottleEventArgs: System.EventArgs {

    internal string reason;
    internal int delay;

    public int Delay {
      get => delay;
      set => delay = value;
    }
  }

  /// <summary>
  /// Describes a sync operation: remote host and port, local and remote byte counts, lag, retries,
  /// elapsed time, stage, error count, checkpoint, mode and three handles. RemoteHost, Port,
  /// LocalBytes, RemoteBytes, SyncHandle, Elapsed and Checkpoint have only getters. Lag is stored
  /// on its own, not computed from LocalBytes and RemoteBytes.
  /// </summary>
  public class SyncEventArgs: System.EventArgs {

    internal nint syncHandle = System.IntPtr.Zero;
    internal nint localHandle  = System.IntPtr.Zero;
    internal nint remoteHandle = System.IntPtr.Zero;
    internal string source;
    internal string remoteHost;
    internal int    port;
    internal long   localBytes;
    internal long   remoteBytes;
    internal long   lag;
    internal int    retries;
    internal long   elapsed;
    internal int    stage;
    internal int    errors;
    internal long   checkpoint;
    internal int    mode;
    
    public string RemoteHost {
      get => remoteHost;
    }
    public int Port{
      get => port;
    }
    public long LocalBytes {
      get => localBytes;
    }
    public long RemoteBytes {
      get => remoteBytes;
    }
    public long Lag {
      get => lag;
      set => lag = value;
    }
    public int Retries {
      get => retries;
      set => retries = value;
    }
    public nint SyncHandle {
      get => syncHandle;
    }
    public long Elapsed {
      get => elapsed;
    }
    public int Stage {
      get => stage;
      set => stage = value;
    }
    public int Errors {
      get => errors;
      set => errors = value;
    }
    public long Checkpoint {
      get => checkpoint;
    }
    public nint LocalHandle {
      get => this.localHandle;
      set => this.localHandle = value;
    }
    public nint RemoteHandle {
      get => this.remoteHandle;
      set => this.remoteHandle = value;
    }
    public int Mode {
      get => mode;
      set => mode = value;
    }
  }

  /// <summary>
  /// Captures a stream's state: name, position, length, buffer and seek offsets, bytes read, flags,
  /// state, checksum, retries and three handles. StreamPosition is not checked against
  /// StreamLength, so a position of 120 with a length of 100 is stored unchanged; streamId has no
  /// property.
  /// </summary>
  public class StreamEventArgs: System.EventArgs {

    internal nint streamHandle = System.IntPtr.Zero;
    internal nint readerHandle = System.IntPtr.Zero;
    internal nint writerHandle = System.IntPtr.Zero;
    internal string streamId;
    internal string streamName;
    internal long streamPosition;
    internal long streamLength;
    internal long bufferOffset;
    internal long bytesRead;
    internal int  streamFlags;
    internal long seekOffset;
    internal int  state;
    internal long checksum;
    internal int  retries;

    public string StreamName {
      get => streamName;
    }
    public long StreamPosition{ 
      get => streamPosition;
    }
    public long StreamLength {
      get => streamLength;
    }
    public long BufferOffset {
      get => bufferOffset;
    }
    public long BytesRead {
      get => bytesRead;
      set => bytesRead = value;
    }
    public int StreamFlags {
      get => streamFlags;
    }
    public nint StreamHandle {
      get => this.streamHandle;
    }
    public long SeekOffset {
      get => seekOffset;
    }
    public int State {
      get => state;
      set => state = value;
    }
    public long Checksum {
      get => checksum;
    }
    public nint ReaderHandle {
      get => this.readerHandle;
      set => this.readerHandle = value;
    }
    public nint WriterHandle {
      get => this.writerHandle;
      set => this.writerHandle = value;
    }
    public int Retries {
      get => retries;
      set => retries = value;
    }
  }

  /// <summary>
  /// Describes a scheduled job with separate hour, minute, day, month and year fields and next and
  /// last run ticks. The parts are not validated as a date, so Month 13 or DayOfMonth 31 in a
  /// 30-day month is stored as given, and passing such values to the DateTime constructor throws
  /// ArgumentOutOfRangeException. NextRunTicks and LastRunTicks are not derived from the parts.
  /// </summary>
  public class ScheduleEventArgs: System.EventArgs {

    internal nint jobHandle = System.IntPtr.Zero;
    internal nint triggerHandle = System.IntPtr.Zero;
    internal string jobId;
    internal string jobName;
    internal int hour;
    internal int minute;
    internal int dayOfMonth;
    internal int month;
    internal int year;
    internal long nextRunTicks;
    internal long lastRunTicks;
    internal int runCount;

    public string JobName {
      get => jobName;
    }
    public int Hour {
      get => hour;
    }
    public int Minute {
      get => minute;
    }
    public int DayOfMonth {
      get => dayOfMonth;
    }
    public int Month {
      get => month;
    }
    public int Year {
      get => year;
    }
    public long NextRunTicks {
      get => nextRunTicks;
    }
    public long LastRunTicks {
      get => lastRunTicks;
    }
    public nint JobHandle {
      get => this.jobHandle;
      set => this.jobHandle = value;
    }
    public nint TriggerHandle {
      get => this.triggerHandle;
      set => this.triggerHandle = value;
    }
    public int RunCount {
      get => runCount;
      set => runCount = value;
    }
  }

  /// <summary>
  /// Describes one replica: index, shard count, primary flag, lag, applied and pending byte counts,
  /// epoch, term and three handles. LagBytes, AppliedBytes and PendingBytes are each settable and
  /// are not derived from one another; nodeName has no property.
  /// </summary>
  public class ReplicationEventArgs: System.EventArgs {

    internal nint replicaHandle = System.IntPtr.Zero;
    internal nint logHandle = System.IntPtr.Zero;
    internal nint snapshotHandle = System.IntPtr.Zero;
    internal string nodeName;
    internal int replicaIndex;
    internal int shardCount;
    internal bool isPrimary;
    internal long lagBytes;
    internal long appliedBytes;
    internal long pendingBytes;
    internal int epoch;
    internal int term;

    public nint ReplicaHandle {
      get => this.replicaHandle;
    }
    public int ReplicaIndex {
      get => replicaIndex;
    }
    public int ShardCount {
      get => shardCount;
    }
    public bool IsPrimary {
      get => isPrimary;
      set => isPrimary = value;
    }
    public long LagBytes {
      get => lagBytes;
      set => lagBytes = value;
    }
    public long AppliedBytes {
      get => appliedBytes;
      set => appliedBytes = value;
    }
    public long PendingBytes {
      get => pendingBytes;
      set => pendingBytes = value;
    }
    public nint LogHandle {
      get => this.logHandle;
    }
    public int Epoch {
      get => epoch;
    }
    public nint SnapshotHandle {
      get => this.snapshotHandle;
      set => this.snapshotHandle = value;
    }
    public int Term {
      get => term;
      set => term = value;
    }
  }

  /// <summary>
  /// Reports a query's text, row counts, elapsed time, timeout and three handles. RowCount,
  /// ScannedRows and ReturnedRows are separate fields, and among them only ScannedRows can be set
  /// by code outside the assembly.
  /// </summary>
  public class QueryEventArgs: System.EventArgs {

    internal nint resultHandle = System.IntPtr.Zero;
    internal nint cursorHandle = System.IntPtr.Zero;
    internal nint statementHandle = System.IntPtr.Zero;
    internal string queryId;
    internal string queryText;
    internal long rowCount;
    internal long elapsedMs;
    internal long scannedRows;
    internal long returnedRows;
    internal int timeout;

    public string QueryText {
      get => queryText;
    }
    public long RowCount {
      get => rowCount;
    }
    public nint ResultHandle {
      get => this.resultHandle;
    }
    public long ElapsedMs {
      get => elapsedMs;
    }
    public long ScannedRows {
      get => scannedRows;
      set => scannedRows = value;
    }
    public long ReturnedRows {
      get => returnedRows;
    }
    public nint CursorHandle {
      get => this.cursorHandle;
      set => this.cursorHandle = value;
    }
    public nint StatementHandle {
      get => this.statementHandle;
      set => this.statementHandle = value;
    }
    public int Timeout {
      get => timeout;
      set => timeout = value;
    }
  }

  /// <summary>
  /// Carries an alert's title, body, handle and level. The title and body have only getters, while
  /// the handle and level can be reassigned; alertId has no property.
  /// </summary>
  public class AlertEventArgs: System.EventArgs {

    internal nint alertHandle = System.IntPtr.Zero;
    internal string alertId;
    internal string alertTitle;
    internal string alertBody;
    internal int    alertLevel;

    public   string AlertTitle {
      get => alertTitle;
    }
    public   string AlertBody {
      get => alertBody;
    }
    public nint AlertHandle {
      get => this.alertHandle;
      set => this.alertHandle = value;
    }
    public int AlertLevel {
      get => alertLevel;
      set => alertLevel = value;
    }

  }

  /// <summary>
  /// Describes a user: display name, creation and last-login ticks, login count and two handles.
  /// userId is a string with no property; LoginCount can be set without any change to
  /// LastLoginTicks.
  /// </summary>
  public class UserEventArgs: System.EventArgs {

    internal nint userHandle = System.IntPtr.Zero;
    internal nint profileHandle = System.IntPtr.Zero;
    internal string userId;
    internal string userDisplayName;
    internal long createdTicks;
    internal long lastLoginTicks;
    internal int loginCount;

    public string UserDisplayName {
      get => userDisplayName;
    }
    public long CreatedTicks {
      get => createdTicks;
    }
    public long LastLoginTicks {
      get => lastLoginTicks;
    }
    public nint UserHandle {
      get => this.userHandle;
      set => this.userHandle = value;
    }
    public nint ProfileHandle {
      get => this.profileHandle;
      set => this.profileHandle = value;
    }
    public int LoginCount {
      get => loginCount;
      set => loginCount = value;
    }
  }

  /// <summary>
  /// Holds used, free and total byte counts through getters and a settable UsagePercent. The
  /// percent is stored, not derived: with 250 used of 1000 total it stays 0, not 25, until
  /// something sets it, and BytesUsed plus BytesFree is not checked against BytesTotal.
  /// </summary>
  public class UsageEventArgs: System.EventArgs {

    internal string volumeLabel;
    internal long bytesUsed;
    internal long bytesFree;
    internal long bytesTotal;
    internal int usagePercent;

    public long BytesUsed {
      get => bytesUsed;
    }
    public long BytesFree {
      get => bytesFree;
    }
    public long BytesTotal {
      get => bytesTotal;
    }
    public int UsagePercent {
      get => usagePercent;
      set => usagePercent = value;
    }
  }

  /// <summary>
  /// Describes a backup: name, four UTC timestamps, file count, total bytes, status and two
  /// handles. The timestamps have only getters and start at DateTime.FromFileTimeUtc(0), so an
  /// unassigned one shows that value rather than default(DateTime).
  /// </summary>
  public class BackupEventArgs: System.EventArgs {

    internal nint backupHandle = System.IntPtr.Zero;
    internal nint catalogHandle = System.IntPtr.Zero;
    internal string backupId;
    internal string backupName;
    internal int fileCount;
    internal long totalBytes;
    internal int status;
    internal System.DateTime startedUtc = System.DateTime.FromFileTimeUtc(0);
    internal System.DateTime finishedUtc = System.DateTime.FromFileTimeUtc(0);
    internal System.DateTime verifiedUtc = System.DateTime.FromFileTimeUtc(0);
    internal System.DateTime expiresUtc = System.DateTime.FromFileTimeUtc(0);

    public string BackupName {
      get => backupName;
    }
    public System.DateTime StartedUtc {
      get => startedUtc;
    }
    public System.DateTime FinishedUtc {
      get => finishedUtc;
    }
    public System.DateTime VerifiedUtc {
      get => verifiedUtc;
    }
    public System.DateTime ExpiresUtc {
      get => expiresUtc;
    }
    public int FileCount {
      get => fileCount;
    }
    public long TotalBytes {
      get => totalBytes;
    }
    public nint BackupHandle {
      get => this.backupHandle;
      set => this.backupHandle = value;
    }
    public nint CatalogHandle {
      get => this.catalogHandle;
      set => this.catalogHandle = value;
    }
    public int Status {
      get => status;
      set => status = value;
    }
  }

  /// <summary>
  /// Describes a print job: printer name and handle, copy and page counts, job size, orientation,
  /// and spool and device handles. The counts and size have only getters; Orientation is a raw int
  /// with no values defined here, and jobName has no property.
  /// </summary>
  public class PrintEventArgs: System.EventArgs {

    internal nint printerHandle = System.IntPtr.Zero;
    internal nint spoolHandle = System.IntPtr.Zero;
    internal nint deviceHandle = System.IntPtr.Zero;
    internal string jobName;
    internal string printerName;
    internal int copyCount;
    internal int pageCount;
    internal long jobBytes;
    internal int orientation;

    public string PrinterName {
      get => printerName;
    }
    public int CopyCount {
      get => copyCount;
    }
    public nint PrinterHandle {
      get => this.printerHandle;
    }
    public int PageCount {
      get => pageCount;
    }
    public long JobBytes {
      get => jobBytes;
    }
    public nint SpoolHandle {
      get => this.spoolHandle;
      set => this.spoolHandle = value;
    }
    public nint DeviceHandle {
      get => this.deviceHandle;
      set => this.deviceHandle = value;
    }
    public int Orientation {
      get => orientation;
      set => orientation = value;
    }
  }

  /// <summary>
  /// Holds clipboard text, copy and paste ticks, a format and two handles. ClipText and both tick
  /// values have only getters; Format is a raw int, not checked against any set of formats, and
  /// sourceApp has no property.
  /// </summary>
  public class ClipboardEventArgs: System.EventArgs {

    internal nint clipHandle = System.IntPtr.Zero;
    internal nint dataHandle = System.IntPtr.Zero;
    internal string sourceApp;
    internal string clipText;
    internal long copiedTicks;
    internal long pastedTicks;
    internal int format;

    public string ClipText {
      get => clipText;
    }
    public long CopiedTicks {
      get => copiedTicks;
    }
    public long PastedTicks {
      get => pastedTicks;
    }
    public nint ClipHandle  {
      get => this.clipHandle;
      set => this.clipHandle = value;
    }
    public nint DataHandle  {
      get => this.dataHandle;
      set => this.dataHandle = value;
    }
    public int Format {
      get => format;
      set => format = value;
    }
  }
}
