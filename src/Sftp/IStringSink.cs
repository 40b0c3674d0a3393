namespace Sftp
{
    /// <summary>
    /// The attributes of a remote file (the SFTP ATTRS block), read from and written to a packet in
    /// the layout of the negotiated protocol version. The flag word is kept in the layout of
    /// version 4 and above (SetFlags(56) asks for the three times); version 3 packets map it to
    /// their own flags. Times are milliseconds since 1970, whole seconds on the wire, with the
    /// sub-second part kept apart in nanoseconds.
    /// </summary>
    internal class IStringSink
    {
        public const int FlagSize = 0x1;
        public const int FlagUidGid = 0x2;
        public const int FlagPermissions = 0x4;
        public const int FlagAccessTime = 0x8;
        public const int FlagCreateTime = 0x10;
        public const int FlagModifyTime = 0x20;
        public const int FlagAcl = 0x40;
        public const int FlagOwnerGroup = 0x80;
        public const int FlagSubsecondTimes = 0x100;
        public const int FlagBits = 0x200;
        public const int FlagAllocationSize = 0x400;
        public const int FlagTextHint = 0x800;
        public const int FlagMimeType = 0x1000;
        public const int FlagLinkCount = 0x2000;
        public const int FlagUntranslatedName = 0x4000;
        public const int FlagChangeTime = 0x8000;
        public const int FlagExtended = unchecked((int)0x80000000);

        private int flags;
        private int fileType = 5;
        private long size;
        private long allocationSize;
        private string owner = "";
        private string group = "";
        private int permissions;
        private long accessTime;
        private long createTime;
        private long modifiedTime;
        private long changeTime;
        private int accessTimeNanos;
        private int createTimeNanos;
        private int modifiedTimeNanos;
        private int changeTimeNanos;
        private byte[] acl;
        private int bits;
        private int bitsValid;
        private int textHint;
        private string mimeType = "";
        private int linkCount;
        private string untranslatedName = "";
        private Runtime2.ObjectList extensions = new Runtime2.ObjectList();

        public IStringSink()
        {
        }

        public IStringSink(DataBuffer packet, int version)
        {
            int wireFlags = packet.ReadInt32();
            if (version <= 3)
            {
                if ((wireFlags & FlagSize) != 0)
                {
                    SetSize(packet.ReadInt64());
                }
                if ((wireFlags & FlagUidGid) != 0)
                {
                    SetOwner(((uint)packet.ReadInt32()).ToString());
                    SetGroup(((uint)packet.ReadInt32()).ToString());
                }
                if ((wireFlags & FlagPermissions) != 0)
                {
                    SetPermissions(packet.ReadInt32());
                    fileType = TypeFromMode(permissions);
                }
                if ((wireFlags & FlagAccessTime) != 0)
                {
                    SetAccessTime((uint)packet.ReadInt32() * 1000L);
                    SetModifiedTime((uint)packet.ReadInt32() * 1000L);
                }
            }
            else
            {
                fileType = packet.ReadByte();
                if ((wireFlags & FlagSize) != 0)
                {
                    SetSize(packet.ReadInt64());
                }
                if ((wireFlags & FlagAllocationSize) != 0)
                {
                    SetAllocationSize(packet.ReadInt64());
                }
                if ((wireFlags & FlagOwnerGroup) != 0)
                {
                    SetOwner(packet.ReadUtf8());
                    SetGroup(packet.ReadUtf8());
                }
                if ((wireFlags & FlagPermissions) != 0)
                {
                    SetPermissions(packet.ReadInt32());
                }
                bool subsecond = (wireFlags & FlagSubsecondTimes) != 0;
                if ((wireFlags & FlagAccessTime) != 0)
                {
                    SetAccessTime(packet.ReadInt64() * 1000L);
                    if (subsecond)
                    {
                        SetAccessTimeNanos(packet.ReadInt32());
                    }
                }
                if ((wireFlags & FlagCreateTime) != 0)
                {
                    SetCreateTime(packet.ReadInt64() * 1000L);
                    if (subsecond)
                    {
                        SetCreateTimeNanos(packet.ReadInt32());
                    }
                }
                if ((wireFlags & FlagModifyTime) != 0)
                {
                    SetModifiedTime(packet.ReadInt64() * 1000L);
                    if (subsecond)
                    {
                        SetModifiedTimeNanos(packet.ReadInt32());
                    }
                }
                if ((wireFlags & FlagChangeTime) != 0)
                {
                    changeTime = packet.ReadInt64() * 1000L;
                    if (subsecond)
                    {
                        changeTimeNanos = packet.ReadInt32();
                    }
                    flags |= FlagChangeTime;
                }
                if ((wireFlags & FlagAcl) != 0)
                {
                    acl = packet.ReadBlob();
                    flags |= FlagAcl;
                }
                if ((wireFlags & FlagBits) != 0)
                {
                    bits = packet.ReadInt32();
                    if (version >= 6)
                    {
                        bitsValid = packet.ReadInt32();
                    }
                    flags |= FlagBits;
                }
                if ((wireFlags & FlagTextHint) != 0)
                {
                    SetTextHint(packet.ReadByte());
                }
                if ((wireFlags & FlagMimeType) != 0)
                {
                    SetMimeType(packet.ReadUtf8());
                }
                if ((wireFlags & FlagLinkCount) != 0)
                {
                    SetLinkCount(packet.ReadInt32());
                }
                if ((wireFlags & FlagUntranslatedName) != 0)
                {
                    SetUntranslatedName(packet.ReadUtf8());
                }
            }
            if ((wireFlags & FlagExtended) != 0)
            {
                int count = packet.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    extensions.Add(packet.ReadBlob());
                    extensions.Add(packet.ReadBlob());
                }
                flags |= FlagExtended;
            }
        }

        /// <summary>
        /// Version 3 keeps the file type in the mode bits (octal 0170000).
        /// </summary>
        private static int TypeFromMode(int mode)
        {
            switch (mode & 0xF000)
            {
                case 0x8000:
                    return 1;
                case 0x4000:
                    return 2;
                case 0xA000:
                    return 3;
                case 0xC000:
                    return 6;
                case 0x2000:
                    return 7;
                case 0x6000:
                    return 8;
                case 0x1000:
                    return 9;
                default:
                    return 5;
            }
        }

        public void WriteTo(DataBuffer packet, int version)
        {
            if (version <= 3)
            {
                int wireFlags = flags & (FlagSize | FlagPermissions | FlagExtended);
                long uid = 0, gid = 0;
                if ((flags & FlagOwnerGroup) != 0 && long.TryParse(owner, out uid) && long.TryParse(group, out gid))
                {
                    wireFlags |= FlagUidGid;
                }
                if ((flags & (FlagAccessTime | FlagModifyTime)) != 0)
                {
                    wireFlags |= FlagAccessTime;
                }
                packet.WriteInt(wireFlags);
                if ((wireFlags & FlagSize) != 0)
                {
                    packet.WriteLong(size);
                }
                if ((wireFlags & FlagUidGid) != 0)
                {
                    packet.WriteUnsigned32(uid);
                    packet.WriteUnsigned32(gid);
                }
                if ((wireFlags & FlagPermissions) != 0)
                {
                    packet.WriteInt(permissions);
                }
                if ((wireFlags & FlagAccessTime) != 0)
                {
                    // A time that was not set takes the other one, so setting only one of the
                    // two does not reset the other to 1970.
                    long access = (flags & FlagAccessTime) != 0 ? accessTime : modifiedTime;
                    long modified = (flags & FlagModifyTime) != 0 ? modifiedTime : accessTime;
                    packet.WriteUnsigned32(access / 1000L);
                    packet.WriteUnsigned32(modified / 1000L);
                }
            }
            else
            {
                int wireFlags = flags;
                if (version < 6)
                {
                    wireFlags &= ~(FlagAllocationSize | FlagTextHint | FlagMimeType | FlagLinkCount | FlagUntranslatedName | FlagChangeTime);
                }
                if (version < 5)
                {
                    wireFlags &= ~FlagBits;
                }
                packet.WriteInt(wireFlags);
                packet.WriteAttributeType(fileType);
                bool subsecond = (wireFlags & FlagSubsecondTimes) != 0;
                if ((wireFlags & FlagSize) != 0)
                {
                    packet.WriteLong(size);
                }
                if ((wireFlags & FlagAllocationSize) != 0)
                {
                    packet.WriteLong(allocationSize);
                }
                if ((wireFlags & FlagOwnerGroup) != 0)
                {
                    packet.WriteString(owner, "UTF-8");
                    packet.WriteString(group, "UTF-8");
                }
                if ((wireFlags & FlagPermissions) != 0)
                {
                    packet.WriteInt(permissions);
                }
                WriteTime(packet, wireFlags, FlagAccessTime, accessTime, accessTimeNanos, subsecond);
                WriteTime(packet, wireFlags, FlagCreateTime, createTime, createTimeNanos, subsecond);
                WriteTime(packet, wireFlags, FlagModifyTime, modifiedTime, modifiedTimeNanos, subsecond);
                WriteTime(packet, wireFlags, FlagChangeTime, changeTime, changeTimeNanos, subsecond);
                if ((wireFlags & FlagAcl) != 0)
                {
                    packet.WriteBlob(acl);
                }
                if ((wireFlags & FlagBits) != 0)
                {
                    packet.WriteInt(bits);
                    if (version >= 6)
                    {
                        packet.WriteInt(bitsValid);
                    }
                }
                if ((wireFlags & FlagTextHint) != 0)
                {
                    packet.WriteByte(textHint);
                }
                if ((wireFlags & FlagMimeType) != 0)
                {
                    packet.WriteString(mimeType, "UTF-8");
                }
                if ((wireFlags & FlagLinkCount) != 0)
                {
                    packet.WriteInt(linkCount);
                }
                if ((wireFlags & FlagUntranslatedName) != 0)
                {
                    packet.WriteString(untranslatedName, "UTF-8");
                }
            }
            if ((flags & FlagExtended) != 0)
            {
                packet.WriteInt(extensions.Count / 2);
                for (int i = 0; i < extensions.Count; i++)
                {
                    packet.WriteBlob((byte[])extensions[i]);
                }
            }
        }

        private static void WriteTime(DataBuffer packet, int wireFlags, int timeFlag, long time, int nanos, bool subsecond)
        {
            if ((wireFlags & timeFlag) != 0)
            {
                packet.WriteLong(time / 1000L);
                if (subsecond)
                {
                    packet.WriteInt(nanos);
                }
            }
        }

        public void SetFlags(int value) { flags = value; }

        public void _ZMc(int value) { SetFlags(value); }

        public void SetAttributeFlags(int value) { flags = value; }

        public void _Pl(DataBuffer packet, int version) { WriteTo(packet, version); }

        public int FileType { get { return fileType; } }

        public void SetType(int value) { fileType = value; }

        public bool IsDirectory { get { return fileType == 2; } }

        public bool _ViB { get { return IsDirectory; } }

        public bool IsLink { get { return fileType == 3; } }

        public bool _t0b { get { return IsLink; } }

        public long Size { get { return size; } }

        public long _DqB { get { return size; } }

        public void SetSize(long value) { size = value; flags |= FlagSize; }

        public int Permissions { get { return permissions; } }

        public void SetPermissions(int value) { permissions = value; flags |= FlagPermissions; }

        public string Owner { get { return owner; } }

        public void SetOwner(string value) { owner = value; flags |= FlagOwnerGroup; }

        public string Group { get { return group; } }

        public void SetGroup(string value) { group = value; flags |= FlagOwnerGroup; }

        public long ModifiedTime { get { return modifiedTime; } }

        public long _MMB { get { return modifiedTime; } }

        public long GetModifiedTime() { return modifiedTime; }

        public void SetModifiedTime(long value) { modifiedTime = value; flags |= FlagModifyTime; }

        public void _9CA(long value) { SetModifiedTime(value); }

        public int GetModifiedTimeNanos() { return modifiedTimeNanos; }

        public void SetModifiedTimeNanos(int value) { modifiedTimeNanos = value; flags |= FlagSubsecondTimes; }

        public long AccessTime { get { return accessTime; } }

        public long _n4B { get { return accessTime; } }

        public void SetAccessTime(long value) { accessTime = value; flags |= FlagAccessTime; }

        public void _YtB(long value) { SetAccessTime(value); }

        public int GetAccessTimeNanos() { return accessTimeNanos; }

        public void SetAccessTimeNanos(int value) { accessTimeNanos = value; flags |= FlagSubsecondTimes; }

        public long CreationTime { get { return createTime; } }

        public long _4Ed { get { return createTime; } }

        public void SetCreateTime(long value) { createTime = value; flags |= FlagCreateTime; }

        public void SetCreationTime(long value) { SetCreateTime(value); }

        public void _T8b(long value) { SetCreateTime(value); }

        public int GetCreateTimeNanos() { return createTimeNanos; }

        public void SetCreateTimeNanos(int value) { createTimeNanos = value; flags |= FlagSubsecondTimes; }

        public long GetAllocationSize() { return allocationSize; }

        public void SetAllocationSize(long value) { allocationSize = value; flags |= FlagAllocationSize; }

        public int GetTextHint() { return textHint; }

        public void SetTextHint(int value) { textHint = value; flags |= FlagTextHint; }

        public string GetMimeType() { return mimeType; }

        public void SetMimeType(string value) { mimeType = value; flags |= FlagMimeType; }

        public int LinkCount { get { return linkCount; } }

        public int GetLinkCount() { return linkCount; }

        public void SetLinkCount(int value) { linkCount = value; flags |= FlagLinkCount; }

        public string GetUntranslatedName() { return untranslatedName; }

        public void SetUntranslatedName(string value) { untranslatedName = value; flags |= FlagUntranslatedName; }
    }
}
