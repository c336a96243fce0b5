/*
 * Holds 62 text constants as one XOR-masked byte array and hands them out through numbered
 * getters. The static constructor unmasks the whole array in place once, before any getter or
 * field is first used. On the first call, each getter finds its DecodedCache slot empty and calls
 * DecodeString with a fixed offset and byte length. DecodeString turns that slice into UTF-8 text
 * and stores it in the same slot. Later calls return the cached string without touching the bytes
 * again. The slices sit back to back, each starting where the previous one ends.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Resources
{
    /// <summary>
    /// The class is internal, so its public getters are reachable only from within its own assembly
    /// unless that assembly grants friend access.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class StringTable
    {
        /// <summary>
        /// Starts as masked bytes and is overwritten in place by the static constructor. After type
        /// initialization it holds the plain UTF-8 bytes that DecodeString slices, so writing to it
        /// later would change any string that is not yet cached.
        /// </summary>
        internal static byte[] EncodedBytes;
        /// <summary>
        /// Has one slot per getter, indexed 0 to 61, and null means that string has not been
        /// decoded yet. Adding a getter with a higher index means enlarging this array in the
        /// constructor, or the lookup throws IndexOutOfRangeException.
        /// </summary>
        internal static string[] DecodedCache;
        /// <summary>
        /// The runtime runs this exactly once, before the first access to any static member, so no
        /// getter can see the bytes still masked.
        /// </summary>
        static StringTable()
        {
            // Size 62 matches the getters GetString0 through GetString61.
            DecodedCache = new string[62];
            // The values are stored masked and carry no usable text until the loop below removes
            // the position-dependent mask.
            EncodedBytes = new byte[] {
226,196,218,192,212,192,194,217,195,207,246,196,212,211,205,198,219,215,253,203,
204,208,206,157,215,221,211,222,210,222,218,210,170,253,231,224,237,234,172,236,
247,231,233,238,188,167,212,247,255,235,249,235,251,251,188,235,253,250,243,244,
182,246,225,241,131,132,200,141,143,155,141,205,132,140,146,193,149,130,138,129,
147,149,159,215,179,150,159,143,157,131,152,158,152,146,212,134,190,170,186,189,
171,171,246,237,144,166,163,164,175,177,161,161,250,190,181,169,170,166,252,178,
160,243,190,164,186,187,244,177,75,95,73,9,71,65,12,98,76,98,85,69,
79,72,96,68,78,90,106,92,95,91,69,109,70,65,30,120,88,65,85,89,
99,111,40,109,111,123,109,45,100,108,114,108,103,115,36,119,127,120,125,112,104,122,
120,61,123,125,48,94,120,86,97,113,3,4,44,8,26,14,62,8,3,7,
25,49,18,21,74,44,20,13,25,21,23,27,92,13,29,26,30,5,19,5,
84,3,43,39,61,44,110,61,41,46,39,42,54,36,34,103,45,43,122,20,
54,24,43,59,53,50,22,50,36,48,4,50,53,49,211,251,220,219,128,230,
194,219,195,207,201,197,134,203,193,203,221,207,208,153,200,222,208,200,215,147,194,212,
213,210,221,195,239,239,168,224,224,175,195,227,195,246,228,232,233,195,229,241,251,201,
253,248,250,230,204,233,224,189,220,244,248,240,224,253,202,157,137,133,155,138,204,132,
145,195,148,142,137,199,136,132,136,156,157,217,159,145,152,221,159,146,137,209,149,150,
129,134,175,235,173,177,173,170,191,190,171,181,165,225,171,162,169,170,168,162,248,184,
178,179,179,190,179,167,185,190,184,249,158,134,107,94,76,64,65,127,94,66,65,70,
83,82,79,73,67,105,85,84,72,17,23,5,28,29,84,95,95,80,66,23,
71,84,103,123,100,108,125,47,126,104,97,102,105,119,99,99,65,107,121,116,124,112,112,120,
60,111,119,103,101,99,120,114,112,53,4,30,4,5,78,11,13,25,3,77,
33,23,7,14,8,4,24,23,29,89,51,22,31,15,29,3,24,30,24,18,
7,79,106,103,104,7,33,59,108,30,39,55,18,36,37,40,54,33,51,53,
63,121,45,43,51,45,34,54,52,127,6,59,53,44,248,206,203,204,199,217,
201,201,227,214,196,200,201,143,136,245,214,218,193,220,218,159,202,210,219,208,213,210,
222,194,218,222,170,237,231,251,174,168,247,189,255,164,172,161,234,226,234,226,238,243,
184,164,163,191,231,172,239,240,252,248,230,183,169,168,202,133,157,133,130,207,222,142,
142,138,144,193,219,218,196,139,143,151,148,217,207,139,157,143,149,150,132,176,131,147,
157,154,153,185,171,233,243,242,236,163,183,175,172,237,230,165,177,177,250,169,189,186,
187,182,170,184,182,243,166,190,191,180,177,245,73,67,93,71,69,15,1,0,2,80,
80,64,81,73,65,65,26,73,93,84,81,75,89,29,66,95,81,72,83,69,
117,69,122,103,97,106,111,123,101,98,108,45,105,114,86,107,101,124,115,117,127,57,35,34,
60,123,115,127,99,116,41,71,120,116,19,14,26,61,28,14,15,6,7,17,
64,12,7,19,7,13,90,29,23,12,16,27,92,27,29,1,80,4,5,18,
6,0,63,34,44,115,110,99,108,44,38,39,37,37,102,96,99,101,46,52,
120,53,55,44,40,115,4,60,57,50,51,20,56,60,218,154,154,158,128,159,
130,157,140,146,240,205,199,222,193,215,176,147,145,255,223,214,208,216,214,147,196,222,
150,211,209,214,248,242,248,253,174,238,249,233,235,236,160,229,231,243,229,171,200,254,
251,252,247,233,249,249,178,242,254,245,182,231,230,250,137,142,155,154,135,129,139,205,
148,140,137,130,131,199,128,132,142,154,216,159,140,144,145,221,129,150,130,135,147,133,
216,213,191,190,161,173,244,239,236,247,248,227,168,187,234,231,133,171,250,190,160,176,
173,171,181,179,181,243,179,190,184,185,177,182,94,66,71,71,14,88,77,94,2,69,
79,83,69,78,70,73,67,27,91,85,81,76,89,89,18,81,73,17,66,95,
81,21,120,110,101,102,122,106,44,101,109,112,116,64,114,115,97,104,106,111,113,119,121,63,
104,114,50,96,117,127,114,55,98,122,3,8,13,73,10,14,24,12,66,23,
15,65,21,2,22,19,31,9,86,89,58,30,8,28,82,31,21,31,17,3,
28,79,106,29,39,32,45,42,40,44,54,34,96,50,35,41,48,101,46,52,
120,42,59,45,42,56,32,125,112,19,47,35,49,38,138,216,205,199,218,149,
140,238,205,205,214,196,212,211,193,193,154,238,252,233,158,236,217,207,196,214,194,249,
217,196,192,219,235,230,237,169,250,224,172,196,210,245,180,161,199,227,224,247,255,232,
235,163,190,228,172,224,209,252,254,231,243,229,224,181,185,142,154,159,139,157,164,130,
145,151,142,128,139,130,196,145,149,219,177,169,136,203,220,208,223,211,190,158,214,150,
144,145,184,174,187,186,238,169,163,184,172,167,224,167,169,181,228,177,178,190,248,177,
177,172,168,179,179,190,181,255,246,247,151,186,68,69,77,74,90,70,67,67,2,71,
73,82,71,69,72,64,94,23,24,78,87,83,80,29,92,92,68,17,68,82,
64,71,115,37,40,41,94,99,105,108,113,102,32,98,105,117,118,96,121,111,56,109,118,122,
60,78,119,97,102,116,100,95,123,102,30,5,9,4,11,79,10,4,7,15,
4,65,7,9,0,69,14,9,1,89,31,24,29,20,28,93,51,30,24,25,
17,22,62,34,38,46,110,59,35,109,52,44,41,34,35,103,55,32,40,45,
61,43,100,127,102,30,61,61,62,52,53,35,49,49,138,223,199,137,216,192,
197,206,199,131,211,196,212,209,193,215,148,149,150,153,206,208,206,201,136,246,194,195,
217,197,148,214,229,229,230,236,237,251,229,227,229,163,244,238,166,241,235,236,249,254,
184,234,251,237,234,248,224,169,176,210,250,248,231,252,132,140,191,140,140,188,131,142,
137,134,148,193,133,136,138,139,159,152,140,144,145,145,220,158,158,156,131,148,146,217,
166,144,169,164,166,167,171,172,184,164,172,164,238,239,232,138,161,182,169,186,191,188,
254,173,185,190,183,186,166,180,178,237,244,130,79,73,123,70,77,68,73,89,2,113,
69,66,67,78,82,64,26,93,89,80,82,90,88,7,18,80,92,94,69,82,
80,21,126,99,109,41,89,106,110,94,109,96,107,100,114,39,103,106,116,117,125,122,106,118,
115,115,95,118,99,98,119,112,113,53,25,14,6,29,84,79,59,8,0,48,
15,2,13,2,16,69,41,30,22,29,94,25,29,20,30,22,20,75,86,52,
27,27,36,46,43,61,43,43,108,57,45,99,23,36,36,20,43,38,49,62,
44,121,55,49,124,8,60,58,36,40,118,18,48,60,222,196,218,136,249,202,
206,254,205,192,203,196,210,135,199,202,212,213,221,218,202,214,211,211,146,213,209,216,
218,210,208,143,170,232,228,230,253,234,232,173,246,235,229,161,241,226,230,246,245,248,
243,252,234,191,255,242,252,253,245,242,226,254,251,251,159,133,137,139,130,138,204,153,
141,195,131,142,136,137,129,134,142,219,140,150,222,139,148,152,210,129,149,156,153,131,
145,213,185,174,186,191,171,189,129,168,177,176,161,166,163,231,182,160,185,190,177,175,
187,187,252,178,188,243,135,180,180,132,187,182,65,78,92,9,85,31,81,23,2,88,
17,92,117,66,74,65,126,90,76,88,106,80,111,88,64,69,85,67,
12,23,103,80,100,111,77,100,126,123,117,73,99,119,97,85,105,84,97,119,
108,126,106,49,55 };
            // Unmasks in place by XORing each byte with the low 8 bits of its index and then with
            // 170. For index 0 the mask is 0^170 = 170, and for index 5 it is 5^170 = 175. For
            // index 257, (byte)257 is 1, giving 1^170 = 171, the same mask as index 1, so the mask
            // pattern repeats every 256 bytes. XOR is its own inverse, so a second run of this
            // loop would restore the masked values.
            for (int i = 0; i < EncodedBytes.Length; i++) EncodedBytes[i] = (byte)(EncodedBytes[i] ^ ((byte)(i) ^ (byte)170));
        }
        /// <summary>
        /// Turns the byte range [offset, offset + length) into a string and records it in
        /// DecodedCache[index] before returning it, which makes later calls for that index cache
        /// hits. Offset and length count bytes, not characters. A slice that cut through a
        /// multi-byte UTF-8 sequence would decode to a replacement character rather than throw. A
        /// range past the array end throws ArgumentOutOfRangeException.
        /// </summary>
        private static string DecodeString(Int32 index, Int32 offset, Int32 length)
        {
            String s_ = System.Text.Encoding.UTF8.GetString(EncodedBytes, offset, length);
            // There is no lock, so two threads that miss at the same time both decode and each
            // writes an equal string into the slot.
            DecodedCache[index] = s_; return s_;
        }
        /// <summary>
        /// Every getter follows this pattern: read the slot into s_, return it if it is non-null,
        /// otherwise decode. Slot 0 covers bytes 0 to 9 (offset 0, length 10).
        /// </summary>
        public static string GetString0()
        {
            String s_; return ((s_=DecodedCache[0])!=null)?s_:DecodeString(0,0,10); 
        }
        /// <summary>
        /// Starts at 10 = 0 + 10, where slot 0 ends. Every later offset likewise equals the
        /// previous offset plus the previous length.
        /// </summary>
        public static string GetString1()
        {
            String s_; return ((s_=DecodedCache[1])!=null)?s_:DecodeString(1,10,8); 
        }
        /// <summary>
        /// Covers bytes 18 to 45, where offset 18 = 10 + 8.
        /// </summary>
        public static string GetString2()
        {
            String s_; return ((s_=DecodedCache[2])!=null)?s_:DecodeString(2,18,28); 
        }
        public static string GetString3()
        {
            String s_; return ((s_=DecodedCache[3])!=null)?s_:DecodeString(3,46,38); 
        }
        public static string GetString4()
        {
            String s_; return ((s_=DecodedCache[4])!=null)?s_:DecodeString(4,84,20); 
        }
        public static string GetString5()
        {
            String s_; return ((s_=DecodedCache[5])!=null)?s_:DecodeString(5,104,51); 
        }
        public static string GetString6()
        {
            String s_; return ((s_=DecodedCache[6])!=null)?s_:DecodeString(6,155,52); 
        }
        public static string GetString7()
        {
            String s_; return ((s_=DecodedCache[7])!=null)?s_:DecodeString(7,207,54); 
        }
        public static string GetString8()
        {
            String s_; return ((s_=DecodedCache[8])!=null)?s_:DecodeString(8,261,53); 
        }
        /// <summary>
        /// Covers 68 bytes, indices 314 to 381; the next slice starts at 382.
        /// </summary>
        public static string GetString9()
        {
            String s_; return ((s_=DecodedCache[9])!=null)?s_:DecodeString(9,314,68); 
        }
        public static string GetString10()
        {
            String s_; return ((s_=DecodedCache[10])!=null)?s_:DecodeString(10,382,25); 
        }
        public static string GetString11()
        {
            String s_; return ((s_=DecodedCache[11])!=null)?s_:DecodeString(11,407,23); 
        }
        public static string GetString12()
        {
            String s_; return ((s_=DecodedCache[12])!=null)?s_:DecodeString(12,430,28); 
        }
        public static string GetString13()
        {
            String s_; return ((s_=DecodedCache[13])!=null)?s_:DecodeString(13,458,23); 
        }
        /// <summary>
        /// Only 2 bytes long, indices 481 and 482; the next slice begins at 483.
        /// </summary>
        public static string GetString14()
        {
            String s_; return ((s_=DecodedCache[14])!=null)?s_:DecodeString(14,481,2); 
        }
        public static string GetString15()
        {
            String s_; return ((s_=DecodedCache[15])!=null)?s_:DecodeString(15,483,7); 
        }
        public static string GetString16()
        {
            String s_; return ((s_=DecodedCache[16])!=null)?s_:DecodeString(16,490,18); 
        }
        public static string GetString17()
        {
            String s_; return ((s_=DecodedCache[17])!=null)?s_:DecodeString(17,508,18); 
        }
        /// <summary>
        /// A single byte at index 526; the following slice starts at 527.
        /// </summary>
        public static string GetString18()
        {
            String s_; return ((s_=DecodedCache[18])!=null)?s_:DecodeString(18,526,1); 
        }
        public static string GetString19()
        {
            String s_; return ((s_=DecodedCache[19])!=null)?s_:DecodeString(19,527,42); 
        }
        public static string GetString20()
        {
            String s_; return ((s_=DecodedCache[20])!=null)?s_:DecodeString(20,569,14); 
        }
        public static string GetString21()
        {
            String s_; return ((s_=DecodedCache[21])!=null)?s_:DecodeString(21,583,14); 
        }
        /// <summary>
        /// Length 0 yields a zero-length string, which is non-null and so is cached like any other
        /// result. Its offset 597 is shared with GetString23 because this slice consumes no bytes.
        /// </summary>
        public static string GetString22()
        {
            String s_; return ((s_=DecodedCache[22])!=null)?s_:DecodeString(22,597,0); 
        }
        /// <summary>
        /// Also begins at 597, directly after GetString21's slice (583 + 14), because GetString22
        /// takes no bytes.
        /// </summary>
        public static string GetString23()
        {
            String s_; return ((s_=DecodedCache[23])!=null)?s_:DecodeString(23,597,73); 
        }
        /// <summary>
        /// Covers 30 bytes, 670 to 699, starting at 597 + 73.
        /// </summary>
        public static string GetString24()
        {
            String s_; return ((s_=DecodedCache[24])!=null)?s_:DecodeString(24,670,30); 
        }
        public static string GetString25()
        {
            String s_; return ((s_=DecodedCache[25])!=null)?s_:DecodeString(25,700,1); 
        }
        public static string GetString26()
        {
            String s_; return ((s_=DecodedCache[26])!=null)?s_:DecodeString(26,701,40); 
        }
        public static string GetString27()
        {
            String s_; return ((s_=DecodedCache[27])!=null)?s_:DecodeString(27,741,9); 
        }
        public static string GetString28()
        {
            String s_; return ((s_=DecodedCache[28])!=null)?s_:DecodeString(28,750,10); 
        }
        public static string GetString29()
        {
            String s_; return ((s_=DecodedCache[29])!=null)?s_:DecodeString(29,760,9); 
        }
        public static string GetString30()
        {
            String s_; return ((s_=DecodedCache[30])!=null)?s_:DecodeString(30,769,9); 
        }
        public static string GetString31()
        {
            String s_; return ((s_=DecodedCache[31])!=null)?s_:DecodeString(31,778,6); 
        }
        public static string GetString32()
        {
            String s_; return ((s_=DecodedCache[32])!=null)?s_:DecodeString(32,784,2); 
        }
        public static string GetString33()
        {
            String s_; return ((s_=DecodedCache[33])!=null)?s_:DecodeString(33,786,1); 
        }
        public static string GetString34()
        {
            String s_; return ((s_=DecodedCache[34])!=null)?s_:DecodeString(34,787,29); 
        }
        public static string GetString35()
        {
            String s_; return ((s_=DecodedCache[35])!=null)?s_:DecodeString(35,816,54); 
        }
        public static string GetString36()
        {
            String s_; return ((s_=DecodedCache[36])!=null)?s_:DecodeString(36,870,4); 
        }
        public static string GetString37()
        {
            String s_; return ((s_=DecodedCache[37])!=null)?s_:DecodeString(37,874,4); 
        }
        /// <summary>
        /// Covers 61 bytes, indices 878 to 938.
        /// </summary>
        public static string GetString38()
        {
            String s_; return ((s_=DecodedCache[38])!=null)?s_:DecodeString(38,878,61); 
        }
        public static string GetString39()
        {
            String s_; return ((s_=DecodedCache[39])!=null)?s_:DecodeString(39,939,54); 
        }
        public static string GetString40()
        {
            String s_; return ((s_=DecodedCache[40])!=null)?s_:DecodeString(40,993,38); 
        }
        public static string GetString41()
        {
            String s_; return ((s_=DecodedCache[41])!=null)?s_:DecodeString(41,1031,49); 
        }
        /// <summary>
        /// The longest slice, 162 bytes running from 1080 to 1241; the next getter starts at 1242.
        /// </summary>
        public static string GetString42()
        {
            String s_; return ((s_=DecodedCache[42])!=null)?s_:DecodeString(42,1080,162); 
        }
        public static string GetString43()
        {
            String s_; return ((s_=DecodedCache[43])!=null)?s_:DecodeString(43,1242,28); 
        }
        /// <summary>
        /// A single byte at index 1270.
        /// </summary>
        public static string GetString44()
        {
            String s_; return ((s_=DecodedCache[44])!=null)?s_:DecodeString(44,1270,1); 
        }
        public static string GetString45()
        {
            String s_; return ((s_=DecodedCache[45])!=null)?s_:DecodeString(45,1271,34); 
        }
        public static string GetString46()
        {
            String s_; return ((s_=DecodedCache[46])!=null)?s_:DecodeString(46,1305,34); 
        }
        public static string GetString47()
        {
            String s_; return ((s_=DecodedCache[47])!=null)?s_:DecodeString(47,1339,7); 
        }
        public static string GetString48()
        {
            String s_; return ((s_=DecodedCache[48])!=null)?s_:DecodeString(48,1346,28); 
        }
        public static string GetString49()
        {
            String s_; return ((s_=DecodedCache[49])!=null)?s_:DecodeString(49,1374,15); 
        }
        public static string GetString50()
        {
            String s_; return ((s_=DecodedCache[50])!=null)?s_:DecodeString(50,1389,18); 
        }
        public static string GetString51()
        {
            String s_; return ((s_=DecodedCache[51])!=null)?s_:DecodeString(51,1407,26); 
        }
        public static string GetString52()
        {
            String s_; return ((s_=DecodedCache[52])!=null)?s_:DecodeString(52,1433,31); 
        }
        /// <summary>
        /// Covers 14 bytes, 1464 to 1477, starting at 1433 + 31.
        /// </summary>
        public static string GetString53()
        {
            String s_; return ((s_=DecodedCache[53])!=null)?s_:DecodeString(53,1464,14); 
        }
        public static string GetString54()
        {
            String s_; return ((s_=DecodedCache[54])!=null)?s_:DecodeString(54,1478,23); 
        }
        public static string GetString55()
        {
            String s_; return ((s_=DecodedCache[55])!=null)?s_:DecodeString(55,1501,39); 
        }
        public static string GetString56()
        {
            String s_; return ((s_=DecodedCache[56])!=null)?s_:DecodeString(56,1540,29); 
        }
        public static string GetString57()
        {
            String s_; return ((s_=DecodedCache[57])!=null)?s_:DecodeString(57,1569,31); 
        }
        public static string GetString58()
        {
            String s_; return ((s_=DecodedCache[58])!=null)?s_:DecodeString(58,1600,38); 
        }
        public static string GetString59()
        {
            String s_; return ((s_=DecodedCache[59])!=null)?s_:DecodeString(59,1638,38); 
        }
        /// <summary>
        /// Covers 18 bytes, 1676 to 1693, directly before the final slice.
        /// </summary>
        public static string GetString60()
        {
            String s_; return ((s_=DecodedCache[60])!=null)?s_:DecodeString(60,1676,18); 
        }
        /// <summary>
        /// The last slice covers bytes 1694 to 1716, so the highest index any getter reads is 1716
        /// (1694 + 23 - 1).
        /// </summary>
        public static string GetString61()
        {
            String s_; return ((s_=DecodedCache[61])!=null)?s_:DecodeString(61,1694,23); 
        }
    }
}
