/*
 * Holds sixty strings packed one after another in a single byte array and serves each through its
 * own accessor. The static constructor rewrites the whole array in place once, before any member
 * is used. Each accessor then checks its cache slot. On the first call it has Decode turn its
 * slice into a UTF-8 string and store it, so later calls return the stored instance. The slices
 * follow one another with no gaps: each offset is the previous offset plus its count, and the last
 * one ends at 755, the array length.
 */
using System.Runtime.InteropServices;

namespace CalvaTo.Licensing.Resources;

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class StringTable
{
    /// <summary>
    /// Holds the 755 bytes behind all sixty strings. After type initialization they are already in
    /// the form that Decode reads, and every accessor takes its slice from this same array.
    /// </summary>
    internal static byte[] EncodedBytes;
    /// <summary>
    /// Has one slot per accessor, indexed 0 to 59. A null slot means the string has not been
    /// decoded yet, and a filled slot is returned as is on later calls.
    /// </summary>
    internal static string[] CachedStrings;

    /// <summary>
    /// Turns count bytes starting at offset into a string, stores it in slot index and returns it.
    /// Offset plus count must stay within 755 or the UTF-8 call throws, and index must be below 60
    /// or the store throws.
    /// </summary>
    private static string Decode(int index, int offset, int count)
    {
        // Reads exactly count bytes and does not stop at a zero byte; with Encoding.UTF8, an
        // invalid sequence becomes a replacement character rather than an exception.
        string value = System.Text.Encoding.UTF8.GetString(EncodedBytes, offset, count);
        // Storing before returning is what lets later calls skip decoding. If two threads make the
        // first call at once, each decodes and writes, and the slot ends up holding one of the
        // equal results.
        CachedStrings[index] = value;
        return value;
    }

    public static string GetString00()
    {
        // Returns the cached string when slot 0 is filled and otherwise decodes bytes 0 to 31.
        // Every accessor below follows this pattern with its own slot, offset and count.
        return ((!(CachedStrings[0] != null)) ? Decode(0, 0, 32) : CachedStrings[0]);
    }

    public static string GetString01()
    {
        // Starts at 32, where slice 0 ends. For example, 32 plus count 2 gives 34, the offset of
        // the next slice, so the slices cover the array with no overlap.
        return ((!(CachedStrings[1] != null)) ? Decode(1, 32, 2) : CachedStrings[1]);
    }

    public static string GetString02()
    {
        return ((!(CachedStrings[2] != null)) ? Decode(2, 34, 1) : CachedStrings[2]);
    }

    public static string GetString03()
    {
        return ((!(CachedStrings[3] != null)) ? Decode(3, 35, 8) : CachedStrings[3]);
    }

    public static string GetString04()
    {
        return ((!(CachedStrings[4] != null)) ? Decode(4, 43, 11) : CachedStrings[4]);
    }

    public static string GetString05()
    {
        return ((!(CachedStrings[5] != null)) ? Decode(5, 54, 12) : CachedStrings[5]);
    }

    public static string GetString06()
    {
        return ((!(CachedStrings[6] != null)) ? Decode(6, 66, 25) : CachedStrings[6]);
    }

    public static string GetString07()
    {
        return ((!(CachedStrings[7] != null)) ? Decode(7, 91, 36) : CachedStrings[7]);
    }

    public static string GetString08()
    {
        return ((!(CachedStrings[8] != null)) ? Decode(8, 127, 49) : CachedStrings[8]);
    }

    public static string GetString09()
    {
        return ((!(CachedStrings[9] != null)) ? Decode(9, 176, 45) : CachedStrings[9]);
    }

    public static string GetString10()
    {
        return ((!(CachedStrings[10] != null)) ? Decode(10, 221, 22) : CachedStrings[10]);
    }

    public static string GetString11()
    {
        return ((!(CachedStrings[11] != null)) ? Decode(11, 243, 13) : CachedStrings[11]);
    }

    public static string GetString12()
    {
        return ((!(CachedStrings[12] != null)) ? Decode(12, 256, 3) : CachedStrings[12]);
    }

    public static string GetString13()
    {
        return ((!(CachedStrings[13] != null)) ? Decode(13, 259, 8) : CachedStrings[13]);
    }

    public static string GetString14()
    {
        return ((!(CachedStrings[14] != null)) ? Decode(14, 267, 15) : CachedStrings[14]);
    }

    public static string GetString15()
    {
        return ((!(CachedStrings[15] != null)) ? Decode(15, 282, 15) : CachedStrings[15]);
    }

    public static string GetString16()
    {
        return ((!(CachedStrings[16] != null)) ? Decode(16, 297, 7) : CachedStrings[16]);
    }

    public static string GetString17()
    {
        return ((!(CachedStrings[17] != null)) ? Decode(17, 304, 12) : CachedStrings[17]);
    }

    public static string GetString18()
    {
        return ((!(CachedStrings[18] != null)) ? Decode(18, 316, 2) : CachedStrings[18]);
    }

    public static string GetString19()
    {
        return ((!(CachedStrings[19] != null)) ? Decode(19, 318, 44) : CachedStrings[19]);
    }

    public static string GetString20()
    {
        return ((!(CachedStrings[20] != null)) ? Decode(20, 362, 1) : CachedStrings[20]);
    }

    public static string GetString21()
    {
        // A count of zero makes GetString return an empty string, which is not null, so after the
        // first call this slot is served from the cache like the others.
        return ((!(CachedStrings[21] != null)) ? Decode(21, 363, 0) : CachedStrings[21]);
    }

    public static string GetString22()
    {
        // Begins at the same offset, 363, as slot 21 because that slice has no bytes.
        return ((!(CachedStrings[22] != null)) ? Decode(22, 363, 31) : CachedStrings[22]);
    }

    public static string GetString23()
    {
        return ((!(CachedStrings[23] != null)) ? Decode(23, 394, 11) : CachedStrings[23]);
    }

    public static string GetString24()
    {
        return ((!(CachedStrings[24] != null)) ? Decode(24, 405, 1) : CachedStrings[24]);
    }

    public static string GetString25()
    {
        return ((!(CachedStrings[25] != null)) ? Decode(25, 406, 20) : CachedStrings[25]);
    }

    public static string GetString26()
    {
        return ((!(CachedStrings[26] != null)) ? Decode(26, 426, 19) : CachedStrings[26]);
    }

    public static string GetString27()
    {
        return ((!(CachedStrings[27] != null)) ? Decode(27, 445, 10) : CachedStrings[27]);
    }

    public static string GetString28()
    {
        return ((!(CachedStrings[28] != null)) ? Decode(28, 455, 10) : CachedStrings[28]);
    }

    public static string GetString29()
    {
        return ((!(CachedStrings[29] != null)) ? Decode(29, 465, 12) : CachedStrings[29]);
    }

    public static string GetString30()
    {
        return ((!(CachedStrings[30] != null)) ? Decode(30, 477, 8) : CachedStrings[30]);
    }

    public static string GetString31()
    {
        return ((!(CachedStrings[31] != null)) ? Decode(31, 485, 11) : CachedStrings[31]);
    }

    public static string GetString32()
    {
        return ((!(CachedStrings[32] != null)) ? Decode(32, 496, 9) : CachedStrings[32]);
    }

    public static string GetString33()
    {
        return ((!(CachedStrings[33] != null)) ? Decode(33, 505, 14) : CachedStrings[33]);
    }

    public static string GetString34()
    {
        return ((!(CachedStrings[34] != null)) ? Decode(34, 519, 10) : CachedStrings[34]);
    }

    public static string GetString35()
    {
        return ((!(CachedStrings[35] != null)) ? Decode(35, 529, 5) : CachedStrings[35]);
    }

    public static string GetString36()
    {
        return ((!(CachedStrings[36] != null)) ? Decode(36, 534, 9) : CachedStrings[36]);
    }

    public static string GetString37()
    {
        return ((!(CachedStrings[37] != null)) ? Decode(37, 543, 13) : CachedStrings[37]);
    }

    public static string GetString38()
    {
        return ((!(CachedStrings[38] != null)) ? Decode(38, 556, 19) : CachedStrings[38]);
    }

    public static string GetString39()
    {
        return ((!(CachedStrings[39] != null)) ? Decode(39, 575, 20) : CachedStrings[39]);
    }

    public static string GetString40()
    {
        return ((!(CachedStrings[40] != null)) ? Decode(40, 595, 4) : CachedStrings[40]);
    }

    public static string GetString41()
    {
        return ((!(CachedStrings[41] != null)) ? Decode(41, 599, 7) : CachedStrings[41]);
    }

    public static string GetString42()
    {
        return ((!(CachedStrings[42] != null)) ? Decode(42, 606, 7) : CachedStrings[42]);
    }

    public static string GetString43()
    {
        return ((!(CachedStrings[43] != null)) ? Decode(43, 613, 3) : CachedStrings[43]);
    }

    public static string GetString44()
    {
        return ((!(CachedStrings[44] != null)) ? Decode(44, 616, 6) : CachedStrings[44]);
    }

    public static string GetString45()
    {
        return ((!(CachedStrings[45] != null)) ? Decode(45, 622, 9) : CachedStrings[45]);
    }

    public static string GetString46()
    {
        return ((!(CachedStrings[46] != null)) ? Decode(46, 631, 5) : CachedStrings[46]);
    }

    public static string GetString47()
    {
        return ((!(CachedStrings[47] != null)) ? Decode(47, 636, 11) : CachedStrings[47]);
    }

    public static string GetString48()
    {
        return ((!(CachedStrings[48] != null)) ? Decode(48, 647, 29) : CachedStrings[48]);
    }

    public static string GetString49()
    {
        return ((!(CachedStrings[49] != null)) ? Decode(49, 676, 10) : CachedStrings[49]);
    }

    public static string GetString50()
    {
        return ((!(CachedStrings[50] != null)) ? Decode(50, 686, 8) : CachedStrings[50]);
    }

    public static string GetString51()
    {
        return ((!(CachedStrings[51] != null)) ? Decode(51, 694, 12) : CachedStrings[51]);
    }

    public static string GetString52()
    {
        return ((!(CachedStrings[52] != null)) ? Decode(52, 706, 6) : CachedStrings[52]);
    }

    public static string GetString53()
    {
        return ((!(CachedStrings[53] != null)) ? Decode(53, 712, 4) : CachedStrings[53]);
    }

    public static string GetString54()
    {
        return ((!(CachedStrings[54] != null)) ? Decode(54, 716, 4) : CachedStrings[54]);
    }

    public static string GetString55()
    {
        return ((!(CachedStrings[55] != null)) ? Decode(55, 720, 5) : CachedStrings[55]);
    }

    public static string GetString56()
    {
        return ((!(CachedStrings[56] != null)) ? Decode(56, 725, 9) : CachedStrings[56]);
    }

    public static string GetString57()
    {
        return ((!(CachedStrings[57] != null)) ? Decode(57, 734, 8) : CachedStrings[57]);
    }

    public static string GetString58()
    {
        return ((!(CachedStrings[58] != null)) ? Decode(58, 742, 9) : CachedStrings[58]);
    }

    public static string GetString59()
    {
        // The last slice covers bytes 751 to 754 and ends exactly at the array length. Another
        // string would need a new slot in CachedStrings, a longer array and an offset starting at
        // 755.
        return ((!(CachedStrings[59] != null)) ? Decode(59, 751, 4) : CachedStrings[59]);
    }

    /// <summary>
    /// Runs once, before any static member is first used, so no accessor can read the bytes before
    /// they are rewritten. If it throws, later uses of the type fail with
    /// TypeInitializationException.
    /// </summary>
    static StringTable()
    {
        // Sized to match the sixty accessors, GetString00 through GetString59.
        CachedStrings = new string[60];
        // Holds the bytes in their stored form; the loop below changes every element in place.
        EncodedBytes = new byte[755]
        {
            154, 154, 154, 154, 154, 154, 154, 154, 154, 154,
            225, 227, 229, 227, 225, 227, 253, 243, 242, 242,
            243, 241, 236, 236, 224, 224, 228, 231, 225, 239,
            237, 239, 183, 182, 181, 207, 226, 230, 252, 218,
            235, 241, 229, 237, 239, 228, 225, 235, 233, 254,
            182, 242, 251, 230, 208, 244, 241, 246, 254, 226,
            243, 243, 180, 225, 133, 203, 166, 134, 206, 142,
            153, 153, 138, 140, 146, 136, 149, 134, 144, 140,
            149, 149, 216, 146, 155, 134, 220, 132, 151, 135,
            222, 165, 158, 150, 128, 213, 161, 174, 177, 233,
            167, 188, 236, 163, 173, 183, 224, 168, 168, 231,
            176, 173, 191, 251, 170, 176, 185, 183, 168, 253,
            180, 188, 162, 188, 183, 163, 250, 129, 66, 74,
            92, 9, 69, 74, 85, 13, 75, 80, 0, 79,
            73, 83, 4, 66, 95, 85, 77, 80, 80, 90,
            28, 21, 65, 90, 87, 95, 87, 67, 65, 71,
            111, 43, 107, 97, 107, 108, 103, 45, 100, 98,
            105, 109, 99, 99, 45, 43, 78, 115, 121, 109,
            62, 116, 121, 100, 50, 100, 113, 98, 54, 126,
            103, 102, 31, 14, 12, 73, 8, 0, 30, 77,
            3, 67, 4, 8, 0, 1, 1, 23, 31, 21,
            12, 89, 29, 16, 17, 13, 7, 7, 21, 3,
            88, 34, 26, 30, 36, 36, 63, 39, 110, 35,
            37, 46, 39, 45, 35, 36, 102, 52, 48, 36,
            46, 62, 118, 21, 55, 60, 57, 51, 33, 54,
            3, 37, 55, 35, 33, 38, 138, 208, 136, 250,
            218, 206, 216, 200, 130, 158, 128, 141, 134, 235,
            205, 198, 223, 213, 203, 220, 218, 235, 211, 157,
            143, 147, 156, 145, 255, 196, 199, 192, 239, 239,
            204, 232, 250, 234, 172, 176, 162, 175, 160, 206,
            237, 167, 185, 165, 182, 187, 203, 236, 243, 242,
            253, 239, 235, 179, 173, 177, 224, 166, 224, 224,
            167, 168, 144, 177, 219, 160, 142, 216, 214, 165,
            148, 145, 141, 148, 161, 137, 180, 205, 176, 155,
            137, 212, 185, 132, 129, 178, 132, 161, 163, 157,
            133, 154, 160, 224, 178, 172, 183, 129, 149, 130,
            131, 254, 237, 146, 137, 129, 144, 146, 155, 137,
            157, 133, 147, 182, 191, 175, 189, 160, 191, 183,
            162, 139, 151, 167, 83, 91, 92, 70, 73, 93,
            77, 93, 74, 90, 109, 64, 69, 79, 77, 75,
            95, 124, 77, 80, 90, 67, 108, 111, 125, 112,
            117, 98, 101, 120, 102, 106, 67, 79, 77, 71,
            90, 70, 74, 68, 71, 81, 70, 109, 111, 119,
            83, 108, 104, 126, 55, 111, 47, 48, 113, 124,
            113, 123, 121, 127, 115, 66, 100, 113, 11, 31,
            13, 32, 0, 9, 3, 46, 10, 2, 14, 15,
            3, 11, 68, 88, 90, 87, 88, 47, 27, 13,
            15, 20, 29, 29, 80, 76, 86, 91, 84, 32,
            56, 39, 104, 116, 110, 99, 108, 30, 42, 34,
            114, 116, 112, 103, 121, 101, 118, 123, 11, 48,
            36, 58, 124, 96, 114, 127, 112, 1, 35, 53,
            56, 60, 217, 195, 205, 205, 142, 146, 140, 129,
            130, 237, 207, 213, 195, 212, 132, 152, 154, 222,
            213, 201, 202, 198, 209, 220, 222, 213, 223, 195,
            219, 210, 208, 215, 235, 239, 168, 250, 231, 232,
            226, 236, 246, 246, 242, 228, 192, 235, 237, 245,
            205, 242, 234, 252, 226, 234, 236, 249, 243, 231,
            245, 237, 224, 166, 232, 251, 133, 159, 200, 136,
            128, 207, 153, 157, 134, 130, 148, 132, 198, 137,
            139, 145, 147, 152, 157, 138, 151, 133, 153, 158,
            154, 146, 158, 159, 147, 155, 130, 144, 184, 184,
            161, 166, 160, 186, 190, 161, 177, 171, 161, 243,
            243, 241, 180, 176, 184, 183, 177, 170, 182, 186,
            184, 179, 189, 167, 181, 162, 180, 182, 176, 245,
            92, 78, 90, 90, 71, 64, 66, 73, 77, 84,
            78, 77, 73, 70, 64, 5, 91, 95, 92, 75,
            91, 76, 79, 29, 91, 64, 16, 95, 89, 67,
            20, 93, 126, 127, 120, 122, 108, 110, 104, 45,
            113, 107, 97, 51, 51, 49, 102, 100, 126, 59,
            107, 112, 100, 122, 105, 109, 118, 114, 100, 116,
            101, 57, 126, 102, 5, 5, 6, 6, 26, 6,
            10, 20, 15, 12, 4, 4, 7, 18, 16, 10,
            31, 22, 25, 16, 18, 12, 25, 19, 6, 54,
            29, 16, 31, 27, 7, 16, 36, 63, 5, 38,
            42, 42, 32, 44, 49, 55, 3, 41, 35, 36,
            47, 107, 46, 54, 40
        };
        // Visits each of the 755 positions once. Running the loop a second time would bring back
        // the stored bytes, since XOR with the same value undoes itself.
        for (int i = 0; i < EncodedBytes.Length; i++)
        {
            // XORs each byte with its own index and with 0xAA, and the cast keeps only the low 8
            // bits, so the key repeats every 256 positions. For example, at i = 0 the key is 0xAA;
            // at i = 300 the low byte 0x2C XOR 0xAA gives a key of 0x86.
            EncodedBytes[i] = (byte)(EncodedBytes[i] ^ i ^ 0xAA);
        }
    }
}
