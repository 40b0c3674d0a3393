/*
 * Groups of named integer constants that callers pass or compare as options; the class holds no
 * state and no behavior. Blank lines separate the groups. Within a group the values are either
 * distinct powers of two, to be combined with bitwise OR and tested with AND, or small consecutive
 * numbers that each select one case and must not be combined. Because the fields are const, their
 * values are copied into calling code at compile time, so changing one means rebuilding every
 * caller.
 */
using System.Runtime.CompilerServices;
using System.ServiceProcess;

namespace App.Certificates 
{
    /// <summary>
    /// Holds only public const fields, so an instance carries nothing and the members are read
    /// through the type name.
    /// </summary>
    public class FlagConstants 
    {
        /// <summary>
        /// Each value here is a distinct single bit, so any set of them ORs together without loss;
        /// for example Option001 | Option002 | Option003 gives 1 + 32 + 64 = 97.
        /// </summary>
        public const int Option001 = 1;
        public const int Option002 = 32;
        public const int Option003 = 64;
        public const int Option004 = 128;
        public const int Option005 = 512;
        public const int Option006 = 1024;
        public const int Option007 = 2048;
        public const int Option008 = 0x00002000;
        public const int Option009 = 0x00004000;
        public const int Option010 = 0x00008000;
        public const int Option011 = 0x00020000;
        public const int Option012 = 0x00040000;
        public const int Option013 = 0x00080000;
        public const int Option014 = 0x00200000;  
        public const int Option015 = 0x400000;  
        public const int Option016 = 0x00800000;

        /// <summary>
        /// Option017 to Option023 count 1 to 7 and pick one case, while Option024 is the single bit
        /// 4096, above all of them, so Option019 | Option024 = 4099 keeps both parts recoverable.
        /// </summary>
        public const int Option017 = 1;
        public const int Option018 = 0x00000002;
        public const int Option019 = 0x00000003;
        public const int Option020 = 0x00000004;
        public const int Option021 = 0x00000005;
        public const int Option022 = 0x00000006;
        public const int Option023 = 7;
        public const int Option024 = 4096;

        /// <summary>
        /// Four single bits filling the low nibble; all four together give 15.
        /// </summary>
        public const int Option025 = 0x00000001;
        public const int Option026 = 0x00000002;
        public const int Option027 = 0x00000004;
        public const int Option028 = 0x00000008;

        /// <summary>
        /// Consecutive selectors; ORing them is ambiguous because Option029 | Option030 equals
        /// Option031.
        /// </summary>
        public const int Option029  = 1;
        public const int Option030 = 2;
        public const int Option031  = 3;

        /// <summary>
        /// Mixed group: Option035 and Option036 are 0 and 1, and Option034 and Option038 share
        /// 0x00010000, so a bitwise test cannot tell those two apart.
        /// </summary>
        public const int Option032       = 1;
        public const int Option033 = 0x00000002;
        public const int Option034        = 0x00010000;
        public const int Option035          = 0;
        public const int Option036          = 1;
        public const int Option037    = 4;
        public const int Option038 = 0x00010000;
        public const int Option039 = 0x00020000;
        public const int Option040 = 0x00040000;
        public const int Option041 = 0x10000000;

        /// <summary>
        /// Low bits 1 to 16 plus two high bits; Option048 is 0x40000000, the highest bit that still
        /// leaves an int positive.
        /// </summary>
        public const int Option042  = 1;
        public const int Option043  = 2;
        public const int Option044 = 4;
        public const int Option045 = 8;
        public const int Option046 = 16;
        public const int Option047   = 0x20000000;
        public const int Option048  = 0x40000000;

        /// <summary>
        /// Option049 and Option050 have the same values as Option003 and Option005.
        /// </summary>
        public const int Option049 = 64;
        public const int Option050 = 512;

        /// <summary>
        /// Single bits from 4 to 128, skipping 64.
        /// </summary>
        public const int Option051 = 0x00000004;
        public const int Option052 = 0x00000008;
        public const int Option053 = 0x00000010;
        public const int Option054 = 32;
        public const int Option055 = 128;

        /// <summary>
        /// Selectors 1 to 3, laid out like Option029 to Option031.
        /// </summary>
        public const int Option056 = 1;
        public const int Option057 = 0x00000002;
        public const int Option058 = 3;

        /// <summary>
        /// Single bits from 1 up to 262144, with 8, 64, 32768 and 131072 absent.
        /// </summary>
        public const int Option059 = 1;
        public const int Option060 = 0x00000002;
        public const int Option061 = 4;
        public const int Option062 = 16;
        public const int Option063 = 32;
        public const int Option064 = 128;
        public const int Option065 = 256;
        public const int Option066 = 512;
        public const int Option067 = 1024;
        public const int Option068 = 2048;
        public const int Option069 = 4096;
        public const int Option070 = 8192;
        public const int Option071 = 16384;
        public const int Option072 = 65536;
        public const int Option073 = 262144;

        /// <summary>
        /// Several names share a value here: Option074 and Option075 are 1, Option076 and Option077
        /// are 2, Option078 and Option079 are 4, and Option086 to Option089 are all 131072. A C#
        /// switch therefore cannot give such names separate case labels.
        /// </summary>
        public const int Option074 = 1;
        public const int Option075 = 1;
        public const int Option076 = 2;
        public const int Option077 = 2; 
        public const int Option078 = 0x00000004;
        public const int Option079 = 4; 
        public const int Option080 = 8; 
        public const int Option081 = 0x00000010;
        public const int Option082 = 32; 
        public const int Option083 = 64; 
        public const int Option084 = 128; 
        public const int Option085 = 256; 
        public const int Option086 = 131072;
        public const int Option087 = 131072;
        public const int Option088 = 131072;
        public const int Option089 = 131072;
        public const int Option090 = 0x00100000;
        /// <summary>
        /// Option091 to Option094 each have several bits set, so (value &amp; OptionNNN) ==
        /// OptionNNN is needed to require all of their bits; a nonzero AND only shows overlap.
        /// </summary>
        public const int Option091 = 2032127;
        public const int Option092   = 1179785;
        public const int Option093 = 1179926;
        public const int Option094    = 1179808;

        /// <summary>
        /// Selectors 1 to 5.
        /// </summary>
        public const int Option095 = 1;
        public const int Option096 = 0x00000002;
        public const int Option097 = 3;
        public const int Option098 = 4;
        public const int Option099 = 5;

        /// <summary>
        /// Option100 to Option102 are bits, but the counts Option103 to Option105 overlap them: 1
        /// equals Option100 and 3 equals Option100 | Option101.
        /// </summary>
        public const int Option100 = 0x00000001;
        public const int Option101 = 0x00000002;
        public const int Option102 = 0x00000004;
        public const int Option103 = 0;
        public const int Option104 = 1;
        public const int Option105 = 3;

        /// <summary>
        /// Single bits; the run jumps from 2 to 8, and 8192 is written in decimal among hex
        /// neighbours.
        /// </summary>
        public const int Option106 = 1;
        public const int Option107 = 0x00000002;
        public const int Option108  = 0x00000008;
        public const int Option109 = 16;
        public const int Option110 = 8192;
        public const int Option111   = 0x00004000;
        public const int Option112   = 0x00008000;
        public const int Option113    = 0x00010000;
        public const int Option114 = 0x00020000;
        
        /// <summary>
        /// Selectors that start at 5 rather than 0 or 1.
        /// </summary>
        public const int Option115 = 5;
        public const int Option116 = 6;
        public const int Option117 = 7;

        /// <summary>
        /// The first selector is 0, and (x &amp; 0) is always 0, so this case can only be detected
        /// with ==.
        /// </summary>
        public const int Option118            = 0;
        public const int Option119          = 1;
        public const int Option120         = 2;

        public const int Option121           = 0;
        public const int Option122  = 0x00000001;

        public const int Option123  = 0;
        public const int Option124    = 0x00000002;
        public const int Option125  = 3;
        public const int Option126   = 4;
        public const int Option127  = 5;

        /// <summary>
        /// Option128 is 0, so ORing it into a value changes nothing; it stands for none of the
        /// following bits.
        /// </summary>
        public const int Option128 = 0;
        public const int Option129 = 0x00000001;
        public const int Option130 = 0x00000002;
        public const int Option131 = 0x00000004;
        public const int Option132 = 0x00000008;
        public const int Option133 = 0x00000010;

        public const int Option134 = 1;
        public const int Option135 = 0x00000002;
        public const int Option136 = 3;
        public const int Option137 = 4;
        public const int Option138 = 5;

        public const int Option139 = 0;
        public const int Option140 = 0x00000001;
        public const int Option141 = 0x00000002;

        public const int Option142 = 0;
        public const int Option143 = 0x00000001;
        public const int Option144 = 0x00000002;

        /// <summary>
        /// Selectors 0 to 3.
        /// </summary>
        public const int Option145 = 0;
        public const int Option146 = 1;
        public const int Option147 = 2;
        public const int Option148 = 3;

        /// <summary>
        /// Long constants: 0, and -1L with all 64 bits set.
        /// </summary>
        public const long Option149 = 0x0000000000000000L;
        public const long Option150 = -1L;

        /// <summary>
        /// Option151 and Option153 are both 1, so they cannot be told apart by value.
        /// </summary>
        public const int Option151 = 0x00000001;
        public const int Option152 = 0;
        public const int Option153 = 1;
        public const int Option154 = 0x00000002;

        /// <summary>
        /// Single bits from 1 to 0x2000, with 8, 128 and 1024 absent.
        /// </summary>
        public const int Option155 = 0x00000001;
        public const int Option156 = 0x00000002;
        public const int Option157 = 4;
        public const int Option158 = 16;
        public const int Option159 = 32;
        public const int Option160 = 0x00000040;
        public const int Option161 = 256;
        public const int Option162 = 512;
        public const int Option163 = 0x00001000;
        public const int Option164 = 0x00002000;

        /// <summary>
        /// Listed out of numeric order, since Option173 (2) and Option174 (32) come last but one;
        /// all thirteen are distinct bits, and ORing them all gives 32767 - 64 - 128 = 32575.
        /// </summary>
        public const int Option165  = 1; 
        public const int Option166 = 4; 
        public const int Option167 = 8; 
        public const int Option168  = 16; 
        public const int Option169    = 256; 
        public const int Option170    = 512; 
        public const int Option171     =  1024; 
        public const int Option172 = 2048; 
        public const int Option173 = 2;
        public const int Option174 = 32;
        public const int Option175 = 4096;
        public const int Option176 = 8192;
        public const int Option177 = 16384;

        /// <summary>
        /// Bits 1 to 32 are followed by Option184 (0) and by Option185 to Option191, which are not
        /// single bits (129 = Option185 | Option178), so those must be compared exactly.
        /// </summary>
        public const int Option178 = 0x00000001;
        public const int Option179 = 0x00000002;
        public const int Option180 = 4;
        public const int Option181 = 8;
        public const int Option182 = 16;
        public const int Option183 = 32;
        public const int Option184 = 0;
        public const int Option185 = 128;
        public const int Option186 = 129;
        public const int Option187 = 130;
        public const int Option188 = 131;
        public const int Option189 = 141;
        public const int Option190 = 142;
        public const int Option191 = 143;
    }
}
