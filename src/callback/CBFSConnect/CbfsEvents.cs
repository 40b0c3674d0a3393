/*
 * Defines the argument objects handed out with each callback of a virtual file system layer, one
 * class per operation, each deriving from System.EventArgs. Every class stores its data in
 * internal fields, which only code in the same assembly can assign, and wraps them in public
 * properties. Getter-only properties carry request data to the receiver, and properties with
 * setters are outputs the receiver can write back for the internal code to read. Every class
 * except the error one ends with a settable ResultCode. Pointer fields start at IntPtr.Zero and
 * timestamps at the zero Windows file time, so an output the receiver never writes keeps a known
 * value.
 */
using System;

namespace callback.CBFSConnect
{
  /// <summary>
  /// Describes one directory enumeration request. DirectoryName, Mask, CaseSensitive, Restart and
  /// HandleInfo are read-only inputs. Every property from FileFound to ReparseTag has a setter and
  /// describes a single directory entry, because the object holds fields for only one entry. The
  /// three context pointers are read-write, so the receiver can store its own values in them.
  /// </summary>
  public class CbfsEnumerateDirectoryEventArgs : System.EventArgs
  {
   /// <summary>
   /// This path has no public accessor, so the receiver cannot read it; only code inside the
   /// assembly sees it. The same holds for the other path and source strings in this file that lack
   /// a property.
   /// </summary>
   internal string SearchPathText;
   internal string DirectoryNameText;
   public string DirectoryName { get { return DirectoryNameText; } }
   internal string MaskText;
   public string Mask { get { return MaskText; } }
   internal bool CaseSensitiveFlag;
   public bool CaseSensitive { get { return CaseSensitiveFlag; } }
   internal bool RestartFlag;
   public bool Restart { get { return RestartFlag; } }
   /// <summary>
   /// Left at false unless the receiver sets it, so an object whose receiver writes nothing reads
   /// back as "not found" with empty entry fields.
   /// </summary>
   internal bool FileFoundFlag;
   public bool FileFound { get { return FileFoundFlag; } set { FileFoundFlag = value; } }
   internal string FileNameText;
   public string FileName { get { return FileNameText; } set { FileNameText = value; } }
   internal string ShortFileNameText;
   public string ShortFileName { get { return ShortFileNameText; } set { ShortFileNameText = value; } }
   /// <summary>
   /// FromFileTimeUtc(0) gives the zero point of Windows file time as a UTC DateTime, which is
   /// later than default(DateTime). An untouched timestamp can therefore be told apart from
   /// DateTime's default, and ToFileTimeUtc on it returns 0.
   /// </summary>
   internal DateTime CreationTimeValue = DateTime.FromFileTimeUtc(0);
   public DateTime CreationTime { get { return CreationTimeValue; } set { CreationTimeValue = value; } }
   internal DateTime LastAccessTimeValue = DateTime.FromFileTimeUtc(0);
   public DateTime LastAccessTime { get { return LastAccessTimeValue; } set { LastAccessTimeValue = value; } }
   internal DateTime LastWriteTimeValue = DateTime.FromFileTimeUtc(0);
   public DateTime LastWriteTime { get { return LastWriteTimeValue; } set { LastWriteTimeValue = value; } }
   internal DateTime ChangeTimeValue = DateTime.FromFileTimeUtc(0);
   public DateTime ChangeTime { get { return ChangeTimeValue; } set { ChangeTimeValue = value; } }
   internal long SizeValue;
   public long Size { get { return SizeValue; } set { SizeValue = value; } }
   internal long AllocationSizeValue;
   public long AllocationSize { get { return AllocationSizeValue; } set { AllocationSizeValue = value; } }
   internal long FileIdValue;
   public long FileId { get { return FileIdValue; } set { FileIdValue = value; } }
   /// <summary>
   /// Typed long here and in the file-info class, but int in the open and set-attributes classes,
   /// so copying an attribute value from one of these to those needs an explicit cast.
   /// </summary>
   internal long AttributesValue;
   public long Attributes { get { return AttributesValue; } set { AttributesValue = value; } }
   internal long ReparseTagValue;
   public long ReparseTag { get { return ReparseTagValue; } set { ReparseTagValue = value; } }
   /// <summary>
   /// Read-only in this class and in every other class that carries it, so the receiver can inspect
   /// the value but never replace it.
   /// </summary>
   internal long HandleInfoValue;
   public long HandleInfo { get { return HandleInfoValue; } }
   /// <summary>
   /// Starts as IntPtr.Zero. The setter lets the receiver keep its own pointer here, and nothing in
   /// this class dereferences or frees it, so whatever the pointer refers to stays the receiver's
   /// to manage.
   /// </summary>
   internal IntPtr DirectoryContextPointer = IntPtr.Zero;
   public IntPtr DirectoryContext { get { return DirectoryContextPointer; } set { DirectoryContextPointer = value; } }
   internal IntPtr HandleContextPointer = IntPtr.Zero;
   public IntPtr HandleContext { get { return HandleContextPointer; } set { HandleContextPointer = value; } }
   /// <summary>
   /// A separate slot from the directory and handle contexts, so state for one enumeration can be
   /// kept apart from state for the directory or the handle.
   /// </summary>
   internal IntPtr EnumerationContextPointer = IntPtr.Zero;
   public IntPtr EnumerationContext { get { return EnumerationContextPointer; } set { EnumerationContextPointer = value; } }
   /// <summary>
   /// Defaults to 0, so a receiver that does not set it leaves 0 as the reported code.
   /// </summary>
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// Describes a request for the hard links of one file. FileName and HandleInfo are inputs.
  /// LinkFound, LinkName and ParentId are writable outputs for one link, and the file, handle and
  /// enumeration contexts are read-write pointer slots.
  /// </summary>
  public class CbfsEnumerateHardLinksEventArgs : System.EventArgs
  {
   /// <summary>
   /// Not exposed through any property, so it stays visible only to code in this assembly.
   /// </summary>
   internal string SourcePathText;
   internal string FileNameText;
   public string FileName { get { return FileNameText; } }
   /// <summary>
   /// Defaults to false, so LinkName and ParentId are meaningful to a reader only when the receiver
   /// sets this flag to true.
   /// </summary>
   internal bool LinkFoundFlag;
   public bool LinkFound { get { return LinkFoundFlag; } set { LinkFoundFlag = value; } }
   internal string LinkNameText;
   public string LinkName { get { return LinkNameText; } set { LinkNameText = value; } }
   /// <summary>
   /// A long identifier for the directory that holds the link. It is output-only data with no check
   /// against any other field.
   /// </summary>
   internal long ParentIdValue;
   public long ParentId { get { return ParentIdValue; } set { ParentIdValue = value; } }
   internal long HandleInfoValue;
   public long HandleInfo { get { return HandleInfoValue; } }
   internal IntPtr FileContextPointer = IntPtr.Zero;
   public IntPtr FileContext { get { return FileContextPointer; } set { FileContextPointer = value; } }
   internal IntPtr HandleContextPointer = IntPtr.Zero;
   public IntPtr HandleContext { get { return HandleContextPointer; } set { HandleContextPointer = value; } }
   internal IntPtr EnumerationContextPointer = IntPtr.Zero;
   public IntPtr EnumerationContext { get { return EnumerationContextPointer; } set { EnumerationContextPointer = value; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// Describes a request for the named streams of one file. FileName and HandleInfo are inputs.
  /// NamedStreamFound, StreamName and both stream sizes are writable outputs for a single stream,
  /// and three read-write context pointers follow.
  /// </summary>
  public class CbfsEnumerateNamedStreamsEventArgs : System.EventArgs
  {
   internal string SourceNameText;
   internal string FileNameText;
   public string FileName { get { return FileNameText; } }
   internal bool NamedStreamFoundFlag;
   public bool NamedStreamFound { get { return NamedStreamFoundFlag; } set { NamedStreamFoundFlag = value; } }
   internal string StreamNameText;
   public string StreamName { get { return StreamNameText; } set { StreamNameText = value; } }
   /// <summary>
   /// Both stream sizes are long and independent; the class does not require the allocation size to
   /// be at least the stream size.
   /// </summary>
   internal long StreamSizeValue;
   public long StreamSize { get { return StreamSizeValue; } set { StreamSizeValue = value; } }
   internal long StreamAllocationSizeValue;
   public long StreamAllocationSize { get { return StreamAllocationSizeValue; } set { StreamAllocationSizeValue = value; } }
   internal long HandleInfoValue;
   public long HandleInfo { get { return HandleInfoValue; } }
   internal IntPtr FileContextPointer = IntPtr.Zero;
   public IntPtr FileContext { get { return FileContextPointer; } set { FileContextPointer = value; } }
   internal IntPtr HandleContextPointer = IntPtr.Zero;
   public IntPtr HandleContext { get { return HandleContextPointer; } set { HandleContextPointer = value; } }
   internal IntPtr EnumerationContextPointer = IntPtr.Zero;
   public IntPtr EnumerationContext { get { return EnumerationContextPointer; } set { EnumerationContextPointer = value; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// Reports an error. This is the only class without ResultCode, and all of its public properties
  /// are getter-only, so the receiver can read the code and description but return nothing through
  /// this object.
  /// </summary>
  public class CbfsErrorEventArgs : System.EventArgs
  {
   /// <summary>
   /// Has no public property, so the receiver cannot see where the error came from.
   /// </summary>
   internal string ErrorSourceText;
   internal string DescriptionText;
   internal int ErrorCodeValue;
   public int ErrorCode { get { return ErrorCodeValue; } }
   public string Description { get { return DescriptionText; } }
  }

  /// <summary>
  /// Describes a flush of one file. Unlike most classes here, FileContext is getter-only, so the
  /// receiver can read the stored pointer but cannot replace it. Only ResultCode is writable.
  /// </summary>
  public class CbfsFlushFileEventArgs : System.EventArgs
  {
   internal string RequestPathText;
   internal string FileNameText;
   public string FileName { get { return FileNameText; } }
   internal IntPtr FileContextPointer = IntPtr.Zero;
   public IntPtr FileContext { get { return FileContextPointer; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// Describes a file-system control request on a file. Code, both buffers and their lengths are
  /// read-only; BytesReturned, FileContext and ResultCode are writable.
  /// </summary>
  public class CbfsFsctlEventArgs : System.EventArgs
  {
   internal string RequestPathText;
   internal string FileNameText;
   public string FileName { get { return FileNameText; } }
   internal int CodeValue;
   public int Code { get { return CodeValue; } }
   /// <summary>
   /// Only the address is exposed, so reading this memory needs Marshal or unsafe code, limited to
   /// InputBufferLength bytes.
   /// </summary>
   internal IntPtr InputBufferPointer = IntPtr.Zero;
   public IntPtr InputBuffer { get { return InputBufferPointer; } }
   internal int InputBufferLengthValue;
   public int InputBufferLength { get { return InputBufferLengthValue; } }
   /// <summary>
   /// The pointer itself cannot be replaced, so output data has to be written into the memory it
   /// points at, within OutputBufferLength bytes.
   /// </summary>
   internal IntPtr OutputBufferPointer = IntPtr.Zero;
   public IntPtr OutputBuffer { get { return OutputBufferPointer; } }
   internal int OutputBufferLengthValue;
   public int OutputBufferLength { get { return OutputBufferLengthValue; } }
   /// <summary>
   /// Set by the receiver and not checked against OutputBufferLength by this class. For example, a
   /// buffer length of 256 with BytesReturned set to 300 would be stored as given.
   /// </summary>
   internal int BytesReturnedValue;
   public int BytesReturned { get { return BytesReturnedValue; } set { BytesReturnedValue = value; } }
   internal IntPtr FileContextPointer = IntPtr.Zero;
   public IntPtr FileContext { get { return FileContextPointer; } set { FileContextPointer = value; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// Describes a query for default quota settings of a volume. All three values are settable
  /// outputs that start at 0, whereas the matching set-request class exposes the same three as
  /// read-only inputs.
  /// </summary>
  public class CbfsGetDefaultQuotaInfoEventArgs : System.EventArgs
  {
   internal string VolumePathText;
   internal long DefaultQuotaThresholdValue;
   public long DefaultQuotaThreshold { get { return DefaultQuotaThresholdValue; } set { DefaultQuotaThresholdValue = value; } }
   internal long DefaultQuotaLimitValue;
   public long DefaultQuotaLimit { get { return DefaultQuotaLimitValue; } set { DefaultQuotaLimitValue = value; } }
   internal long FileSystemControlFlagsValue;
   public long FileSystemControlFlags { get { return FileSystemControlFlagsValue; } set { FileSystemControlFlagsValue = value; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// Describes a request for one file's metadata. FileName is the only input. FileExists, the four
  /// timestamps, sizes, FileId, Attributes, HardLinkCount, ShortFileName and RealFileName are all
  /// writable outputs.
  /// </summary>
  public class CbfsGetFileInfoEventArgs : System.EventArgs
  {
   internal string RequestPathText;
   internal string FileNameText;
   public string FileName { get { return FileNameText; } }
   /// <summary>
   /// Starts false, so unless the receiver sets it, the remaining outputs keep their defaults: zero
   /// numbers, zero file-time stamps and null strings.
   /// </summary>
   internal bool FileExistsFlag;
   public bool FileExists { get { return FileExistsFlag; } set { FileExistsFlag = value; } }
   internal DateTime CreationTimeValue = DateTime.FromFileTimeUtc(0);
   public DateTime CreationTime { get { return CreationTimeValue; } set { CreationTimeValue = value; } }
   internal DateTime LastAccessTimeValue = DateTime.FromFileTimeUtc(0);
   public DateTime LastAccessTime { get { return LastAccessTimeValue; } set { LastAccessTimeValue = value; } }
   internal DateTime LastWriteTimeValue = DateTime.FromFileTimeUtc(0);
   public DateTime LastWriteTime { get { return LastWriteTimeValue; } set { LastWriteTimeValue = value; } }
   internal DateTime ChangeTimeValue = DateTime.FromFileTimeUtc(0);
   public DateTime ChangeTime { get { return ChangeTimeValue; } set { ChangeTimeValue = value; } }
   internal long SizeValue;
   public long Size { get { return SizeValue; } set { SizeValue = value; } }
   internal long AllocationSizeValue;
   public long AllocationSize { get { return AllocationSizeValue; } set { AllocationSizeValue = value; } }
   internal long FileIdValue;
   public long FileId { get { return FileIdValue; } set { FileIdValue = value; } }
   internal long AttributesValue;
   public long Attributes { get { return AttributesValue; } set { AttributesValue = value; } }
   /// <summary>
   /// An int, unlike the long sizes and IDs beside it. A count assigned from a long source needs a
   /// cast.
   /// </summary>
   internal int HardLinkCountValue;
   public int HardLinkCount { get { return HardLinkCountValue; } set { HardLinkCountValue = value; } }
   internal string ShortFileNameText;
   public string ShortFileName { get { return ShortFileNameText; } set { ShortFileNameText = value; } }
   /// <summary>
   /// Stays null unless set, because string fields have no initializer in these classes.
   /// </summary>
   internal string RealFileNameText;
   public string RealFileName { get { return RealFileNameText; } set { RealFileNameText = value; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// The reverse lookup of a name: FileId is a read-only input, and FilePath is the writable
  /// output, starting as null.
  /// </summary>
  public class CbfsGetFileNameByFileIdEventArgs : System.EventArgs
  {
   internal string RequestPathText;
   internal long FileIdValue;
   public long FileId { get { return FileIdValue; } }
   internal string FilePathText;
   public string FilePath { get { return FilePathText; } set { FilePathText = value; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// Describes a read of a file's security descriptor. SecurityInformation, the descriptor pointer
  /// and BufferLength are inputs. DescriptorLength is a writable output, and the two context
  /// pointers are read-write.
  /// </summary>
  public class CbfsGetFileSecurityEventArgs : System.EventArgs
  {
   internal string RequestPathText;
   internal string FileNameText;
   public string FileName { get { return FileNameText; } }
   internal int SecurityInformationValue;
   public int SecurityInformation { get { return SecurityInformationValue; } }
   /// <summary>
   /// The pointer cannot be replaced, so descriptor bytes go into the memory at this address,
   /// limited by BufferLength.
   /// </summary>
   internal IntPtr SecurityDescriptorPointer = IntPtr.Zero;
   public IntPtr SecurityDescriptor { get { return SecurityDescriptorPointer; } }
   internal int BufferLengthValue;
   public int BufferLength { get { return BufferLengthValue; } }
   /// <summary>
   /// Kept apart from BufferLength, so a reader can compare the reported length against the
   /// capacity. The class itself does not enforce any relation between them; for example,
   /// BufferLength 64 with DescriptorLength 120 is stored as given.
   /// </summary>
   internal int DescriptorLengthValue;
   public int DescriptorLength { get { return DescriptorLengthValue; } set { DescriptorLengthValue = value; } }
   internal long HandleInfoValue;
   public long HandleInfo { get { return HandleInfoValue; } }
   internal IntPtr FileContextPointer = IntPtr.Zero;
   public IntPtr FileContext { get { return FileContextPointer; } set { FileContextPointer = value; } }
   internal IntPtr HandleContextPointer = IntPtr.Zero;
   public IntPtr HandleContext { get { return HandleContextPointer; } set { HandleContextPointer = value; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// Describes a read of a file's reparse data. The buffer address is read-only, but
  /// ReparseBufferLength has a setter, so the receiver writes the data into the existing buffer and
  /// then overwrites the length field with its own value.
  /// </summary>
  public class CbfsGetReparsePointEventArgs : System.EventArgs
  {
   internal string RequestPathText;
   internal string FileNameText;
   public string FileName { get { return FileNameText; } }
   internal IntPtr ReparseBufferPointer = IntPtr.Zero;
   public IntPtr ReparseBuffer { get { return ReparseBufferPointer; } }
   internal int ReparseBufferLengthValue;
   public int ReparseBufferLength { get { return ReparseBufferLengthValue; } set { ReparseBufferLengthValue = value; } }
   internal long HandleInfoValue;
   public long HandleInfo { get { return HandleInfoValue; } }
   internal IntPtr FileContextPointer = IntPtr.Zero;
   public IntPtr FileContext { get { return FileContextPointer; } set { FileContextPointer = value; } }
   internal IntPtr HandleContextPointer = IntPtr.Zero;
   public IntPtr HandleContext { get { return HandleContextPointer; } set { HandleContextPointer = value; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// Returns a volume identifier as an int through a settable property. VolumeId and ResultCode are
  /// the only public members.
  /// </summary>
  public class CbfsGetVolumeIdEventArgs : System.EventArgs
  {
   internal string VolumePathText;
   internal int VolumeIdValue;
   public int VolumeId { get { return VolumeIdValue; } set { VolumeIdValue = value; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// Unlike the pointer-based classes, the label travels as a managed string in Buffer, which
  /// starts as null and is writable.
  /// </summary>
  public class CbfsGetVolumeLabelEventArgs : System.EventArgs
  {
   internal string VolumePathText;
   internal string BufferText;
   public string Buffer { get { return BufferText; } set { BufferText = value; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// Describes a volume object-ID request. Both pointers and both lengths are getter-only, so any
  /// result has to be written into the memory they address, within the given lengths. ResultCode is
  /// the only property with a setter.
  /// </summary>
  public class CbfsGetVolumeObjectIdEventArgs : System.EventArgs
  {
   internal string VolumePathText;
   internal IntPtr ObjectIdPointer = IntPtr.Zero;
   public IntPtr ObjectId { get { return ObjectIdPointer; } }
   internal int ObjectIdLengthValue;
   public int ObjectIdLength { get { return ObjectIdLengthValue; } }
   internal IntPtr ExtendedInformationPointer = IntPtr.Zero;
   public IntPtr ExtendedInformation { get { return ExtendedInformationPointer; } }
   internal int ExtendedInformationLengthValue;
   public int ExtendedInformationLength { get { return ExtendedInformationLengthValue; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// Sizes are counted in sectors, and the class holds no sector size. With 512-byte sectors, for
  /// example, a TotalSectors of 2048 would stand for 1,048,576 bytes.
  /// </summary>
  public class CbfsGetVolumeSizeEventArgs : System.EventArgs
  {
   internal string VolumePathText;
   internal long TotalSectorsValue;
   public long TotalSectors { get { return TotalSectorsValue; } set { TotalSectorsValue = value; } }
   internal long AvailableSectorsValue;
   public long AvailableSectors { get { return AvailableSectorsValue; } set { AvailableSectorsValue = value; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// Has the same buffer layout as the file-system control class: read-only code, buffers and
  /// lengths, with a settable BytesReturned. It has no FileContext property.
  /// </summary>
  public class CbfsIoctlEventArgs : System.EventArgs
  {
   internal string RequestPathText;
   internal string FileNameText;
   public string FileName { get { return FileNameText; } }
   internal int CodeValue;
   public int Code { get { return CodeValue; } }
   internal IntPtr InputBufferPointer = IntPtr.Zero;
   public IntPtr InputBuffer { get { return InputBufferPointer; } }
   internal int InputBufferLengthValue;
   public int InputBufferLength { get { return InputBufferLengthValue; } }
   internal IntPtr OutputBufferPointer = IntPtr.Zero;
   public IntPtr OutputBuffer { get { return OutputBufferPointer; } }
   internal int OutputBufferLengthValue;
   public int OutputBufferLength { get { return OutputBufferLengthValue; } }
   internal int BytesReturnedValue;
   public int BytesReturned { get { return BytesReturnedValue; } set { BytesReturnedValue = value; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// Asks whether a directory has entries. DirectoryName is the input, IsEmpty is a writable output
  /// that defaults to false, and DirectoryContext is a read-write pointer slot.
  /// </summary>
  public class CbfsIsDirectoryEmptyEventArgs : System.EventArgs
  {
   internal string RequestPathText;
   internal string DirectoryNameText;
   public string DirectoryName { get { return DirectoryNameText; } }
   internal bool IsEmptyFlag;
   public bool IsEmpty { get { return IsEmptyFlag; } set { IsEmptyFlag = value; } }
   internal IntPtr DirectoryContextPointer = IntPtr.Zero;
   public IntPtr DirectoryContext { get { return DirectoryContextPointer; } set { DirectoryContextPointer = value; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// Describes a byte-range lock. ByteOffset and Length define the range, so an offset of 100 with
  /// a length of 50 covers bytes 100 through 149. ExclusiveLock, FailImmediately and HandleInfo are
  /// read-only, and only the contexts and ResultCode can be written.
  /// </summary>
  public class CbfsLockFileEventArgs : System.EventArgs
  {
   internal string RequestPathText;
   internal string FileNameText;
   public string FileName { get { return FileNameText; } }
   internal long ByteOffsetValue;
   public long ByteOffset { get { return ByteOffsetValue; } }
   internal long LengthValue;
   public long Length { get { return LengthValue; } }
   internal bool ExclusiveLockFlag;
   public bool ExclusiveLock { get { return ExclusiveLockFlag; } }
   internal bool FailImmediatelyFlag;
   public bool FailImmediately { get { return FailImmediatelyFlag; } }
   internal long HandleInfoValue;
   public long HandleInfo { get { return HandleInfoValue; } }
   internal IntPtr FileContextPointer = IntPtr.Zero;
   public IntPtr FileContext { get { return FileContextPointer; } set { FileContextPointer = value; } }
   internal IntPtr HandleContextPointer = IntPtr.Zero;
   public IntPtr HandleContext { get { return HandleContextPointer; } set { HandleContextPointer = value; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// Carries only an unexposed volume path and a settable ResultCode, so the receiver can report a
  /// code but learns no path from this object.
  /// </summary>
  public class CbfsMountEventArgs : System.EventArgs
  {
   internal string VolumePathText;
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// Describes an offload read. Position, CopyLength, TokenTimeToLive, the token buffer address and
  /// its long BufferLength are inputs. TransferLength, TokenType, TokenLength and ResultFlags are
  /// writable outputs.
  /// </summary>
  public class CbfsOffloadReadFileEventArgs : System.EventArgs
  {
   internal string RequestPathText;
   internal string FileNameText;
   public string FileName { get { return FileNameText; } }
   internal int TokenTimeToLiveValue;
   public int TokenTimeToLive { get { return TokenTimeToLiveValue; } }
   internal long PositionValue;
   public long Position { get { return PositionValue; } }
   internal long CopyLengthValue;
   public long CopyLength { get { return CopyLengthValue; } }
   internal long TransferLengthValue;
   public long TransferLength { get { return TransferLengthValue; } set { TransferLengthValue = value; } }
   internal int TokenTypeValue;
   public int TokenType { get { return TokenTypeValue; } set { TokenTypeValue = value; } }
   internal IntPtr TokenBufferPointer = IntPtr.Zero;
   public IntPtr TokenBuffer { get { return TokenBufferPointer; } }
   internal long BufferLengthValue;
   public long BufferLength { get { return BufferLengthValue; } }
   /// <summary>
   /// An int, while the capacity BufferLength above is a long, so comparing the two widens
   /// TokenLength to long.
   /// </summary>
   internal int TokenLengthValue;
   public int TokenLength { get { return TokenLengthValue; } set { TokenLengthValue = value; } }
   internal int ResultFlagsValue;
   public int ResultFlags { get { return ResultFlagsValue; } set { ResultFlagsValue = value; } }
   internal long HandleInfoValue;
   public long HandleInfo { get { return HandleInfoValue; } }
   internal IntPtr FileContextPointer = IntPtr.Zero;
   public IntPtr FileContext { get { return FileContextPointer; } set { FileContextPointer = value; } }
   internal IntPtr HandleContextPointer = IntPtr.Zero;
   public IntPtr HandleContext { get { return HandleContextPointer; } set { HandleContextPointer = value; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// Describes an offload write. Here the token is input: Token, TokenType and the long TokenLength
  /// are read-only. TransferOffset marks where the transfer starts, and TransferLength and
  /// ResultFlags are writable outputs.
  /// </summary>
  public class CbfsOffloadWriteFileEventArgs : System.EventArgs
  {
   internal string RequestPathText;
   internal string FileNameText;
   public string FileName { get { return FileNameText; } }
   internal long PositionValue;
   public long Position { get { return PositionValue; } }
   internal long CopyLengthValue;
   public long CopyLength { get { return CopyLengthValue; } }
   internal long TransferOffsetValue;
   public long TransferOffset { get { return TransferOffsetValue; } }
   internal long TransferLengthValue;
   public long TransferLength { get { return TransferLengthValue; } set { TransferLengthValue = value; } }
   internal int TokenTypeValue;
   public int TokenType { get { return TokenTypeValue; } }
   internal IntPtr TokenPointer = IntPtr.Zero;
   public IntPtr Token { get { return TokenPointer; } }
   /// <summary>
   /// A long here, whereas the offload read class exposes TokenLength as an int, so moving a length
   /// from this class to that one needs a cast.
   /// </summary>
   internal long TokenLengthValue;
   public long TokenLength { get { return TokenLengthValue; } }
   internal int ResultFlagsValue;
   public int ResultFlags { get { return ResultFlagsValue; } set { ResultFlagsValue = value; } }
   internal long HandleInfoValue;
   public long HandleInfo { get { return HandleInfoValue; } }
   internal IntPtr FileContextPointer = IntPtr.Zero;
   public IntPtr FileContext { get { return FileContextPointer; } set { FileContextPointer = value; } }
   internal IntPtr HandleContextPointer = IntPtr.Zero;
   public IntPtr HandleContext { get { return HandleContextPointer; } set { HandleContextPointer = value; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// Describes an open request. Every request property, from DesiredAccess to HandleInfo, is
  /// getter-only. Only FileContext, HandleContext and ResultCode can be written, so the receiver's
  /// part is to store its pointers and report a code.
  /// </summary>
  public class CbfsOpenFileEventArgs : System.EventArgs
  {
   internal string RequestPathText;
   internal string FileNameText;
   public string FileName { get { return FileNameText; } }
   internal int DesiredAccessValue;
   public int DesiredAccess { get { return DesiredAccessValue; } }
   internal int AttributesValue;
   public int Attributes { get { return AttributesValue; } }
   internal int ShareModeValue;
   public int ShareMode { get { return ShareModeValue; } }
   internal int NTCreateDispositionValue;
   public int NTCreateDisposition { get { return NTCreateDispositionValue; } }
   internal int NTDesiredAccessValue;
   public int NTDesiredAccess { get { return NTDesiredAccessValue; } }
   internal long FileInfoValue;
   public long FileInfo { get { return FileInfoValue; } }
   internal long HandleInfoValue;
   public long HandleInfo { get { return HandleInfoValue; } }
   internal IntPtr FileContextPointer = IntPtr.Zero;
   public IntPtr FileContext { get { return FileContextPointer; } set { FileContextPointer = value; } }
   internal IntPtr HandleContextPointer = IntPtr.Zero;
   public IntPtr HandleContext { get { return HandleContextPointer; } set { HandleContextPointer = value; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// Describes one step of a quota query. SID, SIDLength and Index are inputs. QuotaFound and the
  /// three quota amounts are writable outputs, and SIDOut with SIDOutLength is a read-only buffer
  /// address and size.
  /// </summary>
  public class CbfsQueryQuotasEventArgs : System.EventArgs
  {
   internal string RequestPathText;
   internal IntPtr SIDPointer = IntPtr.Zero;
   public IntPtr SID { get { return SIDPointer; } }
   internal int SIDLengthValue;
   public int SIDLength { get { return SIDLengthValue; } }
   internal int IndexValue;
   public int Index { get { return IndexValue; } }
   internal bool QuotaFoundFlag;
   public bool QuotaFound { get { return QuotaFoundFlag; } set { QuotaFoundFlag = value; } }
   internal long QuotaUsedValue;
   public long QuotaUsed { get { return QuotaUsedValue; } set { QuotaUsedValue = value; } }
   internal long QuotaThresholdValue;
   public long QuotaThreshold { get { return QuotaThresholdValue; } set { QuotaThresholdValue = value; } }
   internal long QuotaLimitValue;
   public long QuotaLimit { get { return QuotaLimitValue; } set { QuotaLimitValue = value; } }
   /// <summary>
   /// The pointer cannot be replaced, so a returned SID has to be copied into this memory, within
   /// SIDOutLength bytes.
   /// </summary>
   internal IntPtr SIDOutPointer = IntPtr.Zero;
   public IntPtr SIDOut { get { return SIDOutPointer; } }
   internal int SIDOutLengthValue;
   public int SIDOutLength { get { return SIDOutLengthValue; } }
   internal IntPtr EnumerationContextPointer = IntPtr.Zero;
   public IntPtr EnumerationContext { get { return EnumerationContextPointer; } set { EnumerationContextPointer = value; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// Describes a read from a file. Position, Buffer, BytesToRead and HandleInfo are inputs.
  /// BytesRead is the writable output, and the class does not check it against BytesToRead. For
  /// example, a 4096-byte request answered with 1000 stores 1000, and one answered with 5000 stores
  /// 5000.
  /// </summary>
  public class CbfsReadFileEventArgs : System.EventArgs
  {
   internal string RequestPathText;
   internal string FileNameText;
   public string FileName { get { return FileNameText; } }
   internal long PositionValue;
   public long Position { get { return PositionValue; } }
   /// <summary>
   /// Data has to be copied into this address, because the property has no setter and exposes no
   /// managed array.
   /// </summary>
   internal IntPtr BufferPointer = IntPtr.Zero;
   public IntPtr Buffer { get { return BufferPointer; } }
   internal long BytesToReadValue;
   public long BytesToRead { get { return BytesToReadValue; } }
   internal long BytesReadValue;
   public long BytesRead { get { return BytesReadValue; } set { BytesReadValue = value; } }
   internal long HandleInfoValue;
   public long HandleInfo { get { return HandleInfoValue; } }
   internal IntPtr FileContextPointer = IntPtr.Zero;
   public IntPtr FileContext { get { return FileContextPointer; } set { FileContextPointer = value; } }
   internal IntPtr HandleContextPointer = IntPtr.Zero;
   public IntPtr HandleContext { get { return HandleContextPointer; } set { HandleContextPointer = value; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// Describes a rename or move. FileName and NewFileName are read-only strings, and only
  /// FileContext and ResultCode are writable.
  /// </summary>
  public class CbfsRenameOrMoveFileEventArgs : System.EventArgs
  {
   internal string RequestPathText;
   internal string FileNameText;
   public string FileName { get { return FileNameText; } }
   internal string NewFileNameText;
   public string NewFileName { get { return NewFileNameText; } }
   internal IntPtr FileContextPointer = IntPtr.Zero;
   public IntPtr FileContext { get { return FileContextPointer; } set { FileContextPointer = value; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// Asks for a new allocation size, given as a read-only long. Only the contexts and ResultCode
  /// can be written.
  /// </summary>
  public class CbfsSetAllocationSizeEventArgs : System.EventArgs
  {
   internal string RequestPathText;
   internal string FileNameText;
   public string FileName { get { return FileNameText; } }
   internal long AllocationSizeValue;
   public long AllocationSize { get { return AllocationSizeValue; } }
   internal long HandleInfoValue;
   public long HandleInfo { get { return HandleInfoValue; } }
   internal IntPtr FileContextPointer = IntPtr.Zero;
   public IntPtr FileContext { get { return FileContextPointer; } set { FileContextPointer = value; } }
   internal IntPtr HandleContextPointer = IntPtr.Zero;
   public IntPtr HandleContext { get { return HandleContextPointer; } set { HandleContextPointer = value; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// The set-side counterpart of the default-quota query: the same three values are getter-only
  /// inputs here, and only ResultCode is writable.
  /// </summary>
  public class CbfsSetDefaultQuotaInfoEventArgs : System.EventArgs
  {
   internal string VolumePathText;
   internal long DefaultQuotaThresholdValue;
   public long DefaultQuotaThreshold { get { return DefaultQuotaThresholdValue; } }
   internal long DefaultQuotaLimitValue;
   public long DefaultQuotaLimit { get { return DefaultQuotaLimitValue; } }
   internal long FileSystemControlFlagsValue;
   public long FileSystemControlFlags { get { return FileSystemControlFlagsValue; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// Describes a change of attributes and timestamps. All four timestamps and the int Attributes
  /// are read-only, so their zero-file-time initializers stay in place unless code in the assembly
  /// assigns new values.
  /// </summary>
  public class CbfsSetFileAttributesEventArgs : System.EventArgs
  {
   internal string RequestPathText;
   internal string FileNameText;
   public string FileName { get { return FileNameText; } }
   internal DateTime CreationTimeValue = DateTime.FromFileTimeUtc(0);
   public DateTime CreationTime { get { return CreationTimeValue; } }
   internal DateTime LastAccessTimeValue = DateTime.FromFileTimeUtc(0);
   public DateTime LastAccessTime { get { return LastAccessTimeValue; } }
   internal DateTime LastWriteTimeValue = DateTime.FromFileTimeUtc(0);
   public DateTime LastWriteTime { get { return LastWriteTimeValue; } }
   internal DateTime ChangeTimeValue = DateTime.FromFileTimeUtc(0);
   public DateTime ChangeTime { get { return ChangeTimeValue; } }
   internal int AttributesValue;
   public int Attributes { get { return AttributesValue; } }
   internal long HandleInfoValue;
   public long HandleInfo { get { return HandleInfoValue; } }
   internal IntPtr FileContextPointer = IntPtr.Zero;
   public IntPtr FileContext { get { return FileContextPointer; } set { FileContextPointer = value; } }
   internal IntPtr HandleContextPointer = IntPtr.Zero;
   public IntPtr HandleContext { get { return HandleContextPointer; } set { HandleContextPointer = value; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// Describes a write of a security descriptor. SecurityInformation, the descriptor address and
  /// its Length are all read-only inputs, so the receiver reads the descriptor from that memory,
  /// limited to Length bytes.
  /// </summary>
  public class CbfsSetFileSecurityEventArgs : System.EventArgs
  {
   internal string RequestPathText;
   internal string FileNameText;
   public string FileName { get { return FileNameText; } }
   internal int SecurityInformationValue;
   public int SecurityInformation { get { return SecurityInformationValue; } }
   internal IntPtr SecurityDescriptorPointer = IntPtr.Zero;
   public IntPtr SecurityDescriptor { get { return SecurityDescriptorPointer; } }
   internal int LengthValue;
   public int Length { get { return LengthValue; } }
   internal long HandleInfoValue;
   public long HandleInfo { get { return HandleInfoValue; } }
   internal IntPtr FileContextPointer = IntPtr.Zero;
   public IntPtr FileContext { get { return FileContextPointer; } set { FileContextPointer = value; } }
   internal IntPtr HandleContextPointer = IntPtr.Zero;
   public IntPtr HandleContext { get { return HandleContextPointer; } set { HandleContextPointer = value; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// Asks for a new file size, given as a read-only long. Only the contexts and ResultCode are
  /// writable.
  /// </summary>
  public class CbfsSetFileSizeEventArgs : System.EventArgs
  {
   internal string RequestPathText;
   internal string FileNameText;
   public string FileName { get { return FileNameText; } }
   internal long SizeValue;
   public long Size { get { return SizeValue; } }
   internal long HandleInfoValue;
   public long HandleInfo { get { return HandleInfoValue; } }
   internal IntPtr FileContextPointer = IntPtr.Zero;
   public IntPtr FileContext { get { return FileContextPointer; } set { FileContextPointer = value; } }
   internal IntPtr HandleContextPointer = IntPtr.Zero;
   public IntPtr HandleContext { get { return HandleContextPointer; } set { HandleContextPointer = value; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// Describes a quota update. SID, RemoveQuota and the three quota amounts are read-only inputs.
  /// QuotaFound is the only writable flag, and EnumerationContext is a read-write pointer slot.
  /// </summary>
  public class CbfsSetQuotasEventArgs : System.EventArgs
  {
   internal string RequestPathText;
   internal IntPtr SIDPointer = IntPtr.Zero;
   public IntPtr SID { get { return SIDPointer; } }
   internal int SIDLengthValue;
   public int SIDLength { get { return SIDLengthValue; } }
   internal bool RemoveQuotaFlag;
   public bool RemoveQuota { get { return RemoveQuotaFlag; } }
   internal bool QuotaFoundFlag;
   public bool QuotaFound { get { return QuotaFoundFlag; } set { QuotaFoundFlag = value; } }
   internal long QuotaUsedValue;
   public long QuotaUsed { get { return QuotaUsedValue; } }
   internal long QuotaThresholdValue;
   public long QuotaThreshold { get { return QuotaThresholdValue; } }
   internal long QuotaLimitValue;
   public long QuotaLimit { get { return QuotaLimitValue; } }
   internal IntPtr EnumerationContextPointer = IntPtr.Zero;
   public IntPtr EnumerationContext { get { return EnumerationContextPointer; } set { EnumerationContextPointer = value; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }

  /// <summary>
  /// Describes a write of reparse data. ReparseTag, the buffer address and ReparseBufferLength are
  /// read-only inputs, and only the contexts and ResultCode can be written.
  /// </summary>
  public class CbfsSetReparsePointEventArgs : System.EventArgs
  {
   internal string RequestPathText;
   internal string FileNameText;
   public string FileName { get { return FileNameText; } }
   internal long ReparseTagValue;
   public long ReparseTag { get { return ReparseTagValue; } }
   internal IntPtr ReparseBufferPointer = IntPtr.Zero;
   public IntPtr ReparseBuffer { get { return ReparseBufferPointer; } }
   internal int ReparseBufferLengthValue;
   public int ReparseBufferLength { get { return ReparseBufferLengthValue; } }
   internal long HandleInfoValue;
   public long HandleInfo { get { return HandleInfoValue; } }
   internal IntPtr FileContextPointer = IntPtr.Zero;
   public IntPtr FileContext { get { return FileContextPointer; } set { FileContextPointer = value; } }
   internal IntPtr HandleContextPointer = IntPtr.Zero;
   public IntPtr HandleContext { get { return HandleContextPointer; } set { HandleContextPointer = value; } }
   internal int ResultCodeValue;
   public int ResultCode { get { return ResultCodeValue; } set { ResultCodeValue = value; } }
  }
}
