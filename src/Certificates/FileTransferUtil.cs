/*
 * Static helpers for a file-transfer protocol: keeping paths inside a root, joining and rebuilding
 * paths, filling and parsing file attribute records, formatting listing timestamps, hashing a
 * range of a file, rewriting byte sequences in transferred data, and building request packets.
 * Client paths go through CanonicalizePath, which resolves them against a root and then uses
 * IsOutsideRoot and NormalizePath to reject anything that escapes it. Packets are started by
 * CreatePacket and extended by the open, write and data builders, and InsertSorted keeps a queue
 * of them ordered. Data rewriting pairs NeedsReplacement with ReplaceBytes or WriteReplaced. The
 * class keeps no state of its own; each method works from its arguments and the file system.
 */
using System;
using FileSystem;

namespace Certificates
{
    internal class FileTransferUtil
    {
        /// <summary>
        /// Of all the constants in this class, the methods below use only BufferSize,
        /// PermissionsRegular, PermissionsDirectory, FlagOneTwentyEight and InvalidPathError;
        /// changing any other value changes no logic in this file.
        /// </summary>
        public const int Code1100 = 1100;
        public const int Code1101 = 1101;
        public const int Code1102 = 1102;
        public const int Code1103 = 1103;
        public const int Code1104 = 1104;
        public const int Code1105 = 1105;
        public const int Code1106 = 1106;
        public const int Code1107 = 1107;
        public const int Code1108 = 1108;
        public const int Code1109 = 1109;
        public const byte PacketKind01 = 1;
        public const byte PacketKind02 = 2;
        public const byte PacketKind03 = 3;
        public const byte PacketKind04 = 4;
        public const byte PacketKind05 = 5;
        public const byte PacketKind06 = 6;
        public const byte PacketKind07 = 7;
        public const byte PacketKind08 = 8;
        public const byte PacketKind09 = 9;
        public const byte PacketKind10 = 10;
        public const byte PacketKind11 = 11;
        public const byte PacketKind12 = 12;
        public const byte PacketKind13 = 13;
        public const byte PacketKind14 = 14;
        public const byte PacketKind15 = 15;
        public const byte PacketKind16 = 16;
        public const byte PacketKind17 = 17;
        public const byte PacketKind18 = 18;
        public const byte PacketKind19 = 19;
        public const byte PacketKind20 = 20;
        public const byte ExtendedKind101 = 101;
        public const byte ExtendedKind102 = 102;
        public const byte ExtendedKind103 = 103;
        public const byte ExtendedKind104 = 104;
        public const byte ExtendedKind105 = 105;
        public const byte ExtendedKind200 = 200;
        public const byte ExtendedKind201 = 201;
        public const int FlagOne = 1;
        public const int FlagOneAlias = 1;
        public const int FlagTwo = 2;
        public const int FlagTwoAlias = 2;
        public const int FlagFour = 4;
        public const int FlagFourAlias = 4;
        public const int FlagEight = 8;
        public const int FlagSixteen = 16;
        public const int FlagThirtyTwo = 32;
        public const int FlagSixtyFour = 64;
        public const int FlagOneTwentyEight = 128;
        public const int Flag256 = 256;
        public const int Flag65536 = 65536;
        public const int Flag131072 = 131072;
        public const int Flag262144 = 262144;
        public const int Flag524288 = 524288;
        public const int Flag1048576 = 1048576;
        public const int Number6A = 6;
        public const int Number5A = 5;
        public const int Number4A = 4;
        public const int Number3A = 3;
        public const int Number2A = 2;
        public const int Number1A = 1;
        public const int Number1B = 1;
        public const int Number2B = 2;
        public const int Number4B = 4;
        public const int Number8A = 8;
        public const int Number16A = 16;
        public const int Number32A = 32;
        public const int Number64A = 64;
        public const int Number7A = 7;
        public const int Option00 = 0;
        public const int Option01 = 1;
        public const int Option02 = 2;
        public const int Option03 = 3;
        public const int Option04 = 4;
        public const int Option08 = 8;
        public const int Option16 = 16;
        public const int Option32 = 32;
        public const int Option64 = 64;
        public const int Option128 = 128;
        public const int Option256 = 256;
        public const int Option512 = 512;
        public const int Option1024 = 1024;
        public const int Option2048 = 2048;
        public const int Mode00 = 0;
        public const int Mode01 = 1;
        public const int Mode02 = 2;
        public const int Mode03 = 3;
        public const int Mode04 = 4;
        public const int Mode05 = 5;
        public const int Mode06 = 6;
        public const int Mode07 = 7;
        public const int Mode08 = 8;
        public const int Mode09 = 9;
        public const int Mode10 = 10;
        public const int Mode11 = 11;
        public const int Mode12 = 12;
        public const int Mode13 = 13;
        public const int Mode14 = 14;
        public const int Mode15 = 15;
        public const int Mode16 = 16;
        public const int Mode17 = 17;
        public const int Mode18 = 18;
        public const int Mode19 = 19;
        public const int Mode20 = 20;
        public const int Mode21 = 21;
        public const int Mode22 = 22;
        public const int Mode23 = 23;
        public const int Mode24 = 24;
        public const int Mode25 = 25;
        public const int Mode26 = 26;
        public const int Mode27 = 27;
        public const int Mode28 = 28;
        public const int Mode29 = 29;
        public const int Mode30 = 30;
        public const int Mode31 = 31;
        public const int NoValue = -1;
        public const int Status00 = 0;
        public const int Status01 = 1;
        public const int Status02 = 2;
        public const int Status03 = 3;
        public const int Status04 = 4;
        public const int Status05 = 5;
        public const int Status06 = 6;
        public const int Status07 = 7;
        public const int Status08 = 8;
        public const int Status09 = 9;
        public const int Status10 = 10;
        public const int Status11 = 11;
        public const int Status12 = 12;
        public const int Status13 = 13;
        public const int Status14 = 14;
        public const int Status15 = 15;
        public const int Status16 = 16;
        public const int Status17 = 17;
        public const int Status18 = 18;
        public const int Status19 = 19;
        public const int Status20 = 20;
        public const int Status21 = 21;
        public const int Status22 = 22;
        public const int Status23 = 23;
        public const int Status24 = 24;
        public const int Status25 = 25;
        public const int Status26 = 26;
        public const int Status27 = 27;
        public const int Status28 = 28;
        public const int Flag00 = 0;
        public const int Flag01 = 1;
        public const int Choice00 = 0;
        public const int Choice01 = 1;
        public const int Choice03 = 3;
        public const string NewlineText = "newline";
        /// <summary>
        /// ComputeHash allocates its buffer with this size but caps each read with a literal 4096,
        /// so the two values must change together.
        /// </summary>
        public const int BufferSize = 4096;
        /// <summary>
        /// 0x00020000 is 131072 bytes.
        /// </summary>
        public const int MaxChunkSize = 0x00020000;
        /// <summary>
        /// 420 and 493 are octal 644 and 755; WriteStatAttributes starts regular files and
        /// directories from these values.
        /// </summary>
        public const int PermissionsRegular = 420;
        public const int PermissionsDirectory = 493;
        /// <summary>
        /// Error code for every failure that CanonicalizePath and GetRelativePath report, whether
        /// resolution failed or the path escaped the root.
        /// </summary>
        private const int InvalidPathError = 2001;

        /// <summary>
        /// Returns the handle's IsHidden result unchanged, so true means the handle reports the
        /// entry as hidden.
        /// </summary>
        public static bool IsValidEntry(FileSystem.FileHandle file)
        {
            return file.IsHidden();
        }

        /// <summary>
        /// Resolves a client path against root and returns the full path, throwing CngException
        /// with InvalidPathError when resolution fails or the result lies outside root. One leading
        /// separator is dropped so that a path such as /docs/a.txt is still taken relative to root,
        /// and a root ending in a colon gets a slash, so C: becomes C:/.
        /// </summary>
        public static string CanonicalizePath(string root, string path)
        {
            string result = path;
            if (StartsWithSeparator(result))
            {
                result = ByteArrayHelper.SubstringFrom(result, 1);
            }
            if (root.EndsWith(":", StringComparison.Ordinal))
            {
                root = root + "/";
            }
            // The containment check runs on the path after GetFullPath has resolved it, so ..
            // segments are judged by where they lead, not by how they are spelled.
            FileSystem.FileHandle file = new FileSystem.FileHandle(root, result);
            try
            {
                result = file.GetFullPath();
            }
            catch (System.IO.IOException ex)
            {
                string message = "Could not get canonical path for\"" + path + "\": " + CngException.GetMessage(ex);
                throw new CngException(InvalidPathError, message);
            }
            if (IsOutsideRoot(result, root))
            {
                string message = "Specified path is invalid (\"" + path + "\")";
                throw new CngException(InvalidPathError, message);
            }
            return result;
        }

        /// <summary>
        /// Decides containment case-insensitively, after lowercasing both strings with the
        /// invariant culture and removing . and .. segments with NormalizePath. A path is inside
        /// only when it equals root or continues it after a separator, so with root /data the path
        /// /data/x is inside but /database is outside. A path shorter than root is reported outside
        /// before any normalization.
        /// </summary>
        public static bool IsOutsideRoot(string path, string root)
        {
            if (path.Length < root.Length)
            {
                return true;
            }
            path = NormalizePath(path.ToLower(System.Globalization.CultureInfo.InvariantCulture));
            root = NormalizePath(root.ToLower(System.Globalization.CultureInfo.InvariantCulture));
            // NormalizePath leaves a trailing slash only on the bare root /, so the slash is added
            // in every other case and / itself is not turned into //.
            return !(path.Equals(root) ||
                     path.StartsWith(root.EndsWith("/", StringComparison.Ordinal) ? root : root + "/", StringComparison.Ordinal));
        }

        /// <summary>
        /// Either separator style counts, so Windows-style and Unix-style client paths are treated
        /// alike.
        /// </summary>
        public static bool StartsWithSeparator(string path)
        {
            return path.StartsWith("/", StringComparison.Ordinal) ||
                   path.StartsWith("\\", StringComparison.Ordinal);
        }

        /// <summary>
        /// True only for an existing directory; a missing path or a regular file gives false.
        /// </summary>
        public static bool IsAbsoluteDirectory(string path)
        {
            FileSystem.FileHandle file = new FileSystem.FileHandle(path);
            return file.Exists() && file.IsDirectory();
        }

        /// <summary>
        /// Appends name to dir with a single forward slash between them. A name starting with a
        /// separator is absolute: with stripLeading it loses that one character and is still
        /// appended, otherwise it is returned unchanged and dir is ignored. One trailing separator
        /// of either kind is cut from dir, so /a/ and /b with stripLeading give /a/b.
        /// </summary>
        internal static string JoinPath(string dir, string name, bool stripLeading)
        {
            if (StartsWithSeparator(name))
            {
                if (stripLeading)
                {
                    name = ByteArrayHelper.SubstringFrom(name, 1);
                }
                else
                {
                    return name;
                }
            }
            if ((dir.EndsWith("/", StringComparison.Ordinal)) ||
                (dir.EndsWith("\\", StringComparison.Ordinal)))
            {
                dir = ByteArrayHelper.Substring(dir, 0, dir.Length - 1);
            }
            return dir + "/" + name;
        }

        /// <summary>
        /// Folds each name onto dir in order with stripLeading set, so every name ends up under dir
        /// even when it starts with a separator; an empty array returns dir unchanged.
        /// </summary>
        internal static string JoinPaths(string dir, string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                dir = JoinPath(dir, names[i], true);
            }
            return dir;
        }

        /// <summary>
        /// Returns path relative to root with forward slashes, assuming its full path begins with
        /// root; the first root.Length characters are cut off, not compared. If root is C:\data and
        /// the full path is C:\data\x\y.txt, the result is /x/y.txt, and a full path exactly as
        /// long as root gives /.
        /// </summary>
        internal static string GetRelativePath(string root, string path)
        {
            FileSystem.FileHandle file = new FileSystem.FileHandle(path);
            try
            {
                string fullPath = file.GetFullPath();
                if (fullPath.Length == root.Length)
                {
                    return "/";
                }
                fullPath = ByteArrayHelper.SubstringFrom(fullPath, root.Length);
                return fullPath.Replace("\\", "/");
            }
            catch (System.IO.IOException ex)
            {
                string message = "Could not get canonical path for\"" + path + "\": " + CngException.GetMessage(ex);
                throw new CngException(InvalidPathError, message);
            }
        }

        /// <summary>
        /// Splits on both / and \ and resolves segments in place: . is dropped, and .. drops itself
        /// plus the nearest earlier segment still present. Parts a, ., b, .., c give /a/c, and a ..
        /// with no earlier segment simply vanishes, so the result never climbs above its first
        /// segment. Output is built by BuildPath, with forward slashes and a leading slash.
        /// </summary>
        internal static string NormalizePath(string path)
        {
            string[] parts = ByteArrayHelper.Tokenize(path, "/\\", false, false);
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
                        // Searching back past entries already set to null makes a, b, .., ..
                        // remove both b and a rather than b twice.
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
            return BuildPath(parts);
        }

        /// <summary>
        /// Rejoins the non-null parts, each preceded by a slash; when every part is null or the
        /// array is empty, the result is /.
        /// </summary>
        internal static string BuildPath(string[] parts)
        {
            FileSystem.CharAccumulator builder = new FileSystem.CharAccumulator();
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] != null)
                {
                    builder.Append("/");
                    builder.Append(parts[i]);
                }
            }
            if (builder.Length == 0)
            {
                return "/";
            }
            return builder.GetText();
        }

        /// <summary>
        /// Local-time variant of FormatTimestampCore.
        /// </summary>
        internal static string FormatTimestamp(long time, string format, string defaultFormat)
        {
            return FormatTimestampCore(time, format, defaultFormat, false);
        }

        /// <summary>
        /// Picks the pattern in this order: a non-empty format, then a non-empty defaultFormat,
        /// then a listing style that shows the year for timestamps from a year earlier than now and
        /// the time of day otherwise. utc only chooses FormatUtc over Format for the chosen
        /// pattern. format must not be null, because its Length is read first, while defaultFormat
        /// may be null.
        /// </summary>
        internal static string FormatTimestampCore(long time, string format, string defaultFormat, bool utc)
        {
            TimeValue now = new TimeValue();
            TimeValue value = new TimeValue(time);
            if (format.Length > 0)
            {
                if (utc)
                {
                    return value.FormatUtc(format);
                }
                else
                {
                    return value.Format(format);
                }
            }
            else if ((defaultFormat != null) && (defaultFormat.Length > 0))
            {
                if (utc)
                {
                    return value.FormatUtc(defaultFormat);
                }
                else
                {
                    return value.Format(defaultFormat);
                }
            }
            // Timestamps in the current year or later both take the HH:mm branch, so a future date
            // shows a time, not a year.
            if (value.GetYear() < now.GetYear())
            {
                if (utc)
                {
                    return value.FormatUtc("MMM dd  yyyy");
                }
                else
                {
                    return value.Format("MMM dd  yyyy");
                }
            }
            else
            {
                if (utc)
                {
                    return value.FormatUtc("MMM dd HH:mm");
                }
                else
                {
                    return value.Format("MMM dd HH:mm");
                }
            }
        }

        /// <summary>
        /// Wraps fileName in a handle and returns whatever WriteStatAttributes returns.
        /// </summary>
        internal static bool FillAttributes(string fileName, FileStat stat, int version, bool followLinks)
        {
            return WriteStatAttributes(new FileSystem.FileHandle(fileName), stat, version, followLinks);
        }

        /// <summary>
        /// Hashes length bytes of the file starting at offset, asking each read for no more than
        /// the bytes still wanted so nothing past the range enters the hash. If the file ends
        /// before length bytes are read, the remaining count stays above zero and CngException 305
        /// is thrown instead of a hash of the shorter range being returned.
        /// </summary>
        internal static byte[] ComputeHash(string fileName, long offset, long length, string algorithm)
        {
            HashComputer2 hash = new HashComputer2(algorithm);
            FileSystem.FileReader reader = new FileSystem.FileReader(fileName);
            byte[] buffer = new byte[BufferSize];
            int read = 0;
            reader.Seek(offset);
            while ((read = reader.Read(buffer, 0, (int)Math.Min(length, (long)4096))) > 0)
            {
                hash.UpdateRange(buffer, 0, read);
                length = length - read;
            }
            reader.Close();
            if (length > 0)
            {
                throw new CngException(305, "Failed to calculator hash.");
            }
            return hash.Finish();
        }

        /// <summary>
        /// Fills stat from the file on disk and returns true, or returns false without touching
        /// stat when the file does not exist. Directories get type 2 and 493; regular files get
        /// type 1, 420 and their size. For version 3 and below one more bit is set in the
        /// permissions: 16384 for directories and 32768 for files.
        /// </summary>
        internal static bool WriteStatAttributes(FileSystem.FileHandle file, FileStat stat, int version, bool followLinks)
        {
            if (file.Exists() == false)
            {
                return false;
            }
            int permissions = 0;
            if (file.IsDirectory())
            {
                stat.SetType(2);
                permissions = PermissionsDirectory;
                if (version <= 3)
                {
                    permissions = permissions | 16384;
                }
            }
            else
            {
                stat.SetType(1);
                permissions = PermissionsRegular;
                // A file that cannot be written loses the 128 bit, turning 420 into 292.
                if (!file.CanWrite())
                {
                    permissions = permissions & ~FlagOneTwentyEight;
                }
                if (version <= 3)
                {
                    permissions = permissions | 32768;
                }
                stat.SetSize(file.Size);
            }
            stat.SetPermissions(permissions);
            // The single modification time fills the create and access times as well. The
            // nanosecond fields take the remainder below 1000 scaled by 1000000, so 1700000000123
            // gives 123000000; the cast to int cannot overflow because the result is at most
            // 999000000.
            long modified = file.GetLastModified();
            int nanoseconds = (int)(((long)modified % 1000) * 1000000);
            stat.SetModifiedTime(modified);
            stat.SetModifiedTimeNs(nanoseconds);
            stat.SetCreateTime(modified);
            stat.SetCreateTimeNs(nanoseconds);
            stat.SetAccessTime(modified);
            stat.SetAccessTimeNs(nanoseconds);
            return true;
        }

        /// <summary>
        /// Sets the modification time to the stat's modified time plus its nanosecond field divided
        /// by 1000000, so 5000 with 250000000 sets 5250; nanoseconds below 1000000 are lost in the
        /// integer division.
        /// </summary>
        public static void SetModificationTime(string fileName, FileStat stat)
        {
            FileSystem.FileHandle file = new FileSystem.FileHandle(fileName);
            long time = stat.GetModifiedTime() + (stat.GetModifiedTimeNs() / 1000000);
            file.SetLastModified(time);
        }

        /// <summary>
        /// Reads semicolon-separated items into stat, matching the eight names SerializeAttributes
        /// writes. Unknown names are skipped, and a name given twice keeps its last value. MIMEType
        /// and UntranslatedName are stored as raw text; the others are converted to numbers.
        /// </summary>
        public static void ParseAttributes(FileStat stat, string text)
        {
            string[] items = ByteArrayHelper.Tokenize(text, ";", true, false);
            for (int i = 0; i < items.Length; i++)
            {
                ConfigItem item = new ConfigItem(items[i]);
                if (item.NameEquals("MIMEType"))
                {
                    stat.SetMimeType(item.GetRawValue());
                }
                else if (item.NameEquals("AllocationSize"))
                {
                    stat.SetAllocationSize(item.GetLongValue());
                }
                else if (item.NameEquals("ATimeNS"))
                {
                    stat.SetAccessTimeNs(item.GetIntValue());
                }
                else if (item.NameEquals("MTimeNS"))
                {
                    stat.SetModifiedTimeNs(item.GetIntValue());
                }
                else if (item.NameEquals("CreateTimeNS"))
                {
                    stat.SetCreateTimeNs(item.GetIntValue());
                }
                else if (item.NameEquals("TextHint"))
                {
                    stat.SetTextHint(item.GetIntValue());
                }
                else if (item.NameEquals("LinkCount"))
                {
                    stat.SetLinkCount(item.GetIntValue());
                }
                else if (item.NameEquals("UntranslatedName"))
                {
                    stat.SetUntranslatedName(item.GetRawValue());
                }
            }
        }

        /// <summary>
        /// Writes every field in a fixed order as name=value separated by semicolons, with no
        /// semicolon after the last, in the form ParseAttributes reads back.
        /// </summary>
        public static string SerializeAttributes(FileStat stat)
        {
            FileSystem.CharAccumulator builder = new FileSystem.CharAccumulator();
            builder.Append("MIMEType").Append("=").Append(stat.GetMimeType()).Append(";");
            builder.Append("AllocationSize").Append("=").AppendValue(stat.GetAllocationSize()).Append(";");
            builder.Append("ATimeNS").Append("=").AppendValue(stat.GetAccessTimeNs()).Append(";");
            builder.Append("MTimeNS").Append("=").AppendValue(stat.GetModifiedTimeNs()).Append(";");
            builder.Append("CreateTimeNS").Append("=").AppendValue(stat.GetCreateTimeNs()).Append(";");
            builder.Append("TextHint").Append("=").AppendValue(stat.GetTextHint()).Append(";");
            builder.Append("LinkCount").Append("=").AppendValue(stat.GetLinkCount()).Append(";");
            builder.Append("UntranslatedName").Append("=").Append(stat.GetUntranslatedName());
            return builder.GetText();
        }

        /// <summary>
        /// Maps a status code to text. Codes 25 and 26 share one message, and 4, negative values
        /// and anything above 31 all fall through to Server error.
        /// </summary>
        public static string GetErrorMessage(int code)
        {
            switch (code)
            {
                case 0: return "OK";
                case 1: return "End of file reached.";
                case 2: return "File does not exist.";
                case 3: return "Permission denied.";
                case 5: return "Bad message received.";
                case 6: return "No connection.";
                case 7: return "Connection lost";
                case 8: return "Operation not supported.";
                case 9: return "The handle value was invalid.";
                case 10: return "The file path does not exist or is invalid.";
                case 11: return "File already exists.";
                case 12: return "The file is on read-only media, or the media is write protected.";
                case 13: return "The requested operation cannot be completed because there is no " +
                                "media available in the drive.";
                case 14: return "Out of space.";
                case 15: return "Quota exceeded.";
                case 16: return "The principal specified is unknown.";
                case 17: return "The file could not be opened because it is locked by another " +
                                "process.";
                case 18: return "The directory is not empty.";
                case 19: return "The specified file is not a directory.";
                case 20: return "The filename is not valid.";
                case 21: return "Too many symbolic links.";
                case 22: return "The file cannot be deleted.";
                case 23: return "One of the parameters was invalid.";
                case 24: return "The specified file is a directory.";
                case 25:
                case 26: return "The byte range could not be locked.";
                case 27: return "An operation was attempted on a file for which a delete " +
                                "operation is pending.";
                case 28: return "File is corrupt.";
                case 29: return "The specified owner is not valid.";
                case 30: return "The specified group is not valid.";
                case 31: return "The byte range lock could not be obtained.";
                default: return "Server error.";
            }
        }

        /// <summary>
        /// Only a root that is exactly one backslash changes, and only in Unix style, where it
        /// becomes /.
        /// </summary>
        public static string NormalizeRootSeparator(bool unixStyle, string root)
        {
            if (unixStyle)
            {
                if (root.Equals("\\"))
                {
                    return "/";
                }
            }
            return root;
        }

        /// <summary>
        /// In Unix style, a null dir or name counts as empty, a name starting with / is returned as
        /// it is, and otherwise a slash is inserted only when dir is non-empty and lacks one, so
        /// /home with x gives /home/x and an empty dir gives x alone. Otherwise the platform
        /// combine is used and its backslashes become PathSeparators.ForwardSlash.
        /// </summary>
        public static string CombinePath(bool unixStyle, string dir, string name)
        {
            if (unixStyle)
            {
                if (dir == null)
                {
                    dir = "";
                }
                if (name == null)
                {
                    name = "";
                }
                if (name.StartsWith("/", StringComparison.Ordinal))
                {
                    return name;
                }
                if ((dir.Length > 0) &&
                    (dir.EndsWith("/", StringComparison.Ordinal) == false))
                {
                    dir += "/";
                }
                return dir + name;
            }
            return PlatformUtil.CombinePaths(dir, name).Replace("\\", PathSeparators.ForwardSlash);
        }

        /// <summary>
        /// True only when both arrays are non-null, non-empty and differ in content, which is the
        /// only case where a replacement changes the data.
        /// </summary>
        public static bool NeedsReplacement(byte[] search, byte[] replacement)
        {
            return (search != null) && (search.Length != 0) && (replacement != null) &&
                   (replacement.Length != 0) && (!ByteArrayHelper.BytesEqual(search, replacement));
        }

        /// <summary>
        /// Copies data to output, replacing each non-overlapping occurrence of search, found left
        /// to right, with replacement. At each position a full match writes replacement and jumps
        /// past the matched bytes; otherwise one byte is copied and the scan moves on. With search
        /// CR LF and replacement LF, the bytes a CR LF b are written as a LF b.
        /// </summary>
        public static void WriteReplaced(FileSystem.ByteStream output, byte[] data, byte[] search, byte[] replacement)
        {
            int index = 0;
            while (index < data.Length)
            {
                bool matches = true;
                // A match that would run past the end of data is ruled out before the inner loop
                // indexes those bytes.
                if (index + search.Length > data.Length)
                {
                    matches = false;
                }
                else
                {
                    for (int i = 0; i < search.Length; i++)
                    {
                        matches = (data[index + i] == search[i]);
                        if (!matches)
                        {
                            break;
                        }
                    }
                }
                if (matches)
                {
                    output.Write(replacement);
                    index += search.Length;
                }
                else
                {
                    output.WriteBytes(data, index, 1);
                    index++;
                }
            }
        }

        /// <summary>
        /// Same scan as WriteReplaced, but only over the first count bytes and into a new array.
        /// growth tracks the net change in size, so the result holds count plus growth bytes,
        /// exactly what the buffer collected: for count 4 over a b CR LF with CR LF replaced by LF,
        /// growth is -1 and the result is the 3 bytes a b LF.
        /// </summary>
        public static byte[] ReplaceBytes(byte[] data, byte[] search, byte[] replacement, int count)
        {
            ByteBuffer buffer = new ByteBuffer();
            int index = 0;
            int growth = 0;
            while (index < count)
            {
                bool matches = true;
                // A match must end within count, so bytes after count never complete one.
                if (index + search.Length > count)
                {
                    matches = false;
                }
                else
                {
                    for (int i = 0; i < search.Length; i++)
                    {
                        matches = (data[index + i] == search[i]);
                        if (!matches)
                        {
                            break;
                        }
                    }
                }
                if (matches)
                {
                    for (int i = 0; i < replacement.Length; i++)
                    {
                        buffer.AppendByte(replacement[i]);
                    }
                    growth = growth + replacement.Length - search.Length;
                    index += search.Length;
                }
                else
                {
                    buffer.AppendByte(data[index]);
                    index++;
                }
            }
            // Bytes of data beyond count are never copied into the result.
            byte[] result = new byte[count + growth];
            FileSystem.StreamUtil.CopyArray(buffer.ToArray(), 0, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// Keeps queue ordered by the value each packet's GetInt32(1) returns, smallest first. A
        /// packet whose value is 2 is always appended, whatever the order. Any other packet goes
        /// after the last queued packet whose value is not larger, so equal values keep their
        /// arrival order: for values 1, 3, 5 a new 4 lands before the 5, and a value smaller than
        /// all of them goes to the front.
        /// </summary>
        public static void InsertSorted(ByteBuffer3 packet, FileSystem.ObjectList queue)
        {
            if (queue.Count == 0)
            {
                queue.Add(packet);
                return;
            }
            int priority = packet.GetInt32(1);
            if (priority == 2)
            {
                queue.Add(packet);
                return;
            }
            if (((ByteBuffer3)FileSystem.ArrayClearer.GetLast(queue)).GetInt32(1) <= priority)
            {
                queue.Add(packet);
                return;
            }
            for (int i = queue.Count - 2; i >= 0; i--)
            {
                if (((ByteBuffer3)queue[i]).GetInt32(1) <= priority)
                {
                    queue.InsertAt(packet, i + 1);
                    return;
                }
            }
            queue.InsertAt(packet, 0);
        }

        /// <summary>
        /// Starts a packet with a zero 32-bit field and the type byte, followed for every type
        /// except 1 by a second zero 32-bit field; the builders below append their own data after
        /// it.
        /// </summary>
        public static ByteBuffer3 CreatePacket(byte type)
        {
            ByteBuffer3 packet = new ByteBuffer3();
            packet.WriteUInt32(0);
            packet.WriteByte(type);
            if (type != 1)
            {
                packet.WriteUInt32(0);
            }
            return packet;
        }

        /// <summary>
        /// Converts overwrite to 1 or 0, so callers of this overload always reach one of the two
        /// explicit overwrite branches in BuildOpenPacket.
        /// </summary>
        public static ByteBuffer3 CreateOpenPacket(string dir, string path, int mode, long offset, int version, int transferMode, bool overwrite, bool unixStyle, string root, string charset)
        {
            return BuildOpenPacket(dir, path, mode, offset, version, transferMode, overwrite ? 1 : 0, unixStyle, root, charset);
        }

        /// <summary>
        /// Builds a type 3 packet in this order: the path encoded in charset, joined to dir unless
        /// it already starts with root; then, for version 5 and above in modes 3, 17, 12, 4, 14, 18
        /// and 5, a 32-bit access value; then the flags word and a default attributes record for
        /// version. Mode 15 sets flags to 1, and modes 13, 16 and any unlisted mode leave flags at
        /// 0.
        /// </summary>
        public static ByteBuffer3 BuildOpenPacket(string dir, string path, int mode, long offset, int version, int transferMode, int overwrite, bool unixStyle, string root, string charset)
        {
            string fullPath = path;
            if (!fullPath.StartsWith(NormalizeRootSeparator(unixStyle, root), StringComparison.Ordinal))
            {
                fullPath = CombinePath(unixStyle, dir, path);
            }
            ByteBuffer3 packet = CreatePacket(3);
            packet.WriteStringWithEncoding(fullPath, charset);
            int flags = 0;
            switch (mode)
            {
                case 3:
                case 17:
                    {
                        if (version >= 5)
                        {
                            packet.WriteUInt32(128 | 1);
                        }
                        if (version <= 4)
                        {
                            flags = 1;
                        }
                        else
                        {
                            flags = 2;
                        }
                        break;
                    }
                case 12:
                    {
                        if (version >= 5)
                        {
                            int access = (256 | 2);
                            packet.WriteUInt32(access);
                            flags = 2;
                        }
                        else
                        {
                            flags = 2;
                        }
                        break;
                    }

                // For version 4 and below at offset 0, overwrite 1 gives 2 | 8 | 16 = 26,
                // overwrite 0 gives 42 and any other value gives 10, while a nonzero offset leaves
                // 2. Version 5 and above writes access 258, or 262 when offset is above 0.
                case 4:
                case 14:
                case 18:
                    {
                        if (version >= 5)
                        {
                            int access = (256 | 2);
                            if (offset > 0)
                            {
                                access = (access | 4);
                            }
                            packet.WriteUInt32(access);
                        }
                        if (version <= 4)
                        {
                            flags = 2;
                            if (offset == 0)
                            {
                                flags = (flags | 8);
                                if (overwrite == 1)
                                {
                                    flags = (flags | 16);
                                }
                                else if (overwrite == 0)
                                {
                                    flags = (flags | 32);
                                }
                            }
                        }
                        else
                        {
                            // Disposition for version 5 and above: 1 at offset 0 creates or
                            // truncates, 0 creates a new file only, and any other case gives 3,
                            // open or create.
                            if ((overwrite == 1) && (offset == 0))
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
                        }
                        break;
                    }

                case 5:
                    {
                        if (version >= 5)
                        {
                            packet.WriteUInt32(256 | 2 | 4);
                        }
                        if (version <= 4)
                        {
                            flags = (8 | 4 | 2);
                        }
                        else
                        {
                            flags = (8 | 2 | 1);
                        }
                        break;
                    }

                case 15:
                    {
                        flags = 1;
                        break;
                    }

                case 13:
                    {
                        break;
                    }

                case 16:
                    {
                        break;
                    }
            }
            // Transfer mode 1 adds one more flag bit from version 4 upward: 64 for version 4 and
            // 32 for later versions. Below version 4 it adds nothing.
            if ((transferMode == 1) && (version >= 4))
            {
                if (version == 4)
                {
                    flags = (flags | 64);
                }
                else
                {
                    flags = (flags | 32);
                }
            }
            packet.WriteUInt32(flags);
            // The attributes carry only type 1 and flags 0; WriteTo lays them out for the given
            // version.
            FileStat attributes = new FileStat();
            attributes.SetType(1);
            attributes.SetFlags(0);
            attributes.WriteTo(packet, version);
            return packet;
        }

        /// <summary>
        /// Type 5 packet carrying the handle, a 64-bit offset and a 32-bit length, with no data
        /// bytes.
        /// </summary>
        public static ByteBuffer3 CreateWritePacket(byte[] handle, long offset, int length)
        {
            ByteBuffer3 packet = CreatePacket(5);
            packet.WriteBlob(handle);
            packet.WriteUInt64(offset);
            packet.WriteUInt32(length);
            return packet;
        }

        /// <summary>
        /// In text mode with a usable replacement pair, the length bytes at start are rewritten
        /// before they are sent, so the sent length can differ from the length passed in.
        /// </summary>
        public static ByteBuffer3 CreateDataPacket(byte[] handle, long offset, byte[] data, int start, int length, int transferMode, byte[] search, byte[] replacement)
        {
            // Type 6 packet carrying the handle, a 64-bit offset and the data bytes as one blob.
            ByteBuffer3 packet = CreatePacket(6);
            packet.WriteBlob(handle);
            packet.WriteUInt64(offset);
            byte[] payload = null;
            // Replacement happens only in transfer mode 1 and when NeedsReplacement passes. The
            // slice is copied first, so data itself is never changed, and the blob is written with
            // the rewritten length.
            if ((transferMode == 1) && (NeedsReplacement(search, replacement)))
            {
                payload = new byte[length];
                FileSystem.StreamUtil.CopyArray(data, start, payload, 0, length);
                payload = ReplaceBytes(payload, search, replacement, length);
                length = payload.Length;
                packet.WriteBlobRange(payload, 0, length);
            }
            else
            {
                packet.WriteBlobRange(data, start, length);
                payload = new byte[length];
                FileSystem.StreamUtil.CopyArray(data, start, payload, 0, length);
            }
            return packet;
        }
    }
}
