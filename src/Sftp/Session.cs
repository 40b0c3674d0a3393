/*
 * Static helpers for an SFTP client sit beside an abstract base class for an SSH session channel.
 * The helpers resolve request paths against a root directory and reject any that resolve outside
 * it. They also fill and parse file attribute sinks, format listing timestamps, hash file ranges,
 * convert line endings in outgoing data, and build SFTP open, read and write packets. Packet
 * builders start from CreateHeaderPacket, add their fields in order, and in text mode pass write
 * data through ReplaceBytesCopy. SessionChannel holds one active SshChannel: it sends stdin to it,
 * and of the callbacks on any channel it acts only on those for that one, routing stdout and
 * stderr to optional streams and the abstract writers and recording exit status or signal.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Collections;

namespace Sftp
{
    internal class SshHelpers
    {
        /// <summary>
        /// Numeric codes in the 1100 range; none of them is referenced in the code shown here.
        /// </summary>
        public const int ClientError01 = 1100;
        public const int ClientError02 = 1101;
        public const int ClientError03 = 1102;
        public const int ClientError04 = 1103;
        public const int ClientError05 = 1104;
        public const int ClientError06 = 1105;
        public const int ClientError07 = 1106;
        public const int ClientError08 = 1107;
        public const int ClientError09 = 1108;
        public const int ClientError10 = 1109;

        /// <summary>
        /// Message type bytes in SFTP numbering: requests from 1 to 20, replies from 101 to 105,
        /// and extended request and reply at 200 and 201.
        /// </summary>
        public const byte SftpInit = 1;
        public const byte SftpVersion = 2;
        public const byte SftpOpen = 3;
        public const byte SftpClose = 4;
        public const byte SftpRead = 5;
        public const byte SftpWrite = 6;
        public const byte SftpLstat = 7;
        public const byte SftpFstat = 8;
        public const byte SftpSetstat = 9;
        public const byte SftpFsetstat = 10;
        public const byte SftpOpendir = 11;
        public const byte SftpReaddir = 12;
        public const byte SftpRemove = 13;
        public const byte SftpMkdir = 14;
        public const byte SftpRmdir = 15;
        public const byte SftpRealpath = 16;
        public const byte SftpStat = 17;
        public const byte SftpRename = 18;
        public const byte SftpReadlink = 19;
        public const byte SftpSymlink = 20;
        /// <summary>
        /// Reply types carry 101 and up, so they never collide with the request types above.
        /// </summary>
        public const byte PacketStatus = 101;
        public const byte PacketHandle = 102;
        public const byte PacketData = 103;
        public const byte PacketName = 104;
        public const byte PacketAttrs = 105;
        public const byte PacketExtended = 200;
        public const byte PacketExtendedReply = 201;

        /// <summary>
        /// Bit flags for opening files; each Flag and Mode pair shares one value. BuildOpenRequest
        /// ORs together the literal values 2, 8, 16 and 32, which are the same as Write, Create,
        /// Truncate and Exclusive.
        /// </summary>
        public const int OpenFlagRead = 1;
        public const int OpenModeRead = 1;
        public const int OpenFlagWrite = 2;
        public const int OpenModeWrite = 2;
        public const int OpenFlagAppend = 4;
        public const int OpenModeAppend = 4;
        public const int OpenFlagCreate = 8;
        public const int OpenFlagTruncate = 16;
        public const int OpenFlagExclusive = 32;
        public const int OpenFlagSync = 64;
        public const int OpenFlagDirect = 128;
        public const int OpenFlagBinary = 256;
        public const int OpenFlagTemp = 65536;
        public const int OpenFlagHidden = 131072;
        public const int OpenFlagSystem = 262144;
        public const int OpenFlagArchive = 524288;
        public const int OpenFlagRemote = 1048576;

        /// <summary>
        /// AccessAll is 7, the three single bits 1, 2 and 4 ORed together; the Alt constants repeat
        /// those single bits.
        /// </summary>
        public const int TypeMask = 6;
        public const int AccessReadExecute = 5;
        public const int AccessRead = 4;
        public const int AccessWriteExecute = 3;
        public const int AccessWrite = 2;
        public const int AccessExecute = 1;
        public const int AccessExecuteAlt = 1;
        public const int AccessWriteAlt = 2;
        public const int AccessReadAlt = 4;
        public const int ModeSticky = 8;
        public const int ModeSetGid = 16;
        public const int ModeSetUid = 32;
        public const int ModeReserved = 64;
        public const int AccessAll = 7;

        /// <summary>
        /// From 8 upward the status constants are powers of two, so they can be combined as bits.
        /// </summary>
        public const int StatusOk = 0;
        public const int StatusEndOfFile = 1;
        public const int StatusNoFile = 2;
        public const int StatusPermissionDenied = 3;
        public const int StatusBadMessage = 4;
        public const int StatusNoConnection = 8;
        public const int StatusConnectionLost = 16;
        public const int StatusUnsupported = 32;
        public const int StatusBadHandle = 64;
        public const int StatusNoPath = 128;
        public const int StatusFileExists = 256;
        public const int StatusReadOnly = 512;
        public const int StatusNoSpace = 1024;
        public const int StatusQuotaExceeded = 2048;

        /// <summary>
        /// A second sequence that starts again at 0, so its values overlap with the status
        /// constants above.
        /// </summary>
        public const int StatusUnknownPrincipal = 0;
        public const int StatusFileLocked = 1;
        public const int StatusDirNotEmpty = 2;
        public const int StatusNotDirectory = 3;
        public const int StatusInvalidName = 4;
        public const int StatusTooManyLinks = 5;
        public const int StatusCannotDelete = 6;
        public const int StatusInvalidParam = 7;
        public const int StatusIsDirectory = 8;
        public const int StatusByteRangeLock = 9;
        public const int StatusDeletePending = 10;
        public const int StatusCorrupt = 11;
        public const int StatusInvalidOwner = 12;
        public const int StatusInvalidGroup = 13;
        public const int StatusLockFailed = 14;
        public const int ErrorBase01 = 15;
        public const int ErrorBase02 = 16;
        public const int ErrorBase03 = 17;
        public const int ErrorBase04 = 18;
        public const int ErrorBase05 = 19;
        public const int ErrorBase06 = 20;
        public const int ErrorBase07 = 21;
        public const int ErrorBase08 = 22;
        public const int ErrorBase09 = 23;
        public const int ErrorBase10 = 24;
        public const int ErrorBase11 = 25;
        public const int ErrorBase12 = 26;
        public const int ErrorBase13 = 27;
        public const int ErrorBase14 = 28;
        public const int ErrorBase15 = 29;
        public const int ErrorBase16 = 30;
        public const int ErrorBase17 = 31;

        public const int NoneValue = -1;
        public const int Zero = 0;
        public const int One = 1;
        public const int Two = 2;
        public const int Three = 3;
        public const int Four = 4;
        public const int Five = 5;
        public const int Six = 6;
        public const int Seven = 7;
        public const int Eight = 8;
        public const int Nine = 9;
        public const int Ten = 10;
        public const int Eleven = 11;
        public const int Twelve = 12;
        public const int Thirteen = 13;
        public const int Fourteen = 14;
        public const int Fifteen = 15;
        public const int Sixteen = 16;
        public const int Seventeen = 17;
        public const int Eighteen = 18;
        public const int Nineteen = 19;
        public const int Twenty = 20;
        public const int TwentyOne = 21;
        public const int TwentyTwo = 22;
        public const int TwentyThree = 23;
        public const int TwentyFour = 24;
        public const int TwentyFive = 25;
        public const int TwentySix = 26;
        public const int TwentySeven = 27;
        public const int TwentyEight = 28;

        /// <summary>
        /// Used for the fixed buffer size, the size limit and the default modes below.
        /// </summary>
        public const int ResultFalse = 0;
        public const int ResultTrue = 1;
        public const int ModeNone = 0;
        public const int ModeEnabled = 1;
        public const int ModeAll = 3;
        public const string NewlineKey = "newline";
        /// <summary>
        /// ComputeFileHash uses this as its read buffer size, and its loop also caps each read at
        /// the same value, 4096.
        /// </summary>
        public const int CopyBufferSize = 4096;
        public const int MaxFileSize = 131072;
        /// <summary>
        /// 420 is 0644 in octal and 493 is 0755 in octal; FillAttributes starts from these
        /// permission values.
        /// </summary>
        public const int DefaultFileMode = 420;
        public const int DefaultDirMode = 493;

        /// <summary>
        /// Every path error raised in this class uses this code, whether the path failed to
        /// canonicalize or resolved outside the root.
        /// </summary>
        private const int CanonicalPathError = 2001;

        public static bool IsReadableFile(LocalFileInfo file)
        {
            return file.CanRead();
        }

        /// <summary>
        /// Resolves a client path against rootPath and returns its canonical absolute form. It
        /// throws CryptoException when the path cannot be canonicalized or resolves outside the
        /// root.
        /// </summary>
        public static string CanonicalizePath(string rootPath, string path)
        {
            string result = path;
            // Only one leading separator is removed, so "/a" and "\a" both become "a", while "//a"
            // becomes "/a".
            if (StartsWithSeparator(result))
            {
                result = ByteUtil.SubstringFrom(result, 1);
            }
            // A bare drive root such as "C:" becomes "C:/". The adjusted root is also the one
            // IsPathOutsideRoot compares against.
            if (rootPath.EndsWith(":", StringComparison.Ordinal))
            {
                rootPath += "/";
            }
            LocalFileInfo file = new LocalFileInfo(rootPath, result);
            try
            {
                result = file.GetCanonicalPath();
            }
            catch (IOException ex)
            {
                string message = "Could not get canonical path for\"" + path + "\": " + CryptoException.GetMessage(ex);
                throw new CryptoException(CanonicalPathError, message);
            }
            // This runs after canonicalization, so ".." segments have already been resolved. If
            // "../etc" under root "/srv" canonicalizes to "/etc", it is rejected here.
            if (IsPathOutsideRoot(result, rootPath))
            {
                string message = "Specified path is invalid (\"" + path + "\")";
                throw new CryptoException(CanonicalPathError, message);
            }
            return result;
        }

        /// <summary>
        /// Returns true when path is not rootPath itself or below it. The comparison ignores case
        /// and runs on both paths after NormalizePath, so "." and ".." are collapsed first.
        /// </summary>
        public static bool IsPathOutsideRoot(string path, string rootPath)
        {
            // The length test runs on the raw strings before normalization, so any path shorter
            // than the root counts as outside. Example: path "/a" with root "/data" returns true
            // at once.
            if (path.Length < rootPath.Length)
            {
                return true;
            }
            path = NormalizePath(path.ToLower(CultureInfo.InvariantCulture));
            rootPath = NormalizePath(rootPath.ToLower(CultureInfo.InvariantCulture));
            // The root must be followed by a separator, so a root of "/data" does not accept
            // "/database".
            return !(path.Equals(rootPath) ||
                     path.StartsWith(rootPath.EndsWith("/", StringComparison.Ordinal) ? rootPath : rootPath + "/", StringComparison.Ordinal));
        }

        /// <summary>
        /// Accepts either separator style, since client paths may use "/" and local paths "\".
        /// </summary>
        public static bool StartsWithSeparator(string path)
        {
            return path.StartsWith("/", StringComparison.Ordinal) || path.StartsWith("\\", StringComparison.Ordinal);
        }

        public static bool IsExistingDirectory(string path)
        {
            LocalFileInfo file = new LocalFileInfo(path);
            return file.Exists() && file.IsDirectory();
        }

        /// <summary>
        /// Appends one segment to basePath with exactly one "/" between them. An absolute segment
        /// either has its leading separator removed or is returned unchanged, depending on
        /// stripLeadingSeparator. Example: ("/srv/", "a", any) gives "/srv/a", and ("/srv", "/a",
        /// false) gives "/a".
        /// </summary>
        internal static string CombinePathSegment(string basePath, string segment, bool stripLeadingSeparator)
        {
            if (StartsWithSeparator(segment))
            {
                if (stripLeadingSeparator)
                {
                    segment = ByteUtil.SubstringFrom(segment, 1);
                }
                else
                {
                    return segment;
                }
            }
            // Only one trailing separator is trimmed, so "/srv//" becomes "/srv/" before the join.
            if (basePath.EndsWith("/", StringComparison.Ordinal) || basePath.EndsWith("\\", StringComparison.Ordinal))
            {
                basePath = ByteUtil.SubstringRange(basePath, 0, basePath.Length - 1);
            }
            return basePath + "/" + segment;
        }

        /// <summary>
        /// Every segment is stripped of its leading separator, so an absolute segment never resets
        /// the base. ("/r", ["/a", "b"]) gives "/r/a/b".
        /// </summary>
        internal static string CombinePaths(string basePath, string[] segments)
        {
            for (int i = 0; i < segments.Length; i++)
            {
                basePath = CombinePathSegment(basePath, segments[i], true);
            }
            return basePath;
        }

        /// <summary>
        /// Turns a local path under rootPath into a client-facing path that starts with "/". It
        /// assumes the canonical path begins with rootPath and removes that many characters without
        /// checking them. Example: root "C:\srv" and canonical "C:\srv\a\b" give "\a\b", and then
        /// "/a/b".
        /// </summary>
        internal static string GetRelativePath(string rootPath, string path)
        {
            LocalFileInfo file = new LocalFileInfo(path);
            try
            {
                string canonical = file.GetCanonicalPath();
                // A path whose canonical form is as long as the root is the root itself, and it
                // maps to "/".
                if (canonical.Length == rootPath.Length)
                {
                    return "/";
                }
                canonical = ByteUtil.SubstringFrom(canonical, rootPath.Length);
                return canonical.Replace("\\", "/");
            }
            catch (IOException ex)
            {
                string message = "Could not get canonical path for\"" + path + "\": " + CryptoException.GetMessage(ex);
                throw new CryptoException(CanonicalPathError, message);
            }
        }

        /// <summary>
        /// Collapses "." and ".." lexically, without touching the file system. Example:
        /// "a/./b/../c" splits into [a, ., b, .., c], which becomes [a, null, null, null, c] and
        /// then "/a/c". A ".." with nothing left before it is simply dropped, so the result never
        /// climbs above "/".
        /// </summary>
        internal static string NormalizePath(string path)
        {
            string[] parts = ByteUtil.Tokenize(path, "/\\", false, false);
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Equals("."))
                {
                    parts[i] = null;
                }
                else if (parts[i].Equals(".."))
                {
                    parts[i] = null;
                    if (i > 0)
                    {
                        // Searches backwards for the nearest segment still present, because
                        // earlier ".." or "." entries may already be null. This way "a/b/../../c"
                        // removes both b and a.
                        for (int j = i - 1; j >= 0; j--)
                        {
                            if (parts[j] != null)
                            {
                                parts[j] = null;
                                break;
                            }
                        }
                    }
                }
            }
            return JoinPathSegments(parts);
        }

        /// <summary>
        /// Joins the non-null segments, each preceded by "/", so the result is always absolute and
        /// uses forward slashes. If every segment is null, or there are none, it returns "/".
        /// </summary>
        internal static string JoinPathSegments(string[] parts)
        {
            TextBuilder text = new TextBuilder();
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] != null)
                {
                    text.Append("/");
                    text.Append(parts[i]);
                }
            }
            if (text.Length == 0)
            {
                return "/";
            }
            return text.ToText();
        }

        internal static string FormatFileTime(long time, string format, string defaultFormat)
        {
            return FormatTimestamp(time, format, defaultFormat, false);
        }

        /// <summary>
        /// Picks the output format in order: an explicit format first, then defaultFormat, then a
        /// listing style. In the listing style, stamps from an earlier year than the current one
        /// show the year ("MMM dd  yyyy") and stamps from this year show the time ("MMM dd HH:mm").
        /// format is read without a null check, so callers pass an empty string when they have
        /// none; defaultFormat may be null.
        /// </summary>
        internal static string FormatTimestamp(long time, string format, string defaultFormat, bool utc)
        {
            TimeStamp now = new TimeStamp();
            TimeStamp stamp = new TimeStamp(time);
            if (format.Length > 0)
            {
                return utc ? stamp.FormatUtc(format) : stamp.FormatAs(format);
            }
            if (defaultFormat != null && defaultFormat.Length > 0)
            {
                return utc ? stamp.FormatUtc(defaultFormat) : stamp.FormatAs(defaultFormat);
            }
            if (stamp.GetYear() < now.GetYear())
            {
                return utc ? stamp.FormatUtc("MMM dd  yyyy") : stamp.FormatAs("MMM dd  yyyy");
            }
            return utc ? stamp.FormatUtc("MMM dd HH:mm") : stamp.FormatAs("MMM dd HH:mm");
        }

        internal static bool PopulateAttributes(string path, IStringSink attributes, int version, bool includeOwner)
        {
            return FillAttributes(new LocalFileInfo(path), attributes, version, includeOwner);
        }

        /// <summary>
        /// Hashes length bytes of the file starting at offset. Each read asks for at most 4096
        /// bytes and never more than what remains. Example: length 10000 reads 4096, 4096 and then
        /// 1808. If the file ends before length bytes have been read, the remaining count stays
        /// above zero and error 305 is thrown.
        /// </summary>
        internal static byte[] ComputeFileHash(string path, long offset, long length, string algorithm)
        {
            HashCalculator hash = new HashCalculator(algorithm);
            LocalFileReader reader = new LocalFileReader(path);
            byte[] buffer = new byte[CopyBufferSize];
            int read = 0;
            reader.Seek(offset);
            while ((read = reader.Read(buffer, 0, (int)Math.Min(length, 4096L))) > 0)
            {
                hash.Update(buffer, 0, read);
                length -= read;
            }
            // The reader is closed before the length check, so a short file still releases its
            // reader before the exception. A failing read, however, skips this close.
            reader.Close();
            if (length > 0L)
            {
                throw new CryptoException(305, "Failed to calculator hash.");
            }
            return hash.Finish();
        }

        /// <summary>
        /// Fills attributes from a local file and returns false, leaving the sink untouched, when
        /// the file does not exist. Directories get type 2 and mode 493; files get type 1, mode 420
        /// and their size. If the file is not writable, bit 128 is cleared, so 420 becomes 292
        /// (0444 in octal).
        /// </summary>
        internal static bool FillAttributes(LocalFileInfo file, IStringSink attributes, int version, bool includeOwner)
        {
            if (!file.Exists())
            {
                return false;
            }
            int permissions;
            if (file.IsDirectory())
            {
                attributes.SetType(2);
                permissions = DefaultDirMode;
                // For protocol version 3 and below, a fixed bit is ORed into the permissions:
                // 16384 for directories and 32768 for files. Later versions carry the type only
                // through SetType.
                if (version <= 3)
                {
                    permissions |= 16384;
                }
            }
            else
            {
                attributes.SetType(1);
                permissions = DefaultFileMode;
                if (!file.CanWrite())
                {
                    permissions &= ~128;
                }
                if (version <= 3)
                {
                    permissions |= 32768;
                }
                attributes.SetSize(file.Length);
            }
            attributes.SetPermissions(permissions);
            // The modification value is treated as milliseconds, and its sub-second part becomes
            // the nanosecond field. Example: 1234567 gives 567 * 1000000 = 567000000 ns. Creation
            // and access times are given the same values, because only the modification time is
            // read.
            long modified = file.LastModified();
            int nanoseconds = (int)(modified % 1000L * 1000000L);
            attributes.SetModifiedTime(modified);
            attributes.SetModifiedTimeNanos(nanoseconds);
            attributes.SetCreateTime(modified);
            attributes.SetCreateTimeNanos(nanoseconds);
            attributes.SetAccessTime(modified);
            attributes.SetAccessTimeNanos(nanoseconds);
            // Owner and group are looked up only when requested, on Windows, and outside Mono. Any
            // failure, such as an account that cannot be translated, is swallowed, so the sink
            // keeps whatever owner and group it had and the method still returns true.
            if (includeOwner && !ConnectionDefaults.IsMonoRuntime() && ConnectionDefaults.IsWindowsPlatform())
            {
                try
                {
                    FileSecurity security = File.GetAccessControl(file.GetPath());
                    SecurityIdentifier ownerSid = (SecurityIdentifier)security.GetOwner(typeof(SecurityIdentifier));
                    string owner = ownerSid.Translate(typeof(NTAccount)).ToString();
                    // Drops a "DOMAIN\" prefix, so "HOST\alice" is reported as "alice". The group
                    // name gets the same treatment below.
                    if (owner.Contains("\\"))
                    {
                        owner = owner.Substring(owner.IndexOf("\\", StringComparison.Ordinal) + 1);
                    }
                    SecurityIdentifier groupSid = (SecurityIdentifier)security.GetGroup(typeof(SecurityIdentifier));
                    string group = groupSid.Translate(typeof(NTAccount)).ToString();
                    if (group.Contains("\\"))
                    {
                        group = group.Substring(group.IndexOf("\\", StringComparison.Ordinal) + 1);
                    }
                    attributes.SetOwner(owner);
                    attributes.SetGroup(group);
                }
                catch (Exception)
                {
                }
            }
            return true;
        }

        /// <summary>
        /// Sets the local modification time to the attribute time plus the nanosecond field
        /// converted to milliseconds. Example: time 5000 with 250000000 ns gives 5250. Only the
        /// modification time is applied.
        /// </summary>
        public static void SetFileTimes(string path, IStringSink attributes)
        {
            LocalFileInfo file = new LocalFileInfo(path);
            long modified = attributes.GetModifiedTime() + attributes.GetModifiedTimeNanos() / 1000000;
            file.SetLastModified(modified);
        }

        /// <summary>
        /// Parses semicolon-separated key=value entries into the sink. Keys it does not recognize
        /// are ignored, and a key that appears twice is applied twice, so the last value wins. It
        /// reads the same eight key names that BuildExtendedAttributes writes.
        /// </summary>
        public static void ParseExtendedAttributes(IStringSink attributes, string text)
        {
            foreach (string entry in ByteUtil.Tokenize(text, ";", true, false))
            {
                ConfigAccessor setting = new ConfigAccessor(entry);
                if (setting.Matches("MIMEType"))
                {
                    attributes.SetMimeType(setting.GetString());
                }
                else if (setting.Matches("AllocationSize"))
                {
                    attributes.SetAllocationSize(setting.GetLong());
                }
                else if (setting.Matches("ATimeNS"))
                {
                    attributes.SetAccessTimeNanos(setting.GetInt());
                }
                else if (setting.Matches("MTimeNS"))
                {
                    attributes.SetModifiedTimeNanos(setting.GetInt());
                }
                else if (setting.Matches("CreateTimeNS"))
                {
                    attributes.SetCreateTimeNanos(setting.GetInt());
                }
                else if (setting.Matches("TextHint"))
                {
                    attributes.SetTextHint(setting.GetInt());
                }
                else if (setting.Matches("LinkCount"))
                {
                    attributes.SetLinkCount(setting.GetInt());
                }
                else if (setting.Matches("UntranslatedName"))
                {
                    attributes.SetUntranslatedName(setting.GetString());
                }
            }
        }

        /// <summary>
        /// Writes all eight keys in a fixed order, each followed by ";" except the last, so its
        /// output can be fed back through ParseExtendedAttributes.
        /// </summary>
        public static string BuildExtendedAttributes(IStringSink attributes)
        {
            TextBuilder text = new TextBuilder();
            text.Append("MIMEType").Append("=").Append(attributes.GetMimeType()).Append(";");
            text.Append("AllocationSize").Append("=").AppendObject(attributes.GetAllocationSize()).Append(";");
            text.Append("ATimeNS").Append("=").AppendObject(attributes.GetAccessTimeNanos()).Append(";");
            text.Append("MTimeNS").Append("=").AppendObject(attributes.GetModifiedTimeNanos()).Append(";");
            text.Append("CreateTimeNS").Append("=").AppendObject(attributes.GetCreateTimeNanos()).Append(";");
            text.Append("TextHint").Append("=").AppendObject(attributes.GetTextHint()).Append(";");
            text.Append("LinkCount").Append("=").AppendObject(attributes.GetLinkCount()).Append(";");
            text.Append("UntranslatedName").Append("=").Append(attributes.GetUntranslatedName());
            return text.ToText();
        }

        /// <summary>
        /// Maps a numeric status to a message, with codes 25 and 26 sharing one text. Any value
        /// without a case, negative numbers included, gets "Server error.".
        /// </summary>
        public static string GetStatusMessage(int status)
        {
            switch (status)
            {
                case 0:
                    return "OK";
                case 1:
                    return "End of file reached.";
                case 2:
                    return "File does not exist.";
                case 3:
                    return "Permission denied.";
                case 5:
                    return "Bad message received.";
                case 6:
                    return "No connection.";
                case 7:
                    return "Connection lost";
                case 8:
                    return "Operation not supported.";
                case 9:
                    return "The handle value was invalid.";
                case 10:
                    return "The file path does not exist or is invalid.";
                case 11:
                    return "File already exists.";
                case 12:
                    return "The file is on read-only media, or the media is write protected.";
                case 13:
                    return "The requested operation cannot be completed because there is nomedia available in the drive.";
                case 14:
                    return "Out of space.";
                case 15:
                    return "Quota exceeded.";
                case 16:
                    return "The principal specified is unknown.";
                case 17:
                    return "The file could not be opened because it is locked by another process.";
                case 18:
                    return "The directory is not empty.";
                case 19:
                    return "The specified file is not a directory.";
                case 20:
                    return "The filename is not valid.";
                case 21:
                    return "Too many symbolic links.";
                case 22:
                    return "The file cannot be deleted.";
                case 23:
                    return "One of the parameters was invalid.";
                case 24:
                    return "The specified file is a directory.";
                case 25:
                case 26:
                    return "The byte range could not be locked.";
                case 27:
                    return "An operation was attempted on a file for which a delete operation is pending.";
                case 28:
                    return "File is corrupt.";
                case 29:
                    return "The specified owner is not valid.";
                case 30:
                    return "The specified group is not valid.";
                case 31:
                    return "The byte range lock could not be obtained.";
                default:
                    return "Server error.";
            }
        }

        /// <summary>
        /// Only a backslash separator is changed, and only when Unix paths are in use; any other
        /// separator is returned unchanged.
        /// </summary>
        public static string NormalizeSeparator(bool useUnixPaths, string separator)
        {
            if (useUnixPaths && separator.Equals("\\"))
            {
                return "/";
            }
            return separator;
        }

        /// <summary>
        /// With Unix paths, nulls become empty strings, an absolute path is returned as it is, and
        /// otherwise the base gets a trailing "/" if it needs one. Example: ("home/u", "f.txt")
        /// gives "home/u/f.txt", and ("", "f.txt") gives "f.txt". In the other mode the paths are
        /// combined by DictionaryHelper.Combine and every backslash is swapped for
        /// SftpPathConstants.DirectorySeparator.
        /// </summary>
        public static string CombineRemotePath(bool useUnixPaths, string basePath, string path)
        {
            if (useUnixPaths)
            {
                if (basePath == null)
                {
                    basePath = "";
                }
                if (path == null)
                {
                    path = "";
                }
                if (path.StartsWith("/", StringComparison.Ordinal))
                {
                    return path;
                }
                if (basePath.Length > 0 && !basePath.EndsWith("/", StringComparison.Ordinal))
                {
                    basePath += "/";
                }
                return basePath + path;
            }
            string combined = DictionaryHelper.Combine(basePath, path);
            return combined.Replace("\\", SftpPathConstants.DirectorySeparator);
        }

        /// <summary>
        /// True only when both arrays are non-null and non-empty and their contents differ. A null
        /// or empty search or replacement therefore turns conversion off in CreateWritePacket.
        /// </summary>
        public static bool ArraysDiffer(byte[] first, byte[] second)
        {
            return first != null && first.Length > 0 && second != null && second.Length > 0 && !ByteUtil.BytesEqual(first, second);
        }

        /// <summary>
        /// Streams data to output, writing replacement in place of each match of search. Matches
        /// are found from left to right and do not overlap: after a match, scanning resumes right
        /// after it; otherwise a single byte is copied.
        /// </summary>
        public static void ReplaceBytes(TransferStream output, byte[] data, byte[] search, byte[] replacement)
        {
            int position = 0;
            while (position < data.Length)
            {
                bool found = true;
                // A match that would run past the end of data is impossible, so the trailing bytes
                // are copied one at a time.
                if (position + search.Length > data.Length)
                {
                    found = false;
                }
                else
                {
                    for (int i = 0; i < search.Length; i++)
                    {
                        found = data[position + i] == search[i];
                        if (!found)
                        {
                            break;
                        }
                    }
                }
                if (found)
                {
                    output.Write(replacement);
                    position += search.Length;
                }
                else
                {
                    output.Write(data, position, 1);
                    position++;
                }
            }
        }

        /// <summary>
        /// Does the same replacement as ReplaceBytes over the first count bytes, but returns a new
        /// array. growth tracks the net change in size, so the result length is count + growth.
        /// Example: "a\nb" with search "\n", replacement "\r\n" and count 3 gives "a\r\nb" of
        /// length 4, with growth 1.
        /// </summary>
        public static byte[] ReplaceBytesCopy(byte[] data, byte[] search, byte[] replacement, int count)
        {
            ByteBuffer buffer = new ByteBuffer();
            int position = 0;
            int growth = 0;
            while (position < count)
            {
                bool found = true;
                // The match test is bounded by count, so bytes after count never complete a match.
                if (position + search.Length > count)
                {
                    found = false;
                }
                else
                {
                    for (int i = 0; i < search.Length; i++)
                    {
                        found = data[position + i] == search[i];
                        if (!found)
                        {
                            break;
                        }
                    }
                }
                if (found)
                {
                    for (int i = 0; i < replacement.Length; i++)
                    {
                        buffer.Append(replacement[i]);
                    }
                    growth += replacement.Length - search.Length;
                    position += search.Length;
                }
                else
                {
                    buffer.Append(data[position]);
                    position++;
                }
            }
            byte[] result = new byte[count + growth];
            ArrayUtil.Copy(buffer.ToArray(), 0, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// Keeps queue ordered by the byte at index 1 of each packet, from low to high, inserting
        /// the new packet after every packet with an equal or lower key so equal keys keep their
        /// arrival order. A packet with key 2 is always appended, whatever the queue holds.
        /// Example: keys [1, 3, 5] and a new 4 give [1, 3, 4, 5].
        /// </summary>
        public static void InsertSorted(DataBuffer packet, ObjectList queue)
        {
            if (queue.Count == 0)
            {
                queue.Add(packet);
                return;
            }
            int priority = packet.PeekByte(1);
            if (priority == 2)
            {
                queue.Add(packet);
                return;
            }
            DataBuffer last = (DataBuffer)CollectionUtil.Last(queue);
            // When the last entry's key is not higher, the packet is appended at once. That is the
            // cheap path when packets arrive already in order.
            if (last.PeekByte(1) <= priority)
            {
                queue.Add(packet);
                return;
            }
            // The scan starts one entry before the last, because the last entry was already
            // compared above. If no entry has a key at or below the new one, the packet goes to
            // the front.
            for (int i = queue.Count - 2; i >= 0; i--)
            {
                DataBuffer current = (DataBuffer)queue[i];
                if (current.PeekByte(1) <= priority)
                {
                    queue.Insert(packet, i + 1);
                    return;
                }
            }
            queue.Insert(packet, 0);
        }

        /// <summary>
        /// Writes a zero int, then the type byte, then a second zero int for every type except
        /// SftpInit. The result is the fixed leading layout that the request builders below append
        /// to.
        /// </summary>
        public static DataBuffer CreateHeaderPacket(byte packetType)
        {
            DataBuffer packet = new DataBuffer();
            packet.WriteInt(0);
            packet.WriteByte(packetType);
            if (packetType != SftpInit)
            {
                packet.WriteInt(0);
            }
            return packet;
        }

        public static DataBuffer CreateOpenRequest(string basePath, string path, int operation, long startOffset, int version, int textMode, bool overwrite, bool useUnixPaths, string separator, string encoding)
        {
            return BuildOpenRequest(basePath, path, operation, startOffset, version, textMode, overwrite ? 1 : 0, useUnixPaths, separator, encoding);
        }

        /// <summary>
        /// Builds an open request: the path (made absolute against basePath unless it already
        /// starts with the separator), then an extra access int for version 5 and above, then flags
        /// and a minimal attribute block. Operations 13, 15 and 16 write no extra int even on
        /// version 5 and above. Operations 13 and 16 leave the flags at 0.
        /// </summary>
        public static DataBuffer BuildOpenRequest(string basePath, string path, int operation, long startOffset, int version, int textMode, int overwrite, bool useUnixPaths, string separator, string encoding)
        {
            string fullPath = path;
            if (!fullPath.StartsWith(NormalizeSeparator(useUnixPaths, separator), StringComparison.Ordinal))
            {
                fullPath = CombineRemotePath(useUnixPaths, basePath, path);
            }
            DataBuffer packet = CreateHeaderPacket(SftpOpen);
            packet.WriteString(fullPath, encoding);
            int flags = 0;
            switch (operation)
            {
                // Operations 3 and 17 open for reading. The flag value depends on the version: 1
                // up to version 4, and 2 from version 5.
                case 3:
                case 17:
                    if (version >= 5)
                    {
                        packet.WriteInt(129);
                    }
                    flags = version <= 4 ? 1 : 2;
                    break;
                case 12:
                    if (version >= 5)
                    {
                        int access = 258;
                        packet.WriteInt(access);
                    }
                    flags = 2;
                    break;
                // Operations 4, 14 and 18 write. For version 4 and below with startOffset 0 and
                // overwrite 1, the flags are 2 | 8 | 16 = 26; with overwrite 0 they are 2 | 8 | 32
                // = 42; with any other overwrite value, or a nonzero offset, they stay 2. For
                // version 5 and above, the access int is 258, or 262 when startOffset is positive,
                // and the flags are chosen by the branches below.
                case 4:
                case 14:
                case 18:
                    if (version >= 5)
                    {
                        int access = 258;
                        if (startOffset > 0L)
                        {
                            access |= 4;
                        }
                        packet.WriteInt(access);
                    }
                    if (version <= 4)
                    {
                        flags = 2;
                        if (startOffset == 0L)
                        {
                            flags |= 8;
                            if (overwrite == 1)
                            {
                                flags |= 16;
                            }
                            else if (overwrite == 0)
                            {
                                flags |= 32;
                            }
                        }
                    }
                    else if (overwrite == 1 && startOffset == 0L)
                    {
                        flags = 1;
                    }
                    else if (overwrite == 0)
                    {
                        flags = 0;
                    }
                    else
                    {
                        flags = 3;
                    }
                    break;
                case 5:
                    if (version >= 5)
                    {
                        packet.WriteInt(262);
                    }
                    flags = version <= 4 ? 14 : 11;
                    break;
                case 15:
                    flags = 1;
                    break;
                case 13:
                    break;
                case 16:
                    break;
            }
            // Text mode adds a flag only from version 4 onward, and the bit differs: 64 on version
            // 4 and 32 on later versions.
            if (textMode == 1 && version >= 4)
            {
                if (version == 4)
                {
                    flags |= 64;
                }
                else
                {
                    flags |= 32;
                }
            }
            packet.WriteInt(flags);
            // The attribute block declares type 1 with no attribute flags set, so it carries no
            // size, permissions or times.
            IStringSink attributes = new IStringSink();
            attributes.SetType(1);
            attributes.SetAttributeFlags(0);
            attributes.WriteTo(packet, version);
            return packet;
        }

        /// <summary>
        /// A read request: the type header, the handle as a length-prefixed blob, the 64-bit offset
        /// and the number of bytes wanted.
        /// </summary>
        public static DataBuffer CreateDataPacket(byte[] handle, long offset, int length)
        {
            DataBuffer packet = CreateHeaderPacket(SftpRead);
            packet.WriteBlob(handle);
            packet.WriteLong(offset);
            packet.WriteInt(length);
            return packet;
        }

        /// <summary>
        /// A write request built on the same header, handle and offset as CreateDataPacket.
        /// Whatever count is finally written is the length of the data blob.
        /// </summary>
        public static DataBuffer CreateWritePacket(byte[] handle, long offset, byte[] data, int dataOffset, int count, int textMode, byte[] search, byte[] replacement)
        {
            DataBuffer packet = CreateHeaderPacket(SftpWrite);
            packet.WriteBlob(handle);
            packet.WriteLong(offset);
            if (textMode == 1 && ArraysDiffer(search, replacement))
            {
                // Only in text mode are line endings converted, and count is updated to the
                // converted length. The count bytes at dataOffset are converted.
                byte[] converted = ReplaceBytesCopy(ByteUtil.CopyRange(data, dataOffset, count), search, replacement, count);
                count = converted.Length;
                packet.WriteBlobRange(converted, 0, count);
            }
            else
            {
                packet.WriteBlobRange(data, dataOffset, count);
            }
            return packet;
        }
    }

    /// <summary>
    /// Base for a session channel that owns one SshChannel. It sends stdin to that channel, copies
    /// stdout and stderr to optional streams and to the abstract writers, keeps terminal settings,
    /// and records exit status or signal. Callbacks for any other channel do nothing except answer
    /// requests with true.
    /// </summary>
    internal abstract class SessionChannel : ISshChannel
    {
        protected internal SshChannel Channel;
        protected internal int ExitStatus;
        protected internal bool ChannelClosed;
        protected internal TransferStream StandardInput;
        protected internal TransferStream StandardOutput;
        protected internal TransferStream StandardError;
        protected internal bool TerminalUsePixels;
        protected internal ByteTransform OutputFilter;

        public abstract void WriteText(string text);
        public abstract void WriteErrorBytes(byte[] data);
        public abstract void WriteOutputBytes(byte[] data);

        protected internal bool UseTerminal = true;
        protected internal string TerminalType = "vt100";
        protected internal string CommandEol = "\n";
        protected internal string ResultText = "";
        protected internal string PendingStdInFile = "";
        /// <summary>
        /// Terminal modes are stored encoded: each mode is an opcode byte followed by an int, and a
        /// zero byte ends the list. The single zero byte here means no modes.
        /// </summary>
        protected internal byte[] TerminalModes = new byte[1];
        protected internal string ExitSignal = "";
        protected internal int TerminalWidth = 80;
        protected internal int TerminalHeight = 24;
        protected internal bool DisconnectOnChannelClose = true;

        /// <summary>
        /// A one-character string holding the NUL character, together with its bytes from
        /// ByteUtil.ToBytes.
        /// </summary>
        protected internal static string NullByteString = "\0";
        protected internal static byte[] NullByteBytes = ByteUtil.ToBytes(NullByteString);

        public SessionChannel(object owner, object settings) : base(owner, settings)
        {
            Initialize();
        }

        /// <summary>
        /// Restores the defaults and closes any stdin, stdout or stderr stream, ignoring
        /// IOException so one failing stream does not stop the others from being released.
        /// TerminalType, UseTerminal and PendingStdInFile keep their current values here.
        /// </summary>
        private void Initialize()
        {
            CommandEol = "\n";
            ResultText = "";
            Channel = null;
            TerminalModes = new byte[1];
            ExitStatus = 0;
            ExitSignal = "";
            ChannelClosed = false;
            TerminalWidth = 80;
            TerminalHeight = 24;
            TerminalUsePixels = false;
            DisconnectOnChannelClose = true;
            OutputFilter = null;
            if (StandardInput != null)
            {
                try
                {
                    StandardInput.Close();
                }
                catch (IOException)
                {
                }
                StandardInput = null;
            }
            if (StandardOutput != null)
            {
                try
                {
                    StandardOutput.Close();
                }
                catch (IOException)
                {
                }
                StandardOutput = null;
            }
            if (StandardError != null)
            {
                try
                {
                    StandardError.Close();
                }
                catch (IOException)
                {
                }
                StandardError = null;
            }
        }

        public string GetResultText()
        {
            return ResultText;
        }

        public void WriteString(string text)
        {
            WriteText(text);
        }

        public bool HasOutputFilter()
        {
            return OutputFilter != null;
        }

        public void EnableOutputFilter(bool enable)
        {
            if (enable)
            {
                OutputFilter = new ByteTransform();
                return;
            }
            OutputFilter = null;
        }

        public string GetCommandEol()
        {
            return CommandEol;
        }

        public void SetCommandEol(string eol)
        {
            CommandEol = eol != null ? eol : "";
        }

        public string GetTerminalType()
        {
            return TerminalType;
        }

        public void SetTerminalType(string terminalType)
        {
            TerminalType = terminalType;
        }

        /// <summary>
        /// Decodes TerminalModes into "opcode=value" pairs separated by commas, stopping at the
        /// first zero opcode. Example: [1, int 3, 2, int 28, 0] gives "1=3,2=28", and the default
        /// single zero byte gives "".
        /// </summary>
        public string GetTerminalModes()
        {
            DataBuffer modes = new DataBuffer(TerminalModes);
            byte opcode = 0;
            TextBuilder text = new TextBuilder();
            while ((opcode = modes.ReadByte()) != 0)
            {
                if (text.Length > 0)
                {
                    text.Append(",");
                }
                text.Append(opcode + "=" + modes.ReadInt());
            }
            return text.ToText();
        }

        /// <summary>
        /// The reverse of GetTerminalModes: "1=3,2=28" becomes [1, int 3, 2, int 28, 0]. Entries
        /// from a zero opcode onward are ignored, because zero is the terminator. A closing zero is
        /// always appended. A value that does not parse throws from byte.Parse or int.Parse, and
        /// TerminalModes is then left unchanged.
        /// </summary>
        public void SetTerminalModes(string modes)
        {
            string[] entries = ByteUtil.Split(modes, ",", true);
            DataBuffer buffer = new DataBuffer();
            for (int i = 0; i < entries.Length; i++)
            {
                string[] pair = ByteUtil.Split(entries[i], "=", true);
                byte opcode = byte.Parse(pair[0]);
                if (opcode == 0)
                {
                    break;
                }
                buffer.WriteByte(opcode);
                buffer.WriteInt(int.Parse(pair[1]));
            }
            buffer.AppendByte(0);
            TerminalModes = buffer.ToArray();
        }

        public int GetExitStatus()
        {
            return ExitStatus;
        }

        public string GetExitSignal()
        {
            return ExitSignal;
        }

        public void SendBytes(byte[] data)
        {
            SendData(data);
        }

        public void SendString(string text)
        {
            SendData(ByteUtil.GetBytes(text, GetEncoding()));
        }

        /// <summary>
        /// With a channel, the data goes straight out. Without one, it replaces StandardInput with
        /// an in-memory source that PumpStandardInput later sends, so only the most recent call
        /// before the channel exists is kept.
        /// </summary>
        public void SendData(byte[] data)
        {
            if (Channel != null)
            {
                Channel.SendData(data, 0, data.Length);
                return;
            }
            StandardInput = new MemoryByteSource(data);
        }

        /// <summary>
        /// Unlike WriteChannelData, this does not check Channel for null, so it may only be called
        /// once a channel exists.
        /// </summary>
        public void WriteToChannel(byte[] data, int offset, int count)
        {
            Channel.SendData(data, offset, count);
        }

        public void SetStandardInput(TransferStream stream)
        {
            StandardInput = stream;
        }

        public void SetStandardOutput(TransferStream stream)
        {
            StandardOutput = stream;
        }

        public void SetStandardError(TransferStream stream)
        {
            StandardError = stream;
        }

        /// <summary>
        /// Sends StandardInput to the channel in BufferSize chunks until a read returns 0 or less.
        /// It needs Channel to be set whenever a stream is present. IOException is rethrown as
        /// CryptoException with IoErrorCode.
        /// </summary>
        protected internal void PumpStandardInput()
        {
            if (StandardInput != null)
            {
                try
                {
                    int read = 0;
                    byte[] buffer = new byte[BufferSize];
                    while ((read = StandardInput.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        Channel.SendData(buffer, 0, read);
                    }
                }
                catch (IOException ex)
                {
                    string message = "Could not send std in to executing command: " + CryptoException.GetMessage(ex);
                    throw new CryptoException(ex, IoErrorCode, message);
                }
            }
        }

        /// <summary>
        /// When no open channel exists, the path is saved in PendingStdInFile and the method
        /// returns. Otherwise the file is streamed in BufferSize chunks, logging after each one,
        /// and sending stops early, without an error, once PendingError is set.
        /// </summary>
        protected internal void SendStdInFile(string path)
        {
            if (Channel == null || Channel.IsClosedChannel())
            {
                PendingStdInFile = path;
                return;
            }
            LocalFileReader reader = null;
            bool aborted = false;
            try
            {
                try
                {
                    reader = new LocalFileReader(path);
                    int read = 0;
                    long sent = 0L;
                    byte[] buffer = new byte[BufferSize];
                    Log("[StdInFile] Start sending \"" + path + "\".");
                    while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        Channel.SendData(buffer, 0, read);
                        sent += read;
                        Log("[StdInFile] " + sent + " bytes sent for \"" + path + "\".");
                        if (PendingError != null)
                        {
                            Log("[StdInFile] " + PendingError.GetMessageText());
                            aborted = true;
                            break;
                        }
                    }
                    if (!aborted)
                    {
                        Log("[StdInFile] Finish sending \"" + path + "\".");
                    }
                }
                catch (IOException ex)
                {
                    throw new CryptoException(IoErrorCode, "An I/O exception has occurred: " + CryptoException.GetMessage(ex));
                }
            }
            finally
            {
                if (reader != null)
                {
                    try
                    {
                        reader.Close();
                    }
                    catch (Exception)
                    {
                    }
                    reader = null;
                }
                PendingStdInFile = "";
            }
        }

        /// <summary>
        /// The local fields are reset and streams closed before the base class resets its own
        /// state.
        /// </summary>
        public override void Reset()
        {
            Initialize();
            base.Reset();
        }

        public void SendText(string text)
        {
            WriteString(text);
        }

        public override void WriteInput(byte[] data)
        {
            WriteChannelData(data, 0, data.Length);
        }

        public virtual void WriteChannelData(byte[] data, int offset, int count)
        {
            if (Channel != null)
            {
                Channel.SendData(data, offset, count);
            }
        }

        public override void Close()
        {
            CloseChannel();
        }

        /// <summary>
        /// Each known key returns its current value as text when queried and sets it otherwise,
        /// returning "". A query for StdInFile, or any unknown key, is passed to the base class.
        /// Setting StdInFile sends the file at once, or queues it if no channel is open yet.
        /// </summary>
        protected internal override string ProcessRequest(ConfigAccessor request)
        {
            if (request.Matches("CommandEOL"))
            {
                if (request.IsQuery())
                {
                    return GetCommandEol();
                }
                SetCommandEol(request.GetRawValue());
            }
            else if (request.Matches("TerminalModes"))
            {
                if (request.IsQuery())
                {
                    return GetTerminalModes();
                }
                SetTerminalModes(request.GetRawValue());
            }
            else if (request.Matches("EncodedTerminalModes"))
            {
                if (request.IsQuery())
                {
                    return ByteUtil.DecodeText(TerminalModes);
                }
                // The raw value is stored as encoded bytes without the checks that
                // SetTerminalModes makes.
                TerminalModes = ByteUtil.ToBytes(request.GetRawValue());
            }
            else if (request.Matches("TerminalWidth"))
            {
                if (request.IsQuery())
                {
                    return TerminalWidth.ToString();
                }
                TerminalWidth = request.GetInt();
            }
            else if (request.Matches("TerminalHeight"))
            {
                if (request.IsQuery())
                {
                    return TerminalHeight.ToString();
                }
                TerminalHeight = request.GetInt();
            }
            else if (request.Matches("TerminalUsePixel"))
            {
                if (request.IsQuery())
                {
                    return TerminalUsePixels.ToString();
                }
                TerminalUsePixels = request.GetBool();
            }
            else if (request.Matches("StdInFile") && !request.IsQuery())
            {
                SendStdInFile(request.GetRawValue());
            }
            else if (request.Matches("DisconnectOnChannelClose"))
            {
                if (request.IsQuery())
                {
                    return DisconnectOnChannelClose.ToString();
                }
                DisconnectOnChannelClose = request.GetBool();
            }
            else if (request.Matches("UseTerminal"))
            {
                if (request.IsQuery())
                {
                    return UseTerminal.ToString();
                }
                UseTerminal = request.GetBool();
            }
            else if (request.Matches("TerminalType"))
            {
                if (request.IsQuery())
                {
                    return GetTerminalType();
                }
                SetTerminalType(request.GetString());
            }
            else
            {
                return base.ProcessRequest(request);
            }
            return "";
        }

        internal void ResetForReuse()
        {
            ResultText = "";
            ChannelClosed = false;
            ClearState();
        }

        /// <summary>
        /// Reacts only to this session's own channel. The close event is signalled before any
        /// disconnect, so waiters wake even when DisconnectOnChannelClose is false.
        /// </summary>
        protected internal override void OnChannelClose(SshChannel channel)
        {
            if (ReferenceEquals(channel, Channel))
            {
                ChannelClosed = true;
                DictionaryHelper.Signal(CloseEvent);
                if (DisconnectOnChannelClose)
                {
                    Disconnect();
                }
            }
        }

        /// <summary>
        /// The unfiltered bytes go to StandardOutput, and the filtered bytes, if a filter is set,
        /// go to WriteOutputBytes. After a write error the stream is dropped with a warning, so
        /// later data skips it but still reaches WriteOutputBytes.
        /// </summary>
        protected internal override void OnData(SshChannel channel, DataBuffer packet)
        {
            if (ReferenceEquals(channel, Channel))
            {
                byte[] data = packet.ReadBytes();
                if (StandardOutput != null)
                {
                    try
                    {
                        StandardOutput.Write(data, 0, data.Length);
                    }
                    catch (IOException ex)
                    {
                        RaiseError(WarningCode, "Could not write to StdOutStream: " + CryptoException.GetMessage(ex));
                        StandardOutput = null;
                    }
                }
                if (OutputFilter != null)
                {
                    data = OutputFilter.Transform(data);
                }
                WriteOutputBytes(data);
            }
        }

        protected internal override void OnExtendedData(SshChannel channel, DataBuffer packet)
        {
            if (ReferenceEquals(channel, Channel))
            {
                // Type 1 is stderr in the SSH extended data numbering. Any other type is reported
                // as a warning and its payload is ignored.
                int dataType = packet.ReadInt();
                if (dataType == 1)
                {
                    byte[] data = packet.ReadBytes();
                    if (StandardError != null)
                    {
                        try
                        {
                            StandardError.Write(data, 0, data.Length);
                        }
                        catch (IOException ex)
                        {
                            RaiseError(WarningCode, "Could not write to StdErrStream: " + CryptoException.GetMessage(ex));
                            StandardError = null;
                        }
                    }
                    if (OutputFilter != null)
                    {
                        data = OutputFilter.Transform(data);
                    }
                    WriteErrorBytes(data);
                    return;
                }
                RaiseError(WarningCode, "Unexpected channel extended data type: " + dataType + ".");
            }
        }

        /// <summary>
        /// For this channel, exit-status stores an int. exit-signal skips the signal name, reads
        /// and discards the core-dump boolean, keeps the error-message string in ExitSignal and
        /// skips the language tag. A keepalive request, when HandlesKeepAlive allows it, is
        /// answered with false. Every other case, including requests on other channels, is answered
        /// with true.
        /// </summary>
        protected internal override void OnRequest(SshChannel channel, string requestType, DataBuffer packet, bool[] reply)
        {
            if (ReferenceEquals(channel, Channel))
            {
                if (requestType.Equals("exit-status"))
                {
                    ExitStatus = packet.ReadInt();
                }
                else if (requestType.Equals("exit-signal"))
                {
                    packet.SkipString();
                    packet.ReadBoolean();
                    ExitSignal = packet.ReadString("UTF-8");
                    packet.SkipString();
                }
                else if (HandlesKeepAlive() && requestType.Equals("keepalive@openssh.com"))
                {
                    reply[0] = false;
                    return;
                }
            }
            reply[0] = true;
        }
    }
}
