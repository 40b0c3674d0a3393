/*
 * Integer constants grouped into blocks separated by blank lines, with no logic of their own. Some
 * blocks hold distinct single bits meant to be combined with | and tested with &. Others hold
 * small sequential codes that only work when compared with ==. Several constants share a value
 * with constants in other blocks, so a raw int cannot always be traced back to one name.
 */
namespace EventArgsPooling
{
    /// <summary>
    /// Every member is a public const, so the compiler copies each value into the code that uses
    /// it. Changing a value here reaches another assembly only after that assembly is rebuilt.
    /// </summary>
    public class NativeFlags
    {
        /// <summary>
        /// Each constant in this block sets exactly one distinct bit, so any subset can be ORed
        /// together and tested with (value &amp; Flag001) != 0. For example, Flag002 | Flag004 is
        /// 0x20 | 0x80 = 0xA0, and 0xA0 &amp; Flag003 (0x40) gives 0.
        /// </summary>
        public const int Flag001 = 0x00000001;
        public const int Flag002 = 0x00000020;
        public const int Flag003 = 0x00000040;
        public const int Flag004 = 0x00000080;
        public const int Flag005 = 0x00000200;
        public const int Flag006 = 0x00000400;
        public const int Flag007 = 0x00000800;
        public const int Flag008 = 0x00002000;
        public const int Flag009 = 0x00004000;
        public const int Flag010 = 0x00008000;
        public const int Flag011 = 0x00020000;
        public const int Flag012 = 0x00040000;
        public const int Flag013 = 0x00080000;
        public const int Flag014 = 0x00200000;
        public const int Flag015 = 0x00400000;
        public const int Flag016 = 0x00800000;

        /// <summary>
        /// These values run from 1 to 7 and overlap as bits: Flag019 = 3 equals Flag017 | Flag018.
        /// They work only as whole codes compared with ==, because (value &amp; Flag017) != 0 is
        /// also true for Flag019, Flag021 and Flag023.
        /// </summary>
        public const int Flag017 = 1;
        public const int Flag018 = 2;
        public const int Flag019 = 3;
        public const int Flag020 = 4;
        public const int Flag021 = 5;
        public const int Flag022 = 6;
        public const int Flag023 = 7;

        public const int Flag024 = 1;
        public const int Flag025 = 2;
        public const int Flag026 = 4;

        public const int Flag027 = 1;
        public const int Flag028 = 2;
        public const int Flag029 = 3;

        public const int Flag030 = 1;
        public const int Flag031 = 2;
        public const int Flag032 = 0x00010000;

        /// <summary>
        /// Flag033 is 0, so it can only be tested with ==, since (value &amp; Flag033) is 0 for
        /// every value. The other members of this block are distinct single bits.
        /// </summary>
        public const int Flag033 = 0;
        public const int Flag034 = 1;
        public const int Flag035 = 4;
        public const int Flag036 = 0x00010000;
        public const int Flag037 = 0x00020000;
        public const int Flag038 = 0x00040000;
        public const int Flag039 = 0x10000000;

        public const int Flag040 = 1;
        public const int Flag041 = 2;
        public const int Flag042 = 4;
        public const int Flag043 = 8;
        public const int Flag044 = 16;
        public const int Flag045 = 0x20000000;
        public const int Flag046 = 0x40000000;

        public const int Flag047 = 0x00000040;
        public const int Flag048 = 0x00000200;
        public const int Flag049 = 4;
        public const int Flag050 = 8;
        public const int Flag051 = 16;
        public const int Flag052 = 32;
        public const int Flag053 = 128;

        public const int Flag054 = 1;
        public const int Flag055 = 2;
        public const int Flag056 = 3;

        public const int Flag057 = 1;
        public const int Flag058 = 2;
        public const int Flag059 = 4;
        public const int Flag060 = 16;
        public const int Flag061 = 32;
        public const int Flag062 = 128;
        public const int Flag063 = 256;
        public const int Flag064 = 512;
        public const int Flag065 = 1024;
        public const int Flag066 = 2048;
        public const int Flag067 = 4096;
        public const int Flag068 = 8192;
        public const int Flag069 = 16384;
        public const int Flag070 = 65536;
        public const int Flag071 = 262144;

        /// <summary>
        /// This block starts with equal pairs: Flag072 and Flag073 are both 1, Flag074 and Flag075
        /// are both 2, and Flag076 and Flag077 are both 4. A combined value cannot tell the two
        /// names of a pair apart.
        /// </summary>
        public const int Flag072 = 1;
        public const int Flag073 = 1;
        public const int Flag074 = 2;
        public const int Flag075 = 2;
        public const int Flag076 = 4;
        public const int Flag077 = 4;
        public const int Flag078 = 8;
        public const int Flag079 = 16;
        public const int Flag080 = 32;
        public const int Flag081 = 64;
        public const int Flag082 = 128;
        public const int Flag083 = 256;
        public const int Flag084 = 131072;

        /// <summary>
        /// Flag085 equals Flag084, and Flag086 and Flag087 below hold 0x00020000, which is also
        /// 131072. Flag011 and Flag037 carry that value too, so the value alone identifies none of
        /// them.
        /// </summary>
        public const int Flag085 = 131072;

        public const int Flag086 = 0x00020000;
        public const int Flag087 = 0x00020000;
        public const int Flag088 = 1048576;

        /// <summary>
        /// Flag089 and the three values after it each set many bits at once, so they act as whole
        /// masks. A full match needs (value &amp; Flag089) == Flag089, because != 0 would accept a
        /// value holding just one of those bits.
        /// </summary>
        public const int Flag089 = 0x001F01FF;

        public const int Flag090 = 0x00120089;
        public const int Flag091 = 0x00120116;
        public const int Flag092 = 0x001200A0;

        public const int Flag093 = 1;
        public const int Flag094 = 2;
        public const int Flag095 = 3;
        public const int Flag096 = 4;
        public const int Flag097 = 5;

        public const int Flag098 = 1;
        public const int Flag099 = 2;
        public const int Flag100 = 4;

        public const int Flag101 = 0x0000;
        public const int Flag102 = 0x0001;
        public const int Flag103 = 0x0003;

        public const int Flag104 = 1;
        public const int Flag105 = 2;
        public const int Flag106 = 8;
        public const int Flag107 = 16;
        public const int Flag108 = 8192;
        public const int Flag109 = 16384;
        public const int Flag110 = 32768;
        public const int Flag111 = 65536;
        public const int Flag112 = 131072;

        public const int Flag113 = 5;
        public const int Flag114 = 6;
        public const int Flag115 = 7;

        public const int Flag116 = 0;
        public const int Flag117 = 1;
        public const int Flag118 = 2;

        public const int Flag119 = 0;
        public const int Flag120 = 1;

        public const int Flag121 = 0;
        public const int Flag122 = 2;
        public const int Flag123 = 3;
        public const int Flag124 = 4;
        public const int Flag125 = 5;

        public const int Flag126 = 0;
        public const int Flag127 = 1;
        public const int Flag128 = 2;

        public const int Flag129 = 4;
        public const int Flag130 = 8;
        public const int Flag131 = 16;

        public const int Flag132 = 1;
        public const int Flag133 = 2;
        public const int Flag134 = 3;
        public const int Flag135 = 4;
        public const int Flag136 = 5;

        public const int Flag137 = 0x00;
        public const int Flag138 = 0x01;
        public const int Flag139 = 0x02;

        public const int Flag140 = 0;
        public const int Flag141 = 1;
        public const int Flag142 = 2;

        /// <summary>
        /// From here to Flag181 no blank line separates the blocks, yet the values restart several
        /// times. Flag148 is -1, which has all 32 bits set, so masking with it returns the value
        /// unchanged and it only works with ==.
        /// </summary>
        public const int Flag143 = 0;
        public const int Flag144 = 1;
        public const int Flag145 = 2;
        public const int Flag146 = 3;
        public const int Flag147 = 0;
        public const int Flag148 = -1;
        public const int Flag149 = 1;
        public const int Flag150 = 0;
        public const int Flag151 = 1;
        public const int Flag152 = 2;
        public const int Flag153 = 1;
        public const int Flag154 = 2;
        public const int Flag155 = 4;
        public const int Flag156 = 16;
        public const int Flag157 = 32;
        public const int Flag158 = 64;
        public const int Flag159 = 256;
        public const int Flag160 = 512;
        public const int Flag161 = 4096;
        public const int Flag162 = 8192;
        public const int Flag163 = 1;
        public const int Flag164 = 4;
        public const int Flag165 = 8;
        public const int Flag166 = 16;
        public const int Flag167 = 256;
        public const int Flag168 = 512;
        public const int Flag169 = 1024;
        public const int Flag170 = 2048;
        public const int Flag171 = 2;
        public const int Flag172 = 32;
        public const int Flag173 = 4096;
        public const int Flag174 = 8192;
        public const int Flag175 = 16384;
        public const int Flag176 = 1;
        public const int Flag177 = 2;
        public const int Flag178 = 4;
        public const int Flag179 = 8;
        public const int Flag180 = 16;
        public const int Flag181 = 32;

        /// <summary>
        /// These codes are 0, then 128 to 131 and 141 to 143. Because 129 is 128 | 1, they are
        /// codes for == comparison, not bits to combine.
        /// </summary>
        public const int Flag182 = 0;
        public const int Flag183 = 128;
        public const int Flag184 = 129;
        public const int Flag185 = 130;
        public const int Flag186 = 131;
        public const int Flag187 = 141;
        public const int Flag188 = 142;
        public const int Flag189 = 143;
    }
}
