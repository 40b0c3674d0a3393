/*
 * Serializes a set of transfer options (flags, counters, folder paths and timestamps) to and from
 * a byte array through ByteBuffer3. ToBytes writes the fields in a fixed order, and FromBytes
 * reads them back in that same order. The two methods share no state, so any field added to one
 * must be added at the matching position in the other. The IsReady and IsActive properties are
 * views over single bits of Flags.
 */
using System;

namespace Certificates
{
    /// <summary>
    /// 上传时保存设置用
    /// </summary>
    public class SaveState
    {
        /// <summary>
        /// 是否包含子目录
        /// </summary>
        public const int ReadyFlag = 1;
        /// <summary>
        /// 强制本地为准
        /// </summary>
        public const int ActiveFlag = 2;

        /// <summary>
        /// 是否应用于所有
        /// </summary>
        public bool Enabled;
        /// <summary>
        /// 继续上次操作
        /// </summary>
        public bool Visible;
        /// <summary>
        /// 是否保存为默认
        /// </summary>
        public bool Locked;
        /// <summary>
        /// 保存为默认操作
        /// </summary>
        public bool Archived;
        /// <summary>
        /// 更多选项标记,包括仅下载文件/上传文件/包含子目录/强制本地为准
        /// </summary>
        public int Flags;
        public int Rank;
        /// <summary>
        /// 上传并发未使用
        /// </summary>
        public int Tag = -1;
        /// <summary>
        /// 文件传输类型，8192自动检测
        /// </summary>
        public int Level;
        /// <summary>
        /// 操作类型 001=UP 010=DOWN 011=SYNC 100=DEL 
        /// </summary>
        public int Slot;
        /// <summary>
        /// 重试之前的操作类型 001=UP 010=DOWN 011=SYNC 100=DEL 
        /// </summary>
        public int Priority;

        /// <summary>
        /// 操作的文件数量
        /// </summary>
        public long Serial;
        /// <summary>
        /// 操作的文件夹数量
        /// </summary>
        public long Total;
        /// <summary>
        /// 跳过文件夹数量
        /// </summary>
        public long Checksum;

        /// <summary>
        /// 上传下载目标文件夹
        /// </summary>
        public string Title = string.Empty;
        /// <summary>
        /// 源文件夹,也就是左侧文件列表显示的文件夹
        /// </summary>
        public string Label = string.Empty;
        /// <summary>
        /// 上传下载目标对比文件夹
        /// </summary>
        public string Comment = string.Empty;
        /// <summary>
        /// 某次操作时间的缓存
        /// </summary>
        public System.DateTime CreatedAt = System.DateTime.MinValue;
        /// <summary>
        /// 某次操作时间的缓存
        /// </summary>
        public System.DateTime UpdatedAt = System.DateTime.MinValue;
        /// <summary>
        /// 某次操作时间的缓存
        /// </summary>
        public System.DateTime ExpiresAt = System.DateTime.MinValue;
        /// <summary>
        /// 文件夹匹配条件
        /// </summary>
        public object Extra = null;


        /// <summary>
        /// 是否包含子目录
        /// </summary>
        public bool IsReady
        {
            get
            {
                // True only when bit 1 is set, so for Flags = 3 the result is 3 & 1 = 1 and
                // IsReady is true, while for Flags = 2 it is false.
                return (this.Flags & ReadyFlag) == ReadyFlag;
            }
            set
            {
                // Setting ORs the bit in. Clearing ANDs with 0xff minus the bit, so clearing Ready
                // on Flags = 3 gives 3 & 254 = 2, which leaves the Active bit intact.
                if (value)
                    this.Flags |= ReadyFlag;
                else
                    this.Flags &= (0xff - ReadyFlag);
            }
        }
        /// <summary>
        /// 强制本地为准
        /// </summary>
        public bool IsActive
        {
            get
            {
                // Same test as IsReady but on bit 2: for Flags = 3 the result is 3 & 2 = 2, so
                // IsActive is true.
                return (this.Flags & ActiveFlag) == ActiveFlag;
            }
            set
            {
                if (value)
                    this.Flags |= ActiveFlag;
                else
                    this.Flags &= (0xff - ActiveFlag);
            }
        }

        /// <summary>
        /// 序列化设置
        /// </summary>
        public byte[] ToBytes()
        {
            // The field order below is the wire layout: four bools, six 32-bit values, three
            // 64-bit counters, three strings, three tick counts, then an optional string.
            ByteBuffer3 stmp = new ByteBuffer3();

            stmp.WriteBool(this.Enabled);
            stmp.WriteBool(this.Visible);
            stmp.WriteBool(this.Locked);
            stmp.WriteBool(this.Archived);
            stmp.WriteUInt32(this.Flags);
            stmp.WriteUInt32(this.Rank);
            stmp.WriteUInt32(this.Level);
            stmp.WriteUInt32(this.Slot);
            stmp.WriteUInt32(this.Priority);
            // A constant -1 fills the position that FromBytes reads into Tag, so after a round
            // trip Tag is -1 whatever it held before.
            stmp.WriteUInt32(-1);
            stmp.WriteUInt64(Serial);
            stmp.WriteUInt64(Total);
            stmp.WriteUInt64(Checksum);
            stmp.WriteString(this.Title);
            stmp.WriteString(this.Label);
            stmp.WriteString(this.Comment);
            // Dates are stored as tick counts; the default MinValue is written as 0 and restored
            // by the DateTime tick constructor.
            stmp.WriteUInt64(this.CreatedAt.Ticks);
            stmp.WriteUInt64(this.UpdatedAt.Ticks);
            stmp.WriteUInt64(this.ExpiresAt.Ticks);
            // Extra is written only when it is a string. Any other object is dropped, so it comes
            // back as null.
            if (this.Extra != null && this.Extra is string)
            {
                stmp.WriteString((string)this.Extra);
            }
            return stmp.ToArray();
        }

        /// <summary>
        /// 反序列化设置
        /// </summary>
        public static SaveState FromBytes(byte[] tmp)
        {
            SaveState set = new SaveState();

            // Reads must follow the exact order of ToBytes, because each value is taken from the
            // current position with no field markers.
            ByteBuffer3 stmp = new ByteBuffer3(tmp);

            set.Enabled = stmp.ReadBool();
            set.Visible = stmp.ReadBool();
            set.Locked = stmp.ReadBool();
            set.Archived = stmp.ReadBool();
            set.Flags = stmp.ReadUInt32();
            set.Rank = stmp.ReadUInt32();
            set.Level = stmp.ReadUInt32();
            set.Slot = stmp.ReadUInt32();
            set.Priority = stmp.ReadUInt32();
            set.Tag = stmp.ReadUInt32();
            set.Serial = stmp.ReadUInt64();
            set.Total = stmp.ReadUInt64();
            set.Checksum = stmp.ReadUInt64();
            set.Title = stmp.ReadStringDefault();
            set.Label = stmp.ReadStringDefault();
            set.Comment = stmp.ReadStringDefault();
            set.CreatedAt = new System.DateTime(stmp.ReadUInt64());
            set.UpdatedAt = new System.DateTime(stmp.ReadUInt64());
            set.ExpiresAt = new System.DateTime(stmp.ReadUInt64());
            // Extra is read only if bytes remain after the third date, which matches the case
            // where ToBytes wrote a string.
            if (stmp.GetRemaining() > 0)
            {
                set.Extra = stmp.ReadStringDefault();
            }
            return set;
        }
    }
}
